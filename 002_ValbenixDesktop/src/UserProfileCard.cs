/*
 * Shows a friend's hover card after the pointer rests on a friend row, using one shared Popup and
 * one DispatcherTimer for every row. PointerRested records the row and restarts the 650 ms timer.
 * When the timer ticks it stops itself, and Open builds the card only if the pointer is still over
 * that row and the row's context menu is not open. PointerLeft and HideWarmFlyout cancel the
 * timer, forget the row and close the popup. ReleaseDataContextAfterMenu clears the popup's
 * friend, content and target, but only when the popup is already closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Valbenix.Desktop;

/// <summary>The small profile card that opens when the pointer rests on a friend in the list (the "warm" flyout).
/// A context menu on the row replaces it; after the menu the card lets go of the person it showed.</summary>
internal static class UserProfileCard
{
    /// <summary>
    /// StaysOpen is true, so a click elsewhere does not close the card; only HideWarmFlyout closes
    /// it.
    /// </summary>
    private static readonly Popup Warm = new() { StaysOpen = true, AllowsTransparency = true, Placement = PlacementMode.Right, PopupAnimation = PopupAnimation.Fade };
    private static readonly DispatcherTimer Delay = new() { Interval = TimeSpan.FromMilliseconds(650) };
    private static FrameworkElement? pending;

    /// <summary>
    /// Stopping inside the tick makes each rest fire Open once rather than every 650 ms.
    /// </summary>
    static UserProfileCard() => Delay.Tick += (_, _) => { Delay.Stop(); Open(); };

    internal static void PointerRested(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: Friend } row) return;
        pending = row;
        // Stop followed by Start restarts the countdown, so moving onto another row waits the full
        // delay again.
        Delay.Stop();
        Delay.Start();
    }

    internal static void PointerLeft(object sender, MouseEventArgs e)
    {
        // Only leaving the row that is waiting or shown hides the card; a late leave event from
        // another row is ignored.
        if (ReferenceEquals(pending, sender)) HideWarmFlyout();
    }

    private static void Open()
    {
        if (pending is not { IsMouseOver: true, DataContext: Friend friend } row || row.ContextMenu?.IsOpen == true) return;
        var card = new StackPanel { Margin = new Thickness(12) };
        card.Children.Add(new TextBlock { Text = friend.DisplayName, FontWeight = FontWeights.SemiBold, FontSize = 15 });
        // A FriendTile always shows its own Presence; any other friend shows Presence only when
        // Online, otherwise "Offline".
        card.Children.Add(new TextBlock { Text = friend is FriendTile tile ? tile.Presence : friend.Online ? friend.Presence : "Offline", Foreground = ThemePalette.Brush("Muted") });
        card.Children.Add(new TextBlock { Text = "Right-click for conversation choices.", Foreground = ThemePalette.Brush("Muted"), Margin = new Thickness(0, 6, 0, 0) });
        Warm.DataContext = friend;
        Warm.Child = new Border { Child = card, Background = ThemePalette.Brush("Surface"), BorderBrush = ThemePalette.Brush("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), MinWidth = 200 };
        Warm.PlacementTarget = row;
        Warm.IsOpen = true;
    }

    internal static void HideWarmFlyout()
    {
        Delay.Stop();
        pending = null;
        Warm.IsOpen = false;
    }

    internal static void ReleaseDataContextAfterMenu()
    {
        // While the card is visible its friend, content and target are kept so it keeps rendering.
        if (Warm.IsOpen) return;
        Warm.DataContext = null;
        Warm.Child = null;
        Warm.PlacementTarget = null;
    }
}
