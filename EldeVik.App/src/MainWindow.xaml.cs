/*
 * Drives the main window: it detects the hardware, lists the engine's tweaks, lets the user pick a
 * profile or individual tweaks, applies them and reverts them. When the window loads, InitAsync
 * builds the Engine, fills the hardware labels, wraps each tweak in a TweakItem, analyzes them and
 * preselects the Gamer profile. Every engine call runs through Task.Run, and the awaits return to
 * the UI thread to update items and progress. The handlers share _engine, which stays null until
 * setup ends, and _busy, which SetBusy sets so that operations don't overlap.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EldeVik.Core;
using EldeVik.Core.Licensing;
using EldeVik.Core.Tweaks;

namespace EldeVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until InitAsync finishes, so the handlers that use it return early before then.
    /// </summary>
    private Engine? _engine;
    /// <summary>
    /// Fills once in InitAsync, and the window shows it through the "Grouped" CollectionViewSource,
    /// so items show up as they are added.
    /// </summary>
    private readonly ObservableCollection<TweakItem> _items = new();
    /// <summary>
    /// Kept so that Analyze_Click can select the same profile again after it refreshes the
    /// statuses.
    /// </summary>
    private TweakProfile _profile = TweakProfile.Gamer;
    /// <summary>
    /// Changed only through SetBusy. The apply, revert, analyze and profile handlers do nothing
    /// while it is true.
    /// </summary>
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();
        ((System.Windows.Data.CollectionViewSource)Resources["Grouped"]).Source = _items;
        UpdateLicenseText();
        // Setup waits until the window is loaded, so the window shows while hardware detection
        // runs on a background thread.
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        SetBusy(true, "Detectando hardware...");
        _engine = await Task.Run(Engine.Create);
        var s = _engine.System;
        CpuText.Text = s.CpuName;
        CpuText.ToolTip = s.CpuName;
        // Uses the dedicated GPU if there is one, then the first GPU listed, then "?".
        GpuText.Text = s.DedicatedGpuName ?? s.GpuNames.FirstOrDefault() ?? "?";
        GpuText.ToolTip = string.Join("\n", s.GpuNames);
        // Rounds to whole gigabytes, so 15.9 shows as "16 GB".
        RamText.Text = $"{s.RamGb:0} GB";
        OsText.Text = $"{s.OsName} · {s.Kind}";
        OsText.ToolTip = $"Build {s.OsBuild}";

        foreach (var t in _engine.Tweaks)
            _items.Add(new TweakItem(t));

        // Analysis comes before the profile is selected, because SelectProfile skips tweaks whose
        // status is already Applied.
        await AnalyzeAsync();
        SelectProfile(TweakProfile.Gamer);
    }

    private async Task AnalyzeAsync()
    {
        if (_engine == null) return;
        SetBusy(true, "Analisando o PC...");
        Progress.IsIndeterminate = false;
        Progress.Maximum = _items.Count;
        Progress.Value = 0;

        foreach (var item in _items)
        {
            // Each tweak is checked on its own and awaited in turn, so the progress bar moves
            // forward by one per tweak.
            item.Status = await Task.Run(() => _engine!.DisplayStatus(item.Tweak));
            Progress.Value++;
        }

        UpdateScore();
        SetBusy(false, "Análise concluída. Escolha um perfil ou marque os ajustes e clique em Aplicar.");
    }

    private void UpdateScore()
    {
        // A tweak counts as applicable unless its state is Unknown, NotApplicable or Failed.
        var applicable = _items.Count(i =>
            i.Status.State is not (TweakState.Unknown or TweakState.NotApplicable or TweakState.Failed));
        var applied = _items.Count(i => i.Status.State == TweakState.Applied);
        // Integer percentage: with 6 applied of 8 applicable, 600/8 gives "75%  (6/8)". Math.Max
        // keeps the divisor at least 1.
        ScoreText.Text = applied == 0 ? $"0 de {applicable} ajustes LANRERO" : $"{applied * 100 / Math.Max(1, applicable)}%  ({applied}/{applicable})";
    }

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The button's Tag must be the exact name of a TweakProfile member, or Enum.Parse throws.
        var p = Enum.Parse<TweakProfile>((string)((Button)sender).Tag);
        // Only Extremo asks for confirmation. If the user says no, the current profile and
        // selection stay as they were.
        if (p == TweakProfile.Extremo)
        {
            var ok = MessageBox.Show(
                "O perfil EXTREMO desliga proteções de segurança do Windows (Integridade de Memória, VBS) e serviços de rede local.\n\n" +
                "Use somente se você entende os riscos. Deseja continuar?",
                "LANRERO Boost", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ok != MessageBoxResult.Yes) return;
        }
        SelectProfile(p);
    }

    private void SelectProfile(TweakProfile p)
    {
        _profile = p;
        foreach (var it in _items)
        {
            // Compares the enum values, so a tweak is preselected when its profile is at or below
            // the chosen one, it can be selected, and it is not already applied.
            it.IsSelected = it.CanSelect && it.Tweak.Profile <= p && it.Status.State != TweakState.Applied;
        }
        // Destaque visual do perfil escolhido
        var accent = (System.Windows.Media.Brush)FindResource("Accent");
        var line = (System.Windows.Media.Brush)FindResource("Line");
        ProfSeguro.BorderBrush = p == TweakProfile.Seguro ? accent : line;
        ProfGamer.BorderBrush = p == TweakProfile.Gamer ? accent : line;
        ProfExtremo.BorderBrush = p == TweakProfile.Extremo ? accent : line;
        StatusText.Text = $"Perfil {p}: {_items.Count(i => i.IsSelected)} ajuste(s) selecionado(s).";
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_engine == null || _busy)
            return;
        // Without a license, the activation flow opens. The license is checked again afterwards,
        // because the user may close the dialog without activating.
        if (LicenseManager.Current() == null)
        {
            MessageBox.Show("Para aplicar as otimizações é preciso ativar uma licença.", "LANRERO Boost", MessageBoxButton.OK, MessageBoxImage.Information);
            // Passing null is safe because License_Click never reads its event args.
            License_Click(this, null!);
            if (LicenseManager.Current() == null)
                return;
        }

        // CanSelect is checked again, so items flagged by hand that can't be selected are left
        // out.
        var selected = _items.Where(i => i.IsSelected && i.CanSelect).ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Nenhum ajuste selecionado.";
            return;
        }

        // Advanced-risk and irreversible tweaks are listed by name in the confirmation message,
        // and any advanced one switches the icon to a warning.
        var extremeOnes = selected.Where(i => i.Tweak.Risk == Risk.Avancado).Select(i => "• " + i.Title).ToList();
        var irreversible = selected.Where(i => !i.Tweak.Reversible).Select(i => "• " + i.Title).ToList();
        var msg = $"Aplicar {selected.Count} ajuste(s)?\n\nUm ponto de restauração do Windows será criado antes.";
        if (extremeOnes.Count > 0) msg += "\n\n⚠ Ajustes AVANÇADOS (reduzem a segurança do Windows):\n" + string.Join("\n", extremeOnes);
        if (irreversible.Count > 0) msg += "\n\nNão podem ser desfeitos pelo app:\n" + string.Join("\n", irreversible);

        if (MessageBox.Show(msg, "LANRERO Boost", MessageBoxButton.YesNo, extremeOnes.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SetBusy(true, "Criando ponto de restauração...");
        Progress.IsIndeterminate = true;
        // A false result means no restore point was made. The user can still go on.
        if (!await Task.Run(Engine.CreateRestorePoint))
        {
            if (MessageBox.Show("Não foi possível criar o ponto de restauração (a Restauração do Sistema pode estar desativada).\n\nOs valores originais continuarão salvos pelo LANRERO Boost. Continuar mesmo assim?",
                    "LANRERO Boost", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                SetBusy(false, "Cancelado.");
                return;
            }
        }

        Progress.IsIndeterminate = false;
        Progress.Maximum = selected.Count;
        Progress.Value = 0;
        var ok = 0;
        var fail = 0;
        var reboot = false;

        foreach (var item in selected)
        {
            StatusText.Text = $"Aplicando: {item.Title}...";
            var success = await Task.Run(() => _engine!.Apply(item.Tweak));
            // The reboot prompt only takes into account tweaks that were applied successfully.
            if (success) { ok++; reboot |= item.Tweak.RequiresReboot; }
            else fail++;
            // The status is read again from the engine after each apply. A failed apply is then
            // marked Failed, which removes it from the applicable count in UpdateScore.
            item.Status = await Task.Run(() => _engine!.DisplayStatus(item.Tweak));
            if (!success) item.Status = item.Status with { State = TweakState.Failed };
            Progress.Value++;
        }

        UpdateScore();
        SetBusy(false, $"Concluído: {ok} aplicado(s), {fail} com erro.");
        var summary = $"{ok} ajuste(s) aplicado(s)" + (fail > 0 ? $", {fail} com erro (veja os Logs)." : ".");
        if (reboot)
        {
            if (MessageBox.Show(summary + "\n\nAlguns ajustes só valem depois de reiniciar. Reiniciar agora?",
                    "LANRERO Boost", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown", "/r /t 5") { CreateNoWindow = true, UseShellExecute = false });
        }
        else
        {
            MessageBox.Show(summary, "LANRERO Boost", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void RevertAll_Click(object sender, RoutedEventArgs e)
    {
        if (_engine == null || _busy) return;
        // Snapshot taken before the loop, so the count shown in the dialog matches the tweaks that
        // are processed.
        var targets = _engine.Revertible.ToList();
        if (targets.Count == 0)
        {
            MessageBox.Show("Não há ajustes do LANRERO Boost para reverter.", "LANRERO Boost");
            return;
        }
        if (MessageBox.Show($"Restaurar os valores originais de {targets.Count} ajuste(s)?",
                "LANRERO Boost", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SetBusy(true, "Revertendo...");
        Progress.IsIndeterminate = false;
        Progress.Maximum = targets.Count;
        Progress.Value = 0;
        var ok = 0;
        foreach (var t in targets)
        {
            if (await Task.Run(() => _engine!.Revert(t))) ok++;
            // Finds the item by reference. First throws if no item wraps t.
            var item = _items.First(i => i.Tweak == t);
            item.Status = await Task.Run(() => _engine!.DisplayStatus(t));
            Progress.Value++;
        }
        UpdateScore();
        SetBusy(false, $"{ok} de {targets.Count} ajuste(s) revertido(s). Reinicie o PC para concluir.");
        MessageBox.Show($"{ok} de {targets.Count} ajuste(s) revertido(s).\nReinicie o PC para concluir.", "LANRERO Boost");
    }

    private async void RevertOne_Click(object sender, RoutedEventArgs e)
    {
        if (_engine == null || _busy) return;
        // The row button's DataContext is the TweakItem for that row. Any other sender is ignored.
        if ((sender as FrameworkElement)?.DataContext is not TweakItem item) return;
        // A single tweak is reverted only if it is reversible and the engine's backup holds an
        // entry under its Id.
        if (!item.Tweak.Reversible || !_engine.Backup.Has(item.Tweak.Id))
        {
            MessageBox.Show("Este ajuste não foi aplicado pelo LANRERO Boost ou não pode ser revertido.", "LANRERO Boost");
            return;
        }
        SetBusy(true, $"Revertendo: {item.Title}...");
        var ok = await Task.Run(() => _engine!.Revert(item.Tweak));
        item.Status = await Task.Run(() => _engine!.DisplayStatus(item.Tweak));
        UpdateScore();
        SetBusy(false, ok ? $"Revertido: {item.Title}" : $"Falha ao reverter: {item.Title} (veja os Logs)");
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await AnalyzeAsync();
        // Applies the remembered profile again so the preselection matches the new statuses.
        SelectProfile(_profile);
    }

    private void Logs_Click(object sender, RoutedEventArgs e)
    {
        // Opens the log folder in Explorer. This works even while busy.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", Branding.LogDir) { UseShellExecute = true });
    }

    /// <summary>
    /// Shows the active license and offers to remove it, or opens activation when there is no
    /// license.
    /// </summary>
    private void License_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var current = LicenseManager.Current();
        if (current != null)
        {
            var result = MessageBox.Show(
                $"Licença ativa\n\nTitular: {current.Name}\nE-mail: {current.Email}\nID: {current.Id}\nValidade: {(current.Expires == null ? "vitalícia" : current.Expires.Value.ToString("dd/MM/yyyy"))}\n\nDeseja remover a licença deste PC?",
                "LANRERO Boost", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
                LicenseManager.Deactivate();
        }
        else
        {
            // ShowDialog is modal, so Apply_Click's second license check sees the result of
            // activation.
            new ActivationWindow { Owner = this }.ShowDialog();
        }
        // Updated in both branches, because either one can change whether a license is present.
        UpdateLicenseText();
    }

    private void UpdateLicenseText()
    {
        var current = LicenseManager.Current();
        LicenseText.Text = current == null ? "🔒 Modo análise — clique para ativar" : $"✔ Licenciado para {current.Name}";
        // Uses the "Warn" brush when there is no license and "Good" when there is one.
        LicenseText.Foreground = (System.Windows.Media.Brush)FindResource(current == null ? "Warn" : "Good");
    }

    private void SetBusy(bool busy, string text)
    {
        _busy = busy;
        StatusText.Text = text;
        // Only these three buttons are disabled. The profile buttons check _busy themselves.
        ApplyBtn.IsEnabled = AnalyzeBtn.IsEnabled = RevertBtn.IsEnabled = !busy;
        // Clears the indeterminate mode left by the restore-point step.
        if (!busy) Progress.IsIndeterminate = false;
    }
}
