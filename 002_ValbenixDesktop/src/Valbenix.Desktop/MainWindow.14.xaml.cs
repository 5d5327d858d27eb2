using Valbenix;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    sealed class FeatureCommentReport
    {
        public bool active;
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

        internal bool Current() => active && main.account?.UserId == owner.UserId && main.api == client;

        internal void Cancel(object sender, RoutedEventArgs e) => window.Close();

        internal async void Send(object sender, RoutedEventArgs e)
        {
            if (!Current()) return;
            var text = reason.Text.Trim();
            if (text.Length == 0) { status.Text = "Enter a reason before sending."; reason.Focus(); return; }
            send.IsEnabled = false;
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
                    main.LoadReports(false, true);
                }
            }
            catch (Exception exception)
            {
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

        internal bool Current() =>
            main.api == client
            && (main.account is { } account ? account.UserId == user : user is null)
            && main.officialFeaturesGeneration == generation
            && main.officialFeaturesMutationEpoch == mutationEpoch
            && !cancellation.IsCancellationRequested;

        internal async void Reload() => await main.LoadOfficialFeatures(true, false);
    }
}
