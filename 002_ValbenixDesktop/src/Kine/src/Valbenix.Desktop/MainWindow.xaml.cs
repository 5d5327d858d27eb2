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

namespace Valbenix.Desktop;

public partial class MainWindow
{
    void Status(string text)
    {
        StatusText.Text = text;
        if (directChatOwner is { } primary && account is null) primary.Status(text);
    }

    static string Friendly(Exception ex) => ex switch
    {
        HttpRequestException => "Can't reach the host. Check the server address and connection; your saved messages are safe.",
        TaskCanceledException => "The host took too long to respond. Your saved messages will retry.",
        CryptographicException => "The local key or encrypted message could not be read. Your existing history has been preserved.",
        _ => ex.Message
    };

    async Task Run(Func<Task> action, [System.Runtime.CompilerServices.CallerMemberName] string operation = "")
    {
        if (!runningActions.Add(operation))
        {
            Status("This action is already in progress. You can keep using Kine while it finishes.");
            return;
        }
        var expectedAccount = account;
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

            if (followUp is not null) await followUp();
        }
        finally
        {
            if (authenticating) AccountView.IsEnabled = true;
            runningActions.Remove(operation);
        }
    }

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

    void ShowRegistration_Click(object sender, RoutedEventArgs e) => (SignInPanel.Visibility, RecoveryPanel.Visibility, RegistrationPanel.Visibility) = (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);
    void ShowSignIn_Click(object sender, RoutedEventArgs e) => (RegistrationPanel.Visibility, RecoveryPanel.Visibility, SignInPanel.Visibility) = (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);
    void Forgot_Click(object sender, RoutedEventArgs e) => (SignInPanel.Visibility, RegistrationPanel.Visibility, RecoveryPanel.Visibility) = (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);

    async void SignIn_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        await Connect();
        var typedPassword = LoginPassword.Password;
        var result = await api!.Post<Account>("api/auth/login", new Credentials(LoginUsername.Text.Trim(), typedPassword));
        LoginPassword.Clear();
        if (!await SignedIn(result)) return;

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
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SignIn_Click(sender, new RoutedEventArgs());
    }

    async void Register_Click(object sender, RoutedEventArgs e) => await Run(async () =>
    {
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
        if (!ShowPrivacyConsent("Cancel")) return;
        await Connect();
        var client = api!;
        var registrationName = RegisterUsername.Text.Trim();
        local = await Task.Run(() => new LocalStore(client.StorageScope, registrationName));
        var signupChallenge = await client.Get<SignupChallenge>("api/auth/signup-challenge");
        var result = await client.Post<Account>("api/auth/register", new Registration(InviteCode.Text.Trim(), RegisterUsername.Text.Trim(),
            DisplayName.Text.Trim(), Email.Text.Trim(), RegisterPassword.Password, MessageCrypto.PublicKey(local.Data.PrivateKey), PrivacyVersion, "2026-11-09.6",
            DateOnly.FromDateTime(birthDate)) { SignupToken = signupChallenge.Token });
        RegisterPassword.Clear();
        RetypeRegisterPassword.Clear();
        await SignedIn(result);
    });

}
