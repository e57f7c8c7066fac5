using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ObsaRex.Models;
using ObsaRex.Services.Core;
using ObsaRex.Services.Graph;

namespace ObsaRex.Services.Proxy;

/// <summary>
/// SMTP server that sends mail through Microsoft Graph instead of an MTA.
/// </summary>
public sealed class SmtpGraphServer : ProxyListener
{
    /// <summary>Reject anything larger with "552 message too big" instead of accepting it and failing later.</summary>
    public const long MaxMessageBytes = 50 * 1024 * 1024;

    public SmtpGraphServer(IProxyContext ctx) : base(ctx) { }

    public override string Protocol => "SMTP";

    /// <summary>Set by the app when the Gateway license page is enabled; null means no relaying.</summary>
    public RelayPolicy? Relay { get; set; }

    protected override string BusyLine => "421 4.3.2 ObsaRex: too many connections, try again later";
    protected override string LicenseLine => "421 4.7.0 ObsaRex: license is not active on this computer - open ObsaRex";
    protected override string GatewayLimitLine => "421 4.7.0 ObsaRex: this device is beyond the gateway device limit of the license - ask your administrator";
    protected override string SeatLine => "421 4.7.0 ObsaRex: the license network computer limit is reached - ask your administrator";

    /// <summary>Drop silent devices after this — a dead SMTP client never says QUIT.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    /// <summary>The device IP a gateway connection was marked against, so the finally path can unmark it even when
    /// the session ends mid-transaction.</summary>
    private sealed class DeviceMark { public string? Ip; }

    /// <summary>
    /// Wraps the session so the relay device count is released however the session ends: QUIT,
    /// timeout, cancellation or an exception.
    /// </summary>
    protected override async Task HandleSessionAsync(TcpClient client, CancellationToken appCt)
    {
        var device = new DeviceMark();
        try { await RunSessionAsync(client, appCt, device); }
        finally
        {
            // The IP is set only after Relay.Connected was called. The null check covers Relay
            // being cleared while the session ran.
            if (device.Ip is { } ip) Relay?.Disconnected(ip);
        }
    }

