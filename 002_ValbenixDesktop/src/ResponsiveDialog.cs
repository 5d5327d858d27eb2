/*
 * Fits a window to the work area of its monitor. Minimum sizes shrink to fit, explicit sizes are
 * cut down, content-sized windows get a maximum, and a manually placed window is moved back on
 * screen. Fit runs at SourceInitialized, when a handle exists for the monitor lookup, and again at
 * Loaded, when actual sizes are known.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Valbenix.Desktop;

/// <summary>Keeps a dialog within the work area of the screen: its size (and minimum size) never exceed
/// what the screen can show, and it never opens off screen.</summary>
public static class ResponsiveDialog
{
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached("Attached", typeof(bool), typeof(ResponsiveDialog));

    public static void Attach(Window window)
    {
        // The attached flag makes repeated Attach calls on one window add the handlers only once.
        if (window.GetValue(AttachedProperty) is true) return;
        window.SetValue(AttachedProperty, true);
        window.SourceInitialized += (_, _) => Fit(window);
        window.Loaded += (_, _) => Fit(window);
    }

    private static void Fit(Window window)
    {
        var area = WorkArea(window);
        window.MinWidth = Math.Min(window.MinWidth, area.Width);
        window.MinHeight = Math.Min(window.MinHeight, area.Height);
        // A NaN width means the window sizes to its content, so only a maximum can hold it back.
        if (double.IsNaN(window.Width) || window.Width > area.Width) window.MaxWidth = area.Width;
        if (!double.IsNaN(window.Width) && window.Width > area.Width) window.Width = area.Width;
        if (double.IsNaN(window.Height) || window.Height > area.Height) window.MaxHeight = area.Height;
        if (!double.IsNaN(window.Height) && window.Height > area.Height) window.Height = area.Height;
        if (window.WindowStartupLocation == WindowStartupLocation.Manual && !double.IsNaN(window.Left) && !double.IsNaN(window.Top))
        {
            var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
            var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
            // Math.Max keeps the upper bound at or above the lower one. A window wider than the
            // area then sits at the left edge, instead of Math.Clamp throwing on a reversed range.
            window.Left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - width));
            window.Top = Math.Clamp(window.Top, area.Top, Math.Max(area.Top, area.Bottom - height));
        }
    }

    private static Rect WorkArea(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // With no window handle yet, or when the monitor cannot be read, the primary work area
        // from SystemParameters is used.
        if (handle == IntPtr.Zero || !GetMonitorInfo(MonitorFromWindow(handle, 2), ref info)) return SystemParameters.WorkArea;
        var target = PresentationSource.FromVisual(window)?.CompositionTarget;
        if (target is null) return SystemParameters.WorkArea;
        // The monitor rectangle is in device pixels. TransformFromDevice converts it to WPF units,
        // so at 150% scaling a 1920-pixel-wide area becomes 1280 units.
        var transform = target.TransformFromDevice;
        return new Rect(transform.Transform(new Point(info.Work.Left, info.Work.Top)),
            transform.Transform(new Point(info.Work.Right, info.Work.Bottom)));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public NativeRect Monitor; public NativeRect Work; public uint Flags; }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
