/*
 * Builds the loot item chips, runs the farm goal panel with its challenge timer and history, fills
 * the PvP tiles and drives duel rooms. Goal changes go through SetGoal, Goal_Challenge and
 * Goal_Reset, which archive the outgoing goal, persist the new one with Goals.Save and redraw
 * through ShowGoal. ShowGoal reads session totals through the Goals helpers, flips Done or Failed
 * and archives the result. Duels convert between FarmGoal and DuelGoal through string kind codes.
 * PollDuel then records a baseline when a room starts and reports the gain since then, using
 * _duelStart, _duelBaseline and _duelBusy as shared state.
 */
using AionDropTracker.Services;
using System.Windows;
using static AionDropTracker.Services.Lang;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
namespace AionDropTracker
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one chip with an icon and a count badge, an optional per-hour rate when hours is
        /// given, and a pin toggle that reorders the pinned list and redraws the loot card.
        /// </summary>
        private Border LootItemChip(int id, long count, double? hours)
        {
            // When the item has no known name, a localized text built from the id is used.
            var name = _names.ItemName(id) ?? L("cs386", id);
            var chip = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(2, 2, 8, 2), Margin = new Thickness(0, 0, 6, 6) }; chip.SetResourceReference(Border.BackgroundProperty, "Field");
            chip.MouseEnter += (_, _) => AionDropTracker.Services.ItemTooltip.Show(chip, _icons, id, name);
            var c = new StackPanel { Orientation = Orientation.Horizontal }; chip.Child = c;
            var d = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), ClipToBounds = true, Cursor = Cursors.Hand, BorderBrush = DropWindow.GradeBrush(_names.Quality(id)), ToolTip = L("ui025") }; d.SetResourceReference(Border.BackgroundProperty, "Back");
            // Marking the click handled keeps it from also reaching handlers on the chip or its
            // ancestors.
            d.MouseLeftButtonDown += (_, e) => { e.Handled = true; OpenSite($"items/{id}"); };
            var f = new Grid(); f.Children.Add(new Image { Source = Picture(id), Stretch = Stretch.UniformToFill });
            // The badge is black at alpha 176 of 255, so the white count stays readable over any
            // icon.
            var g = new Border { Background = new SolidColorBrush(Color.FromArgb(176, 0, 0, 0)), CornerRadius = new CornerRadius(3), Padding = new Thickness(2, 0, 2, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
            g.Child = new TextBlock { Text = LootView.Short(count), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White }; f.Children.Add(g); d.Child = f; c.Children.Add(d);
            // The rate is count divided by hours as a double, for example 90 items over 1.5 hours
            // gives 60 per hour; a null hours adds no rate text.
            if (hours is { } h) { var rate = LootText(L("lootPerHourValue", LootView.Short(count / h)), 11.5, "Dim"); rate.Margin = new Thickness(7, 0, 0, 0); c.Children.Add(rate); }
            var pinned = _config.Overlay.LootPinned.Contains(id); var pin = LootText(pinned ? "\uE842" : "\uE718", 11, pinned ? "Accent" : "Dim"); pin.FontFamily = new FontFamily("Segoe MDL2 Assets"); pin.Margin = new Thickness(7, 0, 0, 0); pin.Cursor = Cursors.Hand; pin.Background = Brushes.Transparent; pin.ToolTip = L(pinned ? "lootUnpin" : "lootPin");
            // Remove returns false when the id was not pinned, and the id is then inserted at the
            // front, so one click toggles and the newest pin comes first. The config is saved,
            // _lootDrawn is emptied and the loot card is rebuilt from the current session.
            pin.MouseLeftButtonDown += (_, e) => { e.Handled = true; var pins = _config.Overlay.LootPinned; if (!pins.Remove(id)) pins.Insert(0, id); _config.Save(); _lootDrawn = ""; ShowLootCard(_session); };
            c.Children.Add(pin);
            return chip;
        }

        private void Top_Enter(object sender, MouseEventArgs e)
        {
            // Only elements bound to a TopLine get a tooltip.
            if (sender is FrameworkElement f && f.DataContext is TopLine t)
                AionDropTracker.Services.ItemTooltip.Show(f, _icons, t.ItemId, t.Name);
        }
        private void Found_Enter(object sender, MouseEventArgs e)
        {
            // An item id of 0 gets no tooltip.
            if (sender is FrameworkElement f && f.DataContext is Hit h && h.Item != 0)
                AionDropTracker.Services.ItemTooltip.Show(f, _icons, h.Item, h.Title);
        }
        private ImageSource? Picture(int itemId) => _icons.Of(itemId);

        /// <summary>
        /// Uses group separators and no decimals, for example 1234567 becomes 1,234,567, with the
        /// separator set by the current culture.
        /// </summary>
        private static string Count(long value) => value.ToString("#,0");
        /// <summary>
        /// Chooses the format by size: 3725 seconds gives hours 1 and minutes 2, 125 seconds gives
        /// minutes 2 and seconds 5, and anything under a minute gives seconds only.
        /// </summary>
        private static string Clock(int seconds)
        {
            var time = TimeSpan.FromSeconds(seconds);
            return time.TotalHours >= 1
                ? L("cs228", (int)time.TotalHours, time.Minutes)
                : time.TotalMinutes >= 1
                    ? L("cs229", time.Minutes, time.Seconds)
                    : L("cs230", time.Seconds);
        }
        private Brush Gold => (Brush)FindResource("Gold");
        private Brush Lucky => (Brush)FindResource("Good");
        private Brush Plain => (Brush)FindResource("Dim");
        /// <summary>
        /// The old goal is archived first so its progress is kept. From then stores the current raw
        /// session value, so progress on the new goal counts from this moment, or from 0 when there
        /// is no session.
        /// </summary>
        private void SetGoal(FarmGoal goal)
        {
            ArchiveGoal();
            goal.From = _session is null ? 0 : Goals.Raw(goal, _session, _names);
            goal.Done = goal.Failed = false; goal.StartedAt = DateTime.Now; goal.Archived = false; _goal = goal;
            Goals.Save(_goal); ShowGoal();
        }
        private void Goal_Set(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var dialog = new GoalWindow(_names, _drops, _prices, _recipes) { Owner = this };
            // The goal is applied only when the dialog returns true and gives a result.
            if (dialog.ShowDialog() == true && dialog.Result is { } goal) SetGoal(goal);
        }
        private void Goal_Challenge(object sender, MouseButtonEventArgs e)
        {
            // Time goals cannot become challenges, which matches the button being hidden for them
            // in ShowGoal.
            e.Handled = true; if (_goal is null || _goal.Kind == GoalKind.Time) return;
            // A running challenge is turned off: the goal is archived and restarted as a plain
            // goal with its timer cleared. From is left alone, so progress still counts from the
            // earlier starting point.
            if (_goal.IsChallenge && _goal.ChallengeStarted is not null) { ArchiveGoal(); _goal.StartedAt = DateTime.Now; _goal.Archived = false; _goal.ChallengeSeconds = 0; _goal.ChallengeStarted = null; }
            else
            {
                var dialog = new AmountWindow(L("cs231"), L("cs232"), 15) { Owner = this };
                if (dialog.ShowDialog() != true) return;
                // The minutes entered become seconds, so 15 becomes 900. From is reset, so the
                // challenge counts only what is gathered after it starts.
                ArchiveGoal(); _goal.StartedAt = DateTime.Now; _goal.Archived = false; _goal.ChallengeSeconds = (int)dialog.Value * 60; _goal.ChallengeStarted = DateTime.Now; _goal.From = _session is null ? 0 : Goals.Raw(_goal, _session, _names); _goal.Done = _goal.Failed = false;
            }
            Goals.Save(_goal); ShowGoal();
        }
        private void Goal_Reset(object sender, MouseButtonEventArgs e)
        {
            // The goal is archived before it is cleared, and null is persisted so no goal is
            // loaded next time.
            e.Handled = true; ArchiveGoal(); _goal = null; Goals.Save(null); ShowGoal();
        }

        // Farm goal: reads the loot the session already has.
        private void ShowGoal()
        {
            if (_goal is null)
            {
                GoalText.Text = L("cs233"); GoalProgress.Text = L("cs234"); GoalsPageTitle.Text = GoalText.Text; GoalsPageProgress.Text = GoalProgress.Text; GoalPercent.Text = "0%";
                GoalBar.Width = 0; GoalParts.ItemsSource = null; ChallengeText.Text = L("cs235"); ChallengeButton.Visibility = GoalsPageChallenge.Visibility = Visibility.Visible; return;
            }
            // Progress is 0 when there is no session.
            var progress = _session is null ? 0 : Goals.Progress(_goal, _session, _names);
            // The fraction is capped at 1, so 750 of 1000 gives 0.75 and 1200 of 1000 gives 1.0. A
            // target of 0 or less gives 0.
            var percent = _goal.Target > 0 ? Math.Min(1.0, progress / (double)_goal.Target) : 0;
            // For a challenge, completion is tested before the timeout, so a goal reached on the
            // final tick counts as won. Left() reaching 0 marks it failed.
            if (_goal.IsChallenge && !_goal.Done && !_goal.Failed)
            {
                if (_session is not null && Goals.Completed(_goal, _session, _names)) { _goal.Done = true; ArchiveGoal(); Sound(true); }
                else if (_goal.Left() == 0) { _goal.Failed = true; ArchiveGoal(); Sound(false); }
            }
            else if (!_goal.Done && _session is not null && Goals.Completed(_goal, _session, _names))
            {
                // The !Done guard in the condition means a plain goal is marked done, archived and
                // announced only on its first completed refresh.
                _goal.Done = true;
                ArchiveGoal();
                Sound(true);
            }
            GoalText.Text = _goal.Title;
            // Rate and ETA only while the goal is open.
            var eta = "";
            // For Time goals the target is in minutes, so the remaining time is Target*60 minus
            // the seconds since From. For example, target 30, From 600 and 1500 session seconds
            // give 1800 - 900 = 900 seconds. The value is clamped at 0.
            if (!_goal.Done && !_goal.Failed && _goal.Kind == GoalKind.Time && _session is not null)
                eta = L("cs236", Clock((int)Math.Clamp(_goal.Target * 60.0 - (_session.Seconds - _goal.From), 0, int.MaxValue)));
            else if (!_goal.Done && !_goal.Failed && _session is { Seconds: > 60 } && progress > 0)
            {
                // Rate is units per session second. With 300 units in 600 seconds the rate is 0.5,
                // so a target of 1000 leaves 1400 seconds. The ETA shows only for a result between
                // 1 and 86399 seconds and after the first minute.
                var rate = progress / (double)_session.Seconds;
                if (rate > 0 && (int)((_goal.Target - progress) / rate) is int secs and > 0 and < 86400)
                    eta = L("cs237", Clock(secs));
            }
            // A challenge shows its remaining countdown in place of the ETA, and Time goals get an
            // extra unit suffix after the target.
            GoalProgress.Text = $"{Count(progress)} / {Count(_goal.Target)}{(_goal.Kind == GoalKind.Time ? L("cs107") : "")}" +
                (_goal.IsChallenge && _goal.Left() is { } left ? L("cs236", Clock(left)) : eta);
            GoalsPageTitle.Text = GoalText.Text; GoalsPageProgress.Text = GoalProgress.Text;
            // Failed takes priority over Done, and both replace the percentage.
            GoalPercent.Text = _goal.Failed ? L("cs238") : _goal.Done ? L("cs239") : $"{percent * 100:0}%";
            // The bar follows the track's rendered width, which stays 0 until layout has run.
            GoalBar.Width = Math.Max(0, GoalTrack.ActualWidth * percent);
            GoalBar.Background = (Brush)FindResource(_goal.Failed ? "Bad" : _goal.Done ? "Good" : "Accent");
            ChallengeText.Text = _goal.IsChallenge && _goal.ChallengeStarted is not null ? L("cs240") : L("cs235");
            ChallengeButton.Visibility = _goal.Kind == GoalKind.Time ? Visibility.Collapsed : Visibility.Visible;
            GoalsPageChallenge.Visibility = ChallengeButton.Visibility;
            // Multi goals list each subject, Resource goals a breakdown and Recipe goals the
            // materials still needed. Other kinds, and any goal without a session, show no parts.
            GoalParts.ItemsSource = _session == null ? null
                : _goal.IsMulti ? Goals.Each(_goal, _session, _names)
                : (_goal.Kind == GoalKind.Resource ? Goals.Breakdown(_goal, _session, _names)
                : _goal.Kind == GoalKind.Recipe ? Goals.Needed(_goal, _session, _names, _recipes) : null);
        }
        // Stores the current goal in history only once. Choosing another goal, resetting or closing
        // must not erase the progress that was gathered before the change.
        private void ArchiveGoal()
        {
            // Does nothing when there is no goal or it is already marked archived. Otherwise it
            // stores the goal with its current session progress, or 0 without a session, then
            // refreshes the history list.
            if (_goal is null || _goal.Archived) return;
            Goals.Keep(_goal, _session is null ? 0 : Goals.Progress(_goal, _session, _names), DateTime.Now);
            ShowGoalHistory();
        }
        private void ShowGoalHistory() => GoalHistory.ItemsSource = Goals.History();
        private void GoalHistory_Details(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element to the row. If a Button lies on
            // that path, the button handles the click and the details are not opened.
            for (var source = e.OriginalSource as DependencyObject; source is not null && source != sender; source = VisualTreeHelper.GetParent(source))
                if (source is Button) return;
            if (sender is FrameworkElement { DataContext: Goals.Entry entry })
                ConfirmWindow.Tell(this, L("cs241"), entry.Summary + "\n" + entry.Details);
        }
        private void GoalHistory_Delete(object sender, RoutedEventArgs e)
        {
            // Deletes only after the user confirms and the row is bound to a history entry.
            if (sender is not FrameworkElement { DataContext: Goals.Entry entry } || !ConfirmWindow.Ask(this, L("cs003"), L("cs242", entry.Title))) return;
            Goals.Delete(entry.Id); ShowGoalHistory();
        }
        /// <summary>
        /// Any exception from playing the system sound is swallowed so the goal update still
        /// finishes.
        /// </summary>
        private static void Sound(bool won) { try { if (won) System.Media.SystemSounds.Asterisk.Play(); else System.Media.SystemSounds.Exclamation.Play(); } catch { } }
        private void ShowPvp()
        {
            // Without a session every tile shows 0, and K/D shows 0.00.
            var s = _session;
            PvpTiles.ItemsSource = new[]
            {
                new Tile("/assets/stat-icons/players-killed.png", L("cs243"), Count(s?.PersonalKills ?? 0), ""),
                new Tile("/assets/stat-icons/players-killed.png", L("cs244"), Count(s?.PartyKills ?? 0), ""),
                new Tile("/assets/stat-icons/deaths.png", L("cs245"), Count(s?.Deaths ?? 0), ""),
                new Tile("/assets/stat-icons/ap.png", L("cs246"), Count(s?.PersonalAp ?? 0), ""),
                new Tile("/assets/stat-icons/ap.png", L("cs247"), Count(s?.PartyAp ?? 0), ""),
                new Tile("/assets/stat-icons/ap.png", L("cs248"), Count(s?.AssistAp ?? 0), ""),
                new Tile("/assets/stat-icons/ap.png", L("cs249"), Count(s?.PvpAp ?? 0), "", Gold),
                new Tile("/assets/stat-icons/players-killed.png", "K/D", s?.Kd ?? "0.00", ""),
                new Tile("/assets/stat-icons/players-killed.png", L("cs250"), Count(s?.Streak ?? 0), ""),
                new Tile("/assets/stat-icons/players-killed.png", L("cs251"), Count(s?.BestStreak ?? 0), "")
            };
            // An empty or missing party shows placeholder text. Otherwise the member names are
            // joined with middle dots.
            PartyList.Text = s is null || s.Party.Count == 0 ? L("cs252") : string.Join(" · ", s.Party);
            PvpLog.ItemsSource = s?.PvpLog;
        }

        /// <summary>
        /// Maps the goal kinds a duel supports to string codes. Any other kind throws
        /// ArgumentException, so duel goals must be one of these seven.
        /// </summary>
        private static DuelGoal DuelGoalOf(FarmGoal goal) => new(goal.Kind switch
        {
            GoalKind.Kills => "kills", GoalKind.Mob => "mob", GoalKind.Item => "item",
            GoalKind.Experience => "xp", GoalKind.Kinah => "kinah", GoalKind.PvpKills => "pvp",
            GoalKind.Abyss => "ap", _ => throw new ArgumentException("Unsupported duel goal")
        }, goal.Target, goal.Subject, goal.SubjectName);

        /// <summary>
        /// The reverse mapping falls back to Kills for an unknown code and copies only kind, target
        /// and subject fields.
        /// </summary>
        private static FarmGoal FarmGoalOf(DuelGoal goal) => new()
        {
            Kind = goal.Kind switch { "kills" => GoalKind.Kills, "mob" => GoalKind.Mob, "item" => GoalKind.Item,
                "xp" => GoalKind.Experience, "kinah" => GoalKind.Kinah, "pvp" => GoalKind.PvpKills,
                "ap" => GoalKind.Abyss, _ => GoalKind.Kills },
            Target = goal.Target, Subject = goal.Subject, SubjectName = goal.SubjectName
        };

        private void DuelGoal_Click(object sender, RoutedEventArgs e)
        {
            // Time goals are excluded here because DuelGoalOf has no code for them.
            var dialog = new GoalWindow(_names, _drops, _prices, _recipes) { Owner = this, AllowTime = false };
            if (dialog.ShowDialog() != true || dialog.Result is null) return;
            _duelGoal = dialog.Result;
            // The goal is kept only locally until a room is created.
            DuelGoalText.Text = $"{_duelGoal.Title} · {_duelGoal.Target:#,0}";
        }
        private async void DuelCreate_Click(object sender, RoutedEventArgs e)
        {
            // With no goal chosen, a message is shown and no room is created.
            if (_duelGoal is null) { DuelStatus.Text = L("cs253"); DuelRoomCard.Visibility = Visibility.Visible; return; }
            // Clearing start, baseline and sound state makes the next running poll take a fresh
            // baseline.
            try { await _duels.Create(DuelNameInput.Text.Trim(), DuelTitleInput.Text.Trim(), DuelGoalOf(_duelGoal)); _duelStart = null; _duelBaseline = null; _duelSoundPlayed = false; ShowDuel(); }
            catch (Exception ex) { DuelStatus.Text = ex.Message; DuelRoomCard.Visibility = Visibility.Visible; }
        }
        private async void DuelJoin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _duels.Join(DuelJoinKey.Text.Trim(), DuelNameInput.Text.Trim());
                // Track the shared objective. A private goal from a previous duel must not leak in.
                _duelGoal = FarmGoalOf(_duels.Room!.Goal);
                _duelStart = null; _duelBaseline = null; _duelSoundPlayed = false; ShowDuel();
            }
            catch (Exception ex) { DuelStatus.Text = ex.Message; DuelRoomCard.Visibility = Visibility.Visible; }
        }
        private async void DuelReady_Click(object sender, RoutedEventArgs e)
        {
            // Errors from the service are shown in the status line rather than thrown.
            try { await _duels.Ready(); ShowDuel(); } catch (Exception ex) { DuelStatus.Text = ex.Message; }
        }
        private async void DuelLeave_Click(object sender, RoutedEventArgs e)
        {
            try { await _duels.Leave(); ShowDuel(); } catch (Exception ex) { DuelStatus.Text = ex.Message; }
        }
        private void DuelCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_duels.Room is not { } room) return;
            // The win or loss text compares room.Winner with this player's side. Players are
            // indexed by side 0 or 1, and 1 - Side is the opponent.
            Clipboard.SetText($"{room.Name} · {room.Goal.SubjectName} · {room.Goal.Target:#,0} · " +
                (room.Winner == room.Side ? L("cs254") : L("cs255"))
                + $" · {room.Players[room.Side].Value:#,0} / {room.Players[1 - room.Side].Value:#,0}");
        }
        private async Task PollDuel()
        {
            // Polls only while entitled, not already polling and with a waiting or running room.
            // _duelBusy stops overlapping async polls.
            if (!FarmEntitled || _duelBusy || _duels.Room is not { State: "waiting" or "running" })
                return;
            // If the access epoch changes while Refresh is awaited, the result is dropped.
            var epoch = ProAccessSession.Current.Epoch;
            _duelBusy = true;
            try
            {
                var room = await _duels.Refresh();
                if (!FarmEntitled || epoch != ProAccessSession.Current.Epoch) return;
                if (room.State == "running" && _duelGoal is not null && _session is not null)
                {
                    // Gross progress since the live start.
                    if (_duelStart != room.StartedAt) { _duelStart = room.StartedAt; _duelBaseline = Goals.Raw(_duelGoal, _session, _names); }
                    else if (_duelBaseline is { } b) await _duels.Progress(Math.Max(0, Goals.Raw(_duelGoal, _session, _names) - b));
                }
                ShowDuel();
            }
            catch (Exception ex) { if (PageSoon.IsVisible) DuelStatus.Text = ex.Message; }
            finally { _duelBusy = false; }
        }
    }
}
