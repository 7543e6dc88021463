/*
 * Runs part of the main window's upkeep. Custom alarms are edited through lead and day toggle
 * pills: the chosen days are packed into a weekday bitmask, then the alarm is persisted through
 * `_config` and the list is redrawn. A Discord post is queued after a boss kill. `FeedOverlay`
 * copies decoder, capture and saved-character data into the overlay before it renders and polls
 * the DPS service. A command-line map benchmark moves the self arrow, rebuilds scenes on a fixed
 * cadence and prints CPU and render costs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    // ---- Custom alarms: lead pills, add / delete / toggle, day presets --------------------------------------------

    private static ToggleButton AddLeadPill(WrapPanel leadPills, int lead)
    {
        // The lead value (0 means on time) is kept in Tag so `AddCustomAlarm` can read it back.
        // Only the on-time pill starts checked.
        ToggleButton pill = new()
        {
            Content = lead == 0 ? Lang.L("evCustomOnTime") : Lang.L("fbLead", lead),
            Tag = lead,
            IsChecked = lead == 0,
            Margin = new Thickness(0, 0, 6, 4)
        };
        // A resource reference, not a direct style assignment, lets the pill pick up later changes
        // to the "Pill" resource.
        pill.SetResourceReference(FrameworkElement.StyleProperty, "Pill");
        leadPills.Children.Add(pill);
        return pill;
    }

    private void AddCustomAlarm(AlertSettings settings, TextBox time, TextBox name, TextBox note,
        List<ToggleButton> dayPills, List<ToggleButton> leadButtons)
    {
        // Dots become colons so input such as "18.30" parses as 18:30. On failure the box gets the
        // Warn border and focus, and nothing is saved.
        if (!TimeOnly.TryParse(time.Text.Trim().Replace('.', ':'), Lang.Culture, out TimeOnly at))
        {
            time.SetResourceReference(Control.BorderBrushProperty, "Warn");
            time.Focus();
            return;
        }

        // Each day pill's Tag is a DayOfWeek whose number (Sunday = 0) picks a bit. Monday and
        // Wednesday give 2 + 8 = 10. With one pill per day, the sum equals a bitwise OR.
        int days = dayPills.Where(p => p.IsChecked == true).Sum(p => 1 << (int)(DayOfWeek)p.Tag);
        // With no day selected the alarm is dropped without any warning.
        if (days == 0)
            return;

        // When no lead pill is checked, the alarm falls back to a single on-time lead of 0.
        List<int> leads = leadButtons.Where(p => p.IsChecked == true).Select(p => (int)p.Tag).ToList();
        settings.Custom.Add(new CustomAlarm
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name.Text.Trim(),
            Note = note.Text.Trim(),
            Time = at.ToString("HH:mm", Lang.Culture),
            Days = days,
            Leads = leads.Count > 0 ? leads : [0]
        });
        // The list is persisted before the redraw so the shown rows match the saved settings.
        _config.Save();
        DrawCustomAlarms();
    }

    private void DeleteCustomAlarm(AlertSettings settings, CustomAlarm alarm, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it from bubbling further up to containing elements.
        e.Handled = true;
        settings.Custom.Remove(alarm);
        _config.Save();
        DrawCustomAlarms();
    }

    private void SetCustomAlarmOn(CustomAlarm alarm, CheckBox on)
    {
        alarm.On = on.IsChecked == true;
        _config.Save();
    }

    /// <summary>
    /// This is the inverse of the encoding in `AddCustomAlarm`: a mask of 10 checks Monday and
    /// Wednesday and clears every other pill.
    /// </summary>
    private static void ApplyDayMask(List<ToggleButton> dayPills, int mask)
    {
        foreach (ToggleButton pill in dayPills)
            pill.IsChecked = ((mask >> (int)(DayOfWeek)pill.Tag) & 1) == 1;
    }

    // ---- Loot facts ------------------------------------------------------------------------------------------------

    private void AddLootFact(UIElement element)
    {
        if (element is FrameworkElement fe)
            fe.Margin = new Thickness(0, 0, 14, 4);
        LootFacts.Children.Add(element);
    }

    /// <summary>
    /// The source is matched exactly, and the rows are ordered by Count with the largest first.
    /// </summary>
    private static (string Key, List<LootRow> Rows) LootBySource(List<LootRow> items, string key)
        => (key, items.Where(l => l.Source == key).OrderByDescending(l => l.Count).ToList());

    // ---- Discord: boss kill with the top three damage dealers and, when enabled, the own fight score ----------------

    private async Task PostBossKillAsync(DpsState fight)
    {
        if (!FarmEntitled)
            return;

        // The epoch is captured before the awaited score lookup. The check before enqueueing drops
        // the post if entitlement or the session changed meanwhile.
        long epoch = ProAccessSession.Current.Epoch;
        // The sequence is lazy and only runs at `string.Join`. Take(3) comes before the blank-name
        // filter, so fewer than three names can appear.
        IEnumerable<string> top = fight.Players
            .OrderByDescending(p => p.Dps)
            .Take(3)
            .Select(p => p.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n));
        string text = Lang.L("discordBossKilled", fight.Target?.Name ?? Lang.L("dpsUnknownTarget"), DateTime.Now);

        DpsPlayer? self = fight.Players.FirstOrDefault(p => p.IsSelf);
        if (_config.Overlay.Meter.ShowFightScore && self != null)
        {
            // The score key prefers the NPC id as text, otherwise the target name. Both can be
            // null.
            string? key = fight.Target?.NpcId?.ToString() ?? fight.Target?.Name;
            FightScore? score = await FightInsights.CachedScore(key, DpsTab.NormalizeClass(self.ClassId, self.ClassName), self.Dps);
            if (score != null)
                text += " · " + Lang.L("fightScoreLabel", score.Percentile, score.Samples);
        }

        if (FarmEntitled && epoch == ProAccessSession.Current.Epoch)
            _discord.Enqueue("boss", Lang.L("discordBossTitle"), text, string.Join(", ", top));
    }

    // ---- Overlay feed: currencies, resources, combat, then the DPS poll and progress snapshot ----------------------

    private async void FeedOverlay()
    {
        // Because this is async void, the catch is what keeps any exception here from escaping the
        // caller. Everything is logged instead.
        try
        {
            RenderDiagnostics.Mark("feed:resources");
            // Pending resource updates are flushed even when no overlay exists.
            FlushPendingResourceUpdates(_capture.Decoder.OwnName, _capture.Decoder.OwnId, _capture.Decoder.ServerId);
            if (_overlay is null)
                return;

            RenderDiagnostics.Mark("feed:dps-start");
            // The DPS process is started when it was never started or has exited.
            if (_dps == null || _dps.Exited)
                StartDps();

            PacketDecoder.CombatView combat;
            // Only the combat view is taken under the decoder lock. The other decoder properties
            // below are read without it.
            lock (_capture.Decoder)
                combat = _capture.Decoder.Combat(DateTime.UtcNow);

            // The saved character entry fills in currencies the decoder has not reported yet in
            // this session.
            Characters.Entry? saved = Characters.Find(_capture.Decoder.OwnName, _capture.Decoder.ServerId);
            Characters.Activate(_capture.Decoder.OwnName);
            _overlay.OwnServer = Characters.ResolveServer(_capture.Decoder.OwnName, _capture.Decoder.ServerId);
            _overlay.Kinah = _capture.Decoder.Kinah ?? saved?.Kinah;
            _overlay.Engraved = _capture.Decoder.Engraved ?? saved?.Engraved;

            (uint, uint)? live = _capture.Decoder.LiveAether;
            // A live split is summed, so (1200, 300) shows 1500. Otherwise the decoder's total is
            // used, then the saved value.
            _overlay.AetherEnergy = live is { } parts
                ? parts.Item1 + parts.Item2
                : _capture.Decoder.AetherEnergy ?? saved?.Aether;
            // This is true only when the aether figure came from the saved character.
            _overlay.AetherFromSavedCharacter = live is null && _capture.Decoder.AetherEnergy is null && saved?.Aether is not null;
            _overlay.KnownInventoryCounts = _capture.Decoder.InventoryCounts;
            _overlay.HiddenCubeKeyCount = _capture.Decoder.HiddenCubeKeys;
            _overlay.HeldItems = _capture.Decoder.HeldItems;
            _overlay.HeldLogins = _capture.Decoder.HeldLogins;
            // The with-expression keeps the saved resources but replaces both aether parts with
            // the live split.
            _overlay.ResourceValues = live is { } split
                ? (saved?.Resources ?? new CharacterResources()) with { AetherBase = split.Item1, AetherExtra = split.Item2 }
                : saved?.Resources;
            _overlay.SetAetherSummary(_overlay.AetherEnergy is { } energy ? _aether.Summary(energy) : null);
            // The saved timestamp is shown only when neither a live nor a decoded aether value
            // exists.
            _overlay.CurrencySavedAt = live is null && _capture.Decoder.AetherEnergy is null ? saved?.AetherSeen : null;
            _overlay.GlobalClient = _capture.IsGlobalClient;
            _overlay.NoCapture = _capture.NoDevices;
            _overlay.NetworkLatency = _capture.GameLatency;

            RenderDiagnostics.Mark("feed:render");
            _overlay.Render(_session, _goal, _names, combat, _capture.StreamActive, _capture.PingMs, _capture.IsTcpFallback, _capture.IsGlobalClient);
            RenderDiagnostics.Mark("feed:dps-poll");
            // `CurrentState` is read only after the poll completes.
            await _overlay.PollService();
            RenderDiagnostics.Mark("feed:after-poll");

            if (_overlay.CurrentState is { } state)
                CheckDiscordFight(state);

            if (FarmEntitled)
            {
                RenderDiagnostics.Mark("feed:progress");
                // A pet counts once its souls reach the catalog's Obtain threshold.
                int pets = _pets.Catalog.Pets.Count(p => _pets.Get(p.Id).Souls >= _pets.Catalog.Obtain);
                OwnCombatPowerValue? power = _overlay.OwnCombatPowerInfo;
                _progress.Snapshot(
                    _capture.Decoder.OwnName,
                    Characters.ResolveServer(_capture.Decoder.OwnName, _capture.Decoder.ServerId),
                    power is { Status: CombatPowerStatus.Live } ? power.Value : (long?)null,
                    _capture.Decoder.Kinah,
                    _capture.Decoder.Engraved,
                    _capture.Decoder.AetherEnergy,
                    pets,
                    null);
            }

            // The quest page is refreshed on each feed only while it is visible.
            if (PageQuests.Visibility == Visibility.Visible)
                ShowQuests();
        }
        catch (Exception ex)
        {
            App.CrashLog(ex);
        }
    }

    // ---- Map benchmark: --map-bench <seconds> [--still] moves the arrow and rebuilds the scene, then prints the cost --

    private static async Task RunMapBenchAsync(MapSelf start, MapView view, Func<MapSelf, MapScene> build, Action<MapScene, MapSelf> update)
    {
        string[] args = Environment.GetCommandLineArgs();
        int at = Array.IndexOf(args, "--map-bench");
        // Without a numeric seconds value after --map-bench, the method returns and nothing runs.
        if (at < 0 || at + 1 >= args.Length
            || !double.TryParse(args[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            return;

        Process process = Process.GetCurrentProcess();
        TimeSpan cpuStart = process.TotalProcessorTime;
        Stopwatch clock = Stopwatch.StartNew();
        MapView.Renders = 0;
        MapView.RenderMs = 0;
        double buildMs = 0, updateMs = 0, arrowMs = 0;
        int scenes = 0, arrows = 0;
        long nextSceneMs = 0;

        while (clock.Elapsed.TotalSeconds < seconds)
        {
            double t = clock.Elapsed.TotalSeconds;
            MapSelf self = start;
            if (!args.Contains("--still"))
            {
                // X advances 700 units per second, Y swings ±300 along a sine curve, and the
                // heading turns 90° per second from 35°. At t = 2 the heading is 215°.
                self = start with { X = start.X + 700 * t, Y = start.Y + 300 * Math.Sin(t), Heading = (35 + 90 * t) % 360 };
            }

            long stamp = Stopwatch.GetTimestamp();
            view.MoveSelf(self);
            arrows++;
            arrowMs += Stopwatch.GetElapsedTime(stamp).TotalMilliseconds;

            // Scenes are scheduled every 150 ms on a cumulative timeline, while the arrow moves on
            // each roughly 33 ms tick. If the loop lags, rebuilds happen on consecutive ticks
            // until the schedule catches up.
            if (clock.ElapsedMilliseconds >= nextSceneMs)
            {
                nextSceneMs += 150;
                scenes++;
                stamp = Stopwatch.GetTimestamp();
                MapScene scene = build(self);
                buildMs += Stopwatch.GetElapsedTime(stamp).TotalMilliseconds;
                stamp = Stopwatch.GetTimestamp();
                update(scene, self);
                updateMs += Stopwatch.GetElapsedTime(stamp).TotalMilliseconds;
            }

            await Task.Delay(33);
        }

        // Refresh discards the cached process data so TotalProcessorTime reflects the run.
        process.Refresh();
        double cpuMs = (process.TotalProcessorTime - cpuStart).TotalMilliseconds;
        double wallMs = clock.Elapsed.TotalMilliseconds;
        // The invariant culture fixes the decimal separator in the printed numbers.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // CPU time is divided by wall time: 500 ms over 10 000 ms is 5.0% of one core, or 0.6% of
        // 8 cores. Math.Max(1, …) avoids division by zero when nothing rendered.
        Console.WriteLine(
            $"map-bench {seconds:0}s: cpu {cpuMs / wallMs * 100:0.0}% of one core ({cpuMs / wallMs / Environment.ProcessorCount * 100:0.0}% of {Environment.ProcessorCount}); "
            + $"renders {MapView.Renders} ({MapView.RenderMs / Math.Max(1, MapView.Renders):0.00} ms each, {MapView.RenderMs / wallMs * 100:0.0}%); arrow {arrows} ({arrowMs / wallMs * 100:0.00}%); "
            + $"scene {scenes}: build {buildMs / Math.Max(1, scenes):0.00} ms, update {updateMs / Math.Max(1, scenes):0.00} ms");
    }
}
