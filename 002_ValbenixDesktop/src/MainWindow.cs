/*
 * Builds the main window. It first creates the account and admin controls with their input limits,
 * then loads the XAML and runs each feature's initializer. Next it loads the host connection and,
 * only for the same server, the remembered sign-in fields, showing any failure in the status line
 * instead of stopping. Last it wires the poll timer, the remembered window placement, optional
 * monitor placement from command-line flags, read marking when the window is activated, and
 * flushing and pop-out cleanup on close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public partial class MainWindow : System.Windows.Window {
    private IReadOnlyList<PokemonCard> pokemon = new List<PokemonCard>();
    private readonly Dictionary<string, BitmapImage> images = new();
    private readonly List<PokeWindow> popups = [];
    /// <summary>
    /// Allows one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly HashSet<string> runningActions = [];
    /// <summary>
    /// Each tick, every 3 seconds, runs PollSafely once the timer is started.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private string imageFile = "";
    /// <summary>
    /// Stays true until the saved preferences have been applied, and is cleared in the finally
    /// block even if loading fails.
    /// </summary>
    private bool loadingPreferences = true;
    public MainWindow() : this(false) {
        // These controls are created in code before InitializeComponent, each with its own length
        // limit on input.
        adminModerationTab = new() { Header = "Moderation", Visibility = Visibility.Collapsed };
        adminSections = new TabControl();
        accountDisplayName = new() { MaxLength = 32 };
        accountUsername = new() { MaxLength = 32 };
        currentAccountPassword = new() { MaxLength = 128 };
        nextAccountPassword = new() { MaxLength = 128 };
        confirmAccountPassword = new() { MaxLength = 128 };
        accountSettingsStatus = new() { TextWrapping = TextWrapping.Wrap };
        adminUserQuery = new() { MaxLength = 100 };
        adminMessageQuery = new() { MaxLength = 180 };
        adminMessageUser = new() { MaxLength = 250 };
        adminBanReason = new() { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
        adminSelectedUser = new() { Text = "Select a user to manage their account.", TextWrapping = TextWrapping.Wrap };
        adminStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) };
        adminUsers = new(); adminMessages = new(); adminAudit = new();
        adminUsersMore = new() { Content = "Load More Users" }; adminMessagesMore = new() { Content = "Load More Messages" }; adminAuditMore = new() { Content = "Load More Audit Events" };
        adminBan = new() { Content = "Ban And Sign Out User", IsEnabled = false }; adminUnban = new() { Content = "Unban User", IsEnabled = false };
        usersQuerySnapshot = ""; messageQuerySnapshot = ""; messageUserSnapshot = "";
        adminBlockInstallations = new() { Content = "Also Block Known App Installations", IsChecked = false,
            Margin = new(0, 8, 0, 4) };
        accessQuery = new() { MaxLength = 100 };
        accessUser = new() { MaxLength = 250 };
        installationUser = new() { MaxLength = 250 };
        accessRows = new(); installationRows = new();
        installationAccountLinks = new();
        accessStatus = new() { TextWrapping = TextWrapping.Wrap };
        installationStatus = new() { TextWrapping = TextWrapping.Wrap };
        accessMore = new() { Content = "Load More Attempts", Visibility = Visibility.Collapsed };
        installationMore = new() { Content = "Load More Installations", Visibility = Visibility.Collapsed };
        accessQuerySnapshot = ""; accessUserSnapshot = ""; installationUserSnapshot = "";
        // The initializers and lines below run after InitializeComponent, so XAML-named elements
        // such as NewPokemonBall and ServerAddress exist when they are used.
        InitializeComponent();
        InitializeCaptureConsentUI();
        InitializeGenderSharing();
        InitializeEnvironmentIdentity();
        InitializeDraftPersistence();
        InitializeOfficialFeaturesUI();
        InitializeReleaseNotesUI();
        InitializeAccountAdminUI();
        InitializeInterestsUI();
        InitializeProfilesUI();
        InitializeDiscoveryUI();
        InitializeRoomsUI();
        InitializeNearbyUI();
        InitializeSupportUI();
        InitializeCelebrationSoundUI();
        RegisterAdminBadge(OwnerTab, "pokemon", "Add Pokémon");
        InitializePresenceUI();
        InitializeContactPreferencesUI();
        InitializeDeletionRequests();
        InitializeUsageTracking();
        InitializeDirectReceipts();
        InitializeTyping();
        NewPokemonBall.ItemsSource = PokemonRewards.Balls; NewPokemonBall.SelectedIndex = 0;
        FanNotice.Text = "Kine is an independent community built around honesty and consent.";
        SourceInitialized += (_, _) => PrivacyWindow.Set(this);
        ThemePalette.Apply(SignInAppearance());
        try {
            // A missing connection only shows guidance in the status line. A load exception shows
            // its message, and construction continues.
            connection = ClientConnection.Load();
            ServerAddress.Text = connection?.Address ?? "";
            if (connection == null) Status("This copy has no host connection. Open the app downloaded from your invitation.");
        } catch (Exception inspection) { Status(inspection.Message); }
        try {
            LoginPreferences? saved = LoginPreferences.Load();
            // Saved sign-in fields apply only when their ServerId matches the current
            // connection's. With no connection, the comparison is made against null.
            if (saved != null && saved.ServerId == connection?.ServerId) {
                RememberUsername.IsChecked = saved.RememberUsername;
                RememberPassword.IsChecked = saved.RememberPassword;
                LoginUsername.Text = saved.Username;
                LoginPassword.Password = saved.Password;
            }
            StartWithWindows.IsChecked = StartupPreference.Enabled;
        } catch (Exception inspection) {
            Status($"Could not load saved preferences: {inspection.Message}");
        } finally { loadingPreferences = false; }
        timer.Tick += async (_, _) => await PollSafely();
        InitializeRememberedWindowPlacement();
        string[] launchArgs = Environment.GetCommandLineArgs();
        // Placement on a chosen monitor waits for the first ContentRendered. The handler
        // unsubscribes itself so it runs once, and if both flags are given, the secondary monitor
        // is used.
        if (launchArgs.Contains("--primary-monitor") || launchArgs.Contains("--secondary-monitor")) {
            WindowStartupLocation = WindowStartupLocation.Manual;
            EventHandler? position = null;
            position = (_, _) => {
                ContentRendered -= position;
                try {
                    WindowPlacement.Place(this, launchArgs.Contains("--secondary-monitor"));
                } catch (Exception inspection) {
                    Status(inspection.Message);
                }
            };
            ContentRendered += position;
        }
        Activated += (_, _) => MarkConversationRead();
        Closing += FlushBeforeClose;
        Closed += (_, _) => { CloseDirectChatPopouts(); };
    }

    // A typed draft is written to the encrypted local store shortly after typing pauses.
    private void InitializeDraftPersistence() {
        // The timer stops itself on its first tick, so each pause in typing triggers one save.
        draftSaveTimer.Tick += (_, _) => { draftSaveTimer.Stop(); local?.Save(); };
    }

    // The main window reopens where it was last placed, or at its first-open size; moves are remembered.
    private void InitializeRememberedWindowPlacement() {
        string[] args = Environment.GetCommandLineArgs();
        // true for the secondary flag, false for the primary flag, or null when neither is given.
        // The secondary flag is checked first.
        bool? secondary = args.Contains("--secondary-monitor") ? true : args.Contains("--primary-monitor") ? false : null;
        SourceInitialized += (_, _) => {
            // The requested state is read before restoring because restoring can change it. A
            // minimized start is applied again afterwards.
            var requested = WindowState;
            if (!WindowPlacement.RestoreSaved(this, secondary)) WindowPlacement.ApplyFirstOpenSize(this, secondary);
            if (requested == WindowState.Minimized) WindowState = WindowState.Minimized;
        };
        // Every move, resize and state change saves the placement, and closing saves it with
        // flush: true.
        LocationChanged += (_, _) => WindowPlacement.SaveCurrent(this);
        SizeChanged += (_, _) => WindowPlacement.SaveCurrent(this);
        StateChanged += (_, _) => WindowPlacement.SaveCurrent(this);
        Closing += (_, _) => WindowPlacement.SaveCurrent(this, flush: true);
    }
}