    private async Task RunSessionAsync(TcpClient client, CancellationToken appCt, DeviceMark device)
    {
        // Either app shutdown or the idle timer cancels the session. Each CancelAfter call
        // restarts the timer rather than adding to it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(appCt);
        cts.CancelAfter(IdleTimeout);
        CancellationToken ct = cts.Token;
        IPAddress remote = RemoteAddress(client);
        LineStream s = new(await OpenClientStreamAsync(client, ct));
        await s.WriteLineAsync("220 ObsaRex SMTP ready", ct);

        Mailbox? auth = null;
        // Relay permission is decided once, at connect. A policy change does not affect sessions
        // that are already open.
        bool relayOk = Relay?.IsAllowed(remote) == true;
        var rcpt = new List<string>();
        int failures = 0;

        while (true)
        {
            string? raw = await s.ReadLineAsync(ct);
            if (raw == null) return;
            // Every received line rearms the timer, so the timeout measures silence, not session
            // length.
            cts.CancelAfter(IdleTimeout);
            // The verb is the first space-separated token, upper-cased, so "mail FROM:<x>" becomes
            // "MAIL".
            string cmd = raw.Split(' ', 2)[0].ToUpperInvariant();
            // AUTH PLAIN can carry the base64 credentials inline on this line, so the line is
            // masked.
            AppLogger.Debug("[SMTP] C: " + (cmd == "AUTH" ? "AUTH ***" : raw));
            switch (cmd)
            {
                case "EHLO":
                    await s.WriteLineAsync("250-ObsaRex", ct);
                    // Only the mechanisms that ReadAuthAsync handles are advertised. SIZE is
                    // announced as 52428800.
                    await s.WriteLineAsync("250-AUTH PLAIN LOGIN", ct);
                    await s.WriteLineAsync("250-SIZE " + MaxMessageBytes, ct);
                    await s.WriteLineAsync("250 8BITMIME", ct);
                    break;
                case "HELO":
                    await s.WriteLineAsync("250 ObsaRex", ct);
                    break;
                case "AUTH":
                    var (user, pass, ok) = await ReadAuthAsync(raw, s, ct);
                    // ReadAuthAsync has already sent the 501/504 reply. The session's previous
                    // auth state is kept.
                    if (!ok) break;
                    auth = Ctx.ValidateLocal(user, pass);
                    // A relay-allowed device whose login fails still gets 235 and goes on under
                    // relay rules with auth null. This failure is not counted.
                    if (auth == null && relayOk)
                        await s.WriteLineAsync("235 2.7.0 Authentication successful", ct);
                    else if (auth == null)
                    {
                        AppLogger.Warn("[SMTP] Local login rejected for «" + user + "».");
                        await FailDelay(ct);
                        await s.WriteLineAsync("535 5.7.8 Wrong ObsaRex user name or password (see the ObsaRex app).", ct);
                        if (++failures >= 3) return; // make brute force a conversation, not a socket bomb
                    }
                    else if (!Ctx.HasAccount)
                    {
                        // The credentials were valid, but there is no Microsoft 365 account.
                        // Clearing auth makes MAIL answer 530 unless the device may relay. A 454
                        // reply tells the client to retry later.
                        auth = null;
                        await s.WriteLineAsync("454 4.7.0 " + Failure.ClientText(OutageReason.SignIn), ct);
                    }
                    else
                    {
                        MarkAuthenticated(auth);
                        await s.WriteLineAsync("235 2.7.0 Authentication successful", ct);
                    }
                    break;
                case "MAIL":
                    // MAIL, RCPT and DATA each repeat this check, because a client may send them
                    // in any order.
                    if (auth == null && !relayOk)
                    {
                        await s.WriteLineAsync("530 5.7.0 Authentication required.", ct);
                        break;
                    }
                    // A device is counted once per session, and only when it sends unauthenticated
                    // under relay rules.
                    if (auth == null && device.Ip == null) // first command of the session: resolve and count the device
                    {
                        device.Ip = remote.ToString();
                        Relay!.Connected(device.Ip);
                    }
                    // When SIZE is declared, an oversized message is refused before any data is
                    // sent. For example, SIZE=60000000 is larger than 52428800, so the reply is
                    // 552. A missing or unparseable SIZE is ignored, and the limit is then
                    // enforced while reading DATA.
                    var m = Regex.Match(raw, @"\bSIZE=(\d+)", RegexOptions.IgnoreCase);
                    if (m.Success && long.TryParse(m.Groups[1].Value, out long claimedSize)
                        && claimedSize > MaxMessageBytes)
                    {
                        await s.WriteLineAsync($"552 5.3.4 Message too big (limit {MaxMessageBytes / 1024 / 1024} MB).", ct);
                        break;
                    }
                    // The relay sender comes from the header From in TryRelayAsync. An
                    // authenticated send uses the logged-in mailbox.
                    ExtractAddress(raw); // MAIL FROM is ignored on purpose
                    // Each MAIL starts a new transaction with no recipients.
                    rcpt.Clear();
                    await s.WriteLineAsync("250 2.1.0 OK", ct);
                    break;
                case "RCPT":
                    if (auth == null && !relayOk)
                    {
                        await s.WriteLineAsync("530 5.7.0 Authentication required.", ct);
                        break;
                    }
                    string to = ExtractAddress(raw);
                    // An empty address still gets 250 but is not added. Duplicates are kept.
                    if (!string.IsNullOrEmpty(to)) rcpt.Add(to);
                    await s.WriteLineAsync("250 2.1.5 OK", ct);
                    break;
                case "DATA":
                    if (auth == null && !relayOk)
                    {
                        await s.WriteLineAsync("530 5.7.0 Authentication required.", ct);
                        break;
                    }
                    // This is refused before the 354 reply, so the client never sends a body that
                    // could not be delivered.
                    if (rcpt.Count == 0)
                    {
                        await s.WriteLineAsync("554 5.5.1 No recipients.", ct);
                        break;
                    }
                    await s.WriteLineAsync("354 Start mail input; end with <CRLF>.<CRLF>", ct);
                    using (var message = new MessageSpool())
                    {
                        // The spool is disposed by the using block even on this early return.
                        if (!await s.ReadDataAsync(message, MaxMessageBytes, ct)) return; // client gave up
                        // Back to the short idle window.
                        cts.CancelAfter(IdleTimeout);
                        if (message.TooBig)
                        {
                            AppLogger.Warn($"[SMTP] {remote}: message over {MaxMessageBytes / 1024 / 1024} MB rejected.");
                            await s.WriteLineAsync($"552 5.3.4 Message too big (limit {MaxMessageBytes / 1024 / 1024} MB).", ct);
                            rcpt.Clear();
                            break;
                        }
                        // A slow Graph send must not trip the idle timeout halfway through — the client has sent
                        // everything it had and legitimately has nothing to say until its wait for a reply ends.
                        cts.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
                        // A successful login takes precedence over relay rules, even on a
                        // relay-allowed device.
                        if (auth != null) await TrySendAsync(auth, rcpt, message, s, ct);
                        else await TryRelayAsync(remote, rcpt, message, s, ct);
                        cts.CancelAfter(IdleTimeout);
                    }
                    // Recipients are cleared after every DATA, whatever the outcome, so the next
                    // message needs new RCPT commands.
                    rcpt.Clear();
                    break;
                case "RSET":
                    rcpt.Clear();
                    await s.WriteLineAsync("250 2.0.0 OK", ct);
                    break;
                case "NOOP":
                    await s.WriteLineAsync("250 2.0.0 OK", ct);
                    break;
                case "QUIT":
                    await s.WriteLineAsync("221 2.0.0 Bye", ct);
                    return;
                // STARTTLS is refused with 502, so a client that insists on TLS cannot use this
                // listener.
                case "STARTTLS":
                    await s.WriteLineAsync("502 5.5.1 Not needed (local connection).", ct);
                    break;
                default:
                    await s.WriteLineAsync("502 5.5.2 Command not implemented.", ct);
                    break;
            }
        }
    }

