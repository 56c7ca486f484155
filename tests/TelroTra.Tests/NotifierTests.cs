/*
 * Feeds a Notifier server info, clock ticks and positions, and checks when it raises notes. Noted
 * clears the Changed flag, runs one call and reports whether that call set it. The tests hold on
 * to the Info object after OnInfo and change its events in place, so Tick works from the Info it
 * was last given.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace TelroTra.Tests
{
    public class NotifierTests
    {
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Whether the call noted something, clearing the flag for the next.
        static bool Noted(Notifier n, Action call)
        {
            n.Changed = false;
            call();
            return n.Changed;
        }

        /// <summary>
        /// Builds an Info stamped with the current time, holding the given bounty and one invite
        /// per id.
        /// </summary>
        static Info Info(long bounty, params long[] invites)
        {
            var i = new Info { Now = Now, Bounty = bounty };
            foreach (var id in invites) i.Invites.Add(new Invite { Id = id, From = "Tern" });
            return i;
        }

        [Fact]
        public void ABountyNotifiesOnlyWhenItRisesAndAnInviteOnlyWhenNew()
        {
            var n = new Notifier(new Config());
            // The bounty is compared with the last value seen: 500 notes, the drop to 300 does
            // not, and the rise from 300 to 400 notes even though 400 is below 500.
            Assert.True(Noted(n, () => n.OnInfo(Info(500))));
            Assert.False(Noted(n, () => n.OnInfo(Info(300))));
            Assert.True(Noted(n, () => n.OnInfo(Info(400))));
            // Invites are noted by id: 7 notes once, and the list 7, 8 notes again only because 8
            // is new.
            Assert.True(Noted(n, () => n.OnInfo(Info(400, 7))));
            Assert.False(Noted(n, () => n.OnInfo(Info(400, 7))));
            Assert.True(Noted(n, () => n.OnInfo(Info(400, 7, 8))));
            Assert.True(n.Any);
            // Turned off in the settings, nothing is noted.
            var quiet = new Notifier(new Config { NotifyBounty = false });
            // NotifyBounty off keeps even the first bounty from being noted.
            Assert.False(Noted(quiet, () => quiet.OnInfo(Info(500))));
        }

        [Fact]
        public void TheRestartLadderNotesOnceInsideEachStepsMinute()
        {
            var n = new Notifier(new Config());
            // Five minutes and ten seconds ahead: the 5 minute step's minute has not begun.
            n.OnInfo(new Info { Now = Now, Restart = Now + 5 * 60 + 10 });
            Assert.False(Noted(n, n.Tick));
            // At 4 min 50 s left, the five-minute step notes once, and the next Tick stays quiet.
            n.OnInfo(new Info { Now = Now, Restart = Now + 5 * 60 - 10 });
            Assert.True(Noted(n, n.Tick));
            Assert.False(Noted(n, n.Tick));
            // The server's clock counts: a server a minute ahead is already past the window.
            var late = new Notifier(new Config());
            // Measured from the server's Now, which is 60 s ahead, only 3 min 50 s are left.
            late.OnInfo(new Info { Now = Now + 60, Restart = Now + 5 * 60 - 10 });
            Assert.False(Noted(late, late.Tick));
        }

        [Fact]
        public void EventsNoteAQuarterHourBeforeAndAsTheyStart()
        {
            var n = new Notifier(new Config());
            var info = new Info { Now = Now };
            // The hunt is 14 min 55 s away, inside the quarter-hour notice, while the race at 10
            // min is past that point and not yet started, so only one note is made.
            info.Events.Add(new Event { Id = 1, Title = "Hunt", Starts = Now + 15 * 60 - 5 });
            info.Events.Add(new Event { Id = 2, Title = "Race", Starts = Now + 10 * 60 });
            n.OnInfo(info);
            Assert.True(Noted(n, n.Tick));
            Assert.False(Noted(n, n.Tick));
            // A start 90 s ago still counts as starting and notes.
            info.Events[1].Starts = Now - 90;
            Assert.True(Noted(n, n.Tick));
            // A new id that started 130 s ago is too late to note.
            info.Events[1].Id = 3;
            info.Events[1].Starts = Now - 130;
            Assert.False(Noted(n, n.Tick));
        }

        [Fact]
        public void OnPositionNotesEnteringAndLeavingASafeZone()
        {
            var n = new Notifier(new Config());
            var map = new MapData();
            // The patrol circle covers every position used here, while the safe circle spans x
            // from 5000 to 15000.
            map.Zones.Add(new Shape { Cat = "patrol", Id = "p", X = 0, Y = 0, Radius = 100000 });
            map.Zones.Add(new Shape { Cat = "safe", Id = "s", Name = "Haven", X = 10000, Y = 0, Radius = 5000 });
            var me = new Track();
            me.Reading(0, 0, 0, double.NaN);
            // The first position is only the baseline.
            Assert.False(Noted(n, () => n.OnPosition(map, me)));
            // Moving from 0 to 11000 enters the safe zone and notes, and staying puts nothing new.
            me.Reading(11000, 0, 0, double.NaN);
            Assert.True(Noted(n, () => n.OnPosition(map, me)));
            Assert.False(Noted(n, () => n.OnPosition(map, me)));
            // Reaching 20000 leaves the safe zone, which notes as well.
            me.Reading(20000, 0, 0, double.NaN);
            Assert.True(Noted(n, () => n.OnPosition(map, me)));
        }
    }
}
