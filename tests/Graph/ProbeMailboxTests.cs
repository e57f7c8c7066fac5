/*
 * Checks GraphMailService.ProbeMailboxAsync against a GraphServer for open, denied, unknown and
 * unreachable mailboxes. Also checks that MailProxyHost.AddShared records a mailbox coming from
 * policy.
 */
using GraphStandIn;
using ObsaRex.Models;
using ObsaRex.Services;
using ObsaRex.Services.Graph;
using Xunit;

namespace ObsaRex.Tests.Graph;

public class ProbeMailboxTests
{
    [Fact]
    public async Task ProbeTellsOpenDeniedUnknownAndUnreachableMailboxesApart()
    {
        using var server = new GraphServer();
        Environment.SetEnvironmentVariable("OBSAREX_GRAPH", server.BaseUrl);
        server.AddMailbox("anna@contoso.com");
        server.AddMailbox("sales@contoso.com");
        server.AddMailbox("board@contoso.com");
        // Only sales is granted, so probing sales gives Ok, while board exists but gives NoAccess.
        server.Grant("sales@contoso.com", "anna@contoso.com");
        var graph = new GraphMailService(_ => Task.FromResult("anna@contoso.com"));

        Assert.Equal((MailboxAccess.Ok, ""), await graph.ProbeMailboxAsync("sales@contoso.com", default));
        var (access, detail) = await graph.ProbeMailboxAsync("board@contoso.com", default);
        Assert.Equal(MailboxAccess.NoAccess, access);
        Assert.Contains("ErrorAccessDenied", detail);
        // An address the server never added gives NotFound.
        Assert.Equal(MailboxAccess.NotFound, (await graph.ProbeMailboxAsync("nobody@contoso.com", default)).Access);

        // With the server gone, the probe returns Unknown with a non-empty detail rather than
        // throwing.
        server.Dispose();
        (access, detail) = await graph.ProbeMailboxAsync("sales@contoso.com", default);
        Assert.Equal(MailboxAccess.Unknown, access);
        Assert.NotEmpty(detail);
    }

    [Fact]
    public void AMailboxThePolicyListsIsAddedAsAPolicyTile()
    {
        // PolicyMailboxSync adds a probed mailbox with AddShared(fromPolicy: true); the password
        // step after it protects the password with DPAPI, which only runs on Windows.
        var cfg = new AppConfig();
        var host = new MailProxyHost(cfg, new AuthService(cfg));
        // The address is trimmed; a PlatformNotSupportedException is tolerated, so the tile must
        // already be added and saved before that step throws.
        try { Assert.True(host.AddShared(" sales@contoso.com ", fromPolicy: true)); }
        catch (PlatformNotSupportedException) { }

        var tile = Assert.Single(cfg.Mailboxes);
        Assert.Equal(("sales@contoso.com", MailboxKind.Shared, true, true), (tile.Address, tile.Kind, tile.FromPolicy, tile.Enabled));
        Assert.Contains(ConfigStore.Load().Mailboxes, m => m.Address == "sales@contoso.com" && m.FromPolicy);
        // The address is already added, so CanAddShared returns false even when the case differs.
        Assert.False(host.CanAddShared("SALES@contoso.com"));
    }
}
