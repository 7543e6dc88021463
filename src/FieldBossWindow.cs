// Spawn windows for field world bosses. Before a boss is up, the readout counts down
// to its spawn; once it is up, the readout counts how long it has been up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AionDropTracker.Services;

namespace AionDropTracker;

sealed class FieldBossWindow : Window
{
    // One at a time — opening again brings the existing window forward rather than stacking.
    private static FieldBossWindow? _open;
    private int _map;
    private int _server;
    private readonly AppearanceConfig _config;
    private readonly StackPanel _rows = new();
    private readonly WrapPanel _tabs = new();
    private readonly TextBlock _status = new();
    private readonly TextBlock _count = new();

    // Lead times offered for alerts, in minutes; the default is 5.
    private static readonly int[] Leads = { 1, 5, 10, 15, 20, 25, 30 };

    internal static void Open(Window owner, AppearanceConfig config, int server = 0)
    {
        if (_open is not null) { _open.Activate(); return; } // lint:ignore csturbo-single-instance-dialog-activation -- activation returns to the already-open window
        _open = new FieldBossWindow(config, server) { Owner = owner };
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    // Showcase only. This puts the window up with a fixed synthetic corpus so the layout
    // can be reviewed and captured without an open session or a live boss world.
    internal static Window Preview(int trackedCount = 0)
    {
        var now = DateTimeOffset.UtcNow;
        // The first two bosses were seen 2 and 5 minutes ago, so they are up. The rest fall due
        // later: 18, 25, 32 minutes from now, and so on.
        var seen = FieldBosses.All.Where(b => b.Map == 1110)
            .Select((b, i) => (b.Id, at: now.AddMinutes(i < 2 ? -(i * 3 + 2) : i * 7 + 4))).ToList();
        FieldBosses.Apply(1110, seen, false);
        var window = new FieldBossWindow(new AppearanceConfig
        {
            Overlay = { TrackedFieldBossIds = FieldBosses.All.Where(b => b.Map == 1110)
                .Take(Math.Clamp(trackedCount, 0, 5)).Select(b => b.Id).ToList() },
        }, 2302);
        // Deliberately explicit: the default (`CenterScreen`) is measured against the
        // *primary* screen, which may not be the one the capture runs on.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = 0;
        window.Top = 0;
        // Pick() selects the sea tab and draws the spawn table.
        window.Pick(1110);
        return window;
    }

    private FieldBossWindow(AppearanceConfig config, int server = 0)
    {
        _config = config;
        _server = server;
        // Both collections are filled before any row or lead toggle reads them. A lead list that
        // is empty, rather than null, stays empty.
        _config.Alerts.BossStars ??= new();
        _config.Alerts.FieldBossLeads ??= new List<int> { 5 };
        Title = Lang.L("fbTitle");
        Width = 560;
        Height = 660;
        MinWidth = 500;
        MinHeight = 420;
        // WPF only allows AllowsTransparency with WindowStyle None, set before the window is
        // shown.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        // With no system border, the grip is the only way to resize.
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var card = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(16), BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(18, 14, 18, 16),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Back");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        var body = new DockPanel();
        card.Child = body;
        Content = card;

        // Titlebar with close.
        var bar = new DockPanel { Background = Brushes.Transparent, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        WindowDrag.Attach(this, bar);
        var close = Text("✕", 16, "Faint");
        close.VerticalAlignment = VerticalAlignment.Center;
        close.Cursor = System.Windows.Input.Cursors.Hand;
        // Marked handled so the press does not also reach the titlebar beneath it.
        close.MouseLeftButtonDown += (_, e) => { e.Handled = true; Close(); };
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);

        // Header — a title with no icon reads as unfinished. The icon is the game's own
        // red timetable boss.
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        head.Children.Add(new Image
        {
            Source = EventIcons.Get(@"RaidBossRed", "ev"), Width = 34, Height = 34,
            Margin = new System.Windows.Thickness(0, 0, 10, 0),
        });
        var title = Text(Lang.L("fbTitle"), 23, "Ink");
        title.FontFamily = new FontFamily("Bahnschrift");
        title.FontWeight = FontWeights.SemiBold;
        head.Children.Add(title);
        bar.Children.Add(head);
        DockPanel.SetDock(bar, Dock.Top);
        body.Children.Add(bar);

        // Active count + explanation.
        var head2 = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        _count.FontSize = 26;
        _count.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        _count.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        DockPanel.SetDock(_count, Dock.Right);
        head2.Children.Add(_count);
        _status.FontSize = 13;
        _status.TextWrapping = TextWrapping.Wrap;
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Faint");
        head2.Children.Add(_status);
        DockPanel.SetDock(head2, Dock.Top);
        body.Children.Add(head2);

        // Alerts — one switch and the lead times it fires at. There was previously no
        // way to turn these off, which is backwards for a module that is genuinely
        // useful: people learn to trust it by being able to silence it.
        var alerts = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        var top = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        top.Children.Add(Text(Lang.L("fbAlerts"), 13, "Ink"));
        var toggle = new CheckBox { IsChecked = _config.Alerts.FieldBoss, Margin = new System.Windows.Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "Switch");
        // Click fires only on user action, so setting IsChecked above does not save.
        toggle.Click += (_, _) => { _config.Alerts.FieldBoss = toggle.IsChecked == true; _config.Save(); };
        top.Children.Add(toggle);
        alerts.Children.Add(top);
        var leads = new WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        foreach (var lead in Leads)
        {
            var pill = new ToggleButton { Content = Lang.L("fbLead", lead), IsChecked = _config.Alerts.FieldBossLeads.Contains(lead), Margin = new System.Windows.Thickness(0, 0, 6, 4) };
            pill.SetResourceReference(FrameworkElement.StyleProperty, "Pill");
            pill.Click += (_, _) =>
            {
                var list = _config.Alerts.FieldBossLeads;
                // The guard stops a lead from being stored twice.
                if (pill.IsChecked == true) { if (!list.Contains(lead)) list.Add(lead); }
                else list.Remove(lead);
                _config.Save();
            };
            leads.Children.Add(pill);
        }
        alerts.Children.Add(leads);
        alerts.Children.Add(Text(Lang.L("fbStarsHint"), 11, "Faint"));
        DockPanel.SetDock(alerts, Dock.Top);
        body.Children.Add(alerts);

        _tabs.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        var tabHeader = new DockPanel();
        // An element can have only one parent, so `_count` must leave head2 before it joins the
        // tab header, or the add throws.
        head2.Children.Remove(_count);
        DockPanel.SetDock(_count, Dock.Right);
        tabHeader.Children.Add(_count);
        // `_count` goes in first, docked right, so the last child, the tab strip, fills the
        // remaining width.
        tabHeader.Children.Add(_tabs);
        DockPanel.SetDock(tabHeader, Dock.Top);
        body.Children.Add(tabHeader);
        foreach (var map in FieldBosses.MapOrder)
        {
            var boss = FieldBosses.All.FirstOrDefault(b => b.Map == map);
            if (boss is null) continue;
            var tab = new RadioButton
            {
                Content = boss.MapName, GroupName = "FieldBossMap", Tag = map,
                Visibility = map is 22 or 1011 or 1111
                    ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible,
            };
            tab.SetResourceReference(FrameworkElement.StyleProperty, "Seg");
            // Checking a tab calls Pick, which sets IsChecked again. That inner pass changes
            // nothing, so no further Checked fires and the recursion stops after one extra Draw.
            tab.Checked += (_, _) => Pick(map);
            _tabs.Children.Add(tab);
        }
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _rows };
        body.Children.Add(scroll);

        // Default to the most recently seen sea; falls back to the first map.
        int first;
        // MapSeen is read under the Timers lock, the same lock Draw uses. If no qualifying map has
        // been seen, FirstOrDefault falls back to MapOrder[0].
        lock (FieldBosses.Timers)
            first = FieldBosses.MapSeen.OrderByDescending(x => x.Value)
                .Where(x => x.Key is not (22 or 1011 or 1111))
                .Select(x => x.Key).FirstOrDefault(FieldBosses.MapOrder[0]);
        Pick(first);

        var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += (_, _) => Draw();
        clock.Start();
        // Without stopping, the timer keeps ticking and redrawing a closed window.
        Closed += (_, _) => clock.Stop();
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
    }

