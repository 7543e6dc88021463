/*
 * Immutable record naming a location group, its map and the NPC ids found there.
 */
namespace AionDropTracker.Services;

internal sealed record PetLocation(PetLocationGroup Group, string Name, string MapSlug, int[] NpcIds);
