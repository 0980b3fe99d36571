/*
 * Talks to the authorization server through one HttpClient. CheckHealthAsync is a yes-or-no probe.
 * LoginAsync posts the credentials, a freshly generated session id and the hardware hash, then
 * turns the JSON reply into either that session id or a specific exception. A successful login
 * also keeps the anti-cheat launch data. When a generation was requested, it also keeps a
 * protected asset key that the caller claims once through TakeProtectedAssetKey; any unclaimed key
 * is disposed by the next login or by Dispose.
 */
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LordeLio;

public sealed class AuthClient : IDisposable
{
    private readonly HttpClient _http;
    private ProtectedAssetKey? _protectedAssets;

    public AntiCheatLaunch? AntiCheat { get; private set; }

    internal ProtectedAssetKey? TakeProtectedAssetKey()
    {
        // Atomically swaps the field to null, so each key is handed out at most once and the
        // caller then owns and disposes it.
        return Interlocked.Exchange(ref _protectedAssets, null);
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as failure in both the health probe and
    /// login.
    /// </summary>
    public AuthClient(LauncherSettings settings)
        : this(settings, new HttpClientHandler { AllowAutoRedirect = false })
    {
    }

    internal AuthClient(LauncherSettings settings, HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { BaseAddress = settings.AuthBaseUri(), Timeout = TimeSpan.FromSeconds(12) };
        var version = typeof(AuthClient).Assembly.GetName().Version ?? throw new InvalidDataException("Не задана версия лаунчера.");
        _http.DefaultRequestHeaders.Add("X-Torvaro-Launcher-Version", version.ToString(3));
    }

    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync("api/health", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            // This covers both the 12-second client timeout and caller cancellation, so a
            // cancelled probe reports false instead of throwing.
            return false;
        }
    }

    public async Task<string> LoginAsync(string username, string password, CancellationToken cancellationToken, bool verifyOnly = false, string? protectedAssetGeneration = null)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("Введите логин и пароль.");
        }

        // Drops any key from an earlier login first, so a failed attempt never leaves a stale key
        // behind.
        TakeProtectedAssetKey()?.Dispose();
        // A key may be requested only for a real launch (verifyOnly false) against an HTTPS base
        // address.
        if (protectedAssetGeneration is not null && (verifyOnly || _http.BaseAddress?.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("Ключ ресурсов выдаётся только для запуска по HTTPS.");
        }

        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var suffix = RandomNumberGenerator.GetInt32(0, 100000).ToString("D5");
        // A 13-digit millisecond count plus the zero-padded 5-digit suffix is exactly 18
        // characters, so the slice keeps the whole suffix.
        var sid = (timestamp + suffix)[..18];
        using var response = await _http.PostAsJsonAsync(
            "api/login",
            new
            {
                username = username.Trim(),
                password,
                sid,
                hwid = HardwareIdentity.Hash,
                verifyOnly,
                protectedAssetGeneration
            },
            cancellationToken
        );

        AuthResponse? payload;
        try
        {
            payload = await response.Content.ReadFromJsonAsync<AuthResponse>(cancellationToken);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("Некорректный ответ сервера авторизации.");
        }
        // Captured before the status checks so the finally block can wipe the key bytes on every
        // failure path.
        var receivedAssetKey = payload?.ProtectedAssets?.Key;
        try
        {
            // Order matters: maintenance, then restriction, each only for a non-success status;
            // anything else that is non-success or lacks Ok=true becomes a generic error carrying
            // the server message when present.
            if (!response.IsSuccessStatusCode && payload?.Maintenance == true)
            {
                throw new ServerMaintenanceException();
            }

            if (!response.IsSuccessStatusCode && payload?.Restriction is { } restriction)
            {
                throw new AccessBlockedException(restriction, payload.Message ?? "Доступ заблокирован.");
            }

            if (!response.IsSuccessStatusCode || payload?.Ok != true)
            {
                throw new InvalidOperationException(payload?.Message ?? "Не удалось войти в аккаунт.");
            }

            AntiCheat = payload.AntiCheat;
            if (AntiCheat is not null)
            {
                EasyAntiCheat.ValidateLaunch(AntiCheat);
            }

            if (protectedAssetGeneration is not null)
            {
                _protectedAssets = ProtectedAssetKey.Receive(protectedAssetGeneration, payload.ProtectedAssets?.Generation, receivedAssetKey);
                // Nulling the local hands the bytes to the new key object and stops the finally
                // block zeroing them; if Receive throws, they are still wiped.
                receivedAssetKey = null;
            }
            return sid;
        }
        finally
        {
            if (receivedAssetKey is not null)
            {
                CryptographicOperations.ZeroMemory(receivedAssetKey);
            }
        }
    }

    public void Dispose()
    {
        TakeProtectedAssetKey()?.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Bound with the web defaults of ReadFromJsonAsync, so names match case-insensitively and Key
    /// arrives as a base64 string.
    /// </summary>
    private sealed class AuthResponse
    {
        public bool Ok { get; set; }
        public bool Maintenance { get; set; }
        public string? Message { get; set; }
        public AntiCheatLaunch? AntiCheat { get; set; }
        public AssetKeyResponse? ProtectedAssets { get; set; }
        public RestrictionInfo? Restriction { get; set; }
    }
    private sealed class AssetKeyResponse
    {
        public string? Generation { get; set; }
        public byte[]? Key { get; set; }
    }
}
