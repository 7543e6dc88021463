/*
 * Shows a borderless, topmost popup that summarises one player's results in one fight, then fills
 * it with data fetched from DpsService. The constructor draws a header from the player record it
 * was given, with a loading line, and starts Load without waiting for it. Load fetches detail,
 * skills and optional buffs, loads their icons, and rebuilds the body with a stat grid, the top
 * skills with share bars, and a buff list. Open keeps at most one panel through a static field and
 * closes it again when the same player and fight is requested. Preview builds its own owner and
 * sample data, and the "more" button hands off to OpenDetails.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AionDropTracker;

sealed class FightQuickPanelWindow : Window
{
    /// <summary>
    /// Holds the panel created by Open until its Closed handler clears it; panels created by
    /// Preview are never stored here.
    /// </summary>
    static FightQuickPanelWindow? _open;

    readonly Services.DpsService _service;
    readonly Services.Icons? _icons;
    readonly Services.DpsPlayer _player;
    readonly string _fightId;
    readonly string _target;

    /// <summary>
    /// Builds a small owner window at the screen origin and a panel beside it, using the first
    /// replay player and replay target when ReplayData is set, or fixed sample values otherwise;
    /// closing the panel also closes that owner.
    /// </summary>
    internal static Window Preview(Services.DpsService service, Services.Icons icons)
    {
        var owner = new Window
        {
            Width = 340,
            Height = 420,
            Left = 0,
            Top = 0,
            ShowInTaskbar = false
        };
        // WPF refuses an Owner that has never been shown, so the owner is shown before the panel
        // is built.
        owner.Show();

        var replayPlayer = Services.DpsService.ReplayData?.State.Players[0]
                           ?? new Services.DpsPlayer(
                               16_450,
                               "SamplePlayer",
                               13,
                               "Ranger",
                               true,
                               false,
                               426_400,
                               3_307,
                               0.211,
                               75,
                               0.31,
                               34_120,
                               "ICON_RA",
                               46_400,
                               0,
                               0,
                               0,
                               0.42,
                               null);
        var panel = new FightQuickPanelWindow(
            owner,
            service,
            icons,
            replayPlayer,
            "current",
            Services.DpsService.ReplayData?.State.Target?.Name ?? Services.Lang.L("sampleTrainingDummy"),
            new Point(18, 20));
        panel.Closed += (_, _) => owner.Close();
        panel.Show();
        return panel;
    }

    internal static void Open(Window owner, Services.DpsService service, Services.Icons? icons,
        Services.DpsPlayer player, string fightId, string target, Point anchor)
    {
        // Acts as a toggle: asking twice for the same player id and fight id closes the panel and
        // opens nothing, while a different player or fight replaces the old panel.
        if (_open is not null)
        {
            bool same = _open._player.Id == player.Id && _open._fightId == fightId;
            _open.Close();
            if (same) return;
        }
        _open = new FightQuickPanelWindow(owner, service, icons, player, fightId, target, anchor);
        // Close raises Closed before returning, so the old panel's handler clears _open before the
        // new panel is assigned on the line above.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    /// <summary>
    /// The scrollable body; the constructor fills it with a placeholder and Load replaces all of
    /// its children.
    /// </summary>
    readonly StackPanel _content = new();
    /// <summary>
    /// Set as soon as closing begins, so a Deactivated event raised during the close does not call
    /// Close a second time.
    /// </summary>
    bool _closing;

    FightQuickPanelWindow(Window owner, Services.DpsService service, Services.Icons? icons,
        Services.DpsPlayer player, string fightId, string target, Point anchor)
    {
        Owner = owner;
        _service = service;
        _icons = icons;
        _player = player;
        _fightId = fightId;
        _target = target;
        Title = Services.Lang.L("fdQuickTitle");
        Width = 340;
        MinWidth = 320;
        MaxHeight = 700;
        SizeToContent = SizeToContent.Height;
        // WPF allows a transparent window only when WindowStyle is None; the transparent
        // background lets the rounded Border corners show.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // The panel does not take focus when shown, so the close-on-Deactivated handler below
        // applies only after the window has been activated.
        ShowActivated = false;

        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            MaxHeight = 680
        };
        // Dynamic resource references follow the current theme's "Panel" and "Line" brushes
        // instead of copying them once.
        border.SetResourceReference(Border.BackgroundProperty, "Panel");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        Content = border;
        var root = new DockPanel();
        border.Child = root;

        var close = Text("×", 18, "Faint");
        close.Cursor = System.Windows.Input.Cursors.Hand;
        // Marking the event handled keeps the click from reaching any element behind the close
        // glyph.
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        // The close glyph is added before the scroll viewer so that the viewer, as the DockPanel's
        // last child, fills the remaining space.
        DockPanel.SetDock(close, Dock.Right);
        root.Children.Add(close);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _content,
            MaxHeight = 650
        };
        root.Children.Add(scroll);

        var head = new StackPanel {Margin = new Thickness(0, 0, 0, 10)};
        var name = Text(player.Name ?? Services.Lang.L("cs424"), 15, "Ink");
        name.FontWeight = FontWeights.SemiBold;
        head.Children.Add(name);
        // Builds a line such as "class · combat power"; when there is neither a class nor a combat
        // power it stays empty and is not shown.
        string sub = DpsTab.NormalizeClass(player.ClassId, player.ClassName) ?? "";
        if (player.Cp is { } pcp) sub += " · " + Services.Lang.L("playerCp", OverlayWindow.ShortCombatPower((long)pcp));
        if (sub.Length > 0) head.Children.Add(Text(sub, 11, "Faint"));
        head.Children.Add(Text(_target, 11, "Faint"));
        DockPanel.SetDock(head, Dock.Top);
        _content.Children.Add(head);
        // Stays visible until Load clears the body, and also remains if Load fails.
        _content.Children.Add(Text(Services.Lang.L("fhLoading"), 11, "Faint"));

        // The placeholder already has a "more" button, so the detail view can be reached before
        // loading finishes or if it fails.
        var details = new Button
        {
            Content = Services.Lang.L("fdMore"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(10, 6, 10, 6)
        };
        details.SetResourceReference(StyleProperty, "SecondaryButton");
        details.Click += async (_, _) => await OpenDetails();
        _content.Children.Add(details);

        Loaded += (_, _) =>
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Services.WindowDrag.PlaceNearOwner(this);
        };
        Closing += (_, _) => _closing = true;
        Deactivated += (_, _) => { if (!_closing) Close(); };
        // Started without awaiting; Load catches its own exceptions.
        _ = Load();
    }

    /// <summary>
    /// Detail and skills are required, so an exception from either ends the method with the
    /// placeholder still showing; buffs are optional, and a failure there only leaves buffs null so
    /// their section is left out.
    /// </summary>
    async Task Load()
    {
        try
        {
            var detail = await _service.Player(_player.Id, _fightId);
            var skills = await _service.Skills(_player.Id, _fightId);
            Services.DpsBuffs? buffs = null;
            try { buffs = await _service.Buffs(_player.Id, _fightId); }
            catch { }
            // Icons are loaded asynchronously first, so that the synchronous ClassOf and SkillFor
            // calls inside the UI block run after every load has finished.
            if (_icons is not null)
            {
                await _icons.ClassOfAsync(DpsTab.NormalizeClass(detail.ClassId, detail.ClassName), _player.ClassIcon);
                await Task.WhenAll(skills.Select(s => _icons.SkillForAsync(s.SkillId, s.Name, s.Icon)));
                if (buffs is not null)
                    await Task.WhenAll(buffs.Player.Select(b => _icons.SkillForAsync(b.Id, b.Name, b.Icon)));
            }
            // Runs the UI rebuild through the window's dispatcher, whatever thread the earlier
            // awaits resumed on.
            await Dispatcher.InvokeAsync(() =>
            {
                // Clearing also removes the placeholder's "more" button, which is added again at
                // the end.
                _content.Children.Clear();
                var headRow = new DockPanel {Margin = new Thickness(0, 0, 0, 8)};
                var icon = _icons?.ClassOf(DpsTab.NormalizeClass(detail.ClassId, detail.ClassName), _player.ClassIcon);
                if (icon is not null)
                    headRow.Children.Add(new Image
                    {
                        Source = icon,
                        Width = 26,
                        Height = 26,
                        Margin = new Thickness(0, 0, 8, 0)
                    });
                var copy = new StackPanel();
                var name = Text(detail.Name ?? _player.Name ?? Services.Lang.L("cs424"), 15, "Ink");
                name.FontWeight = FontWeights.SemiBold;
                copy.Children.Add(name);
                // Prefers the combat power from the fetched detail and falls back to the value on
                // the player record passed in.
                long? cp = detail.Cp is { } detailCp ? (long)detailCp : _player.Cp;
                string sub = DpsTab.NormalizeClass(detail.ClassId, detail.ClassName) ?? "";
                if (cp is { } v) sub += " · " + Services.Lang.L("playerCp", OverlayWindow.ShortCombatPower(v));
                if (sub.Length > 0) copy.Children.Add(Text(sub, 11, "Faint"));
                headRow.Children.Add(copy);
                _content.Children.Add(headRow);
                _content.Children.Add(Text(_target, 11, "Faint"));
                var grid = new UniformGrid {Columns = 2, Margin = new Thickness(0, 8, 0, 8)};
                // Six label/value pairs in two columns give three rows; counts use N0 and rates
                // use P0 in the UI culture, so a rate of 0.211 shows as about 21%, and a missing
                // rate shows a dash.
                foreach (var (label, value) in new[]
                         {
                             ("fdDamage", detail.Damage.ToString("N0", Services.Lang.Culture)),
                             ("fdDps", detail.Dps.ToString("N0", Services.Lang.Culture)),
                             ("fdHits", detail.Hits.ToString("N0", Services.Lang.Culture)),
                             ("fdBack", detail.BackRate is { } back ? back.ToString("P0", Services.Lang.Culture) : "—"),
                             ("fdPerfect",
                                 detail.PerfectRate is { } perfect ? perfect.ToString("P0", Services.Lang.Culture) : "—"),
                             ("fdParry", detail.ParryRate is { } parry ? parry.ToString("P0", Services.Lang.Culture) : "—")
                         })
                    grid.Children.Add(Text(Services.Lang.L(label) + "  " + value, 11, "Ink"));
                _content.Children.Add(grid);
                _content.Children.Add(Text(Services.Lang.L("fdTopSkills"), 12, "Accent"));
                // Shows at most the six skills with the highest damage, highest first.
                foreach (var skill in skills.OrderByDescending(s => s.Damage).Take(6))
                {
                    var line = new DockPanel {Margin = new Thickness(0, 2, 0, 2)};
                    var right = Text(
                        skill.Hits.ToString("N0", Services.Lang.Culture) + " · " +
                        skill.Share.ToString("P0", Services.Lang.Culture), 10, "Faint");
                    DockPanel.SetDock(right, Dock.Right);
                    line.Children.Add(right);
                    var skillIcon = _icons?.SkillFor(skill.SkillId, skill.Name, skill.Icon);
                    if (skillIcon is not null)
                        line.Children.Add(new Image
                        {
                            Source = skillIcon,
                            Width = 22,
                            Height = 22,
                            Margin = new Thickness(0, 0, 6, 0)
                        });
                    line.Children.Add(Text(skill.Name ?? "?", 11, "Ink"));
                    var block = new StackPanel();
                    block.Children.Add(line);
                    // A 2-pixel track whose 28-pixel left margin matches the 22-pixel icon plus
                    // its 6-pixel gap, so the bar starts under the skill name.
                    var bar = new Grid
                    {
                        Height = 2,
                        Margin = new Thickness(28, 0, 0, 3),
                        Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255))
                    };
                    // Fill width is 250 times the share clamped to 0–1: a share of 0.42 gives 105
                    // pixels, and anything above 1 stops at 250.
                    bar.Children.Add(new Border
                        {
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Width = 250 * Math.Clamp(skill.Share, 0, 1),
                            Background = DpsTab.ClassBrush(_player.ClassName)
                        }
                    );
                    block.Children.Add(bar);
                    _content.Children.Add(block);
                }

                // Shown only when buffs loaded and the list is not empty; at most the first eight
                // are listed, in the order the service returned them.
                if (buffs is not null && buffs.Player is { Length: > 0 })
                {
                    _content.Children.Add(Text(Services.Lang.L("fdBuffs"), 12, "Accent"));
                    foreach (var buff in buffs.Player.Take(8))
                    {
                        var row = new StackPanel {Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2)};
                        var buffIcon = _icons?.SkillFor(buff.Id, buff.Name, buff.Icon);
                        if (buffIcon is not null)
                            row.Children.Add(new Image
                            {
                                Source = buffIcon,
                                Width = 20,
                                Height = 20,
                                Margin = new Thickness(0, 0, 6, 0)
                            });
                        // Uses the buff's own duration when given; otherwise uptime times fight
                        // length, so a 0.5 uptime in a 120-second fight gives 60 seconds; with
                        // neither value a dash is shown.
                        double? dur = buff.DurationSec ?? (detail.FightSec is { } f ? f * buff.Uptime : default(double?));
                        row.Children.Add(Text(
                            $"{buff.Name ?? "?"} · {buff.Uptime.ToString("P0", Services.Lang.Culture)} · {
                                (dur is { } d ? Services.Lang.L("fdBuffDuration", d) : "—")}", 10.5, "Faint"));
                        _content.Children.Add(row);
                    }
                }

                // Added last, so the button stays at the bottom of the rebuilt body.
                var details = new Button
                {
                    Content = Services.Lang.L("fdMore"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 10, 0, 0),
                    Padding = new Thickness(10, 6, 10, 6)
                };
                details.SetResourceReference(StyleProperty, "SecondaryButton");
                details.Click += async (_, _) => await OpenDetails();
                _content.Children.Add(details);
            });
        }
        catch { }
    }

    /// <summary>
    /// The anchor is the screen point 8 pixels right of the owner's top-right corner; PlayerDetail
    /// is tried first, a NotSupportedException falls back to the in-app FightDetailsWindow, other
    /// exceptions are ignored, and the panel closes in every case.
    /// </summary>
    async Task OpenDetails()
    {
        var anchor = Owner!.PointToScreen(new Point(Owner.ActualWidth + 8, 0));
        try { await _service.PlayerDetail(_player.Id, _fightId, (int)anchor.X, (int)anchor.Y); }
        catch (NotSupportedException) { FightDetailsWindow.Open(Owner, _service, _icons, _player, _fightId, _target); }
        catch { }
        Close();
    }

    /// <summary>
    /// Shared text factory: wraps text, adds a small right margin and binds the foreground to the
    /// named theme brush by resource key.
    /// </summary>
    TextBlock Text(string text, double size, string brush)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            Margin = new Thickness(0, 2, 6, 2),
            TextWrapping = TextWrapping.Wrap
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }
}
