/*
 * Carries a configuration revision number, optional base and JSON text.
 */
namespace ObsaRex.Services;

public sealed class SvcConfig
{
    public long Rev { get; set; }
    public string? Base { get; set; }
    public string Json { get; set; } = "";
}
