/*
 * Runs the support dialog: preset amount radio buttons fill a text box, provider buttons reveal a
 * payment panel, and Continue asks the host for a provider link, which is checked before the
 * browser opens it. The local functions inside ShowContribution share captured state: the server
 * address, signed-in account and server id taken when the dialog opens, a verified client created
 * on first use, an open flag and one cancellation token. Each await re-checks that the dialog is
 * still open and the address is unchanged. Options load on Loaded, events are sent without being
 * awaited, and closing disposes the client and token and can restore the owner window's size and
 * state.
 */
namespace Valbenix.Desktop;

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Win32;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a fresh dialog on each call; SupportValbenix_Click only calls it when
    /// contributionWindow is null, so at most one of these dialogs is tracked at a time.
    /// </summary>
    void ShowContribution(bool openSupport)
    {
        // Stays null until LoadOptions succeeds, and later null-conditional reads treat null as
        // "no PayPal and no Venmo".
        ContributionOptions? options = null;
        Button paypal = ChatButton("Continue To PayPal");
        Button venmo = ChatButton("Open Venmo");
        Button patreon = ChatButton("Support On Patreon");
        paypal.Content = ContributionServiceIcon.Label("paypal", "Continue To PayPal", ThemePalette.Brush("Text"));
        venmo.Content = ContributionServiceIcon.Label("venmo", "Open Venmo", ThemePalette.Brush("Text"));
        patreon.Content = ContributionServiceIcon.Label("patreon", "Support On Patreon", ThemePalette.Brush("Text"));
        Button continueProvider = ChatButton("Continue");
        TextBox amount = new()
        {
            Width = 140,
            Text = "",
            ToolTip = "Contribution amount in U.S. dollars"
        };
        RadioButton other = ContributionChoice("Other amount", false);
        // Shared by every event sent from this one opening of the dialog, while each event also
        // gets its own id, so the host can group clicks by visit.
        Guid visitId = Guid.NewGuid();
        // Set around programmatic writes to the amount box so the TextChanged handler does not
        // switch the selection to Other amount.
        bool choosingAmount = false;
        StackPanel amountChoices = new() { Orientation = Orientation.Horizontal, Children = { amount } };
        // Each Checked closure captures its own loop value, so checking "$10" writes "10" into the
        // box.
        foreach (int value in new[] { 3, 5, 10, 25, 50 })
        {
            RadioButton choice = ContributionChoice($"${value}", false);
            choice.Checked += (_, _) =>
            {
                choosingAmount = true;
                amount.Text = value.ToString(CultureInfo.InvariantCulture);
                choosingAmount = false;
            };
            amountChoices.Children.Add(choice);
        }
        amountChoices.Children.Add(other);
        StackPanel paymentPanel = new() { Visibility = Visibility.Collapsed };
        TextBlock providerInstructions = MutedText("");
        string selectedProvider = "";
        TextBlock status = new() { Foreground = ThemePalette.Brush("Muted") };
        TextBlock patreonStatus = new() { Foreground = ThemePalette.Brush("Muted") };
        var qr = new Image{Source=new BitmapImage(new Uri("pack://application:,,,/Assets/VenmoSupport.png",UriKind.Absolute)),Width=228,Height=228,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,Stretch=System.Windows.Media.Stretch.Uniform,ToolTip="Venmo QR code for @examplecreator"};
        RenderOptions.SetBitmapScalingMode(qr, BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetName(qr,"Venmo QR code for @examplecreator");
        Expander qrSection = new() { Header = "Show a QR code", Content = qr, Margin = new Thickness(0, 6, 0, 0) };
        // The address, account, server id and client are snapshotted here, and SameServer compares
        // the live address box against this copy after every await.
        string address = ServerAddress.Text;
        Account? signedInAccount = account;
        // Null when there is no client or no known identity, in which case the health checks only
        // require a non-empty server id.
        Guid? expectedServer = api?.ServerIdentity?.ServerId;
        ApiClient? signedInClient = api;
        ApiClient? client = null;
        // Generation counter for option loads: a result whose request number no longer matches
        // requestOptions is dropped.
        int requestOptions = 0;
        TextBlock venmoVerification = new()
        {
            Text = "@examplecreator",
            FontWeight = FontWeights.Bold,
            ToolTip = "Verified Venmo username"
        };
        paymentPanel.Children.Add(providerInstructions);
        paymentPanel.Children.Add(continueProvider);
        paymentPanel.Children.Add(venmoVerification);
        paymentPanel.Children.Add(qrSection);
        bool open = true;
        bool preserveOwner = false;
        WindowState ownerState = WindowState.Normal;
        Rect ownerBounds = Rect.Empty;
        var cancellation = new CancellationTokenSource();
        var cancellationToken = cancellation.Token;
        var dialog = Dialog("Support Kine", [
            MutedText("Choose an amount, or enter another amount in U.S. dollars."),
            amountChoices,
            MutedText("At Home Kine, PayPal supports one-time Apple Pay, while Venmo and Patreon continue to their own services and are never charged automatically."),
            new StackPanel { Orientation = Orientation.Horizontal, Children = { paypal, venmo, patreon } },
            paymentPanel,
            patreonStatus,
            new Expander { Header = "What will open?", Content =
            MutedText("Patreon is handled on Patreon’s website. PayPal and Venmo always continue to your external confirmation step.") },
            new Expander { Header = "For updates on the project", Content = SupportDeveloper() },
            status
        ]);
        contributionWindow = dialog;
        // Provider buttons stay hidden until options load, so no provider can be chosen before a
        // verified client exists.
        paypal.Visibility = venmo.Visibility = patreon.Visibility = continueProvider.Visibility = Visibility.Collapsed;
        status.Text = "Checking Kine’s secure payment setup…";
        requestOptions = 1;
        // When focus arrives without keyboard focus, such as from a click, this forces keyboard
        // focus and selects the whole text so typing replaces the amount.
        amount.GotFocus += (_, _) => { if (!amount.IsKeyboardFocused) { amount.Focus(); amount.SelectAll(); } };
        // Only user typing, with keyboard focus and outside a preset write, marks Other amount as
        // checked.
        amount.TextChanged += (_, _) => { if (!choosingAmount && amount.IsKeyboardFocused) other.IsChecked = true; };
        bool SameServer() => ServerAddress.Text == address;
        // Verifies the host, fetches contribution options and shows only the providers the host
        // reports as available.
        async Task LoadOptions(int request)
        {
            try
            {
                var trusted = await TrustedContributionClient();
                var loaded = await trusted.Get<ContributionOptions>("api/contributions/options", cancellationToken);
                // Ignores a late result if the dialog closed or a newer load has started.
                if (!open || request != requestOptions) return;
                // If the address box changed while loading, the options belong to a different
                // host, so the dialog closes instead.
                if (!SameServer()) { dialog.Close(); return; }
                options = loaded;
                paypal.Visibility = loaded.PayPalAvailable ? Visibility.Visible : Visibility.Collapsed;
                venmo.Visibility = loaded.VenmoUsername != null ? Visibility.Visible : Visibility.Collapsed;
                patreon.Visibility = continueProvider.Visibility = Visibility.Visible;
                paypal.IsEnabled = loaded.PayPalAvailable;
                venmo.IsEnabled = loaded.VenmoUsername != null;
                // The status is cleared when at least one one-time provider exists; otherwise it
                // says only Patreon remains.
                status.Text = loaded.PayPalAvailable || loaded.VenmoUsername != null ? "" : "One-time contributions are not available right now. Patreon is still available.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // On failure Patreon is shown, but PayPal, Venmo and Continue stay collapsed
                // because no options were loaded.
                if (!open || request != requestOptions) return;
                patreon.Visibility = Visibility.Visible;
                status.Text = Friendly(ex) + " Patreon is still available.";
            }
        }
        async Task SendEvent(ContributionEvent item)
        {
            // Evaluated before any await: the event is authenticated only if the current account
            // and session still match the ones captured when the dialog opened.
            bool matchingAccount = account?.UserId == signedInAccount?.UserId && account?.SessionToken == signedInAccount?.SessionToken;
            try
            {
                // A three-second deadline separate from the dialog's token, so an event can still
                // finish after the dialog closes.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using ApiClient eventClient = new(address);
                var health = await eventClient.Get<ServerInfo>("api/health", deadline.Token);
                // Drops the event without notice when the host is unidentified, differs from the
                // expected server, or the address changed.
                if (health.ServerId == Guid.Empty || (expectedServer is not null && health.ServerId != expectedServer.Value) || !SameServer())
                    return;
                // Credentials are attached only when the same account is signed in, the server id
                // is known and the new client targets the same Server as the signed-in client.
                if (matchingAccount && signedInAccount is not null && signedInClient is not null &&
                    expectedServer is not null && eventClient.Server == signedInClient.Server)
                    eventClient.Authenticate(signedInAccount);
                await eventClient.Post("api/contributions/events", item, deadline.Token);
            }
            catch { }
        }
        // Returns the cached client, or checks a new one against the health endpoint and caches it
        // only if every check passes.
        async Task<ApiClient> TrustedContributionClient()
        {
            if (client is not null)
                return client;
            ApiClient candidate = new(address);
            try
            {
                var health = await candidate.Get<ServerInfo>("api/health", cancellationToken);
                if (health.ServerId == Guid.Empty)
                    throw new InvalidOperationException("This server does not identify itself as a Kine host.");
                if (expectedServer is not null && health.ServerId != expectedServer.Value)
                    throw new InvalidOperationException("This address is responding as a different Kine host.");
                // Closing or an address change during the health call surfaces as a cancellation,
                // which LoadOptions ignores without a message.
                if (!open || !SameServer())
                    throw new OperationCanceledException();
                client = candidate;
                return candidate;
            }
            catch
            {
                // A failed candidate is disposed, so the only client that lives on is the cached
                // one, which is disposed in Closed.
                candidate.Dispose();
                throw;
            }
        }
        async Task BeginProvider(string provider)
        {
            // A null client means LoadOptions never succeeded, so no link can be requested from a
            // verified host.
            if (client is null || !SameServer())
            {
                paypal.IsEnabled = false;
                venmo.IsEnabled = false;
                status.Text = "Your host connection changed. Close this window and reopen Support Kine.";
                return;
            }
            // AllowDecimalPoint without a sign or thousands flag rejects "-5" and "1,000"; "12.5"
            // passes, while "12.345" fails because rounding to two places changes it.
            if (!decimal.TryParse(amount.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value)
                || value <= 0m || value > 999999.99m || decimal.Round(value, 2) != value)
            {
                status.Text = "Enter a dollar amount greater than zero, with no more than two decimal places.";
                return;
            }
            // The same eventId goes into both the click event and the link request, so the host
            // can pair them.
            Guid eventId = Guid.NewGuid();
            _ = SendEvent(new(eventId, visitId, "provider_clicked", provider, value));
            // All buttons are disabled while the request runs, which blocks a second link request
            // from overlapping it.
            paypal.IsEnabled = false;
            venmo.IsEnabled = false;
            patreon.IsEnabled = false;
            continueProvider.IsEnabled = false;
            status.Text = "Preparing your contribution link…";
            try
            {
                // Formats as "0.00" in the invariant culture, so 12.5 is sent as "12.50" whatever
                // the user's locale.
                var link = await client.Get<ContributionLink>(
                    $"api/contributions/{provider}?amount={value.ToString("0.00", CultureInfo.InvariantCulture)}&eventId={eventId.ToString("D")}",
                    cancellationToken);
                // The finally block still runs after this return, but its open check leaves the
                // closed dialog untouched.
                if (!open)
                    return;
                if (!SameServer())
                {
                    dialog.Close();
                    return;
                }
                // Accepts only an absolute https URL on port 443 with no user info and an exact
                // host for the provider; for example, "paypal.com" without "www" or an explicit
                // port 8443 is rejected.
                if (!Uri.TryCreate(link.Url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.Port != 443
                    || !(provider == "paypal" ? uri.Host is "www.paypal.com" or "www.sandbox.paypal.com" : uri.Host == "venmo.com"))
                    throw new InvalidOperationException("The host returned an invalid payment link.");
                // Shell execute hands the URL to the system's default browser.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                status.Text = provider == "venmo"
                    ? $"In Venmo, choose @{options?.VenmoUsername}, enter ${value:0.00}, and confirm the recipient before paying."
                    : "PayPal opened in your browser. Review the recipient and amount there before confirming your one-time contribution.";
            }
            catch (Exception ex)
            {
                // Errors, including the invalid link above and a cancellation, are shown only
                // while the dialog is still open.
                if (open)
                    status.Text = Friendly(ex);
            }
            finally
            {
                // Buttons are re-enabled from the loaded options and the current address; if the
                // address changed, only Patreon stays usable.
                if (open)
                {
                    paypal.IsEnabled = SameServer() && (options?.PayPalAvailable ?? false);
                    venmo.IsEnabled = SameServer() && options?.VenmoUsername != null;
                    patreon.IsEnabled = true;
                    continueProvider.IsEnabled = SameServer();
                }
            }
        }
        // Only reconfigures the panel for the chosen provider; no network call happens until
        // Continue.
        void ShowPayment(string provider)
        {
            selectedProvider = provider;
            paymentPanel.Visibility = Visibility.Visible;
            patreonStatus.Text = status.Text = "";
            providerInstructions.Text = provider == "paypal"
                ? "Choose an amount, then continue to PayPal to review the recipient and confirm your one-time contribution."
                : "Venmo opens the recipient’s profile. Enter your chosen amount in Venmo; it is not filled in automatically.";
            continueProvider.Content = provider == "paypal" ? "Continue To PayPal" : "Open Venmo";
            Expander qr = qrSection;
            TextBlock verification = venmoVerification;
            // The QR image and the verified label appear only for Venmo, and only when the loaded
            // Venmo username equals, ignoring case, the fixed name that both of them show.
            Visibility qrVisibility = provider == "venmo"
                && string.Equals(options?.VenmoUsername, "examplecreator", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
            qr.Visibility = verification.Visibility = qrVisibility;
        }
        // Patreon works even when loading options failed, and its event carries no amount.
        patreon.Click += (_, _) =>
        {
            _ = SendEvent(new(Guid.NewGuid(), visitId, "provider_clicked", "patreon", null));
            selectedProvider = "";
            var panel = paymentPanel;
            qrSection.Visibility = venmoVerification.Visibility = panel.Visibility = Visibility.Collapsed;
            // A load error stays visible while options never loaded, because it is the only
            // explanation for the missing providers.
            if (options is not null)
                status.Text = "";
            try
            {
                Process.Start(new ProcessStartInfo("https://www.patreon.com/c/examplecreator/home") { UseShellExecute = true });
                patreonStatus.Text = "Patreon opened in your browser.";
            }
            catch
            {
                patreonStatus.Text = "Could not open your browser. Copy this link: https://www.patreon.com/c/examplecreator/home";
            }
        };
        paypal.Click += (_, _) => ShowPayment("paypal");
        venmo.Click += (_, _) => ShowPayment("venmo");
        // selectedProvider is empty until PayPal or Venmo is chosen, and Patreon clears it again,
        // so Continue then does nothing.
        continueProvider.Click += async (_, _) => { if (selectedProvider.Length > 0) await BeginProvider(selectedProvider); };
        // Records the owner's state and bounds before the dialog goes away, skipping this when the
        // owner is hidden or flushingClose or closeFlushed is set; a maximized or minimized owner
        // uses RestoreBounds.
        dialog.Closing += (_, _) =>
        {
            preserveOwner = IsVisible && !flushingClose && !closeFlushed;
            if (preserveOwner)
            {
                ownerState = WindowState;
                ownerBounds = ownerState == WindowState.Normal
                    ? new(Left, Top, ActualWidth, ActualHeight)
                    : RestoreBounds;
            }
        };
        dialog.Closed += (_, _) =>
        {
            // open is cleared first so pending continuations bail out, and the token is cancelled
            // before it is disposed.
            open = false;
            cancellation.Cancel();
            client?.Dispose();
            cancellation.Dispose();
            // Clears the shared reference only if it still points to this dialog.
            if (contributionWindow == dialog)
                contributionWindow = null;
            if (preserveOwner)
            {
                // Win32 may resize a parent at the same time that it restores
                // owned-window focus. Apply the measured bounds after that
                // native sequence instead of forcing the parent during it.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    // Re-checked because the owner may have been hidden or begun closing between
                    // Closed and this dispatch.
                    if (!IsVisible || flushingClose || closeFlushed)
                        return;
                    if (WindowState != ownerState)
                        WindowState = ownerState;
                    // Bounds are applied only for a normal window, and each property is set only
                    // when it differs from the saved value.
                    if (ownerState == WindowState.Normal && !ownerBounds.IsEmpty)
                    {
                        if (Left != ownerBounds.Left) Left = ownerBounds.Left;
                        if (Top != ownerBounds.Top) Top = ownerBounds.Top;
                        if (Width != ownerBounds.Width) Width = ownerBounds.Width;
                        if (Height != ownerBounds.Height) Height = ownerBounds.Height;
                    }
                });
            }
        };
        // Two Loaded handlers: the open event is sent without waiting, and the options load uses
        // the current request number, which is 1 at this point.
        dialog.Loaded += (_, _) => _ = SendEvent(new(Guid.NewGuid(), visitId, "support_opened", null, null));
        dialog.Loaded += async (_, _) => await LoadOptions(requestOptions);
        dialog.Show();
    }

    /// <summary>
    /// A second click brings the existing dialog forward instead of opening another.
    /// </summary>
    void SupportValbenix_Click(object sender, RoutedEventArgs e)
    {
        if (contributionWindow is not null) { contributionWindow.Activate(); return; }
        ShowContribution(true);
    }

    /// <summary>
    /// Creates a fixed-size dialog through ValbenixDialog, passing the calling member's name as
    /// usageCaller, and stacks the content in a scrolling panel.
    /// </summary>
    Window Dialog(string title, UIElement[] content, [System.Runtime.CompilerServices.CallerMemberName] string usageCaller = "")
    {
        var window = ValbenixDialog.Create(this, title, 560, 640, usageCaller);
        var panel = new StackPanel { Margin = new Thickness(22) };
        foreach (var element in content)
        {
            // Elements left with a zero margin get 10 units of bottom spacing, while any explicit
            // margin is kept.
            if (element is FrameworkElement framework && framework.Margin == default) framework.Margin = new Thickness(0, 0, 0, 10);
            panel.Children.Add(element);
        }
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return window;
    }

    static TextBlock MutedText(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = ThemePalette.Brush("Muted") };

    /// <summary>
    /// Sharing the "ContributionAmount" group name makes checking one amount uncheck the others.
    /// </summary>
    static RadioButton ContributionChoice(string label, bool selected) => new()
    {
        Content = label, IsChecked = selected, GroupName = "ContributionAmount",
        Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
    };

    UIElement SupportDeveloper()
    {
        var panel = new StackPanel();
        panel.Children.Add(MutedText("See what is planned next in Upcoming Features. You can vote for the features you want and join the discussion."));
        var open = ChatButton("Open Upcoming Features");
        open.HorizontalAlignment = HorizontalAlignment.Left;
        open.Margin = new Thickness(0, 6, 0, 0);
        // Closes the contribution dialog first, then switches the main view to the features tab
        // and brings the window forward.
        open.Click += (_, _) =>
        {
            contributionWindow?.Close();
            AppView.SelectedItem = officialFeaturesUserTab;
            Activate();
        };
        panel.Children.Add(open);
        return panel;
    }
}
