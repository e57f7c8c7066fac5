using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ObsaRex.Models;

namespace ObsaRex.Services;

/// <summary>
/// The service's side of the control channel: a named pipe the logged-in user's tray opens to
/// configure, inspect and operate the service when it runs separately.
/// Access is gated once, at connection, by the ACL on the pipe (see <see cref="Security"/>).
/// </summary>
public sealed class ServicePipeServer
{
    private readonly App _app;
    private const int Listeners = 4;
    /// <summary>
    /// A longer request line is dropped with no reply. The length is checked only once the whole
    /// line has been read.
    /// </summary>
    private const int MaxRequest = 16 * 1024 * 1024;  // a config, which can carry relay messages, is far below this

    /// <summary>The version an update is being installed as, or null. Set by App.</summary>
    public Func<string?>? PendingVersion { get; set; }

    /// <summary>Runs an update check now and reports the updater's result, or "unavailable" when
    /// unset. Set by App, which owns the updater.</summary>
    public Func<Task<string>>? CheckUpdate { get; set; }

    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Local time, reported to the tray as Started in every status reply.
    /// </summary>
    private readonly DateTime _started = DateTime.Now;

    public ServicePipeServer(App app) => _app = app;

    public void Start()
    {
        // Several standing listeners, so that a client connecting while another connection is
        // being accepted never has to wait for a free one.
        for (int i = 0; i < Listeners; i++) _ = Task.Run(LoopAsync);
        AppLogger.Info("[SERVICE] Control channel \\\\.\\pipe\\" + ServiceProtocol.PipeName + " is open.");
    }

    public void Stop() => _cts.Cancel();

