namespace LordeLio;

public sealed record LauncherInstallResult(string? ShortcutError);

public sealed class LauncherInstaller
{
    public static string GameDirectoryForSelection(string selected) => throw new NotImplementedException();

    public bool NeedsInstall(string gameDirectory) => throw new NotImplementedException();

    public LauncherInstallResult Install(string gameDirectory, LauncherTheme theme) => throw new NotImplementedException();
}
