using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace AionDropTracker.Services;

/// <summary>
/// One row in the drop table: item id, name and count, plus the prices at record time.
/// </summary>
public class DropRow
{
    public int    ItemId { get; set; }
    public string Name   { get; set; } = "";
    public int    Count  { get; set; }
    public long   Listed { get; set; }    // market price snapshot at the time
    public long   Vendor { get; set; }
    /// <summary>
    /// Values the row at the current vendor price from the shared Prices, not at the Vendor
    /// snapshot stored in the row.
    /// </summary>
    [JsonIgnore] public long Total => Prices.Vendor(ItemId) * Count;

    internal static readonly Prices Prices = new();
}

/// <summary>
/// One tracked farming session: kills, xp, drops, kinah, sold items, run time and PvP results.
/// </summary>
public class FarmSession
{
    /// <summary>Server of the character who was farming.</summary>
    public int CharacterServer { get; set; }
    /// <summary>Soul item ids, loaded from the embedded vehicle_souls.txt.</summary>
    private static readonly Lazy<HashSet<int>> SoulIds = new(() =>
    {
        using var s = typeof(FarmSession).Assembly.GetManifestResourceStream("AionDropTracker.vehicle_souls.txt")!;
        using var r = new StreamReader(s);
        // Lines ending in \r still parse, because int.Parse's default style allows trailing
        // whitespace.
        return r.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(int.Parse).ToHashSet();
    });
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the range test is a single alternative. The resource is
    /// read once, on the first call.
    /// </summary>
    public static bool IsSoul(int id) => SoulIds.Value.Contains(id) || id >= 534660001 && id <= 534660999;

