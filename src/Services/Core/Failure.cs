using System.Net;
using System.Net.Http;
using ObsaRex.Services.Graph;

namespace ObsaRex.Services.Core;

/// <summary>
/// Tells a passing outage (sign-in lost, throttling, no network) from a real error, so the
/// servers can answer "try again later" or queue the mail instead of failing it.
/// </summary>
public static class Failure
{
    /// <summary>
    /// A transient Graph error, a network failure or a timeout, or a lost sign-in; never the
    /// caller's own cancellation.
    /// </summary>
    public static bool IsTemporary(Exception ex, CancellationToken ct) => ex switch
    {
        OperationCanceledException => !ct.IsCancellationRequested,
        GraphException g => g.IsTransient || g.Status == HttpStatusCode.Unauthorized,
        HttpRequestException or IOException or TimeoutException => true,
        InvalidOperationException => IsSignIn(ex),
        _ => false,
    };

    public static OutageReason Reason(Exception ex) => ex switch
    {
        GraphException { Status: HttpStatusCode.Unauthorized } => OutageReason.SignIn,
        GraphException { Status: HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable } => OutageReason.Throttled,
        InvalidOperationException when IsSignIn(ex) => OutageReason.SignIn,
        _ => OutageReason.Offline,
    };

    /// <summary>One English sentence for a protocol reply.</summary>
    public static string ClientText(OutageReason reason) => reason switch
    {
        OutageReason.SignIn => "ObsaRex is not signed in to Microsoft 365 - open ObsaRex and sign in.",
        OutageReason.Throttled => "Microsoft 365 is busy right now - try again in a few minutes.",
        _ => "Microsoft 365 cannot be reached right now - try again later.",
    };

    /// <summary>The sign-in-required and not-signed-in errors AuthService and the IMAP server throw.</summary>
    private static bool IsSignIn(Exception ex) =>
        ex.Message.Contains("sign-in required", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("Not signed in", StringComparison.OrdinalIgnoreCase);
}
