using System.Text.Json;

namespace LordeLio;

/// <summary>
/// Server addresses and links read from launcher.json beside the launcher.
/// </summary>
public sealed class LauncherSettings
{
    public const string FileName = "launcher.json";

    public string AuthScheme { get; init; } = "https";
    public string AuthHost { get; init; } = "";
    public int AuthPort { get; init; } = 443;
    public string BootstrapHost { get; init; } = "";
    public int BootstrapPort { get; init; }
    public int GamePid { get; init; }
    public string ManifestUrl { get; init; } = "";
    public string LauncherUpdateManifestUrl { get; init; } = "";
    public string StatusUrl { get; init; } = "";
    public string NewsUrl { get; init; } = "";
    public string RegistrationUrl { get; init; } = "";

    public static LauncherSettings Load(string directory)
    {
        var text = File.ReadAllText(Path.Combine(directory, FileName));
        return JsonSerializer.Deserialize<LauncherSettings>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Пустой файл настроек лаунчера.");
    }

    public Uri AuthBaseUri() => new($"{AuthScheme}://{AuthHost}:{AuthPort}/");

    /// <summary>
    /// Only HTTPS is trusted, except plain HTTP to this machine.
    /// </summary>
    public static void RequireTrustedTransport(Uri uri)
    {
        if (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) return;
        throw new InvalidDataException("Сервер должен быть доступен по HTTPS.");
    }
}
