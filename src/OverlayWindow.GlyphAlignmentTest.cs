/*
 * Runs a self-check on the idle overlay header. It calls Stop on the tick, pointer and
 * delayed-draw objects, forces display settings and resource values to wide extremes, then redraws
 * for every combination of language, font, name and info font size, and pointer state. Each pass
 * waits for an idle dispatcher turn and measures glyph baselines. It then redraws three more times
 * and throws if any resource icon slot changed size or margin, or if the nickname runs into the
 * currency row.
 */
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using SkiaSharp;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    private async Task VerifyGlyphAlignmentAsync()
    {
        string[] fonts = { "Bahnschrift", "Segoe UI", "Arial" };
        string originalLanguage = Lang.Language;
        string originalFont = _settings.Meter.FontFamily;
        double originalName = _settings.Meter.NameFontSize;
        double originalInfo = _settings.IdleInfoFontSize;
        // Records each icon's width, height and margin before any redraw, so each pass can detect
        // the alignment code altering the original slots.
        var slotIcons = new[] { IdleCpIcon, AetherIcon, ShugoKeysIcon, HiddenCubeKeysIcon }
            .Select(icon => (icon, icon.Width, icon.Height, icon.Margin)).ToArray();
        try
        {
            _tick?.Stop(); _pointerTimer.Stop(); _drawLater?.Stop();
            _settings.OnlyOverGame = false; _settings.ShowPlayerCp = _settings.ShowAetherEnergy = true;
            _settings.ShowNetworkBars = true; _settings.PreferCombatView = false;
            _serviceState = null; _serviceHealthy = false; _fightEndedAt = null; _stream = true;
            // Six-digit base and extra values and a seven-digit total put wide numbers into the
            // numeric fields.
            ResourceValues = new CharacterResources { AetherBase = 999999, AetherExtra = 999999 };
            AetherEnergy = 1999998;
            // 2 languages × 3 fonts × 4 size pairs × 2 pointer states gives 48 passes. The mixed
            // pairs (10,24) and (24,10) check that name and info sizes scale independently.
            foreach (string language in new[] { "ru", "en" })
            foreach (string font in fonts)
            foreach (var (name, info) in new[] { (15.0,15.0), (24.0,24.0), (10.0,24.0), (24.0,10.0) })
            foreach (bool pointer in new[] { false, true })
            {
                Lang.Apply(language);
                _settings.Meter.FontFamily = font; _settings.Meter.NameFontSize = name; _settings.IdleInfoFontSize = info;
                _combat = _combat with { Name = language == "ru" ? "ОченьДлинныйНикПерсонажа" : "VeryLongCharacterName" };
                PreviewWidth(280); PreviewPointer(pointer); DrawNow(); UpdateLayout();
                // Awaiting an empty action at ApplicationIdle lets queued layout and render work
                // run before measuring.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                UpdateLayout();
                double[] values = VerifyIdleGlyphBaselines();
                // Only the first pass's values are printed. These redraws repeat the drawing, and
                // their returned values are ignored.
                for (int repeat = 0; repeat < 3; repeat++)
                {
                    DrawNow(); UpdateLayout(); VerifyIdleGlyphBaselines();
                }
                foreach (var slot in slotIcons)
                    if (slot.icon.Width != slot.Width || slot.icon.Height != slot.Height || slot.icon.Margin != slot.Margin)
                        throw new InvalidOperationException("Glyph alignment changed an original resource icon slot");
                // A 0.5 DIP tolerance allows sub-pixel rounding before the nickname counts as
                // overlapping.
                if (BoundsInHeader(TargetText).Right > BoundsInHeader(CurrencyRow).Left + 0.5)
                    throw new InvalidOperationException("Glyph alignment overlaps nickname with the numeric fields");
                Console.WriteLine($"Glyph baseline {language}, {font}, name={name}, info={info}, hover={pointer}: " +
                    $"{string.Join(", ", values.Select(x => x.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)))} DIP");
            }
            Console.WriteLine("Cleanup glyph alignment PASSED: RU/EN, three fonts, independent 10/15/24 sizes, long names, hover, redraw stability, original icon slots");
        }
        finally
        {
            // Runs even when a check throws, so the language, font and sizes return to their saved
            // values and the header is redrawn.
            Lang.Apply(originalLanguage);
            _settings.Meter.FontFamily = originalFont; _settings.Meter.NameFontSize = originalName; _settings.IdleInfoFontSize = originalInfo;
            DrawNow(); UpdateLayout();
        }
    }
}
