/*
 * Shows one player's figures for one fight in a borderless, topmost window. Open closes any window
 * already shown and keeps the new one in a static field. The constructor builds the header and a
 * loading line, then starts Load without awaiting it. Load fetches the detail and the skills, then
 * tries the buffs and deaths, waits for their icons, and replaces the loading line with the stats
 * grid, the skill bars, the buffs and the death cards. DeathCard is static so the death recap
 * popup can build the same card, and every label comes from Text or Section.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// One player's full details for one fight: every rate, all skills, buffs and the player's deaths.
/// The external meter opens its own view through DpsService.PlayerDetail; the own meter has none
/// and throws NotSupportedException there, so the callers open this window instead.
/// </summary>
sealed class FightDetailsWindow : Window
{
    /// <summary>
    /// The window now shown, or null. Open replaces it, and the Closed handler clears it.
    /// </summary>
    static FightDetailsWindow? _open;

    readonly DpsService _service;
    readonly Icons? _icons;
    readonly DpsPlayer _player;
    readonly string _fightId;
    readonly string _target;
    readonly StackPanel _content = new();

    /// <summary>One details window at a time: opening another player or fight replaces it.</summary>
    internal static void Open(Window? owner, DpsService service, Icons? icons, DpsPlayer player, string fightId, string? target)
    {
        // Closing the old window raises its Closed event before _open is reassigned. The old
        // handler still sees itself in _open and sets it to null, and then the new window takes
        // its place.
        _open?.Close();
        var window = new FightDetailsWindow(owner, service, icons, player, fightId, target ?? Lang.L("dpsUnknownTarget"));
        _open = window;
        // The check compares instances. A window that was closed because it had been replaced must
        // not clear the reference to its replacement.
        window.Closed += (_, _) => { if (_open == window) _open = null; };
        window.Show();
    }

    /// <summary>
    /// Private, so only Open creates these windows, which keeps the one-at-a-time rule.
    /// </summary>
    FightDetailsWindow(Window? owner, DpsService service, Icons? icons, DpsPlayer player, string fightId, string target)
    {
        Owner = owner;
        _service = service;
        _icons = icons;
        _player = player;
        _fightId = fightId;
        _target = target;
        Title = player.Name;
        Width = 460;
        MinWidth = 380;
        MaxHeight = 760;
        // Width is fixed at 460 and height follows the content, up to MaxHeight 760.
        SizeToContent = SizeToContent.Height;
        // WPF accepts AllowsTransparency only together with WindowStyle.None. With the transparent
        // Background, the rounded Border below is the only visible shape.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        // Centres over the owner when one is given, otherwise on the screen.
        WindowStartupLocation = Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        var border = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 12)
        };
        // The Panel and Line keys are resolved from the application resources rather than copied
        // as fixed brushes.
        border.SetResourceReference(Border.BackgroundProperty, "Panel");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = border;
        var root = new DockPanel();
        border.Child = root;

        var head = new DockPanel { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 8) };
        var close = Text("×", 18, "Faint");
        close.Cursor = Cursors.Hand;
        // Marks the press as handled so it does not bubble on to the header, which WindowDrag is
        // attached to.
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        // With no Icons, or no picture for the class, the image is skipped and the names take its
        // place.
        var icon = _icons?.ClassOf(DpsTab.NormalizeClass(player.ClassId, player.ClassName), player.ClassIcon);
        if (icon is not null)
            head.Children.Add(new Image { Source = icon, Width = 28, Height = 28, Margin = new Thickness(0, 0, 8, 0) });
        var names = new StackPanel();
        var name = Text(player.Name, 16, "Ink");
        name.FontWeight = FontWeights.SemiBold;
        names.Children.Add(name);
        string sub = DpsTab.NormalizeClass(player.ClassId, player.ClassName) ?? "";
        if (player.Cp is { } cp) sub += " · " + Lang.L("playerCp", OverlayWindow.ShortCombatPower(cp));
        // For example, a class name with combat power gives "class · CP text · target". With
        // neither, the line shows only the target.
        names.Children.Add(Text(sub.Length > 0 ? sub + " · " + target : target, 11, "Faint"));
        head.Children.Add(names);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        // The header is the drag handle, since the window has no title bar.
        WindowDrag.Attach(this, head);

        // The scroll area is capped at 680 so that the header plus the content stay within the
        // window's 760 limit.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _content,
            MaxHeight = 680
        });
        // This placeholder stays until Load clears the panel, whether Load succeeds or fails.
        _content.Children.Add(Text(Lang.L("fhLoading"), 11, "Faint"));
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Load catches its own errors and says so in the window.
        _ = Load();
    }

    async Task Load()
    {
        try
        {
            // The detail and the skills are required. If either call throws, the outer catch
            // replaces everything with the fhNoService message.
            var detail = await _service.Player(_player.Id, _fightId);
            var skills = await _service.Skills(_player.Id, _fightId);
            // Buffs and deaths are extras: a failure leaves their section out.
            DpsBuffs? buffs = null;
            try { buffs = await _service.Buffs(_player.Id, _fightId); } catch { }
            DeathRecap[] deaths = [];
            try
            {
                // A death record with a PlayerId is matched by id. One without an id falls back to
                // comparing the player name.
                deaths = FightInsights.ParseDeaths(await _service.Deaths(_fightId))
                    .Where(d => d.PlayerId is { } id ? id == _player.Id : d.Player == _player.Name).ToArray();
            }
            catch { }
            if (_icons is not null)
            {
                // All icon lookups for skills and buffs are awaited before drawing, so the
                // synchronous SkillFor calls below run after them.
                await Task.WhenAll(skills.Select(s => _icons.SkillForAsync(s.SkillId, s.Name, s.Icon)));
                if (buffs is not null)
                    await Task.WhenAll(buffs.Player.Select(b => _icons.SkillForAsync(b.Id, b.Name, b.Icon)));
            }
            // Removes the loading line before the sections are added.
            _content.Children.Clear();
            Stats(detail);
            Skills(skills);
            // The buffs section appears only when the buffs loaded and the player has at least
            // one.
            if (buffs is { Player.Length: > 0 }) Buffs(buffs.Player, detail.FightSec);
            if (deaths.Length > 0)
            {
                _content.Children.Add(Section(Lang.L("fdTabDeaths")));
                foreach (var death in deaths)
                {
                    // Passes header true, so each card here names the player and the cause.
                    var card = DeathCard(death, _icons, _player.Name, true);
                    card.Margin = new Thickness(0, 0, 0, 8);
                    _content.Children.Add(card);
                }
            }
        }
        catch
        {
            _content.Children.Clear();
            _content.Children.Add(Text(Lang.L("fhNoService"), 12, "Faint"));
        }
    }

    void Stats(DpsPlayerDetail detail)
    {
        // A rate the meter did not measure shows a dash, not 0%.
        static string Rate(double? rate) => rate is { } r ? r.ToString("P0", Lang.Culture) : "—";
        var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
        // Eighteen cells fill three columns, six rows, in array order from left to right.
        foreach (var (label, value) in new (string, string)[]
                 {
                     (Lang.L("fdDamage"), detail.Damage.ToString("N0", Lang.Culture)),
                     (Lang.L("fdDps"), detail.Dps.ToString("N0", Lang.Culture)),
                     (Lang.L("fdTime"), detail.FightSec is { } sec ? TimeSpan.FromSeconds(Math.Max(0, sec)).ToString(@"mm\:ss") : "—"),
                     (Lang.L("fdShare"), _player.Share.ToString("P0", Lang.Culture)),
                     (Lang.L("fdHits"), detail.Hits.ToString("N0", Lang.Culture)),
                     (Lang.L("fdM_max"), _player.MaxHit.ToString("N0", Lang.Culture)),
                     (Lang.L("fdCrit"), Rate(detail.CritRate)),
                     (Lang.L("fdBack"), Rate(detail.BackRate)),
                     (Lang.L("fdFront"), Rate(detail.FrontRate)),
                     (Lang.L("fdPerfect"), Rate(detail.PerfectRate)),
                     (Lang.L("fdDouble"), Rate(detail.DoubleRate)),
                     (Lang.L("fdParry"), Rate(detail.ParryRate)),
                     (Lang.L("fdMulti"), Rate(detail.MultiRate)),
                     (Lang.L("hoverEvade"), Rate(detail.EvadeRate)),
                     (Lang.L("hoverBlocks"), detail.BlockCount?.ToString("N0", Lang.Culture) ?? "—"),
                     (Lang.L("fdTabDeaths"), detail.Deaths.ToString("N0", Lang.Culture))
                 })
        {
            var cell = new StackPanel { Margin = new Thickness(0, 2, 8, 2) };
            cell.Children.Add(Text(label, 10, "Faint"));
            cell.Children.Add(Text(value, 12.5, "Ink"));
            grid.Children.Add(cell);
        }
        _content.Children.Add(grid);
    }

    void Skills(DpsSkill[] skills)
    {
        _content.Children.Add(Section(Lang.L("fdTopSkills")));
        // Every skill, highest damage first; the bar shows its share of the player's damage.
        foreach (var skill in skills.OrderByDescending(s => s.Damage))
        {
            var line = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            // For example "12,345 · 40 hits · crit 25% · max 900". It is docked right and added
            // first, so the name takes the space that remains.
            var numbers = Text(
                skill.Damage.ToString("N0", Lang.Culture) + " · " + skill.Hits.ToString("N0", Lang.Culture) + " " + Lang.L("fdHits") +
                " · " + Lang.L("fdCrit") + " " + (skill.CritRate is { } crit ? crit.ToString("P0", Lang.Culture) : "—") +
                " · " + Lang.L("fdM_max") + " " + skill.MaxHit.ToString("N0", Lang.Culture), 10, "Faint");
            DockPanel.SetDock(numbers, Dock.Right);
            line.Children.Add(numbers);
            if (_icons?.SkillFor(skill.SkillId, skill.Name, skill.Icon) is { } picture)
                line.Children.Add(new Image { Source = picture, Width = 22, Height = 22, Margin = new Thickness(0, 0, 6, 0) });
            line.Children.Add(Text(skill.Name ?? "?", 11.5, "Ink"));
            _content.Children.Add(line);
            // The faint white track (alpha 24) is indented 28 px, which is the 22 px icon plus its
            // 6 px margin, so it starts under the name.
            var bar = new Grid { Height = 3, Margin = new Thickness(28, 0, 0, 4), Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)) };
            bar.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 380 * Math.Clamp(skill.Share, 0, 1),
                Background = DpsTab.ClassBrush(_player.ClassName)
            });
            _content.Children.Add(bar);
        }
    }

    void Buffs(DpsBuff[] buffs, double? fightSec)
    {
        _content.Children.Add(Section(Lang.L("fdBuffs")));
        // The longest-running buffs are listed first.
        foreach (var buff in buffs.OrderByDescending(b => b.Uptime))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            if (_icons?.SkillFor(buff.Id, buff.Name, buff.Icon) is { } picture)
                row.Children.Add(new Image { Source = picture, Width = 20, Height = 20, Margin = new Thickness(0, 0, 6, 0) });
            // The reported duration, else fight length times uptime.
            double? duration = buff.DurationSec ?? (fightSec is { } f ? f * buff.Uptime : null);
            row.Children.Add(Text(
                $"{buff.Name ?? "?"} · {buff.Uptime.ToString("P0", Lang.Culture)} · {(duration is { } d ? Lang.L("fdBuffDuration", d) : "—")}",
                10.5, "Faint"));
            _content.Children.Add(row);
        }
    }

    /// <summary>
    /// The last hits before a death, oldest first: who, with what, how much, HP before and after,
    /// and how long before the death. With <paramref name="header"/> a line names the player and the
    /// cause first (the death recap popup has its own title and leaves it out).
    /// </summary>
    internal static FrameworkElement DeathCard(DeathRecap death, Icons? icons, string player, bool header)
    {
        var card = new StackPanel();
        if (header)
        {
            var title = Text(string.IsNullOrEmpty(death.Cause) ? player : player + " · " + death.Cause, 12, "Bad");
            title.FontWeight = FontWeights.SemiBold;
            card.Children.Add(title);
        }
        // Hits are ordered by time so the card reads oldest first.
        foreach (var hit in death.Hits.OrderBy(h => h.At))
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            // Seconds before the death, e.g. -1.1 s.
            var when = Text((hit.At - death.At).ToString("0.0", Lang.Culture) + " s", 10, "Faint");
            // The fixed width keeps the time column aligned across rows.
            when.Width = 46;
            DockPanel.SetDock(when, Dock.Left);
            row.Children.Add(when);
            // Heals get "+" and the Good brush, damage gets "-" and the Bad brush. A critical hit
            // adds "!" and is set in bold.
            var amount = Text((hit.IsHeal ? "+" : "-") + hit.Amount.ToString("N0", Lang.Culture) + (hit.Critical ? "!" : ""), 11, hit.IsHeal ? "Good" : "Bad");
            amount.FontWeight = hit.Critical ? FontWeights.Bold : FontWeights.Normal;
            DockPanel.SetDock(amount, Dock.Right);
            row.Children.Add(amount);
            // HP is shown only when both values are known, for example "80% → 42%".
            if (hit.HpBefore is { } before && hit.HpAfter is { } after)
            {
                var hp = Text($"{before:0}% → {after:0}%", 10, "Faint");
                DockPanel.SetDock(hp, Dock.Right);
                row.Children.Add(hp);
            }
            // A hit with no skill code asks for code 0 with an empty name.
            if (icons?.SkillFor(hit.SkillCode ?? 0, hit.Skill ?? "", hit.Icon) is { } picture)
                row.Children.Add(new Image { Source = picture, Width = 18, Height = 18, Margin = new Thickness(0, 0, 5, 0) });
            var what = Text($"{hit.Source ?? "?"} · {hit.Skill ?? "?"}", 11, "Ink");
            // The source and skill text fills the space between the docked columns, so it is kept
            // to one trimmed line instead of wrapping.
            what.TextTrimming = TextTrimming.CharacterEllipsis;
            what.TextWrapping = TextWrapping.NoWrap;
            row.Children.Add(what);
            card.Children.Add(row);
        }
        return card;
    }

    static TextBlock Section(string text)
    {
        // An Accent heading with extra space above, used to separate the sections.
        var t = Text(text, 12, "Accent");
        t.Margin = new Thickness(0, 8, 0, 4);
        t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    static TextBlock Text(string text, double size, string brush)
    {
        // The defaults are a small right margin and wrapping. Callers override the margin or
        // wrapping where a layout needs it.
        var t = new TextBlock { Text = text, FontSize = size, Margin = new Thickness(0, 1, 6, 1), TextWrapping = TextWrapping.Wrap };
        // A resource reference, so a theme change recolours open windows.
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }
}
