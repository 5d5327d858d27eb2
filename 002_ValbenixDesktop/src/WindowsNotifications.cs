/*
 * Shows Windows tray balloon notifications for the owner window through Shell_NotifyIcon, and
 * routes the shell's callbacks and session lock events back through a window-procedure hook. The
 * constructor adds the tray icon and installs the hook. TryShow fills the shared Data record and
 * stores a sound check and an open action, which the hook consumes when the balloon appears,
 * closes or is clicked. Balloons sharing a group key within five seconds merge into a counted
 * title and play at most one sound.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Valbenix.Desktop;

internal sealed class WindowsNotifications : IDisposable
{
    /// <summary>
    /// Mirrors the shell's NOTIFYICONDATAW layout. The field order and fixed string sizes must
    /// match, because the struct is passed by reference to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Data
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint Callback;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        public uint Timeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Title;
        public uint InfoFlags;
        public Guid Guid;
        public nint BalloonIcon;
    }

    private Data data;
    private readonly Window owner;
    private readonly HwndSource? source;
    private Func<bool>? soundAllowed;
    private Action? openNotification;
    /// <summary>
    /// Time of the latest show request; the hook plays a sound only within five seconds of it.
    /// </summary>
    private DateTime soundRequestedUtc;
    private string? burstKey;
    private DateTime burstUpdatedUtc;
    private int burstCount;
    private bool burstSoundPlayed;
    private bool sessionLocked;
    private bool sessionNotifications;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref Data data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string path, int index, out nint large, out nint small, uint count);

    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    [DllImport("user32.dll", SetLastError = true)] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool GetUserObjectInformation(nint handle, int index, System.Text.StringBuilder information, uint length, out uint needed);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSRegisterSessionNotification(nint window, uint flags);
    [DllImport("wtsapi32.dll")] private static extern bool WTSUnRegisterSessionNotification(nint window);

    /// <summary>
    /// True only when the input desktop can be opened and is named Default, so any other active
    /// desktop gives false. The 128-character builder is the 256 bytes passed as the buffer length.
    /// </summary>
    private static bool InputDesktopIsUnlocked()
    {
        var desktop = OpenInputDesktop(0, false, 1);
        if (desktop == nint.Zero) return false;
        try
        {
            var name = new System.Text.StringBuilder(128);
            return GetUserObjectInformation(desktop, 2, name, 256, out _)
                && name.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(desktop); }
    }

    internal static bool ManualSoundPreviewAllowed() => InputDesktopIsUnlocked();

    internal static bool SoundPreviewAllowed() => InputDesktopIsUnlocked()
        && SHQueryUserNotificationState(out var state) == 0 && state == 5;

    /// <summary>
    /// Strips null characters and cuts to limit, which callers set one below the fixed buffer size
    /// to leave room for the terminator. A cut that would split a surrogate pair stops one earlier:
    /// with limit 63 and a high surrogate at index 62, 62 characters remain.
    /// </summary>
    private static string ShellText(string text, int limit)
    {
        var cleaned = text.Replace("\0", "");
        if (cleaned.Length <= limit) return cleaned;
        if (char.IsHighSurrogate(cleaned[limit - 1])) limit--;
        return cleaned[..limit];
    }

    public WindowsNotifications(Window window)
    {
        owner = window;
        var handle = new WindowInteropHelper(window).EnsureHandle();
        // Only the small icon is kept for the tray. The large one is released at once, and the
        // small one is destroyed in Dispose.
        ExtractIconEx(Environment.ProcessPath!, 0, out var large, out var small, 1);
        if (large != nint.Zero) DestroyIcon(large);
        data = new Data
        {
            Size = (uint)Marshal.SizeOf<Data>(),
            Window = handle,
            Id = 1,
            Flags = 0x1 | 0x2 | 0x4,
            Callback = 0x8001,
            Icon = small,
            Tip = "Kine",
            Info = "",
            Title = ""
        };
        if (!Shell_NotifyIcon(0, ref data)) throw new InvalidOperationException("Windows could not register Kine notifications.");
        source = HwndSource.FromHwnd(handle);
        source?.AddHook(Hook);
        sessionNotifications = WTSRegisterSessionNotification(handle, 0);
    }

    private nint Hook(nint hwnd, int message, nint w, nint l, ref bool handled)
    {
        const int wmWtsSessionChange = 0x02B1, sessionLock = 7, sessionUnlock = 8;
        // A lock clears any pending balloon and its callbacks. While locked, neither TryShow nor
        // the sound path proceeds.
        if (message == wmWtsSessionChange)
        {
            if (w.ToInt64() == sessionLock) { sessionLocked = true; ClearPending(); }
            else if (w.ToInt64() == sessionUnlock) sessionLocked = false;
            return nint.Zero;
        }
        if (message != 0x8001) return nint.Zero;
        const int queryUserNotificationState = 5;
        var code = (int)(l.ToInt64() & 0xFFFF);
        // On the balloon-shown code the stored sound check is taken and cleared so it runs once.
        // Every gate is then rechecked, since lock and notification state may have changed since
        // TryShow. A played sound marks the burst so that later merged balloons stay silent.
        if (code == 1026)
        {
            var allow = soundAllowed;
            soundAllowed = null;
            if (allow is not null && DateTime.UtcNow - soundRequestedUtc < TimeSpan.FromSeconds(5)
                && !sessionLocked && InputDesktopIsUnlocked()
                && SHQueryUserNotificationState(out var state) == 0 && state == queryUserNotificationState
                && allow() && owner is MainWindow main)
            {
                main.PlaySelectedNotificationSound();
                burstSoundPlayed = true;
            }
        }
        if (code is 1027 or 1028)
        {
            soundAllowed = null;
            openNotification = null;
        }
        // A left click on the icon or a click on the balloon restores and activates the window and
        // ends the burst. Only the balloon click runs the stored open action.
        if (code is 514 or 1029)
        {
            burstKey = null;
            burstCount = 0;
            burstSoundPlayed = false;
            soundAllowed = null;
            owner.WindowState = WindowState.Normal;
            owner.Show();
            owner.Activate();
            var open = openNotification;
            openNotification = null;
            if (code == 1029) open?.Invoke();
            handled = true;
        }
        return nint.Zero;
    }

    public void Show(string title, string body, Func<bool>? allowSound = null, Action? open = null, string? groupKey = null) => TryShow(title, body, allowSound, open, groupKey);

    /// <summary>
    /// Returns false when the main window forbids automatic notifications, the session is locked or
    /// the user is not accepting notifications. Throws if the shell rejects the balloon. Callbacks
    /// from an earlier balloon are dropped first, so they never fire for this one.
    /// </summary>
    public bool TryShow(string title, string body, Func<bool>? allowSound = null, Action? open = null, string? groupKey = null)
    {
        soundAllowed = null;
        openNotification = null;
        if (owner is MainWindow main && !main.AutomaticNotificationsAllowed) return false;
        const int queryUserNotificationState = 5;
        if (sessionLocked || !InputDesktopIsUnlocked()
            || SHQueryUserNotificationState(out var state) != 0 || state != queryUserNotificationState) return false;
        var now = DateTime.UtcNow;
        // A new burst starts on a null or different key, or five seconds after the last update.
        // The same key three times within that window gives the title "3 updates · title".
        if (groupKey is null || groupKey != burstKey || now - burstUpdatedUtc >= TimeSpan.FromSeconds(5))
        { burstCount = 0; burstSoundPlayed = false; }
        burstKey = groupKey;
        burstUpdatedUtc = now;
        burstCount++;
        if (groupKey is not null && burstCount > 1) title = $"{burstCount} updates · {title}";
        const uint niifInfo = 0x1;
        const uint niifNoSound = 0x10;
        const uint niifRespectQuietTime = 0x80;
        data.Flags = 0x10 | 0x40;
        data.Title = ShellText(title, 63);
        data.Info = ShellText(body, 255);
        // The shell's own sound is suppressed; any sound comes from the owner window through the
        // hook.
        data.InfoFlags = niifInfo | niifNoSound | niifRespectQuietTime;
        data.Timeout = 8000;
        soundAllowed = burstSoundPlayed ? null : allowSound;
        openNotification = open;
        soundRequestedUtc = DateTime.UtcNow;
        if (!Shell_NotifyIcon(1, ref data))
        { soundAllowed = null; openNotification = null; throw new InvalidOperationException("Windows could not display the notification."); }
        return true;
    }

    public void ClearPending()
    {
        burstKey = null; burstCount = 0; burstSoundPlayed = false; soundAllowed = null; openNotification = null;
        data.Flags = 0x10; data.Title = ""; data.Info = "";
        // Modifying with the info flag and an empty title and text removes any visible balloon.
        Shell_NotifyIcon(1, ref data);
    }

    public void Dispose()
    {
        soundAllowed = null;
        openNotification = null;
        if (sessionNotifications) WTSUnRegisterSessionNotification(data.Window);
        source?.RemoveHook(Hook);
        // Message 2 deletes the tray icon before the icon handle it uses is destroyed.
        Shell_NotifyIcon(2, ref data);
        if (data.Icon != nint.Zero) DestroyIcon(data.Icon);
    }
}
