/*
 * Gates a direct conversation behind the content agreement fetched for the selected friend, and
 * manages the user's consent preferences and the checks that decide whether cached messages may be
 * shown or revealed. RefreshContentAgreement fetches the agreement and the direct permission
 * together and stores the agreement in currentContentAgreement. RefreshConversationConsentGate
 * then reads it to switch between the composer and a notice panel that is built once over the
 * composer. OpenContentAgreement and OpenContentPreferences build dialogs whose handlers live in
 * separate review and editor objects. RefreshContentPreferences applies a server preference
 * revision, and CanDisplayIncoming and CanRevealContent only pass an incoming entry projected
 * under that active revision. Async methods capture account, api and local before awaiting and
 * drop their result if any of these changed, while generation counters drop responses that a newer
 * request has superseded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    // Adults mutually choose content before chatting; teen conversations skip this.
    private static string AgreementStatusText(ContentAgreement agreement)
    {
        // The order of checks sets the priority: age setup comes first, then the teen notice, then
        // whether agreement is required. An agreement with both AgeSetupRequired and
        // AdultTalkingToTeen true therefore gets the age-setup text.
        if (agreement.AgeSetupRequired)
            return "Both people need to complete their private age setup before chatting.";
        if (agreement.AdultTalkingToTeen)
        {
            return agreement.YouAcknowledged
                ? "You reviewed the teen-safety notice. Keep the conversation age-appropriate; teen protections always apply."
                : "Your friend is under 18. Review the teen-safety notice before chatting.";
        }
        if (!agreement.RequiresAgreement) return "Basic messages are ready. Conversations involving a teen skip mutual-consent setup; age restrictions still apply.";
        return agreement.YouAcknowledged
            ? "You reviewed your shared boundaries; chat permission still applies. keep respecting them, and review again when they change."
            : "Review the matches between your default consents before chatting. No changes are required.";
    }

    /// <summary>
    /// The gate panel is created at most once, the first time this runs while the composer's parent
    /// is a Grid. Later calls only update visibility, text, the button and where the permission
    /// panel sits.
    /// </summary>
    private void RefreshConversationConsentGate()
    {
        // Returns without doing anything while these named elements are still null.
        if (ConversationComposerPanel is null || ConversationSendActions is null) return;
        if (conversationConsentGate is null)
        {
            // If the composer is not a direct child of a Grid, no gate is built and
            // conversationConsentGate stays null, so the gate steps below are skipped.
            if (ConversationComposerPanel.Parent is Grid surface)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = "Before You Start Chatting", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 8) });
                panel.Children.Add(conversationConsentGateText);
                conversationConsentSetupButton = new()
                {
                    Content = "Review Our Default Matches",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new(0, 12, 0, 0)
                };
                conversationConsentSetupButton.Click += async (_, _) => await OpenContentAgreement();
                panel.Children.Add(conversationConsentSetupButton);
                directPermissionPanel = new();
                panel.Children.Add(directPermissionPanel);
                conversationConsentGate = new()
                {
                    Child = panel,
                    Padding = new(18),
                    Margin = new(0, 10, 0, 0),
                    Background = ThemePalette.Brush("Notice"),
                    CornerRadius = new(12)
                };
                // The gate takes the composer's grid row plus the row below it, so it covers that
                // area when the composer is collapsed.
                Grid.SetRow(conversationConsentGate, Grid.GetRow(ConversationComposerPanel));
                Grid.SetRowSpan(conversationConsentGate, 2);
                surface.Children.Add(conversationConsentGate);
            }
        }
        var friend = FriendsList.SelectedItem as Friend;
        var allowed = CurrentFriendAllowsMessages();
        // When messages are not allowed, the shown thread and everything opened from it are torn
        // down, not just hidden.
        if (!allowed && ConversationList is not null)
        {
            // Bumping the generation and emptying the signature mean nothing compared against the
            // previous values still matches them.
            conversationGeneration++;
            conversationSignature = "";
            ConversationList.ItemsSource = null;
            // A hidden thread must not keep revealed private media mapped.
            ConversationEmpty.Visibility = Visibility.Collapsed;
            CloseConversationSearchViews();
            CloseAttachmentViewer();
            CloseMessageLinkViews();
            imageConfirmations.Clear();
            RefreshComposerReply();
        }
        // The chained assignment gives the composer and the send actions the same visibility.
        ConversationComposerPanel.Visibility = ConversationSendActions.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        if (conversationConsentGate is not null)
            conversationConsentGate.Visibility = friend is not null && !allowed ? Visibility.Visible : Visibility.Collapsed;
        // The agreement text is used only if the stored agreement belongs to the selected friend.
        // An agreement for a different friend, or none at all, shows the generic checking message.
        conversationConsentGateText.Text = currentContentAgreement is { } shownAgreement && shownAgreement.FriendId == friend?.UserId
            ? AgreementStatusText(shownAgreement)
            : "Checking the matches between your consent defaults. You can review them without changing any choices. Your drafts stay saved.";
        if (conversationConsentSetupButton is not null)
        {
            conversationConsentSetupButton.Content = currentContentAgreement?.AdultTalkingToTeen == true
                ? "Review Teen-Safety Notice"
                : "Review Mutual Consent";
            conversationConsentSetupButton.IsEnabled = true;
            // The button is hidden only when the selected friend's own agreement already allows
            // messages. It stays visible while no matching agreement is loaded.
            conversationConsentSetupButton.Visibility = currentContentAgreement is { } buttonAgreement && buttonAgreement.FriendId == friend?.UserId
                && AgreementAllowsMessages(buttonAgreement)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
        }
        if (directPermissionPanel is not null)
        {
            // A WPF element can have only one logical parent, so the permission panel is detached
            // from its current container before it is inserted anywhere else.
            if (directPermissionPanel.Parent is Panel oldContainer) oldContainer.Children.Remove(directPermissionPanel);
            // When messages are allowed the panel goes to the top of the composer. Otherwise it is
            // appended inside the gate's stack.
            if (allowed) ConversationComposerPanel.Children.Insert(0, directPermissionPanel);
            else if (conversationConsentGate?.Child is StackPanel gate) gate.Children.Add(directPermissionPanel);
            RenderDirectConversationPermission();
        }
    }

    /// <summary>
    /// CallerMemberName fills usageCaller with the calling method's name unless a value is passed.
    /// OpenContentPreferences relies on this, while OpenContentAgreement passes nameof explicitly.
    /// </summary>
    private Window ContentDialog(string title, [System.Runtime.CompilerServices.CallerMemberName] string usageCaller = "") =>
        ValbenixDialog.Create(this, title, 650, 740, usageCaller);

    private void ResetContentAgreement()
    {
        ResetDirectConversationPermission();
        // Incrementing the generation makes any RefreshContentAgreement still awaiting fail its
        // generation check, so its result and its error are both discarded.
        contentAgreementGeneration++;
        currentContentAgreement = null;
        contentAgreementSignature = "";
        if (ConversationSharedGender is not null) ConversationSharedGender.Text = "";
        if (ConversationConsentSummaryButton is not null) ConversationConsentSummaryButton.ToolTip = "Mutual Consents";
        // Closing the dialog and clearing renderContentAgreement stop later refreshes from
        // rendering into a dialog for a friend that is no longer current.
        contentAgreementWindow?.Close();
        contentAgreementWindow = null;
        contentAgreementWindowFriend = null;
        renderContentAgreement = null;
        if (ContentAgreementStatus is not null) ContentAgreementStatus.Text = "Choose a friend to review mutual consent.";
        RefreshConversationConsentGate();
    }

    private async Task RefreshContentAgreement()
    {
        // Snapshots of account, client and selection, compared after the await to detect that the
        // context changed.
        var owner = account;
        var client = api;
        var friend = FriendsList.SelectedItem as Friend;
        if (owner is null || client is null || friend is null)
        {
            ResetDirectConversationPermission();
            currentContentAgreement = null;
            if (ConversationSharedGender is not null) ConversationSharedGender.Text = "";
            if (ContentAgreementStatus is not null) ContentAgreementStatus.Text = "Choose a friend to review mutual consent.";
            RefreshConversationConsentGate();
            return;
        }
        // The generation is taken before awaiting. Any later refresh or reset increments the
        // counter, so only the newest call applies its result.
        var generation = ++contentAgreementGeneration;
        // On a friend switch, the old agreement is dropped at once so the gate does not show the
        // previous friend's status while loading.
        if (currentContentAgreement?.FriendId != friend.UserId)
        {
            ResetDirectConversationPermission();
            currentContentAgreement = null;
            ConversationSharedGender.Text = "";
            ConversationConsentSummaryButton.ToolTip = "Mutual Consents";
            ContentAgreementStatus.Text = "Checking mutual consent…";
            RefreshConversationConsentGate();
        }
        try
        {
            // The permission refresh and the agreement GET run concurrently. WhenAll waits for
            // both, and a failure in either lands in the catch below.
            var directPermissionTask = RefreshDirectConversationPermission();
            var agreementTask = client.Get<ContentAgreement>($"api/content/friends/{friend.UserId}/agreement");
            await Task.WhenAll(directPermissionTask, agreementTask);
            var agreement = await agreementTask;
            // The response is dropped if the account, client, selected friend or generation
            // changed while awaiting.
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) ||
                ((FriendsList.SelectedItem as Friend)?.UserId != friend.UserId) ||
                generation != contentAgreementGeneration) return;
            var changed = currentContentAgreement is ContentAgreement old &&
                old.FriendId == friend.UserId &&
                old.Version != agreement.Version;
            if (changed)
            {
                CloseAttachmentViewer();
                imageConfirmations.Clear();
            }
            // Read before the overwrite so the history sync below runs only on a transition to
            // allowed. A previous null or blocking agreement followed by an allowing one syncs;
            // two allowing agreements in a row do not.
            var wasAllowed = currentContentAgreement is { } knownAgreement && AgreementAllowsMessages(knownAgreement);
            currentContentAgreement = agreement;
            if (changed)
            {
                conversationSignature = "";
                RefreshFriends(true);
                RefreshConversation();
            }
            ContentAgreementStatus.Text = AgreementStatusText(agreement);
            RefreshConversationConsentGate();
            if (AgreementAllowsMessages(agreement) && !wasAllowed)
            {
                await SyncServerHistory();
                RefreshConversation();
            }
            // The signature joins every field the review displays depend on, for example
            // "42/3/True/False/True/False/False". The tooltip and open dialog are rebuilt only
            // when it differs from the last one.
            var signature = $"{friend.UserId}/{agreement.Version}/{agreement.YouAcknowledged}/{agreement.TheyAcknowledged}/{agreement.RequiresAgreement}/{agreement.AgeSetupRequired}/{agreement.AdultTalkingToTeen}";
            if (signature != contentAgreementSignature)
            {
                // The tooltip body is replaced only if the tooltip already holds a ScrollViewer.
                // After a reset it is a plain string, so nothing is built here.
                if (ConversationConsentSummaryButton.ToolTip is ScrollViewer viewer)
                    viewer.Content = BuildMutualConsentReviewBody(agreement);
                // The open review dialog is re-rendered only if it was opened for this same
                // friend.
                if (contentAgreementWindowFriend == friend.UserId) renderContentAgreement?.Invoke(agreement);
            }
            // Stored on every successful pass, whether or not it changed.
            contentAgreementSignature = signature;
        }
        catch (Exception ex)
        {
            // Errors update the UI only when this call is still current. Failures from superseded
            // calls are ignored.
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client) &&
                (FriendsList.SelectedItem as Friend)?.UserId == friend.UserId && generation == contentAgreementGeneration)
            {
                currentContentAgreement = null;
                ConversationSharedGender.Text = "";
                ContentAgreementStatus.Text = "Could not check mutual consent. Click to retry. " + Friendly(ex);
                RefreshConversationConsentGate();
            }
        }
    }

    /// <summary>
    /// "general" has its own rule: Open unless strict reveal is on or general is set to "ask".
    /// Every other category combines the restriction of itself and all its parents. Any level 2
    /// gives Blocked, any level 1 or strict reveal gives Ask Before Showing, and otherwise it is
    /// Show. For example, a parent at 1, the category at 0 and strict off gives Ask Before Showing.
    /// </summary>
    private static string AgreementMode(ContentSummary summary, ContentCategory category)
    {
        if (category.Id == "general")
            return !summary.StrictReveal && summary.Categories.GetValueOrDefault("general") != "ask" ? "Open" : "Ask Before Showing";
        var modes = category.Parents.Append(category.Id).Select(id => ContentPolicy.Restriction(summary.Categories.GetValueOrDefault(id))).ToArray();
        if (modes.Any(mode => mode == 2)) return "Blocked";
        return !summary.StrictReveal && !modes.Any(mode => mode == 1) ? "Show" : "Ask Before Showing";
    }

    private async Task OpenContentAgreement()
    {
        var owner = account;
        var client = api;
        var friend = FriendsList.SelectedItem as Friend;
        if (owner is null || client is null || friend is null)
        {
            Status("Choose a friend to review mutual consent.");
            return;
        }
        // Only one review dialog exists at a time. Asking again activates it.
        if (contentAgreementWindow is not null)
        {
            contentAgreementWindow.Activate();
            return;
        }
        // The flag stops a second click during the load from starting a second dialog. It is
        // cleared in finally even if the refresh throws.
        if (contentAgreementOpening) return;
        contentAgreementOpening = true;
        try
        {
            Status("Loading mutual consents… You can continue using Kine.");
            await RefreshContentAgreement();
        }
        finally
        {
            contentAgreementOpening = false;
        }
        // Checked again after the await in case a window was assigned meanwhile.
        if (contentAgreementWindow is not null)
        {
            contentAgreementWindow.Activate();
            return;
        }
        // No dialog opens if the context changed or no agreement for this friend was loaded. A
        // failed refresh leaves currentContentAgreement null.
        if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) ||
            (FriendsList.SelectedItem as Friend)?.UserId != friend.UserId ||
            currentContentAgreement is not { } initialAgreement || initialAgreement.FriendId != friend.UserId) return;
        var dialog = ContentDialog(initialAgreement.AdultTalkingToTeen
            ? "Before Chatting With A Teen"
            : "Mutual Consent With " + friend.DisplayName, nameof(OpenContentAgreement));
        // Recorded before rendering so RefreshContentAgreement can re-render this dialog through
        // renderContentAgreement when the friend matches.
        contentAgreementWindow = dialog;
        contentAgreementWindowFriend = friend.UserId;
        // The teen notice uses a smaller dialog than the default size.
        if (initialAgreement.AdultTalkingToTeen)
        {
            dialog.Width = 640;
            dialog.Height = 410;
            dialog.MinWidth = 420;
            dialog.MinHeight = 340;
        }
        var root = new DockPanel { Margin = new(22) };
        var panel = new StackPanel();
        var introduction = AdminText(initialAgreement.AdultTalkingToTeen
            ? "This person is under 18. Keep this conversation age-appropriate. Do not send sexual content or proposals, request private images, pressure them to keep secrets, arrange unsafe meetings, or encourage them to leave home. Teen safety restrictions always apply."
            : "Your default choices are already in place. Review what you both allow; you do not need to change anything to chat.");
        panel.Children.Add(introduction);
        var table = new ContentControl();
        panel.Children.Add(table);
        var actions = new StackPanel { Margin = new(0, 14, 0, 0) };
        var feedback = AdminText("");
        actions.Children.Add(feedback);
        var reviewed = new CheckBox { Content = new TextBlock { Text = "I have reviewed our mutual choices and agree to respect these boundaries.", TextWrapping = TextWrapping.Wrap }, Margin = new(0, 0, 0, 10) };
        actions.Children.Add(reviewed);
        // The accept button starts disabled.
        var accept = new Button { Content = "Agree And Start Chatting", IsEnabled = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        actions.Children.Add(accept);
        var edit = new Button { Content = "Edit My Choices" };
        var baseline = new Button { Content = "My Defaults" };
        var refresh = new Button { Content = "Refresh" };
        var close = new Button { Content = "Close" };
        actions.Children.Add(ValbenixDialog.Actions(edit, close, baseline, refresh));
        // The dialog's state and handlers live in ContentAgreementReview: rendering, agreeing, editing and refreshing.
        var review = new ContentAgreementReview { main = this, owner = owner, client = client, friend = friend, dialog = dialog, panel = panel, table = table,
            introduction = introduction, feedback = feedback, reviewed = reviewed, accept = accept, edit = edit, baseline = baseline };
        // Kept so later agreement refreshes can re-render this dialog with the new agreement.
        renderContentAgreement = review.Render;
        review.Render(initialAgreement);
        reviewed.Checked += review.Reviewed_Checked;
        reviewed.Unchecked += review.Reviewed_Unchecked;
        accept.Click += review.Accept_Click;
        baseline.Click += review.Baseline_Click;
        edit.Click += review.Edit_Click;
        refresh.Click += review.Refresh_Click;
        close.Click += review.Close_Click;
        dialog.Closed += review.Dialog_Closed;
        // DockPanel fills the remaining space with its last child by default, so the bottom-docked
        // actions are added before the scroll viewer.
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = root;
        ValbenixDialog.ShowTask(dialog);
    }

    private void InitializeContentPreferencesUI()
    {
        var consentSection = new StackPanel();
        // The section and button are kept in fields so NavigateToConsentDefaults can scroll to the
        // section and focus the button.
        consentDefaultsSection = consentSection;
        consentSection.Children.Add(ScreenHelp.Heading("Consent Defaults", "Choose what you are open to receiving and discussing. Your Yes and Ask Me First defaults apply to all friends; you can add choices for a particular friend. Your unmatched private choices are not shared.\n\nAdults agree on their mutual consents before chatting with another adult. Conversations involving a teen skip this setup and always follow the age restrictions. Your default Yes and Ask Me First choices apply to every friend; you can add more choices for a particular friend. To withdraw a default choice, change it in Setup. Closed images require an explicit one-time viewing choice. Recognition checks are imperfect. Shared interests or boundaries never imply personal permission. Topic choices never authorize harming, harassing, or abusing anyone. Ordinary emotions and asking for help do not require a special topic permission.", 22));
        consentSection.Children.Add(contentPreferencesSummary);
        var consentButton = new System.Windows.Controls.Button { Content = "Edit Consents", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        consentDefaultsButton = consentButton;
        // Opens the defaults editor with no friend and not in onboarding. The returned bool is
        // ignored here.
        consentButton.Click += async (_, _) => await OpenContentPreferences(null, false);
        consentSection.Children.Add(consentButton);
        SetupConsentsSection.Children.Add(consentSection);
    }

    // The consent editor: your defaults for everyone, or your extra choices for one friend. Its state and
    // handlers live in ContentPreferencesEditor. Returns whether the choices were saved.
    private async Task<bool> OpenContentPreferences(Friend? friend, bool onboarding)
    {
        // Snapshots compared after the await. A changed account, client or local cache aborts with
        // false.
        var owner = account;
        var client = api;
        var cache = local;
        if (owner is null || client is null || cache is null) return false;
        ContentPreferences current;
        try { current = await client.Get<ContentPreferences>("api/content/preferences"); }
        catch (Exception ex)
        {
            // A load failure is reported only while the same account and client are still active.
            if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) Status("Your consents could not be loaded. " + Friendly(ex));
            return false;
        }
        if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || !ReferenceEquals(local, cache)) return false;
        var dialog = ContentDialog(friend is null ? onboarding ? "Set Your Consent Defaults" : "Consent Defaults" : "Consents With " + friend.DisplayName);
        var editor = new ContentPreferencesEditor
        {
            main = this, owner = owner, client = client, cache = cache, friend = friend, dialog = dialog, current = current,
            categoryRows = [], selections = [], basicModes = [],
            phrases = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxLength = 4000 },
            strict = new CheckBox { Content = "Ask me before showing every permitted incoming message" },
            profanity = new CheckBox { Content = "Hide obvious profanity" },
            save = new Button { Content = onboarding ? "Save And Continue" : "Save Consents" },
            error = AdminText("")
        };
        // For a friend, an existing per-friend override supplies categories, phrases and strict
        // reveal, with the defaults as fallback. Profanity filtering always comes from the
        // defaults.
        var own = friend is null ? null : current.FriendOverrides.GetValueOrDefault(friend.UserId);
        var modes = own?.Categories ?? current.Categories;
        editor.phrases.Text = string.Join(Environment.NewLine, own?.BlockedPhrases ?? current.BlockedPhrases);
        // Precedence: the override's StrictRevealOverride, then the override's StrictReveal, then
        // the default StrictReveal.
        editor.strict.IsChecked = own?.StrictRevealOverride ?? own?.StrictReveal ?? current.StrictReveal;
        editor.profanity.IsChecked = current.FilterProfanity;
        var panel = new StackPanel();
        panel.Children.Add(AdminText(friend is null
            ? "Choose what you are open to receiving and discussing. Yes and Ask Me First apply to all friends; No keeps a topic closed. Nothing here is shared unless it matches a friend's choices."
            : "These choices apply only to chats with " + friend.DisplayName + ". Use My Default keeps your everyday choice."));
        if (friend is null)
        {
            panel.Children.Add(AdminText("Basic Messages", true));
            var basic = new WrapPanel();
            // Basic message radios appear only in the defaults editor. The one matching
            // BasicMessagesMode starts checked, and an unrecognised mode leaves none checked.
            foreach (var (mode, label) in new[] { ("show", "Yes"), ("ask", "Ask Me First"), ("block", "No") })
            {
                var button = new RadioButton { Content = label, GroupName = "basic-messages", Margin = new(0, 2, 14, 2), IsChecked = current.BasicMessagesMode == mode };
                editor.basicModes[mode] = button;
                basic.Children.Add(button);
            }
            panel.Children.Add(basic);
        }
        foreach (var category in ContentPolicy.Categories)
        {
            // Categories that have parents are indented by 18.
            var row = new StackPanel { Margin = new(category.Parents.Count > 0 ? 18 : 0, 8, 0, 0) };
            row.Children.Add(AdminText(category.Name, true));
            var choices = new WrapPanel();
            var buttons = new Dictionary<string, RadioButton>();
            // Only the per-friend editor offers "inherit".
            var options = friend is null
                ? new[] { ("show", "Yes"), ("ask", "Ask Me First"), ("block", "No") }
                : new[] { ("inherit", "Use My Default"), ("show", "Yes"), ("ask", "Ask Me First"), ("block", "No") };
            // A category missing from the modes starts on "block" in the defaults editor and on
            // "inherit" in the per-friend editor.
            var selected = modes.TryGetValue(category.Id, out var chosen) ? chosen : friend is null ? "block" : "inherit";
            foreach (var (mode, label) in options)
            {
                // Each category has its own GroupName, so its radios are exclusive among
                // themselves only.
                var button = new RadioButton { Content = label, GroupName = "category-" + category.Id, Margin = new(0, 2, 14, 2), IsChecked = mode == selected };
                // IsChecked is set in the initializer before this handler is attached, so the
                // initial selection does not fire Category_Checked.
                button.Checked += editor.Category_Checked;
                buttons[mode] = button;
                choices.Children.Add(button);
            }
            row.Children.Add(choices);
            editor.selections[category.Id] = buttons;
            editor.categoryRows[category.Id] = row;
            panel.Children.Add(row);
        }
        panel.Children.Add(AdminText("Blocked Words And Phrases · One Per Line", true));
        panel.Children.Add(editor.phrases);
        panel.Children.Add(editor.strict);
        // The profanity box appears only in the defaults editor. The per-friend editor shows the
        // gender consent section instead.
        if (friend is null) panel.Children.Add(editor.profanity);
        else panel.Children.Add(GenderConsentSection(dialog, friend));
        var cancel = new Button { Content = onboarding ? "Finish Later" : "Cancel" };
        cancel.Click += editor.Cancel_Click;
        editor.save.Click += editor.Save_Click;
        var actions = new StackPanel();
        actions.Children.Add(editor.error);
        actions.Children.Add(ValbenixDialog.Actions(editor.save, cancel));
        var root = new DockPanel { Margin = new(22) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = root;
        // Applies visibility once for the initial selections, because their handlers did not fire.
        editor.UpdateCategoryVisibility();
        ValbenixDialog.ShowTask(dialog);
        // Reports success only if the editor marked the choices saved and the account and client
        // are still the same.
        return editor.saved && account?.UserId == owner.UserId && ReferenceEquals(api, client);
    }

    private void NavigateToConsentDefaults()
    {
        // A window with a directChatOwner hands the navigation to that window and activates it.
        if (directChatOwner is { } owner) { owner.NavigateToConsentDefaults(); owner.Activate(); return; }
        AppView.SelectedItem = SetupTab;
        SetupCategories.SelectedItem = SetupConsentTab;
        // Deferred to Loaded priority so the newly selected tab is laid out before the section is
        // scrolled into view and focused.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            consentDefaultsSection?.BringIntoView();
            consentDefaultsButton?.Focus();
        });
    }

    /// <summary>
    /// Drops every view derived from the old preferences. Clearing activeContentPreferences makes
    /// CanDisplayIncoming and CanRevealContent return false for incoming entries until
    /// RefreshContentPreferences runs again.
    /// </summary>
    private void InvalidateContentPreferences()
    {
        InvalidatePostNotificationPreviews();
        ClearNearbyChatPreviews();
        ClearProfilePhotos();
        CloseMessageLinkViews();
        CloseAttachmentViewer();
        imageConfirmations.Clear();
        // Iterates a copy, so the dictionary may change while the windows close.
        foreach (var window in tradeWindows.Values.ToArray()) window.Close();
        ResetDirectConversationPermission();
        activeContentPreferences = null;
        contentPreferencesAccount = null;
        contentPreferencesCache = null;
        contentPreferencesSummary.Text = "Incoming content is hidden while preferences are checked.";
        currentContentAgreement = null;
        RefreshConversationConsentGate();
        conversationSignature = "";
        conversationGeneration++;
        RefreshFriends(true);
        RefreshConversation();
        RefreshComposerReply();
    }

    private async Task RefreshContentPreferences()
    {
        // Skipped while a save is in progress. The same check is repeated after the await.
        if (contentPreferencesSaving) return;
        var owner = account;
        var client = api;
        var cache = local;
        if (owner is null || client is null || cache is null) return;
        var preferences = await client.Get<ContentPreferences>("api/content/preferences");
        if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || !ReferenceEquals(local, cache) || contentPreferencesSaving) return;
        // A slow refresh of an older revision must not erase a newer setting.
        if (cache.Data.Preferences is { } cachedPreferences && preferences.Revision < cachedPreferences.Revision) return;
        // The same revision already active for this account and cache needs no work.
        if (activeContentPreferences?.Revision == preferences.Revision &&
            contentPreferencesAccount == owner.UserId && ReferenceEquals(contentPreferencesCache, cache))
            return;
        // Incoming text must not outlive the preference version that authorized it.
        if (contentPreferencesAccount != owner.UserId || !ReferenceEquals(contentPreferencesCache, cache))
        {
            // Only on an account or cache switch: if any incoming history entry, or any of its
            // versions, contains a video link, HistoryCursor is reset to 0.
            var hasIncomingVideo = cache.Data.History.Any(entry =>
                entry.From != owner.UserId &&
                (VideoLinks.Extract(entry.Text).Count > 0 ||
                 entry.Versions.Any(version => VideoLinks.Extract(version.Text).Count > 0)));
            // Local text projections may predate this account's server-projected policy. Rebuild this
            // local cache from the current projection before applying the new preference revision.
            if (hasIncomingVideo)
                cache.Data.HistoryCursor = 0;
        }
        InvalidatePostNotificationPreviews();
        ClearNearbyChatPreviews();
        ClearProfilePhotos();
        // The revision is applied before the new preferences are stored, so stale entries are
        // cleared first.
        ApplyContentPolicyRevision(preferences.Revision);
        cache.Data.Preferences = preferences;
        activeContentPreferences = preferences;
        contentPreferencesAccount = owner.UserId;
        contentPreferencesCache = cache;
        // Counts categories other than general and gender-sharing that are set to show or ask. For
        // example, {general: show, a: ask, b: block} gives 1.
        var selected = preferences.Categories.Count(pair => pair.Key is not ("general" or "gender-sharing") && pair.Value is "show" or "ask");
        contentPreferencesSummary.Text = selected == 0
            ? "Basic text only. Optional topics stay closed; images stay hidden unless you choose to view one once."
            : $"{selected} categories selected · " + (preferences.StrictReveal ? "Every permitted incoming message needs your reveal." : "Your Show / Ask Before Showing choices apply.");
        // The basic messages mode is prepended to the summary. Any mode other than ask or block
        // reads as Yes.
        contentPreferencesSummary.Text = "Basic Messages: " +
            (preferences.BasicMessagesMode == "ask" ? "Ask Me First" : preferences.BasicMessagesMode == "block" ? "No" : "Yes") +
            ". " + contentPreferencesSummary.Text;
        // The cache is saved before the views refresh, and the account and cache are checked again
        // after the await.
        await cache.SaveAsync();
        if (account?.UserId != owner.UserId || !ReferenceEquals(local, cache))
            return;
        conversationSignature = "";
        RefreshFriends(true);
        RefreshConversation();
        RefreshComposerReply();
    }

    // Messages projected under an older preference revision are fetched again under the new one.
    private void ApplyContentPolicyRevision(long revision)
    {
        // A no-op when this cache already had this revision applied. The fields are updated even
        // if no entry turns out to be stale.
        if (local is not { } cache || (ReferenceEquals(appliedPolicyStore, cache) && appliedPolicyRevision == revision)) return;
        appliedPolicyStore = cache;
        appliedPolicyRevision = revision;
        // Only server-history entries from other users are stale candidates. Own and local-only
        // entries keep their caches. For example, with revision 6, an incoming server entry at
        // revision 5 has its message caches cleared.
        var stale = cache.Data.History.Where(entry => entry.ServerHistory && entry.From != account?.UserId && entry.ContentPolicyRevision != revision).ToList();
        if (stale.Count == 0) return;
        foreach (var entry in stale) cache.Attachments.ClearMessageCaches(entry.Id);
        cache.Data.HistoryCursor = 0;
        conversationSignature = "";
    }

    // Incoming video links are shown only from a projection the host made under the current preferences.
    private bool IncomingVideoCacheTrusted(HistoryEntry entry) =>
        entry.From == account?.UserId ||
        (VideoLinks.Extract(entry.Text).Count == 0 && entry.Versions.All(version => VideoLinks.Extract(version.Text).Count == 0)) ||
        (entry.ServerHistory && activeContentPreferences is { } preferences && entry.ContentPolicyRevision == preferences.Revision);

    private bool CanDisplayIncoming(HistoryEntry entry)
    {
        // The profanity check comes before the own-message check, so even own messages are hidden
        // while their projection is outdated.
        if (account is null) return false;
        if (!ProfanityProjectionCurrent(entry)) return false;
        if (entry.From == account.UserId) return true;
        // An incoming entry needs a current, trusted server projection for the active account and
        // cache. Held or blocked entries fail here and go through CanRevealContent and the
        // placeholder instead.
        return IncomingVideoCacheTrusted(entry) && entry.ServerHistory &&
               activeContentPreferences is { } preferences && account.UserId == contentPreferencesAccount &&
               ReferenceEquals(contentPreferencesCache, local) &&
               entry.ContentPolicyRevision == preferences.Revision &&
               !entry.ContentHeld && !entry.ContentBlocked;
    }

    private bool CanRevealContent(HistoryEntry entry)
    {
        // Mirrors CanDisplayIncoming, but requires the entry to be addressed to this account and
        // held. A held, unblocked entry at the current revision passes here but fails
        // CanDisplayIncoming.
        return ProfanityProjectionCurrent(entry) && account is not null && entry.To == account.UserId &&
               IncomingVideoCacheTrusted(entry) && entry.ServerHistory &&
               activeContentPreferences is { } preferences && account.UserId == contentPreferencesAccount &&
               ReferenceEquals(contentPreferencesCache, local) &&
               entry.ContentPolicyRevision == preferences.Revision &&
               entry.ContentHeld && !entry.ContentBlocked;
    }

    /// <summary>
    /// Placeholder priority: outdated profanity projection, then blocked, then not revealable, then
    /// held.
    /// </summary>
    private string ContentPlaceholder(HistoryEntry entry) =>
        !ProfanityProjectionCurrent(entry) ? "Refreshing this message after a word-filter update…" :
        entry.ContentBlocked ? "Message blocked by your content preferences." :
        !CanRevealContent(entry) ? "Incoming content is hidden until your preferences are checked." :
        "Message held. Reveal it only when you choose.";

    private bool CanDisplayReply(HistoryEntry entry)
    {
        // A quoted reply is hidden if its projection is outdated, there is no reply or account, or
        // the quoted message was removed locally.
        if (!ProfanityProjectionCurrent(entry) || entry.Reply is not { } reply ||
            account is null || local?.Data.Removed.Contains(reply.MessageId) == true)
            return false;
        if (reply.From == account.UserId) return true;
        // Another user's quoted message must be in local history and itself displayable. If it is
        // not found, the reply is hidden.
        var source = local?.Data.History.FirstOrDefault(item => item.Id == reply.MessageId);
        return source is not null && CanDisplayIncoming(source);
    }
}
