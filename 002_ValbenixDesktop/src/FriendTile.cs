/*
 * Builds a small icon-plus-text label for a contribution service, and wraps a Friend in a
 * list-tile view model whose display values are derived from counts and flags passed in once at
 * construction. Apart from Picture, every derived property is recomputed on each read from
 * init-only values, so a changed count or flag means building a new tile. Picture is the one
 * settable member and the only one that raises PropertyChanged, so a portrait that arrives later
 * still reaches bound controls.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using Path = System.IO.Path;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using SizeToContent = System.Windows.SizeToContent;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Point = System.Windows.Point;
using FontFamily = System.Windows.Media.FontFamily;
using TextAlignment = System.Windows.TextAlignment;

namespace Valbenix.Desktop;

static class ContributionServiceIcon
{
    /// <summary>
    /// Any service other than "patreon", "paypal" or "venmo" throws ArgumentOutOfRangeException
    /// before any element is built. Each glyph is path mini-language text handed to Geometry.Parse.
    /// </summary>
    internal static FrameworkElement Label(string service, string text, Brush? glyphBrush = null)
    {
        string glyph = service switch
        {
            "patreon" => "M22.957 7.21c-.004-3.064-2.391-5.576-5.191-6.482-3.478-1.125-8.064-.962-11.384.604C2.357 3.231 1.093 7.391 1.046 11.54c-.039 3.411.302 12.396 5.369 12.46 3.765.047 4.326-4.804 6.068-7.141 1.24-1.662 2.836-2.132 4.801-2.618 3.376-.836 5.678-3.501 5.673-7.031Z",
            "paypal" => "M15.607 4.653H8.941L6.645 19.251H1.82L4.862 0h7.995c3.754 0 6.375 2.294 6.473 5.513-.648-.478-2.105-.86-3.722-.86m6.57 5.546c0 3.41-3.01 6.853-6.958 6.853h-2.493L11.595 24H6.74l1.845-11.538h3.592c4.208 0 7.346-3.634 7.153-6.949a5.24 5.24 0 0 1 2.848 4.686M9.653 5.546h6.408c.907 0 1.942.222 2.363.541-.195 2.741-2.655 5.483-6.441 5.483H8.714Z",
            "venmo" => "M21.772 13.119c-.267 0-.381-.251-.38-.655 0-.533.121-1.575.712-1.575.267 0 .357.243.357.598 0 .533-.13 1.632-.689 1.632Zm.502-3.377c-1.677 0-2.405 1.285-2.405 2.658 0 1.042.421 1.874 1.693 1.874 1.717 0 2.438-1.406 2.438-2.763 0-1.025-.462-1.769-1.726-1.769Zm-3.833 0c-.558 0-.964.17-1.393.477-.154-.275-.462-.477-.932-.477-.542 0-.947.219-1.247.437l-.04-.364H13.54l-.688 4.354h1.506l.479-3.053c.129-.065.323-.154.518-.154.145 0 .267.049.267.267 0 .056-.016.145-.024.218l-.429 2.722h1.498l.478-3.053c.138-.073.324-.154.51-.154.146 0 .268.049.268.267 0 .056-.017.145-.025.218l-.429 2.722h1.499l.461-2.908c.025-.153.049-.388.049-.549 0-.582-.267-.97-1.037-.97Zm-6.871 0c-.575 0-.98.219-1.287.421l-.017-.348H8.962l-.689 4.354H9.78l.478-3.053c.13-.065.324-.154.518-.154.147 0 .268.049.268.242 0 .081-.024.227-.032.299l-.422 2.666h1.499l.462-2.908c.024-.153.049-.388.049-.549 0-.582-.268-.97-1.03-.97Zm-5.631 1.834c.041-.485.413-.824.697-.824.162 0 .299.097.299.291 0 .404-.713.533-.996.533Zm.843-1.834c-1.604 0-2.382 1.39-2.382 2.698 0 1.01.478 1.817 1.814 1.817.527 0 1.07-.113 1.418-.282l.186-1.26c-.494.25-.874.347-1.271.347-.365 0-.64-.194-.64-.687.826-.008 2.252-.347 2.252-1.453 0-.687-.494-1.18-1.377-1.18Zm-4.239.267c.089.186.146.412.146.743 0 .606-.429 1.494-.777 2.06l-.373-2.989L0 9.969l.705 4.2h1.757c.77-1.01 1.718-2.448 1.718-3.554 0-.347-.073-.622-.235-.889l-1.402.283Z",
            _ => throw new ArgumentOutOfRangeException(nameof(service))
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Stretch.Uniform scales the glyph to fit 22×22 whatever its own coordinate extent; with
        // focus and hit-testing off, clicks and keyboard focus go to the surrounding control
        // rather than the icon.
        panel.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(glyph),
            Fill = glyphBrush ?? Brushes.White,
            Stretch = Stretch.Uniform,
            Width = 22,
            Height = 22,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            IsHitTestVisible = false
        });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }
}

/// <summary>
/// The base(friend) call copies the Friend's members into this record, and the Friend property
/// keeps the original as well. Unqualified names such as IsDeveloper and Online read the inherited
/// copy, while DisplayName and Presence read through Friend.
/// </summary>
public record FriendTile : Friend, INotifyPropertyChanged
{
    public FriendTile(Friend friend, int unreadCount, DateTime latestActivity, string preview, bool isPinned, bool isNewFriend, bool isMarkedUnread) : base(friend)
    { Friend = friend; UnreadCount = unreadCount; LatestActivity = latestActivity; Preview = preview; IsPinned = isPinned; IsNewFriend = isNewFriend; IsMarkedUnread = isMarkedUnread; }
    public Friend Friend { get; init; } = null!; public int UnreadCount { get; init; } = 0; public DateTime LatestActivity { get; init; }
    public string Preview { get; init; } = ""; public bool IsPinned { get; init; } public bool IsNewFriend { get; init; } public bool IsMarkedUnread { get; init; }
    /// <summary>
    /// Because this DisplayName appends the suffix, AccessibleName below carries it too.
    /// </summary>
    public string DisplayName => IsDeveloper ? Friend.DisplayName + " · Developer" : Friend.DisplayName;
    public Visibility DeveloperVisibility => IsDeveloper ? Visibility.Visible : Visibility.Collapsed;
    public string DeveloperLabel => IsDeveloper ? "Developer" : "";
    public BitmapImage? Picture { get; set { field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Picture))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// When offline, Friend.Presence is ignored. When online, only the exact string "Away" gives
    /// Away and any other value shows Online.
    /// </summary>
    public string Presence => Online ? (Friend.Presence == "Away" ? "Away" : "Online") : "Offline";
    public Brush PresenceBrush => Online ? (Friend.Presence == "Away" ? Brushes.DarkGoldenrod : Brushes.ForestGreen) : Brushes.Firebrick;
    /// <summary>
    /// A marked-unread tile with no unseen messages shows a dot. Counts up to 99 are written in the
    /// current culture, so 5 gives "5" and 150 gives "99+".
    /// </summary>
    public string Badge => UnreadCount is 0 && IsMarkedUnread ? "•" : UnreadCount <= 99 ? UnreadCount.ToString(CultureInfo.CurrentCulture) : "99+";
    /// <summary>
    /// The singular form appears only for exactly one message, so 0 reads "0 unseen messages".
    /// </summary>
    public string BadgeDescription => UnreadCount is 0 && IsMarkedUnread ? "Marked unread on this device" : $"{UnreadCount} unseen message{(UnreadCount == 1 ? "" : "s")}";
    /// <summary>
    /// Width grows with badge text but never drops below 22: "5" gives 17, raised to 22; "42" gives
    /// 24; "99+" gives 31.
    /// </summary>
    public double BadgeDiameter => Math.Max(22, 10 + Badge.Length * 7);
    /// <summary>
    /// Hidden only when there are no unseen messages and no unread mark, so the badge never shows
    /// "0".
    /// </summary>
    public Visibility BadgeVisibility => UnreadCount > 0 || IsMarkedUnread ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PresenceVisibility => Visibility.Visible;
    public Visibility PinVisibility => IsPinned ? Visibility.Visible : Visibility.Collapsed;
    public Visibility GroupIconVisibility => Visibility.Collapsed;
    public Visibility NewFriendVisibility => IsNewFriend ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A developer who is also a new friend gets both suffixes, the developer one first.
    /// </summary>
    public string AccessibleName => DisplayName + (IsNewFriend ? " · New Friend — Say Hello" : "");
}
