/*
 * Lays out the overlay card's header, boss HP row and combat rows for the idle and in-fight
 * states, widens the meter when player rows would not fit, and renders a settings preview to a
 * bitmap. ApplyApprovedLayout sets header grid rows, margins and visibilities from the settings
 * and the current fight, then hands off to ApplyCleanupBossControls, which in fight mode narrows
 * the boss elements to the per-element meter switches. EnsureCleanupCombatWidth and FitRowName
 * both measure the text blocks past column 0 of a combat row to learn how much room the name has.
 * RenderSettingsPreview copies settings into this window, fills it with fixed sample state, draws,
 * and returns a frozen image; it throws unless the window is flagged as the preview renderer.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Picks between the idle layout (compact header with own class portrait, Shugo keys and
    /// network bars) and the fight layout (boss portrait, timer and HP row). The calls at the end
    /// run after these settings, so what they set wins; ApplyCleanupBossControls, for instance,
    /// recomputes TargetHeaderSurface, HpHeader and the HP visibilities in fight mode.
    /// </summary>
    private void ApplyApprovedLayout(DpsState? fight, bool idle)
    {
        PersonalDpsButton.Background = OverlayBrush("#665B3CC2");
        if (!OwnMeterTabs)
        {
            PersonalDpsButton.ToolTip = Lang.L(_settings.ShowOtherPlayers ? "overlayPartyDps" : "overlayPersonalDps");
            PersonalDpsGlyph.Text = _settings.ShowOtherPlayers ? "\uE902" : "\uE77B";
        }
        BrandLine.Visibility = Visibility.Collapsed;
        double divider = 1;
        // Converts one device pixel into device-independent units using the vertical DPI scale, so
        // the gap stays one physical pixel; at 150% scaling that is 1 / 1.5 ≈ 0.67.
        double dividerAttachmentPx = divider / VisualTreeHelper.GetDpi(this).DpiScaleY;
        CubeStrip.Margin = new Thickness(0, 0, 0, dividerAttachmentPx);
        PetsPanel.Margin = new Thickness(0, dividerAttachmentPx, 0, 0);
        // Without the cube strip the header gets a 6 unit top gap instead of sitting flush.
        HeaderGrid.Margin = new Thickness(0, CubeStrip.Visibility == Visibility.Visible ? 0 : 6, 0, 0);
        Grid.SetRow(TargetHeaderSurface, 0);
        Grid.SetRowSpan(TargetHeaderSurface, 5);
        HeaderGlow.Visibility = idle ? Visibility.Visible : Visibility.Collapsed;
        HeaderGrid.RowDefinitions[0].Height = idle ? new GridLength(0) : new GridLength(24);
        // Below 480 units of meter width the summary numbers drop to row 1 and span both columns;
        // a 400-wide meter gives row 1, column 0, span 2 and a 4 unit top margin.
        bool compactStats = _settings.Meter.Width < 480;
        Grid.SetRow(SummaryNumbers, compactStats ? 1 : 0);
        Grid.SetColumn(SummaryNumbers, compactStats ? 0 : 1);
        Grid.SetColumnSpan(SummaryNumbers, compactStats ? 2 : 1);
        SummaryNumbers.Margin = new Thickness(0, compactStats ? 4 : 0, 0, 0);
        SummaryDps.Margin = new Thickness(0, 0, compactStats ? 0 : 18, 0);
        _ = SummaryPanel.Visibility;
        HeaderGrid.Visibility = Visibility.Visible;
        Grid.SetRow(TargetText, 1);
        Grid.SetColumnSpan(TargetText, idle ? 1 : 2);
        Grid.SetRow(TargetPortrait, 1);
        Grid.SetRow(HpHeader, 4);
        Grid.SetRow(Controls, idle ? 1 : 0);
        Grid.SetRow(LockButton, idle ? 1 : 0);
        // In idle mode the name is capped at meter width minus 200, floored at 60; a 240-wide
        // meter gives 60, a 500-wide meter gives 300.
        TargetText.MaxWidth = idle ? Math.Max(60, _settings.Meter.Width - 200) : double.PositiveInfinity;
        TargetHeaderSurface.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        TargetText.HorizontalAlignment = HorizontalAlignment.Left;
        // Idle name size uses the meter's name font size when positive, else 15, with a floor of
        // 10; fight mode is fixed at 16.
        TargetText.FontSize = idle ? Math.Max(10, _settings.Meter.NameFontSize > 0 ? _settings.Meter.NameFontSize : 15) : 16;
        TargetText.FontFamily = new FontFamily(_settings.Meter.FontFamily.Length > 0 ? _settings.Meter.FontFamily : "Bahnschrift");
        StatusDot.Visibility = Visibility.Collapsed;
        // The boss HP row exists only while fighting with a target; HP text further needs the
        // element-hp switch, and the track also needs a known HP percentage.
        bool bossHpRow = !idle && fight?.Target is not null;
        HpHeader.Visibility = bossHpRow ? Visibility.Visible : Visibility.Collapsed;
        SegmentPicker.Visibility = GroupFilterButton.Visibility = Visibility.Collapsed;
        FightTimerText.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        HpNumbersText.Visibility = HpText.Visibility = bossHpRow && _settings.Showing("element-hp")
            ? Visibility.Visible : Visibility.Collapsed;
        HpTrack.Visibility = bossHpRow && _settings.Showing("element-hp") && fight?.Target?.HpPct is not null
            ? Visibility.Visible : Visibility.Collapsed;
        ApplyBossHpBarLayout();
        ServerLine.Margin = new Thickness(0, 1, idle ? 4 - HeaderGrid.ColumnDefinitions[2].ActualWidth : 4, 0);
        CurrencyRow.Margin = new Thickness(0, 3, idle ? 4 : 8, 3);
        // Idle or with no fight, the portrait is the class icon of the self player from service
        // state, else one derived from the combat job id, where each run of four ids from 5 to 36
        // maps to one class and other ids give no class. During a fight the raid boss icon is
        // used.
        TargetPortrait.Source = idle || fight is null ? ClassIcons?.ClassOf(_serviceState?.Players.FirstOrDefault(p => p.IsSelf)?.ClassName ?? _combat.Job switch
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
            }, null) : EventIcons.Get("RaidBossRed", "ev");
        // A null source collapses the portrait, and column 0 then shrinks to 3 units further down.
        TargetPortrait.Visibility = TargetPortrait.Source is null ? Visibility.Collapsed : Visibility.Visible;
        // Negative durations are clamped to zero before formatting as minutes and seconds.
        FightTimerText.Text = fight is null ? "" : Lang.L("bossFightTime", TimeSpan.FromSeconds(Math.Max(0, fight.DurationSec)).ToString(@"mm\:ss"));
        ShugoKeysIcon.Source = EventIcons.For("shugo");
        ShugoKeysIcon.Visibility = ShugoKeysText.Visibility = idle && _settings.ShowShugoKeys ? Visibility.Visible : Visibility.Collapsed;
        NetBars.Visibility = idle && _settings.ShowNetworkBars ? Visibility.Visible : Visibility.Collapsed;
        if (NetBars.Visibility == Visibility.Visible) DrawNetworkBars();
        // Missing resource values show a dash instead of a count.
        ShugoKeysText.Text = ResourceValues?.ShugoKeys?.Current?.ToString("N0", Lang.Culture) ?? "—";
        FieldBossIcon.Source = EventIcons.Get("RaidBossRed", "ev");
        TargetPortrait.Width = TargetPortrait.Height = idle ? 22 : 30;
        HeaderGrid.RowDefinitions[1].MinHeight = idle ? 34 : 0;
        HeaderGrid.ColumnDefinitions[0].Width = TargetPortrait.Source is null ? new GridLength(3) : new GridLength(idle ? 30 : 44);
        TargetText.Margin = new Thickness(TargetPortrait.Source is null ? 6 : 0, 1, 3, 1);
        HeaderGrid.ColumnDefinitions[2].Width = idle ? GridLength.Auto : new GridLength(140);
        // Fill width is the meter width less 18, scaled by the percentage clamped to 0–100; 30.4%
        // on a 418-wide meter gives 400 × 0.304 = 121.6.
        if (fight?.Target?.HpPct is double hp) HpFill.Width = Math.Max(0, _settings.Meter.Width - 18) * Math.Clamp(hp, 0, 100) / 100d;
        else HpFill.Width = 0;
        HpText.Text = fight?.Target?.HpPct is double pct ? pct.ToString("0.#", Lang.Culture) + "%" : "—";
        // The unavailable-HP tooltip is set only when the target's maximum HP is unknown.
        HpTrack.ToolTip = fight?.Target?.MaxHp is null ? Lang.L("bossHpUnavailable") : null;
        ApplyOverlayVisualLayout(fight, idle);
        ApplyCleanupBossControls(fight, idle);
        ApplyOpacity();
        ClampApprovedPosition();
    }

    /// <summary>
    /// Grows the meter width so the widest visible player row fits, building each row through
    /// CombatRow only to measure it. Counted rows are own players, or everyone when others are
    /// shown, limited to DpsRows clamped to 1–10.
    /// </summary>
    private void EnsureCleanupCombatWidth(DpsState? state)
    {
        if (state is null || !_settings.Showing("dps")) return;
        var s = _settings.Meter;
        double neededWidth = s.Width;
        foreach (var p in state.Players.Where(p => Mine(p) || _settings.ShowOtherPlayers)
                                       .Take(Math.Clamp(_settings.DpsRows, 1, 10)))
        {
            // Share is damage as a percent of total, and 0 when total damage is 0 so there is no
            // division by zero.
            double share = state.TotalDamage > 0 ? p.Damage * 100d / state.TotalDamage : 0;
            var row = (Grid)CombatRow(s, "Player", p.Dps, share, .5, p.Damage, DpsTab.ClassBrush(p.ClassName),
                Mine(p), null, p.Hps, p.HealTotal, _settings.ShowHealerHps, _settings.ShowTotalHealing)!.Child;
            double fixedNumberWidth = 0;
            foreach (var number in row.Children.OfType<TextBlock>()
                .Where(t => Grid.GetColumn(t) > 0))
            {
                number.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                fixedNumberWidth += number.DesiredSize.Width;
            }
            double nameFont = Mine(p) ? Math.Max(s.NameFontSize, s.FontSize) : s.FontSize;
            // Name area estimate: four times the font size with a 60 floor, plus room for combat
            // power when shown, plus the class icon (row height × 0.78 rounded, capped at 31, plus
            // 8) or a 6 unit gap. Font 14, row height 30, icon and CP on: 60 + 37.8 + 31 = 128.8.
            double textWidth = Math.Max(60, nameFont * 4)
                + (_settings.ShowPartyCp ? nameFont * 2.7 : 0)
                + (s.ShowClassIcon ? Math.Min(31, Math.Round(s.RowHeight * .78)) + 8 : 6);
            neededWidth = Math.Max(neededWidth, fixedNumberWidth + textWidth + 4);
        }
        // The target is capped at 800 and at the work area width less 24 divided by the attachment
        // scale, then rounded up.
        int requiredWidth = (int)Math.Ceiling(Math.Min(800,
            Math.Min((OverlayWorkArea().Width - 24) / AttachmentScale, neededWidth)));
        // The meter only widens here; a smaller requirement leaves the current width alone.
        if (requiredWidth <= s.Width) return;
        s.Width = Math.Max(280, requiredWidth);
        Card.Width = s.Width;
        // When the user set a full size, the window's minimum and size are recomputed so the wider
        // card still fits.
        if (_fullSizeUserSet)
        {
            MinWidth = MinimumFullWidth();
            Width = Math.Max(Width, MinWidth);
            ApplyFullCardSize(Width, Height);
        }
    }

    /// <summary>
    /// Caps the name so it ends before the numeric columns: width minus the summed desired widths
    /// of text past column 0, minus the name's margins and 2, never negative. Width 300, numbers
    /// 180, margins 4 and 4 give 110; overflow is cut with an ellipsis.
    /// </summary>
    private static void FitRowName(Grid row, TextBlock name, double width)
    {
        double right = 0;
        foreach (var number in row.Children.OfType<TextBlock>()
            .Where(text => Grid.GetColumn(text) > 0))
        {
            number.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            right += number.DesiredSize.Width;
        }
        name.MaxWidth = Math.Max(0, width - right - name.Margin.Left - name.Margin.Right - 2);
        name.ClipToBounds = true;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
    }

    /// <summary>
    /// Fight-only refinement: the boss panel shows only when enabled and a target exists, and each
    /// boss element then also follows its own meter switch. Idle mode returns at once, keeping
    /// ApplyApprovedLayout's choices.
    /// </summary>
    private void ApplyCleanupBossControls(DpsState? fight, bool idle)
    {
        if (idle) return;
        bool hasBoss = _settings.ShowBossPanel && fight?.Target is not null;
        var s = _settings.Meter;
        TargetHeaderSurface.Visibility = hasBoss ? Visibility.Visible : Visibility.Collapsed;
        TargetText.Visibility = hasBoss && s.BossName && _settings.Showing("element-name")
            ? Visibility.Visible : Visibility.Collapsed;
        TargetPortrait.Visibility = hasBoss && s.BossIcon && TargetPortrait.Source is not null
            ? Visibility.Visible : Visibility.Collapsed;
        HpHeader.Visibility = hasBoss ? Visibility.Visible : Visibility.Collapsed;
        HpNumbersText.Visibility = hasBoss && _settings.Showing("element-hp") && s.BossHpNumbers
            ? Visibility.Visible : Visibility.Collapsed;
        HpText.Visibility = hasBoss && _settings.Showing("element-hp") && s.BossHpPercent
            ? Visibility.Visible : Visibility.Collapsed;
        HpTrack.Visibility = hasBoss && _settings.Showing("element-hp") && fight?.Target?.HpPct is not null
            ? Visibility.Visible : Visibility.Collapsed;
        // Called again because the HP visibilities above may differ from those set in
        // ApplyApprovedLayout.
        ApplyBossHpBarLayout();
        FightTimerText.Visibility = hasBoss && s.BossFightTime ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Draws the card with the given settings and fixed sample data into a 96 DPI bitmap. It
    /// overwrites this window's settings and state, which is why a window not flagged as the
    /// preview renderer gets an exception.
    /// </summary>
    internal BitmapSource RenderSettingsPreview(OverlaySettings source, bool idle, bool pointerInside,
        string? ownName = null,
        string? ownClass = null)
    {
        if (!_isSettingsPreview)
            throw new InvalidOperationException("Only the isolated settings renderer can draw a preview");
        // A JSON round trip yields a separate copy of the source, so the property copy below
        // shares no objects with the caller's settings.
        var preview = JsonSerializer.Deserialize<OverlaySettings>(
            JsonSerializer.Serialize(source, AppearanceConfig.Json), AppearanceConfig.Json)!;
        // Each writable property of the copy is assigned onto the existing settings object, so
        // references to that object stay valid.
        foreach (var property in typeof(OverlaySettings).GetProperties().Where(p => p.CanWrite))
            property.SetValue(_settings, property.GetValue(preview));
        // Panel size, scale, the game-only flag and the user full size are reset so the preview
        // uses the meter's own size.
        _settings.PanelWidth = _settings.PanelHeight = 0;
        _settings.Scale = 100; _settings.OnlyOverGame = false; _fullSizeUserSet = false;
        _stream = true; _hover = pointerInside;
        _settingsPreviewPower = new OwnCombatPowerValue(85600, CombatPowerStatus.Live, DateTime.UtcNow);
        OwnServer = 2302;
        AetherEnergy = 20;
        ResourceValues = new CharacterResources
        {
            AetherBase = 15, AetherExtra = 5,
            ShugoKeys = new ResourceCount(18, null, null)
        };
        HiddenCubeKeyCount = 7;
        NetworkLatency = new LatencyReading(57, DateTime.UtcNow, LatencySource.MatchedGameTimestamp, 1);
        string name = string.IsNullOrWhiteSpace(ownName) ? Lang.L("samplePlayer") : ownName;
        string cls = ownClass ?? "ranger";
        // Job 13 falls in the id range that the idle portrait maps to ranger.
        _combat = new AionDropTracker.Services.Packets.PacketDecoder.CombatView(name, 13, 0, 0, 0,
            0, DateTime.MinValue);
        _serviceHealthy = true;
        _fightEndedAt = null;
        _lastFight = _lastBoss = _segmentRunState = _segmentHistoryState = null;
        // Idle previews have no service state; fight previews get a sample boss target and ten
        // players.
        _serviceState = idle ? null : new DpsState("settings-preview", true, null, 108,
            new DpsTarget(Lang.L("osSampleBoss"), 2701528, true, 30.4, 15504000, false, false, 4713216),
            1483301, Enumerable.Range(0, 10).Select(i =>
            {
                // Player 0 is self with the given name and class, player 4 is a cleric with
                // healing, the rest are gladiators. Damage, DPS and share fall off as 1/(i+1), so
                // player 1 has 213200 damage.
                long id = 16450 + i;
                string n = i == 0 ? name : new[] { "Kaelith", "Mireya", "Torvald", "Seraphine",
                    "Ashka", "Brannoc", "Liora", "Varek", "Nyssa" }[i - 1];
                int? level = 13;
                string? klass = i == 0 ? cls : i == 4 ? "cleric" : "gladiator";
                bool isSelf = i == 0, companion = false;
                long damage = 426400 / (i + 1), magic = 0, healing = i == 4 ? 46980 : 0;
                double dps = 3948.1 / (i + 1), heal = i == 4 ? 435 : 0, share = .4 / (i + 1);
                long share1 = 140; double? critical = .31; long max = 5120;
                long? power = i == 0 ? 85600 : 73400 + (i * 100);
                bool hits = true; long? kills = null; double? deaths = null; int? stigma = null;
                return new DpsPlayer(id, n, level, klass, isSelf, companion, damage, dps, share, share1, critical,
                    max, null, power, magic, healing, heal, null, hits, kills, deaths, stigma);
            }).ToArray());
        TargetText.Visibility = Visibility.Visible;
        DrawNow();
        Card.Width = _settings.Meter.Width;
        // Measure and arrange run before rendering so ActualWidth and ActualHeight are set; height
        // is floored at 1.
        Card.Measure(new Size(Card.Width, double.PositiveInfinity));
        Card.Arrange(new Rect(0, 0, Card.Width, Math.Max(1, Card.DesiredSize.Height)));
        Card.UpdateLayout();
        if (idle) AlignIdleGlyphBaselines();
        // Dimensions are rounded up and kept at least 1 pixel, as a zero-sized RenderTargetBitmap
        // is not allowed.
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(Card.ActualWidth)),
            Math.Max(1, (int)Math.Ceiling(Card.ActualHeight)),
            96, 96, PixelFormats.Pbgra32);
        // Freezing makes the bitmap read-only so it can be used from other threads.
        bitmap.Render(Card); bitmap.Freeze();
        return bitmap;
    }
}
