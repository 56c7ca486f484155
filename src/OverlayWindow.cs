/*
 * Runs a topmost, transparent map overlay that owns a set of side panels, a tray menu, global
 * hotkeys and several timers and background loops. After the window loads, Start fetches the map
 * image and starts a push feed and three polling loops on the thread pool. Every result is
 * marshalled back to the window's dispatcher, so OnMessage, the loops' updates and the timers all
 * change view state on one thread. A 15 ms render timer steps the tracks and repaints only when
 * Signature changes, which is why updates bump stateVersion, aiVersion or FoodVersion. Cancelling
 * stop ends the feed and every loop, on close, on game exit or before an update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Forms;

namespace TelroTra
{
    public class OverlayWindow : Window
    {
        /// <summary>
        /// Uses the icon associated with the running executable; if extraction throws or returns
        /// null, the generic application icon is used instead.
        /// </summary>
        static System.Drawing.Icon AppIcon()
        {
            try
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (icon != null) return icon;
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }

        readonly Config config;
        readonly Api api;
        readonly MapView view = new MapView();
        /// <summary>
        /// Cancelled when the window closes, when the game has closed, or before an installed
        /// update shuts the app down; the feed and all three loops watch its token.
        /// </summary>
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        NotifyIcon tray;
        ToolStripMenuItem interactiveItem, hideItem, fullItem;
        IntPtr hwnd;
        /// <summary>
        /// True while the overlay takes mouse input; false means clicks pass through to the game
        /// underneath.
        /// </summary>
        bool interactive;
        /// <summary>
        /// Set by each "pos" message: true only when that message carried a "me" entry.
        /// </summary>
        bool spawned;
        /// <summary>
        /// Becomes true once the game has been seen running, so close-with-game never fires when
        /// the overlay was started before the game.
        /// </summary>
        bool gameSeen;
        /// <summary>
        /// Besides "connecting", "connected" and "refused", any other value, such as "map image
        /// failed", is shown as offline by StatusLine.
        /// </summary>
        string feedState = "connecting";
        /// <summary>
        /// MinValue means the game is not currently missing; otherwise it marks when the game was
        /// first found gone.
        /// </summary>
        DateTime gameGoneSince = DateTime.MinValue;
        string source = "", ticks = "";

        readonly Stats statsData = new Stats();
        readonly PanelWindow prime, stats, where, voiceWin, notes;
        readonly List<PanelWindow> panels = new List<PanelWindow>();
        readonly Notifier notifier;
        readonly VoiceHost voice;
        /// <summary>
        /// Counters with no meaning of their own: bumping one changes Signature, which forces a
        /// repaint on the next tick.
        /// </summary>
        int aiVersion, stateVersion;

        /// <summary>
        /// Guards CheckForUpdate so the timed checks and the menu item never run two checks at
        /// once.
        /// </summary>
        bool updating;
        /// <summary>
        /// Limits the relink prompt to once per run, even if the link is refused again later.
        /// </summary>
        bool relinkAsked;
        /// <summary>
        /// Set when the website refuses the link; it stretches the polling delays to five minutes
        /// and is cleared when the feed reports "connected".
        /// </summary>
        bool unlinked;
        bool savingWaypoints;
        /// <summary>
        /// Bumped on the window's thread by every local waypoint edit; WaypointLoop compares it
        /// before and after a fetch to drop stale results.
        /// </summary>
        volatile int waypointEdits;
        const int WAYPOINT_LIMIT = 20;

        public OverlayWindow(Config config)
        {
            this.config = config;
            api = new Api(config);
            // Api may report the lost link from a background thread, so the handler is queued onto
            // the dispatcher instead of called directly.
            api.Unlinked = () => Dispatcher.BeginInvoke(new Action(OnUnlinked));

            Title = "LORDATRA Overlay";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            Left = config.Left;
            Top = config.Top;
            Opacity = config.Opacity;
            view.Config = config;
            view.Metres = config.Metres;
            view.FullMap = config.FullMap;
            view.FullZoom = config.FullZoom;
            view.ShowPrime = false;
            view.ShowGuide = config.PrimeGuide;
            view.Data = MapData.Cached();
            // Sizing needs view.Config and FullMap, so it runs after they are set above.
            Size();
            Content = view;
            RenderOptions.SetBitmapScalingMode(view, BitmapScalingMode.HighQuality);

            var work = SystemParameters.WorkArea;
            // Side panels start next to the map: prime conditions 12 px to its right, stats 12 px
            // below its status row, and the location panel 178 px further down; PanelWindow
            // receives these only as starting positions.
            prime = Panel("prime", "Prime conditions", config.Left + config.Size + 12, config.Top, 300);
            stats = Panel("stats", "Stats", config.Left, config.Top + config.Size + MapView.STATUS + 12, 260);
            where = Panel("status", "Where you are", config.Left, config.Top + config.Size + MapView.STATUS + 190, 260);
            // The voice and notification panels are placed against the screen's work area instead
            // of the map.
            voiceWin = Panel("voice", "Voice", work.Right - 330, work.Top + 140, 300);
            notes = Panel("notes", "Notifications", work.Left + 16, work.Top + 16, 300);
            // The notification panel stays empty until the notifier has something to show;
            // ApplyVisibility updates this.
            notes.HasLines = false;

            view.Prime = new Prime();
            notifier = new Notifier(config) { WaterHint = WaterHint };
            voice = new VoiceHost(config);
            voice.Changed += () => voiceWin.SetLines(voice.Lines());

            // The native handle exists only from this event on, so click-through, the message hook
            // and the hotkeys are all set up here; the first registration shows no confirmation
            // balloon.
            SourceInitialized += (s, e) =>
            {
                hwnd = new WindowInteropHelper(this).Handle;
                Native.ClickThrough(hwnd, true);
                HwndSource.FromHwnd(hwnd).AddHook(Hook);
                RegisterKeys(false);
            };

            // In interactive mode a click within 15 px of the gear icon opens settings; any other
            // left click drags the window.
            MouseLeftButtonDown += (s, e) =>
            {
                if (!interactive) return;
                var click = e.GetPosition(view);
                var gear = MapView.Gear(Width);
                if ((click - gear).Length <= 15) { ShowSettings(); return; }
                DragMove();
            };
            // Saves the position after a drag ends.
            MouseLeftButtonUp += (s, e) => Remember();
            MouseRightButtonUp += (s, e) => { if (interactive) WaypointMenu(e.GetPosition(view)); };
            MouseWheel += OnWheel;
            // Cancelling stop first makes the background loops exit instead of posting into a
            // closed window.
            Closed += (s, e) =>
            {
                stop.Cancel();
                tray?.Dispose();
                foreach (var p in panels) p.Close();
                voice.Stop();
                voice.Close();
            };

            // Render priority keeps track animation smooth; the interval is retuned on every tick
            // below.
            var tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
            tick.Tick += (s, e) =>
            {
                view.Me.Step();
                foreach (var m in view.Mates.Values) m.Track.Step();
                view.Status = StatusLine();
                // Runs fast only while something moves: in interactive mode, or when a track has
                // an Age below 0.6. Fps is floored at 10 and the interval at 15 ms: Fps 60 gives
                // 1000 / 60 - 1 ≈ 15.7 ms, Fps 30 gives about 32.3 ms, Fps 5 is treated as 10 and
                // gives 99 ms. Otherwise the timer idles at 100 ms.
                var wanted = TimeSpan.FromMilliseconds(interactive ||
                    (view.Me.Has && view.Me.Age < 0.6) || view.Mates.Values.Any(m => m.Track.Age < 0.6)
                        ? Math.Max(15, 1000.0 / Math.Max(10, config.Fps) - 1) : 100);
                if (tick.Interval != wanted) tick.Interval = wanted;
                // While hidden, tracks still step but nothing repaints and lastSignature stays
                // stale; ApplyVisibility clears it when the map shows again.
                if (Visibility != Visibility.Visible) return;
                var sig = Signature();
                // An unchanged signature means nothing on screen would differ, so the repaint is
                // skipped.
                if (sig == lastSignature) return;
                lastSignature = sig;
                view.InvalidateVisual();
            };
            tick.Start();

            var info = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Once a second the location panel is refreshed; the notifier only gets positions
            // while spawned, but ticks and notes always run.
            info.Tick += (s, e) =>
            {
                where.SetLines(Where.Lines(view.Data, view.Me, spawned));
                if (spawned) notifier.OnPosition(view.Data, view.Me);
                notifier.Tick();
                ShowNotes();
            };
            info.Start();

            MakeTray();
            // Startup dialogs are exclusive: after an update the release notes file is shown and
            // deleted, so it appears only once; otherwise the guide if it was never seen,
            // otherwise the how-to if enabled. Start runs after whichever dialog call returns.
            Loaded += async (s, e) =>
            {
                prime.SetLines(view.Prime.Cards());
                stats.SetLines(statsData.Lines());
                voiceWin.SetLines(voice.Lines());
                ApplyVisibility();
                if (config.VoiceOn) voice.Start();
                if (Environment.GetCommandLineArgs().Contains("--updated") && System.IO.File.Exists(Updater.WhatsNewFile))
                {
                    try
                    {
                        var notes = System.IO.File.ReadAllText(Updater.WhatsNewFile);
                        System.IO.File.Delete(Updater.WhatsNewFile);
                        Controls.ShowWhatsNew(notes);
                    }
                    catch (Exception ex) { Config.Log("What's new: " + ex); }
                }
                else if (!config.GuideSeen) SettingsWindow.Guide(config);
                else if (config.ShowHowTo) Controls.ShowHowTo(config);
                await Start();
            };

            // Starting hidden leaves the panels to ApplyVisibility, which Loaded calls.
            if (config.Hidden || !config.MapShown) Visibility = Visibility.Hidden;

            // One-shot: the first automatic update check waits 30 seconds after start and then the
            // timer stops itself.
            var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            first.Tick += async (s, e) => { first.Stop(); if (config.AutoUpdate) await CheckForUpdate(false); };
            first.Start();

            // Every 2 s: the first tick that finds the game gone only stamps the time, and the app
            // exits on the first later tick at least 10 s after that stamp, so roughly 10 to 12 s
            // after the game closes. Any tick that sees the game again resets the stamp.
            var gameCheck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            gameCheck.Tick += (s, e) =>
            {
                if (Native.GameOpen()) { gameSeen = true; gameGoneSince = DateTime.MinValue; return; }
                if (!gameSeen || !config.CloseWithGame) return;
                if (gameGoneSince == DateTime.MinValue) { gameGoneSince = DateTime.UtcNow; return; }
                if ((DateTime.UtcNow - gameGoneSince).TotalSeconds >= 10)
                {
                    Config.Log("the game closed: closing with it");
                    stop.Cancel();
                    tray.Visible = false;
                    System.Windows.Application.Current.Shutdown();
                }
            };
            gameCheck.Start();
            // Repeats every six hours, checking only when automatic updates are on.
            var daily = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
            daily.Tick += async (s, e) => { if (config.AutoUpdate) await CheckForUpdate(false); };
            daily.Start();
        }

        /// <summary>
        /// Every panel goes through here so the panels list can apply opacity, interactivity,
        /// visibility and closing to all of them.
        /// </summary>
        PanelWindow Panel(string key, string caption, double left, double top, double width)
        {
            var p = new PanelWindow(config, key, caption, left, top, width);
            panels.Add(p);
            return p;
        }

        /// <summary>
        /// Resetting this to "" forces a repaint on the next tick, since Signature always contains
        /// '|' and can never be empty.
        /// </summary>
        string lastSignature = "";
        /// <summary>
        /// Positions are divided by unit, the world distance covered by one pixel, and kept to a
        /// tenth of it. With Metres 800 and Width 300, unit is 800 * 100 / 300 ≈ 266.7, so a move
        /// under about 26.7 world units leaves the signature unchanged. Width is floored at 100 to
        /// keep the division bounded.
        /// </summary>
        string Signature()
        {
            // Everything that can make the map look different. Positions snap to what is
            // drawn on screen, and the status line only repaints once it visibly changes.
            var unit = view.FullMap
                ? 1112000.0 / Math.Max(100, Width) / view.FullZoom
                : view.Metres * 100.0 / Math.Max(100, Width);
            // A track without a reading gives "-", and a NaN camera angle counts as 0, so mates,
            // which never carry one, compare stably.
            string P(Track t)
            {
                if (!t.Has) return "-";
                return string.Format("{0},{1},{2},{3}",
                    Math.Round(t.X / unit * 10), Math.Round(t.Y / unit * 10),
                    Math.Round(t.Yaw), double.IsNaN(t.Cam) ? 0 : Math.Round(t.Cam));
            }
            var sb = new System.Text.StringBuilder();
            sb.Append(P(view.Me)).Append('|');
            // The "N ticks" text is stripped, so a changing server tick count alone never
            // repaints.
            sb.Append(System.Text.RegularExpressions.Regex.Replace(view.Status, @"\d+ ticks", "")).Append('|');
            sb.Append(stateVersion).Append('|');
            sb.Append(view.Metres).Append(view.ShowPrime).Append(view.ShowGuide).Append(view.FullMap)
              .Append(view.FullZoom).Append(view.Interactive).Append(Width).Append('|');
            sb.Append(view.Waypoints.Sum(w => w.X + w.Y + (w.Guided ? 1 : 0))).Append(view.Waypoints.Count);
            foreach (var m in view.Mates.Values) sb.Append('|').Append(P(m.Track));
            // Health is kept in steps of 1/40, and a NaN health is written as -1.
            foreach (var kv in view.MateInfo) sb.Append('|').Append(kv.Key).Append(double.IsNaN(kv.Value.Health) ? -1 : Math.Round(kv.Value.Health * 40)).Append(kv.Value.Bleeding);
            sb.Append('|').Append(aiVersion).Append('|').Append(view.FoodVersion);
            return sb.ToString();
        }

        /// <summary>
        /// Full map and minimap keep separate side lengths, so switching modes resizes the window;
        /// PanelH is recomputed for the new side first because Height depends on it.
        /// </summary>
        void Size()
        {
            var side = view.FullMap ? config.FullSize : config.Size;
            view.PanelH = view.PanelHeight(side);
            Width = side;
            // The map is a square of side pixels, with the status row and the panel height below
            // it. The panels placed in the constructor leave the same status row.
            Height = side + MapView.STATUS + view.PanelH;
        }

        /// <summary>
        /// Hidden wins over MapShown for the map, and each panel applies the hidden flag itself.
        /// Becoming visible clears lastSignature because repaints were skipped while hidden.
        /// </summary>
        void ApplyVisibility()
        {
            var show = config.MapShown && !config.Hidden;
            if (show && Visibility != Visibility.Visible) { Visibility = Visibility.Visible; lastSignature = ""; }
            else if (!show && Visibility == Visibility.Visible) Visibility = Visibility.Hidden;
            voiceWin.HasLines = config.VoiceOn;
            notes.HasLines = notifier.Any;
            foreach (var p in panels) p.Apply(config.Hidden);
        }

        /// <summary>
        /// Runs only when the notifier flags a change, and clears the flag before reading the
        /// lines. The lines depend on interactive, which is why SetInteractive sets Changed before
        /// calling this.
        /// </summary>
        void ShowNotes()
        {
            if (!notifier.Changed) return;
            notifier.Changed = false;
            notes.SetLines(notifier.Lines(interactive));
            ApplyVisibility();
        }

        /// <summary>
        /// Returns "" without map data, without a position or when no water is found (infinite
        /// distance). Under 3 it names the water type; from 1000 up it shows km to one decimal,
        /// 1234 giving "1.2 km"; below that metres are rounded to tens, 347 giving "350 m". The
        /// direction comes from Where.Wind of the offset from the player to the water.
        /// </summary>
        string WaterHint()
        {
            if (view.Data == null || !view.Me.Has) return "";
            var (dist, wx, wy, type) = Where.Water(view.Data, view.Me.X, view.Me.Y);
            if (double.IsInfinity(dist)) return "";
            if (dist < 3) return "You're at a " + type + ".";
            return "Water: " + (dist >= 1000 ? (dist / 1000).ToString("0.0") + " km" : (Math.Round(dist / 10) * 10) + " m") + " " + Where.Wind(wx - view.Me.X, wy - view.Me.Y) + ".";
        }

        /// <summary>
        /// Index 0 is empty so hotkey ids 1 to 5 line up with their names; ShortcutKeys skips it.
        /// </summary>
        static readonly string[] KeyNames = { "", "Interactive mode", "Hide / show", "Full map / minimap", "More see-through", "More solid" };

        /// <summary>
        /// Any id other than 1 to 4 falls through to OpacityUpKey, so only ids 1 to 5 are
        /// meaningful.
        /// </summary>
        string KeyOf(int id)
        {
            switch (id)
            {
                case 1: return config.InteractiveKey;
                case 2: return config.HideKey;
                case 3: return config.FullMapKey;
                case 4: return config.OpacityDownKey;
                default: return config.OpacityUpKey;
            }
        }

        /// <summary>
        /// Tries all five ids even after a failure and lists every key that could not be taken in
        /// one warning. The tray labels are refreshed to the configured keys whether or not
        /// registration worked; the confirmation balloon shows only when tell is set and nothing
        /// failed.
        /// </summary>
        void RegisterKeys(bool tell)
        {
            var failed = new List<string>();
            for (int i = 1; i <= 5; i++)
                if (!Native.Hotkey(hwnd, i, KeyOf(i))) failed.Add(KeyOf(i));
            if (interactiveItem != null) interactiveItem.Text = "Interactive mode (" + config.InteractiveKey + ")";
            if (hideItem != null) hideItem.Text = "Hide / show everything (" + config.HideKey + ")";
            if (fullItem != null) fullItem.Text = "Full map / minimap (" + config.FullMapKey + ")";
            if (failed.Count > 0)
                tray?.ShowBalloonTip(5000, "LORDATRA Overlay",
                    string.Join(" and ", failed) + " can't be used: another program has it. Pick another from the overlay's icon.",
                    ToolTipIcon.Warning);
            else if (tell)
                tray?.ShowBalloonTip(3000, "LORDATRA Overlay",
                    config.InteractiveKey + ": interactive. " + config.HideKey + ": hide. " + config.FullMapKey + ": full map.",
                    ToolTipIcon.Info);
        }

        /// <summary>
        /// The dialog edits the array in place; the new keys are read back in hotkey-id order only
        /// when it returns true, then saved and registered again with a confirmation.
        /// </summary>
        void ShortcutKeys()
        {
            var current = new[] { config.InteractiveKey, config.HideKey, config.FullMapKey, config.OpacityDownKey, config.OpacityUpKey };
            if (!Controls.ShortcutKeys(KeyNames.Skip(1).ToArray(), current)) return;
            config.InteractiveKey = current[0];
            config.HideKey = current[1];
            config.FullMapKey = current[2];
            config.OpacityDownKey = current[3];
            config.OpacityUpKey = current[4];
            config.Save();
            RegisterKeys(true);
        }

        /// <summary>
        /// For WM_HOTKEY, the wParam carries the id passed to Native.Hotkey, mapping 1 to 5 onto
        /// the same actions as KeyOf. Other messages are left unhandled.
        /// </summary>
        IntPtr Hook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled)
        {
            if (msg == Native.WM_HOTKEY)
            {
                if ((int)w == 1) SetInteractive(!interactive);
                if ((int)w == 2) ToggleHidden();
                if ((int)w == 3) ToggleFull();
                if ((int)w == 4) StepOpacity(-0.1);
                if ((int)w == 5) StepOpacity(0.1);
                handled = true;
            }
            return IntPtr.Zero;
        }

        // Each window has its own opacity, so a key step moves them all.
        void StepOpacity(double by)
        {
            // Clamped to 0.3 to 1 and rounded to two decimals, so 0.35 - 0.1 gives 0.3 and
            // repeated steps don't drift. Each panel keeps its own stored opacity and moves by the
            // same step.
            config.Opacity = Math.Round(Math.Max(0.3, Math.Min(1, config.Opacity + by)), 2);
            foreach (var p in panels) p.Place.Opacity = Math.Round(Math.Max(0.3, Math.Min(1, p.Place.Opacity + by)), 2);
            ApplyOpacity();
        }

        /// <summary>
        /// Copies the stored opacities onto the live windows and saves, for both key steps and the
        /// settings hook.
        /// </summary>
        void ApplyOpacity()
        {
            Opacity = config.Opacity;
            foreach (var p in panels) p.Opacity = p.Place.Opacity;
            config.Save();
        }

        /// <summary>
        /// asked is true only when the user requested the check; automatic checks stay silent when
        /// up to date, when the install fails and on errors. A successful install cancels the
        /// loops, hides the tray icon and shuts the app down.
        /// </summary>
        async Task CheckForUpdate(bool asked)
        {
            if (updating) return;
            updating = true;
            try
            {
                var updater = new Updater(config);
                if (!await updater.Check())
                {
                    if (asked) tray.ShowBalloonTip(3000, "LORDATRA Overlay", "You have the newest version (" + Updater.Current.ToString(3) + ").", ToolTipIcon.Info);
                    return;
                }
                tray.ShowBalloonTip(4000, "LORDATRA Overlay", "Updating to " + updater.Available.ToString(3) + (updater.Notes != "" ? ": " + updater.Notes : "…"), ToolTipIcon.Info);
                if (await updater.Install()) { stop.Cancel(); tray.Visible = false; System.Windows.Application.Current.Shutdown(); }
                else if (asked) tray.ShowBalloonTip(5000, "LORDATRA Overlay", "The update didn't check out, so it wasn't installed. Try again later.", ToolTipIcon.Warning);
            }
            catch (Exception ex)
            {
                if (asked) tray.ShowBalloonTip(5000, "LORDATRA Overlay", "Couldn't check for updates: " + ex.Message, ToolTipIcon.Warning);
            }
            finally { updating = false; }
        }

        /// <summary>
        /// BitmapCacheOption.OnLoad reads the image fully at EndInit, and Freeze makes it read-only
        /// so the view can keep it. A failure only marks feedState and is overwritten by the next
        /// feed state report. The feed and loops are started without being awaited; feed messages
        /// and states are queued onto the dispatcher.
        /// </summary>
        async Task Start()
        {
            try
            {
                var img = await api.MapImage();
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(img);
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                view.Image = bi;
                stateVersion++;
            }
            catch (Exception ex) { feedState = "map image failed"; Config.Log("map image: " + ex.Message); }

            Task.Run(() => api.Feed(
                m => Dispatcher.BeginInvoke(new Action(() => OnMessage(m))),
                st => Dispatcher.BeginInvoke(new Action(() => OnFeedState(st))), stop.Token));
            Task.Run(WaypointLoop);
            Task.Run(MapLoop);
            Task.Run(InfoLoop);
        }

        /// <summary>
        /// A "refused" state goes through OnUnlinked, which also sets feedState; "connected" clears
        /// unlinked so the loops return to their normal delays.
        /// </summary>
        void OnFeedState(string st)
        {
            feedState = st;
            if (st == "connected") unlinked = false;
            if (st == "refused") OnUnlinked();
        }

        // The PC's link is gone on the website side (its map was disconnected): tell it once,
        // then ask to link again.
        void OnUnlinked()
        {
            // Runs once per refused stretch: it drops the feed and stops voice. The balloon and
            // the Yes/No prompt appear only on the first refusal of the run; Yes relinks, which
            // restarts the app.
            if (unlinked) return;
            unlinked = true;
            feedState = "refused";
            api.DropFeed();
            voice.Stop();
            if (relinkAsked) return;
            relinkAsked = true;
            tray?.ShowBalloonTip(6000, "LORDATRA Overlay", "The website doesn't know this PC's link any more. Link it again from the tray icon: Settings, Link again with a new code.", ToolTipIcon.Warning);
            if (System.Windows.MessageBox.Show("The website doesn't know this PC's link any more (was it disconnected on the website's Map tab?)." + Environment.NewLine
                + Environment.NewLine + "Link it again now? You'll need a new code from the Map tab (Connect the overlay app).",
                "LORDATRA Overlay", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) Relink();
        }

        /// <summary>
        /// Sends the current data version; a null reply leaves the map as it is. Raw JSON is kept
        /// only after it parses, and the new data is swapped in on the window's thread with a
        /// repaint. Errors are logged and retried after 10 minutes; cancellation ends the loop.
        /// </summary>
        async Task MapLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var json = await api.MapJson(view.Data?.Version);
                    if (json != null)
                    {
                        var data = MapData.Parse(json);
                        if (data != null)
                        {
                            MapData.Keep(json);
                            await Dispatcher.BeginInvoke(new Action(() => { view.Data = data; stateVersion++; }));
                        }
                    }
                }
                catch (Exception ex) { Config.Log("map: " + ex.Message); }
                try { await Task.Delay(TimeSpan.FromMinutes(10), stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        }

        async Task WaypointLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var edits = waypointEdits;
                    // edits is read before the request, so a local edit made while the fetch was
                    // out makes the comparison fail and the fetched list is dropped. Errors are
                    // ignored and the loop retries after 4 s, or 5 minutes while unlinked.
                    var wps = await api.Waypoints();
                    // Skipped during a local save, or after a local edit made while this fetch was
                    // out, see ChangeWaypoints. Both are read on the window's thread.
                    await Dispatcher.BeginInvoke(new Action(() => { if (!savingWaypoints && edits == waypointEdits) view.Waypoints = wps; }));
                }
                catch (Exception) { }
                try { await Task.Delay(unlinked ? 300000 : 4000, stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        }

        async Task InfoLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // Every 20 s, or 5 minutes while unlinked, fresh info updates the stats panel
                    // and the notifier on the window's thread; a null reply changes nothing.
                    var info = await api.Info();
                    if (info != null)
                        await Dispatcher.BeginInvoke(new Action(() => { statsData.Info = info; stats.SetLines(statsData.Lines()); notifier.OnInfo(info); ShowNotes(); }));
                }
                catch (Exception ex) { Config.Log("info: " + ex.Message); }
                try { await Task.Delay(TimeSpan.FromSeconds(unlinked ? 300 : 20), stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Returns the non-empty string forms of the array stored under key; a null dictionary, a
        /// missing key or a non-array value gives an empty sequence.
        /// </summary>
        static IEnumerable<string> Strings(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is object[] arr
                ? arr.Select(x => x == null ? null : x.ToString()).Where(x => !string.IsNullOrEmpty(x)) : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Dispatches on the "t" field; unknown types and messages without "t" are ignored. For
        /// "pos", mates without an "id" are skipped, and a mate missing from this message is
        /// removed together with its health and bleeding entry.
        /// </summary>
        void OnMessage(Dictionary<string, object> m)
        {
            var type = m.TryGetValue("t", out var typeValue) ? typeValue as string : null;
            if (type == "pos")
            {
                var me = m.TryGetValue("me", out var im) ? im as Dictionary<string, object> : null;
                spawned = me != null;
                if (me != null)
                {
                    view.Me.Reading(Api.Num(me, "x"), Api.Num(me, "y"), Api.Num(me, "yaw"), Api.Num(me, "cam"));
                    source = me.TryGetValue("src", out var s) ? s as string : "";
                }
                var seen = new HashSet<string>();
                // A new mate is named "Pack mate" only when its row has no "name" key; existing
                // mates keep the name from their first message.
                if (m.TryGetValue("mates", out var mx) && mx is object[] mates)
                    foreach (var row in mates.OfType<Dictionary<string, object>>())
                    {
                        var id = row.TryGetValue("id", out var idv) ? idv?.ToString() : null;
                        if (id == null) continue;
                        seen.Add(id);
                        if (!view.Mates.TryGetValue(id, out var entry))
                            entry = (row.TryGetValue("name", out var nv) ? nv?.ToString() : "Pack mate", new Track());
                        entry.Track.Reading(Api.Num(row, "x"), Api.Num(row, "y"), Api.Num(row, "yaw"), double.NaN);
                        view.Mates[id] = entry;
                    }
                foreach (var gone in view.Mates.Keys.Where(k => !seen.Contains(k)).ToList()) { view.Mates.Remove(gone); view.MateInfo.Remove(gone); }
            }
            else if (type == "ai" && m.TryGetValue("list", out var ix) && ix is object[] arr)
            {
                // Each AI entry becomes its "s" label, "?" when missing or null, plus position and
                // yaw; aiVersion forces the repaint.
                view.AI = arr.OfType<Dictionary<string, object>>().Select(a =>
                    ((a.TryGetValue("s", out var sv) ? sv?.ToString() : null) ?? "?", Api.Num(a, "x"), Api.Num(a, "y"), Api.Num(a, "yaw"))).ToList();
                aiVersion++;
            }
            else if (type == "food" && m.TryGetValue("list", out var fx) && fx is object[] fa)
            {
                // Missing or null "cat" and "ft" become "", and the centre, reach and receive time
                // are stored with the list.
                view.LiveFood = fa.OfType<Dictionary<string, object>>()
                    .Select(o => new Shape { Cat = o.TryGetValue("cat", out var cv) ? (cv?.ToString() ?? "") : "", FoodType = o.TryGetValue("ft", out var fv) ? (fv?.ToString() ?? "") : "", X = Api.Num(o, "x"), Y = Api.Num(o, "y") }).ToList();
                view.LiveFoodAt = new Point(Api.Num(m, "cx"), Api.Num(m, "cy"));
                view.LiveFoodReach = Api.Num(m, "reach");
                view.LiveFoodTime = DateTime.UtcNow;
                view.FoodVersion++;
            }
            else if (type == "view")
            {
                // ticks becomes "" when "server" has no ticks value, which hides it in the status
                // line.
                if (m.TryGetValue("server", out var sx) && sx is Dictionary<string, object> sv)
                    ticks = sv.TryGetValue("ticks", out var tv) && tv != null ? tv + " ticks" : "";
                // Each live point is matched to the first zone whose centre lies within 100 units
                // on both axes, a square box rather than a circle; points with no such zone are
                // dropped. Without map data, Live keeps its previous value.
                if (view.Data != null && m.TryGetValue("live", out var lx) && lx is object[] live)
                {
                    var ids = new HashSet<string>();
                    foreach (var kv in live.OfType<object[]>().Where(x => x.Length >= 2))
                    {
                        var x = Convert.ToDouble(kv[0]);
                        var y = Convert.ToDouble(kv[1]);
                        var zone = view.Data.Zones.FirstOrDefault(zz => Math.Abs(zz.X - x) < 100 && Math.Abs(zz.Y - y) < 100);
                        if (zone != null) ids.Add(zone.Id);
                    }
                    view.Live = ids;
                }
                var me = m.TryGetValue("me", out var im) ? im as Dictionary<string, object> : null;
                if (me != null)
                {
                    view.Counted = new HashSet<string>(Strings(me, "counted"));
                    view.Here = new HashSet<string>(Strings(me, "here"));
                    view.Diet = me.TryGetValue("diet_type", out var dt) && dt != null ? dt.ToString() : "";
                    view.Species = me.TryGetValue("species", out var sp) && sp != null ? sp.ToString() : "";
                    view.Growth = Api.Num(me, "growth");
                }
                // Health and bleeding are kept per mate id; bleeding is true only for a real
                // boolean true.
                if (m.TryGetValue("mates", out var mx) && mx is object[] mates)
                    foreach (var row in mates.OfType<Dictionary<string, object>>())
                    {
                        var id = row.TryGetValue("id", out var idv) ? idv?.ToString() : null;
                        if (id != null) view.MateInfo[id] = (Api.Num(row, "health"), row.TryGetValue("bleeding", out var bv) && bv is bool b && b);
                    }
                // Only repaint when something it shows has actually changed.
                var key = string.Join(",", view.Live.OrderBy(x => x)) + "|" + string.Join(",", view.Counted.OrderBy(x => x)) + "|" + string.Join(",", view.Here.OrderBy(x => x)) + "|" + view.Diet + "|" + view.Species + "|" + (!double.IsNaN(view.Growth) && view.Growth < 0.5);
                // The key joins sorted sets, so arrival order doesn't matter; growth only counts
                // as below 0.5 or not.
                if (key != view.StateKey) { view.StateKey = key; stateVersion++; }
                view.Prime.Read(me);
                statsData.Read(me);
                prime.SetLines(view.Prime.Cards());
                stats.SetLines(statsData.Lines());
                notifier.OnView(view.Prime, statsData);
                ShowNotes();
            }
        }

        /// <summary>
        /// Checks run in order: refused link, then feed not connected, then not spawned, then the
        /// live line. Example: "live · 1234 ticks · 800 m"; 1500 metres shows "1.5 km"; a full-map
        /// zoom up to 1.01 shows "whole island" and zoom 4 shows "×4".
        /// </summary>
        string StatusLine()
        {
            if (unlinked || feedState == "refused") return "The website refused the link: relink from the tray icon";
            if (feedState != "connected") return feedState == "connecting" ? "Connecting…" : "Offline, trying again";
            if (!spawned) return "Not spawned in" + (ticks != "" ? " · " + ticks : "");
            var feed = source == "stream" ? "live" : source == "rcon" ? "RCON" : source;
            var range = view.FullMap
                ? (view.FullZoom <= 1.01 ? "whole island" : "×" + view.FullZoom)
                : (view.Metres >= 1000 ? (view.Metres / 1000).ToString("0.#") + " km" : view.Metres + " m");
            return feed + (ticks != "" ? " · " + ticks : "") + " · " + range;
        }

        /// <summary>
        /// On a waypoint the menu offers guide or stop, and remove. Elsewhere both add items are
        /// shown but disabled at WAYPOINT_LIMIT, and only when the click maps to a world point.
        /// With no items, such as off the map with nothing guided, no menu opens.
        /// </summary>
        void WaypointMenu(Point at)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            System.Windows.Controls.MenuItem Add(string text, Action act, bool enabled = true)
            {
                var item = new System.Windows.Controls.MenuItem { Header = text, IsEnabled = enabled };
                item.Click += (s, e) => act();
                menu.Items.Add(item);
                return item;
            }
            var near = view.WaypointAt(at);
            if (near != null)
            {
                var id = near.Id;
                var name = string.IsNullOrEmpty(near.Name) ? "this waypoint" : near.Name;
                // Guiding is exclusive: every waypoint's flag is reset except the chosen id.
                if (near.Guided) Add("Stop guiding to " + name, () => ChangeWaypoints(l => { foreach (var w in l) w.Guided = false; }), true);
                else Add("Guide me to " + name, () => ChangeWaypoints(l => { foreach (var w in l) w.Guided = w.Id == id; }), true);
                Add("Remove " + name, () => ChangeWaypoints(l => l.RemoveAll(w => w.Id == id)), true);
            }
            else
            {
                var world = view.ToWorld(at);
                if (world != null)
                {
                    var full = view.Waypoints.Count >= WAYPOINT_LIMIT;
                    // The id is the first 8 hex characters of a new GUID; the suggested name
                    // numbers from the current count, so 3 waypoints suggest "Waypoint 4". A
                    // cancelled name dialog adds nothing.
                    Add(full ? "Add a waypoint (" + WAYPOINT_LIMIT + " at most: remove one first)" : "Add a waypoint here", () =>
                    {
                        var name = Controls.AskName("New waypoint", "Waypoint " + (view.Waypoints.Count + 1));
                        if (name == null) return;
                        ChangeWaypoints(l => l.Add(new Waypoint { Id = Guid.NewGuid().ToString("N").Substring(0, 8), Name = name, X = world.Value.X, Y = world.Value.Y }));
                    }, !full);
                    Add("Add a waypoint here and guide me to it", () =>
                    {
                        var name = Controls.AskName("New waypoint", "Waypoint " + (view.Waypoints.Count + 1));
                        if (name == null) return;
                        // The id and name are fixed before the change runs, and all other
                        // waypoints lose guidance first so only the new one is guided.
                        var nid = Guid.NewGuid().ToString("N").Substring(0, 8);
                        ChangeWaypoints(l =>
                        {
                            foreach (var x in l) x.Guided = false;
                            l.Add(new Waypoint { Id = nid, Name = name, X = world.Value.X, Y = world.Value.Y, Guided = true });
                        });
                    }, !full);
                }
                if (view.Waypoints.Any(w => w.Guided)) Add("Stop guiding", () => ChangeWaypoints(l => { foreach (var w in l) w.Guided = false; }));
            }
            if (menu.Items.Count == 0) return;
            menu.PlacementTarget = this;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Works on a copy, so the change never touches the list the view currently holds. The view
        /// updates at once, before the save. Bumping waypointEdits drops any fetch already out,
        /// savingWaypoints blocks fetched lists until the save ends, and clearing lastSignature
        /// repaints at once. Save errors are only logged.
        /// </summary>
        async void ChangeWaypoints(Action<List<Waypoint>> change)
        {
            var list = view.Waypoints.Select(w => new Waypoint { Id = w.Id, Name = w.Name, X = w.X, Y = w.Y, Guided = w.Guided }).ToList();
            change(list);
            view.Waypoints = list;
            waypointEdits++;
            lastSignature = "";
            savingWaypoints = true;
            try
            {
                if (!await api.SaveWaypoints(list))
                    tray.ShowBalloonTip(4000, "LORDATRA Overlay", "The website didn't take the waypoint change. Try again in a moment.", ToolTipIcon.Warning);
            }
            catch (Exception ex) { Config.Log("waypoints: " + ex.Message); }
            finally { savingWaypoints = false; }
        }

        /// <summary>
        /// Click-through is the opposite of interactive. Notes are rebuilt because their lines
        /// depend on the mode, and leaving the mode saves the window position and zoom.
        /// </summary>
        void SetInteractive(bool on)
        {
            interactive = on;
            view.Interactive = on;
            Native.ClickThrough(hwnd, !on);
            foreach (var p in panels) p.SetInteractive(on);
            notifier.Changed = true;
            ShowNotes();
            ApplyVisibility();
            if (!on) Remember();
        }

        void ToggleHidden()
        {
            config.Hidden = !config.Hidden;
            ApplyVisibility();
            config.Save();
        }

        /// <summary>
        /// The new mode is saved and the window resized to that mode's stored side.
        /// </summary>
        void ToggleFull()
        {
            view.FullMap = !view.FullMap;
            config.FullMap = view.FullMap;
            Size();
            config.Save();
        }

        /// <summary>
        /// Only in interactive mode. Ctrl+wheel resizes by 20 px within 160 to 900, or up to 1400
        /// on the full map: width 890 plus one notch gives 900. Otherwise the current value snaps
        /// to its nearest preset before stepping, so off-list values join the list.
        /// </summary>
        void OnWheel(object s, MouseWheelEventArgs e)
        {
            if (!interactive) return;
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (ctrl)
            {
                var max = view.FullMap ? 1400 : 900;
                var newSize = Math.Max(160, Math.Min(max, Width + (e.Delta > 0 ? 20 : -20)));
                if (view.FullMap) config.FullSize = newSize; else config.Size = newSize;
                Size();
            }
            else if (view.FullMap)
            {
                // Wheel up zooms in one level; 3 snaps to 2 or 4 first, and the ends clamp at 1
                // and 16.
                var levels = new[] { 1, 2, 4, 8, 16 };
                var i = Array.IndexOf(levels, levels.OrderBy(v => Math.Abs(v - view.FullZoom)).First());
                i = Math.Max(0, Math.Min(levels.Length - 1, i + (e.Delta > 0 ? 1 : -1)));
                view.FullZoom = levels[i];
            }
            else
            {
                // Wheel up shows less ground: 700 snaps to 800, then steps to 500; the ends clamp
                // at 300 and 5000.
                var steps = new[] { 300, 500, 800, 1200, 2000, 3000, 5000 };
                var i = Array.IndexOf(steps, steps.OrderBy(v => Math.Abs(v - view.Metres)).First());
                i = Math.Max(0, Math.Min(steps.Length - 1, i + (e.Delta > 0 ? -1 : 1)));
                view.Metres = steps[i];
            }
            Remember();
        }

        /// <summary>
        /// Saves position, range and zoom together; sizes are stored directly in config when
        /// changed.
        /// </summary>
        void Remember()
        {
            config.Left = Left;
            config.Top = Top;
            config.Metres = view.Metres;
            config.FullZoom = view.FullZoom;
            config.Save();
        }

        /// <summary>
        /// Pairs each checkable tray item with its config getter so SyncTray can match the ticks
        /// after settings change elsewhere.
        /// </summary>
        readonly List<(ToolStripMenuItem item, Func<bool> get)> trayTicks = new List<(ToolStripMenuItem, Func<bool>)>();

        /// <summary>
        /// The handler returns early when the tick already matches config, so SyncTray setting
        /// Checked doesn't save again. A real change saves and bumps stateVersion to repaint the
        /// map.
        /// </summary>
        ToolStripMenuItem Layer(string name, Func<bool> get, Action<bool> set)
        {
            var item = new ToolStripMenuItem(name) { Checked = get(), CheckOnClick = true };
            item.CheckedChanged += (s, e) =>
            {
                if (get() == item.Checked) return;
                set(item.Checked);
                config.Save();
                stateVersion++;
            };
            trayTicks.Add((item, get));
            return item;
        }

        /// <summary>
        /// Key "map" controls the map window itself; every other key must exist in config.Windows.
        /// </summary>
        void ShowWindow(string key, bool on)
        {
            if (key == "map") config.MapShown = on; else config.Windows[key].Shown = on;
            config.Save();
            ApplyVisibility();
            SyncTray();
        }

        /// <summary>
        /// Like Layer, the handler acts only when the tick differs from config, so SyncTray's
        /// updates don't loop back.
        /// </summary>
        ToolStripMenuItem WindowItem(string name, string key)
        {
            Func<bool> get = () => key == "map" ? config.MapShown : config.Windows[key].Shown;
            var item = new ToolStripMenuItem(name) { Checked = get(), CheckOnClick = true };
            item.CheckedChanged += (s, e) => { if (get() != item.Checked) ShowWindow(key, item.Checked); };
            trayTicks.Add((item, get));
            return item;
        }

        /// <summary>
        /// Voice starts or stops to match config, and the voice panel's lines and visibility
        /// follow.
        /// </summary>
        void VoiceChanged()
        {
            if (config.VoiceOn) voice.Start(); else voice.Stop();
            config.Save();
            voiceWin.SetLines(voice.Lines());
            ApplyVisibility();
        }

        void ShowSettings()
        {
            // The hooks let the settings window reuse the same actions as the tray and hotkeys;
            // SyncTray runs once Show returns so the tray ticks reflect any changes.
            SettingsWindow.Show(config, new SettingsHooks
            {
                LayersChanged = () => { config.Save(); stateVersion++; SyncTray(); },
                WindowChanged = ShowWindow,
                GuideLineChanged = v => { config.PrimeGuide = view.ShowGuide = v; config.Save(); },
                OpacityChanged = () => ApplyOpacity(),
                ChangeKeys = ShortcutKeys,
                VoiceChanged = VoiceChanged,
                VoicePage = () => voice.ToggleOnScreen(),
                CheckForUpdates = async () => await CheckForUpdate(true),
                WhatsNew = ShowWhatsNew,
                Relink = Relink,
                Guide = () => SettingsWindow.Guide(config)
            });
            SyncTray();
        }

        void SyncTray()
        {
            // Only items whose tick differs are touched, which keeps their change handlers quiet.
            foreach (var (item, get) in trayTicks)
                if (item.Checked != get()) item.Checked = get();
        }

        /// <summary>
        /// The check's result is ignored; the release notes come from updater.Recent, or a
        /// placeholder when it is empty.
        /// </summary>
        async void ShowWhatsNew()
        {
            try
            {
                var updater = new Updater(config);
                await updater.Check();
                Controls.ShowWhatsNew("You have " + Updater.Current.ToString(3) + ".\n\n" + (updater.Recent.Count > 0 ? Updater.Describe(updater.Recent) : "No release notes yet."));
            }
            catch (Exception ex) { tray.ShowBalloonTip(4000, "LORDATRA Overlay", "Couldn't reach the website: " + ex.Message, ToolTipIcon.Warning); }
        }

        /// <summary>
        /// The cleared token is saved before a new instance starts with --relink, then this
        /// instance exits.
        /// </summary>
        void Relink()
        {
            config.Token = "";
            config.Save();
            System.Diagnostics.Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location, "--relink");
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// The settings entry is bold and double-clicking the icon also opens it.
        /// </summary>
        void MakeTray()
        {
            var menu = new ContextMenuStrip();
            var settings = new ToolStripMenuItem("Settings…", null, (s, e) => ShowSettings()) { Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold) };
            menu.Items.Add(settings);
            menu.Items.Add("-");
            interactiveItem = new ToolStripMenuItem("Interactive mode (" + config.InteractiveKey + ")", null, (s, e) => SetInteractive(!interactive));
            hideItem = new ToolStripMenuItem("Hide / show everything (" + config.HideKey + ")", null, (s, e) => ToggleHidden());
            fullItem = new ToolStripMenuItem("Full map / minimap (" + config.FullMapKey + ")", null, (s, e) => ToggleFull());
            menu.Items.Add(interactiveItem);
            menu.Items.Add(hideItem);
            menu.Items.Add(fullItem);

            var windows = new ToolStripMenuItem("Windows");
            windows.DropDownItems.Add(WindowItem("Map", "map"));
            windows.DropDownItems.Add(WindowItem("Prime conditions", "prime"));
            windows.DropDownItems.Add(WindowItem("Stats (health, bounties)", "stats"));
            windows.DropDownItems.Add(WindowItem("Where you are (region, water)", "status"));
            windows.DropDownItems.Add(WindowItem("Voice", "voice"));
            windows.DropDownItems.Add(WindowItem("Notifications", "notes"));
            // Cancelling a close caused by a click keeps the dropdown open, so several windows or
            // layers can be toggled in one go.
            windows.DropDown.Closing += (s, e) => { if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true; };
            menu.Items.Add(windows);

            var layers = new ToolStripMenuItem("Map layers");
            layers.DropDownItems.Add(Layer("Zones (live bright, counted ✓)", () => config.LayerZones, v => config.LayerZones = v));
            layers.DropDownItems.Add(Layer("Lakes, swamps and mud", () => config.LayerWater, v => config.LayerWater = v));
            layers.DropDownItems.Add(Layer("Rivers", () => config.LayerRivers, v => config.LayerRivers = v));
            layers.DropDownItems.Add(Layer("Beaches", () => config.LayerBeaches, v => config.LayerBeaches = v));
            layers.DropDownItems.Add(Layer("Wildlife (where the animals spawn)", () => config.LayerWildlife, v => config.LayerWildlife = v));
            layers.DropDownItems.Add(Layer("Food you can eat", () => config.LayerFood, v => config.LayerFood = v));
            layers.DropDownItems.Add(Layer("Caves", () => config.LayerCaves, v => config.LayerCaves = v));
            layers.DropDownItems.Add(Layer("Region names", () => config.LayerRegions, v => config.LayerRegions = v));
            layers.DropDownItems.Add(Layer("Places marked by admins", () => config.LayerPlaces, v => config.LayerPlaces = v));
            layers.DropDownItems.Add(Layer("The game's AI (admins and testers)", () => config.LayerAI, v => config.LayerAI = v));
            layers.DropDown.Closing += (s, e) => { if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked) e.Cancel = true; };
            menu.Items.Add(layers);
            menu.Items.Add("Voice: microphone and volumes…", null, (s, e) => voice.ToggleOnScreen());

            menu.Items.Add("-");
            menu.Items.Add("Quick guide", null, (s, e) => SettingsWindow.Guide(config));
            menu.Items.Add("Show the controls", null, (s, e) => Controls.ShowHowTo(config));
            menu.Items.Add("What's new", null, (s, e) => ShowWhatsNew());
            menu.Items.Add("Check for updates now", null, async (s, e) => await CheckForUpdate(true));
            menu.Items.Add(new ToolStripMenuItem("Version " + Updater.Current.ToString(3)) { Enabled = false });
            menu.Items.Add("-");
            menu.Items.Add("Exit", null, (s, e) => System.Windows.Application.Current.Shutdown());

            tray = new NotifyIcon
            {
                Icon = AppIcon(),
                Text = "LORDATRA Overlay",
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.MouseDoubleClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowSettings(); };
            // After an update the balloon shows the new version; otherwise the key reminder shows
            // only when the how-to dialog isn't shown at start.
            if (Environment.GetCommandLineArgs().Contains("--updated"))
                tray.ShowBalloonTip(4000, "LORDATRA Overlay", "Updated to " + Updater.Current.ToString(3) + ".", ToolTipIcon.Info);
            else if (!config.ShowHowTo)
                tray.ShowBalloonTip(4000, "LORDATRA Overlay", config.InteractiveKey + ": interactive. " + config.HideKey + ": hide. " + config.FullMapKey + ": full map.", ToolTipIcon.Info);
        }
    }
}
