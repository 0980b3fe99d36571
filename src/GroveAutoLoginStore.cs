/*
 * Keeps one boolean auto-login choice per auth server, as a JSON file under local application
 * data. Load turns a missing or unreadable file into false, and Save replaces the file through a
 * temporary copy so readers see either the old value or the new one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LordeLio;

/// <summary>
/// Persists only an explicit request to restore an existing Grove refresh session.
/// </summary>
public sealed class GroveAutoLoginStore
{
    private readonly string _path;

    public GroveAutoLoginStore(string path) => _path = path;

    public static GroveAutoLoginStore ForServer(LauncherSettings settings)
    {
        // The lowercased origin is hashed with SHA-256 and hex-encoded into the file name, so each
        // scheme, host and port combination gets its own file.
        var origin = $"{settings.AuthScheme}://{settings.AuthHost}:{settings.AuthPort}".ToLowerInvariant();
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin)));
        return new GroveAutoLoginStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LordeLio",
            "auto-login-" + digest + ".json"));
    }

    public bool Load()
    {
        try
        {
            // The file must hold a bare JSON boolean. Any other content raises JsonException and
            // gives false.
            return File.Exists(_path) && JsonSerializer.Deserialize<bool>(File.ReadAllText(_path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged convenience preference should not prevent manual login.
            return false;
        }
    }

    public void Save(bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // A unique temporary name keeps concurrent saves from writing over each other's partial
        // files.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, enabled ? "true" : "false", new UTF8Encoding(false));
            // The overwrite move replaces the target in one step instead of truncating it in
            // place.
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            // The temporary file is still present only when the write or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
