/*
 * Runs a scripted self-test of the overlay window that drives real layout passes and throws an
 * Exception with a descriptive message at the first check that fails, printing a pass line only if
 * every check holds. It stops the timers, clears service and fight state and renders a sample
 * session, so later checks start from an idle full overlay. It then steps through a fixed footer
 * clock, an unknown region, header hit testing, footer height, startup helpers, combat, pet and
 * Aether settings, idle return, cube placement, optional-block clipping inside the monitor work
 * area, and native resize hit regions. Each phase overrides shared fields or settings, checks
 * visibility or geometry after DrawNow and UpdateLayout, and then restores what it changed before
 * the next phase.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Text; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Imaging; using AionDropTracker.Services; using AionDropTracker.Services.Packets; namespace AionDropTracker { public partial class OverlayWindow { [StructLayout(LayoutKind.Sequential)] private struct OverlayRect { public int Left, Top, Right, Bottom; } private async Task RunOverlayScreenshotTest() { _tick?.Stop(); _drawLater?.Stop(); _serviceState = null; _serviceHealthy = false; _fightEndedAt = null; _settings.Folded = false; Render(new FarmSession { Name = "rwnd", Seconds = 900, Kinah = 1000 }, null, new ClientNames(), new PacketDecoder.CombatView("rwnd", 5, 0, 0, 0, 0, DateTime.Now), true); DrawNow(); RefreshButtons(); FitTicketContent(); UpdateLayout();
            // Keep the static clock override, server and region so they can be put back once the
            // fixed-clock checks are done.
            var oldNow = GameSchedule.NowOverride; var oldServer = OwnServer; var oldRegion = _config.OnlineRegion;
            // Pin the clock, server and region so the footer countdowns become deterministic
            // strings that can be compared exactly.
            OwnServer = 0; _config.OnlineRegion = "eu"; GameSchedule.NowOverride = new DateTimeOffset(2026, 10, 5, 3, 30, 0, TimeSpan.Zero);
            DrawNow(); UpdateLayout(); const string expectedEvent = "30:00"; const string expectedRift = "2:30:00";
            // Both footer texts must match the fixed expected strings exactly; any other
            // formatting or clock source fails here.
            if (ShugoText.Text != expectedEvent || RiftText.Text != expectedRift) throw new Exception(
                $"Fixed clock footer schedule failed: shugo='{ShugoText.Text}', rift='{RiftText.Text}'");
            // An unrecognised region must not produce a countdown: each text must end with a dash
            // and each link tooltip must be the localized unknown-schedule string.
            _config.OnlineRegion = "unknown-region"; DrawNow(); UpdateLayout();
            if (!ShugoText.Text.EndsWith("—", StringComparison.Ordinal) || !RiftText.Text.EndsWith("—", StringComparison.Ordinal) ||
                ShugoLink.ToolTip?.ToString() != Lang.L("ovScheduleUnknown") || RiftLink.ToolTip?.ToString() != Lang.L("ovScheduleUnknown"))
                throw new Exception("Unknown region schedule rendered a fake event time");
            // Restore the saved clock, server and region, redraw, and then check hover bounds
            // against the real schedule.
            _config.OnlineRegion = oldRegion; OwnServer = oldServer; GameSchedule.NowOverride = oldNow; DrawNow(); UpdateLayout(); AssertStableHoverBounds();
            // The handler is the list's Add method, so each raised group name is recorded in
            // order; the same method group is detached again right after the clicks.
            var clickedGroups = new List<string>(); EventGroupRequested += clickedGroups.Add;
            SimulateClick(RiftLink); SimulateClick(ShugoLink);
            EventGroupRequested -= clickedGroups.Add;
            // Clicking Rift and then Shugo must raise exactly "rift" followed by "shugo", so each
            // link routes to its own tab.
            if (!clickedGroups.SequenceEqual(new[] { "rift", "shugo" })) throw new Exception("Footer event links did not route to their matching schedule tabs");
            // Only visible header buttons with a real size are checked; collapsed or unmeasured
            // ones have no center worth testing.
            if (Controls.Visibility == Visibility.Visible && Controls.Child is Panel controlPanel)
                foreach (var child in controlPanel.Children.OfType<Border>().Where(b => b.Visibility == Visibility.Visible && b.ActualWidth > 0 && b.ActualHeight > 0))
                {
                    // The center is mapped into window coordinates because both hit tests below
                    // work on window-relative points.
                    var childCenter = child.TransformToAncestor(this).Transform(new Point(child.ActualWidth / 2, child.ActualHeight / 2));
                    // A button center must hit neither the shared resize logic, called with the
                    // arguments 6 and false, nor this window's own HitComponent, otherwise clicks
                    // on it would start a resize.
                    if (OverlayLockLogic.ResizeHitTest(childCenter.X, childCenter.Y, ActualWidth, ActualHeight, 6, false) != 0 || HitComponent(childCenter) != 0) throw new Exception("Header control center fell inside a resize hit region: " + child.Name);
                }
            // Remember the event footer height before resource values arrive, so any change they
            // cause can be measured.
            var eventFooterHeight = ResourceFooter.ActualHeight;
            // Sample resources with both Aether parts cleared, plus an energy value of 650 that
            // the combat header check later expects as text.
            ResourceValues = CharacterResources.ScreenshotSample() with { AetherBase = null, AetherExtra = null }; AetherEnergy = 650; DrawNow(); UpdateLayout();
            // Single event/result row is fixed. Known resource values never change its height.
            if (Math.Abs(ResourceFooter.ActualHeight - eventFooterHeight) > .1 || eventFooterHeight < 42) throw new Exception("Known values resized the approved single-row event footer");
            // StartsCompact must return false for each of these four argument combinations.
            if (OverlayWindow.StartsCompact(true) || OverlayWindow.StartsCompact(true, true) || OverlayWindow.StartsCompact(true, false) || OverlayWindow.StartsCompact(false, true)) throw new Exception("Overlay startup did not restore only an explicitly selected compact mode");
            // BackgroundOpacityTarget must map (false, 95) to exactly .95 and (true, 95) to
            // exactly 1.
            if (OverlayWindow.BackgroundOpacityTarget(false, 95) != .95 || OverlayWindow.BackgroundOpacityTarget(true, 95) != 1 || OverlayWindow.StartsCompact(true, true)) throw new Exception("Full or saved-compact startup background opacity, idle-away, or hover target failed");
            // The action row must be a StackPanel with exactly four children, and both checked
            // buttons must use the OverlayAction style.
            if (PersonalDpsButton.Style != FindResource("OverlayAction") ||
                Controls.Child is not StackPanel actionRow || actionRow.Children.Count != 4 || LockButton.Style != FindResource("OverlayAction"))
                throw new Exception("Top-right actions, separate collapse action, or single lock control are missing");
            AssertNativeLockTarget("idle full overlay");
            // The currency row must hold eight children, with NetBars directly before
            // ShugoKeysIcon, and each of those two must be visible exactly when its setting is on.
            if (AetherIcon.Visibility != Visibility.Visible || EnergyText.Visibility != Visibility.Visible || CurrencyRow.Child is not StackPanel currencyPanel ||
                currencyPanel.Children.Count != 8 || !currencyPanel.Children.Contains(NetBars) || currencyPanel.Children.IndexOf(NetBars) != currencyPanel.Children.IndexOf(ShugoKeysIcon) - 1 ||
                NetBars.Visibility == Visibility.Visible != _settings.ShowNetworkBars ||
                ShugoKeysIcon.Visibility == Visibility.Visible != _settings.ShowShugoKeys)
                throw new Exception("Idle resources must show Aether and Shugo keys in one row");
            // Switch into a previewed active fight; from here on the scheduled-event rows must
            // stay hidden.
            PreviewFightState(3, true); UpdateLayout(); AssertNativeLockTarget("active combat full overlay");
            if (ResourceFooter.Visibility != Visibility.Collapsed || InfoBar.Visibility != Visibility.Collapsed || FieldBossLink.Visibility != Visibility.Visible ||
                FightAetherIcon.Visibility != Visibility.Visible || FightAetherText.Visibility != Visibility.Visible || FightAetherText.Text != "650")
                throw new Exception("Combat must collapse all scheduled-event rows while keeping numeric Aether in the header");
            // Entering and then leaving with the pointer must not bring the footer back while the
            // fight is active.
            PreviewPointer(true); PreviewPointer(false);
            if (ResourceFooter.Visibility != Visibility.Collapsed || InfoBar.Visibility != Visibility.Collapsed)
                throw new Exception("Hover exposed the scheduled-event footer during combat");
            // A cube update arriving mid-fight must show its alert, map and arrow while the footer
            // stays collapsed.
            PreviewCube(); UpdateLayout(); AssertNativeLockTarget("combat with cube update");
            if (CubeAlert.Visibility != Visibility.Visible || CubeMap.Visibility != Visibility.Visible || CubeArrowShape.Visibility != Visibility.Visible || ResourceFooter.Visibility != Visibility.Collapsed)
                throw new Exception("Cube route must remain visible during combat while scheduled events stay hidden");
            // A GUID in "N" format gives each run its own pet file, which is deleted again once
            // the pet checks are done.
            var combatPetPath = Path.Combine(AppContext.BaseDirectory, "ticket-combat-pet-" + Guid.NewGuid().ToString("N") + ".json");
            // Give the first catalog pet a value of 18, pin it and preview it, so the pet card has
            // something to show when enabled.
            var combatPets = new PetKnowledge(combatPetPath, false, false); combatPets.Set(combatPets.Catalog.Pets[0].Id, 18); combatPets.Pin(combatPets.Catalog.Pets[0].Id, true); combatPets.PreviewRecent();
            var oldCombatPets = Pets; var oldPetMode = _settings.ShowPetsInOverlay; Pets = combatPets; _settings.ShowPetsInOverlay = false; DrawNow(); UpdateLayout();
            // Explicitly OFF must seal the combat pet card. The same setting turned back
            // ON must repopulate it during combat, without touching schedule visibility.
            if (PetsPanel.Visibility != Visibility.Collapsed || ResourceFooter.Visibility != Visibility.Collapsed) throw new Exception("Pets OFF changed combat schedule visibility or failed to hide the pet card");
            _settings.ShowPetsInOverlay = true; DrawNow(); UpdateLayout(); AssertNativeLockTarget("combat after pet update");
            if (PetsPanel.Visibility != Visibility.Visible || ResourceFooter.Visibility != Visibility.Collapsed) throw new Exception("Pets ON failed to restore the pet card during combat");
            // Put back the original pet store and setting, and remove the temporary file if it was
            // created.
            Pets = oldCombatPets; _settings.ShowPetsInOverlay = oldPetMode; if (File.Exists(combatPetPath)) File.Delete(combatPetPath);
            // Turning Aether display off must hide the combat Aether icon and text without
            // affecting footer visibility.
            var oldAetherMode = _settings.ShowAetherEnergy; var oldPreferCombat = _settings.PreferCombatView; _settings.ShowAetherEnergy = false; DrawNow(); UpdateLayout();
            if (ResourceFooter.Visibility != Visibility.Collapsed || FightAetherIcon.Visibility != Visibility.Collapsed || FightAetherText.Visibility != Visibility.Collapsed)
                throw new Exception("Combat schedule visibility changed with the Aether setting");
            _settings.ShowAetherEnergy = oldAetherMode;
            // Clear the preference and service state so the following redraw takes the plain idle
            // path.
            _settings.PreferCombatView = false; _serviceState = null; _serviceHealthy = false;
            // Mark the stored fight as ended through a record copy; the null-forgiving operator
            // assumes a fight is recorded by this point.
            _lastFight = _lastFight! with { Active = false }; _fightEndedAt = DateTime.Now; DrawNow(); UpdateLayout();
            // In the idle view the target text must still start with the sample name while the
            // boss header surface, portrait and meta are hidden.
            if (!TargetText.Text.StartsWith("rwnd", StringComparison.Ordinal) || TargetHeaderSurface.Visibility != Visibility.Collapsed || TargetPortrait.Visibility != Visibility.Collapsed || FightMeta.Visibility != Visibility.Collapsed)
                throw new Exception("Idle view retained the gold boss result header after the fight");
            // With PreferCombatView on and the ended fight supplied as service state, the retained
            // result view must still keep the footer collapsed.
            _settings.PreferCombatView = true; _serviceState = _lastFight; _fightEndedAt = DateTime.Now; DrawNow(); UpdateLayout(); AssertNativeLockTarget("retained result full overlay");
            if (ResourceFooter.Visibility != Visibility.Collapsed)
                throw new Exception("Retained combat-result view exposed scheduled events");
            // Reset every combat-related field to its empty state, which must bring back the whole
            // footer with a non-zero height.
            _settings.PreferCombatView = oldPreferCombat; _serviceState = null; _serviceHealthy = false; _fightEndedAt = null; _lastFight = null; _combat = default; DrawNow(); UpdateLayout();
            if (ResourceFooter.Visibility != Visibility.Visible || InfoBar.Visibility != Visibility.Visible || FieldBossLink.Visibility != Visibility.Visible || ShugoLink.Visibility != Visibility.Visible || RiftLink.Visibility != Visibility.Visible || ResourceFooter.ActualHeight <= 0)
                throw new Exception("Returning to idle without game/service did not restore scheduled events");
            // Preview a cube again, now outside combat, to check its text and placement.
            PreviewCube(); UpdateLayout();
            // The alert text must be non-blank and must not contain "cs170" in any letter case.
            if (CubeAlert.Visibility != Visibility.Visible || string.IsNullOrWhiteSpace(CubeAlertText.Text) || CubeMap.Visibility != Visibility.Visible ||
                CubeArrowShape.Visibility != Visibility.Visible || CubeAlertText.Text.Contains("cs170", StringComparison.OrdinalIgnoreCase))
                throw new Exception("Localized cube alert text, map link, or direction arrow is missing");
            // Both bounds are taken in window coordinates, so the strip's bottom can be compared
            // directly with the card's top.
            var cubeBounds = CubeStrip.TransformToAncestor(this).TransformBounds(new Rect(0, 0, CubeStrip.ActualWidth, CubeStrip.ActualHeight));
            var cardBounds = Card.TransformToAncestor(this).TransformBounds(new Rect(0, 0, Card.ActualWidth, Card.ActualHeight));
            // The strip must end at or above the card's top edge, and the map image must have a
            // source.
            if (cubeBounds.Bottom > cardBounds.Top || CubeMap.Source == null) throw new Exception("Cube strip was not placed separately above the overlay with a game map icon");
            // Clear the cube alert and resource values so they do not add height to the clipping
            // checks below.
            CubeAlert.Visibility = Visibility.Collapsed; ResourceValues = null; AetherEnergy = null; DrawNow(); UpdateLayout();
            // Pin real rows so the opened pet list is populated for the overflow test.
            var petOverflow = new PetKnowledge(Path.Combine(AppContext.BaseDirectory, "ticket-layout-pets.json"), false, false);
            // Pin the first three catalog pets with a value of 0 so exactly three rows are
            // expected.
            foreach (var pet in petOverflow.Catalog.Pets.Take(3)) { petOverflow.Set(pet.Id, 0); petOverflow.Pin(pet.Id, true); }
            this.Pets = petOverflow; petOverflow.PreviewRecent(); _settings.Shown["pets"] = true; DrawPets(); UpdateLayout();
            if (PetsRows.Children.Count != 3) throw new Exception("Real pet rows were not populated for the overflow test");
            // Ten optional blocks; each one is forced visible in turn with a 110 minimum height
            // and must still fit inside the card.
            var optional = new FrameworkElement[] { FarmPanel, RowsScroll, PvpPanel, RunChips, BossTimelinePanel, DuelCard, FarmReportPanel, MsqPanel, OverlaySegments, CharacterStatus };
            foreach (var element in optional)
            {
                // Save the visibility and minimum height so each block can be put back before the
                // next one is tested.
                var old = element.Visibility; element.Visibility = Visibility.Visible; var oldMin = element.MinHeight; element.MinHeight = 110;
                FitTicketContent(); UpdateLayout();
                // Bounds are taken relative to Card, so containment in a rectangle from zero to
                // the card's size means nothing spills outside it.
                var r = element.TransformToAncestor(Card).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                var limit = new Rect(0, 0, Card.ActualWidth, Card.ActualHeight);
                if (!limit.Contains(r)) throw new Exception("Optional block outside card: " + element.Name + ": " + r + ", card " + limit);
                element.MinHeight = oldMin; element.Visibility = old;
            }
            // Each of the ten blocks gets half the work-area height as its minimum, so together
            // they need five times the screen; with an 800 high work area that is 4000 against
            // 800, which forces overflow.
            var work = OverlayWorkArea(); foreach (var element in optional) { element.Visibility = Visibility.Visible; element.MinHeight = work.Height / 2d; }
            // Align the window bottom with the work-area bottom, then wait for ApplicationIdle so
            // queued layout work has run before the checks.
            Top = work.Bottom - ActualHeight; FitTicketContent(); UpdateLayout(); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Overflow must turn into a scrollable range with clipping on both the card and the
            // scroll viewer; the message dumps the sizes for diagnosis.
            UpdateLayout(); if (CardScroll.ScrollableHeight <= 0 || !Card.ClipToBounds || Card.Clip == null || !CardScroll.ClipToBounds) throw new Exception($"Overflow must be clipped and scrollable: scroll={CardScroll.ScrollableHeight}, extent={CardScroll.ExtentHeight}, viewport={CardScroll.ViewportHeight}, cap={CardScroll.MaxHeight}, card={Card.ActualHeight}, clip={Card.Clip != null}");
            var scrollBounds = CardScroll.TransformToAncestor(Card).TransformBounds(new Rect(0, 0, CardScroll.ActualWidth, CardScroll.ActualHeight));
            // The viewport must stay inside the card and the window must stay within the work
            // area, with a tolerance of one unit on each side.
            if (!new Rect(0, 0, Card.ActualWidth, Card.ActualHeight).Contains(scrollBounds) || Top < work.Top - 1 || Top + ActualHeight > work.Bottom + 1) throw new Exception("Card/viewport grew beyond the monitor work area");
            // Drop every forced block back to zero minimum height and collapsed, which must shrink
            // the window below the work-area height.
            foreach (var element in optional) { element.MinHeight = 0; element.Visibility = Visibility.Collapsed; }
            FitTicketContent(); UpdateLayout(); if (ActualHeight >= work.Height) throw new Exception("Card failed to shrink after optional content removal");
            if (OverlayWindow.StartsCompact(true, true)) throw new Exception("Removed strip can still start");
            // The borderless window's outer edges and corners must report all resize directions.
            PreviewPointer(true); UpdateLayout();
            // Sample points sit two units in from each edge, and center and middle are the
            // midpoints; for a 400 by 300 window the top-edge point is (200, 2) and the left-edge
            // point is (2, 150).
            double o = 2, center = ActualWidth / 2, middle = ActualHeight / 2;
            // Each of the eight border points must map to its own native HT code: four corners,
            // then top, bottom, left and right.
            if (HitComponent(new(o, o)) != (int)HT.TOPLEFT || HitComponent(new(ActualWidth - o, o)) != (int)HT.TOPRIGHT ||
                HitComponent(new(o, ActualHeight - o)) != (int)HT.BOTTOMLEFT || HitComponent(new(ActualWidth - o, ActualHeight - o)) != (int)HT.BOTTOMRIGHT ||
                HitComponent(new(center, o)) != (int)HT.TOP || HitComponent(new(center, ActualHeight - o)) != (int)HT.BOTTOM ||
                HitComponent(new(o, middle)) != (int)HT.LEFT || HitComponent(new(ActualWidth - o, middle)) != (int)HT.RIGHT)
                throw new Exception("Native full-overlay edge/corner hit tests did not return all resize directions");
            // Reached only if no check above threw.
            Console.WriteLine("Overlay hover bounds and optional-block clipping/work-area tests PASSED");
        }
    }
}
