using System.Text.RegularExpressions;

namespace LordeLio;

/// <summary>
/// Keeps server addresses out of text shown to the player or saved in reports.
/// </summary>
public static class LauncherDisplayText
{
    public const string Neutral = "сервер";

    private static readonly Regex Ipv4 = new(@"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}(?!\.?\d)");

    public static string HideServerIp(string text, LauncherSettings? settings = null)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (settings is not null)
        {
            foreach (var host in new[] { settings.AuthHost, settings.BootstrapHost })
            {
                if (!string.IsNullOrWhiteSpace(host))
                    text = Regex.Replace(text, Regex.Escape(host), Neutral, RegexOptions.IgnoreCase);
            }
        }
        return Ipv4.Replace(text, Neutral);
    }
}
