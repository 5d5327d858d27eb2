/*
 * Manages pictures on post drafts and on displayed personal posts. For a draft, pasted bitmaps or
 * chosen files are staged in the local attachment store, uploaded, given a server preview and
 * shown as caption cards. The Busy flag lets only one staging, upload, retry or send run at a
 * time, and PostDraftCurrent is rechecked after each await. PostImageIds blocks a send until every
 * picture has uploaded, and CommitPostImages or DiscardPostImages then clears the draft. For
 * display, thumbnails load through the postImageSlots semaphore, and ImageEpoch cancels stale
 * loads. Full-screen overlays pause state.Timer, and a five-second watcher closes them once the
 * server no longer allows the pictures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Re-encodes the clipboard bitmap as PNG bytes, stages them under a fixed file name, then
    /// uploads through PreparePostImage.
    /// </summary>
    private async Task PastePostImage(PostImageComposer draft, BitmapSource bitmap, TextBlock status)
    {
        // The paste is ignored while other work holds Busy, when the draft is stale, when four
        // pictures are already attached, or when there is no account, because a null account makes
        // the comparison false.
        if (draft.Busy || !PostDraftCurrent(draft) || account?.CanExchangeImages != true || draft.Drafts.Count >= 4) return;
        draft.Busy = true;
        // Starts empty so the ZeroMemory in finally works even if encoding throws before any bytes
        // exist.
        byte[] bytes = [];
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            bytes = stream.ToArray();
            var staged = await draft.Store.Attachments.StageBytes(bytes, "Pasted Image.png");
            // The draft may have closed, or the profile or store may have changed, while staging
            // was awaited. The staged copy is then removed so it does not stay in the store.
            if (!PostDraftCurrent(draft)) { draft.Store.Attachments.RemoveDraft(staged.Id); return; }
            draft.Drafts.Add(staged);
            await PreparePostImage(draft, staged, status);
        }
        catch (Exception exception) { if (PostDraftCurrent(draft)) status.Text = Friendly(exception); }
        finally { CryptographicOperations.ZeroMemory(bytes); draft.Busy = false; }
    }
    /// <summary>
    /// Builds a composer tied to the current local store and wires three inputs: the browse button,
    /// the window Closed event and bitmap pastes into the text box.
    /// </summary>
    private PostImageComposer CreatePostImageComposer(ProfileView view, TextBox input, Panel panel, TextBlock status)
    {
        // Keeps the store current at creation. PostDraftCurrent compares it by reference, so after
        // the store is replaced this draft counts as stale.
        var draft = new PostImageComposer { View = view, Store = local! };
        draft.Root.Children.Add(draft.Previews);
        panel.Children.Add(draft.Root);
        var browse = ChatButton("Add Pictures"); browse.ToolTip = "Add up to four pictures";
        draft.Browse = browse;
        var handler = new PostPictureBrowse { browse = browse, owner = this, draft = draft, status = status, view = view, input = input };
        browse.Click += handler.OnBrowseClick;
        // Runs the handler's discard method when the profile window closes.
        view.Window.Closed += handler.OnDiscard;
        DataObject.AddPastingHandler(input, (_, e) =>
        {
            // Only bitmap pastes are taken over. Any other paste reaches the TextBox as usual.
            if (!e.DataObject.GetDataPresent(DataFormats.Bitmap) || e.DataObject.GetData(DataFormats.Bitmap) is not BitmapSource bitmap) return;
            // Stops the default paste. The upload is started fire-and-forget, and PastePostImage
            // catches and reports its own errors.
            e.CancelCommand();
            _ = PastePostImage(draft, bitmap, status);
        });
        return draft;
    }
    /// <summary>
    /// Stages files one at a time, and each is fully prepared before the next. A Stage failure ends
    /// the loop and keeps earlier pictures. Upload failures are caught inside PreparePostImage, so
    /// the loop goes on after them.
    /// </summary>
    private async Task StagePostFiles(PostImageComposer draft, string[] files, TextBlock status)
    {
        if (draft.Busy || !PostDraftCurrent(draft)) return;
        draft.Busy = true;
        try
        {
            foreach (var file in files)
            {
                // Example: with three drafts and two chosen files, the first file is staged as the
                // fourth and the second stops the loop with this message.
                if (draft.Drafts.Count >= 4) { status.Text = "You can attach up to four pictures to a post."; break; }
                var staged = await draft.Store.Attachments.Stage(file);
                if (!PostDraftCurrent(draft)) { draft.Store.Attachments.RemoveDraft(staged.Id); return; }
                draft.Drafts.Add(staged);
                await PreparePostImage(draft, staged, status);
            }
        }
        catch (Exception exception) { if (PostDraftCurrent(draft)) status.Text = Friendly(exception); }
        finally { draft.Busy = false; }
    }
    /// <summary>
    /// Reads the staged bytes, uploads them under the draft id, marks the id as uploaded, then
    /// fetches and decodes the server preview. On failure the entry stays in Drafts, so the card
    /// shows Retry and PostImageIds refuses to send.
    /// </summary>
    private async Task PreparePostImage(PostImageComposer draft, AttachmentDraft entry, TextBlock status)
    {
        // Renders at once so the new card appears, without an image, while the upload runs.
        status.Text = "Preparing picture…"; RenderPostImageDrafts(draft, status);
        byte[] bytes = [], preview = [];
        try
        {
            bytes = await draft.Store.Attachments.ReadDraft(entry.Id);
            await draft.View.Client.UploadPostImage(entry.Id, bytes, draft.View.Cancellation.Token);
            // The entry may have left Drafts during the upload, for example through
            // CommitPostImages or DiscardPostImages. In that case it is not marked.
            if (!PostDraftCurrent(draft) || !draft.Drafts.Any(x => x.Id == entry.Id)) return;
            // Marked before the preview fetch, so a failed preview still leaves the picture
            // sendable, which matches the "remains in your draft" message.
            draft.Uploaded.Add(entry.Id);
            preview = await draft.View.Client.GetBytes($"api/post-images/{entry.Id}/preview", draft.View.Cancellation.Token);
            // The decode runs on the thread pool so the UI thread stays free.
            var bitmap = await Task.Run(() => ProfileBitmap(preview));
            if (!PostDraftCurrent(draft) || !draft.Drafts.Any(x => x.Id == entry.Id)) return;
            draft.Images[entry.Id] = bitmap;
            status.Text = ""; RenderPostImageDrafts(draft, status);
        }
        catch (Exception exception)
        {
            if (PostDraftCurrent(draft))
            {
                status.Text = Friendly(exception) + " The picture remains in your draft.";
                RenderPostImageDrafts(draft, status);
            }
        }
        finally { CryptographicOperations.ZeroMemory(bytes); CryptographicOperations.ZeroMemory(preview); }
    }
    /// <summary>
    /// Rebuilds every card from scratch on each call. Captions live in draft.Captions, so typed
    /// text survives a rebuild.
    /// </summary>
    private void RenderPostImageDrafts(PostImageComposer draft, TextBlock status)
    {
        draft.Previews.Children.Clear();
        foreach (var entry in draft.Drafts.ToArray())
        {
            var card = new StackPanel { Width = 120, Margin = new Thickness(3) };
            // The image source stays null, leaving a blank area, until the preview bitmap is
            // stored.
            card.Children.Add(new Image { Source = draft.Images.GetValueOrDefault(entry.Id), Height = 84, Stretch = Stretch.Uniform });
            card.Children.Add(new TextBlock { Text = entry.Name, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = entry.Name });
            var caption = new TextBox { Text = draft.Captions.GetValueOrDefault(entry.Id) ?? "", MaxLength = 2000, MinHeight = 44, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, ToolTip = "Caption For This Picture (Optional)" };
            // Each edit writes the caption under the entry's id, and PostImageCaptions later reads
            // it from there.
            caption.TextChanged += (_, _) => draft.Captions[entry.Id] = caption.Text;
            card.Children.Add(caption);
            var remove = ChatButton("Remove"); remove.Click += (_, _) =>
            {
                // Removal is refused while Busy, so it cannot run alongside staging, an upload or
                // a send.
                if (draft.Busy) return;
                // Clears the id from all four draft collections before the local and server
                // deletes.
                draft.Drafts.Remove(entry); draft.Uploaded.Remove(entry.Id); draft.Images.Remove(entry.Id); draft.Captions.Remove(entry.Id);
                // The server delete is fire-and-forget, and DiscardPostImage swallows its errors.
                draft.Store.Attachments.RemoveDraft(entry.Id); _ = DiscardPostImage(draft, entry.Id); RenderPostImageDrafts(draft, status);
            };
            card.Children.Add(remove);
            // Retry appears only for entries not yet marked as uploaded.
            if (!draft.Uploaded.Contains(entry.Id))
            {
                var retry = ChatButton("Retry Picture");
                retry.Click += async (_, _) =>
                {
                    // Sets Busy itself, because PreparePostImage does not guard or set it.
                    if (draft.Busy) return;
                    draft.Busy = true;
                    try { await PreparePostImage(draft, entry, status); } finally { draft.Busy = false; }
                };
                card.Children.Add(retry);
            }
            draft.Previews.Children.Add(card);
        }
    }
    /// <summary>
    /// A draft is current only while it is open, its profile view is current and the window still
    /// uses the same store instance.
    /// </summary>
    private bool PostDraftCurrent(PostImageComposer draft) => !draft.Closed && ProfileCurrent(draft.View) && ReferenceEquals(local, draft.Store);
    /// <summary>
    /// Copies the captions into a new dictionary so later edits do not change what is sent. A null
    /// draft gives an empty dictionary.
    /// </summary>
    private static Dictionary<Guid, string> PostImageCaptions(PostImageComposer? draft) => draft?.Captions.ToDictionary(pair => pair.Key, pair => pair.Value) ?? new();
    /// <summary>
    /// Returns the draft ids in attach order for sending. It throws while work is running or any
    /// picture is not uploaded, and a null draft gives an empty list.
    /// </summary>
    private static List<Guid> PostImageIds(PostImageComposer? draft)
    {
        if (draft == null) return [];
        if (draft.Busy || draft.Drafts.Any(entry => !draft.Uploaded.Contains(entry.Id))) throw new InvalidOperationException("Wait for your pictures to finish preparing, or remove the picture that could not upload.");
        return draft.Drafts.Select(entry => entry.Id).ToList();
    }
    /// <summary>
    /// Sending holds Busy, which blocks staging, removal and retry, and it disables the browse
    /// button until sending is cleared.
    /// </summary>
    private static void SetPostImageSending(PostImageComposer? draft, bool sending)
    {
        if (draft == null) return;
        draft.Busy = sending;
        if (draft.Browse != null) draft.Browse.IsEnabled = !sending;
    }
    /// <summary>
    /// Runs after a send. It removes the local staged copies and resets the draft, but unlike
    /// Remove and DiscardPostImages it sends no server delete.
    /// </summary>
    private void CommitPostImages(PostImageComposer? draft)
    {
        if (draft == null) return;
        foreach (var entry in draft.Drafts) draft.Store.Attachments.RemoveDraft(entry.Id);
        draft.Drafts.Clear(); draft.Uploaded.Clear(); draft.Images.Clear(); draft.Captions.Clear(); draft.Previews.Children.Clear();
    }
    private async Task DiscardPostImage(PostImageComposer draft, Guid id)
    {
        // Every error is swallowed, because callers start this fire-and-forget.
        try { await draft.View.Client.Delete($"api/post-images/{id}"); } catch { }
    }
    /// <summary>
    /// Closed makes this run only once and turns PostDraftCurrent false, so in-flight staging and
    /// upload stop at their next check. Uploaded and Captions are left as they are.
    /// </summary>
    private void DiscardPostImages(PostImageComposer draft) { if (!draft.Closed) { draft.Closed = true; foreach (var entry in draft.Drafts) { draft.Store.Attachments.RemoveDraft(entry.Id); _ = DiscardPostImage(draft, entry.Id); } draft.Drafts.Clear(); draft.Images.Clear(); draft.Previews.Children.Clear(); } }
    /// <summary>
    /// Adds nothing for deleted or blocked posts or posts without attachments. Held pictures get a
    /// cover and an explanation, and optionally a confirmed one-time reveal. Other posts get a
    /// strip of thumbnail buttons that stay disabled until their image loads.
    /// </summary>
    private void AddPersonalPostImages(PersonalPostView state, PersonalPost post, Panel panel, bool revealed = false)
    {
        if (post.Deleted || post.Blocked || (post.Attachments?.Count ?? 0) == 0) return;
        if (post.ImagesHeld)
        {
            // Covers and text differ in three cases: banned author, viewer-revealable, or held by
            // age or content rules.
            panel.Children.Add(post.AuthorBanned ? BannedImageCover() : HiddenContentIcon(post.CanRevealImages));
            panel.Children.Add(AdminText(post.AuthorBanned ? "Image from a banned user" : post.CanRevealImages ? "This post includes pictures you are not open to receiving." : "Pictures are unavailable under the current age or content rules.", false));
            if (post.CanRevealImages)
            {
                var show = ChatButton("Review Pictures"); panel.Children.Add(show);
                show.Click += (_, _) =>
                {
                    show.IsEnabled = false;
                    var prompt = new StackPanel();
                    prompt.Children.Add(AdminText("Show these pictures once? They may contain something you chose not to receive. Your settings will stay the same.", false));
                    var keepHidden = ChatButton("Keep Hidden"); var yes = ChatButton("Show Once"); prompt.Children.Add(ValbenixDialog.Actions(yes, keepHidden)); panel.Children.Add(prompt);
                    keepHidden.Click += (_, _) => { panel.Children.Remove(prompt); show.IsEnabled = true; };
                    // Disabled first so a double click cannot open two galleries. The prompt is
                    // removed once the gallery call returns.
                    yes.Click += async (_, _) => { yes.IsEnabled = false; await OpenPostImageGallery(state, post, true); panel.Children.Remove(prompt); show.IsEnabled = true; };
                };
            }
            return;
        }
        var strip = new WrapPanel(); panel.Children.Add(strip);
        foreach (var attachment in post.Attachments!)
        {
            var image = new Image { Width = 220, Height = 180, Stretch = Stretch.Uniform };
            var open = new Button { Content = image, Padding = new Thickness(3), Margin = new Thickness(3), ToolTip = "Open Picture", IsEnabled = false };
            var frame = new StackPanel { Width = 232 }; frame.Children.Add(open);
            if (!string.IsNullOrWhiteSpace(attachment.Caption)) frame.Children.Add(AdminText(attachment.Caption, false));
            // Per-picture comments are offered only on top-level posts the viewer may comment on.
            if (post.CanComment && !post.ReplyToId.HasValue)
            {
                var comment = ChatButton("Comment On Picture"); comment.Click += async (_, _) => await SelectImageDiscussion(state, post, attachment.Id); frame.Children.Add(comment);
            }
            strip.Children.Add(frame);
            // Registering the image and its id lets ClearPersonalPostImages null the source and
            // clear the cached copy later.
            state.PostImageControls.Add(image); state.PostImageIds.Add(attachment.Id);
            open.Click += async (_, _) => await OpenPostImageGallery(state, post, revealed, attachment.Id);
            // Not awaited. Errors are caught inside and shown as the button tooltip.
            LoadPostThumbnail(state, post, attachment, image, open, revealed);
        }
    }
    /// <summary>
    /// Checks local state first to avoid a request. It then fetches the post again, opening it with
    /// reveal when revealing, and repeats the local checks after the await. Finally it compares the
    /// server's answer with the original: a changed visibility, a hold, deletion or blocking all
    /// give false.
    /// </summary>
    private async Task<bool> PostImageStillCurrent(PersonalPostView state, PersonalPost post, bool reveal, int epoch)
    {
        if (!PersonalCurrent(state) || !(state.Profile.Window.IsActive || postGallerySaveOpen) || epoch != state.ImageEpoch) return false;
        var current = reveal ? await state.Profile.Client.Post<PersonalPost>($"api/posts/{post.Id}/open", new PersonalPostOpen(post.Revision, true), state.Profile.Cancellation.Token) : await state.Profile.Client.Get<PersonalPost>($"api/posts/{post.Id}", state.Profile.Cancellation.Token);
        // Without reveal, the check also fails if the server now holds the images.
        return PersonalCurrent(state) && (state.Profile.Window.IsActive || postGallerySaveOpen) && epoch == state.ImageEpoch && !current.Deleted && !current.Blocked && !current.Held && current.CanRevealImages && current.ImageVisibility == post.ImageVisibility && (reveal || !current.ImagesHeld);
    }
    private async Task LoadPostThumbnail(PersonalPostView state, PersonalPost post, PersonalPostAttachment attachment, Image image, Button button, bool reveal)
    {
        // The epoch is captured before the semaphore wait, so a clear that happens while queued
        // skips the request.
        var epoch = state.ImageEpoch; byte[] bytes = [];
        // Caps how many picture loads run at once. The slot is released in finally.
        await postImageSlots.WaitAsync();
        try
        {
            if (!PersonalCurrent(state) || epoch != state.ImageEpoch) return;
            bytes = await state.Profile.Client.PostBytes($"api/posts/{post.Id}/images/{attachment.Id}/open", new PersonalPostImageOpen(post.Revision, post.ImageVisibility, reveal, true), state.Profile.Cancellation.Token);
            var bitmap = await Task.Run(() => ProfileBitmap(bytes));
            // The bitmap is not shown, and the bytes are not cached, unless the server still
            // allows the pictures.
            if (!await PostImageStillCurrent(state, post, reveal, epoch)) return;
            var local = this.local;
            // Writes the bytes to the local attachment cache, keyed by attachment id and post
            // revision.
            if (local != null) await local.Attachments.Cache(attachment.Id, post.Revision, 0, true, bytes);
            // Checked again because the cache write is awaited.
            if (PersonalCurrent(state) && epoch == state.ImageEpoch) { image.Source = bitmap; button.IsEnabled = true; }
        }
        catch { if (epoch == state.ImageEpoch) button.ToolTip = "Picture unavailable. The post will refresh automatically."; }
        finally { CryptographicOperations.ZeroMemory(bytes); postImageSlots.Release(); }
    }
    /// <summary>
    /// Closes any open overlay, builds a full-screen gallery, pauses the post refresh timer and
    /// starts a five-second watcher. When revealing, it opens the post on the server first, then
    /// adds navigation and shows the pictures.
    /// </summary>
    private async Task OpenPostImageGallery(PersonalPostView state, PersonalPost post, bool reveal, Guid? selected = null)
    {
        if (!PersonalCurrent(state) || state.Profile.Window.Content is not Grid window) return;
        var epoch = state.ImageEpoch;
        // The epoch is captured before closing the old overlay, so the gallery is tied to the
        // current image generation.
        ClosePostImageGallery(state);
        var overlay = new Grid { Background = ThemePalette.Brush("Background") };
        var gallery = new PostImageGallery { owner = this, state = state, post = post, reveal = reveal, epoch = epoch, selected = selected, overlay = overlay };
        FullScreenImageOverlay(state.Profile.Window, overlay, gallery.Close);
        var layout = ImageDiscussionLayout(overlay, true);
        var images = new StackPanel();
        gallery.layout = layout; gallery.images = images;
        var imageScroll = new ScrollViewer { Content = images, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        layout.Image.Children.Add(imageScroll);
        var close = ChatButton("Close Pictures");
        close.HorizontalAlignment = HorizontalAlignment.Left; close.VerticalAlignment = VerticalAlignment.Top; overlay.Children.Add(close);
        UsageSurface.TrackOverlay(overlay, "image-viewer");
        // The refresh timer is paused while the overlay is open. ClosePostImageGallery restarts
        // it.
        state.Timer.Stop(); state.PostImageOverlay = overlay; state.PostImageHost = window; window.Children.Add(overlay);
        close.Click += gallery.OnCloseClick;
        var watcher = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        state.PostImageTimer = watcher;
        watcher.Tick += gallery.OnCurrentCheck;
        watcher.Start();
        if (reveal)
        {
            // Uses the opened response from here on, replacing both the gallery's post and the
            // local variable.
            try { gallery.post = post = await state.Profile.Client.Post<PersonalPost>($"api/posts/{post.Id}/open", new PersonalPostOpen(post.Revision, true), state.Profile.Cancellation.Token); }
            catch (Exception exception) { state.Status.Text = Friendly(exception); ClosePostImageGallery(state); return; }
        }
        // Another overlay may have replaced this one, or it may have been closed, during the
        // reveal request.
        if (state.PostImageOverlay != overlay) return;
        var entries = post.Attachments ?? []; if (entries.Count == 0) { ClosePostImageGallery(state); return; }
        // FindIndex gives -1 when nothing matches, so Math.Max starts at the first picture.
        // Example: a missing selection gives -1, then 0.
        gallery.entries = entries; gallery.index = Math.Max(0, entries.FindIndex(gallery.IsSelected));
        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        var previous = ChatButton("<"); previous.ToolTip = "Previous Picture"; var next = ChatButton(">"); next.ToolTip = "Next Picture"; var count = AdminText("");
        controls.Children.Add(previous); controls.Children.Add(count); controls.Children.Add(next);
        overlay.Children.Add(controls);
        gallery.previous = previous; gallery.next = next; gallery.count = count;
        previous.Click += gallery.OnPreviousClick;
        next.Click += gallery.OnNextClick;
        await gallery.ShowAsync();
    }
    /// <summary>
    /// Can be called repeatedly. It stops the watcher, tears down the discussion and removes the
    /// overlay. The refresh timer restarts only if an overlay was removed and the view is not
    /// gallery-only, the profile is open and the window is active.
    /// </summary>
    private static void ClosePostImageGallery(PersonalPostView state)
    {
        state.PostImageTimer?.Stop(); state.PostImageTimer = null;
        state.CloseImageDiscussion?.Invoke();
        state.CloseImageDiscussion = null;
        var removed = state.PostImageOverlay != null;
        if (state.PostImageOverlay is { } overlay) { ClearImageViewerPictures(overlay); state.PostImageHost?.Children.Remove(overlay); }
        state.PostImageOverlay = null; state.PostImageHost = null;
        if (removed && !state.GalleryOnly && !state.Profile.Closed && state.Profile.Window.IsActive) state.Timer.Start();
    }
    private void ClearPersonalPostImages(PersonalPostView state)
    {
        // Incrementing the epoch makes every in-flight thumbnail load and watcher check stale,
        // since each compares its captured epoch.
        state.ImageEpoch++; ClosePostImageGallery(state);
        foreach (var image in state.PostImageControls) image.Source = null;
        state.PostImageControls.Clear();
        var local = this.local;
        // Profile-photo thumbnails add their controls but no ids, so only post attachments have
        // caches cleared here.
        if (local != null) foreach (var id in state.PostImageIds) local.Attachments.ClearMessageCaches(id);
        state.PostImageIds.Clear();
    }
    /// <summary>
    /// Turns the post's thread into a reply to this picture. A post without a root is its own root,
    /// and the thread view is created on first use.
    /// </summary>
    private async Task SelectImageDiscussion(PersonalPostView state, PersonalPost post, Guid image)
    {
        ClosePostImageGallery(state);
        var root = post.RootPostId == Guid.Empty ? post.Id : post.RootPostId;
        if (!state.Threads.ContainsKey(root)) state.Threads[root] = new PersonalThreadView();
        state.ReplyTargets[root] = post.Id; state.ReplyImageTargets[root] = image;
        await LoadPersonalPosts(state, false);
        if (PersonalCurrent(state)) RenderPersonalPosts(state, true);
    }
    /// <summary>
    /// Shows a disabled button holding the profile picture and loads it in the background through
    /// the same semaphore and epoch checks as post thumbnails. Any failure sets the "unavailable"
    /// note.
    /// </summary>
    private void AddProfilePhotoPostImage(PersonalPostView state, PersonalPost post, Panel panel)
    {
        var picture = new Image { Height = 240, MaxWidth = 360, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        var open = ChatButton("Open Profile Picture"); open.Content = picture; open.IsEnabled = false; open.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(open);
        state.PostImageControls.Add(picture);
        var note = AdminText("Loading profile picture…", false); panel.Children.Add(note);
        var epoch = state.ImageEpoch;
        open.Click += async (_, _) => await OpenProfilePostPhoto(state, post, false);
        _ = LoadThumbnail();
        async Task LoadThumbnail()
        {
            await postImageSlots.WaitAsync();
            try
            {
                if (!PersonalCurrent(state) || epoch != state.ImageEpoch) return;
                var bytes = await state.Profile.Client.PostBytes($"api/posts/{post.Id}/profile-photo/open", new ProfilePhotoOpen(post.ProfilePhotoRevision!.Value, false, true), state.Profile.Cancellation.Token);
                // The inner try zeroes the bytes even when decoding fails, since they are declared
                // inside the outer try.
                try
                {
                    var bitmap = await Task.Run(() => ProfileBitmap(bytes));
                    if (!PersonalCurrent(state) || epoch != state.ImageEpoch) return;
                    picture.Source = bitmap; open.IsEnabled = true; note.Text = "";
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch { if (epoch == state.ImageEpoch) note.Text = "Profile picture unavailable."; }
            finally { postImageSlots.Release(); }
        }
    }
    /// <summary>
    /// Single-picture form of the gallery for profile-photo posts. It uses its own watcher and
    /// mounts the discussion after the picture loads.
    /// </summary>
    private async Task OpenProfilePostPhoto(PersonalPostView state, PersonalPost post, bool reveal)
    {
        if (!PersonalCurrent(state) || state.Profile.Window.Content is not Grid window || post.ProfilePhotoRevision is not { } revision) return;
        ClosePostImageGallery(state);
        var epoch = state.ImageEpoch;
        var overlay = new Grid { Background = ThemePalette.Brush("Background") };
        FullScreenImageOverlay(state.Profile.Window, overlay, () => ClosePostImageGallery(state));
        var layout = ImageDiscussionLayout(overlay, true);
        var pictures = new StackPanel();
        var scroll = new ScrollViewer { Content = pictures };
        layout.Image.Children.Add(scroll);
        var close = ChatButton("Close Picture");
        close.HorizontalAlignment = HorizontalAlignment.Left; close.VerticalAlignment = VerticalAlignment.Top; overlay.Children.Add(close);
        close.Click += (_, _) => ClosePostImageGallery(state);
        state.Timer.Stop(); state.PostImageOverlay = overlay; state.PostImageHost = window; window.Children.Add(overlay);
        UsageSurface.TrackOverlay(overlay, "image-viewer");
        // The tick handler is async, so this flag stops a new tick from starting another server
        // check while one is still awaited.
        var checking = false;
        var watcher = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        state.PostImageTimer = watcher;
        watcher.Tick += async (_, _) =>
        {
            // Ticks after this overlay was replaced or closed do nothing.
            if (checking || state.PostImageOverlay != overlay || !PersonalCurrent(state)) return;
            checking = true;
            // A failed check closes the overlay just as a false result does.
            try { if (!await PostImageStillCurrent(state, post, reveal, epoch)) ClosePostImageGallery(state); }
            catch { ClosePostImageGallery(state); }
            finally { checking = false; }
        };
        watcher.Start();
        byte[] bytes = [];
        try
        {
            pictures.Children.Add(AdminText("Loading picture…", false));
            bytes = await state.Profile.Client.PostBytes($"api/posts/{post.Id}/profile-photo/open", new ProfilePhotoOpen(revision, reveal), state.Profile.Cancellation.Token);
            var bitmap = await Task.Run(() => ProfileBitmap(bytes));
            // Closes instead of showing if the state or server permissions changed during the
            // load.
            if (!await PostImageStillCurrent(state, post, reveal, epoch)) { ClosePostImageGallery(state); return; }
            pictures.Children.Clear();
            // Example: a 700-pixel window gives a MaxHeight of 500, while a 300-pixel window gives
            // 100, which is raised to 180.
            pictures.Children.Add(new Image { Source = bitmap, MaxHeight = Math.Max(180, state.Profile.Window.ActualHeight - 200), Stretch = Stretch.Uniform });
            if (!string.IsNullOrWhiteSpace(post.Text)) pictures.Children.Add(AdminText(post.Text, false));
            // The predicate reports whether this overlay is still open. The returned closer is
            // stored so ClosePostImageGallery can tear the discussion down.
            state.CloseImageDiscussion = MountImageDiscussion(state, post, post.Id, layout.Discussion, () => state.PostImageOverlay == overlay, reveal);
        }
        catch (Exception exception)
        {
            // The error is shown only if the view is still current, and the overlay is closed
            // either way.
            if (PersonalCurrent(state)) state.Status.Text = Friendly(exception);
            ClosePostImageGallery(state);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
