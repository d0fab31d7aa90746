/*
 * Tests the launcher through the same LauncherForm that Main builds, against the scratch install,
 * loopback update server and loopback game servers that World sets up. Each test makes a fresh
 * World in a using block, so its Dispose kills any dirttown process and deletes the scratch
 * folders before the next test starts. A test may first bend the install with Make, then gets a
 * form from w.Form, which returns only once the startup checks and server probes have settled. It
 * then calls private methods through Do, which pumps messages until a returned task ends, and
 * checks labels, the log, settings and pack hashes. L10–L12 instead run a copied launcher as a
 * separate mono process.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SolbeFen.Tests
{
    /// <summary>
    /// One test a job of the mod launcher, through the form as Main makes it.
    /// </summary>
    public class Jobs
    {
        /// <summary>
        /// The release label built from World's manifest: release 0.9, its date and game_build 100,
        /// with two spaces before the parenthesis.
        /// </summary>
        const string Release = "0.9  (2026-12-01, game build 100)";

        /// <summary>
        /// Returns the texts of every column of row i. Column 2 holds the player count and column 4
        /// the probe status; L14 compares all columns but index 3 for servers that answer.
        /// </summary>
        static string[] Row(LauncherForm f, int i) { return ((ListView)f.Get("lvServers")).Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray(); }

        /// <summary>
        /// Each entry in own is a name and address pair. It is written to settings.json before the
        /// form exists, so the form loads it at start; AppData has to be created because nothing
        /// has written there yet.
        /// </summary>
        internal static void SaveServers(World w, params string[][] own)
        {
            Directory.CreateDirectory(w.AppData);
            new Settings { Path = Path.Combine(w.AppData, "settings.json"), Servers = own.ToList() }.Save();
        }

        [Fact]
        public void L01_StartShowsTheReleaseTheGameAndTheServers()
        {
            using (var w = new World())
            {
                // The ';' separators become newlines, so the server replies with one key=value
                // line per field.
                string addr = w.GameServer("name=Quarry;players=5;max=16;version=1;password=0;release=0.9");
                w.Served["servers.json"] = Encoding.UTF8.GetBytes("[{\"name\":\"BnB official\",\"address\":\"" + addr + "\"}]");
                // "--game" hands the folder over directly, so no Steam lookup is involved.
                var f = w.Form("--game", w.Game);
                Assert.Equal(Release, f.Label("lblRelease"));
                Assert.Equal(w.Game, f.Label("lblGame"));
                // Players=5 from the probed server reaches column 2.
                Assert.Equal("5", Row(f, 0)[2]);
                // The log names the manifest URL that World wrote into launcher.ini.
                Assert.Contains("started, server " + w.Url, w.Log);
            }
        }

        [Fact]
        public void L02_CheckForUpdatesShowsTheReleaseOrThatTheServerIsOffline()
        {
            using (var w = new World())
            {
                // Every HTTP answer becomes 404. Form still returns because World counts
                // servers.json requests before it answers them.
                w.Offline = true;
                var f = w.Form("--game", w.Game);
                Assert.Equal("server not reachable", f.Label("lblRelease"));
                Assert.StartsWith("Could not reach the update server", f.Label("notes"));
                Assert.Contains("Offline: update server not reachable.", w.Log);
                w.Offline = false;
                f.Do("Refresh", true);
                Assert.Equal(Release, f.Label("lblRelease"));
                // The manifest holds a backslash followed by n, and the label shows a real line
                // break.
                Assert.Equal("new machines\nfaster joins", f.Label("notes"));
                // a failed check keeps the last release, dimmed
                w.Offline = true;
                f.Do("Refresh", true);
                Assert.Equal(Release, f.Label("lblRelease"));
                // Dimming is checked only as a colour that differs from the game label's.
                Assert.NotEqual(((Label)f.Get("lblGame")).ForeColor, ((Label)f.Get("lblRelease")).ForeColor);
            }
        }

        [Fact]
        public void L03_FindsTheGameThroughSteamsRegistryAndLibraryFolders()
        {
            using (var w = new World())
            {
                // A fake Steam folder whose libraryfolders.vdf lists w.Lib, so the game can only
                // be found by following the registry to this file.
                string steam = Path.Combine(w.Dir, "steam");
                Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
                File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + w.Lib + "\"\n\t}\n}\n");
                // Build 101 differs from World's default of 100, which shows that the app manifest
                // in the found library was read.
                w.Acf("101");
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);
                try
                {
                    // No arguments, so the launcher has to search for the game itself.
                    var f = w.Form();
                    // Backslashes are turned into slashes so the path compares whichever separator
                    // was used to join it.
                    Assert.Equal(w.Game, w.Settings.GameDir.Replace('\\', '/'));
                    Assert.Equal("build 101  (the mod fits it)", f.Label("lblBuild"));
                }
                finally { Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true).DeleteValue("SteamPath"); }
            }
        }

        [Fact]
        public void L04_ChangeFolderRefusesAFolderWithoutTheGame()
        {
            using (var w = new World())
            {
                var f = w.Form("--game", w.Game);
                // From here on a timer presses OK on every dialog, including the folder picker,
                // and collects the texts each dialog showed.
                var seen = Ui.Answer("OK");
                Assert.False((bool)f.Do("PickFolder"));
                Assert.Contains("There is no dirttown.exe in that folder.", seen);
                // The refused folder leaves the saved game folder unchanged.
                Assert.Equal(w.Game, ((Settings)f.Get("settings")).GameDir);
            }
        }

        /// <summary>
        /// Each row gives a state for Make, the expected build, mode and update button texts, and
        /// whether PLAY BnB MODDED is enabled; only "newer" disables it.
        /// </summary>
        [Theory]
        [InlineData("stock", "build 100  (the mod fits it)", "unmodified game", "Download update (0.9)", true)]
        [InlineData("older", "build 90  (out of date: update it in Steam)", "unmodified game", "Update Dirt Town in Steam", true)]
        [InlineData("newer", "build 110  (the mod is for 100)", "unmodified game", "Download update", false)]
        [InlineData("changed", "build 100  (game files changed: repair them)", "unmodified game", "Repair game files (Steam)", true)]
        [InlineData("modded", "build 100  (the mod fits it)", "BnB mod 0.9 (up to date)", "Up to date (0.9)", true)]
        [InlineData("modded-nodll", "build 100  (the mod fits it)", "BnB data, mod DLL missing or old", "Download update (0.9)", true)]
        [InlineData("oldmod", "build 100  (the mod fits it)", "an older version of the mod (update available)", "Download update (0.9)", true)]
        [InlineData("damaged", "build 100  (the mod fits it)", "data.pack does not match: Steam will repair it", "Download update (0.9)", true)]
        [InlineData("missing", "build 100  (the mod fits it)", "data.pack is missing", "Download update (0.9)", true)]
        [InlineData("foreign-dll", "build 100  (the mod fits it)", "unmodified data, but a version.dll is there", "Download update (0.9)", true)]
        public void L05_ClassifiesTheInstall(string state, string build, string mode, string update, bool modded)
        {
            using (var w = new World())
            {
                Make(w, state);
                var f = w.Form("--game", w.Game);
                Assert.Equal(build, f.Label("lblBuild"));
                Assert.Equal(mode, f.Label("lblMode"));
                Assert.Equal(update, f.Label("btnUpdate"));
                Assert.Equal(modded, ((Button)f.Get("btnModded")).Enabled);
            }
        }

        /// <summary>
        /// Puts the sample game into one of the states the launcher tells apart.
        /// </summary>
        internal static void Make(World w, string state)
        {
            // The sample game starts as stock build 100 with no DLL; each branch below changes
            // only what its state needs.
            string exe = Path.Combine(w.Game, "dirttown.exe");
            // These three append to the exe, so its hash no longer equals exe_sha256. The acf
            // build then tells them apart: 90 is older, 110 is newer, and 100 with a changed exe
            // counts as changed.
            if (state == "older" || state == "newer" || state == "changed")
            {
                File.AppendAllText(exe, "patched by hand");
                w.Acf(state == "older" ? "90" : state == "newer" ? "110" : "100");
            }
            // Covers both "modded" and "modded-nodll"; only "modded" also gets the DLL.
            if (state.StartsWith("modded")) File.WriteAllBytes(w.Pack, w.Modded);
            if (state == "modded") File.WriteAllBytes(w.Dll, w.DllBytes);
            // Same 24-byte header length and same body, but a different header and index, so the
            // pack's hash matches neither the stock nor the modded one.
            if (state == "oldmod") File.WriteAllBytes(w.Pack, w.PackOf("DTPACK-bnb-mod-header-08", "older index"));
            // Inverts byte 100, which lies in the 5000-byte body after the 24-byte header, so the
            // size still equals stock_pack_size but the hash does not.
            if (state == "damaged") File.WriteAllBytes(w.Pack, w.Stock.Select((b, i) => i == 100 ? (byte)~b : b).ToArray());
            if (state == "missing") File.Delete(w.Pack);
            // A DLL matching neither DllBytes nor the hash listed in old_dll_sha256.
            if (state == "foreign-dll") File.WriteAllText(w.Dll, "MZ someone else's dll");
        }

        [Fact]
        public void L06_DownloadUpdateCachesItForAStockGameAndInstallsItOverAnOlderMod()
        {
            using (var w = new World())
            {
                var f = w.Form("--game", w.Game);
                // For a stock game the update is only cached; the pack stays stock, as the next
                // lines check.
                f.Do("UpdateButton");
                Assert.EndsWith("Update 0.9 downloaded. It goes in when you press PLAY BnB MODDED.\r\n", w.Log);
                Assert.Equal("0.9 downloaded", f.Label("btnUpdate"));
                Assert.Equal(w.DllBytes, File.ReadAllBytes(Path.Combine(w.AppData, "cache", "0.9_version.dll")));
                Assert.Equal(World.Sha(w.Stock), w.PackSha);
                Make(w, "oldmod");
                // Reclassifies the install after Make changed it under the running form.
                f.Do("Refresh", false);
                f.Do("UpdateButton");
                // Log lines end in CRLF, as both EndsWith checks require.
                Assert.EndsWith("Update 0.9 downloaded and installed. Press PLAY BnB MODDED when you are ready.\r\n", w.Log);
                Assert.Equal(World.Sha(w.Modded), w.PackSha);
                Assert.Equal("Up to date (0.9)", f.Label("btnUpdate"));
            }
        }

        [Fact]
        public void L07_PlayModdedPatchesThePackInstallsTheDllAndStartsTheGame()
        {
            using (var w = new World())
            {
                var f = w.Form("--game", w.Game);
                // Removing the entry makes the DLL download return 404.
                w.Served.Remove("version.dll");   // a failed download: its error is shown after the refresh, so it stays on the status line
                f.Do("Play", true, null);
                Assert.EndsWith(" Error: Response status code does not indicate success: 404 (Not Found).\r\n", w.Log);
                w.Served["version.dll"] = w.DllBytes;
                f.Do("Play", true, null);
                // The patch served holds only Modded's 24-byte header and its index tail (24 +
                // 5000 bytes cut out), so matching Modded here means the 5000-byte body was taken
                // from the stock pack.
                Assert.Equal(World.Sha(w.Modded), w.PackSha);
                Assert.Equal(w.DllBytes, File.ReadAllBytes(w.Dll));
                // False means a dirttown process was running; GameStopped also kills it.
                Assert.False(World.GameStopped());
                Assert.True(f.IsDisposed);   // closes when the game starts, as set by default
            }
        }

        [Fact]
        public void L08_PlayUnmodifiedPutsTheStockPackBackAndStartsTheGame()
        {
            using (var w = new World())
            {
                var f = w.Form("--game", w.Game);
                ((CheckBox)f.Get("chkClose")).Checked = false;
                // Playing modded first leaves a modded pack and a DLL behind for the stock launch
                // to undo.
                f.Do("Play", true, null);
                World.GameStopped();
                f.Do("Play", false, null);
                Assert.Equal(World.Sha(w.Stock), w.PackSha);
                Assert.False(File.Exists(w.Dll));
                Assert.False(World.GameStopped());
                Assert.Equal("unmodified game", f.Label("lblMode"));
                Assert.False(f.IsDisposed);
            }
        }

        [Theory]
        [InlineData("older", "UpdateButton", "Your Dirt Town is out of date (build 90). The BnB mod need build 100")]
        [InlineData("changed", "UpdateButton", "Dirt Town's game files do not match Steam's build 100.")]
        [InlineData("older", "Play", "Your Dirt Town is out of date (build 90).")]
        [InlineData("damaged", "Play", "data.pack is damaged or from other mods.")]
        public void L09_SendsThePlayerToSteam(string state, string button, string message)
        {
            using (var w = new World())
            {
                Make(w, state);
                var f = w.Form("--game", w.Game);
                // Records the pack before the button, so the check can show that sending the
                // player to Steam leaves it untouched.
                string pack = File.Exists(w.Pack) ? w.PackSha : null;
                var seen = Ui.Answer("OK");
                if (button == "Play") f.Do("Play", true, null); else f.Do(button);
                // The dialog may open after Do has returned, so this waits up to 10 seconds for
                // it.
                Ui.Pump(() => seen.Count > 0, 10);
                Assert.Contains(message, seen.Single());
                Assert.Equal(pack, w.PackSha);
                // True means no game process was started.
                Assert.True(World.GameStopped());
            }
        }

        [Fact]
        public void L10_SelfUpdateSwapsTheExeAndStartsTheNewOne()
        {
            using (var w = new World())
            {
                string exe = w.CopyLauncher();
                string marker = Path.Combine(w.Dir, "app", "started");
                // The replacement writes "started" through a relative path, so the marker appears
                // in app only if the new exe is started with that folder as its working directory.
                var made = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                    new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(w.Dir, "next.exe") },
                    "class P { static void Main() { System.IO.File.WriteAllText(\"started\", \"1.1.0\"); } }");
                Assert.Empty(made.Errors);
                var next = File.ReadAllBytes(Path.Combine(w.Dir, "next.exe"));
                var block = w.Serve("launcher.exe", next);
                // 1.1.0 is above the running launcher's 1.0.9 (see L12), so a self-update is
                // offered.
                block["version"] = "1.1.0";
                w.Manifest["launcher"] = block;
                // a copy that fails (here the disk is full) leaves the running launcher at its path
                string cached = Path.Combine(w.AppData, "cache", "0.9_launcher.exe"), mine = World.Sha(File.ReadAllBytes(exe));
                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                // Placing the exe in the cache makes the launcher use it without downloading.
                File.WriteAllBytes(cached, next);
                // ulimit -f caps written files at a few kilobytes; trap '' XFSZ makes an oversized
                // write fail instead of killing the process. The arguments after "bash" become $0
                // and "$@" for exec mono.
                var bash = "-c \"trap '' XFSZ; ulimit -f 2; exec mono \\\"$@\\\"\" bash \"" + exe + "\" --do stock --game \"" + w.Game + "\"";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("bash", bash) { UseShellExecute = false }).WaitForExit(90000);
                // The failed copy leaves the old exe byte for byte and no .old file.
                Assert.Equal(mine, World.Sha(File.ReadAllBytes(exe)));
                Assert.False(File.Exists(exe + ".old"));
                // Without the cache the next run downloads the exe under normal limits.
                File.Delete(cached);
                World.Run(exe, "");
                Assert.Equal(next, File.ReadAllBytes(exe));
                // The replaced exe is kept beside the new one as .old.
                Assert.True(File.Exists(exe + ".old"));
                Ui.Pump(() => File.Exists(marker), 20);
            }
        }

        [Fact]
        public void L11_DoModdedAndDoStockSwitchAndStartTheGame()
        {
            using (var w = new World())
            {
                string exe = w.CopyLauncher();
                string printed = World.Run(exe, "--do modded --game \"" + w.Game + "\"");
                Assert.Equal(World.Sha(w.Modded), w.PackSha);
                Assert.Equal(w.DllBytes, File.ReadAllBytes(w.Dll));
                Assert.Contains("dirttown stand-in running in " + w.Game, printed);
                printed = World.Run(exe, "--do stock --game \"" + w.Game + "\"");
                Assert.Equal(World.Sha(w.Stock), w.PackSha);
                Assert.False(File.Exists(w.Dll));
                Assert.Contains("dirttown stand-in running in " + w.Game, printed);
            }
        }

        [Fact]
        public void L12_OpenLogShowsTheLogInNotepad()
        {
            using (var w = new World())
            {
                string bin = Path.Combine(w.Dir, "bin"), seen = Path.Combine(w.Dir, "seen.txt");
                Directory.CreateDirectory(bin);
                // A shell script named notepad.exe that copies its first argument to seen.txt,
                // standing in for Notepad.
                File.WriteAllText(Path.Combine(bin, "notepad.exe"), "#!/bin/sh\ncp \"$1\" '" + seen + "'\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "notepad.exe")).WaitForExit();
                string path = System.Environment.GetEnvironmentVariable("PATH");
                // Prepended with ':', the Unix PATH separator, so this script is found before any
                // other notepad.
                System.Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                try
                {
                    ((Button)w.Form().Get("btnLogs")).PerformClick();
                    Ui.Pump(() => File.Exists(seen), 20);
                    Assert.Contains("launcher 1.0.9 started", File.ReadAllText(seen));
                }
                finally { System.Environment.SetEnvironmentVariable("PATH", path); }
            }
        }

        [Fact]
        public void L13_CloseOnLaunchIsSavedInTheSettings()
        {
            using (var w = new World())
            {
                var box = (CheckBox)w.Form().Get("chkClose");
                // Closing on launch is on by default.
                Assert.True(box.Checked);
                box.Checked = false;
                // Read fresh from settings.json, so the change was saved as soon as the box
                // changed.
                Assert.False(w.Settings.CloseOnLaunch);
                Assert.False(((CheckBox)w.Form().Get("chkClose")).Checked);
            }
        }

        [Fact]
        public void L14_ServerListMergesThePublicListWithOwnEntriesAndProbesEach()
        {
            using (var w = new World())
            {
                string open = w.GameServer("name=Quarry;players=5;max=16;version=1;password=0;release=0.9");
                string locked = w.GameServer("name=Night Diggers;players=2;max=8;version=1;password=1;release=0.8");
                // The port was free a moment ago and nothing listens on it, so this server's probe
                // fails.
                string down = "127.0.0.1:" + World.FreePort();
                // The entry with no address is dropped from the list.
                w.Served["servers.json"] = Encoding.UTF8.GetBytes("[{\"name\":\"BnB official\",\"address\":\"" + open + "\"},{\"name\":\"no address\"}]");
                // "twice" repeats the public server's address and is dropped; "mine" takes the
                // name its server reports.
                SaveServers(w, new[] { "mine", locked }, new[] { "twice", open }, new[] { "gone", down });
                var f = w.Form();
                // Three rows: the public server, the locked one and the one that is down.
                Assert.Equal(3, ((ListView)f.Get("lvServers")).Items.Count);
                // For the public entry column 1 shows its name, while own entries show their
                // address there.
                Assert.Equal(new[] { "BnB official", "BnB official", "5", "online" }, Row(f, 0).Where((s, i) => i != 3));
                Assert.Equal(new[] { "Night Diggers", locked, "2", "locked" }, Row(f, 1).Where((s, i) => i != 3));
                // The unreachable row is compared in full, with players and column 3 left empty.
                Assert.Equal(new[] { "gone", down, "", "", "offline" }, Row(f, 2));
            }
        }

        [Fact]
        public void L15_AddAndRemoveOwnServersAreSaved()
        {
            using (var w = new World())
            {
                string addr = w.GameServer("name=Night Diggers;version=1");
                w.Served["servers.json"] = Encoding.UTF8.GetBytes("[{\"name\":\"BnB official\",\"address\":\"127.0.0.1:1\"}]");
                var f = w.Form();
                Ui.Answer("OK", " " + addr + " ");
                Assert.True((bool)f.Do("AddServerDialog"));
                Assert.Equal(addr, w.Settings.Servers.Single()[1]);
                // Adding the same address again returns false and selects the existing entry.
                Assert.False((bool)f.Do("AddServerDialog"));   // already listed
                Assert.Equal(addr, ((ServerEntry)f.Get("Selected")).Address);
                f.Do("RemoveSelected");
                Assert.Empty(w.Settings.Servers);
                // Removing the own entry leaves the public row, which is now the selection.
                Assert.Single(((ListView)f.Get("lvServers")).Items);
                // RemoveSelected on a public entry changes nothing.
                f.Do("RemoveSelected");   // the public list stays
                Assert.Single(((ListView)f.Get("lvServers")).Items);
            }
        }

        [Fact]
        public void L16_JoinAsksThePasswordLeavesTheJoinNoteAndStartsTheGame()
        {
            using (var w = new World())
            {
                string addr = w.GameServer("name=Night Diggers;players=2;version=1;password=1;release=0.9");
                SaveServers(w, new[] { "n", addr });
                var f = w.Form("--game", w.Game);
                // The password dialog gets "hunter2" typed into its box before OK is pressed.
                Ui.Answer("OK", "hunter2");
                f.Do("JoinSelected");
                // The join note is written into the game folder with CRLF lines, and time= comes
                // last.
                Assert.StartsWith("[join]\r\naddress=" + addr + "\r\npassword=hunter2\r\ntime=", File.ReadAllText(Path.Combine(w.Game, "dtm_join.txt")));
                // The same app id as in the acf.
                Assert.Equal("5275590", File.ReadAllText(Path.Combine(w.Game, "steam_appid.txt")));
                // Joining plays modded, so the pack has been patched.
                Assert.Equal(World.Sha(w.Modded), w.PackSha);
                Assert.False(World.GameStopped());
            }
        }
    }
}
