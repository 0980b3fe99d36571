/*
 * Reads theme.json from a given folder into a LauncherTheme, where any property the JSON omits
 * keeps its default. ParseColor turns the colour strings into opaque colours. LoadBackground and
 * LoadLogo resolve the Background and Logo paths against a base directory, and return null when
 * the path is blank or names no file.
 */
using System.Globalization;
using System.Text.Json;

namespace LordeLio;

/// <summary>
/// Brand name, colours and art read from theme.json beside the launcher.
/// </summary>
public sealed class LauncherTheme
{
    public const string FileName = "theme.json";

    public string BrandName { get; init; } = "LordeLio";
    public string BackdropTintColor { get; init; } = "#0D1115";
    public float BackdropTintOpacity { get; init; } = 0.5f;
    public string EyebrowColor { get; init; } = "#E2B875";
    public string ProgressTrackColor { get; init; } = "#1C252D";
    public string Background { get; init; } = "";
    public string Logo { get; init; } = "";

    public static LauncherTheme Load(string directory)
    {
        var text = File.ReadAllText(Path.Combine(directory, FileName));
        // Names match case-insensitively, so "brandName" and "BrandName" both bind; a JSON null
        // literal deserializes to null and is thrown.
        return JsonSerializer.Deserialize<LauncherTheme>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Пустой файл оформления лаунчера.");
    }

    /// <summary>
    /// Reads "#RRGGBB"; anything else is rejected.
    /// </summary>
    public static Color ParseColor(string value)
    {
        if (value is not { Length: 7 } || value[0] != '#'
            || !int.TryParse(value.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            throw new InvalidDataException("Некорректный цвет оформления: " + value);
        // For "#E2B875", rgb is 0xE2B875 and the shifts give red 226, green 184, blue 117.
        return Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
    }

    public Image? LoadBackground(string baseDirectory) => LoadImage(baseDirectory, Background);

    public Image? LoadLogo(string baseDirectory) => LoadImage(baseDirectory, Logo);

    /// <summary>
    /// The file is read into memory and copied, so the image keeps no lock on it.
    /// </summary>
    private static Image? LoadImage(string baseDirectory, string relative)
    {
        var path = Path.Combine(baseDirectory, relative);
        if (string.IsNullOrWhiteSpace(relative) || !File.Exists(path)) return null;
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        using var image = Image.FromStream(stream);
        // The Bitmap copy is taken before the stream and source image are disposed.
        return new Bitmap(image);
    }
}
