namespace ObsaRex.Services.Core;

/// <summary>Why Microsoft 365 cannot be reached just now. The names are stored as the queue reason.</summary>
public enum OutageReason { SignIn, Throttled, Offline }
