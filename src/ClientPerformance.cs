/*
 * Keeps each game's performance choices as JSON and turns them, together with the saved display
 * mode, into an INI file in the game directory. ClientPerformanceStore loads and saves the record.
 * PrepareForLaunch loads it and passes it to WriteConfiguration. Both writers go through a
 * uniquely named temp file that is then moved over the target, and both accept only an FpsLimit
 * listed in FrameLimits.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace LordeLio;

public sealed record ClientPerformanceSettings(
    int FpsLimit = 0,
    bool SmallMapTextures = false);

/// <summary>
/// Stores the performance choice under %LocalAppData%, so the
/// launcher can write the game's TorvaroPerformance.ini right before each launch.
/// </summary>
public sealed class ClientPerformanceStore
{
    /// <summary>
    /// The only FpsLimit values that loading, saving and writing accept; 0 is also the record's
    /// default.
    /// </summary>
    public static readonly int[] FrameLimits = [0, 30, 60, 90, 120, 144, 165, 240];
    private readonly string _path;

    public ClientPerformanceStore(string path)
    {
        _path = path;
    }

    public static ClientPerformanceStore ForGame(string gameDirectory) =>
        new(GameDirectoryStore.PerGameFile(gameDirectory, "performance", ".json"));

    public ClientPerformanceSettings Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new ClientPerformanceSettings();
            }
            var loaded = JsonSerializer.Deserialize<ClientPerformanceSettings>(File.ReadAllText(_path));
            // An unlisted value such as 75 discards the whole record, SmallMapTextures included,
            // and falls back to defaults.
            return loaded is not null && FrameLimits.Contains(loaded.FpsLimit)
                ? loaded
                : new ClientPerformanceSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or malformed files yield defaults instead of an exception.
            return new ClientPerformanceSettings();
        }
    }

    public void Save(ClientPerformanceSettings settings)
    {
        if (!FrameLimits.Contains(settings.FpsLimit))
        {
            throw new ArgumentOutOfRangeException(nameof(settings));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // A GUID in the temp name keeps concurrent writers apart, and the overwriting move
        // replaces the old file only after the new content is fully written.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(settings), new UTF8Encoding(false));
            File.Move(temp, _path, true);
        }
        finally
        {
            // The temp file is still present only when writing or the move failed.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}

/// <summary>
/// Writes the saved performance and display choice into the game directory as
/// TorvaroPerformance.ini.
/// </summary>
public static class ClientPerformance
{
    public const string ConfigFileName = "TorvaroPerformance.ini";

    public static void PrepareForLaunch(string gameDirectory)
    {
        var settings = ClientPerformanceStore.ForGame(gameDirectory).Load();
        WriteConfiguration(gameDirectory, settings);
    }

    public static void WriteConfiguration(string gameDirectory, ClientPerformanceSettings settings)
    {
        if (!ClientPerformanceStore.FrameLimits.Contains(settings.FpsLimit))
        {
            throw new ArgumentOutOfRangeException(nameof(settings));
        }

        var root = Path.GetFullPath(gameDirectory);
        var configPath = Path.Combine(root, ConfigFileName);
        // Refuses to write when the game directory itself, or an existing config file, is a
        // reparse point such as a symbolic link or junction.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 ||
            (File.Exists(configPath) && (File.GetAttributes(configPath) & FileAttributes.ReparsePoint) != 0))
        {
            throw new IOException("Ссылка в настройках графики запрещена.");
        }
        var temp = configPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Example: FpsLimit 60, SmallMapTextures true and a "windowed" display write
            // FpsLimit=60, SmallMapTextures=1 and Borderless=0; any other window mode writes
            // Borderless=1.
            var display = GameDisplayStore.ForGame(gameDirectory).Load();
            File.WriteAllText(
                temp,
                "[Performance]\r\n" +
                $"FpsLimit={settings.FpsLimit}\r\n" +
                $"SmallMapTextures={(settings.SmallMapTextures ? 1 : 0)}\r\n" +
                "[Display]\r\n" +
                $"Borderless={(display.WindowMode == "windowed" ? 0 : 1)}\r\n",
                new UTF8Encoding(false));
            File.Move(temp, configPath, true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
