using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ObsaRex.Services;

/// <summary>
/// Policy values an administrator can deploy via Group Policy / Intune / RMM — regedit also works.
/// Registry, first match wins: <c>HKLM\SOFTWARE\Policies\ObsaRex</c>, <c>HKCU\SOFTWARE\Policies\ObsaRex</c>,
/// <c>HKLM\SOFTWARE\ObsaRex</c>, <c>HKCU\SOFTWARE\ObsaRex</c>.
///
/// Supported (all optional):
/// <code>
/// AutoSignIn         DWORD/Int  1 / 0          silent reconnect at startup
/// Autostart          DWORD/Int  1 / 0          launch with Windows
/// Language           Str        auto | one of the supported languages
/// Theme              Str        System | Light | Dark
/// AccessScope        Str        Local | Lan | AllowList
/// AllowedIps         Str / List IP or CIDR entries (comma/semicolon-separated, or a REG_MULTI_SZ)
/// AllowedTenants     Str / List which tenants (IDs or domains) may sign into the proxy; unset = any
/// DisableGateway     DWORD/Int  1 / 0          the SMTP relay gateway is administratively disabled
/// DisableExport      DWORD/Int  1 / 0          mailbox export is administratively disabled
/// SharedMailboxes    Multi-string / ";"-separated   address list: every address gets a shared-mailbox tile
///                    for users who can open it
/// OrgKey             Str
/// </code>
///
/// Policies always win over the respective setting; the user's own values are remembered so that
/// <c>config.json</c> keeps them instead of the policy values.
/// </summary>
public static class PolicyStore
{
    /// <summary>
    /// Order is precedence: the Policies keys come before the plain keys, and machine comes before
    /// user within each.
    /// </summary>
    private static readonly (RegistryHive hive, string key)[] Places =
    {
        (RegistryHive.LocalMachine, @"SOFTWARE\Policies\ObsaRex"),
        (RegistryHive.CurrentUser, @"SOFTWARE\Policies\ObsaRex"),
        (RegistryHive.LocalMachine, @"SOFTWARE\ObsaRex"),
        (RegistryHive.CurrentUser, @"SOFTWARE\ObsaRex"),
    };

    private static readonly object Gate = new();
    private static readonly HashSet<string> Managed = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<(string[] path, JsonNode? value)> UserValues = new();

    // ── registry reads ───────────────────────────────────────────────────────
    public static bool IsManaged(string name) { lock (Gate) return Managed.Contains(name); }
    /// <summary>
    /// Flags() re-reads the registry on every access.
    /// </summary>
    public static bool AnyManaged { get { lock (Gate) return Managed.Count > 0 || Flags().Any(); } }

    public static string? Str(string name)
    {
        foreach (var (hive, key) in Places)
        {
            try
            {
                // Registry64 reads the same keys 64-bit deployment tools write, without
                // WOW6432Node redirection in a 32-bit process.
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var k = root.OpenSubKey(key);
                // A blank string falls through to the next place. A REG_MULTI_SZ value is joined
                // with ';'.
                if (k?.GetValue(name) is string s && !string.IsNullOrWhiteSpace(s)) return s.Trim();
                if (k?.GetValue(name) is string[] a && a.Any(x => !string.IsNullOrWhiteSpace(x))) return string.Join(";", a);
            }
            catch { /* keep looking */ }
        }
        return null;
    }

