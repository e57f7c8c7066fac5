namespace ObsaRex.Services;

/// <summary>Microsoft account sign-in state as the service reports it.</summary>
public sealed class SvcSignIn
{
    /// <summary>
    /// AccountId defaults to empty. The nullable fields stay null when the service omits them.
    /// </summary>
    public string AccountId { get; set; } = "";
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? TenantId { get; set; }
    public string? Error { get; set; }
    /// <summary>Serialized token cache.</summary>
    public string Cache { get; set; } = "";
}
