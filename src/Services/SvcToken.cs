namespace ObsaRex.Services;

/// <summary>Access token with its absolute expiry.</summary>
public sealed class SvcToken
{
    public string Token { get; set; } = "";
    /// <summary>
    /// This is an absolute point in time: compare it with the current time rather than adding it to
    /// it.
    /// </summary>
    public DateTimeOffset ExpiresOn { get; set; }
}
