/*
 * Reads launcher settings from the application config file through ConfigurationManager, filling
 * in defaults for missing keys, and works out where the game is installed. Load picks the install
 * directory in this order: the per-user JSON settings file, then the configured InstallDir with
 * environment variables expanded, then a folder under the user profile. It then creates the whole
 * directory tree. The only mutator after loading is SaveInstallDir, which writes the choice back
 * to the same JSON file. The derived path properties are computed on every read from InstallDir,
 * so they follow that change.
 */
using System;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace melritec
{
    /// <summary>
    /// Deserialized instances can carry a null InstallDir, so callers treat null, empty and
    /// whitespace alike as "no choice made".
    /// </summary>
    [DataContract]
    public sealed class UserSettings
    {
        [DataMember(Name = "installDir")]
        public string InstallDir { get; set; } = "";
    }

    public sealed class Config
    {
        public string ManifestUrl { get; private set; }
        public string ManifestSigUrl { get; private set; }
        public string LauncherManifestUrl { get; private set; }
        public string ClientExe { get; private set; }
        public string InstallDir { get; private set; }
        public string ToolsDir { get; private set; }
        public string LocalManifestDir { get; private set; }
        public string StagingDir { get; private set; }
        public string BackupDir { get; private set; }
        public bool Verbose { get; private set; }

        public string LauncherDir { get; private set; }
        public string UserSettingsPath { get; private set; }

        /// <summary>
        /// With InstallDir C:\Game and ToolsDir "tools", this yields C:\Game\tools\xdelta3.exe.
        /// </summary>
        public string XDeltaPath { get { return Path.Combine(InstallDir, ToolsDir, "xdelta3.exe"); } }
        public string LocalManifestPath { get { return Path.Combine(InstallDir, LocalManifestDir, "local.manifest.json"); } }
        public string DemoManifestPath { get { return Path.Combine(LauncherDir, "manifest.example.json"); } }

        public string ClientExePath
        {
            get
            {
                // A rooted ClientExe is used as is, and a relative one is resolved under
                // InstallDir.
                var name = ClientExe ?? "sciw.exe";
                return Path.IsPathRooted(name) ? name : Path.Combine(InstallDir, name);
            }
        }

        public bool WhatsNewEnabled { get; private set; }
        public string WhatsNewHost { get; private set; }
        public int WhatsNewPort { get; private set; }
        public string WhatsNewUser { get; private set; }
        public string WhatsNewPassword { get; private set; }
        public string WhatsNewDatabase { get; private set; }
        public int WhatsNewServerID { get; private set; }
        public int WhatsNewLimit { get; private set; }
        public bool WhatsNewUseSsl { get; private set; }

        /// <summary>
        /// This is the last fallback in Load, used when neither the user settings nor the config
        /// supply a directory.
        /// </summary>
        public static string DefaultInstallDir
        {
            get
            {
                var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(user, "Obvirex");
            }
        }

        public static Config Load()
        {
            // BaseDirectory normally ends with a separator, and it is trimmed off here so
            // LauncherDir has none.
            var launcherDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

            // A boolean is true only when its text equals "true" ignoring case, and anything else
            // counts as false. An integer that fails to parse falls back to its default, so a
            // WhatsNew.Port of "abc" becomes 3306.
            var cfg = new Config
            {
                LauncherDir = launcherDir,
                ManifestUrl = AppSetting("ManifestUrl", ""),
                ManifestSigUrl = AppSetting("ManifestSigUrl", ""),
                LauncherManifestUrl = AppSetting("LauncherManifestUrl", ""),
                ClientExe = AppSetting("ClientExe", "sciw.exe"),
                ToolsDir = AppSetting("ToolsDir", "tools"),
                LocalManifestDir = AppSetting("LocalManifestDir", "manifests"),
                Verbose = AppSetting("Verbose", "false").Equals("true", StringComparison.OrdinalIgnoreCase),

                WhatsNewEnabled = AppSetting("WhatsNew.Enabled", "true").Equals("true", StringComparison.OrdinalIgnoreCase),
                WhatsNewHost = AppSetting("WhatsNew.Host", "localhost"),
                WhatsNewPort = int.TryParse(AppSetting("WhatsNew.Port", "3306"), out var port) ? port : 3306,
                WhatsNewUser = AppSetting("WhatsNew.User", ""),
                WhatsNewPassword = AppSetting("WhatsNew.Password", ""),
                WhatsNewDatabase = AppSetting("WhatsNew.Database", ""),
                WhatsNewServerID = int.TryParse(AppSetting("WhatsNew.ServerID", "0"), out var sid) ? sid : 0,
                WhatsNewLimit = int.TryParse(AppSetting("WhatsNew.Limit", "20"), out var lim) ? lim : 20,
                WhatsNewUseSsl = AppSetting("WhatsNew.UseSsl", "false").Equals("true", StringComparison.OrdinalIgnoreCase)
            };

            // The user settings file lives under the roaming application data folder, not under
            // the install directory, so the chosen location survives a change of InstallDir.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var persistedRoot = Path.Combine(appData, "ObvirexLauncher");
            cfg.UserSettingsPath = Path.Combine(persistedRoot, "settings.json");

            var userSettings = LoadUserSettings(cfg.UserSettingsPath);
            var configuredDir = AppSetting("InstallDir", "");
            // For example, with no settings file and InstallDir "%LOCALAPPDATA%\Game" in config,
            // the expanded config value wins.
            var chosenDir = !string.IsNullOrWhiteSpace(userSettings.InstallDir)
                ? userSettings.InstallDir
                : (!string.IsNullOrWhiteSpace(configuredDir) ? Environment.ExpandEnvironmentVariables(configuredDir) : DefaultInstallDir);

            // A relative path is resolved against the current working directory, and invalid path
            // characters make Load throw.
            cfg.InstallDir = Path.GetFullPath(chosenDir);
            // Path.Combine returns the second part alone when it is rooted, so an absolute
            // StagingDir or BackupDir setting escapes InstallDir.
            cfg.StagingDir = Path.Combine(cfg.InstallDir, AppSetting("StagingDir", "_staging"));
            cfg.BackupDir = Path.Combine(cfg.InstallDir, AppSetting("BackupDir", "_backup"));

            // CreateDirectory does nothing for folders that already exist, and any failure
            // propagates out of Load.
            Directory.CreateDirectory(cfg.InstallDir);
            Directory.CreateDirectory(Path.Combine(cfg.InstallDir, cfg.ToolsDir));
            Directory.CreateDirectory(Path.Combine(cfg.InstallDir, cfg.LocalManifestDir));
            Directory.CreateDirectory(cfg.StagingDir);
            Directory.CreateDirectory(cfg.BackupDir);
            Directory.CreateDirectory(persistedRoot);

            return cfg;
        }

        /// <summary>
        /// Re-reads the file on every call, so the result reflects SaveInstallDir and outside
        /// edits.
        /// </summary>
        public bool HasUserChosenInstallDir()
        {
            var userSettings = LoadUserSettings(UserSettingsPath);
            return !string.IsNullOrWhiteSpace(userSettings.InstallDir);
        }

        public void SaveInstallDir(string newPath)
        {
            if (string.IsNullOrWhiteSpace(newPath))
                throw new ArgumentException("Install directory cannot be empty.");

            var expanded = Environment.ExpandEnvironmentVariables(newPath);
            var full = Path.GetFullPath(expanded);
            // The folder is created before the settings are written, so a path that cannot be
            // created throws and leaves the saved choice unchanged.
            Directory.CreateDirectory(full);

            var userSettings = LoadUserSettings(UserSettingsPath);
            userSettings.InstallDir = full;
            SaveUserSettings(UserSettingsPath, userSettings);

            // In-memory paths are updated only after the save succeeds.
            InstallDir = full;
            StagingDir = Path.Combine(full, "_staging");
            BackupDir = Path.Combine(full, "_backup");
            Directory.CreateDirectory(Path.Combine(full, ToolsDir));
            Directory.CreateDirectory(Path.Combine(full, LocalManifestDir));
            Directory.CreateDirectory(StagingDir);
            Directory.CreateDirectory(BackupDir);
        }

        /// <summary>
        /// A missing, empty, unreadable or malformed file yields a fresh default object, and this
        /// method does not throw.
        /// </summary>
        private static UserSettings LoadUserSettings(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return new UserSettings();

                var raw = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(raw))
                    return new UserSettings();

                var serializer = new DataContractJsonSerializer(typeof(UserSettings));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(raw)))
                    return (UserSettings)serializer.ReadObject(ms) ?? new UserSettings();
            }
            catch { return new UserSettings(); }
        }

        /// <summary>
        /// File.Create truncates any existing file, and I/O errors propagate to the caller of
        /// SaveInstallDir.
        /// </summary>
        private static void SaveUserSettings(string path, UserSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var serializer = new DataContractJsonSerializer(typeof(UserSettings));
            using (var fs = File.Create(path))
                serializer.WriteObject(fs, settings);
        }

        /// <summary>
        /// Only a missing key gets the default, so a key present with an empty value returns "".
        /// </summary>
        internal static string AppSetting(string key, string defaultValue = "")
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }
}
