/*
 * Holds three nested helpers of the main window: a set of small selector and predicate methods,
 * the state and handlers of the dialog for writing a personal post, and a per-post reaction bar
 * that loads reaction counts from the server. The composer checks the draft, serialises a snapshot
 * of it, and keeps one attempt id for as long as that snapshot stays the same. It then posts, and
 * refreshes the caller only if the same client and account are still active. The reaction bar
 * subscribes to timer, window-activation and scroll events while loaded. It refreshes only when on
 * screen, and uses an epoch counter, a linked cancellation source and a shared fetch gate so that
 * results that arrive late are dropped.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Named projections and predicates over model types; each method reads one or two fields or
    /// combines a few flags and holds no state.
    /// </summary>
    private sealed class Selectors
    {
        internal Guid FriendPreferenceKey(KeyValuePair<Guid, FriendContentPreferences> pair)
        {
            return pair.Key;
        }

        internal FriendContentPreferences FriendPreferenceValue(KeyValuePair<Guid, FriendContentPreferences> pair)
        {
            return pair.Value;
        }

        internal bool RadioChecked(KeyValuePair<string, RadioButton> pair)
        {
            return ((ToggleButton)pair.Value).IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Deleted takes priority over hidden: a deleted item whose ContentState is "visible" still
        /// shows "Comment deleted." and gets false as the final flag, and a null Text on a visible
        /// comment becomes an empty string.
        /// </summary>
        internal ImageCommentRow ToCommentRow(RoomMessage item)
        {
            Guid id = item.Id;
            string displayName = item.DisplayName;
            string comment;
            if (!item.Deleted)
            {
                if ((item.ContentState == "visible"))
                {
                    comment = item.Text ?? "";
                } else
                {
                    comment = "Comment hidden by your settings.";
                }
            } else
            {
                comment = "Comment deleted.";
            }
            return new ImageCommentRow(id, displayName, comment, item.CreatedAt, item.ReplyToId, item.Revision, !item.Deleted && (item.ContentState == "visible"));
        }

        internal DateTime CommentRowAt(ImageCommentRow item)
        {
            return item.At;
        }

        internal long MessageSequence(RoomMessage m)
        {
            return m.Sequence;
        }

        internal object ItemData(ListBoxItem item)
        {
            return ((FrameworkElement)item).DataContext;
        }

        internal DateTime? ContextItemAt(InteractionContextItem item)
        {
            return item.AtUtc;
        }

        internal Guid ContextItemId(InteractionContextItem item)
        {
            return item.Id;
        }

        internal bool PinnedLocationRoom(RoomSummary room)
        {
            return (room.Kind == "location") && room.Pinned;
        }

        internal bool IsNearbyRoomCard(Button card)
        {
            return ((FrameworkElement)card).Tag is NearbyRoomCardView;
        }

        internal Guid NearbyCardRoomId(Button card)
        {
            return ((NearbyRoomCardView)((FrameworkElement)card).Tag).RoomId;
        }

        internal Guid RoomId(RoomSummary room)
        {
            return room.Id;
        }

        internal long FeatureCommentSequence(OfficialFeatureComment x)
        {
            return x.Sequence;
        }

        internal bool NeedsSendAttention(HistoryEntry x)
        {
            // True for a pending send that is not blocked, or that is blocked but has a delete or
            // cancel waiting; e.g. PendingSend, SendBlocked set and no delete or cancel gives
            // false.
            return x.PendingSend && (!x.SendBlocked || x.DeletePending || x.CancelSendRequested);
        }

        internal bool Sendable(HistoryEntry x)
        {
            // Unlike the attention check, a requested cancel excludes the entry here even when it
            // is not blocked.
            return x.PendingSend && !x.SendBlocked && !x.CancelSendRequested;
        }

        internal bool CancelRequested(HistoryEntry x)
        {
            return x.CancelSendRequested;
        }

        internal Guid TagIdOfItem(ListBoxItem item)
        {
            // Unboxing needs the item's Tag to hold a Guid; any other Tag makes this cast throw.
            return (Guid)((FrameworkElement)item).Tag;
        }

        internal string FriendName(Friend friend)
        {
            return friend.DisplayName;
        }

        internal string GroupName(PostAudienceGroup item)
        {
            return item.Name;
        }

        internal Guid TagIdOfListItem(ListBoxItem item)
        {
            return (Guid)((FrameworkElement)item).Tag;
        }

        internal string FriendDisplayName(Friend item)
        {
            return item.DisplayName;
        }

        internal int NewestPostFirst(PersonalPost left, PersonalPost right)
        {
            // Compares right to left, so sorting is by descending Sequence: for sequences 5 and 9,
            // 9.CompareTo(5) is positive, and the post with 9 sorts first.
            return right.Sequence.CompareTo(left.Sequence);
        }

        internal bool IsChecked(ToggleButton choice)
        {
            return choice.IsChecked.GetValueOrDefault();
        }

        internal string ChoiceTag(ToggleButton choice)
        {
            return (string)((FrameworkElement)choice).Tag;
        }

        internal long PostSequence(PersonalPost item)
        {
            return item.Sequence;
        }

        internal long NotificationSequence(PersonalPostNotification x)
        {
            return x.Sequence;
        }

        internal Guid NotificationId(PersonalPostNotification item)
        {
            return item.Id;
        }

        internal long NotificationOrder(PersonalPostNotification n)
        {
            return n.Sequence;
        }

        internal long PendingNotificationSequence(ValueTuple<PersonalPostNotification, DateTime> value)
        {
            return value.Item1.Sequence;
        }

        internal DateTime EntryTime(ValueTuple<DateTime, FrameworkElement> x)
        {
            return x.Item1;
        }

        internal bool HasAudienceChoice(KeyValuePair<string, ComboBox> pair)
        {
            // Only an int SelectedValue of zero or more counts as a choice; a null, non-int or
            // negative value means no audience was picked.
            int value;
            object selectedValue = ((Selector)pair.Value).SelectedValue;
            if (selectedValue is int)
            {
                value = (int)selectedValue;
                return value >= 0;
            }
            return false;
        }

        internal string AudienceKey(KeyValuePair<string, ComboBox> pair)
        {
            return pair.Key;
        }

        internal ProfileAudience AudienceChoice(KeyValuePair<string, ComboBox> pair)
        {
            // Assumes HasAudienceChoice already passed for this pair; the int is cast straight to
            // the enum without a range check.
            return (ProfileAudience)(int)((Selector)pair.Value).SelectedValue;
        }

        internal long ModerationReportSequence(PublicModerationReport x)
        {
            return x.Sequence;
        }

        internal long ReportRowSequence(ValueTuple<long, Border> r)
        {
            return r.Item1;
        }

        internal Guid ReportId(MessageReport r)
        {
            return r.Id;
        }

        internal long ReportSequence(MessageReport r)
        {
            return r.Sequence;
        }

        internal long ReportOrder(MessageReport r)
        {
            return r.Sequence;
        }

        internal MainWindow.RoomConsentEpoch NewConsentEpoch(MainWindow.RoomChat chat)
        {
            // The chat argument is not read; each call returns a fresh epoch object.
            return new MainWindow.RoomConsentEpoch();
        }

        internal bool JoinedOrPinned(RoomSummary r)
        {
            return r.Joined || r.Pinned;
        }

        internal Guid SummaryId(RoomSummary r)
        {
            return r.Id;
        }

        internal DateTime? LastActivity(RoomSummary r)
        {
            return r.LastMessageAt;
        }

        internal long RoomMessageSequence(RoomMessage m)
        {
            return m.Sequence;
        }

        internal bool OlderThanRetention(UsageEvent e)
        {
            // The cutoff is recomputed at each call as 23 hours before now; an event 24 hours old
            // returns true, and one 22 hours old returns false.
            return e.OccurredAtUtc < DateTimeOffset.UtcNow.AddHours(-23.0);
        }

        internal Guid UsageEventId(UsageEvent e)
        {
            return e.EventId;
        }

        internal Guid UsageEventKey(UsageEvent e)
        {
            return e.EventId;
        }

        internal bool AwaitingAck(HistoryEntry x)
        {
            return x.PendingAck;
        }
    }

    /// <summary>
    /// State shared by the handlers of one post-composer dialog; the fields are filled in before
    /// the handlers are wired up.
    /// </summary>
    private sealed class PostComposer
    {
        public PersonalPostAudience audience;

        public TextBlock audienceLabel;

        public MainWindow owner;

        public ProfileView view;

        public Window dialog;

        public bool sending;

        public TextBox text;

        public PostImageComposer images;

        public TextBlock status;

        public Guid? placeId;

        public CheckBox allowComments;

        /// <summary>
        /// Serialised snapshot of the last attempted draft; Send compares it with the current draft
        /// to decide whether to reuse attemptId.
        /// </summary>
        public string attemptPayload;

        /// <summary>
        /// Sent as the first field of the create request and replaced only when the draft snapshot
        /// changes.
        /// </summary>
        public Guid attemptId;

        public Button send;

        public ApiClient client;

        /// <summary>
        /// Account id the composer was opened for, or null when there was no account; Send compares
        /// it with the current account before it calls refreshed.
        /// </summary>
        public Guid? viewer;

        public Func<Task> refreshed;

        internal void SetPublic(object sender, RoutedEventArgs e)
        {
            audience = new PersonalPostAudience("Public", null, null);
            audienceLabel.Text = "Audience: Public";
        }

        internal void ClearAudience(object sender, RoutedEventArgs e)
        {
            audience = null;
            audienceLabel.Text = "Choose who can see this post.";
        }

        internal async void ChooseAudience(object sender, RoutedEventArgs e)
        {
            // A null result or a profile view that is no longer current leaves the previous
            // audience and label in place.
            PersonalPostAudience set = await owner.ChoosePostAudience(view, audience);
            if ((set != null) && owner.ProfileCurrent(view))
            {
                audience = set;
                audienceLabel.Text = AudienceDescription(set);
            }
        }

        internal async void ManageGroups(object sender, RoutedEventArgs e)
        {
            await owner.ManagePostAudienceGroups(view);
        }

        internal void Cancel(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        internal async void Send(object sender, RoutedEventArgs e)
        {
            List<Guid> mediaIds;
            // The sending flag stops a second click from starting another post while the awaited
            // request of this async void handler is still running.
            if (sending || !owner.ProfileCurrent(view))
            {
                return;
            }
            // Either non-blank text or at least one image draft is enough to post.
            if (string.IsNullOrWhiteSpace(text.Text) && (images.Drafts.Count == 0))
            {
                status.Text = "Write something before posting.";
                return;
            }
            if (audience == null)
            {
                status.Text = "Choose an audience first.";
                return;
            }
            try
            {
                mediaIds = PostImageIds(images);
            } catch (Exception error)
            {
                status.Text = Friendly(error);
                return;
            }
            // Snapshot of everything the request carries, used only for comparison with the
            // previous attempt.
            var payload = JsonSerializer.Serialize(new { body = text.Text, audience, whisperTo = placeId, images = mediaIds, allowComments = allowComments.IsChecked.GetValueOrDefault(), captions = PostImageCaptions(images) });
            // A retry of an unchanged draft after a failure reuses the same attemptId, while
            // editing the text or images first produces a new id.
            if (payload != attemptPayload)
            {
                attemptPayload = payload;
                attemptId = Guid.NewGuid();
            }
            sending = true;
            send.IsEnabled = false;
            SetPostImageSending(images, true);
            status.Text = "Posting…";
            try
            {
                await client.Post<PersonalPost>("api/posts", new PersonalPostCreate(attemptId, text.Text, audience, null, placeId, mediaIds, allowComments.IsChecked.GetValueOrDefault(), PostImageCaptions(images)), view.Cancellation.Token);
                if (owner.ProfileCurrent(view))
                {
                    // Images are committed and the dialog closed only while the profile view is
                    // still current.
                    owner.CommitPostImages(images); dialog.Close();
                    // Refresh only if the window still uses this client and the signed-in account
                    // matches viewer: with an account, viewer must equal its UserId; with no
                    // account, viewer must also be null.
                    if ((object.ReferenceEquals(owner.api, client) && (owner.account is { UserId: var userId } ? (viewer is Guid p) && (object.Equals(userId, p)) : !viewer.HasValue)))
                    {
                        await refreshed();
                    }
                }
                return;
            } catch (OperationCanceledException) when (view.Cancellation.IsCancellationRequested)
            {
                return;
            } catch (Exception error)
            {
                // Other failures keep the dialog open with its text and images, and show the
                // reason.
                if (owner.ProfileCurrent(view))
                {
                    status.Text = (Friendly(error) + " Your draft is still here.");
                }
            } finally
            {
                sending = false;
                SetPostImageSending(images, false);
                send.IsEnabled = true;
            }
        }

        internal void OnClosed(object sender, EventArgs e)
        {
            // Cancelling the view token stops any request that is still running for this dialog,
            // such as the defaults fetch or a post.
            view.Closed = true;
            view.Cancellation.Cancel();
        }

        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            text.Focus();
            // Defaults are fetched only for an ordinary post with no placeId.
            if (placeId == null)
            {
                try
                {
                    ProfilePostDefaults defaults = await client.Get<ProfilePostDefaults>("api/profile-post-defaults", view.Cancellation.Token);
                    // The fetched default is applied only while no audience has been chosen, so a
                    // choice the user made during the fetch is kept.
                    if (owner.ProfileCurrent(view) && audience == null)
                    {
                        audience = defaults.Audience;
                        audienceLabel.Text = AudienceDescription(defaults.Audience);
                    }
                    return;
                } catch (Exception error)
                {
                    if (owner.ProfileCurrent(view))
                    {
                        status.Text = (Friendly(error) + " Choose an audience for this post.");
                    }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Reaction buttons for one post or post image; the bar loads counts only while visible, and
    /// its event handlers live only between Loaded and Unloaded.
    /// </summary>
    private sealed class PostReactionBar
    {
        public StackPanel row;

        public MainWindow owner;

        public PersonalPostView state;

        public List<MessageReaction> values;

        public Dictionary<string, ValueTuple<Button, TextBlock>> buttons;

        public bool known;

        public bool busy;

        public PersonalPost post;

        public MessageReactionSummary imageSummary;

        /// <summary>
        /// Throttle for non-forced refreshes: set 15 seconds ahead after a success and 30 seconds
        /// ahead after a failure.
        /// </summary>
        public DateTime nextRefresh;

        /// <summary>
        /// Incremented on each load and unload; a refresh that captured an older value discards its
        /// result.
        /// </summary>
        public int epoch;

        public CancellationTokenSource pending;

        public Guid? imageId;

        public PersonalPostImageOpen imageAccess;

        /// <summary>
        /// Time the bar was on screen at the last successful fetch; DateTime.MaxValue when it was
        /// off screen, which makes the elapsed time negative, so attention ids are not sent.
        /// </summary>
        public DateTime imageSeenSince;

        /// <summary>
        /// Attention ids from the last summary, sent back on the next image query only after 750 ms
        /// of visibility.
        /// </summary>
        public List<Guid> visibleAttention;

        public PersonalPostImageContext imageContext;

        public TextBlock feedback;

        public Button retry;

        public ScrollViewer viewer;

        public ScrollChangedEventHandler scrolled;

        public EventHandler tick;

        public EventHandler activated;

        internal bool IsCurrent()
        {
            return ((FrameworkElement)row).IsLoaded && owner.PersonalCurrent(state);
        }

        internal bool IsOnScreen()
        {
            // Requires the row to be loaded, current, visible and in the active window before the
            // position check.
            if (!IsCurrent() || !((UIElement)row).IsVisible || (GetWindow((DependencyObject)row)?.IsActive != true))
            {
                return false;
            }
            // With no enclosing ScrollViewer, the row counts as on screen.
            ScrollViewer scrollViewer = FindVisualAncestor<ScrollViewer>(row);
            if (scrollViewer == null)
            {
                return true;
            }
            try
            {
                Rect rect = ((Visual)row).TransformToAncestor((Visual)scrollViewer).TransformBounds(new Rect(((UIElement)row).RenderSize));
                // Any overlap with the viewport counts: bounds from -40 to 10 are visible, while a
                // top below ActualHeight is not.
                return (rect.Bottom >= 0.0) && (rect.Top <= ((FrameworkElement)scrollViewer).ActualHeight);
            } catch (InvalidOperationException)
            {
                return false;
            }
        }

        internal void Render()
        {
            // Each choice is read as key, unused second item and label; every key must have an
            // entry in buttons or the lookup throws.
            ValueTuple<string, string, string>[] messageReactionChoices = MainWindow.MessageReactionChoices;
            for (int i = 0; i < messageReactionChoices.Length; i++)
            {
                ValueTuple<string, string, string> choice = messageReactionChoices[i];
                MessageReaction messageReaction = values.FirstOrDefault((MessageReaction item) => (item.Key == choice.Item1));
                ValueTuple<Button, TextBlock> tuple2 = buttons[choice.Item1];
                Button item2 = tuple2.Item1;
                TextBlock item3 = tuple2.Item2;
                // For label X, 3 reactions and one of them the user's, the text becomes " (X) 3 ·
                // You".
                string text = ((((" (" + choice.Item3 + ")") + ((messageReaction?.Count > 0) ? (" " + messageReaction.Count) : "")) + ((messageReaction?.Mine == true) ? " · You" : "")));
                item3.Text = text;
                ((UIElement)item2).IsEnabled = (known && !busy && (post.CanComment || (messageReaction?.Mine).GetValueOrDefault()));
                ((Control)item2).Background = ThemePalette.Brush((messageReaction?.Mine == true) ? "Notice" : "Surface");
                System.Windows.Automation.AutomationProperties.SetName(item2, (text.Trim() + ((messageReaction?.Mine == true) ? " · Selected" : "")));
                // The tooltip offers Remove when the user already reacted, otherwise React, and
                // adds the count when it is above zero.
                item2.ToolTip = MainWindow.ImageReactionLabel(imageSummary, choice.Item1, (((((messageReaction?.Mine == true) ? "Remove " : "React ") + "(" + choice.Item3 + ")") + ((messageReaction?.Count > 0) ? (" · " + messageReaction.Count + " reactions") : ""))));
                ToolTipService.SetHorizontalOffset(item2, 5.0);
            }
        }

        internal async Task Refresh(bool force = false)
        {
            // Skips when a fetch is running, the bar is off screen, or the throttle time has not
            // passed, unless force is set.
            if (busy || !IsOnScreen() || (!force && (DateTime.UtcNow < nextRefresh)))
            {
                return;
            }
            busy = true;
            // Rendering with busy set disables every button during the fetch.
            Render();
            // The epoch and token are captured so the result can be checked after each await.
            int request = epoch;
            var token = pending.Token;
            bool entered = false;
            try
            {
                MessageReactionSummary summary;
                try
                {
                    // A gate shared by all bars limits concurrent reaction fetches; entered
                    // records whether it must be released.
                    await personalReactionFetchGate.WaitAsync(token);
                    entered = true;
                    if (!IsCurrent() || request != epoch)
                    {
                        return;
                    }
                    // An image with access info uses the image query, an image context uses the
                    // post query, and otherwise a plain GET is used.
                    if ((imageId is Guid image) && (imageAccess is not null))
                    {
                        summary = await state.Profile.Client.Post<MessageReactionSummary>($"api/posts/{post.Id}/images/{image}/reactions/query", new PersonalPostImageReaction(imageAccess, null, (IsOnScreen() && ((DateTime.UtcNow - imageSeenSince) >= TimeSpan.FromMilliseconds(750.0))) ? visibleAttention : null), token);
                    }
                    else if (imageContext is not null)
                    {
                        summary = await state.Profile.Client.Post<MessageReactionSummary>($"api/posts/{post.Id}/reactions/query", new PersonalPostReactionQuery(imageContext), token);
                    }
                    else
                    {
                        summary = await state.Profile.Client.Get<MessageReactionSummary>($"api/posts/{post.Id}/reactions", token);
                    }
                    if (!IsCurrent() || request != epoch)
                    {
                        return;
                    }
                    // A summary for another post or revision marks counts unknown without moving
                    // nextRefresh, so the next tick tries again.
                    if ((summary.MessageId != post.Id) || (summary.MessageRevision != post.Revision))
                    {
                        known = false;
                        values = new List<MessageReaction>();
                        return;
                    }
                    values = summary.Reactions;
                    imageSummary = summary;
                    visibleAttention = summary.AttentionIds ?? new List<Guid>();
                    imageSeenSince = IsOnScreen() ? DateTime.UtcNow : DateTime.MaxValue;
                    known = true;
                    nextRefresh = DateTime.UtcNow.AddSeconds(15.0);
                    feedback.Visibility = (retry.Visibility = Visibility.Collapsed);
                    return;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Errors from a fetch that is no longer current are dropped without changing
                    // the display.
                    if (IsCurrent() && request == epoch)
                    {
                        known = false;
                        values = new List<MessageReaction>();
                        nextRefresh = DateTime.UtcNow.AddSeconds(30.0);
                        feedback.Text = "Reactions could not load. " + Friendly(ex);
                        feedback.Visibility = (retry.Visibility = Visibility.Visible);
                    }
                    return;
                }
            }
            finally
            {
                // The gate is released only if WaitAsync succeeded, so a cancelled wait does not
                // release a slot it never took.
                if (entered)
                {
                    personalReactionFetchGate.Release();
                }
                // busy is cleared only for the current epoch, because load and unload already
                // reset it for a new epoch.
                if (request == epoch)
                {
                    busy = false;
                    if (IsCurrent())
                    {
                        Render();
                    }
                }
            }
        }

        /// <summary>
        /// Timer ticks and scrolling use the throttle, while activation and Retry force a refresh.
        /// </summary>
        internal async void OnTick(object sender, EventArgs e)
        {
            await Refresh();
        }

        internal async void OnActivated(object sender, EventArgs e)
        {
            await Refresh(true);
        }

        internal async void OnScrolled(object sender, ScrollChangedEventArgs e)
        {
            await Refresh();
        }

        internal async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A new epoch and a new cancellation source, linked to the profile's token, separate
            // this load from any fetch started before it was unloaded.
            epoch++;
            busy = false;
            pending?.Dispose();
            pending = CancellationTokenSource.CreateLinkedTokenSource(state.Profile.Cancellation.Token);
            viewer = FindVisualAncestor<ScrollViewer>(row);
            if (viewer != null)
            {
                viewer.ScrollChanged += scrolled;
            }
            state.Timer.Tick += tick;
            state.Profile.Window.Activated += activated;
            // Yielding at Loaded priority lets layout finish before IsOnScreen measures the row.
            await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.Loaded);
            await Refresh(true);
        }

        /// <summary>
        /// Reverses OnLoaded and cancels any fetch in flight; the stored delegates let the same
        /// handler instances be removed.
        /// </summary>
        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            epoch++;
            pending?.Cancel();
            pending?.Dispose();
            pending = null;
            busy = false;
            state.Timer.Tick -= tick;
            state.Profile.Window.Activated -= activated;
            if (viewer != null)
            {
                viewer.ScrollChanged -= scrolled;
            }
            viewer = null;
        }

        internal async void OnRetry(object sender, RoutedEventArgs e)
        {
            await Refresh(true);
        }
    }
}
