/*
 * Routes log events to pet tracking: kills record the NPC, pickups add souls by item id.
 */
namespace AionDropTracker.Services;

internal static class PetSoulTracker {
    internal static void Apply(LogEvent item, PetKnowledge pets) {
        if (item.Kind == LogEventKind.Kill) pets.KilledNpc(item.ItemId);
        else if (item.Kind == LogEventKind.PickedUp) pets.AddSouls(item.ItemId, item.Count);
    }
}
