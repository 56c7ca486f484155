/*
 * Starts the overlay. Main diverts to Snapshot when --snapshot or --voicetest is followed by
 * enough arguments, and then returns without opening the overlay. Otherwise a named mutex keeps
 * one instance running: a second copy exits unless started with --updated or --relink, in which
 * case it waits for the running one to let go. The owner then tidies up after updates, loads
 * Config, shows the link dialog when no token is stored, and runs the WPF application around the
 * overlay window until an explicit shutdown.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelroTra {
    static class Program {
        [STAThread]
        static void Main() {
            var argv = Environment.GetCommandLineArgs();
            int sp = Array.IndexOf(argv, "--snapshot");
            // The length check ensures the three values after the flag exist; otherwise the flag
            // is ignored and normal start-up follows.
            if (sp >= 0 && argv.Length > sp + 3) {
                Snapshot.Run(argv[sp + 1], argv[sp + 2], argv[sp + 3]);
                return;
            }
            int vi = Array.IndexOf(argv, "--voicetest");
            if (vi >= 0 && argv.Length > vi + 4) {
                // The number is parsed with the invariant culture, so a decimal point works under
                // any locale.
                Snapshot.VoiceTest(argv[vi + 1], argv[vi + 2],
                    Double.Parse(argv[vi + 3], CultureInfo.InvariantCulture), argv[vi + 4]);
                return;
            }
            // Created already owned; fresh is false when another instance holds the name.
            var mutex = new System.Threading.Mutex(true, "TelroTra-single", out bool fresh);
            try {
                if (!fresh && Array.IndexOf(argv, "--updated") < 0 && Array.IndexOf(argv, "--relink") < 0)
                    return;
                // A restarted copy waits briefly for the instance it replaces.
                if (!fresh) {
                    bool own;
                    // Waits up to 15 seconds for the old instance to exit. An abandoned mutex,
                    // left by a process that ended without releasing it, still passes ownership to
                    // this one.
                    try { own = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
                    catch (System.Threading.AbandonedMutexException) { own = true; }
                    if (!own) return;
                }

                Updater.TidyUp();
                var config = Config.Load();
                if (config.CpuOnly) RenderOptions.ProcessRenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
                // With explicit shutdown, the application does not end when its windows close,
                // including the link dialog.
                var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                // No token: offer to link rather than failing silently.
                if (String.IsNullOrEmpty(config.Token) && !Link(config)) return;

                var overlay = new OverlayWindow(config);
                overlay.Show();
                app.Run();
            } finally {
                mutex?.Dispose();
            }
        }

        /// <summary>Blocking link window: returns true once saved.</summary>
        static bool Link(Config config) {
            bool linked = false;
            var win = new Window { Title = "Link the LORDATRA Overlay", Width = 420,
                SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock {
                Text = "On the website's Map tab, press \"Connect the overlay app\" and type the code here.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new TextBlock { Text = "Code" });
            var code = new TextBox { Margin = new Thickness(0, 2, 0, 10) };
            panel.Children.Add(code);
            var problem = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(problem);
            var go = new Button { Content = "Link", Padding = new Thickness(16, 4, 16, 4), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
            panel.Children.Add(go);
            // The button stays disabled while the request runs. A null result means linked, any
            // other string is shown, and exceptions become a message instead of escaping the
            // handler.
            go.Click += async (s, e) => {
                go.IsEnabled = false; problem.Text = "";
                string error;
                try { error = await new Api(config).Link(code.Text.Trim()); }
                catch (Exception x) { error = "Couldn't reach the website: " + x.Message; }
                if (error == null) { linked = true; win.Close(); } else { problem.Text = error; go.IsEnabled = true; }
            };
            win.Content = panel;
            // ShowDialog blocks until the window closes, so linked holds the outcome.
            win.ShowDialog();
            return linked;
        }
    }
}
