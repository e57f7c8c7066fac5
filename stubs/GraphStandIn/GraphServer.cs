// Stand-in for Microsoft Graph (the mail part of v1.0), which is a server that can't be had here:
// tests point GraphMailService at BaseUrl instead of https://graph.microsoft.com/v1.0.
// It holds mailboxes in memory and answers the requests GraphMailService sends from what it
// holds: folders, messages as MIME, paging by @odata.nextLink, sendMail delivery, moves, copies,
// flags and Graph's error bodies.
//
// Tokens: the bearer token IS the caller's address. A token that names no mailbox held here is
// 401. "/me" is the caller's mailbox; "/users/{address}" is that mailbox, opened by its owner or
// by an address granted access with Grant (else 403 ErrorAccessDenied; unknown address 404).
//
// Not Graph: ids are random base64url strings; $orderby sorts by receivedDateTime only; $filter,
// $search and JSON message bodies are not served (400). Messages created in a folder are
// drafts, as in Graph. With the Prefer IdType="ImmutableId" header (GraphMailService always sends
// it) a move keeps the message id; without it the id changes, as in Graph.
//
// Test knobs, nothing canned otherwise: ThrottleNext / ThrottleSendMail answer 429 with
// Retry-After; FailMessage makes one message's $value fail with a chosen status.
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using MimeKit;

namespace GraphStandIn;

/// <summary>A folder as the stand-in holds it (ParentId null for a top-level folder).</summary>
public sealed record GraphFolder(string Id, string DisplayName, string? ParentId, string? WellKnownName, int TotalItemCount, int UnreadItemCount);

/// <summary>A message as the stand-in holds it.</summary>
public sealed record GraphMessage(string Id, string FolderId, string? Subject, string? InternetMessageId,
    bool IsRead, bool IsDraft, bool IsFlagged, DateTimeOffset ReceivedDateTime, long Size, byte[] Mime);

public sealed partial class GraphServer : IDisposable
{
    private static readonly (string Name, string Display)[] WellKnown =
    [
        ("inbox", "Inbox"), ("sentitems", "Sent Items"), ("drafts", "Drafts"), ("deleteditems", "Deleted Items"),
        ("junkemail", "Junk Email"), ("archive", "Archive"), ("outbox", "Outbox"),
    ];
    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _origin;
    private readonly object _gate = new();
    private readonly Dictionary<string, Box> _boxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (int Status, int Times)> _failing = new(StringComparer.Ordinal);
    private readonly List<string> _requests = [];
    private long _seq;

