/*
 * Provides the meter's per-player hover preview, the player tooltip content, the resize grip
 * handlers, the meter and boss-bar layout, and the builder for one meter row. `CheckPlayerHover`
 * hit-tests a screen point against the visible rows and calls `ShowPlayerHover`. That records the
 * hovered player, fight and anchor, then places a `PlayerHoverWindow`. The window pulls its data
 * back through `LatestHover`, so a refresh always reads the current service state. The
 * `_hoverHide` timer and `HoverHideTick` dismiss the preview once the pointer has left both the
 * row and the preview. `ApplyMeterLayout` must run after meter settings change, and it calls
 * `ApplyBossHpBarLayout` itself.
 */
using AionDropTracker.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AionDropTracker
{
    // Player hover preview: a plain hover shows a click-through window that does not
    // take focus; double-click opens full details (single click deliberately does nothing).
    public partial class OverlayWindow
    {
        #region Player hover summary

        // Non-modal hover preview beside the meter.
        internal static async Task PlayerHoverSelfTest()
        {
            // Without explicit shutdown mode, closing the test overlay could end the application
            // before the service is disposed.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var screen = new Rect(0, 0, 1920, 1080);
            // The checks below expect the preview 8 units right of the anchor's right edge when it
            // fits: 100 + 320 + 8 = 428, at the given row top.
            var a = PlayerHoverWindow.Placement(new Rect(100, 100, 320, 250), 160, new Size(344, 450), screen);
            // This anchor sits near the screen's right edge, so the preview must fall back to the
            // left of the anchor's left edge (1550) and stay above the screen bottom.
            var b = PlayerHoverWindow.Placement(new Rect(1550, 900, 320, 150), 1040, new Size(344, 450), screen);
            // On a monitor with negative coordinates the same right-side rule gives -1500 + 320 +
            // 8 = -1172.
            var c = PlayerHoverWindow.Placement(new Rect(-1500, 200, 320, 300), 200, new Size(344, 450), new Rect(-1920, 0, 1920, 1080));
            if (a.Left != 428 || a.Top != 160 || b.Right > 1550 || b.Bottom > 1080 || c.Left != -1172)
                throw new Exception("Hover preview placement failed");
            var svc = DpsService.StartFake();
            try
            {
                var s = AppearanceConfig.Load();
                s.Overlay.Meter.ClickDetails = true;
                s.Overlay.Meter.HoverTip = true;
                var w = new OverlayWindow(s, false);
                w.Show();
                w.Use(svc);
                w.PreviewFightState(3, true);
                // Waiting at idle priority lets the overlay finish building and laying out its
                // rows before the test reads `RowsPanel`.
                await w.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                // Pointer ENTER must be enough; no click. Content must be the first member row.
                var row = w.RowsPanel.Children.OfType<Border>().First();
                // Only a raised MouseEnter is used, so the check proves that hovering alone opens
                // the preview.
                row.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseEnterEvent });
                await Task.Delay(200);
                var card = w._hoverCard;
                if (card?.IsVisible != true) throw new Exception("Hover did not open preview without a click");
                var firstId = w._hoverPlayer!.Value;
                // A newer tick with the same member replaces the summary in place.
                var players = w._serviceState!.Players.Select(player => player.Id != firstId ? player :
                    player with { Damage = 999, Dps = 777, Share = 0.88, Hits = 44, CritRate = .5, BackRate = .25, MaxHit = 999 }).ToArray();
                // Only the overlay's state is replaced. `Refresh` must then pull it through
                // `LatestHover` rather than keep the earlier summary.
                w._serviceState = w._serviceState with { Players = players };
                card.Refresh();
                if (!ContainsText(card.Content as DependencyObject, "999")) throw new Exception("Hover summary retained stale damage");
                var before = card.Left;
                w.Left -= 20;
                // After the overlay moves 20 units left, the preview's Left must change by -20
                // within one unit.
                if (Math.Abs(card.Left - before + 20) > 1) throw new Exception("Hover preview did not follow overlay movement");
                // Native no-activate/click-through: focus stays on the meter while hover owns the pointer.
                var style = NativeApi.GetWindowLong(new System.Windows.Interop.WindowInteropHelper(w._hoverCard!).Handle, -20);
                // Index -20 reads the extended window style. Both bits of the mask must be set,
                // and either one alone fails.
                if ((style & 0x08000020) != 0x08000020)
                    throw new Exception("Hover preview steals native input");
                // Single click opens NOTHING; double click opens full details.
                SimulateRowClick(row, 1); await Task.Delay(50);
                // No detail request may be recorded after a one-click sequence.
                if (svc.LastPlayerDetailId != null) throw new Exception("Single click opened details");
                SimulateRowClick(row, 2); await Task.Delay(150);
                // The double click must both request details and hide the preview.
                if (svc.LastPlayerDetailId == null || w._hoverCard!.IsVisible) throw new Exception("Double click failed or preview remained open");
                w.Close();
                Console.WriteLine("Player hover PASSED: right/left/negative-monitor bounds, native no-activate/click-through, hover without click, single click ignored, double click opens details.");
            }
            finally { svc?.Dispose(); }
        }
        #endregion

        // Natural hover preview over a meter player row.
        private void ShowPlayerHover(long playerId, FrameworkElement anchor, DpsState? fallback)
        {
            // Returns without touching any hover state when the tip is disabled or the overlay is
            // hidden.
            if (!_settings.Meter.HoverTip || !IsVisible) return;
            // Stopping the hide timer cancels a pending dismissal when the pointer moves onto
            // another row.
            _hoverHide.Stop(); _hoverPlayer = playerId;
            _hoverFight = fallback; _hoverAnchor = anchor;
            // The card is created once and reused. It gets `LatestHover` as a callback, so it
            // never keeps its own copy of the player data.
            _hoverCard ??= new PlayerHoverWindow(this, LatestHover, _service, ClassIcons);
            // Removing before adding keeps exactly one subscription however often a row is
            // hovered.
            _hoverHide.Tick -= HoverHideTick; _hoverHide.Tick += HoverHideTick;
            // The row's screen position is converted from device pixels to the overlay's units.
            var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            // A row that is not loaded has no screen position, so the overlay's own Top is used
            // instead.
            var rowTop = anchor.IsLoaded ? m.Transform(anchor.PointToScreen(new Point(0, 0))).Y : Top;
            _hoverCard.Present(rowTop);
        }
        private PlayerHoverWindow.Selection? LatestHover()
        {
            // A null return tells the card there is nothing to show.
            if (!IsVisible || !_settings.Meter.HoverTip || _hoverPlayer is not { } id) return null;
            // The live state is used when no fight was recorded for the row or the live fight is
            // the same one. Otherwise the row's recorded fight is used, so rows of an earlier
            // fight show that fight's numbers.
            var state = _serviceState is { } live && (_hoverFight is null || live.FightId == _hoverFight.FightId) ? live : _hoverFight;
            // Outside `Ordinary` mode, only fights against a boss target get a preview.
            if (!Ordinary && state?.Target?.IsBoss != true) return null;
            var frozen = _dummyCap.FrozenState;
            // A frozen capture of the same fight takes precedence over the live numbers.
            if (frozen is not null && frozen.FightId == state?.FightId) state = frozen;
            // Only the unfrozen live state of a running fight gets its clock advanced to the
            // current time. Recorded, frozen or ended fights keep their stored times.
            if (state is not null && ReferenceEquals(state, _serviceState) && state.Active
                && _fightEndedAt is null && !_dummyCap.IsFrozen)
                state = WithLiveClock(state, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var player = state?.Players.FirstOrDefault(player => player.Id == id);
            if (player is null) return null;
            // The share already shown on the row wins, so the preview matches the meter. Failing
            // that, an open-world field boss with a known max HP gets share = contribution (or
            // damage) / max HP, e.g. 250000 / 1000000 = 0.25.
            if (_rowShare.TryGetValue(id, out var share)) player = player with { Share = share };
            else if (FieldBosses.IsOpenWorld(state!.Target?.NpcId) && state.Target?.MaxHp is { } maxHp && maxHp > 0)
                player = player with { Share = (double)(player.ContributionDamage ?? player.Damage) / maxHp };
            // The title copies the row's displayed name, taken from its first Run when there is
            // one, before falling back to the player's name or a localized sample label.
            var title = _combatRows.TryGetValue(id, out var row)
                ? ((row.Name.Inlines.FirstInline as Run)?.Text.Trim() ?? row.Name.Text)
                : player.Name ?? Lang.L("samplePlayer");
            return new PlayerHoverWindow.Selection(player, state!, title, ResolveTargetName(state!.Target, player.Name));
        }
        /// <summary>
        /// Clearing `_hoverPlayer` also makes `LatestHover` return null from then on.
        /// </summary>
        private void HidePlayerHover() { _hoverHide.Stop(); _hoverPlayer = null; _hoverAnchor = null; _hoverCard?.Dismiss(); }
        private void HoverHideTick(object? sender, EventArgs e)
        {
            // The timer is treated as one-shot and must be restarted to check again.
            _hoverHide.Stop();
            if (_hoverAnchor?.IsMouseOver == true) return;
            // The preview stays open while the cursor is inside its window, with a margin of 8
            // around it.
            if (NativeApi.GetCursorPos(out var p) && WindowContainsScreen(_hoverCard, p.X, p.Y, 8)) return;
            // A second screen-coordinate test against the anchor keeps the preview while the
            // pointer is still over the row even when `IsMouseOver` reports false.
            if (_hoverAnchor is not null && NativeApi.GetCursorPos(out var q) && OverlayLockLogic.Contains(GetScreenRect(_hoverAnchor), q.X, q.Y)) return;
            HidePlayerHover();
        }
        // Hit test by screen position against the visible rows.
        private void CheckPlayerHover(int x, int y)
        {
            // Disabling the tip or hiding the overlay closes any open preview at once.
            if (!_settings.Meter.HoverTip || !IsVisible) { HidePlayerHover(); return; }
            // A row matches only if the point is inside the scroll viewport, so rows scrolled out
            // of view are ignored. The row must also be visible and have a fight recorded. The
            // first match wins.
            foreach (var row in _combatRows.Values)
                if (OverlayLockLogic.Contains(GetScreenRect(RowsScroll), x, y) && row.Border.IsVisible && _hoverRowFights.TryGetValue(row.Key, out var fight) && OverlayLockLogic.Contains(GetScreenRect(row.Border), x, y))
                { ShowPlayerHover(row.Key, row.Border, fight); return; }
            // A pointer over the preview itself keeps it open, so the user can move from the row
            // onto it.
            if (WindowContainsScreen(_hoverCard, x, y, 8)) return;
            HidePlayerHover();
        }

        /// <summary>
        /// Builds the player tooltip as a name header followed by label/value lines. Optional stats
        /// are added only when the player has a value for them. `extended` is not read here.
        /// </summary>
        private FrameworkElement RowTipContent(DpsPlayer p, bool extended)
        {
            var stack = new StackPanel { MinWidth = 220 };
            var nm = new TextBlock { Text = p.Name ?? ClassName(p.ClassName), FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) };
            stack.Children.Add(nm);
            // One label and value line of the tip.
            void TipStat(string label, string value)
            {
                var line = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                line.ColumnDefinitions.Add(new ColumnDefinition());
                line.ColumnDefinitions.Add(new ColumnDefinition());
                line.Children.Add(new TextBlock { Text = label, Foreground = Brushes.LightGray, FontSize = 12, Margin = new Thickness(0, 0, 14, 0) });
                var shown = new TextBlock { Text = value, Foreground = Brushes.White, FontSize = 12 };
                Grid.SetColumn(shown, 1); line.Children.Add(shown); stack.Children.Add(line);
            }
            TipStat(Lang.L("fdDamage"), Count(p.Damage));
            TipStat(Lang.L("fdDps"), Count((long)p.Dps));
            // Share is a fraction here: "P1" turns 0.254 into 25.4%.
            TipStat(Lang.L("fdShare"), p.Share.ToString("P1", Lang.Culture));
            TipStat(Lang.L("fdHits"), Count(p.Hits));
            if (p.CritRate is { } cr) TipStat(Lang.L("fdCrit"), cr.ToString("P0", Lang.Culture));
            TipStat(Lang.L("fdM_max"), Count(p.MaxHit));
            if (p.BackRate is { } br) TipStat(Lang.L("fdBack"), br.ToString("P0", Lang.Culture));
            if (p.Cp is { } cpv) TipStat(Lang.L("playerCpLabel"), ShortCombatPower(cpv));
            // Own pace against the stored own-DPS record for the current target.
            if (p.IsSelf && _settings.ShowPace &&
                _serviceState?.Target?.Name is { } pacedTargetName &&
                FightRecords.Load().TryGetValue(pacedTargetName, out var pacedTarget))
            {
                // The localized text is given the current DPS and the stored own-DPS record.
                // `BetterOwnDps` chooses between the ahead and record wordings.
                TipStat(Lang.L("osPace"), Lang.L(FightRecords.BetterOwnDps(p.Dps, pacedTarget.OwnDps) ? "paceOwnAhead" : "paceOwnRecord", Count((long)p.Dps), Count((long)pacedTarget.OwnDps)));
            }

            // Lifetime history is loaded once the panel is shown.
            var service = _service;
            if (service != null) stack.Loaded += async (_, _) =>
            {
                var h = await service.GetPlayerHistoryAsync(p.Id);
                // Only players with at least one lifetime session get the line, which is appended
                // below all the other stats once the fetch completes.
                if (h is { LifetimeCount: > 0 }) TipStat(Lang.L("fdSessions"), Lang.L("fdSessionLifetime", Count(h.LifetimeCount), Count(h.LifetimeDamage), Count((long)h.LifetimeDps)));
            };
            return stack;
        }
        #region Window events

        private void ResizeGrip_DragDelta(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            var m = _settings.Meter;
            // `Scale` is clamped to 50–200 and becomes a factor of 0.5–2.
            double zoom = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
            // The thumb lives inside the scaled window, so its deltas arrive in
            // scaled pixels. Dividing by the zoom keeps the persisted values normalized.
            m.Width = (int)Math.Clamp(m.Width + e.HorizontalChange / zoom, 280, 800);
            // Vertical travel is spread across the rows and changes the row height.
            int dragRowCount = RowsPanel.Children.OfType<Border>().Count();
            // With no rows, or while the overlay is idle, vertical travel is ignored. Otherwise,
            // e.g. a 40-pixel drag over 4 rows at zoom 1 adds 10 to the row height, kept within
            // 18–80.
            if (dragRowCount > 0 && !_overlayIdle)
                m.RowHeight = (int)Math.Clamp(m.RowHeight + e.VerticalChange / zoom / dragRowCount, 18, 80);
            // The meter is redrawn on every delta, but nothing is saved here.
            DrawNow();
        }

        private void ResizeGrip_DragCompleted(object? sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Settings are saved once, when the drag ends, and the settings window is notified so
            // it shows the new size.
            _config.Save();
            OverlaySettingsWindow.NotifyChanged();
        }


        #endregion

        #region Meter layout

        private void ApplyMeterLayout()
        {
            var m = _settings.Meter;
            // Zero means an unbounded list. A fixed row count caps the height
            // and the ScrollViewer switches on.
            int fixedRows = m.FixedRows > 0 ? m.FixedRows :
                _settings.ShowOtherPlayers ? Math.Clamp(_settings.DpsRows, 1, 10) : 0;
            // Each row takes its height plus 3, and 4 is added once: 5 rows of height 24 give 5 ×
            // 27 + 4 = 139.
            RowsScroll.MaxHeight = fixedRows > 0 ? fixedRows * (m.RowHeight + 3) + 4 : double.PositiveInfinity;
            RowsScroll.VerticalScrollBarVisibility = fixedRows > 0 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
            // Bar height and font are applied before the bar may be moved below.
            ApplyBossHpBarLayout();
            // BossBarColor "" = default gradient
            DpsTab.ClassOverrides = m.ClassColorMap;
            // `TryColor` gives a colour only for a parseable value. Anything else falls back to
            // the gradient.
            if (DpsTab.TryColor(m.BossBarColor) is { } solidBoss) HpFill.Background = new SolidColorBrush(solidBoss);
            else HpFill.Background = new LinearGradientBrush(Color.FromRgb(175, 152, 250), Color.FromRgb(208, 184, 255), 0);
            // One physical home: moving it between Grid rows must remove its old parent first.
            if (m.BossBarBottom && !ReferenceEquals(HpTrack.Parent, CardContent))
            {
                HeaderGrid.Children.Remove(HpTrack);
                // When moved to the bottom, the track is inserted directly after the rows list.
                CardContent.Children.Insert(CardContent.Children.IndexOf(RowsScroll) + 1, HpTrack);
            }
            else if (!m.BossBarBottom && !ReferenceEquals(HpTrack.Parent, HeaderGrid))
            {
                ((Panel)HpTrack.Parent).Children.Remove(HpTrack);
                // In the header the track takes row 3 and spans all three columns. These positions
                // are reset on every move back.
                Grid.SetRow(HpTrack, 3); Grid.SetColumn(HpTrack, 0); Grid.SetColumnSpan(HpTrack, 3);
                HeaderGrid.Children.Add(HpTrack);
            }
            // The grip appears only when drag resizing is enabled, the overlay is unlocked and the
            // pointer is over the overlay.
            ResizeGrip.Visibility = m.ResizeByDrag && !LockedNow && _hover ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region Boss HP bar

        // The same track can live in the header or at the bottom of the content
        // stack. Height and font are computed together so the numbers stay inside
        // the bar.
        private void ApplyBossHpBarLayout()
        {
            // Out-of-range bar heights are clamped to 4–24.
            int barHeight = Math.Clamp(_settings.Meter.BossBarHeight, 4, 24);
            // The font follows the bar height, kept between 9 and 18.
            double textSize = Math.Clamp(barHeight * 0.75, 9.0, 18.0);
            // The track grows to fit its text. A bar of 8 gives a font of 6, raised to 9, so the
            // height is max(8, ceil(12.15)) = 13. A bar of 24 gives 18 and max(24, 25) = 25.
            double visibleHeight = Math.Max(barHeight, Math.Ceiling(textSize * 1.35));
            HpTrack.Height = visibleHeight;
            // Fill and background share the track's height so the numbers stay inside the bar.
            HpFill.Height = HpBackground.Height = visibleHeight;
            HpNumbersText.FontSize = HpText.FontSize = textSize;
        }

        #endregion

        #region Meter rows

        /// <summary>
        /// Builds one meter row as a star column for the name plus five auto columns. A fill bar
        /// spans all six columns behind the text. `portion` sets the fill width, and `share` is
        /// written as given with a percent sign.
        /// </summary>
        internal static Border CombatRow(MeterSettings m, string nickname, double damagePerSecond, double share, double portion, long damage, Brush colour, bool own, ImageSource? classIcon,
            double? hps = null, long? healTotal = null, bool showHps = false, bool showHealing = false, (string Name, string Value, bool Enemy)? pvp = null, bool dead = false, bool count = false)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 5; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // `OwnColor` must be a colour string that `ColorConverter` can parse.
            var ownC = (Color)ColorConverter.ConvertFromString(m.OwnColor);
            // One class colour drives the bar.
            var classColor = m.ClassColors && (!own || !m.OwnColorBar) ? ((SolidColorBrush)colour).Color :
                             own ? ownC : Color.FromRgb(119, 131, 154);
            // `GaugeOpacity` is a percentage. At 80, v = 204, and a = 57 after truncating 204 ×
            // 0.28.
            byte v = (byte)(255 * m.GaugeOpacity / 100), a = (byte)(v * 0.28);
            var gauge = BarBrush(m.BarStyle, classColor, v, a);
            // Filled part of the bar
            var bar = new Border
            {
                Uid = "row-fill",
                Background = gauge,
                CornerRadius = new CornerRadius(m.RoundedBars ? 12 : 2),
                Width = (m.Width - 2) * Math.Clamp(portion, 0.0, 1.0), HorizontalAlignment = HorizontalAlignment.Left,
            };
            Grid.SetColumnSpan(bar, 6);
            grid.Children.Add(bar);
            // Dead members are an overlay, not a colour mutation.
            if (dead)
                // A translucent dark veil with a red left edge marks a fallen member.
                {
                    // Added after the fill so it draws over it.
                    var deadOverlay = new Border
                    {
                        Uid = "row-dead", Background = new SolidColorBrush(Color.FromArgb(153, 11, 13, 22)),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(229, 72, 77)), BorderThickness = new Thickness(3, 0, 0, 0),
                        CornerRadius = new CornerRadius(m.RoundedBars ? 12 : 2),
                        ToolTip = Lang.L("ovDeadTip"),
                    };
                    Grid.SetColumnSpan(deadOverlay, 6);
                    grid.Children.Add(deadOverlay);
                }

            // The icon is about 78% of the row height, capped at 31: a row of 24 gives 19.
            double r = Math.Min(31, Math.Round(m.RowHeight * 0.78));
            bool iconOn = m.ShowClassIcon && classIcon != null;
            if (iconOn)
                grid.Children.Add(new Image { Source = classIcon, Width = r, Height = r, Margin = new Thickness(4, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Opacity = m.IconOpacity / 100.0 });

            // Column 0: name (takes the whole remaining width), 1: damage or ranking PvP
            // first line, 2: DPS or ranking PvP second line, 3: HPS, 4: healing, 5: share %.
            TextBlock Cell(string text, int column, Color color, double size, FontWeight weight, Thickness margin)
            {
                var block = new TextBlock { Text = text, Foreground = new SolidColorBrush(color), FontSize = size, FontWeight = weight, Margin = margin, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(block, column); grid.Children.Add(block); return block;
            }

            var weight = m.BoldNumbers ? FontWeights.SemiBold : FontWeights.Normal;
            // A panel brush with red above 200 is taken as a light theme, so theme ink replaces
            // the white text.
            bool lightPanel = ((SolidColorBrush)Themes.Brush("Panel")).Color.R > 200;
            var ink = lightPanel ? ((SolidColorBrush)Themes.Brush("Ink")).Color : Color.FromArgb(240, 255, 255, 255);
            var muted = lightPanel ? ((SolidColorBrush)Themes.Brush("Faint")).Color : Color.FromArgb(199, 255, 255, 255);
            bool ownBar = own && m.OwnColorBar;
            // Rec. 601 weights give the own colour's brightness in 0–1.
            double luminance = (0.299 * ownC.R + 0.587 * ownC.G + 0.114 * ownC.B) / 255.0;
            // On the own-colour bar the name switches to dark or white for contrast.
            var ownInk = !ownBar ? ownC : luminance > 0.6 ? Color.FromRgb(21, 24, 44) : Colors.White;
            // The own name uses the larger of the name and general font sizes. With an icon, the
            // left margin clears the icon width plus 8.
            var name = Cell(nickname, 0, own ? ownInk : ink, own ? Math.Max(m.NameFontSize, m.FontSize) : m.FontSize,
                FontWeight.FromOpenTypeWeight(m.FontWeight), new Thickness(iconOn ? r + 8 : 6, 0, 0, 0));
            name.Uid = "row-name";
            // The effect is skipped on the own-colour bar, where contrast ink is used instead.
            if (own && m.ShowMyEffect && !ownBar) NameEffect(name, m.NameEffect, ownC, m.EffectBrightness);
            if (dead) name.Opacity *= 0.5;
            if (m.FontFamily.Length > 0) TextElement.SetFontFamily(grid, new FontFamily(m.FontFamily));
            TextOptions.SetTextRenderingMode(grid, m.Smoothing switch
            {
                "sharp" => TextRenderingMode.Aliased,
                "clear" => TextRenderingMode.ClearType,
                _ => TextRenderingMode.Grayscale,
            });
            // Only "clear" uses display formatting. Other values keep ideal formatting.
            TextOptions.SetTextFormattingMode(grid, m.Smoothing == "clear" ? TextFormattingMode.Display : TextFormattingMode.Ideal);

            double size = own ? Math.Max(m.NameFontSize, m.FontSize) : m.FontSize;
            // Ranking PvP replaces the numbers with two lines
            if (pvp is { } board)
            {
                Cell(board.Name, 1, Color.FromRgb(127, 227, 154), size, weight, new Thickness(8, 0, 0, 0)).Uid = "row-pvp";
                Cell(board.Value, 2, board.Enemy ? Color.FromRgb(240, 114, 114) : ink, size - 1, weight, new Thickness(8, 0, 0, 0)).Uid = "row-pvp2";
            }
            else if (m.ShowDamage) Cell(MeterNumber(m, damage), 1, DpsTab.TryColor(m.DamageColor) ?? muted, size - 1, weight, new Thickness(8, 0, 0, 0)).Uid = "row-damage";
            if (!pvp.HasValue && m.ShowDps) Cell(RateText(m, damagePerSecond, count), 2, DpsTab.TryColor(m.DpsColor) ?? ink, size, weight, new Thickness(8, 0, 0, 0)).Uid = "row-dps";
            var healColor = DpsTab.TryColor(m.HealColor) ?? Color.FromRgb(127, 227, 154);
            // Lifted nullable comparisons are false for null, so heal cells appear only when HPS
            // or total healing is positive.
            if (!pvp.HasValue && showHps && (hps > 0 || healTotal > 0)) Cell(ShortNumber((long)(hps ?? 0)), 3, healColor, size - 1, weight, new Thickness(8, 0, 0, 0)).Uid = "row-hps";
            if (!pvp.HasValue && showHealing && (hps > 0 || healTotal > 0)) Cell(ShortNumber(healTotal ?? 0), 4, healColor, size - 1, weight, new Thickness(8, 0, 0, 0)).Uid = "row-healing";
            // Because share is written as given, a share of 25.04 shows as "25.0%".
            if (m.ShowShare) Cell(share.ToString("0.0", Lang.Culture) + "%", 5, DpsTab.TryColor(m.ShareColor) ?? muted, size - 1, FontWeights.Normal, new Thickness(8, 0, 8, 0)).Uid = "row-share";

            // Fit the name column to the meter width.
            FitRowName(grid, name, m.Width);

            // Height stretches the bar and the text is vertically centered.
            return new Border { Height = m.RowHeight, Margin = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(OverlayContentInset), ClipToBounds = true, Child = grid };
        }
        #endregion
    }
}