    private void Pick(int map)
    {
        _map = map;
        foreach (var b in _tabs.Children.OfType<RadioButton>())
            b.IsChecked = (int)b.Tag! == map;
        Draw();
    }

    private void Draw()
    {
        // One timestamp per draw, so every row and its up/down state agree.
        var now = DateTimeOffset.UtcNow;
        var rows = FieldBosses.All.Where(b => b.Map == _map).ToList();
        List<(FieldBosses.Boss Boss, FieldBosses.Timer? Timer)> view;
        // The boss timers are copied under the lock, and the rows are built from that copy after
        // it is released.
        lock (FieldBosses.Timers)
            view = rows.Select(b => (b, FieldBosses.Timers.GetValueOrDefault(b.Id))).ToList();
        lock (FieldBosses.Timers)
            // Every timer that belongs to a known boss, over all known bosses.
            _count.Text = $"{FieldBosses.Timers.Keys.Count(id => FieldBosses.All.Any(b => b.Id == id))}/{FieldBosses.All.Count}";
        DateTimeOffset? seen;
        lock (FieldBosses.Timers)
            seen = FieldBosses.MapSeen.TryGetValue(_map, out var s) ? (DateTimeOffset?)s : null;
        // A server with no known region or name shows "—" in its place.
        _status.Text = "Global · " + (ServerNames.Region(_server) ?? "—") + " · " + (ServerNames.Name(_server) ?? "—")
            + "\n" + (seen is null ? Lang.L("fbHint")
                : Lang.L("fbSeen", seen.Value.ToLocalTime().ToString("HH:mm:ss", Lang.Culture)));
        view = CleanupBossHistoryPolicy.OrderRows(view, _config.Alerts.BossStars, now).ToList();
        // Rows are rebuilt on every tick rather than updated in place.
        _rows.Children.Clear();
        foreach (var (boss, timer) in view) _rows.Children.Add(Row(boss, timer, now));
    }

