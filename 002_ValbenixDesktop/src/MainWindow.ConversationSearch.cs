/*
 * Builds per-message context menus, opens a search dialog for one direct conversation or room, and
 * jumps from a chosen search hit to that message; it also wires the deletion-request panel into
 * setup. A search dialog opens only after ReviewedSearchContext confirms the context allows
 * messages. Each dialog gets its own ConversationSearchSession, which holds the client, viewer,
 * store, widgets and two timers and receives all of the dialog's events. Each dialog is tracked in
 * conversationSearchWindows so all of them can be closed together. Opening a hit re-checks
 * SearchHitContextCurrent after each await, so a stale result stops without touching the UI.
 */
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
        // Items whose data is not a ConversationMessage keep whatever menu they already have.
        if (item.DataContext is not ConversationMessage message) return;
        var menu = item.ContextMenu ?? new ContextMenu();
        // An existing menu is reused but emptied, so repeated calls rebuild the items from the
        // message's current state instead of adding duplicates.
        menu.Items.Clear();
        menu.PlacementTarget = item;
        menu.DataContext = message;
        var reply = new MenuItem { Header = "Reply", IsEnabled = message.CanReply, DataContext = message };
        reply.Click += ReplyToMessage_Click;
        var edit = new MenuItem { Header = "Edit message", Visibility = message.EditVisibility, IsEnabled = message.CanEdit, DataContext = message };
        edit.Click += ConversationEdit_Click;
        var delete = new MenuItem { Header = message.DeleteLabel, DataContext = message };
        delete.Click += ConversationDelete_Click;
        // Reporting is enabled only for server-history messages that are not still waiting to
        // send.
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
        // Walks a snapshot, so the collection can change while dialogs close.
        foreach (var window in conversationSearchWindows.ToArray()) window.Close();
    }

    private void SearchConversation_Click(object sender, RoutedEventArgs e)
    {
        if (FriendsList.SelectedItem is Friend friend)
        {
            // From here only the selected friend's direct conversation can be searched, and the
            // main window owns the dialog.
            OpenConversationSearch("direct", friend.UserId, friend.DisplayName, this);
            return;
        }
        Status("Choose a conversation to search.");
    }

    /// <summary>
    /// A room search needs the room open in roomWindows and allowing messages. A direct search
    /// needs the current content agreement to belong to this friend and to allow messages, so an
    /// agreement for a different friend fails.
    /// </summary>
    private bool ReviewedSearchContext(string scope, Guid context) =>
        scope == "room"
            ? roomWindows.TryGetValue(context, out var roomSearch) && RoomAllowsMessages(roomSearch)
            : currentContentAgreement is ContentAgreement directSearch && directSearch.FriendId == context && AgreementAllowsMessages(directSearch);

    private void OpenConversationSearch(string scope, Guid context, string title, Window owner)
    {
        // Reads api, account and local once, so the checks and the session all use the same
        // instances.
        var client = api; var viewer = account?.UserId; var store = local;
        // If any piece is missing or the context fails review, no dialog opens and no status is
        // shown.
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
        // The path is built from scope and context, e.g. api/conversation-search/room/{id}. The
        // session records the preferences revision at opening, plus the room's visibility epoch,
        // which is 0 for direct searches.
        var search = new ConversationSearchSession
        {
            window = this, client = client, viewer = viewer, store = store, scope = scope, context = context,
            results = results, input = input, dialog = dialog, older = olderButton, status = statusText, scroll = scroll,
            path = $"api/conversation-search/{scope}/{context}",
            localPolicy = store.Data.Preferences?.Revision,
            roomEpoch = scope == "room" && roomWindows.TryGetValue(context, out var roomSearch) ? roomSearch.VisibilityEpoch : 0,
            debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) },
            refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }
        };
        // The handlers are attached only after the session is fully built, so no event reaches a
        // half-filled session.
        input.TextChanged += search.QueryChanged;
        search.debounce.Tick += search.DebounceElapsed;
        olderButton.Click += search.OlderClicked;
        scroll.ScrollChanged += search.ScrollChanged;
        search.refresh.Tick += search.RefreshElapsed;
        closeButton.Click += search.CloseClicked;
        dialog.Closed += search.DialogClosed;
        dialog.Loaded += search.DialogLoaded;
        // Registered before the dialog is shown, so CloseConversationSearchViews can reach it.
        conversationSearchWindows.Add(dialog);
        ValbenixDialog.ShowTask(dialog);
    }

    // A conversation opened from a search result is brought back from the archive so that the list shows it.
    private void ShowConversationListFor(string key)
    {
        // Saves only when the key was actually archived, because Remove returns false otherwise.
        if (local is null || !local.Data.ArchivedConversations.Remove(key)) return;
        local.Save();
        friendListSignature = "";
    }

    private async Task OpenConversationSearchHit(string scope, Guid context, Guid messageId, ApiClient client, Guid viewer)
    {
        // One 20-second deadline covers every API call below. Its cancellation is caught by the
        // OperationCanceledException handler.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            if (!SearchHitContextCurrent(client, viewer, scope, context)) return;
            if (scope == "room")
            {
                var room = await client.Get<RoomSummary>($"api/profiles/rooms/{context}", deadline.Token);
                if (!SearchHitContextCurrent(client, viewer, scope, context)) return;
                await OpenRoom(room);
                if (!SearchHitContextCurrent(client, viewer, scope, context) || !roomWindows.TryGetValue(context, out var chat) || chat.Closed) return;
                // The epoch is taken before the fetch, so RoomResponseIsCurrent can reject a
                // message that was loaded after the room's visibility changed.
                var epoch = chat.VisibilityEpoch;
                var message = await client.Get<RoomMessage>($"api/rooms/{context}/messages/{messageId}", deadline.Token);
                if (!SearchHitContextCurrent(client, viewer, scope, context) || chat.Closed || !RoomResponseIsCurrent(chat, message, epoch)) return;
                // A deleted or no-longer-visible message is reported through the general catch as
                // a status message.
                if (message.Deleted || message.ContentState != "visible") throw new InvalidOperationException("This message is no longer available.");
                // The history is not re-rendered while the user is editing in the room.
                if (chat.Editing) { chat.Status.Text = "Finish editing before opening this search result."; return; }
                // The fetched message is stored by Id before rendering, so its card can be found
                // by a Tag equal to that Id and scrolled into view.
                chat.Messages[message.Id] = message;
                RenderRoomHistory(chat);
                if (chat.History.Children.OfType<Border>().FirstOrDefault(card => card.Tag is Guid value && value == message.Id) is { } card) card.BringIntoView();
                return;
            }
            // A direct hit is fetched by posting an empty body to the message's search URL, which
            // returns a history page.
            var page = await client.Post<HistoryPage>($"api/conversation-search/direct/{context}/{messageId}", new { }, deadline.Token);
            if (!SearchHitContextCurrent(client, viewer, scope, context)) return;
            foreach (var record in page.Items)
            {
                // Every row must be the requested message, and it must run viewer to friend or
                // friend to viewer; && binds tighter than ||. For example, a row from the viewer
                // to some other user fails both direction tests and throws.
                if (record.Id != messageId || (record.From != viewer || record.To != context) && (record.From != context || record.To != viewer)) throw new InvalidOperationException("This message is no longer available.");
                // Each row is applied with the page's content policy revision.
                ApplyContentHistoryRow(record, page.ContentPolicyRevision);
            }
            AppView.SelectedItem = ConversationTab;
            // The key is "friend:" followed by the id as 32 hex digits without hyphens.
            ShowConversationListFor("friend:" + context.ToString("N"));
            RefreshFriends(true);
            // After the refresh the friend's tile must exist; otherwise the error is shown as a
            // status.
            var tile = friendTiles.FirstOrDefault(value => value.UserId == context) ?? throw new InvalidOperationException("This conversation is no longer available.");
            FriendsList.SelectedItem = tile;
            FriendsList.ScrollIntoView(tile);
            await RefreshConversation();
            // RefreshConversation awaited, so the context and the selected friend are checked
            // again before the list is touched.
            if (!SearchHitContextCurrent(client, viewer, scope, context) || FriendsList.SelectedItem is not Friend selected || selected.UserId != context) return;
            var item = ConversationList.Items.OfType<ConversationMessage>().FirstOrDefault(value => value.Entry.Id == messageId);
            if (item is not null) { ConversationList.SelectedItem = item; ConversationList.ScrollIntoView(item); }
            else Status("This conversation is open. Its older history is still loading.");
        }
        catch (OperationCanceledException)
        {
            // The timeout message appears only if the user is still in the same context.
            if (SearchHitContextCurrent(client, viewer, scope, context)) Status("Opening the message took too long. Please try again.");
        }
        catch (Exception error)
        {
            if (SearchHitContextCurrent(client, viewer, scope, context)) Status(Friendly(error));
        }
    }

    private void InitializeDeletionRequests()
    {
        // Adds the panel's user section to account setup and its admin tab to the setup
        // categories.
        deletionRequestPanel = new DeletionRequestPanel(this);
        SetupAccountSection.Children.Add(deletionRequestPanel.UserSection);
        SetupCategories.Items.Add(deletionRequestPanel.AdminTab);
        SetupCategories.SelectionChanged += async (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors, so only changes raised by
            // SetupCategories itself load the admin list.
            if (ReferenceEquals(e.Source, SetupCategories)
                && deletionRequestPanel.AdminTab.IsSelected)
                await deletionRequestPanel.LoadAdmin(false, false);
        };
        AppView.IsVisibleChanged += (_, _) =>
        {
            // The panel is reset whenever the app view is hidden, and again when the window
            // closes.
            if (!AppView.IsVisible) deletionRequestPanel.Reset();
        };
        Closed += (_, _) => deletionRequestPanel.Reset();
    }

    /// <summary>
    /// The null-conditional call covers calls made before InitializeDeletionRequests has created
    /// the panel.
    /// </summary>
    private void ResetDeletionRequests() => deletionRequestPanel?.Reset();
}
