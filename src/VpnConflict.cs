/*
 * Decides whether another VPN or tunnel adapter is up on this machine, so the built-in VPN can
 * refuse to run beside it. Active walks every network interface and works out whether it holds a
 * usable unicast address. It then passes the adapter's name, description, status and type to
 * IsVpn. RequireClear turns a positive answer into an exception carrying Message.
 */
using System.Linq;

namespace LordeLio;

public static class VpnConflict
{
    public const string Message = "Отключите свой VPN перед использованием встроенного VPN.";

    public static bool IsVpn(string name, string description, System.Net.NetworkInformation.OperationalStatus status, System.Net.NetworkInformation.NetworkInterfaceType type, bool hasAddress)
    {
        // Adapters that are down or have no usable address never count, and the launcher's own
        // TorvaroWarp tunnels are excluded so they never block themselves.
        if (status != System.Net.NetworkInformation.OperationalStatus.Up || !hasAddress ||
            name.StartsWith("TorvaroWarp", System.StringComparison.OrdinalIgnoreCase))
            return false;
        // Name and description are joined and lower-cased once, so every keyword test below is a
        // case-insensitive substring match.
        string text = (name + " " + description).ToLowerInvariant();
        // These IPv6 transition adapters are rejected before the type test because they would
        // otherwise pass as Tunnel-type interfaces.
        if (text.Contains("teredo") || text.Contains("isatap") || text.Contains("6to4")) return false;
        if (type == System.Net.NetworkInformation.NetworkInterfaceType.Ppp ||
            type == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) return true;
        // Plain substring matching, so short keywords like "vpn" or "warp" catch any adapter whose
        // name or description merely contains them.
        return new[] { "mullvad","proton","nordlynx","nordvpn","surfshark","expressvpn","amnezia","wireguard",
            "wintun","openvpn","tap-windows","tap windows","cloudflare","warp","hiddify","mihomo","clash",
            "sing-box","nekoray","outline","softether","vpn","v2ray" }.Any(text.Contains);
    }

    public static bool Active()
    {
        foreach (var item in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // An adapter whose IP properties cannot be read is skipped rather than aborting the
            // whole scan.
            try
            {
                // Only usable addresses count: loopback, unspecified, IPv6 link-local and IPv4
                // 169.254.x.x self-assigned addresses are ignored.
                bool hasAddress = item.GetIPProperties().UnicastAddresses.Any(a => {
                    var ip = a.Address;
                    return !System.Net.IPAddress.IsLoopback(ip) && !ip.Equals(System.Net.IPAddress.Any) &&
                        !ip.Equals(System.Net.IPAddress.IPv6Any) && !ip.IsIPv6LinkLocal &&
                        !ip.ToString().StartsWith("169.254.", System.StringComparison.Ordinal);
                });
                if (IsVpn(item.Name, item.Description, item.OperationalStatus, item.NetworkInterfaceType, hasAddress)) return true;
            }
            catch (System.Net.NetworkInformation.NetworkInformationException) { }
        }
        return false;
    }

    public static void RequireClear()
    {
        if (Active()) throw new System.InvalidOperationException(Message);
    }
}
