/*
 * Exercises ConfigStore against config.json in the shared test data folder. It covers a save and
 * load round trip, defaults for keys the file lacks or an unreadable file, and the three-way merge
 * with a remote copy.
 */
using ObsaRex.Models;
using ObsaRex.Services;
using Xunit;

namespace ObsaRex.Tests.Services;

public class ConfigStoreTests
{
    private static string FilePath => Path.Combine(ConfigStore.Dir, "config.json");

    [Fact]
    public void SavedSettingsLoadBackAndMissingKeysKeepTheirDefaults()
    {
        var cfg = new AppConfig { ImapPort = 1143, Theme = ThemeMode.Dark };
        cfg.Access.Scope = AccessScope.AllowList;
        cfg.Mailboxes.Add(new Mailbox { Address = "anna@contoso.com" });
        // Rev must move when a save happens.
        long rev = ConfigStore.Rev;
        ConfigStore.Save(cfg);
        Assert.NotEqual(rev, ConfigStore.Rev);

        var back = ConfigStore.Load();
        Assert.Equal(1143, back.ImapPort);
        Assert.Equal(ThemeMode.Dark, back.Theme);
        Assert.Equal(AccessScope.AllowList, back.Access.Scope);
        // Enabled was left at its default and loads back true.
        Assert.True(Assert.Single(back.Mailboxes).Enabled);

        File.WriteAllText(FilePath, """{ "ImapPort": 2143 }""");
        var partial = ConfigStore.Load();
        Assert.Equal(2143, partial.ImapPort);
        // Keys missing from the file keep AppConfig's defaults: SMTP on 25 and 587, autostart on.
        Assert.Equal([25, 587], partial.SmtpPorts);
        Assert.True(partial.Autostart);

        File.WriteAllText(FilePath, "{ not json");
        // A file that is not JSON loads as a default config, with IMAP on 143.
        Assert.Equal(143, ConfigStore.Load().ImapPort);
    }

    [Fact]
    public void MergeFromRemoteKeepsAChangeMadeHereAndTakesTheirsElsewhere()
    {
        var live = new AppConfig();
        string baseJson = ConfigStore.Serialize(live);
        live.ImapPort = 1143;                       // changed here since the base

        var theirs = new AppConfig { ImapPort = 143, Pop3Port = 1110 };
        // This is a three-way merge. A key changed only remotely since the base is taken, while a
        // key changed here keeps its local value. The returned list names only the keys taken.
        var changed = ConfigStore.MergeFromRemote(live, baseJson, ConfigStore.Serialize(theirs));

        Assert.Equal(["Pop3Port"], changed);
        Assert.Equal(1143, live.ImapPort);
        Assert.Equal(1110, live.Pop3Port);
        // The merge also saved the result, since loading from disk sees the remote value.
        Assert.Equal(1110, ConfigStore.Load().Pop3Port);
    }
}
