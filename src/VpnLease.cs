/*
 * Pairs launcher and game process ids and start values with a grace deadline.
 */
namespace LordeLio;

public sealed record VpnLease(
    int LauncherPid, long LauncherStart,
    int GamePid, long GameStart, DateTimeOffset GraceUntil);
