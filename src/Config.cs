using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObsaRex.Models;

namespace ObsaRex;

/// <summary>Who may reach the mailbox ports: this computer only, the local network, or listed IPs.</summary>
public enum AccessScope { Local, Lan, AllowList }

public enum ThemeMode { System, Light, Dark }

/// <summary>
/// When this is read from JSON, keys absent from the file keep the initializer defaults below.
/// </summary>
public class AppConfig
{
    // ---- App-level (apply to every account) ----
    // Microsoft Entra App Registration client ID; empty = the built-in default.
    public string ClientId { get; set; } = "";
    public string AccountId { get; set; } = ""; // home account identifier (UPN/id)
    /// <summary>
    /// Read only at startup, for a first sign-in when no profile exists yet.
    /// </summary>
    public bool AutoSignIn { get; set; } = true;
    public AccessConfig Access { get; set; } = new();
    public RelayConfig Relay { get; set; } = new();
    // Mail proxy ports. SMTP listens on several ports at once.
    public int ImapPort { get; set; } = 143;
    public int SmtpPort { get; set; } = 587;
    public List<int> SmtpPorts { get; set; } = new() { 25, 587 };
    /// <summary>POP3 listener port.</summary>
    public int Pop3Port { get; set; } = 110;

    /// <summary>Server the IMAP listener forwards to.</summary>
    public string ImapServer { get; set; } = "outlook.office365.com";
    /// <summary>
    /// 993 is the standard port for IMAP over TLS.
    /// </summary>
    public int ImapServerPort { get; set; } = 993;
    /// <summary>Server the SMTP listener forwards to.</summary>
    public string SmtpServer { get; set; } = "smtp.office365.com";
    public int SmtpServerPort { get; set; } = 587;

    // ---- UI / app behavior ----
    public string Language { get; set; } = "auto"; // "auto" | "da-DK" | "en-US"
    /// <summary>
    /// System keeps the theme in step with the Windows light or dark setting while the app runs.
    /// </summary>
    public ThemeMode Theme { get; set; } = ThemeMode.System;
    /// <summary>
    /// Re-applied on every app start, so Windows autostart follows this flag.
    /// </summary>
    public bool Autostart { get; set; } = true;    // start with Windows
    public bool MonitorLogExpanded { get; set; }

    // ---- Local mail-connection password, protected with Windows DPAPI ----
    public string LocalPasswordProtected { get; set; } = "";

    /// <summary>Use the Windows sign-in broker (WAM) instead of the built-in sign-in window.</summary>
    public bool AuthBroker { get; set; } = false;

    /// <summary>Use TLS for the listener's connections.</summary>
    public bool UseTls { get; set; } = false;

    // ---- Licensing: the app's local license state ----
    public string LicenseToken { get; set; } = "";      // last known license state
    public string InstallId { get; set; } = "";        // installation identifier
    public string OrgKey { get; set; } = "";            // cached org API key
    public string LicenseOrgName { get; set; } = "";   // organisation name (scope/UI)
    public string LicenseOrgRole { get; set; } = "";   // "organizationadmin" = may manage seats
    public int LicenseDevUsed { get; set; }             // devices in use
    public int LicenseDevTotal { get; set; }            // total devices across the organisation
    public bool LicenseRevoked { get; set; }
    public bool LicenseLimited { get; set; }

    // ---- Accounts ----
    // The mailboxes exposed to mail clients, using accountname + password.
    public List<Mailbox> Mailboxes { get; set; } = new();

    /// <summary>Email (lowercase) of the last-used signed-in account; empty = none.</summary>
    public string ActiveAccount { get; set; } = "";
    /// <summary>Per-account vault: every Mailbox and the Relay follow the signed-in account (keyed by its e-mail, lowercase).</summary>
    public Dictionary<string, AccountSettings> Accounts { get; set; } = new();
}

/// <summary>One organisation account's own Mailboxes and Relay — switching account switches all of it, instead of every account piling into one shared list.</summary>
public class AccountSettings
{
    /// <summary>
    /// A new entry starts with no mailboxes and a default relay.
    /// </summary>
    public List<Mailbox> Mailboxes { get; set; } = new();
    /// <summary>Every account owns its own Relay.</summary>
    public RelayConfig Relay { get; set; } = new();
}

public class AccessConfig
{
    /// <summary>
    /// Has no initializer, so a new config, or one without Scope, gets Local, the enum's
    /// zero value.
    /// </summary>
    public AccessScope Scope { get; set; }
    /// <summary>Used when Scope == AllowList — single IPs and CIDR entries.</summary>
    public List<string> AllowedIps { get; set; } = new();
}
