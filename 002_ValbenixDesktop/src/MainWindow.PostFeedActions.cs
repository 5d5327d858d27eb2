/*
 * Wires the handlers behind post feed actions: toggling a reaction on a post or one of its images,
 * marking a profile's author as family, muting or unmuting an author from a context menu, loading
 * a single post's thread into its own window, and checking whether attachment staging is still
 * current. Each handler object is handed its state through public fields and works against the
 * profile's API client. After each await, most handlers recheck that their view is still current,
 * so responses for closed or replaced views are dropped. The reaction toggle and the thread loader
 * also capture an epoch first, so that a superseded request does not reset busy or loading flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Valbenix.Desktop
{
    public partial class MainWindow : Window
    {
        private sealed partial class PostReactionToggle
        {
            /// <summary>
            /// Shared reaction state for one post or image: values, busy and known flags, the
            /// request epoch and the pending cancellation source.
            /// </summary>
            public PostReactionBar bar;
            public (string Kind, string Emoji, string Name) choice;

            /// <summary>
            /// Adds the chosen reaction if the user has not already placed it, otherwise removes
            /// it. On success, the returned summary replaces the bar's values.
            /// </summary>
            internal async void ToggleReaction(object a, RoutedEventArgs b)
            {
                // Clicks are ignored while a request is in flight, and after a failed update,
                // because the catch below sets known to false.
                if(!bar.IsCurrent() || bar.busy || !bar.known) return;
                // Worked case: if values hold an entry with this kind and Mine true, add is false
                // and the click removes the reaction.
                bool add = bar.values.Any(value => value.Key == choice.Item1 && value.Mine) == false;
                // Busy is rendered before the await so the bar shows its in-flight state. The
                // epoch and token are captured so later steps can tell whether the bar has moved
                // on.
                bar.busy = true;bar.Render();int request = bar.epoch;var token = bar.pending.Token;
                try
                {
                    var body = new MessageReactionChange(choice.Item1, add, bar.post.Revision, null, bar.imageContext);
                    // An image bar that has an access value wraps the change in
                    // PersonalPostImageReaction and sends it to the image endpoint. Any other bar
                    // sends the bare change to the post endpoint.
                    MessageReactionSummary summary = bar.imageId is Guid imageId && bar.imageAccess is not null
                        ? await bar.state.Profile.Client.Put<MessageReactionSummary>($"api/posts/{bar.post.Id}/images/{imageId}/reactions", new PersonalPostImageReaction(bar.imageAccess, body, null), token)
                        : await bar.state.Profile.Client.Put<MessageReactionSummary>($"api/posts/{bar.post.Id}/reactions", body, token);
                    // The summary is applied only if the bar is still current, no newer epoch
                    // started, and it describes this post's id and revision. A summary for another
                    // revision is dropped without feedback.
                    if(bar.IsCurrent() && request == bar.epoch && summary.MessageId == bar.post.Id && summary.MessageRevision == bar.post.Revision)
                    {
                        // Attention tracking is reset and the next refresh is scheduled 15 seconds
                        // after this success.
                        bar.values = summary.Reactions;bar.imageSummary = summary;bar.visibleAttention = new();bar.imageSeenSince = DateTime.UtcNow;bar.nextRefresh = DateTime.UtcNow.AddSeconds(15);
                        bar.feedback.Visibility = bar.retry.Visibility = Visibility.Collapsed;
                    }
                }
                catch(OperationCanceledException) when(token.IsCancellationRequested) { }
                catch(Exception problem)
                {
                    // A failure leaves the reactions unknown and empty and shows the retry
                    // control. Until known is set again, further toggles are blocked.
                    if(bar.IsCurrent() && request == bar.epoch)
                    {
                        bar.known = false;bar.values = [];
                        bar.feedback.Text = "Could not update reaction. " + MainWindow.Friendly(problem);
                        bar.feedback.Visibility = bar.retry.Visibility = Visibility.Visible;
                    }
                }
                finally
                {
                    // Only the request whose epoch still matches clears busy; a newer request owns
                    // the flag.
                    if(request == bar.epoch)
                    {
                        bar.busy = false;
                        if(bar.IsCurrent())bar.Render();
                    }
                }
            }
        }

        /// <summary>
        /// Button handlers for a profile target's family preference; current caches the last
        /// preference read from or written to the server.
        /// </summary>
        private sealed class FamilyPreference
        {
            public Button family;
            public PostAuthorPreference current;
            public ProfileView view;
            public MainWindow window;

            /// <summary>
            /// Fetches the preference and shows it. On failure the button becomes a retry with the
            /// error as tooltip. Results are dropped if the profile view changed or the button
            /// unloaded.
            /// </summary>
            internal async Task LoadFamily()
            {
                try
                {
                    var current = await view.Client.Get<PostAuthorPreference>($"api/post-preferences/{view.Target}", view.Cancellation.Token);
                    if(!window.ProfileCurrent(view) || !family.IsLoaded) return;
                    this.current = current;ShowFamily();
                }
                catch(Exception problem)
                {
                    if(window.ProfileCurrent(view) && family.IsLoaded)
                    {
                        family.Content = "Retry Family Setting";family.IsEnabled = true;
                        family.ToolTip = Friendly(problem);
                    }
                }
            }

            /// <summary>
            /// Event-handler wrapper so a retry click reruns the same load path.
            /// </summary>
            internal async void RetryFamily(object a, RoutedEventArgs b) => await LoadFamily();

            internal async void ToggleFamily(object a, RoutedEventArgs b)
            {
                if(!window.ProfileCurrent(view)) return;
                // With no cached preference, a click loads it instead of toggling from an unknown
                // state.
                if(current is null) { await LoadFamily(); return; }
                // Disabled during the PUT; ShowFamily re-enables it on success and the catch does
                // so on failure.
                family.IsEnabled = false;
                try
                {
                    // The desired value is the opposite of the cached Family flag.
                    var desired = !current.Family;
                    var updated = await view.Client.Put<PostAuthorPreference>($"api/post-preferences/{view.Target}", new PostAuthorPreferenceChange(desired, null), view.Cancellation.Token);
                    if(!window.ProfileCurrent(view) || !family.IsLoaded) return;
                    current = updated;ShowFamily();
                }
                catch(Exception problem)
                {
                    if(window.ProfileCurrent(view))
                    {
                        view.Status.Text = Friendly(problem);
                        family.IsEnabled = true;
                    }
                }
            }

            internal void ShowFamily()
            {
                // A missing preference is shown as not family.
                family.Content = current?.Family == true ? "Remove From Family" : "Mark As Family";
                family.IsEnabled = true;
                family.ToolTip = "Only you can see who you mark as family. This controls your Family posts feed.";
            }
        }

        /// <summary>
        /// Holds the mute context menu for one post's author and opens it anchored to the button.
        /// </summary>
        private sealed class MuteMenu
        {
            public MainWindow window;
            public PersonalPostView state;
            public Button button;
            public PersonalPost post;
            public ContextMenu menu;

            internal void Open(object a, RoutedEventArgs b)
            {
                menu.PlacementTarget = button;menu.IsOpen = true;
            }
        }

        private sealed class MuteChoice
        {
            /// <summary>
            /// Item2 is the mute value sent to the server; "None" is handled as an unmute.
            /// </summary>
            public (string, string) pair;
            public MuteMenu target;

            internal async void Mute(object a, RoutedEventArgs b)
            {
                // Values are taken from the shared menu so every choice acts on the same post and
                // button.
                var window = target.window;var state = target.state;var post = target.post;
                if(!window.PersonalCurrent(state)) return;
                // The button is disabled for the request and re-enabled in finally whatever the
                // outcome.
                target.button.IsEnabled = false;
                try
                {
                    await state.Profile.Client.Put<PostAuthorPreference>($"api/post-preferences/{post.AuthorId}", new PostAuthorPreferenceChange(null, pair.Item2), state.Profile.Cancellation.Token);
                    if(!window.PersonalCurrent(state)) return;
                    if(pair.Item2 != "None")
                    {
                        // Notifies any subscriber with the muted author's id.
                        window.personalPostAuthorMuted?.Invoke(post.AuthorId);
                        // Local pruning only runs for views that have a LoadOverride; other views
                        // rely on the callback and status text.
                        if(state.LoadOverride is not null)
                        {
                            // Remove the author from every incrementally-built thread cache
                            // held by this profile instead of trusting a follow-up refresh to
                            // happen.
                            state.Items.RemoveAll(message => message.AuthorId == post.AuthorId);
                            foreach(var thread in state.Threads.Values) thread.Items.RemoveAll(message => message.AuthorId == post.AuthorId);
                            // Re-renders at once from the pruned lists.
                            window.RenderPersonalPosts(state, true);
                        }
                        state.Status.Text = $"Posts from {post.DisplayName} are muted in your feeds. Their profile remains available when you choose to visit it.";
                    }
                    else
                    {
                        state.Status.Text = "Posts unmuted.";
                        // Unmuting reloads, because items pruned from the lists are not kept
                        // anywhere to restore.
                        await window.LoadPersonalPosts(state, false);
                    }
                }
                catch(Exception problem) { if(window.PersonalCurrent(state))state.Status.Text = Friendly(problem); }
                finally { target.button.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Loads one post, its root and its reply branch into a standalone thread window.
        /// </summary>
        private sealed class PostThreadLoader
        {
            public MainWindow owner;
            public PersonalPostView state;
            public Window window;
            public ProfileView view;
            public ApiClient client;
            public Guid postId;
            public bool highlightInitially;

            /// <summary>
            /// Fetches the requested post and, for a reply, its root. The root becomes the only
            /// item, threads are refreshed, the reply and its direct parent are placed in the
            /// root's branch, and the result is rendered.
            /// </summary>
            internal async Task Load(bool more)
            {
                // Skips the load when the window is inactive or another load is running.
                if(!owner.PersonalCurrent(state) || !window.IsActive || state.Loading) return;
                state.Loading = true;
                // Incrementing the epoch makes current() fail for older work. The linked source is
                // cancelled when the view's own token is cancelled.
                int epoch = ++state.Epoch;
                var cancellation = CancellationTokenSource.CreateLinkedTokenSource(view.Cancellation.Token);
                state.LoadingCancellation = cancellation;owner.HidePersonalPostDisplay(state);state.Status.Text = "Checking post…";
                // Rechecked after every await; any change in profile, window activity,
                // cancellation or epoch abandons the load.
                bool current() => owner.PersonalCurrent(state) && window.IsActive && !cancellation.IsCancellationRequested && state.Epoch == epoch;
                try
                {
                    var requested = await client.Get<PersonalPost>($"api/posts/{postId}", cancellation.Token);
                    if(!current()) return;
                    // For a top-level post the root is the post itself. For a reply with
                    // RootPostId R, a second GET fetches R.
                    var root = requested.ReplyToId is null ? requested : await client.Get<PersonalPost>($"api/posts/{requested.RootPostId}", cancellation.Token);
                    if(!current()) return;
                    state.Items.Clear();state.Items.Add(root);state.HasMore = false;
                    // When a reply was requested, an empty branch is made for the root if none
                    // exists.
                    if(requested.ReplyToId is not null && !state.Threads.ContainsKey(root.Id)) state.Threads[root.Id] = new();
                    await owner.RefreshPersonalPostThreads(state, cancellation.Token);
                    if(!current()) return;
                    if(requested.ReplyToId is Guid parentId && state.Threads.TryGetValue(root.Id, out var branch))
                    {
                        // Adds the requested reply if the refresh did not return it.
                        if(!branch.Items.Any(item => item.Id == requested.Id)) branch.Items.Add(requested);
                        // A parent equal to the root is already shown. Any other missing parent is
                        // fetched and kept only if it belongs to the same root.
                        if(parentId != root.Id && !branch.Items.Any(item => item.Id == parentId))
                        {
                            var parent = await client.Get<PersonalPost>($"api/posts/{parentId}", cancellation.Token);
                            if(!current()) return;
                            // Load the real direct parent when it is missing from the branch.
                            if(parent.RootPostId == root.Id) branch.Items.Add(parent);
                        }
                        // Sorts by Sequence, descending: sequences 3, 7, 5 become 7, 5, 3.
                        branch.Items.Sort((left, right) => right.Sequence.CompareTo(left.Sequence));
                    }
                    owner.RenderPersonalPosts(state, false);
                    state.Status.Text = "";
                    if(highlightInitially)
                    {
                        highlightInitially = false;
                        // Deferred to Loaded priority so the rendered rows exist.
                        // highlightInitially is cleared first, so only the first successful load
                        // highlights.
                        owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                        {
                            if(!current()) return;
                            var card = FindPostCard(state.Rows, postId);
                            if(card is not null)
                            {
                                card.BorderBrush = ThemePalette.Brush("Accent");card.BorderThickness = new Thickness(2);
                                card.BringIntoView();
                            }
                        }));
                    }
                }
                catch(OperationCanceledException) when(cancellation.IsCancellationRequested) { }
                catch(Exception problem)
                {
                    if(current())
                    {
                        owner.ClearPersonalPostImages(state);
                        // On error, every list, row, branch and the signature are emptied so no
                        // stale content remains.
                        state.Items.Clear();state.Rows.Children.Clear();foreach(var branch in state.Threads.Values) branch.Items.Clear();state.Signature = "";
                        state.Status.Text = Friendly(problem) + " This post may no longer be available to you.";
                    }
                }
                finally
                {
                    // Load state is reset only if no other load replaced the source; the source is
                    // disposed either way.
                    if(ReferenceEquals(state.LoadingCancellation, cancellation))
                    {
                        state.LoadingCancellation = null;state.Loading = false;
                    }
                    cancellation.Dispose();
                }
            }

            internal async void Refresh(object a, EventArgs b) => await Load(false);

            internal async void Resume(object a, EventArgs b)
            {
                // Restarts the refresh timer before reloading.
                state.Timer.Start();
                await Load(false);
            }

            internal void Clear(object a, EventArgs b)
            {
                // Content is kept while the gallery save dialog is open.
                if (!owner.postGallerySaveOpen) owner.ClearPersonalPostContent(state);
            }

            /// <summary>
            /// Cancelling the view's token also cancels any in-flight Load through its linked
            /// source.
            /// </summary>
            internal void Close(object a, EventArgs b)
            {
                owner.personalPostThreadViews.Remove(state);
                view.Closed = true;
                view.Cancellation.Cancel();
                owner.ClearPersonalPostContent(state);
            }
        }

        private sealed partial class AttachmentStagingScope
        {
            /// <summary>
            /// Caller-supplied check that the surrounding context is still current.
            /// </summary>
            public Func<bool> current;
            public MainWindow window;
            public Account owner;
            public Guid friend;
            public long generation;
            public LocalStore store;

            /// <summary>
            /// Staging is current only when the caller's check passes and the window's generation
            /// for this user and friend still equals the captured one. Any change to that
            /// generation makes this scope stale.
            /// </summary>
            internal bool StagingCurrent() => current() && window.AttachmentStagingGeneration(owner.UserId, friend) == generation;
        }
    }
}
