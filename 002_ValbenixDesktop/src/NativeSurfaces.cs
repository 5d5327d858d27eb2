/*
 * Shared WPF window helpers, an on-disk artwork cache, an artwork background remover and two app
 * windows. ValbenixDialog builds and styles dialogs: Create and Apply attach usage tracking,
 * responsive sizing and privacy handling, fill in theme brushes and copy the owner's resources,
 * while ShowFileDialog and Confirm run system dialogs inside a usage scope. PokemonArtworkCache
 * keeps artwork bytes in files named by a hash and guarded by a SHA-256 prefix, and
 * PokemonArtworkTransparency makes a near-white outer background transparent before PNG encoding.
 * PokeWindow is a corner notice that closes itself, and CatchWindow plays a timed celebration
 * stage and starts music at most once.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Valbenix.Desktop;

public static class ValbenixDialog
{
    public static Window Create(Window owner, string title, double width = 650, double height = 740, [CallerMemberName] string usageCaller = "")
    {
        // A title that already starts with the prefix is kept as is, and the minimum size never
        // exceeds the requested size: a width of 400 gives MinWidth 400, while 650 gives 450.
        var window = new Window { Owner = owner, Title = title.StartsWith("Kine", StringComparison.Ordinal) ? title : "Kine · " + title, Width = width, Height = height, MinWidth = Math.Min(450, width), MinHeight = Math.Min(360, height), WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Apply below attaches again, and its own caller name resolves to "Create" because no name
        // is passed on.
        UsageSurface.Attach(window, usageCaller);
        Apply(window, owner);
        return window;
    }
    
    public static bool? ShowFileDialog(CommonDialog picker, Window? owner, string usageKey = "file-open")
    {
        // The scope is disposed when ShowDialog returns or throws, so it covers exactly the modal
        // picker.
        using (UsageSurface.Scope(owner, usageKey, true))
            return picker.ShowDialog(owner);
    }
    
    public static MessageBoxResult Confirm(Window? owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image, string usageKey)
    {
        using (UsageSurface.Scope(owner, usageKey, true))
            return MessageBox.Show(owner, text, caption, buttons, image);
    }
    
    /// <summary>Closes a dialog, giving its result when it was shown modally.</summary>
    public static void Close(Window window, bool? result = null)
    {
        // IsThreadModal describes the whole thread, so this window may not be the modal one;
        // setting DialogResult then throws InvalidOperationException and the code falls through to
        // a plain Close. A successful set closes the window itself, hence the return.
        if (result is { } value && System.Windows.Interop.ComponentDispatcher.IsThreadModal)
        {
            try { window.DialogResult = value; return; }
            catch (InvalidOperationException) { }
        }
        window.Close();
    }

    /// <summary>
    /// Shows a window modally, reparenting it onto an active dialog that already belongs to the
    /// same owner so it stacks above that dialog rather than behind it.
    /// </summary>
    public static bool? ShowTask(Window window)
    {
        var logicalOwner = window.Owner;
        if (logicalOwner is not null)
        {
            // Only an active window counts, and ownership may be indirect through IsOwnedBy.
            var visibleDialog = Application.Current.Windows.OfType<Window>().FirstOrDefault(candidate =>
                candidate != window && candidate.IsActive && IsOwnedBy(candidate, logicalOwner));
            if (visibleDialog is not null) window.Owner = visibleDialog;
        }
        window.ShowInTaskbar = false;
        return window.ShowDialog();
    }
    
    private static bool IsOwnedBy(Window candidate, Window owner)
    {
        // Walks up the Owner chain, and the candidate itself counts: if A owns B and B owns C,
        // IsOwnedBy(C, A) is true.
        for (Window? ancestor = candidate; ancestor is not null; ancestor = ancestor.Owner)
            if (ancestor == owner) return true;
        return false;
    }
    
    public static void Apply(Window window, Window? owner = null, [CallerMemberName] string usageCaller = "")
    {
        UsageSurface.Attach(window, usageCaller);
        ResponsiveDialog.Attach(window);
        PrivacyWindow.Protect(window);
        // The owner falls back from the argument to the window's Owner and then to the
        // application's main window, and may still end up null.
        owner ??= window.Owner ?? Application.Current?.MainWindow;
        PrivacyWindow.AssociateOwner(window, owner);
        window.FontFamily = new FontFamily("Segoe UI");
        // ReadLocalValue returns UnsetValue only when nothing was set directly, so brushes a
        // caller has already set are kept.
        if (window.ReadLocalValue(System.Windows.Controls.Control.ForegroundProperty) == DependencyProperty.UnsetValue)
            window.Foreground = ThemePalette.Brush("Text");
        if (window.ReadLocalValue(System.Windows.Controls.Control.BackgroundProperty) == DependencyProperty.UnsetValue)
            window.Background = ThemePalette.Brush("Background");
        // Owner resources are copied only for keys the window lacks, so the window's own entries
        // win; a window is never copied onto itself.
        if (owner is not null && owner != window)
            foreach (DictionaryEntry resource in owner.Resources)
                if (!window.Resources.Contains(resource.Key)) window.Resources[resource.Key] = resource.Value!;
        // The lookup runs after the copy, so a flag set on the owner also marks the dialog; the
        // Contains check stops the suffix from being appended twice when Apply runs again.
        if (window.TryFindResource("Valbenix.IsPrivateTest") is true && !window.Title.Contains("TEST ENVIRONMENT", StringComparison.Ordinal))
            window.Title += " — TEST ENVIRONMENT";
    }
    
    /// <summary>
    /// Cancel docks left and primary docks right; with LastChildFill off, the wrap panel of
    /// secondary buttons sits after cancel. A null primary is skipped.
    /// </summary>
    public static System.Windows.Controls.DockPanel Actions(System.Windows.Controls.Button primary, System.Windows.Controls.Button cancel, params System.Windows.Controls.Button[] secondary)
    {
        var panel = new System.Windows.Controls.DockPanel { LastChildFill = false, Margin = new Thickness(0, 12, 0, 0) };
        cancel.HorizontalAlignment = HorizontalAlignment.Left; cancel.Background = ThemePalette.Brush("Surface"); cancel.Foreground = ThemePalette.Brush("Text"); cancel.Margin = new Thickness(0, 4, 24, 4);
        System.Windows.Controls.DockPanel.SetDock(cancel, System.Windows.Controls.Dock.Left); panel.Children.Add(cancel);
        if (primary is not null) { primary.HorizontalAlignment = HorizontalAlignment.Right; System.Windows.Controls.DockPanel.SetDock(primary, System.Windows.Controls.Dock.Right); panel.Children.Add(primary); }
        var group = new System.Windows.Controls.WrapPanel();
        foreach (var control in secondary) group.Children.Add(control);
        panel.Children.Add(group); return panel;
    }
}

public sealed class PokemonArtworkCache
{
    private readonly string root;
    private readonly Task initialize;
    public PokemonArtworkCache(string root)
    { this.root = root; initialize = Task.Run(() => AppPictureFolders.HideIfExists(Path.Combine(root, "public-artwork"))); }
    private string PathFor(string host, string path, string variant = "raw")
    {
        // The host must be a 32-digit GUID in "N" form and the path must be under one of the two
        // API prefixes; otherwise the ArgumentException faults the returned task, since the
        // callers' catch blocks do not cover it.
        if (!Guid.TryParseExact(host, "N", out _) || (!path.StartsWith("/api/images/", StringComparison.Ordinal) && !path.StartsWith("/api/thumbnails/", StringComparison.Ordinal))) throw new ArgumentException("Invalid artwork cache scope.");
        // The key hashes a "v1" tag, host and path, adding the variant only when it is not "raw",
        // so raw entries keep the shorter key. File names are 64 hex digits.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("v1\n" + host + "\n" + path + (variant == "raw" ? "" : "\n" + variant))));
        return System.IO.Path.Combine(root, "public-artwork", hash + ".art");
    }
    public Task<byte[]?> Read(string host, string path, string variant = "raw") => Task.Run(async () =>
    {
        await initialize; var file = PathFor(host, path, variant);
        // Each file holds the 32-byte SHA-256 of the payload and then the payload, so valid sizes
        // run from 33 to 5,000,032 bytes, matching Write's 1 to 5,000,000 byte limit. A short,
        // oversized or mismatched file is deleted and treated as a miss; a missing file raises an
        // IOException and also gives null.
        try { var data = File.ReadAllBytes(file); if (data.Length < 33 || data.Length > 5_000_032 || !CryptographicOperations.FixedTimeEquals(data.AsSpan(0, 32), SHA256.HashData(data.AsSpan(32)))) { File.Delete(file); return null; } return data[32..]; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    });
    public Task Write(string host, string path, byte[] bytes, string variant = "raw") => Task.Run(async () =>
    {
        await initialize;
        // Empty or oversized payloads are not cached, and no error is reported.
        if (bytes.Length is < 1 or > 5_000_000) return;
        var file = PathFor(host, path, variant); AppPictureFolders.EnsureHiddenDirectory(Path.GetDirectoryName(file));
        // The payload goes to a uniquely named temp file and is flushed to disk before the move
        // replaces the target, so a reader sees either the whole old file or the whole new one;
        // finally removes the temp file if the move failed.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(SHA256.HashData(bytes)); stream.Write(bytes); stream.Flush(true); } File.Move(temp, file, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    });
    /// <summary>
    /// Only the default "raw" variant's file is removed here.
    /// </summary>
    public Task Remove(string host, string path) => Task.Run(() => { try { File.Delete(PathFor(host, path)); } catch (IOException) { } catch (UnauthorizedAccessException) { } });
}

internal static class PokemonArtworkTransparency
{
    internal const string Version = "exterior-white-v2";
    internal static byte[] Process(BitmapSource source)
    {
        int width = source.PixelWidth, height = source.PixelHeight;
        // At most 4,000,000 pixels: 2000×2000 passes and 2001×2000 fails. The product is computed
        // as long so it cannot overflow.
        if (width <= 0 || height <= 0 || (long)width * height > 4_000_000) throw new InvalidDataException("Catalog artwork dimensions are too large.");
        int stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        // Converting to Bgra32 fixes the byte order at blue, green, red, alpha for each 4-byte
        // pixel, which ClearExterior depends on.
        new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, stride, 0);
        ClearExterior(pixels, width, height);
        var converted = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        converted.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(converted));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
    internal static void ClearExterior(byte[] pixels, int width, int height)
    {
        // Earlier bounds keep width*height*4 at 16,000,000 or less, so the int length check cannot
        // overflow.
        if (width <= 0 || height <= 0 || (long)width * height > 4_000_000 || pixels.Length != width * height * 4) throw new ArgumentException("Invalid artwork pixel buffer.");
        // 0=unvisited, 1=visited and kept, 2=exterior/transparent. The flood from the
        // border passes only through near-white or transparent pixels.
        var seen = new byte[width * height];
        var queue = new int[width * height];
        int head = 0, tail = 0;
        // Marks a pixel as kept and queues it as exterior only when the flood may pass through it;
        // the seen check keeps each pixel from being queued twice, so the queue never outgrows
        // width*height.
        void Add(int index)
        {
            if (seen[index] != 0) return;
            seen[index] = 1;
            int o = index * 4;
            byte b = pixels[o], g = pixels[o + 1], r = pixels[o + 2], a = pixels[o + 3];
            // Partial-alpha pixels stop the flood; it consumes only near-white
            // opaque pixels or already transparent ones.
            if (a > 0 && a < 255) return;
            // Near-white means the lowest channel is at least 245 and the spread is at most 8:
            // (250,248,246) passes, and (250,240,250) fails on its minimum. Fully transparent
            // pixels always pass.
            if (pixels[o + 3] != 0 && !(Math.Min(r, Math.Min(g, b)) >= 245 && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) <= 8)) return;
            seen[index] = 2; queue[tail++] = index;
        }
        // Seeds the flood from every border pixel; corners are offered twice, and the seen check
        // ignores the repeat.
        for (int x = 0; x < width; x++) { Add(x); Add((height - 1) * width + x); }
        for (int y = 0; y < height; y++) { Add(y * width); Add(y * width + width - 1); }
        while (head < tail)
        {
            // Breadth-first fill: each dequeued pixel becomes transparent and offers its four
            // direct neighbours.
            int index = queue[head++]; pixels[index * 4 + 3] = 0; int x = index % width, y = index / width;
            if (x > 0) Add(index - 1); if (x + 1 < width) Add(index + 1);
            if (y > 0) Add(index - width); if (y + 1 < height) Add(index + width);
        }
        // A pale opaque pixel lying between the exterior and a dark, neutral interior
        // pixel is treated as an antialiased edge: it takes the interior colour and
        // an alpha derived from its own brightness.
        var original = (byte[])pixels.Clone();
        // Reads come from the snapshot, so a pixel repaired earlier in this loop never changes how
        // its neighbours are judged.
        for (int index = 0; index < width * height; index++)
        {
            int o = index * 4;
            // Only kept pixels that were fully opaque qualify; exterior and partly transparent
            // pixels are left as they are.
            if (seen[index] != 1 || original[o + 3] != 255) continue;
            int minimum = Math.Min(original[o], Math.Min(original[o + 1], original[o + 2]));
            int maximum = Math.Max(original[o], Math.Max(original[o + 1], original[o + 2]));
            // Pale and neutral: lowest channel at least 200 and spread at most 8.
            if (minimum < 200 || maximum - minimum > 8) continue;
            // Starting darkest at 180 means a supporting interior pixel needs a highest channel
            // below 180, and among candidates the darkest wins.
            int x = index % width, y = index / width; int support = -1, darkest = 180;
            void Consider(int exterior, int interior)
            {
                // The pair must have exterior on one side and non-exterior on the opposite side,
                // with the latter fully opaque and neutral within 12.
                if (seen[exterior] != 2 || seen[interior] == 2) return;
                int io = interior * 4; if (original[io + 3] != 255) return;
                int ilow = Math.Min(original[io], Math.Min(original[io + 1], original[io + 2])), ihigh = Math.Max(original[io], Math.Max(original[io + 1], original[io + 2]));
                if (ihigh - ilow > 12 || ihigh >= darkest) return; darkest = ihigh; support = interior;
            }
            // Only straight opposite pairs are tested, so a pixel on an image edge has no pair
            // along that axis.
            if (x > 0 && x + 1 < width) { Consider(index - 1, index + 1); Consider(index + 1, index - 1); }
            if (y > 0 && y + 1 < height) { Consider(index - width, index + width); Consider(index + width, index - width); }
            if (support >= 0)
            {
                int so = support * 4;
                double sourceBrightness = (original[o] + original[o + 1] + original[o + 2]) / 3.0;
                double bodyBrightness = (original[so] + original[so + 1] + original[so + 2]) / 3.0;
                // Worked example: brightness 230 against a body of 30 gives 25/225 ≈ 0.111, so
                // alpha becomes round(28.3) = 28 and the pixel takes the body's colour.
                double repaired = Math.Clamp((255 - sourceBrightness) / (255 - bodyBrightness), 0, 1);
                pixels[o] = original[so]; pixels[o + 1] = original[so + 1]; pixels[o + 2] = original[so + 2];
                pixels[o + 3] = (byte)Math.Round(255 * repaired);
            }
        }
    }
}

public sealed class PokeWindow : Window
{
    public Guid MessageId { get; }
    /// <summary>
    /// A small notice in the bottom-right corner of the work area, 18 pixels in; it does not take
    /// focus and closes on its button or after 20 seconds.
    /// </summary>
    public PokeWindow(HistoryEntry entry, ImageSource image)
    {
        MessageId = entry.Id;
        Title = "Kine — " + entry.Person;
        Width = 360; Height = 430; ResizeMode = ResizeMode.NoResize; WindowStyle = WindowStyle.ToolWindow;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true; Background = ThemePalette.Brush("Background");
        // Apply runs once the window handle exists; the Background set above stays because Apply
        // only fills unset brushes, and with no Owner it links the window to the main window.
        SourceInitialized += (_, _) => { ValbenixDialog.Apply(this); PrivacyWindow.Set(this); }; Left = SystemParameters.WorkArea.Right - Width - 18; Top = SystemParameters.WorkArea.Bottom - Height - 18;
        var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new System.Windows.Controls.TextBlock { Text = entry.Person + " sent " + entry.Pokemon.Name, FontWeight = FontWeights.Bold, FontSize = 16, TextWrapping = TextWrapping.Wrap });
        // Blank or whitespace-only message text is replaced by a fixed greeting.
        root.Children.Add(new System.Windows.Controls.Border { Background = ThemePalette.Brush("Surface"), BorderBrush = System.Windows.Media.Brushes.Black, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(18), Padding = new Thickness(16), Margin = new Thickness(0, 12, 0, 0), Child = new System.Windows.Controls.TextBlock { Text = string.IsNullOrWhiteSpace(entry.Text) ? "Pika pika!" : entry.Text, TextWrapping = TextWrapping.Wrap, FontSize = 18 } });
        root.Children.Add(new System.Windows.Controls.TextBlock { Text = "◢", FontSize = 25, Margin = new Thickness(35, -8, 0, -4) });
        root.Children.Add(new System.Windows.Controls.Image { Source = image, Height = 170, Stretch = Stretch.Uniform });
        var okay = new System.Windows.Controls.Button { Content = "Got it!", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 10, 0, 0) };
        okay.Click += (_, _) => Close(); root.Children.Add(okay);
        Content = new System.Windows.Controls.ScrollViewer { Content = root, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // The timer starts on Loaded and stops on Closed, so a manual close leaves no pending
        // tick.
        timer.Tick += (_, _) => Close(); Closed += (_, _) => timer.Stop(); Loaded += (_, _) => timer.Start();
    }
}

/// <summary>The celebration for a Pokémon that joins the collection: the ball flies in and opens on a
/// <see cref="PokemonCelebrationStage"/>, and the celebration music starts as the Pokémon appears.
/// A preview plays without music.</summary>
public sealed class CatchWindow : Window
{
    readonly PokemonCelebrationStage stage;
    /// <summary>
    /// playMusic gets the first flag; the IDisposable it returns is kept and disposed when the
    /// window closes.
    /// </summary>
    public CatchWindow(PokemonCard card, ImageSource? image, bool first, bool preview, Func<bool, IDisposable?> playMusic)
    {
        Title = "Kine — " + (first ? "Your first Pokémon" : card.Name + " joins you");
        Width = 760; Height = 700; MinWidth = 400; MinHeight = 380; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(9, 16, 34));
        SourceInitialized += (_, _) => { ValbenixDialog.Apply(this); PrivacyWindow.Set(this); };
        stage = new PokemonCelebrationStage(card, image, first);
        var close = new System.Windows.Controls.Button { Content = "Skip animation", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 18), Padding = new Thickness(24, 10, 24, 10) };
        var root = new System.Windows.Controls.Grid();
        root.Children.Add(new System.Windows.Controls.Viewbox { Child = stage, Stretch = Stretch.Uniform, Margin = new Thickness(12, 12, 12, 64) });
        root.Children.Add(close);
        Content = root;
        var clock = new Stopwatch();
        IDisposable? music = null;
        // musicStarted makes playMusic run at most once, and a preview never calls it.
        bool musicStarted = false;
        void BeginMusic()
        {
            if (musicStarted || preview) return;
            musicStarted = true;
            music = playMusic(first);
        }
        // Jumps the stage to its end, stops frame updates, starts music if it has not started, and
        // relabels the button to close.
        void Finish()
        {
            clock.Stop();
            CompositionTarget.Rendering -= Frame;
            stage.SetTime(stage.Duration);
            BeginMusic();
            close.Content = first ? "Let’s go!" : "Continue";
        }
        void Frame(object? sender, EventArgs e)
        {
            // If animations become disallowed during play, the time jumps to Duration and Finish
            // runs in the same frame.
            stage.SetTime(MotionPolicy.Current.AnimationsAllowed ? clock.Elapsed.TotalSeconds : stage.Duration);
            // The music starts as the ball opens on the Pokémon.
            if (stage.Time >= 2.65) BeginMusic();
            if (stage.Time >= stage.Duration) Finish();
        }
        // The button first skips to the end and, once the stage has finished, closes the window.
        close.Click += (_, _) => { if (stage.Time < stage.Duration) Finish(); else Close(); };
        Loaded += (_, _) =>
        {
            // With animations off, the stage opens at its final state and music still starts
            // unless this is a preview.
            if (!MotionPolicy.Current.AnimationsAllowed) { Finish(); return; }
            clock.Restart();
            CompositionTarget.Rendering += Frame;
        };
        // CompositionTarget.Rendering is a static event, so the handler must be removed or it
        // keeps firing after the window closes.
        Closed += (_, _) =>
        {
            clock.Stop();
            CompositionTarget.Rendering -= Frame;
            music?.Dispose(); music = null;
        };
    }

    /// <summary>Hands the Pokémon's picture to the stage when it arrives after the window has opened.</summary>
    public void SetPicture(ImageSource picture) => stage.SetPicture(picture);
}
