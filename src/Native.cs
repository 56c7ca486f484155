using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TelroTra {
    // Win32 access. Makes the overlay click through, captures hotkeys with
    // RegisterHotKey and finds the game's window.
    internal static class Native {
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr data);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int size);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int size);

        const int GWL_EXSTYLE = -20;
        const int WS_EX_TRANSPARENT = 0x20;
        const int WS_EX_TOOLWINDOW = 0x80;
        const int WS_EX_LAYERED = 0x80000;
        const int WS_EX_NOACTIVATE = 0x8000000;
        public const int WM_HOTKEY = 0x312;
        const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint key);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        // Click-through mode adds WS_EX_TRANSPARENT. The window stays visible
        // but the mouse reaches the game.
        public static void ClickThrough(IntPtr hwnd, bool through) {
            // TOOLWINDOW, LAYERED and NOACTIVATE are added on every call, so toggling only flips
            // TRANSPARENT. NOACTIVATE stops clicks on the overlay from taking focus from the game.
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE;
            ex = through ? (ex | WS_EX_TRANSPARENT) : (ex & ~WS_EX_TRANSPARENT);
            SetWindowLong(hwnd, GWL_EXSTYLE, ex);
        }

        // "Ctrl+F8" style combos. Returns false when the keys are unusable.
        public static bool Hotkey(IntPtr hwnd, int id, string text) {
            // Unregistering first lets a new combo replace the old one under the same id. A combo
            // that fails to parse leaves the id unbound.
            UnregisterHotKey(hwnd, id);
            uint mods = 0;
            Keys key = Keys.None;
            foreach (string part in (text ?? "").Split('+')) {
                string p = part.Trim();
                if (p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) mods |= MOD_CONTROL;
                else if (p.Equals("Alt", StringComparison.OrdinalIgnoreCase)) mods |= MOD_ALT;
                else if (p.Equals("Shift", StringComparison.OrdinalIgnoreCase)) mods |= MOD_SHIFT;
                // A lone digit is the key D0 to D9; parsed as it is, "1" would be the value 1.
                else if (!Enum.TryParse(p.Length == 1 && char.IsDigit(p[0]) ? "D" + p : p, true, out key)) return false;
            }
            // A combo of modifiers only leaves key at None and is rejected. MOD_NOREPEAT makes
            // holding the combo fire once, not repeatedly.
            return key != Keys.None && RegisterHotKey(hwnd, id, mods | MOD_NOREPEAT, (uint)key);
        }

        // Key held globally.
        public static bool KeyHeld(string name) {
            Keys k;
            // A lone digit is the key D0 to D9, as in Hotkey.
            if (name != null && name.Length == 1 && char.IsDigit(name[0])) name = "D" + name;
            // Only the high bit (key down now) is tested. The low bit reports presses since an
            // earlier call, which would give false hits.
            return Enum.TryParse(name ?? "", true, out k) && k != Keys.None && (GetAsyncKeyState((int)k) & 0x8000) != 0;
        }

        // Is the game's window in front? Class UnrealWindow alone is not
        // enough: other Unreal games use it too, so the title must name the game.
        public static bool GameFocused() {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;
            var cls = new StringBuilder(64);
            GetClassName(hwnd, cls, cls.Capacity);
            if (cls.ToString() != "UnrealWindow") return false;
            var title = new StringBuilder(128);
            GetWindowText(hwnd, title, title.Capacity);
            return title.ToString().IndexOf("Isle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Is the game running at all? Window first, then the process name in
        // case the window title differs.
        public static bool GameOpen() {
            bool found = false;
            var cls = new StringBuilder(64);
            var title = new StringBuilder(128);
            // EnumWindows is synchronous, so the lambda and the captured builders only need to
            // live for this call. Returning false stops at the first match.
            EnumWindows((h, _) => {
                cls.Clear(); title.Clear();
                GetClassName(h, cls, cls.Capacity);
                if (cls.ToString() != "UnrealWindow") return true;
                GetWindowText(h, title, title.Capacity);
                if (title.ToString().IndexOf("Isle", StringComparison.OrdinalIgnoreCase) < 0) return true;
                found = true;
                return false;
            }, IntPtr.Zero);
            if (found) return true;
            try {
                // Names containing "Server" are excluded so a dedicated server process doesn't
                // count as the game. Any exception while listing processes counts as not open.
                return Process.GetProcesses().Any(p =>
                    p.ProcessName.StartsWith("TheIsle", StringComparison.OrdinalIgnoreCase)
                    && !p.ProcessName.Contains("Server"));
            } catch {
                return false;
            }
        }
    }
}
