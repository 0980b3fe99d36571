namespace LordeLio;

/// <summary>
/// Appends one timestamped line per launcher event to activity.log; diagnostics read its tail.
/// </summary>
public static class LauncherActivity
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordeLio", "activity.log");

    public static void Record(string name, Exception? error = null)
    {
        var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " " + name
            + (error is null ? "" : " " + error.GetType().Name + ": " + LauncherDisplayText.HideServerIp(error.Message))
            + Environment.NewLine;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The activity log is a diagnostic aid and must never stop the launcher.
        }
    }
}
