/*
 * Right-click tray popover with Open and Exit: ShowNear places it with
 * TrayFlyout.PositionAboveTray and forces it to the foreground, and it hides itself when it loses
 * focus after being shown.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace ObsaRex;

/// <summary>Right-click popover — Open / Exit.</summary>
public partial class TrayMenu : Window
{
    /// <summary>
    /// False while ShowNear runs, so a deactivation during showing does not hide the menu.
    /// </summary>
    private bool _allowHide;

    public TrayMenu()
    {
        InitializeComponent();
    }

    public void ShowNear()
    {
        _allowHide = false;
        Show();
        UpdateLayout();
        TrayFlyout.PositionAboveTray(this);
        Activate();
        try { SetForegroundWindow(new WindowInteropHelper(this).Handle); } catch { }
        _allowHide = true;
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    private void Window_Deactivated(object sender, EventArgs e)
    {
        if (_allowHide)
            Hide();
    }

    // The handlers live in code-behind (not App.xaml.cs) — XAML can't name members
    // of another compiled partial class.
    private void Open_Click(object sender, RoutedEventArgs e)
    { Hide(); App.Current.ShowMainWindow(); }

    /// <summary>
    /// Unlike Open, this does not hide the menu first; it goes straight to App.ExitApplication.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e)
    { App.Current.ExitApplication(); }
}
