/*
 * Positions a WPF window through Win32 monitor and DPI calls and keeps its normal placement
 * between runs. Place and ApplyFirstOpenSize pick a primary or non-primary monitor and center the
 * window in its work area. RestoreSaved reads the stored JSON back, chooses a monitor, converts
 * logical sizes to physical pixels and clamps the result into the work area. SaveCurrent records
 * the normal bounds in logical units, off the UI thread unless flushing, and skips windows whose
 * temporary-view depth is above zero. The Win32 calls act on WindowInteropHelper.Handle, which is
 * zero until the window's native source exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Security.Cryptography;

namespace Valbenix.Desktop;

public static class WindowPlacement
{
    /// <summary>
    /// Signature for the EnumDisplayMonitors callback; each lambda here returns true so enumeration
    /// visits every monitor.
    /// </summary>
    private delegate bool MonitorCallback(nint monitor, nint dc, ref Rect rect, nint data);
    /// <summary>
    /// X and Y are offsets from the monitor's top-left corner and all four numbers are divided by
    /// the DPI scale, so they are logical 96-DPI units; readers accept only Version 1.
    /// </summary>
    private sealed record SavedPlacement(int Version, string Monitor, double X, double Y, double Width, double Height, bool Maximized);
    private static readonly object SaveLock = new();
    /// <summary>
    /// Generation counter: each SaveCurrent increments it, and a pending write whose generation is
    /// no longer the latest skips itself, so older snapshots that have not yet run never overwrite
    /// a newer one.
    /// </summary>
    private static long latestSave;
    /// <summary>
    /// Weakly keyed, so an entry does not keep a closed window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, TemporaryPlacement> temporaryPlacements = new();
    /// <summary>
    /// Counts nested BeginTemporaryView calls not yet matched by EndTemporaryView.
    /// </summary>
    private sealed class TemporaryPlacement { public int Depth; }

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorCallback callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint window, ref NativePlacement placement);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint window);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int kind, out uint x, out uint y);

    /// <summary>
    /// Physical pixels; width is Right minus Left and height is Bottom minus Top.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
    /// <summary>
    /// Mirrors WINDOWPLACEMENT; Length must hold the struct size before GetWindowPlacement is
    /// called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct NativePlacement
    {
        public int Length, Flags, ShowCommand;
        public NativePoint Minimum, Maximum;
        public Rect Normal;
    }
    /// <summary>
    /// MONITORINFOEX layout: Size must cover the whole struct, including the 32-character Device
    /// buffer, for the device name to be filled in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    /// <summary>
    /// Throws InvalidOperationException on failure; RestoreSaved does not catch that type, so it
    /// reaches that method's caller as well.
    /// </summary>
    private static MonitorInfo Info(nint monitor)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>(), Device = "" };
        if (!GetMonitorInfo(monitor, ref info)) { throw new InvalidOperationException("Windows could not identify the monitor."); }
        return info;
    }

    /// <summary>
    /// Moves the window without resizing it, onto the first non-primary monitor when secondary is
    /// true, otherwise onto the primary one; throws when no monitor matches.
    /// </summary>
    public static void Place(Window window, bool secondary)
    {
        var monitors = new List<MonitorInfo>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, dc, ref rect, data) =>
        {
            monitors.Add(Info(monitor));
            return true;
        }, IntPtr.Zero);
        // Flag bit 1 marks the primary monitor.
        var target = monitors.Where(m => secondary ? (m.Flags & 1) == 0 : (m.Flags & 1) != 0).ToList();
        if (target.Count == 0) { throw new InvalidOperationException("Windows does not report a second monitor for this instance."); }
        // Work area excludes the taskbar; center with integer physical arithmetic and never start
        // left of or above the work area.
        var area = target[0].Work;
        var helper = new WindowInteropHelper(window);
        if (!GetWindowRect(helper.Handle, out var current)) { throw new InvalidOperationException("The Kine window is not ready to position."); }
        // Example: work area 0 to 1920 and a 1000-pixel-wide window gives (1920 - 1000) / 2 = 460;
        // a 2000-pixel window gives a negative offset, which Max turns into 0, so x = area.Left.
        int x = area.Left + Math.Max(0, (area.Right - area.Left - (current.Right - current.Left)) / 2);
        int y = area.Top + Math.Max(0, (area.Bottom - area.Top - (current.Bottom - current.Top)) / 2);
        // The flags keep the current size, z-order and activation, so the zero width and height
        // are ignored.
        if (!SetWindowPos(helper.Handle, IntPtr.Zero, x, y, 0, 0, 0x0001 | 0x0004 | 0x0010)) { throw new InvalidOperationException("Windows could not position Kine."); }
    }

    /// <summary>
    /// Diagnostic text for the monitor nearest the window; GetWindowRect's result is not checked,
    /// so a failed call prints zero bounds.
    /// </summary>
    public static string Describe(nint window)
    {
        var monitor = Info(MonitorFromWindow(window, 2));
        GetWindowRect(window, out var rect);
        return $"{monitor.Device}; primary={(monitor.Flags & 1) != 0}; bounds={rect.Left},{rect.Top},{rect.Right},{rect.Bottom}";
    }

    private static string PlacementPath => Path.Combine(LocalStore.Root, "main-window-placement.vault");

    public static bool RestoreSaved(Window window, bool? secondary = null)
    {
        try
        {
            if (!File.Exists(PlacementPath)) return false;
            // The file bytes pass through LocalStore.Protect with false before parsing, and that
            // buffer is zeroed in the finally block whether or not deserialization succeeds.
            var postcard = LocalStore.Protect(File.ReadAllBytes(PlacementPath), false);
            SavedPlacement? saved;
            try { saved = JsonSerializer.Deserialize<SavedPlacement>(postcard); }
            finally { CryptographicOperations.ZeroMemory(postcard); }
            // Rejects another version, NaN or infinite values, and sizes under 100 logical pixels,
            // the same floor SaveCurrent uses before writing.
            if (saved is not { Version: 1 } || !new[] { saved.X, saved.Y, saved.Width, saved.Height }.All(double.IsFinite) || saved.Width < 100 || saved.Height < 100) return false;
            var monitors = new List<(nint Handle, MonitorInfo Info)>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, dc, ref rect, data) =>
            {
                monitors.Add((monitor, Info(monitor)));
                return true;
            }, IntPtr.Zero);
            if (monitors.Count == 0) return false;
            // Restore onto the requested primary/secondary monitor, otherwise onto the saved device.
            // A removed monitor falls through to the primary one.
            var target = secondary.HasValue
                ? monitors.FirstOrDefault(m => secondary.Value ? (m.Info.Flags & 1) == 0 : (m.Info.Flags & 1) != 0)
                : monitors.FirstOrDefault(m => string.Equals(m.Info.Device, saved.Monitor, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault yields a default tuple with a zero Handle when nothing matches, which
            // is the signal for the primary monitor and then the first one listed.
            if (target.Handle == IntPtr.Zero) target = monitors.FirstOrDefault(m => (m.Info.Flags & 1) != 0);
            if (target.Handle == IntPtr.Zero) target = monitors[0];
            // Convert the physical work area with the target monitor's DPI so the logical minimum size
            // never exceeds what that monitor can show.
            double dpi = 96;
            // Kind 0 asks for the effective DPI; a failing HRESULT or a zero value leaves 96, that
            // is, scale 1.
            if (GetDpiForMonitor(target.Handle, 0, out var rawDpi, out _) == 0 && rawDpi > 0) dpi = rawDpi;
            double scale = dpi / 96;
            var area = target.Info.Work;
            int areaWidth = area.Right - area.Left, areaHeight = area.Bottom - area.Top;
            // Lowers the minimum so it can never push the window past this work area: 1280
            // physical pixels at 150% allow at most 853.3 logical, so a MinWidth of 1000 becomes
            // 853.3.
            window.MinWidth = Math.Min(window.MinWidth, areaWidth / scale);
            window.MinHeight = Math.Min(window.MinHeight, areaHeight / scale);
            // Example at scale 1.5 with a 1920-wide area: saved width 800 becomes 1200, and saved
            // X 500 becomes 750, clamped to 1920 - 1200 = 720 so the right edge stays inside the
            // area.
            var width = (int)Math.Min(areaWidth, Math.Max(window.MinWidth * scale, saved.Width * scale));
            var height = (int)Math.Min(areaHeight, Math.Max(window.MinHeight * scale, saved.Height * scale));
            var x = area.Left + (int)Math.Clamp(saved.X * scale, 0, Math.Max(0, areaWidth - width));
            var y = area.Top + (int)Math.Clamp(saved.Y * scale, 0, Math.Max(0, areaHeight - height));
            // Manual startup location stops WPF from applying its own initial position over the
            // one set here.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            const uint flags = 0x0004 | 0x0010; // keep order/activation; position and size are exact.
            if (!SetWindowPos(new WindowInteropHelper(window).Handle, IntPtr.Zero, x, y, width, height, flags)) return false;
            // Maximizing after the bounds are set leaves those bounds as the ones the window
            // returns to when restored.
            if (saved.Maximized) window.WindowState = WindowState.Maximized;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException or ExternalException) { return false; }
    }

    /// <summary>First-run size: at most 1280x900 logical pixels, centered in the work area of the chosen monitor.</summary>
    public static void ApplyFirstOpenSize(Window window, bool? secondary = null)
    {
        // Starts from the monitor nearest the window; a secondary request replaces it with the
        // first matching monitor, and when none matches the nearest one is kept without an
        // exception.
        var helper = new WindowInteropHelper(window);
        var monitor = MonitorFromWindow(helper.Handle, 2);
        if (secondary is not null)
        {
            var matching = new List<nint>();
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (candidate, dc, ref rect, data) =>
            {
                var info = Info(candidate);
                if (secondary.Value ? (info.Flags & 1) == 0 : (info.Flags & 1) != 0) matching.Add(candidate);
                return true;
            }, IntPtr.Zero);
            if (matching.Count > 0) monitor = matching[0];
        }
        var area = Info(monitor).Work;
        double dpi = 96;
        if (GetDpiForMonitor(monitor, 0, out var rawDpi, out _) == 0 && rawDpi > 0) dpi = rawDpi;
        // Keeps a margin of 48 logical pixels, at least 100 physical pixels usable; example at
        // 100% with a 1920x1040 work area: usable 1872x992, size 1280x900, x offset (1920 - 1280)
        // / 2 = 320.
        double scale = dpi / 96, usableWidth = Math.Max(100, area.Right - area.Left - 48 * scale), usableHeight = Math.Max(100, area.Bottom - area.Top - 48 * scale);
        window.MinWidth = Math.Min(window.MinWidth, usableWidth / scale);
        window.MinHeight = Math.Min(window.MinHeight, usableHeight / scale);
        int width = (int)Math.Min(1280 * scale, usableWidth), height = (int)Math.Min(900 * scale, usableHeight);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        SetWindowPos(helper.Handle, IntPtr.Zero, area.Left + (area.Right - area.Left - width) / 2, area.Top + (area.Bottom - area.Top - height) / 2, width, height, 0x0004 | 0x0010);
    }

    /// <summary>
    /// Returns without saving when the window is not loaded or a temporary view is open on it.
    /// </summary>
    public static void SaveCurrent(Window window, bool flush = false)
    {
        if (!window.IsLoaded || IsTemporaryView(window)) return;
        var helper = new WindowInteropHelper(window);
        var placement = new NativePlacement { Length = Marshal.SizeOf<NativePlacement>() };
        // Normal holds the restored bounds even when the window is maximized or minimized, so the
        // saved size stays the un-maximized one.
        if (!GetWindowPlacement(helper.Handle, ref placement)) return;
        var monitor = Info(MonitorFromWindow(helper.Handle, 2));
        uint rawDpi = GetDpiForWindow(helper.Handle);
        // GetDpiForWindow returns 0 on failure, which falls back to scale 1.
        double scale = (rawDpi == 0 ? 96u : rawDpi) / 96.0;
        var normal = placement.Normal;
        var value = new SavedPlacement(1, monitor.Device,
            (normal.Left - monitor.Monitor.Left) / scale,
            (normal.Top - monitor.Monitor.Top) / scale,
            (normal.Right - normal.Left) / scale,
            (normal.Bottom - normal.Top) / scale,
            window.WindowState == WindowState.Maximized || (window.WindowState == WindowState.Minimized && (placement.Flags & 0x0002) != 0));
        // Same 100-pixel floor RestoreSaved enforces, so a value this small is dropped rather than
        // written.
        if (value.Width < 100 || value.Height < 100) return;
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        var generation = Interlocked.Increment(ref latestSave);
        var path = PlacementPath;
        void Write()
        {
            try
            {
                lock (SaveLock)
                {
                    // Checked under the lock so a write queued earlier cannot replace one from a
                    // later SaveCurrent call.
                    if (generation != Interlocked.Read(ref latestSave)) return;
                    var parent = Path.GetDirectoryName(path)!;
                    Directory.CreateDirectory(parent);
                    // Writes a uniquely named temporary file in the same folder and replaces the
                    // target only after the complete content is on disk.
                    var temp = Path.Combine(parent, ".placement-" + Guid.NewGuid().ToString("N"));
                    File.WriteAllBytes(temp, LocalStore.Protect(plain, true));
                    File.Move(temp, path, true);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException or ExternalException) { }
            finally { if (flush) CryptographicOperations.ZeroMemory(plain); }
        }
        // Writing inline would stall the UI thread; when flushing on exit the write must finish first.
        if (flush) Write(); else Task.Run(Write);
    }

    /// <summary>Temporary views must not overwrite the main window's saved layout.</summary>
    public static void BeginTemporaryView(Window window)
    {
        // The first call for a window creates its entry at depth 0 before incrementing.
        temporaryPlacements.GetValue(window, _ => new TemporaryPlacement()).Depth++;
    }

    public static void EndTemporaryView(Window window)
    {
        // Depth never drops below 0, and a window that never began a temporary view is ignored.
        if (temporaryPlacements.TryGetValue(window, out var placement)) placement.Depth = Math.Max(0, placement.Depth - 1);
    }

    /// <summary>
    /// True only while at least one temporary view is still open on this window.
    /// </summary>
    private static bool IsTemporaryView(Window window) => temporaryPlacements.TryGetValue(window, out var placement) && placement.Depth > 0;
}
