using System;
using System.Collections.Generic;
using System.Linq;

namespace TelroTra {
    // Local toast notifications, for when the game is in fullscreen and you
    // can't get out to look at the site. Everything is detected here from
    // data already being polled: a bounty only counts upward from what the
    // last poll saw, and a new invite only counts if its id isn't already known.
    public class Notifier {
        /// <summary>
        /// LOW and BACK give hysteresis. Hunger at 0.24 warns once, a rise to 0.30 stays quiet, and
        /// only going above 0.35 re-arms the warning.
        /// </summary>
        const double NOTE_SECONDS = 10, LOW = 0.25, BACK = 0.35;
        const int MAX_NOTES = 4;

        readonly Config c;
        readonly List<Note> notes = new List<Note>();
        public bool Changed;                       // set when the notes change
        public Func<string> WaterHint;             // appended to the thirst note

        // Last seen values. NaN/-2 until the first reading, so an observer
        // that opens midway shows current state instead of a burst of
        // false positives.
        double growth = double.NaN;
        HashSet<string> flags = new HashSet<string>();
        bool viewSeen, eligible, elder, hungerLow, thirstLow;
        bool safeSeen;
        string safeIn;
        HashSet<long> invites;
        long bounty = -2;
        // Server clock minus this machine's, measured on each info reading.
        long skew;
        Info info;
        // Fired keys kept for the life of the process, so a reconnect can't
        // replay a warning for the same thing.
        readonly HashSet<string> fired = new HashSet<string>();

        public Notifier(Config c) { this.c = c; }
        public bool Any { get { return notes.Count > 0; } }

        void Add(bool on, string title, string text, Ink ink = Ink.Header) {
            if (!on) return;
            notes.Insert(0, new Note { Title = title, Text = text, Ink = ink,
                Until = DateTime.UtcNow.AddSeconds(NOTE_SECONDS) });
            // Newest note is at index 0, so the oldest falls off past MAX_NOTES.
            if (notes.Count > MAX_NOTES) notes.RemoveAt(notes.Count - 1);
            Changed = true;
        }

        void Remember(Prime p, Stats s) {
            growth = p.Growth;
            flags = new HashSet<string>(p.Flags.Where(kv => kv.Value).Select(kv => kv.Key));
            eligible = p.Eligible;
            elder = p.Elder;
            // Taking the low flags from the baseline reading means a dino already low when first
            // seen doesn't warn.
            hungerLow = s.HasVitals && s.Hunger < LOW;
            thirstLow = s.HasVitals && s.Thirst < LOW;
        }

        // First reading, or growth dropping (a new dino): just remember, do
        // not notify.
        public void OnView(Prime p, Stats s) {
            if (!p.Known) { viewSeen = false; return; }
            // A drop of more than 0.02 counts as a new dino. For example 0.80 to 0.77 resets the
            // baseline, while 0.80 to 0.79 is treated as noise.
            if (!viewSeen || (!double.IsNaN(p.Growth) && !double.IsNaN(growth) && p.Growth < growth - 0.02)) {
                viewSeen = true; Remember(p, s); return;
            }
            if (!double.IsNaN(p.Growth) && !double.IsNaN(growth)) {
                // A big jump crosses several milestones at once. 0.20 to 0.80 adds the 25%, 50%
                // and 75% notes in one call.
                foreach (var t in new[] { LOW, 0.5, 0.75 })
                    if (growth < t && p.Growth >= t)
                        Add(c.NotifyGrowth, string.Format("{0:0}% grown", t * 100), "A mutation slot is open.", Ink.Done);
                // 0.999 rather than 1 so a reading just short of full still counts as grown.
                if (growth < 0.999 && p.Growth >= 0.999)
                    Add(c.NotifyGrowth, "Fully grown", p.Elder ? "A prime elder, fully grown." : "Your dino is an adult.", Ink.Done);
            }
            foreach (var f in p.Flags.Where(kv => kv.Value && !flags.Contains(kv.Key)))
                Add(c.NotifyPrime, "Prime condition done", Prime.Label(f.Key) + " (" + Math.Max(0, p.Done) + " of 5)", Ink.Done);
            if (p.Eligible && !eligible)
                Add(c.NotifyPrime, "Prime eligible!", "Grow to 100% to become a prime elder.", Ink.Done);
            if (p.Elder && !elder)
                Add(c.NotifyPrime, "Prime elder!", "Your dino is a prime elder.", Ink.Done);
            if (s.HasVitals && !double.IsNaN(s.Hunger)) {
                if (!hungerLow && s.Hunger < LOW) { hungerLow = true; Add(c.NotifyHungerThirst, "Hunger is low", string.Format("{0}% left: time to eat.", Math.Round(s.Hunger * 100)), Ink.Warn); }
                else if (hungerLow && s.Hunger > BACK) hungerLow = false;
            }
            if (s.HasVitals && !double.IsNaN(s.Thirst)) {
                if (!thirstLow && s.Thirst < LOW) {
                    thirstLow = true;
                    string hint = WaterHint == null ? null : WaterHint();
                    Add(c.NotifyHungerThirst, "Thirst is low", string.Format("{0}% left: time to drink.", Math.Round(s.Thirst * 100)) + (string.IsNullOrEmpty(hint) ? "" : " " + hint), Ink.Warn);
                }
                else if (thirstLow && s.Thirst > BACK) thirstLow = false;
            }
            Remember(p, s);
        }

