/*
 * Picks which game world the map should show, turns settings and live data into scene input, and
 * drives the floating map overlay's visibility. MapWorldNow resolves the world through a chain of
 * fallbacks, MapInput feeds MapScene.Build, and ShowMapOverlay and FocusMap present the result.
 * PrepareMapScreenshot stages a fixed demo scene in either the overlay card or the map page. The
 * navigation helpers snapshot an identity context and reject reads whose context changed while
 * awaiting. The chime helpers scale an embedded WAV's samples by a volume percentage and cache one
 * player per volume.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tries, in order: the live map id, the world saved for this character, a vote by live
        /// NPCs, then the previous vote; problem is set only when the live id is unknown or nothing
        /// matched.
        /// </summary>
        private MapWorld MapWorldNow(MapSelf? self, out string problem)
        {
            problem = null;
            int mapId = _mapLive.MapId;
            // A nonzero live id is final: an id with no known world returns null with a problem
            // instead of falling through to the guesses below.
            if (mapId != 0)
            {
                var world = MapWorlds.ByMapId(mapId);
                if (world == null)
                    problem = Lang.L("mapNoMapHere");
                return world;
            }

            // The saved world is dropped only when a fresh self position lies outside it by more
            // than half its unit; a stale or missing position keeps it.
            if (_config.MapLastWorld.TryGetValue(MapCharacterKey(), out int lastId) && MapWorlds.ByMapId(lastId) is { } last
                && !(self is { Fresh: true } here && !last.Contains(here.X, here.Y, last.Unit / 2d)))
                return last;

            // Vote: each world scores the number of distinct live NPC ids its content knows. With
            // ids {a,b,c,d}, a world holding a,b,c scores 3 and one holding all four scores 4 and
            // wins; ties keep the earlier world because the comparison is strict.
            int[] ids = _mapLive.Npcs().Select(n => n.NpcId).Distinct().ToArray();
            if (ids.Length >= 3)
            {
                MapWorld best = null;
                int bestCount = 0;
                foreach (var world in MapWorlds.All.Where(w => w.Slug != null))
                {
                    var content = MapContentNow(world);
                    // Worlds whose content is not available yet score nothing and cannot win.
                    if (content == null)
                        continue;
                    int count = ids.Count(content.Npcs.ContainsKey);
                    if (count > bestCount)
                    {
                        bestCount = count;
                        best = world;
                    }
                }
                if (best != null && bestCount >= 3)
                {
                    // The winner is remembered by its first map id, so later calls with fewer than
                    // three NPCs in view still return it.
                    _mapVotedWorld = best.MapIds[0];
                    return best;
                }
            }

            // The remembered vote gets the same fresh-position check as the saved world.
            if (_mapVotedWorld != 0 && MapWorlds.ByMapId(_mapVotedWorld) is { } voted
                && !(self is { Fresh: true } there && !voted.Contains(there.X, there.Y, voted.Unit / 2d)))
                return voted;

            problem = Lang.L("mapWaitingHint");
            return null;
        }

        /// <summary>
        /// overlayCard switches the teleport, village, dungeon, pet, resource and cube toggles to
        /// the overlay's settings; live cubes, nodes and NPCs are filled only when both content and
        /// a self position exist.
        /// </summary>
        private MapSceneInput MapInput(MapContent content, MapSelf? self, bool overlayCard)
        {
            var config = _config;
            var overlay = config.Overlay;
            var focus = _mapFocus?.Item1;
            bool gathering = FarmEntitled && (_gatherSettings?.Accepted ?? false);
            var tracked = _pets.Catalog.Pets.Where(p => _pets.Get(p.Id).Pinned).ToList();
            // Needed pets must have NPCs, not be black-cloud-only, still fall short of the
            // configured goal and not have their type switched off; when the option is off the
            // list is empty.
            var needed = config.MapNeededPets
                ? _pets.Catalog.Pets.Where(p => p.Npcs.Length != 0
                    && !PetCollectionPage.BlackCloudOnly.Contains(p.Id)
                    && MapPage.NeedsGoal(PetKnowledge.Progress(_pets.Get(p.Id).Souls).Item1, config.MapPetGoals)
                    && !config.MapPetTypesOff.Contains(p.Type)).ToList()
                : new List<PetDefinition>();
            bool live = content != null && self.HasValue;

            // The spread expressions copy the collections into new arrays, so later changes to
            // _cubes or the settings sets do not reach the built scene.
            return new MapSceneInput
            {
                Content = content,
                Self = self,
                Overlay = overlayCard,
                Teleports = overlayCard ? overlay.MapShowTeleports : config.MapTeleports,
                Villages = overlayCard ? overlay.MapShowVillages : config.MapVillages,
                Dungeons = overlayCard ? overlay.MapShowDungeons : config.MapDungeons,
                CubeSpots = !overlayCard && config.MapCubeSpots,
                Traces = config.MapTraces,
                Pets = !overlayCard || overlay.MapShowPets,
                Resources = !overlayCard || overlay.MapShowResources,
                Cubes = !overlayCard || overlay.MapShowCubes,
                PetHints = config.MapNeededPets,
                LiveCubes = live && FarmEntitled && config.CubesAccepted
                    ? [.. _cubes]
                    : Array.Empty<PacketDecoder.Cube>(),
                Catalog = _gatherCatalog,
                SelectedResources = gathering ? [.. _gatherSettings.SelectedKeys] : Array.Empty<int>(),
                LiveNodes = live && gathering
                    ? _gatherRadar?.Nodes() ?? Array.Empty<GatheringRadar.Node>()
                    : Array.Empty<GatheringRadar.Node>(),
                TrackedPets = tracked,
                NeededPets = needed,
                PetProgress = p =>
                {
                    // The first progress element decides the goal test above; the scene receives
                    // only the second and third.
                    var progress = PetKnowledge.Progress(_pets.Get(p.Id).Souls);
                    return (progress.Item2, progress.Item3);
                },
                TrackedBosses = [.. overlay.TrackedFieldBossIds],
                TrackedNpcs = [.. config.MapTrackedNpcs],
                Filters = MapFilters.Shared,
                TrackedItems = [.. config.MapTrackedItems],
                ItemName = _names.ItemName,
                ItemIcon = _icons.Of,
                LiveNpcs = live ? _mapLive.Npcs() : Array.Empty<MapLive.Npc>(),
                Now = DateTimeOffset.UtcNow,
                Focus = focus,
            };
        }

        /// <summary>
        /// Does nothing until the main overlay exists; otherwise builds or reuses the map window,
        /// feeds it the scene, and shows or hides it from proximity, foreground and cursor state.
        /// </summary>
        private void ShowMapOverlay(MapWorld world, MapScene scene, MapSelf? self, string problem)
        {
            if (_overlay == null)
                return;
            var settings = _config.Overlay;
            // Owner and settings are compared by reference, so a replaced overlay or settings
            // object forces a new map window.
            if (_mapOverlay != null && (_mapOverlay.Owner != _overlay || _mapOverlay.Settings != settings))
                CloseMapOverlay();
            if (_mapOverlay == null)
            {
                // The close callback turns the map window setting off and saves before closing;
                // the second callback only saves.
                _mapOverlay = new MapOverlayWindow(_overlay, settings, _mapAssets, () =>
                {
                    settings.MapWindow = false;
                    _config.Save();
                    CloseMapOverlay();
                }, () => _config.Save());
                // The window starts at the controller's current target opacity and is registered
                // so it fades together with the main overlay.
                _mapOverlay.Opacity = _overlay.VisibilityController.Target;
                _overlay.VisibilityController.Register(_mapOverlay);
            }
            _mapOverlay.Update(world, scene, self, problem);

            // With near-only on, the map counts as near only when a self position exists and some
            // guide lies within MapNearRange of it.
            bool near = !settings.MapNearOnly
                || (self is { } at && scene.Guides.Any(g => MapView.Closest(g, at) <= settings.MapNearRange));
            bool gameFront = MsqTracker.GameInFront(false);
            bool gameMenuFront = !gameFront && MsqTracker.GameInFront(true);
            bool cursorShown = GameMenuCursor.CursorShown();
            // 18 is the Alt virtual-key code; the mask tests both the key-down bit and the
            // pressed-since-last-query bit.
            bool altDown = (NativeApi.GetAsyncKeyState(18) & 0x8001) != 0;
            // Alt latch: set when the cursor appears while Alt is held, kept while the cursor
            // stays shown even after Alt is released, cleared once the cursor hides.
            if (!cursorShown)
                _mapAltCursor = false;
            else if (!_mapCursorWas && altDown)
                _mapAltCursor = true;
            _mapCursorWas = cursorShown;
            // Hiding for the cursor applies only with the game itself in front, over-menus off,
            // control mode 1, a cursor not opened with Alt, and the mouse not over the map window.
            bool hideForCursor = gameFront && !settings.MapOverMenus && _config.GameControlMode.GetValueOrDefault() == 1
                && cursorShown && !_mapAltCursor && !_mapOverlay.CursorOver();
            _mapNear = near;
            bool show = near && (gameFront || gameMenuFront) && !hideForCursor;
            // Show and Hide are called only on a visibility change.
            if (show && !_mapOverlay.IsVisible)
            {
                _mapOverlay.Show();
                return;
            }
            if (!show && _mapOverlay.IsVisible)
                _mapOverlay.Hide();
        }

        /// <summary>
        /// Falls back from this character's saved world to the last valid world among all saved
        /// entries, then map 1110, then the first known world.
        /// </summary>
        private MapWorld MapBrowseWorld()
        {
            var world = _config.MapLastWorld.TryGetValue(MapCharacterKey(), out int id) ? MapWorlds.ByMapId(id) : null;
            return world
                ?? _config.MapLastWorld.Values.Select(MapWorlds.ByMapId).LastOrDefault(w => w != null)
                ?? MapWorlds.ByMapId(1110)
                ?? MapWorlds.All[0];
        }

        /// <summary>
        /// The slug is matched case-insensitively; without a matching world or an open main window,
        /// siteUrl is opened through the shell if given, and any failure of that launch is ignored.
        /// </summary>
        internal static void ShowOnMap(string slug, int[] npcs, string title, (double, double)? at = null, string icon = null, string siteUrl = null)
        {
            var world = MapWorlds.All.FirstOrDefault(w => w.Slug != null && string.Equals(w.Slug, slug, StringComparison.OrdinalIgnoreCase));
            var main = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            if (world == null || main == null)
            {
                if (siteUrl != null)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(siteUrl) { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                }
                return;
            }
            // An optional point becomes a one-element array, otherwise an empty one.
            main.FocusMap(new MapFocus(world, title, npcs, at.HasValue ? [at.Value] : Array.Empty<(double, double)>(), icon));
        }

        /// <summary>
        /// Stores the focus with its time; when it is on the current world and the overlay is
        /// wanted and in range, a refresh is enough, otherwise the main window is restored,
        /// activated and switched to the map page.
        /// </summary>
        internal void FocusMap(MapFocus focus)
        {
            _mapFocus = (focus, DateTime.UtcNow);
            // Reference comparison, so the focus must carry the same world object that MapWorldNow
            // returns.
            bool sameWorld = ReferenceEquals(MapWorldNow(_mapSelf, out _), focus.World);
            if (sameWorld && MapOverlayWanted && (_mapNear || !_config.Overlay.MapNearOnly))
            {
                _ = RefreshMapAsync();
                return;
            }
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            if (!IsVisible)
                Show();
            Activate();
            Map_MenuClick(this, new RoutedEventArgs());
            _mapPage.ShowFocus(focus, sameWorld);
            _ = RefreshMapAsync();
        }

        private void ClearMapFocus()
        {
            _mapFocus = null;
            _ = RefreshMapAsync();
        }

        /// <summary>
        /// Stages a fixed demo: self near a field boss or the most-spawned NPC, the two nearest
        /// pets, one resource node and one cube, then renders it in an overlay card or the map page
        /// and returns the window that shows it.
        /// </summary>
        internal async Task<Window> PrepareMapScreenshot(bool overlayCard, int mapId = 1110, string tab = null, string search = null)
        {
            if (tab != null)
                _config.MapTab = tab;
            // Consent is reset to not accepted when the --map-consent argument is present.
            _config.MapAccepted = !Environment.GetCommandLineArgs().Contains("--map-consent");
            _mapClosed = true;
            var world = MapWorlds.ByMapId(mapId) ?? MapWorlds.ByMapId(1110);
            var content = await _mapAssets.Content(world)
                ?? throw new InvalidOperationException("Map data missing in " + MapAssets.Root);

            var boss = FieldBosses.All.FirstOrDefault(b => content.Npcs.ContainsKey(b.Npc));
            var anchor = boss != null
                ? content.Npcs[boss.Npc].Spawns[0]
                : content.Npcs.Values.OrderByDescending(n => n.Spawns.Length).First().Spawns[0];
            // Self sits at a fixed offset from the anchor spawn; an anchor at (50000, 20000) gives
            // (41000, 26000).
            var self = new MapSelf(anchor.X - 9000d, anchor.Y + 6000d, 0d, 35, true);

            double Distance(MapPoint point) => Math.Sqrt(Math.Pow(point.X - self.X, 2) + Math.Pow(point.Y - self.Y, 2));

            // Pets are ranked by their nearest spawn; DefaultIfEmpty gives double.MaxValue instead
            // of letting Min throw on an empty sequence.
            var pets = _pets.Catalog.Pets
                .Where(p => p.Npcs.Any(content.Npcs.ContainsKey))
                .OrderBy(p => p.Npcs.Where(content.Npcs.ContainsKey)
                    .SelectMany(n => content.Npcs[n].Spawns)
                    .Select(Distance)
                    .DefaultIfEmpty(double.MaxValue)
                    .Min())
                .Take(2)
                .ToList();
            var catalog = _gatherCatalog ?? new GatheringCatalog();
            // A resource layer ("res-…") belongs to the kind whose Russian or English name it carries.
            bool Holds(MapLayer l, GatheringCatalog.Kind k) => l.Id.StartsWith("res-", StringComparison.Ordinal)
                && (string.Equals(l.Name, k.Ru, StringComparison.OrdinalIgnoreCase) || string.Equals(l.Name, k.En, StringComparison.OrdinalIgnoreCase));
            // The first catalog kind with a matching resource layer is used, and node is that
            // layer's point closest to self, or null if the layer has no points.
            var kind = catalog.All.FirstOrDefault(k => content.Layers.Any(l => Holds(l, k)));
            var node = kind == null ? null : content.Layers.First(l => Holds(l, kind)).Points.MinBy(Distance);

            // The normal input is built first and then overridden, so the demo does not depend on
            // pinned pets, selections or live capture.
            var input = MapInput(content, self, overlayCard);
            input.TrackedPets = pets;
            input.NeededPets = Array.Empty<PetDefinition>();
            input.Catalog = catalog;
            input.SelectedResources = kind != null ? [kind.Key] : Array.Empty<int>();
            input.LiveNodes = kind != null && node != null
                ? [new GatheringRadar.Node(1u, kind.EnvironmentIds[0], node.X, node.Y, 0d, 1L, default)]
                : Array.Empty<GatheringRadar.Node>();
            input.LiveCubes = [new PacketDecoder.Cube(2u, 1200036, true, (float)self.X + 2500f, (float)self.Y - 1800f, 0f, "near", DateTime.UtcNow, false)];
            input.TrackedBosses = boss != null ? [boss.Id] : Array.Empty<int>();
            var scene = MapScene.Build(input);

            // Rebuild mutates the shared input's Self and rebuilds, letting the bench render the
            // same scene from other positions.
            MapScene Rebuild(MapSelf at)
            {
                input.Self = at;
                return MapScene.Build(input);
            }

            if (overlayCard)
            {
                // The card has no owner, default settings and no-op callbacks, so closing it saves
                // nothing.
                var card = new MapOverlayWindow(null, new OverlaySettings(), _mapAssets, () => { }, () => { })
                {
                    Left = 40d,
                    Top = 40d,
                };
                card.Show();
                card.Update(world, scene, self, null);
                card.AssertLockTarget();
                await WaitForMapTiles(card.View);
                await RunMapBenchAsync(self, card.View, Rebuild, (next, at) => card.Update(world, next, at, null));
                return card;
            }

            // Reuses an existing page; a new one gets no-op callbacks.
            _mapPage ??= new MapPage(new MapPageHost(_config, _pets, catalog, _gatherSettings, _names, _icons,
                () => { }, () => { }, () => { }, null), _mapAssets);
            HostedPageContent.Content = _mapPage;
            Page(22);
            _mapPage.Update(world, world, content, scene, self, null, null);
            if (search != null)
                _mapPage.Search(search);
            // The view follows self at zoom -1 before the tiles are awaited.
            _mapPage.View.Follow = true;
            _mapPage.View.Zoom = -1d;
            await WaitForMapTiles(_mapPage.View);
            await RunMapBenchAsync(self, _mapPage.View, Rebuild, (next, at) => _mapPage.Update(world, world, content, next, at, null, null));
            return this;
        }

        /// <summary>
        /// Runs at most 60 rounds, each repainting, waiting for idle and then 150 ms (about 9
        /// seconds in all); it stops early once nothing is loading, but only from the fifth round
        /// on.
        /// </summary>
        private async Task WaitForMapTiles(MapView view)
        {
            for (int i = 0; i < 60; i++)
            {
                view.InvalidateVisual();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                await Task.Delay(150);
                if (_mapAssets.Loading == 0 && i > 3)
                    break;
            }
            // One last repaint after the loop.
            view.InvalidateVisual();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Must run on the dispatcher; identity is read under the decoder's lock and the native fix
        /// with a volatile read, so the snapshot matches one decoder state.
        /// </summary>
        private NavigationRequest NavigationContext()
        {
            Dispatcher.VerifyAccess();
            CubeNativePosition.Identity identity;
            lock (_capture.Decoder)
            {
                identity = new CubeNativePosition.Identity(_capture.Decoder.OwnId, _capture.Decoder.OwnName, _capture.Decoder.ServerId);
            }
            return new NavigationRequest(identity, Volatile.Read(ref _nativeFix), ProAccessSession.Current.Epoch);
        }

        /// <summary>
        /// Checks before and after the await: a read that finishes after closing, a loss of
        /// entitlement or an identity change is returned as rejected instead of as a stale sample.
        /// </summary>
        private async Task<NavigationSample> ReadNavigationAsync(double? nearX = null, double? nearY = null)
        {
            var context = NavigationContext();
            if (_navigationClosed || !FarmEntitled)
                return NativeNavigationSampler.Rejected(context, "Navigation unavailable");
            var sample = await _navigation.ReadAsync(context, nearX, nearY);
            if (_navigationClosed || !FarmEntitled || !NativeNavigationSampler.Same(NavigationContext(), context))
                return NativeNavigationSampler.Rejected(context, "Navigation context changed");
            return sample;
        }

        /// <summary>
        /// Releases the native reader only when no consumer remains: cube arrow, gathering with the
        /// overlay shown, or the map reading positions.
        /// </summary>
        private void ReleaseNavigationIfUnused()
        {
            Dispatcher.VerifyAccess();
            bool overlayShown = _overlay?.IsVisible ?? false;
            bool cubeArrow = FarmEntitled && _config.CubesAccepted && _config.CubeArrow;
            bool gatherSelected = FarmEntitled && !_gatherClosed && (_gatherSettings?.SelectedKeys.Count > 0);
            bool gathering = gatherSelected && overlayShown;
            if (!cubeArrow && !gathering && !MapReading)
                _navigation.Release();
        }

        /// <summary>
        /// Permanent close disposes the reader and sets the flag that makes every later
        /// ReadNavigationAsync reject; otherwise the reader is only released.
        /// </summary>
        private void CloseNavigation(bool permanently = false)
        {
            Dispatcher.VerifyAccess();
            if (permanently)
            {
                _navigationClosed = true;
                _navigation.Dispose();
                return;
            }
            _navigation.Release();
        }

        /// <summary>
        /// Copies the embedded chime WAV into a byte array.
        /// </summary>
        private static byte[] ReadChime()
        {
            using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("AionDropTracker.cube_chime.wav");
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }

        /// <summary>
        /// Walks RIFF chunks from offset 12, each an ASCII id plus a little-endian size, to find
        /// "data"; without one an unscaled copy comes back. Samples are read as 16-bit values
        /// scaled by volume percent, e.g. 1000 at 50 becomes 500.
        /// </summary>
        internal static byte[] ScaleWav(byte[] source, int volume)
        {
            var data = (byte[])source.Clone();
            int chunk = 12;
            while (chunk + 8 <= data.Length && Encoding.ASCII.GetString(data, chunk, 4) != "data")
                chunk += 8 + BitConverter.ToInt32(data, chunk + 4);
            if (chunk + 8 > data.Length)
                return data;
            // The data end is clipped to the array, and an odd trailing byte is left unchanged.
            int end = Math.Min(data.Length, chunk + 8 + BitConverter.ToInt32(data, chunk + 4));
            for (int i = chunk + 8; i + 1 < end; i += 2)
                BitConverter.TryWriteBytes(data.AsSpan(i), (short)(BitConverter.ToInt16(data, i) * volume / 100));
            return data;
        }

        /// <summary>
        /// Zero or negative volume plays nothing; the player is rebuilt only when the volume
        /// changes and reused otherwise.
        /// </summary>
        internal static void PlayChime(int volume)
        {
            if (volume <= 0)
                return;
            if (_chime == null || _chimeVolume != volume)
            {
                _chime = new SoundPlayer(new MemoryStream(ScaleWav(ChimeWav, volume)));
                _chimeVolume = volume;
            }
            _chime.Play();
        }
    }
}
