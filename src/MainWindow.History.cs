/*
 * Redraws several window pages from shared state: the duel cards from _duels.Room, the party list
 * held in _session, the history list and totals from _history, one session's details page, and the
 * theme, language and home-block settings stored in _config. The click handlers mark their mouse
 * event handled, change that state, and then call the Show methods to redraw. The details page
 * draws from _showing, which History_Click sets and which deleting that session clears. A language
 * change re-runs nearly every Show method and drops cached pages so they are rebuilt with the new
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AionDropTracker.Services;
using Microsoft.Win32;
using static AionDropTracker.Services.Lang;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    void ShowDuel()
    {
        // Without farm entitlement only the overlay's duel is cleared; the cards keep whatever
        // they last showed.
        if (!FarmEntitled) { _overlay?.SetDuel(null); return; }
        var room = _duels.Room;
        if (room == null) return;
        // Players are indexed by room.Side, so this checks whether the local player has left; if
        // so, only the setup card stays visible.
        if (room.Players[room.Side].Left)
        {
            DuelSetupCard.Visibility = Visibility.Visible;
            DuelRoomCard.Visibility = DuelResultCard.Visibility = Visibility.Collapsed;
            _overlay?.SetDuel(null);
            return;
        }
        DuelSetupCard.Visibility = Visibility.Collapsed;
        DuelRoomCard.Visibility = Visibility.Visible;
        DuelRoomTitle.Text = room.Name;
        DuelRoomGoal.Text = L("cs256", FarmGoalOf(room.Goal).Title, room.Goal.Target);
        DuelRoomKey.Text = L("cs257", room.Key);
        // While waiting, a room with one player gets a different status text than one with two.
        DuelStatus.Text = room.State == "waiting"
            ? (room.Players.Length == 1 ? L("cs258") : L("cs259"))
            : room.State == "running" ? L("cs260") : room.State == "finished" ? L("cs261") : L("cs262");
        // Ready can be pressed only with an active session, in a waiting room with two players,
        // and only while the local player is not yet ready.
        DuelReadyButton.IsEnabled = _session != null && room.State == "waiting" && room.Players.Length == 2
                                    && !room.Players[room.Side].Ready;
        var you = room.Players[room.Side];
        // The rival's index 1 - Side assumes the sides are 0 and 1; with a single player there is
        // no rival and the rival bar falls back to 0.
        var rival = room.Players.Length > 1 ? room.Players[1 - room.Side] : null;
        DuelYou.Text = L("cs263", you.Name, you.Value, room.Goal.Target);
        DuelRival.Text = rival == null ? L("cs264") : L("cs265", rival.Name, rival.Value, room.Goal.Target);
        // The bar shows progress as a percentage of the goal, e.g. a value of 30 against a target
        // of 120 gives 25; overshooting the target is clamped to 100.
        DuelYouBar.Value = Math.Clamp(you.Value * 100d / room.Goal.Target, 0, 100);
        DuelRivalBar.Value = Math.Clamp((rival?.Value ?? 0) * 100d / room.Goal.Target, 0, 100);
        DuelResultCard.Visibility = room.State == "finished" ? Visibility.Visible : Visibility.Collapsed;
        if (room.State == "finished")
        {
            var won = room.Winner == room.Side;
            DuelResultText.Text = won ? L("cs266") : L("cs255");
            DuelResultText.Foreground = (Brush)FindResource(won ? "Good" : "Bad");
            // The flag is set on a loss as well, so later redraws of the same finished room never
            // play the sound again.
            if (!_duelSoundPlayed) { _duelSoundPlayed = true; if (won) Sound(true); }
        }
        _overlay?.SetDuel(room);
    }

    void Party_Add(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var name = PartyInput.Text.Trim();
        // With blank input or no session nothing changes and the typed text stays in the box; a
        // name already in the party is not added twice.
        if (name.Length == 0 || _session == null) return;
        if (!_session.Party.Contains(name)) _session.Party.Add(name);
        PartyInput.Text = "";
        ShowPvp();
    }

    void Party_Clear(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _session?.Party.Clear();
        ShowPvp();
    }

    void ShowHistory()
    {
        // Sessions are listed newest first by Id; each row keeps the session itself, so the click
        // and delete handlers can recover it from the row's DataContext.
        var sessions = _history.All.OrderByDescending(s => s.Id).Select(s => new HistoryLine(s.Id, s.Name,
            s.Location, Clock(s.Seconds), Count(s.KillCount), Count(s.Experience), Count(s.Abyss),
            Count(s.Profit), Fight(s), s)).ToList();
        HistoryList.ItemsSource = sessions;
        HistoryHint.Text = _history.All.Count == 0 ? L("cs267") : L("cs268");
        ShowTotals();
    }

    void ShowTotals()
    {
        if (_history.All.Count == 0) { HistoryTotals.Text = ""; return; }
        int time = _history.All.Sum(s => s.Seconds);
        long kinah = _history.All.Sum(s => s.Profit);
        int kills = _history.All.Sum(s => s.KillCount);
        // The best spot counts only sessions longer than 120 seconds, so a very short run cannot
        // top the per-hour ranking; when none qualify, that part of the totals is left out.
        var best = _history.All.Where(s => s.Seconds > 120).OrderByDescending(s => s.PerHour(s.Profit)).FirstOrDefault();
        HistoryTotals.Text = L("cs269", _history.All.Count, Clock(time), Count(kills))
            + L("cs270", Count(kinah))
            + (best != null ? L("cs271", best.Location, Count(best.PerHour(best.Profit)), best.Name) : "");
    }

    void Export_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // With an empty history no file is written and the hint is left unchanged.
        if (_history.All.Count == 0) return;
        var text = new StringBuilder();
        text.AppendLine(L("cs272"));
        text.AppendLine(L("cs273", DateTime.Now));
        text.AppendLine();
        foreach (var s in _history.All.OrderBy(x => x.Id))
        {
            text.AppendLine($"#{s.Id}  {s.Name}  ·  {s.Location}  ·  {Clock(s.Seconds)}");
            text.AppendLine(L("cs274", s.KillCount, Count(s.Experience), Count(s.Abyss)));
            text.AppendLine(L("cs275", Count(s.Kinah), Count(s.VendorTotal), Count(s.Profit))
                            + L("cs276", Count(s.PerHour(s.Profit))));
            if (s.AnyPvp)
                text.AppendLine($"    PvP {s.PersonalKills}/{s.PartyKills}/{s.Deaths}, AP {Count(s.PvpAp)}, K/D {s.Kd}");
            if (s.Challenge.Length > 0) text.AppendLine(L("cs277", s.Challenge));
            // At most the 20 drops with the highest total value are listed per session.
            foreach (var d in s.Drops.OrderByDescending(x => x.Total).Take(20))
                text.AppendLine($"      {_names.ItemName(d.ItemId) ?? d.Name} ×{d.Count} — {Count(d.Total)}");
            text.AppendLine();
        }
        try
        {
            // The file goes to the application's base directory, named from a localized template
            // that includes the current time; any failure to write shows the error hint instead of
            // throwing.
            var path = Path.Combine(AppContext.BaseDirectory, L("cs278", DateTime.Now));
            File.WriteAllText(path, text.ToString());
            HistoryHint.Text = L("cs279", path);
        }
        catch { HistoryHint.Text = L("cs280"); }
    }

    /// <summary>
    /// Sessions without PvP show a dash; otherwise personal kills, party kills and deaths, then AP
    /// and K/D.
    /// </summary>
    static string Fight(FarmSession s) => !s.AnyPvp
        ? "—"
        : $"{s.PersonalKills}/{s.PartyKills}/{s.Deaths} · AP {Count(s.PvpAp)} · K/D {s.Kd}";

    /// <summary>Open a session on its details page.</summary>
    void History_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The session is taken from the clicked row's HistoryLine; clicks on anything else are
        // ignored.
        if (sender is not FrameworkElement { DataContext: HistoryLine { Session: var s } }) return;
        // _showing is what the details page redraws from (Theme_Click and Language_Click pass it
        // to ShowDetails), so it is set before switching page.
        _showing = s;
        Page(10);
    }

    void History_Delete(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: HistoryLine { Session: var s } }) return;
        _history.Forget(s);
        // The check is by reference; clearing it means a later details redraw shows the empty
        // state rather than a forgotten session.
        if (ReferenceEquals(_showing, s)) _showing = null;
        ShowHistory();
    }

    void ShowDetails(FarmSession s)
    {
        _showing = s;
        // A null session shows the placeholder title and hint and empties all four lists.
        if (s == null)
        {
            DetailsTitle.Text = L("cs281"); DetailsHint.Text = L("cs282");
            DetailsTiles.ItemsSource = null; DetailsDrops.ItemsSource = null;
            DetailsKills.ItemsSource = null; DetailsUsed.ItemsSource = null;
            return;
        }
        // A positive Id gets the numbered title; any other Id uses the alternate title.
        DetailsTitle.Text = s.Id > 0 ? L("cs283", s.Id) : L("cs284");
        DetailsHint.Text = $"{s.Name} · {s.Location} · {Clock(s.Seconds)}" + (s.Challenge.Length > 0 ? L("cs285", s.Challenge) : "");
        var tiles = new List<Tile>
        {
            new("", L("cs205"), Count(s.KillCount), ""),
            new("", L("cs286"), Count(s.SoulCount), ""),
            new("", L("cs287"), Count(s.Experience), ""),
            new("", "AP", Count(s.Abyss), ""),
            new("", L("cs288"), Count(s.Kinah), ""),
            new("", L("cs289"), Count(s.VendorTotal), ""),
            new("", L("cs290"), Count(s.Profit), "", Gold),
            new("", L("cs223"), Count(s.PerHour(s.Experience)), ""),
            new("", L("cs291"), Count(s.PerHour(s.Profit)), "", Gold),
        };
        // Tiles for sold items and for PvP are appended only when there is something to show.
        if (s.Sold > 0) tiles.Add(new("", L("cs292"), Count(s.Sold), ""));
        if (s.AnyPvp)
            tiles.AddRange(new[]
            {
                new Tile("", L("cs293"), Count(s.PersonalKills), ""),
                new Tile("", L("cs294"), Count(s.PartyKills), ""),
                new Tile("", L("cs295"), Count(s.Deaths), ""),
                new Tile("", "PVP AP", Count(s.PvpAp), "", Gold),
                new Tile("", "K/D", s.Kd, ""),
                new Tile("", L("cs251"), Count(s.BestStreak), ""),
            });
        DetailsTiles.ItemsSource = tiles;
        DetailsDrops.ItemsSource = s.Drops.OrderByDescending(d => d.Total).Select(d => new LinkedRow(
            $"{_names.ItemName(d.ItemId) ?? d.Name} ×{d.Count} — {Count(d.Total)}", "items", d.ItemId,
            Picture(d.ItemId), DropWindow.GradeBrush(_names.Quality(d.ItemId)))).ToList();
        // Each NPC link id comes from searching up to 10 matches of its display name and keeping
        // the first whose name matches exactly; with no exact match the id is left at its default.
        DetailsKills.ItemsSource = s.Kills.OrderByDescending(k => k.Value).Select(k =>
            new LinkedRow($"{_names.DisplayNpc(k.Key)} ×{k.Value}", "npcs",
                _names.FindNpcs(_names.DisplayNpc(k.Key), 10).FirstOrDefault(id => _names.NpcName(id) == _names.DisplayNpc(k.Key)),
                null, null)).ToList();
        DetailsUsed.ItemsSource = s.Used.OrderByDescending(u => u.Value)
            .Select(u => $"{u.Key} ×{u.Value}").ToList();
        ShowLuck(s);
    }

    /// <summary>
    /// How the farm compares with the database: the specific drops of each mob's drop table,
    /// scaled by how many kills there were.
    /// </summary>
    void ShowLuck(FarmSession s)
    {
        double expected = 0, actual = 0;
        var counted = new HashSet<int>();
        var rows = new List<LuckRow>();
        foreach (var (key, kills) in s.Kills)
        {
            // Only the first database match for each kill key is used as that mob's drop table.
            var matches = _drops.FindNpcs(key, 1);
            if (matches.Count == 0) continue;
            foreach (var drop in _drops.For(matches[0].Item1).Where(d => d.IsSpecific))
            {
                // Chance is a percentage, so 200 kills of a mob with a 1.5% drop give 3 expected.
                var exp = kills * drop.Chance / 100d;
                // Drops expected fewer than 0.15 times are skipped, e.g. 10 kills at 1% give 0.1.
                if (exp < 0.15) continue;
                var got = s.Drops.FirstOrDefault(d => d.ItemId == drop.ItemId)?.Count ?? 0;
                expected += exp;
                // One item can be in several mobs' tables while its observed count covers the
                // whole session, so that count is added to actual only once; expected still adds
                // up per table.
                if (counted.Add(drop.ItemId)) actual += got;
                rows.Add(new LuckRow(_names.ItemName(drop.ItemId) ?? drop.Name,
                    L("cs296", got, exp),
                    got >= exp ? Lucky : Plain, exp - got));
            }
        }
        // Rows are sorted by shortfall (expected minus got), largest first, keeping 40.
        DetailsLuck.ItemsSource = rows.OrderByDescending(l => l.Short).Take(40).ToList();
        // Below 0.5 expected drops in total the comparison is not made and a not-enough-data text
        // is shown instead.
        if (expected < 0.5) { LuckText.Text = L("cs297"); return; }
        var pct = actual / expected * 100;
        // For example, 6 got against 4 expected is 150%, which is at least 115 and gets the lucky
        // text; results between 85 and 115 get the middle text.
        LuckText.Text = L("cs298", actual, expected, pct) + (pct >= 115 ? L("cs299") : pct <= 85 ? L("cs300") : L("cs301"));
    }

    /// <summary>
    /// The property builds a new array on every read, so the block names always follow the current
    /// language.
    /// </summary>
    static (string Key, string Name)[] Blocks =>
    [
        ("time", L("cs302")), ("mobs", L("cs303")), ("kinah", L("cs304")), ("drop", L("cs305")),
        ("exp", L("cs306")), ("ap", L("cs307")), ("players", L("cs308")), ("deaths", L("cs309")),
        ("loot", L("cs310")), ("top", L("cs311")), ("goal", L("cs312")), ("location", L("cs313")),
        ("kinah-hour", L("cs314")), ("mobs-hour", L("cs315")), ("exp-hour", L("cs316")),
        ("profit", L("cs317")), ("profit-hour", L("cs318")), ("drop-hour", L("cs319")),
        ("events", L("cs320")), ("session", L("cs321")),
    ];

    void Theme_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: ThemeRow t }) return;
        _config.Theme = t.Key;
        _config.Save();
        Themes.Apply(t.Key);
        ShowSettings();
        ShowTiles();
        // The details page is redrawn only when it is visible, so its tiles pick up the new theme.
        if (PageDetails.Visibility == Visibility.Visible) ShowDetails(_showing);
    }

    void Language_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Choosing the language already in use does nothing, so nothing is rebuilt.
        if (sender is not FrameworkElement { DataContext: LanguageRow l } || l.Key == Lang.Language) return;
        _config.Language = l.Key;
        _config.Save();
        Lang.Apply(l.Key);
        // Hand-built pages re-create their controls on demand — drop the cached ones so the
        // next visit builds in the new language.
        BuyCards.Children.Clear();
        if (PageBuy.IsVisible) BuildBuyCards();
        DpsView.NpcName = _names.NpcName;
        ShowSettings();
        ShowTiles();
        ShowLoot();
        ShowGoal();
        ShowGoalHistory();
        ShowPvp();
        ShowHistory();
        ShowDuel();
        if (PageDetails.IsVisible) ShowDetails(_showing);
        ShowDrops();
        ShowPins();
        ShowNewsState();
        ShowCaptureStatus();
        DpsView.RefreshClasses();
        _overlay?.Refresh();
        _petPage = null;                 // rebuild the pet collection in the new language
        _mapPage = null;                 // rebuilt next open, too — and the window closed,
        CloseMapOverlay();               // because its NPCs were named in the old one
        if (_achievementPage != null)
        {
            // The achievement window was built in the old language — drop it.
            _achievementPage = null;
            AchievementPageHost.Content = null;
        }
        if (_lastPage == 23) HostedPageContent.Content = new SupportPage();   // the page was built in the old language
    }

    void Block_Toggle(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CardToggle c }) return;
        // This negates what ShowingBlock reports rather than the raw dictionary entry, so a key
        // that is not yet in HomeBlocks still flips from its displayed state and is then stored.
        _config.HomeBlocks[c.Key] = !_config.ShowingBlock(c.Key);
        _config.Save();
        ShowBlocks();
        ShowTiles();
        ShowSettings();
    }

    /// <summary>The live cards — turned off from the Settings page.</summary>
    void ShowBlocks()
    {
        // Blocks that are switched off are collapsed, so they also give up their layout space.
        Visibility Seen(string key) => _config.ShowingBlock(key) ? Visibility.Visible : Visibility.Collapsed;
        BlockLoot.Visibility = Seen("loot");
        BlockTop.Visibility = Seen("top");
        BlockGoal.Visibility = Seen("goal");
        BlockEvents.Visibility = Seen("events");
        BlockSession.Visibility = Seen("session");
    }
}
