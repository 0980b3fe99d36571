using System.Text;
using System.Text.Json;

namespace LordeLio;

/// <summary>
/// A size of 0×0 means the desktop size.
/// </summary>
public sealed record GameDisplaySettings(int Width = 0, int Height = 0, string WindowMode = "borderless");

/// <summary>Remembers the game resolution and window mode chosen for a game folder.</summary>
public sealed class GameDisplayStore
{
    private readonly string _path;
    public GameDisplayStore(string path) => _path = path;

    public static GameDisplayStore ForGame(string gameDirectory) =>
        new(GameDirectoryStore.PerGameFile(gameDirectory, "display", ".json"));

    public GameDisplaySettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new GameDisplaySettings();
            var loaded = JsonSerializer.Deserialize<GameDisplaySettings>(File.ReadAllText(_path));
            return loaded is { Width: >= 0, Height: >= 0, WindowMode: "borderless" or "windowed" }
                ? loaded
                : new GameDisplaySettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new GameDisplaySettings();
        }
    }

    public void Save(GameDisplaySettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(settings), new UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/// <summary>
/// Writes the saved resolution into the game directory as TorvaroDisplay.ini.
/// </summary>
public static class GameDisplay
{
    public const string ConfigFileName = "TorvaroDisplay.ini";

    public static void PrepareForLaunch(string gameDirectory)
    {
        var display = GameDisplayStore.ForGame(gameDirectory).Load();
        var desktop = Screen.PrimaryScreen.Bounds.Size;
        var width = display.Width == 0 ? desktop.Width : display.Width;
        var height = display.Height == 0 ? desktop.Height : display.Height;
        var path = Path.Combine(Path.GetFullPath(gameDirectory), ConfigFileName);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, $"[Display]\r\nWidth={width}\r\nHeight={height}\r\n", new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
