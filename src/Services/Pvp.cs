using System;
using System.Linq;
using System.Collections.Generic;

namespace AionDropTracker.Services;

/// <summary>
/// PvP credit, taken from the client's own log lines.
///
///   1. "You gained N Abyss Points"  → N is armed.
///   2. "You killed X"               → X is the one the points are for.
///
/// Armed AP is claimed by the next kill that matches the name, within a short window.
/// Names that are known NPCs are not counted as players.
/// </summary>
public class Pvp
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(6);

    private readonly ClientNames _names;
    private readonly DropCatalog _drops;

    private long _pendingAp;
    private DateTime _apAt;
    private DateTime _targetAt;
    private string _pendingTarget = "";

    // A name is looked up once; the answer is kept for later lines.
    private readonly Dictionary<string, bool> _known = new(StringComparer.OrdinalIgnoreCase);

    public Pvp(ClientNames names, DropCatalog drops) { _names = names; _drops = drops; }

    /// <summary>
    /// True when the name is a known NPC, either in the client's names or in the drop catalog.
    /// The answer is cached per name.
    /// </summary>
    public bool IsMonster(string name)
    {
        // An empty name gets no lookup and is never cached.
        if (name.Length == 0) return false;
        if (_known.TryGetValue(name, out bool monster)) return monster;
        bool here = _names.FindNpcs(name, 1).Count > 0 || _drops.FindNpcs(name, 1).Count > 0;
        // Misses are cached too, so each name is looked up at most once.
        _known[name] = here;
        return here;
    }

    public void Apply(LogEvent what, FarmSession session)
    {
        switch (what.Kind)
        {
            // Armed first: the client says you got the AP, and the kill line names the target.
            case LogEventKind.Ap:
                // A second gain before any claim replaces the first rather than adding to it.
                _pendingAp = what.Amount;
                _apAt = what.When;
                break;

            case LogEventKind.Kill:
                // This only arms the name; nothing is counted until a later line calls Claim.
                _pendingTarget = what.Text;
                _targetAt = what.When;
                break;

            // A name on the party list is a name you know is a player.
            // Never more than five members.
            case LogEventKind.PartyJoin:
                if (session.Party.Contains(what.Text) || session.Party.Count >= 5) break;
                session.Party.Add(what.Text);
                Note(session, what, Lang.L("cs487", what.Text));
                break;

            case LogEventKind.PartyLeave:
                if (!session.Party.Remove(what.Text)) break;
                Note(session, what, Lang.L("cs488", what.Text));
                break;

            // No opponent on the line means no note.
            case LogEventKind.PvpDeath:
                session.Deaths++;
                session.Streak = 0;
                if (what.Text.Length != 0) Note(session, what, Lang.L("cs489", what.Text));
                break;

            case LogEventKind.PvpKill:
            {
                // The kill is counted even when no AP is claimed.
                long ap = Claim(what.Text, what.When);
                session.PersonalKills++;
                // An own kill also counts toward the party total.
                session.PartyKills++;
                session.PersonalAp += ap;
                session.Streak++;
                session.BestStreak = Math.Max(session.BestStreak, session.Streak);
                Note(session, what, Lang.L("cs490", what.Text) + (ap > 0 ? $" (+{ap} AP)" : ""));
                break;
            }

            case LogEventKind.PvpPartyKill:
            {
                var parts = what.Text.Split('\t');
                // A line without a tab-separated killer and victim is ignored.
                if (parts.Length < 2) break;
                string killer = parts[0], victim = parts[1];
                if (IsMonster(victim) || IsMonster(killer)) break;

                if (session.Party.Contains(killer))
                {
                    long ap = Claim(victim, what.When);
                    session.PartyKills++;
                    session.PartyAp += ap;
                    Note(session, what, Lang.L("cs491", killer, victim));
                    break;
                }

                // Not a party member's kill: only AP that was armed counts, as an assist.
                long assist = Claim(victim, what.When);
                if (assist <= 0) break;
                session.AssistAp += assist;
                Note(session, what, Lang.L("cs492", victim, assist));
                break;
            }

            case LogEventKind.TargetDied:
                // A target that is not a known NPC and comes with armed AP is counted as an assist.
                if (IsMonster(what.Text)) break;
                long any = Claim(what.Text, what.When);
                if (any <= 0) break;
                session.AssistAp += any;
                Note(session, what, Lang.L("cs492", what.Text, any));
                break;

            // Nothing counts: a name there is an item or an NPC.
            case LogEventKind.UsedItem:
            case LogEventKind.Crafted:
            case LogEventKind.Purchased:
            case LogEventKind.Deleted:
            case LogEventKind.Sold:
                break;
        }
    }

    /// <summary>
    /// Take the AP if it is fresh and was armed for this name — or for no particular name.
    /// </summary>
    private long Claim(string who, DateTime when)
    {
        // AP counts only within Patience of its gain: gained at 12:00:00, a kill at 12:00:06 takes
        // it, but one at 12:00:07 gets 0.
        bool fresh = _pendingAp > 0 && when - _apAt <= Patience;
        // A target armed more than Patience ago no longer stops a different name from claiming the
        // AP.
        bool mine = _pendingTarget.Length == 0
            || string.Equals(_pendingTarget, who, StringComparison.OrdinalIgnoreCase)
            || when - _targetAt > Patience;        // the named target is stale
        if (!fresh || !mine) return 0;

        // Both pending values are cleared, so one gain is credited to one kill only; a refused
        // claim leaves them in place.
        long ap = _pendingAp;
        _pendingAp = 0;
        _pendingTarget = "";
        return ap;
    }

    private static void Note(FarmSession session, LogEvent what, string said)
    {
        // Newest first; the list is capped at 200 by dropping the oldest entry.
        session.PvpLog.Insert(0, $"{what.When:HH:mm:ss}  {said}");
        if (session.PvpLog.Count > 200) session.PvpLog.RemoveAt(session.PvpLog.Count - 1);
    }
}
