namespace ObsaRex.Services;

/// <summary>
/// What the built-in Windows firewall (Microsoft Defender Firewall) does with this app. Inbound
/// is the one that matters (it decides if others can reach us). Read-only here.
/// Predicts a block instead of scanning in the dark.
/// </summary>
public static class FirewallInfo
{
    public readonly record struct State(bool Readable, bool AppAllowed, bool AllowAllPorts,
        HashSet<int> Ports, bool AppBlocked = false);

    /// <summary>
    /// What we found last. <see cref="Inspect"/> walks every rule in the policy store, so the
    /// result is reused for ten seconds unless a caller forces a fresh walk.
    /// </summary>
    private static State _cache = new(false, false, false, new HashSet<int>());
    private static DateTime _at = DateTime.MinValue;
    private static readonly object Gate = new();

    /// <summary>
    /// Reads the policy store. Throttled to ONE walk per ten seconds; <paramref name="force"/>
    /// walks again regardless.
    /// </summary>
    public static State Inspect(bool force = false)
    {
        lock (Gate) return InspectLocked(force);
    }

    private static State InspectLocked(bool force)
    {
        // MinValue means no walk has happened yet, so the first call always reads the store.
        if (!force && _at != DateTime.MinValue && (DateTime.UtcNow - _at).TotalSeconds < 10)
            return _cache;

        var set = new HashSet<int>();
        bool any = false, allPorts = false, readable = false, explicitBlock = false;

        // Inbound to THIS app means something OTHER than this machine is connecting to us.
        string selfPath = Environment.ProcessPath ?? "";
        // Our own package: a rule scoped to it is ours. No package sid = no such rule,
        // matched by path only.
        string? ownPkg = AppEnv.PackageSid;
        try
        {
            Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (t != null)
            {
                dynamic fw = Activator.CreateInstance(t);
                readable = true;
                // The profiles the CURRENT network falls under. A rule bound to other profiles
                // does not apply here. 0 reads as "any profile".
                int curProfiles = 0;
                // If the current profiles cannot be read, the value stays 0, and every rule is
                // then treated as applying to this network.
                try { curProfiles = (int)fw.CurrentProfileTypes; } catch { }
                foreach (dynamic rule in fw.Rules)
                {
                    try
                    {
                        if (!rule.Enabled) continue;
                        int dir = (int)rule.Direction;     // inbound only
                        if (dir != 1) { continue; }
                        int act = (int)rule.Action;       // 1=allow 0=block
                        int proto = (int)rule.Protocol;   // 6=TCP 256=ANY 17=UDP
                        string app = rule.ApplicationName as string ?? "";

                        // Block rules first. A block on our own binary or package that applies
                        // to the current profiles marks the app as blocked.
                        if (act == 0 && proto is 6 or 256)
                        {
                            // && binds tighter than ||, so a package match marks a block even when
                            // the rule names no application path.
                            if ((app.Length > 0 && string.Equals(app, selfPath, StringComparison.OrdinalIgnoreCase) || IsOwnAppPackage(rule, ownPkg))
                                && (curProfiles == 0 || ((int)rule.Profiles & curProfiles) != 0))
                            {
                                explicitBlock = true;
                            }
                            continue;
                        }

                        // Protocol 256 (any) also covers TCP, so it counts the same as 6.
                        if (act != 1 || (proto is not (6 or 256))) continue;

                        // Bound to another network: the rule does not apply here.
                        if (curProfiles != 0 && ((int)rule.Profiles & curProfiles) == 0)
                            continue;

                        // A rule scoped to our own package is ours.
                        if (IsOwnAppPackage(rule, ownPkg))
                        {
                            string pkgPorts = rule.LocalPorts as string ?? "";
                            // An empty or "*" port list on our own package rule clears the whole
                            // app.
                            if (pkgPorts.Length == 0 || pkgPorts == "*") { any = true; continue; }
                            CollectPorts(pkgPorts, set);
                            continue;
                        }
                        // A rule scoped to another package, owner or user list is not a
                        // general clearance.
                        if (NonEmpty(() => (string)(rule.LocalAppPackageId ?? ""))) continue;
                        if (NonEmpty(() => (string)(rule.LocalUserOwner ?? ""))) continue;
                        if (NonEmpty(() => (string)(rule.LocalUserAuthorizedList ?? ""))) continue;
                        // A null address list reads as "*", meaning all local addresses.
                        string al = rule.LocalAddresses as string ?? "*";
                        if (!(al.Length == 0 || al == "*")) continue;   // applies to a narrower audience; not a general clearance on our network
                        string appPath = rule.ApplicationName as string ?? "";
                        string lp = rule.LocalPorts as string ?? "";
                        if (appPath.Length > 0)
                        {
                            // A path-scoped rule is only ours when it keeps our exact
                            // binary path.
                            if (selfPath.Length > 0 && string.Equals(appPath, selfPath, StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.IsNullOrEmpty(lp) || lp == "*") any = true;
                                else CollectPorts(lp, set);
                            }
                            continue;
                        }
                        string svc = rule.ServiceName as string ?? "";
                        if (svc.Length > 0 && svc != "*")
                        {
                            // A service-scoped rule only counts for the ObsaRex service,
                            // and not in the default mode.
                            if (AppEnv.Mode != default && svc.Equals(AppEnv.ServiceName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.IsNullOrEmpty(lp) || lp == "*") any = true;
                                else CollectPorts(lp, set);
                            }
                            continue;
                        }
                        // A rule with no application, service or scope and no port list opens
                        // every port for every program. That is why it sets allPorts and not any.
                        if (string.IsNullOrEmpty(lp) || lp == "*") allPorts = true;
                        else CollectPorts(lp, set);
                    }
                    catch { }
                }
            }
        }
        catch
        {
            // The set may already hold ports from rules read before the failure. Readable false
            // makes MissingInbound ignore them.
            readable = false;
        }
        // AppAllowed needs an app-wide allow and no applicable block. A block wins over any number
        // of allow rules.
        _cache = new State(readable, any && !explicitBlock, allPorts, set, explicitBlock);
        lock (Gate) _at = DateTime.UtcNow;
        return _cache;
    }

