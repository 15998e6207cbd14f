/*
 * Draws an animated vector scene chosen by an integer kind from 0 to 15. OnRender picks the base
 * layer: kind 0 is a plain sky fill, kind 2 is redrawn in full each frame by Aquarium, and every
 * other kind goes through Landscape, which reuses a frozen picture from PaintView and adds
 * animated overlays. OnRender then draws drifting particles and any click bursts on top. A
 * Stopwatch supplies the time t for all motion, and a 40 ms DispatcherTimer only forces repaints.
 * Run starts or stops both together from the pause flag, visibility and the host window's
 * minimized state.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorviVex;

/// <summary>A landscape drawn with vectors.</summary>
public sealed class Scenery : FrameworkElement
{
    /// <summary>
    /// Cached static backdrop for the current size; kind is readonly, so only a size change makes
    /// it stale.
    /// </summary>
    private DrawingGroup? still;
    /// <summary>
    /// RenderSize that the cached backdrop was built for.
    /// </summary>
    private Size extent;
    /// <summary>
    /// Draws the cached backdrop, then per-frame overlays for kinds 9, 13 and 15, all driven by t.
    /// </summary>
    private void Landscape(DrawingContext dc, double w, double h, double t)
    {
        // Rebuilds on first render or on resize; freezing the group lets each frame reuse it
        // without repainting PaintView.
        if (still is null || extent != RenderSize)
        {
            extent = RenderSize;
            still = new DrawingGroup();
            using (var bg = still.Open()) PaintView(bg, w, h);
            still.Freeze();
        }
        dc.DrawDrawing(still);
        if (kind == 9)
            for (var group = 0; group < 5; group++)
            {
                // Each of the five groups cycles 0 to 1 with a .27 phase offset; at t = 0, group 2
                // starts at .54. Opacity 1 - fade dims a burst as it grows.
                var fade = (group * .27 + t * .44) % 1;
                dc.PushOpacity(1 - fade);
                for (var point = 0; point < 20; point++)
                {
                    // The square root makes the ring grow fast at first and then slow down. The
                    // 30·fade² term adds a droop that speeds up as it falls.
                    var length = Math.Min(w, h) * .15 * Math.Sqrt(fade);
                    var angle = point * Math.PI / 10;
                    // Centers sit at .1w, .3w … .9w, with three vertical rows chosen by group % 3.
                    Point at = new(w * (.1 + .2 * group) + Math.Cos(angle) * length, h * (.2 + .22 * (group % 3)) + Math.Sin(angle) * length + 30 * fade * fade);
                    dc.DrawEllipse(neon[group], null, at, 2, 2);
                }
                dc.Pop();
            }
        if (kind == 13)
            for (var bar = 0; bar < 48; bar++)
            {
                // |sin·cos| lies in [0, 1], so bar heights stay between .1h and .31h.
                var pulse = h * (.1 + .21 * Math.Abs(Math.Sin(bar * .78 + t * 3) * Math.Cos(bar * .16 - t * 1.7)));
                // Bars are w/61 wide on a w/48 pitch, which leaves gaps. The extra 3 px pushes the
                // rounded lower corners past the bottom edge, where ClipToBounds cuts them off.
                dc.DrawRoundedRectangle(neon[bar % neon.Length], null, new(bar * w / 48, h - pulse, w / 61, pulse + 3), 3, 3);
            }
        if (kind == 15)
            for (var dot = 0; dot < 110; dot++)
            {
                // Two slow waves of different frequency give each of the 110 columns its own
                // drifting top edge.
                var y = h * (.2 + .12 * Math.Sin(dot * .063 + t * .6) + .09 * Math.Cos(dot * .11 + t * .4));
                dc.PushOpacity(.12 + .1 * Math.Sin(dot * .06 + t));
                // Columns 0–75 use one neon color and 76–109 another. Pushed opacity ranges from
                // .02 to .22.
                dc.DrawRoundedRectangle(neon[dot < 76 ? 2 : 4], null, new(w * dot / 110, y, w / 60, h * (.15 + .09 * Math.Cos(dot * .17 + t))), 8, 8);
                dc.Pop();
            }
    }

    /// <summary>
    /// Paints the parts of a scene that do not depend on time, once per size: the sky first, then
    /// one branch of shapes per group of kinds.
    /// </summary>
    private void PaintView(DrawingContext dc, double w, double h)
    {
        dc.DrawRectangle(skies[kind], null, new(0, 0, w, h));
        var shortSide = Math.Min(w, h);
        // Positions are fractions of w and h; radius is a fraction of the shorter side. Three glow
        // rings at 1.23, 1.46 and 1.69 times the radius go under the disc.
        void Disc(double x, double y, double radius, Brush color)
        {
            Point center = new(x * w, y * h);
            for (var ring = 1; ring <= 3; ring++) dc.DrawEllipse(glow, null, center, shortSide * radius * (1 + ring * .23), shortSide * radius * (1 + ring * .23));
            dc.DrawEllipse(color, null, center, shortSide * radius, shortSide * radius);
        }
        void Hills(double level, Brush color)
        {
            // Six ellipses at w/5 steps, so the last one is centered on the right edge. With a
            // vertical radius of .36h, the tops sit near level·h ± .05h; for level = .63, centers fall
            // around .99h.
            for (var hill = 0; hill < 6; hill++) dc.DrawEllipse(color, null, new(hill * w / 5, h * (level + .36 + .05 * Math.Sin(hill * 4 + level * 21))), w * .31, h * .36);
        }
        void Place(Geometry shape, double x, double y, double scale, Brush brush)
        {
            // Translate is pushed before scale so the shape's origin lands on (x, y). The pine,
            // palm and grass shapes have their base at y = 0, so they stand on that point. Both
            // pushes must be popped.
            dc.PushTransform(new TranslateTransform(x, y));
            dc.PushTransform(new ScaleTransform(scale, scale));
            dc.DrawGeometry(brush, null, shape);
            dc.Pop();
            dc.Pop();
        }
        // 120 faint dots; the fractional parts of dot·.382 and dot·.7123 scatter them, and radii
        // alternate between 1 and 2.
        if (kind is 6 or 8 or 9 or 10 or 13 or 15) for (var dot = 0; dot < 120; dot++) dc.DrawEllipse(mist, null, new(w * (dot * .382 % 1), h * (dot * .7123 % 1)), 1 + dot % 2, 1 + dot % 2);
        if (kind is 3 or 6 or 8 or 15)
        {
            // Kind 8 moves the disc to (.39w, .31h) to leave room for the tree on the right.
            Disc(kind == 8 ? .39 : .7, kind == 8 ? .31 : .22, .076, Brushes.Ivory);
            Hills(.63, UI.Paint("#484F89")); Hills(.72, UI.Paint("#233665"));
            // 24 pines at w/23 steps span exactly 0 to w. Since a pine is 100 units tall, heights
            // range from .11 to .26 of the shorter side.
            for (var tree = 0; tree < 24; tree++) Place(pine, w * tree / 23, h * .92, shortSide * (.0011 + .0015 * (tree * .472 % 1)), UI.Paint("#0A3453"));
            Hills(.83, kind == 6 ? UI.Paint("#20224F") : UI.Paint("#DEF4FF"));
            if (kind == 8)
            {
                // On short panels (h ≤ 280) the ground sits lower, at .88h instead of .74h. With
                // scale = .0054·shortSide, the tree is .54 of the shorter side tall.
                var scale = shortSide * .0054; double x = w * .69, ground = h > 280 ? h * .74 : h * .88;
                Place(pine, x, ground, scale, UI.Paint("#074F51"));
                for (var light = 0; light < 31; light++)
                {
                    var f = light / 31.0;
                    // f runs from 0 to 30/31. Lights climb from 92 scale units above ground down
                    // to about 7.7, and swing wider as they go, following the widening pine.
                    dc.DrawEllipse(neon[light % neon.Length], null, new(x + scale * (5 + f * 28) * Math.Sin(light * .72), ground - scale * (92 - 85 * f)), scale * 1.5, scale * 1.5);
                }
                // The pine's tip is 100 units up, so the star sits on top of it.
                Place(star, x, ground - 100 * scale, scale * 1.5, Brushes.Gold);
                for (var gift = 0; gift < 4; gift++)
                {
                    // Four gifts at offsets −2 to 1 times 16 units around the trunk, with
                    // alternate ones raised by 5 units.
                    double ox = x + (gift - 2) * scale * 16, oy = ground - scale * (8 + 5 * (gift % 2));
                    dc.DrawRoundedRectangle(neon[gift], null, new(ox, oy, scale * 14, scale * 14), 3, 3);
                    dc.DrawRectangle(Brushes.Ivory, null, new(ox + scale * 6, oy, scale * 2, scale * 14));
                }
                return;
            }
        }
        else if (kind is 9 or 11 or 12)
        {
            if (kind == 11) Disc(.7, .29, .15, Brushes.Orange);
            for (var building = 0; building < 29; building++)
            {
                // Building tops fall between .56h and .86h, and each building runs to the bottom
                // edge.
                var top = h * (.56 + .3 * (building * .386 % 1));
                dc.DrawRectangle(UI.Paint("#151434"), null, new(building * w / 29, top, w / 28, h - top));
                // Four windows per building, 14 px apart; the width is kept at 2 px or more on
                // narrow panels.
                for (var window = 0; window < 4; window++) dc.DrawRectangle(neon[(building + window) % neon.Length], null, new((building + .31) * w / 29, top + 7 + window * 14, Math.Max(2, w / 130.0), 4));
            }
            if (kind == 11)
            {
                Place(pine, w * .62, h, shortSide * .3 / 100, Brushes.Black);
                for (var crow = 0; crow < 4; crow++) Place(bird, w * (.5 + .09 * crow), h * (.2 + .09 * (crow % 3)), shortSide * .0025, Brushes.Black);
                return;
            }
        }
        else if (kind == 10)
        {
            // A disc with a thin ring; the ring ellipse is rotated −19° about the disc's own
            // center.
            Disc(.7, .4, .14, Blend("#FFBD64", "#E556B6"));
            dc.PushTransform(new RotateTransform(-19, w * .7, h * .4));
            dc.DrawEllipse(null, new(UI.Paint("#C9FFE8B4"), shortSide * .021), new(w * .7, h * .4), shortSide * .25, shortSide * .045);
            dc.Pop();
            Disc(.19, .7, .062, neon[2]);
            return;
        }
        else if (kind is 4 or 7 or 14)
        {
            // Kind 4 places the disc lower (.55h) than kinds 7 and 14 (.26h).
            Disc(.67, kind == 4 ? .55 : .26, .105, Brushes.LemonChiffon);
            if (kind == 7)
            {
                // Six clouds of three puffs each; the middle puff is taller.
                for (var cloud = 0; cloud < 6; cloud++) for (var puff = 0; puff < 3; puff++) dc.DrawEllipse(Brushes.White, null, new(w * (cloud * .183 + puff * .045), h * (.18 + cloud % 3 * .15)), shortSide * .062, shortSide * (puff == 1 ? .061 : .034));
                Hills(.7, UI.Paint("#6FCBA3")); Hills(.82, UI.Paint("#318D79"));
                return;
            }
            // The water band fills the bottom 39 % of the panel.
            dc.DrawRectangle(kind == 14 ? Blend("#14D5DB", "#1772A5") : Blend("#FE857F", "#5C388B"), null, new(0, .61 * h, w, .39 * h));
            // 65 flat ellipses, 1.4 px tall, scattered over the water as ripples.
            for (var wave = 0; wave < 65; wave++) dc.DrawEllipse(mist, null, new(w * (wave * .612 % 1), h * (.62 + .37 * (wave * .36 % 1))), shortSide * .042, 1.4);
            Hills(.87, kind == 14 ? Brushes.Wheat : UI.Paint("#332357"));
            if (kind == 14) { Place(palm, w * .79, h * .915, shortSide * .0036, UI.Paint("#075B61")); return; }
        }
        else if (kind is 1 or 5)
        {
            if (kind == 5)
            {
                // Invariant formatting keeps decimal points as dots in the path string; a culture
                // with comma decimals would make Geometry.Parse fail.
                dc.DrawGeometry(UI.Paint("#65395F"), null, Geometry.Parse(FormattableString.Invariant($"M{w},0 L{w},{h * .55} Q{w * .89},{h * .21} {w * .44},{h * .21} Q{w * .83},{h * .17} {w},0Z")));
                Hills(.79, UI.Paint("#E497BA")); Hills(.9, UI.Paint("#BC668D"));
            }
            for (var spot = 0; spot < 38; spot++)
            {
                double x = w * (spot * .618 % 1), y = h * (spot * .231 % 1);
                // Kind 1 draws hearts scaled from .002 to .010 of the shorter side.
                if (kind == 1) Place(heart, x, y, shortSide * (.002 + spot % 5 * .002), mist);
                else for (var petal = 0; petal < 5; petal++) dc.DrawEllipse(spot % 2 == 0 ? Brushes.Pink : Brushes.LavenderBlush, null, new(x + shortSide * .012 * Math.Sin(petal * 1.257), y + shortSide * .012 * Math.Cos(petal * 1.257)), shortSide * .011, shortSide * .011);
            }
        }
    }

    /// <summary>
    /// An angle of 90° makes the gradient run from top (a) to bottom (b).
    /// </summary>
    private static LinearGradientBrush Blend(string a, string b) => new(UI.Paint(a).Color, UI.Paint(b).Color, 90);

    public static readonly string[] Names = ["Clasic", "Inimi", "Acvariu", "Iarnă", "Apus", "Sakura", "Noapte", "Cer senin", "Crăciun", "Artificii", "Cosmos", "Halloween", "Furtună", "Disco", "Tropice", "Auroră polară"];
    /// <summary>
    /// Indexed by kind in PaintView, so kind must stay within 0–15.
    /// </summary>
    private static readonly Brush[] skies = [Blend("#F1EFF8", "#F1EFF8"), Blend("#FFC3DA", "#FF759D"), Blend("#B3F5F5", "#0077AC"), Blend("#558EC8", "#F1FBFF"), Blend("#6B4EAD", "#FF9C77"), Blend("#B2CFFF", "#FFE8EB"), Blend("#151C59", "#AE89D8"), Blend("#40A9F6", "#DEFAFF"), Blend("#081A46", "#32769A"), Blend("#140B3A", "#642367"), Blend("#0B113A", "#583494"), Blend("#331044", "#F07636"), Blend("#182D4D", "#7797AE"), Blend("#190936", "#712294"), Blend("#228BE3", "#FFF5AC"), Blend("#051636", "#206182")];
    /// <summary>
    /// Five accent brushes; every use indexes them modulo 5 or with a value below 5.
    /// </summary>
    private static readonly Brush[] neon = [UI.Paint("#FFB645"), UI.Paint("#FF6FAD"), UI.Paint("#5FFAE3"), UI.Paint("#FFF5BB"), UI.Paint("#BC9DFF")];
    /// <summary>
    /// The base is centered on the origin and the tip is at y = −100, which the star and light
    /// placement rely on.
    /// </summary>
    private static readonly Geometry pine = Geometry.Parse("M0,-100 L22,-61 13,-64 31,-33 20,-37 42,0 -42,0 -20,-37 -31,-33 -13,-64 -22,-61Z");
    private static readonly Geometry note = Geometry.Parse("M-3,3 V-6 L5,-8 V2 A3,2 0 1 1 3,0 V-5 L-1,-3 V5 A3,2 0 1 1 -3,3Z"), palm = Geometry.Parse("M0,0 Q-25,-58 3,-108 Q-17,-122 -52,-91 Q-46,-121 -6,-116 Q-28,-130 -45,-116 Q-29,-145 3,-122 Q5,-151 32,-148 Q16,-140 10,-121 Q46,-144 61,-107 Q40,-125 16,-112 Q54,-107 46,-76 Q34,-100 10,-106 Q-12,-55 11,0Z");
    private static readonly Pen rain = new(UI.Paint("#99EDF8FF"), 1.3), bubble = new(UI.Paint("#A0FFFFFF"), 1.15);
    private static readonly Brush mist = UI.Paint("#38FFFFFF"), light = UI.Paint("#2DFFFFFF"), shafts = Blend("#46FFFFFF", "#00FFFFFF"), glow = UI.Paint("#2DFFF6A7");
    private static readonly Geometry heart = Geometry.Parse("M0,6 C-2,4 -10,-1 -5,-5 Q-2,-7 0,-4 Q2,-7 5,-5 C10,-1 2,4 0,6Z");
    private static readonly Geometry star = Geometry.Parse("M0,-7 Q1,-1 6,0 Q1,1 0,7 Q-1,1 -6,0 Q-1,-1 0,-7Z");
    private static readonly Geometry leaf = Geometry.Parse("M0,6 Q-9,-3 -1,-6 L0,-4 2,-6 Q8,-2 0,6Z");
    private static readonly Geometry bird = Geometry.Parse("M-9,-3 Q-3,-4 0,1 Q4,-4 9,-3 Q3,-2 0,4 Q-4,-2 -9,-3Z");
    /// <summary>
    /// The ray is 105 units tall; Aquarium stretches it by h/112.
    /// </summary>
    private static readonly Geometry tail = Geometry.Parse("M-7,0 L-17,-6 Q-14,0 -17,6Z"), fin = Geometry.Parse("M-6,-4 Q-4,-11 4,-6 L6,-3Z"), stripe = Geometry.Parse("M-4,-5 Q-7,0 -4,5 L-1,6 Q-4,0 -1,-6Z"), grass = Geometry.Parse("M0,0 Q-11,-13 -3,-30 Q-5,-16 4,0Z"), ray = Geometry.Parse("M0,0 L26,0 3,105 -65,105Z");
    private static readonly Brush water = Blend("#B3F5F5", "#0077AC"), sand = Blend("#98DED9", "#2A9FAD");
    private static readonly Brush[] fish = [Blend("#FFDE5E", "#FF7729"), Blend("#FF9580", "#E53F66"), Blend("#FFF596", "#F4AB10"), Blend("#B7A1FF", "#6651D4")];
    private static readonly Brush[] plants = [UI.Paint("#097F87"), UI.Paint("#32BA99"), UI.Paint("#1B9998")];
    /// <summary>
    /// Read as particles[kind] only in Particle's default case, which is reached by kinds 1, 4, 5,
    /// 6 and 7.
    /// </summary>
    private static readonly Brush[] particles = [Brushes.White, UI.Paint("#FF427D"), Brushes.White, Brushes.White, UI.Paint("#72395B"), UI.Paint("#FFAACD"), UI.Paint("#FFF49B"), UI.Paint("#246D99")];

    /// <summary>
    /// Source of t for every animation. It is stopped together with the timer, so a paused scene
    /// resumes where it left off.
    /// </summary>
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Only triggers repaints; the positions come from clock, not from the tick count.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// At most five bursts, each kept for 1.3 s of clock time.
    /// </summary>
    private readonly List<(Point center, double birth)> bursts = [];
    public bool Paused { get; private set; }
    private readonly int kind;
    private readonly bool motion;
    private Window? window;

    public Scenery(int kind, bool motion, bool preview = false)
    {
        this.kind = kind;
        // Kind 0 and previews never animate. The early return below then leaves the element
        // unfocusable, with no tooltip and no handlers.
        this.motion = kind != 0 && motion && !preview;
        ClipToBounds = true;
        if (!this.motion) return;
        Focusable = true;
        Cursor = Cursors.Hand;
        Hint();
        // Each tick just invalidates; OnRender reads the clock to place everything.
        timer.Tick += (_, _) => InvalidateVisual();
        Loaded += (_, _) =>
        {
            // GetWindow can return null; Run then keeps the animation stopped.
            window = Window.GetWindow(this);
            if (window is not null) window.StateChanged += Run;
            Run(null, EventArgs.Empty);
        };
        Unloaded += (_, _) =>
        {
            if (window is not null) window.StateChanged -= Run;
            window = null;
            timer.Stop();
            clock.Stop();
        };
        // Hiding or showing the element re-evaluates whether to run.
        IsVisibleChanged += (_, _) => Run(null, EventArgs.Empty);
        MouseLeftButtonDown += (_, e) =>
        {
            Burst(e.GetPosition(this));
            e.Handled = true;
        };
        MouseRightButtonUp += (_, e) =>
        {
            Pause();
            e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Space)
            {
                Pause();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter fires a burst at the center of the panel, the keyboard counterpart of a
                // click.
                Burst(new(ActualWidth / 2, ActualHeight / 2));
                e.Handled = true;
            }
        };
    }

    private void Run(object? sender, EventArgs e)
    {
        // All four conditions must hold to run; any one failing stops both the clock and the
        // timer.
        if (!Paused && IsVisible && window is not null && window.WindowState != WindowState.Minimized)
        {
            clock.Start();
            timer.Start();
        }
        else { timer.Stop(); clock.Stop(); }
    }

    private void Hint() => ToolTip = Paused ? "Clic dreapta pentru reluare" : "Clic pentru efect • Clic dreapta pentru pauză";

    /// <summary>Starts or stops the animations.</summary>
    public void Pause()
    {
        // No effect when motion is off, so Paused stays false there.
        if (!motion) return;
        Paused = !Paused;
        Hint();
        Run(null, EventArgs.Empty);
    }

    public void Burst(Point p)
    {
        if (!motion || Paused) return;
        // When five bursts are active, the oldest is dropped first.
        if (bursts.Count == 5) bursts.RemoveAt(0);
        // Birth is stamped on the animation clock, so OnRender measures a burst's age in the same
        // time base.
        bursts.Add((p, clock.Elapsed.TotalSeconds));
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var (w, h, t) = (ActualWidth, ActualHeight, clock.Elapsed.TotalSeconds);
        // Skips drawing before layout gives the element a size.
        if (w <= 0 || h <= 0) return;
        if (kind == 0)
        {
            dc.DrawRectangle(skies[0], null, new(0, 0, w, h));
            return;
        }
        if (kind == 2) Aquarium(dc, w, h, t); else Landscape(dc, w, h, t);
        // Particle count per kind: 6 for kinds 4 and 7, 78 for kinds 3, 8 and 12, 50 for kinds 10
        // and 15, and 26 otherwise.
        var count = kind is 4 or 7 ? 6 : kind is 3 or 8 or 12 ? 78 : kind is 10 or 15 ? 50 : 26;
        for (var i = 0; i < count; i++)
        {
            // The i² term scatters starting phases. Speeds of .04 to .076 cycles/s mean one pass
            // takes about 13 to 25 s.
            var progress = (i * .7217 + i * i * .1374 + t * (.04 + i % 4 * .012)) % 1;
            // The modulo wraps each particle's column across the width, with a ±10 px sway.
            var x = (i * .38197 * w + Math.Sin(t + i) * 10 + w) % w;
            // Kinds 1, 2 and 13 rise; the others fall.
            var y = (kind is 1 or 2 or 13 ? 1 - progress : progress) * h;
            // Rain falls faster and slants: x moves left by .21 px per pixel of height, wrapping
            // at the edge.
            if (kind == 12) { y = ((progress + t * .65) % 1) * h; x = (x + w - .21 * y) % w; }
            // Kinds 4 and 7 fly right at 21 px/s in rows starting at .12h, .053h apart.
            if (kind is 4 or 7) { x = (i * .213 * w + t * 21) % w; y = h * (.12 + .053 * i) + 3 * Math.Sin(i + 2 * t); }
            // Kinds 6, 10 and 15 hold fixed rows and twinkle; opacity swings between .21 and .99.
            if (kind is 6 or 10 or 15) y = h * (.09 + .6 * (i * .341 % 1));
            dc.PushOpacity(kind is 6 or 10 or 15 ? .6 + .39 * Math.Sin(i + t * 2) : .82);
            // Size follows h/240, clamped to [.68, 1.8]; at h = 480 the factor is 1.8.
            Particle(dc, x, y, (.35 + .12 * (i % 5)) * Math.Clamp(h / 240, .68, 1.8), i + t);
            dc.Pop();
        }
        // Expired bursts are removed before drawing, so the fade below stays between 1 and 0.
        bursts.RemoveAll(b => t - b.birth > 1.3);
        foreach (var (center, birth) in bursts)
        {
            var age = t - birth;
            // Opacity falls linearly to 0 at 1.3 s while the ring grows 52 px per second.
            dc.PushOpacity(Math.Max(0, 1 - age / 1.3));
            dc.DrawEllipse(null, bubble, center, age * 52, age * 52);
            for (var spoke = 0; spoke < 14; spoke++)
            {
                // Steps of 2.4 rad spread the 14 spokes unevenly. Travel eases toward 28–58 px; 1
                // − e^(−3t) is about .98 at 1.3 s.
                var angle = spoke * 2.4;
                var travel = (1 - Math.Exp(-age * 3)) * (28 + 5 * (spoke % 7));
                // The vertical spread is squashed to .58. The −20t + 10t² term lifts sparks 10 px
                // by t = 1, then lets them fall. Size shrinks from 1.15 to .5.
                Particle(dc, center.X + Math.Cos(angle) * travel, center.Y + Math.Sin(angle) * travel * .58 - age * 20 + age * age * 10, 1.15 - age * .5, angle + age * 3);
            }
            dc.Pop();
        }
    }

    /// <summary>
    /// Draws one particle centered on the origin after translate, scale and a sway of ±12° (±80°
    /// for kind 5). The three pops match the three pushes.
    /// </summary>
    private void Particle(DrawingContext dc, double x, double y, double size, double phase)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new ScaleTransform(size, size));
        dc.PushTransform(new RotateTransform((kind == 5 ? 80 : 12) * Math.Sin(phase)));
        switch (kind)
        {
            case 2: dc.DrawEllipse(light, bubble, default, 5, 5); dc.DrawEllipse(Brushes.White, null, new(-2, -2), 1, 1); break;
            case 3 or 8: dc.DrawEllipse(Brushes.White, null, default, 2.3, 2.3); break;
            case 9 or 10 or 15: dc.DrawGeometry(Brushes.LemonChiffon, null, star); break;
            case 11: dc.DrawGeometry(Brushes.MidnightBlue, null, bird); break;
            case 12: dc.DrawLine(rain, new(0, 0), new(-2, 10)); break;
            // phase = i + t is never negative, so the index stays within 0–4, and the note's color
            // changes every second.
            case 13: dc.DrawGeometry(neon[(int)phase % neon.Length], null, note); break;
            case 14: dc.DrawEllipse(light, bubble, default, 4, 4); break;
            default: dc.DrawGeometry(particles[kind], null, kind == 1 ? heart : kind is 4 or 7 ? bird : kind == 5 ? leaf : star); break;
        }
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Redrawn in full every frame with no cache, because shafts, plants and fish all move with t.
    /// </summary>
    private void Aquarium(DrawingContext dc, double w, double h, double t)
    {
        dc.DrawRectangle(water, null, new(0, 0, w, h));
        // One light shaft per 122 px of width plus one, each swaying ±8 px.
        for (var shaft = 0; shaft < w / 122 + 1; shaft++)
        {
            dc.PushTransform(new TranslateTransform(55 + shaft * 122 + 8 * Math.Sin(t + shaft), 0));
            dc.PushTransform(new ScaleTransform(1, h / 112));
            dc.DrawGeometry(shafts, null, ray);
            dc.Pop();
            dc.Pop();
        }
        for (var dune = 0; dune < w / 130 + 2; dune++) dc.DrawEllipse(sand, null, new(dune * 130, h + 13 + 4 * Math.Sin(dune)), 105, 24);
        // A blade every 11 px; its height factor ranges from .36 to 1.24.
        for (var plant = 0; plant < w / 11; plant++)
        {
            var tall = .36 + .88 * ((plant * .377 + .19 * Math.Sin(plant * 6.02) + .2) % 1);
            dc.PushTransform(new TranslateTransform(plant * 11, h + 2));
            dc.PushTransform(new RotateTransform(22 * Math.Sin(plant * 3.5) + 8 * Math.Sin(t * 2 + plant)));
            // The vertical stretch follows h/90 but is capped at 4×.
            dc.PushTransform(new ScaleTransform(tall, tall * Math.Min(h / 90, 4)));
            dc.DrawGeometry(plants[plant % plants.Length], null, grass);
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
        // At least three fish, about one per 112 px, doubled when h > 280; w = 560, h = 300 gives
        // 10.
        var fishCount = Math.Max(3, (int)(w / 112)) * (h > 280 ? 2 : 1);
        for (var f = 0; f < fishCount; f++)
        {
            var dir = f % 2 == 0 ? 1 : -1;
            var wrapWidth = w + 120;
            var size = (.76 + .18 * (f % 4)) * Math.Clamp(h / 165, .62, 1.96);
            var speed = 20 + f % 3 * 8;
            // Fish wrap over w + 120 px and are shifted by −60 so they enter and leave fully
            // off-screen. Even-numbered fish swim right and odd ones left, at 20, 28 or 36 px/s.
            // With w = 400, 4 fish, f = 0 and t = 0: 71.5 − 60 = 11.5. Adding wrapWidth before the
            // final modulo corrects the negative remainders of left-moving fish.
            var x = ((f + .55) / fishCount * wrapWidth + dir * t * speed % wrapWidth + wrapWidth) % wrapWidth - 60;
            var y = h * (.15 + .66 * (f * .39 % 1)) + Math.Sin(t * 2 + f) * Math.Min(10, h * .05);
            dc.PushTransform(new TranslateTransform(x, y));
            // A negative x scale mirrors left-swimming fish.
            dc.PushTransform(new ScaleTransform(dir * size, size));
            dc.PushTransform(new RotateTransform(5 * Math.Cos(t * 2 + f)));
            var brush = fish[f % fish.Length];
            // Scaling about (−7, 0), where the tail meets the body, makes the tail flap in place.
            dc.PushTransform(new ScaleTransform(.8 + .25 * Math.Sin(9 * t + f), 1, -7, 0));
            dc.DrawGeometry(brush, null, tail);
            dc.Pop();
            dc.DrawGeometry(brush, null, fin);
            dc.DrawEllipse(brush, null, default, 11, 6.6);
            dc.DrawGeometry(Brushes.Ivory, null, stripe);
            dc.DrawEllipse(Brushes.White, null, new(5, -1), 2.6, 2.6);
            dc.DrawEllipse(Brushes.MidnightBlue, null, new(5.8, -1), 1.45, 1.5);
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
    }
}