    public GraphServer()
    {
        _listener.Start();
        _origin = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    /// <summary>Replaces https://graph.microsoft.com/v1.0, e.g. http://127.0.0.1:PORT/v1.0.</summary>
    public string BaseUrl => _origin + "/v1.0";

    /// <summary>The next N authenticated requests are answered 429 with Retry-After.</summary>
    public int ThrottleNext { get; set; }

    /// <summary>While true, every sendMail is answered 429 with Retry-After.</summary>
    public bool ThrottleSendMail { get; set; }

    /// <summary>The Retry-After (seconds) sent with a 429.</summary>
    public int RetryAfterSeconds { get; set; } = 1;

    /// <summary>Every request received so far, as "METHOD /v1.0/path?query" (URL-decoded).</summary>
    public IReadOnlyList<string> Requests { get { lock (_gate) return _requests.ToList(); } }

    public void Dispose() => _listener.Stop();

    // --- seeding and inspection ---------------------------------------------------------------

    /// <summary>Add a mailbox with the well-known folders (inbox, sentitems, drafts, ...).</summary>
    public void AddMailbox(string address, string? displayName = null)
    {
        lock (_gate)
        {
            var box = new Box(address, displayName ?? address);
            foreach (var (name, display) in WellKnown) box.Folders.Add(new Folder(NewId(), display, null, name));
            _boxes.Add(address, box);
        }
    }

    /// <summary>Let <paramref name="caller"/> open <paramref name="mailbox"/> through /users/{mailbox}.</summary>
    public void Grant(string mailbox, string caller)
    {
        lock (_gate) BoxOf(mailbox).Granted.Add(caller);
    }

    /// <summary>The id of a folder given by id or well-known name.</summary>
    public string FolderId(string address, string folder)
    {
        lock (_gate) return FindFolder(BoxOf(address), folder)?.Id ?? throw new ArgumentException("No folder " + folder);
    }

    /// <summary>Add a folder, at the top level or under <paramref name="parent"/> (id or well-known name).</summary>
    public string AddFolder(string address, string displayName, string? parent = null)
    {
        lock (_gate)
        {
            var box = BoxOf(address);
            var parentId = parent == null ? null : FolderId(address, parent);
            var f = new Folder(NewId(), displayName, parentId, null);
            box.Folders.Add(f);
            return f.Id;
        }
    }

    /// <summary>File a message given as MIME bytes into a folder (id or well-known name); returns its id.</summary>
    public string AddMessage(string address, string folder, byte[] mime, bool isRead = false, DateTimeOffset? received = null)
    {
        lock (_gate)
        {
            var box = BoxOf(address);
            var f = FindFolder(box, folder) ?? throw new ArgumentException("No folder " + folder);
            var m = NewMessage(mime, received ?? DateTimeOffset.UtcNow);
            m.IsRead = isRead;
            f.Messages.Add(m);
            return m.Id;
        }
    }

    /// <summary>All folders of a mailbox, nested ones included.</summary>
    public IReadOnlyList<GraphFolder> Folders(string address)
    {
        lock (_gate)
            return BoxOf(address).Folders.Select(f => new GraphFolder(f.Id, f.DisplayName, f.ParentId, f.WellKnownName,
                f.Messages.Count, f.Messages.Count(m => !m.IsRead))).ToList();
    }

    /// <summary>The messages of a folder (id or well-known name), oldest first.</summary>
    public IReadOnlyList<GraphMessage> Messages(string address, string folder)
    {
        lock (_gate)
        {
            var f = FindFolder(BoxOf(address), folder) ?? throw new ArgumentException("No folder " + folder);
            return f.Messages.OrderBy(m => (m.Received, m.Seq)).Select(m => new GraphMessage(m.Id, f.Id, m.Subject,
                m.InternetMessageId, m.IsRead, m.IsDraft, m.Flag == "flagged", m.Received, m.Mime.Length, m.Mime)).ToList();
        }
    }

    /// <summary>The next <paramref name="times"/> GETs of this message's $value answer <paramref name="status"/>.</summary>
    public void FailMessage(string messageId, int status = 500, int times = int.MaxValue)
    {
        lock (_gate) _failing[messageId] = (status, times);
    }

    // --- the model -----------------------------------------------------------------------------

    private sealed record Box(string Address, string DisplayName)
    {
        public string RootId { get; } = NewId();
        public HashSet<string> Granted { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<Folder> Folders { get; } = [];
    }

    private sealed record Folder(string Id, string DisplayName, string? ParentId, string? WellKnownName)
    {
        public List<Message> Messages { get; } = [];
    }

    private sealed class Message
    {
        public required string Id { get; set; }
        public required byte[] Mime { get; init; }
        public required long Seq { get; set; }
        public required DateTimeOffset Received { get; init; }
        public DateTimeOffset Sent { get; init; }
        public string? Subject { get; init; }
        public string? InternetMessageId { get; init; }
        public bool HasAttachments { get; init; }
        public List<MailboxAddress> From { get; init; } = [];
        public List<MailboxAddress> To { get; init; } = [];
        public List<MailboxAddress> Cc { get; init; } = [];
        public bool IsRead { get; set; }
        public bool IsDraft { get; set; }
        public string Flag { get; set; } = "notFlagged";

        public Message CopyAs(string id, long seq)
        {
            var copy = (Message)MemberwiseClone();
            (copy.Id, copy.Seq) = (id, seq);
            return copy;
        }
    }

    private Message NewMessage(byte[] mime, DateTimeOffset received)
    {
        var mm = MimeMessage.Load(new MemoryStream(mime, writable: false));
        received = DateTimeOffset.FromUnixTimeSeconds(received.ToUnixTimeSeconds()); // Graph keeps whole seconds
        return new Message
        {
            Id = NewId(), Mime = mime, Seq = ++_seq, Received = received,
            Sent = mm.Headers.Contains(HeaderId.Date) ? mm.Date : received,
            Subject = mm.Subject, InternetMessageId = string.IsNullOrEmpty(mm.MessageId) ? null : "<" + mm.MessageId + ">",
            HasAttachments = mm.Attachments.Any(),
            From = mm.From.Mailboxes.ToList(), To = mm.To.Mailboxes.ToList(), Cc = mm.Cc.Mailboxes.ToList(),
        };
    }

    private Box BoxOf(string address) =>
        _boxes.TryGetValue(address, out var b) ? b : throw new ArgumentException("No mailbox " + address);

    private static Folder? FindFolder(Box box, string idOrName) =>
        box.Folders.FirstOrDefault(f => f.Id == idOrName)
        ?? box.Folders.FirstOrDefault(f => string.Equals(f.WellKnownName, idOrName, StringComparison.OrdinalIgnoreCase));

    private static (Folder Folder, Message Message)? FindMessage(Box box, string id)
    {
        foreach (var f in box.Folders)
            foreach (var m in f.Messages)
                if (m.Id == id) return (f, m);
        return null;
    }

    private static string NewId() =>
        Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace('+', '-').Replace('/', '_');

    private static string Iso(DateTimeOffset d) => d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
