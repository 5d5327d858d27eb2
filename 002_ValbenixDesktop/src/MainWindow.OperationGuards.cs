/*
 * Answers one question for many kinds of background work in the main window: whether the result of
 * a task that just finished still belongs to the window's current state. Each operation class
 * below records the account, API client, local store, cancellation source, generation counter or
 * selection in place when the task began. The matching IsCurrent… method compares those captured
 * values with the window's fields now. If the user signed out, switched accounts, replaced the
 * client or store, moved the selection or started a newer request, the method returns false. The
 * same partial class also holds static lookup tables, small WPF helpers, a few event handlers and
 * the private view-state types used by other parts of MainWindow.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Packaging;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Valbenix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each reaction has a kind key, the emoji to show and a readable name. The "love" emoji is
    /// followed by U+FE0F, which asks for emoji rather than text presentation.
    /// </summary>
    private static readonly (string Kind, string Emoji, string Name)[] MessageReactionChoices =
    {
        ("agree", "👍", "Agree"),
        ("happy", "🙂", "Happy"),
        ("love", "❤\uFE0F", "Love"),
        ("disagree", "↔", "Disagree"),
        ("funny", "😂", "Funny"),
        ("sad", "😢", "Sad"),
        ("support", "🤗", "Support"),
    };
    /// <summary>
    /// Static, so the limit is shared by every MainWindow instance: at most three holders at once,
    /// and the fourth waits until one releases.
    /// </summary>
    private static readonly SemaphoreSlim personalReactionFetchGate = new(3, 3);
    private static readonly bool PreferSupportConversation = true;
    /// <summary>
    /// Maps a visible tab or section caption to a usage key. Several captions share a key, for
    /// example "Posts" and "Nearby Chats" both give "posts", and "Profile &amp; Identity",
    /// "Identity" and "Profile" all give "profile". Lookups use an ordinal comparer, so case and
    /// accents must match exactly: "messages" does not find "Messages".
    /// </summary>
    private static readonly Dictionary<string, string> UsageLabels = new(StringComparer.Ordinal)
    {
        ["Messages"] = "messages", ["Add Friends"] = "add-friends", ["Invite A Friend"] = "invite-friend",
        ["Browse Interests"] = "browse-interests", ["Posts"] = "posts", ["Nearby Chats"] = "posts",
        ["Notifications"] = "notifications", ["Setup"] = "setup", ["My Reports"] = "my-reports",
        ["Upcoming Features"] = "upcoming-features", ["Feature Requests"] = "feature-requests",
        ["Public Moderation"] = "public-moderation", ["Moderation"] = "moderation",
        ["Support Requests"] = "support-requests", ["Add Pokémon"] = "add-pokemon",
        ["Contributions"] = "contribution-activity", ["Usage"] = "usage", ["Nearby"] = "nearby",
        ["Friends"] = "friends", ["Family"] = "family", ["Profile & Identity"] = "profile",
        ["Identity"] = "profile", ["Interests"] = "interests", ["Consent Defaults"] = "consents", ["Notifications & Sound"] = "notifications-sound",
        ["Appearance"] = "appearance", ["Online Status"] = "presence", ["Distance Units"] = "distance-units",
        ["Account & Password"] = "account", ["Windows Startup"] = "windows-startup", ["About & Privacy"] = "about",
        ["Users"] = "users", ["Audit"] = "audit", ["Access Attempts"] = "access-attempts",
        ["App Installations"] = "app-installations", ["Reports"] = "reports",
        ["Profile"] = "profile", ["Consent"] = "consents", ["Presence"] = "presence", ["Account"] = "account",
    };

    /// <summary>
    /// True only when the same local store object is still in use and the signed-in user has the
    /// same id as the account that started the validation. If the window is signed out, owner has
    /// no value and the check fails.
    /// </summary>
    private bool IsCurrentValidation(OfferValidationOperation operation)
    {
        System.Guid? owner = account?.UserId;
        System.Guid? expectedOwner = operation.owner.UserId;
        return ReferenceEquals(local, operation.store)
               && owner.HasValue
               && expectedOwner.HasValue
               && owner.GetValueOrDefault().CompareTo(expectedOwner.GetValueOrDefault()) == 0;
    }

    /// <summary>
    /// Four checks must all hold. The request's cancellation source must still be the one in
    /// conversationPronounsRequest, so a newer request wins. The same client must be in use and the
    /// same viewer signed in. The friend selected in FriendsList must still be the one asked about.
    /// A null account or no selected friend gives null, which never equals a Guid.
    /// </summary>
    private bool IsCurrentConversationPronouns(ConversationPronounsOperation operation)
    {
        return ReferenceEquals(conversationPronounsRequest, operation.cancellation)
               && ReferenceEquals(api, operation.client)
               && account?.UserId == operation.viewer
               && (FriendsList.SelectedItem as Friend)?.UserId == operation.friend.UserId;
    }

    /// <summary>
    /// Unlike the validation check, this one ignores the local store and requires only the same
    /// user id and the same ApiClient object.
    /// </summary>
    private bool IsCurrentNudgeToggle(NudgeToggleOperation operation)
    {
        System.Guid? owner = account?.UserId;
        System.Guid? expectedOwner = operation.owner.UserId;
        return owner.HasValue
               && expectedOwner.HasValue
               && owner.GetValueOrDefault().CompareTo(expectedOwner.GetValueOrDefault()) == 0
               && ReferenceEquals(api, operation.client);
    }

    /// <summary>
    /// Depth-first and pre-order: the element itself is tested before its children, and the first
    /// items-host panel found ends the whole search. If nothing in the subtree is an items host,
    /// the result is null.
    /// </summary>
    internal static Panel? FindItemsHost(DependencyObject? parent)
    {
        if (parent is Panel panel && panel.IsItemsHost)
        {
            return panel;
        }
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int index = 0; index < count; index++)
        {
            Panel? host = FindItemsHost(VisualTreeHelper.GetChild(parent, index));
            if (host != null) return host;
        }
        return null;
    }

    /// <summary>
    /// Compares every listed field, so a change to any one of them counts as a different user. The
    /// two interest lists are compared in order with ordinal comparison: ["a","b"] against
    /// ["b","a"] is false, and so is a difference only in case.
    /// </summary>
    internal static bool SameUser(UserProfile prior, UserProfile current)
    {
        return prior.UserId == current.UserId && prior.DisplayName == current.DisplayName
            && prior.Revision == current.Revision && prior.AboutMe == current.AboutMe
            && prior.Headline == current.Headline && prior.Pronouns == current.Pronouns
            && prior.VisibleSections == current.VisibleSections && prior.Relationship == current.Relationship
            && prior.AuthorBanned == current.AuthorBanned && prior.HasPhoto == current.HasPhoto
            && prior.PhotoVisible == current.PhotoVisible && prior.PhotoRevision == current.PhotoRevision
            && prior.Interests.SequenceEqual(current.Interests, StringComparer.Ordinal)
            && prior.SharedInterests.SequenceEqual(current.SharedInterests, StringComparer.Ordinal);
    }

    /// <summary>
    /// The owner is a nullable Guid compared with ==, so an operation started while signed out
    /// (null) still matches while the window stays signed out. Each new save is expected to advance
    /// distanceUnitSaveGeneration, so an older save whose generation is now behind is rejected even
    /// for the same user.
    /// </summary>
    private bool IsCurrentDistanceUnitSave(DistanceUnitSaveOperation operation)
    {
        if (!ReferenceEquals(local, operation.store))
        {
            return false;
        }
        System.Guid? currentOwner = account?.UserId;
        System.Guid? expectedOwner = operation.owner;
        return currentOwner == expectedOwner
               && operation.generation == distanceUnitSaveGeneration;
    }

    /// <summary>
    /// Store and client are compared by reference, and the account with ==. Replacing any of the
    /// three makes the operation stale.
    /// </summary>
    private bool IsCurrentDistanceUnitOperation(DistanceUnitOperation operation)
    {
        return account == operation.owner && ReferenceEquals(local, operation.store) && ReferenceEquals(api, operation.client);
    }

    /// <summary>
    /// The generation is read again for this owner and friend pair. An attachment staged for one
    /// conversation is therefore rejected once the staging generation of that pair has moved on.
    /// </summary>
    private bool IsCurrentMessageAttachment(MessageAttachmentOperation operation)
    {
        if (!ReferenceEquals(local, operation.store))
        {
            return false;
        }
        System.Guid? currentOwner = account?.UserId;
        System.Guid expectedOwner = operation.owner.UserId;
        return currentOwner.HasValue
               && currentOwner.GetValueOrDefault().CompareTo(expectedOwner) == 0
               && AttachmentStagingGeneration(operation.owner.UserId, operation.friend) == operation.generation;
    }

    /// <summary>
    /// Uses the same rule as IsCurrentMessageAttachment: same store, same user id, and an unchanged
    /// staging generation for the owner and friend pair.
    /// </summary>
    private bool IsCurrentUncertainMessageSend(UncertainMessageSendOperation operation)
    {
        if (!ReferenceEquals(local, operation.store))
        {
            return false;
        }
        System.Guid? currentOwner = account?.UserId;
        System.Guid expectedOwner = operation.owner.UserId;
        return currentOwner.HasValue
               && currentOwner.GetValueOrDefault().CompareTo(expectedOwner) == 0
               && AttachmentStagingGeneration(operation.owner.UserId, operation.friend) == operation.generation;
    }

    private static string InteractionReviewLabel(InteractionReviewPerson person)
    {
        return $"{person.DisplayName} (@{person.Username}) · Currently {person.CurrentAgeBand}";
    }

    /// <summary>
    /// Save and load run the same checks but write them differently: here an explicit HasValue
    /// test, in the load check a lifted == that is false when account is null.
    /// </summary>
    private bool IsCurrentContactSettingsSave(ContactSettingsSaveOperation operation)
    {
        System.Guid? currentOwner = account?.UserId;
        System.Guid expectedOwner = operation.owner.UserId;
        return currentOwner.HasValue
            && currentOwner.GetValueOrDefault().CompareTo(expectedOwner) == 0
            && ReferenceEquals(api, operation.client)
            && ReferenceEquals(local, operation.cache);
    }

    private bool IsCurrentContactSettingsLoad(ContactSettingsLoadOperation operation)
    {
        // account?.UserId is null when signed out and never equals the owner's Guid, so a
        // signed-out window rejects the load.
        return account?.UserId == operation.owner.UserId
            && ReferenceEquals(api, operation.client)
            && ReferenceEquals(local, operation.cache);
    }

    /// <summary>
    /// The generation test comes first, so a newer reports request makes older ones stale at once.
    /// The result is also rejected unless the My Reports tab is still selected, so a reply that
    /// arrives after the user leaves the tab is not applied.
    /// </summary>
    private bool IsCurrentMyReports(MyReportsOperation operation)
    {
        System.Guid? currentOwner = account?.UserId;
        System.Guid expectedOwner = operation.owner.UserId;
        return operation.generation == reportGeneration
               && currentOwner.HasValue
               && currentOwner.GetValueOrDefault().CompareTo(expectedOwner) == 0
               && ReferenceEquals(api, operation.client)
               && ReferenceEquals(local, operation.cache)
               && myReportsTab.IsSelected;
    }

    /// <summary>
    /// All of these must be true at once: the request was not cancelled, its cancellation source is
    /// still the latest one, the same client and user are in place, and the selected place, metric
    /// choice and radius still match. If the radius combo has no selection, or its value is not an
    /// int, the pattern fails and so does the check. A null user matches a null current user.
    /// </summary>
    private bool IsCurrentNearbyRooms(NearbyRoomsOperation operation)
    {
        System.Guid? currentOwner = account?.UserId;
        System.Guid? expectedOwner = operation.user;
        return !operation.cancellation.IsCancellationRequested
            && ReferenceEquals(nearbyRoomsCancellation, operation.cancellation)
            && ReferenceEquals(api, operation.client)
            && currentOwner == expectedOwner
            && nearbySelected?.Id == operation.place.Id
            && nearbyMetric == operation.selectedMetric
            && nearbyRadius.SelectedValue is int range
            && range == operation.selectedRange;
    }

    /// <summary>
    /// The user is nullable, so a request made while signed out still matches while the window
    /// stays signed out.
    /// </summary>
    private bool IsCurrentOfficialFeatures(OfficialFeaturesOperation operation)
    {
        return ReferenceEquals(api, operation.client)
            && account?.UserId == operation.user
            && operation.generation == officialFeaturesGeneration;
    }

    /// <summary>
    /// Only owner identity, client and cache are checked. No generation is compared, so two loads
    /// for the same user are both accepted.
    /// </summary>
    private bool IsCurrentPersonalUsageLoad(PersonalUsageLoadOperation operation)
    {
        return account?.UserId == operation.owner.UserId
            && ReferenceEquals(api, operation.client)
            && ReferenceEquals(local, operation.cache);
    }

    /// <summary>
    /// Also requires that the profile view's window is the active window. A result that arrives
    /// while the user is in another window is dropped even when everything else still matches.
    /// </summary>
    private bool IsCurrentPersonalUsageEngagement(PersonalUsageEngagement operation)
    {
        return PersonalCurrent(operation.state) && operation.view.Window.IsActive
               && operation.epoch == operation.state.Epoch
               && !operation.cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Same test as the engagement check, for favorites: state still current, host window active,
    /// epoch unchanged, not cancelled.
    /// </summary>
    private bool IsCurrentPersonalUsageFavorite(PersonalUsageFavorite operation)
    {
        return PersonalCurrent(operation.state) && operation.view.Window.IsActive
               && operation.state.Epoch == operation.epoch
               && !operation.cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Builds a relative URL. Only Source is percent-escaped. bool.ToString() gives "True" or
    /// "False", so it is lowered to match the query form. For example, Source "a b", Revision 4 and
    /// thumbnail true give "api/images/library/a%20b/{Id}?revision=4&amp;thumbnail=true".
    /// </summary>
    internal static string ImageUrl(ImageLibraryItem item, bool thumbnail)
    {
        return $"api/images/library/{Uri.EscapeDataString(item.Source)}/{item.Id}?revision={item.Revision}&thumbnail={thumbnail.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// A null id gives "No offer yet". An id that is not in the catalog, or a card with a null
    /// name, falls back to "Pokémon".
    /// </summary>
    private static string OfferName(Guid? id, OfferCatalogOperation operation)
    {
        if (!id.HasValue)
        {
            return "No offer yet";
        }
        return operation.catalog.FirstOrDefault(card => card.Id == id)?.Name ?? "Pokémon";
    }

    /// <summary>
    /// A report stays current until its id is added to finishedModerationReports.
    /// </summary>
    private bool IsCurrentPublicModerationReport(PublicModerationReport report)
    {
        return !finishedModerationReports.Contains(report.Id);
    }

    /// <summary>
    /// The watch must not be cancelled, its source must still be the view's WatchCancellation, and
    /// the view must still pass CanWatchRoomParticipants.
    /// </summary>
    private bool IsCurrentMultiChatWatch(MultiChatWatchOperation operation)
    {
        return !operation.cancellation.IsCancellationRequested
               && ReferenceEquals(operation.view.WatchCancellation, operation.cancellation)
               && CanWatchRoomParticipants(operation.view);
    }

    /// <summary>
    /// The epoch is checked first, so any change to safetySettingsBadgeEpoch cancels pending
    /// seen-markers before the identity checks run. CanReviewSafetySettings is evaluated again at
    /// the end, so losing the role while the request is in flight also rejects it.
    /// </summary>
    private bool IsCurrentSafetySeen(SafetySeenOperation operation)
    {
        if (operation.epoch != safetySettingsBadgeEpoch)
        {
            return false;
        }
        System.Guid? currentOwner = account?.UserId;
        System.Guid expectedOwner = operation.owner.UserId;
        return currentOwner.HasValue
               && currentOwner.GetValueOrDefault().CompareTo(expectedOwner) == 0
               && ReferenceEquals(api, operation.client)
               && ReferenceEquals(local, operation.cache)
               && CanReviewSafetySettings();
    }

    /// <summary>
    /// Runs only when the visited key names a known tab, that tab is the one selected in AppView,
    /// and it is visible. A null tab makes the visibility test true and the method returns. The
    /// cursor is written under SafetySettingsSeenKey(visitedKey), which can differ from the key
    /// used in safetySettingsKnown.
    /// </summary>
    private void MarkSafetyReportsSeen(SafetySeenOperation operation)
    {
        if (operation.visitedKey is null
            || !safetySettingsTabs.TryGetValue(operation.visitedKey, out var visited)
            || !ReferenceEquals(AppView.SelectedItem, visited.tab)
            || visited.tab?.Visibility != Visibility.Visible)
        {
            return;
        }
        string visitedCursorKey = SafetySettingsSeenKey(operation.visitedKey);
        // A key that is missing counts as 0. For example, known 12 and stored 9 mark 12 and
        // persist it. Known 9 and stored 9 return with no write, so the seen cursor never moves
        // backward.
        long latest = safetySettingsKnown.GetValueOrDefault(operation.visitedKey);
        if (latest <= operation.cache.Data.AdminBadgeSeen.GetValueOrDefault(visitedCursorKey))
        {
            return;
        }
        ActivityCursor.MarkSeen(operation.cache.Data.AdminBadgeSeen, visitedCursorKey, latest);
        PersistBadgeSeen(operation.cache);
    }

    // The usage dashboard is for administrators and moderators.
    private bool CanReviewUsage() => account is { } user && (user.IsAdministrator || user.IsModerator);

    /// <summary>
    /// Same identity rule as IsCurrentValidation, plus the ApiClient must be the same object.
    /// </summary>
    private bool IsCurrentWindowsStartupOperation(WindowsStartupOperation operation)
    {
        System.Guid? owner = account?.UserId;
        System.Guid? expectedOwner = operation.owner.UserId;
        return ReferenceEquals(local, operation.store)
            && owner.HasValue
            && expectedOwner.HasValue
            && owner.GetValueOrDefault().CompareTo(expectedOwner.GetValueOrDefault()) == 0
            && ReferenceEquals(api, operation.client);
    }

    /// <summary>
    /// Reads and saves share sharedProfanityEpoch, so advancing that epoch makes every in-flight
    /// read and save of the filter stale together.
    /// </summary>
    private bool IsCurrentProfanityFilterRead(ProfanityFilterReadOperation operation)
    {
        return ReferenceEquals(api, operation.client)
               && account?.UserId == operation.user.UserId
               && operation.epoch == sharedProfanityEpoch;
    }

    private bool IsCurrentProfanityFilterSave(ProfanityFilterSaveOperation operation)
    {
        return ReferenceEquals(api, operation.client)
               && account?.UserId == operation.user.UserId
               && operation.epoch == sharedProfanityEpoch;
    }

    /// <summary>
    /// Besides the same account, store and client, the store must still be the one recorded in
    /// signInReadinessOwner.
    /// </summary>
    private bool IsCurrentSignIn(SignInOperation operation)
    {
        return account == operation.owner
               && ReferenceEquals(local, operation.store)
               && ReferenceEquals(api, operation.client)
               && ReferenceEquals(signInReadinessOwner, operation.store);
    }

    /// <summary>
    /// The session token is compared too. Signing in again as the same user with a new token makes
    /// an older report stale. Usage review rights are checked again at the end, so a user who is no
    /// longer an administrator or moderator gets nothing applied.
    /// </summary>
    private bool IsCurrentUsageReport(UsageReportOperation operation)
    {
        System.Guid? currentOwner = account?.UserId;
        System.Guid expectedOwner = operation.user.UserId;
        return operation.generation == usageReportGeneration
               && ReferenceEquals(api, operation.client)
               && currentOwner.HasValue
               && currentOwner.GetValueOrDefault().CompareTo(expectedOwner) == 0
               && account?.SessionToken == operation.user.SessionToken
               && CanReviewUsage();
    }

    private void CloseConversationWindow_Closed(object? sender, EventArgs e)
    {
        PrivacyWindow.Set(this);
    }

    /// <summary>
    /// This is async void because it is an event handler, so the timer cannot await it. An
    /// exception that escapes PollSafely would surface on the dispatcher rather than reach the
    /// timer.
    /// </summary>
    private async void SwitchOutTimer_Elapsed(object? sender, EventArgs e)
    {
        await PollSafely();
    }

    private void ConversationWindow_Activated(object? sender, EventArgs e)
    {
        MarkConversationRead();
    }

    private void CloseConversationWindows_Closed(object? sender, EventArgs e)
    {
        CloseDirectChatPopouts();
    }

    /// <summary>
    /// The general, load and save checks for the multi-chat setting are the same: same account,
    /// same store object and same client.
    /// </summary>
    private bool IsCurrentPersonalMultiChatSetting(PersonalMultichatSettingOperation operation)
    {
        return account == operation.owner && ReferenceEquals(local, operation.store)
               && ReferenceEquals(api, operation.client);
    }

    private bool IsCurrentPersonalMultiChatSettingLoad(PersonalMultichatSettingLoadOperation operation)
    {
        return account == operation.owner && ReferenceEquals(local, operation.store)
               && ReferenceEquals(api, operation.client);
    }

    private bool IsCurrentPersonalMultiChatSettingSave(PersonalMultichatSettingSaveOperation operation)
    {
        return account == operation.owner && ReferenceEquals(local, operation.store)
               && ReferenceEquals(api, operation.client);
    }

    /// <summary>
    /// Required members must be set in the object initializer that creates the view. The other
    /// fields start at their defaults: false, zero, default DateTime, and an empty Error string
    /// rather than null.
    /// </summary>
    private sealed class CaptureView
    {
        public required string Path;
        public required StackPanel Panel;
        public required Func<bool> Visible;
        public required Func<Window> Host;
        public required Button Choice;
        public required TextBlock Notice;
        public CaptureConsentState State;
        public DateTime ValidUntil;
        public DateTime NextRead;
        public bool Busy;
        public bool Saving;
        public bool Rendering;
        public bool Disposed;
        public bool Group;
        public long Generation;
        public bool NativeFailure;
        public string Error = "";
    }

    /// <summary>
    /// The constructor captures the account and client the settings belong to. Each instance
    /// creates its own cancellation source, so one state can be cancelled without touching another.
    /// </summary>
    private sealed class ContactSettingsState
    {
        public Account Owner;
        public ApiClient Client;
        public CancellationTokenSource Cancellation = new();
        public bool Loading;
        public bool Loaded;
        public bool Saving;
        public int Revision;
        public ContactSettingsState(Account owner, ApiClient client)
        {
            Owner = owner;
            Client = client;
        }
    }

    /// <summary>
    /// As a record, two rows with equal fields compare equal.
    /// </summary>
    private sealed record ImageCommentRow(
        Guid Id,
        string Name,
        string Text,
        DateTime At,
        Guid? Parent,
        int Revision,
        bool Available);

    /// <summary>
    /// Through is nullable and stays null until set, separate from Count.
    /// </summary>
    private sealed class RoomUnreadBoundary
    {
        public long Count;
        public long? Through;
    }

    private sealed partial class DeletionRequestPanel
    {
        /// <summary>
        /// The back-reference to the window. SignedIn and Admin read its account and api fields
        /// each time they are used, so they always reflect the current sign-in.
        /// </summary>
        private readonly MainWindow owner;
        internal readonly Expander UserSection;
        internal readonly TabItem AdminTab;
        private readonly StackPanel userEditor = new();
        private readonly StackPanel adminEditor = new();
        private readonly PasswordBox password = new();
        private readonly CheckBox confirmation = new() { Content = "I understand this is a request for review." };
        private readonly TextBox requestReason = Input();
        private readonly TextBox reviewReason = Input();
        private readonly TextBlock ownStatus = Text("");
        private readonly TextBlock adminStatus = Text("");
        private readonly TextBlock details = Text("");
        private readonly Button submit;
        private readonly Button saveReview;
        private readonly Button nextPage;
        private readonly Button olderHistory;
        private readonly ListBox requests = new();
        private readonly ListBox history = new();
        /// <summary>
        /// Items put in this combo must expose Label and Value properties: the first is shown, the
        /// second is returned as SelectedValue.
        /// </summary>
        private readonly ComboBox outcome = new() { DisplayMemberPath = "Label", SelectedValuePath = "Value" };
        private readonly Button cancelUser;
        private readonly Button cancelAdmin;
        private AccountDeletionRequest? ownRequest;
        private AccountDeletionRequest? selected;
        private bool busy;
        private bool ownLoaded;
        private bool listLoaded;
        private bool reviewDirty;
        private bool filling;
        private int epoch;
        private long next;
        private long historyNext;
        private CancellationTokenSource? operation;

        /// <summary>
        /// Both the account and the API client must be present. Having only one of them counts as
        /// signed out.
        /// </summary>
        private bool SignedIn => owner.account is not null && owner.api != null;

        /// <summary>
        /// False when no one is signed in.
        /// </summary>
        private bool Admin => owner.account?.IsAdministrator ?? false;

        private static TextBlock Text(string value)
        {
            return new TextBlock
            {
                Text = value,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 6),
            };
        }

        /// <summary>
        /// Multi-line input limited to 4000 characters, with wrapping, and a vertical scrollbar
        /// that appears only when the text overflows the 100-pixel height.
        /// </summary>
        private static TextBox Input()
        {
            var input = new TextBox { MaxLength = 4000, Height = 100 };
            input.AcceptsReturn = true;
            input.TextWrapping = TextWrapping.Wrap;
            input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            input.Margin = new Thickness(0, 4, 0, 10);
            return input;
        }

        /// <summary>
        /// The click handler is an async lambda, so the event returns at the first await and each
        /// click starts click() again.
        /// </summary>
        private static Button Button(string text, Func<Task> click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 4, 8, 4) };
            button.Click += async (_, _) => await click();
            return button;
        }

        /// <summary>
        /// DisplayMemberPath is cleared because WPF does not allow it together with an
        /// ItemTemplate. The horizontal scrollbar is turned off so each row is limited to the
        /// list's width and long labels wrap instead of scrolling.
        /// </summary>
        private static void WrapRows(ListBox list)
        {
            list.DisplayMemberPath = "";
            list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            var row = new FrameworkElementFactory(typeof(TextBlock));
            row.SetBinding(TextBlock.TextProperty, new Binding("Label"));
            row.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            list.ItemTemplate = new DataTemplate { VisualTree = row };
        }

        /// <summary>
        /// The label text is also set as the input's automation name, so screen readers announce
        /// the input with the same caption shown above it.
        /// </summary>
        private static void Field(Panel panel, string label, UIElement input)
        {
            panel.Children.Add(Text(label));
            AutomationProperties.SetName(input, label);
            panel.Children.Add(input);
        }
    }

    // What an operation captured when it began; the IsCurrent… checks above compare it with the window's state now.
    private sealed class OfferValidationOperation
    {
        public Account owner;
        public LocalStore store;
    }
    private sealed class ConversationPronounsOperation
    {
        public CancellationTokenSource cancellation;
        public ApiClient client;
        public Guid viewer;
        public Friend friend;
    }
    private sealed class NudgeToggleOperation
    {
        public Account owner;
        public ApiClient client;
    }
    /// <summary>
    /// The owner is a nullable Guid rather than an Account, so a save made while signed out can be
    /// recorded with a null owner.
    /// </summary>
    private sealed class DistanceUnitSaveOperation
    {
        public LocalStore store;
        public Guid? owner;
        public int generation;
    }
    private sealed class DistanceUnitOperation
    {
        public Account owner;
        public LocalStore store;
        public ApiClient client;
    }
    private sealed class MessageAttachmentOperation
    {
        public LocalStore store;
        public Account owner;
        public Guid friend;
        public long generation;
    }
    private sealed class UncertainMessageSendOperation
    {
        public LocalStore store;
        public Account owner;
        public Guid friend;
        public long generation;
    }
    private sealed class ContactSettingsSaveOperation
    {
        public Account owner;
        public ApiClient client;
        public LocalStore cache;
    }
    private sealed class ContactSettingsLoadOperation
    {
        public Account owner;
        public ApiClient client;
        public LocalStore cache;
    }
    private sealed class MyReportsOperation
    {
        public int generation;
        public Account owner;
        public ApiClient client;
        public LocalStore cache;
    }
    /// <summary>
    /// The selected metric and range are taken from the controls when the request starts. The
    /// currency check compares them with nearbyMetric and the radius combo's current value.
    /// </summary>
    private sealed class NearbyRoomsOperation
    {
        public CancellationTokenSource cancellation;
        public ApiClient client;
        public Guid? user;
        public ChatPlace place;
        public bool selectedMetric;
        public int selectedRange;
    }
    private sealed class OfficialFeaturesOperation
    {
        public ApiClient client;
        public Guid? user;
        public int generation;
    }
    private sealed class PersonalUsageLoadOperation
    {
        public Account owner;
        public ApiClient client;
        public LocalStore cache;
    }
    /// <summary>
    /// The epoch is compared with state.Epoch when the result arrives. Any change to the view's
    /// epoch in between makes the engagement stale.
    /// </summary>
    private sealed class PersonalUsageEngagement
    {
        public PersonalPostView state;
        public ProfileView view;
        public int epoch;
        public CancellationTokenSource cancellation;
    }
    private sealed class PersonalUsageFavorite
    {
        public PersonalPostView state;
        public ProfileView view;
        public int epoch;
        public CancellationTokenSource cancellation;
    }
    private sealed class OfferCatalogOperation
    {
        public List<PokemonCard> catalog;
    }
    private sealed class MultiChatWatchOperation
    {
        public CancellationTokenSource cancellation;
        public RoomPresenceView view;
    }
    /// <summary>
    /// visitedKey can be null. In that case MarkSafetyReportsSeen returns without marking anything.
    /// </summary>
    private sealed class SafetySeenOperation
    {
        public int epoch;
        public Account owner;
        public ApiClient client;
        public LocalStore cache;
        public string? visitedKey;
    }
    private sealed class WindowsStartupOperation
    {
        public LocalStore store;
        public Account owner;
        public ApiClient client;
    }
    private sealed class ProfanityFilterReadOperation
    {
        public ApiClient client;
        public Account user;
        public int epoch;
    }
    private sealed class ProfanityFilterSaveOperation
    {
        public ApiClient client;
        public Account user;
        public int epoch;
    }
    private sealed class SignInOperation
    {
        public Account owner;
        public LocalStore store;
        public ApiClient client;
    }
    /// <summary>
    /// The whole Account is kept here, not just the id, so its session token can be compared later.
    /// </summary>
    private sealed class UsageReportOperation
    {
        public int generation;
        public ApiClient client;
        public Account user;
    }
    private sealed class PersonalMultichatSettingOperation
    {
        public Account owner;
        public LocalStore store;
        public ApiClient client;
    }
    private sealed class PersonalMultichatSettingLoadOperation
    {
        public Account owner;
        public LocalStore store;
        public ApiClient client;
    }
    private sealed class PersonalMultichatSettingSaveOperation
    {
        public Account owner;
        public LocalStore store;
        public ApiClient client;
    }
}
