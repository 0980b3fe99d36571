/*
 * Computes a stable machine identifier as a lowercase SHA-256 hex digest, built once on first read
 * of Hash and then cached. Create reads the raw SMBIOS table and takes the system UUID from it,
 * otherwise the registry MachineGuid. The source name goes into the hashed text, so the same value
 * from different sources gives different digests.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LordeLio;

public static class HardwareIdentity
{
    private static readonly Lazy<string> Cached = new(Create);

    /// <summary>Стабильный хэш UUID BIOS либо Windows MachineGuid.</summary>
    public static string Hash => Cached.Value;

    public static string? SmbiosUuid(byte[] raw)
    {
        if (raw.Length < 8) return null;
        // Bytes 0–7 are a header whose length field sits at offset 4; long arithmetic avoids
        // overflow, and a claimed 200-byte table in a 100-byte buffer ends at 100.
        var end = Math.Min(raw.Length, 8L + BitConverter.ToUInt32(raw, 4));
        for (var offset = 8; offset + 4 <= end;)
        {
            var type = raw[offset];
            var length = raw[offset + 1];
            if (length < 4 || offset + length > end) return null;
            // The type 1 structure holds the 16-byte UUID at offset 8, so it needs a formatted
            // length of at least 24.
            if (type == 1 && length >= 24)
            {
                var uuid = raw.AsSpan(offset + 8, 16).ToArray();
                // A UUID of all 0x00 or all 0xFF marks an unset value, so the search stops here.
                if (uuid.All(b => b == 0x00) || uuid.All(b => b == 0xff)) return null;
                return Convert.ToHexString(uuid).ToLowerInvariant();
            }
            if (type == 127) break;
            var next = offset + length;
            while (next + 1 < end && (raw[next] != 0 || raw[next + 1] != 0)) next++;
            if (next + 1 >= end) break;
            offset = next + 2;
        }
        return null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint provider, uint id, byte[]? buffer, uint size);

    public static string Digest(string source, string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"LordeLio:hardware:v1:{source}:{value.ToLowerInvariant()}")))
        .ToLowerInvariant();

    private static string Create()
    {
        // Packs the four characters "RSMB" into the provider code.
        const uint rsmb = ('R' << 24) | ('S' << 16) | ('M' << 8) | 'B';
        var size = GetSystemFirmwareTable(rsmb, 0, null, 0);
        // The first call only reports the size; zero means failure, and sizes above 1 MiB are
        // rejected.
        if (size is > 8 and <= 1 << 20)
        {
            var raw = new byte[size];
            if (GetSystemFirmwareTable(rsmb, 0, raw, size) == size &&
                SmbiosUuid(raw) is { } uuid) return Digest("smbios", uuid);
        }

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // Formatting with "D" makes registry values that differ only in case or braces
                // hash alike.
                if (Guid.TryParse(key?.GetValue("MachineGuid") as string, out var id) &&
                    id != Guid.Empty) return Digest("windows", id.ToString("D"));
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException) { }
        }

        // Lazy keeps this exception, so every later read of Hash rethrows it.
        throw new InvalidOperationException("Не удалось определить компьютер. Перезапустите лаунчер.");
    }
}
