/*
 * Keeps the player's chosen game language as its code in a per-user text file. Load reads and
 * trims the code, falling back to the first option when the file is missing, unreadable or
 * unknown; Save writes through a temporary file.
 */
namespace LordeLio;

public sealed record GameLanguage(string Code, string Name)
{
    public static readonly IReadOnlyList<GameLanguage> Options =
    [
        new("ru", "Русский"),
        new("tr", "Türkçe"),
        new("es", "Español"),
        new("en", "English")
    ];

    public static GameLanguage Default => Options[0];

    /// <summary>
    /// Exact, case-sensitive match, so "EN" returns null.
    /// </summary>
    public static GameLanguage? Find(string code) => Options.FirstOrDefault(language => language.Code == code);

    public override string ToString() => Name;
}

public sealed class GameLanguageStore
{
    private readonly string _path;

    public GameLanguageStore(string path)
    {
        _path = path;
    }

    public static GameLanguageStore ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LordeLio", "game-language.txt"));

    public GameLanguage Load()
    {
        try
        {
            // Trim lets a code followed by a trailing newline still match.
            return GameLanguage.Find(File.ReadAllText(_path).Trim()) ?? GameLanguage.Default;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return GameLanguage.Default;
        }
    }

    public void Save(GameLanguage language)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, language.Code);
            // Replaces the target in one move instead of writing into it.
            File.Move(temporary, _path, true);
        }
        finally
        {
            // Deleting a missing file does not throw, so this only removes leftovers after a
            // failed write or move.
            File.Delete(temporary);
        }
    }
}
