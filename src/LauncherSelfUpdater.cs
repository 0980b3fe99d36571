namespace LordeLio;

public sealed class LauncherSelfUpdater : IDisposable
{
    public Task<bool> UpdateIfAvailableAsync(string manifestUrl, string executablePath, IProgress<string> progress,
        CancellationToken cancellationToken, Func<CancellationToken, Task> beforeDownload)
        => throw new NotImplementedException();

    public void Dispose()
    {
    }
}
