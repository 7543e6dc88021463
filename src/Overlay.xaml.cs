/*
 * Rebuilds the overlay header on each refresh. It switches the header grid between idle and fight
 * arrangements and sizes and aligns the idle resource readouts. It fills the combat power, key
 * count, aether and field boss timer texts. In idle mode it measures the currency row and target
 * text and widens the meter card when they would not fit. It reads settings and window fields,
 * stores _idleInfoMinimumWidth for other layout code, and finishes with ApplyHoverHeader.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using AionDropTracker.Services;
using System.Windows.Media.Animation;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    private void ApplyOverlayVisualLayout(DpsState? fight, bool idle)
    {
        // Unless the user has fixed a full size, a NaN width lets the scaler size itself to its
        // content.
        if (!_fullSizeUserSet)
            Scaler.Width = double.NaN;
        // Outside idle with no fight data the portrait is hidden. The idle branch sets portrait
        // visibility itself.
        if (fight is null && !idle)
            TargetPortrait.Visibility = Visibility.Collapsed;
        if (idle)
        {
            // In idle, the target text and currency row share row 1, in columns 1 and 2. Column 0
            // is 30 wide only when there is a class icon to show.
            Grid.SetRow(TargetText, 1);
            Grid.SetColumn(TargetText, 1);
            Grid.SetColumnSpan(TargetText, 1);
            Grid.SetRow(CurrencyRow, 1);
            Grid.SetColumn(CurrencyRow, 2);
            var showIdlePortrait = _settings.ShowOwnClassIcon && TargetPortrait.Source is not null;
            TargetPortrait.Visibility = showIdlePortrait ? Visibility.Visible : Visibility.Collapsed;
            HeaderGrid.ColumnDefinitions[0].Width = new GridLength(showIdlePortrait ? 30 : 0);
            HeaderGrid.ColumnDefinitions[2].Width = GridLength.Auto;
            HeaderGrid.Margin = new Thickness(OverlayContentInset, HeaderGrid.Margin.Top, OverlayContentInset, 0);
            TargetText.Margin = new Thickness(0, 4, 8, 4);
            CurrencyRow.Margin = new Thickness(0, 4, 0, 4);
            TargetText.Visibility = Visibility.Visible;
            TargetText.TextWrapping = TextWrapping.NoWrap;
            CurrencyRow.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            // Fight mode moves the currency row down and drops the idle minimum row height.
            Grid.SetRow(CurrencyRow, 2);
            HeaderGrid.RowDefinitions[1].MinHeight = 0;
        }
        // Non-finite sizes fall back to 15 and others are clamped, e.g. 30 becomes 24 and 8
        // becomes 10.
        var idleFontSize = double.IsFinite(_settings.IdleInfoFontSize)
            ? Math.Clamp(_settings.IdleInfoFontSize, 10, 24)
            : 15;
        IdleCpText.FontSize = ShugoKeysText.FontSize = HiddenCubeKeysText.FontSize = EnergyText.FontSize = idleFontSize;
        ConfigureIdleGlyphBaseline(idle);
        foreach (FrameworkElement element in new FrameworkElement[] { IdleCpIcon, IdleCpText, AetherIcon, EnergyText, ShugoKeysIcon, ShugoKeysText, HiddenCubeKeysIcon, HiddenCubeKeysText })
            element.VerticalAlignment = VerticalAlignment.Center;
        if (idle)
        {
            // The row must fit the tallest visible glyph baseline, with a floor of 30. For
            // example, a required height of 25.3 rounds up to 26, plus 8 gives 34.
            var idleBaselineHeight = CleanupGlyphBaselineMetrics.RequiredHeight(IdleGlyphTexts().Where(text => text.Visibility == Visibility.Visible));
            HeaderGrid.RowDefinitions[1].MinHeight = Math.Max(30, Math.Ceiling(idleBaselineHeight) + 8);
        }
        EnergyText.Text = OverlayPresentation.Aether(ResourceValues, AetherEnergy);
        // The power panel appears only in idle, with the setting on and a detected character name.
        IdlePowerPanel.Visibility = idle && _settings.ShowPlayerCp && !string.IsNullOrWhiteSpace(DetectedCharacterName)
            ? Visibility.Visible
            : Visibility.Collapsed;
        IdleCpIcon.Source = EventIcons.Get("CombatPower", "ev");
        var power = OwnCombatPowerInfo;
        IdleCpText.Text = power.Value is { } cp ? ShortCombatPower(cp) : "—";
        // Any status other than Live counts as estimated, which dims the text and fades the icon
        // to 55%.
        var estimated = power.Status != CombatPowerStatus.Live;
        IdleCpText.Foreground = OverlayBrush(estimated ? "#6F7E92" : "#9FC0FF");
        IdleCpIcon.Opacity = estimated ? .55 : 1;
        // Estimated values with a known observation time show the saved value and a local
        // timestamp. Other values show the full number. A missing value shows the pending text.
        IdlePowerPanel.ToolTip = power.Value is { } tooltipCp
            ? estimated && power.ObservedAtUtc is { } observed
                ? Lang.L("cpSavedTip", ShortCombatPower(tooltipCp), observed.ToLocalTime().ToString("dd.MM HH:mm", Lang.Culture))
                : Lang.L("cpLiveTip", tooltipCp.ToString("N0", Lang.Culture))
            : Lang.L("cpPendingShort");
        ShugoKeysIcon.Source = EventIcons.Overlay("shugokey");
        HiddenCubeKeysIcon.Source = EventIcons.Overlay("cubekey");
        HiddenCubeKeysIcon.Visibility = HiddenCubeKeysText.Visibility = idle && _settings.ShowHiddenCubeKeys ? Visibility.Visible : Visibility.Collapsed;
        // An unknown key count shows a dash.
        HiddenCubeKeysText.Text = HiddenCubeKeyCount?.ToString("N0", Lang.Culture) ?? "—";
        var cubeTooltip = Lang.L("overlayCubeKeys");
        HiddenCubeKeysIcon.ToolTip = HiddenCubeKeysText.ToolTip = cubeTooltip;
        ShugoIcon.Source = EventIcons.Overlay("shugo");
        var bossClock = TrackedFieldBossClock.Read(_settings.TrackedFieldBossIds, GameSchedule.UtcNow);
        FieldBossText.Text = Lang.L("overlayBossesShort");
        FieldBossTimerText.Text = bossClock.Text;
        FieldBossTimerText.Foreground = OverlayBrush(bossClock.IsAlive ? "#7FE39A" : "#EEF2FF");
        // Shows the boss name plus how many others are waiting, e.g. "(+2)". With no boss name it
        // shows a generic tip.
        FieldBossLink.ToolTip = bossClock.BossName is null
            ? Lang.L("ticketsBossTip")
            : bossClock.BossName + (bossClock.WaitingCount > 0 ? $" (+{bossClock.WaitingCount})" : "");
        if (idle)
        {
            // The child and the row are invalidated before an unconstrained measure so that
            // DesiredSize reflects the texts just set.
            if (CurrencyRow.Child is FrameworkElement idleCurrencyChild)
                idleCurrencyChild.InvalidateMeasure();
            CurrencyRow.InvalidateMeasure();

            CurrencyRow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // This is the rendered width of the target text at its font and the window DPI, capped
            // at 164. Empty text gives 0.
            var targetWidth = TargetText.Text.Length == 0 ? 0 : Math.Min(
                164,
                new FormattedText(
                    TargetText.Text,
                    Lang.Culture,
                    FlowDirection,
                    new Typeface(TargetText.FontFamily, TargetText.FontStyle, TargetText.FontWeight, TargetText.FontStretch),
                    TargetText.FontSize,
                    Brushes.White,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace);
            var portraitWidth = HeaderGrid.ColumnDefinitions[0].Width.Value;
            // The target area gets at least 60. With a currency width of 150, a target of 100, a
            // portrait of 30 and an inset of 10, the result is 150 + 140 + 34 = 324.
            _idleInfoMinimumWidth = CurrencyRow.DesiredSize.Width + Math.Max(60, targetWidth + portraitWidth + OverlayContentInset) + 8 + 24 + 2;
            // The width is capped to the work area minus the inset, converted by AttachmentScale,
            // then rounded up.
            var totalWidth = (int)Math.Ceiling(Math.Min((OverlayWorkArea().Width - OverlayContentInset) / AttachmentScale, _idleInfoMinimumWidth));
            // The card only grows here, never below 280. A user-set full size also gets a
            // recomputed minimum and a resize.
            if (_settings.Meter.Width < totalWidth)
            {
                _settings.Meter.Width = Math.Max(280, totalWidth);
                Card.Width = _settings.Meter.Width;
                if (_fullSizeUserSet)
                {
                    MinWidth = MinimumFullWidth();
                    Width = Math.Max(Width, MinWidth);
                    ApplyFullCardSize(Width, Height);
                }
                ApplyEventFooterLayout(idle);
            }
            // The target text gets whatever width remains after the currency row, padding and
            // portrait, but never less than 24.
            TargetText.MaxWidth = Math.Max(24, _settings.Meter.Width - CurrencyRow.DesiredSize.Width - 24 - 10 - HeaderGrid.ColumnDefinitions[0].Width.Value);
        }
        else
        {
            // Outside idle there is no idle minimum width.
            _idleInfoMinimumWidth = 0;
        }
        ApplyHoverHeader();
    }
}
