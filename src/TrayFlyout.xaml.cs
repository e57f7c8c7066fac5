/*
 * Tray popover that shows either a sign-in prompt or the signed-in account with its configured
 * mailboxes. Callers fill it with Populate and open it with ShowNear, which places it above the
 * cursor near the taskbar. Losing focus hides it, and each button hides it before handing off to
 * the App's windows.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ObsaRex.Services;
using ObsaRex.Models;

namespace ObsaRex;

/// <summary>Click-away popover shown above the tray icon. Refilled on each show.</summary>
public partial class TrayFlyout : Window
{
    /// <summary>
    /// Set by ShowEmpty; until then the empty-state button does nothing.
    /// </summary>
    private Action? _emptyAction;

    public TrayFlyout()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Row model bound to MailboxList; Glyph is an icon character chosen by mailbox kind.
    /// </summary>
    public sealed class MailboxVM
    {
        public string Address { get; init; } = "";
        public string Glyph { get; init; } = "";
        public bool Enabled { get; init; }
    }

    public void Populate(AuthService auth, MailProxyHost proxy, AppConfig cfg)
    {
        if (!auth.IsSignedIn)
        {
            ShowEmpty();
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        MainState.Visibility = Visibility.Visible;

        var p = auth.Profile;
        TxtName.Text = !string.IsNullOrEmpty(p.DisplayName)
            ? p.DisplayName
            : Loc.T("L_App_Title");
        TxtEmail.Text = p.Email;

        AvatarBrush.ImageSource = null;
        AvatarInitials.Text = MainWindow.InitialsOf(p.DisplayName, p.Email);
        AvatarInitials.Visibility = Visibility.Visible;
        AvatarBg.SetResourceReference(Shape.FillProperty, "Accent");

        // A row is enabled only when the mailbox is enabled and the proxy's IMAP listener is
        // running, so a stopped proxy marks every row disabled.
        var rows = cfg.Mailboxes.Select(m => new MailboxVM
        {
            Address = m.Address,
            Glyph = m.Kind == MailboxKind.Shared ? "\uE716" : "\uE715",
            Enabled = m.Enabled && proxy.ImapRunning
        }).ToList();
        MailboxList.ItemsSource = rows;
    }

    private void ShowEmpty()
    {
        MainState.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        EmptyIcon.Visibility = Visibility.Visible;
        EmptyIcon.Text = "\uE77B";
        EmptyTitle.Text = Loc.T("L_Tray_NotAuthed_Title");
        EmptySub.Text = Loc.T("L_Tray_NotAuthed_Sub");
        EmptyBtn.Content = Loc.T("L_Tray_SignIn");
        _emptyAction = () => { Hide(); App.Current.ShowMainWindow(); };
    }

    /// <summary>
    /// Guards Window_Deactivated: false while ShowNear shows and activates the window, so focus
    /// changes during that time do not hide it.
    /// </summary>
    private bool _allowHide;

    public void ShowNear()
    {
        _allowHide = false;
        Show();
        // Layout must run first, because PositionAboveTray reads ActualWidth and ActualHeight.
        UpdateLayout();
        PositionAboveTray(this);
        Activate();

        // Win11 notification balloons can momentarily grab the foreground which fires
        // Deactivated right after Activate and swallows the flyout. Force it to stick.
        try { SetForegroundWindow(new WindowInteropHelper(this).Handle); } catch { }

        // Entrance animation.
        if (Content is UIElement root)
        {
            // The root slides up 8 units into place over 150 ms while the window fades in.
            var tt = new TranslateTransform(0, 8);
            root.RenderTransform = tt;
            tt.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(150)));
        }
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        _allowHide = true;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Anchor the window just above the taskbar near the cursor.</summary>
    internal static void PositionAboveTray(Window w)
    {
        // TransformFromDevice converts device pixels to WPF units; at 150% scaling M11 is about
        // 0.667, so cursor X 1500 becomes 1000. Scale stays 1 without a presentation source.
        var cursor = System.Windows.Forms.Cursor.Position; // device pixels
        double scaleX = 1, scaleY = 1;
        var src = PresentationSource.FromVisual(w);
        if (src?.CompositionTarget is { } ct)
        {
            scaleX = ct.TransformFromDevice.M11;
            scaleY = ct.TransformFromDevice.M22;
        }
        double x = cursor.X * scaleX;
        double y = cursor.Y * scaleY;

        var wa = SystemParameters.WorkArea;
        // Centers on the cursor, clamped to the work area: x 50 with width 300 in a work area
        // starting at 0 gives -100, clamped to 0.
        double left = Math.Max(wa.Left, Math.Min(x - w.ActualWidth / 2, wa.Right - w.ActualWidth));
        double top = y - w.ActualHeight;
        // Near the top of the screen, the window drops just below the cursor instead, kept above
        // the work area's bottom.
        if (top < wa.Top) top = Math.Min(y + 4, wa.Bottom - w.ActualHeight);

        w.Left = left;
        w.Top = top;
    }

    private void Window_Deactivated(object sender, EventArgs e)
    {
        if (_allowHide)
            Hide();
    }

    private void Account_Click(object sender, RoutedEventArgs e)
    { Hide(); App.Current.ShowAccount(); }

    private void Mailbox_Click(object sender, RoutedEventArgs e)
    { Hide(); App.Current.ShowMainWindow(); }

    private void Open_Click(object sender, RoutedEventArgs e)
    { Hide(); App.Current.ShowMainWindow(); }

    private void EmptyBtn_Click(object sender, RoutedEventArgs e) => _emptyAction?.Invoke();
}
