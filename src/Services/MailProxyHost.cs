/*
 * Exposes mail stored behind a Graph-backed service as local IMAP, POP3 and SMTP listeners,
 * together with an SMTP relay gateway, an outbound queue and a notice board that it builds in its
 * constructor. In host mode, Start runs RelaySync and then StartServers, which creates one IMAP
 * server, one POP3 server and one SMTP server per distinct SMTP or relay port. In passive mode, no
 * listener is opened; ApplyRemote stores a SvcStatus snapshot, and the running, session, port and
 * error properties read that snapshot instead of local servers. Settings changes are saved through
 * ConfigStore and mostly end in Restart. Every child's change notification is funnelled into the
 * single Changed event.
 */
using System.Collections.Concurrent;
using System.Net;
using ObsaRex.Models;
using ObsaRex.Services.Graph;
using ObsaRex.Services.Proxy;

namespace ObsaRex.Services;

/// <summary>Composition root der IMAP-/POP3-/SMTP-Fassaden über Graph.
/// HOST-Modus: eigene Server und Listener.
/// PASSIV-Modus: KEIN Listener, der Stand kommt vom Dienst.</summary>
public sealed class MailProxyHost : Proxy.IProxyContext
{
    public GraphMailService Graph { get; }
    /// <summary>
    /// Set only at construction; when true, Start and Stop never touch listeners and the status
    /// comes from ApplyRemote.
    /// </summary>
    public bool Passive { get; init; }

    /// <summary>
    /// Single aggregate notification with no payload, raised by this class and forwarded from the
    /// relay, notices, outbox and every server it creates.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// A remote snapshot, once present, wins; otherwise the local IMAP server decides, and no
    /// server means false.
    /// </summary>
    public bool ImapRunning => _remote is { } r ? r.ImapRunning : _imap?.Running ?? false;
    /// <summary>
    /// True when any SMTP server in the local list runs; an empty list gives false.
    /// </summary>
    public bool SmtpRunning => _remote?.SmtpRunning ?? _smtps.Any(s => s.Running);
    public bool Pop3Running => _remote is { } r ? r.Pop3Running : _pop3?.Running ?? false;
    public int ImapSessions => _remote is { } r ? r.ImapSessions : _imap?.ActiveSessions ?? 0;
    /// <summary>
    /// Sum over every local SMTP server, one per port.
    /// </summary>
    public int SmtpSessions => _remote?.SmtpSessions ?? _smtps.Sum(s => s.ActiveSessions);
    public int Pop3Sessions => _remote is { } r ? r.Pop3Sessions : _pop3?.ActiveSessions ?? 0;

    public IReadOnlyList<int> ImapPorts
    {
        get
        {
            // A snapshot with a null port list falls through to the local server, which
            // contributes its port only while running.
            if (_remote?.ImapPorts is { } remote) return remote;
            if (_imap is not { Running: true }) return Array.Empty<int>();
            return new[] { _imap.Port };
        }
    }

    /// <summary>
    /// Only SMTP servers that actually bound are listed, so a busy port is absent here.
    /// </summary>
    public IReadOnlyList<int> SmtpPorts
        => _remote?.SmtpPorts ?? _smtps.Where(s => s.Running).Select(s => s.Port).ToList();

    public IReadOnlyList<int> Pop3Ports
    {
        get
        {
            if (_remote?.Pop3Ports is { } remote) return remote;
            if (_pop3 is not { Running: true }) return Array.Empty<int>();
            return new[] { _pop3.Port };
        }
    }

    /// <summary>
    /// One server per port, filled by StartServers and emptied by StopServers.
    /// </summary>
    private readonly List<SmtpGraphServer> _smtps = new();
    /// <summary>
    /// In passive mode, its remote usage is overwritten from each snapshot in ApplyRemote.
    /// </summary>
    public NetworkSeats Seats { get; } = new();

