using System.Security.Cryptography;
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

    /// <summary>
    /// The file under %LocalAppData%\LordeLio that keeps one kind of choice for a game folder. The
    /// full path is upper-cased, so paths that differ only in letter case share a file, and its
    /// SHA-256 gives a 64-hex-character name.
    /// </summary>
    public static string PerGameFile(string gameDirectory, string kind, string extension)
    {
        var normalized = Path.GetFullPath(gameDirectory).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LordeLio", kind + "-" + hash + extension);
    }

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
