/*
 * Keeps the service on the newest installed package: it scans the configured package family for a
 * higher major.minor.build than the running app, copies that package into a version-named folder
 * under the service install root, repoints the service binPath via sc.exe, saves the version and
 * calls the restart callback. A timer checks two minutes after Start and then hourly, and an
 * interlocked flag lets only one check run at a time.
 */
using System.Diagnostics;
using System.IO;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace ObsaRex.Services;

/// <summary>The service keeps itself up to date: checks the registered MSIX packages of its package family
/// for a higher version, copies it to the service folder, updates binPath and restarts.</summary>
public sealed class ServiceUpdater
{
    private readonly Action _restart;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// 1 while a check runs, 0 otherwise, swapped atomically in CheckAsync.
    /// </summary>
    private int _busy;

    public ServiceUpdater(Action restart) => _restart = restart;

    /// <summary>
    /// Set once a newer package is found and cleared on failure; a successful update leaves it set.
    /// </summary>
    public string? Pending { get; private set; }

    public void Start()
    {
        _timer = new System.Threading.Timer(_ => _ = CheckAsync(), null,
            TimeSpan.FromMinutes(2), TimeSpan.FromHours(1));
        // Previously installed versions remain as folders beside this one — clean them out once,
        // in the background, sparing the current version.
        Task.Run(() => ServiceSetup.CleanupOldVersions(new[] { Current(App.Version) }));
    }

    /// <summary>
    /// The version saved by the last update wins over App.Version; an empty saved value falls back.
    /// </summary>
    private static string Current(string fallback) => ServiceSettings.Load().Version is { Length: > 0 } v ? v : fallback;

    public async Task<string> CheckAsync()
    {
        // A concurrent caller gets "busy" at once instead of waiting.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return "busy";
        try { return await Task.Run(Check); }
        catch (Exception ex) { Pending = null; AppLogger.Warn("[UPDATE] " + ex.Message); return "error: " + ex.Message; }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private string Check()
    {
        var settings = ServiceSettings.Load();
        if (settings.PackageFamily.Length == 0)
            return "no-package";

        var mine = Norm(App.Version);
        Package? best = null;
        // Starting from the running version means only a strictly newer package is picked, and
        // among several the highest wins.
        var bestVer = mine;
        foreach (var p in new PackageManager().FindPackages(settings.PackageFamily))
        {
            var v = p.Id.Version;
            var pv = new Version(v.Major, v.Minor, v.Build);
            if (pv > bestVer) { bestVer = pv; best = p; }
        }
        if (best == null) return "up-to-date";

        var newVer = bestVer.ToString(3);
        Pending = newVer;
        var src = best.InstalledLocation.Path;
        var dst = Path.Combine(AppEnv.ServiceInstallRoot, newVer);
        AppLogger.Info($"[UPDATE] ObsaRex {newVer} is installed — updating the service from {mine.ToString(3)}.");

        CopyTree(src, dst);
        var exe = Path.Combine(dst, "ObsaRex.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("ObsaRex.exe missing in the new version", exe);

        // The inner quotes are backslash-escaped so sc.exe receives the quoted exe path plus
        // --service as one binPath value.
        var binPath = $"\"{exe}\" --service";
        var psi = new ProcessStartInfo("sc.exe",
            $"config {AppEnv.ServiceName} binPath= \"{binPath.Replace("\"", "\\\"")}\"")
        { UseShellExecute = false, CreateNoWindow = true };
        // A non-zero exit aborts before settings are saved, so the recorded version changes only
        // after sc succeeds.
        using (var p = Process.Start(psi)!) { p.WaitForExit(30000); if (p.ExitCode != 0) throw new InvalidOperationException($"sc config failed ({p.ExitCode})"); }

        settings.Version = newVer;
        settings.Save();
        AppLogger.Ok($"[UPDATE] The service will restart as ObsaRex {newVer}.");
        _restart();
        return "updating " + newVer;
    }

    /// <summary>
    /// Unparsable input becomes 0.0.0, and the missing build of "1.2" (Build is -1) becomes 0,
    /// giving 1.2.0.
    /// </summary>
    private static Version Norm(string v) => System.Version.TryParse(v, out var pv)
        ? new Version(pv.Major, pv.Minor, Math.Max(0, pv.Build)) : new Version(0, 0, 0);

    private static void CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dst, Path.GetRelativePath(src, d)));
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, f);
            // Only files are skipped; an Appx-prefixed directory is still created, empty, by the
            // loop above.
            if (rel.StartsWith("Appx", StringComparison.OrdinalIgnoreCase)) continue; // Store manifest bookkeeping
            File.Copy(f, Path.Combine(dst, rel), overwrite: true);
        }
    }
}
