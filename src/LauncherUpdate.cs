using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace melritec
{
/// <summary>
/// Launcher self-update manifest. Missing JSON members keep their initialisers, so an absent size
/// stays 0.
/// </summary>
[DataContract]
public sealed class LauncherManifest
{
    /// <summary>Version is stored as a string so a botched publish like "1.0.X" (literal
    /// X instead of a number) can never break parsing and crash the launcher at startup. The
    /// updater parses it with TryParse and skips on garbage instead.</summary>
    [DataMember(Name = "version")] public string Version { get; set; } = "";
    [DataMember(Name = "installerUrl")] public string InstallerUrl { get; set; } = "";
    [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
    /// <summary>Expected installer size in bytes. 0 = unknown (skip the size check).</summary>
    [DataMember(Name = "size")] public long Size { get; set; } = 0;
    [DataMember(Name = "releaseDate")] public string ReleaseDate { get; set; } = "";
    [DataMember(Name = "notes")] public string Notes { get; set; } = "";
}

/// <summary>
/// Self-update for the stager. Fetches a small launcher manifest, compares its version with
/// the running launcher's assembly version. If newer, downloads the new installer with retry,
/// verifies a SHA-256, then runs it silently so the new build gets replaced in place.
///
/// This is best-effort: every failure path falls back gracefully so a hiccup in the updater
/// can never block the player from installing the client.
/// </summary>
public sealed class LauncherUpdater
{
    private readonly Config _cfg;

    public LauncherUpdater(Config cfg) { _cfg = cfg; }

    /// <summary>The launcher's running version (from the assembly version).</summary>
    public static Version CurrentVersion
    {
        get
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            }
            catch { return new Version(0, 0, 0, 0); }
        }
    }

    /// <summary>
    /// Returns true if the launcher started the update installer, in which
    /// case the caller should exit so the installer can replace the exe. false = nothing to
    /// do or the update could not be applied; keep going with the normal install.
    /// </summary>
    public bool CheckAndApply(Action<string> log, Action<int> progress)
    {
        log = log ?? (_ => { });
        progress = progress ?? (_ => { });

        if (string.IsNullOrWhiteSpace(_cfg.LauncherManifestUrl))
        {
            log("Self-update: LauncherManifestUrl not configured, skipping.");
            return false;
        }

        LauncherManifest m;
        try
        {
            string json = HttpClientEx.DownloadString(_cfg.LauncherManifestUrl);
            m = LoadFromString(json);
        }
        catch (Exception ex)
        {
            log("Self-update: could not fetch launcher manifest: " + ex.Message);
            return false;
        }

        Version remote;
        // TryParse needs 2 to 4 numeric components. For example "1.0.X" fails and the update is
        // skipped.
        if (!Version.TryParse((m.Version ?? "").Trim(), out remote))
        {
            log("Self-update: manifest version '" + m.Version + "' is not parseable; skipping.");
            return false;
        }

        Version local = CurrentVersion;
        log("Self-update: local=" + local + ", remote=" + remote);

        if (remote <= local)
        {
            log("Self-update: launcher is current.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(m.InstallerUrl))
        {
            log("Self-update: manifest installerUrl is empty.");
            return false;
        }

        string expected = (m.Sha256 ?? "").Trim().ToLowerInvariant();
        // Only the length is checked here. Non-hex text of the right length simply fails the later
        // comparison.
        if (expected.Length != 64)
        {
            log("Self-update: manifest sha256 missing/invalid.");
            return false;
        }

        string tempDir = Path.Combine(Path.GetTempPath(), "obvirex_launcher_update");
        try { Directory.CreateDirectory(tempDir); } catch { }
        string dest = Path.Combine(tempDir, "ObvirexLauncherSetup-" + m.Version + ".exe");

        log("Self-update: downloading " + m.InstallerUrl);
        progress(5);

        // Clears any earlier user cancel so it cannot abort this download.
        HttpClientEx.ResetCancel();
        try
        {
            HttpClientEx.DownloadFile(m.InstallerUrl, dest, (received, total) =>
            {
                if (total > 0)
                {
                    // Maps the download onto 5..85. For example, 50 of 100 bytes gives 5 + 40 =
                    // 45. Min caps it if more bytes than announced arrive.
                    int pct = 5 + (int)(Math.Min(1.0, (double)received / total) * 80); // 5..85
                    progress(pct);
                }
            }, log);
        }
        catch (Exception ex)
        {
            log("Self-update: download failed: " + ex.Message);
            SafeDelete(dest);
            return false;
        }

        // Size check (only if manifest gives a value).
        if (m.Size > 0)
        {
            long actual = 0;
            // If the length cannot be read, actual stays 0 and counts as a mismatch.
            try { actual = new FileInfo(dest).Length; } catch { }
            if (actual != m.Size)
            {
                log("Self-update: size mismatch (got " + actual + ", expected " + m.Size + ").");
                SafeDelete(dest);
                return false;
            }
        }

        log("Self-update: verifying...");
        progress(88);
        string actual256;
        try
        {
            actual256 = HashUtil.SHA256FileHex(dest);
        }
        catch (Exception ex)
        {
            log("Self-update: hash failed: " + ex.Message);
            SafeDelete(dest);
            return false;
        }
        if (!string.Equals(actual256, expected, StringComparison.OrdinalIgnoreCase))
        {
            log("Self-update: checksum mismatch. Aborting.");
            SafeDelete(dest);
            return false;
        }

        log("Self-update: applying. Launcher will restart momentarily...");
        progress(95);

        // Launch the installer silently; the caller exits so it can replace the running binary.
        try
        {
            // Process.Start does not wait. Returning true hands off to the caller, which should
            // exit so the installer can replace the running binary.
            var psi = new ProcessStartInfo
            {
                FileName = dest,
                Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = true,
                WorkingDirectory = tempDir
            };
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            log("Self-update: failed to launch installer: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Throws on empty text or a non-object result. CheckAndApply catches this and skips the
    /// update.
    /// </summary>
    private static LauncherManifest LoadFromString(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("Empty launcher manifest.");
        var ser = new DataContractJsonSerializer(typeof(LauncherManifest));
        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
        {
            var manifest = ser.ReadObject(ms) as LauncherManifest;
            if (manifest == null) throw new SerializationException("Failed to parse launcher manifest.");
            return manifest;
        }
    }

    private static void SafeDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}

}
