using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ObsaRex.Models;
using ObsaRex.Services;
using Microsoft.Win32;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace ObsaRex;

/// <summary>Application entry point + tray + status polling.</summary>
public partial class App : Application
{
    /// <summary>
    /// A three-part version, or "0.0.0" when the assembly has none.
    /// </summary>
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>Mailbox settings, port choice, tray behavior…</summary>
    public AppConfig Cfg { get; private set; } = new();
    /// <summary>True when the resolved theme is dark (drives code-built WinForms/shell surfaces).</summary>
    public bool IsDark { get; private set; }
    /// <summary>Microsoft 365 authentication (shared by proxy + UI).</summary>
    public AuthService Auth { get; private set; } = null!;
    /// <summary>Local IMAP/SMTP proxy.</summary>
    public MailProxyHost Proxy { get; private set; } = null!;
    /// <summary>Policy mailbox sync.</summary>
    public PolicyMailboxSync PolicyMailboxes { get; private set; } = null!;
    /// <summary>License state (tier, seat and device limits).</summary>
    public LicenseService License { get; private set; } = null!;
    public static new App Current => (App)Application.Current;
    /// <summary>
    /// Returns null instead of throwing a cast exception when the current application is not App.
    /// </summary>
    public static App? Instance => Application.Current as App;

    private NotifyIcon? _tray;
    private TrayFlyout? _flyout;
    private TrayMenu? _trayMenu;
    private bool? _trayAuthedShown;   // tray icon currently showing signed-in glyph? (null = not yet built)
    private DispatcherTimer? _tokenTimer;
    private MainWindow? _main;
    private Action? _balloonAction;
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;

    private bool AcquireSingleInstance()
    {
        // Only the creator gets first == true; the mutex stays referenced in a field for the life
        // of the process.
        _instanceMutex = new Mutex(true, MutexName, out bool first);
        if (!first) return false;
        // Created only by the first instance; AutoReset wakes the waiter once per Set.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        // A background thread, so this endless wait never keeps the process alive at exit.
        new Thread(() =>
        {
            while (true)
            {
                _showEvent.WaitOne();
                // Set can arrive at any time, so the window is shown on the UI thread.
                Dispatcher.Invoke(ShowMain);
            }
        })
        { IsBackground = true }.Start();
        return true;
    }

