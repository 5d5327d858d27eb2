/*
 * Turns launch-at-sign-in on or off by creating or deleting a shortcut in the user's Startup
 * folder, and supplies a small window shown while startup update checks run. The shortcut name
 * comes from a hash of LocalStore.Root, so each profile root gets its own shortcut, and Enabled
 * only checks whether that file exists. Set builds the shortcut through the WScript.Shell COM
 * object and releases both COM objects afterward.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Valbenix.Core;

namespace Valbenix.Desktop;

public static class StartupPreference
{
    /// <summary>
    /// The name uses the first 12 hex characters of the SHA-256 of the UTF-8 root path, so the same
    /// root always maps to the same file name and different roots get different names.
    /// </summary>
    private static string Shortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        "Kine-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(LocalStore.Root)))[..12] + ".lnk");
    public static bool Enabled => File.Exists(Shortcut);

    public static void Set(bool enabled)
    {
        // Disabling when no shortcut exists does nothing.
        if (!enabled)
        {
            if (File.Exists(Shortcut)) File.Delete(Shortcut);
            return;
        }
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The app location is unavailable.");
        dynamic? shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows shortcuts are unavailable."));
        object? link = null;
        try
        {
            link = shell.CreateShortcut(Shortcut);
            dynamic shortcut = link;
            shortcut.TargetPath = exe;
            // The root is wrapped in quotes so a path containing spaces arrives as one argument.
            shortcut.Arguments = "--startup --profile \"" + LocalStore.Root + "\"";
            shortcut.WorkingDirectory = AppContext.BaseDirectory;
            shortcut.Description = "Kine";
            shortcut.IconLocation = exe + ",0";
            shortcut.Save();
        }
        finally
        {
            // Releasing in finally frees the COM objects even if a property set or Save throws;
            // link stays null if CreateShortcut itself failed.
            if (link is not null) Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shell);
        }
    }
}

internal sealed class StartupProgressWindow : Window
{
    internal StartupProgressWindow()
    {
        Title = "Kine — Starting";
        Width = 440; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize;
        Background = ThemePalette.Brush("Background"); Foreground = ThemePalette.Brush("Text");
        FontFamily = new("Segoe UI"); FontSize = 14;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Opening Kine", FontSize = 22, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Checking for updates. If an update is available, it will download before you sign in.", TextWrapping = TextWrapping.Wrap, Margin = new(0,14,0,14) });
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6 });
        var cancel = new Button { Content = "Cancel Startup", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0,22,0,0), Padding = new(14,8,14,8) };
        // Cancel only closes this window and starts no other action here.
        cancel.Click += (_, _) => Close();
        panel.Children.Add(cancel);
        Content = panel;
        ResponsiveDialog.Attach(this);
        PrivacyWindow.AssociateOwner(this, Application.Current?.MainWindow);
    }
}
