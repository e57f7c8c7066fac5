using System.Net;
using System.Net.Http;

namespace ObsaRex.Services;

/// <summary>
/// HttpClient for networks behind a corporate proxy and TLS inspection.
/// </summary>
public static class CorpTlsHttp
{
    /// <summary>
    /// Goes through the system proxy, answering its sign-in challenge with the Windows user's
    /// credentials. Certificates are validated as usual, against the OS trust store, so an
    /// inspection root the organisation installed on the machine is trusted and nothing else is.
    /// </summary>
    public static HttpClient Create(TimeSpan timeout) =>
        new(new SocketsHttpHandler { DefaultProxyCredentials = CredentialCache.DefaultCredentials }) { Timeout = timeout };
}
