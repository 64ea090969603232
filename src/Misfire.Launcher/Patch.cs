using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MisfireLauncher
{
    // Delta updates. Instead of re-downloading the whole game every time something changes,
    // we diff the installed files against the build manifest (size + SHA-256 each) and fetch
    // only what's new or changed, shipped as individually-gzipped per-file blobs.
    //
    // Safety model:
    //   1. Everything is verified: each blob is hashed on the way down and must match the
    //      manifest before anything is allowed to replace the install.
    //   2. Replaced files and files that are no longer part of the build are moved aside into
    //      a backup folder first. If anything fails mid-swap the backup is restored.
    //   3. When a patch would be nearly as large as the whole build, the full install is used.
    internal static class Patcher
    {
        // Beyond roughly this fraction of the build, a patch is no cheaper than a full
        // download and carries all the risk — the full verified install takes over.
        private const double MaxPatchShare = 0.75;

        private static string IndexFile
        {
            get { return Path.Combine(LauncherConfig.InstallDir, "files.idx"); }
        }

        private static string PatchDir
        {
            get { return Path.Combine(LauncherConfig.InstallDir, "patch"); }
        }

        private static string BackupDir
        {
            get { return Path.Combine(LauncherConfig.InstallDir, "patch-backup"); }
        }

        private static WebResponse Open(string url, int timeout)
        {
            var r = WebRequest.Create(url);
            r.Timeout = timeout;
            var http = r as HttpWebRequest;
            if (http != null)
            {
                http.UserAgent = Core.UserAgent;
                http.ReadWriteTimeout = timeout;
                http.AllowAutoRedirect = true;
            }
            return r.GetResponse();
        }

        public static Manifest Fetch(ReleaseInfo rel)
        {
            if (rel == null || rel.ManifestUrl.Length == 0) return null;
            using (var resp = Open(rel.ManifestUrl, 20000))
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return Manifest.Parse(sr.ReadToEnd());
        }

        // Apply a delta to an existing install. Returns true once the installed files are a
        // verified copy of rel's build; false when this build can't be patched from here and
        // a full install is the right way (no manifest published, no install, patch too large).
        public static bool TryPatch(ReleaseInfo rel, Core.Progress prog, Func<bool> cancelled)
        {
            if (rel.ManifestUrl.Length == 0 || !Directory.Exists(LauncherConfig.GameDir)) return false;

            prog("Checking for a patch", -1);
            var man = Fetch(rel);

            // ---- which installed files already match ----
            // A file whose size and modification time are unchanged since the last build we
            // installed is taken as its recorded hash; everything else is hashed.
            var cache = LoadIndex();
            var stale = new List<ManifestFile>();
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            long checkTotal = 0, checkDone = 0;
            foreach (var f in man.Files) checkTotal += f.Size;

            foreach (var f in man.Files)
            {
                if (cancelled()) throw new OperationCanceledException();
                string local = Safe(LauncherConfig.GameDir, f.Path);
                string have = null;
                var fi = new FileInfo(local);
                if (fi.Exists && fi.Length == f.Size)
                {
                    string[] c;
                    // The cached hash is trusted only when both length and last-write time match
                    // what Finish recorded, so a rewritten file of the same size is still
                    // rehashed.
                    if (cache.TryGetValue(f.Path, out c) &&
                        c[0] == fi.Length.ToString() && c[1] == fi.LastWriteTimeUtc.Ticks.ToString())
                        have = c[2];
                    else
                        have = HashFile(local, delegate(long n)
                        {
                            // Reports progress within a file by offsetting the bytes hashed so far
                            // by the total of the files already done.
                            prog("Checking installed files", checkTotal > 0 ? (double)(checkDone + n) / checkTotal : -1);
                        });
                }
                // Advances by the manifest size even for files that were missing or the wrong size
                // and never hashed, so the bar still reaches 1.
                checkDone += f.Size;
                prog("Checking installed files", checkTotal > 0 ? (double)checkDone / checkTotal : -1);
                if (have == f.Hash) found[f.Path] = have;
                else stale.Add(f);
            }

            // ---- what's no longer part of the build ----
            // Files that drop out are moved aside and removed once the new set is in place.
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in man.Files) wanted.Add(f.Path);
            var extras = new List<string>();
            foreach (var p in Directory.GetFiles(LauncherConfig.GameDir, "*", SearchOption.AllDirectories))
            {
                // Gives a path relative to GameDir without its leading separator, in the same form
                // as manifest paths, and compared case-insensitively.
                string rp = p.Substring(LauncherConfig.GameDir.Length).TrimStart(Path.DirectorySeparatorChar);
                if (!wanted.Contains(rp)) extras.Add(rp);
            }

            long packed = 0;
            // A file with no packed size counts at its full size. For example, with rel.Size at
            // 1000 MB, more than 750 MB of stale data falls back to the full install.
            foreach (var f in stale) packed += f.Packed > 0 ? f.Packed : f.Size;
            if (rel.Size > 0 && packed > rel.Size * MaxPatchShare) return false;
            // Nothing to fetch or drop: the state and index are still rewritten so the next check
            // can use the cache.
            if (stale.Count == 0 && extras.Count == 0)
            {
                Finish(rel, man, found);
                return true;
            }

            // ---- download the delta into the staging folder ----
            if (Directory.Exists(PatchDir)) Core.DeleteDir(PatchDir);
            Directory.CreateDirectory(PatchDir);
            long got = 0;
            foreach (var f in stale)
            {
                if (cancelled()) throw new OperationCanceledException();
                string dest = Safe(PatchDir, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                long before = got;
                DownloadBlob(f, dest, delegate(long n)
                {
                    got = before + n;
                    prog("Downloading update  " + Mb(got) + " / " + Mb(packed), packed > 0 ? (double)got / packed : -1);
                }, cancelled);
                // Snaps to this file's expected packed size, because CountingStream throttles its
                // reports and may not deliver the final byte count.
                got = before + (f.Packed > 0 ? f.Packed : f.Size);
            }

            // ---- swap ----
            prog("Installing update", 1);
            Core.CheckNotRunning();
            // The backup folder must start empty, because File.Move fails when its destination
            // already exists.
            if (Directory.Exists(BackupDir)) Core.DeleteDir(BackupDir);
            Directory.CreateDirectory(BackupDir);
            var movedAside = new List<string>();     // existing files relocated to the backup
            var placed = new List<string>();
            try
            {
                // Replaced/added files first, then the dropped ones.
                foreach (var f in stale)
                {
                    string final = Safe(LauncherConfig.GameDir, f.Path);
                    string backup = Safe(BackupDir, f.Path);
                    if (File.Exists(final))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        // A move, not a copy, keeps the old file intact for the rollback.
                        File.Move(final, backup);
                        movedAside.Add(f.Path);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(final));
                    // The staged blob has already been verified against the manifest hash, so no
                    // further check happens here.
                    File.Move(Safe(PatchDir, f.Path), final);
                    placed.Add(f.Path);
                }
                foreach (string rp in extras)
                {
                    string cur = Safe(LauncherConfig.GameDir, rp);
                    string backup = Safe(BackupDir, rp);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Move(cur, backup);
                    movedAside.Add(rp);
                }
            }
            catch (Exception ex)
            {
                // Undo: remove the files already placed and put every moved-aside file back.
                foreach (string p in placed)
                {
                    // Placed files are deleted before the originals are moved back; otherwise
                    // those moves would fail on an existing destination.
                    try { File.Delete(Safe(LauncherConfig.GameDir, p)); } catch { }
                }
                foreach (string p in movedAside)
                {
                    try
                    {
                        string final = Safe(LauncherConfig.GameDir, p);
                        Directory.CreateDirectory(Path.GetDirectoryName(final));
                        File.Move(Safe(BackupDir, p), final);
                    }
                    catch { }
                }
                // Every rollback step above swallows its own errors, so this exception carries the
                // original cause.
                throw new Exception("Couldn't apply the update (" + ex.Message + "). Close Misfire and try again.");
            }

            // The stale files' hashes were checked during download, so the manifest value is what
            // is now on disk.
            foreach (var f in stale) found[f.Path] = f.Hash;
            Finish(rel, man, found);
            // Swap complete and build recorded — the old copies go.
            try { Core.DeleteDir(BackupDir); } catch { }
            try { Core.DeleteDir(PatchDir); } catch { }
            RemoveEmptyDirs(LauncherConfig.GameDir);
            return true;
        }

        // Record that what is installed now is that build. Best-effort: the files and their
        // hashes are the truth; a lost index just costs the next check a one-off full scan.
        private static void Finish(ReleaseInfo rel, Manifest man, Dictionary<string, string> hashes)
        {
            try { File.WriteAllText(LauncherConfig.StateFile, rel.Tag + "\n"); } catch { }
            var sb = new StringBuilder();
            foreach (var f in man.Files)
            {
                string h;
                // Files with no confirmed hash are left out of the index and get hashed again on
                // the next check.
                if (!hashes.TryGetValue(f.Path, out h)) continue;
                var fi = new FileInfo(Path.Combine(LauncherConfig.GameDir, f.Path));
                if (!fi.Exists) continue;
                // path <TAB> length <TAB> last-write ticks <TAB> sha256
                sb.Append(f.Path).Append('\t').Append(fi.Length).Append('\t')
                  .Append(fi.LastWriteTimeUtc.Ticks).Append('\t').Append(h).Append('\n');
            }
            try { File.WriteAllText(IndexFile, sb.ToString()); } catch { }
        }

        public static void ForgetIndex()
        {
            try { if (File.Exists(IndexFile)) File.Delete(IndexFile); } catch { }
        }

        private static Dictionary<string, string[]> LoadIndex()
        {
            var dict = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(IndexFile)) return dict;
                foreach (var line in File.ReadAllLines(IndexFile))
                {
                    var p = line.Split('\t');
                    // Lines without exactly four fields are skipped; a repeated path keeps its
                    // last entry.
                    if (p.Length == 4) dict[p[0]] = new[] { p[1], p[2], p[3] };
                }
            }
            catch { }
            return dict;
        }

        // One gzipped blob, verified on its way down — a corrupt or truncated transfer is
        // retried (3x) rather than ever landing in the game folder.
        private static void DownloadBlob(ManifestFile f, string dest, Action<long> progress, Func<bool> cancelled)
        {
            Exception last = null;
            // Each retry rewrites dest from the start, and progress restarts at zero for that
            // file.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (var resp = Open(f.Url, 30000))
                    using (var net = new CountingStream(resp.GetResponseStream(), progress))
                    using (var gz = new GZipStream(net, CompressionMode.Decompress))
                    using (var file = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var sha = SHA256.Create())
                    {
                        var buf = new byte[81920];
                        int n;
                        // The hash covers the decompressed bytes, so the manifest hash is that of
                        // the installed file, not of the gzip blob.
                        while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                        {
                            if (cancelled()) throw new OperationCanceledException();
                            file.Write(buf, 0, n);
                            sha.TransformBlock(buf, 0, n, null, 0);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Produces 64 lowercase hex characters, and the comparison is
                        // case-sensitive.
                        string h = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        if (h != f.Hash) throw new Exception("checksum mismatch on " + f.Path);
                    }
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    try { File.Delete(dest); } catch { }
                }
            }
            throw new Exception("Couldn't download " + f.Path + ": " + (last != null ? last.Message : "unknown error"));
        }

        // Full streaming SHA-256 of a file with optional progress.
        public static string HashFile(string path, Action<long> progress)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                // Uses a 1 MiB buffer (1 << 20 = 1048576 bytes), matching the FileStream buffer
                // size.
                var buf = new byte[1 << 20];
                long total = 0;
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    total += n;
                    if (progress != null) progress(total);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        // A manifest path never leaves its folder (a hostile or corrupt manifest can't be
        // used to write outside the game/patch dirs).
        private static string Safe(string root, string rel)
        {
            string full = Path.GetFullPath(Path.Combine(root, rel));
            // The trailing separator stops a sibling such as "GameX" from matching "Game". A path
            // that resolves to the root itself is rejected too.
            string basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new Exception("The update manifest has a bad path: " + rel);
            return full;
        }

        private static void RemoveEmptyDirs(string root)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                {
                    // An earlier recursive delete may already have removed this directory.
                    if (!Directory.Exists(dir)) continue;
                    if (Directory.GetFileSystemEntries(dir).Length == 0 &&
                        Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length == 0)
                    {
                        try { Directory.Delete(dir, true); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 1048576 bytes is one MiB, so 5242880 shows as "5.0 MB".
        /// </summary>
        private static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }

        // ---- launcher self-update ----
        // Downloads the new launcher, checks its hash against the manifest, swaps it in for
        // the running exe and starts the new copy with an --updated argument.
        public static bool TrySelfUpdate(ReleaseInfo rel, Manifest man)
        {
            // Updates only to a strictly newer launcher version, and only when a full 64-character
            // SHA-256 hash is given.
            if (rel == null || man == null || rel.LauncherUrl.Length == 0 ||
                man.Launcher <= Core.LauncherVersion || man.LauncherHash.Length != 64) return false;
            string me = typeof(Patcher).Assembly.Location;
            string neu = me + ".new", old = me + ".old";
            try
            {
                using (var resp = Open(rel.LauncherUrl, 30000))
                using (var src = resp.GetResponseStream())
                using (var f = new FileStream(neu, FileMode.Create, FileAccess.Write, FileShare.None))
                    src.CopyTo(f);
                if (HashFile(neu, null) != man.LauncherHash) { File.Delete(neu); return false; }
                // Clears any .old copy left by a self-update whose cleanup failed, so the move
                // below can succeed.
                if (File.Exists(old)) File.Delete(old);
                File.Move(me, old);          // a running exe can't be overwritten, but it CAN be moved
                try { File.Move(neu, me); }
                catch { File.Move(old, me); throw; }
                // With --updated, the new process waits for this one to release the
                // single-instance mutex instead of exiting straight away.
                var psi = new ProcessStartInfo(me, "--updated");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(me);
                Process.Start(psi);
                return true;
            }
            catch
            {
                try { if (File.Exists(neu)) File.Delete(neu); } catch { }
                return false;
            }
        }

        public static void CleanupOldLauncher()
        {
            try
            {
                // The .old copy can be deleted only after the process that moved it aside has
                // exited; failures are ignored and retried on the next start.
                string old = typeof(Patcher).Assembly.Location + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }
    }

    // Counts bytes as they flow through (for byte-accurate download progress over compressed
    // streams) and reports at a throttled rate so a fast link doesn't flood the UI.
    internal class CountingStream : Stream
    {
        private readonly Stream inner;
        private readonly Action<long> report;
        private long total;
        private DateTime last = DateTime.MinValue;

        public CountingStream(Stream s, Action<long> r) { inner = s; report = r; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = inner.Read(buffer, offset, count);
            total += n;
            // The 60 ms throttle lets the first read always report, because last starts at
            // MinValue.
            if (report != null && (DateTime.UtcNow - last).TotalMilliseconds > 60)
            {
                last = DateTime.UtcNow;
                report(total);
            }
            return n;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Position reports the total bytes read through the stream, which are compressed bytes
        /// when it wraps a download.
        /// </summary>
        public override long Position { get { return total; } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        protected override void Dispose(bool d) { if (d) inner.Dispose(); base.Dispose(d); }
    }
}