    private void HookCrashLogging()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            AppLogger.Warn($"[CRASH] unhandled UI-thread exception: {args.Exception}");
            // Marking the exception handled keeps the app running after any UI-thread exception.
            args.Handled = true;   // keep the tray alive; the log has the details
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception;
            AppLogger.Warn($"[CRASH] unhandled exception (terminating: {args.IsTerminating}): {ex?.ToString() ?? args.ExceptionObject?.ToString() ?? "?"}");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLogger.Debug("[CRASH] unobserved task exception: " + args.Exception.GetBaseException().Message);
            args.SetObserved();
        };
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        HookCrashLogging();
        // Service mode uses none of the single-instance, theme, autostart or tray steps below.
        if (AppEnv.IsService)
        {
            StartAsService();
            return;
        }
        if (!AcquireSingleInstance())
        {
            // A manual second launch asks the running copy to show its window; an autostart
            // duplicate exits quietly.
            if (!e.Args.Contains("--autostart"))
            {
                // OpenExisting throws if the first copy holds the mutex but has not yet created
                // the event; the signal is then dropped.
                try { EventWaitHandle.OpenExisting(EventName).Set(); } catch { }
            }
            Shutdown();
            return;
        }
        AppLogger.Info((AppEnv.IsControl
            ? "=== ObsaRex " + Version + " started (control panel of the ObsaRex Windows service) ==="
            : "=== ObsaRex " + Version + " started ==="));
        // Config must load first, because the language, theme and autostart steps below read it.
        Cfg = ConfigStore.Load();
        LanguageHelper.Apply(Cfg.Language);
        IsDark = ResolveDark();
        ThemeHelper.Apply(this, IsDark);
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        if (AppEnv.IsPackaged)
        {
            // The packaged app reconciles autostart asynchronously so it never blocks startup.
            Autostart.ApplyPackagedAsync(Cfg.Autostart);
        }
        else
        {
            Autostart.Apply(Cfg.Autostart);
        }
        // Must run before BuildTray, which reads Auth.IsSignedIn and Proxy state for the icon and
        // tooltip.
        BuildEngine();   // Auth + proxy
        // In control-panel mode neither License.Start, Proxy.Start nor InitializeAsync runs; state
        // comes from polling.
        if (AppEnv.IsControl)
        {
            // The service owns disk + proxy; config changes arrive from it.
            ConfigStore.RemoteChanged += () =>
                Dispatcher.InvokeAsync(() => { Proxy.RaiseConfigReplaced(); RefreshUi(); });
            BuildTray();
            StartRemotePolling();
            return;
        }
        License.Start();
        Proxy.Start();
        BuildTray();
        InitializeAsync();
    }

    /// <summary>
    /// Builds the authentication + proxy + license engine — shared by the standalone app and
    /// service mode.
    /// </summary>
    private void BuildEngine()
    {
        Auth = new AuthService(Cfg);
        // ParentHwnd is passed as a delegate, so the window open at sign-in time is used rather
        // than the one open now.
        Auth.SetParentWindow(ParentHwnd);
        Proxy = new MailProxyHost(Cfg, Auth) { Passive = AppEnv.IsControl };
        PolicyMailboxes = new PolicyMailboxSync(Cfg, Auth, Proxy);
        // These delegates read License at call time, so tier changes take effect without rewiring.
        License = new LicenseService(Cfg) { ActiveEmailProvider = () => Auth.Profile?.Email };
        Proxy.LicenseGate = () => License.IsBlocked;
        Proxy.Seats.Limit = () => License.LimitNet;
        Proxy.Relay.DeviceLimit = () => License.LimitGateway;
        Proxy.Relay.SubnetsAllowed = () => License.AllowSubnets;
        Proxy.Seats.Changed += RequestRefresh;
        // A limit of 0 means the tier allows no seats, which has its own message.
        Proxy.Seats.Refused += (ip, limit) => Dispatcher.InvokeAsync(() =>
            ShowBalloon(Loc.T("L_Lic_SeatRefusedTitle"),
                limit == 0 ? Loc.F("L_Lic_SeatRefusedNone", ip, License.TierTitle)
                           : Loc.F("L_Lic_SeatRefused", ip, License.TierTitle, limit),
                ShowMain));
        // Remembered so only an account switch forces a license check — not every silent
        // token refresh.
        string? licUser = null;
        // Auth events may arrive off the UI thread; everything in this handler runs on the
        // dispatcher.
        Auth.Changed += () => _ = Dispatcher.InvokeAsync(() =>
        {
            // In control-panel mode the service switches accounts and mailboxes; this copy only
            // redraws.
            if (AppEnv.IsControl) { RefreshUi(); return; }
            Proxy.SwitchAccount(Auth.Profile?.Email);
            Proxy.EnsureOwnMailbox();
            if (Auth.IsSignedIn)
                PolicyMailboxes.SyncSoon();
            var lic = Auth.Profile?.Email;
            // Sign-out leaves licUser null, so signing the same account back in forces a license
            // check. The compare ignores case.
            if (lic is not null && !string.Equals(lic, licUser, StringComparison.OrdinalIgnoreCase))
                _ = License.TickAsync(true);   // a different account signed in
            licUser = lic;
            RefreshUi();
        });
        Proxy.Changed += RequestRefresh;
        License.Changed += RequestRefresh;
    }

    // ---- service mode: ObsaRex.exe --service, run by the SCM --------------

    private void StartAsService()
    {
        AppLogger.Info($"=== ObsaRex {Version} started as a Windows service (data: {ConfigStore.Dir}) ===");
        Cfg = ConfigStore.Load();
        LanguageHelper.Apply(Cfg.Language);
        BuildEngine();
        License.Start();
        // Updater is created before the pipe's delegates are wired, and those delegates read it.
        Pipe = new ServicePipeServer(this);
        Updater = new ServiceUpdater(RestartService);
        Pipe.PendingVersion = () => Updater.Pending;
        Pipe.CheckUpdate = () => Updater.CheckAsync();
        Proxy.Start();
        Pipe.Start();
        Updater.Start();
        InitializeAsync();
    }

    private void RestartService()
    {
        // Null outside the service worker, so there the restart is only logged.
        if (ServiceStopRequested is null)
        {
            AppLogger.Warn("[UPDATE] Not running under the service manager — restart ObsaRex manually.");
            return;
        }
        // The restart rides outside the service — a cmd that waits for the old process to
        // finish exiting and starts it again.
        try
        {
            // ping sends 8 echoes one second apart, which gives this process about 7 seconds to
            // exit before sc start runs.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 8 127.0.0.1 >nul & sc start {AppEnv.ServiceName}")
            { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex) { AppLogger.Warn("[UPDATE] restart helper: " + ex.Message); }
        // Runs even when the helper failed to launch; in that case nothing starts the service
        // again.
        ServiceStopRequested();
    }

    /// <summary>
    /// Control-panel mode: the service owns disk and proxy, so this copy polls its status
    /// endpoint — service state, log and license mirror.
    /// </summary>
    private void StartRemotePolling()
    {
        _remoteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _remoteTimer.Tick += (_, _) => _ = PollServiceAsync();
        _remoteTimer.Start();
        _ = PollServiceAsync();
    }

    /// <summary>One status poll: survives the service being stopped, absent or access-denied.</summary>
    public async Task PollServiceAsync()
    {
        // Only one poll runs at a time. A timer tick, or an awaited call from sign-in or sign-out,
        // returns at once while another poll is in flight.
        if (Interlocked.Exchange(ref _remoteBusy, 1) == 1) return;
        try
        {
            // Asks only for log entries after the last sequence seen; the sequence is advanced
            // below so each entry is injected once.
            var status = await ServiceClient.CallAsync<SvcStatus>("status", new { After = _remoteLogSeq });
            // A null status leaves ServiceOnline unchanged; the finally block still clears the
            // busy flag and refreshes.
            if (status is null) return;
            bool wasOnline = ServiceOnline;
            ServiceOnline = true;
            ServiceProblem = "";
            ServiceStatus = status;
            foreach (var e in status.Log)
                AppLogger.Inject(new LogEntry(e.Time, e.Level, e.Message));
            _remoteLogSeq = status.LogSeq;
            Auth.ApplyRemote(status);
            License.ApplyRemote(status.License);
            Proxy.ApplyRemote(status);

            // First contact without a remote base: load the config and apply it in place.
            if (!wasOnline && ConfigStore.RemoteBase == null)
            {
                var cfg = ConfigStore.Load();
                if (!ConfigStore.RemoteFailed)
                {
                    // Copies the loaded values into the existing Cfg object instead of replacing
                    // it, because Auth, Proxy, License and PolicyMailboxes were all built holding
                    // this same instance.
                    ConfigStore.ReplaceInPlace(Cfg, ConfigStore.Serialize(cfg));
                    Proxy.RaiseConfigReplaced();
                }
            }
            else
            {
                ConfigStore.RefreshRemote(Cfg, status.ConfigRev);
            }
            if (!wasOnline)
                AppLogger.Info("[SERVICE] Connected to the ObsaRex service " + status.Version + ".");
        }
        catch (ServiceUnavailableException ex)
        {
            // Logged only on the online-to-offline transition, so a stopped service does not add a
            // warning every two seconds.
            if (ServiceOnline) AppLogger.Warn("[SERVICE] The ObsaRex service is not available: " + ex.Message);
            ServiceOnline = false;
            // An unknown service state (null) is reported as no-response, not stopped.
            ServiceProblem = ex.AccessDenied ? "access-denied"
                : (ServiceClient.ServiceState() is { } state && state != "Running" ? "stopped" : "no-response");
        }
        catch (Exception ex) { AppLogger.Debug("[SERVICE] status: " + ex.Message); }
        finally { Interlocked.Exchange(ref _remoteBusy, 0); RefreshUi(); }
    }

    private async Task InitializeAsync()
    {
        if (AppEnv.IsService)
        {
            // A sign-in handed over by the app is imported once.
            var imp = ServiceSetup.TakeImport();
            if (imp is not null)
            {
                try
                {
                    // A malformed Base64 cache throws FormatException, which the catch below logs.
                    if (await Auth.ImportSignInAsync(Convert.FromBase64String(imp.Cache), imp.AccountId))
                    {
                        Proxy.EnsureOwnMailbox();
                        AppLogger.Ok("[SERVICE] Microsoft 365 sign-in taken over from the ObsaRex app.");
                    }
                }
                catch (Exception ex) { AppLogger.Warn("[SERVICE] Sign-in hand-over failed: " + ex.Message); }
            }
        }
        // Without a client ID no sign-in is tried, but policy sync and the refresh timer still
        // start.
        if (!Auth.IsConfigured)
        {
            AppLogger.Warn("[SIGNIN] App Registration client ID is not set (AuthService.DefaultClientId / config.json ClientId).");
        }
        else if (await Auth.TrySilentSignInAsync())
        {
            Proxy.EnsureOwnMailbox();
        }
        else if (Auth.AuthLost)
        {
            // The session ended (refresh token revoked) — notify once and wait for the
            // interactive sign-in; never open a login window on startup.
            ShowBalloon(Loc.T("L_App_Title"), Loc.T("L_Toast_SessionEnded"), () => { ShowMain(); _ = SignInInteractiveAsync(); });
        }
        else if (Auth.Profile is null && Cfg.AutoSignIn)
        {
            // First launch: try a silent Windows sign-in. Wait out a tiny race where the
            // network adapter isn't up yet.
            await WaitForNetworkAsync(TimeSpan.FromSeconds(45));
            if (await Auth.TryWindowsSsoAsync())
                Proxy.EnsureOwnMailbox();
        }

        PolicyMailboxes.Start();

        // Refresh periodically so the cached access token never goes stale at a bad moment.
        _tokenTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _tokenTimer.Tick += async (_, _) =>
        {
            if (Auth.Profile is null || Auth.AuthLost) return;
            try { await Auth.GetAccessTokenAsync(); }
            catch (InvalidOperationException)
            {
                // Reached when the token call throws InvalidOperationException, which is treated
                // as an ended session.
                ShowBalloon(Loc.T("L_App_Title"), Loc.T("L_Toast_SessionEnded"), () => { ShowMain(); _ = SignInInteractiveAsync(); });
            }
            catch (Exception ex) { AppLogger.Debug("[AUTH] periodic refresh: " + ex.Message); }
            RefreshUi();
        };
        _tokenTimer.Start();
        RefreshUi();
    }

    /// <summary>Best-effort wait for an active network interface (not a guarantee of connectivity).</summary>
    private static async Task WaitForNetworkAsync(TimeSpan max)
    {
        var until = DateTime.UtcNow + max;
        // Checks every 2 s; with the 45 s cap that is about 23 checks, and the caller continues
        // either way.
        while (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() && DateTime.UtcNow < until)
            await Task.Delay(2000);
    }

    /// <summary>HWND the auth surface is bound to = the main window if open, else none.</summary>
    private IntPtr ParentHwnd()
    {
        // WindowInteropHelper must run on the UI thread. Any failure, such as a stopped
        // dispatcher, yields no parent.
        try { return Dispatcher.Invoke(() => _main is null ? IntPtr.Zero : new WindowInteropHelper(_main).Handle); }
        catch { return IntPtr.Zero; }
    }

    public async Task<SignInOutcome> SignInInteractiveAsync()
    {
        var result = await Auth.SignInInteractiveAsync();
        if (result == SignInOutcome.Success)
        {
            // The service owns this in control-panel mode; polling mirrors its mailbox.
            if (!AppEnv.IsControl) Proxy.EnsureOwnMailbox();
        }
        // Refreshes the mirrored state at once instead of waiting for the next 2-second tick.
        if (AppEnv.IsControl) await PollServiceAsync();
        RefreshUi();
        return result;
    }

    public async Task SignOutAsync()
    {
        // The seat is released while the account is still signed in.
        await License.ReleaseAsync();   // frees the license seat
        await Auth.SignOutAsync();
        if (AppEnv.IsControl) await PollServiceAsync();
        RefreshUi();
    }

    /// <summary>UI action: brings the main window forward.</summary>
    public void ShowMainWindow() => ShowMain();
    /// <summary>UI action: brings the main window forward with the Accounts page visible.</summary>
    public void ShowAccount() { ShowMain(); _main?.SelectAccountTab(); }
    /// <summary>Action invoked by MainWindow.</summary>
    public void ExitApplication() => ExitApp();
    /// <summary>UI action: persists <see cref="Cfg"/>.</summary>
    public void SaveConfig() => ConfigStore.Save(Cfg);

    public void ShowBalloon(string title, string text, Action onClick)
    {
        // Only the latest callback is kept, so clicking an earlier balloon runs the newest one.
        _balloonAction = onClick;
        // Balloon text is cut to 250 characters.
        if (text.Length > 250) text = text[..250];
        _tray?.ShowBalloonTip(10000, title, text, ToolTipIcon.Warning);
    }

    /// <summary>Rebuilds the tray menu/flyout — needed after a language change (menu copy is fixed at construction).</summary>
    public void RebuildTray() => BuildTray();

    // ---- Tray: flyout (primary) + menu (right-click) ------------------------

    private void BuildTray()
    {
        var old = _tray;
        bool signed = Auth.IsSignedIn;
        // Records the glyph being built, so UpdateTrayIcon skips a redundant redraw.
        _trayAuthedShown = signed;
        _tray = new NotifyIcon
        {
            Icon = IconResources.TrayIcon(signed),
            Visible = true,
            Text = Loc.T("L_App_Title"),
        };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) ToggleFlyout();
            else if (e.Button == System.Windows.Forms.MouseButtons.Right) ShowTrayMenu();
        };
        _tray.MouseDoubleClick += (_, e) =>
        {
            // The first click of a double-click has already opened the flyout, so it is hidden
            // before the window opens.
            if (e.Button == System.Windows.Forms.MouseButtons.Left) { _flyout?.Hide(); ShowMain(); }
        };
        _tray.BalloonTipClicked += (_, _) => _balloonAction?.Invoke();
        // The old icon is removed only after the new one is visible, so the tray slot never goes
        // empty.
        if (old is not null) { old.Visible = false; old.Dispose(); }
        UpdateTrayText();
    }

    private void ToggleFlyout()
    {
        try
        {
            if (_flyout is { IsVisible: true }) { _flyout.Hide(); return; }
            // The flyout and the menu are never open together.
            _trayMenu?.Hide();
            _flyout ??= new TrayFlyout();
            // Repopulated on every open, so the reused flyout shows the current state.
            _flyout.Populate(Auth, Proxy, Cfg);
            _flyout.ShowNear();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[TRAY] flyout: " + ex.Message + " — recreating.");
            // A broken flyout throws on reopen — drop it and rebuild from clean.
            try { _flyout?.Close(); } catch { }
            _flyout = null;
            // One retry with a fresh flyout; if that also fails, the main window opens instead.
            try { _flyout = new TrayFlyout(); _flyout.Populate(Auth, Proxy, Cfg); _flyout.ShowNear(); }
            catch (Exception ex2) { AppLogger.Warn("[TRAY] flyout retry: " + ex2.Message); _flyout = null; ShowMain(); }
        }
    }

    private void ShowTrayMenu()
    {
        try
        {
            if (_trayMenu is { IsVisible: true }) { _trayMenu.Hide(); return; }
            _flyout?.Hide();
            _trayMenu ??= new TrayMenu();
            _trayMenu.ShowNear();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[TRAY] menu: " + ex.Message);
            ShowMain();
        }
    }

    private void UpdateTrayIcon()
    {
        if (_tray is null) return;
        bool signed = Auth.IsSignedIn;
        if (_trayAuthedShown == signed) return;       // NotifyIcon.Icon assignment re-draws cost ms — only on a sign-in flip
        _trayAuthedShown = signed;
        // A failed icon set is not retried until the next sign-in flip, because the shown flag is
        // already updated.
        try { _tray.Icon = IconResources.TrayIcon(signed); } catch { }
    }

    private void UpdateTrayText()
    {
        if (_tray is null) return;
        var lines = new List<string>();
        var acct = Auth.Profile?.Email;
        if (!string.IsNullOrEmpty(acct)) lines.Add(acct!);
        // Counts enabled mailboxes only, and reports running only when both the IMAP and SMTP
        // listeners run.
        lines.Add(Loc.F("L_Tray_TipMailboxes", Cfg.Mailboxes.Count(m => m.Enabled),
            Proxy.ImapRunning && Proxy.SmtpRunning ? Loc.T("L_Status_Running") : Loc.T("L_Status_Stopped")));
        if (AppEnv.IsControl)
            lines.Add(ServiceOnline ? Loc.T("L_Svc_TrayOnline") : Loc.T("L_Svc_TrayOffline"));
        lines.Add(Loc.F("L_Tray_TipVersion", Version));
        var text = string.Join("\n", lines);
        // NotifyIcon.Text has a 127-char hard limit.
        _tray.Text = text.Length > 127 ? text[..127] : text;
    }

    // ---- Language / theme (live switch) --------------------------------------

    private long _remoteLogSeq;
    /// <summary>
    /// Set to 1 while a poll is running; set and cleared with Interlocked.
    /// </summary>
    private int _remoteBusy;
    /// <summary>
    /// Set to 1 while a refresh is queued.
    /// </summary>
    private int _refreshQueued;
    /// <summary>
    /// TickCount64 milliseconds at the last refresh.
    /// </summary>
    private long _lastRefreshTicks;

    // ---- service-mode / control-panel state --------------
    public ServicePipeServer? Pipe { get; private set; }
    public ServiceUpdater? Updater { get; private set; }
    public bool ServiceOnline { get; private set; }
    public string ServiceProblem { get; private set; } = "";
    public SvcStatus? ServiceStatus { get; private set; }
    /// <summary>Service mode: the worker wires the process recycle the updater needs after a swap.</summary>
    public static Action? ServiceStopRequested { get; set; }
    /// <summary>
    /// The Local\ namespace scopes these names to the current Windows session, so each session can
    /// run one copy.
    /// </summary>
    private const string MutexName = @"Local\ObsaRex.SingleInstance";
    private const string EventName = @"Local\ObsaRex.Show";
    private DispatcherTimer? _remoteTimer;

    /// <summary>
    /// Any value other than Light or Dark follows Windows.
    /// </summary>
    private bool ResolveDark() => Cfg.Theme switch
    {
        ThemeMode.Light => false,
        ThemeMode.Dark => true,
        _ => ThemeHelper.IsSystemDark(),
    };

    public void ApplyLanguage(string lang)
    {
        Cfg.Language = lang;
        SaveConfig();
        LanguageHelper.Apply(lang);
        RebuildTray();   // snapshot menu/tooltip copy is rebuilt with the new language
        RefreshUi();
    }

    public void ApplyThemeMode(ThemeMode mode)
    {
        Cfg.Theme = mode;
        SaveConfig();
        ApplyResolvedTheme();
    }

    private void ApplyResolvedTheme()
    {
        bool dark = ResolveDark();
        IsDark = dark;
        ThemeHelper.Apply(this, dark);
        if (_main is not null) ThemeHelper.ApplyDarkTitleBar(_main, dark);
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Only System mode follows Windows; a fixed Light or Dark setting ignores these events.
        if (Cfg.Theme != ThemeMode.System) return;
        if (e.Category != UserPreferenceCategory.General &&
            e.Category != UserPreferenceCategory.VisualStyle &&
            e.Category != UserPreferenceCategory.Color) return;
        // SystemEvents raises this off the UI thread. General also fires for unrelated changes, so
        // the compare below skips reapplying an unchanged theme.
        Dispatcher.Invoke(() =>
        {
            if (ThemeHelper.IsSystemDark() == IsDark) return;
            ApplyResolvedTheme();
        });
    }

    /// <summary>
    /// Collapses bursts of refresh requests into at most one UI refresh per 250 ms. The
    /// delayed refresh renders the CURRENT state, so the last change is always reflected.
    /// </summary>
    private void RequestRefresh()
    {
        // While one refresh is queued, further requests are dropped; the queued refresh reads the
        // current state when it runs.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        // Wait is whatever remains of the 250 ms window since the last refresh. A refresh 100 ms
        // ago gives 150 ms; one 400 ms ago gives a negative value, clamped to 0, so the refresh
        // runs at once.
        long wait = 250 - (Environment.TickCount64 - Interlocked.Read(ref _lastRefreshTicks));
        _ = Task.Delay((int)Math.Max(0, wait)).ContinueWith(_ =>
            Dispatcher.InvokeAsync(() =>
            {
                // Cleared before RefreshUi, so a change made during the refresh queues another one
                // instead of being lost.
                Volatile.Write(ref _refreshQueued, 0);
                Interlocked.Exchange(ref _lastRefreshTicks, Environment.TickCount64);
                RefreshUi();
            }));
    }

    private void RefreshUi()
    {
        _main?.RefreshView();
        UpdateTrayIcon();
        UpdateTrayText();
    }

    private void ShowMain()
    {
        if (_main is null)
        {
            _main = new MainWindow();
            // Clearing the field on close makes the next ShowMain build a new window.
            _main.Closed += (_, _) => _main = null;
        }
        _main.Show();
        // Restores a minimized window before activating it.
        _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    private void ExitApp()
    {
        AppLogger.Info("Shutting down…");
        _tokenTimer?.Stop();
        _remoteTimer?.Stop();
        Pipe?.Stop();
        try { Proxy.Stop(); } catch { }
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        Shutdown();
    }

    private void OnExit(object? sender, ExitEventArgs e)
    {
        // Detaches from the static SystemEvents event.
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        // OnExit also follows the duplicate-instance Shutdown in OnStartup, which runs before
        // BuildEngine, so Proxy and the tray can still be null here.
        try { Proxy?.Stop(); } catch { }
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
    }
}
