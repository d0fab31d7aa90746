/*
 * Runs the whole launcher as one Windows Forms window. It finds the game folder, fetches a JSON
 * manifest and hashes dirttown.exe, version.dll and data.pack to classify the install. It then
 * offers the play, update or Steam-repair actions that fit that state. Inspect fills the shared
 * state fields that ShowState, the button logic, SwitchModded and SwitchStock all read. Every
 * action is guarded by the busy flag, does its file work on pool threads and ends with another
 * Refresh. The server list merges a downloaded public list with the player's own entries and
 * probes each one over TCP before a join.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolbeFen {

/// <summary>
/// All state lives in instance fields shared between the UI thread and Task.Run workers; anything
/// that touches controls goes through Ui, and the busy flag keeps two actions from reading and
/// writing these fields at once.
/// </summary>
class LauncherForm : Form {
    // What the dirttown.exe in the game folder is, and how it relates to the build the mod is made for.
    //   Fits       = the exact Steam build the mod was made for
    //   Older      = older than that build: the player has to update it in Steam
    //   Newer      = newer than that build: modded play waits for a new release
    //   Changed    = right build number but different bytes (something patched it by hand): Steam has to repair it
    //   Unknown    = not installed, or the build number is not known
    enum GameVer { Unknown, Fits, Older, Newer, Changed }

    // The state of data.pack as found on disk.
    //   Missing      -> no data.pack at all
    //   Stock        -> the game's own data.pack
    //   Modded       -> our data.pack (the manifest's release)
    //   OtherAddons  -> an older release of our own stock+bbmod patch (a version we have published before)
    //   Damaged      -> something else: an unknown pack or a broken one
    enum PackState { Missing, Stock, Modded, OtherAddons, Damaged, Unknown }

    const string APP_ID = "5275590";   // Dirt Town on Steam
    const string DEFAULT_MANIFEST = "https://fenlalin.example/dirttown/manifest.json";
    /// <summary>
    /// Sent as the first byte of every server query and compared with the "version" a server
    /// reports before a join is allowed.
    /// </summary>
    const int NET_PROTO = 1;
    /// <summary>
    /// Compared part by part with manifest.LauncherVersion in SelfUpdate and sent in the User-Agent
    /// header of every request.
    /// </summary>
    static readonly string Version = "1.0.9";

    // colours
    static readonly Color Bg      = Color.FromArgb(24, 26, 29);
    static readonly Color Panel2  = Color.FromArgb(36, 39, 43);
    static readonly Color Fg      = Color.FromArgb(232, 232, 228);
    static readonly Color Dim     = Color.FromArgb(150, 154, 160);
    static readonly Color Yellow  = Color.FromArgb(255, 200,  40);
    static readonly Color Green   = Color.FromArgb(110, 200, 120);
    static readonly Color Red     = Color.FromArgb(235, 100,  90);

    /// <summary>
    /// dataDir sits under LocalApplicationData and holds the log, the settings, the saved stock
    /// tails and the download cache; manifestUrl may be replaced by a launcher.ini line.
    /// </summary>
    readonly string dataDir, cacheDir, logPath, manifestUrl;
    readonly Settings settings;
    /// <summary>
    /// A failed fetch leaves the previous manifest in place and only sets manifestError, so the
    /// last good manifest keeps driving the buttons and ShowState just dims the release label.
    /// </summary>
    Manifest manifest; string manifestError;
    /// <summary>
    /// These are all recomputed by Inspect: exeOk and dllOk mean a hash match with the manifest,
    /// and dllPresent means a version.dll exists whatever its contents.
    /// </summary>
    PackState packState = PackState.Unknown;
    bool exeOk, dllOk, dllPresent;
    GameVer gameVer = GameVer.Unknown;
    /// <summary>
    /// The raw buildid text from Steam's acf file, kept for the messages that tell the player which
    /// build they have.
    /// </summary>
    string steamBuild;

    // UI
    Label lblRelease, lblGame, lblBuild, lblMode, lblStatus;
    RichTextBox notes;
    ProgressBar bar;
    Button btnModded, btnStock, btnUpdate, btnCheck, btnFolder, btnLogs;
    CheckBox chkClose;
    ListView lvServers;
    Button btnJoin, btnAddSrv, btnDelSrv, btnRefreshSrv;
    readonly List<ServerEntry> servers = new List<ServerEntry>();

    /// <summary>
    /// Set from "--do modded|stock" by the administrator restart in Play; any value other than
    /// "modded" starts the unmodified game.
    /// </summary>
    string doOnStart;
    /// <summary>
    /// Every entry point returns at once while this is set, so a second click cannot start another
    /// hash or file swap in the middle of one.
    /// </summary>
    volatile bool busy;

    static HttpClient http;
    /// <summary>
    /// Built on first use so that TLS 1.2 is OR-ed into ServicePointManager before the first
    /// request goes out. The one client is shared by every download, and the 30-minute timeout also
    /// covers large files streamed through it.
    /// </summary>
    static HttpClient Http {
        get {
            if (http == null) {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("BBDirtTownLauncher/" + Version);
            }
            return http;
        }
    }

    /// <summary>
    /// Creates the cache folder up front, so Fetch can write into it without checking first.
    /// </summary>
    public LauncherForm(string[] args) {
        dataDir  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BBDirtTown");
        cacheDir = Path.Combine(dataDir, "cache");
        Directory.CreateDirectory(cacheDir);
        logPath  = Path.Combine(dataDir, "launcher.log");
        settings = Settings.Load(Path.Combine(dataDir, "settings.json"));

        manifestUrl = DEFAULT_MANIFEST;
        try {
            // A launcher.ini next to the exe names another server (handy for testing):
            //   url=https://.../manifest.json
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini");
            // Only lines starting with "url=" count, and the last such line wins; any read error
            // leaves the default URL in place.
            if (File.Exists(ini))
                foreach (string l in File.ReadAllLines(ini))
                    if (l.Trim().StartsWith("url=")) manifestUrl = l.Trim().Substring(4).Trim();
        } catch {}

        // Each flag consumes the next argument as its value, so "--game" followed by a path
        // overrides the stored game folder for this run.
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--do"   && i + 1 < args.Length) doOnStart = args[++i];
            if (args[i] == "--game" && i + 1 < args.Length) settings.GameDir = args[++i];
        }

        BuildUi();
        Log("launcher " + Version + " started, server " + manifestUrl);

        // Leave-behind from a launcher update.
        try { string old = Application.ExecutablePath + ".old"; if (File.Exists(old)) File.Delete(old); } catch {}

        // Work starts on Shown rather than in the constructor, so status text and progress appear
        // in a visible window. With --do set, the state is checked first and then the requested
        // switch is done at once, skipping the server refresh.
        Shown += async (s, e) => {
            await Refresh(true);
            if (doOnStart != null) await Play(doOnStart == "modded");
            else await RefreshServers(true);
        };
    }

    // ---------------------------------------------------------------- UI
    void BuildUi() {
        // Derive positions by hand; keep the form at 100% so nothing gets scaled twice.
        AutoScaleMode = AutoScaleMode.None;
        // Layout uses fixed pixel positions for a 96-DPI screen; the DPI scale at the end of this
        // method moves and resizes everything in one pass.
        Text = "BnB Dirt Town";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        ClientSize = new Size(760, 690);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg;
        ForeColor = Fg;
        Font = new Font("Segoe UI", 9.5f);

        var head = new Panel { Bounds = new Rectangle(0, 0, 760, 78), BackColor = Color.FromArgb(18, 19, 21) };
        var yellowbar = new Panel { Bounds = new Rectangle(0, 74, 760, 4), BackColor = Yellow };
        var logo = new Label { UseMnemonic = false, Text = "BnB DIRT TOWN", Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Yellow, AutoSize = true, Location = new Point(20, 10) };
        var sub  = new Label { Text = "mod launcher  v" + Version, ForeColor = Dim, AutoSize = true, Location = new Point(24, 50) };
        head.Controls.Add(logo); head.Controls.Add(sub);
        Controls.Add(yellowbar); Controls.Add(head);

        int y = 96;
        // Adds a dim caption at x=20 and returns a 330-pixel value label at x=140 on the same row,
        // which ShowState later fills; AutoEllipsis cuts long game paths instead of letting them
        // spill over.
        Func<string,int,Label> row = (caption, yy) => {
            Controls.Add(new Label { Text = caption, ForeColor = Dim, AutoSize = true, Location = new Point(20, yy) });
            var v = new Label { UseMnemonic = false, AutoEllipsis = true, Text = "...", AutoSize = false, Bounds = new Rectangle(140, yy, 330, 20), ForeColor = Fg };
            Controls.Add(v);
            return v;
        };
        lblRelease = row("Latest mod", y); y += 26;
        lblGame    = row("Game folder", y); y += 26;
        lblBuild   = row("Game version", y); y += 26;
        lblMode    = row("Installed now", y); y += 26;

        // what's new
        Controls.Add(new Label { Text = "WHAT'S NEW", ForeColor = Dim, AutoSize = true, Location = new Point(20, y + 6) });
        // The notes box fills the gap down to the server list. After the four rows y is 200, so it
        // starts at 228 and is 500 - 228 - 70 = 202 pixels tall.
        notes = new RichTextBox {
            Bounds = new Rectangle(20, y + 28, 450, 500 - (y + 28) - 70), ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = Panel2, ForeColor = Fg, Font = new Font("Segoe UI", 9f), DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical
        };
        Controls.Add(notes);

        // buttons on the right
        btnModded = BigButton("PLAY  BnB MODDED", new Rectangle(495, 96, 245, 70), Yellow, Color.Black);
        btnModded.Click += async (s, e) => await Play(true);
        btnStock  = BigButton("Play unmodified game", new Rectangle(495, 176, 245, 44), Panel2, Fg);
        btnStock.Click += async (s, e) => await Play(false);
        btnUpdate = BigButton("Download update", new Rectangle(495, 230, 245, 38), Panel2, Fg);
        btnUpdate.Click += async (s, e) => await UpdateButton();
        btnCheck  = BigButton("Check for updates", new Rectangle(495, 276, 245, 32), Panel2, Fg);
        btnCheck.Click += async (s, e) => await Refresh(true);
        btnFolder = BigButton("Change game folder...", new Rectangle(495, 314, 245, 32), Panel2, Fg);
        btnFolder.Click += async (s, e) => { if (PickFolder()) await Refresh(false); };
        btnLogs   = BigButton("Open launcher log", new Rectangle(495, 352, 245, 32), Panel2, Fg);
        btnLogs.Click += (s, e) => { try { Process.Start("notepad.exe", "\"" + logPath + "\""); } catch {} };
        chkClose = new CheckBox { Text = "Close the launcher when the game starts", Checked = settings.CloseOnLaunch, ForeColor = Dim, AutoSize = true, Location = new Point(497, 396) };
        chkClose.CheckedChanged += (s, e) => { settings.CloseOnLaunch = chkClose.Checked; settings.Save(); };
        Controls.Add(chkClose);

        // servers
        BuildServersUi(446);

        bar = new ProgressBar { Bounds = new Rectangle(20, 640, 720, 14), Style = ProgressBarStyle.Continuous };
        lblStatus = new Label { UseMnemonic = false, AutoEllipsis = true, Bounds = new Rectangle(20, 660, 720, 22), ForeColor = Dim, Text = "" };
        Controls.Add(bar); Controls.Add(lblStatus);

        // Scale up for high-DPI screens (size and positions), the way an automatic scale would.
        float scale = 1f;
        // Scale only moves and resizes controls, so ListView column widths are multiplied by hand.
        // At 144 DPI the factor is 1.5 and the 190-pixel Server column becomes 285.
        using (var g = CreateGraphics()) scale = g.DpiX / 96f;
        if (scale > 1.01f) {
            Scale(new SizeF(scale, scale));
            foreach (ColumnHeader ch in lvServers.Columns) ch.Width = (int)(ch.Width * scale);
        }
    }

    /// <summary>
    /// Creates a flat button and adds it to the form; a yellow background marks the main action and
    /// gets a large bold font and no border.
    /// </summary>
    Button BigButton(string text, Rectangle r, Color back, Color fore) {
        var b = new Button { UseMnemonic = false, Text = text, Bounds = r, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Color.FromArgb(70, 74, 80);
        if (back == Yellow) { b.Font = new Font("Segoe UI", 14, FontStyle.Bold); b.FlatAppearance.BorderSize = 0; }
        Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Marshals to the UI thread only when called from a worker. BeginInvoke returns without
    /// waiting, so code after a Ui call may run before the control is updated.
    /// </summary>
    void Ui(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }
    /// <summary>
    /// Every status line is also logged, so the log holds the same sequence of messages the player
    /// saw.
    /// </summary>
    void Status(string s, Color? c = null) { Log(s); Ui(() => { lblStatus.Text = s; lblStatus.ForeColor = c ?? Dim; }); }

    /// <summary>
    /// Maps progress onto a 0..1000 bar. For example, 512 of 2048 bytes gives 512 * 1000 / 2048 =
    /// 250; a total of 0 empties the bar, which is how callers reset it.
    /// </summary>
    void Progress(long done, long total) {
        Ui(() => {
            bar.Maximum = 1000;
            bar.Value = total > 0 ? (int)Math.Min(1000, done * 1000 / total) : 0;
        });
    }

    /// <summary>
    /// While busy, the main buttons are disabled and the server buttons follow busy through
    /// ApplyServerButtons. Clearing busy re-runs ApplyButtons, because some buttons stay disabled
    /// depending on the game state.
    /// </summary>
    void SetBusy(bool b) {
        busy = b;
        Ui(() => {
            foreach (Control c in new Control[] { btnModded, btnStock, btnUpdate, btnCheck, btnFolder }) c.Enabled = !b;
            if (!b) ApplyButtons();      // the buttons are also scenario-dependent
            if (lvServers != null) ApplyServerButtons();
            UseWaitCursor = b;
        });
    }

    /// <summary>
    /// Appends one timestamped line per call; a write failure is ignored so logging can never stop
    /// an action.
    /// </summary>
    void Log(string s) {
        try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n"); } catch {}
    }

    // ---------------------------------------------------------------- game folder
    string Exe { get { return Path.Combine(settings.GameDir, "dirttown.exe"); } }
    /// <summary>
    /// These paths follow settings.GameDir at every use, so changing the folder moves every later
    /// hash and file operation with it.
    /// </summary>
    string Pack { get { return Path.Combine(settings.GameDir, "data.pack"); } }
    string Dll  { get { return Path.Combine(settings.GameDir, "version.dll"); } }

    // Where Dirt Town might be: from Steam's registry entries, its library folders and the usual places, plus per-drive guesses.
    static string FindGame() {
        // Collects candidate Steam roots in order: registry values first, then the Program Files
        // defaults.
        var roots = new List<string>();
        foreach (string a in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam" })
            foreach (string k in new[] { "SteamPath", "InstallPath" })
                try {
                    var v = Microsoft.Win32.Registry.GetValue(a, k, null) as string;
                    if (!string.IsNullOrEmpty(v)) roots.Add(v.Replace('/', '\\'));
                } catch { }
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Steam");
        roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)    + @"\Steam");
        // Additional libraries
        foreach (string r in roots.ToArray()) {
            try {
                // libraryfolders.vdf stores paths with doubled backslashes, which are collapsed to
                // single ones. Looping over a snapshot of roots lets the list grow while it is
                // read.
                string vdf = Path.Combine(r, @"steamapps\libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        roots.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            } catch { }
        }
        // Drives that are not fixed or not ready are skipped, so removable drives are never
        // probed.
        foreach (var d in DriveInfo.GetDrives()) {       // others might have put Steam on a second drive
            try {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                foreach (string s in new[] { @"SteamLibrary", @"Steam", @"Games\Steam", @"Games\SteamLibrary",
                                             @"Program Files (x86)\Steam", @"Program Files\Steam" })
                    roots.Add(Path.Combine(d.RootDirectory.FullName, s));
            } catch { }
        }
        // Duplicates are dropped ignoring case, and the first root whose steamapps\common\Dirt
        // Town holds dirttown.exe wins; null means nothing was found.
        foreach (string r in roots.Distinct(StringComparer.OrdinalIgnoreCase)) {
            string p = Path.Combine(r, @"steamapps\common\Dirt Town");
            if (File.Exists(Path.Combine(p, "dirttown.exe"))) return p;
        }
        return null;
    }

    /// <summary>
    /// A folder is saved only if it contains dirttown.exe, so GameDir never points to a folder
    /// without the exe through this dialog.
    /// </summary>
    bool PickFolder() {
        using (var d = new FolderBrowserDialog { Description = "Pick the Dirt Town folder (the one with dirttown.exe). In Steam: right-click Dirt Town > Manage > Browse local files." }) {
            if (d.ShowDialog(this) != DialogResult.OK) return false;
            if (!File.Exists(Path.Combine(d.SelectedPath, "dirttown.exe"))) {
                MessageBox.Show(this, "There is no dirttown.exe in that folder.", Text);
                return false;
            }
            settings.GameDir = d.SelectedPath;
            settings.Save();
            return true;
        }
    }

    // The build number Steam has in appmanifest_5275590.acf, one folder above the game folder (null if unknown).
    string SteamBuildId() {
        try {
            // The game folder is steamapps\common\Dirt Town, so going up two levels reaches
            // steamapps, where the acf file lives. Any missing file or failed regex match gives
            // null.
            string parent = Path.GetDirectoryName(Path.GetDirectoryName(settings.GameDir));
            string acf = Path.Combine(parent, "appmanifest_" + APP_ID + ".acf");
            Match m = Regex.Match(File.ReadAllText(acf), "\"buildid\"\\s+\"(\\d+)\"");
            return m.Success ? m.Groups[1].Value : null;
        } catch { return null; }
    }

    // SHA-256 of a part of a file (all of it if limitTo is negative). Results are cached by size and modification time.
    string Sha256File(string path, bool useCache = true, long limitFrom = -1, long limitTo = -1) {
        // Returns null for a missing file; callers compare the result with manifest hashes, so a
        // missing file never matches.
        var fi = new FileInfo(path);
        if (!fi.Exists) return null;
        // The key holds the lowercased path, length, write time and range. Any change to size or
        // modification time produces a new key and forces a fresh hash.
        string key = path.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + limitFrom + "|" + limitTo;
        string cached;
        if (useCache && settings.HashCache.TryGetValue(key, out cached)) return cached;

        using (var sha = SHA256.Create()) {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20)) {
            long from = limitFrom < 0 ? 0 : limitFrom;
            long to = limitTo < 0 ? fs.Length : Math.Min(limitTo, fs.Length);
            // A requested range that is empty or past the end gives the marker "TOO-SHORT". The
            // same marker is returned if the file ends early during the read, and it never equals
            // a real hash.
            if (to - from <= 0 && limitTo >= 0) return "TOO-SHORT";
            fs.Seek(from, SeekOrigin.Begin);
            byte[] buf = new byte[1 << 22];
            long left = to - from, total = left, done = 0;
            while (left > 0) {
                int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (n <= 0) return "TOO-SHORT";
                sha.TransformBlock(buf, 0, n, null, 0);
                left -= n; done += n;
                // Reports progress against the range length, so partial hashes also fill the bar
                // from 0.
                Progress(done, total);
            }
            sha.TransformFinalBlock(buf, 0, 0);
            string res = BitConverter.ToString(sha.Hash).Replace("-", "");
            Progress(0, 0);
            // older markers of the same file and part are no longer needed
            foreach (string old in settings.HashCache.Keys.Where(k => k.StartsWith(path.ToLowerInvariant() + "|") && k.EndsWith("|" + limitFrom + "|" + limitTo)).ToList())
                settings.HashCache.Remove(old);
            // Only one entry per file and range is kept: older keys with the same path and limits
            // are removed first. The settings are saved after every new hash.
            settings.HashCache[key] = res;
            settings.Save();
            return res;
        }
        }
    }

    async Task<string> GetText(string url) {
        // A tick value appended as "t=" makes each URL unique, so no cache between here and the
        // server can return an old manifest or server list.
        var r = await Http.GetAsync(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks); // never let us work from a stale manifest
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStringAsync();
    }

    // Fetch a file into the cache, with progress and a sha check. Returns the local path.
    async Task<string> Fetch(FileRef f, string name) {
        // The release name is part of the cache file name, so files from different releases never
        // overwrite each other.
        string local = Path.Combine(cacheDir, manifest.Release + "_" + name);
        // A cached file is reused only if both its size and its full hash match the manifest
        // entry; the size check comes first because it is cheap.
        if (File.Exists(local) && new FileInfo(local).Length == f.Size && Sha256File(local) == f.Sha256) return local;

        // The download goes to a .part file and gets the final name only after it checks out, so a
        // cut download never looks like a valid cached file.
        string tmp = local + ".part";
        Status("Downloading " + name + " (" + (f.Size / 1048576.0).ToString("0.0") + " MB)...");
        using (var r = await Http.GetAsync(f.Url, HttpCompletionOption.ResponseHeadersRead)) {
            r.EnsureSuccessStatusCode();
            using (var src = await r.Content.ReadAsStreamAsync())
            using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write)) {
                byte[] buf = new byte[1 << 16];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0) {
                    await dst.WriteAsync(buf, 0, n);
                    done += n;
                    Progress(done, f.Size);
                }
            }
        }
        Progress(0, 0);
        // The new file is hashed with the cache off, so it cannot match an old cache entry for the
        // same path, length and write time.
        if (new FileInfo(tmp).Length != f.Size || Sha256File(tmp, false) != f.Sha256) {
            File.Delete(tmp);
            throw new Exception(name + " came down damaged. Try again; if it keeps happening the server copy is broken.");
        }
        // File.Move does not overwrite, so any old file under the final name is deleted first.
        if (File.Exists(local)) File.Delete(local);
        File.Move(tmp, local);
        return local;
    }

    // Steam's build number against the one the mod is made for (called when the exe does not match).
    static GameVer CompareBuild(string steam, string ours) {
        long s, o;
        // A null or non-numeric build on either side gives Unknown. For example, Steam "9000"
        // against mod "9100" gives Older; equal numbers give Changed, because this is only called
        // when the exe hash differs.
        if (steam == null || ours == null || !long.TryParse(steam, out s) || !long.TryParse(ours, out o)) return GameVer.Unknown;
        if (s < o) return GameVer.Older;
        if (s > o) return GameVer.Newer;
        return GameVer.Changed;     // same build, different bytes
    }

    // ---------------------------------------------------------------- refresh
    async Task Refresh(bool fetchManifest) {
        // Also checked by Play and DownloadUpdate, which call Refresh(false) only after their own
        // SetBusy(false) so this check lets it through.
        if (busy) return;
        SetBusy(true);
        try {
            if (fetchManifest) {
                Status("Checking fenlalin.example for updates...");
                // The manifest URL is passed along so that relative file URLs inside it are
                // resolved against it.
                try { manifest = Manifest.Parse(await GetText(manifestUrl), new Uri(manifestUrl)); manifestError = null; }
                catch (Exception ex) { manifestError = ex.Message; Log("manifest: " + ex); }
                // Self-update is tried only after a fresh, successful fetch. When it returns true
                // the form is closing, so returning here skips the game check; the finally block
                // still clears busy.
                if (manifest != null && manifestError == null && await SelfUpdate()) return;   // closing; a newer launcher replaces us
            }
            // Auto-detection runs only when no folder is set or the exe is gone; an empty string
            // is saved when nothing is found, and the UI shows that as "not found".
            if (string.IsNullOrEmpty(settings.GameDir) || !File.Exists(Exe)) {
                settings.GameDir = FindGame() ?? "";
                settings.Save();
            }
            // Inspect hashes files of possibly several gigabytes, so it runs on a pool thread;
            // ShowState then runs back on the UI thread with its results.
            await Task.Run(() => Inspect());
            ShowState();
        } catch (Exception ex) {
            Status("Error: " + ex.Message, Red);
            Log(ex.ToString());
        } finally { SetBusy(false); }
    }

    /// <summary>
    /// Resets every state field first, so an early return leaves all of them at Unknown or false
    /// rather than holding values from an earlier folder or manifest.
    /// </summary>
    void Inspect() {
        packState = PackState.Unknown;
        exeOk = dllOk = dllPresent = false;
        gameVer = GameVer.Unknown; steamBuild = null;
        if (string.IsNullOrEmpty(settings.GameDir) || !File.Exists(Exe)) return;
        if (manifest == null) return;

        Status("Checking the game files...");
        exeOk = Sha256File(Exe) == manifest.ExeSha256;
        // The number Steam itself has in appmanifest_5275590.acf (no hashing needed): equal means installed correctly, lower means there is a Steam update to take
        steamBuild = SteamBuildId();
        gameVer = exeOk ? GameVer.Fits : CompareBuild(steamBuild, manifest.GameBuild);
        dllPresent = File.Exists(Dll);
        dllOk = dllPresent && Sha256File(Dll) == manifest.Dll.Sha256;

        if (!File.Exists(Pack)) { packState = PackState.Missing; return; }
        // The full-file hash is tried against the modded and stock values first. Only if neither
        // matches is the range from byte 24 up to PackCut hashed, skipping the header that every
        // tail rewrites, to spot an older release with the same body.
        string wholeSha = Sha256File(Pack);
        if (wholeSha == manifest.ModdedPackSha256) { packState = PackState.Modded; return; }
        if (wholeSha == manifest.StockPackSha256)  { packState = PackState.Stock; return; }
        // Another stock+bbmod version of the same game: head and everything up to the game patch must match.
        if (Sha256File(Pack, true, 24, manifest.PackCut) == manifest.PackBodySha256) { packState = PackState.OtherAddons; return; }
        packState = PackState.Damaged;
    }

    void ShowState() {
        Ui(() => {
            // Without any manifest, the notes area shows the fetch error instead of release notes.
            if (manifest == null) {
                lblRelease.Text = "server not reachable";
                lblRelease.ForeColor = Red;
                notes.Text = "Could not reach the update server:\n" + manifestError + "\n\nYou can still play whatever is installed now.";
            } else {
                lblRelease.Text = manifest.Release + "  (" + manifest.Date + ", game build " + manifest.GameBuild + ")";
                lblRelease.ForeColor = manifestError == null ? Fg : Dim;
                // Notes may carry a literal backslash-n, which is turned into a real line break
                // here.
                notes.Text = (manifest.Notes ?? "").Replace("\\n", "\n");
            }
            lblGame.Text = string.IsNullOrEmpty(settings.GameDir) ? "not found: use Change game folder" : settings.GameDir;
            lblGame.ForeColor = string.IsNullOrEmpty(settings.GameDir) ? Red : Fg;

            // Steam writes the installed build number in appmanifest_5275590.acf: no need to hash the exe.
            string sid = string.IsNullOrEmpty(settings.GameDir) ? null : SteamBuildId();
            // The build label uses the same cases as the buttons; the last branch covers Newer and
            // Unknown, where modded play stays disabled.
            if (manifest == null) {
                lblBuild.Text = sid ?? "?";
                lblBuild.ForeColor = Fg;
            } else if (exeOk) {
                lblBuild.Text = "build " + (sid ?? manifest.GameBuild) + "  (the mod fits it)";
                lblBuild.ForeColor = Green;
            } else if (gameVer == GameVer.Older) {
                lblBuild.Text = "build " + sid + "  (out of date: update it in Steam)";
                lblBuild.ForeColor = Red;
            } else if (gameVer == GameVer.Changed) {
                lblBuild.Text = "build " + sid + "  (game files changed: repair them)";
                lblBuild.ForeColor = Red;
            } else {
                lblBuild.Text = "build " + (sid ?? "?") + "  (the mod is for " + manifest.GameBuild + ")";
                lblBuild.ForeColor = Red;
            }

            string mode; Color mc = Fg;
            // The mode label combines the pack state with the DLL state. A modded pack is green
            // only when version.dll matches too, and otherwise yellow.
            switch (packState) {
            case PackState.Modded:
                mode = dllOk ? "BnB mod " + manifest.Release + " (up to date)" : "BnB data, mod DLL missing or old";
                mc = dllOk ? Green : Yellow;
                break;
            case PackState.Stock:
                mode = dllPresent ? "unmodified data, but a version.dll is there" : "unmodified game";
                break;
            case PackState.OtherAddons:
                mode = "an older version of the mod (update available)";
                mc = Yellow;
                break;
            case PackState.Damaged:
                mode = "data.pack does not match: Steam will repair it";
                mc = Red;
                break;
            case PackState.Missing:
                mode = "data.pack is missing";
                mc = Red;
                break;
            default:
                mode = "?";
                break;
            }
            lblMode.Text = mode;
            lblMode.ForeColor = mc;
            ApplyButtons();

            // describe the state when modded play is not possible (the buttons say the same)
            if (manifest != null && !exeOk && !string.IsNullOrEmpty(settings.GameDir) && gameVer == GameVer.Older) {
                // These messages check the same conditions as ApplyButtons and ShowUpdateButton in
                // the same order, so the status line always explains why a button is enabled or
                // disabled.
                Status("Your Dirt Town is out of date (build " + steamBuild + "). Update it in Steam (the mod needs build " + manifest.GameBuild + "), then press PLAY BnB MODDED.", Yellow);
            } else if (manifest != null && !exeOk && !string.IsNullOrEmpty(settings.GameDir) && gameVer == GameVer.Changed) {
                Status("Dirt Town's game files do not match Steam's build " + manifest.GameBuild + ". Press Repair game files and Steam fixes them.", Yellow);
            } else if (manifest != null && !exeOk && !string.IsNullOrEmpty(settings.GameDir)) {
                Status("Steam has a different Dirt Town version than this mod. Modded play comes back when a new release is published.", Yellow);
            } else if (manifest == null) {
                Status("Offline: update server not reachable.", Yellow);
            } else {
                Status("Ready.", Green);
            }
        });
    }

    // ---------------------------------------------------------------- launcher update

    static int[] Ver(string v) {
        // Any part that does not parse makes the whole version {0}, which is never newer than a
        // real version.
        try { return v.Split('.').Select(int.Parse).ToArray(); } catch { return new[] { 0 }; }
    }

    /// <summary>
    /// Compares part by part, filling missing parts with 0. For example, "1.0.10" against "1.0.9"
    /// is newer because 10 &gt; 9, while "1.1" against "1.1.0" is equal and returns false.
    /// </summary>
    static bool Newer(string a, string b) {
        int[] A = Ver(a), B = Ver(b);
        for (int i = 0; i < Math.Max(A.Length, B.Length); i++) {
            int x = i < A.Length ? A[i] : 0, y = i < B.Length ? B[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    // If the published launcher is newer, download it, swap the files and start the new one. Returns true when the update is being performed.
    async Task<bool> SelfUpdate() {
        // Both fields must be present; a manifest without launcher data never triggers an update.
        if (manifest.LauncherFile == null || manifest.LauncherVersion == null) return false;
        if (!Newer(manifest.LauncherVersion, Version)) return false;
        try {
            Status("Updating the launcher to " + manifest.LauncherVersion + "...");
            string file = await Fetch(manifest.LauncherFile, "launcher.exe");
            // Fetch has already checked size and hash, so only a verified file is copied over the
            // running exe.
            string me = Application.ExecutablePath;
            // A running exe cannot be overwritten, but it can be renamed.
            string old = me + ".old";
            if (File.Exists(old)) File.Delete(old);
            // Windows allows renaming a running exe, but not overwriting it. The renamed .old copy
            // is deleted by the constructor the next time the launcher starts.
            File.Move(me, old);
            // A failed copy (a full disk, a locked file) puts the running exe back, so the next start still finds it.
            try { File.Copy(file, me); } catch { File.Delete(me); File.Move(old, me); throw; }
            Log("launcher updated to " + manifest.LauncherVersion);
            // The new exe starts before this one closes; Close goes through Ui because this runs
            // inside the async Refresh.
            Process.Start(new ProcessStartInfo(me) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(me) });
            Ui(() => Close());
            return true;
        } catch (Exception ex) {
            Log("self update failed: " + ex);
            Status("Could not update the launcher (" + ex.Message + "); carrying on with this one.", Yellow);
            return false;
        }
    }

    // ---------------------------------------------------------------- start the game
    // When joining, or when another Dirt Town already runs on this PC, a steam_appid.txt lets the exe start directly;
    // it is removed again once the game window is up.
    void StartGame(bool join) {
        // steam_appid.txt is written only when absent, and wroteAppid makes sure the cleanup
        // thread deletes only a file this call created.
        string appid = Path.Combine(settings.GameDir, "steam_appid.txt");
        bool otherRunning = Process.GetProcessesByName("dirttown").Length != 0;
        bool wroteAppid = false;
        if ((join || otherRunning) && !File.Exists(appid)) {
            try {
                File.WriteAllText(appid, APP_ID);
                wroteAppid = true;
                Log(join ? "joining: starting the game directly" : "another Dirt Town runs on this PC (a server?): starting the game directly");
            } catch (Exception ex) {
                Log("steam_appid.txt: " + ex.Message);
                // For a join, a failure to write the file becomes NeedAdminException, which Play
                // answers by offering an administrator restart; for a plain start it is only
                // logged.
                if (join) throw new NeedAdminException("The launcher cannot write into the game folder to start the join (" + ex.Message + ").");
            }
        }
        Process p = Process.Start(new ProcessStartInfo(Exe) { WorkingDirectory = settings.GameDir, UseShellExecute = false });
        if (wroteAppid) {
            // Polls every 250 ms for up to 240 rounds, about 60 seconds, until the game shows a
            // main window or exits, then waits 3 more seconds before deleting the file.
            // IsBackground is false, so the process stays alive for the deletion even if the form
            // has already closed.
            new Thread(() => {
                try {
                    for (int i = 0; i < 240 && !p.HasExited; i++) {
                        p.Refresh();
                        if (p.MainWindowHandle != IntPtr.Zero) break;
                        Thread.Sleep(250);
                    }
                } catch {}
                Thread.Sleep(3000);
                try { File.Delete(appid); } catch {}
            }) { IsBackground = false }.Start();
        }
        // Blocks the calling thread for 1.5 seconds after the start, before Launch updates the
        // status and maybe closes the form.
        Thread.Sleep(1500);
    }

    /// <summary>
    /// Matches processes by name and then by full exe path, so a dirttown.exe started from another
    /// folder does not count.
    /// </summary>
    bool GameRunning() {
        foreach (var p in Process.GetProcessesByName("dirttown")) {
            try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase)) return true; }
            catch { return true; }       // no rights to look at it: assume it is the game
        }
        return false;
    }

    /// <summary>
    /// One saved stock tail per game build, so a tail kept for one build is never written into
    /// another; without a manifest the name uses "x".
    /// </summary>
    string StockTailPath { get { return Path.Combine(dataDir, "stock_" + (manifest != null ? manifest.GameBuild : "x") + ".bin"); } }

    // Fail early when Windows does not let us write to the game folder, before anything is changed.
    void CheckWritable() {
        // A GUID in the name keeps the probe from clashing with an existing file; the exception is
        // replaced by NeedAdminException so callers can offer elevation.
        string probe = Path.Combine(settings.GameDir, "bbtest_" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            File.WriteAllText(probe, "x");
            File.Delete(probe);
        } catch (Exception) {
            throw new NeedAdminException("Windows will not let the launcher write to the game folder.");
        }
    }

    // Cut data.pack at PackCut and put the tail file behind it (its first 24 bytes become the header). The game has data.pack open for reading, so it must not be running.
    void WriteTail(string tailFile) {
        // The tail file is 24 header bytes followed by everything that belongs after PackCut. For
        // example, with PackCut 1000 and a 124-byte tail, the file is cut to 1000 bytes, 100 bytes
        // are added and the first 24 bytes are overwritten, giving 1100 bytes.
        byte[] tail = File.ReadAllBytes(tailFile);
        // FileShare.None fails if any process, the game included, has data.pack open, so the pack
        // is never changed while in use.
        using (var fs = new FileStream(Pack, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
            fs.SetLength(manifest.PackCut);
            fs.Seek(manifest.PackCut, SeekOrigin.Begin);
            fs.Write(tail, 24, tail.Length - 24);
            fs.Seek(0, SeekOrigin.Begin);
            fs.Write(tail, 0, 24);
            // Flush(true) pushes the data to disk before the caller re-hashes the pack to check
            // the result.
            fs.Flush(true);
        }
    }

    // Keep the stock data.pack's header and index once, so that going back to stock can write them back instead of asking Steam
    void SaveStockTail() {
        // Runs only while the pack is still stock and only once per build, so a modded pack can
        // never overwrite the saved stock tail.
        if (File.Exists(StockTailPath)) return;
        using (var src = new FileStream(Pack, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            // Builds the exact inverse of WriteTail's input: the first 24 bytes plus every byte
            // from PackCut to the end. A 1500-byte pack with PackCut 1000 gives a 524-byte file.
            byte[] tail = new byte[24 + (src.Length - manifest.PackCut)];
            src.Read(tail, 0, 24);
            src.Seek(manifest.PackCut, SeekOrigin.Begin);
            int pos = 24;
            // Loops because Read may return fewer bytes than asked; a file that ends early aborts
            // before anything is written.
            while (pos < tail.Length) { int n = src.Read(tail, pos, tail.Length - pos); if (n <= 0) throw new IOException("short read"); pos += n; }
            File.WriteAllBytes(StockTailPath, tail);
        }
        Log("kept the stock data.pack index (" + StockTailPath + ")");
    }

    // Hand over to Steam: it compares data.pack with its own files and downloads or restores whatever needs it.
    void AskSteamRepair(string why) {
        // Used whenever the pack cannot be brought into a known state locally; callers return
        // false afterwards, so the game is not started.
        Log("asking Steam to verify: " + why);
        try { Process.Start("steam://validate/" + APP_ID); } catch {}
        Ui(() => MessageBox.Show(this, why + "\n\nSteam is now checking Dirt Town (see Steam's Downloads page). When it is done, press the play button again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information));
    }

    // ---------------------------------------------------------------- buttons

    bool Installed     { get { return manifest != null && packState == PackState.Modded && dllOk; } }
    /// <summary>
    /// Checks only the size, without hashing, so the update button can be labelled cheaply; Fetch
    /// does the full hash check before a file is used.
    /// </summary>
    bool Cached(FileRef f, string name) { string p = Path.Combine(cacheDir, manifest.Release + "_" + name); return File.Exists(p) && new FileInfo(p).Length == f.Size; }
    bool Downloaded    { get { return manifest != null && Cached(manifest.Patch, "data.pack.patch") && Cached(manifest.Dll, "version.dll"); } }
    // True when the download can go in immediately: data.pack in a version the mod still updates, and nothing running
    bool CanInstallNow {
        // A stock pack is left out on purpose: downloading alone never turns an unmodified install
        // into a modded one, and that switch happens only at PLAY.
        get {
            if (manifest == null || !exeOk) return false;
            return (packState == PackState.OtherAddons || packState == PackState.Modded) && !GameRunning();
        }
    }

    void ApplyButtons() {
        // Modded play is also enabled for Older and Changed builds, because Play then shows the
        // Steam update or repair guidance instead of starting.
        btnModded.Enabled = manifest != null && !string.IsNullOrEmpty(settings.GameDir) && (exeOk || gameVer == GameVer.Older || gameVer == GameVer.Changed);
        btnStock.Enabled  = !string.IsNullOrEmpty(settings.GameDir);
        ShowUpdateButton();
    }

    /// <summary>
    /// The button does one of three jobs. It points to Steam for a wrong build, shows "up to date"
    /// or "downloaded" when nothing is left to do, or offers the download, which is enabled only
    /// with a manifest, a matching exe and a game folder.
    /// </summary>
    void ShowUpdateButton() {
        bool offline = manifest == null, noGame = string.IsNullOrEmpty(settings.GameDir);
        bool idle = !offline && exeOk && !noGame;
        if (!offline && !exeOk && !noGame && (gameVer == GameVer.Older || gameVer == GameVer.Changed)) {
            // Here the button fixes the game folder instead: update it in Steam, or let Steam repair modified files
            btnUpdate.Text = gameVer == GameVer.Older ? "Update Dirt Town in Steam" : "Repair game files (Steam)";
            btnUpdate.Enabled = true;
            btnUpdate.BackColor = Yellow;
            btnUpdate.ForeColor = Color.Black;
            return;
        }
        if (idle && Installed) {
            btnUpdate.Text = "Up to date (" + manifest.Release + ")";
            btnUpdate.Enabled = false;
            btnUpdate.BackColor = Panel2;
            btnUpdate.ForeColor = Green;
        } else if (idle && Downloaded && !CanInstallNow) {
            // The game is running or data.pack is not one the mod can update: PLAY BnB MODDED puts it in.
            btnUpdate.Text = manifest.Release + " downloaded";
            btnUpdate.Enabled = false;
            btnUpdate.BackColor = Panel2;
            btnUpdate.ForeColor = Green;
        } else {
            btnUpdate.Text = idle ? "Download update (" + manifest.Release + ")" : "Download update";
            btnUpdate.Enabled = idle;
            btnUpdate.BackColor = idle ? Green : Panel2;
            btnUpdate.ForeColor = idle ? Color.Black : Dim;
        }
    }

    // The installed Dirt Town is not the build the mod is made for: point the player at Steam (which has the build) and then at the play button again.
    void SteamUpdate() {
        // Only opens the game's Steam page and explains the next steps; nothing in the game folder
        // is changed.
        Log("Dirt Town is out of date: Steam build " + steamBuild + ", the mod needs " + manifest.GameBuild + "; opening Dirt Town in Steam");
        try { Process.Start("steam://nav/games/details/" + APP_ID); } catch {}
        Ui(() => MessageBox.Show(this, "Your Dirt Town is out of date (build " + steamBuild + "). The BnB mod need build " + manifest.GameBuild + ", the current version on Steam.\n\nSteam is now opening Dirt Town's page: click UPDATE there (if Steam is already updating it, see Steam's Downloads page) and wait until the update is done. Then press PLAY BnB MODDED again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information));
    }

    /// <summary>
    /// Runs the same Steam checks as Play, so the button's label and its action always agree.
    /// </summary>
    async Task UpdateButton() {
        if (busy) return;
        if (manifest != null && !exeOk && gameVer == GameVer.Older) { SteamUpdate(); return; }
        if (manifest != null && !exeOk && gameVer == GameVer.Changed) {
            AskSteamRepair("Dirt Town's game files do not match Steam's build " + manifest.GameBuild + ".");
            return;
        }
        await DownloadUpdate();
    }

    /// <summary>
    /// Files are fetched first and installed only when CanInstallNow allows it; otherwise they stay
    /// in the cache for the next PLAY.
    /// </summary>
    async Task DownloadUpdate() {
        if (busy || manifest == null) return;
        SetBusy(true);
        string done = null;      // set after the busy state ends, so the new label and status are not overwritten
        Color doneColor = Green; // Red when done is an error
        try {
            string patch = await Fetch(manifest.Patch, "data.pack.patch");
            string dll = await Fetch(manifest.Dll, "version.dll");
            Log("update " + manifest.Release + " downloaded");
            // Put it in straight away when the mod can be updated and the game is not running;
            // otherwise (not modded, or the game is open) SwitchModded happens at the next PLAY
            done = "Update " + manifest.Release + " downloaded. It goes in when you press PLAY BnB MODDED.";
            // Inspect runs again after the download, so CanInstallNow sees the current pack state
            // and checks again whether the game is running.
            await Task.Run(() => Inspect());            // right packState and right Download button right away
            // A missing admin right only cancels the immediate install; the files stay cached and
            // PLAY takes care of elevation later.
            if (CanInstallNow) {
                try {
                    if (await Task.Run(() => SwitchModded(patch, dll)))
                        done = "Update " + manifest.Release + " downloaded and installed. Press PLAY BnB MODDED when you are ready.";
                } catch (NeedAdminException ex) {
                    Log("install after download: " + ex.Message);       // stays "downloaded"; PLAY asks for administrator permission when pressed
                }
            }
        } catch (Exception ex) {
            done = "Error: " + ex.Message; doneColor = Red;
            Log(ex.ToString());
        } finally { SetBusy(false); }
        // The refresh runs after busy is cleared and overwrites the status line, so the download
        // message or the error is set after it.
        await Refresh(false);
        if (done != null) Status(done, doneColor);
    }

    // ---------------------------------------------------------------- play

    async Task Play(bool modded, JoinTarget join = null) {
        // The running-game check comes before anything else, because WriteTail needs data.pack
        // closed and swapping version.dll while the game uses it would fail.
        if (busy) return;
        if (GameRunning()) {
            MessageBox.Show(this, "Dirt Town is already running. Quit it first (menu > QUIT).", Text);
            return;
        }
        SetBusy(true);
        bool started = false;
        string failed = null; Color failedColor = Red;   // shown after the closing refresh, which would overwrite it
        try {
            if (modded) {
                if (manifest == null) throw new Exception("the update server is not reachable");
                // the mod needs one exact game version: if the installed one is different, say so straight away
                await Task.Run(() => Inspect());
                if (!exeOk && gameVer == GameVer.Older) {
                    ShowState();
                    SteamUpdate();
                    return;
                }
                if (!exeOk && gameVer == GameVer.Changed) {
                    ShowState();
                    AskSteamRepair("Dirt Town's game files do not match Steam's build " + manifest.GameBuild + ".");
                    return;
                }
                // Each Fetch returns immediately when its verified file is already cached, so
                // repeated plays download nothing.
                string patch = await Fetch(manifest.Patch, "data.pack.patch");
                string dll = await Fetch(manifest.Dll, "version.dll");
                started = await Task.Run(() => SwitchModded(patch, dll));
            } else {
                started = await Task.Run(() => SwitchStock());
            }
            // The game starts only when the switch reports true; a false means Steam was asked to
            // repair and the player has to press play again.
            if (started) Launch(modded, join);
        } catch (NeedAdminException ex) {
            Log(ex.Message);
            // A non-null doOnStart means this instance is already the elevated restart, so it
            // shows a hint instead of asking again.
            if (doOnStart != null) {
                // The administrator copy refuses the move too: tell the player what to allow, because asking for administrator permission again would not help.
                failed = "Even as administrator the game folder cannot be written. If Windows Security has Controlled folder access on, allow this launcher there.";
            } else if (MessageBox.Show(this, ex.Message + "\n\nRestart the launcher as administrator to do it?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                // The new copy gets --do, so it does the switch right away as administrator.
                try {
                    // A trailing backslash is doubled because Windows argument parsing reads a
                    // backslash before a quote as an escape; "C:\Game\" becomes "C:\Game\\" so the
                    // closing quote still ends the argument.
                    string gameArg = settings.GameDir.EndsWith("\\") ? settings.GameDir + "\\" : settings.GameDir;
                    // The "runas" verb with UseShellExecute asks Windows for administrator rights;
                    // the current window closes only if that start succeeds.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--do " + (modded ? "modded" : "stock") + " --game \"" + gameArg + "\"") { Verb = "runas", UseShellExecute = true });
                    Close();
                    return;
                } catch { failed = "Administrator permission was refused."; failedColor = Yellow; }
            }
        } catch (Exception ex) {
            failed = "Error: " + ex.Message;
            Log(ex.ToString());
        } finally { SetBusy(false); }
        await Refresh(false);
        if (failed != null) Status(failed, failedColor);
    }

    // The files are swapped while the game is not running. Returns false when the player should start Steam first.
    bool SwitchModded(string patchFile, string dllFile) {
        // Runs again inside the worker, so the decisions below use the state at the moment of the
        // switch.
        Inspect();
        if (!exeOk)
            throw new Exception("this Dirt Town version is not the one the mod is made for (build " + manifest.GameBuild + ")");
        // a damaged or missing data.pack cannot be patched: Steam restores it first
        if (packState == PackState.Damaged || packState == PackState.Missing) { AskSteamRepair("data.pack is damaged or from other mods."); return false; }

        // The write probe runs only when something will actually be written; an already installed
        // mod skips it.
        if (packState != PackState.Modded || !dllOk) CheckWritable();     // fail here, before anything is changed

        // The stock tail is saved before the first patch, because afterwards the stock index is no
        // longer in data.pack.
        if (packState == PackState.Stock) {
            Status("Keeping the game's own index so unmodified play can come back...");
            SaveStockTail();
        }
        // Only an OtherAddons or Stock pack gets here, and both share the body up to PackCut, so
        // writing the new tail is enough; the full-file hash check then confirms the result.
        if (packState != PackState.Modded) {
            Status("Installing the BnB mod into data.pack...");
            WriteTail(patchFile);
            if (Sha256File(Pack, false) != manifest.ModdedPackSha256) { AskSteamRepair("Patching data.pack went wrong."); return false; }
        }
        // version.dll is overwritten only when it is missing or differs; it is hashed right after
        // the copy, because a file deleted again at once would otherwise be missed.
        if (!dllOk) {
            Status("Installing version.dll...");
            File.Copy(dllFile, Dll, true);
            if (Sha256File(Dll, false) != manifest.Dll.Sha256)
                throw new Exception("version.dll did not stay in the game folder: your antivirus probably removed it. Allow it in Windows Security > Virus & threat protection > Protection history.");
        }
        return true;
    }

    // Take the mod out: version.dll away (only ours: someone else's is kept), the game's own data.pack back from the saved copy, otherwise hand over to Steam,
    // which restores the game's own files.
    bool SwitchStock() {
        // Unlike modded play, this works without a manifest, because removing the DLL needs no
        // release data.
        if (string.IsNullOrEmpty(settings.GameDir) || !File.Exists(Exe))
            throw new Exception("Dirt Town was not found");

        // The write probe runs before any move, so a folder without write access stops here with
        // nothing changed.
        if (File.Exists(Dll)) {
            CheckWritable();     // before moving: a failed move must not leave a half-done folder behind
            Status("Taking version.dll out...");
            // Any hash found in the manifest, current or old, marks the DLL as the mod's and it is
            // deleted; an unknown DLL is moved to version.dll.bak, replacing an earlier backup.
            string sha = Sha256File(Dll, false);
            if (manifest != null && (sha == manifest.Dll.Sha256 || manifest.OldDllSha256.Contains(sha))) {
                File.Delete(Dll);
            } else {
                // someone else's? put it aside to be sure
                string side = Dll + ".bak";
                if (File.Exists(side)) File.Delete(side);
                File.Move(Dll, side);
                Log("someone else's version.dll moved to version.dll.bak");
            }
        }

        // Without a manifest, the pack cannot be classified, so removing the DLL is all that is
        // done.
        if (manifest == null) return true;    // offline: just take the dll out; the play buttons did not know which game it is anyway
        Inspect();
        if (packState == PackState.Stock) return true;
        // If the exe does not match the mod's build, the pack was not patched for it, so nothing
        // beyond the DLL is undone.
        if (!exeOk) return true;              // another game version: only ours was modified, and that is removed

        // ours or an older release: write the saved stock index back
        if ((packState == PackState.Modded || packState == PackState.OtherAddons) && File.Exists(StockTailPath)) {
            // The saved tail is written back only for a pack with the mod's body; success is
            // confirmed by the full stock hash, and a mismatch falls through to a Steam repair.
            CheckWritable();
            Status("Putting the game's own data.pack back...");
            WriteTail(StockTailPath);
            if (Sha256File(Pack, false) == manifest.StockPackSha256) return true;
        }

        // anything else (no saved index, a failed restore, or damage) is restored by Steam according to its own file list.
        AskSteamRepair("To play unmodified, Steam needs to restore the game's own data.pack (the mod is taken out).");
        // Returning false keeps Play from starting the game until Steam has restored the files.
        return false;
    }

    // Start the game; for a join, first leave the join note in the game folder.
    void Launch(bool modded, JoinTarget join = null) {
        // Any earlier note is deleted on every start, so a plain launch never joins a server named
        // by an old note.
        string note = Path.Combine(settings.GameDir, "dtm_join.txt");
        try { if (File.Exists(note)) File.Delete(note); } catch {}
        // A failed note write becomes NeedAdminException, which Play answers with the
        // administrator restart offer.
        if (join != null) {
            try { WriteJoinNote(join); }
            catch (Exception ex) { throw new NeedAdminException("The launcher cannot write the join note into the game folder (" + ex.Message + ")."); }
            Status("Starting Dirt Town and joining " + join.Name + "...", Green);
            Log("launch modded " + manifest.Release + ", joining " + join.Name);
            StartGame(true);
            // Close goes through Ui because Launch is reached from Play's async flow and also
            // handles its own status updates.
            if (settings.CloseOnLaunch) Ui(() => Close());
            return;
        }
        Status(modded ? "Starting Dirt Town with the BnB mod..." : "Starting the unmodified Dirt Town...", Green);
        Log("launch " + (modded ? "modded " + manifest.Release : "unmodified"));
        StartGame(false);
        if (settings.CloseOnLaunch) Ui(() => Close());
    }

    /// <summary>
    /// Declared so Main can mark the process as DPI-aware before any window is made.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main(string[] args) {
        // Without it, Windows stretches the launcher's pixels on high-resolution screens (blurry window, cut labels).
        try { SetProcessDPIAware(); } catch {}
        // SetProcessDPIAware has to come before the first window is created, which is why it is
        // the first call here.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm(args));
    }

    // ---------------------------------------------------------------- servers

    // The list is on the same server as the manifest: next to manifest.json.
    string ServersUrl { get { return new Uri(new Uri(manifestUrl), "servers.json").ToString(); } }

    /// <summary>
    /// Saved servers are loaded here from pairs of name and address; the public list is added later
    /// by RefreshServers.
    /// </summary>
    void BuildServersUi(int y) {
        Controls.Add(new Label { Text = "SERVERS", ForeColor = Dim, AutoSize = true, Location = new Point(20, y) });
        lvServers = new ListView {
            Bounds = new Rectangle(20, y + 22, 560, 150),
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            BackColor = Panel2, ForeColor = Fg, BorderStyle = BorderStyle.None,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, OwnerDraw = true   // we paint the rows ourselves below
        };
        lvServers.Columns.Add("Server", 190);
        lvServers.Columns.Add("Where", 170);
        lvServers.Columns.Add("Players", 70);
        lvServers.Columns.Add("Ping", 60);
        lvServers.Columns.Add("", 66);
        // The header is painted in a fixed dark colour with dim text, indented by 4 pixels like
        // the cells.
        lvServers.DrawColumnHeader += (s, e) => {
            using (var hb = new SolidBrush(Color.FromArgb(30, 32, 36))) e.Graphics.FillRectangle(hb, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, lvServers.Font, new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height), Dim, TextFormatFlags.VerticalCenter);
        };
        lvServers.DrawItem += (s, e) => { /* painted per subitem */ };
        // Colour rules by column: the name is bright only while the server answers, the other
        // columns are dim, and the player count turns green when up. The status column is green
        // when up, dim while unknown and red after an error.
        lvServers.DrawSubItem += (s, e) => {
            using (var bb = new SolidBrush(e.Item.Selected ? Color.FromArgb(70, 62, 20) : Panel2)) e.Graphics.FillRectangle(bb, e.Bounds);
            var srv = (ServerEntry)e.Item.Tag;
            Color c = Fg;
            if (e.ColumnIndex == 0) c = srv.Up ? Fg : Dim;
            if (e.ColumnIndex >= 1) c = Dim;
            if (e.ColumnIndex == 2 && srv.Up) c = Green;
            if (e.ColumnIndex == 4) c = srv.Up ? Green : (srv.Error == null ? Dim : Red);
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, lvServers.Font, new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height), c, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        };
        lvServers.SelectedIndexChanged += (s, e) => ApplyServerButtons();
        lvServers.DoubleClick += async (s, e) => await JoinSelected();
        Controls.Add(lvServers);

        btnJoin   = BigButton("JOIN SERVER",  new Rectangle(595, y + 22, 145, 46), Yellow, Color.Black);
        btnJoin.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        btnJoin.Click += async (s, e) => await JoinSelected();
        btnRefreshSrv = BigButton("Refresh",      new Rectangle(595, y + 74,  145, 28), Panel2, Fg);
        btnRefreshSrv.Click += async (s, e) => await RefreshServers(true);
        btnAddSrv     = BigButton("Add server...", new Rectangle(595, y + 108, 145, 28), Panel2, Fg);
        btnAddSrv.Click += async (s, e) => { if (AddServerDialog()) await RefreshServers(false); };
        btnDelSrv     = BigButton("Remove",       new Rectangle(595, y + 142, 145, 28), Panel2, Fg);
        btnDelSrv.Click += (s, e) => RemoveSelected();

        // Each saved entry is a two-element array of name and address, written the same way by
        // SaveServers.
        foreach (var p in settings.Servers) servers.Add(new ServerEntry { Name = p[0], Address = p[1] });
        FillServers();
        ApplyServerButtons();
    }

    /// <summary>
    /// Reads the Tag of the first selected row, which FillServers always sets to its ServerEntry.
    /// </summary>
    ServerEntry Selected { get { return lvServers.SelectedItems.Count > 0 ? (ServerEntry)lvServers.SelectedItems[0].Tag : null; } }

    /// <summary>
    /// Join needs a server that answered its last query; only the player's own entries can be
    /// removed, since listed ones come back with every download.
    /// </summary>
    void ApplyServerButtons() {
        var s = Selected;
        btnJoin.Enabled      = !busy && s != null && s.Up;
        btnDelSrv.Enabled    = !busy && s != null && !s.Listed;   // the public list is not removed from the launcher
        btnRefreshSrv.Enabled = btnAddSrv.Enabled = !busy;
    }

    /// <summary>
    /// The list is rebuilt from scratch, and the selection is restored by address because the
    /// ListViewItem objects are replaced; otherwise the first row is selected.
    /// </summary>
    void FillServers() {
        string keep = Selected != null ? Selected.Address : null;
        lvServers.BeginUpdate();
        lvServers.Items.Clear();
        foreach (var s in servers) {
            string players = s.Up ? s.Players.ToString() : "";
            string ping = s.Up ? s.Ping + " ms" : "";
            string state = s.Up ? (s.Password ? "locked" : "online") : (s.Error ?? "...");
            var it = new ListViewItem(new[] { s.Name, s.Shown, players, ping, state }) { Tag = s };
            lvServers.Items.Add(it);
            if (s.Address == keep) it.Selected = true;
        }
        if (lvServers.SelectedItems.Count == 0 && lvServers.Items.Count > 0) lvServers.Items[0].Selected = true;
        lvServers.EndUpdate();
        ApplyServerButtons();
    }

    /// <summary>
    /// A failed list download is only logged, and the existing entries are still shown and probed.
    /// </summary>
    async Task RefreshServers(bool fetchList) {
        if (fetchList) {
            try {
                string json = await GetText(ServersUrl);
                object[] arr = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json) as object[];
                if (arr != null) {
                    // Listed entries are replaced as a whole, and their new versions are inserted
                    // at the top in the list's order; rows without an address are skipped and a
                    // missing name falls back to the address.
                    servers.RemoveAll(s => s.Listed);
                    int at = 0;
                    foreach (var row in arr.OfType<Dictionary<string, object>>()) {
                        object vname, vaddr;
                        if (!row.TryGetValue("address", out vaddr) || vaddr == null) continue;
                        string addr = Convert.ToString(vaddr).Trim();
                        // An own entry with the same address, ignoring case, is dropped, so one
                        // server never shows twice; settings lose it at the next SaveServers.
                        servers.RemoveAll(s => !s.Listed && s.Address.Equals(addr, StringComparison.OrdinalIgnoreCase));
                        servers.Insert(at++, new ServerEntry { Name = row.TryGetValue("name", out vname) && vname != null ? Convert.ToString(vname) : addr, Address = addr, Listed = true });
                    }
                }
            } catch (Exception ex) { Log("servers.json: " + ex.Message); }
        }
        // The list is shown once before probing, so names appear at once, and shown again with
        // results after all queries have finished.
        Ui(FillServers);
        // Each query runs on its own pool task, and they run in parallel; ToList takes a snapshot
        // so the loop does not run over the live list.
        await Task.WhenAll(servers.ToList().Select(s => Task.Run(() => Query(s))));
        Ui(FillServers);
    }

    // One protocol-1 request: server -> uint32 length + 0x08 + key=value lines
    void Query(ServerEntry s) {
        // Reset first, so a failure partway leaves the entry marked down with just the latest
        // error.
        s.Up = false; s.Error = null;
        try {
            var sw = Stopwatch.StartNew();
            using (var tc = new System.Net.Sockets.TcpClient()) {
                // The connect is limited to 4 seconds by waiting on its handle; the ping is the
                // time until the connection is made, not a round trip of data.
                var ar = tc.BeginConnect(s.Host, s.Port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(4000)) { s.Error = "offline"; return; }
                tc.EndConnect(ar);
                s.Ping = (int)sw.ElapsedMilliseconds;
                tc.ReceiveTimeout = 4000; tc.SendTimeout = 4000;
                tc.NoDelay = true;
                var st = tc.GetStream();
                // The request is five fixed bytes: the protocol number first and 0x07 at the end.
                st.Write(new byte[] { NET_PROTO, 0, 0, 0, 0x07 }, 0, 5);
                byte[] head = ReadN(st, 5);
                // The first four bytes of the reply are read as a length and the fifth byte must
                // be 0x08. The length counts that fifth byte, so n = 30 leaves 29 bytes of text;
                // anything outside 1..4096 is rejected.
                int n = BitConverter.ToInt32(head, 0);
                if (head[4] != 0x08 || n < 1 || n > 4096) { s.Error = "not a BnB server"; return; }
                // Each line is split at the first '=' only, so values may contain '='. A repeated
                // key makes ToDictionary throw, which ends in "no answer".
                var map = Encoding.UTF8.GetString(ReadN(st, n - 1))
                           .Split('\n').Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                           .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
                string v;
                // Only the player's own entries take the server's name; listed entries keep the
                // name from the public list.
                if (map.TryGetValue("name", out v) && v.Length > 0 && !s.Listed) s.Name = v;
                int n2;
                s.Players = map.TryGetValue("players", out v) && int.TryParse(v, out n2) ? n2 : 0;
                s.Max     = map.TryGetValue("max", out v) && int.TryParse(v, out n2) ? n2 : 0;
                s.Proto   = map.TryGetValue("version", out v) && int.TryParse(v, out n2) ? n2 : 0;
                s.Password = map.TryGetValue("password", out v) && v == "1";
                s.Release = map.TryGetValue("release", out v) ? v : null;
                s.Up = true;
            }
        } catch (System.Net.Sockets.SocketException) {
            // Refused connections and other socket errors read as "offline"; every other failure,
            // including a cut reply, is logged and reads as "no answer".
            s.Error = "offline";
        } catch (Exception ex) {
            s.Error = "no answer";
            Log("server " + s.Shown + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Loops until exactly n bytes have arrived, because a network read may return less; a closed
    /// stream throws instead of returning a short buffer.
    /// </summary>
    static byte[] ReadN(Stream st, int n) {
        byte[] b = new byte[n];
        for (int got = 0; got < n;) { int k = st.Read(b, got, n - got); if (k <= 0) throw new IOException("closed"); got += k; }
        return b;
    }

    /// <summary>
    /// The selected server is queried again, so the protocol, release and password checks use its
    /// current state.
    /// </summary>
    async Task JoinSelected() {
        var srv = Selected;
        if (srv == null || busy) return;
        // connect to see the current state (that also catches a name change since we listed it)
        await Task.Run(() => Query(srv));
        // The list is redrawn so the fresh ping and status show up before any dialog.
        FillServers();
        if (!srv.Up) { Status(srv.Name + " is not answering (" + (srv.Error ?? "offline") + ").", Red); return; }
        // A different protocol blocks the join outright; a different mod release only asks, and a
        // missing or "?" release skips that question.
        if (srv.Proto != NET_PROTO) { MessageBox.Show(this, srv.Name + " runs a different version of the BnB connection. Check for updates, or the server needs updating.", Text); return; }
        if (manifest != null && srv.Release != null && srv.Release != "?" && srv.Release != manifest.Release &&
            MessageBox.Show(this, srv.Name + " runs BnB mod " + srv.Release + ", the newest is " + manifest.Release + ".\nMachines that one side does not have can go wrong. Join anyway?",
                            Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        string pw = "";
        // The password stays empty for an open server; cancelling the prompt returns null and
        // aborts the join.
        if (srv.Password) {
            pw = Ask("Password for " + srv.Name, "", true);
            if (pw == null) return;
        }
        await Play(true, new JoinTarget { Address = srv.Address, Password = pw, Name = srv.Name });
    }

    /// <summary>
    /// Listed entries are never removed, matching the disabled Remove button.
    /// </summary>
    void RemoveSelected() {
        var srv = Selected;
        if (srv == null || srv.Listed) return;
        servers.Remove(srv);
        SaveServers();
        FillServers();
    }

    /// <summary>
    /// Only the player's own entries are saved; listed ones come back from the server list.
    /// </summary>
    void SaveServers() {
        settings.Servers = servers.Where(s => !s.Listed).Select(s => new[] { s.Name, s.Address }).ToList();
        settings.Save();
    }

    /// <summary>
    /// A pasted web address is reduced to its host, and an address already in the list, ignoring
    /// case, is refused and returns false so no refresh runs.
    /// </summary>
    bool AddServerDialog() {
        string addr = Ask("Server address (name or IP, port 27777 unless you add :port)", "", false);
        if (string.IsNullOrWhiteSpace(addr)) return false;
        addr = addr.Trim();
        if (addr.StartsWith("http://") || addr.StartsWith("https://")) addr = new Uri(addr).Host;
        if (servers.Any(s => s.Address.Equals(addr, StringComparison.OrdinalIgnoreCase))) return false;
        servers.Add(new ServerEntry { Name = addr, Address = addr });
        SaveServers();
        FillServers();
        // The new entry was appended last, so after FillServers it is the last row, and it is
        // selected so the player can join it right away.
        lvServers.Items[lvServers.Items.Count - 1].Selected = true;
        return true;
    }

    /// <summary>
    /// Returns the typed text on OK and null on Cancel or close, which lets callers tell
    /// "cancelled" apart from an empty answer.
    /// </summary>
    string Ask(string prompt, string value, bool secret) {
        using (var f = new Form { Text = "BnB Dirt Town", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                                   StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(420, 120),
                                   BackColor = Bg, ForeColor = Fg, Font = this.Font, AutoScaleMode = AutoScaleMode.None }) {
            var lab = new Label { Text = prompt, AutoSize = false, Bounds = new Rectangle(14, 10, 392, 36), ForeColor = Fg };
            var box = new TextBox { Text = value, Bounds = new Rectangle(14, 48, 392, 24), BackColor = Panel2, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret };
            var ok  = new Button { Text = "OK",     DialogResult = DialogResult.OK,     Bounds = new Rectangle(226, 82, 86, 28), FlatStyle = FlatStyle.Flat, BackColor = Yellow, ForeColor = Color.Black };
            var no  = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(320, 82, 86, 28), FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = Fg };
            f.Controls.AddRange(new Control[] { lab, box, ok, no });
            f.AcceptButton = ok; f.CancelButton = no;
            // The dialog is also built at 96 DPI and scaled by hand like the main form, since its
            // AutoScaleMode is None.
            float sc = 1f; using (var g = f.CreateGraphics()) sc = g.DpiX / 96f;
            if (sc > 1.01f) f.Scale(new SizeF(sc, sc));
            return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
        }
    }

    // The file the game reads while starting: it names the server and when the launcher wrote it
    // (seconds since 1970), so an old one left over from a game that never started cannot force a join.
    void WriteJoinNote(JoinTarget j) {
        // The note uses the same file name that Launch deletes before every start.
        string path = Path.Combine(settings.GameDir, "dtm_join.txt");
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        // Written in UTF-8 without a byte order mark, as an [join] section with address, password
        // and time lines ended by CR LF.
        File.WriteAllText(path, "[join]\r\naddress=" + j.Address + "\r\npassword=" + j.Password + "\r\ntime=" + now + "\r\n", new System.Text.UTF8Encoding(false));
    }
}
}
