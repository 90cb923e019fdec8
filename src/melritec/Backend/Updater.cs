/*
 * Checks a remote manifest and, when the SHA-256 it lists differs from the one recorded in the
 * install directory, downloads the package zip to a temp folder, checks its size and hash, and
 * unpacks it over the install directory. RunUpdateWithCallbacks runs the whole sequence on the
 * caller's thread and reports progress in fixed bands: 2 at the check, 8 to 50 while downloading,
 * 55 for validation, 65 for extraction and 100 at the end. The fetched manifest JSON is cached to
 * a local path so that, when no manifest URL is configured, the cached copy can be returned
 * instead. Extraction keeps existing logs, user.ini and settings.json files and rejects entries
 * that resolve outside the install directory.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace melritec
{
    public sealed class Updater
    {
        private readonly Config _cfg;

        public Updater(Config cfg) { _cfg = cfg; }

        /// <summary>
        /// Runs the full update flow synchronously on the calling thread, reporting progress (0..100) and log lines.
        /// </summary>
        public Manifest RunUpdateWithCallbacks(Action<string> log, Action<int> progress)
        {
            // Null callbacks become no-ops so the rest of the method can call log and progress
            // without null checks.
            log = log ?? (_ => { });
            progress = progress ?? (_ => { });

            string installDir = _cfg.InstallDir;
            if (string.IsNullOrWhiteSpace(installDir))
                throw new InvalidOperationException("Install directory is not configured.");
            // The install directory is created up front so version.sha can be read and written and
            // extraction has a root, even on a first install.
            Directory.CreateDirectory(installDir);

            if (string.IsNullOrWhiteSpace(_cfg.ManifestUrl))
            {
                log("ManifestUrl is empty - skipping update check (local/offline mode).");
                progress(100);
                // Offline mode downloads and installs nothing; it returns the cached manifest, or
                // a default Manifest when none exists or it cannot be loaded.
                return TryLoadLocalManifest(log);
            }

            log("Checking for updates: " + _cfg.ManifestUrl);
            progress(2);

            string manifestJson = HttpClientEx.DownloadString(_cfg.ManifestUrl);
            Manifest manifest = ManifestLoader.LoadFromString(manifestJson);
            // The raw JSON is cached only after it parses, so a malformed response throws before
            // it can overwrite the previous cache; a failed write is only logged.
            TrySaveLocalManifest(manifestJson, log);

            // The hash is trimmed and lowercased because IsValidHex accepts only lowercase hex
            // digits; a null hash becomes empty and fails the check.
            string expectedSha = (manifest.Sha256 ?? "").Trim().ToLowerInvariant();
            if (!IsValidHex(expectedSha, 64))
                throw new InvalidDataException("Manifest sha256 is missing or invalid.");

            string versionFile = Path.Combine(installDir, "version.sha");
            // version.sha holds the hash of the last applied package; a missing file yields an
            // empty string, which can never equal a valid 64-character hash, so a first run always
            // installs.
            string installedSha = File.Exists(versionFile)
                ? File.ReadAllText(versionFile).Trim().ToLowerInvariant()
                : "";

            if (string.Equals(installedSha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                log("Already up to date (version " + manifest.Version + ").");
                progress(100);
                return manifest;
            }

            log("New version available: " + manifest.Version + " (" + manifest.ReleaseDate + ")");
            if (string.IsNullOrWhiteSpace(manifest.ZipUrl))
                throw new InvalidDataException("Manifest zipUrl is empty.");

            // The zip always goes to the same fixed temp path, and any leftover from an earlier
            // run is deleted before downloading.
            string tempDir = Path.Combine(Path.GetTempPath(), "obvirex_launcher");
            Directory.CreateDirectory(tempDir);
            string zipPath = Path.Combine(tempDir, "update.zip");

            SafeDelete(zipPath);
            log("Downloading " + manifest.ZipUrl);
            progress(8);

            HttpClientEx.ResetCancel();
            HttpClientEx.DownloadFile(manifest.ZipUrl, zipPath, (received, total) =>
            {
                if (total > 0)
                {
                    // The download fills the 8 to 50 band as 8 + received/total * 42, clamped at
                    // 1.0 so it cannot pass 50; for example, 30 MB of 60 MB gives 8 + 21 = 29.
                    // When the total is unknown (0 or less), progress stays at 8.
                    int pct = 8 + (int)(Math.Min(1.0, received / (double)total) * 42.0);
                    progress(pct);
                }
            }, log);

            // Verify size
            if (manifest.Size > 0)
            {
                // The length check runs only when the manifest gives a positive size; on a
                // mismatch the zip is deleted before throwing, so a bad download is not left in
                // the temp folder.
                long actual = new FileInfo(zipPath).Length;
                if (actual != manifest.Size)
                {
                    SafeDelete(zipPath);
                    throw new InvalidDataException(
                        "Downloaded size " + actual + " does not match manifest size " + manifest.Size + ".");
                }
            }

            log("Validating package...");
            progress(55);
            // The comparison ignores case, so the casing of the hex string from HashUtil does not
            // matter; the hash check runs only after the cheaper size check has passed.
            string actualSha = HashUtil.SHA256FileHex(zipPath);
            if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(zipPath);
                throw new InvalidDataException("Checksum mismatch (got " + actualSha + ", expected " + expectedSha + ").");
            }

            log("Applying update to " + installDir);
            progress(65);

            // Extract while protecting user-specific files (logs, settings.json, user.ini).
            try
            {
                // The finally deletes the zip whether extraction succeeds or throws partway; an
                // exception still propagates, and version.sha is then not updated.
                ExtractZipOver(zipPath, installDir, SkipProtected, log);
            }
            finally
            {
                SafeDelete(zipPath);
            }

            // The hash is recorded only after every entry is extracted, so an interrupted
            // extraction leaves the old hash and the next run repeats the whole update.
            File.WriteAllText(versionFile, expectedSha);
            log("Update applied. Version " + manifest.Version + " installed.");
            progress(100);
            return manifest;
        }

        private Manifest TryLoadLocalManifest(Action<string> log)
        {
            try
            {
                // A missing file or a read or parse failure yields a default Manifest; any error
                // is logged, never thrown.
                string p = _cfg.LocalManifestPath;
                if (File.Exists(p))
                    return ManifestLoader.LoadFromString(File.ReadAllText(p));
            }
            catch (Exception ex)
            {
                log("Local manifest load failed: " + ex.Message);
            }
            return new Manifest();
        }

        private void TrySaveLocalManifest(string json, Action<string> log)
        {
            try
            {
                string p = _cfg.LocalManifestPath;
                // The parent folder is created first so the first cache write can succeed;
                // failures here are logged and do not stop the update.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, json);
            }
            catch (Exception ex)
            {
                log("Could not cache manifest: " + ex.Message);
            }
        }

        private static bool IsValidHex(string s, int expectedLen)
        {
            // Accepts exactly expectedLen characters from 0-9 and a-f; uppercase letters fail,
            // which is why the manifest hash is lowercased before the call.
            if (string.IsNullOrEmpty(s) || s.Length != expectedLen) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!ok) return false;
            }
            return true;
        }

        private static void SafeDelete(string path)
        {
            // Deletion is best-effort: any error from the existence check or the delete is
            // ignored.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* ignore */ }
        }

        private static bool SkipProtected(string relPath)
        {
            // Paths are normalized to backslashes and lowercase, so matching ignores case and the
            // zip's separator style; for example, 'Config/Settings.JSON' becomes
            // 'config\settings.json' and matches the settings.json rule.
            string r = (relPath ?? "").Replace('/', '\\').ToLowerInvariant();
            // Matches anything inside a folder named logs at any depth, such as 'logs\a.txt' or
            // 'data\logs\b.txt', but not 'mylogs\x' or a file named logs.
            if (r.StartsWith("logs\\") || r.Contains("\\logs\\")) return true;
            if (r == "user.ini" || r.EndsWith("\\user.ini")) return true;
            if (r == "settings.json" || r.EndsWith("\\settings.json")) return true;
            return false;
        }

        /// <summary>
        /// Extract zip to destRoot, preserving existing files for paths where shouldSkip returns true.
        /// </summary>
        private static void ExtractZipOver(string zipPath, string destRoot, Func<string, bool> shouldSkip, Action<string> log)
        {
            // The trailing separator makes the prefix test in ResolveUnder compare whole directory
            // names, so a sibling such as 'C:\app2' is not treated as lying under 'C:\app'.
            string rootFull = Path.GetFullPath(destRoot);
            if (!rootFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                rootFull += Path.DirectorySeparatorChar;

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries; they are only created, and
                    // the skip filter is not applied to them.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // Directory entry.
                        string dirPath = ResolveUnder(rootFull, entry.FullName.Replace('/', '\\'));
                        try { Directory.CreateDirectory(dirPath); } catch { /* ignore */ }
                        continue;
                    }

                    string rel = entry.FullName.Replace('/', '\\');
                    // A skipped entry leaves any existing file at that path untouched, and the
                    // file is not created if it is absent.
                    if (shouldSkip != null && shouldSkip(rel))
                    {
                        log("Skipping protected file: " + rel);
                        continue;
                    }

                    string dest = ResolveUnder(rootFull, rel);
                    string destDir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                    // Each file is written to a .tmp sibling and then moved into place, so the
                    // destination is replaced only after its full content has been copied out; the
                    // old file is deleted first because File.Move does not overwrite.
                    string tmp = dest + ".tmp";
                    using (Stream inS = entry.Open())
                    using (FileStream outS = File.Create(tmp))
                    {
                        inS.CopyTo(outS);
                    }
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                }
            }
        }

        private static string ResolveUnder(string rootFull, string rel)
        {
            // Backslashes are converted back to the platform separator, and GetFullPath then
            // collapses '..' segments; for example, root 'C:\app\' with 'a\..\..\x' resolves to
            // 'C:\x', which fails the prefix test and throws.
            string full = Path.GetFullPath(Path.Combine(rootFull, rel.Replace('\\', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Package entry '" + rel + "' lies outside the install directory.");
            return full;
        }
    }
}
