/*
 * Groups manifest entries, each paired with a local path, into pending files and pending removals,
 * and records how many files were checked and how many were cached, as an immutable record.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace LordeLio;

public sealed record ClientVerification
{
    public ClientVerification(IReadOnlyList<(ManifestFile File, string LocalPath)> PendingFiles,
        IReadOnlyList<(ManifestFile File, string LocalPath)> PendingRemovals,
        int CheckedFiles,
        int CachedFiles)
    {
        this.PendingFiles = PendingFiles;
        this.PendingRemovals = PendingRemovals;
        this.CheckedFiles = CheckedFiles;
        this.CachedFiles = CachedFiles;
    }

    public IReadOnlyList<(ManifestFile File, string LocalPath)> PendingFiles { get; init; }
    public IReadOnlyList<(ManifestFile File, string LocalPath)> PendingRemovals { get; init; }
    public int CheckedFiles { get; init; }
    public int CachedFiles { get; init; }
    /// <summary>
    /// The constructor does not set this, so it stays null unless an object initializer or a
    /// with-expression assigns it; Deconstruct also leaves it out.
    /// </summary>
    internal FileVerificationCache Cache { get; init; }

    /// <summary>
    /// Deconstruct yields only the four constructor values, in constructor order, so var (files,
    /// removals, checked, cached) = result works.
    /// </summary>
    public void Deconstruct(out IReadOnlyList<(ManifestFile File, string LocalPath)> PendingFiles,
        out IReadOnlyList<(ManifestFile File, string LocalPath)> PendingRemovals,
        out int CheckedFiles,
        out int CachedFiles)
    {
        PendingFiles = this.PendingFiles;
        PendingRemovals = this.PendingRemovals;
        CheckedFiles = this.CheckedFiles;
        CachedFiles = this.CachedFiles;
    }
}
