/*
 * Data holder for license status: plan and tier, subnet and network or gateway limits, trial
 * flags, license and token expiry, device usage, last successful check, grace days and holder
 * details.
 */
namespace ObsaRex.Services;

/// <summary>License status as the service sends it to the UI.</summary>
public sealed class SvcLicense
{
    public string Plan { get; set; } = "";
    public string Tier { get; set; } = "";
    /// <summary>
    /// AllowSubnets and GraceDays keep their initializer values, true and 7, when absent from
    /// incoming data.
    /// </summary>
    public bool AllowSubnets { get; set; } = true;
    public int? LimitNet { get; set; }
    public int? LimitGateway { get; set; }
    public bool WasTrial { get; set; }
    public bool MachineTrial { get; set; }
    public DateTimeOffset LicExp { get; set; }
    public DateTimeOffset TokenExp { get; set; }
    public int DevUsed { get; set; }
    public int DevTotal { get; set; }
    public DateTimeOffset? LastOk { get; set; }
    public bool Foreign { get; set; }
    public bool ServerDownUnknown { get; set; }
    public double GraceDays { get; set; } = 7;
    // License holder and organization
    public string Email { get; set; } = "";
    public string LimitHolder { get; set; } = "";
    public string OrgName { get; set; } = "";
    public string OrgRole { get; set; } = "";
}
