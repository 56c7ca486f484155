using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace TelroTra
{
    // ---------------------------------------------------------------
    // Snapshot and self-test
    // ---------------------------------------------------------------
    // The overlay is a see-through click-through window, which is awkward
    // to photograph. So it can draw its own cards and the map to picture
    // files, and a small pass to prove the pieces work. Both are for
    // checking, not for play.
    // ---------------------------------------------------------------
    internal static class Snapshot
    {
        // The overlay's picture of itself: every card, the map with a
        // teammate, a safe zone and a waypoint, each written to a picture
        // file.
        public static void Run(string folder, string mapJson, string mapImage)
        {
            Directory.CreateDirectory(folder);
            var config = new Config();

            // The Jungle I map and a point on it, taken the default way.
            var data = File.Exists(mapJson) ? MapData.Parse(File.ReadAllText(mapJson)) : null;
            // Falls back to the first region; with no map data the point is 0,0.
            var sector = (data?.Regions.FirstOrDefault(r => r.Name == "Jungle I Sector")
                ?? data?.Regions.FirstOrDefault());
            double cx = sector?.X ?? 0, cy = sector?.Y ?? 0;

            var me = new Track();
            me.Reading(cx, cy, 45, 30);

            // A Prime part-way grown, with a few of the day's tasks done.
            var prime = new Prime
            {
                Known = true, Growth = 0.62, Step = 0.0004, StepGap = 30,
                Done = 3, Carbs = 60, Protein = 40, Lipids = 20,
                PatrolCounted = 4, MigrationCounted = 1
            };
            foreach (var f in new[] { "sanctuary", "diet", "patrol" }) prime.Flags[f] = true;
            Save(folder, "prime.png", Card(prime.Cards(), 300));

            // Fully grown, an elder and eligible.
            var primeElder = new Prime
            {
                Known = true, Growth = 1.0, Elder = true, Eligible = true, Done = 5
            };
            Save(folder, "prime-elder.png", Card(primeElder.Cards(), 300));

            // The avatar's own readings and the Wanted players, each with a
            // line of their own, one of them not seen lately.
            var stats = new Stats
            {
                Known = true, HasVitals = true,
                Health = 0.82, Stamina = 0.45, Hunger = 0.22, Thirst = 0.6,
                Oxygen = 0.7, Blood = 0.88, Bleeding = true,
                Info = new Info
                {
                    Bounty = 2500, Rank = "Outlaw", Stamp = "WANTED", Rep = 3
                }
            };
            stats.Info.Wanted.Add(new Wanted
            { Name = "Mossback", Total = 5000, Region = "Jungle I Sector", Mins = 3 });
            stats.Info.Wanted.Add(new Wanted
            { Name = "Tern Quill", Total = 1200, Region = null, Mins = double.NaN });
            Save(folder, "stats.png", Card(stats.Lines(), 260));

            // Where card.
            Save(folder, "where.png", Card(Where.Lines(data, me, true), 260));

            // Voice card: one player talking, one out of range and one
            // shouting.
            var voice = new VoiceHost(config)
            {
                Connected = true, Nearby = 3, Mode = "radio", Sending = true,
                Talking = new List<(string name, int distance, bool talking, bool shout)>
                {
                    ("Mossback", 0, true, false),
                    ("Tern Quill", -1, false, false),
                    ("Dunecat88", 3, false, true)
                }
            };
            Save(folder, "voice.png", Card(voice.Lines(), 300));
            voice.Close();

            // Notifier: a water lead with a distance attached, and the
            // Prime crossing through growth, a patrol and done.
            var notifier = new Notifier(config) { WaterHint = () => "Water: 230 m north-east." };
            var notePrime = new Prime { Known = true, Growth = 0.49, Done = 3 };
            var noteStats = new Stats { Known = true, HasVitals = true, Hunger = 0.50, Thirst = 0.30 };
            notifier.OnView(notePrime, noteStats);
            // The first OnView is the baseline. This second one crosses growth 0.5, a task, the
            // patrol flag and a drop in thirst.
            notePrime.Growth = 0.51; notePrime.Done = 4; notePrime.Flags["patrol"] = true;
            noteStats.Thirst = 0.20;
            notifier.OnView(notePrime, noteStats);
            notifier.OnInfo(new Info { Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Bounty = 2500 });
            Save(folder, "notes.png", Card(notifier.Lines(false), 300));

            // The cards are written even without map data; the map picture needs it.
            if (data == null) { return; }

            // A safe zone off to one side of the sector, only here to
            // picture its hue.
            data.Zones.Add(new Shape
            { Cat = "safe", Name = "Test safe zone", Id = "snap-safe",
              X = cx + 14000, Y = cy + 3000, Radius = 7000 });

            var view = new MapView
            {
                Config = config, Data = data, Metres = 500,
                ShowPrime = false, ShowGuide = false,
                Status = "live · 60 ticks · 1.2 km",
                Image = File.Exists(mapImage)
                    ? new BitmapImage(new Uri(Path.GetFullPath(mapImage))) : null
            };
            view.Me.Reading(cx, cy, 45, 30);

            // A teammate off to one side, and a guided waypoint up and away.
            var mate = new Track();
            mate.Reading(cx - 9000, cy + 7000, 0, double.NaN);
            view.Mates["m1"] = ("Mossback", mate);
            view.MateInfo["m1"] = (0.4, true);
            view.Waypoints = new List<Waypoint>
            {
                new Waypoint { Id = "w1", Name = "Nest", X = cx + 30000, Y = cy - 20000, Guided = true }
            };

            // Save reads Width and Height, so every element it is given needs both set.
            view.Width = 300; view.Height = 324;
            Save(folder, "map.png", view);
        }

        // The voice half of it on its own, for testing at a real group with
        // the game closed: it connects, joins, logs each change, and writes
        // the log out with whatever the card shows when the time's up. The
        // app is a real WPF application for the run, which is what any
        // window or dialog needs, and is shut down again afterwards.
        public static void VoiceTest(string server, string token, double seconds, string outFile)
        {
            var config = new Config { Server = server, Token = token };
            // No window ever opens, so only the explicit Shutdown in the timer ends Run.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var voice = new VoiceHost(config);
            var log = new List<string>();

            voice.Changed += () => log.Add($"{DateTime.Now:HH:mm:ss} connected={voice.Connected} " +
                $"available={voice.Available} mode={voice.Mode} message={voice.Message} " +
                $"nearby={voice.Nearby}");

            var done = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(seconds)
            };
            done.Tick += (s, e) =>
            {
                // Stopped first so the log is written once.
                done.Stop();
                log.Add("lines: " + string.Join(" | ",
                    voice.Lines().Select(l => l.Text)));
                File.WriteAllLines(outFile, log);
                voice.Stop();
                voice.Close();
                app.Shutdown();
            };
            // Started from Startup, so both run inside the dispatcher loop Run begins.
            app.Startup += (s, e) => { voice.Start(); done.Start(); };
            app.Run();
        }

        // A card as tall as its lines need at the given width.
        private static FrameworkElement Card(List<CardLine> lines, double width)
        {
            var card = new CardView { Lines = lines, Caption = "", Width = width };
            // Rounded up so no part of the last line is cut off.
            card.Height = Math.Ceiling(card.Needed(width));
            return card;
        }

        // Draw the element on a grey panel with a 10 px margin around it,
        // and save the picture as a PNG.
        private static void Save(string folder, string name, FrameworkElement e)
        {
            // 10 px of margin on each side.
            double w = e.Width + 20, h = e.Height + 20;
            var host = new Grid
            {
                Width = w, Height = h,
                Background = new SolidColorBrush(Color.FromRgb(70, 78, 72))
            };
            e.Margin = new Thickness(10);
            host.Children.Add(e);
            // The element is in no window, so layout must be run by hand. Without it the render
            // comes out empty.
            host.Measure(new Size(w, h));
            host.Arrange(new Rect(0, 0, w, h));
            host.UpdateLayout();

            // At 96 dpi one layout unit is one pixel.
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(w), (int)Math.Ceiling(h),
                96, 96, PixelFormats.Pbgra32);
            rtb.Render(host);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(Path.Combine(folder, name))) { png.Save(fs); }
        }
    }

    // The avatar's own readings, from his player record: blood and the
    // bleeding flag on the record, the bars under "vitals". Health,
    // stamina, hunger, thirst and oxygen run 0 to 1; oxygen and blood are
    // shown only below full (blood also while bleeding). Wanted players
    // (from the map's Info) are listed in a section of their own, with
    // "not seen lately" when there's no region for them.
    public class Stats
    {
        public bool Known;
        public bool HasVitals;     // his record had vitals to read this time
        public double Health = double.NaN, Stamina = double.NaN, Hunger = double.NaN,
            Thirst = double.NaN, Oxygen = double.NaN, Blood = double.NaN;
        public bool Bleeding;
        public Info Info;

        // Blood and bleeding from the record, the bars from its vitals. A
        // record with no vitals leaves the bars as they were.
        public void Read(Dictionary<string, object> me)
        {
            Known = me != null;
            if (me == null) return;
            Blood = Api.Num(me, "blood");
            // Only a real boolean true counts as bleeding.
            Bleeding = me.TryGetValue("bleeding", out var b) && b is bool && (bool)b;
            var vitals = me.TryGetValue("vitals", out var v)
                ? v as Dictionary<string, object> : null;
            HasVitals = vitals != null;
            // Blood and bleeding are already updated; the bars keep their last values.
            if (vitals == null) return;
            Health = Api.Num(vitals, "health");
            Stamina = Api.Num(vitals, "stamina");
            Hunger = Api.Num(vitals, "hunger");
            Thirst = Api.Num(vitals, "thirst");
            Oxygen = Api.Num(vitals, "oxygen");
        }

        /// <summary>
        /// Clamped to 0–1, then rounded: 0.824 shows 82%, 1.2 shows 100%.
        /// </summary>
        private static string Pct(double v) =>
            $"{Math.Round(Math.Max(0, Math.Min(1, v)) * 100)}%";

        // Each bar's colour.
        private static readonly Color HealthInk = Color.FromRgb(255, 69, 58);
        private static readonly Color StaminaInk = Color.FromRgb(255, 214, 10);
        private static readonly Color HungerInk = Color.FromRgb(255, 159, 10);
        private static readonly Color ThirstInk = Color.FromRgb(10, 132, 255);
        private static readonly Color OxygenInk = Color.FromRgb(100, 210, 255);
        private static readonly Color BloodInk = Color.FromRgb(190, 30, 45);

        private static CardLine Bar(string name, double v, Color ink,
            double low = 0.25, string more = null) =>
            new()
            {
                Text = name, Bar = v, BarColour = ink, Dot = ink,
                Right = Pct(v) + more, Ink = v < low ? Ink.Bad : Ink.Normal
            };

        public List<CardLine> Lines()
        {
            var lines = new List<CardLine>();
            if (!Known) {
                lines.Add(new CardLine { Text = "Stats: spawn in to see them", Ink = Ink.Dim });
            } else if (!HasVitals) {
                lines.Add(new CardLine { Text = "Stats: the server doesn't send them yet", Ink = Ink.Dim });
            } else {
                // Every bar shows while it reads: a bar with no water in it
                // and one with nothing to show are very different sights.
                if (!double.IsNaN(Health)) lines.Add(Bar("Health", Health, HealthInk, 0.30));
                if (!double.IsNaN(Stamina)) lines.Add(Bar("Stamina", Stamina, StaminaInk, 0.15));
                if (!double.IsNaN(Hunger)) lines.Add(Bar("Hunger", Hunger, HungerInk));
                if (!double.IsNaN(Thirst)) lines.Add(Bar("Thirst", Thirst, ThirstInk));
                // Below 0.995 only: a bar shown then reads 99% or less, never a rounded 100%.
                if (!double.IsNaN(Oxygen) && Oxygen < 0.995) lines.Add(Bar("Oxygen", Oxygen, OxygenInk, 0.35));
                if (!double.IsNaN(Blood) && (Blood < 0.995 || Bleeding)) {
                    var blood = Bar("Blood", Blood, BloodInk, 0.50,
                        Bleeding ? " · bleeding" : null);
                    // Bleeding marks the line bad whatever the level.
                    if (Bleeding) blood.Ink = Ink.Bad;
                    lines.Add(blood);
                }
            }
            // Wanted players: a section of their own, a blank line before
            // it, whether or not his own readings are there.
            if (Info != null && Info.Wanted.Count > 0) {
                lines.Add(new CardLine
                {
                    Text = "Wanted players", Ink = Ink.Header, Gap = true
                });
                foreach (var w in Info.Wanted)
                    lines.Add(new CardLine
                    {
                        Text = $"{w.Name} · {w.Total:N0} Amber · " + (w.Region == null
                            ? "not seen lately"
                            : "last seen around " + w.Region + ", " +
                              (w.Mins < 1 ? "just now" : $"{w.Mins:0} min ago"))
                    });
            }
            return lines;
        }
    }

    // A position read from the game a few times a second, drawn smoothly:
    // the drawn point eases towards where the last two readings say it is
    // heading, a short way ahead of the last one. A long jump is taken at
    // once.
    public class Track
    {
        private const double AHEAD = 0.15;  // seconds to lead the last reading by
        private const double EASE = 0.06;   // seconds the easing works over
        private const double SNAP = 2500;   // a jump farther than this isn't eased
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double Now => Clock.Elapsed.TotalSeconds;

        private double x0, y0, x1, y1;
        private double t0 = -1, t1 = -1;
        private double vx, vy;
        private double drawnX, drawnY;
        private double lastStep = -1;
        public double Yaw;
        public double Cam = double.NaN;

        public bool Has => t1 >= 0;
        public double X => drawnX;
        public double Y => drawnY;

        // Seconds since the last reading; forever if there's none.
        public double Age => Has ? Now - t1 : double.PositiveInfinity;

        public void Reading(double x, double y, double yaw, double cam)
        {
            double now = Now;
            Yaw = yaw;
            // A NaN camera keeps the last known one.
            if (!double.IsNaN(cam)) Cam = cam;
            // Standing still: nothing to ease, and no speed to lead by.
            if (Has && Math.Abs(x - x1) < 1 && Math.Abs(y - y1) < 1) { vx = vy = 0; return; }
            // The first reading, or a jump beyond SNAP on either axis, places the drawn point at
            // once with no speed. A single reading is therefore drawn exactly where it was read.
            if (!Has || Math.Abs(x - x1) > SNAP || Math.Abs(y - y1) > SNAP)
            {
                x0 = x1 = drawnX = x;
                y0 = y1 = drawnY = y;
                t0 = t1 = now;
                vx = vy = 0;
                return;
            }
            x0 = x1; y0 = y1; t0 = t1;
            x1 = x; y1 = y; t1 = now;
            // A speed only from readings a sensible time apart.
            double gap = t1 - t0;
            // A speed only between 0.02 and 0.5 s apart: 300 units in 0.25 s gives 1200 a second.
            // Readings too close would magnify jitter, and a reading after a pause would throw the
            // point ahead.
            if (gap > 0.02 && gap < 0.5)
            {
                vx = (x1 - x0) / gap;
                vy = (y1 - y0) / gap;
                return;
            }
            vx = vy = 0;
        }

        // Once a frame: moves the drawn point towards its target.
        public void Step()
        {
            double now = Now;
            // The first call moves nothing (dt is 0). A stalled frame counts as at most 0.1 s, so
            // the point can't be flung past its target.
            double dt = lastStep < 0 ? 0 : Math.Min(0.1, now - lastStep);
            lastStep = now;
            if (!Has) return;
            // The lead grows from nothing just after a reading up to AHEAD. At 1200 units a
            // second, 0.15 s puts the target 180 units past the last reading.
            double ahead = Math.Min(AHEAD, now - t1);
            double targetX = x1 + vx * ahead;
            double targetY = y1 + vy * ahead;
            // k is the share of the remaining gap closed this frame. At 60 frames a second dt is
            // about 0.0167 s, so k ≈ 0.28 and each frame closes about 28% of the way. A frame 0.06
            // s or longer lands right on the target.
            double k = Math.Min(1, dt / EASE);
            drawnX += (targetX - drawnX) * k;
            drawnY += (targetY - drawnY) * k;
        }
    }

    // ---------------------------------------------------------------
    // Updater
    // ---------------------------------------------------------------
    // Checks for a newer build: the site's version file names a version,
    // a checksum and what changed. An update downloads the build's zip,
    // checks it against that checksum, unpacks it beside the running copy
    // and starts the new copy. The release zip must contain the exe.
    // ---------------------------------------------------------------
    public class Updater
    {
        private readonly Config config;
        public Updater(Config config)
        {
            this.config = config;
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"TelroTra/{Current}");
        }
        /// <summary>
        /// The timeout has to cover the whole zip download, not just the version file.
        /// </summary>
        private readonly HttpClient http = new(){ Timeout = TimeSpan.FromSeconds(120) };

        public static Version Current =>
            Assembly.GetExecutingAssembly().GetName().Version;
        public Version Available { get; private set; }
        public string Notes { get; private set; } = "";

        // What the site announces changed: every listed build after the
        // version running. With no list, the flat notes stand for it.
        public readonly List<(string version, string date, string notes)> Changes = new();

        // Up to ten of the listed builds, for the settings' recent
        // versions.
        public readonly List<(string version, string date, string notes)> Recent = new();
        private string sha256 = "";

        // What changed, for the new copy to show after an update.
        public static string WhatsNewFile =>
            Path.Combine(Config.Folder, "whatsnew.txt");

        // The changes as text: a paragraph for each version, with its date.
        public static string Describe(
            IEnumerable<(string version, string date, string notes)> changes) =>
            string.Join("\n\n", changes.Select(c =>
                c.version + (c.date != "" ? "  (" + c.date + ")" : "") + "\n" + c.notes));

        // The running copy's own file.
        private static string Exe => Assembly.GetExecutingAssembly().Location;

        // What the last replacement left to delete. Still running code can't
        // be deleted in place, so the next copy finishes the job at its
        // start.
        public static void TidyUp()
        {
            try {
                foreach (var old in Directory.GetFiles(
                             Path.GetDirectoryName(Exe), "*.old"))
                {
                    // Each failure is swallowed, so a file still locked doesn't stop the rest.
                    try { File.Delete(old); } catch (Exception) { }
                }
            } catch (Exception) { }
        }

        private HttpRequestMessage Get(string path)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, config.Server + path);
            // The whole SiteLogin goes out as Basic credentials, so it must be in the
            // user:password form that scheme expects.
            if (!string.IsNullOrEmpty(config.SiteLogin))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(config.SiteLogin)));
            return req;
        }

        // Asks the site whether a newer build is up, filling the details
        // if so.
        public async Task<bool> Check()
        {
            // The address carries a stamp so no cache can keep a version
            // file from before a new build went up.
            using (var resp = await http.SendAsync(Get(
                       "/static/overlay2-version.json?t=" + DateTime.UtcNow.Ticks)).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) { return false; }
                var json = new JavaScriptSerializer().DeserializeObject(
                    await resp.Content.ReadAsStringAsync().ConfigureAwait(false))
                    as Dictionary<string, object>;
                // With version or sha256 missing, Available and the hash stay as they were.
                if (json == null || !json.ContainsKey("version") || !json.ContainsKey("sha256"))
                {
                    return false;
                }
                Available = new Version(Convert.ToString(json["version"]));
                // Trimmed and lower-cased so it compares directly with the hash worked out in
                // Install.
                sha256 = Convert.ToString(json["sha256"]).Trim().ToLowerInvariant();
                Notes = json.ContainsKey("notes") ? Convert.ToString(json["notes"]) : "";
                // Every listed build newer than the running copy counts, so
                // a release reached by jumping over some of them still says
                // everything that changed on the way.
                Changes.Clear();
                Recent.Clear();
                if (json.TryGetValue("changes", out var raw) && raw is object[] list) {
                    foreach (var item in list)
                    {
                        if (!(item is Dictionary<string, object> entry)) { continue; }
                        if (!entry.TryGetValue("version", out var ev) ||
                            !Version.TryParse(Convert.ToString(ev), out var v))
                        {
                            continue;
                        }
                        var vn = (
                            version: v.ToString(3),
                            date: entry.TryGetValue("date", out var d) ? Convert.ToString(d) : "",
                            notes: entry.TryGetValue("notes", out var n) ? Convert.ToString(n) : "");
                        // The first ten in the site's own order, newer or not.
                        if (Recent.Count < 10) { Recent.Add(vn); }
                        if (v > Current) { Changes.Add(vn); }
                    }
                }
                if (Changes.Count == 0 && Notes != "") {
                    Changes.Add((Available.ToString(3), "", Notes)); // a build with no list of its own
                }
                // The details are filled in even when the build isn't newer.
                return Available > Current;
            }
        }

        // Downloads the build, checks its hash, and unpacks it beside the
        // running copy, moving each file it replaces aside as .old; then
        // starts the new copy. False leaves the running copy untouched.
        public async Task<bool> Install()
        {
            byte[] zip;
            using (var resp = await http.SendAsync(Get(
                       "/static/TelroTra.zip?v=" + Available)).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) { return false; }
                zip = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            string hash;
            using (var sha = SHA256.Create()) {
                // Lower-case hex with no dashes, the same form the version file's sha256 is
                // brought to.
                hash = BitConverter.ToString(sha.ComputeHash(zip))
                    .Replace("-", "").ToLowerInvariant();
            }
            if (hash != sha256) { return false; } // nothing replaced

            var folder = Path.GetDirectoryName(Exe);
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                // The name is compared without its folder, so the exe may sit anywhere in the zip.
                if (!archive.Entries.Any(e => e.Name.Equals(
                        "TelroTra.exe", StringComparison.OrdinalIgnoreCase)))
                {
                    return false; // not one of ours: nothing replaced
                }
                // Entries with an empty Name are folders and are skipped.
                foreach (var entry in archive.Entries.Where(e => e.Name != ""))
                {
                    // A leading folder in an entry's path is trimmed away.
                    var rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // Only the first folder of each path is dropped. "TelroTra/TelroTra.exe"
                    // becomes "TelroTra.exe", "TelroTra/lib/a.dll" becomes "lib/a.dll", and an
                    // entry at the zip's root keeps its path.
                    int slash = rel.IndexOf(Path.DirectorySeparatorChar);
                    if (slash >= 0) { rel = rel.Substring(slash + 1); }
                    // Entries holding ".." are skipped, so nothing is written above the running
                    // copy's folder.
                    if (rel.Length == 0 || rel.Contains("..")) { continue; }
                    var dest = Path.Combine(folder, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    if (File.Exists(dest))
                    {
                        // File.Move fails when the target exists, so an .old left from before goes
                        // first. Renaming works on the running exe where deleting would not;
                        // TidyUp removes the .old at the next start.
                        if (File.Exists(dest + ".old")) { File.Delete(dest + ".old"); }
                        File.Move(dest, dest + ".old");
                    }
                    // ExtractToFile doesn't overwrite. This relies on dest having just been moved
                    // aside.
                    entry.ExtractToFile(dest);
                }
            }
            // What changed, for the new copy to show.
            try {
                // Current is still the old version here, since this copy is the one running. A
                // failed write doesn't stop the update.
                File.WriteAllText(WhatsNewFile,
                    "Updated from " + Current.ToString(3) + " to " +
                    Available.ToString(3) + ".\n\n" + Describe(Changes));
            } catch (Exception) { }
            // The same path now holds the new exe. Closing this copy is left to the caller.
            Process.Start(new ProcessStartInfo(Exe)
                { UseShellExecute = false, Arguments = "--updated" });
            return true;
        }
    }
}
