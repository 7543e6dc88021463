namespace AionDropTracker.Services;

using System.Text.Json;
using AionDropTracker.Services.Packets;

/// <summary>The Black Cloud store: each tab holds a limited stock of pets and NPC skins until the server refreshes it.
/// Each lot is judged against what the account already has: which pet, how far it is from the next stage, and whether a
/// skin is missing or completes its set.
///
/// With classic mouse control the window shows for two minutes after the tab opens; otherwise it follows the game
/// cursor. Esc or moving hides it at once, and a purchase shows it again.</summary>
internal sealed class BlackMarket
{
    /// <summary>How long the window stays with classic mouse control, counted from when the tab opened.</summary>
    internal static readonly TimeSpan ShowFor = TimeSpan.FromMinutes(2);
    internal event Action? Changed;
    /// <summary>
    /// Holds the OpenedAt of the stock that was dismissed, not the moment of dismissal, so any new
    /// OpenedAt from a fresh stock or a purchase no longer matches and shows the window again.
    /// </summary>
    internal DateTimeOffset? DismissedAt { get; private set; }

    /// <summary>Every NPC skin the account already has, as last reported by the server; kept in the skins file between runs.</summary>
    internal HashSet<int>? OwnedSkins { get; private set; }

    private readonly string? _skinsFile;
    /// <summary>
    /// One stock per tab, and a newer stock for the same tab replaces the older one; always
    /// accessed under its lock.
    /// </summary>
    private readonly Dictionary<byte, Stock> _tabs = [];

    internal BlackMarket(string? skinsFile = null)
    {
        _skinsFile = skinsFile;
        try
        {
            // A missing or unreadable file leaves OwnedSkins null, meaning ownership is unknown
            // rather than nothing owned.
            if (skinsFile is not null && File.Exists(skinsFile))
                OwnedSkins = JsonSerializer.Deserialize<HashSet<int>>(File.ReadAllText(skinsFile));
        }
        catch { /* an unreadable skins file only leaves ownership unknown until the server reports it */ }
    }

