/*
 * Lays out the overlay header, boss panel and DPS summary for either the idle state or a live
 * fight, widens the meter so DPS rows fit, and renders an appearance preview to a bitmap.
 * ApplyApprovedLayout sets grid positions, sizes and visibilities, then hands off to
 * ApplyOverlayVisualLayout and ApplyCleanupBossControls. Because ApplyCleanupBossControls runs
 * after it, its fight-mode visibilities override the ones set here. RenderSettingsPreview
 * overwrites the live settings and state fields with a copy of the given settings plus fixed
 * sample data, then draws, measures and captures Card.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AionDropTracker;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    private void ApplyApprovedLayout(DpsState fight, bool idle)
    {
        PersonalDpsButton.Background = OverlayBrush("#665B3CC2");
        if (!OwnMeterTabs)
        {
            PersonalDpsButton.ToolTip = Lang.L(_settings.ShowOtherPlayers ? "overlayPartyDps" : "overlayPersonalDps");
            PersonalDpsGlyph.Text = _settings.ShowOtherPlayers ? "\uE902" : "\uE77B";
        }
        BrandLine.Visibility = Visibility.Collapsed;

        // One physical pixel in device-independent units, so at a 1.5 DPI scale this is about
        // 0.667 and the strip and pets gaps stay exactly one device pixel wide.
        var pixel = 1d / VisualTreeHelper.GetDpi(this).DpiScaleY;
        CubeStrip.Margin = new(0, 0, 0, pixel);
        PetsPanel.Margin = new(0, pixel, 0, 0);
        // The header gets a 6-unit top inset only when the cube strip above it is hidden.
        HeaderGrid.Margin = new(0, CubeStrip.Visibility == Visibility.Visible ? 0 : 6, 0, 0);
        Grid.SetRow(TargetHeaderSurface, 0);
        Grid.SetRowSpan(TargetHeaderSurface, 5);
        HeaderGlow.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        // Row 0 collapses to zero height when idle and is 24 units tall during a fight.
        HeaderGrid.RowDefinitions[0].Height = idle ? new(0) : new(24);

        // Below 480 wide, the summary numbers drop to row 1, span both columns and get a 4-unit
        // top gap. Otherwise they sit in row 0, column 1, with 18 units to the right of the DPS
        // value.
        var narrow = _settings.Meter.Width < 480;
        Grid.SetRow(SummaryNumbers, narrow ? 1 : 0);
        Grid.SetColumn(SummaryNumbers, narrow ? 0 : 1);
        Grid.SetColumnSpan(SummaryNumbers, narrow ? 2 : 1);
        SummaryNumbers.Margin = new(0, narrow ? 4 : 0, 0, 0);
        SummaryDps.Margin = new(0, 0, narrow ? 0 : 18, 0);
        _ = SummaryPanel.Visibility;

        HeaderGrid.Visibility = Visibility.Visible;
        Grid.SetRow(TargetText, 1);
        Grid.SetColumnSpan(TargetText, idle ? 1 : 2);
        Grid.SetRow(TargetPortrait, 1);
        Grid.SetRow(HpHeader, 4);
        Grid.SetRow(Controls, idle ? 1 : 0);
        Grid.SetRow(LockButton, idle ? 1 : 0);
        // When idle the name is capped at meter width minus 200, floored at 60: width 240 gives
        // 60, width 400 gives 200.
        TargetText.MaxWidth = idle ? Math.Max(60, _settings.Meter.Width - 200) : double.PositiveInfinity;
        TargetHeaderSurface.Visibility = idle ? Visibility.Hidden : Visibility.Visible;
        TargetText.HorizontalAlignment = HorizontalAlignment.Left;
        // Idle size is the configured name size, or 15 when that is zero or less, never below 10.
        // In a fight the size is fixed at 16.
        TargetText.FontSize = idle
            ? Math.Max(10, _settings.Meter.NameFontSize > 0 ? _settings.Meter.NameFontSize : 15)
            : 16;
        TargetText.FontFamily = new FontFamily(_settings.Meter.FontFamily.Length > 0 ? _settings.Meter.FontFamily : "Bahnschrift");
        StatusDot.Visibility = Visibility.Collapsed;
        var fightPanel = !idle && fight?.Target is not null;
        HpHeader.Visibility = fightPanel ? Visibility.Visible : Visibility.Collapsed;
        SegmentPicker.Visibility = GroupFilterButton.Visibility = Visibility.Collapsed;
        FightTimerText.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        HpNumbersText.Visibility = fightPanel && _settings.Showing("element-hp") ? Visibility.Visible : Visibility.Collapsed;
        HpText.Visibility = fightPanel && _settings.Showing("element-hp") ? Visibility.Visible : Visibility.Collapsed;
        // The track also needs a percentage, because the fill width further down is computed from
        // it.
        HpTrack.Visibility = fightPanel && _settings.Showing("element-hp") && fight?.Target?.HpPct is not null
            ? Visibility.Visible : Visibility.Collapsed;
        ApplyBossHpBarLayout();

        // When idle, the right margin goes negative by the width column 2 had on the last layout
        // pass, letting the server line extend into that column.
        ServerLine.Margin = new(0, 1,
            4d - (idle ? HeaderGrid.ColumnDefinitions[2].ActualWidth : 0), 0);
        CurrencyRow.Margin = new(0, 3, idle ? 4 : 8, 3);
        // When idle or with no fight, the icon comes from the own player's class name, or else
        // from the job number in groups of four: 5–8 gives gladiator, 13–16 gives ranger.
        // Unmatched jobs give null and the portrait is collapsed below. During a fight the boss
        // icon is used instead.
        TargetPortrait.Source = idle || fight is null
            ? ClassIcons?.ClassOf(_serviceState?.Players.FirstOrDefault(p => p.IsSelf)?.ClassName
                ?? (_combat.Job switch
                {
                    5 or 6 or 7 or 8 => "gladiator",
                    9 or 10 or 11 or 12 => "templar",
                    13 or 14 or 15 or 16 => "ranger",
                    17 or 18 or 19 or 20 => "assassin",
                    21 or 22 or 23 or 24 => "elementalist",
                    25 or 26 or 27 or 28 => "sorcerer",
                    29 or 30 or 31 or 32 => "cleric",
                    33 or 34 or 35 or 36 => "chanter",
                    _ => null
                }))
            : EventIcons.Get("RaidBossRed", "ev");
        TargetPortrait.Visibility = TargetPortrait.Source is null ? Visibility.Collapsed : Visibility.Visible;
        // Negative durations show as 00:00, and 125.4 seconds shows as 02:05. The mm part drops
        // hours, so 3700 seconds shows as 01:40.
        FightTimerText.Text = fight is null
            ? ""
            : Lang.L("bossFightTime", TimeSpan.FromSeconds(Math.Max(0, fight.DurationSec)).ToString(@"mm\:ss"));
        ShugoKeysIcon.Source = EventIcons.For("shugo");
        ShugoKeysIcon.Visibility = ShugoKeysText.Visibility = (idle && _settings.ShowShugoKeys)
            ? Visibility.Visible : Visibility.Collapsed;
        NetBars.Visibility = (idle && _settings.ShowNetworkBars) ? Visibility.Visible : Visibility.Collapsed;
        // Bars are redrawn only while they are shown.
        if (NetBars.Visibility == Visibility.Visible) DrawNetworkBars();
        ShugoKeysText.Text = ResourceValues?.ShugoKeys?.Current is { } shugoKeys
            ? shugoKeys.ToString("N0", Lang.Culture)
            : "—";
        FieldBossIcon.Source = EventIcons.Get("RaidBossRed", "ev");
        TargetPortrait.Width = TargetPortrait.Height = idle ? 22 : 30;
        HeaderGrid.RowDefinitions[1].MinHeight = idle ? 34 : 0;
        // With no portrait, column 0 shrinks to 3 units and the name margin below grows to 6 to
        // keep the text off the edge.
        HeaderGrid.ColumnDefinitions[0].Width = TargetPortrait.Source is null
            ? new(3) : new(idle ? 30 : 44);
        TargetText.Margin = new(TargetPortrait.Source is null ? 6 : 0, 1, 3, 1);
        HeaderGrid.ColumnDefinitions[2].Width = idle ? GridLength.Auto : new(140);

        // Fill width is the meter width minus 18, times the percentage clamped to 0–100. For
        // example, width 400 at 30.4% gives 382 × 0.304 ≈ 116.1.
        if (fight?.Target?.HpPct is { } pct)
            HpFill.Width = Math.Max(0, _settings.Meter.Width - 18) * Math.Clamp(pct, 0, 100) / 100d;
        else
            HpFill.Width = 0;
        HpText.Text = fight?.Target?.HpPct is { } value
            ? value.ToString("0.#", Lang.Culture) + "%"
            : "—";
        HpTrack.ToolTip = fight?.Target?.MaxHp is null
            ? Lang.L("bossHpUnavailable")
            : null;

        // ApplyCleanupBossControls must stay after the visibility settings above, since in a fight
        // it replaces them.
        ApplyOverlayVisualLayout(fight, idle);
        ApplyCleanupBossControls(fight, idle);
        ApplyOpacity();
        ClampApprovedPosition();
    }

    /// <summary>
    /// Only ever widens the meter, to the width its widest visible DPS row needs. It does nothing
    /// when there is no state or the DPS view is hidden.
    /// </summary>
    private void EnsureCleanupCombatWidth(DpsState state)
    {
        if (state is null || !_settings.Showing("dps")) return;
        var meter = _settings.Meter;
        var width = meter.Width;
        // Own rows are measured, plus other players' rows when those are shown, up to DpsRows
        // clamped to 1–10.
        foreach (var row in state.Players
            .Where(p => Mine(p) || _settings.ShowOtherPlayers).Take(Math.Clamp(_settings.DpsRows, 1, 10)))
        {
            var percent = state.TotalDamage > 0 ? row.Damage * 100d / state.TotalDamage : 0;
            // Builds a throwaway row through CombatRow just to measure its text. The casts expect
            // a Decorator that wraps a Grid.
            var grid = (Grid)((Decorator)CombatRow(meter, "Player", row.Dps, percent, .5, row.Damage, DpsTab.ClassBrush(row.ClassName), Mine(row), null, row.Hps, row.HealTotal, _settings.ShowHealerHps, _settings.ShowTotalHealing)).Child;
            var fields = 0d;
            // Text in columns after 0 are the value fields, each measured at unbounded size to get
            // its natural width.
            foreach (var text in grid.Children.OfType<TextBlock>().Where(t => Grid.GetColumn(t) > 0))
            {
                text.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                fields += text.DesiredSize.Width;
            }
            var nameSize = Mine(row) ? Math.Max(meter.NameFontSize, meter.FontSize) : meter.FontSize;
            // Space kept for the name is the larger of 60 and four times the font size, plus 2.7×
            // the size when CP is shown, plus the icon (78% of row height, at most 31, plus 8) or
            // 6. With font 14, row height 30, icon on and CP off, that is 60 + 23 + 8 = 91.
            var minimum = Math.Max(60, nameSize * 4)
                + (_settings.ShowPartyCp ? nameSize * 2.7 : 0)
                + (meter.ShowClassIcon ? Math.Min(31, Math.Round(meter.RowHeight * .78)) + 8 : 6);
            width = Math.Max(width, fields + minimum + 4);
        }
        // The target is capped at 800 and at the work-area width minus 24 divided by
        // AttachmentScale, then rounded up.
        var maximumWidth = (int)Math.Ceiling(Math.Min(800, Math.Min(
            (OverlayWorkArea().Width - 24) / AttachmentScale, width)));
        if (maximumWidth <= meter.Width) return;
        // Grown widths are floored at 280.
        meter.Width = Math.Max(280, maximumWidth);
        Card.Width = meter.Width;
        // A user-chosen full size must be raised to the new minimum and reapplied.
        if (_fullSizeUserSet)
        {
            MinWidth = MinimumFullWidth();
            Width = Math.Max(Width, MinWidth);
            ApplyFullCardSize(Width, Height);
        }
    }

    /// <summary>
    /// Limits the name to the width left after the value columns, its own margins and 2 more units,
    /// never below 0, and trims overflow with an ellipsis.
    /// </summary>
    private static void FitRowName(Grid row, TextBlock name, double width)
    {
        var fields = 0d;
        foreach (var text in row.Children.OfType<TextBlock>().Where(text => Grid.GetColumn(text) > 0))
        {
            text.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            fields += text.DesiredSize.Width;
        }
        name.MaxWidth = Math.Max(0, width - fields - name.Margin.Left - name.Margin.Right - 2);
        name.ClipToBounds = true;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
    }

    private void ApplyCleanupBossControls(DpsState fight, bool idle)
    {
        // Idle layouts keep what ApplyApprovedLayout set.
        if (idle) return;
        // The boss panel needs both the setting and a current target. Each part inside it is
        // further gated by its own meter flag.
        var hasBoss = _settings.ShowBossPanel && fight?.Target is not null;
        var meter = _settings.Meter;
        TargetHeaderSurface.Visibility = hasBoss ? Visibility.Visible : Visibility.Collapsed;
        TargetText.Visibility = hasBoss && meter.BossName && _settings.Showing("element-name") ? Visibility.Visible : Visibility.Collapsed;
        TargetPortrait.Visibility = hasBoss && meter.BossIcon && TargetPortrait.Source is not null ? Visibility.Visible : Visibility.Collapsed;
        // The resource bar belongs to the boss and must not survive with it.
        HpHeader.Visibility = hasBoss ? Visibility.Visible : Visibility.Collapsed;
        HpNumbersText.Visibility = hasBoss && _settings.Showing("element-hp") && meter.BossHpNumbers ? Visibility.Visible : Visibility.Collapsed;
        HpText.Visibility = hasBoss && _settings.Showing("element-hp") && meter.BossHpPercent ? Visibility.Visible : Visibility.Collapsed;
        HpTrack.Visibility = hasBoss && _settings.Showing("element-hp") && fight?.Target?.HpPct is not null ? Visibility.Visible : Visibility.Collapsed;
        ApplyBossHpBarLayout();
        FightTimerText.Visibility = hasBoss && meter.BossFightTime ? Visibility.Visible : Visibility.Collapsed;
    }

    // Redraws the window content for the isolated appearance dialog.
    internal BitmapSource RenderSettingsPreview(OverlaySettings source, bool idle, bool pointerInside,
        string? ownName, string? ownClass)
    {
        // This call replaces the window's settings and state, so it is refused on a normal
        // overlay.
        if (!_isSettingsPreview)
            throw new InvalidOperationException("Only the isolated settings renderer can draw a preview");
        // Round-tripping through JSON gives a separate object graph, so the preview never shares
        // nested objects with the caller's settings.
        var copy = JsonSerializer.Deserialize<OverlaySettings>(
            JsonSerializer.Serialize(source, AppearanceConfig.Json), AppearanceConfig.Json)!;
        // Writable properties are copied onto the existing settings instance rather than replacing
        // it, so code holding _settings sees the preview values.
        foreach (var property in typeof(OverlaySettings).GetProperties()
            .Where(p => p.CanWrite))
            property.SetValue(_settings, property.GetValue(copy));
        // Panel size, scale and game-only display are reset so the card renders at its natural
        // size.
        _settings.PanelWidth = _settings.PanelHeight = 0;
        _settings.Scale = 100;
        _settings.OnlyOverGame = false;
        _fullSizeUserSet = false;
        _stream = true;
        _hover = pointerInside;
        _settingsPreviewPower = new(85_600, CombatPowerStatus.Live, DateTime.UtcNow);
        OwnServer = 2302;
        AetherEnergy = 20;
        ResourceValues = new()
        {
            AetherBase = 15,
            AetherExtra = 5,
            ShugoKeys = new(18)
        };
        HiddenCubeKeyCount = 7;
        NetworkLatency = new(57, DateTime.UtcNow, LatencySource.MatchedGameTimestamp, 1);
        var name = string.IsNullOrWhiteSpace(ownName) ? Lang.L("samplePlayer") : ownName;
        var cls = ownClass ?? "ranger";
        // Job 13 falls in the ranger group of the class switch, matching the default class.
        _combat = new(name, 13, 0, 0, 0, 0, DateTime.MinValue);
        _serviceHealthy = true;
        // Past fights and segments are cleared so only the sample state is drawn.
        _lastFight = _segmentHistoryState = _segmentRunState = _lastBoss = null;
        _fightEndedAt = null;
        // Idle previews have no service state. Otherwise there is a sample boss and ten players:
        // index 0 is the own player with the given name and class, and index 4 is a healer. Damage
        // and DPS are divided by i + 1, so rows come out in falling order, for example 426,400
        // then 213,200.
        _serviceState = idle ? null : new(
            "settings-preview", true, null, 108,
            new(Lang.L("osSampleBoss"), 2_701_528, true, 30.4,
                15_504_000, false, false, 4_713_216),
            1_483_301, Enumerable.Range(0, 10).Select(i =>
            {
                var id = (long)(16_450 + i);
                var peerName = i == 0 ? name : new[]
                    { "Kaelith", "Mireya", "Torvald", "Seraphine", "Ashka",
                        "Brannoc", "Liora", "Varek", "Nyssa" }[i - 1];
                return new DpsPlayer(id, peerName, 13,
                    i == 0 ? cls : i == 4 ? "cleric" : "gladiator",
                    i == 0, false,
                    (long)(426_400 / (i + 1)), 3_948.1 / (i + 1),
                    .4 / (i + 1), 140, .31, 5_120,
                    null, i == 0 ? 85_600L : 73_400L + i * 100, 0L,
                    i == 4 ? 46_980L : 0L, i == 4 ? 435 : 0, null, true);
            }).ToArray());
        TargetText.Visibility = Visibility.Visible;
        DrawNow();
        Card.Width = _settings.Meter.Width;
        // Card is measured and arranged by hand at the meter width with unbounded height, so its
        // actual size is valid before capture. Height is floored at 1.
        Card.Measure(new(Card.Width, double.PositiveInfinity));
        Card.Arrange(new(0, 0, Card.Width, Math.Max(1, Card.DesiredSize.Height)));
        Card.UpdateLayout();
        if (idle) AlignIdleGlyphBaselines();
        // At 96 DPI one bitmap pixel equals one layout unit, and both sides are at least 1 pixel.
        var image = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(Card.ActualWidth)),
            Math.Max(1, (int)Math.Ceiling(Card.ActualHeight)),
            96, 96, PixelFormats.Pbgra32);
        image.Render(Card);
        // Freezing makes the bitmap read-only and usable from other threads.
        image.Freeze();
        return image;
    }

}
