/*
 * Adapts a room summary into a conversation-list tile exposing the same display members as other
 * tiles. Presence, friend and preview values are fixed for rooms, while name, sort time and the
 * unread badge come from the room data.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Valbenix.Desktop;

public sealed record RoomConversationTile(RoomSummary Room, bool IsPinned, bool IsMarkedUnread = false)
{
    public Visibility NewFriendVisibility => Visibility.Collapsed;
    public string DisplayName => Room.Name;
    public Visibility GroupIconVisibility => Visibility.Visible;
    public string AccessibleName => (Room.Kind == "group" ? "Group Chat: " : "Public Chat: ") + Room.Name;
    /// <summary>
    /// Rooms without a last message sort as DateTime.MinValue, the earliest possible time.
    /// </summary>
    public DateTime LatestActivity
        => Room.LastMessageAt is { } value ? value.ToUniversalTime() : DateTime.MinValue;
    public string Preview => Room.Kind == "group" ? "Group Chat" : "Public Chat";
    public string Presence => "";
    public Brush PresenceBrush => Brushes.Transparent;
    public Visibility PresenceVisibility => Visibility.Collapsed;
    public Visibility PinVisibility => IsPinned ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A dot appears only when the unread count is zero and the room is marked unread; otherwise
    /// the count shows, capped at "99+" above 99.
    /// </summary>
    public string Badge => Room.UnreadCount != 0 || !IsMarkedUnread
        ? Room.UnreadCount > 99 ? "99+" : Room.UnreadCount.ToString(CultureInfo.CurrentCulture)
        : "•";
    public string BadgeDescription => Room.UnreadCount != 0 || !IsMarkedUnread
        ? Room.UnreadCount == 1 ? "1 unseen message" : $"{Room.UnreadCount} unseen messages"
        : "Marked unread on this device";
    /// <summary>
    /// Grows 7 per character from 10, with a floor of 22: "99+" gives 31, while one digit gives 17
    /// and so uses 22.
    /// </summary>
    public double BadgeDiameter => Math.Max(22, 10 + Badge.Length * 7);
    public Visibility BadgeVisibility => Room.UnreadCount <= 0 && !IsMarkedUnread
        ? Visibility.Collapsed : Visibility.Visible;
}
