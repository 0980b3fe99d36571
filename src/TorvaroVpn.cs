/*
 * Runs a per-user VPN for the launcher and game using three platform services named from the owner
 * SID. An "enabled" marker file turns the feature on. ConnectAsync resolves routes for the
 * configured hosts. When the stored setup no longer matches, it reinstalls through an elevated
 * copy of the executable. It then starts services in turn until one carries a probe address
 * through its tunnel and an HTTPS probe succeeds. Each launcher instance keeps its own lease file,
 * and a detached watcher process stops the services once no live lease remains.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace LordeLio;

public sealed class TorvaroVpn : IDisposable
{
    private readonly string _local;
    private string _sid => VpnPlatform.OwnerSid;
    /// <summary>
    /// Each instance gets its own randomly named lease, so HasOtherActiveLease can tell its own
    /// file from other launchers' files by path.
    /// </summary>
    private readonly string _lease;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The game is identified by pid plus start ticks, so a reused pid is not taken for the game.
    /// _handoff makes the lease outlive this launcher.
    /// </summary>
    private int _gamePid;
    private long _gameTicks;
    private bool _handoff;
    public bool Enabled { get; private set; }
    /// <summary>
    /// True if any of the three services is running, not only one this instance started.
    /// </summary>
    public bool Connected => Enumerable.Range(0, 3).Any(i => VpnPlatform.IsRunning(VpnPlatform.Name(_sid, i)));
    public string Status { get; private set; } = "Выключен";
    public TorvaroVpn(string? local = null)
    {
        _local = local ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordeLio", "Vpn");
        _lease = Path.Combine(_local, "leases", Guid.NewGuid().ToString("N") + ".json");
        try { Enabled = File.Exists(Path.Combine(_local, "enabled")); } catch (IOException) { }
    }
    public void SetEnabled(bool value)
    {
        Directory.CreateDirectory(_local);
        string marker = Path.Combine(_local, "enabled");
        if (value) File.WriteAllText(marker, "1"); else File.Delete(marker);
        Enabled = value;
    }
    public static async Task<string[]> ResolveRoutesAsync(LauncherSettings settings, CancellationToken cancellation)
    {
        // Hosts are deduplicated case-insensitively, and URLs that fail to parse are skipped.
        HashSet<string> hosts = new(StringComparer.OrdinalIgnoreCase) { settings.AuthHost, settings.BootstrapHost };
        foreach (string value in new[] { settings.ManifestUrl, settings.LauncherUpdateManifestUrl, settings.StatusUrl, settings.NewsUrl }) if (Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)) hosts.Add(uri.Host);
        List<string> addresses = [];
        foreach (string host in hosts)
        {
            // IP literals skip DNS. Loopback addresses are dropped, and an empty route list
            // throws.
            if (IPAddress.TryParse(host, out IPAddress? parsed)) { if (!IPAddress.IsLoopback(parsed)) addresses.Add(parsed.ToString()); continue; }
            foreach (IPAddress address in await Dns.GetHostAddressesAsync(host, cancellation)) if (!IPAddress.IsLoopback(address)) addresses.Add(address.ToString());
        }
        string[] routes = VpnProfile.Routes(addresses); if (routes.Length == 0) throw new IOException("Не удалось определить маршрут Torvaro для VPN."); return routes;
    }
    public async Task ConnectAsync(LauncherSettings settings, IProgress<string>? progress, CancellationToken cancellation)
    {
        // The semaphore serializes connects within this instance and is released in finally on
        // every path.
        if (!Enabled) return;
        await _gate.WaitAsync(cancellation);
        try
        {
            Progress("Подготовка VPN…");
            VpnConflict.RequireClear();
            // The lease and watcher exist before anything can fail. If this process dies
            // mid-connect, its lease turns dead and the watcher stops the services.
            WriteLease();
            StartWatchdog();
            if (!Environment.Is64BitOperatingSystem || RuntimeInformation.OSArchitecture != Architecture.X64) throw new IOException("Встроенный VPN поддерживает Windows 10/11 x64.");
            string[] routes = await ResolveRoutesAsync(settings, cancellation);
            VpnSetupInfo? info = ReadInfo();
            // Setup is redone when ready.json is invalid, its routes differ from the resolved
            // ones, or a service is missing. Reinstalling is refused while another live lease
            // exists.
            if (info is null || !info.Routes.SequenceEqual(routes) || info.Names.Any(n => !VpnPlatform.Exists(n)))
            {
                if (HasOtherActiveLease()) throw new IOException("Настройте VPN после закрытия уже запущенной игры.");
                Progress("Установка VPN: подтвердите запрос Windows…");
                await InstallAsync(routes, progress, cancellation);
                info = ReadInfo() ?? throw new IOException("Установка VPN не завершена.");
            }
            string? probeAddress = routes.FirstOrDefault(r => r.EndsWith("/32", StringComparison.Ordinal))?.Split('/')[0];
            if (probeAddress is null) throw new IOException("Для подключения VPN требуется IPv4-маршрут Torvaro.");
            // Already-running services come first, because true sorts above false in descending
            // order.
            string[] services = info.Names.OrderByDescending(VpnPlatform.IsRunning).ToArray();
            foreach (string name in services)
            {
                cancellation.ThrowIfCancellationRequested();
                Progress("Подключение VPN…");
                VpnPlatform.Start(name);
                // Each service gets up to 30 polls 300 ms apart, about 9 seconds. A failed HTTPS
                // probe breaks out to try the next service. On success, the lease is rewritten and
                // the watcher is started again; a second watcher exits on the mutex.
                for (int tick = 0; tick < 30; tick++) { await Task.Delay(300, cancellation); if (VpnPlatform.RouteUsesTunnel(name, probeAddress)) { Progress("Проверка соединения Torvaro через VPN…"); if (!await ProbeAsync(settings.StatusUrl, cancellation)) break; WriteLease(); StartWatchdog(); Progress("VPN подключён"); LauncherActivity.Record("vpn-connected"); return; } }
                // A failing service is not stopped while another live lease may depend on it.
                if (HasOtherActiveLease()) throw new IOException("VPN временно недоступен. Завершите игру перед переподключением.");
                VpnPlatform.Stop(name);
                for (int tick = 0; VpnPlatform.IsRunning(name) && tick < 30; tick++) await Task.Delay(100, cancellation);
                Progress("Проверка резервного подключения VPN…");
            }
            // This is reached only after every service fails. The catch stores the last Status in
            // the exception's Data, deletes this lease, and stops services only if no other live
            // lease remains.
            throw new IOException("Не удалось подключить VPN. Если включён другой VPN, отключите его и повторите попытку. Иначе сохраните диагностику.");
        }
        catch (Exception error) { error.Data["VpnStage"] = Status; Status = "VPN не подключён"; if (File.Exists(_lease)) File.Delete(_lease); if (!HasOtherActiveLease()) StopOwnServices(); throw; }
        finally { _gate.Release(); }
        void Progress(string value) { Status = value; progress?.Report(value); }
    }
    private VpnSetupInfo? ReadInfo()
    {
        try {
            string path = Path.Combine(VpnPlatform.UserRoot(_sid), "ready.json");
            VpnSetupInfo? info = JsonSerializer.Deserialize<VpnSetupInfo>(File.ReadAllText(path));
            // The setup counts only for package 3.1.0 with the three SID-derived names in order.
            // Unreadable or malformed files count as no setup.
            return info is not null && info.Package == "3.1.0" && info.Names.SequenceEqual(Enumerable.Range(0, 3).Select(i => VpnPlatform.Name(_sid, i))) ? info : null;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
    private async Task InstallAsync(string[] routes, IProgress<string>? progress, CancellationToken cancellation)
    {
        // The request folder is passed to an elevated copy with --vpn-install. The finally step
        // checks links and that the folder sits directly under _local before deleting it
        // recursively.
        string request = Path.Combine(_local, "setup-" + Guid.NewGuid().ToString("N")); VpnPlatform.SecureDirectory(request, _sid, true);
        await File.WriteAllTextAsync(Path.Combine(request, "request.json"), JsonSerializer.Serialize(new VpnSetupRequest(_sid, routes)), cancellation);
        ProcessStartInfo start = new(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }; start.ArgumentList.Add("--vpn-install"); start.ArgumentList.Add(request);
        try {
            using Process process = Process.Start(start) ?? throw new IOException("Не удалось открыть установку VPN.");
            // progress.txt is relayed every 400 ms. The delay ignores the token, so cancellation
            // is observed only after the process exits.
            while (!process.HasExited) { try { progress?.Report(File.ReadAllText(Path.Combine(request, "progress.txt"))); } catch (IOException) { } await Task.Delay(400); }
            // A nonzero exit keeps error.json as last-setup-error.json. Win32 error 1223 means the
            // elevation prompt was declined.
            if (process.ExitCode != 0) { string err = Path.Combine(request, "error.json"); if (File.Exists(err)) File.Copy(err, Path.Combine(_local, "last-setup-error.json"), true); throw new IOException("Не удалось настроить VPN. Проверьте доступ в Интернет и повторите попытку."); }
        } catch (Win32Exception error) when (error.NativeErrorCode == 1223) { throw new IOException("Установка VPN отменена в запросе Windows."); }
        finally { if (Directory.Exists(request)) { VpnPlatform.RejectLinks(request); if (Path.GetDirectoryName(Path.GetFullPath(request)) != Path.GetFullPath(_local)) throw new IOException("Некорректная папка установки VPN."); Directory.Delete(request, true); } }
        cancellation.ThrowIfCancellationRequested();
    }
    private static async Task<bool> ProbeAsync(string url, CancellationToken cancellation)
    {
        // Only HTTPS URLs are probed, with no proxy and only headers awaited. HTTP errors and
        // timeouts give false, but the caller's cancellation is rethrown.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps) return false;
        try { using HttpClient http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(7) }; using HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation); return response.IsSuccessStatusCode; }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { return false; }
    }
    /// <summary>
    /// Returns the start time as UTC ticks, or 0 when the process is gone or unreadable. Alive
    /// treats 0 as dead.
    /// </summary>
    private static long StartTicks(int pid) { try { using Process process = Process.GetProcessById(pid); return process.StartTime.ToUniversalTime().Ticks; } catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) { return 0; } }
    public static bool Alive(int pid, long ticks) => pid > 0 && ticks > 0 && StartTicks(pid) == ticks;
    /// <summary>
    /// A lease stays live while its launcher or game process runs, or until its grace time passes.
    /// </summary>
    public static bool LeaseAlive(VpnLease lease, DateTimeOffset now) => Alive(lease.LauncherPid, lease.LauncherStart) || Alive(lease.GamePid, lease.GameStart) || lease.GraceUntil > now;
    private void WriteLease()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_lease)!);
        // During handoff, the launcher pid is 0 and a two-minute grace is set, so the lease
        // survives an update restart.
        VpnLease lease = new(_handoff ? 0 : Environment.ProcessId, StartTicks(Environment.ProcessId), _gamePid, _gameTicks, _handoff ? DateTimeOffset.UtcNow.AddMinutes(2) : DateTimeOffset.MinValue);
        // The lease is written to a temp file, then moved over the lease rather than written in
        // place.
        string temp = _lease + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(lease)); File.Move(temp, _lease, true);
    }
    public void ObserveGame(int pid) { _gamePid = pid; _gameTicks = StartTicks(pid); try { if (Enabled && Connected) WriteLease(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { } }
    public void PreserveForUpdate() { _handoff = true; if (Enabled && Connected) WriteLease(); }
    /// <summary>
    /// ActiveLeases yields only leases that parse and are live; unreadable files are skipped.
    /// </summary>
    private bool HasOtherActiveLease() => ActiveLeases(_local).Any(path => !path.Equals(_lease, StringComparison.OrdinalIgnoreCase));
    private static IEnumerable<string> ActiveLeases(string local)
    {
        string folder = Path.Combine(local, "leases"); if (!Directory.Exists(folder)) yield break;
        foreach (string path in Directory.EnumerateFiles(folder, "*.json"))
        {
            bool live = false; try { VpnLease? lease = JsonSerializer.Deserialize<VpnLease>(File.ReadAllText(path)); live = lease != null && LeaseAlive(lease, DateTimeOffset.UtcNow); }
            catch (Exception error) when (error is IOException or JsonException) { }
            if (live) yield return path;
        }
    }
    private void StopOwnServices() { foreach (string name in Enumerable.Range(0, 3).Select(i => VpnPlatform.Name(_sid, i))) try { VpnPlatform.Stop(name); } catch (Win32Exception) { } }
    /// <summary>
    /// Deletes this lease and stops services only when no live lease of any instance remains.
    /// </summary>
    public void Disconnect() { if (File.Exists(_lease)) File.Delete(_lease); if (!ActiveLeases(_local).Any()) StopOwnServices(); Status = "Выключен"; }
    public void Dispose()
    {
        if (_handoff) return; if (!File.Exists(_lease)) return;
        // While the game is still alive, the lease keeps only the game identity so it outlives the
        // launcher. Otherwise the instance disconnects.
        if (_gamePid > 0 && Alive(_gamePid, _gameTicks)) { if (File.Exists(_lease)) { VpnLease current = JsonSerializer.Deserialize<VpnLease>(File.ReadAllText(_lease))!; string temp = _lease + ".tmp"; File.WriteAllText(temp, JsonSerializer.Serialize(current with { LauncherPid = 0, GamePid = _gamePid, GameStart = _gameTicks })); File.Move(temp, _lease, true); } return; }
        Disconnect();
    }
    private void StartWatchdog()
    {
        using FileStream executable = File.OpenRead(Application.ExecutablePath);
        // The copy is named by 16 hex characters of the executable's SHA-256, so each build gets
        // one copy, reused if present.
        string hash = Convert.ToHexString(SHA256.HashData(executable))[..16];
        string watcherName = "watcher-" + hash + ".exe";
        string watcher = Path.Combine(_local, watcherName);
        if (!File.Exists(watcher)) File.Copy(Application.ExecutablePath, watcher);
        ProcessStartInfo start = new(watcher) { UseShellExecute = false, CreateNoWindow = true }; start.ArgumentList.Add("--vpn-watch"); start.ArgumentList.Add(_local); using Process? process = Process.Start(start);
    }
    public static void Watch(string local)
    {
        string canonical = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordeLio", "Vpn");
        // Only the default per-user folder is watched. A named mutex lets one watcher per SID tag
        // run in the session.
        if (!Path.GetFullPath(local).Equals(canonical, StringComparison.OrdinalIgnoreCase)) return;
        using Mutex mutex = new(false, @"Local\TorvaroVpnWatch-" + VpnPlatform.Tag(VpnPlatform.OwnerSid));
        if (!mutex.WaitOne(0)) return;
        // Polls every 700 ms until every lease is dead, then stops the three services.
        try { while (ActiveLeases(local).Any()) Thread.Sleep(700); using TorvaroVpn vpn = new(local); vpn.StopOwnServices(); }
        finally { mutex.ReleaseMutex(); }
    }
}
