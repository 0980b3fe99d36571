/*
 * Checks the text VpnProfile.Configuration builds for each tunnel variant: interface key and
 * addresses, peer key and allowed routes, and the variant's port.
 */
namespace LordeLio.Tests;

public class VpnTests
{
    [Theory]
    [InlineData(0, 2408)]
    [InlineData(1, 500)]
    [InlineData(2, 4500)]
    public void EachTunnelVariantCarriesTheRoutesThroughItsOwnPort(int variant, int port)
    {
        var key = Convert.ToBase64String(new byte[32]);
        var text = VpnProfile.Configuration(new VpnIdentity(key, key, "172.16.0.2", "fd01::2"), ["203.0.113.7/32", "2001:db8::7/128"], variant);
        Assert.Contains("[Interface]\r\nPrivateKey = " + key + "\r\nAddress = 172.16.0.2/32, fd01::2/128\r\n", text);
        Assert.Contains("[Peer]\r\nPublicKey = " + key + "\r\nAllowedIPs = 203.0.113.7/32, 2001:db8::7/128\r\n", text);
        // The configuration must end with the endpoint port chosen for the variant, followed by
        // CRLF.
        Assert.EndsWith(":" + port + "\r\n", text);
    }
}
