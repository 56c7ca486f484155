using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TelroTra
{
    // ---------------------------------------------------------------
    // Voice
    // ---------------------------------------------------------------
    // The website's proximity voice, pack radio included, run in the
    // overlay: its Voice page lives in a hidden window, and the keys are
    // read here while the game has the focus. The window comes on screen
    // only to pick a microphone and set volumes.
    // ---------------------------------------------------------------
    public class VoiceHost : Window
    {
        private readonly Config config;
        private readonly WebView2 web = new WebView2();
        private readonly DispatcherTimer keys = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private bool running, radio, radioHeld;

        // Raised on the UI thread whenever anything the card shows changes.
        public event Action Changed;

        public bool Available = true;
        public bool Connected;
        public bool Sending;
        public int Nearby;
        public string Mode = "talk";
        public string Message = "";
        public List<(string name, int distance, bool talking, bool shout)> Talking =
            new List<(string name, int distance, bool talking, bool shout)>();

        public VoiceHost(Config config)
        {
            this.config = config;
            Title = "LORDATRA Overlay: voice";
            Width = 420;
            Height = 640;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = web;
            keys.Tick += (s, e) => Keys();
            // The title bar's close only puts the page away; voice goes on behind it.
            Closing += (s, e) => { if (IsVisible) { e.Cancel = true; Hide(); } };
            Closed += (s, e) => web.Dispose();
        }

        // Joins voice: opens the site's Voice page, signed like every other
        // request, and starts reading the keys.
        public async void Start()
        {
            if (running) { return; }
            try { Available = !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
            catch (Exception) { Available = false; }
            if (!Available)
            {
                Message = "Voice needs Microsoft WebView2 (in Windows 11 and an up-to-date Windows 10).";
                Changed?.Invoke();
                return;
            }
            running = true;
            Message = "";
            keys.Start();
            Changed?.Invoke();
            try
            {
                if (web.CoreWebView2 == null)
                {
                    // The page runs while the window stays hidden, so it needs its handle now.
                    new WindowInteropHelper(this).EnsureHandle();
                    var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Config.Folder, "WebView2"));
                    await web.EnsureCoreWebView2Async(env);
                    var core = web.CoreWebView2;
                    core.AddWebResourceRequestedFilter(config.Server + "/*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(config.SiteLogin))
                            e.Request.Headers.SetHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(config.SiteLogin)));
                        if (!string.IsNullOrEmpty(config.Token))
                            e.Request.Headers.SetHeader("X-Overlay-Token", config.Token);
                    };
                    core.PermissionRequested += (s, e) =>
                    {
                        if (e.PermissionKind == CoreWebView2PermissionKind.Microphone) e.State = CoreWebView2PermissionState.Allow;
                    };
                    core.WebMessageReceived += (s, e) => OnMessage(e.WebMessageAsJson);
                }
                // Stop may have come while the web view was starting.
                if (running) web.CoreWebView2.Navigate(config.Server + "/overlay/voice");
            }
            catch (Exception ex)
            {
                Config.Log("voice: " + ex.Message);
                Message = "Voice couldn't start: " + ex.Message;
                Changed?.Invoke();
            }
        }

        // Leaves voice: the page is unloaded and put away, and nothing is
        // sent any more.
        public void Stop()
        {
            running = false;
            keys.Stop();
            if (web.CoreWebView2 != null) web.CoreWebView2.Navigate("about:blank");
            Connected = false;
            Sending = false;
            Nearby = 0;
            Talking = new List<(string name, int distance, bool talking, bool shout)>();
            Hide();
            Changed?.Invoke();
        }

        // The Voice page on screen, or put away again.
        public void ToggleOnScreen()
        {
            if (IsVisible) Hide(); else Show();
        }

        // The keys count only while the game has the focus. Push to talk and
        // whisper are held; each press of the radio key turns it on or off.
        private void Keys()
        {
            bool focus = Native.GameFocused();
            bool whisper = focus && Native.KeyHeld(config.WhisperKey);
            bool sending = config.VoiceOpenMic || whisper || (focus && Native.KeyHeld(config.PttKey));
            bool radioDown = focus && Native.KeyHeld(config.RadioKey);
            if (radioDown && !radioHeld) radio = !radio;
            radioHeld = radioDown;
            var mode = whisper ? "whisper" : radio ? "radio" : "talk";
            if (sending == Sending && mode == Mode) return;
            Sending = sending;
            Mode = mode;
            web.CoreWebView2?.PostWebMessageAsJson(Json.Serialize(
                new Dictionary<string, object> { { "sending", Sending }, { "mode", Mode } }));
            Changed?.Invoke();
        }

        // The page says where voice stands: connected, how many are near,
        // who is talking, and a message to show.
        private void OnMessage(string json)
        {
            Dictionary<string, object> m;
            try { m = Json.DeserializeObject(json) as Dictionary<string, object>; }
            catch (Exception) { return; }
            if (m == null) return;
            if (m.TryGetValue("connected", out var c)) Connected = c is bool b && b;
            var nearby = Api.Num(m, "nearby");
            if (!double.IsNaN(nearby)) Nearby = (int)nearby;
            if (m.TryGetValue("message", out var msg)) Message = msg?.ToString() ?? "";
            if (m.TryGetValue("talking", out var t) && t is object[] list)
                Talking = list.OfType<Dictionary<string, object>>().Select(p => (
                    p.TryGetValue("name", out var n) && n != null ? n.ToString() : "A player",
                    // A missing distance counts as out of range.
                    double.IsNaN(Api.Num(p, "distance")) ? -1 : (int)Math.Round(Api.Num(p, "distance")),
                    p.TryGetValue("talking", out var tk) && tk is bool tb && tb,
                    p.TryGetValue("shout", out var sh) && sh is bool sb && sb)).ToList();
            Changed?.Invoke();
        }

        // The Voice card.
        public List<CardLine> Lines()
        {
            var lines = new List<CardLine>();
            if (!Available)
                lines.Add(new CardLine { Text = Message, Ink = Ink.Warn });
            else if (Connected)
                lines.Add(new CardLine
                {
                    Text = "Voice: " + (Mode == "radio" ? "pack radio" : Mode == "whisper" ? "whisper" : "talk"),
                    Right = Nearby + " nearby", Ink = Ink.Header
                });
            else if (running)
                lines.Add(new CardLine { Text = "Voice: " + (Message != "" ? Message : "connecting…"), Ink = Ink.Dim });
            else
                lines.Add(new CardLine { Text = "Voice: off", Ink = Ink.Dim });
            if (Sending)
                lines.Add(new CardLine { Text = "You're talking", Dot = Colors.LimeGreen, Ink = Ink.Done });
            foreach (var p in Talking)
                lines.Add(new CardLine
                {
                    Text = p.name + (p.shout ? " (shouting)" : ""),
                    Right = p.distance < 0 ? "out of range" : p.distance + " m",
                    Dot = p.talking ? Colors.LimeGreen : (Color?)null,
                    Ink = p.talking ? Ink.Plain : Ink.Dim
                });
            return lines;
        }
    }
}