        public void OnPosition(MapData d, Track me) {
            if (d == null || !me.Has) return;
            var zone = d.Zones.FirstOrDefault(z => z.Cat == "safe" && Where.Inside(z, me.X, me.Y));
            string key = zone == null ? null : (zone.Id != "" ? zone.Id : zone.Name);
            // The first position only sets the baseline. The key uses Id and falls back to Name
            // when Id is empty, so moving straight into another safe zone reports entering it.
            if (!safeSeen) { safeSeen = true; safeIn = key; return; }
            if (key == safeIn) return;
            if (zone != null) Add(c.NotifySafe, "Entering a safe zone", (zone.Name != "" ? zone.Name + ": " : "") + "players can't hurt you here.", Ink.Done);
            else Add(c.NotifySafe, "Leaving the safe zone", "Players can hurt you again.", Ink.Warn);
            safeIn = key;
        }

        // Called with each info reading: clock skew, bounty and invites.
        public void OnInfo(Info i) {
            // When Now is not positive, skew is 0 and the local clock is used.
            skew = i.Now > 0 ? i.Now - DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0;
            // The -2 sentinel makes a bounty present on the first reading notify. A drop only
            // lowers the baseline: 500 to 300 is silent, and 300 to 400 notifies again.
            if (i.Bounty > 0 && (bounty == -2 || i.Bounty > bounty))
                Add(c.NotifyBounty, bounty <= 0 ? "A bounty is on you" : "Your bounty went up", i.Bounty.ToString("N0") + " Amber on your head. Watch your back.", Ink.Warn);
            bounty = i.Bounty;
            foreach (var v in i.Invites.Where(v => invites == null || !invites.Contains(v.Id)))
                Add(c.NotifyInvite, "Pack invite", v.From + " invited you to their pack. Answer on the website's My dino page.", Ink.Header);
            // Rebuilt from each reading, so an invite that disappears and comes back notifies
            // again. Before the first reading the set is null and every invite notifies.
            invites = new HashSet<long>(i.Invites.Select(v => v.Id));
            info = i;
        }

        // Anything that's a time rather than an event: the 15-minute warnings
        // and the server restart ladder. Also drops expired notes.
        public void Tick() {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + skew;
            if (info != null && info.Restart > 0) {
                foreach (int m in new[] { 30, 15, 5, 1 }) {
                    // Each step has a one-minute window. For a restart at T, the 30-minute note
                    // can fire from T-1800 up to T-1740. A step whose window passes without a Tick
                    // is never shown. The restart time is in the key, so a rescheduled restart
                    // warns afresh.
                    long at = info.Restart - m * 60;
                    if (now >= at && now < at + 60 && fired.Add("restart " + info.Restart + " " + m))
                        Add(c.NotifyRestart, "Server restart", "In " + m + " minute" + (m == 1 ? "" : "s") + ". Find somewhere safe and log out.", Ink.Warn);
                }
            }
            if (info != null) foreach (var e in info.Events) {
                // The window is the minute starting 15 minutes before Starts. The start note has a
                // 120-second window.
                if (now >= e.Starts - 15 * 60 && now < e.Starts - 14 * 60 && fired.Add("event " + e.Id + " 15"))
                    Add(c.NotifyEvents, "Event soon", e.Title + " starts in 15 minutes.", Ink.Header);
                if (now >= e.Starts && now < e.Starts + 120 && fired.Add("event " + e.Id + " 0"))
                    Add(c.NotifyEvents, "Event starting", e.Title + " is starting now.", Ink.Done);
            }
            if (notes.RemoveAll(n => !(n.Until > DateTime.UtcNow)) > 0) Changed = true;
        }

        // The notification card: what it returns is what the card renders,
        // top to bottom.
        public List<CardLine> Lines(bool interactive) {
            var o = new List<CardLine>();
            // The placeholder appears only when interactive. Otherwise no notes means an empty
            // list.
            if (notes.Count == 0 && interactive) o.Add(new CardLine { Text = "Notifications show here", Ink = Ink.Dim });
            for (int i = 0; i < notes.Count; i++) {
                o.Add(new CardLine { Text = notes[i].Title, Ink = notes[i].Ink, Bold = true, Gap = i > 0 });
                o.Add(new CardLine { Text = notes[i].Text });
            }
            return o;
        }

        class Note { public string Title, Text; public Ink Ink; public DateTime Until; }
    }
}
