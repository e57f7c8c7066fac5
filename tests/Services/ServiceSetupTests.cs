/*
 * Tests ServiceSetup's entry points and file hand-overs inside the shared test data folder. It
 * covers restoring a sign-in bundle, taking the import once, uninstalling when nothing is
 * installed, and pruning old version folders. RestoreBundle returns 0 on success, 2 when the file
 * argument is missing, and 1 for a bundle it cannot use. The last two tests return early when the
 * install root is rooted, because only a relative root can be redirected into a temporary folder.
 */
using System.Text.Json;
using ObsaRex.Services;
using Xunit;

namespace ObsaRex.Tests.Services;

public class ServiceSetupTests
{
    /// <summary>
    /// Writes a bundle into the test data folder: a string as it stands, any other object
    /// serialized as JSON.
    /// </summary>
    private static string Bundle(string name, object content)
    {
        var path = Path.Combine(TestData.Dir, name);
        File.WriteAllText(path, content as string ?? JsonSerializer.Serialize(content));
        return path;
    }

    [Fact]
    public void ARestoredBundleIsTakenOnceThenNothing()
    {
        var file = Bundle("bundle.json", new { AccountId = "oid.tid", Cache = Convert.ToBase64String([1, 2, 3]) });
        // 0 means accepted; the bundle then waits in the data folder to be taken.
        Assert.Equal(0, ServiceSetup.RestoreBundle(["--restore-bundle", file]));

        var taken = ServiceSetup.TakeImport();
        Assert.NotNull(taken);
        Assert.Equal("oid.tid", taken.AccountId);
        Assert.Equal([1, 2, 3], Convert.FromBase64String(taken.Cache));
        // A second take finds nothing left.
        Assert.Null(ServiceSetup.TakeImport());
    }

    [Fact]
    public void ABundleWithoutFileOrSignInIsRefused()
    {
        Assert.Equal(2, ServiceSetup.RestoreBundle(["--restore-bundle"]));
        // A bundle with an account but no Cache is refused just like broken JSON or a file that
        // does not exist.
        Assert.Equal(1, ServiceSetup.RestoreBundle(["--restore-bundle", Bundle("empty.json", new { AccountId = "oid.tid" })]));
        Assert.Equal(1, ServiceSetup.RestoreBundle(["--restore-bundle", Bundle("broken.json", "{ not json")]));
        Assert.Equal(1, ServiceSetup.RestoreBundle(["--restore-bundle", Path.Combine(TestData.Dir, "absent.json")]));
        // None of the refused bundles left an import behind.
        Assert.Null(ServiceSetup.TakeImport());
    }

    [Fact]
    public void AMalformedHandOverIsDroppedNotRetried()
    {
        // A malformed hand-over file makes TakeImport return null and delete the file, so it is
        // not read again.
        var path = Bundle("signin-import.json", "{ not json");
        Assert.Null(ServiceSetup.TakeImport());
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void UninstallWithoutServiceOrDataFolderSucceeds()
    {
        if (Path.IsPathRooted(AppEnv.ServiceInstallRoot)) return;
        // The log keeps the folder it found first, so it must not be the one to create the missing folder.
        AppLogger.Info("uninstall test");
        var missing = Path.Combine(TestData.Dir, "never-started");
        Environment.SetEnvironmentVariable("OBSAREX_SERVICE_DATA", missing);
        // Uninstall reports success even with no service and no data folder.
        try { Assert.Equal(0, ServiceSetup.Uninstall([])); }
        finally { Environment.SetEnvironmentVariable("OBSAREX_SERVICE_DATA", TestData.Dir); }
        // Uninstall did not create the data folder it was pointed at.
        Assert.False(Directory.Exists(missing));
    }

    [Fact]
    public void CleanupSparesTheKeptVersionsWhateverTheirCase()
    {
        // Off Windows ProgramFiles is "", so the root is relative to the working folder: run it in a
        // temporary one (the tests run one at a time). A rooted path is a real install: leave it.
        if (Path.IsPathRooted(AppEnv.ServiceInstallRoot)) return;
        var work = Directory.CreateTempSubdirectory("obsarex-root-").FullName;
        var before = Environment.CurrentDirectory;
        Environment.CurrentDirectory = work;
        try
        {
            var root = Path.GetFullPath(AppEnv.ServiceInstallRoot);
            // Creates four version folders, each with an executable, plus a service.json that is
            // not a version folder.
            foreach (var v in new[] { "1.0.0", "1.1.0", "1.2.0-Beta", "0.9.0" })
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, v)).FullName, "ObsaRex.exe"), "");
            File.WriteAllText(Path.Combine(root, "service.json"), "{}");

            // Kept names match regardless of case, so 1.2.0-Beta survives though listed as
            // 1.2.0-beta. 1.0.0 and 0.9.0 are removed, and service.json stays.
            ServiceSetup.CleanupOldVersions(["1.1.0", "1.2.0-beta"]);

            Assert.Equal(["1.1.0", "1.2.0-Beta"], Directory.GetDirectories(root).Select(Path.GetFileName).Order());
            Assert.True(File.Exists(Path.Combine(root, "1.1.0", "ObsaRex.exe")));
            Assert.True(File.Exists(Path.Combine(root, "service.json")));
        }
        finally
        {
            // The working folder is restored first, so the temporary one is no longer current when
            // it is deleted.
            Environment.CurrentDirectory = before;
            Directory.Delete(work, true);
        }
    }
}
