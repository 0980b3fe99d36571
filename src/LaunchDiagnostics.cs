using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LordeLio;

/// <summary>
/// One report folder per launch or manual collection: a log of launch stages, a summary whose first
/// line is the outcome, and what a capture adds (system facts, log tails, dump settings, minidump).
/// </summary>
public sealed class LaunchDiagnostics
{
    private const string SummaryName = "summary.txt";
    private const string LogName = "launch.log";
    private const string StateName = "launch.json";
    /// <summary>
    /// Separates the launch outcome in the summary from the facts the latest capture wrote after it.
    /// </summary>
    private const string CaptureMarker = "=== Диагностика ===";
    private const int TailBytes = 64 * 1024;

    private readonly object _gate = new();
    private readonly string _gameDirectory;
    private readonly RendererMode _renderer;
    private readonly bool _reShade;
    private string? _status;

    public LaunchDiagnostics(string gameDirectory, RendererMode renderer, bool reShade)
        : this(Path.Combine(Root, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N").Substring(0, 6)), gameDirectory, renderer, reShade, DateTimeOffset.UtcNow)
    {
        System.IO.Directory.CreateDirectory(Directory);
        WriteState();
        Mark("start", $"{RendererManager.ModeLabel(renderer)}, ReShade {(reShade ? "включён" : "выключен")}");
    }

    private LaunchDiagnostics(string directory, string gameDirectory, RendererMode renderer, bool reShade, DateTimeOffset startedUtc)
    {
        Directory = directory;
        _gameDirectory = gameDirectory;
        _renderer = renderer;
        _reShade = reShade;
        StartedUtc = startedUtc;
    }

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordeLio", "Diagnostics");

    /// <summary>The report folder; its name is the launch's diagnostics id.</summary>
    public string Directory { get; }
    public DateTimeOffset StartedUtc { get; }
    public int? GameProcessId { get; set; }
    public bool NeedsAttention => _status is "failed" or "early-exit" or "not-observed" or "launch-error";

    /// <summary>
    /// Like the activity log, the report is a diagnostic aid: a failed write never stops a launch.
    /// </summary>
    public void Mark(string stage, string detail)
    {
        Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " " + stage + " " + Redact(detail));
    }

    public void Complete(string status, string message, int? exitCode = null)
    {
        _status = status;
        Mark("complete", status);
        var summary = new StringBuilder()
            .AppendLine(Redact(message))
            .AppendLine("Статус: " + status)
            .AppendLine("Рендерер: " + RendererManager.ModeLabel(_renderer))
            .AppendLine("ReShade: " + (_reShade ? "включён" : "выключен"))
            .AppendLine("Начало: " + StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture))
            .AppendLine("Завершение: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture))
            .AppendLine("Код выхода: " + (exitCode is { } code ? $"{code} (0x{(uint)code:X8})" : "нет"))
            .AppendLine("PID игры: " + (GameProcessId?.ToString(CultureInfo.InvariantCulture) ?? "нет"));
        try
        {
            lock (_gate)
            {
                WriteState();
                WriteSummary(summary.ToString(), null);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Samples the game process; one that has exited is noted as such.</summary>
    public void ObserveProcess(Process process)
    {
        string sample;
        try
        {
            process.Refresh();
            sample = $"PID {process.Id}, запущен {process.StartTime.ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z, " +
                     $"память {process.WorkingSet64 / (1024 * 1024)} МиБ, потоков {process.Threads.Count}";
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            sample = "процесс недоступен: " + exception.Message;
        }
        Mark("process", sample);
    }

    /// <summary>
    /// Writes system and launcher facts, log tails, the Windows dump settings and a minidump copy into
    /// the report; with full, also checks the connection to the configured servers. Each part that
    /// fails records its error instead of stopping the rest.
    /// </summary>
    public async Task CaptureAsync(bool full = false)
    {
        LauncherSettings? settings = null;
        var facts = new StringBuilder();
        try
        {
            settings = LauncherSettings.Load(AppContext.BaseDirectory);
        }
        catch (Exception exception)
        {
            facts.AppendLine("Настройки лаунчера: " + exception.Message);
        }
        string Clean(string text) => LauncherDisplayText.HideServerIp(Redact(text), settings);

        // The system facts hold no address or name but version numbers that look like addresses, so
        // only the game folder among them is redacted.
        var version = typeof(LaunchDiagnostics).Assembly.GetName().Version;
        var system = new StringBuilder()
            .AppendLine("Собрано: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture))
            .AppendLine("Система: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? ", 64-бит" : ", 32-бит"))
            .AppendLine("Среда: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription + (Environment.Is64BitProcess ? ", 64-бит" : ", 32-бит"))
            .AppendLine("Лаунчер: " + (version?.ToString(3) ?? "?"))
            .AppendLine("Папка игры: " + Redact(_gameDirectory))
            .AppendLine("Рендерер: " + RendererManager.ModeLabel(_renderer))
            .AppendLine("ReShade: " + (_reShade ? "включён" : "выключен"))
            .AppendLine("AMo.exe: " + (File.Exists(Path.Combine(_gameDirectory, "AMo.exe")) ? "есть" : "нет"));

        await Task.Run(() =>
        {
            Step(facts, "Журнал лаунчера", () =>
            {
                if (File.Exists(LauncherActivity.LogPath))
                    WriteAtomic(Path.Combine(Directory, "activity-tail.log"), Clean(ReadTail(LauncherActivity.LogPath)));
            });
            Step(facts, "Журналы игры", () =>
            {
                if (!System.IO.Directory.Exists(_gameDirectory)) return;
                foreach (var log in new DirectoryInfo(_gameDirectory).EnumerateFiles("*.log")
                             .OrderByDescending(file => file.LastWriteTimeUtc).Take(10))
                    WriteAtomic(Path.Combine(Directory, "game-" + log.Name), Clean(ReadTail(log.FullName)));
            });
            Step(facts, "Дампы Windows", () =>
            {
                string status;
                try
                {
                    status = JsonSerializer.Serialize(WindowsCrashDumps.Status(), new JsonSerializerOptions { WriteIndented = true });
                }
                catch (Exception exception)
                {
                    // Without the Windows registry (Mono on Linux) the reading itself fails.
                    status = JsonSerializer.Serialize(new { error = exception.GetType().Name + ": " + exception.Message });
                }
                WriteAtomic(Path.Combine(Directory, "windows-dumps.json"), Clean(status));
            });
            Step(facts, "Минидамп", () =>
            {
                CrashMinidump.CopyFrom(_gameDirectory, Directory);
                CrashMinidump.CopyWindowsDump(Directory, GameProcessId, StartedUtc, DateTimeOffset.UtcNow);
                CrashMinidump.CopyLatest(Root, Directory, StartedUtc);
                using var dump = CrashMinidump.Open(Directory);
                facts.AppendLine("Минидамп AMo.exe: " + (dump is null ? "нет" : "есть"));
            });
        });

        if (full)
        {
            if (settings is null)
            {
                facts.AppendLine("Проверка соединения: нет настроек");
            }
            else
            {
                try
                {
                    using var auth = new AuthClient(settings);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    facts.AppendLine("Сервер авторизации: " + (await auth.CheckHealthAsync(timeout.Token) ? "отвечает" : "не отвечает"));
                }
                catch (Exception exception)
                {
                    facts.AppendLine("Сервер авторизации: " + exception.Message);
                }
                facts.AppendLine("Игровой сервер: " + await ConnectAsync(settings.BootstrapHost, settings.BootstrapPort));
            }
        }

        lock (_gate)
        {
            WriteSummary(null, system + Clean(facts.ToString()));
        }
    }

    /// <summary>Report folders, newest first: their names begin with the UTC creation time.</summary>
    public static IEnumerable<string> RecentDirectories(string? root = null)
    {
        root ??= Root;
        if (!System.IO.Directory.Exists(root)) return Array.Empty<string>();
        return System.IO.Directory.EnumerateDirectories(root)
            .OrderByDescending(path => Path.GetFileName(path), StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Opens an existing report; the launch choices stored in it are read back, and a report without
    /// them gets the defaults and the folder's creation time.
    /// </summary>
    public static LaunchDiagnostics Reopen(string directory, string gameDirectory)
    {
        var renderer = RendererMode.Direct3D9;
        var reShade = false;
        var started = new DateTimeOffset(System.IO.Directory.GetCreationTimeUtc(directory), TimeSpan.Zero);
        int? pid = null;
        try
        {
            using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, StateName)));
            var root = state.RootElement;
            if (root.TryGetProperty("renderer", out var value) && Enum.TryParse(value.GetString(), out RendererMode mode)) renderer = mode;
            if (root.TryGetProperty("reShade", out value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False) reShade = value.GetBoolean();
            if (root.TryGetProperty("startedUtc", out value) && value.TryGetDateTimeOffset(out var time)) started = time;
            if (root.TryGetProperty("gameProcessId", out value) && value.ValueKind == JsonValueKind.Number) pid = value.GetInt32();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
        }
        return new LaunchDiagnostics(directory, gameDirectory, renderer, reShade, started) { GameProcessId = pid };
    }

    /// <summary>The last 64 KiB of a text file that another process may still be writing.</summary>
    public static string ReadTail(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var start = Math.Max(0, stream.Length - TailBytes);
        stream.Position = start;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        // A tail that starts mid-file drops its first, partial line.
        return start > 0 && text.IndexOf('\n') is var newline and >= 0 ? text.Substring(newline + 1) : text;
    }

    /// <summary>
    /// Zips every file of the report; the minidump only when asked for and only when its header
    /// passes the checks.
    /// </summary>
    public static void ExportDirectory(string source, string zipPath, bool includeDump)
    {
        using var file = new FileStream(zipPath, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        foreach (var path in System.IO.Directory.EnumerateFiles(source))
        {
            var name = Path.GetFileName(path);
            // Temp files are writes still in progress.
            if (name.Equals(CrashMinidump.FileName, StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                continue;
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var entry = zip.CreateEntry(name).Open();
            input.CopyTo(entry);
        }
        if (!includeDump) return;
        using var dump = CrashMinidump.Open(source);
        if (dump is null) return;
        using var dumpEntry = zip.CreateEntry(CrashMinidump.FileName).Open();
        dump.CopyTo(dumpEntry);
    }

    /// <summary>Hides the user profile path and the user name, then server addresses.</summary>
    public static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/');
        if (profile.Length != 0)
            text = Regex.Replace(text, Regex.Escape(profile), "%USERPROFILE%", RegexOptions.IgnoreCase);
        var user = Environment.UserName;
        // The name is hidden only as a whole word, so a short name does not cut into other words.
        if (!string.IsNullOrWhiteSpace(user))
            text = Regex.Replace(text, @"(?<![\p{L}\p{N}_])" + Regex.Escape(user) + @"(?![\p{L}\p{N}_])", "%USERNAME%", RegexOptions.IgnoreCase);
        return LauncherDisplayText.HideServerIp(text);
    }

    private void Append(string line)
    {
        try
        {
            lock (_gate)
            {
                File.AppendAllText(Path.Combine(Directory, LogName), line + Environment.NewLine);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void WriteState()
    {
        WriteAtomic(Path.Combine(Directory, StateName), JsonSerializer.Serialize(new
        {
            renderer = _renderer.ToString(),
            reShade = _reShade,
            startedUtc = StartedUtc,
            gameProcessId = GameProcessId
        }));
    }

    /// <summary>
    /// Replaces the launch outcome or the capture facts in the summary and keeps the other part.
    /// A summary captured before any outcome starts with a neutral first line.
    /// </summary>
    private void WriteSummary(string? outcome, string? facts)
    {
        var path = Path.Combine(Directory, SummaryName);
        var old = File.Exists(path) ? File.ReadAllText(path) : "";
        var split = old.IndexOf(CaptureMarker, StringComparison.Ordinal);
        outcome ??= split >= 0 ? old.Substring(0, split) : old.Length != 0 ? old : "Диагностика собрана." + Environment.NewLine;
        facts ??= split >= 0 ? old.Substring(split + CaptureMarker.Length).TrimStart('\r', '\n') : null;
        WriteAtomic(path, facts is null ? outcome : outcome.TrimEnd() + Environment.NewLine + Environment.NewLine + CaptureMarker + Environment.NewLine + facts);
    }

    private static void Step(StringBuilder facts, string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            facts.AppendLine(name + ": " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private static async Task<string> ConnectAsync(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host) || port <= 0) return "не настроен";
        using var client = new TcpClient();
        var connect = client.ConnectAsync(host, port);
        // The socket is closed on timeout, which faults the pending connect; that fault is observed here.
        _ = connect.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        try
        {
            if (await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(3))) != connect) return "нет ответа за 3 с";
            await connect;
            return "порт доступен";
        }
        catch (SocketException exception)
        {
            return "недоступен: " + exception.Message;
        }
    }

    private static void WriteAtomic(string path, string text)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
