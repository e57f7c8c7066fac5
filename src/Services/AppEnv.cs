using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ObsaRex.Services;

/// <summary>
/// Control is the desktop app while the service is installed; Service is the --service process.
/// </summary>
public enum RunMode { Desktop, Service, Control }

/// <summary>
/// App-wide environment helper. Two things the whole codebase needs to know
/// cheaply and consistently:
///   (1) are we running as a packaged (MSIX) app or an unpackaged one?
///   (2) where does shared state belong — the per-user %USERPROFILE%\.obsarex,
///       or the machine-wide directory owned by the SYSTEM service?
/// Probes never throw.
/// </summary>
public static class AppEnv
{
    /// <summary>
    /// Package identity cannot change within a process, so the probe runs once. With a zero length,
    /// a packaged process gets a buffer-size error rather than APPMODEL_ERROR_NO_PACKAGE, so any
    /// other code means packaged. An interop failure counts as unpackaged.
    /// </summary>
    private static readonly Lazy<bool> _packaged = new(() =>
    {
        try
        {
            int len = 0;
            return GetCurrentPackageFullName(ref len, null) != APPMODEL_ERROR_NO_PACKAGE;
        }
        catch { return false; }
    });

    /// <summary>True when running with package identity (MSIX).</summary>
    public static bool IsPackaged => _packaged.Value;

    /// <summary>
    /// AppContainer package SID string (e.g. "S-1-15-2-123-456-...") — the container the
    /// app actually runs in. Derived deterministically from the Package Family Name.
    /// null when unpackaged or unresolvable.
    /// </summary>
    private static readonly Lazy<string?> _sid = new(() =>
    {
        if (!IsPackaged) return null;
        try
        {
            int len = 0;
            // Null buffer: the call only sets len to the required size, terminator included.
            GetCurrentPackageFamilyName(ref len, null); // length probe
            var sb = new StringBuilder(len);
            if (GetCurrentPackageFamilyName(ref len, sb) != 0)
                return null;

            // The SID comes from the family name; nonzero is a failed HRESULT. The SID must go to
            // FreeSid and the string to LocalFree, hence the nested finally blocks.
            if (DeriveAppContainerSidFromAppContainerName(sb.ToString(), out var psid) != 0)
                return null;
            try
            {
                if (!ConvertSidToStringSid(psid, out var psz))
                    return null;
                // Copied to a managed string before LocalFree releases the buffer.
                try { return Marshal.PtrToStringUni(psz); }
                finally { LocalFree(psz); }
            }
            finally { FreeSid(psid); }
        }
        catch { return null; }
    });

    /// <summary>Windows package SID for ACL grants. Null when unpackaged.</summary>
    public static string? PackageSid => _sid.Value;

    // Runtime mode. Set once in Program.Main.
    public static RunMode Mode { get; set; } = RunMode.Desktop;

    // ---- machine service ----
    public const string ServiceName = "ObsaRex";

    /// <summary>Machine-wide data directory (certs, master key, state.json, logs).</summary>
    public static string ServiceDataDir
    {
        get
        {
            // Unset or empty falls back to CommonApplicationData\ObsaRex.
            var d = Environment.GetEnvironmentVariable("OBSAREX_SERVICE_DATA");
            return string.IsNullOrEmpty(d)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ServiceName)
                : d;
        }
    }

    /// <summary>Where the SYSTEM-owned service copy of the app's own files lives.</summary>
    public static string ServiceInstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ServiceName + " Service");

    /// <summary>
    /// Shared state directory. In Service mode this is the machine-wide
    /// <see cref="ServiceDataDir"/>; otherwise the per-user directory.
    /// </summary>
    public static string SharedDir
    {
        get
        {
            // Re-read on every access, so the result follows Mode at call time. A failed create is
            // ignored; the path may not exist.
            string d = Mode == RunMode.Service
                ? ServiceDataDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".obsarex");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }
    }

    /// <summary>Per-user currently-logged-in ~/.obsarex (handoff files etc.). Always per-user.</summary>
    public static string UserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".obsarex");

    public static bool IsService => Mode == RunMode.Service;
    public static bool IsControl => Mode == RunMode.Control;

    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder? name);

    [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int DeriveAppContainerSidFromAppContainerName(string name, out nint sid);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool ConvertSidToStringSid(nint sid, out nint str);

    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern nint FreeSid(nint sid);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);
}
