/*
 * Shows the selected friend's shared gender under the conversation and builds the gender consent
 * section for a dialog. Selection, tab and visibility events, plus a timer, all lead to
 * GenderSharingTick. The tick resets state when the API client or user changes, restarts on a
 * friend change, blanks expired text and starts a read when none is busy and the next-read time
 * has passed. genderGeneration is bumped on every reset and selection change, so a read that
 * returns afterwards is discarded. Each result stays valid for the server's expiry clamped to
 * 15–120 seconds.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    private void InitializeGenderSharing()
    {
        FriendsList.SelectionChanged += (_, _) => RefreshGenderSelection();
        // SelectionChanged bubbles up from nested selectors, so only changes raised by AppView
        // itself count.
        AppView.SelectionChanged += (_, eventArgs) =>
        {
            if (eventArgs.Source == AppView) RefreshGenderSelection();
        };
        ConversationWorkspace.IsVisibleChanged += (_, _) => RefreshGenderSelection();
        genderSharingTimer.Tick += (_, _) => GenderSharingTick();
        Loaded += (_, _) =>
        {
            genderSharingTimer.Start();
            GenderSharingTick();
        };
        // Resetting on close bumps the generation, so a read still in flight is discarded.
        Closed += (_, _) =>
        {
            genderSharingTimer.Stop();
            ResetGenderSharing();
        };
    }

    /// <summary>
    /// A friend counts only while signed in, on the conversation tab with the workspace visible;
    /// otherwise the result is null.
    /// </summary>
    private Guid? SelectedGenderFriend()
    {
        return account is not null && api is not null &&
            ReferenceEquals(AppView.SelectedItem, ConversationTab) &&
            ConversationWorkspace.IsVisible &&
            FriendsList.SelectedItem is Friend friend
                ? friend.UserId
                : null;
    }

    private void ResetGenderSharing()
    {
        genderGeneration++;
        genderClient = null;
        genderUser = null;
        genderFriend = null;
        genderSharingState = null;
        genderValidUntil = DateTime.MinValue;
        nextGenderRead = DateTime.MinValue;
        ConversationSharedGender.Text = "";
    }

    private void RefreshGenderSelection()
    {
        var friend = SelectedGenderFriend();
        // An unchanged selection does nothing, so repeated events do not restart reads.
        if (genderFriend == friend) return;
        genderGeneration++;
        genderFriend = friend;
        genderSharingState = null;
        genderValidUntil = DateTime.MinValue;
        nextGenderRead = DateTime.MinValue;
        ConversationSharedGender.Text = "";
        GenderSharingTick();
    }

    private void GenderSharingTick()
    {
        // A new client or user wipes all state before the new pair is recorded.
        if (genderClient != api || genderUser != account?.UserId)
        {
            ResetGenderSharing();
            genderClient = api;
            genderUser = account?.UserId;
        }
        if (api is null || account is null) return;
        var friend = SelectedGenderFriend();
        if (friend != genderFriend)
        {
            RefreshGenderSelection();
            return;
        }
        if (genderFriend is not { } visibleFriend) return;
        // Expired text is blanked while waiting for the next read.
        if (DateTime.UtcNow >= genderValidUntil) ConversationSharedGender.Text = "";
        if (!genderReadBusy && DateTime.UtcNow >= nextGenderRead) _ = ReadGenderSharing();
    }

    private async Task ReadGenderSharing()
    {
        if (genderReadBusy || genderFriend is not { } friend ||
            api is not { } client || client.SessionGeneration is not { } generation ||
            account is not { } owner)
        {
            return;
        }

        genderReadBusy = true;
        // Captured so a result can be matched to the selection that requested it.
        long selectionGeneration = genderGeneration;
        try
        {
            var state = await client.Get<GenderSharingState>("api/gender-sharing/" + friend);
            // The result is dropped if the selection, client, session or visible friend changed
            // during the request.
            if (genderGeneration != selectionGeneration ||
                !ReferenceEquals(api, client) || api?.SessionGeneration != generation ||
                SelectedGenderFriend() != friend)
            {
                return;
            }

            genderSharingState = state;
            // For example, ExpiresInSeconds 300 gives 120, 5 gives 15, and 0 or a negative value
            // gives 30.
            genderValidUntil = DateTime.UtcNow.AddSeconds(
                Math.Clamp(state.ExpiresInSeconds > 0 ? state.ExpiresInSeconds : 30, 15, 120));
            RenderGenderSharing();
        }
        catch (Exception error) when (error is not OperationCanceledException and
            not ObjectDisposedException)
        {
            // Cancellation and disposal exceptions are not caught here. Other errors wipe the
            // state and show "Reconnecting…" with the reason in the tooltip.
            ResetGenderSharing();
            NoteNetworkFailure(Friendly(error));
        }
        finally
        {
            // Set even after a failure or discard, so reads are spaced at least 18 seconds apart
            // unless a selection change clears it.
            nextGenderRead = DateTime.UtcNow.AddSeconds(18);
            genderReadBusy = false;
        }
    }

    // A background read failed: the connection line says so; the details stay in its tooltip.
    private void NoteNetworkFailure(string message)
    {
        if (account is null) return;
        ConnectionStatus.Text = "Reconnecting…";
        ConnectionStatus.ToolTip = message;
    }

    private static TextBlock GenderText(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 11,
        Margin = new Thickness(0, 3, 0, 3)
    };

    private void RenderGenderSharing()
    {
        ConversationSharedGender.Text = "";
        var state = genderSharingState;
        if (state is null || genderFriend != state.FriendId || SelectedGenderFriend() != genderFriend)
            return;
        // Text appears only while the state is unexpired and OutgoingState is "approved"; a blank
        // FriendGender gets its own message.
        if (DateTime.UtcNow >= genderValidUntil || state.OutgoingState != "approved") return;
        ConversationSharedGender.Text = string.IsNullOrWhiteSpace(state.FriendGender)
            ? "Your friend has not entered a gender."
            : "Gender: " + state.FriendGender;
    }

    /// <summary>
    /// Captures the client and user at build time; the GenderSharingPanel drives the controls
    /// through the dialog's Loaded and Closed events and a 5-second timer.
    /// </summary>
    private FrameworkElement GenderConsentSection(Window dialog, Friend friend)
    {
        var client = api;
        var user = account?.UserId;
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 12),
            Children =
            {
                ScreenHelp.Heading("Reveal Gender", "Gender is private to this one-to-one conversation. Each person approves sharing their own gender separately. These actions save immediately, separately from your other consents.", 18)
            }
        };
        var controls = new StackPanel();
        panel.Children.Add(controls);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        var sharing = new GenderSharingPanel { client = client!, window = this, user = user, controls = controls, friend = friend, timer = timer };

        controls.Children.Add(GenderText("Checking gender-sharing permission…"));
        timer.Tick += sharing.OnTick;
        dialog.Loaded += sharing.OnLoaded;
        dialog.Closed += sharing.OnClosed;
        return panel;
    }

    private static DockPanel GroupNameLabel(string name, string kind = "Group Chat", double size = double.NaN)
    {
        var label = new DockPanel { LastChildFill = true };
        var icon = new TextBlock
        {
            Text = "\uE902",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false
        };
        DockPanel.SetDock(icon, Dock.Left);
        label.Children.Add(icon);
        var text = new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap };
        // NaN keeps the default font size and weight; any other size also makes the text
        // semi-bold.
        if (!double.IsNaN(size)) { text.FontSize = size; text.FontWeight = FontWeights.SemiBold; }
        label.Children.Add(text);
        // Both the label and its text get the kind prefix, so screen readers announce it whichever
        // element has focus.
        AutomationProperties.SetName(label, kind + ": " + name);
        AutomationProperties.SetName(text, kind + ": " + name);
        return label;
    }
}
