/*
 * Holds the shared instance state for the MainWindow partial class. It declares the WPF controls,
 * lookup tables, caches, paging cursors, counters, timers, gates and flags that the other parts of
 * the class read and write. Readonly fields without an initializer can only receive their instance
 * in a constructor, while those created with new() already exist before any constructor body runs.
 * Nullable references start as null and unset numeric, bool and DateTime fields start at zero,
 * false or DateTime.MinValue, so each area begins empty. Many areas follow one shape: a cursor, an
 * int generation counter, a bool loading flag and, in some, a CancellationTokenSource.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The tab and section container are readonly with no initializer, so only a constructor can
    /// give them an instance; if none does, they stay null.
    /// </summary>
    private readonly TabItem adminModerationTab;
    private readonly TabControl adminSections;
    /// <summary>
    /// These account inputs are built by their initializers. A PasswordBox exposes what was typed
    /// through Password or SecurePassword rather than a Text property.
    /// </summary>
    private readonly TextBox accountDisplayName = new();
    private readonly TextBox accountUsername = new();
    private readonly PasswordBox currentAccountPassword = new();
    private readonly PasswordBox nextAccountPassword = new();
    private readonly PasswordBox confirmAccountPassword = new();
    /// <summary>
    /// Status text for the account settings area, created empty.
    /// </summary>
    private readonly TextBlock accountSettingsStatus = new();
    /// <summary>
    /// The three admin query boxes and the ban-reason box are separate TextBox instances created at
    /// construction. Each starts with empty Text.
    /// </summary>
    private readonly TextBox adminUserQuery = new();
    private readonly TextBox adminMessageQuery = new();
    private readonly TextBox adminMessageUser = new();
    private readonly TextBox adminBanReason = new();
    /// <summary>
    /// Constructor-assigned admin display elements. The readonly references cannot be swapped
    /// later, but each StackPanel's Children collection stays mutable, so rows can be added or
    /// cleared on the same panel.
    /// </summary>
    private readonly TextBlock adminSelectedUser;
    private readonly TextBlock adminStatus;
    private readonly StackPanel adminUsers;
    private readonly StackPanel adminMessages;
    private readonly StackPanel adminAudit;
    /// <summary>
    /// Admin paging and action buttons. Being readonly, each keeps the one instance assigned during
    /// construction.
    /// </summary>
    private readonly Button adminUsersMore;
    private readonly Button adminMessagesMore;
    private readonly Button adminAuditMore;
    private readonly Button adminBan;
    private readonly Button adminUnban;
    /// <summary>
    /// Starts null and is replaced whenever another AdminUser is assigned. Its type is nullable, so
    /// code that reads it has to allow for the null case.
    /// </summary>
    private AdminUser? selectedAdminUser;
    /// <summary>
    /// Three long cursors in one declaration. Each starts at 0.
    /// </summary>
    private long usersAfter, messagesAfter, auditAfter;
    /// <summary>
    /// The snapshot strings start as empty strings rather than null. Comparing them or reading
    /// Length needs no null check.
    /// </summary>
    private string usersQuerySnapshot = "", messageQuerySnapshot = "", messageUserSnapshot = "";
    /// <summary>
    /// The generation counters start at 0. C# arithmetic is unchecked by default, so incrementing
    /// past int.MaxValue wraps to int.MinValue instead of throwing.
    /// </summary>
    private int usersGeneration, messagesGeneration, auditGeneration;
    /// <summary>
    /// All three loading flags start false.
    /// </summary>
    private bool usersLoading, messagesLoading, auditLoading;

    /// <summary>
    /// A freshly created CheckBox has IsChecked set to false, so this option starts unchecked until
    /// something sets it.
    /// </summary>
    private readonly CheckBox adminBlockInstallations = new();
    /// <summary>
    /// A declaration with several initializers creates one independent TextBox for each name. No
    /// instance is shared between them.
    /// </summary>
    private readonly TextBox accessQuery = new(), accessUser = new(), installationUser = new();
    /// <summary>
    /// Keyed by Guid. Add throws on a duplicate key, while assigning through the indexer overwrites
    /// the existing entry.
    /// </summary>
    private readonly Dictionary<Guid, bool> installationAccountLinks = [];
    /// <summary>
    /// Paired row panels, status texts and more-buttons for the access and installation lists, each
    /// created at construction.
    /// </summary>
    private readonly StackPanel accessRows = new(), installationRows = new();
    private readonly TextBlock accessStatus = new(), installationStatus = new();
    private readonly Button accessMore = new(), installationMore = new();
    /// <summary>
    /// Both paging cursors start at 0, and both generations start at 0.
    /// </summary>
    private long accessAfter, installationAfter;
    private int accessGeneration, installationGeneration;
    /// <summary>
    /// installationLoaded is separate from installationLoading, so "has loaded once" and "is
    /// loading now" can be tracked independently. All three start false.
    /// </summary>
    private bool accessLoading, installationLoading, installationLoaded;
    /// <summary>
    /// CancellationTokenSource implements IDisposable. Whoever replaces this reference is
    /// responsible for disposing the previous source. It starts null.
    /// </summary>
    private CancellationTokenSource? installationCancellation;
    /// <summary>
    /// Access and installation snapshot strings start empty, not null.
    /// </summary>
    private string accessQuerySnapshot = "", accessUserSnapshot = "", installationUserSnapshot = "";
    /// <summary>
    /// The string keys use the default ordinal, case-sensitive comparer, so "Admin" and "admin"
    /// would be two separate entries. Each value pairs a tab with a title string through named
    /// tuple elements.
    /// </summary>
    private readonly Dictionary<string, (TabItem tab, string title)> badgeTabs = [];
    /// <summary>
    /// String-keyed long values. Reading a missing key through the indexer throws
    /// KeyNotFoundException, whereas TryGetValue returns false.
    /// </summary>
    private readonly Dictionary<string, long> badgeKnown = [];
    /// <summary>
    /// Kept apart from badgeKnown, so a key can have an entry in one dictionary and not the other.
    /// </summary>
    private readonly Dictionary<string, long> badgeSnapshotRequests = [];
    /// <summary>
    /// A long sequence starting at 0. Its range is large enough that ordinary increments will not
    /// realistically wrap.
    /// </summary>
    private long badgeSnapshotRequestSequence;
    /// <summary>
    /// Badge indicator shapes keyed by the same kind of case-sensitive string key as the
    /// dictionaries above.
    /// </summary>
    private readonly Dictionary<string, Ellipse> badgeIndicators = [];
    /// <summary>
    /// The unread badge and its label are nullable and start null until created.
    /// </summary>
    private Border? messagesUnreadBadge;
    private TextBlock? messagesUnreadLabel;
    /// <summary>
    /// A HashSet uses LocalStore's Equals and GetHashCode. Unless LocalStore overrides them, two
    /// stores count as the same entry only when they are the same object.
    /// </summary>
    private readonly HashSet<LocalStore> pendingBadgeSaves = [];
    /// <summary>
    /// Adding a key that is already present returns false and leaves the set unchanged.
    /// </summary>
    private readonly HashSet<string> pendingBadgeAcknowledgments = [];
    /// <summary>
    /// Starts null, meaning no Task has been stored yet.
    /// </summary>
    private Task? reportAttentionTask;
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real clock reading, so comparing it
    /// against the current time finds it already passed.
    /// </summary>
    private DateTime nextReportAttention;
    /// <summary>
    /// The owner Guid and the ApiClient start null and are assigned together with the task above
    /// only where other code stores them.
    /// </summary>
    private Guid? reportAttentionOwner;
    private ApiClient? reportAttentionClient;
    /// <summary>
    /// TextBox is a DependencyObject, which seals Equals and GetHashCode to reference identity. Two
    /// text boxes are therefore distinct keys even when their contents match.
    /// </summary>
    private readonly Dictionary<TextBox, Guid> adminIdentitySelections = [];
    /// <summary>
    /// Starts null until a ThemeGallery is assigned.
    /// </summary>
    private ThemeGallery? appearanceGallery;
    /// <summary>
    /// The initial count is Math.Min(2, Math.Max(1, ProcessorCount)). One processor gives 1, and
    /// four or more give 2. Only the initial count is set, so the maximum count is int.MaxValue.
    /// </summary>
    private readonly SemaphoreSlim attachmentDownloads = new(Math.Min(2, Math.Max(1, Environment.ProcessorCount)));
    /// <summary>
    /// The tuple key compares by value. (account A, image B) matches any other tuple holding the
    /// same two Guids, even a new tuple instance.
    /// </summary>
    private readonly Dictionary<(Guid account, Guid image), long> attachmentStagingGenerations = [];
    /// <summary>
    /// Auditor tab, lists, status and buttons are readonly without initializers, so the constructor
    /// must supply them.
    /// </summary>
    private readonly TabItem auditorTab;
    private readonly StackPanel auditorEvents, auditorInvestigations;
    private readonly TextBlock auditorStatus;
    private readonly Button auditorMore, auditorInvestigationsMore, grantAuditor, revokeAuditor;
    /// <summary>
    /// Three long "before" cursors, each starting at 0.
    /// </summary>
    private long auditorBefore, auditorInvestigationsBefore, auditReviewsBefore;
    /// <summary>
    /// The audit review panel, more-button and expander are created at construction. A new Expander
    /// starts with IsExpanded false.
    /// </summary>
    private readonly StackPanel auditReviewRows = new();
    private readonly Button auditReviewsMore = new();
    private readonly Expander auditReviewsPanel = new();
    /// <summary>
    /// auditReviewsLoading is separate from the auditor flags below, so each list has its own busy
    /// state.
    /// </summary>
    private bool auditReviewsLoading;
    /// <summary>
    /// One generation counter covers the auditor area and starts at 0.
    /// </summary>
    private int auditorGeneration;
    private bool auditorLoading, auditorInvestigationsLoading;
    /// <summary>
    /// A DispatcherTimer created with new() has a zero Interval and is not running. It raises Tick
    /// on the dispatcher of the thread that created it, which here is the thread constructing the
    /// window.
    /// </summary>
    private readonly DispatcherTimer captureTimer = new();
    /// <summary>
    /// Capture views keyed by RoomChat instance, compared by RoomChat's own equality.
    /// </summary>
    private readonly Dictionary<RoomChat, CaptureView> roomCaptureViews = [];
    /// <summary>
    /// Capture state for the direct conversation is kept separately from the per-room dictionary
    /// above.
    /// </summary>
    private CaptureView? directCaptureView;
    /// <summary>
    /// The client and user the capture state belongs to start null.
    /// </summary>
    private ApiClient? captureClient;
    private Guid? captureUser;
    private bool captureRoleBusy;
    /// <summary>
    /// Both DateTime fields start at DateTime.MinValue, so either one counts as already passed when
    /// compared with a current time.
    /// </summary>
    private DateTime captureRoleValidUntil, nextCaptureRoleRead;
    private bool captureRoleBypass;
    private bool captureInitialized;
    /// <summary>
    /// A long generation counter for capture, starting at 0.
    /// </summary>
    private long captureGeneration;
    /// <summary>
    /// A first-in, first-out queue. Items are dequeued in the order they were enqueued. Each
    /// element pairs a PokemonCard with a bool through the named tuple elements Pokemon and First.
    /// </summary>
    private readonly Queue<(PokemonCard Pokemon, bool First)> revealQueue = [];
    /// <summary>
    /// A set of Guids. Adding an id that is already present returns false and adds nothing.
    /// </summary>
    private readonly HashSet<Guid> tradeRevealedPokemon = [];
    /// <summary>
    /// The current CatchWindow and its Pokemon id start null.
    /// </summary>
    private CatchWindow? currentReveal;
    private Guid? currentRevealPokemon;
    private Guid? revealOwner;
    /// <summary>
    /// preparingReveal and preparingPokemon start false and null.
    /// </summary>
    private bool preparingReveal;
    private Guid? preparingPokemon;
    /// <summary>
    /// The reveal generation starts at 0.
    /// </summary>
    private int revealGeneration;
    /// <summary>
    /// The CheckBox is created with its caption already set and starts unchecked.
    /// </summary>
    private readonly CheckBox celebrationMusicEnabled = new() { Content = "Play celebration music" };
    /// <summary>
    /// The range is 0 to 100 and the width 220. IsMoveToPointEnabled makes a click on the track
    /// jump the thumb to that point instead of moving it by LargeChange. Value starts at the
    /// minimum, 0.
    /// </summary>
    private readonly Slider celebrationMusicVolume = new()
    {
        Minimum = 0, Maximum = 100, Width = 220, IsMoveToPointEnabled = true
    };
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool loadingCelebrationMusic;
    /// <summary>
    /// A long navigation generation starting at 0.
    /// </summary>
    private long chatNavigationGeneration;
    /// <summary>
    /// Not initialized here, so it holds the default value of ContactSettingsState.
    /// </summary>
    private ContactSettingsState contactSettings;
    /// <summary>
    /// Two independent CheckBoxes, both unchecked at construction.
    /// </summary>
    private readonly CheckBox allowIncomingFriends = new(), allowIncomingGroups = new();
    /// <summary>
    /// Status text and a retry button for contact settings, created empty.
    /// </summary>
    private readonly TextBlock contactSettingsStatus = new();
    private readonly Button contactSettingsRetry = new();
    /// <summary>
    /// Holds the default value of ContentAgreement until assigned. The generation next to it starts
    /// at 0.
    /// </summary>
    private ContentAgreement currentContentAgreement;
    private int contentAgreementGeneration;
    /// <summary>
    /// The agreement window and the friend id it belongs to start null.
    /// </summary>
    private Window? contentAgreementWindow;
    private Guid? contentAgreementWindowFriend;
    /// <summary>
    /// A nullable delegate. Invoking it while it is null would throw, so callers need a null check
    /// or the ?. operator.
    /// </summary>
    private Action<ContentAgreement>? renderContentAgreement;
    /// <summary>
    /// Starts null.
    /// </summary>
    private string? contentAgreementSignature;
    /// <summary>
    /// The consent gate border and its setup button start null.
    /// </summary>
    private Border? conversationConsentGate;
    private Button? conversationConsentSetupButton;
    private bool contentAgreementOpening;
    /// <summary>
    /// Collapsed takes no layout space, unlike Hidden, so this text occupies no room until its
    /// Visibility changes.
    /// </summary>
    private readonly TextBlock conversationConsentGateText = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Holds the default ContentPreferences value. The account id and cache store that go with it
    /// start null.
    /// </summary>
    private ContentPreferences activeContentPreferences;
    private Guid? contentPreferencesAccount;
    private LocalStore? contentPreferencesCache;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool contentPreferencesSaving;
    /// <summary>
    /// The section and button references start null.
    /// </summary>
    private FrameworkElement? consentDefaultsSection;
    private Button? consentDefaultsButton;
    /// <summary>
    /// Summary text created empty at construction.
    /// </summary>
    private readonly TextBlock contentPreferencesSummary = new();
    /// <summary>
    /// A store reference and a long revision. They start as null and 0.
    /// </summary>
    private LocalStore? appliedPolicyStore;
    private long appliedPolicyRevision;
    /// <summary>
    /// Readonly contribution-activity controls and timer without initializers, to be assigned by a
    /// constructor.
    /// </summary>
    private readonly TabItem contributionActivityTab;
    private readonly StackPanel contributionActivityItems, contributionSummaryItems;
    private readonly ComboBox contributionPeriod;
    private readonly TextBlock contributionActivityStatus;
    private readonly ProgressBar contributionActivityProgress;
    private readonly DispatcherTimer contributionActivityTimer;
    /// <summary>
    /// A set of long sequence numbers. Duplicates are ignored on Add.
    /// </summary>
    private readonly HashSet<long> contributionActivitySequences = [];
    /// <summary>
    /// The scroll viewer and cancellation source start null.
    /// </summary>
    private ScrollViewer? contributionActivityScroll;
    private CancellationTokenSource? contributionActivityCancellation;
    /// <summary>
    /// The next-page token is a nullable string, so null is distinct from an empty string.
    /// </summary>
    private string? contributionActivityNext;
    /// <summary>
    /// The generation and fill-page counters both start at 0.
    /// </summary>
    private int contributionActivityGeneration, contributionActivityFillPages;
    /// <summary>
    /// The loading and loaded flags are separate, and both start false.
    /// </summary>
    private bool contributionActivityLoading, contributionActivityLoaded;
    /// <summary>
    /// Windows tracked by reference, starting null. The picker and the friend id it belongs to are
    /// separate fields.
    /// </summary>
    private Window? contributionWindow;
    private Window? conversationPokemonPicker;
    private Guid? pokemonPickerFriendId;
    /// <summary>
    /// The sidebar generation and signature start at 0 and null.
    /// </summary>
    private int conversationSidebarGeneration;
    private string? conversationSidebarSignature;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool conversationLayoutInitialized;
    /// <summary>
    /// The archive-view ComboBox is nullable and assigned elsewhere. showingArchivedChats starts
    /// false.
    /// </summary>
    private ComboBox? conversationArchiveView;
    private bool showingArchivedChats;
    /// <summary>
    /// Both maps are keyed by Guid. The second stores RoomUnreadBoundary values.
    /// </summary>
    private readonly Dictionary<Guid, Guid> firstUnreadDirect = [];
    private readonly Dictionary<Guid, RoomUnreadBoundary> firstUnreadRoomCounts = [];
    /// <summary>
    /// A value-tuple key compares the LocalStore with that type's equality and the Guid by value.
    /// The pair is present only when both parts match.
    /// </summary>
    private readonly HashSet<(LocalStore store, Guid friend)> conversationPokemonLoads = [];
    /// <summary>
    /// ObservableCollection raises CollectionChanged on each add, remove or reset, which lets a
    /// bound items control follow the changes. Its element type is object, so items of different
    /// kinds can sit in one collection.
    /// </summary>
    private readonly ObservableCollection<object> conversationTiles = [];
    /// <summary>
    /// Not readonly, so the whole list can be replaced rather than edited in place.
    /// </summary>
    private List<RoomSummary> conversationRooms = [];
    /// <summary>
    /// The roster owner and the deferred timer start null.
    /// </summary>
    private Guid? conversationRosterOwner;
    private DispatcherTimer? deferredConversationRoster;
    /// <summary>
    /// Two nullable Guids, a client and a cached pronoun string, all starting null.
    /// </summary>
    private Guid? conversationPronounsFriend, conversationPronounsViewer;
    private ApiClient? conversationPronounsClient;
    private string? conversationPronouns;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first comparison with the current time finds it already
    /// due.
    /// </summary>
    private DateTime nextConversationPronounsCheck;
    /// <summary>
    /// Starts null. CancellationTokenSource implements IDisposable.
    /// </summary>
    private CancellationTokenSource? conversationPronounsRequest;
    /// <summary>
    /// A replaceable list of friends, starting empty.
    /// </summary>
    private List<Friend> friends = [];
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool updatingFriends, activatingConversation;
    /// <summary>
    /// The signature starts null and the generation starts at 0.
    /// </summary>
    private string? conversationSignature;
    private int conversationGeneration;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool forceConversationBottom;
    /// <summary>
    /// The active key and the displayed friend id start null.
    /// </summary>
    private string? activeConversationKey;
    private Guid? displayedConversationFriendId;
    /// <summary>
    /// Starts null.
    /// </summary>
    private string? friendListSignature;
    /// <summary>
    /// Observable, like conversationTiles, but typed to FriendTile.
    /// </summary>
    private readonly ObservableCollection<FriendTile> friendTiles = [];
    /// <summary>
    /// Not readonly, so the signature map can be swapped for a new dictionary as a whole.
    /// </summary>
    private Dictionary<Guid, string> friendTileSignatures = [];
    /// <summary>
    /// Windows compare by reference as DependencyObjects, so each open window is its own entry.
    /// </summary>
    private readonly HashSet<Window> conversationSearchWindows = [];
    /// <summary>
    /// Starts null.
    /// </summary>
    private DeletionRequestPanel? deletionRequestPanel;
    /// <summary>
    /// Other MainWindow instances keyed by Guid. Add throws if the same Guid is added twice.
    /// </summary>
    private readonly Dictionary<Guid, MainWindow> directChatWindows = [];
    /// <summary>
    /// Readonly, so only a constructor can set it. Whatever a window is constructed with stays its
    /// owner for its whole lifetime, and null stays null.
    /// </summary>
    private readonly MainWindow? directChatOwner;
    /// <summary>
    /// Starts null.
    /// </summary>
    private Guid? detachedFriendId;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool directChatOwnerClosing, refreshingDirectChatWindows;
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime nextDetachedAgreementCheck;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool detachedAgreementChecking, returnDetachedChatToMessages;
    /// <summary>
    /// The inbox panel starts null. Both request counts start at 0.
    /// </summary>
    private StackPanel? directRequestInbox;
    private int incomingDirectRequestCount, incomingFriendRequestCount;
    /// <summary>
    /// Starts false, and the poll time starts at DateTime.MinValue.
    /// </summary>
    private bool directRequestsLoading;
    private DateTime nextDirectRequestsPoll;
    /// <summary>
    /// Starts null.
    /// </summary>
    private Guid? directRequestsOwner;
    /// <summary>
    /// Guids that are mid-change. A repeated Add of the same id returns false.
    /// </summary>
    private readonly HashSet<Guid> directRequestsChanging = [];
    /// <summary>
    /// Holds the default DirectConversationPermission value. The owner id and the generation start
    /// null and 0.
    /// </summary>
    private DirectConversationPermission directConversationPermission;
    private Guid? directPermissionOwner;
    private int directPermissionGeneration;
    /// <summary>
    /// The flag starts false and the error string starts null.
    /// </summary>
    private bool directPermissionChanging;
    private string? directPermissionError;
    /// <summary>
    /// Starts null.
    /// </summary>
    private StackPanel? directPermissionPanel;
    /// <summary>
    /// Holds the default ReceiptPreferences value until assigned. The owner id and client start
    /// null.
    /// </summary>
    private ReceiptPreferences receiptPreferences;
    private Guid? receiptPreferenceOwner;
    private ApiClient? receiptPreferenceClient;
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime receiptPreferencesChecked;
    /// <summary>
    /// Assigned by a constructor, so its initial and maximum counts are decided there rather than
    /// here.
    /// </summary>
    private readonly SemaphoreSlim receiptPreferenceGate;
    /// <summary>
    /// A readonly timer without an initializer, supplied during construction.
    /// </summary>
    private readonly DispatcherTimer receiptTimer;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool directReceiptBusy, receiptPreferenceChanging;
    /// <summary>
    /// Receipt status per message Guid.
    /// </summary>
    private readonly Dictionary<Guid, MessageReceiptStatus> directReceiptStatuses = [];
    /// <summary>
    /// Two independent string sets. An entry in one says nothing about the other.
    /// </summary>
    private readonly HashSet<string> directDeliveredAcknowledged = [], directReadAcknowledged = [];
    /// <summary>
    /// The owner id starts null and the scan counter starts at 0.
    /// </summary>
    private Guid? directReceiptOwner;
    private int directReceiptScan;
    /// <summary>
    /// A long value starting at 0.
    /// </summary>
    private long directExposurePreference;
    /// <summary>
    /// Keyed by (message, revision) by value, so each revision of one message has its own entry.
    /// </summary>
    private readonly Dictionary<(Guid message, int revision), RoomReceiptExposure> directReceiptExposure = [];
    /// <summary>
    /// Constructor-assigned check box and status text for read-receipt sharing.
    /// </summary>
    private readonly CheckBox shareReadReceipts;
    private readonly TextBlock receiptPreferenceStatus;
    /// <summary>
    /// Each value bundles a button, a badge border, a count text and a label string under named
    /// tuple elements.
    /// </summary>
    private readonly Dictionary<string, (Button button, Border badge, TextBlock count, string label)> discoveryChatButtons = [];
    /// <summary>
    /// Constructor-assigned timer. The cancellation source next to it starts null.
    /// </summary>
    private readonly DispatcherTimer discoveryChatTimer;
    private CancellationTokenSource? discoveryChatCancellation;
    /// <summary>
    /// The generation starts at 0 and the busy flag starts false.
    /// </summary>
    private int discoveryChatGeneration;
    private bool discoveryChatBusy;
    /// <summary>
    /// Starts at DateTime.MinValue, earlier than any real attempt time.
    /// </summary>
    private DateTime discoveryChatLastAttempt;
    /// <summary>
    /// Constructor-assigned range picker, date pickers and custom-date panel.
    /// </summary>
    private readonly ComboBox discoveryChatRange;
    private readonly DatePicker discoveryChatFrom, discoveryChatTo;
    private readonly WrapPanel discoveryChatCustomDates;
    /// <summary>
    /// Starts null.
    /// </summary>
    private ScrollViewer? discoveryDetailsScroll;
    /// <summary>
    /// The cursor string and as-of time are nullable. Null is distinct from an empty string or
    /// DateTime.MinValue.
    /// </summary>
    private string? discoveryChatCursor;
    private DateTime? discoveryChatAsOf;
    /// <summary>
    /// Four independent flags, all starting false.
    /// </summary>
    private bool discoveryChatsLoading, discoveryChatMore, discoveryChatFillQueued, discoveryChatsFailed;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int discoveryChatPageGeneration;
    /// <summary>
    /// A set of chat Guids. Duplicates are ignored.
    /// </summary>
    private readonly HashSet<Guid> discoveryChatIds = [];
    /// <summary>
    /// Constructor-assigned discovery controls. Readonly keeps each reference fixed after
    /// construction.
    /// </summary>
    private readonly Button discoveryChatMoreButton;
    private readonly TabItem discoveryTab;
    private readonly TextBox discoverySearch;
    private readonly WrapPanel discoveryTags;
    private readonly StackPanel discoveryPeople;
    private readonly TextBlock discoveryStatus, discoveryPeopleStatus;
    private readonly CheckBox discoveryOptIn;
    private readonly TextBlock discoveryPrivacyStatus;
    private readonly Button discoveryMorePeople;
    private readonly DispatcherTimer discoverySearchTimer;
    /// <summary>
    /// Two sources declared together, each starting null.
    /// </summary>
    private CancellationTokenSource? discoverySearchCancellation, discoveryPeopleCancellation;
    /// <summary>
    /// Nullable ints, so null can be told apart from an offset of 0.
    /// </summary>
    private int? discoveryTagOffset, discoveryPeopleOffset;
    /// <summary>
    /// The tag scroller, loading panel and retry button are supplied by a constructor.
    /// </summary>
    private readonly ScrollViewer discoveryTagScroll;
    private readonly StackPanel discoveryTagLoading;
    private readonly Button discoveryTagRetry;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int discoveryTagGeneration;
    /// <summary>
    /// Three flags, all false at start.
    /// </summary>
    private bool discoveryTagsLoading, discoveryTagsFailed, discoveryViewportFillQueued;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool discoverySettingsLoading;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool discoveryChangingOptIn;
    /// <summary>
    /// Three nullable strings, all null at start.
    /// </summary>
    private string? discoveryQuery, discoverySelectedKey, discoverySelectedLabel;
    /// <summary>
    /// Buttons keyed by case-sensitive ordinal string.
    /// </summary>
    private readonly Dictionary<string, Button> discoveryInterestButtons = [];
    /// <summary>
    /// Constructor-assigned status text.
    /// </summary>
    private readonly TextBlock discoveryInterestStatus;
    /// <summary>
    /// Holds the default InterestProfile value until assigned.
    /// </summary>
    private InterestProfile discoveryOwnInterests;
    /// <summary>
    /// The flag starts false and the generation starts at 0.
    /// </summary>
    private bool discoveryAddingInterest;
    private int discoveryInterestLoadGeneration;
    /// <summary>
    /// Constructor-assigned recent-chats panel, status text and new-chat button.
    /// </summary>
    private readonly StackPanel discoveryRecentChats;
    private readonly TextBlock discoveryChatsStatus;
    private readonly Button discoveryNewChat;
    /// <summary>
    /// Starts null.
    /// </summary>
    private CancellationTokenSource? discoveryChatsCancellation;
    /// <summary>
    /// Each value pairs the time a count was recorded with the count itself. The key is a
    /// case-sensitive string.
    /// </summary>
    private readonly Dictionary<string, (DateTime checkedAt, int count)> discoveryCountCache = [];
    /// <summary>
    /// Several TextBlocks can be queued under one key in its list.
    /// </summary>
    private readonly Dictionary<string, List<TextBlock>> discoveryCountWaiters = [];
    /// <summary>
    /// Constructor-assigned timer. The generation starts at 0.
    /// </summary>
    private readonly DispatcherTimer discoveryCountTimer;
    private int discoveryCountGeneration;
    /// <summary>
    /// Delegates compare equal when they have the same target and method, so adding the same method
    /// group for the same object twice keeps a single entry.
    /// </summary>
    private readonly HashSet<Action> discoveryProfilePreviewClosers = [];
    /// <summary>
    /// Constructor-assigned tag panel and empty-state text.
    /// </summary>
    private readonly WrapPanel discoveryMyTags;
    private readonly TextBlock discoveryMyEmpty;
    /// <summary>
    /// Each value pairs a card border with its count text.
    /// </summary>
    private readonly Dictionary<string, (Border card, TextBlock count)> discoveryCards = [];
    /// <summary>
    /// A HashSet does not preserve order, so the list below keeps an order for the same keys.
    /// </summary>
    private readonly HashSet<string> discoveryCatalogKeys = [];
    private readonly List<string> discoveryCatalogOrder = [];
    /// <summary>
    /// Layout surfaces that start null.
    /// </summary>
    private Grid? discoveryLayout;
    private FrameworkElement? discoveryBrowseSurface;
    private DockPanel? discoveryDetailSurface;
    private UIElement? discoveryDetailsContent;
    /// <summary>
    /// Constructor-assigned title and back button.
    /// </summary>
    private readonly TextBlock discoveryDetailTitle;
    private readonly Button discoveryBack;
    /// <summary>
    /// Created at construction with an empty item list.
    /// </summary>
    private readonly ComboBox preferredDistanceUnit = new();
    /// <summary>
    /// Constructor-assigned status text and retry button for the distance unit.
    /// </summary>
    private readonly TextBlock distanceUnitStatus;
    private readonly Button distanceUnitRetry;
    /// <summary>
    /// The generation starts at 0 and both flags start false.
    /// </summary>
    private int distanceUnitSaveGeneration;
    private bool distanceUnitLoading, nearbyMetric;
    /// <summary>
    /// The draft friend id starts null and loadingDraft starts false.
    /// </summary>
    private Guid? draftFriend;
    private bool loadingDraft;
    /// <summary>
    /// Constructor-assigned timer.
    /// </summary>
    private readonly DispatcherTimer draftSaveTimer;
    /// <summary>
    /// The details id and the roster store start null.
    /// </summary>
    private Guid? friendDetailsId;
    private LocalStore? refreshingFriendRoster;
    /// <summary>
    /// A replaceable list, starting empty.
    /// </summary>
    private List<FriendRequest> pendingFriends = [];
    /// <summary>
    /// Starts null.
    /// </summary>
    private ScrollViewer? genderListScroll;
    /// <summary>
    /// Constructor-assigned timer.
    /// </summary>
    private readonly DispatcherTimer genderSharingTimer;
    /// <summary>
    /// The client and both ids start null.
    /// </summary>
    private ApiClient? genderClient;
    private Guid? genderUser, genderFriend;
    /// <summary>
    /// Holds the default GenderSharingState value.
    /// </summary>
    private GenderSharingState genderSharingState;
    /// <summary>
    /// Both DateTime fields start at DateTime.MinValue.
    /// </summary>
    private DateTime genderValidUntil, nextGenderRead;
    /// <summary>
    /// The busy flag starts false and the generation starts at 0.
    /// </summary>
    private bool genderReadBusy;
    private int genderGeneration;
    /// <summary>
    /// BitmapImage previews keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, BitmapImage> composerImagePreviews = [];
    /// <summary>
    /// Two separate Guid sets. An id can be in both, one or neither.
    /// </summary>
    private readonly HashSet<Guid> composerPreviewLoads = [], composerPreviewUnavailable = [];
    /// <summary>
    /// The tray panel and the owner id start null.
    /// </summary>
    private WrapPanel? composerImageTray;
    private Guid? imageComposerOwner;
    /// <summary>
    /// One Task per AttachmentCacheKey. The key type's equality decides whether two keys name the
    /// same fetch.
    /// </summary>
    private readonly Dictionary<AttachmentCacheKey, Task> attachmentFetches = [];
    /// <summary>
    /// Uses the same key type as the fetch map above.
    /// </summary>
    private readonly HashSet<AttachmentCacheKey> prefetchedAttachments = [];
    /// <summary>
    /// Stores a DateTime per key. A missing key simply has no entry.
    /// </summary>
    private readonly Dictionary<AttachmentCacheKey, DateTime> attachmentRetryAfter = [];
    /// <summary>
    /// The store and cancellation source start null.
    /// </summary>
    private LocalStore? attachmentFetchStore;
    private CancellationTokenSource? attachmentFetchCancellation;
    /// <summary>
    /// Assigned by a constructor, so the count it allows is set there.
    /// </summary>
    private readonly SemaphoreSlim attachmentBackgroundSlot;
    /// <summary>
    /// A const string is fixed at compile time and cannot change while the program runs.
    /// </summary>
    private const string ImageUploadPrivacyText =
        "Kine gives shared pictures a new identifier instead of exposing your original filename. Shared pictures and thumbnails are rebuilt to remove camera details, location tags, and other embedded metadata. Some original uploads may remain in the encrypted moderation archive with their embedded metadata. These protections do not remove faces, addresses, screens, or other personal details visible in the picture. Review the picture and its audience before sending. Age restrictions and the recipient’s image choices still apply.";
    /// <summary>
    /// Created at construction with empty text.
    /// </summary>
    private readonly TextBlock mutualInterestSummary = new();
    /// <summary>
    /// The generation starts at 0 and both refresh flags start false.
    /// </summary>
    private int interestsGeneration;
    private bool interestsRefreshing, interestVocabularyRefreshing;
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime interestsCheckedAt;
    /// <summary>
    /// The editor window and setup surface start null.
    /// </summary>
    private Window? interestsEditor;
    private InterestEditorSurface? setupInterestEditor;
    /// <summary>
    /// Starts null.
    /// </summary>
    private Task? interestAutosaveTask;
    /// <summary>
    /// Starts as an empty string, so the status can be shown without a null check.
    /// </summary>
    private string interestSaveStatus = "";
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool interestSaveFailed;
    /// <summary>
    /// Several editor surfaces can be tracked at once. A List allows the same surface to appear
    /// twice.
    /// </summary>
    private readonly List<InterestEditorSurface> interestEditorSurfaces = [];
    /// <summary>
    /// The window and its delegate start null. The delegate needs a null check before it is
    /// invoked.
    /// </summary>
    private Window? mutualInterestsWindow;
    private Action? renderMutualInterestsWindow;
    /// <summary>
    /// Constructor-assigned moderation contact panel, status text and paging button.
    /// </summary>
    private readonly StackPanel moderationContactItems;
    private readonly TextBlock moderationContactStatus;
    private readonly Button moderationContactsOlder;
    /// <summary>
    /// Notices keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, ModerationContactNotice> moderationContacts = [];
    /// <summary>
    /// The cursor starts at 0.
    /// </summary>
    private long moderationContactsBefore;
    /// <summary>
    /// Both busy flags start false.
    /// </summary>
    private bool moderationContactsBusy;
    private bool myReportReadBusy;
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime moderationContactsCheckedAt;
    /// <summary>
    /// Starts null.
    /// </summary>
    private Guid? selectedModerationReportId;
    /// <summary>
    /// A set of report Guids. Duplicates are ignored.
    /// </summary>
    private readonly HashSet<Guid> finishedModerationReports = [];
    /// <summary>
    /// Keyed by (report, investigation) by value. Each value holds a title and a message.
    /// </summary>
    private readonly Dictionary<(Guid report, Guid investigation), (string title, string message)> investigationDrafts = [];
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool moderationReportStarting;
    /// <summary>
    /// Two constructor-assigned Border hosts.
    /// </summary>
    private readonly Border moderationInvestigationHost, publicInvestigationHost;
    /// <summary>
    /// Can hold several windows, and the same window more than once.
    /// </summary>
    private readonly List<Window> investigationImageWindows = [];
    /// <summary>
    /// Uses the same tuple key shape as investigationDrafts, but holds response and evidence
    /// strings.
    /// </summary>
    private readonly Dictionary<(Guid report, Guid investigation), (string response, string evidence)> investigationResponseDrafts = [];
    /// <summary>
    /// Starts null.
    /// </summary>
    private CancellationTokenSource? investigationWorkspaceCancellation;
    /// <summary>
    /// The generation and the in-flight counter both start at 0.
    /// </summary>
    private int investigationWorkspaceGeneration;
    private int investigationWritesInFlight;
    /// <summary>
    /// A replaceable list, starting empty. The generation next to it starts at 0.
    /// </summary>
    private List<PendingInvitation> pendingInvitations = [];
    private int pendingInvitationRefreshGeneration;
    /// <summary>
    /// Each value pairs a notification with the DateTime it was stored against.
    /// </summary>
    private readonly Dictionary<Guid, (ConversationAttentionNotification Notification, DateTime ReceivedAt)> mentionNotificationCache = [];
    /// <summary>
    /// Two long cursors starting at 0.
    /// </summary>
    private long mentionNotificationNext, mentionRevalidationCursor;
    /// <summary>
    /// The flag starts false and the unread count starts at 0.
    /// </summary>
    private bool mentionNotificationHasMore;
    private int mentionNotificationUnread;
    /// <summary>
    /// Starts null.
    /// </summary>
    private MentionComposer? directMentionComposer;
    /// <summary>
    /// Inline edits keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, InlineMessageEdit> inlineEdits = [];
    /// <summary>
    /// Starts null.
    /// </summary>
    private Guid? composerAccount;
    /// <summary>
    /// A set of Guids. A repeated Add returns false.
    /// </summary>
    private readonly HashSet<Guid> imageConfirmations = [];
    /// <summary>
    /// The overlay, delegate and image start null. The delegate needs a null check before
    /// invocation.
    /// </summary>
    private Grid? attachmentOverlay;
    private Action? closeAttachmentDiscussion;
    private Image? attachmentFullImage;
    /// <summary>
    /// The viewer message id and account id start null, and the admin flag starts false.
    /// </summary>
    private Guid? attachmentViewerMessage;
    private bool attachmentViewerAdmin;
    private Guid? attachmentViewerAccount;
    /// <summary>
    /// Both counters start at 0.
    /// </summary>
    private int attachmentViewerRevision, attachmentViewerGeneration;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool imageChooserOpen;
    /// <summary>
    /// WeakReference does not keep a surface alive. TryGetTarget returns false once the surface has
    /// been collected, while the list entry itself remains.
    /// </summary>
    private readonly List<WeakReference<ReactionSurface>> reactionSurfaces = [];
    /// <summary>
    /// The timer starts null and the flag starts false.
    /// </summary>
    private DispatcherTimer? reactionRefreshTimer;
    private bool reactionRefreshing;
    /// <summary>
    /// A compile-time bool constant set to true.
    /// </summary>
    private const bool PostsNavigationEnabled = true;
    /// <summary>
    /// Constructor-assigned nearby-area controls.
    /// </summary>
    private readonly TabItem nearbyTab;
    private readonly TextBox nearbySearch;
    private readonly ComboBox nearbyRadius;
    private readonly TextBlock nearbyStatus, nearbySelectedLabel;
    private readonly StackPanel nearbyRooms, nearbyPins;
    private readonly ListBox nearbyPlaces;
    private readonly Popup nearbySuggestions;
    private readonly Button nearbyMore, nearbyCreate;
    /// <summary>
    /// Starts null.
    /// </summary>
    private ChatPlace? nearbySelected;
    /// <summary>
    /// Two sources, both starting null.
    /// </summary>
    private CancellationTokenSource? nearbySearchCancellation, nearbyRoomsCancellation;
    /// <summary>
    /// Nullable, so null is distinct from an offset of 0.
    /// </summary>
    private int? nearbyOffset;
    /// <summary>
    /// The range starts at 0 and the metric flag starts false.
    /// </summary>
    private int nearbyRange;
    private bool nearbyRangeMetric;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int nearbyGeneration;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool nearbyPinsLoading, nearbyFillingSuggestion;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int nearbyPreviewEpoch;
    /// <summary>
    /// Constructor-assigned controls for the location popup.
    /// </summary>
    private readonly Button nearbyLocationListHint;
    private readonly Popup nearbyLocationPopup;
    private readonly StackPanel nearbyLocationRows;
    private readonly TextBlock nearbyLocationNotice;
    private readonly Button nearbyLocationMore;
    /// <summary>
    /// Starts null.
    /// </summary>
    private CancellationTokenSource? nearbyLocationCancellation;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool nearbyLocationPinned, nearbyLocationLoaded;
    /// <summary>
    /// The version starts at 0 and the offset starts null.
    /// </summary>
    private int nearbyLocationVersion;
    private int? nearbyLocationOffset;
    /// <summary>
    /// Compile-time greeting text.
    /// </summary>
    private const string NewFriendGreetingText = "Great, you joined! Glad you’re here. Feel free to invite your friend group too!";
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool newFriendGreetingDismissed;
    /// <summary>
    /// Starts null.
    /// </summary>
    private WindowsNotifications? notifications;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool loadingNotifications, friendMenuOpen;
    /// <summary>
    /// Two separate Button instances created at construction.
    /// </summary>
    private readonly Button notificationBell = new(), retrySignInReadiness = new();
    /// <summary>
    /// Created at construction.
    /// </summary>
    private readonly Border notificationPanel = new();
    /// <summary>
    /// Holds an IInputElement reference that starts null.
    /// </summary>
    private IInputElement? notificationPreviousFocus;
    /// <summary>
    /// Two CheckBoxes created in one declaration, each with its own caption and both unchecked.
    /// </summary>
    private readonly CheckBox notificationSoundEnabled = new() { Content = "Play server notification sounds" },
        typingSoundEnabled = new() { Content = "Play typing sounds in chats" };
    /// <summary>
    /// Created with an empty item list.
    /// </summary>
    private readonly ComboBox notificationSoundChoice = new();
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool notificationSoundSettingsReady, loadingNotificationSound;
    /// <summary>
    /// Drafts keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, FeatureDiscussionDraft> featureDiscussionDrafts = [];
    /// <summary>
    /// Two nullable delegates, both null until assigned.
    /// </summary>
    private Action? closeFeatureDiscussion, refreshFeatureDiscussionHeader;
    /// <summary>
    /// Constructor-assigned tabs, panels, status texts, progress bars and timer for the official
    /// features area.
    /// </summary>
    private readonly TabItem officialFeaturesUserTab, officialFeaturesAdminTab;
    private readonly StackPanel officialFeaturesItems, officialFeaturesAdminItems;
    private readonly TextBlock officialFeaturesStatus, officialFeaturesAdminStatus;
    private readonly ProgressBar officialFeaturesLoading, officialFeaturesAdminLoading;
    /// <summary>
    /// Features keyed by Guid. Add throws on a duplicate key.
    /// </summary>
    private readonly Dictionary<Guid, OfficialFeature> officialFeatures = [];
    /// <summary>
    /// Two separate card maps, one per tab.
    /// </summary>
    private readonly Dictionary<Guid, Border> officialFeatureCards = [], officialFeatureAdminCards = [];
    /// <summary>
    /// Guids whose mutation is tracked. Duplicates are ignored.
    /// </summary>
    private readonly HashSet<Guid> officialFeatureMutations = [];
    private readonly DispatcherTimer officialFeaturesTimer;
    /// <summary>
    /// Both scroll viewers start null.
    /// </summary>
    private ScrollViewer? officialFeaturesScroll, officialFeaturesAdminScroll;
    /// <summary>
    /// Two nullable token strings, both null at start.
    /// </summary>
    private string? officialFeaturesNext, officialFeaturesProbeNext;
    /// <summary>
    /// Four counters, all starting at 0.
    /// </summary>
    private int officialFeaturesProbeCount, officialFeaturesRestoreCount, officialFeaturesMutationEpoch, officialFeaturesAutoPages;
    /// <summary>
    /// Four flags, all false at start.
    /// </summary>
    private bool officialFeaturesBusy, officialFeaturesLoaded, officialFeaturesCanManage, officialFeaturesRefreshPending;
    /// <summary>
    /// The source starts null, the revision starts at 0 and the generation starts at 0.
    /// </summary>
    private CancellationTokenSource? officialFeaturesCancellation;
    private long officialFeaturesRevision;
    private int officialFeaturesGeneration;
    /// <summary>
    /// Starts null.
    /// </summary>
    private Window? officialFeatureEditor;
    /// <summary>
    /// A nullable Task&lt;bool&gt;. Null means no task is stored.
    /// </summary>
    private Task<bool>? activeTeenSafety;
    /// <summary>
    /// Initial and maximum count are both 1, so one holder at a time. Calling Release without
    /// holding it, when the count is already 1, throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim outboxGate = new(1, 1);
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime nextOutboxAttempt;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool closeFlushed, flushingClose;
    /// <summary>
    /// Views compared by PersonalPostView's own equality.
    /// </summary>
    private readonly HashSet<PersonalPostView> personalPostThreadViews = [];
    /// <summary>
    /// Each string key maps to a single Task&lt;BitmapImage&gt;.
    /// </summary>
    private readonly Dictionary<string, Task<BitmapImage>> imageRequests = [];
    /// <summary>
    /// Same count formula as attachmentDownloads: 1 on a single processor, otherwise 2.
    /// </summary>
    private readonly SemaphoreSlim imageDownloads = new(Math.Min(2, Math.Max(1, Environment.ProcessorCount)));
    /// <summary>
    /// LocalStore.Root is read once per MainWindow construction to build this cache.
    /// </summary>
    private readonly PokemonArtworkCache artworkCache = new(LocalStore.Root);
    /// <summary>
    /// The store and messenger id start null.
    /// </summary>
    private LocalStore? publishedMessengerStore;
    private Guid? publishedMessenger;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool publishingMessenger;
    /// <summary>
    /// Starts null. pokemonFeatureApplied is a nullable bool, so it can be true, false or null.
    /// </summary>
    private PokemonFeatureSettings? pokemonFeatureSettings;
    private bool pokemonFeatureBusy;
    private bool? pokemonFeatureApplied;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int pokemonFeatureGeneration;
    /// <summary>
    /// The check box and status text are nullable and start null.
    /// </summary>
    private CheckBox? pokemonFeatureChoice;
    private TextBlock? pokemonFeatureStatus;
    /// <summary>
    /// Constructor-assigned tab control and its three tabs.
    /// </summary>
    private readonly TabControl postFeedTabs;
    private readonly TabItem nearbyPostsTab, friendsPostsTab, myPostsTab;
    /// <summary>
    /// The interval is set to two minutes at construction, but a new DispatcherTimer does not run
    /// until Start is called or IsEnabled is set.
    /// </summary>
    private readonly DispatcherTimer postFeedTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// The null! initializers only silence nullable warnings. All three fields hold null until
    /// other code assigns them.
    /// </summary>
    private PostFeedSurface nearbyPostFeed = null!, friendsPostFeed = null!, myPostFeed = null!;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool showingLegacyNearbyChats;
    private bool postFeedsResetting;
    /// <summary>
    /// The host and results element start null.
    /// </summary>
    private ContentControl? nearbyResultsHost;
    private FrameworkElement? legacyNearbyResults;
    /// <summary>
    /// Initial and maximum count are 3, so up to three holders at once. A fourth waits.
    /// </summary>
    private readonly SemaphoreSlim postImageSlots = new(3, 3);
    /// <summary>
    /// White, bold, 9-point text centred in both directions.
    /// </summary>
    private readonly TextBlock notificationCountText = new()
    {
        Foreground = Brushes.White,
        FontSize = 9,
        FontWeight = FontWeights.Bold,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center
    };
    /// <summary>
    /// 18 by 18 with a corner radius of 9, which is half of each side, so the corners meet and the
    /// border is drawn as a circle.
    /// </summary>
    private readonly Border notificationCountBadge = new()
    {
        Width = 18,
        Height = 18,
        CornerRadius = new CornerRadius(9),
        Background = new SolidColorBrush(Color.FromRgb(190, 37, 45))
    };
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int postNotificationUnread;
    /// <summary>
    /// Created at construction.
    /// </summary>
    private readonly StackPanel postNotificationRows = new();
    /// <summary>
    /// Wraps rather than overflowing horizontally.
    /// </summary>
    private readonly TextBlock postNotificationStatus = new()
    {
        Foreground = Brushes.DimGray,
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// An indeterminate bar 110 by 5 that starts Collapsed, so it takes no space until made
    /// visible.
    /// </summary>
    private readonly ProgressBar postNotificationLoading = new()
    {
        Width = 110,
        Height = 5,
        IsIndeterminate = true,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// A 75-second interval, set at construction. The timer still has to be started.
    /// </summary>
    private readonly DispatcherTimer postNotificationTimer = new()
        { Interval = TimeSpan.FromSeconds(75) };
    /// <summary>
    /// Unchecked at construction, with its caption already set.
    /// </summary>
    private readonly CheckBox participationNotifications = new()
        { Content = "Send notifications for my post activity" };
    /// <summary>
    /// Three flags, all starting false.
    /// </summary>
    private bool postNotificationsInitialized;
    private bool postNotificationsBusy;
    private bool postNotificationSettingsLoading;
    /// <summary>
    /// Four counters, all starting at 0.
    /// </summary>
    private int postNotificationsEpoch;
    private int postNotificationPages;
    private int postNotificationSettingsEpoch;
    /// <summary>
    /// The flag starts false and the cursor starts at 0.
    /// </summary>
    private bool postNotificationHasMore;
    private long postNotificationNext;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int postNotificationValidatedPages;
    /// <summary>
    /// Each value pairs a notification with a DateTime.
    /// </summary>
    private readonly Dictionary<Guid, (PersonalPostNotification Notification, DateTime ReceivedAt)>
        postNotificationCache = [];
    /// <summary>
    /// Both Guids start null.
    /// </summary>
    private Guid? postNotificationsOwner;
    private Guid? pendingWindowsPostNotification;
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    private string pendingWindowsPostPreview = "";
    /// <summary>
    /// Starts null.
    /// </summary>
    private CancellationTokenSource? postNotificationsCancellation;
    /// <summary>
    /// Three ComboBoxes created at construction with empty item lists.
    /// </summary>
    private readonly ComboBox presenceChoice = new(), quietHoursStart = new(), quietHoursEnd = new();
    /// <summary>
    /// Unchecked at construction.
    /// </summary>
    private readonly CheckBox idleAwayChoice = new() { Content = "Away after" };
    /// <summary>
    /// The Text starts as the string "5" and the box is 54 wide. What the box holds is text, not a
    /// number.
    /// </summary>
    private readonly TextBox idleAwayMinutes = new() { Width = 54, Text = "5" };
    /// <summary>
    /// Five TextBlocks in one declaration. Only presenceFeedback gets foreground and wrapping
    /// settings here.
    /// </summary>
    private readonly TextBlock
        presenceFeedback = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap },
        supportStatus = new(), quietHoursStatus = new(),
        moderationReportStatus = new(),
        myReportStatus = new();
    /// <summary>
    /// Starts null.
    /// </summary>
    private Guid? presenceOwner;
    /// <summary>
    /// Initialized from PresenceService.Online when each window is constructed.
    /// </summary>
    private string currentPresenceStatus = PresenceService.Online;
    /// <summary>
    /// Three flags, all starting false.
    /// </summary>
    private bool presenceRefreshing, presenceLoading, presenceSaving;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int presenceEditRevision;
    /// <summary>
    /// A 900-millisecond interval. Like the other timers, it does not run until started.
    /// </summary>
    private readonly DispatcherTimer presenceSaveDelay = new()
        { Interval = TimeSpan.FromMilliseconds(900) };
    /// <summary>
    /// Two long values starting at 0.
    /// </summary>
    private long presenceInput, presenceInputSent;
    /// <summary>
    /// A nullable (x, y) pair that is null until first assigned.
    /// </summary>
    private (int x, int y)? lastPresenceCursor;
    /// <summary>
    /// A compile-time string constant kept next to the notice text.
    /// </summary>
    private const string PrivacyVersion = "2026-11-11.2";
    /// <summary>
    /// A raw string literal. Whitespace matching the indentation of the closing quotes is removed
    /// from every line, and the line breaks right after the opening quotes and right before the
    /// closing quotes are not part of the value. Blank lines remain as paragraph breaks.
    /// </summary>
    private const string PrivacyNotice = """
        APP ACTIVITY
        Kine records which tabs, subtabs, and dialogs you use, when you use them, and how long you are actively using them. Activity events are linked to your signed-in account and an app session. Leaving a window open in the background or being idle is not counted as active use. These events do not include your message text, typed input, conversation names, or the contents of dialogs. Rowan Pell and authorized moderators can view totals and charts over a selected time period to understand which features are used and improve the app. Analytics are not available to other users. Individual activity events become eligible for deletion after 90 days and are removed by periodic cleanup. This activity collection does not monitor other applications.

        OPTIONAL CONTRIBUTIONS
        Kine records when you open Support Kine and choose a payment provider, including the time, provider, and amount selected when available. These events use a random visit identifier; when you are signed in, they can be linked to your account. A click is not proof of a payment. Where a configured provider sends a verified confirmation, the host can match the contribution to that visit and record its transaction reference, amount, currency, and payment status. Some providers cannot confirm payments to Kine, so those clicks remain unconfirmed. Rowan Pell can review this activity to understand support for the project. Kine does not collect your card or bank credentials. Contributions are optional and do not change your access to the app.

        PRIVATE CHOICES AND SHARING
        Your gender is private. Sharing it with a particular friend in one-to-one Messages requires your explicit approval; general consent defaults do not publish it. Requests, approvals, declines, and withdrawals are stored for that relationship. Gender does not appear on public profiles, posts, group chats, or interest discovery. You can withdraw approval, but this cannot erase something already seen.

        Basic Messages can be set to Yes, Ask Me First, or No. Ask Me First requires a request and your approval before that friend can start sending personal messages. Accepting a request does not send their saved draft automatically. The host stores these requests, decisions, and revisions. You can separately turn off new friend requests or group invitations in Setup. These account settings are stored on the host and do not remove existing friends, conversations, or pending requests.

        MESSAGE DELIVERY AND READ RECEIPTS
        The host records message delivery acknowledgements from recipient devices. Delivered means a message record reached encrypted client storage; it does not promise that every attachment has downloaded. Read sharing is off by default. If you turn it on, senders can see read status for eligible new messages after their content is displayed. Room senders see counts. Turning read sharing off stops sharing and hides earlier read counts. These indicators cannot prove that someone understood a message. Your private unread reminders are separate.

        POSTS AND AUDIENCES
        Personal posts, comments, replies, edits, image attachments, and their dates are stored on the host. The author chooses an audience for each new post: Public, Friends, Friends Except, or a named group of selected friends. Audience choices and named-group membership can change later; access is checked again as content loads. A public post can be visible to other signed-in members, including teens, subject to age restrictions. Private family labels, feed-mute choices, and named audience groups are not displayed as public profile information. Notifications are checked against current access and receiving choices. Offline clients and previously delivered operating-system notifications cannot be recalled immediately.

        IMAGES, DOWNLOADS, AND CAPTURE
        Uploaded personal images and normalized previews are encrypted on the host and in the app's local cache. Deleting an image or its post removes ordinary access after synchronization; retained encrypted moderation records remain available to the host administrator. Replaced and removed profile photos are also retained in an encrypted moderation archive. Downloading an image outside the app requires the image owner's permission as well as current viewing and age permissions. A saved download is a normal file outside Kine's protected cache. Withdrawing permission or deleting content cannot recall previously saved files.

        Screenshots and recording use a separate mutual setting for each conversation. Kine displays a notice when capture is mutually allowed. Moderators may capture content they are already authorized to view; this exception grants no access to additional conversations. TEST windows allow capture. Windows protection applies only to supported capture methods and cannot prevent every recorder, a modified client, or an external camera. Consent changes take effect when clients receive them; content already captured cannot be recalled.

        UPCOMING FEATURES
        The host stores official upcoming-feature titles, descriptions, and each account's thumbs-up choices. Other users see vote totals, not a list of voters. Signed-in users can open public feature discussions and read comments and replies, including the author's display name and posting time. Comment reactions and the display names of people who reacted are also visible in that discussion. Comments are shared with adults and teens; follow community rules and do not post private information. Comment text is encrypted on the host. Deleted comments are hidden from ordinary discussion views, while retained encrypted records and reports remain available for moderation. Administrators and moderators manage official entries and can remove comments. New feature suggestions go directly to Rowan Pell.

        PROFILES AND FRIEND REQUEST CONTEXT
        Your profile shows your display name. You choose who can see your introduction and About Me, profile photo, and interests separately: Only Me, Friends, or Kine Members. Kine Members means eligible signed-in members, not everyone on the internet. Within the audience you choose for interests, shared interests are highlighted and your other selected interests can also be seen. The interests audience applies to your profile, interest discovery, and interests shared in Messages; appearing in interest discovery also requires your discovery setting to be enabled. Profiles do not disclose your location, email address, or birth date. You can edit your biography and remove optional profile content. Adult accounts can upload a profile photo. Kine removes image metadata and keeps an encrypted, cleaned copy of your photo, plus a smaller preview. These copies display your current profile photo and its profile-update post. Replacing your profile photo keeps the cleaned copies used by earlier profile-photo posts, subject to their current audience and deletion settings. The unprocessed upload is discarded after these copies are created. Teen accounts cannot upload or view uploaded profile photos. Teens who enable Pokémon can choose catalog artwork as their profile avatar; its visibility follows their profile-photo audience. Pokémon avatars are hidden when Pokémon features are turned off. Other viewers’ image choices and age restrictions control whether a photo appears or can be deliberately revealed.

        A friend request can show how someone found you, such as through an interest or a particular post. The host stores the source type and references needed for that context, not a quoted copy of the post. Context links are checked against current access and deletion rules; inaccessible or deleted content is not exposed through the request. Profile information and request context are available to Rowan Pell, the host administrator, for operating and moderating Kine.

        Chosen presence and the last interaction time inside Kine support optional automatic Away status; this does not record typing content or activity in other apps. Your self-reported birth date is encrypted on the host and is not shown to friends. It is used to enforce age limits, not to verify identity. Accounts require age 13 or older. People aged 13–17 can use basic chat, trusted Pokémon artwork, trading, and interests; adult topics and uploaded-image exchange are unavailable. Accounts with missing age information remain restricted until private age setup. Uploaded images require both people to be 18 or older. Messages containing profanity are rejected when either account is under 18 or awaiting age setup. Between adults, recipients can choose to mask profanity in their view with asterisks. Older stored content may be redacted when viewed. Adult choices remain off until selected, including after turning 18. Rowan Pell, the host administrator, can decrypt this information to operate the service; contact support for a birth-date correction.

        SIGN-IN SECURITY
        Kine records encrypted sign-in observations, including time, connection IP information, app installation identity, and the platform and running version reported by the client. These descriptions can be inaccurate and are not proof of a physical device or a successful installation. When a sign-in uses a device or IP address not previously recorded for your account, Kine queues a security email with a link to your authenticated Sessions page. That page shows open and closed sessions and lets you revoke access and block the associated installation and IP address from signing into your account. This account-specific block does not block another person from signing into their own account. Older sessions may have incomplete device or IP information. Version history records changes in the version reported by running clients; it does not prove that an update was installed. Security emails use the configured email provider and may be retried after delivery failures.

        Rowan Pell’s Kine host records requests that reach it, including failed sign-ins and registrations: UTC time, outcome, route category, known account, authentication status, client version, and the app installation identifier when supplied. Connection IP addresses are recorded; a forwarded visitor IP is accepted only from the explicitly configured trusted local Tailscale proxy. Otherwise the host records the observed connection address without claiming it identifies the visitor. Access metadata containing IP addresses is encrypted and available only to Rowan Pell for security review. Access records are eligible for automatic deletion after 90 days, with hourly bounded cleanup while requests arrive; older records can remain until cleanup completes. Passwords, authentication tokens, message bodies, query strings, and raw download invitation codes are not included in these access records. Interrupted requests can have an unknown outcome.

        A random app installation identity is stored using Windows user-bound encryption, or an HttpOnly browser cookie for web sign-up. The host stores a hash of its credential and links the identifier to successfully authenticated accounts. Rowan Pell may block a known installation as well as an account; this can affect other accounts using that installation. Installation/account associations and moderation decisions are retained for ongoing enforcement unless the retention policy changes. This is not hardware fingerprinting: a new PC, cleared app data, or a client without an identity may not be linkable. Sharing an IP address alone does not cause an account or installation ban. No remote uninstall or device administration occurs.

        To help fix connection and installation problems, Kine records the failure type, time, app version, installation identifier, and outcome. These records do not include your messages, reports, or other written content.

        Optional interest selections are stored for your account. Your profile privacy choice controls who can see them: Only Me, Friends, or Kine Members. People within that audience can see your selected interests, with shared interests shown first; discovery also requires your discovery setting to be enabled. Matching ignores capitalization; existing interest labels use the spelling and capitalization in the shared catalog. Labels contributed to the shared interest-suggestion dictionary remain without attribution even after you remove your selection, so a disappearing suggestion does not identify who removed it.

        LOCAL HISTORY AND OPTIONAL SUPPORT ATTACHMENTS
        Each signed-in account’s local history uses its own random encryption key and a separate random wrapping secret, protected locally with Windows user-bound data protection. Kine manages these secrets; they are not your sign-in password. The host stores an encrypted recovery package containing both vault secrets. Account sign-in passwords remain one-way hashes. This protects stored files, but software controlling your signed-in Windows account or an unlocked Kine process may still access content.

        If you choose Attach Local History for a support request, Kine explains what will be included and asks for confirmation before sending an encrypted snapshot of that account’s local history. It can contain direct messages, their edit history, unsent drafts, and group drafts. It excludes image files, sign-in credentials, encryption credentials, filesystem paths, and other accounts. Only an administrator can recover the authorized attachment for its matching support request, with a recorded reason and audit trail. Authorization expires after 24 hours or when the attachment is removed. Expired attachment payloads are removed in bounded cleanup during support-attachment activity, so storage can outlast access. Encrypted recovery packages and audit records remain for recovery and accountability. 

        Download requests are recorded with their time, package name, response status, IP information, and the browser or device descriptions supplied by your browser. These descriptions can be missing or inaccurate and do not identify your physical device reliably. A download request is not proof of installation. IP information and browser/device details are stored encrypted on the host. Request times, download routes, and response statuses are stored as operational records.

        PUBLIC ROOMS, GROUPS, AND DISCOVERY
        Hashtag and Nearby Chats and Open groups are public within Kine: other signed-in users, including adults and teens, can enter and read permitted posts. Open groups appear in group discovery with their names and member counts. Posting there shares your display name, message, and its date with those readers. A room is not a private conversation just because you enter it from an interest or a place. Invite Only and Closed groups are not listed in public group discovery. Members can invite current friends to Invite Only groups. Nobody can invite someone into a Closed group until its access setting changes. Invitations disclose the group name, access mode, and inviter to the recipient, who can accept or decline. Current members can change access for Open and Invite Only groups. Only the current leader can change a Closed group’s access; contact Rowan Pell if the group needs a new leader. New group members can read permitted messages from when they join. Access to earlier messages requires a request and approval from every other current member. Messages written by former members remain unavailable to the newcomer, even after approval. Until access is granted, the newcomer cannot scroll into the earlier history. Changing a group to Open lets new members join, but does not automatically give them earlier history. Copies already seen or retained by members cannot be recalled by changing access. The host stores room names, access modes, and revisions, topics or places, membership, invitations and responses, earlier-history requests and decisions, pins, read markers, messages, edits, attachments, and reports. Adult private groups show shared Group Consent and member acknowledgment status. Every member must acknowledge the current agreement before new messages or edits; changes to membership, access, or shared boundaries can require renewed agreement. Individual non-shared preferences are not displayed as part of Group Consent. The host stores shared agreement versions and acknowledgments. Groups involving teens keep mandatory age protections. Message and attachment content is encrypted on the host, but Rowan Pell, the host administrator, can decrypt it for moderation. Room metadata is not all encrypted. Deleted room messages and edits remain in the host's encrypted moderation history under the same retention policy as other messages.

        PUBLIC CHAT PRESENCE
        Public chats show display names under Active when people are currently viewing the chat and marked Online. Elsewhere lists other joined members; location chats show only recent visitors. Away and Offline do not appear as Active. Offline visitors are omitted from location chat lists. The host temporarily keeps chat-view activity in memory to update these lists; changes may take a short time to appear. These lists do not reveal private pins or saved places.

        VIDEO LINKS
        Kine checks message links and redirects through the host to apply video receiving settings. The destination sites may receive requests from the host during these checks. Hovering over or focusing a permitted YouTube link asks the host to retrieve the video title, and your app requests its thumbnail directly from YouTube, which receives your network address and the requested thumbnail. Opening a link uses your browser and the destination website’s privacy practices. Kine has no way to know whether a video is safe or appropriate for your viewing. Use your own discretion.

        PUBLIC MODERATION
        Rowan Pell, the administrator, can grant or revoke the Moderator role. Moderators can review eligible public-room reports and retained reported text, respond to reporters, and remove public messages. Their role does not grant access to private conversations, private group history, or private report details, including reasons that could quote private content. Public moderation access requires both current public-room access and public message origin; changing a private group to Open does not expose its earlier private-origin history to moderators. Administrator access remains separate. Role grants and revocations, public report reads, and moderation actions are audited with account identifiers and timestamps. Applicable age restrictions still apply to moderator views.

        Interest discovery is optional and is selected by default. When enabled, other signed-in users can find your display name and selected interests and send a friend request. Discovery includes both adults and teens. Counts and popularity include eligible people whose discovery setting is enabled, excluding the person viewing the list. Turning discovery off removes you from subsequent discovery results and counts, but cannot erase something someone already saw. Your existing friends can still see your interests.

        MANUALLY CHOSEN PLACES
        Nearby Chats starts with an empty place search. Kine does not use GPS, your IP address, or a map provider to guess or prepopulate your location. Everyone can manually browse named places and neighborhoods. A place you browse or a room you pin is not a declaration that you live there. Adults can explicitly save one optional personal place privately; this choice is encrypted on the host, can be cleared, and is not displayed to other users. Teen accounts cannot save a personal location. Room pins, read markers, and posts can still associate an account with a place's public room. Avoid posting a home address, school, routine, or other identifying details. The host stores a shared open-data place catalog and cached distances for browsing; these are not device-location readings.

        ROOM CONTENT AND YOUR CHOICES
        Automatic topic screening is not active in this release. Messages in public rooms and private groups appear without automatic screening. Kine cannot automatically tell whether every post respects your topic preferences, and unwanted or upsetting content may be visible. Public rooms are shared by adults and teens. Mandatory age, profanity, and uploaded-image restrictions still apply, as do available content-category and receiving-setting controls. Extra permissions granted to an individual friend do not apply to public rooms. Reporting and moderation remain available.

        See Planned Local Safety Screening for the intended future scope across server communications.

        Where a post is hidden by an available content control, an age-permitted, deliberate one-time reveal offers a choice. Mandatory age restrictions cannot be bypassed by reveal. Respect other people's boundaries, avoid sharing identifying details, and report concerning posts. Rowan Pell, the host administrator, can review retained reported content even when a reader cannot reveal it.

        Kine stores your username, display name, email, and a salted password hash; optional profile details; content category choices and private blocked-phrase filters; sessions, friendships, and requests; per-friend content-agreement acknowledgments, policy revisions, and acceptance timestamps; online presence; messages, edit versions, image attachments, normalized previews, and retained originals; trades; Pokémon collection and progress; and feature requests with sender and dates; support-ticket subjects, messages, reply email addresses, known submitting accounts, delivery status, and dates. These support delivery, account recovery, cross-device history, rewards, and moderation. Display-name changes, moderation actions, and administrator access are audited with account identifiers and dates.

        Rowan Pell is the sole person working on this project and its host administrator. Private-message review is reserved for the administrator, not ordinary moderators. The access policy permits review only in response to a report, a message flagged by local safety screening when that screening is enabled, or account restoration. Report-based investigations are available now; separate investigation workflows for automated flags and account restoration are planned. Administrator access and moderation actions are recorded. Rowan’s purpose is protecting people, identifying exploitation and child predators, and providing relevant evidence to the appropriate authorities, not intruding on your personal life.

        Closed and Invite Only groups are not exempt from moderation: the administrator can review reported private-group content. Ordinary moderators currently review eligible public-origin content only; their role does not unlock private messages or private-group history.

        The host holds the keys needed to decrypt history. These access rules do not make history end-to-end encrypted or make unauthorized host access technically impossible.

        PLANNED LOCAL SAFETY SCREENING
        Local AI safety screening across server communications is planned and is not active in this release. Once enabled, it is intended to examine communications stored or delivered through Kine, including one-to-one messages, public and private group messages, posts, comments, replies, edits, and supported image content, for potential abuse, exploitation, and other community-safety concerns. The model will run locally on the host; this screening path is intended not to send communication content to a cloud AI provider. A flag will prompt human review, not establish that someone has done anything wrong.

        The host may retain screening results, reasons, relevant context, content and revision references, and model identifiers to support review. Automated screening can miss harmful material or flag harmless material. It is not a guarantee of safety, consent, or accurate judgment. Safety Signals and Community Guidance currently prepare the rules and context for that future work; they do not activate screening.

        Because moderation and account recovery require host access, your message history is not end-to-end encrypted. Connections leaving the host or client PC require HTTPS to encrypt data in transit. Same-PC loopback connections may use HTTP. This PC’s message vault and server message history, including retained moderation copies, are encrypted at rest. Account details and service metadata are not all encrypted in the database. Kine refuses unencrypted off-machine app connections. This local transport exception does not change encryption of stored message history and images. Image previews have metadata stripped. New personal-post uploads retain a normalized copy with identifying metadata removed. Older uploads and originals retained by other image workflows may still contain camera or location metadata accessible to Rowan Pell, the host administrator.

        Deleting a sent message removes it from both participants’ normal histories; removing a received message hides your copy. Clients clear affected text, edit versions, and quoted copies when they synchronize. Offline devices must reconnect first. Deleted messages and previous edits remain in an encrypted moderation archive indefinitely unless the retention policy changes. Deletion cannot erase screenshots, exports, backups, or other people’s copies.

        You may leave optional profile details blank, mute notifications, remove friends, or delete messages. Permitted message notifications can include the sender and actual message text. Held content stays generic, and blocked content is not previewed. Windows controls notification display and Do Not Disturb; Kine does not submit notifications while the session is locked. The operating system may keep previews outside Kine’s encrypted vault. Deleting a message cannot erase those OS copies. Invitation and recovery emails use the host’s configured email provider. Contact Support to ask Rowan Pell about privacy questions.

        Content labels may be wrong or incomplete. Keyword checks cannot identify every topic, image, euphemism, or personal trigger. Adult conversations require mutual acknowledgement before messaging; any conversation involving a teen skips that setup but keeps mandatory age restrictions. Age restrictions and applicable profanity rules still apply. Optional topics and images start closed under your private Open To settings. Only the shared overlap appears in Mutual Consent; choices outside the overlap and private phrases are not disclosed to friends. Each person controls what they receive and may change their choices. Ask Before Showing and Strict Reveal add control, not a guarantee of perfect filtering. Age-permitted images can be downloaded in the background into the encrypted local cache even while visually closed. Explicit confirmation is still required to view a closed image; closing restores its placeholder.

        Kine Support requests are sent directly to the host, stored encrypted, and visible only to Rowan Pell as its administrator in the Support tab. Signed-out users can submit a username or email address with their subject and message; these are claims, not verified account identities. Deleting a support ticket removes its stored message and reply-email payload; creation, delivery, and deletion metadata remain. Previously delivered support emails remain with their recipients and email providers.

        Accepting confirms that you understand this data handling, the host’s access, and moderation retention. If you do not agree, choose Sign Out. No promise of complete erasure, uninterrupted availability, or perfect security is made.
        """;

    /// <summary>
    /// Profile views keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, ProfileView> profileViews = [];
    /// <summary>
    /// Constructor-assigned tab. myProfileView starts null.
    /// </summary>
    private readonly TabItem myProfileTab;
    private ProfileView? myProfileView;
    /// <summary>
    /// Not readonly, so the whole set can be replaced.
    /// </summary>
    private HashSet<Guid> knownCollection = [];
    /// <summary>
    /// Trade state and catalog start null.
    /// </summary>
    private TradeState? currentTrade;
    private List<PokemonCard>? tradeCatalog;
    /// <summary>
    /// Trade windows keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, TradeWindow> tradeWindows = [];
    /// <summary>
    /// The task, client and store for collection refresh start null.
    /// </summary>
    private Task? collectionRefreshTask;
    private ApiClient? collectionRefreshClient;
    private LocalStore? collectionRefreshStore;
    /// <summary>
    /// Six independent flags, all false at start.
    /// </summary>
    private bool collectionRefreshAgain, collectionFullRefreshRequested, collectionTradeRefreshing, tradeAttention, tradeMotionAllowed, tradeMotionObserved;
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime nextCollectionPoll;
    /// <summary>
    /// Constructor-assigned controls and timer for the moderator-role button and the public
    /// moderation tab.
    /// </summary>
    private readonly Button adminModeratorRole;
    private readonly TabItem publicModerationTab;
    private readonly StackPanel publicModerationItems;
    private readonly TextBlock publicModerationStatus;
    private readonly Button publicModerationOlder;
    private readonly DispatcherTimer publicModerationTimer;
    /// <summary>
    /// Starts null.
    /// </summary>
    private CancellationTokenSource? publicModerationSession;
    /// <summary>
    /// Each value pairs a row border with its status text.
    /// </summary>
    private readonly Dictionary<Guid, (Border row, TextBlock status)> publicModerationRows = [];
    /// <summary>
    /// The cursor starts at 0 and the generation starts at 0.
    /// </summary>
    private long publicModerationBefore;
    private int publicModerationGeneration;
    /// <summary>
    /// Three flags, all starting false.
    /// </summary>
    private bool publicModerationBusy, publicCapabilityBusy, publicCanModerate;
    /// <summary>
    /// Unchecked at construction. The timer is supplied by a constructor.
    /// </summary>
    private readonly CheckBox quietHoursEnabled = new();
    private readonly DispatcherTimer quietHoursTimer;
    /// <summary>
    /// Three flags, all starting false.
    /// </summary>
    private bool quietHoursReady, quietHoursLoading, quietHoursWasActive;
    /// <summary>
    /// Each value pairs a notification with a DateTime.
    /// </summary>
    private readonly Dictionary<Guid, (MessageReactionNotification Notification, DateTime ReceivedAt)> reactionNotificationCache = [];
    /// <summary>
    /// A set of Guids. Duplicates are ignored.
    /// </summary>
    private readonly HashSet<Guid> submittedReactionAlerts = [];
    /// <summary>
    /// Three long cursors starting at 0.
    /// </summary>
    private long reactionNotificationNext, reactionDeliveryCursor, reactionRevalidationCursor;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool reactionNotificationHasMore;
    /// <summary>
    /// Two nullable Guids, both null at start.
    /// </summary>
    private Guid? reactionNotificationOwner, pendingReactionAlert;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int reactionNotificationUnread;
    /// <summary>
    /// Constructor-assigned release-notes controls.
    /// </summary>
    private readonly TabItem releaseNotesTab;
    private readonly StackPanel releaseNotesItems;
    private readonly TextBlock releaseNotesStatus;
    private readonly ProgressBar releaseNotesLoading;
    /// <summary>
    /// The generation starts at 0 and both flags start false.
    /// </summary>
    private int releaseNotesGeneration;
    private bool releaseNotesLoaded, releaseNotesBusy;
    /// <summary>
    /// Constructor-assigned tabs.
    /// </summary>
    private readonly TabItem myReportsTab;
    private readonly TabItem moderationReportsTab;
    /// <summary>
    /// Two panels created at construction.
    /// </summary>
    private readonly StackPanel myReportItems = new(), moderationReportItems = new();
    /// <summary>
    /// Three separate Buttons created at construction.
    /// </summary>
    private readonly Button supportNext = new(), moderationReportsOlder = new(), myReportsOlder = new();
    /// <summary>
    /// Both timers are supplied by a constructor.
    /// </summary>
    private readonly DispatcherTimer reportTimer;
    private readonly DispatcherTimer moderationReportRefreshTimer;
    /// <summary>
    /// Each value pairs a long sequence with the card border, using the named elements Sequence and
    /// Card.
    /// </summary>
    private readonly Dictionary<Guid, (long Sequence, Border Card)> moderationReportCards = [];
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool moderationReportsLoaded;
    private bool moderationReportsHaveOlder;
    /// <summary>
    /// Can hold several report windows.
    /// </summary>
    private readonly List<Window> reportWindows = [];
    /// <summary>
    /// Four long values, all starting at 0.
    /// </summary>
    private long myReportsBefore, moderationReportsBefore, reportNotificationSequence, reportCacheResponseSequence;
    /// <summary>
    /// Three flags, all false at start.
    /// </summary>
    private bool reportActivityBusy, myReportsBusy, moderationReportsBusy;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int reportGeneration;
    /// <summary>
    /// Two sources, both null at start.
    /// </summary>
    private CancellationTokenSource? myReportsCancellation, moderationReportsCancellation;
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime myReportsCheckedAt;
    /// <summary>
    /// Starts null.
    /// </summary>
    private string? myReportsRenderSignature;
    /// <summary>
    /// Views keyed by RoomChat instance.
    /// </summary>
    private readonly Dictionary<RoomChat, RoomHistoryAccessView> roomHistoryAccessViews = [];
    /// <summary>
    /// Starts null.
    /// </summary>
    private RetainedHistoryView? retainedHistoryView;
    /// <summary>
    /// A ConditionalWeakTable keys by reference identity and does not keep a RoomChat alive. An
    /// entry disappears once its key is collected.
    /// </summary>
    private readonly ConditionalWeakTable<RoomChat, RoomConsentEpoch> roomConsentEpochs = [];
    /// <summary>
    /// Room windows keyed by Guid.
    /// </summary>
    private readonly Dictionary<Guid, RoomChat> roomWindows = [];
    /// <summary>
    /// One Task per room Guid. Add throws if a Guid is already present.
    /// </summary>
    private readonly Dictionary<Guid, Task> openingRoomChats = [];
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool roomsPolling;
    /// <summary>
    /// The cleanup task and its store start null.
    /// </summary>
    private Task? roomAttachmentCleanupTask;
    private LocalStore? roomAttachmentCleanupStore;
    /// <summary>
    /// A set of room Guids. Duplicates are ignored.
    /// </summary>
    private readonly HashSet<Guid> activeRoomSends = [];
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime roomsNextPoll;
    /// <summary>
    /// A null value stored under a key is different from the key being absent. TryGetValue returns
    /// true for the first and false for the second.
    /// </summary>
    private readonly Dictionary<Guid, DateTime?> roomNotificationTimes = [];
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool roomNotificationsReady;
    /// <summary>
    /// Presence views keyed by RoomChat instance.
    /// </summary>
    private readonly Dictionary<RoomChat, RoomPresenceView> roomPresenceViews = [];
    /// <summary>
    /// Initial and maximum count are 3.
    /// </summary>
    private readonly SemaphoreSlim roomReplyPreviewSlots = new(3, 3);
    /// <summary>
    /// Both editor panels start null.
    /// </summary>
    private SafetyManagementPanel? safetySignalEditor;
    private SafetyManagementPanel? communityGuidanceEditor;
    /// <summary>
    /// Each value holds a tab, a title and an indicator dot.
    /// </summary>
    private readonly Dictionary<string, (TabItem tab, string title, Ellipse dot)> safetySettingsTabs = [];
    /// <summary>
    /// String-keyed long values, with case-sensitive keys.
    /// </summary>
    private readonly Dictionary<string, long> safetySettingsKnown = [];
    /// <summary>
    /// A nullable task producing a string-to-long dictionary.
    /// </summary>
    private Task<Dictionary<string, long>>? safetySettingsActivityTask;
    /// <summary>
    /// The client and user start null, and the epoch starts at 0.
    /// </summary>
    private ApiClient? safetySettingsActivityClient;
    private Guid? safetySettingsActivityUser;
    private int safetySettingsBadgeEpoch;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool historyLoaded;
    /// <summary>
    /// Initial and maximum count are 1, so a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim historySyncGate = new(1, 1);
    /// <summary>
    /// Constructor-assigned tabs and controls for the shared profanity and support areas.
    /// </summary>
    private readonly TabItem sharedProfanityTab, supportTab;
    private readonly TextBox sharedProfanityInput;
    private readonly ListBox sharedProfanityWords, sharedProfanityAudit;
    private readonly TextBlock sharedProfanityStatus, sharedProfanityDetail;
    private readonly StackPanel sharedProfanityAlerts, supportItems;
    private readonly Button sharedProfanityAdd, sharedProfanityRemove, sharedProfanityMore;
    private readonly DispatcherTimer sharedProfanityTimer;
    /// <summary>
    /// Created empty at construction.
    /// </summary>
    private readonly List<SharedProfanityAudit> sharedProfanityAuditItems = [];
    /// <summary>
    /// Both counters start at 0.
    /// </summary>
    private int sharedProfanityEpoch, sharedProfanityUnread;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private long sharedProfanityNext;
    /// <summary>
    /// Both flags start false.
    /// </summary>
    private bool sharedProfanityBusy, sharedProfanityAlertBusy;
    /// <summary>
    /// The owner store starts null and both flags start false.
    /// </summary>
    private LocalStore? signInReadinessOwner;
    private bool signInReadinessRunning, signInReadinessComplete;
    /// <summary>
    /// Both long cursors start at 0.
    /// </summary>
    private long supportBefore, supportNextCursor;
    /// <summary>
    /// The flag starts false and the generation starts at 0.
    /// </summary>
    private bool supportLoading;
    private int supportGeneration;
    /// <summary>
    /// Starts at DateTime.MinValue.
    /// </summary>
    private DateTime supportChecked;
    /// <summary>
    /// Starts null.
    /// </summary>
    private Window? supportForm;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool openingSupportContact;
    /// <summary>
    /// The client and both Guids start null.
    /// </summary>
    private ApiClient? supportContactClient;
    private Guid? supportContactOwner, supportContactId;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int supportNavigationGeneration;
    /// <summary>
    /// Constructor-assigned button.
    /// </summary>
    private readonly Button supportDiagnosticsButton;
    /// <summary>
    /// Starts at 0.
    /// </summary>
    private int environmentCheckGeneration;
    /// <summary>
    /// Not readonly, so the whole set can be replaced.
    /// </summary>
    private HashSet<Guid> allowedTestAccounts = [];
    /// <summary>
    /// Constructor-assigned timer.
    /// </summary>
    private readonly DispatcherTimer typingTimer;
    /// <summary>
    /// Starts null.
    /// </summary>
    private TypingView? directTyping;
    /// <summary>
    /// Typing views keyed by RoomChat instance.
    /// </summary>
    private readonly Dictionary<RoomChat, TypingView> roomTyping = [];
    /// <summary>
    /// Constructor-assigned text.
    /// </summary>
    private readonly TextBlock directTypingLabel;
    /// <summary>
    /// Starts false.
    /// </summary>
    private bool installingRequiredUpdate;
    /// <summary>
    /// Constructor-assigned usage report controls and timer.
    /// </summary>
    private readonly TabItem usageTab;
    private readonly ComboBox usagePeriod;
    private readonly StackPanel usageReportBody;
    private readonly TextBlock usageStatus;
    private readonly ProgressBar usageLoading;
    /// <summary>
    /// Starts null.
    /// </summary>
    private CancellationTokenSource? usageReportCancellation;
    /// <summary>
    /// The generation starts at 0 and the loaded flag starts false.
    /// </summary>
    private int usageReportGeneration;
    private bool usageReportLoaded;
    private readonly DispatcherTimer usageTimer;
    /// <summary>
    /// A list of pending UsageEvent items that keeps insertion order.
    /// </summary>
    private readonly List<UsageEvent> usagePending = [];
    /// <summary>
    /// A set of Guids. Duplicates are ignored.
    /// </summary>
    private readonly HashSet<Guid> usageSealed = [];
    /// <summary>
    /// usageOwner is nullable, while usageSession is a plain Guid that can never be null.
    /// </summary>
    private Guid? usageOwner;
    private Guid usageSession;
    /// <summary>
    /// Three long values, all starting at 0.
    /// </summary>
    private long usageLastInput, usageLastTick, usageLastFlush;
    /// <summary>
    /// A nullable triple of strings named tab, subtab and dialog. Null means none has been
    /// recorded.
    /// </summary>
    private (string tab, string subtab, string dialog)? usageLastSurface;
    /// <summary>
    /// The flag starts false and the source starts null.
    /// </summary>
    private bool usageSending;
    private CancellationTokenSource? usageLifetime;
    /// <summary>
    /// A bool choice per Guid.
    /// </summary>
    private readonly Dictionary<Guid, bool> ownBlockChoices = [];
    /// <summary>
    /// Created at construction.
    /// </summary>
    private readonly StackPanel blockedPeopleList = new();
    /// <summary>
    /// Wrapping gray status text.
    /// </summary>
    private readonly TextBlock blockedPeopleStatus = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Starts Collapsed with its caption set.
    /// </summary>
    private readonly Button blockedPeopleMore = new() { Content = "Load more blocked people", Visibility = Visibility.Collapsed };
    /// <summary>
    /// Created at construction.
    /// </summary>
    private readonly StackPanel userDevicesList = new();
    /// <summary>
    /// Wrapping gray status text.
    /// </summary>
    private readonly TextBlock userDevicesStatus = new() { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Two Buttons, each created with its own caption.
    /// </summary>
    private readonly Button userDevicesRefresh = new() { Content = "Refresh devices" }, userDevicesOthers = new() { Content = "Block connected devices" };
    /// <summary>
    /// Windows tracked by reference.
    /// </summary>
    private readonly HashSet<Window> blockChoiceWindows = [];
    /// <summary>
    /// Three ints starting at 0.
    /// </summary>
    private int blockedPeopleGeneration, blockedPeopleNext, userDevicesGeneration;
    /// <summary>
    /// Three flags starting false.
    /// </summary>
    private bool blockedPeopleLoading, blockedPeopleInitialized, userDevicesLoading;
    /// <summary>
    /// The source, task and owner store start null.
    /// </summary>
    private CancellationTokenSource? vaultRecoveryCancellation;
    private Task? vaultRecoveryRegistration;
    private LocalStore? vaultRecoveryOwner;
    /// <summary>
    /// Created at construction.
    /// </summary>
    private readonly StackPanel vaultRecoveryAuditRows = new();
    /// <summary>
    /// Starts Collapsed with its caption set.
    /// </summary>
    private readonly Button vaultRecoveryAuditMore = new() { Content = "Load older vault events", Visibility = Visibility.Collapsed };
    /// <summary>
    /// The cursor starts at 0 and the flag starts false.
    /// </summary>
    private long vaultRecoveryAuditBefore;
    private bool vaultRecoveryAuditLoading;
    /// <summary>
    /// A four-part tuple key. An entry matches only when the store, message, revision and sequence
    /// are all equal.
    /// </summary>
    private readonly HashSet<(LocalStore store, Guid message, int revision, long sequence)> verifiedLinkHistory = [];
    /// <summary>
    /// Delegates with the same target and method count as one entry.
    /// </summary>
    private readonly HashSet<Action> closeLinkViews = [];
    /// <summary>
    /// The session objects start null until assigned.
    /// </summary>
    private ApiClient? api;
    private Account? account;
    private LocalStore? local;
    private HostConnection? connection;
    /// <summary>
    /// Starts null.
    /// </summary>
    private PokemonCard? chosenMessenger;
    /// <summary>
    /// The flag starts false and the generation starts at 0.
    /// </summary>
    private bool refreshingPokemon;
    private int messengerPreviewGeneration;
    /// <summary>
    /// Starts null.
    /// </summary>
    private Guid? pollScheduleOwner;
    /// <summary>
    /// Each poll time starts at DateTime.MinValue, earlier than any real clock reading, so each one
    /// compares as already due.
    /// </summary>
    private DateTime nextPreferencesPoll, nextFriendsPoll, nextAncillaryPoll, nextLegacyPoll;
    /// <summary>
    /// Three flags, all starting false.
    /// </summary>
    private bool forcePoll, ancillaryRefreshing, legacyRefreshing;

}
