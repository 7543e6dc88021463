using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AionDropTracker.Services;

namespace AionDropTracker;

// Resource map editor, overlay switches, the online chip and Discord notices.
public partial class MainWindow
{
    private void SmartGoal_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_smartItem == 0)
        {
            return;
        }

        AmountWindow ask = new(Lang.L("cs110"), _smartItemName, 10) { Owner = this };
        if (ask.ShowDialog() != true)
        {
            return;
        }

        SetGoal(new FarmGoal { Kind = GoalKind.Item, Subject = _smartItem, SubjectName = _smartItemName, Target = ask.Value });
        Page(1);
    }

    private void SmartMarks_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_smartNpc == 0)
        {
            return;
        }

        IReadOnlyList<SpawnPoint> places = _spawns.Places(_smartNpc);
        if (places.Count == 0)
        {
            return;
        }

        string npc = _names.NpcName(_smartNpc) ?? _drops.NameOf(_smartNpc);
        int mapId = MapId(places[0].World);
        // Only the first 50 places become markers, and the note below counts the same Math.Min.
        // The map id comes from the first place's world and goes on every marker. It is 0 when no
        // marker region matches that world.
        IEnumerable<string> marks = places.Take(Marks.PackSize).Select(p => $"[pos:{npc}; {mapId} {p.X:0.0} {p.Y:0.0} 0.0 0]");
        try
        {
            // Clipboard.SetText can throw while another process holds the clipboard. In that case
            // nothing is appended to the NPC text.
            System.Windows.Clipboard.SetText(string.Join(" ", marks));
            SmartNpcText.Text += Lang.L("cs372", Math.Min(places.Count, Marks.PackSize)) + Lang.L("cs373");
        }
        catch { }
    }

    /// <summary>
    /// Yields 0 when no marker region has this world, compared case-insensitively.
    /// </summary>
    private int MapId(string world) => _marks.All.FirstOrDefault(r => r.World.Equals(world, StringComparison.OrdinalIgnoreCase))?.MapId ?? 0;

    private void ShowMarks()
    {
        // The zone list is filled only on the first visit, so a later visit keeps the user's zone.
        if (MarkZone.Items.Count == 0)
        {
            MarkZone.ItemsSource = _marks.Worlds().Select(Spawns.ZoneName).ToList();
            // This must be assigned before SelectedIndex is set below, because that raises
            // MarkZone_Changed, which indexes _zoneFolders.
            _zoneFolders = _marks.Worlds();
            // Opening the editor on the zone you're standing in saves a click.
            int mine = _session == null ? -1 : _zoneFolders.FindIndex(w => Spawns.ZoneName(w) == _session.Location);
            // IndexOf gives -1 when "lf4" is absent, and Math.Max turns that into the first zone.
            MarkZone.SelectedIndex = mine >= 0 ? mine : Math.Max(0, _zoneFolders.IndexOf("lf4"));
        }

        ShowMarkList();
    }

    private void MarkZone_Changed(object sender, SelectionChangedEventArgs e) => ShowMarkList();

    private void MarkSearch_Changed(object sender, TextChangedEventArgs e) => ShowMarkList();

    private void ShowMarkList()
    {
        // The selection can be -1 or run ahead of _zoneFolders while the list is being filled.
        if (MarkZone.SelectedIndex < 0 || MarkZone.SelectedIndex >= _zoneFolders.Count)
        {
            return;
        }

        MarkList.ItemsSource = _marks.In(_zoneFolders[MarkZone.SelectedIndex], MarkSearch.Text)
            .Select(r => new MarkRow(r.Name, Lang.L("cs374", r.Skill, r.Points.Count, Packs(r)), r)).ToList();
    }

    /// <summary>
    /// Ceiling division into packs of 50 points each, the same cap SmartMarks uses. For example,
    /// 120 points make (120 + 49) / 50 = 3 packs, 50 make 1, and 0 make 0.
    /// </summary>
    private static int Packs(Resource r) => (r.Points.Count + Marks.PackSize - 1) / Marks.PackSize;

    private void Mark_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not MarkRow row)
        {
            return;
        }

        _resource = row.Resource;
        MarkTitle.Text = Lang.L("cs375", row.Resource.Name, row.Resource.Skill) + Lang.L("cs025", row.Resource.Points.Count);
        MarkPacks.ItemsSource = Marks.Packs(row.Resource).Select((t, i) => new PackRow(Lang.L("cs376", i + 1, Packs(row.Resource)), t)).ToList();
        MarkCopied.Text = "";
        DrawMarks();
    }

    // The editor pane starts at width 0; the map can only draw once it has a real size.
    private void MarkMap_Sized(object sender, SizeChangedEventArgs e) => DrawMarks();

    private void DrawMarks()
    {
        // Clearing comes before the guard, so dots from the previous resource never stay behind.
        MarkMap.Children.Clear();
        if (_resource == null || MarkMap.ActualWidth < 10)
        {
            return;
        }

        string? image = _spawns.MapPath(_resource.World);
        MarkMap.Background = image == null ? null : new System.Windows.Media.ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri(image))) { Stretch = System.Windows.Media.Stretch.Uniform };
        // Fractions are scaled by one side length on both axes, which fits a square picture. For
        // example, an 800×600 canvas gives box 600, left 100 and top 0.
        double box = Math.Min(MarkMap.ActualWidth, MarkMap.ActualHeight); // Uniform-stretched picture, centred
        double left = (MarkMap.ActualWidth - box) / 2, top = (MarkMap.ActualHeight - box) / 2;
        foreach ((double wx, double wy) in _resource.Points)
        {
            // The dot lands over the same spot the rest of the app draws it —
            // one projection (Map geometry) everywhere, never local guesswork.
            (double fx, double fy)? at = _spawns.Fraction(_resource.World, wx, wy);
            if (at == null)
            {
                continue;
            }

            (double x, double y) = at.Value;
            Ellipse dot = new() { Width = 6, Height = 6, Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xDD, 0xC4, 0x6A, 0xD9)), Stroke = Themes.Brush("Ink"), StrokeThickness = 0.6 };
            // Subtracting half the 6-pixel size centres each dot on its point.
            Canvas.SetLeft(dot, left + x * box - 3);
            Canvas.SetTop(dot, top + y * box - 3);
            MarkMap.Children.Add(dot);
        }
    }

    private void Pack_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not PackRow row)
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(row.Text);
            MarkCopied.Text = Lang.L("cs377", row.Label);
        }
        catch
        {
            MarkCopied.Text = Lang.L("cs378");
        }
    }

    // The per-window Floating switches: each box opens/closes its own window.
    // Programmatically changing a CheckBox fires Checked too, so give programmatic setting a guard flag
    // instead of unsubscribing and resubscribing the handlers each time.
    private bool _settingOverlaySwitch;

    private void OverlaySwitch_Changed(object sender, RoutedEventArgs e)
    {
        // The null checks cover Checked firing while the window is still being built, before both
        // boxes exist.
        if (_settingOverlaySwitch || FarmOverlaySwitch is null || DpsOverlaySwitch is null)
        {
            return;
        }

        // Farm is stored as shown only with Pro, even if its box is ticked.
        _config.Overlay.Shown["farm"] = FarmEntitled && FarmOverlaySwitch.IsChecked == true;
        _config.Overlay.Shown["dps"] = DpsOverlaySwitch.IsChecked == true;
        _config.Save();
        if (FarmOverlaySwitch.IsChecked == true || DpsOverlaySwitch.IsChecked == true)
        {
            if (_overlay == null)
            {
                OpenOverlay();
            }
            else
            {
                _overlay.Refresh();
            }
        }
        else
        {
            _overlay?.Close();
        }
    }

    // The switches follow the real window, whoever opened it.
    private void SyncOverlaySwitches(bool open)
    {
        // Setting IsChecked raises OverlaySwitch_Changed. The flag makes that handler return at
        // once, so it does not save or reopen anything.
        _settingOverlaySwitch = true;
        FarmOverlaySwitch.IsChecked = open && FarmEntitled && _config.Overlay.Showing("farm");
        DpsOverlaySwitch.IsChecked = open && _config.Overlay.Showing("dps");
        _settingOverlaySwitch = false;
        DpsOverlayButton.Background = (System.Windows.Media.Brush)FindResource(open && _config.Overlay.Showing("dps") ? "ActiveBrush" : "ActionBrush");
        FarmOverlayButton.Background = (System.Windows.Media.Brush)FindResource(open && _config.Overlay.Showing("farm") ? "ActiveBrush" : "ActionBrush");
        LockText.Text = _config.Overlay.Locked ? Lang.L("cs379") : Lang.L("cs380");
    }

    // Either window's own button: opens/closes that window (there is only ever one overlay window).
    private void Overlay_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.Tag is string key)
        {
            ToggleOverlay(key);
        }
    }

    // The overlay's own screenshot shortcut: the floating DPS card when it is open, otherwise
    // falls back to opening the DPS overlay.
    internal void OverlayScreenshot()
    {
        if (_overlay == null)
        {
            ToggleOverlay("dps");
            return;
        }

        _overlay.TakeShot();
    }

    internal void ToggleOverlay(string key)
    {
        if (key == "farm" && !FarmEntitled)
        {
            return;
        }

        // With no overlay open, this always opens. Otherwise it flips the key's current state.
        bool open = _overlay == null || !_config.Overlay.Showing(key);
        // With no overlay open yet, only the requested window comes up (DPS stays if it was already on).
        if (_overlay == null && open)
        {
            // A fresh overlay brings up only the requested window, and DPS stays on if it was on
            // before.
            _config.Overlay.Shown["dps"] = key == "dps" || _config.Overlay.Showing("dps");
            _config.Overlay.Shown["farm"] = key == "farm" && FarmEntitled;
        }

        _config.Overlay.Shown[key] = open;
        if (key == "dps" && open)
        {
            // Opening DPS also turns on the element-dps panel.
            _config.Overlay.Shown["element-dps"] = true;
        }

        _config.Save();
        if (_config.Overlay.Showing("farm") || _config.Overlay.Showing("dps"))
        {
            if (_overlay == null)
            {
                OpenOverlay();
            }
            else
            {
                _overlay.Refresh();
            }
        }
        else
        {
            _overlay?.Close();
        }

        SyncOverlaySwitches(_overlay != null);
    }

    // The server's own player-count service, one number per region. A moved or dead endpoint leaves
    // the last figure in place rather than a zero.
    private async Task RefreshOnline()
    {
        Dictionary<string, int>? fresh = await ServerOnline.Totals();
        // A null result keeps the previous totals instead of blanking the chip.
        _online = fresh ?? _online;
        DrawOnline();
    }

    private void DrawOnline()
    {
        (string code, string name) = ServerOnline.Regions.FirstOrDefault(r => r.Code == _config.OnlineRegion, ServerOnline.Regions[0]);
        // A missing or zero count shows the text without a number.
        OnlineChip.Text = _online != null && _online.TryGetValue(code, out int n) && n > 0
            ? Lang.L("ui233", name, n.ToString("N0", Lang.Culture))
            : Lang.L("ui234", name);
    }

    // Picks which region the one compact chip reports on: clicking the chip lists every region
    // with its count.
    private void OnlineChip_Click(object sender, MouseButtonEventArgs e)
    {
        ContextMenu menu = new();
        foreach ((string code, string name) in ServerOnline.Regions)
        {
            string count = _online != null && _online.TryGetValue(code, out int n) && n > 0 ? n.ToString("N0", Lang.Culture) : "—";
            MenuItem item = new() { Header = name + ": " + count, IsCheckable = true, IsChecked = code == _config.OnlineRegion };
            // foreach gives each lambda its own code, so each item saves its own region.
            item.Click += (_, _) =>
            {
                _config.OnlineRegion = code;
                _config.Save();
                DrawOnline();
            };
            menu.Items.Add(item);
        }

        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
        e.Handled = true;
    }

    // Which windows open for the user: the farm overlay and/or the DPS overlay.
    private void OverlayMenu_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new();
        foreach ((string key, string label) in new[] { ("farm", Lang.L("cs381")), ("dps", "DPS") })
        {
            MenuItem item = new() { Header = label, IsCheckable = true, IsChecked = _config.Overlay.Showing(key) };
            item.Click += (_, _) =>
            {
                // A checkable item has already flipped IsChecked by the time Click runs.
                _config.Overlay.Shown[key] = item.IsChecked;
                _config.Save();
                if (_config.Overlay.Showing("farm") || _config.Overlay.Showing("dps"))
                {
                    if (_overlay == null)
                    {
                        OpenOverlay();
                    }
                    else
                    {
                        _overlay.Refresh();
                    }
                }
                else
                {
                    _overlay?.Close();
                }

                SyncOverlaySwitches(_overlay != null);
            };
            menu.Items.Add(item);
        }

        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
    }

    // A shareable card for the chosen session — or the shown one, else the last on record —
    // written to the clipboard and next to the app the moment it is ready.
    private void FarmReport_Click(object sender, RoutedEventArgs e)
    {
        // The live session comes first, then the one on screen, then the newest in history.
        FarmSession? shown = _session ?? _showing ?? _history.All.LastOrDefault();
        if (shown != null)
        {
            // Nothing awaits this. CreateFarmReport catches its own failures.
            _ = CreateFarmReport(shown);
        }
    }

    // Only legendary, mythic and artifact drops are posted to Discord.
    private async Task NotifyDiscordDrop(LogEvent itemEvent)
    {
        if (!FarmEntitled || !_config.Discord.RareDrop)
        {
            return;
        }

        // The epoch is captured before the await. If Pro access changes during the lookup, the
        // notice is dropped.
        long epoch = ProAccessSession.Current.Epoch;
        try
        {
            ItemData? data = await _icons.Data(itemEvent.ItemId);
            if (!FarmEntitled || epoch != ProAccessSession.Current.Epoch)
            {
                return;
            }

            // Grade and grade name are joined and lower-cased. With no data the string is just a
            // space, so nothing is posted.
            string grade = $"{data?.Grade} {data?.GradeName}".ToLowerInvariant();
            if (!grade.Contains("legend", StringComparison.Ordinal) && !grade.Contains("myth", StringComparison.Ordinal) && !grade.Contains("artifact", StringComparison.Ordinal))
            {
                return;
            }

            // The name comes from item data first, then the local name table, then a text built
            // from the id.
            string item = data?.Name is { Length: > 0 } name ? name : _names.ItemName(itemEvent.ItemId) ?? Lang.L("cs016", itemEvent.ItemId);
            _discord.Enqueue("drop", Lang.L("discordRareTitle"), itemEvent.Count > 1 ? $"{item} ×{itemEvent.Count}" : item);
        }
        catch { }
    }

    // Remember the last observed fight and notify when an active boss fight ends.
    private void CheckDiscordFight(DpsState state)
    {
        DpsState? previous = _lastDiscordFight;
        // Only the change from an active boss fight to no fight counts, so each fight notifies
        // once.
        if (previous is { Active: true, Target: { IsBoss: true, NpcId: { } npcId } } && !state.Active && FarmEntitled)
        {
            if (_config.Discord.BossKill)
            {
                _ = PostBossKillAsync(previous);
            }

            // The id is clamped into int range: negative ids become 0 and larger ones
            // int.MaxValue.
            int targetId = (int)Math.Clamp(npcId, 0, int.MaxValue);
            DpsPlayer? me = previous.Players.FirstOrDefault(p => p.IsSelf);
            // A boss never seen gives 0, so the first kill with positive DPS counts as a record.
            double oldBest = _discordKnownRecords.GetValueOrDefault(targetId);
            if (me is not null && me.Dps > oldBest && me.Dps > 0)
            {
                _discordKnownRecords[targetId] = me.Dps;
                // The record test uses only the in-memory map. The saved best keeps the larger of
                // the saved value and the new one.
                _config.Overlay.BestBossDps[targetId] = Math.Max(_config.Overlay.BestBossDps.GetValueOrDefault(targetId), me.Dps);
                _config.Save();
                _discord.Enqueue("record", Lang.L("discordRecordTitle"), Lang.L("discordRecordValue", previous.Target.Name ?? Lang.L("dpsUnknownTarget"), me.Dps.ToString("N0", Lang.Culture)));
            }
        }

        // Every state is stored, so the next call compares against the latest one.
        _lastDiscordFight = state;
    }

    // Out of the build: the boss post of another version (its DpsState has Target.Name and Ended);
    // PostBossKillAsync posts the kill now. Define DISCORD_SVG_CARD to build it.
