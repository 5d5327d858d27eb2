/*
 * Manages the window's account session. Signing in opens the per-account LocalStore, passes the
 * age, terms, onboarding and test-allowlist gates, resets and reloads the feature screens, and
 * then starts the readiness work. Signing out tears all of that down and returns to the sign-in
 * panel. SignedIn subscribes to the store's SaveFailed and MessageRemoved events, and SignedOut
 * removes both after a final save, so the two must stay paired. The last chosen theme is also
 * written to a protected file outside any account store, so the sign-in screen can use it before
 * anyone signs in. Logout saves first, posts the server logout, and tears down only if the session
 * was not replaced in the meantime.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    // A message removed from the local store also leaves the composer previews and the shown conversation.
    void OnLocalMessageRemoved(Guid id, IReadOnlyList<Guid> removedDrafts) => Dispatcher.BeginInvoke(() =>
    {
        // Dispatcher.BeginInvoke queues this body on the window's UI thread, so the preview
        // collections and controls are updated there whichever thread raised the event.
        foreach (var draft in removedDrafts)
        {
            composerImagePreviews.Remove(draft);
            composerPreviewUnavailable.Remove(draft);
        }
        // The image tray is rebuilt only when at least one draft was removed; an empty list skips
        // that work.
        if (removedDrafts.Count > 0) RefreshImagePreviews();
        // Emptying conversationSignature discards the remembered signature of the shown
        // conversation before it is redrawn; SignedOut does the same reset.
        conversationSignature = "";
        RefreshConversation();
    });

    /// <summary>
    /// Disposes the mention composer if there is one and drops the reference; a second call does
    /// nothing because the field is already null.
    /// </summary>
    void ResetDirectMentionComposer()
    {
        directMentionComposer?.Dispose();
        directMentionComposer = null;
    }

    /// <summary>
    /// Turns a server Account into a live session. It returns false when age setup, the terms or
    /// onboarding is not completed, after a server logout and a local teardown. It returns
    /// CompleteSignInReadiness's answer otherwise. Exceptions from the gates or from the allowlist
    /// check also sign out locally and then propagate to the caller.
    /// </summary>
    async Task<bool> SignedIn(Account result)
    {
        // Any registration left from an earlier session is cancelled before the new store exists;
        // BeginVaultRecoveryRegistration starts it again near the end with this session's objects.
        CancelVaultRecoveryRegistration();
        var client = api!;
        client.Authenticate(result);
        ResetPokemonFeature();
        historyLoaded = false;
        chosenMessenger = null;
        // The store is opened off the UI thread, keyed by the client's storage scope together with
        // the account's username, id and previous usernames.
        local = await Task.Run(() => new LocalStore(client.StorageScope, result.Username, result.UserId, result.PreviousUsernames));
        local.SaveFailed += ReportSaveFailure;
        local.MessageRemoved += OnLocalMessageRemoved;
        // The new store is saved once before its DeviceId is read into the session account.
        await local.SaveAsync();
        // The server result is copied with the device id from local data, since the rest of the
        // window reads account.
        account = result with { DeviceId = local.Data.DeviceId };
        ThemePalette.Apply(local.Data.AppearanceTheme);
        // Mirrors the account's theme into the sign-in file, so the sign-in screen matches it on
        // the next start.
        await RememberAppearanceForSignIn(ThemePalette.Selected);
        bool accepted;
        try
        {
            // Terms are checked only when age setup succeeded, because && short-circuits.
            accepted = await RunPrivateAgeSetup() && await EnsureTermsAccepted(account, client);
        }
        catch
        {
            // The server logout is attempted but its own failure is swallowed, so the exception
            // rethrown after the local sign-out is the original one.
            try { await client.Post("api/auth/logout", new { }); }
            catch { /* Local sign-out proceeds regardless. */ }
            SignedOut();
            throw;
        }
        if (!accepted)
        {
            // This logout is not caught: finally still signs out locally and shows the message,
            // but a failed logout propagates instead of returning false.
            try { await client.Post("api/auth/logout", new { }); }
            finally
            {
                SignedOut();
                Status("You are signed out. Complete private age setup and review the required agreements when you are ready.");
            }
            return false;
        }
        if (!await RunAccountOnboarding())
        {
            try { await client.Post("api/auth/logout", new { }); }
            catch { /* Local sign-out proceeds regardless. */ }
            SignedOut();
            Status("Complete the required sign-in setup when you are ready to continue.");
            return false;
        }
        // On a private test host, an account that is not allowlisted makes this throw; the session
        // is torn down locally and the error rethrown, without a server logout.
        try { await RefreshTestAccountScope(client, account); }
        catch
        {
            SignedOut();
            throw;
        }
        // Feature screens are reset before preferences load, so nothing from a previous account
        // remains visible.
        ResetOfficialFeatures();
        ResetReleaseNotes();
        ResetAccountAdminUI();
        ResetInterestsUI();
        ResetProfilesUI();
        ResetDiscoveryUI();
        ResetSupportUI();
        ResetDeletionRequests();
        LoadNotificationPreferences();
        LoadCelebrationSoundPreferences();
        LoadDistanceUnits();
        LoadAppearancePreferences();
        // Readiness begins before the roster and history refresh, and it is awaited at the very
        // end through CompleteSignInReadiness.
        BeginSignInReadiness();
        RestoreCachedFriendRoster();
        RefreshFriendRosterSafely();
        AccountView.Visibility = Visibility.Collapsed;
        AppView.Visibility = Visibility.Visible;
        ConnectionStatus.Visibility = Visibility.Visible;
        LogoutButton.Visibility = Visibility.Visible;
        ApplyPokemonFeatureUI();
        knownCollection = null;
        PokemonCollectionNotice.Text = "";
        RefreshHistory();
        // Started with the exact account, store and client of this session, after the window has
        // switched to the app view.
        BeginVaultRecoveryRegistration(account, local, client);
        return await CompleteSignInReadiness();
    }

    // The theme chosen last is also used by the sign-in screen of this PC, before any account store is open.
    static string SignInAppearancePath => System.IO.Path.Combine(LocalStore.Root, "sign-in-appearance.vault");

    /// <summary>
    /// Writes the theme name, passed through LocalStore.Protect with true, into a file under
    /// LocalStore.Root. SignInAppearance reads it back with false. IO, access and crypto failures
    /// are ignored, because the account store keeps its own copy of the setting.
    /// </summary>
    static async Task RememberAppearanceForSignIn(string theme)
    {
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(theme);
            await Task.Run(() =>
            {
                System.IO.Directory.CreateDirectory(LocalStore.Root);
                System.IO.File.WriteAllBytes(SignInAppearancePath, LocalStore.Protect(bytes, true));
            });
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    static string SignInAppearance()
    {
        try
        {
            // A missing file, or an IO, access or crypto failure, falls back to the same fixed
            // theme name, so those cases yield a theme instead of an error.
            return System.IO.File.Exists(SignInAppearancePath)
                ? System.Text.Encoding.UTF8.GetString(LocalStore.Protect(System.IO.File.ReadAllBytes(SignInAppearancePath), false))
                : "Kine";
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or CryptographicException) { return "Kine"; }
    }

    void Appearance_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once for a panel, so the gallery field guards that it is built
        // and subscribed only the first time; a sender that is not a Panel is ignored.
        if (appearanceGallery is not null || sender is not Panel panel) return;
        appearanceGallery = new ThemeGallery();
        appearanceGallery.ThemeChosen += async name =>
        {
            // The gallery, the sign-in file and the store all record ThemePalette.Selected after
            // Apply, rather than the raw chosen name.
            ThemePalette.Apply(name);
            appearanceGallery.SetSelected(ThemePalette.Selected);
            await RememberAppearanceForSignIn(ThemePalette.Selected);
            // Before sign-in only the sign-in file is updated, because there is no store to save
            // into.
            if (local is null) return;
            local.Data.AppearanceTheme = ThemePalette.Selected;
            try { await local.SaveAsync(); }
            catch (Exception ex) { Status("Could not save your theme: " + Friendly(ex)); }
        };
        panel.Children.Add(ScreenHelp.Heading("Appearance", "Choose a theme for Kine on this PC. Your choice is kept with your account's local data.", 18));
        panel.Children.Add(appearanceGallery);
        LoadAppearancePreferences();
    }

    /// <summary>
    /// Both calls do nothing until the Appearance panel has built the gallery; SignedIn calls this
    /// again so the catalog follows PokemonEnabled for the new account.
    /// </summary>
    void LoadAppearancePreferences()
    {
        appearanceGallery?.SetSelected(ThemePalette.Selected);
        appearanceGallery?.RefreshCatalog(PokemonEnabled);
    }

    /// <summary>
    /// Tears down the session state and returns to the sign-in panel. It is called by logout, by a
    /// declined or failed sign-in and by polling when the session expires. It touches controls, so
    /// it runs on the UI thread.
    /// </summary>
    void SignedOut()
    {
        CancelVaultRecoveryRegistration();
        ResetPokemonFeature();
        // When another window owns direct chat, sign-out is handed to it and nothing below runs
        // here.
        if (directChatOwner is { } owner) { owner.SignedOut(); return; }
        ResetGenderSharing();
        ResetCaptureConsent();
        InvalidatePostNotificationPreviews();
        CloseDirectChatPopouts();
        directRequestInbox?.Children.Clear();
        incomingDirectRequestCount = 0;
        directRequestsOwner = null;
        nextDirectRequestsPoll = default;
        SignupLinkText.Clear();
        SignupLinkText.Visibility = Visibility.Collapsed;
        SignupLinkStatus.Text = "";
        CopySignupLinkButton.Content = "Copy Link";
        CopySignupLinkButton.IsEnabled = true;
        allowedTestAccounts = null;
        ResetNearbyUI();
        ResetRoomsUI();
        ResetDiscoveryUI();
        ClearPendingInvitations();
        pollScheduleOwner = null;
        presenceOwner = null;
        currentPresenceStatus = "Online";
        api?.ClearAuthentication();
        draftSaveTimer.Stop();
        if (local is not null)
        {
            // A synchronous final save comes first; then both handlers added in SignedIn are
            // removed, so the closed store no longer reaches this window.
            local.Save();
            local.MessageRemoved -= OnLocalMessageRemoved;
            local.SaveFailed -= ReportSaveFailure;
        }
        CloseTrades();
        pendingFriends = [];
        UpdateFriendRequestTabBadge(0);
        IncomingFriendRequests.ItemsSource = null;
        OutgoingFriendRequests.ItemsSource = null;
        YourUsernameLabel.Text = "";
        timer.Stop();
        // account is cleared before local. Run and the pollers compare these fields with their
        // captured copies, so work still in flight sees the change and stops.
        account = null;
        InvalidateContentPreferences();
        local = null;
        ResetAttachmentFetches();
        composerImagePreviews.Clear();
        composerImageTray?.Children.Clear();
        ResetOfficialFeatures();
        ResetReleaseNotes();
        ResetAccountAdminUI();
        ResetInterestsUI();
        ResetProfilesUI();
        ResetSupportUI();
        ResetDeletionRequests();
        ResetDirectMentionComposer();
        draftFriend = null;
        loadingDraft = true;
        PokeMessage.Clear();
        loadingDraft = false;
        images.Clear();
        // ToArray copies the list first, because each Close raises Closed, whose handler removes
        // the popup from popups during the loop.
        foreach (var popup in popups.ToArray()) popup.Close();
        AppView.Visibility = Visibility.Collapsed;
        AccountView.Visibility = Visibility.Visible;
        LogoutButton.Visibility = Visibility.Collapsed;
        ConnectionStatus.Text = "";
        ConnectionStatus.Visibility = Visibility.Collapsed;
        FriendsList.ItemsSource = null; friendListSignature = "";
        ConversationList.ItemsSource = null;
        friends.Clear();
        TradeButton.IsEnabled = false;
        AlwaysProgress.Text = "";
        knownCollection = null;
        conversationSignature = "";
        // conversationGeneration is incremented so it no longer matches any value captured before
        // sign-out.
        conversationGeneration++;
        ShowSignIn_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Captures the account, client and store, stops the draft timers and saves the store before
    /// the server logout. If account or api was replaced while these awaits ran, the teardown is
    /// skipped so the newer session survives.
    /// </summary>
    async void Logout_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var owner = account;
        var client = api;
        var store = local;
        draftSaveTimer.Stop();
        StopRoomDraftSaveTimers();
        if (store is not null) await store.SaveAsync();
        // Without an account no server logout is sent, but the local teardown still follows.
        if (owner is not null && client is not null) await client.Post("api/auth/logout", new { });
        if (account != owner || !ReferenceEquals(api, client)) return;
        SignedOut();
        Status("Signed out. Your local cache remains encrypted; server history is available when you sign in.");
    });

}
