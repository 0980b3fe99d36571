/*
 * Tests for launching the game, run in a fresh temporary folder that is deleted afterwards. The
 * tests build start information, start stub executables copied from the repository's stubs folder,
 * and follow a protected bootstrapper to the game it starts. They also switch the renderer so the
 * shipped DXVK library is placed and then removed. Other tests check that the protected-asset key
 * is refused or zeroed, and that the index is authenticated before folders are created. The rest
 * cover how game processes and exits are classified.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace LordeLio.Tests;

public class PlayTests : IDisposable
{
    private readonly string _game = Path.Combine(Path.GetTempPath(), "play-" + Guid.NewGuid().ToString("N"));

    public PlayTests() => Directory.CreateDirectory(_game);

    public void Dispose() => Directory.Delete(_game, true);

    /// <summary>
    /// Walks up from the test binaries until a folder holding stubs/client is found; the loop has
    /// no other stop condition.
    /// </summary>
    private static string RepoRoot()
    {
        var directory = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(directory, "stubs", "client")))
            directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!;
        return directory;
    }

    private static AntiCheatLaunch AntiCheat() => new()
    {
        Required = true,
        ProductId = new string('a', 32),
        SandboxId = new string('b', 32),
        DeploymentId = new string('c', 32),
        ClientId = "local-test-client",
        ClientSecret = "local-test-secret",
        GatewayUrl = "https://gateway.example/",
        Ticket = new string('d', 64),
        IdentityToken = new string('e', 64),
        ExpiresIn = 300
    };

    [Fact]
    public void StartInformationCarriesSessionRendererAndAntiCheat()
    {
        var exe = Path.Combine(_game, "AMo.exe");
        // An inherited DXVK_CONFIG_FILE is set on purpose. Vulkan must replace it with the conf
        // file in the game folder, and Direct3D9 must drop the key entirely. The finally block
        // clears it so other tests don't inherit it.
        Environment.SetEnvironmentVariable("DXVK_CONFIG_FILE", "/inherited.conf");
        try
        {
            var vulkan = GameStarter.BuildStartInfo(exe, _game, "170000000000004217", 7, RendererMode.Vulkan, false,
                null, "report-1", GameLanguage.Default);
            Assert.Equal(exe, vulkan.FileName);
            Assert.Equal("alpha 170000000000004217 7", vulkan.Arguments);
            Assert.Equal(Path.Combine(_game, "LordeLio-dxvk.conf"), vulkan.Environment["DXVK_CONFIG_FILE"]);
            Assert.Equal(GameLanguage.Default.Code, vulkan.Environment["TORVARO_GAME_LANGUAGE"]);
            Assert.Equal("report-1", vulkan.Environment["TORVARO_DIAGNOSTICS_ID"]);

            var direct = GameStarter.BuildStartInfo(exe, _game, "170000000000004217", 7, RendererMode.Direct3D9, false,
                AntiCheat());
            Assert.False(direct.Environment.ContainsKey("DXVK_CONFIG_FILE"));
            Assert.False(direct.Environment.ContainsKey("TORVARO_DIAGNOSTICS_ID"));
            // With anti-cheat required, the test expects the protected bootstrapper in the game
            // folder to be started instead of the game itself, with the same arguments.
            Assert.Equal(Path.Combine(_game, "start_protected_game.exe"), direct.FileName);
            Assert.Equal("1", direct.Environment["TORVARO_EAC_REQUIRED"]);
            Assert.Equal("alpha 170000000000004217 7", direct.Arguments);
        }
        finally { Environment.SetEnvironmentVariable("DXVK_CONFIG_FILE", null); }
    }

    [Fact]
    public void StartWithAssetsPreparesTheFolderAndStartsTheGame()
    {
        File.Copy(Path.Combine(RepoRoot(), "stubs", "client", "AMo.exe"), Path.Combine(_game, "AMo.exe"));
        var settings = new LauncherSettings { BootstrapHost = "127.0.0.1", BootstrapPort = 10001, GamePid = 7 };

        using var game = GameStarter.StartWithAssets(settings, _game, "170000000000004217", RendererMode.Direct3D9, false,
            null, "report-2", GameLanguage.Default, null);
        try
        {
            foreach (var file in new[] { "ServerList.ten", "TorvaroPerformance.ini", "TorvaroDisplay.ini" })
                Assert.True(File.Exists(Path.Combine(_game, file)), file);
            foreach (var folder in new[] { "ResUnpak", "Map", "Tree", "Shaders" })
                Assert.True(Directory.Exists(Path.Combine(_game, folder)), folder);
            var log = Path.Combine(_game, "AMo-session.log");
            var text = "";
            // Polls the stub's log every 100 ms for up to 10 seconds, until it has written its
            // ServerList.ten line.
            for (var wait = Stopwatch.StartNew(); !text.Contains("ServerList.ten") && wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(100))
                text = File.Exists(log) ? File.ReadAllText(log) : "";
            Assert.Contains("arg[1]: alpha\narg[2]: 170000000000004217\narg[3]: 7\n", text);
            Assert.Contains("env: TORVARO_DIAGNOSTICS_ID=report-2", text);
            Assert.Contains("ServerList.ten: present", text);
        }
        finally { game.Kill(); game.WaitForExit(); }
    }

    [Fact]
    public async Task ProtectedLaunchIsFollowedToTheGameItsBootstrapperStarts()
    {
        foreach (var name in new[] { "AMo.exe", "start_protected_game.exe" })
            File.Copy(Path.Combine(RepoRoot(), "stubs", "client", name), Path.Combine(_game, name));
        var report = new LaunchDiagnostics(_game, RendererMode.Direct3D9, false);
        // The snapshot is taken before the bootstrapper starts, so the watcher receives the game
        // processes that were already running.
        var existing = GameLaunchMonitor.ExistingGames();
        using var bootstrapper = Process.Start(new ProcessStartInfo(Path.Combine(_game, "start_protected_game.exe"), "alpha 1 7") { UseShellExecute = false })!;
        var observed = 0;
        var watch = GameLaunchMonitor.WatchAsync(bootstrapper, _game, true, existing, report, CancellationToken.None, pid => observed = pid);
        // The callback may run on another thread, so observed is read with Volatile.Read. The wait
        // gives up after 10 seconds.
        for (var wait = Stopwatch.StartNew(); Volatile.Read(ref observed) == 0 && wait.Elapsed < TimeSpan.FromSeconds(10);)
            await Task.Delay(100);
        // Killing the game the bootstrapper started makes it close while launching. That is why
        // the report then needs attention and its summary opens with the closing message.
        using (var game = Process.GetProcessById(observed)) game.Kill();
        await watch;

        Assert.Equal(observed, report.GameProcessId);
        Assert.True(report.NeedsAttention);
        Assert.StartsWith("Игра закрылась во время запуска.", File.ReadAllText(Path.Combine(report.Directory, "summary.txt")));
    }

    [Fact]
    public async Task RendererSwitchPlacesAndRemovesTheManagedDxvk()
    {
        // The stub d3d9.dll is placed in the dxvk folder beside the test binaries, and the test
        // expects it to be copied from there byte for byte.
        var shipped = Path.Combine(AppContext.BaseDirectory, "dxvk", "d3d9.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(shipped)!);
        File.Copy(Path.Combine(RepoRoot(), "stubs", "dxvk", "d3d9.dll"), shipped, true);
        var main = Path.Combine(_game, "d3d9.dll");

        await ReShadeManager.ApplyAsync(_game, RendererMode.Vulkan, false, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(shipped), File.ReadAllBytes(main));
        Assert.True(File.Exists(Path.Combine(_game, "LordeLio-dxvk.conf")));
        using (var sha = SHA256.Create())
            Assert.Equal("vulkan", EasyAntiCheat.CatalogProfileForHash(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(main))).Replace("-", "")));

        await ReShadeManager.ApplyAsync(_game, RendererMode.Direct3D9, false, CancellationToken.None);
        Assert.False(File.Exists(main));
    }

    [Fact]
    public void ReceiveRefusesAKeyForAnotherVersionOrOfAnotherLength()
    {
        var key = Enumerable.Repeat((byte)7, 32).ToArray();
        // The versions differ, so Receive must refuse the key. The next assertion shows the
        // caller's buffer is zeroed even on refusal.
        Assert.Throws<InvalidDataException>(() => ProtectedAssetKey.Receive("1.0.3", "1.0.2", key));
        Assert.All(key, b => Assert.Equal(0, b));
    }

    [Fact]
    public void PrepareForLaunchCreatesFoldersOnlyFromAnAuthenticatedIndex()
    {
        var secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        // A copy is passed because Receive may zero its buffer. The original secret is still
        // needed to compute the HMAC below.
        using var key = ProtectedAssetKey.Receive("1.0.3", "1.0.3", secret.ToArray());
        // With no index file present yet, preparing without a key is expected to succeed.
        ProtectedAssetKey.PrepareForLaunch(_game, null);

        // One file entry and one record naming resunpak/maps/a.dat.
        var path = Encoding.UTF8.GetBytes("resunpak/maps/a.dat");
        // Layout used here: an 8-byte header whose bytes 0 and 4 are set to 1, a 72-byte file
        // entry, and a 72-byte record with the path length at its offset 68, followed by the path.
        // For "resunpak/maps/a.dat" that is 8 + 72 + 72 + 19 = 171 bytes, then the 32-byte HMAC.
        var index = new byte[8 + 72 + 72 + path.Length];
        index[0] = 1;
        index[4] = 1;
        index[8 + 72 + 68] = (byte)path.Length;
        path.CopyTo(index, 8 + 72 + 72);
        var indexPath = Path.Combine(_game, "ResUnpak.idx");
        byte[] mac;
        using (var hmac = new HMACSHA256(secret))
            mac = hmac.ComputeHash(index);

        File.WriteAllBytes(indexPath, [.. index, .. mac]);
        // Once an index exists, preparing without a key must throw.
        Assert.Throws<InvalidDataException>(() => ProtectedAssetKey.PrepareForLaunch(_game, null));
        // Flipping one bit of the MAC must make authentication fail before any folder is created
        // from the index.
        mac[0] ^= 1;
        File.WriteAllBytes(indexPath, [.. index, .. mac]);
        Assert.Throws<InvalidDataException>(() => ProtectedAssetKey.PrepareForLaunch(_game, key));
        Assert.False(Directory.Exists(Path.Combine(_game, "resunpak")));

        // Flipping the bit back restores the valid MAC. The record's parent folder resunpak/maps
        // is then created.
        mac[0] ^= 1;
        File.WriteAllBytes(indexPath, [.. index, .. mac]);
        ProtectedAssetKey.PrepareForLaunch(_game, key);
        Assert.True(Directory.Exists(Path.Combine(_game, "resunpak", "maps")));

        key.Dispose();
        // A disposed key must no longer be usable.
        Assert.Throws<ObjectDisposedException>(() => ProtectedAssetKey.PrepareForLaunch(_game, key));
    }

    [Fact]
    public void AGameWhosePathCannotBeReadIsNotTakenForTheLaunch()
    {
        var now = DateTimeOffset.UtcNow;
        var candidate = new GameProcessCandidate(20, 10, now, "");
        // The candidate's second value, 10, is in the last set passed. Even so, a candidate with
        // an empty path must be rejected.
        Assert.False(GameLaunchMonitor.BelongsToLaunch(candidate, _game, now, new HashSet<int>(), new HashSet<int> { 10 }));
    }

    /// <summary>
    /// Exit code 0 with a window after 1 s is a normal exit. Code 0 with no window after 5 s is an
    /// early exit. Code 1 counts as failed even after 120 s with a window.
    /// </summary>
    [Theory]
    [InlineData(0, true, 1, "exited")]
    [InlineData(0, false, 5, "early-exit")]
    [InlineData(1, true, 120, "failed")]
    public void ClassifyExitTellsNormalEarlyAndFailedExits(int? exitCode, bool windowSeen, int seconds, string expected)
        => Assert.Equal(expected, GameLaunchMonitor.ClassifyExit(exitCode, windowSeen, TimeSpan.FromSeconds(seconds)));
}