#if DISCORD_SVG_CARD
    private async Task EnqueueDiscordBoss(DpsState fight)
    {
        string? target = fight.Target.Name;
        // ServerClockOffset is added in hours to the fight's end time.
        string stamp = fight.Ended.AddHours(_config.ServerClockOffset).ToString("dd.MM.yyyy HH:mm");
        List<DpsPlayer> players = fight.Players.OrderByDescending(p => p.Dps).ToList();
        DpsPlayer? self = players.FirstOrDefault(p => p.IsSelf);
        // This is a 0-based rank, and 0 when the player is not in the list.
        int shownIndex = self is null ? 0 : players.IndexOf(self);
        // A separate line for the player is added only from 11th place on.
        DpsPlayer? focus = shownIndex >= 10 ? self : null;
        int count = Math.Min(8, players.Count);
        int width = 200, rowHeight = 21, pad = 16;
        // For example, 8 rows with no extra line give 16 + 42 + 8 × 21 + 0 + 16 = 242 pixels.
        int height = pad + 42 + count * rowHeight + (focus is null ? 0 : 29) + pad;
        // At least 1, so the bar division below never divides by zero.
        double maxDps = players.Count == 0 ? 1 : Math.Max(1, players.Max(p => p.Dps));
        string rows = string.Concat(players.Take(count).Select((player, i) =>
        {
            double y = pad + 42 + i * rowHeight;
            // The bar track is 200 − 32 − 88 = 80 pixels. Half the top DPS gives 40, and any bar
            // is at least 2.
            double barWidth = Math.Max(2, (width - 2 * pad - 88) * player.Dps / maxDps);
            string color = player.IsSelf ? "#E8B04B" : player.IsParty ? "#B98EFF" : "#7A3FBF";
            return $"<g transform='translate({pad} {y})'><text y='15' fill='#E8DFF5' font-size='13' font-weight='600' font-family='Segoe UI,Arial'>{i + 1}. {Esc(player.Name)}</text><text x='{width - 2 * pad}' y='15' width='88' text-anchor='end' fill='#B98EFF' font-size='13' font-weight='700'>{player.Dps:N0}</text><rect y='4' width='{width - 2 * pad}' height='7' rx='3.5' fill='#251A33'/><rect y='4' width='{barWidth:0}' height='7' rx='3.5' fill='{color}'/></g>";
        }));
        string svg = $"<svg xmlns='http://www.w3.org/2000/svg' width='{width}' height='{height}' viewBox='0 0 {width} {height}'><rect width='{width}' height='{height}' rx='18' fill='#10101A' stroke='#7A3FBF'/><text x='{pad}' y='30' fill='#E8DFF5' font-size='16' font-weight='800' font-family='Segoe UI,Arial'>{Esc(target ?? Lang.L("dpsUnknownTarget"))}</text><text x='{width - pad}' y='30' text-anchor='end' fill='#B98EFF' font-size='13' font-weight='700' font-family='Segoe UI,Arial'>{Esc(stamp)}</text>{rows}{(focus is null ? "" : $"<text x='{pad}' y='{height - pad - 8}' fill='#E8B04B' font-size='13' font-weight='700' font-family='Segoe UI,Arial'>{Lang.L("discordOwnPlace", shownIndex + 1, Esc(focus.Name), focus.Dps.ToString("N0", Lang.Culture))}</text>")}</svg>";
        string personalRank = self is null ? "" : Lang.L("discordPersonalRank", shownIndex + 1, self.Dps.ToString("N0", Lang.Culture));
        // The end ticks make each fight's attachment name distinct.
        _discord.Enqueue("boss", Lang.L("discordBossTitle"), Lang.L("discordBossValue", target ?? Lang.L("dpsUnknownTarget"), stamp, personalRank), null, ("discord-" + fight.Ended.Ticks + "-fight.svg", Encoding.UTF8.GetBytes(svg)));
    }

    /// <summary>
    /// Player and boss names go into SVG markup, so &lt;, &gt; and &amp; must be encoded.
    /// </summary>
    static string Esc(string value) => System.Net.WebUtility.HtmlEncode(value);
