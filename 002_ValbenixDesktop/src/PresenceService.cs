using System.Runtime.InteropServices;

namespace Valbenix.Desktop;

/// <summary>The presence states the host understands.</summary>
internal static class PresenceService
{
    internal const string Online = "Online";
}

/// <summary>Small Windows calls used by presence tracking.</summary>
internal static class Win32
{
    /// <summary>
    /// Two sequential 32-bit ints match the Win32 POINT layout that GetCursorPos fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    /// <summary>The mouse position in physical screen pixels; (0, 0) when Windows cannot report it.</summary>
    internal static (int x, int y) CursorScreenPosition() => GetCursorPos(out var point) ? (point.X, point.Y) : (0, 0);
}
