/*
 * Builds the Black Cloud merchant settings page in code: a header with a notifications switch, a
 * live countdown to the next stock refresh, alert options (lead times, an alert at the refresh
 * itself, sound, volume, a test button) and Black Market overlay options. Every control writes
 * straight into the shared AppearanceConfig, into its Alerts or Overlay section, and calls Save on
 * each change. A one-second DispatcherTimer runs only while the page is loaded and recomputes the
 * countdown from GameSchedule. Rows built through Row are collected so Refresh can fade them when
 * the notifications switch is off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>The Black Cloud merchant page: hourly stock refresh alerts and Black Market overlay settings.</summary>
internal sealed class BlackCloudPage : UserControl
{
    /// <summary>
    /// Lead times in minutes, one toggle pill each; a checked pill means its value is in
    /// Alerts.BlackCloudLeads.
    /// </summary>
    private static readonly int[] Leads = { 1, 3, 5, 10, 15, 30 };
    /// <summary>
    /// Sound keys in combo order, offset by one because combo item 0 is the shared notification
    /// sound; "bell" at index 1 shows as combo item 2.
    /// </summary>
    private static readonly string[] Sounds = { "chime", "bell", "ping", "default", "shugo-festival", "boss-gong", "rift-portal" };

    private readonly AppearanceConfig _config;
    private readonly TextBlock _next = new() { FontSize = 30, FontWeight = FontWeights.SemiBold };
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Rows built with dim set to true; Refresh only changes their opacity and leaves the controls
    /// usable.
    /// </summary>
    private readonly List<FrameworkElement> _dependent = [];

    internal BlackCloudPage(AppearanceConfig config)
    {
        // Merged first because Text and Brush look brushes up once, at creation, and would fall
        // back to white if the dictionary were not yet present.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("Themes/PageKit.xaml", UriKind.Relative) });
        PagePalette.Apply(this);
        _config = config;
        var alerts = _config.Alerts;
        // Any language other than "en" gets the Russian strings.
        var en = Lang.Language == "en";

        var panel = new StackPanel();
        var frame = new Border
        {
            Padding = new Thickness(16), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel },
        };
        frame.SetResourceReference(Border.BackgroundProperty, "PageBg");
        frame.SetResourceReference(Border.BorderBrushProperty, "PageLine");
        Content = frame;

        // Header: image + title + switch.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // The round image is added only when an overlay icon for "shop" exists; otherwise the
        // title fills the header alone.
        if (EventIcons.Overlay("shop") is { } hero)
        {
            var image = new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(26), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 14, 0),
                Child = new Image { Source = hero, Width = 34, Height = 34 },
            };
            image.SetResourceReference(Border.BackgroundProperty, "Field");
            image.SetResourceReference(Border.BorderBrushProperty, "Line");
            DockPanel.SetDock(image, Dock.Left);
            header.Children.Add(image);
        }
        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Turning notifications on or off saves and then re-fades the dependent rows.
        title.Children.Add(PageTitleSwitch.Build(Lang.L("evShop"), alerts.BlackCloud, on =>
        {
            alerts.BlackCloud = on;
            Save();
            Refresh();
        }, Brush, true, en ? "Notifications" : "Уведомления"));
        title.Children.Add(Text(en
            ? "They refresh their stock every hour. TeamMate reminds you before the refresh and at the refresh itself."
            : "Обновляют товары каждый час. TeamMate напомнит заранее и в момент обновления.", 12, "Dim"));
        header.Children.Add(title);
        panel.Children.Add(header);

        // Countdown.
        var countdown = Card();
        var countdownStack = new StackPanel();
        countdownStack.Children.Add(Text(en ? "Next refresh in" : "До обновления", 13, "Dim"));
        _next.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        countdownStack.Children.Add(_next);
        countdown.Child = countdownStack;
        panel.Children.Add(countdown);

        var settingsCard = Card();
        var settings = new StackPanel();
        settingsCard.Child = settings;
        panel.Children.Add(settingsCard);

        settings.Children.Add(Row(en ? "Warn before" : "Предупреждать за",
            en ? "Several at once, e.g. 10 and 1 minute" : "Можно выбрать несколько: например, за 10 и за 1 минуту", LeadPills()));
        // IsChecked is set in the initializer, so building the page never triggers a save; only a
        // user click does.
        var atRefresh = new CheckBox { IsChecked = alerts.BlackCloudAtRefresh, VerticalAlignment = VerticalAlignment.Center };
        atRefresh.SetResourceReference(StyleProperty, "Switch");
        atRefresh.Click += (_, _) =>
        {
            alerts.BlackCloudAtRefresh = atRefresh.IsChecked == true;
            Save();
        };
        settings.Children.Add(Row(en ? "At the refresh" : "В момент обновления", en ? "One more alert when the new stock is in" : "Ещё одно уведомление, когда товары обновились", atRefresh));

        // Sound + Volume.
        var sound = new ComboBox { Width = 190, VerticalAlignment = VerticalAlignment.Center };
        sound.Items.Add(Lang.L("osSoundCommon"));
        foreach (var name in Sounds)
            sound.Items.Add(Lang.L("evSnd_" + name));
        // A stored name missing from Sounds gives IndexOf -1, plus 1 is 0, so it shows as the
        // shared sound; a stored "ping" (index 2) selects item 3.
        sound.SelectedIndex = alerts.GroupSounds.TryGetValue("shop", out var picked) ? Array.IndexOf(Sounds, picked) + 1 : 0;
        // Attached after the initial selection, so filling the combo does not save.
        sound.SelectionChanged += (_, _) =>
        {
            // Index 0 (shared sound) or -1 (nothing selected) drops the override instead of
            // storing a key.
            if (sound.SelectedIndex <= 0)
                alerts.GroupSounds.Remove("shop");
            else
                alerts.GroupSounds["shop"] = Sounds[sound.SelectedIndex - 1];
            Save();
        };
        settings.Children.Add(Row(en ? "Sound" : "Звук", en ? "«Default» is the sound from the notification settings" : "«По умолчанию» — звук из настроек уведомлений", sound));

        var volumeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Snaps to 5% steps; the initial Value is set before ValueChanged is attached, so it
        // causes no save.
        var volume = new Slider { Minimum = 0, Maximum = 100, IsSnapToTickEnabled = true, TickFrequency = 5, Value = alerts.VolumeFor("shop"), Width = 200, VerticalAlignment = VerticalAlignment.Center };
        var volumeText = Text(alerts.VolumeFor("shop") + "%", 13, "Ink");
        volumeText.Width = 44;
        volumeText.TextAlignment = TextAlignment.Center;
        volumeText.VerticalAlignment = VerticalAlignment.Center;
        volume.ValueChanged += (_, _) =>
        {
            // Stores the volume explicitly for "shop" even when it matches what VolumeFor returned
            // before.
            alerts.GroupVolumes["shop"] = (int)volume.Value;
            volumeText.Text = (int)volume.Value + "%";
            Save();
        };
        var treat = new Button { Content = Lang.L("evTest"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(10, 0, 0, 0) };
        // Previews with the current saved settings, turning the 0–100 percentage into a 0–1
        // factor, e.g. 35 becomes 0.35.
        treat.Click += (_, _) =>
        {
            AlertToast.Show(Lang.L("evToastShop"), "shop");
            AlertSound.Play(alerts.SoundFor("shop"), alerts.VolumeFor("shop") / 100.0);
        };
        volumeRow.Children.Add(volume);
        volumeRow.Children.Add(volumeText);
        volumeRow.Children.Add(treat);
        settings.Children.Add(Row(en ? "Volume" : "Громкость", en ? "0% — only the card, no sound" : "0 % — только карточка, без звука", volumeRow, last: true));

        var overlay = _config.Overlay;
        var card = Card();
        var stack = new StackPanel();
        card.Child = stack;
        panel.Children.Add(card);

        stack.Children.Add(Heading("bmListGroup"));
        // The Black Market rows pass dim false, so the alert switch never fades them.
        stack.Children.Add(Row(Lang.L("bmListSetting"), Lang.L("bmListSettingD"), Toggle(overlay.BlackMarketList, v => overlay.BlackMarketList = v), dim: false));
        stack.Children.Add(Row(Lang.L("bmHideMaxed"), "", Toggle(overlay.BlackMarketHideMaxed, v => overlay.BlackMarketHideMaxed = v), dim: false));
        stack.Children.Add(Row(Lang.L("bmHideOwned"), "", Toggle(overlay.BlackMarketHideOwned, v => overlay.BlackMarketHideOwned = v), last: true, dim: false));

        stack.Children.Add(Heading("bmCardsGroup"));
        stack.Children.Add(Row(Lang.L("bmCardsSetting"), Lang.L("bmCardsSettingD"), Toggle(overlay.BlackMarketCards, v => overlay.BlackMarketCards = v), dim: false));

        var sizeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Whole-number scale from 1 to 5, snapped to integer ticks.
        var size = new Slider { Minimum = 1, Maximum = 5, IsSnapToTickEnabled = true, TickFrequency = 1, Value = overlay.BlackMarketGameUi, Width = 200, VerticalAlignment = VerticalAlignment.Center };
        var sizeText = Text(overlay.BlackMarketGameUi.ToString(), 13, "Ink");
        sizeText.Width = 28;
        sizeText.TextAlignment = TextAlignment.Center;
        sizeText.VerticalAlignment = VerticalAlignment.Center;
        size.ValueChanged += (_, _) =>
        {
            overlay.BlackMarketGameUi = (int)size.Value;
            sizeText.Text = overlay.BlackMarketGameUi.ToString();
            Save();
        };
        sizeRow.Children.Add(size);
        sizeRow.Children.Add(sizeText);
        stack.Children.Add(Row(Lang.L("bmUiSize"), Lang.L("bmUiSizeD"), sizeRow, last: true, dim: false));

        _clock.Tick += (_, _) => Tick();
        // Ticking once on load keeps the countdown from staying empty until the first timer tick.
        Loaded += (_, _) =>
        {
            Tick();
            _clock.Start();
        };
        // Stopping on unload keeps a hidden page from updating every second; reloading starts the
        // timer again.
        Unloaded += (_, _) => _clock.Stop();
        // Runs last, after every dimmable row has been registered in _dependent.
        Refresh();
    }

    /// <summary>
    /// Builds one pill per lead time; checking adds the minutes only if absent, so the list holds
    /// no duplicates, and unchecking removes them. The list keeps click order, not sorted order.
    /// </summary>
    private UIElement LeadPills()
    {
        var alerts = _config.Alerts;
        var wrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var minutes in Leads)
        {
            var pill = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = Lang.Language == "en" ? $"{minutes} min" : $"{minutes} мин",
                IsChecked = alerts.BlackCloudLeads.Contains(minutes),
                Margin = new Thickness(0, 0, 6, 4),
                Padding = new Thickness(12, 5, 12, 5),
            };
            pill.SetResourceReference(StyleProperty, "Pill");
            pill.Click += (_, _) =>
            {
                if (pill.IsChecked == true)
                {
                    if (!alerts.BlackCloudLeads.Contains(minutes))
                        alerts.BlackCloudLeads.Add(minutes);
                }
                else
                    alerts.BlackCloudLeads.Remove(minutes);
                Save();
            };
            wrap.Children.Add(pill);
        }
        return wrap;
    }

    private void Tick()
    {
        // The next refresh time is computed for the configured online region from the current UTC
        // time.
        var next = GameSchedule.Next("shop-black-cloud", _config.OnlineRegion, DateTimeOffset.UtcNow);
        // A null time shows a dash; a zero or negative remainder shows "00:00"; otherwise minutes
        // and seconds, so 12 min 5.7 s left shows "12:05".
        _next.Text = next is { } at ? ((at - DateTimeOffset.UtcNow) is { } left && left > TimeSpan.Zero ? left.ToString(@"mm\:ss") : "00:00") : "—";
    }

    private void Refresh()
    {
        // Faded rows use 0.45 opacity while notifications are off and full opacity while on.
        foreach (var element in _dependent)
            element.Opacity = _config.Alerts.BlackCloud ? 1 : 0.45;
    }

    private void Save() => _config.Save();

    private Border Card()
    {
        var card = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 12),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "PagePanel");
        card.SetResourceReference(Border.BorderBrushProperty, "PageLine");
        return card;
    }

    /// <summary>
    /// Creates a switch-styled check box whose Click passes the new state to the setter and saves;
    /// the initial state is applied without saving.
    /// </summary>
    private CheckBox Toggle(bool on, Action<bool> set)
    {
        var box = new CheckBox { IsChecked = on, VerticalAlignment = VerticalAlignment.Center };
        box.SetResourceReference(StyleProperty, "Switch");
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            Save();
        };
        return box;
    }

    /// <summary>
    /// Group heading resolved through Lang, in the accent brush.
    /// </summary>
    private TextBlock Heading(string key)
    {
        var heading = Text(Lang.L(key), 13, "Accent");
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 6, 0, 2);
        return heading;
    }

    /// <summary>
    /// Lays out a caption column that takes spare width and a control column sized to its content.
    /// An empty hint adds no second line. When dim is true the inner grid, not the wrapper, goes
    /// into _dependent, so the separator keeps full opacity. When last is true the row is returned
    /// without a separator.
    /// </summary>
    private FrameworkElement Row(string name, string hint, UIElement control, bool last = false, bool dim = true)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var caption = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        var label = Text(name, 14, "Ink");
        label.FontWeight = FontWeights.SemiBold;
        caption.Children.Add(label);
        if (hint.Length > 0)
            caption.Children.Add(Text(hint, 12, "Faint"));
        grid.Children.Add(caption);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        if (dim)
            _dependent.Add(grid);
        if (last)
            return grid;
        // Rule and row share one cell; the rule is pinned to the bottom as a divider under the
        // row.
        var wrap = new Grid();
        wrap.Children.Add(grid);
        var rule = new Border { Height = 1, Opacity = 0.5, Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
        rule.SetResourceReference(Border.BackgroundProperty, "Line");
        wrap.Children.Add(rule);
        return wrap;
    }

    private TextBlock Text(string text, double size, string brush) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brush(brush),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Resolves the brush once, so text made here does not follow later resource changes the way
    /// SetResourceReference does; a missing or non-brush key gives white.
    /// </summary>
    private Brush Brush(string key) => TryFindResource(key) as Brush ?? System.Windows.Media.Brushes.White;
}