    public int Id { get; set; }
    public Guid SessionKey { get; set; } = Guid.NewGuid();   // stable across save/load (the list index is not)
    /// <summary>Character name.</summary>
    public string CharacterName { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int Seconds { get; set; }
    public long Experience { get; set; }                 // xp gained (total)
    public long Abyss { get; set; }                      // Abyss Points gained
    public long Kinah { get; set; }                      // kinah gained
    /// <summary>Kinah from selling items to an NPC: a kinah line within a few seconds after a sale line
    /// is the NPC sale; kinah without that marker counts as income (see Apply).</summary>
    public long Sold { get; set; }
    /// <summary>Aether used during the session.</summary>
    public long AetherUsed { get; set; }
    /// <summary>Seconds into the session at which looting began; LootSeconds counts from there.
    /// Zero = the whole session.</summary>
    public int LootFrom { get; set; }
    /// <summary>
    /// Clamped so that a LootFrom beyond Seconds yields 0 rather than a negative time.
    /// </summary>
    [JsonIgnore] public int LootSeconds => Math.Max(0, Seconds - LootFrom);
    /// <summary>Personal kills (you scored the kill) and party kills.</summary>
    public int PersonalKills { get; set; }
    public int PartyKills { get; set; }
    /// <summary>Deaths of your character. K/D = PersonalKills / Deaths.</summary>
    public int Deaths { get; set; }
    /// <summary>AP from personal and party kills.</summary>
    public long PersonalAp { get; set; }
    public long PartyAp { get; set; }
    /// <summary>AP from assists.</summary>
    public long AssistAp { get; set; }
    /// <summary>Kill streak: consecutive personal kills.</summary>
    public int Streak { get; set; }
    public int BestStreak { get; set; }
    [JsonIgnore] public long PvpAp => PersonalAp + PartyAp + AssistAp;
    /// <summary>
    /// For example, 7 kills and 2 deaths give "3.50".
    /// </summary>
    [JsonIgnore] public string Kd => Deaths > 0 ? ((double)PersonalKills / Deaths).ToString("0.00")
                                   : PersonalKills > 0 ? $"{PersonalKills:0.00}" : "0.00";   // no deaths yet - "3.00" beats "3 / 0"
    [JsonIgnore] public bool AnyPvp => PersonalKills > 0 || PartyKills > 0 || Deaths > 0 || PvpAp > 0;
    public string Location { get; set; } = Lang.L("cs195");
    public Dictionary<string, int> Kills { get; set; } = new();
    public Dictionary<string, int> Used  { get; set; } = new();     // pills, fruits...
    public Dictionary<int, int>    Made { get; set; } = new();      // crafted items, by item id
    public Dictionary<int, int>    Bought { get; set; } = new();    // purchased items, by item id
    public List<DropRow>        Drops { get; set; } = new();
    /// <summary>Looted items outside the drop table, by item and source.</summary>
    public List<LootRow> Loot { get; set; } = new();
    public List<string> Party { get; set; } = new();
    public List<string> PvpLog { get; set; } = new();
    public string Challenge { get; set; } = "";
    /// <summary>
    /// Not saved, so after a reload the first kinah line counts as income.
    /// </summary>
    [JsonIgnore] private DateTime SoldAt { get; set; } = DateTime.MinValue;   // when we last sold to an NPC (for attributing the Kinah)
    public void Apply(LogEvent what, ClientNames names, Prices prices, Func<string, bool>? isMonster = null)
    {
        switch (what.Kind)
        {
            case LogEventKind.Location:
                Location = what.Text;
                break;
            case LogEventKind.Kill:
                var name = what.ItemId > 0 ? names.NpcName(what.ItemId) ?? what.Text : what.Text;   // resolve the name by id when there is one
                if (isMonster == null || isMonster(name))
                    Kills[name] = Kills.GetValueOrDefault(name) + 1;   // pets/mounts don't clutter it
                // Kill xp is added even when the filter keeps the name out of Kills.
                Experience += what.Amount;
                break;
            case LogEventKind.Xp:
                // >= 1,000,000,000 is bogus - never a real reward
                if (what.Amount is > 0 and < 1_000_000_000) Experience += what.Amount;
                break;
            case LogEventKind.Sold:
                SoldAt = what.When; break;
            case LogEventKind.Kinah:
                // kinah right after a "Sold:" line = the NPC sale; otherwise (kill, quest, bounty...) = income.
                if ((what.When - SoldAt).TotalSeconds <= 6) Sold += what.Amount; else Kinah += what.Amount;
                break;
            case LogEventKind.Crafted:
                Made[what.ItemId] = Made.GetValueOrDefault(what.ItemId) + what.Count; break;
            case LogEventKind.Purchased:
                Bought[what.ItemId] = Bought.GetValueOrDefault(what.ItemId) + what.Count; break;
            case LogEventKind.Deleted:
                var dr = Drops.FirstOrDefault(d => d.Name.Equals(what.Text, StringComparison.OrdinalIgnoreCase));
                // Matches the first row by name, ignoring case. The row is removed once its count
                // reaches zero or below, so no negative counts stay in the table.
                if (dr != null) { dr.Count -= what.Count; if (dr.Count <= 0) Drops.Remove(dr); }
                break;
            case LogEventKind.Ap:
                Abyss += what.Amount; break;
            // Looted events that fail this guard match no case and change nothing.
            case LogEventKind.Looted when what.ItemId > 0 && what.Count > 0 && what.Text.Length > 0:
                // The item still gets its own loot row below, besides raising Abyss by its count.
                if (what.ItemId == 930100003) Abyss += what.Count;   // this item counts as Abyss Points
                var lo = Loot.FirstOrDefault(l => l.ItemId == what.ItemId && l.Source == what.Text);
                if (lo != null) lo.Count += what.Count; else Loot.Add(new LootRow { ItemId = what.ItemId, Source = what.Text, Count = what.Count });
                break;
            case LogEventKind.UsedItem:
                Used[what.Text] = Used.GetValueOrDefault(what.Text) + what.Count; break;
            case LogEventKind.PickedUp:
            case LogEventKind.Drop:
                if (what.ItemId is not (930100001 or 930100031) && what.ItemId > 0 && what.Count > 0)   // these two ids aren't drops, and no item id = no row
                {
                    var row = Drops.FirstOrDefault(d => d.ItemId == what.ItemId);
                    if (row != null) row.Count += what.Count;
                    else Drops.Add(new DropRow { ItemId = what.ItemId, Name = names.ItemName(what.ItemId) ?? Lang.L("cs386", what.ItemId), Count = what.Count,
                                 Listed = prices.Listed(what.ItemId), Vendor = prices.Vendor(what.ItemId) });
                }
                break;
        }
    }
    /// <summary>A total scaled to one hour of the session.</summary>
    public long PerHour(long total) => Seconds > 0 ? (long)(total / (double)Seconds * 3600) : 0;
    [JsonIgnore] public int KillCount => Kills.Values.Sum();
    [JsonIgnore] public int DropCount => Drops.Sum(d => d.Count);
    [JsonIgnore] public int SoulCount => Drops.Where(d => IsSoul(d.ItemId)).Sum(d => d.Count);
    /// <summary>Currency items (ids 930100xxx).</summary>
    public static bool IsCurrency(int id) => id / 1000 == 930100;
    /// <summary>Loot that counts as a valuable: no currency, no souls, and not the 4660/4760 id groups.</summary>
    public static bool IsLootItem(int id) => !IsCurrency(id) && !IsSoul(id) && id / 1000 % 10000 is not (4660 or 4760);
    /// <summary>Looted valuables to show on the drops tab.</summary>
    [JsonIgnore] public IEnumerable<LootRow> LootItems => Loot.Where(l => IsLootItem(l.ItemId));
    /// <summary>Valuation of one item; defaults to the vendor price.</summary>
    public static Func<int, long> ValueOf { get; set; } = id => DropRow.Prices.Vendor(id);
    /// <summary>
    /// As soon as any valuable loot row exists, the drop table is left out of the total entirely.
    /// Otherwise the drop rows are summed.
    /// </summary>
    [JsonIgnore] public long VendorTotal => LootItems.Any() ? LootItems.Sum(l => ValueOf(l.ItemId) * l.Count)
                                          : Drops.Sum(d => d.Total);    // no loot rows: keep the drop-table sum
    /// <summary>Item value + kinah = total profit this session (kinah valued at 1:1).</summary>
    [JsonIgnore] public long Profit => Kinah + VendorTotal;
    /// <summary>Nothing recorded: no kills, drops, xp, kinah, AP, items used, crafting, buying, aether, PvP or loot.</summary>
    [JsonIgnore] public bool Empty => KillCount == 0 && Drops.Count == 0 && Kinah == 0 && Sold == 0 && Experience == 0 && Abyss == 0
        && Used.Count == 0 && Made.Count == 0 && Bought.Count == 0 && AetherUsed == 0 && !AnyPvp && Loot.Count == 0;
}
