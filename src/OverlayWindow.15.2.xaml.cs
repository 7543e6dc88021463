/*
 * Handles the overlay's result-details click and runs a debug self-check of layout, assets and
 * that click path. The click handler acts on the displayed summary fight, or the last boss fight
 * when none is shown, and on the local player in it. Depending on the details-view setting it
 * either opens a details window or asks the service for a player-detail popup at the cursor,
 * opening the window if that request throws. The audit checks settings migration and packaged
 * images, then drives the filter and details handlers against a fake service's state. It saves the
 * shared fields it changes and restores them in a finally block.
 */
using AionDropTracker.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Localization key shown whenever no usable target name can be found.
    /// </summary>
    const string UnknownTargetKey = "dpsUnknownTarget";

    async void SummaryDetailsButton_Click(object? sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The summary fight wins so the button reports the result on screen even after a newer
        // fight has become the last boss.
        DpsState? fight = _summaryFight ?? _lastBoss;
        var self = fight?.Players.FirstOrDefault(Mine);
        if (_service is null || fight is null || self is null)
        {
            AlertToast.Show(Lang.L("overlayDetailsMissing"));
            return;
        }
        e.Handled = true;
        if (FightDetailsRouting.UsesNewWindow(_settings.Meter.DetailsView))
        {
            // Target naming: an NPC id is looked up through _names; otherwise a target named like
            // the player counts as unknown, and a missing name also falls back to the unknown
            // label.
            string npc = fight.Target?.NpcId is long id
                ? (_names?.NpcName((int)id) ?? Lang.L(UnknownTargetKey))
                : (string.Equals(fight.Target?.Name, self.Name, StringComparison.OrdinalIgnoreCase)
                    ? Lang.L(UnknownTargetKey)
                    : fight.Target?.Name ?? Lang.L(UnknownTargetKey));
            // The with-expression passes a copy with a normalized class name, leaving the fight's
            // own player record unchanged; a null fight id becomes "current".
            FightDetailsWindow.Open(this, _service, ClassIcons,
                self with { ClassName = DpsTab.NormalizeClass(self.ClassId, self.ClassName) },
                fight.FightId ?? "current", npc);
            return;
        }
        // Converted to screen coordinates because the service receives absolute pixel positions,
        // truncated to int.
        System.Windows.Point point = PointToScreen(e.GetPosition(this));
        // If the service request throws, the details window opens instead, so the click still
        // shows something.
        try { await _service.PlayerDetail(self.Id, fight.FightId ?? "current", (int)point.X, (int)point.Y); }
        catch { FightDetailsWindow.Open(this, _service, ClassIcons, self, fight.FightId ?? "current", ResolveTargetName(fight.Target, self.Name)); }
    }

    /// <summary>
    /// Debug audit: each check throws an Exception on its first failure, and passing stages write a
    /// line to the console.
    /// </summary>
    public async Task RunStableLayoutAuditForDebug(DpsService fake)
    {
        var migrationSettings = new OverlaySettings();
        migrationSettings.MigrateApprovedLayout();
        // Fresh settings after migration must land on width 390, row height 29, no compact strip,
        // and StartsCompact(true, true) must be false.
        if (migrationSettings.Meter.Width != 390
            || migrationSettings.Meter.RowHeight != 29
            || migrationSettings.CompactStrip
            || StartsCompact(true, true))
            throw new Exception("390 baseline / compact retirement migration failed");
        // Settings already at layout version 2 with hand-set sizes must come through migration
        // unchanged.
        var customOverlay = new OverlaySettings
        {
            ApprovedLayoutVersion = 2,
            PanelWidth = 500,
            PanelHeight = 350
        };
        customOverlay.Meter.Width = 488;
        customOverlay.MigrateApprovedLayout();
        if (customOverlay.PanelWidth != 500 || customOverlay.Meter.Width != 488)
            throw new Exception("Migration overwrote manual width");
        foreach (string iconId in new[] { "Class_Ranger", "Class_Gladiator", "Class_Sorcerer",
            "RaidBossRed", "CombatPower", "Icon_Item_Odenergy_A_001", "Icon_ACC_ER_Shugo_02",
            "UT_Marker_Rift" })
            if (EventIcons.Get(iconId, "ev") is null)
                throw new Exception("Packaged game icon missing: " + iconId);

        int decodedPngs = 0;
        using (var resourceStream = typeof(App).Assembly
            .GetManifestResourceStream("AION 2 Farm Tracker.g.resources"))
        {
            if (resourceStream is null) throw new Exception("Compiled visual resource dictionary missing");
            using (var resources = new System.Resources.ResourceReader(resourceStream))
                foreach (System.Collections.DictionaryEntry e in resources)
                {
                    // Only resource keys under assets/ ending in .png are checked; other entries
                    // are skipped.
                    if (e.Key is not string key || !key.StartsWith("assets/")
                        || !key.EndsWith(".png")) continue;
                    var info = Application.GetResourceStream(new Uri(
                        "/AION 2 Farm Tracker;component/" + key, UriKind.Relative));
                    if (info is null) throw new Exception("Compiled PNG unavailable: " + key);
                    using var png = info.Stream;
                    // OnLoad caching reads all pixels before the stream is disposed at the end of
                    // the loop body.
                    var decoder = BitmapDecoder.Create(png,
                        BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    // A decoder with no frames or a zero-width first frame counts as corrupt.
                    if (decoder.Frames.Count == 0 || decoder.Frames[0].PixelWidth <= 0)
                        throw new Exception("Compiled PNG corrupt: " + key);
                    decodedPngs++;
                }
        }
        Console.WriteLine($"Compiled game PNG audit PASSED: {decodedPngs} resources decoded.");

        var state = await fake.State();
        // Snapshot of every shared field the audit touches, restored in the finally block.
        bool oldHealthy = _serviceHealthy;
        var oldCombat = _combat;
        var oldServiceState = _serviceState;
        var oldSummary = _summaryFight;
        var oldLastBoss = _lastBoss;
        bool oldOthers = _settings.ShowOtherPlayers;
        bool oldGroupOnly = _settings.GroupOnly;
        bool oldLocked = _settings.Locked;
        var oldVisibility = SummaryPanel.Visibility;
        try
        {
            _serviceState = state;
            _serviceHealthy = true;
            var me = state.Players.FirstOrDefault(p => p.IsSelf);
            // Gives _combat the fake state's self name before the filter buttons run.
            if (me is not null) _combat.Name = me.Name;

            var eventArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            { RoutedEvent = MouseLeftButtonDownEvent };
            // Personal mode must clear ShowOtherPlayers while keeping the same state object, and
            // show one row.
            PersonalDps_Click(PersonalDpsButton, eventArgs);
            if (_settings.ShowOtherPlayers || !ReferenceEquals(_serviceState, state))
                throw new Exception("Personal filter reset source statistics");
            if (VisibleDpsRowCount() != 1) throw new Exception("Personal mode did not show exactly one real row");

            PartyDps_Click(PersonalDpsButton, eventArgs);
            if (!_settings.ShowOtherPlayers || !ReferenceEquals(_serviceState, state))
                throw new Exception("Party filter reset source statistics");
            // Party mode shows self plus anyone with damage; for example five players, three with
            // damage and self with none, gives four rows.
            int expectedVisible = state.Players.Count(p => p.IsSelf || p.Damage > 0);
            if (VisibleDpsRowCount() != expectedVisible)
                throw new Exception($"Party rows: actual={VisibleDpsRowCount()}, expected={expectedVisible}, limit={_settings.DpsRows}, names={_settings.Meter.NameMode}");

            _summaryFight = state;
            // Simulate a different newer fight. The result footer is locked
            // to _summaryFight and must send state.FightId.
            _lastBoss = state with { FightId = "different-next-fight" };
            SummaryPanel.Visibility = Visibility.Visible;
            UpdateLayout();
            // Layout is refreshed after locking so the button's screen rectangle reflects the
            // locked overlay.
            Lock(true);
            UpdateLayout();
            Rect button = GetScreenRect(SummaryDetailsButton);
            var center = new Point(button.Left + button.Width / 2,
                button.Top + button.Height / 2);
            bool passThrough = false;
            // The lParam packs x into the low 16 bits and y into the next 16, as WM_NCHITTEST
            // expects; point (300, 40) becomes 0x0028012C.
            IntPtr locatedHit = OverlayHitTest(new WindowInteropHelper(this).Handle,
                WM_NCHITTEST, IntPtr.Zero,
                new IntPtr((ushort)(int)center.X | ((long)(ushort)(int)center.Y << 16)), ref passThrough);
            if (locatedHit.ToInt32() != HTCLIENT)
                throw new Exception("Locked overlay swallowed result button hit");
            SummaryDetailsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The click handler is async, so this polls up to 40 times 25 ms, one second, for the
            // fake service to record the fight id.
            for (int i = 0; i < 40 && fake.LastPlayerDetailFight != state.FightId; i++)
                await Task.Delay(25);
            if (fake.LastPlayerDetailFight != state.FightId)
                throw new Exception("Result button did not send the displayed fight ID");
            // No offered hotkey may still carry the "compact" command.
            if (!Hotkeys.All(h => h.CommandId != "compact"))
                throw new Exception("Retired compact hotkey still offered");
            Console.WriteLine("Iteration 103 PASSED: 390 default, manual width, packaged icons, personal/party source preservation, displayed-result HTTP route, retired strip.");
        }
        finally
        {
            _serviceHealthy = oldHealthy;
            _combat = oldCombat;
            _serviceState = oldServiceState;
            _summaryFight = oldSummary;
            _lastBoss = oldLastBoss;
            _settings.ShowOtherPlayers = oldOthers;
            _settings.GroupOnly = oldGroupOnly;
            SummaryPanel.Visibility = oldVisibility;
            // Restores the lock state and redraws so the overlay reflects the restored fields.
            Lock(oldLocked); DrawNow();
        }
    }
}
