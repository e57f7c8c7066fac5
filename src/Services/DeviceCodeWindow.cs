using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using Microsoft.Identity.Client;

namespace ObsaRex.Services;

/// <summary>
/// Device-code sign-in, for machines without the WebView2 Runtime: shows the code and the page
/// to enter it on while MSAL polls, and closes on the result.
/// </summary>
public sealed class DeviceCodeWindow : Window
{
    private readonly TextBlock _message = new() { Text = "Requesting a sign-in code…", TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _link = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBox _code = new()
    {
        IsReadOnly = true,
        FontSize = 24,
        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
        Margin = new Thickness(0, 12, 0, 0),
        BorderThickness = new Thickness(0),
        Background = System.Windows.Media.Brushes.Transparent
    };

    private DeviceCodeWindow()
    {
        Title = "ObsaRex";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Icon = IconResources.WindowIcon();
        SetResourceReference(BackgroundProperty, "AppBg");
        foreach (var t in new[] { _message, _link })
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        _code.SetResourceReference(ForegroundProperty, "TextPrimary");
        Content = new StackPanel { Margin = new Thickness(24), Children = { _message, _link, _code } };
    }

    /// <summary>
    /// Signs in with a device code. Closing the window cancels ("authentication_canceled").
    /// </summary>
    public static Task<AuthenticationResult> RunAsync(IPublicClientApplication app, string[] scopes, Func<nint> parentHwnd)
    {
        var ui = Application.Current.Dispatcher;
        return ui.CheckAccess()
            ? ShowAsync(app, scopes, parentHwnd)
            : ui.InvokeAsync(() => ShowAsync(app, scopes, parentHwnd)).Task.Unwrap();
    }

    private static async Task<AuthenticationResult> ShowAsync(IPublicClientApplication app, string[] scopes, Func<nint> parentHwnd)
    {
        var win = new DeviceCodeWindow();
        var owner = parentHwnd();
        new WindowInteropHelper(win).Owner = owner;
        win.WindowStartupLocation = owner != 0 ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        using var closed = new CancellationTokenSource();
        win.Closed += (_, _) => closed.Cancel();
        win.Show();
        try
        {
            // MSAL calls back from a pool thread once the code is issued, then polls until the
            // user finishes on the page, the code expires or the token is cancelled.
            return await app.AcquireTokenWithDeviceCode(scopes,
                    dc => win.Dispatcher.InvokeAsync(() => win.ShowCode(dc)).Task)
                .ExecuteAsync(closed.Token);
        }
        catch (Exception) when (closed.IsCancellationRequested)
        {
            throw new MsalClientException("authentication_canceled", "The sign-in window was closed.");
        }
        finally
        {
            if (!closed.IsCancellationRequested) win.Close();
        }
    }

    private void ShowCode(DeviceCodeResult dc)
    {
        _message.Text = dc.Message;
        var link = new Hyperlink(new Run(dc.VerificationUrl));
        link.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(dc.VerificationUrl) { UseShellExecute = true }); }
            catch (Exception ex) { AppLogger.Warn("[SIGNIN] Could not open the browser: " + ex.Message); }
        };
        _link.Inlines.Clear();
        _link.Inlines.Add(link);
        _code.Text = dc.UserCode;
    }
}
