using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ObsaRex.Services;

/// <summary>
/// MSAL's web UI: Microsoft's sign-in pages in a WebView2 window owned by the app's window.
/// One instance serves one sign-in attempt.
/// </summary>
public sealed class SignInWebUi(Func<nint> parentHwnd) : ICustomWebUi
{
    /// <summary>
    /// The account the pages first named as the one signing in (the identity banner shown once
    /// an account is chosen); "" when no page named one.
    /// </summary>
    public string FirstUser { get; private set; } = "";

    /// <summary>A consent page was answered during this sign-in.</summary>
    public bool ConsentSeen { get; private set; }

    /// <summary>True when the WebView2 Runtime is installed.</summary>
    public static bool IsAvailable()
    {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }

    /// <summary>
    /// Shows the authorization page and returns the address the pages redirect to once it is the
    /// redirect URI. Closing the window cancels ("authentication_canceled"); a runtime that
    /// cannot start gives "webview2_unavailable".
    /// </summary>
    public Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
    {
        // MSAL calls from a pool thread; the window and WebView2 need the UI thread.
        var ui = Application.Current?.Dispatcher
                 ?? throw new MsalClientException("webview2_unavailable", "No WPF application to host the sign-in window.");
        return ui.CheckAccess()
            ? ShowAsync(authorizationUri, redirectUri, cancellationToken)
            : ui.InvokeAsync(() => ShowAsync(authorizationUri, redirectUri, cancellationToken)).Task.Unwrap();
    }

    private async Task<Uri> ShowAsync(Uri authorizationUri, Uri redirectUri, CancellationToken ct)
    {
        CoreWebView2Environment env;
        try
        {
            // An explicit user data folder: the default one sits next to the exe, which an
            // installed copy cannot write.
            env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppEnv.UserDir, "WebView2"));
        }
        catch (Exception ex) { throw Unavailable(ex); }

        var done = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        var view = new WebView2();
        var win = new Window
        {
            Title = "ObsaRex",
            Width = 500,
            Height = 700,
            Content = view,
            ShowInTaskbar = false,
            Icon = IconResources.WindowIcon()
        };
        var owner = parentHwnd();
        new WindowInteropHelper(win).Owner = owner;
        win.WindowStartupLocation = owner != 0 ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        // Whatever settles the attempt first wins; a close on its own is the user cancelling.
        win.Closed += (_, _) =>
        {
            done.TrySetException(new MsalClientException("authentication_canceled", "The sign-in window was closed."));
            view.Dispose();
        };
        using var reg = ct.Register(() => win.Dispatcher.InvokeAsync(() =>
        {
            done.TrySetCanceled(ct);
            win.Close();
        }));
        win.Show();

        try
        {
            // Completes once the control has its window, i.e. after Show.
            await view.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            done.TrySetException(Unavailable(ex));
            win.Close();
        }
        if (done.Task.IsCompleted) return await done.Task;

        var core = view.CoreWebView2;
        core.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)) return;
            // The consent page posts its answer to …/Consent/Set.
            if (target.AbsolutePath.Contains("/consent", StringComparison.OrdinalIgnoreCase)) ConsentSeen = true;
            if (!IsRedirect(target, redirectUri)) return;
            e.Cancel = true;
            done.TrySetResult(target);
            // Closed later: the control is disposed with the window, not inside its own event.
            win.Dispatcher.InvokeAsync(win.Close);
        };
        core.NavigationCompleted += async (_, e) =>
        {
            if (!e.IsSuccess || FirstUser.Length > 0 || done.Task.IsCompleted) return;
            // Only Microsoft's own pages are read; their identity banner names the chosen account.
            if (!Uri.TryCreate(core.Source, UriKind.Absolute, out var page) || page.Host != authorizationUri.Host) return;
            try
            {
                var shown = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(
                    "document.getElementById('displayName')?.textContent ?? ''"))?.Trim() ?? "";
                if (FirstUser.Length == 0 && shown.Contains('@')) FirstUser = shown;
            }
            catch { } // the window closed while the script ran
        };
        core.Navigate(authorizationUri.AbsoluteUri);
        return await done.Task;
    }

    private static MsalClientException Unavailable(Exception ex) =>
        new("webview2_unavailable", "WebView2 could not start: " + ex.Message);

    /// <summary>The address is the redirect URI (scheme, host, port and path), whatever its query.</summary>
    private static bool IsRedirect(Uri target, Uri redirectUri) =>
        Uri.Compare(target, redirectUri, UriComponents.SchemeAndServer | UriComponents.Path,
                    UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
}
