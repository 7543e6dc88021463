/*
 * Builds one map's display model in a single pass from a MapSceneInput: markers to draw, guides
 * that join related spots, and chips for the legend. Build walks each enabled category in a fixed
 * order (layer places, hidden cubes, lord traces, field bosses, pets, gathering resources, live
 * cubes, tracked NPCs, tracked items, then a shared focus) and appends to three local lists that
 * become the record. Every category except live cubes needs map content, so with no content only
 * live cubes appear. A local Fade dims static spots near a fresh player position, and SelfTest
 * builds small scenes and throws when the counts differ from what Build should give.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using AionDropTracker.Services.Packets;

namespace AionDropTracker.Services;

/// A world map's full picture — markers and the journeys behind them — built once as one whole.
internal sealed record MapScene(List<MapMarker> Markers, List<MapGuide> Guides, List<MapChip> Chips)
{
    /// <summary>
    /// Caps how many untracked needed pets are added as spot hints, after ranking them by distance
    /// or spawn count.
    /// </summary>
    const int NeededPetHints = 5;
    /// <summary>
    /// Upper bound on the static spots kept for one tracked item; past it the list is thinned
    /// before any marker is made.
    /// </summary>
    const int MaxItemSpots = 400;

    static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>
    /// Lower-cases with the invariant culture, so "Feral" and "FERAL" match; "trans" and
    /// "transform" share one colour, and any unlisted type falls back to amber.
    /// </summary>
    internal static Color Genus(string type) => type.ToLowerInvariant() switch
    {
        "intellect" => Rgb(96, 165, 250),
        "feral" => Rgb(248, 113, 113),
        "nature" => Rgb(74, 222, 128),
        "trans" or "transform" => Rgb(192, 132, 252),
        _ => Rgb(251, 191, 36),
    };

    /// <summary>
    /// Fixed marker palette; VillageColor and BossColor hold the same value, so those two kinds can
    /// only be told apart by their icons.
    /// </summary>
    internal static readonly Color CubeColor = Rgb(63, 167, 255), TraceColor = Rgb(255, 208, 43),
        ResourceColor = Rgb(74, 222, 128), NpcColor = Rgb(132, 204, 22), BossColor = Rgb(255, 108, 0),
        EliteColor = Rgb(195, 139, 255), TeleportColor = Rgb(165, 139, 240),
        VillageColor = Rgb(255, 108, 0), DungeonColor = Rgb(255, 50, 69),
        FocusColor = Rgb(194, 172, 255), ItemColor = Rgb(244, 114, 182);

    /// <summary>
    /// Sprite keys passed as MapMarker.Icon; MonsterIcon serves pet spawns, tracked NPCs, item
    /// droppers and the focus fallback alike.
    /// </summary>
    internal const string BossIcon = "UT_Marker_Monster_Boss_Aggressive", EliteIcon = "UT_HUD_Minimap_Monster_Elite_Sprite",
        MonsterIcon = "UT_HUD_Minimap_Monster_Normal_Sprite", CubeIcon = "P_Img_HiddenCube_01_V04";

    /// <summary>
    /// Only the exact language code "en" selects the English name; every other language gets the
    /// Russian one, and PetType below follows the same rule.
    /// </summary>
    internal static string PetName(PetDefinition pet) => Lang.Language == "en" ? pet.En : pet.Ru;

    internal static string PetType(PetDefinition pet) => Lang.Language == "en" ? pet.TypeEn : pet.TypeRu;

    /// <summary>
    /// Marker Order carries draw layering on its own (1 for places up to 10 for focus pins), while
    /// guides and chips keep the order in which the sections below run.
    /// </summary>
    internal static MapScene Build(MapSceneInput i)
    {
        var markers = new List<MapMarker>();
        var guides = new List<MapGuide>();
        var chips = new List<MapChip>();
        var content = i.Content;
        // Fade worked through: opacity is 0.3 + 0.7·clamp((d − 6000)/6000, 0, 1), rounded to one
        // decimal, where d is the distance to the player; d ≤ 6000 gives 0.3, d = 10200 gives 0.79
        // and rounds to 0.8, and d ≥ 12000 gives 1. With no self or a stale one, every spot gets
        // 1.
        var self = i.Self;

        // Spots close to a fresh player position are faded; far ones stay full.
        double Fade(double x, double y) => self is { Fresh: true } me
            ? Math.Round((0.3 + 0.7 * Math.Clamp((Math.Sqrt(Math.Pow(x - me.X, 2) + Math.Pow(y - me.Y, 2)) - 6000) / 6000, 0, 1)) * 10) / 10
            : 1;

        // Teleports, villages and dungeons from the map's layers, each in the colour of its kind.
        if (content is not null)
        {
            // Each tuple pairs a layer id with its input switch, icon and colour. The teleport
            // icon follows World.Group, dark for "asmodians" and light otherwise, and a layer
            // missing from content is skipped.
            foreach (var (id, on, icon, color) in new[]
                {
                    ("teleport", i.Teleports, content.World.Group == "asmodians" ? "UT_Marker_TeleportArtifact_Dark_Engraved" : "UT_Marker_TeleportArtifact_Light_Engraved", TeleportColor),
                    ("village", i.Villages, "UT_Marker_Vlillage", VillageColor),
                    ("dungeon", i.Dungeons, "UT_Marker_Dungeon", DungeonColor),
                })
                if (on && content.Layer(id) is { } places)
                    foreach (var place in places.Points)
                        markers.Add(new MapMarker { X = place.X, Y = place.Y, Kind = MarkerKind.Icon, Icon = icon,
                            Bare = true, Color = color, Size = 1.35, IconZoom = -2.5, Order = 1,
                            Title = place.Title ?? places.Name, Sub = places.Name });

            // Hidden-cube spots from the client's layer, drawn a little faint; the label comes from
            // the shell's own strings.
            if (i.CubeSpots && content.Layer("hidden-cube") is { } cubes)
                foreach (var spot in cubes.Points)
                    markers.Add(new MapMarker { X = spot.X, Y = spot.Y, Kind = MarkerKind.Icon, Icon = CubeIcon, Color = CubeColor,
                        Size = 0.7, IconZoom = -0.5, Opacity = 0.8, Order = 3, Title = cubes.Name, Sub = Lang.L("mapCubeSpot") });

            // Lord-trace spots, each drawn and joined into one guide.
            if (i.Traces && content.Layer("lord-trace") is { Points.Length: > 0 } traces)
            {
                // The property pattern above admits only a layer with at least one point, so this
                // guide and its chip are never empty.
                foreach (var p in traces.Points)
                    markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon, Icon = traces.Icon, Color = TraceColor,
                        Size = 0.7, IconZoom = -0.5, Order = 3, Opacity = Fade(p.X, p.Y), Title = traces.Name });
                // Static spawn points go into guides with no height and the live flag false; only
                // live sightings set that flag to true.
                var g = new MapGuide { Name = traces.Name, Color = TraceColor,
                    Points = traces.Points.Select(p => (p.X, p.Y, (double?)null, false)).ToList() };
                guides.Add(g);
                chips.Add(new MapChip(traces.Name, null, TraceColor, null, false, g));
            }
        }

        // Tracked field bosses on their spawn spots, with their respawn status.
        if (content is not null && i.Bosses)
            foreach (var boss in FieldBosses.All.Where(boss => content.World.MapIds.Contains(boss.Map)))
            {
                // A boss is drawn only when the player tracks it and its NPC is in this map's
                // content; bosses on other maps were already filtered out by MapIds.
                if (!content.Npcs.TryGetValue(boss.Npc, out var npc) || !i.TrackedBosses.Contains(boss.Id)) continue;
                // BossStatus sets up, which picks the marker colour: orange when up, grey
                // otherwise.
                var status = BossStatus(boss, i.Now, out var up);
                foreach (var p in npc.Spawns)
                    markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon,
                        Icon = BossIcon, Bare = true, Color = up ? BossColor : Rgb(138, 147, 168), Size = 1.5, Order = 6,
                        Title = boss.Name, Sub = status, Tag = boss });
                var g = new MapGuide { Name = boss.Name, Color = BossColor, Points = npc.Spawns.Select(p => (p.X, p.Y, (double?)null, false)).ToList() };
                guides.Add(g);
                // The chip shows the status text only when a timer exists, so an unknown boss
                // shows text on its marker but not in its chip.
                chips.Add(new MapChip(boss.Name, FieldBosses.Timers.ContainsKey(boss.Id) ? status : null, BossColor, null, up, g));
            }

        if (content is not null && i.Pets)
        {
            // Tracked pets come first and are never flagged as hints, so a hint can't dim a pet
            // the player chose.
            var picked = i.TrackedPets.Select(p => (p, spotHint: false)).ToList();
            if (i.PetHints)
            {
                // Hints are needed pets that are not already tracked and have at least one NPC in
                // content. With a player position they rank by squared distance to their nearest
                // spawn, and double.MaxValue when none of their NPCs has a spawn. Without a
                // position they rank by negative total spawn count, so spawn counts of 2, 5 and 0
                // order as 5, 2, 0. At most NeededPetHints are kept.
                var tracked = new HashSet<int>(i.TrackedPets.Select(p => p.Id));
                picked.AddRange(i.NeededPets.Where(p => !tracked.Contains(p.Id) && p.Npcs.Any(content.Npcs.ContainsKey))
                    .Select(p => (p, dist: self is { } s ? p.Npcs.Where(content.Npcs.ContainsKey).SelectMany(n => content.Npcs[n].Spawns)
                        .Select(q => Math.Pow(q.X - s.X, 2) + Math.Pow(q.Y - s.Y, 2)).DefaultIfEmpty(double.MaxValue).Min() : -p.Npcs.Where(content.Npcs.ContainsKey).Sum(n => content.Npcs[n].Spawns.Length)))
                    .OrderBy(x => x.dist).Take(NeededPetHints).Select(x => (x.p, spotHint: true)));
            }
            foreach (var (pet, spotHint) in picked)
            {
                var genus = Genus(pet.Type);
                // The pet's emblem image is shared by its live markers and its chip.
                var emblem = EventIcons.Get(pet.Icon, "pets");
                var guide = new MapGuide { Name = PetName(pet), Color = genus };
                // Progress in souls, when known, goes next to the pet's type.
                var type = PetType(pet);
                // PetProgress is optional and may yield no tuple; when it yields one, the souls
                // text is appended to the type. It is invoked again for the chip below, so it runs
                // twice per pet.
                if (i.PetProgress?.Invoke(pet) is (var got, var cost))
                    type = PetType(pet) + " · " + Lang.L("mapSouls", got, cost);
                foreach (var npcId in pet.Npcs)
                    if (content.Npcs.TryGetValue(npcId, out var npc))
                    {
                        foreach (var spot in npc.Spawns)
                        {
                            // Hint spots are drawn at 85% of the faded opacity.
                            markers.Add(new MapMarker { X = spot.X, Y = spot.Y, Kind = MarkerKind.Icon, Icon = MonsterIcon, Bare = true,
                                Color = genus, Size = 0.7, IconZoom = -1.5, Order = 5,
                                Opacity = Fade(spot.X, spot.Y) * (spotHint ? 0.85 : 1), Title = npc.Name, Sub = PetName(pet) + " · " + type });
                            guide.Points.Add((X: spot.X, Y: spot.Y, Z: null, Live: false));
                        }
                    }
                // Live sightings of any of the pet's NPCs keep their height; the title uses the
                // NPC's content name and falls back to the pet name when the NPC is not in
                // content.
                foreach (var n in i.LiveNpcs.Where(n => pet.Npcs.Contains(n.NpcId)))
                {
                    markers.Add(new MapMarker { X = n.X, Y = n.Y, Z = n.Z, Kind = MarkerKind.Live,
                        Image = emblem, Color = genus, Order = 8, Title = content.Npcs.GetValueOrDefault(n.NpcId)?.Name ?? PetName(pet), Sub = PetName(pet) });
                    guide.Points.Add((n.X, n.Y, n.Z, true));
                }
                // A pet with neither spawns nor sightings gets no guide and no chip.
                if (guide.Points.Count == 0) continue;
                guides.Add(guide);
                var soFar = i.PetProgress?.Invoke(pet);
                // The chip text is "got/cost", and the flag is true once got reaches cost, e.g.
                // 12/10 gives true.
                chips.Add(new MapChip(PetName(pet), soFar is (var g0, var c0) ? $"{g0}/{c0}" : null, genus, emblem, soFar is (var g1, var c1) && g1 >= c1, guide));
            }
        }

        // Selected gathering resources: their spots from the matching layer, plus the nodes seen live.
        if (content is not null && i.Resources && i.Catalog is { } gathering)
            foreach (var key in i.SelectedResources)
            {
                // A key the catalog can't resolve adds nothing, not even a chip.
                var kind = gathering.Find(key);
                if (kind is null) continue;
                var icon = gathering.Icon(kind.Key);
                var guide = new MapGuide { Name = kind.Name, Color = ResourceColor };
                // Spots come from the first layer whose id starts with "res-" and whose name
                // equals the kind's Russian or English name, ignoring case; with no such layer the
                // list is empty.
                foreach (var spot in content.Layers.FirstOrDefault(l => l.Id.StartsWith("res-", StringComparison.Ordinal)
                    && (string.Equals(l.Name, kind.Ru, StringComparison.OrdinalIgnoreCase) || string.Equals(l.Name, kind.En, StringComparison.OrdinalIgnoreCase)))?.Points ?? [])
                {
                    markers.Add(new MapMarker { X = spot.X, Y = spot.Y, Kind = MarkerKind.Icon, Image = icon, Bare = true, Color = ResourceColor,
                        Size = 0.85, IconZoom = -1.5, Order = 4, Opacity = Fade(spot.X, spot.Y) * 0.9, Title = kind.Name, Sub = Lang.L("mapResourceSpot") });
                    guide.Points.Add((spot.X, spot.Y, null, false));
                }
                var live = 0;
                // A live node counts when the catalog maps its environment id to this same kind
                // key.
                foreach (var node in i.LiveNodes)
                    if (gathering.ByEnvironment(node.EnvironmentId)?.Key == kind.Key)
                    {
                        live++;
                        markers.Add(new MapMarker { X = node.X, Y = node.Y, Z = node.Z, Kind = MarkerKind.Live,
                            Image = icon, Color = ResourceColor, Order = 8,
                            Title = kind.Name, Sub = Lang.L("mapLive") });
                        guide.Points.Add((node.X, node.Y, node.Z, true));
                    }
                // The chip is added even with no points, with a null guide, and its count text
                // appears only when at least one live node was seen.
                if (guide.Points.Count > 0) guides.Add(guide);
                chips.Add(new MapChip(kind.Name, live > 0 ? live.ToString(Lang.Culture) : null, ResourceColor, icon, false,
                    guide.Points.Count > 0 ? guide : null));
            }

        // Cubes seen live that are near or opening, joined into one guide while any are in play.
        if (i.Cubes)
        {
            // Only cubes in state "near" or "opening" are kept. This section does not read
            // content, so it runs even when the map has none.
            var cubes = i.LiveCubes.Where(c => c.State is "near" or "opening").ToArray();
            foreach (var cube in cubes)
                markers.Add(new MapMarker { X = cube.X, Y = cube.Y, Z = cube.Z, Kind = MarkerKind.Icon, Icon = CubeIcon,
                    Color = CubeColor, Size = 1.1, Order = 9,
                    Title = Lang.L("mapCube"), Sub = Lang.L("mapLive") });
            if (cubes.Length > 0)
            {
                var g = new MapGuide { Name = Lang.L("mapCube"), Color = CubeColor,
                    Points = cubes.Select(c => ((double)c.X, (double)c.Y, (double?)c.Z, true)).ToList() };
                guides.Add(g);
                chips.Add(new MapChip(Lang.L("mapCube"), cubes.Length.ToString(Lang.Culture), CubeColor, null, false, g));
            }
        }

        // The other named things, tracked so the map can show them too.
        if (content is not null)
        {
            // An id missing from content still gets a guide, named by the id number, so live
            // sightings of it can be shown.
            foreach (var id in i.TrackedNpcs)
            {
                content.Npcs.TryGetValue(id, out var npc);
                var guide = new MapGuide { Name = npc?.Name ?? id.ToString(Lang.Culture), Color = NpcColor };
                // A null npc gives an empty loop, so the body runs only when npc is non-null,
                // which the null-forgiving npc! relies on.
                foreach (var spot in npc?.Spawns ?? [])
                {
                    markers.Add(new MapMarker { X = spot.X, Y = spot.Y, Kind = MarkerKind.Icon, Icon = MonsterIcon, Bare = true,
                        Color = NpcColor, Size = 0.7, IconZoom = -1.5, Order = 5,
                        Opacity = Fade(spot.X, spot.Y), Title = npc!.Name, Sub = Lang.L("mapLevel", npc.Level) });
                    guide.Points.Add((spot.X, spot.Y, null, false));
                }
                // Live sightings are matched by id alone, whether or not content knows the NPC,
                // and take the guide's name as their title.
                foreach (var n in i.LiveNpcs.Where(n => n.NpcId == id))
                {
                    markers.Add(new MapMarker { X = n.X, Y = n.Y, Z = n.Z, Kind = MarkerKind.Live, Icon = MonsterIcon,
                        Bare = true, Color = NpcColor, Order = 8, Title = guide.Name, Sub = Lang.L("mapLive") });
                    guide.Points.Add((n.X, n.Y, n.Z, true));
                }
                // An id with neither a content entry nor a live sighting adds no guide and no
                // chip.
                if (npc is not null || guide.Points.Count > 0)
                {
                    if (guide.Points.Count > 0) guides.Add(guide);
                    // The chip stays even without spots: a known NPC with no spawn in the tables is still tracked.
                    chips.Add(new MapChip(guide.Name, null, NpcColor, null, false, guide.Points.Count > 0 ? guide : null));
                }
            }

            // Tracked items: where they come from — placements and droppers — plus droppers seen live.
            if (i.Filters is { } filters && i.TrackedItems.Count > 0)
            {
                // Sources maps each item id to its spots, each a point, the dropping NPC or null,
                // and the layer, together with the NpcIds that drop it.
                var sources = filters.Sources(content);
                foreach (var item in i.TrackedItems)
                {
                    // Items with no known source on this map are skipped; the second self-test
                    // relies on this with item 100.
                    if (!sources.TryGetValue(item, out var source)) continue;
                    // The label falls back to the item id when no name callback is given or it
                    // returns null.
                    var label = i.ItemName?.Invoke(item) ?? item.ToString(Lang.Culture);
                    var icon = i.ItemIcon?.Invoke(item);
                    var guide = new MapGuide { Name = label, Color = ItemColor };
                    var spots = source.Spots;
                    // Too many spots: keep the ones nearest the player, or every n-th with no position.
                    if (spots.Length > MaxItemSpots)
                    {
                        // With a player position, the spots nearest by squared distance are kept.
                        // Without one, every k-th spot is kept with k = Length/400 + 1; for 1000
                        // spots k is 3, which keeps indices 0, 3, … 999, 334 spots in all.
                        spots = self is { } s0 ? spots.OrderBy(t => Math.Pow(t.Item1.X - s0.X, 2) + Math.Pow(t.Item1.Y - s0.Y, 2)).Take(MaxItemSpots).ToArray()
                            : spots.Where((_, k) => k % (spots.Length / MaxItemSpots + 1) == 0).ToArray();
                    }
                    foreach (var (p, npcSource, layer) in spots)
                    {
                        // A spot with no NPC is a layer placement; it shows the item's image when
                        // one exists, and otherwise the layer's own sprite, not drawn bare. A
                        // dropper's spawn uses the monster sprite at full faded opacity.
                        markers.Add(npcSource is null
                            ? new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon, Image = icon, Icon = icon is null ? layer.Icon : null, Bare = icon is not null,
                                Color = ItemColor, Size = 0.8,
                                IconZoom = -1.5, Order = 4, Opacity = Fade(p.X, p.Y) * 0.9, Title = layer.Name, Sub = label }
                            : new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon, Icon = MonsterIcon,
                                Bare = true, Color = ItemColor, Size = 0.7, IconZoom = -1.5, Order = 5, Opacity = Fade(p.X, p.Y),
                                Title = npcSource.Name, Sub = label });
                        guide.Points.Add((p.X, p.Y, null, false));
                    }
                    // Live droppers are matched against every NPC id the source lists, including
                    // droppers whose spawns were thinned away above.
                    foreach (var n in i.LiveNpcs.Where(n => source.NpcIds.Contains(n.NpcId)))
                    {
                        markers.Add(new MapMarker { X = n.X, Y = n.Y, Z = n.Z, Kind = MarkerKind.Live, Icon = MonsterIcon,
                            Bare = true, Color = ItemColor, Order = 8, Title = content.Npcs.GetValueOrDefault(n.NpcId)?.Name ?? label, Sub = label });
                        guide.Points.Add((n.X, n.Y, n.Z, true));
                    }
                    // Items that yield no point at all get no guide and no chip.
                    if (guide.Points.Count == 0) continue;
                    guides.Add(guide);
                    chips.Add(new MapChip(label, null, ItemColor, icon, false, guide));
                }
            }

            // A shared link's pins — drawn over everything, and its chip goes first.
            if (content is not null && i.Focus is { } focus && focus.World.Key == content.World.Key)
            {
                // Focus pins apply only when the focus names this content's world. Its NPC spawns
                // and plain points are both built as Live markers with Order 10; the plain points
                // take focus.Icon even when it is null.
                var guide = new MapGuide { Name = focus.Title, Color = FocusColor };
                foreach (var npcId in focus.Npcs)
                    if (content.Npcs.TryGetValue(npcId, out var npc))
                        foreach (var spot in npc.Spawns)
                        {
                            markers.Add(new MapMarker { X = spot.X, Y = spot.Y, Kind = MarkerKind.Live,
                                Icon = focus.Icon ?? MonsterIcon, Bare = true, Color = FocusColor, Size = 0.8, Order = 10,
                                Title = npc.Name, Sub = focus.Title });
                            guide.Points.Add((spot.X, spot.Y, null, false));
                        }
                foreach (var (px, py) in focus.Points)
                {
                    markers.Add(new MapMarker { X = px, Y = py, Kind = MarkerKind.Live, Icon = focus.Icon, Bare = true,
                        Color = FocusColor, Order = 10, Title = focus.Title });
                    guide.Points.Add((px, py, null, false));
                }
                // Inserted at index 0, so the focus chip leads the legend even though it is built
                // last.
                if (guide.Points.Count > 0) { guides.Add(guide); chips.Insert(0, new MapChip(focus.Title, null, FocusColor, null, false, guide)); }
            }
        }
        return new MapScene(markers, guides, chips);
    }

    /// <summary>
    /// up is cleared first, so it is false on every path except an elapsed timer.
    /// </summary>
    internal static string BossStatus(FieldBosses.Boss boss, DateTimeOffset now, out bool up)
    {
        up = false;
        // Bosses with no timer report the unknown status.
        if (!FieldBosses.Timers.TryGetValue(boss.Id, out var timer)) return Lang.L("mapBossUnknown");
        // A timer at or before now means the boss is up.
        if (timer.At <= now) { up = true; return Lang.L("mapBossUp"); }
        var span = timer.At - now;
        // One hour or more formats as total hours, H:MM:SS (26 h 5 m 3 s gives "26:05:03"); under
        // an hour it is M:SS (4 m 7 s gives "4:07").
        return Lang.L("mapBossIn", span.TotalHours >= 1 ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}" : $"{span.Minutes}:{span.Seconds:00}");
    }

    /// <summary>
    /// The first scene has a resource layer with spots at x = 1000 and 50000, a live node at 30000,
    /// and tracked NPC 7 with a spawn at 20000 and a live sighting at 21000, with the player at the
    /// origin.
    /// </summary>
    internal static void SelfTest()
    {
        var world = MapWorlds.ByMapId(1110);
        var content = new MapContent
        {
            World = world,
            Layers = [new MapLayer("res-A", "g", "Alpha", "i", [new MapPoint(1000, 0), new MapPoint(50000, 0)], [])],
            Npcs = new Dictionary<int, MapNpc> { [7] = new MapNpc(7, "Seven", 30, [new MapPoint(20000, 0)]) },
        };
        var catalog = new GatheringCatalog();
        var kind = catalog.All[0];
        // The layer is renamed to the catalog kind's name so that the resource section's layer
        // lookup can match it.
        var layer = content.Layers[0] with { Name = kind.Name };
        content = new MapContent { World = world, Layers = [layer], Npcs = content.Npcs };
        var scene = Build(new MapSceneInput
        {
            Content = content,
            Self = new MapSelf(0, 0, 0, 0, true),
            Catalog = catalog,
            SelectedResources = [kind.Key],
            LiveNodes = [new GatheringRadar.Node(1, kind.EnvironmentIds[0], 30000, 0, 0, 1, default)],
            TrackedNpcs = [7],
            LiveNpcs = [new MapLive.Npc(9, 7, 21000, 0, 0, DateTime.UtcNow)],
            Bosses = false,
            Pets = false,
        });
        // Expected: three herb points (two spots and one live node), two NPC points, two chips,
        // two live markers, and opacity 1 on NPC 7's spawn, since 20000 from the origin is past
        // the 12000 at which Fade reaches full.
        var herb = scene.Guides.Single(g => g.Name == kind.Name);
        var npc = scene.Guides.Single(g => g.Name == "Seven");
        var seven = scene.Markers.First(m => m.Title == "Seven" && m.Kind == MarkerKind.Icon);
        if (herb.Points.Count != 3
            || MapView.Nearest(herb, new MapSelf(0, 0, 0, 0, true)) is not (_, _, _, true, _)
            || npc.Points.Count != 2
            || scene.Chips.Count != 2
            || scene.Markers.Count(m => m.Kind == MarkerKind.Live) != 2
            || seven is null || seven.Icon != MonsterIcon || !seven.Bare || seven.Opacity != 1) throw new Exception("Map scene bindings failed");

        // Item sources: the dropper's spawn and the layer holding the item, plus the live dropper.
        var filters = new MapFilters();
        // NPC 7 is set to drop item 99, making its spawn a source alongside the layer that holds
        // the item.
        filters.Drops[7] = [new MapFilters.Drop(99, 5, false)];
        var itemContent = new MapContent { World = world, Layers = [layer with { Items = [99] }], Npcs = content.Npcs };
        var withItem = Build(new MapSceneInput
        {
            Content = itemContent, Filters = filters, TrackedItems = [99, 100],
            ItemName = _ => "Ninety-nine", Bosses = false, Pets = false, Resources = false, Cubes = false,
        });
        // Three points means the layer's two spots plus NPC 7's one spawn; item 100 has no source,
        // so only one chip appears.
        if (withItem.Guides.Single().Points.Count != 3
            || withItem.Chips.Single().Text != "Ninety-nine") throw new Exception("Map scene item tracking failed");

        // A dropper with a thousand spots is cut down to the ones nearest the player.
        var crowded = new MapContent
        {
            World = world,
            Npcs = new Dictionary<int, MapNpc> { [7] = new MapNpc(7, "Seven", 30, Enumerable.Range(0, 1000).Select(k => new MapPoint(k * 10, 0)).ToArray()) },
        };
        // With 1000 spawns every 10 units along x and the player at the origin, the cap keeps the
        // 400 nearest, x = 0 to 3990.
        var dense = Build(new MapSceneInput
        {
            Content = crowded, Self = new MapSelf(0, 0, 0, 0, true), Filters = filters, TrackedItems = [99],
            Bosses = false, Pets = false, Resources = false, Cubes = false,
        });
        if (dense.Guides.Single().Points.Count != MaxItemSpots
            || dense.Guides[0].Points.Max(p => p.X) != 3990) throw new Exception("Map scene item spot cap failed");
    }
}
