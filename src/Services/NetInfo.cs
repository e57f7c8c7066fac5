using System.Net;
using System.Net.NetworkInformation;
using ObsaRex.Models;

namespace ObsaRex.Services;

/// <summary>
/// Helpers for the network-access feature: enumerating this machine's IPv4 addresses and checking a peer
/// address against the configured allow-list.
/// </summary>
public static class NetInfo
{
    // IPv4 addresses of this computer (cached — enumerating interfaces on every connection checkup would be
    // wasteful, and they very rarely change — refreshed each minute rather than on every connection).
    private static List<IPAddress> _own = new();
    /// <summary>
    /// Starts at long.MinValue so the first IsThisComputer call always enumerates. Read through
    /// Interlocked because it is a 64-bit value shared across connection threads.
    /// </summary>
    private static long _ownAt = long.MinValue;

    /// <summary>IPv4 addresses bound to this computer's active interfaces (loopback and tunnel interfaces and link-local addresses excluded).</summary>
    public static List<IPAddress> LocalIPv4()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 169 && b[1] == 254) continue; // APIPA
                    if (!list.Contains(ua.Address)) list.Add(ua.Address);
                }
            }
        }
        catch { /* no interfaces */ }
        return list;
    }

    /// <summary>The IPv4 addresses of the networks this computer is connected to (IPv4 gateway present), deduplicated; falls back to <see cref="LocalIPv4"/> when there are none.</summary>
    public static List<IPAddress> PrimaryIPv4()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var props = nic.GetIPProperties();
                bool gateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !g.Address.Equals(IPAddress.Any));
                if (!gateway) continue; // not connected to a network — don't present it
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 169 && b[1] == 254) continue;
                    if (!list.Contains(ua.Address)) list.Add(ua.Address);
                }
            }
        }
        catch { /* no interfaces */ }
        // When no interface has an IPv4 gateway, falls back to every usable local address rather
        // than returning an empty list.
        return list.Count > 0 ? list : LocalIPv4();
    }

    public static bool IsLoopback(IPAddress ip)
    {
        // A dual-mode socket reports ::ffff:127.0.0.1. IPAddress.IsLoopback only recognizes it
        // once it has been mapped back to IPv4.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return IPAddress.IsLoopback(ip);
    }

    /// <summary>True when this peer is the computer running the proxy itself (loopback or one of its own interface addresses).</summary>
    public static bool IsThisComputer(IPAddress ip)
    {
        if (IsLoopback(ip)) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _ownAt);
        // Refreshes at most once per 60,000 ms. _own is replaced as a whole and never modified, so
        // readers see either the old list or the new one.
        if (last == long.MinValue || now - last > 60_000)
        {
            _own = LocalIPv4();
            Interlocked.Exchange(ref _ownAt, now);
        }
        return _own.Contains(ip);
    }

    /// <summary>"Local network" only: RFC 1918, link-local, loopback (+ IPv6 ULA/link-local). No CGNAT/tunnels, no public IPs.</summary>
    public static bool IsPrivate(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC; // fc00::/7 ULA
        var b = ip.GetAddressBytes();
        return b[0] == 10                                   // 10/8
            || (b[0] == 172 && b[1] is >= 16 and <= 31)     // 172.16/12
            || (b[0] == 192 && b[1] == 168)                 // 192.168/16
            || (b[0] == 169 && b[1] == 254);                // link-local / APIPA
    }

    /// <summary>Whether a peer address is allowed, given the configured entries (IPs or CIDR ranges). Empty list = nothing allowed.</summary>
    public static bool IsAllowed(IPAddress ip, IReadOnlyList<string> allow)
    {
        // normalize an IPv4-mapped-to-IPv6 address to IPv4 so plain entries still match
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        foreach (var raw in allow)
        {
            var entry = raw.Trim();
            // Blank entries are skipped. An empty or all-blank list therefore allows nothing.
            if (entry.Length == 0) continue;
            // CIDR matching is IPv4-only (see InCidr), so an IPv6 peer can only match a plain
            // entry by equality.
            if (entry.Contains('/'))
            {
                if (InCidr(ip, entry)) return true;
            }
            else if (IPAddress.TryParse(entry, out var single) && single.Equals(ip))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Is this a plain IPv4 address or an IPv4 CIDR range?</summary>
    public static bool IsValidEntry(string raw)
    {
        var entry = raw.Trim();
        if (entry.Length == 0) return false;
        if (entry.Contains('/'))
        {
            var parts = entry.Split('/');
            return parts.Length == 2 && IPAddress.TryParse(parts[0], out var n)
                && n.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && int.TryParse(parts[1], out var bits) && bits >= 0 && bits <= 32;
        }
        return IPAddress.TryParse(entry, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
    }

    // ── internals ────────────────────────────────────────────────────────────
    private static bool InCidr(IPAddress ip, string cidr)
    {
        var slash = cidr.Split('/');
        if (slash.Length != 2 || !IPAddress.TryParse(slash[0], out var net) || !int.TryParse(slash[1], out var bits)) return false;
        if (net.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        if (bits < 0 || bits > 32) return false;
        uint a = ToUint(ip), n = ToUint(net);
        uint mask = bits == 0 ? 0u : uint.MaxValue << (32 - bits);
        return (a & mask) == (n & mask);
    }

    private static uint ToUint(IPAddress ip) { var b = ip.GetAddressBytes(); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }

    /// <summary>Command line that opens the firewall for the given ports: TCP inbound, one rule named <paramref name="ruleName"/>.</summary>
    public static string FirewallCommand(IEnumerable<int> ports, string ruleName = "ObsaRex")
    {
        // Distinct and sorted so the same port set always yields the same command. For example,
        // {8081, 993, 993} gives "993,8081".
        string portList = string.Join(",", ports.Distinct().OrderBy(p => p)); // "993,8081"
        // Other modes: the rule is bound to the service.
        if (!AppEnv.IsPackaged)
        {
            // Deleting by name first makes re-running replace the rule instead of adding a second
            // one with the same name. "| Out-Null" means this text is meant for PowerShell.
            return $"netsh advfirewall firewall delete rule name=\"{ruleName}\" | Out-Null; " +
                   $"netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={portList} service=ObsaRex";
        }
        // When the process path is unknown, the program-scoped cleanup step is left out.
        string program = Environment.ProcessPath ?? "";
        // Remove older inbound rules of this program first; the cleanup is scoped to this program only (program=).
        string cleanupOld = program.Length > 0
            ? $"netsh advfirewall firewall delete rule name=all dir=in program=\"{program}\" | Out-Null; "
            : "";
        return $"{cleanupOld}netsh advfirewall firewall delete rule name=\"{ruleName}\" | Out-Null; " +
               $"netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={portList}";
    }
}
