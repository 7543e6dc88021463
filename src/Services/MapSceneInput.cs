/*
 * Mutable holder of settings, live data and callbacks for one map scene, filled by assigning its
 * fields directly, since the class has no constructor logic.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace AionDropTracker.Services;

internal sealed class MapSceneInput
{
    internal MapContent? Content;
    internal MapSelf? Self;
    internal bool Overlay;
    internal bool Teleports;
    internal bool Villages;
    internal bool Dungeons;
    internal bool CubeSpots;
    internal bool Traces;
    internal GatheringCatalog? Catalog;
    /// <summary>
    /// Given a pet, yields a pair of done and total counts.
    /// </summary>
    internal Func<PetDefinition, (int Done, int Total)>? PetProgress;
    internal MapFilters? Filters;
    /// <summary>
    /// These five category switches default to on, while the earlier flags default to off.
    /// </summary>
    internal bool Bosses = true;
    internal bool Pets = true;
    internal bool Resources = true;
    internal bool Cubes = true;
    internal bool PetHints = true;
    /// <summary>
    /// Each list starts as an empty collection rather than null.
    /// </summary>
    internal IReadOnlyList<AionDropTracker.Services.Packets.PacketDecoder.Cube> LiveCubes = [];
    internal IReadOnlyList<int> SelectedResources = [];
    internal IReadOnlyList<GatheringRadar.Node> LiveNodes = [];
    internal IReadOnlyList<PetDefinition> TrackedPets = [];
    internal IReadOnlyList<PetDefinition> NeededPets = [];
    internal IReadOnlyList<int> TrackedBosses = [];
    internal IReadOnlyList<int> TrackedNpcs = [];
    internal IReadOnlyList<int> TrackedItems = [];
    internal IReadOnlyList<MapLive.Npc> LiveNpcs = [];
    /// <summary>
    /// The default is the UTC time taken when the instance is created.
    /// </summary>
    internal DateTimeOffset Now = DateTimeOffset.UtcNow;
    internal Func<int, string?>? ItemName;
    internal Func<int, ImageSource?>? ItemIcon;
    internal MapFocus? Focus;
}
