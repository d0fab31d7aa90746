using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolbeFen.Tests
{
    /// <summary>
    /// A sample Steam library with the game, its release served over HTTP on 127.0.0.1 (pointed at
    /// through launcher.ini next to the test's exe), game servers on loopback, and a scratch
    /// LocalApplicationData.
    /// </summary>
    internal sealed class World : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly string GameExe = BuildGame();
        public readonly string Dir, Data, AppData, Lib, Game, Pack, Dll, Url;
        public readonly byte[] Stock, Modded, Patch, DllBytes;
        public readonly Dictionary<string, object> Manifest;
        public readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
        public bool Offline;
        public int ServerLists;
        readonly byte[] body = new byte[5000];
        public static readonly List<System.Windows.Forms.Timer> Timers = new List<System.Windows.Forms.Timer>();
        readonly HttpListener http = new HttpListener();
        readonly List<TcpListener> servers = new List<TcpListener>();
        readonly List<Form> forms = new List<Form>();

        public World()
        {
            Dir = Path.Combine(Path.GetTempPath(), "bbdt-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(Dir, "xdg");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            AppData = Path.Combine(Data, "BBDirtTown");   // the launcher's LocalApplicationData folder
            Lib = Path.Combine(Dir, "lib");
            Game = Path.Combine(Lib, "steamapps", "common", "Dirt Town");
            Pack = Path.Combine(Game, "data.pack");
            Dll = Path.Combine(Game, "version.dll");
            Directory.CreateDirectory(Game);
            File.Copy(GameExe, Path.Combine(Game, "dirttown.exe"));
            Acf("100");
            new Random(7).NextBytes(body);
            Stock = PackOf("DTPACK-stock-header-0001", "stock index");
            Modded = PackOf("DTPACK-bnb-mod-header-09", "modded index with BnB machines");
            Patch = Modded.Take(24).Concat(Modded.Skip(24 + body.Length)).ToArray();
            DllBytes = Encoding.ASCII.GetBytes("MZ BnB mod loader 0.9");
            File.WriteAllBytes(Pack, Stock);
            Manifest = new Dictionary<string, object>
            {
                { "release", "0.9" }, { "date", "2026-12-01" }, { "notes", "new machines\\nfaster joins" }, { "game_build", "100" },
                { "exe_sha256", Sha(File.ReadAllBytes(GameExe)).ToLowerInvariant() }, { "stock_pack_sha256", Sha(Stock) },
                { "stock_pack_size", Stock.Length }, { "pack_cut", 24 + body.Length },
                { "pack_body_sha256", Sha(Stock.Skip(24).Take(body.Length).ToArray()) }, { "modded_pack_sha256", Sha(Modded) },
                { "patch", Serve("data.pack.patch", Patch) }, { "dll", Serve("version.dll", DllBytes) },
                { "old_dll_sha256", new[] { Sha(Encoding.ASCII.GetBytes("MZ BnB mod loader 0.8")) } },
            };
            Served["servers.json"] = Encoding.UTF8.GetBytes("[]");
            int port = FreePort();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Task.Run(async () =>
            {
                try { while (true) { var c = await http.GetContextAsync(); try { Answer(c); } catch { } } }
                catch { }   // closed
            });
            Url = "http://127.0.0.1:" + port + "/dt/manifest.json";
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini"), "url=" + Url + "\n");
            // a dialog no test answers is closed after a few seconds, so that the test fails instead of hanging
            var open = new HashSet<Form>();
            var guard = new System.Windows.Forms.Timer { Interval = 3000 };
            guard.Tick += (s, e) => { foreach (Form d in Application.OpenForms.Cast<Form>().Where(d => !(d is LauncherForm) && !open.Add(d)).ToList()) d.Close(); };
            guard.Start();
            Timers.Add(guard);
        }

        /// <summary>
        /// A data.pack with the sample body between a 24-byte header and an index tail.
        /// </summary>
        public byte[] PackOf(string head, string tail) { return Encoding.ASCII.GetBytes(head).Concat(body).Concat(Encoding.ASCII.GetBytes(tail)).ToArray(); }

        public static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", ""); }

        public void Acf(string build)
        {
            File.WriteAllText(Path.Combine(Lib, "steamapps", "appmanifest_5275590.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"5275590\"\n\t\"buildid\"\t\t\"" + build + "\"\n}\n");
        }

        public Dictionary<string, object> Serve(string name, byte[] data)
        {
            Served[name] = data;
            return new Dictionary<string, object> { { "url", name }, { "sha256", Sha(data) }, { "size", data.Length } };
        }

        void Answer(HttpListenerContext c)
        {
            string name = c.Request.Url.AbsolutePath.Substring(4);
            if (name == "servers.json") ServerLists++;
            byte[] b = name == "manifest.json" ? Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Manifest)) : Served.ContainsKey(name) ? Served[name] : null;
            c.Response.StatusCode = Offline || b == null ? 404 : 200;
            if (c.Response.StatusCode == 200) c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// A game server on loopback answering the launcher's query with the given lines; kind is
        /// the reply's fifth byte, and a cut reply promises more bytes than it sends.
        /// </summary>
        public string GameServer(string lines, byte kind = 0x08, bool cut = false)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            servers.Add(l);
            byte[] text = Encoding.UTF8.GetBytes(lines.Replace(';', '\n'));
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var c = l.AcceptTcpClient())
                        {
                            var s = c.GetStream();
                            var req = new byte[5];
                            for (int got = 0; got < 5;) got += s.Read(req, got, 5 - got);
                            if (req.SequenceEqual(new byte[] { 1, 0, 0, 0, 7 }))
                            {
                                s.Write(BitConverter.GetBytes(text.Length + 1 + (cut ? 50 : 0)), 0, 4);
                                s.WriteByte(kind);
                                s.Write(text, 0, text.Length);
                            }
                        }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return "127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
        }

        /// <summary>
        /// The form as Main makes and shows it, once the work its start does has ended: the release
        /// checked, the game inspected, the server list fetched and every server probed.
        /// </summary>
        public LauncherForm Form(params string[] args)
        {
            var f = new LauncherForm(args);
            forms.Add(f);
            int fetched = ServerLists;
            f.Show();
            var lv = (ListView)f.Get("lvServers");
            int calm = 0;
            Ui.Pump(() => (calm = ServerLists > fetched && !(bool)f.Get("busy") && lv.Items.Count == ((List<ServerEntry>)f.Get("servers")).Count
                                  && lv.Items.Cast<ListViewItem>().All(i => i.SubItems[4].Text != "...") ? calm + 1 : 0) > 40);
            return f;
        }

        public string Log { get { return File.ReadAllText(Path.Combine(AppData, "launcher.log")); } }
        public Settings Settings { get { return Settings.Load(Path.Combine(AppData, "settings.json")); } }
        public string PackSha { get { return Sha(File.ReadAllBytes(Pack)); } }

        /// <summary>
        /// A copy of the built launcher in a scratch folder, with its launcher.ini.
        /// </summary>
        public string CopyLauncher()
        {
            string exe = Path.Combine(Dir, "app", "BBDirtTownLauncher.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BBDirtTownLauncher.exe"), exe);
            File.WriteAllText(Path.Combine(Dir, "app", "launcher.ini"), "url=" + Url + "\n");
            return exe;
        }

        /// <summary>
        /// Runs the launcher under Mono as a user starts it; returns what it and the game printed.
        /// </summary>
        public static string Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            if (!p.WaitForExit(90000)) p.Kill();
            return p.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            foreach (var t in Timers) t.Dispose();
            Timers.Clear();
            foreach (var f in forms) if (!f.IsDisposed) f.Dispose();
            http.Close();
            foreach (var l in servers) l.Stop();
            GameStopped();
            try { Directory.Delete(Dir, true); } catch { }
        }

        /// <summary>
        /// Whether a game stand-in is up, ended here so that the next test starts clean.
        /// </summary>
        public static bool GameStopped()
        {
            var ps = Process.GetProcessesByName("dirttown");
            foreach (var p in ps) try { p.Kill(); p.WaitForExit(); } catch { }
            return ps.Length == 0;
        }

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "dirttown.c"))) d = Path.GetDirectoryName(d);
            return d;
        }

        static string BuildGame()
        {
            string exe = Path.Combine(Path.GetTempPath(), "bbdt-game-" + Process.GetCurrentProcess().Id, "dirttown.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            Process.Start("cc", "-o \"" + exe + "\" \"" + Path.Combine(Root, "stubs", "dirttown.c") + "\"").WaitForExit();
            return exe;
        }
    }

    /// <summary>
    /// Reaches the form's private members by name, and pumps window messages while its tasks run
    /// and while the test answers its dialogs.
    /// </summary>
    internal static class Ui
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static object Get(this object o, string name)
        {
            var t = o as Type ?? o.GetType();
            var f = t.GetField(name, Any);
            return f != null ? f.GetValue(o) : t.GetProperty(name, Any).GetValue(o);
        }

        public static void Set(this object o, string name, object v) { o.GetType().GetField(name, Any).SetValue(o, v); }

        public static string Label(this LauncherForm f, string name) { return ((Control)f.Get(name)).Text; }

        /// <summary>
        /// Calls a method (a static one through its Type), and when it returns a task, pumps until it ends.
        /// </summary>
        public static object Do(this object o, string name, params object[] args)
        {
            var t = o as Type ?? o.GetType();
            object r;
            var m = t.GetMethods(Any | BindingFlags.DeclaredOnly).Single(x => x.Name == name && x.GetParameters().Length == args.Length);
            try { r = m.Invoke(o is Type ? null : o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            var task = r as Task;
            if (task == null) return r;
            Pump(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
            return null;
        }

        public static void Pump(Func<bool> done, int seconds = 60)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Answers every dialog that opens while it is in force as a user would: types the text
        /// into its box and presses the button. Returns the texts each dialog showed.
        /// </summary>
        public static List<string> Answer(string button, string type = null)
        {
            var seen = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form d in Application.OpenForms.Cast<Form>().ToList())
                {
                    var ok = All(d).OfType<Button>().FirstOrDefault(b => b.Text == button);
                    if (d is LauncherForm || !d.Visible || ok == null) continue;
                    var msg = d.GetType().GetField("msgbox_text", Any);
                    seen.Add(msg != null ? (string)msg.GetValue(d) : string.Join(" ", All(d).Select(c => c.Text)));
                    var box = All(d).OfType<TextBox>().FirstOrDefault();
                    if (box != null && type != null) box.Text = type;
                    ok.PerformClick();
                }
            };
            timer.Start();
            World.Timers.Add(timer);
            return seen;
        }

        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
    }
}
