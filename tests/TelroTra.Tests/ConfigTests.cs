/*
 * Checks that Config writes and reads its settings file in Config.Folder, and that Load moves the
 * stored server to the live address. An unknown server or a site login is cleared along with the
 * token, and an unreadable or missing file falls back to defaults. It also checks how Win creates
 * or returns saved window entries, and how the prime panel is seeded from the older Prime* fields.
 */
using System.IO;
using Xunit;

namespace TelroTra.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Writes the given text as config.json, or deletes the file when json is null, and then
        /// loads it, so each case starts from a known file.
        /// </summary>
        static Config LoadFrom(string json)
        {
            var file = Path.Combine(Config.Folder, "config.json");
            Directory.CreateDirectory(Config.Folder);
            if (json == null) File.Delete(file); else File.WriteAllText(file, json);
            return Config.Load();
        }

        [Fact]
        public void SaveThenLoadKeepsTheSettings()
        {
            var c = new Config { Token = "abc", Name = "Mossback", Metres = 800, VoiceOpenMic = true };
            // Win returns the stored window entry, so changing Shown here is saved with the rest.
            c.Win("notes", 5, 6, 320).Shown = false;
            c.Save();
            var back = Config.Load();
            Assert.Equal("abc", back.Token);
            Assert.Equal("Mossback", back.Name);
            Assert.Equal(800, back.Metres);
            Assert.True(back.VoiceOpenMic);
            Assert.Equal(320, back.Windows["notes"].Width);
            Assert.False(back.Windows["notes"].Shown);
        }

        [Fact]
        public void LoadBringsTheServerIntoLine()
        {
            // The old address moves to the live one and keeps the token, and that is saved.
            var c = LoadFrom("{\"Server\":\"https://PRIVADOR.example/ralnolia/\",\"Token\":\"abc\"}");
            Assert.Equal(Config.LiveServer, c.Server);
            Assert.Equal("abc", c.Token);
            // Load writes the corrected server back to the file, not only to the object it
            // returns.
            Assert.Contains(Config.LiveServer, File.ReadAllText(Path.Combine(Config.Folder, "config.json")));
            // Any other server, or a site login, is reset and signed out.
            c = LoadFrom("{\"Server\":\"https://elsewhere.example\",\"Token\":\"abc\"}");
            Assert.Equal(Config.LiveServer, c.Server);
            Assert.Equal("", c.Token);
            c = LoadFrom("{\"Server\":\"" + Config.LiveServer + "\",\"SiteLogin\":\"a:b\",\"Token\":\"abc\"}");
            Assert.Equal("", c.SiteLogin);
            Assert.Equal("", c.Token);
            // The live server stays as it is.
            Assert.Equal("abc", LoadFrom("{\"Server\":\"" + Config.LiveServer + "\",\"Token\":\"abc\"}").Token);
        }

        [Fact]
        public void AMissingOrUnreadableFileGivesTheDefaults()
        {
            // A deleted file gives defaults such as 1200 metres, and broken JSON gives the live
            // server and a size of 300.
            Assert.Equal(1200, LoadFrom(null).Metres);
            var c = LoadFrom("{not json");
            Assert.Equal(Config.LiveServer, c.Server);
            Assert.Equal(300, c.Size);
        }

        [Fact]
        public void WinSeedsThePrimePanelFromItsOldFields()
        {
            // These older fields hold the prime panel's place when no window entry exists yet.
            var c = new Config { PrimeLeft = 100, PrimeTop = 50, PrimeWidth = 280, PrimePanel = false };
            var prime = c.Win("prime", 1, 2, 300);
            Assert.Equal(100, prime.Left);
            Assert.Equal(280, prime.Width);
            Assert.False(prime.Shown);
            // Only "prime" is seeded from the old fields; any other name takes the arguments.
            Assert.Equal(1, c.Win("stats", 1, 2, 260).Left);
            // A stored entry wins over the arguments.
            Assert.Same(prime, c.Win("prime", 9, 9, 9));
            // Without the old fields, the prime panel takes the arguments too.
            Assert.Equal(1, new Config().Win("prime", 1, 2, 300).Left);
        }
    }
}
