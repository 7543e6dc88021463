/*
 * Checks the overlay header layout across every combination of language, width and font size. Each
 * case forces a full layout and then measures the name, currency row and counters against a safe
 * rectangle derived from the header grid rows. Hovered passes must keep the brand, controls and
 * lock inside the header row, and they record a sample and DPI previews. Unhovered passes must
 * collapse all three. The samples go to a JSON evidence file, then glyph alignment is checked, and
 * the starting language is restored in the finally block even if a check throws.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using SkiaSharp;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    public async Task VerifyOverlaySafeAreasAsync(string outputDirectory)
    {
        // Saved so the finally block can switch back after the loop has changed languages.
        var language = Lang.Language;
        var samples = new List<object>();
        _fullSizeUserSet = false;
        _headerHeightReduction = 0;
        // Clearing fixed sizes and minimums lets the window size itself to its content instead of
        // keeping an earlier size.
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 0;
        MinHeight = 0;
        Height = Width = double.NaN;
        Scaler.Height = Scaler.Width = double.NaN;
        _settings.Shown["farm"] = false;
        _settings.PreferCombatView = false;
        _settings.ShowAetherEnergy = _settings.ShowPlayerCp = true;
        _serviceState = null;
        _serviceHealthy = false;
        try
        {
            // Two languages, two widths and two font sizes make eight cases, each with four hover
            // passes, so 32 layout checks in all.
            foreach (var lang in new[] { "ru", "en" })
            foreach (var width in new[] { 280, 390 })
            foreach (var fontSize in new[] { 15d, 24d })
            {
            Lang.Apply(lang);
            _settings.Meter.NameFontSize = _settings.IdleInfoFontSize = fontSize;
            // The optional key counters appear only at the larger font, so the widest and tallest
            // content falls in the same case.
            _settings.ShowShugoKeys = _settings.ShowHiddenCubeKeys = fontSize == 24;
            ResourceValues = new CharacterResources
            {
                AetherBase = 170,
                AetherExtra = 10,
                ShugoKeys = new ResourceCount(999999),
            };
            AetherEnergy = 180;
            HiddenCubeKeyCount = 999999;
            _combat = _combat with { Name = lang == "ru" ? "ОченьДлинныйНикПерсонажаБезПробелов" : "VeryLongCharacterNameWithoutSpaces" };
            PreviewWidth(width);
            // Alternating twice shows that hover and pointer-out can toggle repeatedly, not just
            // once.
            foreach (var hover in new[] { true, false, true, false })
            {
                PreviewPointer(hover);
                DrawNow();
                UpdateLayout();
                // Waiting for ApplicationIdle lets queued layout and render work finish before the
                // second UpdateLayout and the measurements.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                UpdateLayout();
                var headerHeight = HeaderGrid.RowDefinitions[0].ActualHeight;
                var counterHeight = HeaderGrid.RowDefinitions[1].ActualHeight;
                var nick = BoundsInHeader(TargetText);
                var numbers = BoundsInHeader(CurrencyRow);
                var idleGlyphBaselines = VerifyIdleGlyphBaselines();
                // The band starts 4 DIP below the header row and is 8 DIP shorter than the counter
                // row, with 0.6 DIP of slack on each edge. For example, a 30 DIP header and a 40
                // DIP counter row give a top of 33.4 and a height of 33.2.
                var safe = new Rect(0, headerHeight + 4 - .6, HeaderGrid.ActualWidth + .6, counterHeight - 8 + 1.2);
                // The name must also end at least 5 DIP left of the numbers, so long names cannot
                // touch them.
                if (!safe.Contains(nick) || !safe.Contains(numbers) || nick.Right > numbers.Left - 5) throw new Exception($"Info safe area failed ({lang}, {width}, {fontSize}, hover={hover}): safe={safe}, nick={nick}, numbers={numbers}");
                foreach (var counter in new FrameworkElement[] { IdleCpIcon, IdleCpText, AetherIcon, EnergyText, ShugoKeysIcon, ShugoKeysText, HiddenCubeKeysIcon, HiddenCubeKeysText })
                    if (counter.IsVisible)
                    {
                        var rect = BoundsInHeader(counter);
                        // Each visible counter's vertical centre must sit within 1 DIP of the
                        // counter row's centre.
                        if (!safe.Contains(rect) || Math.Abs(rect.Top + rect.Height / 2 - (headerHeight + counterHeight / 2)) > 1) throw new Exception($"Counter not centred inside safe area: {counter.Name}, {rect}, {safe}");
                    }
                if (hover)
                {
                    var brand = BoundsInHeader(OverlayBrand);
                    var controls = BoundsInHeader(Controls);
                    var @lock = BoundsInHeader(LockButton);
                    if (brand.Left < -.5 || @lock.Right > HeaderGrid.ActualWidth + .5 || brand.Right > controls.Left - 4 || brand.Top < 2 || controls.Top < 1 || @lock.Top < 1 || brand.Bottom > headerHeight - 2 || controls.Bottom > headerHeight - 1 || @lock.Bottom > headerHeight - 1)
                        throw new Exception($"Hover header safe area failed: brand={brand}, controls={controls}, lock={@lock}");
                    // Samples are recorded only on hovered passes, so each case adds two.
                    samples.Add(new { language = lang, width, cardWidth = Card.ActualWidth, fontSize, headerHeight, counterHeight, safeArea = safe, nick, numbers, brand, controls, @lock, idleGlyphBaselines, renderScales = new[] { 120, 144 }, textTrimming = TargetText.TextTrimming.ToString() });
                    // Writes one preview at 125% and one at 150%, named by language, width and
                    // font size.
                    foreach (var scale in new[] { 1.25d, 1.5d }) SaveOverlayDpiPreview(outputDirectory, $"overlay-safe-{lang}-{width}-{fontSize:0}-{scale * 100:0}.png", scale);
                }
                else if (headerHeight != 0 || OverlayBrand.Visibility != Visibility.Collapsed || Controls.Visibility != Visibility.Collapsed || LockButton.Visibility != Visibility.Collapsed)
                    throw new Exception("Pointer-out left a permanent header or controls");
            }
            }
            var evidence = Path.Combine(outputDirectory, "overlay-safe-area-evidence.json");
            File.WriteAllText(evidence, JsonSerializer.Serialize(new
            {
                layoutBasis = "WPF device-independent layout, rasterized at 120/144 DPI; OS DPI settings unchanged",
                samples,
            }, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("Overlay safe areas PASSED: RU/EN, 280/390 DIP, long names, 15/24pt, optional six-digit keys, hover round-trips, 125/150% DPI rasterization.");
            // Reached only when every check passed, because any failure throws before this point.
            await VerifyGlyphAlignmentAsync();
        }
        finally { Lang.Apply(language); }
    }
}