    /// <summary>
    /// This is rebuilt for every pipe instance and re-reads the settings each time, so a change to
    /// Admins applies to the next listener created.
    /// </summary>
    private PipeSecurity Security()
    {
        var ps = new PipeSecurity();
        void Allow(SecurityIdentifier? sid, PipeAccessRights rights) =>
            ps.AddAccessRule(new PipeAccessRule(sid!, rights, AccessControlType.Allow));
        var me = WindowsIdentity.GetCurrent().User;
        // the account the service itself runs as
        if (me != null) Allow(me, PipeAccessRights.FullControl);
        Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl);
        // ReadWrite rather than FullControl lets these accounts talk on the pipe but not change
        // its ACL or owner.
        Allow(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite);
        // the configured admin accounts
        foreach (string sid in ServiceSettings.Load().Admins)
            try { Allow(new SecurityIdentifier(sid), PipeAccessRights.ReadWrite); } catch { }
        return ps;
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // MaxAllowedServerInstances lets the standing listeners and every handed-off
                // connection exist side by side as separate instances.
                pipe = NamedPipeServerStreamAcl.Create(ServiceProtocol.PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 0, 0, Security());
                await pipe.WaitForConnectionAsync(_cts.Token);
                // hand the connection off and immediately go back to listening, so waiting on or
                // slow-reading one client never blocks the rest
                var p = pipe; pipe = null;
                _ = Task.Run(() => HandleAsync(p));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                AppLogger.Warn("[SERVICE] control channel: " + ex.Message);
                // After a failure, wait a second and retry. A cancelled delay ends the loop.
                try { await Task.Delay(1000, _cts.Token); } catch { break; }
            }
            finally { pipe?.Dispose(); }
        }
    }

    private async Task HandleAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            string who = "?";
            SvcResponse resp;
            try
            {
                // The name is used only in log lines. It stays "?" when it cannot be read.
                try { who = pipe.GetImpersonationUserName(); } catch { }
                // A connection that never sends a request must not hold its handler forever.
                var reader = new StreamReader(pipe, Encoding.UTF8, false, 65536, leaveOpen: true);
                using var readTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                string? line = await reader.ReadLineAsync(readTimeout.Token);
                // A null line means the client closed without sending. The pipe is disposed with
                // no response.
                if (line == null || line.Length > MaxRequest) return;
                // A JSON null body becomes an empty Cmd, which ends as unknown-command.
                var req = JsonSerializer.Deserialize<SvcRequest>(line, ServiceProtocol.Json) ?? new();
                // State belongs to the UI thread; run the command there.
                JsonElement? data = await _app.Dispatcher.InvokeAsync(() => ExecuteAsync(req, who)).Task.Unwrap();
                resp = new SvcResponse { Ok = true, Data = data };
            }
            catch (CommandError e) { resp = new SvcResponse { Ok = false, Error = e.Message }; }
            catch (Exception ex)
            {
                AppLogger.Warn("[SERVICE] command failed: " + ex.Message);
                resp = new SvcResponse { Ok = false, Error = ex.Message };
            }
            try
            {
                // No BOM, so the reply line begins directly with the JSON.
                var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, true) { AutoFlush = true };
                await writer.WriteLineAsync(JsonSerializer.Serialize(resp, ServiceProtocol.Json));
                // Waits until the client has read the reply, so disposing the pipe does not cut it
                // off. A client that has gone away is ignored.
                pipe.WaitForPipeDrain();
            }
            catch { }
        }
    }

    private sealed class CommandError(string m) : Exception(m);

    private static JsonElement? J(object o) => JsonSerializer.SerializeToElement(o, ServiceProtocol.Json);

    private T Args<T>(SvcRequest req) where T : new() =>
        req.Args is { } a ? JsonSerializer.Deserialize<T>(a, ServiceProtocol.Json) ?? new T() : new T();

    private async Task<JsonElement?> ExecuteAsync(SvcRequest req, string who)
    {
        App app = _app;
        switch (req.Cmd)
        {
            case "hello":
                return J(new { Version = App.Version, Protocol = ServiceProtocol.Version });

            case "status":
            {
                // If After is missing or not an integer it becomes 0, which requests the log from
                // the start, up to 300 lines.
                long after = req.Args is { } a && a.TryGetProperty("After", out var e) && e.TryGetInt64(out var v) ? v : 0;
                SvcStatus s = new SvcStatus
                {
                    Version = App.Version, Started = _started, ConfigRev = ConfigStore.Rev,
                    Email = app.Auth.Profile?.Email, DisplayName = app.Auth.Profile?.DisplayName,
                    TenantId = app.Auth.Profile?.TenantId, AuthLost = app.Auth.AuthLost,
                    TokenExpiresOn = app.Auth.TokenExpiresOn,
                    License = app.License.Snapshot(),
                    PendingVersion = PendingVersion?.Invoke()
                };
                app.Proxy.FillStatus(s);
                var log = AppLogger.Since(after, 300);
                s.Log = log.Select(x => new SvcLog(x.Seq, x.Entry.Time, x.Entry.Level, x.Entry.Message)).ToList();
                // With no new lines, the sequence never drops below the After the client sent. For
                // example, After=120 with LastSeq=118 reports 120.
                s.LogSeq = log.Count > 0 ? log[^1].Seq : Math.Max(after, AppLogger.LastSeq);
                return J(s);
            }

            case "get-config":
                return J(new SvcConfig { Rev = ConfigStore.Rev, Json = ConfigStore.Serialize(app.Cfg) });

            case "put-config":
            {
                var inc = Args<SvcConfig>(req);
                // Both fields are required before anything is merged.
                if (string.IsNullOrEmpty(inc.Json) || inc.Base == null) throw new CommandError("bad-request");
                // Captured before the merge so a language change can be detected afterwards.
                string prevLang = app.Cfg.Language;
                var changed = ConfigStore.MergeFromRemote(app.Cfg, inc.Base, inc.Json);
                if (changed.Count > 0)
                {
                    AppLogger.Info($"[SERVICE] {who} changed settings: {string.Join(", ", changed)}.");
                    if (app.Cfg.Language != prevLang) LanguageHelper.Apply(app.Cfg.Language);
                    app.Proxy.ApplyConfigChange(changed);
                }
                // The resulting revision and config are returned whether or not anything changed.
                return J(new SvcConfig { Rev = ConfigStore.Rev, Json = ConfigStore.Serialize(app.Cfg) });
            }

            case "token":
                // The service's own session.
                try
                {
                    string t = await app.Auth.GetAccessTokenAsync();
                    // When the expiry is unknown, the client is told 30 minutes from now.
                    return J(new SvcToken { Token = t, ExpiresOn = app.Auth.TokenExpiresOn ?? DateTimeOffset.UtcNow.AddMinutes(30) });
                }
                catch (InvalidOperationException) { throw new CommandError("signin-required"); }

            case "import-signin":
            {
                // Sent after the tray signed its own session in on the desktop.
                var a = Args<SvcSignIn>(req);
                byte[] cache;
                // A missing or malformed base64 cache is reported as bad-request.
                try { cache = Convert.FromBase64String(a.Cache); } catch { throw new CommandError("bad-request"); }
                if (cache.Length == 0 || a.AccountId.Length == 0) throw new CommandError("bad-request");
                AppLogger.Info("[SERVICE] " + who + " signed in to Microsoft 365 for the service.");
                bool ok = await app.Auth.ImportSignInAsync(cache, a.AccountId);
                // A sign-in the service cannot use still returns Ok, with the reason carried in
                // Error.
                return J(ok && app.Auth.Profile is { } profile
                    ? new SvcSignIn { Email = profile.Email, DisplayName = profile.DisplayName, TenantId = profile.TenantId }
                    : new SvcSignIn { Error = "the service could not use this sign-in (see the service log)" });
            }

            case "sign-out":
                AppLogger.Info("[SERVICE] " + who + " signed the service out of Microsoft 365.");
                await app.SignOutAsync();
                return null;

            case "license-check":
                await app.License.TickAsync(force: true);
                return J(app.License.Snapshot());

            case "join-org":
            {
                // A missing Key, or a Key of JSON null, is passed on as an empty string.
                string key = req.Args is { } a && a.TryGetProperty("Key", out var e) ? e.GetString() ?? "" : "";
                var (result, org) = await app.License.JoinOrgAsync(key);
                return J(new { Result = result, Org = org });
            }

            case "restart":
                AppLogger.Info("[SERVICE] " + who + " restarted the mail servers.");
                app.Proxy.Restart();
                return null;

            case "check-update":
            {
                // Ask the service to look now and report where the update leaves the machine.
                string outcome = CheckUpdate == null ? "unavailable" : await CheckUpdate();
                return J(new { Outcome = outcome });
            }

            default:
                throw new CommandError("unknown-command");
        }
    }
}
