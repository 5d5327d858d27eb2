using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Valbenix.Desktop;

/// <summary>Headings and help text shared by the app's screens.</summary>
internal static class ScreenHelp
{
    /// <summary>A screen's title with the short explanation under it, in one block.</summary>
    internal static TextBlock Heading(string title, string help, double size = 20)
    {
        var heading = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        heading.Inlines.Add(new Run(title) { FontSize = size, FontWeight = FontWeights.SemiBold });
        heading.Inlines.Add(new LineBreak());
        heading.Inlines.Add(new Run(help) { Foreground = ThemePalette.Brush("Muted") });
        return heading;
    }

    /// <summary>Opens a public https link (no user name or password in it) in the user's browser.</summary>
    internal static Task OpenPublicLink(string link, CancellationToken cancellation)
    {
        // A token already cancelled gives a cancelled task and opens nothing.
        if (cancellation.IsCancellationRequested) return Task.FromCanceled(cancellation);
        // Rejected links come back as a faulted task, not a synchronous throw.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
            return Task.FromException(new InvalidOperationException("The host returned a link that is not a public https address."));
        // Shell execute hands the link to the default browser; the token only stops a run not yet
        // started.
        return Task.Run(() => { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }, cancellation);
    }
}
