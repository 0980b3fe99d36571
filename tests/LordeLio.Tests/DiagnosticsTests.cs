using System.IO.Compression;
using System.Text.RegularExpressions;

namespace LordeLio.Tests;

public class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own game folder.
    /// </summary>
    private readonly string _game = Path.Combine(Path.GetTempPath(), "diag-game-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _reports = new();

    public DiagnosticsTests()
    {
        Directory.CreateDirectory(_game);
        File.WriteAllText(Path.Combine(_game, "AMo.exe"), "game");
    }

    public void Dispose()
    {
        Directory.Delete(_game, true);
        // Report folders live outside _game, so each one is deleted on its own.
        foreach (var report in _reports) Directory.Delete(report, true);
    }

    private LaunchDiagnostics NewReport()
    {
        var report = new LaunchDiagnostics(_game, RendererMode.Vulkan, true);
        _reports.Add(report.Directory);
        return report;
    }

    [Fact]
    public async Task ALaunchReportIsListedNewestFirstAndACaptureAddsTheFacts()
    {
        var failed = NewReport();
        failed.Mark("game-running", "AMo started: PID 42");
        failed.Complete("early-exit", "Игра закрылась во время запуска.", 0);
        // The pause keeps the two reports apart in time, so the newest-first order is decided.
        Thread.Sleep(20);
        var closed = NewReport();
        closed.Complete("exited", "Игра закрыта.");
        // The address in this log must come back as "сервер" in the captured copy.
        File.WriteAllText(Path.Combine(_game, "client.log"), "connecting to 10.1.2.3\n");

        Assert.True(failed.NeedsAttention);
        Assert.False(closed.NeedsAttention);
        Assert.Contains("AMo started: PID 42", File.ReadAllText(Path.Combine(failed.Directory, "launch.log")));
        var recent = LaunchDiagnostics.RecentDirectories().ToList();
        // closed must be listed (index ≥ 0) and must come before failed.
        Assert.True(recent.IndexOf(closed.Directory) < recent.IndexOf(failed.Directory) && recent.IndexOf(closed.Directory) >= 0);

        await LaunchDiagnostics.Reopen(failed.Directory, _game).CaptureAsync();

        var summary = File.ReadAllLines(Path.Combine(failed.Directory, "summary.txt"));
        Assert.Equal("Игра закрылась во время запуска.", summary[0]);
        var facts = summary.SkipWhile(line => !line.StartsWith("=== ")).ToList();
        Assert.Contains("Рендерер: Vulkan (DXVK)", facts);
        Assert.Contains("ReShade: включён", facts);
        Assert.Contains("AMo.exe: есть", facts);
        Assert.True(File.Exists(Path.Combine(failed.Directory, "windows-dumps.json")));
        Assert.Equal("connecting to сервер\n", File.ReadAllText(Path.Combine(failed.Directory, "game-client.log")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TheExportHoldsTheReportAndTheCapturedDumpOnlyWhenAsked(bool includeDump)
    {
        // The file starts with "MDMP" and is 32 bytes long in total.
        File.WriteAllBytes(Path.Combine(_game, CrashMinidump.FileName), "MDMP"u8.ToArray().Concat(new byte[28]).ToArray());
        var report = NewReport();
        // unchecked is needed because 0xC0000005 exceeds int.MaxValue and becomes a negative int.
        report.Complete("failed", "Игра завершилась с кодом 0xC0000005.", unchecked((int)0xC0000005));
        await report.CaptureAsync();
        var zip = Path.Combine(_game, "report.zip");

        LaunchDiagnostics.ExportDirectory(report.Directory, zip, includeDump);

        using var archive = ZipFile.OpenRead(zip);
        var names = archive.Entries.Select(entry => entry.FullName).ToList();
        Assert.Contains("summary.txt", names);
        Assert.Contains("launch.log", names);
        Assert.Equal(includeDump, names.Contains(CrashMinidump.FileName));
        // Temporary files left by the capture must not reach the archive.
        Assert.DoesNotContain(names, name => name.EndsWith(".tmp"));
    }

    [Fact]
    public void RedactionHidesTheProfilePathTheUserNameAndServerAddresses()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var text = $"{Path.Combine(profile, "Games", "AMo.exe")} user {Environment.UserName} to 192.168.10.20.";

        var redacted = LaunchDiagnostics.Redact(text);

        Assert.DoesNotContain(profile, redacted, StringComparison.OrdinalIgnoreCase);
        // Word boundaries check the user name only as a whole word.
        Assert.DoesNotMatch(@"(?i)\b" + Regex.Escape(Environment.UserName) + @"\b", redacted);
        Assert.DoesNotContain("192.168.10.20", redacted);
        // Only the profile prefix is hidden; the rest of the path stays readable.
        Assert.Contains("Games", redacted);
    }
}
