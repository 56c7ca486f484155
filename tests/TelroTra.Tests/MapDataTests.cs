/*
 * Runs MapData.Parse over a small sample holding every layer and checks each layer's keep-or-drop
 * rules. It also checks that Keep stores the JSON in Config.Folder as map_data.json, and that
 * Cached reads it back or returns null when the stored data cannot be parsed.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TelroTra.Tests
{
    public class MapDataTests
    {
        /// <summary>
        /// Several entries break a rule on purpose: a two-point ring, a point with three values, a
        /// drinkable flag given as a string, a one-point river and a beach with no line.
        /// </summary>
        const string Json = "{\"version\":\"v3\",\"bounds\":[-10,10,-20,20]," +
            "\"regions\":[{\"name\":\"Jungle I Sector\",\"x\":1,\"y\":2,\"outline\":[[0,0],[10,0],[10,10]],\"rings\":[[[1,1],[2,2]],[[3,3],[4,3],[4,4,9]]]}]," +
            "\"water\":[{\"cat\":\"lake\",\"x\":5,\"y\":5,\"radius\":300,\"drinkable\":true},{\"cat\":\"swamp\",\"drinkable\":\"true\"}]," +
            "\"rivers\":[{\"name\":\"Blue\",\"line\":[[0,0],[100,0]],\"width\":400},{\"name\":\"Dry\",\"line\":[[0,0]]}]," +
            "\"beaches\":[{\"line\":[[0,0],[1,1]]},{}]," +
            "\"wildlife\":[{\"what\":\"Herd\",\"animals\":[\"deer\",\"boar\"]}]," +
            "\"diets\":{\"Omniraptor\":[\"fruit\",\"Meat\"]}}";

        [Fact]
        public void ParseReadsTheLayersByTheirRules()
        {
            var m = MapData.Parse(Json);
            Assert.Equal("v3", m.Version);
            // The four bounds values are read in order as XMin, XMax, YMin and YMax.
            Assert.Equal(new[] { -10.0, 10, -20, 20 }, new[] { m.XMin, m.XMax, m.YMin, m.YMax });
            var region = m.Regions.Single();
            // The outline comes first; a ring under three points is dropped, and a point's
            // third value is ignored.
            Assert.Equal(2, region.Rings.Count);
            Assert.Equal(10, region.Rings[0][1][0]);
            Assert.Equal(new[] { 4.0, 4 }, region.Rings[1][2]);
            // The swamp's "true" is a string and not a JSON boolean, so it reads as not drinkable.
            Assert.Equal(new[] { true, false }, m.Water.Select(w => w.Drinkable));
            Assert.Equal(300, m.Water[0].Radius);
            // The one-point river is dropped, and so is the empty beach object below.
            Assert.Equal("Blue", m.Rivers.Single().Name);
            Assert.Equal(400, m.Rivers[0].Width);
            Assert.Single(m.Beaches);
            Assert.Equal("Herd", m.Wildlife[0].Name);
            // The animal names are joined with a comma and a space.
            Assert.Equal("deer, boar", m.Wildlife[0].Animals);
            Assert.Empty(m.Places);
            // Both the species key and the food names are lowercased.
            Assert.Contains("meat", m.Diets["omniraptor"]);
        }

        [Fact]
        public void BoundsNeedExactlyFourValues()
        {
            // Three bounds values are ignored and the default bounds stay, while a top-level array
            // is not parsed at all.
            var m = MapData.Parse("{\"bounds\":[1,2,3]}");
            Assert.Equal(-505000, m.XMin);
            Assert.Null(MapData.Parse("[1,2]"));
        }

        [Fact]
        public void KeepStoresTheJsonThatCachedReadsBack()
        {
            MapData.Keep(Json);
            Assert.Equal("v3", MapData.Cached().Version);
            // A bound that is not a number makes the stored file unreadable as a whole.
            File.WriteAllText(Path.Combine(Config.Folder, "map_data.json"), "{\"bounds\":[\"x\",1,2,3]}");
            Assert.Null(MapData.Cached());
        }
    }
}
