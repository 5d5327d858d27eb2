/*
 * Maintains read and delivery receipts for direct messages, and unseen-message badges on discovery
 * tag buttons, for the main window. RefreshDirectReceipts first acknowledges delivery of incoming
 * history entries. It then loads receipt preferences through the 15-second cache in
 * LoadReceiptPreferencesFor and acknowledges reads only for rows whose bubbles have been fully
 * exposed on screen. Finally it fetches statuses for the user's own sent rows, which
 * DirectReceiptCaption turns into captions. After each server call or store save the receipt code
 * rechecks IsCurrentClient, so results for a replaced account or client are dropped. A timer polls
 * badge counts for tag buttons scrolled into view, and a generation counter lets
 * ResetDiscoveryChatActivity void a request already in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valbenix.Desktop;

public partial class MainWindow
{
	/// <summary>
	/// Returns null when the client is no longer current, when a preference change is under way, or
	/// when another load holds the gate. On success it refreshes the cache fields and the checkbox
	/// together.
	/// </summary>
	private async Task<ReceiptPreferences?> LoadReceiptPreferencesFor(Account owner, ApiClient client, bool force = false)
	{
		if (!IsCurrentClient(owner, client) || receiptPreferenceChanging) return null;
		// The cache is reused only for the same user and the same client instance. A call 10
		// seconds after the last check returns the cached object, while one 16 seconds after goes
		// to the server.
		if (!force && receiptPreferenceOwner == owner.UserId && receiptPreferenceClient == client && DateTime.UtcNow - receiptPreferencesChecked < TimeSpan.FromSeconds(15)) return receiptPreferences;
		// WaitAsync(0) fails at once if another load is running, so concurrent callers get null
		// instead of queueing behind it.
		if (!await receiptPreferenceGate.WaitAsync(0)) return null;
		try
		{
			using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
			ReceiptPreferences preferences = await client.Get<ReceiptPreferences>("api/receipt-preferences", timeout.Token);
			// The account or client may have changed, or a preference change may have started,
			// while the request ran; stale preferences must not overwrite the cache.
			if (!IsCurrentClient(owner, client) || receiptPreferenceChanging) return null;
			receiptPreferences = preferences;
			receiptPreferenceOwner = owner.UserId;
			receiptPreferenceClient = client;
			receiptPreferencesChecked = DateTime.UtcNow;
			shareReadReceipts.IsChecked = preferences.ShareReadReceipts;
			shareReadReceipts.IsEnabled = true;
			return preferences;
		}
		catch (Exception exception) { if (IsCurrentClient(owner, client)) receiptPreferenceStatus.Text = "Read-receipt settings could not load. " + Friendly(exception); return null; }
		finally { receiptPreferenceGate.Release(); }
	}
	/// <summary>
	/// A new ApiClient for the same user does not count as current, because the client is compared
	/// by reference.
	/// </summary>
	private bool IsCurrentClient(Account owner, ApiClient client) => account?.UserId == owner.UserId && ReferenceEquals(api, client);
	private string DirectReceiptCaption(HistoryEntry entry)
	{
		// Captions apply only to the current user's own server-history rows that are neither
		// pending nor cancelled.
		if (account?.UserId != entry.From || !entry.ServerHistory || entry.PendingSend || entry.SendCancelled) return "";
		// A status recorded for another revision does not apply. For example, a status for
		// revision 2 on an entry now at revision 3 gives "Sent".
		if (!directReceiptStatuses.TryGetValue(entry.Id, out MessageReceiptStatus? status) || status.Revision != entry.Revision) return "Sent";
		return status.ReadCount > 0 ? "Read" : status.DeliveredCount > 0 ? "Delivered" : "Sent";
	}
	/// <summary>
	/// Depth-first search that returns the first element named MessageBubble, checking the parent
	/// itself before its children in order.
	/// </summary>
	private static FrameworkElement? ReceiptBubble(DependencyObject parent)
	{
		if (parent is FrameworkElement element && element.Name == "MessageBubble") return element;
		for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++) if (ReceiptBubble(VisualTreeHelper.GetChild(parent, index)) is FrameworkElement child) return child;
		return null;
	}
	/// <summary>
	/// Only containers the virtualizing panel has generated are included, capped at 512. An empty
	/// array is returned when no panel is found.
	/// </summary>
	private ConversationMessage[] RealizedReceiptRows() => GenderFindVisual<VirtualizingStackPanel>(ConversationList)?.Children.OfType<ListBoxItem>().Take(512).Select(item => item.DataContext).OfType<ConversationMessage>().ToArray() ?? [];
	/// <summary>
	/// Returns true only once the whole bubble height has been seen at full width, possibly across
	/// several scroll positions that together cover it.
	/// </summary>
	private bool DirectReceiptVisible(ConversationMessage row)
	{
		if (attachmentOverlay != null || !ConversationWorkspace.IsVisible || !ConversationIsVisible || !row.CanDisplayContent || row.Entry.ContentHeld || row.Entry.ContentBlocked || row.Entry.DeletePending || row.Entry.PendingAck || row.Entry.SendCancelled) return false;
		if (row.Entry.Attachment != null && (!row.CanDisplayAttachment || row.Entry.ImagesHeld || row.Entry.ImagesBlocked || row.Entry.Attachment.Held || row.Entry.Attachment.Blocked || row.AttachmentPicture == null)) return false;
		if (ConversationList.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement container || !container.IsVisible || container.ActualHeight <= 0) return false;
		ScrollViewer? scroll = FindScroll(ConversationList);
		if (scroll == null || scroll.ActualHeight <= 0) return false;
		try
		{
			FrameworkElement? bubble = ReceiptBubble(container);
			if (bubble == null || !bubble.IsVisible) return false;
			// Bubble bounds are mapped into the scroll viewer's coordinates so they can be clipped
			// against its viewport.
			Rect bubbleBounds = bubble.TransformToAncestor(scroll).TransformBounds(new Rect(0, 0, bubble.ActualWidth, bubble.ActualHeight));
			Rect visible = Rect.Intersect(bubbleBounds, new Rect(0, 0, scroll.ActualWidth, scroll.ActualHeight));
			// Up to 1 pixel of horizontal clipping is tolerated.
			if (visible.IsEmpty || visible.Width < bubble.ActualWidth - 1) return false;
			var key = (row.Entry.Id, row.Entry.Revision);
			// Exposure is kept per message id and revision. It restarts when the bubble height
			// changes by more than 1 pixel, since earlier ranges were measured against a different
			// layout.
			if (!directReceiptExposure.TryGetValue(key, out RoomReceiptExposure? exposure) || Math.Abs(exposure.Height - bubble.ActualHeight) > 1) directReceiptExposure[key] = exposure = new RoomReceiptExposure { Height = bubble.ActualHeight };
			// Records the visible slice in bubble coordinates. For a 300-high bubble with its top
			// at -100 in a 400-high viewer, the slice is (100, 300); with its top at 250, it is
			// (0, 150).
			exposure.Ranges.Add((Math.Max(0, -bubbleBounds.Top), Math.Min(bubble.ActualHeight, scroll.ActualHeight - bubbleBounds.Top)));
			List<(double Top, double Bottom)> merged = [];
			foreach ((double top, double bottom) in exposure.Ranges.OrderBy(r => r.Top))
			{
				// Slices that overlap or lie within 1 pixel are merged, so (0, 150) and (100, 300)
				// become (0, 300) and satisfy the check below.
				if (merged.Count > 0 && top <= merged[^1].Bottom + 1) merged[^1] = (merged[^1].Top, Math.Max(merged[^1].Bottom, bottom));
				else merged.Add((top, bottom));
			}
			exposure.Ranges = merged;
			return merged.Count == 1 && merged[0].Top <= 1 && merged[0].Bottom >= bubble.ActualHeight - 1;
		}
		catch (InvalidOperationException) { return false; }
	}
	private async Task RefreshDirectReceipts()
	{
		Account? owner = account;
		ApiClient? client = api;
		LocalStore? store = local;
		// The busy flag stops overlapping refreshes. Account, client and store are read once so
		// that every later check compares against this snapshot.
		if (directReceiptBusy || owner == null || client == null || store == null) return;
		directReceiptBusy = true;
		try
		{
			// Cached statuses and acknowledgement keys belong to one user, so they are discarded
			// when the signed-in user changes.
			if (directReceiptOwner != owner.UserId)
			{
				directReceiptStatuses.Clear();
				directDeliveredAcknowledged.Clear();
				directReadAcknowledged.Clear();
				directReceiptOwner = owner.UserId;
			}
			List<HistoryEntry> incoming = [];
			if (directChatOwner == null)
			{
				int count = store.Data.History.Count;
				HashSet<(Guid Id, int Revision)> selected = [];
				// Skips the user's own entries, unavailable entries, and id/revision pairs already
				// chosen. It scans back through up to 512 versions with the same sender, recipient
				// and id, and drops the entry when any eligible version has a higher revision.
				void addIfIncomingCurrent(HistoryEntry entry, Account account, LocalStore local, List<HistoryEntry> received, HashSet<(Guid Id, int Revision)> chosen)
				{
					if (entry.From == account.UserId || entry.ContentHeld || entry.ContentBlocked || entry.DeletePending || entry.PendingAck) return;
					if (chosen.Contains((entry.Id, entry.Revision))) return;
					int versions = 0;
					for (int index = local.Data.History.Count - 1; index >= 0 && versions < 512; index--)
					{
						HistoryEntry candidate = local.Data.History[index];
						if (candidate.From != entry.From || candidate.To != entry.To || candidate.Id != entry.Id) continue;
						versions++;
						if (chosen.Contains((candidate.Id, candidate.Revision))) continue;
						if (candidate.ContentHeld || candidate.ContentBlocked || candidate.DeletePending || candidate.PendingAck || candidate.SendCancelled) continue;
						if (candidate.Revision > entry.Revision) return;
					}
					CollectDeliveredReceipt(entry, account, chosen, received);
				}
				// Keep live receipts responsive even if later rows are large attachment broadcast rows.
				for (int index = count - 1; index >= Math.Max(0, count - 50) && incoming.Count < 25; index--) addIfIncomingCurrent(store.Data.History[index], owner, store, incoming, selected);
				// A cursor walks the whole history 50 entries per refresh and wraps to 0. With 120
				// entries and the cursor at 100, this run scans 100–119 and then 0–29, leaving the
				// cursor at 30.
				for (int scan = 0; scan < Math.Min(50, count) && incoming.Count < 50; scan++)
				{
					if (directReceiptScan >= count) directReceiptScan = 0;
					addIfIncomingCurrent(store.Data.History[directReceiptScan++], owner, store, incoming, selected);
				}
			}
			if (incoming.Count > 0)
			{
				// These are delivery acknowledgements, so the read flag is false.
				var acknowledgements = incoming.Select(x => (Sender: x.From, Ack: new MessageReceiptAck(x.Id, x.Revision, false))).ToArray();
				// The projection is saved before any acknowledgement is posted.
				await store.SaveReceiptProjectionAsync("direct", incoming.Select(x => new { x.Id, x.Revision, x.From, x.To, x.Text, x.At, x.Attachment, x.ImagesHeld, x.ImagesBlocked }).ToArray());
				if (!IsCurrentClient(owner, client)) return;
				// One post is made per sender, each with its own 10-second timeout. If one post
				// throws, the senders after it are not acknowledged on this run.
				foreach (var batch in acknowledgements.GroupBy(x => x.Sender))
				{
					using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
					await client.Post($"api/message-receipts/direct/{batch.Key}/ack", new ReceiptAcknowledgement([.. batch.Select(x => x.Ack)], 0), timeout.Token);
					if (!IsCurrentClient(owner, client)) return;
					foreach (var receipt in batch) directDeliveredAcknowledged.Add($"{receipt.Ack.MessageId}:{receipt.Ack.Revision}");
				}
			}
			// Not forced, so the cached preferences may be used. When this returns null, read
			// receipts are skipped.
			ReceiptPreferences? preferences = await LoadReceiptPreferencesFor(owner, client, false);
			if (!IsCurrentClient(owner, client)) return;
			Friend? friend = FriendsList.SelectedItem as Friend;
			if (friend == null || AppView.SelectedItem != ConversationTab) return;
			ConversationMessage[] rows = RealizedReceiptRows();
			// Exposure gathered under a different preference revision is discarded.
			if (directExposurePreference != preferences?.Revision)
			{
				directReceiptExposure.Clear();
				directExposurePreference = preferences?.Revision ?? -1;
			}
			if (preferences?.ShareReadReceipts == true && preferences.EnabledAtUtc is DateTime enabledAt)
			{
				ConversationMessage[] read = rows.Where(x => ReadReceiptPending(x, friend, enabledAt, preferences)).Take(50).ToArray();
				if (read.Length > 0)
				{
					// Revisions are captured before the await so the acknowledgement reports the
					// revision that was saved.
					var readVersions = read.ToDictionary(x => x.Entry.Id, x => x.Entry.Revision);
					await store.SaveReceiptProjectionAsync("direct-read", read.Select(x => new { x.Entry.Id, x.Entry.Revision, x.Entry.Text, x.Entry.Attachment }).ToArray());
					// Nothing is posted if the selected friend, conversation visibility,
					// preference state or client changed during the save.
					if (!IsCurrentClient(owner, client) || receiptPreferenceChanging || !ConversationIsVisible || (FriendsList.SelectedItem as Friend)?.UserId != friend.UserId) return;
					// Visibility is checked only after the save. Each call also adds to the row's
					// exposure record.
					read = read.Where(x => DirectReceiptVisible(x)).ToArray();
					if (read.Length > 0)
					{
						using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
						await client.Post($"api/message-receipts/direct/{friend.UserId}/ack", new ReceiptAcknowledgement([.. read.Select(x => new MessageReceiptAck(x.Entry.Id, readVersions[x.Entry.Id], true))], preferences.Revision), timeout.Token);
						if (!IsCurrentClient(owner, client)) return;
						foreach (ConversationMessage row in read) directReadAcknowledged.Add($"{row.Entry.Id}:{readVersions[row.Entry.Id]}:{preferences.Revision}");
					}
				}
			}
			// Every row left after the filter has Sent true, so the effective order is by At,
			// newest first, up to 50 ids.
			List<Guid> sent = [.. rows.Where(x => x.Sent && x.Entry.ServerHistory && !x.Entry.PendingSend && !x.Entry.SendCancelled).OrderByDescending(x => x.Sent).ThenByDescending(x => x.Entry.At).Take(50).Select(x => x.Entry.Id)];
			if (sent.Count == 0) return;
			using CancellationTokenSource statusTimeout = new(TimeSpan.FromSeconds(10));
			MessageReceiptPage statuses = await client.Post<MessageReceiptPage>($"api/message-receipts/direct/{friend.UserId}/status", new ReceiptStatusRequest(sent), statusTimeout.Token);
			if (!IsCurrentClient(owner, client)) return;
			// Ids missing from the response lose their old status, so their caption falls back to
			// "Sent".
			foreach (Guid id in sent) directReceiptStatuses.Remove(id);
			foreach (MessageReceiptStatus status in statuses.Items) directReceiptStatuses[status.MessageId] = status;
			foreach (ConversationMessage row in RealizedReceiptRows()) row.DeliveryCaption = DirectReceiptCaption(row.Entry);
		}
		catch (Exception)
		{
			// After any failure for the current client, all statuses are cleared and the captions
			// recomputed.
			if (IsCurrentClient(owner, client))
			{
				directReceiptStatuses.Clear();
				foreach (ConversationMessage visibleRow in RealizedReceiptRows()) visibleRow.DeliveryCaption = DirectReceiptCaption(visibleRow.Entry);
			}
		}
		finally { directReceiptBusy = false; }
	}
	private void InitializeDiscoveryChatActivity()
	{
		// Each timer tick attempts a refresh, and closing the window stops the timer and voids any
		// request in flight.
		discoveryChatTimer.Tick += async (_, _) => await RefreshDiscoveryChatActivity();
		discoveryChatTimer.Start();
		Closed += (_, _) => {
			discoveryChatTimer.Stop();
			ResetDiscoveryChatActivity();
		};
	}
	private void ResetDiscoveryChatActivity()
	{
		// A bumped generation makes a running refresh discard its counts and leave the busy flag
		// alone. Clearing the last-attempt time lets the next tick run without the 2-second wait.
		discoveryChatGeneration++;
		discoveryChatCancellation?.Cancel();
		discoveryChatButtons.Clear();
		discoveryChatBusy = false;
		discoveryChatLastAttempt = default;
	}
	private FrameworkElement CreateDiscoveryPublicChatsButton(string key, string label)
	{
		StackPanel wrapper = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
		Button button = new()
		{
			Content = "Public Chats",
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
			MinHeight = 0,
			Padding = new Thickness(4, 0, 4, 0),
			Margin = new Thickness(0),
			ToolTip = "See public chats for #" + label
		};
		TextBlock count = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		// A Hidden badge still takes its layout space, so showing it later does not shift the
		// button.
		Border indicator = new() { Child = count, Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.FromRgb(45, 106, 79)), Margin = new Thickness(5, 0, 0, 0), Visibility = Visibility.Hidden };
		wrapper.Children.Add(button);
		wrapper.Children.Add(indicator);
		AutomationProperties.SetName(button, "Public chats for " + label);
		// Registering under a key that is already present replaces the earlier button's entry.
		discoveryChatButtons[key] = (button, indicator, count, label);
		button.Click += async (_, _) => {
			await OpenDiscoveryTag(key, label);
			discoveryRecentChats.BringIntoView();
		};
		return wrapper;
	}
	private async Task RefreshDiscoveryChatActivity()
	{
		Account? owner = account;
		ApiClient? client = api;
		// Requests are spaced at least 2 seconds apart and only run while the discovery tab is
		// selected.
		if (owner == null || client == null || !discoveryTab.IsSelected || discoveryChatBusy || DateTime.UtcNow - discoveryChatLastAttempt < TimeSpan.FromSeconds(2)) return;
		List<string> visible = [];
		foreach ((string key, (Button button, Border indicator, TextBlock count, _)) in discoveryChatButtons)
		{
			if (button.IsVisible && button.IsArrangeValid)
			{
				Rect bounds = button.TransformToAncestor(discoveryTagScroll).TransformBounds(new Rect(button.RenderSize));
				// A button counts as visible when any part of it overlaps the scroll viewport
				// vertically. At most 100 keys are sent.
				if (bounds.Bottom >= 0 && bounds.Top <= discoveryTagScroll.ActualHeight) visible.Add(key);
				if (visible.Count == 100) break;
			}
		}
		if (visible.Count == 0) return;
		// The attempt time is stamped only when there is something to request.
		discoveryChatLastAttempt = DateTime.UtcNow;
		discoveryChatBusy = true;
		int generation = discoveryChatGeneration;
		CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(15));
		// The source is stored so that ResetDiscoveryChatActivity can cancel it.
		discoveryChatCancellation = cancellation;
		try
		{
			Dictionary<string, int> counts = await client.Post<Dictionary<string, int>>("api/rooms/topics/activity-counts", new InterestTagCountRequest(visible), cancellation.Token);
			if (account?.UserId != owner.UserId || api != client || generation != discoveryChatGeneration) return;
			foreach (string key in visible)
			{
				if (discoveryChatButtons.TryGetValue(key, out (Button Button, Border Indicator, TextBlock Count, string DisplayTag) item))
				{
					// Missing keys and negative counts show 0. A count of 12 shows "10+" with
					// "More than 10 unseen messages", and a count of 1 reads "1 unseen message".
					int unseen = Math.Max(0, counts.GetValueOrDefault(key));
					string unseenTooltip = unseen > 10 ? "More than 10 unseen messages" : unseen + " unseen " + (unseen == 1 ? "message" : "messages");
					item.Count.Text = unseen > 10 ? "10+" : unseen.ToString();
					item.Indicator.Visibility = unseen > 0 ? Visibility.Visible : Visibility.Hidden;
					item.Indicator.ToolTip = unseenTooltip + " in public chats for #" + item.DisplayTag;
					AutomationProperties.SetName(item.Indicator, unseenTooltip + " in public chats for " + item.DisplayTag);
					item.Button.ToolTip = unseen > 0 ? unseenTooltip + " in public chats for #" + item.DisplayTag : "See public chats for #" + item.DisplayTag;
					AutomationProperties.SetName(item.Button, "Public chats for " + item.DisplayTag + (unseen > 0 ? ", " + unseenTooltip : ""));
				}
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception) { }
		finally
		{
			// After a reset the busy flag has already been cleared. The current source is released
			// only if no newer request has replaced it.
			if (generation == discoveryChatGeneration) discoveryChatBusy = false;
			if (discoveryChatCancellation == cancellation) discoveryChatCancellation = null;
			cancellation.Dispose();
		}
	}
}
