/*
 * Loads a profile's posts and the reply threads under them, then rebuilds the on-screen rows.
 * LoadPersonalPosts either hands off to a test hook or fetches the pinned post, the post pages and
 * the replies of each open thread. Only after all fetches finish does it write the results to the
 * shared PersonalPostView state. A per-load epoch and a cancellation source linked to the
 * profile's token let a newer load or a cancellation discard stale results. RenderPersonalPosts
 * skips rebuilding when a serialized signature of the shown data is unchanged.
 */
using System.Text.Json;
using System.Windows;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
#region personal-posts

    async Task LoadPersonalPosts(PersonalPostView state, bool more = false)
    {
        if (state.LoadOverride is { } testLoad)
        {
            await testLoad(more);
            return;
        }
        var view = state.Profile;
        if (!PersonalCurrent(state) || !view.Window.IsActive || state.Loading) return;
        if (more && !state.HasMore) return;
        // Incrementing the epoch marks this load as the newest. Current() then fails for any
        // earlier load, so that load drops its awaited results before touching state.
        var epoch = ++state.Epoch;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(view.Cancellation.Token);
        state.LoadingCancellation = cancellation;
        bool Current() => PersonalCurrent(state) && state.Epoch == epoch && !cancellation.IsCancellationRequested;
        state.Loading = true;
        state.More.IsEnabled = false;
        var succeeded = false;
        state.Status.Text = "";
        ShowDelayedPersonalPostLoading(state, epoch, more, cancellation.Token);
        try
        {
            var pinned = state.PinnedPost;
            if (!more)
            {
                var pin = await view.Client.Get<ProfilePinnedPost>($"api/profiles/{view.Target}/pinned-post", cancellation.Token);
                if (!Current()) return;
                pinned = pin.Post;
            }
            // Example: with 3 pages already loaded, a refresh fetches 3 pages again starting from
            // before=0. A "more" load fetches 1 page starting from state.Next and records 4 pages.
            var wanted = state.Pages + (more ? 1 : 0);
            var collected = more ? [.. state.Items] : new List<PersonalPost>();
            var before = more ? state.Next : 0L;
            PersonalPostPage? page = null;
            for (var index = 0; index < (more ? 1 : wanted); index++)
            {
                page = await view.Client.Get<PersonalPostPage>($"api/profiles/{view.Target}/posts?before={before}", cancellation.Token);
                if (!Current()) return;
                // Items whose Id is already collected are skipped, so overlapping pages don't
                // duplicate posts.
                collected.AddRange(page.Items.Where(item => collected.All(existing => existing.Id != item.Id)));
                before = page.Next;
                if (!page.HasMore) break;
            }
            var threads = more ? [] : state.Threads.ToArray();
            foreach (var pair in threads)
            {
                // A thread whose root post is neither pinned nor in the refreshed list is emptied
                // instead of fetched.
                if (pinned?.Id != pair.Key && collected.All(post => post.Id != pair.Key))
                {
                    pair.Value.Items.Clear();
                    continue;
                }
                var replies = new List<PersonalPost>();
                long replyBefore = 0;
                PersonalPostPage? replyPage = null;
                for (var index = 0; index < pair.Value.Pages; index++)
                {
                    replyPage = await view.Client.Get<PersonalPostPage>($"api/posts/{pair.Key}/replies?before={replyBefore}", cancellation.Token);
                    if (!Current()) return;
                    replies.AddRange(replyPage.Items);
                    replyBefore = replyPage.Next;
                    if (!replyPage.HasMore) break;
                }
                pair.Value.Items.Clear();
                pair.Value.Items.AddRange(replies);
                pair.Value.Next = replyBefore;
                pair.Value.HasMore = replyPage?.HasMore == true;
            }
            // State is written only after every fetch succeeds, so a cancelled or superseded load
            // leaves the previous posts in place.
            if (!Current()) return;
            state.PinnedPost = pinned;
            state.Items.Clear();
            state.Items.AddRange(collected);
            state.Next = before;
            state.HasMore = page?.HasMore == true;
            state.Pages = wanted;
            succeeded = true;
            if (more) AppendPersonalPostRows(state);
            else RenderPersonalPosts(state);
            state.Status.Text = collected.Count == 0 && pinned is null ? "No posts to show." : "";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error)
        {
            // A failure clears the shown posts and thread replies. Resetting the signature forces
            // the next render to rebuild even if the data matches.
            if (!Current()) return;
            ClearPersonalPostImages(state);
            state.PinnedPost = null;
            state.Items.Clear();
            state.Rows.Children.Clear();
            foreach (var thread in state.Threads.Values) thread.Items.Clear();
            state.Signature = "";
            state.Status.Text = $"{Friendly(error)} Posts will retry automatically while this profile is open.";
        }
        finally
        {
            // A later load may have replaced the cancellation source, and only the load that still
            // owns it resets the loading flags and the button.
            if (ReferenceEquals(state.LoadingCancellation, cancellation))
            {
                state.LoadingCancellation = null;
                state.Loading = false;
                state.More.IsEnabled = true;
            }
            cancellation.Dispose();
            if (succeeded) QueuePersonalPostFill(state);
        }
    }

    void RenderPersonalPosts(PersonalPostView state, bool force = false)
    {
        // The signature covers the posts, the pinned post, the thread replies with their HasMore
        // flags, and the edit keys. Unless force is set, an unchanged signature keeps the existing
        // rows.
        var signature = JsonSerializer.Serialize(new
        {
            state.Items,
            state.PinnedPost,
            Threads = state.Threads.Select(pair => new { pair.Key, pair.Value.Items, pair.Value.HasMore }),
            state.Edits.Keys
        });
        if (!force && signature == state.Signature) return;
        ClearPersonalPostImages(state);
        state.Signature = signature;
        state.Rows.Children.Clear();
        // While a load override is set, the pinned post gets no separate card and is not skipped
        // in the list below.
        if (state.LoadOverride is null && state.PinnedPost is { } pinned)
            state.Rows.Children.Add(PersonalPostCard(state, pinned));
        foreach (var post in state.Items)
        {
            if (state.LoadOverride is null && state.PinnedPost?.Id == post.Id) continue;
            state.Rows.Children.Add(PersonalPostCard(state, post));
        }
        state.More.Visibility = state.HasMore ? Visibility.Visible : Visibility.Collapsed;
        state.RowsRendered?.Invoke();
    }

#endregion
}
