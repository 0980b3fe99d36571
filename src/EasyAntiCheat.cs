/*
 * Checks the anti-cheat launch settings sent by the server and prepares the game directory for a
 * protected launch. ValidateLaunch checks the settings' formats. ValidateInstallation adds checks
 * on the required files and on a Settings.json that must agree with those settings. PrepareAsync
 * builds on ValidateInstallation: it copies the catalog that matches the local d3d9.dll into the
 * certificates folder, then runs the setup tool to verify or install the service. Apply then
 * rewrites a ProcessStartInfo so that it starts the protected launcher, with the settings passed
 * as TORVARO_EAC_ environment variables.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LordeLio;

/// <summary>
/// Settings received from the server. When Required is false, none of the other values are checked
/// or used here.
/// </summary>
public sealed class AntiCheatLaunch
{
    public bool Required { get; set; }
    public string ProductId { get; set; } = "";
    public string SandboxId { get; set; } = "";
    public string DeploymentId { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string GatewayUrl { get; set; } = "";
    public string Ticket { get; set; } = "";
    public string IdentityToken { get; set; } = "";
    /// <summary>
    /// Must be between 1 and 300 for ValidateLaunch to accept it. Nothing else in this file reads
    /// it.
    /// </summary>
    public int ExpiresIn { get; set; }
}

public static class EasyAntiCheat
{
    /// <summary>
    /// True only for exactly length lowercase hex digits. A 32-character id containing 'A' is
    /// rejected, as is one of 31 characters.
    /// </summary>
    static bool Hex(string value, int length)
        => value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static void ValidateLaunch(AntiCheatLaunch launch)
    {
        if (!launch.Required) return;
        // The ids must be 32 lowercase hex characters and the ticket and identity token 64. The
        // client id and secret must each be 8 to 512 characters long.
        if (!Hex(launch.ProductId, 32) || !Hex(launch.SandboxId, 32) || !Hex(launch.DeploymentId, 32) ||
            !Hex(launch.Ticket, 64) || !Hex(launch.IdentityToken, 64) ||
            launch.ClientId.Length is < 8 or > 512 || launch.ClientSecret.Length is < 8 or > 512 ||
            launch.ExpiresIn is < 1 or > 300)
            throw new InvalidDataException("Сервер передал некорректные настройки Easy Anti-Cheat.");
        if (!Uri.TryCreate(launch.GatewayUrl, UriKind.Absolute, out var gateway) ||
            gateway.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(gateway.UserInfo) ||
            gateway.AbsolutePath != "/" || !string.IsNullOrEmpty(gateway.Query) || !string.IsNullOrEmpty(gateway.Fragment))
            throw new InvalidDataException("Для Easy Anti-Cheat требуется HTTPS.");
        // NUL, CR and LF are rejected in the client id and secret, which Apply later writes into
        // environment variables.
        foreach (var value in new[] { launch.ClientId, launch.ClientSecret })
            if (value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
                throw new InvalidDataException("Некорректные настройки EOS.");
    }

    /// <summary>
    /// Returns the full path only if it stays inside directory, exists as a file, and neither it
    /// nor any folder up to and including the root is a reparse point. Otherwise it throws.
    /// </summary>
    public static string RequiredFile(string directory, string relative)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        string path = Path.GetFullPath(Path.Combine(root, relative));
        // Adding a separator to the root stops a sibling folder such as Game2 from passing as
        // Game. Any "..", is already resolved by GetFullPath.
        if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path)) throw new FileNotFoundException("Обновите клиент: отсутствует компонент Easy Anti-Cheat.", path);
        // Walks parent directories from the file up to the root. The length test stops the walk if
        // it ever rises above the root.
        for (string? current = path; current != null && current.Length >= root.Length; current = Path.GetDirectoryName(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Ссылка вместо компонента Easy Anti-Cheat запрещена.");
            // The root itself is checked, then the walk stops.
            if (current.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
        }
        return path;
    }

    public static void ValidateInstallation(string directory, AntiCheatLaunch launch)
    {
        ValidateLaunch(launch);
        if (!launch.Required) return;
        foreach (string file in new[] { "AMo.exe", "TorvaroEac.dll", "EOSSDK-Win32-Shipping.dll", "start_protected_game.exe", "EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe" })
            RequiredFile(directory, file);
        // Settings.json is located through RequiredFile as well, so it gets the same containment
        // and reparse-point checks.
        using var settings = JsonDocument.Parse(File.ReadAllText(RequiredFile(directory, "EasyAntiCheat/Settings.json")));
        var root = settings.RootElement;
        // Each property must be a JSON string exactly equal to the expected value. TryGetProperty
        // matches names case-sensitively, so "ProductId" would not be found.
        foreach (var (name, expected) in new[] { ("productid", launch.ProductId), ("sandboxid", launch.SandboxId), ("deploymentid", launch.DeploymentId), ("executable", "AMo.exe") })
            if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || value.GetString() != expected)
                throw new InvalidDataException("Конфигурация Easy Anti-Cheat не соответствует серверу. Обновите клиент.");
    }

    /// <summary>
    /// Only a required launch is validated again and gets FileName replaced by
    /// start_protected_game.exe in directory. The caller's arguments are left as they are. Each
    /// value is set as TORVARO_EAC_ plus a suffix (ProductId becomes TORVARO_EAC_PRODUCT), and
    /// TORVARO_EAC_REQUIRED is set to 1.
    /// </summary>
    public static void Apply(ProcessStartInfo start, string directory, AntiCheatLaunch? launch)
    {
        // Old TORVARO_EAC_ variables are always removed first, so a reused start info never
        // carries credentials into an unprotected launch.
        foreach (string stale in start.Environment.Keys.Where(k => k.StartsWith("TORVARO_EAC_", StringComparison.Ordinal)).ToArray())
            start.Environment.Remove(stale);
        // A null launch and a launch with Required false both stop here, after the stale variables
        // have been removed.
        if (launch?.Required != true) return;
        ValidateLaunch(launch);
        start.FileName = Path.Combine(directory, "start_protected_game.exe");
        foreach (var (name, value) in new[] {
            ("PRODUCT", launch.ProductId), ("SANDBOX", launch.SandboxId), ("DEPLOYMENT", launch.DeploymentId),
            ("CLIENT", launch.ClientId), ("CLIENT_SECRET", launch.ClientSecret), ("GATEWAY", launch.GatewayUrl),
            ("TICKET", launch.Ticket), ("IDENTITY", launch.IdentityToken), ("REQUIRED", "1") })
            start.Environment["TORVARO_EAC_" + name] = value;
    }

    /// <summary>
    /// Validation runs before the catalog copy, so no certificate file is overwritten for a
    /// mismatched installation.
    /// </summary>
    public static async Task PrepareAsync(string directory, AntiCheatLaunch launch, CancellationToken cancellationToken)
    {
        if (launch?.Required != true) return;
        ValidateInstallation(directory, launch);
        PrepareRendererCatalog(directory);
        string setup = RequiredFile(directory, "EasyAntiCheat/EasyAntiCheat_EOS_Setup.exe");
        var verify = new ProcessStartInfo(setup) { UseShellExecute = false, CreateNoWindow = true };
        verify.ArgumentList.Add("verify-installation");
        verify.ArgumentList.Add(launch.ProductId);
        using (var check = Process.Start(verify) ?? throw new IOException("Не удалось проверить службу EAC."))
        {
            await check.WaitForExitAsync(cancellationToken);
            // Exit code 0 from verify-installation means the service is ready. Any other code
            // falls through to an elevated install.
            if (check.ExitCode == 0) return;
        }
        // The runas verb needs UseShellExecute, so Windows asks the user for elevation.
        var install = new ProcessStartInfo(setup) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        install.ArgumentList.Add("install");
        install.ArgumentList.Add(launch.ProductId);
        using var installer = Process.Start(install) ?? throw new IOException("Не удалось установить Easy Anti-Cheat.");
        await installer.WaitForExitAsync(cancellationToken);
        if (installer.ExitCode != 0) throw new IOException("Установка Easy Anti-Cheat не завершена. Подтвердите запрос Windows и повторите запуск.");
    }

    /// <summary>Сопоставляет локальный рендер с чистым каталогом EOS сборки.</summary>
    public static string CatalogProfileForHash(string? hash)
    {
        // A null hash means there is no d3d9.dll, which maps to the plain direct3d9 profile. Known
        // renderer hashes come from RendererManager, and the ReShade DLL hash is compared
        // case-insensitively. Any other hash throws.
        if (hash is null) return "direct3d9";
        if (RendererManager.CatalogForHash(hash) is { } profile) return profile;
        if (hash.Equals(ReShadeManager.DllSha256, StringComparison.OrdinalIgnoreCase))
            return "direct3d9-reshade";
        throw new InvalidDataException("Компонент рендера не соответствует обновлению. Выполните проверку файлов.");
    }

    /// <summary>Выбирает канонический файл каталога для текущего рендера.</summary>
    public static void PrepareRendererCatalog(string directory)
    {
        string rendererPath = Path.Combine(directory, "d3d9.dll");
        string? hash = null;
        // d3d9.dll is optional. If it is present, it must pass RequiredFile before being hashed,
        // and Convert.ToHexString gives uppercase hex.
        if (File.Exists(rendererPath))
        {
            RequiredFile(directory, "d3d9.dll");
            using var renderer = File.OpenRead(rendererPath);
            hash = Convert.ToHexString(SHA256.HashData(renderer));
        }
        string profile = CatalogProfileForHash(hash);
        // For each of the three names, the copy under Catalogs/<profile> is the source and the
        // same name under Certificates is the target, and both must already exist. ToArray reads
        // and size-checks all three sources before any target is touched, so one bad file aborts
        // the whole copy.
        foreach (var file in new[] { "base.cer", "runtime.conf", "base.bin" }.Select(name =>
        (
            Path: RequiredFile(directory, "EasyAntiCheat/Catalogs/" + profile + "/" + name),
            Certificate: RequiredFile(directory, "EasyAntiCheat/Certificates/" + name)
        )).Select(file =>
        {
            long size = new FileInfo(file.Path).Length;
            // Each catalog file must be between 1 byte and 4 MiB.
            if (size is < 1 or > 4 * 1024 * 1024)
                throw new InvalidDataException("Повреждены файлы Easy Anti-Cheat. Выполните проверку файлов.");
            return (file.Certificate, data: File.ReadAllBytes(file.Path));
        }).ToArray())
        {
            // An identical target is left alone, so a matching installation is never rewritten.
            if (File.ReadAllBytes(file.Certificate).AsSpan().SequenceEqual(file.data)) continue;
            // The data goes to a new temp file, which is flushed to disk before it replaces the
            // target. CreateNew fails rather than reuse an existing temp name, and finally removes
            // the temp file if the move did not run.
            string temp = file.Certificate + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    destination.Write(file.data);
                    destination.Flush(true);
                }
                File.Move(temp, file.Certificate, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
