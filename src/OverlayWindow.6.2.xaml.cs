/*
 * Implements the meter's player hover preview, the compact row tooltip, drag-resizing, and the
 * meter layout and row visuals, along with a self-test for the hover preview. CheckPlayerHover
 * takes screen cursor coordinates and finds the row under the cursor. It calls ShowPlayerHover,
 * which records the player, the row's fight and the anchor, creates one PlayerHoverWindow, and
 * presents it at the row's top edge. The window is given LatestHover, which rebuilds the current
 * Selection from live or stored fight state. The hide timer's tick and HidePlayerHover clear that
 * shared hover state. CombatRow is static and is used both here and by the settings preview.
 */
using AionDropTracker.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace AionDropTracker;

public partial class OverlayWindow : Window {
    /// <summary>Opens the bubble over a stable in-app meter and proves no-activate, click-through,
    /// Details opening on a second click, and negative-monitor clamping.</summary>
    internal static async Task PlayerHoverSelfTest() {
        // With explicit shutdown, closing the overlay at the end of the test does not end the
        // application.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Expected placements: an anchor spanning 100..420 puts the card at 428, which is 8 px
        // right of the anchor at the given top. A right-edge anchor must push the card left of
        // 1550 and inside the desktop. The negative-monitor anchor ending at -1180 gives -1172.
        var desktop = new Rect(0, 0, 1920, 1080); const double size = 344;
        var sizeY = PlayerHoverWindow.Placement(new Rect(100, 100, 320, 250), 160, new Size(size, 450), desktop);
        var farRight = PlayerHoverWindow.Placement(new Rect(1550, 900, 320, 150), 1040, new Size(size, 450), desktop);
        var negativeMonitor = PlayerHoverWindow.Placement(new Rect(-1500, 200, 320, 300), 200,
            new Size(size, 450), new Rect(-1920, 0, 1920, 1080));
        if (sizeY.Left != 428 || sizeY.Top != 160 || farRight.Right > 1550 || farRight.Bottom > desktop.Bottom ||
            negativeMonitor.Left != -1172)
            throw new Exception("Hover preview placement failed");
        // The fake service is disposed in the finally block even when an assertion throws.
        var fake = DpsService.StartFake(); OverlayWindow? overlay = null;
        try {
            // Both flags must be on, because ShowPlayerHover and LatestHover return early without
            // HoverTip, and the double-click check depends on ClickDetails.
            var config = AppearanceConfig.Load(); config.Overlay.Meter.ClickDetails = true; config.Overlay.Meter.HoverTip = true;
            overlay = new OverlayWindow(config); overlay.Show(); overlay.Use(fake);
            overlay.PreviewFightState(3, detail: true);
            // Awaiting an empty ApplicationIdle dispatch lets pending layout run first, so the row
            // borders exist before they are queried.
            await overlay.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Only a synthetic routed MouseEnter is raised on the first row; the real cursor is
            // not moved.
            var row = overlay.RowsPanel.Children.OfType<Border>().First(); row.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = Mouse.MouseEnterEvent });
            // Each click is a raw PreviewMouseLeftButtonDown stamped with the current tick count,
            // so Click(2) sends two back-to-back presses.
            void Click(int clicks) {
                for (var i = 0; i < clicks; i++)
                    row.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = UIElement.PreviewMouseLeftButtonDownEvent });
            }
            // The preview must open from hover alone, with no click.
            await Task.Delay(200);
            if (overlay._hoverCard?.IsVisible != true) throw new Exception("Hover did not open preview without a click");
            // Changed live damage must reach the open preview.
            var presentation = overlay._hoverCard!; var firstId = overlay._hoverPlayer!.Value;
            var shuffled = overlay._serviceState!.Players.Select(player => player with {
                Damage = player.Id == firstId ? 999 : player.Id == firstId + 7 ? 888 : player.Damage }).ToArray();
            overlay._serviceState = overlay._serviceState with { Players = shuffled };
            presentation.Refresh();
            // Recursively searches the logical tree for the fragment in any TextBlock or Run.
            static bool ContainsText(DependencyObject? node, string fragment) => node switch {
                TextBlock text when text.Text.Contains(fragment, StringComparison.Ordinal) => true,
                Run run when run.Text.Contains(fragment, StringComparison.Ordinal) => true,
                _ => LogicalTreeHelper.GetChildren(node!).OfType<DependencyObject>().Any(child => ContainsText(child, fragment))
            };
            if (!ContainsText(presentation.Content as DependencyObject, "999"))
                throw new Exception("Hover summary retained stale damage");
            // Overlay movement: the preview follows while visible.
            var beforeMove = presentation.Left; overlay.Left -= 20;
            if (Math.Abs(presentation.Left - beforeMove + 20) > 1) throw new Exception("Hover preview did not follow overlay movement");
            // These are the Win32 extended-style index and the no-activate and transparent bits;
            // both bits must be set on the preview window.
            const int GwlExStyle = -20; const int ExNoActivate = 0x08000000, ExTransparent = 0x00000020;
            if ((NativeApi.GetWindowLong(new WindowInteropHelper(overlay._hoverCard!).Handle,
                    GwlExStyle) & (ExNoActivate | ExTransparent)) != (ExNoActivate | ExTransparent))
                throw new Exception("Hover preview steals native input");
            // One press must not open details, so the fake service's last detail id must stay
            // null.
            Click(1); await Task.Delay(50);
            if (fake.LastPlayerDetailId != null) throw new Exception("Single click opened details");
            // A second, quicker pair of presses must open details and also close the preview.
            Click(2); await Task.Delay(150);
            if (fake.LastPlayerDetailId == null || overlay._hoverCard!.IsVisible)
                throw new Exception("Double click failed or preview remained open");
            overlay.Close(); Console.WriteLine("Player hover PASSED: right/left/negative-monitor bounds, native no-activate/click-through, hover without click, single click ignored, double click opens details.");
        } finally { fake?.Dispose(); }
    }

    private void ShowPlayerHover(long playerId, FrameworkElement anchor, DpsState? fallback) {
        // Nothing is shown while hover tips are off or the overlay is hidden.
        if (!_settings.Meter.HoverTip || !IsVisible) return;
        // Stopping the hide timer cancels a pending hide when the cursor re-enters a row.
        _hoverHide.Stop(); _hoverPlayer = playerId; _hoverFight = fallback; _hoverAnchor = anchor;
        // The card is created once and reused. Its content comes from LatestHover, so it reads
        // whatever state is current when it refreshes.
        _hoverCard ??= new PlayerHoverWindow(this, LatestHover, _service!, ClassIcons!);
        // Removing the handler before adding it keeps exactly one subscription across repeated
        // hovers.
        _hoverHide.Tick -= HoverHideTick; _hoverHide.Tick += HoverHideTick;
        // Converts device pixels to DIPs; with no presentation source yet, the identity matrix
        // leaves values unchanged.
        var dips = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
            ?? Matrix.Identity;
        // Top stays the visual meter edge.
        var topDip = !anchor.IsLoaded ? Top : dips.Transform(anchor.PointToScreen(new Point())).Y;
        _hoverCard.Present(topDip);
    }
    private PlayerHoverWindow.Selection? LatestHover() {
        // A null result means there is nothing to show: the overlay is hidden, tips are off, or no
        // player is hovered.
        if (!IsVisible || !_settings.Meter.HoverTip || _hoverPlayer is not { } id) return null;
        // Live state wins when no fallback fight was captured or when it is the same fight;
        // otherwise the row's stored fight is used.
        var chosen = _serviceState is { } current && (_hoverFight == null || current.FightId == _hoverFight.FightId)
            ? current : _hoverFight;
        // Outside ordinary mode, only boss fights produce a preview.
        if (!Ordinary && chosen?.Target?.IsBoss != true) return null;
        // A frozen dummy-cap snapshot for the same fight replaces the chosen state.
        if (_dummyCap.FrozenState is { } cap && cap.FightId == chosen?.FightId) chosen = cap;
        // A hover on the running live fight follows its live clock.
        if (chosen != null && ReferenceEquals(chosen, _serviceState) && chosen.Active && _fightEndedAt == null && !_dummyCap.IsFrozen)
            chosen = WithLiveClock(chosen, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var player = chosen?.Players.FirstOrDefault(player => player.Id == id);
        if (player == null) return null;
        // Reuse the row's share; an open-world boss measures against its max HP.
        if (_rowShare.TryGetValue(id, out var boundedShare)) player = player with { Share = boundedShare };
        else if (FieldBosses.IsOpenWorld(chosen!.Target?.NpcId) && chosen.Target?.MaxHp is > 0 and var maximumHp)
            player = player with { Share = player.Damage / (double)maximumHp };
        // With a row, the name is its first Run trimmed or its plain text; without one, it is the
        // player's name or the localized sample label.
        var name = !_combatRows.TryGetValue(id, out var row) ? player.Name ?? Lang.L("samplePlayer")
            : row.Name.Inlines.FirstInline is Run rowName ? rowName.Text.Trim() : row.Name.Text;
        return new PlayerHoverWindow.Selection(player, chosen!, name, ResolveTargetName(chosen!.Target, player.Name));
    }
    private void HidePlayerHover() {
        _hoverHide.Stop();
        // Clearing the player makes LatestHover return null afterwards; the captured fight stays
        // until the next hover.
        _hoverPlayer = null; _hoverAnchor = null;
        _hoverCard?.Dismiss();
    }
    private void HoverHideTick(object? sender, EventArgs e) {
        // The timer fires once per start, because each tick stops it.
        _hoverHide.Stop();
        // The card stays open while the mouse is over the anchor or within 8 px of the card
        // window.
        if (_hoverAnchor?.IsMouseOver == true || NativeApi.GetCursorPos(out var cursor) &&
            WindowContainsScreen(_hoverCard, cursor.X, cursor.Y, 8)) return;
        // The cursor is still inside the anchor row's screen rectangle.
        if (_hoverAnchor != null && NativeApi.GetCursorPos(out cursor) &&
            OverlayLockLogic.Contains(GetScreenRect(_hoverAnchor), cursor.X, cursor.Y)) return;
        // The card is hidden only when the cursor is outside the anchor, the card and the anchor's
        // rectangle.
        HidePlayerHover();
    }
    private void CheckPlayerHover(int x, int y) {
        // Turning tips off or hiding the overlay closes any open preview.
        if (!_settings.Meter.HoverTip || !IsVisible) { HidePlayerHover(); return; }
        // Only rows inside the visible scroll viewport count.
        foreach (var row in _combatRows.Values) {
            // This test does not depend on the row, so a cursor outside the scroll viewport skips
            // every row.
            if (!OverlayLockLogic.Contains(GetScreenRect(RowsScroll), x, y)) continue;
            // Rows without a recorded fight never open a preview; that fight becomes the fallback
            // state passed to ShowPlayerHover.
            if (!row.Border.IsVisible || _hoverRowFights.TryGetValue(row.Key, out var fight) == false) continue;
            if (OverlayLockLogic.Contains(GetScreenRect(row.Border), x, y)) { ShowPlayerHover(row.Key, row.Border, fight); return; }
        }
        // The same 8 px card margin as the hide timer keeps the preview open while the cursor
        // moves onto it.
        if (WindowContainsScreen(_hoverCard, x, y, 8)) return;
        HidePlayerHover();
    }

    // Compact stats tip for one meter row.
    private FrameworkElement RowTipContent(DpsPlayer p, bool extended) {
        // The first line is the player name, or the class name when the name is null.
        var stack = new System.Windows.Controls.StackPanel { MinWidth = 220 };
        stack.Children.Add(new TextBlock { Text = p.Name ?? ClassName(p.ClassName), FontWeight = FontWeights.SemiBold,
            FontSize = 13, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) });
        // Each stat is a two-column grid, with a grey label on the left and a white value on the
        // right.
        void line(string label, string value) {
            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock { Text = label, Foreground = Brushes.LightGray, FontSize = 12, Margin = new Thickness(0, 0, 14, 0) });
            var v = new TextBlock { Text = value, Foreground = Brushes.White, FontSize = 12 };
            Grid.SetColumn(v, 1); grid.Children.Add(v); stack.Children.Add(grid);
        }
        line(Lang.L("fdDamage"), Count(p.Damage));
        line(Lang.L("fdDps"), Count((long)p.Dps));
        line(Lang.L("fdShare"), p.Share.ToString("P1", Lang.Culture));
        line(Lang.L("fdHits"), Count(p.Hits));
        // Crit rate, back rate and combat power appear only when they have a value.
        if (p.CritRate is { } crit) line(Lang.L("fdCrit"), crit.ToString("P0", Lang.Culture));
        line(Lang.L("fdM_max"), Count(p.MaxHit));
        if (p.BackRate is { } back) line(Lang.L("fdBack"), back.ToString("P0", Lang.Culture));
        if (p.Cp is { } cp) line(Lang.L("playerCpLabel"), ShortCombatPower(cp));
        // The pace line compares own DPS with the record stored under the current target's name,
        // using the ahead text when BetterOwnDps holds.
        if (p.IsSelf && _settings.ShowPace) {
            var current = _serviceState?.Target?.Name;
            if (current != null && FightRecords.Load().TryGetValue(current, out var best))
                line(Lang.L("osPace"), Lang.L(
                    FightRecords.BetterOwnDps(p.Dps, best.OwnDps) ? "paceOwnAhead" : "paceOwnRecord",
                    Count((long)p.Dps), Count((long)best.OwnDps)));
        }
        // The service is captured locally so the Loaded handler uses the instance that existed
        // when the tip was built.
        var service = _service;
        // Enrichment and class inspection start only once the panel loads, and their tasks are not
        // awaited.
        if (service != null) stack.Loaded += (_, _) => {
            _ = CombatReportContent.EnsureEnrichedAsync(p, service, stack, Lang.Language);
            _ = ClassInspect.ScanAsync(service, p, stack, ClassInspect.Probe(service, p), Lang.Language);
        };
        return stack;
    }

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs e) {
        var meter = _settings.Meter;
        // Handles move in the overlay's own (scaled) coordinates; the stored size is DIP.
        var scale = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        // Width stays within 280..800.
        meter.Width = (int)Math.Clamp(meter.Width + e.HorizontalChange / scale, 280, 800);
        var rows = RowsPanel.Children.OfType<Border>().Count();
        // Vertical drag is shared across the rows. At scale 1, a 60 px drag over 4 rows adds 15 to
        // each row, within 18..80. It is skipped with no rows or while idle.
        if (rows > 0 && !_overlayIdle)
            meter.RowHeight = (int)Math.Clamp(meter.RowHeight + e.VerticalChange / scale / rows, 18, 80);
        DrawNow();
    }
    /// <summary>
    /// Settings are saved once when the drag ends, not on every delta.
    /// </summary>
    private void ResizeGrip_DragCompleted(object sender, DragCompletedEventArgs e) { _config.Save(); OverlaySettingsWindow.NotifyChanged(); }

    // Rows, bar colours and the HP bar position come from the shared meter settings.
    private void ApplyMeterLayout() {
        var m = _settings.Meter;
        // An explicit FixedRows count wins; otherwise DpsRows (1..10) applies when other players
        // are shown, and 0 means unbounded.
        var fixedRows = m.FixedRows > 0 ? m.FixedRows : _settings.ShowOtherPlayers ? Math.Clamp(_settings.DpsRows, 1, 10) : 0;
        // Five fixed rows of height 24 cap the scroll area at 5*27+4 = 139.
        RowsScroll.MaxHeight = fixedRows > 0 ? fixedRows * (m.RowHeight + 3) + 4 : double.PositiveInfinity;
        RowsScroll.VerticalScrollBarVisibility = fixedRows > 0 ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
        ApplyBossHpBarLayout();
        DpsTab.ClassOverrides = m.ClassColorMap;
        // A parsable custom bar colour gives a solid fill; otherwise the default lavender gradient
        // is used.
        HpFill.Background = DpsTab.TryColor(m.BossBarColor) is { } bossBarColor
            ? new SolidColorBrush(bossBarColor)
            : new LinearGradientBrush(Color.FromRgb(175, 152, 250), Color.FromRgb(208, 184, 255), 0);
        // The boss HP bar sits either in the header or below the rows.
        if (m.BossBarBottom && HpTrack.Parent != CardContent) {
            HeaderGrid.Children.Remove(HpTrack);
            // At the bottom, the bar goes directly after the rows' scroll viewer.
            CardContent.Children.Insert(CardContent.Children.IndexOf(RowsScroll) + 1, HpTrack);
        } else if (!m.BossBarBottom && HpTrack.Parent != HeaderGrid) {
            ((Panel)HpTrack.Parent).Children.Remove(HpTrack);
            // In the header, it occupies row 3 and spans all three columns.
            Grid.SetRow(HpTrack, 3);
            Grid.SetColumn(HpTrack, 0);
            Grid.SetColumnSpan(HpTrack, 3);
            HeaderGrid.Children.Add(HpTrack);
        }
        // The grip shows only when drag-resize is enabled, the overlay is unlocked, and the
        // pointer is over it.
        ResizeGrip.Visibility = m.ResizeByDrag && !_settings.Locked && _hover ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyBossHpBarLayout() {
        // Height 8 gives font 6, which is raised to 9, so the bar becomes ceil(12.15) = 13. Height
        // 24 gives font 18 and a bar of 25.
        var height = Math.Clamp(_settings.Meter.BossBarHeight, 4, 24);
        var fontSize = Math.Clamp(height * .75, 9, 18);
        var barHeight = Math.Max(height, Math.Ceiling(fontSize * 1.35));
        HpTrack.Height = barHeight;
        HpFill.Height = HpBackground.Height = barHeight;
        HpNumbersText.FontSize = HpText.FontSize = fontSize;
    }

    /// <summary>Builds one meter row. Shared with the settings-window preview so its rows track
    /// the real styling.</summary>
    internal static Border CombatRow(MeterSettings m, string nickname, double damagePerSecond, double share, double portion,
        long damage, Brush colour, bool own, ImageSource? classIcon, double? hps = null, long? healTotal = null,
        bool showHps = false, bool showHealing = false) {
        // A star column holds the name, and five auto columns hold damage, DPS, HPS, healing and
        // share in columns 1..5.
        var row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < 5; i++) row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Bar colour: class hue, the own colour when the own bar is coloured, grey otherwise.
        var sourceColour = (Color)ColorConverter.ConvertFromString(m.OwnColor);
        // A class colour requires the passed brush to be a SolidColorBrush.
        var barColour = m.ClassColors && !(own && m.OwnColorBar) ? ((SolidColorBrush)colour).Color
            : (own ? sourceColour : Color.FromRgb(119, 131, 154));
        // GaugeOpacity is a percentage: 80 gives an alpha of 204 and a fade of 57.
        var alpha = (byte)(255 * m.GaugeOpacity / 100); var fade = (byte)(alpha * 0.28);
        // Glass is a vertical three-stop gradient whose top is lightened by 40 per channel, capped
        // at 255. The default is a horizontal fade to 28% alpha.
        Brush fill = m.BarStyle switch { "solid" => new SolidColorBrush(Color.FromArgb(alpha, barColour.R, barColour.G, barColour.B)),
            "glass" => new LinearGradientBrush(new GradientStopCollection {
                new(Color.FromArgb((byte)Math.Min(255, alpha + 40), (byte)Math.Min(255, barColour.R + 40), (byte)Math.Min(255, barColour.G + 40), (byte)Math.Min(255, barColour.B + 40)), 0),
                new(Color.FromArgb(alpha, barColour.R, barColour.G, barColour.B), .5),
                new(Color.FromArgb(fade, barColour.R, barColour.G, barColour.B), 1) }, 90),
            _ => new LinearGradientBrush(Color.FromArgb(alpha, barColour.R, barColour.G, barColour.B), Color.FromArgb(fade, barColour.R, barColour.G, barColour.B), 0) };
        // The fill spans all six columns and is scaled by portion clamped to 0..1; a width of 320
        // at 0.5 gives 159.
        row.Children.Add(new Border { Uid = "row-fill", Background = fill, CornerRadius = new CornerRadius(m.RoundedBars ? 12 : 2),
            Width = (m.Width - 2) * Math.Clamp(portion, 0, 1), HorizontalAlignment = HorizontalAlignment.Left }); Grid.SetColumnSpan((UIElement)row.Children[^1], 6);
        // The icon is 78% of row height, capped at 31; a row of 24 gives 19.
        var icon = Math.Min(31.0, Math.Round(m.RowHeight * .78)); var hasIcon = m.ShowClassIcon && classIcon != null;
        if (hasIcon) row.Children.Add(new System.Windows.Controls.Image { Source = classIcon, Width = icon, Height = icon, Margin = new Thickness(4, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Opacity = m.IconOpacity / 100.0 });
        // Each text block is tagged with the field name held in this local, which is updated
        // before each RowText call.
        var current = "name";
        TextBlock RowText(string text, int column, Color foreground, double size, FontWeight weight, Thickness margin) {
            var block = new TextBlock { Text = text, Foreground = new SolidColorBrush(foreground), FontSize = size,
                FontWeight = weight, Margin = margin, VerticalAlignment = VerticalAlignment.Center, Tag = current };
            Grid.SetColumn(block, column); row.Children.Add(block);
            return block;
        }
        var numberWeight = m.BoldNumbers ? FontWeights.SemiBold : FontWeights.Normal;
        // A light panel theme needs dark row text.
        var rowPanel = ((SolidColorBrush)Themes.Brush("Panel")).Color;
        // Only the panel's red channel decides whether the theme counts as light.
        var lightPanel = rowPanel.R > 200;
        var plainText = lightPanel ? ((SolidColorBrush)Themes.Brush("Ink")).Color : Color.FromArgb(240, 255, 255, 255);
        var plainFaint = lightPanel ? ((SolidColorBrush)Themes.Brush("Faint")).Color : Color.FromArgb(199, 255, 255, 255);
        var ownBar = own && m.OwnColorBar;
        // Rec. 601 luma of the own colour. Above 0.6, the name on the own-coloured bar turns dark
        // navy; otherwise it is white.
        var darkBarBrightness = (0.299 * sourceColour.R + 0.587 * sourceColour.G + 0.114 * sourceColour.B) / 255;
        var ownNameColour = !ownBar ? sourceColour
            : darkBarBrightness > .6 ? Color.FromRgb(21, 24, 44) : Colors.White;
        // The left margin clears the icon plus 8 px, or 6 px when there is no icon.
        var name = RowText(nickname, 0, own ? ownNameColour : plainText, own ? Math.Max(m.NameFontSize, m.FontSize) : m.FontSize, FontWeight.FromOpenTypeWeight(m.FontWeight), new Thickness(hasIcon ? icon + 8 : 6, 0, 0, 0));
        if (own && m.ShowMyEffect && !ownBar) NameEffect(name, m.NameEffect, sourceColour, m.EffectBrightness);
        if (m.FontFamily.Length > 0) TextElement.SetFontFamily(row, new FontFamily(m.FontFamily));
        TextOptions.SetTextRenderingMode(row, m.Smoothing switch { "sharp" => System.Windows.Media.TextRenderingMode.Aliased,
            "clear" => System.Windows.Media.TextRenderingMode.ClearType, _ => System.Windows.Media.TextRenderingMode.Grayscale });
        TextOptions.SetTextFormattingMode(row, m.Smoothing == "clear" ? TextFormattingMode.Display : TextFormattingMode.Ideal);
        // Own-row numbers use the larger of the name and base font sizes.
        current = "damage"; var numberSize = own ? Math.Max(m.NameFontSize, m.FontSize) : m.FontSize;
        if (m.ShowDamage) RowText(MeterNumber(m, damage), 1, DpsTab.TryColor(m.DamageColor) ?? plainFaint, numberSize - 1, numberWeight, new Thickness(8, 0, 0, 0));
        current = "dps"; if (m.ShowDps) RowText(Lang.L("dpsPerSecond", MeterNumber(m, (long)damagePerSecond)), 2, DpsTab.TryColor(m.DpsColor) ?? plainText, numberSize, numberWeight, new Thickness(8, 0, 0, 0));
        // A null HPS or heal total compares false, so these columns appear only when some healing
        // value is positive.
        current = "hps"; if (showHps && (hps > 0 || healTotal > 0)) RowText(ShortHeal((long)hps.GetValueOrDefault()), 3, Color.FromRgb(127, 227, 154), numberSize - 1, numberWeight, new Thickness(8, 0, 0, 0));
        current = "healing"; if (showHealing && (hps > 0 || healTotal > 0)) RowText(ShortHeal(healTotal.GetValueOrDefault()), 4, Color.FromRgb(127, 227, 154), numberSize - 1, numberWeight, new Thickness(8, 0, 0, 0));
        // The share is printed with one decimal and a percent sign, so it is expected already in
        // percent units.
        current = "share"; if (m.ShowShare) RowText($"{share.ToString("0.0", Lang.Culture)}%", 5, DpsTab.TryColor(m.ShareColor) ?? plainFaint, numberSize - 1, FontWeights.Normal, new Thickness(8, 0, 8, 0));
        // Fitting runs after every column is added, so the name is sized against the other
        // columns.
        FitRowName(row, name, m.Width);
        // Give the rounded fill a transparent outer corner without changing row geometry.
        var cap = new Border { Height = m.RowHeight, Margin = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(OverlayContentInset), ClipToBounds = true };
        cap.Child = row;
        return cap;
    }

}