    public static int? Int(string name)
    {
        foreach (var (hive, key) in Places)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var k = root.OpenSubKey(key);
                // A DWORD arrives as int. A numeric REG_SZ such as "1" is accepted too; anything
                // else falls through.
                if (k?.GetValue(name) is int i) return i;
                if (k?.GetValue(name) is string s && int.TryParse(s, out i)) return i;
            }
            catch { /* keep looking */ }
        }
        return null;
    }

    /// <summary>
    /// Any non-zero value means true.
    /// </summary>
    public static bool? Bool(string name) => Int(name) is int i ? i != 0 : null;

    public static List<string>? List(string name)
    {
        foreach (var (hive, key) in Places)
        {
            // Places are not merged. The first place with at least one non-blank item supplies the
            // whole list.
            var list = new List<string>();
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using (var k = root.OpenSubKey(key + "\\" + name)) // sub-key: one value per item
                {
                    // The sub-key form ignores value names; only string data is collected.
                    if (k is not null) foreach (var n in k.GetValueNames()) if (k.GetValue(n) is string s) list.Add(s);
                }
                using (var k = root.OpenSubKey(key))
                {
                    if (k?.GetValue(name) is string[] arr) list.AddRange(arr);
                    else if (k?.GetValue(name) is string s) list.AddRange(s.Split(new[] { ';', ',', '\n' }));
                }
            }
            catch { /* keep looking */ }
            // Case-insensitive dedupe keeps the first spelling. A list of only blanks counts as
            // unset.
            var clean = list.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (clean.Count > 0) return clean;
        }
        return null;
    }

    // ── application ──────────────────────────────────────────────────────────

    /// <summary>
    /// Overlay policy values onto a freshly loaded config (call after reading <c>config.json</c>).
    /// <paramref name="cfg"/> must already hold the defaults + prefs, so user values can be snapshotted from it.
    /// </summary>
    public static void Apply(AppConfig cfg, JsonSerializerOptions json, bool log = true)
    {
        lock (Gate)
        {
            Managed.Clear();
            UserValues.Clear();

            void Set<T>(string name, string[] path, T policyValue, Func<T> get, Action<T> set)
            {
                // The user's value is snapshotted before being overwritten; swapping these lines
                // would record the policy value as the user's.
                UserValues.Add((path, JsonSerializer.SerializeToNode(get(), json)));
                set(policyValue);
                Managed.Add(name);
            }

            if (Bool("AutoSignIn") is bool autoSignIn) Set("AutoSignIn", new[] { "AutoSignIn" }, autoSignIn, () => cfg.AutoSignIn, v => cfg.AutoSignIn = v);
            if (Bool("Autostart") is bool autostart) Set("Autostart", new[] { "Autostart" }, autostart, () => cfg.Autostart, v => cfg.Autostart = v);
            // Stored lowercase. An unsupported language is ignored and the user's setting stays.
            if (Str("Language") is { } lang && (lang.Equals("auto", StringComparison.OrdinalIgnoreCase) || LanguageHelper.Supported.Contains(lang.ToLowerInvariant())))
                Set("Language", new[] { "Language" }, lang.ToLowerInvariant(), () => cfg.Language, v => cfg.Language = v);
            if (Str("Theme") is { } theme && Enum.TryParse(theme, true, out ThemeMode tm))
                Set("Theme", new[] { "Theme" }, tm, () => cfg.Theme, v => cfg.Theme = v);

            var access = cfg.Access;
            if (Str("AccessScope") is { } scope && Enum.TryParse(scope, true, out AccessScope sc))
                Set("AccessScope", new[] { "Access", "Scope" }, sc, () => access.Scope, v => access.Scope = v);
            if (List("AllowedIps") is { } ips)
                Set("AllowedIps", new[] { "Access", "AllowedIps" }, ips, () => access.AllowedIps, v => access.AllowedIps = v);

            var flags = Flags().ToList();
            if (log && (Managed.Count > 0 || flags.Count > 0))
                AppLogger.Info("[POLICY] policies applied: " + string.Join(", ", Managed.Concat(flags)) + ".");
        }
    }

    /// <summary>JSON for <c>config.json</c>: the in-memory config containing only the user's own (unmanaged) values.</summary>
    public static string Serialize(AppConfig cfg, JsonSerializerOptions json)
    {
        var node = (JsonObject?)JsonSerializer.SerializeToNode(cfg, json)!;
        lock (Gate)
        {
            foreach (var (path, value) in UserValues)
            {
                var parent = node;
                // Walks nested objects, e.g. ["Access","Scope"] → node["Access"]["Scope"]. A
                // missing intermediate object skips that entry.
                for (int i = 0; i < path.Length - 1 && parent is not null; i++) parent = parent[path[i]] as JsonObject;
                // DeepClone is needed because a JsonNode can have only one parent. Attaching the
                // stored node would make the next Serialize throw.
                if (parent is not null) parent[path[^1]] = value?.DeepClone();
            }
        }
        return node.ToJsonString(json);
    }

    // Policy checks. Absent policy (or no opinion) = nothing is restricted.
    public static List<string>? AllowedTenants => List("AllowedTenants");
    /// <summary>True when <c>DisableGateway</c> is set.</summary>
    public static bool GatewayDisabled => Bool("DisableGateway") == true;
    /// <summary>True when <c>DisableExport</c> is set.</summary>
    public static bool ExportDisabled => Bool("DisableExport") == true;
    /// <summary>Addresses of the shared mailboxes the policy wants to exist; null = policy doesn't manage the list.</summary>
    public static List<string>? SharedMailboxes => List("SharedMailboxes");

    /// <summary>Whether a signed-in tenant may use the proxy. <paramref name="username"/> is the full login; the domain part counts too.</summary>
    public static bool TenantAllowed(string tenantId, string username)
    {
        var allowed = AllowedTenants;
        // A missing policy, or one with only blank entries, allows any tenant.
        if (allowed is null) return true;
        string domain = (username ?? "").Split('@').LastOrDefault() ?? "";
        return allowed.Any(a => string.Equals(a, tenantId, StringComparison.OrdinalIgnoreCase)
                             || (domain.Length > 0 && string.Equals(a, domain, StringComparison.OrdinalIgnoreCase)));
    }

    private static IEnumerable<string> Flags()
    {
        if (AllowedTenants is not null) yield return "AllowedTenants";
        if (GatewayDisabled) yield return "DisableGateway";
        if (ExportDisabled) yield return "DisableExport";
        if (SharedMailboxes is { } sm) yield return "SharedMailboxes(" + sm.Count + ")";
        if (Str("OrgKey") is not null) yield return "OrgKey";
    }
}
