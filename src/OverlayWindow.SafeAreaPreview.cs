/*
 * Drives the overlay through every combination of two languages, two widths and two card font
 * sizes, toggling pointer hover in and out twice for each, and measures header elements after
 * layout settles. Any element outside the computed safe row throws, which aborts the whole run.
 * Hover passes also record measurements and save scaled PNG previews. After all combinations pass,
 * the measurements are written as indented JSON and glyph alignment is checked. The active
 * language is restored in a finally block whether the run passes or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker
{
    public partial class OverlayWindow
    {
        private async Task VerifySafeAreasAndWritePreviewsAsync(string outputDirectory)
        {
            // Captured before the loops so the finally block can restore it even when a check
            // throws partway through.
            var original = Lang.Language;
            var evidence = new List<object>();
            // Clears user sizing and sets NaN (auto) dimensions so the window sizes to its
            // content, making measured bounds depend only on content and width.
            _fullSizeUserSet = false;
            _headerHeightReduction = 0;
            SizeToContent = SizeToContent.WidthAndHeight;
            Height = double.NaN; Width = double.NaN;
            MinHeight = 0; MinWidth = 0;
            Scaler.Width = double.NaN; Scaler.Height = double.NaN;
            _settings.Shown["farm"] = false;
            _settings.PreferCombatView = false;
            _settings.ShowPlayerCp = _settings.ShowAetherEnergy = true;
            _serviceState = null; _serviceHealthy = false;
            try
            {
                // Eight combinations, each run through four pointer states, gives 32 measured
                // layouts.
                foreach (var language in new[] { "ru", "en" })
                foreach (var width in new[] { 280, 390 })
                foreach (var cardFontSize in new double[] { 15, 24 })
                {
                    Lang.Apply(language);
                    _settings.Meter.NameFontSize = cardFontSize;
                    _settings.IdleInfoFontSize = cardFontSize;
                    // Six-digit key counters are shown only in the 24pt pass, pairing the widest
                    // numbers with the largest font.
                    _settings.ShowHiddenCubeKeys = _settings.ShowShugoKeys = cardFontSize == 24;
                    ResourceValues = new CharacterResources { AetherBase = 170, AetherExtra = 10,
                        ShugoKeys = new ResourceCount(999999, null, null) }; AetherEnergy = 180; HiddenCubeKeyCount = 999999;
                    // A long name with no spaces cannot wrap, so it stresses trimming and the gap
                    // before the numbers.
                    _combat = _combat with { Name = language == "ru" ? "ОченьДлинныйНикПерсонажаБезПробелов" : "VeryLongCharacterNameWithoutSpaces" };
                    PreviewWidth(width);
                    // Hovering in and out twice checks that the header both appears and fully
                    // collapses again on each round trip.
                    foreach (var hover in new[] { true, false, true, false })
                    {
                    PreviewPointer(hover);
                    DrawNow();
                        UpdateLayout();
                        // Awaiting an empty delegate at ApplicationIdle priority lets queued
                        // higher-priority layout and render work run first; the second
                        // UpdateLayout then catches anything that work invalidated.
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                        UpdateLayout();
                        var headerTop = HeaderGrid.RowDefinitions[0].ActualHeight;
                        var subtitle = HeaderGrid.RowDefinitions[1].ActualHeight;
                        var nick = BoundsInHeader(TargetText);
                        var idleNumbers = BoundsInHeader(CurrencyRow);
                        var idleGlyphs = VerifyIdleGlyphBaselines();
                        // The safe row is the second header row inset 4 DIP top and bottom,
                        // widened by 0.6 DIP of tolerance. For example, a top row of 30 and a
                        // second row of 28 give a top of 33.4 and a height of 21.2, ending at
                        // 54.6.
                        var safeArea = new Rect(0, headerTop + 4 - 0.6, HeaderGrid.ActualWidth + 0.6,
                            subtitle - 8 + 1.2);
                        // Rect.Contains needs full containment, and the name must end at least 5
                        // DIP left of the numbers.
                        if (!safeArea.Contains(nick) || !safeArea.Contains(idleNumbers) ||
                            nick.Right > idleNumbers.Left - 5)
                            throw new Exception($"Info safe area failed ({language}, {width}, {cardFontSize}, hover={hover}): safe={safeArea}, nick={nick}, numbers={idleNumbers}");
                        foreach (var cell in new FrameworkElement[] { IdleCpIcon, IdleCpText,
                            AetherIcon, EnergyText, ShugoKeysIcon, ShugoKeysText,
                            HiddenCubeKeysIcon, HiddenCubeKeysText })
                        {
                            if (!cell.IsVisible) continue;
                            var item = BoundsInHeader(cell);
                            // The element's vertical centre must lie within 1 DIP of the row
                            // centre. With a top row of 30 and a second row of 28, the centre must
                            // fall between 43 and 45.
                            if (!safeArea.Contains(item) || Math.Abs(item.Top + item.Height / 2 - (headerTop + subtitle / 2)) > 1)
                                throw new Exception($"Counter not centred inside safe area: {cell.Name}, {item}, {safeArea}");
                        }
                        // Hover requires the brand, controls and lock button to fit in the top row
                        // with small margins. Non-hover requires that row to have zero height and
                        // all three to be collapsed.
                        if (hover)
                        {
                            var brand = BoundsInHeader(OverlayBrand);
                            var header = BoundsInHeader(Controls);
                            var lockRect = BoundsInHeader(LockButton);
                            if (brand.Left < -.5 || lockRect.Right >
                                    HeaderGrid.ActualWidth + .5 || brand.Right >
                                    header.Left - 4 || brand.Top < 2 || header.Top < 1 ||
                                lockRect.Top < 1 || brand.Bottom > headerTop - 2 ||
                                header.Bottom > headerTop - 1 ||
                                lockRect.Bottom > headerTop - 1)
                                throw new Exception($"Hover header safe area failed: brand={brand}, controls={header}, lock={lockRect}");
                            evidence.Add(new
                            {
                                locale = language, requestedWidth = width,
                                actualCardWidth = Card.ActualWidth,
                                font = cardFontSize, rowTop = headerTop, rowHeight = subtitle, safeRow = safeArea,
                                nick, numbers = idleNumbers, brand, controls = header, unlock = lockRect,
                                glyphBaselines = idleGlyphs,
                                renderDpi = new[] { 120, 144 },
                                nameEllipsis = TargetText.TextTrimming.ToString()
                            });
                            // Scales of 1.25 and 1.5 rasterize at 120 and 144 DPI relative to 96,
                            // matching renderDpi in the evidence.
                            foreach (var scale in new[] { 1.25, 1.5 })
                                SaveOverlayDpiPreview(outputDirectory,
                                    $"overlay-safe-{language}-{width}-{cardFontSize:0}-{scale * 100:0}.png", scale);
                        }
                        else if (headerTop != 0 || OverlayBrand.Visibility != Visibility.Collapsed ||
                            Controls.Visibility != Visibility.Collapsed ||
                            LockButton.Visibility != Visibility.Collapsed)
                            throw new Exception("Pointer-out left a permanent header or controls");
                    }
                }
                var evidencePath = Path.Combine(outputDirectory, "overlay-safe-area-evidence.json");
                // A failing check throws before this point, so the evidence file is written only
                // when every combination passed.
                File.WriteAllText(evidencePath, System.Text.Json.JsonSerializer.Serialize(new
                { dpiMode = "WPF device-independent layout, rasterized at 120/144 DPI; OS DPI settings unchanged",
                    evidence }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                Console.WriteLine("Overlay safe areas PASSED: RU/EN, 280/390 DIP, long names, 15/24pt, optional six-digit keys, hover round-trips, 125/150% DPI rasterization.");
                // Runs after the pass message; an exception here still reaches the finally block.
                await VerifyGlyphAlignmentAsync();
            }
            finally { Lang.Apply(original); }
        }
    }
}
