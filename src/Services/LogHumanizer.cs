namespace ObsaRex.Services;

/// <summary>Turns raw protocol log lines into short, scannable sentences for the
/// end-user console view. The technical console keeps the original text.</summary>
public static class LogHumanizer
{
    private const string IconOk = "✓";
    private const string IconErr = "×";
    private const string IconDot = "·";

    // Service/category prefix `[IMAP]` / `[SMTP]` / `[UPSTREAM · …]` etc. — keep it only when
    // explicitly relevant; otherwise drop it to convey intent at a glance.
    public static string? Line(LogEntry e)
    {
        var msg = e.Message;

        // Skip protocol-level chatter the user can't act on.
        if (msg.Contains("[AUTH]") && e.Level < LogLevel.Warn) return null;
        // Tray and UI lines are dropped at every level, AUTH lines only below Warn.
        if (msg.Contains("[TRAY]") || msg.Contains("[UI]")) return null;

        // State indicator.
        var icon = e.Level switch
        {
            LogLevel.Ok                              => IconOk,
            LogLevel.Warn or LogLevel.Error          => IconErr,
            _                                        => IconDot,
        };

        // Strip the leading [TAG] if present — it's noise in the friendly view.
        var stripped = msg.StartsWith('[') && msg.IndexOf("] ", StringComparison.Ordinal) is var br && br > 0
            ? msg[(br + 2)..]                        : msg;

        // Service hint (IMAP / SMTP) instead of the full bracketed tag.
        var svcHint = msg.StartsWith("[IMAP]") ? "IMAP · "
                    : msg.StartsWith("[SMTP]") ? "SMTP · "
                    : "";

        // An Ok entry at 14:05 with "[IMAP] Login ok" becomes "14:05  ✓  IMAP · Login ok". The tag
        // is removed only when "] " follows it.
        return $"{e.Time:HH:mm}  {icon}  {svcHint}{stripped}";
    }
}
