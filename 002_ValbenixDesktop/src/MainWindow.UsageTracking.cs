/*
 * Builds an administrator and moderator usage dashboard, records how this app's own screens are
 * used, and provides the controls for blocking people. The dashboard loads reports when its tab is
 * opened, when the period changes and once a minute, and RenderUsageReport draws each report as
 * metric tiles, UsageChart histograms and per-screen rows. For tracking, UsageInput stamps the
 * time of the last input. CaptureUsage runs on timer ticks, surface changes and tab switches: it
 * works out the tab, section and dialog in front, queues "view" and "active" events in
 * usagePending, and calls TryFlushUsage to post them in batches. usageSealed marks events that are
 * being sent, and usageLifetime is replaced when the account changes. The blocking code caches
 * choices in ownBlockChoices, and blockedPeopleGeneration lets it discard results that arrive
 * after a reset.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow {
  /// <summary>
  /// Each combo item shows a readable label, and its Tag carries the short period code.
  /// </summary>
  private void InitializeUsageDashboard() {
    foreach (var (label, period) in new[] { ("Last 24 Hours", "24h"), ("Last 7 Days", "7d"), ("Last 30 Days", "30d"), ("Last 90 Days", "90d") })
      usagePeriod.Items.Add(new ComboBoxItem { Content = label, Tag = period });
    // The default is selected before the SelectionChanged handler is attached below, so it does
    // not trigger a load by itself.
    usagePeriod.SelectedIndex = 0;
    AutomationProperties.SetName(usagePeriod, "Usage period");
    // A polite live setting lets screen readers announce status changes without interrupting the
    // user.
    AutomationProperties.SetLiveSetting(usageStatus, AutomationLiveSetting.Polite);
    var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 1000, HorizontalAlignment = HorizontalAlignment.Left };
    panel.Children.Add(ScreenHelp.Heading("Usage", "Aggregated activity across all accounts: messages sent, active time, and the tabs, sections, and dialogs people use. Message content and typing are not recorded.", 16));
    panel.Children.Add(usagePeriod);
    panel.Children.Add(usageLoading);
    panel.Children.Add(usageStatus);
    panel.Children.Add(usageReportBody);
    usageTab.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    AppView.Items.Add(usageTab);
    usagePeriod.SelectionChanged += async (_, _) => { if (usageTab.IsSelected) await LoadUsageReportAsync(); };
    // SelectionChanged is a bubbling routed event, so the source check ignores selections raised
    // by nested selectors such as the period combo. A first load happens only when no report is
    // loaded yet.
    AppView.SelectionChanged += async (_, e) => { if (ReferenceEquals(e.Source, AppView) && usageTab.IsSelected && !usageReportLoaded) await LoadUsageReportAsync(); };
    // The one-minute refresh fetches only while the usage tab is selected, so a hidden dashboard
    // makes no requests.
    var refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
    refresh.Tick += async (_, _) => { if (usageTab.IsSelected) await LoadUsageReportAsync(); };
    refresh.Start();
    // Closing the window stops the refresh and cancels any report load still in progress.
    Closed += (_, _) => { refresh.Stop(); usageReportCancellation?.Cancel(); };
  }

  /// <summary>
  /// Clears all report state for a new account or session and decides again whether the tab is
  /// visible.
  /// </summary>
  private void ResetUsageDashboard() {
    usageReportGeneration++;
    usageReportCancellation?.Cancel();
    // The source is disposed and set to null, so later Cancel calls through the null-conditional
    // operator do nothing.
    usageReportCancellation?.Dispose();
    usageReportCancellation = null;
    usageReportLoaded = false;
    usageReportBody.Children.Clear();
    usageStatus.Text = "";
    usageLoading.Visibility = Visibility.Collapsed;
    // A null account or an account without either role hides the tab.
    usageTab.Visibility = account is { } user && (user.IsAdministrator || user.IsModerator) ? Visibility.Visible : Visibility.Collapsed;
    // If the tab that was just hidden is still selected, selection moves to ConversationTab so no
    // hidden tab stays current.
    if (usageTab.IsSelected && usageTab.Visibility != Visibility.Visible) AppView.SelectedItem = ConversationTab;
  }

  /// <summary>
  /// Below an hour this shows minutes and seconds, otherwise hours and minutes. For example, 125
  /// gives "2m 5s" and 3725 gives "1h 2m" (3725 / 3600 = 1, and 125 / 60 = 2).
  /// </summary>
  private static string UsageDuration(long seconds)
    => seconds < 3600 ? (seconds / 60).ToString("N0") + "m " + (seconds % 60).ToString("N0") + "s" : (seconds / 3600).ToString("N0") + "h " + (seconds % 3600 / 60).ToString("N0") + "m";
  /// <summary>
  /// Null becomes empty, hyphens become spaces, and the result is title-cased in the current
  /// culture, so "other-dialog" becomes "Other Dialog".
  /// </summary>
  private static string UsageName(string? key) => CultureInfo.CurrentCulture.TextInfo.ToTitleCase((key ?? "").Replace('-', ' '));

  /// <summary>
  /// Rebuilds the whole report body from scratch each time, so repeated refreshes never stack
  /// duplicate content.
  /// </summary>
  private void RenderUsageReport(UsageReport report) {
    usageReportBody.Children.Clear();
    var grid = new WrapPanel { Margin = new Thickness(0, 12, 0, 16) };
    // Four summary tiles each pair a caption with a large figure formatted by group separator or
    // duration.
    foreach (var metric in new[] { ("Messages Sent", report.TotalMessages.ToString("N0")),
                                   ("Active Time", UsageDuration(report.TotalActiveSeconds)),
                                   ("Recorded Events", report.TotalEvents.ToString("N0")),
                                   ("Active Users", report.ActiveUsers.ToString("N0")) }) {
      var panel = new StackPanel();
      panel.Children.Add(AdminText(metric.Item1, false));
      panel.Children.Add(new TextBlock { Text = metric.Item2, FontSize = 26, FontWeight = FontWeights.SemiBold });
      grid.Children.Add(new Border { Child = panel, Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 12, 0), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), BorderBrush = ThemePalette.Brush("Border") });
    }
    usageReportBody.Children.Add(grid);
    usageReportBody.Children.Add(ScreenHelp.Heading("Messages Per Day", "Successful sends across all users, grouped by UTC date within the selected period. Each message counts once, including image messages and group/public chats. Retries, edits, and multiple recipient devices do not add messages. Deleting a message does not erase its send count. Daily tracking starts with this update; earlier sends without a reliable recorded date are excluded.", 18));
    // The message chart reuses UsageChart. It copies the report with its Timeline replaced by
    // per-day message buckets whose two other figures are zero, so FromUtc and ToUtc still label
    // the axis.
    var messageReport = report with { Timeline = report.MessagesByDay.Select(d => new UsageTimeBucket(d.DayUtc, d.Messages, 0, 0)).ToList() };
    // The "messages" label switches the tooltip text and drops the users suffix from each bar.
    usageReportBody.Children.Add(UsageChart(messageReport, false, "messages"));
    usageReportBody.Children.Add(AdminText("Active Time Over Time", true));
    usageReportBody.Children.Add(UsageChart(report, true));
    usageReportBody.Children.Add(AdminText("Events Over Time", true));
    usageReportBody.Children.Add(UsageChart(report, false));
    usageReportBody.Children.Add(AdminText("By Tab, Section, And Dialog", true));
    // The three charts have already been added, so an empty period still shows its axes before
    // this message.
    if (report.Screens.Count == 0) {
      usageReportBody.Children.Add(AdminText("No activity recorded for this period.", false));
      return;
    }
    // The Max call cannot throw here because the list is non-empty. The floor of 1 keeps the
    // ProgressBar maximum positive when every screen has zero active seconds.
    var max = Math.Max(1L, report.Screens.Max(s => s.ActiveSeconds));
    // Rows are sorted by active time, then by event count to break ties.
    foreach (var screen in report.Screens.OrderByDescending(s => s.ActiveSeconds).ThenByDescending(s => s.Events)) {
      var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      // Empty parts are dropped before joining. For example, tab "setup", no section and modal
      // "other-dialog" gives "Setup › Other Dialog".
      var name = AdminText(string.Join(" › ", new[] { UsageName(screen.Tab), UsageName(screen.Subtab), UsageName(screen.Modal) }.Where(s => s.Length > 0)), false);
      row.Children.Add(name);
      // Every bar is scaled against the busiest screen, so the top row is always full.
      var bar = new ProgressBar { Minimum = 0, Maximum = max, Value = screen.ActiveSeconds, Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 16, 0), Foreground = ThemePalette.Brush("Accent") };
      Grid.SetColumn(bar, 1);
      row.Children.Add(bar);
      var amount = AdminText(UsageDuration(screen.ActiveSeconds) + " · " + screen.Events.ToString("N0") + " events · " + screen.ActiveUsers.ToString("N0") + " users", false);
      Grid.SetColumn(amount, 2);
      row.Children.Add(amount);
      usageReportBody.Children.Add(row);
    }
  }

  /// <summary>
  /// Draws a date-stamped histogram from an already-aggregated report.
  /// </summary>
  private static FrameworkElement UsageChart(UsageReport report, bool duration, string countLabel = "events") {
    var chart = new StackPanel { Margin = new Thickness(0, 4, 0, 18) };
    // A single-row UniformGrid gives every bucket the same width, whatever the number of buckets.
    var bars = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Height = 140 };
    // DefaultIfEmpty avoids an exception on an empty timeline, and the floor of 1 prevents
    // division by zero.
    var maximum = Math.Max(1L, report.Timeline.Select(b => duration ? b.ActiveSeconds : b.Events).DefaultIfEmpty(0).Max());
    foreach (var item in report.Timeline) {
      var amount = duration ? item.ActiveSeconds : item.Events;
      // Make every aggregation-period bar inspectable. Sparse non-empty
      // samples no longer hide small positive values between maximizing
      // bars; a true zero remains a visibly empty interval.
      const double maximumBarHeight = 135;
      // The tooltip shows the bucket start in the current culture's short "g" pattern, followed by
      // a duration or a count. Active users are appended except on the messages chart.
      var tip = item.StartUtc.ToString("g") + " UTC · " + (duration ? UsageDuration(amount) : amount.ToString("N0") + " " + countLabel) + (countLabel == "messages" ? "" : " · " + item.ActiveUsers + " users");
      // Zero draws a 1-pixel stub, and positive values keep at least 2 pixels. With a maximum of
      // 1000, an amount of 3 scales to 0.4 and is raised to 2, while 500 gives 67.5.
      var bar = new Border {
        Background = ThemePalette.Brush("Accent"), Height = amount == 0 ? 1 : Math.Max(2, maximumBarHeight * amount / maximum), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(1, 0, 1, 0), ToolTip = tip
      };
      // Giving each bar its tooltip as an automation name lets screen readers read every bar.
      AutomationProperties.SetName(bar, tip);
      bars.Children.Add(bar);
    }
    chart.Children.Add(bars);
    // The end label is docked right and added first. The start label, added last, fills the
    // remaining space on the left.
    var axis = new DockPanel();
    var end = AdminText(report.ToUtc.ToString("MMM d HH:mm") + " UTC", false);
    DockPanel.SetDock(end, Dock.Right);
    axis.Children.Add(end); axis.Children.Add(AdminText(report.FromUtc.ToString("MMM d HH:mm") + " UTC", false));
    chart.Children.Add(axis);
    return chart;
  }

  /// <summary>
  /// All three timestamps start together, so the first tick's elapsed time, the idle check and the
  /// 30-second flush wait are all measured from startup.
  /// </summary>
  private void InitializeUsageTracking() {
    usageLastInput = usageLastTick = usageLastFlush = System.Diagnostics.Stopwatch.GetTimestamp();
    // PreProcessInput sees input for every window in the application before routing, so UsageInput
    // filters it down to windows owned by this one.
    System.Windows.Input.InputManager.Current.PreProcessInput += UsageInput;
    UsageSurface.Changed += CaptureUsage;
    usageTimer.Tick += (_, _) => CaptureUsage();
    usageTimer.Start();
    // Any TabControl source counts, including nested section tabs. Background priority defers the
    // capture until pending higher-priority work after the switch has run.
    AppView.SelectionChanged += (_, e) => { if (e.Source is TabControl) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, CaptureUsage); };
    // On close, every hook is detached and in-flight sends are cancelled. Events still pending are
    // discarded, not sent.
    Closed += (_, _) => {
      usageTimer.Stop();
      System.Windows.Input.InputManager.Current.PreProcessInput -= UsageInput;
      UsageSurface.Changed -= CaptureUsage;
      usageLifetime.Cancel(); usageLifetime.Dispose();
      usagePending.Clear();
    };
  }

  /// <summary>
  /// Keyboard, mouse and touch input, including plain mouse movement, counts as activity only when
  /// it comes from this window or a window it owns.
  /// </summary>
  private void UsageInput(object? sender, System.Windows.Input.PreProcessInputEventArgs e) {
    if (e.StagingItem.Input is System.Windows.Input.KeyboardEventArgs or System.Windows.Input.MouseEventArgs or System.Windows.Input.TouchEventArgs
      && e.StagingItem.Input.OriginalSource is System.Windows.DependencyObject origin
      && UsageOwned(System.Windows.Window.GetWindow(origin)))
      usageLastInput = System.Diagnostics.Stopwatch.GetTimestamp();
  }

  /// <summary>
  /// Walks the Owner chain up from the given window. A null window, or a chain that never reaches
  /// this window, gives false.
  /// </summary>
  private bool UsageOwned(System.Windows.Window? window) {
    for (var candidate = window; candidate != null; candidate = candidate.Owner)
      if (ReferenceEquals(candidate, this))
        return true;
    return false;
  }

  // Translate a tab or section header to its usage key; unknown headers
  // count as other.
  private static string UsageHeader(object? header) {
    // Known labels map directly, and headers starting with the notifications prefix all map to one
    // key.
    if (header is string h) return UsageLabels.TryGetValue(h, out var known) ? known : h.StartsWith("Notifications · ", StringComparison.Ordinal) ? "notifications" : "other";
    if (header is TextBlock block) return UsageLabels.GetValueOrDefault(block.Text, "other");
    // Containers are searched recursively, and the first child that yields a key other than
    // "other" wins.
    if (header is Border border) return UsageHeader(border.Child);
    if (header is Panel panel) foreach (var child in panel.Children) { var key = UsageHeader(child); if (key != "other") return key; }
    return "other";
  }

  /// <summary>
  /// Each call converts the wall time since the previous call into at most one view or active
  /// event.
  /// </summary>
  private void CaptureUsage() {
    var now = System.Diagnostics.Stopwatch.GetTimestamp();
    // The tick stamp is updated before any early return, so elapsed time always covers only the
    // gap since the previous call.
    var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(usageLastTick, now).TotalSeconds;
    usageLastTick = now;
    // A MainWindow with directChatOwner set records nothing itself. Its owner counts it as
    // "messages" further down.
    if (directChatOwner != null) return;
    Guid? owner = account?.UserId;
    // A different account, or signing out, starts a new session: pending and sealed events are
    // dropped and usageLifetime is cancelled. Sends already in flight therefore do not remove
    // events under the new scope.
    if (usageOwner != owner) {
      usageOwner = owner; usageSession = Guid.NewGuid();
      usagePending.Clear(); usageSealed.Clear(); usageLastSurface = null; usageLastInput = now; usageLastFlush = now;
      usageLifetime.Cancel(); usageLifetime.Dispose(); usageLifetime = new CancellationTokenSource();
    }
    // Clearing the last surface ensures that a fresh "view" event is queued when tracking resumes.
    if (owner is null || api is null || AppView.Visibility != Visibility.Visible) { usageLastSurface = null; return; }
    var active = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible && w.WindowState != WindowState.Minimized && UsageOwned(w));
    // If no WPF window reports itself active but the native foreground belongs to this process, a
    // visible owned window with a native scope is used instead.
    if (active is null && UsageSurface.NativeForegroundIsThisProcess())
      active = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible && UsageOwned(w) && UsageSurface.HasNativeScope(w));
    // With no usable window, or 90 seconds without input, the user is idle: nothing is queued, but
    // pending events can still be flushed.
    if (active is null || System.Diagnostics.Stopwatch.GetElapsedTime(usageLastInput, now) > TimeSpan.FromSeconds(90)) { usageLastSurface = null; TryFlushUsage(now); return; }
    var tab = AppView.SelectedItem as TabItem;
    var tabKey = UsageHeader(tab?.Header);
    string? subKey = null;
    // Only these three tabs record a section key, taken from the selected header of their inner
    // tab control.
    if (ReferenceEquals(tab, SetupTab))
      subKey = UsageHeader((SetupCategories.SelectedItem as TabItem)?.Header);
    else if (ReferenceEquals(tab, adminModerationTab))
      subKey = UsageHeader((adminSections.SelectedItem as TabItem)?.Header);
    else if (ReferenceEquals(tab, nearbyTab))
      subKey = UsageHeader((postFeedTabs.SelectedItem as TabItem)?.Header);
    // The dialog key from UsageSurface wins. Otherwise a chat MainWindow becomes "chat", any other
    // owned window becomes "other-dialog", and the main window itself gets no modal key.
    var modalKey = UsageSurface.CurrentKey(active) ?? (active != this && active is MainWindow chatOwner && chatOwner.directChatOwner != null ? "chat" : active != this ? "other-dialog" : null);
    if (active is MainWindow window && window.directChatOwner != null) { tabKey = "messages"; subKey = null; }
    var surface = (tabKey, subKey, modalKey);
    // Tuples compare by value, so only a real change of tab, section or dialog queues a "view"
    // event. The first tick on a new surface records no active time.
    if (usageLastSurface != surface) {
      usagePending.Add(new UsageEvent(Guid.NewGuid(), usageSession, DateTimeOffset.UtcNow, tabKey, subKey, modalKey, "view", 0));
      usageLastSurface = surface;
    } else if (elapsed >= .8 && elapsed < 8)
      QueueUsageActive(tabKey, subKey, modalKey, Math.Clamp((int)Math.Round(elapsed), 1, 7));
    // The queue keeps the newest 600 events, and the sealed set is trimmed to IDs that are still
    // pending.
    if (usagePending.Count > 600) {
      usagePending.RemoveRange(0, usagePending.Count - 600);
      usageSealed.IntersectWith(usagePending.Select(e => e.EventId));
    }
    TryFlushUsage(now);
  }

  /// <summary>
  /// Coalesce adjacent active samples, but never rewrite an event after its
  /// transmission has started. If one completes during delivery, the next
  /// sample receives a fresh identifier and is retried independently.
  /// </summary>
  private void QueueUsageActive(string tab, string? subtab, string? modal, int seconds) {
    // Merging adds up to a 30-second total. For example, 5 + 2 gives one event of 7 seconds, while
    // 29 + 2 starts a new event.
    var last = usagePending.LastOrDefault();
    if (last?.Kind == "active" && last.SessionId == usageSession && last.Tab == tab && last.Subtab == subtab && last.Modal == modal && last.ActiveSeconds + seconds <= 30 && !usageSealed.Contains(last.EventId))
      usagePending[^1] = last with { ActiveSeconds = last.ActiveSeconds + seconds, OccurredAtUtc = DateTimeOffset.UtcNow };
    else
      usagePending.Add(new UsageEvent(Guid.NewGuid(), usageSession, DateTimeOffset.UtcNow, tab, subtab, modal, "active", seconds));
  }

  private void TryFlushUsage(long now) {
    // Only one flush runs at a time, and a new one starts at most 30 seconds after the previous
    // attempt.
    if (usageSending || usagePending.Count == 0 || System.Diagnostics.Stopwatch.GetElapsedTime(usageLastFlush, now) < TimeSpan.FromSeconds(30)) return;
    // The stamp is set before sending, so a failed attempt also waits the full interval.
    usageLastFlush = now;
    // The task is not awaited; FlushUsage handles its own exceptions.
    _ = FlushUsage();
  }
  private async Task FlushUsage() {
    if (usageSending) return;
    usageSending = true;
    // Captures the current lifetime source. If the account changes during a send, this source is
    // cancelled and the batch results are not applied.
    var generation = usageLifetime;
    var token = generation?.Token ?? CancellationToken.None;
    Guid? owner = null;
    try {
      // Send the oldest events first. One bad/stale batch must not block the rest.
      await Task.WhenAll(usagePending.Chunk(100).Take(5).Select(async batch => {
        try {
          // A null generation compares as not false here, so the batch is skipped.
          if (generation?.IsCancellationRequested != false || token.IsCancellationRequested) return;
          owner ??= account?.UserId;
          // Sealing before the post stops QueueUsageActive from merging more seconds into an event
          // that is being sent.
          foreach (var item in batch) usageSealed.Add(item.EventId);
          // Success removes the events and unseals them. A 400, 404 or 409 response drops the
          // batch outright. Other failures leave the events pending and sealed, so the next flush
          // resends them unchanged.
          await api!.Post("api/action-usage", new { client = "kine-windows", clientVersion = UpdateManager.Current, events = batch }, token);
          if (generation?.IsCancellationRequested == false && !token.IsCancellationRequested)
            foreach (var item in batch) { usagePending.Remove(item); usageSealed.Remove(item.EventId); }
        } catch (OperationCanceledException) when (token.IsCancellationRequested || generation?.IsCancellationRequested == true) {
          // Scope changed; retain.
        } catch (ApiException ex) when ((int)ex.StatusCode is 400 or 404 or 409) { usagePending.RemoveAll(new UsageEventFilter { ids = batch.Select(b => b.EventId).ToHashSet() }.Contains); }
        catch { /* local reporting is never a product failure */ }
      }));
    } catch (OperationCanceledException) when (token.IsCancellationRequested || generation?.IsCancellationRequested == true) { /* retain */ } catch { }
    // The flag is cleared only after every batch has finished, which is what keeps flushes from
    // overlapping.
    usageSending = false;
  }

  /// <summary>
  /// Builds the blocked-people section only once. It loads the first page when expanded and later
  /// pages from the "more" button.
  /// </summary>
  private void InitializeUserBlocksUI() {
    if (blockedPeopleInitialized) return;
    blockedPeopleInitialized = true;
    var panel = new StackPanel { MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left };
    panel.Children.Add(ScreenHelp.Heading("Blocked People", "These are people you have blocked. Blocking does not delete conversations, drafts, or shared history. Unblocking does not restore earlier consent choices.", 16));
    AutomationProperties.SetLiveSetting(blockedPeopleStatus, AutomationLiveSetting.Polite);
    panel.Children.Add(blockedPeopleStatus);
    panel.Children.Add(blockedPeopleList);
    panel.Children.Add(blockedPeopleMore);
    var expander = new Expander { Header = "Blocked People", Content = panel, Margin = new Thickness(0, 20, 0, 0) };
    SetupAccountSection.Children.Add(expander);
    expander.Expanded += async (_, _) => await LoadBlockedPeople(false);
    blockedPeopleMore.Click += async (_, _) => await LoadBlockedPeople(true);
  }

  /// <summary>
  /// Incrementing the generation makes block lookups and group refreshes that are still awaiting
  /// discard their results.
  /// </summary>
  private void ResetUserBlocksUI() {
    blockedPeopleGeneration++; blockedPeopleLoading = false; blockedPeopleNext = 0;
    ownBlockChoices.Clear(); blockedPeopleList.Children.Clear();
    blockedPeopleStatus.Text = ""; blockedPeopleMore.Visibility = Visibility.Collapsed;
    // The list is copied first so it can change while the dialogs close.
    foreach (var window in blockChoiceWindows.ToArray()) window.Close();
    blockChoiceWindows.Clear();
  }

  /// <summary>
  /// People with no cached choice count as not blocked.
  /// </summary>
  private bool IsPersonBlockedByMe(Guid person) => ownBlockChoices.GetValueOrDefault(person);

  private MenuItem UserBlockMenuItem(Guid person, string displayName) {
    var item = new MenuItem {
      Header = ownBlockChoices.TryGetValue(person, out var existing) ? existing ? "Unblock Person…" : "Block Person…" : "Manage Blocking…"
    };
    AutomationProperties.SetName(item, "Manage blocking for " + displayName);
    item.Click += (_, _) => OpenUserBlockChoice(person, displayName);
    // Each time the menu item loads, it fetches the current state. The result is ignored if the
    // account, client or generation changed during the await.
    item.Loaded += async (_, _) => {
      var owner = account; var client = api; var generation = blockedPeopleGeneration;
      if (owner is null || client is null || person == owner.UserId) return;
      try {
        var state = await client.Get<UserBlockState>("api/blocks/" + person);
        if (account?.UserId != owner.UserId || api != client || generation != blockedPeopleGeneration) return;
        ownBlockChoices[person] = state.Blocked;
        item.Header = state.Blocked ? "Unblock Person…" : "Block Person…";
      } catch { }
    };
    return item;
  }

  private Button UserBlockButton(Guid person, string displayName) {
    // Uses only the cached choice and makes no request, so an unknown person shows "Block
    // Person…".
    var button = new Button { Content = IsPersonBlockedByMe(person) ? "Unblock Person…" : "Block Person…", HorizontalAlignment = HorizontalAlignment.Left };
    AutomationProperties.SetName(button, "Manage blocking for " + displayName);
    button.Click += (_, _) => OpenUserBlockChoice(person, displayName);
    return button;
  }

  /// <summary>
  /// Opens a dialog whose save button starts disabled. The form object holds its state and handles
  /// closing, retrying and loading.
  /// </summary>
  private void OpenUserBlockChoice(Guid person, string displayName) {
    var owner = account; var client = api;
    if (owner is null || client is null || person == owner.UserId) return;
    var window = ValbenixDialog.Create(this, "Blocking · " + displayName, 540, 400, nameof(OpenUserBlockChoice));
    blockChoiceWindows.Add(window);
    var panel = new StackPanel { Margin = new Thickness(20) };
    panel.Children.Add(AdminText(displayName, true));
    var explanation = AdminText("", false);
    panel.Children.Add(explanation);
    var status = AdminText("Loading your choice…", false);
    AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
    panel.Children.Add(status);
    var retry = new Button { Content = "Try Again", HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
    panel.Children.Add(retry);
    var cancel = new Button { Content = "Cancel" };
    var save = new Button { Content = "Block Person", IsEnabled = false };
    panel.Children.Add(ValbenixDialog.Actions(save, cancel));
    window.Content = panel;
    // The generation is captured now, so a reset before the save finishes stops the group refresh.
    var generation = blockedPeopleGeneration;
    var form = new UserBlockChoiceForm { active = true, main = this, owner = owner, client = client, save = save, retry = retry, status = status, person = person, explanation = explanation, dialog = window, displayName = displayName };
    cancel.Click += form.CloseClicked;
    retry.Click += form.RetryClicked;
    window.Loaded += form.DialogLoaded;
    window.Closed += form.DialogClosed;
    save.Click += async (_, _) => {
      // form.state decides the action: an existing block is deleted, otherwise a block is posted.
      save.IsEnabled = false; status.Text = form.state?.Blocked == true ? "Unblocking…" : "Blocking…";
      try {
        if (form.state?.Blocked == true) {
          await client.Delete("api/blocks/" + person);
          ownBlockChoices[person] = false; RemoveBlockedPersonRow(person);
          await RefreshGroupsAfterBlocking(person, client, owner.UserId, generation, form.active);
          window.Close();
        } else {
          await client.Post<BlockedPerson>("api/blocks/" + person, null);
          ownBlockChoices[person] = true; RemoveBlockedPersonRow(person);
          await RefreshGroupsAfterBlocking(person, client, owner.UserId, generation, form.active);
          window.Close();
        }
      } catch (Exception ex) { status.Text = "The server did not save that." + Environment.NewLine + Friendly(ex) + Environment.NewLine + "Nothing changed."; save.IsEnabled = true; }
    };
    ValbenixDialog.ShowTask(window);
  }

  /// <summary>
  /// Rows are matched by their Guid tag and copied to an array before removal, then the count text
  /// is updated.
  /// </summary>
  private void RemoveBlockedPersonRow(Guid person) {
    foreach (var row in blockedPeopleList.Children.OfType<FrameworkElement>().Where(row => row.Tag is Guid id && id == person).ToArray())
      blockedPeopleList.Children.Remove(row);
    blockedPeopleStatus.Text = blockedPeopleList.Children.Count == 0 ? "You have not blocked anyone." : "Showing " + blockedPeopleList.Children.Count + " blocked people.";
  }

  private async Task RefreshGroupsAfterBlocking(Guid person, ApiClient client, Guid owner, int generation, bool active) {
    // Skips the refresh when there is no local store, or when the account, client or generation
    // changed since the save began.
    if (local is not { } store || account?.UserId != owner || api != client || generation != blockedPeopleGeneration) return;
    try {
      await RefreshGroupSummaries(client, store);
    } catch (Exception ex) {
      // The block itself is already saved, so a failed refresh is reported only while the dialog
      // is active for the same account. It uses the friend's name when known, otherwise "this
      // person".
      if (active && account?.UserId == owner && api == client) Status("Your choice about " + (friends.FirstOrDefault(friend => friend.UserId == person)?.DisplayName ?? "this person") + " was saved. Group lists will refresh later. " + Friendly(ex));
    }
  }
}
