/*
 * Routes the process by its arguments: a recognised switch followed by exactly one value runs the
 * install, watch or smoke mode and returns its exit code, and any other input opens the launcher
 * window. UpdateResult is an immutable record of an update's version and file counts.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LordeLio;

public sealed record UpdateResult
{
    public UpdateResult(string Version, int DownloadedFiles, int DeletedFiles = 0)
    {
        this.Version = Version;
        this.DownloadedFiles = DownloadedFiles;
        this.DeletedFiles = DeletedFiles;
    }

    public string Version { get; init; }
    public int DownloadedFiles { get; init; }
    public int DeletedFiles { get; init; }
    /// <summary>
    /// The constructor does not set these, so they stay 0, 0 and null unless an initializer sets
    /// them, and Deconstruct leaves them out.
    /// </summary>
    public int CheckedFiles { get; init; }
    public int CachedFiles { get; init; }
    internal bool? ProtectedManifest { get; init; }

    public void Deconstruct(out string Version, out int DownloadedFiles, out int DeletedFiles)
    {
        Version = this.Version;
        DownloadedFiles = this.DownloadedFiles;
        DeletedFiles = this.DeletedFiles;
    }
}

internal static class Program
{
    /// <summary>
    /// The VPN modes are the launcher's own child processes: the elevated installer, the watchdog
    /// and the native self-test. Without a mode the launcher window opens.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Main blocks on GetResult for the async modes so it can return their exit code
        // synchronously.
        if (args is ["--vpn-install", var request]) return VpnSetup.RunAsync(request).GetAwaiter().GetResult();
        if (args is ["--vpn-watch", var local])
        {
            TorvaroVpn.Watch(local);
            return 0;
        }
        if (args is ["--vpn-smoke", var evidence]) return VpnNativeSmoke.RunAsync(evidence).GetAwaiter().GetResult();
        ApplicationConfiguration.Initialize();
        Application.Run(new LauncherForm());
        return 0;
    }
}