    public RelayPolicy Relay { get; }
    /// <summary>Im Netz freigegebene Ports der laufenden Listener.</summary>
    public IReadOnlyList<int> ExposedPorts
    {
        get
        {
            // Example: IMAP 993 and SMTP 587 both running with network listening, plus relay 25 on
            // loopback only, gives [587, 993]; Distinct keeps a port listed once even if two
            // servers report it.
            if (_remote != null) return _remote.ExposedPorts;
            var ports = new List<int>();
            if (_imap is { Running: true, ListenOnNetwork: true }) ports.Add(_imap.Port);
            if (_pop3 is { Running: true, ListenOnNetwork: true }) ports.Add(_pop3.Port);
            ports.AddRange(_smtps.Where(s => s.Running && s.ListenOnNetwork).Select(s => s.Port));
            return ports.Distinct().OrderBy(x => x).ToList();
        }
    }
    /// <summary>Belegter Port mit seiner Verwendung.</summary>
    public sealed record PortInfo(int Port, string Usage, bool OnNetwork);
    /// <summary>Belegte Ports der laufenden Listener mit ihrer Verwendung.</summary>
    public IReadOnlyList<PortInfo> PortsInUse
    {
        get
        {
            if (_remote != null)
                return _remote.PortsInUse.Select(p => new PortInfo(p.Port, p.Usage, p.OnNetwork)).ToList();
            // A relay port that is also a configured SMTP port produces two claims from the same
            // server; grouping merges them.
            var claims = new List<(int port, string usage, bool onNet)>();
            if (_imap is { Running: true }) claims.Add((_imap.Port, "IMAP", _imap.ListenOnNetwork));
            if (_pop3 is { Running: true }) claims.Add((_pop3.Port, "POP3", _pop3.ListenOnNetwork));
            foreach (var s in _smtps.Where(s => s.Running))
            {
                if (_cfg.SmtpPorts.Contains(s.Port)) claims.Add((s.Port, "SMTP", s.ListenOnNetwork));
                if (s.Relay != null) claims.Add((s.Port, "Relay", s.ListenOnNetwork));
            }
            // Example: port 25 in both SmtpPorts and Relay.Ports, listening on the network,
            // becomes PortInfo(25, "SMTP · Relay", true); OnNetwork is true if any claim for the
            // port is.
            return claims.GroupBy(x => x.port)
                .Select(g => new PortInfo(g.Key, string.Join(" · ", g.Select(x => x.usage).Distinct()),
                    g.Any(x => x.onNet)))
                .OrderBy(p => p.Port).ToList();
        }
    }
    /// <summary>Befehl, der die im Netz freigegebenen Ports in der Firewall öffnet.</summary>
    public string RelayFirewallCommand => NetInfo.FirewallCommand(ExposedPorts, "ObsaRex");
    /// <summary>Anzeige-Host für Client-Einstellungen: Postfach-Server
    /// nur lokal → „localhost"; im Netz → Rechnername.</summary>
    public string ServerAddressText
        => MailboxesOnNetwork ? Environment.MachineName : "localhost";
    public bool TlsEnabled => _cfg.UseTls;
    /// <summary>Postfach-Server erreichbar: ab LAN oder per Allowliste.</summary>
    public bool MailboxesOnNetwork =>
        _cfg.Access.Scope is AccessScope.Lan
        || (_cfg.Access.Scope is AccessScope.AllowList && _cfg.Access.AllowedIps.Count > 0);
    /// <summary>Gateway im Netz erreichbar.</summary>
    public bool GatewayOnNetwork => Relay.AllowsNetwork;
    /// <summary>Freigegebene Ports ohne passende Firewall-Eingangsregel (leer =
    /// kein Befund).</summary>
    public IReadOnlyList<int> FirewallMissingPorts =>
        ExposedPorts.Count > 0 ? FirewallInfo.MissingInbound(ExposedPorts) : Array.Empty<int>();
    private string _lastImapError = "";
    private string _lastSmtpError = "";
    /// <summary>
    /// The snapshot's text wins unless it is null; the private setter only writes the local field,
    /// so in passive mode ReportError changes nothing visible.
    /// </summary>
    public string LastImapError { get => _remote?.LastImapError ?? _lastImapError; private set => _lastImapError = value; }
    public string LastSmtpError { get => _remote?.LastSmtpError ?? _lastSmtpError; private set => _lastSmtpError = value; }
    /// <summary>
    /// Unlike the error texts, a null LastActivity in the snapshot is returned as null rather than
    /// falling back to the local value.
    /// </summary>
    public DateTime? LastActivity { get => _remote is { } r ? r.LastActivity : _lastActivity; private set => _lastActivity = value; }

    private readonly AppConfig _cfg;
    private readonly AuthService _auth;
    private ImapGraphServer? _imap;
    private Pop3GraphServer? _pop3;
    /// <summary>
    /// Assigned only in ApplyRemote and never reset to null in this class.
    /// </summary>
    private SvcStatus? _remote;
    private DateTime? _lastActivity;
    /// <summary>
    /// Keeps Outbox.Start to a single call across any number of Restart cycles.
    /// </summary>
    private bool _outboxStarted;

