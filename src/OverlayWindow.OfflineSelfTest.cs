/*
 * Shows fight details for the local player from the overlay, and runs an offline self-check of
 * layout migration, packaged images, DPS filters and the locked overlay's result button. The click
 * handler uses the summary fight before the last boss fight. It then either opens a details window
 * or asks the service to show details at the pointer, and opens the window instead if that request
 * throws. The check replaces overlay state with the fake service's data, drives the real handlers
 * and the native hit test, and restores the saved state in a finally block. Every failed step
 * throws an exception whose message names it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xaml;
using AionDropTracker.Services;
using Microsoft.Win32;

namespace AionDropTracker
{
    public partial class OverlayWindow : System.Windows.Window
    {

        private async void FightDetails_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The summary fight takes precedence over the last boss fight; the self-check depends
            // on this order when it gives the two different fight IDs.
            var fight = _summaryFight ?? _lastBoss;
            // Only the first player matching Mine is used; without one the handler stops at the
            // toast below.
            var player = fight?.Players.FirstOrDefault(Mine);
            // A missing service, fight or matching player all end in the same localized toast, and
            // nothing opens.
            if (_service == null || fight == null || player == null)
            {
                AlertToast.Show(Lang.L("overlayDetailsMissing"), null);
                return;
            }
            e.Handled = true;
            // The settings' details view decides between a standalone window and the
            // service-driven popup further down.
            if (FightDetailsRouting.UsesNewWindow(_settings.Meter.DetailsView))
            {
                // The target label is chosen in order: an NPC name looked up by ID, then the
                // fight's target name, then the unknown-target text. A null name table or failed
                // lookup also falls back to the unknown text.
                string targetName;
                var npcId = fight.Target?.NpcId;
                if (npcId.HasValue)
                    targetName = _names?.NpcName((int)npcId.Value) ?? Lang.L("dpsUnknownTarget");
                else if (!string.Equals(fight.Target?.Name, player.Name, StringComparison.OrdinalIgnoreCase))
                    targetName = fight.Target?.Name ?? Lang.L("dpsUnknownTarget");
                else
                    targetName = Lang.L("dpsUnknownTarget");
                // A copy of the player record with a normalized class name is passed, and a fight
                // with no ID is requested as "current".
                FightDetailsWindow.Open(this, _service, ClassIcons,
                    player with { ClassName = DpsTab.NormalizeClass(player.ClassId, player.ClassName) },
                    fight.FightId ?? "current", targetName);
                return;
            }
            // The click position is converted to screen coordinates and truncated to integers for
            // the service request.
            var point = PointToScreen(e.GetPosition(this));
            try
            {
                // Any exception from the request, including a failed connection, falls through to
                // opening the window locally. That path passes the player unchanged and names the
                // target through ResolveTargetName.
                await _service.PlayerDetail(player.Id, fight.FightId ?? "current",
                    (int)point.X, (int)point.Y);
            }
            catch
            {
                FightDetailsWindow.Open(this, _service, ClassIcons, player,
                    fight.FightId ?? "current", ResolveTargetName(fight.Target, player.Name));
            }
        }

        private async Task VerifyMigrationAssetsAndResultRoute(DpsService fake)
        {
            // A fresh settings object run through migration must end with width 390, row height 29
            // and no compact strip. StartsCompact(true, true) must also return false.
            var migrated = new OverlaySettings();
            migrated.MigrateApprovedLayout();
            if (migrated.Meter.Width != 390 || migrated.Meter.RowHeight != 29 ||
                migrated.CompactStrip || StartsCompact(true, true))
                throw new Exception("390 baseline / compact retirement migration failed");
            // Settings already at layout version 2 with user-set sizes must keep panel width 500
            // and meter width 488 after migrating again.
            var manual = new OverlaySettings
            {
                ApprovedLayoutVersion = 2,
                PanelWidth = 500,
                PanelHeight = 350
            };
            manual.Meter.Width = 488;
            manual.MigrateApprovedLayout();
            if (manual.PanelWidth != 500 || manual.Meter.Width != 488)
                throw new Exception("Migration overwrote manual width");
            foreach (var icon in new[]
            {
                "Class_Ranger", "Class_Gladiator", "Class_Sorcerer", "RaidBossRed",
                "CombatPower", "Icon_Item_Odenergy_A_001", "Icon_ACC_ER_Shugo_02", "UT_Marker_Rift"
            })
            {
                // Each named icon must resolve through EventIcons; a null result fails the check.
                if (EventIcons.Get(icon, "ev") == null)
                    throw new Exception("Packaged game icon missing: " + icon);
            }
            var decoded = 0;
            // The compiled WPF resource container is opened so that every packaged PNG can be
            // listed, not just the icons named above.
            using (var resources = typeof(App).Assembly.GetManifestResourceStream("AION 2 Farm Tracker.g.resources"))
            {
                if (resources == null)
                    throw new Exception("Compiled visual resource dictionary missing");
                using (var reader = new ResourceReader(resources))
                {
                    foreach (DictionaryEntry entry in reader)
                    {
                        var key = entry.Key as string;
                        // Only entries whose keys start with assets/ and end in .png are decoded;
                        // other keys are skipped.
                        if (key == null || !key.StartsWith("assets/") || !key.EndsWith(".png"))
                            continue;
                        var info = Application.GetResourceStream(
                            new Uri("/AION 2 Farm Tracker;component/" + key, UriKind.Relative));
                        if (info == null)
                            throw new Exception("Compiled PNG unavailable: " + key);
                        using (var stream = info.Stream)
                        {
                            // OnLoad caching reads the whole image before the stream is disposed.
                            // A first frame with positive pixel width counts as a valid decode.
                            var decoder = BitmapDecoder.Create(stream,
                                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            if (decoder.Frames.Count == 0 || decoder.Frames[0].PixelWidth <= 0)
                                throw new Exception("Compiled PNG corrupt: " + key);
                            decoded++;
                        }
                    }
                }
            }
            Console.WriteLine($"Compiled game PNG audit PASSED: {decoded} resources decoded.");

            var state = await fake.State();
            // Every field and setting changed below is saved here so the finally block can put the
            // live overlay back, whether the check passes or throws.
            var serviceHealthy = _serviceHealthy;
            var combat = _combat;
            var serviceState = _serviceState;
            var summaryFight = _summaryFight;
            var lastBoss = _lastBoss;
            var showOthers = _settings.ShowOtherPlayers;
            var groupOnly = _settings.GroupOnly;
            var locked = _settings.Locked;
            var summaryVisibility = SummaryPanel.Visibility;
            try
            {
                // Personal/Party are display filters; they must never overwrite the
                // service's complete roster.
                _serviceState = state;
                _serviceHealthy = true;
                var self = state.Players.FirstOrDefault(p => p.IsSelf);
                if (self != null)
                {
                    // Only the name is replaced so that the personal filter can match the fake
                    // service's self player.
                    _combat = _combat with { Name = self.Name };
                }
                var click = new System.Windows.Input.MouseButtonEventArgs(
                    Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left)
                { RoutedEvent = UIElement.MouseLeftButtonDownEvent };
                PersonalDps_Click(PersonalDpsButton, click);
                if (_settings.ShowOtherPlayers || !ReferenceEquals(_serviceState, state))
                    throw new Exception("Personal filter reset source statistics");
                // With others hidden, exactly one real combat row must remain.
                if (CountActualCombatRows() != 1)
                    throw new Exception("Personal mode did not show exactly one real row");
                PartyDps_Click(PersonalDpsButton, click);
                if (!_settings.ShowOtherPlayers || !ReferenceEquals(_serviceState, state))
                    throw new Exception("Party filter reset source statistics");
                // The expected party row count is the self player plus every player with positive
                // damage; for example, self plus two damage dealers gives 3.
                var expectedParty = state.Players.Count(
                    p => p.IsSelf || p.Damage > 0L);
                if (CountActualCombatRows() != expectedParty)
                    throw new Exception(
                        $"Party rows: actual={CountActualCombatRows()}, expected={expectedParty}, " +
                        $"limit={_settings.DpsRows}, names={_settings.Meter.NameMode}");

                // Prove a visible (non-draw-time) result button opens the result
                // for the fight whose ID is shown. A later fight/connection cannot
                // be silently substituted in either compact or normal mode.
                _summaryFight = state;
                // The last boss copy carries a different ID, so a request for it would fail the ID
                // comparison further down.
                _lastBoss = state with { FightId = "different-next-fight" };
                SummaryPanel.Visibility = Visibility.Visible;
                UpdateLayout();
                // The locked HUD used to short-circuit its backdrop hit test to
                // HTTRANSPARENT. The result button therefore could never receive
                // its click. Prove the actual HTTP route rather than testing a row
                // whose result button is disabled for non-party rows.
                Lock(true);
                UpdateLayout();
                // This simulates a real pointer arriving through the overlay's
                // native hit test and Button's normal Click pipeline. It does not
                // invoke the old SummaryData_Click helper directly.
                var rect = GetScreenRect(SummaryDetailsButton);
                var screenPoint = new Point(rect.Left + rect.Width / 2.0,
                    rect.Top + rect.Height / 2.0);
                var handled = false;
                // The screen point is packed the way WM_NCHITTEST expects, with X in the low 16
                // bits and Y in the next 16. For example, (300, 200) becomes 300 + 200 × 65536 =
                // 13107500. A negative coordinate wraps through ushort, so -10 becomes 65526.
                var lParam = new IntPtr(
                    ((ushort)(int)screenPoint.X) |
                    ((long)(ushort)(int)screenPoint.Y << 16));
                // The hook is called directly with the window's real handle, so the locked-mode
                // hit test runs exactly as Windows would call it.
                var nativeResult = OverlayHitTest(
                    new WindowInteropHelper(this).Handle, NativeApi.WM_NCHITTEST,
                    IntPtr.Zero, lParam, ref handled);
                // A result of HTCLIENT means the locked overlay passes the click to the button.
                if (nativeResult.ToInt32() != NativeApi.HTCLIENT)
                    throw new Exception("Locked overlay swallowed result button hit");
                // The click is raised as a routed Click event on the button rather than by calling
                // a handler.
                SummaryDetailsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // FightDetails_Click intentionally performs async HTTP. Give the
                // fake service a bounded moment to receive that delayed request;
                // a fixed 50 ms post sleep can disappear under parallel CI load.
                for (var i = 0; i < 40 &&
                    fake.LastPlayerDetailFight != state.FightId; i++)
                    await Task.Delay(25);
                if (fake.LastPlayerDetailFight != state.FightId)
                    throw new Exception("Result button did not send the displayed fight ID");
                // No registered hotkey may still use the "compact" key.
                if (!Hotkeys.All(h => h.Key != "compact"))
                    throw new Exception("Retired compact hotkey still offered");
                Console.WriteLine(
                    "Iteration 103 PASSED: 390 default, manual width, packaged icons, personal/party source preservation, displayed-result HTTP route, retired strip.");
            }
            finally
            {
                _serviceHealthy = serviceHealthy;
                _combat = combat;
                _serviceState = serviceState;
                _summaryFight = summaryFight;
                _lastBoss = lastBoss;
                _settings.ShowOtherPlayers = showOthers;
                _settings.GroupOnly = groupOnly;
                SummaryPanel.Visibility = summaryVisibility;
                // The lock state is restored through Lock rather than by setting the field, so the
                // lock's side effects are applied again. DrawNow then redraws from the restored
                // state.
                Lock(locked);
                DrawNow();
            }
        }
    }
}
