namespace ObsaRex.Models;

/// <summary>The gateway that relays mail from devices through one of the account's mailboxes.</summary>
public class RelayConfig
{
    public bool Enabled { get; set; }
    /// <summary>The default sender mailbox.</summary>
    public string FromMailbox { get; set; } = "";
    /// <summary>Further mailboxes a device may send as, picked from the message's From header.</summary>
    public List<string> SenderMailboxes { get; set; } = new();
    public List<int> Ports { get; set; } = new();
    /// <summary>Device IPs and CIDR subnets admitted without AUTH.</summary>
    public List<string> AllowedIps { get; set; } = new();
}
