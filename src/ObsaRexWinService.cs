/*
 * Runs the app inside a Windows service: OnStart starts Program.RunApp on its own foreground STA
 * thread, and a stop or system shutdown asks the running App to exit on its dispatcher and then
 * waits for that thread.
 */
using System.ServiceProcess;
using ObsaRex.Services;

namespace ObsaRex;

/// <summary>SCM wrapper: runs the real app (proxy host) inside the service process.</summary>
public sealed class ObsaRexWinService : ServiceBase
{
    private Thread? _thread;

    public ObsaRexWinService()
    {
        ServiceName = AppEnv.ServiceName;
        CanStop = true;
        CanShutdown = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        _thread = new Thread(() =>
        {
            try { Program.RunApp(); }
            catch (Exception ex) { AppLogger.Error($"[SERVICE] crashed: {ex}"); }
        })
        { IsBackground = false, Name = "ObsaRex" };
        // WPF needs an STA thread to create its App and windows.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();

        // Gives App a callback that stops the service itself; any exception from Stop is ignored.
        App.ServiceStopRequested = () => { try { Stop(); } catch { } };
    }

    protected override void OnStop() => Shutdown();
    protected override void OnShutdown() => Shutdown();

    private void Shutdown()
    {
        RequestAdditionalTime(30000);
        try
        {
            // Waits up to 50 × 100 ms (about 5 s) for App.Instance, in case a stop arrives before
            // startup finishes.
            for (int i = 0; i < 50 && App.Instance is null; i++) Thread.Sleep(100);
            App.Instance?.Dispatcher.Invoke(() => App.Instance.ExitApplication());
        }
        catch (Exception ex) { AppLogger.Warn("[SERVICE] stop: " + ex.Message); }
        _thread?.Join(TimeSpan.FromSeconds(25));
    }
}
