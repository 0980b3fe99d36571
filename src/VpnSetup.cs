/*
 * Performs the administrator-side VPN install for one user account, driven by files in a request
 * directory. It reads request.json, checks that the directory owner is the account named there and
 * that the routes are canonical. Then, under an exclusive per-user lock, it either confirms a
 * matching earlier install from ready.json or verifies and unpacks the embedded package, loads or
 * registers an identity, and writes and installs three tunnel configurations. Progress, outcome
 * and errors go back through progress.txt, result.txt and error.json in that directory, and the
 * method returns 0, 1 or 5.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace LordeLio;

/// <summary>
/// OwnerSid names the account the tunnels belong to. Routes must already match exactly what
/// VpnProfile.Routes produces from them, or the request is rejected.
/// </summary>
public sealed record VpnSetupRequest(string OwnerSid, string[] Routes);

/// <summary>
/// Saved as ready.json after a full install and compared on the next run to decide whether anything
/// needs redoing.
/// </summary>
public sealed record VpnSetupInfo(string[] Routes, string[] Names, string Package);

public static class VpnSetup
{
    public static async Task<int> RunAsync(string requestDirectory)
    {
        // Resolved before the try, because the catch block still writes result.txt and error.json
        // here.
        var path = Path.GetFullPath(requestDirectory);
        try
        {
            // Checked before any file is read. A caller without administrator rights gets 5 and no
            // result.txt.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                return 5;
            VpnPlatform.RejectLinks(path);
            var requestFile = Path.Combine(path, "request.json");
            var text = await File.ReadAllTextAsync(requestFile);
            var request = JsonSerializer.Deserialize<VpnSetupRequest>(text)
                ?? throw new InvalidDataException("Пустой запрос VPN.");
            var sid = new SecurityIdentifier(request.OwnerSid);
            // The request directory must be owned by the same account SID that the request names,
            // which ties the request to that account.
            if (!sid.IsAccountSid() || new DirectoryInfo(path).GetAccessControl()
                    .GetOwner(typeof(SecurityIdentifier))?.Value != request.OwnerSid)
                throw new InvalidDataException("Неверный владелец запроса VPN.");
            var routes = VpnProfile.Routes(request.Routes.Select(r => r.Split('/')[0]));
            if (!routes.SequenceEqual(request.Routes) || routes.Length is < 1 or > 64)
                throw new InvalidDataException("Некорректный запрос VPN.");
            // One three-minute budget covers the lock wait, registration and the tunnel stop
            // waits. Running out ends in the catch block.
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            ReportProgress("Установка VPN-компонента…");
            VpnPlatform.SecureDirectory(VpnPlatform.Root, "S-1-5-32-545", false);
            var root = VpnPlatform.UserRoot(request.OwnerSid);
            VpnPlatform.SecureDirectory(root, request.OwnerSid, false);
            FileStream? setupLock = null;
            // FileShare.None makes the lock exclusive. While another run holds it, the open throws
            // IOException and is retried every 300 ms until the deadline.
            while (setupLock is null)
            {
                deadline.Token.ThrowIfCancellationRequested();
                try
                {
                    setupLock = new FileStream(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    await Task.Delay(300, deadline.Token);
                }
            }
            using (setupLock)
            {
                var ready = Path.Combine(root, "ready.json");
                if (File.Exists(ready))
                {
                    var info = JsonSerializer.Deserialize<VpnSetupInfo>(File.ReadAllText(ready));
                    // The earlier install is reused only when the package tag, the routes and the
                    // three expected tunnel names all match and every tunnel still exists. In that
                    // case nothing is rewritten.
                    if (info?.Package == "3.1.0" && info.Routes.SequenceEqual(routes)
                        && info.Names.SequenceEqual(Enumerable.Range(0, 3).Select(i =>
                            VpnPlatform.Name(request.OwnerSid, i))) && info.Names.All(VpnPlatform.Exists))
                    {
                        File.WriteAllText(Path.Combine(path, "result.txt"), "ready");
                        return 0;
                    }
                    // Routes are not changed under a running tunnel, so the run stops here instead
                    // of rewriting configurations.
                    if (Enumerable.Range(0, 3).Any(i => VpnPlatform.IsRunning(
                            VpnPlatform.Name(request.OwnerSid, i))))
                        throw new IOException("Закройте игру перед изменением маршрутов VPN.");
                    // Removed before any tunnel is rewritten, so a run that fails part-way cannot
                    // leave an earlier ready.json that matches the old routes.
                    File.Delete(ready);
                }
                var bin = Path.Combine(root, "3.1.0");
                VpnPlatform.SecureDirectory(bin, request.OwnerSid, false);
                using (var package = JsonDocument.Parse(VpnProfile.Resource("package.json")))
                {
                    var expected = package.RootElement.GetProperty("unmodified_files");
                    using var bundle = new MemoryStream(VpnProfile.Resource("bundle.zip"));
                    using var archive = new ZipArchive(bundle);
                    // The bundle must hold exactly three entries. Each must be listed in
                    // unmodified_files, have no directory part in its name, and have a SHA-256
                    // equal to the listed hex value, ignoring case.
                    if (archive.Entries.Count != 3)
                        throw new InvalidDataException("Некорректный пакет VPN.");
                    foreach (var entry in archive.Entries)
                    {
                        if (!expected.TryGetProperty(entry.FullName, out var hash) || Path.GetFileName(entry.FullName) != entry.FullName)
                            throw new InvalidDataException("Неизвестный файл VPN.");
                        using var stream = entry.Open();
                        using var copy = new MemoryStream();
                        stream.CopyTo(copy);
                        var data = copy.ToArray();
                        if (!Convert.ToHexString(SHA256.HashData(data)).Equals(hash.GetString(),
                                StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Пакет VPN повреждён.");
                        var output = Path.Combine(bin, entry.FullName);
                        // Files already identical on disk are left untouched.
                        if (!File.Exists(output) || !File.ReadAllBytes(output).SequenceEqual(data))
                            File.WriteAllBytes(output, data);
                    }
                }
                File.WriteAllBytes(Path.Combine(root, "LICENSE-AmneziaWG.txt"), VpnProfile.Resource("license.txt"));
                File.WriteAllText(Path.Combine(root, "SOURCE.txt"),
                    "Unmodified AmneziaWG 3.1.0 binaries\n" +
                    "https://github.com/amnezia-vpn/amneziawg-windows-client/tree/3.1.0\n" +
                    "https://github.com/amnezia-vpn/amneziawg-windows\n" +
                    "https://www.wintun.net/\n");
                var profileFile = Path.Combine(root, "identity.json");
                VpnIdentity? identity;
                // An existing identity is reused across runs. Only a missing identity.json
                // triggers registration, which runs awg.exe from the package just verified.
                if (File.Exists(profileFile))
                    identity = JsonSerializer.Deserialize<VpnIdentity>(File.ReadAllText(profileFile));
                else
                {
                    ReportProgress("Создание индивидуального профиля WARP…");
                    identity = await VpnProfile.RegisterAsync(Path.Combine(bin, "awg.exe"), deadline.Token);
                    File.WriteAllText(profileFile, JsonSerializer.Serialize(identity));
                }
                var names = Enumerable.Range(0, 3)
                    .Select(i => VpnPlatform.Name(request.OwnerSid, i)).ToArray();
                for (var i = 0; i < names.Length; i++)
                {
                    ReportProgress($"Настройка подключения VPN {i + 1}/3…");
                    VpnPlatform.Stop(names[i]);
                    // Waits up to 50 × 100 ms = 5 seconds for the tunnel to stop, then continues
                    // whether or not it has stopped.
                    for (var wait = 0; VpnPlatform.IsRunning(names[i]) && wait < 50; wait++)
                        await Task.Delay(100, deadline.Token);
                    var conf = Path.Combine(root, names[i] + ".conf");
                    // Tunnel i gets variant i, so the three configurations differ only in endpoint
                    // port.
                    File.WriteAllText(conf, VpnProfile.Configuration(identity, routes, i));
                    VpnPlatform.InstallManual(names[i], Path.Combine(bin, "amneziawg.exe"), conf,
                        request.OwnerSid);
                }
                var result = new VpnSetupInfo(routes, names, "3.1.0");
                // Written only after all three tunnels are installed, so ready.json exists only
                // after a complete install.
                File.WriteAllText(Path.Combine(root, "ready.json"), JsonSerializer.Serialize(result));
                File.WriteAllText(Path.Combine(path, "result.txt"), "ready");
                return 0;
            }
        }
        catch (Exception ex)
        {
            try
            {
                // result.txt gets the exception type name instead of "ready". error.json gets the
                // type, the HResult, and the message passed through
                // LauncherDisplayText.HideServerIp.
                File.WriteAllText(Path.Combine(path, "result.txt"), ex.GetType().Name);
                File.WriteAllText(Path.Combine(path, "error.json"), JsonSerializer.Serialize(new
                {
                    type = ex.GetType().Name,
                    message = LauncherDisplayText.HideServerIp(ex.Message),
                    hresult = ex.HResult
                }));
            }
            catch
            {
            }
            // Failures while writing the report are swallowed, so the return code 1 still reaches
            // the caller.
            return 1;
        }

        void ReportProgress(string value)
        {
            // Each call overwrites the file, so a reader only ever sees the latest stage.
            File.WriteAllText(Path.Combine(path, "progress.txt"), value);
        }
    }
}
