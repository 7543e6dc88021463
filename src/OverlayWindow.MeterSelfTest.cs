/*
 * Runs an end-to-end check of the live overlay window and throws an Exception with a descriptive
 * message at the first expectation that fails. VerifyOverlay drives the window's private fields
 * and settings directly, redraws, and inspects the resulting controls and native window style. It
 * covers startup and hover opacity, the pets block, fight-clock and fight-end rules, the locked
 * window's native hit-testing, polling from fake DpsService sources, idle chips, row reuse, the
 * loot tracker, scaling, boss summaries and clearing. The steps share the window's state, so their
 * order matters: most save a setting, change it, assert, then restore it, and later steps build on
 * services bound with Use. HitTestAt sends a synthetic WM_NCHITTEST through the window's own hook,
 * so hit targets can be checked without real mouse input.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;
using System.Windows.Media.Animation;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Checks every step against the real window instance and throws on the first mismatch, so the
    /// method returns normally only if all checks pass.
    /// </summary>
    async Task VerifyOverlay(DpsService fake, ClientNames names)
    {
        _settings.FightSummary = true;
        // Awaiting an empty action at ApplicationIdle priority lets queued dispatcher work of
        // higher priority, such as layout and rendering, run first.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        // Stops the timer and then waits for any poll already running to finish, so no background
        // poll overwrites the state this method sets by hand.
        _tick?.Stop();
        while (_polling) await Task.Delay(10);
        UpdateLayout();
        _settings.OnlyOverGame = false;
        // The saved slider value is written back later, after the startup-visibility checks.
        int opacity = _settings.Opacity;
        // The test expects a setting of 25 to produce a window opacity target of .25 once startup
        // visibility has ended.
        _settings.Opacity = 25;
        // With the startup deadline still ahead, the window must be fully opaque whatever the
        // slider says.
        _startupVisibleUntil = DateTime.Now + StartupVisibilityInterval;
        _hover = false;
        ApplyWindowOpacityTarget();
        // The card brush alpha must stay 255 in every case, because opacity is expected on the
        // window as a whole and not on the card's background.
        if (Math.Abs(Opacity - 1) > .005 || Card.Background is not SolidColorBrush { Color.A: 255 })
            throw new Exception("Startup overlay must be opaque for a moment and keep its content opaque");
        // Putting the deadline one millisecond in the past ends the startup period, so the slider
        // value applies again.
        _startupVisibleUntil = DateTime.Now.AddMilliseconds(-1);
        ApplyWindowOpacityTarget();
        if (_lastOpacityTarget != .25 || Card.Background is not SolidColorBrush { Color.A: 255 } || Math.Abs(Opacity - .25) > .005)
            throw new Exception("Overlay did not restore the slider opacity after startup");
        // Hover overrides the slider and must raise the window to full opacity.
        _hover = true;
        ApplyWindowOpacityTarget();
        if (Math.Abs(Opacity - 1) > .005 || Card.Background is not SolidColorBrush { Color.A: 255 })
            throw new Exception("Overlay hover must be 100 %");
        _hover = false;
        _settings.Opacity = opacity;
        // Restores the setting while startup visibility is active again, to show that forcing
        // opacity to 1 does not write into the persisted setting.
        _startupVisibleUntil = DateTime.Now + StartupVisibilityInterval;
        ApplyWindowOpacityTarget();
        if (_settings.Opacity != opacity || Math.Abs(Opacity - 1) > .005)
            throw new Exception("Startup visibility modified the persisted panel opacity setting");
        OverlayLockLogic.SelfTest();
        // The GUID in "N" format gives each run its own pet store file name, so earlier runs leave
        // no souls behind.
        var pets = new PetKnowledge(Path.Combine(AppContext.BaseDirectory, $"pets-toggle-smoke-{Guid.NewGuid():N}.json"), false, false);
        var petDefinition = pets.Catalog.Pets[0];
        pets.AddSouls(petDefinition.Soul, 1);
        // A timeout of 0 must mean no expiry, so a card last seen one minute ago is still shown.
        if (!PetKnowledge.ShowRecent(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow, 0))
            throw new Exception("Pets timeout 0 must keep the last card visible");
        Pets = pets;
        bool initialPets = _settings.ShowPetsInOverlay;
        _settings.ShowPetsInOverlay = false;
        // With pets hidden the panel must collapse, but the soul added above must still count 1,
        // so recording is separate from display.
        DrawPets();
        if (PetsPanel.Visibility != Visibility.Collapsed || pets.Get(petDefinition.Id).Souls != 1)
            throw new Exception("Pets OFF must hide the overlay block while soul pickups continue to be recorded");
        _settings.ShowPetsInOverlay = true;
        DrawPets();
        if (PetsPanel.Visibility != Visibility.Visible)
            throw new Exception("Pets ON did not restore the recent overlay card");
        _settings.ShowPetsInOverlay = initialPets;
        // Detaches the test pet store after restoring the setting and redraws without it.
        Pets = null;
        DrawPets();
        // A null HP renders as a dash, and 37.5 is expected to pass 37 to the localized format, so
        // the fraction is dropped rather than rounded up.
        if (CompactHpLabel(null) != "—" || CompactHpLabel(37.5) != Lang.L("compactPercent", 37))
            throw new Exception("Compact overlay nullable target HP rendering failed");
        var nowDateTime = DateTime.Now;
        long liveNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Only the first combination must keep the fight going. The target is null here, so
        // FightTargetId is expected to take 4242 from the part of the fight id before the dash.
        if (ShouldEndFightNow(true, false, true) || !ShouldEndFightNow(true, true, false) || !ShouldEndFightNow(false, false, true) || !ShouldEndFightNow(true, false, true, true) || FightTargetId(new DpsState("4242-1791641200000", true, 1791641200000.0, 10.0, null, 1, Array.Empty<DpsPlayer>())) != 4242)
            throw new Exception("Boss fights must end only on death");
        // The fight started 30 s ago, but the service reports 20 s between the first and last hit,
        // with 600000 damage.
        var clockTest = new DpsState("1-0", true, liveNow - 30000, 20, null, 600000, new[] { new DpsPlayer(1, "Me", 13, "Ranger", true, false, 600000, 30_000, 1, 10, null, 1) });
        var live = WithLiveClock(clockTest, liveNow);
        // The live clock must use the reported duration: 600000 / 20 = 30000 DPS, and with 30 s it
        // is 600000 / 30 = 20000, not a value based on the 30 s wall time.
        if (live == null || live.DurationSec != 20 || live.Players[0].Dps != 30_000 ||
            WithLiveClock(clockTest with { DurationSec = 30 }, liveNow).Players[0].Dps != 20_000)
            throw new Exception("The fight clock must be first to last hit");
        // Stopped 18 s ago relative to a start 30 s ago gives a 12 s window, so 600000 / 12 =
        // 50000 DPS. Evaluating it 5 s or 60 s later must not lengthen it.
        var stopping = WithLiveClock(clockTest with { StoppedAt = (double)(liveNow - 18_000) }, liveNow + 5_000);
        if (stopping.DurationSec != OverlayContentInset || stopping.Players[0].Dps != 50_000 ||
            WithLiveClock(stopping, liveNow + 60_000).DurationSec != OverlayContentInset ||
            WithLiveClock(clockTest with { Active = false }, liveNow + 60_000).DurationSec != 20)
            throw new Exception("Confirmed completed fight continued stretching after death");
        // Started 0.5 s ago with duration 0 and 100 damage: the DPS divisor is floored at one
        // second, so DPS must be 100 and not 200 or infinite.
        var minimumWindow = clockTest with { StartedAt = (double)(liveNow - 500), DurationSec = 0, Players = new[] { clockTest.Players[0] with { Damage = 100 } } };
        var minimum = WithLiveClock(minimumWindow, liveNow);
        if (minimum.DurationSec != 0 || minimum.Players[0].Dps != 100)
            throw new Exception("Common fight DPS lost its one-second minimum denominator");
        // With a limit of 6, a timestamp 6000 ms old ends the fight while one equal to now does
        // not. A zero second argument ends the fight at once, and a false first argument keeps it
        // even after 60 s.
        if (!ShouldEndFight(true, 40, liveNow - 6000, liveNow, 6) || !ShouldEndFight(true, 0, liveNow, liveNow, 6) ||
            ShouldEndFight(false, 40, liveNow - 60_000, liveNow, 6) || ShouldEndFight(true, 40, liveNow, liveNow, 6) ||
            !KeepFightResult(nowDateTime, nowDateTime.AddSeconds(11), false, 12) ||
            KeepFightResult(nowDateTime, nowDateTime.AddSeconds(OverlayContentInset), false, 12) ||
            !KeepFightResult(nowDateTime, nowDateTime.AddMinutes(1), true, 12))
            throw new Exception("Fight end, summary, hover pause, or idle transition failed");

        // Saves the lock and hover state, which are restored after the lock checks.
        bool wasLocked = _settings.Locked; bool hoverWasLocked = _hover; _hover = true;
        _settings.Locked = true;
        // Locking applies the native lock, RefreshButtons updates the glyph and tooltip, and
        // UpdateLayout makes ActualWidth and the screen rect current for the checks below.
        Locking();
        RefreshButtons();
        UpdateLayout();
        if (LockButtonText.Text != "\uE72E" || !Equals(LockButton.ToolTip, Lang.L("ovLockOnTip")) || LockButton.Visibility != Visibility.Visible)
            throw new Exception("Full overlay lock state affordance missing");
        // The centre of the lock button should be hit, while a point 2 DIP left of and 10 DIP
        // below it must fall outside the button.
        var lockRect = GetScreenRect(LockButton);
        var lockPoint = new Point(lockRect.Left + lockRect.Width / 2, lockRect.Top + lockRect.Height / 2);
        var outsidePoint = new Point(lockRect.Left - 2, lockRect.Bottom + 10);
        var lockHwnd = new WindowInteropHelper(this).Handle;
        // Reads the extended style straight from Win32. While locked, WS_EX_TRANSPARENT must be
        // set so mouse input goes to the window underneath.
        int lockStyle = NativeApi.GetWindowLong(lockHwnd, NativeApi.GWL_EXSTYLE);
        if ((lockStyle & NativeApi.WS_EX_TRANSPARENT) == 0 || lockRect.IsEmpty ||
            Math.Abs(LockButton.ActualWidth - 24) > .1 || Math.Abs(LockButton.ActualHeight - 24) > .1)
            throw new Exception($"Full locked window/style or 24-DIP hit target is invalid: style={lockStyle:X8}, target={lockRect}");
        // This class's HitTestAt must give 1 at the button centre and -1 at a point 2 DIP
        // left of and 10 DIP below the button.
        var probedHit = HitTestAt(lockPoint);
        if (probedHit.ToInt32() != 1 || HitTestAt(outsidePoint).ToInt32() != -1)
            throw new Exception("Isolated overlay HWND does not route only the lock target to client input");
        // With the pointer over the lock, the transparent bit must be cleared so the button itself
        // can receive a normal click.
        SetLockedClickThrough(true);
        if ((NativeApi.GetWindowLong(lockHwnd, NativeApi.GWL_EXSTYLE) & NativeApi.WS_EX_TRANSPARENT) != 0)
            throw new Exception("Pointer over the full lock did not open its native click-through exception");
        // A plain click on the same control must unlock, switching the glyph and the localized
        // tooltip.
        ClickButton(LockButton);
        if (_settings.Locked || LockButtonText.Text != "\uE785" ||
            !Equals(LockButton.ToolTip, Lang.L("ovLockOffTip")))
            throw new Exception("Ordinary click on the full lock control did not unlock it");
        _settings.Locked = true;
        Locking();
        RefreshButtons();
        UpdateLayout();
        // Starting locked, click i leaves the overlay locked only when i is odd: click 0 unlocks,
        // click 1 relocks, and click 9 ends locked, which the hit-test check after the loop relies
        // on.
        for (int i = 0; i < 10; i++)
        {
            SetLockedClickThrough(true);
            ClickButton(LockButton);
            if (_settings.Locked != (i % 2 == 1)) throw new Exception($"Full lock toggle {i + 1} did not change state exactly once");
        }
        if (_settings.Locked && HitTestAt(lockPoint).ToInt32() == 1 &&
            HitTestAt(outsidePoint).ToInt32() == -1)
        {
            Console.WriteLine("Overlay full lock click handler passed: same target toggled locked/unlocked; 10 exact state transitions; localized tooltips checked.");
            // Pointer leave must set WS_EX_TRANSPARENT again, so game input passes through once
            // more.
            SetLockedClickThrough(false);
            if ((NativeApi.GetWindowLong(lockHwnd, NativeApi.GWL_EXSTYLE) & NativeApi.WS_EX_TRANSPARENT) == 0)
                throw new Exception("Pointer leaving the full lock did not restore game-input pass-through");
            var persistedOverlaySettings = new OverlaySettings { Locked = true };
            // Round-trips the settings through the app's own JSON options, so a saved Locked=true
            // must come back true.
            var persisted = JsonSerializer.Deserialize<OverlaySettings>(JsonSerializer.Serialize(persistedOverlaySettings, AppearanceConfig.Json), AppearanceConfig.Json);
            if (persisted?.Locked is not true) throw new Exception("Saved Locked=true does not survive config serialization");
            // Restores the lock and hover state saved before the lock checks.
            _settings.Locked = wasLocked;
            Locking();
            _hover = hoverWasLocked;
        }
        else throw new Exception("Full lock failed after repeated toggles or pointer leave/return hit-tests");

        RefreshButtons();
        // The same native hit-target assertion runs twice, labelled for the layouts named in the
        // messages.
        AssertNativeLockTarget("after legacy strip removal");
        AssertNativeLockTarget("after collapse and expand");

        // Saves both player filters, which are restored after the player-detail check.
        bool old = _settings.ShowOtherPlayers, oldMine = _settings.GroupOnly;
        _settings.GroupOnly = false;
        _settings.ShowOtherPlayers = true;
        await VerifyBossCompletionTransition(fake);
        Render(null, null, names, default, false, null);
        Use(fake);
        // Polls the fake once, then expects a healthy service, a real target, HP formatted "0.#"
        // as "37.5%", and three rows.
        await PollService();
        DrawNow();
        if (!_serviceHealthy || TargetText.Text == Lang.L("cs419") || HpText.Text != $"{(37.5).ToString("0.#")}%" || RowsPanel.Children.Count != 3)
            throw new Exception($"Overlay service combat missing: healthy={_serviceHealthy}, target={TargetText.Text}, hp={HpText.Text}, rows={RowsPanel.Children.Count}");

        // The own player is marked self and shares the id 2400585 with the target NPC id below, so
        // attribution must not confuse the two.
        var sameNpcSelf = new DpsPlayer(2400585, "Self", 13, "Ranger", true, false, 27348, 6669.78, 1, 1, null, 27348, null, null, 0, 0, 0, null, true);
        // The target has no name and the fight has no start time, which exercises the fallbacks
        // for the target name and the clock.
        var globalOwn = new DpsState("global-own", true, null, 4.1, new DpsTarget(null, 2400585, true, null), 27348, new[] { sameNpcSelf });
        using (var globalFakeSource = DpsService.StartFake(globalOwn))
        {
            var state = await globalFakeSource.State();
            if (state.FightId != "global-own" || !FightRecordPolicy.HasOwnOrPartyDamage(state) || state.Target?.NpcId != 2400585)
                throw new Exception("Global own-damage fake fixture was not served with attributed damage and target id");

            // Puts the window in global-client mode, where the nearby-only case below must not
            // open a fight.
            GlobalClient = true;
            _settings.ShowAetherEnergy = true;
            AetherEnergy = null;
            ClearCombatMeasurements();
            _settings.Meter.SegmentMode = "run";
            // Seeds an older run segment with another fight id, target and damage. The check below
            // expects the live fight to take over the target text and the rows.
            _segmentRunState = globalOwn with
            {
                FightId = "older-run",
                Target = new DpsTarget("Older run target", 2701528, true, 42),
                TotalDamage = 50_000,
                Players = new[] { sameNpcSelf with { Damage = 50_000 } }
            };
            Use(globalFakeSource);
            // Clears every cached fight marker so the next poll treats "global-own" as a new
            // fight.
            _serviceState = null;
            _lastFight = null;
            _lastServiceFight = null;
            _lastServiceDamage = 0;
            _fightEndedAt = null;
            _finishedFightId = null;
            _ignoreServiceUntilDamage = false;
            _wasActive = false;
            // Polls up to 20 times, 25 ms apart, until the window has taken "global-own" as the
            // current service fight.
            for (int i = 0; i < 20 && _lastServiceFight != "global-own"; i++)
            {
                while (_polling) await Task.Delay(10);
                await PollService();
                if (_lastServiceFight != "global-own") await Task.Delay(25);
            }
            DrawNow();
            UpdateLayout();
            // With a null target name, the expected text is the NPC name table entry, or the
            // localized unknown-target text if there is none.
            string globalTarget = names.NpcName(2400585) ?? Lang.L("dpsUnknownTarget");
            if (_serviceState?.FightId != "global-own" || RowsPanel.Children.Count != 1 || TargetText.Text != globalTarget ||
                ResolveTargetName(globalOwn.Target, "Self") != globalTarget)
                throw new Exception($"Global own-service attribution, null target name, or live run segment failed: state={_serviceState?.FightId ?? "null"}, healthy={_serviceHealthy}, global={GlobalClient}, target={TargetText.Text}, expected={globalTarget}, rows={RowsPanel.Children.Count}");

            // Temporarily renames own combat to "Self" and adds a second, non-self entry with zero
            // damage. Only one row may be drawn, and the saved state is put back before asserting.
            var ownBeforeDuplicateRace = _combat;
            var serviceBeforeDuplicateRace = _serviceState;
            _combat = _combat with { Name = "Self" };
            _serviceState = globalOwn with { Players = new[] { sameNpcSelf, sameNpcSelf with { Id = 2400586, IsSelf = false, Damage = 0, Dps = 0 } } };
            DrawNow();
            int duplicateRows = RowsPanel.Children.Count;
            _combat = ownBeforeDuplicateRace;
            _serviceState = serviceBeforeDuplicateRace;
            DrawNow();
            if (duplicateRows != 1) throw new Exception($"Own character listed twice by the service drew {duplicateRows} rows");
            bool hoverBeforeResourceLayout = _hover;
            _hover = true;
            DrawNow();
            UpdateLayout();
            // Hidden rather than Collapsed is expected here, so the chips keep their layout space
            // while staying invisible in combat.
            if (CurrencyRow.Visibility != Visibility.Hidden)
                throw new Exception("Idle resource chips must stay hidden during combat even while the overlay is hovered");
            _hover = hoverBeforeResourceLayout;
            // With AetherEnergy cleared, the combat header must show a dash instead of a made-up
            // number.
            if (FightAetherIcon.Visibility != Visibility.Visible || FightAetherText.Visibility != Visibility.Visible ||
                FightAetherText.Text != "—")
                throw new Exception("Combat header must keep the configured Aether value without inventing a reading");
        }

        // The same player record, now neither self nor in the party, is the only damage source.
        var nearbyOnly = globalOwn with
        {
            FightId = "global-nearby",
            Players = new[] { sameNpcSelf with { IsSelf = false, InParty = false, Damage = 27348 } }
        };
        _segmentRunState = null;
        using (var nearbyFakeSource = DpsService.StartFake(nearbyOnly))
        {
            if ((await nearbyFakeSource.State()).FightId != "global-nearby")
                throw new Exception("Nearby-only fake fixture was not served");
            _serviceState = null;
            _lastFight = null;
            _wasActive = false;
            Use(nearbyFakeSource);
            // Polls up to 20 times while a service state is still set, then once more if the
            // service is not yet healthy, so the result reflects the nearby-only fixture.
            for (int i = 0; i < 20 && _serviceState != null; i++)
            {
                while (_polling) await Task.Delay(10);
                await PollService();
                if (_serviceState != null) await Task.Delay(25);
            }
            if (_serviceState == null && !_serviceHealthy)
            {
                while (_polling) await Task.Delay(10);
                await PollService();
            }
            if (_serviceState != null || _lastServiceFight == "global-nearby" ||
                TargetText.Text == Lang.L("dpsUnknownTarget"))
                throw new Exception($"Global nearby-only damage must not start an overlay fight: state={_serviceState?.FightId ?? "null"}, last={_lastServiceFight ?? "null"}, target={TargetText.Text}, own={_combat.OwnDamage}");
        }
        // Returns to an idle per-fight view with no combat data, so the idle aether chip is
        // checked with an unknown value.
        _segmentRunState = null;
        _settings.Meter.SegmentMode = "fight";
        _serviceState = null;
        _serviceHealthy = false;
        _wasActive = false;
        ClearCombatMeasurements();
        AetherEnergy = null;
        ResourceValues = null;
        SetAetherSummary(null);
        _settings.ShowAetherEnergy = true;
        DrawNow();
        UpdateLayout();
        if (CurrencyRow.Visibility != Visibility.Visible || AetherIcon.Visibility != Visibility.Visible ||
            EnergyText.Visibility != Visibility.Visible || EnergyText.Text != "—")
            throw new Exception("Enabled idle aether chip must remain visible with a compact unknown value");

        // Copies the Shown map so the finally block restores it even if an assertion throws.
        var overlayShown = new Dictionary<string, bool>(_settings.Shown);
        var eventPanels = new (string Id, Border Panel)[] {
            ("element-fieldboss", FieldBossLink), ("element-rift", RiftLink), ("element-shugo", ShugoLink)
        };
        try
        {
            foreach (var (protectedId, _) in eventPanels)
            {
                // For each panel, hides only that panel and shows the other two. Each panel must
                // then follow its own setting, which proves the three toggles are independent.
                foreach (var (otherId, _) in eventPanels) _settings.Shown[otherId] = otherId != protectedId;
                DrawNow();
                if (eventPanels.Any(p => p.Panel.Visibility != (p.Id == protectedId ? Visibility.Collapsed : Visibility.Visible)))
                    throw new Exception("Overlay event settings were coupled or left an empty block");
            }
        }
        finally
        {
            _settings.Shown = overlayShown;
            DrawNow();
        }

        if (RowsPanel.Children.OfType<TextBlock>().Any(t => t.Text == Lang.L("cs425")))
            throw new Exception("Idle overlay must not show the combat-only DPS service placeholder");
        bool on = _config.Runs.On, onOverlay = _config.Runs.OnOverlay;
        // ToArray copies the boss progress before Clear, so it can be restored afterwards.
        var oldBossProgress = _config.Runs.Bosses.ToArray();
        _config.Runs.On = _config.Runs.OnOverlay = true;
        _config.Runs.Bosses.Clear();
        _config.Runs.Bosses.AddRange(new List<RunBoss> {
            new() { Name = "Sarasvati", Count = 1, Target = 10 },
            new() { Name = "Vision Lakshmi", Count = 1, Target = 10 },
            new() { Name = "Ascended Bakram", Count = 1, Target = 10 }
        });
        DrawNow();
        UpdateLayout();
        // In idle state the run chips must be collapsed and empty, while the three configured
        // bosses stay in config, so drawing must not remove progress.
        if (RunChips.Visibility != Visibility.Collapsed || RunChips.Children.Count != 0 || _config.Runs.Bosses.Count != 3)
            throw new Exception("Idle boss progress chips remain visible or progress data was removed");
        _config.Runs.Bosses.Clear();
        _config.Runs.Bosses.AddRange(oldBossProgress);
        _config.Runs.On = on;
        _config.Runs.OnOverlay = onOverlay;
        AetherEnergy = 650;
        DrawNow();
        UpdateLayout();
        if (EnergyText.Text != "650") throw new Exception("Confirmed aether current/max missing: " + EnergyText.Text);
        // A saved-character value without a save time must keep 650, use the no-time tooltip, and
        // stay at full opacity.
        AetherFromSavedCharacter = true;
        CurrencySavedAt = null;
        DrawNow();
        UpdateLayout();
        if (EnergyText.Text != "650" || EnergyText.ToolTip?.ToString() != Lang.L("ovAetherLastSavedNoTime") ||
            Math.Abs(EnergyText.Opacity - 1) > .005)
            throw new Exception("Saved aether value lost its last-confirmed provenance or readable opacity");
        AetherFromSavedCharacter = false;
        ResourceValues = null;
        AetherEnergy = 650;
        // Rebinds the main fake service so the hover-bounds and row-reuse checks run in combat.
        Use(fake);
        await PollService();
        DrawNow();
        UpdateLayout();
        bool oldResourcesShown = _settings.ShowAetherEnergy;
        _settings.ShowAetherEnergy = true;
        AetherEnergy = 650;
        _hover = false;
        DrawNow();
        UpdateLayout();
        AssertStableHoverBounds();
        _hover = false;
        _settings.ShowAetherEnergy = oldResourcesShown;
        DrawNow();
        UpdateLayout();
        // Collect, wait for finalizers, then collect again, so the allocation delta measures
        // mostly the DrawNow below. The delta is only printed.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        var firstRows = RowsPanel.Children.Cast<Border>().ToArray();
        long allocationBefore = GC.GetAllocatedBytesForCurrentThread();
        DrawNow();
        long allocationDelta = GC.GetAllocatedBytesForCurrentThread() - allocationBefore;
        // Every row must be the same Border instance as before, showing that an unchanged state
        // reuses rows instead of rebuilding them.
        if (firstRows.Length != RowsPanel.Children.Count || !firstRows.Select((row, i) => ReferenceEquals(row, RowsPanel.Children[i])).All(x => x))
            throw new Exception("Overlay rebuilt combat rows for unchanged state");
        Console.WriteLine($"Overlay unchanged-state tick: {allocationDelta:N0} bytes; combat rows reused: {firstRows.Length}");

        // Single requires exactly one own row. Its first TextBlock is the name and the rest are
        // stats, which the solo check below compares.
        var ownRow = (Grid)_combatRows.Values.Single(row => row.IsOwn).Border.Child;
        var ownName = ownRow.Children.OfType<TextBlock>().First().Text;
        var ownStats = ownRow.Children.OfType<TextBlock>().Skip(1).Select(t => t.Text).ToArray();
        var oldBase = _settings.Meter.ContributionBase;
        // In own-only view with a group base, every stat except the share must match the full row.
        // The share must be 100.0% when GroupShare is on, otherwise the full row's last stat.
        _settings.Meter.ContributionBase = "group";
        _settings.ShowOtherPlayers = false;
        DrawNow();
        if (RowsPanel.Children.Count != 1 || !(RowsPanel.Children[0] is Border soloBorder) || !(soloBorder.Child is Grid soloRow) ||
            soloRow.Children.OfType<TextBlock>().First().Text != ownName ||
            !soloRow.Children.OfType<TextBlock>().Skip(1).Where(t => t.Uid != "row-share").Select(t => t.Text).SequenceEqual(ownRow.Children.OfType<TextBlock>().Skip(1).Where(t => t.Uid != "row-share").Select(t => t.Text)) ||
            soloRow.Children.OfType<TextBlock>().Single(t => t.Uid == "row-share").Text !=
            (_settings.GroupShare ? (100d).ToString("0.0", Lang.Culture) + "%" : ownStats.Last()))
            throw new Exception("Overlay own-only row or share missing");

        await OpenPlayerDetail(16450, 100, 100, "current");
        // The fake records the id of the last player-detail request, which proves the call reached
        // the service.
        if (fake.LastPlayerDetailId != 16450) throw new Exception("Player detail request missing");
        _settings.Meter.ContributionBase = oldBase;
        _settings.ShowOtherPlayers = old;
        _settings.GroupOnly = oldMine;
        DrawNow();

        // 3725 s is 1 h 2 min 5 s, which the header check below expects as "1:02:05".
        var farm = new FarmSession { StartedAt = DateTime.Now, Seconds = 3725 };
        farm.Loot.AddRange(LootView.SampleLoot());
        // Clears the pinned currencies so the sample loot is shown in the default layout. They are
        // restored after the reset checks.
        var oldPinnedCurrency = _settings.LootPinned.ToList(); _settings.LootPinned.Clear();
        bool reset = false;
        Action onReset = () => reset = true;
        LootResetRequested += onReset;
        Render(farm, null, names, default, true, 99);
        DrawNow();
        var shown = _lootView?.Shown;
        if (shown != (11, 4, 3, false))
            throw new Exception("Overlay loot tracker missing: " + _lootView?.Shown);
        if (!ReferenceEquals(LootBottom.Child, _lootView!.Bottom) || _lootView.Bottom.Visibility != Visibility.Visible)
            throw new Exception("Overlay loot currencies are not pinned under the list");
        if (FarmHeader.Text != Lang.L("farmHeadOpen", "1:02:05") || FarmResetButton.Visibility != Visibility.Visible)
            throw new Exception("Overlay farm header time or reset missing");
        // Calls the handler directly with synthetic left-button arguments, and the subscribed
        // lambda records that a reset was requested.
        FarmReset_Click(FarmResetButton, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent });
        if (!reset) throw new Exception("Overlay loot reset not requested");
        // Sets each row's base to its current count and moves LootFrom to now, so the counts since
        // reset become zero and the header switches to its reset text.
        foreach (var row in farm.Loot) row.Base = row.Count;
        farm.LootFrom = farm.Seconds; DrawNow(); shown = _lootView.Shown;
        if (shown.Value.Item1 != 0 || shown.Value.Item3 != 0 || !shown.Value.Item4 || FarmHeader.Text != Lang.L("cs428")) throw new Exception("Overlay loot reset not shown");
        LootResetRequested -= onReset;
        _settings.LootPinned.AddRange(oldPinnedCurrency);

        // _settingUp is raised only around the slider assignment, and CommitSliders then applies
        // it: 120 must give a scale of 1.2, with the settings panel outside the scaled element.
        _settingUp = true; PanelScale.Value = 120; _settingUp = false; CommitSliders();
        if (((ScaleTransform)Scaler.LayoutTransform).ScaleX != 1.2 || ReferenceEquals(SettingsPanel.Parent, Scaler))
            throw new Exception("Overlay scale missing");
        var stateForBoss = await fake.State();
        // The fake's fight must qualify, while a 4 s fight against a non-boss target must not.
        if (!EligibleBoss(stateForBoss) || EligibleBoss(stateForBoss with { DurationSec = 4, Target = stateForBoss.Target! with { IsBoss = false } }))
            throw new Exception("Boss summary filter failed");
        // A boss result must appear in the separate notification window, not in the inline panel,
        // after a 100 ms wait, with rank "2 / 3".
        ShowFight((int)(stateForBoss.Target?.NpcId ?? 0), 42, 0);
        await Task.Delay(100);
        if (LastResultNotification?.IsVisible != true || SummaryPanel.Visibility == Visibility.Visible ||
            !SummaryOutcome.Text.StartsWith(Lang.L("cs422"))
            || SummaryRank.Text != "2 / 3")
            throw new Exception("Boss fight summary missing");
        HideSummary(); LastResultNotification?.Close();
        // A mob result, given id 1 and 4, must leave the summary panel collapsed.
        ShowFight(1, 4, 0);
        if (SummaryPanel.Visibility != Visibility.Collapsed) throw new Exception("Mob fight summary shown");
        // Raises a mouse-down on the clear control. Every local fight cache and row must be reset
        // and the segment mode must return to "fight", while the fake service still reports its
        // three players.
        DpsClear.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent });
        await Task.Delay(50);
        bool overlayResetBoundaryLeak = _serviceState != null || _lastFight != null ||
            _lastBoss != null || _segmentRunState != null || _segmentRunBosses.Length != 0 ||
            _segmentHistoryState != null || _settings.Meter.SegmentMode != "fight" ||
            _settings.Meter.SelectedHistoryFight.Length != 0 || _manualRunStart != DateTime.MinValue ||
            RowsPanel.Children.Count != 0;
        if (overlayResetBoundaryLeak || (await fake.State()).Players.Length != 3)
            throw new Exception($"Overlay clear changed the other view's service state or retained local fight caches: state={_serviceState?.FightId ?? "null"}, last={_lastFight?.FightId ?? "null"}, boss={_lastBoss?.FightId ?? "null"}, run={_segmentRunState?.FightId ?? "null"}, past={_segmentHistoryState?.FightId ?? "null"}, rows={RowsPanel.Children.Count}, serviceRows={(await fake.State()).Players.Length}");
        await VerifyTicketLayout();
    }

    // The answer the window's own hit-test hook gives for a screen point: 1 takes the click,
    // -1 passes it through.
    private nint HitTestAt(Point screen)
    {
        // The handled flag is required by the hook's signature, and its value is ignored here.
        bool handled = false;
        // PointLParam packs the screen point into lParam the way WM_NCHITTEST expects. In Win32, 1
        // is HTCLIENT and -1 is HTTRANSPARENT.
        return OverlayHitTest(new WindowInteropHelper(this).Handle, NativeApi.WM_NCHITTEST, IntPtr.Zero, PointLParam(screen), ref handled);
    }
}
