/*
 * Six groups for pet locations, with Other catching the rest.
 */
namespace AionDropTracker.Services;

enum PetLocationGroup { Bertron, Altgard, Abyss, Dungeon, Special, Other }
