/*
 * Code-behind for a dialog that shows one mailbox's connection settings (address, server, ports,
 * password) and lets the user copy them, reveal or regenerate the password, delete the mailbox,
 * and open info hints. The constructor fills every field from the App's Proxy and Cfg. Copy
 * actions go through ToClipboard, and only a successful copy triggers the visual feedback (Pulse,
 * FlashIcon, FlashButton), which After undoes 1.4 s later. A revealed password is masked again by
 * the _pwdHide timer or when the window is deactivated. ShowHint builds a hint, OpenHintOver lays
 * it over its card, and _hintWatch polls the cursor until the hint closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ObsaRex.Models;
using ObsaRex.Services;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace ObsaRex {

public partial class MailboxEditWindow : FluentWindow {
    /// <summary>
    /// Shorthand for the running App, the source of Proxy, Cfg and the theme flag used throughout.
    /// </summary>
    private static App A => App.Current;
    private const string GlyphCopy = "\uE8C8";
    private const string GlyphCheck = "\uE73E";
    private const string GlyphInfo = "\uE946";
    /// <summary>
    /// The mailbox this dialog shows; the password lookup, regeneration and deletion all act on it.
    /// </summary>
    private readonly Mailbox _mb;
    /// <summary>
    /// True while the password is shown in plain text; RenderPassword reads it to choose between
    /// text and bullets.
    /// </summary>
    private bool _showPassword;
    /// <summary>
    /// PwdVisible is declared further down, but static fields are initialised before any instance,
    /// so this interval is already 15 s.
    /// </summary>
    private readonly DispatcherTimer _pwdHide = new(DispatcherPriority.Normal) {
        Interval = PwdVisible
    };

    // i-Hinweis – bewusst KEINE schwebende Wolke:
    // der Hinweis öffnet sich am Rand der Kachel selbst und überdeckt sie,
    // erst beim Wegbewegen der Maus verschwindet er. So klebt er strikt an
    // seinem Feld (kein Nachlauf, kein erschlagender Tooltip).
    private static readonly TimeSpan PwdVisible = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Polls the cursor every 120 ms. Because CloseHint runs only after two misses in a row, the
    /// hint closes about 240 ms after the pointer leaves both the hint and its anchor.
    /// </summary>
    private readonly DispatcherTimer _hintWatch = new() {
        Interval = TimeSpan.FromMilliseconds(120)
    };
    /// <summary>
    /// The element that opened the hint; hovering it also counts as "inside", so the hint stays
    /// open while the pointer rests on the i button.
    /// </summary>
    private FrameworkElement? _hintAnchor;
    /// <summary>
    /// Kind of the open hint ("imap", "smtp", "pop3", "pwd"); ShowHint ignores a repeat request for
    /// the same kind.
    /// </summary>
    private string? _hintKind;
    /// <summary>
    /// Consecutive ticks on which the cursor was outside; any hit resets it to 0.
    /// </summary>
    private int _hintMiss;
    private void InitHintWatch() {
        // die Maus kurz verfehlen schließt den Hinweis nicht
        _hintWatch.Tick += (_, _) => {
            // The popup was closed some other way, so polling is no longer needed.
            if (!HintPopup.IsOpen) { _hintWatch.Stop(); return; }
            if (IsCursorOver(HintBox) || (_hintAnchor != null && IsCursorOver(_hintAnchor))) {
                _hintMiss = 0;
                return;
            }
            // Example: the first tick outside sets 1 and keeps the hint; the second sets 2 and
            // closes it.
            if (++_hintMiss >= 2) CloseHint();
        };
        // Deactivating, moving or resizing the window closes the hint, so it is not left detached
        // from the card it covers.
        Deactivated += (_, _) => CloseHint();
        LocationChanged += (_, _) => CloseHint();
        SizeChanged += (_, _) => CloseHint();
        PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Escape && HintPopup.IsOpen) {
                CloseHint();
                e.Handled = true;
            }
        };
        // Stops polling and drops the popup so nothing outlives the window.
        Closed += (_, _) => { _hintWatch.Stop(); HintPopup.IsOpen = false; };
    }

    // Cursor über dem SICHTBAREN Feld? IsMouseOver allein nützt hier nichts:
    // Popup-Controls liegen im eigenen Fenster, die Kachel behauptet daher
    // fälschlich "Maus drüber" und der Hinweis bliebe offen.
    private static bool IsCursorOver(FrameworkElement el) {
        // An invisible or not yet measured element never counts as hovered.
        if (!el.IsVisible || el.ActualWidth <= 0) return false;
        var p = Mouse.GetPosition(el);
        // Allows a 2-pixel margin on every side, so the cursor grazing the edge still counts as
        // inside.
        return p.X >= -2 && p.Y >= -2 && p.X <= el.ActualWidth + 2 && p.Y <= el.ActualHeight + 2;
    }

    /// <summary>
    /// Clearing _hintKind lets the next ShowHint of the same kind open the hint again.
    /// </summary>
    private void CloseHint() {
        _hintWatch.Stop();
        HintPopup.IsOpen = false;
        _hintKind = null;
        _hintAnchor = null;
    }

    public MailboxEditWindow(Mailbox mb, string glyph) {
        _mb = mb;
        InitializeComponent();
        // Runs once the native window exists, using the app's current dark-mode flag.
        SourceInitialized += (_, _) => ThemeHelper.ApplyDarkTitleBar(this, A.IsDark);
        // zwingend in das bestehende Fenster einpassen, nie davon abschneiden
        Loaded += (_, _) => FitToOwner();
        InitHintWatch();
        _pwdHide.Tick += (_, _) => HidePasswordNow();
        Deactivated += (_, _) => HidePasswordNow();   // weg vom Fenster = zu
        Closed += (_, _) => _pwdHide.Stop();

        TxtGlyph.Text = glyph;
        TxtHeading.Text = mb.Address;
        // Shared and own mailboxes get different intro texts.
        TxtIntro.Text = Loc.T(mb.Kind == MailboxKind.Shared ? "L_MboxEdit_IntroShared" : "L_MboxEdit_IntroOwn");
        TxtAddress.Text = mb.Address;
        var sv = A.Proxy.ServerAddressText;
        // All three protocols show the same server address text.
        TxtImapServer.Text = TxtSmtpServer.Text = TxtPop3Server.Text = sv;
        TxtImapPort.Text = A.Cfg.ImapPort.ToString();
        // All configured SMTP ports are listed; for example {25, 587} gives "25, 587".
        TxtSmtpPort.Text = string.Join(", ", A.Cfg.SmtpPorts);
        TxtPop3Port.Text = A.Cfg.Pop3Port.ToString();
        // Delete is offered only for shared mailboxes that did not come from a policy.
        BtnDelete.Visibility = mb.Kind == MailboxKind.Shared && !mb.FromPolicy
            ? Visibility.Visible : Visibility.Collapsed;
        // _showPassword is still false here, so the password starts out masked.
        RenderPassword();
    }

    /// <summary>
    /// Caps the dialog at the owner's height and centres it vertically over the owner. Example:
    /// owner Top 100, height 800, dialog 500 gives Top = 100 + (800 − 500) / 2 = 250. Without an
    /// owner, or with one no taller than 200, only the work-area height is used as the cap.
    /// </summary>
    private void FitToOwner() {
        var owner = Owner;
        if (owner != null && owner.ActualHeight > 200) {
            MaxHeight = owner.ActualHeight;
            if (ActualHeight > MaxHeight) Height = MaxHeight;
            Top = owner.Top + (owner.ActualHeight - Math.Min(ActualHeight, MaxHeight)) / 2;
            return;
        }
        MaxHeight = SystemParameters.WorkArea.Height;
    }

    // ---- kopieren mit Erfolgsrückmeldung --------------------------------

    private static bool ToClipboard(string text) {
        // A clipboard failure is logged and reported as false, and callers then skip their success
        // feedback.
        try { Clipboard.SetText(text); return true; }
        catch (Exception ex) { AppLogger.Warn($"[UI] clipboard: {ex.Message}"); return false; }
    }

    /// <summary>
    /// One-shot timer: it stops itself on the first tick, so restore runs exactly once, after 1.4
    /// s.
    /// </summary>
    private static void After(Action restore) {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
        t.Tick += (_, _) => { t.Stop(); restore(); };
        t.Start();
    }

    /// <summary>
    /// Shows a green check in place of the copy glyph. A null restoreBrushKey clears the local
    /// foreground so the styled or inherited colour returns.
    /// </summary>
    private static void FlashIcon(TextBlock icon, string? restoreBrushKey) {
        icon.Text = GlyphCheck;   // Häkchen
        icon.SetResourceReference(TextBlock.ForegroundProperty, "OkGreen");
        After(() => {
            icon.Text = GlyphCopy;
            if (restoreBrushKey == null) icon.ClearValue(TextBlock.ForegroundProperty);
            else icon.SetResourceReference(TextBlock.ForegroundProperty, restoreBrushKey);
        });
    }

    /// <summary>
    /// Opacity runs 0 → 0.35 in 150 ms, reverses and repeats twice, giving two blinks of about 600
    /// ms in total. Pill icons default to the TextMuted brush; address and password pass null.
    /// </summary>
    private static void Pulse(Border flash, TextBlock icon, string? iconBrushKey = "TextMuted") {
        // eine zweimal aufblitzende Farbfläche hinter dem Feld
        flash.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.35,
            TimeSpan.FromMilliseconds(150)) {
            AutoReverse = true, RepeatBehavior = new RepeatBehavior(2), EasingFunction = new QuadraticEase()
        });
        FlashIcon(icon, iconBrushKey);
    }

    private void CopyAddress_Click(object sender, RoutedEventArgs e) {
        if (!ToClipboard(_mb.Address)) return;
        Pulse(FlashAddr, IcoAddrCopy, null);
    }

    /// <summary>
    /// The sender's Tag picks the pill; any other tag, or none, falls back to IMAP.
    /// </summary>
    private void Pill_Click(object sender, MouseButtonEventArgs e) {
        var (text, flash, icon) = ((sender as FrameworkElement)?.Tag as string) switch {
            "smtp" => (TxtSmtpServer.Text, FlashSmtp, IcoSmtpCopy),
            "pop3" => (TxtPop3Server.Text, FlashPop3, IcoPop3Copy),
            _ => (TxtImapServer.Text, FlashImap, IcoImapCopy)
        };
        if (!ToClipboard(text)) return;
        Pulse(flash, icon);
    }

    /// <summary>
    /// Fetches the password from the proxy on every call and masks it with one bullet per
    /// character. The timer and the bar animation are always reset first (a null animation removes
    /// the old one), so each reveal gets the full 15 s and a full bar.
    /// </summary>
    private void RenderPassword() {
        var pwd = A.Proxy.PasswordFor(_mb);
        TxtPassword.Text = _showPassword ? pwd : new string('•', pwd.Length);
        IcoShow.Text = _showPassword ? "\uED1A" : "\uE890";   // Durchgestrichenes Auge
        BtnShow.ToolTip = Loc.T(_showPassword ? "L_Client_Hide" : "L_Client_Show");
        _pwdHide.Stop();
        PwdTimerScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PwdTimerBar.Visibility = _showPassword ? Visibility.Visible : Visibility.Collapsed;
        if (!_showPassword) return;
        // die Lebensdauer des angehobenen Passworts als abnehmenden Balken
        _pwdHide.Start();
        PwdTimerScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(1, 0, PwdVisible));
    }

    /// <summary>
    /// Called by the timer and on deactivation; when already hidden it only stops the timer.
    /// </summary>
    private void HidePasswordNow() {
        _pwdHide.Stop();
        if (!_showPassword) return;
        _showPassword = false;
        RenderPassword();
    }

    private void ShowPassword_Click(object sender, RoutedEventArgs e) {
        _showPassword = !_showPassword;
        RenderPassword();
    }

    private void CopyPassword_Click(object sender, RoutedEventArgs e) {
        if (!ToClipboard(A.Proxy.PasswordFor(_mb))) return;
        Pulse(FlashPwd, IcoPwdCopy, null);
    }

    /// <summary>
    /// The password is replaced only after the primary button is confirmed; it is then revealed and
    /// its field blinks.
    /// </summary>
    private async void NewPassword_Click(object sender, RoutedEventArgs e) {
        var box = new Wpf.Ui.Controls.MessageBox {
            Title = Loc.T("L_Client_NewPassword"),
            Content = Loc.F("L_MboxEdit_NewPasswordConfirm", _mb.Address),
            PrimaryButtonText = Loc.T("L_Client_NewPassword"),
            CloseButtonText = Loc.T("L_Common_Cancel")
        };
        if (await box.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary) return;
        A.Proxy.RegeneratePassword(_mb);
        _showPassword = true;            // gleich offen zeigen, damit
        RenderPassword();                // das neue Passwort sichtbar ist
        FlashOnly(FlashPwd);
    }

    private void CopyAll_Click(object sender, RoutedEventArgs e) {
        int imap = A.Cfg.ImapPort;
        // Prefers 587 if it is configured, otherwise takes the first port; an empty list yields 0.
        int smtp = A.Cfg.SmtpPorts.Contains(587) ? 587 : A.Cfg.SmtpPorts.FirstOrDefault();
        var enc = Loc.T(A.Proxy.TlsEnabled ? "L_MboxEdit_EncOn" : "L_MboxEdit_EncOff");
        var text = Loc.F("L_MboxEdit_CopyTemplate", _mb.Address, A.Proxy.ServerAddressText,
            imap, smtp, enc, A.Proxy.PasswordFor(_mb));
        if (!ToClipboard(text)) return;
        FlashButton(BtnCopyAll, "L_Client_CopyAll");
    }

    /// <summary>
    /// Temporarily replaces the caption with a check mark, then binds it back to the resource
    /// restoreKey.
    /// </summary>
    private static void FlashButton(ContentControl button, string restoreKey) {
        button.Content = "✓ " + Loc.T("L_MboxEdit_Copied");
        After(() => button.SetResourceReference(ContentProperty, restoreKey));
    }

    /// <summary>
    /// The same two-blink animation as Pulse, without the icon change.
    /// </summary>
    private static void FlashOnly(Border flash) => flash.BeginAnimation(OpacityProperty,
        new DoubleAnimation(0, 0.35, TimeSpan.FromMilliseconds(150)) {
            AutoReverse = true, RepeatBehavior = new RepeatBehavior(2), EasingFunction = new QuadraticEase()
        });

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    // ---- info CARDS that unfold a sheet ---------------------------------
    // Hover OR click – a pure hover timer killed itself the moment the
    // pointer left the card, and the click was swallowed by the button.

    private void Info_Enter(object sender, MouseEventArgs e) => ShowHint(sender);
    private void Info_Click(object sender, RoutedEventArgs e) => ShowHint(sender);

    /// <summary>
    /// Any vertical scroll closes the hint, since it would no longer sit over its card.
    /// </summary>
    private void Content_ScrollChanged(object sender, ScrollChangedEventArgs e) {
        if (e.VerticalChange != 0) CloseHint();
    }

    /// <summary>
    /// A missing or non-string Tag means "imap". A request for the hint that is already open does
    /// nothing; otherwise any open hint is closed and the content is rebuilt.
    /// </summary>
    private void ShowHint(object sender) {
        var kind = (sender as FrameworkElement)?.Tag as string ?? "imap";
        if (HintPopup.IsOpen && _hintKind == kind) return;
        HintPopup.IsOpen = false;

        // The card sets the size and position of the hint; the password hint covers PwdBlock.
        var card = kind switch {
            "smtp" => (FrameworkElement)CardSmtp,
            "pop3" => CardPop3,
            "pwd" => PwdBlock,
            _ => CardImap
        };
        var (iconGlyph, tkey, bkey) = kind switch {
            "smtp" => ("\uE724", "L_MboxEdit_Outgoing", "L_Hint_Smtp"),
            "pop3" => ("\uE715", "L_MboxEdit_Pop3Title", "L_Hint_Pop3"),
            "pwd" => ("\uE72E", "L_MboxEdit_Password", "L_Hint_Pwd"),
            _ => ("\uE896", "L_MboxEdit_Incoming", "L_Hint_Imap")
        };

        HintContent.Children.Clear();

        // header: icon + label on the left, the ⓘ glyph at the far right.
        var head = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(MakeIcon(iconGlyph, "Accent"));
        var hdrTxt = new TextBlock {
            Text = Loc.T(tkey), FontSize = 13, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        hdrTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        left.Children.Add(hdrTxt);
        head.Children.Add(left);
        var info = MakeIcon(GlyphInfo, "Accent");
        Grid.SetColumn(info, 1);
        head.Children.Add(info);
        HintContent.Children.Add(head);

        // Body paragraph, with no bold label.
        HintContent.Children.Add(Para(null, Loc.T(bkey)));

        // The password hint has a second paragraph and no facts grid.
        if (kind == "pwd") {
            HintContent.Children.Add(Para(null, Loc.T("L_Hint_Pwd2")));
            OpenHintOver(card, kind, sender);
            return;
        }

        // setting value next to its label: the label left, the value right.
        var facts = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        facts.ColumnDefinitions.Add(new ColumnDefinition());
        // Appends one grid row. An empty label leaves the first column blank, so follow-on values
        // line up under the first one. mono switches to Consolas at 11.5 pt.
        void Fact(string label, string value, bool mono = false) {
            int row = facts.RowDefinitions.Count;
            facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (label.Length > 0) {
                var l = new TextBlock {
                    Text = label, FontSize = 11.5, Margin = new Thickness(0, 2, 10, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                l.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
                Grid.SetRow(l, row);
                facts.Children.Add(l);
            }
            var v = new TextBlock { Text = value, FontSize = mono ? 11.5 : 12,
                Margin = new Thickness(0, 2, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center };
            if (mono) v.FontFamily = new FontFamily("Consolas");
            v.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            facts.Children.Add(v);
        }
        Fact(Loc.T("L_Hint_Srv"), A.Proxy.ServerAddressText);
        var addrs = !A.Proxy.MailboxesOnNetwork
            ? new List<string> { "127.0.0.1" }
            : NetInfo.PrimaryIPv4().Select(a => a.ToString()).Append("localhost").ToList();
        for (int i = 0; i < addrs.Count; i++)
            Fact(i == 0 ? Loc.T("L_Hint_Extra") : "", addrs[i], addrs[i] != "localhost");
        Fact("SSL/TLS", Loc.T(A.Proxy.TlsEnabled ? "L_Hint_TlsOn" : "L_Hint_TlsOff"));
        HintContent.Children.Add(facts);
        OpenHintOver(card, kind, sender);
    }

    // The hint lays itself out OVER the element and covers the tile itself.
    private void OpenHintOver(FrameworkElement card, string kind, object sender) {
        // Zero offsets plus the card's width and minimum height make the hint cover the card
        // exactly.
        HintPopup.PlacementTarget = card;
        HintPopup.HorizontalOffset = 0;
        HintPopup.VerticalOffset = 0;
        HintBox.Width = card.ActualWidth;
        HintBox.MinHeight = card.ActualHeight;
        _hintKind = kind;
        _hintAnchor = sender as FrameworkElement;
        // Polling starts from a clean miss count for each new hint.
        _hintMiss = 0;
        HintPopup.IsOpen = true;
        _hintWatch.Start();
    }

    private static TextBlock MakeIcon(string glyph, string brushKey) {
        var icon = new TextBlock { Text = glyph, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        icon.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return icon;
    }

    /// <summary>
    /// Adds a bold label, followed by ": " only when text follows; empty text adds no run.
    /// </summary>
    private static TextBlock Para(string? label, string text) {
        var p = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap,
            LineHeight = 16, Margin = new Thickness(0, 5, 0, 0) };
        p.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        if (!string.IsNullOrEmpty(label)) {
            var r = new Run(label + (string.IsNullOrEmpty(text) ? "" : ": ")) { FontWeight = FontWeights.SemiBold };
            r.SetResourceReference(TextElement.ForegroundProperty, "TextPrimary");
            p.Inlines.Add(r);
        }
        if (!string.IsNullOrEmpty(text)) p.Inlines.Add(new Run(text));
        return p;
    }

    // ---- löschen ---------------------------------------------------------

    private async void Delete_Click(object sender, RoutedEventArgs e) {
        // The mailbox is removed only after the primary button is confirmed, and then the dialog
        // closes.
        var box = new Wpf.Ui.Controls.MessageBox {
            Title = Loc.T("L_MboxEdit_Delete"),
            Content = Loc.F("L_Mail_RemoveConfirm", _mb.Address),
            PrimaryButtonText = Loc.T("L_MboxEdit_Delete"),
            CloseButtonText = Loc.T("L_Common_Cancel")
        };
        if (await box.ShowDialogAsync() != Wpf.Ui.Controls.MessageBoxResult.Primary) return;
        A.Proxy.Remove(_mb);
        Close();
    }
}
}
