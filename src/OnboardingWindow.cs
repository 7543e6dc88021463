/*
 * Shows a single borderless first-run and tray window with a three-row status checklist, privacy
 * options and the hotkey hint. A one-second timer calls the status delegate and recolours each
 * row's dot and text. The privacy checkboxes write straight into the config, save it and push the
 * values into DpsRecords. Closing the window stops the timer and records that onboarding was seen.
 * Preview builds a separate instance with a fixed status, so its rows never change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// Привествие при первом запуске и «Готово» в трее: чек-лист с живыми галочками, чтобы игрок
/// знал, почему счётчик ещё пустой, и самое важное по слоям на выбор. Доступно в любой момент
/// из трея — не только при первом запуске.
/// </summary>
sealed class OnboardingWindow : Window
{
    /// <summary>
    /// The one window opened through Open. The Closed handler clears it so the next call builds a
    /// fresh window.
    /// </summary>
    static OnboardingWindow? _open;

    /// <summary>Одно на приложение: из трея несколько таких окошек не нужны.</summary>
    internal static void Open(AppearanceConfig config, Func<Status> status, System.Windows.Window owner)
    {
        if (_open != null) { _open.Activate(); return; }
        _open = new OnboardingWindow(config, status) { Owner = owner };
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    /// <summary>Статический снимок для окна предпросмотра настроек — без таймера и живых данных.</summary>
    internal static System.Windows.Window Preview()
    {
        // Uses default settings and a fixed status: capture and game rows show OK, and the empty
        // name puts the character row in its waiting state. The window is not stored in _open, so
        // it does not block Open.
        var window = new OnboardingWindow(new AppearanceConfig(),
            () => new Status(NoCapture: false, Stream: true, Name: "")) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 80, Top = 80 };
        return window;
    }

    readonly Func<Status> _status;
    /// <summary>
    /// Filled in the order obCapture, obGame, obChar. Refresh and Set address rows by these indexes
    /// 0, 1 and 2.
    /// </summary>
    readonly List<(Ellipse dot, TextBlock text)> _checks = [];
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    private OnboardingWindow(AppearanceConfig config, Func<Status> status)
    {
        _status = status;
        Title = Lang.L("obTitle");
        Width = 480;
        SizeToContent = SizeToContent.Height;
        // No window chrome plus a transparent, layered background lets the rounded Border be the
        // visible window edge.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var border = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(22, 18, 22, 18) };
        border.SetResourceReference(Border.BackgroundProperty, "Back");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");
        var stack = new StackPanel();
        border.Child = stack;
        Content = border;
        WindowDrag.Attach(this, border);

        var header = new DockPanel();
        var close = Text("✕", 14, "Faint");
        close.Cursor = Cursors.Hand;
        close.MouseLeftButtonUp += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var title = Text(Lang.L("obTitle"), 18, "Ink");
        title.FontWeight = FontWeights.SemiBold;
        header.Children.Add(title);
        stack.Children.Add(header);

        var intro = Text(Lang.L("obIntro"), 12.5, "Dim");
        intro.Margin = new Thickness(0, 8, 0, 8);
        stack.Children.Add(intro);

        var checks = new Border { Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        checks.SetResourceReference(Border.BackgroundProperty, "Field");
        checks.SetResourceReference(Border.BorderBrushProperty, "Line");
        var checksStack = new StackPanel();
        checks.Child = checksStack;
        stack.Children.Add(checks);
        foreach (var key in new[] { "obCapture", "obGame", "obChar" })
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // The fixed label width lines up the value column across all three rows.
            var label = Text(Lang.L(key), 13, "Ink");  label.Width = 130;  label.TextWrapping = TextWrapping.NoWrap;
            var value = Text("", 12.5, "Dim");
            row.Children.Add(dot);
            row.Children.Add(label);
            row.Children.Add(value);
            checksStack.Children.Add(row);
            _checks.Add((dot, value));
        }

        var privacy = Text(Lang.L("obPrivacy"), 14, "Ink");  privacy.FontWeight = FontWeights.SemiBold;  privacy.Margin = new Thickness(0, 16, 0, 4);
        stack.Children.Add(privacy);
        // The checkbox is inverted: checked means uploads are off. The show-name option is usable
        // only while uploading is on.
        var uploadOff = new CheckBox { Content = Lang.L("rankUploadOff"), IsChecked = !config.RankingUpload, Margin = new Thickness(0, 4, 0, 0) };
        uploadOff.SetResourceReference(Control.ForegroundProperty, "Ink");
        var uploadOffNote = Text(Lang.L("rankUploadOffD"), 12, "Faint");  uploadOffNote.Margin = new Thickness(22, 2, 0, 6);
        var showName = new CheckBox { Content = Lang.L("rankShowName"), IsChecked = config.RankingShowName, IsEnabled = config.RankingUpload };
        showName.SetResourceReference(Control.ForegroundProperty, "Ink");
        uploadOff.Click += (_, _) =>
        {
            // One assignment updates both the config and DpsRecords. The config is then saved and
            // the settings window is notified so it can reflect the change.
            DpsRecords.Upload = (config.RankingUpload = !uploadOff.IsChecked.GetValueOrDefault());
            showName.IsEnabled = config.RankingUpload;
            config.Save();
            OverlaySettingsWindow.NotifyChanged();
        };
        showName.Click += (_, _) => { DpsRecords.ShowName = (config.RankingShowName = showName.IsChecked.GetValueOrDefault()); config.Save(); };
        stack.Children.Add(uploadOff);
        stack.Children.Add(uploadOffNote);
        stack.Children.Add(showName);
        var meterNote = Text(Lang.L("obMeterFree"), 12, "Dim");  meterNote.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(meterNote);

        // Fills the hint with the current lock and show key combinations taken from the config.
        var keys = Text(Lang.L("obKeys", OverlayWindow.Combo(config, "lock"), OverlayWindow.Combo(config, "show")), 12.5, "Dim");
        keys.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(keys);

        var done = new Button { Content = Lang.L("obStart"), Padding = new Thickness(18, 7, 18, 7), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        done.SetResourceReference(Control.BackgroundProperty, "Accent");
        done.Click += (_, _) => Close();
        stack.Children.Add(done);

        // Runs once right away so the rows are not blank until the first tick.
        Refresh();
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        Closed += (_, _) =>
        {
            _timer.Stop();
            // Only raises the version up to 1 and saves it once. Later openings from the tray skip
            // the save.
            if (config.OnboardingVersion < 1)
            {
                config.OnboardingVersion = 1;
                config.Save();
            }
        };
    }

    private void Refresh()
    {
        var status = _status();
        // Row 0 turns Bad when capture is unavailable. Row 1 warns until a game stream is seen.
        // Row 2 shows the character name once it is non-empty. Otherwise it shows the no-character
        // message if the stream is up, or a dash if not.
        Set(0, status.NoCapture ? "Bad" : "Good", Lang.L(status.NoCapture ? "osNpcapMissing" : "obOk"));
        Set(1, status.Stream ? "Good" : "Warn", Lang.L(status.Stream ? "obOk" : "osWaitingGame"));
        Set(2, status.Name.Length > 0 ? "Good" : "Warn", status.Name.Length > 0 ? status.Name : status.Stream ? Lang.L("osNoCharacter") : "—");
    }

    private void Set(int row, string brush, string text)
    {
        var (dot, value) = _checks[row];
        // The brush is a resource key ("Good", "Warn" or "Bad"), so the dot follows the current
        // theme.
        dot.SetResourceReference(Shape.FillProperty, brush);
        value.Text = text;
    }

    private static TextBlock Text(string text, double size, string brush)
    {
        // Text wraps by default, and the foreground is bound to the given resource key so it
        // follows the theme.
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>
    /// NoCapture is true when capture is unavailable. Stream is true once game traffic is present.
    /// Name is the detected character, and an empty string means none yet.
    /// </summary>
    internal readonly record struct Status(bool NoCapture, bool Stream, string Name);
}
