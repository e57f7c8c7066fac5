/*
 * Unit-tests RelayPolicy without a server. It covers which mailbox sends relayed mail, how the
 * allow list is cut to the licence, and that the gateway stays off without a default sender.
 */
using System.Net;
using ObsaRex.Models;
using ObsaRex.Services.Proxy;
using Xunit;

namespace ObsaRex.Tests.Proxy;

public class RelayPolicyTests
{
    /// <summary>
    /// Builds an enabled policy; the callback passed to the constructor does nothing here.
    /// </summary>
    private static RelayPolicy Configured(Mailbox main, IReadOnlyList<Mailbox> senders, params string[] allow)
    {
        var relay = new RelayPolicy(_ => { });
        relay.Configure(true, main, senders, allow);
        return relay;
    }

    [Fact]
    public void SenderIsPickedFromTheFromHeaderAmongEnabledMailboxes()
    {
        var main = new Mailbox { Address = "scan@contoso.com" };
        var sales = new Mailbox { Address = "sales@contoso.com", Kind = MailboxKind.Shared };
        var off = new Mailbox { Address = "off@contoso.com", Kind = MailboxKind.Shared, Enabled = false };
        var relay = Configured(main, [main, sales, off]);

        // The From address matches an enabled mailbox regardless of case. A disabled mailbox, an
        // unknown address and null all fall back to the main mailbox.
        Assert.Same(sales, relay.PickSender("SALES@contoso.com"));
        Assert.Same(main, relay.PickSender("off@contoso.com"));
        Assert.Same(main, relay.PickSender("stranger@example.org"));
        Assert.Same(main, relay.PickSender(null));
    }

    [Fact]
    public void AllowListIsCutToWhatTheLicenceCovers()
    {
        var main = new Mailbox { Address = "scan@contoso.com" };
        var relay = Configured(main, [main], "10.0.0.0/24", "192.168.1.20", "192.168.1.21");
        // With subnets not covered and a limit of one device, the range is dropped and only the
        // first single address is kept.
        relay.SubnetsAllowed = () => false;
        relay.DeviceLimit = () => 1;

        Assert.Equal(["192.168.1.20"], relay.EffectiveAllow());
        Assert.True(relay.IsAllowed(IPAddress.Parse("192.168.1.20")));
        // Loopback is allowed even though it is not listed.
        Assert.True(relay.IsAllowed(IPAddress.Loopback));
        Assert.False(relay.IsAllowed(IPAddress.Parse("10.0.0.5")));
        // An address that was listed but cut off is beyond the plan; an address that was never
        // listed is not.
        Assert.True(relay.IsBeyondPlan(IPAddress.Parse("192.168.1.21")));
        Assert.False(relay.IsBeyondPlan(IPAddress.Parse("172.16.0.1")));
    }

    [Fact]
    public void WithoutADefaultSenderTheGatewayStaysOff()
    {
        var relay = new RelayPolicy(_ => { });
        // Enabling with a null default sender leaves the policy disabled, and then even loopback
        // is refused.
        relay.Configure(true, null, [], ["192.168.1.20"]);
        Assert.False(relay.Enabled);
        Assert.False(relay.IsAllowed(IPAddress.Loopback));
    }
}
