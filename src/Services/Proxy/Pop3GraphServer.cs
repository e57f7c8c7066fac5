/*
 * Serves a POP3 session to a local mail client and answers it from a Microsoft 365 mailbox through
 * Ctx.Graph, plus the application's local notices. HandleSessionAsync reads one command per line.
 * USER and PASS map the client to a local Mailbox. The first mailbox command then loads the
 * message list once through LoadInboxAsync and keeps it for the session. Message bodies are
 * fetched on demand with a one-message cache. TopOf cuts TOP results from the full MIME, and
 * WriteMultilineAsync dot-stuffs and terminates the data. DELE only marks items, and the deletions
 * run on QUIT.
 */
namespace ObsaRex.Services.Proxy;

using System.IO;
using System.Net.Sockets;
using System.Text;
using ObsaRex.Models;
using ObsaRex.Services.Graph;

/// <summary>
/// Local POP3 surface that downloads over the interactive Microsoft Graph sign-in.
/// No Exchange Basic auth needed - works where tenant security has disabled POP3.
/// </summary>
public sealed class Pop3GraphServer : ProxyListener
{
    /// <summary>
    /// CancelAfter starts this once per session, so it limits the whole session, not each idle
    /// period; an active session is also cut after ten minutes.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Caps how many inbox messages LoadGraphInboxAsync requests from ListRecentMessagesAsync;
    /// anything beyond that is not offered to the client.
    /// </summary>
    private const int MaxMessages = 200;

    public Pop3GraphServer(IProxyContext ctx) : base(ctx) { }
    public override string Protocol => "POP3";
    /// <summary>
    /// [SYS/TEMP] is the POP3 response code for a temporary system problem, so clients may retry
    /// later instead of treating the login as refused.
    /// </summary>
    protected override string BusyLine => "-ERR [SYS/TEMP] ObsaRex: too many connections, try again later";
    protected override string LicenseLine => "-ERR [SYS/TEMP] ObsaRex: license is not active on this computer - open ObsaRex";
    protected override string SeatLine => "-ERR [SYS/TEMP] ObsaRex: the license network computer limit is reached - ask your administrator";

