/*
 * Manages a chat window's composer and message extras: reply drafts, inline edits of the user's
 * own messages, image attachments in the composer, the full-screen image viewer, and reaction rows
 * under messages. Reply drafts and attachment batches live in the local store's data per friend,
 * while inline edits, previews, confirmations and viewer state are window fields. Most async paths
 * capture the account, store and API client before awaiting, then compare them afterwards so that
 * results from a previous session or chat are dropped. Reaction rows register weakly held surfaces
 * that a five-second timer refreshes in batches while they are on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Media;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Valbenix.Core;
using Image = System.Windows.Controls.Image;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    void RefreshComposerReply()
    {
        // Does nothing while the banner control is absent.
        if (ReplyComposerBanner is null) return;
        // A banner appears only when the selected friend accepts messages and a reply draft is
        // stored under that friend's id.
        MessageReply? reply = CurrentFriendAllowsMessages() && FriendsList.SelectedItem is Friend friend ? CaptureComposerReply(friend.UserId) : null;
        ReplyComposerBanner.Visibility = reply is null ? Visibility.Collapsed : Visibility.Visible;
        ReplyComposerPerson.Text = reply is null ? "" : "Replying to " + reply.Person;
        ReplyComposerText.Text = reply?.Text ?? "";
    }

    /// <summary>
    /// Null when no local store is loaded or no draft exists for this friend.
    /// </summary>
    MessageReply? CaptureComposerReply(Guid friendId) => local?.Data.ReplyDrafts.GetValueOrDefault(friendId);

    // The reply that was sent no longer waits in the composer (a newer reply chosen meanwhile stays).
    void CompleteComposerReply(Guid friendId, MessageReply? sent)
    {
        // Also returns early when no reply was sent or no store is loaded.
        if (sent is null || local is null || local.Data.ReplyDrafts.GetValueOrDefault(friendId) != sent) return;
        local.Data.ReplyDrafts.Remove(friendId);
        RefreshComposerReply();
    }

    // Inline edits and image previews belong to the account that started them.
    private void EnsureComposerAccount()
    {
        // Runs on every call but clears only when the signed-in user id differs from the recorded
        // one, including a change to or from signed out.
        if (composerAccount == account?.UserId) return;
        composerAccount = account?.UserId;
        inlineEdits.Clear();
        composerImagePreviews.Clear();
    }

    /// <summary>
    /// True only while the same account is signed in and the same friend is still selected as when
    /// the operation started.
    /// </summary>
    private bool IsCurrentComposer(Guid owner, Guid friend)
        => account?.UserId == owner && FriendsList.SelectedItem is Friend selected && selected.UserId == friend;

    void ReplyToMessage_Click(object sender,RoutedEventArgs e)
    {
        // Only server-side, settled messages exchanged between this account and the selected
        // friend, in either direction, can be quoted.
        if(local is null||account is null||FriendsList.SelectedItem is not Friend friend||ActionMessage(sender) is not {ServerHistory:true,PendingSend:false,DeletePending:false} entry||!CanDisplayIncoming(entry)||!(entry.From==account.UserId&&entry.To==friend.UserId||entry.From==friend.UserId&&entry.To==account.UserId))return;
        // Overwrites any earlier draft for this friend; the quoted name comes from whichever side
        // wrote the message, and the time is stored in UTC.
        local.Data.ReplyDrafts[friend.UserId]=new(entry.Id,entry.From,entry.From==account.UserId?account.DisplayName:friend.DisplayName,entry.Text,entry.Revision,entry.At.ToUniversalTime());
        // Saves before refreshing the banner, then puts the caret at the end of the composer text
        // so typing continues after the existing draft.
        local.Save();RefreshComposerReply();PokeMessage.Focus();PokeMessage.CaretIndex=PokeMessage.Text.Length;
    }

    void CancelReply_Click(object sender,RoutedEventArgs e)
    {
        // Removes this friend's draft only; drafts kept for other friends stay stored.
        if(local is null||FriendsList.SelectedItem is not Friend friend)return;
        local.Data.ReplyDrafts.Remove(friend.UserId);local.Save();RefreshComposerReply();
    }

    private void BeginInlineEdit(object sender)
    {
        // Only the signed-in author can edit, and only messages that are not sending, not being
        // deleted and not attached to a trade.
        if (account is null || ActionMessage(sender) is not { From: var owner, PendingSend: false, DeletePending: false, TradeId: null } entry || owner != account.UserId) return;
        EnsureComposerAccount();
        // An edit already open is kept, so a second click does not discard text typed into it.
        if (!inlineEdits.ContainsKey(entry.Id)) inlineEdits[entry.Id] = new(entry.Text, entry.Revision);
        // Clearing the signature before RefreshConversation makes the rows be rebuilt, so the edit
        // box appears.
        conversationSignature = "";
        RefreshConversation();
    }

    private void CancelInlineEdit_Click(object sender, RoutedEventArgs e)
    {
        // An edit cannot be cancelled while its save request is in flight.
        if (ActionMessage(sender) is not { } entry || inlineEdits.GetValueOrDefault(entry.Id)?.Busy == true) return;
        inlineEdits.Remove(entry.Id);
        conversationSignature = "";
        RefreshConversation();
    }

    private async void SaveInlineEdit_Click(object sender, RoutedEventArgs e)
    {
        // Account, store and client are captured first so the checks after each await can tell
        // whether the user switched session meanwhile.
        var owner = account;
        var cache = local;
        var client = api;
        if (owner is null || cache is null || client is null || ActionMessage(sender) is not { From: var author } entry || author != owner.UserId || !inlineEdits.TryGetValue(entry.Id, out var edit) || edit.Busy) return;
        var text = edit.Text.Trim();
        // For example, a text of only spaces trims to length 0 and is rejected without any
        // request.
        if (text.Length is < 1 or > 180) { edit.Error = "Use 1–180 characters."; return; }
        // Messages with no recorded versions get a synthetic version 1 built from their original
        // time and text, so the history sent to the server starts with the original.
        var versionsBefore = entry.Versions.Count > 0 ? [.. entry.Versions] : new List<MessageVersion> { new(1, entry.At.ToUniversalTime(), entry.Text) };
        edit.Busy = true; edit.Error = "";
        try
        {
            // Messages known only locally are imported with their delivery receipt first, so the
            // server holds them before the edit request refers to them.
            if (!entry.ServerHistory)
            {
                if (string.IsNullOrWhiteSpace(entry.Receipt))
                    throw new InvalidOperationException("This older message has no delivery receipt; its original text has been preserved.");
                await client.Post("api/history/import", new HistoryImport(entry.Id, entry.From, entry.To, entry.Pokemon.Id, versionsBefore, entry.Receipt));
            }
            // The expected revision lets the server refuse the edit if the message changed since
            // the edit began.
            await client.Post($"api/history/messages/{entry.Id}/edit", new HistoryEdit(edit.ExpectedRevision, text, null));
            // After a session or store switch the server change still stands, but nothing local is
            // touched.
            if (account?.UserId != owner.UserId || !ReferenceEquals(local, cache)) return;
            entry.ServerHistory = true;
            entry.Text = text;
            // For example, an edit started at revision 3 leaves the message at revision 4, with
            // that version appended after the earlier ones.
            entry.Revision = edit.ExpectedRevision + 1;
            entry.Versions = [.. versionsBefore, new(entry.Revision, DateTime.UtcNow, text)];
            inlineEdits.Remove(entry.Id);
            cache.Save();
            conversationSignature = "";
            RefreshHistory();
            Status("Message updated. Earlier versions remain in its edit history.");
        }
        catch (Exception error)
        {
            // Errors are shown in the edit box only when it still belongs to the current session.
            if (account?.UserId == owner.UserId && ReferenceEquals(local, cache))
                edit.Error = Friendly(error);
        }
        finally { edit.Busy = false; }
    }

    /// <summary>
    /// An incoming message counts as cleared only when it is on the server and its policy revision
    /// matches the preferences loaded for this account and this store.
    /// </summary>
    bool HasCurrentIncomingPolicy(HistoryEntry entry)
        => account is not null && entry.ServerHistory && activeContentPreferences is { } preferences
            && contentPreferencesAccount == account.UserId && ReferenceEquals(contentPreferencesCache, local)
            && entry.ContentPolicyRevision == preferences.Revision;
    /// <summary>
    /// Without an agreement for this friend the answer is true; otherwise images must be set to
    /// show and strict reveal must be off.
    /// </summary>
    private bool SharedImagesCurrentlyOpen(Guid friendId)
    {
        var agreement = currentContentAgreement;
        if (agreement is null || agreement.FriendId != friendId) return true;
        return agreement.Shared.Categories.GetValueOrDefault("images") == "show"
            && !agreement.Shared.StrictReveal;
    }
    /// <summary>
    /// The user's own messages always show artwork; others follow the incoming display rules.
    /// </summary>
    bool CanDisplayPokemonArtwork(HistoryEntry entry) => account is not null
        && (entry.From == account.UserId || CanDisplayIncoming(entry));
    /// <summary>
    /// Decides inline display: own attachments need only the base checks, while incoming ones also
    /// need a current policy and no hold or block on the message, its images or the attachment
    /// itself.
    /// </summary>
    bool CanDisplayAttachment(HistoryEntry entry) => CanReadReviewedConversation(entry)
        && !entry.AuthorBanned
        && entry.Attachment is not null
        && account?.CanExchangeImages == true
        && (entry.From == account.UserId
            || HasCurrentIncomingPolicy(entry)
            && !entry.ContentBlocked
            && !entry.ContentHeld
            && !entry.ImagesHeld
            && !entry.ImagesBlocked
            && !entry.Attachment.Held
            && !entry.Attachment.Blocked);
    /// <summary>
    /// Looser than CanDisplayAttachment: image holds and blocks are not checked, so a held image
    /// can still be opened after an explicit confirmation, but deleting or locally removed messages
    /// cannot.
    /// </summary>
    bool CanOpenAttachment(HistoryEntry entry) => CanReadReviewedConversation(entry)
        && entry.Attachment is not null
        && account?.CanExchangeImages == true
        && !entry.DeletePending
        && local?.Data.Removed.Contains(entry.Id) != true
        && (entry.From == account.UserId
            || HasCurrentIncomingPolicy(entry) && !entry.ContentBlocked && !entry.ContentHeld);

    private void RefreshAttachmentComposer()
    {
        if (ComposerAttachmentLabel is null) return;
        var friend = FriendsList.SelectedItem as Friend;
        var name = friend is null ? null : ComposerAttachmentName(friend.UserId);
        // An empty or whitespace name shows the size hint instead of an attachment name.
        ComposerAttachmentLabel.Text = string.IsNullOrWhiteSpace(name)
            ? "Images up to 10 MB · GIFs animate when shown."
            : "Attached: " + name;
        RemoveComposerImageButton.Visibility = string.IsNullOrWhiteSpace(name) ? Visibility.Collapsed : Visibility.Visible;
        RemoveComposerImageButton.Content = "Remove All Images";
        RefreshImagePreviews();
    }

    void ChooseMessageImage_Click(object sender, RoutedEventArgs e)
    {
        // The picker object carries the window, account, store, client and friend so either source
        // can attach to this chat later.
        if (!CanComposeImages(out var friend) || sender is not FrameworkElement anchor) return;
        var picker = new MessageImagePicker { window = this, owner = account, store = local, client = api, friend = friend };
        ShowPictureSources(anchor, picker.ChooseFromLibrary, picker.ChooseFromPc, Status);
    }

    private async Task ChooseMessageImagesFromPc()
    {
        // The flag prevents a second file dialog while one is open.
        if (imageChooserOpen) { Status("The picture chooser is already open. Choose images there, or cancel it."); return; }
        if (!CanComposeImages(out var friend)) return;
        var owner = account!;
        var store = local!;
        var client = api!;
        // This generation is handed to AddImageFiles; Remove All Images raises the same counter,
        // which lets pictures prepared for an older generation be told apart.
        var generation = AttachmentStagingGeneration(owner.UserId, friend);
        bool same() => account?.UserId == owner.UserId && ReferenceEquals(local, store);
        imageChooserOpen = true;
        try
        {
            Status("Opening the picture chooser…");
            // Yielding at background priority lets the status text render before the dialog blocks
            // the window.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            // The chat may have changed during the yield, so nothing is opened for a conversation
            // the user left.
            if (!same() || !IsCurrentComposer(owner.UserId, friend))
            { Status("The conversation changed. Choose Add Images in the chat you want."); return; }

            var picker = await CreatePicturePicker(store);
            if (!same() || !IsCurrentComposer(owner.UserId, friend)) return;
            bool? chosen;
            try { chosen = ValbenixDialog.ShowFileDialog(picker, this, "image-upload"); }
            finally { RestorePictureComposerFocus(PokeMessage, same); }
            // Cancel returns false or null; both leave the draft unchanged.
            if (chosen != true)
            { if (same()) Status("No pictures selected. Your draft is unchanged."); return; }
            if (!same())
            { Status("The conversation changed while choosing pictures. Nothing was attached; choose them again in the intended chat."); return; }
            Status("Preparing selected pictures…");
            await AddImageFiles(picker.FileNames, friend, generation);
        }
        catch (Exception error)
        {
            if (account?.UserId == owner.UserId && ReferenceEquals(local, store))
                Status("Could not open or add pictures. " + Friendly(error) + " You can also paste or drag an image into your message.");
        }
        finally { imageChooserOpen = false; }
    }

    async void RemoveMessageImage_Click(object sender, RoutedEventArgs e)
    {
        if (FriendsList.SelectedItem is not Friend friend) return;
        await RemoveComposerAttachmentAsync(friend.UserId);
    }

    private async Task RemoveComposerAttachmentAsync(Guid friend)
    {
        if (local is not { } store || account is not { } owner) return;
        // Pictures still being prepared for this chat must not come back after Remove All Images.
        attachmentStagingGenerations[(owner.UserId, friend)] = AttachmentStagingGeneration(owner.UserId, friend) + 1;
        // With no batch for this friend there is nothing to remove or save.
        if (!store.Data.AttachmentBatches.Remove(friend, out var drafts)) return;
        foreach (var draft in drafts)
        {
            composerImagePreviews.Remove(draft.Id);
            store.Attachments.RemoveDraft(draft.Id);
        }
        // The composer updates before the save finishes, so the images disappear at once even if
        // saving then fails.
        RefreshAttachmentComposer();
        try
        {
            await store.SaveAsync();
            // Messages are skipped when another store was loaded during the save.
            if (ReferenceEquals(local, store)) Status("Images removed. Your text draft is unchanged.");
        }
        catch (Exception error)
        {
            if (ReferenceEquals(local, store)) Status("Could not save the removal. " + Friendly(error));
        }
    }

    private async Task LoadConversationAttachment(ConversationMessage row, int generation, Account owner, LocalStore cache)
    {
        try
        {
            var picture = await AttachmentPicture(row.Entry, true);
            // The loaded picture is dropped if the conversation was rebuilt, the session changed,
            // or the attachment may no longer be shown inline.
            if (generation != conversationGeneration || account?.UserId != owner.UserId
                || !ReferenceEquals(local, cache) || !CanDisplayAttachment(row.Entry)) return;
            row.AttachmentPicture = picture;
        }
        catch { }
    }

    async void OpenAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (ActionMessage(sender) is not { } entry || !CanOpenAttachment(entry)) return;
        // An attachment that may be opened but not shown inline first records a confirmation and
        // redraws, leaving the viewer closed until the user confirms.
        if (!CanDisplayAttachment(entry))
        { imageConfirmations.Add(entry.Id); conversationSignature = ""; RefreshConversation(); return; }
        await ShowAttachmentViewer(entry, false);
    }

    async void ConfirmAttachment_Click(object sender, RoutedEventArgs e)
    {
        // Remove returns false for a message with no pending confirmation, so an out-of-date
        // confirm button does nothing.
        if (ActionMessage(sender) is not { } entry || !imageConfirmations.Remove(entry.Id) || !CanOpenAttachment(entry)) return;
        conversationSignature = "";
        RefreshConversation();
        await ShowAttachmentViewer(entry, true);
    }

    void KeepAttachmentClosed_Click(object sender, RoutedEventArgs e)
    {
        if (ActionMessage(sender) is not { } entry) return;
        imageConfirmations.Remove(entry.Id);
        conversationSignature = "";
        RefreshConversation();
    }

    private Task ShowAdminAttachmentViewer(AdminMessage message)
    {
        // Needs image exchange rights and feature-request ownership; otherwise no viewer opens.
        if (account?.CanExchangeImages != true || !IsFeatureRequestOwner(account) || message.Attachment is null)
            return Task.CompletedTask;
        // A minimal entry with the current account as sender stands in for the admin message, and
        // it opens with explicit confirmation in admin mode.
        return ShowAttachmentViewer(new()
        {
            Id = message.Id,
            From = account.UserId,
            Attachment = message.Attachment
        }, true, true);
    }

    private async Task ShowAttachmentViewer(HistoryEntry entry, bool explicitConfirm, bool admin = false)
    {
        // The overlay is added to the page's root grid, so nothing opens unless the window content
        // is a Grid.
        if (account is not { } owner || api is not { } client || local is not { } cache || entry.Attachment is null || Content is not Grid page) return;
        // Closing any open viewer first also raises the viewer generation, making the previous
        // viewer's pending loads stale.
        CloseAttachmentViewer();
        // -1 marks that no content preferences are loaded.
        var revision = activeContentPreferences?.Revision ?? -1L;
        var overlay = new Grid { Background = ThemePalette.Brush("Background") };
        // Large spans and z-index 1000 let the overlay cover every row, column and control of the
        // page.
        Grid.SetRowSpan(overlay, 100);
        Grid.SetColumnSpan(overlay, 100);
        Panel.SetZIndex(overlay, 1000);
        var layout = ImageDiscussionLayout(overlay, !admin);
        var frame = new Grid();
        layout.Image.Children.Add(frame);
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        frame.Children.Add(image);
        var downloads = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        frame.Children.Add(downloads);
        var close = ChatButton("Close Image");
        close.HorizontalAlignment = HorizontalAlignment.Left;
        close.VerticalAlignment = VerticalAlignment.Top;
        overlay.Children.Add(close);
        // The scope records the generation after CloseAttachmentViewer raised it, so a later close
        // makes this scope's checks fail.
        var scope = new AttachmentViewerScope
        {
            window = this, frame = frame, overlay = overlay, client = client, entry = entry, messageRevision = entry.Revision,
            revision = revision, generation = attachmentViewerGeneration, owner = owner, cache = cache
        };
        close.Click += scope.CloseClicked;
        frame.MouseDown += scope.FrameMouseDown;
        overlay.MouseDown += scope.OverlayMouseDown;
        attachmentOverlay = overlay;
        attachmentFullImage = image;
        // These fields let EnsureAttachmentViewerAllowed re-check the open viewer later against
        // account, message and revision.
        attachmentViewerMessage = entry.Id;
        attachmentViewerAdmin = admin;
        attachmentViewerAccount = owner.UserId;
        attachmentViewerRevision = entry.Revision;
        base.PreviewKeyDown += AttachmentViewer_KeyDown;
        UsageSurface.TrackOverlay(overlay, "image-viewer");
        page.Children.Add(overlay);
        try
        {
            var picture = admin ? await OpenAdminAttachmentPicture(entry.Id) : await OpenAttachmentPicture(entry, explicitConfirm, revision);
            // A newer viewer or a close during loading discards this result.
            if (scope.generation != attachmentViewerGeneration) return;
            // A null picture closes the viewer without a message.
            if (picture is null) { CloseAttachmentViewer(); return; }
            image.Source = picture;
            // Admin viewers show the image only, with no discussion or download controls.
            if (admin) return;
            // The friend is the other party: when the user sent the message it is the recipient,
            // otherwise the sender.
            var friend = entry.From == owner.UserId ? entry.To : entry.From;
            closeAttachmentDiscussion = MountConversationImageDiscussion(client, cache, owner.UserId, null, friend,
                new ImageDiscussionContext(entry.Id, entry.Attachment.Id, entry.Revision, revision), layout.Discussion, scope.IsCurrent, CloseAttachmentViewer);
            ImageDownloadControls(downloads, client, $"api/history/messages/{entry.Id}/attachment/download-consent",
                async () => await scope.Download(), scope.IsCurrent);
        }
        catch (Exception error)
        {
            // Errors from a viewer that is no longer current are ignored.
            if (!scope.IsOpenable()) return;
            CloseAttachmentViewer();
            Status("Could not open the image. " + Friendly(error));
        }
    }

    /// <summary>
    /// Escape closes the viewer and is marked handled so no other handler sees it.
    /// </summary>
    private void AttachmentViewer_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        CloseAttachmentViewer();
        e.Handled = true;
    }

    private void CloseAttachmentViewer()
    {
        // The generation is raised first so async work started for this viewer sees it as stale.
        attachmentViewerGeneration++;
        base.PreviewKeyDown -= AttachmentViewer_KeyDown;
        // Unmounts the image discussion when one was mounted.
        closeAttachmentDiscussion?.Invoke();
        closeAttachmentDiscussion = null;
        if (attachmentFullImage is not null) attachmentFullImage.Source = null;
        // Can run with no viewer open; the null checks then skip the visual work.
        if (attachmentOverlay is not null && Content is Grid page)
            page.Children.Remove(attachmentOverlay);
        attachmentOverlay = null;
        attachmentFullImage = null;
        attachmentViewerMessage = null;
        attachmentViewerAdmin = false;
        attachmentViewerAccount = null;
    }

    /// <summary>
    /// Re-checks an open viewer after state changes and closes it once it may no longer be shown.
    /// </summary>
    private void EnsureAttachmentViewerAllowed()
    {
        if (attachmentViewerMessage is not Guid messageId) return;
        if (attachmentViewerAdmin)
        {
            // Admin viewers close when rights are lost or another account signs in.
            if (account?.CanExchangeImages != true || !IsFeatureRequestOwner(account)
                || account?.UserId != attachmentViewerAccount)
                CloseAttachmentViewer();
            return;
        }
        var entry = local?.Data.History.FirstOrDefault(item => item.Id == messageId);
        // A normal viewer closes when its message leaves local history, is edited to another
        // revision, or stops being openable.
        if (entry is null || entry.Revision != attachmentViewerRevision || !CanOpenAttachment(entry))
            CloseAttachmentViewer();
    }

    private void MessageReactions_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Loaded is not raised again when an already loaded panel receives a new row, so the
        // handler is run by hand.
        if (sender is WrapPanel { IsLoaded: true })
            MessageReactions_Loaded(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// A surface is current only while its panel still points to it, not to a newer surface, and
    /// its own context check passes.
    /// </summary>
    private static bool ReactionCurrent(ReactionSurface s)
        => ReferenceEquals(s.Panel.Tag, s) && s.Current();

    private void MessageReactions_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not WrapPanel panel || panel.DataContext is not ConversationMessage row
            || account is not { } owner || api is not { } client || local is not { } cache) return;
        // Old reaction buttons are cleared even when the new row gets none.
        panel.Children.Clear();
        // Only messages that can be replied to, and are not trade messages, get reactions.
        if (!row.CanReply || row.Entry.TradeId is not null) return;
        // The friend is captured now so the surface goes stale once another chat is selected.
        var friendId = (FriendsList.SelectedItem as Friend)?.UserId;
        var state = new ReactionSurface
        {
            Panel = panel, Client = client, Owner = owner.UserId, Token = owner.SessionToken,
            Message = row.Entry.Id, Revision = row.Entry.Revision,
            Current = () => account?.SessionToken == owner.SessionToken && ReferenceEquals(api, client)
                && ReferenceEquals(local, cache) && FriendsList.SelectedItem is Friend selected && selected.UserId == friendId,
            Feedback = Status
        };
        AttachReactionSurface(state);
    }

    private void AddRoomReactions(RoomChat chat, RoomMessage message, Panel body)
    {
        // Deleted or not visible room messages get no reaction row.
        if (message.Deleted || message.ContentState != "visible" || account is not { } owner) return;
        var panel = new WrapPanel { Margin = new(0, 8, 0, -11) };
        body.Children.Add(panel);
        // When the body sits in a card, the card's bottom padding is removed and bottom margin set
        // to 16, making room for the panel's -11 bottom margin.
        if (body.Parent is Border card) {
            card.Padding = new(10, 10, 10, 0);
            var margin = card.Margin;
            card.Margin = new(margin.Left, margin.Top, margin.Right, 16);
        }
        // The visibility epoch captured here lets the Current check reject the surface after the
        // room's visibility changes.
        var epoch = chat.VisibilityEpoch;
        var state = new ReactionSurface
        {
            Panel = panel, Client = chat.Client, Owner = chat.UserId, Token = owner.SessionToken,
            Room = chat.Room.Id, Message = message.Id, Revision = message.Revision,
            Current = () => account?.SessionToken == owner.SessionToken
                && ReferenceEquals(api, chat.Client) && ReferenceEquals(local, chat.Store)
                && account?.UserId == chat.UserId && RoomContentIsCurrent(chat, message, epoch)
                && chat.Messages.TryGetValue(message.Id, out var current)
                && !current.Deleted && current.ContentState == "visible"
                && current.Revision == message.Revision,
            Feedback = text => { if (!chat.Closed) chat.Status.Text = text; }
        };
        // Attachment waits until the panel is in the visual tree.
        panel.Loaded += (_, _) => AttachReactionSurface(state);
    }

    private void AttachReactionSurface(ReactionSurface state)
    {
        // Stale surfaces are never registered.
        if (!state.Current()) return;
        // The tag marks this surface as the panel's owner, replacing any earlier surface on the
        // same panel.
        state.Panel.Tag = state;
        // Surfaces are held weakly and added only once, so discarded panels can be collected.
        if (!reactionSurfaces.Any(w => w.TryGetTarget(out var s) && ReferenceEquals(s, state)))
            reactionSurfaces.Add(new(state));
        RenderReactionSurface(state);
        // One timer serves every surface; window close stops it and forgets all surfaces.
        if (reactionRefreshTimer is null)
        {
            reactionRefreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };
            reactionRefreshTimer.Tick += async (_, _) => await RefreshMessageReactions();
            Closed += (_, _) =>
            {
                reactionRefreshTimer.Stop();
                reactionSurfaces.Clear();
            };
        }
        // Started on each attach because a refresh stops the timer when no surfaces remain.
        reactionRefreshTimer.Start();
        // An immediate refresh is queued at background priority instead of waiting five seconds.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(async () => await RefreshMessageReactions()));
    }

    private bool ReactionSurfaceVisible(ReactionSurface s)
    {
        if (!s.Panel.IsLoaded || !s.Panel.IsVisible || !ReactionCurrent(s)) return false;
        var scroll = FindVisualAncestor<ScrollViewer>(s.Panel);
        // Without an enclosing scroll viewer the panel counts as visible.
        if (scroll is null) return true;
        try
        {
            var topLeft = s.Panel.TransformToAncestor(scroll).TransformBounds(new(s.Panel.RenderSize));
            // Any vertical overlap with the viewport counts; for example, a panel from -30 to 10
            // is visible, while one starting at 500 in a 400-high viewer is not.
            return topLeft.Bottom >= 0 && topLeft.Top <= scroll.ActualHeight;
        }
        catch (InvalidOperationException) { return false; }
    }

    private static T? FindVisualAncestor<T>(DependencyObject? value) where T : DependencyObject
    {
        // The search starts at the parent, so the value itself is never returned, and the nearest
        // match wins.
        for (var parent = VisualTreeHelper.GetParent(value); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is T found) return found;
        return null;
    }

    private async Task RefreshMessageReactions()
    {
        // Skips the tick when a refresh is already running.
        if (reactionRefreshing) return;
        var surfaces = new List<ReactionSurface>();
        // Walking backwards keeps RemoveAt from skipping the next entry.
        for (var i = reactionSurfaces.Count - 1; i >= 0; i--)
        {
            if (!reactionSurfaces[i].TryGetTarget(out var s) || !s.Panel.IsLoaded || !ReferenceEquals(s.Panel.Tag, s))
            { reactionSurfaces.RemoveAt(i); continue; }
            // Stale surfaces are emptied but kept registered, in case they become current again.
            if (!ReactionCurrent(s)) { s.Panel.Children.Clear(); s.Signature = ""; continue; }
            if (ReactionSurfaceVisible(s)) surfaces.Add(s);
        }
        if (surfaces.Count == 0) {
            // The timer stops only when no surfaces remain; registered but off-screen surfaces
            // keep it running.
            if (reactionSurfaces.Count == 0) reactionRefreshTimer?.Stop();
            return;
        }
        reactionRefreshing = true;
        try {
        // Surfaces sharing client, owner, session token, room and discussion share credentials and
        // a route, so they can be queried together.
        foreach (var group in surfaces.GroupBy(s => (s.Client, s.Owner, s.Token, s.Room, s.ImageDiscussion)))
        {
            // Distinct ids are sent 50 per request; for example, 120 messages become requests of
            // 50, 50 and 20.
            foreach (var batch in group.Select(s => s.Message).Distinct().Chunk(50))
            {
                // Each request gets its own eight-second limit.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var route = group.Key.Room is { } roomId
                    ? $"api/rooms/{roomId}/reactions/query"
                    : "api/history/reactions/query";
                try {
                    // Duplicate message ids in the reply make ToDictionary throw, which is handled
                    // like a failed request.
                    var summaries = (await group.Key.Client.Post<List<MessageReactionSummary>>(route,
                        new MessageReactionQuery([.. batch], group.Key.ImageDiscussion), deadline.Token))
                        .ToDictionary(s => s.MessageId);
                    foreach (var s in group.Where(s => batch.Contains(s.Message)))
                    {
                        // Surfaces with a user action in progress are left untouched.
                        if (!ReactionCurrent(s) || !s.Panel.IsLoaded || s.Busy)
                            continue;
                        // Reactions counted for another revision of the message are not shown.
                        if (summaries.TryGetValue(s.Message, out var summary)
                            && summary.MessageRevision == s.Revision)
                        {
                            s.Values = summary.Reactions;
                            RenderReactionSurface(s);
                            // Attention ids reported for this message are passed on to be
                            // acknowledged once its reactions are drawn.
                            AcknowledgeVisibleReactions(s, summary.AttentionIds);
                        }
                        else
                        {
                            s.Values = [];
                            s.Signature = "";
                            s.Panel.Children.Clear();
                        }
                    }
                } catch {
                    // On any failure the batch's idle, current surfaces are emptied rather than
                    // left showing old counts.
                    foreach (var s in group.Where(s => batch.Contains(s.Message)))
                        if (!s.Busy && ReactionCurrent(s)) { s.Values = []; s.Signature = ""; s.Panel.Children.Clear(); }
                }
            }
        } } finally {
            // The flag is released even when a request throws.
            reactionRefreshing = false;
        }
    }
}
