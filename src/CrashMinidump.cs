/*
 * Finds a crash minidump and copies it into a destination directory, never overwriting a dump
 * already there. Open validates one candidate and returns a rewound read stream that the caller
 * disposes. CopyFrom and CopyLatest rely on Open for a given directory or for the newest recent
 * diagnostics directory. CopyWindowsDump searches the per-user CrashDumps folders for a dump from
 * one process id. Every path rejects reparse points, sizes outside 32 bytes to 16 MiB, a missing
 * MDMP signature, or a nonzero masked header value.
 */
using System.Buffers.Binary;
using System.IO;

namespace LordeLio;

public static class CrashMinidump
{
    public const string FileName = "AMo-minidump.dmp";
    private const long SizeLimit = 16L * 1024 * 1024;

    public static FileStream? Open(string directory)
    {
        try
        {
            var info = new FileInfo(Path.Combine(directory, FileName));
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }
            var stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            // The flag lets the finally block dispose the stream on every early return while
            // leaving it open for the caller on success.
            var success = false;
            try
            {
                Span<byte> header = stackalloc byte[32];
                if (stream.Length < header.Length || stream.Length > SizeLimit)
                {
                    return null;
                }
                stream.ReadExactly(header);
                // Accepts only files starting with the ASCII bytes MDMP whose little-endian 64-bit
                // value at byte 24 has none of the mask's bits set.
                if (!header[..4].SequenceEqual("MDMP"u8) ||
                    (BinaryPrimitives.ReadUInt64LittleEndian(header[24..]) & 0xFFFF_FFFF_FE00_0002UL) != 0)
                {
                    return null;
                }
                stream.Position = 0;
                success = true;
                return stream;
            }
            finally
            {
                if (!success)
                {
                    stream.Dispose();
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Files locked or removed between the checks and the open end here as null.
            return null;
        }
    }

    internal static void CopyFrom(string source, string destination)
    {
        using var input = Open(source);
        // CreateNew below also throws if a dump appears in the destination after this check.
        if (input is null || File.Exists(Path.Combine(destination, FileName)))
        {
            return;
        }
        using var output = new FileStream(Path.Combine(destination, FileName), FileMode.CreateNew, FileAccess.Write);
        input.CopyTo(output);
    }

    internal static void CopyWindowsDump(string destination, int? pid, DateTimeOffset since, DateTimeOffset until)
    {
        // Without a process id there is no file name to match.
        if (pid is null || File.Exists(Path.Combine(destination, FileName)))
        {
            return;
        }
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The app-specific folder is searched before the general one, and the first accepted dump
        // ends the search.
        foreach (var path in new[]
        {
            Path.Combine(localAppData, "LordeLio", "CrashDumps"),
            Path.Combine(localAppData, "CrashDumps")
        })
        {
            if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }
            // Take(128) caps the .dmp files seen before filtering, so matches beyond the first 128
            // are missed. Names must carry the pid with or without ".exe", and the write time must
            // fall inclusively between since and until. Candidates are tried newest first.
            foreach (var dump in new DirectoryInfo(path).EnumerateFiles("*.dmp").Take(128)
                         .Where(file => (file.Name.Equals($"AMo.exe.{pid}.dmp", StringComparison.OrdinalIgnoreCase) ||
                                         file.Name.Equals($"AMo.{pid}.dmp", StringComparison.OrdinalIgnoreCase)) &&
                                        (file.Attributes & FileAttributes.ReparsePoint) == 0 &&
                                        file.LastWriteTimeUtc >= since.UtcDateTime &&
                                        file.LastWriteTimeUtc <= until.UtcDateTime)
                         .OrderByDescending(f => f.LastWriteTimeUtc))
            {
                if (dump.Length < 32 || dump.Length > SizeLimit)
                {
                    continue;
                }
                using var input = dump.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                Span<byte> header = stackalloc byte[32];
                input.ReadExactly(header);
                // A failing header skips to the next candidate rather than aborting.
                if (!header[..4].SequenceEqual("MDMP"u8) ||
                    (BinaryPrimitives.ReadUInt64LittleEndian(header[24..]) & 0xFFFF_FFFF_FE00_0002UL) != 0)
                {
                    continue;
                }
                input.Position = 0;
                using var output = new FileStream(
                    Path.Combine(destination, FileName),
                    FileMode.CreateNew,
                    FileAccess.Write);
                input.CopyTo(output);
                return;
            }
        }
    }

    internal static void CopyLatest(string root, string destination, DateTimeOffset since)
    {
        // Considers recent diagnostics directories other than the destination, newest dump first,
        // keeping only dumps written at or after since.
        foreach (var directory in LaunchDiagnostics.RecentDirectories(root)
                     .Where(path => !path.Equals(destination, StringComparison.OrdinalIgnoreCase))
                     .Select(path => new { Path = path, Written = File.GetLastWriteTimeUtc(Path.Combine(path, FileName)) })
                     .Where(dump => dump.Written >= since.UtcDateTime)
                     .OrderByDescending(dump => dump.Written))
        {
            using var input = Open(directory.Path);
            if (input is null)
            {
                continue;
            }
            var target = Path.Combine(destination, FileName);
            if (File.Exists(target))
            {
                return;
            }
            // Copying through a temp file means the target appears only once complete, carrying
            // the source's write time.
            var temp = target + ".tmp";
            try
            {
                using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {
                    input.CopyTo(output);
                }
                File.SetLastWriteTimeUtc(temp, directory.Written);
                File.Move(temp, target);
            }
            finally
            {
                // Removes a temp file left by a failed copy or move; after a successful move there
                // is nothing to delete.
                File.Delete(temp);
            }
            return;
        }
    }
}
