namespace AionDropTracker.Services
{
    /// <summary>
    /// Record equality compares Sources by array reference, not by element contents.
    /// </summary>
    internal sealed record DpsDefence
    (
        long Hits,
        long Damage,
        long Blocks,
        long FullBlocks,
        long Parries,
        long Evades,
        double? BlockRate,
        DpsDefenceSource[] Sources
    );

    /// <summary>One attacker of the player: who (actor, name, npc id if known) and how much they hit.</summary>
    internal sealed record DpsDefenceSource(uint ActorId, string Name, uint? NpcId, long Damage, long Hits);
}
