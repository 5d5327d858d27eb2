using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class SafetyManagementPanel
    {
        private Task LoadHistory(bool older) =>
            Run(async (client, ct, current) =>
            {
                if (guidance)
                {
                    if (id is not Guid documentId)
                    {
                        status.Text = "Open a document first.";
                        return;
                    }
                    var page = await Task.Run(
                        () => client.Get<CommunityGuidancePage>(
                            $"api/moderation/community-guidance/{documentId}/versions?before={(older ? auditNext : 0L)}",
                            ct),
                        ct);
                    if (!current())
                        return;
                    history.ItemsSource = page.Items
                        .Select(x => new Row(
                            $"v{x.Revision} · {x.ChangedByName} · {x.ChangedAtUtc.ToLocalTime():g} · {x.ChangeNote}",
                            x))
                        .ToList();
                    auditNext = page.Next;
                }
                else
                {
                    var page = await client.Get<SafetySignalAuditPage>(
                        $"api/moderation/safety-signals/audit?before={(older ? auditNext : 0L)}",
                        ct);
                    if (!current())
                        return;
                    history.ItemsSource = page.Items
                        .Select(x => new Row(
                            $"{x.AtUtc.ToLocalTime():g} · {x.ActorName} · {x.Action}: {x.Description}",
                            x))
                        .ToList();
                    auditNext = page.Next;
                }
                status.Text = "Showing a bounded page of recorded changes.";
            });

        private Task ReadVersion()
        {
            if (!busy &&
                history.SelectedItem is Row { Value: CommunityGuidanceSummary summary } &&
                Discard())
                return OpenDocument(summary.Id, summary.Revision, true);
            return Task.CompletedTask;
        }

        private async Task StartNewDocument()
        {
            if (Discard())
                ClearDraft();
            await Task.CompletedTask;
        }

        private async Task Reload()
        {
            loaded = false;
            await Load(false);
        }

        private Task LoadMore() => Load(true);

        private async void DocumentDoubleClick(object sender, MouseButtonEventArgs e)
        {
            await OpenSelected();
        }

        private void BodyPasting(object sender, DataObjectPastingEventArgs e)
        {
            var text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            if (text is not null && text.Length > SectionSize - (body.Text.Length - body.SelectionLength))
            {
                e.CancelCommand();
                status.Text = "This text is longer than one section. Use Paste Full Document to replace the document without truncating it.";
            }
        }

        private Task PreviousSection() => MoveSection(-1);

        private Task NextSection() => MoveSection(1);

        private async Task AddSection()
        {
            CaptureSection();
            if (chunks.Sum(x => x.Length) >= 2000000)
            {
                status.Text = "The document has reached its 2,000,000-character limit.";
                return;
            }
            chunks.Add("");
            chunkIndex = chunks.Count - 1;
            ShowSection();
            dirty = true;
            await Task.CompletedTask;
        }

        private async Task DiscardDraft()
        {
            if (Discard())
                ClearDraft();
            await Task.CompletedTask;
        }

        private Task LoadRecentHistory() => LoadHistory(false);

        private Task LoadOlderHistory() => LoadHistory(true);

        private void EditorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!filling)
                dirty = true;
        }

        private void EditorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!filling)
                dirty = true;
        }

        private void OptionChecked(object sender, RoutedEventArgs e)
        {
            dirty = true;
        }

        private void OptionUnchecked(object sender, RoutedEventArgs e)
        {
            dirty = true;
        }

        private sealed record Row(string Label, object Value);
    }

    private sealed class TypingView
    {
        public required ApiClient Client;
        public required LocalStore Store;
        public required Guid User;
        public required string Path;
        public required Guid Target;
        public required TextBox Input;
        public required TextBlock Label;
        public required Func<bool> Visible;
        public long Revision;
        public bool Closed;
        public bool Published;
        public bool Reading;
        public DateTime LastInput;
        public DateTime LastPulse;
        public DateTime NextRead;
        public DateTime Expires;
        public DateTime LastCue;
        public Guid ViewId = Guid.NewGuid();
        public string LastPeople = "";
    }
}
