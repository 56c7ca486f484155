using System;
using System.Collections.Generic;
using System.Linq;

namespace TelroTra {
    // Where you are on the map: the region, the nearest water you can
    // drink and which way it lies, and whether a point is inside a shape.
    // World units are centimetres, 100 to a metre, and Y grows southward.
    public static class Where {
        /// <summary>
        /// The area MapView draws: all the rings under the even-odd rule, so an inner ring is a
        /// hole; without rings, the circle of Radius about the point; else nothing.
        /// </summary>
        public static bool Inside(Shape s, double x, double y) {
            if (s.Rings.Count > 0) {
                bool inside = false;
                foreach (var ring in s.Rings)
                    for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                        if ((ring[i][1] > y) != (ring[j][1] > y) &&
                            x < ring[j][0] + (ring[i][0] - ring[j][0]) * (y - ring[j][1]) / (ring[i][1] - ring[j][1]))
                            inside = !inside;
                return inside;
            }
            return s.Radius > 0 && (x - s.X) * (x - s.X) + (y - s.Y) * (y - s.Y) <= s.Radius * s.Radius;
        }

        /// <summary>
        /// The nearest drinkable water: metres to it (0 inside, infinity with none), the world
        /// point measured to, and its kind. A river counts from its edge, half its width out.
        /// </summary>
        public static (double, double, double, string) Water(MapData d, double x, double y) {
            var best = (double.PositiveInfinity, double.NaN, double.NaN, "");
            if (d == null) return best;
            // The nearest point of the segment a-b, and how far it is in world units.
            (double, double, double) Nearest(double[] a, double[] b) {
                double dx = b[0] - a[0], dy = b[1] - a[1], len = dx * dx + dy * dy;
                double t = len > 0 ? Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / len)) : 0;
                double px = a[0] + dx * t, py = a[1] + dy * t;
                return (Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py)), px, py);
            }
            void Take((double, double, double) n, string type) {
                if (n.Item1 / 100 < best.Item1) best = (n.Item1 / 100, n.Item2, n.Item3, type);
            }
            foreach (var s in d.Water.Where(w => w.Drinkable))
                Take(s.Rings.Count == 0 ? (Math.Max(0, Math.Sqrt((x - s.X) * (x - s.X) + (y - s.Y) * (y - s.Y)) - s.Radius), s.X, s.Y)
                    : Inside(s, x, y) ? (0, x, y)
                    // Each ring closes back to its first point.
                    : s.Rings.SelectMany(r => r.Select((p, i) => Nearest(p, r[(i + 1) % r.Length])))
                        .OrderBy(n => n.Item1).First(), s.Cat);
            foreach (var s in d.Rivers.Where(r => r.Drinkable)) {
                var n = s.Line.Skip(1).Select((p, i) => Nearest(s.Line[i], p)).OrderBy(m => m.Item1).First();
                Take((Math.Max(0, n.Item1 - s.Width / 2), n.Item2, n.Item3), s.Cat != "" ? s.Cat : "river");
            }
            return best;
        }

        /// <summary>
        /// The way to go, one of eight. North is up on the map, toward smaller Y.
        /// </summary>
        public static string Wind(double dx, double dy) {
            double deg = Math.Atan2(dx, -dy) * 180 / Math.PI;
            var winds = new[] { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            return winds[((int)Math.Round(deg / 45) + 8) % 8];
        }

        /// <summary>The "Where you are" panel: the region, then the nearest water.</summary>
        public static List<CardLine> Lines(MapData d, Track me, bool spawned) {
            var lines = new List<CardLine>();
            if (!spawned || !me.Has) {
                lines.Add(new CardLine { Text = "Where: spawn in to see it", Ink = Ink.Dim });
                return lines;
            }
            if (d == null) {
                lines.Add(new CardLine { Text = "Where: the map hasn't loaded yet", Ink = Ink.Dim });
                return lines;
            }
            var region = d.Regions.FirstOrDefault(r => r.Rings.Count > 0 && Inside(r, me.X, me.Y))
                ?? d.Regions.OrderBy(r => Math.Pow(r.X - me.X, 2) + Math.Pow(r.Y - me.Y, 2)).FirstOrDefault();
            if (region != null) lines.Add(new CardLine { Text = region.Name, Ink = Ink.Header });
            var (dist, wx, wy, type) = Water(d, me.X, me.Y);
            // Worded as the thirst note's hint: 1234 shows as "1.2 km" and 347 as "350 m".
            if (double.IsInfinity(dist)) lines.Add(new CardLine { Text = "No water you can drink on the map", Ink = Ink.Dim });
            else if (dist < 3) lines.Add(new CardLine { Text = "You're at a " + type + ".", Ink = Ink.Done });
            else lines.Add(new CardLine {
                Text = "Water: " + (dist >= 1000 ? (dist / 1000).ToString("0.0") + " km" : (Math.Round(dist / 10) * 10) + " m") + " " + Wind(wx - me.X, wy - me.Y) + ".",
                Right = type
            });
            return lines;
        }
    }
}
