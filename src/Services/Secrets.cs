using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ObsaRex.Services;

/// <summary>Random generator + DPAPI-protected secret storage for local services.</summary>
public static class LocalSecret
{
    /// <summary>
    /// Omits look-alike characters (I, O, l, o, 0, 1), leaving 56 symbols, so the default 12
    /// characters give 56^12 combinations.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

    public static string Generate(int length = 12)
    {
        var sb = new StringBuilder(length);
        for (var i = 0; i < length; i++)
            sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return sb.ToString();
    }

    // In Service mode we are LocalSystem so writes must be readable from the
    // interactive UI (LocalMachine DPAPI); otherwise keep CurrentUser.
    private static DataProtectionScope Scope =>
        AppEnv.Mode == RunMode.Service ? DataProtectionScope.LocalMachine
                                       : DataProtectionScope.CurrentUser;

    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, Scope));

    public static string? Unprotect(string protectedB64)
    {
        // Null or empty input yields null rather than an exception.
        if (string.IsNullOrEmpty(protectedB64)) return null;
        try
        {
            var data = Convert.FromBase64String(protectedB64);
            // Tries the current scope first, then the other one, so a value written in the other
            // run mode can still be read; returns null if neither decrypts it or the text is not
            // Base64.
            foreach (var s in new[] { Scope, Scope == DataProtectionScope.LocalMachine ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine })
            {
                try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, s)); }
                catch { /* try next scope */ }
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Run time does not depend on where the two values differ.
    /// </summary>
    public static bool Equal(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}

/// <summary>Self-signed localhost certificate for the local TLS listeners.
/// Generated on first use and persisted.</summary>
public static class LocalTls
{
    private static X509Certificate2? _cert;
    private static readonly object Gate = new();
    private const string PfxPassword = "obsarex";
    private static string PfxPath => Path.Combine(ConfigStore.Dir, "local-tls.pfx");

    public static X509Certificate2 Certificate
    {
        get
        {
            // Serialises first use so concurrent callers share one certificate instead of each
            // creating and writing its own.
            lock (Gate)
            {
                // Keep existing cert while it has ≥30 days left; otherwise mint a new
                // one that is valid *now* (and back-dated a day to cover clock skew).
                if (_cert is not null) return _cert;
                _cert = Load() ?? Create();
                return _cert;
            }
        }
    }

    private static X509Certificate2? Load()
    {
        try
        {
            if (!File.Exists(PfxPath)) return null;
            // Service account is LocalSystem: private key must land in LocalMachine,
            // otherwise the service session cannot read it at all.
            var flags = X509KeyStorageFlags.Exportable;
            flags |= AppEnv.IsService ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet;
            var c = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(PfxPath), PfxPassword, flags);
            // A certificate with 30 days or less left counts as missing, so the caller creates a
            // replacement.
            return c.NotAfter > DateTime.Now.AddDays(30) ? c : null;
        }
        catch { return null; }
    }

    private static X509Certificate2 Create()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=ObsaRex Local", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // End-entity certificate, not a CA.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        // Server authentication only.
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        req.CertificateExtensions.Add(san.Build());
        var fresh = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
        try
        {
            Directory.CreateDirectory(ConfigStore.Dir);
            File.WriteAllBytes(PfxPath, fresh.Export(X509ContentType.Pfx, PfxPassword));
            AppLogger.Info("[TLS] Local self-signed certificate created.");
        }
        catch (Exception ex) { AppLogger.Warn("[TLS] cert save: " + ex.Message); }
        // Reloading applies the key storage flags chosen in Load; if saving or reloading failed,
        // the in-memory certificate is still returned.
        return Load() ?? fresh;
    }
}
