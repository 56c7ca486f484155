/*
 * Talks to the overlay's web server. One shared HttpClient carries JSON requests for linking,
 * waypoints, the info panel and the map, and a WebSocket loop streams live messages until it is
 * cancelled. Each HTTP request is signed with the Basic site login and the overlay token from
 * Config, and Link is what fills and saves that token. Send turns any reply into a status code
 * plus a dictionary. Num, Long, Str and Arr read those loosely typed dictionaries, putting NaN, -1
 * or null in place of missing or odd values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Globalization;
using System.IO;
using System.Windows;

namespace TelroTra
{
    public class Api
    {
        /// <summary>
        /// One client is kept for the object's whole life so connections are reused; a request
        /// running past 15 seconds fails with a cancellation exception.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly Config config;

        // The map picture's file name, on the server and in the local folder.
        public const string MapImageName = "lordatra-gateway-20261115.jpg";

        public Api(Config config)
        {
            this.config = config;
            http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "TelroTra/" + GetType().Assembly.GetName().Version);
        }

        /// <summary>
        /// Adds credentials to a request. SiteLogin goes as a Basic Authorization header, UTF-8
        /// bytes in base64, and the token goes in X-Overlay-Token. Either is left off when empty,
        /// so an unlinked app sends plain requests.
        /// </summary>
        private void Sign(HttpRequestMessage r)
        {
            if (!string.IsNullOrEmpty(config.SiteLogin))
            {
                r.Headers.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(config.SiteLogin)));
            }
            if (!string.IsNullOrEmpty(config.Token))
            {
                r.Headers.Add("X-Overlay-Token", config.Token);
            }
        }

        /// <summary>
        /// Shared by Send, Feed and MapJson's callers alike; a reply longer than 8 MB of characters
        /// makes deserializing throw, which Send turns into an empty dictionary.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        /// <summary>
        /// The result pairs the HTTP status with the reply read as a JSON object. An empty body,
        /// non-JSON, or a JSON array or bare value comes back as an empty dictionary, so callers
        /// can look up keys without null checks. Network errors and timeouts are not caught and
        /// reach the caller.
        /// </summary>
        private async Task<Tuple<int, Dictionary<string, object>>> Send(HttpMethod method, string path, object body = null)
        {
            var r = new HttpRequestMessage(method, config.Server + path);
            Sign(r);
            if (body != null)
            {
                r.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            }
            var resp = await http.SendAsync(r).ConfigureAwait(false);
            // A token the site no longer trusts: the app's way of knowing it has to link
            // again. Everything else treats it as an ordinary failure.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && Unlinked != null) Unlinked();
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            Dictionary<string, object> data = null;
            try { data = Json.DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { }
            return Tuple.Create((int)resp.StatusCode, data ?? new Dictionary<string, object>());
        }

        // ---- link, waypoints, map, info ----

        // Called when the site answers 401.
        public Action Unlinked;

        /// <summary>
        /// Trades a link code for a token. On success the token and name are stored and saved to
        /// disk, and null is returned. Otherwise it returns the server's error text, or "The
        /// website said 500." for a 500 with no error key. A 200 without a token also counts as a
        /// failure.
        /// </summary>
        public async Task<string> Link(string code)
        {
            var r = await Send(HttpMethod.Post, "/overlay/app-link",
                new Dictionary<string, object> { { "code", code } }).ConfigureAwait(false);
            if (r.Item1 != 200 || !r.Item2.ContainsKey("token"))
            {
                object e;
                return r.Item2.TryGetValue("error", out e) ? e.ToString() : "The website said " + r.Item1 + ".";
            }
            config.Token = r.Item2["token"].ToString();
            object nm;
            config.Name = r.Item2.TryGetValue("name", out nm) ? (nm == null ? "" : nm.ToString()) : "";
            config.Save();
            return null;
        }

        /// <summary>
        /// Any status but 200 gives an empty list, not an error. Guided is set on each entry whose
        /// id, as a string, equals the reply's guided value, so with guided "7" the entry with id 7
        /// is marked. Entries that are not JSON objects are skipped.
        /// </summary>
        public async Task<List<Waypoint>> Waypoints()
        {
            var r = await Send(HttpMethod.Get, "/overlay/waypoints").ConfigureAwait(false);
            var list = new List<Waypoint>();
            if (r.Item1 != 200) return list;
            object onode;
            var guided = r.Item2.TryGetValue("guided", out onode) ? (onode == null ? null : onode.ToString()) : null;
            object lnode;
            if (r.Item2.TryGetValue("list", out lnode) && lnode is object[])
            {
                foreach (var o in (object[])lnode)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    object id, name;
                    // A missing id or name becomes an empty string, but one present as null stays
                    // null; a missing x or y becomes NaN.
                    list.Add(new Waypoint
                    {
                        Id = d.TryGetValue("id", out id) ? (id == null ? null : id.ToString()) : "",
                        Name = d.TryGetValue("name", out name) ? (name == null ? null : name.ToString()) : "",
                        X = Num(d, "x"), Y = Num(d, "y"),
                        Guided = guided != null && d.TryGetValue("id", out id) && (id == null ? null : id.ToString()) == guided
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Posts the whole list, so the server gets the full set rather than a change. Guided
        /// carries the id of the first waypoint flagged Guided, or null if none is. Returns true
        /// only for a 200.
        /// </summary>
        public async Task<bool> SaveWaypoints(List<Waypoint> list)
        {
            var body = new Dictionary<string, object>
            {
                { "list", list.Select(w => new Dictionary<string, object>
                    { { "id", w.Id }, { "name", w.Name }, { "x", w.X }, { "y", w.Y } }).ToList() },
                { "guided", list.FirstOrDefault(w => w.Guided) == null ? null : list.First(w => w.Guided).Id }
            };
            var r = await Send(HttpMethod.Post, "/overlay/waypoints", body).ConfigureAwait(false);
            return r.Item1 == 200;
        }

        /// <summary>
        /// Builds the info panel's data from one GET and returns null on any status but 200.
        /// Missing numbers read as -1 through Long, so callers can tell absent from zero. Rep is
        /// clamped at 0, and list entries that are not objects are skipped by Arr.
        /// </summary>
        public async Task<Info> Info()
        {
            var r = await Send(HttpMethod.Get, "/ov/info").ConfigureAwait(false);
            if (r.Item1 != 200) return null;
            var d = r.Item2;
            var o = new Info { Now = Long(d, "now"), Restart = Long(d, "restart") };
            object b;
            if (d.TryGetValue("bounty", out b))
            {
                var bd = b as Dictionary<string, object>;
                if (bd != null)
                {
                    o.Bounty = Long(bd, "total");
                    o.Rank = Str(bd, "rank") ?? "";
                    o.Stamp = Str(bd, "stamp") ?? "";
                    o.Rep = (int)Math.Max(0L, Long(bd, "rep"));
                }
            }
            foreach (var w in Arr(d, "wanted"))
            {
                o.Wanted.Add(new Wanted { Name = Str(w, "name") ?? "A player", Total = Long(w, "total"), Region = Str(w, "region"), Mins = Num(w, "mins") });
            }
            foreach (var i in Arr(d, "invites"))
            {
                o.Invites.Add(new Invite { Id = Long(i, "id"), From = Str(i, "from") ?? "A player" });
            }
            foreach (var e in Arr(d, "events"))
            {
                o.Events.Add(new Event { Id = Long(e, "id"), Title = Str(e, "title") ?? "An event", Starts = Long(e, "starts") });
            }
            return o;
        }

        // The map, with the version already held so the server can answer 304.
        public async Task<string> MapJson(string have)
        {
            // The held version goes in v, escaped for the query string; with none held, the bare
            // path asks for the whole map. Null comes back both for 304 and for any failure, so
            // the caller keeps what it has. Send isn't used here, so a 401 doesn't raise Unlinked.
            var q = "/ov/map" + (string.IsNullOrEmpty(have) ? "" : "?v=" + Uri.EscapeDataString(have));
            var r = new HttpRequestMessage(HttpMethod.Get, config.Server + q);
            Sign(r);
            var resp = await http.SendAsync(r).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NotModified || !resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads only when no file with MapImageName exists, so a new picture name means a
        /// fresh download. A failed status throws through EnsureSuccessStatusCode before anything
        /// is written, and the file is written only after the whole body has been read.
        /// </summary>
        public async Task<string> MapImage()
        {
            // Downloaded once into the overlay's own folder and kept there.
            var path = Path.Combine(Config.Folder, MapImageName);
            if (File.Exists(path))
            {
                return path;
            }
            var req = new HttpRequestMessage(HttpMethod.Get, config.Server + "/static/" + MapImageName);
            Sign(req);
            var resp = await http.SendAsync(req).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            Directory.CreateDirectory(Config.Folder);
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // ======================================================================
        // Live feed. WebSocket to the server, reconnecting with a backoff.
        // ======================================================================

        public async Task Feed(Action<Dictionary<string, object>> message, Action<string> state, CancellationToken stop)
        {
            var url = (config.Server.StartsWith("https://") ? "wss://" + config.Server.Substring(8)
                                                            : "ws://" + config.Server.Substring(config.Server.IndexOf("://") + 3))
                      + "/ov/ws";
            // One buffer serves every connection; a message longer than 64 KB arrives over several
            // receives and is joined in text.
            var buffer = new byte[65536];
            // Seconds to wait after a refusal; 0 means the plain 3-second retry.
            int refusedWait = 0;
            while (!stop.IsCancellationRequested)
            {
                using (var ws = new ClientWebSocket())
                {
                    // Kept so DropFeed can abort whichever socket is live.
                    current = ws;
                    if (!string.IsNullOrEmpty(config.SiteLogin))
                        ws.Options.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(config.SiteLogin)));
                    if (!string.IsNullOrEmpty(config.Token))
                        ws.Options.SetRequestHeader("X-Overlay-Token", config.Token);
                    // Keeps the connection from going quiet.
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    // If this header can't be set, the connection goes ahead without it.
                    try { ws.Options.SetRequestHeader("User-Agent", "TelroTra/" + GetType().Assembly.GetName().Version); } catch (Exception) { }
                    try
                    {
                        state("connecting");
                        await ws.ConnectAsync(new Uri(url), stop).ConfigureAwait(false);
                        state("connected");
                        refusedWait = 0;
                        var text = new StringBuilder();
                        while (ws.State == WebSocketState.Open && !stop.IsCancellationRequested)
                        {
                            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), stop).ConfigureAwait(false);
                            // A Close frame ends this connection; the outer loop then waits 3
                            // seconds and connects again.
                            if (r.MessageType == WebSocketMessageType.Close) break;
                            text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                            // Only a complete message is parsed. A message that isn't a JSON
                            // object, or a handler that throws, is dropped, and the text is still
                            // cleared so the next message starts fresh.
                            if (r.EndOfMessage)
                            {
                                try
                                {
                                    var m = Json.DeserializeObject(text.ToString()) as Dictionary<string, object>;
                                    if (m != null) message(m);
                                }
                                catch (Exception) { }
                                text.Clear();
                            }
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception e)
                    {
                        // A 401 or 403 means the token won't do: say so, and wait longer
                        // each time before trying again. The classic framework puts the status
                        // in an inner exception's message, so each one is read.
                        var said = "";
                        for (var x = e; x != null; x = x.InnerException) said += x.Message + "\n";
                        var refused = said.Contains("401") || said.Contains("403");
                        state(refused ? "refused" : "offline");
                        // The refusal wait doubles from a floor of 15 to a cap of 300 seconds: 15,
                        // 30, 60, 120, 240, then 300. Any other error resets it to 0, and a
                        // successful connect also clears it.
                        refusedWait = refused ? Math.Min(300, Math.Max(15, refusedWait * 2)) : 0;
                    }
                }
                // A cancelled delay ends the feed too, so stopping never waits out the pause.
                try { await Task.Delay(refusedWait > 0 ? refusedWait * 1000 : 3000, stop).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        /// <summary>
        /// The socket from the latest attempt; it is not cleared when that socket is disposed.
        /// </summary>
        private ClientWebSocket current;
        /// <summary>
        /// Ends the live socket at once and swallows any error Abort raises; whether to connect
        /// again is left to Feed's loop.
        /// </summary>
        public void DropFeed() { try { if (current != null) current.Abort(); } catch (Exception) { } }

        /// <summary>
        /// Accepts numeric values or strings parsed with the invariant culture, so "3.5" gives 3.5.
        /// A null dictionary, a missing or null value, or anything that won't convert gives NaN.
        /// </summary>
        public static double Num(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return double.NaN;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch (Exception) { return double.NaN; }
        }

        /// <summary>
        /// Truncates toward zero, so 12.9 gives 12; NaN becomes -1, the value Info uses for
        /// missing.
        /// </summary>
        static long Long(Dictionary<string, object> d, string k) { var x = Num(d, k); return double.IsNaN(x) ? -1 : (long)x; }
        static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null; }
        /// <summary>
        /// Returns only the entries that are JSON objects; a missing key or a non-array value gives
        /// an empty sequence. The dictionary itself must not be null.
        /// </summary>
        static IEnumerable<Dictionary<string, object>> Arr(Dictionary<string, object> d, string k)
        {
            object n;
            if (d.TryGetValue(k, out n) && n is object[]) return ((object[])n).OfType<Dictionary<string, object>>();
            return Enumerable.Empty<Dictionary<string, object>>();
        }
    }

    public class Waypoint
    {
        public string Id; public string Name;
        public double X; public double Y;
        public bool Guided;
    }

    /// <summary>
    /// The numbers start at -1, the same value Long gives for a missing field. The lists start
    /// empty so Info() can add to them directly.
    /// </summary>
    public class Info
    {
        public long Now = -1; public long Restart = -1;
        public long Bounty = -1; public string Rank = ""; public string Stamp = ""; public int Rep = 0;
        public List<Wanted> Wanted = new List<Wanted>();
        public List<Invite> Invites = new List<Invite>();
        public List<Event> Events = new List<Event>();
    }
    public class Wanted { public string Name; public long Total; public string Region; public double Mins; }
    public class Invite { public long Id; public string From; }
    public class Event { public long Id; public long Starts; public string Title; }
}
