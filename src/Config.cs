using System;
using System.IO;
using System.Web.Script.Serialization;

namespace TelroTra
{
    // One window, remembered apart: where it sits, how big, how see-through.
    public class Place
    {
        /// <summary>
        /// NaN for Left or Top means the window hasn't been placed yet.
        /// </summary>
        public double Left = double.NaN, Top = double.NaN, Width = 260;
        public double Opacity = 0.90;
        public bool Shown = true;
    }

    /// <summary>
    /// Serialized whole to config.json. The public fields are the file's format, so renaming one
    /// drops its saved value on the next load.
    /// </summary>
    public class Config
    {
        public const string LiveServer = "https://ralnolia.example";
        public const string OldLiveServer = "https://privador.example/ralnolia";

        public string Server = LiveServer;
        // Optional Basic login for a site behind an access gate.
        public string SiteLogin = "";
        public string Token = "";
        public string Name = "";
        public double Left = 40, Top = 40, Size = 300;
        public double Metres = 1200;
        public double Opacity = 0.90;
        public double PrimeOpacity = 0.90;  // the prime panel remembers its own see-through
        public string OpacityDownKey = "Shift+F4", OpacityUpKey = "Shift+F5";
        public string InteractiveKey = "Shift+F1", HideKey = "Shift+F2";
        // Shown once on the first start, and reachable as How to use from the icon's menu.
        public bool ShowHowTo = true;
        public bool AutoUpdate = true;
        // The whole island as well as the close-up.
        public bool FullMap = false;
        public string FullMapKey = "Shift+F3";
        // Paint speed for a modest PC.
        public int Fps = 60;
        // The window only while the game runs, and gone with it.
        public bool CloseWithGame = true;
        // The whole-island picture: full size, and its zoom.
        public double FullSize = 640, FullZoom = 1;
        // Which slices of the map's data the overlay draws.
        public bool LayerZones = true, LayerWater = true, LayerRivers = true,
                    LayerBeaches = true, LayerWildlife = true, LayerFood = true,
                    LayerCaves = true, LayerRegions = true, LayerPlaces = true;
        public bool LayerAI = true;
        public bool NotifySafe = true, NotifyBounty = true, NotifyInvite = true,
                    NotifyHungerThirst = true, NotifyGrowth = true, NotifyPrime = true,
                    NotifyRestart = true, NotifyEvents = true;
        // Where each window is put down, remembered apart; the prime panel's entry
        // is filled from its old fields below on first read.
        public System.Collections.Generic.Dictionary<string, Place> Windows
            = new System.Collections.Generic.Dictionary<string, Place>();
        /// <summary>
        /// A stored entry always wins. Otherwise "prime" is seeded from its old fields when
        /// PrimeLeft is set, and any other key from the arguments. The new entry is stored but not
        /// saved, so the arguments matter only the first time.
        /// </summary>
        public Place Win(string key, double left, double top, double width)
        {
            Place p;
            if (Windows.TryGetValue(key, out p) && p != null) return p;
            if (key == "prime" && !double.IsNaN(PrimeLeft))
                p = new Place { Left = PrimeLeft, Top = PrimeTop, Width = PrimeWidth,
                                Opacity = PrimeOpacity, Shown = PrimePanel };
            else p = new Place { Left = left, Top = top, Width = width };
            Windows[key] = p;
            return p;
        }
        // The prime (chart) panel: where it sits, and whether it and its guide show.
        public bool PrimePanel = true, PrimeGuide = true;
        public double PrimeLeft = double.NaN, PrimeTop = double.NaN, PrimeWidth = 300;
        public bool VoiceOn = true;
        public bool VoiceOpenMic = false;
        public string PttKey = "V";           // talk to the companion
        public string WhisperKey = "B";
        public string RadioKey = "N";
        public bool MapShown = true;   // the small map window
        public bool CpuOnly = false;
        public bool Hidden;
        public bool GuideSeen;

        // Servers match whatever their case and trailing slashes.
        static bool SameServer(string a, string b)
        {
            return a != null && string.Equals(a.TrimEnd('/'), b.TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Per user, under the roaming application data folder.
        /// </summary>
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LORDATRA Overlay 2"); }
        }
        // Best-efforts trail kept beside the settings, for when somebody asks
        // what happened. Started afresh once it grows past about 200 KB.
        public static void Log(string what)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var file = Path.Combine(Folder, "app.log");
                // Deleted once past 200,000 bytes, so the next line starts a fresh file.
                if (System.IO.File.Exists(file) && new FileInfo(file).Length > 200000) System.IO.File.Delete(file);
                System.IO.File.AppendAllText(file, DateTime.Now.ToString("s") + " " + what + Environment.NewLine);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// This property hides System.IO.File inside the class, which is why the type is written
        /// out in full elsewhere.
        /// </summary>
        static string File { get { return Path.Combine(Folder, "config.json"); } }

        /// <summary>
        /// Never null: a missing or unreadable file gives the defaults. The server is then brought
        /// into line and saved only if it changed.
        /// </summary>
        public static Config Load()
        {
            Config c = null;
            try
            {
                if (System.IO.File.Exists(File))
                {
                    var j = new JavaScriptSerializer();
                    c = j.Deserialize<Config>(System.IO.File.ReadAllText(File));
                }
            }
            catch (Exception) { }
            c = c ?? new Config();
            // The old address moves over to the live one; any other server, or a
            // site login, is reset to the live site and signed out.
            if (SameServer(c.Server, OldLiveServer) && string.IsNullOrEmpty(c.SiteLogin))
            {
                c.Server = LiveServer; c.Save();
            }
            else if (!SameServer(c.Server, LiveServer) || !string.IsNullOrEmpty(c.SiteLogin))
            {
                // Clearing the token means linking again.
                c.Server = LiveServer; c.SiteLogin = ""; c.Token = ""; c.Save();
            }
            return c;
        }

        /// <summary>
        /// Failures are dropped, so a caller can't tell the file wasn't written.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var j = new JavaScriptSerializer();
                System.IO.File.WriteAllText(File, j.Serialize(this));
            }
            catch (Exception) { }
        }
    }
}
