using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Desktop;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Identity.Client.Extensions.Msal;
using ObsaRex.Models;
using Microsoft.Identity.Client.Broker;

namespace ObsaRex.Services;

/// Result of a <see cref="AuthService.SignInInteractiveAsync"/> attempt.
public enum SignInOutcome
{
    /// Signed in (or handed over to the service, which is now signed in).
    Success,
    /// The user closed the sign-in window.
    Cancelled,
    /// Azure refused until an administrator consents to the application.
    AdminConsentRequired,
    /// The account's tenant is not in the allowed-tenants policy.
    TenantBlocked,
    /// The client id is not a valid GUID.
    NotConfigured,
    /// Anything else — details in the log.
    Error
}

/// Microsoft 365 sign-in for ObsaRex.
///
/// • Delegated (user) permissions only — never app-only: mailbox access acts
///   as the signed-in user.
/// • Public client. Interactive sign-in runs in an embedded WebView2 window
///   (a device-code window when the WebView2 Runtime is missing); the
///   Windows account can also sign in silently through the broker.
/// • The MSAL cache lives in ConfigStore.Dir.
///
/// Two topologies: a standalone instance signs in itself; a control instance
/// hands each sign-in over to the service, which owns the cache, and then
/// reads <see cref="Profile"/> and gets access tokens through the service.
public sealed class AuthService
{
    // Allows pre-configuring the client id per deployment.
    public AuthService(AppConfig cfg) => _cfg = cfg;

    private readonly AppConfig _cfg;

    /// <summary>
    /// A blank configured id falls back to DefaultClientId. A set id is trimmed.
    /// </summary>
    public string ClientId => string.IsNullOrWhiteSpace(_cfg.ClientId) ? DefaultClientId : _cfg.ClientId.Trim();
    public bool IsConfigured => Guid.TryParse(ClientId, out _);

    private IPublicClientApplication? _app;
    private IPublicClientApplication? _brokerApp;
    private IAccount? _account;
    private static readonly string[] Scopes =
    [
        "https://graph.microsoft.com/Mail.ReadWrite",
        "https://graph.microsoft.com/Mail.ReadWrite.Shared",
        "https://graph.microsoft.com/Mail.Send",
        "https://graph.microsoft.com/Mail.Send.Shared"
    ];

    /// The signed-in user (null until signed in).
    public UserProfile? Profile { get; private set; }
    /// When the signed-in token expires — null while the account is unknown
    /// (not signed in, or a remote instance that never had a token). Drives
    /// the Person menu's token status.
    public DateTimeOffset? TokenExpiresOn { get; private set; }
    /// Silent re-auth just failed and interactive sign-in is needed — the
    /// badge flips to the attention state until the next success.
    public bool AuthLost { get; private set; }

    /// True when an account is on hand (MSAL cache). False until
    /// <see cref="SignInInteractiveAsync"/> succeeds — or, under MDM, until
    /// this instance is backed by the service, which owns the account.
    public bool IsSignedIn => Profile != null && !AuthLost;

    /// Fired when IsSignedIn / Profile changes (drives the menu + UI).
    public event Action? Changed;

    /// Hwnd of the parent window for the interactive window (set by App).
    public void SetParentWindow(Func<nint> hwnd) => _parentWindow = hwnd;
    /// <summary>
    /// Returns 0 (no parent window) until App sets it.
    /// </summary>
    private Func<nint> _parentWindow = () => 0;

    /// Why the last sign-in failed (shown by the menu).
    public string LastError { get; private set; } = "";

    // ── MSAL public client ──────────────────────────────────────────────────

    private const string Authority = "https://login.microsoftonline.com/organizations";
    private MsalCacheHelper? _cacheHelper;
    private byte[]? _handoverCache;
    /// <summary>
    /// If the variable is unset or empty, Microsoft Graph itself is used.
    /// </summary>
    public static string GraphBase => Environment.GetEnvironmentVariable("OBSAREX_GRAPH") is { Length: > 0 } g ? g : "https://graph.microsoft.com/v1.0";

