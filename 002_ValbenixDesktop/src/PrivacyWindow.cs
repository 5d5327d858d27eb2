/*
 * Keeps WPF windows and their popup frames in or out of screen capture by calling
 * SetWindowDisplayAffinity on each native handle. Per-window State lives in a weak-keyed table and
 * holds several things: the conversation policy, a moderator bypass, an optional policy owner and
 * the last affinity applied. Protect hooks lifecycle events so Apply reruns when the handle
 * appears or the window activates. After InitializePopupProtection registers class handlers,
 * opened popups take on their owner window's policy, and a failed popup apply is flagged on that
 * owner. The policy setters re-apply to the affected windows and then refresh every open popup.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public static class PrivacyWindow
{
    /// <summary>
    /// Per-window policy plus a cache of the last apply; Handle, AppliedAffinity and LastSuccess
    /// let Apply skip repeats, and ApplyPopup writes PopupFailure for the owner.
    /// </summary>
    private sealed class State
    {
        public bool Attached;
        public bool Allowed;
        public bool Bypass;
        /// <summary>
        /// Held weakly so a policy owner recorded by AssociateOwner does not keep that window
        /// alive; it is consulted only when Window.Owner is null.
        /// </summary>
        public WeakReference<Window>? PolicyOwner;
        public Action<bool>? Result;
        public nint Handle;
        public uint? AppliedAffinity;
        public bool LastSuccess;
        public bool PopupFailure;
    }
    /// <summary>
    /// Entries disappear with their window or element, so nothing has to be removed or unsubscribed
    /// by hand.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, State> States = new();
    /// <summary>
    /// A marker only: its presence means the element's open event is already subscribed, so a
    /// repeated Loaded does not add a second handler.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, PopupHook> PopupHooks = new();
    private static readonly ConditionalWeakTable<FrameworkElement, PopupState> PopupStates = new();
    /// <summary>
    /// Guards one-time registration of class handlers for the whole process.
    /// </summary>
    private static bool popupProtectionInitialized;

    private sealed class PopupHook
    {
    }

    /// <summary>
    /// Keyed by the popup's content element; Generation lets a deferred retry notice that a newer
    /// open has replaced it.
    /// </summary>
    private sealed class PopupState
    {
        public required Func<bool> IsOpen;
        public required Action Close;
        public WeakReference<Window>? Owner;
        public int Generation;
        public nint Handle;
        public uint? AppliedAffinity;
        public bool LastSuccess;
        public Visibility? HeldVisibility;
    }

    /// <summary>
    /// Handlers are attached at most once per window, while a non-null callback replaces any
    /// earlier one. If the HWND already exists, it applies now, because SourceInitialized will not
    /// fire again.
    /// </summary>
    public static void Protect(Window window, Action<bool>? result = null)
    {
        State s = States.GetOrCreateValue(window);
        if (result is not null) s.Result = result;
        if (!s.Attached)
        {
            s.Attached = true;
            window.SourceInitialized += (_, _) => Apply(window);
            window.Activated += (_, _) => Apply(window);
        }
        if (new WindowInteropHelper(window).Handle != nint.Zero)
            Apply(window);
    }

    /// <summary>
    /// A null owner or a self-link is ignored, so ownership walks never start from a window
    /// pointing at itself; Protect still runs either way.
    /// </summary>
    public static void AssociateOwner(Window window, Window owner)
    {
        if (owner is not null && !ReferenceEquals(owner, window))
            States.GetOrCreateValue(window).PolicyOwner = new(owner);
        Protect(window);
    }

    /// <summary>
    /// Returns whether the affinity call succeeded; it also returns false while the window has no
    /// HWND.
    /// </summary>
    public static bool Set(Window window)
    {
        Protect(window);
        return Apply(window);
    }

    /// <summary>
    /// Open popups are refreshed too, because their policy is read from the owning window's Allowed
    /// flag.
    /// </summary>
    public static void SetConversationAllowed(Window window, bool allowed)
    {
        States.GetOrCreateValue(window).Allowed = allowed;
        Protect(window);
        Apply(window);
        RefreshPopupPolicies();
    }

    /// <summary>
    /// Bypass is inherited through owner chains by HasBypass, so every window owned directly or
    /// indirectly is re-applied. The window itself is included, since IsOwnedBy starts at the
    /// candidate.
    /// </summary>
    public static void SetModeratorBypass(Window window, bool allowed)
    {
        var state = States.GetOrCreateValue(window);
        state.Bypass = allowed;
        Protect(window);
        if (Application.Current is { } app)
        {
            foreach (Window candidate in app.Windows)
                if (IsOwnedBy(candidate, window))
                    Apply(candidate);
        }
        RefreshPopupPolicies();
    }

    /// <summary>
    /// The real WPF Owner wins over the recorded policy owner; a collected policy owner yields
    /// null.
    /// </summary>
    private static Window? PolicyOwner(Window window)
    {
        if (window.Owner is { } owner)
            return owner;
        return States.TryGetValue(window, out State? state)
            && state.PolicyOwner?.TryGetTarget(out Window? policyOwner) == true
            ? policyOwner
            : null;
    }

    /// <summary>
    /// The seen set stops an owner cycle, such as A to B to A, from looping forever.
    /// </summary>
    private static bool IsOwnedBy(Window candidate, Window owner)
    {
        var seen = new HashSet<Window>();
        for (Window? current = candidate; current is not null && seen.Add(current);
             current = PolicyOwner(current))
            if (ReferenceEquals(current, owner)) return true;
        return false;
    }

    /// <summary>
    /// Bypass holds if the window or any ancestor has a Valbenix.IsPrivateTest resource equal to
    /// true, or has its Bypass flag set.
    /// </summary>
    private static bool HasBypass(Window window)
    {
        var seen = new HashSet<Window>();
        for (Window? current = window; current is not null && seen.Add(current);
             current = PolicyOwner(current))
        {
            if (current.TryFindResource("Valbenix.IsPrivateTest") is true)
                return true;
            if (States.TryGetValue(current, out State? state) && state.Bypass)
                return true;
        }
        return false;
    }

    // True only after a real, failed OS protection attempt of the window or
    // one of its popups; false while the window has no HWND yet.
    public static bool ProtectionUnavailable(Window window)
    {
        if (new WindowInteropHelper(window).Handle == nint.Zero || HasBypass(window))
            return false;
        // Allowed windows request no protection, so they never report it as unavailable.
        return States.TryGetValue(window, out State? state)
            && !state.Allowed
            && (!state.LastSuccess || state.PopupFailure);
    }

    private static bool Apply(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;
        // Returns without touching state, so a later SourceInitialized or Activated retries.
        if (handle == nint.Zero)
            return false;
        State state = States.GetOrCreateValue(window);
        // Bypass or an allowed conversation clears the affinity to 0; otherwise the protective
        // affinity is requested.
        uint wanted = HasBypass(window) || state.Allowed ? 0u : 0x00000011u;
        // A lifecycle event can repeat with the same window and policy.
        if (state.Handle == handle && state.AppliedAffinity == wanted
            && state.LastSuccess)
            return true;
        // The outcome is stored even on failure, so the cached skip above will not match and the
        // next event retries.
        bool ok = SetWindowDisplayAffinity(handle, wanted);
        state.Handle = handle;
        state.AppliedAffinity = wanted;
        state.LastSuccess = ok;
        // The callback sees only real attempts, never the cached shortcut.
        state.Result?.Invoke(ok);
        return ok;
    }

    // Popup frames are independent, so mirror the owning conversation's
    // policy and fail closed if a popup frame cannot be protected.
    public static void InitializePopupProtection()
    {
        // Registering twice would run every class handler twice per event.
        if (popupProtectionInitialized) return;
        popupProtectionInitialized = true;

        // The trailing true means these handlers run even if other code has marked the event
        // handled.
        EventManager.RegisterClassHandler(
            typeof(ToolTip),
            ToolTip.OpenedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is ToolTip tip)
                    TrackPopup(tip, tip.PlacementTarget, () => tip.IsOpen, () => tip.IsOpen = false);
            }),
            true);
        EventManager.RegisterClassHandler(
            typeof(ContextMenu),
            ContextMenu.OpenedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is ContextMenu menu)
                    TrackPopup(menu, menu.PlacementTarget, () => menu.IsOpen, () => menu.IsOpen = false);
            }),
            true);
        EventManager.RegisterClassHandler(
            typeof(MenuItem),
            MenuItem.SubmenuOpenedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Only an item whose submenu is open is tracked; ApplyTemplate makes sure
                // PART_Popup exists before it is looked up.
                if (sender is MenuItem item && item.IsSubmenuOpen)
                {
                    item.ApplyTemplate();
                    if (item.Template?.FindName("PART_Popup", item) is Popup popup)
                        TrackNativePopup(popup, item);
                }
            }),
            true);
        EventManager.RegisterClassHandler(
            typeof(ComboBox),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Loaded can fire again when the combo box re-enters the tree; the marker keeps
                // DropDownOpened subscribed once.
                if (sender is not ComboBox combo || PopupHooks.TryGetValue(combo, out PopupHook? _)) return;
                PopupHooks.Add(combo, new());
                combo.DropDownOpened += (_, _) =>
                {
                    combo.ApplyTemplate();
                    if (combo.Template?.FindName("PART_Popup", combo) is Popup popup)
                        TrackNativePopup(popup, combo);
                };
            }),
            true);
        EventManager.RegisterClassHandler(
            typeof(DatePicker),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Same once-only hook as for ComboBox, applied to the calendar drop-down.
                if (sender is not DatePicker date || PopupHooks.TryGetValue(date, out PopupHook? _)) return;
                PopupHooks.Add(date, new());
                date.CalendarOpened += (_, _) =>
                {
                    date.ApplyTemplate();
                    if (date.Template?.FindName("PART_Popup", date) is Popup popup)
                        TrackNativePopup(popup, date);
                };
            }),
            true);
        EventManager.RegisterClassHandler(
            typeof(Popup),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is not Popup popup || PopupHooks.TryGetValue(popup, out PopupHook? _)) return;
                PopupHooks.Add(popup, new());
                // Falls back to TemplatedParent when there is no placement target, so the owner
                // search can climb from the template's host.
                popup.Opened += (_, _) => TrackNativePopup(
                    popup,
                    popup.PlacementTarget ?? popup.TemplatedParent);
                // Covers a popup that was already open when it loaded, which Opened would not
                // report.
                if (popup.IsOpen)
                    TrackNativePopup(popup, popup.PlacementTarget ?? popup.TemplatedParent);
            }),
            true);
    }

    private static void TrackNativePopup(Popup popup, DependencyObject? placement)
    {
        // Popups whose child is not a FrameworkElement are not tracked.
        if (popup.Child is FrameworkElement child)
            TrackPopup(child, placement, () => popup.IsOpen, () => popup.IsOpen = false);
    }

    private static void TrackPopup(
        FrameworkElement child,
        DependencyObject? placement,
        Func<bool> open,
        Action close)
    {
        // The owner is resolved on every open, because the same content can be shown from
        // different places.
        Window? owner = FindPopupOwner(placement, new());
        if (!PopupStates.TryGetValue(child, out PopupState? state))
        {
            state = new() { IsOpen = open, Close = close };
            PopupStates.Add(child, state);
        }
        state.Owner = owner is null ? null : new(owner);
        state.IsOpen = open;
        state.Close = close;
        // Bumped on each open; the queued retry captured this value and exits if a later open has
        // happened since.
        int generation = ++state.Generation;
        // This PopupRoot belongs to this tooltip/context menu/popup/submenu;
        // never reuse an HWND.
        state.Handle = nint.Zero;
        state.AppliedAffinity = null;
        state.LastSuccess = false;
        // If no HWND exists yet, one retry is queued at Loaded priority. That retry is final: it
        // closes a still-unprotectable popup, or only restores visibility if the popup has closed
        // meanwhile.
        if (!ApplyPopup(child, state))
            child.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (state.Generation != generation)
                    return;
                if (state.IsOpen())
                    ApplyPopup(child, state, final: true);
                else
                    RestorePopupVisibility(child, state);
            });
    }

    /// <summary>
    /// Tries, in order, the value itself, Window.GetWindow, the placement target, the templated
    /// parent, the logical parent and the visual parent. The seen set makes mutual links end, and
    /// null comes back when no path reaches a window.
    /// </summary>
    private static Window? FindPopupOwner(DependencyObject? value, HashSet<DependencyObject> seen)
    {
        if (value is null || !seen.Add(value)) return null;
        if (value is Window window) return window;
        if (Window.GetWindow(value) is { } owner) return owner;
        DependencyObject? placement = value switch
        {
            ToolTip tip => tip.PlacementTarget,
            ContextMenu menu => menu.PlacementTarget,
            Popup popup => popup.PlacementTarget,
            _ => null,
        };
        if (FindPopupOwner(placement, seen) is { } target) return target;
        if (value is FrameworkElement element
            && FindPopupOwner(element.TemplatedParent, seen) is { } templatedOwner)
            return templatedOwner;
        if (FindPopupOwner(LogicalTreeHelper.GetParent(value), seen) is { } logicalOwner)
            return logicalOwner;
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D, hence the type test.
        return value is Visual or Visual3D
            ? FindPopupOwner(VisualTreeHelper.GetParent(value), seen)
            : null;
    }

    private static bool PopupAllowed(PopupState state, out Window? owner)
    {
        owner = null;
        state.Owner?.TryGetTarget(out owner);
        if (owner is not null)
            return HasBypass(owner) || States.GetOrCreateValue(owner).Allowed;
        // With no known owner, a popup is allowed only when the main window has bypass; otherwise
        // it is protected.
        Window? main = Application.Current?.MainWindow;
        return main is not null && HasBypass(main);
    }

    private static bool ApplyPopup(FrameworkElement child, PopupState state, bool final = false)
    {
        // A popup that has already closed needs nothing and counts as handled.
        if (!state.IsOpen())
            return true;
        bool allowed = PopupAllowed(state, out Window? owner);
        uint wanted = allowed ? 0u : 0x00000011u;
        nint handle = (PresentationSource.FromVisual(child) as HwndSource)?.Handle ?? nint.Zero;
        if (handle == nint.Zero)
        {
            // The popup's HWND may only appear after Loaded. Hide protected
            // content until then, and close it if the final attempt still
            // finds none.
            if (!allowed)
            {
                // The ??= keeps the first saved visibility across repeated attempts, so Hidden is
                // never saved as the value to restore.
                state.HeldVisibility ??= child.Visibility;
                child.Visibility = Visibility.Hidden;
            }
            if (final && !allowed)
            {
                state.Close();
                RestorePopupVisibility(child, state);
                if (owner is not null)
                    States.GetOrCreateValue(owner).PopupFailure = true;
            }
            return false;
        }
        // Skip a repeat for the same unchanged HWND and policy; retry after
        // any failed apply.
        if (state.Handle == handle && state.AppliedAffinity == wanted
            && state.LastSuccess)
            return true;
        bool ok = SetWindowDisplayAffinity(handle, wanted);
        state.Handle = handle;
        state.AppliedAffinity = wanted;
        state.LastSuccess = ok;
        if (owner is not null)
            States.GetOrCreateValue(owner).PopupFailure = !ok && !allowed;
        if (!ok && !allowed)
            state.Close(); // never fail open
        // Runs after both success and close, undoing any hiding from an earlier attempt that found
        // no handle.
        RestorePopupVisibility(child, state);
        return true;
    }

    private static void RestorePopupVisibility(FrameworkElement child, PopupState state)
    {
        if (state.HeldVisibility is not { } visibility) return;
        state.HeldVisibility = null;
        child.Visibility = visibility;
    }

    /// <summary>
    /// Passing final means a protected popup that still lacks an HWND is closed rather than
    /// retried.
    /// </summary>
    private static void RefreshPopupPolicies()
    {
        foreach (var popup in PopupStates)
            if (popup.Value.IsOpen()) ApplyPopup(popup.Key, popup.Value, final: true);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
}
