namespace ObsaRex.Services;

/// <summary>A device as the service reports it to the UI.</summary>
public sealed record SvcDevice(string Ip, string Name, int Active, DateTime LastSeen, string? Problem, bool Rejected);
