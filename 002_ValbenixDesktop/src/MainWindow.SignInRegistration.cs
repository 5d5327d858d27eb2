/*
 * Covers sign-in, registration and password recovery, the shared Run wrapper for UI actions, the
 * test-environment marking, the test allowlist, release notes and required updates. Each auth
 * handler goes through Run, calls Connect to build a fresh ApiClient for the typed address and
 * then posts to the server; sign-in and registration hand the Account to SignedIn. Run turns
 * server demands into follow-up flows and other errors into status text, but only while the
 * account it started with is still current. Background loads use generation counters plus the
 * captured client and account to discard stale results.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Valbenix.Diagnostics;

namespace Valbenix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// When this window is signed out but another window owns direct chat, the text is shown there
    /// as well.
    /// </summary>
    void Status(string text)
    {
        StatusText.Text = text;
        if (directChatOwner is { } primary && account is null) primary.Status(text);
    }

    /// <summary>
    /// Maps network, timeout and crypto failures to fixed text; any other exception shows its own
    /// Message.
    /// </summary>
    static string Friendly(Exception ex) => ex switch
    {
        HttpRequestException => "Can't reach the host. Check the server address and connection; your saved messages are safe.",
        TaskCanceledException => "The host took too long to respond. Your saved messages will retry.",
        CryptographicException => "The local key or encrypted message could not be read. Your existing history has been preserved.",
        _ => ex.Message
    };

    /// <summary>
    /// Allows one run at a time per calling member name; a second click while the first is running
    /// only shows a message. Exceptions do not escape. They become status text or follow-up flows,
    /// but only when the account is still the one captured at the start, or when the action began
    /// signed out.
    /// </summary>
    async Task Run(Func<Task> action, [System.Runtime.CompilerServices.CallerMemberName] string operation = "")
    {
        if (!runningActions.Add(operation))
        {
            Status("This action is already in progress. You can keep using Kine while it finishes.");
            return;
        }
        var expectedAccount = account;
        // An action started without an account counts as authentication: the account panel stays
        // disabled until it ends, and its errors are reported even though the account changes
        // during it.
        var authenticating = account is null;
        if (authenticating) AccountView.IsEnabled = false;
        Status("Working… You can keep typing or move to another tab.");
        try
        {
            Func<Task>? followUp = null;
            try
            {
                if (account == expectedAccount) await action();
            }
            catch (UpdateRequiredException) when (authenticating || account == expectedAccount)
            {
                // The follow-up is only recorded here; terms and teen-safety follow-ups also
                // require an account to exist.
                followUp = InstallRequiredUpdate;
            }
            catch (TermsAcceptanceRequiredException) when (account is not null && (authenticating || account == expectedAccount))
            {
                followUp = RenewRequiredTerms;
            }
            catch (TeenSafetyRequiredException) when (account is not null && (authenticating || account == expectedAccount))
            {
                followUp = RenewRequiredTeenSafety;
            }
            catch (AccountAccessRevokedException ex) when (authenticating || account == expectedAccount)
            {
                AccessRevoked(ex);
            }
            catch (Exception ex)
            {
                if (authenticating || account == expectedAccount) Status(Friendly(ex));
            }

            // Follow-ups run after the catch blocks, so an exception they throw leaves Run after
            // the finally block.
            if (followUp is not null) await followUp();
        }
        finally
        {
            if (authenticating) AccountView.IsEnabled = true;
            // The name is removed in finally, so a failed action can be started again.
            runningActions.Remove(operation);
        }
    }

    /// <summary>
    /// Disposes any previous client and builds a new one for the typed address on every call. When
    /// a connection record exists, the host's storage scope must equal its ServerId in N format,
    /// which is 32 hex digits with no hyphens. Otherwise the address is answering as another host
    /// and this throws.
    /// </summary>
    async Task Connect()
    {
        if (string.IsNullOrWhiteSpace(ServerAddress.Text))
            throw new InvalidOperationException("This copy has no host connection. Open the app downloaded from your invitation.");
        api?.Dispose();
        api = new ApiClient(ServerAddress.Text);
        await api.Initialize();
        if (connection is not null && api.StorageScope != connection.ServerId.ToString("N"))
            throw new InvalidOperationException("The address is responding as a different Kine host. Please ask your host for a fresh invitation.");
        if (api.ServerIdentity is { } serverIdentity) ApplyEnvironmentIdentity(serverIdentity);
    }

    /// <summary>
    /// Each tuple assignment shows exactly one of the three panels and collapses the other two.
    /// </summary>
    void ShowRegistration_Click(object sender, RoutedEventArgs e) => (SignInPanel.Visibility, RecoveryPanel.Visibility, RegistrationPanel.Visibility) = (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);
    void ShowSignIn_Click(object sender, RoutedEventArgs e) => (RegistrationPanel.Visibility, RecoveryPanel.Visibility, SignInPanel.Visibility) = (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);
    void Forgot_Click(object sender, RoutedEventArgs e) => (SignInPanel.Visibility, RegistrationPanel.Visibility, RecoveryPanel.Visibility) = (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);

    async void SignIn_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        await Connect();
        var typedPassword = LoginPassword.Password;
        // The typed password is copied before the field is cleared, because LoginPreferences still
        // needs it.
        var result = await api!.Post<Account>("api/auth/login", new Credentials(LoginUsername.Text.Trim(), typedPassword));
        LoginPassword.Clear();
        // Login preferences are saved only when SignedIn returned true; a declined setup leaves
        // them untouched.
        if (!await SignedIn(result)) return;

        // The storage scope is parsed as the account id; Guid.Parse throws when it is not a GUID,
        // which Run shows as status text.
        var accountId = Guid.Parse(api.StorageScope);
        new LoginPreferences(
            accountId,
            result.Username,
            typedPassword,
            RememberUsername.IsChecked == true,
            RememberPassword.IsChecked == true).Save();
    });

    void LoginPassword_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the password box starts sign-in and is marked handled; other keys pass through.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SignIn_Click(sender, new RoutedEventArgs());
    }

    async void Register_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // Both checks are local and run before any network call.
        if (RegisterPassword.Password != RetypeRegisterPassword.Password)
        {
            Status("The passwords do not match. Retype your new password to try again.");
            RetypeRegisterPassword.Focus();
            return;
        }
        if (RegisterBirthDate.SelectedDate is not { } birthDate)
        {
            Status("Choose your private birth date.");
            return;
        }
        // The consent dialog returning false ends registration before connecting.
        if (!ShowPrivacyConsent("Cancel")) return;
        await Connect();
        var client = api!;
        var registrationName = RegisterUsername.Text.Trim();
        // The local store is created before registering so that its private key exists; the
        // matching public key goes into the request.
        local = await Task.Run(() => new LocalStore(client.StorageScope, registrationName));
        // A signup challenge is fetched first, and its token is attached to the registration.
        var signupChallenge = await client.Get<SignupChallenge>("api/auth/signup-challenge");
        var result = await client.Post<Account>("api/auth/register", new Registration(InviteCode.Text.Trim(), RegisterUsername.Text.Trim(),
            DisplayName.Text.Trim(), Email.Text.Trim(), RegisterPassword.Password, MessageCrypto.PublicKey(local.Data.PrivateKey), PrivacyVersion, "2026-11-09.6",
            DateOnly.FromDateTime(birthDate)) { SignupToken = signupChallenge.Token });
        RegisterPassword.Clear();
        RetypeRegisterPassword.Clear();
        await SignedIn(result);
    });

    async void Recover_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (string.IsNullOrWhiteSpace(RecoveryEmail.Text))
        {
            Status("Enter the e-mail address of your account.");
            RecoveryEmail.Focus();
            return;
        }
        await Connect();
        // The status does not reveal whether the address has an account; focus moves to the reset
        // code for the next step.
        await api!.Post("api/auth/recover", new PasswordRecoveryRequest(RecoveryEmail.Text.Trim()));
        Status("If an account uses this address, a reset code is on its way. Enter it below with your new password.");
        ResetCode.Focus();
    });

    async void Reset_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (ResetPassword.Password != RetypeResetPassword.Password)
        {
            Status("The passwords do not match. Retype your new password to try again.");
            RetypeResetPassword.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(RecoveryEmail.Text) || string.IsNullOrWhiteSpace(ResetCode.Text))
        {
            Status("Enter your account e-mail and the reset code you received.");
            return;
        }
        await Connect();
        // The password and code fields are cleared only after the server accepted the reset, and
        // then the sign-in panel is shown.
        await api!.Post("api/auth/reset", new PasswordReset(RecoveryEmail.Text.Trim(), ResetCode.Text.Trim(), ResetPassword.Password));
        ResetPassword.Clear();
        RetypeResetPassword.Clear();
        ResetCode.Clear();
        ShowSignIn_Click(sender, e);
        Status("Your password was changed. Sign in with your new password.");
    });

    // The TEST ENVIRONMENT marking follows the installation and the host's own identity.
    string environmentBaseTitle = "";
    /// <summary>
    /// Reads the flag kept in window resources; anything other than a boxed true counts as false.
    /// </summary>
    bool IsPrivateTestEnvironment => Resources["Valbenix.IsPrivateTest"] is true;

    /// <summary>
    /// Remembers the unmarked title so that later marking appends to it instead of stacking
    /// suffixes.
    /// </summary>
    void InitializeEnvironmentIdentity()
    {
        environmentBaseTitle = Title;
        Resources["Valbenix.IsPrivateTest"] = PrivateTestInstall.Enabled;
        if (!PrivateTestInstall.Enabled) return;
        Title = environmentBaseTitle + " — TEST ENVIRONMENT";
        EnvironmentBannerText.Text = "TEST ENVIRONMENT";
        EnvironmentBanner.Visibility = Visibility.Visible;
    }

    void ApplyEnvironmentIdentity(ServerInfo identity)
    {
        // The marking is on when the host reports itself as a private test host or this
        // installation is one, so a host cannot turn off a test install's marking.
        var test = identity.IsPrivateTest == true || PrivateTestInstall.Enabled;
        Resources["Valbenix.IsPrivateTest"] = test;
        Title = test ? environmentBaseTitle + " — TEST ENVIRONMENT" : environmentBaseTitle;
        EnvironmentBannerText.Text = test ? "TEST ENVIRONMENT" : "";
        EnvironmentBanner.Visibility = test ? Visibility.Visible : Visibility.Collapsed;
    }

    // A private test host admits only its allowlisted accounts.
    async Task RefreshTestAccountScope(ApiClient client, Account owner)
    {
        // Each call takes a new generation; a reply that arrives after a newer call, a client
        // change or an account change is ignored, leaving allowedTestAccounts as it was.
        var generation = ++environmentCheckGeneration;
        if (!IsPrivateTestEnvironment && client.ServerIdentity?.IsPrivateTest != true)
        {
            // Outside any test environment the allowlist is set empty without a request.
            allowedTestAccounts = [];
            return;
        }
        var status = await client.Get<TestEnvironmentStatus>("api/test-environment");
        if (generation != environmentCheckGeneration || !ReferenceEquals(api, client) || account?.UserId != owner.UserId) return;
        // A private host that does not list this user makes this throw, which SignedIn turns into
        // a local sign-out.
        if (status.IsPrivateTest && !status.AllowedUserIds.Contains(owner.UserId))
            throw new UnauthorizedAccessException("This test environment is open only to its allowlisted test accounts.");
        // The allowed ids are copied only for a private host; a host that answers as not private
        // leaves an empty collection.
        allowedTestAccounts = status.IsPrivateTest ? [.. status.AllowedUserIds] : [];
    }

    // Release notes: the features each released version of Kine brought.
    void InitializeReleaseNotesUI()
    {
        var page = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel();
        header.Children.Add(ScreenHelp.Heading("Release Notes", $"What each version of Kine brought. This PC runs Kine {UpdateManager.Current}."));
        header.Children.Add(releaseNotesLoading);
        header.Children.Add(releaseNotesStatus);
        // The header docks at the top, so the scroll viewer, as the last child, fills the
        // remaining space.
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        page.Children.Add(new ScrollViewer { Content = releaseNotesItems, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        releaseNotesTab.Content = page;
        AppView.Items.Add(releaseNotesTab);
        // Notes load on the first selection of the tab. e.Source is checked because
        // SelectionChanged from nested selectors bubbles up to AppView.
        AppView.SelectionChanged += async (_, e) =>
        {
            if (ReferenceEquals(e.Source, AppView) && releaseNotesTab.IsSelected && !releaseNotesLoaded) await LoadReleaseNotes();
        };
    }

    void ResetReleaseNotes()
    {
        // Bumping the generation stops any load still in flight from updating the tab or clearing
        // the busy state.
        releaseNotesGeneration++;
        releaseNotesLoaded = releaseNotesBusy = false;
        releaseNotesItems.Children.Clear();
        releaseNotesStatus.Text = "";
        releaseNotesLoading.Visibility = Visibility.Collapsed;
    }

    async Task LoadReleaseNotes()
    {
        var client = api;
        var owner = account;
        // Needs a client and an account; a call made while a load is running returns at once.
        if (client is null || owner is null || releaseNotesBusy) return;
        var generation = ++releaseNotesGeneration;
        // Current() holds only while no reset or newer load has happened and the client and user
        // are unchanged.
        bool Current() => generation == releaseNotesGeneration && ReferenceEquals(api, client) && account?.UserId == owner.UserId;
        releaseNotesBusy = true;
        releaseNotesLoading.Visibility = Visibility.Visible;
        releaseNotesStatus.Text = "Loading release notes…";
        try
        {
            var released = new List<OfficialFeature>();
            string? cursor = null;
            do
            {
                // Follows NextCursor, escaped into the query, until no cursor comes back or 1000
                // features are collected. A page can push the count past the limit: 990 collected
                // plus a page of 50 gives 1040, and the loop then stops.
                var page = await client.Get<OfficialFeaturePage>("api/official-features/released" + (cursor is null ? "" : "?cursor=" + Uri.EscapeDataString(cursor)));
                if (!Current()) return;
                released.AddRange(page.Items);
                cursor = page.NextCursor;
            } while (cursor is not null && released.Count < 1000);
            releaseNotesItems.Children.Clear();
            // Features without a released version are dropped. Versions are ordered newest first
            // by the latest ReleasedAtUtc in each group, and the items within a version by
            // SortSequence.
            foreach (var version in released.Where(feature => feature.ReleasedVersion is not null)
                         .GroupBy(feature => feature.ReleasedVersion!)
                         .OrderByDescending(group => group.Max(feature => feature.ReleasedAtUtc)))
            {
                // The heading uses the first feature's ReleaseLabel when it is set and the version
                // key otherwise, followed by its release date in the short local format.
                var first = version.First();
                releaseNotesItems.Children.Add(new TextBlock
                {
                    Text = "Kine " + (first.ReleaseLabel ?? version.Key) + (first.ReleasedAtUtc is { } at ? " · " + at.ToLocalTime().ToString("d") : ""),
                    FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4), TextWrapping = TextWrapping.Wrap
                });
                foreach (var feature in version.OrderBy(feature => feature.SortSequence))
                {
                    releaseNotesItems.Children.Add(new TextBlock { Text = feature.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
                    releaseNotesItems.Children.Add(new TextBlock { Text = feature.Description, TextWrapping = TextWrapping.Wrap });
                }
            }
            // releaseNotesLoaded is set only after a full load, so a failure lets the next tab
            // selection try again.
            releaseNotesStatus.Text = releaseNotesItems.Children.Count == 0 ? "No release notes yet." : "";
            releaseNotesLoaded = true;
        }
        catch (Exception ex)
        {
            if (Current()) releaseNotesStatus.Text = "Could not load release notes. " + Friendly(ex);
        }
        finally
        {
            // Only the load that still owns the generation clears busy and hides the indicator; a
            // reset has already cleared them itself.
            if (generation == releaseNotesGeneration)
            {
                releaseNotesBusy = false;
                releaseNotesLoading.Visibility = Visibility.Collapsed;
            }
        }
    }

    // The host refuses this version: the update it publishes is downloaded, verified and installed.
    async Task InstallRequiredUpdate()
    {
        // installingRequiredUpdate lets repeated update demands from polling and Run start only
        // one install. The poll timer is stopped and is not restarted here; a successful install
        // shuts the app down inside InstallUpdate.
        var client = api;
        if (client is null || installingRequiredUpdate) return;
        installingRequiredUpdate = true;
        timer.Stop();
        Status("Your host requires a newer version of Kine. Downloading the update…");
        try
        {
            var manifest = await UpdateManager.Check(client);
            if (manifest is null)
            {
                Status("Your host requires a newer version of Kine, but it has not published one yet. Please ask your host.");
                return;
            }
            await InstallUpdate(client, manifest);
        }
        catch (Exception ex)
        {
            // The failure is recorded against the host id when it is known, with the HResult and
            // this version, and then shown as status.
            if (client.ServerIdentity is { } server)
                InstallationFailureQueue.Record(server.ServerId, "UpdateFailed", ex.HResult, UpdateManager.Current.ToString());
            Status("The required update could not be installed. " + Friendly(ex));
        }
        finally { installingRequiredUpdate = false; }
    }

    async void UpdateNow_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // Connects only when no client exists yet, so the check also works from the sign-in
        // screen.
        if (api is null) await Connect();
        var client = api!;
        var manifest = await UpdateManager.Check(client);
        // A null manifest means the host offers nothing newer.
        if (manifest is null)
        {
            Status($"Kine {UpdateManager.Current} is up to date.");
            return;
        }
        try { await InstallUpdate(client, manifest); }
        catch (Exception ex)
        {
            if (client.ServerIdentity is { } server)
                InstallationFailureQueue.Record(server.ServerId, "UpdateFailed", ex.HResult, UpdateManager.Current.ToString());
            // After recording, the exception is rethrown so Run shows the friendly message.
            throw;
        }
    });

    async Task InstallUpdate(ApiClient client, ReleaseManifest manifest)
    {
        Status($"Downloading Kine {manifest.PublicVersion ?? manifest.Version}…");
        var installer = await UpdateManager.Download(client, manifest);
        Status("Starting the installer. Kine will close and your messages stay saved.");
        // The store is saved synchronously before the installer launches, because Shutdown follows
        // right after.
        local?.Save();
        UpdateManager.Launch(installer);
        Application.Current.Shutdown();
    }

}
