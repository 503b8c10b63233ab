using System.ComponentModel;
using System.Runtime.CompilerServices;
using EldeVik.Core.Tweaks;

namespace EldeVik.App;

/// <summary>Uma linha da lista: o ajuste, o estado lido na análise e a marcação do usuário.</summary>
public sealed class TweakItem(Tweak tweak) : INotifyPropertyChanged
{
    private TweakStatus _status = new(TweakState.Unknown);
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Tweak Tweak { get; } = tweak;
    public string Title => Tweak.Title;

    /// <summary>
    /// Setting it also notifies CanSelect, which follows from it.
    /// </summary>
    public TweakStatus Status
    {
        get => _status;
        set { _status = value; Changed(); Changed(nameof(CanSelect)); }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; Changed(); }
    }

    /// <summary>
    /// Not yet analysed, not fitting this PC, or unreadable: the row cannot be ticked.
    /// </summary>
    public bool CanSelect => Status.State is not (TweakState.Unknown or TweakState.NotApplicable or TweakState.Error);

    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