    /// <summary>
    /// Every child's Changed is forwarded to this Changed. The outbox may send only while a profile
    /// is signed in and the address matches an enabled mailbox case-insensitively; a successful
    /// send is recorded as SMTP activity.
    /// </summary>
    public MailProxyHost(AppConfig cfg, AuthService auth)
    {
        _cfg = cfg;
        _auth = auth;
        Graph = new GraphMailService(auth.GetAccessTokenAsync);
        Relay = new RelayPolicy(OnRelayEvent);
        Relay.DevicesChanged += () => Changed?.Invoke();
        Notices = new NoticeBoard();
        Notices.Changed += () => Changed?.Invoke();
        Outbox = new OutboundQueue(Graph, Notices, OnRelayEvent, addr => ReportSuccess("SMTP", addr))
        { CanSend = addr => _auth.Profile != null &&
            _cfg.Mailboxes.Any(m => m.Enabled
                && m.Address.Equals(addr, StringComparison.OrdinalIgnoreCase)) };
        Outbox.Changed += () => Changed?.Invoke();
        // Bei Anmeldung die wartende Ausgangswarteschlange sofort anstoßen.
        var wasSigned = auth.IsSignedIn;
        // The captured wasSigned flag makes Kick fire only on a signed-out to signed-in
        // transition, not on every auth change.
        auth.Changed += () =>
        {
            var signed = auth.IsSignedIn;
            if (signed && !wasSigned) Outbox.Kick();
            wasSigned = signed;
        };
        // Runs before any server exists, so ValidateLocal always finds a protected password for
        // the mailboxes present at startup.
        EnsureMailboxPasswords();
    }

    public OutboundQueue Outbox { get; }
    public NoticeBoard Notices { get; }
    public bool HasAccount => _auth.Profile != null;

    /// <summary>Von außen gesetzte Lizenzprüfung.</summary>
    public Func<bool>? LicenseGate { get; set; }

    /// <summary>Server gesperrt, solange die Lizenzprüfung dies meldet.</summary>
    public bool LicenseBlocked => LicenseGate?.Invoke() ?? false;

    // ---------------- Relay --------------

    private void OnRelayEvent(RelayEvent e) => Relay.Track(e);

    /// <summary>Die aktuelle Konfiguration.</summary>
    public AppConfig Config => _cfg;

    public bool IsSignedIn => _auth.IsSignedIn;
    public string? AccountEmail => _auth.Profile?.Email;

    // ---------------- eigene Postfächer: lokales Passwort (dauerhaft) ----------

    public string PasswordFor(Mailbox m)
        => LocalSecret.Unprotect(m.PasswordProtected) ?? SetPassword(m, LocalSecret.Generate(12));

    /// <summary>
    /// Saves the whole config immediately and returns the plain text so the caller can display it;
    /// PasswordFor also uses it when Unprotect yields null.
    /// </summary>
    private string SetPassword(Mailbox m, string plain)
    {
        m.PasswordProtected = LocalSecret.Protect(plain);
        ConfigStore.Save(_cfg);
        return plain;
    }

    /// <summary>
    /// ValidateLocal reads the stored value on every login, so the old password is rejected from
    /// the next attempt on.
    /// </summary>
    public string RegeneratePassword(Mailbox m)
    {
        var pwd = SetPassword(m, LocalSecret.Generate(12));
        AppLogger.Info($"[CONFIG] {m.Address}: local password regenerated.");
        Changed?.Invoke();
        return pwd;
    }

    /// <summary>
    /// The legacy global password is decoded once and given to every mailbox lacking its own;
    /// without it, each such mailbox gets a fresh random one. The config is saved only if something
    /// was filled in.
    /// </summary>
    private void EnsureMailboxPasswords()
    {
        var legacy = LocalSecret.Unprotect(_cfg.LocalPasswordProtected);
        var dirty = false;
        foreach (var m in _cfg.Mailboxes)
        {
            if (string.IsNullOrEmpty(m.PasswordProtected))
            {
                // Altbestand: das frühere lokale Gesamtpasswort übernehmen,
                // sonst ein zufälliges.
                m.PasswordProtected = LocalSecret.Protect(legacy ?? LocalSecret.Generate(12));
                dirty = true;
            }
        }
        if (dirty) ConfigStore.Save(_cfg);
    }

    // ---------------- Lebenszyklus (HOST) ---------------------

    public void Start()
    {
        // Only refreshes observers, because in passive mode another process owns the listeners.
        if (Passive) { Changed?.Invoke(); return; } // lebt im Dienst
        // Relay zuerst, damit die SMTP-Fassade des Relay-Ports es schon kennt.
        RelaySync();
        // StartServers stops any existing servers first, so calling Start twice does not
        // double-bind ports.
        StartServers();
        if (!_outboxStarted)
        {
            _outboxStarted = true;
            Outbox.Start();
        }
    }

