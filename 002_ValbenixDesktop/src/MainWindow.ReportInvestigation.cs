/*
 * Builds the moderation, reaction-notification, report and retained-history pieces of the main
 * window, each as a small state class whose methods are wired as event handlers. The investigation
 * panel pages through posts around a reported message with Recent, Earlier and Later buttons,
 * keeping oldest and newest cursors, and removes a post only after a second confirming click.
 * Reaction rows mark a notification as seen once its button has stayed inside its scroll viewer
 * for 750 ms. Report cards dismiss the user's own reports and update the local cache. The
 * retained-history loader fetches left chats 30 at a time from a button or from scrolling near the
 * bottom. Most handlers check a current() predicate or the window's account and api again after
 * each await, and drop results when that check fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Valbenix.Desktop
{
public partial class MainWindow : Window
{
	/// <summary>
	/// Per-report state for one investigation panel. The buttons, status text and rows are created
	/// once by PublicInvestigationContext, and every page load rewrites them.
	/// </summary>
	private sealed class InvestigationContext
	{
		/// <summary>
		/// True while LoadAsync runs, so further clicks return at once instead of starting
		/// overlapping requests.
		/// </summary>
		public bool loading;

		/// <summary>
		/// Caller-supplied predicate; whenever it returns false, results and errors are not written
		/// into this panel.
		/// </summary>
		public Func<bool> current;

		public MainWindow window;

		public PublicModerationReport report;

		public TextBlock status;

		public Button recent;

		public Button earlier;

		public Button later;

		public ApiClient client;

		/// <summary>
		/// Cursors taken from the last non-empty page; a value of 0 keeps the matching Earlier or
		/// Later button disabled.
		/// </summary>
		public long oldest;

		public long newest;

		public StackPanel rows;

		/// <summary>
		/// A negative direction sends before=oldest, a positive one sends after=newest, and 0 sends
		/// both as 0 for the most recent posts. For example, with oldest 120 and direction -1 the
		/// query ends before=120&amp;after=0.
		/// </summary>
		internal async Task LoadAsync(int direction)
		{
			if (loading || !current())
			{
				return;
			}
			// The window's selected report must still be this one, so a page is never loaded
			// against a report the moderator has moved away from.
			if (window.selectedModerationReportId != report.Id)
			{
				status.Text = "Select this report again before reviewing its investigation.";
				return;
			}
			loading = true;
			// All three buttons stay disabled during the request; the finally block enables them
			// again from the new cursors.
			earlier.IsEnabled = later.IsEnabled = false;
			recent.IsEnabled = false;
			status.Text = "Loading investigation context…";
			try
			{
				PublicInvestigationPage page = await client.Get<PublicInvestigationPage>($"api/moderation/rooms/{report.RoomId}/context?reportId={report.Id}&before={((direction < 0) ? oldest : 0)}&after={((direction > 0) ? newest : 0)}");
				if (!current())
				{
					return;
				}
				// Each page replaces the list; it is not appended to the posts already shown.
				rows.Children.Clear();
				foreach (PublicInvestigationMessage item in page.Items)
				{
					StackPanel stackPanel = new StackPanel();
					stackPanel.Children.Add(AdminText($"{item.SenderName} · {item.CreatedAtUtc.ToLocalTime():g}" + (item.Deleted ? " · Deleted" : ""), true));
					foreach (MessageVersion version in item.Versions)
					{
						stackPanel.Children.Add(AdminText($"Revision {version.Revision}", true));
						stackPanel.Children.Add(AdminText(version.Text, false));
					}
					Button button = RoomButton("Remove Post");
					button.IsEnabled = !item.Deleted;
					// Captured separately for each row: the first click only changes the label,
					// and the second sends the delete.
					bool confirm = false;
					button.Click += async delegate
					{
						if (current())
						{
							if (confirm)
							{
								button.IsEnabled = false;
								try
								{
									// The reportId in the query ties the removal to the report
									// under review.
									await client.Delete($"api/moderation/rooms/{item.RoomId}/messages/{item.Id}?reportId={report.Id}");
									if (current())
									{
										status.Text = "Post removed. This action is linked to the selected report.";
									}
								}
								catch (Exception ex)
								{
									if (current())
									{
										status.Text = Friendly(ex);
										// Re-enabled so the user can retry; confirm is still true,
										// so the next click deletes at once.
										button.IsEnabled = true;
									}
								}
							}
							else
							{
								confirm = true;
								button.Content = "Confirm Removal";
							}
						}
					};
					stackPanel.Children.Add(button);
					rows.Children.Add(AdminCard(stackPanel));
				}
				// An empty page keeps the previous cursors, so the user can still page back the
				// other way.
				if (page.Items.Count > 0)
				{
					oldest = page.Oldest;
					newest = page.Newest;
				}
				status.Text = ((page.Items.Count == 0) ? "No posts in this direction." : "These posts and versions are recorded in the investigation audit.");
			}
			catch (Exception ex2)
			{
				if (current())
				{
					status.Text = Friendly(ex2);
				}
			}
			finally
			{
				loading = false;
				if (current())
				{
					recent.IsEnabled = true;
					// With both cursors still 0 after an empty first load, only Recent stays
					// usable.
					earlier.IsEnabled = oldest > 0;
					later.IsEnabled = newest > 0;
				}
			}
		}

		internal async void OnRecentClick(object sender, RoutedEventArgs e)
		{
			await LoadAsync(0);
		}

		internal async void OnEarlierClick(object sender, RoutedEventArgs e)
		{
			await LoadAsync(-1);
		}

		internal async void OnLaterClick(object sender, RoutedEventArgs e)
		{
			await LoadAsync(1);
		}
	}

	/// <summary>
	/// Earlier and Later start disabled because no cursors exist until Recent has loaded a page.
	/// </summary>
	private FrameworkElement PublicInvestigationContext(PublicModerationReport report, ApiClient client, Func<bool> current)
	{
		InvestigationContext context = new InvestigationContext
		{
			current = current,
			window = this,
			report = report,
			client = client,
			status = AdminText("Open the surrounding posts to review this report in context. Viewed posts are recorded in the investigation audit.", false),
			recent = RoomButton("Recent Posts"),
			earlier = RoomButton("Earlier Posts"),
			later = RoomButton("Later Posts"),
			rows = new StackPanel()
		};
		context.earlier.IsEnabled = context.later.IsEnabled = false;
		context.recent.Click += context.OnRecentClick;
		context.earlier.Click += context.OnEarlierClick;
		context.later.Click += context.OnLaterClick;
		StackPanel panel = new StackPanel();
		panel.Children.Add(AdminText("Investigation Context", true));
		panel.Children.Add(new WrapPanel { Children = { context.recent, context.earlier, context.later } });
		panel.Children.Add(context.status);
		panel.Children.Add(context.rows);
		return panel;
	}

	/// <summary>
	/// Shared data for reaction notifications from one head page. IsInHead treats every item as in
	/// the head unless the page HasMore; then only items with Sequence &gt;= head.Next count. For
	/// example, with Next 40, item 39 is excluded.
	/// </summary>
	private sealed class ReactionNotificationScope
	{
		public MessageReactionNotificationPage head;

		public Func<bool> current;

		public LocalStore store;

		public MainWindow window;

		public Guid owner;

		public ApiClient client;

		public Func<(MessageReactionNotification item, DateTime seen), bool> headFilter;

		internal bool IsInHead((MessageReactionNotification item, DateTime seen) x)
		{
			if (head.HasMore)
			{
				return x.item.Sequence >= head.Next;
			}
			return true;
		}
	}

	private sealed class ReactionNotificationItem
	{
		public MessageReactionNotification item;

		public ReactionNotificationScope scope;

		/// <summary>
		/// Notifies only while the scope is current and NotificationPolicy.Allows the actor at the
		/// current UTC time.
		/// </summary>
		internal bool ShouldNotify()
		{
			if (scope.current() && NotificationPolicy.Allows(scope.store.Data, item.ActorId, DateTime.UtcNow))
			{
				return true;
			}
			return false;
		}

		internal void Open()
		{
			// Opens only if the same user and the same ApiClient instance are still active.
			if (scope.window.account?.UserId == scope.owner && scope.window.api == scope.client)
			{
				scope.window.OpenReactionNotification(item);
			}
		}
	}

	// Brings the conversation holding the reacted-to message on screen.
	private Task<bool> OpenReactionNotification(MessageReactionNotification item) => OpenConversationNotification(item.Scope, item.ContextId);

	/// <summary>
	/// The "room" scope uses the room-specific path; any other scope falls back to the history path
	/// keyed by message id alone.
	/// </summary>
	private static string ReactionSeenPath(MessageReactionNotification item) =>
		item.Scope == "room" ? $"api/rooms/{item.ContextId}/messages/{item.MessageId}/reactions/seen" : $"api/history/{item.MessageId}/reactions/seen";

	private sealed class ReactionNotificationRow
	{
		public Func<bool> current;

		public MainWindow window;

		public MessageReactionNotification item;

		public Button button;

		public bool acknowledging;

		public bool acknowledged;

		internal async void OnOpenClick(object sender, RoutedEventArgs e)
		{
			if (current())
			{
				await window.OpenReactionNotification(item);
			}
		}

		/// <summary>
		/// Maps the button's bounds into its enclosing ScrollViewer and counts it visible if any
		/// part lies between 0 and ActualHeight. For example, Top -10 and Bottom 20 is visible, but
		/// Bottom 0 is not. An InvalidOperationException from the transform is treated as not
		/// visible.
		/// </summary>
		internal bool IsOnScreen()
		{
			if (!current() || !window.IsActive || !window.NotificationPanelVisible || !button.IsLoaded || !button.IsVisible)
			{
				return false;
			}
			if (!(FindVisualAncestor<ScrollViewer>(button) is ScrollViewer scrollViewer))
			{
				return false;
			}
			try
			{
				Rect clientRect = button.TransformToAncestor(scrollViewer).TransformBounds(new Rect(button.RenderSize));
				if (clientRect.Bottom <= 0.0)
				{
					return false;
				}
				if (clientRect.Top >= scrollViewer.ActualHeight)
				{
					return false;
				}
				return true;
			}
			catch (InvalidOperationException)
			{
				return false;
			}
		}

		/// <summary>
		/// The acknowledging and acknowledged flags stop duplicate posts. After a 750 ms wait the
		/// row is checked again, so rows only scrolled past are not marked seen. Failures are
		/// swallowed and acknowledged stays false, so a later load, visibility or window event
		/// retries.
		/// </summary>
		internal async Task AcknowledgeAsync()
		{
			if (acknowledging || acknowledged || !IsOnScreen())
			{
				return;
			}
			acknowledging = true;
			try
			{
				await Task.Delay(750);
				if (!IsOnScreen() || !(window.api is ApiClient apiClient))
				{
					return;
				}
				using CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8.0));
				// Sends the message revision with only this notification's id, under an 8-second
				// deadline.
				await apiClient.Post(ReactionSeenPath(item), new MessageReactionsSeen(item.MessageRevision, new List<Guid> { item.Id }), deadline.Token);
				if (current())
				{
					acknowledged = true;
				}
			}
			catch
			{
			}
			finally
			{
				acknowledging = false;
			}
		}

		internal async void OnLoaded(object sender, RoutedEventArgs e)
		{
			await AcknowledgeAsync();
		}

		internal async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			await AcknowledgeAsync();
		}

		internal async void OnWindowEvent(object sender, EventArgs e)
		{
			await AcknowledgeAsync();
		}
	}

	private sealed class FriendContextScope
	{
		public MainWindow window;

		public Account owner;

		public ApiClient client;

		public LocalStore store;

		public Guid contextId;

		/// <summary>
		/// The user id must match, and the ApiClient and LocalStore must be the very same instances
		/// captured when the scope was made.
		/// </summary>
		internal bool IsCurrent()
		{
			return window.account?.UserId == owner.UserId && window.api == client && window.local == store;
		}

		internal bool IsContextFriend(Friend x)
		{
			return x.UserId == contextId;
		}

		internal bool IsContextFriendEntry(Friend x)
		{
			return x.UserId == contextId;
		}
	}

	private sealed class ReportMatch
	{
		public Guid id;

		public Account owner;

		/// <summary>
		/// True only for the report with this id when the owner filed it.
		/// </summary>
		internal bool IsOwnReport(MessageReport r)
		{
			if (r.Id == id)
			{
				return r.ReporterId == owner.UserId;
			}
			return false;
		}

		internal bool IsOwnReportEntry(MessageReport r)
		{
			if (r.Id == id)
			{
				return r.ReporterId == owner.UserId;
			}
			return false;
		}

		internal bool IsReport(MessageReport r)
		{
			return r.Id == id;
		}
	}

	private sealed class MyReportsFilter
	{
		public Account owner;

		public MainWindow window;

		public Func<MessageReport, bool> ownFilter;

		internal bool IsOwn(MessageReport r)
		{
			return r.ReporterId == owner.UserId;
		}

		internal bool IsOwnEntry(MessageReport r)
		{
			return r.ReporterId == owner.UserId;
		}

		/// <summary>
		/// Hides reports whose id is in the window's finishedModerationReports set.
		/// </summary>
		internal bool IsUnfinished(MessageReport r)
		{
			return !window.finishedModerationReports.Contains(r.Id);
		}
	}

	private sealed class MyReportCard
	{
		public MainWindow window;

		public Account owner;

		public ApiClient client;

		public MessageReport report;

		public Button dismiss;

		public TextBlock status;

		/// <summary>
		/// The store is captured before the await, and user, client and store are checked again
		/// afterwards, so a reply for an earlier session does not change another session's cache.
		/// The list is re-rendered before the save, so the card disappears without waiting for the
		/// save.
		/// </summary>
		internal async void OnDismissClick(object sender, RoutedEventArgs e)
		{
			LocalStore store = window.local;
			if (window.account?.UserId != owner.UserId || window.api != client || store == null)
			{
				return;
			}
			dismiss.IsEnabled = false;
			try
			{
				await client.Post($"api/reports/{report.Id}/dismiss", new { });
				if (window.account?.UserId != owner.UserId || window.api != client || window.local != store)
				{
					return;
				}
				store.Data.MyReports.RemoveAll(IsReport);
				window.RenderCachedMyReports();
				await store.SaveReportsAsync(owner.UserId);
				window.RefreshReportActivity();
			}
			catch (Exception ex)
			{
				// The button is re-enabled only if the same user and client are still active.
				if (window.account?.UserId == owner.UserId && window.api == client)
				{
					status.Text = "Could not dismiss this report. " + Friendly(ex);
					dismiss.IsEnabled = true;
				}
			}
		}

		internal bool IsReport(MessageReport r)
		{
			return r.Id == report.Id;
		}

		internal async void OnMarkReadClick(object sender, RoutedEventArgs e)
		{
			await window.MarkVisibleModerationNoticesRead();
		}
	}

	private sealed class ReportInvestigationOpener
	{
		public Button open;

		public TextBlock feedback;

		public MyReportCard card;

		/// <summary>
		/// The button stays disabled while the workspace opens and is re-enabled in finally, on
		/// failure as well.
		/// </summary>
		internal async void OnOpenClick(object sender, RoutedEventArgs e)
		{
			if (card.window.account?.UserId != card.owner.UserId || card.window.api != card.client)
			{
				return;
			}
			open.IsEnabled = false;
			try
			{
				await card.window.OpenInvestigationWorkspace(card.report.Id, false);
			}
			catch (Exception ex)
			{
				feedback.Text = Friendly(ex);
			}
			finally
			{
				open.IsEnabled = true;
			}
		}
	}

	private sealed class MessageSelection
	{
		public RoomChat chat;

		public List<Guid> ids;

		public HashSet<Guid> selected;

		/// <summary>
		/// Matches undeleted messages sent by the chat's own user.
		/// </summary>
		internal bool IsOwnMessage(RoomMessage m)
		{
			if (m.SenderId == chat.UserId)
			{
				return !m.Deleted;
			}
			return false;
		}

		/// <summary>
		/// Caps the selection at 50 ids. The HashSet rejects duplicates and the list keeps
		/// selection order; once 50 ids are held, further calls do nothing.
		/// </summary>
		internal void Select(Guid id)
		{
			if (ids.Count < 50 && selected.Add(id))
			{
				ids.Add(id);
			}
		}
	}

	private sealed class RetainedHistoryLoader
	{
		public MainWindow window;

		public RetainedHistoryView view;

		public bool busy;

		public bool hasMore;

		public Button more;

		public int offset;

		public StackPanel rows;

		public ScrollViewer scroll;

		/// <summary>
		/// Returns early when the view is no longer current, a load is running, or the previous
		/// page reported no more items.
		/// </summary>
		internal async Task LoadMoreAsync()
		{
			if (!window.RetainedCurrent(view) | busy || !hasMore)
			{
				return;
			}
			busy = true;
			more.IsEnabled = false;
			view.Status.Text = "Loading left chats…";
			try
			{
				RetainedRoomPage page = await view.Client.Get<RetainedRoomPage>($"api/rooms/retained-history?offset={offset}&limit=30", view.Cancellation.Token);
				if (!window.RetainedCurrent(view))
				{
					return;
				}
				foreach (RetainedRoomSummary room in page.Items)
				{
					RetainedRoomEntry entry = new RetainedRoomEntry();
					entry.history = this;
					entry.room = room;
					Button button = ChatButton(entry.room.Name + " · Left " + entry.room.LeftAtUtc.ToLocalTime().ToString("g"));
					button.HorizontalAlignment = HorizontalAlignment.Stretch;
					button.HorizontalContentAlignment = HorizontalAlignment.Left;
					button.Click += entry.OpenClicked;
					rows.Children.Add(button);
				}
				// More pages count only if NextOffset moves past the current offset, so a reply
				// such as offset 30 with NextOffset 30 stops paging instead of requesting the same
				// page again.
				hasMore = page.HasMore && page.NextOffset > offset;
				offset = page.NextOffset;
				more.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
				view.Status.Text = ((rows.Children.Count == 0) ? "No retained chats. Chats you leave can appear here unless you remove their history." : "Read-only history from chats you left. Review boundaries before opening messages.");
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				if (window.RetainedCurrent(view))
				{
					view.Status.Text = Friendly(ex);
				}
			}
			finally
			{
				busy = false;
				// Whether the button shows at all depends on Visibility, set from hasMore above.
				if (window.RetainedCurrent(view))
				{
					more.IsEnabled = true;
				}
			}
		}

		internal async void OnMoreClick(object sender, RoutedEventArgs e)
		{
			await LoadMoreAsync();
		}

		internal async void OnScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Loads only on downward scrolls that come within 120 pixels of the bottom; upward
			// scrolls never trigger a load.
			if (e.VerticalChange > 0.0 && scroll.ScrollableHeight - scroll.VerticalOffset < 120.0)
			{
				await LoadMoreAsync();
			}
		}
	}

	private sealed partial class RetainedRoomEntry
	{
		public RetainedRoomSummary room;

		public RetainedHistoryLoader history;

		internal async void OpenClicked(object sender, RoutedEventArgs e)
		{
			// Opening is skipped when the retained-history view is no longer current.
			if (history.window.RetainedCurrent(history.view)) await history.window.OpenRetainedRoom(room);
		}
	}
}
}
