/*
 * Runs an in-app self-check of the overlay against a fake DPS service. It swaps generated states
 * into the window's shared fields (_serviceState, _serviceHealthy, _lastBoss, _settings), forces a
 * redraw or layout, and throws an Exception naming the check whenever text, opacity or geometry is
 * off. The first block covers the boss HP header; aether and buff catalog checks follow. The
 * second block, guarded by try/finally, covers the fight result notification, pointer fade,
 * details selection, the mode button and menu placement. Saved values are put back after each
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Reads and writes WPF elements directly, so it must run on the window's dispatcher thread;
    /// success is reported only through Console.WriteLine.
    /// </summary>
    private async Task SelfTest(DpsService fake)
    {
        AionDropTracker.Services.NotificationLifetime.SelfTest();
        int width = _settings.Meter.Width;
        _settings.Meter.Width = 390;
        // The empty with makes a new record instance, so the later with expressions never alter
        // the fake's own state object.
        var generated = (await fake.State()) with { };
        generated = generated with { Target = new DpsTarget(
            "Long boss name to check layout boundaries", 2_400_017, true, 50, 1_000, false, false, 500) };
        var savedState = _serviceState;
        bool savedHealthy = _serviceHealthy;
        _serviceState = generated;
        _serviceHealthy = true;
        // UpdateLayout forces a synchronous measure and arrange so the ActualWidth and
        // ActualHeight values read below match the new state.
        PreviewPointer(true);
        UpdateLayout();
        // The separator comes from Lang.Culture, so the expected text is "500 / 1,000" under a
        // comma culture and follows any other culture too.
        if (HpNumbersText.Text != "500 / 1" + Lang.Culture.NumberFormat.NumberGroupSeparator + "000" ||
            HpText.Text != "50%")
            throw new Exception("Confirmed HP pair/percent presentation failed");
        // Both rectangles are mapped into HeaderGrid coordinates so Contains compares them in one
        // space.
        var numbersBounds = HpNumbersText.TransformToAncestor(HeaderGrid)
            .TransformBounds(new Rect(0, 0, HpNumbersText.ActualWidth, HpNumbersText.ActualHeight));
        var trackBounds = HpTrack.TransformToAncestor(HeaderGrid)
            .TransformBounds(new Rect(0, 0, HpTrack.ActualWidth, HpTrack.ActualHeight));
        if (!trackBounds.Contains(numbersBounds) || HpFill.Width > HpTrack.ActualWidth)
            throw new Exception("HP text/fill left its health bar");

        // Only Hp and HpPct change on the same target; DrawNow must refresh the header, e.g. to
        // "25%" with numbers starting at 2 for 250.
        _serviceState = generated with
        {
            Target = generated.Target with { Hp = 250, HpPct = 25 }
        };
        DrawNow();
        UpdateLayout();
        if (HpText.Text != "25%" || HpNumbersText.Text[0] != '2')
            throw new Exception("Live HP change did not update header");

        // With no maximum, a percent must not be derived: both the percent text and the end of the
        // numbers text must be a dash.
        _serviceState = generated with
        {
            Target = generated.Target with { MaxHp = null, HpPct = null }
        };
        DrawNow();
        if (HpText.Text != "—" || !HpNumbersText.Text.EndsWith("—"))
            throw new Exception("Unknown maximum fabricated HP percent");
        _serviceState = savedState;
        _serviceHealthy = savedHealthy;
        _settings.Meter.Width = width;
        Console.WriteLine("Boss header 107 PASSED: known/changed/unknown HP, text inside bar, long title, 390 DIP.");

        var resources = new CharacterResources { AetherBase = 170, AetherExtra = 10 };
        // Base 170 and bonus 10 must stay apart as "170(+10)", not be summed to 180.
        if (resources.AetherDisplay(180) != "170(+10)/840")
            throw new Exception("Aether base/bonus display lost separate values");

        var efGame = BuffMetadata.Name(22_101_011L);
        if (efGame is null || efGame.Length == 0 || BuffMetadata.Image(22_101_011L) is null)
            throw new Exception("Game buff catalog/icon missing");
        // A distinct FightId lets the result notification and later details request be matched to
        // this fight and removed from _resultNotified at the end.
        var efIdentity = (await fake.State()) with { FightId = "iteration-104" };
        var efSavedState = _serviceState;
        var efLastBoss = _lastBoss;
        int efOutsideOpacity = _settings.PointerOutsideOpacity;
        int efOpacity = _settings.Opacity;
        bool efFade = _settings.FadeWhenPointerOutside;
        var savedMeterPeople = _settings.ShowOtherPlayers;
        bool savedSummary = _settings.FightSummary;
        try
        {
            _serviceState = efIdentity;
            _serviceHealthy = true;
            _lastBoss = efIdentity;
            _settings.FightSummary = true;
            // Opacity is a percent: 30 must give window Opacity 0.3 with the pointer away while
            // content stays at 1.0, so the fade is applied only once.
            _settings.Opacity = 30;
            PreviewPointer(false);
            if (Math.Abs(Opacity - 0.3) > 0.001 || ((FrameworkElement)Content).Opacity != 1.0)
                throw new Exception("The slider must set the opacity away from the pointer, in a fight too (owner sheet 02.11)");
            await ShowSummary(efIdentity, true);
            // Awaiting an empty ApplicationIdle operation lets queued layout and rendering finish
            // before the notification is measured.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

            var result = LastResultNotification;
            if (result is null)
                throw new Exception("Fight result notification missing");
            if (HeaderGrid.Visibility != Visibility.Visible || SummaryPanel.Visibility == Visibility.Visible ||
                RowsPanel.Visibility != Visibility.Visible)
                throw new Exception("Fight result replaced the main overlay");
            if (Math.Abs(result.Opacity - Opacity) > 0.001 || ((FrameworkElement)result.Content).Opacity != 1.0)
                throw new Exception("Result opacity not synchronized or applied twice");
            // The notification must sit at or below the window Top plus the surface's bottom edge
            // and match its width within half a DIP.
            var surfaceBounds = AttachmentSurface.TransformToAncestor(this)
                .TransformBounds(new Rect(0, 0, AttachmentSurface.ActualWidth, AttachmentSurface.ActualHeight));
            if (result.Top < Top + surfaceBounds.Bottom || Math.Abs(result.Width - surfaceBounds.Width) > 0.5)
                throw new Exception("Fight result not aligned below the last overlay block");
            PreviewPointer(true);
            if (Opacity != 1.0 || result.Opacity != 1.0)
                throw new Exception("Hover did not restore all windows");

            // _lastBoss is moved to another fight before clicking, so the details request must use
            // the notification's own fight; polling allows 40 tries of 25 ms, about one second.
            _lastBoss = efIdentity with { FightId = "next-battle" };
            result.DetailsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            for (int i = 0; i < 40 && fake.LastPlayerDetailFight != efIdentity.FightId; i++)
                await Task.Delay(25);
            if (fake.LastPlayerDetailFight != efIdentity.FightId)
                throw new Exception("Result details selected next battle");

            var click = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonDownEvent
            };
            bool showOthers = _settings.ShowOtherPlayers;
            // Each call must flip ShowOtherPlayers while keeping the same _serviceState instance;
            // a second call flips it back.
            ModeDps_Click(PersonalDpsButton, click);
            if (_settings.ShowOtherPlayers == showOthers || !ReferenceEquals(_serviceState, efIdentity))
                throw new Exception("One-button mode failed or reset battle");
            ModeDps_Click(PersonalDpsButton, click);
            if (_settings.ShowOtherPlayers != showOthers)
                throw new Exception("One-button mode cannot switch back");

            // A 290-wide, 150-high menu anchored at 1800,1000 cannot open right or down on
            // 1920×1080 (1800+290 exceeds 1920), so it must move left and up.
            var placed = OverlayMenuWindow.Placement(new Rect(1800, 1000, 24, 24), new Size(290, 150), new Rect(0, 0, 1920, 1080));
            if (placed.Right > 1920 || placed.Bottom > 1080 || placed.Left >= 1800 || placed.Top >= 1000)
                throw new Exception("Menu did not fall back left/up within monitor");

            var position = new Point(Left, Top);
            // The menu must be owned, topmost and fully opaque, and opening it must not move the
            // overlay.
            var menu = PreviewMenu(false);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (menu.Owner != this || !menu.Topmost || new Point(Left, Top) != position || menu.Opacity != 1.0)
                throw new Exception("Owned menu layering/opacity moved the main overlay");
            var workArea = WindowDrag.OwnerWorkArea(this);
            if (menu.Left < workArea.Left || menu.Top < workArea.Top ||
                menu.Left + menu.ActualWidth > workArea.Right || menu.Top + menu.ActualHeight > workArea.Bottom)
                throw new Exception("Native menu escaped monitor");
            menu.Close();
            result.Close();
            // With the fight cleared and no service state, idle opacity must equal the combat
            // value 0.3.
            _resultNotified.Remove(efIdentity.FightId);
            _serviceState = null;
            PreviewPointer(false);
            if (Math.Abs(Opacity - 0.3) > 0.001)
                throw new Exception("Idle final opacity differs from combat");
            Console.WriteLine("Iteration 104 PASSED: final 30% idle/combat, shared opacity without double fade, independent result and snapshot, single mode button, menu edge placement, 10-second lifetime/queue/pause.");
        }
        finally
        {
            // Restores every saved value even after a failed check, then reapplies the hover
            // state.
            _serviceState = efSavedState;
            _lastBoss = efLastBoss;
            _settings.PointerOutsideOpacity = efOutsideOpacity;
            _settings.Opacity = efOpacity;
            _settings.FadeWhenPointerOutside = efFade;
            _settings.ShowOtherPlayers = savedMeterPeople;
            _settings.FightSummary = savedSummary;
            PreviewPointer(true);
        }
    }
}
