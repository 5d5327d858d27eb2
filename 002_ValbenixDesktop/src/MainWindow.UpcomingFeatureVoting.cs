/*
 * Runs the Upcoming Features tabs, the account onboarding dialogs and the save-before-close step
 * of the main window. InitializeOfficialFeaturesUI builds a user tab and a manager tab, each a
 * scroll viewer over a stack panel, and triggers LoadOfficialFeatures on tab selection, on
 * scrolling near the bottom and on a timer tick. Rendering diffs cards keyed by feature Id,
 * building new ones with OfficialFeatureCard and refreshing existing ones with
 * UpdateOfficialFeatureCard, which finds controls by fixed child positions. Votes and editor saves
 * capture the client, user and officialFeaturesGeneration, and ResetOfficialFeatures bumps that
 * generation so late answers are dropped. Onboarding runs age setup, teen safety, profile,
 * interests and consents in order, and after each await re-checks that the same account, client
 * and local store are still active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using WMApplication = System.Windows.Application;
using WMButton = System.Windows.Controls.Button;
using WMBrushes = System.Windows.Media.Brushes;
using WMColor = System.Windows.Media.Color;
using WMColors = System.Windows.Media.Colors;
using WMComboBox = System.Windows.Controls.ComboBox;
using WMDragEventArgs = System.Windows.DragEventArgs;
using WMDragDropEffects = System.Windows.DragDropEffects;
using WMDataObject = System.Windows.DataObject;
using WMPanel = System.Windows.Controls.Panel;
using WMPoint = System.Windows.Point;
using WMThumb = System.Windows.Controls.Primitives.Thumb;
using WMUserControl = System.Windows.Controls.UserControl;
namespace Valbenix.Desktop;
public partial class MainWindow
{
    /// <summary>
    /// Reconciles the panel's children with order without rebuilding them, using cards as the
    /// Id-to-card map for this panel. It also keeps the visible scroll position by anchoring on the
    /// topmost card that is at least partly on screen.
    /// </summary>
    void RenderOfficialFeatureList(System.Windows.Controls.StackPanel panel, Dictionary<Guid, Border> cards, OfficialFeature[] order, bool manage, System.Windows.Controls.ScrollViewer? scroll)
    {
        // Update features in place. Rebuilding the entire visible list would
        // reset screen-reader sequence and keyboard focus during vote refreshes.
        System.Windows.UIElement? focused = System.Windows.Input.Keyboard.FocusedElement as System.Windows.UIElement;
        // Captured before any card moves, because moving a card can clear keyboard focus.
        bool keyboardFocusWasInFeatures = focused is not null && panel.IsKeyboardFocusWithin;
        double previousScrollOffset = scroll?.VerticalOffset ?? 0;
        Guid? anchorId = null;
        double anchorY = 0;
        // Picks the first card whose bottom edge reaches the current offset. Example: with offset
        // 300, a card at top 250 and height 100 has its bottom at 350, which is at least 300, so
        // it becomes the anchor with anchorY = -50, meaning it starts 50 pixels above the
        // viewport.
        foreach (Border child in panel.Children.OfType<Border>())
        {
            if (child.Tag is not OfficialFeature item) continue;
            double top = child.TranslatePoint(new WMPoint(), panel).Y;
            if (top + child.ActualHeight >= previousScrollOffset)
            {
                anchorId = item.Id;
                anchorY = top - previousScrollOffset;
                break;
            }
        }

        // Drops cards whose feature is no longer in order. ToArray takes a copy of the keys so the
        // dictionary can be changed inside the loop.
        HashSet<Guid> wanted = order.Select(x => x.Id).ToHashSet();
        foreach (Guid id in cards.Keys.Where(x => !wanted.Contains(x)).ToArray())
        {
            panel.Children.Remove(cards[id]);
            cards.Remove(id);
        }

        for (int i = 0; i < order.Length; i++)
        {
            OfficialFeature feature = order[i];
            // Existing cards keep their identity and only have their content refreshed, which
            // keeps focus and screen-reader position on them.
            if (!cards.TryGetValue(feature.Id, out Border? card))
            {
                card = OfficialFeatureCard(feature, manage);
                cards[feature.Id] = card;
            }
            else
            {
                UpdateOfficialFeatureCard(card, feature, manage);
            }

            // IndexOf returns -1 for a newly built card, which is then simply inserted. Example:
            // for order [A, B, C] and a panel holding [B, C], A is inserted at 0, after which B
            // and C already sit at 1 and 2 and are not moved.
            int current = panel.Children.IndexOf(card);
            if (current != i)
            {
                if (current >= 0) panel.Children.RemoveAt(current);
                panel.Children.Insert(i, card);
            }
        }

        // Moving cards can drop keyboard focus from inside Upcoming Features.
        // Refocus the element that had focus so keyboard and screen-reader users
        // keep their place.
        if (keyboardFocusWasInFeatures
            && focused is System.Windows.UIElement focusedElement
            && focusedElement.IsVisible
            && focusedElement.IsEnabled
            && System.Windows.Input.Keyboard.FocusedElement is null)
        {
            // Refocuses only when focus was inside the list before and has now been lost
            // completely, so focus the user moved elsewhere is left alone.
            focusedElement.Focus();
        }

        // Restoring the scroll position is deferred to Loaded priority so that layout has
        // positioned any new cards. The callback checks that the same card still maps to the
        // anchor Id and is loaded, because another render may have run in the meantime. Example:
        // with anchorY -50 and the card now at top 420, the offset becomes 470.
        if (anchorId.HasValue && cards.TryGetValue(anchorId.Value, out Border? target) && scroll is not null)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (cards.GetValueOrDefault(anchorId.Value) == target && target.IsLoaded)
                    scroll.ScrollToVerticalOffset(Math.Max(0, target.TranslatePoint(new WMPoint(), panel).Y - anchorY));
            });
        }
    }

    /// <summary>
    /// Builds a card whose layout UpdateOfficialFeatureCard reads by index: body[0] is the top
    /// dock, top[0] the actions panel, actions[0] the vote button, top[1] the title, body[1] the
    /// description and body[2] the date. Changing this order means changing the update method as
    /// well.
    /// </summary>
    Border OfficialFeatureCard(OfficialFeature feature, bool manage)
    {
        var body = new System.Windows.Controls.StackPanel();
        var top = new System.Windows.Controls.DockPanel();
        var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        System.Windows.Controls.DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(actions);
        var vote = new System.Windows.Controls.Button { Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(10, 0, 0, 0) };
        actions.Children.Add(vote);
        var title = new System.Windows.Controls.TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 17, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        top.Children.Add(title);
        body.Children.Add(top);
        body.Children.Add(new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0) });
        body.Children.Add(new System.Windows.Controls.TextBlock { Tag = "editorial-date", Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
        var card = new Border
        {
            Child = body, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8),
            BorderBrush = ThemePalette.Brush("Border"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Background = ThemePalette.Brush("Surface")
        };
        // Handlers read card.Tag when they fire rather than capturing feature, so they act on
        // whatever data the last update stored on the card.
        vote.Click += async (_, _) => { if (card.Tag is OfficialFeature current) await VoteOfficialFeature(current); };
        if (manage)
        {
            var edit = new System.Windows.Controls.Button { Content = "Edit", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(6, 0, 0, 0) };
            edit.Click += (_, _) => { if (card.Tag is OfficialFeature current) OpenOfficialFeatureEditor(current); };
            actions.Children.Add(edit);
        }
        // The comments button is found by its Tag, because its index in actions depends on whether
        // an Edit button was added.
        var comments = new System.Windows.Controls.Button { Tag = "feature-comments", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(6, 0, 0, 0) };
        comments.Click += (_, _) => { if (card.Tag is OfficialFeature current) OpenOfficialFeatureComments(current); };
        actions.Children.Add(comments);
        card.Focusable = true;
        card.Cursor = System.Windows.Input.Cursors.Hand;
        // A click anywhere on the card opens comments, except a click that came from inside a
        // button, which FindVisualAncestor detects so the button's own action is not doubled.
        card.MouseLeftButtonUp += (_, e) =>
        {
            DependencyObject? source = e.OriginalSource as DependencyObject;
            if (source is not null && FindVisualAncestor<WMButton>(source) is not null) return;
            if (card.Tag is OfficialFeature clicked)
            {
                OpenOfficialFeatureComments(clicked);
                e.Handled = true;
            }
        };
        card.KeyDown += (_, e) =>
        {
            // Enter is handled only when the card itself has focus, so pressing Enter on a child
            // button still runs that button.
            if (!ReferenceEquals(e.OriginalSource, card) || e.Key != System.Windows.Input.Key.Enter) return;
            if (card.Tag is OfficialFeature current)
            {
                OpenOfficialFeatureComments(current);
                e.Handled = true;
            }
        };
        // Content is filled by the same update path that later refreshes cards, so new and
        // existing cards show identical text.
        UpdateOfficialFeatureCard(card, feature, manage);
        return card;
    }

    /// <summary>
    /// Stores feature in Tag for the event handlers, then rewrites the text, tooltip, accessible
    /// names and enabled state from it.
    /// </summary>
    void UpdateOfficialFeatureCard(Border card, OfficialFeature feature, bool manage)
    {
        card.Tag = feature;
        var body = (System.Windows.Controls.StackPanel)card.Child;
        var top = (System.Windows.Controls.DockPanel)body.Children[0];
        var actions = (System.Windows.Controls.StackPanel)top.Children[0];
        var vote = (System.Windows.Controls.Button)actions.Children[0];
        vote.Content = "👍 " + feature.VoteCount;
        vote.ToolTip = feature.HasVoted ? "Remove Your Vote" : "Vote For This Feature";
        vote.FontWeight = feature.HasVoted ? FontWeights.Bold : FontWeights.Normal;
        // The vote button stays disabled while a vote request for this feature is in flight.
        vote.IsEnabled = !officialFeatureMutations.Contains(feature.Id);
        AutomationProperties.SetName(vote, $"{(feature.HasVoted ? "Remove vote for " : "Vote for ")}{feature.Title}, {feature.VoteCount} votes");
        var commentsButton = actions.Children.OfType<WMButton>().FirstOrDefault(button => Equals(button.Tag, "feature-comments"));
        if (commentsButton is not null)
        {
            commentsButton.Content = "Comments " + feature.CommentCount;
            AutomationProperties.SetName(commentsButton, $"Open {feature.CommentCount} comments on {feature.Title}");
        }
        ((System.Windows.Controls.TextBlock)top.Children[1]).Text = feature.Title + (feature.ReleasedVersion == null ? "" : " · Released in " + (feature.ReleaseLabel ?? feature.ReleasedVersion));
        ((System.Windows.Controls.TextBlock)body.Children[1]).Text = feature.Description;
        // Shows the editorial update time when present, otherwise the creation time, converted to
        // local time in the short "g" date and time format.
        var updated = (System.Windows.Controls.TextBlock)body.Children[2];
        updated.Text = "Last Updated: " + (feature.EditorialUpdatedAtUtc ?? feature.CreatedAtUtc).ToLocalTime().ToString("g");
        // The Edit button is enabled only with manage rights and no pending change for this
        // feature. The count check covers cards built without an Edit button.
        if (manage && actions.Children.Count > 1) ((WMButton)actions.Children[1]).IsEnabled = officialFeaturesCanManage && !officialFeatureMutations.Contains(feature.Id);
    }

    /// <summary>
    /// Toggles the user's vote by sending the opposite of HasVoted. The client, user and generation
    /// are captured first so the answer can be checked against the session after the await.
    /// </summary>
    async Task VoteOfficialFeature(OfficialFeature feature)
    {
        var client = api;
        var user = account?.UserId;
        var generation = officialFeaturesGeneration;
        // HashSet.Add returns false when a vote for this feature is already pending, so a second
        // click does nothing.
        if (client is null || !user.HasValue || !officialFeatureMutations.Add(feature.Id)) return;
        officialFeaturesMutationEpoch++;
        // Renders at once so the vote button shows as disabled while the request runs.
        RenderOfficialFeatures();
        try
        {
            OfficialFeatureChange change = await client.Post<OfficialFeatureChange>("api/official-features/" + feature.Id + "/vote", new OfficialFeatureVote(!feature.HasVoted));
            // Drops the answer if the user signed out, the client changed or the feature list was
            // reset while waiting.
            if (!IsCurrentSession(client, user, generation)) return;
            officialFeatures[change.Feature.Id] = change.Feature;
            RenderOfficialFeatures();
            OfficialFeaturesSetStatus(change.Feature.HasVoted ? "Vote added." : "Vote removed.");
        }
        catch (Exception ex)
        {
            if (IsCurrentSession(client, user, generation)) OfficialFeaturesSetStatus(Friendly(ex));
        }
        finally
        {
            // Cleanup runs only for the current session, because ResetOfficialFeatures has already
            // cleared the pending set otherwise. It re-enables the button and then calls
            // LoadOfficialFeatures to refresh the list.
            if (IsCurrentSession(client, user, generation))
            {
                officialFeatureMutations.Remove(feature.Id);
                RenderOfficialFeatures();
                await LoadOfficialFeatures(true, false);
            }
        }
    }

    // Upcoming Features: everyone can read and vote; managers also get the Manage Features tab.
    void InitializeOfficialFeaturesUI()
    {
        // Loads the next page when the bottom of the viewport comes within 200 pixels of the end,
        // a next page exists and no load is running. Example: extent 2000, viewport 600 and offset
        // 1250 give 1850, which is at least 1800, so a load starts.
        System.Windows.Controls.ScrollViewer FeatureScroll(System.Windows.Controls.StackPanel items)
        {
            var scroll = new System.Windows.Controls.ScrollViewer { Content = items, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
            scroll.ScrollChanged += (_, e) =>
            {
                if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 200 && officialFeaturesNext != null && !officialFeaturesBusy)
                    _ = LoadOfficialFeatures(false, false);
            };
            return scroll;
        }
        // The header is docked at the top with the heading, the optional action, the progress bar
        // and the status. The scroll viewer is added last, so the DockPanel gives it the remaining
        // space.
        System.Windows.Controls.DockPanel FeaturePage(string title, string help, TextBlock status, ProgressBar loading, System.Windows.Controls.ScrollViewer scroll, UIElement? action)
        {
            var page = new System.Windows.Controls.DockPanel { Margin = new Thickness(16) };
            var header = new System.Windows.Controls.StackPanel();
            header.Children.Add(ScreenHelp.Heading(title, help));
            if (action is not null) header.Children.Add(action);
            header.Children.Add(loading);
            header.Children.Add(status);
            DockPanel.SetDock(header, Dock.Top);
            page.Children.Add(header);
            page.Children.Add(scroll);
            return page;
        }
        officialFeaturesScroll = FeatureScroll(officialFeaturesItems);
        officialFeaturesAdminScroll = FeatureScroll(officialFeaturesAdminItems);
        officialFeaturesUserTab.Content = FeaturePage("Upcoming Features",
            "Vote for the features you would like to see in Kine, and open a feature to discuss it.",
            officialFeaturesStatus, officialFeaturesLoading, officialFeaturesScroll, null);
        // Passing null to the editor means a new feature is being added.
        WMButton add = new() { Content = "Add Upcoming Feature", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
        add.Click += (_, _) => OpenOfficialFeatureEditor(null);
        officialFeaturesAdminTab.Content = FeaturePage("Manage Features",
            "Add, edit or delete the upcoming features people can vote for.",
            officialFeaturesAdminStatus, officialFeaturesAdminLoading, officialFeaturesAdminScroll, add);
        AppView.Items.Add(officialFeaturesUserTab);
        AppView.Items.Add(officialFeaturesAdminTab);
        // The list counts as shown only for a signed-in account with one of the two feature tabs
        // selected.
        bool Shown() => account is not null && (officialFeaturesUserTab.IsSelected || officialFeaturesAdminTab.IsSelected);
        AppView.SelectionChanged += (_, e) =>
        {
            // The Source check ignores SelectionChanged events that bubble up from selectors
            // nested inside the tabs. Whether the list has already loaded is passed on to
            // LoadOfficialFeatures.
            if (ReferenceEquals(e.Source, AppView) && Shown()) _ = LoadOfficialFeatures(!officialFeaturesLoaded, officialFeaturesLoaded);
        };
        // While the list is on screen, a cheap probe notices changes made by others.
        officialFeaturesTimer.Tick += (_, _) => { if (Shown() && IsActive) _ = LoadOfficialFeatures(false, true); };
        // The timer is stopped when the window closes so its ticks no longer start loads.
        officialFeaturesTimer.Start();
        Closed += (_, _) => officialFeaturesTimer.Stop();
    }

    /// <summary>
    /// Bumps the generation first, so pending votes and editor saves see themselves as stale. It
    /// then cancels any running load, closes the editor and the discussion, and clears all cached
    /// features, cards, pending changes and paging state.
    /// </summary>
    void ResetOfficialFeatures()
    {
        officialFeaturesGeneration++;
        officialFeaturesCancellation?.Cancel();
        officialFeaturesCancellation = null;
        officialFeatureEditor?.Close();
        officialFeatureEditor = null;
        ResetFeatureDiscussion();
        officialFeatures.Clear();
        officialFeatureCards.Clear();
        officialFeatureAdminCards.Clear();
        officialFeatureMutations.Clear();
        officialFeaturesItems.Children.Clear();
        officialFeaturesAdminItems.Children.Clear();
        officialFeaturesNext = null;
        officialFeaturesRevision = -1;
        officialFeaturesAutoPages = 0;
        officialFeaturesBusy = officialFeaturesLoaded = officialFeaturesCanManage = officialFeaturesRefreshPending = false;
        officialFeaturesAdminTab.Visibility = Visibility.Collapsed;
        officialFeaturesLoading.Visibility = officialFeaturesAdminLoading.Visibility = Visibility.Collapsed;
        OfficialFeaturesSetStatus("");
    }

    // A vote answer applies only to the session and feature list it was sent from.
    bool IsCurrentSession(ApiClient? client, Guid? user, int generation) =>
        client is not null && ReferenceEquals(api, client) && user is not null && account?.UserId == user && generation == officialFeaturesGeneration;

    /// <summary>
    /// Only one editor can be open at a time: a second request brings the existing window to the
    /// front instead. New features get their Id generated here on the client.
    /// </summary>
    void OpenOfficialFeatureEditor(OfficialFeature? feature)
    {
        if (!officialFeaturesCanManage || api is null || account is null) return;
        if (officialFeatureEditor is not null) { officialFeatureEditor.Activate(); return; }
        int generation = officialFeaturesGeneration;
        Guid id = feature?.Id ?? Guid.NewGuid();
        Window window = ValbenixDialog.Create(this, feature == null ? "Add Upcoming Feature" : "Edit Upcoming Feature", 640, 500);
        officialFeatureEditor = window;
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) };
        TextBox title = new() { Text = feature?.Title ?? "", MaxLength = 120 };
        TextBox description = new() { Text = feature?.Description ?? "", MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 150, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        TextBlock editorStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(new TextBlock { Text = "Title", FontWeight = FontWeights.SemiBold });
        panel.Children.Add(title);
        panel.Children.Add(new TextBlock { Text = "Description", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) });
        panel.Children.Add(description);
        panel.Children.Add(editorStatus);
        WMButton cancel = new() { Content = "Cancel" };
        WMButton save = new() { Content = "Save Feature" };
        cancel.Click += (_, _) => ValbenixDialog.Close(window, false);
        panel.Children.Add(ValbenixDialog.Actions(save, cancel));
        WMButton remove = new() { Content = "Delete Feature", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Visibility = feature == null ? Visibility.Collapsed : Visibility.Visible, Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(remove);
        // Clears the field only if it still points to this window, so closing an older window
        // cannot clear a newer editor.
        window.Closed += (_, _) => { if (ReferenceEquals(officialFeatureEditor, window)) officialFeatureEditor = null; };
        window.Content = new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        window.ContentRendered += (_, _) => { title.Focus(); title.SelectAll(); };
        // The save and delete actions run in OfficialFeatureEditorState, using the client, account
        // and generation captured when the editor opened.
        var editor = new OfficialFeatureEditorState { main = this, client = api, user = account, generation = generation, window = window, title = title, description = description, status = editorStatus, save = save, remove = remove, cancel = cancel, id = id, feature = feature };
        save.Click += editor.Save_Click;
        remove.Click += editor.Remove_Click;
        ValbenixDialog.ShowTask(window);
    }

    /// <summary>
    /// Creates a narrow dialog whose height fits the screen's work area. Example: with a 700 pixel
    /// work area, MaxHeight becomes 660 and a requested 700 shrinks to 660. With a 380 pixel work
    /// area, MaxHeight is held at the 360 floor.
    /// </summary>
    Window CompactOnboardingDialog(string title, double height = 560, [CallerMemberName] string usageCaller = "")
    {
        Window dialog = ValbenixDialog.Create(this, title, 460, height, usageCaller);
        dialog.MinWidth = 340; dialog.MaxWidth = 560;
        // Keep every setup step fully reachable, including on short laptop
        // screens and when Windows/browser zoom makes controls larger.
        dialog.MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 40);
        dialog.Height = Math.Min(height, dialog.MaxHeight);
        return dialog;
    }

    /// <summary>
    /// Returns true straight away when no age setup is required and the session is unchanged.
    /// Otherwise it shows a modal dialog, and Finish Later closes it without completing, which
    /// returns false.
    /// </summary>
    async Task<bool> RunPrivateAgeSetup()
    {
        Account? owner = account;
        ApiClient? client = api;
        LocalStore? cache = local;
        if (owner is null || client is null || cache is null) return false;
        // The session counts as current when the user Id matches and the same client and local
        // store objects are still in use.
        bool OwnerIsCurrent() => account?.UserId == owner.UserId && ReferenceEquals(api, client) && ReferenceEquals(local, cache);
        if (owner.AgeSetupRequired)
        {
            Window dialog = CompactOnboardingDialog("Private Age Setup", 500);
            var root = new System.Windows.Controls.DockPanel { Margin = new Thickness(22) };
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(AdminText("Your Private Birth Date", true));
            panel.Children.Add(AdminText("Your birth date stays private. Friends cannot see it.", false));
            panel.Children.Add(AdminText("You must be at least 13 to join. Uploaded images and adult content are available only when both people are 18 or older.", false));
            panel.Children.Add(AdminText("Birth Date", true));
            var date = new System.Windows.Controls.DatePicker { DisplayDateEnd = DateTime.Today, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 190 };
            panel.Children.Add(date);
            TextBlock feedback = AdminText("", false);
            panel.Children.Add(feedback);
            WMButton save = new() { Content = "Continue" }, later = new() { Content = "Finish Later" };
            later.Click += (_, _) => ValbenixDialog.Close(dialog);
            var actions = ValbenixDialog.Actions(save, later);
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);
            root.Children.Add(new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
            dialog.Content = root;
            // AgeSetupState handles saving and sets completed, which is read after the modal
            // dialog returns.
            var ageSetup = new AgeSetupState { dialog = dialog, date = date, feedback = feedback, save = save, scope = new AccountScope { main = this, owner = owner, client = client, cache = cache } };
            save.Click += ageSetup.Save_Click;
            dialog.ShowDialog();
            if (!ageSetup.completed || !OwnerIsCurrent()) return false;
        }
        return OwnerIsCurrent();
    }

    /// <summary>
    /// Runs each onboarding step in order and stops at the first one that returns false or finds
    /// the session changed. Errors are shown only if the session is still current, and the method
    /// then returns false.
    /// </summary>
    async Task<bool> RunAccountOnboarding()
    {
        Account? owner = account;
        ApiClient? client = api;
        LocalStore? cache = local;
        if (owner is null || client is null || cache is null) return false;
        bool OwnerIsCurrent() => account?.UserId == owner.UserId && ReferenceEquals(api, client) && ReferenceEquals(local, cache);
        try
        {
            // A brand-new account needs its date of birth before the client asks
            // the server whether its legal-age requirements are complete.
            if (!await RunPrivateAgeSetup() || !OwnerIsCurrent()) return false;
            if (!await RunTeenSafetyOnboarding() || !OwnerIsCurrent()) return false;
            if (!await RunProfileOnboarding() || !OwnerIsCurrent()) return false;
            // The server's onboarding status is fetched only after the three dialog steps, so it
            // reflects what they saved.
            var status = await client.Get<OnboardingStatus>("api/onboarding");
            if (!OwnerIsCurrent()) return false;
            if (!status.InterestsCompleted)
            {
                if (!await EditInterests(true) || !OwnerIsCurrent()) return false;
                // A step is marked complete on the server only after its dialog succeeds.
                await client.Post("api/onboarding/complete", new OnboardingStep("interests"));
            }
            if (!OwnerIsCurrent()) return false;
            if (!status.ConsentsCompleted)
            {
                if (!await OpenContentPreferences(null, true) || !OwnerIsCurrent()) return false;
                await client.Post("api/onboarding/complete", new OnboardingStep("consents"));
            }
            return OwnerIsCurrent();
        }
        catch (Exception ex)
        {
            if (OwnerIsCurrent()) Status(Friendly(ex));
            return false;
        }
    }

    async Task<bool> RunTeenSafetyOnboarding()
    {
        // A deferred acknowledgement can still be finishing after the ordinary
        // timer notices it and asks for it again. Join that dialog rather than
        // opening two acknowledgement screens for the same person.
        Task<bool> pending = activeTeenSafety ??= ShowTeenSafetyOnboarding();
        // The shared task is cleared only if it is still this one, so a newer acknowledgement that
        // started meanwhile is not dropped.
        try { return await pending; }
        finally { if (ReferenceEquals(activeTeenSafety, pending)) activeTeenSafety = null; }
    }

    /// <summary>
    /// Delegates to directChatOwner when it is set. Otherwise it stops the main timer while the
    /// dialog is open and restarts it after acceptance or an error. A declined acknowledgement logs
    /// out on the server, ignoring logout errors, then signs out locally.
    /// </summary>
    async Task RenewRequiredTeenSafety()
    {
        if (directChatOwner is { } chatOwner) { await chatOwner.RenewRequiredTeenSafety(); return; }
        Account? owner = account;
        ApiClient? client = api;
        if (owner is null || client is null) return;
        timer.Stop();
        try
        {
            if (await RunTeenSafetyOnboarding()) { if (account?.UserId == owner.UserId && api == client) { Status("Your safety acknowledgement is saved."); timer.Start(); } return; }
            if (account?.UserId == owner.UserId && api == client) { try { await client.Post("api/auth/logout", new { }); } catch { } SignedOut(); Status("Please sign in again when you are ready to review the safety guidance."); }
        }
        catch (Exception ex)
        {
            if (account?.UserId == owner.UserId && api == client) { Status(Friendly(ex)); timer.Start(); }
        }
    }

    /// <summary>
    /// The server decides whether an acknowledgement is needed, and when it is not, the method
    /// returns true without showing anything. Unlike the other onboarding checks, the session test
    /// here compares the account object itself, not just its user Id.
    /// </summary>
    async Task<bool> ShowTeenSafetyOnboarding()
    {
        Account? owner = account;
        ApiClient? client = api;
        LocalStore? cache = local;
        if (owner is null || client is null || cache is null) return false;
        bool OwnerIsCurrent() => ReferenceEquals(account, owner) && ReferenceEquals(api, client) && ReferenceEquals(local, cache);
        var safety = await client.Get<TeenSafetyStatus>("api/teen-safety");
        if (!OwnerIsCurrent()) return false;
        if (!safety.Required) return true;
        Window dialog = CompactOnboardingDialog("Staying Safe On Kine", 700);
        var root = new System.Windows.Controls.DockPanel { Margin = new Thickness(22) };
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(AdminText("Before You Start Chatting: Staying Safe With Other People", true));
        // The guidance text is split into paragraphs at blank lines, with either CRLF or LF line
        // endings, and empty pieces are dropped.
        foreach (string paragraph in safety.Text.Split(["\r\n\r\n", "\n\n"], StringSplitOptions.RemoveEmptyEntries)) panel.Children.Add(AdminText(paragraph.Trim(), false));
        var guidanceActions = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        CheckBox read = new() { Content = new TextBlock { Text = "I have read this safety guidance. I understand that I can say no, stop a conversation, report concerns, and ask a trusted adult for help.", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 0, 0, 8) };
        guidanceActions.Children.Add(read);
        TextBlock feedback = AdminText("", false);
        guidanceActions.Children.Add(feedback);
        // Accept starts disabled, and the checkbox events are routed to TeenSafetyState.
        WMButton accept = new() { Content = "Accept And Continue", IsEnabled = false }, later = new() { Content = "Finish Later" };
        later.Click += (_, _) => ValbenixDialog.Close(dialog);
        guidanceActions.Children.Add(ValbenixDialog.Actions(accept, later));
        var teenSafety = new TeenSafetyState { main = this, owner = owner, client = client, cache = cache, dialog = dialog, accept = accept, read = read, feedback = feedback, safety = safety };
        read.Checked += teenSafety.Read_Checked;
        read.Unchecked += teenSafety.Read_Unchecked;
        accept.Click += teenSafety.Accept_Click;
        System.Windows.Controls.DockPanel.SetDock(guidanceActions, Dock.Bottom);
        root.Children.Add(guidanceActions);
        root.Children.Add(new System.Windows.Controls.ScrollViewer { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        dialog.Content = root;
        dialog.ShowDialog();
        // Succeeds only when TeenSafetyState recorded acceptance and the same session is still
        // active after the modal dialog.
        return teenSafety.accepted && OwnerIsCurrent();
    }

    void ReportSaveFailure(Exception ex)
    {
        // Called from ThreadPool continuations. WPF controls may only be touched
        // on the owning dispatcher thread, otherwise the application abandons the
        // failure and can crash on this background-thread callback.
        Dispatcher.BeginInvoke(() => Status("Could not save the encrypted local cache: " + ex.Message));
    }

    /// <summary>
    /// The first close request is cancelled while the flush runs. Calling Close again afterwards
    /// re-enters this handler with closeFlushed set, and that close goes through. The flushingClose
    /// flag makes repeated close requests during the flush do nothing.
    /// </summary>
    async void FlushBeforeClose(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closeFlushed) return;
        e.Cancel = true;
        if (flushingClose) return;
        flushingClose = true;
        // Draft and main timers are stopped so that no new saves start while the local store is
        // being written.
        draftSaveTimer.Stop();
        StopRoomDraftSaveTimers();
        timer.Stop();
        try
        {
            // Yielding at Background priority lets pending UI work run before the close steps
            // begin.
            await Dispatcher.Yield(DispatcherPriority.Background);
            CloseTrades();
            if (local is not null) await local.SaveAsync();
            notifications?.Dispose();
            foreach (PokeWindow popup in popups.ToArray()) popup.Close();
            closeFlushed = true;
            Close();
        }
        catch (Exception)
        {
            // Keep the window open and the unsaved state visible.
            closeFlushed = false;
            Status("Kine could not finish saving. Your drafts are still here. Please try closing the window again.");
            timer.Start();
        }
        finally { flushingClose = false; }
    }
}
