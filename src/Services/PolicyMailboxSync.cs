using System.Windows;
using System.Windows.Threading;
using ObsaRex.Models;
using ObsaRex.Services.Graph;

namespace ObsaRex.Services;

/// <summary>
/// The shared mailboxes come from the policy (<c>PolicyStore.SharedMailboxes</c>): every address gets its own tile.
/// This service only works when someone is signed in: policy addresses are added after a server-side access probe
/// (those without access are skipped), and policy tiles that are no longer in the policy or lost access are removed
/// again — manually added ones are never touched. Synced shortly after each sign-in and every 4 hours.
/// </summary>
public sealed class PolicyMailboxSync
{
    private static readonly TimeSpan Period = TimeSpan.FromHours(4);

    private readonly AppConfig _cfg;
    private readonly AuthService _auth;
    private readonly MailProxyHost _proxy;
    private Timer? _timer;
    private int _running;

    public PolicyMailboxSync(AppConfig cfg, AuthService auth, MailProxyHost proxy)
    { _cfg = cfg; _auth = auth; _proxy = proxy; }

    /// <summary>
    /// ??= keeps repeated Start calls from creating a second timer. The first tick comes after four
    /// hours; SyncSoon covers sign-in. Errors never escape, because SyncAsync catches them itself.
    /// </summary>
    public void Start() => _timer ??= new Timer(_ => _ = SyncAsync(), null, Period, Period);

    /// <summary>Called right after a successful login: only now can shared mailboxes from the policy be opened.</summary>
    public void SyncSoon() => Task.Run(async () =>
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        await SyncAsync();
    });

    public async Task SyncAsync()
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return; // only one sync at a time (timer + login sync could overlap)
        try
        {
            if (!_auth.IsSignedIn) return; // nobody logged in yet — the next sync catches it
            string own = _auth.Profile?.Email?.Trim() ?? "";
            var wanted = (PolicyStore.SharedMailboxes ?? new List<string>())
                .Where(a => IsEmail(a) && !a.Equals(own, StringComparison.OrdinalIgnoreCase)).ToList();
            // Mailboxes are read on the UI thread; the copied tuples let the probes below run off
            // it.
            var current = OnUi(() => _cfg.Mailboxes.Select(m => (m.Address, m.FromPolicy, m.Kind)).ToList());

            var toAdd = new List<string>();        // new policy mailbox, confirmed access
            var toRemove = new List<string>();     // policy tile no longer in the policy
            foreach (var m in current.Where(m => m.FromPolicy
                && !wanted.Contains(m.Address, StringComparer.OrdinalIgnoreCase)))
                toRemove.Add(m.Address);

            int skipped = 0;
            foreach (var address in wanted)
            {
                var cur = current.FirstOrDefault(m => m.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
                bool present = cur.Address is not null;
                // A manual tile with the same address wins: it is neither probed nor converted.
                if (present && !cur.FromPolicy) continue; // already a manually added tile — nothing to do
                // a policy tile that is already connected is only removed on a clear no (throttling or a network
                // hiccup at sync time keep it) — mailboxes that are not there yet require a yes
                using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var (access, detail) = await _proxy.Graph.ProbeMailboxAsync(address, probeCts.Token);
                switch (access)
                {
                    case MailboxAccess.Ok:
                        if (!present) toAdd.Add(address);
                        break;
                    case MailboxAccess.NoAccess or MailboxAccess.NotFound:
                        if (present) toRemove.Add(address);
                        else
                        {
                            skipped++;
                            AppLogger.Debug($"[POLICY] Shared mailbox {address}: {access} ({detail}) — skipped.");
                        }
                        break;
                    case MailboxAccess.Unknown: // network, throttling, Graph hiccup — try again next round
                        AppLogger.Debug($"[POLICY] Shared mailbox {address}: check failed ({detail}) — will retry later.");
                        break;
                }
            }

            // Nothing changed, so the UI thread is not disturbed.
            if (toAdd.Count == 0 && toRemove.Count == 0)
            {
                if (wanted.Count > 0) AppLogger.Debug($"[POLICY] Shared mailboxes: {wanted.Count} in policy, no changes ({skipped} without access).");
                return;
            }
            // Removals run before additions within one UI call. The dummy return value satisfies
            // OnUi<T>.
            OnUi(() =>
            {
                foreach (var address in toRemove)
                {
                    var m = _cfg.Mailboxes.FirstOrDefault(x => x.FromPolicy
                        && x.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
                    if (m is not null) _proxy.Remove(m);
                }
                foreach (var address in toAdd) _proxy.AddShared(address, fromPolicy: true);
                return 0;
            });
            AppLogger.Info($"[POLICY] Shared mailboxes from policy: +{toAdd.Count} connected, −{toRemove.Count} removed, {skipped} without access.");
        }
        catch (Exception ex) { AppLogger.Warn("[POLICY] Shared mailboxes sync: " + ex.Message); }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    private static T OnUi<T>(Func<T> f)
    {
        var d = Application.Current?.Dispatcher;
        // Invoke blocks until the UI thread has run f. Without an Application, f runs inline.
        return d is not null && !d.CheckAccess() ? d.Invoke(f) : f();
    }

    private static bool IsEmail(string s) =>
        s.Length is > 3 and < 255 && s.IndexOf('@') > 0 && s.IndexOf('@') == s.LastIndexOf('@') && !s.Contains(' ');
}
