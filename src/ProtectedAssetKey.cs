using System.Security.Cryptography;

namespace LordeLio;

/// <summary>
/// The key that authenticates the protected resource index of one client version. The bytes are
/// zeroed on every refusal and on dispose.
/// </summary>
public sealed class ProtectedAssetKey : IDisposable
{
    private const string IndexName = "ResUnpak.idx";
    private const int KeyLength = 32;
    private readonly byte[] _key;
    private bool _disposed;

    private ProtectedAssetKey(byte[] key) => _key = key;

    /// <summary>
    /// Takes ownership of the key only when it was issued for the requested version and is 32
    /// bytes long.
    /// </summary>
    public static ProtectedAssetKey Receive(string requestedGeneration, string? receivedGeneration, byte[]? key)
    {
        if (!string.Equals(requestedGeneration, receivedGeneration, StringComparison.Ordinal) || key?.Length != KeyLength)
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("Сервер выдал неверный ключ ресурсов для этой версии клиента.");
        }
        return new ProtectedAssetKey(key);
    }

    /// <summary>
    /// A folder without the protected index needs nothing. Otherwise the index ends with the
    /// HMAC-SHA256 of everything before it, and only an authenticated index creates folders.
    /// </summary>
    public static void PrepareForLaunch(string gameDirectory, ProtectedAssetKey? key)
    {
        var path = Path.Combine(gameDirectory, IndexName);
        if (!File.Exists(path)) return;
        if (key is null)
            throw new InvalidDataException("Для защищённых ресурсов нужен ключ. Войдите в аккаунт заново.");
        if (key._disposed) throw new ObjectDisposedException(nameof(ProtectedAssetKey));

        var index = File.ReadAllBytes(path);
        var length = index.Length - 32;
        if (length < 0) throw Tampered();
        byte[] expected;
        using (var hmac = new HMACSHA256(key._key))
            expected = hmac.ComputeHash(index, 0, length);
        if (!CryptographicOperations.FixedTimeEquals(expected, index.AsSpan(length))) throw Tampered();
        GameResourceDirectories.PrepareProtectedResources(gameDirectory, index.AsSpan(0, length));
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_key);
        _disposed = true;
    }

    private static InvalidDataException Tampered()
        => new("Каталог защищённых ресурсов повреждён или изменён. Проверьте файлы игры.");
}
