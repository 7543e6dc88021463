using System.Collections.Generic;

namespace AionDropTracker.Services;

/// <summary>
/// A single recipe that produces one item.
/// </summary>
/// <param name="Id">Recipe key.</param>
/// <param name="Product">itemID of the craft result.</param>
/// <param name="Made">How many of the product the recipe makes per craft.</param>
/// <param name="Skill">"Blacksmitting" / "Alchemy" / etc.</param>
/// <param name="Point">Skill level needed to craft it.</param>
/// <param name="Needs">Reagent itemIDs, with a count for each one.</param>
/// <param name="Scroll">Blueprint itemID consumed when crafting (0 = none).</param>
/// <param name="Crit">Critical recipe? (0/1).</param>
public record Recipe(int Id, int Product, int Made, string Skill, int Point,
                     IReadOnlyList<(int ItemId, int Count)> Needs,
                     int Scroll = 0, int Crit = 0);
