using System.Net;
using System.Net.Sockets;
using System.Text;
using GraphStandIn;
using ObsaRex.Models;
using ObsaRex.Services.Graph;
using ObsaRex.Services.Proxy;

namespace ObsaRex.Tests.Proxy;

/// <summary>
/// What MailProxyHost hands its listeners, with its Graph on the stand-in and one mailbox whose
/// local password is "secret" (the host checks it through DPAPI, which does not run here).
/// </summary>
internal sealed class TestContext : IProxyContext, IDisposable
{
    public GraphServer Server { get; } = new();
    public Mailbox Box { get; }

    public TestContext(string address)
    {
        Environment.SetEnvironmentVariable("OBSAREX_GRAPH", Server.BaseUrl);
        Server.AddMailbox(address);
        Box = new Mailbox { Address = address };
        Graph = new GraphMailService(_ => Task.FromResult(address));
        Notices = new NoticeBoard();
        Outbox = new OutboundQueue(Graph, Notices, _ => { }, _ => { });
    }

    public GraphMailService Graph { get; }
    public NoticeBoard Notices { get; }
    public OutboundQueue Outbox { get; }
    public NetworkSeats Seats { get; } = new();
    public bool IsSignedIn => true;
    public bool HasAccount => true;
    public bool LicenseBlocked => false;
    public List<string> Successes { get; } = [];

    public Mailbox? ValidateLocal(string user, string password) =>
        user.Equals(Box.Address, StringComparison.OrdinalIgnoreCase) && password == "secret" ? Box : null;
    public void ReportError(string protocol, string message) { }
    public void ReportSuccess(string protocol, string mailbox) => Successes.Add(protocol + " " + mailbox);
    public void SessionOpened(string protocol, Mailbox mailbox) { }
    public void SessionClosed(string protocol, Mailbox mailbox) { }

    public string AddMessage(string folder, string subject, string body = "Hello.\r\n")
        => Server.AddMessage(Box.Address, folder, Mime(Box.Address, Box.Address, subject, body));

    public static byte[] Mime(string from, string to, string subject, string body) => Encoding.UTF8.GetBytes(
        $"From: <{from}>\r\nTo: <{to}>\r\nSubject: {subject}\r\nMessage-ID: <{Guid.NewGuid():N}@test>\r\n" +
        $"Date: {DateTimeOffset.Now:r}\r\nContent-Type: text/plain\r\n\r\n{body}");

    public void Dispose()
    {
        Outbox.Stop();
        Server.Dispose();
    }
}

/// <summary>A mail client on one TCP connection: writes CRLF lines, reads replies.</summary>
internal sealed class Client : IDisposable
{
    private readonly TcpClient _tcp = new();
    private readonly StreamReader _in;
    private readonly Stream _out;

    public Client(int port)
    {
        _tcp.Connect(IPAddress.Loopback, port);
        _tcp.ReceiveTimeout = 30_000;
        _out = _tcp.GetStream();
        _in = new StreamReader(_out, Encoding.UTF8);
    }

    public string Read() => _in.ReadLine() ?? "";

    public void Send(string line) => _out.Write(Encoding.UTF8.GetBytes(line + "\r\n"));

    public string Ask(string line) { Send(line); return Read(); }

    /// <summary>
    /// Sends a command (unless empty) and reads up to the line that starts with <paramref name="end"/>
    /// (a tag or reply code with its space), or that is <paramref name="end"/> (POP3's ".").
    /// </summary>
    public List<string> Until(string line, string end)
    {
        if (line.Length > 0) Send(line);
        var lines = new List<string>();
        for (string? l; (l = _in.ReadLine()) != null;) { lines.Add(l); if (end.EndsWith(' ') ? l.StartsWith(end) : l == end) break; }
        return lines;
    }

    public void Dispose() => _tcp.Dispose();
}
