/*
 * Runs a scripted self-check of the overlay window against a fake DPS service, pushing the window
 * through startup, hover, lock, idle, combat, farm, scale and summary states and throwing an
 * Exception on the first mismatch. Each step writes settings or private fields directly, then
 * forces a redraw with DrawNow, UpdateLayout or PollService before reading the visual tree or
 * native window style. The steps share the one window instance, so many blocks save a setting
 * first and put it back before moving on. Some values are changed and left in place, such as
 * FightSummary and OnlyOverGame. The timer is stopped and any in-flight poll drained first, so
 * later steps run without concurrent refreshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.Windows.Shapes.Path;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Control = System.Windows.Controls.Control;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using Button = System.Windows.Controls.Button;
using FontFamily = System.Windows.Media.FontFamily;
using MediaBrushes = System.Windows.Media.Brushes;
using TextBlock = System.Windows.Controls.TextBlock;

namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Returns normally only if every check passes, and writes two progress lines to the console
    /// along the way. Because it reads and writes WPF elements, it has to run on the window's
    /// dispatcher thread.
    /// </summary>
    public async Task SelfTest(DpsService fake, ClientNames names)
    {
        var window = this;
        // Fight summaries are switched on for the rest of the run and are not restored at the end.
        window._settings.FightSummary = true;
        // Awaiting an empty callback at ApplicationIdle priority lets queued layout, render and
        // input work finish before any state is changed.
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        // Stopping the timer keeps periodic ticks from redrawing in between the steps below; the
        // null check allows a window whose timer was never created.
        window._tick?.Stop();
        while (window._polling) await Task.Delay(10);
        window.UpdateLayout();
        // This setting is left false for the rest of the run.
        window._settings.OnlyOverGame = false;
        var testOpacity = window._settings.Opacity;
        // The slider value is a percentage, so 25 should become an outer window opacity of 0.25
        // once the startup window has passed.
        window._settings.Opacity = 25;
        window._startupVisibleUntil = DateTime.Now + StartupVisibilityInterval;
        window._hover = false;
        window.ApplyWindowOpacityTarget();
        // While the startup interval is still running, the whole window and the card brush (alpha
        // 255) must be fully opaque, whatever the slider says.
        if (Math.Abs(window.Opacity - 1) > 0.005 ||
            window.Card.Background is not SolidColorBrush { Color.A: 255 })
            throw new Exception("Startup overlay must be opaque for a moment and keep its content opaque");

        // Setting the startup deadline 1 ms in the past ends the startup interval without waiting
        // for it.
        window._startupVisibleUntil = DateTime.Now - TimeSpan.FromMilliseconds(1);
        window.ApplyWindowOpacityTarget();
        // Checks that the target is 25 / 100 = 0.25 and the applied opacity is within 0.005 of it.
        // The card brush stays at alpha 255, so the slider only affects the outer window.
        if (window._lastOpacityTarget == 0.25 &&
            window.Card.Background is SolidColorBrush { Color.A: 255 } &&
            Math.Abs(window.Opacity - 0.25) <= 0.005) { /* slider owns the outer opacity again */ }
        else
            throw new Exception("Overlay did not restore the slider opacity after startup");

        // Hover overrides the slider and must bring the window back to full opacity.
        window._hover = true;
        window.ApplyWindowOpacityTarget();
        if (Math.Abs(window.Opacity - 1) > 0.005 ||
            window.Card.Background is not SolidColorBrush { Color.A: 255 })
            throw new Exception("Overlay hover must be 100 %");
        window._hover = false;
        // The saved slider value is put back, then a new startup interval starts. The check below
        // makes sure the forced full opacity is never written into the persisted Opacity setting.
        window._settings.Opacity = testOpacity;
        window._startupVisibleUntil = DateTime.Now + StartupVisibilityInterval;
        window.ApplyWindowOpacityTarget();
        if (window._settings.Opacity != testOpacity || Math.Abs(window.Opacity - 1) > 0.005)
            throw new Exception("Startup visibility modified the persisted panel opacity setting");

        OverlayLockLogic.SelfTest();
        // The mouse event is made up only to satisfy the signature. Item1 of each returned tuple
        // is the localized label that is compared here.
        if (!window.ScopeMenuItems(window, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)).Any(i => i.Item1 == Lang.L("ovScopePvpWindow")))
            throw new Exception("Overlay menu lost the PvP window");
        // The ("1.2K", "800", true) argument must give the row exactly two text blocks tagged
        // row-pvp and row-pvp2. The same call with null for that argument is used for the rows
        // below.
        if (!window.ScopeMenuItems(window, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)).Any(i => i.Item1 == Lang.L("ovScopePvp")) ||
            CombatRow(window._settings.Meter, "Foe", 10, 50, .5, 1200,
                Brushes.Gray, false, null, null, null, false, false, ("1.2K", "800", true), false, false)
                .Child is not Grid pvpRow ||
            pvpRow.Children.OfType<TextBlock>().Count(t => t.Uid is "row-pvp" or "row-pvp2") != 2)
            throw new Exception("Overlay PvP tab or its row numbers missing");
        // The two calls differ only in the boolean after the null tuple. With true the row must
        // contain a row-dead border and its row-name text must be dimmed below opacity 1. With
        // false there must be no row-dead border.
        if (CombatRow(window._settings.Meter, "Ally", 10, 50, .5, 1200,
                Brushes.Gray, false, null, null, null, false, false, null, true, false)
                .Child is not Grid deathRow ||
            !deathRow.Children.OfType<Border>().Any(b => b.Uid == "row-dead") ||
            deathRow.Children.OfType<TextBlock>().Single(t => t.Uid == "row-name").Opacity >= 1 ||
            CombatRow(window._settings.Meter, "Ally", 10, 50, .5, 1200,
                Brushes.Gray, false, null, null, null, false, false, null, false, false)
                .Child is not Grid livingRow ||
            livingRow.Children.OfType<Border>().Any(b => b.Uid == "row-dead"))
            throw new Exception("Overlay death mark missing or shown on a living player");
        // A GUID in "N" format (32 hex digits, no dashes) makes the pet file name unique, so
        // repeated runs never share saved pet data.
        var petKnowledge = new PetKnowledge(System.IO.Path.Combine(AppContext.BaseDirectory,
            $"pets-toggle-smoke-{Guid.NewGuid():N}.json"), false, false);
        // Indexing Pets[0] needs a non-empty catalog; it throws if the catalog is empty.
        var testPet = petKnowledge.Catalog.Pets[0];
        petKnowledge.AddSouls(testPet.Soul, 1);
        // Last activity one minute ago with a timeout of 0 must still count as recent, so 0 acts
        // as "no timeout" rather than "expire at once".
        if (!PetKnowledge.ShowRecent(DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow, 0))
            throw new Exception("Pets timeout 0 must keep the last card visible");
        window.Pets = petKnowledge;
        // Pets OFF is absolute: the block stays hidden even if a fresh
        // pickup was recorded before the setting was saved off.
        var savedPetsFlag = window._settings.ShowPetsInOverlay;
        window._settings.ShowPetsInOverlay = false;
        window.DrawPets();
        // The soul count must still be 1: hiding the block must not discard the pickup that was
        // recorded.
        if (window.PetsPanel.Visibility != Visibility.Collapsed || petKnowledge.Get(testPet.Id).Souls != 1)
            throw new Exception("Pets OFF must hide the overlay block while soul pickups continue to be recorded");
        window._settings.ShowPetsInOverlay = true;
        window.DrawPets();
        if (window.PetsPanel.Visibility != Visibility.Visible)
            throw new Exception("Pets ON did not restore the recent overlay card");
        // After the flag is restored, the temporary knowledge is detached and the panel redrawn,
        // so later steps do not see the smoke-test pet.
        window._settings.ShowPetsInOverlay = savedPetsFlag;
        window.Pets = null;
        window.DrawPets();
        // A null HP shows as an em dash. 37.5 must format as the compactPercent text with 37, so
        // the fraction is dropped rather than rounded up to 38.
        if (window.CompactHpLabel(null) != "—" ||
            window.CompactHpLabel(37.5) != Lang.L("compactPercent", 37))
            throw new Exception("Compact overlay nullable target HP rendering failed");
        var live = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var serviceNow = DateTime.Now;
        // Checks the four-flag decision table: only (true, false, true, false) must keep the fight
        // running. FightTargetId must read 4242 from the part of the fight id before the dash.
        if (ShouldEndFightNow(true, false, true, false) ||
            !ShouldEndFightNow(true, true, false, false) ||
            !ShouldEndFightNow(false, false, true, false) ||
            !ShouldEndFightNow(true, false, true, true) ||
            FightTargetId(new DpsState("4242-1791641200000", true, 1791641200000, 10,
                null, 1, Array.Empty<DpsPlayer>())) != 4242)
            throw new Exception("Boss fights must end only on death");
        // Baseline fight that started 30 s ago, with DurationSec 20 and 600000 damage from one
        // player.
        var started = new DpsState("1-0", true, live - 30000, 20,
            null, 600000, new[] { new DpsPlayer(1, "Me", 13, "Ranger", true, false, 600000, 30000, 1, 10, null, 1) });
        // The clock must use DurationSec, not now minus StartedAt: 600000 / 20 = 30000 DPS rather
        // than 600000 / 30. With DurationSec 30 the same damage gives 20000.
        var live20 = WithLiveClock(started, live);
        var expire6 = WithLiveClock(started with { DurationSec = 30 }, live);
        if (live20 is null || live20.DurationSec != 20 ||
            live20.Players[0].Dps != 30000 ||
            expire6.Players[0].Dps != 20000)
            throw new Exception("The fight clock must be first to last hit");
        // Once StoppedAt is set, DPS must come from the 12 s between StartedAt and StoppedAt
        // (600000 / 12 = 50000). DurationSec must stay 18 even when read a minute later. An
        // inactive state keeps its stored 20.
        var frozen = WithLiveClock(started with { StoppedAt = live - 18000 }, live + 5000);
        if (frozen.DurationSec != 18 || frozen.Players[0].Dps != 50000 ||
            WithLiveClock(frozen, live + 60000).DurationSec != 18 ||
            WithLiveClock(started with { Active = false }, live + 60000).DurationSec != 20)
            throw new Exception("Confirmed completed fight continued stretching after death");
        // A fight only 0.5 s old with 100 damage and DurationSec 0 tests the lower bound of the
        // DPS denominator.
        var dawnLive = started with
        {
            StartedAt = live - 500,
            DurationSec = 0,
            Players = new[] { started.Players[0] with { Damage = 100 } }
        };
        // DPS must be 100 / 1 = 100: the denominator is at least one second, while the reported
        // DurationSec stays 0.
        var minimumLive = WithLiveClock(dawnLive, live);
        if (minimumLive.DurationSec != 0 || minimumLive.Players[0].Dps != 100)
            throw new Exception("Common fight DPS lost its one-second minimum denominator");
        // ShouldEndFight must end the fight after a 6000 ms gap against the limit of 6, and also
        // when the second argument is 0. It must not end it when the first flag is false or the
        // gap is 0. KeepFightResult with a 12 s limit keeps the result at 11 s but drops it at 18
        // s, and a true third argument keeps it even after a minute.
        if (!ShouldEndFight(true, 40, live - 6000, live, 6) ||
            !ShouldEndFight(true, 0, live, live, 6) ||
            ShouldEndFight(false, 40, live - 60000, live, 6) ||
            ShouldEndFight(true, 40, live, live, 6) ||
            !KeepFightResult(serviceNow, serviceNow.AddSeconds(11), false, 12) ||
            KeepFightResult(serviceNow, serviceNow.AddSeconds(18), false, 12) ||
            !KeepFightResult(serviceNow, serviceNow.AddMinutes(1), true, 12))
            throw new Exception("Fight end, summary, hover pause, or idle transition failed");
        var originalLocked = window._settings.Locked;
        var originalHover = window._hover;
        window._hover = true;
        window._settings.Locked = true;
        window.Locking();
        window.RefreshButtons();
        window.UpdateLayout(); // button state is invalidated, so the test needs a measure pass
        // The glyph is compared by its code point together with the localized tooltip, and the
        // button must be visible while locked and hovered.
        if (window.LockButtonText.Text != "\uE72E" ||
            !Equals(window.LockButton.ToolTip, Lang.L("ovLockOnTip")) ||
            window.LockButton.Visibility != Visibility.Visible)
            throw new Exception("Full overlay lock state affordance missing");
        // Standard Win32 values: GWL_EXSTYLE, WS_EX_TRANSPARENT, WM_NCHITTEST, HTCLIENT and
        // HTTRANSPARENT.
        const int GwlExStyle = -20;
        const int WsExTransparent = 0x20;
        const int WmNcHitTest = 0x0084;
        const int HtClient = 1;
        const int HtTransparent = -1;
        var lockTarget = GetScreenRect(window.LockButton);
        var inside = new Point(lockTarget.Left + lockTarget.Width / 2, lockTarget.Top + lockTarget.Height / 2);
        // This point lies 2 units left of the button and 10 below its bottom edge, so it is just
        // outside the lock target.
        var gameArea = new Point(lockTarget.Left - 2, lockTarget.Bottom + 10);
        var interopWindow = new WindowInteropHelper(window);
        var nativeWindow = interopWindow.Handle;
        // WM_NCHITTEST packs screen coordinates into lParam, with y in the high 16 bits and x in
        // the low 16. For example, x = 100 and y = 200 give 0x00C80064. Masking x with 0xFFFF
        // stops a negative x from spilling into the y half.
        nint HitTest(Point screen) => NativeApi.SendMessage(nativeWindow, WmNcHitTest, IntPtr.Zero,
            (IntPtr)(((int)screen.Y << 16) | ((int)screen.X & 0xFFFF)));
        var ownerWindow = NativeApi.GetWindowLong(nativeWindow, GwlExStyle);
        // A locked window must carry the transparent extended style, and the lock button must have
        // a non-empty 24 by 24 DIP hit area within 0.1.
        if ((ownerWindow & WsExTransparent) == 0 ||
            lockTarget.IsEmpty || Math.Abs(window.LockButton.ActualWidth - 24) > .1 ||
            Math.Abs(window.LockButton.ActualHeight - 24) > .1)
            throw new Exception($"Full locked window/style or 24-DIP hit target is invalid: style={ownerWindow:X8}, target={lockTarget}");
        // Only the button centre may report HTCLIENT; the nearby point must report HTTRANSPARENT
        // so input there goes through to whatever is underneath.
        if (HitTest(inside).ToInt32() != HtClient ||
            HitTest(gameArea).ToInt32() != HtTransparent)
            throw new Exception("Isolated overlay HWND does not route only the lock target to client input");
        // Opening the click-through exception must clear WS_EX_TRANSPARENT; otherwise the click
        // below could not reach the button.
        window.SetLockedClickThrough(true);
        if ((NativeApi.GetWindowLong(nativeWindow, GwlExStyle) & WsExTransparent) != 0)
            throw new Exception("Pointer over the full lock did not open its native click-through exception");
        // A single simulated click on the button must unlock, switching both the glyph and the
        // localized tooltip.
        SimulateClick(window.LockButton);
        if (window._settings.Locked || window.LockButtonText.Text != "\uE785" ||
            !Equals(window.LockButton.ToolTip, Lang.L("ovLockOffTip")))
            throw new Exception("Ordinary click on the full lock control did not unlock it");
        window._settings.Locked = true;
        window.Locking();
        window.RefreshButtons();
        window.UpdateLayout();
        // Each pass reopens click-through and clicks once. Starting locked, pass 0 must leave it
        // unlocked and pass 1 locked again, so after 10 passes it ends locked.
        for (int transition = 0; transition < 10; transition++)
        {
            window.SetLockedClickThrough(true);
            SimulateClick(window.LockButton);
            if (window._settings.Locked != (transition % 2 == 1))
                throw new Exception($"Full lock toggle {transition + 1} did not change state exactly once");
        }
        // After the toggles, the native hit-test must still route only the button centre to the
        // client.
        if (!window._settings.Locked ||
            HitTest(inside).ToInt32() != HtClient ||
            HitTest(gameArea).ToInt32() != HtTransparent)
            throw new Exception("Full lock failed after repeated toggles or pointer leave/return hit-tests");
        Console.WriteLine("Overlay full lock click handler passed: same target toggled locked/unlocked; 10 exact state transitions; localized tooltips checked.");
        // Closing the exception must set WS_EX_TRANSPARENT again.
        window.SetLockedClickThrough(false);
        if ((NativeApi.GetWindowLong(nativeWindow, GwlExStyle) & WsExTransparent) == 0)
            throw new Exception("Pointer leaving the full lock did not restore game-input pass-through");
        // Round-trips a settings object through the same JSON options the app uses, to check that
        // Locked=true is written and read back.
        var restored = JsonSerializer.Deserialize<OverlaySettings>(
            JsonSerializer.Serialize(new OverlaySettings { Locked = true }, AppearanceConfig.Json),
            AppearanceConfig.Json);
        if (restored?.Locked != true)
            throw new Exception("Saved Locked=true does not survive config serialization");
        // The lock state and hover flag saved at the start are restored before the lock target is
        // asserted twice more.
        window._settings.Locked = originalLocked;
        window.Locking();
        window._hover = originalHover;
        window.RefreshButtons();
        window.AssertNativeLockTarget("after legacy strip removal");
        window.AssertNativeLockTarget("after collapse and expand");
        var showEnemy = window._settings.ShowOtherPlayers;
        var groupOnly = window._settings.GroupOnly;
        // Group-only is turned off and other players shown, so every player from the fake service
        // can produce a row.
        window._settings.GroupOnly = false;
        window._settings.ShowOtherPlayers = true;
        await window.VerifyBossCompletionTransition(fake);
        // The render gets no farm session, so the combat view is checked on its own.
        window.Render(null, null, names, default, true, null);
        window.Use(fake);
        await window.PollService();
        window.DrawNow();
        // The fake fight must yield a healthy service, a target other than the cs419 text, HP
        // formatted with "0.#" (37.5 shows as 37.5%) and three rows.
        if (window._serviceHealthy && window.TargetText.Text != Lang.L("cs419") &&
            window.HpText.Text == $"{37.5:0.#}%" && window.RowsPanel.Children.Count == 3) { /* attributed result */ }
        else throw new Exception($"Overlay service combat missing: healthy={window._serviceHealthy}, target={window.TargetText.Text}, hp={window.HpText.Text}, rows={window.RowsPanel.Children.Count}");

        // One self player in the party, with a target whose name is null and whose NPC id is
        // 2400585. This is used to check name resolution by id.
        var ownState = new DpsState("global-own", true, null, 4.1,
            new DpsTarget(null, 2400585, true), 27348,
            new[] { new DpsPlayer(
                2400585, "Self", 13, "Ranger", true, false, 27348,
                6669.78, 1, 1, null, 27348, InParty: true) });
        var globalOwn = DpsService.StartFake(ownState);
        try
        {
            // The fixture is checked first, so a failure here points at the fake service and not
            // at the overlay.
            if (await globalOwn.State() is not { FightId: "global-own" } own ||
                !FightRecordPolicy.HasOwnOrPartyDamage(own) || own.Target?.NpcId != 2400585)
                throw new Exception("Global own-damage fake fixture was not served with attributed damage and target id");
            window.GlobalClient = true;
            window._settings.ShowAetherEnergy = true;
            window.AetherEnergy = null;
            window.ClearCombatMeasurements();
            window._settings.Meter.SegmentMode = "run";
            // A stale run segment with a different target and 50000 damage is planted. The check
            // below makes sure the new service fight, not this older run, decides the target text.
            window._segmentRunState = ownState with
            {
                FightId = "older-run",
                Target = new DpsTarget("Older run target", 2701528, true, 42),
                TotalDamage = 50000,
                Players = new[] { ownState.Players[0] with { Damage = 50000 } }
            };
            // The cached fight-tracking fields are cleared, so the next polls treat global-own as
            // a new fight.
            window.Use(globalOwn);
            window._serviceState = null;
            window._lastFight = null;
            window._lastServiceFight = null;
            window._lastServiceDamage = 0;
            window._fightEndedAt = null;
            window._finishedFightId = null;
            window._ignoreServiceUntilDamage = false;
            window._wasActive = false;
            // Polls up to 20 times, waiting out any running poll and 25 ms between tries, until
            // the service fight id shows up.
            for (var attempts = 0; attempts < 20 && window._lastServiceFight != "global-own"; attempts++)
            {
                while (window._polling) await Task.Delay(10);
                await window.PollService();
                if (window._lastServiceFight != "global-own") await Task.Delay(25);
            }
            window.DrawNow();
            window.UpdateLayout();
            // When the client name table has no entry for the id, the expected text is the
            // unknown-target label.
            var own1Name = names.NpcName(2400585) ?? Lang.L("dpsUnknownTarget");
            if (window._serviceState?.FightId == "global-own" &&
                window.RowsPanel.Children.Count == 1 &&
                window.TargetText.Text == own1Name &&
                window.ResolveTargetName(ownState.Target, "Self") == own1Name)
            {} else throw new Exception($"Global own-service attribution, null target name, or live run segment failed: state={window._serviceState?.FightId ?? "null"}, healthy={window._serviceHealthy}, global={window.GlobalClient}, target={window.TargetText.Text}, expected={own1Name}, rows={window.RowsPanel.Children.Count}");
            var priorCombat = window._combat;
            var priorService = window._serviceState;
            window._combat = window._combat with { Name = "Self" };
            // Injects the own character a second time under another id with zero damage. The
            // combat name is set to "Self" for this draw.
            window._serviceState = ownState with
            {
                Players = new[] { ownState.Players[0], ownState.Players[0] with
                {
                    Id = 2400586, IsSelf = false, Damage = 0, Dps = 0
                } }
            };
            window.DrawNow();
            var rowsWithDuplicate = window.RowsPanel.Children.Count;
            // The real state is put back and redrawn before the row count is checked, so a failure
            // does not leave the injected duplicate in place.
            window._combat = priorCombat;
            window._serviceState = priorService;
            window.DrawNow();
            if (rowsWithDuplicate != 1)
                throw new Exception($"Own character listed twice by the service drew {rowsWithDuplicate} rows");

            var savedHover = window._hover;
            window._hover = true;
            window.DrawNow();
            window.UpdateLayout();
            // Hidden rather than Collapsed keeps the row's layout space while it is invisible, so
            // hovering during combat must not bring the chips back.
            if (window.CurrencyRow.Visibility != Visibility.Hidden)
                throw new Exception("Idle resource chips must stay hidden during combat even while the overlay is hovered");
            window._hover = savedHover;
            // With AetherEnergy null, the combat header must still show the icon, with an em dash
            // instead of a number.
            if (window.FightAetherIcon.Visibility != Visibility.Visible ||
                window.FightAetherText.Visibility != Visibility.Visible ||
                window.FightAetherText.Text != "—")
                throw new Exception("Combat header must keep the configured Aether value without inventing a reading");
        }
        finally { globalOwn.Dispose(); }

        // Same damage, but the player is neither self nor in the party. This is the nearby-only
        // case.
        var ownStateWithoutParty = ownState with
        {
            FightId = "global-nearby",
            Players = new[] { ownState.Players[0] with
            {
                IsSelf = false, InParty = false, Damage = 27348
            } }
        };
        window._segmentRunState = null;
        var nearbyOnly = DpsService.StartFake(ownStateWithoutParty);
        try
        {
            if (await nearbyOnly.State() is not { FightId: "global-nearby" })
                throw new Exception("Nearby-only fake fixture was not served");
            window._serviceState = null;
            window._lastFight = null;
            window._wasActive = false;
            window.Use(nearbyOnly);
            // Polls until the service state is empty, in the same 20-attempt pattern as above.
            for (var attempts = 0; attempts < 20 && window._serviceState is not null; attempts++)
            {
                while (window._polling) await Task.Delay(10);
                await window.PollService();
                if (window._serviceState is not null) await Task.Delay(25);
            }
            // An unhealthy poll can leave the state null without having looked at the fixture, so
            // one more poll is made in that case.
            if (window._serviceState == null && !window._serviceHealthy)
            {
                while (window._polling) await Task.Delay(10);
                await window.PollService();
            }
            // Nearby-only damage must not become the current fight, must not be recorded as the
            // last service fight, and must not set the unknown-target text.
            if (window._serviceState != null ||
                window._lastServiceFight == "global-nearby" ||
                window.TargetText.Text == Lang.L("dpsUnknownTarget"))
                throw new Exception($"Global nearby-only damage must not start an overlay fight: state={window._serviceState?.FightId ?? "null"}, last={window._lastServiceFight ?? "null"}, target={window.TargetText.Text}, own={window._combat.OwnDamage}");
        }
        finally { nearbyOnly.Dispose(); }

        // Returns to idle per-fight mode with every measurement and resource value cleared, to
        // check the idle aether chip.
        window._segmentRunState = null;
        window._settings.Meter.SegmentMode = "fight";
        window._serviceState = null;
        window._serviceHealthy = false;
        window._wasActive = false;
        window.ClearCombatMeasurements();
        window.AetherEnergy = null;
        window.ResourceValues = null;
        window.SetAetherSummary(null);
        window._settings.ShowAetherEnergy = true;
        window.DrawNow();
        window.UpdateLayout();
        if (window.CurrencyRow.Visibility != Visibility.Visible ||
            window.AetherIcon.Visibility != Visibility.Visible ||
            window.EnergyText.Visibility != Visibility.Visible ||
            window.EnergyText.Text != "—")
            throw new Exception("Enabled idle aether chip must remain visible with a compact unknown value");

        // The Shown map is copied so the finally block can restore every category after the loop.
        var savedEvents = new Dictionary<string, bool>(window._settings.Shown);
        var events = new[]
        {
            ("element-fieldboss", window.FieldBossLink),
            ("element-rift", window.RiftLink),
            ("element-shugo", window.ShugoLink)
        };
        try
        {
            // For each event, that one is hidden and the other two shown: its border must be
            // collapsed while both others stay visible.
            foreach (var (showing, _) in events)
            {
                foreach (var (category, _) in events) window._settings.Shown[category] = category != showing;
                window.DrawNow();
                foreach (var (category, border) in events)
                    if (border.Visibility != (category == showing ? Visibility.Collapsed : Visibility.Visible))
                        throw new Exception("Overlay event settings were coupled or left an empty block");
            }
        }
        finally { window._settings.Shown = savedEvents; window.DrawNow(); }
        if (window.RowsPanel.Children.OfType<TextBlock>().Any(t => t.Text == Lang.L("cs425")))
            throw new Exception("Idle overlay must not show the combat-only DPS service placeholder");

        var savedRunsOn = window._config.Runs.On;
        var savedRunsOverlay = window._config.Runs.OnOverlay;
        var savedBosses = window._config.Runs.Bosses.ToArray();
        window._config.Runs.On = window._config.Runs.OnOverlay = true;
        window._config.Runs.Bosses.Clear();
        // Three bosses, each at 1 of 10, must not produce chips while idle.
        window._config.Runs.Bosses.AddRange([
            new RunBoss { Name = "Sarasvati", Count = 1, Target = 10 },
            new RunBoss { Name = "Vision Lakshmi", Count = 1, Target = 10 },
            new RunBoss { Name = "Ascended Bakram", Count = 1, Target = 10 }]);
        window.DrawNow();
        window.UpdateLayout();
        // Drawing while idle must hide and empty the chip panel but leave all three configured
        // bosses in the list.
        if (window.RunChips.Visibility != Visibility.Collapsed ||
            window.RunChips.Children.Count != 0 || window._config.Runs.Bosses.Count != 3)
            throw new Exception("Idle boss progress chips remain visible or progress data was removed");
        window._config.Runs.Bosses.Clear();
        window._config.Runs.Bosses.AddRange(savedBosses);
        window._config.Runs.On = savedRunsOn;
        window._config.Runs.OnOverlay = savedRunsOverlay;

        window.AetherEnergy = 650;
        window.DrawNow();
        window.UpdateLayout();
        if (window.EnergyText.Text != "650")
            throw new Exception("Confirmed aether current/max missing: " + window.EnergyText.Text);

        // A value taken from the saved character with no saved time must keep its number, use the
        // no-time tooltip and stay fully opaque.
        window.AetherFromSavedCharacter = true;
        window.CurrencySavedAt = null;
        window.DrawNow();
        window.UpdateLayout();
        if (window.EnergyText.Text != "650" ||
            window.EnergyText.ToolTip?.ToString() != Lang.L("ovAetherLastSavedNoTime") ||
            Math.Abs(window.EnergyText.Opacity - 1) > .005)
            throw new Exception("Saved aether value lost its last-confirmed provenance or readable opacity");
        window.AetherFromSavedCharacter = false;
        window.ResourceValues = null;
        window.AetherEnergy = 650;
        // Switching back to the live fake and polling restores a combat state before the
        // hover-bounds assertion.
        window.Use(fake);
        await window.PollService();
        window.DrawNow();
        window.UpdateLayout();
        var savedAether = window._settings.ShowAetherEnergy;
        window._settings.ShowAetherEnergy = true;
        window.AetherEnergy = 650;
        window._hover = false;
        window.DrawNow();
        window.UpdateLayout();
        window.AssertStableHoverBounds();

        window._hover = false;
        window._settings.ShowAetherEnergy = savedAether;
        window.DrawNow();
        window.UpdateLayout();

        // A forced collection runs before the snapshot and the per-thread allocation reading.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        // The cast to Border throws if any row child is not a Border.
        var rowShells = window.RowsPanel.Children.Cast<UIElement>()
            .Select(child => ((Border)child)!).ToArray();
        var rowAllocationBefore = GC.GetAllocatedBytesForCurrentThread();
        window.DrawNow();
        // The allocation of one unchanged-state draw is only printed, not asserted. The assertion
        // below checks reuse by instance identity.
        var unchangedAllocation = GC.GetAllocatedBytesForCurrentThread() - rowAllocationBefore;
        // Each row must be the same Border instance at the same index, so an unchanged state
        // reuses its rows.
        if (rowShells.Length != window.RowsPanel.Children.Count ||
            !rowShells.Select((child, i) => ReferenceEquals(child, window.RowsPanel.Children[i])).All(x => x))
            throw new Exception("Overlay rebuilt combat rows for unchanged state");
        Console.WriteLine(
            $"Overlay unchanged-state tick: {unchangedAllocation:N0} bytes; combat rows reused: {rowShells.Length}");
        // The cache entry whose Border is the first row gives the grid to compare against after
        // the view changes.
        var beforeRow = (Grid)window._combatRows.Values.Single(v => v.Border == rowShells[0]).Border.Child;
        var beforeName = beforeRow.Children.OfType<TextBlock>().First().Text;
        var afterTexts = beforeRow.Children.OfType<TextBlock>().Skip(1).Select(t => t.Text).ToArray();
        var combatBase = window._settings.Meter.ContributionBase;
        window._settings.Meter.ContributionBase = "group";
        window._settings.ShowOtherPlayers = false;
        window.DrawNow();
        // With others hidden, one row must remain with the same name and non-share texts. Its
        // share must read 100.0 formatted with Lang.Culture (100,0 in a comma-decimal culture)
        // when GroupShare is on, or keep its earlier text otherwise.
        if (window.RowsPanel.Children.Count != 1 ||
            window.RowsPanel.Children[0] is not Border enemyOnlyShell ||
            enemyOnlyShell.Child is not Grid enemyOnlyRow ||
            enemyOnlyRow.Children.OfType<TextBlock>().First().Text != beforeName ||
            !enemyOnlyRow.Children.OfType<TextBlock>().Skip(1).Where(t => t.Uid != "row-share")
                .Select(t => t.Text).SequenceEqual(
                    beforeRow.Children.OfType<TextBlock>().Skip(1).Where(t => t.Uid != "row-share").Select(t => t.Text)) ||
            enemyOnlyRow.Children.OfType<TextBlock>().Single(t => t.Uid == "row-share").Text !=
                (window._settings.GroupShare ? $"{100.0.ToString("0.0", Lang.Culture)}%" : afterTexts.Last()))
            throw new Exception("Overlay own-only row or share missing");
        // The fake records the last detail id requested, which shows whether the call reached the
        // service.
        await window.OpenPlayerDetail(16450, 100, 100, "current");
        if (fake.LastPlayerDetailId != 16450)
            throw new Exception("Player detail request missing");
        window._settings.Meter.ContributionBase = combatBase;
        window._settings.ShowOtherPlayers = showEnemy;
        window._settings.GroupOnly = groupOnly;
        window.DrawNow();

        // Farm panel
        var session = new FarmSession { StartedAt = DateTime.Now, Seconds = 3725 };
        session.Loot.AddRange(LootView.SampleLoot());
        var savedLootPins = window._settings.LootPinned.ToList();
        // Loot pins are cleared so the Shown counts below do not depend on user pins; the saved
        // list is added back after the reset check.
        window._settings.LootPinned.Clear();
        var resetRequested = false;
        Action reset = () => resetRequested = true;
        window.LootResetRequested += reset;
        window.Render(session, null, names, default, true, 99);
        window.DrawNow();
        if (window._lootView?.Shown is not (11, 4, 3, false))
            throw new Exception("Overlay loot tracker missing: " + window._lootView?.Shown);
        if (!ReferenceEquals(window.LootBottom.Child, window._lootView!.Bottom) ||
            window._lootView.Bottom.Visibility != Visibility.Visible)
            throw new Exception("Overlay loot currencies are not pinned under the list");
        // With the sample loot, the value row must include at least 63250, and the check below
        // expects gathering-only mode to drop at least that much.
        if (window._lootView.Value < 63250 || window._lootView.Top.Visibility != Visibility.Visible)
            throw new Exception($"Overlay farm kinah missing from the value row: {window._lootView.Value}");
        var completeLootValue = window._lootView.Value;
        var savedGatherOnly = window._settings.LootGatherOnly;
        window._settings.LootGatherOnly = true;
        window.Render(session, null, names, default, true, 99);
        window.DrawNow();
        if (completeLootValue - window._lootView.Value < 63250)
            throw new Exception($"Overlay gathering-only value counts mob kinah: {window._lootView.Value} of {completeLootValue}");
        window._settings.LootGatherOnly = savedGatherOnly;
        window.Render(session, null, names, default, true, 99);
        window.DrawNow();
        if (window.FarmHeader.Text != Lang.L("farmHeadOpen", "1:02:05") ||
            window.FarmResetButton.Visibility != Visibility.Visible)
            throw new Exception("Overlay farm header time or reset missing");
        // The handler is called directly with a left-button-down event; it must raise
        // LootResetRequested.
        window.FarmReset_Click(window.FarmResetButton, new MouseButtonEventArgs(
            Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Control.MouseLeftButtonDownEvent });
        if (!resetRequested) throw new Exception("Overlay loot reset not requested");
        // Does what a reset listener would do: each row's base becomes its current count and loot
        // is counted from the current second, so every count starts again from zero.
        foreach (var row in session.Loot) row.Base = row.Count;
        session.LootFrom = session.Seconds;
        window.DrawNow();
        // After the reset, the first and third shown counts must be 0 with the flag true, and the
        // header must switch to the cs428 text.
        if (window._lootView.Shown is not (0, _, 0, true) || window.FarmHeader.Text != Lang.L("cs428"))
            throw new Exception("Overlay loot reset not shown");
        window.LootResetRequested -= reset;
        window._settings.LootPinned.AddRange(savedLootPins);

        // The slider is moved while _settingUp is true and only CommitSliders applies it. 120 must
        // become a ScaleX of 1.2, and the settings panel must not be parented under the scaler.
        window._settingUp = true;
        window.PanelScale.Value = 120;
        window._settingUp = false;
        window.CommitSliders();
        if (window.Scaler.LayoutTransform is not ScaleTransform { ScaleX: 1.2 } ||
            ReferenceEquals(window.SettingsPanel.Parent, window.Scaler))
            throw new Exception("Overlay scale missing");

        // Reads the fake's state after the boss transition. It must pass the boss filter, and a
        // 4-second copy whose target is not a boss must fail it.
        var fakeAfterBoss = await fake.State();
        if (!EligibleBoss(fakeAfterBoss) || EligibleBoss(fakeAfterBoss with
        { DurationSec = 4, Target = fakeAfterBoss.Target! with { IsBoss = false } }))
            throw new Exception("Boss summary filter failed");
        // A missing target id is passed as 0. The short delay gives the notification window time
        // to show.
        window.ShowFight((int)(fakeAfterBoss.Target?.NpcId ?? 0), 42, 0);
        await Task.Delay(100);
        // The boss result must appear in the notification rather than the in-window panel, with an
        // outcome starting with the cs422 text and rank "2 / 3".
        if (window.LastResultNotification?.IsVisible != true || window.SummaryPanel.Visibility == Visibility.Visible ||
            !window.SummaryOutcome.Text.StartsWith(Lang.L("cs422")) ||
            window.SummaryRank.Text != "2 / 3") throw new Exception("Boss fight summary missing");
        window.HideSummary();

        window.LastResultNotification?.Close();
        // A non-boss fight must leave the summary panel collapsed.
        window.ShowFight(1, 4, 0);
        if (window.SummaryPanel.Visibility != Visibility.Collapsed) throw new Exception("Mob fight summary shown");

        // Raises a real routed mouse-down on the clear control instead of calling a handler. The
        // delay lets anything it starts on the dispatcher run.
        window.DpsClear.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
        { RoutedEvent = Control.MouseLeftButtonDownEvent });
        await Task.Delay(50);
        // Clearing must empty every local fight cache, segment and row and return to per-fight
        // mode with no history selection. The fake service must still report its three players, so
        // the clear stays local to the overlay.
        var preservedForeignState = window._serviceState is not null ||
            window._lastFight is not null || window._lastBoss is not null ||
            window._segmentRunState is not null || window._segmentRunBosses.Length != 0 ||
            window._segmentHistoryState is not null ||
            window._settings.Meter.SegmentMode != "fight" ||
            window._settings.Meter.SelectedHistoryFight.Length != 0 ||
            window._manualRunStart != DateTime.MinValue ||
            window.RowsPanel.Children.Count != 0 ||
            (await fake.State()).Players.Length != 3;
        if (preservedForeignState)
            throw new Exception(
                $"Overlay clear changed the other view's service state or retained local fight caches: state={window._serviceState?.FightId ?? "null"}, last={window._lastFight?.FightId ?? "null"}, boss={window._lastBoss?.FightId ?? "null"}, run={window._segmentRunState?.FightId ?? "null"}, past={window._segmentHistoryState?.FightId ?? "null"}, rows={window.RowsPanel.Children.Count}, serviceRows={(await fake.State())!.Players.Length}");
        await window.VerifyTicketLayout();
    }
}
