/*
 * Loads map geometry from a JSON document into typed lists of shapes. The JSON comes either from a
 * string handed to Parse or from a cache file in the overlay folder. Keep writes the raw JSON to
 * that file, and Cached reads it back through Parse. Both swallow exceptions, so a missing or
 * unreadable cache gives null and a failed write is silent. Parse deserializes the JSON into
 * nested dictionaries and object arrays, then reads the bounds and each named list, building every
 * entry with Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace TelroTra
{
    // One region / water body / zone / wildlife herd. Area comes in two
    // shapes: a single polygon (outline), and/or a list of polygons (rings).
    public class Shape
    {
        public string Name;
        public string Cat;
        public string Id;
        public double X, Y;
        public double Radius;
        public double[][] Line;
        public double Width;
        public bool Drinkable;
        /// <summary>
        /// Read fills this first from the "outline" polygon, then from each entry of "rings";
        /// polygons with fewer than three points are dropped.
        /// </summary>
        public List<double[][]> Rings = new List<double[][]>();

        // Nested sub-areas, read from the "deep" polygons.
        public List<double[][]> Deep = new List<double[][]>();
        /// <summary>
        /// Read fills this by joining the "animals" array with ", "; it stays empty when that key
        /// is absent or not an array.
        /// </summary>
        public string Animals = "";
        public string FoodType = "";
    }

    public class MapData
    {
        // map_data.json lives in the overlay's own folder (Config.Folder).
        static string CacheFile { get { return Path.Combine(Config.Folder, "map_data.json"); } }

        public string Version = "";
        /// <summary>
        /// These defaults remain unless the JSON has a "bounds" array of exactly four elements.
        /// </summary>
        public double XMin = -505000, XMax = 607000, YMin = -607000, YMax = 509000;
        public List<Shape> Regions = new List<Shape>();
        public List<Shape> Zones = new List<Shape>();
        public List<Shape> Water = new List<Shape>();
        public List<Shape> Rivers = new List<Shape>();
        public List<Shape> Beaches = new List<Shape>();
        public List<Shape> Ambient = new List<Shape>();
        public List<Shape> Wildlife = new List<Shape>();
        public List<Shape> Food = new List<Shape>();
        public List<Shape> Places = new List<Shape>();
        /// <summary>
        /// Keys compare ignoring case, and Parse builds each value set the same way, so "Deer" and
        /// "deer" find the same entry.
        /// </summary>
        public Dictionary<string, HashSet<string>> Diets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public static MapData Cached()
        {
            // This gives null when the file is missing, when reading or parsing throws, or when
            // Parse finds the root is not a JSON object.
            try { return File.Exists(CacheFile) ? Parse(File.ReadAllText(CacheFile)) : null; }
            catch { return null; }
        }

        // Stores the map data verbatim, so the overlay reads the same file later.
        public static void Keep(string json)
        {
            try
            {
                // The folder must exist before the first write; if it already exists, this call
                // leaves it as it is.
                Directory.CreateDirectory(Config.Folder);
                File.WriteAllText(CacheFile, json);
            }
            catch { }
        }

        // ---- parsing: deliberately reuses the API's own JSON library -------
        static double D(Dictionary<string, object> d, string k) { return Api.Num(d, k); }
        /// <summary>
        /// A missing key or a null value gives "", so Read never leaves Name, Cat or Id null.
        /// </summary>
        static string S(Dictionary<string, object> d, string k) { return d.TryGetValue(k, out object o) && o != null ? o.ToString() : ""; }

        static double[][] Points(object raw)
        {
            // Input that is not an array gives null. Entries that are not arrays or have fewer
            // than two items are skipped, and items past the second are ignored, so
            // [[1,2],[3],[4,5,6]] becomes [[1,2],[4,5]].
            if (!(raw is object[] pts)) return null;
            return pts.OfType<object[]>().Where(p => p.Length >= 2)
                      .Select(p => new[] { Convert.ToDouble(p[0]), Convert.ToDouble(p[1]) }).ToArray();
        }

        static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
        {
            // A missing key or a non-array value gives an empty sequence, and elements that are
            // not objects are skipped.
            return d.TryGetValue(k, out object o) && o is object[] a ? a.OfType<Dictionary<string, object>>() : Enumerable.Empty<Dictionary<string, object>>();
        }

        static Shape Read(Dictionary<string, object> o)
        {
            var s = new Shape { Name = S(o, "name"), Cat = S(o, "cat"), Id = S(o, "id"), X = D(o, "x"), Y = D(o, "y") };
            // Radius stays 0 when the key is absent or null.
            if (o.TryGetValue("radius", out var rr) && rr != null) s.Radius = Convert.ToDouble(rr);

            var one = o.TryGetValue("outline", out var oo) ? Points(oo) : null;
            if (one != null && one.Length >= 3) s.Rings.Add(one);
            if (o.TryGetValue("rings", out var rs) && rs is object[] ra)
                foreach (var r in ra) { var p = Points(r); if (p != null && p.Length >= 3) s.Rings.Add(p); }
            if (o.TryGetValue("deep", out var dd) && dd is object[] da)
                foreach (var r in da) { var p = Points(r); if (p != null && p.Length >= 3) s.Deep.Add(p); }
            // Line keeps whatever Points returns, including null or a single point; Parse filters
            // rivers and beaches on it.
            if (o.TryGetValue("line", out var ll)) s.Line = Points(ll);
            if (o.TryGetValue("width", out var ww) && ww != null) s.Width = Convert.ToDouble(ww);
            // Only a real boolean true counts; a string such as "true" leaves this false.
            s.Drinkable = o.TryGetValue("drinkable", out var dr) && dr is bool b && b;
            if (o.TryGetValue("animals", out var an) && an is object[] aa) s.Animals = string.Join(", ", aa);
            // "what" is used as the name only when "name" was missing or empty.
            if (s.Name == "" && o.TryGetValue("what", out var w)) s.Name = w != null ? w.ToString() : "";
            s.FoodType = S(o, "ft");
            return s;
        }

        public static MapData Parse(string json)
        {
            // Raised above MaxJsonLength's default - this file is well past it,
            // and the cache load would otherwise return null.
            var root = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) return null;
            var m = new MapData { Version = S(root, "version") };
            // The array order is xmin, xmax, ymin, ymax.
            if (root.TryGetValue("bounds", out var bb) && bb is object[] bs && bs.Length == 4)
            { m.XMin = Convert.ToDouble(bs[0]); m.XMax = Convert.ToDouble(bs[1]); m.YMin = Convert.ToDouble(bs[2]); m.YMax = Convert.ToDouble(bs[3]); }

            m.Regions = List(root, "regions").Select(Read).ToList();
            m.Zones = List(root, "zones").Select(Read).ToList();
            m.Water = List(root, "water").Select(Read).ToList();
            // Rivers and beaches are kept only when their line has at least two points.
            m.Rivers = List(root, "rivers").Select(Read).Where(s => s.Line != null && s.Line.Length >= 2).ToList();
            m.Beaches = List(root, "beaches").Select(Read).Where(s => s.Line != null && s.Line.Length >= 2).ToList();
            m.Ambient = List(root, "ambient").Select(Read).ToList();
            m.Wildlife = List(root, "wildlife").Select(Read).ToList();
            m.Food = List(root, "food").Select(Read).ToList();
            // Absent from an older cache, so List reads it as empty.
            m.Places = List(root, "places").Select(Read).ToList();

            // Diet entries whose value is not an array are skipped, and null members become "".
            // Because keys compare ignoring case, a later key differing only in case replaces an
            // earlier one.
            if (root.TryGetValue("diets", out var dd) && dd is Dictionary<string, object> diets)
                foreach (var kv in diets)
                    if (kv.Value is object[] arr)
                        m.Diets[kv.Key] = new HashSet<string>(arr.Select(x => x != null ? x.ToString() : ""), StringComparer.OrdinalIgnoreCase);
            return m;
        }
    }
}
