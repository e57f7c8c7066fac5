using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Windows.ApplicationModel;

namespace ObsaRex.Services;

/// <summary>
/// The elevated verbs that install, remove and feed the Windows service (exit code 0 ok, 1 failed,
/// 2 missing input), and what the service uses itself: the one-time sign-in import at start and
/// the clean-up of old version folders.
/// </summary>
public static class ServiceSetup
{
    private const string Name = AppEnv.ServiceName;

    /// <summary>
    /// The sign-in waiting for the service: JSON {AccountId, Cache = base64 MSAL cache}. It lives in
    /// the service's data directory because a SYSTEM process cannot find a user's profile.
    /// </summary>
    private static string ImportPath => Path.Combine(AppEnv.ServiceDataDir, "signin-import.json");

    /// <summary><c>--install-service</c>: copies the running app into ServiceInstallRoot\&lt;version&gt;,
    /// registers (or re-points) the auto-start service on it and starts it.</summary>
    public static int Install(string[] args)
    {
        try
        {
            var ver = App.Version;
            var dir = Path.Combine(AppEnv.ServiceInstallRoot, ver);
            var exe = Path.Combine(dir, "ObsaRex.exe");
            // A reinstall stops the service first, so the copy can overwrite the files it runs.
            bool exists = ServiceClient.ServiceState() != null;
            if (exists) StopService();
            if (!SamePath(AppContext.BaseDirectory, dir)) CopyTree(AppContext.BaseDirectory, dir);
            if (!File.Exists(exe)) throw new FileNotFoundException("ObsaRex.exe missing in the service folder", exe);

            // Admins are kept across a reinstall; --grant-user adds to them.
            var settings = ServiceSettings.Load();
            settings.Version = ver;
            if (AppEnv.IsPackaged) settings.PackageFamily = Package.Current.Id.FamilyName;
            settings.Save();

            var binPath = $"\"{exe}\" --service";
            // Inner quotes escaped, so sc.exe receives the quoted exe path plus --service as one value.
            var quoted = $"\"{binPath.Replace("\"", "\\\"")}\"";
            Sc(exists ? $"config {Name} binPath= {quoted} start= auto"
                      : $"create {Name} binPath= {quoted} start= auto DisplayName= \"ObsaRex\"");
            Sc($"start {Name}");
            AppLogger.Ok($"[SERVICE] The ObsaRex service {ver} is installed in {dir} and running.");
            return 0;
        }
        catch (Exception ex) { return Fail("Service install failed: " + ex.Message); }
    }

    /// <summary><c>--uninstall-service</c>: stops and deletes the service, then removes its program
    /// files and a sign-in still waiting for it. The data directory (config, logs) stays.</summary>
    public static int Uninstall(string[] args)
    {
        try
        {
            if (ServiceClient.ServiceState() != null)
            {
                StopService();
                Sc($"delete {Name}");
                AppLogger.Ok("[SERVICE] The ObsaRex service is removed.");
            }
            else AppLogger.Info("[SERVICE] The ObsaRex service is not installed.");
            if (Directory.Exists(AppEnv.ServiceDataDir)) File.Delete(ImportPath);
            var root = AppEnv.ServiceInstallRoot;
            if (!Directory.Exists(root)) return 0;
            CleanupOldVersions(Array.Empty<string>());
            File.Delete(ServiceSettings.FilePath);
            // Non-recursive: a folder still in use (logged above) keeps the root.
            try { Directory.Delete(root); } catch (IOException) { AppLogger.Warn($"[SERVICE] Some files in {root} are in use and remain."); }
            return 0;
        }
        catch (Exception ex) { return Fail("Service removal failed: " + ex.Message); }
    }

    /// <summary><c>--grant-user [&lt;SID or account&gt;]</c>: admits the account (default: the one
    /// running this verb) to the service's control pipe through ServiceSettings.Admins.</summary>
    public static int GrantUser(string[] args)
    {
        try
        {
            var who = Arg(args, "--grant-user");
            var sid = who == null ? WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("no user SID")
                : who.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) ? new SecurityIdentifier(who)
                : (SecurityIdentifier)new NTAccount(who).Translate(typeof(SecurityIdentifier));
            var name = who ?? Environment.UserDomainName + "\\" + Environment.UserName;
            var settings = ServiceSettings.Load();
            if (!settings.Admins.Contains(sid.Value, StringComparer.OrdinalIgnoreCase))
            {
                settings.Admins.Add(sid.Value);
                settings.Save();
            }
            AppLogger.Ok($"[SERVICE] {name} ({sid.Value}) may control the ObsaRex service.");
            return 0;
        }
        catch (Exception ex) { return Fail("Could not grant control of the service: " + ex.Message); }
    }

    /// <summary><c>--export-for-service [&lt;file&gt;]</c>: hands this user's sign-in to the service,
    /// restarting it when it runs so it takes it now. With a file, writes the bundle there instead,
    /// for a later <c>--restore-bundle</c>.</summary>
    public static int ExportForService(string[] args)
    {
        try
        {
            var cfg = ConfigStore.Load();
            if (cfg.AccountId.Length == 0) return Fail($"No signed-in account to hand over (config in {ConfigStore.Dir}).", 2);
            var cache = new AuthService(cfg).ExportCacheAsync().GetAwaiter().GetResult();
            if (cache is not { Length: > 0 }) return Fail("The sign-in token cache is empty or unavailable.", 2);
            var bundle = new SvcSignIn { AccountId = cfg.AccountId, Cache = Convert.ToBase64String(cache) };
            if (Arg(args, "--export-for-service") is { } file)
            {
                Write(Path.GetFullPath(file), bundle);
                AppLogger.Ok("[SERVICE] Sign-in bundle written to " + file + ".");
                return 0;
            }
            Write(ImportPath, bundle);
            AppLogger.Ok("[SERVICE] Sign-in handed over to the ObsaRex service.");
            TakeNow();
            return 0;
        }
        catch (Exception ex) { return Fail("Sign-in hand-over failed: " + ex.Message); }
    }

    /// <summary><c>--restore-bundle &lt;file&gt;</c>: puts a bundle written by
    /// <c>--export-for-service &lt;file&gt;</c> in place for the service, which takes it as above.</summary>
    public static int RestoreBundle(string[] args)
    {
        if (Arg(args, "--restore-bundle") is not { } file) return Fail("Usage: --restore-bundle <file>.", 2);
        try
        {
            var bundle = Parse(File.ReadAllText(file)) ?? throw new InvalidDataException(file + " is not a sign-in bundle");
            Write(ImportPath, bundle);
            AppLogger.Ok("[SERVICE] Sign-in bundle " + file + " restored for the ObsaRex service.");
            TakeNow();
            return 0;
        }
        catch (Exception ex) { return Fail("Bundle restore failed: " + ex.Message); }
    }

    private static int Fail(string message, int code = 1) { AppLogger.Error("[SERVICE] " + message); return code; }

    /// <summary>The sign-in handed over for the service, or null. The file is deleted before it is
    /// used, so each hand-over is taken once; when it cannot be deleted it is not used at all.</summary>
    public static SvcSignIn? TakeImport()
    {
        var path = ImportPath;
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            File.Delete(path);
            return Parse(json) ?? throw new InvalidDataException("not a sign-in bundle");
        }
        catch (Exception ex) { AppLogger.Warn("[SERVICE] Sign-in hand-over ignored: " + ex.Message); return null; }
    }

    /// <summary>Deletes the version folders under ServiceInstallRoot whose names are not in
    /// <paramref name="keep"/> (case-insensitive). The running copy's folder is always spared.</summary>
    public static void CleanupOldVersions(IEnumerable<string> keep)
    {
        var root = AppEnv.ServiceInstallRoot;
        if (!Directory.Exists(root)) return;
        var spare = new HashSet<string>(keep, StringComparer.OrdinalIgnoreCase);
        foreach (var dir in Directory.GetDirectories(root))
        {
            var name = Path.GetFileName(dir);
            if (spare.Contains(name) || SamePath(dir, AppContext.BaseDirectory)) continue;
            try
            {
                Directory.Delete(dir, true);
                AppLogger.Info("[SERVICE] Removed the old service version " + name + ".");
            }
            catch (Exception ex) { AppLogger.Warn($"[SERVICE] Old service version {name} not removed: {ex.Message}"); }
        }
    }

    /// <summary>The value after the verb, unless it is missing or another switch.</summary>
    private static string? Arg(string[] args, string verb) =>
        Array.IndexOf(args, verb) + 1 is int i and > 0 && i < args.Length && !args[i].StartsWith("--") ? args[i] : null;

    private static SvcSignIn? Parse(string json) =>
        JsonSerializer.Deserialize<SvcSignIn>(json) is { Cache.Length: > 0, AccountId.Length: > 0 } s ? s : null;

    private static void Write(string path, SvcSignIn s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new { s.AccountId, s.Cache }));
    }

    /// <summary>A running service is restarted so it takes the hand-over now; otherwise it takes it at its next start.</summary>
    private static void TakeNow()
    {
        if (ServiceClient.ServiceState() != "Running") { AppLogger.Info("[SERVICE] The service takes the sign-in at its next start."); return; }
        StopService();
        Sc($"start {Name}");
        AppLogger.Info("[SERVICE] The service restarted to take the sign-in.");
    }

    private static void StopService()
    {
        using var sc = new ServiceController(Name);
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        AppLogger.Info("[SERVICE] Stopping the ObsaRex service...");
        if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        Thread.Sleep(1000);   // the process may still be releasing its files
    }

    /// <summary>Runs sc.exe and throws with its last output line when it fails.</summary>
    private static void Sc(string args)
    {
        var psi = new ProcessStartInfo("sc.exe", args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit(30000);
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"sc {args.Split(' ')[0]} failed ({p.ExitCode}): {output.Split('\n')[^1].Trim()}");
    }

    private static bool SamePath(string a, string b) => string.Equals(
        Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    private static void CopyTree(string src, string dst)
    {
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, f);
            if (rel.StartsWith("Appx", StringComparison.OrdinalIgnoreCase)) continue; // Store manifest bookkeeping
            var to = Path.Combine(dst, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to, overwrite: true);
        }
    }
}
