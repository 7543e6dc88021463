/*
 * Holds one player's combat summary as an immutable positional record, pairing damage and hit-rate
 * figures with optional healing, death, avoidance and defence data.
 */
namespace AionDropTracker.Services
{
    /// <summary>
    /// Every parameter from Cp onward has a default, so callers may pass only the first sixteen
    /// values and leave the rest at null or zero.
    /// </summary>
    internal sealed record DpsPlayerDetail
    (
        long Id,
        string Name,
        int? ClassId,
        string ClassName,
        bool IsSelf,
        long Damage,
        double Dps,
        double? FightSec,
        long Hits,
        double? CritRate,
        double? BackRate,
        double? FrontRate,
        double? DoubleRate,
        double? PerfectRate,
        double? ParryRate,
        double? MultiRate,
        double? Cp = null,
        long Deaths = 0,
        long HealTotal = 0,
        double Hps = 0.0,
        double? EvadeRate = null,
        long? BlockCount = null,
        long? Attempts = null,
        long? Evades = null,
        long? EvadedByTarget = null,
        DpsDefence? Defence = null
    );
}
