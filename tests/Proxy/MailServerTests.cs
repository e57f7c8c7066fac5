using System.Net;
using System.Net.Http;
using System.Text;
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Services.Core;
using ObsaRex.Services.Graph;
using ObsaRex.Services.Proxy;
using Xunit;

namespace ObsaRex.Tests.Proxy;

/// <summary>
/// The IMAP and SMTP listeners over Graph, on the Graph stand-in. POP3 names App.Version in its
/// greeting, which needs WPF, so its sessions cannot run here.
/// </summary>
public class MailServerTests
{
    /// <summary>
    /// Builds the SASL PLAIN token: an empty authorization identity, then the user and the
    /// password, each preceded by a NUL byte, all Base64-encoded together.
    /// </summary>
    private static string Plain(string user, string pass) => Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + pass));

    [Fact]
    public void HostGreetsRefusesWrongLoginsAndHonoursTheLicenceGate()
    {
        // As App.BuildEngine builds it: the host over an AuthService, with nobody signed in.
        var cfg = new AppConfig { ImapPort = 21430, Pop3Port = 21100, SmtpPorts = [25870] };
        var host = new MailProxyHost(cfg, new AuthService(cfg));
        host.Start();
        try
        {
            using (var imap = new Client(host.ImapPorts[0]))
            {
                Assert.Contains("IMAP4rev1", imap.Read());
                // With nobody signed in, the wrong login gets a tagged NO with the
                // AUTHENTICATIONFAILED code, and the connection stays open for it to be read.
                Assert.Contains("NO [AUTHENTICATIONFAILED]", imap.Ask("a LOGIN anna wrong"));
            }
            using (var smtp = new Client(host.SmtpPorts[0]))
            {
                Assert.StartsWith("220", smtp.Read());
                // Until reads up to the last EHLO line, the one starting "250 " with a space. The
                // AUTH capability comes on an earlier continuation line starting "250-".
                Assert.Contains("250-AUTH PLAIN LOGIN", smtp.Until("EHLO test", "250 "));
                Assert.StartsWith("535", smtp.Ask("AUTH PLAIN " + Plain("anna", "wrong")));
            }
            // Once the gate returns true, new sessions are turned away at the greeting itself.
            // IMAP names the inactive licence and SMTP answers 421, before any command is sent.
            host.LicenseGate = () => true;
            using (var imap = new Client(host.ImapPorts[0]))
                Assert.Contains("license is not active", imap.Read());
            using (var smtp = new Client(host.SmtpPorts[0]))
                Assert.StartsWith("421", smtp.Read());
        }
        finally { host.Stop(); }
    }

    [Fact]
    public void ImapServesTheMailboxThroughGraph()
    {
        using var ctx = new TestContext("imap@contoso.com");
        var first = ctx.AddMessage("inbox", "First");
        ctx.AddMessage("inbox", "Second");
        ctx.Server.AddFolder(ctx.Box.Address, "Projekte Ä");
        // The server takes the context directly, without MailProxyHost, and Start returns the port
        // to connect to.
        var imap = new ImapGraphServer(ctx);
        using var c = new Client(imap.Start(21431));
        try
        {
            c.Read();
            // Until returns every line up to and including the tagged reply, so Last() is the
            // tagged status line.
            Assert.StartsWith("a OK", c.Until("a LOGIN imap@contoso.com secret", "a ").Last());
            var list = c.Until("b LIST \"\" \"*\"", "b ");
            Assert.Contains(list, l => l.Contains("INBOX"));
            Assert.Contains(list, l => l.Contains("\\Sent") && l.Contains("Sent"));
            // The folder added on Graph with a non-ASCII name is listed in its modified UTF-7
            // form.
            Assert.Contains(list, l => l.Contains("Projekte &AMQ-"));
            Assert.Contains("* 2 EXISTS", c.Until("c SELECT INBOX", "c "));
            // BODY.PEEK reads the header without setting \Seen, so the STORE below is what marks
            // the message read.
            var fetch = string.Join("\n", c.Until("d FETCH 1 (FLAGS BODY.PEEK[HEADER.FIELDS (SUBJECT)])", "d "));
            Assert.Contains("Subject: First", fetch);
            Assert.StartsWith("e OK", c.Until("e STORE 1 +FLAGS (\\Seen)", "e ").Last());
            Assert.True(ctx.Server.Messages(ctx.Box.Address, "inbox").Single(m => m.Id == first).IsRead);

            var mime = TestContext.Mime("imap@contoso.com", "imap@contoso.com", "Appended", "Body.\r\n");
            // APPEND with a {n} literal: the server must answer "+" before the client sends
            // exactly mime.Length bytes.
            Assert.StartsWith("+", c.Ask($"f APPEND INBOX (\\Seen) {{{mime.Length}}}"));
            // Send adds a CRLF after the literal, and that CRLF ends the APPEND command line.
            c.Send(Encoding.UTF8.GetString(mime));
            // An empty command makes Until only read, here up to the tagged APPEND reply.
            Assert.StartsWith("f OK", c.Until("", "f ").Last());
            // The \Seen flag given to APPEND arrives on Graph as IsRead.
            Assert.Contains(ctx.Server.Messages(ctx.Box.Address, "inbox"), m => m.Subject == "Appended" && m.IsRead);

            c.Until("g STORE 1 +FLAGS \\Deleted", "g "); // a single flag may go without parentheses
            // EXPUNGE removes the first message, flagged \Deleted above, from the Graph mailbox
            // itself.
            Assert.StartsWith("h OK", c.Until("h EXPUNGE", "h ").Last());
            Assert.DoesNotContain(ctx.Server.Messages(ctx.Box.Address, "inbox"), m => m.Id == first);
        }
        finally { imap.Stop(); }
    }

    [Fact]
    public void ImapServesNumberedPartsAndExpungesOnlyTheGivenUids()
    {
        using var ctx = new TestContext("parts@contoso.com");
        // The first message is a hand-built multipart/mixed message, so part numbers 1 and 2
        // exist.
        ctx.Server.AddMessage(ctx.Box.Address, "inbox", Encoding.UTF8.GetBytes(
            $"From: <parts@contoso.com>\r\nSubject: Parts\r\nMessage-ID: <{Guid.NewGuid():N}@test>\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"b\"\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nFirst part.\r\n" +
            "--b\r\nContent-Type: text/plain\r\n\r\nSecond part.\r\n--b--\r\n"));
        ctx.AddMessage("inbox", "Two");
        ctx.AddMessage("inbox", "Three");
        var imap = new ImapGraphServer(ctx);
        using var c = new Client(imap.Start(21432));
        try
        {
            c.Read();
            c.Until("a LOGIN parts@contoso.com secret", "a ");
            c.Until("b SELECT INBOX", "b ");
            // BODY.PEEK[2] returns only the body of the second part.
            var part = string.Join("\n", c.Until("c FETCH 1 (BODY.PEEK[2])", "c "));
            Assert.Contains("Second part.", part);
            Assert.DoesNotContain("First part.", part);
            // HEADER.FIELDS.NOT returns every header except the ones listed.
            var rest = string.Join("\n", c.Until("d FETCH 1 (BODY.PEEK[HEADER.FIELDS.NOT (SUBJECT)])", "d "));
            Assert.Contains("Message-ID:", rest);
            Assert.DoesNotContain("Subject:", rest);

            // Messages 2 and 3 are both flagged \Deleted. UID EXPUNGE below names only the UID of
            // message 2, so message 3 must survive.
            c.Until("e STORE 2:3 +FLAGS (\\Deleted)", "e ");
            // Reads the UID of sequence number 2 out of the FETCH response.
            var uid = System.Text.RegularExpressions.Regex.Match(string.Join("\n", c.Until("f FETCH 2 (UID)", "f ")), @"UID (\d+)").Groups[1].Value;
            Assert.StartsWith("g OK", c.Until("g UID EXPUNGE " + uid, "g ").Last());
            var left = ctx.Server.Messages(ctx.Box.Address, "inbox").Select(m => m.Subject).ToList();
            Assert.DoesNotContain("Two", left);
            Assert.Contains("Three", left);
        }
        finally { imap.Stop(); }
    }

    /// <summary>
    /// Runs one SMTP transaction on a client that is already greeted. It expects 250 to MAIL FROM
    /// and RCPT TO, 354 to DATA, and expectedPrefix after the data. The MIME ends in the body's
    /// CRLF, so appending "." and then Send's CRLF completes the CRLF "." CRLF terminator.
    /// </summary>
    private static void SendMessage(Client c, string from, string to, string subject, string expectedPrefix = "250", string body = "Body.\r\n")
    {
        Assert.StartsWith("250", c.Ask($"MAIL FROM:<{from}>"));
        Assert.StartsWith("250", c.Ask($"RCPT TO:<{to}>"));
        Assert.StartsWith("354", c.Ask("DATA"));
        c.Send(Encoding.UTF8.GetString(TestContext.Mime(from, to, subject, body)) + ".");
        Assert.StartsWith(expectedPrefix, c.Read());
    }

    [Fact]
    public void SmtpAuthenticatesAndSendsThroughGraph()
    {
        using var ctx = new TestContext("smtp@contoso.com");
        ctx.Server.AddMailbox("bob@contoso.com");
        var smtp = new SmtpGraphServer(ctx);
        using var c = new Client(smtp.Start(25871));
        try
        {
            c.Read();
            c.Until("EHLO test", "250 ");
            // Before AUTH, MAIL FROM is refused with 530.
            Assert.StartsWith("530", c.Ask("MAIL FROM:<smtp@contoso.com>"));
            // 235 means the PLAIN login was accepted.
            Assert.StartsWith("235", c.Ask("AUTH PLAIN " + Plain("smtp@contoso.com", "secret")));
            SendMessage(c, "smtp@contoso.com", "bob@contoso.com", "Report");
            // Sending through Graph delivers to the recipient's inbox and also files a copy in the
            // sender's sent items.
            Assert.Contains(ctx.Server.Messages("bob@contoso.com", "inbox"), m => m.Subject == "Report");
            Assert.Contains(ctx.Server.Messages("smtp@contoso.com", "sentitems"), m => m.Subject == "Report");
            // A dot between bare line feeds is body text: only CRLF "." CRLF ends the data.
            SendMessage(c, "smtp@contoso.com", "bob@contoso.com", "Dots", body: "One\n.\nNOOP\r\n");
            Assert.StartsWith("250", c.Ask("NOOP"));
            // The body's NOOP line is inside the delivered message, so the data did not end at the
            // dot between bare line feeds.
            Assert.Contains("NOOP", Encoding.UTF8.GetString(ctx.Server.Messages("bob@contoso.com", "inbox").Single(m => m.Subject == "Dots").Mime));
        }
        finally { smtp.Stop(); }
    }

    [Fact]
    public void RelayTakesDeviceMailWithoutAuthAndQueuesItWhileGraphThrottles()
    {
        using var ctx = new TestContext("scanner@contoso.com");
        ctx.Server.AddMailbox("bob@contoso.com");
        // Enables the relay with the context's mailbox as both the default sender and the only
        // sender, and with an empty allow list.
        var relay = new RelayPolicy(_ => { });
        relay.Configure(true, ctx.Box, [ctx.Box], []);
        var smtp = new SmtpGraphServer(ctx) { Relay = relay };
        // One port serves three connections, because the policy and the throttle are changed
        // between them while the server keeps running.
        int port = smtp.Start(25872);
        try
        {
            using (var c = new Client(port))
            {
                c.Read();
                // The device only says HELO and never authenticates; the relay policy is what lets
                // it send.
                c.Ask("HELO printer");
                // The device's From address is none of the policy's mailboxes, so the default
                // sender sends it.
                SendMessage(c, "printer@device.local", "bob@contoso.com", "Scan 1");
            }
            Assert.Contains(ctx.Server.Messages("bob@contoso.com", "inbox"), m => m.Subject == "Scan 1");

            // While Graph throttles sends, the server still accepts the mail. It answers "250
            // 2.0.0 Queued" and keeps the message in the outbox.
            ctx.Server.ThrottleSendMail = true;
            using (var c = new Client(port))
            {
                c.Read();
                c.Ask("HELO printer");
                SendMessage(c, "printer@device.local", "bob@contoso.com", "Scan 2", "250 2.0.0 Queued");
            }
            Assert.Equal(1, ctx.Outbox.Count);
            ctx.Server.ThrottleSendMail = false;
            // The outbox is started only after the throttle is lifted, so the queued message can
            // be sent on its first try.
            ctx.Outbox.Start();
            // Polls up to 150 times at 200 ms, about 30 seconds, for the queue to drain.
            for (int i = 0; i < 150 && ctx.Outbox.Count > 0; i++) Thread.Sleep(200);
            Assert.Equal(0, ctx.Outbox.Count);
            Assert.Contains(ctx.Server.Messages("bob@contoso.com", "inbox"), m => m.Subject == "Scan 2");

            // Turning the relay off brings back the authentication requirement for the same
            // unauthenticated device.
            relay.Configure(false, ctx.Box, [ctx.Box], []);
            using (var c = new Client(port))
            {
                c.Read();
                Assert.StartsWith("530", c.Ask("MAIL FROM:<printer@device.local>"));
            }
        }
        finally { smtp.Stop(); }
    }

    [Fact]
    public void FailureTellsPassingOutagesFromErrors()
    {
        // A token already cancelled, standing for the caller's own cancellation as opposed to a
        // timeout.
        using var mine = new CancellationTokenSource();
        mine.Cancel();
        Assert.True(Failure.IsTemporary(new GraphException(HttpStatusCode.TooManyRequests, "throttled"), default));
        Assert.True(Failure.IsTemporary(new HttpRequestException("no route"), default));
        // A TaskCanceledException without a cancelled caller token counts as a timeout, which is
        // temporary.
        Assert.True(Failure.IsTemporary(new TaskCanceledException("timeout"), default));
        // For InvalidOperationException the message decides: the sign-in text is temporary, other
        // text is not.
        Assert.True(Failure.IsTemporary(new InvalidOperationException("Microsoft 365 sign-in required."), default));
        // Cancellation through the caller's own token is not a passing outage.
        Assert.False(Failure.IsTemporary(new OperationCanceledException(mine.Token), mine.Token));
        // A 403 from Graph is an error, not an outage.
        Assert.False(Failure.IsTemporary(new GraphException(HttpStatusCode.Forbidden, "denied"), default));
        Assert.False(Failure.IsTemporary(new InvalidOperationException("something else"), default));

        // Reason sorts outages: a sign-in message, a Graph 503, and a network failure each map to
        // their own kind.
        Assert.Equal(OutageReason.SignIn, Failure.Reason(new InvalidOperationException("Not signed in to Microsoft 365.")));
        Assert.Equal(OutageReason.Throttled, Failure.Reason(new GraphException(HttpStatusCode.ServiceUnavailable, "busy")));
        Assert.Equal(OutageReason.Offline, Failure.Reason(new HttpRequestException("no route")));
        Assert.EndsWith(".", Failure.ClientText(OutageReason.Throttled));
    }
}
