using System.IO;
using System.Text;

namespace LordeLio;

public sealed record LauncherInstallResult(string? ShortcutError);

/// <summary>
/// Installs a copy of this launcher into the game folder as karos.exe, with a desktop shortcut.
/// </summary>
public sealed class LauncherInstaller
{
    private const string ExecutableName = "karos.exe";
    private readonly string _executablePath;
    private readonly string _launcherDirectory;

    public LauncherInstaller()
        : this(Application.ExecutablePath, AppContext.BaseDirectory)
    {
    }

    internal LauncherInstaller(string executablePath, string launcherDirectory)
    {
        _executablePath = Path.GetFullPath(executablePath);
        _launcherDirectory = Path.GetFullPath(launcherDirectory).TrimEnd(Path.DirectorySeparatorChar);
    }

    public static string GameDirectoryForSelection(string selected) => Path.Combine(Path.GetFullPath(selected), "LordeLio");

    public bool NeedsInstall(string gameDirectory)
    {
        var installed = Path.Combine(gameDirectory, ExecutableName);
        return !File.Exists(installed) || !File.ReadAllBytes(installed).AsSpan().SequenceEqual(File.ReadAllBytes(_executablePath));
    }

    /// <summary>
    /// Copy failures are thrown; a shortcut that cannot be written is only reported in the result.
    /// </summary>
    public LauncherInstallResult Install(string gameDirectory, LauncherTheme theme)
    {
        var target = Path.GetFullPath(gameDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var config = _executablePath + ".config";
        Directory.CreateDirectory(target);
        foreach (var source in Directory.EnumerateFiles(_launcherDirectory, "*", SearchOption.AllDirectories).ToList())
        {
            // The exe and its config get their own names below; a game folder inside the
            // launcher's folder is not copied into itself.
            if (IsSamePath(source, _executablePath) || IsSamePath(source, config)
                || source.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            CopyFile(source, Path.Combine(target, source.Substring(_launcherDirectory.Length + 1)));
        }

        var installed = Path.Combine(target, ExecutableName);
        CopyFile(_executablePath, installed);
        if (File.Exists(config)) CopyFile(config, installed + ".config");

        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop)) throw new DirectoryNotFoundException("Папка рабочего стола не найдена.");
            File.WriteAllText(Path.Combine(desktop, theme.BrandName + ".url"),
                "[InternetShortcut]\r\nURL=" + new Uri(installed).AbsoluteUri + "\r\n", Encoding.ASCII);
            return new LauncherInstallResult(null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new LauncherInstallResult(exception.Message);
        }
    }

    private static bool IsSamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    private static void CopyFile(string source, string destination)
    {
        // Installing over the running copy itself would only copy a file onto itself.
        if (IsSamePath(source, destination)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, true);
    }
}