    protected override async Task HandleSessionAsync(TcpClient client, CancellationToken appCt)
    {
        // The linked source cancels on application shutdown or on the session timeout, whichever
        // comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(appCt);
        cts.CancelAfter(Timeout);
        await using var s = await LineStream.WrapAsync(client, UseTls, cts.Token);
        var peer = Ip(client);

        await s.WriteLineAsync("+OK ObsaRex POP3 " + App.Version + " ready", cts.Token);
        // Session state shared by the local functions below: user comes from USER, mb and shared
        // from a successful PASS, and items from the first load.
        string? user = null;
        Mailbox? mb = null; string shared = "";
        var items = new List<Item>();
        var loaded = false;
        // Holds the most recently fetched message, so a size lookup followed by RETR or TOP of the
        // same message downloads it once.
        Item? lastItem = null; byte[]? lastMime = null;

        async Task RequireLoad()
        {
            // The list loads once per session, so message numbers stay stable until QUIT, as POP3
            // requires, and mail arriving later is not seen.
            if (!loaded) { items = await LoadInboxAsync(mb!, shared, cts.Token); loaded = true; }
        }

        async Task<byte[]> GetMime(Item i)
        {
            if (ReferenceEquals(i, lastItem) && lastMime != null) return lastMime;
            byte[] mime;
            // Notices come from Ctx.Notices; a notice with no MIME becomes an empty message.
            if (i.NoticeId is { } nid) mime = Ctx.Notices.Mime(nid) ?? Array.Empty<byte>();
            else mime = await Ctx.Graph.GetMimeAsync(i.Id, shared, cts.Token);
            lastMime = mime; lastItem = i;
            // Size takes the real MIME length, so later STAT and LIST report what RETR sends.
            i.Size = mime.Length;
            return mime;
        }

        // A Size of -1 means unknown and forces a download to measure it.
        async Task<long> SizeOf(Item i) => i.Size >= 0 ? i.Size : (await GetMime(i)).Length;

        async Task<bool> Have()
        {
            // Login is checked before the Graph sign-in. Each failure writes its own -ERR line,
            // and the caller skips the command.
            if (mb == null) { await s.WriteLineAsync("-ERR log in with USER and PASS first", cts.Token); return false; }
            if (Ctx.IsSignedIn) return true;
            await FailSignedOut(s);
            return false;
        }

        while (true)
        {
            string? line;
            // A read error or cancellation ends the session like a closed connection.
            try { line = await s.ReadLineAsync(cts.Token); } catch { break; }
            if (line == null) break;
            var sp = line.IndexOf(' ');
            // Commands match case-insensitively. The argument is the rest of the line, trimmed.
            var cmd = (sp < 0 ? line : line[..sp]).ToUpperInvariant();
            var arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
            try
            {
                switch (cmd)
                {
                    case "USER":
                        user = arg;
                        await s.WriteLineAsync("+OK", cts.Token);
                        break;
                    case "PASS":
                        // alias is the licence error line, or null when the licence allows a
                        // login. user is kept, so the client can send PASS again.
                        var alias = LicenseGate(peer);
                        if (alias != null)
                        {
                            await s.WriteLineAsync(alias, cts.Token);
                            break;
                        }
                        // PASS before any USER leaves user null, and TryLogin rejects it.
                        var sess = TryLogin(user, arg);
                        if (sess == null) { await s.WriteLineAsync("-ERR authentication failed", cts.Token); break; }
                        mb = sess.Value.Mailbox; shared = sess.Value.Shared;
                        await s.WriteLineAsync("+OK mailbox ready", cts.Token);
                        break;
                    case "QUIT":
                        // Deletion happens only on QUIT; a dropped connection leaves all mail in
                        // place, and single delete failures are ignored. Notices are local.
                        if (loaded) foreach (var it in items.Where(x => x.Deleted))
                            if (it.NoticeId is { } nid) Ctx.Notices.Remove(nid);
                            else try { await Ctx.Graph.DeleteAsync(it.Id, shared, cts.Token); } catch { }
                        await s.WriteLineAsync("+OK bye", cts.Token);
                        return;
                    case "NOOP":
                        await s.WriteLineAsync("+OK", cts.Token); break;
                    case "RSET":
                        foreach (var it in items) it.Deleted = false;
                        await s.WriteLineAsync("+OK", cts.Token); break;
                    case "APOP":
                        await s.WriteLineAsync("-ERR [AUTH] APOP not supported, use USER and PASS", cts.Token); break;
                    case "AUTH":
                        await s.WriteLineAsync("-ERR [AUTH] AUTH not supported, use USER and PASS", cts.Token); break;
                    case "CAPA":
                        await WriteCapaAsync(s, cts.Token);
                        break;
                    case "STAT":
                    {
                        if (!await Have()) break;
                        await RequireLoad();
                        long total = 0;
                        // SizeOf may download a message's MIME when its size is still unknown, so
                        // STAT can fetch several messages.
                        foreach (var m in items.Where(x => !x.Deleted)) total += await SizeOf(m);
                        await s.WriteLineAsync($"+OK {items.Count(x => !x.Deleted)} {total}", cts.Token);
                        break;
                    }
                    case "LIST":
                        if (!await Have()) break;
                        await RequireLoad();
                        if (arg.Length > 0)
                        {
                            if (!TryIndex(arg, items, out var idx) || items[idx].Deleted) await s.WriteLineAsync("-ERR no such message", cts.Token);
                            else await s.WriteLineAsync($"+OK {idx + 1} {await SizeOf(items[idx])}", cts.Token);
                        }
                        else
                        {
                            var count = items.Count(x => !x.Deleted);
                            long total = 0;
                            foreach (var m in items.Where(x => !x.Deleted)) total += await SizeOf(m);
                            await s.WriteLineAsync($"+OK {count} messages ({total} bytes)", cts.Token);
                            // Lines use each message's original number, so deleted messages leave
                            // gaps, and numbers match what RETR and DELE accept.
                            for (var i = 0; i < items.Count; i++) if (!items[i].Deleted) await s.WriteLineAsync($"{i + 1} {await SizeOf(items[i])}", cts.Token);
                            await s.WriteLineAsync(".", cts.Token);
                        }
                        break;
                    case "UIDL":
                        if (!await Have()) break;
                        await RequireLoad();
                        if (arg.Length > 0)
                        {
                            if (!TryIndex(arg, items, out var idx) || items[idx].Deleted) await s.WriteLineAsync("-ERR no such message", cts.Token);
                            else await s.WriteLineAsync($"+OK {idx + 1} {items[idx].Uidl}", cts.Token);
                        }
                        else
                        {
                            await s.WriteLineAsync("+OK", cts.Token);
                            for (var i = 0; i < items.Count; i++) if (!items[i].Deleted) await s.WriteLineAsync($"{i + 1} {items[i].Uidl}", cts.Token);
                            await s.WriteLineAsync(".", cts.Token);
                        }
                        break;
                    case "RETR":
                    case "TOP":
                        if (!await Have()) break;
                        await RequireLoad();
                        string? topLines = null;
                        int n;
                        // A non-numeric argument gives -1, which the range check below turns into
                        // "no such message".
                        if (cmd == "RETR") { n = int.TryParse(arg, out var r) ? r : -1; }
                        else
                        {
                            var p2 = arg.Split(' ');
                            // TOP needs both numbers; with only one, n is -1. The line count is
                            // kept only if it parses.
                            n = p2.Length >= 2 && int.TryParse(p2[0], out var r2) ? r2 : -1;
                            topLines = p2.Length >= 2 && int.TryParse(p2[1], out _) ? p2[1] : null;
                        }
                        if (n < 1 || n > items.Count || items[n - 1].Deleted) { await s.WriteLineAsync("-ERR no such message", cts.Token); break; }
                        {
                        var it = items[n - 1];
                        var mime = await GetMime(it);
                        // A negative line count becomes 0, which returns the headers and the blank
                        // line only.
                        if (cmd == "TOP") mime = TopOf(mime, int.TryParse(topLines ?? "0", out var tl) ? Math.Max(0, tl) : 0);
                        // The octet count is the MIME length before dot-stuffing and the
                        // terminator.
                        await s.WriteLineAsync($"+OK {mime.Length} octets", cts.Token);
                        // s.Inner takes the raw bytes directly, around the LineStream wrapper.
                        await WriteMultilineAsync(s.Inner, mime, cts.Token);
                        break;
                        }
                    case "DELE":
                        if (!await Have()) break;
                        await RequireLoad();
                        // A marked message stays unusable for every command until RSET clears the
                        // mark.
                        if (!TryIndex(arg, items, out var di) || items[di].Deleted) await s.WriteLineAsync("-ERR no such message", cts.Token);
                        else { items[di].Deleted = true; await s.WriteLineAsync("+OK", cts.Token); }
                        break;
                    default:
                        await s.WriteLineAsync("-ERR command not supported", cts.Token);
                        break;
                }
            }
            catch (OperationCanceledException) when (appCt.IsCancellationRequested) { break; }
            catch (OperationCanceledException) { AppLogger.Warn($"POP3 {peer}: too long, disconnecting."); break; }
            catch (Exception ex) { AppLogger.Error($"POP3 {peer} {cmd}: {ex.Message}"); try { await s.WriteLineAsync("-ERR " + Sanitize(ex.Message), cts.Token); } catch { } }
        }
    }

