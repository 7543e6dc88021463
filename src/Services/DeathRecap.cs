/*
 * Holds one player's death summary: who died, cause, time and hits taken, plus optional damage,
 * healing and killer details.
 */
namespace AionDropTracker.Services;

using System.Collections.Concurrent;

/// <summary>
/// Optional members default to null when omitted.
/// </summary>
internal sealed record DeathRecap(
    string   Player,
    string   Cause,
    double   At,
    DeathHit[] Hits,
    long?    PlayerId           = null,
    long?    Taken              = null,
    long?    Dot                = null,
    long?    Healed             = null,
    double?  TimeToDeath        = null,
    string?  Killer             = null,
    string?  KillerSkill        = null);
