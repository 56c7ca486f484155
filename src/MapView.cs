/*
 * Draws a square or round map control in WPF from world data, the player's track, mates, tracked
 * AI and waypoints, plus a status line and an optional plan panel below it. OnRender first
 * rebuilds the per-shape outline geometries whenever the Data reference changes. It then lays the
 * static layers (background image, zones, water, food, labels) into a cached bitmap through
 * DrawStatic, and redraws that bitmap only when a cache key changes or the view centre leaves the
 * bitmap's slack. Moving markers are drawn directly on each frame. The screen-to-world mapping and
 * the waypoint screen positions from the last render are kept so that ToWorld and WaypointAt can
 * hit-test between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TelroTra;

/// <summary>
/// The live map: static layers cached in a bitmap that is redrawn only when its contents change or
/// the view moves past its margin; player, mates, AI and waypoints are drawn every frame.
/// </summary>
public class MapView : FrameworkElement
{
    /// <summary>
    /// Height in pixels reserved under the map square for the status text, and the offset at which
    /// the plan panel starts.
    /// </summary>
    public const double STATUS = 24;
    public BitmapSource? Image;
    public MapData? Data;
    public Config? Config;
    static readonly Pen MateRingGood = new(B(255, 48, 209, 88), 2.2);
    static readonly Pen MateRingMid = new(B(255, 255, 214, 10), 2.2);
    static readonly Pen MateRingLow = new(B(255, 255, 69, 58), 2.2);
    static readonly Pen MateRingTrack = new(B(110, 0, 0, 0), 2.2);
    static readonly Brush BleedFill = B(255, 220, 20, 40);
    // Last rendered mapping, for screen↔world (drag) — the view moves with you.
    double lastK, lastCx, lastCy;
    /// <summary>
    /// Screen point that world centre (lastCx, lastCy) was drawn at, saved together with lastK.
    /// </summary>
    Point lastC;
    /// <summary>
    /// Inverts the At mapping from OnRender, giving world = centre + (screen − lastC) / lastK. It
    /// returns null until a render has set lastK above zero.
    /// </summary>
    public Point? ToWorld(Point screen) => lastK > 0 ? new Point(
        lastCx + (screen.X - lastC.X) / lastK, lastCy + (screen.Y - lastC.Y) / lastK) : null;
    /// <summary>
    /// Hit-tests against the pinned positions recorded in the last render and returns the nearest
    /// waypoint within 11 pixels, or null if there is none.
    /// </summary>
    public Waypoint? WaypointAt(Point screen) =>
        drawnWaypoints.Where(w => (w.At - screen).Length <= 11).OrderBy(w => (w.At - screen).Length).Select(w => w.W).FirstOrDefault();
    public bool Interactive, FullMap;
    public const double GEAR_R = 13;
    static readonly Brush GearFill = Frozen(new SolidColorBrush(Color.FromArgb(220, 30, 34, 40)));
    /// <summary>
    /// Pixel height the caller reserves for the plan panel; it is subtracted from the height
    /// available to the map square.
    /// </summary>
    public double PanelH;
    /// <summary>Live food from a recent scan (caller sets); it replaces mapped food within reach of its centre.</summary>
    public List<Shape>? LiveFood;
    public Point LiveFoodAt;
    public double LiveFoodReach;
    /// <summary>
    /// Food filtering also depends on LiveFood and LiveFoodTime, which are not in the cache key, so
    /// changes to them only reach the screen after this counter changes.
    /// </summary>
    public int FoodVersion;                          // bump to invalidate the cache
    // Every AI I am tracking, with species colour (deterministic hash).
    static readonly Pen AIEdge = new(B(230, 0, 0, 0), 1);
    /// <summary>
    /// Species → brush memo filled lazily by AIBrush and shared by every instance.
    /// </summary>
    static readonly Dictionary<string, Brush> AIInk = new();
    static readonly Brush PanelGround = B(215, 12, 20, 18);
    static readonly Brush DoneInk = B(255, 120, 230, 150), WarnInk = B(255, 255, 179, 64),
        PlainInk = B(255, 210, 214, 210);
    static readonly Pen ZoneGuide = new(B(255, 255, 214, 10), 2) { DashStyle = new DashStyle([1, 2], 0) };
    static readonly Typeface PanelFace = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Typeface PanelBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    const double PAD = 8;
    /// <summary>
    /// Bitmap with a logical side of span pixels, holding the output of DrawStatic.
    /// </summary>
    RenderTargetBitmap? cache;                       // static layers, drawn around a world centre
    double cacheX, cacheY;                           // world centre the cache was drawn at
    static readonly Brush Ground = B(235, 9, 18, 15), ArrowFill = Brushes.White, Cone = B(70, 255, 255, 255),
        MateFill = B(255, 100, 210, 255), WaypointFill = B(255, 255, 59, 48);
    static readonly Brush WaterFill = B(120, 10, 132, 255), DeepFill = B(150, 0, 40, 140), MudFill = B(230, 160, 112, 60),
        RiverInk = B(220, 0, 208, 255), BeachInk = B(170, 255, 214, 10), WildFill = B(28, 255, 149, 0),
        WildInk = B(120, 255, 149, 0), CaveInk = B(220, 142, 140, 240);
    static readonly Dictionary<string, Color> ZoneColour = new()
    {
        ["patrol"] = Color.FromRgb(255, 55, 95),
        ["migration"] = Color.FromRgb(52, 199, 89),
        ["sanctuary"] = Color.FromRgb(100, 210, 255),
        ["safe"] = Color.FromRgb(255, 255, 255),
        ["noai"] = Color.FromRgb(255, 59, 48),
        ["aionly"] = Color.FromRgb(255, 45, 240),
    };
    // Zones drawn with a soft glow on their outside.
    static readonly HashSet<string> GlowZones = ["safe", "noai", "aionly"];
    static readonly Dictionary<string, Brush> FoodFill = new()
    {
        ["fruit"] = B(255, 255, 214, 10),
        ["plants"] = B(255, 48, 209, 88),
        ["mushroom"] = B(255, 255, 159, 10),
        ["juvenile"] = B(255, 191, 90, 242),
    };
    static readonly Pen Dark = new(B(255, 20, 20, 20), 1.5), Ring = new(B(220, 244, 178, 95), 2),
        RingActive = new(B(255, 87, 242, 135), 3);
    static readonly Pen GuidePen = new(Brushes.White, 2) { DashStyle = new DashStyle([3, 3], 0) };
    static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    static readonly Pen TextEdge = new(B(200, 0, 0, 0), 3);
    /// <summary>
    /// Freezes the shared pens so they become read-only and can be reused on every render; brushes
    /// made through B are already frozen.
    /// </summary>
    static MapView()
    {
        foreach (Freezable f in new Freezable[] { Dark, Ring, RingActive, GuidePen, TextEdge, ZoneGuide,
            MateRingGood, MateRingMid, MateRingLow, MateRingTrack })
            f.Freeze();
    }
    static Brush Frozen(Brush b) { b.Freeze(); return b; }
    /// <summary>
    /// Centre of the settings button for a square of side d: GEAR_R + 3 pixels in from the right
    /// edge and 16 pixels down.
    /// </summary>
    public static Point Gear(double d) => new(d - GEAR_R - 3, 16);
    /// <summary>
    /// Gives each species a stable colour by hashing its name with h = h·31 + c (overflow wraps)
    /// and mapping the hash to a hue sextant.
    /// </summary>
    static Brush AIBrush(string species)
    {
        if (AIInk.TryGetValue(species, out var b)) return b;
        // Vivid, distinct: hue spread, lifted at least 90 above black on every RGB channel.
        int h = 0;
        foreach (var c in species) unchecked { h = h * 31 + c; }
        // H is the hue in sextants (0–6), and xx is the rising or falling channel inside the
        // sextant. For "a", h is 97, H is about 1.617 and xx is about 0.383.
        double H = Math.Abs(h % 360) / 60.0, r = 0, g = 0, bl = 0, xx = 1 - Math.Abs(H % 2 - 1);
        if (H < 1) { r = 1; g = xx; } else if (H < 2) { r = xx; g = 1; }
        else if (H < 3) { g = 1; bl = xx; } else if (H < 4) { g = xx; bl = 1; }
        else if (H < 5) { r = xx; bl = 1; } else { r = 1; bl = xx; }
        // Each channel becomes 90 + 165·v, so every channel stays between 90 and 255. For "a" this
        // gives r 153, g 255, b 90.
        b = B(255, (byte)(90 + 165 * r), (byte)(90 + 165 * g), (byte)(90 + 165 * bl));
        AIInk[species] = b;
        return b;
    }
    /// <summary>Panel lines as formatted text (the Prime plan).</summary>
    List<FormattedText> PanelTexts(double width)
    {
        var texts = new List<FormattedText>();
        foreach (var line in Prime.Lines())
        {
            // Colour precedence is warning, then done, then header, then plain, so a line marked
            // both warn and done shows as a warning.
            var brush = line.Warn ? WarnInk : line.Done ? DoneInk : line.Header ? Brushes.White : PlainInk;
            // Headers use the bold face at 12.5 and the other lines use 11.5. Wrapping width is
            // the panel width minus both paddings, but never less than 50.
            var ft = new FormattedText(line.Text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, line.Header ? PanelBold : PanelFace, line.Header ? 12.5 : 11.5, brush, Dip)
            { MaxTextWidth = Math.Max(50, width - PAD * 2) };
            texts.Add(ft);
        }
        return texts;
    }
    /// <summary>
    /// Panel height is each line's height plus 1 pixel, plus padding above and below, which matches
    /// the spacing used when OnRender draws the lines. It is 0 when the panel is hidden.
    /// </summary>
    public double PanelHeight(double width) => !ShowPrime ? 0 : PanelTexts(width).Sum(t => t.Height + 1) + PAD * 2;
    /// <summary>
    /// Picks the nearest zone the plan still needs, measured by squared distance from the player. A
    /// candidate must have a needed category, must be a sanctuary or currently live, and must be
    /// neither counted nor occupied now.
    /// </summary>
    Shape? NeededZone()
    {
        // There is no guide without map data or a known position.
        if (Data == null || !Me.Has) return null;
        var kinds = Prime.NeededZones().ToList();
        if (kinds.Count == 0) return null;
        return Data.Zones
            .Where(z => kinds.Contains(z.Cat) && (z.Cat == "sanctuary" || Live.Contains(z.Id))
                && !Counted.Contains(z.Id) && !Here.Contains(z.Id))
            .OrderBy(z => Math.Pow(z.X - Me.X, 2) + Math.Pow(z.Y - Me.Y, 2)).FirstOrDefault();
    }
    /// <summary>
    /// Concatenates the layer flags into one string, so toggling any layer changes the cache key
    /// and forces a redraw. Without a config the key is empty.
    /// </summary>
    string LayerKey() => Config is { } c ? string.Concat(c.LayerZones, c.LayerWater, c.LayerRivers,
        c.LayerBeaches, c.LayerWildlife, c.LayerFood, c.LayerCaves, c.LayerRegions, c.LayerPlaces) : "";
    static Brush B(byte a, byte r, byte g, byte b) { var x = new SolidColorBrush(Color.FromArgb(a, r, g, b)); x.Freeze(); return x; }
    // Precomputed outlines in world coordinates, keyed by shape; rebuilt when data changes.
    readonly Dictionary<Shape, Geometry> shapes = new();
    /// <summary>
    /// Deep-water outlines, drawn on top of the plain water fill.
    /// </summary>
    readonly Dictionary<Shape, Geometry> deeps = new();
    /// <summary>
    /// The MapData that shapes and deeps were built from; OnRender compares it by reference to
    /// decide when to rebuild.
    /// </summary>
    MapData? built;
    /// <summary>
    /// Builds one frozen geometry from every ring. The EvenOdd fill rule makes inner rings cut
    /// holes. Each ring must have at least one point, because its first point starts the figure.
    /// </summary>
    Geometry Outline(IEnumerable<double[][]> rings, bool closed)
    {
        var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var ctx = g.Open())
            foreach (var ring in rings)
            {
                ctx.BeginFigure(new Point(ring[0][0], ring[0][1]), closed, closed);
                ctx.PolyLineTo(ring.Skip(1).Select(p => new Point(p[0], p[1])).ToList(), true, true);
            }
        g.Freeze();
        return g;
    }
    /// <summary>
    /// Rebuilds the world-space outlines for every shape. Polygons come from their rings and point
    /// shapes from their radius, while shapes with neither get no geometry, so the draw loops skip
    /// them.
    /// </summary>
    void Build()
    {
        shapes.Clear(); deeps.Clear();
        // Set before the null check, so a null Data is also recorded as built and does not trigger
        // a rebuild on every frame.
        built = Data;
        if (Data == null) { return; }
        foreach (var s in Data.Zones.Concat(Data.Water).Concat(Data.Wildlife).Concat(Data.Ambient))
        {
            if (s.Rings.Count > 0) shapes[s] = Outline(s.Rings, true);
            else if (s.Radius > 0)
            {
                var g = new EllipseGeometry(new Point(s.X, s.Y), s.Radius, s.Radius);
                g.Freeze(); shapes[s] = g;
            }
            if (s.Deep.Count > 0) deeps[s] = Outline(s.Deep, true);
        }
        // Rivers and beaches are single open polylines, so they are stroked and not filled.
        foreach (var s in Data.Rivers.Concat(Data.Beaches)) shapes[s] = Outline([s.Line], false);
    }
    double Dip => VisualTreeHelper.GetDpi(this).PixelsPerDip;
    /// <summary>
    /// Centres the text on the point and draws a 3-pixel dark outline of its glyphs first, so it
    /// stays readable over any background.
    /// </summary>
    void Text(DrawingContext dc, string text, Point at, double size, Brush brush)
    {
        var f = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, Face, size, brush, Dip);
        var p = new Point(at.X - f.Width / 2, at.Y - f.Height / 2);
        dc.DrawGeometry(null, TextEdge, f.BuildGeometry(p));
        dc.DrawText(f, p);
    }

    /// <summary>
    /// Draws the static layers into a square of side size, with world point (cx, cy) at screen
    /// point c and k pixels per world unit. The x/y min/max arguments place the background image.
    /// </summary>
    void DrawStatic(DrawingContext dc, Point c, double k, double cx, double cy, double size,
        double xmin, double xmax, double ymin, double ymax)
    {
        // World rectangle covered by the square, used to cull markers and labels outside it.
        Rect view = new(cx - c.X / k, cy - c.Y / k, size / k, size / k);
        Point At(double x, double y) => new(c.X + (x - cx) * k, c.Y + (y - cy) * k);
        // The strict comparisons leave a point that lies exactly on the border out of view.
        bool InView(double x, double y, double margin = 0) =>
            x > view.Left - margin && x < view.Right + margin && y > view.Top - margin && y < view.Bottom + margin;
        // Pen widths in screen pixels, under the world transform.
        Pen Stroke(Brush ink, double px, DashStyle? dash = null)
        {
            // Dividing by k cancels the world transform's scale, so the stroke comes out px screen
            // pixels wide at any zoom.
            var pen = new Pen(ink, px / k);
            if (dash != null) pen.DashStyle = dash;
            return pen;
        }
        // The background image is stretched across the world extents, and is drawn only once a
        // position is known or in full-map mode.
        if (Image != null && (Me.Has || FullMap)) dc.DrawImage(Image, new Rect(At(xmin, ymin), At(xmax, ymax)));
        if (Data != null && (Me.Has || FullMap))
        {
            // Scales by k and translates so that world (cx, cy) lands on c; the shape geometries
            // below are drawn in world units under this transform.
            dc.PushTransform(new MatrixTransform(k, 0, 0, k, c.X - cx * k, c.Y - cy * k));
            var cfg = Config;
            if (cfg == null || cfg.LayerWildlife)
                foreach (Shape z in Data.Wildlife)
                    if (shapes.TryGetValue(z, out Geometry? g)) dc.DrawGeometry(WildFill, Stroke(WildInk, 1), g);
            if (cfg == null || cfg.LayerWater)
                foreach (Shape w in Data.Water)
                    if (shapes.TryGetValue(w, out Geometry? g))
                    {
                        dc.DrawGeometry(WaterFill, null, g);       // the interior — no outline
                        if (deeps.TryGetValue(w, out Geometry? dp)) dc.DrawGeometry(DeepFill, null, dp);
                    }
            if (cfg == null || cfg.LayerRivers)
                foreach (Shape r in Data.Rivers)
                    if (shapes.TryGetValue(r, out Geometry? g)) dc.DrawGeometry(null, new Pen(RiverInk, Math.Max(r.Width, 2.5 / k))
                        { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, g);
            if (cfg == null || cfg.LayerBeaches)
                foreach (Shape b in Data.Beaches)
                    if (shapes.TryGetValue(b, out Geometry? g)) dc.DrawGeometry(null, Stroke(BeachInk, 2), g);
            if (cfg == null || cfg.LayerCaves)
                foreach (Shape cave in Data.Ambient.Where(a => a.Cat == "cave"))
                    if (shapes.TryGetValue(cave, out Geometry? g)) dc.DrawGeometry(null, Stroke(CaveInk, 2), g);
            if (cfg == null || cfg.LayerZones)
                foreach (Shape z in Data.Zones)
                    if (shapes.TryGetValue(z, out Geometry? g) && ZoneColour.TryGetValue(z.Cat, out Color col))
                    {
                        // strong covers sanctuaries, glowing zones and live zones. here marks the
                        // zone the player is in and gives it the thickest outline.
                        bool glow = GlowZones.Contains(z.Cat), strong = z.Cat == "sanctuary" || glow || Live.Contains(z.Id), here = Here.Contains(z.Id);
                        if (glow)
                        {
                            // Glow on the outside only: clip away the zone's interior.
                            var inv = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(Rect.Inflate(view, view.Width, view.Height)), g);
                            inv.Freeze(); dc.PushClip(inv);
                            // The glow is three strokes centred on the edge, from wide and faint
                            // to narrow and strong (16 px at alpha 34, 9 at 60, 4.5 at 110). The
                            // clip leaves only their outer halves.
                            var stops = new[] { (16d, 34), (9d, 60), (4.5, 110) };
                            for (var i = 0; i < stops.Length; i++)
                            {
                                (double w, int a) = stops[i];
                                dc.DrawGeometry(null, Stroke(new SolidColorBrush(Color.FromArgb((byte)a, col.R, col.G, col.B)), w), g);
                            }
                            dc.Pop();
                        }
                        // Fill alpha is 13 for glowing zones, 60 for other strong zones and 12
                        // otherwise. Weak zones get a 110-alpha dashed 1.2-pixel outline.
                        var fill = new SolidColorBrush(Color.FromArgb((byte)(glow ? 13 : strong ? 60 : 12), col.R, col.G, col.B));
                        var line = new SolidColorBrush(Color.FromArgb((byte)(strong ? 255 : 110), col.R, col.G, col.B));
                        dc.DrawGeometry(fill, Stroke(line, here ? 3.5 : strong ? 2 : 1.2, strong ? null : new DashStyle([3, 3], 0)), g);
                    }
            // Ends the world transform. The markers and labels that follow are drawn in screen
            // pixels through At.
            dc.Pop();
            // Water shapes without rings are drawn as fixed 3.5-pixel dots, with mud in its own
            // colour.
            if (cfg == null || cfg.LayerWater)
                foreach (Shape w in Data.Water.Where(s => s.Rings.Count == 0 && InView(s.X, s.Y)))
                    dc.DrawEllipse(w.Cat == "mud" ? MudFill : WaterFill, Dark, At(w.X, w.Y), 3.5, 3.5);
            // need is the species' list of food types. When the species has no entry, food is
            // still drawn for a non-empty diet other than carnivore, and no type filter applies.
            Data.Diets.TryGetValue(Species ?? "", out var need);
            if (cfg == null || cfg.LayerFood)
            if (need != null || (Diet != "carnivore" && Diet != ""))
            {
                // Juvenile food is shown only while Growth is known and below 0.5; NaN counts as
                // not young.
                bool young = !double.IsNaN(Growth) && Growth < 0.5;
                // A scan is used for 120 seconds after LiveFoodTime. Within its reach it replaces
                // the mapped food, so the same items are not drawn twice.
                bool live = LiveFood != null && (DateTime.UtcNow - LiveFoodTime).TotalSeconds < 120;
                double r2 = LiveFoodReach * LiveFoodReach;
                Func<Shape, bool> inLive = s => live && (s.X - LiveFoodAt.X) * (s.X - LiveFoodAt.X)
                    + (s.Y - LiveFoodAt.Y) * (s.Y - LiveFoodAt.Y) <= r2;
                IEnumerable<Shape> food = Data.Food.Where(s => !inLive(s));
                if (live) food = food.Concat(LiveFood!);
                foreach (Shape f in food)
                {
                    if (f.Cat == "juvenile" && !young) continue;
                    // Food with an empty type is treated as "plants" when matched against the
                    // diet.
                    if (need != null && !need.Contains(f.FoodType == "" ? "plants" : f.FoodType)) continue;
                    if (InView(f.X, f.Y) && FoodFill.TryGetValue(f.Cat, out Brush? fill))
                        dc.DrawEllipse(fill, null, At(f.X, f.Y), 2.2, 2.2);
                }
            }
            // Counted zones get a check mark at their centre.
            if (cfg == null || cfg.LayerZones)
                foreach (Shape z in Data.Zones.Where(s => Counted.Contains(s.Id) && InView(s.X, s.Y)))
                    Text(dc, "✓", At(z.X, z.Y), 14, Brushes.White);
            // Animal names appear only above 0.0012 pixels per world unit, and place names only
            // above 0.0008. In the default 1200 m view of a 400-pixel square, k is 400 / 120000 ≈
            // 0.0033, so both show.
            if ((cfg == null || cfg.LayerWildlife) && k > 0.0012)
                foreach (Shape z in Data.Wildlife.Where(s => InView(s.X, s.Y) && s.Animals != ""))
                    Text(dc, z.Animals, At(z.X, z.Y), 10, Brushes.Wheat);
            if (cfg == null || cfg.LayerPlaces)
                foreach (Shape p in Data.Places.Where(s => InView(s.X, s.Y)))
                {
                    var pt = At(p.X, p.Y);
                    dc.DrawEllipse(Brushes.White, Dark, pt, 3.5, 3.5);
                    if (k > 0.0008) Text(dc, p.Name, new Point(pt.X, pt.Y - 11), 10, Brushes.White);
                }
            if (cfg == null || cfg.LayerRegions)
                foreach (Shape rg in Data.Regions.Where(s => InView(s.X, s.Y)))
                    Text(dc, rg.Name, At(rg.X, rg.Y), FullMap ? 12 : 11, Brushes.White);
        }
    }
    /// <summary>What the cached bitmap was drawn for; a change redraws it.</summary>
    string cacheKey = "";
    /// <summary>
    /// Player's track. Has gates most drawing, and X/Y centre the view when following.
    /// </summary>
    public Track Me = new();
    /// <summary>
    /// Keyed by an id that also indexes MateInfo.
    /// </summary>
    public Dictionary<string, (string Label, Track Track)> Mates = new();
    /// <summary>
    /// Health is read as a 0–1 fraction and NaN hides the ring; Bleeding adds a red dot.
    /// </summary>
    public Dictionary<string, (double Health, bool Bleeding)> MateInfo = new();
    // Waypoint screen positions from the last render, for hit-testing.
    readonly List<(Waypoint W, Point At)> drawnWaypoints = [];
    public List<Waypoint> Waypoints = [];
    /// <summary>
    /// World units are treated as centimetres: the scale is size / (Metres·100), and distances are
    /// divided by 100 for metres and by 100000 for km.
    /// </summary>
    public double Metres = 1200;                   // width of the view, in metres
    public string Status = "Connecting…";
    public double FullZoom = 1;            // 1 = whole world; >1 zooms in and follows you
    /// <summary>
    /// Zone ids: Live marks zones that are drawn strong and count for the guide, Counted marks
    /// zones that are done and get a check mark, and Here marks the zone currently occupied.
    /// </summary>
    public HashSet<string> Live = [], Counted = [], Here = [];
    public string Diet = "", Species = "";
    public double Growth = double.NaN;
    public Prime Prime = new();
    public bool ShowPrime = true, ShowGuide = true;
    public DateTime LiveFoodTime = DateTime.MinValue;
    /// <summary>
    /// Heading is in degrees, measured clockwise from screen +X, as used to rotate the triangle.
    /// </summary>
    public List<(string Species, double X, double Y, double Heading)> AI = [];
    // Caller-supplied state that changes what the cached layers contain; part of the cache key.
    public string StateKey = "";
    protected override void OnRender(DrawingContext dc)
    {
        // Reference comparison, so replacing Data with a new object rebuilds the geometries, while
        // changing it in place does not.
        if (!ReferenceEquals(Data, built)) Build();
        // The map is a square whose side is the smaller of the width and the height left after the
        // status line and panel. It is skipped entirely below 50 pixels.
        double width = ActualWidth, h = ActualHeight - STATUS - PanelH, size = Math.Min(width, h);
        if (size < 50) return;
        Point c = new(size / 2, size / 2);
        double radius = size / 2 - 2;
        Geometry frame = FullMap ? new RectangleGeometry(new Rect(1, 1, size - 2, size - 2), 10, 10)
            : new EllipseGeometry(c, radius, radius);
        frame.Freeze();
        dc.DrawGeometry(Ground, null, frame);
        // Fallback world extents, used when there is no map data.
        double xmin = Data?.XMin ?? -505000, xmax = Data?.XMax ?? 607000,
            ymin = Data?.YMin ?? -607000, ymax = Data?.YMax ?? 509000;
        double k, cx, cy;
        if (FullMap)
        {
            // Fits the larger world dimension to the square and then applies FullZoom. The map
            // stays centred on the world until FullZoom exceeds 1.01 and a position is known,
            // after which it follows the player.
            k = size / Math.Max(xmax - xmin, ymax - ymin) * FullZoom;
            bool whole = FullZoom <= 1.01 || !Me.Has;
            cx = whole ? (xmin + xmax) / 2 : Me.X;
            cy = whole ? (ymin + ymax) / 2 : Me.Y;
        }
        else
        {
            k = size / (Metres * 100);
            cx = Me.X;
            cy = Me.Y;
        }
        Point At(double x, double y) => new(c.X + (x - cx) * k, c.Y + (y - cy) * k);
        // Saved for ToWorld, so dragging converts with the mapping that is actually on screen.
        lastK = k; lastCx = cx; lastCy = cy; lastC = c;
        drawnWaypoints.Clear();
        dc.PushClip(frame);
        if (Me.Has || FullMap)
        {
            // Following you, the cache spans three views so small moves only shift it.
            double span = FullMap && (FullZoom <= 1.01 || !Me.Has) ? size : Math.Ceiling(size * 3);
            // k uses the round-trip format, so any zoom change, however small, gives a new key.
            // Data.Version, image presence, layers, span and FoodVersion also invalidate the
            // cache.
            string key = string.Format("{0:R}|{1}|{2}|{3}|{4}|{5}|{6}", k, StateKey, Data?.Version, Image != null, LayerKey(), span, FoodVersion);
            double slack = (span - size) / 2;
            // Redraws when the centre has moved more than slack screen pixels from where the cache
            // was drawn. For size 400, span is 1200 and slack is 400, so the player can move up to
            // one view width before the cache is redrawn.
            if (cache == null || key != cacheKey || Math.Abs(cx - cacheX) * k > slack || Math.Abs(cy - cacheY) * k > slack)
            {
                cacheKey = key;
                cacheX = cx;
                cacheY = cy;
                var visual = new DrawingVisual();
                using (DrawingContext layer = visual.RenderOpen())
                    DrawStatic(layer, new Point(span / 2, span / 2), k, cx, cy, span, xmin, xmax, ymin, ymax);
                double dip = Dip;
                // Pixel size and DPI are both scaled by the device factor, so the bitmap keeps a
                // logical size of span while staying sharp on high-DPI screens.
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(span * dip), (int)Math.Ceiling(span * dip),
                    96 * dip, 96 * dip, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                bitmap.Freeze();
                cache = bitmap;
            }
            // Offsets the cached image by the distance moved since it was drawn, converted to
            // pixels, so its world content stays aligned with At.
            dc.DrawImage(cache, new Rect(c.X - (cx - cacheX) * k - span / 2, c.Y - (cy - cacheY) * k - span / 2, span, span));
        }
        if (Me.Has)
        {
            // Dashed guide lines run from the player to every guided waypoint.
            foreach (Waypoint w in Waypoints.Where(x => x.Guided))
                dc.DrawLine(GuidePen, At(Me.X, Me.Y), At(w.X, w.Y));
            if (ShowGuide && NeededZone() is { } zone)
            {
                dc.DrawLine(ZoneGuide, At(Me.X, Me.Y), At(zone.X, zone.Y));
                // Distance in km. For example, 45000 world units is 0.45 km and is shown as "450
                // m"; 250000 is shown as "2.5 km".
                double km = Math.Sqrt(Math.Pow(zone.X - Me.X, 2) + Math.Pow(zone.Y - Me.Y, 2)) / 100000;
                Point to = At(zone.X, zone.Y), from = At(Me.X, Me.Y);
                double dx = to.X - from.X, dy = to.Y - from.Y, len = Math.Sqrt(dx * dx + dy * dy);
                double reach = (FullMap ? size / 2 : radius) * 0.7;
                // If the target lies farther than 70% of the view radius, the label is placed at
                // that distance along the guide line so it stays inside the view.
                Point label = len > reach ? new Point(from.X + dx / len * reach, from.Y + dy / len * reach) : to;
                Text(dc, zone.Cat + " zone · " + (km >= 1 ? km.ToString("0.0") + " km" : Math.Round(km * 1000).ToString() + " m"),
                    label, 11, WarnInk);
            }
            if (Config == null || Config.LayerAI)
                foreach (var ai in AI)
                {
                    Point p = At(ai.X, ai.Y);
                    // AI markers more than 10 pixels outside the square are skipped.
                    if (p.X < -10 || p.Y < -10 || p.X > size + 10 || p.Y > size + 10) continue;
                    Brush ink = AIBrush(ai.Species);
                    var tri = new StreamGeometry();
                    using (var ctx = tri.Open())
                    {
                        double a = ai.Heading * Math.PI / 180, cs = Math.Cos(a), sn = Math.Sin(a);
                        // Maps offsets along the heading (fwd) and across it (side) to screen
                        // space. The triangle has its nose 6 px ahead and its back corners 4 px
                        // behind and 4 px to each side.
                        Point R(double fwd, double side) => new(p.X + fwd * cs - side * sn, p.Y + fwd * sn + side * cs);
                        ctx.BeginFigure(R(6, 0), true, true);
                        ctx.LineTo(R(-4, -4), true, false);
                        ctx.LineTo(R(-4, 4), true, false);
                    }
                    tri.Freeze();
                    dc.DrawGeometry(ink, AIEdge, tri);
                    if (k > 0.0015) Text(dc, ai.Species, new Point(p.X, p.Y - 10), 9.5, ink);
                }
            foreach (var mate in Mates)
            {
                var (label, track) = mate.Value;
                if (!track.Has) continue;
                Point at = At(track.X, track.Y);
                dc.DrawEllipse(MateFill, Dark, at, 5, 5);
                if (MateInfo.TryGetValue(mate.Key, out var info) && !double.IsNaN(info.Health))
                {
                    // Health is clamped to 0–1. The ring is green above 0.6, yellow above 0.3 and
                    // red otherwise, drawn over a dark track circle.
                    double progress = Math.Max(0, Math.Min(1, info.Health));
                    dc.DrawEllipse(null, MateRingTrack, at, 8.5, 8.5);
                    Pen ring = progress > 0.6 ? MateRingGood : progress > 0.3 ? MateRingMid : MateRingLow;
                    // At 0.995 or above, a full circle is drawn, because an arc that ends at its
                    // own start would not render. At 0.005 or below, only the track circle shows.
                    if (progress >= 0.995) dc.DrawEllipse(null, ring, at, 8.5, 8.5);
                    else if (progress > 0.005)
                    {
                        var arc = new StreamGeometry();
                        using (var ctx = arc.Open())
                        {
                            // The arc starts at the top (−90°) and sweeps clockwise. For 0.75 it
                            // ends at 180°, on the left, and the large-arc flag is set because
                            // more than half the circle is covered.
                            double end = (-90 + 360 * progress) * Math.PI / 180;
                            ctx.BeginFigure(new Point(at.X, at.Y - 8.5), false, false);
                            ctx.ArcTo(new Point(at.X + Math.Cos(end) * 8.5, at.Y + Math.Sin(end) * 8.5), new Size(8.5, 8.5), 0,
                                progress > 0.5, SweepDirection.Clockwise, true, false);
                        }
                        arc.Freeze();
                        dc.DrawGeometry(null, ring, arc);
                    }
                }
                if (MateInfo.TryGetValue(mate.Key, out var state) && state.Bleeding)
                    dc.DrawEllipse(BleedFill, Dark, new Point(at.X + 7, at.Y - 7), 3, 3);
                Text(dc, label, new Point(at.X, at.Y - 17), 11, Brushes.White);
            }
        }
        // Removes the frame clip, so the waypoints and player arrow below are not clipped.
        dc.Pop();
        if (Me.Has)
        {
            foreach (Waypoint w in Waypoints)
            {
                Point at = At(w.X, w.Y);
                double dx = at.X - c.X, dy = at.Y - c.Y, dist = Math.Sqrt(dx * dx + dy * dy);
                // Pinned to the edge when off the view.
                if (!FullMap && dist > radius - 8) at = new Point(c.X + dx / dist * (radius - 8), c.Y + dy / dist * (radius - 8));
                if (FullMap) at = new Point(Math.Max(8, Math.Min(size - 8, at.X)), Math.Max(8, Math.Min(size - 8, at.Y)));
                drawnWaypoints.Add((w, at));
                dc.DrawEllipse(WaypointFill, Dark, at, w.Guided ? 7 : 5, w.Guided ? 7 : 5);
                if (Interactive && !string.IsNullOrEmpty(w.Name))
                    Text(dc, w.Name, new Point(at.X, at.Y - 13), 10, Brushes.White);
                if (w.Guided)
                {
                    // Distance in metres (world units / 100), shown at the bottom of the view for
                    // each guided waypoint.
                    double metres = Math.Sqrt(Math.Pow(w.X - Me.X, 2) + Math.Pow(w.Y - Me.Y, 2)) / 100;
                    Text(dc, w.Name + " · " + (metres >= 1000 ? (metres / 1000).ToString("0.0") + " km" : Math.Round(metres).ToString() + " m"),
                        new Point(c.X, size - 16), 12, Brushes.White);
                }
            }
            Point me = At(Me.X, Me.Y);
            if (!double.IsNaN(Me.Cam))
            {
                var cone = new StreamGeometry();
                using (var ctx = cone.Open())
                {
                    // Camera cone of ±32° around Me.Cam, 40 px long on the full map or 0.42 of the
                    // radius otherwise. It is hidden when Cam is NaN.
                    double a0 = (Me.Cam - 32) * Math.PI / 180, a1 = (Me.Cam + 32) * Math.PI / 180;
                    double len = FullMap ? 40 : radius * 0.42;
                    ctx.BeginFigure(me, true, true);
                    ctx.LineTo(new Point(me.X + Math.Cos(a0) * len, me.Y + Math.Sin(a0) * len), false, false);
                    ctx.ArcTo(new Point(me.X + Math.Cos(a1) * len, me.Y + Math.Sin(a1) * len), new Size(len, len), 0,
                        false, SweepDirection.Clockwise, false, false);
                }
                cone.Freeze();
                dc.DrawGeometry(Cone, null, cone);
            }
            var arrow = new StreamGeometry();
            using (var ctx = arrow.Open())
            {
                // The arrow is drawn pointing along +X and then rotated by Me.Yaw and moved to the
                // player's screen position.
                ctx.BeginFigure(new Point(13, 0), true, true);
                ctx.LineTo(new Point(-8, -8), true, true);
                ctx.LineTo(new Point(-4, 0), true, true);
                ctx.LineTo(new Point(-8, 8), true, true);
            }
            arrow.Transform = new TransformGroup { Children = { new RotateTransform(Me.Yaw), new TranslateTransform(me.X, me.Y) } };
            arrow.Freeze();
            dc.DrawGeometry(ArrowFill, Dark, arrow);
        }
        // The frame outline is brighter and thicker while the view is interactive.
        dc.DrawGeometry(null, Interactive ? RingActive : Ring, frame);
        Text(dc, "N", new Point(c.X, 12), 12, Brushes.White);
        // Status is centred 12 pixels below the square, inside the STATUS band.
        Text(dc, Status, new Point(c.X, size + 12), 11, Brushes.White);
        if (ShowPrime && PanelH > 0)
        {
            // The panel starts below the status band and uses the full width of the square. It is
            // drawn only when the caller has reserved PanelH.
            dc.DrawRoundedRectangle(PanelGround, null, new Rect(0, size + STATUS, size, PanelH - 2), 8, 8);
            double y = size + STATUS + PAD;
            foreach (FormattedText t in PanelTexts(size))
            {
                dc.DrawText(t, new Point(PAD, y));
                y += t.Height + 1;
            }
        }
        // The settings button and usage hint are drawn only when interactive.
        if (Interactive)
        {
            Point gear = Gear(size);
            dc.DrawEllipse(GearFill, Ring, gear, GEAR_R, GEAR_R);
            Text(dc, "⚙", gear, 15, Brushes.White);
            Text(dc, (FullMap ? "drag to move · wheel: zoom on you · Ctrl+wheel: size" : "drag to move · wheel: zoom · Ctrl+wheel: size")
                + "\nright-click: waypoints", new Point(c.X, c.Y + (FullMap ? size * 0.4 : radius * 0.6)), 11, Brushes.White);
        }
    }
}