    private UIElement Row(FieldBosses.Boss boss, FieldBosses.Timer? timer, DateTimeOffset now)
    {
        var row = new Border { Padding = new System.Windows.Thickness(7, 7, 10, 7), Margin = new System.Windows.Thickness(0, 0, 0, 5), CornerRadius = new System.Windows.CornerRadius(11), BorderThickness = new System.Windows.Thickness(1) };
        row.SetResourceReference(Border.BackgroundProperty, "Field");
        row.SetResourceReference(Border.BorderBrushProperty, "Line");
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) }); // icon
        body.ColumnDefinitions.Add(new ColumnDefinition());                              // name / status
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) }); // eye
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) }); // clock

        // A timer due exactly now already counts as up.
        var up = timer is not null && timer.At <= now;

        // The game's own timetable boss: red while it is up, grey while it is gone.
        var bossIcon = new Image
        {
            Source = up ? EventIcons.Get(@"RaidBossRed", "ev") : GreyBossIcon(),
            Width = 33, Height = 33, Margin = new System.Windows.Thickness(6, 0, 5, 0),
        };
        Grid.SetColumn(bossIcon, 1);
        body.Children.Add(bossIcon);

        var center = new StackPanel { Margin = new System.Windows.Thickness(7, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        var name = Text(boss.Name, 16, "Ink");
        name.FontWeight = FontWeights.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        center.Children.Add(name);

        // Stars sit with the name, not the status line: a rating describes the boss and
        // survives clocks, reconnects and a wiped corpus, where a timestamp does not.
        var stars = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
        int rating = _config.Alerts.BossStars.GetValueOrDefault(boss.Id);
        for (int star = 1; star <= 5; star++)
        {
            // Copy the loop variable. A closure over `star` would see its final value 6 on every
            // click.
            int value = star;
            // The star itself is the affordance: every star is drawn, lit ones in the
            // rating colour, so the empty ones don't read as decoration.
            var gem = Text("★", 13, star <= rating ? "CatShugo" : "Line");
            gem.Cursor = System.Windows.Input.Cursors.Hand;
            gem.Margin = new System.Windows.Thickness(0, 0, 1, 0);
            gem.ToolTip = Lang.L("fbStarTip");
            gem.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true; // a rating click is not a tap on the row beneath it
                // Clicking the star that matches the current rating clears it. With a rating of 3,
                // clicking the third star removes the entry, and all stars go grey.
                if (rating == value) _config.Alerts.BossStars.Remove(boss.Id);
                else _config.Alerts.BossStars[boss.Id] = value;
                _config.Save();
                // Redrawing rebuilds every row, so each handler captures a fresh `rating`.
                Draw();
            };
            stars.Children.Add(gem);
        }
        // When the timer is set for — a quiet line after the stars.
        if (timer is not null)
        {
            var spawned = Text(Lang.L("fbAt", timer.At.ToLocalTime().ToString("HH:mm", Lang.Culture)), 11, "Faint");
            spawned.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            stars.Children.Add(spawned);
        }
        center.Children.Add(stars);
        Grid.SetColumn(center, 2);
        body.Children.Add(center);

        // Overlay tracking: the eye toggles whether this boss feeds the overlay's respawn clock.
        bool tracked = _config.Overlay.TrackedFieldBossIds.Contains(boss.Id);
        // Any language other than "en" gets the Russian text.
        var eyeTip = Lang.Language == "en"
            ? (tracked ? "Stop tracking" : "Track respawn time")
            : (tracked ? "Не отслеживать" : "Отслеживать время возрождения");
        // A chromeless button with a drawn eye: filled with the accent colour while
        // tracked, a grey outline otherwise.
        var shape = new Grid { Width = 22, Height = 20, IsHitTestVisible = false };
        var icon = new System.Windows.Shapes.Ellipse { Width = 20, Height = 13, StrokeThickness = 1.6 };
        icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, tracked ? "Accent" : "Faint");
        if (tracked) icon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Accent");
        else icon.Fill = Brushes.Transparent;
        shape.Children.Add(icon);
        var socket = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        socket.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, tracked ? "Panel" : "Faint");
        shape.Children.Add(socket);
        var eye = new ToggleButton
        {
            Content = shape, IsChecked = tracked, Width = 28, Height = 28, MinWidth = 0, MinHeight = 0,
            Padding = new System.Windows.Thickness(0), Margin = new System.Windows.Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = eyeTip,
            Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new System.Windows.Thickness(1),
        };
        // The trigger's setter finds this Border by this name, so the two strings must match.
        var chrome = new FrameworkElementFactory(typeof(Border), "EyeButtonChrome");
        chrome.SetValue(Border.CornerRadiusProperty, new System.Windows.CornerRadius(7));
        // The template binds Background, which is Transparent rather than null, so the whole 28×28
        // button takes clicks. The drawn eye is not hit-testable.
        chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(ToggleButton.BackgroundProperty));
        chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(ToggleButton.BorderBrushProperty));
        chrome.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(ToggleButton.BorderThicknessProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        chrome.AppendChild(presenter);
        var eyeHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        eyeHover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "EyeButtonChrome"));
        eye.Template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = chrome, Triggers = { eyeHover } };
        // The tooltip appears with no delay and stays for 60000 ms, which is 60 seconds.
        ToolTipService.SetInitialShowDelay(eye, 0);
        ToolTipService.SetBetweenShowDelay(eye, 0);
        ToolTipService.SetShowDuration(eye, 60000);
        // The boss name is included so assistive tools can tell the rows' eye buttons apart.
        System.Windows.Automation.AutomationProperties.SetName(eye, $"{eyeTip}: {boss.Name}");
        // Redraw so the eye's fill and tooltip reflect the toggled state.
        eye.Click += (_, _) => { TrackedFieldBossClock.Toggle(_config.Overlay.TrackedFieldBossIds, boss.Id); _config.Save(); Draw(); };
        Grid.SetColumn(eye, 3);
        body.Children.Add(eye);

        // No timer: show "—".
        var clock = timer is null ? "—" : up ? Lang.L("fbUp", Span(now - timer.At)) : Span(timer.At - now);
        var readout = Text(clock, 20, timer is null ? "Faint" : up ? "Good" : "Ink");
        readout.SetResourceReference(TextBlock.FontFamilyProperty, "NumFont");
        Typography.SetNumeralAlignment(readout, FontNumeralAlignment.Tabular); // digits don't shake as the second flips
        readout.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        Grid.SetColumn(readout, 4);
        body.Children.Add(readout);
        row.Child = body;
        return row;
    }

    /// <summary>hh:mm:ss / mm:ss, because a sea boss can be up for an hour.</summary>
    private static string Span(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
        : $"{t.Minutes:00}:{t.Seconds:00}";

    private static ImageSource? _greyBoss;

    /// The same timetable boss, knocked back to grey.
    private static ImageSource? GreyBossIcon()
    {
        // Only a successful conversion is cached. A missing icon returns null every time and is
        // retried on the next call.
        if (_greyBoss is not null) return _greyBoss;
        if (EventIcons.Get(@"RaidBossRed", "ev") is not BitmapSource red) return null;
        // Converting to Bgra32 first lets the loop assume four bytes per pixel in B, G, R, A
        // order, whatever format the source icon uses.
        var bgra = new FormatConvertedBitmap(red, PixelFormats.Bgra32, null, 0);
        // Stride is exactly four bytes per pixel with no row padding, so the buffer below is
        // stride times height.
        int stride = bgra.PixelWidth * 4;
        var px = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(px, stride, 0);
        for (int i = 0; i < px.Length; i += 4)
        {
            // Weights are B 29, G 150, R 77 and sum to 256, so the shift divides by 256. The +55
            // lift and 200 cap keep every grey within 55..200. Pure red gives 255*77>>8 = 76, plus
            // 55 = 131; white would reach 310 and is capped at 200. Alpha is left as it is.
            byte luma = (byte)Math.Min(200, 55 + ((px[i] * 29 + px[i + 1] * 150 + px[i + 2] * 77) >> 8));
            px[i] = px[i + 1] = px[i + 2] = luma;
        }
        var grey = BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32, null, px, stride);
        // Frozen so the one static bitmap can be shared by every row and every window.
        grey.Freeze();
        return _greyBoss = grey;
    }

    private static TextBlock Text(string text, double size, string brush)
    {
        var tb = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
        tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return tb;
    }
}
