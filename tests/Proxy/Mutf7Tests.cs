/*
 * Checks that Mutf7 encodes folder names to their IMAP modified UTF-7 wire form and decodes that
 * form back to the same name.
 */
using ObsaRex.Services.Proxy;
using Xunit;

namespace ObsaRex.Tests.Proxy;

public class Mutf7Tests
{
    [Theory]
    [InlineData("~peter/mail/日本語/台北", "~peter/mail/&ZeVnLIqe-/&U,BTFw-")] // RFC 3501 §5.1.3
    [InlineData("Tom & Jerry", "Tom &- Jerry")]
    public void FolderNamesRoundTripThroughModifiedUtf7(string name, string wire)
    {
        Assert.Equal(wire, Mutf7.Encode(name));
        Assert.Equal(name, Mutf7.Decode(wire));
    }
}
