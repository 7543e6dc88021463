using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow
{
    private void StartEvents()
    {
        // Toasts anchor to the overlay, looked up each time one is shown.
        AlertToast.Anchor = () => _overlay;

        // Captured field boss timers arrive straight off the capture.
        _capture.Decoder.FieldBossTimes += (map, times) =>
        {
            FieldBosses.Apply(map, times, true);
            _bossShare.Enqueue(map, times, _capture.Decoder.ServerId);
        };

        // The handler touches UI and the character list, so it is marshalled onto the dispatcher.
        _capture.Decoder.CurrencyChanged += () => Dispatcher.BeginInvoke(() =>
        {
            PacketDecoder d = _capture.Decoder;
            Characters.Update(d.OwnName, d.ServerId, d.Kinah, d.Engraved, null);
            // A fresh char-id → stats arrival says whose game we're
            // looking at: use that character's own profile, if it has one.
            OverlaySettingsWindow.ApplyProfileFor(_config, d.OwnName);
            if (PageEvents.IsVisible)
            {
                ShowEvents();
            }
        });
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        timer.Tick += (_, _) =>
        {
            CheckAlerts(DateTimeOffset.UtcNow);
            // Live values get back-filled only into a character already
            // in the gallery.
            PacketDecoder d = _capture.Decoder;
            int id = d.ServerId;
            bool known;
            lock (Characters.All)
            {
                // Only an existing entry with this name and Server 0 qualifies, and never before a
                // server id has arrived. The list is read under its lock.
                known = id > 0 && Characters.All.Any(c => c.Name == d.OwnName && c.Server == 0);
            }
            if (known)
            {
                // Unlike the currency handler, this path also passes AetherEnergy.
                Characters.Update(d.OwnName, id, d.Kinah, d.Engraved, d.AetherEnergy);
            }
        };
        _lifetimeTimers.Add(timer);
        timer.Start();
        var cdTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        cdTimer.Tick += (_, _) =>
        {
            // The tick only redraws the list when the page is actually
            // on screen.
            if (PageEvents.IsVisible)
            {
                ShowEvents();
            }
        };
        _lifetimeTimers.Add(cdTimer);
        cdTimer.Start();
    }

    // ── Event alerts ─────────────────────────────────────────────

    private void CheckAlerts(DateTimeOffset now)
    {
        AlertSettings a = _config.Alerts;
        if (a.OnlyWhenGameRunning)
        {
            // Each returned Process holds a handle, so all are disposed before the result is used.
            Process[] games = Process.GetProcessesByName("AION2");
            bool running = games.Length != 0;
            foreach (Process game in games)
            {
                game.Dispose();
            }
            if (!running)
            {
                return;
            }
        }

        // When Leads is null, the single LeadMinutes applies. AtStart adds a lead of 0, and
        // Distinct keeps that from duplicating an existing 0.
        List<int> leads = a.Leads ?? [a.LeadMinutes];
        List<int> allLeads = leads.Concat(a.AtStart ? [0] : []).Distinct().ToList();
        // The lookup window has to reach the largest lead, including the Black Cloud leads.
        // Example: leads [10, 5] and Black Cloud [30] give maxLead 30, so it looks 32 minutes
        // ahead, starting one minute back so that start-time (lead 0) alerts still match.
        int maxLead = allLeads.Concat(a.BlackCloudLeads ?? []).DefaultIfEmpty(0).Max();
        var upcoming = GameSchedule.Upcoming(_config.OnlineRegion, now.AddMinutes(-1), TimeSpan.FromMinutes(maxLead + 2));
        foreach (var (ev, occ) in upcoming)
        {
            string g = EventGroup(ev.Key);
            if (!CleanupBossHistoryPolicy.ScheduleAlertAllowed(g) || !GroupOn(g))
            {
                continue;
            }
            // Shop events use only their own leads, plus 0 only when BlackCloudAtRefresh is set.
            // The general leads and AtStart never apply to them.
            IEnumerable<int> times = g == "shop"
                ? (a.BlackCloudLeads ?? []).Concat(a.BlackCloudAtRefresh ? [0] : []).Distinct()
                : allLeads;
            foreach (int lead in times)
            {
                DateTimeOffset fire = occ.AddMinutes(-lead);
                // An alert fires on the first tick inside the 60 seconds after its fire time. With
                // the 15-second tick, about four ticks land in that window, and the _alerted key
                // keeps it to one toast. Example: an event at 20:00 with lead 5 fires on a tick
                // between 19:55:00 and 19:56:00.
                if (fire > now || now - fire > TimeSpan.FromSeconds(60))
                {
                    continue; // not yet, or too late
                }
                // The key holds group, occurrence and lead, so several events of one group at the
                // same time give a single toast.
                if (!_alerted.Add($"{g}|{occ:O}|{lead}"))
                {
                    continue;
                }
                string name = Lang.L("evg_" + g);
                _overlay?.Pulse();
                TimeSpan offset = ServerOffset(_config.OnlineRegion, occ);
                // Rifts say which server's clock; other events are
                // declared in the same clock as their own times.
                string msg = g == "shop"
                    ? (lead > 0 ? Lang.L("evToastShopSoon", lead) : Lang.L("evToastShop"))
                    : g == "rift"
                        ? Lang.L(lead > 0 ? "evToastServer" : "evToastServerStart",
                            name, occ.ToOffset(offset).ToString("HH:mm", Lang.Culture), ServerOffsetLabel(offset), lead)
                        : (lead > 0 ? Lang.L("evToastSoon", name, lead) : Lang.L("evToastStart", name));
                AlertToast.Show(msg, g);
                // Artifact alerts toast without a sound.
                if (g != "artifact")
                {
                    AlertSound.Play(a.SoundFor(g), a.VolumeFor(g) / 100.0);
                }
            }
        }

        // Field bosses alert at a fixed lead off the respawn time —
        // default 5 minutes.
        if (a.FieldBoss && a.BossStars?.Count > 0)
        {
            lock (FieldBosses.Timers)
            {
                foreach (FieldBosses.Boss b in FieldBosses.All)
                {
                    // A boss is skipped if it is unstarred, has no timer, or has already
                    // respawned.
                    if (a.BossStars.GetValueOrDefault(b.Id) <= 0 || !FieldBosses.Timers.TryGetValue(b.Id, out FieldBosses.Timer? t) || t.At <= now)
                    {
                        continue;
                    }
                    // Without configured leads, a single 5-minute lead applies.
                    foreach (int lead in a.FieldBossLeads ?? [5])
                    {
                        DateTimeOffset fire = t.At.AddMinutes(-lead);
                        if (fire > now || now - fire > TimeSpan.FromSeconds(60))
                        {
                            continue;
                        }
                        if (_alerted.Add($"boss|{b.Id}|{t.At:O}|{lead}"))
                        {
                            _overlay?.Pulse();
                            AlertToast.Show(Lang.L("fbToast", b.Name, lead), "fieldboss");
                            AlertSound.Play(a.SoundFor("fieldboss"), a.VolumeFor("fieldboss") / 100.0);
                        }
                    }
                }
            }
        }

        // Custom recurring alarms — same per-occurrence dedup, but the
        // schedule is the player's own (local wall clock, checked today
        // and tomorrow).
        DateTimeOffset local = now.ToLocalTime();
        TimeZoneInfo tz = TimeZoneInfo.Local;
        foreach (CustomAlarm c in a.Custom)
        {
            // Times that don't parse in the UI culture are skipped silently.
            if (!c.On || !TimeOnly.TryParse(c.Time, Lang.Culture, out TimeOnly tod))
            {
                continue;
            }
            // Tomorrow is checked too, so a lead can cross midnight. Example: an alarm at 00:05
            // with lead 10 fires at 23:55 the day before.
            foreach (DateTime day in new[] { local.Date, local.Date.AddDays(1) })
            {
                foreach (int lead in c.Leads is { Count: > 0 } ? c.Leads : [0])
                {
                    // Days is a bitmask with one bit per DayOfWeek, Sunday as bit 0. Example:
                    // 0b0000010 means Monday only.
                    if ((c.Days >> (int)day.DayOfWeek & 1) == 0)
                    {
                        continue;
                    }
                    DateTime wall = DateTime.SpecifyKind(day + tod.ToTimeSpan(), DateTimeKind.Unspecified);
                    // A wall time inside the spring-forward gap moves to
                    // the first valid minute; during fall-back the larger
                    // offset (the first occurrence) is taken.
                    for (int minute = 0; tz.IsInvalidTime(wall) && minute < 180; minute++)
                    {
                        wall = wall.AddMinutes(1);
                    }
                    TimeSpan offset = tz.IsAmbiguousTime(wall)
                        ? tz.GetAmbiguousTimeOffsets(wall).Max()
                        : tz.GetUtcOffset(wall);
                    DateTimeOffset occ = new DateTimeOffset(wall, offset);
                    DateTimeOffset fire = occ.AddMinutes(-lead);
                    if (fire > local || local - fire > TimeSpan.FromSeconds(60))
                    {
                        continue;
                    }
                    // This key uses the fire instant, unlike the schedule keys, which use the
                    // occurrence.
                    if (_alerted.Add($"custom|{c.Id}|{fire:O}|{lead}"))
                    {
                        _overlay?.Pulse();
                        string title = c.Name.Length > 0 ? c.Name : Lang.L("evCustomName");
                        AlertToast.Show((lead > 0 ? Lang.L("evCustomSoon", title, lead) : title)
                            + (c.Note.Length > 0 ? " — " + c.Note : ""), "custom");
                    }
                }
            }
        }

        // The dedup set grows by one key per alert and is cleared as a whole past 500 entries.
        if (_alerted.Count > 500)
        {
            _alerted.Clear();
        }
    }

    /// <summary>Event name without its "Realm:" area prefix — that's
    /// already in the row's subtitle.</summary>
    private static string Place(GameSchedule.ScheduledEvent ev)
    {
        string full = Lang.Language == "en" ? ev.En : ev.Ru;
        int colon = full.IndexOf(':');
        // Only the first colon splits, and a name without one is returned whole.
        return colon >= 0 ? full[(colon + 1)..].Trim() : full;
    }

    /// <summary>The row's events by place, each named once.</summary>
    private static string Place(EventRow row) => string.Join(" · ", row.Events.Select(Place).Distinct());

    /// <summary>The region's server clock offset from UTC at that instant (DST-aware).</summary>
    private static TimeSpan ServerOffset(string region, DateTimeOffset at) => GameSchedule.OffsetAt(region, at);

    /// <summary>"UTC+1", "UTC−5:30": the sign is written by hand because a TimeSpan format drops it.</summary>
    private static string ServerOffsetLabel(TimeSpan offset) =>
        "UTC" + (offset < TimeSpan.Zero ? "−" : "+") + offset.ToString(offset.Minutes == 0 ? "%h" : "h\\:mm");

    /// <summary>The region the events page reads its schedule in: the character's server, else the chosen one.</summary>
    private string EventsRegion => _capture.Decoder.ServerId > 0
        ? ServerNames.RegionCode(_capture.Decoder.ServerId) ?? _config.OnlineRegion : _config.OnlineRegion;

    /// <summary>The row's time on the server clock, said only when that clock differs from the local one.</summary>
    private string ServerLocalSub(EventRow row)
    {
        TimeSpan server = ServerOffset(EventsRegion, row.At), local = TimeZoneInfo.Local.GetUtcOffset(row.At.UtcDateTime);
        return server == local ? ""
            : row.At.ToOffset(server).ToString("HH:mm", Lang.Culture) + " " + ServerOffsetLabel(server);
    }

    /// <summary>The row's local time (its weekday when not today); a running window shows its span.</summary>
    private static string ServerLocalClock(EventRow row)
    {
        DateTimeOffset at = row.At.ToLocalTime();
        string clock = (at.Date == DateTime.Today ? "" : at.ToString("ddd ", Lang.Culture)) + at.ToString("HH:mm", Lang.Culture);
        return row.WindowEnd is { } end ? clock + "–" + end.ToLocalTime().ToString("HH:mm", Lang.Culture) : clock;
    }

    /// <summary>The mark a schedule group shows in the list.</summary>
    private static string EventGroupGlyph(string group) => group switch
    {
        "shugo" => "◆", "rift" => "◎", "raid" => "⚔", "worldboss" => "☠",
        "artifact" => "✦", "shop" => "◈", "reset" => "↻", _ => "•",
    };

    /// <summary>
    /// Hours aren't capped at 24. Example: 1 day 2:03:04 shows as "26:03:04". Zero or negative time
    /// shows "00:00".
    /// </summary>
    private static string Countdown(TimeSpan left)
    {
        if (left <= TimeSpan.Zero)
        {
            return "00:00";
        }
        return left.TotalHours >= 1
            ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
            : $"{left.Minutes:00}:{left.Seconds:00}";
    }

    private void ShowEvents()
    {
        PacketDecoder d = _capture.Decoder;
        uint? kinah = d.Kinah;
        uint? engraved = d.Engraved;

        // Who's online, where, and the clock to read the boards by.
        bool loggedIn = d.OwnName.Length > 0;
        EvCharName.Text = loggedIn ? d.OwnName : Lang.L("evNoChar");
        DateTimeOffset now = GameSchedule.UtcNow;
        int server = _capture.Decoder.ServerId;
        // With no server id, or one with no known region, the configured region is used.
        string region = server > 0 ? ServerNames.RegionCode(server) ?? _config.OnlineRegion : _config.OnlineRegion;
        TimeSpan offset = ServerOffset(region, now);
        // A TimeSpan custom format drops the sign, so it's added by hand. Example: −5:30 shows as
        // "−5:30".
        EvCharWhere.Text = Lang.L("evWhere",
            ServerOnline.Regions.FirstOrDefault(r => r.Code == region, ServerOnline.Regions[0]).Name,
            (offset < TimeSpan.Zero ? "−" : "+") + offset.ToString("h\\:mm"))
            + "  ·  " + now.ToOffset(offset).ToString("HH:mm", Lang.Culture);
        if (server > 0)
        {
            string? name = ServerNames.Name(server);
            if (name is { Length: > 0 })
            {
                EvCharWhere.Text += "  ·  " + name;
            }
        }

        // Kinah and engraved Kinah come from the login packets.
        EvCharHint.Text = Lang.L("evRelogin");
        // The relogin hint shows only while neither currency value is known.
        EvCharHint.Visibility = kinah is null && engraved is null ? Visibility.Visible : Visibility.Collapsed;
        EvKinah.Text = kinah is { } k ? k.ToString("N0", Lang.Culture) : "—";
        EvEngraved.Text = engraved is { } e ? e.ToString("N0", Lang.Culture) : "—";
        // The cast to ulong keeps the sum from wrapping. Example: 4,000,000,000 + 1,000,000,000
        // exceeds uint's 4,294,967,295.
        EvTotal.Text = (kinah is not null || engraved is not null)
            ? ((kinah ?? 0) + (ulong)(engraved ?? 0)).ToString("N0", Lang.Culture)
            : "—";

        // Events group into one row per (group, start time): running
        // windows come first, then everything by start time.
        var rows = GameSchedule.Upcoming(region, now.AddMinutes(-1), TimeSpan.FromHours(24))
            .Select(x => (Group: EventGroup(x.Ev.Key), At: x.Occurrence, Ev: x.Ev, End: (DateTimeOffset?)null))
            .Concat(GameSchedule.ScheduledWindows(region, now)
                .Select(x => (Group: EventGroup(x.Ev.Key), At: x.Occurrence, Ev: x.Ev, End: (DateTimeOffset?)x.WindowEnd)))
            .GroupBy(x => (Group: x.Group, At: x.At))
            .Select(g => new EventRow(
                g.Key.Group,
                g.Key.At,
                g.GroupBy(x => x.Ev.Key).Select(x => x.First().Ev).ToList(),
                g.Select(x => x.End).FirstOrDefault(x => x.HasValue)))
            .OrderByDescending(r => r.WindowEnd is not null)
            .ThenBy(r => r.At)
            .ToList();

        EvNextName.Text = Lang.L("ovScheduleUnknown");
        EvNextSub.Text = "";
        EvNextCount.Text = "—";
        EvNextAt.Text = "";
        // The countdown turns orange once it's within the largest regular lead.
        TimeSpan lead = TimeSpan.FromMinutes((_config.Alerts.Leads ?? [_config.Alerts.LeadMinutes]).DefaultIfEmpty(0).Max());
        EventRow? next;
        if (_eventsTab == "all")
        {
            // On the all tab, the pick goes by tiers: headline events first, then anything
            // running, then instance-type groups, then anything but reset and other.
            next = rows.FirstOrDefault(r => r.Group is "invasion" or "world" or "sanc" or "elyos" or "defense"
                    or "kromede" or "artifact" or "shugo" or "rift" or "raid" or "worldboss"
                    or "atlantis" or "quiz")
                   ?? rows.FirstOrDefault(r => r.WindowEnd is not null)
                   ?? rows.FirstOrDefault(r => r.Group is "mission" or "ba" or "instance" or "pvp" or "fieldboss")
                   ?? rows.FirstOrDefault(r => r.Group is not "reset" and not "other");
        }
        else
        {
            // A selected kind excludes the others.
            next = rows.FirstOrDefault(r => r.Group == _eventsTab) ?? rows.FirstOrDefault(r => r.WindowEnd is not null);
        }
        if (next is not null)
        {
            bool running = next.WindowEnd is not null;
            // A running window counts down to its end, not its start.
            TimeSpan left = running ? next.WindowEnd!.Value - now : next.At - now;
            EvNextName.Text = Place(next);
            string subtitle = ServerLocalSub(next);
            EvNextSub.Text = subtitle.Length > 0 ? subtitle : next.Group == "shugo" ? Lang.L("evShugoD")
                           : next.Group == "artifact" ? Lang.L("evArtifactD") : "";
            EvNextCount.Text = running ? Lang.L("evScheduledUntil", Countdown(left)) : Countdown(left);
            EvNextCount.Foreground = !running && left <= lead
                ? new SolidColorBrush(Color.FromRgb(0xC0, 0x71, 0x2E))
                : new SolidColorBrush(Color.FromRgb(0x44, 0x4A, 0x56));
            EvNextAt.Text = ServerLocalClock(next);
            // GroupBrush holds the theme's resource keys, not colours.
            EvNextBar.Background = Themes.Brush(GroupBrush[next.Group]);
        }

        // A kind tab filters the rows below.
        List<EventRow> filtered = (_eventsTab == "all" ? rows : rows.Where(r => r.Group == _eventsTab)).ToList();
        // The list shows at most 16 rows.
        EvList.ItemsSource = filtered.Take(16).Select(r => (object)new
        {
            Glyph = EventGroupGlyph(r.Group),
            Place = Place(r.Events[0]),
            Subtitle = ServerLocalSub(r),
            SubColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter
                .ConvertFromString(r.Group == "fieldboss" ? "#E03050" : "#7A8496")),
            Clock = ServerLocalClock(r),
            Bar = Themes.Brush(GroupBrush[r.Group]),
        }).ToList();

        // Only these tabs offer the per-group alert toggle.
        bool alertable = _eventsTab is "shugo" or "rift" or "raid" or "worldboss" or "artifact";
        EvTabAlert.Visibility = alertable ? Visibility.Visible : Visibility.Collapsed;
        if (alertable)
        {
            EvTabAlert.IsChecked = GroupOn(_eventsTab);
        }
    }

    private void EvTab_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string group })
        {
            _eventsTab = group;
        }
        // Checked can fire while the window is still being built, so rendering waits until it's
        // loaded.
        if (IsLoaded)
        {
            ShowEvents();
        }
    }

    /// <summary>
    /// Overlay boss button / command palette: open the events page,
    /// focused on the group's tab where it has one.
    /// </summary>
    private void OpenEventsGroup(string group)
    {
        // Only rift and shugo have their own tab, and other groups land on all.
        _eventsTab = group is "rift" or "shugo" ? group : "all";
        foreach (System.Windows.Controls.RadioButton radio in EvTabs.Children.OfType<System.Windows.Controls.RadioButton>())
        {
            // Setting IsChecked raises EvTab_Checked, which sets the same tab again and redraws.
            radio.IsChecked = Equals(radio.Tag, _eventsTab);
        }
        Show();
        Activate();
        Page(16); // Events
    }

    private void EvTabAlert_Click(object sender, RoutedEventArgs e)
    {
        // The toggle is saved right away, then the page redraws to reflect it.
        SetGroup(_eventsTab, EvTabAlert.IsChecked == true);
        _config.Save();
        ShowEvents();
    }
}
