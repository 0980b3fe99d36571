/*
 * Creates the folders the game expects before launch. PrepareForLaunch makes four fixed top-level
 * folders. PrepareProtectedResources parses a binary index and checks every record and path
 * segment strictly, collecting the parent directories of each listed path. Only after the whole
 * index is valid does it create those directories under the game folder, refusing any that are
 * reparse points. A format error throws InvalidDataException before any directory is created.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace LordeLio;

internal static class GameResourceDirectories
{
    internal static void PrepareForLaunch(string gameDirectory)
    {
        string[] required = ["ResUnpak", "Map", "Tree", "Shaders"];
        foreach (var name in required)
            Directory.CreateDirectory(Path.Combine(gameDirectory, name));
    }

    /// <summary>
    /// The index holds two little-endian uint32 counts, then decodedFileCount 72-byte entries that
    /// are skipped here, then recordCount records. Each record is a 72-byte header, with the file
    /// number at byte 0 and the path length at byte 68, followed by a UTF-8 path. The span must be
    /// consumed exactly; for example, 2 files and 1 record with a 20-byte path need 8 + 144 + 72 +
    /// 20 = 244 bytes.
    /// </summary>
    internal static void PrepareProtectedResources(string gameDirectory, ReadOnlySpan<byte> authenticatedIndex)
    {
        if (authenticatedIndex.Length < sizeof(uint) * 2) throw InvalidIndex();
        var decodedFileCount = BinaryPrimitives.ReadUInt32LittleEndian(authenticatedIndex);
        var recordCount = BinaryPrimitives.ReadUInt32LittleEndian(authenticatedIndex[4..]);
        // The caps keep decodedFileCount * 72 at 294912 at most, well inside int.
        if (decodedFileCount is > 4096 or 0 || recordCount is > 200000 or 0) throw InvalidIndex();

        var offset = sizeof(uint) * 2 + checked((int)decodedFileCount * 72);
        var directories = new SortedSet<string>(StringComparer.Ordinal);
        // throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException, which
        // becomes InvalidIndex.
        var utf8 = new UTF8Encoding(false, true);
        for (uint recordIndex = 0; recordIndex < recordCount; recordIndex++)
        {
            // Written as a subtraction so that offset + 72 cannot overflow.
            if (offset > authenticatedIndex.Length - 72) throw InvalidIndex();
            var record = authenticatedIndex.Slice(offset, 72);
            var fileNumber = BinaryPrimitives.ReadUInt32LittleEndian(record);
            var pathLength = BinaryPrimitives.ReadUInt32LittleEndian(record[68..]);
            offset += 72;
            if (fileNumber >= decodedFileCount || pathLength is > 32767 or 0 ||
                pathLength > (ulong)(authenticatedIndex.Length - offset)) throw InvalidIndex();

            string path;
            try
            {
                path = utf8.GetString(authenticatedIndex.Slice(offset, checked((int)pathLength)));
            }
            catch (DecoderFallbackException)
            {
                throw InvalidIndex();
            }
            offset += checked((int)pathLength);
            // Paths must sit under lowercase "resunpak/" and stay shorter than 260 characters.
            if (!path.StartsWith("resunpak/", StringComparison.Ordinal) || path.Length >= 260)
                throw InvalidIndex();

            foreach (var component in path.Split('/'))
            {
                // A segment must be non-empty, must not end in a dot or a space (so "." and ".."
                // fail), and must contain no control characters, no uppercase ASCII and no
                // Windows-reserved characters.
                if (component.Length == 0 || component.EndsWith('.') || component.EndsWith(' ') ||
                    component.Any(c => c < ' ' || (c >= 'A' && c <= 'Z') || "<>:\"\\|?*".Contains(c)))
                    throw InvalidIndex();
            }
            // Adds every prefix ending before a slash: "resunpak/a/b.dat" adds "resunpak" and
            // "resunpak/a". The last component is treated as a file.
            for (var separator = path.IndexOf('/'); separator >= 0; separator = path.IndexOf('/', separator + 1))
                directories.Add(path[..separator]);
        }
        if (offset != authenticatedIndex.Length) throw InvalidIndex();

        var root = Path.GetFullPath(gameDirectory);
        RejectDirectoryLink(root);
        // Ordinal sorting puts each parent before its children, so a parent is checked before
        // anything is created inside it.
        foreach (var relative in directories)
        {
            var directory = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            RejectDirectoryLink(directory);
            Directory.CreateDirectory(directory);
        }
    }

    private static void RejectDirectoryLink(string path)
    {
        // Only existing directories are checked; a missing path passes and is then created.
        if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Ссылки в папках ресурсов запрещены.");
    }

    private static InvalidDataException InvalidIndex()
        => new("Повреждён каталог ресурсов. Проверьте файлы игры.");
}
