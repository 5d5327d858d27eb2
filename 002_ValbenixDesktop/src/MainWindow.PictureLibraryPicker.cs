/*
 * Opens a modal window that pages through the signed-in account's server picture library, lets the
 * user sort pictures into collections, and passes the chosen pictures to an attach callback.
 * FriendImageAttacher and AttachRoomBytes supply such callbacks: each stages the bytes as a local
 * draft, re-checks after every await that the conversation, client, store and account are
 * unchanged, and drops the draft if they are not. Inside the picker, a shared generation counter,
 * cursor and seen-set tie paging to the selected collection, and bumping the generation makes
 * in-flight loads discard their results. The loading, mutating and adding flags stop loads,
 * collection edits and attaching from overlapping, and UpdateState derives the button states from
 * them. Opening an original closes the window, and the origin is opened only after ShowDialog
 * returns.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using System.Threading;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the attach callback for a friend conversation. The returned delegate decodes a
    /// preview, stages the bytes, appends the draft to the friend's list in AttachmentBatches
    /// (creating the list on first use) and saves. The store is captured once, so if local changes
    /// later the write still goes to the original store. current guards the conversation, and
    /// galleryCurrent is the picker's own check, so closing the picker also aborts the attach.
    /// </summary>
    private Func<byte[], string, Func<bool>, Task> FriendImageAttacher(Guid friend, Func<bool> current)
    {
        var store = local;
        return async (bytes, name, galleryCurrent) =>
        {
            var preview = await DecodeAttachment(bytes, true);
            // The decode is awaited, so both contexts are checked again before anything is staged.
            if (!current() || !galleryCurrent()) return;
            var draft = await store.Attachments.StageBytes(bytes, name);
            // Staging is also awaited; a draft staged for a context that is no longer current is
            // removed so it does not linger in the store.
            if (!current() || !galleryCurrent()) { store.Attachments.RemoveDraft(draft.Id); return; }
            if (!store.Data.AttachmentBatches.TryGetValue(friend, out var batch)) store.Data.AttachmentBatches[friend] = batch = new List<AttachmentDraft>();
            batch.Add(draft);
            composerImagePreviews[draft.Id] = preview;
            await store.SaveAsync();
            // By this point the draft is saved even if current() has turned false; only the
            // composer refresh and the status message are skipped.
            if (current())
            {
                RefreshAttachmentComposer();
                Status("Picture attached. Review it before sending.");
            }
        };
    }

    private async Task AttachRoomBytes(RoomChat s, int cancelVersion, byte[] bytes, string name, Func<bool> galleryCurrent)
    {
        // Current is false once the room is closed, the client or store has been swapped, the
        // signed-in user differs, or s.Draft.CancelVersion no longer equals the value passed in
        // when the attach began.
        bool Current() => !s.Closed && ReferenceEquals(api, s.Client) && ReferenceEquals(local, s.Store) && account?.UserId is { } id && id == s.UserId && s.Draft.CancelVersion == cancelVersion;
        if (!Current() || !galleryCurrent()) return;
        // The exception reaches the picker's catch, which shows the message and stops the loop.
        // For example, with 10 images already attached, the next picture throws and the rest of
        // the selection stays checked.
        if (s.Draft.Attachments.Count >= 10) throw new InvalidOperationException("You can attach up to 10 images to one message.");
        var item = await s.Store.Attachments.StageBytes(bytes, name);
        // The count is checked again because another attach may have filled the draft while
        // StageBytes was awaited.
        if (!Current() || !galleryCurrent() || s.Draft.Attachments.Count >= 10) { s.Store.Attachments.RemoveDraft(item.Id); return; }
        s.Draft.Attachments.Add(item);
        await s.Store.SaveAsync();
        await RenderRoomDraftImages(s);
        s.Status.Text = "Picture attached. Review it before sending.";
    }

    /// <summary>
    /// Builds the picker window in code and shows it modally. client and user are captured when it
    /// opens, and Current ends all pending work once the window closes, the token is cancelled, the
    /// caller's current() fails, api is replaced, the account changes, or the account can no longer
    /// exchange images. When attach is null, the Attach button does nothing.
    /// </summary>
    private void ShowAccountImagePicker(Func<bool> current, Func<byte[], string, Func<bool>, Task>? attach)
    {
        var client = api;
        var user = account!.UserId;
        var stop = new CancellationTokenSource();
        var closed = false;
        var window = new Window { Title = "Pictures", Width = 680, Height = 520, MinWidth = 560, MinHeight = 420, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        bool Current() => !closed && !stop.IsCancellationRequested && current() && ReferenceEquals(api, client) && account?.UserId == user && account.CanExchangeImages;
        var root = new DockPanel { Margin = new Thickness(12) };
        var header = new DockPanel { LastChildFill = false }; DockPanel.SetDock(header, Dock.Top);
        header.Children.Add(new TextBlock { Text = "Pictures", FontSize = 21, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
        // SelectedValuePath is "Tag", so SelectedValue is a collection's Guid. The "All Pictures"
        // item has no Tag, so SelectedGroup returns null for it.
        var groups = new ComboBox { Width = 220, Margin = new Thickness(12, 0, 8, 0), ToolTip = "Viewing collection", VerticalContentAlignment = VerticalAlignment.Center, SelectedValuePath = "Tag" };
        var create = new Button { Content = "New" }; var rename = new Button { Content = "Rename", Margin = new Thickness(8, 0, 0, 0) }; var delete = new Button { Content = "Remove", Margin = new Thickness(8, 0, 0, 0) };
        var progress = new ProgressBar { IsIndeterminate = true, Width = 24, Height = 24, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Hidden }; DockPanel.SetDock(progress, Dock.Right);
        header.Children.Add(progress); header.Children.Add(delete); header.Children.Add(rename); header.Children.Add(create); header.Children.Add(groups);
        root.Children.Add(header);
        var footer = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 10, 0, 0) }; DockPanel.SetDock(footer, Dock.Bottom);
        var selected = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray };
        var addGroup = new Button { Content = "Add to Collection", IsEnabled = false };
        var removeGroup = new Button { Content = "Remove from Collection", Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
        var add = new Button { Content = "Attach", Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
        var close = new Button { Content = "Close", Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(addGroup); buttons.Children.Add(removeGroup); buttons.Children.Add(add); buttons.Children.Add(close);
        footer.Children.Add(selected); footer.Children.Add(buttons); root.Children.Add(footer);
        // Selection is keyed by (Source, Id, Revision), so two revisions of one picture are
        // separate entries. It is never cleared on reload, so a selection survives collection
        // switches and paging, and new tiles restore their checkbox from it.
        var chosen = new Dictionary<(string Source, Guid Id, int Revision), ImageLibraryItem>();
        var status = new TextBlock { Text = "Loading your pictures…", Margin = new Thickness(0, 14, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var retry = new Button { Content = "Retry", Margin = new Thickness(8, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        var statusRow = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 14, 0, 0) }; DockPanel.SetDock(statusRow, Dock.Bottom);
        statusRow.Children.Add(status); statusRow.Children.Add(retry); root.Children.Add(statusRow);
        var tiles = new WrapPanel();
        var scroll = new ScrollViewer { Content = tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        window.Content = root;
        close.Click += (_, _) => window.Close();
        // Every reset of the tile list increments generation. A Load compares its captured epoch
        // with it after each await and discards stale results.
        int generation = 0;
        string? cursor = null; var more = true; var loading = false; var mutating = false; var adding = false; var groupsLoading = false;
        // seen drops items that repeat across pages. checks maps each key to its visible checkbox
        // so selections can be cleared in code.
        var seen = new HashSet<(string Source, Guid Id, int Revision)>(); var checks = new Dictionary<(string Source, Guid Id, int Revision), CheckBox>();
        // Closing sets closed and cancels the token, which makes Current false for every pending
        // continuation and ends in-flight requests.
        window.Closed += (_, _) => { closed = true; stop.Cancel(); checks.Clear(); tiles.Children.Clear(); };
        // The origin chosen via "Open Original" is kept here and opened only after the modal loop
        // ends.
        ImageLibraryOrigin? destination = null;
        ImageLibraryItem? downloadedDestination = null;
        Guid? SelectedGroup() => groups.SelectedValue is Guid id ? id : null;
        void UpdateState()
        {
            // With a collection selected and two pictures chosen, every button is enabled and the
            // footer reads "2 selected". While adding or mutating, everything except Close is
            // disabled.
            var idle = !adding && !mutating; groups.IsEnabled = create.IsEnabled = idle; rename.IsEnabled = delete.IsEnabled = idle && SelectedGroup() is not null;
            removeGroup.IsEnabled = idle && SelectedGroup() is not null && chosen.Count > 0; addGroup.IsEnabled = idle && SelectedGroup() is not null && chosen.Count > 0; add.IsEnabled = idle && chosen.Count > 0; selected.Text = chosen.Count == 0 ? "" : chosen.Count + " selected";
        }
        // Loads one page of up to 40 pictures for the selected collection. It returns at once
        // while another load, attach or edit is running, or when no pages remain. The epoch
        // snapshot lets it detect a reset that happens during its awaits.
        async Task Load()
        {
            if (loading || adding || mutating || !more || !Current()) return;
            loading = true;
            var epoch = generation;
            var selectedGroup = SelectedGroup();
            retry.Visibility = Visibility.Collapsed; progress.Visibility = Visibility.Visible; status.Text = "Loading pictures…";
            try
            {
                // The first page of collection g requests "api/images/library?take=40&groupId=g",
                // and later pages append "&before=" with the escaped cursor. "All Pictures" omits
                // groupId.
                var page = await client.Get<ImageLibraryPage>("api/images/library?take=40" + (selectedGroup is null ? "" : "&groupId=" + selectedGroup) + (cursor is null ? "" : "&before=" + Uri.EscapeDataString(cursor)), stop.Token);
                if (!Current() || epoch != generation) return;
                // A null or empty NextCursor ends paging. Later Load calls then return immediately
                // until a reset sets more back to true.
                cursor = page.NextCursor; more = !string.IsNullOrEmpty(cursor);
                foreach (var item in page.Items)
                {
                    var key = (item.Source, item.Id, item.Revision);
                    if (!seen.Add(key)) continue;
                    var tile = new StackPanel { Width = 155, Margin = new Thickness(5) };
                    var picture = new Image { Height = 110, Stretch = Stretch.Uniform }; var original = new Button { Content = picture, Padding = new Thickness(3), ToolTip = "Open Original", HorizontalAlignment = HorizontalAlignment.Stretch }; AutomationProperties.SetName(original, "Open original " + item.Name); tile.Children.Add(original);
                    // The checkbox starts checked if the picture was selected before the list was
                    // rebuilt.
                    var included = new CheckBox { Content = new TextBlock { Text = item.Name, TextWrapping = TextWrapping.Wrap }, IsChecked = chosen.ContainsKey(key), ToolTip = item.UploadedAtUtc.ToLocalTime().ToString("g") };
                    tile.Children.Add(included);
                    checks[key] = included; tiles.Children.Add(tile);
                    included.Checked += (_, _) => { chosen[key] = item; UpdateState(); }; included.Unchecked += (_, _) => { chosen.Remove(key); UpdateState(); };
                    // Fetches the origin for this exact revision. On success it records the result
                    // and closes the window, and the origin is opened after ShowDialog returns.
                    original.Click += async (_, _) =>
                    {
                        if (!Current() || adding || mutating) return;
                        original.IsEnabled = false;
                        try
                        {
                            var location = await client.Get<ImageLibraryOrigin>("api/images/library/" + Uri.EscapeDataString(item.Source) + "/" + item.Id + "/origin?revision=" + item.Revision, stop.Token);
                            if (Current()) { destination = location; downloadedDestination = item; window.Close(); }
                        }
                        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                        catch (Exception ex) when (Current()) { status.Text = "The original is no longer available. " + Friendly(ex); }
                        finally { if (Current()) original.IsEnabled = true; }
                    };
                    // Previews are fetched one at a time inside the page loop, and each buffer is
                    // zeroed after decoding. A reset during a preview returns early and abandons
                    // the rest of the page; the outer finally then sees the changed generation and
                    // starts a fresh Load. A failed preview only sets a tooltip, and the tile
                    // stays usable.
                    var preview = Array.Empty<byte>();
                    try
                    {
                        preview = await client.GetBytes(ImageUrl(item, true), stop.Token);
                        var source = await DecodeAttachment(preview, true);
                        if (!Current() || epoch != generation) return;
                        picture.Source = source;
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                    catch { if (Current() && epoch == generation) picture.ToolTip = "Preview unavailable. You can still try opening the original."; }
                    finally { CryptographicOperations.ZeroMemory(preview); }
                }
                // Re-checked because the final preview await may have overlapped a reset or the
                // window closing.
                if (!Current() || epoch != generation) return;
                // seen counts every picture loaded since the last reset, so the "no pictures" text
                // appears only when the collection produced nothing at all.
                status.Text = seen.Count == 0 ? "No available pictures in this collection." : more ? "Scroll for more pictures." : "All available pictures loaded.";
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { if (Current() && epoch == generation) { status.Text = "Could not load your pictures. " + Friendly(ex); retry.Visibility = Visibility.Visible; } }
            finally { loading = false; if (Current()) { progress.Visibility = Visibility.Collapsed; UpdateState(); if (epoch != generation) _ = Load(); } }
        }
        // Fetches the collection list and rebuilds the combo box, selecting selectId if given and
        // otherwise "All Pictures". It then resets paging and loads. Errors from the fetch
        // propagate to the caller.
        async Task LoadGroups(Guid? selectId)
        {
            var result = await client.Get<ImageLibraryGroups>("api/images/library/groups", stop.Token);
            if (!Current()) return;
            // Set only after the fetch, so that clearing, filling and selecting items does not
            // trigger SelectionChanged's own reset and a duplicate load.
            groupsLoading = true;
            try
            {
                groups.Items.Clear(); groups.Items.Add(new ComboBoxItem { Content = "All Pictures" });
                foreach (var group in result.Items) groups.Items.Add(new ComboBoxItem { Content = group.Name, Tag = group.Id });
                groups.SelectedIndex = 0;
                if (selectId is { } groupId) groups.SelectedValue = groupId;
            }
            finally { groupsLoading = false; }
            // This reset runs even when the selection did not change, because a rename, delete or
            // creation can change which pictures belong to the view.
            generation++; cursor = null; more = true; seen.Clear(); checks.Clear(); tiles.Children.Clear(); UpdateState();
            await Load();
        }
        // Runs one collection edit at a time. Any Load called inside the action, including the one
        // in LoadGroups, returns immediately because mutating is set, so the real reload happens
        // in the finally once mutating is false. On failure, chosen is left as it was.
        async Task Mutate(Func<Task> action)
        {
            if (mutating || adding || !Current()) return;
            mutating = true; UpdateState(); progress.Visibility = Visibility.Visible;
            try { await action(); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { if (Current()) status.Text = Friendly(ex) + " Your selection is kept."; }
            finally
            {
                mutating = false;
                if (Current()) { progress.Visibility = Visibility.Collapsed; UpdateState(); await Load(); }
            }
        }
        // A user's change of collection clears the tiles and paging. The selection in chosen is
        // kept.
        groups.SelectionChanged += async (_, _) =>
        {
            if (groupsLoading || !Current()) return;
            generation++; cursor = null; more = true; seen.Clear(); checks.Clear(); tiles.Children.Clear(); UpdateState(); await Load();
        };
        create.Click += async (_, _) =>
        {
            // A null name means the dialog was dismissed, and nothing is sent.
            var name = PictureCollectionName(window, "New Collection", "");
            if (name is null) return;
            await Mutate(async () =>
            {
                var group = await client.Post<ImageLibraryGroup>("api/images/library/groups", new { name }, stop.Token);
                await LoadGroups(group.Id);
            });
        };
        rename.Click += async (_, _) =>
        {
            if (SelectedGroup() is not { } id) return;
            // The dialog opens with the current collection name filled in.
            var name = PictureCollectionName(window, "Rename Collection", (groups.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "");
            if (name is null) return;
            await Mutate(async () =>
            {
                await client.Post("api/images/library/groups/" + id + "/rename", new { name }, stop.Token);
                await LoadGroups(id);
            });
        };
        delete.Click += async (_, _) =>
        {
            if (SelectedGroup() is not { } id || !ConfirmDeletePictureCollection(window)) return;
            await Mutate(async () =>
            {
                await client.Post("api/images/library/groups/" + id + "/delete", new { }, stop.Token);
                // The deleted collection no longer exists, so the list is rebuilt with "All
                // Pictures" selected.
                await LoadGroups(null);
            });
        };
        // Sends every selected picture to the selected collection with add set to the given flag,
        // then clears the selection. After a removal the tiles and paging are reset so the removed
        // pictures disappear; the reload itself happens in Mutate's finally.
        async Task ChangeMembership(bool included)
        {
            if (SelectedGroup() is not { } id) return;
            await Mutate(async () =>
            {
                await client.Post("api/images/library/groups/" + id + "/pictures", new
                {
                    add = included,
                    pictures = chosen.Values.Select(x => new { source = x.Source, id = x.Id, revision = x.Revision }).ToArray()
                }, stop.Token);
                chosen.Clear();
                // Unchecking fires each Unchecked handler, which removes from chosen again and
                // refreshes the buttons; chosen is already empty by then.
                foreach (var check in checks.Values) check.IsChecked = false;
                if (SelectedGroup() is not null && !included)
                { generation++; cursor = null; more = true; seen.Clear(); checks.Clear(); tiles.Children.Clear(); }
            });
        }
        addGroup.Click += async (_, _) => await ChangeMembership(true);
        removeGroup.Click += async (_, _) => await ChangeMembership(false);
        window.Loaded += async (_, _) =>
        {
            // The first Loaded builds the collection list, which also loads the first page. If the
            // list already has items, only a page load is needed.
            if (groups.Items.Count == 0) try { await LoadGroups(null); } catch (Exception ex) { if (Current()) status.Text = Friendly(ex); }
            else await Load();
        };
        // Fetches the next page when the user scrolls down and comes within 180 pixels of the
        // bottom. Load ignores the call while a load is running or no pages remain.
        scroll.ScrollChanged += async (_, e) => { if (e.VerticalChange > 0 && scroll.ScrollableHeight - scroll.VerticalOffset < 180) await Load(); };
        // Attaches the selected pictures one after another from a snapshot of chosen. Each success
        // unchecks its picture, so when a later one fails, only the pictures not yet attached stay
        // selected. The window closes after all succeed.
        add.Click += async (_, _) =>
        {
            if (attach == null || adding || mutating || !Current()) return;
            adding = true; UpdateState(); tiles.IsEnabled = false;
            try
            {
                foreach (var item in chosen.Values.ToArray())
                {
                    if (!Current()) return;
                    status.Text = "Adding " + item.Name + "…";
                    var bytes = Array.Empty<byte>();
                    try
                    {
                        bytes = await client.GetBytes(ImageUrl(item, false), stop.Token);
                        // Rejects downloads larger than LocalAttachments.MaximumBytes before they
                        // are handed to the callback; the finally still zeroes the buffer.
                        if (bytes.Length > LocalAttachments.MaximumBytes) throw new InvalidOperationException("Images must be no larger than 10 MB.");
                        if (!Current()) return;
                        // Current is passed as galleryCurrent so the callback can abandon its
                        // staged draft if the picker closes partway through.
                        await attach(bytes, item.Name, Current);
                        var key = (item.Source, item.Id, item.Revision);
                        chosen.Remove(key); if (checks.TryGetValue(key, out var check)) check.IsChecked = false;
                    }
                    finally { CryptographicOperations.ZeroMemory(bytes); }
                }
                if (Current()) window.Close();
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception ex) { if (Current()) status.Text = "Could not add this picture. " + Friendly(ex); }
            finally { adding = false; if (!closed) { tiles.IsEnabled = true; UpdateState(); } }
        };
        // Retry rebuilds the collection list as well, because a failed first load may have left
        // the combo box empty.
        retry.Click += async (_, _) => { try { await LoadGroups(null); } catch (Exception ex) { if (Current()) { status.Text = Friendly(ex); retry.Visibility = Visibility.Visible; } } };
        // Blocks until the window closes, whether through Close, Escape, a finished attach or
        // "Open Original".
        window.ShowDialog();
        // Opens the recorded origin only after the dialog has closed, and does not await it. It
        // uses the client and user captured when the picker opened.
        if (destination is { } origin && downloadedDestination is { } image && client is not null) _ = OpenPictureOrigin(origin, image, client, user);
    }
}
