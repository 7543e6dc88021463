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
}
