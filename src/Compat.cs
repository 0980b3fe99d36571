using System.Net;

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
