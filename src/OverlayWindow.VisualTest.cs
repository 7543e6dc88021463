/*
 * Runs a scripted visual self-check of the overlay and also holds the window's hotkey table, its
 * parsing and registration, plus members that other parts of the window read. VerifyVisualTest
 * stops the timers and forces settings and game values to fixed states. It then repeats a cycle of
 * redraw, layout, assertions on visibility, text, font sizes and element bounds, and PNG snapshots
 * through SaveVisualPreview. Any failed assertion throws. Field boss timers and the schedule clock
 * are shared, so they are captured first and put back in a finally block. For hotkeys, Register
 * resolves a combo string through Combo, from the config or the table default, and decodes it with
 * ParseCombo before the native registration.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
namespace AionDropTracker;
public partial class OverlayWindow : Window
{
    internal bool ObsFeeding { get; set; }
    internal ObsOverlay.MeterView? ObsMeter { get; private set; }

    /// <summary>
    /// Touches WPF elements directly, so it must run on the window's dispatcher thread. Most
    /// settings it changes stay changed when it returns. Only the boss timer state, the schedule
    /// clock and the HP bar settings are put back.
    /// </summary>
    internal async Task VerifyVisualTest(string outputDirectory)
    {
        // Stops the periodic redraw and pointer polling so they cannot change the layout between a
        // forced state and the check that follows it.
        _tick?.Stop();
        _pointerTimer.Stop();
        _drawLater?.Stop();
        _settings.OnlyOverGame = false;
        _settings.Scale = 100;
        _settings.Locked = false;
        _settings.Shown["farm"] = false;
        _settings.Shown["dps"] = true;
        _settings.ShowShugoKeys = false;
        _settings.ShowHiddenCubeKeys = false;
        _settings.ShowNetworkBars = false;
        _settings.ShowPlayerCp = _settings.ShowAetherEnergy = true;
        _settings.PreferCombatView = false;
        // A fixed character name and job let the name text be compared to the literal "Testhero"
        // below.
        _combat = new()
        {
            Name = "Testhero",
            Job = 13u
        };
        _serviceState = null;
        _serviceHealthy = false;
        _fightEndedAt = null;
        _stream = true;
        OwnServer = 2302;
        ResourceValues = new()
        {
            AetherBase = 15,
            AetherExtra = 5,
            ShugoKeys = new(6, null, null)
        };
        AetherEnergy = 20;
        HiddenCubeKeyCount = 11;
        // cpAt is the current Unix time in milliseconds, so the observed power is fresh.
        // Case-insensitive matching binds the lowercase JSON keys to the DpsSelf properties.
        // Observe writes into the shared store, and that value is not removed afterwards.
        var ownPower = JsonSerializer.Deserialize<DpsSelf>(
            $$"""{"name":"Testhero","server":"2302","cp":93900,"cpAt":{{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}""",
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        OwnCombatPowerStore.Shared.Observe(ownPower);
        ApplyScale();
        PreviewPointer(false);
        UpdateLayout();
        // Idle checks with the pointer away. The name must share the currency row's grid row and
        // sit in an earlier column. The energy text "15(+5)" comes from AetherBase 15 and
        // AetherExtra 5. The hidden cube keys must be collapsed because ShowHiddenCubeKeys is
        // false. Header row 0 must have zero height.
        if (TargetText.Text is not "Testhero" || TargetPortrait.Visibility is not Visibility.Collapsed ||
            Grid.GetRow(TargetText) != Grid.GetRow(CurrencyRow) ||
            Grid.GetColumn(TargetText) >= Grid.GetColumn(CurrencyRow) ||
            EnergyText.Text is not "15(+5)" || TargetText.FontSize != _settings.Meter.NameFontSize ||
            EnergyText.FontSize != 15 || IdleCpText.FontSize != 15 ||
            HiddenCubeKeysText.Visibility is not Visibility.Collapsed ||
            OverlayBrand.Visibility is not Visibility.Collapsed || HeaderGrid.RowDefinitions[0].ActualHeight != 0)
        {
            throw new Exception($"New idle row, font defaults, key defaults or collapsed header failed: " +
                $"name={TargetText.Text}/{TargetText.FontSize}, portrait={TargetPortrait.Visibility}, " +
                $"row={Grid.GetRow(TargetText)}/{Grid.GetRow(CurrencyRow)}, col={Grid.GetColumn(TargetText)}/" +
                $"{Grid.GetColumn(CurrencyRow)}, energy={EnergyText.Text}/{EnergyText.FontSize}, " +
                $"cp={IdleCpText.FontSize}, hidden={HiddenCubeKeysText.Visibility}, brand={OverlayBrand.Visibility}, " +
                $"row0={HeaderGrid.RowDefinitions[0].ActualHeight}");
        }
        // The away size is the baseline for hover. Hover must add more than 20 px of height and
        // keep the width within 0.5 px.
        var awayBounds = new Size(ActualWidth, ActualHeight);
        SaveVisualPreview(outputDirectory, "overlay-away.png");
        PreviewPointer(true);
        UpdateLayout();
        if (OverlayBrand.Visibility is not Visibility.Visible ||
            Controls.Visibility is not Visibility.Visible || ActualHeight <= awayBounds.Height + 20 ||
            Math.Abs(ActualWidth - awayBounds.Width) > 0.5)
        {
            throw new Exception("Hover did not reveal header or reserved a permanent empty row");
        }

        SaveVisualPreview(outputDirectory, "overlay-hover.png");
        SaveOverlayBoundsPreview(outputDirectory);
        var testBoss = FieldBosses.All.First();
        // The previous clock override and this boss's previous timer, possibly none, are captured
        // so the finally block can restore them.
        var previousNow = GameSchedule.NowOverride;
        var riftNow = new DateTimeOffset(2026, 10, 13, 12, 0, 0, TimeSpan.Zero);
        FieldBosses.Timer? previousTimer;
        lock (FieldBosses.Timers)
        {
            FieldBosses.Timers.TryGetValue(testBoss.Id, out previousTimer);
        }
        try
        {
            // Pinning the schedule clock makes the timer text fixed. A timer two minutes after the
            // pinned time must read "02:00" in the white countdown color.
            GameSchedule.NowOverride = riftNow;
            _settings.TrackedFieldBossIds = new() { testBoss.Id };
            lock (FieldBosses.Timers)
            {
                FieldBosses.Timers[testBoss.Id] =
                    new(riftNow.AddMinutes(2), riftNow);
            }
            DrawNow();
            UpdateLayout();
            if (FieldBossTimerText.Text != "02:00" ||
                FieldBossTimerText.Foreground is not SolidColorBrush countdownBrush ||
                countdownBrush.Color != (Color)ColorConverter.ConvertFromString("#EEF2FF"))
            {
                throw new Exception("Selected boss countdown did not use white existing timer data");
            }

            SaveVisualPreview(outputDirectory, "overlay-boss-countdown.png");
            // A timer three minutes before the pinned time counts as alive. It must show the
            // elapsed "03:00" in green.
            lock (FieldBosses.Timers)
            {
                FieldBosses.Timers[testBoss.Id] =
                    new(riftNow.AddMinutes(-3), riftNow);
            }
            DrawNow();
            UpdateLayout();
            if (FieldBossTimerText.Text != "03:00" ||
                FieldBossTimerText.Foreground is not SolidColorBrush bossBrush ||
                bossBrush.Color != (Color)ColorConverter.ConvertFromString("#7FE39A"))
            {
                throw new Exception("Selected alive boss did not use green elapsed time");
            }

            SaveVisualPreview(outputDirectory, "overlay-boss-alive.png");
        }
        finally
        {
            // Runs even when a check above throws. The tracked boss list is set to empty, not to
            // its earlier contents. The timer entry is removed if none existed before, otherwise
            // the saved one is put back.
            _settings.TrackedFieldBossIds = [];
            GameSchedule.NowOverride = previousNow;
            lock (FieldBosses.Timers)
            {
                if (previousTimer == null)
                {
                    FieldBosses.Timers.Remove(testBoss.Id);
                }
                else
                {
                    FieldBosses.Timers[testBoss.Id] = previousTimer;
                }
            }
        }

        _settings.ShowHiddenCubeKeys = _settings.ShowShugoKeys = true;
        DrawNow();
        UpdateLayout();
        // The expected counts "6" and "11" come from ShugoKeys and HiddenCubeKeyCount set earlier.
        // The font comparison walks RiftLink's child by position: DockPanel, its second child as a
        // StackPanel, then that panel's first child as a TextBlock. Changing that markup structure
        // makes the casts throw.
        if (ShugoKeysIcon.Source == null || HiddenCubeKeysIcon.Source == null ||
            ShugoIcon.Source == null || ShugoKeysText.Text != "6" || HiddenCubeKeysText.Text != "11" ||
            HiddenCubeKeysText.Visibility != Visibility.Visible ||
            FieldBossText.FontSize != ((TextBlock)((StackPanel)((DockPanel)RiftLink.Child).Children[1]).Children[0]).FontSize ||
            FieldBossTimerText.FontSize != RiftText.FontSize)
        {
            throw new Exception("Game icons, held key counts or shared event typography failed");
        }

        // Both rectangles are mapped into HeaderGrid coordinates so they can be compared. The 0.5
        // px tolerance absorbs sub-pixel rounding.
        var nameBounds = TargetText.TransformToAncestor(HeaderGrid).TransformBounds(new Rect(
            0, 0, TargetText.ActualWidth, TargetText.ActualHeight));
        var cpBounds = CurrencyRow.TransformToAncestor(HeaderGrid).TransformBounds(new Rect(
            0, 0, CurrencyRow.ActualWidth, CurrencyRow.ActualHeight));
        if (nameBounds.Right > cpBounds.Left + 0.5)
        {
            throw new Exception("Character nickname overlaps power/Aether/key counts");
        }

        _settings.Shown["farm"] = true;
        // Creates a session only when none exists, so the farm panel has something to draw.
        _session ??= new();
        DrawNow();
        UpdateLayout();
        var eventsBounds = ResourceFooter.TransformToAncestor(CardContent).TransformBounds(new Rect(
            0,
            0,
            ResourceFooter.ActualWidth,
            ResourceFooter.ActualHeight));
        var farmBounds = FarmPanel.TransformToAncestor(CardContent).TransformBounds(new Rect(
            0,
            0,
            FarmPanel.ActualWidth,
            FarmPanel.ActualHeight));
        // The farm panel's top must not sit above the event footer's bottom, again allowing 0.5
        // px.
        if (FarmPanel.Visibility is not Visibility.Visible || farmBounds.Top < eventsBounds.Bottom - 0.5)
        {
            throw new Exception("Farm block did not appear below event buttons");
        }
        SaveVisualPreview(outputDirectory, "overlay-keys-farm.png");
        _settings.Locked = true;
        Locking();
        PreviewPointer(false);
        UpdateLayout();
        // Reads the native window rectangle, which requires the window handle to exist. The
        // rectangle is the input for the simulated pointer position below.
        if (!GetWindowRect(new WindowInteropHelper(this).Handle, out var expandedRect))
        {
            throw new Exception("Locked overlay rectangle missing");
        }

        // Places a simulated pointer 12 px inside the bottom-left corner. A locked card must still
        // enter hover and show the lock button. It must also keep the transparent extended style
        // so clicks pass through its background.
        ApplyPointerPosition(expandedRect, expandedRect.Left + 12, expandedRect.Bottom - 12);
        UpdateLayout();
        if (!_hover || LockButton.Visibility is not Visibility.Visible ||
            (NativeApi.GetWindowLong(new WindowInteropHelper(this).Handle, NativeApi.GWL_EXSTYLE) & NativeApi.WS_EX_TRANSPARENT) == 0)
        {
            throw new Exception("Locked idle card did not reveal unlock control or captured clicks through its background");
        }
        Lock(false);
        PreviewPointer(true);
        // Combines a 24 px info font with a narrow 280 px width to push the name and the number
        // row into conflict.
        _settings.IdleInfoFontSize = 24;
        PreviewWidth(280);
        DrawNow();
        UpdateLayout();
        nameBounds = TargetText.TransformToAncestor(HeaderGrid).TransformBounds(new Rect(
            0, 0, TargetText.ActualWidth, TargetText.ActualHeight));
        cpBounds = CurrencyRow.TransformToAncestor(HeaderGrid).TransformBounds(new Rect(
            0, 0, CurrencyRow.ActualWidth, CurrencyRow.ActualHeight));
        SaveVisualPreview(outputDirectory, "overlay-large-info.png");
        // Measuring with infinite space gives the unclipped desired width. An actual width more
        // than 0.5 px below it means the text was cut off.
        OverlayBrandText.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        if (OverlayBrandText.ActualWidth + 0.5 < OverlayBrandText.DesiredSize.Width)
        {
            throw new Exception("Large resource fields clipped the independent TeamMate brand row");
        }
        // The name must end before the numbers start, and the numbers must not run past the card's
        // right edge.
        if (nameBounds.Right > cpBounds.Left + 0.5 || cpBounds.Right > Card.ActualWidth + 0.5)
        {
            throw new Exception($"Narrow card with large key/CP/Aether fields clipped or overlapped: " +
                $"nick={nameBounds} numbers={cpBounds} card={Card.ActualWidth} meter={_settings.Meter.Width} " +
                $"wanted={_idleInfoMinimumWidth} desired={CurrencyRow.DesiredSize}");
        }
        _settings.IdleInfoFontSize = 15;
        PreviewWidth(390);
        DrawNow();
        UpdateLayout();
        // After going back to 390 px, the window width must equal the card width plus
        // OverlayContentInset within 1 px. A leftover larger width from the 280 px pass fails
        // this.
        if (Math.Abs(ActualWidth - Card.ActualWidth - OverlayContentInset) > 1 ||
            Math.Abs(Card.ActualWidth - 390) > 1)
        {
            throw new Exception("Large header left a stale parent width after returning to the normal width");
        }
        _settings.Shown["farm"] = false;
        // Resetting the appearance must leave farm hidden and DPS shown, because farm was switched
        // off just before the reset.
        OverlaySettingsWindow.ResetAppearance(_settings);
        DrawNow();
        UpdateLayout();
        if (_settings.Showing("farm") || !_settings.Showing("dps") || FarmPanel.Visibility is not Visibility.Collapsed)
        {
            throw new Exception("Reset enabled farm in a DPS-only overlay");
        }
        // A manual 460 by 320 size is used to check that leaving the card collapses the header by
        // more than 20 px. The stored PanelHeight must stay at the expanded height, within 1 px.
        PreviewFullSize(460, 320);
        PreviewPointer(true);
        UpdateLayout();
        var expandedHeight = ActualHeight;
        PreviewPointer(false);
        UpdateLayout();
        if (ActualHeight >= expandedHeight - 20 || Math.Abs(_settings.PanelHeight - expandedHeight) > 1)
        {
            throw new Exception("Manual overlay size did not shrink its header or changed the stored expanded height");
        }
        PreviewPointer(true);
        UpdateLayout();
        if (Math.Abs(ActualHeight - expandedHeight) > 1)
        {
            throw new Exception("Manual overlay header did not expand back to saved height");
        }
        // These values are captured so the HP bar matrix below can be undone afterwards.
        var originalScale = _settings.Scale;
        var originalHeight = _settings.Meter.BossBarHeight;
        var originalWidth = _settings.Meter.Width;
        var originalBottom = _settings.Meter.BossBarBottom;
        var originalVisible = _settings.Showing("element-hp");
        _settings.Meter.Width = 390;
        PreviewFightState(3, true, null);
        // Three heights times three scales gives nine combinations, and each one saves a
        // screenshot.
        int[] checkedHeights = [4, 12, 24];
        int[] checkedScales = [80, 100, 130];
        foreach (var height in checkedHeights)
        {
            foreach (var scale in checkedScales)
            {
                _settings.Meter.BossBarBottom = false;
                _settings.Meter.BossBarHeight = height;
                _settings.Scale = scale;
                ApplyScale();
                PreviewFightState(3, true, null);
                UpdateLayout();
                // The HP text font is three quarters of the bar height, limited to the range 9 to
                // 18. Height 4 gives 3, raised to 9. Height 12 gives exactly 9. Height 24 gives
                // 18, which is at the limit.
                var expectedFont = Math.Clamp(height * 0.75, 9, 18);
                var barBounds = HpTrack.TransformToAncestor(CardContent).TransformBounds(new Rect(
                    0, 0, HpTrack.ActualWidth, HpTrack.ActualHeight));
                var valueBounds = HpNumbersText.TransformToAncestor(CardContent).TransformBounds(new Rect(
                    0, 0, HpNumbersText.ActualWidth, HpNumbersText.ActualHeight));
                var percentBounds = HpText.TransformToAncestor(CardContent).TransformBounds(new Rect(
                    0, 0, HpText.ActualWidth, HpText.ActualHeight));
                var targetBounds = TargetText.TransformToAncestor(CardContent).TransformBounds(new Rect(
                    0, 0, TargetText.ActualWidth, TargetText.ActualHeight));
                var timerBounds = FightTimerText.TransformToAncestor(CardContent).TransformBounds(new Rect(
                    0, 0, FightTimerText.ActualWidth, FightTimerText.ActualHeight));
                var energyBounds = FightAetherText.TransformToAncestor(CardContent).TransformBounds(new Rect(
                    0, 0, FightAetherText.ActualWidth, FightAetherText.ActualHeight));
                // Both the value text and the percent text must lie inside the bar without
                // overlapping each other. The bar must not overlap the name, the fight timer or
                // the Aether text.
                if (HpTrack.Visibility is not Visibility.Visible ||
                    Math.Abs(HpNumbersText.FontSize - expectedFont) > 0.01 ||
                    Math.Abs(HpText.FontSize - expectedFont) > 0.01 || !barBounds.Contains(valueBounds) ||
                    !barBounds.Contains(percentBounds) || valueBounds.IntersectsWith(percentBounds) ||
                    barBounds.IntersectsWith(targetBounds) || barBounds.IntersectsWith(timerBounds) ||
                    barBounds.IntersectsWith(energyBounds))
                {
                    throw new Exception($"Boss HP bar layout failed at {height}px, scale {scale}: " +
                        $"bar={barBounds}, values={valueBounds}, percent={percentBounds}");
                }
                SaveVisualPreview(outputDirectory, $"g1-hp-h{height}-scale{scale}.png");
            }
        }

        // With the bar placed at the bottom, its top must be at or below the bottom of the rows
        // area.
        _settings.Meter.BossBarBottom = true;
        _settings.Meter.BossBarHeight = 12;
        PreviewFightState(3, true, null);
        UpdateLayout();
        var hpBounds = HpTrack.TransformToAncestor(CardContent).TransformBounds(new Rect(
            0, 0, HpTrack.ActualWidth, HpTrack.ActualHeight));
        var rowsBounds = RowsScroll.TransformToAncestor(CardContent).TransformBounds(new Rect(
            0, 0, RowsScroll.ActualWidth, RowsScroll.ActualHeight));
        if (hpBounds.Top < rowsBounds.Bottom - 0.5)
        {
            throw new Exception("Boss HP bar did not move below rows");
        }
        _settings.Shown["element-hp"] = false;
        PreviewFightState(3, true, null);
        // Only visibility is checked here, so no layout pass is run first.
        if (HpTrack.Visibility is not Visibility.Collapsed ||
            HpNumbersText.Visibility is not Visibility.Collapsed ||
            HpText.Visibility is not Visibility.Collapsed)
        {
            throw new Exception("Hidden boss HP element left part of the bar visible");
        }
        _settings.Shown["element-hp"] = originalVisible;
        _settings.Meter.BossBarBottom = originalBottom;
        _settings.Meter.BossBarHeight = originalHeight;
        _settings.Scale = originalScale;
        _settings.Meter.Width = originalWidth;
        ApplyScale();
        _serviceState = null;
        _serviceHealthy = false;
        DrawNow();
        await VerifyOverlaySafeAreasAsync(outputDirectory);
        // Awaiting an empty callback at ApplicationIdle priority lets pending dispatcher work
        // finish before the pass line is printed.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Console.WriteLine("Overlay visual test PASSED: idle layout, 9 HP bar size/scale screenshots, bottom placement, HP visibility, hover/manual shrink and reset");
    }

    /// <summary>
    /// Renders the whole window at 96 DPI into a bitmap whose size is the actual size rounded up.
    /// It writes the bitmap as PNG, replacing any existing file with that name. The directory is
    /// created if it is missing.
    /// </summary>
    void SaveVisualPreview(string directory, string file)
    {
        Directory.CreateDirectory(directory);
        UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(ActualWidth), (int)Math.Ceiling(ActualHeight), 96, 96,
            PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(directory, file));
        encoder.Save(stream);
    }

    internal AionDropTracker.Services.DpsSnapshotCoordinator SnapshotCoordinator { get; set; }
    public event System.Action? LootResetRequested;
    internal event System.Action? AchievementsRequested;
    internal event System.Action? PetsRequested;
    internal event System.Action? TodayRequested;
    internal event System.Action<int>? PetSelected;
    internal event System.Action<AionDropTracker.Services.FarmSession>? FarmReportRequested;
    internal Func<IReadOnlyList<string>>? CubeHistory { get; set; }
    internal AionDropTracker.Services.Icons? ClassIcons { get; set; }
    internal AionDropTracker.Services.PetKnowledge? Pets { get; set; }
    internal AionDropTracker.Services.AchievementStore? Achievements { get; set; }
    internal Action? ClearCubeHistory { get; set; }
    /// <summary>
    /// Uses the combat name unless it is blank. Otherwise it takes the name of the first player
    /// flagged IsSelf in the service state, and yields null when neither exists.
    /// </summary>
    internal string? DetectedCharacterName => string.IsNullOrWhiteSpace(_combat.Name)
        ? _serviceState?.Players.FirstOrDefault(p => p.IsSelf)?.Name
        : _combat.Name;
    internal bool UseNewDetails => _settings.Meter.DetailsView == "new";
    internal int OwnServerForLogs => OwnServer;
    /// <summary>
    /// A settings preview value takes precedence. Otherwise the store value for this character and
    /// server is returned. A Live status is reported as Saved while _stream is false, with the
    /// other fields kept.
    /// </summary>
    internal AionDropTracker.Services.OwnCombatPowerValue OwnCombatPowerInfo
    {
        get
        {
            if (_settingsPreviewPower is not null) return _settingsPreviewPower;
            var value = AionDropTracker.Services.OwnCombatPowerStore.Shared.For(OwnCharacterName, OwnServer);
            return value.Status == AionDropTracker.Services.CombatPowerStatus.Live && !_stream
                ? value with { Status = AionDropTracker.Services.CombatPowerStatus.Saved }
                : value;
        }
    }
    internal long? OwnCombatPower => OwnCombatPowerInfo.Value;
    internal AionDropTracker.Services.DpsState? CurrentState => _serviceState;
    internal bool FightLogShowNames => _settings.FightLogShowNames;
    internal bool FightLogConfirmUpload => _settings.FightLogConfirmUpload;
    internal bool? TimelineSupported { get; private set; }
    internal FightResultWindow? LastResultNotification { get; private set; }
    bool _compactLayoutActive => false;
    internal AionDropTracker.Services.OverlayVisibilityController VisibilityController { get; private set; }
    /// <summary>
    /// Uses the configured combo when the key is present and not null, otherwise the table default.
    /// First throws for a key missing from the table.
    /// </summary>
    internal static string Combo(AionDropTracker.Services.AppearanceConfig config, string key) =>
        config.Hotkeys.GetValueOrDefault(key) ?? Hotkeys.First(h => h.Key == key).Default;
    /// <summary>
    /// Expression-bodied, so every access builds a new array and looks up the labels again through
    /// Lang.L.
    /// </summary>
    internal static (string Key, string Label, string Default)[] Hotkeys =>
    [
        new("lock", Lang.L("cs389"),
            "Ctrl+Alt+O"),
        new("mode", Lang.L("cs390"),
            "Ctrl+Alt+V"),
        new("show", Lang.L("cs391"),
            "Ctrl+Alt+H"),
        new("reset", Lang.L("cs392"),
            "Ctrl+Alt+R"),
        new("bigger", Lang.L("cs393"),
            "Ctrl+Plus"),
        new("smaller", Lang.L("cs394"),
            "Ctrl+Minus"),
        new("settings", Lang.L("hkSettings"),
            "Ctrl+Alt+S"),
        new("fights", Lang.L("hkFights"),
            "Ctrl+Alt+F"),
        new("bosses", Lang.L("hkBosses"),
            "Ctrl+Alt+B"),
        new("shot", Lang.L("hkShot"),
            "Ctrl+Alt+C"),
        new("assist", Lang.L("hkAssist"),
            "Ctrl+Alt+A"),
        new("copy", Lang.L("hkCopy"),
            "Ctrl+Alt+X"),
        new("pets", Lang.L("osBlkPets"),
            "Ctrl+Alt+P"),
        new("group", Lang.L("dpsGroupToggle"),
            "Ctrl+Alt+G")
    ];
    internal IReadOnlyDictionary<int, long>? HeldItems { get; set; }
    internal int HeldLogins { get; set; }
    internal Func<int, long>? LootPrice { get; set; }
    /// <summary>
    /// Splits on '+', which is why the plus and minus keys are written as the words Plus and Minus.
    /// Modifiers are OR-ed together. For non-modifier parts the last one wins. An unrecognized part
    /// makes the whole parse return false. For example, "Ctrl+Alt+O" yields control plus alt with
    /// the virtual key of O. "Ctrl+Alt" parses but returns false because no key was given.
    /// </summary>
    internal static bool ParseCombo(string combo, out int modifiers, out int vk)
    {
        modifiers = 0; vk = 0;
        foreach (var part in combo.Split('+'))
        {
            if (part == "Ctrl") modifiers |= NativeApi.MOD_CONTROL;
            else if (part == "Alt") modifiers |= NativeApi.MOD_ALT;
            else if (part == "Shift") modifiers |= NativeApi.MOD_SHIFT;
            else if (part == "Plus") vk = 0xBB;
            else if (part == "Minus") vk = 0xBD;
            else if (System.Enum.TryParse<Key>(part, out var key)) vk = KeyInterop.VirtualKeyFromKey(key);
            else return false;
        }
        return vk != 0;
    }
    /// <summary>
    /// Attempts native registration only when parsing succeeds. It returns false if either step
    /// fails. The caller chooses id, which identifies the hotkey to the native registration call.
    /// </summary>
    bool Register(int id, string key)
    {
        return ParseCombo(Combo(_config, key), out var m, out var vk) &&
               NativeApi.RegisterHotKey(new WindowInteropHelper(this).Handle, id, m, vk);
    }
}
