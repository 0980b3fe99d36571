namespace LordeLio;

public sealed class ProtectedAssetKey : IDisposable
{
    public static ProtectedAssetKey Receive(string requestedGeneration, string? receivedGeneration, byte[]? key) => throw new NotImplementedException();
    public static void PrepareForLaunch(string gameDirectory, ProtectedAssetKey? key) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
