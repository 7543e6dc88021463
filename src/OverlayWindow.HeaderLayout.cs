/*
 * Lays out the overlay card's header and idle footer. ApplyOverlayVisualLayout places the target
 * text and currency row in HeaderGrid. It sizes and fills the idle resource texts, then measures
 * the footer so the meter can be widened. It ends by calling ApplyHoverHeader, which opens or
 * collapses the hover row holding the brand and lock button. ApplyHoverHeader also grows or
 * shrinks a user-sized window by that row, recording the shrink in _headerHeightReduction and
 * guarding the resize with _headerSizing. PreviewCube fills the cube alert with fixed sample
 * values, and AssertStableHoverBounds checks the away and hover states.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Shows the cube alert with fixed sample values: 42 m, an arrow turned 35 degrees, height 6.4
    /// and a fixed place point. It then calls FitTicketContent with the alert visible.
    /// </summary>
    internal void PreviewCube()
    {
        CubeAlert.Visibility = Visibility.Visible; CubeAlertText.Text = Lang.L("cs170") + " " + Lang.L("cs162");
        CubeAlertText.ToolTip = Lang.L("ui073");
        CubeDirectionText.Text = "42 m"; CubeArrowShape.Visibility = CubeMap.Visibility = Visibility.Visible; CubeArrowRotation.Angle = 35;
        CubeHeight.Update(6.4); _cubePlace = new CubePlaces.Point("altgard", 0, 129243, -102847); FitTicketContent();
    }

    /// <summary>
    /// Puts the card in the away state and checks it, then switches to hover and checks that hover
    /// changes only what it should. Any mismatch throws.
    /// </summary>
    private void AssertStableHoverBounds()
    {
        // The away state is measured first; its size and the element offsets inside Card are the
        // baseline for the hover checks.
        PreviewPointer(false);
        var size = new Size(ActualWidth, ActualHeight);
        var before = new FrameworkElement[] { HeaderGrid, InfoBar, ServerLine }.Select(e => e.TransformToAncestor(Card).Transform(new Point())).ToArray();
        // The currency row is expected Hidden, not Collapsed, while the service state is active,
        // so it keeps its space in both states.
        var currencyVisibility = _serviceState?.Active == true ? Visibility.Hidden : Visibility.Visible;
        if (Controls.Visibility != Visibility.Collapsed || CurrencyRow.Visibility != currencyVisibility || BrandLine.Visibility != Visibility.Collapsed)
            throw new Exception("Away card visibility is incorrect");
        // These footer checks run only while the overlay is idle.
        if (_overlayIdle && (AetherIcon.Visibility != Visibility.Visible || EnergyText.Visibility != Visibility.Visible || AetherIcon.Width != 18 ||
                             FieldBossIcon.Width is not (36d or 24d) || RiftIcon.Width != FieldBossIcon.Width || ShugoIcon.Width != FieldBossIcon.Width ||
                             FieldBossText.FontSize < 13 || RiftText.FontSize < 11 || ShugoText.FontSize < 11 || EnergyText.FontSize < 13))
            throw new Exception("Idle footer must show only readable Aether resources and 20 DIP game icons");
        // The card background alpha must be 1 when idle and 0 otherwise. The .005 tolerance is a
        // little over one alpha step, since 1/255 is about .0039.
        var awayOpacity = _overlayIdle ? 1d : 0d;
        var awayWindow = BackgroundOpacityTarget(false, _settings.Opacity);
        if (Card.Background is not SolidColorBrush awayBack || Math.Abs(awayBack.Color.A / 255d - awayOpacity) > .005 || Math.Abs(Opacity - awayWindow) > .005)
            throw new Exception("Away background opacity does not match the hover setting or content window became translucent");
        PreviewPointer(true);
        // Width must stay within .5 DIP, and height must grow by exactly one scaled hover row
        // within 1 DIP.
        if (Math.Abs(size.Width - ActualWidth) > .5 || ActualHeight <= size.Height || Math.Abs(ActualHeight - size.Height - HoverHeaderHeight * AttachmentScale) > 1)
            throw new Exception($"Hover header did not grow by its own row: {size} -> {ActualWidth}x{ActualHeight}");
        var opacity = _overlayIdle ? 1d : 0d;
        // In hover, the window opacity must equal the setting divided by 100, so an opacity of 85
        // expects .85.
        if (Card.Background is not SolidColorBrush back || Math.Abs(back.Color.A / 255d - opacity) > .005 || Math.Abs(Opacity - _settings.Opacity / 100d) > .005)
            throw new Exception("Hover background opacity does not match its setting or content window became translucent");
        var after = new FrameworkElement[] { HeaderGrid, InfoBar, ServerLine }.Select(e => e.TransformToAncestor(Card).Transform(new Point())).ToArray();
        if (Math.Abs(before[0].X - after[0].X) > .5 || Math.Abs(before[1].X - after[1].X) > .5 ||
            Controls.Visibility != Visibility.Visible || !Controls.IsHitTestVisible ||
            CurrencyRow.Visibility != currencyVisibility ||
            PersonalDpsButton.ActualWidth < 24 || LockButton.ActualWidth < 24)
            throw new Exception("Hover moved content or did not reveal the top-right actions and lock hit targets");
    }

    /// <summary>
    /// How much height the window currently gives up while the hover row is collapsed; 0 while
    /// hovering.
    /// </summary>
    internal double HeaderCollapsedPixels => _headerHeightReduction;

    /// <summary>
    /// Null until a count is known; the footer then shows a dash.
    /// </summary>
    internal uint? HiddenCubeKeyCount { get; set; }

    private void ApplyHoverHeader()
    {
        // Height 0 collapses the hover row.
        HeaderGrid.RowDefinitions[0].Height = new GridLength(_hover ? HoverHeaderHeight : 0);
        OverlayBrand.Visibility = _hover ? Visibility.Visible : Visibility.Collapsed;
        OverlayBrand.Margin = new Thickness(_overlayIdle ? 0 : OverlayContentInset, 0, 0, 0);
        // For a meter width of 300, the brand may use 148 when unlocked (300-24-128) or 244 when
        // locked; it never drops below 25.
        OverlayBrand.MaxWidth = Math.Max(25, _settings.Meter.Width - 24 - (_settings.Locked ? 32 : 128));
        OverlayBrandText.FontFamily = TargetText.FontFamily;
        OverlayBrandText.FontSize = 13;
        OverlayBrandText.FontWeight = FontWeights.Normal;
        Controls.VerticalAlignment = LockButton.VerticalAlignment = VerticalAlignment.Center;
        Controls.Margin = new Thickness(0, 0, _overlayIdle ? 24 : 36, 0);
        LockButton.Margin = new Thickness(0, 0, _overlayIdle ? 0 : OverlayContentInset, 0);
        Grid.SetRow(Controls, 0);
        Grid.SetRow(LockButton, 0); LockButton.Visibility = _hover ? Visibility.Visible : Visibility.Collapsed;
        LockButton.IsHitTestVisible = _hover;
        // While hovering, nothing is subtracted; otherwise the window gives up the scaled hover
        // row height.
        var reduction = _hover ? 0 : HoverHeaderHeight * AttachmentScale;
        // Resizes only for a user-set full size, after loading, outside a native resize and
        // outside a nested call. Changes of .1 DIP or less are ignored.
        if (_fullSizeUserSet && IsLoaded && !_nativeResizeActive && !_headerSizing && Math.Abs(reduction - _headerHeightReduction) > .1)
        {
            // On entering hover with a 28 DIP scaled row, delta is 28-0=28 and the window grows by
            // 28. Leaving gives -28.
            var delta = _headerHeightReduction - reduction;
            // Blocks re-entry while this resize runs; finally clears the flag even if sizing
            // throws.
            _headerSizing = true;
            try
            {
                _headerHeightReduction = reduction;
                // The upper bound is raised to MinHeight when the work area is shorter, because
                // Math.Clamp throws when min exceeds max.
                MinHeight = MinimumFullHeight(); Height = Math.Clamp(Height + delta, MinHeight, Math.Max(MinHeight, OverlayWorkArea().Height));
                ApplyFullCardSize(Width, Height);
            }
            finally { _headerSizing = false; }
        }
        else if (!_fullSizeUserSet) _headerHeightReduction = 0;
    }

    /// <summary>
    /// Arranges the header for the idle or fight view and refreshes every footer value. When idle
    /// it may widen the meter to fit the footer, and it finishes with the hover header.
    /// </summary>
    private void ApplyOverlayVisualLayout(DpsState? fight, bool idle)
    {
        // NaN lets the scaler size to its content when the user has not set a size.
        if (!_fullSizeUserSet) Scaler.Width = double.NaN;
        if (fight is null && !idle) TargetPortrait.Visibility = Visibility.Collapsed;
        if (idle)
        {
            // Idle puts the target text and currency row side by side in row 1.
            Grid.SetRow(TargetText, 1); Grid.SetColumn(TargetText, 1); Grid.SetColumnSpan(TargetText, 1);
            Grid.SetRow(CurrencyRow, 1); Grid.SetColumn(CurrencyRow, 2);
            var classIconVisible = _settings.ShowOwnClassIcon && TargetPortrait.Source is not null;
            TargetPortrait.Visibility = classIconVisible ? Visibility.Visible : Visibility.Collapsed;
            // The first column is 30 wide only when the class icon is shown; the width sums below
            // include it.
            HeaderGrid.ColumnDefinitions[0].Width = new GridLength(classIconVisible ? 30 : 0);
            HeaderGrid.ColumnDefinitions[2].Width = GridLength.Auto;
            HeaderGrid.Margin = new Thickness(OverlayContentInset, HeaderGrid.Margin.Top, OverlayContentInset, 0);
            TargetText.Margin = new Thickness(0, 4, 8, 4); CurrencyRow.Margin = new Thickness(0, 4, 0, 4);
            TargetText.Visibility = Visibility.Visible;
            TargetText.TextWrapping = TextWrapping.NoWrap;
            CurrencyRow.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            // Outside idle the currency row drops to row 2 and row 1 loses its minimum height,
            // which the idle branch below sets again.
            Grid.SetRow(CurrencyRow, 2);
            HeaderGrid.RowDefinitions[1].MinHeight = 0;
        }

        const double idleFont = 15;
        // A font setting of 30 becomes 24, and a NaN or infinite setting falls back to 15.
        var valueFont = double.IsFinite(_settings.IdleInfoFontSize) ? Math.Clamp(_settings.IdleInfoFontSize, 10, 24) : idleFont;
        EnergyText.FontSize = IdleCpText.FontSize =
            ShugoKeysText.FontSize = HiddenCubeKeysText.FontSize = valueFont;
        ConfigureIdleGlyphBaseline(idle);
        foreach (FrameworkElement item in new FrameworkElement[]
                 { IdleCpIcon, IdleCpText, AetherIcon, EnergyText, ShugoKeysIcon, ShugoKeysText, HiddenCubeKeysIcon, HiddenCubeKeysText })
            item.VerticalAlignment = VerticalAlignment.Center;
        if (idle)
        {
            var requiredHeight = CleanupGlyphBaselineMetrics.RequiredHeight(
                IdleGlyphTexts().Where(text => text.Visibility == Visibility.Visible));
            // With a required glyph height of 23.2, the row needs ceil(23.2)+8=32; it never goes
            // below 30.
            HeaderGrid.RowDefinitions[1].MinHeight = Math.Max(30, Math.Ceiling(requiredHeight) + 8);
        }
        EnergyText.Text = OverlayPresentation.Aether(ResourceValues, AetherEnergy);
        IdlePowerPanel.Visibility = idle && _settings.ShowPlayerCp && !string.IsNullOrWhiteSpace(DetectedCharacterName)
            ? Visibility.Visible : Visibility.Collapsed;
        IdleCpIcon.Source = EventIcons.Get("CombatPower", "ev"); var ownCp = OwnCombatPowerInfo;
        // An unknown combat power shows a dash.
        IdleCpText.Text = ownCp.Value is { } combatPower ? ShortCombatPower(combatPower) : "—";
        IdleCpText.Foreground = OverlayBrush(ownCp.Status == CombatPowerStatus.Live ? "#9FC0FF" : "#6F7E92");
        IdleCpIcon.Opacity = ownCp.Status == CombatPowerStatus.Live ? 1 : .55;
        // No value shows the pending tip. A known but not live value with a timestamp shows the
        // saved tip with its local time. Otherwise the grouped value is shown as live.
        IdlePowerPanel.ToolTip = ownCp.Value is not { } knownCp ? Lang.L("cpPendingShort")
            : ownCp.Status != CombatPowerStatus.Live && ownCp.ObservedAtUtc is { } observedAt
                ? Lang.L("cpSavedTip", ShortCombatPower(knownCp), observedAt.ToLocalTime().ToString("dd.MM HH:mm", Lang.Culture))
                : Lang.L("cpLiveTip", knownCp.ToString("N0", Lang.Culture));
        ShugoKeysIcon.Source = EventIcons.Overlay("shugokey");
        HiddenCubeKeysIcon.Source = EventIcons.Overlay("cubekey");
        HiddenCubeKeysIcon.Visibility = HiddenCubeKeysText.Visibility = idle && _settings.ShowHiddenCubeKeys ? Visibility.Visible : Visibility.Collapsed;
        HiddenCubeKeysText.Text = HiddenCubeKeyCount is { } cubeKeys ? cubeKeys.ToString("N0", Lang.Culture) : "—";
        HiddenCubeKeysIcon.ToolTip = HiddenCubeKeysText.ToolTip = Lang.L("overlayCubeKeys");
        ShugoIcon.Source = EventIcons.Overlay("shugo");
        var boss = TrackedFieldBossClock.Read(_settings.TrackedFieldBossIds, GameSchedule.UtcNow);
        FieldBossText.Text = Lang.L("overlayBossesShort"); FieldBossTimerText.Text = boss.Text;
        FieldBossTimerText.Foreground = OverlayBrush(boss.IsAlive ? "#7FE39A" : "#EEF2FF");
        // With a boss name and 2 waiting, the tooltip reads the name followed by " (+2)".
        FieldBossLink.ToolTip = boss.BossName is null ? Lang.L("ticketsBossTip") : boss.BossName + (boss.WaitingCount > 0 ? $" (+{boss.WaitingCount})" : "");
        if (idle)
        {
            if (CurrencyRow.Child is FrameworkElement footerContent) footerContent.InvalidateMeasure();
            // Measuring with infinite space yields the footer's unconstrained width for the sums
            // below.
            CurrencyRow.InvalidateMeasure(); CurrencyRow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Width of the current target text at this window's DPI, capped at 164; empty text
            // counts as 0.
            var targetWidth = TargetText.Text.Length == 0 ? 0 : Math.Min(164, new FormattedText(
                TargetText.Text, Lang.Culture, FlowDirection,
                new Typeface(TargetText.FontFamily, TargetText.FontStyle, TargetText.FontWeight, TargetText.FontStretch),
                TargetText.FontSize, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace);
            // Footer 200, target 100, icon column 30 and inset 10 give 200+max(60,140)+34=374.
            _idleInfoMinimumWidth = CurrencyRow.DesiredSize.Width + Math.Max(60, targetWidth + HeaderGrid.ColumnDefinitions[0].Width.Value + OverlayContentInset)
                + 8 + 24 + 2;
            // Capped at the scaled usable work-area width and rounded up, so a screen narrower
            // than the content limits the request.
            var requiredWidth = (int)Math.Ceiling(Math.Min(
                (OverlayWorkArea().Width - OverlayContentInset) / AttachmentScale, _idleInfoMinimumWidth));
            // The meter only grows here, and never below 280.
            if (_settings.Meter.Width < requiredWidth)
            {
                _settings.Meter.Width = Math.Max(280, requiredWidth);
                Card.Width = _settings.Meter.Width;
                if (_fullSizeUserSet)
                {
                    MinWidth = MinimumFullWidth(); Width = Math.Max(Width, MinWidth);
                    ApplyFullCardSize(Width, Height);
                }
                ApplyEventFooterLayout(idle);
            }
            // The target text gets what remains after the footer, 34 DIP of gaps and the icon
            // column, with at least 24.
            TargetText.MaxWidth = Math.Max(24, _settings.Meter.Width - CurrencyRow.DesiredSize.Width - 24 - 10
                - HeaderGrid.ColumnDefinitions[0].Width.Value);
        }
        else _idleInfoMinimumWidth = 0;
        // Runs last because the brand width it sets reads the meter width that may have just
        // grown.
        ApplyHoverHeader();
    }
}
