/*
 * Prepares the game folder and starts AMo.exe. StartWithAssets first requires the executable and,
 * when anti-cheat is required, a valid anti-cheat install. It then runs the performance, display,
 * server-list, protected-key and resource-folder preparation in a fixed order and starts the
 * process described by BuildStartInfo.
 */
using System.Diagnostics;

namespace LordeLio;

public static class GameStarter
{
    /// <summary>
    /// Passes no protected asset key and keeps verifiedOrdinaryManifest false, so the protected-key
    /// preparation runs.
    /// </summary>
    public static Process Start(LauncherSettings settings, string gameDirectory, string sid, RendererMode mode,
        bool reshadeEnabled, AntiCheatLaunch? antiCheat = null, string? diagnosticsId = null,
        GameLanguage? language = null)
        => StartWithAssets(settings, gameDirectory, sid, mode, reshadeEnabled, antiCheat, diagnosticsId, language, null);

    internal static Process StartWithAssets(LauncherSettings settings, string gameDirectory, string sid, RendererMode mode,
        bool reshadeEnabled, AntiCheatLaunch? antiCheat, string? diagnosticsId, GameLanguage? language,
        ProtectedAssetKey? protectedAssets, bool verifiedOrdinaryManifest = false)
    {
        var exe = Path.Combine(gameDirectory, "AMo.exe");
        if (!File.Exists(exe))
            throw new FileNotFoundException("AMo.exe не найден в каталоге игры.", exe);

        if (antiCheat?.Required == true)
            EasyAntiCheat.ValidateInstallation(gameDirectory, antiCheat);

        ClientPerformance.PrepareForLaunch(gameDirectory);
        GameDisplay.PrepareForLaunch(gameDirectory);
        ServerListPatcher.Write(gameDirectory, settings.BootstrapHost, settings.BootstrapPort);
        if (!verifiedOrdinaryManifest)
            ProtectedAssetKey.PrepareForLaunch(gameDirectory, protectedAssets);
        GameResourceDirectories.PrepareForLaunch(gameDirectory);

        var si = BuildStartInfo(exe, gameDirectory, sid, settings.GamePid, mode, reshadeEnabled, antiCheat,
            diagnosticsId, language);

        // Process.Start can return null; that case is turned into an exception.
        return Process.Start(si) ?? throw new InvalidOperationException("Не удалось запустить AMo.exe.");
    }

    public static ProcessStartInfo BuildStartInfo(string exe, string gameDirectory, string sid, int gamePid,
        RendererMode mode, bool reshadeEnabled, AntiCheatLaunch? antiCheat = null, string? diagnosticsId = null,
        GameLanguage? language = null)
    {
        // UseShellExecute must be false for Environment and ArgumentList to be applied to the
        // child.
        var si = new ProcessStartInfo(exe)
        {
            WorkingDirectory = gameDirectory,
            UseShellExecute = false
        };
        // For Vulkan the DXVK config is pinned, and the ReShade disable variable is set whether or
        // not ReShade is enabled. When reshadeEnabled is true, the bundled layer folder and layer
        // name are also set. Other modes remove any inherited DXVK_CONFIG_FILE.
        if (RendererManager.IsVulkan(mode))
        {
            si.Environment["DXVK_CONFIG_FILE"] = Path.Combine(gameDirectory, "LordeLio-dxvk.conf");
            si.Environment["DISABLE_VK_LAYER_reshade_1"] = "1";
            if (reshadeEnabled)
            {
                si.Environment["VK_LAYER_PATH"] = Path.Combine(gameDirectory, ReShadeManager.VulkanLayerDirectory);
                si.Environment["VK_INSTANCE_LAYERS"] = ReShadeManager.VulkanLayerName;
            }
        }
        else
            si.Environment.Remove("DXVK_CONFIG_FILE");
        // The game receives the arguments in this order: "alpha", the session id, then the PID
        // setting.
        si.ArgumentList.Add("alpha");
        si.ArgumentList.Add(sid);
        si.ArgumentList.Add(gamePid.ToString());
        EasyAntiCheat.Apply(si, gameDirectory, antiCheat);
        si.Environment["TORVARO_GAME_LANGUAGE"] = (language ?? GameLanguage.Default).Code;
        // The variable is removed when no id is given, so a value inherited from the launcher's
        // own environment does not reach the game.
        if (diagnosticsId is null)
            si.Environment.Remove("TORVARO_DIAGNOSTICS_ID");
        else
            si.Environment["TORVARO_DIAGNOSTICS_ID"] = diagnosticsId;
        return si;
    }
}
