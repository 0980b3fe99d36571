using System.Net;
using System.Runtime.InteropServices;

namespace LordeLio;

/// <summary>
/// Members newer .NET has and net48 lacks, where neither Polyfill nor a package brings them.
/// </summary>
internal static class Compat
{
    // Path.IsPathFullyQualified: a drive path with a separator, a UNC path, or a rooted Unix path.
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            || (Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
    }

    // double.IsFinite: neither NaN nor an infinity.
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // HttpMethod.Patch: net48 names only the older verbs.
    extension(HttpMethod)
    {
        public static HttpMethod Patch => new("PATCH");
    }

    // Dns.GetHostAddressesAsync with a token: net48's lookup cannot be cancelled once started.
    extension(Dns)
    {
        public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Dns.GetHostAddressesAsync(host);
        }
    }

    // Application.SetHighDpiMode: net48 takes DPI awareness from its manifest, so nothing changes.
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    // File.SetUnixFileMode: net48 knows no Unix modes; under Mono libc's chmod sets them.
    extension(File)
    {
        public static void SetUnixFileMode(string path, UnixFileMode mode)
        {
            if (chmod(path, (int)mode) != 0) throw new IOException("Не удалось изменить права файла: " + path);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, int mode);

    // TextBox.PlaceholderText: net48 has no cue banner, so the hint is not shown.
    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => "";
            set { }
        }
    }
}

internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

/// <summary>
/// Unix permission bits, as newer .NET names them.
/// </summary>
[Flags]
internal enum UnixFileMode
{
    OtherExecute = 1,
    OtherRead = 4,
    GroupExecute = 8,
    GroupRead = 32,
    UserExecute = 64,
    UserWrite = 128,
    UserRead = 256
}
