/*
 * Builds a borderless, always-on-top window that totals farming results for one character over a
 * chosen date range. The constructor merges the saved sessions with the optional running one and
 * groups them into character keys made from name and server. It then wires the character picker
 * and the range buttons so that any change calls Draw again. Draw filters sessions by key and
 * start time, then fills one card of summed metrics or shows the empty message. Open shows the
 * window beside an owner, and Preview builds it from two sample sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

sealed class TodaySummaryWindow : Window
{
    /// <summary>
    /// Saved sessions plus the active one, with blank-named entries dropped and repeats removed by
    /// Distinct.
    /// </summary>
    readonly List<FarmSession> _sessions;
    readonly FarmSession? _active;
    readonly ComboBox _character = new() { MinWidth = 220, Margin = new Thickness(0, 0, 8, 8) };
    readonly WrapPanel _ranges = new() { Margin = new Thickness(0, 0, 0, 8) };
    readonly StackPanel _rows = new();
    readonly TextBlock _empty = new() { Margin = new Thickness(4, 24, 4, 8), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds keys in the same order as the combo box items, so Draw can index this array with
    /// SelectedIndex.
    /// </summary>
    string[] _keys = Array.Empty<string>();
    /// <summary>
    /// Index of the checked range button: 0 today, 1 yesterday, 2 this week, 3 last seven days;
    /// Range reads it.
    /// </summary>
    int _range;

    static string L(string key, params object[] args) => Lang.L(key, args);

    TodaySummaryWindow(IEnumerable<FarmSession> sessions, FarmSession? active = null)
    {
        _active = active;
        _sessions = (sessions.Concat(active is null ? Array.Empty<FarmSession>() : new[] { active }))
            .Where(x => !string.IsNullOrWhiteSpace(x.CharacterName)).Distinct().ToList();
        Title = L("todayTitle");
        Width = 620; Height = 460; MinWidth = 420; MinHeight = 360;
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; ResizeMode = ResizeMode.CanResizeWithGrip; Topmost = true;
        var shell = new Border { CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(1), Padding = new Thickness(17, 12, 17, 14) };
        shell.SetResourceReference(Border.BackgroundProperty, "Back"); shell.SetResourceReference(Border.BorderBrushProperty, "Line");
        var root = new DockPanel(); shell.Child = root; Content = shell;
        var titlebar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        WindowDrag.Attach(this, titlebar);
        var close = Text("✕", "Faint", 12);
        close.FontSize = 15; close.Cursor = Cursors.Hand;
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(close, Dock.Right); titlebar.Children.Add(close);
        titlebar.Children.Add(Text(L("todayTitle"), "Ink", 19));
        DockPanel.SetDock(titlebar, Dock.Top); root.Children.Add(titlebar);
        // Keeps one session per name and server group, ignoring case, sorts them by character name
        // and keeps only their keys.
        _keys = _sessions.GroupBy(Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(x => x.CharacterName).Select(Key).ToArray();
        // Each label comes from the first session matching the key, e.g. server 2302 shows "Ainura
        // · " plus the name ServerNames gives, or "2302" when it returns null; server 0 or below
        // shows the bare name.
        _character.ItemsSource = _keys.Select(key => { var s = _sessions.First(x => Key(x).Equals(key, StringComparison.OrdinalIgnoreCase));
            return s.CharacterName + (s.CharacterServer > 0 ? " · " + (ServerNames.Name(s.CharacterServer) ?? s.CharacterServer.ToString()) : ""); }).ToArray();
        // The selection is set before the handler below is attached, so no Draw runs until the
        // explicit call at the end of the constructor.
        _character.SelectedIndex = _character.Items.Count > 0 ? 0 : -1;
        _character.SelectionChanged += (_, _) => Draw();
        _character.SetResourceReference(Control.BackgroundProperty, "Field");
        _character.SetResourceReference(Control.ForegroundProperty, "Ink");
        DockPanel.SetDock(_character, Dock.Top); root.Children.Add(_character);
        var ranges = new[] { "todayRangeToday", "todayRangeYesterday", "todayRangeWeek", "todayRange7" };
        for (int i = 0; i < ranges.Length; i++) {
            // Copies the loop variable so each button's handler captures its own range index.
            int index = i;
            // The first button starts checked before its Checked handler exists, which matches the
            // default _range of 0.
            var button = new RadioButton { Content = L(ranges[i]), GroupName = "todayRange", IsChecked = i == 0, Margin = new Thickness(0, 0, 6, 0) };
            button.SetResourceReference(Button.StyleProperty, "Seg");
            button.Checked += (_, _) => { _range = index; Draw(); };
            _ranges.Children.Add(button);
        }
        DockPanel.SetDock(_ranges, Dock.Top); root.Children.Add(_ranges);
        _empty.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        var content = new StackPanel(); content.Children.Add(_rows); content.Children.Add(_empty);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content });
        Draw();
    }

    /// <summary>
    /// The same name on two servers gives two keys, and so two separate entries in the picker.
    /// </summary>
    static string Key(FarmSession s) => $"{s.CharacterName}|{s.CharacterServer}";

    TextBlock Text(string value, string brush, double size = 12)
    {
        var text = new TextBlock { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return text;
    }

    (DateTime From, DateTime To) Range()
    {
        // Every range is half-open, running from From inclusive to To exclusive, and uses local
        // midnight boundaries.
        var today = DateTime.Today;
        // For the week, (DayOfWeek + 6) % 7 counts the days back to Monday: Sunday (0) gives 6 and
        // Monday (1) gives 0. Case 3 spans six days back plus today, seven days in all.
        return _range switch {
            1 => (today.AddDays(-1), today),
            2 => (today.AddDays(-(((int)today.DayOfWeek) + 6) % 7), today.AddDays(1)),
            3 => (today.AddDays(-6), today.AddDays(1)),
            _ => (today, today.AddDays(1))
        };
    }

    void Draw()
    {
        _rows.Children.Clear();
        // Covers an empty picker, where SelectedIndex is -1.
        if (_character.SelectedIndex < 0 || _character.SelectedIndex >= _keys.Length) {
            _empty.Text = L("todayEmpty"); _empty.Visibility = Visibility.Visible; return;
        }
        var range = Range();
        string key = _keys[_character.SelectedIndex];
        var rows = _sessions.Where(x => Key(x).Equals(key, StringComparison.OrdinalIgnoreCase)
            && x.StartedAt >= range.From && x.StartedAt < range.To).ToArray();
        // Adds the active session only under Today, even if it started before midnight, and skips
        // it if the date filter already included it.
        if (_range == 0 && _active is not null && Key(_active).Equals(key, StringComparison.OrdinalIgnoreCase)
            && !rows.Contains(_active)) rows = rows.Append(_active).ToArray();
        if (rows.Length == 0) { _empty.Text = L("todayEmpty"); _empty.Visibility = Visibility.Visible; return; }
        _empty.Visibility = Visibility.Collapsed;
        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(13, 10, 13, 12), BorderThickness = new Thickness(1) };
        card.SetResourceReference(Border.BackgroundProperty, "PanelSoft"); card.SetResourceReference(Border.BorderBrushProperty, "Line");
        var stack = new StackPanel(); card.Child = stack; _rows.Children.Add(card);
        // Adds one line with the label on the left and the value on the right, formatted with
        // group separators in Lang.Culture.
        void metric(string keyName, long value) {
            var line = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
            var valueText = Text(value.ToString("N0", Lang.Culture), "Ink", 13); valueText.FontWeight = FontWeights.SemiBold;
            DockPanel.SetDock(valueText, Dock.Right); line.Children.Add(valueText);
            line.Children.Add(Text(L(keyName), "Faint", 12)); stack.Children.Add(line);
        }
        // AP here is the sum of four counters for each session.
        metric("todayAp", rows.Sum(x => x.Abyss + x.PersonalAp + x.PartyAp + x.AssistAp));
        metric("todayXp", rows.Sum(x => x.Experience));
        metric("todayKinah", rows.Sum(x => x.Kinah));
        metric("todayKills", rows.Sum(x => x.KillCount));
        // Sums the Count of every drop row across all matching sessions.
        metric("todayDrops", rows.Sum(x => x.Drops.Sum(d => d.Count)));
    }

    internal static void Open(Window? owner, IEnumerable<FarmSession> history, FarmSession active)
    {
        // The window opens modeless and without taking focus from the owner.
        var window = new TodaySummaryWindow(history, active) { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowActivated = false };
        window.Show();
    }

    internal static Window Preview()
    {
        // Noon keeps the first sample, at noon minus two hours, inside today, while the second
        // falls at noon yesterday.
        var today = DateTime.Today.AddHours(12);
        var sessions = new List<FarmSession> {
            new() { CharacterName = "Ainura", CharacterServer = 2302, StartedAt = today.AddHours(-2), Abyss = 420, PersonalAp = 25, PartyAp = 10, Experience = 186000, Kinah = 28400, Kills = new() { ["sample"] = 32 }, Drops = new[] { new DropRow { ItemId = 1, Name = "sample", Count = 7 } }.ToList() },
            new() { CharacterName = "Ainura", CharacterServer = 2302, StartedAt = today.AddDays(-1), Abyss = 180, Experience = 74000, Kinah = 8400, Kills = new() { ["sample"] = 15 } }
        };
        // Without an active session, the Today range shows only the first sample.
        return new TodaySummaryWindow(sessions);
    }
}
