/*
 * Produces the window icon for the current theme and sets it on every open window. Current either
 * returns the stored Valbenix frame or draws a 256×256 bitmap: a rounded plate in one color, an
 * inset clipped square in a second color, and the Kine image over both. Loaded .ico frames and
 * drawn icons share one dictionary, keyed by file name or by a key built from the two colors, so
 * each color pair is rendered only once.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valbenix.Desktop;

/// <summary>The application icon. Under the Pokémon theme, when enabled, it is the
/// Valbenix icon; otherwise the Kine image sits inside a plate drawn from the
/// current theme's palette (or the Kine palette when the Pokémon theme is not enabled).</summary>
internal static class ThemeIcons
{
    private static BitmapSource cow;
    internal static bool PokemonEnabled { get; set; }
    /// <summary>
    /// Drawn icons use keys that start with "cow:", so they stay apart from the file-name keys Load
    /// stores here.
    /// </summary>
    private static readonly Dictionary<string, BitmapFrame> icons = [];

    internal static BitmapSource CommunityLogo => cow ??= Load("Kine.ico");

    internal static BitmapFrame Current
    {
        get
        {
            if (ThemePalette.Selected == "Pokémon" && PokemonEnabled && !SystemParameters.HighContrast) return Load("Valbenix.ico");
            // The Kine preview palette is used only when Pokémon is selected, PokemonEnabled is
            // false and high contrast is off; otherwise kine stays null and the live theme brushes
            // supply both colors.
            var kine = ThemePalette.Selected == "Pokémon" && !PokemonEnabled && !SystemParameters.HighContrast ? ThemePalette.Preview("Kine") : null;
            var plate = kine is null ? ((SolidColorBrush)ThemePalette.Brush("Accent")).Color
                : (Color)ColorConverter.ConvertFromString(kine["Accent"]);
            var ground = kine is null ? ((SolidColorBrush)ThemePalette.Brush("Surface")).Color
                : (Color)ColorConverter.ConvertFromString(kine["Surface"]);
            // Color.ToString gives #AARRGGBB, so an opaque blue accent on white yields a key like
            // "cow:#FF3366CC:#FFFFFFFF".
            var key = "cow:" + plate + ":" + ground;
            if (icons.TryGetValue(key, out var themed)) return themed;

            cow ??= Load("Kine.ico");
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRoundedRectangle(new SolidColorBrush(plate), null,
                    new Rect(0, 0, 256, 256), 24, 24);
                // The inner 232-pixel square leaves a 12-pixel rim of plate color on each side (12
                // + 232 + 12 = 256), and the clip rounds its corners at radius 16 so the ground
                // and the image both follow them.
                context.PushClip(new RectangleGeometry(new Rect(12, 12, 232, 232), 16, 16));
                context.DrawRectangle(new SolidColorBrush(ground), null, new Rect(12, 12, 232, 232));
                context.DrawImage(cow, new Rect(12, 12, 232, 232));
                context.Pop();
            }

            var bitmap = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing the bitmap and then the frame makes the cached icon immutable and usable
            // from any thread.
            bitmap.Freeze();
            var frame = BitmapFrame.Create(bitmap);
            frame.Freeze();
            icons[key] = frame;
            return frame;
        }
    }

    private static BitmapFrame Load(string name)
    {
        // Each .ico file is decoded at most once and then served from the shared dictionary.
        if (icons.TryGetValue(name, out var frame)) return frame;
        // From the .ico: the largest stored frame.
        frame = BitmapDecoder.Create(
                new Uri($"pack://application:,,,/Valbenix;component/Assets/{name}", UriKind.Absolute),
                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
            .Frames.OrderByDescending(frame => frame.PixelWidth).First();
        frame.Freeze();
        icons[name] = frame;
        return frame;
    }

    internal static void ApplyToOpenWindows()
    {
        if (Application.Current is null) return;
        // Each window reads Current, which is cached for the same colors after the first drawing.
        foreach (Window window in Application.Current.Windows) window.Icon = Current;
    }
}
