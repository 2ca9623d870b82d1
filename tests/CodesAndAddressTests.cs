using DistantDesktop.Core;
using DistantDesktop.Net;

namespace DistantDesktop.Tests;

public sealed class CodesAndAddressTests
{
    [Fact]
    public void AnIdAndPinTypedWithSpacesOrDashesMeetTheHostsValues()
    {
        var id = SessionCodes.NewSessionId();
        var pin = SessionCodes.NewPin();

        Assert.Equal(id, SessionCodes.NormalizeId(id));
        Assert.Equal(id, SessionCodes.NormalizeId($" {id.Substring(0, 3)} {id.Substring(3, 3)} {id.Substring(6)} "));
        Assert.Equal(id, SessionCodes.NormalizeId($"{id.Substring(0, 3)}-{id.Substring(3, 3)}-{id.Substring(6)}"));
        Assert.Equal(pin, SessionCodes.NormalizePin(pin));
        Assert.Equal(pin, SessionCodes.NormalizePin($" {pin.Substring(0, 3)} {pin.Substring(3)} "));
    }

    [Theory]
    [InlineData("relay.example", "relay.example", 7777)]
    [InlineData("relay.example:9000", "relay.example", 9000)]
    [InlineData("tls://relay.example:9000/path/x", "relay.example", 9000)]
    [InlineData("[::1]:9001", "::1", 9001)]
    [InlineData("[::1]", "::1", 7777)]
    [InlineData("relay.example:99999", "relay.example:99999", 7777)]
    [InlineData("  ", "127.0.0.1", 7777)]
    public void RelayAddressesParseIntoHostAndPort(string address, string host, int port) =>
        Assert.Equal((host, port), RelayLink.ParseAddress(address));
}
