/*
 * Holds one process's id, parent id, start time and executable.
 */
namespace LordeLio;

public sealed record GameProcessCandidate(int Id, int ParentId, DateTimeOffset StartedUtc, string Executable);