    /// <summary>The server's list of owned skins: replaces the known set, then saves it.</summary>
    internal void SkinsSeen(int[] skins)
    {
        // Duplicate ids from the server collapse into one.
        HashSet<int> set = [];
        foreach (int skin in skins) set.Add(skin);
        OwnedSkins = set;
        try
        {
            if (_skinsFile is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_skinsFile)!);
                File.WriteAllText(_skinsFile, JsonSerializer.Serialize(OwnedSkins));
            }
        }
        catch { /* a lost store-owned skin just gets offered again */ }
        // Raised even when saving failed, since the in-memory set is already current.
        Changed?.Invoke();
    }

    /// <summary>An NPC skin item is owned when every skin it grants is owned; its set counts how many of the set's skins are
    /// owned. Null while ownership or the item is unknown.</summary>
    internal static SkinState? SkinFor(int item, IReadOnlySet<int>? owned)
    {
        if (owned is null || !Skins.Value.Items.TryGetValue(item, out var skins)) return null;
        // The set is found by the item's first skin only, while ownership needs all of its skins.
        var set = Skins.Value.Sets.FirstOrDefault(s => s.Contains(skins[0]));
        return new SkinState(skins.All(owned.Contains), set is null ? 0 : set.Count(owned.Contains), set?.Length ?? 0);
    }

    internal void Observe(BlackMarketReader.Tab tab, DateTimeOffset now)
    {
        lock (_tabs) _tabs[tab.Category] = new Stock(tab.Category, DateTimeOffset.FromUnixTimeMilliseconds(tab.RefreshAtMs), now, tab.Entries);
        Changed?.Invoke();
    }

    /// <summary>The server says so when a purchase succeeds — no fresh stock packet comes, so the slot is marked off locally.</summary>
    internal void Purchased(byte tab, int slot, DateTimeOffset? now = null)
    {
        lock (_tabs)
        {
            if (!_tabs.TryGetValue(tab, out var s)) return;
            // Resetting OpenedAt clears the dismissal and restarts the classic two-minute window,
            // so a purchase shows the window again; other slots keep their state.
            _tabs[tab] = s with { Entries = s.Entries.Select(x => x.Slot == slot ? x with { SoldOut = true } : x).ToArray(), OpenedAt = now ?? DateTimeOffset.UtcNow };
        }
        Changed?.Invoke();
    }

    /// <summary>The tab whose stock window is still running; earlier windows have refreshed away, so no stale box shows.</summary>
    internal Stock? Current(DateTimeOffset now)
    {
        lock (_tabs)
        {
            // Expired tabs are dropped for good; of the rest, the most recently opened or
            // bought-from tab wins.
            foreach (var k in _tabs.Where(x => x.Value.RefreshAt <= now).Select(x => x.Key).ToArray()) _tabs.Remove(k);
            return _tabs.Values.OrderByDescending(x => x.OpenedAt).FirstOrDefault();
        }
    }

    /// <summary>The open window: this tab's current stock, unless it was dismissed.</summary>
    internal Stock? Live(DateTimeOffset now)
    {
        var s = Current(now);
        // Matching on OpenedAt keeps a dismissed stock hidden until Observe or Purchased gives it
        // a new opening time.
        return s is not null && DismissedAt != s.OpenedAt ? s : null;
    }

    private bool _cursorShown;
    /// <summary>Whether the window shows: with classic control for two minutes after the tab opens, otherwise unless the
    /// game cursor is hidden. Esc/WASD, or the cursor going away after it was up, dismisses it. An unknown cursor keeps the
    /// previous state, so another app in front can't close it.</summary>
    internal bool Open(DateTimeOffset now, bool? gameCursorVisible, bool closeKey = false, bool classic = false)
    {
        var s = Live(now);
        if (s is null)
        {
            // With nothing live the cursor memory starts fresh for the next stock.
            _cursorShown = false;
            return false;
        }

        // A hidden cursor only dismisses after it was seen up for this stock; a hidden cursor
        // before that just keeps the window closed, so entering the tab with the mouse still
        // hidden does not throw the stock away.
        if (closeKey || (!classic && gameCursorVisible is false && _cursorShown))
        {
            DismissedAt = s.OpenedAt;
            _cursorShown = false;
            return false;
        }

        // Null leaves the remembered cursor state alone, so another app in front neither opens nor
        // closes the window.
        if (gameCursorVisible is not null) _cursorShown = gameCursorVisible.Value;
        // Classic example: opened at 20:53:31, shown until 20:55:31 whatever the cursor does.
        return classic ? now - s.OpenedAt < ShowFor : gameCursorVisible is not false;
    }

    /// <summary>The store's names for its tabs: Special 201, NPC Skins 203, Pets 204; any other tab gets its number.</summary>
    internal static string TabName(byte tab) => tab switch
    {
        201 => Lang.L("bmTabSpecial"),
        203 => Lang.L("bmTabSkins"),
        204 => Lang.L("bmTabPets"),
        _ => Lang.L("bmTabOther", tab),
    };

    /// <summary>How often <paramref name="item"/> was seen at <paramref name="tab"/> out of every stock seen at that tab;
    /// 0 while the tab's stock count or the item is unknown.</summary>
    internal static double Chance(byte tab, int item)
    {
        int total = Rates.Value.Stocks.GetValueOrDefault(tab);
        // Example: an item seen in 3 of 12 stocks of a tab gives 0.25.
        return total <= 0 || !Rates.Value.Seen.TryGetValue(item, out var tabs) ? 0 : (double)tabs.GetValueOrDefault(tab) / total;
    }

    /// <summary>In how many NPCs a pet exists: the store data's reading first, the embedded spawn table else; −1 while
    /// nobody knows.</summary>
    internal static int SpawnsOf(int pet) => Rates.Value.Spawns.TryGetValue(pet, out var bundle) ? bundle : PetSpawns.Value.GetValueOrDefault(pet, -1);

    internal static Row[] Rows(Stock stock, ClientNames names, PetKnowledge pets, IReadOnlySet<int>? ownedSkins = null) => stock.Entries.OrderBy(x => x.Slot).Select(g =>
    {
        var pet = PetFor(g.Item, names, pets);
        // Skins are checked only for items that are not pets; with ownership unknown the item
        // falls through to the pet path with no pet.
        var skin = pet is null ? SkinFor(g.Item, ownedSkins) : null;
        if (skin is not null)
        {
            var skinVerdict = skin.Owned || g.SoldOut ? Verdict.None
                : skin.SetTotal > 0 && skin.SetOwned + 1 >= skin.SetTotal ? Verdict.CompletesSet : Verdict.Missing;
            // Price 70000 against base 100000 gives 30; no base price gives 0, and a price above
            // base gives a negative number.
            int skinDiscount = g.BasePrice > 0 ? (int)Math.Round(100 * (1 - (double)g.Price / g.BasePrice)) : 0;
            return new Row(g, names.ItemName(g.Item) ?? $"#{g.Item}", skinDiscount, null, 0, skin.Owned, false, skinVerdict, skin);
        }

        int souls = pet is null ? 0 : pets.Get(pet.Id).Souls;
        var (stage, _, _, left) = PetKnowledge.Progress(souls);
        var maxed = pet is not null && stage >= 3;
        // −1 when unknown or not a pet, which keeps it out of the 0–8 range.
        int spawns = pet is null ? -1 : SpawnsOf(pet.Id);
        bool dungeonOnly = pet is not null && pets.DungeonOnly(pet);
        // Dungeon-only wins over shop-only, so a pet is never both.
        var shopOnly = pet is not null && !dungeonOnly && (PetCollectionPage.BlackCloudOnly.Contains(pet.Id) || pet.Npcs.Length == 0 || spawns == 0);
        // Order matters: sold-out or maxed lots get nothing; stage 2 or more on a pet that is
        // shop-only, dungeon-only or in at most 8 NPCs is Recommended before Unlock is considered;
        // LevelUp only when what is left to the next stage is at most 5 per unit bought.
        var verdict = pet is null || g.SoldOut || maxed ? Verdict.None
                : g.Stage >= 2 && (shopOnly || dungeonOnly || (spawns is >= 0 and <= 8)) ? Verdict.Recommended
                : stage == 0 ? Verdict.Unlock
                : left <= 5L * g.Quantity ? Verdict.LevelUp
                : Verdict.None;
        int discount = g.BasePrice > 0 ? (int)Math.Round(100 * (1 - (double)g.Price / g.BasePrice)) : 0;
        string name = names.ItemName(g.Item) ?? $"#{g.Item}";
        return new Row(g, name, discount, pet, souls, maxed, shopOnly, verdict, null, spawns, dungeonOnly);
    }).ToArray();

    /// <summary>Pets by their Russian name and by their icon, built on first use.</summary>
    private static Dictionary<string, PetDefinition>? _byName, _byIcon;

    /// <summary>The pet a store item holds: found by the Russian item name after its pet prefix, else by the item's icon.</summary>
    internal static PetDefinition? PetFor(int item, ClientNames names, PetKnowledge pets)
    {
        // Built once from the first catalog passed in; later calls reuse it whatever PetKnowledge
        // they get. On duplicate names or icons the first pet wins, and icons match
        // case-insensitively.
        _byName ??= pets.Catalog.Pets.Where(p => p.Ru != "").DistinctBy(p => p.Ru).ToDictionary(p => p.Ru);
        _byIcon ??= pets.Catalog.Pets.Where(p => p.Icon != "").DistinctBy(p => p.Icon, StringComparer.OrdinalIgnoreCase).ToDictionary(p => p.Icon, StringComparer.OrdinalIgnoreCase);
        var caption = names.RussianItemName(item);
        const string prefix = "Питомец:";
        // Without the Russian pet prefix the item is never a pet, even if its icon matches one.
        if (caption is null || !caption.StartsWith(prefix)) return null;
        return _byName.GetValueOrDefault(caption[prefix.Length..].Trim()) ?? _byIcon.GetValueOrDefault(names.IconName(item));
    }

    /// <summary>
    /// Base price is always 100000 and quantity 1, so a price of 70000 reads as a 30 % discount.
    /// </summary>
    internal static BlackMarketReader.Goods TestGoods(int slot, int item, byte stage, long price, bool sold = false) => new(slot, item, 1, stage, 93, 100000, price, true, sold);

    /// <summary>Checks showing and hiding the window, purchase marking, refresh expiry, the pet verdicts and skin ownership;
    /// throws on the first failure.</summary>
    internal static void SelfTest()
    {
        BlackMarket market = new();
        var t0 = DateTimeOffset.Parse("2026-10-26T20:53:31Z");
        // The refresh at 21:00 is 6 min 29 s after t0, which is why the tab is gone at seven
        // minutes.
        market.Observe(new BlackMarketReader.Tab(204, [TestGoods(220022, 534760026, 2, 70000), TestGoods(220060, 534760188, 3, 50000)], DateTimeOffset.Parse("2026-10-26T21:00:00Z").ToUnixTimeMilliseconds(), 0), t0);
        if (!market.Open(t0.AddSeconds(1), true)
            || !market.Open(t0.AddSeconds(2), null) || !market.Open(t0.AddSeconds(3), true))
            throw new Exception("Black market not shown while the game cursor is up (another app in front must not close it)");
        // Only leaving the shop closes it — at once, not only after the two-minute window comes out.
        if (market.Open(t0.AddSeconds(3.1), false))
            throw new Exception("Leaving the shop did not hide the Black Cloud at once");
        // Once closed, the cursor showing again must not reopen the same stock.
        if (market.Open(t0.AddSeconds(10), true) || market.Open(t0.AddSeconds(40), true))
            throw new Exception("Alt in the world or the shop on another section (Atelier) showed the closed Black Cloud tab again");
        // The same stock observed again gets a new OpenedAt, which lifts the earlier dismissal.
        market.Observe(new BlackMarketReader.Tab(204, [TestGoods(220022, 534760026, 2, 70000), TestGoods(220060, 534760188, 3, 50000)], DateTimeOffset.Parse("2026-10-26T21:00:00Z").ToUnixTimeMilliseconds(), 0), t0.AddSeconds(50));
        // Entering the tab: closed at once while the mouse stays hidden, opened only once the cursor is free.
        if (market.Open(t0.AddSeconds(50.05), false) || !market.Open(t0.AddSeconds(50.1), true))
            throw new Exception("Opening the Black Cloud tab again did not show it");
        // Esc / movement hides it at once.
        if (market.Open(t0.AddSeconds(52), true, closeKey: true) || market.Open(t0.AddSeconds(53), true))
            throw new Exception("Esc / WASD did not close the Black Cloud");
        market.Purchased(204, 220022, t0.AddSeconds(54));
        if (!market.Open(t0.AddSeconds(54.1), true))
            throw new Exception("A purchase did not show the Black Cloud again");

        // Classic mouse control: shows from open for two minutes whatever the cursor does.
        BlackMarket classicMarket = new();
        classicMarket.Observe(new BlackMarketReader.Tab(204, [TestGoods(1, 534760026, 2, 70000)], t0.AddMinutes(30).ToUnixTimeMilliseconds(), 0), t0);
        if (!classicMarket.Open(t0.AddSeconds(1), true, classic: true)
            || !classicMarket.Open(t0.AddSeconds(2), false, classic: true)
            || classicMarket.Open(t0.AddMinutes(2.1), true, classic: true))
            throw new Exception("Classic control: the Black Cloud must show for two minutes whatever the cursor does");

        // Uses the real clock for OpenedAt; Current only checks RefreshAt, so the checks below
        // still hold.
        market.Purchased(204, 220060);
        // Entries keep their order, so index 1 is slot 220060.
        if (!market.Current(t0.AddMinutes(1))!.Entries[1].SoldOut) throw new Exception("Purchase did not mark the slot");
        if (market.Current(t0.AddMinutes(7)) is not null) throw new Exception("Refreshed tab kept");

        // The pet rows: named pet box is found, discount computed, each knowledge state judged.
        PetKnowledge k = new(null, false, false);
        Stock shop = new(204, t0.AddMinutes(6), t0, [TestGoods(1, 534760026, 2, 70000)]);
        var names = new ClientNames();
        var pet = PetFor(534760026, names, k) ?? throw new Exception("Black market pet item not mapped by name");
        var black = PetFor(534760188, names, k);
        if (black is not null && names.RussianItemName(534760188)?.EndsWith(black.Ru) is not true)
            throw new Exception("Black market pet mapped to a wrong pet");
        k.Set(pet.Id, 0);
        var row = Rows(shop, names, k)[0];
        if (row.Pet?.Id != pet.Id || row.Discount != 30 || row.Verdict is not (Verdict.Unlock or Verdict.Recommended))
            throw new Exception("Black market pet row not mapped");
        k.Set(pet.Id, 26);
        row = Rows(shop, new(), k)[0];
        if (row.Verdict is not (Verdict.LevelUp or Verdict.Recommended)) throw new Exception("Black market level-up not detected");
        k.Set(pet.Id, 105); row = Rows(shop, new(), k)[0];
        if (!row.Maxed || row.Verdict != Verdict.None) throw new Exception("Black market maxed pet still advertised");
        k.Set(pet.Id, 0);
        // Stage 1 must never be Recommended, only Unlock.
        var discountedShop = shop with { Entries = [shop.Entries[0] with { Stage = 1 }] };
        if (Rows(discountedShop, names, k)[0].Verdict != Verdict.Unlock) throw new Exception("Black market recommended below −30 %");

        var skinShop = SkinFor(535710001, new HashSet<int> { 10001101 });
        if (skinShop?.Owned is not true || SkinFor(535710001, new HashSet<int>())?.Owned is not false || SkinFor(535710001, null) is not null)
            throw new Exception("Black market skin item not mapped");

        Console.WriteLine("Black market store PASSED: skins owned/missing,open/closed by cursor, 2 min fallback, purchase, refresh, pet unlock/level-up/max");
    }

    /// <summary>Embedded skin table: the skins each store item grants, and the skin sets.</summary>
    private static readonly Lazy<SkinData> Skins = new(() => { using var s = typeof(BlackMarket).Assembly.GetManifestResourceStream("AionDropTracker.black-market-skins.json")!; return JsonSerializer.Deserialize<SkinData>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!; });
    /// <summary>Embedded table: in how many NPCs each pet exists — missing means unknown.</summary>
    private static readonly Lazy<Dictionary<int, int>> PetSpawns = new(() => { using var s = typeof(BlackMarket).Assembly.GetManifestResourceStream("AionDropTracker.pet-spawns.json")!; return JsonSerializer.Deserialize<Dictionary<int, int>>(s)!; });
    /// <summary>Embedded store data: how many stocks each tab was seen with, how often each item was seen per tab, and in how
    /// many NPCs a pet exists.</summary>
    private static readonly Lazy<RateData> Rates = new(() => { using var s = typeof(BlackMarket).Assembly.GetManifestResourceStream("AionDropTracker.black-market-rates.json")!; return JsonSerializer.Deserialize<RateData>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!; });

    private sealed record SkinData(Dictionary<int, int[]> Items, int[][] Sets);
    private sealed record RateData(string Source, string Fetched, Dictionary<byte, int> Stocks, Dictionary<int, Dictionary<byte, int>> Seen, Dictionary<int, int> Spawns);
    internal sealed record SkinState(bool Owned, int SetOwned, int SetTotal);
    internal sealed record Stock(byte Tab, DateTimeOffset RefreshAt, DateTimeOffset OpenedAt, BlackMarketReader.Goods[] Entries);
    internal enum Verdict { None, Unlock, LevelUp, Recommended, Missing, CompletesSet }
    internal sealed record Row(BlackMarketReader.Goods Goods, string Name, int Discount, PetDefinition? Pet, int Souls, bool Maxed, bool ShopOnly, Verdict Verdict, SkinState? Skin = null, int Spawns = -1, bool DungeonOnly = false);
}
