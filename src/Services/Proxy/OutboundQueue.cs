/*
 * Keeps outgoing mail that could not be sent at once on disk and retries it through
 * GraphMailService in the background. TryEnqueue writes each message as an .eml file beside a
 * .json file holding its Item metadata, then adds the Item to an in-memory list guarded by _gate.
 * Start rebuilds that list from disk and runs a loop that wakes every five seconds, or when Kick
 * releases _wake, and drains due messages per sender, oldest first. A sent message is deleted. A
 * permanent failure, or a temporary one older than MaxAge, moves the .eml to outbox\failed. Any
 * other failure pushes back all of that sender's messages.
 */
namespace ObsaRex.Services.Proxy;

using System.IO;
using System.Text.Json;
using ObsaRex.Services.Graph;

public sealed class OutboundQueue
{
    private readonly GraphMailService _graph;
    /// <summary>
    /// _report gets results only for items whose Source is "RELAY"; _sent gets the sender after
    /// each successful delivery.
    /// </summary>
    private readonly Action<RelayEvent> _report;
    private readonly Action<string> _sent;
    private readonly NoticeBoard _notices;
    /// <summary>
    /// Replaced on every Start; cancelling it ends the loop and any send in progress.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly List<Item> _items = new();
    private readonly object _gate = new();
    /// <summary>
    /// Starts at zero, so the loop normally wakes on its five-second timeout; Kick releases it to
    /// run a pass at once.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);

    public OutboundQueue(GraphMailService graph, NoticeBoard notices, Action<RelayEvent> report, Action<string> sent)
    {
        _graph = graph; _notices = notices; _report = report; _sent = sent;
    }

    private static readonly string Dir = Path.Combine(ConfigStore.Dir, "outbox");
    private static readonly string FailedDir = Path.Combine(Dir, "failed");
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
    /// <summary>
    /// 2L &lt;&lt; 30 is 2,147,483,648 bytes (2 GiB), the cap on the summed Size of all queued
    /// items.
    /// </summary>
    public const long MaxBytes = 2L << 30;

    public int Count {
        // RemoteCount, when set from outside, takes precedence over the local list's count.
        get { if (RemoteCount is { } n) return n; lock (_gate) return _items.Count; }
    }
    public int? RemoteCount { get; set; }
    public long Bytes { get { lock (_gate) return _items.Sum(i => i.Size); } }
    public Func<string, bool> CanSend { get; init; } = _ => true;
    public bool HasPending(string sender)
    {
        lock (_gate) return _items.Any(i => i.Sender.Equals(sender, StringComparison.OrdinalIgnoreCase));
    }
    public event Action? Changed;

