namespace ObsaRex.Models;

public enum MailboxKind { Own, Shared }

/// <summary>
/// A mailbox served to mail clients. The same instance is shared by the config lists, the
/// sessions and the UI, so it stays a mutable class; it is stored in the config JSON.
/// </summary>
public class Mailbox
{
    public string Address { get; set; } = "";
    public MailboxKind Kind { get; set; }
    /// <summary>True by default: a mailbox added by the host serves clients until it is turned off.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Added from the SharedMailboxes policy.</summary>
    public bool FromPolicy { get; set; }
    /// <summary>The local password, DPAPI-protected and base64; empty until one is made.</summary>
    public string PasswordProtected { get; set; } = "";
}
