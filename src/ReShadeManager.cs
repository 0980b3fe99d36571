/*
 * Installs or removes ReShade in a game folder, either as d3d9.dll for Direct3D 9 or as a portable
 * Vulkan layer next to DXVK's d3d9.dll for Vulkan modes. ApplyAsync first rejects reparse points
 * and unrecognised DLLs, then returns early if the folder already matches the requested state.
 * Otherwise it obtains the DLL, either from a local cache or by downloading the installer and
 * extracting a hash-checked ZIP entry. It snapshots d3d9.dll, the proxy, ReShade.ini, the DXVK
 * config and the layer files, and then writes through WriteAtomically. On any exception it puts
 * those snapshots back before rethrowing. ReShade.ini edits go through GetIniValue and
 * SetIniValue, a small line-based INI reader and writer.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace LordeLio;

/// <summary>
/// Installs ReShade into the game directory when enabled and removes it
/// when disabled.
/// </summary>
public static class ReShadeManager
{
    /// <summary>
    /// DllSha256 is the single identity check for the 32-bit DLL: the folder check, the cache check
    /// and the extraction all compare against it, and InstallerSha256 gates extraction.
    /// </summary>
    public const string Version = "6.8.0";
    public const string InstallerSha256 = "207AEA16205FBF952BC8FE1879966672454CF04002E7AD34237C7990A5B3C0B4";
    public const string DllSha256 = "538998F66C0197ADCDEADFE8E5EA19DD6CA3253E40399476D291F385CE518B88";

    /// <summary>
    /// A shader or preset whose hash equals one of these legacy values is treated as outdated and
    /// overwritten; any other content, including user edits, is kept.
    /// </summary>
    private const string LegacyShaderSha256 =
        "8CB20F1D71541AC5E0D720B071FE7CFA9C58013D71DAFC8216361CD11AC190B1";
    private const string LegacyPresetSha256 =
        "6FDE5D17592B1814ADE9677DFE231F872434D130E50564FE9C49CBB7D44265C6";
    private const string InstallerUrl =
        "https://reshade.me/downloads/ReShade_Setup_6.8.0.exe";
    /// <summary>
    /// Written to [INPUT] KeyScreenshot with overwrite and required by the up-to-date check, so
    /// ReShade.ini is rewritten whenever that key holds any other value.
    /// </summary>
    private const string DisabledScreenshotKey = "0,0,0,0";
    private const string ShaderResource = "LordeLio.TorvaroColorFx";
    public const string VulkanLayerName = "VK_LAYER_reshade_portable";
    public const string VulkanLayerDirectory = "reshade";
    public const string VulkanLayerManifest = "ReShade32.json";
    /// <summary>
    /// Compared character for character with the manifest on disk, so any change, even whitespace
    /// or line endings, counts as a hand edit and blocks enabling Vulkan; library_path points at
    /// ReShade32.dll in the same layer folder.
    /// </summary>
    private const string VulkanLayerJson =
        "{\n" +
        "  \"file_format_version\": \"1.0.0\",\n" +
        "  \"layer\": {\n" +
        "    \"name\": \"VK_LAYER_reshade_portable\",\n" +
        "    \"type\": \"GLOBAL\",\n" +
        "    \"library_path\": \".\\\\ReShade32.dll\",\n" +
        "    \"api_version\": \"1.3.268\",\n" +
        "    \"implementation_version\": \"1\",\n" +
        "    \"description\": \"ReShade post-processing injector for 32-bit Vulkan\",\n" +
        "    \"device_extensions\": [\n" +
        "      {\n" +
        "        \"name\": \"VK_EXT_tooling_info\",\n" +
        "        \"spec_version\": \"1\",\n" +
        "        \"entrypoints\": [\"vkGetPhysicalDeviceToolPropertiesEXT\"]\n" +
        "      }\n" +
        "    ],\n" +
        "    \"disable_environment\": {\n" +
        "      \"DISABLE_VK_LAYER_reshade_portable_1\": \"1\"\n" +
        "    }\n" +
        "  }\n" +
        "}";

    /// <summary>
    /// Brings the folder to the state given by mode and enabled, or throws; only Direct3D9 or a
    /// mode RendererManager.IsVulkan accepts is allowed. The game must be closed, but that is
    /// checked only once a change is actually needed.
    /// </summary>
    public static async Task ApplyAsync(
        string gameDirectory,
        RendererMode mode,
        bool enabled,
        CancellationToken cancellationToken)
    {
        var vulkan = RendererManager.IsVulkan(mode);
        if (!vulkan && mode != RendererMode.Direct3D9)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        var root = Path.GetFullPath(gameDirectory);
        var main = Path.Combine(root, "d3d9.dll");
        var proxy = Path.Combine(root, "d3d9_dxvk.dll");
        var dxvkConfig = Path.Combine(root, "LordeLio-dxvk.conf");
        var config = Path.Combine(root, "ReShade.ini");
        var layerDirectory = Path.Combine(root, VulkanLayerDirectory);
        var layerDll = Path.Combine(layerDirectory, "ReShade32.dll");
        var layerManifest = Path.Combine(layerDirectory, VulkanLayerManifest);
        var shader = Path.Combine(root, "TorvaroReShade", "Shaders", "TorvaroColor.fx");
        var preset = Path.Combine(root, "LordeLio-ReShade.ini");
        // A file or folder that is a reparse point would redirect writes and deletes to its
        // target, so every managed path is refused before anything is read or written.
        foreach (var file in new[] { main, proxy, config, shader, preset, dxvkConfig, layerDll, layerManifest })
        {
            if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Ссылка в файлах рендера запрещена: " + file);
            }
        }
        if (Directory.Exists(layerDirectory)
            && (File.GetAttributes(layerDirectory) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Ссылка в папке Vulkan-слоя запрещена: " + layerDirectory);
        }
        // currentMatchesMode is only computed for Vulkan, because in Direct3D 9 modes d3d9.dll is
        // compared against the ReShade hash instead.
        var currentIsManagedDxvk = File.Exists(main) && RendererManager.IsManagedDxvk(main);
        var currentMatchesMode = vulkan && File.Exists(main) && RendererManager.MatchesDxvk(main, mode);
        var currentIsReShade = File.Exists(main) && MatchesReShade(main);
        var proxyIsManagedDxvk = File.Exists(proxy) && RendererManager.IsManagedDxvk(proxy);
        var layerMatches = File.Exists(layerDll)
            && MatchesReShade(layerDll);
        // A d3d9.dll that is neither managed DXVK nor this exact ReShade build belongs to someone
        // else, so both install and removal stop rather than overwrite or delete it.
        if (File.Exists(main) && !currentIsManagedDxvk && !currentIsReShade)
        {
            throw new IOException("В папке игры уже есть другой d3d9.dll. Автоматическая установка ReShade остановлена.");
        }
        // Both branches below delete the proxy, so it must be a managed DXVK copy if it exists.
        if (File.Exists(proxy) && !proxyIsManagedDxvk)
        {
            throw new IOException("В папке игры уже есть другой d3d9_dxvk.dll. Автоматическая установка ReShade остановлена.");
        }
        // Layer files are validated only when enabling Vulkan; the disable branch never touches
        // them, so a foreign layer DLL does not block removal.
        if (enabled && vulkan && File.Exists(layerDll) && !layerMatches)
        {
            throw new IOException("В папке Vulkan-слоя уже есть другая ReShade32.dll.");
        }
        if (enabled && vulkan && File.Exists(layerManifest)
            && File.ReadAllText(layerManifest) != VulkanLayerJson)
        {
            throw new IOException("Манифест Vulkan-слоя ReShade изменён вручную.");
        }
        // The DXVK config is rewritten in every Vulkan case, enabled or not, so a hand-edited copy
        // stops the run either way.
        if (vulkan && File.Exists(dxvkConfig)
            && File.ReadAllText(dxvkConfig) != "d3d9.cachedWriteOnlyBuffers = True\nd3d9.maxAvailableMemory = 2048\n")
        {
            throw new IOException("Файл LordeLio-dxvk.conf изменён вручную. Автоматическая замена остановлена.");
        }
        // Target d3d9.dll per case: Vulkan needs the DXVK build for this mode, because ReShade
        // then loads as a layer; Direct3D 9 enabled needs the ReShade build; Direct3D 9 disabled
        // needs no file at all.
        var expectedMain = vulkan ? currentMatchesMode
            : enabled ? currentIsReShade : !File.Exists(main);
        // No target state keeps d3d9_dxvk.dll, so it must be absent.
        var dxvkProxyCorrect = !File.Exists(proxy);
        // && binds tighter than ||, so the layer DLL and manifest conditions apply only when
        // enabled is true and the mode is Vulkan.
        var layerShapeCorrect = !enabled || !vulkan || layerMatches
            && File.Exists(layerManifest) && File.ReadAllText(layerManifest) == VulkanLayerJson;
        var existingConfig = enabled && File.Exists(config) ? File.ReadAllText(config) : "";
        // Only the four keys written with overwrite are checked, because the others keep any user
        // value. GetIniValue returns null for a missing key, so an absent ProxyLibrary fails the
        // == "" test and forces a rewrite.
        var configCorrect = !enabled || GetIniValue(existingConfig, "PROXY", "EnableProxyLibrary") == "0"
            && GetIniValue(existingConfig, "PROXY", "ProxyLibrary") == ""
            && GetIniValue(existingConfig, "OVERLAY", "TutorialProgress") == "4"
            && GetIniValue(existingConfig, "INPUT", "KeyScreenshot") == DisabledScreenshotKey;
        var dxvkConfigCorrect = !vulkan
            || File.Exists(dxvkConfig)
            && File.ReadAllText(dxvkConfig) == "d3d9.cachedWriteOnlyBuffers = True\nd3d9.maxAvailableMemory = 2048\n";
        // When everything already matches, nothing is read, downloaded or written, and the
        // running-game check is skipped.
        if (expectedMain && dxvkProxyCorrect && layerShapeCorrect && configCorrect && dxvkConfigCorrect &&
            (!enabled ||
             File.Exists(shader) &&
             File.Exists(preset) &&
             !HasHash(shader, LegacyShaderSha256) && !HasHash(preset, LegacyPresetSha256)))
        {
            return;
        }
        if (RendererManager.IsGameRunning(root))
        {
            throw new IOException("Закройте все окна LordeLio перед сменой ReShade или рендера.");
        }

        // The download happens only when the DLL on disk is not already the expected build:
        // enabling Vulkan without a matching layer DLL, or enabling Direct3D 9 without ReShade as
        // d3d9.dll. Otherwise binary stays null and the existing bytes are written back.
        var binary = enabled && vulkan && !layerMatches || enabled && !vulkan && !currentIsReShade
            ? await GetReShadeBinaryAsync(cancellationToken) : null;
        var dxvk = vulkan ? RendererManager.ReadDxvk() : null;
        // Snapshots are taken before the first write; null records that the file was absent, and
        // Restore then deletes whatever was created.
        var previousMain = File.Exists(main) ? File.ReadAllBytes(main) : null;
        var previousProxy = File.Exists(proxy) ? File.ReadAllBytes(proxy) : null;
        var previousConfig = File.Exists(config) ? File.ReadAllBytes(config) : null;
        var previousDxvkConfig = File.Exists(dxvkConfig) ? File.ReadAllBytes(dxvkConfig) : null;
        var previousLayerDll = File.Exists(layerDll) ? File.ReadAllBytes(layerDll) : null;
        var previousLayerManifest = File.Exists(layerManifest) ? File.ReadAllBytes(layerManifest) : null;
        try
        {
            if (vulkan)
            {
                // Written without a BOM so that the file text equals the literal the checks above
                // compare it against.
                WriteAtomically(dxvkConfig, new UTF8Encoding(false)
                    .GetBytes("d3d9.cachedWriteOnlyBuffers = True\nd3d9.maxAvailableMemory = 2048\n"));
            }

            if (enabled)
            {
                // The bundled shader replaces only a missing or legacy file, so a user-modified
                // shader survives.
                if (!File.Exists(shader) || HasHash(shader, LegacyShaderSha256))
                {
                    WriteAtomically(shader, ReadShader());
                }
                if (!File.Exists(preset) || HasHash(preset, LegacyPresetSha256))
                {
                    WriteAtomically(preset, Encoding.UTF8.GetBytes(
                        "Techniques=TorvaroColor@TorvaroColor.fx\r\n" +
                        "TechniqueSorting=TorvaroColor@TorvaroColor.fx\r\n" +
                        "[TorvaroColor.fx]\r\n" +
                        "Saturation=0.180000\r\n" +
                        "Contrast=0.110000\r\n" +
                        "Sharpness=0.350000\r\n"));
                }

                // Path and overlay keys use overwrite false, so values the user already set stay.
                // Screenshot, tutorial and proxy keys are forced because the up-to-date check
                // requires them.
                var text = File.Exists(config) ? File.ReadAllText(config) : "";
                text = SetIniValue(text, "GENERAL", "EffectSearchPaths", ".\\TorvaroReShade\\Shaders", false);
                text = SetIniValue(text, "GENERAL", "TextureSearchPaths", ".\\TorvaroReShade\\Textures", false);
                text = SetIniValue(text, "GENERAL", "PresetPath", ".\\LordeLio-ReShade.ini", false);
                text = SetIniValue(text, "INPUT", "KeyOverlay", "36,0,0,0", false);
                text = SetIniValue(text, "INPUT", "KeyScreenshot", DisabledScreenshotKey, true);
                text = SetIniValue(text, "OVERLAY", "TutorialProgress", "4", true);
                text = SetIniValue(text, "PROXY", "EnableProxyLibrary", "0", true);
                text = SetIniValue(text, "PROXY", "ProxyLibrary", "", true);
                if (vulkan)
                {
                    // binary is null here only when the layer DLL already matches, so the previous
                    // bytes are rewritten unchanged.
                    WriteAtomically(layerDll, binary ?? previousLayerDll);
                    WriteAtomically(
                        layerManifest,
                        new UTF8Encoding(false).GetBytes(VulkanLayerJson));
                    // In Vulkan mode d3d9.dll is the DXVK build, and ReShade is injected through
                    // the layer written above.
                    WriteAtomically(main, dxvk!);
                }
                else
                {
                    WriteAtomically(main, binary ?? previousMain);
                }
                if (File.Exists(proxy))
                {
                    File.Delete(proxy);
                }
                // ReShade.ini is written last, after the DLLs and manifest, with no BOM.
                WriteAtomically(config, new UTF8Encoding(false).GetBytes(text));
            }
            else
            {
                // Disabling removes only the injection point: Vulkan gets plain DXVK back as
                // d3d9.dll, and Direct3D 9 loses d3d9.dll. ReShade.ini, the shader, the preset and
                // the layer files stay on disk.
                if (vulkan)
                {
                    WriteAtomically(main, dxvk!);
                }
                else if (File.Exists(main))
                {
                    File.Delete(main);
                }
                if (File.Exists(proxy))
                {
                    File.Delete(proxy);
                }
            }
        }
        catch
        {
            // Rollback writes back each snapshot or deletes files that did not exist, then
            // rethrows the original exception. The shader and preset have no snapshot and keep any
            // new content.
            Restore(main, previousMain);
            Restore(proxy, previousProxy);
            Restore(config, previousConfig);
            Restore(dxvkConfig, previousDxvkConfig);
            Restore(layerDll, previousLayerDll);
            Restore(layerManifest, previousLayerManifest);
            throw;
        }
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and compares the uppercase hex digest with DllSha256
    /// ignoring case.
    /// </summary>
    public static bool MatchesReShade(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals(DllSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same streamed digest comparison as MatchesReShade, against any expected hash.
    /// </summary>
    private static bool HasHash(string path, string sha256)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream))
            .Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The installer's own hash is verified before any parsing. It then probes every 512-byte
    /// boundary for a ZIP local-file-header signature ("PK", 3, 4) and tries to open an archive
    /// over the bytes from there to the end. The first ReShade32.dll entry whose hash matches
    /// DllSha256 is returned.
    /// </summary>
    public static byte[] ExtractReShade32(byte[] installer)
    {
        if (!Convert.ToHexString(SHA256.HashData(installer))
            .Equals(InstallerSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Контрольная сумма установщика ReShade не совпала.");
        }
        // The bound keeps 30 bytes, a local file header's fixed size, after each probe. A
        // 1000-byte array probes offsets 0 and 512 (512 <= 970), then stops at 1024.
        for (var offset = 0; offset <= installer.Length - 30; offset += 512)
        {
            if (installer[offset] != 'P' || installer[offset + 1] != 'K' ||
                installer[offset + 2] != 3 || installer[offset + 3] != 4)
            {
                continue;
            }
            using var source = new MemoryStream(installer, offset, installer.Length - offset, false);
            try
            {
                using var archive = new ZipArchive(source, ZipArchiveMode.Read);
                var entry = archive.GetEntry("ReShade32.dll");
                // The size limit rejects empty entries and keeps the (int) capacity cast below
                // from overflowing.
                if (entry is null || entry.Length is < 1 or > 16_000_000)
                {
                    continue;
                }
                using var entryStream = entry.Open();
                using var output = new MemoryStream((int)entry.Length);
                entryStream.CopyTo(output);
                var candidate = output.ToArray();
                if (Convert.ToHexString(SHA256.HashData(candidate))
                    .Equals(DllSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            catch (InvalidDataException)
            {
                // Unrelated ZIP-looking bytes are common in a self-extractor.
            }
        }
        throw new InvalidDataException("В официальном установщике не найдена 32-битная ReShade DLL.");
    }

    /// <summary>
    /// A cached DLL is reused only if its hash still matches. A missing or altered cache triggers a
    /// download, with a two-minute timeout and a 16,000,000-byte cap, and the extracted DLL is then
    /// cached atomically.
    /// </summary>
    private static async Task<byte[]> GetReShadeBinaryAsync(CancellationToken cancellationToken)
    {
        var cache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LordeLio",
            "ReShade32-6.8.0.dll");
        if (File.Exists(cache) && MatchesReShade(cache))
        {
            return await File.ReadAllBytesAsync(cache, cancellationToken);
        }
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        using var response = await client.GetAsync(
            InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A response without Content-Length passes this test, so the cap while reading below is
        // what bounds memory.
        if (response.Content.Headers.ContentLength is > 16_000_000)
        {
            throw new InvalidDataException("Установщик ReShade слишком велик.");
        }
        using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var block = new byte[65536];
        int read;
        while ((read = await source.ReadAsync(block, cancellationToken)) != 0)
        {
            // The check comes before Write, so the buffer never grows past the cap.
            if (buffer.Length + read > 16_000_000)
            {
                throw new InvalidDataException("Установщик ReShade слишком велик.");
            }
            buffer.Write(block, 0, read);
        }
        var binary = ExtractReShade32(buffer.ToArray());
        WriteAtomically(cache, binary);
        return binary;
    }

    /// <summary>
    /// Copies the shader embedded in the launcher assembly into a byte array; a missing resource
    /// throws InvalidDataException.
    /// </summary>
    private static byte[] ReadShader()
    {
        using var source = typeof(ReShadeManager).Assembly.GetManifestResourceStream(ShaderResource)
            ?? throw new InvalidDataException("Шейдер LordeLio отсутствует в лаунчере.");
        using var output = new MemoryStream();
        source.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// A null snapshot means the file did not exist before, so restoring means deleting it.
    /// </summary>
    private static void Restore(string path, byte[]? previous)
    {
        if (previous is null)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return;
        }
        WriteAtomically(path, previous);
    }

    /// <summary>
    /// Writes to a uniquely named temp file in the same folder, then moves it over the target, so
    /// readers see the old or the new content and never a partial file. The finally block removes
    /// the temp file if the write or the move fails.
    /// </summary>
    private static void WriteAtomically(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Lines before any header belong to section "", and section names match ignoring case. The
    /// first "key=" line wins and its value is trimmed. For "[PROXY]\nProxyLibrary=" with key
    /// ProxyLibrary the result is ""; with no such line it is null. A line like "Key = x" does not
    /// match.
    /// </summary>
    private static string? GetIniValue(string text, string section, string key)
    {
        var current = "";
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                current = trimmed[1..^1];
                continue;
            }
            if (current.Equals(section, StringComparison.OrdinalIgnoreCase) &&
                trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed[(key.Length + 1)..].Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// A missing section is appended at the end, after a blank line if needed, and the result ends
    /// with CRLF. In an existing section the range runs to the next line starting with '['. A found
    /// key is replaced only when overwrite is set, otherwise the text is returned with CRLF
    /// endings; a missing key is inserted at the end of the range.
    /// </summary>
    private static string SetIniValue(string text, string section, string key, string value,
        bool overwrite)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        var header = "[" + section + "]";
        var start = lines.FindIndex(line => line.Trim().Equals(
            header, StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            if (lines.Count > 0 && lines[^1].Length != 0)
            {
                lines.Add("");
            }
            lines.Add(header);
            lines.Add(key + "=" + value);
            return string.Join("\r\n", lines) + "\r\n";
        }

        var end = start + 1;
        while (end < lines.Count && !lines[end].Trim().StartsWith('['))
        {
            end++;
        }
        for (var i = start + 1; i < end; i++)
        {
            if (lines[i].TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                if (overwrite)
                {
                    lines[i] = key + "=" + value;
                }
                return string.Join("\r\n", lines);
            }
        }
        lines.Insert(end, key + "=" + value);
        return string.Join("\r\n", lines);
    }
}
