namespace AionDropTracker.Services;

// One pet kind in the catalogue: its names, type, icon, the amount needed and the related NPC ids.
internal sealed record PetDefinition(
    int Id,
    int Soul,
    string Ru,
    string En,
    string Type,
    string TypeRu,
    string TypeEn,
    string Icon,
    int Need,
    int[] Npcs);
