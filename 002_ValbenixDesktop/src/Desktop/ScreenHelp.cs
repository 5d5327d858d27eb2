using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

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

    /// <summary>A token for one request of a screen: it stops the request once the screen is no longer current (checked twice a second),
    /// which is told through <paramref name="report"/>, or silently when the host takes longer than <paramref name="seconds"/>
    /// (the caller's catch then shows <see cref="Retry"/>).</summary>
    internal static CancellationToken Cancellation(Func<bool> valid, Action<string> report, int seconds = 30)
    {
        var source = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher.CurrentDispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            if (source.IsCancellationRequested) { timer.Stop(); return; }
            if (valid()) return;
            timer.Stop();
            source.Cancel();
            report("Stopped: this screen changed before the host answered.");
        };
        timer.Start();
        return source.Token;
    }

    /// <summary>The same, for a dialog: current while <paramref name="dialog"/> is still open.</summary>
    internal static CancellationToken Cancellation(Func<Window?> dialog, Action<string> report, int seconds = 30) =>
        Cancellation(() => dialog() is { IsLoaded: true, IsVisible: true }, report, seconds);

    /// <summary>A token that only stops a request after <paramref name="seconds"/> (for closing work that must not hang).</summary>
    internal static CancellationToken Timeout(int seconds) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

    /// <summary>What went wrong, in the words shown to the user, with the invitation to try again.</summary>
    internal static string Retry(Exception error) => error switch
    {
        HttpRequestException => "Can't reach the host. Check your connection and try again.",
        OperationCanceledException => "The host took too long to respond. Please try again.",
        _ => error.Message.TrimEnd('.') + ". Please try again."
    };

    /// <summary>A failed task carrying <paramref name="message"/>, so that the dialog's task runner shows it in the dialog's status;
    /// nothing is shown once <paramref name="owner"/> has closed.</summary>
    internal static Task DialogException(Window owner, string message) =>
        owner.IsLoaded ? Task.FromException(new InvalidOperationException(message)) : Task.CompletedTask;

    /// <summary>Opens a public https link (no user name or password in it) in the user's browser.</summary>
    internal static Task OpenPublicLink(string link, CancellationToken cancellation)
    {
        if (cancellation.IsCancellationRequested) return Task.FromCanceled(cancellation);
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
            return Task.FromException(new InvalidOperationException("The host returned a link that is not a public https address."));
        return Task.Run(() => { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }, cancellation);
    }

    /// <summary>The same, for a dialog: the link is only opened while <paramref name="owner"/> is still open.</summary>
    internal static Task OpenPublicLink(Window owner, string link, CancellationToken cancellation) =>
        owner.IsLoaded ? OpenPublicLink(link, cancellation) : Task.CompletedTask;
}
