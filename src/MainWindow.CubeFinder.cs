/*
 * Tracks hidden cubes decoded from packets and shows the chosen one in the finder panel and on the
 * overlay. ReceiveCube updates the shared _cubes list and per-cube notes, and can delay an
 * out-of-range change with a timer. It then calls ShowCubeAlert, which redraws the panel through
 * DrawCubeFinder. Both pick the target through _cubeTarget.Select and read _lastArrow. CubeLog
 * keeps a capped diagnostic file, and the two Smoke methods drive navigation, pause and config
 * checks that throw on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the chosen cube on the overlay alert and decides whether the arrow follows it.
    /// </summary>
    void ShowCubeAlert(bool redrawFinder = true)
    {
        // Redraw first so the panel matches the list even when the alert returns early because
        // farming isn't entitled or cubes aren't accepted.
        if (redrawFinder) DrawCubeFinder();
        if (!FarmEntitled || !_config.CubesAccepted) return;

        // Select returns an entity id. When no list entry matches, FirstOrDefault gives a default
        // value whose Entity is 0, and the code below treats that as no cube.
        var chosen = _cubes.FirstOrDefault(x => x.Entity == _cubeTarget.Select(_cubes, _lastArrow, DateTime.UtcNow));
        // Opening cubes count as close too, so two near cubes and one opening cube give 3.
        int near = _cubes.Count(x => x.State is "near" or "opening");

        // There is no evidence without a cube. An opening cube gets its own text. Otherwise the
        // text is the count text when more than one cube is close, or the single text, followed by
        // the cube's stored note (nothing when none is stored).
        string? evidence = chosen.Entity == 0 ? null
            : chosen.State == "opening" ? Lang.L("cs168")
            : (near > 1 ? Lang.L("cs169", near) : Lang.L("cs170")) + _cubeNotes.GetValueOrDefault(chosen.Entity);
        _overlay?.SetCubeAlert(evidence, chosen.Entity != 0 ? CubePlaces.Match(chosen.X, chosen.Y) : null);

        // The arrow only follows a chosen cube that is near.
        _arrowCube = _config.CubeArrow && chosen.Entity != 0 && chosen.State == "near" ? chosen : null;
        // With nothing to follow, the old reading and the overlay direction are cleared so no
        // stale bearing remains.
        if (_arrowCube is null)
        {
            _lastArrow = null;
            _overlay?.SetCubeDirection(null, null, 0, 0);
        }
    }

    void DrawCubeFinder()
    {
        // Returns when the finder controls are not available.
        if (CubeFinderName is null) return;

        // Uses the same selection as ShowCubeAlert, but skips it entirely when cubes aren't
        // accepted.
        var cube = !_config.CubesAccepted
            ? default
            : _cubes.FirstOrDefault(x => x.Entity == _cubeTarget.Select(_cubes, _lastArrow, DateTime.UtcNow));
        bool hasCube = FarmEntitled && _config.CubesAccepted && cube.Entity != 0;
        CubeFinderEmpty.Visibility = hasCube ? Visibility.Collapsed : Visibility.Visible;
        // The arrow needs both a cube and a last reading that carries a direction.
        CubeFinderArrow.Visibility = hasCube && _lastArrow is { HasDirection: true } ? Visibility.Visible : Visibility.Collapsed;
        CubeFinderName.Visibility = CubeFinderState.Visibility = CubeFinderDistance.Visibility = hasCube ? Visibility.Visible : Visibility.Collapsed;
        // The map button starts hidden and is shown below only when the cube's position matches a
        // known place.
        CubeFinderMap.Visibility = Visibility.Collapsed;
        if (!hasCube)
        {
            // Clears the height indicator so no old height shows with the empty state.
            CubeFinderHeight.Update(null);
            return;
        }

        CubeFinderName.Text = Lang.L("cubeFinderName") + " · " + (cube.Dark ? Lang.L("cs162") : Lang.L("cs163"));
        CubeFinderState.Text = cube.State switch
        {
            "near" => Lang.L("cs157"),
            "opening" => Lang.L("cs158"),
            "opened" => Lang.L("cs159"),
            _ => Lang.L("cs160"),
        };
        if (_cubeNotes.TryGetValue(cube.Entity, out var openNote) && !string.IsNullOrWhiteSpace(openNote))
            CubeFinderState.Text += " · " + openNote;
        if (_config.CubeArrow && !string.IsNullOrWhiteSpace(_cubeArrowProblem))
            CubeFinderState.Text += " · " + _cubeArrowProblem;
        CubeFinderState.ToolTip = _cubeArrowProblem;
        // Distances under 5 m show the close text. For example, 3 m gives cs417, while 12 m gives
        // cs418 filled with 12.
        CubeFinderDistance.Text = _lastArrow is { } distance ? distance.Metres < 5 ? Lang.L("cs417") : Lang.L("cs418", distance.Metres) : "";
        CubeFinderHeight.Update(_lastArrow?.HeightMetres);
        if (_lastArrow is { HasDirection: true } heading)
            CubeFinderArrowRotation.Angle = CubeNativePosition.Bearing(heading, CubeMinimap.Z3(cube.X), CubeMinimap.Z3(cube.Y));

        if (CubePlaces.Match(cube.X, cube.Y) is { } place)
        {
            CubeFinderMap.Visibility = Visibility.Visible;
            CubeFinderMap.Tag = place;
            // Removing before adding keeps exactly one handler however many times the panel is
            // redrawn.
            CubeFinderMap.Click -= CubeFinderMap_Click;
            CubeFinderMap.Click += CubeFinderMap_Click;
        }
    }

    void CubeFinderMap_Click(object sender, RoutedEventArgs e)
    {
        // The tag holds the place point stored by DrawCubeFinder.
        if (CubeFinderMap.Tag is CubePlaces.Point point) ShowCubeOnMap(point);
    }

    /// <summary>
    /// Opens the map at the place's slug and coordinates, with the cube label, image key and the
    /// place's link.
    /// </summary>
    internal static void ShowCubeOnMap(CubePlaces.Point point) =>
        ShowOnMap(point.Slug, [], Lang.L("mapCubeSpot"), (point.X, point.Y), "P_Img_HiddenCube_01_V04", point.Url);

    void CubeLog(string text, bool throttle = false)
    {
        // Nothing is written during smoke runs.
        if (App.Smoke) return;
        // A throttled call is dropped if any write, throttled or not, happened within the last 5
        // seconds.
        if (throttle && (DateTime.Now - _cubeLogAt).TotalSeconds < 5) return;
        _cubeLogAt = DateTime.Now;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor");
            string file = Path.Combine(dir, "cubes.log");
            Directory.CreateDirectory(dir);
            // Keeps the last 400 existing lines plus the new one and rewrites the whole file, so
            // it never grows past 401 lines.
            var lines = File.Exists(file) ? File.ReadAllLines(file).TakeLast(400).ToList() : new List<string>();
            lines.Add($"{DateTime.Now:dd.MM HH:mm:ss} {text}");
            File.WriteAllLines(file, lines);
        }
        catch { }
    }

    void ReceiveCube(PacketDecoder.Cube cube) => ReceiveCube(cube, false);
    void ReceiveCube(PacketDecoder.Cube cube, bool held)
    {
        // Replayed packets are not logged again.
        if (!_replaying)
            CubeLog($"cube {cube.State} entity={cube.Entity} id={cube.Id} xyz={cube.X:0},{cube.Y:0},{cube.Z:0} place={CubePlaces.Match(cube.X, cube.Y)?.Key ?? "none"} pro={FarmEntitled} accepted={_config.CubesAccepted} arrow={_config.CubeArrow} template={CubeMinimap.HasTemplate}");
        if (!FarmEntitled || !_config.CubesAccepted) return;

        // The index is -1 for a cube not yet in the list.
        int i = _cubes.FindIndex(x => x.Entity == cube.Entity);

        // A near cube that goes out of range is held for a few seconds before the change is applied.
        // Any later action for the cube replaces the hold with the decoded state.
        if (!held && !_replaying && cube.State == "out of range" && i >= 0 && _cubes[i].State == "near")
        {
            // The timestamp identifies this hold. A newer hold overwrites it, and any other action
            // for the cube removes it, so an older timer finds no match and does nothing.
            var left = _cubeLeft[cube.Entity] = DateTime.UtcNow;
            var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            hold.Tick += (_, _) =>
            {
                hold.Stop();
                if (_cubeLeft.TryGetValue(cube.Entity, out var t) && t == left)
                {
                    _cubeLeft.Remove(cube.Entity);
                    // Passing held as true skips the hold branch, so the out-of-range state is
                    // applied this time.
                    ReceiveCube(cube, true);
                }
            };
            hold.Start();
            return;
        }
        // Any action other than a fresh hold cancels a pending one.
        _cubeLeft.Remove(cube.Entity);

        if (cube.State == "gone")
        {
            // A gone cube loses both its list entry and its note.
            if (i >= 0) _cubes.RemoveAt(i);
            _cubeNotes.Remove(cube.Entity);
            ShowCubesStatus();
            ShowCubeAlert();
            return;
        }
        // Unknown cubes enter the list only when they are near; other states for them are ignored.
        if (i < 0 && cube.State != "near") return;

        // True when the cube is first seen near, or moves to near from another state.
        bool newlyNear = cube.State == "near" && (i < 0 || _cubes[i].State != "near");
        if (newlyNear)
        {
            var known = _cubePlaces.Find(cube);
            // The note is empty for an unknown place; otherwise it reflects whether the remembered
            // place was opened.
            _cubeNotes[cube.Entity] = known == null ? "" : known.Opened ? Lang.L("cs173") : Lang.L("cs174");
            if (!_replaying) _cubePlaces.Remember(cube);
        }
        if (cube.State == "opened")
        {
            // Only cubes opened by us are remembered on opening.
            if (!_replaying && cube.OpenedByUs) _cubePlaces.Remember(cube);
            _cubeOpenedEntity = cube.Entity;
            // Records which cube opened and keeps it for five seconds.
            _cubeOpenedUntil = DateTime.Now.AddSeconds(5);
        }

        // For example, with [A,B,C], B turning opened is reinserted at index 1, while B turning
        // near again moves to the front, giving [B,A,C].
        if (i >= 0) _cubes.RemoveAt(i);
        if (i < 0 || cube.State == "near") _cubes.Insert(0, cube);   // a newly found one goes first
        else _cubes.Insert(i, cube);                                 // a state change keeps its place
        ShowCubesStatus();

        ShowCubeAlert();
        if (newlyNear && _config.CubeSound)
        {
            // Chime failures are ignored so they can't interrupt cube handling.
            try { PlayChime(_config.CubeVolume); } catch { }
        }
    }

    /// <summary>Clickable nav (same routing as smoke — keep one code path).</summary>
    internal async Task SmokePage(int page)
    {
        // Page 8 is reached through the main menu rather than the side navigation.
        if (page == 8)
        {
            MainMenu.Items.OfType<MenuItem>().Single(m => m.Tag?.ToString() == "8")
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        }
        else
        {
            // Side buttons are either direct children or inside grids. SingleOrDefault throws if
            // two buttons share a tag.
            var b = SideNav.Children.OfType<Button>().Concat(SideNav.Children.OfType<Grid>().SelectMany(g => g.Children.OfType<Button>()))
                .SingleOrDefault(x => x.Tag?.ToString() == page.ToString());
            if (b is null) throw new Exception($"Side navigation button missing for page {page}");
            b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        // Pages 17 and 18 have their own checks, and the hosted page must also have content
        // loaded.
        if (page is 17 or 18)
        {
            if (!(page == 17 ? PagePets.Visibility == Visibility.Visible : PageHosted.Visibility == Visibility.Visible && HostedPageContent.Content is not null))
                throw new Exception($"Navigation did not open its page {page}");
            return;
        }
        FrameworkElement target = page switch {
            1 => PageHome,
            2 => PageHistory,
            3 => PageGoals,
            6 => PagePvp,
            7 => PageSoon,
            8 => PageSettings,
            11 => PageDps,
            12 => PageCubes,
            13 => PageNews,
            14 => PageQuests,
            16 => PageEvents,
            _ => PageHome,
        };
        // The target must be visible, and the home page must be collapsed unless page 1 was
        // requested.
        if (target.Visibility != Visibility.Visible || (page != 1 && PageHome.Visibility != Visibility.Collapsed))
            throw new Exception($"Side navigation failed for page {page}");
        if (page == 11)
        {
            // The DPS view is paused before its own check runs.
            DpsView.Pause();
            await DpsView.SmokeCheck();
            if (PageDps.Visibility != Visibility.Visible) throw new Exception("DPS tab missing");
        }
    }

    internal void SmokeHiddenCardPauseAndConfig()
    {
        // A hidden card must not remain among the tiles.
        bool had = _config.HomeBlocks.TryGetValue("time", out bool wasOn);
        // Hides the time card, checks it is gone from the tiles, then restores the earlier value
        // or removes the key.
        _config.HomeBlocks["time"] = false;
        ShowTiles();
        if (Tiles.Items.Cast<Tile>().Any(t => t.Label == Lang.L("cs175"))) throw new Exception("Hidden card remains in visual tree");
        if (had) _config.HomeBlocks["time"] = wasOn; else _config.HomeBlocks.Remove("time");

        // Builds a one-minute session that started counting two seconds ago.
        _session = new FarmSession { StartedAt = DateTime.Now.AddMinutes(-1), Seconds = 60 };
        _countingSince = DateTime.Now.AddSeconds(-2);
        // The simulated click pauses the session.
        Pause_Click(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent });
        int frozen = _session.Seconds;
        long frozenHour = _session.PerHour(100);
        // Moving the counting start back a minute and queueing 100 XP would change the seconds,
        // the rate or the experience if the pause didn't hold.
        _countingSince = DateTime.Now.AddMinutes(-1);
        _incoming.Enqueue(new LogEvent(LogEventKind.Xp, DateTime.Now, "", 100L, 0, 1));
        Tick();
        if (_session.Seconds != frozen || _session.PerHour(100) != frozenHour || _session.Experience != 0)
            throw new Exception("Pause did not freeze counters and rates");
        // The second click resumes the session. XP queued while paused must not be applied
        // afterwards.
        Pause_Click(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent });
        Tick();
        if (_session.Experience != 0) throw new Exception("Paused packets replayed on resume");

        // Pausing twice and then starting must not throw; the session is then reset.
        FarmPause(); FarmPause(); FarmStart();
        _session = null; _paused = false;

        // The goal history add and delete round trip runs only outside smoke runs.
        if (!App.Smoke)
        {
            var goal = new FarmGoal { Kind = GoalKind.Kills, Target = 10, StartedAt = DateTime.Now.AddMinutes(-2) };
            Goals.Keep(goal, 5, DateTime.Now);
            var item = Goals.History().FirstOrDefault(e => e.Title == goal.Title && e.Progress == 5);
            if (item is null) throw new Exception("Goal history add failed");
            Goals.Delete(item.Id);
            if (Goals.History().Any(e => e.Id == item.Id)) throw new Exception("Goal history delete failed");
        }
        // Sets a hotkey, saves, and checks the value survives the save, then restores or removes
        // it and saves again.
        bool hadHotkey = _config.Hotkeys.TryGetValue("lock", out var oldHotkey);
        _config.Hotkeys["lock"] = "Ctrl+Alt+K";
        _config.Save();
        if (_config.Hotkeys.GetValueOrDefault("lock") != "Ctrl+Alt+K") throw new Exception("Screenshot config isolation failed");
        if (hadHotkey) _config.Hotkeys["lock"] = oldHotkey; else _config.Hotkeys.Remove("lock");
        _config.Save();
        // Redraws the tiles and buttons after the temporary changes.
        ShowTiles(); Buttons();
    }
}
