using System.Net;

namespace ObsaRex.Services.Proxy;

/// <summary>
/// The license limit on network computers. A host keeps its seat a while after hanging up - Outlook
/// reconnects a lot, and every reconnect must not cost a seat.
/// </summary>
public sealed class NetworkSeats
{
    /// <summary>The limit for one moment. <c>null</c> when no count applies.</summary>
    public Func<int?> Limit { get; set; } = () => null;

    /// <summary>The count reported by the host this machine talks to - the truth in network operation.</summary>
    public int? RemoteUsed { get; set; }

    /// <summary>How long a host that has hung up keeps its seat.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromMinutes(30);

    public event Action<IPAddress, int>? Refused;   // once per host and hour at most - it may knock every few seconds
    public event Action? Changed;

    /// <summary>Take a seat for this host, or refuse when the license's computers are all in use.</summary>
    public bool TryAcquire(IPAddress ip)
    {
        // IPv4-mapped IPv6 addresses are folded to IPv4, so one host never takes two seats.
        ip = Norm(ip);
        bool firstRefusal = false; int limit = 0;
        bool acquired = false;
        DateTime now;
        lock (_lock)
        {
            now = DateTime.UtcNow;
            // Expiring first frees seats whose hold ran out before the limit is checked.
            Expire(now);
            if (_seats.TryGetValue(ip, out var s))
            {
                // A host that already has a seat, active or held, is always admitted, even if the
                // limit has since dropped. Active counts its connections.
                s.Active++; s.LastSeen = now;
                return true;
            }

            int? lim = Limit();
            // A null limit means no cap. For example, with a limit of 2 and two seats held, a
            // third host is refused.
            if (lim is null || _seats.Count < lim)
            {
                _seats[ip] = new Seat { Active = 1, LastSeen = now };
                acquired = true;
            }
            else
            {
                limit = lim.Value;
                // The log line and the Refused event fire at most once per host per hour.
                if (!_refusedAt.TryGetValue(ip, out var ago) || now - ago > TimeSpan.FromHours(1))
                {
                    _refusedAt[ip] = now; firstRefusal = true;
                }
            }
        }
        // Events are raised outside the lock.
        if (acquired) { Changed?.Invoke(); return true; }
        if (firstRefusal)
        {
            AppLogger.Warn($"[SEATS] {ip} refused: the license allows {limit} network computer(s), all in use.");
            Refused?.Invoke(ip, limit);
        }
        return false;
    }

    public void Release(IPAddress ip)
    {
        ip = Norm(ip);
        lock (_lock)
        {
            if (!_seats.TryGetValue(ip, out var s)) return;
            // Active never drops below zero, and releasing an unknown host does nothing. Updating
            // LastSeen starts the Hold countdown.
            if (s.Active > 0) s.Active--;
            s.LastSeen = DateTime.UtcNow;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The number in use. On a host that works through another machine, the count reported by that machine -
    /// which holds the license and knows every host.
    /// </summary>
    public int Used
    {
        get
        {
            // Once a remote count is set, it replaces the local one entirely.
            if (RemoteUsed is int remote) return remote;
            lock (_lock) { Expire(DateTime.UtcNow); return _seats.Count; }
        }
    }

    /// <summary>For the console: every holder counted, and whether it is active or only being held.</summary>
    public List<(IPAddress Host, bool Active, DateTime Since)> Snapshot()
    {
        lock (_lock)
        {
            Expire(DateTime.UtcNow);
            return _seats.Select(kv => (kv.Key, kv.Value.Active > 0, kv.Value.LastSeen.ToLocalTime()))
                         .OrderBy(t => t.Item1.ToString()).ToList();
        }
    }

    private sealed class Seat { public int Active; public DateTime LastSeen; }

    private readonly Dictionary<IPAddress, Seat> _seats = [];
    private readonly Dictionary<IPAddress, DateTime> _refusedAt = [];
    private readonly object _lock = new();

    private void Expire(DateTime now)
    {
        List<IPAddress>? gone = null;
        foreach (var (ip, s) in _seats)
            if (s.Active == 0 && now - s.LastSeen > Hold) (gone ??= []).Add(ip);
        if (gone != null) foreach (var ip in gone) _seats.Remove(ip);
    }

    private static IPAddress Norm(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
}
