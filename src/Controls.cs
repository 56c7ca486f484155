/*
 * Builds the app's small modal WinForms dialogs in code, each shown with ShowDialog and disposed
 * when it closes. ShowHowTo writes its answer straight into Config and saves it. ShortcutKeys
 * edits the keys array it is given in place, calling ChooseKey once per Change… click with the
 * other rows' keys as the taken list. AskName and ChooseKey return null when dismissed. Each
 * dialog is a fixed, top-most box centred on screen in the same font.
 */
using System.Windows.Forms;
using System.Drawing;

namespace TelroTra
{
    // The small dialogs: how to use, what's new, shortcut keys and names.
    static class Controls
    {
        /// <summary>
        /// The key names in the text come from config, so the window shows the user's own bindings
        /// rather than the defaults.
        /// </summary>
        public static void ShowHowTo(Config config)
        {
            using (var f = new Form())
            {
                f.Text = "LORDATRA Overlay: the controls"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen; f.ClientSize = new Size(470, 400);
                f.MaximizeBox = false; f.MinimizeBox = false; f.TopMost = true; f.Font = new Font("Segoe UI", 9.5f);
                var body = new Label
                {
                    AutoSize = false, Location = new Point(16, 14), Size = new Size(438, 320),
                    Text =
                        config.InteractiveKey + "   Interactive mode: drag the map to move it, the mouse wheel to zoom, Ctrl+wheel to make it bigger or smaller. Press " + config.InteractiveKey + " again to pin it back: clicks then go through to the game.\n\n" +
                        config.HideKey + "   Hide or show the map.\n" +
                        config.OpacityDownKey + " / " + config.OpacityUpKey + "   More see-through / more solid (also in the tray menu).\n\n" +
                        config.FullMapKey + "   The whole island, or back to the minimap. In interactive mode the wheel zooms in on you.\n\n" +
                        "The overlay's icon sits by the clock (Windows may tuck it under the ^ arrow). Right-click it for:\n" +
                        "  • the map's layers: zones, water, rivers, wildlife, food, caves and more, each on or off\n" +
                        "  • Shortcut keys: change any of these (any key, with Ctrl, Alt or Shift if you like)\n" +
                        "  • the prime panel and its guide line, and Smoothness for slower PCs\n" +
                        "  • updates: automatically every 6 hours, or Check for updates now\n" +
                        "  • this window again, linking again, and Exit\n\n" +
                        "Use the game in borderless or windowed mode: an overlay can't show over exclusive fullscreen."
                };
                // Already ticked when the window is reopened after being turned off, so closing it
                // untouched keeps it off.
                var skip = new CheckBox { Text = "Don't show this again", AutoSize = true, Location = new Point(16, 358), Checked = !config.ShowHowTo };
                // Right-aligned to the same margin as the content above.
                var ok = new Button { Text = "OK", Location = new Point(470 - 16 - 84, 354), Size = new Size(84, 30), DialogResult = DialogResult.OK };
                f.Controls.AddRange(new Control[] { body, skip, ok });
                f.AcceptButton = ok;
                f.ShowDialog();
                // Runs however the window was closed, by OK, Enter or the title bar, and saves the
                // choice at once.
                config.ShowHowTo = !skip.Checked; config.Save();
            }
        }

        // What's new after an update.
        public static void ShowWhatsNew(string text)
        {
            // Text must not be null. Bare line feeds become CR LF because a multiline TextBox
            // doesn't break lines on a lone LF.
            using (var f = new Form())
            {
                f.Text = "LORDATRA Overlay: what's new"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen; f.ClientSize = new Size(470, 340);
                f.MaximizeBox = false; f.MinimizeBox = false; f.TopMost = true; f.Font = new Font("Segoe UI", 9.5f);
                // Read-only rather than a label: the release note can be longer
                // than one screen.
                var body = new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Location = new Point(12, 12), Size = new Size(446, 278),
                    Text = text.Replace("\n", "\r\n"), BorderStyle = BorderStyle.None,
                    BackColor = SystemColors.Control
                };
                // The text box's 12-pixel margin on the right as well: 374 + 84 = 458, twelve
                // short of the 470-wide client area.
                var ok = new Button { Text = "OK", Location = new Point(374, 298), Size = new Size(84, 30), DialogResult = DialogResult.OK };
                f.Controls.AddRange(new Control[] { body, ok });
                f.AcceptButton = ok;
                // Nothing selected and the OK button focused, so one Enter
                // dismisses without dragging a mouse anywhere.
                f.Shown += delegate { body.SelectionLength = 0; ok.Focus(); };
                f.ShowDialog();
            }
        }

