/*
 * Drives several small pieces of the main window: a hover preview that loads a discovered person's
 * profile and photo, a friend-request button, a mutual-interests dialog, an image-origin matcher
 * and a gender-sharing panel. Each helper keeps the client, account id or local store captured
 * when it was built, and compares them with the window's current ones before touching the UI, so
 * late results from an earlier session are dropped. The preview uses one cancellation source per
 * load, stored in `loading`, which both limits the load to ten seconds and marks which load owns
 * the panel. The gender panel is polled by a timer, and `busy` keeps its refreshes from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class DiscoveryPersonRow
    {
        /// <summary>Loads the hover preview of the person's profile.</summary>
        internal async void LoadPreview()
        {
            // A second hover while a load is running is ignored rather than starting another
            // request.
            if (!IsCurrent() || loading != null)
                return;
            // The ten-second limit covers the whole load: profile request, photo download,
            // decoding and status check.
            var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            loading = cancellation;
            preview.Children.Clear();
            preview.Children.Add(new TextBlock { Text = "Loading profile…" });
            try
            {
                var profile = await client.Get<UserProfile>($"api/profiles/{person.UserId}", cancellation.Token);
                // After each await, results are applied only if IsLoadCurrent accepts this source,
                // so a response for a replaced load cannot overwrite the panel.
                if (!IsLoadCurrent(cancellation))
                    return;
                preview.Children.Clear();
                preview.Children.Add(new TextBlock { Text = profile.DisplayName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                // A null VisibleSections counts as hidden, through ?? false, here and for the
                // Interests and Photo sections.
                if (profile.VisibleSections?.About ?? false)
                {
                    if (!string.IsNullOrWhiteSpace(profile.Pronouns))
                        preview.Children.Add(new TextBlock { Text = "Pronouns: " + profile.Pronouns, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                    if (!string.IsNullOrWhiteSpace(profile.Headline))
                        preview.Children.Add(new TextBlock { Text = profile.Headline, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                    // The text is trimmed before it is measured; for example, 300 characters
                    // become the first 240 plus an ellipsis, and an all-blank value adds nothing.
                    var about = profile.AboutMe.Trim();
                    if (about.Length > 240)
                        about = about.Substring(0, 240) + "…";
                    if (about.Length > 0)
                        preview.Children.Add(new TextBlock { Text = about, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) });
                }
                // The set is case-insensitive, so a shared "Chess" also removes "chess" from Other
                // Interests.
                var shared = profile.SharedInterests.ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (profile.VisibleSections?.Interests ?? false)
                {
                    AddPreviewSection("Shared Interests", profile.SharedInterests);
                    AddPreviewSection("Other Interests", profile.Interests.Where(label => !shared.Contains(label)));
                }
                watchedProfile = profile;
                profileWatch.Start();
                var open = RoomButton("Show Full Profile");
                open.Margin = new Thickness(0, 6, 0, 0);
                open.Click += OpenProfileClicked;
                preview.Children.Add(open);
                // This notice appears only when the photo section is visible and a photo exists
                // but PhotoVisible is false; the next check returns in that case and in every
                // other case where no photo can be shown.
                if ((profile.VisibleSections?.Photo ?? false) && profile.HasPhoto && !profile.PhotoVisible)
                    preview.Children.Add(new TextBlock { Text = "Profile photo hidden by your image settings or age rules.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                if (!(profile.VisibleSections?.Photo ?? false) || !profile.PhotoVisible || !profile.HasPhoto)
                    return;
                var photo = new Image { Width = 64, Height = 64, Stretch = Stretch.UniformToFill };
                photo.Clip = new EllipseGeometry(new Point(32, 32), 32, 32);
                photo.HorizontalAlignment = HorizontalAlignment.Left;
                photo.Margin = new Thickness(0, 4, 0, 4);
                // Inserting at index 1 places the 64 by 64 circular image directly under the
                // display name, which is the first child after the panel was cleared; the image is
                // added before the download starts.
                preview.Children.Insert(1, photo);
                try
                {
                    // The revision in the query ties the download to the photo revision the
                    // profile reported.
                    var bytes = await client.GetBytes($"api/profiles/{person.UserId}/photo?revision={profile.PhotoRevision}", cancellation.Token);
                    BitmapImage bitmap;
                    try
                    {
                        // Decoding runs off the UI thread, and the finally wipes the downloaded
                        // bytes whether decoding succeeds or throws.
                        bitmap = await Task.Run(() => ProfileBitmap(bytes), cancellation.Token);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(bytes);
                    }
                    // The status is read again after decoding; the bitmap is shown only if the
                    // photo still exists, is visible and has the downloaded revision, otherwise
                    // HidePhoto removes the image.
                    var status = await client.Get<ProfilePhotoStatus>($"api/profiles/{person.UserId}/photo/status", cancellation.Token);
                    if (IsLoadCurrent(cancellation) && status.HasPhoto && status.Visible && status.Revision == profile.PhotoRevision)
                        photo.Source = bitmap;
                    else if (IsLoadCurrent(cancellation))
                        HidePhoto();
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                    // A photo failure hides only the photo and keeps the text already shown; a
                    // timeout during the photo step is caught above without changing the panel.
                    if (IsLoadCurrent(cancellation))
                        HidePhoto();
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // The filter catches only this source's own cancellation; the timeout message is
                // shown only while the row is current, this load still owns `loading` and the
                // tooltip is open.
                if (IsCurrent() && loading == cancellation && tooltip.IsOpen)
                {
                    preview.Children.Clear();
                    preview.Children.Add(new TextBlock { Text = "Profile preview timed out. Click the name to open the profile.", TextWrapping = TextWrapping.Wrap });
                }
            }
            catch (Exception)
            {
                if (IsLoadCurrent(cancellation))
                {
                    preview.Children.Clear();
                    preview.Children.Add(new TextBlock { Text = "Profile preview unavailable. Click the name to try the full profile.", TextWrapping = TextWrapping.Wrap });
                }
            }
            finally
            {
                // `loading` is released only if it still holds this source, so a newer load
                // started meanwhile keeps its claim; this source is disposed in every case.
                if (loading == cancellation)
                    loading = null;
                cancellation.Dispose();
            }
        }

        /// <summary>Removes the preview photo once it may no longer be shown.</summary>
        internal void HidePhoto()
        {
            // ToList copies the images first, because removing children while enumerating the live
            // collection would break the enumeration.
            foreach (var image in preview.Children.OfType<Image>().ToList())
            {
                image.Source = null;
                preview.Children.Remove(image);
            }
            // The notice is added on every call, whether or not an image was removed.
            preview.Children.Add(new TextBlock { Text = "Profile photo hidden by your image settings or age rules.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        }
    }

    /// <summary>
    /// Pairs the add button with its row so the click handler can reach the row's client, person,
    /// key and window.
    /// </summary>
    private sealed class FriendRequestButton
    {
        public Button add;
        public DiscoveryPersonRow entry;

        /// <summary>Sends a friend request to the discovered person.</summary>
        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            if (!entry.IsCurrent())
                return;
            // Disabling the button before the request keeps repeated clicks from sending it again.
            add.IsEnabled = false;
            try
            {
                await entry.client.Post("api/discovery/friend-requests", new DiscoveryFriendRequest(entry.person.UserId, entry.key));
                if (!entry.IsCurrent())
                    return;
                // On success the button is swapped for a "Request Sent" label and the friend
                // roster is refreshed.
                entry.row.Children.Remove(add);
                entry.row.Children.Add(new TextBlock { Text = "Request Sent", FontSize = 12 });
                entry.window.RefreshFriendRosterSafely();
            }
            catch (Exception ex)
            {
                // On failure the button is enabled again and the error is shown only if the row is
                // still current.
                if (entry.IsCurrent())
                {
                    add.IsEnabled = true;
                    entry.window.discoveryPeopleStatus.Text = Friendly(ex);
                }
            }
        }
    }

    /// <summary>
    /// Holds the session captured when the dialog opened; OnOpenProfile acts, and Render keeps the
    /// dialog open, only while the window still uses the same account, client and cache.
    /// </summary>
    private sealed class MutualInterestsDialog
    {
        public MainWindow window;
        public Account owner;
        public ApiClient client;
        public LocalStore cache;
        public Friend friend;
        public Window dialog;
        public TextBlock freshness;
        public string renderedInterests;
        public StackPanel labels;

        internal void OnOpenProfile(object sender, RoutedEventArgs e)
        {
            if (window.account?.UserId == owner.UserId && window.api == client && window.local == cache)
                window.OpenUserProfile(friend.UserId, null, false, null);
        }

        /// <summary>Redraws the interests when they changed, or closes the dialog once the session changed.</summary>
        internal void Render()
        {
            // A different cache, account or client closes the dialog instead of drawing another
            // session's data.
            if (window.local != cache || window.account?.UserId != owner.UserId || window.api != client)
            {
                dialog.Close();
                return;
            }
            var interests = cache.Data.MutualInterests.GetValueOrDefault(friend.UserId);
            // The label says current only if a check time is set and under ten seconds old;
            // checked four seconds ago reads as current, twelve seconds ago as possibly outdated.
            freshness.Text = window.interestsCheckedAt != default(DateTime) && DateTime.UtcNow - window.interestsCheckedAt < TimeSpan.FromSeconds(10)
                ? "Current friend interests"
                : "Cached results may be outdated until refreshed.";
            // The fingerprint joins the version, the labels, an OTHER marker and the other labels,
            // treating null other labels as empty; the groups are redrawn only when it differs, so
            // repeated calls with unchanged data leave them untouched.
            var rendered = interests == null
                ? "missing"
                : interests.Version + "\n" + string.Join("\n", interests.Labels) + "\nOTHER\n" + string.Join("\n", interests.OtherLabels ?? new List<string>());
            if (rendered != renderedInterests)
            {
                renderedInterests = rendered;
                window.RenderFriendInterestGroups(labels, interests);
            }
        }

        internal async void OnRefresh(object sender, RoutedEventArgs e)
        {
            await window.RefreshMutualInterests();
        }

        internal void OnClose(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        internal void OnClosed(object sender, EventArgs e)
        {
            // The window's fields are cleared only if they still point at this dialog, so closing
            // a dialog that was already replaced leaves the newer one's state alone.
            if (window.mutualInterestsWindow == dialog)
            {
                window.mutualInterestsWindow = null;
                window.friendDetailsId = null;
                window.renderMutualInterestsWindow = null;
            }
        }

        internal void OnRefreshRequested(object sender, RoutedEventArgs e)
        {
            // Starts the refresh without awaiting it, unlike OnRefresh.
            window.RefreshMutualInterests();
        }
    }

    private sealed class ImageOriginMatch
    {
        public MainWindow window;
        public ApiClient client;
        public Guid viewer;
        public ImageLibraryOrigin origin;

        /// <summary>
        /// Same session means the window still uses this exact client and its signed-in account has
        /// the viewer's id; with no account it is false.
        /// </summary>
        internal bool IsSameSession()
        {
            if (window.api == client)
            {
                var account = window.account;
                if (account == null)
                    return false;
                return account.UserId == viewer;
            }
            return false;
        }

        internal bool MatchesOrigin(ConversationMessage item)
        {
            return item.Entry.Id == origin.Id;
        }
    }

    private sealed class GenderSharingPanel
    {
        public bool closed;
        public ApiClient client;
        public MainWindow window;
        public Guid? user;
        public StackPanel controls;
        public GenderSharingState state;
        public bool busy;
        public Friend friend;
        public DispatcherTimer timer;

        /// <summary>
        /// With no account signed in, the panel stays active only if it was built without a user;
        /// otherwise the user must match the account.
        /// </summary>
        internal bool IsActive()
        {
            if (!closed && client != null && window.api == client)
            {
                var account = window.account;
                if (account == null)
                    return !user.HasValue;
                return user.HasValue && account.UserId == user.Value;
            }
            return false;
        }

        internal void AddAction(string label, string action)
        {
            var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(8, 4, 8, 4) };
            AutomationProperties.SetName(button, label);
            // Each button runs Refresh with its own action string.
            button.Click += async (sender, e) => await Refresh(action);
            controls.Children.Add(button);
        }

        internal void Render()
        {
            controls.Children.Clear();
            if (state == null)
                return;
            // Any outgoing state other than pending, approved, declined or revoked, including
            // null, offers a new request.
            if (state.OutgoingState == "pending")
            {
                controls.Children.Add(GenderText("Your request to see this friend's gender is pending."));
                AddAction("Cancel Request", "cancel");
            }
            else if (state.OutgoingState == "approved")
            {
                controls.Children.Add(GenderText("Your friend has approved revealing their gender in your private conversation."));
            }
            else if (state.OutgoingState == "declined" || state.OutgoingState == "revoked")
            {
                controls.Children.Add(GenderText("Your friend is keeping their gender private."));
            }
            else
            {
                AddAction("Ask To See Their Gender", "request");
            }
            // A pending incoming request offers both decline and approve; approved offers revoke;
            // any other incoming state offers approve.
            if (state.IncomingState == "pending")
            {
                controls.Children.Add(GenderText("This friend asks to see your gender."));
                AddAction("Keep My Gender Private", "decline");
                AddAction("Allow Revealing My Gender", "approve");
                return;
            }
            if (state.IncomingState == "approved")
            {
                controls.Children.Add(GenderText("You have approved revealing your gender to this friend."));
                AddAction("Stop Revealing My Gender", "revoke");
                return;
            }
            AddAction("Allow Revealing My Gender", "approve");
        }

        /// <summary>Reloads the sharing state, or applies the given action first.</summary>
        internal async Task Refresh(string action = null)
        {
            // A timer tick arriving while a button's post is still running is skipped instead of
            // sending a second request.
            if (!IsActive() || busy)
                return;
            busy = true;
            foreach (var button in controls.Children.OfType<Button>())
                button.IsEnabled = false;
            try
            {
                GenderSharingState updated;
                // Actions are posted only when a state is known; with no state, any action,
                // including the error path's "refresh", falls through to a plain reload.
                if (action != null && state != null)
                {
                    // Approve, decline and revoke answer the friend's request to this user, so
                    // they send IncomingRevision; request and cancel send OutgoingRevision.
                    var incoming = action == "approve" || action == "decline" || action == "revoke";
                    updated = await client.Post<GenderSharingState>("api/gender-sharing/" + friend.UserId + "/" + action, new GenderSharingChange(incoming ? state.IncomingRevision : state.OutgoingRevision));
                }
                else
                {
                    updated = await client.Get<GenderSharingState>("api/gender-sharing/" + friend.UserId);
                }
                if (!IsActive())
                    return;
                // An unchanged state only re-enables the existing buttons instead of rebuilding
                // them.
                var changed = state != updated;
                state = updated;
                if (changed)
                {
                    Render();
                }
                else
                {
                    foreach (var button in controls.Children.OfType<Button>())
                        button.IsEnabled = true;
                }
                // When the window's main gender view shows this friend, it gets the new state with
                // a higher generation and an eight-second validity, then is redrawn.
                if (window.genderFriend == friend.UserId)
                {
                    window.genderGeneration = window.genderGeneration + 1;
                    window.genderSharingState = updated;
                    window.genderValidUntil = DateTime.UtcNow.AddSeconds(8);
                    window.RenderGenderSharing();
                }
            }
            catch (Exception ex)
            {
                if (!IsActive())
                    return;
                // Clearing the state leaves one check button, whose action reaches the reload
                // branch because no state is known.
                state = null;
                controls.Children.Clear();
                controls.Children.Add(GenderText("Gender remains private until sharing permission is confirmed. " + Friendly(ex)));
                AddAction("Check Sharing Permission", "refresh");
            }
            finally
            {
                // `busy` is reset even when the method returns early because the panel became
                // inactive.
                busy = false;
            }
        }

        internal async void OnTick(object sender, EventArgs e)
        {
            await Refresh(null);
        }

        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The first refresh runs at once instead of waiting for the first tick.
            timer.Start();
            await Refresh(null);
        }

        internal void OnClosed(object sender, EventArgs e)
        {
            // Setting `closed` makes IsActive false, so refreshes still in flight drop their
            // results.
            closed = true;
            timer.Stop();
        }
    }
}