    public bool TryEnqueue(byte[] header, Stream body, string sender, bool shared, string ip, int recipients,
        string reason, OutageReason why = OutageReason.Throttled, bool notify = false, string subject = "")
    {
        // body.Length needs a seekable stream. The cap counts the new header and body against the
        // bytes already queued.
        if (Bytes + header.Length + body.Length > MaxBytes) return false;
        Directory.CreateDirectory(Dir);
        // The Id is a 17-digit UTC timestamp, a dash and the first 22 hex digits of a GUID, cut to
        // 40 characters. The first attempt waits for the sender's current send cooldown, or 15
        // seconds when there is none.
        var item = new Item { Id = (DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N")).Substring(0, 40),
            Sender = sender, Shared = shared, Ip = ip, Recipients = recipients, Created = DateTime.UtcNow,
            NextAttempt = DateTime.UtcNow + (GraphMailService.SendCooldown(shared ? sender : null) ?? TimeSpan.FromSeconds(15)),
            LastError = reason, Notify = notify, Subject = subject, Source = notify ? "SMTP" : "RELAY" };
        // A new message never becomes due before an older message of the same sender, so
        // per-sender order holds when the loop groups due items.
        lock (_gate) foreach (var o in _items.Where(x => x.Sender.Equals(sender, StringComparison.OrdinalIgnoreCase)))
            if (o.NextAttempt > item.NextAttempt) item.NextAttempt = o.NextAttempt;
        var eml = Path.Combine(Dir, item.Id + ".eml");
        try
        {
            // CreateNew throws instead of overwriting an existing file of the same name.
            using (var f = new FileStream(eml, FileMode.CreateNew, FileAccess.Write))
            {
                f.Write(header);
                body.CopyTo(f);
                // Size is the stored length, header plus body, which Bytes sums against MaxBytes.
                item.Size = f.Length;
            }
            // mustWrite makes a failed metadata write throw into the catch, which deletes the .eml
            // so no file without metadata is left.
            SaveMeta(item, mustWrite: true);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[QUEUE] cannot store message: " + ex.Message);
            try { File.Delete(eml); } catch { }
            return false;
        }
        // The item joins the list only after both files are on disk, so the loop never picks up an
        // item without its files.
        lock (_gate) _items.Add(item);
        AppLogger.Info($"[QUEUE] {ip}: message queued for {sender} ({reason}). In queue: {Count}.");
        if (notify) _notices.Queued(sender, subject, DateTime.Now, why);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Stop cancels any earlier loop first. Load then resets every item to due now. The loop task
    /// runs on the thread pool and is not awaited.
    /// </summary>
    public void Start() { Stop(); Load(); var cts = _cts = new CancellationTokenSource(); _ = Task.Run(() => LoopAsync(cts.Token)); }
    public void Stop() { try { _cts?.Cancel(); } catch { } _cts = null; }
    /// <summary>The mail service is reachable again — try queued mail now instead of waiting for the current back-off.</summary>
    public void Kick()
    {
        int n;
        lock (_gate)
        {
            foreach (var i in _items)
                if (GraphMailService.SendCooldown(i.Shared ? i.Sender : null) == null)
                    i.NextAttempt = DateTime.UtcNow;
            n = _items.Count;
        }
        if (n == 0) return;
        AppLogger.Info($"[QUEUE] Connection to Microsoft 365 restored — sending {n} queued message(s).");
        _wake.Release();
    }

    /// <summary>
    /// Rebuilds the list from the .json files in the outbox; it runs only from Start.
    /// </summary>
    private void Load()
    {
        lock (_gate)
        {
            _items.Clear();
            if (!Directory.Exists(Dir)) return;
            foreach (var meta in Directory.GetFiles(Dir, "*.json"))
            {
                try
                {
                    var it = JsonSerializer.Deserialize<Item>(File.ReadAllText(meta));
                    // Metadata that deserializes to null, or whose .eml is missing, is deleted. A
                    // file that fails to parse is only logged.
                    if (it == null || !File.Exists(Path.Combine(Dir, it.Id + ".eml"))) { File.Delete(meta); continue; }
                    // Every reloaded item is due at once, whatever back-off it had before.
                    it.NextAttempt = DateTime.UtcNow;
                    _items.Add(it);
                }
                catch (Exception ex) { AppLogger.Warn("[QUEUE] skip " + Path.GetFileName(meta) + ": " + ex.Message); }
            }
            _items.Sort((a, b) => a.Created.CompareTo(b.Created));
            var known = _items.Select(i => i.Id).ToHashSet();
            // Any .eml without loaded metadata is deleted, including one whose .json failed to
            // parse above.
            foreach (var eml in Directory.GetFiles(Dir, "*.eml"))
                if (!known.Contains(Path.GetFileNameWithoutExtension(eml)))
                    try { File.Delete(eml); } catch { }
        }
        if (Count > 0) AppLogger.Info($"[QUEUE] {Count} message(s) waiting to be sent.");
    }

    /// <summary>
    /// Each pass snapshots the due items that CanSend allows and groups them by sender, ignoring
    /// case. Senders drain in parallel, each in Created order, and the next wait begins only after
    /// every group has finished.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancellation during the wait ends the loop. A timeout just returns false, and the
            // pass runs anyway.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            List<IGrouping<string, Item>> groups;
            lock (_gate)
                groups = _items.Where(i => i.NextAttempt <= DateTime.UtcNow && CanSend(i.Sender))
                    .GroupBy(i => i.Sender, StringComparer.OrdinalIgnoreCase).ToList();
            await Task.WhenAll(groups.Select(g => DrainAsync(g.OrderBy(i => i.Created).ToList(), ct)));
        }
    }

