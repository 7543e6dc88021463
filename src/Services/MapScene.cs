/*
 * Builds everything drawn on the map (markers, route guides and legend chips) from one
 * MapSceneInput snapshot, without touching any control. Build walks its groups in a fixed order:
 * fixed points, hidden and huge cube spots, lord traces, field bosses, pets, resources, live
 * cubes, tracked NPCs, tracked items and a focus target. Each group usually adds markers for
 * static spawns and live sightings, collects the same positions into one MapGuide, and adds a chip
 * that points at that guide. Colours, icon names and the huge cube points are static, while boss
 * timers, the cube event flag and the language are read from FieldBosses, CubeEvent and Lang at
 * call time.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services.Packets;
using static AionDropTracker.Lang;

namespace AionDropTracker.Services;

/// <summary>The pure half: everything on the map, computed from its inputs.</summary>
internal sealed record MapScene(List<MapMarker> Markers, List<MapGuide> Guides, List<MapChip> Chips)
{
    /// <summary>
    /// How many untracked but still needed pets are added as hints when PetHints is on; they are
    /// ranked before the cut, not taken in input order.
    /// </summary>
    private const int NeededPetHints = 5;
    /// <summary>
    /// Per-item cap on spots; past it Build keeps the nearest spots to the player, or an even
    /// sample when there is no own position.
    /// </summary>
    private const int MaxItemSpots = 400;

    /// <summary>
    /// Icon asset names shared by the marker groups; SelfTest compares a marker against
    /// MonsterIcon.
    /// </summary>
    internal const string BossIcon = "UT_Marker_Monster_Boss_Aggressive";
    internal const string EliteIcon = "UT_HUD_Minimap_Monster_Elite_Sprite";
    internal const string MonsterIcon = "UT_HUD_Minimap_Monster_Normal_Sprite";
    internal const string CubeIcon = "P_Img_HiddenCube_01_V04";

    /// <summary>
    /// Used both for huge cube event spots and for live large cubes.
    /// </summary>
    internal static readonly Color LargeCubeColor = Rgb(255, 179, 71);

    /// <summary>
    /// Loaded once, when the type is first used, and keyed by world key; SelfTest expects
    /// "World_L_A" and "World_D_A" with at least 300 points each.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, (double X, double Y)[]> HugeCubePoints =
        LoadHugeCubePoints();

    /// <summary>
    /// Per-group colours; a boss marker uses a grey instead of BossColor while the boss is not up.
    /// </summary>
    internal static readonly Color CubeColor = Rgb(63, 167, 255);
    internal static readonly Color TraceColor = Rgb(255, 208, 43);
    internal static readonly Color ResourceColor = Rgb(74, 222, 128);
    internal static readonly Color NpcColor = Rgb(132, 204, 22);
    internal static readonly Color BossColor = Rgb(255, 108, 0);
    internal static readonly Color EliteColor = Rgb(195, 139, 255);
    internal static readonly Color TeleportColor = Rgb(165, 139, 240);
    internal static readonly Color VillageColor = Rgb(255, 108, 0);
    internal static readonly Color DungeonColor = Rgb(255, 50, 69);
    internal static readonly Color FocusColor = Rgb(194, 172, 255);
    internal static readonly Color ItemColor = Rgb(244, 114, 182);

    /// <summary>
    /// Expects a JSON object of world key to arrays of [x, y] arrays; the first two numbers of each
    /// inner array become one tuple, so {"W": [[1, 2]]} becomes W → [(1, 2)]. Any exception while
    /// reading leads to an empty dictionary, and the huge cube layer then shows nothing.
    /// </summary>
    private static Dictionary<string, (double X, double Y)[]> LoadHugeCubePoints()
    {
        try
        {
            using var stream = typeof(MapScene).Assembly.GetManifestResourceStream("AionDropTracker.huge_cube_points.json");
            // Resource not embedded: no huge cube points anywhere.
            if (stream == null) return new();
            // A JSON null deserializes to null, which also ends as an empty dictionary.
            return (JsonSerializer.Deserialize<Dictionary<string, double[][]>>(stream) ?? new())
                .ToDictionary(x => x.Key, x => x.Value.Select(p => (p[0], p[1])).ToArray());
        }
        catch { return new(); }
    }

    /// <summary>Pet family colour — one place, since the same family is matched to many places.</summary>
    internal static Color Genus(string type) => type.ToLowerInvariant() switch
    {
        "intellect" => Rgb(96, 165, 250),
        "feral" => Rgb(248, 113, 113),
        "nature" => Rgb(74, 222, 128),
        "trans" or "transform" => Rgb(192, 132, 252),
        _ => Rgb(251, 191, 36)
    };

    /// <summary>
    /// Pure apart from the static state above: every call makes new lists. When Content is null,
    /// only the live cube group can add anything. Draw order comes from each marker's Order, not
    /// from list position.
    /// </summary>
    internal static MapScene Build(MapSceneInput i)
    {
        var markers = new List<MapMarker>();
        var guides = new List<MapGuide>();
        var chips = new List<MapChip>();
        var content = i.Content;
        // self feeds Dim: with a fresh position, opacity is round((0.3 + 0.7·clamp((distance −
        // 6000) / 6000, 0, 1))·10) / 10, so distance 7200 gives 0.3 + 0.14 = 0.44, which rounds to
        // 0.4. Within 6000 it is 0.3, from 12000 it is 1, and with a stale or missing position it
        // is always 1.
        var self = i.Self;

        // Far from a fresh own position a spot stays bright; close by it fades.
        double Dim(double x, double y) => self is { Fresh: true } me
            ? Math.Round((0.3 + 0.7 * Math.Clamp((Math.Sqrt(Math.Pow(x - me.X, 2) + Math.Pow(y - me.Y, 2)) - 6000) / 6000, 0, 1)) * 10) / 10
            : 1;

        // Teleports, villages and dungeons come from named content layers; the teleport icon is
        // the dark variant only in the "asmodians" world group. These fixed points are not dimmed
        // and add no guide or chip.
        if (content != null)
        {
            // Fixed points: teleports, villages and dungeons.
            foreach (var (layerId, enabled, icon, color) in new[]
            {
                ("teleport", i.Teleports, content.World.Group == "asmodians" ? "UT_Marker_TeleportArtifact_Dark_Engraved" : "UT_Marker_TeleportArtifact_Light_Engraved", TeleportColor),
                ("village", i.Villages, "UT_Marker_Vlillage", VillageColor),
                ("dungeon", i.Dungeons, "UT_Marker_Dungeon", DungeonColor)
            })
                if (enabled && content.Layer(layerId) is { } layer)
                    foreach (var p in layer.Points)
                        markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon, Icon = icon,
                            Bare = true, Color = color, Size = 1.35, IconZoom = -2.5, Order = 1,
                            Title = p.Title ?? layer.Name, Sub = layer.Name });

            // Hidden cube spots use a fixed opacity of 0.8 and are not dimmed.
            if (i.CubeSpots && content.Layer("hidden-cube") is { } cube)
                foreach (var p in cube.Points)
                    markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon,
                        Icon = CubeIcon, Color = CubeColor, Size = 0.7, IconZoom = -0.5, Opacity = 0.8,
                        Order = 3, Title = cube.Name, Sub = Lang.L("mapCubeSpot") });

            // All three must hold: the toggle, an active cube event, and points for this world key
            // in the embedded resource.
            if (i.HugeCubeSpots && CubeEvent.Active
                && HugeCubePoints.TryGetValue(content.World.Key, out var hugeCubes))
                foreach (var (hx, hy) in hugeCubes)
                    markers.Add(new MapMarker { X = hx, Y = hy, Kind = MarkerKind.Icon,
                        Icon = CubeIcon, Color = LargeCubeColor, Size = 1.0, IconZoom = -0.5,
                        Opacity = 0.9, Order = 4, Title = Lang.L("mapCubeLarge"),
                        Sub = Lang.L("mapCubeLargeSpot") });

            // A trace layer with null or empty points is skipped, so no empty guide or chip is
            // made.
            if (i.Traces && content.Layer("lord-trace") is { } trace && trace.Points is { Length: > 0 })
            {
                foreach (var p in trace.Points)
                    markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon,
                        Icon = trace.Icon, Color = TraceColor, Size = 0.7, IconZoom = -0.5,
                        Order = 3, Opacity = Dim(p.X, p.Y), Title = trace.Name });
                // Guide points are (X, Y, Z, live); static spawns carry no height and the false
                // flag, and only sightings from live data set it to true.
                var tg = new MapGuide
                {
                    Name = trace.Name, Color = TraceColor,
                    Points = trace.Points.Select(p => (p.X, p.Y, (double?)null, false)).ToList()
                };
                guides.Add(tg);
                // A trace chip has no text or image and is never highlighted.
                chips.Add(new MapChip(trace.Name, null, TraceColor, null, false, tg));
            }
        }

        // Only bosses whose map belongs to this world, whose NPC exists in content and whose id is
        // tracked.
        if (content != null && i.Bosses)
            foreach (var boss in FieldBosses.All.Where(b => content.World.MapIds.Contains(b.Map)))
            {
                if (!content.Npcs.TryGetValue(boss.Npc, out var npc)) continue;
                if (!i.TrackedBosses.Contains(boss.Id)) continue;
                // Worked out once per boss; up decides both the marker colour and the chip
                // highlight.
                var status = BossStatus(boss, i.Now, out var up);
                foreach (var p in npc.Spawns)
                    markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon,
                        Icon = BossIcon, Bare = true, Color = up ? BossColor : Rgb(138,147,168),
                        Size = 1.5, Order = 6, Title = boss.Name, Sub = status, Tag = boss });
                var guide = new MapGuide { Name = boss.Name, Color = BossColor,
                    Points = npc.Spawns.Select(p => (p.X, p.Y, (double?)null, false)).ToList() };
                guides.Add(guide);
                // A boss with no timer gets no chip text, so its chip shows only its name.
                chips.Add(new MapChip(boss.Name, FieldBosses.Timers.ContainsKey(boss.Id) ? status : null,
                    BossColor, null, up, guide));
            }

        if (content != null && i.Pets)
        {
            // Tracked pets come first and are never dropped here; one with no spawns and no
            // sightings is skipped further down.
            var pets = i.TrackedPets.Select(p => (Pet: p, Hint: false)).ToList();
            if (i.PetHints)
            {
                // Pets still needed but not tracked: the nearest five, drawn a little dimmer.
                var tracked = i.TrackedPets.Select(p => p.Id).ToHashSet();
                // Ranked by D: with an own position (fresh or not), the smallest squared distance
                // to any of the pet's spawns in content; without one, minus the total spawn count,
                // so the pets with the most spawns come first.
                pets.AddRange(i.NeededPets
                    .Where(p => !tracked.Contains(p.Id) && p.Npcs.Any(content.Npcs.ContainsKey))
                    .Select(p => (P: p, D: self is { } s
                        ? p.Npcs.Where(content.Npcs.ContainsKey)
                            .SelectMany(n => content.Npcs[n].Spawns)
                            .Min(q => Math.Pow(q.X - s.X, 2) + Math.Pow(q.Y - s.Y, 2))
                        : -p.Npcs.Where(content.Npcs.ContainsKey).Sum(n => content.Npcs[n].Spawns.Length)))
                    .OrderBy(x => x.D).Take(NeededPetHints).Select(x => (x.P, true)));
            }
            foreach (var (pet, hint) in pets)
            {
                // One colour per pet family, shared by the markers, the guide and the chip.
                var color = Genus(pet.Type);
                var image = EventIcons.Get(pet.Icon, "pets");
                var guide = new MapGuide { Name = PetName(pet), Color = color };
                var type = PetType(pet);
                // The progress callback is optional; when it gives (have, need), the marker
                // subtitle also shows the souls count.
                if (i.PetProgress?.Invoke(pet) is (var have, var need))
                    type = $"{PetType(pet)} · {L("mapSouls", have, need)}";
                foreach (var id in pet.Npcs)
                    if (content.Npcs.TryGetValue(id, out var npc))
                        foreach (var p in npc.Spawns)
                        {
                            // Hint pets are drawn at 0.85 of the usual distance-based opacity.
                            markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon,
                                Icon = MonsterIcon, Bare = true, Color = color, Size = 0.7, IconZoom = -1.5,
                                Order = 5, Opacity = Dim(p.X, p.Y) * (hint ? 0.85 : 1), Title = npc.Name,
                                Sub = $"{PetName(pet)} · {type}" });
                            guide.Points.Add((p.X, p.Y, null, false));
                        }
                // Live sightings are matched by NPC id even when content has no such NPC; the
                // title then falls back to the pet name.
                foreach (var n in i.LiveNpcs.Where(n => pet.Npcs.Contains(n.NpcId)))
                {
                    markers.Add(new MapMarker { X = n.X, Y = n.Y, Z = n.Z, Kind = MarkerKind.Live, Image = image,
                        Color = color, Order = 8, Title = content.Npcs.GetValueOrDefault(n.NpcId)?.Name ?? PetName(pet), Sub = PetName(pet) });
                    guide.Points.Add((n.X, n.Y, n.Z, true));
                }
                // With no spawns and no sightings, the pet gets neither a guide nor a chip.
                if (guide.Points.Count == 0) continue;
                guides.Add(guide);
                // The callback is called again for the chip: text "have/need", highlighted once
                // have ≥ need, e.g. 5/5.
                var have2 = i.PetProgress?.Invoke(pet);
                chips.Add(new MapChip(PetName(pet), have2 is (var h, var n1) ? $"{h}/{n1}" : null,
                    color, image, have2 is (var h2, var n2) && h2 >= n2, guide));
            }
        }

        // Resources need the gathering catalog; keys it can't find are skipped.
        if (content != null && i.Resources && i.Catalog is { } kinds)
            foreach (var key in i.SelectedResources)
            {
                if (kinds.Find(key) is not { } kind) continue;
                var image = kinds.Icon(kind.Key);
                var guide = new MapGuide { Name = kind.Name, Color = ResourceColor };
                // The first "res-" layer whose name matches the kind's Russian or English name,
                // ignoring case; with no match there are no static spots.
                var layer = content.Layers.FirstOrDefault(l => l.Id.StartsWith("res-", StringComparison.Ordinal)
                    && (string.Equals(l.Name, kind.Ru, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(l.Name, kind.En, StringComparison.OrdinalIgnoreCase)))?.Points ?? [];
                foreach (var p in layer)
                {
                    markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon, Image = image, Bare = true,
                        Color = ResourceColor, Size = 0.85, IconZoom = -1.5, Order = 4, Opacity = Dim(p.X, p.Y) * 0.9,
                        Title = kind.Name, Sub = L("mapResourceSpot") });
                    guide.Points.Add((p.X, p.Y, null, false));
                }
                var live = 0;
                // A live node belongs to this kind when the catalog maps its environment id to the
                // same kind key; the chip shows how many matched.
                foreach (var n in i.LiveNodes)
                    if (kinds.ByEnvironment(n.EnvironmentId)?.Key == kind.Key)
                    {
                        live++;
                        markers.Add(new MapMarker { X = n.X, Y = n.Y, Z = n.Z, Kind = MarkerKind.Live, Image = image,
                            Color = ResourceColor, Order = 8, Title = kind.Name, Sub = L("mapLive") });
                        guide.Points.Add((n.X, n.Y, n.Z, true));
                    }
                // Unlike pets, a resource always gets a chip; its guide is null when there is
                // nothing to point at.
                if (guide.Points.Count > 0) guides.Add(guide);
                chips.Add(new MapChip(kind.Name, live > 0 ? live.ToString(Lang.Culture) : null,
                    ResourceColor, image, false, guide.Points.Count > 0 ? guide : null));
            }

        // Live cubes don't need content, so they show even without map data.
        if (i.Cubes)
        {
            // Only cubes in the "near" or "opening" state are drawn.
            var live = i.LiveCubes.Where(c => c.State is "near" or "opening").ToArray();
            foreach (var c in live)
                markers.Add(c.Large
                    ? new MapMarker { X = c.X, Y = c.Y, Z = c.Z, Kind = MarkerKind.Icon,
                        Icon = CubeIcon, Color = LargeCubeColor, Size = 1.5, Order = 10, Title = Lang.L("mapCubeLarge"),
                        Sub = Lang.L("cubeLargeKeys", 5) }
                    : new MapMarker { X = c.X, Y = c.Y, Z = c.Z, Kind = MarkerKind.Icon,
                        Icon = CubeIcon, Color = CubeColor, Size = 1.1, Order = 9, Title = Lang.L("mapCube"),
                        Sub = Lang.L("mapLive") });
            // Large and normal cubes share one guide and chip in CubeColor; the chip text is the
            // count.
            if (live.Length > 0)
            {
                var guide = new MapGuide { Name = Lang.L("mapCube"), Color = CubeColor,
                    Points = live.Select(c => ((double)c.X, (double)c.Y, (double?)c.Z, true)).ToList() };
                guides.Add(guide);
                chips.Add(new MapChip(Lang.L("mapCube"), live.Length.ToString(Lang.Culture), CubeColor, null, false, guide));
            }
        }

        if (content != null)
            foreach (var npcId in i.TrackedNpcs)
            {
                // An id missing from content leaves npc null, and the guide is then named by the
                // id itself.
                content.Npcs.TryGetValue(npcId, out var npc);
                var guide = new MapGuide { Name = npc?.Name ?? npcId.ToString(Lang.Culture), Color = NpcColor };
                // The fallback is empty, so the body runs only when npc is non-null.
                foreach (var p in npc?.Spawns ?? [])
                {
                    markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Icon, Icon = MonsterIcon,
                        Bare = true, Color = NpcColor, Size = 0.7, IconZoom = -1.5, Order = 5, Opacity = Dim(p.X, p.Y),
                        Title = npc!.Name, Sub = L("mapLevel", npc.Level) });
                    guide.Points.Add((p.X, p.Y, null, false));
                }
                foreach (var n in i.LiveNpcs.Where(n => n.NpcId == npcId))
                {
                    markers.Add(new MapMarker { X = n.X, Y = n.Y, Z = n.Z, Kind = MarkerKind.Live, Icon = MonsterIcon,
                        Bare = true, Color = NpcColor, Order = 8, Title = guide.Name, Sub = L("mapLive") });
                    guide.Points.Add((n.X, n.Y, n.Z, true));
                }
                // A known NPC keeps its chip even with no spawns; an unknown id with no sighting
                // adds nothing.
                if (npc is not null || guide.Points.Count > 0)
                {
                    if (guide.Points.Count > 0) guides.Add(guide);
                    chips.Add(new MapChip(guide.Name, null, NpcColor, null, false,
                        guide.Points.Count > 0 ? guide : null));
                }
            }

        // Tracked items: every mob the item drops on, plus the item's own spot.
        // A mass-farm item drops from hundreds of mobs across a whole map, so
        // past a few hundred the nearest ones are the only useful ones.
        if (content != null && i.Filters is { } filters && i.TrackedItems.Count > 0)
        {
            // Worked out once per build; it maps item id to its spots (spot, drop NPC or null,
            // layer) and to the ids of the NPCs that drop it.
            var sources = filters.Sources(content);
            foreach (var itemId in i.TrackedItems)
            {
                // Items with no source in this content add no guide or chip.
                if (!sources.TryGetValue(itemId, out var source)) continue;
                var name = i.ItemName?.Invoke(itemId) ?? itemId.ToString(Lang.Culture);
                var icon = i.ItemIcon?.Invoke(itemId);
                var guide = new MapGuide { Name = name, Color = ItemColor };
                var spots = source.Spots;
                // Without an own position every k-th spot is kept, with k = length / 400 + 1, so
                // 1000 spots give k = 3 and 334 kept spots. With a position, the 400 nearest by
                // squared distance are kept.
                if (spots.Length > MaxItemSpots)
                    spots = self is { } s0
                        ? spots.OrderBy(t => Math.Pow(t.Item1.X - s0.X, 2) + Math.Pow(t.Item1.Y - s0.Y, 2))
                            .Take(MaxItemSpots).ToArray()
                        : spots.Where((_, k) => k % (spots.Length / MaxItemSpots + 1) == 0).ToArray();
                // A spot with no NPC is the item's own place on a layer; it shows the item image
                // when there is one, else the layer's icon.
                foreach (var (spot, npc, layer) in spots)
                {
                    markers.Add(npc is null
                        ? new MapMarker { X = spot.X, Y = spot.Y, Kind = MarkerKind.Icon, Image = icon,
                            Icon = icon is null ? layer.Icon : null, Bare = icon is not null, Color = ItemColor,
                            Size = 0.8, IconZoom = -1.5, Order = 4, Opacity = Dim(spot.X, spot.Y) * 0.9,
                            Title = layer.Name, Sub = name }
                        : new MapMarker { X = spot.X, Y = spot.Y, Kind = MarkerKind.Icon, Icon = MonsterIcon,
                            Bare = true, Color = ItemColor, Size = 0.7, IconZoom = -1.5, Order = 5,
                            Opacity = Dim(spot.X, spot.Y), Title = npc.Name, Sub = name });
                    guide.Points.Add((spot.X, spot.Y, null, false));
                }
                // Live sightings of any NPC that drops the item.
                foreach (var n in i.LiveNpcs.Where(n => source.NpcIds.Contains(n.NpcId)))
                {
                    markers.Add(new MapMarker { X = n.X, Y = n.Y, Z = n.Z, Kind = MarkerKind.Live, Icon = MonsterIcon,
                        Bare = true, Color = ItemColor, Order = 8, Title = content.Npcs.GetValueOrDefault(n.NpcId)?.Name ?? name, Sub = name });
                    guide.Points.Add((n.X, n.Y, n.Z, true));
                }
                if (guide.Points.Count == 0) continue;
                guides.Add(guide);
                chips.Add(new MapChip(name, null, ItemColor, icon, false, guide));
            }
        }

        // The focus only shows when it belongs to the world on display.
        if (content != null && i.Focus is { } focus && focus.World.Key == content.World.Key)
        {
            var guide = new MapGuide { Name = focus.Title, Color = FocusColor };
            foreach (var npcId in focus.Npcs)
                if (content.Npcs.TryGetValue(npcId, out var npc))
                    foreach (var p in npc.Spawns)
                    {
                        // Focus spawns use the Live kind and the top Order, so they draw above the
                        // static groups.
                        markers.Add(new MapMarker { X = p.X, Y = p.Y, Kind = MarkerKind.Live,
                            Icon = focus.Icon ?? MonsterIcon, Bare = true, Color = FocusColor, Size = 0.8,
                            Order = 10, Title = npc.Name, Sub = focus.Title });
                        guide.Points.Add((p.X, p.Y, null, false));
                    }
            // Extra free points of the focus; their icon may be null.
            foreach (var (x, y) in focus.Points)
            {
                markers.Add(new MapMarker { X = x, Y = y, Kind = MarkerKind.Live, Icon = focus.Icon,
                    Bare = true, Color = FocusColor, Order = 10, Title = focus.Title });
                guide.Points.Add((x, y, null, false));
            }
            if (guide.Points.Count > 0)
            {
                guides.Add(guide);
                // Inserted at the front, so the focus chip always comes first.
                chips.Insert(0, new MapChip(focus.Title, null, FocusColor, null, false, guide));
            }
        }

        return new MapScene(markers, guides, chips);
    }

    /// <summary>The boss's place in its life: countdown, window, or nothing yet met.</summary>
    internal static string BossStatus(FieldBosses.Boss boss, DateTimeOffset now, out bool up)
    {
        up = false;
        // No timer known: "unknown" text and up stays false.
        if (!FieldBosses.Timers.TryGetValue(boss.Id, out var timer)) return L("mapBossUnknown");
        // A spawn time at or before now counts as up.
        if (timer.At <= now) { up = true; return L("mapBossUp"); }
        var remain = timer.At - now;
        // From one hour up the text is total hours:MM:SS, so 26 h 3 min 4 s gives 26:03:04; below
        // one hour it is M:SS, so 5 min 7 s gives 5:07.
        var text = remain.TotalHours >= 1
            ? $"{(int)remain.TotalHours}:{remain.Minutes:00}:{remain.Seconds:00}"
            : $"{remain.Minutes}:{remain.Seconds:00}";
        return L("mapBossIn", text);
    }

    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>
    /// Only "en" picks the English name; every other language gets the Russian one.
    /// </summary>
    internal static string PetName(PetDefinition pet) => Lang.Language == "en" ? pet.En : pet.Ru;

    internal static string PetType(PetDefinition pet) => Lang.Language == "en" ? pet.TypeEn : pet.TypeRu;

    /// <summary>Hand-rolled assertions; no test framework dependency for one pure module.</summary>
    internal static void SelfTest()
    {
        // Fails fast when the embedded huge cube resource is missing or too small.
        var hugePoints = HugeCubePoints;
        if (!hugePoints.TryGetValue("World_L_A", out var hugeLight)
            || hugeLight.Length < 300
            || !hugePoints.TryGetValue("World_D_A", out var hugeDark)
            || hugeDark.Length < 300)
            throw new Exception("Huge cube points resource missing");

        // A resource layer and a tracked NPC, each with a live sighting.
        var world = MapWorlds.ByMapId(1110)!;
        // Built twice: the second copy renames the resource layer to the catalog's first kind, so
        // the name lookup in Build finds it.
        var content = new MapContent
        {
            World = world,
            Layers = [new MapLayer("res-A", "g", "Alpha", "i", [new MapPoint(1000, 0), new MapPoint(50000, 0)], [])],
            Npcs = new() { [7] = new MapNpc(7, "Seven", 30, [new MapPoint(20000, 0)]) }
        };
        var catalog = new GatheringCatalog();
        var kind = catalog.All[0];
        content = new MapContent
        {
            World = world,
            Layers = [content.Layers[0] with { Name = kind.Name }],
            Npcs = content.Npcs
        };
        // Expected: the resource guide has two static points plus one live node, and the NPC guide
        // has one spawn plus one sighting. That makes two chips and two live markers, and the
        // spawn at 20000 from a fresh origin is at full opacity.
        var scene = Build(new MapSceneInput
        {
            Content = content,
            Self = new MapSelf(0, 0, 0, 0, true),
            Catalog = catalog,
            SelectedResources = [kind.Key],
            LiveNodes = [new GatheringRadar.Node(1, kind.EnvironmentIds[0], 30000, 0, 0, 1, default)],
            TrackedNpcs = [7],
            LiveNpcs = [new MapLive.Npc(9, 7, 21000f, 0f, 0f, DateTime.UtcNow)],
            Bosses = false, Pets = false
        });
        var guide = scene.Guides.Single(g => g.Name == kind.Name);
        var npc = scene.Guides.Single(g => g.Name == "Seven");
        var nearest = MapView.Nearest(guide, new(0, 0, 0, 0, true));
        if (guide.Points.Count != 3 || nearest is null || !nearest.Value.Item4
            || npc.Points.Count != 2 || scene.Chips.Count != 2
            || scene.Markers.Count(m => m.Kind == MarkerKind.Live) != 2
            || scene.Markers.First(m => m.Title == "Seven" && m.Kind == MarkerKind.Icon) is not
                { Icon: MonsterIcon, Bare: true, Opacity: 1 })
            throw new Exception("Map scene bindings failed");

        // A tracked item: its drop mob on the map, and its spot as an item-spot icon.
        var filters = new MapFilters();
        // NPC 7 drops item 99, and the layer lists 99 as its own item.
        filters.Drops[7] = [new(99, 5, false)];
        var withItem = new MapContent
        {
            World = world,
            Layers = [content.Layers[0] with { Items = [99] }],
            Npcs = content.Npcs
        };
        // Expects three points for item 99 and a single chip; item 100 has no source and adds
        // nothing.
        var items = Build(new MapSceneInput { Content = withItem, Filters = filters,
            TrackedItems = [99, 100], ItemName = _ => "Ninety-nine", Bosses = false, Pets = false,
            Resources = false, Cubes = false });
        if (items.Guides.Single().Points.Count != 3 || items.Chips.Single().Text != "Ninety-nine")
            throw new Exception("Map scene item tracking failed");

        // A map-wide item drops on hundreds of mobs: the nearest spots win.
        var crowded = new MapContent
        {
            World = world,
            Npcs = new() { [7] = new MapNpc(7, "Seven", 30,
                [.. Enumerable.Range(0, 1_000).Select(k => new MapPoint(k * 10, 0))]) }
        };
        // 1000 spawns at x = 0, 10, …, 9990 with the player at the origin: the 400 nearest end at
        // x = 3990.
        var capped = Build(new MapSceneInput { Content = crowded, Self = new MapSelf(0, 0, 0, 0, true),
            Filters = filters, TrackedItems = [99], Bosses = false, Pets = false, Resources = false,
            Cubes = false });
        if (capped.Guides.Single().Points.Count != MapScene.MaxItemSpots
            || capped.Guides[0].Points.Max(p => p.Item1) != 3_990)
            throw new Exception("Map scene item spot cap failed");
    }
}
