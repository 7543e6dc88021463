/*
 * Runs a self-check of the overlay's ticket layout against the live window and throws an Exception
 * naming the broken rule at the first failed check. It stops the timers and renders a fixed sample
 * session. It then walks the overlay through a pinned-clock schedule, an unknown region, footer
 * link routing, combat, pets, a retained fight result, idle, cube alerts, optional-block overflow
 * and native edge hit tests. Each step changes fields, then calls DrawNow and UpdateLayout so that
 * ActualWidth, ActualHeight and transformed bounds reflect the change before they are read.
 * Several settings are saved before a step and restored after it, so later steps see the earlier
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Application = System.Windows.Application;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Window = System.Windows.Window;

namespace AionDropTracker
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Sequential layout keeps the four ints in declaration order (Left, Top, Right, Bottom),
        /// so the struct lines up field for field with a native rectangle passed through interop.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct OverlayRect { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Touches WPF elements directly, so it must run on the window's dispatcher thread. It is
        /// async only for the single ApplicationIdle yield in the overflow step.
        /// </summary>
        internal async Task VerifyTicketLayout()
        {
            // Stops both timers so that no background tick redraws the overlay between a layout
            // pass and the assertions that read it.
            _tick?.Stop(); _drawLater?.Stop();
            // Clearing service and fight-end state makes the first render start from the idle,
            // no-service view.
            _serviceState = null; _serviceHealthy = false; _fightEndedAt = null;
            _settings.Folded = false;
            // The sample session and combat view both use the name "rwnd". The idle-header check
            // later requires TargetText to start with that same string.
            Render(new FarmSession { Name = "rwnd", Seconds = 900, Kinah = 1000 }, null, new ClientNames(), new PacketDecoder.CombatView("rwnd", 5, 0, 0, 0, 0, DateTime.Now), true, 0.0, false, false);
            DrawNow();
            RefreshButtons();
            // FitTicketContent sizes the card to its content before UpdateLayout arranges it, so
            // the hover-bounds baseline is measured at the fitted size.
            FitTicketContent(); UpdateLayout();
            // The clock override, region and own server are saved here and put back once the
            // schedule checks finish.
            var originalClock = GameSchedule.NowOverride;
            var originalRegion = _config.OnlineRegion;
            var originalServer = OwnServer; OwnServer = 0; _config.OnlineRegion = "eu";
            // Pins the schedule clock to 03:30 UTC. With region "eu" and server 0, the footer must
            // show exactly "30:00" for Shugo and "2:30:00" for Rift.
            GameSchedule.NowOverride = new DateTimeOffset(2026, 10, 5, 3, 30, 0, TimeSpan.Zero);
            DrawNow(); UpdateLayout();
            const string expectedShugo = "30:00"; const string expectedRift = "2:30:00";
            if (ShugoText.Text != expectedShugo || RiftText.Text != expectedRift) throw new Exception($"Fixed clock footer schedule failed: shugo='{ShugoText.Text}', rift='{RiftText.Text}'");
            // An unrecognised region must not invent an event time. Both texts must end in an em
            // dash, and both links must carry the localized unknown-schedule tooltip.
            _config.OnlineRegion = "unknown-region"; DrawNow(); UpdateLayout();
            if (!ShugoText.Text.EndsWith("—", StringComparison.Ordinal) || !RiftText.Text.EndsWith("—", StringComparison.Ordinal) || ShugoLink.ToolTip?.ToString() != Lang.L("ovScheduleUnknown") || RiftLink.ToolTip?.ToString() != Lang.L("ovScheduleUnknown"))
                throw new Exception("Unknown region schedule rendered a fake event time");
            _config.OnlineRegion = originalRegion; OwnServer = originalServer; GameSchedule.NowOverride = originalClock;
            // Restoring the real clock and region before AssertStableHoverBounds means the hover
            // check runs against the normal footer content.
            DrawNow(); UpdateLayout(); AssertStableHoverBounds();
            var routedGroups = new List<string>();
            // The list's Add method records each requested group. Rift is activated first and
            // Shugo second, so the recorded sequence must be exactly "rift" then "shugo".
            EventGroupRequested += routedGroups.Add;
            ActivateFooterEventLink(RiftLink); ActivateFooterEventLink(ShugoLink);
            EventGroupRequested -= routedGroups.Add;
            if (!routedGroups.SequenceEqual(new[] { "rift", "shugo" }))
                throw new Exception("Footer event links did not route to their matching schedule tabs");
            // Only the centres of visible Borders with a non-zero size are probed. If
            // Controls.Child is not a Panel, the loop runs over an empty sequence. Each centre
            // must get 0 from both the managed resize test (6 px border) and the native hit test,
            // so header buttons stay clickable.
            if (Controls.Visibility == Visibility.Visible)
            {
                foreach (var b in Controls.Child is Panel controlHost ? controlHost.Children.OfType<Border>().Where(b => b.Visibility == Visibility.Visible && b.ActualWidth > 0 && b.ActualHeight > 0) : System.Linq.Enumerable.Empty<Border>())
                {
                    var center = b.TransformToAncestor(this).Transform(new Point(b.ActualWidth / 2, b.ActualHeight / 2));
                    if (OverlayLockLogic.ResizeHitTest(center.X, center.Y, ActualWidth, ActualHeight, 6, false) != 0 || NativeHitTest(center) != 0)
                        throw new Exception("Header control center fell inside a resize hit region: " + b.Name);
                }
            }
            // This height is the baseline for the footer. It must be at least 42 and must stay
            // within 0.1 of its value once resource values are filled in.
            var footerHeightBefore = ResourceFooter.ActualHeight;
            // Uses sample resources with no Aether base or extra, and an energy of 650. The combat
            // header check later expects FightAetherText to read exactly "650".
            ResourceValues = CharacterResources.ScreenshotSample() with { AetherBase = null, AetherExtra = null };
            AetherEnergy = 650;
            DrawNow(); UpdateLayout();
            if (Math.Abs(ResourceFooter.ActualHeight - footerHeightBefore) > 0.1 || footerHeightBefore < 42) throw new Exception("Known values resized the approved single-row event footer");
            // StartsCompact must return false for every combination listed here. Only an
            // explicitly selected compact mode may restore compact startup.
            if (StartsCompact(true, null) || StartsCompact(true, true) || StartsCompact(true, false) || StartsCompact(false, true)) throw new Exception("Overlay startup did not restore only an explicitly selected compact mode");
            // An opacity setting of 95 must give 0.95 on the first flag value and full opacity
            // (1.0) on the second.
            if (BackgroundOpacityTarget(false, 95) != 0.95 || BackgroundOpacityTarget(true, 95) != 1.0 || StartsCompact(true, true)) throw new Exception("Full or saved-compact startup background opacity, idle-away, or hover target failed");
            // The top-right host must be a StackPanel with exactly four children, and both the
            // personal DPS button and the lock button must use the OverlayAction style.
            if (PersonalDpsButton.Style != FindResource("OverlayAction") || !(Controls.Child is StackPanel topActions) || topActions.Children.Count != 4 || LockButton.Style != FindResource("OverlayAction")) throw new Exception("Top-right actions, separate collapse action, or single lock control are missing");
            AssertNativeLockTarget("idle full overlay");
            // The currency row must hold eight children, with NetBars placed directly before
            // ShugoKeysIcon. The visibility of each of these two must match its setting.
            if (AetherIcon.Visibility != Visibility.Visible || EnergyText.Visibility != Visibility.Visible || !(CurrencyRow.Child is StackPanel currency) || currency.Children.Count != 8 || !currency.Children.Contains(NetBars) || currency.Children.IndexOf(NetBars) != currency.Children.IndexOf(ShugoKeysIcon) - 1 || NetBars.Visibility == Visibility.Visible != _settings.ShowNetworkBars || ShugoKeysIcon.Visibility == Visibility.Visible != _settings.ShowShugoKeys) throw new Exception("Idle resources must show Aether and Shugo keys in one row");
            // Switches into a combat preview. From here on, the footer and info bar must stay
            // collapsed while the field boss link and numeric Aether remain in the header.
            PreviewFightState(3, true);
            UpdateLayout(); AssertNativeLockTarget("active combat full overlay");
            if (ResourceFooter.Visibility != Visibility.Collapsed || InfoBar.Visibility != Visibility.Collapsed || FieldBossLink.Visibility != Visibility.Visible || FightAetherIcon.Visibility != Visibility.Visible || FightAetherText.Visibility != Visibility.Visible || FightAetherText.Text != "650")
                throw new Exception("Combat must collapse all scheduled-event rows while keeping numeric Aether in the header");
            // A pointer enter followed by a leave must not reveal the scheduled-event footer while
            // combat is active.
            PreviewPointer(true); PreviewPointer(false);
            if (ResourceFooter.Visibility != Visibility.Collapsed || InfoBar.Visibility != Visibility.Collapsed)
                throw new Exception("Hover exposed the scheduled-event footer during combat");
            PreviewCube();
            UpdateLayout(); AssertNativeLockTarget("combat with cube update");
            if (CubeAlert.Visibility != Visibility.Visible || CubeMap.Visibility != Visibility.Visible || CubeArrowShape.Visibility != Visibility.Visible || ResourceFooter.Visibility != Visibility.Collapsed)
                throw new Exception("Cube route must remain visible during combat while scheduled events stay hidden");
            // A GUID in "N" format gives each run its own pet database file. The file is deleted
            // once the pet checks finish.
            var petDbPath = System.IO.Path.Combine(AppContext.BaseDirectory, "ticket-combat-pet-" + Guid.NewGuid().ToString("N") + ".json");
            var combatPets = new PetKnowledge(petDbPath, false, false);
            var combatPet = combatPets.Catalog.Pets[0];
            // The first catalog pet is set to 18 and pinned, then PreviewRecent is called so the
            // pet card has a row to show during combat.
            combatPets.Set(combatPet.Id, 18); combatPets.Pin(combatPet.Id, true); combatPets.PreviewRecent();
            var originalPets = Pets; var originalPetsVisible = _settings.ShowPetsInOverlay;
            // With pets turned off, the pet card must collapse while the schedule footer stays
            // collapsed in combat.
            Pets = combatPets; _settings.ShowPetsInOverlay = false;
            DrawNow(); UpdateLayout();
            if (PetsPanel.Visibility != Visibility.Collapsed || ResourceFooter.Visibility != Visibility.Collapsed)
                throw new Exception("Pets OFF changed combat schedule visibility or failed to hide the pet card");
            _settings.ShowPetsInOverlay = true; DrawNow(); UpdateLayout(); AssertNativeLockTarget("combat after pet update");
            if (PetsPanel.Visibility != Visibility.Visible || ResourceFooter.Visibility != Visibility.Collapsed)
                throw new Exception("Pets ON failed to restore the pet card during combat");
            Pets = originalPets; _settings.ShowPetsInOverlay = originalPetsVisible;
            if (File.Exists(petDbPath)) File.Delete(petDbPath);
            var originalAetherShown = _settings.ShowAetherEnergy;
            var originalCombatPref = _settings.PreferCombatView;
            // Turning Aether display off must hide the header Aether icon and text without
            // changing the visibility of the combat schedule.
            _settings.ShowAetherEnergy = false;
            DrawNow(); UpdateLayout();
            if (ResourceFooter.Visibility != Visibility.Collapsed || FightAetherIcon.Visibility != Visibility.Collapsed || FightAetherText.Visibility != Visibility.Collapsed)
                throw new Exception("Combat schedule visibility changed with the Aether setting");
            _settings.ShowAetherEnergy = originalAetherShown;
            _settings.PreferCombatView = false;
            _serviceState = null; _serviceHealthy = false;
            // Ends the fight by copying _lastFight with Active set to false. The null-forgiving
            // operator relies on the combat preview above having set _lastFight.
            _lastFight = _lastFight! with { Active = false }; _fightEndedAt = DateTime.Now;
            DrawNow(); UpdateLayout();
            if (!TargetText.Text.StartsWith("rwnd", StringComparison.Ordinal) || TargetHeaderSurface.Visibility != Visibility.Collapsed ||
                TargetPortrait.Visibility != Visibility.Collapsed || FightMeta.Visibility != Visibility.Collapsed)
                throw new Exception("Idle view retained the gold boss result header after the fight");
            // With combat view preferred and the finished fight kept as service state, the
            // retained result view must still keep scheduled events hidden.
            _settings.PreferCombatView = true; _serviceState = _lastFight; _fightEndedAt = DateTime.Now;
            DrawNow(); UpdateLayout(); AssertNativeLockTarget("retained result full overlay");
            if (ResourceFooter.Visibility != Visibility.Collapsed) throw new Exception("Retained combat-result view exposed scheduled events");
            _settings.PreferCombatView = originalCombatPref;
            // Clearing the service, fight and combat state together is what brings back the idle
            // view. The footer and all three event links must then be visible, with a non-zero
            // height.
            _serviceState = null; _serviceHealthy = false; _fightEndedAt = null; _lastFight = null;
            _combat = default; DrawNow(); UpdateLayout();
            if (ResourceFooter.Visibility != Visibility.Visible || InfoBar.Visibility != Visibility.Visible || FieldBossLink.Visibility != Visibility.Visible ||
                ShugoLink.Visibility != Visibility.Visible || RiftLink.Visibility != Visibility.Visible || ResourceFooter.ActualHeight <= 0)
                throw new Exception("Returning to idle without game/service did not restore scheduled events");
            PreviewCube();
            UpdateLayout();
            // Cube alert text must be non-blank and localized, so it must not contain the raw
            // "cs170" token in any letter case.
            if (CubeAlert.Visibility != Visibility.Visible || string.IsNullOrWhiteSpace(CubeAlertText.Text) || CubeMap.Visibility != Visibility.Visible ||
                CubeArrowShape.Visibility != Visibility.Visible || CubeAlertText.Text.Contains("cs170", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Localized cube alert text, map link, or direction arrow is missing");
            // Both rectangles are mapped into window coordinates. The cube strip's bottom must be
            // at or above the card's top, so the strip sits separately above the card.
            var cubeBounds = CubeStrip.TransformToAncestor(this).TransformBounds(new Rect(0, 0, CubeStrip.ActualWidth, CubeStrip.ActualHeight));
            var cardBounds = Card.TransformToAncestor(this).TransformBounds(new Rect(0, 0, Card.ActualWidth, Card.ActualHeight));
            if (cubeBounds.Bottom > cardBounds.Top || CubeMap.Source == null)
                throw new Exception("Cube strip was not placed separately above the overlay with a game map icon");
            CubeAlert.Visibility = Visibility.Collapsed; ResourceValues = null; AetherEnergy = null; DrawNow(); UpdateLayout();

            // Pins the first three catalog pets with a value of 0. If the catalog has fewer than
            // three pets, the row-count check below fails.
            var petDb = new PetKnowledge(System.IO.Path.Combine(AppContext.BaseDirectory, "ticket-layout-pets.json"), false, false);
            foreach (var p in petDb.Catalog.Pets.Take(3)) { petDb.Set(p.Id, 0); petDb.Pin(p.Id, true); }
            Pets = petDb; petDb.PreviewRecent(); _settings.Shown["pets"] = true; DrawPets(); UpdateLayout();
            if (PetsRows.Children.Count != 3) throw new Exception("Real pet rows were not populated for the overflow test");

            // Each optional block is made visible on its own with a MinHeight of 110. Its bounds,
            // mapped into card coordinates, must lie fully inside the card. Its visibility and
            // MinHeight are restored before the next block is tested.
            FrameworkElement[] optional = {FarmPanel, RowsScroll, PvpPanel, RunChips, BossTimelinePanel, DuelCard, FarmReportPanel, MsqPanel, OverlaySegments, CharacterStatus};
            foreach (var f in optional)
            {
                var before = f.Visibility; f.Visibility = Visibility.Visible;
                var originalMin = f.MinHeight; f.MinHeight = 110; FitTicketContent(); UpdateLayout();
                var b = f.TransformToAncestor(Card).TransformBounds(new Rect(0, 0, f.ActualWidth, f.ActualHeight));
                var card = new Rect(0, 0, Card.ActualWidth, Card.ActualHeight);
                if (!card.Contains(b)) throw new Exception($"Optional block outside card: {f.Name}: {b}, card {card}");
                f.MinHeight = originalMin; f.Visibility = before;
            }

            var work = OverlayWorkArea();
            // Showing every block at half the work-area height forces content far taller than the
            // screen. Aligning the window's bottom with the work area's bottom tests growth at the
            // screen edge.
            foreach (var f in optional) { f.Visibility = Visibility.Visible; f.MinHeight = work.Height / 2; }
            Top = work.Bottom - ActualHeight; FitTicketContent(); UpdateLayout();
            // Yielding at ApplicationIdle lets queued dispatcher work run first, so the following
            // UpdateLayout and checks see the settled size.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            UpdateLayout();
            // Overflow must be handled by scrolling and clipping: the scroll viewer needs a
            // positive scrollable height, and both the card and the scroll viewer must clip.
            if (CardScroll.ScrollableHeight <= 0 || !Card.ClipToBounds || Card.Clip == null || !CardScroll.ClipToBounds)
                throw new Exception($"Overflow must be clipped and scrollable: scroll={CardScroll.ScrollableHeight}, extent={CardScroll.ExtentHeight}, viewport={CardScroll.ViewportHeight}, cap={CardScroll.MaxHeight}, card={Card.ActualHeight}, clip={Card.Clip != null}");
            var scroll = CardScroll.TransformToAncestor(Card).TransformBounds(new Rect(0, 0, CardScroll.ActualWidth, CardScroll.ActualHeight));
            // The viewport must stay inside the card, and the window must stay within the work
            // area, allowing a tolerance of 1 pixel at the top and bottom.
            if (!new Rect(0, 0, Card.ActualWidth, Card.ActualHeight).Contains(scroll) || Top < work.Top - 1 || Top + ActualHeight > work.Bottom + 1)
                throw new Exception("Card/viewport grew beyond the monitor work area");
            // Collapsing every optional block and refitting must shrink the window below the
            // work-area height.
            foreach (var f in optional) { f.MinHeight = 0; f.Visibility = Visibility.Collapsed; }
            FitTicketContent(); UpdateLayout();
            if (ActualHeight >= work.Height) throw new Exception("Card failed to shrink after optional content removal");
            if (StartsCompact(true, true)) throw new Exception("Removed strip can still start");
            // Hovering first sets the full-overlay state. Each probe sits 2 px inside a corner or
            // an edge midpoint, and each position must return its own resize code from the native
            // hit test.
            PreviewPointer(true); UpdateLayout();
            const double edge = 2; double centerX = ActualWidth / 2, centerY = ActualHeight / 2;
            if (NativeHitTest(new Point(edge, edge)) != 13 || NativeHitTest(new Point(ActualWidth - edge, edge)) != 14 ||
                NativeHitTest(new Point(edge, ActualHeight - edge)) != 16 || NativeHitTest(new Point(ActualWidth - edge, ActualHeight - edge)) != 17 ||
                NativeHitTest(new Point(centerX, edge)) != 12 || NativeHitTest(new Point(centerX, ActualHeight - edge)) != 15 ||
                NativeHitTest(new Point(edge, centerY)) != 10 || NativeHitTest(new Point(ActualWidth - edge, centerY)) != 11)
                throw new Exception("Native full-overlay edge/corner hit tests did not return all resize directions");
            // Reached only when every check above has passed.
            Console.WriteLine("Overlay hover bounds and optional-block clipping/work-area tests PASSED");
        }
    }
}
