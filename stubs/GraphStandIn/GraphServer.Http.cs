// The HTTP side of the Graph stand-in (see GraphServer.cs): routing, the JSON it answers with,
// paging and errors. It speaks plain HTTP/1.1 over a TcpListener rather than HttpListener, which
// on Windows would need a URL reservation (admin rights) to listen on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MimeKit;
using MimeKit.Utils;

namespace GraphStandIn;

public sealed partial class GraphServer
{
    private const string NotFound = "The specified object was not found in the store.";

    private sealed record Reply(int Status, JsonNode? Json = null, byte[]? Bytes = null, int? RetryAfter = null);

    private sealed record Req(string RawPath, string RawQuery, Dictionary<string, string> Query, byte[] Body,
        string? ContentType, bool ImmutableIds);

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>One HTTP/1.1 request per connection (answered with Connection: close): a request
    /// line, headers, and a body by Content-Length or chunked.</summary>
    private void Serve(TcpClient client)
    {
        using var _ = client;
        client.ReceiveTimeout = client.SendTimeout = 30_000;
        try
        {
            var net = client.GetStream();
            var input = new BufferedStream(net);
            if (ReadLine(input)?.Split(' ') is not [var method, var target, ..]) return;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var line = ReadLine(input); !string.IsNullOrEmpty(line); line = ReadLine(input))
                if (line.IndexOf(':') is > 0 and var c) headers[line[..c].Trim()] = line[(c + 1)..].Trim();
            var body = new MemoryStream();
            if (headers.GetValueOrDefault("Transfer-Encoding")?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true)
                for (int n; (n = Convert.ToInt32((ReadLine(input) ?? throw new IOException("Connection closed")).Split(';')[0].Trim(), 16)) > 0; ReadLine(input))
                    CopyExactly(input, body, n);
            else CopyExactly(input, body, int.Parse(headers.GetValueOrDefault("Content-Length", "0")));

            Reply reply;
            try
            {
                lock (_gate)
                    reply = Route(method, target, headers.GetValueOrDefault("Authorization"), headers.GetValueOrDefault("Prefer"),
                        headers.GetValueOrDefault("Content-Type"), body.ToArray());
            }
            catch (Exception ex) { reply = Error(500, "ErrorInternalServerError", ex.Message); }

            var data = reply.Bytes ?? (reply.Json == null ? [] : Encoding.UTF8.GetBytes(reply.Json.ToJsonString(JsonOut)));
            var head = new StringBuilder($"HTTP/1.1 {reply.Status} {(HttpStatusCode)reply.Status}\r\nContent-Length: {data.Length}\r\nConnection: close\r\n");
            if (reply.Bytes != null) head.Append("Content-Type: text/plain\r\n");
            else if (reply.Json != null) head.Append("Content-Type: application/json; charset=utf-8\r\n");
            if (reply.RetryAfter is { } wait) head.Append($"Retry-After: {wait}\r\n");
            net.Write(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
            net.Write(data);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or FormatException or OverflowException) { }
    }

    private static string? ReadLine(Stream s)
    {
        var line = new StringBuilder();
        for (int b; (b = s.ReadByte()) != '\n'; line.Append((char)b))
            if (b < 0) return null;
        return line.ToString().TrimEnd('\r');
    }

    private static void CopyExactly(Stream from, Stream to, int count)
    {
        var buffer = new byte[count];
        from.ReadExactly(buffer);
        to.Write(buffer);
    }

