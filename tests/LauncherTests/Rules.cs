/*
 * Tests the launcher's rules and error paths: manifest parsing, settings load and save, ranged
 * file hashing, build and version comparison, address splitting, server queries, and the download,
 * play and join flows. Manifest and settings tests feed hand-built JSON straight to the parsers.
 * The flow tests build a disposable World, open a form on it and trigger its actions through Do.
 * Ui.Answer supplies the dialog button to press and gathers the dialog texts, so each test can
 * check what the player was asked and what the launcher logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace SolbeFen.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on.
    /// </summary>
    public class Rules
    {
        static readonly Uri From = new Uri("http://127.0.0.1:9/dt/manifest.json");

        /// <summary>
        /// Builds a complete, valid manifest and lets the caller edit it before serializing, so
        /// each test changes only the field it is about.
        /// </summary>
        static string Json(Action<Dictionary<string, object>> change)
        {
            var d = new Dictionary<string, object>
            {
                { "release", "0.9" }, { "pack_cut", 1000 }, { "exe_sha256", "ab12" },
                { "patch", new Dictionary<string, object> { { "url", "files/data.pack.patch" }, { "sha256", "cd34" }, { "size", 124 } } },
                { "dll", new Dictionary<string, object> { { "url", "https://cdn.example/version.dll" }, { "sha256", "ef56" }, { "size", 5 } } },
            };
            // The edit runs before serializing, so removed or added keys show up in the JSON text.
            change(d);
            return new JavaScriptSerializer().Serialize(d);
        }

        /// <summary>
        /// Each required key is removed in turn; every one must give the same message.
        /// </summary>
        [Theory]
        [InlineData("release")]
        [InlineData("patch")]
        [InlineData("dll")]
        [InlineData("pack_cut")]
        public void ManifestWithoutARequiredFieldIsRefused(string key)
        {
            // Assert.Throws matches the exact type, so a subclass of Exception would fail the
            // test.
            var e = Assert.Throws<Exception>(() => Manifest.Parse(Json(d => d.Remove(key)), From));
            Assert.Equal("the release file on the server is incomplete", e.Message);
        }

        [Fact]
        public void ManifestResolvesUrlsUpperCasesChecksumsAndReadsTheLauncherBlock()
        {
            // An empty edit gives the baseline manifest.
            var m = Manifest.Parse(Json(d => { }), From);
            // The relative patch URL resolves against From, while the absolute dll URL on the next
            // line is kept as it is.
            Assert.Equal("http://127.0.0.1:9/dt/files/data.pack.patch", m.Patch.Url);
            Assert.Equal("https://cdn.example/version.dll", m.Dll.Url);
            // Checksums come back upper-cased, and the size is compared as 124L because a boxed
            // int would not equal a boxed long. With no launcher block, StockPackSha256 is "" but
            // the launcher fields are null.
            Assert.Equal(new object[] { "AB12", "CD34", 124L, "", null, null }, new object[] { m.ExeSha256, m.Patch.Sha256, m.Patch.Size, m.StockPackSha256, m.LauncherVersion, m.LauncherFile });
            // Without old_dll_sha256 the list is empty, not null.
            Assert.Empty(m.OldDllSha256);
            m = Manifest.Parse(Json(d =>
            {
                // The launcher block's URL is relative too and resolves the same way as the patch
                // URL.
                d["launcher"] = new Dictionary<string, object> { { "version", "1.1" }, { "url", "launcher.exe" }, { "sha256", "aa" }, { "size", 3 } };
                d["old_dll_sha256"] = new[] { "bb", "cc" };
            }), From);
            Assert.Equal("1.1", m.LauncherVersion);
            Assert.Equal("http://127.0.0.1:9/dt/launcher.exe", m.LauncherFile.Url);
            Assert.Equal("AA", m.LauncherFile.Sha256);
            Assert.Equal(new[] { "BB", "CC" }, m.OldDllSha256);
        }

        [Fact]
        public void SettingsRoundTripAndTolerateWrongTypes()
        {
            // A GUID in the file name gives each run its own settings file; the finally block
            // removes it.
            string path = Path.Combine(Path.GetTempPath(), "bbdt-settings-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var s = new Settings { Path = path, GameDir = "/games/Dirt Town", CloseOnLaunch = false };
                s.HashCache["k"] = "AB";
                s.Servers.Add(new[] { "mine", "h:1" });
                s.Save();
                var t = Settings.Load(path);
                // The values saved on the previous lines come back unchanged after a reload.
                Assert.Equal(new object[] { "/games/Dirt Town", false, "AB", "h:1" }, new object[] { t.GameDir, t.CloseOnLaunch, t.HashCache["k"], t.Servers.Single()[1] });
                // close_on_launch is written as a string and one server entry has three elements.
                // Neither is accepted: CloseOnLaunch keeps true and only the two-element entry
                // remains.
                File.WriteAllText(path, "{\"game_dir\":\"/g\",\"close_on_launch\":\"false\",\"servers\":[[\"a\",\"b\",\"c\"],[\"n\",\"h\"]]}");
                t = Settings.Load(path);
                Assert.Equal(new object[] { "/g", true, "h" }, new object[] { t.GameDir, t.CloseOnLaunch, t.Servers.Single()[1] });
                // a hash that is no string ends the reading: what came before it stays
                File.WriteAllText(path, "{\"game_dir\":\"/g\",\"hashes\":{\"x\":5},\"servers\":[[\"n\",\"h\"]]}");
                t = Settings.Load(path);
                // Servers is empty because "servers" comes after the bad hash, while game_dir,
                // read earlier, is kept.
                Assert.Equal(new object[] { "/g", 0 }, new object[] { t.GameDir, t.Servers.Count });
                File.WriteAllText(path, "not json");
                // Text that is not JSON still loads, with GameDir left as "".
                Assert.Equal("", Settings.Load(path).GameDir);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Sha256FileHashesRangesAndRehashesAChangedFile()
        {
            using (var w = new World())
            {
                var f = w.Form();
                // Both bounds -1 hash the whole file.
                Func<long, long, object> sha = (from, to) => f.Do("Sha256File", w.Pack, true, from, to);
                Assert.Equal(World.Sha(w.Stock), sha(-1, -1));
                // The range is end-exclusive: 24 to 5024 covers 5000 bytes.
                Assert.Equal(World.Sha(w.Stock.Skip(24).Take(5000).ToArray()), sha(24, 5024));
                // An end past the file's length is cut to the end of the file.
                Assert.Equal(World.Sha(w.Stock.Skip(24).ToArray()), sha(24, 1 << 30));
                // A start at the file's length gives "TOO-SHORT" instead of a hash.
                Assert.Equal("TOO-SHORT", sha(w.Stock.Length, 1 << 30));
                File.WriteAllBytes(w.Pack, w.Modded);
                // The write time moves a minute ahead along with the new content, and the next
                // call must return the hash of the new bytes.
                File.SetLastWriteTimeUtc(w.Pack, DateTime.UtcNow.AddMinutes(1));
                Assert.Equal(World.Sha(w.Modded), sha(-1, -1));
                // A missing file gives null.
                Assert.Null(f.Do("Sha256File", w.Pack + ".none", true, -1L, -1L));
            }
        }

        [Fact]
        public void BuildsAndVersionsCompareByNumber()
        {
            // In CompareBuild, a first build below the second gives Older, a higher one gives
            // Newer, and an equal one gives Changed. A null or non-numeric build gives Unknown.
            var t = typeof(LauncherForm);
            Assert.Equal(new[] { "Older", "Newer", "Changed", "Unknown", "Unknown" },
                new[] { t.Do("CompareBuild", "9000", "9100"), t.Do("CompareBuild", "9200", "9100"), t.Do("CompareBuild", "9100", "9100"),
                        t.Do("CompareBuild", null, "9100"), t.Do("CompareBuild", "b9100", "9100") }.Select(v => v.ToString()));
            // Newer compares part by part as numbers, so 1.0.10 beats 1.0.9. "1.1" is not newer
            // than "1.1.0", and "2.x" is never newer.
            Assert.Equal(new[] { true, false, false, false },
                new[] { t.Do("Newer", "1.0.10", "1.0.9"), t.Do("Newer", "1.1", "1.1.0"), t.Do("Newer", "1.0.9", "1.0.10"), t.Do("Newer", "2.x", "1.0") }.Cast<bool>());
        }

        [Fact]
        public void ServerAddressesSplitIntoHostAndPort()
        {
            // A missing or non-numeric port falls back to 27777. A bracketed IPv6 host keeps its
            // brackets.
            var e = new[] { "dig.example:28000", "dig.example", "dig.example:x", "[::1]:27800" }.Select(a => new ServerEntry { Address = a }).ToList();
            Assert.Equal(new[] { "dig.example", "dig.example", "dig.example", "[::1]" }, e.Select(s => s.Host));
            Assert.Equal(new[] { 28000, 27777, 27777, 27800 }, e.Select(s => s.Port));
        }

        [Fact]
        public void QueryTellsLockedForeignOfflineAndSilentServersApart()
        {
            using (var w = new World())
            {
                var f = w.Form();
                Func<string, ServerEntry> query = a => { var s = new ServerEntry { Name = "own", Address = a }; f.Do("Query", s); return s; };
                // The reply is a list of key=value pairs split on ';'. A value that itself holds
                // '=' (motd=a=b) does not break the query.
                var up = query(w.GameServer("name=Night Diggers;players=3;max=8;version=1;password=1;release=0.8;motd=a=b"));
                Assert.Equal(new object[] { true, "Night Diggers", 3, 8, 1, true, "0.8", null },
                    new object[] { up.Up, up.Name, up.Players, up.Max, up.Proto, up.Password, up.Release, up.Error });
                // The same reply sent with a different second argument is classed as not a BnB
                // server.
                Assert.Equal("not a BnB server", query(w.GameServer("name=x", 0x09)).Error);
                // Nothing listens on a free port, so the query reports offline.
                Assert.Equal("offline", query("127.0.0.1:" + World.FreePort()).Error);
                // With the third argument true, the server counts as silent.
                Assert.Equal("no answer", query(w.GameServer("name=x", 0x08, true)).Error);
                // A reply that repeats a key is treated as no answer.
                Assert.Equal("no answer", query(w.GameServer("name=x;name=y")).Error);
            }
        }

        [Fact]
        public void ADamagedDownloadIsRefusedAndNotKept()
        {
            using (var w = new World())
            {
                // Replacing the served version.dll bytes makes the download fail its check.
                w.Served["version.dll"] = Encoding.ASCII.GetBytes("MZ BnB mod loader 0.X");
                var f = w.Form("--game", w.Game);
                f.Do("UpdateButton");
                Assert.EndsWith(" Error: version.dll came down damaged. Try again; if it keeps happening the server copy is broken.\r\n", w.Log);   // after the refresh
                // Only the patch stays in the cache, named with its release as a prefix; the
                // damaged dll is not kept.
                Assert.Equal(new[] { "0.9_data.pack.patch" }, Directory.GetFiles(Path.Combine(w.AppData, "cache")).Select(Path.GetFileName));
                // The damaged dll is not installed in the game folder either.
                Assert.False(File.Exists(w.Dll));
            }
        }

        [Fact]
        public void PlayUnmodifiedSetsAForeignDllAsideAndDeletesAnOldModDll()
        {
            using (var w = new World())
            {
                File.WriteAllText(w.Dll, "MZ someone else's dll");
                var f = w.Form("--game", w.Game);
                ((System.Windows.Forms.CheckBox)f.Get("chkClose")).Checked = false;
                // An unmodified play moves the foreign dll to .bak instead of deleting it.
                f.Do("Play", false, null);
                Assert.Equal("MZ someone else's dll", File.ReadAllText(w.Dll + ".bak"));
                Assert.False(File.Exists(w.Dll));
                // Called here to clear the game state left by the first play.
                World.GameStopped();
                // An old mod loader dll is deleted outright, and the .bak from the foreign dll
                // stays as it was.
                File.WriteAllText(w.Dll, "MZ BnB mod loader 0.8");
                f.Do("Play", false, null);
                Assert.False(File.Exists(w.Dll));
                Assert.Equal("MZ someone else's dll", File.ReadAllText(w.Dll + ".bak"));
                Assert.False(World.GameStopped());
            }
        }

        [Fact]
        public void PlayUnmodifiedWithoutTheSavedStockIndexAsksSteam()
        {
            using (var w = new World())
            {
                // The pack is modded and no stock index has been saved, so the launcher cannot
                // restore it by itself.
                File.WriteAllBytes(w.Pack, w.Modded);
                var f = w.Form("--game", w.Game);
                var seen = Ui.Answer("OK");
                f.Do("Play", false, null);
                // Waits until the dialog has appeared, since it is shown asynchronously.
                Ui.Pump(() => seen.Count > 0, 10);
                Assert.StartsWith("To play unmodified, Steam needs to restore the game's own data.pack", seen.Single());
                // The pack is left untouched; restoring it is left to Steam.
                Assert.Equal(World.Sha(w.Modded), w.PackSha);
                Assert.True(World.GameStopped());
            }
        }

        [Theory]
        [InlineData("version=2;password=0;release=0.9", "OK", "runs a different version of the BnB connection")]
        [InlineData("version=1;password=0;release=0.8", "No", "runs BnB mod 0.8, the newest is 0.9")]
        [InlineData("version=1;password=1;release=0.9", "Cancel", "Password for Night Diggers")]
        public void JoinStopsWhenTheServerDoesNotFitOrThePlayerSaysNo(string lines, string button, string asked)
        {
            using (var w = new World())
            {
                // Each case differs in protocol version, release or password; each answer refuses
                // or cancels.
                string addr = w.GameServer("name=Night Diggers;" + lines);
                Jobs.SaveServers(w, new[] { "n", addr });
                var f = w.Form("--game", w.Game);
                var seen = Ui.Answer(button);
                f.Do("JoinSelected");
                Assert.Contains(asked, seen.Single());
                // A refused join must not leave the join note in the game folder.
                Assert.False(File.Exists(Path.Combine(w.Game, "dtm_join.txt")));
                Assert.True(World.GameStopped());
            }
        }

        [Fact]
        public void JoinOffersAnAdministratorRestartWhenTheNoteCannotBeWritten()
        {
            using (var w = new World())
            {
                string addr = w.GameServer("name=Quarry;version=1;password=0;release=0.9");
                Jobs.SaveServers(w, new[] { "n", addr }, new[] { "gone", "127.0.0.1:" + World.FreePort() });
                // A folder at the note's path makes writing the note fail.
                Directory.CreateDirectory(Path.Combine(w.Game, "dtm_join.txt"));
                var f = w.Form("--game", w.Game);
                var seen = Ui.Answer("No");
                f.Do("JoinSelected");
                Assert.EndsWith("Restart the launcher as administrator to do it?", seen.Single());
                // With doOnStart set, a second failure is logged with the Controlled folder access
                // hint instead of asking to restart again.
                f.Set("doOnStart", "modded");   // as the restarted launcher
                f.Do("JoinSelected");
                Assert.EndsWith(" Even as administrator the game folder cannot be written. If Windows Security has Controlled folder access on, allow this launcher there.\r\n", w.Log);
                ((System.Windows.Forms.ListView)f.Get("lvServers")).Items[1].Selected = true;
                // Selects the second saved server, which is offline, so the join stops at the
                // availability check.
                f.Do("JoinSelected");
                Assert.Contains("gone is not answering (offline).", w.Log);
            }
        }
    }
}
