/*
 * Produces the parts of a WireGuard-style tunnel profile: embedded package files, the per-tunnel
 * .conf text, a validated host-route list, and the key pair plus tunnel addresses. RegisterAsync
 * makes a key pair with an external tool and registers its public key with the WARP registration
 * API. If that fails for any reason other than the caller cancelling, it tries a fixed list of
 * mirror hosts in order. Both paths end in ParseIdentity, so the key and address checks there
 * apply to whichever source answers. Configuration then combines that identity with the output of
 * Routes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LordeLio;

public static class VpnProfile
{
    /// <summary>
    /// Reads an embedded file under the "LordeLio.Vpn." resource prefix; a missing resource means
    /// the launcher build is incomplete, so the user is told to update.
    /// </summary>
    public static byte[] Resource(string name)
    {
        // The resource is copied whole into memory, and the stream is disposed before returning,
        // so callers get a plain byte array.
        using var stream = typeof(VpnProfile).Assembly.GetManifestResourceStream("LordeLio.Vpn." + name)
            ?? throw new IOException("Не найден компонент VPN. Обновите лаунчер.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Builds the tunnel's .conf text; the variant (0–2) picks the endpoint port, so the three
    /// tunnels try different ports.
    /// </summary>
    public static string Configuration(VpnIdentity identity, string[] routes, int variant)
    {
        // variant indexes this array directly, so a value outside 0–2 throws
        // IndexOutOfRangeException.
        int[] ports = [2408, 500, 4500];
        // Only IPv4 is required. A null or empty Address6 leaves the line as "Address = A/32"
        // instead of "Address = A/32, B/128".
        var address = identity.Address4 + "/32" + (string.IsNullOrEmpty(identity.Address6) ? "" : ", " + identity.Address6 + "/128");
        return "[Interface]\r\n" +
            "PrivateKey = " + identity.PrivateKey + "\r\n" +
            "Address = " + address + "\r\n" +
            "\r\n[Peer]\r\n" +
            "PublicKey = " + identity.PeerKey + "\r\n" +
            "AllowedIPs = " + string.Join(", ", routes) + "\r\n" +
            "Endpoint = engage.cloudflareclient.com:" + ports[variant] + "\r\n";
    }

    public static string[] Routes(IEnumerable<string> addresses)
    {
        return addresses.Select(value =>
        {
            var address = IPAddress.TryParse(value, out var parsed) ? parsed : null;
            // Any unparsable, loopback or unspecified address fails the whole list instead of
            // being skipped.
            if (address is null || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any)
                || address.Equals(IPAddress.IPv6Any)
                || address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
                throw new InvalidDataException("Некорректный маршрут VPN.");
            return address + (address.AddressFamily == AddressFamily.InterNetwork ? "/32" : "/128");
        }).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
    }

    public static VpnIdentity ParseIdentity(JsonElement value)
    {
        // A key must be 43 characters from the base64 alphabet followed by one '=' (44 in all) and
        // must decode to 32 bytes; anything else throws.
        static string Key(JsonElement v, string field)
        {
            var text = v.GetProperty(field).GetString() ?? "";
            if (!Regex.IsMatch(text, "\\A[A-Za-z0-9+/]{43}=\\z") ||
                Convert.FromBase64String(text).Length != 32)
                throw new InvalidDataException("Некорректный ключ VPN.");
            return text;
        }
        // The IPv4 address is mandatory and must really be IPv4. A missing field throws
        // KeyNotFoundException from GetProperty.
        var ipv4 = value.GetProperty("client_ipv4").GetString() ?? "";
        if (!IPAddress.TryParse(ipv4, out var parsed4) || parsed4.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidDataException("Не получен адрес WARP.");
        // IPv6 is optional. A missing, null or empty value passes and is kept as is, and
        // Configuration then leaves it out of the Address line.
        var ipv6 = value.TryGetProperty("client_ipv6", out var item) ? item.GetString() : null;
        if (!string.IsNullOrEmpty(ipv6) &&
            (!IPAddress.TryParse(ipv6, out var parsed6) || parsed6.AddressFamily != AddressFamily.InterNetworkV6))
            throw new InvalidDataException("Некорректный адрес WARP.");
        return new(Key(value, "privKey"), Key(value, "peer_pub"), ipv4, ipv6);
    }

    /// <summary>
    /// Tries the official registration once, then the mirrors. The shared client bypasses any proxy
    /// and gives each request 12 seconds.
    /// </summary>
    public static async Task<VpnIdentity> RegisterAsync(string tools, CancellationToken cancellation)
    {
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(12) };
        try
        {
            // The tool is run with "genkey" and no input, and its trimmed output is the private
            // key. That key, with a trailing newline, is then the input of the "pubkey" run, whose
            // trimmed output is the public key sent below.
            var secret = (await VpnPlatform.RunAsync(tools, ["genkey"], null, cancellation)).Trim();
            var key = (await VpnPlatform.RunAsync(tools, ["pubkey"], secret + "\n", cancellation)).Trim();
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.cloudflareclient.com/v0i1909051800/reg");
            request.Headers.UserAgent.ParseAdd("LordeLio/0.3.34");
            request.Content = JsonContent.Create(new
            {
                install_id = "",
                tos = DateTimeOffset.UtcNow.ToString("O"),
                key,
                fcm_token = "",
                type = "windows",
                locale = "ru_RU"
            });
            using var response = await http.SendAsync(request, cancellation);
            response.EnsureSuccessStatusCode();
            var text = await response.Content.ReadAsStringAsync(cancellation);
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // The payload may come wrapped in a "result" object. Unwrapping it lets the same code
            // read both shapes.
            if (root.TryGetProperty("result", out var result))
                root = result;
            var id = root.GetProperty("id").GetString();
            // The id must parse as a GUID before it is appended to the URL path of the enable
            // request.
            if (!Guid.TryParse(id, out _))
                throw new InvalidDataException("Некорректный ответ регистрации VPN.");
            // A PATCH authorised with the token from the registration turns the tunnel on. Its
            // response carries the peer key and the interface addresses.
            using var enable = new HttpRequestMessage(HttpMethod.Patch,
                "https://api.cloudflareclient.com/v0i1909051800/reg/" + id);
            enable.Headers.Authorization = new("Bearer", root.GetProperty("token").GetString());
            enable.Content = JsonContent.Create(new { warp_enabled = true });
            using var enabled = await http.SendAsync(enable, cancellation);
            enabled.EnsureSuccessStatusCode();
            using var enabledDocument = JsonDocument.Parse(await enabled.Content.ReadAsStringAsync(cancellation));
            var updated = enabledDocument.RootElement;
            if (updated.TryGetProperty("result", out result))
                updated = result;
            var config = updated.GetProperty("config");
            // The needed fields are reshaped under the same names a mirror returns (privKey,
            // peer_pub, client_ipv4, client_ipv6), so ParseIdentity validates both sources the
            // same way.
            using var normalized = JsonDocument.Parse(JsonSerializer.Serialize(new
            {
                privKey = secret,
                peer_pub = config.GetProperty("peers")[0].GetProperty("public_key").GetString(),
                client_ipv4 = config.GetProperty("interface").GetProperty("addresses").GetProperty("v4").GetString(),
                client_ipv6 = config.GetProperty("interface").GetProperty("addresses").GetProperty("v6").GetString()
            }));
            return ParseIdentity(normalized.RootElement);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation by the caller is rethrown. An OperationCanceledException without it,
            // such as the 12-second client timeout, falls through to the mirror list below.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or
            InvalidDataException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            // The official profile servers can be temporarily unreachable.
            // Use a separately maintained WARP Auth mirror as an automatic fallback.
        }
        // Hosts are tried in this order, and the first response that passes ParseIdentity is
        // returned.
        foreach (var host in new[]
        {
            "warp-workers.warp-api.cfd",
            "warp-sub.warp-api.cfd",
            "warp-vercel-chi.warp-api.cfd",
            "warp-vercel-murex.warp-api.cfd",
            "warp-netlify.warp-api.cfd"
        })
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "https://" + host + "/");
                request.Headers.Add("X-Client", "WARP");
                using var response = await http.SendAsync(request, cancellation);
                response.EnsureSuccessStatusCode();
                // A declared body over 16 * 1024 = 16384 bytes is rejected. Without a
                // Content-Length header the length is null, the comparison is false, and the body
                // is read.
                if (response.Content.Headers.ContentLength > 16 * 1024)
                    throw new InvalidDataException("Некорректный ответ VPN.");
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
                return ParseIdentity(document.RootElement);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Same split as above: caller cancellation stops the search, and any other listed
                // failure moves on to the next host.
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or
                JsonException or InvalidDataException or KeyNotFoundException or FormatException or
                InvalidOperationException)
            {
            }
        }
        // Reached only after the official path and every mirror have failed.
        throw new IOException("Не удалось создать профиль WARP. Повторите подключение позже.");
    }
}
