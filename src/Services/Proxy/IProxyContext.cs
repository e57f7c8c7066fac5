using ObsaRex.Models;
using ObsaRex.Services.Graph;

namespace ObsaRex.Services.Proxy;

/// <summary>What the IMAP, POP3 and SMTP listeners need from the host that runs them.</summary>
public interface IProxyContext
{
    GraphMailService Graph { get; }
    NoticeBoard Notices { get; }
    OutboundQueue Outbox { get; }
    NetworkSeats Seats { get; }
    bool IsSignedIn { get; }
    /// <summary>A profile exists, even when its session is lost.</summary>
    bool HasAccount { get; }
    bool LicenseBlocked { get; }
    Mailbox? ValidateLocal(string user, string password);
    void ReportError(string protocol, string message);
    void ReportSuccess(string protocol, string mailbox);
    void SessionOpened(string protocol, Mailbox mailbox);
    void SessionClosed(string protocol, Mailbox mailbox);
}
