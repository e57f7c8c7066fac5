namespace ObsaRex.Models;

/// <summary>The signed-in account. A record: two profiles compare by value.</summary>
public sealed record UserProfile(string Email, string DisplayName, string TenantId);
