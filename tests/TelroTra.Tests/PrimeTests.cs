/*
 * Reads player data into a Prime through Read and checks the text lines it builds and the zones it
 * still needs. Me always supplies growth and three completed conditions, and extra pairs are added
 * on top or replace those.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TelroTra.Tests
{
    public class PrimeTests
    {
        static Prime Read(Dictionary<string, object> me)
        {
            var p = new Prime();
            p.Read(me);
            return p;
        }

        static Dictionary<string, object> Me(double growth, params (string, object)[] more)
        {
            var me = new Dictionary<string, object> { { "growth", growth }, { "prime_done", 3 } };
            foreach (var (k, v) in more) me[k] = v;
            return me;
        }

        [Fact]
        public void ReadThenLinesShowTheConditions()
        {
            // The step of 0.005 every 30 s gives the time to 75%: (0.75 - 0.60) / 0.005 = 30
            // steps, and 30 × 30 s = 15 min.
            var p = Read(Me(0.60,
                ("step", 0.005), ("step_gap", 30), ("species", "Omniraptor"),
                ("prime", new Dictionary<string, object> { { "sanctuary", true }, { "diet", "yes" } }),
                ("diet", new Dictionary<string, object> { { "carbs", 60 }, { "protein", 20.7 }, { "lipids", 10 } }),
                ("zones", new Dictionary<string, object> { { "patrol", 2 }, { "in_patrol", true } })));
            var lines = p.Lines().Select(l => l.Text).ToList();
            Assert.Equal("Prime: 3 of 5 before 75% · 60.0% (~15 min)", lines[0]);
            Assert.Equal("✓ Visit a sanctuary", lines[1]);
            Assert.Equal("○ A perfect diet (1%)", lines[3]);
            Assert.Equal("○ Visit migration zones (0/2)", lines[5]);
            Assert.Equal("○ Visit patrol zones (2/4, counting here…)", lines[6]);
            // The protein value of 20.7 shows as 20%, and a line naming low values is marked Warn.
            Assert.Equal("Diet: carbs 60% · protein 20% · lipids 10% · low protein, lipids: growth slows", lines[11]);
            Assert.True(p.Lines()[11].Warn);
            Assert.Equal("Omniraptor", p.Species);
        }

        [Fact]
        public void TheHeaderFollowsTheState()
        {
            string Header(Dictionary<string, object> me) => Read(me).Lines()[0].Text;
            Assert.Equal("Prime: spawn in to see it", Header(null));
            // Without a measured step the time left can't be told.
            Assert.Equal("Prime: 3 of 5 before 75% · 62.0% (estimating…)", Header(Me(0.62)));
            Assert.Equal("Not prime: past 75% with 3 of 5 · 80.0%", Header(Me(0.8)));
            // Eligible at 90%, a step of 0.5 every second needs 0.2 s for the last 10%, so the
            // header reads "under a minute".
            Assert.Equal("Prime eligible ✓ · 90.0% · to 100% (under a minute)",
                Header(Me(0.9, ("eligible", true), ("step", 0.5), ("step_gap", 1))));
            Assert.Equal("Prime elder · 90.0%", Header(Me(0.9, ("prime_elder", true))));
            // At full growth an elder shows only the header line.
            var grown = Read(Me(1.0, ("prime_elder", true))).Lines();
            Assert.Equal("👑 Prime elder · 100.0%", grown.Single().Text);
        }

        [Fact]
        public void NeededZonesAreThoseNotDoneBeforeTheDeadline()
        {
            // Migration is done, so only patrol and sanctuary remain, in that order.
            var p = Read(Me(0.5, ("prime", new Dictionary<string, object> { { "migration", true } })));
            Assert.Equal(new[] { "patrol", "sanctuary" }, p.NeededZones());
            // Past 75%, once eligible, or with no data, no zones are needed.
            Assert.Empty(Read(Me(0.76)).NeededZones());
            Assert.Empty(Read(Me(0.5, ("eligible", true))).NeededZones());
            Assert.Empty(Read(null).NeededZones());
        }
    }
}
