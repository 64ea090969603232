/*
 * Integration tests that drive the launcher's static `Core`, `Patcher`, `Manifest` and
 * `LauncherConfig` against a local `ReleaseServer`. They cover the full-zip install, checksum
 * refusal, manifest-driven update and repair, moving the install, config precedence, manifest
 * validation, path containment and launcher self-update. The constructor gives each test a fresh
 * temp folder and points `LauncherConfig` and `XDG_DATA_HOME` into it, and `Dispose` deletes it
 * all. The tests share mutable static config, so the assembly attribute turns off xUnit
 * parallelism and a test that changes a value the constructor does not reset must restore it
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using MisfireLauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Misfire.Launcher.Tests
{
    // Each test points the launcher's static config at its own release server and folders.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Progress callback that ignores every report, for calls whose progress the tests do not
        /// check.
        /// </summary>
        private static readonly Core.Progress Quiet = delegate { };
        /// <summary>
        /// Always returns false; passed as the `Func&lt;bool&gt;` argument that `Install` and
        /// `Repair` take.
        /// </summary>
        private static readonly Func<bool> Never = delegate { return false; };
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own uniquely named folder
        /// under the system temp path.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "misfire-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ReleaseServer server;

        public LauncherTests()
        {
            Directory.CreateDirectory(work);
            server = new ReleaseServer(Path.Combine(work, "server"));
            // Kept inside the work folder so a saved install folder from one test is deleted with
            // it and never leaks into the next.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(work, "user"));   // settings.cfg
            // Owner "o" and repo "r" match the `repos/o/r/releases/latest` file that
            // `ReleaseServer.Publish` writes.
            LauncherConfig.Api = server.BaseUrl;
            LauncherConfig.Owner = "o";
            LauncherConfig.Repo = "r";
            LauncherConfig.InstallDir = Path.Combine(work, "Misfire");
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Builds differ only in the level text. Passing `withOld` adds a file that a later build
        /// without it lacks, so an update must delete it.
        /// </summary>
        private static Dictionary<string, string> Build(string level, bool withOld)
        {
            var files = new Dictionary<string, string> {
                { "Misfire.exe", "the game" }, { "Misfire_Data/level.txt", level } };
            if (withOld) files["Misfire_Data/old.txt"] = "dropped in the next build";
            return files;
        }

        /// <summary>
        /// Turns a manifest-style forward-slash path into the matching file under the installed
        /// game folder.
        /// </summary>
        private static string Game(string path)
        {
            return Path.Combine(LauncherConfig.GameDir, path.Replace('/', Path.DirectorySeparatorChar));
        }

        [Fact]
        public void CheckReadsTheLatestReleaseWithItsAssets()
        {
            // Nothing is published yet, so the server answers 404 for the latest-release file and
            // `Latest` is expected to return null.
            Assert.Null(Core.Latest());
            // Passing launcher text makes `Publish` add the launcher asset, so `LauncherUrl` below
            // has something to point at.
            server.Publish("v1", Build("one", false), "launcher");
            ReleaseInfo rel = Core.Latest();
            Assert.Equal("Misfire v1", rel.Pretty);
            Assert.Equal("Notes for v1", rel.Notes);
            Assert.Equal(server.Url("v1/Misfire-v1.zip"), rel.AssetUrl);
            Assert.StartsWith("sha256:", rel.Digest);
            Assert.True(rel.Size > 0);
            Assert.Equal(server.Url("v1/manifest.json"), rel.ManifestUrl);
            Assert.Equal(server.Url("v1/Misfire-Launcher.exe"), rel.LauncherUrl);
        }

        [Fact]
        public void InstallUnwrapsTheZipIntoGameAndRefusesAWrongDigest()
        {
            server.Publish("v1", Build("one", false));
            ReleaseInfo rel = Core.Latest();
            // The real digest is kept so the second attempt can use it after the altered one has
            // been refused.
            string digest = rel.Digest;
            rel.Digest = "sha256:" + new string('0', 64);
            Assert.Contains("checksum", Assert.Throws<Exception>(() => Core.Install(rel, Quiet, Never)).Message);
            // A refused install must leave no installed tag behind.
            Assert.Null(Core.InstalledTag());

            rel.Digest = digest;
            Core.Install(rel, Quiet, Never);
            Assert.Equal("one", File.ReadAllText(Game("Misfire_Data/level.txt")));
            Assert.Equal("v1", Core.InstalledTag());
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedFileAndRemovesTheDroppedOne()
        {
            server.Publish("v1", Build("one", true));
            Core.Install(Core.Latest(), Quiet, Never);
            server.Publish("v2", Build("two", false));
            ReleaseInfo rel = Core.Latest();
            // Cleared so the assertion below sees only the requests made by the update itself.
            server.Requests.Clear();

            Core.Install(rel, Quiet, Never);
            // `Misfire.exe` has the same content and hash in both builds and is not fetched.
            // Neither is the zip. Only the manifest and the one changed blob are requested, in
            // that order.
            Assert.Equal(new[] { "v2/manifest.json", "v2/blobs/Misfire_Data/level.txt.gz" }, server.Requests);
            Assert.Equal("two", File.ReadAllText(Game("Misfire_Data/level.txt")));
            Assert.False(File.Exists(Game("Misfire_Data/old.txt")));
            Assert.Equal("v2", Core.InstalledTag());
        }

        [Fact]
        public void AFailedPatchFallsBackToTheFullZip()
        {
            server.Publish("v1", Build("one", false));
            Core.Install(Core.Latest(), Quiet, Never);
            server.Publish("v2", Build("two", false));
            // Overwrites v2's blob with bytes that are not gzip, so applying the patch must fail
            // and the install must go to the full zip.
            File.WriteAllText(Path.Combine(server.Root, "v2", "blobs", "Misfire_Data", "level.txt.gz"), "not gzip");

            Core.Install(Core.Latest(), Quiet, Never);
            Assert.Contains("v2/Misfire-v2.zip", server.Requests);
            Assert.Equal("two", File.ReadAllText(Game("Misfire_Data/level.txt")));
            Assert.Equal("v2", Core.InstalledTag());
        }

        [Fact]
        public void RepairRestoresADamagedFile()
        {
            server.Publish("v1", Build("one", false));
            Core.Install(Core.Latest(), Quiet, Never);
            // Simulates a damaged file by changing its content on disk.
            File.WriteAllText(Game("Misfire_Data/level.txt"), "two");

            Core.Repair(Core.Latest(), Quiet, Never);
            Assert.Equal("one", File.ReadAllText(Game("Misfire_Data/level.txt")));
        }

        [Fact]
        public void MoveInstallTakesTheGameAlongAndIsRemembered()
        {
            server.Publish("v1", Build("one", false));
            Core.Install(Core.Latest(), Quiet, Never);
            string old = LauncherConfig.InstallDir;
            // `InstallDirFor` appends the game's folder name to the picked parent, as the
            // assertion on `InstallDir` below shows.
            string target = Core.InstallDirFor(Path.Combine(work, "Games"));

            Core.MoveInstall(target, Quiet);
            Assert.Equal(Path.Combine(work, "Games", "Misfire"), LauncherConfig.InstallDir);
            Assert.Equal("v1", Core.InstalledTag());
            Assert.False(Directory.Exists(old));
            // Putting the old value back and reloading shows the new folder came from the saved
            // settings, not from the field `MoveInstall` set.
            LauncherConfig.InstallDir = old;
            LauncherConfig.Load();
            Assert.Equal(target, LauncherConfig.InstallDir);
        }

        [Fact]
        public void LauncherCfgIsReadAndAPickedFolderWinsOverIt()
        {
            // `launcher.cfg` is read from the folder the test assembly runs from.
            string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.cfg");
            // Covers a comment line, keys in mixed case, spaces around "=", and an empty `repo=`
            // that leaves the earlier "r" in place.
            File.WriteAllText(cfg, "# a comment\napi = " + server.BaseUrl + "/api\nOwner=someone\nrepo=\nexe=Game.exe\n"
                                   + "installdir=" + Path.Combine(work, "cfg") + "\n");
            try
            {
                LauncherConfig.Load();
                Assert.Equal(server.BaseUrl + "/api", LauncherConfig.Api);
                Assert.Equal("someone", LauncherConfig.Owner);
                Assert.Equal("r", LauncherConfig.Repo);
                Assert.Equal("Game.exe", LauncherConfig.ExeName);
                Assert.Equal(Path.Combine(work, "cfg"), LauncherConfig.InstallDir);

                // A folder saved to `settings.cfg` must win over the `installdir` in
                // `launcher.cfg` on the next load.
                LauncherConfig.SaveInstallDir(Path.Combine(work, "picked"));
                LauncherConfig.InstallDir = "";
                LauncherConfig.Load();
                Assert.Equal(Path.Combine(work, "picked"), LauncherConfig.InstallDir);
            }
            finally
            {
                // The file and `ExeName` are reset here because the constructor does not reset
                // them and later tests share this static config.
                File.Delete(cfg);
                LauncherConfig.ExeName = "Misfire.exe";
            }
        }

        [Fact]
        public void ManifestParseRefusesBrokenEntries()
        {
            string hash = new string('a', 64);
            // A JSON array is not a manifest object and is reported as unreadable. An object
            // without `files` is reported as having no files.
            Assert.Contains("unreadable", Assert.Throws<Exception>(() => Manifest.Parse("[1]")).Message);
            Assert.Contains("no files", Assert.Throws<Exception>(() => Manifest.Parse("{\"version\":\"v1\"}")).Message);
            // Each entry breaks one rule: an empty path, a hash that is not 64 characters, and a
            // missing download URL.
            foreach (string entry in new[] {
                "{\"p\":\"\",\"h\":\"" + hash + "\",\"u\":\"x\"}",
                "{\"p\":\"a\",\"h\":\"abc\",\"u\":\"x\"}",
                "{\"p\":\"a\",\"h\":\"" + hash + "\"}" })
                Assert.Contains("broken entry", Assert.Throws<Exception>(() => Manifest.Parse("{\"files\":[" + entry + "]}")).Message);
        }

        [Fact]
        public void AZipWithNoGameExeIsRefused()
        {
            string zip = Path.Combine(work, "nogame.zip");
            // The zip has the usual root folder but only a text file, so no game executable can be
            // found in it.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var entry = new StreamWriter(archive.CreateEntry("MisfireBuild/readme.txt").Open()))
                entry.Write("no game here");

            Assert.Contains("game .exe", Assert.Throws<Exception>(() => Core.InstallFromZip(zip, "v1", Quiet)).Message);
            // A refused zip must leave neither a game folder nor a staging folder behind.
            Assert.False(Directory.Exists(LauncherConfig.GameDir));
            Assert.False(Directory.Exists(Path.Combine(LauncherConfig.InstallDir, "staging")));
        }

        [Fact]
        public void APathOutsideTheFolderIsNeitherUnzippedNorPatched()
        {
            var files = Build("one", false);
            // An entry whose path climbs two folders above the build's root.
            files["../../escaped.txt"] = "outside";
            server.Publish("v1", files);
            Core.Install(Core.Latest(), Quiet, Never);
            Assert.False(File.Exists(Path.Combine(LauncherConfig.InstallDir, "escaped.txt")));

            // Install must not write the file outside, while `Repair` must stop with a "bad path"
            // error, and still write nothing.
            Assert.Contains("bad path", Assert.Throws<Exception>(() => Core.Repair(Core.Latest(), Quiet, Never)).Message);
            Assert.False(File.Exists(Path.Combine(LauncherConfig.InstallDir, "escaped.txt")));
        }

        [Fact]
        public void SelfUpdateRefusesALauncherThatIsNotTheManifestsAndCleansUpTheOldCopy()
        {
            server.Publish("v1", Build("one", false), "a newer launcher");
            ReleaseInfo rel = Core.Latest();
            Manifest man = Patcher.Fetch(rel);
            // Replaces the expected hash with that of other bytes, so the downloaded launcher
            // cannot match the manifest.
            man.LauncherHash = ReleaseServer.Hash(Encoding.UTF8.GetBytes("another launcher"));
            // The launcher assembly loaded in the test process stands as the running launcher that
            // a self-update would replace.
            string launcher = typeof(Patcher).Assembly.Location;
            byte[] running = File.ReadAllBytes(launcher);

            // The download is still made, but the running file must stay byte-for-byte the same
            // and no `.new` copy may remain.
            Assert.False(Patcher.TrySelfUpdate(rel, man));
            Assert.Contains("v1/Misfire-Launcher.exe", server.Requests);
            Assert.Equal(running, File.ReadAllBytes(launcher));
            Assert.False(File.Exists(launcher + ".new"));

            // A leftover `.old` copy, as a finished update would leave, must be removed by
            // `CleanupOldLauncher`.
            File.WriteAllText(launcher + ".old", "the launcher before an update");
            Patcher.CleanupOldLauncher();
            Assert.False(File.Exists(launcher + ".old"));
        }
    }
}
