using System.Diagnostics;

namespace LordeLio;

public sealed class LaunchDiagnostics
{
    public LaunchDiagnostics(string gameDirectory, RendererMode renderer, bool reShade) => throw new NotImplementedException();

    public static string Root => throw new NotImplementedException();
    public DateTimeOffset StartedUtc => throw new NotImplementedException();
    public int? GameProcessId { get; set; }
    public bool NeedsAttention => throw new NotImplementedException();

    public void Mark(string stage, string detail) => throw new NotImplementedException();
    public void Complete(string status, string message, int? exitCode = null) => throw new NotImplementedException();
    public void ObserveProcess(Process process) => throw new NotImplementedException();
    public Task CaptureAsync(bool full = false) => throw new NotImplementedException();

    public static IEnumerable<string> RecentDirectories(string? root = null) => throw new NotImplementedException();
    public static LaunchDiagnostics Reopen(string directory, string gameDirectory) => throw new NotImplementedException();
    public static string ReadTail(string path) => throw new NotImplementedException();
    public static void ExportDirectory(string source, string zipPath, bool includeDump) => throw new NotImplementedException();
    public static string Redact(string text) => throw new NotImplementedException();
}
