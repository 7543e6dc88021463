namespace AionDropTracker.Services;

// Value objects of the pet value services: catalog entries and computed plan data.

// Reward for a complete collection: Count species give Amount × item ItemId.
internal sealed record PetCollectionReward(int Count, int ItemId, int Amount, string Ru, string En);

// Title per pet species: Need collected species.
internal sealed record PetSpeciesTitle(int Id, int Need, string Ru, string En, PetTitleEffects? Own);

/// <summary>
/// Effect lines of a title per language; either array may be null.
/// </summary>
internal sealed record PetTitleEffects(string[]? Ru, string[]? En);

// Complete catalog: families + collection rewards + titles.
internal sealed record PetValueCatalog(PetFamilyValue[] Families, PetCollectionReward[]? Collection,
    PetSpeciesTitle[]? SpeciesTitles);

// Plan entry (which species to farm in which zone).
internal sealed record PetPlanPet(PetDefinition Pet, int RemainingSouls, int Level, string Zone);

// Zone group of the plan.
internal sealed record PetPlanZone(string Zone, PetPlanPet[] Pets, int NewSpecies, int SoulsToUnlock);
