/*
 * Immutable records holding a duel room's goal, its players' readiness and values, and the room's
 * state, version and winner.
 */
namespace AionDropTracker.Services;

public sealed record DuelGoal(string Kind, long Target, int Subject, string SubjectName);
public sealed record DuelPlayer(string Name, bool Ready, long Value, bool Left, int Side);
public sealed record DuelRoom(string Key, string Name, DuelGoal Goal, string State, int Version,
    long? StartedAt, int? Winner, DuelPlayer[] Players, int Side);