    private async Task<IPublicClientApplication> AppAsync()
    {
        if (_app != null) return _app;

        var app = PublicClientApplicationBuilder
            .Create(ClientId)
            .WithAuthority(Authority, true)
            .WithRedirectUri("http://localhost")
            .WithParentActivityOrWindow(() => _parentWindow())
            // Interactive auth hosts Microsoft's login UI inside THIS process
            // via WebView2 (see SignInWebUi). The system-browser loopback
            // redirect is finicky, and "http://localhost" hands MSAL a URI
            // whose port it cannot open — so we take over the web UI instead
            // and never touch the loopback server.
            .WithWindowsEmbeddedBrowserSupport()
            .Build();

        if (AppEnv.IsControl)
        {
            // Remote instance: no cache here — a callback hands each brand-new
            // cache (sign-in, silent refresh) to the service (HandOverAsync).
            app.UserTokenCache.SetAfterAccess(args =>
            {
                // Only cache writes are captured, so a read-only access keeps the last snapshot.
                // The snapshot written by the interactive sign-in is what HandOverAsync sends.
                if (args.HasStateChanged)
                    _handoverCache = args.TokenCache.SerializeMsalV3();
            });
        }
        else
        {
            try
            {
                // If the cache cannot be created, _cacheHelper stays null. MSAL then holds tokens
                // in memory for this run, ImportSignInAsync throws and ExportCacheAsync returns
                // null.
                var props = new StorageCreationPropertiesBuilder("msal.cache", ConfigStore.Dir).Build();
                _cacheHelper = await MsalCacheHelper.CreateAsync(props);
                _cacheHelper.RegisterCache(app.UserTokenCache);
            }
            catch (Exception ex) { AppLogger.Warn("[AUTH] token cache unavailable: " + ex.Message); }
        }
        // Assigned only after the cache is wired, so the returned client already has its cache
        // callbacks.
        return _app = app;
    }

