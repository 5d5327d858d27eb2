/*
 * Draws a fixed 720×580 animated card celebrating a newly gained Pokémon entirely in OnRender,
 * with no timer of its own. The caller advances playback through SetTime and may supply the
 * portrait later through SetPicture; both store the value and invalidate, so every frame is a pure
 * function of Time, the card, the picture and the first flag. On that timeline the ball arcs in
 * during the first 1.15 s and wobbles from 1.3 to 2.6 s. From 2.65 s it fades into a portrait with
 * an expanding ring, confetti and captions.
 */
using System.Text.Json;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SizeToContent = System.Windows.SizeToContent;
using TextAlignment = System.Windows.TextAlignment;

namespace Valbenix.Desktop;

public sealed class PokemonCelebrationStage : FrameworkElement
{
    readonly PokemonCard card;
    ImageSource? picture;
    /// <summary>
    /// Picks the wording for a very first Pokémon rather than a later addition to the collection.
    /// </summary>
    readonly bool first;
    public double Time { get; private set; }
    public double Duration => 7.4;
    readonly Brush cyan = new SolidColorBrush(Color.FromRgb(129, 226, 250)), muted = new SolidColorBrush(Color.FromRgb(186, 201, 224));
    public PokemonCelebrationStage(PokemonCard card, ImageSource? picture, bool first)
    { this.card = card; this.picture = picture; this.first = first; Width = 720; Height = 580; ClipToBounds = true; }
    /// <summary>
    /// Values outside the timeline are pinned, so SetTime(9) stores 7.4 and SetTime(-1) stores 0.
    /// </summary>
    public void SetTime(double value) { Time = Math.Clamp(value, 0, Duration); InvalidateVisual(); }
    public void SetPicture(ImageSource? value) { picture = value; InvalidateVisual(); }
    static double Unit(double v) => Math.Clamp(v, 0, 1);
    /// <summary>
    /// Smoothstep on the clamped input: 0.25 gives 0.15625 and 0.5 gives 0.5, so motion starts and
    /// ends slowly.
    /// </summary>
    static double Ease(double v) { v = Unit(v); return v * v * (3 - 2 * v); }
    void Label(DrawingContext d, string text, double y, double size, Brush color, bool bold = false)
    {
        // The 664-wide box starting at x=28 is centered on x=360, the same column as the ball and
        // portrait; longer text wraps inside it.
        const double insetX = 28, insetWidth = 664;
        var f = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip) { TextAlignment = TextAlignment.Center, MaxTextWidth = insetWidth };
        d.DrawText(f, new Point(insetX, y));
    }
    /// <summary>
    /// Any ball name not listed, including a misspelling, is drawn in crimson.
    /// </summary>
    static Color BallColor(string ball) => ball switch {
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
    void Ball(DrawingContext d, double x, double y, double rotation, double opacity)
    {
        // The translate is pushed before the rotate, so the shapes below, drawn around the origin,
        // spin about the ball's own center and then move to (x, y).
        d.PushOpacity(opacity); d.PushTransform(new TranslateTransform(x, y)); d.PushTransform(new RotateTransform(rotation));
        d.DrawEllipse(new RadialGradientBrush(Color.FromArgb(130, 85, 200, 255), Colors.Transparent), null, new Point(), 92, 92);
        var outline = new SolidColorBrush(Color.FromRgb(14, 25, 43));
        d.DrawEllipse(Brushes.White, new Pen(outline, 5), new Point(), 48, 48);
        // A small clockwise arc from (-48,0) to (48,0) closes into the upper half-disc, where the
        // accent stripes sit.
        var half = new StreamGeometry(); using (var c = half.Open())
        { c.BeginFigure(new Point(-48, 0), true, true); c.ArcTo(new Point(48, 0), new Size(48, 48), 0, false, SweepDirection.Clockwise, true, false); }
        d.DrawGeometry(new SolidColorBrush(BallColor(card.Ball)), null, half);
        if (card.Ball is "Great Ball" or "Ultra Ball" or "Quick Ball")
        {
            var accent = card.Ball == "Great Ball" ? Brushes.Crimson : card.Ball == "Ultra Ball" ? Brushes.Black : Brushes.Gold;
            d.DrawLine(new Pen(accent, 9), new Point(-28, -32), new Point(-18, -3));
            d.DrawLine(new Pen(accent, 9), new Point(28, -32), new Point(18, -3));
        }
        d.DrawLine(new Pen(outline, 6), new Point(-48, 0), new Point(48, 0));
        d.DrawEllipse(Brushes.White, new Pen(outline, 5), new Point(), 15, 15);
        d.DrawEllipse(cyan, null, new Point(), 8, 8);
        // Small editorial highlight to keep the art from looking like a flat token.
        d.DrawEllipse(new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)), null, new Point(-19, -29), 9, 5);
        // Three pops balance the opacity, translate and rotate pushes; a mismatch would leak these
        // into everything drawn afterwards.
        d.Pop(); d.Pop(); d.Pop();
    }
    protected override void OnRender(DrawingContext d)
    {
        // Crossfade weight: 0 until 2.65 s, eased to 1 by 3.75 s. It drives the ball fading out,
        // the portrait fading in and the glow brightening.
        double full = Ease((Time - 2.65) / 1.1);
        // A polished Pokédex backdrop. Every element is resolution-independent.
        d.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(13, 30, 55), Color.FromRgb(35, 20, 58), 45), null, new Rect(0, 0, 720, 580), 24, 24);
        // Glow alpha climbs from 60 to 120 as the portrait arrives.
        d.DrawEllipse(new RadialGradientBrush(Color.FromArgb((byte)(60 + 60 * full), 82, 186, 248), Colors.Transparent), null, new Point(360, 280), 300, 250);
        // Fourteen rays spaced π/7 apart cover the full circle and turn slowly at 0.025 rad per
        // second.
        for (int ray = 0; ray < 14; ray++) { double angle = ray * Math.PI / 7 + Time * .025; d.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb((byte)(8 + 19 * full), 190, 224, 255)), 18), new Point(360 + Math.Cos(angle) * 90, 280 + Math.Sin(angle) * 90), new Point(360 + Math.Cos(angle) * 430, 280 + Math.Sin(angle) * 430)); }
        // Multiplying by 137 and 71 modulo the area scatters the 25 dots at fixed spots (x 40–679,
        // y 126–445); each twinkles with alpha between 0.05 and 0.45.
        for (int dot = 0; dot < 25; dot++) { int x=40+(dot*137)%640,y=126+(dot*71)%320; double a=.25+.2*Math.Sin(dot+Time*.8); d.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(a*255),180,222,255)),null,new Point(x,y),1.4,1.4); }
        Label(d, first ? "P O K É M A I L   /   A   N E W   A D V E N T U R E" : "P O K É M A I L   /   C O L L E C T I O N   P A R T Y", 26, 12, cyan, true);
        Label(d, first ? "Your very first Pokémon!" : "A new Pokémon joins you!", 62, 32, Brushes.White, true);

        // Two sequential focal moments: ball, then portrait. This is never a wall of simultaneous objects.
        if (full < 1)
        {
            // Travel runs from 0 to 1 over the first 1.15 s and stays at 1 afterwards.
            double travel = Ease(Time / 1.15);
            double wobble = Time is > 1.3 and < 2.6 ? Math.Sin((Time - 1.3) * 16) * 10 : 0;
            // Traced: travel 0 puts the ball at (80,375); 0.5 at (220,212.5), the top of the arc;
            // 1 at (360,280), the center.
            double x = 80 + (360 - 80) * travel; double y = 375 - 95*travel - 115*Math.Sin(travel * Math.PI);
            d.DrawEllipse(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), null, new Point(360, 366), 65, 11);
            // The spin unwinds from -220° to 0° as the ball lands; the wobble then rocks it, and 1
            // - full fades it during the crossfade.
            Ball(d, x, y, (1 - travel) * -220 + wobble, 1 - full);
        }
        if (full > 0)
        {
            // Slower than full (1.7 s), so the ring grows from radius 80 to 290 and fades out
            // after the portrait is fully visible.
            double focal = Ease((Time - 2.65) / 1.7);
            double ring = 80 + focal * 210; d.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(110 * (1 - focal)), 180, 240, 255)), 5), new Point(360, 280), ring, ring);
            // The portrait budget grows from 68.75 to 125 as full reaches 1.
            double pop = .55 + .45 * full; double size = 125 * pop;
            d.PushOpacity(full);
            // The pattern check skips zero-sized images, which would make the scale divide by
            // zero; without a picture, the name is drawn instead.
            if (picture is { Width: > 0, Height: > 0 })
            {
                // Fit the whole portrait rather than cropping a Pokémon's face or tail.
                double scale = (size * 2 - 16) / Math.Sqrt(picture.Width * picture.Width + picture.Height * picture.Height);
                double width = picture.Width * scale, height = picture.Height * scale;
                d.DrawImage(picture, new Rect(360 - width / 2, 280 - height / 2, width, height));
            }
            else Label(d, card.Name, 261, 26, Brushes.White, true);
            var colors = new[] { Colors.Crimson, Colors.DeepSkyBlue, Colors.White, Colors.Gold, Colors.MediumPurple };
            // Stepping each particle by 2.39996 rad spreads the 76 pieces evenly around the
            // portrait; distance varies by p % 7 so they form layers.
            for (int p = 0; p < 76; p++)
            {
                // Local progress runs from 2.65 s and reaches 1 at 7.4 s, the end of Duration,
                // while the squared term makes pieces drift downward.
                double angle = p * 2.39996; double local=Unit((Time-2.65)/4.75); double distance = 150 + local * (95 + (p % 7) * 18);
                double x = 360+Math.Cos(angle)*distance,y=270+Math.Sin(angle)*distance*.68+(local*local)*95;
                // Keep confetti beside and below the portrait; avoid accidentally burying its face/name.
                if (Math.Abs(x-360) < 139 && y>125 && y<455) continue;
                if (Math.Abs(x-360) < 315 && y>425) continue;
                // Each piece spins about its own top-left corner, alternating direction by parity,
                // and is popped right away so rotations do not accumulate.
                d.PushTransform(new RotateTransform(p*31+Time*(p%2==0?55:-55),x,y));
                d.DrawRoundedRectangle(new SolidColorBrush(colors[p%colors.Length]), null, new Rect(x,y,4+p%4,8+p%6),1,1); d.Pop();
            }
            Label(d, card.Name + "!", 433, 38, Brushes.White, true);
            Label(d, first ? "Your first partner. The start of your story." : "Welcome to your collection!", 491, 20, cyan);
            Label(d, first ? "Send messages. Make friends. Discover more Pokémon." : $"{card.Region} · Caught in a {card.Ball}", 535, 14, muted);
            // Ends the PushOpacity(full) opened before the portrait, so the fade covers the
            // portrait, confetti and captions.
            d.Pop();
        }
        else
        {
            // Reached only while full is 0, that is up to 2.65 s, when the ball is the sole focus.
            Label(d, Time < 1.2 ? "Your adventure is about to begin…" : "Someone special is waiting inside…", 442, 21, Brushes.White);
            Label(d, card.Ball, 490, 15, cyan);
        }
    }
}
