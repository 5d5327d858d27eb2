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
        app.Resources["Valbenix.IsPrivateTest"] = PrivateTestInstall.Enabled;
        ThemePalette.Initialize();
        PrivacyWindow.InitializePopupProtection();
        TooltipPlacement.Initialize();
        InputSizing.Initialize();
        AnimatedPictures.Initialize();
        if (!args.Contains("--startup"))
        {
            app.Run(new MainWindow());
            return;
        }
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        app.Startup += async (_, _) => await StartAfterWindowsSignIn(app);
        app.Run();
    }

    /// <summary>Started by Windows at sign-in: an update the host has published is installed before Kine opens.
    /// Cancel Startup ends Kine; a failed check or download is recorded and Kine opens as usual.</summary>
    private static async Task StartAfterWindowsSignIn(App app)
    {
        var progress = new StartupProgressWindow();
        var deciding = true;
        var cancelled = false;
        progress.Closed += (_, _) => cancelled = deciding;
        progress.Show();
        HostConnection? connection = null;
        Task recorded = Task.CompletedTask;
        try
        {
            connection = ClientConnection.Load();
            if (connection is not null)
            {
                using var client = new ApiClient(connection.Address);
                await client.Initialize();
                if (!cancelled && await UpdateManager.Check(client) is { } manifest)
                {
                    var installer = await UpdateManager.Download(client, manifest);
                    if (!cancelled)
                    {
                        UpdateManager.Launch(installer);
                        app.Shutdown();
                        return;
                    }
                }
            }
        }
        catch (Exception error)
        {
            if (connection is not null)
                recorded = Task.Run(() => Valbenix.Diagnostics.InstallationFailureQueue.Record(connection.ServerId, "UpdateFailed", error.HResult, UpdateManager.Current.ToString()));
        }
        deciding = false;
        if (cancelled)
        {
            await Valbenix.Diagnostics.InstallationFailureQueue.FinishBeforeExit(recorded);
            app.Shutdown();
            return;
        }
        var main = new MainWindow { WindowState = WindowState.Minimized };
        app.MainWindow = main;
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        progress.Close();
    }
}
