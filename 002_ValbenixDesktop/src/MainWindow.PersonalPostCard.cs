/*
 * Builds the WPF card for one personal-profile post or reply and wires its buttons to server
 * calls. A post is drawn as deleted, blocked, held (hidden with a one-time reveal), being edited,
 * or as plain text. Top-level posts can also carry an open thread, which renders each reply by
 * calling the same method recursively and adds a reply composer. Per-post UI state lives in shared
 * dictionaries on PersonalPostView (edits, threads, reply targets, drafts, image drafts, send
 * attempts). Handlers change that state and then re-render or refresh rather than patching the
 * tree. After each await they check PersonalCurrent before touching state or the status text.
 */
using Microsoft.Win32;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{

    /// <summary>
    /// Keeps one reply image composer per post across re-renders, so chosen images survive a
    /// rebuild. A draft is reused only while it is not Closed; a closed or missing draft is
    /// replaced by a new composer stored under postId.
    /// </summary>
    private void MountReplyPostImages(PersonalPostView state, Guid postId, TextBox input, Panel panel)
    {
        if (state.ReplyImageDrafts.TryGetValue(postId, out var draft) && !draft.Closed)
        {
            (draft.Root.Parent as Panel)?.Children.Remove(draft.Root);
            panel.Children.Add(draft.Root);
            return;
        }
        state.ReplyImageDrafts[postId] = CreatePostImageComposer(state.Profile, input, panel, state.Status);
    }

    /// <summary>
    /// Returns a reply card tagged with the post id, or, for a top-level post, a StackPanel holding
    /// the header and the card, tagged with the post id. The reply flag changes where the header
    /// goes, hides pin, audience and comment-permission controls, and turns the comment button into
    /// Reply.
    /// </summary>
    private FrameworkElement PersonalPostCard(PersonalPostView state, PersonalPost post, bool reply = false)
    {
        var outer = new StackPanel();
        var header = new WrapPanel();
        var content = new StackPanel();
        var body = new WrapPanel();
        var actions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 6)
        };
        AutomationProperties.SetName(actions, $"Actions for {post.DisplayName}’s post");
        // The actions row is added first, so the Edit, Delete, Report and similar buttons sit at
        // the top right of the card.
        outer.Children.Add(actions);
        // A reply shows only the author name. A top-level post with a ProfilePhotoRevision reads
        // as a profile picture update, and any other top-level post as a new post.
        header.Children.Add(new TextBlock
        {
            Text = reply ? post.DisplayName : post.ProfilePhotoRevision is not null
                ? $"{post.DisplayName} updated {post.PhotoPossessive} profile picture"
                : $"{post.DisplayName} added a new post",
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The "g" format gives the local short date and short time; " · Edited" is appended only
        // when EditedAtUtc has a value.
        header.Children.Add(new TextBlock
        {
            Text = $"{post.CreatedAtUtc.ToLocalTime():g}{(post.EditedAtUtc.HasValue ? " · Edited" : "")}",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 8, 0)
        });
        // The Pinned label appears only on a top-level post in the normal view (no LoadOverride)
        // whose id matches the pinned post.
        if (!reply && state.LoadOverride is null && state.PinnedPost?.Id == post.Id)
        {
            header.Children.Add(AdminText("Pinned", false));
        }
        // A reply keeps its header inside the card, while a top-level header sits above the card
        // in the content panel.
        if (reply)
        {
            outer.Children.Add(header);
        }
        else
        {
            content.Children.Add(header);
        }
        if (reply && post.CommentAttachmentId is not null)
        {
            outer.Children.Add(AdminText("Picture Comment", false));
        }
        // The parent is searched among the loaded items, the pinned post and every loaded thread.
        // If it is not loaded, no "Replying To" line is shown. Text over 100 characters is cut: a
        // 150-character parent shows its first 100 characters plus "…".
        if (reply && post.ReplyToId is Guid parentId)
        {
            var sourceItems = (state.PinnedPost is null ? state.Items : state.Items.Append(state.PinnedPost)).Concat(
                state.Threads.Values.SelectMany(thread => thread.Items));
            var parent = sourceItems.FirstOrDefault(item => item.Id == parentId);
            if (parent is not null)
            {
                outer.Children.Add(AdminText($"Replying To {parent.DisplayName}: {
                    (parent.Deleted ? "Deleted post" : parent.Held || parent.Blocked ? "Hidden post" :
                    parent.Text?.Length > 100 ? parent.Text[..100] + "…" : parent.Text ?? "")}", false));
            }
        }
        // The states are checked in order: deleted, then blocked, then held, then editing, then
        // plain text. So a deleted post that is also held shows only the deletion notice.
        if (post.Deleted)
        {
            outer.Children.Add(AdminText("This post was deleted.", false));
        }
        else if (post.Blocked)
        {
            outer.Children.Add(AdminText("This post is unavailable under your age or content rules.", false));
        }
        else if (post.Held)
        {
            // A held post from a banned author that has attachments gets a banned-image cover and
            // label. Every other held post gets the hidden-content icon.
            outer.Children.Add(post.AuthorBanned && (post.Attachments?.Count ?? 0) > 0
                ? BannedImageCover() : HiddenContentIcon(true));
            if (post.AuthorBanned && (post.Attachments?.Count ?? 0) > 0)
            {
                outer.Children.Add(AdminText("Image from a banned user", false));
            }
            outer.Children.Add(AdminText("This post is hidden by your content settings.", false));
            var reveal = RoomButton("Review Post");
            outer.Children.Add(reveal);
            reveal.Click += (_, _) => {
                // Disabling Review Post while the prompt is open prevents stacking several
                // prompts; Keep Hidden removes the prompt and enables it again.
                reveal.IsEnabled = false;
                var prompt = new StackPanel();
                prompt.Children.Add(AdminText("Show this post once? Your content settings will stay the same.", false));
                var cancel = RoomButton("Keep Hidden");
                var yes = RoomButton("Show Once");
                prompt.Children.Add(ValbenixDialog.Actions(yes, cancel));
                outer.Children.Add(prompt);
                cancel.Click += (_, _) => { outer.Children.Remove(prompt); reveal.IsEnabled = true; };
                yes.Click += async (_, _) => {
                    yes.IsEnabled = false;
                    // The epoch is captured before the request. The revealed content is added only
                    // if the view is still current, the window is active and the epoch has not
                    // moved; otherwise the result is dropped.
                    var revealEpoch = state.Epoch;
                    try
                    {
                        // The request carries the post revision and true. The returned post, not
                        // the held copy, supplies the text and images that are shown.
                        var revealed = await state.Profile.Client.Post<PersonalPost>(
                            $"api/posts/{post.Id}/open", new PersonalPostOpen(post.Revision, true),
                            state.Profile.Cancellation.Token);
                        if (PersonalCurrent(state) && state.Profile.Window.IsActive && state.Epoch == revealEpoch)
                        {
                            outer.Children.Remove(prompt);
                            outer.Children.Add(PostAuthorText(revealed.Text ?? "This post is not available.", revealed.AuthorBanned));
                            AddPersonalPostImages(state, revealed, outer, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (PersonalCurrent(state))
                        {
                            state.Status.Text = Friendly(ex);
                        }
                    }
                    finally { yes.IsEnabled = true; }
                };
            };
        }
        else
        {
            // Edit mode is entered when Edits holds an entry for this post; it pairs the revision
            // captured when editing began with the body text.
            if (state.Edits.TryGetValue(post.Id, out var draft))
            {
                var input = new TextBox
                {
                    Text = draft.Body,
                    MaxLength = IdentityLimits.PostBodyMaximum,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 70
                };
                MessageMarkup.EnableComposer(input);
                input.TextChanged += (_, _) =>
                    state.Edits[post.Id] = (draft.Version, input.Text);
                outer.Children.Add(input);
                var allowComments = new CheckBox
                {
                    Content = "Allow Comments And Replies",
                    IsChecked = post.AllowComments,
                    Margin = new Thickness(0, 6, 0, 6)
                };
                // The checkbox is shown only for top-level posts, and a reply's save sends null
                // for the comment setting instead of the checkbox value.
                if (!reply)
                {
                    outer.Children.Add(allowComments);
                }
                // Captions start from the current values and are updated by their text boxes.
                // ToDictionary throws if two attachments share an id.
                var captions = (post.Attachments ?? []).ToDictionary(image => image.Id, image => image.Caption);
                foreach (var image in post.Attachments ?? [])
                {
                    outer.Children.Add(AdminText("Picture Caption", false));
                    var caption = new TextBox
                    {
                        Text = image.Caption,
                        MaxLength = 2000,
                        MinHeight = 44,
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap
                    };
                    caption.TextChanged += (_, _) => captions[image.Id] = caption.Text;
                    outer.Children.Add(caption);
                }
                var cancel = RoomButton("Cancel");
                var save = RoomButton("Save");
                outer.Children.Add(ValbenixDialog.Actions(save, cancel));
                // Cancel drops the draft and re-renders, which rebuilds this card in display mode.
                cancel.Click += (_, _) => {
                    state.Edits.Remove(post.Id);
                    RenderPersonalPosts(state);
                };
                // Save sends the version recorded when editing started, along with the text and
                // captions. The draft is removed and the list refreshed only if the view is still
                // current; on failure the editor stays open with its text.
                save.Click += async (_, _) => {
                    save.IsEnabled = false;
                    try
                    {
                        await state.Profile.Client.Post<PersonalPost>($"api/posts/{post.Id}/edit",
                            new PersonalPostEdit(draft.Version, input.Text, reply ? null : allowComments.IsChecked == true, captions),
                            state.Profile.Cancellation.Token);
                        if (PersonalCurrent(state))
                        {
                            state.Edits.Remove(post.Id);
                            await RefreshPersonalPostsAfterChange(state);
                        }
                    }
                    catch (Exception ex) { if (PersonalCurrent(state)) { state.Status.Text = Friendly(ex); } }
                    finally { save.IsEnabled = true; }
                };
            }
            else
            {
                outer.Children.Add(PostAuthorText(post.Text ?? "", post.AuthorBanned));
            }
        }
        // Images are skipped for deleted or held posts and while the post is being edited, since
        // the editor shows caption boxes instead.
        if (!post.Deleted && !post.Held && !state.Edits.ContainsKey(post.Id))
        {
            AddPersonalPostImages(state, post, outer, false);
        }
        if (post.ProfilePhotoRevision is not null && !post.Deleted &&
            !post.Blocked && !post.Held)
        {
            AddProfilePhotoPostImage(state, post, outer);
        }
        if (!post.Deleted)
        {
            // Pinning is offered only on a top-level post the viewer wrote on their own profile,
            // in the normal view.
            if (!reply && state.LoadOverride is null && post.AuthorId == state.Profile.Viewer &&
                post.ProfileOwnerId == state.Profile.Viewer)
            {
                var pinned = state.PinnedPost?.Id == post.Id;
                var pin = SmallPostAction(pinned ? "Unpin" : "Pin Post", actions);
                pin.ToolTip = pinned
                    ? "Return this post to chronological order."
                    : "Keep this post first on your profile. Replaces your previous pinned post.";
                pin.Click += async (_, _) => {
                    pin.IsEnabled = false;
                    try
                    {
                        // The request sends the opposite of the current pinned state, so the same
                        // button pins or unpins.
                        await state.Profile.Client.Put<ProfilePostPinChange>(
                            $"api/posts/{post.Id}/pin", new ProfilePostPinChange(!pinned),
                            state.Profile.Cancellation.Token);
                        if (PersonalCurrent(state)) { await RefreshPersonalPostsAfterChange(state); }
                    }
                    catch (Exception ex)
                    {
                        if (PersonalCurrent(state))
                        {
                            state.Status.Text = Friendly(ex);
                        }
                    }
                    finally { pin.IsEnabled = true; }
                };
            }
            if (post.CanEdit)
            {
                SmallPostAction("Edit", actions).Click += (_, _) => {
                    // Starting an edit seeds the draft with the current revision and text, then
                    // re-renders so the editor replaces the text.
                    state.Edits[post.Id] = (post.Revision, post.Text ?? "");
                    RenderPersonalPosts(state);
                };
            }
            if (post.CanDelete)
            {
                var delete = SmallPostAction("Delete", actions);
                delete.Click += (_, _) => ConfirmPersonalPostDelete(state, post, outer, delete);
            }
            SmallPostAction("Report", actions).Click += async (_, _) => await ReportPersonalPost(state, post);
            // The comment button is hidden on blocked or held posts, and on replies it appears
            // only when the viewer can comment.
            if (!post.Blocked && !post.Held && (!reply || post.CanComment))
            {
                SmallPostAction(reply ? "Reply" : post.CanComment ? "Comment" : "View Comments", body).Click += async (_, _) => {
                    // A thread is keyed by its root post, so Reply on a nested reply opens the
                    // root's thread and targets the reply. For example, Reply on reply X under
                    // root R sets ReplyTargets[R] = X. An empty root id does nothing.
                    var key = reply ? post.RootPostId : post.Id;
                    if (key == Guid.Empty) { return; }
                    state.Threads.TryAdd(key, new());
                    state.ReplyTargets[key] = post.Id;
                    // A picture comment narrows the thread to comments on that attachment; any
                    // other reply clears that filter.
                    if (post.CommentAttachmentId is Guid commentImage) { state.ReplyImageTargets[key] = commentImage; }
                    else { state.ReplyImageTargets.Remove(key); }
                    // The thread is loaded before rendering, so the card is rebuilt with the new
                    // replies and composer.
                    await LoadPersonalPosts(state, false);
                    RenderPersonalPosts(state);
                };
            }
            // Mute options are offered only on posts written by someone else.
            if (post.AuthorId != state.Profile.Viewer)
            {
                AddPostMuteMenu(state, post, actions);
            }
            if (!reply && post.ProfilePhotoRevision is not null && post.AuthorId == state.Profile.Viewer)
            {
                SmallPostAction("Photo Privacy", actions).Click += (_, _) =>
                    OpenUserProfile(post.ProfileOwnerId, edit: true);
            }
            // Audience changes are offered only on the viewer's own top-level text posts that
            // carry an audience, and are skipped for profile photo updates.
            if (!reply && post.ProfilePhotoRevision is null &&
                post.AuthorId == state.Profile.Viewer && post.Audience is not null)
            {
                var audience = SmallPostAction("Change Audience", actions);
                audience.Click += async (_, _) => {
                    var choice = await ChoosePostAudience(state.Profile, post.Audience);
                    // Nothing is sent if the picker is dismissed or the view changed while it was
                    // open.
                    if (choice is null || !PersonalCurrent(state)) { return; }
                    audience.IsEnabled = false;
                    try
                    {
                        await state.Profile.Client.Post<PersonalPost>(
                            $"api/posts/{post.Id}/audience",
                            new PersonalPostAudienceChange(post.Revision, choice),
                            state.Profile.Cancellation.Token);
                        await RefreshPersonalPostsAfterChange(state);
                    }
                    catch (Exception ex)
                    {
                        if (PersonalCurrent(state))
                        {
                            state.Status.Text = Friendly(ex);
                        }
                    }
                    finally { audience.IsEnabled = true; }
                };
                // The current audience is described in text beneath the actions.
                outer.Children.Add(AdminText(AudienceDescription(post.Audience), false));
            }
        }
        outer.Children.Add(body);
        // The reply section appears only for a visible top-level post whose thread has been opened
        // through the comment button.
        if (!reply && !post.Deleted && !post.Blocked && !post.Held &&
            state.Threads.TryGetValue(post.Id, out var thread))
        {
            Guid? selectedCommentImage = state.ReplyImageTargets.TryGetValue(post.Id, out var selectedImage)
                ? selectedImage : null;
            var replies = new StackPanel { Margin = new Thickness(18, 6, 0, 0) };
            // While a picture filter is active, All Comments clears it and points the composer
            // back at the post itself.
            if (selectedCommentImage is not null)
            {
                var allComments = RoomButton("All Comments");
                replies.Children.Add(allComments);
                allComments.Click += (_, _) =>
                {
                    state.ReplyImageTargets.Remove(post.Id);
                    state.ReplyTargets[post.Id] = post.Id;
                    RenderPersonalPosts(state);
                };
            }
            // With no picture selected, every loaded reply is shown; otherwise only replies tied
            // to that attachment are.
            var filtered = thread.Items.Where(item => selectedCommentImage is null ||
                item.CommentAttachmentId == selectedCommentImage);
            foreach (var item in filtered)
            {
                var nested = PersonalPostCard(state, item, true);
                // Replies not aimed at the root post are indented one step, whatever their depth.
                if (item.ReplyToId != post.Id) { nested.Margin = new Thickness(16, 0, 0, 0); }
                replies.Children.Add(nested);
            }
            outer.Children.Add(replies);
            if (thread.HasMore)
            {
                var older = RoomButton("Older Replies");
                replies.Children.Add(older);
                // Older Replies raises the thread page count and reloads, so the next render
                // includes more history.
                older.Click += async (_, _) => { thread.Pages++; await LoadPersonalPosts(state, false); };
            }
            if (!post.Blocked && !post.Held && post.CanComment)
            {
                Guid? commentImage = state.ReplyImageTargets.TryGetValue(post.Id, out var imageTarget)
                    ? imageTarget : null;
                if (commentImage is not null)
                {
                    // The picture number is the 1-based attachment index. If the id is not among
                    // the attachments, FindIndex gives -1 and the label shows 0.
                    replies.Children.Add(AdminText(
                        $"Commenting On Picture {(post.Attachments ?? []).FindIndex(image => image.Id == commentImage) + 1}", false));
                }
                // The reply target defaults to the post. A target id not found in the loaded
                // thread also falls back to the post, and targetId is reset to match.
                var targetId = state.ReplyTargets.GetValueOrDefault(post.Id, post.Id);
                var target = thread.Items.FirstOrDefault(item => item.Id == targetId) ?? post;
                targetId = target.Id;
                replies.Children.Add(AdminText($"{(targetId == post.Id ? "Comment On " : "Reply To ")
                    }{target.DisplayName}: {(target.Deleted ? "Deleted post" : target.Held || target.Blocked ? "Hidden post" :
                        target.Text?.Length > 100 ? target.Text[..100] + "…" : target.Text ?? "")}", false));
                // The composer text is restored from ReplyDrafts and saved back on each change, so
                // it survives re-renders.
                var input = new TextBox
                {
                    Text = state.ReplyDrafts.GetValueOrDefault(post.Id) ?? "",
                    MaxLength = IdentityLimits.PostBodyMaximum,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 60
                };
                MessageMarkup.EnableComposer(input);
                input.TextChanged += (_, _) => state.ReplyDrafts[post.Id] = input.Text;
                replies.Children.Add(input);
                MountReplyPostImages(state, post.Id, input, replies);
                var clear = RoomButton("Clear");
                var send = RoomButton(targetId == post.Id ? "Comment" : "Reply");
                replies.Children.Add(PostComposeActions(
                    send, clear, state.ReplyImageDrafts.GetValueOrDefault(post.Id)));
                clear.Click += (_, _) => input.Clear();
                send.Click += async (_, _) => {
                    var imageDraft = state.ReplyImageDrafts.GetValueOrDefault(post.Id);
                    // A send with blank text and no images does nothing.
                    if (string.IsNullOrWhiteSpace(input.Text) && (imageDraft?.Drafts.Count ?? 0) == 0) return;
                    List<Guid> imageIds;
                    // PostImageIds can throw on invalid images; its message goes to the status
                    // line and nothing is sent.
                    try { imageIds = PostImageIds(imageDraft); }
                    catch (Exception validation) { state.Status.Text = Friendly(validation); return; }
                    var sentText = input.Text;
                    // The fingerprint covers text, image ids, the picture being commented on and
                    // the captions. While it matches the last attempt for this target, the same
                    // request id is sent again. Any change to the content gets a fresh id.
                    var fingerprint = JsonSerializer.Serialize(new
                    {
                        text = sentText,
                        imageIds,
                        attachmentId = commentImage,
                        imageCaptions = PostImageCaptions(imageDraft)
                    });
                    var attempt = state.ReplyAttempts.GetValueOrDefault(targetId);
                    if (attempt.Payload != fingerprint)
                    {
                        attempt = (fingerprint, Guid.NewGuid());
                        state.ReplyAttempts[targetId] = attempt;
                    }
                    send.IsEnabled = false;
                    SetPostImageSending(imageDraft, true);
                    try
                    {
                        // The request id, text, target id, image ids, captions and the selected
                        // picture go into the create request.
                        await state.Profile.Client.Post<PersonalPost>("api/posts", new PersonalPostCreate(
                            attempt.Item2, sentText, null, targetId, null, imageIds, true,
                            PostImageCaptions(imageDraft), commentImage), state.Profile.Cancellation.Token);
                        if (PersonalCurrent(state))
                        {
                            // The draft and attempt are cleared only if the text was not edited
                            // while the request was running, so newer typing is kept.
                            if (input.Text == sentText)
                            {
                                state.ReplyDrafts.Remove(post.Id);
                                state.ReplyAttempts.Remove(targetId);
                                input.Clear();
                            }
                            // Images are committed after a current success even if the text was
                            // kept.
                            CommitPostImages(imageDraft);
                            await RefreshPersonalPostsAfterChange(state);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (PersonalCurrent(state))
                        {
                            // On failure the typed text and images stay in the composer, as the
                            // status message says.
                            state.Status.Text = $"{Friendly(ex)} Your reply is still here.";
                        }
                    }
                    finally
                    {
                        // Sending mode and the button are restored whether the request succeeded
                        // or failed.
                        SetPostImageSending(imageDraft, false);
                        send.IsEnabled = true;
                    }
                };
            }
        }
        // Reactions are offered only on posts whose content is visible.
        if (!post.Deleted && !post.Held && !post.Blocked)
        {
            AddPersonalPostReactions(state, post, outer);
        }
        var card = AdminCard(outer);
        if (reply)
        {
            // A reply card is returned with its id in Tag; a top-level card goes into the content
            // panel, which takes the tag instead.
            card.Tag = post.Id;
            return card;
        }
        content.Children.Add(card);
        content.Tag = post.Id;
        return content;
    }
}
