/*
 * Keeps the player's prime-elder progress read from the server's state dictionary and turns it
 * into display lines. Read must run first: until it sees a non-null dictionary, Lines gives only a
 * spawn-in prompt and NeededZones yields nothing. Lines builds text flagged Done, Warn or Header,
 * Cards maps those flags onto CardLine inks, and NeededZones lists the zone conditions still open.
 * Numbers the server leaves out become -1 or NaN and are treated as unknown rather than zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelroTra {
    public class PrimeLine {
        public string Text;
        public bool Done;
        public bool Header;
        public bool Warn;
    }

    /// <summary>
    /// The conditions for Prime Elder: before 75% growth, five of the ten
    /// must hold.
    /// </summary>
    public class Prime {
        /// <summary>
        /// The count of conditions needed and the growth fraction by which they must hold; both
        /// appear in the header texts.
        /// </summary>
        const int Needed = 5;
        const double Deadline = 0.75;

        public bool Known;
        public double Growth = Double.NaN;
        public Dictionary<string, bool> Flags = new Dictionary<string, bool>();
        public int Carbs = -1, Protein = -1, Lipids = -1;
        public double Step, StepGap;          // per-step share, measured live
        public bool Eligible, Elder;
        public string Species = "";
        public int Done;                      // prime_done, the server's count
        public int PatrolCounted, MigrationCounted;
        public bool InPatrol, InMigration;    // on the zone now: counts on arrival

        /// <summary>
        /// True only when the key exists and holds the boolean true. A null dictionary, a missing
        /// key or any other type counts as false.
        /// </summary>
        static bool Bool(Dictionary<string, object> d, string k) =>
            d != null && d.TryGetValue(k, out var v) && v is bool b && b;

        /// <summary>
        /// A NaN from Api.Num becomes -1, this class's marker for unknown; other values are
        /// truncated toward zero.
        /// </summary>
        static int Int(Dictionary<string, object> d, string k) {
            double v = Api.Num(d, k);
            return Double.IsNaN(v) ? -1 : (int)v;
        }

        public void Read(Dictionary<string, object> me) {
            Known = me != null;
            // On null only Known changes, and every other field keeps its last value.
            if (me == null) return;
            Growth = Api.Num(me, "growth");
            Step = Api.Num(me, "step");
            StepGap = Api.Num(me, "step_gap");
            Eligible = Bool(me, "eligible");
            Elder = Bool(me, "prime_elder");
            Done = Int(me, "prime_done");
            Species = me.TryGetValue("species", out var sp) && sp != null ? sp.ToString() : "";
            // Flags is rebuilt on each read, and a condition value that isn't a boolean is stored
            // as false.
            Flags.Clear();
            if (me.TryGetValue("prime", out var p) && p is Dictionary<string, object> cond)
                foreach (var kv in cond) Flags[kv.Key] = kv.Value is bool b && b;
            // Diet and zone counts are replaced only when their sections are present; otherwise
            // the previous values stay.
            if (me.TryGetValue("diet", out var d) && d is Dictionary<string, object> diet) {
                Carbs = Int(diet, "carbs"); Protein = Int(diet, "protein"); Lipids = Int(diet, "lipids");
            }
            if (me.TryGetValue("zones", out var z) && z is Dictionary<string, object> zo) {
                PatrolCounted = Int(zo, "patrol"); MigrationCounted = Int(zo, "migration");
                InPatrol = Bool(zo, "in_patrol"); InMigration = Bool(zo, "in_migration");
            }
        }

        /// <summary>
        /// Display order of the ten conditions. Lines looks each key up in Flags, so a key the
        /// server didn't send shows as unmet.
        /// </summary>
        static readonly (string key, string label)[] Conditions = {
            ("sanctuary", "Visit a sanctuary"),
            ("nested", "Hatched from a nest"),
            ("diet", "A perfect diet (1%)"),
            ("mass_migration", "Join a mass migration"),
            ("migration", "Visit migration zones"),
            ("patrol", "Visit patrol zones"),
            ("fertility", "Avoid infertility"),
            ("spasms", "Avoid muscle spasms"),
            ("children", "Raise children to subadult"),
            ("small", "Small species"),
        };

        /// <summary>
        /// Seconds to reach the target: remaining growth divided by the share per step, times the
        /// step interval. For example, 0.60 to 0.75 with Step 0.005 and StepGap 30 is 30 steps × 30
        /// = 900 s, shown as (~15 min). The negated comparisons also catch NaN step values.
        /// </summary>
        string Eta(double target) {
            if (Double.IsNaN(Growth) || Growth >= target) return "";
            if (!(Step > 0) || !(StepGap > 0)) return " (estimating…)";
            double sec = (target - Growth) / Step * StepGap;
            return sec < 60 ? " (under a minute)" : sec < 3600 ? $" (~{Math.Round(sec / 60)} min)" : $" (~{sec / 3600:0.0} h)";
        }

        public List<PrimeLine> Lines() {
            var lines = new List<PrimeLine>();
            if (!Known) { lines.Add(new PrimeLine { Text = "Prime: spawn in to see it", Header = true }); return lines; }
            string pct = Double.IsNaN(Growth) ? "" : $"{Growth * 100:0.0}%";
            // A full-grown elder, at 99.9% or more, gets only the crown header and no checklist.
            if (Elder && !Double.IsNaN(Growth) && Growth >= 0.999) { lines.Add(new PrimeLine { Text = "👑 Prime elder · " + pct, Header = true, Done = true }); return lines; }
            // Header precedence is elder, then eligible with the time to 100%, then past 75% as a
            // warning. Otherwise the header shows the met count and the time left before 75%.
            if (Elder) lines.Add(new PrimeLine { Text = "Prime elder · " + pct, Header = true, Done = true });
            else if (Eligible) lines.Add(new PrimeLine { Text = "Prime eligible ✓ · " + pct + (Growth < 1 ? " · to 100%" + Eta(1) : ""), Header = true, Done = true });
            else if (!Double.IsNaN(Growth) && Growth >= Deadline) lines.Add(new PrimeLine { Text = $"Not prime: past 75% with {Done} of {Needed} · {pct}", Header = true, Warn = true });
            else lines.Add(new PrimeLine { Text = $"Prime: {Done} of {Needed} before 75% · {pct}" + Eta(Deadline), Header = true });

            foreach (var (key, word) in Conditions) {
                bool done = Flags.TryGetValue(key, out var v) && v;
                string label = word;
                // Patrol and migration labels carry the counted visits out of 4 and 2, with -1
                // shown as 0. They add a note while the player is in such a zone.
                if (key == "patrol") label += $" ({Math.Max(0, PatrolCounted)}/4{(InPatrol ? ", counting here…" : "")})";
                if (key == "migration") label += $" ({Math.Max(0, MigrationCounted)}/2{(InMigration ? ", counting here…" : "")})";
                lines.Add(new PrimeLine { Text = (done ? "✓ " : "○ ") + label, Done = done });
            }
            // The diet line appears once carbs are known, and any known share below 25 is named.
            // For example, carbs 30, protein 20 and lipids 50 adds "low protein" and marks the
            // line as a warning.
            if (Carbs >= 0) {
                var poor = new[] { ("carbs", Carbs), ("protein", Protein), ("lipids", Lipids) }
                    .Where(x => x.Item2 >= 0 && x.Item2 < 25).Select(x => x.Item1).ToList();
                lines.Add(new PrimeLine {
                    Text = $"Diet: carbs {Carbs}% · protein {Protein}% · lipids {Lipids}%" +
                           (poor.Count > 0 ? " · low " + string.Join(", ", poor) + ": growth slows" : ""),
                    Warn = poor.Count > 0
                });
            }
            return lines;
        }

        /// <summary>The same conditions as typed lines for the panel.
        /// Colour carries the state too, not only the check mark.</summary>
        public List<CardLine> Cards() => Lines().Select(l => new CardLine {
            Text = l.Text, Bold = l.Header,
            Ink = l.Warn ? Ink.Warn : l.Done ? Ink.Done : l.Header ? Ink.Header : Ink.Plain
        }).ToList();

        /// <summary>Name one prime condition. Unknown keys come back as
        /// the key itself.</summary>
        public static string Label(string key) =>
            Conditions.FirstOrDefault(c => c.key == key).label ?? key;

        /// <summary>Zones still needed. Empty once eligible, elder or
        /// past 75%.</summary>
        public IEnumerable<string> NeededZones() {
            // Nothing is yielded when unknown, eligible, elder or past 75%. Otherwise patrol,
            // migration and sanctuary are yielded in that order whenever the flag is missing or
            // false. As an iterator, it reads the fields only when enumerated.
            if (!Known || Eligible || Elder || (!Double.IsNaN(Growth) && Growth >= Deadline)) yield break;
            if (!Flags.TryGetValue("patrol", out var p) || !p) yield return "patrol";
            if (!Flags.TryGetValue("migration", out var m) || !m) yield return "migration";
            if (!Flags.TryGetValue("sanctuary", out var s) || !s) yield return "sanctuary";
        }
    }
}
