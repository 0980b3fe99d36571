using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LordeLio;

public sealed class LauncherSelfUpdater : IDisposable
{
    private readonly HttpClient _http;

    /// <summary>
    /// Redirects are not followed, so the manifest and the download stay on the checked address.
    /// </summary>
    public LauncherSelfUpdater()
        : this(new HttpClientHandler { AllowAutoRedirect = false })
    {
    }

    internal LauncherSelfUpdater(HttpMessageHandler handler)
    {
        _http = new HttpClient(handler);
    }

    /// <summary>
    /// Awaits stay on the caller's context until beforeDownload has run, because the form's
    /// callback touches its controls. True means the new launcher has been started.
    /// </summary>
    public async Task<bool> UpdateIfAvailableAsync(string manifestUrl, string executablePath, IProgress<string> progress,
        CancellationToken cancellationToken, Func<CancellationToken, Task> beforeDownload)
    {
        var manifestUri = new Uri(manifestUrl);
        LauncherSettings.RequireTrustedTransport(manifestUri);
        LauncherManifest? manifest;
        using (var response = await _http.GetAsync(manifestUri, cancellationToken))
        {
            // No launcher build is published.
            if (response.StatusCode == HttpStatusCode.NotFound) return false;
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Сервер обновлений лаунчера ответил кодом {(int)response.StatusCode}.");
            try
            {
                manifest = await response.Content.ReadFromJsonAsync<LauncherManifest>(cancellationToken);
            }
            catch (JsonException)
            {
                manifest = null;
            }
        }
        if (manifest is null || !Version.TryParse(manifest.Version, out var version)
            || string.IsNullOrWhiteSpace(manifest.Url) || string.IsNullOrWhiteSpace(manifest.Sha256))
            throw new InvalidDataException("Некорректный манифест обновления лаунчера.");
        var current = typeof(LauncherSelfUpdater).Assembly.GetName().Version ?? throw new InvalidDataException("Не задана версия лаунчера.");
        if (version <= current) return false;

        var downloadUri = new Uri(manifestUri, manifest.Url);
        LauncherSettings.RequireTrustedTransport(downloadUri);
        progress.Report($"Найдено обновление лаунчера {manifest.Version}…");
        await beforeDownload(cancellationToken);

        var temp = executablePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            progress.Report($"Загрузка лаунчера {manifest.Version}…");
            using (var response = await _http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Сервер обновлений лаунчера ответил кодом {(int)response.StatusCode}.");
                using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write);
                await source.CopyToAsync(target, 81920, cancellationToken);
            }
            using (var written = File.OpenRead(temp))
            {
                if (!Convert.ToHexString(SHA256.HashData(written)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма обновления лаунчера не совпала.");
            }
            cancellationToken.ThrowIfCancellationRequested();

            // The running file can be renamed but not overwritten; the previous build stays as .old.
            var old = executablePath + ".old";
            File.Move(executablePath, old, true);
            try
            {
                File.Move(temp, executablePath);
            }
            catch
            {
                File.Move(old, executablePath);
                throw;
            }
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }

        progress.Report("Перезапуск лаунчера…");
        // Under Mono a managed .exe is started through the running mono.
        using var process = Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = false }) ?? throw new InvalidOperationException("Не удалось запустить обновлённый лаунчер.");
        return true;
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    private sealed class LauncherManifest
    {
        public string? Version { get; set; }
        public string? Url { get; set; }
        public string? Sha256 { get; set; }
    }
}