    /// The WAM/Broker-enabled client (OS account integration).
    private IPublicClientApplication BrokerApp() => _brokerApp ??=
        PublicClientApplicationBuilder.Create(ClientId)
            .WithAuthority(Authority, true)
            .WithParentActivityOrWindow(() => _parentWindow())
            .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows) { Title = "ObsaRex" })
            .Build();

    /// <summary>
    /// Every call after sign-in must go through the client that holds the account.
    /// </summary>
    private async Task<IPublicClientApplication> ActiveAppAsync() =>
        _cfg.AuthBroker ? BrokerApp() : await AppAsync();

    // ── Windows account single sign-on ──────────────────────────────────────
    //
    // ObsaRex reuses the credentials Windows already uses for every other
    // Microsoft account: the broker signs in as the device's account
    // silently — no window, no prompt — whenever that identity can already
    // get Graph mail tokens. Otherwise it fails silently and ObsaRex falls
    // back to the normal window sign-in.

    private bool _ssoSuppressed; // one SSO prompt per run is plenty

    /// Try to sign in with the Windows account, with no user interaction.
    /// True when this process holds a session.
    public async Task<bool> TryWindowsSsoAsync()
    {
        // Suppression after a sign-out lasts for the rest of this run only.
        if (!IsConfigured || !_cfg.AutoSignIn || _ssoSuppressed) return false;
        if (AppEnv.IsService || AppEnv.IsControl) return false; // the user's session isn't here

        try
        {
            var app = BrokerApp();
            // WAM reports the signed-in Windows user without prompting; the
            // token request returns silently — or throws MsalUiRequiredException.
            var r = await app.AcquireTokenSilent(Scopes, PublicClientApplication.OperatingSystemAccount)
                             .ExecuteAsync();
            // Enforce the allowed-tenants policy here too: a personal Microsoft
            // account behind Windows, or another work account, would otherwise
            // become the active identity without ever reaching the interactive
            // path's policy check.
            if (!PolicyStore.TenantAllowed(r.TenantId, r.Account.Username))
            {
                // Best effort: if removal fails, the policy result still stands and false is
                // returned.
                try { await app.RemoveAsync(r.Account); } catch { }
                AppLogger.Warn("[SIGNIN] Windows account " + r.Account.Username +
                               " is not allowed by policy (AllowedTenants) — waiting for manual sign-in.");
                return false;
            }
            // Saved before Apply so ActiveAppAsync picks the broker client for later silent and
            // token calls.
            _cfg.AuthBroker = true;
            ConfigStore.Save(_cfg);
            Apply(r);
            AppLogger.Ok($"[SIGNIN] Signed in with the Windows account (SSO) as {Profile!.Email} (tenant {Profile.TenantId}).");
            return true;
        }
        catch (MsalUiRequiredException ex)
        {
            AppLogger.Info("[SIGNIN] Windows account sign-in not available silently (" +
                           ex.ErrorCode + ") — waiting for manual sign-in.");
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[SIGNIN] Windows account sign-in failed: " + FirstLine(ex.Message));
            return false;
        }
    }

    /// Silent sign-in using the account already in this instance's MSAL cache.
    /// Returns false when Microsoft 365 sign-in is needed.
    public async Task<bool> TrySilentSignInAsync()
    {
        if (!IsConfigured || string.IsNullOrEmpty(_cfg.AccountId)) return false;
        if (AppEnv.IsControl) return false; // only the service can (and does) sign in silently
        try
        {
            // The account must be looked up in the client that cached it, broker or
            // embedded-browser, chosen by AuthBroker.
            var app = await ActiveAppAsync();
            var accounts = await app.GetAccountsAsync();
            // Matched on HomeAccountId.Identifier; with no match _account is null.
            _account = accounts.FirstOrDefault(a => a.HomeAccountId?.Identifier == _cfg.AccountId);
            if (_account == null)
                return _cfg.AuthBroker && await TryWindowsSsoAsync(); // WAM account can vanish — the OS identity may still sign in silently
            var r = await app.AcquireTokenSilent(Scopes, _account).ExecuteAsync();
            Apply(r);
            AppLogger.Ok($"[SIGNIN] Signed in silently as {Profile!.Email}.");
            return true;
        }
        catch (MsalUiRequiredException)
        {
            AuthLost = true;               // cached identity is stale → "needs attention"
            // Keeps a placeholder profile from the cached username so the menu can show who must
            // sign in again. IsSignedIn stays false because AuthLost is set.
            if (Profile == null && _account != null)
                Profile = new UserProfile(_account.Username, _account.Username, _account.HomeAccountId?.TenantId ?? "");
            AppLogger.Warn("[SIGNIN] Silent sign-in needs user interaction.");
            Changed?.Invoke();
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[SIGNIN] Silent sign-in failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Interactive sign-in: the embedded browser (WebView2; no system browser,
    /// no loopback port), or the device-code sign-in window when the WebView2
    /// Runtime is not available. Returns what the attempt achieved.
    /// </summary>
    public async Task<SignInOutcome> SignInInteractiveAsync()
    {
        LastError = "";
        // NotConfigured puts the marker "ClientId" in LastError instead of an exception message.
        if (!IsConfigured) { LastError = "ClientId"; return SignInOutcome.NotConfigured; }
        try
        {
            var app = await AppAsync();
            AuthenticationResult r;
            if (!SignInWebUi.IsAvailable())
            {
                AppLogger.Info("[SIGNIN] WebView2 Runtime is not available — signing in with a device code.");
                r = await DeviceCodeWindow.RunAsync(app, Scopes, () => _parentWindow());
            }
            else
            {
                r = await WebViewSignInAsync(app);
            }
            // Guard rail: enforce the allowed-tenants policy regardless of what
            // tenant a user typed or whose account they signed in with. Keyed on
            // the SIGNED-IN account (not merely the requested tenant).
            if (!PolicyStore.TenantAllowed(r.TenantId, r.Account.Username))
            {
                // Runs before any account swap or hand-over, so the blocked account leaves no
                // cache entry behind.
                try { await app.RemoveAsync(r.Account); } catch { } // drop the just-cached disallowed account
                LastError = r.Account.Username;
                AppLogger.Warn($"[SIGNIN] {r.Account.Username} (tenant {r.TenantId}) is not allowed by policy (AllowedTenants).");
                return SignInOutcome.TenantBlocked;
            }
            // A different account than the one in use: the previous account's
            // cache entry would otherwise linger. ObsaRex has one account:
            // remove the old one first.
            if (_account != null && !_cfg.AuthBroker && _account.HomeAccountId.Identifier != r.Account.HomeAccountId.Identifier)
            {
                try { await app.RemoveAsync(_account); } catch { }
            }
            // A broker account lives in the broker client's cache, so it is removed through
            // BrokerApp. That is also why the removal above skips the AuthBroker case.
            if (_cfg.AuthBroker)
            {
                // SSO identity gave up: sign out of it like any other OS account
                // (ObsaRex's policy) and sign in for real.
                if (_account != null)
                    try { await BrokerApp().RemoveAsync(_account); } catch { }
                _cfg.AuthBroker = false;
                ConfigStore.Save(_cfg);
            }
            // The policy check and account cleanup run before hand-over, so a blocked account is
            // never sent to the service.
            if (AppEnv.IsControl)
                return await HandOverAsync(app, r);
            Apply(r);
            AppLogger.Ok($"[SIGNIN] Signed in as {Profile!.Email} (tenant {Profile.TenantId}).");
            return SignInOutcome.Success;
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            AppLogger.Info("[SIGNIN] Sign-in cancelled by user.");
            return SignInOutcome.Cancelled;
        }
        catch (MsalException ex) when (IsConsentError(ex.Message))
        {
            LastError = ex.Message;
            AppLogger.Warn("[SIGNIN] Admin consent required: " + FirstLine(ex.Message));
            return SignInOutcome.AdminConsentRequired;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            AppLogger.Warn("[SIGNIN] Sign-in failed: " + FirstLine(ex.Message));
            return SignInOutcome.Error;
        }
    }

    /// <summary>
    /// The embedded (WebView2) browser with a same-account guard rail.
    ///
    /// The first attempt shows the account chooser. If the web UI saw the
    /// sign-in start as one account but it finished as someone else, that
    /// account is removed and one retry follows, pinned to the account the
    /// user started with.
    /// </summary>
    private async Task<AuthenticationResult> WebViewSignInAsync(IPublicClientApplication app)
    {
        var ui = new SignInWebUi(() => _parentWindow());
        var r = await Interactive(app, ui, Prompt.SelectAccount);
        // An empty FirstUser means the web UI saw no starting account, and the check is skipped.
        // The retry happens at most once, and its result is returned without a second comparison.
        if (ui.FirstUser.Length > 0 && !IsSameAccount(r, ui.FirstUser))
        {
            var wrong = r.Account.Username;
            try { await app.RemoveAsync(r.Account); } catch { }
            AppLogger.Warn($"[SIGNIN] Sign-in started as {ui.FirstUser} but finished as {wrong}" +
                           (ui.ConsentSeen ? " after granting consent" : "") +
                           $" — signing in again as {ui.FirstUser}.");
            // A new SignInWebUi for the retry. The hint takes priority over _account in Build.
            r = await Interactive(app, new SignInWebUi(() => _parentWindow()), Prompt.NoPrompt, hint: ui.FirstUser);
        }
        return r;
    }

    /// Acquire a token with the first attempt driven by the given web UI, or
    /// (WebView2 unavailable) by the system browser.
    private async Task<AuthenticationResult> Interactive(IPublicClientApplication app,
        SignInWebUi ui, Prompt prompt,
        string? hint = null)
    {
        AcquireTokenInteractiveParameterBuilder Build(bool custom)
        {
            var b = app.AcquireTokenInteractive(Scopes).WithPrompt(prompt);
            // custom=false with WithUseEmbeddedWebView(false) means the system browser.
            b = custom ? b.WithCustomWebUi(ui) : b.WithUseEmbeddedWebView(false);
            // Only one of login hint and account is passed, and the hint wins.
            if (!string.IsNullOrEmpty(hint)) b = b.WithLoginHint(hint);
            else if (_account != null) b = b.WithAccount(_account);
            return b;
        }
        try
        {
            return await Build(custom: true).ExecuteAsync();
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "webview2_unavailable")
        {
            // The runtime disappeared: this sign-in degrades to the system
            // browser and its port-80 loopback restriction.
            AppLogger.Warn("[SIGNIN] WebView2 unavailable — using the system browser.");
            return await Build(custom: false).ExecuteAsync();
        }
    }

    /// True when a signed-in identity is the account the user asked for:
    /// matched against the signed-in username and every identity the account
    /// token claim lists (email/upn).
    private static bool IsSameAccount(AuthenticationResult r, string hint)
    {
        // Only the hint is trimmed. Comparisons ignore case, and with no ClaimsPrincipal only the
        // username is checked.
        hint = hint.Trim();
        if (string.Equals(r.Account.Username, hint, StringComparison.OrdinalIgnoreCase))
            return true;
        foreach (var claim in new[] { "preferred_username", "email", "upn", "unique_name" })
        {
            if (string.Equals(r.ClaimsPrincipal?.FindFirst(claim)?.Value, hint, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// AADSTS codes that mean "an administrator must consent".
    private static bool IsConsentError(string m) =>
        m.Contains("AADSTS65001") || m.Contains("AADSTS90094") || m.Contains("AADSTS90095") ||
        m.Contains("admin approval", StringComparison.OrdinalIgnoreCase) ||
        m.Contains("consent_required", StringComparison.OrdinalIgnoreCase);

    /// The admin-consent address where an administrator grants tenant-wide
    /// consent to the application.
    public string AdminConsentUrl =>
        "https://login.microsoftonline.com/" +
        (string.IsNullOrEmpty(Profile?.TenantId) ? "organizations" : Profile!.TenantId) +
        "/adminconsent?client_id=" + ClientId;

    /// <summary>
    /// Keeps log lines to the first line of multi-line MSAL messages. An empty message gives "".
    /// </summary>
    private static string FirstLine(string m) => m.Split('\n')[0].Trim();

    /// Current access token for Graph, refreshed silently when needed.
    /// A dead refresh token here NEVER opens a UI — under Entra SSO that would
    /// silently replace the signed-in account with whatever the Windows
    /// identity resolves to. The lost state is raised instead
    /// ("needs attention", reason in the log) and an interactive sign-in is
    /// the user's deliberate next step.
    public async Task<string> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // A control instance never touches its local MSAL client for tokens.
        if (AppEnv.IsControl)
            return await RemoteTokenAsync(ct);
        if (_account == null)
            throw new InvalidOperationException("Not signed in to Microsoft 365.");
        try
        {
            var r = await (await ActiveAppAsync()).AcquireTokenSilent(Scopes, _account).ExecuteAsync(ct);
            // Changed fires only on the lost-to-recovered transition, not on every refresh.
            if (AuthLost) { AuthLost = false; Changed?.Invoke(); }
            TokenExpiresOn = r.ExpiresOn;
            return r.AccessToken;
        }
        catch (MsalUiRequiredException ex)
        {
            // The warning and Changed happen once per loss, but every call still throws.
            if (!AuthLost)
            {
                AuthLost = true;
                AppLogger.Warn("[AUTH] Token refresh needs sign-in: " + FirstLine(ex.Message));
                Changed?.Invoke();
            }
            // Same exception type as "not signed in", so callers handle one type.
            throw new InvalidOperationException("Microsoft 365 sign-in required.", ex);
        }
    }

    /// Sign out: clear the cache and the cached account.
    public async Task SignOutAsync()
    {
        if (AppEnv.IsControl)
        {
            // The service releases its cache and clears the account.
            try { await ServiceClient.CallAsync("sign-out"); }
            catch (Exception ex) { AppLogger.Warn("[SIGNIN] Sign-out (service): " + ex.Message); }
            // Local state is cleared even when the service call fails.
            _remoteToken = null;
            Profile = null;
            TokenExpiresOn = null;
            AuthLost = false;
            Changed?.Invoke();
            return;
        }
        try
        {
            var app = await ActiveAppAsync();
            // A failed removal is logged, and local sign-out still proceeds.
            if (_account != null) await app.RemoveAsync(_account);
        }
        catch (Exception ex) { AppLogger.Warn("[SIGNIN] Sign-out: " + ex.Message); }
        // Stop single sign-on RIGHT NOW: the broker session is device-wide and
        // would otherwise hand the account straight back, so signing out would
        // do nothing.
        _ssoSuppressed = true;
        _cfg.AuthBroker = false; // the next session starts with the loopback flow
        _cfg.AccountId = "";     // the deliberate sign-out sticks across restarts (no silent restore)
        ConfigStore.Save(_cfg);
        _account = null;
        Profile = null;
        TokenExpiresOn = null;
        AuthLost = false;
        AppLogger.Info("[SIGNIN] Signed out.");
        Changed?.Invoke();
    }

    /// Control process: hand the fresh sign-in over to the service.
    private async Task<SignInOutcome> HandOverAsync(IPublicClientApplication app, AuthenticationResult r)
    {
        // Read before the try, and the finally clears the field whatever happens, so a later
        // sign-in never sends this attempt's cache.
        var bytes = _handoverCache;
        try
        {
            if (bytes == null) throw new InvalidOperationException("empty token cache");
            var res = await ServiceClient.CallAsync<SvcSignIn>("import-signin", new SvcSignIn
            {
                Cache = Convert.ToBase64String(bytes),
                AccountId = r.Account.HomeAccountId.Identifier
            }, 60000);
            // A reply without Email counts as failure, using the service's error text when it
            // sends one.
            if (res?.Email == null) throw new InvalidOperationException(res?.Error ?? "the service could not sign in");
            Profile = new UserProfile(res.Email, res.DisplayName ?? res.Email, res.TenantId ?? "");
            AuthLost = false;
            AppLogger.Ok($"[SIGNIN] Signed in as {res.Email} — sign-in handed over to the ObsaRex service.");
            Changed?.Invoke();
            return SignInOutcome.Success;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            AppLogger.Warn("[SIGNIN] Could not hand the sign-in over to the service: " + FirstLine(ex.Message));
            return SignInOutcome.Error;
        }
        finally
        {
            _handoverCache = null;
            // ObsaRex has ONE account — the one the service now owns. Remove
            // this disposable client's account.
            try { await app.RemoveAsync(r.Account); } catch { }
        }
    }

    /// Service process: adopt a cache a control process handed over.
    public async Task<bool> ImportSignInAsync(byte[] msalCache, string accountId)
    {
        // AppAsync creates _cacheHelper outside a control process. Inside one it stays null and
        // this throws.
        await AppAsync();
        if (_cacheHelper == null) throw new InvalidOperationException("token cache unavailable");
        // AccountId is saved before TrySilentSignInAsync, which filters the reloaded accounts on
        // it. Clearing _account stops the old account from being reused.
        _cacheHelper.SaveUnencryptedTokenCache(msalCache);
        _cfg.AuthBroker = false; // hand-over signs in on the loopback client
        _account = null; // reload from the new cache
        AuthLost = false;
        _cfg.AccountId = accountId;
        ConfigStore.Save(_cfg);
        return await TrySilentSignInAsync();
    }

    /// Service process: the MSAL cache, for handing over to a control process.
    public async Task<byte[]?> ExportCacheAsync()
    {
        await AppAsync();
        return _cacheHelper?.LoadUnencryptedTokenCache();
    }

    /// Control process: adopt the service's sign-in state (Profile == null
    /// when the service has no account).
    public void ApplyRemote(SvcStatus s)
    {
        // A null or empty email means the service has no account.
        var p = s.Email is { Length: > 0 } e
            ? new UserProfile(e, s.DisplayName ?? e, s.TenantId ?? "")
            : null;
        bool changed = p != Profile || s.AuthLost != AuthLost ||
                       s.TokenExpiresOn != TokenExpiresOn;
        Profile = p;
        AuthLost = s.AuthLost;
        TokenExpiresOn = s.TokenExpiresOn;
        // With no account or a lost sign-in, the cached token is dropped so RemoteTokenAsync asks
        // the service again.
        if (p == null || AuthLost) _remoteToken = null;
        if (changed) Changed?.Invoke();
    }

    private (string Token, DateTimeOffset ExpiresOn)? _remoteToken;

    private async Task<string> RemoteTokenAsync(CancellationToken ct)
    {
        // Cached here until close to expiry.
        if (_remoteToken is { ExpiresOn: var exp } rt && exp > DateTimeOffset.UtcNow.AddMinutes(5))
            return rt.Token;
        try
        {
            var r = await ServiceClient.CallAsync<SvcToken>("token", null, 30000, ct);
            if (r?.Token is not { Length: > 0 } t)
                throw new InvalidOperationException("Microsoft 365 sign-in required.");
            _remoteToken = (t, r.ExpiresOn);
            return t;
        }
        catch (ServiceCommandException ex) when (ex.Message == "signin-required")
        {
            throw new InvalidOperationException("Microsoft 365 sign-in required.", ex);
        }
        catch (ServiceUnavailableException ex)
        {
            throw new InvalidOperationException("The ObsaRex service is not available: " + ex.Message, ex);
        }
    }

    private void Apply(AuthenticationResult r)
    {
        _account = r.Account;
        // The display name falls back to the username when the token has no "name" claim.
        var name = r.ClaimsPrincipal?.FindFirst("name")?.Value ?? r.Account.Username;
        Profile = new UserProfile(r.Account.Username, name, r.TenantId ?? "");
        TokenExpiresOn = r.ExpiresOn;
        AuthLost = false;
        // Config is written only when the account changes, not on every silent sign-in.
        if (_cfg.AccountId != r.Account.HomeAccountId.Identifier)
        {
            _cfg.AccountId = r.Account.HomeAccountId.Identifier;
            ConfigStore.Save(_cfg);
        }
        Changed?.Invoke();
    }

    public const string DefaultClientId = "00000000-0000-0000-0000-000000000000";
}
