/*
 * Finds the game process that a launch produced and follows it until it exits, reporting each
 * stage to an optional LaunchDiagnostics. For a protected launch, WatchAsync polls every 100 ms,
 * for up to three minutes, a Toolhelp snapshot of child-to-parent PIDs. It grows the set of the
 * bootstrapper's descendants and accepts an AMo process only when BelongsToLaunch approves it.
 * ExistingGames is meant to be taken before the launch, so instances that were already running are
 * excluded. Once the game is known, a wait handle is polled for exit and for the first main
 * window, and ClassifyExit labels the result before the report is completed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LordeLio;

public static class GameLaunchMonitor
{
    /// <summary>
    /// Win32 CreateToolhelp32Snapshot flag that puts every process into the snapshot.
    /// </summary>
    private const uint Snapshot = 0x00000002;
    /// <summary>
    /// Limited-information access, which is enough for QueryFullProcessImageNameW and
    /// GetExitCodeProcess.
    /// </summary>
    private const uint QueryAccess = 0x00001000;
    /// <summary>
    /// Synchronize access, which WaitForSingleObject needs on the process handle.
    /// </summary>
    private const uint WaitAccess = 0x00100000;

    [DllImport("kernel32.dll")]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint timeout);

    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(nint process, out uint exitCode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder path, ref int size);

    /// <summary>
    /// All conditions must hold: the PID was not running before the launch, the process started no
    /// earlier than one second before notBefore, its parent is a known descendant, and its full
    /// image path equals AMo.exe in the game directory, ignoring case. An empty Executable, which
    /// means the path query failed, is rejected before Path.GetFullPath, because that call would
    /// throw on an empty string.
    /// </summary>
    public static bool BelongsToLaunch(GameProcessCandidate candidate, string gameDirectory, DateTimeOffset notBefore,
        ISet<int> existing, ISet<int> descendants)
    {
        return !existing.Contains(candidate.Id)
            && candidate.StartedUtc >= notBefore.AddSeconds(-1)
            && descendants.Contains(candidate.ParentId)
            && candidate.Executable.Length > 0
            && string.Equals(
                Path.GetFullPath(candidate.Executable),
                Path.Combine(Path.GetFullPath(gameDirectory), "AMo.exe"),
                StringComparison.OrdinalIgnoreCase);
    }

    public static HashSet<int> ExistingGames()
    {
        var ids = new HashSet<int>();
        // Only the Id is kept, so each Process is disposed at once.
        foreach (var process in Process.GetProcessesByName("AMo"))
            using (process)
                ids.Add(process.Id);
        return ids;
    }

    /// <summary>
    /// Exit code 0 or an unknown code (null) counts as "exited" if the window appeared or the
    /// process lived at least 30 seconds; otherwise it is "early-exit". Any other code is "failed".
    /// For example, code 0 after 12 s with no window gives "early-exit", and code 1 after an hour
    /// still gives "failed".
    /// </summary>
    public static string ClassifyExit(int? exitCode, bool windowSeen, TimeSpan lifetime)
    {
        if (exitCode is 0 or null) return windowSeen || lifetime >= TimeSpan.FromSeconds(30) ? "exited" : "early-exit";
        return "failed";
    }

    public static async Task WatchAsync(
        Process bootstrapper,
        string gameDirectory,
        bool protectedLaunch,
        HashSet<int> existing,
        LaunchDiagnostics? report,
        CancellationToken cancellationToken,
        Action<int>? observed = null)
    {
        // Without protection the started process is the game itself, so the discovery loop below
        // is skipped.
        Process? process = protectedLaunch ? null : bootstrapper;
        var descendants = new HashSet<int> { bootstrapper.Id };
        var launchAge = Stopwatch.StartNew();
        // The report's start time is preferred, so a game started between the report's creation
        // and this call still passes the notBefore check.
        var notBefore = report?.StartedUtc ?? DateTimeOffset.UtcNow;
        var bootstrapperExited = false;
        TimeSpan? handoffElapsed = null;
        var processHandle = IntPtr.Zero;

        try
        {
            // The loop also ends early, 10 seconds after the bootstrapper exits, if no game has
            // appeared.
            while (process is null && launchAge.Elapsed < TimeSpan.FromMinutes(3))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var tree = ProcessTree();
                // The tree maps child PID to parent PID. Each pass adds at least one more
                // generation, and because descendants persists across polls, deeper chains are
                // caught on later iterations as long as the intermediate processes are still
                // alive.
                for (var pass = 0; pass < 4; pass++)
                    foreach (var record in tree)
                        if (descendants.Contains(record.Value))
                            descendants.Add(record.Key);

                foreach (var candidate in Process.GetProcessesByName("AMo"))
                {
                    // Marks that ownership passed to process; every other candidate is disposed in
                    // finally.
                    var transferred = false;
                    try
                    {
                        // A candidate missing from the snapshot, because it started after the
                        // snapshot, is retried on the next poll.
                        if (process is null && tree.TryGetValue(candidate.Id, out var parentId))
                        {
                            var value = new GameProcessCandidate(
                                candidate.Id,
                                parentId,
                                candidate.StartTime.ToUniversalTime(),
                                ExecutablePath(candidate.Id));
                            if (BelongsToLaunch(value, gameDirectory, notBefore, existing, descendants))
                            {
                                // If the handle cannot be opened, the candidate is not accepted
                                // and the next poll tries again.
                                processHandle = OpenProcess(QueryAccess | WaitAccess, false, (uint)candidate.Id);
                                if (processHandle != IntPtr.Zero)
                                {
                                    process = candidate;
                                    transferred = true;
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (ex is Win32Exception
                        or InvalidOperationException or NotSupportedException)
                    {
                        // A child may exit between the snapshot and inspection.
                    }
                    finally
                    {
                        if (!transferred)
                            candidate.Dispose();
                    }
                }

                // This is recorded only once. handoffElapsed starts the 10-second grace period
                // checked below.
                if (!bootstrapperExited && bootstrapper.HasExited)
                {
                    bootstrapperExited = true;
                    handoffElapsed = launchAge.Elapsed;
                    report?.Mark("eac-handoff",
                        $"Bootstrapper exited: 0x{(uint)bootstrapper.ExitCode:X8}; waiting for AMo");
                }
                if (process is null && handoffElapsed is { } exitTime && launchAge.Elapsed - exitTime > TimeSpan.FromSeconds(10))
                    break;
                if (process is not null)
                    break;
                await Task.Delay(100, cancellationToken);
            }

            if (process is null)
            {
                // ExitCode is read only after HasExited has been seen, and the message includes it
                // only when it is non-zero.
                int? bootstrapperExit = bootstrapperExited ? bootstrapper.ExitCode : null;
                report?.Complete(
                    "not-observed",
                    bootstrapperExit is null or 0
                        ? "Процесс игры не обнаружен после запуска античита. Подробности — в отчёте."
                        : $"Загрузчик античита завершился с кодом 0x{(uint)bootstrapperExit.Value:X8}. Процесс игры не обнаружен.",
                    null);
                return;
            }

            if (report is not null)
                report.GameProcessId = process.Id;
            observed?.Invoke(process.Id);
            // An unprotected launch arrives here without a handle. OpenProcess sets the last
            // error, so the throw below carries the real cause.
            if (processHandle == IntPtr.Zero)
                processHandle = OpenProcess(QueryAccess | WaitAccess, false, (uint)process.Id);
            if (processHandle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            report?.Mark("game-running", $"AMo started: PID {process.Id}");
            report?.ObserveProcess(process);

            // Lifetime is counted from detection, not from the launch, and ClassifyExit's
            // 30-second rule uses it.
            var lifetime = Stopwatch.StartNew();
            var nextObservation = TimeSpan.FromSeconds(30);
            var windowSeen = false;
            uint state;
            // A zero timeout makes this a poll: 0x102 (WAIT_TIMEOUT) means the process is still
            // running, 0 means it exited, and any other result throws below.
            while ((state = WaitForSingleObject(processHandle, 0)) == 0x00000102)
            {
                if (lifetime.Elapsed >= nextObservation)
                {
                    report?.ObserveProcess(process);
                    nextObservation = lifetime.Elapsed + TimeSpan.FromSeconds(30);
                }
                // Once the window has been seen, this check stops and the poll interval grows from
                // 150 ms to 1 s.
                if (!windowSeen)
                {
                    try
                    {
                        process.Refresh();
                        if (process.MainWindowHandle != IntPtr.Zero)
                        {
                            windowSeen = true;
                            report?.Mark("game-window", "Окно игры открыто");
                        }
                    }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                    {
                        // The process may exit between the handle wait and refresh.
                    }
                }

                await Task.Delay(windowSeen ? 1000 : 150, cancellationToken);
            }
            if (state != 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // A failed query gives null, which ClassifyExit treats like 0.
            int? exitCode = GetExitCodeProcess(processHandle, out var code) ? (int)code : null;
            var classification = ClassifyExit(exitCode, windowSeen, lifetime.Elapsed);
            // The "failed" branch can dereference exitCode because ClassifyExit returns "failed"
            // only for a non-null, non-zero code.
            report?.Complete(classification, classification switch
            {
                "failed" => $"Игра завершилась с кодом 0x{(uint)exitCode!.Value:X8}. Сохранён отчёт.",
                "early-exit" => "Игра закрылась во время запуска. Сохранён отчёт.",
                _ => "Игра закрыта.",
            }, exitCode);
        }
        finally
        {
            if (processHandle != IntPtr.Zero) CloseHandle(processHandle);
            // The bootstrapper belongs to the caller, so it is disposed only when it is not also
            // the game.
            if (process is not null && !ReferenceEquals(process, bootstrapper))
                process.Dispose();

            // This also runs after an exception. Capture is skipped on cancellation and waits 750
            // ms first.
            if (!cancellationToken.IsCancellationRequested && report?.NeedsAttention == true)
            {
                await Task.Delay(750);
                await report.CaptureAsync();
            }
        }
    }

    /// <summary>
    /// Mirrors the PROCESSENTRY32W layout. Size must be set before the first call, Heap is
    /// pointer-sized, and the name is a fixed 260-character field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint Id;
        public nuint Heap;
        public uint ModuleId;
        public uint Threads;
        public uint ParentId;
        public int Priority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Executable;
    }

    /// <summary>
    /// Returns child PID mapped to parent PID for every process. When the snapshot fails (handle
    /// -1), it returns an empty map, so no candidate matches on that poll.
    /// </summary>
    private static Dictionary<int, int> ProcessTree()
    {
        var tree = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(Snapshot, 0);
        if (snapshot == new IntPtr(-1)) return tree;
        try
        {
            var entry = new ProcessEntry
            {
                Size = (uint)Marshal.SizeOf<ProcessEntry>(),
                Executable = string.Empty,
            };
            if (Process32FirstW(snapshot, ref entry))
                do tree[(int)entry.Id] = (int)entry.ParentId;
                while (Process32NextW(snapshot, ref entry));
        }
        finally
        {
            CloseHandle(snapshot);
        }
        return tree;
    }

    /// <summary>
    /// Returns the full image path, or an empty string when the process cannot be opened or the
    /// query fails. size is passed in as the buffer capacity of 32768 characters and comes back as
    /// the written length.
    /// </summary>
    public static string ExecutablePath(int pid)
    {
        var process = OpenProcess(QueryAccess, false, (uint)pid);
        if (process == IntPtr.Zero) return string.Empty;
        try
        {
            var path = new StringBuilder(32768);
            var size = path.Capacity;
            return QueryFullProcessImageNameW(process, 0, path, ref size) ? path.ToString() : string.Empty;
        }
        finally
        {
            CloseHandle(process);
        }
    }
}
