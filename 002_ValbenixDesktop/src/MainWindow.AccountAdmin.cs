/*
 * Builds the account settings screen and the moderation screen of the main window, and runs their
 * server calls through the shared `api` client. `InitializeAccountAdminUI` builds the panels once
 * and wires the buttons to async handlers. `ResetAccountAdminUI` returns everything to the state
 * that fits whichever `account` is current, which may be null. Each async handler copies `account`
 * and `api` before its await and drops the result unless the same user and client are still
 * current afterwards. The three paged loaders also check a generation counter, so an older request
 * cannot overwrite a newer one, and they keep an `after` cursor for their More buttons. The
 * identity lookup adds a delayed search list under a text box and stores the picked user id in
 * `adminIdentitySelections`, which the loaders prefer over free text.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Wrapping text block used for the labels and body lines of every admin list and form; `bold`
    /// selects SemiBold rather than Bold.
    /// </summary>
    private static TextBlock AdminText(string text, bool bold = false) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Margin = new Thickness(0, 3, 0, 6)
    };

    /// <summary>
    /// Themed rounded card that wraps each user, message and audit entry, and the manage panel, so
    /// list items are visually separated.
    /// </summary>
    private static Border AdminCard(UIElement content) => new()
    {
        Child = content,
        Background = ThemePalette.Brush("Surface"),
        BorderBrush = ThemePalette.Brush("Border"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(12),
        Margin = new Thickness(0, 0, 0, 10)
    };

    /// <summary>
    /// Returns the user id picked from this box's match list, or null when the text was typed
    /// freely or was edited after a pick.
    /// </summary>
    private Guid? SelectedAdminIdentity(TextBox box) =>
        adminIdentitySelections.TryGetValue(box, out var userId) ? userId : null;

    /// <summary>
    /// Inserts a hidden match list directly after `box` in `panel`, so `box` must already be a
    /// child of `panel`. Typing searches the server after a short pause; picking a match stores the
    /// user's id and calls `reload`. When `allowOnlyCurrentHostUsers` is true, copied snapshot
    /// accounts are excluded both in the request and in the results.
    /// </summary>
    private void AddAdminIdentityLookup(Panel panel, TextBox box, Func<Task> reload, bool allowOnlyCurrentHostUsers)
    {
        var matches = new ListBox { MaxHeight = 180, MinWidth = 280, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        System.Windows.Automation.AutomationProperties.SetName(matches, "Matching accounts");
        panel.Children.Insert(panel.Children.IndexOf(box) + 1, matches);
        // `lookup` is a per-box generation counter shared by both handlers. `selecting` marks text
        // that the selection handler writes itself.
        var lookup = 0; var selecting = false;
        box.TextChanged += async (_, _) =>
        {
            // The selection handler's own write to `box.Text` must not count as an edit, or it
            // would erase the pick it just made.
            if (selecting) return;
            // Any real edit discards the earlier pick, so the loaders fall back to searching by
            // the typed text.
            adminIdentitySelections.Remove(box);
            var text = box.Text.Trim(); var generation = ++lookup;
            matches.Items.Clear(); matches.Visibility = Visibility.Collapsed;
            var owner = account; var client = api;
            // Fewer than two characters, no signed-in user, a user who fails
            // `IsFeatureRequestOwner`, or no client means no search; the list simply stays
            // cleared. For example, typing "a" hides the list and stops here.
            if (text.Length < 2 || owner is null || !IsFeatureRequestOwner(owner) || client is null) return;
            try
            {
                // Debounce: typing "abc" quickly raises `lookup` three times, and only the handler
                // holding the last value passes the check after the 300 ms delay.
                await Task.Delay(300);
                if (generation != lookup) return;
                // Asks for at most 8 matches from the start of the result set. `includeCopied` is
                // the inverse of `allowOnlyCurrentHostUsers`, so "false" is sent when only
                // current-host users are wanted.
                var page = await client.Get<AdminPage<AdminUser>>($"api/admin/users?query={Uri.EscapeDataString(text)}&after=0&limit=8&includeCopied={(!allowOnlyCurrentHostUsers).ToString().ToLowerInvariant()}");
                // Results are dropped if a newer keystroke or pick happened, the signed-in user
                // changed, or the client was replaced during the request.
                if (generation != lookup || account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
                foreach (var user in page.Items.Where(user => !allowOnlyCurrentHostUsers || !user.IsCopiedSnapshot))
                    matches.Items.Add(new ListBoxItem { Content = $"{user.DisplayName} (@{user.Username}) · {user.Email}", Tag = user });
                // An empty result keeps the list collapsed instead of showing an empty box.
                matches.Visibility = matches.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception) { if (generation == lookup) matches.Visibility = Visibility.Collapsed; }
        };
        // A click on a match turns it into the box's selected identity.
        matches.SelectionChanged += async (_, _) =>
        {
            // Also returns when the selection becomes empty, for example when the items are
            // cleared below.
            if (matches.SelectedItem is not ListBoxItem { Tag: AdminUser user }) return;
            // Raising the counter cancels any search still waiting out its delay, so it cannot
            // reopen the list after the pick.
            lookup++;
            // `selecting` wraps the assignment so the TextChanged handler returns early and keeps
            // the entry stored next.
            selecting = true; box.Text = "@" + user.Username; selecting = false;
            // The stored id makes `SelectedAdminIdentity` return this user, and the loaders then
            // send `userId` instead of the free text.
            adminIdentitySelections[box] = user.UserId;
            matches.Items.Clear(); matches.Visibility = Visibility.Collapsed;
            // Runs the section's search at once with the picked identity.
            await reload();
        };
    }

    /// <summary>
    /// Builds the account settings panel and the Users, Messages and Audit moderation tabs. It
    /// registers their badges, calls the other sections' initializers, and adds the moderation tab
    /// with lazy loading for its lists.
    /// </summary>
    private void InitializeAccountAdminUI()
    {
        var settings = new StackPanel();
        settings.Children.Add(ScreenHelp.Heading("Account & Password",
            "Username and display-name changes are recorded with their dates in the host’s moderation audit. Your friends, messages, and account stay with you. Previous usernames remain reserved to you.\n\nChanging your password signs out your other sessions. This session stays signed in.",
            22));
        settings.Children.Add(AdminText("Username"));
        settings.Children.Add(accountUsername);
        // This hint matches the pattern that `ChangeUsername_Click` checks before sending.
        settings.Children.Add(AdminText("3–32 letters, numbers, or underscores. Use the new username the next time you sign in."));
        var changeUsername = new Button { Content = "Change Username", HorizontalAlignment = HorizontalAlignment.Left };
        changeUsername.Click += ChangeUsername_Click;
        settings.Children.Add(changeUsername);
        settings.Children.Add(new Separator { Margin = new Thickness(0, 14, 0, 14) });
        settings.Children.Add(AdminText("Display Name"));
        settings.Children.Add(accountDisplayName);
        var changeDisplayName = new Button { Content = "Change Display Name", HorizontalAlignment = HorizontalAlignment.Left };
        changeDisplayName.Click += ChangeDisplayName_Click;
        settings.Children.Add(changeDisplayName);
        settings.Children.Add(new Separator { Margin = new Thickness(0, 20, 0, 20) });
        settings.Children.Add(new TextBlock { Text = "Change Password", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        settings.Children.Add(AdminText("Current Password"));
        settings.Children.Add(currentAccountPassword);
        settings.Children.Add(AdminText("New Password"));
        settings.Children.Add(nextAccountPassword);
        // This hint matches the length and character-class checks in `ChangePassword_Click`.
        settings.Children.Add(AdminText("8–128 characters, including an uppercase letter, a lowercase letter, and a number. Symbols are optional."));
        settings.Children.Add(AdminText("Retype New Password"));
        settings.Children.Add(confirmAccountPassword);
        var changePassword = new Button { Content = "Change Password", HorizontalAlignment = HorizontalAlignment.Left };
        changePassword.Click += ChangePassword_Click;
        settings.Children.Add(changePassword);
        settings.Children.Add(accountSettingsStatus);
        SetupAccountSection.Children.Add(settings);
        InitializeContentPreferencesUI();
        InitializeUserDevicesUI();
        InitializeUserBlocksUI();

        var users = new StackPanel { Margin = new Thickness(16), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        users.Children.Add(AdminText("Find Users By Username, Display Name Or Email", true));
        users.Children.Add(adminUserQuery);
        var findUsers = new Button { Content = "Search Users", HorizontalAlignment = HorizontalAlignment.Left };
        // The Search button always starts a fresh first page.
        findUsers.Click += async (_, _) => await LoadAdminUsers(true);
        users.Children.Add(findUsers);
        // Must follow the add of `adminUserQuery`, because the match list is inserted right after
        // it. Copied accounts are offered, and a pick reloads the user list from the start.
        AddAdminIdentityLookup(users, adminUserQuery, () => LoadAdminUsers(true), allowOnlyCurrentHostUsers: false);
        users.Children.Add(AdminText("Newest Members First · Welcome members who still have a reminder, then mark them welcomed or dismiss the reminder."));
        users.Children.Add(AdditionalModeratorAccountForm());
        var manage = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
        manage.Children.Add(adminSelectedUser);
        manage.Children.Add(AdminText("Ban Reason · Required To Ban"));
        manage.Children.Add(adminBanReason);
        manage.Children.Add(adminBlockInstallations);
        // The ban and unban buttons act on `selectedAdminUser`, which is set by an entry's Manage
        // Account button.
        manage.Children.Add(new WrapPanel { Children = { adminBan, adminUnban, adminModeratorRole, grantAuditor, revokeAuditor } });
        users.Children.Add(AdminCard(manage));
        adminBan.Click += async (_, _) => await SetSelectedUserBan(true);
        adminUnban.Click += async (_, _) => await SetSelectedUserBan(false);
        adminModeratorRole.Click += async (_, _) => await ChangeModeratorRole();
        users.Children.Add(adminUsers);
        users.Children.Add(adminUsersMore);
        // More passes `reset: false` to append the page after `usersAfter`.
        adminUsersMore.Click += async (_, _) => await LoadAdminUsers(false);

        var messages = new StackPanel { Margin = new Thickness(16), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        messages.Children.Add(ScreenHelp.Heading("Search Message Text And Edit History",
            "Includes retained deleted messages. Sender, recipient and all available revisions are shown. Viewing this history is audited.", 16));
        messages.Children.Add(AdminText("Person · Username, Display Name, Or Email · Optional"));
        messages.Children.Add(adminMessageUser);
        messages.Children.Add(AdminText("Message Text · Optional"));
        messages.Children.Add(adminMessageQuery);
        var findMessages = new Button { Content = "Search Messages", HorizontalAlignment = HorizontalAlignment.Left };
        findMessages.Click += async (_, _) => await LoadAdminMessages(true);
        messages.Children.Add(findMessages);
        // The lookup goes under the person box, so a pick filters messages by that account's id.
        AddAdminIdentityLookup(messages, adminMessageUser, () => LoadAdminMessages(true), allowOnlyCurrentHostUsers: false);
        messages.Children.Add(adminMessages);
        messages.Children.Add(adminMessagesMore);
        adminMessagesMore.Click += async (_, _) => await LoadAdminMessages(false);

        var audit = new StackPanel { Margin = new Thickness(16), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        audit.Children.Add(ScreenHelp.Heading("Audit",
            "Recorded moderation actions, newest first: bans, role changes, mutes, and username or display-name changes, with who acted and why.", 16));
        audit.Children.Add(adminAudit);
        audit.Children.Add(adminAuditMore);
        // The audit list has no search button; its first page is loaded when its tab is first
        // opened.
        adminAuditMore.Click += async (_, _) => await LoadAdminAudit(false);

        // The order fixes the tab indexes Users = 0, Messages = 1, Audit = 2, which the
        // `adminSections` selection handler relies on. Each badge key is the lower-case title.
        foreach (var (title, content) in new[] { ("Users", users), ("Messages", messages), ("Audit", audit) })
        {
            var item = new TabItem { Header = title, Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            adminSections.Items.Add(item);
            RegisterAdminBadge(item, title.ToLowerInvariant(), title);
        }
        InitializeAdminAccessUI(users);
        RegisterAdminBadge(adminModerationTab, "admin", "Moderation");
        RegisterAdminBadge(ConversationTab, "friends", "Messages");
        InitializeReportsUI();
        InitializePublicModerationUI();
        InitializeContributionActivityUI();
        InitializeUsageDashboard();
        InitializeAuditorUI();
        InitializeSharedProfanityManagement();
        InitializeSafetyManagement();
        var panel = new DockPanel { Margin = new Thickness(16) };
        // The status line is docked and added before the tabs, so the tabs, as the DockPanel's
        // last child, fill the remaining space.
        DockPanel.SetDock(adminStatus, Dock.Bottom);
        panel.Children.Add(adminStatus);
        panel.Children.Add(adminSections);
        adminModerationTab.Content = panel;
        AppView.Items.Add(adminModerationTab);
        // SelectionChanged bubbles up from nested selectors such as `adminSections` and list
        // boxes. The Source check keeps only real tab switches on `AppView`.
        AppView.SelectionChanged += async (_, e) =>
        {
            if (!ReferenceEquals(e.Source, AppView) || !ReferenceEquals(AppView.SelectedItem, adminModerationTab)
                || adminUsers.Children.Count != 0 || !IsFeatureRequestOwner(account)) return;
            await LoadAdminUsers(true);
        };
        adminSections.SelectionChanged += async (_, e) =>
        {
            if (!ReferenceEquals(e.Source, adminSections) || !IsFeatureRequestOwner(account)) return;
            // The Messages and Audit tabs each load their first page once, when first shown with
            // an empty list. The Users tab is handled by the `AppView` handler.
            if (adminSections.SelectedIndex == 1 && adminMessages.Children.Count == 0)
                await LoadAdminMessages(true);
            else if (adminSections.SelectedIndex == 2 && adminAudit.Children.Count == 0)
                await LoadAdminAudit(true);
        };
    }

    /// <summary>
    /// Puts every account and moderation control back to the state for the current `account`. It
    /// clears results, inputs, selections and cursors, and resets the other sections.
    /// </summary>
    private void ResetAccountAdminUI()
    {
        ResetUserDevicesUI();
        ResetUserBlocksUI();
        // Picks are keyed by text box, so they must not outlive the account that made them.
        adminIdentitySelections.Clear();
        contributionWindow?.Close();
        ResetContributionActivity();
        ResetUsageDashboard();
        ResetSharedProfanityManagement();
        ResetSafetyManagement();
        ResetAdminAccessUI();
        ResetAdminBadges();
        ResetReportsUI();
        ResetPublicModerationUI();
        adminModeratorRole.IsEnabled = false;
        ResetContentAgreement();
        contentPreferencesSaving = false;
        InvalidateContentPreferences();
        RefreshAttachmentComposer();
        // Raising each generation makes in-flight loads drop their results and skip their
        // `finally` cleanup. The loading flags are then cleared here so the next load can start.
        usersGeneration++; messagesGeneration++; auditGeneration++;
        usersLoading = messagesLoading = auditLoading = false;
        // Only accounts that pass `IsFeatureRequestOwner` see the moderation tab. If it is hidden
        // while selected, the view moves to the conversation tab.
        adminModerationTab.Visibility = IsFeatureRequestOwner(account) ? Visibility.Visible : Visibility.Collapsed;
        ResetAuditorUI();
        if (!IsFeatureRequestOwner(account) && ReferenceEquals(AppView.SelectedItem, adminModerationTab))
            AppView.SelectedItem = ConversationTab;
        accountUsername.Text = account?.Username ?? "";
        accountDisplayName.Text = account?.DisplayName ?? "";
        currentAccountPassword.Clear(); nextAccountPassword.Clear(); confirmAccountPassword.Clear();
        accountSettingsStatus.Text = "";
        adminUsers.Children.Clear(); adminMessages.Children.Clear(); adminAudit.Children.Clear();
        adminBanReason.Clear(); adminUserQuery.Clear(); adminMessageQuery.Clear(); adminMessageUser.Clear();
        selectedAdminUser = null; adminSelectedUser.Text = "Select a user to manage their account.";
        // Cursors return to 0, so the next load starts from the first page.
        adminStatus.Text = ""; usersAfter = messagesAfter = auditAfter = 0;
        adminUsersMore.Visibility = adminMessagesMore.Visibility = adminAuditMore.Visibility = Visibility.Collapsed;
        adminBan.IsEnabled = adminUnban.IsEnabled = false;
    }

    /// <summary>
    /// Checks the requested username locally, sends it, then updates the local account, the open
    /// chat windows, the own profile, the sign-in field and the remembered login.
    /// </summary>
    private async void ChangeUsername_Click(object sender, RoutedEventArgs e)
    {
        var owner = account;
        // `owner` and `client` are captured now and compared after the await to detect a sign-out
        // or account switch.
        if (owner is null || api is not { } client || sender is not Button button) return;
        var requested = accountUsername.Text.Trim();
        // The pattern allows 3 to 32 ASCII letters, digits or underscores. "ab" fails on length
        // and "new-name" fails on the hyphen, while "new_name1" passes.
        if (!System.Text.RegularExpressions.Regex.IsMatch(requested, "^[A-Za-z0-9_]{3,32}$")) { accountSettingsStatus.Text = "Use 3–32 letters, numbers, or underscores."; return; }
        // The button stays disabled during the request and is re-enabled in `finally`, even on the
        // early stale return.
        button.IsEnabled = false; accountSettingsStatus.Text = "Saving username…";
        try
        {
            var changed = await client.Post<UsernameChange>("api/profile/username", new UsernameChange(requested));
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            // The username the server returns, not the typed text, is written into a copy of the
            // account record.
            account = account with { Username = changed.Username };
            accountUsername.Text = changed.Username;
            RefreshDirectChatPopouts();
            RefreshOwnProfileAfterChange();
            LoginUsername.Text = changed.Username;
            try
            {
                // `Guid.Parse` throws if the storage scope is not a GUID. That error and any
                // rename error land in the inner catch, whose message still reports the server
                // change as done.
                LoginPreferences.Rename(Guid.Parse(client.StorageScope), owner.Username, changed.Username);
                accountSettingsStatus.Text = "Username changed. Your friends, messages, and account are unchanged.";
            }
            catch
            {
                accountSettingsStatus.Text = $"Username changed, but this PC could not update your remembered login. Use {changed.Username} next time you sign in.";
            }
        }
        catch (Exception ex) { if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) accountSettingsStatus.Text = Friendly(ex); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Sends a trimmed display name of 1 to 32 characters and applies the server's returned name to
    /// the account, the connection line, the profile and the conversation history.
    /// </summary>
    private async void ChangeDisplayName_Click(object sender, RoutedEventArgs e)
    {
        var owner = account;
        if (owner is null || api is not { } client || sender is not Button button) return;
        var requested = accountDisplayName.Text.Trim();
        // After trimming, "   " becomes empty and is rejected; a name of 33 characters is rejected
        // too.
        if (requested is not { Length: >= 1 and <= 32 }) { accountSettingsStatus.Text = "Enter a display name of 1–32 characters."; return; }
        button.IsEnabled = false; accountSettingsStatus.Text = "Saving display name…";
        try
        {
            var changed = await client.Post<DisplayNameChange>("api/profile/display-name", new DisplayNameChange(requested));
            // From here on the server's returned name replaces the typed one.
            requested = changed.DisplayName;
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            account = account with { DisplayName = requested };
            ConnectionStatus.Text = $"● Connected · {requested}";
            accountDisplayName.Text = requested;
            RefreshOwnProfileAfterChange();
            accountSettingsStatus.Text = "Display name changed. The previous and new names were recorded in the host audit.";
            conversationSignature = "";
            RefreshHistory();
        }
        catch (Exception ex) { if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) accountSettingsStatus.Text = Friendly(ex); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Checks the new password locally, sends the current and new passwords, then clears the fields
    /// and saves the remembered login with the new password.
    /// </summary>
    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var owner = account;
        if (owner is null || api is not { } client || sender is not Button button) return;
        var current = currentAccountPassword.Password;
        var next = nextAccountPassword.Password;
        // The checks run in order: retyped match, then strength, then a non-empty current
        // password. Only the first failing message is shown.
        if (next != confirmAccountPassword.Password) { accountSettingsStatus.Text = "The new passwords do not match."; return; }
        // "Password1" passes: 9 characters with an uppercase letter, lowercase letters and a
        // digit. "password1" fails for lack of an uppercase letter, and a 7-character password
        // fails on length.
        if (next.Length is < 8 or > 128 || !next.Any(char.IsUpper) || !next.Any(char.IsLower) || !next.Any(char.IsDigit))
        { accountSettingsStatus.Text = "Use 8–128 characters with uppercase, lowercase and a number."; return; }
        if (string.IsNullOrEmpty(current)) { accountSettingsStatus.Text = "Enter your current password."; return; }
        button.IsEnabled = false; accountSettingsStatus.Text = "Changing password…";
        try
        {
            await client.Post("api/auth/change-password", new PasswordChange(current, next));
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            currentAccountPassword.Clear(); nextAccountPassword.Clear(); confirmAccountPassword.Clear();
            try
            {
                // Re-saves the remembered login with the current checkbox choices. A save failure
                // is shown as a warning, because the server change has already succeeded.
                new LoginPreferences(Guid.Parse(client.StorageScope), owner.Username, next,
                    RememberUsername.IsChecked == true, RememberPassword.IsChecked == true).Save();
                accountSettingsStatus.Text = "Password changed. Other sessions have been signed out.";
            }
            catch (Exception saveException)
            {
                accountSettingsStatus.Text = $"Password changed, but remembered sign-in could not be updated. Use your new password next time. {Friendly(saveException)}";
            }
        }
        catch (Exception ex) { if (account?.UserId == owner.UserId && ReferenceEquals(api, client)) accountSettingsStatus.Text = Friendly(ex); }
        finally { button.IsEnabled = true; }
    }

    /// <summary>
    /// Loads one page of up to 50 users. `reset` true clears the list and starts at cursor 0; false
    /// appends after `usersAfter`. An append is skipped while a load is running, but a reset always
    /// proceeds and takes over through `usersGeneration`.
    /// </summary>
    private async Task LoadAdminUsers(bool reset)
    {
        var owner = account; var client = api;
        if (!IsFeatureRequestOwner(owner) || client is null || !reset && usersLoading) return;
        // If the query text changed since the last load, a More click becomes a reset, so pages
        // from different searches never mix.
        if (adminUserQuery.Text.Trim() != usersQuerySnapshot) reset = true;
        // The generation is raised on every call. The snapshot keeps later pages on the same query
        // text even if the box is edited.
        int generation = ++usersGeneration; if (reset) { usersQuerySnapshot = adminUserQuery.Text.Trim(); usersAfter = 0; adminUsers.Children.Clear(); }
        usersLoading = true; adminUsersMore.IsEnabled = false; adminStatus.Text = "Loading users…";
        try
        {
            // When a match was picked, the text query is sent empty and `userId` is appended;
            // otherwise the snapshot text is sent. Copied accounts are always included in this
            // list.
            var page = await client.Get<AdminPage<AdminUser>>($"api/admin/users?query={Uri.EscapeDataString(SelectedAdminIdentity(adminUserQuery) is null ? usersQuerySnapshot : "")}&after={usersAfter}&limit=50&includeCopied=true" + (SelectedAdminIdentity(adminUserQuery) is { } identityId ? "&userId=" + identityId : ""));
            // Results are dropped if the account or client changed, or a newer call has started.
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || generation != usersGeneration) return;
            foreach (var user in page.Items)
            {
                var stack = new StackPanel();
                // The status label follows this precedence: copied snapshot, then banned, then
                // test-account wording in a private test environment, otherwise active.
                stack.Children.Add(AdminText($"{user.DisplayName} (@{user.Username}) · {(user.IsCopiedSnapshot ? "Copied account — test snapshot" : user.Banned ? "Banned" : IsPrivateTestEnvironment ? "Allowlisted test account" : "Active")}", true));
                stack.Children.Add(AdminText($"Account ID: {user.UserId}\nEmail: {user.Email}\nCreated: {user.CreatedAtUtc:u} · Last Seen: {user.LastSeenAtUtc:u}"));
                stack.Children.Add(MemberWelcomeActions(user));
                if (user.IsCopiedSnapshot) stack.Children.Add(AdminText("Not on the test allowlist. This copied account cannot sign in or participate here."));
                if (user.Banned) stack.Children.Add(AdminText("Ban Reason: " + user.BanReason));
                stack.Children.Add(AdminUserActions(user));
                adminUsers.Children.Add(AdminCard(stack));
            }
            // `page.Next` becomes the cursor for the next More click, which is shown only while
            // the server reports more.
            usersAfter = page.Next; adminUsersMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
            // The count covers all pages appended so far, not just this page.
            adminStatus.Text = adminUsers.Children.Count == 0 ? "No matching users." : $"Showing {adminUsers.Children.Count} users.";
        }
        catch (Exception ex) { if (generation == usersGeneration && account?.UserId == owner.UserId) adminStatus.Text = Friendly(ex); }
        finally { if (generation == usersGeneration) { usersLoading = false; adminUsersMore.IsEnabled = true; } }
    }

    /// <summary>
    /// Pages messages exactly as `LoadAdminUsers` pages users. It filters by message text and by a
    /// person, given as a picked identity or as free text.
    /// </summary>
    private async Task LoadAdminMessages(bool reset)
    {
        var owner = account; var client = api;
        if (!IsFeatureRequestOwner(owner) || client is null || !reset && messagesLoading) return;
        // Editing either box since the last load turns a More click into a fresh search.
        if (adminMessageQuery.Text.Trim() != messageQuerySnapshot || adminMessageUser.Text.Trim() != messageUserSnapshot) reset = true;
        int generation = ++messagesGeneration;
        if (reset) { messageQuerySnapshot = adminMessageQuery.Text.Trim(); messageUserSnapshot = adminMessageUser.Text.Trim(); messagesAfter = 0; adminMessages.Children.Clear(); }
        messagesLoading = true; adminMessagesMore.IsEnabled = false; adminStatus.Text = "Loading messages…";
        try
        {
            var person = SelectedAdminIdentity(adminMessageUser);
            // The text query is always sent. The person text is sent empty when a pick exists, and
            // the picked id goes in `userId` instead.
            var page = await client.Get<AdminPage<AdminMessage>>($"api/admin/messages?query={Uri.EscapeDataString(messageQuerySnapshot)}&person={Uri.EscapeDataString(person is null ? messageUserSnapshot : "")}&after={messagesAfter}&limit=50" + (person is { } userId ? "&userId=" + userId : ""));
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || generation != messagesGeneration) return;
            foreach (var message in page.Items)
            {
                var stack = new StackPanel();
                // A missing creation time shows "Date unavailable" instead of failing the format.
                stack.Children.Add(AdminText($"{message.SenderDisplayName} (@{message.SenderUsername}) → {message.RecipientDisplayName} (@{message.RecipientUsername}) · {message.CreatedAtUtc?.ToLocalTime().ToString("g") ?? "Date unavailable"}", true));
                if (message.Deleted) stack.Children.Add(AdminText("Deleted" + (message.DeletedAtUtc is { } deletedAt ? $" {deletedAt.ToLocalTime():g}" : "") + " · Retained For Moderation"));
                // The last revision is shown as the current text, or an empty line if there are no
                // revisions. A missing payload shows the unavailable note.
                stack.Children.Add(AdminText(!message.PayloadAvailable ? "The retained text is unavailable." : message.Versions.LastOrDefault()?.Text ?? ""));
                // The edit history is added only when there is more than one revision, listing
                // every revision, the current one included.
                if (message.Versions.Count > 1)
                {
                    var history = new StackPanel();
                    foreach (var version in message.Versions)
                    {
                        history.Children.Add(AdminText($"Revision {version.Revision} · {version.At.ToLocalTime():g}", true));
                        history.Children.Add(AdminText(version.Text));
                    }
                    stack.Children.Add(new Expander { Header = $"Edit History ({message.Versions.Count})", Content = history });
                }
                // The image button appears only for messages with an attachment, and only when the
                // signed-in moderator's own account can exchange images.
                if (message.Attachment is not null && owner.CanExchangeImages)
                {
                    var view = new Button { Content = "View Image", HorizontalAlignment = HorizontalAlignment.Left };
                    view.Click += async (_, _) => await ShowAdminAttachmentViewer(message);
                    stack.Children.Add(view);
                }
                adminMessages.Children.Add(AdminCard(stack));
            }
            messagesAfter = page.Next; adminMessagesMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
            adminStatus.Text = adminMessages.Children.Count == 0 ? "No matching messages." : $"Showing {adminMessages.Children.Count} messages. Viewing this history is audited.";
        }
        catch (Exception ex) { if (generation == messagesGeneration && account?.UserId == owner.UserId) adminStatus.Text = Friendly(ex); }
        finally { if (generation == messagesGeneration) { messagesLoading = false; adminMessagesMore.IsEnabled = true; } }
    }

    /// <summary>
    /// Pages the audit log 50 entries at a time, newest first as the heading says. With no query to
    /// compare, only an explicit `reset` clears the list.
    /// </summary>
    private async Task LoadAdminAudit(bool reset)
    {
        var owner = account; var client = api;
        if (!IsFeatureRequestOwner(owner) || client is null || !reset && auditLoading) return;
        int generation = ++auditGeneration; if (reset) { auditAfter = 0; adminAudit.Children.Clear(); }
        auditLoading = true; adminAuditMore.IsEnabled = false; adminStatus.Text = "Loading audit…";
        try
        {
            var page = await client.Get<AdminPage<AdminAudit>>($"api/admin/audit?after={auditAfter}&limit=50");
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client) || generation != auditGeneration) return;
            foreach (var entry in page.Items)
            {
                var stack = new StackPanel();
                stack.Children.Add(AdminText($"{entry.Action} · {entry.AtUtc.ToLocalTime():g}", true));
                // Renders as "By @actor (id)", followed by " · Account: @target (id)" when there
                // is a target id. The "@target" part is left out when no username came back.
                stack.Children.Add(AdminText($"By @{entry.ActorUsername} ({entry.ActorId})" + (entry.TargetId is { } targetId ? $" · Account: {(entry.TargetUsername is { } target ? "@" + target + " " : "")}({targetId})" : "")));
                // The display-name line appears when either the old or the new name is present; a
                // missing side prints as empty.
                if (entry.OldDisplayName is not null || entry.NewDisplayName is not null)
                    stack.Children.Add(AdminText($"Display Name: {entry.OldDisplayName} → {entry.NewDisplayName}"));
                if (!string.IsNullOrWhiteSpace(entry.Reason)) stack.Children.Add(AdminText("Reason: " + entry.Reason));
                adminAudit.Children.Add(AdminCard(stack));
            }
            auditAfter = page.Next; adminAuditMore.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
            adminStatus.Text = adminAudit.Children.Count == 0 ? "No audit events yet." : $"Showing {adminAudit.Children.Count} audit events.";
        }
        catch (Exception ex) { if (generation == auditGeneration && account?.UserId == owner.UserId) adminStatus.Text = Friendly(ex); }
        finally { if (generation == auditGeneration) { auditLoading = false; adminAuditMore.IsEnabled = true; } }
    }

    /// <summary>
    /// Clears the stored badge state and redraws each registered indicator over a copy of the keys.
    /// </summary>
    private void ResetAdminBadges()
    {
        badgeKnown.Clear();
        badgeSnapshotRequests.Clear();
        pendingBadgeAcknowledgments.Clear();
        foreach (var key in badgeIndicators.Keys.ToArray()) RenderAdminBadge(key);
    }

    /// <summary>
    /// Makes `user` the target of the manage panel and sets the button states. Copied snapshots are
    /// ignored, so the earlier selection stays.
    /// </summary>
    private void SelectAdminUser(AdminUser user)
    {
        if (user.IsCopiedSnapshot) return;
        adminModeratorRole.Content = user.IsModerator ? "Remove Moderator" : "Grant Moderator";
        // Banned users cannot be given or stripped of moderator or auditor roles from here.
        adminModeratorRole.IsEnabled = !user.Banned;
        grantAuditor.IsEnabled = revokeAuditor.IsEnabled = !user.Banned;
        adminBlockInstallations.IsChecked = false;
        selectedAdminUser = user;
        adminSelectedUser.Text = $"Selected: {user.DisplayName} (@{user.Username})\nAccount ID: {user.UserId} · {(user.Banned ? "Banned" : "Active")}";
        // The reason and the installation-block checkbox are cleared on every selection, so a
        // caller must set them after calling this. Banning is disabled for the signed-in account
        // itself.
        adminBanReason.Clear(); adminBan.IsEnabled = !user.Banned && user.UserId != account?.UserId; adminUnban.IsEnabled = user.Banned;
    }

    /// <summary>
    /// Returns an empty panel for copied accounts or accounts with no welcome state. Otherwise it
    /// builds a card whose buttons are handled by the card object, and shows the current state.
    /// </summary>
    private UIElement MemberWelcomeActions(AdminUser user)
    {
        var panel = new StackPanel();
        if (user.IsCopiedSnapshot || user.WelcomeState is not { } state) return panel;
        var card = new MemberWelcomeCard
        {
            window = this, member = user, status = AdminText(""),
            open = new Button { Content = "Open Conversation" },
            done = new Button { Content = "Mark Welcomed", Margin = new Thickness(8, 0, 0, 0) },
            dismiss = new Button { Content = "Dismiss Reminder", Margin = new Thickness(8, 0, 0, 0) }
        };
        card.open.Click += card.OpenConversation;
        card.done.Click += card.MarkWelcomed;
        card.dismiss.Click += card.DismissWelcome;
        panel.Children.Add(card.status);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { card.open, card.done, card.dismiss } });
        card.ShowState(state);
        return panel;
    }

    /// <summary>
    /// Copied snapshots get no Manage Account button, which matches `SelectAdminUser` ignoring
    /// them.
    /// </summary>
    private UIElement AdminUserActions(AdminUser user)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        if (user.IsCopiedSnapshot) return actions;
        var select = new Button { Content = "Manage Account" };
        select.Click += (_, _) => SelectAdminUser(user);
        actions.Children.Add(select);
        return actions;
    }

    /// <summary>
    /// Bans or unbans the selected user on the server. The request carries the reason, the
    /// installation-block flag (only when banning) and `selectedModerationReportId`. It then
    /// refreshes the selection and reloads the user list.
    /// </summary>
    private async Task SetSelectedUserBan(bool banned)
    {
        var owner = account; var client = api; var target = selectedAdminUser;
        if (!IsFeatureRequestOwner(owner) || owner is null || client is null || target is null) return;
        var reason = adminBanReason.Text.Trim();
        // A reason is required only for banning; an unban sends whatever reason text is present,
        // possibly empty.
        if (banned && reason.Length == 0) { adminStatus.Text = "Enter a ban reason first."; adminBanReason.Focus(); return; }
        adminBan.IsEnabled = adminUnban.IsEnabled = false;
        adminStatus.Text = banned ? "Banning user…" : "Unbanning user…";
        try
        {
            await client.Post($"api/admin/users/{target.UserId}/{(banned ? "ban" : "unban")}", new BanRequest(reason, banned && adminBlockInstallations.IsChecked == true, selectedModerationReportId));
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            // The updated state is applied only if the same user is still selected. The local copy
            // is marked banned or unbanned, which also resets the button states.
            if (selectedAdminUser?.UserId == target.UserId) SelectAdminUser(target with { Banned = banned, BanReason = banned ? reason : null });
            adminStatus.Text = banned ? "User banned and signed out. The action was recorded in the audit." : "User unbanned. The action was recorded in the audit.";
            // Reloads from the first page so the list shows the new ban state.
            await LoadAdminUsers(true);
        }
        catch (Exception error)
        {
            if (account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
            adminStatus.Text = Friendly(error);
            // After a failure the buttons are re-derived from the current selection, since they
            // were disabled before the request.
            if (selectedAdminUser is { } user) { adminBan.IsEnabled = !user.Banned && user.UserId != owner.UserId; adminUnban.IsEnabled = user.Banned; }
        }
    }

    /// <summary>
    /// Asks for a required reason in a modal dialog, plus an installation-block choice when
    /// banning. On confirm it selects the user, copies the choices into the manage panel and
    /// toggles the ban.
    /// </summary>
    private async void ShowUserBanDialog(AdminUser user)
    {
        var owner = account; var client = api;
        if (!IsFeatureRequestOwner(owner) || owner is null || client is null) return;
        var dialog = ValbenixDialog.Create(this, user.Banned ? "Unban User" : "Ban User", 520, 380, nameof(ShowUserBanDialog));
        var panel = new DockPanel { Margin = new Thickness(20) };
        var reason = new TextBox { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Blocking installations only applies to a ban, so the box is hidden for an unban.
        var blockInstallations = new CheckBox { Content = "Also block this person’s known app installations", Margin = new Thickness(0, 8, 0, 0), Visibility = user.Banned ? Visibility.Collapsed : Visibility.Visible };
        var confirm = new Button { Content = user.Banned ? "Unban User" : "Ban And Sign Out User", IsEnabled = false };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var actions = ValbenixDialog.Actions(confirm, cancel);
        DockPanel.SetDock(actions, Dock.Bottom);
        panel.Children.Add(actions);
        var field = new StackPanel();
        field.Children.Add(AdminText($"{user.DisplayName} (@{user.Username})", true));
        field.Children.Add(AdminText("Account ID: " + user.UserId));
        field.Children.Add(AdminText("Reason · Required"));
        field.Children.Add(reason);
        field.Children.Add(blockInstallations);
        panel.Children.Add(field);
        reason.TextChanged += (_, _) => confirm.IsEnabled = !string.IsNullOrWhiteSpace(reason.Text);
        // The reason is checked again here, so the dialog closes with a result only when there is
        // a reason that is not blank.
        confirm.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(reason.Text)) dialog.DialogResult = true; };
        cancel.Click += (_, _) => dialog.DialogResult = false;
        dialog.Content = panel;
        dialog.Loaded += (_, _) => reason.Focus();
        // The dialog blocks until it is closed. The account and client are checked again because
        // they may have changed meanwhile.
        if (dialog.ShowDialog() != true || account?.UserId != owner.UserId || !ReferenceEquals(api, client)) return;
        // Selecting first matters: `SelectAdminUser` clears the reason and checkbox, so they are
        // filled in only after it. For a copied snapshot the selection does not change, and the
        // next check stops.
        SelectAdminUser(user);
        if (selectedAdminUser?.UserId != user.UserId) return;
        adminBanReason.Text = reason.Text.Trim();
        adminBlockInstallations.IsChecked = blockInstallations.IsChecked == true;
        await SetSelectedUserBan(!user.Banned);
    }
}
