using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    private void ConfigureMessageMenu(ListBoxItem item)
    {
        if (item.DataContext is not ConversationMessage message) return;
        var menu = item.ContextMenu ?? new ContextMenu();
        menu.Items.Clear();
        menu.PlacementTarget = item;
        menu.DataContext = message;
        var reply = new MenuItem { Header = "Reply", IsEnabled = message.CanReply, DataContext = message };
        reply.Click += ReplyToMessage_Click;
        var edit = new MenuItem { Header = "Edit message", Visibility = message.EditVisibility, IsEnabled = message.CanEdit, DataContext = message };
        edit.Click += ConversationEdit_Click;
        var delete = new MenuItem { Header = message.DeleteLabel, DataContext = message };
        delete.Click += ConversationDelete_Click;
        var report = new MenuItem
        {
            Header = "Report Message",
            IsEnabled = message.Entry.ServerHistory && !message.Entry.PendingSend,
            DataContext = message
        };
        report.Click += ReportMessage_Click;
        menu.Items.Add(reply);
        menu.Items.Add(edit);
        menu.Items.Add(delete);
        menu.Items.Add(new Separator());
        menu.Items.Add(report);
        item.ContextMenu = menu;
    }

    private void CloseConversationSearchViews()
    {
        foreach (var window in conversationSearchWindows.ToArray()) window.Close();
    }

    private void SearchConversation_Click(object sender, RoutedEventArgs e)
    {
        if (FriendsList.SelectedItem is Friend friend)
        {
            OpenConversationSearch("direct", friend.UserId, friend.DisplayName, this);
            return;
        }
        Status("Choose a conversation to search.");
    }

    private bool ReviewedSearchContext(string scope, Guid context) =>
        scope == "room"
            ? roomWindows.TryGetValue(context, out var roomSearch) && RoomAllowsMessages(roomSearch)
            : currentContentAgreement is ContentAgreement directSearch && directSearch.FriendId == context && AgreementAllowsMessages(directSearch);

    private void OpenConversationSearch(string scope, Guid context, string title, Window owner)
    {
        var client = api; var viewer = account?.UserId; var store = local;
        if (client is null || viewer is null || store is null || !ReviewedSearchContext(scope, context)) return;
        var dialog = ValbenixDialog.Create(owner, $"Search · {title}", 720, 620, "OpenConversationSearch");
        var panel = new DockPanel { Margin = new Thickness(18) };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        header.Children.Add(AdminText("Search This Conversation"));
        var input = new TextBox { MaxLength = 120, Margin = new Thickness(0, 8, 0, 8) };
        AutomationProperties.SetName(input, "Search message text");
        header.Children.Add(input);
        header.Children.Add(AdminText("Current, visible message text only. Search works through older history in small batches."));
        var statusText = AdminText("Enter at least two characters.");
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
        header.Children.Add(statusText);
        var closeButton = ChatButton("Close"); closeButton.IsCancel = true;
        var olderButton = ChatButton("Search Older Messages"); olderButton.IsEnabled = false;
        var footer = ValbenixDialog.Actions(olderButton, closeButton);
        DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        var results = new StackPanel();
        var scroll = new ScrollViewer { Content = results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(scroll);
        dialog.Content = panel;
        var hits = new Dictionary<Guid, ConversationSearchHit>();
        ConversationSearchPage? pending = null;
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        long before = 0; int examined = 0; bool more = false, busy = false, closed = false; int generation = 0;
        SearchPolicyRevision? policy = null;
        long? localPolicy = store.Data.Preferences?.Revision;
        long roomEpoch = scope == "room" && roomWindows.TryGetValue(context, out var roomSearch) ? roomSearch.VisibilityEpoch : 0;
        int ticks = 0;
        var path = $"api/conversation-search/{scope}/{context}";

        async Task RenderPolicy()
        {
            generation++; hits.Clear(); pending = null; before = 0; examined = 0; more = false;
            results.Children.Clear(); olderButton.IsEnabled = false;
            if (scope == "room" && (!roomWindows.TryGetValue(context, out var chat) || chat.VisibilityEpoch != roomEpoch || !RoomAllowsMessages(chat))) return;
            if (scope != "room" && (currentContentAgreement is not { } directContext || directContext.FriendId != context || !AgreementAllowsMessages(directContext))) return;
            await PrepareStrongerSearchPolicy();
            long? freshLocalPolicy = store.Data.Preferences?.Revision;
            if (scope == "room" && freshLocalPolicy != localPolicy)
            {
                if (roomWindows.TryGetValue(context, out var room) && room.VisibilityEpoch == roomEpoch) await RenderRoomHistory(room);
                localPolicy = freshLocalPolicy;
            }
        }

        async Task Search(bool older, bool refreshOnly = false)
        {
            if (closed) return;
            var query = input.Text.Trim();
            string request; string fingerprint = string.Empty;
            if (older)
            {
                if (pending is not null) request = pending.Value.Request;
                else if (!more || query.Length < 2) return;
                else { request = Guid.NewGuid().ToString("N"); fingerprint = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{scope}\n{context}\n{client.Session}\n{query}\n{before}"))).ToLowerInvariant(); }
            }
            else
            {
                if (query.Length < 2) { results.Children.Clear(); hits.Clear(); before = 0; more = false; examined = 0; return; }
                request = Guid.NewGuid().ToString("N");
                fingerprint = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{scope}\n{context}\n{client.Session}\n{query}\n"))).ToLowerInvariant();
                before = 0; examined = 0; more = false;
            }
            if (busy && !refreshOnly) return;
            var current = ++generation; busy = true; olderButton.IsEnabled = false; statusText.Text = older ? "Searching older messages…" : "Searching…";
            var before0 = before;
            try
            {
                var result = await client.Post<ConversationSearchResult>(path, new ConversationSearchRequest(query, before == 0 ? null : before, request), default);
                if (current != generation || closed) return;
                if (scope == "room")
                {
                    if (!roomWindows.TryGetValue(context, out var chat) || chat.VisibilityEpoch != roomEpoch || !RoomAllowsMessages(chat)) { dialog.Close(); return; }
                    if (localPolicy is { } localRevision && RoomSearchPolicyIsStale(localRevision, chat.ContentPolicyRevision)) { await RenderRoomHistory(chat); dialog.Close(); return; }
                    if (policy is { } stale && result.ContentPolicyRevision is { } fresh)
                    {
                        var currentPolicy = store.Data.Preferences?.Revision;
                        if (RoomSearchPolicyIsStale(currentPolicy, chat.ContentPolicyRevision))
                        {
                            await RenderRoomHistory(chat);
                            localPolicy = currentPolicy;
                        }
                        if (RoomSearchPolicyIsStale(localPolicy, fresh))
                        {
                            dialog.Close();
                            return;
                        }
                        if (RoomSearchStratumChanged(stale, fresh))
                        {
                            await RenderPolicy();
                            if (current != generation || closed) return;
                            result = await client.Post<ConversationSearchResult>(path, new ConversationSearchRequest(query, null, request), default);
                            if (current != generation || closed || result.ContentPolicyRevision != fresh || RoomSearchStratumChanged(stale, result.ContentPolicyRevision)) return;
                        }
                        else result = result with { Items = result.Items.Where(hit => RoomSearchPolicySatisfies(fresh, RoomSearchPolicyFor(hit))).ToArray() };
                    }
                    if (result.ContentPolicyRevision is not null) policy = result.ContentPolicyRevision;
                    else if (policy is not null) return;
                }
                else
                {
                    if (currentContentAgreement is not { } directCurrent || directCurrent.FriendId != context || !AgreementAllowsMessages(directCurrent)) { dialog.Close(); return; }
                    if (policy is { } stale && result.ContentPolicyRevision is { } fresh)
                    {
                        await store.MergeRevisions(new[] { fresh }, default);
                        store.ResetShards(); await EnsureUnlocked(); RenderContentAgreements(); RenderFriends();
                        if (currentContentAgreement is not { } currentContent || currentContent.FriendId != context)
                        {
                            localPolicy = store.Data.Preferences?.Revision;
                            dialog.Close();
                            return;
                        }
                        localPolicy = AgreementPolicy.NewestPolicy(store.Data.Preferences?.Revision, Lineage(currentContent));
                        if (SearchPolicyIsStale(localPolicy, fresh))
                        {
                            dialog.Close();
                            return;
                        }
                        if (RoomSearchStratumChanged(stale, fresh))
                        {
                            await RenderPolicy();
                            if (current != generation || closed) return;
                            result = await client.Post<ConversationSearchResult>(path, new ConversationSearchRequest(query, null, request), default);
                            if (current != generation || closed || result.ContentPolicyRevision != fresh || RoomSearchStratumChanged(stale, result.ContentPolicyRevision)) return;
                        }
                        else result = result with { Items = result.Items.Where(hit => RoomSearchPolicySatisfies(fresh, RoomSearchPolicyFor(hit))).ToArray() };
                    }
                    if (result.ContentPolicyRevision is not null) policy = result.ContentPolicyRevision;
                    else if (policy is not null) return;
                }
                before = result.NextBefore ?? 0; more = result.More && before > 0; pending = result.More && result.NextBefore is not null ? new ConversationSearchPage(request, fingerprint, before0, before0 == 0 ? null : before0, refreshOnly) : null; examined += result.Examined;
                foreach (var hit in result.Items) hits[hit.Id] = hit;
                var ordered = hits.Values.OrderByDescending(hit => hit.MessageIndex).ThenByDescending(hit => hit.Id).ToArray();
                results.Children.Clear();
                foreach (var hit in ordered)
                {
                    var sender = scope == "room" && roomWindows.TryGetValue(context, out var chat) ? chat.Members.FirstOrDefault(member => member.UserId == hit.Sender)?.WhisperName ?? hit.Sender.ToString() : hit.IsMine ? client.Name : FriendSearchName(hit.Sender);
                    results.Children.Add(ValbenixChatTheme.ReceivedMessage(hit.Excerpt, sender, hit.SentAtUnixSeconds, whisper: false, border: value =>
                    {
                        value.Cursor = Cursors.Hand; value.ToolTip = "Scroll to this message";
                        value.MouseLeftButtonUp += async (_, clicked) => { clicked.Handled = true; await OpenConversationSearchHit(scope, context, hit.Id, client, viewer.Value); };
                        AutomationProperties.SetName(value, "Scroll to message: " + hit.Excerpt);
                    }));
                }
                if (!scope.Equals("room", StringComparison.Ordinal) && hits.Count == 0 && more && examined > 0 && examined % 30_000 == 0)
                    statusText.Text = $"No text matches have been found yet. Searched {examined:n0} readable direct messages.";
                else statusText.Text = hits.Count == 0 && !more ? "No visible message contains those words." : examined > 0 && scope != "room" ? $"Searched {examined:n0} readable direct messages." : "";
                olderButton.IsEnabled = more;
            }
            catch (Exception error) when (!refreshOnly) { statusText.Text = Friendly(error); }
            finally { if (current == generation) busy = false; }
        }

        input.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
        debounce.Tick += async (_, _) => { debounce.Stop(); await Search(false); };
        olderButton.Click += async (_, _) => await Search(true);
        scroll.ScrollChanged += (_, e) =>
        {
            if (e.VerticalOffset < 24 && !busy) ticks = 0;
        };
        refresh.Tick += (_, _) =>
        {
            if (++ticks < 3) return;
            ticks = 0;
            _ = Search(pending is not null, true);
        };
        closeButton.Click += (_, _) => dialog.Close();
        dialog.Closed += (_, _) =>
        {
            closed = true; generation++; debounce.Stop(); refresh.Stop();
            conversationSearchWindows.Remove(dialog);
        };
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                await PrepareStrongerSearchPolicy();
                if (scope == "room")
                {
                    if (roomWindows.TryGetValue(context, out var chat) && chat.VisibilityEpoch == roomEpoch) await RenderRoomHistory(chat);
                    localPolicy = store.Data.Preferences?.Revision;
                }
                await RenderPolicy();
            }
            catch (Exception error) { statusText.Text = Friendly(error); }
        };
        conversationSearchWindows.Add(dialog);
        ValbenixDialog.ShowTask(dialog);
    }

    private async Task OpenConversationSearchHit(string scope, Guid context, Guid messageId, ApiClient client, Guid viewer)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            if (!OwnsSearchClient(client)) return;
            if (scope == "room")
            {
                var room = await client.Get<RoomSummary>($"api/profiles/rooms/{context}", deadline.Token);
                if (!OwnsSearchClient(client)) return;
                await OpenRoom(room);
                if (!OwnsSearchClient(client) || !roomWindows.TryGetValue(context, out var chat) || chat.Closed) return;
                var epoch = chat.VisibilityEpoch;
                var message = await client.Get<RoomMessage>($"api/rooms/{context}/messages/{messageId}", deadline.Token);
                if (!OwnsSearchClient(client) || chat.Closed || !RoomResponseIsCurrent(chat, message, epoch)) return;
                if (message.Deleted || message.ContentState != "visible") throw new InvalidOperationException("This message is no longer available.");
                if (chat.Editing) { chat.Status.Text = "Finish editing before opening this search result."; return; }
                chat.Messages[message.Id] = message;
                RenderRoomHistory(chat);
                if (chat.History.Children.OfType<Border>().FirstOrDefault(card => card.Tag is Guid value && value == message.Id) is { } card) card.BringIntoView();
                return;
            }
            var page = await client.Post<HistoryPage>($"api/conversation-search/direct/{context}/{messageId}", new { }, deadline.Token);
            if (!OwnsSearchClient(client)) return;
            foreach (var record in page.Items)
            {
                if (record.Id != messageId || (record.From != viewer || record.To != context) && (record.From != context || record.To != viewer)) throw new InvalidOperationException("This message is no longer available.");
                ApplyContentHistoryRow(record, page.ContentPolicyRevision);
            }
            AppView.SelectedItem = ConversationTab;
            ShowConversationListFor("friend:" + context.ToString("N"));
            RefreshFriends(true);
            var tile = friendTiles.FirstOrDefault(value => value.UserId == context) ?? throw new InvalidOperationException("This conversation is no longer available.");
            FriendsList.SelectedItem = tile;
            FriendsList.ScrollIntoView(tile);
            await RefreshConversation();
            if (!OwnsSearchClient(client) || FriendsList.SelectedItem is not Friend selected || selected.UserId != context) return;
            var item = ConversationList.Items.OfType<ConversationMessage>().FirstOrDefault(value => value.Entry.ServerId == messageId);
            if (item is not null) { ConversationList.SelectedItem = item; ConversationList.ScrollIntoView(item); }
            else Status("This conversation is open. Its older history is still loading.");
        }
        catch (OperationCanceledException)
        {
            if (OwnsSearchClient(client)) Status("Opening the message took too long. Please try again.");
        }
        catch (Exception error)
        {
            if (OwnsSearchClient(client)) Status(Friendly(error));
        }
    }

    private void InitializeDeletionRequests()
    {
        deletionRequestPanel = new DeletionRequestPanel(this);
        SetupAccountSection.Children.Add(deletionRequestPanel.UserSection);
        SetupCategories.Items.Add(deletionRequestPanel.AdminTab);
        SetupCategories.SelectionChanged += async (_, e) =>
        {
            if (ReferenceEquals(e.Source, SetupCategories)
                && deletionRequestPanel.AdminTab.IsSelected)
                await deletionRequestPanel.LoadAdmin(false, false);
        };
        AppView.IsVisibleChanged += (_, _) =>
        {
            if (!AppView.IsVisible) deletionRequestPanel.Reset();
        };
        Closed += (_, _) => deletionRequestPanel.Reset();
    }

    private void ResetDeletionRequests() => deletionRequestPanel?.Reset();
}
