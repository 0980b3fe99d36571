using System.Text;

namespace LordeLio;

/// <summary>Remembers the chosen game folder; without one, the launcher's own folder is used.</summary>
public sealed class GameDirectoryStore
{
    private readonly string _path;
    public GameDirectoryStore(string path) => _path = path;

    public static GameDirectoryStore ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LordeLio", "game-directory.txt"));

    public string Load()
    {
        try
        {
            var saved = File.ReadAllText(_path).Trim();
            if (saved.Length != 0) return saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, directory, new UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
