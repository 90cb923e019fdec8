/*
 * Tests the launcher self-update against a local TestServer serving launcher.json and setup.exe. A
 * blank LauncherManifestUrl must make no request. An unparseable or non-newer version, or a
 * checksum or size that doesn't match the download, must return false, log the reason and leave no
 * saved installer. A newer, matching installer must be started from the temp folder with silent
 * switches.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace melritec.Tests
{
    public class LauncherUpdaterTests
    {
        /// <summary>
        /// One minor step above the running launcher, so it always compares as newer; for example,
        /// 1.4 gives 1.5.0.
        /// </summary>
        private static readonly string Newer = new Version(LauncherUpdater.CurrentVersion.Major, LauncherUpdater.CurrentVersion.Minor + 1, 0).ToString();

        private static string Installer(string version)
        {
            return Path.Combine(Path.GetTempPath(), "obvirex_launcher_update", "ObvirexLauncherSetup-" + version + ".exe");
        }

        /// <summary>
        /// The checksum and size default to the true values of installer, and passing sha or size
        /// makes exactly that check fail.
        /// </summary>
        private static string ManifestJson(string version, byte[] installer, string sha = null, long? size = null)
        {
            return "{\"version\":\"" + version + "\",\"installerUrl\":\"" + TestServer.BaseUrl + "setup.exe\",\"sha256\":\"" +
                   (sha ?? TestEnv.Sha256(installer)) + "\",\"size\":" + (size ?? installer.Length) + "}";
        }

        [Fact]
        public void NoLauncherManifestUrl_DoesNothing()
        {
            TestEnv.NewRoot();
            using (var server = new TestServer())
            {
                TestEnv.WithSettings(() => Assert.False(new LauncherUpdater(Config.Load()).CheckAndApply(null, null)), "LauncherManifestUrl", "");
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void BadVersion_NotNewer_OrBadDownload_KeepsTheLauncher()
        {
            TestEnv.NewRoot();
            // Removes any installer left by an earlier run, so the File.Exists check below shows
            // this run saved nothing.
            File.Delete(Installer(Newer));
            byte[] installer = { 1, 2, 3 };
            var cases = new Dictionary<string, string>
            {
                { ManifestJson("1.0.X", installer), "is not parseable" },
                { ManifestJson(LauncherUpdater.CurrentVersion.ToString(), installer), "launcher is current" },
                { ManifestJson(Newer, installer, sha: new string('a', 64)), "checksum mismatch" },
                { ManifestJson(Newer, installer, size: 4), "size mismatch" },
            };
            using (var server = new TestServer())
            {
                server.Files["setup.exe"] = installer;
                foreach (var c in cases)
                {
                    server.Add("launcher.json", c.Key);
                    var log = new List<string>();
                    Assert.False(new LauncherUpdater(Config.Load()).CheckAndApply(log.Add, null));
                    Assert.Contains(log, l => l.Contains(c.Value));
                    Assert.False(File.Exists(Installer(Newer)));
                }
            }
        }

        [Fact]
        public void NewerVersion_RunsTheCheckedInstallerSilently()
        {
            string root = TestEnv.NewRoot();
            string built = Path.Combine(root, "StandIn.exe");
            // Compiles StandIn.cs from the test output folder into an executable that writes its
            // own path and arguments to a .run.txt file beside itself, so its launch can be
            // observed.
            var result = new CSharpCodeProvider().CompileAssemblyFromFile(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = built },
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandIn.cs"));
            Assert.Empty(result.Errors);
            byte[] installer = File.ReadAllBytes(built);
            string record = Installer(Newer) + ".run.txt";
            File.Delete(record);
            using (var server = new TestServer())
            {
                server.Files["setup.exe"] = installer;
                server.Add("launcher.json", ManifestJson(Newer, installer));
                Assert.True(new LauncherUpdater(Config.Load()).CheckAndApply(null, null));
            }
            // The installer runs in its own process, so the test polls up to 100 times at 100 ms,
            // about 10 seconds, for that record.
            for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(100);
            Assert.Equal(Installer(Newer) + " /SILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(record).Trim());
        }
    }
}
