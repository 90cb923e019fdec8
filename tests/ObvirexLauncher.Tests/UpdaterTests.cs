/*
 * Tests the game Updater against TestServer with real zip packages. A fresh install must extract
 * nested entries, keep existing user files, record the package hash and manifest, and skip the
 * download on a second run. A bad checksum, a bad size or an entry escaping the install folder
 * must throw InvalidDataException and install nothing. Also covers the cached manifest and
 * DownloadFile's retry and cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace melritec.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Builds a version 2.1 manifest pointing at game.zip; sha and size default to the real
        /// values of zip, and overriding one makes that check fail.
        /// </summary>
        private static string ManifestJson(byte[] zip, string sha = null, long? size = null)
        {
            return "{\"version\":\"2.1\",\"zipUrl\":\"" + TestServer.BaseUrl + "game.zip\",\"sha256\":\"" + (sha ?? TestEnv.Sha256(zip)) +
                   "\",\"size\":" + (size ?? zip.Length) + ",\"releaseDate\":\"2026-12-01\"}";
        }

        [Fact]
        public void FreshInstall_ExtractsNestedEntries_KeepsUserFiles_ThenIsUpToDate()
        {
            string install = Path.Combine(TestEnv.NewRoot(), "install");
            Directory.CreateDirectory(Path.Combine(install, "logs"));
            // These files hold mine before the update, while the zip carries theirs under the same
            // names, so the later asserts show the update kept the user's copies.
            foreach (var own in new[] { "user.ini", "settings.json", "logs/client.log" })
                File.WriteAllText(Path.Combine(install, own), "mine");
            byte[] zip = TestEnv.Zip("data/levels/a.pak", "level", "sciw.exe", "client",
                "user.ini", "theirs", "settings.json", "theirs", "logs/client.log", "theirs");
            using (var server = new TestServer())
            {
                server.Files["game.zip"] = zip;
                server.Add("manifest.json", ManifestJson(zip));
                var cfg = Config.Load();
                var log = new List<string>();
                int last = 0;

                Assert.Equal("2.1", new Updater(cfg).RunUpdateWithCallbacks(log.Add, p => last = p).Version);
                Assert.Equal("level", File.ReadAllText(Path.Combine(install, "data", "levels", "a.pak")));
                Assert.Equal("client", File.ReadAllText(Path.Combine(install, "sciw.exe")));
                foreach (var own in new[] { "user.ini", "settings.json", "logs/client.log" })
                    Assert.Equal("mine", File.ReadAllText(Path.Combine(install, own)));
                // version.sha holds the package's SHA-256 and the local manifest file holds the
                // manifest text unchanged, and the second run below then reports up to date.
                Assert.Equal(TestEnv.Sha256(zip), File.ReadAllText(Path.Combine(install, "version.sha")));
                Assert.Equal(ManifestJson(zip), File.ReadAllText(cfg.LocalManifestPath));
                Assert.Equal(100, last);

                new Updater(Config.Load()).RunUpdateWithCallbacks(log.Add, null);
                Assert.Contains("Already up to date (version 2.1).", log);
                // Assert.Single with a value checks that game.zip was requested exactly once, so
                // the second run downloaded nothing.
                Assert.Single(server.Requests, "game.zip");
            }
        }

        [Fact]
        public void ChecksumOrSizeMismatch_ThrowsAndInstallsNothing()
        {
            string install = Path.Combine(TestEnv.NewRoot(), "install");
            byte[] zip = TestEnv.Zip("readme.txt", "hello");
            using (var server = new TestServer())
            {
                server.Files["game.zip"] = zip;
                // Sixty-four zeros cannot match the hash, and zip.Length + 1 cannot match the
                // size; each must leave neither readme.txt nor version.sha.
                foreach (string manifest in new[] { ManifestJson(zip, sha: new string('0', 64)), ManifestJson(zip, size: zip.Length + 1) })
                {
                    server.Add("manifest.json", manifest);
                    Assert.Throws<InvalidDataException>(() => new Updater(Config.Load()).RunUpdateWithCallbacks(null, null));
                    Assert.False(File.Exists(Path.Combine(install, "readme.txt")));
                    Assert.False(File.Exists(Path.Combine(install, "version.sha")));
                }
            }
        }

        [Fact]
        public void EntryOutsideInstallDir_IsRefused()
        {
            string root = TestEnv.NewRoot();
            // The entry ../escaped.txt would resolve to the scratch root, one level above install,
            // and must not be written.
            byte[] zip = TestEnv.Zip("../escaped.txt", "bad");
            using (var server = new TestServer())
            {
                server.Files["game.zip"] = zip;
                server.Add("manifest.json", ManifestJson(zip));
                Assert.Throws<InvalidDataException>(() => new Updater(Config.Load()).RunUpdateWithCallbacks(null, null));
                Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
            }
        }

        [Fact]
        public void NoManifestUrl_ReturnsTheCachedManifest()
        {
            TestEnv.NewRoot();
            TestEnv.WithSettings(() =>
            {
                var cfg = Config.Load();
                // With ManifestUrl blank, the updater returns this cached manifest, version 1.9,
                // instead of downloading.
                File.WriteAllText(cfg.LocalManifestPath, "{\"version\":\"1.9\",\"sha256\":\"\"}");
                Assert.Equal("1.9", new Updater(cfg).RunUpdateWithCallbacks(null, null).Version);
            }, "ManifestUrl", "");
        }

        [Fact]
        public void DownloadFile_RetriesAfterAFailure_AndStopsWhenCancelled()
        {
            string target = Path.Combine(TestEnv.NewRoot(), "file.bin");
            using (var server = new TestServer())
            {
                server.Add("file.bin", "payload");
                // The first request gets 500, so success on the second attempt logs a line
                // starting with Retry 2/.
                server.FailuresLeft = 1;
                var log = new List<string>();
                HttpClientEx.DownloadFile(TestServer.BaseUrl + "file.bin", target, null, log.Add);
                Assert.Equal("payload", File.ReadAllText(target));
                Assert.Contains(log, l => l.StartsWith("Retry 2/"));
                Assert.False(File.Exists(target + ".partial"));

                // Cancellation stays set process-wide until ResetCancel, so the finally clears it
                // for later tests. The cancelled call must throw OperationCanceledException and
                // leave no .partial file.
                HttpClientEx.RequestCancel();
                try
                {
                    Assert.Throws<OperationCanceledException>(() => HttpClientEx.DownloadFile(TestServer.BaseUrl + "file.bin", target + "2"));
                    Assert.False(File.Exists(target + "2.partial"));
                }
                finally { HttpClientEx.ResetCancel(); }
            }
        }
    }
}
