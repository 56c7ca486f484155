/*
 * Describes panel lines as CardLine records, lays them out and paints them in CardView, and hosts
 * that view in PanelWindow, a borderless, transparent, topmost window. A caller hands SetLines a
 * list; only when the lines' joined Key changes does the window take the list, ask Needed for the
 * height at its current width, and redraw. Needed and OnRender walk the lines with the same
 * spacing arithmetic, so height matches what is painted. Position, width and opacity live in the
 * Config entry for the window's Key and are saved when the user moves or resizes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TelroTra {
    /// <summary>
    /// How a line is coloured. Normal is the same plain ink as Plain.
    /// </summary>
    public enum Ink { Plain, Normal = Plain, Dim, Bad, Warn, Done, Header }

    /// <summary>
    /// One line on a panel: text, an optional right-aligned note, an
    /// optional dot and an optional bar.
    /// </summary>
    public class CardLine {
        public string Text = "";
        public string Right;                  // right-aligned note
        public double Bar = Double.NaN;       // 0..1, NaN = no bar
        public Color BarColour = Colors.White;
        /// <summary>A dot before the text; null for none.</summary>
        public Color? Dot;
        public Ink Ink;
        public bool Gap;                      // vertical space before

        public bool Bold;

        /// <summary>
        /// Fingerprint of everything that affects drawing, with the fields joined by the unit
        /// separator. Bar is quantised to half-percent steps, so 0.503 becomes 101 and no bar
        /// becomes -1. Tiny progress changes therefore leave the key, and the panel, unchanged.
        /// </summary>
        public string Key =>
            $"{Text}\u001F{(int)Ink}\u001F{Bold}\u001F{(Double.IsNaN(Bar) ? -1 : Math.Round(Bar * 200))}\u001F{BarColour}\u001F{Right}\u001F{Dot}\u001F{Gap}";
    }

    /// <summary>
    /// The drawing of a panel. Height depends on what the words need, so
    /// it is computed from them rather than assumed.
    /// </summary>
    public class CardView : FrameworkElement {
        public List<CardLine> Lines = new List<CardLine>();
        public string Caption = "";
        public bool Interactive;

        /// <summary>
        /// Brushes are frozen once when the type loads. Frozen WPF brushes are immutable, so every
        /// panel can share them without change tracking.
        /// </summary>
        static readonly Brush Ground  = B(215, 12, 20, 18);
        static readonly Brush DoneInk = B(255, 120, 230, 150);
        static readonly Brush WarnInk = B(255, 255, 179, 64);
        static readonly Brush BadInk  = B(255, 255, 99, 88);
        static readonly Brush PlainInk= B(255, 210, 214, 210);
        static readonly Brush DimInk  = B(255, 150, 158, 154);
        static readonly Brush Track   = B(90, 255, 255, 255);
        // Panels being edited get the active edge; the rest the quiet one.
        static readonly Pen Edge      = new Pen(B(220, 244, 178, 95), 1.5);
        static readonly Pen EdgeActive= new Pen(B(255, 87, 242, 135), 2.5);
        static readonly Pen DotEdge   = new Pen(B(200, 0, 0, 0), 1);

        static Brush B(byte a, byte r, byte g, byte b) {
            var x = new SolidColorBrush(Color.FromArgb(a, r, g, b)); x.Freeze(); return x;
        }

        static readonly Typeface Face = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        static readonly Typeface Bold = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        /// <summary>
        /// The pens are built inline in their initialisers, so they are frozen here instead of
        /// through B.
        /// </summary>
        static CardView() {
            Edge.Freeze();
            EdgeActive.Freeze();
            DotEdge.Freeze();
        }

        /// <summary>
        /// Layout spacing in device-independent units: padding, bar thickness, dot diameter, the
        /// extra space for Gap lines, and the caption strip kept while interactive.
        /// </summary>
        const double PAD = 9, BAR = 5, DOT = 9, GAP = 6, CAPTION = 16;

        /// <summary>
        /// FormattedText is built with the pixels-per-DIP of the screen this view is on.
        /// </summary>
        double Dip => VisualTreeHelper.GetDpi(this).PixelsPerDip;

        static Brush InkBrush(Ink ink) {
            switch (ink) {
                case Ink.Dim: return DimInk;
                case Ink.Bad: return BadInk;
                case Ink.Warn: return WarnInk;
                case Ink.Done: return DoneInk;
                case Ink.Header: return Brushes.White;
                default: return PlainInk;
            }
        }

        /// <summary>
        /// Headers and bold lines use the bold face at 12.5 and other lines use 11.5, unless a size
        /// is given. MaxTextWidth is never below 40, so a very narrow column still has a usable
        /// wrapping width.
        /// </summary>
        FormattedText Text(string s, Ink ink, double width, double size = 0, bool bold = false) =>
            new FormattedText(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                (ink == Ink.Header || bold) ? Bold : Face,
                size > 0 ? size : (ink == Ink.Header || bold ? 12.5 : 11.5),
                InkBrush(ink), Dip) {
                    MaxTextWidth = Math.Max(40, width)
                };

        /// <summary>
        /// Width left for the main text after the dot (dot plus 6) and the right-hand note (its
        /// measured width plus 8). For example, w 200 with a dot and a 30-wide note leaves 200 − 15
        /// − 38 = 147.
        /// </summary>
        double Room(CardLine l, double w) =>
            w - (l.Dot != null ? DOT + 6 : 0)
              - (l.Right != null ? Text(l.Right, l.Ink, w, 0, l.Bold).Width + 8 : 0);

        /// <summary>
        /// Mirrors the vertical steps OnRender takes for one line: the wrapped text height plus 1,
        /// plus BAR + 4 for a bar, plus GAP when Gap is set. A 15-high line with a bar and a gap
        /// needs 15 + 1 + 9 + 6 = 31.
        /// </summary>
        double LineHeight(CardLine l, double w) {
            var t = Text(l.Text, l.Ink, Room(l, w), 0, l.Bold);
            return t.Height + 1 + (Double.IsNaN(l.Bar) ? 0 : BAR + 4) + (l.Gap ? GAP : 0);
        }

        /// <summary>What the panel needs at this width: the window sizes
        /// itself to this rather than to a guess.</summary>
        public double Needed(double width) {
            // Each line gets the width minus both paddings, the same room OnRender uses.
            double h = PAD * 2 + Lines.Sum(l => LineHeight(l, width - PAD * 2));
            if (Interactive) h += CAPTION;
            return h;
        }

        protected override void OnRender(DrawingContext dc) {
            double w = ActualWidth, h = ActualHeight;
            // Nothing is drawn until the window has a usable size.
            if (w < 40 || h < 20) return;
            // The rectangle is inset by 0.75 on each side, half the quiet edge's thickness, so its
            // stroke lies inside the element.
            dc.DrawRoundedRectangle(Ground, Interactive ? EdgeActive : Edge,
                new Rect(0.75, 0.75, w - 1.5, h - 1.5), 9, 9);

            double room = w - PAD * 2, y = PAD;
            foreach (var l in Lines) {
                if (l.Gap) y += GAP;
                double x = PAD;
                var t = Text(l.Text, l.Ink, Room(l, room), bold: l.Bold);
                if (l.Dot is Color c) {
                    var fill = new SolidColorBrush(c); fill.Freeze();
                    // The dot is centred on the first text line. Capping the height at CAPTION
                    // keeps the dot beside the top line when the text wraps.
                    dc.DrawEllipse(fill, DotEdge, new Point(x + DOT / 2, y + Math.Min(t.Height, CAPTION) / 2 + 0.5), DOT / 2, DOT / 2);
                    x += DOT + 6;
                }
                dc.DrawText(t, new Point(x, y));
                if (l.Right != null) {
                    // The note is measured against the full room and right-aligned at the far
                    // padding. Room has already kept the main text clear of it.
                    var r = Text(l.Right, l.Ink, room, bold: l.Bold);
                    dc.DrawText(r, new Point(PAD + room - r.Width, y));
                }
                y += t.Height + 1;
                if (!Double.IsNaN(l.Bar)) {
                    var track = new Rect(PAD, y + 1, room, BAR);
                    dc.DrawRoundedRectangle(Track, null, track, BAR / 2, BAR / 2);
                    var fill = new SolidColorBrush(l.BarColour); fill.Freeze();
                    // The fill is clamped to 0..1 of the track and skipped when it is under half a
                    // unit wide.
                    double f = Math.Max(0, Math.Min(1, l.Bar)) * room;
                    if (f > 0.5) dc.DrawRoundedRectangle(fill, null,
                        new Rect(PAD, y + 1, f, BAR), BAR / 2, BAR / 2);
                    y += BAR + 4;
                }
            }
            // The caption sits in the CAPTION strip that Needed adds at the bottom of interactive
            // panels.
            if (Interactive)
                dc.DrawText(Text("{0} · drag to move · Ctrl+wheel: width".Replace("{0}", Caption),
                    Ink.Dim, room, size: 10), new Point(PAD, h - PAD - CAPTION + 3));
        }
    }

    /// <summary>
    /// A follower panel: always on top, click-through unless being edited.
    /// </summary>
    public class PanelWindow : Window {
        private readonly Config config;
        public readonly string Key;
        /// <summary>
        /// Resolved from config.Windows by Key on every access, so reads and writes always go to
        /// the current entry.
        /// </summary>
        public Place Place => config.Windows[Key];
        public readonly CardView View = new CardView();
        IntPtr hwnd;
        /// <summary>
        /// Key of the lines last shown. It starts empty, so a first SetLines with an empty list is
        /// treated as unchanged.
        /// </summary>
        string lastKey = "";
        bool interactive;
        public bool HasLines = true;

        public PanelWindow(Config config, string key, string caption, double left, double top, double width) {
            this.config = config;
            Key = key;
            var p = config.Win(key, left, top, width);
            Title = "LORDATRA Overlay: " + caption;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            Opacity = p.Opacity;
            View.Caption = caption;
            Content = View;
            // A NaN stored position means none was saved, so the caller's default is used. Width
            // is held to at least 160.
            Left = Double.IsNaN(p.Left) ? left : p.Left;
            Top = Double.IsNaN(p.Top) ? top : p.Top;
            Width = Math.Max(160, p.Width);
            // Corrected after the view measures itself.
            Height = 40;

            // The native handle exists only from SourceInitialized on. Click-through is applied
            // here from the current interactive flag, which also covers a SetInteractive call made
            // earlier.
            SourceInitialized += (s, e) => {
                hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                Native.ClickThrough(hwnd, !interactive);
            };
            MouseLeftButtonDown += (s, e) => { if (interactive) DragMove(); };
            MouseLeftButtonUp += (s, e) => Remember();
            MouseWheel += (s, e) => {
                if (!interactive || !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
                // Ctrl+wheel steps the width by 20 within 160..700. The height is then refitted to
                // the new wrapping and the result saved.
                Width = Math.Max(160, Math.Min(700, Width + (e.Delta > 0 ? 20 : -20)));
                Fit(true);
                Remember();
            };
        }

        public void SetLines(List<CardLine> lines) {
            // Lines are compared by their joined Keys. An identical set returns early, so the view
            // keeps its old list and nothing is remeasured or redrawn.
            string key = string.Join("\u001E", lines.Select(l => l.Key));
            if (key == lastKey) return;
            lastKey = key;
            // The view holds the caller's list itself.
            View.Lines = lines;
            Fit(false);
        }

        /// <summary>Size the window to what its lines say.</summary>
        void Fit(bool force) {
            // Measured at the window's Width. A change of half a unit or less is ignored unless
            // forced, but the view is always redrawn.
            double need = Math.Ceiling(View.Needed(Width));
            if (force || Math.Abs(need - Height) > 0.5) Height = need;
            View.InvalidateVisual();
        }

        public void SetInteractive(bool on) {
            interactive = on;
            View.Interactive = on;
            // A panel being moved must take the pointer.
            if (hwnd != IntPtr.Zero) Native.ClickThrough(hwnd, !on);
            // Being interactive adds or removes the caption strip, so the height is refitted.
            // Leaving edit mode saves where the panel ended up.
            Fit(true);
            if (!on) Remember();
        }

        public void Apply(bool allHidden) {
            // A panel shows only when its entry is shown, allHidden is false, and it has lines or
            // is being edited. This means an empty panel can still be found and moved.
            bool show = Place.Shown && !allHidden && (HasLines || interactive);
            if (show) { if (!IsVisible) Show(); }
            else { if (IsVisible) Hide(); }
            // Opacity is reassigned only on a real change.
            if (Math.Abs(Opacity - Place.Opacity) > 0.001) Opacity = Place.Opacity;
        }

        void Remember() {
            // Writes position and width into the shared entry and saves the whole config.
            Place.Left = Left; Place.Top = Top; Place.Width = Width;
            config.Save();
        }
    }
}
