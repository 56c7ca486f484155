/*
 * Builds the overlay's settings dialog and its quick guide as modal WinForms windows. Show keeps
 * one dialog in the static field, fills seven tabs from the Config, and saves the Config when the
 * dialog closes. Each tab is built by its own method on a Stack, which places controls top to
 * bottom. The closures on each control either write a Config property, call a SettingsHooks
 * callback, or do both, and some also save at once. Guide pages through three fixed steps and then
 * records in the Config that the guide has been seen.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace TelroTra {
    /// <summary>
    /// One place for everything: every option the overlay has, grouped so
    /// nothing has to be hunted down. Opening it a second time brings it
    /// forward instead of stacking them.
    /// </summary>
    internal static class SettingsWindow {
        /// <summary>
        /// The dialog that is showing now, or null. It is set before ShowDialog blocks and cleared
        /// in FormClosed, so a second call while the dialog is up finds it here.
        /// </summary>
        private static Form open;

        /// <summary>
        /// Blocks until the dialog closes, because it uses ShowDialog. Changes take effect as they
        /// are made, through the closures each tab attaches to its controls. The hooks are read
        /// when a control is used, not when it is built.
        /// </summary>
        public static void Show(Config config, SettingsHooks hooks) {
            // A form that is still set here but already disposed counts as closed, so a new dialog
            // is built.
            if (open != null && !open.IsDisposed) { open.Activate(); return; }

            var form = new Form {
                Text = "LORDATRA Overlay: settings",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(480, 470),
                MaximizeBox = false, MinimizeBox = false, TopMost = true, Font = Body,
            };
            // Stored before the tabs are built and before ShowDialog, so any Show call made while
            // the dialog runs brings this form forward instead of opening a second one.
            open = form;

            // The tabs are added in this order, so Windows is the page the dialog opens on.
            var tabs = new TabControl { Location = new Point(10, 10), Size = new Size(460, 410) };
            tabs.TabPages.Add(WindowsTab(config, hooks));
            tabs.TabPages.Add(MapTab(config, hooks));
            tabs.TabPages.Add(LookTab(config, hooks));
            tabs.TabPages.Add(KeysTab(config, hooks));
            tabs.TabPages.Add(VoiceTab(config, hooks));
            tabs.TabPages.Add(SpeedTab(config));
            tabs.TabPages.Add(AppTab(config, hooks));

            // There is one button only. Because its DialogResult is OK, a click closes the modal
            // form without a Click handler.
            var ok = new Button { Text = "Close", Location = new Point(386, 430), Size = new Size(84, 30), DialogResult = DialogResult.OK };
            form.Controls.AddRange(new Control[] { tabs, ok });
            form.AcceptButton = ok;
            // Enter and Esc both map to the Close button, so either key dismisses the dialog with
            // the same result.
            form.CancelButton = ok;
            // Runs however the dialog is closed, including the title bar's X. The single Save here
            // also keeps the changes that their own handlers did not save, such as map layers,
            // opacity and voice keys.
            form.FormClosed += (_, __) => {
                open = null;
                config.Save();
            };
            // A form shown with ShowDialog is only hidden on close, not disposed, so it is
            // disposed right after the call returns.
            form.ShowDialog();
            form.Dispose();
        }

        /// <summary>
        /// Built once and shared by both windows and every Stack, so they are never disposed here.
        /// </summary>
        private static readonly Font Body = new Font("Segoe UI", 9.5f);
        private static readonly Font Note = new Font("Segoe UI", 8.5f);
        private static readonly Font Bold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        private static readonly Font Title = new Font("Segoe UI", 12, FontStyle.Bold);

        // Tabs hold one stack of controls each, laid out top to bottom with
        // the same left margin.
        private class Stack {
            /// <summary>
            /// The tab page that this stack fills. Each tab method returns it once the controls are
            /// added.
            /// </summary>
            public readonly TabPage Page;
            /// <summary>
            /// The top, in pixels, where the next control goes. Add, Heading and Gap are the only
            /// code that moves it down.
            /// </summary>
            private int y = 12;
            public Stack(string title) {
                Page = new TabPage(title) { Padding = new Padding(10), UseVisualStyleBackColor = true, AutoScroll = true };
            }
            /// <summary>
            /// Puts the control at the current y and moves y down by height, not by the control's
            /// own height. A caller can give a taller step to leave space below, for example 28
            /// after a 22-high radio button.
            /// </summary>
            public T Add<T>(T c, int height = 24) where T : Control {
                c.Location = new Point(14, y);
                // A control narrower than 400 is widened to 410 so that text runs across the tab.
                // Buttons keep their own size, and the 420-wide FlowLayoutPanel is left as it is.
                if (c.Width < 400 && !(c is Button)) c.Width = 410;
                Page.Controls.Add(c);
                y += height;
                return c;
            }
            public void Line(string text) {
                // Measures the wrapped height at the 410 width the label will get, plus 2. The
                // stack then moves down by that height plus 4, so a long note takes as many lines
                // as it needs.
                int h = TextRenderer.MeasureText(text, Note, new Size(410, 0),
                    TextFormatFlags.WordBreak).Height + 2;
                Add(new Label { Text = text, ForeColor = Color.DimGray, Font = Note, AutoSize = false, Height = h },
                    h + 4);
            }
            public void Heading(string text) {
                // Adds 4 pixels above each heading to set it off from the controls before it, so a
                // heading uses 28 pixels in all.
                y += 4;
                Add(new Label { Text = text, Font = Bold, AutoSize = false, Height = 20 }, 24);
            }
            public void Gap(int by = 8) { y += by; }
        }

        /// <summary>
        /// Adds a checkbox whose changes go straight to set. When a note is given, the box takes a
        /// 22-pixel step and the grey note follows underneath. Without a note it takes 24.
        /// </summary>
        private static CheckBox Tick(Stack st, string text, bool now, Action<bool> set, string note = null) {
            var box = st.Add(new CheckBox { Text = text, Checked = now, AutoSize = false, Height = 22 },
                note == null ? 24 : 22);
            box.CheckedChanged += (_, __) => set(box.Checked);
            // The leading spaces indent the note so that it sits in from the box, under the box's
            // text.
            if (note != null) st.Line("      " + note);
            return box;
        }

        // ---- Map ---------------------------------------------------------

        private static TabPage MapTab(Config c, SettingsHooks h) {
            var st = new Stack("Map");
            st.Line("What the map shows. Ticks apply straight away.");
            // Wraps a Config setter so that every layer tick first writes its flag and then calls
            // LayersChanged. With no hook attached, only the Config changes.
            Action<Action> layer = set => { set(); h.LayersChanged?.Invoke(); };
            Tick(st, "Zones (live ones bright, counted ones ✓)", c.LayerZones, v => layer(() => c.LayerZones = v));
            Tick(st, "Lakes, swamps and mud", c.LayerWater, v => layer(() => c.LayerWater = v));
            Tick(st, "Rivers", c.LayerRivers, v => layer(() => c.LayerRivers = v));
            Tick(st, "Beaches", c.LayerBeaches, v => layer(() => c.LayerBeaches = v));
            Tick(st, "Wildlife (where the animals spawn)", c.LayerWildlife, v => layer(() => c.LayerWildlife = v));
            Tick(st, "Food you can eat", c.LayerFood, v => layer(() => c.LayerFood = v));
            Tick(st, "Caves", c.LayerCaves, v => layer(() => c.LayerCaves = v));
            Tick(st, "Region names", c.LayerRegions, v => layer(() => c.LayerRegions = v));
            Tick(st, "Places marked by admins", c.LayerPlaces, v => layer(() => c.LayerPlaces = v));
            Tick(st, "The game's AI (admins and testers only)", c.LayerAI, v => layer(() => c.LayerAI = v));
            st.Heading("Prime");
            // The new value goes to GuideLineChanged instead of being written to the Config here.
            Tick(st, "A guide line to the nearest zone I still need", c.PrimeGuide, v => h.GuideLineChanged?.Invoke(v));
            st.Heading("Waypoints");
            // The key names in these lines are read once, when the tab is built. A key changed
            // later on the Keys tab shows here only the next time the dialog opens.
            st.Line("In interactive mode (" + c.InteractiveKey + "), right-click the map: add a waypoint there, guide me to one, or remove one. " +
                "They're the same waypoints as the website's Map tab.");
            return st.Page;
        }

        // ---- Windows -----------------------------------------------------

        private static TabPage WindowsTab(Config c, SettingsHooks h) {
            var st = new Stack("Windows");
            st.Line("Each window on its own: tick the ones you want. Move them, and set their width, in interactive mode (" +
                c.InteractiveKey + "). " + c.HideKey + " hides them all at once.");
            // Each key is what WindowChanged receives and what is looked up in the Config's
            // Windows map. The title and the about text are shown only in the tab.
            var items = new (string key, string title, string about)[] {
                ("map", "The map", "The minimap, or the whole island."),
                ("prime", "Prime conditions", "Your ten conditions and the zones you still need. Once you're a prime elder and fully grown, just your growth."),
                ("stats", "Stats", "Health, stamina, hunger and thirst; oxygen and blood when they're down. A bounty on you, and where wanted players were last seen."),
                ("status", "Where you are", "The region you're in, and the nearest water you can drink: how far and which way."),
                ("voice", "Voice", "How you're talking, and who's talking (Settings, Voice)."),
                ("notes", "Notifications", "Top left of the screen to start with, only while there's one to show."),
            };
            foreach (var (key, title, about) in items) {
                // The map's state comes from MapShown. The other windows come from the Windows
                // map, and a key that is missing from it shows as unticked.
                bool now = key == "map" ? c.MapShown : (c.Windows.TryGetValue(key, out var place) && place.Shown);
                // Each loop pass deconstructs into fresh variables, so each closure reports its
                // own window key. The tick only calls the hook and leaves writing the Config to
                // it.
                Tick(st, title, now, v => h.WindowChanged?.Invoke(key, v), about);
            }
            st.Heading("Notifications");
            // The notification ticks save the Config on every change, as well as when the dialog
            // closes.
            Tick(st, "Entering or leaving a safe zone", c.NotifySafe, v => { c.NotifySafe = v; c.Save(); });
            Tick(st, "A bounty put on me", c.NotifyBounty, v => { c.NotifyBounty = v; c.Save(); });
            Tick(st, "A pack invite", c.NotifyInvite, v => { c.NotifyInvite = v; c.Save(); });
            Tick(st, "Hunger or thirst getting low", c.NotifyHungerThirst, v => { c.NotifyHungerThirst = v; c.Save(); });
            Tick(st, "Growth: a mutation slot opening (25, 50, 75%), fully grown", c.NotifyGrowth,
                v => { c.NotifyGrowth = v; c.Save(); });
            Tick(st, "Prime: a condition done, eligible, prime elder", c.NotifyPrime, v => { c.NotifyPrime = v; c.Save(); });
            Tick(st, "The server restarting soon", c.NotifyRestart, v => { c.NotifyRestart = v; c.Save(); });
            Tick(st, "An event starting", c.NotifyEvents, v => { c.NotifyEvents = v; c.Save(); });
            return st.Page;
        }

        // ---- Voice -------------------------------------------------------

        private static TabPage VoiceTab(Config c, SettingsHooks h) {
            var st = new Stack("Voice");
            Tick(st, "Voice in the overlay", c.VoiceOn, v => { c.VoiceOn = v; h.VoiceChanged?.Invoke(); },
                "The website's proximity voice, the pack radio included, without opening the Voice page. " +
                "Needs Microsoft WebView2 (in Windows 11 and an up-to-date Windows 10).");
            // The two radio buttons sit on the same tab page, so WinForms keeps exactly one of
            // them checked.
            var ptt = st.Add(new RadioButton { Text = "Push to talk: talk while the key is held", Checked = !c.VoiceOpenMic, AutoSize = false, Height = 22 });
            var open = st.Add(new RadioButton { Text = "Open mic: always on while you're in voice", Checked = c.VoiceOpenMic, AutoSize = false, Height = 22 }, 28);
            // CheckedChanged also fires on the button that is being unchecked. The Checked test
            // and the comparison with the stored value mean VoiceChanged fires only once, and only
            // when the mode really changes.
            ptt.CheckedChanged += (_, __) => { if (ptt.Checked && c.VoiceOpenMic) { c.VoiceOpenMic = false; h.VoiceChanged?.Invoke(); } };
            open.CheckedChanged += (_, __) => { if (open.Checked && !c.VoiceOpenMic) { c.VoiceOpenMic = true; h.VoiceChanged?.Invoke(); } };
            st.Heading("Keys");
            // A grid of three rows, one for each voice key. The columns hold the current key, what
            // the key does, and a Change button.
            var keys = st.Add(new TableLayoutPanel { ColumnCount = 3, RowCount = 3, Height = 102 }, 108);
            keys.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            keys.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            keys.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            // Each row holds a caption, a getter and a setter. The caption also serves as the
            // row's identity when the other rows' keys are collected.
            var rows = new[] {
                ("Push to talk (hold)", (Func<string>)(() => c.PttKey), (Action<string>)(v => c.PttKey = v)),
                ("Whisper (hold)", (Func<string>)(() => c.WhisperKey), (Action<string>)(v => c.WhisperKey = v)),
                ("Pack radio (on and off)", (Func<string>)(() => c.RadioKey), (Action<string>)(v => c.RadioKey = v)),
            };
            // The Click closure captures row and key from this pass, so each button reads, writes
            // and relabels only its own action.
            for (int r = 0; r < rows.Length; r++) {
                var row = rows[r];
                var key = new Label { Text = row.Item2(), Font = Bold, AutoSize = true, Margin = new Padding(0, 6, 0, 3) };
                var change = new Button { Text = "Change…", Size = new Size(84, 28) };
                change.Click += (_, __) => {
                    // Never two of these actions sharing a key.
                    var taken = rows.Where(o => o.Item1 != row.Item1).Select(o => o.Item2()).ToArray();
                    // A null result is treated as cancelled, and the key stays as it was.
                    string chosen = Controls.ChooseKey(row.Item1, row.Item2(), taken);
                    if (chosen == null) return;
                    // Keeps only the part after the last '+', so modifiers are dropped. For
                    // example, "Ctrl+V" becomes "V".
                    chosen = chosen.Split('+').Last();
                    // A key that another voice action already uses, in any letter case, is
                    // rejected with no message and nothing changes.
                    if (taken.Any(t => t.Equals(chosen, StringComparison.OrdinalIgnoreCase))) return;
                    row.Item3(chosen);
                    key.Text = chosen;
                    h.VoiceChanged?.Invoke();
                };
                keys.Controls.Add(key, 0, r);
                keys.Controls.Add(new Label { Text = row.Item1, AutoSize = true, Margin = new Padding(0, 6, 0, 3) }, 1, r);
                keys.Controls.Add(change, 2, r);
            }
            st.Line("The keys count only while the game has the focus, so typing in another program never talks. " +
                "They still reach the game too.");
            // The handler is attached to the button that Add returns, so the button needs no local
            // variable.
            st.Add(new Button { Text = "Microphone and volumes…", AutoSize = true, Height = 30 }, 40)
              .Click += (_, __) => h.VoicePage?.Invoke();
            st.Line("Opens the Voice page: pick your microphone and speakers, set volumes, mute someone. " +
                "The same button again puts it away.");
            return st.Page;
        }

        // ---- Look --------------------------------------------------------

        // A slider from 30% to 100%; name says what it is, and show() keeps the
        // label and the window in step.
        private static TrackBar Slider(Stack st, string name, double now, Action<double> set) {
            var label = st.Add(new Label { AutoSize = false, Height = 20 }, 20);
            // Reads the captured now each time it is called. The " (solid)" suffix appears only at
            // the top step, 1.0, which is why the test is 0.999 rather than exact equality.
            Action show = () => label.Text = string.Format("{0}: {1}%", name, Math.Round(now * 100)) + (now >= 0.999 ? " (solid)" : "");
            show();
            // The stored value is clamped into range before it is scaled to a step. For example,
            // 0.25 becomes 0.3, which is step 3, and 0.87 becomes 8.7, which rounds to step 9.
            var bar = st.Add(new TrackBar {
                Minimum = 3, Maximum = 10, TickFrequency = 1, LargeChange = 1,
                Value = (int)Math.Round(Math.Max(0.3, Math.Min(1, now)) * 10),
                Height = 40,
            }, 46);
            // The handler is attached after Value is set in the initializer, so building the
            // slider never calls set. Moving to step 7 stores 0.7 in now, relabels the slider to
            // 70%, and then passes 0.7 on.
            bar.ValueChanged += (_, __) => { now = bar.Value / 10.0; show(); set(now); };
            return bar;
        }

        private static TabPage LookTab(Config c, SettingsHooks h) {
            var st = new Stack("Look");
            st.Line("How see-through each window is: left more see-through, right solid.");
            st.Gap(8);
            Slider(st, "The map", c.Opacity, v => { c.Opacity = v; h.OpacityChanged?.Invoke(); });
            foreach (var (key, title) in new[] { ("prime", "Prime conditions"), ("stats", "Stats"),
                                                 ("status", "Where you are"), ("voice", "Voice"), ("notes", "Notifications") }) {
                // Only windows present in the Config's Windows map get a slider. Each closure
                // writes to the opacity of its own place object.
                if (c.Windows.TryGetValue(key, out var place))
                    Slider(st, title, place.Opacity, v => { place.Opacity = v; h.OpacityChanged?.Invoke(); });
            }
            st.Line("In game, " + c.OpacityDownKey + " and " + c.OpacityUpKey + " step them all a little more see-through or more solid.");
            st.Heading("Size and place");
            st.Line("Press " + c.InteractiveKey + " in game: drag the map to move it, the mouse wheel zooms, Ctrl+wheel makes it bigger " +
                "or smaller. Press " + c.InteractiveKey + " again to pin it, so clicks go through to the game.");
            return st.Page;
        }

        // ---- Keys --------------------------------------------------------

        private static TabPage KeysTab(Config c, SettingsHooks h) {
            var st = new Stack("Keys");
            st.Line("The overlay's shortcut keys, which work while you play.");
            // Five rows, each with a key and its action. The labels are kept in keyLabels so that
            // show can refill them.
            var grid = st.Add(new TableLayoutPanel { ColumnCount = 2, RowCount = 5, Height = 146 }, 152);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var keyLabels = new Label[5];
            var names = new[] { "Interactive mode (move, zoom, size)", "Hide or show everything",
                                 "The whole island, or back to the minimap", "More see-through", "More solid" };
            for (int i = 0; i < 5; i++) {
                keyLabels[i] = new Label { Font = Bold, AutoSize = true, Margin = new Padding(0, 3, 0, 3) };
                grid.Controls.Add(keyLabels[i], 0, i);
                grid.Controls.Add(new Label { Text = names[i], AutoSize = true, Margin = new Padding(0, 3, 0, 3) }, 1, i);
            }
            // Reads all five keys from the Config again each time. After ChangeKeys, the labels
            // then show whatever the hook wrote.
            Action show = () => {
                string[] keys = { c.InteractiveKey, c.HideKey, c.FullMapKey, c.OpacityDownKey, c.OpacityUpKey };
                for (int i = 0; i < 5; i++) keyLabels[i].Text = keys[i];
            };
            show();
            // This runs show straight after ChangeKeys returns, so the labels are up to date only
            // if the hook has finished writing the new keys by then.
            st.Add(new Button { Text = "Change keys…", Size = new Size(130, 30) }, 40).Click += (_, __) => {
                h.ChangeKeys?.Invoke();
                show();                         // the change takes effect right away
            };
            st.Line("Any key, with Ctrl, Alt or Shift if you like. If another program already uses one, the overlay says so.");
            st.Heading("Can't see the overlay in game?");
            st.Line("Set the game to borderless or windowed mode: an overlay can't show over exclusive fullscreen.");
            return st.Page;
        }

        // ---- Speed -------------------------------------------------------

        private static TabPage SpeedTab(Config c) {
            var st = new Stack("Speed");
            st.Line("How often the map redraws while something moves. Lower is lighter on slower PCs.");
            // The three frame rates offered. If the stored Fps matches none of them, no radio
            // starts checked until the user picks one.
            var fpses = new[] { (60, "smoothest"), (30, "a good middle"), (15, "lightest") };
            for (int i = 0; i < fpses.Length; i++) {
                // Copied into locals for each pass, so each radio's closure stores its own rate.
                int fps = fpses[i].Item1; string note = fpses[i].Item2;
                var radio = st.Add(new RadioButton {
                    Text = string.Format("{0} frames a second ({1})", fps, note),
                    Checked = c.Fps == fps, AutoSize = false, Height = 22,
                }, 26);
                // The radio being unchecked also fires this event. The Checked test means only the
                // newly chosen rate is stored and saved.
                radio.CheckedChanged += (_, __) => { if (radio.Checked) { c.Fps = fps; c.Save(); } };
            }
            st.Gap(8);
            Tick(st, "Draw with the processor only", c.CpuOnly, v => { c.CpuOnly = v; c.Save(); },
                "If the map flickers or shows black boxes. Takes effect at the next start.");
            return st.Page;
        }

        // ---- App ---------------------------------------------------------

        private static TabPage AppTab(Config c, SettingsHooks h) {
            var st = new Stack("App");
            Tick(st, "Update automatically", c.AutoUpdate, v => { c.AutoUpdate = v; c.Save(); },
                "Looks at the start and every 6 hours, and updates by itself.");
            Tick(st, "Close when the game closes", c.CloseWithGame, v => { c.CloseWithGame = v; c.Save(); },
                "Once the game has been open, and then gone for 10 seconds.");
            st.Gap(8);
            var row = st.Add(new FlowLayoutPanel { Height = 36, Width = 420, FlowDirection = FlowDirection.LeftToRight }, 42);
            // Each hook is read when the tab is built and captured in the closure. A button whose
            // hook is null does nothing when clicked.
            foreach (var (text, act) in new[] { ("Check for updates now", h.CheckForUpdates),
                                                ("What's new", h.WhatsNew),
                                                ("Quick guide", h.Guide) }) {
                var b = new Button { Text = text, AutoSize = true, Height = 30, Margin = new Padding(0, 0, 8, 0) };
                b.Click += (_, __) => act?.Invoke();
                row.Controls.Add(b);
            }
            // The linked name is added only when the Config holds one. Otherwise the line shows
            // the version alone.
            st.Line("Version " + Updater.Current.ToString(3) + (string.IsNullOrEmpty(c.Name) ? "" : ", linked as " + c.Name) + ".");
            st.Heading("Linking");
            st.Line("To link the overlay to another account, or if the website stopped taking the link:");
            st.Add(new Button { Text = "Link again with a new code…", AutoSize = true, Height = 30 }, 40)
              .Click += (_, __) => h.Relink?.Invoke();
            return st.Page;
        }

        // ---- Guide -------------------------------------------------------

        public static void Guide(Config c) {
            // Each step holds a title and a body. The key names and the linked name are filled in
            // once, when the guide opens.
            var steps = new[] {
                ("1 of 3: you're connected",
                 "The overlay is linked to your account" + (string.IsNullOrEmpty(c.Name) ? "" : " (" + c.Name + ")") + ".\n\n" +
                 "Join Harborlight and spawn in: the minimap follows your dino, with your pack mates, your waypoints and the zones.\n\n" +
                 "Set the game to borderless or windowed mode: an overlay can't show over exclusive fullscreen."),
                ("2 of 3: move it and size it (" + c.InteractiveKey + ")",
                 "Press " + c.InteractiveKey + " in game. Then:\n\n" +
                 "  • drag the map to move it\n" +
                 "  • the mouse wheel zooms\n" +
                 "  • Ctrl+wheel makes it bigger or smaller\n" +
                 "  • the ⚙ in its corner opens the settings\n\n" +
                 "Press " + c.InteractiveKey + " again to pin it: clicks then go through to the game."),
                ("3 of 3: hide it (" + c.HideKey + ")",
                 c.HideKey + " hides the map or shows it again.\n" + c.FullMapKey + " switches to the whole island and back.\n\n" +
                 "Everything else (the map's layers, how see-through it is, the keys, updates) is in Settings: right-click the overlay's " +
                 "icon by the clock (Windows may tuck it under the ^ arrow), or the ⚙ in interactive mode.\n\n" +
                 "This guide is there too, as Quick guide."),
            };
            // The index of the step on screen. Back and Next move it, and show draws that step.
            int at = 0;
            var form = new Form {
                Text = "LORDATRA Overlay: quick guide",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(460, 330),
                MaximizeBox = false, MinimizeBox = false, TopMost = true, Font = Body,
            };
            // The finally disposes the form even if building or showing it throws. ShowDialog does
            // not dispose the form when it closes.
            try {
                var title = new Label { Location = new Point(18, 16), Size = new Size(424, 26), Font = Title };
                var text = new Label { Location = new Point(18, 52), Size = new Size(424, 220) };
                var back = new Button { Text = "Back", Location = new Point(258, 284), Size = new Size(84, 30) };
                var next = new Button { Location = new Point(352, 284), Size = new Size(90, 30) };
                // Back is disabled on the first step, so at can never go below zero. Next turns
                // into Done on the last step, so at can never pass the end of steps.
                Action show = () => {
                    title.Text = steps[at].Item1;
                    text.Text = steps[at].Item2;
                    back.Enabled = at > 0;
                    next.Text = at == steps.Length - 1 ? "Done" : "Next";
                };
                back.Click += (_, __) => { at--; show(); };
                // On the last step the button closes the form instead of moving on. On any other
                // step it advances and redraws.
                next.Click += (_, __) => { if (at == steps.Length - 1) form.Close(); else { at++; show(); } };
                form.Controls.AddRange(new Control[] { title, text, back, next });
                // Enter works like Next, so pressing it repeatedly walks through the steps and
                // then closes the guide.
                form.AcceptButton = next;
                show();
                form.ShowDialog();
            } finally { form.Dispose(); }
            // Reached after the dialog closes normally, whether through Done or the window's X.
            // Either way the guide is marked as seen and saved.
            c.GuideSeen = true;
            c.ShowHowTo = false;
            c.Save();
        }
    }
}
