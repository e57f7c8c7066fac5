using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObsaRex.Services;

/// <summary>
/// The service's local control channel: a named pipe, ACL'd to the service and its admins,
/// speaking newline-delimited JSON (see ServicePipeServer).
/// </summary>
public static class ServiceProtocol
{
    public const int Version = 1;
    /// <summary>
    /// If the variable is unset or empty, the default name is used. The server and the tray must
    /// resolve the same name.
    /// </summary>
    public static string PipeName => Environment.GetEnvironmentVariable("OBSAREX_PIPE") is { Length: > 0 } p ? p : "ObsaRex.Service";

    /// <summary>
    /// Serialized without indentation, and with newlines inside strings always escaped, so each
    /// message fits on exactly one line of the newline-delimited stream.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };
}

public sealed class SvcRequest
{
    public string Cmd { get; set; } = "";
    /// <summary>
    /// The shape depends on Cmd. It may be absent.
    /// </summary>
    public JsonElement? Args { get; set; }
}

public sealed class SvcResponse
{
    /// <summary>
    /// When Ok is true, Data may still be null, as with sign-out and restart.
    /// </summary>
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonElement? Data { get; set; }
}

public sealed record SvcPort(int Port, string Usage, bool OnNetwork);
public sealed record SvcBinding(string Ip, int Port, string Error);

/// <summary>Activity per client address.</summary>
public sealed record SvcActivity(string Address, int Active, DateTime? Last, string LastProtocol);

/// <summary>Everything the tray's status pages need, as one round trip. The log rides along as a
/// sequence number, so only new lines are sent.</summary>
public sealed class SvcStatus
{
    /// <summary>
    /// Defaults to this build's protocol version, so every status reply carries it.
    /// </summary>
    public int Protocol { get; set; } = ServiceProtocol.Version;
    public string Version { get; set; } = "";
    public DateTime Started { get; set; }
    public long ConfigRev { get; set; }

    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? TenantId { get; set; }
    public bool AuthLost { get; set; }
    public DateTimeOffset? TokenExpiresOn { get; set; }

    public bool ImapRunning { get; set; }
    public bool SmtpRunning { get; set; }
    public bool Pop3Running { get; set; }
    public List<int> ImapPorts { get; set; } = [];
    public List<int> SmtpPorts { get; set; } = [];
    public List<int> Pop3Ports { get; set; } = [];
    public List<int> ExposedPorts { get; set; } = [];
    public List<SvcPort> PortsInUse { get; set; } = [];
    public int ImapSessions { get; set; }
    public int SmtpSessions { get; set; }
    public int Pop3Sessions { get; set; }
    public DateTime? LastActivity { get; set; }
    public string LastImapError { get; set; } = "";
    public string LastSmtpError { get; set; } = "";
    public int OutboxCount { get; set; }
    public int SeatsUsed { get; set; }
    public List<SvcActivity> Activity { get; set; } = [];

    public bool RelayRunning { get; set; }
    public List<SvcBinding> RelayBindings { get; set; } = [];
    public List<SvcBinding> RelayFailed { get; set; } = [];
    public List<SvcDevice> RelayDevices { get; set; } = [];

    /// <summary>The update waiting for a logoff, when an update could not finish without one.</summary>
    public string? PendingVersion { get; set; }

    public SvcLicense License { get; set; } = new();

    /// <summary>Log lines with a sequence number greater than the "after" the client sent.</summary>
    public List<SvcLog> Log { get; set; } = [];
    /// <summary>
    /// The client sends this back as After to receive only later lines.
    /// </summary>
    public long LogSeq { get; set; }
}
