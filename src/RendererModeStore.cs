using System.Text;

namespace LordeLio;

/// <summary>Remembers the renderer chosen for a game folder.</summary>
public sealed class RendererModeStore
{
    private readonly string _path;
    public RendererModeStore(string path) => _path = path;

    public static RendererModeStore ForGame(string gameDirectory) =>
        new(GameDirectoryStore.PerGameFile(gameDirectory, "renderer", ".txt"));

    /// <summary>
    /// A missing, unreadable or unknown value reads as Direct3D 9.
    /// </summary>
    public RendererMode Load()
    {
        try
        {
            return Enum.TryParse<RendererMode>(File.ReadAllText(_path).Trim(), out var mode)
                && Enum.IsDefined(typeof(RendererMode), mode) ? mode : RendererMode.Direct3D9;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return RendererMode.Direct3D9;
        }
    }

    public void Save(RendererMode mode)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, mode.ToString(), new UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
