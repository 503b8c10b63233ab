using System;
using System.IO;
using System.Windows;
using EldeVik.Core;
using EldeVik.Core.Licensing;

namespace EldeVik.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;

        // The flag must come first and match exactly, and a path must follow it.
        if (e.Args.Length >= 2 && e.Args[0] == "--report")
        {
            try { File.WriteAllText(e.Args[1], Engine.Create().Report()); }
            catch (Exception ex) { File.WriteAllText(e.Args[1], "ERRO: " + ex); }
            Shutdown();
            return;
        }

        var settings = AppSettings.Load();

        // 1) Consentimento
        if (!settings.ConsentAccepted)
        {
            var consent = new ConsentWindow();
            if (consent.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            // Saving who accepted and when lets later launches skip the consent dialog.
            settings.ConsentAccepted = true;
            settings.ConsentDate = DateTime.Now;
            settings.ConsentUser = Environment.UserName;
            settings.Save();
            Logger.Info("Termos aceitos por " + Environment.UserName);
        }

        // 2) Licença — se já tem válida segue; senão mostra ativação (pode cancelar).
        if (LicenseManager.Current() is null)
        {
            var act = new ActivationWindow();
            // The dialog's result is ignored, so skipping activation still opens the main window.
            act.ShowDialog();
        }

        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Logger.Error("Erro inesperado: " + e.Exception);
        MessageBox.Show("Ocorreu um erro inesperado:\n\n" + e.Exception.Message +
                        "\n\nDetalhes foram salvos no log.", "LANRERO Boost", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the message.
        e.Handled = true;
    }
}
