/*
 * Provides test helpers for the overlay window: synthetic clicks on footer links and row buttons,
 * visual-tree text search, brush rendering to a pixel hash, and a boss-fight run through fake DPS
 * services. AssertFooterLinkClick checks a link two ways: its click handler must mark the event
 * handled, and its centre must lie outside the resize zone by both the static hit test and the
 * native one. RunBossCompletionRegression clears the fight fields, then polls an active state
 * before a finished one.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using AionDropTracker.Services;

namespace AionDropTracker
{
    public partial class OverlayWindow
    {
        /// Нажатие на ссылку футера должно обрабатываться, а её центр не должен попадать в зону ресайза.
        private void AssertFooterLinkClick(Border link)
        {
            // A timestamp of 0 is enough here because only the Handled flag is read afterwards.
            var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonDownEvent,
                Source = link
            };
            link.RaiseEvent(args);
            if (!args.Handled)
                throw new Exception("Footer event link did not handle click: " + link.Name);

            // The centre is mapped into window coordinates because both hit tests measure against
            // the window's own ActualWidth and ActualHeight.
            Point centre = link.TransformToAncestor(this).Transform(new Point(link.ActualWidth / 2d, link.ActualHeight / 2d));
            int staticHit = OverlayLockLogic.ResizeHitTest(centre.X, centre.Y, ActualWidth, ActualHeight, 6d, false);
            int nativeHit = NativeResizeHit(centre);
            // Any nonzero result from either test means the point landed in a resize region, so a
            // failure names the link, its centre, the window size and both codes.
            if (staticHit != 0 || nativeHit != 0)
                throw new Exception($"Footer event link center fell inside a resize hit region: {link.Name} at {centre}, size={ActualWidth:0.0}x{ActualHeight:0.0}, static={staticHit}, native={nativeHit}");
        }

        /// Прогоняет бой через активное состояние и затем через завершённое.
        private async Task RunBossCompletionRegression(DpsState begin, DpsState end)
        {
            // Clearing these fields first keeps a fight left over from an earlier run from making
            // the active check pass or changing how completion is seen.
            _lastFight = null;
            _wasActive = false;
            _finishedFightId = null;
            _damageClockFight = null;
            _fightEndedAt = null;

            using var activeService = DpsService.StartFake(begin, null, null);
            Use(activeService);
            await PollService();
            // If the first poll never set _wasActive, the second poll would test a finish with no
            // active fight before it, so the run stops here.
            if (!_wasActive)
                throw new Exception("Boss completion regression did not enter its active state");

            // Both fake services stay alive until the method returns, because each using
            // declaration disposes at the end of the method.
            using var completedService = DpsService.StartFake(end, null, null);
            Use(completedService);
            await PollService();
        }

        /// <summary>
        /// X goes in the low 16 bits and Y in the high 16, each cut to 16 bits; the point (10, 20)
        /// gives 20 &lt;&lt; 16 | 10 = 1310730.
        /// </summary>
        internal static nint MakeLParam(Point p) =>
            new IntPtr((ushort)(int)p.X | (long)(ushort)(int)p.Y << 16);

        internal static void RaiseLeftClick(Border button)
        {
            var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonDownEvent,
                Source = button
            };
            button.RaiseEvent(args);
        }

        /// <summary>
        /// Returns the row itself when it is a Border, otherwise the first Border child of a Panel,
        /// and null for anything else.
        /// </summary>
        internal static Border? RowBorder(UIElement row) => row switch
        {
            Border border => border,
            Panel panel => panel.Children.OfType<Border>().FirstOrDefault(),
            _ => null
        };

        /// <summary>
        /// Searches the visual tree depth-first and stops at the first TextBlock whose Text
        /// contains the expected string by ordinal comparison.
        /// </summary>
        internal static bool ContainsText(DependencyObject root, string expected)
        {
            if (root is TextBlock tb && tb.Text.Contains(expected, StringComparison.Ordinal)) return true;
            if (root == null) return false;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                if (ContainsText(VisualTreeHelper.GetChild(root, i), expected)) return true;
            }
            return false;
        }

        internal static GradientStopCollection Stops(params (Color, double)[] stops) =>
            new GradientStopCollection(stops.Select(s => new GradientStop(s.Item1, s.Item2)));

        /// Рендерит кисть в полосу 160×20 и возвращает SHA-256 её пикселей; при заданном пути сохраняет PNG.
        internal static string RenderBrushHash(Brush brush, string? file = null)
        {
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(brush, null, new Rect(0d, 0d, 160d, 20d));
            }
            // At 96 DPI one device-independent unit is one pixel, and Pbgra32 uses 4 bytes per
            // pixel, so the buffer holds 160 × 20 × 4 = 12800 bytes with a stride of 640.
            var bitmap = new RenderTargetBitmap(160, 20, 96d, 96d, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var pixels = new byte[160 * 20 * 4];
            bitmap.CopyPixels(pixels, 160 * 4, 0);
            if (file != null)
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // File.Create replaces any file already at that path.
                using var stream = File.Create(file);
                encoder.Save(stream);
            }
            // The hash covers the copied pixels only, so two brushes that draw the same pixels
            // give the same uppercase hex string.
            return Convert.ToHexString(SHA256.HashData(pixels));
        }

        /// <summary>
        /// A shadow depth of 0 centres the shadow under the element, so it shows as an even glow
        /// around it.
        /// </summary>
        internal static Effect Glow(Color c, double blur = 10d) =>
            new DropShadowEffect { Color = c, BlurRadius = blur, ShadowDepth = 0d, Opacity = 0.95 };

        private sealed record CombatRowVisual(
            Border Border,
            Border Fill,
            TextBlock Name,
            TextBlock Damage,
            TextBlock Dps,
            TextBlock Share,
            TextBlock Score,
            bool IsOwn,
            long Key,
            string Layout);

        private record ElementToggle(string Key, string Label, bool On);
    }
}
