using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;

namespace LordeLio.Tests;

public class SelfUpdateTests : IDisposable
{
    /// <summary>
    /// The Handler answers every request in-process, so nothing is sent to this address. The
    /// relative "new.exe" resolves against it to /launcher/new.exe.
    /// </summary>
    private const string ManifestUrl = "http://127.0.0.1:1/launcher/manifest.json";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "selfupdate-" + Guid.NewGuid().ToString("N"));
    private readonly string _exe;
    private readonly byte[] _previous = [1, 2, 3];
    private readonly List<string> _requests = [];
    /// <summary>
    /// Set by the callback the updater receives, showing whether it got as far as running the
    /// pre-download step.
    /// </summary>
    private bool _beforeDownload;

    public SelfUpdateTests()
    {
        Directory.CreateDirectory(_dir);
        _exe = Path.Combine(_dir, "LordeLio.exe");
        File.WriteAllBytes(_exe, _previous);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    // null: no build published (404).
    [Theory]
    [InlineData(null)]
    [InlineData("0.9")]
    public async Task NoNewerLauncherChangesNothing(string? version)
    {
        // The hash "00" is never checked, because no download happens when there is no newer
        // version.
        Assert.False(await UpdateAsync(version, [9], "00"));
        Assert.Single(_requests);
        Assert.False(_beforeDownload);
        // The folder must still hold only the exe, with its original bytes, and no .old copy or
        // temporary file.
        Assert.Equal([_exe], Directory.GetFiles(_dir));
        Assert.Equal(_previous, File.ReadAllBytes(_exe));
    }

    [Fact]
    public async Task HashMismatchLeavesTheLauncherAlone()
    {
        // The manifest advertises the hash of [8] while [9] is served, so the downloaded file
        // fails verification.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync("99.0", [9], Sha256([8])));
        Assert.True(_beforeDownload);
        Assert.Equal(2, _requests.Count);
        Assert.Equal([_exe], Directory.GetFiles(_dir));
        Assert.Equal(_previous, File.ReadAllBytes(_exe));
    }

    [Fact]
    public async Task NewerLauncherReplacesTheExeAndKeepsTheOldOne()
    {
        // An existing .old file must be overwritten with the previous launcher's bytes.
        File.WriteAllBytes(_exe + ".old", [7]);
        var newer = ExitingExe();
        Assert.True(await UpdateAsync("99.0", newer, Sha256(newer)));
        Assert.Equal("http://127.0.0.1:1/launcher/new.exe", _requests[1]);
        Assert.Equal(newer, File.ReadAllBytes(_exe));
        Assert.Equal(_previous, File.ReadAllBytes(_exe + ".old"));
        // Only the new exe and the .old copy may remain.
        Assert.Equal(2, Directory.GetFiles(_dir).Length);
    }

    private async Task<bool> UpdateAsync(string? version, byte[] file, string sha256)
    {
        using var updater = new LauncherSelfUpdater(new Handler(request =>
        {
            _requests.Add(request.RequestUri!.AbsoluteUri);
            if (request.RequestUri.AbsolutePath.EndsWith("/new.exe")) return new HttpResponseMessage { Content = new ByteArrayContent(file) };
            return version is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage { Content = new StringContent($$"""{"version":"{{version}}","url":"new.exe","sha256":"{{sha256}}"}""") };
        }));
        return await updater.UpdateIfAvailableAsync(ManifestUrl, _exe, new Progress<string>(), CancellationToken.None,
            _ => { _beforeDownload = true; return Task.CompletedTask; });
    }

    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Uppercase hex without dashes, the form the manifest's sha256 is written in.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    // A managed program that returns at once, so starting the "new launcher" is harmless.
    private byte[] ExitingExe()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "build")).FullName;
        // Emits a console program whose Main only returns. It is saved to a build folder, read
        // back as bytes, and the folder is deleted.
        var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Exits"), AssemblyBuilderAccess.Save, folder);
        var type = assembly.DefineDynamicModule("Exits", "Exits.exe").DefineType("Program");
        var main = type.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, typeof(void), Type.EmptyTypes);
        main.GetILGenerator().Emit(OpCodes.Ret);
        type.CreateType();
        assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
        assembly.Save("Exits.exe");
        var bytes = File.ReadAllBytes(Path.Combine(folder, "Exits.exe"));
        Directory.Delete(folder, true);
        return bytes;
    }

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(respond(request));
    }
}
