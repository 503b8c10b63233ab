/*
 * Startup dialog for when no license is active: it shows this machine's identifier to copy, sends
 * the typed key to LicenseManager.Activate, and closes with true on success or false on skip.
 */
using System.Windows;
using EldeVik.Core.Licensing;

namespace EldeVik.App;

public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
        MachineBox.Text = MachineId.Get();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(MachineBox.Text);
        ErrorText.Text = "";
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        var err = LicenseManager.Activate(KeyBox.Text);
        // A non-null return is the error message, so it is shown and the window stays open for
        // another try.
        if (err is not null)
        {
            ErrorText.Text = err;
            return;
        }
        var p = LicenseManager.Current();
        MessageBox.Show($"Licença ativada!\n\nTitular: {p!.Name}\nValidade: {(p.Expires.HasValue ? p.Expires.Value.ToString("dd/MM/yyyy") : "vitalícia")}",
            "LANRERO Boost", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
