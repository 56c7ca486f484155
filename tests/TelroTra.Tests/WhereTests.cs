/*
 * Checks Where's geometry: point in shape by rings or radius, nearest drinkable water in metres,
 * and naming a wind direction from a vector. The water cases show map units at 100 per metre,
 * since 3000 units come out as 30 m.
 */
using System.Collections.Generic;
using Xunit;

namespace TelroTra.Tests
{
    public class WhereTests
    {
        /// <summary>
        /// Gives the four corners of an axis-aligned square from (from, from) to (to, to).
        /// </summary>
        static double[][] Square(double from, double to) =>
            new[] { new[] { from, from }, new[] { to, from }, new[] { to, to }, new[] { from, to } };

        [Fact]
        public void InsideFollowsTheRingsByTheEvenOddRuleElseTheRadius()
        {
            var ring = new Shape { Rings = new List<double[][]> { Square(0, 100) } };
            Assert.True(Where.Inside(ring, 50, 50));
            Assert.False(Where.Inside(ring, 150, 50));
            // The inner square is a hole: (50, 50) lies inside two rings and so is outside, while
            // (20, 50) lies inside only the outer ring.
            ring.Rings.Add(Square(40, 60));
            Assert.False(Where.Inside(ring, 50, 50));
            Assert.True(Where.Inside(ring, 20, 50));
            var round = new Shape { X = 100, Y = 100, Radius = 50 };
            // (130, 130) is about 42.4 from the centre, within the radius of 50, while (140, 140)
            // is about 56.6 and falls outside.
            Assert.True(Where.Inside(round, 130, 130));
            Assert.False(Where.Inside(round, 140, 140));
            // With no rings and no radius, not even the centre counts as inside.
            Assert.False(Where.Inside(new Shape { X = 0, Y = 0 }, 0, 0));
        }

        [Fact]
        public void WaterIsTheNearestDrinkableInMetres()
        {
            var map = new MapData();
            // An empty or null map gives infinity as the distance.
            Assert.True(double.IsPositiveInfinity(Where.Water(map, 0, 0).Item1));
            Assert.True(double.IsPositiveInfinity(Where.Water(null, 0, 0).Item1));
            map.Water.Add(new Shape { Cat = "swamp", X = 100, Y = 0, Radius = 10 });
            // A swamp not marked drinkable is ignored.
            Assert.True(double.IsPositiveInfinity(Where.Water(map, 0, 0).Item1));
            map.Water.Add(new Shape { Cat = "lake", Drinkable = true, Rings = new List<double[][]> { Square(0, 10000) } });
            // Inside the lake the distance is zero, and the point itself is returned.
            Assert.Equal((0.0, 5000.0, 5000.0, "lake"), Where.Water(map, 5000, 5000));
            // Outside, to the nearest edge: 30 m east of it.
            Assert.Equal((30.0, 10000.0, 5000.0, "lake"), Where.Water(map, 13000, 5000));
            // A river counts from its bank, half its width out from the line.
            map.Rivers.Add(new Shape { Cat = "", Drinkable = true, Width = 400, Line = new[] { new[] { 20000.0, 0 }, new[] { 20000.0, 10000 } } });
            // The bank lies at 20200, 1800 units or 18 m from 22000, and the returned point is on
            // the river's line with the category "river".
            Assert.Equal((18.0, 20000.0, 5000.0, "river"), Where.Water(map, 22000, 5000));
        }

        [Fact]
        public void WindNamesTheWayWithNorthTowardSmallerY()
        {
            Assert.Equal("north", Where.Wind(0, -10));
            Assert.Equal("south", Where.Wind(0, 10));
            Assert.Equal("north-east", Where.Wind(10, -10));
            // A small southward part does not change the wind from west.
            Assert.Equal("west", Where.Wind(-10, 1));
        }
    }
}
