/*
 * Turns picture bytes into a frozen BitmapImage and, for an animated GIF, also builds every
 * composited frame with its delay and loop count up front. The frames are stored against that
 * BitmapImage in a weak table, so they are kept only while the image itself is alive. Initialize
 * installs an app-wide implicit Image style whose Loaded handler gives each Image a Player. The
 * Player watches the Image's Source, and when it finds a BitmapImage with stored frames it steps
 * through them on a timer. Images that load before Initialize runs get no Player until they load
 * again.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Valbenix.Desktop;

internal static class AnimatedPictures
{
    /// <summary>
    /// Keyed weakly, so an entry disappears when its BitmapImage is collected and never keeps it
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapImage, Frames> Sources = new();
    private static readonly ConditionalWeakTable<Image, Player> Players = new();
    private static bool initialized;

    public static void Initialize()
    {
        // The flag is set before the Application check, so a call made while no Application exists
        // still counts and later calls do nothing.
        if (initialized) return;
        initialized = true;
        var app = System.Windows.Application.Current;
        if (app is null) return;
        // The new style is based on any existing implicit Image style, so that style's setters
        // still apply once this one replaces it under the same key.
        var style = new Style(typeof(Image), app.TryFindResource(typeof(Image)) as Style);
        style.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, (RoutedEventHandler)((sender, _) =>
        {
            // GetValue creates at most one Player per Image; Attach ignores repeated Loaded events
            // until Unloaded has detached it.
            if (sender is Image image) Players.GetValue(image, value => new Player(value)).Attach();
        })));
        app.Resources[typeof(Image)] = style;
    }

    /// <summary>
    /// Preflight runs first so that malformed or oversized GIFs throw before WPF decodes them. A
    /// positive width limits the decoded pixel width, and 0 keeps the natural size.
    /// </summary>
    public static BitmapImage Decode(byte[] bytes, int width = 0)
    {
        var cycles = Preflight(bytes);
        using var memory = new MemoryStream(bytes, false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (width > 0) image.DecodePixelWidth = width;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        // Non-GIF data and single-frame GIFs return here with no entry in Sources, so a Player
        // leaves them as still pictures.
        if (bytes.Length < 6 || bytes[0] != 'G' || bytes[1] != 'I' || bytes[2] != 'F') return image;

        // The BitmapImage has already read this stream, so it is rewound before the GIF decoder
        // reads it again.
        memory.Position = 0;
        var decoder = new GifBitmapDecoder(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count < 2) return image;
        if (decoder.Frames.Count > 128) throw new InvalidDataException("Choose a GIF with no more than 128 frames.");

        var metadata = decoder.Metadata;
        var logicalWidth = Value(metadata, "/logscrdesc/Width", image.PixelWidth);
        var logicalHeight = Value(metadata, "/logscrdesc/Height", image.PixelHeight);
        if (logicalWidth <= 0 || logicalHeight <= 0 || logicalWidth > 8192 || logicalHeight > 8192 ||
            (long)logicalWidth * logicalHeight * decoder.Frames.Count > 64_000_000) throw new InvalidDataException("This GIF is too large to animate safely.");
        // Caps the frame width so all frames together stay near 16 million pixels. Example: 100
        // frames of 500x500 gives sqrt(16e6/100) = 400, so each frame is scaled to 400 wide; 16
        // frames give 1000, which is under 1024, and a 500-wide GIF is then left unscaled.
        width = Math.Min(width > 0 ? width : 1024, Math.Max(1, (int)Math.Sqrt(16_000_000.0 / decoder.Frames.Count * logicalWidth / logicalHeight)));

        // BGRA copy of the whole logical screen, onto which each frame is drawn in turn so that
        // partial frames build on earlier ones.
        var canvas = new byte[checked(logicalWidth * logicalHeight * 4)];
        var images = new List<BitmapSource>();
        var delays = new List<TimeSpan>();
        foreach (var rawFrame in decoder.Frames)
        {
            var frameMetadata = rawFrame.Metadata as BitmapMetadata;
            var left = Value(frameMetadata, "/imgdesc/Left", 0);
            var top = Value(frameMetadata, "/imgdesc/Top", 0);
            var disposal = Value(frameMetadata, "/grctlext/Disposal", 0);
            // Disposal 3 means "restore previous", so the canvas is saved before this frame draws
            // and put back after the frame is captured.
            var background = disposal == 3 ? (byte[])canvas.Clone() : null;
            var converted = new FormatConvertedBitmap(rawFrame, PixelFormats.Bgra32, null, 0);
            var pixels = new byte[checked(rawFrame.PixelWidth * rawFrame.PixelHeight * 4)];
            converted.CopyPixels(pixels, rawFrame.PixelWidth * 4, 0);
            // The bounds in both loops clip any part of a frame that lies beyond the logical
            // screen.
            for (var y = 0; y < rawFrame.PixelHeight && y + top < logicalHeight; y++)
            {
                for (var x = 0; x < rawFrame.PixelWidth && x + left < logicalWidth; x++)
                {
                    var source = (y * rawFrame.PixelWidth + x) * 4;
                    var target = ((y + top) * logicalWidth + x + left) * 4;
                    // Fully transparent pixels are skipped, so the earlier content shows through
                    // them.
                    if (pixels[source + 3] != 0) Buffer.BlockCopy(pixels, source, canvas, target, 4);
                }
            }
            var visible = BitmapSource.Create(logicalWidth, logicalHeight, 96, 96, PixelFormats.Bgra32, null, canvas, logicalWidth * 4);
            if (width > 0 && logicalWidth > width)
            {
                // The same factor is used on both axes to keep the aspect ratio.
                var resized = new TransformedBitmap(visible, new ScaleTransform((double)width / logicalWidth, (double)width / logicalWidth));
                var scaled = new byte[resized.PixelWidth * resized.PixelHeight * 4];
                resized.CopyPixels(scaled, resized.PixelWidth * 4, 0);
                visible = BitmapSource.Create(resized.PixelWidth, resized.PixelHeight, 96, 96, PixelFormats.Bgra32, null, scaled, resized.PixelWidth * 4);
            }
            visible.Freeze();
            images.Add(visible);
            // GIF delays are in hundredths of a second: 5 gives 50 ms, 0 or 1 is raised to 20 ms,
            // and a missing value gives 100 ms.
            delays.Add(TimeSpan.FromMilliseconds(Math.Max(20, Value(frameMetadata, "/grctlext/Delay", 10) * 10)));
            // Disposal 2 clears this frame's rectangle to transparent after it is captured. The
            // Min keeps the cleared width inside the right edge of the canvas.
            if (disposal == 2)
            {
                for (var y = 0; y < rawFrame.PixelHeight && y + top < logicalHeight; y++)
                    Array.Clear(canvas, ((y + top) * logicalWidth + left) * 4, Math.Max(0, Math.Min(rawFrame.PixelWidth, logicalWidth - left)) * 4);
            }
            else if (background is not null) canvas = background;
        }
        Sources.Add(image, new Frames([.. images], [.. delays], cycles));
        return image;
    }

    /// <summary>
    /// Walks the GIF block structure without decoding any pixels, applying the same size and frame
    /// limits as Decode. Returns 1 for non-GIF data or when there is no loop extension, 0 for
    /// endless looping, and otherwise the number of plays.
    /// </summary>
    private static int Preflight(byte[] bytes)
    {
        if (bytes.Length < 6 || bytes[0] != 'G' || bytes[1] != 'I' || bytes[2] != 'F') return 1;
        if (bytes.Length < 13 || bytes.Length > LocalAttachments.MaximumBytes) throw new InvalidDataException("Choose a valid GIF up to 10 MB.");
        var logicalWidth = Word(6);
        var logicalHeight = Word(8);
        var count = 0;
        var offset = 13;
        var cycles = 1;
        if (logicalWidth <= 0 || logicalHeight <= 0 || logicalWidth > 8192 || logicalHeight > 8192) throw new InvalidDataException("This GIF is too large to animate safely.");
        // A global colour table takes 3*2^(n+1) bytes; for example, low bits of 7 give 768 bytes.
        if ((bytes[10] & 0x80) != 0) offset += 3 * (1 << ((bytes[10] & 7) + 1));
        while (offset < bytes.Length)
        {
            var type = bytes[offset++];
            if (type == 0x3B) break;
            if (type == 0x21)
            {
                Need(1);
                var label = bytes[offset++];
                // Matches an 11-byte application identifier followed by a 3-byte sub-block with id
                // 1; the little-endian loop count comes right after it. A stored count of 2 gives
                // 3 plays.
                if (label == 0xFF && offset + 17 <= bytes.Length && bytes[offset] == 11 &&
                    Encoding.ASCII.GetString(bytes, offset + 1, 11) is "NETSCAPE2.0" or "ANIMEXTS1.0" &&
                    bytes[offset + 12] == 3 && bytes[offset + 13] == 1)
                {
                    var loops = Word(offset + 14);
                    cycles = loops == 0 ? 0 : loops + 1;
                }
                // The offset still points at the application block's size byte, so Blocks skips
                // the identifier and all the sub-blocks after it.
                Blocks();
                continue;
            }
            // Only extensions, image descriptors and the trailer are accepted at this level.
            if (type != 0x2C) throw new InvalidDataException("This GIF is not valid.");
            Need(9);
            var frameX = Word(offset); var frameY = Word(offset + 2);
            var frameWidth = Word(offset + 4); var frameHeight = Word(offset + 6);
            var packed = bytes[offset + 8];
            offset += 9;
            // Each frame must lie inside the logical screen, and the frame count and the total
            // pixels across all frames are checked as they grow.
            if (frameWidth <= 0 || frameHeight <= 0 || frameX + frameWidth > logicalWidth || frameY + frameHeight > logicalHeight ||
                ++count > 128 || (long)logicalWidth * logicalHeight * count > 64_000_000) throw new InvalidDataException("This GIF is too large to animate safely. Choose a smaller GIF.");
            if ((packed & 0x80) != 0) offset += 3 * (1 << ((packed & 7) + 1));
            // Skips the LZW minimum code size byte that comes before the image data sub-blocks.
            Need(1);
            offset++;
            Blocks();
        }
        if (count == 0) throw new InvalidDataException("This GIF has no image frames.");
        return cycles;

        int Word(int start) => bytes[start] | (bytes[start + 1] << 8);
        // Every read is checked against the buffer end, so truncated data throws instead of
        // reading past the array.
        void Need(int count) { if (offset + count > bytes.Length) throw new InvalidDataException("This GIF is incomplete."); }
        // Skips length-prefixed sub-blocks until it reaches the zero-length terminator.
        void Blocks()
        {
            while (true)
            {
                Need(1);
                byte length = bytes[offset++];
                if (length == 0) return;
                Need(length);
                offset += length;
            }
        }
    }

    /// <summary>
    /// Returns the fallback when the metadata or the value is missing, or when the query or the
    /// conversion throws.
    /// </summary>
    private static int Value(BitmapMetadata? metadata, string path, int fallback)
    {
        try { return metadata?.GetQuery(path) is { } value ? Convert.ToInt32(value) : fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// False when the image lies wholly outside any enclosing ScrollViewer's visible area or its
    /// transform fails; true when there is no ScrollViewer.
    /// </summary>
    private static bool InViewport(Image image)
    {
        for (var parent = System.Windows.Media.VisualTreeHelper.GetParent(image); parent is not null; parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
            if (parent is ScrollViewer viewer)
            {
                try
                {
                    var bounds = image.TransformToAncestor(viewer).TransformBounds(new Rect(image.RenderSize));
                    if (!bounds.IntersectsWith(new Rect(viewer.RenderSize))) return false;
                }
                catch { return false; }
            }
        return true;
    }

    private sealed record Frames(BitmapSource[] Images, TimeSpan[] Delays, int Cycles);

    private sealed class Player
    {
        private readonly Image image;
        private readonly DependencyPropertyDescriptor descriptor;
        private readonly DispatcherTimer timer = new(DispatcherPriority.Background);
        /// <summary>
        /// changing is set while Tick swaps the Source, so Changed ignores the player's own frame
        /// swaps instead of restarting playback.
        /// </summary>
        private bool attached, changing;
        private BitmapImage? source;
        private Frames? frames;
        private int index, completedCycles;

        public Player(Image image)
        {
            this.image = image;
            descriptor = DependencyPropertyDescriptor.FromProperty(Image.SourceProperty, typeof(Image));
        }

        public void Attach()
        {
            if (attached) return;
            attached = true;
            descriptor.AddValueChanged(image, Changed);
            image.Unloaded += Unloaded;
            image.IsVisibleChanged += Visibility;
            timer.Tick += Tick;
            Changed(null, EventArgs.Empty);
        }

        private void Visibility(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (image.IsVisible && frames is not null) timer.Start();
            else timer.Stop();
        }

        /// <summary>
        /// Any outside change to Source restarts from frame 0. The BitmapImage stays on screen as
        /// the first frame for the first delay.
        /// </summary>
        private void Changed(object? _, EventArgs __)
        {
            if (changing) return;
            timer.Stop();
            source = image.Source as BitmapImage;
            frames = null;
            index = completedCycles = 0;
            if (source is not null && Sources.TryGetValue(source, out frames))
            {
                timer.Interval = frames.Delays[0];
                if (image.IsVisible) timer.Start();
            }
        }

        private void Tick(object? _, EventArgs __)
        {
            if (frames is null || !image.IsVisible) { timer.Stop(); return; }
            var window = Window.GetWindow(image);
            // While the window is minimised or the image is scrolled out of view, the timer checks
            // every 250 ms without advancing. The frame delay comes back after the next step.
            if (window?.WindowState == WindowState.Minimized || !InViewport(image))
            {
                timer.Interval = TimeSpan.FromMilliseconds(250);
                return;
            }
            var next = (index + 1) % frames.Images.Length;
            // Each wrap back to frame 0 counts one play. With Cycles 3, the third wrap stops the
            // timer with the last frame showing; Cycles 0 loops forever.
            if (next == 0 && frames.Cycles > 0 && ++completedCycles >= frames.Cycles)
            {
                timer.Stop();
                return;
            }
            index = next;
            changing = true;
            try
            {
                // SetCurrentValue changes the shown value while keeping any binding or local value
                // on Source.
                image.SetCurrentValue(Image.SourceProperty, frames.Images[index]);
                timer.Interval = frames.Delays[index];
            }
            finally { changing = false; }
        }

        /// <summary>
        /// Undoes everything Attach set up, so the next Loaded can attach the Player again.
        /// </summary>
        private void Unloaded(object? _, RoutedEventArgs __)
        {
            timer.Stop();
            timer.Tick -= Tick;
            descriptor.RemoveValueChanged(image, Changed);
            image.Unloaded -= Unloaded;
            image.IsVisibleChanged -= Visibility;
            attached = false;
            // If a generated frame is showing, the original BitmapImage is put back so that a
            // later reload finds its frames in Sources again.
            if (frames is not null && source is not null && frames.Images.Contains(image.Source, null))
                image.SetCurrentValue(Image.SourceProperty, source);
            source = null;
            frames = null;
        }
    }
}
