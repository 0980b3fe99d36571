namespace LordeLio;

public static class RendererManager
{
    public static bool IsVulkan(RendererMode mode) => mode == RendererMode.Vulkan;

    public static string ModeLabel(RendererMode mode) => mode == RendererMode.Vulkan ? "Vulkan (DXVK)" : "Direct3D 9";

    public static byte[] ReadDxvk() => throw new NotImplementedException();
    public static bool IsManagedDxvk(string path) => throw new NotImplementedException();
    public static bool MatchesDxvk(string path, RendererMode mode) => throw new NotImplementedException();
    public static string? CatalogForHash(string hash) => throw new NotImplementedException();
    public static bool IsGameRunning(string root) => throw new NotImplementedException();
}
