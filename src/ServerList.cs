/*
 * Checks a bootstrap host and port, then writes them as two CRLF-ended lines, byte-encoded with a
 * running key, to ServerList.ten in the game directory. The file is written only when its bytes
 * differ.
 */
using System.Text;

namespace LordeLio;

public static class ServerListPatcher
{
    public static void Write(string gameDirectory, string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new InvalidDataException("Некорректный BootstrapHost.");
        UriHostNameType hostType = Uri.CheckHostName(host);
        // Non-ASCII characters are refused because Encoding.ASCII would replace them. Only DNS
        // names and IPv4 literals pass, so IPv6 addresses are rejected.
        if (host.Any(ch => ch > 127 || char.IsControl(ch))
            || hostType is not UriHostNameType.Dns and not UriHostNameType.IPv4)
            throw new InvalidDataException("Некорректный BootstrapHost.");
        if (port is < 1 or > 65535) throw new InvalidDataException("BootstrapPort должен быть от 1 до 65535.");
        byte[] text = Encoding.ASCII.GetBytes($"{host.Trim()}\r\n{port}\r\n"), data = new byte[text.Length];
        int key = 12354;
        // Each output byte is the text byte plus the key's low byte, wrapping mod 256. The key
        // then grows by that plaintext byte read as signed, so every byte depends on all bytes
        // before it.
        for (int i = 0; i < text.Length; i++) { data[i] = (byte)(text[i] + (key & 255)); key += unchecked((sbyte)text[i]); }
        string path = Path.Combine(gameDirectory, "ServerList.ten");
        if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(data)) File.WriteAllBytes(path, data);
    }
}

public sealed class ServerMaintenanceException : InvalidOperationException
{
    public const string Notice = "На сервере проводятся технические работы";
    public ServerMaintenanceException() : base(Notice) { }
}
