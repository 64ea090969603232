/*
 * Serves a folder of files over HTTP on a loopback port and records each requested path, so tests
 * can assert which downloads happened. `Publish` lays out one release in that folder: a zip under
 * a `MisfireBuild` root, one gzip blob per file, a `manifest.json` with hashes and sizes, an
 * optional launcher, and a GitHub-style `repos/o/r/releases/latest` JSON pointing at them.
 * Requests are answered on one background thread until `Dispose` closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using MisfireLauncher;

namespace Misfire.Launcher.Tests
{
    // GitHub releases on a loopback HttpListener, served from files the tests make in a temp
    // folder; it records the paths it was asked for.
    internal sealed class ReleaseServer : IDisposable
    {
        public readonly string Root;
        public readonly string BaseUrl;
        public readonly List<string> Requests = new List<string>();
        private readonly HttpListener listener = new HttpListener();

        public ReleaseServer(string root)
        {
            Root = root;
            // Binding port 0 lets the OS pick a free port. The probe is stopped so `HttpListener`
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            var thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // `GetContext` throws once `Dispose` closes the listener, which ends this thread.
                try { context = listener.GetContext(); }
                catch { return; }
                // For example, a request for `/v2/blobs/Misfire_Data/level.txt.gz` is recorded as
                // `v2/blobs/Misfire_Data/level.txt.gz` and read from that path under `Root`.
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                // Locked because this thread adds to the list while test code reads it.
                lock (Requests) Requests.Add(path);
                string file = Path.Combine(Root, path);
                if (File.Exists(file))
                {
                    byte[] data = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        // One release: its game files zipped under a root folder, each file gzipped on its own
        // with a manifest.json that lists them, and the launcher when one is given.
        public void Publish(string tag, Dictionary<string, string> files, string launcher = null)
        {
            string dir = Path.Combine(Root, tag);
            string zip = Path.Combine(dir, "Misfire-" + tag + ".zip");
            Directory.CreateDirectory(dir);
            var entries = new List<object>();
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    byte[] data = Encoding.UTF8.GetBytes(file.Value);
                    // Every zip entry sits under a `MisfireBuild/` root folder, so the installer
                    // has to unwrap it.
                    using (var entry = archive.CreateEntry("MisfireBuild/" + file.Key).Open())
                        entry.Write(data, 0, data.Length);
                    // The blob path mirrors the file's path plus ".gz". For example,
                    // `Misfire_Data/level.txt` becomes `<tag>/blobs/Misfire_Data/level.txt.gz`.
                    string blob = Path.Combine(dir, "blobs", file.Key + ".gz");
                    Directory.CreateDirectory(Path.GetDirectoryName(blob));
                    using (var gz = new GZipStream(File.Create(blob), CompressionMode.Compress))
                        gz.Write(data, 0, data.Length);
                    // `h` is the SHA-256 of the uncompressed bytes and `s` their length. `z` is
                    // read after the gzip stream is closed, so it is the final compressed size.
                    entries.Add(new Dictionary<string, object> {
                        { "p", file.Key }, { "h", Hash(data) }, { "u", Url(tag + "/blobs/" + file.Key + ".gz") },
                        { "s", data.Length }, { "z", new FileInfo(blob).Length } });
                }
            }
            var manifest = new Dictionary<string, object> { { "version", tag }, { "files", entries } };
            // The zip is read only after its archive is closed, so the size and digest cover the
            // finished file. Only this asset carries them.
            var assets = new List<object> {
                Asset(Path.GetFileName(zip), tag, File.ReadAllBytes(zip)),
                Asset("manifest.json", tag, null) };
            if (launcher != null)
            {
                File.WriteAllText(Path.Combine(dir, "Misfire-Launcher.exe"), launcher);
                manifest["launcher"] = 3;
                manifest["launcherHash"] = Hash(Encoding.UTF8.GetBytes(launcher));
                assets.Add(Asset("Misfire-Launcher.exe", tag, null));
            }
            var json = new JavaScriptSerializer();
            File.WriteAllText(Path.Combine(dir, "manifest.json"), json.Serialize(manifest));
            // Mirrors the GitHub API route for a repo's latest release. Each `Publish` overwrites
            // it, while earlier tag folders stay on disk.
            string latest = Path.Combine(Root, "repos", "o", "r", "releases", "latest");
            Directory.CreateDirectory(Path.GetDirectoryName(latest));
            File.WriteAllText(latest, json.Serialize(new Dictionary<string, object> {
                { "tag_name", tag }, { "name", "Misfire " + tag }, { "body", "Notes for " + tag }, { "assets", assets } }));
        }

        private Dictionary<string, object> Asset(string name, string tag, byte[] data)
        {
            var asset = new Dictionary<string, object> { { "name", name }, { "browser_download_url", Url(tag + "/" + name) } };
            if (data != null)
            {
                asset["size"] = data.Length;
                asset["digest"] = "sha256:" + Hash(data);
            }
            return asset;
        }

        public string Url(string path) { return BaseUrl + "/" + path; }

        /// <summary>
        /// Gives 64 lowercase hex characters, the form the manifest's `h` and `launcherHash` use.
        /// </summary>
        public static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public void Dispose() { listener.Close(); }
    }
}
