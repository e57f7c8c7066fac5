/*
 * Keeps per-mailbox notices in one list guarded by a single lock, saves the whole list as JSON
 * after every change and renders each notice on demand as a MIME message. Queued, Failed,
 * QueueEmptied and Remove are the only methods that change the list, and each ends in Commit,
 * which bumps Version, rewrites the file and raises Changed, so readers can either poll Version or
 * subscribe. For and Any match mailboxes ignoring case, and For returns a copy that callers can
 * enumerate without holding the lock. Rendered messages are cached by notice id, and Remove drops
 * the cache entry together with the notice.
 */
using System.IO;
using System.Text.Json;
using MimeKit;

namespace ObsaRex.Services.Proxy;

/// <summary>
/// Notices ObsaRex puts into <b>this machine's own mailbox</b> - when and why mail is queued, and when
/// something could not be delivered at all. Stored as JSON in ObsaRex's own data folder.
/// </summary>
public sealed class NoticeBoard
{
    private static readonly string FilePath = Path.Combine(ConfigStore.Dir, "notices.json");
    /// <summary>
    /// Incremented by Commit through Interlocked and read through Volatile, so Version works as a
    /// cheap change counter without taking the lock.
    /// </summary>
    private int _version;
    private readonly List<Notice> _items = [];
    /// <summary>
    /// Rendered message bytes per notice id; filled by Mime and cleared only by Remove.
    /// </summary>
    private readonly Dictionary<string, byte[]> _mime = [];
    private readonly object _gate = new();

    public enum Kind { Queued, Failed }

    public sealed class Notice
    {
        public string Id { get; set; } = "";
        public string Mailbox { get; set; } = "";
        public Kind Type { get; set; }
        public DateTime Created { get; set; }
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
    }

    public event Action? Changed;

    public NoticeBoard() => Load();

    public int Version => Volatile.Read(ref _version);

    public List<Notice> For(string mailbox)
    {
        lock (_gate) return _items.Where(n => n.Mailbox.Equals(mailbox, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Whether the mailbox has anything waiting.</summary>
    public bool Any(string mailbox)
    {
        lock (_gate) return _items.Any(n => n.Mailbox.Equals(mailbox, StringComparison.OrdinalIgnoreCase));
    }

    public void Queued(string mailbox, string subject, DateTime when, OutageReason reason)
    {
        lock (_gate)
        {
            // One queued notice per mailbox is enough.
            if (_items.Any(n => n.Type == Kind.Queued && n.Mailbox.Equals(mailbox, StringComparison.OrdinalIgnoreCase)))
                return;
        }

        // Only SignIn and Throttled have their own wording; any other OutageReason value falls
        // back to the offline reason and advice texts.
        var (reasonKey, adviceKey) = reason switch
        {
            OutageReason.SignIn    => ("L_Notice_ReasonSignIn",    "L_Notice_AdviceSignIn"),
            OutageReason.Throttled => ("L_Notice_ReasonThrottled", "L_Notice_AdviceThrottled"),
            _                      => ("L_Notice_ReasonOffline",   "L_Notice_AdviceOffline"),
        };

        Add(new Notice
        {
            Mailbox = mailbox, Type = Kind.Queued, Created = DateTime.Now,
            Subject = Loc.T("L_Notice_QueuedSubject"),
            Body = Loc.F("L_Notice_QueuedBody",
                Display(subject), when.ToString("dd.MM.yyyy HH:mm"), Loc.T(reasonKey), Loc.T(adviceKey),
                Environment.MachineName),
        });
    }

    /// <summary>The queue cleared itself - whatever was waiting went out, and the notice that said so is no longer true.</summary>
    public void QueueEmptied(string mailbox)
    {
        int n;
        lock (_gate) n = _items.RemoveAll(x => x.Type == Kind.Queued
            && x.Mailbox.Equals(mailbox, StringComparison.OrdinalIgnoreCase));
        // Commit runs only when something was actually removed, so calling this for a mailbox with
        // no queued notice neither rewrites the file nor raises Changed.
        if (n > 0) Commit();
    }

    public void Failed(string mailbox, string subject, DateTime when, string why)
    {
        Add(new Notice
        {
            Mailbox = mailbox, Type = Kind.Failed, Created = DateTime.Now,
            Subject = Loc.F("L_Notice_FailedSubject", Display(subject)),
            Body = Loc.F("L_Notice_FailedBody",
                Display(subject), when.ToString("dd.MM.yyyy HH:mm"), why, Environment.MachineName),
        });
    }

    public void Remove(string id)
    {
        int n;
        lock (_gate) { n = _items.RemoveAll(x => x.Id == id); _mime.Remove(id); }
        if (n > 0) Commit();
    }

    /// <summary>The notice as a finished RFC 822 message for the virtual server - cached until the notice changes.</summary>
    public byte[]? Mime(string id)
    {
        lock (_gate)
        {
            if (_mime.TryGetValue(id, out var b)) return b;
            var n = _items.FirstOrDefault(x => x.Id == id);
            if (n == null) return null;

            var msg = new MimeMessage();
            msg.From.Add(new MailboxAddress("ObsaRex", "obsarex@obsarex.local"));
            msg.To.Add(MailboxAddress.Parse(n.Mailbox));
            msg.Subject = n.Subject;
            msg.Date = n.Created;
            msg.MessageId = "notice-" + n.Id + "@obsarex.local";
            msg.Importance = n.Type == Kind.Failed ? MessageImportance.High : MessageImportance.Normal;
            msg.Body = new TextPart("plain") { Text = n.Body };

            using var ms = new MemoryStream();
            msg.WriteTo(ms);
            // Later calls for this id return this same cached array.
            return _mime[id] = ms.ToArray();
        }
    }

    private void Add(Notice n)
    {
        // The 32-digit hex Guid is cut to its first 16 characters; the id also ends up in the
        // Message-Id that Mime builds.
        n.Id = Guid.NewGuid().ToString("N")[..16];
        lock (_gate) _items.Add(n);
        AppLogger.Info($"[NOTICE] {n.Mailbox}: «{n.Subject}» shown in the mailbox.");
        Commit();
    }

    /// <summary>A message without a subject - give the notice a name of its own.</summary>
    private static string Display(string subject) => string.IsNullOrWhiteSpace(subject) ? Loc.T("L_Notice_NoSubject") : subject;

    private void Commit()
    {
        Interlocked.Increment(ref _version);
        string json;
        // The list is serialized under the lock so the snapshot is consistent, but the file is
        // written outside it; a failed write is only logged, Changed is still raised, and the
        // in-memory list stays current until the next successful save.
        lock (_gate) json = JsonSerializer.Serialize(_items);
        try { File.WriteAllText(FilePath, json); }
        catch (Exception e) { AppLogger.Debug("[NOTICE] save: " + e.Message); }
        Changed?.Invoke();
    }

    private void Load()
    {
        try
        {
            // A missing or unreadable file leaves the board empty instead of making construction
            // fail.
            if (!File.Exists(FilePath)) return;
            var list = JsonSerializer.Deserialize<List<Notice>>(File.ReadAllText(FilePath));
            if (list != null) lock (_gate) _items.AddRange(list);
        }
        catch (Exception e) { AppLogger.Debug("[NOTICE] load: " + e.Message); }
    }
}
