/*
 * Adds value on top of the pet catalog: it loads a bonus and reward catalog embedded in the
 * assembly and computes summed family stat bonuses, next collection milestones, the best zones to
 * farm, localized stat and count labels, and a throttle window check. All results come from soul
 * counts supplied by the caller as a function from pet id to souls, turned into levels by
 * PetKnowledge.Progress. The catalog is read once and shared by every later call. SelfTest runs
 * these methods against the real catalog and throws on the first broken rule.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services;

// Value on top of the collected pet foundation: family passive bonuses,
// collection milestones, species/title progress, and likely next zones. A pet
// contributes to the bonuses only once it has reached a level.
internal static class PetValue
{
  /// <summary>
  /// Case-insensitive matching lets the embedded JSON use any casing for property names.
  /// </summary>
  static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
  /// <summary>
  /// Lazy builds the catalog on first access. A missing resource or a null result throws
  /// InvalidDataException, and with the default Lazy mode that exception is cached and rethrown on
  /// every later access.
  /// </summary>
  static readonly Lazy<PetValueCatalog> Catalog = new(() =>
  {
    using var s = typeof(PetValue).Assembly.GetManifestResourceStream("AionDropTracker.pets-value.json")
      ?? throw new InvalidDataException("Pet value catalog missing");
    return JsonSerializer.Deserialize<PetValueCatalog>(s, Json) ?? throw new InvalidDataException("Invalid pet value catalog");
  });

  internal static PetValueCatalog Data => Catalog.Value;
  internal static PetValueCatalog Load() => Data;

  /// <summary>
  /// Counts pets with a positive Need and at least 5 souls. A pet with Need 0 is never counted;
  /// with the test souls 5, 30, 105, 105, 105 and the fifth pet at Need 0, the result is 4.
  /// </summary>
  internal static int SpeciesCount(this IEnumerable<PetDefinition> pets, Func<int, int> souls)
    => pets.Count(p => p.Need > 0 && souls(p.Id) >= 5);

  /// <summary>
  /// Sums bonuses across pets by stat name. Each pet adds only the row for its exact current level,
  /// so a higher level replaces the lower rows instead of stacking on them.
  /// </summary>
  internal static Dictionary<string, int> TotalBonus(this IEnumerable<PetDefinition> pets,
    Func<int, int> souls, PetValueCatalog values)
  {
    // Family ids are matched to pet types ignoring case. Two ids that differ only in case make
    // ToDictionary throw.
    var fam = values.Families.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
    var bonus = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    foreach (var p in pets)
    {
      // Level 0 means the pet is still locked, so it adds nothing.
      var lv = PetKnowledge.Progress(souls(p.Id)).Level;
      if (lv == 0 || !fam.TryGetValue(p.Type, out var f)
        // Special pets contribute no family bonus.
        || p.Type.Equals("Special", StringComparison.OrdinalIgnoreCase)) continue;
      // A level with no row in the family table adds nothing.
      var table = f.Levels.FirstOrDefault(l => l.Level == lv);
      if (table == null) continue;
      // Only two-element entries of a string name and an Int32 value count. Any other shape is
      // skipped without error.
      foreach (var x in table.Raw)
        if (x.Length == 2 && x[0].ValueKind == JsonValueKind.String && x[1].TryGetInt32(out var v)) { var stat = x[0].GetString()!; bonus[stat] = bonus.GetValueOrDefault(stat) + v; }
    }
    return bonus;
  }

  /// <summary>
  /// Stat keys missing from the map are passed to Lang.L unchanged as their own key.
  /// </summary>
  internal static string FormatStat(string stat, int raw, string language)
  {
    var name = Lang.L(stat switch
    {
      "HPMax" => "petStatHp", "SPMax" => "petStatStamina", "VehicleSprintCost" => "petStatMountSprint",
      "Critical" => "petStatCritical", "CriticalResist" => "petStatCriticalResist",
      "GroundVehicleSpeed" => "petStatGroundSpeed", "Accuracy" => "petStatAccuracy", "Evasion" => "petStatEvasion",
      "STR" => "petStatMight", "DEX" => "petStatDexterity", "AGI" => "petStatPrecision", "CON" => "petStatConstitution",
      _ => stat });
    // Stamina and sprint cost are stored in hundredths.
    if (stat == "SPMax") return $"{name} +{raw / 100}";
    // Dividing by 100d keeps one decimal: a raw 10 gives "−0.1%" for "en" (en-GB) and "−0,1%" for
    // any other language (ru-RU). The SPMax branch above uses integer division, so 950 would show
    // +9.
    if (stat == "VehicleSprintCost") return $"{name} −{(raw / 100d).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo(language == "en" ? "en-GB" : "ru-RU"))}%";
    return $"{name} +{raw}";
  }

  /// <summary>
  /// Returns the reward with the smallest Count strictly above count, or null once every reward is
  /// reached; the test expects 10 after 7.
  /// </summary>
  internal static PetCollectionReward? NextReward(int count, PetCollectionReward[] rewards)
    => rewards.Where(x => x.Count > count).OrderBy(x => x.Count).FirstOrDefault();

  /// <summary>
  /// Works like NextReward on Need. Titles whose Need equals count are already earned and are
  /// skipped.
  /// </summary>
  internal static PetSpeciesTitle? NextTitle(int count, PetSpeciesTitle[] titles)
    => titles.Where(x => x.Need > count).OrderBy(x => x.Need).FirstOrDefault();

  /// <summary>
  /// Pets at level 3 or higher are dropped. Null NPC lookups are ignored. A pet is listed once in
  /// each distinct zone reached through its NPCs' maps. Zone ties go to fewer souls to unlock, then
  /// zone name, and only three zones are returned.
  /// </summary>
  internal static PetPlanZone[] Plan(this IEnumerable<PetDefinition> pets, Func<int, int> souls,
    Func<int, PetNpc?> npc, PetCollectionReward[] rewards)
  {
    // Zones with the most remaining pets come first. Within a zone, locked pets
    // at most two souls from unlocking are listed first, then other locked pets,
    // then pets that still have levels to gain.
    return pets.Select(p => (p, pr: PetKnowledge.Progress(souls(p.Id))))
      .Where(x => x.pr.Level < 3)
      .SelectMany(x => x.p.Npcs.Select(npc).Where(n => n != null).SelectMany(n => n!.Maps).Distinct()
        .Select(zone => (x.p, level: x.pr.Level, need: x.pr.Remaining, zone)))
      .ToArray()
      .GroupBy(x => x.zone)
      .Select(group =>
      {
        // In the test, pet 11 with 4 souls and pet 10 with 3 both rank 0 while locked, and the
        // lower need puts 11 before 10.
        var byZone = group.OrderBy(x => x.level == 0 && x.need <= 2 ? 0 : x.level == 0 ? 1 : 2)
            .ThenBy(x => x.need).ThenBy(x => x.p.Ru, StringComparer.CurrentCultureIgnoreCase)
          .Select(x => new PetPlanPet(x.p, x.need, x.level, group.Key)).ToArray();
        // Only locked pets in a zone give its new-species count and its total souls to unlock;
        // pets that are only leveling are left out.
        var candidates = byZone.Where(x => x.Level == 0).ToArray();
        return new PetPlanZone(group.Key, byZone, candidates.Length, candidates.Sum(x => x.RemainingSouls));
      })
      .OrderByDescending(x => x.Pets.Length).ThenBy(x => x.SoulsToUnlock).ThenBy(x => x.Zone, StringComparer.CurrentCultureIgnoreCase)
      .Take(3).ToArray();
  }

  /// <summary>
  /// Without pro the caller gets an empty array, not the pets.
  /// </summary>
  internal static PetDefinition[] VisiblePetData(bool pro, IEnumerable<PetDefinition> pets)
    => pro ? pets.ToArray() : [];

  // A handled batch may raise multiple levels. Every pet whose level increased
  // is selected.
  internal static int[] NewlyLeveled(IEnumerable<PetDefinition> pets, Func<int, int> before, Func<int, int> after)
    => pets.Where(p => PetKnowledge.Progress(after(p.Id)).Level > PetKnowledge.Progress(before(p.Id)).Level)
      .Select(p => p.Id).ToArray();

  /// <summary>
  /// A current time earlier than previous never throttles, so a clock that goes backwards lets the
  /// next event through.
  /// </summary>
  internal static bool ShouldThrottle(DateTime previous, DateTime current, TimeSpan window)
    => current >= previous && current - previous < window;

  // English uses simple plurals; Russian picks the singular, the genitive
  // singular for 2–4 and the genitive plural otherwise.
  internal static string CountLabel(int count, string kind, string language)
  {
    // "species" stays the same in both forms. An unknown kind is returned unchanged in either
    // language.
    if (language == "en")
      return (kind, count) switch
      {
        ("species", 1) => "species", ("species", _) => "species",
        ("pets", 1) => "pet", ("pets", _) => "pets",
        ("souls", 1) => "soul", ("souls", _) => "souls", _ => kind
      };
    // Taking the value mod 100 first sends 11–14 to the plural. For example, 21 takes form 0, 22
    // form 1, and 11 and 25 form 2.
    var n = Math.Abs(count) % 100; var one = n % 10;
    var form = n is >= 11 and <= 14 ? 2 : one == 1 ? 0 : one is >= 2 and <= 4 ? 1 : 2;
    return kind switch
    {
      "species" => new[] { "вид", "вида", "видов" }[form],
      "pets" => new[] { "питомец", "питомца", "питомцев" }[form],
      "souls" => new[] { "душа", "души", "душ" }[form],
      _ => kind
    };
  }

  /// <summary>
  /// The English text picks a singular or plural for each count, for example "1 pet · 1 soul".
  /// </summary>
  internal static string PlanSummary(int pets, int souls, int species, string language)
  {
    if (language == "en")
      return $"{pets} {CountLabel(pets, "pets", language)} · {souls} {CountLabel(souls, "souls", language)} to {species} new {CountLabel(species, "species", language)}";
    return $"{pets} {CountLabel(pets, "pets", language)} · {souls} {CountLabel(souls, "souls", language)} до {species} новых видов";
  }

  /// <summary>
  /// Each check throws InvalidOperationException with its message on failure. The console line is
  /// printed only when all checks pass.
  /// </summary>
  internal static void SelfTest()
  {
    static void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
    var catalog = Load();
    // Single throws unless exactly one family has the id "Trans", matched by case here.
    var trans = catalog.Families.Single(x => x.Id == "Trans");
    // Checks both the catalog rows and their Russian formatting, so a changed catalog value also
    // fails.
    Require(trans.Levels.SelectMany(x => x.Raw).Where(x => x[0].GetString() == "VehicleSprintCost").Select(x => x[1].GetInt32()).SequenceEqual([10, 20, 30])
      && trans.Levels.SelectMany(x => x.Raw).Where(x => x[0].GetString() == "VehicleSprintCost").Select(x => FormatStat("VehicleSprintCost", x[1].GetInt32(), "ru").Split(' ').Last()).SequenceEqual(["−0,1%", "−0,2%", "−0,3%"]),
      "Trans family VehicleSprintCost table/format failed");
    // The fifth pet is a Special pet with Need 0, so it must add no bonus and is not counted as a
    // species.
    var pets = new[] { new PetDefinition(1,1,"A","A","Intellect","Type","Cogni","",5,[]), new PetDefinition(2,2,"B","B","Intellect","Type","Cogni","",5,[]), new PetDefinition(3,3,"C","C","Intellect","Type","Cogni","",5,[]), new PetDefinition(4,4,"D","D","Nature","Type","Natura","",5,[]), new PetDefinition(5,5,"E","E","Special","Type","Special","",0,[]) };
    var levels = new[] { 5, 30, 105, 105, 105 };
    // Soul counts are indexed by id minus one.
    var bonus = pets.TotalBonus(id => levels[id - 1], catalog);
    // The expected totals are fixed by the embedded catalog, and no Trans-family pet is present,
    // so VehicleSprintCost must be absent.
    Require(bonus["HPMax"] == 60 && bonus["Critical"] == 3 && bonus["STR"] == 1 && bonus["SPMax"] == 900
      && !bonus.ContainsKey("VehicleSprintCost") && FormatStat("SPMax", bonus["SPMax"], "ru") == Lang.L("petStatStamina") + " +9", "Pet family bonus replacement/Special rules failed");
    Require(NextReward(7, catalog.Collection)?.Count == 10 && NextTitle(24, catalog.SpeciesTitles)?.Need == 30, "Collection reward/title progress failed");
    // The stub NPC resolver puts NPC 102 in zone-b and every other NPC in zone-a.
    var planned = Plan(new[] { new PetDefinition(10,10,"2 left","2 left","Intellect","","","",5,[100]), new PetDefinition(11,11,"1 left","1 left","Intellect","","","",5,[101]), new PetDefinition(12,12,"level","level","Intellect","","","",5,[102]) },
      id => id is 10 ? 3 : id is 11 ? 4 : 10, id => new PetNpc(id,"","",1,[id == 102 ? "zone-b" : "zone-a"],"",[]),
      catalog.Collection);
    Require(planned[0].Zone == "zone-a" && planned[0].Pets.Select(x => x.Pet.Id).SequenceEqual([11, 10])
      && planned[0].SoulsToUnlock == 3 && planned[0].NewSpecies == 2, "Zone grouping/unlock-first ranking failed");
    // The test requires that the first toast returns false and is shown at once, later toasts
    // within the window return true and are merged, and the flush time stays three seconds after
    // the first toast.
    var throttle = new PetSoulToastThrottle();
    var start = DateTime.UnixEpoch;
    var outcomes = new[] { throttle.Add(1,"A",1,5,start), throttle.Add(1,"A",2,5,start.AddSeconds(1)), throttle.Add(2,"B",3,5,start.AddSeconds(2)), throttle.Add(2,"B",4,5,start.AddMilliseconds(2900)) };
    if (!outcomes[0] && outcomes.Skip(1).All(x => x) && throttle.FlushAt == start.AddSeconds(3)
      && throttle.Flush() is { } merged && merged == string.Join(" · ", [Lang.L("petSoulEntry","A",2,5,3), Lang.L("petSoulEntry","B",4,5,1)])
      && !throttle.Add(3,"C",1,5,start.AddSeconds(4)))
    {
      // These adds come after a flush, so the window restarts at 4 s. A later add must not push
      // the flush past 7 s.
      throttle.Add(4,"D",2,5,start.AddSeconds(4));
      throttle.Add(5,"E",3,5,start.AddSeconds(5));
      Require(throttle.FlushAt == start.AddSeconds(7), "Soul toast flush time must be fixed from the first toast");
    }
    else Require(false, "Fixed-window first-immediate/merged soul throttle failed");
    var counts = new[] { 1, 2, 5, 11, 21, 22, 25 };
    Require(counts.Select(n => CountLabel(n, "species", "ru")).SequenceEqual(["вид", "вида", "видов", "видов", "вид", "вида", "видов"])
      && counts.Select(n => CountLabel(n, "pets", "ru")).SequenceEqual(["питомец", "питомца", "питомцев", "питомцев", "питомец", "питомца", "питомцев"])
      && counts.Select(n => CountLabel(n, "souls", "ru")).SequenceEqual(["душа", "души", "душ", "душ", "душа", "души", "душ"])
      && CountLabel(1, "species", "en") == "species" && CountLabel(1, "pets", "en") == "pet" && CountLabel(2, "pets", "en") == "pets"
      && CountLabel(1, "souls", "en") == "soul" && CountLabel(2, "souls", "en") == "souls", "Pet RU/EN count plurals failed");
    Require(FormatStat("VehicleSprintCost", 10, "ru").EndsWith("−0,1%", StringComparison.Ordinal) && FormatStat("VehicleSprintCost", 10, "en").EndsWith("−0.1%", StringComparison.Ordinal)
      && new[]{10,20,30}.Select(x => FormatStat("VehicleSprintCost", x, "ru").Split(' ').Last()).SequenceEqual(["−0,1%","−0,2%","−0,3%"]), "VehicleSprintCost conversion/format failed");
    Require(PlanSummary(6, 38, 3, "ru") == "6 питомцев · 38 душ до 3 новых видов"
      && PlanSummary(6, 38, 3, "en") == "6 pets · 38 souls to 3 new species", "Plan summary must count pets and souls");
    // A second throttle on current UTC time checks that a repeat for the same pet keeps only its
    // latest count in the merged text.
    var frozen = new PetSoulToastThrottle();
    var utc = DateTime.UtcNow;
    frozen.Add(1, "A", 2, 5, utc);
    var extensionStarted = frozen.Add(1, "A", 4, 5, utc.AddSeconds(2));
    Require(SpeciesCount(pets, id => levels[id - 1]) == 4 && VisiblePetData(false, pets).Length == 0 && VisiblePetData(true, pets).Length == pets.Length
      && extensionStarted && frozen.Flush() == Lang.L("petSoulEntry", "A", 4, 5, 1), "Free teaser or soul toast throttle rule failed");

    // Each of the three pets crosses a level in one batch, and each must be returned.
    var batchBefore = new Dictionary<int, int> { [1] = 0, [2] = 4, [3] = 29 };
    var batchAfter = new Dictionary<int, int> { [1] = 5, [2] = 30, [3] = 30 };
    Require(NewlyLeveled(pets, id => batchBefore.GetValueOrDefault(id), id => batchAfter.GetValueOrDefault(id)).AsSpan().SequenceEqual([1,2,3]),
      "Every pet leveled in an applied event batch must be selected for its own toast");
    Console.WriteLine("Pet PRO value self-tests PASSED: replace-level sums, rewards/title progress, zone grouping/unlock order, throttle, and free teaser gate");
  }
}
