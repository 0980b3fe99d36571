/*
 * Stores a per-game ReShade on/off choice as the word "enabled" or "disabled" in a small text
 * file, replaced through a temp file and a move.
 */
using System.Text;

namespace LordeLio;

/// <summary>Remembers whether ReShade was deliberately turned off for a game.</summary>
public sealed class ReShadePreferenceStore
{
    private readonly string _path;
    public ReShadePreferenceStore(string path) => _path = path;

    public static ReShadePreferenceStore ForGame(string gameDirectory) =>
        new(GameDirectoryStore.PerGameFile(gameDirectory, "reshade", ".txt"));

    /// <summary>
    /// A missing file or folder returns true, so ReShade defaults to on. Other I/O or access
    /// errors, and any other text, return false.
    /// </summary>
    public bool Load()
    {
        try { return File.ReadAllText(_path).Trim() == "enabled"; }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Save(bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, enabled ? "enabled" : "disabled", new UTF8Encoding(false));
            File.Move(temp, _path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
