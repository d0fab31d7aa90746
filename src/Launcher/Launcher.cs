/*
 * Turns a server's JSON release description into a Manifest with absolute file addresses, and
 * rejects it when core fields are absent. It also reads and writes local settings as JSON. Parse
 * reads every field through helpers that tolerate missing keys. Settings.Load and Save use the
 * same four keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolbeFen
{
    internal class FileRef { public string Url, Sha256; public long Size; }

    internal class Manifest
    {
        public string Release, Date, Notes, GameBuild, ExeSha256, StockPackSha256, PackBodySha256, ModdedPackSha256;
        public long PackCut, StockPackSize;
        public FileRef Patch, Dll, LauncherFile;
        /// <summary>
        /// Empty, not null, when the release lists no old checksums.
        /// </summary>
        public List<string> OldDllSha256 = new List<string>();
        public string LauncherVersion;

        /// <summary>
        /// Missing or null gives null; other values pass through Convert.ToString, so 5 becomes
        /// "5".
        /// </summary>
        private static string S(Dictionary<string, object> d, string k)
        {
            object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null;
        }
        /// <summary>
        /// Missing or null gives 0; a non-numeric string makes Convert.ToInt64 throw.
        /// </summary>
        private static long L(Dictionary<string, object> d, string k)
        {
            object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToInt64(v) : 0;
        }
        /// <summary>
        /// Null unless the key holds a JSON object; a relative url is resolved against the release
        /// file's address.
        /// </summary>
        private static FileRef F(Dictionary<string, object> d, string k, Uri baseUri)
        {
            object v;
            if (!d.TryGetValue(k, out v) || !(v is Dictionary<string, object>)) return null;
            var o = (Dictionary<string, object>)v;
            return new FileRef { Url = new Uri(baseUri, S(o, "url")).ToString(), Sha256 = (S(o, "sha256") ?? "").ToUpperInvariant(), Size = L(o, "size") };
        }
        public static Manifest Parse(string json, Uri from)
        {
            // Allows input up to 16 << 20 = 16,777,216 characters; a non-object root makes the
            // cast below throw.
            var js = new JavaScriptSerializer { MaxJsonLength = 16 << 20 };
            var r = (Dictionary<string, object>)js.DeserializeObject(json);
            // Missing checksums become empty strings, not null, and all checksums are upper-cased
            // to one case.
            var m = new Manifest
            {
                Release = S(r, "release"), Date = S(r, "date"), Notes = S(r, "notes"),
                GameBuild = S(r, "game_build"),
                ExeSha256 = (S(r, "exe_sha256") ?? "").ToUpperInvariant(),
                StockPackSha256 = (S(r, "stock_pack_sha256") ?? "").ToUpperInvariant(),
                StockPackSize = L(r, "stock_pack_size"),
                PackCut = L(r, "pack_cut"),
                PackBodySha256 = (S(r, "pack_body_sha256") ?? "").ToUpperInvariant(),
                ModdedPackSha256 = (S(r, "modded_pack_sha256") ?? "").ToUpperInvariant(),
                Patch = F(r, "patch", from), Dll = F(r, "dll", from),
            };
            object lo;
            // Optional block: LauncherVersion and LauncherFile stay null without it; F reads url,
            // sha256 and size from this same block.
            if (r.TryGetValue("launcher", out lo) && lo is Dictionary<string, object>)
            {
                m.LauncherVersion = S((Dictionary<string, object>)lo, "version");
                m.LauncherFile = F(r, "launcher", from);
            }
            object old;
            if (r.TryGetValue("old_dll_sha256", out old) && old is object[])
                foreach (object o in (object[])old) m.OldDllSha256.Add(Convert.ToString(o).ToUpperInvariant());
            // Only these are required; a missing pack_cut reads as 0 and so rejects the release.
            if (m.Release == null || m.Patch == null || m.Dll == null || m.PackCut <= 0)
                throw new Exception("the release file on the server is incomplete");
            return m;
        }
    }

    internal class Settings
    {
        public string GameDir = "";
        public bool CloseOnLaunch = true;
        public Dictionary<string, string> HashCache = new Dictionary<string, string>();
        /// <summary>
        /// Two-string pairs; Load drops stored entries of any other length.
        /// </summary>
        public List<string[]> Servers = new List<string[]>();
        /// <summary>
        /// Not saved; it only tells Save where to write.
        /// </summary>
        public string Path;

        public static Settings Load(string path)
        {
            var s = new Settings { Path = path };
            // Any failure, such as a non-string hash value, is swallowed, leaving defaults plus
            // the fields already read.
            try
            {
                if (File.Exists(path))
                {
                    var d = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
                    object v;
                    if (d.TryGetValue("game_dir", out v) && v != null) s.GameDir = (string)v;
                    // Only a real JSON boolean counts, so the string "false" keeps the default
                    // true.
                    if (d.TryGetValue("close_on_launch", out v) && v is bool) s.CloseOnLaunch = (bool)v;
                    if (d.TryGetValue("hashes", out v) && v is Dictionary<string, object>)
                        foreach (var kv in (Dictionary<string, object>)v) s.HashCache[kv.Key] = (string)kv.Value;
                    if (d.TryGetValue("servers", out v) && v is object[])
                        foreach (object o in (object[])v)
                        {
                            var p = o as object[];
                            if (p != null && p.Length == 2) s.Servers.Add(new[] { Convert.ToString(p[0]), Convert.ToString(p[1]) });
                        }
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Rewrites the file with the keys Load reads; errors are ignored and not reported.
        /// </summary>
        public void Save()
        {
            try
            {
                var d = new Dictionary<string, object>
                {
                    { "game_dir", GameDir }, { "close_on_launch", CloseOnLaunch },
                    { "hashes", HashCache }, { "servers", Servers }
                };
                File.WriteAllText(Path, new JavaScriptSerializer().Serialize(d));
            }
            catch { }
        }
    }
}
