using System.Diagnostics;
using System.Security.Cryptography;

namespace LordeLio;

/// <summary>
/// The renderer choices, and the managed DXVK build shipped beside the launcher in dxvk\d3d9.dll.
/// </summary>
public static class RendererManager
{
    private static string DxvkPath => Path.Combine(AppContext.BaseDirectory, "dxvk", "d3d9.dll");

    public static bool IsVulkan(RendererMode mode) => mode == RendererMode.Vulkan;

    public static string ModeLabel(RendererMode mode) => mode == RendererMode.Vulkan ? "Vulkan (DXVK)" : "Direct3D 9";

    public static byte[] ReadDxvk()
    {
        if (!File.Exists(DxvkPath))
            throw new FileNotFoundException("Файл DXVK (dxvk\\d3d9.dll) не найден в папке лаунчера. Переустановите лаунчер.", DxvkPath);
        return File.ReadAllBytes(DxvkPath);
    }

    /// <summary>
    /// False when the launcher ships no DXVK file, so no d3d9.dll counts as managed.
    /// </summary>
    public static bool IsManagedDxvk(string path)
        => DxvkHash() is { } managed && Hash(path).Equals(managed, StringComparison.OrdinalIgnoreCase);

    public static bool MatchesDxvk(string path, RendererMode mode) => IsVulkan(mode) && IsManagedDxvk(path);

    /// <summary>
    /// The anti-cheat catalog for a d3d9.dll hash: "vulkan" for the managed DXVK build, else null.
    /// </summary>
    public static string? CatalogForHash(string hash)
        => DxvkHash() is { } managed && hash.Equals(managed, StringComparison.OrdinalIgnoreCase) ? "vulkan" : null;

    /// <summary>
    /// True while an AMo process runs from this folder or below it.
    /// </summary>
    public static bool IsGameRunning(string root)
    {
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var running = false;
        foreach (var process in Process.GetProcessesByName("AMo"))
            using (process)
                running |= GameLaunchMonitor.ExecutablePath(process.Id).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        return running;
    }

    private static string? DxvkHash() => File.Exists(DxvkPath) ? Hash(DxvkPath) : null;

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
