/*
 * Puts the window into fixed sample states for screenshots, chosen by a page name.
 * PrepareScreenshot replaces the live session, goal and goal history with sample data, and for
 * some pages also changes config fields such as region, alarms, licence and cube options. It then
 * redraws the views and picks a page number, and page-specific branches adjust the result. The
 * other methods build the achievement, hosted and pet pages over preview data and switch to their
 * page numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow
{
    internal void PrepareScreenshot(string page)
    {
        // Seconds of 4980 equal 83 minutes, which matches the StartedAt offset.
        _session = new FarmSession
        {
            Name = Lang.L("cs176"), StartedAt = DateTime.Now.AddMinutes(-83), Seconds = 4980,
            Location = Lang.L("cs177"), Kinah = 286450, Experience = 1890200, Abyss = 420,
            PersonalKills = 2, Deaths = 1,
            Kills = new() { [Lang.L("cs178")] = 128 },
            Drops =
            [
                new DropRow { ItemId = 534660073, Name = Lang.L("cs179"), Count = 2 },
                new DropRow { ItemId = 210660021, Name = Lang.L("cs180"), Count = 1 },
            ],
            Loot = page == "main-empty" ? [] : [.. LootView.SampleLoot()],
        };
        _countingSince = DateTime.Now;
        // The goals page shows a time goal with target 90; every other page shows a kills goal
        // with target 200.
        _goal = page == "goals"
            ? new FarmGoal { Kind = GoalKind.Time, Target = 90, StartedAt = DateTime.Now.AddMinutes(-83) }
            : new FarmGoal { Kind = GoalKind.Kills, Target = 200, StartedAt = DateTime.Now.AddMinutes(-83) };
        // A single finished history entry that spans two hours and ends a day before now.
        GoalHistory.ItemsSource = new[] { new Goals.Entry(Guid.NewGuid(), page == "goals" ? Lang.L("cs098") : Lang.L("cs092"), 100, 100, DateTime.Now.AddDays(-1).AddHours(-2), DateTime.Now.AddDays(-1), true, page == "goals" ? AionDropTracker.Services.GoalKind.Time : AionDropTracker.Services.GoalKind.Kills, 0) };
        _lootExpanded = page == "main-wide";
        ShowLootSpread();
        ShowCaptureStatus();
        ShowTiles();
        ShowLoot();
        ShowGoal();
        Buttons();
        // Maps the page name to a page number. Names that are not listed, such as main-empty,
        // main-wide and black-cloud, fall back to 1 before the branches below.
        Page(page switch
        {
            "main" => 1,
            "goals" => 3,
            "settings" or "settings-alerts" or "settings-alarms" or "settings-energy" or "settings-discord" or "settings-hotkeys" or "settings-language" => 8,
            "news" => 13,
            "pvp" => 6,
            "dps" or "dps-skills" or "dps-segments" => 11,
            "duels" or "duels-result" => 7,
            "cubes" => 12,
            "history" => 2,
            "quests" => 14,
            "buy" => 15,
            "events-shugo" or "events" or "events-active" or "events-rift" => 16,
            _ => 1,
        });
        if (page == "black-cloud")
        {
            HostedPageContent.Content = new BlackCloudPage(_config);
            Page(21);
        }
        if (page == "events-active")
        {
            _config.OnlineRegion = "eu";
            // Pins the schedule clock to a fixed instant so that the events page always renders
            // the same state.
            GameSchedule.NowOverride = new DateTimeOffset(2026, 10, 5, 9, 30, 0, TimeSpan.Zero);
            ShowEvents();
        }
        if (page is "events-rift" or "events-shugo")
        {
            _config.OnlineRegion = "eu";
            GameSchedule.NowOverride = new DateTimeOffset(2026, 10, 5, 3, 30, 0, TimeSpan.Zero);
            OpenEventsGroup(page == "events-rift" ? "rift" : "shugo");
        }
        if (page is "duels" or "duels-result")
        {
            _duels.Preview(SampleDuel(page == "duels-result"));
            ShowDuel();
        }
        // Checks the settings tab whose Uid matches: discord, look or keys for their pages, and
        // alerts for the rest.
        if (page is "settings-alerts" or "settings-alarms" or "settings-discord" or "settings-energy" or "settings-language" or "settings-hotkeys")
            foreach (var item in SettingsNav.Children.OfType<System.Windows.Controls.RadioButton>())
                item.IsChecked = item.Uid == (page == "settings-discord" ? "discord" : page == "settings-language" ? "look" : page == "settings-hotkeys" ? "keys" : "alerts");
        // Scrolling is queued at Loaded priority so that it runs after layout.
        if (page == "settings-energy") Dispatcher.BeginInvoke(() => ShareBossTimersToggle.BringIntoView(new Rect(0, 0, 10, 400)), System.Windows.Threading.DispatcherPriority.Loaded);
        if (page == "settings-alarms")
        {
            _config.Alerts.Custom =
            [
                new CustomAlarm { Time = "19:55", Days = 42 },
                new CustomAlarm { Name = "Legion", Time = "21:30", On = false },
            ];
            DrawCustomAlarms();
            Dispatcher.BeginInvoke(() => EvCustom.BringIntoView(new Rect(0, 0, 10, 400)), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        if (page == "pro-ending")
        {
            // Sets a licence that expires 2.4 days from now, then shows the main page.
            _licensed = true;
            _config.LicenseUntil = DateTimeOffset.Now.AddDays(2.4).ToUnixTimeMilliseconds();
            ShowPro(null);
            Page(1);
        }
        if (page == "cubes")
        {
            _config.CubesAccepted = true;
            CubesAccept.IsChecked = true;
            _config.CubeArrow = true;
            CubesArrow.IsChecked = true;
            // One sample cube. The arrow reading is placed at the cube's Z3 coordinates shifted by
            // -3 and +12, and the cube's note is set to an empty string.
            var cube = new PacketDecoder.Cube(900001, 1200001, true, -196878, 4894, 25243,
                "near", DateTime.Now, false);
            _cubes.Clear();
            _cubes.Add(cube);
            _cubeNotes[cube.Entity] = "";
            _lastArrow = new CubeMinimap.Reading(
                CubeMinimap.Z3(cube.X) - 3, CubeMinimap.Z3(cube.Y) + 12,
                28, .92, 84, null, true);
            ShowCubesStatus();
            DrawCubeFinder();
        }
        if (page == "update")
        {
            UpdateToastText.Text = Lang.L("cs153", "0.2.0", AppVersion.ToString(3)) + " " + Lang.L("cs152") + ".";
            UpdateToast.Visibility = Visibility.Visible;
        }
    }
    internal void PrepareAchievementScreenshot(string page, AionDropTracker.Services.AchievementStore store, AionDropTracker.Services.AchievementCatalog catalog, IReadOnlyList<uint>? previewOrder = null)
    {
        // The free and passes flags both come from the page name, and notify-mode changes are
        // written straight into the live config.
        _achievementPage = new AchievementWindow(store, catalog, page == "achievements-free", null, () => page == "achievements-passes", _ => { }, page == "achievements-passes", () => _config.Alerts.AchievementNotifyMode, mode => _config.Alerts.AchievementNotifyMode = mode, previewOrder, page != "achievements-free");
        AchievementPageHost.Content = _achievementPage;
        Page(20);
        _achievementPage.PreparePreview(page);
    }
    internal void PrepareHostedScreenshot(string page)
    {
        // The progress and support pages return early; any other name shows the resource
        // selection, using cached catalog and settings when present.
        if (page == "progress-page") { HostedPageContent.Content = TakeContent(ProgressWindow.PreviewEmbedded()); Page(18); return; }
        if (page == "support-page") { HostedPageContent.Content = new SupportPage(); Page(23); return; }
        _gatherMenu = new ResourceSelectionWindow(_gatherCatalog ?? new AionDropTracker.Services.GatheringCatalog(), _gatherSettings ?? AionDropTracker.Services.GatheringSettings.Load(), () => { }, true);
        HostedPageContent.Content = TakeContent(_gatherMenu);
        Page(19);
    }
    internal void PreparePetPageScreenshot(string page, PetKnowledge? provided = null)
    {
        // Uses the supplied knowledge, or else loads a preview file beside the executable.
        var knowledge = provided ?? new PetKnowledge(System.IO.Path.Combine(AppContext.BaseDirectory, "pets-page-preview.json"), false, false);
        int? current = null;
        // Sets every pet with Need above 0 to 5 and four NPCs to 29, 27, 28 and 26. It then zeroes
        // one pet picked by its Ru value and every card after the first 205, and pins NPC 1002 as
        // current.
        if (page == "pets-page-f2")
        {
            var npcIds = new[] { 1002, 1003, 1046, 1183 };
            var cards = knowledge.Catalog.Pets.Where(p => p.Need > 0).OrderBy(p => p.Id).ToArray();
            foreach (var pet in cards) knowledge.Set(pet.Id, 5);
            foreach (var npc in npcIds) knowledge.Set(npc, npc switch { 1002 => 29, 1003 => 27, 1046 => 28, _ => 26 });
            var resetPet = knowledge.Catalog.Pets.First(p => p.Ru == "Фосса");
            knowledge.Set(resetPet.Id, 0);
            foreach (var pet in cards.Skip(205)) knowledge.Set(pet.Id, 0);
            current = 1002;
            knowledge.Pin(1002, true);
        }
        else if (page != "pets-page-free")
        {
            // Other paid pages give each pet with at least one known NPC a value cycled from six:
            // index 7 gives 7 % 6 = 1, so 4. The first such pet is pinned and made current.
            var cards = knowledge.Catalog.Pets.Where(p => p.Npcs.Select(knowledge.Npc).Any(n => n is not null)).ToArray();
            for (var i = 0; i < cards.Length; i++) knowledge.Set(cards[i].Id, new[] { 24, 4, 36, 73, 104, 9 }[i % 6]);
            if (cards.Length > 0) { current = cards[0].Id; knowledge.Pin(cards[0].Id, true); }
        }
        _petPage = new PetCollectionPage(knowledge, new(), page == "pets-page-free", () => { }, current, page);
        PetPageHost.Content = _petPage;
        Page(17);
    }
}
