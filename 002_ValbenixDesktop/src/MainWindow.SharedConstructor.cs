/*
 * Sets up the per-window state of the application's main window. The private constructor taking a
 * bool gives every instance its own controls, collections, timers and semaphores, and leaves
 * settings, tabs and most action buttons in a starting state: collapsed, disabled or empty. The
 * constructor taking a host window and a friend chains to it first, so it runs on fully built
 * fields. It then overwrites the two serialising gates and the service, account, storage and
 * connection objects with the host's, and rehosts the conversation workspace as a standalone chat
 * window for that one friend. SelectMutualInterests ties the mutual-interests view to the friend
 * selected in the list.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Packaging;
using System.Windows.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using IOPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>The controls and state that the main window and a direct-chat window both start with.</summary>
    private MainWindow(bool _)
    {
        // Starts collapsed, like the Audit, Contributions, Manage Features, Public Moderation, My
        // Reports, Shared Profanity Filter, Support and Usage tabs created further down. Nothing
        // in this constructor makes any of them visible, so another part of the class has to show
        // them.
        adminModerationTab = new TabItem { Header = "Moderation", Visibility = Visibility.Collapsed };
        adminSections = new TabControl();
        // MaxLength on these boxes only limits what the user types or pastes. Text assigned from
        // code is not cut, so values loaded into them can be longer than the limit.
        accountDisplayName = new TextBox { MaxLength = 32 };
        accountUsername = new TextBox { MaxLength = 32 };
        // The three password boxes share a 128-character cap on typed input. Like the text boxes,
        // they perform no other checks here.
        currentAccountPassword = new PasswordBox { MaxLength = 128 };
        nextAccountPassword = new PasswordBox { MaxLength = 128 };
        confirmAccountPassword = new PasswordBox { MaxLength = 128 };
        accountSettingsStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        adminUserQuery = new TextBox { MaxLength = 100 };
        adminMessageQuery = new TextBox { MaxLength = 180 };
        adminMessageUser = new TextBox { MaxLength = 250 };
        // AcceptsReturn lets Enter insert a line break instead of activating a default button.
        // Combined with wrapping and the 60-unit minimum height, this gives a small multi-line
        // area whose text can hold newlines, up to 500 characters.
        adminBanReason = new TextBox
        {
            MaxLength = 500,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60
        };
        adminSelectedUser = new TextBlock { Text = "Select a user to manage their account.", TextWrapping = TextWrapping.Wrap };
        adminStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
        adminUsers = new StackPanel();
        adminMessages = new StackPanel();
        adminAudit = new StackPanel();
        adminUsersMore = new Button { Content = "Load More Users" };
        adminMessagesMore = new Button { Content = "Load More Messages" };
        adminAuditMore = new Button { Content = "Load More Audit Events" };
        // Both account actions start disabled. This constructor never enables them, so the ban and
        // unban controls stay inert until other code switches them on.
        adminBan = new Button { Content = "Ban And Sign Out User", IsEnabled = false };
        adminUnban = new Button { Content = "Unban User", IsEnabled = false };
        // The three snapshot strings start as empty strings, not null. Code comparing them with
        // the current query text can therefore run before any search has been made.
        usersQuerySnapshot = "";
        messageQuerySnapshot = "";
        messageUserSnapshot = "";
        adminBlockInstallations = new CheckBox
        {
            Content = "Also Block Known App Installations",
            IsChecked = false,
            Margin = new Thickness(0, 8, 0, 4)
        };
        accessQuery = new TextBox { MaxLength = 100 };
        accessUser = new TextBox { MaxLength = 250 };
        installationUser = new TextBox { MaxLength = 250 };
        accessRows = new StackPanel();
        installationRows = new StackPanel();
        installationAccountLinks = [];
        accessStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        installationStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The paging buttons for access attempts and installations start collapsed, not just
        // disabled. They take no layout space until something makes them visible.
        accessMore = new Button { Content = "Load More Attempts", Visibility = Visibility.Collapsed };
        installationMore = new Button { Content = "Load More Installations", Visibility = Visibility.Collapsed };
        accessQuerySnapshot = "";
        accessUserSnapshot = "";
        installationUserSnapshot = "";
        badgeTabs = [];
        badgeKnown = [];
        badgeSnapshotRequests = [];
        badgeIndicators = [];
        pendingBadgeSaves = [];
        pendingBadgeAcknowledgments = [];
        adminIdentitySelections = [];
        attachmentDownloads = new(2, 2);
        attachmentStagingGenerations = [];
        auditorTab = new TabItem { Header = "Audit", Visibility = Visibility.Collapsed };
        auditorEvents = new StackPanel();
        auditorInvestigations = new StackPanel();
        auditorStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        auditorMore = new Button { Content = "Load More Access Events", Visibility = Visibility.Collapsed };
        auditorInvestigationsMore = new Button
        {
            Content = "Load More Investigations",
            Visibility = Visibility.Collapsed
        };
        grantAuditor = new Button { Content = "Grant Auditor", IsEnabled = false };
        revokeAuditor = new Button { Content = "Remove Auditor", IsEnabled = false };
        auditReviewRows = new StackPanel();
        auditReviewsMore = new Button
        {
            Content = "Load More Audit Views",
            Visibility = Visibility.Collapsed
        };
        auditReviewsPanel = new Expander
        {
            Header = "Who Viewed The Audit",
            Visibility = Visibility.Collapsed
        };
        // Every DispatcherTimer built in this constructor starts stopped. Interval only sets the
        // spacing between Tick events once Start is called, and none of them gets a handler or is
        // started here. Their ticks run on the window's UI thread, so a handler may touch the
        // controls directly.
        captureTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        roomCaptureViews = [];
        revealQueue = [];
        tradeRevealedPokemon = [];
        celebrationMusicEnabled = new CheckBox { Content = "Play Music When I Get A Pokémon", Margin = new Thickness(0, 8, 0, 6) };

        // The volume slider covers 0 to 100. An arrow key moves it by SmallChange and Page Up or
        // Page Down by LargeChange, so from 40 one arrow press gives 45 and one page press then
        // gives 55. Value keeps the slider's default of 0 until something sets it.
        celebrationMusicVolume = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left,
            TickFrequency = 10,
            SmallChange = 5,
            LargeChange = 10
        };
        // The two contact-permission checkboxes start disabled. The user cannot change either
        // option from this starting state.
        allowIncomingFriends = new CheckBox
        {
            Content = "Allow New Friend Requests",
            IsEnabled = false,
            Margin = new Thickness(0, 4, 0, 8)
        };
        allowIncomingGroups = new CheckBox
        {
            Content = "Allow Group Invitations From Friends",
            IsEnabled = false,
            Margin = new Thickness(0, 0, 0, 8)
        };
        contactSettingsStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        contactSettingsRetry = new Button
        {
            Content = "Retry",
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        contentAgreementSignature = "";
        conversationConsentGateText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Placeholder text for the preferences summary. It stays on screen until other code
        // replaces Text.
        contentPreferencesSummary = new TextBlock
        {
            Text = "Incoming content stays hidden until your preferences are loaded.",
            TextWrapping = TextWrapping.Wrap
        };

        // Starts at -1, below zero, so it differs from any non-negative revision number compared
        // against it. The official-features revision and the direct exposure preference start at
        // -1 the same way.
        appliedPolicyRevision = -1;
        contributionActivityTab = new TabItem
        {
            Header = "Contributions",
            Visibility = Visibility.Collapsed
        };
        contributionActivityItems = new StackPanel();
        contributionSummaryItems = new StackPanel();
        contributionPeriod = new ComboBox
        {
            Width = 150,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8, 0, 0, 0)
        };
        contributionActivityStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        contributionActivityProgress = new ProgressBar
        {
            Height = 3,
            IsIndeterminate = true,
            Visibility = Visibility.Collapsed
        };
        // The contributions timer, once started, ticks every 30 seconds.
        contributionActivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        contributionActivitySequences = [];
        conversationSidebarSignature = "";
        firstUnreadDirect = [];
        firstUnreadRoomCounts = [];
        conversationPokemonLoads = [];
        // Sets several conversation fields on one line: two empty collections, an empty pronoun
        // string and an empty friends collection. In a detached chat window, friends is replaced
        // with a one-friend collection after this constructor returns.
        conversationTiles =[];conversationRooms=[];conversationPronouns="";friends = [];
        conversationSignature = "";
        friendListSignature = "";
        friendTiles = [];
        friendTileSignatures = [];
        conversationSearchWindows = [];
        // Empty here in every new window. This constructor never adds to it, so a window starts
        // with no tracked detached chats.
        directChatWindows = [];
        directRequestsChanging = [];
        directPermissionError = "";
        // A one-slot gate: the first WaitAsync or Wait takes the only slot and any further caller
        // waits until Release. Code guarding receipt preference changes with it therefore runs one
        // at a time.
        receiptPreferenceGate = new(1, 1);
        receiptTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        directReceiptStatuses = [];
        directDeliveredAcknowledged = [];
        directReadAcknowledged = [];
        directExposurePreference = -1;
        directReceiptExposure = [];
        shareReadReceipts = new CheckBox
        {
            Content = "Share Read Receipts",
            IsEnabled = false,
            Margin = new Thickness(0, 6, 0, 6)
        };
        receiptPreferenceStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Keys in this dictionary use ordinal comparison. Two keys that differ only in letter case
        // are kept as separate entries, and lookups do not depend on the current culture. The
        // other dictionaries built with StringComparer.Ordinal below behave the same way.
        discoveryChatButtons = new(StringComparer.Ordinal);
        discoveryChatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        discoveryChatRange = new ComboBox { MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Left };
        // Both date pickers take their defaults from DateTime.Today, which is the local date at
        // midnight. From is therefore exactly seven days before To, a seven-day window that ends
        // today, fixed when the window is constructed.
        discoveryChatFrom = new DatePicker { Width = 140, SelectedDate = DateTime.Today.AddDays(-7) };
        discoveryChatTo = new DatePicker { Width = 140, SelectedDate = DateTime.Today };
        discoveryChatCustomDates = new WrapPanel { Visibility = Visibility.Collapsed };
        discoveryChatIds = [];
        discoveryChatMoreButton = new Button
        {
            Content = "Show More Chats",
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        discoveryTab = new TabItem { Header = "Browse Interests", Margin = new Thickness(0, 2, 12, 0) };
        discoverySearch = new TextBox
        {
            MaxLength = 80,
            ToolTip = "Search Interests",
            Width = 320,
            MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        discoveryTags = new WrapPanel
        {
            ItemWidth = 220,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        discoveryPeople = new StackPanel();
        discoveryStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        discoveryPeopleStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Shown as checked but disabled. The user sees the opt-in as on but cannot toggle it from
        // this starting state.
        discoveryOptIn = new CheckBox
        {
            Content = "Let People Discover Me Through My Interests",
            IsChecked = true,
            IsEnabled = false
        };
        discoveryPrivacyStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
        discoveryMorePeople = new Button { Content = "Load More People", Visibility = Visibility.Collapsed };
        // With an interval of 350 milliseconds, one Start followed by no further calls raises Tick
        // about 350 milliseconds later, and again every 350 milliseconds until Stop is called.
        discoverySearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        discoveryTagScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        // Hidden, unlike Collapsed, keeps the panel's layout space while it is invisible. Showing
        // it later does not shift the surrounding controls.
        discoveryTagLoading = new StackPanel { Visibility = Visibility.Hidden };
        discoveryTagRetry = new Button
        {
            Content = "Retry",
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        discoveryQuery = "";
        discoverySelectedKey = "";
        discoverySelectedLabel = "";
        discoveryInterestButtons = new(StringComparer.Ordinal);
        discoveryInterestStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        discoveryRecentChats = new StackPanel();
        discoveryChatsStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        discoveryNewChat = new Button
        {
            Content = "New Chat",
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 0, 6, 0),
            MinHeight = 0
        };
        // The count cache and its waiter map both compare keys ordinally. An entry and the waiters
        // for the same key match only when the strings are identical character for character.
        discoveryCountCache = new(StringComparer.Ordinal);
        discoveryCountWaiters = new(StringComparer.Ordinal);
        discoveryCountTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        discoveryProfilePreviewClosers = [];
        discoveryMyTags = new WrapPanel { ItemWidth = 220, HorizontalAlignment = HorizontalAlignment.Stretch };
        discoveryMyEmpty = new TextBlock
        {
            Text = "Loading your interests…",
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };
        discoveryCards = new(StringComparer.Ordinal);
        discoveryCatalogKeys = new(StringComparer.Ordinal);
        discoveryCatalogOrder = [];
        discoveryDetailTitle = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The back button is given its own transparent background, zero border, large font and a
        // 36-by-36 minimum. It renders as a bare arrow-like glyph with a comfortable click target
        // rather than a standard framed button.
        discoveryBack = new Button
        {
            Content = "<",
            Style = null,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 12, 4),
            FontSize = 24,
            MinWidth = 36,
            MinHeight = 36,
            ToolTip = "Back To Browse Interests",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // With SelectedValuePath set to Tag, SelectedValue returns the Tag of the selected item.
        // Each unit option must carry its value in Tag, or SelectedValue is null even when an item
        // is selected.
        preferredDistanceUnit = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            SelectedValuePath = "Tag",
            MinWidth = 0
        };
        distanceUnitStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        distanceUnitRetry = new Button
        {
            Content = "Retry Saving",
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        nearbyMetric = RegionalMetricDefault();
        draftSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        pendingFriends = [];
        genderSharingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        composerImagePreviews = [];
        composerPreviewLoads = [];
        composerPreviewUnavailable = [];
        attachmentFetches = [];
        prefetchedAttachments = [];
        attachmentRetryAfter = [];
        attachmentFetchCancellation = new();
        // One slot, so at most one holder at a time. The image download gate further down allows
        // three and the post image gate two.
        attachmentBackgroundSlot = new SemaphoreSlim(1, 1);
        mutualInterestSummary = new TextBlock
        {
            Text = "Choose a friend to see their interests.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = ThemePalette.Brush("Link")
        };
        interestSaveStatus = "";
        interestEditorSurfaces = [];
        moderationContactItems = new StackPanel();
        moderationContactStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        moderationContactsOlder = new Button
        {
            Content = "Older Moderation Messages",
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        moderationContacts = [];
        finishedModerationReports = [];
        investigationDrafts = [];
        moderationInvestigationHost = new Border
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(16, 0, 0, 0)
        };
        publicInvestigationHost = new Border
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(16, 0, 0, 0)
        };
        investigationImageWindows = [];
        investigationResponseDrafts = [];
        pendingInvitations = [];
        mentionNotificationCache = [];
        inlineEdits = [];
        imageConfirmations = [];reactionSurfaces=[];
        // Builds the nearby-chat controls on one line. The radius combo box is not editable and
        // also reads its SelectedValue from each item's Tag. The suggestions popup sets StaysOpen
        // to false, so it closes as soon as the user clicks outside it. New Chat starts disabled
        // and Load More Chats starts collapsed.
        nearbyTab = new TabItem { Header = "Nearby Chats", Margin = new Thickness(0, 2, 12, 0), Visibility = Visibility.Visible }; nearbySearch = new TextBox { MaxLength = 200 }; nearbyRadius = new ComboBox { Width = 140, IsEditable = false, SelectedValuePath = "Tag", HorizontalAlignment = HorizontalAlignment.Left }; nearbyStatus = new TextBlock { TextWrapping = TextWrapping.Wrap }; nearbySelectedLabel = new TextBlock { TextWrapping = TextWrapping.Wrap }; nearbyRooms = new StackPanel(); nearbyPins = new StackPanel(); nearbyPlaces = new ListBox { MaxHeight = 260, BorderThickness = new Thickness(0), Background = ThemePalette.Brush("Surface"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch }; nearbySuggestions = new Popup { Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true }; nearbyMore = new Button { Content = "Load More Chats", Visibility = Visibility.Collapsed }; nearbyCreate = new Button { Content = "New Chat", IsEnabled = false };
        nearbyRange = 1;
        // A small borderless, transparent information glyph button, kept focusable so it can be
        // reached with the keyboard. It takes its text colour from the theme palette's Text brush,
        // which is looked up once at construction.
        nearbyLocationListHint = new Button { Content = "ⓘ", Focusable = true, Cursor = Cursors.Hand, FontSize = 16, Padding = new Thickness(4, 0, 4, 0), MinWidth = 0, MinHeight = 0, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = ThemePalette.Brush("Text")
    };
    // Like the suggestions popup, this location popup closes on an outside click.
    // AllowsTransparency lets its content use non-rectangular or translucent edges.
    nearbyLocationPopup = new Popup { Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
    nearbyLocationRows = new StackPanel();
    nearbyLocationNotice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
    nearbyLocationMore = new Button { Content = "More Locations", Visibility = Visibility.Collapsed, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    // The notification panel starts collapsed and sits 82 units down from the top, right-aligned.
    // That places it below the bell, which is itself right-aligned in the same way.
    notificationBell = new Button { Margin = new Thickness(0, 5, 0, 5), HorizontalAlignment = HorizontalAlignment.Right }; notificationPanel = new Border { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Margin = new Thickness(0, 82, 0, 0) };
            notificationSoundEnabled = new CheckBox { Content = "Play Notification Sounds", Margin = new Thickness(0, 8, 0, 4) };

            notificationSoundChoice = new ComboBox
            {
                MinWidth = 160,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 12, 0)
            };

            typingSoundEnabled = new CheckBox { Content = "Play A Very Quiet Sound When Someone Starts Typing", Margin = new Thickness(0, 8, 0, 4) };
        featureDiscussionDrafts = [];
        officialFeaturesUserTab = new TabItem { Header = "Upcoming Features" };
        officialFeaturesAdminTab = new TabItem
        {
            Header = "Manage Features",
            Visibility = Visibility.Collapsed
        };
        officialFeaturesItems = new StackPanel();
        officialFeaturesAdminItems = new StackPanel();
        officialFeaturesStatus = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8)
        };
        officialFeaturesAdminStatus = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8)
        };
        officialFeaturesLoading = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 3,
            Visibility = Visibility.Collapsed
        };
        officialFeaturesAdminLoading = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 3,
            Visibility = Visibility.Collapsed
        };
        officialFeatures = [];
        officialFeatureCards = [];
        officialFeatureAdminCards = [];
        officialFeatureMutations = [];
        officialFeaturesTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        officialFeaturesRevision = -1;
        // A one-slot gate created fresh for each window. A detached chat window replaces it with
        // its host's gate, so sends from the main window and its chat windows pass through the
        // same single slot.
        outboxGate = new SemaphoreSlim(1, 1);
        personalPostThreadViews = [];
        imageRequests = [];
        // Initial and maximum count of three, so at most three callers hold the image download
        // gate at once. A fourth waits until one of them releases.
        imageDownloads = new SemaphoreSlim(3, 3);
        // Artwork is cached under LocalStore.Root. Every window constructs its own cache object
        // over that same root directory.
        artworkCache = new PokemonArtworkCache(LocalStore.Root);
        postFeedTabs = new TabControl();
        nearbyPostsTab = new TabItem { Header = "Nearby" }; friendsPostsTab = new TabItem { Header = "Feed" }; myPostsTab = new TabItem { Header = "My Posts" };
        postFeedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        postImageSlots = new SemaphoreSlim(2, 2);
        notificationCountText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        notificationCountBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            MinWidth = 20,
            Height = 20,
            Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(6, 0, 0, 0),
            Visibility = Visibility.Collapsed
        };
        postNotificationRows = new StackPanel();
        postNotificationStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        postNotificationLoading = new ProgressBar { Height = 4, IsIndeterminate = true, Visibility = Visibility.Collapsed };
        postNotificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The label is a wrapping TextBlock rather than a plain string. A plain string content
        // would stay on one line and be clipped in a narrow settings column.
        participationNotifications = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "Notify Me About New Comments On Posts I’ve Participated In",
                TextWrapping = TextWrapping.Wrap
            },
            Margin = new Thickness(0, 12, 0, 8)
        };
        // Notification paging starts at page 1, not 0.
        postNotificationPages = 1;
        postNotificationCache = [];
        pendingWindowsPostPreview = "";
        // SelectedIndex 0 selects "Online", which matches the starting currentPresenceStatus a few
        // lines below. The two agree before any saved presence is applied.
        presenceChoice = new ComboBox
        {
            ItemsSource = new[] { "Online", "Away", "Appear Offline" },
            SelectedIndex = 0,
            MinWidth = 170,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        idleAwayChoice = new CheckBox
        {
            Content = "Set me away after",
            IsChecked = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The idle minutes are held as the text "5". Nothing here restricts the box to digits, so
        // any code reading it has to parse the string and handle text that is not a number.
        idleAwayMinutes = new TextBox
        {
            Text = "5",
            Width = 55,
            Margin = new Thickness(8, 0, 8, 0)
        };
        presenceFeedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        currentPresenceStatus = "Online";
        // Once started, the presence save timer ticks after 450 milliseconds.
        presenceSaveDelay = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };
        presenceInput = 1;
        profileViews = [];
        myProfileTab = new TabItem { Header = "My Profile", Margin = new Thickness(0, 2, 12, 0) };
        tradeWindows = [];
        adminModeratorRole = new Button { Content = "Grant Moderator", IsEnabled = false };
        publicModerationTab = new TabItem { Header = "Public Moderation", Visibility = Visibility.Collapsed };
        publicModerationItems = new StackPanel();
        publicModerationStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        publicModerationOlder = new Button { Content = "Older Reports", Visibility = Visibility.Collapsed, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        publicModerationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        publicModerationSession = new();
        publicModerationRows = [];
        quietHoursEnabled = new CheckBox
        {
            Content = "Use Scheduled Quiet Hours",
            Margin = new Thickness(0, 4, 0, 8)
        };
        quietHoursStart = new ComboBox { Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        quietHoursEnd = new ComboBox { Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        quietHoursStatus = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 8)
        };
        quietHoursTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        reactionNotificationCache = [];
        submittedReactionAlerts = [];
        releaseNotesTab = new TabItem { Header = "Release Notes" };
        releaseNotesItems = new StackPanel();
        releaseNotesStatus = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8)
        };
        releaseNotesLoading = new ProgressBar { IsIndeterminate = true, Height = 3, Visibility = Visibility.Collapsed };
        myReportsTab = new TabItem
        {
            Header = "My Reports",
            Visibility = Visibility.Collapsed
        };
        moderationReportsTab = new TabItem { Header = "Reports" };
        myReportItems = new StackPanel();
        moderationReportItems = new StackPanel();
        myReportStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        moderationReportStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        myReportsOlder = new Button { Content = "Older Reports", Visibility = Visibility.Collapsed };
        moderationReportsOlder = new Button { Content = "Older Reports", Visibility = Visibility.Collapsed };
        reportTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        moderationReportRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        moderationReportCards = [];
        reportWindows = [];
        myReportsRenderSignature = "";
        roomHistoryAccessViews = [];
        roomConsentEpochs = new();
        roomWindows = [];
        openingRoomChats = [];
        activeRoomSends = [];
        roomNotificationTimes = [];
        roomPresenceViews = [];
        // Starts with two free slots. Only the initial count is given, so no separate maximum is
        // set.
        roomReplyPreviewSlots = new SemaphoreSlim(2);
        safetySettingsTabs = [];
        safetySettingsKnown = [];
        // A one-slot gate, so code holding it for history sync runs one caller at a time.
        historySyncGate = new SemaphoreSlim(1, 1);
        sharedProfanityTab = new TabItem
        {
            Header = "Shared Profanity Filter",
            Visibility = Visibility.Collapsed
        };
        sharedProfanityInput = new TextBox { MaxLength = 64, Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
        // DisplayMemberPath makes each row show its item's Word property instead of the item's
        // ToString text.
        sharedProfanityWords = new ListBox { Height = 280, MinWidth = 280, DisplayMemberPath = "Word" };
        sharedProfanityAudit = new ListBox { Height = 230 };
        sharedProfanityStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        sharedProfanityDetail = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8)
        };
        sharedProfanityAlerts = new StackPanel
        {
            Visibility = Visibility.Collapsed
        };
        sharedProfanityAdd = new Button { Content = "Add Word" };
        sharedProfanityRemove = new Button { Content = "Remove Selected" };
        sharedProfanityMore = new Button { Content = "Older Changes", Visibility = Visibility.Collapsed };
        sharedProfanityTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        sharedProfanityAuditItems = [];
        retrySignInReadiness = new Button
        {
            Content = "Retry Finishing Sign-In",
            Visibility = Visibility.Collapsed
        };
        supportTab = new TabItem
        {
            Header = "Support",
            Visibility = Visibility.Collapsed
        };
        supportItems = new StackPanel();
        supportStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        supportNext = new Button { Content = "Older Tickets", IsEnabled = false };
        supportDiagnosticsButton = new Button
        {
            Content = "Send Diagnostics",
            Padding = new Thickness(8, 3, 8, 3),
            Visibility = Visibility.Collapsed
        };
        typingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        roomTyping = [];
        // Each window gets its own TextBlock from TypingLabel. An element can have only one
        // parent, so one label could not be shared between windows.
        directTypingLabel = TypingLabel();
        usageTab = new TabItem
        {
            Header = "Usage",
            Visibility = Visibility.Collapsed
        };
        usagePeriod = new ComboBox
        {
            MinWidth = 150,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 10)
        };
        usageReportBody = new StackPanel();
        usageStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        usageLoading = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 3,
            Visibility = Visibility.Collapsed
        };
        usageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        usagePending = [];
        usageSealed = [];
        // A fresh random Guid per window instance. The main window and each detached chat window
        // therefore each carry their own usage session id.
        usageSession = Guid.NewGuid();
        usageLifetime = new();
        ownBlockChoices = new();
        blockedPeopleList = new StackPanel();
        blockedPeopleStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        blockedPeopleMore = new Button
        {
            Content = "Show More",
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed
        };
        blockChoiceWindows = [];
        userDevicesList = new StackPanel();
        userDevicesStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        userDevicesRefresh = new Button
        {
            Content = "Refresh Devices",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        userDevicesOthers = new Button
        {
            Content = "Sign Out Other Devices",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        vaultRecoveryAuditRows = new StackPanel();
        vaultRecoveryAuditMore = new Button
        {
            Content = "Load More Recovery Access",
            Visibility = Visibility.Collapsed
        };
        verifiedLinkHistory = [];
        closeLinkViews = [];
        pokemon = []; images = []; popups = [];
        // The general one-slot gate. Like outboxGate, it is overwritten with the host's gate in a
        // detached chat window, so both windows queue on one shared slot.
        gate = new SemaphoreSlim(1, 1);
        runningActions = [];
        // The general timer's interval is three seconds.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        imageFile = string.Empty;
        // Set last, after every control exists, so the window begins in a state where
        // loadingPreferences is true.
        loadingPreferences = true;
    }

    /// <summary>
    /// Builds a standalone direct-chat window for one friend. Chaining to this(false) runs the
    /// shared initialisation first, so every assignment below replaces a field that already holds a
    /// fresh value. The gate swap depends on that order.
    /// </summary>
    private MainWindow(MainWindow host, Friend friend) : this(false)
    {
        // Records the owning main window and the friend this window is tied to. Both are used
        // again when the window closes.
        directChatOwner = host;
        detachedFriendId = friend.UserId;
        // Swaps in the host's semaphores in place of the ones just created. The main window and
        // this chat window then serialise general work and outgoing messages on the same two gates
        // instead of on separate ones.
        gate = host.gate;
        outboxGate = host.outboxGate;
        // InitializeComponent loads the XAML and fills the named elements. The Initialize calls
        // after it depend on those elements existing, so they must stay below it.
        InitializeComponent();
        InitializeCaptureConsentUI();
        InitializeGenderSharing();
        InitializeDraftPersistence();
        InitializeInterestsUI();
        InitializeProfilesUI();
        InitializeDirectReceipts();
        InitializeTyping();
        // Shares the host's service, account, local store and connection references, and restricts
        // friends to this one friend. `api?.` allows a null api: the environment identity is
        // applied only when api exists and reports a ServerIdentity.
        api = host.api;account=host.account;local=host.local;connection=host.connection;CopyDirectChatContext(host);friends = [friend];if(api?.ServerIdentity is{}serverIdentity)ApplyEnvironmentIdentity(serverIdentity);
        // The title adds the friend's display name after the application name and a separator, and
        // appends " — TEST ENVIRONMENT" only when ServerIdentity.IsPrivateTest is true. Setting
        // Owner to the host keeps this window in front of the host and closes it when the host
        // closes. ShowInTaskbar still gives it its own taskbar entry.
        Title = $"Kine · {friend.DisplayName}{(api?.ServerIdentity?.IsPrivateTest == true ? " — TEST ENVIRONMENT" : "")}";Owner=host;Icon=host.Icon;ShowInTaskbar=true;Width=1050;Height=780;MinWidth=720;MinHeight=520;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        ((Panel)ConversationWorkspace.Parent).Children.Remove(ConversationWorkspace);
        // ConversationWorkspace was removed from its XAML parent just above. WPF lets an element
        // have only one parent, and adding it to this panel while it was still attached would
        // throw.
        var content = new DockPanel { Margin = new Thickness(16) };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        // Binds this label's text one way to the hidden StatusText. Status messages written to
        // StatusText also appear at the bottom of the detached window.
        status.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("Text"){Source=StatusText});
        // The status line is docked to the bottom and added first. ConversationWorkspace is added
        // last, so it fills the remaining space as the panel's last child. Replacing Content with
        // a new Grid drops the rest of the XAML layout from view, and the popout button is
        // relabelled to send the chat back.
        DockPanel.SetDock(status,Dock.Bottom);content.Children.Add(status);content.Children.Add(ConversationWorkspace);Content=new Grid{Children={content}};PopoutDirectChatButton.Content="Return To Messages";PopoutDirectChatButton.ToolTip="Move this conversation back into the main window";AppView.SelectedItem=ConversationTab;AppView.Visibility=Visibility.Visible;
        // updatingFriends is raised while the list is filled with the one friend and selected,
        // then lowered. Any handler that checks the flag can tell this programmatic selection
        // apart from a user's click.
        updatingFriends=true;FriendsList.ItemsSource=new[]{friend};FriendsList.SelectedItem=friend;updatingFriends=false;
        // With the friend now selected, these calls rebuild the draft, composer, consent,
        // agreement, interests, sidebar and trade views for that friend. The conversation itself
        // is refreshed last.
        RestoreFriendDraft();RefreshComposerReply();RefreshSenderContentLabel();RefreshAttachmentComposer();RefreshConversationPokemonSidebar();RefreshConversationConsentGate();SelectMutualInterests();RefreshContentAgreement();RefreshConversationPokemon(friend.UserId);RefreshSelectedFriendTrade();RefreshConversation();
        // MarkConversationRead runs every time the window gains focus, not only the first time.
        // PrivacyWindow.Set runs once the native window handle exists, which is when
        // SourceInitialized fires.
        Activated += (_, _) => { MarkConversationRead(); RefreshContentAgreement(); };SourceInitialized += (_, _) => PrivacyWindow.Set(this);
        // Closing fires before the window goes away and can still be cancelled. Flushing here
        // happens while the window and its controls are intact.
        Closing += FlushDetachedChatBeforeClose;
        // Closed fires after closing is final. It hands the host and the friend's id to the
        // cleanup, because the window itself can no longer be used at that point.
        Closed += (_, _) => FinishDetachedChatClose(host,friend.UserId);
    }

    /// The line under a composer that says who is typing.
    private static TextBlock TypingLabel() => new()
    {
        FontSize = 12, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap,
        Foreground = ThemePalette.Brush("Muted"), Margin = new Thickness(0, 2, 0, 2)
    };

    /// The mutual interests follow the selected friend: a window opened for another friend closes.
    private void SelectMutualInterests()
    {
        // The cast yields null when nothing is selected, and friend?.UserId below then yields null
        // as well.
        var friend = FriendsList.SelectedItem as Friend;
        // An open mutual-interests window closes whenever the selected friend's id differs from
        // friendDetailsId, including when nothing is selected. For example, a window opened for
        // one friend closes as soon as the selection moves to another friend.
        if (mutualInterestsWindow is not null && friendDetailsId != friend?.UserId) mutualInterestsWindow.Close();
        // Both refreshes are started without awaiting, so they run concurrently and this method
        // returns straight away. Any exception they raise is not observed here.
        _ = RefreshFriendDetails();
        _ = RefreshMutualInterests();
    }
}
