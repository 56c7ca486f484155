/*
 * Checks that Track moves the drawn point ahead of the last reading while moving, and brings it
 * back to the reading once the position stops changing.
 */
using System.Threading;
using Xunit;

namespace TelroTra.Tests
{
    public class TrackTests
    {
        [Fact]
        public void StoppingBringsTheDrawnPointBackToTheLastReading()
        {
            var t = new Track();
            // Moving 300 units in about 100 ms, followed by a further 100 ms of Step, carries X
            // past the last reading.
            t.Reading(0, 0, 0, double.NaN);
            Thread.Sleep(100);
            t.Reading(300, 0, 0, double.NaN);
            t.Step();
            Thread.Sleep(100);
            t.Step();
            Assert.True(t.X > 300);
            // The same place again: standing still.
            t.Reading(300, 0, 0, double.NaN);
            Thread.Sleep(100);
            t.Step();
            // Agreement to three decimals allows for rounding in the return step.
            Assert.Equal(300, t.X, 3);
        }
    }
}
