using System.Windows;

namespace Valbenix.Desktop;

/// <summary>The WPF application: sets up the app-wide resources and handlers, then opens the main window.</summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The Windows startup shortcut (StartupPreference.Set) starts "--startup --profile <data folder>".
        int profile = Array.IndexOf(args, "--profile");
        if (profile >= 0 && profile + 1 < args.Length) Environment.SetEnvironmentVariable("KINE_DATA_DIR", args[profile + 1]);
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Resources["Valbenix.IsPrivateTest"] = false;
        ThemePalette.Initialize();
        PrivacyWindow.InitializePopupProtection();
        TooltipPlacement.Initialize();
        InputSizing.Initialize();
        AnimatedPictures.Initialize();
        app.Run(new MainWindow());
    }
}
