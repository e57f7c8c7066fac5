using System.ComponentModel;
using System.Runtime.CompilerServices;
using ObsaRex.Services;

namespace ObsaRex.Converters;

/// <summary>
/// Binding source for the texts of MainWindow.xaml. A property reads the string resource
/// "L_" + its name, or the shared key it names where the same text already has one.
/// </summary>
public sealed class L : INotifyPropertyChanged
{
    /// <summary>
    /// The one instance the bindings use. Refresh must be raised on this same instance, or the
    /// bound texts keep their old language.
    /// </summary>
    public static L I { get; } = new();

    /// <summary>
    /// Private so that no second instance exists whose Refresh no binding would hear.
    /// </summary>
    private L() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Called after the strings dictionaries were swapped: every bound text is read again.</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so AccessLan reads "L_AccessLan".
    /// Renaming such a property changes its key, and the resource must be renamed with it.
    /// </summary>
    private static string T([CallerMemberName] string name = "") => Loc.T("L_" + name);

    public string AccessAllowList => T();
    public string AccessIpNone => T();
    public string AccessIpRules => T();
    public string AccessLan => T();
    public string AccessLocal => T();
    public string AccessPreset => T();
    public string AccessPresetTip => T();
    public string AcctManage => T();
    /// <summary>
    /// Properties that call Loc.T themselves reuse a key shared with other screens. Their key does
    /// not follow the property name: AcctSignInBtn reads "L_Tray_SignIn".
    /// </summary>
    public string AcctSignInBtn => Loc.T("L_Tray_SignIn");
    public string AcctSignOut => Loc.T("L_Acc_SignOut");
    public string AddedAuto => T();
    /// <summary>
    /// Same key as Cancel below, so both buttons always show the same text.
    /// </summary>
    public string BackupCancel => Loc.T("L_Common_Cancel");
    public string BackupChoose => T();
    public string BackupFolderPh => T();
    public string BackupFormat => T();
    public string BackupFormatPst => Loc.T("L_Backup_FormatPst");
    public string BackupInfo => T();
    public string BackupMbSolo => T();
    public string BackupStart => T();
    public string BackupTitle => T();
    public string Cancel => Loc.T("L_Common_Cancel");
    public string ConsentApprove => T();
    public string ConsentCopyLink => T();
    public string ConsentCopyLinkTip => T();
    public string ConsentNeeded => T();
    public string ConsentNeeded2 => T();
    public string ContactLink => T();
    public string Copyright => T();
    public string CtxForward => T();
    public string FwCopy => T();
    public string FwCopyTip => T();
    public string FwHint => T();
    public string FwNothing => Loc.T("L_Fw_NoneRelayOff");
    public string FwTitle => T();
    public string HelpLink => T();
    public string LicCheck => T();
    public string MailAddCheck => T();
    public string MailAddCheckTip => T();
    public string MailAddForce => T();
    public string MailAddHint => T();
    public string MailAddPlaceholder => T();
    public string MailAddShared => T();
    public string MailAddTip => T();
    public string MailInfo => T();
    public string MailNoMatch => T();
    public string MailSearch => T();
    public string MailSharedAboutBody => T();
    public string MailSharedAboutTitle => Loc.T("L_Mail_KindShared");
    public string MailTitle => T();
    public string MonFwAccessCol => T();
    public string MonFwStatusCol => T();
    public string MonFwTitle => T();
    public string MonGateway => T();
    public string MonLicTitle => T();
    public string MonMbActiveCol => T();
    public string MonMbLastCol => T();
    public string MonMbTitle => T();
    public string MonOrgTitle => T();
    public string MonProtoImap => T();
    public string MonProtoPop3 => T();
    public string MonProtoSmtp => T();
    public string MonServer => Loc.T("L_Hint_Srv");
    public string OrgJoin => Loc.T("L_Org_Join");
    public string OrgJoinGo => T();
    public string OrgPlaceholder => T();
    public string RelayDevEmpty => T();
    public string RelayEnableFirstHint => T();
    public string RelayFromHint => T();
    public string RelayFwFix => T();
    public string RelayIpAdd => T();
    public string RelayIpAddBtn => T();
    public string RelayIpNone => T();
    public string RelayIps => T();
    public string RelayOn => T();
    public string RelayPorts => T();
    public string RelayPortsHint => T();
    public string RelaySave => T();
    public string RelaySenders => T();
    public string RelaySrvCopyTip => T();
    public string SetAutostart => T();
    public string SetExpose => T();
    public string SetExposeDesc => T();
    public string SetLang => T();
    public string SetTheme => T();
    public string SigningIn => T();
    public string SupCopyLog => T();
    public string SupJournalHead => T();
    public string SupLog => T();
    public string SupOpenLog => T();
    public string SvcRestart => T();
    public string SvcTitle => Loc.T("L_Svc_Title");
    public string TestDesc => T();
    public string TestRun => T();
    public string ThemeDark => T();
    public string ThemeFollow => T();
    public string ThemeLight => T();
}
