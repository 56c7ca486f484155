using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TelroTra.Tests
{
    public class ApiTests
    {
        [Fact]
        public async Task LinkSavesTheTokenAndNameOrSaysWhatWentWrong()
        {
            // The reply depends on the code sent in the body: "good" links, "old" gets a 400
            // carrying an error text, and anything else gets a bare 500.
            using (var site = new Site((r, body) =>
                body.Contains("\"good\"") ? Site.Text(200, "{\"token\":\"t1\",\"name\":\"Mossback\"}")
                : body.Contains("\"old\"") ? Site.Text(400, "{\"error\":\"That code has expired.\"}")
                : Site.Text(500, "oops")))
            {
                var config = site.NewConfig("");
                var api = new Api(config);
                // A null result means success, and the reply's token and name are written into the
                // shared config.
                Assert.Null(await api.Link("good"));
                Assert.Equal("t1", config.Token);
                Assert.Equal("Mossback", config.Name);
                Assert.Equal("/overlay/app-link", site.Asked[0].Url.AbsolutePath);
                Assert.Equal("That code has expired.", await api.Link("old"));
                // Without a readable error in the body, the message falls back to the status code,
                // and the failed links leave the saved token as it was.
                Assert.Equal("The website said 500.", await api.Link("bad"));
                Assert.Equal("t1", config.Token);
            }
        }

        [Fact]
        public async Task WaypointsCarryTheGuidedIdBothWays()
        {
            // The third list item is a bare number, so the two-item result shows that entries
            // which are not objects are skipped.
            using (var site = new Site((r, body) => r.HttpMethod == "GET"
                ? Site.Text(200, "{\"guided\":\"w2\",\"list\":[{\"id\":\"w1\",\"name\":\"Nest\",\"x\":1,\"y\":2},{\"id\":\"w2\",\"name\":\"Lake\",\"x\":3.5,\"y\":4},7]}")
                : Site.Text(200, "{}")))
            {
                var api = new Api(site.NewConfig());
                var list = await api.Waypoints();
                Assert.Equal(new[] { "w1", "w2" }, list.Select(w => w.Id));
                // The Guided flag is set only on the entry whose id matches the top-level "guided"
                // value.
                Assert.Equal(new[] { false, true }, list.Select(w => w.Guided));
                Assert.Equal(3.5, list[1].X);
                Assert.Equal("tok", site.Asked[0].Headers["X-Overlay-Token"]);

                // Moving the flag to the first waypoint must change the "guided" id in the body of
                // the second request.
                list[1].Guided = false; list[0].Guided = true;
                Assert.True(await api.SaveWaypoints(list));
                Assert.Contains("\"guided\":\"w1\"", site.Bodies[1]);
            }
        }

        [Fact]
        public async Task InfoReadsBountyWantedInvitesAndEventsWithMissingNumbersAsMinusOne()
        {
            // The second wanted entry is an empty object, which exercises every fallback at once.
            using (var site = new Site((r, body) => Site.Text(200,
                "{\"now\":1000,\"bounty\":{\"total\":2500,\"rank\":\"Outlaw\"}," +
                "\"wanted\":[{\"name\":\"Mossback\",\"total\":5000,\"region\":\"Jungle\",\"mins\":3},{}]," +
                "\"invites\":[{\"id\":7,\"from\":\"Tern\"}],\"events\":[{\"id\":9,\"title\":\"Hunt\",\"starts\":2000}]}")))
            {
                var info = await new Api(site.NewConfig()).Info();
                Assert.Equal("/ov/info", site.Asked[0].Url.AbsolutePath);
                Assert.Equal(1000, info.Now);
                // The reply has no restart time, so Restart reads -1, while a missing rep reads 0.
                Assert.Equal(-1, info.Restart);
                Assert.Equal(2500, info.Bounty);
                Assert.Equal("Outlaw", info.Rank);
                Assert.Equal(0, info.Rep);
                Assert.Equal("Mossback", info.Wanted[0].Name);
                Assert.Equal("A player", info.Wanted[1].Name);
                Assert.Equal(-1, info.Wanted[1].Total);
                Assert.Equal(7, info.Invites.Single().Id);
                Assert.Equal(2000, info.Events.Single().Starts);
            }
            // Any failing status makes Info return null instead of partly filled data.
            using (var site = new Site((r, body) => Site.Text(500, "{}")))
                Assert.Null(await new Api(site.NewConfig()).Info());
        }

        [Fact]
        public async Task MapJsonSendsTheHeldVersionAndA304GivesNull()
        {
            // The site answers 304 only when the query carries v=7, so the first call, with no
            // held version, gets the full body.
            using (var site = new Site((r, body) => r.QueryString["v"] == "7" ? Site.Text(304, "") : Site.Text(200, "{\"version\":\"7\"}")))
            {
                var api = new Api(site.NewConfig());
                Assert.Equal("{\"version\":\"7\"}", await api.MapJson(null));
                Assert.Null(await api.MapJson("7"));
                Assert.Equal("/ov/map", site.Asked[1].Url.AbsolutePath);
            }
        }

        [Fact]
        public async Task MapImageIsDownloadedOnceAndThenReused()
        {
            // Every request gets the same three bytes, so a second request would show in Asked.
            using (var site = new Site((r, body) => (200, new byte[] { 1, 2, 3 })))
            {
                var api = new Api(site.NewConfig());
                var path = await api.MapImage();
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
                // The second call returns the same path, and the Single() check below proves no
                // second download was made.
                Assert.Equal(path, await api.MapImage());
                Assert.Equal("/static/" + Api.MapImageName, site.Asked.Single().Url.AbsolutePath);
            }
        }

        [Fact]
        public async Task FeedHandsOnMessagesAndEndsWhenCancelled()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            try
            {
                var config = new Config { Server = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port, Token = "tok" };
                var head = Site.Feed(tcp, "{\"t\":\"pos\",\"me\":{\"x\":5}}");
                var got = new TaskCompletionSource<Dictionary<string, object>>();
                var states = new List<string>();
                var stop = new CancellationTokenSource();
                // Feed runs on its own task because it only returns once cancelled, and the states
                // list is locked because the callback may run on another thread.
                var feed = Task.Run(() => new Api(config).Feed(m => got.TrySetResult(m), s => { lock (states) states.Add(s); }, stop.Token));
                // Task.Delay(10000) serves as a timeout, so a feed that never delivers fails the
                // test instead of hanging it.
                Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(10000)));
                Assert.Equal("pos", (await got.Task)["t"]);
                Assert.StartsWith("GET /ov/ws ", await head);
                Assert.Contains("X-Overlay-Token: tok", await head);
                lock (states) Assert.Equal(new[] { "connecting", "connected" }, states.Take(2));
                stop.Cancel();
                // Cancelling the token must end Feed, checked against the same ten-second timeout.
                Assert.Same(feed, await Task.WhenAny(feed, Task.Delay(10000)));
            }
            finally { tcp.Stop(); }
        }
    }
}
