using System.Collections.Concurrent;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>Loads successively more room history while browsing the current first-unread boundary.</summary>
    private async Task ShowMoreFirstUnreadContext(RoomChat state, UIElement unread)
    {
        if (state.Closed || state.Loading)
            return;
        var boundary = firstUnreadRoomCounts.GetValueOrDefault(state.Room.Id);
        if (boundary?.Count is not > 0)
        {
            state.Status.Text = "There were no unread messages when you opened this chat.";
            return;
        }

        unread.IsEnabled = false;
        try
        {
            for (var attempt = 0; attempt < 5 && !state.Closed; attempt++)
            {
                if (state.Messages.Values.LongCount(m => !m.Deleted
                    && m.SenderId != state.UserId && m.Sequence <= (boundary?.Through ?? long.MaxValue)) >= boundary.Count
                    || state.Earlier.Visibility != Visibility.Visible)
                    break;
                await LoadRoom(state, true);
            }

            if (state.Closed)
                return;
            var unreadMessages = state.Messages.Values
                .Where(m => !m.Deleted && m.SenderId != state.UserId && m.Sequence <= (boundary?.Through ?? long.MaxValue))
                .OrderByDescending(m => m.Sequence)
                .ToArray();
            if (unreadMessages.Length < boundary.Count)
            {
                state.Status.Text = "More earlier messages are needed. Choose First Unread again to continue loading.";
                return;
            }

            var target = unreadMessages[(int)Math.Min(boundary.Count - 1, int.MaxValue)];
            state.History.Children.OfType<FrameworkElement>().FirstOrDefault(element =>
                element.Tag is Guid id && id == target.Id)?.BringIntoView();
        }
        finally
        {
            if (!state.Closed)
                unread.IsEnabled = true;
        }
    }

    private void ShowComposerInsertMenu()
    {
        var menu = new ContextMenu();
        void Item(string label, Action action)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item("New room message", () => ShowRoomComposer(null, null));
        menu.IsOpen = true;
    }

    private void UnreadProfile(object sender, EventArgs e)
    {
        MarkConversationRead();
        RefreshContentAgreement();
    }

    private void PrivacyProfile(object sender, EventArgs e)=>PrivacyWindow.Set(this);

    /// <summary>Finishes closing a detached chat window for the given friend.</summary>
    private EventHandler DetachedChatClosed(MainWindow host, Friend friend) => (_, _) => FinishDetachedChatClose(host, friend.UserId);

    /// <summary>Adds an explanatory line to the direct-conversation permission panel.</summary>
    private void AddDirectPermissionNote(string text)
        => directPermissionPanel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });

    /// <summary>Adds a button that changes the direct-conversation permission through the given route.</summary>
    private void AddDirectPermissionAction(Friend friend, string label, string route, long? revision = null)
    {
        var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left };
        button.IsEnabled = !directPermissionChanging;
        button.Margin = new Thickness(0, 5, 0, 0);
        button.Click += async (_, _) => await ChangeDirectConversationPermission(friend.UserId, route, revision);
        directPermissionPanel.Children.Add(button);
    }

    private async void RefreshDirectPermission(object sender, RoutedEventArgs e) => await RefreshDirectConversationPermission();

    /// <summary>True while the same account, server client and local store are still active.</summary>
    private bool ReceiptContextCurrent(Account owner, ApiClient client, LocalStore store)
        => account?.UserId == owner.UserId && api == client && local == store;

    /// <summary>Collects an inbound server message that still needs a delivery receipt.</summary>
    private void CollectDeliveredReceipt(HistoryEntry x, Account owner, HashSet<(Guid, int)> selected, List<HistoryEntry> incoming)
    {
        if (x.ServerHistory && x.To == owner.UserId && !x.DeletePending && !x.PendingAck && !x.ContentBlocked && !x.ContentHeld
            && !directDeliveredAcknowledged.Contains(x.Id + ":" + x.Revision) && selected.Add((x.Id, x.Revision)))
            incoming.Add(x);
    }

    /// <summary>True for a friend's visible message received after read receipts were enabled and not yet acknowledged.</summary>
    private bool ReadReceiptPending(ConversationMessage x, Friend friend, DateTime enabledAt, ReceiptPreferences preferences)
        => x.Entry.From == friend.UserId && x.Entry.ServerHistory
            && x.Entry.At.ToUniversalTime() >= enabledAt.ToUniversalTime() && DirectReceiptVisible(x)
            && !directReadAcknowledged.Contains(x.Entry.Id + ":" + x.Entry.Revision + ":" + preferences.Revision);

    /// <summary>True while a discovery chat page request still belongs to the current selection.</summary>
    private bool DiscoveryChatPageCurrent(CancellationTokenSource cancellation, int generation, Account owner, ApiClient client, string key)
        => !cancellation.IsCancellationRequested && generation == discoveryChatPageGeneration
            && account?.UserId == owner.UserId && api == client && key == discoverySelectedKey;

    /// <summary>True while a search result may still be opened in the current session.</summary>
    private bool SearchHitContextCurrent(ApiClient client, Guid viewer, string scope, Guid context)
        => api == client && account?.UserId == viewer && ReviewedSearchContext(scope, context);

    /// <summary>State and handlers of one open conversation search dialog.</summary>
    private sealed class ConversationSearchSession
    {
        public bool closed;
        public MainWindow window = null!;
        public ApiClient client = null!;
        public Guid? viewer;
        public LocalStore store = null!;
        public string scope = null!;
        public Guid context;
        public StackPanel results = null!;
        public Dictionary<Guid, ConversationSearchHit> hits = new();
        public TextBox input = null!;
        public Window dialog = null!;
        public bool busy;
        public CancellationTokenSource? pending;
        public int generation;
        public long before;
        public int examined;
        public bool more;
        public Button older = null!;
        public TextBlock status = null!;
        public string path = null!;
        public string? policy;
        public DispatcherTimer debounce = null!;
        public ScrollViewer scroll = null!;
        public long? localPolicy;
        public long roomEpoch;
        public int ticks;
        public DispatcherTimer refresh = null!;

        /// <summary>True while the dialog still belongs to the active account, server and reviewed context.</summary>
        public bool IsCurrent()
            => !closed && window.api == client && window.account?.UserId == viewer && window.local == store
                && window.ReviewedSearchContext(scope, context);

        public void Render()
        {
            results.Children.Clear();
            foreach (var hit in hits.Values.OrderByDescending(x => x.At))
            {
                var content = new StackPanel();
                content.Children.Add(AdminText(hit.Author + " · " + hit.At.ToLocalTime().ToString("g"), false));
                var match = hit.Text.IndexOf(input.Text.Trim(), StringComparison.OrdinalIgnoreCase);
                var start = Math.Max(0, match - 60);
                var snippet = hit.Text.Substring(start, Math.Min(240, hit.Text.Length - start));
                content.Children.Add(AdminText((start > 0 ? "…" : "") + snippet + (start + snippet.Length < hit.Text.Length ? "…" : ""), false));
                var open = new Button
                {
                    Content = content,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 2, 0, 5),
                    Padding = new Thickness(8),
                };
                AutomationProperties.SetName(open, "Open message from " + hit.Author + ", " + hit.At.ToLocalTime().ToString("g") + ": " + snippet);
                open.Click += async (_, _) =>
                {
                    dialog.Close();
                    await window.OpenConversationSearchHit(scope, context, hit.Id, client, viewer.Value);
                };
                results.Children.Add(open);
            }
        }

        public async Task Search(bool reset, bool revalidate = false)
        {
            if (!IsCurrent() || busy && !reset)
                return;
            var query = input.Text.Trim();
            if (query.Length < 2)
                return;
            if (reset)
            {
                pending?.Cancel();
                generation++;
                before = 0;
                examined = 0;
                hits.Clear();
                results.Children.Clear();
                more = false;
            }

            var mine = generation;
            var request = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            pending = request;
            busy = true;
            older.IsEnabled = false;
            status.Text = revalidate ? "Checking current message access…" : "Searching messages…";
            try
            {
                var page = await client.Post<ConversationSearchPage>(path,
                    new ConversationSearchRequest(query, before, revalidate ? hits.Keys.ToList() : null), request.Token);
                if (!IsCurrent() || mine != generation || query != input.Text.Trim())
                    return;
                var stamp = $"{page.PolicyRevision}/{page.VisibilityRevision}/{page.ProfanityStamp}";
                if (policy != null && policy != stamp)
                    hits.Clear();
                policy = stamp;
                if (revalidate)
                    hits.Clear();
                else
                {
                    before = page.NextBefore;
                    more = page.HasMore;
                    examined += page.Examined;
                }
                foreach (var hit in page.Items)
                {
                    if (hits.Count < 100 || hits.ContainsKey(hit.Id))
                        hits[hit.Id] = hit;
                }
                Render();
                status.Text = $"{hits.Count} matches · {examined} messages searched."
                    + (hits.Count >= 100 ? " Narrow your search to see more matches."
                        : more ? " Older history is available." : " Reached the start of this conversation.");
            }
            catch (OperationCanceledException)
            {
                if (IsCurrent() && mine == generation)
                {
                    hits.Clear();
                    results.Children.Clear();
                    status.Text = "Search stopped. Change the search text to try again.";
                }
            }
            catch (Exception ex)
            {
                if (IsCurrent() && mine == generation)
                {
                    hits.Clear();
                    results.Children.Clear();
                    status.Text = "Could not search messages. " + Friendly(ex);
                }
            }
            finally
            {
                if (pending == request)
                    pending = null;
                request.Dispose();
                if (mine == generation)
                {
                    busy = false;
                    older.IsEnabled = more && hits.Count < 100;
                }
            }
        }

        public void QueryChanged(object sender, TextChangedEventArgs e)
        {
            pending?.Cancel();
            generation++;
            busy = false;
            hits.Clear();
            results.Children.Clear();
            older.IsEnabled = false;
            debounce.Stop();
            status.Text = "Enter at least two characters.";
            if (input.Text.Trim().Length >= 2)
                debounce.Start();
        }

        public async void DebounceElapsed(object? sender, EventArgs e)
        {
            debounce.Stop();
            await Search(true, false);
        }

        public async void OlderClicked(object sender, RoutedEventArgs e) => await Search(false, false);

        public async void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange > 0 && scroll.ScrollableHeight - scroll.VerticalOffset < 80 && more && hits.Count < 100)
                await Search(false, false);
        }

        /// <summary>Closes the dialog once its context changes and periodically revalidates shown results.</summary>
        public async void RefreshElapsed(object? sender, EventArgs e)
        {
            if (!IsCurrent()
                || (store.Data.Preferences is { } preferences ? preferences.Revision != localPolicy : localPolicy.HasValue)
                || scope == "room" && !(window.roomWindows.TryGetValue(context, out var room) && !room.Closed && room.VisibilityEpoch == roomEpoch))
            {
                dialog.Close();
                return;
            }
            if (++ticks % 15 != 0 || hits.Count == 0 || busy)
                return;
            await Search(false, true);
        }

        public void CloseClicked(object sender, RoutedEventArgs e) => dialog.Close();

        public void DialogClosed(object? sender, EventArgs e)
        {
            window.conversationSearchWindows.Remove(dialog);
            closed = true;
            generation++;
            pending?.Cancel();
            debounce.Stop();
            refresh.Stop();
            hits.Clear();
            results.Children.Clear();
            input.Clear();
        }

        public void DialogLoaded(object sender, RoutedEventArgs e)
        {
            input.Focus();
            refresh.Start();
        }
    }
}
