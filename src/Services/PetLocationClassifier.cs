/*
 * Turns a pet's NPC sources into one display location: a group, a name in Russian or English, a
 * map slug, and the id of the NPC that decided it. Classify resolves the pet's NPC ids through the
 * caller's lookup. It then tries, in order, the NPCs' structured places, their map slugs against
 * the fixed zone table, keyword matches on map names for dungeons and special content, and finally
 * the highest-level NPC. The first match returns at once, so the order of NPCs and places settles
 * which source is shown. SelfTest runs one case per group and throws on the first wrong result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AionDropTracker.Services
{
    /// <summary>Deterministic Pet data presentation: fixed groups plus exact place links.</summary>
    internal static class PetLocationClassifier
    {
        internal static PetLocation Classify(PetDefinition pet, Func<int, PetNpc?> npc, string language = "ru")
        {
            // Ids the lookup cannot resolve are dropped; if none resolve, the pet goes to Other
            // with an empty slug and no NPC ids.
            var sources = pet.Npcs.Select(npc).Where(x => x != null).Cast<PetNpc>().ToArray();
            if (sources.Length == 0)
            {
                return new(PetLocationGroup.Other,
                    language == "en" ? "Source not found" : "Источник не найден", "", Array.Empty<int>());
            }
            foreach (PetNpc source in sources)
            {
                // Within one place a known zone slug beats its kind. A place whose slug is unknown
                // and whose kind is not dungeon, instance, hidden or event is skipped and the
                // search goes on.
                foreach (PetSourcePlace place in source.Places)
                {
                    if (MapNames.TryGetValue(place.Slug, out var mapped))
                    {
                        return new(mapped.Group, language == "en" ? EnglishZone(mapped.MapSlug, mapped.Name) : mapped.Name,
                            mapped.MapSlug,
                            new[] { source.Id });
                    }
                    if (place.Kind.Equals("dungeon", StringComparison.OrdinalIgnoreCase))
                    {
                        // The place's own name and slug are kept as given rather than passed
                        // through Slug, so a slug such as fire_temple keeps its underscore.
                        return new(PetLocationGroup.Dungeon, place.Name, place.Slug, new[] { source.Id });
                    }
                    if (place.Kind.Equals("instance", StringComparison.OrdinalIgnoreCase) ||
                        place.Kind.Equals("hidden", StringComparison.OrdinalIgnoreCase) ||
                        place.Kind.Equals("event", StringComparison.OrdinalIgnoreCase))
                    {
                        return new(PetLocationGroup.Special, place.Name, place.Slug, new[] { source.Id });
                    }
                }
            }
            // Older/generated NPC entries have reliable map slugs even when the HTML where[] block is absent.
            foreach (PetNpc source in sources)
            {
                foreach (string map in source.Maps)
                {
                    if (MapNames.TryGetValue(map, out var mapped))
                    {
                        return new(mapped.Group, language == "en" ? EnglishZone(mapped.MapSlug, mapped.Name) : mapped.Name,
                            mapped.MapSlug,
                            new[] { source.Id });
                    }
                }
            }
            // This searches all sources before the special search, so a dungeon-like map on a
            // later NPC beats a special-looking map on an earlier one. The default tuple has a
            // null Npc, which is how no match is detected below, and the raw map string becomes
            // the display name.
            var dungeon = sources.SelectMany(x => x.Maps.Select(map => (Npc: x, Map: map))).FirstOrDefault(x => IsDungeon(x.Map));
            if (dungeon.Npc != null)
            {
                return new(PetLocationGroup.Dungeon, dungeon.Map, Slug(dungeon.Map), new[] { dungeon.Npc.Id });
            }
            var special = sources.SelectMany(x => x.Maps.Select(map => (Npc: x, Map: map))).FirstOrDefault(x => IsSpecial(x.Map));
            if (special.Npc != null)
            {
                return new(PetLocationGroup.Special, special.Map, Slug(special.Map), new[] { special.Npc.Id });
            }
            // Highest level wins and equal levels go to the lowest id, e.g. two level-63 NPCs with
            // ids 7 and 4 give id 4. Its En text is used only when English is asked and En is
            // non-empty, else Ru; no map slug is given.
            var fallback = sources.OrderByDescending(x => x.Level).ThenBy(x => x.Id).First();
            return new(PetLocationGroup.Special, language == "en" && fallback.En.Length > 0 ? fallback.En : fallback.Ru, "", new[] { fallback.Id });
        }

        /// <summary>
        /// Case-insensitive table from known slugs to group, Russian name and canonical map slug;
        /// both abyss and reshanta link to reshanta.
        /// </summary>
        private static readonly Dictionary<string, (PetLocationGroup Group, string Name, string MapSlug)> MapNames =
            new(StringComparer.OrdinalIgnoreCase)

            {
                ["verteron"] = (PetLocationGroup.Bertron, "Бертрон", "verteron"),
                ["eltnen"] = (PetLocationGroup.Bertron, "Эльтенен", "eltnen"),
                ["altgard"] = (PetLocationGroup.Altgard, "Альтгард", "altgard"),
                ["morheim"] = (PetLocationGroup.Altgard, "Морхейм", "morheim"),
                ["beluslan"] = (PetLocationGroup.Altgard, "Белуслан", "beluslan"),
                ["reshanta"] = (PetLocationGroup.Abyss, "Бездна", "reshanta"),
                ["abyss"] = (PetLocationGroup.Abyss, "Бездна", "reshanta"),
            };

        /// <summary>
        /// Slugs not listed keep the Russian name passed as fallback.
        /// </summary>
        private static string EnglishZone(string slug, string fallback) => slug switch
        {
            "verteron" => "Verteron",
            "eltnen" => "Eltnen",
            "altgard" => "Altgard",
            "morheim" => "Morheim",
            "beluslan" => "Beluslan",
            "reshanta" => "Abyss",
            _ => fallback,
        };

        /// <summary>
        /// Case-insensitive substring tests on English words and Russian word stems, so krao-cave
        /// matches through cave.
        /// </summary>
        internal static bool IsDungeon(string value) =>
            value.Contains("dungeon", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("cave", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("temple", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("canyon", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("пещер", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("храм", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("ущель", StringComparison.OrdinalIgnoreCase);
        internal static bool IsSpecial(string value) =>
            value.Contains("event", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("hide", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("cache", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("event", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("тайник", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("тюрьм", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("гнезд", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("нападени", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Lowercases, turns each run of characters outside a-z and 0-9 into one hyphen and trims
        /// hyphens. Krao Cave gives krao-cave, while an all-Cyrillic name such as Храм огня gives
        /// an empty string.
        /// </summary>
        internal static string Slug(string value) =>
            Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

        internal static void SelfTest()
        {
            PetDefinition P(int id, int source) => new(id, id, "", "", "", "", "", "", 5, new[] { source });
            var cases = new[] {
                ("verteron", PetLocationGroup.Bertron),
                ("altgard", PetLocationGroup.Altgard),
                ("reshanta", PetLocationGroup.Abyss),
                ("krao-cave", PetLocationGroup.Dungeon),
                ("root-cache", PetLocationGroup.Special),
            };
            foreach (var item in cases)
            {
                // Ids run 1 to 5 in case order. The lookup builds an NPC with only that map and no
                // places, so these cases go through the map passes, not the place pass.
                int id = Array.IndexOf(cases, item) + 1;
                if (Classify(P(id, id), x => MapNpc(x, item.Item1)).Group != item.Item2)
                {
                    throw new InvalidOperationException("Pet location classification failed for " + item.Item1);
                }
            }
            var named = Classify(P(98, 98), _ => new PetNpc(98, "Пламенный балгест", "", 63, Array.Empty<string>(), "",
                new[] { new PetSourcePlace("dungeon", "fire_temple", "Храм огня") }));
            if (named.Group != PetLocationGroup.Dungeon || named.Name != "Храм огня" || named.MapSlug != "fire_temple")
            {
                throw new InvalidOperationException("Dungeon where[] name/slug must be retained");
            }
            var other = Classify(P(99, 900), _ => null);
            if (other.Group != PetLocationGroup.Other || other.Name != "Источник не найден" || other.NpcIds.Length != 0)
            {
                throw new InvalidOperationException("Unresolved pet sources must remain in Other with no map link");
            }
            Console.WriteLine("Pet location classifier self-test PASSED: Bertron/Altgard/Abyss/Dungeon/Special/Other");
        }

        /// <summary>
        /// Level 40, one map and an empty place list, so only the map-based rules can classify it.
        /// </summary>
        internal static PetNpc MapNpc(int id, string map) =>
            new(id, "", "", 40, new[] { map }, "", Array.Empty<PetSourcePlace>());
    }
}