    /// <summary>Where to try, how many would get it, and whether a bubble may say so — one shape for every queued delivery.</summary>
    private sealed record QueueTarget(string Sender, string? Shared, string Source, int Recipients, bool Notify, string Subject);

    /// <summary>Sends one spooled message through Graph; queues it for the outbox when the account is
    /// signed out, throttled or the service/network is unreachable (returns true → "accepted"). Other Graph errors
    /// come back as permanent codes the client shows instead of hanging in a retry loop.</summary>
    private async Task<bool> TrySendAsync(Mailbox mailbox, List<string> rcpt, MessageSpool spool, LineStream s, CancellationToken ct)
    {
        // The header is read once. The body is passed as a factory, so every call gets a fresh
        // stream positioned at bodyStart.
        var (originalHeader, bodyStart) = spool.ReadHeader();
        byte[] sendHeader = MessageSpool.RewriteHeader(originalHeader, null, rcpt);
        // Only a shared mailbox is passed as actingAs. The account's own mailbox is sent as null.
        string? actingAs = mailbox.Kind == MailboxKind.Shared ? mailbox.Address : null;
        string subject = MessageSpool.SubjectOf(originalHeader);
        var target = new QueueTarget(mailbox.Address, actingAs, "SMTP", rcpt.Count, true, subject);
        // The check happens before any Graph call, so a message that has to wait never starts a
        // send.
        if (Wait(mailbox.Address, actingAs) is { } waitReason) return await QueueAsync(sendHeader, spool, bodyStart, target, waitReason, s, ct);
        try
        {
            await Ctx.Graph.SendMimeAsync(sendHeader, () => spool.OpenFrom(bodyStart), actingAs, ct,
                TimeSpan.FromSeconds(10));
            AppLogger.Ok($"[SMTP] {mailbox.Address}: message sent via Graph to {rcpt.Count} recipient(s).");
            Ctx.ReportSuccess(Protocol, mailbox.Address);
            await s.WriteLineAsync("250 2.0.0 Message accepted for delivery", ct);
            return true;
        }
        catch (Exception ex) when (Failure.IsTemporary(ex, ct))
        {
            return await QueueAsync(sendHeader, spool, bodyStart, target, Failure.Reason(ex), s, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Ctx.ReportError(Protocol, ex.Message);
            AppLogger.Warn($"[SMTP] {mailbox.Address}: send failed: {ex.Message}");
            await s.WriteLineAsync(FailureReply(ex), ct);
            return false;
        }
    }

    /// <summary>Relay (Gateway license page) sends are never interactive: the device is the sender. Without a
    /// Microsoft 365 account the message is refused; when sending has to wait it goes to the outbox, which
    /// retries on its own. A Graph bounce says so instead of inventing a reason that is wrong.</summary>
    private async Task<bool> TryRelayAsync(IPAddress remote, List<string> rcpt, MessageSpool spool, LineStream s, CancellationToken ct)
    {
        // This path is reached only with auth null, which in DATA requires relayOk, and relayOk
        // requires a relay policy at connect.
        RelayPolicy relay = Relay!;
        string ip = remote.ToString();
        // A missing account is refused outright. An account that exists but is signed out is
        // queued through Wait instead.
        if (!Ctx.HasAccount)
        {
            relay.Report(new RelayEvent(DateTime.Now, ip, RelayResult.Rejected, "Microsoft 365 not signed in"));
            await s.WriteLineAsync("454 4.7.0 " + Failure.ClientText(OutageReason.SignIn), ct);
            return false;
        }
        var (originalHeader, bodyStart) = spool.ReadHeader();
        // The sender is chosen from the message's own From header. When no mailbox fits, the
        // refusal is permanent (554).
        Mailbox? mailbox = relay.PickSender(MessageSpool.FromAddress(originalHeader));
        if (mailbox == null)
        {
            relay.Report(new RelayEvent(DateTime.Now, ip, RelayResult.Rejected, "no sender mailbox configured"));
            await s.WriteLineAsync("554 5.7.1 ObsaRex: no sender mailbox configured.", ct);
            return false;
        }
        byte[] sendHeader = MessageSpool.RewriteHeader(originalHeader, mailbox.Address, rcpt);
        string? actingAs = mailbox.Kind == MailboxKind.Shared ? mailbox.Address : null;
        // Relay entries carry the device IP as their source, and have no notification and no
        // subject.
        var target = new QueueTarget(mailbox.Address, actingAs, ip, rcpt.Count, false, "");
        if (Wait(mailbox.Address, actingAs) is { } waitReason) return await QueueAsync(sendHeader, spool, bodyStart, target, waitReason, s, ct);
        try
        {
            await Ctx.Graph.SendMimeAsync(sendHeader, () => spool.OpenFrom(bodyStart), actingAs, ct,
                TimeSpan.FromSeconds(10));
            relay.Report(new RelayEvent(DateTime.Now, ip, RelayResult.Sent, $"{mailbox.Address} → {rcpt.Count} recipient(s)"));
            AppLogger.Ok($"[RELAY] {ip} → sent as {mailbox.Address} to {rcpt.Count} recipient(s).");
            Ctx.ReportSuccess(Protocol, mailbox.Address);
            await s.WriteLineAsync("250 2.0.0 Message accepted for delivery", ct);
            return true;
        }
        catch (Exception ex) when (Failure.IsTemporary(ex, ct))
        {
            // Not "Rejected" — the message is not lost and not from a forbidden source.
            return await QueueAsync(sendHeader, spool, bodyStart, target, Failure.Reason(ex), s, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            relay.Report(new RelayEvent(DateTime.Now, ip, RelayResult.Error, ex.Message));
            AppLogger.Warn($"[RELAY] {ip} send failed: {ex.Message}");
            await s.WriteLineAsync(FailureReply(ex), ct);
            return false;
        }
    }

    /// <summary>null when a send may proceed right now; otherwise the reason it must wait — not signed in
    /// (SignIn) is not the same as a connection that is there but has told us to back off or still has
    /// queued mail waiting (Throttled).</summary>
    private OutageReason? Wait(string sender, string? shared)
    {
        // Being signed out is checked first, so it wins over throttling.
        if (!Ctx.IsSignedIn) return OutageReason.SignIn;
        // Mail still pending for this sender makes new mail queue behind it instead of overtaking
        // it.
        return GraphMailService.SendCooldown(shared) != null || Ctx.Outbox.HasPending(sender)
            ? OutageReason.Throttled : null;
    }

    /// <summary>Hands a message to the outbox and tells the client it is accepted — or, when the queue is
    /// full, tells it that instead: answering "queued" there would promise a send that will never happen.</summary>
    private async Task<bool> QueueAsync(byte[] header, MessageSpool spool, long bodyStart,
        QueueTarget t, OutageReason why, LineStream s, CancellationToken ct)
    {
        // Notify is false only for relay deliveries, which are reported to the relay log.
        bool isRelay = !t.Notify;
        using Stream body = spool.OpenFrom(bodyStart);
        if (!Ctx.Outbox.TryEnqueue(header, body, t.Sender, t.Shared != null, t.Source, t.Recipients,
                why.ToString(), why, t.Notify, t.Subject))
        {
            // Relay is non-null here because only TryRelayAsync builds targets with Notify false.
            if (isRelay) Relay!.Report(new RelayEvent(DateTime.Now, t.Source, RelayResult.Error, "queue is full"));
            await s.WriteLineAsync("451 4.3.1 ObsaRex: send queue is full, try again later.", ct);
            return false;
        }
        if (isRelay) Relay!.Report(new RelayEvent(DateTime.Now, t.Source, RelayResult.Queued, $"{t.Sender}: {why}"));
        await s.WriteLineAsync("250 2.0.0 Queued: " + Failure.ClientText(why) + " The message will be sent automatically.", ct);
        return true;
    }

    /// <summary>Translates a send failure into the SMTP reply the client will show: explanatory
    /// codes, so the reason is visible inside Outlook too.</summary>
    private static string FailureReply(Exception ex) =>
        ex is GraphException g
            ? (g.IsTooLarge ? "552 5.3.4 ObsaRex: message exceeds the Microsoft 365 size limit."
               : g.Status == HttpStatusCode.Forbidden ? "550 5.7.1 ObsaRex: Microsoft 365 denied sending from this mailbox (no Send As / Full Access permission). Contact your IT administrator."
               : "554 5.0.0 ObsaRex: Microsoft 365 rejected the message. See ObsaRex → Monitor.")
            : "451 4.0.0 " + Failure.ClientText(OutageReason.Offline); // network / service hiccup: temporary

    /// <summary>Pulls the address out of "RCPT TO:&lt;a@b&gt; SIZE=123" and the like.</summary>
    internal static string ExtractAddress(string line)
    {
        // The address is taken between the first '<' and the first '>'. For example, "RCPT
        // TO:<a@b> SIZE=123" gives "a@b".
        int l = line.IndexOf('<'), r = line.IndexOf('>');
        if (l >= 0 && r > l) return line[(l + 1)..r].Trim();
        // Without brackets, the text after the first ':' is used. With no ':' at all, the result
        // is "".
        var parts = line.Split(':', 2);
        return parts.Length == 2 ? parts[1].Trim() : "";
    }

    /// <summary>AUTH PLAIN [&lt;b64&gt;] or AUTH LOGIN dialogs. "*" cancels with 501.</summary>
    private static async Task<(string user, string pass, bool ok)> ReadAuthAsync(string line, LineStream s, CancellationToken ct)
    {
        // Runs of spaces are collapsed, so "AUTH  PLAIN" still yields the mechanism.
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string mech = parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
        if (mech == "PLAIN")
        {
            // The initial response may come on the AUTH line itself. Otherwise an empty 334 asks
            // for it.
            string? b64 = parts.Length > 2 ? parts[2] : null;
            if (b64 == null)
            {
                await s.WriteLineAsync("334 ", ct);
                b64 = await s.ReadLineAsync(ct);
            }
            // A null means the connection closed. The cancel reply is still attempted.
            if (b64 == null || b64 == "*")
            {
                await s.WriteLineAsync("501 5.7.0 Cancelled.", ct);
                return ("", "", false);
            }
            if (!SaslPlain.TryDecode(b64, out var u, out var p))
            {
                await s.WriteLineAsync("501 5.5.2 Bad SASL.", ct);
                return ("", "", false);
            }
            return (u, p, true);
        }
        if (mech == "LOGIN")
        {
            await s.WriteLineAsync("334 VXNlcm5hbWU6", ct); // "Username:"
            string? u = await s.ReadLineAsync(ct);
            if (u == null || u == "*") { await s.WriteLineAsync("501 5.7.0 Cancelled.", ct); return ("", "", false); }
            await s.WriteLineAsync("334 UGFzc3dvcmQ6", ct); // "Password:"
            string? p = await s.ReadLineAsync(ct);
            if (p == null || p == "*") { await s.WriteLineAsync("501 5.7.0 Cancelled.", ct); return ("", "", false); }
            try
            {
                // If either line is not valid base64, the whole login is refused with 501.
                return (Encoding.UTF8.GetString(Convert.FromBase64String(u.Trim())),
                        Encoding.UTF8.GetString(Convert.FromBase64String(p.Trim())), true);
            }
            catch (FormatException) { await s.WriteLineAsync("501 5.5.2 Bad base64.", ct); return ("", "", false); }
        }
        // This also covers a bare "AUTH" with no mechanism.
        await s.WriteLineAsync("504 5.5.4 Use AUTH PLAIN or LOGIN.", ct);
        return ("", "", false);
    }
}
