/*
 * Keeps the PRO licence state in step with server answers and drives the UI that depends on it.
 * ApplyLicence persists an answer to _config, hands it to ProAccessSession and compares the grant
 * before and after, calling RevokePaidFeatures when it is lost. RefreshLicense and
 * ProActivate_Click fetch answers and use _licenseRequestVersion so that only the newest reply is
 * applied, while ScheduleExpiry and LicenceExpired re-check the cached grant on a timer. The rest
 * draws the status, trial and lock bars, the ranking toast, and the animated sky and arc behind
 * the window.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class MainWindow {
    private void ApplyLicence(License.Answer a) {
        bool wasLicensed = _licensed;
        // This check runs before the new answer is stored, so a cached grant that has already
        // lapsed is torn down even when the answer renews it.
        if (wasLicensed && !CachedLicence()) RevokePaidFeatures();
        // A valid answer can carry a replacement key, which overwrites both the stored key and the
        // text box.
        if (!string.IsNullOrEmpty(a.ReplacedBy) && a.Valid) { _config.LicenseKey = a.ReplacedBy; ProKey.Text = a.ReplacedBy; }
        _config.LicenseValid = a.Valid;
        _config.LicenseUntil = a.Until;
        _config.LicenseChecked = System.DateTime.Now;
        _config.Save();
        ProAccessSession.Current.Apply(_config.LicenseKey, a);
        _licensed = CachedLicence();
        // This second check catches a grant that the new answer withdraws.
        if (wasLicensed && !_licensed) RevokePaidFeatures();
        // When entitlement changes in either direction, the overlay switch follows it and the view
        // returns to page 1.
        if (wasLicensed != FarmEntitled) { FarmOverlaySwitch.IsEnabled = FarmEntitled; Page(1); }
        ShowPro(a.Valid ? null : License.Explain(a));
    }

    private async Task RefreshLicense() {
        if (App.Smoke) { ShowPro(null); return; }
        // Only one background check runs at a time, and none runs while a manual activation has
        // ProActivate disabled.
        if (_licenseChecking || !ProActivate.IsEnabled) return;
        _licenseChecking = true;
        // Each request takes a new version number; a reply whose number is no longer current has
        // been overtaken by a later check or activation and is dropped.
        int version = ++_licenseRequestVersion;
        try {
        var key = _config.LicenseKey;
        if (string.IsNullOrEmpty(key)) {
            var restored = await License.Restore();
            if (version != _licenseRequestVersion) return;
            ScheduleLicenseCheck(License.RestoreUnavailable);
            // Only a valid restored licence is adopted; any other result just redraws the panel.
            if (restored is { } licence && licence.Answer.Valid) {
                _config.LicenseKey = licence.Key; ProKey.Text = licence.Key; ApplyLicence(licence.Answer); return;
            }
            ShowPro(null);
            return;
        }
        var a = await License.Check(key);
        // The reply is also dropped if the stored key changed while the request was in flight.
        if (version != _licenseRequestVersion || !string.Equals(key, _config.LicenseKey, System.StringComparison.OrdinalIgnoreCase)) return;
        // The flag is true when no answer came back or the server answered busy; then nothing is
        // applied, and a message appears only if the cached grant no longer holds.
        ScheduleLicenseCheck(a == null || a.Reason == "busy");
        if (a != null && a.Reason != "busy") ApplyLicence(a);
        else ShowPro(!CachedLicence() ? a?.Reason == "busy" ? License.Explain(a) : Lang.L("cs136") + " " + Lang.L("licRetryHint") : null);
        } finally { _licenseChecking = false; }
    }

    private void ScheduleExpiry() {
        _expiryTimer?.Stop();
        if (App.Smoke || !_licensed) return;
        var left = ProAccessSession.Current.Remaining;
        // With 20 minutes left the timer fires at 20 min 1 s, so expiry has surely passed; if the
        // grant is already due it fires after one second, and with more than an hour left it fires
        // after an hour, when LicenceExpired checks again.
        _expiryTimer = new System.Windows.Threading.DispatcherTimer { Interval = left <= System.TimeSpan.Zero ? System.TimeSpan.FromSeconds(1) : left < System.TimeSpan.FromHours(1) ? left + System.TimeSpan.FromSeconds(1) : System.TimeSpan.FromHours(1) };
        // The timer is stopped on its first tick, so each schedule fires once.
        _expiryTimer.Tick += (_, _) => { _expiryTimer?.Stop(); LicenceExpired(); };
        _expiryTimer.Start();
    }

    private void LicenceExpired() {
        bool was = _licensed;
        _licensed = CachedLicence();
        // Revocation runs only when a grant was held and is now gone; the current page is redrawn
        // so its lock state updates.
        if (was && !FarmEntitled) {
            RevokePaidFeatures();
            FarmOverlaySwitch.IsEnabled = false;
            var current = MainMenu.Items.OfType<MenuItem>().FirstOrDefault(i => i.IsChecked)?.Tag as string;
            // The checked menu item's Tag holds its page number; page 1 is used if no item is
            // checked or the tag is not a number.
            Page(current != null && int.TryParse(current, out int n) ? n : 1);
            ShowPro(Lang.L("cs519"));
            return;
        }
        // The grant still holds, so a new timer is set from the remaining time.
        ScheduleExpiry();
    }

    private void ShowPro(string? problem = null) {
        // Outside smoke mode a lapsed cached grant is revoked before the status is redrawn; in
        // smoke mode _licensed keeps its value.
        if (!App.Smoke && _licensed && !CachedLicence()) RevokePaidFeatures();
        _licensed = App.Smoke ? _licensed : CachedLicence();
        ScheduleExpiry();
        if (ProKey.Text.Length == 0) ProKey.Text = _config.LicenseKey;
        UpdateProStatus(); ProHint.Text = problem ?? ""; ProHint.Visibility = string.IsNullOrEmpty(problem) ? Visibility.Collapsed : Visibility.Visible;
        UpdateTrialButtons();
    }

    // Record put the player on the community list: a toast with a card offer.
    private void ShowRankPlace(DpsRecords.Kill kill) {
        // The subtitle joins an optional record marker, the top-percent place and, when AllPlace
        // is above zero, the all-time place.
        string where = (kill.Record ? Lang.L("rankRecord") + " · " : "") + Lang.L("rankTop", KillCard.TopPercent(kill.Place, kill.Of))
            + (kill.AllPlace > 0 ? " · " + Lang.L("rankAllTime", kill.AllPlace, kill.AllOf) : "");
        AlertToast.ShowAction(Lang.L("rankPlace", kill.Place, kill.Of, KillCard.ClassName(kill.Self.Class), kill.Boss),
            Lang.L("rankCard"), () => _ = ShareKill(kill), where);
    }

    private async Task ShareKill(DpsRecords.Kill kill) {
        // Any failure while rendering or saving the card ends in a failure toast instead of an
        // exception.
        try {
            // Servers without a known name are shown by their raw value.
            string server = ServerNames.Name(kill.Self.Server) ?? kill.Self.Server.ToString();
            var image = await KillCard.Render(kill, server, _icons);
            AlertToast.ShowOpenFolder(Lang.L("rankCardSaved"), KillCard.SaveAndCopy(image));
        } catch { AlertToast.Show(Lang.L("reportFailed"), "aether"); }
    }

    private void RankShowName_Click(object sender, RoutedEventArgs e) {
        _config.RankingShowName = RankShowName.IsChecked == true;
        // The choice is copied into DpsRecords at once and also saved so it survives a restart.
        DpsRecords.ShowName = _config.RankingShowName;
        _config.Save();
    }

    private void RankOpen_Click(object sender, RoutedEventArgs e) {
        // Errors from launching the browser are ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://ranking-site.example/tracker/ranking/?src=app") { UseShellExecute = true }); }
        catch { }
    }

    private async void ProTrial_Click(object sender, RoutedEventArgs e) {
        // Both trial buttons stay disabled while the request runs; the finally block re-enables
        // them, and UpdateTrialButtons then decides whether they show.
        ProTrialBar.IsEnabled = ProTrial.IsEnabled = false;
        try {
            var (key, reason) = await License.Trial();
            // A trial refused as already used falls back to restoring a licence, and a valid
            // restore continues as if the trial had returned its key.
            if (key == null && reason == "trial-used" && await License.Restore() is { Answer.Valid: true } restored) { key = restored.Key; reason = null; }
            if (key == null) {
                if (reason == "trial-used") { _config.TrialUsed = true; _config.Save(); }
                Page(8); ShowPro(reason == "trial-used" ? Lang.L("proTrialUsed") : reason == null ? Lang.L("cs136") : License.Explain(new License.Answer(false, null, null, reason)));
                return;
            }
            // The new key goes through the normal activation path, so it is checked and stored
            // like a typed key.
            _config.TrialUsed = true; _config.Save(); Page(8); ProKey.Text = key; ProActivate_Click(ProActivate, e);
        } finally { ProTrialBar.IsEnabled = ProTrial.IsEnabled = true; UpdateTrialButtons(); }
    }

    /// <summary>
    /// The trial offer shows only without entitlement, with no trial used and with no stored key.
    /// </summary>
    private void UpdateTrialButtons() => ProTrial.Visibility = ProTrialBar.Visibility =
        !FarmEntitled && !_config.TrialUsed && string.IsNullOrEmpty(_config.LicenseKey) ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateProUntil() {
        // LicenseUntil is milliseconds since the Unix epoch, shown in local time; a null value
        // means the grant has no end date.
        ProUntilText.Text = FarmEntitled
            ? _config.LicenseUntil is { } untilMs ? Lang.L("proUntilBar", System.DateTimeOffset.FromUnixTimeMilliseconds(untilMs).LocalDateTime) : Lang.L("proForeverBar")
            : "";
        ProUntilText.Visibility = ProUntilText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void ProActivate_Click(object sender, RoutedEventArgs e) {
        var key = ProKey.Text.Trim().ToUpperInvariant();
        // The key is trimmed and upper-cased, then must be "DBA2" followed by three dash-separated
        // groups of four letters or digits; anything else is rejected without a request.
        if (!Regex.IsMatch(key, "^DBA2(-[0-9A-Z]{4}){3}$")) { ShowPro(Lang.L("cs135")); return; }
        ProActivate.IsEnabled = false;
        try {
        int version = ++_licenseRequestVersion;
        // When the typed key differs from the stored one, the stored key is sent as the second
        // argument; for the same key null is sent.
        var a = await License.Check(key, string.Equals(_config.LicenseKey, key, System.StringComparison.OrdinalIgnoreCase) ? null : _config.LicenseKey);
        if (version != _licenseRequestVersion) return;
        ScheduleLicenseCheck(a == null || a.Reason == "busy");
        // No reply shows a connection message, plus a retry hint when the stored key is
        // re-checked; busy shows the explanation; an invalid new key only shows why and leaves the
        // stored key and grant as they are; any other answer is applied, storing the key only when
        // valid, and a valid moved licence adds a notice.
        if (a == null) ShowPro(Lang.L("cs136") + (string.Equals(key, _config.LicenseKey, System.StringComparison.OrdinalIgnoreCase) ? " " + Lang.L("licRetryHint") : ""));
        else if (a.Reason == "busy") ShowPro(License.Explain(a));
        else if (!a.Valid && !string.Equals(key, _config.LicenseKey, System.StringComparison.OrdinalIgnoreCase)) ShowPro(License.Explain(a));
        else { if (a.Valid) { _config.LicenseKey = key; ProKey.Text = key; } ApplyLicence(a); if (a.Valid && a.Moved) ShowPro(Lang.L("cs137")); }
        } finally { ProActivate.IsEnabled = true; }
    }

    private void ProEnterKey_Click(object sender, RoutedEventArgs e) {
        OpenSettingsSection("pro");
        // Scrolling and focus wait for Loaded priority so the settings page that was just switched
        // to is laid out first.
        Dispatcher.BeginInvoke(() => { ProCard.BringIntoView(); ProKey.Focus(); },
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Page 8 on one section, e.g. "pro", where ProCard and the key box are.</summary>
    private void OpenSettingsSection(string section) {
        _settingsSection = section;
        // Tabs are matched to the section by their Uid.
        foreach (var tab in SettingsNav.Children.OfType<RadioButton>()) tab.IsChecked = tab.Uid == section;
        Page(8);
    }

    /// <summary>
    /// Days are rounded up and floored at zero: 2.1 days left gives 3, a past end gives 0, and no
    /// entitlement or no end date gives null.
    /// </summary>
    private int? ProDaysLeft => FarmEntitled && _config.LicenseUntil is { } until
        ? System.Math.Max(0, (int)System.Math.Ceiling((System.DateTimeOffset.FromUnixTimeMilliseconds(until) - System.DateTimeOffset.Now).TotalDays))
        : null;

    // The full answer: until when, and how much is left.
    private void UpdateProStatus() => ProStatus.Text = FarmEntitled
        ? (_config.LicenseUntil is { } u
            ? Lang.L("cs133", System.DateTimeOffset.FromUnixTimeMilliseconds(u).LocalDateTime, ProLeftText())
            : Lang.L("cs134"))
        : Lang.L("cs132");

    // The time that is left: days first, to the hour when a day or less remains.
    private string ProLeftText() {
        // With 90 minutes left this yields 2 hours and with 30 seconds it yields 1 minute; with no
        // end date the span is zero, which also shows 1 minute.
        var left = _config.LicenseUntil is { } until
            ? System.DateTimeOffset.FromUnixTimeMilliseconds(until) - System.DateTimeOffset.Now
            : System.TimeSpan.Zero;
        // GetValueOrDefault yields 0 when ProDaysLeft is null because entitlement has lapsed.
        if (left.TotalDays >= 1) return DaysText(ProDaysLeft.GetValueOrDefault());
        if (left.TotalMinutes >= 60) return Lang.L("proLeftHours", (int)System.Math.Ceiling(left.TotalHours));
        return Lang.L("proLeftMin", System.Math.Max(1, (int)System.Math.Ceiling(left.TotalMinutes)));
    }

    // A day count in the right form of the language.
    internal static string DaysText(int n) => Lang.Language == "en"
        ? n == 1 ? "1 day" : $"{n} days"
        : $"{n} " + ((n % 10 == 1 && n % 100 != 11) ? "день" : (n % 10 is >= 2 and <= 4 && (n % 100 < 10 || n % 100 >= 20) ? "дня" : "дней"));

    private void UpdateProBar(bool locked) {
        UpdateProUntil();
        UpdateTrialButtons(); UpdateProStatus();
        // The ending notice appears only for an unlocked page with three or fewer whole days left,
        // unless the user has closed it.
        bool lastDays = !locked && !_expiryClosed && ProDaysLeft is { } n && n <= 3;
        ProLock.Visibility = locked || lastDays ? Visibility.Visible : Visibility.Collapsed;
        ProEnterKeyButton.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        ProLockClose.Visibility = lastDays ? Visibility.Visible : Visibility.Collapsed;
        ProBuyButton.Content = lastDays ? Lang.L("uiProRenew") : Lang.L("uiProBuy");
        if (locked) { ProLockTitle.Text = Lang.L("uiProLockTitle"); ProLockText.Text = Lang.L("uiProLockText"); }
        else if (lastDays) { ProLockTitle.Text = Lang.L("uiProEndingTitle", ProLeftText()); ProLockText.Text = Lang.L("uiProEndingText"); }
    }

    /// <summary>
    /// Closing sets _expiryClosed, which keeps lastDays false on later redraws.
    /// </summary>
    private void ProLockClose_Click(object sender, RoutedEventArgs e) { _expiryClosed = true; ProLock.Visibility = Visibility.Collapsed; }

    // The sky behind everything: slowly drifting stars.
    private void BuildSky() {
        var c = new Canvas { Width = 1400, Height = 900 };
        // A fixed seed gives the same star layout on every run.
        var r = new System.Random(26);
        for (int i = 0; i < 65; i++) {
            // Every ninth star is larger: with 65 stars that is 8 of them (i = 0, 9, ..., 63).
            double d = i % 9 == 0 ? 2.3 : 1.1;
            // Alpha ranges from 70 to 209, so stars differ in brightness but none is opaque.
            var s = new System.Windows.Shapes.Ellipse { Width = d, Height = d,
                Fill = new SolidColorBrush(Color.FromArgb((byte)(70 + r.Next(140)), 0x75, 0x99, 0xFF)) };
            Canvas.SetLeft(s, r.Next(1300)); Canvas.SetTop(s, r.Next(780));
            c.Children.Add(s);
        }
        Sky.Children.Add(c);
        // The star canvas drifts 40 px to the right over 180 s and back again, without end.
        var slide = new System.Windows.Media.Animation.DoubleAnimation(0, 40, TimeSpan.FromSeconds(180))
            { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, AutoReverse = true };
        c.RenderTransform = new System.Windows.Media.TranslateTransform();
        System.Windows.Media.Animation.Storyboard.SetTarget(slide, c);
        System.Windows.Media.Animation.Storyboard.SetTargetProperty(slide, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
        // The animation is only added here; ApplyRenderPolicy starts it once the window has
        // loaded.
        _skyMotion.Children.Add(slide);
        _arcLayer = new Canvas(); Sky.Children.Add(_arcLayer);
        // Owner can only be set once this window is shown, so it is assigned on Loaded.
        Loaded += (_, _) => { if (_chest.Owner == null) _chest.Owner = this; ApplyRenderPolicy(); };
        RenderPolicy.Changed += ApplyRenderPolicy;
        // Unsubscribing on Closed keeps the closed window from handling later policy changes.
        Closed += (_, _) => RenderPolicy.Changed -= ApplyRenderPolicy;
        SizeChanged += (_, _) => BuildArc();
        StateChanged += (_, _) => {
            if (RenderPolicy.LowLoad) return; // never resume decorative work in low-load mode
            // Both storyboards are paused while minimized and resumed when restored.
            if (WindowState == WindowState.Minimized) { _skyMotion.Pause(this); _arcMotion?.Pause(this); }
            else { _skyMotion.Resume(this); _arcMotion?.Resume(this); }
        };
    }

    private void ApplyRenderPolicy() {
        // Before load, or before BuildSky has made the arc layer, there is nothing to start yet.
        if (!IsLoaded || _arcLayer is null) return;
        // Both storyboards are removed first so repeated policy changes do not stack animations.
        _skyMotion.Remove(this); _arcMotion?.Remove(this);
        if (!RenderPolicy.LowLoad) _skyMotion.Begin(this, true);
        BuildArc(); RenderPolicy.ApplyWindow(this);
        RenderDiagnostics.Write($"mainwindow low-load={RenderPolicy.LowLoad} decorative-animations={!RenderPolicy.LowLoad}");
    }

    // The decorative arc over the hero band: an ellipse outline ArcW×ArcH tilted ArcTilt degrees, its
    // top ArcTop above HeroTop, centred over the pages right of the side column (SideW). Rebuilt on
    // every resize; it sways slowly unless the render policy asks for low load.
    private void BuildArc() {
        if (_arcLayer is null) return;
        _arcMotion?.Remove(this);
        _arcLayer.Children.Clear();
        // A window no wider than the side column leaves the arc layer empty.
        if (ActualWidth <= SideW) return;
        var arc = new System.Windows.Shapes.Ellipse { Width = ArcW, Height = ArcH, StrokeThickness = 1.2,
            Stroke = new LinearGradientBrush(Color.FromArgb(0x66, 0x9A, 0xB8, 0xFF), Color.FromArgb(0, 0x9A, 0xB8, 0xFF), 90),
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new RotateTransform(ArcTilt) };
        // The arc's centre sits at the middle of the width right of the side column; if ArcW is
        // wider than that area, it starts left of it.
        Canvas.SetLeft(arc, SideW + (ActualWidth - SideW - ArcW) / 2);
        Canvas.SetTop(arc, HeroTop + ArcTop);
        _arcLayer.Children.Add(arc);
        // In low-load mode the arc stays still and no storyboard is kept.
        if (RenderPolicy.LowLoad) { _arcMotion = null; return; }
        var sway = new System.Windows.Media.Animation.DoubleAnimation(ArcTilt, ArcTilt + 6, TimeSpan.FromSeconds(120))
            { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, AutoReverse = true };
        System.Windows.Media.Animation.Storyboard.SetTarget(sway, arc);
        System.Windows.Media.Animation.Storyboard.SetTargetProperty(sway, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
        _arcMotion = new System.Windows.Media.Animation.Storyboard();
        _arcMotion.Children.Add(sway);
        // Starting as controllable lets the StateChanged handler pause and resume it and lets
        // ApplyRenderPolicy remove it.
        _arcMotion.Begin(this, true);
        // StateChanged fires only on a change, so an arc rebuilt while minimized must be paused
        // here.
        if (WindowState == WindowState.Minimized) _arcMotion.Pause(this);
    }

    private void Attach() {
        // While replaying, status and player name come from the replay instead of live capture.
        StatusText.Text = _replaying ? Lang.L("cs138") : _capture.Status;
        var last = _replaying ? _replayName : _capture.Decoder.OwnName;
        GameChip.Text = last.Length == 0 ? Lang.L("cs139") : Lang.L("cs140", last);
        VersionText.Text = "v" + AppVersion.ToString(3);
        // The title bar names the running version - the one clue a tester has when
        // two copies of the app are installed side by side.
        Title = "TeamMate v" + AppVersion.ToString(3);
        // An empty player name turns the dot to the "Bad" brush, and any name turns it to "Good".
        GameDot.Fill = (Brush)FindResource(last.Length == 0 ? "Bad" : "Good");
        SettingsLogPath.Text = _replaying ? Lang.L("cs138") : _capture.Status;
        ShowCaptureStatus();
    }
}
