using System.Text;

namespace ObsaRex.Services.Proxy;

/// <summary>SASL XOAUTH2 helpers (Google's "XOAUTH2" mechanism: base64 "user=..\x01auth=Bearer ..\x01\x01").</summary>
internal static class SaslXoauth2
{
    /// <summary>Builds the client's initial response in the XOAUTH2 encoding.</summary>
    public static string Encode(string user, string accessToken)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes($"user={user}\u0001auth=Bearer {accessToken}\u0001\u0001"));

    /// <summary>The challenge line's base64 payload is a JSON hint, not the final answer — only extracted here for
    /// error-detail logging, never for building a response.</summary>
    public static string DecodeChallenge(string line)
    {
        // The payload is whatever follows the first space of the challenge line.
        int sp = line.IndexOf(' ');
        // With no space there is no payload, so the result is empty.
        if (sp < 0) return "";
        // If the payload is not valid base64, the raw text is returned so the log still shows
        // something.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(line[(sp + 1)..].Trim())); }
        catch { return line[(sp + 1)..]; }
    }
}
