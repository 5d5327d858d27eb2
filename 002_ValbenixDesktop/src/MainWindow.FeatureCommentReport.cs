using Valbenix;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing unless a signed-in account and an API client both exist.
    /// </summary>
    void OpenFeatureCommentReport(Window parent, Guid feature, OfficialFeatureComment comment)
    {
        if (account is not { } owner || api is not { } client) return;
        // The id is created once per dialog, so a Send retried after a failure submits the same
        // id. The captured owner and client let Current() notice a later sign-out or switch.
        var report = new FeatureCommentReport { active = true, main = this, owner = owner, client = client, feature = feature, comment = comment, id = Guid.NewGuid(), lifetime = new CancellationTokenSource() };
        report.window = ValbenixDialog.Create(parent, "Report Comment", 520, 420);
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "Tell Moderation What Happened", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = $"Your reason and a copy of {comment.DisplayName}’s comment will be available to the administrator. The other person is not notified. Look in My Reports for a response.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });
        report.reason = new TextBox { MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140 };
        panel.Children.Add(report.reason);
        report.status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(report.status);
        report.send = new Button { Content = "Send Report" }; report.cancel = new Button { Content = "Cancel" };
        report.send.Click += report.Send; report.cancel.Click += report.Cancel;
        panel.Children.Add(ValbenixDialog.Actions(report.send, report.cancel));
        report.window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Closing marks the report inactive and cancels any request still running.
        report.window.Closed += report.Closed;
        report.window.ContentRendered += report.Rendered;
        ValbenixDialog.ShowTask(report.window);
    }

    sealed class FeatureCommentReport
    {
        public bool active;
        /// <summary>
        /// null! only silences nullable warnings; OpenFeatureCommentReport assigns every field
        /// before hooking a handler that reads it.
        /// </summary>
        public MainWindow main = null!;
        public Account owner = null!;
        public ApiClient client = null!;
        public Window window = null!;
        public TextBox reason = null!;
        public TextBlock status = null!;
        public Button send = null!;
        public CancellationTokenSource lifetime = null!;
        public Guid feature;
        public OfficialFeatureComment comment = null!;
        public Guid id;
        public Button cancel = null!;

        /// <summary>
        /// False once the dialog has closed, the window's account has changed, or its ApiClient has
        /// been replaced by another instance.
        /// </summary>
        internal bool Current() => active && main.account?.UserId == owner.UserId && main.api == client;

        internal void Cancel(object sender, RoutedEventArgs e) => window.Close();

        internal async void Send(object sender, RoutedEventArgs e)
        {
            if (!Current()) return;
            var text = reason.Text.Trim();
            if (text.Length == 0) { status.Text = "Enter a reason before sending."; reason.Focus(); return; }
            // Disabled before the await so a second click cannot post twice; it is re-enabled only
            // on failure.
            send.IsEnabled = false;
            // The request ends at whichever comes first: the dialog closing or 15 seconds.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await client.Post<Guid>($"api/official-features/{feature}/comments/{comment.Id}/report", new MessageReportSubmission(id, comment.Id, text), deadline.Token);
                if (Current())
                {
                    status.Text = "Report received. Look in My Reports for a response.";
                    reason.IsReadOnly = true;
                    cancel.Content = "Close";
                    // Not awaited; the report list refreshes in the background.
                    _ = main.LoadReportsAsync(false, true);
                }
            }
            catch (Exception exception)
            {
                // A failure, including the timeout, keeps the typed reason and allows a retry.
                if (Current()) { status.Text = Friendly(exception) + " Your reason is still here."; send.IsEnabled = true; }
            }
        }

        internal void Closed(object sender, EventArgs e) { active = false; lifetime.Cancel(); }

        internal void Rendered(object sender, EventArgs e) => reason.Focus();
    }

    sealed partial class OfficialFeaturesLoad
    {
        public MainWindow main = null!;
        public ApiClient client = null!;
        public Guid? user;
        public int generation;
        public int mutationEpoch;
        public CancellationToken cancellation;

        /// <summary>
        /// A result applies only while client, account, both counters and the token still match the
        /// values the load began with.
        /// </summary>
        internal bool Current() =>
            main.api == client
            && (main.account is { } account ? account.UserId == user : user is null)
            && main.officialFeaturesGeneration == generation
            && main.officialFeaturesMutationEpoch == mutationEpoch
            && !cancellation.IsCancellationRequested;

        internal async void Reload() => await main.LoadOfficialFeatures(true, false);
    }
}