    private Reply Route(string method, string rawUrl, string? authorization, string? prefer, string? contentType, byte[] body)
    {
        _requests.Add(method + " " + Uri.UnescapeDataString(rawUrl));
        var q = rawUrl.IndexOf('?');
        var rawPath = q < 0 ? rawUrl : rawUrl[..q];
        var rawQuery = q < 0 ? "" : rawUrl[(q + 1)..];
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)))
            query[Unescape(pair[0])] = pair.Length > 1 ? Unescape(pair[1]) : "";
        var seg = rawPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (seg is not ["v1.0", _, ..]) return Error(400, "BadRequest", "Invalid version: the path must start with /v1.0/.");

        var token = authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true ? authorization[7..].Trim() : "";
        if (token.Length == 0) return Error(401, "InvalidAuthenticationToken", "Access token is empty.");
        // The bearer token is looked up as a mailbox key in this stub, unlike Graph, which
        // validates a signed access token.
        if (!_boxes.TryGetValue(token, out var caller))
            return Error(401, "InvalidAuthenticationToken", "Access token validation failure: the token names no user held here.");
        if (ThrottleNext > 0) { ThrottleNext--; return Throttled(); }

        Box? box;
        string[] rest;
        if (seg[1] == "me") { box = caller; rest = seg[2..]; }
        else if (seg is [_, "users", var user, ..])
        {
            if (!_boxes.TryGetValue(user, out box)) return Error(404, "ErrorInvalidUser", $"The requested user '{user}' is invalid.");
            if (!ReferenceEquals(box, caller) && !box.Granted.Contains(caller.Address))
                return Error(403, "ErrorAccessDenied", "Access is denied. Check credentials and try again.");
            rest = seg[3..];
        }
        else return Error(400, "BadRequest", $"Resource not found for the segment '{seg[1]}'.");

        var r = new Req(rawPath, rawQuery, query, body, contentType,
            prefer?.Contains("ImmutableId", StringComparison.OrdinalIgnoreCase) == true);
        // Only these routes are served. Any other Graph request gets 400 in this stub, where Graph
        // would serve it.
        return (method, rest) switch
        {
            ("POST", ["sendMail"]) => SendMail(box, r),
            ("GET", ["mailFolders"]) => ListFolders(box, null, r),
            ("POST", ["mailFolders"]) => CreateFolder(box, null, r),
            ("GET", ["mailFolders", var f]) => WithFolder(box, f, x => new Reply(200, FolderJson(box, x, r))),
            ("GET", ["mailFolders", var f, "childFolders"]) => WithFolder(box, f, x => ListFolders(box, x.Id, r)),
            ("POST", ["mailFolders", var f, "childFolders"]) => WithFolder(box, f, x => CreateFolder(box, x.Id, r)),
            ("GET", ["mailFolders", var f, "messages"]) => WithFolder(box, f, x => ListMessages(x, r)),
            ("POST", ["mailFolders", var f, "messages"]) => WithFolder(box, f, x => CreateMessage(x, r)),
            ("GET", ["messages", var m]) => WithMessage(box, m, (f, x) => new Reply(200, MessageJson(f, x, r))),
            ("GET", ["messages", var m, "$value"]) => WithMessage(box, m, (_, x) => Value(x)),
            ("PATCH", ["messages", var m]) => WithMessage(box, m, (f, x) => Patch(f, x, r)),
            ("DELETE", ["messages", var m]) => WithMessage(box, m, (f, x) => { f.Messages.Remove(x); return new Reply(204); }),
            ("POST", ["messages", var m, "move" or "copy"]) => WithMessage(box, m, (f, x) => MoveOrCopy(box, f, x, rest[2] == "copy", r)),
            _ => Error(400, "BadRequest", $"This stand-in does not serve {method} {rawPath}."),
        };
    }

    // --- folders -------------------------------------------------------------------------------

    private Reply ListFolders(Box box, string? parentId, Req r) =>
        Page(box.Folders.Where(f => f.ParentId == parentId).ToList(), f => FolderJson(box, f, r), r);

    private static Reply CreateFolder(Box box, string? parentId, Req r)
    {
        var name = Str(ParseJson(r.Body)?["displayName"]);
        if (string.IsNullOrWhiteSpace(name)) return Error(400, "ErrorInvalidRequest", "displayName is required.");
        if (box.Folders.Any(f => f.ParentId == parentId && f.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "ErrorFolderExists", "A folder with the specified name already exists.");
        var folder = new Folder(NewId(), name, parentId, null);
        box.Folders.Add(folder);
        return new Reply(201, FolderJson(box, folder, r));
    }

    /// <summary>
    /// isHidden is always false in this stub, while Graph reports true for hidden folders.
    /// </summary>
    private static JsonObject FolderJson(Box box, Folder f, Req r) => Select(new JsonObject
    {
        ["id"] = f.Id,
        ["displayName"] = f.DisplayName,
        ["parentFolderId"] = f.ParentId ?? box.RootId,
        ["childFolderCount"] = box.Folders.Count(c => c.ParentId == f.Id),
        ["unreadItemCount"] = f.Messages.Count(m => !m.IsRead),
        ["totalItemCount"] = f.Messages.Count,
        ["isHidden"] = false,
    }, r);

    // --- messages ------------------------------------------------------------------------------

    private Reply ListMessages(Folder f, Req r)
    {
        // Graph's default order is newest first; "receivedDateTime" alone or "... asc" is oldest first.
        var asc = r.Query.TryGetValue("$orderby", out var ob) && !ob.Contains(" desc", StringComparison.OrdinalIgnoreCase);
        var sorted = asc ? f.Messages.OrderBy(m => (m.Received, m.Seq)) : f.Messages.OrderByDescending(m => (m.Received, m.Seq));
        return Page(sorted.ToList(), m => MessageJson(f, m, r), r);
    }

    private Reply CreateMessage(Folder f, Req r)
    {
        if (ReadMime(r, out var mime) is { } bad) return bad;
        var m = NewMessage(mime, DateTimeOffset.UtcNow);
        m.IsDraft = true;
        f.Messages.Add(m);
        return new Reply(201, MessageJson(f, m, r));
    }

    private Reply Value(Message m)
    {
        if (_failing.TryGetValue(m.Id, out var fail) && fail.Times > 0)
        {
            _failing[m.Id] = (fail.Status, fail.Times == int.MaxValue ? fail.Times : fail.Times - 1);
            return Error(fail.Status, fail.Status >= 500 ? "ErrorInternalServerError" : "ErrorInvalidRequest",
                "The test set this message's content to fail.");
        }
        return new Reply(200, Bytes: m.Mime);
    }

    private static Reply Patch(Folder f, Message m, Req r)
    {
        // Only isRead and flag.flagStatus are applied. Other writable properties in the body are
        // ignored in this stub, where Graph would update them.
        if (ParseJson(r.Body) is not { } o) return Error(400, "BadRequest", "The body is not a JSON object.");
        bool? read = null;
        if (o["isRead"] is { } rv)
        {
            if (rv is not JsonValue v || !v.TryGetValue<bool>(out var b)) return Error(400, "BadRequest", "isRead must be a boolean.");
            read = b;
        }
        var flag = o["flag"] is JsonObject fl ? Str(fl["flagStatus"]) : null;
        if (o["flag"] != null && flag is not ("notFlagged" or "flagged" or "complete"))
            return Error(400, "BadRequest", "flag.flagStatus must be notFlagged, flagged or complete.");
        if (read is { } isRead) m.IsRead = isRead;
        if (flag != null) m.Flag = flag;
        return new Reply(200, MessageJson(f, m, r));
    }

    private Reply MoveOrCopy(Box box, Folder from, Message m, bool copy, Req r)
    {
        var destId = Str(ParseJson(r.Body)?["destinationId"]);
        if (destId == null) return Error(400, "ErrorInvalidRequest", "destinationId is required.");
        if (FindFolder(box, destId) is not { } dest) return Error(404, "ErrorItemNotFound", NotFound);
        if (copy) m = m.CopyAs(NewId(), ++_seq);
        else
        {
            from.Messages.Remove(m);
            if (!r.ImmutableIds) m.Id = NewId();
        }
        dest.Messages.Add(m);
        return new Reply(201, MessageJson(dest, m, r));
    }

    private Reply SendMail(Box sender, Req r)
    {
        if (ThrottleSendMail) return Throttled();
        if (ReadMime(r, out var mime) is { } bad) return bad;
        var mm = MimeMessage.Load(new MemoryStream(mime, writable: false));
        var rcpts = mm.To.Mailboxes.Concat(mm.Cc.Mailboxes).Concat(mm.Bcc.Mailboxes)
            .Select(a => a.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (rcpts.Count == 0) return Error(400, "ErrorInvalidRecipients", "At least one recipient isn't valid.");
        // As Exchange does: fill in what the client left out, keep Bcc on the sender's copy only.
        if (mm.From.Count == 0) mm.From.Add(new MailboxAddress(sender.DisplayName, sender.Address));
        if (string.IsNullOrEmpty(mm.MessageId)) mm.MessageId = MimeUtils.GenerateMessageId();
        if (!mm.Headers.Contains(HeaderId.Date)) mm.Date = DateTimeOffset.UtcNow;
        var now = DateTimeOffset.UtcNow;
        File(sender, "sentitems", mm, isRead: true, now);
        mm.Headers.RemoveAll(HeaderId.Bcc);
        foreach (var rcpt in rcpts)
            if (_boxes.TryGetValue(rcpt, out var to)) File(to, "inbox", mm, isRead: false, now);
        return new Reply(202);
    }

    private void File(Box box, string wellKnown, MimeMessage mm, bool isRead, DateTimeOffset at)
    {
        using var ms = new MemoryStream();
        mm.WriteTo(ms);
        var m = NewMessage(ms.ToArray(), at);
        m.IsRead = isRead;
        FindFolder(box, wellKnown)!.Messages.Add(m);
    }

    private static JsonObject MessageJson(Folder f, Message m, Req r)
    {
        static JsonObject Address(MailboxAddress a) =>
            new() { ["emailAddress"] = new JsonObject { ["name"] = string.IsNullOrEmpty(a.Name) ? a.Address : a.Name, ["address"] = a.Address } };
        var o = new JsonObject
        {
            ["id"] = m.Id,
            ["receivedDateTime"] = Iso(m.Received),
            ["sentDateTime"] = Iso(m.Sent),
            ["hasAttachments"] = m.HasAttachments,
            ["internetMessageId"] = m.InternetMessageId,
            ["subject"] = m.Subject,
            ["parentFolderId"] = f.Id,
            ["isRead"] = m.IsRead,
            ["isDraft"] = m.IsDraft,
            ["flag"] = new JsonObject { ["flagStatus"] = m.Flag },
            ["from"] = m.From.Count == 0 ? null : Address(m.From[0]),
            ["toRecipients"] = new JsonArray(m.To.Select(Address).ToArray<JsonNode?>()),
            ["ccRecipients"] = new JsonArray(m.Cc.Select(Address).ToArray<JsonNode?>()),
        };
        // PR_MESSAGE_SIZE (0x0E08) is the only extended property held: the MIME size, as a string.
        if (r.Query.TryGetValue("$expand", out var ex) && ex.Contains("singleValueExtendedProperties", StringComparison.OrdinalIgnoreCase))
            o["singleValueExtendedProperties"] = ex.Contains("0x0E08", StringComparison.OrdinalIgnoreCase) || ex.Contains("0xE08", StringComparison.OrdinalIgnoreCase)
                ? new JsonArray(new JsonObject { ["id"] = "Integer 0xe08", ["value"] = m.Mime.Length.ToString() })
                : new JsonArray();
        return Select(o, r);
    }

    // --- plumbing ------------------------------------------------------------------------------

    /// <summary>One page by $top (default 10, at most 1000) and $skip; the nextLink repeats the
    /// request's own query with the next $skip, as an absolute URL on this server.</summary>
    private Reply Page<T>(List<T> all, Func<T, JsonObject> json, Req r)
    {
        var top = r.Query.TryGetValue("$top", out var t) && int.TryParse(t, out var n) && n > 0 ? Math.Min(n, 1000) : 10;
        var skip = r.Query.TryGetValue("$skip", out var s) && int.TryParse(s, out var k) && k > 0 ? k : 0;
        var result = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(x => (JsonNode?)json(x)).ToArray()) };
        if (skip + top < all.Count)
        {
            var keep = r.RawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !Unescape(p.Split('=')[0]).Equals("$skip", StringComparison.OrdinalIgnoreCase));
            result["@odata.nextLink"] = _origin + r.RawPath + "?" + string.Join("&", keep.Append("$skip=" + (skip + top)));
        }
        return new Reply(200, result);
    }

    private static JsonObject Select(JsonObject o, Req r)
    {
        if (!r.Query.TryGetValue("$select", out var sel)) return o;
        var keep = sel.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Append("id").Append("singleValueExtendedProperties").ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in o.Select(p => p.Key).ToList())
            if (!keep.Contains(key)) o.Remove(key);
        return o;
    }

    private static Reply? ReadMime(Req r, out byte[] mime)
    {
        mime = [];
        // Only base64 MIME is taken in this stub. Graph also accepts a JSON message body for
        // sendMail and for creating a message.
        if (r.ContentType?.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase) != true)
            return Error(400, "ErrorInvalidRequest", "This stand-in takes messages only as base64 MIME with Content-Type text/plain.");
        try { mime = Convert.FromBase64String(Encoding.ASCII.GetString(r.Body)); }
        catch (FormatException) { return Error(400, "ErrorMimeContentInvalidBase64String", "Invalid base64 string for MIME content."); }
        return mime.Length == 0 ? Error(400, "ErrorMimeContentInvalid", "The MIME content is empty.") : null;
    }

    private static Reply WithFolder(Box box, string id, Func<Folder, Reply> then) =>
        FindFolder(box, id) is { } f ? then(f) : Error(404, "ErrorItemNotFound", NotFound);

    private static Reply WithMessage(Box box, string id, Func<Folder, Message, Reply> then) =>
        FindMessage(box, id) is { } x ? then(x.Folder, x.Message) : Error(404, "ErrorItemNotFound", NotFound);

    private Reply Throttled() =>
        Error(429, "ApplicationThrottled", "Application is over its MailboxConcurrency limit.") with { RetryAfter = RetryAfterSeconds };

    private static Reply Error(int status, string code, string message) =>
        new(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    private static JsonObject? ParseJson(byte[] body)
    {
        try { return JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
}
