/*
 * Immutable log entry with sequence number, timestamp, level and message.
 */
namespace ObsaRex.Services;

public sealed record SvcLog(long Seq, DateTime Time, LogLevel Level, string Message);
