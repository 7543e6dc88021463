/*
 * Builds the alert-volume rows and test alert, filters the settings cards, and drives the
 * gathering radar and live map for the main window. InitializeGathering connects decoder events to
 * GatheringRadar and starts a 100 ms timer. Each tick of that timer runs UpdateGathering, which
 * reads the native position, discards stale nodes after a process change or a large jump, picks a
 * node for the selected keys, and shows or updates a card docked under the overlay. InitializeMap
 * feeds world messages to _mapLive and records the last map for each character. It also runs a 150
 * ms refresh timer and a 33 ms arrow timer. Busy flags stop async ticks from overlapping, and
 * closed flags set on window close make in-flight reads return early.
 */
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using System.Net.Sockets;
using System.Net.Http;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds every row from scratch on each call. Each group in the fixed list gets a
    /// five-column grid holding an icon, a label, a 0–100 slider snapped to steps of 5, a
    /// percentage and a preview button.
    /// </summary>
    private void DrawGroupVolumes()
    {
        // The handlers below capture this reference as it stands at draw time, so they read and
        // write this same alerts object.
        var a = _config.Alerts;
        EvGroupVolumes.Children.Clear();
        foreach (var g in new[] { "shugo", "rift", "raid", "fieldboss", "shop" })
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
            row.ColumnDefinitions.Add(new ColumnDefinition()); // fills width: the slider takes what is left
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The icon is optional; when it is null, column 0 stays empty and the label still sits
            // in column 1.
            var icon = EventIcons.Overlay(g);
            if (icon is not null)
                row.Children.Add(new Image { Source = icon, Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Left });

            // The "fieldboss" group uses the fbTitle key; the others use an evg_ prefix, so "rift"
            // looks up "evg_rift".
            var label = new TextBlock
            {
                Text = g == "fieldboss" ? Lang.L("fbTitle") : Lang.L($"evg_{g}"),
                FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // A resource reference rather than a fixed brush, so the text colour follows the "Ink"
            // resource if that resource changes.
            label.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            var num = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Text = $"{a.VolumeFor(g)}%" };
            num.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            Grid.SetColumn(num, 3);

            var s = new Slider { Minimum = 0, Maximum = 100, IsSnapToTickEnabled = true, TickFrequency = 5, Value = a.VolumeFor(g), Margin = new Thickness(14, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            // While _eventsLoading is set, changes are ignored and nothing is stored or saved.
            // Otherwise each change stores the integer value for this group, updates the
            // percentage and saves the config, so dragging to 35 stores 35 and shows "35%".
            s.ValueChanged += (_, _) => { if (_eventsLoading) return; a.GroupVolumes[g] = (int)s.Value; num.Text = $"{(int)s.Value}%"; _config.Save(); };
            Grid.SetColumn(s, 2);
            row.Children.Add(s);
            row.Children.Add(num);

            var play = new Button { Content = "▶", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
            // The volume is read at click time, so the preview uses the latest slider value,
            // scaled from 0–100 down to 0.0–1.0.
            play.Click += (_, _) => AlertSound.Play(a.SoundFor(g), a.VolumeFor(g) / 100.0);
            Grid.SetColumn(play, 4);
            row.Children.Add(play);

            EvGroupVolumes.Children.Add(row);
        }
    }

    private void EvTest_Click(object sender, RoutedEventArgs e)
    {
        _overlay?.Pulse();
        // Shows the largest lead from Leads, falling back to 5 when the list is null or empty. For
        // example, leads {10, 3} show 10.
        AlertToast.Show(Lang.L("evToastSoon", Lang.L("evg_shugo"), (_config.Alerts.Leads ?? new List<int> { 5 }).DefaultIfEmpty(5).Max()), "shugo");
        // Plays the shugo sound at the overall Alerts.Volume.
        AlertSound.Play(_config.Alerts.SoundFor("shugo"), _config.Alerts.Volume / 100.0);
    }

    // The top-level cards are sections of ONE page; the search box filters
    // across all of them.
    IEnumerable<FrameworkElement> SettingsCardList() =>
        SettingsCards.Children.OfType<FrameworkElement>().Where(c => c.Uid.Length > 0);

    /// <summary>
    /// With an empty query, only the card whose Uid equals _settingsSection is shown. Otherwise
    /// every card whose collected text contains the query, ignoring case, is shown. The "discord"
    /// card stays hidden without FarmEntitled.
    /// </summary>
    private void ShowSettingsSection()
    {
        // A card already collapsed when the search first runs stays collapsed
        // no matter what is typed.
        _hiddenCards ??= SettingsCardList().Where(c => c.Visibility == Visibility.Collapsed).ToList();
        var q = SettingsSearch.Text.Trim();
        SettingsSearchHint.Visibility = q.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var shown = 0;
        foreach (var card in SettingsCardList())
        {
            // For example, the query "sound" shows a card containing a TextBlock "Alert sound"
            // regardless of the current section, unless that card is in _hiddenCards.
            var show = !_hiddenCards.Contains(card) && ((card.Uid == "discord" && !FarmEntitled) ? false : q.Length == 0 ? card.Uid == _settingsSection : CardText(card).Contains(q, StringComparison.CurrentCultureIgnoreCase));
            card.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Only the first visible card gets no top gap; each later one gets 12, so spacing
            // stays even whichever cards survive the filter.
            if (show) card.Margin = new Thickness(0, shown++ == 0 ? 0 : 12, 0, 0);
        }
        // Shows the empty-result message when no card matched.
        SettingsNothing.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
        SettingsScroll.ScrollToTop();
    }

    /// <summary>All displayed text inside a card (its header + settings rows).</summary>
    private static string CardText(DependencyObject root)
    {
        // Walks the logical tree depth-first, appending TextBlock text and string Content of
        // content controls. Each piece gets a trailing space so words from neighbouring controls
        // cannot join into a false match.
        var s = new StringBuilder();
        void Walk(object? o)
        {
            if (o is TextBlock tb) s.Append(tb.Text).Append(' ');
            else if (o is ContentControl { Content: string cs }) s.Append(cs).Append(' ');
            if (o is DependencyObject d) foreach (var c in LogicalTreeHelper.GetChildren(d)) Walk(c);
        }
        Walk(root);
        return s.ToString();
    }

    /// <summary>Switches the settings card shown (card per RadioButton Uid).</summary>
    private void SettingsNav_Checked(object sender, RoutedEventArgs e)
    {
        // A sender without a Uid leaves the current section unchanged.
        if (sender is FrameworkElement f && f.Uid is string u && u.Length > 0) _settingsSection = u;

        // Without FarmEntitled, the discord section is redirected to "pro" and the radio buttons
        // are re-checked to match. This call then returns without redrawing.
        if (_settingsSection == "discord" && !FarmEntitled)
        {
            _settingsSection = "pro";
            foreach (var rb in SettingsNav.Children.OfType<RadioButton>()) rb.IsChecked = rb.Uid == "pro";
            return;
        }

        // Before the window has loaded, only the chosen section is recorded.
        if (!IsLoaded) return;
        // A non-empty search is cleared; when the box is already empty, the view is redrawn
        // directly.
        if (SettingsSearch.Text.Length > 0) SettingsSearch.Text = "";
        else ShowSettingsSection();
    }

    /// <summary>Just the field-boss alert settings.</summary>
    private void FieldBosses_Click(object sender, RoutedEventArgs e)
    {
        FieldBossWindow.Open(this, _config, 0);
    }

    void OverlaySettings_Click(object sender, RoutedEventArgs e) => OverlaySettingsWindow.Open(_config, _icons, this);

    void SettingsSearch_Changed(object sender, TextChangedEventArgs e) { if (IsLoaded) ShowSettingsSection(); }
    /// <summary>
    /// Counts a move of more than 250 metres as a transition only if it came within 3 seconds of
    /// the previous sample or after the position was lost. A 300 m move after 1 s qualifies; the
    /// same move after 10 s with no loss does not.
    /// </summary>
    static bool GatheringPositionTransition(CubeNativePosition.Position previous, CubeNativePosition.Position current, TimeSpan gap, bool recovered)
        => previous.Towards(current.X, current.Y, current.Z).Metres > 250d && (gap < TimeSpan.FromSeconds(3) || recovered);

    void InitializeGathering()
    {
        _gatherCatalog = new();
        _gatherSettings = GatheringSettings.Load();
        // Drops saved selections whose key no longer exists in the catalog.
        _gatherSettings.SelectedKeys.RemoveAll(key => _gatherCatalog.Find(key) is null);
        _gatherRadar = new GatheringRadar(_gatherCatalog);
        _capture.Decoder.WorldMessageObserved += _gatherRadar.Observe;
        _capture.Decoder.WorldArrived += _gatherRadar.BeginWorld;
        // Runs on the dispatcher and rereads the decoder under its lock. An event whose name or
        // server no longer matches the decoder is stale and is ignored.
        _capture.Decoder.CharacterIdentityChanged += (name, server) => Dispatcher.BeginInvoke(() =>
        {
            uint id;
            lock (_capture.Decoder)
            {
                if (_capture.Decoder.OwnName != name || server > 0 && _capture.Decoder.ServerId != server) return;
                id = _capture.Decoder.OwnId;
            }
            // Zero ids, empty names and zero servers count as unknown, so the first identity does
            // not reset anything. Any mismatch with a known value resets the radar and tracking
            // state and closes the card and navigation.
            if (_gatherOwnId > 0 && id != _gatherOwnId || _gatherCharacter.Length > 0 && _gatherCharacter != name || _gatherServer > 0 && server > 0 && _gatherServer != server)
            {
                _gatherRadar.Reset(); _gatherPrevious = null; _gatherPid = 0; _gatherLostPosition = true; _gatherNotified.Clear();
                CloseGatheringCard();
                CloseNavigation(false);
            }
            _gatherCharacter = name;
            _gatherOwnId = id;
            if (server > 0) _gatherServer = server;
        });
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // Overlapping ticks are skipped by the _gatherBusy check in UpdateGathering.
        timer.Tick += async (_, _) => await UpdateGathering();
        _lifetimeTimers.Add(timer);
        timer.Start();
        // Setting _gatherClosed makes an UpdateGathering still awaiting a read return without
        // touching windows.
        Closed += (_, _) => { _gatherClosed = true; CloseGatheringCard(); CloseNavigation(true); _gatherMenu = null; };
    }
    void Gathering_MenuClick(object sender, RoutedEventArgs e)
    {
        // Without entitlement, page 15 is shown instead of the menu.
        if (!FarmEntitled) { Page(15); return; }
        if (_gatherCatalog is null || _gatherSettings is null) return;
        CloseNavWindows();
        _gatherMenu = new(_gatherCatalog, _gatherSettings, GatheringChanged, true);
        HostedPageContent.Content = TakeContent(_gatherMenu);
        Page(19);
    }
    void GatheringChanged()
    {
        // The selection is compared as comma-joined keys, so a reordering such as "a,b" to "b,a"
        // also counts as a change. A change closes the card, clears the notified revisions and
        // resets the sound cooldown.
        var selection = string.Join(",", _gatherSettings?.SelectedKeys ?? new());
        if (selection != _gatherSelection) { CloseGatheringCard(); _gatherNotified.Clear(); _gatherLastSound = 0; _gatherSelection = selection; }
        ReleaseNavigationIfUnused();
    }
    void CloseGatheringCard() { _gatherCard?.Close(); _gatherCard = null; }
    void CloseGatherMenu()
    {
        if (_gatherMenu is null) return;
        _gatherMenu = null;
        // Leaves the hosted page only if page 19 is the one on screen.
        if (_lastPage == 19) { HostedPageContent.Content = null; Page(1); }
    }
    async Task VerifyGatheringFreeForTest()
    {
        // Runs only in entitlement-test mode for a user without FarmEntitled. It selects the first
        // kind and checks that neither the menu, the card nor a position comes back.
        if (!App.EntitlementTest || FarmEntitled || _gatherSettings is null || _gatherCatalog is null)
            throw new Exception("Gathering FREE fixture is not isolated");
        _gatherSettings.SelectedKeys = [_gatherCatalog.All[0].Key];
        Gathering_MenuClick(this, new());
        await UpdateGathering();
        var read = await ReadNavigationAsync(null, null);
        if (_gatherMenu != null || _gatherCard != null || read.Position != null)
            throw new Exception("FREE user opened gathering navigator or received coordinates");
        _gatherSettings.SelectedKeys = [];
        Console.WriteLine("Gathering PRO-only gate PASSED: FREE/expired selection denied before native reading");
    }
    void VerifyGatheringProWindowsForTest()
    {
        if (!App.EntitlementTest || !FarmEntitled || _gatherSettings is null || _gatherCatalog is null)
            throw new Exception("Gathering PRO fixture is not authorized");
        _gatherSettings.SelectedKeys = [];
        Gathering_MenuClick(this, new());
        // Opens the overlay if needed, then builds a card for a synthetic node at (300, 400, 1200)
        // measured from the origin.
        _overlay ??= new(_config, false) { Owner = this };
        if (!_overlay.IsVisible) _overlay.Show();
        _gatherCard = new(_overlay, _gatherCatalog);
        var kind = _gatherCatalog.All[0];
        var node = new GatheringRadar.Node(1, kind.EnvironmentIds[0], 300d, 400d, 1200d, 1, DateTime.UtcNow);
        _gatherCard.Update(kind, node, new CubeNativePosition.Position(0d, 0d, 0d, 0d).Towards(node.X, node.Y, node.Z));
        _gatherCard.Show();
        if (_gatherMenu is null || PageHosted.Visibility != Visibility.Visible || !_gatherCard.IsVisible)
            throw new Exception("PRO gathering windows did not open");
    }
    async Task UpdateGathering()
    {
        if (_gatherBusy || _gatherClosed || _gatherSettings is null || _gatherRadar is null || _gatherCatalog is null) return;
        // Without entitlement, a selection or a visible overlay, the card is closed and navigation
        // is released. The menu also closes when entitlement is missing.
        if (!FarmEntitled || _gatherSettings.SelectedKeys.Count == 0 || _overlay is not { IsVisible: true })
        {
            CloseGatheringCard();
            ReleaseNavigationIfUnused();
            if (!FarmEntitled) CloseGatherMenu();
            return;
        }
        _gatherBusy = true;
        // Selection, access epoch and overlay are captured before the await, so any change during
        // the read discards its result at the check below.
        var selected = _gatherSettings.SelectedKeys.ToArray();
        var accessEpoch = ProAccessSession.Current.Epoch;
        var owner = _overlay;
        try
        {
            var read = await ReadNavigationAsync(null, null);
            var position = read.Position;
            if (_gatherClosed) return;
            if (!FarmEntitled || accessEpoch != ProAccessSession.Current.Epoch || !selected.SequenceEqual(_gatherSettings.SelectedKeys)
                || _overlay is not { IsVisible: true } || !ReferenceEquals(owner, _overlay))
            { CloseGatheringCard(); return; }
            // A missing position marks it as lost and clears the process id, so the next valid
            // read re-runs the process and transition checks.
            if (position is not { } current)
            { _gatherLostPosition = true; _gatherPid = 0; CloseGatheringCard(); return; }
            // On a new game process id, the process start time in UTC is passed to DropBefore.
            if (_gatherPid != read.ProcessId) { using var process = Process.GetProcessById(read.ProcessId); _gatherRadar.DropBefore(process.StartTime.ToUniversalTime()); }
            var observedAt = DateTime.UtcNow;
            // On a transition, the time of the previous sample is passed to DropBefore.
            if (_gatherPrevious is { } previous && GatheringPositionTransition(previous, current, observedAt - _gatherPreviousAt, _gatherLostPosition))
                _gatherRadar.DropBefore(_gatherPreviousAt);
            _gatherPrevious = current;
            _gatherPreviousAt = observedAt;
            _gatherLostPosition = false;
            _gatherPid = read.ProcessId;
            var node = _gatherRadar.Select(selected, current, DateTime.UtcNow);
            var kind = node is null ? null : _gatherCatalog.ByEnvironment(node.EnvironmentId);
            if (node is null || kind is null) { CloseGatheringCard(); return; }
            // A new card is made when none exists or the overlay was replaced. It is docked 1 px
            // below the overlay, takes the overlay's target opacity and is registered with its
            // visibility controller.
            if (_gatherCard is null || !ReferenceEquals(_gatherCard.Owner, _overlay))
            {
                CloseGatheringCard();
                _gatherCard = new(_overlay, _gatherCatalog);
                _gatherCard.Update(kind, node, current.Towards(node.X, node.Y, node.Z));
                _gatherCard.Left = _overlay.Left;
                _gatherCard.Top = _overlay.Top + _overlay.ActualHeight + 1;
                _gatherCard.Opacity = _overlay.VisibilityController.Target;
                _overlay.VisibilityController.Register(_gatherCard);
                _gatherCard.Show();
            }
            else _gatherCard.Update(kind, node, current.Towards(node.X, node.Y, node.Z));
            var selection = string.Join(",", selected);
            if (_gatherSelection != selection) { _gatherSelection = selection; _gatherNotified.Clear(); }
            // Each node revision notifies once. Sound is further limited to one play per 5
            // seconds, so two new revisions 2 s apart give one sound.
            if (_gatherNotified.Add(node.Revision))
            {
                var now = Stopwatch.GetTimestamp();
                if (_gatherSettings.Sound && (_gatherLastSound == 0 || Stopwatch.GetElapsedTime(_gatherLastSound, now).TotalSeconds >= 5))
                { _gatherLastSound = now; GatheringSound.Play(_gatherSettings.Volume); }
                // Keeps the set bounded: past 8192 entries it is cleared, keeping only the current
                // revision.
                if (_gatherNotified.Count > 8192) { _gatherNotified.Clear(); _gatherNotified.Add(node.Revision); }
            }
        }
        catch (Exception ex) { if (!_gatherClosed) { CloseGatheringCard(); CubeLog("resource radar: " + ex.Message, true); } }
        finally { _gatherBusy = false; }
    }
    void InitializeMap()
    {
        _capture.Decoder.WorldMessageObserved += _mapLive.Observe;
        // Touches MapFilters.Shared on a pool thread so its first access happens off the UI
        // thread.
        Task.Run(() => MapFilters.Shared);
        _mapLive.MapEntered += (mapId, _, _) => Dispatcher.BeginInvoke(() =>
        {
            var key = MapCharacterKey();
            // Saves only when the character key is known, the map exists in MapWorlds and it
            // differs from the stored one, so re-entering the same map writes nothing.
            if (key.Length == 0 || MapWorlds.ByMapId(mapId) is null || _config.MapLastWorld.GetValueOrDefault(key) == mapId) return;
            _config.MapLastWorld[key] = mapId; _config.Save();
        });
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += async (_, _) => await RefreshMapAsync();
        _lifetimeTimers.Add(timer);
        timer.Start();
        var arrowTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        arrowTimer.Tick += async (_, _) => await UpdateMapArrow();
        _lifetimeTimers.Add(arrowTimer);
        arrowTimer.Start();
        Closed += (_, _) => { _mapClosed = true; CloseMapOverlay(); };
    }
    string MapCharacterKey()
    {
        // The key has the form "server:name" and is empty while the own name is unknown.
        lock (_capture.Decoder) return _capture.Decoder.OwnName.Length == 0 ? "" : $"{_capture.Decoder.ServerId}:{_capture.Decoder.OwnName}";
    }
    /// <summary>
    /// True only while page 22 hosts this map page and the window is visible and not minimized.
    /// </summary>
    bool MapPageOpen => _mapPage is not null && _lastPage == 22 && ReferenceEquals(HostedPageContent.Content, _mapPage) && IsVisible && WindowState != WindowState.Minimized;
    bool MapOverlayWanted => FarmEntitled && _config.Overlay.MapWindow && _overlay?.IsVisible == true;
    /// <summary>
    /// Map reading needs entitlement, accepted map terms, and either the open page or a wanted
    /// overlay map.
    /// </summary>
    bool MapReading => FarmEntitled && _config.MapAccepted && (MapPageOpen || MapOverlayWanted);
    void Map_MenuClick(object sender, RoutedEventArgs e)
    {
        CloseNavWindows();
        // The page is created once and reused on later visits.
        _mapPage ??= new(new MapPageHost(_config, _pets, _gatherCatalog, _gatherSettings, _names, _icons,
            () => _ = RefreshMapAsync(), () => Gathering_MenuClick(this, new()), () => _ = RefreshMapAsync(), ClearMapFocus), _mapAssets);
        HostedPageContent.Content = _mapPage;
        Page(22);
        _ = RefreshMapAsync();
    }
    void CloseMapOverlay() { _mapOverlay?.Close(); _mapOverlay = null; }
    async Task UpdateMapArrow()
    {
        // Nothing happens until a current world is known.
        if (_mapArrowBusy || _mapClosed || !FarmEntitled || !_config.MapAccepted || _mapWorldNow is not { } world) return;
        var page = MapPageOpen ? _mapPage?.View : null;
        var card = _mapOverlay is { IsVisible: true, Opacity: > 0.01 } ? _mapOverlay.View : null;
        // With no live view, no native read is made.
        if (!Live(page) && !Live(card)) return;
        _mapArrowBusy = true;
        try
        {
            var read = await ReadNavigationAsync(null, null);
            // A result is dropped if the world changed during the await or the position lies
            // outside the world, allowing a margin of half a unit.
            if (_mapClosed || read.Position is not { } position || ReferenceEquals(world, _mapWorldNow) is false || !world.Contains(position.X, position.Y, world.Unit / 2)) return;
            // The arrow heading is the camera yaw plus 90, normalized.
            var arrow = new MapSelf(position.X, position.Y, position.Z, CubeNativePosition.Normalize(position.CameraYaw + 90), true);
            _mapSelf = arrow; _mapSelfAt = DateTime.UtcNow;
            foreach (var view in new[] { page, card }) if (Live(view)) view!.MoveSelf(arrow);
        }
        catch (Exception ex) { CubeLog("map arrow: " + ex.Message, true); }
        finally { _mapArrowBusy = false; ReleaseNavigationIfUnused(); }

        // Hidden views get no arrow updates.
        static bool Live(MapView? view) => view is { IsVisible: true };
    }
    /// <summary>
    /// Returns content only when its load task has already completed successfully; otherwise it
    /// returns null without waiting.
    /// </summary>
    MapContent? MapContentNow(MapWorld world) => _mapAssets.Content(world) is { IsCompletedSuccessfully: true } task ? task.Result : null;
}