    /// <summary>
    /// Sends one sender's items in order. The first temporary failure ends the rest of the group
    /// for this pass.
    /// </summary>
    private async Task DrainAsync(List<Item> items, CancellationToken ct)
    {
        foreach (var it in items)
        {
            if (ct.IsCancellationRequested) return;
            var eml = Path.Combine(Dir, it.Id + ".eml");
            // Attempts counts every try, including the one that succeeds, and it drives the
            // back-off below.
            it.Attempts++;
            try
            {
                // The header is empty because the .eml already holds the whole message. The sender
                // is passed only for shared items.
                await _graph.SendMimeAsync(Array.Empty<byte>(), () => File.OpenRead(eml),
                    it.Shared ? it.Sender : null, ct, maxWait: TimeSpan.FromSeconds(30));
                Remove(it, eml);
                var age = DateTime.UtcNow - it.Created;
                AppLogger.Ok($"[QUEUE] {it.Ip} → sent as {it.Sender} after {Human(age)} in queue. Left: {Count}.");
                if (it.Source == "RELAY") _report(new RelayEvent(DateTime.Now, it.Ip, RelayResult.Sent, $"{it.Sender} → {it.Recipients} recipient(s), from queue"));
                _sent(it.Sender);
                // QueueEmptied fires only once nothing of this sender remains queued.
                if (!HasPending(it.Sender)) _notices.QueueEmptied(it.Sender);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                it.LastError = ex.Message;
                var temp = Failure.IsTemporary(ex, ct);
                // Permanent failures, and temporary ones older than 24 hours, go to Fail, and the
                // sender's next item is tried.
                if (!temp || DateTime.UtcNow - it.Created > MaxAge)
                {
                    Fail(it, eml, temp ? $"not delivered within {MaxAge.TotalHours:0} h: {ex.Message}" : ex.Message);
                    continue;
                }
                // Without a cooldown the wait is 15 · 2^min(Attempts, 6) seconds, capped at 600.
                // Attempt 1 waits 30 s, attempt 3 waits 120 s and attempt 5 waits 480 s. From
                // attempt 6 on, 960 is capped to 600 s.
                var wait = GraphMailService.SendCooldown(it.Shared ? it.Sender : null)
                    ?? TimeSpan.FromSeconds(Math.Min(600, 15 * Math.Pow(2, Math.Min(it.Attempts, 6))));
                // The wait covers all of the sender's items so later messages cannot overtake the
                // failed one. Only the failed item's metadata is rewritten; the others keep the
                // new time in memory only.
                lock (_gate) foreach (var o in _items.Where(x => x.Sender.Equals(it.Sender, StringComparison.OrdinalIgnoreCase)))
                        o.NextAttempt = DateTime.UtcNow + wait;
                SaveMeta(it);
                AppLogger.Info($"[QUEUE] {it.Sender}: Microsoft 365 not available ({Failure.Reason(ex)}), next attempt in {Human(wait)}. In queue: {Count}.");
                // Returning leaves the rest of this group for a later pass.
                return;
            }
        }
    }

    private void Remove(Item it, string eml)
    {
        lock (_gate) _items.Remove(it);
        try { File.Delete(Path.Combine(Dir, it.Id + ".json")); } catch (Exception ex) { AppLogger.Warn("[QUEUE] cannot remove " + it.Id + ".json: " + ex.Message); }
        try { File.Delete(eml); } catch { }
        Changed?.Invoke();
    }
    /// <summary>
    /// The item leaves the list even when the move fails. Its .eml and .json then stay in the
    /// outbox, and Load queues it again at the next Start.
    /// </summary>
    private void Fail(Item it, string eml, string why)
    {
        lock (_gate) _items.Remove(it);
        string kept = $"Saved to outbox\\failed\\{it.Id}.eml.";
        try
        {
            Directory.CreateDirectory(FailedDir);
            // overwrite replaces an earlier failed file with the same id.
            File.Move(eml, Path.Combine(FailedDir, it.Id + ".eml"), overwrite: true);
            File.Delete(Path.Combine(Dir, it.Id + ".json"));
        }
        catch (Exception ex) { kept = $"It stays in the outbox, the move to outbox\\failed failed: {ex.Message}"; }
        AppLogger.Error($"[QUEUE] {it.Ip} → {it.Sender}: message NOT delivered ({why}). {kept}");
        if (it.Source == "RELAY") _report(new RelayEvent(DateTime.Now, it.Ip, RelayResult.Error, "from queue: " + why));
        if (it.Notify) _notices.Failed(it.Sender, it.Subject, it.Created.ToLocalTime(), why);
        if (!HasPending(it.Sender)) _notices.QueueEmptied(it.Sender);
        Changed?.Invoke();
    }
    private static void SaveMeta(Item it, bool mustWrite = false)
    {
        // Write errors on updates are ignored; the item still runs from memory until the next
        // Load. A new item's first write must succeed, or Load would drop its .eml.
        try { File.WriteAllText(Path.Combine(Dir, it.Id + ".json"), JsonSerializer.Serialize(it)); } catch when (!mustWrite) { }
    }
    /// <summary>
    /// Under a minute it shows whole seconds, at least 1, so 0.4 s gives "1 s". Otherwise it shows
    /// whole minutes and the seconds part, so 125 s gives "2 min 5 s".
    /// </summary>
    private static string Human(TimeSpan t) => t.TotalMinutes < 1 ? $"{Math.Max(1, (int)t.TotalSeconds)} s" : $"{(int)t.TotalMinutes} min {t.Seconds} s";

    /// <summary>
    /// Serialized as the .json metadata file. Source is "SMTP" when notify was set at enqueue and
    /// "RELAY" otherwise.
    /// </summary>
    public sealed class Item
    {
        public bool Shared { get; set; }
        public int Recipients { get; set; }
        public DateTime Created { get; set; }
        public DateTime NextAttempt { get; set; }
        public int Attempts { get; set; }
        public bool Notify { get; set; }
        public long Size { get; set; }
        public string Id { get; set; } = "";
        public string Sender { get; set; } = "";
        public string Ip { get; set; } = "";
        public string LastError { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Source { get; set; } = "RELAY";
    }
}
