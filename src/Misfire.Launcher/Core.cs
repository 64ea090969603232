/*
 * Finds, downloads, installs, repairs, moves and starts the game, working on the folders named by
 * LauncherConfig. Latest asks the GitHub releases API for the newest release, and ParseRelease
 * reduces the answer to a ReleaseInfo. Install then hands it to Patcher when a tag is already
 * recorded and a manifest is attached. Otherwise it streams the zip to a temporary file, checks
 * its SHA-256, and swaps it into the Game folder through a staging folder. The installed tag is
 * kept in the state file and counts only while FindExe still finds a game executable. Long steps
 * report through a Progress callback, and Install and Repair also accept a cancel function.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MisfireLauncher {
    // One published release, trimmed down to what the launcher actually uses.
    class ReleaseInfo {
        public string Tag = "";
        public string Name = "";
        public string Notes = "";
        public string AssetName = "";
        public string AssetUrl = "";   // empty when no zip build is attached
        public string Digest = "";     // "sha256:..." when GitHub provides one
        /// <summary>
        /// Asset size in bytes as reported by the API; stays 0 when absent.
        /// </summary>
        public long Size;
        public string ManifestUrl = ""; // patch manifest this build ships, or "" if none
        public string LauncherUrl = ""; // the Misfire-Launcher.exe this build carries
        /// <summary>
        /// Display name: the release title, or the tag when the title is empty.
        /// </summary>
        public string Pretty { get { return Name.Length > 0 ? Name : Tag; } }
    }

    static class Core {
        // Bump when this launcher build's behaviour changes; manifests can require
        // a newer launcher before anyone patches against files it doesn't know.
        public const int LauncherVersion = 2;

        // GitHub wants a User-Agent on every API call.
        public const string UserAgent = "MisfireLauncher/2.0";

        public static void InitNet() {
            // Enables TLS 1.2 and 1.1 for every later request; if setting them throws, the error
            // is swallowed so startup carries on.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11; }
            catch { }
            // Allows up to 8 parallel connections per host.
            ServicePointManager.DefaultConnectionLimit = 8;
        }

        // ------------------------------------------------------------------ state

        public static string InstalledTag() {
            // Returns the trimmed first line of the state file, but only when FindExe also finds a
            // game executable. A missing file, a blank first line, a missing game or any read
            // error all give null, which Install treats as nothing installed.
            try {
                if (!File.Exists(LauncherConfig.StateFile)) return null;
                string[] l = File.ReadAllLines(LauncherConfig.StateFile);
                if (l.Length == 0 || string.IsNullOrEmpty(l[0].Trim())) return null;
                return FindExe() != null ? l[0].Trim() : null;
            } catch { return null; }
        }

        /// <summary>
        /// Prefers ExeName in the Game folder; otherwise takes the first top-level .exe that isn't
        /// Unity's crash handler, so a renamed game executable is still found. Returns null when
        /// the folder is missing, holds no candidate or can't be listed.
        /// </summary>
        public static string FindExe() {
            try {
                if (!Directory.Exists(LauncherConfig.GameDir)) return null;
                string preferred = Path.Combine(LauncherConfig.GameDir, LauncherConfig.ExeName);
                if (File.Exists(preferred)) return preferred;
                foreach (string p in Directory.GetFiles(LauncherConfig.GameDir, "*.exe", SearchOption.TopDirectoryOnly)) {
                    string n = Path.GetFileName(p);
                    if (n.StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase)) continue;
                    return p;
                }
            } catch { }
            return null;
        }

        // ------------------------------------------------------------------ GitHub

        // Latest published GitHub release, or null if the repo has none yet.
        public static ReleaseInfo Latest() {
            // Built from three config values, so launcher.cfg can point the launcher at another
            // repository or API host.
            string url = LauncherConfig.Api + "/repos/" + LauncherConfig.Owner + "/" + LauncherConfig.Repo + "/releases/latest";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Accept = "application/vnd.github+json";
            // 15 s timeout, so an unreachable API fails rather than blocking the caller
            // indefinitely.
            req.Timeout = 15000;
            try {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return ParseRelease(sr.ReadToEnd());
            } catch (WebException e) {
                // A 404 means the repository has no published release yet and becomes null. A 403
                // becomes a readable rate-limit message. Every other failure, including a timeout
                // with no response, is rethrown unchanged.
                HttpWebResponse r = e.Response as HttpWebResponse;
                if (r != null && r.StatusCode == HttpStatusCode.NotFound) return null;
                if (r != null && r.StatusCode == HttpStatusCode.Forbidden)
                    throw new Exception("GitHub is rate limiting this connection. Try again in a little while.");
                throw;
            }
        }

        /// <summary>
        /// Returns null when the JSON isn't an object. Otherwise copies tag, name and notes, then
        /// walks the assets. manifest.json and Misfire-Launcher.exe only record their URLs. The
        /// first .zip becomes the pick, and a later .zip whose name contains AssetHint replaces it
        /// and ends the scan.
        /// </summary>
        public static ReleaseInfo ParseRelease(string json) {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // Lifts the serializer's default length limit so long release notes don't make parsing
            // throw.
            ser.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> d = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) return null;

            ReleaseInfo r = new ReleaseInfo();
            r.Tag = Str(d, "tag_name");
            r.Name = Str(d, "name");
            r.Notes = Str(d, "body");

            IEnumerable assets = d.ContainsKey("assets") ? d["assets"] as IEnumerable : null;
            Dictionary<string, object> pick = null;
            if (assets != null) {
                foreach (object o in assets) {
                    Dictionary<string, object> a = o as Dictionary<string, object>;
                    if (a == null) continue;
                    string name = Str(a, "name");
                    if (name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase)) {
                        r.ManifestUrl = Str(a, "browser_download_url");
                        continue;
                    }
                    if (name.Equals("Misfire-Launcher.exe", StringComparison.OrdinalIgnoreCase)) {
                        r.LauncherUrl = Str(a, "browser_download_url");
                        continue;
                    }
                    // Only zips are build candidates; the first one seen stays the choice when no
                    // hint is set or none matches.
                    if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                    if (pick == null) pick = a;
                    // Example: with AssetHint "win", assets Linux.zip then Misfire-win.zip pick
                    // the second; with no hint, Linux.zip is kept.
                    if (LauncherConfig.AssetHint.Length > 0 && name.IndexOf(LauncherConfig.AssetHint, StringComparison.OrdinalIgnoreCase) >= 0) {
                        pick = a;
                        break;
                    }
                }
            }
            // A tagged release is still returned without a zip, so its ManifestUrl can drive a
            // patch; an untagged one gives null.
            if (pick == null) return r.Tag.Length > 0 ? r : null;   // no zip build attached

            r.AssetName = Str(pick, "name");
            r.AssetUrl = Str(pick, "browser_download_url");
            // Copied verbatim; Download checks it only when it starts with "sha256:".
            r.Digest = Str(pick, "digest");
            object sz;
            // Size stays 0 when missing or not numeric; Download uses it only when the server
            // sends no length.
            if (pick.TryGetValue("size", out sz) && sz != null) {
                try { r.Size = Convert.ToInt64(sz); } catch { }
            }
            return r;
        }

        /// <summary>
        /// Missing keys and JSON nulls both read as the empty string, so callers test Length rather
        /// than null.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k) {
            object v;
            return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        // ------------------------------------------------------------------ install

        public delegate void Progress(string stage, double frac);   // frac < 0 = indeterminate

        // Prefer the no-full-download patch path when one exists for the player's
        // version; otherwise (or on error) fall back to the small zip download.
        public static void Install(ReleaseInfo rel, Progress prog, Func<bool> cancelled) {
            // A release must carry either a zip or a manifest to be installable at all.
            if (rel == null || (rel.AssetUrl.Length == 0 && rel.ManifestUrl.Length == 0))
                throw new Exception("That release has no build attached yet.");
            Directory.CreateDirectory(LauncherConfig.InstallDir);
            // Patching is tried only over a recognised install (InstalledTag non-null) and only
            // when the release has a manifest; a fresh install always takes the zip route.
            if (InstalledTag() != null && rel.ManifestUrl.Length > 0) {
                try {
                    // True means the patch finished; false falls through to the zip download.
                    if (Patcher.TryPatch(rel, prog, cancelled)) return;
                    // not patchable from here (e.g. that build was published without a manifest)
                } catch (OperationCanceledException) {
                    // Cancellation is never turned into a fallback download.
                    throw;
                } catch (Exception pe) {
                    // With no zip to fall back on, the patch error itself reaches the caller.
                    if (rel.AssetUrl.Length == 0) throw;
                    prog("Patch failed (" + pe.Message + "). Downloading the full build", -1);
                    // Pauses 1.5 s after showing the failure, before download progress messages
                    // follow it.
                    Thread.Sleep(1500);
                }
            }
            if (rel.AssetUrl.Length == 0) throw new Exception("That release has no full build attached.");
            // Fixed temporary name inside the install folder; the finally block removes it after
            // success, failure or cancel.
            string zip = Path.Combine(LauncherConfig.InstallDir, "download.tmp");
            try {
                Download(rel, zip, prog, cancelled);
                // Download returns quietly when cancelled mid-stream and leaves a partial file.
                // This check turns that into OperationCanceledException before anything is
                // unpacked.
                if (cancelled()) throw new OperationCanceledException();
                InstallFromZip(zip, rel.Tag, prog);
            } finally {
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            }
        }

        // Repair: check the files we have against the published list and only
        // pull what is missing or wrong. Same code as a patch.
        public static void Repair(ReleaseInfo rel, Progress prog, Func<bool> cancelled) {
            // Repair depends entirely on the manifest's file list.
            if (rel == null || rel.ManifestUrl.Length == 0)
                throw new Exception("Repair needs a newer published build (one with a file list).");
            Patcher.ForgetIndex();                 // trust nothing: re-verify every file by hashing
            // The copy passed to Install has no ManifestUrl, so Install skips the patch attempt
            // and goes straight to the full zip.
            if (!Patcher.TryPatch(rel, prog, cancelled)) {
                // Nothing pinned to verify against (very old install): reinstall.
                Install(new ReleaseInfo { Tag = rel.Tag, Name = rel.Name,
                                          AssetUrl = rel.AssetUrl, Digest = rel.Digest, Size = rel.Size },
                        prog, cancelled);
            }
        }

        /// <summary>
        /// Streams the asset into dest while hashing the same bytes with SHA-256, so the file never
        /// has to be read a second time.
        /// </summary>
        static void Download(ReleaseInfo rel, string dest, Progress prog, Func<bool> cancelled) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(rel.AssetUrl);
            req.UserAgent = UserAgent;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.AllowAutoRedirect = true;   // github.com -> objects.githubusercontent.com

            SHA256 sha = SHA256.Create();
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                // Content-Length is used first. When the server sends none (-1), the API's size is
                // used instead. With neither, progress is indeterminate and the length check is
                // skipped.
                long total = resp.ContentLength > 0 ? resp.ContentLength : rel.Size;
                long got = 0;
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    byte[] buf = new byte[81920];
                    int n;
                    DateTime lastUi = DateTime.MinValue;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                        // Cancelling returns from the whole method without the length or hash
                        // checks; the caller must test cancelled() afterwards.
                        if (cancelled()) return;
                        dst.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                        got += n;
                        // Progress is reported at most about every 60 ms rather than once per 80
                        // KB chunk.
                        if ((DateTime.UtcNow - lastUi).TotalMilliseconds > 60) {
                            lastUi = DateTime.UtcNow;
                            prog("Downloading  " + Mb(got) + (total > 0 ? " / " + Mb(total) : ""),
                                 total > 0 ? (double)got / total : -1);
                        }
                    }
                }
                // A connection that closes early ends the read loop normally, so the byte count is
                // compared with the expected total.
                if (total > 0 && got != total)
                    throw new Exception("The download was cut short. Check your connection and try again.");
            }
            // Finishes the incremental hash; sha.Hash is only available after this call.
            sha.TransformFinalBlock(new byte[0], 0, 0);

            // Skipped when no sha256 digest was published. Otherwise the 7-character prefix is
            // dropped, and the rest, trimmed and lower-cased, must equal the computed hash as
            // lower-case hex with the dashes removed.
            if (rel.Digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) {
                string want = rel.Digest.Substring(7).Trim().ToLowerInvariant();
                string have = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                if (want != have) throw new Exception("The download was corrupted (checksum mismatch). Try again.");
            }
            prog("Downloaded", 1);
        }

        /// <summary>
        /// Unpacks into a fresh staging folder and checks it holds a game. It then swaps the folder
        /// in for Game by renaming, keeping the old Game as Game.old until the swap succeeds. The
        /// tag is written to the state file only after the new files are in place.
        /// </summary>
        public static void InstallFromZip(string zip, string tag, Progress prog) {
            Directory.CreateDirectory(LauncherConfig.InstallDir);
            string staging = Path.Combine(LauncherConfig.InstallDir, "staging");
            // Leftovers from an interrupted install are cleared so stale files can't mix into the
            // new build.
            if (Directory.Exists(staging)) DeleteDir(staging);
            Directory.CreateDirectory(staging);
            // The trailing separator makes the prefix test exact: a path under a sibling such as
            // staging2 doesn't count as inside staging.
            string stageFull = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;

            using (ZipArchive ar = ZipFile.OpenRead(zip)) {
                long total = 0, done = 0;
                foreach (ZipArchiveEntry e in ar.Entries) total += e.Length;
                // Avoids dividing by zero when every entry is empty.
                if (total <= 0) total = 1;
                foreach (ZipArchiveEntry e in ar.Entries) {
                    if (string.IsNullOrEmpty(e.Name)) continue;   // folder entry
                    // Zip names use '/'; GetFullPath collapses any ".." so the containment check
                    // below sees the real target.
                    string dest = Path.GetFullPath(Path.Combine(staging, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // never unzip outside the staging folder
                    if (!dest.StartsWith(stageFull, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Overwrite is on, so if a path appears twice the later entry wins.
                    e.ExtractToFile(dest, true);
                    done += e.Length;
                    prog("Unpacking", (double)done / total);
                }
            }

            // Release builds zip a root folder ("MisfireBuild/Misfire.exe").
            // Unwrap single-folder wrappers; bail if there's no game in the zip at all.
            string src = staging;
            // Example: if staging's only content is the folder MisfireBuild, src moves to
            // staging/MisfireBuild. The next hop then stops because that level has files. At most
            // two wrapper levels are unwrapped.
            for (int hop = 0; hop < 2; hop++) {
                string[] subs = Directory.GetDirectories(src);
                string[] files = Directory.GetFiles(src);
                if (files.Length == 0 && subs.Length == 1) { src = subs[0]; continue; }
                break;
            }
            // Only the chosen level is searched, not subfolders, and the Unity crash handler alone
            // doesn't count as a game.
            bool hasExe = false;
            foreach (string p in Directory.GetFiles(src, "*.exe"))
                if (!Path.GetFileName(p).StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase))
                    hasExe = true;
            // Staging is removed before throwing, so a bad zip leaves the existing install
            // untouched.
            if (!hasExe) { DeleteDir(staging); throw new Exception("That build doesn't contain a game .exe. Re-zip the build folder and publish it again."); }

            prog("Installing", 1);
            // Refuses to swap folders while the installed game is running.
            CheckNotRunning();

            string backup = Path.Combine(LauncherConfig.InstallDir, "Game.old");
            // Clears a backup left by an earlier failed run, since Directory.Move needs a target
            // that doesn't exist yet.
            if (Directory.Exists(backup)) DeleteDir(backup);
            if (Directory.Exists(LauncherConfig.GameDir)) {
                try { Directory.Move(LauncherConfig.GameDir, backup); }
                catch { throw new Exception("Couldn't replace the old files. Close Misfire (and anything using its folder) and try again."); }
            }
            try { Directory.Move(src, LauncherConfig.GameDir); }
            catch {
                // If the new folder can't be moved in, the old Game folder is put back from the
                // backup before the error is raised.
                try { if (Directory.Exists(backup)) Directory.Move(backup, LauncherConfig.GameDir); } catch { }
                throw new Exception("Couldn't move the new version into place.");
            }
            // A failed write is ignored; the state file then keeps whatever it held before.
            try { File.WriteAllText(LauncherConfig.StateFile, tag + "\n"); } catch { }
            Patcher.ForgetIndex();       // old index (if any) described the files we just replaced
            // Cleanup failures are ignored; the next install deletes Game.old and staging before
            // using them.
            try { DeleteDir(backup); } catch { }
            try { DeleteDir(staging); } catch { }
        }

        /// <summary>
        /// Throws if any process with the game executable's name runs from the Game folder. A
        /// process whose path can't be read is assumed to be the game. Only
        /// InvalidOperationException is swallowed, so the "still running" error reaches the caller.
        /// </summary>
        public static void CheckNotRunning() {
            try {
                string exe = FindExe();
                if (exe == null) return;
                string name = Path.GetFileNameWithoutExtension(exe);
                foreach (Process p in Process.GetProcessesByName(name)) {
                    string path = null;
                    try { path = p.MainModule.FileName; } catch { }
                    if (path == null || path.StartsWith(LauncherConfig.GameDir, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Misfire is still running. Close it, then try again.");
                }
            } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Clears attributes on every file first, because Directory.Delete refuses read-only files.
        /// Then it tries up to 4 times, 250 ms apart, to get past short-lived locks. The fourth
        /// failure is rethrown.
        /// </summary>
        public static void DeleteDir(string d) {
            for (int attempt = 0; attempt < 4; attempt++) {
                try {
                    foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                        try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                    Directory.Delete(d, true);
                    return;
                } catch {
                    if (attempt == 3) throw;
                    Thread.Sleep(250);
                }
            }
        }
        // Given the folder the player picked in a "Browse" dialog, where does the
        // game actually live? Picking (or typing) ".../Misfire" means the game itself;
        // picking anything else (say the Desktop or a drive) puts a "Misfire"
        // folder inside it, so nothing of theirs gets deleted or cluttered.
        public static string InstallDirFor(string parent) {
            string p = Path.GetFullPath(parent);
            // A drive root keeps its separator, since "D:" alone would mean that drive's current
            // folder. Examples: "D:\Games\Misfire\" gives "D:\Games\Misfire", and "D:\" gives
            // "D:\Misfire" because a root has no file name.
            if (p != Path.GetPathRoot(p)) p = p.TrimEnd(Path.DirectorySeparatorChar);
            return Path.GetFileName(p).Equals("Misfire", StringComparison.OrdinalIgnoreCase)
                 ? p : Path.Combine(p, "Misfire");
        }

        // Move the whole install (game + saves + tools) to another folder.
        // Across drives it copies before it deletes, so the old copy only goes
        // once the new one is complete.
        public static void MoveInstall(string newDir, Progress prog) {
            // Both paths are normalised and trimmed so the equality and nesting checks compare
            // like with like.
            string oldDir = Path.GetFullPath(LauncherConfig.InstallDir).TrimEnd(Path.DirectorySeparatorChar);
            newDir = Path.GetFullPath(newDir).TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase)) return;
            // A destination inside the current install folder is refused.
            if (newDir.StartsWith(oldDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Pick a folder outside the current install folder.");

            string oldGame = Path.Combine(oldDir, "Game");
            bool had = Directory.Exists(oldGame);
            if (!had) {                                     // nothing installed yet: just point at the new place
                Directory.CreateDirectory(newDir);
                LauncherConfig.SaveInstallDir(newDir);
                return;
            }

            // Refuses to move the files while the game is running from the old folder.
            CheckNotRunning();
            string newGame = Path.Combine(newDir, "Game");
            // A non-empty target Game folder is refused so nothing already there is overwritten.
            if (Directory.Exists(newGame) && Directory.GetFileSystemEntries(newGame).Length > 0)
                throw new Exception("That folder already has a Misfire game in it. Pick an empty folder.");

            // The total byte count drives both the free-space check and the copy progress.
            long size = 0;
            foreach (string s in Directory.GetFiles(oldGame, "*", SearchOption.AllDirectories))
                size += new FileInfo(s).Length;

            Directory.CreateDirectory(newDir);
            if (Directory.Exists(newGame)) Directory.Delete(newGame);   // empty, or it'd block the copy/move

            // Same drive root means a plain rename; different roots need copy-then-delete, because
            // Directory.Move can't cross volumes.
            bool sameVolume = string.Equals(Path.GetPathRoot(oldDir), Path.GetPathRoot(newDir),
                                            StringComparison.OrdinalIgnoreCase);
            if (sameVolume) {
                prog("Moving the game", -1);
                try { Directory.Move(oldGame, newGame); }
                catch (Exception e) { throw new Exception("Couldn't move the game (" + e.Message + "). Close anything using its folder and try again."); }
            } else {
                // copy, verify, then remove
                long free = new DriveInfo(Path.GetPathRoot(newDir)).AvailableFreeSpace;
                // Requires 200 MB of headroom beyond the game's size; for example, a 3,000 MB game
                // needs more than 3,200 MB free.
                if (free < size + 200L * 1024 * 1024)
                    throw new Exception("Not enough space on " + Path.GetPathRoot(newDir) + " (needs " + Mb(size) + ").");
                long done = 0;
                try {
                    foreach (string src in Directory.GetFiles(oldGame, "*", SearchOption.AllDirectories)) {
                        // The relative path comes from cutting oldGame and its separator off the
                        // front, so oldGame\Data\a.bin becomes newGame\Data\a.bin.
                        string dst = Path.Combine(newGame, src.Substring(oldGame.Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        // The callback reports bytes of the current file only. Adding done (bytes
                        // of finished files) gives overall progress, and Math.Max avoids dividing
                        // by zero for an empty game.
                        CopyFile(src, dst, delegate (long n) {
                            prog("Moving the game  " + Mb(done + n) + " / " + Mb(size),
                                 (double)(done + n) / Math.Max(1, size));
                        });
                        done += new FileInfo(src).Length;
                    }
                } catch (Exception e) {
                    // A failed copy removes the partial new Game, leaving the old one as the only
                    // copy.
                    try { DeleteDir(newGame); } catch { }
                    throw new Exception("Couldn't copy the game (" + e.Message + "). It is still in the old folder.");
                }
                prog("Removing the old copy", 1);
                // Reached only after every file copied in full; a failure to delete the old copy
                // is ignored.
                try { DeleteDir(oldGame); } catch { }
            }

            // the small files come along too (update memory, update index)
            foreach (string f in new string[] { "installed.txt", "files.idx" }) {
                string from = Path.Combine(oldDir, f), to = Path.Combine(newDir, f);
                // An existing file at the target is replaced; a failure on one file is ignored and
                // doesn't stop the move.
                try { if (File.Exists(from)) { if (File.Exists(to)) File.Delete(to); File.Move(from, to); } } catch { }
            }
            // and leftovers from a half-finished patch or older build stop being rollback targets
            foreach (string f in new string[] { "staging", "patch", "patch-backup", "Game.old" }) {
                try { string p = Path.Combine(oldDir, f); if (Directory.Exists(p)) DeleteDir(p); } catch { }
            }
            // The old install folder itself is removed only if nothing else, such as saves or
            // tools, is left in it.
            try { if (Directory.Exists(oldDir) && Directory.GetFileSystemEntries(oldDir).Length == 0) Directory.Delete(oldDir); } catch { }
            // Saved last, so an exception earlier leaves the launcher pointing at the old folder.
            LauncherConfig.SaveInstallDir(newDir);
        }

        /// <summary>
        /// Copies with 1 MiB buffers and reports this file's bytes so far about every 60 ms. It
        /// fails if the written length differs from the source's.
        /// </summary>
        static void CopyFile(string from, string to, Action<long> progress) {
            using (FileStream src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (FileStream dst = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
                byte[] buf = new byte[1 << 20];
                long read = 0;
                int n;
                DateTime last = DateTime.MinValue;
                while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                    dst.Write(buf, 0, n);
                    read += n;
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 60) { last = DateTime.UtcNow; progress(read); }
                }
                if (dst.Length != src.Length) throw new IOException("short copy of " + Path.GetFileName(from));
            }
            // Set after both streams are closed, so no later write or close can change the copied
            // timestamp.
            File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
        }

        public static void OpenInstallFolder() {
            // Falls back from Game to the install folder to its parent, so something opens even
            // before anything is installed.
            string target = Directory.Exists(LauncherConfig.GameDir) ? LauncherConfig.GameDir
                          : Directory.Exists(LauncherConfig.InstallDir) ? LauncherConfig.InstallDir
                          : Path.GetDirectoryName(LauncherConfig.InstallDir);
            // Quotes the path so a folder with spaces is passed as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = true });
        }

        public static void Launch() {
            string exe = FindExe();
            if (exe == null) throw new Exception("The game files are missing. Click Install.");
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            // Runs the game with its own folder as working directory, so paths relative to the
            // executable resolve.
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            psi.UseShellExecute = false;
            Process.Start(psi);
        }

        /// <summary>
        /// Binary megabytes with one decimal; for example, 5242880 bytes gives "5.0 MB".
        /// </summary>
        static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }
    }
}
