/*
 * Stages pictures into the chat composer's image tray and sends them. Pictures come from dropped
 * files, pasted files or pasted clipboard bitmaps, and are kept as per-friend attachment batches
 * in the local store; each shows as a preview card with a Remove button, and on send the text and
 * staged images become queued history entries. Asynchronous steps capture the store, account,
 * selected friend and a per-chat staging generation before they await, then re-check them
 * afterwards, so work that finishes after a chat or account switch or a discarded batch is
 * dropped. Decoded previews are shared through composerImagePreviews, keyed by draft id. The file
 * also builds the image download-permission panel and starts background attachment prefetches.
 */
using Microsoft.Win32;
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    private void InitializeImageComposer()
    {
        // When the signed-in user differs from the one the caches belong to (including sign-out,
        // where the id is null), previews, in-flight markers and failure marks are cleared so one
        // account's decoded images never appear for another.
        if (imageComposerOwner != account?.UserId)
        {
            imageComposerOwner = account?.UserId;
            composerImagePreviews.Clear();
            composerPreviewLoads.Clear();
            composerPreviewUnavailable.Clear();
        }
        // The tray is built only once; later calls only run the owner check above. If PokeMessage
        // is not inside a Panel, nothing is built and composerImageTray stays null, which
        // RefreshImagePreviews treats as having no tray.
        if (composerImageTray is not null) return;
        if (PokeMessage.Parent is not Panel container) return;
        composerImageTray = new WrapPanel { Margin = new Thickness(0, 5, 0, 5) };
        var tray = new ScrollViewer
        {
            Content = composerImageTray,
            MaxHeight = 175,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Both inserts look up PokeMessage's current index, so the final order is tray, then
        // privacy help, then the message box.
        container.Children.Insert(container.Children.IndexOf(PokeMessage), tray);
        container.Children.Insert(container.Children.IndexOf(PokeMessage), ImageUploadPrivacyHelp());
        // Preview (tunnelling) events reach the container before the text box can handle a drop
        // itself.
        container.AllowDrop = true;
        container.PreviewDragOver += ImageComposer_DragOver;
        container.PreviewDrop += ImageComposer_Drop;
        DataObject.AddPastingHandler(PokeMessage, ImageComposer_Paste);
    }

    /// <summary>
    /// Rebuilds every card from scratch on each call, reading the stored batch for the selected
    /// friend, so the tray always mirrors the store rather than earlier UI state.
    /// </summary>
    private void RefreshImagePreviews()
    {
        InitializeImageComposer();
        if (composerImageTray is null) return;
        composerImageTray.Children.Clear();
        var store = local;
        var owner = account;
        if (store is null || owner is null || FriendsList.SelectedItem is not Friend friend) return;
        // One removal scope is shared by all cards and captures the store, account and friend as
        // they were when the cards were built.
        var removal = new AttachmentRemovalScope { window = this, store = store, owner = owner, friend = friend };
        foreach (var draft in store.Data.AttachmentBatches.GetValueOrDefault(friend.UserId) ?? [])
        {
            var card = new StackPanel { Width = 125, Margin = new Thickness(3) };
            var image = new Image
            {
                Height = 90,
                Stretch = Stretch.Uniform,
                Source = composerImagePreviews.GetValueOrDefault(draft.Id)
            };
            card.Children.Add(image);
            card.Children.Add(new TextBlock { Text = draft.Name, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = draft.Name });
            // Inserted at index 1, between the image and the file name.
            if (composerPreviewUnavailable.Contains(draft.Id))
                card.Children.Insert(1, new TextBlock { Text = "Preview unavailable on this PC. The image will be checked when sent.", TextWrapping = TextWrapping.Wrap });
            var remove = new Button { Content = "Remove", Padding = new Thickness(5, 2, 5, 2) };
            remove.Click += new AttachmentRemoval { draft = draft, scope = removal }.Remove;
            card.Children.Add(remove);
            composerImageTray.Children.Add(card);
            // composerPreviewLoads.Add is evaluated last and returns false for an id already
            // loading, so each draft gets at most one load in flight, and it is only marked when a
            // load really starts.
            if (image.Source is null && !composerPreviewUnavailable.Contains(draft.Id) && composerPreviewLoads.Add(draft.Id))
            {
                _ = LoadComposerPreview(draft, store, owner.UserId, friend.UserId);
            }
        }
    }

    /// <summary>
    /// Reads the staged bytes, decodes them, then stores the preview only if the same store,
    /// account and selected friend are current and the batch still holds the draft. A failed read
    /// or decode marks the draft unavailable, and that check does not require the friend to still
    /// be selected. The finally removes the in-flight marker, so a load whose result was discarded
    /// can be started again by a later refresh.
    /// </summary>
    private async Task LoadComposerPreview(AttachmentDraft draft, LocalStore store, Guid owner, Guid friend)
    {
        try
        {
            var bytes = await store.Attachments.ReadDraft(draft.Id);
            BitmapImage image;
            // The plaintext bytes are zeroed whether decoding succeeds or throws.
            try { image = await DecodeAttachment(bytes, true); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            if (store == local && account?.UserId == owner && FriendsList.SelectedItem is Friend selected &&
                selected.UserId == friend && BatchHoldsAttachment(store.Data.AttachmentBatches.GetValueOrDefault(friend) ?? [], draft))
            {
                composerImagePreviews[draft.Id] = image;
                RefreshAttachmentComposer();
            }
        }
        catch
        {
            if (store == local && account?.UserId == owner && BatchHoldsAttachment(store.Data.AttachmentBatches.GetValueOrDefault(friend) ?? [], draft))
            {
                composerPreviewUnavailable.Add(draft.Id);
                RefreshAttachmentComposer();
            }
        }
        finally
        {
            composerPreviewLoads.Remove(draft.Id);
        }
    }

    private void ImageComposer_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Copy is offered only to accounts allowed to exchange images; drags without files are
        // left unhandled for normal processing.
        e.Effects = account?.CanExchangeImages == true ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void ImageComposer_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Handled must be set before the await, because the drop event has already returned to WPF
        // once the handler awaits.
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            await AddImageFiles(paths);
        }
    }

    /// <summary>
    /// File pastes are routed to AddImageFiles. Bitmap pastes are size-checked, encoded to PNG off
    /// the UI thread, test-decoded and staged. Anything else falls through to a normal text paste.
    /// </summary>
    private async void ImageComposer_Paste(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(DataFormats.FileDrop))
        {
            var paths = e.DataObject.GetData(DataFormats.FileDrop) as string[];
            e.CancelCommand();
            if (paths is not null) await AddImageFiles(paths);
            return;
        }
        // Neither files nor a bitmap: the command is not cancelled, so ordinary text pastes as
        // usual.
        if (!e.DataObject.GetDataPresent(DataFormats.Bitmap)) return;
        e.CancelCommand();
        if (!CanComposeImages(out var friend)) return;
        var store = local;
        var owner = account!;
        // Captured before any await, so a batch discarded while this paste is being prepared
        // causes the result to be dropped.
        long generation = AttachmentStagingGeneration(owner.UserId, friend);
        try
        {
            if (e.DataObject.GetData(DataFormats.Bitmap) is not BitmapSource source) return;
            // For example, 5,000 × 4,000 = 20,000,000 pixels passes, while 5,000 × 4,001 =
            // 20,005,000 is rejected even though both sides are under 8,192.
            if (source.PixelWidth > 8192 ||
                source.PixelHeight > 8192 ||
                (long)source.PixelWidth * source.PixelHeight > 20_000_000L)
                throw new InvalidOperationException("Choose an image with at most 20 million pixels and 8,192 pixels on either side.");
            var snapshot = source.Clone(); // Freeze the WPF image on the UI thread.
            snapshot.Freeze();
            // The frozen snapshot can be read from the Task.Run worker thread, which an unfrozen
            // WPF bitmap would not allow.
            var bytes = await Task.Run(() =>
            {
                using var stream = new MemoryStream();
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(snapshot));
                encoder.Save(stream);
                return stream.ToArray();
            });
            // The encoded bytes are zeroed on every exit from this block, including the early
            // returns.
            try
            {
                if (!StillCurrent()) return;
                // The size limit can only be checked after encoding, because the PNG length is not
                // known before.
                if (bytes.Length > LocalAttachments.MaximumBytes)
                    throw new InvalidOperationException("Images must be no larger than 10 MB (10,000,000 bytes).");
                // Decoding the PNG here rejects output that would not decode, and the decoded
                // result becomes the preview directly, so no later load is needed.
                var image = await DecodeAttachment(bytes, true);
                if (!StillCurrent()) return;
                var draft = await store.Attachments.StageBytes(bytes, "Pasted Image.png");
                // If the chat changed while staging, the stored draft is removed so no batch-less
                // file is left behind.
                if (!StillCurrent())
                {
                    store.Attachments.RemoveDraft(draft.Id);
                    return;
                }
                // The friend's batch list is created on the first staged image.
                if (!store.Data.AttachmentBatches.TryGetValue(friend, out var drafts))
                    store.Data.AttachmentBatches[friend] = drafts = [];
                drafts.Add(draft);
                composerImagePreviews[draft.Id] = image;
                // The draft and its preview are recorded before the save; StillCurrent only
                // decides whether to refresh the tray and report.
                await store.SaveAsync();
                if (StillCurrent())
                {
                    RefreshAttachmentComposer();
                    Status("Image pasted. Review it below before sending.");
                }
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }

            // Current means the same store object, the same account, the same selected friend and
            // an unchanged staging generation.
            bool StillCurrent() => store == local && account?.UserId == owner.UserId &&
                FriendsList.SelectedItem is Friend selected && selected.UserId == friend &&
                AttachmentStagingIsCurrent(owner.UserId, friend, generation);
        }
        catch (Exception error)
        {
            // Errors, including the size rejections thrown above, are reported only if the same
            // store and account are still active.
            if (store == local && account?.UserId == owner.UserId)
                Status("Could not attach the pasted image. " + Friendly(error));
        }
    }

    // Bumped when the chat's staged pictures are discarded, so that pictures still being prepared are dropped.
    private long AttachmentStagingGeneration(Guid account, Guid friend) => attachmentStagingGenerations.GetValueOrDefault((account, friend));

    /// <summary>
    /// Requires both an active composer for this pair and a generation that has not been bumped
    /// since it was captured.
    /// </summary>
    private bool AttachmentStagingIsCurrent(Guid owner, Guid friend, long generation)
        => IsCurrentComposer(owner, friend) && AttachmentStagingGeneration(owner, friend) == generation;

    // The labels a message to this friend carries ("general" unless the user chose others); a label outside
    // the boundaries shared with this friend stops the send.
    private IEnumerable<string> CaptureSenderContentLabels(Guid friendId)
    {
        // Chosen labels are copied so later edits to the draft list do not affect the message.
        // Only a label listed in the agreement's Categories with a mode other than show or ask
        // throws; labels absent from Categories, or all labels when there is no current agreement
        // for this friend, pass.
        List<string> labels = local?.Data.ContentLabelDrafts.GetValueOrDefault(friendId) is { Count: > 0 } chosen ? [.. chosen] : ["general"];
        if (currentContentAgreement is { } agreement && agreement.FriendId == friendId)
            foreach (var label in labels)
                if (agreement.Shared.Categories.TryGetValue(label, out var mode) && mode is not ("show" or "ask"))
                    throw new InvalidOperationException($"Your shared boundaries with this friend do not include “{label}”. Change the message's labels to send it.");
        return labels;
    }

    private bool CanComposeImages(out Guid friend)
    {
        // Set to Guid.Empty on every failure path, so callers must check the return value before
        // using it.
        friend = Guid.Empty;
        if (account is null || api is null || local is null || FriendsList.SelectedItem is not Friend selected)
        {
            Status("Choose a friend before adding images.");
            return false;
        }
        if (!account.CanExchangeImages)
        {
            Status("Image sharing is available only to adult accounts after age setup.");
            return false;
        }
        friend = selected.UserId;
        return true;
    }

    /// <summary>
    /// Stages paths one at a time in order. If staging reports false or the generation changes, it
    /// stops silently, without a status. Per-file exceptions are collected. For example, with three
    /// files where the second fails, the status reads "2 images attached. Review before sending. "
    /// followed by that file's name and reason.
    /// </summary>
    private async Task AddImageFiles(IEnumerable<string> paths, Guid? expectedFriend = null, long? expectedGeneration = null)
    {
        if (!CanComposeImages(out var friend)) return;
        // A caller that pinned the conversation earlier gets a refusal instead of attaching to a
        // different chat.
        if (expectedFriend is { } requested && requested != friend)
        {
            Status("The conversation changed. Choose images again in the intended chat.");
            return;
        }
        var store = local!;
        var owner = account!;
        var errors = new List<string>();
        int added = 0;
        // A caller may pass a generation it captured earlier, so a discard that happened before
        // this call also cancels it.
        long generation = expectedGeneration ?? AttachmentStagingGeneration(owner.UserId, friend);
        foreach (var path in paths)
        {
            if (!AttachmentStagingIsCurrent(owner.UserId, friend, generation)) return;
            try
            {
                if (!await StageAttachmentAsync(path, friend, generation) ||
                    !AttachmentStagingIsCurrent(owner.UserId, friend, generation))
                {
                    return;
                }
                added++;
                // The folder is remembered only after a file was staged successfully.
                await RememberPictureFolder(store, path);
            }
            catch (Exception error) { errors.Add(Path.GetFileName(path) + ": " + Friendly(error)); }
            // The tray is refreshed after each file, including failed ones, so cards appear
            // progressively.
            if (AttachmentStagingIsCurrent(owner.UserId, friend, generation))
            {
                RefreshAttachmentComposer();
            }
        }
        if (AttachmentStagingIsCurrent(owner.UserId, friend, generation))
        {
            Status((added > 0 ? $"{added} image{(added == 1 ? "" : "s")} attached. Review before sending. " : "") + string.Join("\n", errors));
        }
    }

    /// <summary>
    /// Turns the composer into queued history entries: one per staged image, with the text on the
    /// first, or a single text-only entry when there are no images. The batch, text box and
    /// previews are cleared before the save, then the store is saved and the outbox pumped.
    /// </summary>
    private async Task SendComposerBatchAsync()
    {
        var owner = account;
        var store = local;
        if (owner is null || store is null || api is null) return;
        if (FriendsList.SelectedItem is not Friend friend)
        {
            Status("Choose a friend first.");
            return;
        }
        // Both the displayed conversation and the draft must belong to the selected friend;
        // otherwise the send is refused and the draft kept.
        if (displayedConversationFriendId != friend.UserId || draftFriend != friend.UserId)
        {
            Status("This chat is still switching. Your draft is safe; select the conversation again before sending.");
            return;
        }
        if (!CurrentFriendAllowsMessages())
        {
            RefreshConversationConsentGate();
            Status("Review your shared boundaries and chat permission before sending. Your draft stays saved.");
            return;
        }
        // A snapshot array, so removing the batch later does not alter the list being sent.
        var drafts = store.Data.AttachmentBatches.GetValueOrDefault(friend.UserId)?.ToArray() ??
            [];
        string text = PokeMessage.Text.Trim();
        if (text.Length == 0 && drafts.Length == 0) return;
        if (drafts.Length > 0 && !owner.CanExchangeImages)
        {
            Status("Image sharing is available only to adult accounts after age setup. Remove the images to send your text.");
            return;
        }
        List<string> contentCategories;
        try
        {
            contentCategories = CaptureSenderContentLabels(friend.UserId).ToList();
        }
        catch (Exception error)
        {
            Status(Friendly(error));
            return;
        }
        var selectedReply = CaptureComposerReply(friend.UserId);
        // For example, with text "hi" and three images, this creates three entries: "hi" with
        // image 1 and the reply, then two empty-text entries with images 2 and 3.
        int messageCount = Math.Max(1, drafts.Length);
        for (int index = 0; index < messageCount; index++)
        {
            var draft = drafts.Length > index ? drafts[index] : null;
            string messageText = index == 0 ? text : "";
            var entryReply = index == 0 ? selectedReply : null;
            // AddTicks(index) gives entries created in the same instant distinct, ordered
            // timestamps. Width and height come from the cached preview, or 0 when it was never
            // decoded.
            store.Data.History.Add(new HistoryEntry
            {
                Id = Guid.NewGuid(), From = owner.UserId, To = friend.UserId,
                Person = "To " + friend.DisplayName, Text = messageText, At = DateTime.UtcNow.AddTicks(index),
                Versions =
                [
                    new MessageVersion(1, DateTime.UtcNow, messageText)
                ],
                ServerHistory = true, PendingSend = true, SendAttempted = false,
                ContentCategories = contentCategories.ToList(), ReplyToId = entryReply?.MessageId, Reply = entryReply,
                LocalAttachmentId = draft?.Id, AttachmentName = draft?.Name ?? "",
                Attachment = draft is null ? null : new MessageAttachment(draft.Id,
                    composerImagePreviews.GetValueOrDefault(draft.Id)?.PixelWidth ?? 0, composerImagePreviews.GetValueOrDefault(draft.Id)?.PixelHeight ?? 0)
            });
        }
        // The composer is emptied before the save completes, so from here on the queued history
        // entries are the only copy of the draft.
        store.Data.AttachmentBatches.Remove(friend.UserId);
        PokeMessage.Clear();
        CompleteComposerReply(friend.UserId, selectedReply);
        foreach (var draft in drafts) composerImagePreviews.Remove(draft.Id);
        RefreshAttachmentComposer();
        RefreshHistory();
        Status(messageCount == 1 ? "Message queued…" : $"{messageCount} image messages queued…");
        try
        {
            await store.SaveAsync();
            // The outbox is pumped only if the same store and account are still active after the
            // save.
            if (ReferenceEquals(local, store) && account?.UserId == owner.UserId)
                await PumpOutbox();
        }
        catch (Exception error)
        {
            if (ReferenceEquals(local, store) && account?.UserId == owner.UserId)
                Status("Your messages remain queued. " + Friendly(error));
        }
    }

    /// <summary>
    /// Adds a bordered panel with a download-permission checkbox, a disabled Save button and a
    /// status line, and hands them to an ImageDownloadPanel wired to click, timer and load events.
    /// freshDownload is wrapped so a null result throws, and current also requires that the client
    /// is still the active api.
    /// </summary>
    private void ImageDownloadControls(Panel host, ApiClient client, string policyPath, Func<Task<byte[]?>> freshDownload, Func<bool> current, bool postGallery = false)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        host.Children.Add(new Border
        {
            Child = panel,
            Background = ThemePalette.Brush("Surface"),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(4, 5, 4, 8)
        });
        var status = new TextBlock { Text = "Checking download permission…", TextWrapping = TextWrapping.Wrap, Foreground = ThemePalette.Brush("Text") };
        var choice = new CheckBox
        {
            Content = "Allow Other People To Download This Image",
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 4),
            ToolTip = "Only you can allow downloads of your image. Turning this off stops future downloads; copies already saved cannot be recalled. Screenshot consent is separate."
        };
        var save = ChatButton("Save Image…");
        save.IsEnabled = false;
        panel.Children.Add(choice);
        panel.Children.Add(save);
        panel.Children.Add(status);
        var state = new ImageDownloadPanel
        {
            window = this, panel = panel, status = status, choice = choice, save = save, client = client, policyPath = policyPath,
            freshDownload = async () => await freshDownload() ?? throw new InvalidOperationException("This image is no longer available to download."),
            current = () => current() && ReferenceEquals(client, api),
            refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) }, postGallery = postGallery
        };
        choice.Click += state.OnChoiceChanged;
        save.Click += state.OnSaveClick;
        state.refresh.Tick += state.OnRefreshTick;
        panel.Loaded += state.OnLoaded;
        panel.Unloaded += state.OnUnloaded;
    }

    /// <summary>
    /// Cancels and replaces the token source, forgets in-flight, completed and back-off keys, and
    /// records which store the fetch state now belongs to.
    /// </summary>
    private void ResetAttachmentFetches()
    {
        attachmentFetchCancellation.Cancel();
        attachmentFetchCancellation.Dispose();
        attachmentFetchCancellation = new CancellationTokenSource();
        attachmentFetches.Clear();
        prefetchedAttachments.Clear();
        attachmentRetryAfter.Clear();
        attachmentFetchStore = local;
    }

    /// <summary>
    /// Besides the visibility, moderation and membership checks, an incoming image also needs a
    /// current incoming policy whose revision equals the captured one; the sender's own images skip
    /// that policy check.
    /// </summary>
    private bool CanCacheAttachment(HistoryEntry entry, LocalStore store, Account owner, long policy)
    {
        return CanReadReviewedConversation(entry) && !entry.AuthorBanned && local == store &&
            account?.UserId == owner.UserId && account.CanExchangeImages && !entry.PendingSend &&
            !entry.DeletePending && entry.Attachment is not null &&
            !store.Data.Removed.Contains(entry.Id) && store.Data.History.Contains(entry) &&
            !entry.ContentBlocked && !entry.ContentHeld &&
            (entry.From == owner.UserId || (HasCurrentIncomingPolicy(entry) &&
                activeContentPreferences?.Revision == policy));
    }

    /// <summary>
    /// Scans history newest first and requests both the full image and the thumbnail for each
    /// cacheable entry. It skips keys already prefetched, already in flight or still inside their
    /// retry window, and stops once attachmentFetches holds two entries. The fetch state is reset
    /// first if the store has changed; policy is -1 when there are no content preferences.
    /// </summary>
    private void QueueAttachmentPrefetch()
    {
        if (!ReferenceEquals(attachmentFetchStore, local)) ResetAttachmentFetches();
        var store = local;
        var owner = account;
        if (store is null || owner is null || !owner.CanExchangeImages) return;
        long policy = activeContentPreferences?.Revision ?? -1;
        foreach (var entry in store.Data.History
            .OrderByDescending(item => item.At))
        {
            if (attachmentFetches.Count >= 2) return;
            if (!CanCacheAttachment(entry, store, owner, policy)) continue;
            foreach (bool thumbnail in new[] { false, true })
            {
                if (attachmentFetches.Count >= 2) break;
                var key = new AttachmentCacheKey(entry.Id, entry.Revision, policy, thumbnail);
                if (prefetchedAttachments.Contains(key) || attachmentFetches.ContainsKey(key) ||
                    attachmentRetryAfter.GetValueOrDefault(key) > DateTime.UtcNow) continue;
                _ = PrefetchQuietly(entry, thumbnail);
            }
        }
    }

    /// <summary>
    /// Exceptions, cancellation included, are swallowed because the returned task is never awaited.
    /// </summary>
    private async Task PrefetchQuietly(HistoryEntry entry, bool thumbnail)
    {
        try { await EnsureAttachmentCached(entry, thumbnail, true); }
        catch (OperationCanceledException) { }
        catch { }
    }
}
