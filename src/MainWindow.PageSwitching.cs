/*
 * Switches the main window between its pages and fills in the Buy page and the Cube Finder tab.
 * `Page` is the single switch: it closes tracked floating windows when the page changes, and syncs
 * the menu check marks and side-nav selection with the chosen number. It then shows exactly one
 * page element, starts or pauses the work tied to that page, and loads that page's data. The
 * purchase cards are built in code from `License.BuyLinks` and the `BuyArt` shape data, and only
 * the first time the Buy page opens. The Cube Finder handlers write each setting to `_config` and
 * save it at once, then redraw the status list from `_cubes` and `_cubeNotes`.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using AionDropTracker.Services;

namespace AionDropTracker {
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// Builds the buy-button look in code: a rounded Border whose thickness, brush and padding
        /// are template-bound to the button, plus a centered ContentPresenter. When bright is true
        /// the fill is a horizontal gradient (angle 0); otherwise it is the translucent Hex colour.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate BuyButtonTemplate(bool bright) {
            var factory = new FrameworkElementFactory(typeof(Border));
            factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
            factory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BorderThicknessProperty));
            factory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BorderBrushProperty));
            factory.SetValue(Border.BackgroundProperty, bright
                ? new LinearGradientBrush(System.Windows.Media.Color.FromRgb(0xA6, 0xC7, 0xFF), System.Windows.Media.Color.FromRgb(0xBE, 0xA8, 0xFF), 0)
                : Hex("#273559", .65));
            factory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            factory.AppendChild(content);
            // The factory tree becomes the template's visual tree, and the template targets
            // Button, so it is assigned per button in BuildBuyCards.
            return new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = factory };
        }
        /// <summary>Builds the purchase cards in the current language.</summary>
        private void BuildBuyCards() {
            // The paused note is hidden whenever the cards are built.
            BuyPausedNote.Visibility = Visibility.Collapsed;
            // Each BuyLinks entry becomes one card. days selects the art and the localized text
            // keys, plan goes into the purchase URL, ru and eu are price texts, and backupUrl is
            // opened by the mirror link.
            foreach (var (days, plan, ru, eu, backupUrl) in Services.License.BuyLinks) {
                // Only the 30-day and 365-day plans are highlighted; any other days value gets the
                // plain card.
                bool popular = days == 30, best = days == 365;
                var art = new System.Windows.Controls.Canvas { Width = 120, Height = 120 };
                // Each art tuple gives path data, stroke colour and alpha, fill colour and alpha,
                // and stroke thickness, drawn on a 120×120 canvas.
                foreach (var (d, fg, fa, bg, ba, t) in BuyArt[days]) {
                    // Data starting with 'M' is parsed as path markup; anything else is read as
                    // space-separated "cx cy r". For example, "60 60 40" gives a circle centred at
                    // (60,60) with radius 40. The local function p is declared below its use,
                    // which C# allows.
                    Geometry geo = d[0] == 'M' ? Geometry.Parse(d) : new EllipseGeometry(new System.Windows.Point(p(0), p(1)), p(2), p(2));
                    double p(int i) => double.Parse(d.Split(' ')[i]);
                    // A null fg or bg leaves stroke or fill unset, so a shape can be outline-only
                    // or fill-only.
                    art.Children.Add(new System.Windows.Shapes.Path { Data = geo, StrokeThickness = t, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stroke = fg == null ? null : Hex(fg, fa), Fill = bg == null ? null : Hex(bg, ba) });
                }
                // The Viewbox scales the 120-unit canvas down to 116 px for the popular plan or
                // 100 px for the rest. The glow is gold for the yearly plan and lavender
                // otherwise.
                var badge = new Viewbox { Width = popular ? 116 : 100, Height = popular ? 116 : 100,
                    Child = art, Margin = new Thickness(0, 6, 0, 6),
                    Effect = new DropShadowEffect { Color = best ? System.Windows.Media.Color.FromRgb(0xE6, 0xC8, 0x87) : System.Windows.Media.Color.FromRgb(0xBC, 0xB4, 0xFF),
                        BlurRadius = popular ? 24 : 18, ShadowDepth = 0, Opacity = .75 } };
                var stack = new StackPanel();
                if (popular || best) {
                    stack.Children.Add(new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4, 10, 4), Background = Hex(best ? "#E4C68B" : "#AAB6FF"),
                        Child = new System.Windows.Controls.TextBlock { Text = Lang.L(best ? "buyB365" : "buyB30"), FontSize = 10, FontWeight = FontWeights.ExtraBold, Foreground = Hex(best ? "#44331C" : "#162153") } });
                } else stack.Children.Add(new Border { Height = 21 }); // keep titles aligned
                stack.Children.Add(badge);
                // Text keys are built from days; for days = 30 the card reads "buyD30", "buyT30"
                // and later "buyE30".
                stack.Children.Add(new System.Windows.Controls.TextBlock { Text = Lang.L($"buyD{days}"), FontFamily = new System.Windows.Media.FontFamily("Georgia"), FontSize = 25, Foreground = System.Windows.Media.Brushes.White });
                stack.Children.Add(new System.Windows.Controls.TextBlock { Text = Lang.L($"buyT{days}"), FontSize = 13, Foreground = Hex("#C9D2F2"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), MinHeight = 36 });
                // English shows the same eu figure for both currencies, so eu "9" reads "€9 / $9".
                // Every other language shows the ruble price.
                stack.Children.Add(new System.Windows.Controls.TextBlock { Text = Lang.Language == "en" ? "€" + eu + " / $" + eu : ru + " ₽",
                    FontSize = 23, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap });
                stack.Children.Add(new System.Windows.Controls.TextBlock { Text = Lang.L($"buyE{days}"), FontSize = 12.5, Foreground = Hex(best ? "#F2D493" : "#B9C7FF"),
                    Margin = new Thickness(0, 10, 0, 14), TextWrapping = TextWrapping.Wrap });
                bool bright = popular || best;
                // Style = null drops the default button style so that the template assigned next
                // alone defines the look.
                var go = new System.Windows.Controls.Button { Content = Lang.L("buyGo"), Padding = new Thickness(10, 11, 10, 11),
                    FontWeight = FontWeights.ExtraBold, Cursor = System.Windows.Input.Cursors.Hand, Style = null, BorderThickness = new Thickness(bright ? 0 : 1), BorderBrush = Hex("#778DC4", .48), Foreground = Hex(bright ? "#142249" : "#F7F8FF") };
                go.Template = BuyButtonTemplate(bright);
                // UseShellExecute = true hands the URL to the shell so it opens in the default
                // browser; without it Process.Start would try to run the URL as an executable.
                go.Click += (_, _) => Process.Start(new ProcessStartInfo(SiteBase + "/tracker/buy/?plan=" + plan) { UseShellExecute = true });
                stack.Children.Add(go);
                var mirror = new System.Windows.Controls.TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
                var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(Lang.L("buyBackup"))) { Foreground = Hex("#B9C7FF"), FontSize = 11.5, Cursor = System.Windows.Input.Cursors.Hand };
                link.Click += (_, _) => Process.Start(new ProcessStartInfo(backupUrl) { UseShellExecute = true });
                mirror.Inlines.Add(link);
                stack.Children.Add(mirror);
                stack.Children.Add(new System.Windows.Controls.TextBlock { Text = Lang.L("buyAll"), FontSize = 11.5, Foreground = Hex("#9AA6CF"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
                // The popular card gets the lighter gradient and a glow, and is raised 10 px by a
                // RenderTransform. Because a RenderTransform does not affect layout, the
                // neighbouring cards keep their positions.
                var cap = new Border { Child = stack, Padding = new Thickness(20, 18, 20, 18), Margin = new Thickness(0, 0, 14, 0), CornerRadius = new CornerRadius(20), BorderThickness = new Thickness(1),
                    BorderBrush = popular ? Hex("#BAC7FF") : Hex("#6E84A7", .55),
                    Background = new LinearGradientBrush(popular ? System.Windows.Media.Color.FromRgb(0x47, 0x5D, 0xA7) : System.Windows.Media.Color.FromRgb(0x1E, 0x2A, 0x55), popular ? System.Windows.Media.Color.FromRgb(0x1F, 0x34, 0x74) : System.Windows.Media.Color.FromRgb(0x10, 0x18, 0x36), 60),
                    Effect = !popular ? null : new DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(0x7A, 0x73, 0xE4), BlurRadius = 40, ShadowDepth = 0, Opacity = .55 },
                    RenderTransform = new TranslateTransform(0, popular ? -10 : 0) };
                // Cards are appended in BuyLinks order. Page calls this only while BuyCards is
                // empty, so cards built once are reused on later visits.
                BuyCards.Children.Add(cap);
            }
        }
        private void UpdateDownload_Click(object sender, System.Windows.RoutedEventArgs e) => StartUpdate();
        /// <summary>
        /// Opening the news from the update toast dismisses the toast first and then shows page 13.
        /// </summary>
        private void UpdateNews_Click(object sender, System.Windows.RoutedEventArgs e) { HideUpdateToast(); Page(13); }

        /// <summary>
        /// Page numbers used here: 1 Home, 2 History, 3 Goals, 6 PvP, 7 Soon, 8 Settings, 9 Craft, 10
        /// Details, 11 DPS, 12 Cubes, 13 News, 14 Quests, 15 Buy, 16 Events, 17 Pets, 20
        /// Achievements, 18/19/21/22/23 hosted.
        /// </summary>
        private void Page(int which) {
            if (which == 0)
                which = 1; // 0 falls back to Home
            // Jumping to a different page clears every floating window from the last one.
            if (_lastPage >= 0 && _lastPage != which) CloseNavWindows();
            // The page is recorded before any per-page work so the next call can tell whether the
            // page changed.
            _lastPage = which;
            // Without an entitlement only Settings, DPS, News, Quests, Buy, Events, Pets and two hosted pages stay unlocked.
            bool locked = !FarmEntitled && which is not (8 or 11 or 13 or 14 or 15 or 16 or 17 or 21 or 23);
            _pageShown = true;
            // A menu item is checked only when its Tag parses as the requested number; items with
            // no tag or a non-numeric tag end up unchecked.
            foreach (var m in MainMenu.Items.OfType<MenuItem>()) {
                m.IsChecked = m.Tag is string t && int.TryParse(t, out int n) && n == which; }
            // Side-nav buttons are searched directly in SideNav and one Grid level deep. A button
            // is selected when its Tag text equals the page number.
            foreach (var b in SideNav.Children.OfType<System.Windows.Controls.Button>().Concat(SideNav.Children.OfType<System.Windows.Controls.Grid>().SelectMany(g => g.Children.OfType<System.Windows.Controls.Button>())))
                System.Windows.Controls.Primitives.Selector.SetIsSelected(b, Convert.ToString(b.Tag) == which.ToString());
            PageGoals.Visibility = which == 3 ? Visibility.Visible : Visibility.Collapsed;
            PageAchievements.Visibility = which == 20 ? Visibility.Visible : Visibility.Collapsed;
            PagePets.Visibility = which == 17 ? Visibility.Visible : Visibility.Collapsed;
            // All hosted page numbers share the single PageHosted element.
            PageHosted.Visibility = which is 18 or 19 or 21 or 22 or 23 ? Visibility.Visible : Visibility.Collapsed;
            PageHome.Visibility = which == 1 ? Visibility.Visible : Visibility.Collapsed;
            // PageDrops, PageMarks and PageSmart are collapsed on every call, whatever the page
            // number.
            PageDrops.Visibility = Visibility.Collapsed;
            PageHistory.Visibility = which == 2 ? Visibility.Visible : Visibility.Collapsed;
            PageDetails.Visibility = which == 10 ? Visibility.Visible : Visibility.Collapsed;
            PageMarks.Visibility = Visibility.Collapsed;
            PageSmart.Visibility = Visibility.Collapsed;
            PageCraft.Visibility = which == 9 ? Visibility.Visible : Visibility.Collapsed;
            PagePvp.Visibility = which == 6 ? Visibility.Visible : Visibility.Collapsed;
            PageSettings.Visibility = which == 8 ? Visibility.Visible : Visibility.Collapsed;
            PageDps.Visibility = which == 11 ? Visibility.Visible : Visibility.Collapsed;
            // The DPS page starts the meter and resumes its view. It shows the pick-executable
            // hint only when not in smoke mode, not using the built-in meter, and no executable is
            // found for the configured path. Every other page pauses the view.
            if (which == 11) { StartDps(); DpsPickMissing.Visibility = !App.Smoke && !App.OwnMeter && Services.DpsService.FindExe(_config.DpsExe) == null ? Visibility.Visible : Visibility.Collapsed; DpsView.Resume(); } else DpsView.Pause();           PageCubes.Visibility = which == 12 ? Visibility.Visible : Visibility.Collapsed;
            PageQuests.Visibility = which == 14 ? Visibility.Visible : Visibility.Collapsed;
            PageEvents.Visibility = which == 16 ? Visibility.Visible : Visibility.Collapsed;
            if (which == 16) ShowEvents();
            // The quest checkbox follows the overlay's Msq setting; a missing Msq section reads as
            // unchecked.
            if (which == 14) { QuestsEnabled.IsChecked = _config.Overlay.Msq?.Enabled ?? false; ShowQuests(); }
            // Without an entitlement the farm pages stay visible but are disabled, so the user can
            // see them but not interact.
            foreach (var pg in new FrameworkElement[] { PageHome, PageDrops, PageHistory, PageDetails, PageGoals, PagePvp, PageCubes, PageSoon })
                pg.IsEnabled = FarmEntitled;
            // The locked flag computed above is passed on here, after the visibility changes.
            UpdateProBar(locked);
            // The cube controls are loaded from the saved settings before ShowCubesStatus renders
            // the list.
            if (which == 12) {
                CubesAccept.IsChecked = _config.CubesAccepted;
                CubesSound.IsChecked = _config.CubeSound;
                CubesVolume.Value = _config.CubeVolume;
                CubesArrow.IsChecked = _config.CubeArrow;
                ShowCubesStatus();
            }
            PageBuy.Visibility = which == 15 ? Visibility.Visible : Visibility.Collapsed;
            // The cards are built lazily on the first visit to Buy.
            if (which == 15 && BuyCards.Children.Count == 0) BuildBuyCards();
            PageNews.Visibility = which == 13 ? Visibility.Visible : Visibility.Collapsed;
            if (which == 13) {
                NewsList.ItemsSource = _news;
                // Visiting News marks the newest item as seen. Config is saved only when the
                // stored key actually changes, not on every visit.
                if (_news.Count > 0 && _config.NewsSeen != _news[0].Key) { _config.NewsSeen = _news[0].Key; _config.Save(); }
                ShowNewsState();
            }
            PageSoon.Visibility = which == 7 ? Visibility.Visible : Visibility.Collapsed;
            if (which == 7) ShowDuel();
            // Details shows the explicitly chosen record, else the current session, else the last
            // history entry. It may be null when all three are absent.
            if (which == 10) ShowDetails(_showing ?? _session ?? _history.All.LastOrDefault());
            if (which == 4) ShowMarks();
            if (which == 6) ShowPvp();
            if (which == 9) {
                ShowCounts();
                CraftInput.Focus();
            }
            if (which == 8) ShowSettings();
        }

        /// <summary>
        /// Registers a floating window for the current page. Its Closed handler removes it again,
        /// so _navWindows holds only windows that are still open.
        /// </summary>
        private void TrackNavWindow(System.Windows.Window window) {
            _navWindows.Add(window);
            window.Closed += (_, _) => _navWindows.Remove(window);
        }

        /// <summary>Closes every floating window opened from the current page.</summary>
        private void CloseNavWindows() {
            // A snapshot is taken because each Close raises Closed, which removes the window from
            // _navWindows. Enumerating the live collection while it changes would throw.
            foreach (System.Windows.Window window in _navWindows.ToArray())
                window.Close();
        }

        // =====================  CUBE FINDER  =====================
        private void CubesAccept_Changed(object sender, System.Windows.RoutedEventArgs e) {
            _config.CubesAccepted = CubesAccept.IsChecked == true;
            if (!_config.CubesAccepted) { // revert = stop scanning and erase everything, like the clear button
                // Drains every queued cube still waiting to be processed.
                while (_incomingCubes.TryDequeue(out _)) { }
                _cubes.Clear();
                _cubeNotes.Clear();
                // Resetting to MinValue ends any pending opened-cube period.
                _cubeOpenedUntil = DateTime.MinValue;
                _overlay?.SetCubeAlert(null);
                _arrowCube = null;
            }
            _config.Save();
            ShowCubesStatus();
        }

        private void CubesSound_Changed(object sender, System.Windows.RoutedEventArgs e) {
            _config.CubeSound = CubesSound.IsChecked == true;
            _config.Save();
            _overlay?.Refresh();
        }

        /// <summary>Chime strength in percent, saved as it changes.</summary>
        private void CubesVolume_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) {
            if (CubesVolumeText is null) return; // fires once while the tab builds
            CubesVolumeText.Text = $"{(int)e.NewValue}%";
            // The setting is saved only when the whole-number value changes; sliding from 42.3 to
            // 42.8 stays 42 and writes nothing.
            if (_config.CubeVolume != (int)e.NewValue) { _config.CubeVolume = (int)e.NewValue; _config.Save(); }
        }

        private void CubesVolume_Test(object sender, MouseButtonEventArgs e) {
            // Any error from playing the test chime is swallowed.
            try { PlayChime(_config.CubeVolume); } catch { }
        }

        private void CubesArrow_Changed(object sender, System.Windows.RoutedEventArgs e) {
            _config.CubeArrow = CubesArrow.IsChecked == true;
            _config.Save();
            // The cube alert is refreshed so the arrow setting applies right away.
            ShowCubeAlert(true);
        }

        /// <summary>The page is the status display itself: off, listening, or the scanned list.</summary>
        private void ShowCubesStatus() {
            // When scanning is on, the status line includes the cube count; when it is off, a
            // separate message is shown.
            CubesStatus.Text = _config.CubesAccepted ? Services.Lang.L("cs155", _cubes.Count) : Services.Lang.L("cs156");
            CubesResults.Visibility = _config.CubesAccepted ? Visibility.Visible : Visibility.Collapsed;
            CubesEmpty.Visibility = _cubes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CubesList.Children.Clear();
            // The list is emptied before this check, so switching scanning off leaves no stale
            // rows.
            if (!_config.CubesAccepted) return;
            foreach (var cube in _cubes) {
                // UTC timestamps are converted to local time; Local or Unspecified times are shown
                // as stored.
                var when = (cube.When.Kind == DateTimeKind.Utc ? cube.When.ToLocalTime() : cube.When);
                // Four state strings are recognised; any other value, including null, falls
                // through to cs160.
                string state = cube.State == "near" ? Services.Lang.L("cs157") : cube.State == "opening" ? Services.Lang.L("cs158") : cube.State == "opened" ? Services.Lang.L("cs159") : Services.Lang.L("cs160");
                var row = new Grid { Margin = new Thickness(0, 0, 0, 9) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Coordinates are stored in hundredths and divided by 100, so X = 123456 displays
                // as 1234.56. A cube with no note passes null for that slot.
                row.Children.Add(new System.Windows.Controls.TextBlock { Text = Services.Lang.L("cs161", cube.Dark ? Services.Lang.L("cs162") : Services.Lang.L("cs163"), when, cube.X / 100f, cube.Y / 100f, cube.Z / 100f, state, _cubeNotes.GetValueOrDefault(cube.Entity)), Foreground = (System.Windows.Media.Brush)FindResource("Ink"), TextWrapping = TextWrapping.Wrap });
                // only cubes matched to a known place get a map button
                if (CubePlaces.Match(cube.X, cube.Y) is { } cubePlace) {
                    var show = new System.Windows.Controls.Button { Content = Services.Lang.L("cs164"), Margin = new Thickness(8, 0, 0, 0) };
                    Grid.SetColumn(show, 1);
                    // cubePlace is a fresh pattern variable on each iteration, so each button
                    // opens its own cube's place.
                    show.Click += (_, _) => ShowCubeOnMap(cubePlace);
                    row.Children.Add(show);
                }
                CubesList.Children.Add(row);
            }
            // The finder drawing is refreshed after the rows, but only while scanning is on.
            DrawCubeFinder();
        }

        private void ClearCubes_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Declining the confirmation returns with nothing cleared.
            if (!ConfirmWindow.Ask(this, Services.Lang.L("cs165"), Services.Lang.L("cs166"), Services.Lang.L("cs167"))) return;
            while (_incomingCubes.TryDequeue(out _)) { } // a blip still in flight would just re-show
            // Unlike the revert in CubesAccept_Changed, this also empties _cubePlaces.
            _cubes.Clear(); _cubePlaces.Clear(); _cubeNotes.Clear();
            _cubeOpenedUntil = DateTime.MinValue;
            ShowCubesStatus();  ShowCubeAlert(true);
        }

        /// <summary>
        /// Reverses _cubes and keeps the first 30, so with 45 entries it yields entries 45 down to
        /// 16. Unlike the page list, it formats the raw When and State values.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<string> CubeHistoryLines() =>
            _cubes.AsEnumerable().Reverse().Take(30).Select(c => Services.Lang.L("cs161", c.Dark ? Services.Lang.L("cs162") : Services.Lang.L("cs163"), c.When, c.X / 100f, c.Y / 100f, c.Z / 100f, c.State, _cubeNotes.GetValueOrDefault(c.Entity))).ToArray();

        /// <summary>
        /// Performs the same reset as ClearCubes_Click but without asking for confirmation, for use
        /// from the overlay.
        /// </summary>
        private void ClearCubeHistoryFromOverlay() {
            while (_incomingCubes.TryDequeue(out _)) { } // a blip still in flight would just re-show
            _cubes.Clear(); _cubePlaces.Clear(); _cubeNotes.Clear();
            _cubeOpenedUntil = DateTime.MinValue;
            ShowCubesStatus();
            ShowCubeAlert(true);
        }
    }
}
