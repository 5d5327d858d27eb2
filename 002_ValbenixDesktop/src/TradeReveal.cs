/*
 * Hosts the trade animation. A Viewbox scales a fixed-size TradeStage above a button row, and
 * while the control is loaded a Stopwatch feeds elapsed seconds to the stage on each rendering
 * frame until it reaches Duration. The skip button first jumps to the end and raises Finished only
 * on a second click. Music starts once, at 3.5 seconds, on skip, or straight away when motion is
 * disallowed, and is disposed on unload.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valbenix.Desktop;

public sealed class TradeReveal : Grid
{
    private readonly TradeStage stage;
    private readonly Button close = new() { Content = "Skip animation", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 18), Padding = new Thickness(24, 10, 24, 10) };
    private readonly Stopwatch clock = new();
    private readonly Func<IDisposable>? playMusic;
    private IDisposable? music;
    /// <summary>
    /// This stays true after the first start, so BeginMusic never invokes the factory twice for one
    /// instance.
    /// </summary>
    private bool musicStarted;

    public TradeReveal(TradeTransfer outgoing, TradeTransfer incoming, ImageSource? sent, ImageSource? received, ImageSource? evolved, Func<IDisposable>? playMusic = null)
    {
        this.playMusic = playMusic;
        Background = new SolidColorBrush(Color.FromRgb(9, 16, 34));
        stage = new TradeStage(outgoing, incoming, sent, received, evolved);
        Children.Add(new Viewbox { Child = stage, Stretch = Stretch.Uniform, Margin = new Thickness(12, 12, 12, 64) });
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 18) };
        close.Margin = new Thickness(4, 0, 4, 0);
        Button done = new() { Content = "Done Trading", Padding = new Thickness(24, 10, 24, 10), Margin = new Thickness(4, 0, 4, 0) };
        done.Click += (_, _) => DoneTrading?.Invoke();
        actions.Children.Add(close);
        actions.Children.Add(done);
        Children.Add(actions);
        close.Click += (_, _) =>
        {
            // Comparing against Duration works because SetTime clamps, so Time equals Duration
            // exactly once the end is reached.
            if (stage.Time < stage.Duration)
            {
                stage.SetTime(stage.Duration);
                BeginMusic();
                clock.Stop();
                // Detaching the handler stops Frame from pulling the time back to the clock on the
                // next frame.
                CompositionTarget.Rendering -= Frame;
                close.Content = "Back to Trade";
                return;
            }
            Finished?.Invoke();
        };
        Loaded += (_, _) =>
        {
            // With animations off, the final frame is shown at once and no per-frame handler is
            // attached.
            if (!MotionPolicy.Current.AnimationsAllowed)
            {
                stage.SetTime(stage.Duration);
                BeginMusic();
                close.Content = "Back to Trade";
                return;
            }
            clock.Restart();
            CompositionTarget.Rendering += Frame;
        };
        Unloaded += (_, _) =>
        {
            clock.Stop();
            CompositionTarget.Rendering -= Frame;
            music?.Dispose(); music = null;
        };
    }

    public event Action? Finished;

    public event Action? DoneTrading;

    private void BeginMusic()
    {
        if (musicStarted) return;
        musicStarted = true;
        music = playMusic?.Invoke();
    }

    private void Frame(object? sender, EventArgs e)
    {
        stage.SetTime(MotionPolicy.Current.AnimationsAllowed ? clock.Elapsed.TotalSeconds : stage.Duration);
        // At 3.5 seconds TradeStage ends the exchange phase and starts the reveal, so the music
        // begins with the arrival.
        if (stage.Time >= 3.5) BeginMusic();
        if (stage.Time >= stage.Duration)
        {
            clock.Stop();
            CompositionTarget.Rendering -= Frame;
            close.Content = "Back to Trade";
        }
    }

    public void PreviewAt(double seconds)
    {
        stage.SetTime(seconds);
    }
}