    /// <summary>
    /// True iff a read succeeded and returned something non-empty (a package/owner/list scope).
    /// Any exception - COM throw or InvalidCastException on a throwing getter - counts as no
    /// such scope.
    /// </summary>
    private static bool NonEmpty(Func<string> read)
    {
        // A throwing getter counts as unscoped, so the rule can still count as a general
        // clearance.
        try { return !string.IsNullOrEmpty(read()); }
        catch { return false; }
    }

    /// <summary>
    /// Ports a firewall rule on THIS app is missing for (against the set in <paramref name="ports"/>).
    /// Empty = nothing missing, or the store is unreadable (no basis for a claim). All ports =
    /// one app block covers them all (explicit allows do not override a block).
    /// </summary>
    public static List<int> MissingInbound(IEnumerable<int> ports)
    {
        var s = Inspect();
        // Without a readable store there is no basis for a claim, so nothing is reported missing.
        if (!s.Readable) return new();
        // A block covers every requested port, so all of them are reported once each, in ascending
        // order.
        if (s.AppBlocked) return ports.Distinct().OrderBy(p => p).ToList();
        if (s.AppAllowed || s.AllowAllPorts) return new();
        // Ports requested {25, 143, 25} against a covered set {143} give [25].
        return ports.Where(p => !s.Ports.Contains(p)).Distinct().OrderBy(p => p).ToList();
    }

    /// <summary>
    /// Adds list/range strings to the covered set. A range is walked port by port up to a cap of
    /// 5000 ports, so a very wide band does not enumerate every number on each read.
    /// </summary>
    private static void CollectPorts(string localPorts, HashSet<int> set)
    {
        foreach (var part in localPorts.Split(','))
        {
            var t = part.Trim();
            if (t.Contains('-'))
            {
                var b = t.Split('-');
                if (int.TryParse(b[0], out int from) && int.TryParse(b[1], out int to))
                    for (int p = from; p <= to && p - from < 5000; p++) set.Add(p);
            }
            else if (int.TryParse(t, out int p)) set.Add(p);
        }
    }

    /// <summary>
    /// True when the rule's package scope names our own package (<paramref name="ownPkg"/>).
    /// False when there is no package, the rule names a different one, or the scope is unreadable.
    /// </summary>
    private static bool IsOwnAppPackage(dynamic rule, string? ownPkg)
    {
        try
        {
            string appPkg = (string)rule.LocalAppPackageId;
            // With no package sid, a rule never counts as ours through the package, whatever it
            // names.
            return ownPkg != null && string.Equals(appPkg, ownPkg, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