    /// <summary>
    /// In passive mode, this returns without raising Changed; the relay is marked stopped after its
    /// SMTP listeners are closed.
    /// </summary>
    public void Stop()
    {
        if (Passive) return; // der Dienst stoppt, nicht die offene Oberfläche
        StopServers();
        Relay.Running = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// In passive mode, this reduces to a Changed notification from Start.
    /// </summary>
    public void Restart() { Stop(); Start(); }

    /// <summary>
    /// Lan admits only private addresses and AllowList checks the configured list; any other scope
    /// returns null, meaning no remote filter.
    /// </summary>
    private Func<IPAddress, bool>? MailboxAdmit() => _cfg.Access.Scope switch
    {
        AccessScope.Lan => a => NetInfo.IsPrivate(a),
        AccessScope.AllowList => a => NetInfo.IsAllowed(a, _cfg.Access.AllowedIps),
        _ => null,
    };

    private void StartServers()
    {
        StopServers();
        var admit = MailboxAdmit();
        var mboxNet = MailboxesOnNetwork;
        _imap = new ImapGraphServer(this) { UseTls = _cfg.UseTls, ListenOnNetwork = mboxNet, AdmitRemote = admit };
        _imap.Changed += () => Changed?.Invoke();
        // Start returns the port actually bound; a different non-zero port is persisted, e.g.
        // configured 1143 but bound 1144 saves 1144, while 0 leaves the config as is.
        var bound = _imap.Start(_cfg.ImapPort);
        if (bound != 0 && bound != _cfg.ImapPort)   // auf anderen Port ausgewichen
        {
            _cfg.ImapPort = bound;
            ConfigStore.Save(_cfg);
        }

        _pop3 = new Pop3GraphServer(this) { UseTls = _cfg.UseTls, ListenOnNetwork = mboxNet, AdmitRemote = admit };
        _pop3.Changed += () => Changed?.Invoke();
        // Unlike IMAP, the POP3 bind result is not written back to the config.
        _pop3.Start(_cfg.Pop3Port);

        // EIN SMTP-Dienst pro Port: die gewählten SMTP-Ports plus die Relay-Ports.
        var relayOn = Relay.Enabled;
        // With the relay disabled, relay ports are not opened at all.
        var relayPorts = relayOn ? _cfg.Relay.Ports.ToHashSet() : new HashSet<int>();
        // Example: SmtpPorts [587] with relay ports [25, 587] gives servers on 25 and 587, both
        // flagged for relay.
        var smtpPorts = _cfg.SmtpPorts.Concat(relayPorts).Distinct().OrderBy(p => p).ToList();
        Func<IPAddress, bool>? relayAdmit = relayOn ? Relay.IsAllowed : null;
        // Both lists are rebuilt below from the servers just started.
        Relay.Bindings.Clear();
        Relay.Failed.Clear();
        foreach (var port in smtpPorts)
        {
            var forRelay = relayPorts.Contains(port);
            Func<IPAddress, bool>? portRelayAllow = forRelay ? relayAdmit : null;
            // AdmitRemote is null when neither filter exists; otherwise an address passes if
            // either the mailbox scope or the relay allowlist accepts it. Beyond-plan checks and
            // the Relay reference are only set on relay ports.
            var s = new SmtpGraphServer(this)
            {
                UseTls = _cfg.UseTls,
                // Gateway-Netzfreigabe nur auf Relay-Ports: auf dem SMTP-Port
                // würde sie SMTP-AUTH aus dem Netz ans Postfach-Kennwort
                // lassen.
                ListenOnNetwork = mboxNet || (GatewayOnNetwork && forRelay),
                IsGatewayDevice = portRelayAllow,
                IsGatewayBeyondPlan = forRelay && relayOn ? Relay.IsBeyondPlan : null,
                AdmitRemote = admit is null && portRelayAllow is null
                    ? null : a => admit?.Invoke(a) == true || portRelayAllow?.Invoke(a) == true,
                Relay = forRelay ? Relay : null,
            };
            s.Changed += () => Changed?.Invoke();
            s.Start(port);
            _smtps.Add(s);
            if (forRelay)
            {
                // A server that failed to bind is recorded as busy. A network-listening relay
                // advertises every local IPv4 address, and otherwise only the loopback address.
                if (!s.Running) Relay.Failed.Add((s.BindAddress, port, "port busy"));
                else if (Relay.AllowsNetwork && s.ListenOnNetwork)
                    foreach (var a in NetInfo.LocalIPv4())
                        Relay.Bindings.Add((a.ToString(), s.Port));
                else
                    Relay.Bindings.Add(("127.0.0.1", s.Port));
            }
        }
        // The relay counts as running only if enabled and at least one binding exists, which is
        // false when every relay port is busy or no local IPv4 address was found.
        Relay.Running = relayOn && Relay.Bindings.Count > 0;
        Changed?.Invoke();
    }

    /// <summary>
    /// Nulling the fields makes the status properties report not running and empty ports.
    /// </summary>
    private void StopServers()
    {
        _imap?.Stop();
        _imap = null;
        _pop3?.Stop();
        _pop3 = null;
        foreach (var s in _smtps) s.Stop();
        _smtps.Clear();
    }

    private void RelaySync()
    {
        var r = _cfg.Relay;
        // Absender: das gewählte Postfach, sonst das eigene, sonst das erste
        // aktive Postfach.
        var from = _cfg.Mailboxes.FirstOrDefault(m => m.Enabled && m.Address.Equals(r.FromMailbox, StringComparison.OrdinalIgnoreCase));
        // The fallback sender is chosen only while the relay is enabled. The senders list below
        // matches the configured FromMailbox address, not this fallback. The gateway is configured
        // active only when enabled, with at least one port, and not disabled by PolicyStore.
        if (from == null && r.Enabled)
        {
            from = _cfg.Mailboxes.FirstOrDefault(m => m.Enabled && m.Kind == MailboxKind.Own)
                   ?? _cfg.Mailboxes.FirstOrDefault(m => m.Enabled);
            if (from != null)
                AppLogger.Warn($"[RELAY] Sender «{r.FromMailbox}» is not available — sending from {from.Address}.");
        }
        // Gateway-Postfächer: aktiv und freigegeben, das Absender-Postfach ist
        // immer dabei.
        var senders = _cfg.Mailboxes
            .Where(m => m.Enabled && (r.SenderMailboxes.Contains(m.Address, StringComparer.OrdinalIgnoreCase)
                || m.Address.Equals(r.FromMailbox, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Per Richtlinie abgeschaltetes Gateway bleibt aus.
        Relay.Configure(r.Enabled && r.Ports.Count > 0 && !PolicyStore.GatewayDisabled,
            from, senders, r.AllowedIps);
    }

    /// <summary>Relay-Einstellungen speichern und den Listener mit den neuen
    /// Werten anwenden (Port-Änderung = Listener-Neustart).</summary>
    public void UpdateRelay(bool enabled, string fromMailbox,
        List<string> senderMailboxes, List<int> ports, List<string> allowedIps)
    {
        // The caller's lists are stored as given, then saved, logged, and applied through Restart
        // so port changes rebind.
        _cfg.Relay.Enabled = enabled;
        _cfg.Relay.FromMailbox = fromMailbox;
        _cfg.Relay.SenderMailboxes = senderMailboxes;
        _cfg.Relay.Ports = ports;
        _cfg.Relay.AllowedIps = allowedIps;
        ConfigStore.Save(_cfg);
        AppLogger.Info($"[RELAY] Settings saved: enabled={enabled}, from={fromMailbox}, senders={senderMailboxes.Count}, " +
                       $"ports={string.Join(",", ports)}, allow={allowedIps.Count}.");
        Restart();
    }

    /// <summary>Zugriff auf die Postfach-Server festlegen und die Server
    /// neu starten.</summary>
    public void UpdateAccess(AccessScope scope, List<string> allowedIps)
    {
        // Restart rebuilds MailboxAdmit and the network flags from the new scope.
        _cfg.Access.Scope = scope;
        _cfg.Access.AllowedIps = allowedIps;
        ConfigStore.Save(_cfg);
        AppLogger.Info($"[ACCESS] Mailbox servers scope={scope}, allow={allowedIps.Count}.");
        Restart();
    }

    /// <summary>Konto gewechselt oder Konfiguration neu eingelesen.</summary>
    public event Action? AccountSwitched;

    public void SwitchAccount(string email)
    {
        // A null or blank email means sign out; comparison is on trimmed lowercase text.
        var target = (email ?? "").Trim().ToLowerInvariant(); // leer = abmelden
        var current = (_cfg.ActiveAccount ?? "").Trim().ToLowerInvariant();
        if (target == current) return;

        // Einstellungen des bisherigen Kontos ablegen.
        if (current.Length > 0)
        {
            // Stashing and then clearing keeps an account's settings in exactly one place, either
            // the active fields or the Accounts dictionary; an existing stash under the same key
            // is overwritten.
            _cfg.Accounts[current] = new AccountSettings { Mailboxes = _cfg.Mailboxes, Relay = _cfg.Relay };
            _cfg.Mailboxes = new();
            _cfg.Relay = new RelayConfig();
        }
        // Gespeicherte Einstellungen des neuen Kontos wieder einspielen.
        var key = _cfg.Accounts.Keys.FirstOrDefault(k => string.Equals(k, target, StringComparison.OrdinalIgnoreCase));
        // Keys are looked up case-insensitively. Without a stash the new account starts empty,
        // except on a first sign-in with no current account, where existing mailboxes stay.
        if (target.Length > 0 && key != null)
        {
            var s = _cfg.Accounts[key];
            _cfg.Accounts.Remove(key);
            _cfg.Mailboxes = s.Mailboxes ?? new();
            _cfg.Relay = s.Relay ?? new RelayConfig();
        }

        _cfg.ActiveAccount = target;
        ConfigStore.Save(_cfg);
        AppLogger.Info(target.Length > 0
            ? $"[CONFIG] Settings of {target}: {_cfg.Mailboxes.Count} mailbox(es), gateway {(_cfg.Relay.Enabled ? "on" : "off")}."
            : $"[CONFIG] Signed out — mailboxes and gateway of {current} disconnected (kept for the next sign-in).");
        // Restart runs before AccountSwitched, so listeners reflect the new account when observers
        // react.
        Restart();
        AccountSwitched?.Invoke();
    }

    /// <summary>Das Postfach des angemeldeten Kontos als eigenes an erster
    /// Stelle führen.</summary>
    public void EnsureOwnMailbox()
    {
        var email = _auth.Profile?.Email;
        if (string.IsNullOrEmpty(email)) return;
        // Switching first ensures the own-mailbox check below runs against the account's restored
        // list.
        SwitchAccount(email); // bringt die Einstellungen des Kontos mit

        var own = _cfg.Mailboxes.FirstOrDefault(m => m.Kind == MailboxKind.Own);
        // An own mailbox with another address is replaced by a new one inserted at index 0, which
        // then gets a password.
        if (own != null && own.Address.Equals(email, StringComparison.OrdinalIgnoreCase)) return;
        if (own != null) _cfg.Mailboxes.Remove(own); // alte Adresse
        _cfg.Mailboxes.Insert(0, new Mailbox { Address = email, Kind = MailboxKind.Own });
        ConfigStore.Save(_cfg);
        EnsureMailboxPasswords();
        Changed?.Invoke();
    }

    /// <summary>
    /// Same checks as AddShared without any side effect.
    /// </summary>
    public bool CanAddShared(string address)
    {
        address = address.Trim();
        return IsEmail(address) && !_cfg.Mailboxes.Any(m =>
            m.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
    }

    public bool AddShared(string address, bool fromPolicy = false)
    {
        address = address.Trim();
        // Duplicates are detected case-insensitively after trimming, and the call returns false
        // without changes.
        if (!IsEmail(address) || _cfg.Mailboxes.Any(m => m.Address.Equals(address, StringComparison.OrdinalIgnoreCase)))
            return false;
        _cfg.Mailboxes.Add(new Mailbox { Address = address, Kind = MailboxKind.Shared, FromPolicy = fromPolicy });
        ConfigStore.Save(_cfg);
        AppLogger.Info($"[CONFIG] Shared mailbox added{(fromPolicy ? " by policy" : "")}: {address}.");
        // The new mailbox gets its password only after the first save, so the config may be saved
        // twice.
        EnsureMailboxPasswords();
        Changed?.Invoke();
        return true;
    }

    public void Remove(Mailbox m)
    {
        // wasFrom is captured before removal because RelaySync must know the removed mailbox was
        // the sender; no restart happens here.
        if (m.Kind == MailboxKind.Own) return; // eigenes Postfach lässt sich nicht entfernen
        var wasFrom = m.Address.Equals(_cfg.Relay.FromMailbox, StringComparison.OrdinalIgnoreCase);
        _cfg.Mailboxes.Remove(m);
        ConfigStore.Save(_cfg);
        AppLogger.Info($"[CONFIG] Shared mailbox removed{(m.FromPolicy ? " by policy" : "")}: {m.Address}.");
        Changed?.Invoke();
        // War es das Absenderpostfach des Relays: Absender neu abgleichen.
        if (wasFrom) RelaySync();
    }

    /// <summary>Einzelnes Postfach ein- oder ausschalten.</summary>
    public void SetEnabled(Mailbox m, bool enabled)
    {
        // Re-syncing when the sender mailbox changes lets RelaySync pick a fallback sender if it
        // was disabled.
        m.Enabled = enabled;
        ConfigStore.Save(_cfg);
        Changed?.Invoke();
        // Absenderpostfach geändert → Relay neu abgleichen.
        if (m.Address.Equals(_cfg.Relay.FromMailbox, StringComparison.OrdinalIgnoreCase)) RelaySync();
    }

    /// <summary>Lokale Anmeldung prüfen. <c>user</c> darf die volle Adresse
    /// oder nur der lokale Teil sein (wie im Mail-Programm angegeben).</summary>
    public Mailbox? ValidateLocal(string user, string password)
    {
        user = user.Trim();
        // A full-address match among enabled mailboxes takes precedence over the local-part
        // lookup.
        var m = _cfg.Mailboxes.FirstOrDefault(x => x.Enabled && x.Address.Equals(user, StringComparison.OrdinalIgnoreCase));
        if (m == null)
        {
            // Nur ein eindeutiger lokaler Teil wird akzeptiert.
            var byLocal = _cfg.Mailboxes.Where(x => x.Enabled
                && x.Address.Split('@')[0].Equals(user, StringComparison.OrdinalIgnoreCase)).ToList();
            // Example: user "info" with info@a and info@b both enabled finds two candidates and is
            // rejected.
            if (byLocal.Count != 1) return null;
            m = byLocal[0];
        }
        var stored = LocalSecret.Unprotect(m.PasswordProtected);
        // A password that cannot be unprotected rejects the login instead of matching.
        if (stored == null || !LocalSecret.Equal(password, stored)) return null;
        return m;
    }

    public void ReportError(string protocol, string message)
    {
        // Any protocol other than "IMAP", POP3 included, is recorded as the SMTP error.
        if (protocol == "IMAP") LastImapError = message; else LastSmtpError = message;
        Changed?.Invoke();
    }

    // ---------------- App-Sicht: Ports, Sitzungen, Aktivität -------------------

    /// <summary>Aktivität je Postfach.</summary>
    private readonly ConcurrentDictionary<string, MailboxActivity> _activity =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Aktivitätspuffer eines Postfachs; legt ihn bei Bedarf an.</summary>
    public MailboxActivity ActivityOf(string address) => _activity.GetOrAdd(address, _ => new MailboxActivity());

    // ------------- Status (Dienst ↔ App)

    public void FillStatus(SvcStatus s)
    {
        // Lists are copied with ToList so the snapshot does not share live collections with this
        // host.
        s.ImapRunning = ImapRunning; s.SmtpRunning = SmtpRunning; s.Pop3Running = Pop3Running;
        s.ImapSessions = ImapSessions; s.SmtpSessions = SmtpSessions; s.Pop3Sessions = Pop3Sessions;
        s.ImapPorts = ImapPorts.ToList(); s.SmtpPorts = SmtpPorts.ToList(); s.Pop3Ports = Pop3Ports.ToList();
        s.ExposedPorts = ExposedPorts.ToList();
        s.PortsInUse = PortsInUse.Select(p => new SvcPort(p.Port, p.Usage, p.OnNetwork)).ToList();
        s.LastImapError = LastImapError; s.LastSmtpError = LastSmtpError; s.LastActivity = LastActivity;
        s.OutboxCount = Outbox.Count; s.SeatsUsed = Seats.Used;
        s.Activity = _activity.Select(kv => new SvcActivity(kv.Key,
            kv.Value.Active,
            kv.Value.Last, kv.Value.LastProtocol)).ToList();
        s.RelayRunning = Relay.Running;
        // Successful bindings carry an empty error text.
        s.RelayBindings = Relay.Bindings.Select(b => new SvcBinding(b.Address, b.Port, "")).ToList();
        s.RelayFailed = Relay.Failed.Select(f => new SvcBinding(f.Address, f.Port, f.Error)).ToList();
        s.RelayDevices = Relay.Devices.Select(d => new SvcDevice(d.Ip, d.Name, d.Active, d.LastSeen, d.Problem, d.Rejected)).ToList();
    }

    /// <summary>PASSIV: den vom Dienst gelieferten Stand anwenden.</summary>
    public void ApplyRemote(SvcStatus s)
    {
        // From here on, the status getters read this snapshot.
        _remote = s;
        Outbox.RemoteCount = s.OutboxCount;
        Seats.RemoteUsed = s.SeatsUsed;
        Relay.ApplyRemote(s.RelayRunning,
            s.RelayBindings.Select(b => (b.Ip, b.Port, b.Error)),
            s.RelayFailed.Select(b => (b.Ip, b.Port, b.Error)),
            s.RelayDevices.Select(d => RelayPolicy.RemoteDevice(
                d.Ip, d.Name, d.Active, d.LastSeen, d.Problem, d.Rejected)));
        foreach (var a in s.Activity)
        {
            var ac = ActivityOf(a.Address);
            // Entries are updated in place, so references from ActivityOf stay valid.
            Interlocked.Exchange(ref ac.ActiveCount, a.Active);
            ac.Last = a.Last;
            ac.LastProtocol = a.LastProtocol;
        }
        // Vom Dienst nicht mehr geführte Postfächer verwerfen.
        foreach (var key in _activity.Keys.Except(s.Activity.Select(a => a.Address), StringComparer.OrdinalIgnoreCase).ToList())
            _activity.TryRemove(key, out _);
        Changed?.Invoke();
    }

    // -------------- gemeinsame Server (beide Seiten)

    /// <summary>Einstellungen, deren Änderung einen Neustart der Server verlangt.</summary>
    private static readonly HashSet<string> ListenerProps = new()
        { "ImapPort", "SmtpPorts", "Pop3Port", "UseTls", "Access", "Relay" };

    /// <summary>Geänderte Einstellungen der Konfiguration anwenden.</summary>
    public void ApplyConfigChange(IReadOnlyCollection<string> changed)
    {
        // Any listener-related key causes a full restart, and the Mailboxes branch is then
        // skipped; it runs only when no listener setting changed.
        if (changed.Any(ListenerProps.Contains))
        {
            AppLogger.Info("[SERVICE] Settings changed (" + string.Join(", ", changed) + ") — restarting the mail servers.");
            Restart();
        }
        else if (changed.Contains(nameof(AppConfig.Mailboxes)))
        {
            EnsureMailboxPasswords(); // neue Freigaben bekommen ein Passwort
            RelaySync(); // Absender neu abgleichen
            Changed?.Invoke();
        }
        // Raised for every call, even with an empty change set.
        AccountSwitched?.Invoke(); // Anzeige des aktiven Kontos aktualisieren
    }

    /// <summary>Konfiguration wurde ersetzt: Anzeige aktualisieren.</summary>
    public void RaiseConfigReplaced()
    {
        AccountSwitched?.Invoke(); // Anzeige des aktiven Kontos aktualisieren
        Changed?.Invoke();
    }

    public void SessionOpened(string protocol, Mailbox mailbox)
    {
        var a = ActivityOf(mailbox.Address);
        // Interlocked keeps the count consistent when sessions open and close on different
        // threads.
        Interlocked.Increment(ref a.ActiveCount);
        a.Last = DateTime.Now; a.LastProtocol = protocol;
        Changed?.Invoke();
    }
    public void SessionClosed(string protocol, Mailbox mailbox)
    {
        var a = ActivityOf(mailbox.Address);
        // A close without a matching open would go to -1 and is reset to 0.
        if (Interlocked.Decrement(ref a.ActiveCount) < 0) Interlocked.Exchange(ref a.ActiveCount, 0);
        Changed?.Invoke();
    }
    public void ReportSuccess(string protocol, string mailbox)
    {
        var a = ActivityOf(mailbox);
        a.Last = DateTime.Now; a.LastProtocol = protocol;
        // A success clears only the error text of its protocol group, non-IMAP clearing the SMTP
        // one, and stamps the overall last activity.
        if (protocol == "IMAP") LastImapError = ""; else LastSmtpError = "";
        LastActivity = DateTime.Now;
        Changed?.Invoke();
    }

    private static bool IsEmail(string s)
    {
        var len = s.Length;
        if (len <= 3 || len >= 256) return false;
        var at = s.IndexOf('@');
        return at > 0 && at < s.Length - 3 && s.IndexOf('.', at) > at + 1 && !s.Contains(' ');
    }

    public sealed class MailboxActivity
    {
        /// <summary>
        /// A field rather than a property, so Interlocked and Volatile can take it by reference;
        /// Active clamps any negative reading to 0.
        /// </summary>
        internal int ActiveCount;
        /// <summary>Laufende Protokoll-Sitzungen (nie negativ).</summary>
        public int Active => Math.Max(0, Volatile.Read(ref ActiveCount));
        /// <summary>Zeitpunkt der letzten Aktivität.</summary>
        public DateTime? Last { get; internal set; }
        /// <summary>Protokoll der letzten Aktivität (<c>"IMAP"</c>/<c>"SMTP"</c>/<c>"POP3"</c>).</summary>
        public string LastProtocol { get; internal set; } = "";
    }
}
