/*
 * Immutable records carry a DPS health report and, optionally, the local player's identity in
 * Self.
 */
namespace AionDropTracker.Services;

using System;

/// <summary>
/// Self defaults to null when no player details are given.
/// </summary>
sealed record DpsHealth(
    string  Version,
    string  Capture,
    string  Message,
    bool    Game,
    double? PingMs,
    DpsSelf? Self = null
);

sealed record DpsSelf(
    long    Id,
    string  Name,
    string  Server,
    long?   Cp,
    long?   CpAt
);
