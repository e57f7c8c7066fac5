/*
 * Main window code-behind that keeps every page (mailboxes, relay gateway, backup, account,
 * settings, monitor, about) in step with the shared config, proxy, sign-in and license state
 * reached through App.Current. RefreshView is the central repaint. It is marshalled to the
 * dispatcher and called from the constructor, after account switches, around sign-in and after
 * language changes. Each Update method it runs only reads state and sets text, brushes and
 * visibility. Edits to the relay allowlist, sender list and mailbox access scope are collected in
 * observable collections and written back only through ApplyRelay and ApplyAccess. A 5-second
 * timer re-inspects the firewall while ports are exposed, and a 120 ms timer closes info popups
 * once the cursor leaves them. The logger, account-switch and timer hooks are undone on Closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Services.Export;
using ObsaRex.Services.Graph;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace ObsaRex;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>Порог группировки «своих/общих»: подписи групп появляются от 3 общих ящиков.</summary>
    private const int GroupFromShared = 3;

    /// <summary>Более компактная строка — от 5 общих ящиков.</summary>
    private const int CompactFromShared = 5;

    /// <summary>Фильтр на главной — только при 8+ ящиках всего.</summary>
    private const int SearchFromTotal = 8;

    /// <summary>
    /// Shorthand for the running application object; every config, proxy, auth and license read in
    /// this window goes through it, so these values are always read live and never cached here.
    /// </summary>
    private static App A => App.Current;

    // ---------- View models + view state ----------
    private readonly ObservableCollection<MailboxRowVM> _rows = new();
    /// <summary>
    /// Visible subset of _relayIps that is bound to the gateway chip list. RefreshIpChips fills it
    /// with the first IpChipsCollapsed entries while the list is collapsed, and with all entries
    /// otherwise.
    /// </summary>
    private readonly ObservableCollection<RelayIpVM> _relayIpView = new();
    /// <summary>
    /// Working copy of the gateway allowlist as edited on screen. Adding or removing a chip does
    /// not reach the proxy; only ApplyRelay sends it, from the enable toggle or the Save button.
    /// </summary>
    private readonly ObservableCollection<RelayIpVM> _relayIps = new();
    /// <summary>
    /// Checkbox rows for the additional sender mailboxes. RebuildRelaySenders rebuilds them each
    /// time and always leaves out the mailbox selected as the main sender.
    /// </summary>
    private readonly ObservableCollection<RelaySenderVM> _relaySenders = new();
    /// <summary>
    /// Both IP chip lists show this many chips while collapsed; from 9 entries on, a More/Less
    /// button appears and the rest stay hidden until it is pressed.
    /// </summary>
    private const int IpChipsCollapsed = 8;
    /// <summary>
    /// Expanded state of the gateway chip list; IpMore_Click flips it and RefreshIpChips reads it.
    /// </summary>
    private bool _ipExpanded;
    /// <summary>
    /// Raised while the constructor sets the initial combo selections from config, so Theme_Changed
    /// and Lang_Changed do not re-apply the values that were just loaded.
    /// </summary>
    private bool _suppressThemeEvents, _suppressLangEvents;
    /// <summary>
    /// _signingIn is true for the whole interactive sign-in; it disables the banner button and
    /// swaps the account links for a progress indicator. _consentNeeded keeps the last sign-in
    /// outcome of AdminConsentRequired so the consent banner shows while signed out.
    /// </summary>
    private bool _signingIn, _consentNeeded;
    /// <summary>Какие сторонние адреса выбраны в список отправителей. Хранится отдельно от
    /// чекбоксов списка — иначе перестройка списка при смене основного ящика сбрасывает выбор.</summary>
    private HashSet<string>? _relayChosen;
    /// <summary>
    /// Makes sure the Opened and Closed handlers of the sender popup are attached only once,
    /// although RebuildRelaySenders runs many times.
    /// </summary>
    private bool _relaySendersHooked;
    /// <summary>
    /// Firewall poll. The tick skips when an inspection is still running, when the window is hidden
    /// or minimized, or when no port is exposed.
    /// </summary>
    private readonly DispatcherTimer _fwPoll = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Re-entrancy guard for the async poll tick; without it a slow inspection could overlap the
    /// next 5-second tick.
    /// </summary>
    private bool _fwPolling;
    /// <summary>
    /// Button the open info popup belongs to. OpenInfo ignores a repeated request for the same
    /// anchor while its popup is open, so hovering does not reopen it.
    /// </summary>
    private FrameworkElement? _relayInfoAnchor;
    /// <summary>
    /// Consecutive watch ticks with the cursor outside both the popup and its anchor. Two misses in
    /// a row, about 240 ms, close the popup, which lets the cursor cross the small gap between
    /// button and popup.
    /// </summary>
    private int _relayInfoMiss;
    /// <summary>
    /// Cursor watch for whichever info popup is open; it stops itself once that popup is closed.
    /// </summary>
    private readonly DispatcherTimer _relayInfoWatch = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// The watch tick and the window-level close triggers (deactivate, move, scroll) are attached
    /// once, on the first OpenInfo.
    /// </summary>
    private bool _relayInfoWatchHooked;
    /// <summary>
    /// Popup currently shown, either the relay or the firewall one. OpenInfo closes it before
    /// opening another, so only one is open at a time.
    /// </summary>
    private Popup? _infoPopup;
    /// <summary>
    /// Content box of the open popup; the cursor test treats it together with the anchor as the
    /// area that keeps the popup open.
    /// </summary>
    private FrameworkElement? _infoBox;
    /// <summary>
    /// Working copy of the mailbox-port allowlist. Unlike the gateway list, every add and remove is
    /// sent to the proxy at once through ApplyAccess.
    /// </summary>
    private readonly ObservableCollection<RelayIpVM> _accessIps = new();
    /// <summary>
    /// Bound view of _accessIps, limited to IpChipsCollapsed entries unless _accessIpExpanded is
    /// set.
    /// </summary>
    private readonly ObservableCollection<RelayIpVM> _accessIpView = new();
    /// <summary>
    /// Starts true so that scope selections made while the window is built or InitAccessControls
    /// runs are not saved back as user changes.
    /// </summary>
    private bool _accessLoading = true;
    private bool _accessIpExpanded;
    /// <summary>
    /// Non-null only while an export runs; BackupCancel_Click cancels it, and the finally block of
    /// BackupStart_Click disposes it and resets it to null.
    /// </summary>
    private CancellationTokenSource? _backupCts;
    /// <summary>
    /// Token of the latest shared-mailbox probe. A new probe, or closing the add form, cancels the
    /// previous one so a late reply cannot overwrite the current status.
    /// </summary>
    private CancellationTokenSource? _sharedProbe;
    /// <summary>
    /// Tail of translated log lines, trimmed to LogTailLines by AppendHumanLine and shown joined in
    /// TxtLog.
    /// </summary>
    private readonly List<string> _humanLog = new();

    private static readonly char[] IpSeparators = { ' ', ',', ';', '\t', '\r', '\n' };

    /// <summary>Фильтр списка ящиков на главной (вид, не конфиг).</summary>
    private string _mailFilter = "";

    /// <summary>
    /// Order matters here: InitializeComponent creates the named controls, the settings controls
    /// are filled with change events suppressed, then the log, relay and access pages are loaded
    /// from config before the first RefreshView.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The title bar is themed once the native window handle exists, which happens in
        // SourceInitialized and not earlier in the constructor.
        SourceInitialized += (_, _) => ThemeHelper.ApplyDarkTitleBar(this, A.IsDark);

        MailboxList.ItemsSource = _rows;
        ChkAutostart.IsChecked = A.Cfg.Autostart;

        // The theme combo index follows its item order: 1 is Light, 2 is Dark, and any other mode
        // maps to 0.
        _suppressThemeEvents = true;
        CbTheme.SelectedIndex = A.Cfg.Theme switch { ThemeMode.Light => 1, ThemeMode.Dark => 2, _ => 0 };
        _suppressThemeEvents = false;

        _suppressLangEvents = true;
        // Index 0 stays selected when no item's Tag equals the configured language code.
        CbLang.SelectedIndex = 0;
        for (int i = 0; i < CbLang.Items.Count; i++)
        {
            // Only items that carry a string Tag are compared, so items without a language tag can
            // never match.
            if (CbLang.Items[i] is FrameworkElement { Tag: string tag } && tag == A.Cfg.Language)
            {
                CbLang.SelectedIndex = i;
                break;
            }
        }
        _suppressLangEvents = false;

        UpdateSettingsLabels();
        // Version.ToString(3) gives major.minor.build, for example "2.1.0"; the dash is shown when
        // the assembly reports no version.
        TxtVersion.Text = Loc.F("L_About_Version", Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "—");

        // The logger raises this from background threads; OnLogged hops to the dispatcher before
        // touching the text box.
        AppLogger.Logged += OnLogged;
        Closed += (_, _) => AppLogger.Logged -= OnLogged;
        // ApplyLogExpandState rebuilds the tail only when the log is expanded; the following
        // RebuildHumanLog fills it in either state.
        ApplyLogExpandState();
        RebuildHumanLog();

        // The chip list binds to the trimmed view, not to _relayIps itself, so collapsing never
        // removes entries from the working list.
        RelayIpList.ItemsSource = _relayIpView;
        InitRelayControls();
        // Аккаунт сменился: прокси перечитал конфиг, а список ящиков окно показывает само —
        // без этого остались бы ящики прежней учётки.
        // Like the logger event, it is removed on Closed, so the proxy does not keep a closed
        // window alive.
        Action onSwitched = () => Dispatcher.InvokeAsync(() =>
        {
            // Reloads the relay controls from the new account's config, which discards relay edits
            // that were not yet saved.
            InitRelayControls();
            // Результаты прошлого самотеста относятся к прежней учётке.
            if (!_selfTesting)
            {
                // Results are left alone during a running test because SelfTest_Click still adds
                // lines to them.
                SelfTestResults.Children.Clear();
                SelfTestResults.Visibility = Visibility.Collapsed;
            }
            // Account-switch notifications can arrive off the UI thread, which is why the whole
            // handler runs through Dispatcher.InvokeAsync.
            RefreshView();
        });
        A.Proxy.AccountSwitched += onSwitched;
        Closed += (_, _) => A.Proxy.AccountSwitched -= onSwitched;
        // The access scope is loaded before polling starts, because both the poll and the firewall
        // command read the selected scope.
        InitAccessControls();
        StartFirewallPolling();
        // First full paint. The handlers above only prepare controls, and RefreshView fills the
        // cards from the current state.
        RefreshView();
    }

    /// <summary>
    /// Brush is looked up when called; unlike SetResourceReference, a brush assigned this way does
    /// not follow a later theme switch until the element is updated again.
    /// </summary>
    private Brush Res(string key) => (Brush)Application.Current.Resources[key]!;

    // ---------- Caption buttons ----------
    // The window is never maximized: a maximize request is switched back to Normal.
    private void MainWindow_StateChanged(object sender, EventArgs e)
    {
        // Handled on StateChanged, so a maximize from a double-click or a system shortcut is
        // undone right after it happens.
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
    }

    /// <summary>
    /// Custom caption buttons; WindowState and Close behave the same as the system buttons.
    /// </summary>
    private void CaptionMinimize_Click(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CaptionClose_Click(object? sender, RoutedEventArgs e) => Close();

    // ---------- View refresh ----------

    public void RefreshView()
    {
        // Invoke, not BeginInvoke: a caller on a background thread waits until the repaint has
        // finished.
        Dispatcher.Invoke(() =>
        {
            UpdateAccountIdentity();
            UpdateLicense();
            UpdateSeats();
            UpdateIpLimitHint();
            UpdateMailboxes();
            UpdateSessionCard();
            UpdateServiceCard();
            UpdateServersCard();
            UpdateRelayDynamic();
            // Runs last so a policy that turns the gateway off unchecks the toggle after the relay
            // status has been drawn, and the enabled states it sets are not overwritten by earlier
            // steps.
            ApplyPolicyLocks();
        });
    }

    // ---------- Policy lockdown ----------

    internal static bool IsPolicyManaged(string n) => PolicyStore.IsManaged(n);

    /// <summary>
    /// Disables every setting that a policy manages and shows the notes that explain why; it is
    /// called on each RefreshView, so policy changes show up on the next repaint.
    /// </summary>
    private void ApplyPolicyLocks()
    {
        ChkAutostart.IsEnabled = !IsPolicyManaged("Autostart");
        CbTheme.IsEnabled = !IsPolicyManaged("Theme");
        CbLang.IsEnabled = !IsPolicyManaged("Language");
        CbAccessScope.IsEnabled = !IsPolicyManaged("AccessScope");
        AccessIpPanel.IsEnabled = !IsPolicyManaged("AllowedIps");
        // One shared note covers all five settings, so it appears when any one of them is managed.
        bool any = IsPolicyManaged("Autostart") || IsPolicyManaged("Theme") || IsPolicyManaged("Language") || IsPolicyManaged("AccessScope") || IsPolicyManaged("AllowedIps");
        PolicyNoteSettings.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        PolicyNoteSettingsText.Text = Loc.T("L_Policy_Settings");

        // With the gateway disabled by policy only the on-screen toggle is switched off; nothing
        // is written to config here, and UpdateRelayEditable greys out the relay fields.
        bool gwOff = PolicyStore.GatewayDisabled;
        TglRelayEnabled.IsEnabled = !gwOff;
        if (gwOff && TglRelayEnabled.IsChecked == true)
        {
            TglRelayEnabled.IsChecked = false;
            UpdateRelayEditable();
        }
        PolicyNoteRelay.Visibility = gwOff ? Visibility.Visible : Visibility.Collapsed;
        PolicyNoteRelayText.Text = Loc.T("L_Policy_Gateway");

        // Export blocked by policy disables the start button; BackupStart_Click also checks the
        // same flag in case it is called anyway.
        bool exp = PolicyStore.ExportDisabled;
        BtnBackupStart.IsEnabled = !exp;
        PolicyNoteBackup.Visibility = exp ? Visibility.Visible : Visibility.Collapsed;
        PolicyNoteBackupText.Text = Loc.T("L_Policy_Export");
    }

    /// <summary>
    /// Sign-in and consent banners on the mailbox page, followed by a full rebuild of the mailbox
    /// rows.
    /// </summary>
    private void UpdateMailboxes()
    {
        bool signedIn = A.Auth.IsSignedIn;
        SignInBanner.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // Three banner texts: the app is not configured; the session was lost, with the queue
        // count added when messages wait in the outbox; or a plain sign-in prompt.
        TxtSignInBanner.Text = !A.Auth.IsConfigured ? Loc.T("L_Mail_NotConfigured")
            : A.Auth.AuthLost ? Loc.T("L_Acc_ReloginNeeded") + (A.Proxy.Outbox.Count > 0 ? " " + Loc.F("L_Queue_WaitSignIn", A.Proxy.Outbox.Count) : "")
            : Loc.T("L_Mail_SignInDesc");
        // The banner button stays disabled while a sign-in is already running, so a second
        // interactive sign-in cannot start.
        BtnBannerSignIn.IsEnabled = A.Auth.IsConfigured && !_signingIn;
        // The consent banner shows only after a sign-in ended with AdminConsentRequired and no
        // profile is active yet.
        ConsentBanner.Visibility = _consentNeeded && !signedIn ? Visibility.Visible : Visibility.Collapsed;
        BtnAddShared.IsEnabled = signedIn; // shared addresses can only be probed online
        // Rows are rebuilt on each refresh, so a mailbox added or toggled elsewhere shows up the
        // next time RefreshView runs.
        RebuildMailboxRows();
    }

    /// <summary>Rows are rebuilt explicitly to allow group header rows.</summary>
    private void RebuildMailboxRows()
    {
        // Example: 2 own and 3 shared mailboxes give grouping on (3 ≥ GroupFromShared), compact
        // off (3 < 5) and no search box (5 total < 8).
        var mbs = A.Cfg.Mailboxes;
        int shared = mbs.Count(m => m.Kind == MailboxKind.Shared);
        bool grouping = shared >= GroupFromShared;
        bool compact = shared >= CompactFromShared;
        bool search = mbs.Count >= SearchFromTotal;
        MailSearchBox.Visibility = search ? Visibility.Visible : Visibility.Collapsed;
        // The filter is dropped whenever the search box is hidden, so leftover text cannot hide
        // rows after the count falls below 8.
        string filter = search ? _mailFilter.Trim() : "";
        // Rows are fully recreated and not updated in place, because headers and compact mode
        // depend on the whole list.
        _rows.Clear();
        bool ownHeader = false, sharedHeader = false;
        foreach (var m in mbs)
        {
            // Case-insensitive substring match on the address; "SALES" matches "sales@…".
            if (filter.Length > 0 && !m.Address.Contains(filter, StringComparison.OrdinalIgnoreCase))
                continue;
            bool isShared = m.Kind == MailboxKind.Shared;
            string? header = null;
            // Headers go on the first own row and on the first shared row in config order; rows
            // are never reordered, and filtered-out rows do not receive a header.
            if (grouping && !isShared && !ownHeader)
            {
                header = Loc.T("L_Mail_GroupOwn");
                ownHeader = true;
            }
            if (grouping && isShared && !sharedHeader)
            {
                // The shared header shows the count of all shared mailboxes, including those
                // hidden by the filter.
                header = Loc.F("L_Mail_GroupShared", shared);
                sharedHeader = true;
            }
            _rows.Add(new MailboxRowVM
            {
                Mailbox = m,
                KindText = Loc.T(isShared ? "L_Mail_KindShared" : "L_Mail_KindOwn") + (m.FromPolicy ? " · " + Loc.T("L_Mail_FromPolicy") : ""),
                Header = header ?? "",
                Compact = compact
            });
        }
        // The "no match" line appears only while a filter is active and hides every row, never for
        // an empty mailbox list.
        TxtMailNoMatch.Visibility = filter.Length > 0 && _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>VM-строка ящика: значок, адрес, вид ящика и подпись группы.</summary>
    public sealed class MailboxRowVM
    {
        /// <summary>
        /// Defaults to a blank mailbox so that bindings never see a null before init sets it.
        /// </summary>
        public Mailbox Mailbox { get; init; } = new();
        public string Address => Mailbox.Address;
        public bool IsShared => Mailbox.Kind == MailboxKind.Shared;
        /// <summary>
        /// Read live from the config object, so the row reflects Enabled as it is when the binding
        /// reads it.
        /// </summary>
        public bool Enabled => Mailbox.Enabled;
        /// <summary>Свой — конверт, общий — открытый конверт.</summary>
        public string Glyph => IsShared ? "\uE716" : "\uE715";
        public string KindText { get; init; } = "";
        /// <summary>Подпись группы над строкой — у первой строки блока.</summary>
        public string Header { get; init; } = "";
        /// <summary>
        /// Rows without a header collapse the header area, so only the first row of each group
        /// takes the extra height.
        /// </summary>
        public Visibility HeaderVisibility => Header.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>Сжатая строка: KindText уходит (группы и так разделяют свои/общие).</summary>
        public bool Compact { get; init; }
        /// <summary>
        /// Compact rows are 52 units tall instead of 68, and their bottom margin is 8 instead of
        /// 12.
        /// </summary>
        public double RowHeight => Compact ? 52 : 68;
        public Thickness RowMargin => Compact ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 0, 12);
        public Visibility KindVisibility => Compact ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Every keystroke rebuilds the rows; the filter lives only in this field and is never saved.
    /// </summary>
    private void MailSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text is normalised to "" so that Trim in RebuildMailboxRows always has a string to work
        // on.
        _mailFilter = MailSearchBox.Text ?? "";
        RebuildMailboxRows();
    }

    /// <summary>
    /// The row VM arrives through the button's Tag; other senders are ignored.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: MailboxRowVM row }) return;
        // Modal and owned by this window; the glyph is passed so the dialog can show the same icon
        // as the row.
        new MailboxEditWindow(row.Mailbox, row.Glyph) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Loads every relay control from config and replaces whatever was on screen; call it at start
    /// and after an account switch.
    /// </summary>
    private void InitRelayControls()
    {
        var r = A.Cfg.Relay;
        // Config may say enabled while a policy disables the gateway; the toggle then shows off.
        TglRelayEnabled.IsChecked = r.Enabled && !PolicyStore.GatewayDisabled;
        // Only the three ports 25, 587 and 2525 have checkboxes; any other port in config is not
        // shown here.
        ChkPort25.IsChecked = r.Ports.Contains(25);
        ChkPort587.IsChecked = r.Ports.Contains(587);
        ChkPort2525.IsChecked = r.Ports.Contains(2525);
        var addrs = A.Cfg.Mailboxes.Where(m => m.Enabled).Select(m => m.Address).ToList();
        CbRelayFrom.ItemsSource = addrs;
        // The saved main sender is kept only if it is still an enabled mailbox; otherwise the
        // first enabled address is used, or null when none is enabled.
        CbRelayFrom.SelectedItem = addrs.Contains(r.FromMailbox) ? r.FromMailbox : addrs.FirstOrDefault();
        // Senders are rebuilt after the main mailbox has been chosen, because the main one is
        // excluded from the sender list.
        RebuildRelaySenders(addrs);
        // The allowlist chips are reloaded from config, which drops any chips that were added but
        // not saved.
        _relayIps.Clear();
        foreach (var a in r.AllowedIps)
            _relayIps.Add(new RelayIpVM { Ip = a });
        // RefreshIpChips also updates the limit hint and the firewall command, so those stay
        // consistent with the reloaded list.
        RefreshIpChips();
        UpdateFirewallCmd();
        UpdateRelayEditable();
    }

    /// <summary>
    /// Relay page parts that change at run time: the sender choices, the listening status, failed
    /// bindings, firewall warning and the list of devices.
    /// </summary>
    private void UpdateRelayDynamic()
    {
        var addrs = A.Cfg.Mailboxes.Where(m => m.Enabled).Select(m => m.Address).ToList();
        // Rebuild only when the set changed: resetting ItemsSource/SelectedItem on every refresh
        // collapses the dropdown the user may have just opened.
        if (CbRelayFrom.ItemsSource is not List<string> prev || !prev.SequenceEqual(addrs))
        {
            // Example: the enabled list changes from [a, b] to [a, b, c] with b selected, and b
            // stays selected; if b has gone, the configured main mailbox is tried next, then the
            // first address.
            var keep = CbRelayFrom.SelectedItem as string;
            CbRelayFrom.ItemsSource = addrs;
            CbRelayFrom.SelectedItem = addrs.Contains(keep ?? "") ? keep
                : addrs.Contains(A.Cfg.Relay.FromMailbox) ? A.Cfg.Relay.FromMailbox : addrs.FirstOrDefault();
            // Rebuilt only when the address set changed, for the same reason the combo is left
            // alone otherwise.
            RebuildRelaySenders(addrs);
        }
        // The server name users should enter on devices: the machine name when the gateway listens
        // on the network, otherwise localhost.
        TxtRelaySrv.Text = A.Proxy.GatewayOnNetwork ? Environment.MachineName : "localhost";
        // Three states: running (green), enabled but not running (amber), and off or disabled by
        // policy (grey).
        var policy = A.Proxy.Relay;
        if (policy.Running)
        {
            IcoRelay.Text = "\uE73E"; IcoRelay.Foreground = Res("OkGreen");
            TxtRelayStatus.Text = RelayListeningText();
        }
        else if (A.Cfg.Relay.Enabled && !PolicyStore.GatewayDisabled)
        {
            IcoRelay.Text = "\uE7BA"; IcoRelay.Foreground = Res("WarnAmber");
            TxtRelayStatus.Text = Loc.T("L_Relay_NotRunningCfg");
        }
        else
        {
            IcoRelay.Text = "\uE711"; IcoRelay.Foreground = Res("TextSecondary");
            TxtRelayStatus.Text = Loc.T("L_Relay_Off");
        }
        if (policy.Failed.Count > 0)
        {
            // Each failure tuple's second item is shown once, even when several bindings failed
            // with the same value.
            TxtRelayFailed.Text = Loc.F("L_Relay_FailedFmt", string.Join(", ", policy.Failed.Select(f => f.Item2).Distinct()));
            TxtRelayFailed.Visibility = Visibility.Visible;
        }
        else
        {
            TxtRelayFailed.Visibility = Visibility.Collapsed;
        }
        // The warning and the command are refreshed on every repaint because both depend on what
        // the gateway currently exposes.
        UpdateRelayFwWarn();
        UpdateFirewallCmd();
        // Устройства, которые обращаются к шлюзу.
        var devices = policy.Devices.Select(d =>
        {
            // A loopback client is labelled as this PC, and its own name is not shown.
            bool loop = IPAddress.TryParse(d.Ip, out var dip) && NetInfo.IsLoopback(dip);
            // A device with a Problem shows either the rejected text or the failed text; the raw
            // problem text goes into the tooltip.
            string problem = d.Problem is null ? "" : Loc.T(d.Rejected ? "L_Relay_DevRejected" : "L_Relay_DevFailed");
            return new RelayDeviceVM
            {
                Ip = d.Ip,
                Name = loop ? Loc.T("L_Relay_DevThisPc") : d.Name ?? "",
                Problem = problem.Length == 0 ? "" : (loop || d.Name is not null ? " · " : "") + problem,
                Tip = d.Problem,
                When = d.Active > 0 ? Loc.T("L_Relay_DevNow") : WhenText(d.LastSeen),
                WhenBrush = Res(d.Active > 0 ? "OkGreen" : "TextSecondary"),
                Dot = Res(d.Problem is not null ? "WarnAmber" : d.Active > 0 ? "OkGreen" : "TextMuted")
            };
        }).ToList();
        // A new list is assigned on every refresh, so the items control redraws it from scratch.
        RelayDeviceList.ItemsSource = devices;
        // The empty text shows when the gateway has seen no devices at all.
        TxtRelayDevicesEmpty.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Компактное время: дата, если не сегодня и не вчера.</summary>
    private static string WhenText(DateTime t) =>
        t.Date == DateTime.Today ? t.ToString("HH:mm")
        : t.Date == DateTime.Today.AddDays(-1) ? Loc.F("L_Relay_DevYesterday", t.ToString("HH:mm"))
        : t.ToString("dd.MM HH:mm");

    /// <summary>Выбранные порты (по возрастанию) — общий источник для команды и правил брандмауэра.</summary>
    private List<int> CheckedRelayPorts()
    {
        // Ports are added in ascending order, so the list is already sorted for the firewall
        // command and the rules.
        var ports = new List<int>();
        if (ChkPort25.IsChecked == true) ports.Add(25);
        if (ChkPort587.IsChecked == true) ports.Add(587);
        if (ChkPort2525.IsChecked == true) ports.Add(2525);
        return ports;
    }

    /// <summary>VM строки списка отправителей: чекбокс + адрес.</summary>
    public sealed class RelaySenderVM
    {
        /// <summary>
        /// Address is the key used to keep the selection in _relayChosen, compared without regard
        /// to case.
        /// </summary>
        public string Address { get; init; } = "";
        /// <summary>
        /// Settable because the checkbox changes it; RebuildRelaySenders copies it into
        /// _relayChosen before clearing the rows.
        /// </summary>
        public bool Selected { get; set; }
    }

    /// <summary>VM строки списка устройств шлюза.</summary>
    public sealed class RelayDeviceVM
    {
        /// <summary>
        /// Raw client address as text; it is parsed again only for the loopback test.
        /// </summary>
        public string Ip { get; init; } = "";
        public string Name { get; init; } = "";
        public string Problem { get; init; } = "";
        /// <summary>
        /// Full problem text for the tooltip; null when the device has no problem.
        /// </summary>
        public string? Tip { get; init; }
        public string When { get; init; } = "";
        /// <summary>
        /// The brushes are always set by UpdateRelayDynamic; the null! defaults only satisfy the
        /// nullable checks.
        /// </summary>
        public Brush WhenBrush { get; init; } = null!;
        public Brush Dot { get; init; } = null!;
    }

    /// <summary>Перестроить список отправителей под выбранный ящик, сохранив выбор по
    /// адресам. Основной ящик в список не входит.</summary>
    private void RebuildRelaySenders(List<string> addrs)
    {
        // Guards calls made before the named list exists, for example a selection change on the
        // combo during InitializeComponent.
        if (RelaySenderList is null) return;
        // Seeded from config only on the first call, case-insensitive; after that it is the master
        // record of chosen senders for this window.
        _relayChosen ??= new HashSet<string>(A.Cfg.Relay.SenderMailboxes, StringComparer.OrdinalIgnoreCase);
        // Current checkboxes are folded into the set before the rows are cleared. Example: with
        // main a and senders b, c, checking c and then making c the main mailbox removes c from
        // the rows but keeps it in the set, so switching back to a shows c checked again.
        foreach (var v in _relaySenders)
            if (v.Selected) _relayChosen.Add(v.Address); else _relayChosen.Remove(v.Address);
        var def = CbRelayFrom.SelectedItem as string ?? "";
        _relaySenders.Clear();
        // The main mailbox is excluded without regard to case; every other enabled address gets a
        // row.
        foreach (var a in addrs.Where(a => !a.Equals(def, StringComparison.OrdinalIgnoreCase)))
            _relaySenders.Add(new RelaySenderVM { Address = a, Selected = _relayChosen.Contains(a) });
        // ItemsSource is reassigned to the same collection each time; the collection itself was
        // already refilled above.
        RelaySenderList.ItemsSource = _relaySenders;
        // The summary and the visibility of the sender controls depend on the new row count, so
        // they are recomputed here.
        UpdateRelaySendersSummary();
        HookRelaySendersPopup();
    }

    /// <summary>Надпись на кнопке списка отправителей и видимость связанных элементов.
    /// Основной ящик не считается.</summary>
    private void UpdateRelaySendersSummary()
    {
        // total counts rows without the main mailbox, so a single enabled mailbox gives 0.
        int total = _relaySenders.Count;
        int sel = _relaySenders.Count(v => v.Selected);
        // single is based on the combo's items, which are the enabled addresses, not on the sender
        // rows.
        bool single = CbRelayFrom.Items.Count == 1;
        // Единственный включённый ящик — выбирать не из чего: вместо списка показывается его адрес.
        LblRelaySenders.Visibility = RelaySendersBox.Visibility = BtnRelaySendersInfo.Visibility =
            total == 0 ? Visibility.Collapsed : Visibility.Visible;
        // With one mailbox the combo is replaced by a plain text of that address.
        CbRelayFrom.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
        TxtRelayFromSingle.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
        TxtRelayFromSingle.Text = single ? CbRelayFrom.Items[0] as string ?? "" : "";
        TglRelaySenders.IsEnabled = total > 0;
        // Example with 4 rows: none checked gives "only main", one checked shows that address, all
        // four give the "all (4)" text, and two give "2 of 4".
        TxtRelaySenders.Text = total == 0 ? Loc.T("L_Relay_SendersNone")
            : sel == 0 ? Loc.T("L_Relay_SendersOnlyMain")
            : sel == 1 ? _relaySenders.First(v => v.Selected).Address
            : sel == total ? Loc.F("L_Relay_SendersAll", total)
            : Loc.F("L_Relay_SendersSome", sel, total);
    }

    /// <summary>
    /// Only the summary is updated; the choice reaches config on the next ApplyRelay.
    /// </summary>
    private void RelaySender_Click(object sender, RoutedEventArgs e) => UpdateRelaySendersSummary();

    /// <summary>Пока список открыт, кнопка не принимает щелчок: иначе щелчок, закрывший Popup,
    /// тут же открыл бы его снова. После закрытия кнопка возвращается.</summary>
    private void HookRelaySendersPopup()
    {
        // Attached only once; RebuildRelaySenders calls this every time it runs.
        if (_relaySendersHooked) return;
        _relaySendersHooked = true;
        RelaySendersPopup.Opened += (_, _) => TglRelaySenders.IsHitTestVisible = false;
        // Re-enabled at Input priority, after the mouse click that closed the popup has been
        // handled, so that same click cannot toggle it open again.
        RelaySendersPopup.Closed += (_, _) =>
            Dispatcher.BeginInvoke(() => TglRelaySenders.IsHitTestVisible = true, DispatcherPriority.Input);
    }

    /// <summary>
    /// Called during rebuilds too; only a List&lt;string&gt; source, as set by the relay code,
    /// triggers the sender rebuild.
    /// </summary>
    private void RelayFrom_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CbRelayFrom.ItemsSource is List<string> addrs) RebuildRelaySenders(addrs);
    }

    // ---------- Firewall awareness ----------

    /// <summary>Порты наружу согласно UI, без ожидания сохранения конфига.</summary>
    private List<int> ExposedPortsFromUi()
    {
        // Example: gateway [25, 587] and mailboxes [587, 993] become [25, 587, 993].
        var (gw, mb) = ExposedPortGroups();
        return gw.Concat(mb).Distinct().OrderBy(p => p).ToList();
    }

    /// <summary>Порты, которые сейчас открыты наружу, из UI в двух группах: шлюз и почтовые ящики.</summary>
    private (List<int> Gateway, List<int> Mailboxes) ExposedPortGroups()
    {
        // The gateway counts as exposed only when it is switched on and has at least one allowed
        // IP; with an empty allowlist none of its ports are listed.
        var gw = TglRelayEnabled.IsChecked == true && _relayIps.Count > 0
            ? CheckedRelayPorts().Distinct().OrderBy(p => p).ToList()
            : new List<int>();
        // Mailbox ports are exposed as one set: the IMAP and POP3 ports plus all SMTP ports from
        // config, deduplicated and sorted.
        var mb = MailboxesOnNetworkUi()
            ? new[] { A.Cfg.ImapPort, A.Cfg.Pop3Port }.Concat(A.Cfg.SmtpPorts).Distinct().OrderBy(p => p).ToList()
            : new List<int>();
        // The result reflects unsaved UI state, so the firewall hints change before anything is
        // applied.
        return (gw, mb);
    }

    /// <summary>
    /// Note the order: this returns (Mailboxes, Gateway), the reverse of ExposedPortGroups; both
    /// tuples are named, so callers read them by name.
    /// </summary>
    private (List<int> Mailboxes, List<int> Gateway) FirewallGaps()
    {
        var (gw, mb) = ExposedPortGroups();
        // Empty groups skip the firewall query and give an empty list.
        return (mb.Count > 0 ? FirewallInfo.MissingInbound(mb) : new(),
                gw.Count > 0 ? FirewallInfo.MissingInbound(gw) : new());
    }

    /// <summary>Предупреждение о закрытых брандмауэром портах шлюза.</summary>
    private void UpdateRelayFwWarn()
    {
        // Guards calls made during InitializeComponent, before the warning panel exists.
        if (RelayFwWarn is null) return;
        var missing = FirewallGaps().Gateway;
        // The text is updated only when something is missing; otherwise the panel is hidden and
        // its old text stays unseen.
        RelayFwWarn.Visibility = missing.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (missing.Count > 0)
            TxtRelayFwWarn.Text = Loc.F("L_Relay_FwMissing", string.Join(", ", missing));
    }

    /// <summary>
    /// Switches to the settings page and then scrolls the firewall card into view.
    /// </summary>
    private void FwFix_Click(object sender, RoutedEventArgs e)
    {
        foreach (var it in Nav.Items)
            if (it is ListBoxItem { Tag: "settings" } item)
            {
                // Selecting the item fires Nav_Changed, which makes the settings page visible.
                Nav.SelectedItem = item;
                break;
            }
        // Queued at Loaded priority so the page has been shown and laid out before BringIntoView
        // runs; done at once, the card would still be collapsed.
        Dispatcher.BeginInvoke(() => FwCard.BringIntoView(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Runs the 5-second firewall check; call it once, from the constructor.
    /// </summary>
    private void StartFirewallPolling()
    {
        _fwPoll.Tick += async (_, _) =>
        {
            // Скрытое или свёрнутое окно брандмауэр не опрашивает.
            if (_fwPolling || !IsVisible || WindowState == WindowState.Minimized) return;
            // Nothing exposed means there is nothing to check, so the costly inspection is
            // skipped.
            if (ExposedPortsFromUi().Count == 0) return;
            _fwPolling = true;
            try
            {
                // The inspection with true runs on the thread pool; the three updates then run on
                // the UI thread, where they use Inspect(false) or MissingInbound.
                await Task.Run(() => FirewallInfo.Inspect(true));
                UpdateFirewallCmd();
                UpdateRelayFwWarn();
                UpdateMonitorFirewall();
            }
            catch (Exception e)
            {
                // Failures are logged at debug level only, and polling goes on with the next tick.
                AppLogger.Debug("[FW] poll: " + e.Message);
            }
            finally { _fwPolling = false; }
        };
        _fwPoll.Start();
        // The timer is stopped on close; its handler captures this window.
        Closed += (_, _) => _fwPoll.Stop();
    }

    /// <summary>Открыты ли почтовые порты наружу по выбранному в UI режиму доступа.</summary>
    private bool MailboxesOnNetworkUi() => SelectedAccessScope() switch
    {
        AccessScope.Lan => true,
        AccessScope.AllowList => _accessIps.Count > 0,
        _ => false,
    };

    /// <summary>
    /// Builds the firewall command text for every exposed port and hides the panel when nothing is
    /// exposed.
    /// </summary>
    private void UpdateFirewallCmd()
    {
        // Many handlers call this while InitializeComponent is still building the window, before
        // this box exists.
        if (TxtFwCmd is null) return; // окно ещё строит InitializeComponent
        var ports = ExposedPortsFromUi();
        bool any = ports.Count > 0;
        // Missing rules are looked up only when some port is exposed.
        var missing = any ? FirewallInfo.MissingInbound(ports) : new List<int>();
        // One command covers gateway and mailbox ports together, under the application rule name.
        TxtFwCmd.Text = any ? NetInfo.FirewallCommand(ports, "ObsaRex") : "";
        FwCmdPanel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        TxtFwNothing.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        TxtFwCmdHint.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        if (any)
            TxtFwCmdHint.Text = Loc.F("L_Fw_CopyHint", string.Join(", ", ports));
        else
        {
            bool gwOn = TglRelayEnabled.IsChecked == true;
            // With nothing exposed, the text tells apart a gateway that is on but has no allowlist
            // from a gateway that is off.
            TxtFwNothing.Text = Loc.T(gwOn ? "L_Fw_NoneRelayLocal" : "L_Fw_NoneRelayOff");
        }
        // The mailbox access banner is refreshed together with the command, because both depend on
        // the same exposure.
        UpdateAccessBanner(missing);
    }

    /// <summary>Метка в строке доступа к почте: выделенная подпись + текст.</summary>
    private void SetMailScope(string labelKey, string labelBrush,
        string borderBrush, string text)
    {
        // Resource references keep the chip colours following theme changes; only the warning
        // border key switches the background to the warning pill.
        MailScopeChip.SetResourceReference(Border.BorderBrushProperty, borderBrush);
        MailScopeChip.SetResourceReference(Border.BackgroundProperty,
            borderBrush == "PillWarnBorder" ? "PillWarnBg" : "ChipBg");
        // The text is rebuilt as two runs: the bold coloured label, then the plain explanation.
        TxtMailScope.Inlines.Clear();
        var label = new Run(Loc.T(labelKey) + " ") { FontWeight = FontWeights.SemiBold };
        label.SetResourceReference(TextElement.ForegroundProperty, labelBrush);
        TxtMailScope.Inlines.Add(label);
        TxtMailScope.Inlines.Add(new Run(text));
    }

    /// <summary>Строка доступа к почте: только этот ПК, открыто в сеть или закрыто брандмауэром.</summary>
    private void UpdateAccessBanner(List<int> missingInbound)
    {
        // Firewall gaps are taken for the mailbox ports only; gateway gaps are shown on the relay
        // page.
        var missing = FirewallGaps().Mailboxes;
        // The fix button is offered only when the proxy actually exposes mailboxes and at least
        // one of their ports is missing.
        BtnMailFwFix.Visibility = A.Proxy.MailboxesOnNetwork && missing.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Three states: local only, exposed with all ports open (a warning that mail is reachable
        // from the network), and exposed but blocked (with the missing ports listed).
        if (!A.Proxy.MailboxesOnNetwork)
        {
            IcoMailScope.Text = "\uE7F8"; IcoMailScope.Foreground = Res("Accent");
            SetMailScope("L_Mail_ScopeLabel", "TextPrimary", "Stroke", Loc.T("L_Mail_ScopeLocal"));
        }
        else if (missing.Count == 0)
        {
            IcoMailScope.Text = "\uE774"; IcoMailScope.Foreground = Res("WarnAmber");
            SetMailScope("L_Mail_ScopeAttention", "WarnAmber", "PillWarnBorder", Loc.F("L_Mail_ScopeNet", A.Proxy.ServerAddressText));
        }
        else
        {
            IcoMailScope.Text = "\uE7BA"; IcoMailScope.Foreground = Res("WarnAmber");
            SetMailScope("L_Mail_ScopeAttention", "WarnAmber", "PillWarnBorder", Loc.F("L_Mail_ScopeBlocked", string.Join(", ", missing)));
        }
        // The monitor table is refreshed too, since it shows the same ports from the proxy's side.
        UpdateMonitorFirewall();
    }

    /// <summary>Строка таблицы брандмауэра на «Мониторинге»: порт, доступ, состояние.</summary>
    public sealed class MonFwVM
    {
        /// <summary>
        /// One row per port the proxy uses; Usage is the proxy's own description of that port.
        /// </summary>
        public int Port { get; init; }
        public string Usage { get; init; } = "";
        public string Access { get; init; } = "";
        public string State { get; init; } = "";
        public Brush StateBrush { get; init; } = null!;
        public Brush Dot { get; init; } = null!;
        /// <summary>
        /// Closed ports are drawn semibold; every other state uses normal weight.
        /// </summary>
        public FontWeight StateWeight { get; init; } = FontWeights.Normal;
    }

    /// <summary>
    /// Builds the monitor's firewall table from the proxy's ports in use and the latest firewall
    /// state.
    /// </summary>
    private void UpdateMonitorFirewall()
    {
        // Also guards calls made before InitializeComponent has created the list.
        if (MonFwList is null) return;
        // Inspect(false) is called on the UI thread here; the timer is what runs the true variant
        // off the UI thread.
        var fw = FirewallInfo.Inspect(false);
        bool anyNet = false, anyClosed = false;

        MonFwList.ItemsSource = A.Proxy.PortsInUse.Select(p =>
        {
            // An application block overrides everything; otherwise a port counts as open through
            // an application rule, an all-ports rule or a rule for that port.
            bool allowed = !fw.AppBlocked
                && (fw.AppAllowed || fw.AllowAllPorts || fw.Ports.Contains(p.Port));
            string state;
            string brush, dot;
            var weight = FontWeights.Normal;
            // Ports that listen only locally need no rule and are never counted as closed.
            if (!p.OnNetwork)
            {
                state = Loc.T("L_Mon_FwNotNeeded");
                brush = "TextMuted";
                dot = "TextMuted";
            }
            else
            {
                anyNet = true;
                // When the firewall state cannot be read, network ports show "unknown" and are not
                // counted as closed.
                if (!fw.Readable)
                {
                    state = Loc.T("L_Mon_FwUnknown");
                    brush = "TextSecondary";
                    dot = "TextSecondary";
                }
                else if (allowed)
                {
                    state = Loc.T("L_Mon_FwOpen");
                    brush = dot = "OkGreen";
                }
                else
                {
                    state = Loc.T("L_Mon_FwClosed");
                    brush = dot = "FixRedText";
                    weight = FontWeights.SemiBold;
                    // Any closed network port switches the hint below the table to the "blocked"
                    // texts.
                    anyClosed = true;
                }
            }
            return new MonFwVM
            {
                Port = p.Port,
                Usage = p.Usage,
                Access = Loc.T(p.OnNetwork ? "L_Mon_ScopeNet" : "L_Mon_ScopeLocal"),
                State = state,
                StateBrush = Res(brush),
                Dot = Res(dot),
                StateWeight = weight
            };
        }).ToList();

        // Приоритет: блокировка программы → закрытые порты → всё локально → открыто по программе.
        TxtFwMonHint.Text = anyClosed && fw.AppBlocked ? Loc.T("L_Mon_FwAppBlocked")
            : anyClosed ? Loc.T("L_Fw_SeeSettings")
            : !anyNet ? Loc.T("L_Mon_FwAllLocal")
            : fw.AppAllowed ? Loc.T("L_Mon_FwByApp") : "";
        // The hint hides itself whenever the chain above produced an empty string, which is when
        // ports are on the network, none is closed and no application rule exists.
        TxtFwMonHint.Visibility = TxtFwMonHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Header and table are hidden when every port is local; only the "all local" hint remains.
        MonFwHeader.Visibility = MonFwList.Visibility = anyNet ? Visibility.Visible : Visibility.Collapsed;
        // The top margin is dropped when the hint is the only thing left in the card.
        TxtFwMonHint.Margin = new Thickness(0, anyNet ? 8 : 0, 0, 0);
    }

    /// <summary>
    /// Copies the firewall command that UpdateFirewallCmd built; an empty command copies nothing.
    /// </summary>
    private void CopyFwCmd_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(TxtFwCmd.Text)) return;
        try
        {
            // Clipboard calls can throw when another process holds the clipboard; that is logged
            // as a warning and no snackbar is shown.
            Clipboard.SetText(TxtFwCmd.Text);
            Snack(Loc.T("L_App_Title"), Loc.T("L_Fw_Copied"));
        }
        catch (Exception ex) { AppLogger.Warn("[UI] clipboard: " + ex.Message); }
    }

    /// <summary>
    /// Port checkboxes change what is exposed, so the command is rebuilt at once; the ports are
    /// saved later through ApplyRelay.
    /// </summary>
    private void RelayPort_Click(object sender, RoutedEventArgs e) => UpdateFirewallCmd();

    /// <summary>
    /// Status line for a running gateway: where it listens, on which ports, and how many messages
    /// are queued.
    /// </summary>
    private string RelayListeningText()
    {
        var bindings = A.Proxy.Relay.Bindings;
        string where = Loc.T(bindings.Any(x => x.Item1 != "127.0.0.1") ? "L_Relay_FromNet" : "L_Relay_ThisPc");
        var ports = bindings.Select(x => x.Item2).Distinct().OrderBy(p => p).ToList();
        string portsText = Loc.F(ports.Count == 1 ? "L_Relay_Port1" : "L_Relay_PortN", string.Join(", ", ports));
        string text = Loc.F("L_Relay_Listening", where, portsText);
        int queued = A.Proxy.Outbox.Count;
        return queued > 0 ? text + " · " + Loc.F("L_Relay_InQueue", queued) : text;
    }

    /// <summary>
    /// Click on the server name copies it and gives visual feedback.
    /// </summary>
    private void RelaySrv_Click(object sender, MouseButtonEventArgs e)
    {
        // When copying fails, the method returns before any animation, so a flash always means the
        // copy worked.
        try { Clipboard.SetText(TxtRelaySrv.Text); }
        catch (Exception ex) { AppLogger.Warn("[UI] clipboard: " + ex.Message); return; }
        // Opacity goes 0 → 0.35 in 150 ms and back, played twice, which makes two flashes of about
        // 600 ms in total.
        var fade = new DoubleAnimation(0, 0.35, TimeSpan.FromMilliseconds(150))
        {
            AutoReverse = true,
            RepeatBehavior = new RepeatBehavior(2),
            EasingFunction = new QuadraticEase()
        };
        FlashRelaySrv.BeginAnimation(OpacityProperty, fade);
        // The copy icon turns into a green check and returns to the copy icon after 1.4 s.
        IcoRelaySrvCopy.Text = "\uE73E";
        IcoRelaySrvCopy.SetResourceReference(TextBlock.ForegroundProperty, "OkGreen");
        // A new one-shot timer for every click; it stops itself on the first tick.
        var back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
        back.Tick += (_, _) =>
        {
            back.Stop();
            IcoRelaySrvCopy.Text = "\uE8C8";
            IcoRelaySrvCopy.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
        };
        back.Start();
    }

    /// <summary>
    /// Hover and click both open the same popup, so it also works without a mouse.
    /// </summary>
    private void RelayInfo_Enter(object sender, MouseEventArgs e) => ShowRelayInfo(sender as FrameworkElement);
    private void RelayInfo_Click(object sender, RoutedEventArgs e) => ShowRelayInfo(sender as FrameworkElement);

    /// <summary>
    /// Fills the relay info text from the resource key in the button's Tag, then opens it beside
    /// the button.
    /// </summary>
    private void ShowRelayInfo(FrameworkElement? btn)
    {
        // Buttons without a string Tag are ignored.
        if (btn?.Tag is not string key) return;
        // «Адреса сервера» — живые IPv4 ПК, подставляются при показе.
        TxtRelayInfo.Text = key == "L_RelayI_Server"
            ? Loc.F(key, string.Join(", ", NetInfo.PrimaryIPv4().Select(a => a.ToString())))
            : Loc.T(key);
        // The relay and firewall popups share OpenInfo, so opening one closes the other.
        OpenInfo(RelayInfoPopup, RelayInfoBox, btn);
    }

    /// <summary>Общее открытие подсказки и наблюдение за курсором — для шлюза и брандмауэра.
    /// Подсказка закрывается, когда курсор ушёл, окно потеряло фокус, сдвинулось или страница прокручена.</summary>
    private void OpenInfo(Popup popup, FrameworkElement box, FrameworkElement btn)
    {
        // Repeated hover events on the same button do nothing while its popup is open.
        if (popup.IsOpen && _relayInfoAnchor == btn) return;
        // Сначала закрываем прежнюю подсказку.
        _infoPopup?.SetCurrentValue(Popup.IsOpenProperty, false);
        // Closing before re-placing makes the popup reposition itself when it is opened again.
        popup.IsOpen = false;
        popup.PlacementTarget = btn;
        // Right-aligns the box with the button. Example: a 24-wide button and a 320-wide box give
        // an offset of −296, so the popup opens to the left.
        popup.HorizontalOffset = btn.ActualWidth - box.Width;
        popup.VerticalOffset = 4;
        _infoPopup = popup;
        _infoBox = box;
        _relayInfoAnchor = btn;
        // The miss counter starts again for each popup, so one left over from the previous popup
        // cannot close the new one early.
        _relayInfoMiss = 0;
        popup.IsOpen = true;
        if (!_relayInfoWatchHooked)
        {
            _relayInfoWatchHooked = true;
            _relayInfoWatch.Tick += (_, _) =>
            {
                // The timer stops itself once the popup is closed by any path.
                if (_infoPopup is null or { IsOpen: false }) { _relayInfoWatch.Stop(); return; }
                // Either the popup box or the anchor counts as "inside", so the cursor can move
                // from button to popup.
                if ((_infoBox is not null && CursorOver(_infoBox))
                    || (_relayInfoAnchor is not null && CursorOver(_relayInfoAnchor)))
                { _relayInfoMiss = 0; return; }
                // Closes on the second miss in a row; a single miss is tolerated.
                if (++_relayInfoMiss >= 2) CloseRelayInfo();
            };
            // Leaving the window, moving it, or scrolling either page closes the popup, because a
            // popup would not move with its anchor.
            Deactivated += (_, _) => CloseRelayInfo();
            LocationChanged += (_, _) => CloseRelayInfo();
            // Only vertical scrolling closes; horizontal layout changes with VerticalChange 0 are
            // ignored.
            PageRelay.ScrollChanged += (_, e) => { if (e.VerticalChange != 0) CloseRelayInfo(); };
            PageSettings.ScrollChanged += (_, e) => { if (e.VerticalChange != 0) CloseRelayInfo(); };
        }
        // Started after hooking, so the first tick checks the popup that was just opened.
        _relayInfoWatch.Start();
    }

    /// <summary>
    /// Shared close path for the timer, the window events and the cursor watch.
    /// </summary>
    private void CloseRelayInfo()
    {
        _relayInfoWatch.Stop();
        if (_infoPopup is not null) _infoPopup.IsOpen = false;
        // Clearing the anchor lets the same button open the popup again right away.
        _relayInfoAnchor = null;
    }

    private void FwInfo_Enter(object sender, MouseEventArgs e) => ShowFwInfo(sender as FrameworkElement);
    private void FwInfo_Click(object sender, RoutedEventArgs e) => ShowFwInfo(sender as FrameworkElement);

    /// <summary>
    /// The firewall popup shows the same command as the settings card and the exposed ports split
    /// into mail and gateway lines.
    /// </summary>
    private void ShowFwInfo(FrameworkElement? btn)
    {
        if (btn is null) return;
        TxtFwInfoCmd.Text = TxtFwCmd.Text;
        var g = ExposedPortGroups();
        var parts = new List<string>();
        if (g.Mailboxes.Count > 0) parts.Add(Loc.F("L_Fw_PartMail", string.Join(", ", g.Mailboxes)));
        if (g.Gateway.Count > 0) parts.Add(Loc.F("L_Fw_PartRelay", string.Join(", ", g.Gateway)));
        // Groups with no ports are left out, so the popup can show one line, two lines or none.
        TxtFwInfoPorts.Text = string.Join(Environment.NewLine, parts);
        OpenInfo(FwInfoPopup, FwInfoBox, btn);
    }

    /// <summary>
    /// Hit test in the element's own coordinates with a 2-unit margin on each side, so a cursor on
    /// the edge still counts as over it.
    /// </summary>
    private static bool CursorOver(FrameworkElement el)
    {
        // Hidden or not yet measured elements never count as under the cursor.
        if (!el.IsVisible || el.ActualWidth <= 0) return false;
        var p = Mouse.GetPosition(el);
        return p.X >= -2 && p.Y >= -2 && p.X <= el.ActualWidth + 2 && p.Y <= el.ActualHeight + 2;
    }

    /// <summary>Единая точка записи настроек шлюза.</summary>
    private void ApplyRelay() => A.Proxy.UpdateRelay(
        TglRelayEnabled.IsChecked == true,
        CbRelayFrom.SelectedItem as string ?? "",
        _relaySenders.Where(v => v.Selected).Select(v => v.Address).ToList(),
        CheckedRelayPorts(),
        _relayIps.Select(v => v.Ip).ToList());

    // ---------- Access control (mailbox ports) ----------

    private AccessScope SelectedAccessScope() =>
        ((CbAccessScope.SelectedItem as ComboBoxItem)?.Tag as string) switch
        {
            "Lan" => AccessScope.Lan,
            "AllowList" => AccessScope.AllowList,
            _ => AccessScope.Local,
        };

    /// <summary>
    /// Loads the access scope and IP list from config and then builds the chips and banners.
    /// </summary>
    private void InitAccessControls()
    {
        // Selecting the stored scope below raises AccessScope_Changed; this flag keeps that from
        // saving.
        _accessLoading = true;
        var scope = A.Cfg.Access.Scope;
        foreach (ComboBoxItem it in CbAccessScope.Items)
            it.IsSelected = it.Tag as string == scope.ToString();
        _accessIps.Clear();
        foreach (var ip in A.Cfg.Access.AllowedIps)
            _accessIps.Add(new RelayIpVM { Ip = ip });
        // The list is bound to the trimmed view; RefreshAccessChips fills it from _accessIps.
        AccessIpList.ItemsSource = _accessIpView;
        _accessLoading = false;
        RefreshAccessChips();
        // Draws the access panels, seat line and firewall command for the loaded scope.
        UpdateAccessUi();
    }

    /// <summary>
    /// Shows the IP panel only for AllowList and the network warning whenever mail would be
    /// reachable from outside.
    /// </summary>
    private void UpdateAccessUi()
    {
        // Guards the selection-change calls made while InitializeComponent is still creating the
        // panel.
        if (AccessIpPanel is null) return;
        var scope = SelectedAccessScope();
        AccessIpPanel.Visibility = scope == AccessScope.AllowList ? Visibility.Visible : Visibility.Collapsed;
        // AllowList with no IPs exposes nothing, so the warning stays hidden until the first IP is
        // added.
        AccessWarnPanel.Visibility = MailboxesOnNetworkUi() ? Visibility.Visible : Visibility.Collapsed;
        TxtAccessWarn.Inlines.Clear();
        TxtAccessWarn.Inlines.Add(new Run(Loc.T("L_Mail_ScopeAttention") + " ") { FontWeight = FontWeights.SemiBold });
        // The allowlist scope gets its own warning text; the LAN scope uses the general one.
        TxtAccessWarn.Inlines.Add(new Run(Loc.T(scope == AccessScope.AllowList ? "L_Access_WarnList" : "L_Access_Warn")));
        // The seat count depends on network exposure, so it is refreshed with the scope.
        UpdateSeats();
        UpdateFirewallCmd(); // правило строится ровно по этому же условию
    }

    /// <summary>
    /// Seat line under the access settings; it shows only with a network seat limit and network
    /// exposure.
    /// </summary>
    private void UpdateSeats()
    {
        // Guards calls made before the text exists.
        if (TxtSeats is null) return;
        var lim = A.License.LimitNet;
        // Лимит существует только при доступе по сети.
        bool show = lim is not null && MailboxesOnNetworkUi();
        // Example: a limit of 5 with 2 seats in use reads "2 of 5"; a limit of 0 shows the "no
        // network seats" text instead.
        TxtSeats.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
            TxtSeats.Text = lim!.Value == 0
                ? Loc.F("L_Lic_SeatsNone", TierName())
                : Loc.F("L_Lic_SeatsHint", TierName(), A.Proxy.Seats.Used, lim.Value);
    }

    /// <summary>
    /// The panels always follow the selection, but saving happens only after loading has finished
    /// and the scope really differs from config.
    /// </summary>
    private void AccessScope_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateAccessUi();
        // Also ignores events raised while the combo itself is still being created.
        if (_accessLoading || CbAccessScope is null) return;
        if (SelectedAccessScope() == A.Cfg.Access.Scope) return;
        ApplyAccess();
        // The snackbar confirms only scope changes; IP edits save without one.
        Snack(Loc.T("L_App_Title"), Loc.T("L_Access_Saved"));
    }

    /// <summary>
    /// Sends the scope and the current allowlist to the proxy together, then redraws from the new
    /// state.
    /// </summary>
    private void ApplyAccess()
    {
        A.Proxy.UpdateAccess(SelectedAccessScope(), _accessIps.Select(v => v.Ip).ToList());
        UpdateAccessUi();
    }

    /// <summary>
    /// Validates the whole input first; one bad token rejects the entire batch and nothing is
    /// added.
    /// </summary>
    private void AddAccessIp_Click(object sender, RoutedEventArgs e)
    {
        var tokens = IpTokens(TxtAccessIp.Text);
        if (tokens.Count == 0 || tokens.Any(t => !NetInfo.IsValidEntry(t)))
        {
            Snack(Loc.T("L_App_Title"), Loc.T("L_Relay_IpInvalid"));
            return;
        }
        // Subnets are handled before single addresses, so an address inside a subnet added in the
        // same batch is counted as a duplicate when NetInfo.IsAllowed matches it to that subnet.
        int added = 0, dup = 0;
        foreach (var t in tokens.OrderBy(t => !t.Contains('/') ? 1 : 0)) // подсети — первыми
        {
            // An exact duplicate is matched without regard to case.
            bool same = _accessIps.Any(v => v.Ip.Equals(t, StringComparison.OrdinalIgnoreCase));
            // Only single addresses are tested against existing subnets; a new subnet is never
            // considered covered.
            bool covered = !t.Contains('/') && IPAddress.TryParse(t, out var one)
                && NetInfo.IsAllowed(one, _accessIps.Where(v => v.IsSubnet).Select(v => v.Ip).ToList());
            if (same || covered) { dup++; continue; }
            _accessIps.Add(new RelayIpVM { Ip = t });
            added++;
        }
        // The input is cleared even when everything was skipped.
        TxtAccessIp.Text = "";
        RefreshAccessChips();
        // Nothing is sent to the proxy when every entry was a duplicate.
        if (added > 0) ApplyAccess();
        // The skip message reports both counts, for example "added 1, skipped 1".
        if (dup > 0) Snack(Loc.T("L_App_Title"), Loc.F("L_Relay_IpSkipped", added, dup));
    }

    /// <summary>
    /// Enter submits only when the add button is enabled, which means the input is valid.
    /// </summary>
    private void AccessIp_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && BtnAddAccessIp.IsEnabled) AddAccessIp_Click(sender, e);
    }

    /// <summary>
    /// Keeps the add button in step with the input: enabled only for one or more tokens that are
    /// all valid entries.
    /// </summary>
    private void AccessIp_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire before the button is created.
        if (BtnAddAccessIp is null) return;
        var tokens = IpTokens(TxtAccessIp.Text);
        BtnAddAccessIp.IsEnabled = tokens.Count > 0 && tokens.All(NetInfo.IsValidEntry);
    }

    /// <summary>
    /// Removing an access IP takes effect at once through ApplyAccess.
    /// </summary>
    private void RemoveAccessIp_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not RelayIpVM vm) return;
        // The row is found by its IP string; a chip whose address is no longer in the list is
        // ignored.
        var row = _accessIps.FirstOrDefault(v => v.Ip == vm.Ip);
        if (row is null) return;
        _accessIps.Remove(row);
        RefreshAccessChips();
        ApplyAccess();
    }

    /// <summary>
    /// Toggles between the first 8 chips and the full list.
    /// </summary>
    private void AccessIpMore_Click(object sender, RoutedEventArgs e)
    {
        _accessIpExpanded = !_accessIpExpanded;
        RefreshAccessChips();
    }

    /// <summary>
    /// Sorts the backing list itself, so the collapsed view always shows the first entries in sort
    /// order: subnets first, then IPv4 ascending.
    /// </summary>
    private void RefreshAccessChips()
    {
        var all = _accessIps.OrderBy(v => IpSortKey(v.Ip)).ToList();
        _accessIps.Clear();
        foreach (var v in all) _accessIps.Add(v);
        // Collapsing applies only above IpChipsCollapsed; an 8-entry list always shows every chip.
        bool collapsed = all.Count > IpChipsCollapsed && !_accessIpExpanded;
        _accessIpView.Clear();
        foreach (var v in collapsed ? all.Take(IpChipsCollapsed) : all) _accessIpView.Add(v);
        BtnAccessIpMore.Visibility = all.Count > IpChipsCollapsed ? Visibility.Visible : Visibility.Collapsed;
        // The button reads "less" when expanded and "more (N)" with the total count when
        // collapsed.
        BtnAccessIpMore.Content = _accessIpExpanded ? Loc.T("L_Relay_IpLess") : Loc.F("L_Relay_IpMore", all.Count);
        TxtAccessNoIps.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- Relay controls / allowlist ----------

    private void RelayEnable_Click(object? sender, RoutedEventArgs? e)
    {
        // Switching the gateway applies all relay fields at once, including unsaved ports and IPs.
        ApplyRelay();
        UpdateRelayEditable();
    }

    /// <summary>
    /// Enables or disables every relay input according to the toggle.
    /// </summary>
    private void UpdateRelayEditable()
    {
        bool on = TglRelayEnabled.IsChecked == true;
        // One loop sets all the inputs that depend only on the toggle.
        foreach (var e in new UIElement[] { CbRelayFrom, TglRelaySenders, ChkPort25, ChkPort587, ChkPort2525, TxtNewIp, RelayIpList, BtnIpMore, BtnRelaySave })
            e.IsEnabled = on;
        var addTokens = on ? IpTokens(TxtNewIp.Text) : null;
        // The add button also needs a valid, non-empty entry, the same rule NewIp_TextChanged
        // uses.
        BtnAddIp.IsEnabled = on && addTokens is { Count: > 0 } && addTokens.All(NetInfo.IsValidEntry);
        // The "switch on" hint is hidden when a policy disables the gateway, because the toggle
        // cannot be used then.
        TxtRelayOffHint.Visibility = on || PolicyStore.GatewayDisabled ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Writes the current relay fields to the proxy and confirms with a snackbar.
    /// </summary>
    private void RelaySave_Click(object? sender, RoutedEventArgs? e)
    {
        ApplyRelay();
        Snack(Loc.T("L_App_Title"), Loc.T("L_Relay_Saved"));
    }

    /// <summary>Разбор ввода «IP, IP; IP&lt;перенос&gt;IP».</summary>
    private static List<string> IpTokens(string? text) =>
        (text ?? "").Split(IpSeparators, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();

    /// <summary>
    /// Adds gateway allowlist entries after checking the format, the license's subnet rule and the
    /// IP limit.
    /// </summary>
    private void AddIp_Click(object? sender, RoutedEventArgs? e)
    {
        var toks = IpTokens(TxtNewIp.Text);
        var bad = toks.Where(t => !NetInfo.IsValidEntry(t)).ToList();
        // The whole batch is rejected when any token is invalid.
        if (toks.Count == 0 || bad.Count > 0)
        {
            Snack(Loc.T("L_App_Title"), Loc.T("L_Relay_IpInvalid"));
            return;
        }
        var lic = A.License;
        // Licenses without subnet support reject the batch before anything is added.
        if (!lic.AllowSubnets && toks.Any(t => t.Contains('/')))
        {
            Snack(Loc.T("L_App_Title"), Loc.F("L_Lic_GwNoSubnets", TierName()));
            return;
        }
        // Широкая подсеть первой: адреса внутри неё уходят в «дубли».
        int added = 0, dup = 0, limited = 0;
        // Wider subnets first, so addresses inside them count as duplicates when NetInfo.IsAllowed
        // matches them.
        foreach (var t in toks.OrderBy(t => !t.Contains('/') ? 1 : 0))
        {
            // The limit is checked against the growing list. Example: limit 3, 2 in the list and 3
            // new addresses add one and count two as limited.
            if (lic.LimitGateway is { } lim && _relayIps.Count >= lim)
            {
                limited++;
                continue;
            }
            bool same = _relayIps.Any(v => v.Ip.Equals(t, StringComparison.OrdinalIgnoreCase));
            bool covered = !t.Contains('/') && IPAddress.TryParse(t, out var one) &&
                NetInfo.IsAllowed(one, _relayIps.Where(v => v.IsSubnet).Select(v => v.Ip).ToList());
            // Duplicates and covered addresses are counted but not added.
            if (same || covered) { dup++; continue; }
            _relayIps.Add(new RelayIpVM { Ip = t });
            added++;
        }
        // The input is cleared whether or not anything was added.
        TxtNewIp.Text = "";
        // Entries are only on screen now; they reach the proxy on Save or on the enable toggle.
        RefreshIpChips();
        // The limit message takes precedence over the duplicate message; a limit of 0 has its own
        // text.
        if (limited > 0)
            Snack(Loc.T("L_App_Title"), lic.LimitGateway == 0
                ? Loc.F("L_Lic_GwNone", TierName())
                : Loc.F("L_Lic_GwLimit", TierName(), lic.LimitGateway.GetValueOrDefault()));
        else if (dup > 0)
            Snack(Loc.T("L_App_Title"), Loc.F("L_Relay_IpSkipped", added, dup));
    }

    /// <summary>
    /// License tier title used in the limit texts.
    /// </summary>
    private static string TierName() => A.License.TierTitle;

    /// <summary>
    /// Hint line for the gateway IP limit of the license; it is hidden when there is no limit.
    /// </summary>
    private void UpdateIpLimitHint()
    {
        var lic = A.License;
        // A null LimitGateway means unlimited, and the hint is hidden.
        if (lic.LimitGateway is not { } lim) { TxtIpLimit.Visibility = Visibility.Collapsed; return; }
        if (lim == 0)
        {
            TxtIpLimit.Text = Loc.F("L_Lic_GwNone", TierName());
            // A zero limit turns amber only when IPs are already listed.
            if (_relayIps.Count > 0) TxtIpLimit.Foreground = LicAmber;
            else TxtIpLimit.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            TxtIpLimit.Visibility = Visibility.Visible;
            return;
        }
        // Subnets count against the license only when subnets are not allowed. Example: limit 5,
        // three addresses and one subnet without subnet support give subCount 1, withinLimit 3 and
        // over = true.
        int subCount = _relayIps.Count(v => v.IsSubnet && !lic.AllowSubnets);
        int withinLimit = Math.Min(_relayIps.Count - subCount, lim);
        // Over when the single entries exceed the limit or when any disallowed subnet is present.
        bool over = _relayIps.Count - subCount > lim || subCount > 0;
        TxtIpLimit.Text = over
            ? Loc.F("L_Lic_GwOver", TierName(), lim)
            : Loc.F("L_Lic_GwHint", TierName(), withinLimit, lim);
        // The normal colour is set by resource reference so it follows the theme, while amber is a
        // fixed frozen brush.
        if (!over) TxtIpLimit.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        if (over) TxtIpLimit.Foreground = LicAmber;
        TxtIpLimit.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Enter adds only when the button is enabled.
    /// </summary>
    private void NewIp_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && BtnAddIp.IsEnabled) AddIp_Click(sender, e);
    }

    /// <summary>
    /// Same validity rule as UpdateRelayEditable, including the requirement that the gateway is
    /// switched on.
    /// </summary>
    private void NewIp_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (BtnAddIp is null) return;
        var tokens = IpTokens(TxtNewIp.Text);
        BtnAddIp.IsEnabled = TglRelayEnabled.IsChecked == true && tokens.Count > 0 && tokens.All(NetInfo.IsValidEntry);
    }

    /// <summary>VM строки белого списка: адрес или подсеть со своим значком.</summary>
    public sealed class RelayIpVM
    {
        /// <summary>
        /// An IPv4 or IPv6 address, or a subnet with a prefix length; IsSubnet is simply the
        /// presence of a slash.
        /// </summary>
        public string Ip { get; init; } = "";
        public bool IsSubnet => Ip.Contains('/');
        /// <summary>
        /// Subnets and single addresses get different icons.
        /// </summary>
        public string Glyph => IsSubnet ? "\uE968" : "\uE7F8";
    }

    /// <summary>
    /// Removes the chip by its IP string; like adding, it is applied on the next Save or toggle.
    /// </summary>
    private void RemoveIp_Click(object? sender, RoutedEventArgs? e)
    {
        if ((sender as FrameworkElement)?.Tag is not RelayIpVM vm) return;
        var row = _relayIps.FirstOrDefault(v => v.Ip == vm.Ip);
        if (row is not null) _relayIps.Remove(row);
        RefreshIpChips();
    }

    /// <summary>
    /// Toggles between the collapsed and the full gateway chip list.
    /// </summary>
    private void IpMore_Click(object? sender, RoutedEventArgs? e)
    {
        _ipExpanded = !_ipExpanded;
        RefreshIpChips();
    }

    /// <summary>
    /// Redraws the gateway chips, the limit hint and the firewall command from _relayIps.
    /// </summary>
    private void RefreshIpChips()
    {
        // The limit hint uses the count before sorting, which is the same list in a different
        // order.
        UpdateIpLimitHint();
        // Сортировка — на уровне данных, а не только экрана: свёрнутый список берёт первые по порядку.
        var all = _relayIps.OrderBy(v => IpSortKey(v.Ip)).ToList();
        // The collection is cleared and refilled in sorted order; items are reused, not copied.
        _relayIps.Clear();
        foreach (var v in all) _relayIps.Add(v);
        int count = all.Count;
        // With 9 or more entries and not expanded, only the first 8 sorted entries are shown.
        bool collapsed = count > IpChipsCollapsed && !_ipExpanded;
        _relayIpView.Clear();
        foreach (var v in collapsed ? all.Take(IpChipsCollapsed) : all) _relayIpView.Add(v);
        BtnIpMore.Visibility = count > IpChipsCollapsed ? Visibility.Visible : Visibility.Collapsed;
        BtnIpMore.Content = _ipExpanded ? Loc.T("L_Relay_IpLess") : Loc.F("L_Relay_IpMore", count);
        TxtNoIps.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // An empty allowlist means the gateway exposes no ports, so the firewall command changes
        // with the count.
        UpdateFirewallCmd();
    }

    /// <summary>Один включённый ящик — выбирать не из чего: вместо списка показывается его адрес.</summary>
    private void UpdateBackupMailboxes()
    {
        // Refreshes the backup mailbox choice when the backup page is shown.
        var addrs = A.Cfg.Mailboxes.Where(m => m.Enabled).Select(m => m.Address).ToList();
        // The source is reset only when the enabled set changed, which keeps an open dropdown and
        // the current choice.
        if (CbBackupMailbox.ItemsSource is not List<string> prev || !prev.SequenceEqual(addrs))
        {
            var keep = CbBackupMailbox.SelectedItem as string;
            CbBackupMailbox.ItemsSource = addrs;
            // The previous choice is kept if it is still enabled; otherwise the first enabled
            // mailbox is used, or nothing when none is.
            CbBackupMailbox.SelectedItem = addrs.Contains(keep ?? "") ? keep : addrs.FirstOrDefault();
        }
        bool single = addrs.Count == 1;
        CbBackupMailbox.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
        TxtBackupMailboxSingle.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
        // A single mailbox is shown as text and needs no choice.
        TxtBackupMailboxSingle.Text = single ? addrs[0] : "";
    }

    /// <summary>Формат выгрузки по выбранной радиокнопке.</summary>
    private ExportFormat SelectedBackupFormat() =>
        RbFmtEml.IsChecked == true ? ExportFormat.Eml :
        RbFmtMbox.IsChecked == true ? ExportFormat.Mbox :
        RbFmtMsg.IsChecked == true ? ExportFormat.Msg : ExportFormat.Pst;

    /// <summary>
    /// Radio Checked events fire while InitializeComponent runs, before the other controls exist,
    /// hence the null checks.
    /// </summary>
    private void BackupFormat_Changed(object sender, RoutedEventArgs e)
    {
        if (TxtBackupFormatHint is null || RbFmtEml is null || RbFmtMbox is null || RbFmtMsg is null || TxtBackupPath is null) return;
        var fmt = SelectedBackupFormat();
        // The hint follows language switches because it is set as a resource reference.
        TxtBackupFormatHint.SetResourceReference(TextBlock.TextProperty,
            fmt == ExportFormat.Pst ? "L_Backup_FormatPst" :
            fmt == ExportFormat.Eml ? "L_Backup_FormatEml" :
            fmt == ExportFormat.Mbox ? "L_Backup_FormatMbox" : "L_Backup_FormatMsg");
        // The chosen path is cleared because file formats and folder formats need a different
        // target.
        TxtBackupPath.Text = "";
    }

    /// <summary>
    /// Folder formats open a folder picker; the others open a save dialog for a .pst file.
    /// </summary>
    private void BackupChoose_Click(object sender, RoutedEventArgs e)
    {
        // The default file name comes from the mailbox address with @ replaced, for example
        // "sales_example.com.pst".
        string addr = CbBackupMailbox.SelectedItem as string ?? "mailbox";
        if (ExportFormatInfo.IsDirectory(SelectedBackupFormat()))
        {
            var fd = new OpenFolderDialog { Title = Loc.T("L_Backup_Folder") };
            // The path is taken only when the dialog was confirmed.
            if (fd.ShowDialog(this) == true) TxtBackupPath.Text = fd.FolderName;
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = Loc.T("L_Backup_File"),
            Filter = "Outlook Data File (*.pst)|*.pst",
            FileName = addr.Replace('@', '_') + ".pst",
            OverwritePrompt = true,
        };
        if (dlg.ShowDialog(this) == true) TxtBackupPath.Text = dlg.FileName;
    }

    /// <summary>
    /// Runs an export of one mailbox to the chosen path, with progress, cancel and a result line.
    /// </summary>
    private async void BackupStart_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: policy, mailbox, path, sign-in; the first one that fails shows
        // a snackbar and stops.
        if (PolicyStore.ExportDisabled) { Snack(Loc.T("L_App_Title"), Loc.T("L_Policy_Export")); return; }
        string? addr = CbBackupMailbox.SelectedItem as string;
        if (string.IsNullOrEmpty(addr)) { Snack(Loc.T("L_App_Title"), Loc.T("L_Backup_NoMailbox")); return; }
        if (string.IsNullOrWhiteSpace(TxtBackupPath.Text)) { Snack(Loc.T("L_App_Title"), Loc.T("L_Backup_NoFile")); return; }
        if (!A.Auth.IsSignedIn) { Snack(Loc.T("L_App_Title"), Loc.T("L_Mail_SignInDesc")); return; }
        // The mailbox is looked up again in config in case it was removed after the list was
        // drawn.
        var mb = A.Cfg.Mailboxes.FirstOrDefault(m => m.Address.Equals(addr, StringComparison.OrdinalIgnoreCase));
        if (mb is null) return;
        bool shared = mb.Kind == MailboxKind.Shared;
        // Path and format are captured now, so later UI changes do not affect the running export.
        string path = TxtBackupPath.Text;
        var fmt = SelectedBackupFormat();

        // A fresh token source for each run; the finally block disposes it.
        _backupCts = new CancellationTokenSource();
        BtnBackupStart.IsEnabled = false;
        BtnBackupCancel.Visibility = Visibility.Visible;
        BackupProgressPanel.Visibility = Visibility.Visible;
        TxtBackupResult.Visibility = Visibility.Collapsed;
        TxtBackupStatus.Text = "";
        // Created on the UI thread, so the progress callback runs there and can set the status
        // text directly.
        var progress = new Progress<ExportProgress>(p =>
            TxtBackupStatus.Text = Loc.F("L_Backup_Progress", p.Folders, p.Messages, p.Bytes > 0 ? " · " + HumanSize(p.Bytes) : "", string.IsNullOrEmpty(p.Current) ? "" : " · " + Loc.F("L_Backup_Current", p.Current)));
        var graph = A.Proxy.Graph;
        try
        {
            // Exporter choice: PST writes one file, every other format goes to the file-tree
            // exporter; each takes the same token.
            var result = await Task.Run(() => fmt == ExportFormat.Pst
                ? new PstExporter(graph).ExportAsync(addr, shared, path, progress, _backupCts.Token)
                : new FileTreeExporter(graph).ExportAsync(fmt, addr, shared, path, progress, _backupCts.Token));
            // The result shows folders, messages, failures and size, with a loss note when the
            // exporter reports lost content.
            TxtBackupResult.Text = Loc.F("L_Backup_Done", result.Folders, result.Messages, result.Failures, HumanSize(result.Bytes))
                + (result.HasLoss ? " " + Loc.T("L_Backup_Loss") : "");
            // Amber when anything was lost or failed, otherwise green.
            TxtBackupResult.SetResourceReference(TextBlock.ForegroundProperty, result.HasLoss || result.Failures > 0 ? "WarnAmber" : "OkGreen");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in a neutral colour, not as an error.
            TxtBackupResult.Text = Loc.T("L_Backup_Cancelled");
            TxtBackupResult.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        }
        catch (Exception ex)
        {
            // Other failures are logged and shown in red with the exception message.
            AppLogger.Warn("[PST] export failed: " + ex.Message);
            TxtBackupResult.Text = Loc.F("L_Backup_Error", ex.Message);
            TxtBackupResult.SetResourceReference(TextBlock.ForegroundProperty, "FixRedText");
        }
        finally
        {
            // Controls are restored whatever the outcome, including cancellation.
            BtnBackupStart.IsEnabled = true;
            BtnBackupCancel.Visibility = Visibility.Collapsed;
            BackupProgressPanel.Visibility = Visibility.Collapsed;
            TxtBackupResult.Visibility = Visibility.Visible;
            _backupCts?.Dispose();
            _backupCts = null;
        }
    }

    /// <summary>
    /// Does nothing when no export is running.
    /// </summary>
    private void BackupCancel_Click(object sender, RoutedEventArgs e) => _backupCts?.Cancel();

    /// <summary>
    /// Examples: 3,221,225,472 bytes → "3.0 GB"; 1,572,864 → "1.5 MB"; 500 → "1 KB", because the KB
    /// value never drops below 1.
    /// </summary>
    private static string HumanSize(long b) => b >= 1 << 30
        ? $"{b / 1073741824.0:0.0} GB"
        : b >= 1 << 20 ? $"{b / 1048576.0:0.0} MB" : $"{Math.Max(1, b / 1024)} KB";

    // ---------- Handlers ----------

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // The row VM comes from the toggle's Tag; the proxy receives the new state at once.
        if (sender is not ToggleButton { Tag: MailboxRowVM row } toggle) return;
        A.Proxy.SetEnabled(row.Mailbox, toggle.IsChecked == true);
    }

    /// <summary>
    /// Opens the inline add-shared form and hides the add button while it is open.
    /// </summary>
    private void AddShared_Click(object sender, RoutedEventArgs e)
    {
        BtnAddShared.Visibility = Visibility.Collapsed;
        AddSharedPanel.Visibility = Visibility.Visible;
        TxtSharedAddress.Text = "";
        // Any status left from a previous attempt is cleared.
        SetSharedStatus(null);
        TxtSharedAddress.Focus();
    }

    /// <summary>
    /// Cancels a probe that may be running, so its late reply is dropped by the visibility check in
    /// AddSharedConfirm_Click.
    /// </summary>
    private void AddSharedCancel_Click(object? sender, RoutedEventArgs? e)
    {
        _sharedProbe?.Cancel();
        AddSharedPanel.Visibility = Visibility.Collapsed;
        BtnAddShared.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Status line under the shared-address box; null hides it, and offerForce shows the "add
    /// anyway" button.
    /// </summary>
    private void SetSharedStatus(string? text, bool warn = false, bool offerForce = false)
    {
        SharedStatusPanel.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        TxtSharedStatus.Text = text ?? "";
        // Warnings use the fixed amber brush; normal text follows the theme through a resource
        // reference.
        if (warn) TxtSharedStatus.Foreground = LicAmber;
        else TxtSharedStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        BtnSharedForce.Visibility = offerForce ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Checks the address online before adding it: only a clean Ok adds it directly, and other
    /// results offer "add anyway".
    /// </summary>
    private async void AddSharedConfirm_Click(object sender, RoutedEventArgs e)
    {
        string address = TxtSharedAddress.Text.Trim();
        // Rejected addresses are split into duplicates and invalid input by looking them up in the
        // configured mailboxes.
        if (!A.Proxy.CanAddShared(address))
        {
            bool dup = A.Cfg.Mailboxes.Any(m => m.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
            SetSharedStatus(Loc.T(dup ? "L_Mail_AddDuplicate" : "L_Mail_AddInvalid"), warn: true);
            return;
        }
        // Новая проверка отменяет прошлую — иначе медленный прежний ответ перекрыл бы текущий.
        _sharedProbe?.Cancel();
        // Each probe gets its own source with a 30-second limit, and the field points at the
        // latest one.
        var cts = _sharedProbe = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        SetSharedStatus(Loc.F("L_Mail_AddChecking", address));
        var (access, wins) = await A.Proxy.Graph.ProbeMailboxAsync(address, cts.Token);
        // The result is dropped if this probe was cancelled, for example by a newer one, or the
        // form was closed meanwhile.
        if (cts.IsCancellationRequested || AddSharedPanel.Visibility != Visibility.Visible) return;
        // The extra text from the probe is logged in parentheses only when it is not empty.
        AppLogger.Info($"[CONFIG] Shared mailbox {address}: access check = {access}{(wins.Length > 0 ? " (" + wins + ")" : "")}.");
        // Remembers which address was checked, so "add anyway" can tell whether the box was edited
        // since.
        _sharedChecked = address;
        switch (access)
        {
            case MailboxAccess.Ok:
                AddSharedNow(address, Loc.T("L_Mail_AddedOk"));
                break;
            case MailboxAccess.NoAccess:
                SetSharedStatus(Loc.F("L_Mail_AddNoAccess", address), warn: true, offerForce: true);
                break;
            case MailboxAccess.NotFound:
                SetSharedStatus(Loc.F("L_Mail_AddNotFound", address), warn: true, offerForce: true);
                break;
            default:
                SetSharedStatus(Loc.T("L_Mail_AddUnknown"), warn: true, offerForce: true);
                break;
        }
    }

    /// <summary>
    /// Adds without a successful check, but only for the address that was just checked.
    /// </summary>
    private void AddSharedForce_Click(object sender, RoutedEventArgs e)
    {
        string address = TxtSharedAddress.Text.Trim();
        // Проверка устарела после правки адреса — повтор, а не слепое добавление.
        if (!address.Equals(_sharedChecked, StringComparison.OrdinalIgnoreCase))
        {
            // An edited address is checked again instead of being added unchecked.
            AddSharedConfirm_Click(sender, e);
            return;
        }
        AddSharedNow(address, Loc.T("L_Mail_AddedHint"));
    }

    /// <summary>
    /// Address of the last completed probe, compared without regard to case in
    /// AddSharedForce_Click.
    /// </summary>
    private string _sharedChecked = "";

    /// <summary>
    /// Adds the shared mailbox through the proxy; a refusal leaves the form open with an
    /// invalid-address status.
    /// </summary>
    private void AddSharedNow(string address, string message)
    {
        if (!A.Proxy.AddShared(address, false))
        {
            SetSharedStatus(Loc.T("L_Mail_AddInvalid"), warn: true);
            return;
        }
        // Reuses the cancel path to close the form; the probe it cancels has already finished.
        AddSharedCancel_Click(this, new RoutedEventArgs()); // закрыть форму и вернуть кнопку
        Snack(Loc.T("L_App_Title"), message);
    }

    /// <summary>
    /// Enter starts a check, and Escape closes the form.
    /// </summary>
    private void TxtSharedAddress_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { AddSharedConfirm_Click(sender, e); return; }
        if (e.Key == Key.Escape) AddSharedCancel_Click(sender, e);
    }

    /// <summary>
    /// Copies the admin consent link so it can be passed to someone who can approve it.
    /// </summary>
    private void CopyConsentLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(A.Auth.AdminConsentUrl);
            Snack(Loc.T("L_App_Title"), Loc.T("L_Consent_Copied"));
        }
        catch (Exception ex) { AppLogger.Warn("[UI] clipboard: " + ex.Message); }
    }

    /// <summary>
    /// Opens the consent page in the default browser.
    /// </summary>
    private void ApproveConsent_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(A.Auth.AdminConsentUrl);
        // Браузер не сообщает, чем кончилось согласие — просим вернуться и войти.
        Snack(Loc.T("L_App_Title"), Loc.T("L_Consent_AfterApprove"));
    }

    // ---------- Account ----------

    private void UpdateAccountIdentity()
    {
        // Account header: name, email, avatar initials and the sign-in, sign-out and re-login
        // links.
        var p = A.Auth.Profile;
        bool signedIn = p is not null;
        AccName.Text = signedIn ? p!.DisplayName : Loc.T("L_Acc_NotSignedIn");
        AccEmail.Text = p?.Email ?? "";
        if (signedIn)
        {
            // Initials are built from the display name, falling back to the email's local part.
            AccInitials.Text = InitialsOf(p!.DisplayName, p.Email);
            AccInitials.Visibility = Visibility.Visible;
            AccAvatarBg.SetResourceReference(Shape.FillProperty, "Accent");
        }
        else
        {
            AccInitials.Visibility = Visibility.Collapsed;
            AccAvatarBg.SetResourceReference(Shape.FillProperty, "AvatarEmptyBg");
        }
        AccSilhouette.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // При потерянной сессии вместо «Выйти» предлагается войти заново.
        bool relog = signedIn && A.Auth.AuthLost && !_signingIn;
        // Re-login replaces sign-out only when a profile exists, the session was lost and no
        // sign-in is running.
        ReloginPanel.Visibility = relog ? Visibility.Visible : Visibility.Collapsed;
        LinkSignOutBlock.Visibility = signedIn && !relog && !_signingIn
            ? Visibility.Visible : Visibility.Collapsed;
        // The sign-in link is hidden both when signed in and while signing in.
        LinkSignInBlock.Visibility = signedIn || _signingIn ? Visibility.Collapsed : Visibility.Visible;
        SignInProgress.Visibility = _signingIn ? Visibility.Visible : Visibility.Collapsed;
        // The summary counts enabled mailboxes and reports the servers as running only when IMAP
        // and SMTP both run.
        int enabled = A.Cfg.Mailboxes.Count(m => m.Enabled);
        AccSummary.Text = Loc.F("L_Acc_Summary", enabled,
            A.Proxy.ImapRunning && A.Proxy.SmtpRunning ? Loc.T("L_Acc_ServersRunning") : Loc.T("L_Acc_ServersStopped"));
    }

    // ---------- Sign-in ----------

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // A second click during sign-in does nothing.
        if (_signingIn) return;
        _signingIn = true;
        // The first refresh shows the progress state before the interactive sign-in starts.
        RefreshView();
        SignInOutcome result;
        // _signingIn is reset even when sign-in throws, so the buttons come back.
        try { result = await A.SignInInteractiveAsync(); }
        finally { _signingIn = false; }
        // The consent flag is recalculated from each sign-in result, so a later success clears it.
        _consentNeeded = result == SignInOutcome.AdminConsentRequired;
        if (result == SignInOutcome.Error)
            Snack(Loc.T("L_App_Title"), Loc.T("L_Acc_SignInFailed"));
        else if (result == SignInOutcome.TenantBlocked)
            Snack(Loc.T("L_App_Title"), Loc.F("L_Policy_TenantBlocked", A.Auth.LastError));
        else if (result == SignInOutcome.NotConfigured)
            Snack(Loc.T("L_App_Title"), Loc.T("L_Mail_NotConfigured"));
        // The second refresh shows the final state of the sign-in.
        RefreshView();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Sign-out asks for confirmation first; any answer other than the primary button cancels.
        var box = new MessageBox { Title = Loc.T("L_Acc_SignOut"), Content = Loc.T("L_Acc_SignOutConfirm"), PrimaryButtonText = Loc.T("L_Acc_SignOutBtn"), CloseButtonText = Loc.T("L_Common_Cancel") };
        if (await box.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary) return;
        // The snackbar appears after sign-out has finished.
        await A.SignOutAsync();
        Snack(Loc.T("L_App_Title"), Loc.T("L_Acc_SignedOut"));
    }

    /// <summary>
    /// Index 0 of the navigation list is the mail page.
    /// </summary>
    private void AccManage_Click(object sender, RoutedEventArgs e) => Nav.SelectedIndex = 0;
    /// <summary>
    /// The help address comes from the localised strings, so it can differ by language.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e) => OpenUrl(Loc.T("L_Site_Url"));
    /// <summary>
    /// The subject is URI-escaped because it is part of the mailto query.
    /// </summary>
    private void Contact_Click(object sender, RoutedEventArgs e) =>
        OpenUrl("mailto:support@vendor.example?subject=" + Uri.EscapeDataString("ObsaRex"));

    /// <summary>Карточка лицензии и баннер на главной: скрыты до входа.</summary>
    private void UpdateLicense()
    {
        // License card and banner. Both are hidden until signed in; warnings follow a fixed
        // priority.
        var lic = A.License;
        bool signedIn = A.Auth.Profile is not null;
        LicCard.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // The organisation card is updated even when the license card is hidden.
        UpdateOrg();
        if (!signedIn) { LicenseBanner.Visibility = Visibility.Collapsed; return; }

        string tier = lic.TierTitle;
        string exp = lic.LicExp.ToLocalTime().ToString("dd.MM.yyyy");
        // Only trial, pro and expired plans that are not someone else's license count as valid.
        bool valid = lic.Plan is "trial" or "pro" or "expired" && !lic.IsForeign;
        // An empty plan means the check has not answered yet.
        LicStatus.Text = lic.Plan == "" ? Loc.T("L_Lic_Checking")
            : !valid ? Loc.T("L_Lic_NotActive")
            : tier;
        LicLimits.Visibility = valid ? Visibility.Visible : Visibility.Collapsed;
        // Limits line. Example: LimitNet 3 with no gateway limit reads "3, ∞"; both 0 reads "local
        // only"; both null reads "unlimited".
        LicLimits.Text = Loc.F(lic.Plan == "expired" ? "L_Lic_ExpiredOn" : "L_Lic_Until", exp)
            + (lic.Plan == "trial" && lic.MachineTrial ? " · " + Loc.T("L_Lic_TrialMachineNote") : "")
            + "\n"
            + ((lic.LimitNet is not null || lic.LimitGateway is not null) && !(lic.LimitNet == 0 && lic.LimitGateway == 0)
                ? Loc.F("L_Lic_Limits", lic.LimitNet?.ToString() ?? "∞", lic.LimitGateway?.ToString() ?? "∞")
                : lic.LimitNet == 0 && lic.LimitGateway == 0 ? Loc.T("L_Lic_LocalOnly") : Loc.T("L_Lic_Unlimited"));

        // Block reasons come first; without a block, the grace period and then a trial ending
        // within 3 days produce warnings.
        string? warn = lic.Block switch
        {
            LicenseService.LicBlock.Revoked => Loc.T("L_Lic_B_Revoked"),
            LicenseService.LicBlock.Limit => lic.LimitHolder.Length > 0
                ? Loc.F("L_Lic_B_LimitOn", lic.Email, lic.LimitHolder)
                : Loc.F("L_Lic_B_Limit", lic.Email),
            LicenseService.LicBlock.Foreign => Loc.T("L_Lic_B_Foreign"),
            LicenseService.LicBlock.Expired => lic.MachineTrial
                ? Loc.F("L_Lic_B_TrialUsed", exp)
                : lic.WasTrial ? Loc.F("L_Lic_B_TrialEnded", exp) : Loc.T("L_Lic_B_Expired"),
            LicenseService.LicBlock.Offline => Loc.T("L_Lic_B_Offline"),
            _ => lic.InGrace && lic.GraceEnd is { } gEnd
                ? lic.Plan == "expired"
                    ? Loc.F(lic.WasTrial ? "L_Lic_GraceTrial" : "L_Lic_GraceExpired", exp, gEnd.ToLocalTime().ToString("dd.MM.yyyy HH:mm"))
                    : Loc.F("L_Lic_Grace", gEnd.ToLocalTime().ToString("dd.MM.yyyy HH:mm"))
                : lic.IsTrial && lic.LicExp - DateTimeOffset.UtcNow < TimeSpan.FromDays(3)
                    ? Loc.F("L_Lic_TrialEnds", exp)
                    : null
        };
        LicWarn.Text = warn ?? "";
        LicWarn.Visibility = warn is null ? Visibility.Collapsed : Visibility.Visible;
        // Trial and expired plans get a buy action; other plans get an account link.
        bool buy = lic.Plan is "trial" or "expired";
        string action = Loc.T(buy ? "L_Lic_Buy" : "L_Lic_Account");
        LicActionBtn.Content = action;
        LicActionBtn.Visibility = lic.Plan == "" ? Visibility.Collapsed : Visibility.Visible;
        // The home banner appears only when there is a warning; it repeats the same text and
        // action.
        LicenseBanner.Visibility = warn is null ? Visibility.Collapsed : Visibility.Visible;
        LicBannerTitle.Text = Loc.T(lic.IsBlocked ? "L_Lic_BlockedTitle" : "L_Lic_AttentionTitle");
        LicBannerText.Text = warn ?? "";
        LicBannerBtn.Content = action;
        // Red for a blocked license, amber for the other warnings.
        LicBannerIcon.Foreground = lic.IsBlocked ? LicRed : LicAmber;
    }

    // Кисти общие для всего окна — замороженные.
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        // Frozen brushes cannot change, so one instance can be shared by all elements and threads.
        var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
        b2.Freeze();
        return b2;
    }

    private static readonly SolidColorBrush LicRed = Frozen(209, 52, 56);
    private static readonly SolidColorBrush LicAmber = Frozen(217, 163, 0);

    /// <summary>
    /// Opens the account page in the default browser.
    /// </summary>
    private void LicAction_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://vendor.example/account/");

    // ---------- Organization ----------

    private void UpdateOrg()
    {
        // Organisation card, shown after sign-in once the license plan is known.
        var lic = A.License;
        bool show = A.Auth.Profile is not null && lic.Plan != "";
        OrgCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Hiding the card also closes the join form.
        if (!show) { OrgJoinPanel.Visibility = Visibility.Collapsed; return; }
        // Members and owners see the organisation name; everyone else sees "personal"; a centrally
        // managed key adds a note.
        TxtOrgState.Text = lic.OrgRole switch
        {
            "member" => Loc.F("L_Lic_OrgMember", lic.OrgName),
            "owner" => Loc.F("L_Lic_OrgOwner", lic.OrgName),
            _ => Loc.T("L_Lic_Personal"),
        } + (LicenseService.OrgKeyManaged ? "\n" + Loc.T("L_Org_Managed") : "");
        BtnOrgJoin.Content = Loc.T(lic.OrgRole is "member" or "owner" ? "L_Org_Change" : "L_Org_Join");
        // The join button is hidden under a managed key or while the join form is open.
        BtnOrgJoin.Visibility = !LicenseService.OrgKeyManaged && OrgJoinPanel.Visibility != Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the join form with an empty key box and no error.
    /// </summary>
    private void OrgJoin_Click(object sender, RoutedEventArgs e)
    {
        TxtOrgKey.Text = "";
        TxtOrgErr.Visibility = Visibility.Collapsed;
        OrgJoinPanel.Visibility = Visibility.Visible;
        BtnOrgJoin.Visibility = Visibility.Collapsed;
        TxtOrgKey.Focus();
    }

    /// <summary>
    /// Closes the form; UpdateOrg brings back the join button.
    /// </summary>
    private void OrgJoinCancel_Click(object sender, RoutedEventArgs e)
    {
        OrgJoinPanel.Visibility = Visibility.Collapsed;
        UpdateOrg();
    }

    /// <summary>
    /// Marked handled so Enter and Escape do not reach other handlers.
    /// </summary>
    private void TxtOrgKey_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; OrgJoinGo_Click(sender, e); }
        else if (e.Key == Key.Escape) { e.Handled = true; OrgJoinCancel_Click(sender, e); }
    }

    /// <summary>
    /// Sends an organisation key to the license service and shows the result.
    /// </summary>
    private async void OrgJoinGo_Click(object sender, RoutedEventArgs e)
    {
        // Ключ формата 5-5-5-5-5 приводится к верхнему регистру.
        var key = (TxtOrgKey.Text ?? "").Trim();
        // Only keys of five groups of five letters or digits separated by dashes are uppercased;
        // any other text is sent as typed.
        if (Regex.IsMatch(key, @"^[A-Za-z0-9]{5}(-[A-Za-z0-9]{5}){4}$")) key = key.ToUpperInvariant();
        // An empty key is treated like an unknown key and is never sent.
        if (key.Length == 0) { OrgError(Loc.T("L_Org_NotFound")); return; }
        BtnOrgJoinGo.IsEnabled = false;
        TxtOrgErr.Visibility = Visibility.Collapsed;
        // The original button content is saved and restored after the call.
        object label = BtnOrgJoinGo.Content;
        BtnOrgJoinGo.Content = Loc.T("L_Org_Joining");
        try
        {
            var (outcome, orgName) = await A.License.JoinOrgAsync(key);
            if (outcome == "joined")
            {
                OrgJoinPanel.Visibility = Visibility.Collapsed;
                UpdateLicense();
                // Set after UpdateLicense so the "joined" text replaces the state text it wrote.
                TxtOrgState.Text = Loc.F("L_Org_Joined", orgName);
            }
            else OrgError(outcome switch
            {
                "already" => Loc.F("L_Org_Already", orgName),
                "owns_other" => Loc.F("L_Org_OwnsOther", orgName),
                "bad_key" => Loc.T("L_Org_NotFound"),
                _ => Loc.T("L_Org_JoinErr"),
            });
        }
        finally
        {
            BtnOrgJoinGo.IsEnabled = true;
            BtnOrgJoinGo.Content = label;
        }
    }

    /// <summary>
    /// Shows an error under the key box; the form stays open.
    /// </summary>
    private void OrgError(string text)
    {
        TxtOrgErr.Text = text;
        TxtOrgErr.Visibility = Visibility.Visible;
    }

    // ---------- Self-test (service monitor) ----------

    /// <summary>Идёт ли сейчас самотест.</summary>
    private bool _selfTesting;

    /// <summary>Контейнер, куда <see cref="AddTestLine"/> кладёт очередную строку. null → сам отчёт.</summary>
    private Panel? _testTarget;

    /// <summary>Сколько последних строк журнала показывает поле на «Мониторинге».</summary>
    private const int LogTailLines = 12;

    /// <summary>
    /// Runs the end-to-end self-test for the first enabled own mailbox and all enabled shared
    /// mailboxes, and shows each step as it completes.
    /// </summary>
    private async void SelfTest_Click(object sender, RoutedEventArgs e)
    {
        if (_selfTesting) return;
        // The test needs an enabled own mailbox; shared mailboxes alone are not enough.
        var target = A.Cfg.Mailboxes.FirstOrDefault(m => m.Kind == MailboxKind.Own && m.Enabled);
        SelfTestResults.Children.Clear();
        SelfTestResults.Visibility = Visibility.Visible;
        // Missing sign-in or mailbox and a lost session are reported as a single failed line,
        // without starting the test.
        if (A.Auth.Profile is null || target is null)
        {
            AddTestLine(false, Loc.T("L_Test_NeedSignIn"), null);
            return;
        }
        if (A.Auth.AuthLost)
        {
            AddTestLine(false, Loc.T("L_Acc_ReloginNeeded"), null);
            return;
        }
        _selfTesting = true;
        BtnSelfTest.IsEnabled = false;
        var shared = A.Cfg.Mailboxes.Where(m => m.Kind == MailboxKind.Shared && m.Enabled).ToList();
        // Step lines go into their own panel, so the summary and the toggle link can sit below it.
        var details = new StackPanel();
        SelfTestResults.Children.Add(details);
        _testTarget = details;
        // The waiting line is moved to the bottom after each step, so it always follows the newest
        // result.
        var waiting = AddTestLine(null, Loc.T("L_Test_Running"), null);
        string? lastMailbox = null;
        try
        {
            var progress = new Progress<SelfTest.Step>(s =>
            {
                details.Children.Remove(waiting);
                // A header is added each time the step's mailbox differs from the previous step's.
                if (s.Mailbox != lastMailbox)
                {
                    lastMailbox = s.Mailbox;
                    AddTestHeader(Loc.F(s.Shared ? "L_Test_MbShared" : "L_Test_MbOwn", s.Mailbox));
                }
                AddTestLine(s.Ok, Loc.T("L_Test_Step_" + s.Key), s);
                details.Children.Add(waiting);
            });
            // The whole run is cut off after 5 minutes.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var steps = await new SelfTest(A.Proxy, A.Cfg).RunAsync(target, shared, progress, cts.Token);
            details.Children.Remove(waiting);
            // An empty step list counts as a failure.
            bool ok = steps.Count > 0 && steps.All(s => s.Ok);
            // The number of distinct mailboxes among all steps, passed or not, is shown in the
            // success text.
            int passed = steps.Select(s => s.Mailbox).Distinct().Count();
            // Итог — под этапами; ссылка сворачивает и разворачивает подробности.
            _testTarget = SelfTestResults;
            // The margin separates a failed summary from the steps; a successful one sits directly
            // under them.
            AddTestLine(ok, ok ? Loc.F("L_Test_AllOkShort", passed, DateTime.Now.ToString("HH:mm")) : Loc.T("L_Test_SomeFailed"),
                null, bold: true).Margin = new Thickness(0, ok ? 0 : 10, 0, 0);
            var linkText = new Run();
            var link = new Hyperlink(linkText) { TextDecorations = null };
            link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
            var hideBtn = new TextBlock(link) { FontSize = 12 };
            hideBtn.Margin = new Thickness(22, 4, 0, 0);
            // The link text always describes what a click will do next.
            void Sync() => linkText.Text = Loc.T(details.Visibility == Visibility.Visible ? "L_Test_HideDetails" : "L_Test_ShowDetails");
            bool touched = false;
            // Any click marks the details as touched, which stops the automatic collapse.
            link.Click += (_, _) => { touched = true; details.Visibility = details.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; Sync(); };
            Sync();
            SelfTestResults.Children.Add(hideBtn);
            // After a success the details collapse after 4 s unless the link was used or the
            // results were cleared meanwhile.
            if (ok)
                _ = Dispatcher.InvokeAsync(async () =>
                    {
                        await Task.Delay(TimeSpan.FromSeconds(4));
                        if (!touched && SelfTestResults.Children.Contains(details))
                        {
                            details.Visibility = Visibility.Collapsed;
                            Sync();
                        }
                    });
        }
        catch (Exception ex)
        {
            // An exception becomes a failed line under the steps already shown.
            details.Children.Remove(waiting);
            AddTestLine(false, ex.Message, null);
        }
        finally { _selfTesting = false; _testTarget = null; BtnSelfTest.IsEnabled = true; }
    }

    /// <summary>Заголовок группы этапов (ящик).</summary>
    private void AddTestHeader(string text)
    {
        // The top margin is 10 when the target panel already has content, otherwise 0.
        var tb = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, (_testTarget ?? SelfTestResults).Children.Count > 0 ? 10 : 0, 0, 2) };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        (_testTarget ?? SelfTestResults).Children.Add(tb);
    }

    /// <summary>Подробность этапа: текст и длительность.</summary>
    private static string TestDetail(SelfTest.Step s)
    {
        // The no-arrival marker is replaced by its localised text.
        string d = s.Detail == SelfTest.NoArrival ? Loc.T("L_Test_NoArrival") : s.Detail;
        // Example: a step that took 12.06 s gets " · 12.1 s"; steps with no duration get no
        // suffix.
        return d + (s.Took > TimeSpan.Zero ? $" · {s.Took.TotalSeconds:0.0} s" : "");
    }

    /// <summary>
    /// Adds one result row to _testTarget, or to the report itself when no target is set, and
    /// returns it so callers can move or style it.
    /// </summary>
    private FrameworkElement AddTestLine(bool? ok, string text, SelfTest.Step? step, bool bold = false)
    {
        // Two columns: a fixed-width icon, then text that takes the remaining width and wraps.
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Значок: галочка, крестик или ожидание (ok = null).
        var mark = new TextBlock
        {
            Text = ok == true ? "\uE73E" : ok == false ? "\uE711" : "\uE916",
            FontFamily = (FontFamily)FindResource("IconFont"),
            FontSize = 13,
            Width = 22,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = ok == true ? new SolidColorBrush(Color.FromRgb(0x10, 0x7c, 0x41))
                : ok is false ? LicRed : LicAmber
        };
        // Bold is used only for the summary line.
        var label = new TextBlock
        {
            Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
        grid.Children.Add(mark);

        var stack = new StackPanel();
        Grid.SetColumn(stack, 1);
        stack.Children.Add(label);
        // The detail line is added only when the step has text or a positive duration.
        if (step is not null && (step.Detail.Length > 0 || step.Took > TimeSpan.Zero))
        {
            var d = new TextBlock { Text = TestDetail(step), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
            d.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
            stack.Children.Add(d);
        }
        grid.Children.Add(stack);

        (_testTarget ?? SelfTestResults).Children.Add(grid);
        return grid;
    }

    // ---------- License ----------

    // Manual check bypasses the usual throttle.
    private async void LicCheck_Click(object sender, RoutedEventArgs e)
    {
        // A manual check runs past the usual throttle; the button is disabled until it ends.
        LicCheckBtn.IsEnabled = false;
        try { await A.License.TickAsync(true); }
        finally { LicCheckBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Opens the developer site in the default browser.
    /// </summary>
    private void DevSite_Click(object sender, RoutedEventArgs e) => OpenUrl("https://vendor.example/");

    /// <summary>Открытие ссылки через оболочку ОС; mailto: — почтовым приложением по умолчанию.</summary>
    private static void OpenUrl(string url)
    {
        // Any failure to open the link is ignored silently.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    // ---------- Monitor ----------

    private void UpdateServiceCard()
    {
        // The service card exists only in the control mode of the app.
        if (!AppEnv.IsControl) { SvcCard.Visibility = Visibility.Collapsed; return; }
        SvcCard.Visibility = Visibility.Visible;
        var s = A.ServiceStatus;
        if (A.ServiceOnline && s is not null)
        {
            DotSvc.Fill = Res("OkGreen");
            // A pending version means an update is in progress, which replaces the running text.
            TxtSvcState.Text = s.PendingVersion is null
                ? Loc.F("L_Svc_Running", s.Version, s.Started.Date == DateTime.Today ? s.Started.ToString("HH:mm") : s.Started.ToString("dd.MM HH:mm"))
                : Loc.F("L_Svc_Updating", s.PendingVersion);
            TxtSvcState.Foreground = Res("TextPrimary");
            BtnSvcRestart.IsEnabled = true;
        }
        else
        {
            DotSvc.Fill = Res("WarnAmber");
            // Offline states: no access, stopped, or no response for any other problem.
            TxtSvcState.Text = Loc.T(A.ServiceProblem switch
            {
                "access-denied" => "L_Svc_NoAccess",
                "stopped" => "L_Svc_Stopped",
                _ => "L_Svc_NoResponse",
            });
            TxtSvcState.Foreground = Res("WarnAmber");
            // Restart is possible only while the service responds.
            BtnSvcRestart.IsEnabled = false;
        }
    }

    /// <summary>
    /// Asks the service to restart, then polls its state again whatever the call's outcome.
    /// </summary>
    private async void SvcRestart_Click(object sender, RoutedEventArgs e)
    {
        BtnSvcRestart.IsEnabled = false;
        try { await ServiceClient.CallAsync("restart"); }
        catch (Exception ex) { Snack(Loc.T("L_Svc_Title"), ex.Message); }
        await A.PollServiceAsync();
    }

    private void UpdateSessionCard()
    {
        var a = A.Auth;
        // Session card: the account email, or a placeholder when not signed in.
        TxtMsEmail.Text = a.Profile?.Email ?? Loc.T("L_Mon_NoAccount");
        // Signed in with a known expiry shows the expiry time; without one, "OK"; signed out, a
        // re-login or sign-in prompt.
        TxtSesExpiry.Text = a.IsSignedIn
            ? a.TokenExpiresOn is { } exp
                ? Loc.F("L_Mon_TokenUntil", exp.ToLocalTime().ToString("HH:mm"))
                : Loc.T("L_Mon_TokenOk")
            : Loc.T(a.AuthLost ? "L_Acc_ReloginNeeded" : "L_Mon_PillNeedSignIn");
        // The sign-in button is shown only while signed out.
        BtnSesSignIn.Visibility = a.IsSignedIn ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>VM строки ящика на мониторинге: точка активности + колонки.</summary>
    public sealed class MonMailboxVM
    {
        /// <summary>
        /// One monitor row per configured mailbox, enabled or not.
        /// </summary>
        public string Address { get; init; } = "";
        public string ActiveText { get; init; } = "";
        public string LastText { get; init; } = "";
        public Brush Dot { get; init; } = null!;
        /// <summary>
        /// Disabled mailboxes are drawn at half opacity.
        /// </summary>
        public double TextOpacity { get; init; } = 1;
    }

    /// <summary>Карточка «Ящики» на мониторинге: активность каждого ящика. Видна, только
    /// если ящиков больше одного.</summary>
    private void UpdateMonitorMailboxes()
    {
        // The card is hidden with one mailbox or none, but the list is filled anyway.
        MonMailboxesCard.Visibility = A.Cfg.Mailboxes.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        MonMailboxList.ItemsSource = A.Cfg.Mailboxes.Select(m =>
        {
            var act = A.Proxy.ActivityOf(m.Address);
            // Last activity shows the protocol and a time, with the date added when it was not
            // today.
            string last = act.Last is { } t
                ? act.LastProtocol + " · " + (t.Date == DateTime.Today ? t.ToString("HH:mm") : t.ToString("dd.MM HH:mm"))
                : Loc.T("L_Mon_MbNever");
            return new MonMailboxVM
            {
                Address = m.Address,
                ActiveText = m.Enabled ? act.Active.ToString() : Loc.T("L_Mon_MbOff"),
                LastText = last,
                Dot = Res(!m.Enabled ? "TextMuted" : act.Active > 0 ? "OkGreen" : "TextSecondary"),
                TextOpacity = m.Enabled ? 1 : 0.5
            };
        }).ToList();
    }

    /// <summary>Карточки серверов: порты, область доступа и число соединений по каждому протоколу.</summary>
    private void UpdateServersCard()
    {
        // The mailbox and firewall cards are refreshed together with the server cards.
        UpdateMonitorMailboxes();
        UpdateMonitorFirewall();
        TxtMonServer.Text = Loc.F("L_Mon_ServerName", A.Proxy.ServerAddressText);
        string mbScope = Loc.T(A.Proxy.MailboxesOnNetwork ? "L_Mon_ScopeNet" : "L_Mon_ScopeLocal");
        // One local helper fills the four fields of each protocol card; a stopped protocol shows
        // dashes and "port busy".
        void SetProto(bool running, IReadOnlyList<int> ports, int sessions, Ellipse dot, TextBlock p, TextBlock scope, TextBlock conn)
        {
            dot.Fill = Res(running ? "OkGreen" : "WarnAmber");
            p.Text = running ? string.Join(", ", ports) : "—";
            scope.Text = running ? mbScope : Loc.T("L_Mon_PortBusy");
            conn.Text = running ? sessions.ToString() : "—";
        }
        SetProto(A.Proxy.ImapRunning, A.Proxy.ImapPorts, A.Proxy.ImapSessions, DotImap, TxtImapPorts, TxtImapScope, TxtImapConn);
        SetProto(A.Proxy.Pop3Running, A.Proxy.Pop3Ports, A.Proxy.Pop3Sessions, DotPop3, TxtPop3Ports, TxtPop3Scope, TxtPop3Conn);
        SetProto(A.Proxy.SmtpRunning, A.Proxy.SmtpPorts, A.Proxy.SmtpSessions, DotSmtp, TxtSmtpPorts, TxtSmtpScope, TxtSmtpConn);
        var pol = A.Proxy.Relay;
        if (pol.Running)
        {
            DotGw.Fill = Res("OkGreen");
            // Gateway ports come from its actual bindings, not from the checkboxes.
            TxtGwPorts.Text = string.Join(", ", pol.Bindings.Select(b => b.Item2).Distinct().OrderBy(x => x));
            TxtGwScope.Text = Loc.T(A.Proxy.GatewayOnNetwork ? "L_Mon_ScopeDevices" : "L_Mon_ScopeLocal");
            // Gateway connections are the active counts summed over all devices.
            TxtGwConn.Text = pol.Devices.Sum(d => d.Active).ToString();
        }
        else
        {
            // Not running is amber only when the gateway is enabled and allowed; otherwise it
            // shows grey as off.
            DotGw.Fill = Res(A.Cfg.Relay.Enabled && !PolicyStore.GatewayDisabled ? "WarnAmber" : "TextMuted");
            TxtGwPorts.Text = "—";
            TxtGwScope.Text = Loc.T(A.Cfg.Relay.Enabled && !PolicyStore.GatewayDisabled ? "L_Mon_GwNotRunning" : "L_Mon_GwOff");
            TxtGwConn.Text = "—";
        }
    }

    // ---------- Activity log ----------

    /// <summary>В поле журнала попадают только события, переведённые в понятные фразы.</summary>
    private void OnLogged(LogEntry e)
    {
        // Событие прилетает из фоновых потоков: писать в TextBox — только через Dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            // Only entries the humanizer translates are shown; null means the entry is skipped.
            string? line = LogHumanizer.Line(e);
            if (line is not null) AppendHumanLine(line);
        });
    }

    /// <summary>
    /// Keeps the last LogTailLines lines. Example: a 13th line removes the oldest one, leaving 12.
    /// </summary>
    private void AppendHumanLine(string line)
    {
        _humanLog.Add(line);
        if (_humanLog.Count > LogTailLines) _humanLog.RemoveRange(0, _humanLog.Count - LogTailLines);
        TxtLog.Text = string.Join(Environment.NewLine, _humanLog);
        // Scrolls to the newest line after each append.
        TxtLog.ScrollToEnd();
    }

    /// <summary>Строим хвост журнала заново из последних событий в памяти.</summary>
    private void RebuildHumanLog()
    {
        // Rebuilds from the logger's recent events, so the tail uses the current language.
        _humanLog.Clear();
        TxtLog.Clear();
        foreach (var e in AppLogger.RecentEvents())
        {
            string? line = LogHumanizer.Line(e);
            if (line is not null) AppendHumanLine(line);
        }
        // The placeholder is shown only when no recent event could be translated.
        if (_humanLog.Count == 0) TxtLog.Text = Loc.T("L_Mon_LogEmpty");
    }

    private void ToggleLog_Click(object sender, RoutedEventArgs e)
    {
        // The expanded state is saved in config, so it survives a restart.
        A.Cfg.MonitorLogExpanded = !A.Cfg.MonitorLogExpanded;
        A.SaveConfig();
        ApplyLogExpandState();
    }

    /// <summary>Панель журнала и шеврон; при развороте журнал перестраивается из памяти.</summary>
    private void ApplyLogExpandState()
    {
        // Shows or hides the log area and swaps the chevron icon.
        bool on = A.Cfg.MonitorLogExpanded;
        LogExpandArea.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        LogChevronGlyph.Text = char.ConvertFromUtf32(on ? 0xE70E : 0xE70D);
        // Expanding rebuilds the tail from memory.
        if (on) RebuildHumanLog();
    }

    /// <summary>
    /// Opens the full log file in the editor.
    /// </summary>
    private void OpenLog_Click(object sender, RoutedEventArgs e) => AppLogger.OpenInEditor();

    /// <summary>
    /// Copies the whole log, not only the tail shown on screen.
    /// </summary>
    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(AppLogger.ReadAll());
            Snack(Loc.T("L_App_Title"), Loc.T("L_Log_Copied"));
        }
        catch (Exception ex) { AppLogger.Warn("Log copy: " + ex.Message); }
    }

    // ---------- Settings ----------

    private void Autostart_Click(object sender, RoutedEventArgs e)
    {
        // Packaged and unpackaged installs register autostart differently; the packaged call runs
        // without being awaited.
        A.Cfg.Autostart = ChkAutostart.IsChecked == true;
        if (!AppEnv.IsPackaged)
            Autostart.Apply(A.Cfg.Autostart);
        else
            _ = Autostart.ApplyPackagedAsync(A.Cfg.Autostart);
        // The config is saved whichever path was used.
        A.SaveConfig();
    }

    private void UpdateSettingsLabels()
    {
        // A configured language that is not supported gets a note naming the system language in
        // use.
        LblLangNote.Text = LanguageHelper.Supported.Contains(A.Cfg.Language)
            ? Loc.T("L_Set_LangDesc")
            : Loc.F("L_Set_LangSystemNote", LanguageHelper.DisplayName(LanguageHelper.SystemLanguage()));
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips the selection made by the constructor.
        if (_suppressThemeEvents) return;
        // Tags that are not a valid theme name are ignored.
        if ((CbTheme.SelectedItem as FrameworkElement)?.Tag is string tag && Enum.TryParse(tag, out ThemeMode mode))
            A.ApplyThemeMode(mode);
    }

    private void Lang_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips the selection made by the constructor.
        if (_suppressLangEvents) return;
        if ((CbLang.SelectedItem as FrameworkElement)?.Tag is not string tag) return;
        A.ApplyLanguage(tag);
        // Texts built in code do not follow the language switch by themselves, so they are rebuilt
        // here.
        RefreshTexts();
    }

    private void RefreshTexts()
    {
        // Rebuilds every text set in code after a language change, then runs a full RefreshView.
        UpdateSettingsLabels();
        TxtVersion.Text = Loc.F("L_About_Version", Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "—");
        // Log lines are translated again into the new language.
        RebuildHumanLog();
        UpdateAccessUi();
        RefreshAccessChips();
        RefreshIpChips();
        UpdateRelayFwWarn();
        UpdateRelayEditable();
        UpdateRelaySendersSummary();
        UpdateMonitorFirewall();
        // Результаты самотеста на прежнем языке убираются, если тест сейчас не идёт.
        if (!_selfTesting)
        {
            // Old test lines are cleared because they were written in the previous language.
            SelfTestResults.Children.Clear();
            SelfTestResults.Visibility = Visibility.Collapsed;
        }
        RefreshView();
    }

    // ---------- Navigation ----------

    private bool _suppressNav;

    private void Nav_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selecting here clears the footer; the flag stops the footer's handler from clearing this
        // list in turn.
        if (PageMail is null || _suppressNav || Nav.SelectedItem is not ListBoxItem item) return;
        _suppressNav = true;
        NavFooter.SelectedIndex = -1;
        _suppressNav = false;
        // Items without a Tag fall back to the mail page.
        ShowPage(item.Tag as string ?? "mail");
    }

    private void NavFooter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The footer holds only the about page; a selection there clears the main navigation.
        if (PageMail is null || _suppressNav || NavFooter.SelectedIndex < 0) return;
        _suppressNav = true;
        Nav.SelectedIndex = -1;
        _suppressNav = false;
        ShowPage("about");
    }

    private void ShowPage(string tag)
    {
        // Exactly one page is visible; an unknown tag hides them all.
        PageMail.Visibility = tag == "mail" ? Visibility.Visible : Visibility.Collapsed;
        PageRelay.Visibility = tag == "relay" ? Visibility.Visible : Visibility.Collapsed;
        PageBackup.Visibility = tag == "backup" ? Visibility.Visible : Visibility.Collapsed;
        PageAccount.Visibility = tag == "account" ? Visibility.Visible : Visibility.Collapsed;
        // The backup mailbox list is refreshed only when that page is shown.
        if (tag == "backup") UpdateBackupMailboxes();
        PageSettings.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        PageMonitor.Visibility = tag == "monitor" ? Visibility.Visible : Visibility.Collapsed;
        PageAbout.Visibility = tag == "about" ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SelectAccountTab()
    {
        // Selecting the account item fires Nav_Changed, which shows the page.
        foreach (var it in Nav.Items)
            if (it is ListBoxItem { Tag: "account" } item) { Nav.SelectedItem = item; return; }
    }

    // ---------- Snackbar ----------

    private void Snack(string title, string message)
    {
        // Each call creates its own snackbar in the host, shown for 4 s.
        var sb = new Wpf.Ui.Controls.Snackbar(SnackbarHost)
        {
            Title = title,
            Content = message,
            Timeout = TimeSpan.FromSeconds(4),
            Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary
        };
        sb.Show();
    }

    /// <summary>Инициалы аватара из имени или логина.</summary>
    internal static string InitialsOf(string? name, string? email)
    {
        // Example: an empty name and the email "sales.team@…" give "sales.team", which splits into
        // "ST".
        string s = string.IsNullOrWhiteSpace(name) ? (email ?? "").Split('@')[0] : name!;
        var parts = s.Split(' ', '.', '-', '_');
        string r = "";
        foreach (var pt in parts)
            if (pt.Length > 0 && r.Length < 2) r += char.ToUpperInvariant(pt[0]);
        // "?" is returned when no part has a letter, for example for empty input.
        return r.Length > 0 ? r : "?";
    }

    /// <summary>Ключ сортировки IP-списка: сначала подсети, затем одиночные адреса;
    /// внутри группы — IPv4 по возрастанию, прочие адреса с нулевым ключом.</summary>
    internal static (int, uint) IpSortKey(string s)
    {
        // The prefix length is ignored for sorting; only the address part is parsed.
        string ip = s.Split('/')[0];
        uint v4 = 0;
        if (IPAddress.TryParse(ip, out var addr))
        {
            var b = addr.GetAddressBytes();
            if (b != null && b.Length == 4) v4 = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        }
        return (!s.Contains('/') ? 1 : 0, v4);
    }
}
