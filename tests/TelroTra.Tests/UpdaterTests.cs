/*
 * Runs Updater against a local site that serves a version file on every path except the zip path,
 * which serves the given archive. It checks that Check detects a newer build and which change
 * entries it keeps. It also checks that Install refuses both a hash mismatch and an archive
 * without the executable, leaving the test folder untouched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace TelroTra.Tests
{
    public class UpdaterTests
    {
        static Site Serving(string version, byte[] zip = null) => new Site((r, body) =>
            r.Url.AbsolutePath == "/static/TelroTra.zip" ? (200, zip) : Site.Text(200, version));

        [Fact]
        public async Task CheckTellsANewerBuildAndWhatChanged()
        {
            // Of the three change entries, one is newer, one is older and one has a version that
            // can't be parsed.
            using (var site = Serving("{\"version\":\"9.1.0\",\"sha256\":\"AB\",\"notes\":\"Flat\"," +
                "\"changes\":[{\"version\":\"9.1.0\",\"date\":\"2026-12-01\",\"notes\":\"Voice\"},{\"version\":\"0.9.0\",\"notes\":\"Old\"},{\"version\":\"x\"}]}"))
            {
                var updater = new Updater(site.NewConfig());
                Assert.True(await updater.Check());
                Assert.Equal(new Version(9, 1, 0), updater.Available);
                // Changes keeps only 9.1.0, while Recent keeps two of the three entries.
                Assert.Equal(new[] { "9.1.0" }, updater.Changes.Select(c => c.version));
                Assert.Equal(2, updater.Recent.Count);
                // Describe writes the version, two spaces and the date in brackets, then the notes
                // on the next line.
                Assert.Equal("9.1.0  (2026-12-01)\nVoice", Updater.Describe(updater.Changes));
                Assert.StartsWith("/static/overlay2-version.json", site.Asked[0].Url.PathAndQuery);
            }
            // 0.5.0 is not newer, so Check returns false.
            using (var site = Serving("{\"version\":\"0.5.0\",\"sha256\":\"AB\",\"notes\":\"Flat\"}"))
            {
                var updater = new Updater(site.NewConfig());
                Assert.False(await updater.Check());
                // Without a list, the flat notes stand for the changes.
                Assert.Equal(("0.5.0", "", "Flat"), updater.Changes.Single());
            }
        }

        /// <summary>
        /// Builds an in-memory zip with one entry under the given path whose text is "new"; the
        /// leaveOpen flag keeps the stream readable after the archive is closed.
        /// </summary>
        static byte[] Zip(string entry)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write("new");
            return ms.ToArray();
        }

        /// <summary>
        /// Gives the SHA-256 of the bytes as uppercase hex with no dashes.
        /// </summary>
        static string Sha(byte[] b)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
        }

        [Fact]
        public async Task InstallRefusesABadHashOrAZipWithoutTheExe()
        {
            var folder = Path.GetDirectoryName(typeof(Updater).Assembly.Location);
            var exe = File.ReadAllBytes(Path.Combine(folder, "TelroTra.exe"));
            var good = Zip("TelroTra/TelroTra.exe");
            var other = Zip("TelroTra/readme.txt");
            // The first pair serves the good zip with the other zip's hash, so the hash fails; the
            // second pair has a matching hash but no TelroTra.exe inside.
            foreach (var (zip, sha) in new[] { (good, Sha(other)), (other, Sha(other)) })
                using (var site = Serving("{\"version\":\"9.0.0\",\"sha256\":\" " + sha + " \"}", zip))
                {
                    var updater = new Updater(site.NewConfig());
                    Assert.True(await updater.Check());
                    Assert.False(await updater.Install());
                    // The second request is the zip download, so both refusals happen after
                    // fetching it.
                    Assert.Equal("/static/TelroTra.zip", site.Asked[1].Url.AbsolutePath);
                }
            // The running build's exe is byte for byte the same, no .old files remain, and the
            // readme was not extracted.
            Assert.Equal(exe, File.ReadAllBytes(Path.Combine(folder, "TelroTra.exe")));
            Assert.Empty(Directory.GetFiles(folder, "*.old"));
            Assert.False(File.Exists(Path.Combine(folder, "readme.txt")));
        }
    }
}
