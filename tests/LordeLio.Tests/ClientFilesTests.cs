using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LordeLio.Tests;

public class ClientFilesTests
{
    /// <summary>
    /// Requests go to the in-memory Server handler passed to ClientUpdater, so this loopback
    /// address is never contacted.
    /// </summary>
    private const string ManifestUrl = "http://127.0.0.1:9/client/manifest.json";

    /// <summary>Serves a manifest and its files from memory, counting the file requests.</summary>
    private sealed class Server(Dictionary<string, byte[]> files, params string[] removed) : HttpMessageHandler
    {
        public int Downloads;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The path is unescaped so that a request for "Data/big%20map.dat" matches the
            // dictionary key "Data/big map.dat".
            var path = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath);
            // The manifest is rebuilt on every request. Its hashes are uppercase hex without
            // dashes, as BitConverter.ToString gives them once the dashes are removed.
            byte[]? body = path == "/client/manifest.json"
                ? JsonSerializer.SerializeToUtf8Bytes(new
                {
                    version = "1.0.3",
                    files = files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(f.Value)).Replace("-", "") }),
                    removed,
                    protectedAssets = false
                })
                : files.TryGetValue(path.Substring("/client/".Length), out var file) ? file : null;
            // Only file bodies that were served are counted. Manifest fetches and 404s are not, so
            // Downloads equals the number of files actually sent.
            if (body is not null && path != "/client/manifest.json") Downloads++;
            return Task.FromResult(new HttpResponseMessage(body is null ? HttpStatusCode.NotFound : HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(body ?? [])
            });
        }
    }

    private static Task<UpdateResult> Update(Server server, string directory, bool full = false, string url = ManifestUrl) =>
        new ClientUpdater(server).UpdateAsync(new LauncherSettings { ManifestUrl = url }, directory,
            new Progress<UpdateProgress>(), CancellationToken.None, full);

    private static string TempDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lordelio-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task UpdatesTakesCachedHashesAndFullCheckRepairsDamage()
    {
        var game = TempDirectory();
        try
        {
            var files = new Dictionary<string, byte[]>
            {
                ["AMo.exe"] = Encoding.ASCII.GetBytes("game"),
                ["Data/big map.dat"] = Encoding.ASCII.GetBytes("map data")
            };
            // "never-there.dat" is listed as removed but never exists, so the first update reports
            // one deletion, not two.
            var server = new Server(files, "Obsolete/old.dat", "never-there.dat");
            Directory.CreateDirectory(Path.Combine(game, "Obsolete"));
            File.WriteAllText(Path.Combine(game, "Obsolete", "old.dat"), "old");
            // An empty manifest URL gives ("local", 0). The final Downloads count of 3 shows that
            // this call and the next one fetched no files.
            Assert.Equal(new UpdateResult("local", 0), await Update(server, game, url: ""));
            // A plain-HTTP manifest address that is not this machine is refused as
            // InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => Update(server, game, url: "http://192.0.2.1/client/manifest.json"));

            var first = await Update(server, game);
            // First run: 2 downloaded, 1 deleted (old.dat), 2 checked, 0 taken from the cache.
            Assert.Equal((2, 1, 2, 0, false), (first.DownloadedFiles, first.DeletedFiles, first.CheckedFiles, first.CachedFiles, first.ProtectedManifest));
            Assert.Equal("1.0.3", first.Version);
            Assert.Equal(files["Data/big map.dat"], File.ReadAllBytes(Path.Combine(game, "Data", "big map.dat")));
            Assert.False(File.Exists(Path.Combine(game, "Obsolete", "old.dat")));

            // A file whose write time changed is hashed again; the unchanged one comes from the cache.
            var map = Path.Combine(game, "Data", "big map.dat");
            // Any time that differs from the write time left by the first update would do.
            var stamp = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(map, stamp);
            var second = await Update(server, game);
            // AMo.exe comes from the cache (1). The map is hashed again, still matches, and
            // nothing is downloaded (0).
            Assert.Equal((0, 1), (second.DownloadedFiles, second.CachedFiles));

            // Same size and write time: the normal check trusts the cache, the full check does not.
            File.WriteAllText(map, "damaged!");
            File.SetLastWriteTimeUtc(map, stamp);
            Assert.Equal(0, (await Update(server, game)).DownloadedFiles);
            var full = await Update(server, game, full: true);
            // 3 downloads = 2 from the first run + 1 repair. CachedFiles is 0 because the full
            // check hashes every file.
            Assert.Equal((1, 0, 3), (full.DownloadedFiles, full.CachedFiles, server.Downloads));
            Assert.Equal(files["Data/big map.dat"], File.ReadAllBytes(map));
        }
        finally { Directory.Delete(game, true); }
    }

    [Theory]
    [InlineData("../outside.dat", false)]
    [InlineData("/outside.dat", false)]
    [InlineData("C:/outside.dat", false)]
    [InlineData("../outside.dat", true)]
    public async Task RefusesPathsLeavingTheGameFolder(string path, bool removed)
    {
        var parent = TempDirectory();
        try
        {
            // The game folder sits one level below the parent, so "../outside.dat" would reach the
            // file written next.
            var game = Path.Combine(parent, "game");
            File.WriteAllText(Path.Combine(parent, "outside.dat"), "keep");
            // When removed is true, the escaping path goes into the removed list and a harmless
            // file is served, which exercises deletion. Otherwise the escaping path is itself a
            // served file.
            var files = new Dictionary<string, byte[]> { [removed ? "AMo.exe" : path] = [1, 2, 3] };
            await Assert.ThrowsAsync<InvalidDataException>(() => Update(removed ? new Server(files, path) : new Server(files), game));
            // The outside file is untouched, so the refusal came before any write or delete.
            Assert.Equal("keep", File.ReadAllText(Path.Combine(parent, "outside.dat")));
        }
        finally { Directory.Delete(parent, true); }
    }

    [Fact]
    public void InstallsLauncherCopyAndShortcut()
    {
        var root = TempDirectory();
        // The shortcut is written to the real desktop, so the finally block deletes it there.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        try
        {
            var launcher = Directory.CreateDirectory(Path.Combine(root, "launcher")).FullName;
            File.WriteAllText(Path.Combine(launcher, "LordeLio.exe"), "launcher");
            File.WriteAllText(Path.Combine(launcher, "LordeLio.exe.config"), "<configuration/>");
            Directory.CreateDirectory(Path.Combine(launcher, "dxvk"));
            File.WriteAllText(Path.Combine(launcher, "dxvk", "d3d9.dll"), "dxvk");
            var installer = new LauncherInstaller(Path.Combine(launcher, "LordeLio.exe"), launcher);

            // A folder chosen inside the launcher's own folder must not be copied into itself.
            foreach (var game in new[] { LauncherInstaller.GameDirectoryForSelection(root), LauncherInstaller.GameDirectoryForSelection(launcher) })
            {
                Assert.Equal("LordeLio", Path.GetFileName(game));
                Assert.True(installer.NeedsInstall(game));
                // The second run installs over the first, as an update does.
                Assert.Null(installer.Install(game, new LauncherTheme { BrandName = "Test Brand" }).ShortcutError);
                Assert.Null(installer.Install(game, new LauncherTheme { BrandName = "Test Brand" }).ShortcutError);
                // The launcher exe is installed as karos.exe, together with its .config and the
                // dxvk folder.
                Assert.Equal("launcher", File.ReadAllText(Path.Combine(game, "karos.exe")));
                Assert.Equal("<configuration/>", File.ReadAllText(Path.Combine(game, "karos.exe.config")));
                Assert.Equal("dxvk", File.ReadAllText(Path.Combine(game, "dxvk", "d3d9.dll")));
                // No nested LordeLio copy appears, even for the selection inside the launcher
                // folder.
                Assert.False(Directory.Exists(Path.Combine(game, "LordeLio")));
                Assert.Contains("URL=" + new Uri(Path.Combine(game, "karos.exe")).AbsoluteUri,
                    File.ReadAllText(Path.Combine(desktop, "Test Brand.url")));
                Assert.False(installer.NeedsInstall(game));
            }

            // Only the content of the installed karos.exe changes here, yet NeedsInstall turns
            // true again.
            File.WriteAllText(Path.Combine(root, "LordeLio", "karos.exe"), "older launcher");
            Assert.True(installer.NeedsInstall(Path.Combine(root, "LordeLio")));
            // A shortcut that cannot be written is reported, not thrown.
            Assert.NotNull(installer.Install(Path.Combine(root, "LordeLio"), new LauncherTheme { BrandName = "no/such/folder" }).ShortcutError);
        }
        finally
        {
            Directory.Delete(root, true);
            File.Delete(Path.Combine(desktop, "Test Brand.url"));
        }
    }
}
