/*
 * Turns the JSON file list published with a build into a Manifest of ManifestFile entries. Each
 * entry holds a path relative to Game, a SHA-256 hash, a download URL and two numeric fields.
 * Paths get the platform separator and hashes are lower-cased while parsing, so later comparisons
 * can be plain string equality.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace MisfireLauncher {
    class ManifestFile {
        public string Path = "";     // relative to the Game folder
        public string Hash = "";     // lower-case SHA-256 of the file's content
        public string Url = "";      // where to fetch the file if we don't already have it
        public long Size;
        public long Packed;
    }

    class Manifest {
        public string Version = "";
        public int Launcher;         // launcher version this patch needs (0 = any)
        public string LauncherHash = "";
        public readonly List<ManifestFile> Files = new List<ManifestFile>();

        /// <summary>
        /// Throws when the JSON isn't an object or has no files array. It also throws when any
        /// entry lacks a path, a 64-character hash (32 bytes in hex) or a URL, so one broken entry
        /// rejects the whole manifest. Non-object items in the array are skipped.
        /// </summary>
        public static Manifest Parse(string json) {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> d = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) throw new Exception("The update manifest is unreadable.");
            Manifest m = new Manifest();
            m.Version = S(d, "version");
            m.LauncherHash = S(d, "launcherHash").ToLowerInvariant();
            object lv;
            // A missing or non-numeric launcher value leaves 0, meaning any launcher will do.
            if (d.TryGetValue("launcher", out lv) && lv != null) try { m.Launcher = Convert.ToInt32(lv); } catch { }
            IEnumerable files = d.ContainsKey("files") ? d["files"] as IEnumerable : null;
            if (files == null) throw new Exception("The update manifest lists no files.");
            foreach (object o in files) {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                if (f == null) continue;
                ManifestFile mf = new ManifestFile {
                    Path = S(f, "p").Replace('/', System.IO.Path.DirectorySeparatorChar),
                    Hash = S(f, "h").ToLowerInvariant(),
                    Url = S(f, "u"),
                    Size = L(f, "s"), Packed = L(f, "z")
                };
                if (mf.Path.Length == 0 || mf.Hash.Length != 64 || mf.Url.Length == 0)
                    throw new Exception("The update manifest has a broken entry.");
                m.Files.Add(mf);
            }
            return m;
        }

        static string S(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
        /// <summary>
        /// Missing, null or unconvertible numbers all read as 0.
        /// </summary>
        static long L(Dictionary<string, object> d, string k) { object v; if (!d.TryGetValue(k, out v) || v == null) return 0; try { return Convert.ToInt64(v); } catch { return 0; } }
    }
}
