/*
 * Drives the capture status line, page navigation, outside links, the theme switch, the news feed
 * and self-update. News comes from a cache file or the embedded list and is then refreshed from
 * NewsUrls. NewerVersion picks the first entry whose version parses higher than AppVersion.
 * StartUpdate downloads that version's installer with progress and a stall timeout, checks its
 * SHA-256, writes a pending-update record, starts the installer and shuts down. On a later start,
 * ShowFinishedUpdate reads that record to report success or failure. _updating and _updateWindow
 * keep one download and one update window at a time.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using Path = System.IO.Path;
using Separator = System.Windows.Controls.Separator;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    private void ShowCaptureStatus()
    {
        // Шина считается рабочей, если в ней что-то есть — и в живом классе, и после «Открыть лог».
        var live = _capture.Decoder.Stream.Length > 0 || _replaying;
        ChatDot.Fill = (Brush)FindResource(live ? "Good" : "Bad");
        ChatChip.Text = live ? Lang.L("cs143") : Lang.L("cs144");
        HomeStatus.Text = _paused ? Lang.L("cs145") : "";
        // The warning is shown only outside smoke mode, and only when the capture status contains
        // one of the two fragments, compared without regard to case.
        CaptureWarning.Visibility = !App.Smoke && (_capture.Status.Contains("ошиб", StringComparison.OrdinalIgnoreCase)
             || _capture.Status.Contains("Npcap", StringComparison.OrdinalIgnoreCase)
            ) ? Visibility.Visible : Visibility.Collapsed;
        CaptureWarning.Text = CaptureWarning.Visibility == Visibility.Visible ? Lang.L("cs146") + _capture.Status : "";
        HomeSessionName.Text = _session?.Name ?? _pendingName ?? Lang.L("cs147");
        // The report button shows when there is a live session, a report being shown or any
        // history.
        HomeReportButton.Visibility = _session != null || _showing != null || _history.All.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        SessionName.Text = Lang.L("cs148", _session?.Name ?? "—");
        SessionWhere.Text = Lang.L("cs149", _session?.Location ?? "—");
    }

    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tag } && int.TryParse(tag, out var page)) Page(page);
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Convert.ToString lets the Tag be either a string or a number.
        if (sender is not Button { Tag: var tag } || !int.TryParse(Convert.ToString(tag), out var page)) return;
        CloseNavWindows();
        if (page == 17)
        {
            // The pet page is rebuilt only when it is missing or its free-mode flag no longer
            // matches the entitlement.
            if (_petPage == null || _petPage.IsFree != !FarmEntitled)
                _petPage = new PetCollectionPage(
                    _pets, _config, !FarmEntitled, () => Page(15),
                    onChanged: () => _overlay?.Refresh());
            PetPageHost.Content = _petPage;
            Page(17);
            return;
        }
        if (page == 20)
        {
            if (_achievementPage == null || _achievementPage.IsFree != !FarmEntitled)
            {
                _achievementPage = new AchievementWindow(_achievements, _achievementCatalog, !FarmEntitled, () => Page(15),
                    () => _config.Alerts.ShowBattlePasses,
                    on => { _config.Alerts.ShowBattlePasses = on; _config.Save(); },
                    notifyModeGet: () => _config.Alerts.AchievementNotifyMode,
                    onNotifyMode: mode => { _config.Alerts.AchievementNotifyMode = mode; _config.Save(); },
                    overlayGet: () => _config.Overlay.ShowAchievementsInOverlay,
                    overlaySet: on => { _config.Overlay.ShowAchievementsInOverlay = on; _config.Save(); _overlay?.Refresh(); });
                _achievementPage.SmartLinkRequested += kind =>
                {
                    // "notifications" opens page 8. "cube" opens page 12 and turns on CubeArrow
                    // only if the cubes were accepted. Other kinds are ignored.
                    if (kind == "notifications") Page(8);
                    else if (kind == "cube")
                    {
                        if (_config.CubesAccepted) { _config.CubeArrow = true; _config.Save(); }
                        Page(12);
                    }
                };
                AchievementPageHost.Content = _achievementPage;
            }
            Page(20);
            return;
        }
        if (page == 21)
        {
            // Pages 21 and 23 get a new page object on every visit.
            HostedPageContent.Content = new BlackCloudPage(_config);
            Page(21);
            return;
        }
        if (page == 23)
        {
            HostedPageContent.Content = new SupportPage();
            Page(23);
            return;
        }
        if (page == 18)
        {
            // Without the entitlement this goes to page 15 instead.
            if (!FarmEntitled) { Page(15); return; }
            string own;
            int server;
            // Both values are read under one lock so the name and the server come from the same
            // decoder state.
            lock (_capture.Decoder) { own = _capture.Decoder.OwnName; server = _capture.Decoder.ServerId; }
            server = Services.Characters.ResolveServer(own, server);
            HostedPageContent.Content = TakeContent(new ProgressWindow(_progress, _history.All, _session, own, server, true));
            Page(18);
            return;
        }
        Page(page);
    }

    private void PickLog_MenuClick(object sender, RoutedEventArgs e) => PickLog_Click(sender, null!);

    private void SiteMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tag }) OpenSite(tag);
    }

    private void Brand_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Page(1); }
    private void Footer_Click(object sender, MouseButtonEventArgs e) => OpenSite("");
    private void Telegram_Click(object sender, MouseButtonEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://t.me/tracker_channel") { UseShellExecute = true });
    private void Discord_Click(object sender, MouseButtonEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://discord.gg/example-invite") { UseShellExecute = true });
    private void TelegramLink_MouseEnter(object sender, MouseEventArgs e) => TelegramIcon.Opacity = 1;
    private void TelegramLink_MouseLeave(object sender, MouseEventArgs e) => TelegramIcon.Opacity = 0.86;
    private void Mirror_Click(object sender, MouseButtonEventArgs e) =>
        Process.Start(new ProcessStartInfo("https://tracker.example/" + (Lang.Language == "en" ? "en/" : "")) { UseShellExecute = true });

    private void ThemeOrb_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Toggles between the two theme names. Any other saved value switches to "nebula".
        _config.Theme = _config.Theme == "nebula" ? "nebula-light" : "nebula";
        _config.Save();
        Themes.Apply(_config.Theme);
        // The visible pages are redrawn after the theme is applied, so they pick up the new
        // resources.
        ShowSettings();
        ShowTiles();
        if (PageDetails.Visibility == Visibility.Visible) ShowDetails(_showing);
    }

    private static void OpenSite(string section) => Process.Start(
        new ProcessStartInfo(SiteBase + "/" + section.Trim('/') + (section.Length == 0 ? "" : "/")) { UseShellExecute = true });

    private static List<NewsEntry> ParseNews(string json) =>
        (JsonSerializer.Deserialize<List<NewsEntry>>(json) ?? [])
        .Where(n => n.title != null && n.items != null).ToList();

    private static List<NewsEntry> LoadNews()
    {
        // The cache is used only when it parses to at least one entry. A missing, empty or broken
        // file falls through to the embedded list.
        try { if (File.Exists(NewsCache)) { var list = ParseNews(File.ReadAllText(NewsCache)); if (list.Count > 0) return list; } }
        catch { }
        using var s = typeof(MainWindow).Assembly.GetManifestResourceStream("AionDropTracker.tracker_news.json");
        // Without the embedded resource the result is an empty list.
        return s == null ? [] : JsonSerializer.Deserialize<List<NewsEntry>>(s) ?? [];
    }

    // Свежие записи подменяют вшитые, если сеть есть. Кеш не трогаем, пока сеть не выдала свой список.
    private async Task RefreshNews()
    {
        // Smoke mode makes no network calls and only redraws the news state.
        if (App.Smoke) { ShowNewsState(); return; }
        foreach (var url in NewsUrls)
        {
            try
            {
                var json = await NewsHttp.GetStringAsync(url);
                var parsed = ParseNews(json);
                // A source that yields no usable entries is skipped in favour of the next URL.
                if (parsed.Count == 0) continue;
                // The site host is the URL up to "/tracker/". A URL without that part throws
                // inside the try and moves on to the next source.
                _siteHost = url[..url.IndexOf("/tracker/", StringComparison.Ordinal)];
                _news = parsed;
                // Failing to write the cache does not discard the news just loaded.
                try { File.WriteAllText(NewsCache, json); } catch { }
                break;
            }
            catch { }
        }
        ShowNewsState();
    }

    // Версию сравниваем числом.
    private NewsEntry? NewerVersion => _news.FirstOrDefault(n => Version.TryParse(n.version, out var v) && v > AppVersion);

    private void ShowNewsState()
    {
        // The news counts as unread when the first entry's key differs from the one last marked as
        // seen.
        var unread = _news.Count > 0 && _news[0].Key != _config.NewsSeen;
        NewsNav.Content = unread ? Lang.L("cs151") : Lang.L("cs152");
        var upd = NewerVersion;
        NewsUpdate.Visibility = upd != null ? Visibility.Visible : Visibility.Collapsed;
        if (upd != null)
            NewsUpdateText.Text = Lang.L("cs153", upd.version, AppVersion.ToString(3));
        // The toast shows until HideUpdateToast records this version. It fades in only when it is
        // not already visible.
        var toast = upd != null && _config.UpdateToastSeen != upd.version;
        if (toast && UpdateToast.Visibility != Visibility.Visible)
        {
            UpdateToastText.Text = Lang.L("cs153", upd!.version, AppVersion.ToString(3)) + " " + upd.DisplayTitle + ".";
            UpdateToast.Visibility = Visibility.Visible;
            UpdateToast.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350)));
        }
        else if (!toast) UpdateToast.Visibility = Visibility.Collapsed;
        // The list is rebound only while the news page is shown.
        if (PageNews.Visibility == Visibility.Visible) NewsList.ItemsSource = _news;
    }

    private void NewsDownload_Click(object sender, RoutedEventArgs e) => StartUpdate();

    private static string UpdateFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroDor", "updates");

    private static string PendingUpdateFile => Path.Combine(UpdateFolder, "pending-update.json");

    private UpdateWindow OpenUpdateWindow()
    {
        // Reuses the open update window so there is only ever one.
        if (_updateWindow != null) return _updateWindow;
        var window = new UpdateWindow();
        window.CancelRequested += () => { _updateCancel?.Cancel(); window.Close(); };
        window.RetryRequested += () => StartUpdate();
        window.SiteRequested += () => OpenSite("tracker");
        window.NewsRequested += () => { Show(); Activate(); Page(13); };
        // The identity check keeps an old window's close event from clearing a newer window.
        window.Closed += (_, _) => { if (_updateWindow == window) _updateWindow = null; };
        return _updateWindow = window;
    }

    private async Task StartUpdate()
    {
        var newer = NewerVersion;
        var hash = newer?.sha256;
        // Without a 64-character hash there is nothing to check the download against, so the site
        // opens instead.
        if (hash is not { Length: 64 }) { OpenSite("tracker"); return; }
        // A second request while a download is running only brings the window forward.
        if (_updating) { _updateWindow?.Activate(); return; }
        _updating = true;
        UpdateToast.Visibility = Visibility.Collapsed;
        var window = OpenUpdateWindow();
        window.ShowDownload(newer!.version, 0, 0, 0);
        if (!window.IsVisible) window.Show();
        window.Activate();
        using var cancel = new CancellationTokenSource();
        _updateCancel = cancel;
        // The linked source is cancelled either by the user through cancel or by 30 s without
        // data.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
        stall.CancelAfter(TimeSpan.FromSeconds(30));
        var file = Path.Combine(Path.GetTempPath(), "AlroDor-Tracker-Setup-" + newer.version + ".exe");
        try
        {
            using (var response = await UpdateHttp.GetAsync(_siteHost + "/download/AlroDor-Tracker-Setup-" + newer.version + ".exe",
                System.Net.Http.HttpCompletionOption.ResponseHeadersRead, stall.Token))
            {
                response.EnsureSuccessStatusCode();
                // Total is 0 when the server sends no length.
                var total = response.Content.Headers.ContentLength ?? 0;
                var done = 0L;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(file);
                var buffer = new byte[81_920];
                var clock = System.Diagnostics.Stopwatch.StartNew();
                var shownAt = 0L;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, stall.Token);
                    if (read <= 0) break;
                    // The timer is restarted after every chunk, so the limit counts time since the
                    // last data, not the whole download.
                    stall.CancelAfter(TimeSpan.FromSeconds(30));
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Progress is shown at most every 200 ms, plus once when the last byte of a
                    // known total arrives.
                    if (clock.ElapsedMilliseconds - shownAt >= 200 || done == total)
                    {
                        shownAt = clock.ElapsedMilliseconds;
                        // Speed is bytes divided by elapsed seconds, with a 0.2 s floor. For
                        // example, 4 MB after 2 s gives 2 MB/s, and the floor avoids very large
                        // values at the start.
                        window.ShowDownload(newer.version, done, total, done / Math.Max(.2, clock.Elapsed.TotalSeconds));
                    }
                }
            }
            string actual;
            // The using block above has already closed the written file, so the hash covers all of
            // it.
            await using (var stream = File.OpenRead(file))
                actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream));
            // ToHexString returns upper-case hex, so the comparison ignores case.
            if (!actual.Equals(hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("installer checksum differs");
            window.ShowInstall(newer.version);
            Directory.CreateDirectory(UpdateFolder);
            var log = Path.Combine(UpdateFolder, "install-" + newer.version + ".log");
            File.WriteAllText(Path.Combine(UpdateFolder, "last-launch.log"),
                $"{DateTime.UtcNow:O} version={newer.version} directory={AppContext.BaseDirectory} installer={file} log={log}");
            // Records the versions and the time so ShowFinishedUpdate can judge the outcome on the
            // next start.
            File.WriteAllText(PendingUpdateFile,
                JsonSerializer.Serialize(new PendingUpdate(AppVersion.ToString(3), newer.version, DateTime.UtcNow)));
            _updateInstalling = true;
            // The runas verb asks Windows to start the installer elevated. Declining the prompt
            // raises Win32Exception, which is shown as updWinDenied.
            Process.Start(new ProcessStartInfo(file, UpdateInstall.Arguments(AppContext.BaseDirectory, log, Environment.ProcessId,
                Services.Lang.Language)) { UseShellExecute = true, Verb = "runas" });
            // A short wait passes before the meter is stopped and the app exits.
            await Task.Delay(1200);
            if (_dps is not null) await _dps.StopAsync();
            Close();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Resets both flags and removes the pending record. A failed checksum also deletes the
            // downloaded file.
            _updating = false; _updateInstalling = false;
            try { File.Delete(PendingUpdateFile); } catch { }
            if (ex is InvalidDataException) { try { File.Delete(file); } catch { } }
            try
            {
                Directory.CreateDirectory(UpdateFolder);
                File.AppendAllText(Path.Combine(UpdateFolder, "last-launch.log"), $"\n{DateTime.UtcNow:O} {ex.GetType().Name}: {ex.Message}");
            }
            catch { }
            // A user cancel shows no error. A stall cancels only the linked source, so it is
            // reported as updWinStalled.
            if (cancel.IsCancellationRequested) return;
            var why = ex is OperationCanceledException ? Lang.L("updWinStalled")
                : ex is System.ComponentModel.Win32Exception ? Lang.L("updWinDenied") : ex.Message;
            _updateWindow?.ShowError(newer.version, why);
            return;
        }
        finally { if (_updateCancel == cancel) _updateCancel = null; }
    }

    private void ShowFinishedUpdate()
    {
        try
        {
            if (!File.Exists(PendingUpdateFile)) return;
            var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(PendingUpdateFile));
            if (pending is null || !Version.TryParse(pending.To, out var target))
            { File.Delete(PendingUpdateFile); return; }
            // Running the target version or later means the install worked. The done view lists
            // that version's news items, from the current news or from the stored list.
            if (AppVersion >= target)
            {
                File.Delete(PendingUpdateFile);
                var entry = _news.FirstOrDefault(n => n.version == pending.To) ?? LoadNews().FirstOrDefault(n => n.version == pending.To);
                var window = OpenUpdateWindow();
                window.ShowDone(AppVersion.ToString(3), entry?.DisplayItems ?? []);
                window.Show();
                return;
            }
            // A record younger than three minutes is left in place and nothing is shown. An older
            // one is removed and shown as updWinNotInstalled.
            if (DateTime.UtcNow - pending.At <= TimeSpan.FromMinutes(3)) return;
            File.Delete(PendingUpdateFile);
            var failed = OpenUpdateWindow();
            failed.ShowError(pending.To, Lang.L("updWinNotInstalled"));
            failed.Show();
        }
        catch { }
    }

    private void HideUpdateToast()
    {
        // Records the version so the toast does not return for it.
        var n = NewerVersion; if (n != null) { _config.UpdateToastSeen = n.version; _config.Save(); }
        UpdateToast.Visibility = Visibility.Collapsed;
    }

    private void UpdateClose_Click(object sender, MouseButtonEventArgs e) => HideUpdateToast();

    private void ProBuy_Click(object sender, RoutedEventArgs e) => Page(15);

    private static Brush Hex(string hex, double alpha = 1)
    {
        var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
        // The alpha replaces the colour's own alpha. For example, "#FF8800" with 0.5 gives A = 128
        // and keeps R, G and B.
        return new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B));
    }
}