    /// <summary>
    /// Id is the Graph message id and stays empty for notices. NoticeId is set only for local
    /// notices, and Size -1 means not yet known.
    /// </summary>
    private sealed class Item { public string Id = "", Uidl = ""; public long Size = -1; public bool Deleted; public string? NoticeId; }

    private List<Item> NoticeItems(Mailbox mb)
    {
        // A notice's UIDL is a fixed prefix plus its id. Its size is read from the notice MIME, or
        // 0 when there is none.
        return Ctx.Notices.For(mb.Address).Select(n => new Item { NoticeId = n.Id, Uidl = SafeUidl("obsarex-notice-" + n.Id),
            Size = Ctx.Notices.Mime(n.Id)?.Length ?? 0 }).ToList();
    }

    /// <summary>Graph inbox first, ObsaRex's own notices after — so clients show them as new mail.</summary>
    private async Task<List<Item>> LoadInboxAsync(Mailbox mb, string shared, CancellationToken ct)
    {
        var items = await LoadGraphInboxAsync(shared, ct);
        // Notices follow the Graph messages, so they get the highest message numbers.
        items.AddRange(NoticeItems(mb));
        return items;
    }

    private async Task<List<Item>> LoadGraphInboxAsync(string shared, CancellationToken ct)
    {
        // Sign-in is checked again because it may have ended between Have and this load.
        if (!Ctx.IsSignedIn) throw new InvalidOperationException("Microsoft 365 sign-in required.");
        var inbox = await Ctx.Graph.GetFolderIdAsync("inbox", shared, ct) ?? throw new Exception("Inbox not found");
        var msgs = await Ctx.Graph.ListRecentMessagesAsync(inbox, MaxMessages, shared, ct, withSize: true);
        var items = new List<Item>();
        var uidls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in msgs)
        {
            var id = m.GetProperty("id").GetString();
            if (id == null) continue;
            // The UIDL key prefers the Internet Message-ID and falls back to the Graph id when
            // that is absent.
            var key = (m.TryGetProperty("internetMessageId", out var im) ? im.GetString() : null) ?? id;
            if (!uidls.Add(key)) key = id; // safety net: a duplicate Message-Id must not hide other mail
            // UIDL is line data in POP3 — Message-Ids can carry oddities from foreign mailflow,
            // and anything raw there breaks the protocol for every client.
            items.Add(new Item { Id = id, Uidl = SafeUidl(key), Size = GraphMailService.SizeOf(m) });
        }
        return items;
    }

    private static bool TryIndex(string arg, List<Item> items, out int idx)
    {
        idx = -1;
        // Turns a 1-based POP3 message number into a list index; callers check the Deleted mark
        // themselves.
        if (!int.TryParse(arg, out var n) || n < 1 || n > items.Count) return false;
        idx = n - 1; return true;
    }

    private static string Ip(TcpClient client) => RemoteAddress(client).ToString();

    private static Task FailSignedOut(LineStream s) =>
        s.WriteLineAsync("-ERR [SYS/TEMP] " + Failure.ClientText(OutageReason.SignIn), CancellationToken.None);

    /// <summary>The error line to send while the licence blocks the proxy; null when it does not.</summary>
    private string? LicenseGate(string peer)
    {
        if (!Ctx.LicenseBlocked) return null;
        AppLogger.Warn("[POP3] " + peer + ": login refused, the licence is not active.");
        return LicenseLine;
    }

    /// <summary>The mailbox the USER/PASS pair opens, and its address when it is a shared one ("" for the own mailbox).</summary>
    private (Mailbox Mailbox, string Shared)? TryLogin(string? user, string password)
    {
        var mb = user is null ? null : Ctx.ValidateLocal(user, password);
        if (mb == null)
        {
            AppLogger.Warn("[POP3] Local login rejected for «" + user + "».");
            return null;
        }
        MarkAuthenticated(mb);
        AppLogger.Ok("[POP3] " + mb.Address + ": client authenticated.");
        Ctx.ReportSuccess(Protocol, mb.Address);
        // The shared address goes to the Graph calls; "" stands for the signed-in user's own
        // mailbox.
        return (mb, mb.Kind == MailboxKind.Shared ? mb.Address : "");
    }

    private static async Task WriteCapaAsync(LineStream s, CancellationToken ct)
    {
        await s.WriteLineAsync("+OK", ct);
        await s.WriteLineAsync("USER", ct);
        await s.WriteLineAsync("UIDL", ct);
        await s.WriteLineAsync("TOP", ct);
        await s.WriteLineAsync(".", ct);
    }
    /// <summary>POP3 UIDL is line data — visible ASCII only; anything else is replaced by a stable SHA-256.</summary>
    private static string SafeUidl(string raw)
    {
        var ascii = new StringBuilder(raw.Length);
        // Keeps only visible ASCII, 0x21–0x7E, so "<a b@x>" becomes "<ab@x>".
        foreach (var ch in raw) if (ch > 0x20 && ch < 0x7F) ascii.Append(ch);
        var s = ascii.ToString();
        // POP3 allows unique-ids of 1 to 70 characters. An empty or longer result is replaced by
        // the 64 uppercase hex digits of the SHA-256 of the raw string's UTF-8 bytes.
        return s.Length is >= 1 and <= 70 ? s : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    private static byte[] TopOf(byte[] mime, int bodyLines)
    {
        // Headers end at the first CRLFCRLF; without one, the whole message is returned.
        var sep = mime.AsSpan().IndexOf("\r\n\r\n"u8);
        if (sep < 0) return mime;
        var end = sep + 4;
        // Each step moves end past the next LF. For the body "a\r\nb\r\nc" with 2 lines, the
        // result ends after "b\r\n". With no LF left, it runs to the end.
        for (var i = 0; i < bodyLines && end < mime.Length; i++) { var nl = Array.IndexOf(mime, (byte)'\n', end); end = nl < 0 ? mime.Length : nl + 1; }
        return mime[..end];
    }

    private static async Task WriteMultilineAsync(Stream dest, byte[] body, CancellationToken ct)
    {
        var start = 0;
        for (var i = 0; i < body.Length; i++)
        {
            // Dot-stuffing: a line that starts with "." gets an extra "." in front, and byte 0
            // counts as a line start. So "x\r\n.y" goes out as "x\r\n..y". Setting start = i sends
            // the original dot with the next chunk.
            if (body[i] == '.' && (i == 0 || body[i - 1] == '\n'))
            {
                await dest.WriteAsync(body.AsMemory(start, i - start), ct);
                await dest.WriteAsync("."u8.ToArray(), ct);
                start = i;
            }
        }
        await dest.WriteAsync(body.AsMemory(start), ct);
        // A CRLF is added when the data does not end in LF, so the terminating "." is on its own
        // line.
        if (body.Length == 0 || body[^1] != '\n') await dest.WriteAsync("\r\n"u8.ToArray(), ct);
        await dest.WriteAsync(".\r\n"u8.ToArray(), ct);
        await dest.FlushAsync(ct);
    }

    /// <summary>
    /// Keeps an exception message on one line so it cannot break the POP3 reply format.
    /// </summary>
    private static string Sanitize(string s) => s.Replace("\r", " ").Replace("\n", " ");
}
