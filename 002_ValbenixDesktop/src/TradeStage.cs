/*
 * Draws a fixed 720×480 trade scene purely as a function of Time. SetTime clamps the value and
 * invalidates, and OnRender repaints everything from scratch. Three phases follow from Time: until
 * 1.5 s the two sprites shrink into their balls, until 3.5 s the balls swap along mirrored arcs,
 * and after that the incoming creature is revealed, with an added evolution sequence when its ids
 * differ. Sprite and Ball push and pop their own drawing state.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Valbenix.Desktop;

public sealed class TradeStage : FrameworkElement
{
    private readonly TradeTransfer outgoing;
    private readonly TradeTransfer incoming;
    private readonly ImageSource? sent;
    private readonly ImageSource? received;
    private readonly ImageSource? evolved;
    public double Time { get; private set; }

    /// <summary>
    /// Evolution lengthens the timeline by 2.2 s, which leaves room for the morph (4.7–6.2 s)
    /// before the final 0.25 s completion window.
    /// </summary>
    public double Duration => Evolves ? 7.2 : 5.0;

    /// <summary>
    /// The incoming transfer evolves when its Before and After ids differ. That choice sets
    /// Duration, the labels and which sprites the reveal draws.
    /// </summary>
    private bool Evolves => incoming.Before.Id != incoming.After.Id;
    private readonly Brush cyan = new SolidColorBrush(Color.FromRgb(0x5c, 0xe3, 0xf3));
    private readonly Brush violet = new SolidColorBrush(Color.FromRgb(0xbf, 0x96, 0xff));


    public TradeStage(TradeTransfer outgoing, TradeTransfer incoming, ImageSource? sent, ImageSource? received, ImageSource? evolved)
    {
        this.outgoing = outgoing;
        this.incoming = incoming;
        this.sent = sent;
        this.received = received;
        this.evolved = evolved;
        Width = 720;
        Height = 480;
        ClipToBounds = true;
    }

    public void SetTime(double time)
    {
        // Clamping keeps Time within 0..Duration, so callers may pass any value. InvalidateVisual
        // then reruns OnRender with the new time.
        Time = Math.Clamp(time, 0, Duration);
        InvalidateVisual();
    }

    private static double Unit(double value) { return Math.Clamp(value, 0, 1); }

    /// <summary>
    /// This is smoothstep, 3u² − 2u³, on the clamped input: 0→0, 0.25→0.15625, 0.5→0.5 and 1→1, so
    /// motion starts and stops slowly.
    /// </summary>
    private static double Ease(double value)
    {
        double unit = Unit(value);
        return unit * unit * (3 - 2 * unit);
    }

    private void Label(DrawingContext dc, string value, double y, double size, Brush brush)
    {
        FormattedText text = new(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = 680, TextAlignment = TextAlignment.Center };
        dc.DrawText(text, new Point(20, y));
    }

    private void Sprite(DrawingContext dc, ImageSource? image, double x, double y, double size, double opacity = 1, bool silhouette = false)
    {
        dc.PushOpacity(Unit(opacity));
        double width = size, height = size;
        // The longer side is scaled to size and the aspect ratio is kept. For example, a 96×64
        // image at size 180 gives ratio 1.875 and a 180×120 rectangle centred on (x, y).
        if (image is not null && image.Width > 0 && image.Height > 0)
        {
            double ratio = size / Math.Max(image.Width, image.Height);
            width = image.Width * ratio;
            height = image.Height * ratio;
        }
        Rect rectangle = new(x - width / 2, y - height / 2, width, height);
        // Without an image, a cyan ring of radius 0.3×size is drawn instead.
        if (image is not null)
        {
            if (silhouette)
            {
                dc.PushOpacityMask(new ImageBrush(image) { Stretch = Stretch.Uniform });
                dc.DrawRectangle(Brushes.White, null, rectangle);
                dc.Pop();
            }
            else dc.DrawImage(image, rectangle);
        }
        else dc.DrawEllipse(null, new Pen(cyan, 2), new Point(x, y), size * 0.3, size * 0.3);
        dc.Pop();
    }

    private static Color BallColor(string ball) => ball switch
    {
        "Great Ball" => Colors.RoyalBlue,
        "Ultra Ball" => Colors.Gold,
        "Master Ball" => Colors.MediumPurple,
        "Heal Ball" => Colors.HotPink,
        "Net Ball" => Colors.Teal,
        "Dive Ball" => Colors.DeepSkyBlue,
        "Nest Ball" => Colors.ForestGreen,
        "Dusk Ball" => Colors.DarkGreen,
        "Luxury Ball" => Colors.DimGray,
        "Premier Ball" => Colors.White,
        "Quick Ball" => Colors.DodgerBlue,
        "Timer Ball" => Colors.OrangeRed,
        "Repeat Ball" => Colors.DarkOrange,
        _ => Colors.Crimson
    };

    /// <summary>
    /// All shapes are drawn around the origin after the translate and rotate. The three pushes are
    /// matched by the three pops at the end.
    /// </summary>
    private void Ball(DrawingContext dc, string kind, Point position, double angle, double opacity = 1)
    {
        dc.PushOpacity(opacity);
        dc.PushTransform(new TranslateTransform(position.X, position.Y));
        dc.PushTransform(new RotateTransform(angle));
        RadialGradientBrush shine = new(Color.FromArgb(95, 110, 220, 255), Colors.Transparent);
        dc.DrawEllipse(shine, null, new Point(), 43, 43);
        dc.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(25,35,52)), 3), new Point(), 23, 23);
        // In y-down coordinates, a clockwise arc from the left rim to the right rim passes over
        // the top. Only the upper half takes the ball colour, and the white circle beneath shows
        // as the lower half.
        StreamGeometry upperHalf = new();
        using (StreamGeometryContext context = upperHalf.Open())
        {
            context.BeginFigure(new Point(-23,0), true, true);
            context.ArcTo(new Point(23,0), new Size(23,23), 0, false, SweepDirection.Clockwise, true, false);
        }
        dc.DrawGeometry(new SolidColorBrush(BallColor(kind)), null, upperHalf);
        if (kind == "Ultra Ball" || kind == "Quick Ball")
        {
            dc.DrawLine(new Pen(Brushes.Gold, 5), new Point(-14,-15), new Point(-8,-2));
            dc.DrawLine(new Pen(Brushes.Gold, 5), new Point(14,-15), new Point(8,-2));
        }
        if (kind == "Great Ball")
        {
            dc.DrawLine(new Pen(Brushes.Crimson, 5), new Point(-14,-16), new Point(-11,-3));
            dc.DrawLine(new Pen(Brushes.Crimson, 5), new Point(14,-16), new Point(11,-3));
        }

        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(25,35,52)), 4), new Point(-23,0), new Point(23,0));
        dc.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(25,35,52)), 3), new Point(), 8, 8);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(216,235,245)), null, new Point(), 4, 4);
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(160,255,255,255)), null, new Point(-10,-13), 5, 3);
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(12,24,46), Color.FromRgb(24,18,48), 35), null, new Rect(0,0,720,480));
        dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(65,50,160,190), Colors.Transparent), null, new Point(360,225), 320, 220);
        for (int index = 0; index < 3; index++) dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(20,130,210,240)), 1), new Point(360,225), 100 + index * 58, 70 + index * 40);
        Label(dc, "P O K É M A I L   /   L I N K   T R A D E", 22, 13, cyan);
        // In this phase t stays 0 until 0.5 s and reaches 1 at 1.4 s, so the sprites shrink and
        // fade while the balls fade in.
        if (Time < 1.5)
        {
            double t = Ease((Time - 0.5) / 0.9);
            Label(dc, t < 0.1 ? "A new adventure awaits" : "Returning to their Poké Balls", 65, 25, Brushes.White);
            // The +4 keeps the size above zero. At t = 1 a sprite is 4 wide and fully transparent.
            Sprite(dc, sent, 160, 220, 180 * (1 - t) + 4, 1 - t);
            Sprite(dc, received, 560, 220, 180 * (1 - t) + 4, 1 - t);
            Ball(dc, outgoing.Before.Ball, new Point(160,220), 0, t);
            Ball(dc, incoming.Before.Ball, new Point(560,220), 0, t);
            Label(dc, outgoing.Before.Name + "   ⇄   " + incoming.Before.Name, 365, 21, Brushes.White);
            Label(dc, "Both trainers confirmed", 409, 15, new SolidColorBrush(Color.FromRgb(175,192,217)));
        }
        else if (Time < 3.5)
        {
            // Over two seconds the outgoing ball arcs up from x 160 to 560 while the incoming ball
            // arcs down the other way. Each is 95 off the line at t = 0.5.
            double t = Ease((Time - 1.5) / 2);
            Label(dc, "Making the exchange", 65, 25, Brushes.White);
            // Fifteen dots lag t by 0.012 each. Drawing from trail 14 to trail 0 puts the
            // brightest dot (alpha 100) on top and the faintest (alpha 6) beneath.
            for (int trail = 14; trail >= 0; trail--)
            {
                double u = Unit(t - trail * 0.012);
                byte alpha = (byte)(100 * (1 - trail / 15.0));
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(alpha, 92, 227, 243)), null, new Point(160 + 400 * u, 220 - 95 * Math.Sin(Math.PI * u)), 4, 4);
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(alpha, 191, 150, 255)), null, new Point(560 - 400 * u, 220 + 95 * Math.Sin(Math.PI * u)), 4, 4);
            }
            Ball(dc, outgoing.Before.Ball, new Point(160 + 400 * t, 220 - 95 * Math.Sin(Math.PI * t)), t * 300);
            Ball(dc, incoming.Before.Ball, new Point(560 - 400 * t, 220 + 95 * Math.Sin(Math.PI * t)), -t * 300);
            Label(dc, outgoing.Before.Name + "   ⇄   " + incoming.Before.Name, 365, 21, Brushes.White);
        }
        else
        {
            // t fades the arrival in over 0.8 s. complete begins at 6.95 s with evolution and at
            // 4.75 s without.
            double t = Ease((Time - 3.5) / 0.8);
            double morph = Evolves ? Ease((Time - 4.7) / 1.5) : 0;
            bool complete = Time >= Duration - 0.25;
            Label(dc, complete ? "Trade complete" : Evolves && Time > 4.5 ? "What? " + incoming.Before.Name + " is evolving!" : "Welcome, " + incoming.Before.Name + "!", 65, 25, Brushes.White);
            // The pulse rises from 4.4 s to a peak of 1 at 5.65 s and falls back to 0 at 6.9 s. It
            // is forced to 0 once complete.
            double pulse = Evolves && Time > 4.4 && !complete ? Math.Sin(Unit((Time - 4.4) / 2.5) * Math.PI) : 0;
            dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb((byte)(80 + 100 * pulse), 155, 220, 255), Colors.Transparent), null, new Point(360,225), 130 + 45 * pulse, 130 + 45 * pulse);
            if (Evolves)
            {
                // The original sprite fades out as morph grows and is drawn as a silhouette while
                // pulse exceeds 0.35, as the evolved sprite fades in on top.
                Sprite(dc, received, 360, 225, 155 + 10 * pulse, t * (1 - morph), pulse > .35);
                Sprite(dc, evolved, 360, 225, 160 + 20 * morph, morph);
            }
            else Sprite(dc, received, 360, 225, 160 + 20 * t, t);
            // Twenty-eight stars are spaced evenly on an ellipse flattened to 0.8 and rotate at
            // 0.35 rad per second. Their radius widens by 70 as t rises, stepped by star % 4.
            for (int star = 0; star < 28; star++)
            {
                double angle = star * Math.PI * 2 / 28 + Time * .35;
                double radius = 90 + 70 * t + (star % 4) * 12;
                byte alpha = (byte)(130 * t * (.5 + .5 * Math.Sin(star + Time * 2)));
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(alpha, 180, 230, 255)), null, new Point(360 + Math.Cos(angle) * radius, 225 + Math.Sin(angle) * radius * .8), (star % 3) + 1, (star % 3) + 1);
            }
            Label(dc, Evolves ? incoming.Before.Name + "  →  " + incoming.After.Name : incoming.After.Name, 365, 24, Brushes.White);
            Label(dc, complete ? incoming.After.Name + " joined your collection!" : Evolves ? "A new form. The same companion." : "Arriving in your collection", 410, 16, cyan);
        }
    }
}