#endif

    private async Task CreateFarmReport(FarmSession session)
    {
        // Report creation needs Pro.
        if (!FarmEntitled)
        {
            return;
        }

        // As with drops, a change of Pro access during the render discards the card.
        long epoch = ProAccessSession.Current.Epoch;
        try
        {
            string character = _capture.Decoder.OwnName;
            // Without a decoded own name, the session's name is used.
            if (string.IsNullOrWhiteSpace(character))
            {
                character = session.Name;
            }

            int serverId = Characters.ResolveServer(character, _capture.Decoder.ServerId);
            // A non-positive id reads as unknown, and an id with no known name is shown as its
            // number.
            string server = serverId > 0 ? ServerNames.Name(serverId) ?? serverId.ToString() : Lang.L("reportUnknownServer");
            string playerClass = DpsTab.NormalizeClass((int)_capture.Decoder.OwnJob);
            BitmapSource image = await FarmReportCard.Render(session, character, server, _pets, _icons, playerClass);
            if (!FarmEntitled || epoch != ProAccessSession.Current.Epoch)
            {
                return;
            }

            string where = FarmReportCard.SaveAndCopy(image);
            AlertToast.ShowOpenFolder(Lang.L("reportSaved"), where);
        }
        catch (Exception)
        {
            // A failed snapshot must never take tracking with it.
            AlertToast.Show(Lang.L("reportFailed"), "aether");
        }
    }

    private void OpenOverlay()
    {
        _overlay = new OverlayWindow(_config);
        _overlay.Farm = this;
        _overlay.Changed += () =>
        {
            SyncOverlaySwitches(true);
            if (PageSettings.IsVisible)
            {
                ShowSettings();
            }
        };
        _overlay.ClassIcons = _icons;
        _overlay.Pets = _pets;
        _overlay.Achievements = _achievements;
        // The handler is kept in a local so Closed can detach it. Otherwise _achievements would
        // keep calling into a closed window.
        Action refreshAchievements = () => _overlay?.RefreshAchievements();
        _achievements.Changed += refreshAchievements;
        _overlay.FarmReportRequested += session => _ = CreateFarmReport(session);
        _overlay.TodayRequested += () => TodaySummaryWindow.Open(_overlay, _history.All, _session);
        _overlay.CubeHistory = CubeHistoryLines;
        _overlay.ClearCubeHistory = ClearCubeHistoryFromOverlay;
        _overlay.PetsRequested += () =>
        {
            Show();
            Activate();
            Nav_Click(new Button { Tag = "17" }, new RoutedEventArgs());
        };
        _overlay.AchievementsRequested += () =>
        {
            Show();
            Activate();
            Nav_Click(new Button { Tag = "20" }, new RoutedEventArgs());
        };
        _overlay.PetSelected += petId =>
        {
            if (!FarmEntitled)
            {
                Show(); Activate(); OpenSettingsSection("pro");
                return;
            }

            Show();
            Activate();
            _petPage = new PetCollectionPage(_pets, _config, false, () => Page(15), petId, onProgress: () => _overlay?.Refresh());
            PetPageHost.Content = _petPage;
            Page(17);
        };
        _overlay.Closed += (_, _) =>
        {
            _achievements.Changed -= refreshAchievements;
            // Clearing the field lets the next toggle or pin create a new window.
            _overlay = null;
            SyncOverlaySwitches(false);
        };
        _overlay.Show();
        // A cube whose alert was switched to floating from the settings page appears now.
        ShowCubeAlert(true);
        StartDps();
        _overlay.HistoryRequested += () =>
        {
            Show();
            Activate();
            Page(2);
        };
        _overlay.ProRequested += () =>
        {
            Show();
            Activate();
            OpenSettingsSection("pro");
        };
        _overlay.EventGroupRequested += OpenEventsGroup;
        _overlay.ResetRequested += ResetOverlaySession;
        _overlay.LootResetRequested += () =>
        {
            if (_session == null)
            {
                return;
            }

            foreach (LootRow loot in _session.Loot)
            {
                // Each count becomes its own base and the loot clock restarts, so the overlay's
                // loot starts from zero while the session totals remain.
                loot.Base = loot.Count;
            }

            _session.LootFrom = _session.Seconds;
            CheckpointFarm(force: true);
            FeedOverlay();
        };
        _overlay.LootPrice = FarmSession.ValueOf;
        _overlay.CubesEnabled = () => _config.CubesAccepted;
        _overlay.CubesToggle = on =>
        {
            // A confirmation is asked only when switching on before cubes were accepted. Declining
            // returns false and changes nothing.
            if (on && !_config.CubesAccepted && !ConfirmWindow.Ask(_overlay, Lang.L("cs165"), Lang.L("cs382") + Lang.L("cs383") + Lang.L("cs384"), Lang.L("cs385")))
            {
                return false;
            }

            CubesAccept.IsChecked = on;
            // The result is read from the config after the checkbox change, so it reports what
            // that change left in place.
            return _config.CubesAccepted;
        };
        _overlay.PvpRequested += () =>
        {
            if (!FarmEntitled)
            {
                Show(); Activate(); OpenSettingsSection("pro");
                return;
            }

            StartDps();
            if (_dps == null)
            {
                return;
            }
            // Only one PvP window exists. A second request brings the open one forward.
            if (_pvpWindow == null)
            {
                _pvpWindow = new PvpWindow(_dps, _icons) { Owner = this };
                _pvpWindow.Closed += (_, _) => _pvpWindow = null;
                _pvpWindow.Show();
            }
            else
            {
                _pvpWindow.Show();
                _pvpWindow.Activate();
            }
        };
        FeedOverlay();
        SyncOverlaySwitches(true);
    }

    private void AddAchievementNotice(AchievementNotice notice)
    {
        // Notices with the same non-zero id merge into one, summing their deltas. For example, +2
        // then +3 become a single +5 at the front. Id 0 never merges.
        if (notice.Id != 0)
        {
            int found = _achievementNotices.FindIndex(existing => existing.Id == notice.Id);
            if (found >= 0)
            {
                AchievementNotice old = _achievementNotices[found];
                _achievementNotices.RemoveAt(found);
                notice = notice with { Delta = old.Delta + notice.Delta };
            }
        }

        _achievementNotices.Insert(0, notice);
        // The timer is started only if it exists and is not already running.
        if (_achievementToastTimer is { IsEnabled: false })
        {
            _achievementToastTimer.Start();
        }
    }

    /// <summary>
    /// Roman numerals cover 1 to 10 only. Other values stay as digits.
    /// </summary>
    static string Roman(int value) => value switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V", 6 => "VI", 7 => "VII", 8 => "VIII", 9 => "IX", 10 => "X", _ => value.ToString() };

    private void Lock_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        TogglePin();
    }

    // Toggles the overlay pin; with no overlay open it opens the overlay instead. Returns whether it
    // is now pinned, so the tray's Pin item can show the current state.
    internal bool TogglePin()
    {
        if (_overlay == null)
        {
            // Opening does not change the pin, so the current pinned state is returned as is.
            OpenOverlay();
            return _config.Overlay.Locked;
        }

        _overlay.Lock(!_config.Overlay.Locked);
        LockText.Text = _config.Overlay.Locked ? Lang.L("cs379") : Lang.L("cs380");
        return _config.Overlay.Locked;
    }

    // Which floating windows are showing / whether the whole overlay is pinned — so the tray menu
    // can reflect the current state as checkboxes.
    internal bool OverlayShowing(string key) => _config.Overlay.Showing(key);

    internal bool OverlayPinned => _config.Overlay.Locked;
}