        // The shortcut keys, each with a button to change it; true if any changed.
        public static bool ShortcutKeys(string[] names, string[] keys)
        {
            // Names and keys run in parallel, one row each. The caller reads the new bindings from
            // its own keys array afterwards, and changed reports whether any pick was made.
            bool changed = false;
            using (var f = new Form())
            {
                f.Text = "LORDATRA Overlay: shortcut keys"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                // The height grows 38 pixels per row: with four keys it is 84 + 4 × 38 = 236,
                // which fits the note above and the Done button at 196 to 226.
                f.StartPosition = FormStartPosition.CenterScreen; f.ClientSize = new Size(420, 84 + names.Length * 38);
                f.MaximizeBox = false; f.MinimizeBox = false; f.TopMost = true; f.Font = new Font("Segoe UI", 9.5f);
                f.Controls.Add(new Label { Text = "Any key, with Ctrl, Alt or Shift if you like.", AutoSize = false,
                    Location = new Point(14, 10), Size = new Size(392, 22) });
                for (int i = 0; i < names.Length; i++)
                {
                    // A per-row copy for the click handler; the shared loop variable i would
                    // already be names.Length by the time any button is clicked.
                    int row = i;
                    int y = 40 + i * 38;
                    f.Controls.Add(new Label { Text = names[i], Location = new Point(14, y + 5), Size = new Size(170, 22) });
                    var key = new Label
                    {
                        Text = keys[i], Location = new Point(190, y + 5), Size = new Size(130, 22),
                        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
                    };
                    var change = new Button { Text = "Change…", Location = new Point(326, y), Size = new Size(80, 30) };
                    change.Click += delegate
                    {
                        // The taken list is every other row's key, so choosing a row's own current
                        // key again is allowed. It is rebuilt on each click, so keys changed
                        // earlier in the same dialog count.
                        var others = System.Linq.Enumerable.ToArray(
                            System.Linq.Enumerable.Where(keys, (k, j) => j != row));
                        string chosen = ChooseKey(names[row], keys[row], others);
                        // Esc in ChooseKey leaves the row and the changed flag as they were.
                        if (chosen == null) return;
                        keys[row] = chosen; key.Text = chosen; changed = true;
                    };
                    f.Controls.AddRange(new Control[] { key, change });
                }
                var done = new Button { Text = "Done", Location = new Point(326, 44 + names.Length * 38),
                    Size = new Size(80, 30), DialogResult = DialogResult.OK };
                f.Controls.Add(done);
                f.AcceptButton = done;
                f.ShowDialog();
            }
            return changed;
        }

        // A small modal box with a text field for a name; null if cancelled.
        // Runs of spaces collapse to one, and an empty name keeps the start.
        public static string AskName(string title, string start)
        {
            // Stays null unless the dialog closes with OK.
            string named = null;
            using (var f = new Form())
            {
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen; f.ClientSize = new Size(340, 96);
                f.MaximizeBox = false; f.MinimizeBox = false; f.TopMost = true; f.Font = new Font("Segoe UI", 9.5f);
                // Typing stops at 40 characters, before any spaces are collapsed.
                var box = new TextBox { Text = start, Location = new Point(14, 14), Size = new Size(312, 26), MaxLength = 40 };
                var add = new Button { Text = "Add", Location = new Point(156, 54), Size = new Size(80, 30), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Location = new Point(246, 54), Size = new Size(80, 30), DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { box, add, cancel });
                f.AcceptButton = add; f.CancelButton = cancel;
                // Shown fires after the dialog is on screen, which focus needs.
                f.Shown += delegate { f.Activate(); box.Focus(); box.SelectAll(); };
                // Spaces and tabs collapse, so "  North   camp " becomes "North camp".
                if (f.ShowDialog() == DialogResult.OK)
                    named = string.Join(" ", (box.Text ?? "").Split(new[] { ' ', '\t' },
                        System.StringSplitOptions.RemoveEmptyEntries));
            }
            // There are three outcomes: the cleaned name; start when OK was pressed on a blank or
            // all-space box; or null when the box was cancelled or closed.
            return !string.IsNullOrEmpty(named) ? named
                : named != null ? start
                : null;
        }

        // Press-a-key capture for one shortcut. Modifier keys alone are held
        // until the main key lands. Esc keeps the current key; a key already
        // in the list keeps the box open and says so.
        public static string ChooseKey(string what, string now, string[] taken)
        {
            string chosen = null;
            using (var f = new Form())
            {
                f.Text = what + " key"; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen; f.ClientSize = new Size(360, 90);
                // KeyPreview sends every key to the form's KeyDown first, so the chord is caught
                // whatever holds focus.
                f.MaximizeBox = false; f.MinimizeBox = false; f.TopMost = true; f.KeyPreview = true;
                f.Font = new Font("Segoe UI", 9.5f);
                var label = new Label { Text = "Now: " + now + ".\nPress the key you want, with Ctrl, Alt or Shift if you like. Esc keeps it.",
                    AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
                f.Controls.Add(label);
                f.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // Swallowed so the key press never reaches a control as a typed character.
                    e.SuppressKeyPress = true;
                    if (e.KeyCode == Keys.Escape) { f.Close(); return; }
                    // Shift, Ctrl or Alt alone (Menu is the Alt key) waits for the main key, whose
                    // event carries them as flags.
                    if (e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.Menu) return;
                    // Modifiers are written in a fixed order, Ctrl then Alt then Shift, before the
                    // key's Keys name. So Shift with F4 gives Shift+F4, the form the config's
                    // defaults use.
                    string chord = (e.Control ? "Ctrl+" : "") + (e.Alt ? "Alt+" : "") + (e.Shift ? "Shift+" : "") + e.KeyCode;
                    // Compared without regard to case. A clash rewrites the prompt and leaves the
                    // box open for another try.
                    foreach (var k in taken)
                        if (chord.Equals(k, System.StringComparison.OrdinalIgnoreCase))
                        { label.Text = chord + " is already one of the overlay's keys. Pick another (Esc keeps " + now + ")."; return; }
                    // Only this path sets chosen; closing by Esc or the title bar returns null.
                    chosen = chord; f.Close();
                };
                f.ShowDialog();
            }
            return chosen;
        }
    }
}
