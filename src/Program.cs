using Microsoft.Win32;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows;

using ObsaRex.Services;

namespace ObsaRex;

/// <summary>
/// Entry point. Modes:
///  • normal             — the desktop app (STA + WPF); control mode when the service is installed.
///  • --service          — service process (SYSTEM): hosts the mail proxy, no UI.
///  • --service --console— same process, but run interactively (debugging).
///  • --install-service / --uninstall-service / --grant-user / --export-for-service / --restore-bundle — elevated control verbs.
/// </summary>
public static class Program
{
    /// <summary>
    /// WPF needs STA; desktop and console-service modes run the app on this thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // ---- service-management CLI (elevated) ----
        if (args.Contains("--install-service"))     return ServiceSetup.Install(args);
        // The first matching verb wins, ahead of --service.
        if (args.Contains("--uninstall-service"))   return ServiceSetup.Uninstall(args);
        if (args.Contains("--grant-user"))          return ServiceSetup.GrantUser(args);
        if (args.Contains("--export-for-service"))  return ServiceSetup.ExportForService(args);
        if (args.Contains("--restore-bundle"))      return ServiceSetup.RestoreBundle(args);

        // ---- service process ----
        if (args.Contains("--service"))
        {
            // Set before anything logs: AppLogger fixes its directory from SharedDir, which
            // depends on Mode, on first use.
            AppEnv.Mode = RunMode.Service;
            if (args.Contains("--console")) return RunApp();      // interactive visibility/debug
            // Blocks until the service stops.
            ServiceBase.Run(new ObsaRexWinService());
            return 0;
        }

        // ---- desktop ----
        AppEnv.Mode = ServiceClient.IsServiceInstalled() ? RunMode.Control : RunMode.Desktop;
        return RunApp();
    }

    /// <summary>
    /// Must run on an STA thread.
    /// </summary>
    public static int RunApp()
    {
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
