/*
 * Builds the window's event handlers as closures that capture a profile view, its controls, or the
 * account and API client in use when they were made. Each handler checks that this context is
 * still current after every await before it touches the UI. Profile handlers stage a chosen photo
 * as a draft and change friend relationships, then reload the profile. Layout handlers switch
 * grids between one and two columns at fixed widths. Moderation handlers reply to a report, remove
 * a reported post, or open an investigation, and SelectModerationReport finishes any open
 * investigation before another report is chosen.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow:Window
{
    /// <summary>
    /// The returned handler only reads and previews the image and stores its bytes in
    /// view.PhotoDraft; it uploads nothing.
    /// </summary>
    RoutedEventHandler ProfilePhotoSelectionHandler(ProfileView view, Image preview, TextBlock selection)
    {
        return async (_, _) =>
        {
            if (view.Busy) return;
            var dialog = new OpenFileDialog
            {
                Title = "Choose a Profile Photo",
                Filter = "Image files|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.tif;*.tiff;*.avif;*.heic;*.heif|All files|*.*"
            };
            if (!ValbenixDialog.ShowFileDialog(dialog, view.Window, "profile-photo-upload").GetValueOrDefault()) return;
            view.Busy = true;
            byte[]? bytes = null;
            try
            {
                // The size is checked before reading so that an oversized file is never loaded. It
                // is checked again on the bytes actually read, which also rejects an empty file.
                if (new FileInfo(dialog.FileName).Length > LocalAttachments.MaximumBytes)
                    throw new InvalidOperationException("Choose an image up to 10 MB.");
                bytes = await File.ReadAllBytesAsync(dialog.FileName, view.Cancellation.Token);
                if (bytes.Length is < 1 or > LocalAttachments.MaximumBytes)
                    throw new InvalidOperationException("Choose an image up to 10 MB.");
                // If the view stopped being current during the read, the handler returns with
                // bytes still set, so the finally block wipes them.
                if (!ProfileCurrent(view)) return;
                ClearProfileDraft(view);
                view.PhotoDraft = bytes;
                // Clearing the local variable hands ownership of the buffer to the draft, so the
                // finally block does not zero the draft it just stored.
                bytes = null;
                preview.Source = null;
                try
                {
                    // Decoding runs on the thread pool. If it fails, the preview is hidden but the
                    // draft and the selection message are kept.
                    preview.Source = await Task.Run(() => ProfileBitmap(view.PhotoDraft), view.Cancellation.Token);
                    preview.Visibility = Visibility.Visible;
                }
                catch
                {
                    preview.Visibility = Visibility.Collapsed;
                }
                selection.Text = "New photo selected. Save Changes to upload it.";
                view.Status.Text = "";
            }
            catch (OperationCanceledException) when (view.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Cancellation of the view's own token is swallowed by the filter above. Any other
                // error is shown only if the view is still current.
                if (ProfileCurrent(view)) view.Status.Text = Friendly(ex);
            }
            finally
            {
                // Only bytes that were read but never handed to the draft reach here, for example
                // a file over the limit or a view that was no longer current.
                if (bytes != null) CryptographicOperations.ZeroMemory(bytes);
                view.Busy = false;
            }
        };
    }

    /// <summary>
    /// With "friend" the handler opens the conversation and sends nothing. With "incoming" it
    /// accepts the pending request and with "outgoing" it cancels it; any other value sends a new
    /// request. When the view has no origin, the origin defaults to "profile".
    /// </summary>
    RoutedEventHandler ProfileRelationshipHandler(ProfileView view, Button relationship, string profileRelationship, Guid? pendingRequestId, Guid profileUserId)
    {
        return async (_, _) =>
        {
            if (view.Busy || !ProfileCurrent(view)) return;
            if (profileRelationship == "friend")
            {
                OpenProfileConversation(view);
                return;
            }
            view.Busy = true;
            relationship.IsEnabled = false;
            view.Status.Text = "Updating friend request…";
            try
            {
                if (profileRelationship is "incoming" or "outgoing")
                {
                    // Without a pending request id, accept or cancel cannot be addressed, so the
                    // exception becomes the status text.
                    var requestId = pendingRequestId ?? throw new InvalidOperationException("Refresh this profile to check the request.");
                    await view.Client.Post($"api/friend-requests/{requestId}/{(profileRelationship == "incoming" ? "accept" : "cancel")}", new { }, view.Cancellation.Token);
                }
                else
                {
                    await view.Client.Post<FriendRequestOutcome>("api/profiles/friend-requests",
                        new ProfileFriendRequest(profileUserId, view.Origin ?? new FriendRequestOrigin("profile", null, null, null)),
                        view.Cancellation.Token);
                }
                view.Busy = false;
                if (ProfileCurrent(view))
                {
                    // After a successful change the profile is reloaded, so the relationship
                    // button reflects the new state. The friend request list is refreshed as well.
                    await LoadUserProfile(view);
                    RefreshFriendRequests();
                }
            }
            catch (OperationCanceledException) when (view.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                if (ProfileCurrent(view)) view.Status.Text = Friendly(ex);
            }
            finally
            {
                view.Busy = false;
                relationship.IsEnabled = true;
            }
        };
    }

    // A moderator works on one public report at a time: choosing another first finishes the open one.
    async Task<bool> SelectModerationReport(Guid reportId)
    {
        // moderationReportStarting rejects a second selection while an earlier one is still
        // finishing its investigation. Choosing the report that is already selected returns true
        // without finishing anything.
        if (account is not { } owner || api is not { } client || moderationReportStarting) return false;
        if (selectedModerationReportId is { } selected && selected != reportId)
        {
            moderationReportStarting = true;
            // If finishing fails, the method returns false and the earlier report stays selected;
            // for example, with report A open and B clicked, A remains selected.
            try { if (!await FinishModerationInvestigation()) return false; }
            finally { moderationReportStarting = false; }
            // The account or client may change while the finish is awaited. In that case nothing
            // is selected.
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return false;
        }
        selectedModerationReportId = reportId;
        return true;
    }

    static Func<AttachmentDraft, bool> NotRetained(List<AttachmentDraft> retained)
    {
        // The result is true for drafts whose Id matches no retained item. It scans the retained
        // list once for each draft.
        return draft => !retained.Any(item => item.Id == draft.Id);
    }

    static Func<Border, bool> ForMessage(Guid message)
    {
        // Borders whose Tag is null or not a Guid never match.
        return item => item.Tag is Guid id && id == message;
    }

    /// <summary>
    /// The Everyone shortcut applies ProfileAudience.KineMembers. Both shortcuts change only the
    /// controls and leave saving to the user.
    /// </summary>
    static (RoutedEventHandler Everyone, RoutedEventHandler OnlyMe) InterestsAudienceShortcuts(ProfileView view)
    {
        void Apply(ProfileAudience audience)
        {
            if (view.Busy) return;
            foreach (ComboBoxItem item in view.InterestsAudience.Items)
                item.IsSelected = item.Tag is ProfileAudience value && value == audience;
            foreach (ComboBox box in view.InterestAudienceOverrides.Values)
                box.SelectedValue = -1;
            view.Status.Text = "Privacy choices changed. Save Changes to apply them.";
        }

        return ((_, _) => Apply(ProfileAudience.KineMembers), (_, _) => Apply(ProfileAudience.OnlyMe));
    }

    (RoutedEventHandler Loaded, SizeChangedEventHandler SizeChanged) PersonalLayoutHandlers(Grid layout, PersonalPostView posts)
    {
        // The value starts as null, so the first Loaded or SizeChanged call always applies a
        // layout.
        bool? previousWide = null;

        void Update()
        {
            // At 1500 wide, the first column is fixed at 680 and the posts sit beside it in column
            // 1, row 0. At 1200 wide, there is one star column and the posts move below, into row
            // 1.
            var wide = layout.ActualWidth >= 1440;
            // Skipping unchanged widths stops QueuePersonalPostFill from being queued again on
            // every resize.
            if (previousWide == wide) return;
            previousWide = wide;
            layout.ColumnDefinitions[0].Width = wide ? new GridLength(680) : new GridLength(1, GridUnitType.Star);
            layout.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(posts.Root, wide ? 1 : 0);
            Grid.SetRow(posts.Root, wide ? 0 : 1);
            posts.Root.Margin = wide ? new Thickness(20, 0, 0, 0) : new Thickness(0, 18, 0, 0);
            QueuePersonalPostFill(posts);
        }

        return ((_, _) => Update(), (_, _) => Update());
    }

    static (SizeChangedEventHandler SizeChanged, RoutedEventHandler Loaded) ProfileCardLayoutHandlers(Grid layout, Border detailsCard, Border identityCard)
    {
        // Unlike the personal layout, this keeps no previous state and reapplies the columns on
        // every call. At 680 or more, the details card moves to the right of a 260-wide identity
        // column.
        void Update()
        {
            var wide = layout.ActualWidth >= 680;
            layout.ColumnDefinitions[0].Width = wide ? new GridLength(260) : new GridLength(1, GridUnitType.Star);
            layout.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(detailsCard, wide ? 1 : 0);
            Grid.SetRow(detailsCard, wide ? 0 : 1);
            identityCard.Margin = wide ? new Thickness(0, 0, 16, 0) : new Thickness(0, 0, 0, 16);
        }

        return ((_, _) => Update(), (_, _) => Update());
    }

    (Func<bool> OwnerCurrent, Action<bool> Finish) SessionCallbacks(Account owner, ApiClient client, TaskCompletionSource<bool> finished)
    {
        // OwnerCurrent compares the user id and the API client. TrySetResult makes every Finish
        // call after the first a no-op.
        return (() => account?.UserId == owner.UserId && api == client,
            completed => finished.TrySetResult(completed));
    }

    Func<Task> CollectionRefreshLoop(ApiClient client, LocalStore store, Account owner)
    {
        return async () =>
        {
            do
            {
                // The flag is cleared before each pass, so a request that arrives during
                // RefreshCollectionCore triggers one more pass. The loop stops if the client,
                // store or account has changed.
                collectionRefreshAgain = false;
                // The full-refresh request is consumed once per pass.
                var full = collectionFullRefreshRequested;
                collectionFullRefreshRequested = false;
                await RefreshCollectionCore(full);
            }
            while (collectionRefreshAgain && api == client && local == store && account == owner);
        };
    }

    (RoutedEventHandler Revise, RoutedEventHandler Send, RoutedEventHandler Remove, RoutedEventHandler Choose) PublicReportHandlers(
        ApiClient client, Guid user, int generation, PublicModerationReport report, Guid responseId,
        TextBox response, Button revise, Button send, TextBlock status, Button remove,
        Button choose, TextBlock progress, Border card)
    {
        // Removal takes two clicks; the first click only arms this flag for this card.
        var confirm = false;

        // A newer publicModerationGeneration, a different user or client, or a hidden tab all make
        // these handlers from an older render do nothing.
        bool Current()
        {
            return api == client
                && account is { } current && current.UserId == user
                && generation == publicModerationGeneration
                && publicModerationTab.Visibility == Visibility.Visible;
        }

        RoutedEventHandler onRevise = (_, _) =>
        {
            if (!Current()) return;
            // responseId is captured by both onRevise and onSend. Revising replaces it, so the
            // next send counts as a separate response, while Retry without revising resends with
            // the same id.
            responseId = Guid.NewGuid();
            response.IsReadOnly = false;
            revise.Visibility = Visibility.Collapsed;
            send.Content = "Send Response";
            status.Text = "The earlier response may already have arrived. This will send a separate response.";
            response.Focus();
        };

        RoutedEventHandler onSend = async (_, _) =>
        {
            if (!Current()) return;
            var text = response.Text.Trim();
            if (text.Length == 0)
            {
                status.Text = "Enter a response first.";
                return;
            }
            // After a successful send the controls stay locked. Only a failed send unlocks Retry
            // and Revise.
            send.IsEnabled = false;
            revise.Visibility = Visibility.Collapsed;
            response.IsReadOnly = true;
            try
            {
                await client.Post($"api/moderation/reports/{report.Id}/reply", new ModerationReplySubmission(responseId, text));
                if (Current()) status.Text = "Response sent.";
            }
            catch (Exception ex)
            {
                if (Current())
                {
                    status.Text = "Delivery could not be confirmed. Retry sends this same response. " + Friendly(ex);
                    send.Content = "Retry Response";
                    send.IsEnabled = true;
                    revise.Visibility = Visibility.Visible;
                }
            }
        };

        RoutedEventHandler onRemove = async (_, _) =>
        {
            if (!Current()) return;
            if (!confirm)
            {
                confirm = true;
                remove.Content = "Confirm Removal";
                status.Text = "Remove this public post? Its moderation record will be retained.";
                return;
            }
            remove.IsEnabled = false;
            try
            {
                // The report id is passed along with the delete so the removal is tied to this
                // report.
                await client.Delete($"api/moderation/rooms/{report.RoomId}/messages/{report.MessageId}?reportId={report.Id}");
                if (Current()) status.Text = "Public post removed; moderation evidence retained.";
            }
            catch (Exception ex)
            {
                if (Current())
                {
                    status.Text = Friendly(ex);
                    remove.IsEnabled = true;
                }
            }
        };

        RoutedEventHandler onChoose = async (_, _) =>
        {
            if (!Current()) return;
            choose.IsEnabled = false;
            progress.Text = "Opening investigation…";
            // Administrators open the investigation workspace directly. Other moderators must
            // first select the report, after which the card is reloaded.
            if (account?.IsAdministrator ?? false)
            {
                try
                {
                    await OpenInvestigationWorkspace(report.Id, true);
                    if (Current()) progress.Text = "Investigation open.";
                }
                catch (Exception ex)
                {
                    if (Current()) progress.Text = Friendly(ex);
                }
                finally
                {
                    if (Current()) choose.IsEnabled = true;
                }
            }
            else
            {
                try
                {
                    // A refused selection returns early, but the finally block still re-enables
                    // the button.
                    if (!await SelectModerationReport(report.Id)) return;
                    var refreshed = await client.Get<PublicModerationReport>($"api/moderation/reports/{report.Id}");
                    if (Current())
                    {
                        var fresh = PublicReportCard(refreshed, client, user, generation, true);
                        var content = fresh.Child;
                        // The new card's content is detached first because a WPF element can have
                        // only one parent. The existing border then receives the content and keeps
                        // its place in the list.
                        fresh.Child = null;
                        card.Child = content;
                        // The row map is updated only when the first child of the new content is a
                        // TextBlock title.
                        if (content is StackPanel panel && panel.Children[0] is TextBlock title)
                            publicModerationRows[report.Id] = (card, title);
                    }
                }
                catch (Exception ex)
                {
                    if (Current()) progress.Text = Friendly(ex);
                }
                finally
                {
                    if (Current()) choose.IsEnabled = true;
                }
            }
        };

        return (onRevise, onSend, onRemove, onChoose);
    }
}
