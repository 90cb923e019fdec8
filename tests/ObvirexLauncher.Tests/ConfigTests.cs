/*
 * Checks how Config.Load picks the install folder. It takes it from the InstallDir setting, from
 * settings.json once a folder was chosen, or from DefaultInstallDir when the setting is blank. It
 * also checks that SaveInstallDir persists a choice and refuses blank paths.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace melritec.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void Load_ReadsAppConfig_AndTakesInstallDirFromSettingsJsonElseFromTheSetting()
        {
            string root = TestEnv.NewRoot();
            var cfg = Config.Load();
            Assert.Equal(ConfigurationManager.AppSettings["ManifestUrl"], cfg.ManifestUrl);
            Assert.Equal("tools", cfg.ToolsDir);
            // Without settings.json, the folder comes from the InstallDir setting and is expected
            // as install under the root that NewRoot made.
            Assert.Equal(Path.Combine(root, "install"), cfg.InstallDir);
            Assert.False(cfg.HasUserChosenInstallDir());

            string chosen = Path.Combine(root, "chosen");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg.UserSettingsPath));
            // Backslashes are doubled so the path is a valid JSON string; for example, a\b is
            // written as a\\b.
            File.WriteAllText(cfg.UserSettingsPath, "{\"installDir\":\"" + chosen.Replace("\\", "\\\\") + "\"}");
            Assert.Equal(chosen, Config.Load().InstallDir);
        }

        [Fact]
        public void Load_WithNoInstallDirSetting_UsesDefaultInstallDir()
        {
            TestEnv.NewRoot();
            TestEnv.WithSettings(() =>
            {
                // The test command points HOME at a scratch folder; never create the real home's folder.
                Assert.StartsWith(Path.GetTempPath(), Config.DefaultInstallDir);
                Assert.Equal(Path.GetFullPath(Config.DefaultInstallDir), Config.Load().InstallDir);
            }, "InstallDir", "");
        }

        [Fact]
        public void SaveInstallDir_IsKeptForTheNextLoad_AndRefusesAnEmptyPath()
        {
            string root = TestEnv.NewRoot();
            var cfg = Config.Load();
            string chosen = Path.Combine(root, "games", "Obvirex");
            cfg.SaveInstallDir(chosen);
            Assert.Equal(chosen, cfg.InstallDir);

            var again = Config.Load();
            Assert.True(again.HasUserChosenInstallDir());
            Assert.Equal(chosen, again.InstallDir);

            // A whitespace-only path throws ArgumentException, and the next Load shows the earlier
            // choice is still the saved one.
            Assert.Throws<ArgumentException>(() => again.SaveInstallDir(" "));
            Assert.Equal(chosen, Config.Load().InstallDir);
        }
    }
}
