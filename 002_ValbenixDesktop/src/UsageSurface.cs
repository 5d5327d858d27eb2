/*
 * Tracks which screen of the app is in use by giving each window a string key and letting code
 * push temporary keys onto a window while a dialog or overlay is open. Attach sets a window's base
 * key once, and Scope adds a ScopeState to a per-window list that is removed again on Dispose.
 * CurrentKey reads the newest open scope first and falls back to the base key. Every change raises
 * the argument-less Changed event, so listeners must query CurrentKey or HasNativeScope
 * themselves.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

namespace Valbenix.Desktop;

internal static class UsageSurface
{
    /// <summary>
    /// Holds a window's base key; Set overwrites it at any time, while Attach leaves an existing
    /// value alone.
    /// </summary>
    internal static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached("Key", typeof(string), typeof(UsageSurface));
    /// <summary>
    /// ConditionalWeakTable holds windows weakly, so a window's scope list does not keep that
    /// window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, List<ScopeState>> Scopes = new();
    internal static event Action? Changed;

    internal static void Attach(Window window, string caller)
    {
        // An already keyed window returns here, which keeps a key given by Set and avoids
        // subscribing the Activated and Closed handlers twice.
        if (window.GetValue(KeyProperty) is string) return;
        // The window's type decides first and the caller name only second: caller "OpenProfile"
        // gives "profile" for a plain Window but "trade" for a TradeWindow, and an unknown caller
        // gives "other-dialog".
        var key = window switch
        {
            CatchWindow => "catch",
            TradeWindow => "trade",
            PokeWindow => "pokemon-preview",
            _ => caller switch
            {
                "OpenUserProfile" or "OpenProfile" or "OpenMyProfile" => "profile",
                "OpenMutualInterests" or "OpenFriendDetails" or "ShowFriendDetails" => "friend-interests",
                "ReviewMutualConsent" or "ShowMutualConsent" or "OpenContentAgreement" => "mutual-consent",
                "ContentDialog" or "OpenContentPreferences" => "consent-editor",
                "OpenContributions" or "ShowContributions" or "ShowContribution" or "SupportValbenix_Click" => "support",
                "OpenSupportForm" or "OpenSupport" or "ContactSupport_Click" => "contact-support",
                "ShowPictureLibrary" or "OpenPictureLibrary" => "image-library",
                "ChoosePostAudience" or "OpenPostAudience" => "post-audience",
                "OpenAudienceGroups" or "ManagePostAudienceGroups" => "audience-groups",
                "OpenNewPost" or "ComposePersonalPost" => "post",
                "OpenPersonalPostThread" or "OpenPostThread" => "post-thread",
                "ShowGroupComposer" or "ShowNearbyComposer" or "ShowRoomComposer" or "CreateNearbyRoom" => "create-chat",
                "ShowAgreement" or "ShowPrivacyConsent" => "privacy-terms",
                "RunPrivateAgeSetup" => "age-setup",
                "ShowTeenSafetyOnboarding" or "ShowTeenSafety" => "teen-safety",
                "About_Click" or "ShowCommunityConsent" or "OpenAboutCommunity_Click" or "ShowAbout" => "community-agreement",
                "ShowRoomMembers" or "ShowGroupAccess" => "group-members",
                "ShowRoomInvitations" => "group-invitations",
                "ShowOpenGroups" => "discover-groups",
                "PresentRoomChat" => "chat",
                "ReportMessage_Click" or "ReportPersonalPost" or "OpenFeatureCommentReport" => "report",
                "ShowReportedRoomImage" => "image-viewer",
                "OpenOfficialFeatureEditor" => "feature-editor",
                "OpenOfficialFeatureComments" => "feature-comments",
                "OpenRoomConsent" => "mutual-consent",
                "EditInterests" => "interests-editor",
                "ChangeConversationPokemon_Click" => "pokemon-picker",
                "ShowDiscoveryDetailsWindow" => "interest-details",
                "ShowTopicRooms" => "public-chats",
                "EditText" => "message-edit",
                _ => "other-dialog"
            }
        };
        window.SetValue(KeyProperty, key);
        // Activation and closing can change which key is current, so both raise Changed.
        window.Activated += (_, _) => Changed?.Invoke();
        window.Closed += (_, _) => Changed?.Invoke();
    }

    internal static void Set(Window window, string key) => window.SetValue(KeyProperty, key);

    /// <summary>
    /// Scopes stack per window: on a window keyed "chat", Scope(window, "report") makes CurrentKey
    /// return "report" until the returned object is disposed, then "chat" again.
    /// </summary>
    internal static IDisposable Scope(Window window, string key, bool native = false)
    {
        var state = new ScopeState(window, key, native);
        Scopes.GetOrCreateValue(window).Add(state);
        Changed?.Invoke();
        return state;
    }

    /// <summary>
    /// The last added scope wins, even if earlier scopes on the same window are still open.
    /// </summary>
    internal static string? CurrentKey(Window window) =>
        Scopes.TryGetValue(window, out var scopes) && scopes.Count > 0 ? scopes[^1].Key : window.GetValue(KeyProperty) as string;

    /// <summary>
    /// True if any open scope is native, not only the newest one.
    /// </summary>
    internal static bool HasNativeScope(Window window) =>
        Scopes.TryGetValue(window, out var scopes) && scopes.Any(s => s.Native);

    // In-app menus and flyouts live as overlays inside a window rather
    // than as windows of their own. This gives any overlay its own
    // scope: loaded means being used, unloading ends the scope.
    internal static void TrackOverlay(FrameworkElement overlay, string key)
    {
        // Shared by both handlers; Begin does nothing while it is set, so Loaded can't open a
        // second scope.
        IDisposable? scope = null;
        void Begin(object sender, RoutedEventArgs e)
        {
            if (scope is not null) return;
            var window = Window.GetWindow(overlay);
            // An overlay not yet in a window gets no scope now; a later Loaded tries again.
            if (window is not null) scope = Scope(window, key);
        }
        overlay.Loaded += Begin;
        overlay.Unloaded += (_, _) => { scope?.Dispose(); scope = null; };
        // An overlay that is already loaded will not raise Loaded for this load, so the scope
        // starts at once.
        if (overlay.IsLoaded) Begin(overlay, new RoutedEventArgs());
    }

    // Native means the foreground window belongs to this process.
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    internal static bool NativeForegroundIsThisProcess()
    {
        var foreground = GetForegroundWindow();
        // With no foreground window the handle is zero and the answer is false.
        if (foreground == IntPtr.Zero) return false;
        GetWindowThreadProcessId(foreground, out var owner);
        // The owner id comes back as uint and is cast to compare with Environment.ProcessId.
        return (int)owner == Environment.ProcessId;
    }

    private sealed class ScopeState : IDisposable
    {
        private readonly Window window;
        internal readonly string Key;
        internal readonly bool Native;
        private bool disposed;

        public ScopeState(Window window, string key, bool native)
        {
            this.window = window;
            Key = key;
            Native = native;
        }

        public void Dispose()
        {
            // Makes Dispose idempotent, so a repeated call does not raise Changed again.
            if (disposed) return;
            disposed = true;
            // Removal matches this exact instance, so other scopes with the same key stay open;
            // Changed is raised even when the window has no list.
            if (Scopes.TryGetValue(window, out var scopes)) scopes.Remove(this);
            Changed?.Invoke();
        }
    }
}
