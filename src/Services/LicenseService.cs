/*
 * Keeps this machine's license state by checking a server-signed ECDSA P-256 token locally and
 * renewing it from a licensing server on a timer. The constructor restores state from the
 * persisted config (token, revoked or limit flags, device counts, organization). Start then
 * schedules TickAsync, which posts the device identity to activate or refresh, checks the returned
 * token through ApplyToken and saves it; a 409 reply switches to the limit plan and a 403 reply to
 * the revoked plan. IsOperative, InGrace and Block are computed from Plan, LicExp, TokenExp, Grace
 * and the offline flag. In control mode the network work is handed to a service through
 * ServiceClient, and Snapshot and ApplyRemote carry the state between the two sides.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Threading;

using Microsoft.Win32;

namespace ObsaRex.Services;

/// <summary>
/// Лицензия: подписанный сервером токен (ECDSA P-256). В клиенте зашит только
/// публичный ключ, подписать токен можно лишь на сервере. Свой токен
/// проверяется локально оффлайн, сервер опрашивается по мере приближения exp.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Values returned by Block; None means the license is operative, and the others name why it is
    /// not.
    /// </summary>
    public enum LicBlock { None, Revoked, Limit, Foreign, Expired, Offline }

    /// <summary>
    /// Base address for the activate, refresh, release and org/join calls; every path is appended
    /// with a leading slash.
    /// </summary>
    private const string ApiBase = "https://licensing.example/api/v1";
    /// <summary>Публичная ссылка на личный кабинет.</summary>
    public const string BuyUrl = "https://licensing.example/account/";

    /// <summary>Зашит намертво; PEM SubjectPublicKeyInfo.</summary>
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAvSVusarBdySoMNirWpRV+ObRem+\nY8VDFhjeglZbqghbxKUg1YYHzbU9qxjYKP3zBaa1xiOycm71OE3b7XCwqw==\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Shared config object: every state change below that must survive a restart is written into
    /// it and saved through ConfigStore.Save.
    /// </summary>
    private readonly AppConfig _cfg;
    /// <summary>
    /// Holds only the public key imported in the constructor; ApplyToken uses it to check token
    /// signatures.
    /// </summary>
    private readonly ECDsa _pub;
    private DispatcherTimer? _timer;
    /// <summary>
    /// _busy stops TickAsync calls from overlapping; _again records a forced request that arrived
    /// during a running tick, and the finally block replays it.
    /// </summary>
    private bool _busy, _again;
    /// <summary>
    /// Used only to randomize the first timer interval.
    /// </summary>
    private readonly Random _rnd = new();

    /// <summary>«GUID машины»: BIOS UUID (Win32_ComputerSystemProduct.UUID),
    /// пустые/нулевые болванки → MachineGuid. Кешируется на жизнь процесса.</summary>
    private string? _hwUuid;
    /// <summary>
    /// Reads only the first WMI row. An empty, short or placeholder UUID falls back to MachineGuid
    /// with an "MG-" prefix: for example, a value made only of 'F', '0' and '-' characters. If
    /// MachineGuid is also empty, the result is an empty string.
    /// </summary>
    private string HwUuid()
    {
        if (_hwUuid != null)
        {
            return _hwUuid;
        }
        string u = "";
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (System.Management.ManagementBaseObject row in s.Get())
            {
                // A missing UUID becomes an empty string, and upper-casing lets the placeholder
                // check below compare against 'F' only.
                u = ((row["UUID"] as string) ?? "").Trim().ToUpperInvariant();
                break;
            }
        }
        catch
        {
            // WMI недоступен — упадём в фоллбек ниже.
        }
        // Заводские болванки не уникальны — фоллбек на MachineGuid.
        if (u.Length < 8 || u.All(ch => ch is '-' or '0' or 'F'))
        {
            string mg = MachineGuid();
            u = mg.Length > 0 ? "MG-" + mg.ToUpperInvariant() : "";
        }
        // The result is cached even when it is empty, so after the first call this method never
        // queries WMI or the registry again for this instance.
        return _hwUuid = u;
    }
    // ---- состояние, выведенное из токена ----
    public int? LimitNet { get; private set; }
    public int? LimitGateway { get; private set; }
    public bool WasTrial { get; private set; }
    /// <summary>Trial машины (trial_machine в токене).</summary>
    public bool MachineTrial { get; private set; }
    /// <summary>
    /// End of paid or trial access, from the token's lic_exp claim; for the revoked plan it is also
    /// where BadSince starts.
    /// </summary>
    public DateTimeOffset LicExp { get; private set; }      // окончание доступа
    /// <summary>
    /// Expiry of the token itself (the exp claim); it drives when TickAsync renews, and it is where
    /// BadSince starts for ordinary plans.
    /// </summary>
    public DateTimeOffset TokenExp { get; private set; }    // окончание токена
    public int DevUsed { get; private set; }
    public int DevTotal { get; private set; }
    /// <summary>Когда последний раз взяли живой токен с сервера; null до
    /// успешного чека в этом сеансе.</summary>
    public DateTimeOffset? LastOk { get; private set; }

    // ---- визуал ----
    public string Plan { get; private set; } = "";          // "" — нет; trial|pro|expired|revoked|limit
    public string Tier { get; private set; } = "";          // basic|standard|pro|trial (legacy: пусто)
    /// <summary>
    /// Any tier outside the three named ones, including an empty one, is shown with the trial
    /// title.
    /// </summary>
    public string TierTitle => Tier switch {
        "basic" => Loc.T("L_Lic_TierBasic"),
        "standard" => Loc.T("L_Lic_TierStandard"),
        "pro" => Loc.T("L_Lic_TierPro"),
        _ => Loc.T("L_Lic_TierTrial") };
    /// <summary>
    /// Stays true unless the token carries lim_subnet with the literal JSON value false.
    /// </summary>
    public bool AllowSubnets { get; private set; } = true;
    public string Email { get; private set; } = "";         // лицензия на какую почту
    public string LimitHolder { get; private set; } = "";   // кто занял место, когда упёрся в лимит

    /// <summary>Имя организации, иначе пусто.</summary>
    public string OrgName { get; private set; } = "";
    public string OrgRole { get; private set; } = "";       // owner|admin|member; пусто без организации

    public bool IsTrial => Plan == "trial";
    public bool IsRevoked => Plan == "revoked";
    public bool IsLimited => Plan == "limit";
    /// <summary>
    /// Токен выпущен для другого устройства (поле dev не совпадает с ключом
    /// этого устройства).
    /// </summary>
    public bool IsForeign => _tokenForeign;
    /// <summary>
    /// Set only by ApplyToken, ApplyRemote and ReleaseAsync; a set value forces TickAsync to
    /// activate again.
    /// </summary>
    private bool _tokenForeign;
    /// <summary>Жёсткие блоки, которые грейс не отменяет.</summary>
    public bool IsHardBlocked => IsRevoked || IsLimited || IsForeign;
    /// <summary>
    /// Rounds up, so 1.2 days left shows as 2; a past LicExp gives 0 instead of a negative number.
    /// </summary>
    public int DaysLeft =>
        Math.Max(0, (int)Math.Ceiling((LicExp - DateTimeOffset.UtcNow).TotalDays));

    /// <summary>Грейс после выбытия лицензии; по умолчанию 7 дней, сервер
    /// может задать grace_days в токене.</summary>
    private TimeSpan Grace = TimeSpan.FromDays(7);

    /// <summary>
    /// С какого момента лицензия считается выбывшей: expired/revoked — с LicExp,
    /// прочие планы — с TokenExp, если он уже прошёл; "" — не выбывала.
    /// </summary>
    private DateTimeOffset? BadSince => Plan switch
    {
        "" => null,
        "expired" or "revoked" => LicExp,
        _ => DateTimeOffset.UtcNow > TokenExp ? TokenExp : null
    };
    /// <summary>
    /// True only while the license has lapsed but the grace window is still open. For example, a
    /// pro token that expired 3 days ago with the default 7-day grace stays in grace for 4 more
    /// days. A license that never lapsed is not "in grace".
    /// </summary>
    public bool InGrace => !IsHardBlocked && BadSince is { } b && DateTimeOffset.UtcNow < b + Grace;
    /// <summary>
    /// Null while BadSince is null, meaning there is no plan or the token is still valid.
    /// </summary>
    public DateTimeOffset? GraceEnd => BadSince is { } b ? b + Grace : null;
    /// <summary>
    /// Unlike InGrace, this is also true when nothing has lapsed. With an empty plan it stays true
    /// until two ticks in a row fail, which sets _serverDownUnknown.
    /// </summary>
    public bool IsOperative =>
        !IsHardBlocked && !_serverDownUnknown &&
        (BadSince is not { } b || DateTimeOffset.UtcNow < b + Grace);
    /// <summary>
    /// Inverse of IsOperative, kept for callers that test for the blocked case.
    /// </summary>
    public bool IsBlocked => !IsOperative;
    /// <summary>Причина блока; приоритет Revoked→Limit→Foreign.</summary>
    public LicBlock Block => IsRevoked ? LicBlock.Revoked
        : IsLimited ? LicBlock.Limit
        : IsForeign ? LicBlock.Foreign
        : IsOperative ? LicBlock.None
        : Plan == "expired" ? LicBlock.Expired
        : LicBlock.Offline;
    /// <summary>
    /// Без плана и после двух подряд неудачных обращений к серверу работа
    /// блокируется как Offline.
    /// </summary>
    private bool _serverDownUnknown;
    /// <summary>
    /// Counts consecutive failed ticks while the plan is empty. Any HTTP response resets it, and so
    /// does ReleaseAsync.
    /// </summary>
    private int _unknownFailures;

    // ================================================================
    // LIFECYCLE
    // ================================================================
    public LicenseService(AppConfig cfg)
    {
        _cfg = cfg;
        _pub = ECDsa.Create();
        // The public key is parsed once, here; a malformed PEM would make the constructor throw.
        _pub.ImportFromPem(PublicKeyPem);

        // Device counts and organization come from the config, so the panel can show them before
        // the first server reply.
        DevUsed = cfg.LicenseDevUsed;
        DevTotal = cfg.LicenseDevTotal;
        OrgName = cfg.LicenseOrgName;
        OrgRole = cfg.LicenseOrgRole;
        if (!string.IsNullOrEmpty(_cfg.LicenseToken))
        {
            // The token is applied before the flags below, so a saved revoked or limit flag
            // overrides whatever plan the token carries.
            ApplyToken(_cfg.LicenseToken);
        }
        // The revoked flag wins over the limit flag. Setting both expiry times to now makes the
        // state count as lapsed from startup.
        if (_cfg.LicenseRevoked)
        {
            Plan = "revoked";
            LicExp = TokenExp = DateTimeOffset.UtcNow;
        }
        else if (_cfg.LicenseLimited)
        {
            Plan = "limit";
            LicExp = TokenExp = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Периодический опрос: первый через 5–20 с, далее по состоянию плана.</summary>
    public void Start()
    {
        // In control mode the service process does the polling, so no timer is created here.
        if (AppEnv.IsControl)
        {
            return;
        }
        // The first tick fires after a random 5 to 20 seconds.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5 + _rnd.NextDouble() * 15) };
        _timer.Tick += async (_, _) =>
        {
            await TickAsync();
            // After each tick the interval changes: 60 seconds while there is no plan, 2 minutes
            // while in the limit plan, and 30 minutes otherwise. Whether a server call actually
            // happens is still decided inside TickAsync.
            _timer!.Interval = Plan == "" ? TimeSpan.FromSeconds(60)
                : Plan == "limit" ? TimeSpan.FromMinutes(2)
                : TimeSpan.FromMinutes(30);
        };
        _timer.Start();
    }

    /// <summary>
    /// Провайдер актуальной почты, которую показывает окно.
    /// </summary>
    public Func<string>? ActiveEmailProvider { get; set; }

    /// <summary>Опросили свежее — перечерти панель.</summary>
    public event Action? Changed;

    /// <summary>
    /// Опрос лицензии на сервере. Сбой канала не режет работу, пока план известен.
    /// </summary>
    public async Task TickAsync(bool force = false)
    {
        // Control mode asks the service to run its own check; failures are only logged, and no
        // local state or Changed event is touched.
        if (AppEnv.IsControl)
        {
            try
            {
                await ServiceClient.CallAsync("license-check", null);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[LIC] service: " + ex.Message);
            }
            return;
        }
        // While a tick is running, a forced call is remembered for replay and a normal call is
        // dropped.
        if (_busy) { _again |= force; return; }
        _busy = true;
        try
        {
            // The email is trimmed and lower-cased before both the change check and the request
            // body.
            string email = (ActiveEmailProvider?.Invoke() ?? "").Trim().ToLowerInvariant();
            if (email.Length == 0)
            {
                return; // нет почты — нечего спрашивать
            }
            // A change is detected only when an email was already known, so the first activation
            // does not count as a change.
            bool changed = Email.Length > 0
                && !string.Equals(Email, email, StringComparison.OrdinalIgnoreCase);
            // Example: a pro token that expires in 30 days is not due for the next 19 days. A
            // trial token is due only in its last 12 hours. With no plan, every tick is due.
            bool due = force || changed || _tokenForeign || Plan switch
            {
                "" => true,
                "pro" => DateTimeOffset.UtcNow > TokenExp - TimeSpan.FromDays(11),
                _ => DateTimeOffset.UtcNow > TokenExp - TimeSpan.FromHours(12)
            };
            if (!due)
            {
                return;
            }
            string orgKey = OrgKey();
            var body = new
            {
                email,
                domain = Tenant(email),
                device = new { machineGuid = DeviceKey(), machineName = Environment.MachineName,
                    os = OsText(), hwUuid = HwUuid() },
                appVersion = App.Version,
                orgKey = orgKey.Length > 0 ? orgKey : null
            };
            // activate — при любом состоянии, refresh — только для действующего токена.
            bool replaceStream = changed || _tokenForeign
                || Plan is "" or "revoked" or "limit";
            // Expired and trial plans go through refresh; a changed email, a foreign token, no
            // plan, or the revoked or limit plan go through activate.
            HttpResponseMessage resp = await Http.PostAsJsonAsync(
                ApiBase + "/" + (replaceStream ? "activate" : "refresh"), body);
            // 404 — сервер не знает /refresh: повтор через /activate.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // The 404 response is disposed before the retry, because only the final response
                // is disposed by the using below.
                resp.Dispose();
                resp = await Http.PostAsJsonAsync(ApiBase + "/activate", body);
            }
            using HttpResponseMessage result = resp;
            // Any HTTP reply, even an error status, shows the server is reachable, so the offline
            // counter and flag are cleared here.
            _unknownFailures = 0;
            _serverDownUnknown = false;
            if (result.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // Место занято другим компьютером.
                Plan = "limit";
                Email = email;
                TokenExp = LicExp = DateTimeOffset.UtcNow;
                try
                {
                    // Parse errors in the conflict body are swallowed, and DevUsed and DevTotal
                    // keep their previous values.
                    JsonElement cr = await result.Content.ReadFromJsonAsync<JsonElement>();
                    if (cr.TryGetProperty("devices", out JsonElement d)
                        && d.ValueKind == JsonValueKind.Array)
                    {
                        // The used count is the array length, and the holder shown to the user is
                        // the name of the first entry, if there is one.
                        DevUsed = d.GetArrayLength();
                        LimitHolder = d.GetArrayLength() > 0
                            && d[0].TryGetProperty("name", out JsonElement hn)
                            ? hn.GetString() ?? "" : "";
                    }
                    if (cr.TryGetProperty("total", out JsonElement tot)
                        && tot.ValueKind == JsonValueKind.Number)
                    {
                        DevTotal = tot.GetInt32();
                    }
                }
                catch
                {
                }
                // Keeps the total at 1 or more after a conflict when neither the reply nor earlier
                // state gave a total.
                if (DevTotal == 0)
                {
                    DevTotal = 1;
                }

                // The token is dropped and the limit flag saved, so a restart restores the limit
                // plan through the constructor.
                _cfg.LicenseToken = "";
                _cfg.LicenseLimited = true;
                _cfg.LicenseRevoked = false;
                _cfg.LicenseDevUsed = DevUsed;
                _cfg.LicenseDevTotal = DevTotal;
                OrgName = "";
                OrgRole = "";
                _cfg.LicenseOrgName = "";
                _cfg.LicenseOrgRole = "";
                ConfigStore.Save(_cfg);
                AppLogger.Warn("[LIC] Not activated: the license of " + email +
                    " is in use on another computer — free it in the account.");
                return;
            }
            // A 403 reply marks this machine as revoked and saves that. Device counts are left as
            // they were.
            if (result.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                Plan = "revoked";
                Email = email;
                TokenExp = LicExp = DateTimeOffset.UtcNow;
                _cfg.LicenseToken = "";
                _cfg.LicenseRevoked = true;
                _cfg.LicenseLimited = false;
                OrgName = "";
                OrgRole = "";
                _cfg.LicenseOrgName = "";
                _cfg.LicenseOrgRole = "";
                ConfigStore.Save(_cfg);
                AppLogger.Warn("[LIC] This computer was released in the account — mail servers are off.");
                return;
            }
            // Other error statuses change nothing, so the current token keeps working until it
            // lapses and its grace ends.
            if (!result.IsSuccessStatusCode)
            {
                AppLogger.Warn($"[LIC] Server responded {(int)result.StatusCode} — working with the existing token.");
                return;
            }

            // A success reply must carry a token that passes ApplyToken. Otherwise the method
            // returns before anything is saved, and LastOk is not set.
            JsonElement root = await result.Content.ReadFromJsonAsync<JsonElement>();
            string? tok = root.TryGetProperty("token", out JsonElement tk) ? tk.GetString() : null;
            // ApplyToken overwrites the plan, expiry times, limits and foreign flag from the new
            // token before the rest of the reply is read.
            if (tok == null || !ApplyToken(tok))
            {
                AppLogger.Warn("[LIC] Token failed signature verification.");
                return;
            }
            if (root.TryGetProperty("devices", out JsonElement dev)
                && dev.ValueKind == JsonValueKind.Object)
            {
                // A missing used or total value inside the devices object becomes 0.
                DevUsed = dev.TryGetProperty("used", out JsonElement u) ? u.GetInt32() : 0;
                DevTotal = dev.TryGetProperty("total", out JsonElement tt) ? tt.GetInt32() : 0;
                _cfg.LicenseDevUsed = DevUsed;
                _cfg.LicenseDevTotal = DevTotal;
            }
            // When the reply has no org object, the organization fields are cleared.
            if (root.TryGetProperty("org", out JsonElement org) && org.ValueKind == JsonValueKind.Object)
            {
                OrgName = org.TryGetProperty("name", out JsonElement on) ? on.GetString() ?? "" : "";
                OrgRole = org.TryGetProperty("role", out JsonElement or2) ? or2.GetString() ?? "" : "";
            }
            else
            {
                OrgName = "";
                OrgRole = "";
            }
            _cfg.LicenseOrgName = OrgName;
            _cfg.LicenseOrgRole = OrgRole;
            // Saving the new token together with cleared flags means the next start applies this
            // token without a revoked or limit override.
            _cfg.LicenseToken = tok;
            _cfg.LicenseRevoked = false;
            _cfg.LicenseLimited = false;
            ConfigStore.Save(_cfg);
            // Local time, unlike the UTC expiry times.
            LastOk = DateTimeOffset.Now;
            AppLogger.Info($"[LIC] {Plan}/{Tier} until {LicExp:dd.MM.yyyy} (token until {TokenExp.ToLocalTime():dd.MM HH:mm}; " +
                $"network computers {LimitText(LimitNet)}, gateway devices {LimitText(LimitGateway)}) — {email}.");
        }
        catch (Exception ex)
        {
            // Joins the messages of the whole exception chain, for example "outer ← inner", into
            // one log line.
            string detail = ex.Message;
            for (Exception? inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                detail += " ← " + inner.Message;
            }
            AppLogger.Warn("[LIC] " + detail);
            // Без известного плана: после двух неудач подряд работа закрывается.
            if (Plan == "")
            {
                // Example: with no plan, two failed ticks 60 seconds apart set the flag.
                // IsOperative then becomes false and Block reports Offline until a server reply
                // clears it.
                _unknownFailures++;
                if (_unknownFailures >= 2)
                {
                    _serverDownUnknown = true;
                }
            }
        }
        finally
        {
            // _busy is cleared before the replay below; otherwise the replayed call would see a
            // running tick and return.
            _busy = false;
            // Raised after every tick that got past the busy check, whatever its outcome.
            Changed?.Invoke();
            // The replayed forced tick is started without being awaited.
            if (_again) { _again = false; _ = TickAsync(true); }
        }
    }

    /// <summary>Снимок состояния для передачи клиенту.</summary>
    public SvcLicense Snapshot() => new()
    {
        Plan = Plan, Tier = Tier, LimitNet = LimitNet, LimitGateway = LimitGateway,
        AllowSubnets = AllowSubnets, WasTrial = WasTrial, MachineTrial = MachineTrial, LicExp = LicExp, TokenExp = TokenExp,
        Email = Email, DevUsed = DevUsed, DevTotal = DevTotal, LimitHolder = LimitHolder,
        OrgName = OrgName, OrgRole = OrgRole, LastOk = LastOk,
        Foreign = _tokenForeign, ServerDownUnknown = _serverDownUnknown, GraceDays = Grace.TotalDays
    };

    /// <summary>Применить снимок сервиса на клиенте.</summary>
    public void ApplyRemote(SvcLicense l)
    {
        // Copies every state field except the failure counter and then raises Changed, so the
        // client shows exactly what the service computed.
        Plan = l.Plan;
        Tier = l.Tier;
        LimitNet = l.LimitNet;
        LimitGateway = l.LimitGateway;
        AllowSubnets = l.AllowSubnets;
        WasTrial = l.WasTrial;
        MachineTrial = l.MachineTrial;
        LicExp = l.LicExp;
        TokenExp = l.TokenExp;
        Email = l.Email;
        DevUsed = l.DevUsed;
        DevTotal = l.DevTotal;
        LimitHolder = l.LimitHolder;
        OrgName = l.OrgName;
        OrgRole = l.OrgRole;
        LastOk = l.LastOk;
        _tokenForeign = l.Foreign;
        _serverDownUnknown = l.ServerDownUnknown;
        // Grace travels as a number of days in the snapshot and is turned back into a TimeSpan
        // here.
        Grace = TimeSpan.FromDays(l.GraceDays);
        Changed?.Invoke();
    }
    /// <summary>
    /// A missing limit is logged as "unlimited".
    /// </summary>
    private static string LimitText(int? v) => v?.ToString() ?? "unlimited";

    // ================================================================
    // RELEASE / ORG
    // ================================================================

    /// <summary>
    /// Добровольное освобождение места: токен передаётся в теле запроса.
    /// </summary>
    public async Task ReleaseAsync()
    {
        // In control mode nothing is released and no local state is reset.
        if (AppEnv.IsControl)
        {
            return;
        }
        // With no stored token, the server is skipped and only the local reset below runs.
        string tok = _cfg.LicenseToken;
        if (!string.IsNullOrEmpty(tok))
        {
            try
            {
                // The release call is limited to 8 seconds. A timeout, like any other failure, is
                // only logged.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using HttpResponseMessage resp = await Http.PostAsJsonAsync(
                    ApiBase + "/release", new { token = tok }, cts.Token);
                AppLogger.Info(resp.IsSuccessStatusCode
                    ? "[LIC] This computer released from the license of " + Email + "."
                    : $"[LIC] Release: server responded {(int)resp.StatusCode}.");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[LIC] Release failed (" + ex.Message +
                    ") — the computer frees up automatically after 30 days.");
            }
        }
        // Локально сбрасываем сразу, не дожидаясь сервера.
        Plan = ""; Tier = ""; Email = ""; LimitNet = LimitGateway = null;
        // Fields go back to the defaults of a fresh instance. The cached hardware UUID and the
        // config InstallId are kept, so DeviceKey stays the same afterwards.
        AllowSubnets = true; WasTrial = false; MachineTrial = false; Grace = TimeSpan.FromDays(7); TokenExp = LicExp = default;
        DevUsed = DevTotal = 0; OrgName = OrgRole = ""; LimitHolder = "";
        _tokenForeign = false; _serverDownUnknown = false; _unknownFailures = 0;
        _cfg.LicenseToken = "";
        _cfg.LicenseRevoked = false; _cfg.LicenseLimited = false;
        _cfg.LicenseDevUsed = 0; _cfg.LicenseDevTotal = 0;
        _cfg.LicenseOrgName = ""; _cfg.LicenseOrgRole = "";
        // The config is saved with the token and all license fields cleared, so a restart begins
        // without a plan.
        ConfigStore.Save(_cfg);
        Changed?.Invoke();
    }

    /// <summary>Ключ организации: из реестра, иначе из конфига; пусто — ключа нет.</summary>
    private string OrgKey()
    {
        // 64: предельная длина ключа.
        string? k = RegOrgKey();
        // The registry value wins unless it is missing or blank; then the trimmed config value is
        // used.
        if (string.IsNullOrWhiteSpace(k))
        {
            k = (_cfg.OrgKey ?? "").Trim();
        }
        // A key longer than 64 characters is rejected as a whole and not truncated.
        return k is { Length: > 0 and <= 64 } ? k : "";
    }

    /// <summary>
    /// Ключ из реестра: сначала ветки Policies (HKLM, затем HKCU), потом
    /// SOFTWARE\ObsaRex (HKLM, затем HKCU).
    /// </summary>
    private static string? RegOrgKey()
    {
        // The first non-null value ends the search. A blank string counts as non-null, so it stops
        // the search even though OrgKey then falls back to the config.
        return ReadOrgKey(Registry.LocalMachine, @"SOFTWARE\Policies\ObsaRex")
            ?? ReadOrgKey(Registry.CurrentUser, @"SOFTWARE\Policies\ObsaRex")
            ?? ReadOrgKey(Registry.LocalMachine, @"SOFTWARE\ObsaRex")
            ?? ReadOrgKey(Registry.CurrentUser, @"SOFTWARE\ObsaRex");

        static string? ReadOrgKey(RegistryKey root, string path)
        {
            try
            {
                using RegistryKey? k = root.OpenSubKey(path);
                // Values that are not strings yield null, so the next registry branch is tried.
                return (k?.GetValue("OrgKey") as string)?.Trim();
            }
            catch
            {
                // Access errors are treated as a missing value.
                return null;
            }
        }
    }
    /// <summary>Ключ пришёл из реестра — поле в настройках неактивно.</summary>
    public static bool OrgKeyManaged => RegOrgKey() is { Length: > 0 };

    /// <summary>
    /// Вступление в организацию по ключу. Результат от сервера либо offline;
    /// при joined — обновление токена.
    /// </summary>
    public async Task<(string Result, string Org)> JoinOrgAsync(string key)
    {
        // In control mode the service performs the join. A missing field in its answer throws and
        // is reported as offline.
        if (AppEnv.IsControl)
        {
            try
            {
                JsonElement? j = await ServiceClient.CallAsync("join-org", new { Key = key });
                return (j?.GetProperty("Result").GetString() ?? "offline",
                    j?.GetProperty("Org").GetString() ?? "");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ORG] service: " + ex.Message);
                return ("offline", "");
            }
        }
        try
        {
            // Without a stored token there is nothing to authenticate the request with, so this
            // returns offline without calling the server.
            if (string.IsNullOrEmpty(_cfg.LicenseToken))
            {
                return ("offline", "");
            }
            using var req = new HttpRequestMessage(HttpMethod.Post,
                ApiBase + "/org/join");
            // The current license token is the bearer credential for the join request.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", _cfg.LicenseToken);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { key }), System.Text.Encoding.UTF8,
                "application/json");
            using HttpResponseMessage resp = await Http.SendAsync(req);
            // Every non-success status is reported as offline, the same as a network failure.
            if (!resp.IsSuccessStatusCode)
            {
                return ("offline", "");
            }
            JsonElement j = await resp.Content.ReadFromJsonAsync<JsonElement>();
            string result = j.TryGetProperty("result", out JsonElement rv)
                ? rv.GetString() ?? "offline" : "offline";
            string org = j.TryGetProperty("org", out JsonElement ov) ? ov.GetString() ?? "" : "";
            if (result == "joined")
            {
                // A forced tick fetches a token that includes the new organization. If a tick is
                // already running, this only queues the forced repeat and returns at once.
                await TickAsync(true); // освежить токен
            }
            return (result, org);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[ORG] join: " + ex.Message);
            return ("offline", "");
        }
    }

    /// <summary>GUID установки Windows: стабилен до переустановки ОС.</summary>
    private static string MachineGuid()
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            // An empty string means the value could not be read; HwUuid and DeviceKey handle that
            // case themselves.
            return k?.GetValue("MachineGuid") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Ключ устройства: SHA-256 от MachineGuid и InstallId, первые 48 hex.
    /// InstallId заводится лениво здесь.
    /// </summary>
    private string DeviceKey()
    {
        // InstallId is created and saved the first time a key is needed. Later keys stay the same
        // for as long as the config keeps it.
        if (string.IsNullOrEmpty(_cfg.InstallId))
        {
            _cfg.InstallId = Guid.NewGuid().ToString("N");
            ConfigStore.Save(_cfg);
        }
        // Hashes "MachineGuid:InstallId" with SHA-256 and keeps the first 48 hex characters (24
        // bytes) in lower case. If MachineGuid is empty, the key depends only on InstallId.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            MachineGuid() + ":" + _cfg.InstallId))).Substring(0, 48).ToLowerInvariant();
    }

    private static string OsText()
    {
        Version v = Environment.OSVersion.Version;
        // Build 22000 or higher is reported as Windows 11. For example, build 19045 gives "Windows
        // 10 (19045)".
        return $"Windows {(v.Build >= 22000 ? 11 : 10)} ({v.Build})";
    }

    /// <summary>
    /// One client shared by all instances and every license call, created once through
    /// CorpTlsHttp.Create with a 20-second value.
    /// </summary>
    private static readonly HttpClient Http = CorpTlsHttp.Create(TimeSpan.FromSeconds(20));

    // ================================================================
    // TOKEN
    // ================================================================

    /// <summary>Проверка подписанного сервером токена и перенос выведенного
    /// состояния.</summary>
    private bool ApplyToken(string jwt)
    {
        try
        {
            // A token has three dot-separated base64url parts; any other count is rejected before
            // the signature check.
            string[] parts = jwt.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }
            // Подпись — над `header.payload`.
            byte[] signingInput = System.Text.Encoding.ASCII.GetBytes(
                parts[0] + "." + parts[1]);
            // VerifyData uses SHA-256 with the library's default fixed-length signature format,
            // the layout ES256 tokens use. A bad signature returns false and leaves state
            // untouched.
            if (!_pub.VerifyData(signingInput, FromB64Url(parts[2]), HashAlgorithmName.SHA256))
            {
                return false;
            }
            using JsonDocument payload = JsonDocument.Parse(FromB64Url(parts[1]));
            JsonElement r = payload.RootElement;
            // plan, sub, lic_exp and exp are required; if any is missing or has the wrong type,
            // the exception is caught and the method returns false.
            Plan = r.GetProperty("plan").GetString() ?? "";
            Email = r.GetProperty("sub").GetString() ?? "";
            LicExp = DateTimeOffset.FromUnixTimeSeconds(r.GetProperty("lic_exp").GetInt64());
            TokenExp = DateTimeOffset.FromUnixTimeSeconds(r.GetProperty("exp").GetInt64());
            Tier = r.TryGetProperty("tier", out JsonElement te) && te.ValueKind == JsonValueKind.String
                ? te.GetString() ?? "" : "";
            LimitNet = OptInt(r, "lim_net");
            LimitGateway = OptInt(r, "lim_gw");
            // Only an explicit false restricts subnets; a missing claim or any other value leaves
            // them allowed.
            AllowSubnets = !r.TryGetProperty("lim_subnet", out JsonElement ls)
                || ls.ValueKind != JsonValueKind.False;
            // Without a numeric grace_days claim, grace resets to 7 days.
            Grace = TimeSpan.FromDays(OptInt(r, "grace_days") ?? 7);
            WasTrial = r.TryGetProperty("was_trial", out JsonElement wt)
                && wt.ValueKind == JsonValueKind.True;
            MachineTrial = r.TryGetProperty("trial_machine", out JsonElement tm)
                && tm.ValueKind == JsonValueKind.True;
            string? dev = r.TryGetProperty("dev", out JsonElement dv) ? dv.GetString() : null;
            // A token without a dev claim is never foreign. Comparing with DeviceKey may create
            // and save an InstallId as a side effect.
            _tokenForeign = !string.IsNullOrEmpty(dev)
                && !string.Equals(dev, DeviceKey(), StringComparison.OrdinalIgnoreCase);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A claim that is missing or not a number becomes null, which callers read as no limit. A
    /// number outside the int range throws inside GetInt32.
    /// </summary>
    private static int? OptInt(JsonElement r, string name) =>
        r.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32() : (int?)null;

    /// <summary>
    /// Turns base64url into standard base64 and pads it to a multiple of 4. For example, a
    /// 10-character segment gets two '=' and an 8-character one gets none.
    /// </summary>
    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Returns everything after the last '@', or an empty string when there is no '@'.
    /// </summary>
    private static string Tenant(string email)
    {
        int at = email.LastIndexOf('@');
        return at < 0 ? "" : email[(at + 1)..];
    }
}
