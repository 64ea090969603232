/*
 * Holds the launcher's settings as static fields with built-in defaults. Load overrides them from
 * launcher.cfg beside the executable, then overrides the install folder from the player's own
 * settings file. GameDir and StateFile are worked out from InstallDir on every read, so they
 * follow any change Load or SaveInstallDir makes.
 */
using System;
using System.IO;

namespace MisfireLauncher {
    static class LauncherConfig {
        public static string Owner = "example-owner";
        public static string Repo  = "misfire";
        public static string Api   = "https://api.github.com";
        public static string AssetHint = "";
        public static string ExeName   = "Misfire.exe";
        public static string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Misfire");

        public static string GameDir   { get { return Path.Combine(InstallDir, "Game"); } }
        public static string StateFile { get { return Path.Combine(InstallDir, "installed.txt"); } }

        /// <summary>
        /// Reads key=value lines. Blank lines and lines starting with # are skipped, and keys are
        /// case-insensitive. Unknown keys and empty values are ignored, so a key can't be set to
        /// "". installdir may contain %VARIABLES%, which are expanded.
        /// </summary>
        public static void Load() {
            try {
                string cfg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.cfg");
                if (File.Exists(cfg)) {
                    foreach (string raw in File.ReadAllLines(cfg)) {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        // eq < 1 also drops lines that start with '=' and so have no key.
                        if (eq < 1) continue;
                        string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                        string val = line.Substring(eq + 1).Trim();
                        if (val.Length == 0) continue;
                        if (key == "owner") Owner = val;
                        else if (key == "repo") Repo = val;
                        else if (key == "api") Api = val;
                        else if (key == "exe") ExeName = val;
                        else if (key == "asset") AssetHint = val;
                        else if (key == "installdir") InstallDir = Environment.ExpandEnvironmentVariables(val);
                    }
                }
            } catch { }
            // A folder the player picked wins over launcher.cfg and the default
            try {
                // "installdir=" is 11 characters, so Length > 11 requires something after it; with
                // several such lines, the last one wins.
                if (File.Exists(UserFile))
                    foreach (string l in File.ReadAllLines(UserFile))
                        if (l.StartsWith("installdir=", StringComparison.OrdinalIgnoreCase) && l.Length > 11)
                            InstallDir = l.Substring(11).Trim();
            } catch { }
        }

        static string UserFile {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Misfire Launcher", "settings.cfg");
            }
        }

        /// <summary>
        /// The field changes even if writing fails; in that case the new folder holds only until
        /// the launcher restarts.
        /// </summary>
        public static void SaveInstallDir(string dir) {
            InstallDir = dir;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(UserFile));
                File.WriteAllText(UserFile, "installdir=" + dir + "\n");
            } catch { }
        }
    }
}
