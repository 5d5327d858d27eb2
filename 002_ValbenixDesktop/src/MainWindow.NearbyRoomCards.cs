/*
 * Drives the nearby public chat panel: keyboard handling for the place suggestions, room cards
 * with unread badges and pin toggling, a dialog that creates a location room and posts its first
 * message, location search rows, a notification gate and friend menu actions. Most helper classes
 * capture the owner's ApiClient, user id and sometimes LocalStore when built. They compare these
 * with the owner's current values before acting and again after each await, so work from a
 * signed-out or switched account is dropped rather than applied to the new session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    private async void NearbyRadius_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter picks the highlighted suggestion only when its tag holds a ChatPlace, and marks
        // the key handled so it goes no further.
        if (e.Key == Key.Enter && nearbyPlaces.SelectedItem is ListBoxItem { Tag: ChatPlace place })
        { e.Handled = true; await SelectNearbyPlace(place); return; }
        if (e.Key is Key.Escape or Key.Tab)
        {
            // Both keys close the list, but only Escape is marked handled, so Tab still moves
            // focus on in the normal way.
            CloseNearbySuggestions(); nearbySearch.Focus(); e.Handled = e.Key == Key.Escape;
        }
    }

    private async void NearbyMenu_Opened(object? sender, RoutedEventArgs e)
    {
        // Opening the menu runs a search unless nearbyFillingSuggestion is set.
        if (!nearbyFillingSuggestion) await SearchNearbyPlaces(true);
    }

    private sealed class NearbyRoomCard
    {
        public RoomSummary room;
        public MainWindow owner;
        public TextBlock title;
        public Border unread;
        public TextBlock unreadText;
        public TextBlock preview;
        public MenuItem pin;
        public Button card;
        public ApiClient client;
        public Guid? user;

        internal void Update(RoomSummary latest)
        {
            // The preview is removed from the stored room as well as the display, so a later
            // ClearPreview or Update from this copy keeps it hidden.
            room = owner.NearbyPreviewAllowed ? latest : latest with { Preview = null };
            title.Text = room.Name + " · Public Chat";
            unread.Visibility = room.UnreadCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Counts above 99 show as "99+", so 150 shows "99+" and 7 shows "7", and a negative
            // count is clamped to 0.
            unreadText.Text = room.UnreadCount > 99 ? "99+" : Math.Max(0L, room.UnreadCount).ToString(CultureInfo.CurrentCulture);
            unread.ToolTip = room.UnreadCount == 1 ? "1 new message" : $"{room.UnreadCount} new messages";
            // With no preview, a room that has a LastMessageAt gets a hint to open it, and a room
            // without one says it has no messages.
            preview.Text = room.Preview ?? (room.LastMessageAt.HasValue ? "Open chat to view messages." : "No messages yet.");
            pin.Header = room.Pinned ? "Unpin Chat" : "Pin Chat";
            // The automation name joins title, unread count and preview into one string for screen
            // readers.
            AutomationProperties.SetName(card, title.Text + (room.UnreadCount > 0 ? $", {room.UnreadCount} new messages" : "") + ", " + preview.Text);
        }

        internal void ClearPreview()
        {
            Update(room with { Preview = null });
        }

        internal async void Card_Click(object sender, RoutedEventArgs e)
        {
            if (owner.api != client || owner.account?.UserId != user) return;
            try
            {
                await owner.OpenRoom(room, false);
            }
            catch (Exception ex)
            {
                if (owner.api == client && owner.account?.UserId == user)
                    owner.nearbyStatus.Text = Friendly(ex);
            }
        }

        internal async void Pin_Click(object sender, RoutedEventArgs e)
        {
            if (client == null || !user.HasValue || owner.api != client || owner.account?.UserId != user) return;
            // The epoch is captured before the request; if it changes while the request runs, the
            // returned preview is dropped instead of shown.
            var epoch = owner.nearbyPreviewEpoch;
            // The item stays disabled while the request runs and is re-enabled in finally, even
            // after the early return.
            pin.IsEnabled = false;
            try
            {
                // The request asks for the opposite of the card's current Pinned state.
                var updated = await client.Post<RoomSummary>($"api/rooms/{room.Id}/pin", new RoomPin(!room.Pinned));
                if (owner.api != client || owner.account?.UserId != user) return;
                Update(epoch != owner.nearbyPreviewEpoch ? updated with { Preview = null } : updated);
                await owner.LoadNearbyPins();
            }
            catch (Exception ex)
            {
                if (owner.api == client && owner.account?.UserId == user)
                    owner.nearbyStatus.Text = Friendly(ex);
            }
            finally
            {
                pin.IsEnabled = true;
            }
        }
    }

    private sealed class NewNearbyChatDialog
    {
        public Window window;
        public TextBox name;
        public TextBlock status;
        public TextBox opening;
        public MainWindow owner;
        public ApiClient client;
        public LocalStore store;
        public Guid? user;
        public Button create;
        public ChatPlace place;

        internal void Cancel_Click(object sender, RoutedEventArgs e)
        {
            window.Close();
        }

        internal async void Create_Click(object sender, RoutedEventArgs e)
        {
            // The subject is checked first, then the post text, so only the first missing field is
            // reported.
            if (string.IsNullOrWhiteSpace(name.Text)) { status.Text = "Enter a subject."; return; }
            if (string.IsNullOrWhiteSpace(opening.Text)) { status.Text = "Enter an original post."; return; }
            // If the session changed since the dialog opened, it closes without creating anything.
            if (owner.api != client || owner.local != store || owner.account?.UserId != user)
            {
                window.Close();
                return;
            }
            create.IsEnabled = false;
            try
            {
                // Creates a "location" room for the chosen place with the trimmed subject; the
                // opening text goes to CompleteNewChat untrimmed.
                var room = await client.Post<RoomSummary>("api/rooms", new RoomCreate(name.Text.Trim(), "location", null, place.Id, null, "Closed", false));
                if (owner.api != client || owner.account?.UserId != user)
                {
                    window.Close();
                    return;
                }
                // The dialog closes once the room exists, then CompleteNewChat receives the
                // opening text with the captured client and store, and the nearby list reloads.
                window.Close();
                await owner.CompleteNewChat(room, opening.Text, client, store);
                await owner.LoadNearbyRooms(true);
            }
            catch (Exception ex)
            {
                status.Text = Friendly(ex);
            }
            finally
            {
                create.IsEnabled = true;
            }
        }

        internal void FocusName(object? sender, EventArgs e)
        {
            name.Focus();
        }
    }

    private sealed class NearbyLocationSearch
    {
        public CancellationTokenSource cancellation;
        public int version;
        public MainWindow owner;
        public ApiClient client;
        public Guid? user;
        public ChatPlace place;
        public bool metric;
        public int range;

        /// <summary>
        /// True only while the search is not cancelled and its version, client, user, selected
        /// place, unit setting and radius all still match the owner; any change makes the result
        /// stale.
        /// </summary>
        internal bool IsCurrent() =>
            !cancellation.IsCancellationRequested
            && version == owner.nearbyLocationVersion
            && owner.api == client
            && owner.account?.UserId == user
            && owner.nearbySelected?.Id == place.Id
            && owner.nearbyMetric == metric
            && owner.nearbyRadius.SelectedValue is int selected
            && selected == range;
    }

    private sealed class NearbyLocationRow
    {
        public NearbyPlace row;
        public NearbyLocationSearch search;

        internal async void Row_Click(object sender, RoutedEventArgs e)
        {
            // Unlike IsCurrent, this check covers only the version and session, not the selected
            // place or radius.
            if (search.version != search.owner.nearbyLocationVersion || search.owner.api != search.client || search.owner.account?.UserId != search.user) return;
            search.owner.CloseNearbyLocations();
            await search.owner.SelectNearbyPlace(row.Place);
        }
    }

    private sealed class NotificationCheck
    {
        public MainWindow owner;
        public LocalStore cache;
        public Guid recipient;
        public string profanityStamp;
        public HistoryEntry entry;

        /// <summary>
        /// Requires the same store and recipient, an unchanged profanity stamp, neither suppression
        /// flag on the entry, and NotificationPolicy allowing the sender at the current UTC time.
        /// </summary>
        internal bool Allowed() =>
            owner.local == cache
            && owner.account?.UserId == recipient
            && cache.Data.ProfanityStamp == profanityStamp
            && !entry.SuppressNotification
            && !entry.NotificationPreferenceSuppressed
            && NotificationPolicy.Allows(cache.Data, entry.From, DateTime.UtcNow);
    }

    private sealed partial class FriendMenu
    {
        public MainWindow owner;
        public Friend friend;
        public ApiClient notificationClient;

        internal void Menu_Opened(object sender, RoutedEventArgs e)
        {
            owner.friendMenuOpen = true;
        }

        internal void Menu_Closed(object sender, RoutedEventArgs e)
        {
            owner.friendMenuOpen = false;
        }

        internal void OpenChat_Click(object sender, RoutedEventArgs e)
        {
            owner.OpenDirectChatPopout(friend);
        }

        internal async void ContentPreferences_Click(object sender, RoutedEventArgs e)
        {
            await owner.OpenContentPreferences(friend, false);
        }

        internal async void Unmute_Click(object sender, RoutedEventArgs e)
        {
            if (owner.local == null) return;
            // Removing the entry lifts the mute; the status line is set before the save finishes.
            owner.local.Data.FriendMutedUntil.Remove(friend.UserId);
            owner.Status("Notifications for " + friend.DisplayName + " are unmuted on this PC.");
            await owner.SaveNotificationChange();
        }
    }
}
