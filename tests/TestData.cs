using System.Runtime.CompilerServices;
using ObsaRex.Services;

// The tests share that one folder (the config, the outbox, the UID maps), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObsaRex.Tests;

/// <summary>
/// Points the program's data directory at a fresh temporary folder before any test touches it:
/// the service's data directory, as OBSAREX_SERVICE_DATA names it.
/// </summary>
internal static class TestData
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "obsarex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("OBSAREX_SERVICE_DATA", Dir);
        AppEnv.Mode = RunMode.Service;
    }
}
