/*
 * Runs an end-to-end check of the local mail proxy by speaking raw SMTP, IMAP and POP3 to its own
 * ports on 127.0.0.1. RunAsync first sends a marker mail for each mailbox through SendAsync. It
 * then polls the own INBOX once for all of them through ReceiveAsync, checks POP3 login and logs
 * into each shared mailbox over IMAP. Each outcome becomes a Step that is added to the result list
 * and reported through the progress callback. Marker removal from the Sent and Trash folders
 * starts last and is not awaited. Every protocol exchange goes through Conn, which turns
 * unexpected replies into SelfTestException; Reason turns that into the step's Detail.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using ObsaRex.Models;

namespace ObsaRex.Services;

/// <summary>
/// End-to-end self-test against the proxy's own ports. For every mailbox: send a marker
/// mail (own ones to themselves, shared ones to the user's own so they are never written
/// to), read it back from IMAP, then delete the marker from INBOX, Sent Items and
/// Deleted Items so no test mail clutters the mailbox.
/// </summary>
public sealed class SelfTest
{
    /// <summary>
    /// A Detail value meaning the send succeeded but the marker did not appear in INBOX within
    /// ArrivalWait; the summary log line shows it as "not delivered in time".
    /// </summary>
    public const string NoArrival = "@noarrival";
    /// <summary>
    /// Upper bound on ReceiveAsync's polling loop; with 3-second pauses between rounds this allows
    /// roughly 30 rounds.
    /// </summary>
    private static readonly TimeSpan ArrivalWait = TimeSpan.FromSeconds(90);

    /// <summary>
    /// A fixed prefix plus the first 8 hex digits of a GUID in "N" format (32 digits, no dashes),
    /// so each send has its own subject for SEARCH SUBJECT; the prefix is also one of the cleanup
    /// prefixes.
    /// </summary>
    internal static string NewMarker() => "ObsaRex mailbox check " + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Key names the check ("smtp", "imap", "pop3", "shared_imap", "shared_send"); Detail holds the
    /// endpoint on success, or the error text or NoArrival on failure.
    /// </summary>
    public sealed record Step(string Mailbox, bool Shared, string Key, bool Ok, string Detail, TimeSpan Took);
    private readonly MailProxyHost _proxy;
    private readonly AppConfig _cfg;

    public SelfTest(MailProxyHost proxy, AppConfig cfg)
    {
        _proxy = proxy;
        _cfg = cfg;
    }

    /// <param name="own">The user's own mailbox; its test mail is sent to and read back from itself.</param>
    /// <param name="shared">Shared mailboxes; their test mail is sent to the user's own mailbox.</param>
    public async Task<List<Step>> RunAsync(Mailbox own, IReadOnlyList<Mailbox> shared,
        IProgress<Step>? progress, CancellationToken ct)
    {
        var steps = new List<Step>();
        // Records each step and reports it at once, so a progress listener sees steps in the same
        // order as the returned list.
        void add(Step s) { steps.Add(s); progress?.Report(s); }
        string ownPassword = _proxy.PasswordFor(own);
        // Uses 587 when the proxy listens there, else the first SMTP port; with no ports
        // FirstOrDefault yields 0, which SendAsync reports as "SMTP server is not running".
        int smtpPort = _proxy.SmtpPorts.Contains(587) ? 587 : _proxy.SmtpPorts.FirstOrDefault();
        int imapPort = _proxy.ImapPorts.FirstOrDefault();
        int popPort = _proxy.Pop3Ports.FirstOrDefault();

        // ── Send, per mailbox and transport ──
        string ownMarker = NewMarker();
        var t0 = DateTime.UtcNow;
        string? ownSend = await SendAsync(smtpPort, own.Address, ownPassword, own.Address, ownMarker, ct);
        add(new(own.Address, false, "smtp", ownSend == null, ownSend ?? $"localhost:{smtpPort}", DateTime.UtcNow - t0));

        var sharedSends = new List<(Mailbox Mailbox, string Marker, string? Error, TimeSpan Took)>();
        foreach (var mb in shared)
        {
            string m = NewMarker();
            t0 = DateTime.UtcNow;
            // Authenticates as the shared mailbox but addresses the own mailbox, so arrival is
            // checked in the own INBOX and nothing lands in the shared one.
            string? err = await SendAsync(smtpPort, mb.Address, _proxy.PasswordFor(mb), own.Address, m, ct);
            sharedSends.Add((mb, m, err, DateTime.UtcNow - t0));
        }

        // ── Receive: wait once for everything that should have arrived ──
        var expected = new List<string>();
        // Only successfully sent markers are awaited; otherwise ReceiveAsync would poll the full
        // 90 seconds for mail that never left.
        if (ownSend == null) expected.Add(ownMarker);
        expected.AddRange(from s in sharedSends where s.Error == null select s.Marker);

        t0 = DateTime.UtcNow;
        // One polling session covers all markers, so the total wait is bounded by a single
        // ArrivalWait rather than one per mailbox.
        var (arrived, imapError) = await ReceiveAsync(imapPort, own.Address, ownPassword, expected, ct);
        var recvTook = DateTime.UtcNow - t0;
        // If IMAP failed, its error is reported. If only the send failed, the IMAP login itself
        // worked and counts as OK. Otherwise the step is OK only when the own marker arrived.
        if (imapError != null)
            add(new(own.Address, false, "imap", false, imapError, recvTook));
        else if (ownSend != null)
            add(new(own.Address, false, "imap", true, $"localhost:{imapPort}", recvTook));
        else
            add(new(own.Address, false, "imap", arrived.Contains(ownMarker),
                arrived.Contains(ownMarker) ? $"localhost:{imapPort}" : NoArrival, recvTook));

        t0 = DateTime.UtcNow;
        // Checks only POP3 login and STAT; no message is retrieved.
        var (pop3Ok, pop3Detail) = await Pop3Async(popPort, own.Address, ownPassword, ct);
        add(new(own.Address, false, "pop3", pop3Ok, pop3Detail, DateTime.UtcNow - t0));

        foreach (var s in sharedSends)
        {
            t0 = DateTime.UtcNow;
            // An empty marker list makes the polling loop condition (0 < 0) false, so this checks
            // only LOGIN and SELECT INBOX for the shared mailbox.
            string? readErr = (await ReceiveAsync(imapPort, s.Mailbox.Address,
                _proxy.PasswordFor(s.Mailbox), Array.Empty<string>(), ct)).Error;
            add(new(s.Mailbox.Address, true, "shared_imap", readErr == null,
                readErr ?? $"localhost:{imapPort}", DateTime.UtcNow - t0));
            // When the own INBOX could not be read, arrival cannot be judged, so a send that
            // succeeded counts as OK.
            if (s.Error != null)
                add(new(s.Mailbox.Address, true, "shared_send", false, s.Error, s.Took));
            else if (imapError != null)
                add(new(s.Mailbox.Address, true, "shared_send", true, $"localhost:{smtpPort}", s.Took));
            else
                add(new(s.Mailbox.Address, true, "shared_send", arrived.Contains(s.Marker),
                    arrived.Contains(s.Marker) ? $"localhost:{smtpPort}" : NoArrival, s.Took));
        }

        // ── Tidy up: remove the marker mails so no test message is left behind ──
        var prefixes = new List<string> { "ObsaRex mailbox check", "ObsaRex self-test" };
        // Cleanup searches for both prefixes rather than this run's markers, so matching messages
        // left by earlier runs are removed as well.
        var cleanup = new List<(Mailbox Mailbox, string Password, List<string> Markers)>
            { (own, ownPassword, prefixes) };
        cleanup.AddRange(sharedSends.Select(s => (s.Mailbox, _proxy.PasswordFor(s.Mailbox), prefixes)));
        // Not awaited: RunAsync returns its steps without waiting. CancellationToken.None keeps
        // cancelling the test from stopping the cleanup, and CleanupAsync catches its own errors.
        _ = Task.Run(async () =>
        {
            int removed = 0;
            foreach (var (mailbox, password, markers) in cleanup)
                removed += await CleanupAsync(imapPort, mailbox.Address, password, markers, CancellationToken.None);
            AppLogger.Debug($"[SELFTEST] Cleanup: {removed} test message(s) removed from Sent Items / Deleted Items.");
        });

        AppLogger.Info("[SELFTEST] " + string.Join(", ", steps.Select(s =>
            $"{s.Mailbox} {s.Key.ToUpperInvariant()} {(s.Ok ? "OK" : "FAILED (" + (s.Detail == NoArrival ? "not delivered in time" : s.Detail) + ")")}")));
        return steps;
    }

    private async Task<string?> SendAsync(int port, string login, string password, string to, string marker, CancellationToken ct)
    {
        if (port == 0)
            return "SMTP server is not running";
        try
        {
            await using var c = await ConnectAsync(port, ct);
            await c.Expect("220", ct);
            await c.Cmd("EHLO mailbox-check.local", "250", ct);
            // The AUTH PLAIN payload is authorization id, NUL, login, NUL, password, with an empty
            // authorization id, encoded as base64 of UTF-8.
            await c.Cmd("AUTH PLAIN " + Convert.ToBase64String(Encoding.UTF8.GetBytes('\0' + login + '\0' + password)), "235", ct);
            await c.Cmd($"MAIL FROM:<{login}>", "250", ct);
            await c.Cmd($"RCPT TO:<{to}>", "250", ct);
            await c.Cmd("DATA", "354", ct);
            // Headers, a blank line, then the body. The trailing "\r\n." plus the CRLF that Write
            // appends forms the end-of-data terminator, so the whole message goes out as one Cmd
            // expecting 250.
            var data = new StringBuilder()
                .Append("From: <").Append(login).Append(">\r\n")
                .Append("To: <").Append(to).Append(">\r\n")
                .Append("Subject: ").Append(marker).Append("\r\n")
                .Append("Date: ").Append(DateTimeOffset.Now.ToString("r")).Append("\r\n")
                .Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append("@obsarex.check>\r\n")
                .Append("Content-Type: text/plain; charset=utf-8\r\n\r\n")
                .Append("ObsaRex mailbox check. This message is deleted automatically.\r\n.");
            await c.Cmd(data.ToString(), "250", ct);
            // The message was already accepted by this point, so a failed QUIT does not fail the
            // send.
            try { await c.Cmd("QUIT", "221", ct); } catch { }
            return null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return Reason(ex);
        }
    }

    private async Task<(HashSet<string> Found, string? Error)> ReceiveAsync(int port, string login,
        string password, IReadOnlyCollection<string> markers, CancellationToken ct)
    {
        var found = new HashSet<string>();
        if (port == 0)
            return (found, "IMAP server is not running");
        try
        {
            await using var c = await ConnectAsync(port, ct);
            await c.Expect("* OK", ct);
            await c.Tagged($"LOGIN {Q(login)} {Q(password)}", ct);
            await c.Tagged("SELECT INBOX", ct);
            // The wait starts after LOGIN and SELECT, so connection setup time is not counted
            // against ArrivalWait.
            var deadline = DateTime.UtcNow + ArrivalWait;
            while (found.Count < markers.Count && DateTime.UtcNow < deadline)
            {
                foreach (var m in markers.Where(m => !found.Contains(m)))
                {
                    var hits = await c.Tagged($"SEARCH SUBJECT {Q(m)}", ct);
                    // Takes the last number of the SEARCH reply. For example "* SEARCH 3 7" gives
                    // " 3 7" after the first 8 characters, then "7", the highest sequence number
                    // matching.
                    var seq = hits.Where(l => l.StartsWith("* SEARCH", StringComparison.OrdinalIgnoreCase))
                        .SelectMany(l => l[8..].Split(' ', StringSplitOptions.RemoveEmptyEntries)).LastOrDefault();
                    if (seq != null)
                    {
                        found.Add(m);
                        // Deletes that hit from INBOX at once; a failure here is ignored because
                        // arrival is already proven.
                        try { await c.Tagged($"STORE {seq} +FLAGS (\\Deleted)", ct); await c.Tagged("EXPUNGE", ct); }
                        catch { }
                    }
                }
                if (found.Count < markers.Count)
                {
                    await Task.Delay(3000, ct);
                    // SELECT is issued again before the next round of searches.
                    await c.Tagged("SELECT INBOX", ct);
                }
            }
            try { await c.Tagged("LOGOUT", ct); } catch { }
            return (found, null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return (found, Reason(ex));
        }
    }

    /// <summary>The folder name of a LIST response line: its last quoted string, or its last word when unquoted.</summary>
    private static string? LastQuoted(string line)
    {
        // A name sent as an atom (`* LIST (\Sent) "/" Sent`) is the last word.
        if (!line.EndsWith('"')) return line[(line.LastIndexOf(' ') + 1)..];
        // For `* LIST (\HasNoChildren \Sent) "/" "Sent Items"`, end is the final quote and start
        // the quote before it, giving Sent Items; a lone quote with no partner yields null.
        int end = line.LastIndexOf('"');
        if (end <= 0) return null;
        int start = line.LastIndexOf('"', end - 1);
        return start < 0 ? null : line[(start + 1)..end];
    }

    /// <summary>
    /// Deletes the test mails from the server's Sent Items and Deleted Items folders,
    /// found through the folder flags (\Sent, \Trash) rather than a hardcoded English name.
    /// The grace period before Deleted Items lets the messages removed from INBOX land
    /// there first; a folder the server does not report is skipped.
    /// </summary>
    private async Task<int> CleanupAsync(int port, string login, string password,
        IReadOnlyCollection<string> markers, CancellationToken ct)
    {
        // With no listener or no prefixes there is nothing to search, so nothing is removed.
        if (port == 0 || markers.Count == 0)
            return 0;
        int removed = 0;
        try
        {
            await using var c = await ConnectAsync(port, ct);
            await c.Expect("* OK", ct);
            await c.Tagged($"LOGIN {Q(login)} {Q(password)}", ct);
            // LIST with an empty reference and "*" returns every folder along with its attribute
            // flags.
            var list = await c.Tagged("LIST \"\" \"*\"", ct);

            // The full name the server reports for a special-use flag, or null when it reports none.
            string? SpecialFolder(string flag) => list
                .Where(l => l.Contains(flag, StringComparison.OrdinalIgnoreCase)).Select(LastQuoted)
                .FirstOrDefault(n => n != null);

            // Sent Items is handled first with no wait, then Trash after 4000 ms.
            foreach (var (folder, grace) in new[] { (SpecialFolder(@"\Sent"), 0), (SpecialFolder(@"\Trash"), 4000) })
            {
                if (folder == null)
                    continue;
                if (grace > 0)
                    await Task.Delay(grace, ct);
                await c.Tagged($"SELECT {Q(folder)}", ct);
                var seqs = new List<string>();
                foreach (var m in markers)
                    seqs.AddRange((await c.Tagged($"SEARCH SUBJECT {Q(m)}", ct))
                        .Where(l => l.StartsWith("* SEARCH", StringComparison.OrdinalIgnoreCase))
                        .SelectMany(l => l[8..].Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                if (seqs.Count > 0)
                {
                    // Distinct removes duplicates when a message matches both prefixes; for
                    // example hits 4, 4 and 9 become STORE 4,9.
                    await c.Tagged($"STORE {string.Join(",", seqs.Distinct())} +FLAGS (\\Deleted)", ct);
                    await c.Tagged("EXPUNGE", ct);
                    removed += seqs.Distinct().Count();
                }
            }
            try { await c.Tagged("LOGOUT", ct); } catch { }
        }
        catch (Exception ex)
        {
            // Errors are only logged; removed keeps the count reached before the failure.
            AppLogger.Debug($"[SELFTEST] Cleanup for {login}: {Reason(ex)}");
        }
        return removed;
    }

    private async Task<(bool Ok, string Detail)> Pop3Async(int port, string login, string password, CancellationToken ct)
    {
        if (port == 0)
            return (false, "POP3 server is not running");
        try
        {
            await using var c = await ConnectAsync(port, ct);
            await c.Expect("+OK", ct);
            await c.Cmd("USER " + login, "+OK", ct);
            await c.Cmd("PASS " + password, "+OK", ct);
            var stat = await c.Cmd("STAT", "+OK", ct);
            try { await c.Cmd("QUIT", "+OK", ct); } catch { }
            // A STAT reply such as "+OK 12 34567" yields "12" as the message count, or "?" when
            // the reply has no second word.
            string count = stat.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? "?";
            return (true, $"localhost:{port} · {count}");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return (false, Reason(ex));
        }
    }

    /// <summary>
    /// Builds an IMAP quoted string. Backslashes are doubled before quotes are escaped, since the
    /// reverse order would double the backslash added for each quote: a"b becomes "a\"b".
    /// </summary>
    private static string Q(string s) => '"' + s.Replace(@"\", @"\\").Replace("\"", @"\""") + '"';

    /// <summary>
    /// A SelfTestException carries the server's reply line, which is shown as is; other exceptions
    /// are shown with their type name.
    /// </summary>
    private static string Reason(Exception ex)
        => ex is SelfTestException se ? se.Message : ex.GetType().Name + ": " + ex.Message;

    private sealed class SelfTestException : Exception
    {
        public SelfTestException(string message) : base(message) { }
    }

    /// <summary>
    /// Raw client against a local proxy port, over TLS when the proxy is configured for it.
    /// </summary>
    private async Task<Conn> ConnectAsync(int port, CancellationToken ct)
    {
        var tcp = new TcpClient();
        // Until a Conn owns the client, a failed connect or handshake disposes it here.
        try
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // A 10-second connect timeout, linked so the caller's token still cancels it.
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                await tcp.ConnectAsync("127.0.0.1", port, cts.Token);
            }
            Stream stream = tcp.GetStream();
            if (_cfg.UseTls)
            {
                // The validation callback returns true for every certificate, so the handshake
                // completes with whatever certificate the proxy presents.
                var ssl = new SslStream(stream, false, (_, _, _, _) => true);
                await ssl.AuthenticateAsClientAsync("localhost");
                stream = ssl;
            }
            // From here on the Conn owns the client and disposes it.
            return new Conn(tcp, stream);
        }
        catch { tcp.Dispose(); throw; }
    }

    private sealed class Conn : IAsyncDisposable
    {
        private TcpClient _tcp;
        private Stream _s;
        private readonly StreamReader _r;
        private int _tag;

        public Conn(TcpClient tcp, Stream stream)
        {
            _tcp = tcp;
            _s = stream;
            // leaveOpen is true, so disposing the reader would not close the stream; DisposeAsync
            // closes the stream directly. Replies are decoded as ASCII while Write encodes UTF-8.
            _r = new StreamReader(_s, Encoding.ASCII, false, 4096, true);
        }

        private async Task<string> ReadLine(CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each line read has its own 60-second limit, and an end of stream (null) becomes a
            // SelfTestException.
            cts.CancelAfter(TimeSpan.FromSeconds(60));
            return await _r.ReadLineAsync(cts.Token) ?? throw new SelfTestException("connection closed by the server");
        }

        private async Task Write(string line, CancellationToken ct)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            await _s.WriteAsync(bytes, ct);
            await _s.FlushAsync(ct);
        }

        public async Task Expect(string prefix, CancellationToken ct)
        {
            var l = await ReadLine(ct);
            if (!l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new SelfTestException(l);
        }

        public async Task<string> Cmd(string line, string expect, CancellationToken ct)
        {
            await Write(line, ct);
            string l;
            // Skips continuation lines of the form "250-..." until a line like "250 OK" arrives.
            // POP3 "+OK ..." has a space at index 3, so it is read as a single line.
            do { l = await ReadLine(ct); } while (l.Length > 3 && l[3] == '-');   // multi-line SMTP reply
            if (!l.StartsWith(expect, StringComparison.OrdinalIgnoreCase))
                throw new SelfTestException(l);
            return l;
        }

        /// <summary>Issues an IMAP command and returns the untagged response lines.</summary>
        public async Task<List<string>> Tagged(string cmd, CancellationToken ct)
        {
            // Tags run t1, t2, ... per connection, so each command's completion line can be
            // matched.
            var tag = "t" + (++_tag);
            await Write(tag + " " + cmd, ct);
            var lines = new List<string>();
            while (true)
            {
                var l = await ReadLine(ct);
                // Only the line beginning with this command's tag ends the read; untagged lines
                // before it are collected and returned, and a BYE aborts with an error.
                if (l.StartsWith(tag + " ", StringComparison.Ordinal))
                {
                    if (!l.StartsWith(tag + " OK", StringComparison.OrdinalIgnoreCase))
                        throw new SelfTestException(l[(tag.Length + 1)..]);
                    return lines;
                }
                if (l.StartsWith("* BYE", StringComparison.OrdinalIgnoreCase))
                    throw new SelfTestException(l);
                lines.Add(l);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Errors while closing the stream are ignored so the TcpClient is always disposed.
            try { await _s.DisposeAsync(); } catch { }
            _tcp.Dispose();
        }
    }
}
