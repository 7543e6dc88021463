/*
 * Drives the quest-route tab. ShowQuests rebuilds the whole panel from settings, the overlay's
 * live route state and its position history, and the Back, Forward and Live buttons move a browse
 * index through that history. The faction list, route list and per-step cards are filled lazily.
 * Notes are edited either inline on a step card or in a shared editor tied to _questsEditKey, and
 * both store through MsqNotes.Set before redrawing. Queued resource updates are flushed once the
 * character is known. Log events are forwarded to the overlay, custom title-bar clicks are handled
 * here, and a tab-separated name list is read once and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class MainWindow : Window
{
    /// <summary>Send every queued addon update once the actor is known and unique.</summary>
    void FlushPendingResourceUpdates(string name, uint ownId, int server)
    {
        // Collected under the lock but consumed after it, so Characters.ObserveResources runs
        // without holding _pendingResourceGate.
        List<ContentsResourceReader.Update>? ready;
        lock (_pendingResourceGate)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Drops entries observed more than 15 seconds ago, and entries for any other own id or
            // character name (case-insensitive). An update seen 20 seconds ago is discarded even
            // if it matches.
            _pendingResourceUpdates.RemoveAll(x => now - x.Update.ObservedAt > TimeSpan.FromSeconds(15) || x.OwnId != ownId
                || !string.Equals(x.Character, name, StringComparison.OrdinalIgnoreCase));
            // The pruning above has already run when the actor is unresolved (id 0, server not
            // positive, or blank name), so only entries matching those values stay queued.
            if (ownId == 0 || server <= 0 || string.IsNullOrWhiteSpace(name))
                return;
            // Ordered oldest first so the character sees its resource changes in the order they
            // were observed.
            ready = _pendingResourceUpdates.Where(x => string.Equals(x.Character, name, StringComparison.OrdinalIgnoreCase) && x.OwnId == ownId)
                .Select(x => x.Update).OrderBy(x => x.ObservedAt).ToList();
            // Removes what was just collected so no update is delivered twice.
            _pendingResourceUpdates.RemoveAll(x => x.OwnId == ownId && string.Equals(x.Character, name, StringComparison.OrdinalIgnoreCase));
        }
        foreach (var update in ready)
            Characters.ObserveResources(name, server, update);
    }
    /// The route used for snaps and previews. A live overlay owns it; before one
    /// exists it loads once from disk (shared by the editor and the closed path).
    MsqRoute Route => _overlay?.Msq.Route ?? (_msqRoute ??= MsqRoute.Load());
    /// <summary>
    /// Idempotent redraw of the tab. Every button, editor and history click calls it again after
    /// changing state.
    /// </summary>
    void ShowQuests()
    {
        // Creates and stores the settings object if it is missing, so later reads need no null
        // checks.
        MsqSettings msq = _config.Overlay.Msq ??= new();
        // Area fractions are shown as truncated percentages, e.g. Left 0.125 shows as 12.
        QuestsArea.Text = Lang.L("msqArea", (int)(msq.Left * 100), (int)(msq.Top * 100),
            (int)(msq.Width * 100), (int)(msq.Height * 100));
        // The catalog is loaded once and cached in _msqCatalog. The figure shown is the catalog
        // count plus the route count.
        QuestsCatalog.Text = Lang.L("msqCatalog", (_msqCatalog ??= MsqCatalog.Load()).Count + Route.Count);
        QuestsCredit.Text = Lang.L("msqCredit");
        // The faction list is built only on the first call. An empty Tag means automatic, and any
        // saved race other than Dark or Light selects that entry.
        if (QuestsRace.Items.Count == 0)
        {
            foreach (var (value, key) in new[] { ("", "msqFactionAuto"), ("Dark", "msqFactionDark"), ("Light", "msqFactionLight") })
                QuestsRace.Items.Add(new ComboBoxItem { Content = Lang.L(key), Tag = value });
            QuestsRace.SelectedIndex = msq.Race == "Dark" ? 1 : msq.Race == "Light" ? 2 : 0;
        }
        // With no overlay the history is empty, which also disables Back and Forward below.
        IReadOnlyList<(DateTime Time, RoutePosition Place)> history = _overlay?.Msq.History ?? Array.Empty<(DateTime, RoutePosition)>();
        // A browse index that no longer points inside the history is dropped, returning the tab to
        // live.
        if (_questsBrowse is { } sat && sat >= history.Count) _questsBrowse = null;
        var state = _overlay?.MsqState ?? MsqUiState.Waiting;
        // This is the browsed history entry when browsing, otherwise the live route position,
        // which may be null.
        var shown = _questsBrowse is { } at && at < history.Count
            ? history[at].Place
            : state.Route;
        // Status precedence: disabled, then no overlay, then browsing, then confirmed or waiting.
        QuestsStatus.Text = !msq.Enabled ? Lang.L("msqOff")
            : _overlay == null ? Lang.L("msqOpenOverlay")
            : _questsBrowse != null ? Lang.L("msqBrowsing")
            : state.Confirmed ? Lang.L("msqConfirmed") : Lang.L("msqWaiting");
        // Back is enabled when history is non-empty and the view is either live or browsing an
        // entry above index 0.
        QuestsBack.IsEnabled = _overlay is { Msq.History: { Count: > 0 } h } && (_questsBrowse ?? h.Count) > 0;
        // Forward is enabled only while browsing and not already on the newest entry.
        QuestsForward.IsEnabled = _overlay is { Msq.History: { Count: > 0 } fh } && _questsBrowse is { } fat && fat < fh.Count - 1;
        QuestsLive.IsEnabled = _questsBrowse != null;
        if (shown != null)
        {
            QuestsTitle.Text = Lang.L("msqRouteTitle", shown.Quest.Idx, shown.Total, shown.Quest.Level);
            QuestsName.Text = shown.Quest.Name;
            // Step is zero-based, so step index 0 of a 3-step quest shows as 1 of 3.
            QuestsObjective.Text = shown.Current is { } step
                ? Lang.L("msqStep", shown.Step + 1, shown.Quest.Steps.Length, step.Text)
                : Lang.L("msqObjectiveWaiting");
            QuestsRegion.Text = shown.Quest.Region;
            // While the shared editor is open, the displayed note is left as it was.
            if (_questsEditKey == null) QuestsNote.Text = MsqNotes.For(shown);
            QuestsNoteBox.Visibility = QuestsNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Next hint: nothing when Step is negative, otherwise the following step's text. After
            // the last step it is the name of the route quest with the next Idx in the same race,
            // e.g. Step 2 of 3 steps gives 3, which is not below 3, so the next quest is used.
            var next = shown.Step is < 0 ? null
                : shown.Step + 1 < shown.Quest.Steps.Length ? shown.Quest.Steps[shown.Step + 1].Text
                : Route.Of(shown.Quest.Race).FirstOrDefault(q => q.Idx == shown.Quest.Idx + 1)?.Name;
            QuestsNext.Text = next is null ? "" : Lang.L("msqNext", next);
            QuestsEdit.Visibility = _questsEditKey == null ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            QuestsTitle.Text = Lang.L("msqTitle");
            // Without a route position the raw state strings are shown instead, and everything is
            // blank when the feature is disabled.
            QuestsName.Text = msq.Enabled ? state.Quest ?? Lang.L("msqNoMatch") : "";
            QuestsObjective.Text = msq.Enabled ? string.IsNullOrWhiteSpace(state.Objective) ? Lang.L("msqObjectiveWaiting")
                : state.Objective : "";
            QuestsRegion.Text = msq.Enabled ? state.Region ?? "" : "";
            QuestsNoteBox.Visibility = Visibility.Collapsed;
            QuestsNext.Text = "";
            QuestsEdit.Visibility = Visibility.Collapsed;
        }
        // The history list is rebuilt only when the entry count differs from the last rendered
        // count.
        if (_questsHistoryShown != history.Count)
        {
            _questsHistoryShown = history.Count;
            QuestsHistory.Children.Clear();
            if (_questsHistoryShown == 0) QuestsHistory.Children.Add(new TextBlock { Text = Lang.L("msqNoHistory"), Foreground = Themes.Brush("Dim") });
            // Newest first, at most 40 rows. With 100 entries, i runs from 99 down to 60.
            for (int i = _questsHistoryShown - 1; i >= Math.Max(0, _questsHistoryShown - 40); i--)
            {
                // A for-loop variable is shared across iterations, so this copy gives each click
                // handler its own index.
                int index = i;
                var place = history[i].Place;
                var tb = new TextBlock
                {
                    Text = $"{history[i].Time:HH:mm}  #{place.Quest.Idx} · {place.Quest.Name} · {place.Current?.Text ?? "—"}",
                    Foreground = Themes.Brush("Ink"), Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new System.Windows.Thickness(0, 2, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis
                };
                // Clicking a row enters browse mode at that entry.
                tb.MouseLeftButtonDown += (_, _) => { _questsBrowse = index; ShowQuests(); };
                QuestsHistory.Children.Add(tb);
            }
        }
        // The route list is filled only once. A faction change refills it through
        // QuestsRace_Changed.
        if (!_questsRouteFilled) FillRouteList(shown?.Quest.Race);
    }
    /// <summary>
    /// A saved non-empty race wins, then the recognised race, then "Dark".
    /// </summary>
    string RouteRace(string? recognised) => _config.Overlay.Msq?.Race is { Length: > 0 } race ? race : recognised ?? "Dark";
    void FillRouteList(string? recognised)
    {
        // Set first so that the redraws this fill triggers do not start another fill.
        _questsRouteFilled = true;
        QuestsRouteList.Items.Clear();
        foreach (RouteQuest q in Route.Of(RouteRace(recognised)))
            QuestsRouteList.Items.Add(new ComboBoxItem
            {
                Content = Lang.L("msqRouteItem", q.Idx, q.Level, q.Name),
                Tag = q
            });
        // Selecting the first quest raises QuestsRouteList_Changed, which builds its step cards.
        if (QuestsRouteList.Items.Count > 0) QuestsRouteList.SelectedIndex = 0;
    }
    void QuestsRouteList_Changed(object? sender, SelectionChangedEventArgs e)
    {
        QuestsRouteSteps.Children.Clear();
        // Sender and arguments may be null because QuestsCancel_Click calls this directly to
        // rebuild the cards.
        if ((QuestsRouteList.SelectedItem as ComboBoxItem)?.Tag is not RouteQuest quest) return;
        // Quest-level notes are shown once, with duplicates removed.
        if (quest.Notes.Length > 0)
            QuestsRouteSteps.Children.Add(new TextBlock
            {
                Text = string.Join("\n", quest.Notes.Distinct()), Foreground = Themes.Brush("Gold"),
                TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8)
            });
        for (int index = 0; index < quest.Steps.Length; index++)
        {
            // Each step gets its own position, carrying the route's quest count for that race,
            // which is used for note lookup and its key.
            RoutePosition position = new(quest, index, Route.Of(quest.Race).Count);
            var card = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            card.Children.Add(new TextBlock
            {
                Text = (index + 1) + ". " + quest.Steps[index].Text, Foreground = Themes.Brush("Ink"),
                FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            });
            // English goals are shown only for "en". Every other language uses the Russian list.
            var goals = Lang.Language == "en" ? quest.Steps[index].GoalsEn : quest.Steps[index].GoalsRu;
            if (goals.Length > 0)
                card.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", goals), Foreground = Themes.Brush("Dim"), TextWrapping = TextWrapping.Wrap
                });
            var note = new TextBlock
            {
                Text = MsqNotes.For(position), Foreground = Themes.Brush("Gold"),
                TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 3, 0, 0)
            };
            var editor = new TextBox
            {
                Text = note.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48,
                Visibility = Visibility.Collapsed, Margin = new System.Windows.Thickness(0, 3, 0, 0)
            };
            var edit = new Button
            {
                Content = Lang.L("msqEdit"), Padding = new System.Windows.Thickness(10, 2, 10, 2),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            };
            // The route's default note for this step: the step's own notes if it has any,
            // otherwise the quest's, with duplicates removed.
            string routeNote = string.Join("\n", (quest.Steps[index].Notes.Length > 0 ? quest.Steps[index].Notes : quest.Notes).Distinct());
            // The first click opens the editor and turns the button into Save. The next click
            // stores the note and closes the editor.
            edit.Click += (_, _) =>
            {
                if (editor.Visibility != Visibility.Visible)
                {
                    editor.Visibility = Visibility.Visible; edit.Content = Lang.L("msqSave"); editor.Focus(); return;
                }
                // Text that matches the default route note after trimming is stored as null, the
                // same value the restore button uses, rather than as a copy of that note.
                MsqNotes.Set(position.Key, editor.Text.Trim() == routeNote ? null : editor.Text);
                note.Text = MsqNotes.For(position); editor.Visibility = Visibility.Collapsed;
                // Redraws the top panel so its note reflects the edit.
                edit.Content = Lang.L("msqEdit"); ShowQuests();
            };
            card.Children.Add(note); card.Children.Add(editor); card.Children.Add(edit);
            QuestsRouteSteps.Children.Add(card);
        }
    }
    void QuestsRace_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The Tag is "" for automatic, "Dark" or "Light".
        if ((QuestsRace.SelectedItem as ComboBoxItem)?.Tag is not string race) return;
        var msq = _config.Overlay.Msq ??= new MsqSettings();
        // Skips saving and refilling when nothing changed and the list is already filled. The
        // first selection made by ShowQuests still gets through because the list is not filled
        // yet.
        if (msq.Race == race && _questsRouteFilled) return;
        // The live route's race serves as the recognised race when the setting is automatic.
        msq.Race = race; _config.Save(); FillRouteList(_overlay?.MsqState.Route?.Quest.Race);
    }
    /// <summary>
    /// Picks the same position ShowQuests shows, but leaves a stale browse index in place.
    /// </summary>
    RoutePosition? QuestsShown()
    {
        var history = _overlay?.Msq.History;
        return _questsBrowse is { } i && history is not null && i < history.Count ? history[i].Place : _overlay?.MsqState.Route;
    }
    /// <summary>
    /// From live, Back starts at the newest entry (n−1). While browsing, it steps down and stops at
    /// 0.
    /// </summary>
    void QuestsBack_Click(object sender, RoutedEventArgs e) { int n = _overlay?.Msq.History.Count ?? 0; if (n > 0) { _questsBrowse = Math.Max(0, (_questsBrowse ?? n) - 1); ShowQuests(); } }
    /// <summary>
    /// Moving past the newest entry returns to live. When already live this only redraws.
    /// </summary>
    void QuestsForward_Click(object sender, RoutedEventArgs e) { int n = _overlay?.Msq.History.Count ?? 0; if (_questsBrowse is { } i) _questsBrowse = i + 1 < n ? i + 1 : null; ShowQuests(); }
    void QuestsLive_Click(object sender, RoutedEventArgs e) { _questsBrowse = null; ShowQuests(); }
    /// <summary>
    /// The edited position's key is captured when the editor opens, so a later change of the shown
    /// position does not redirect the save.
    /// </summary>
    void QuestsEdit_Click(object sender, RoutedEventArgs e)
    {
        RoutePosition? place = QuestsShown();
        if (place == null) return;
        _questsEditKey = place.Key; QuestsEditText.Text = MsqNotes.For(place);
        QuestsEditor.Visibility = Visibility.Visible; QuestsEdit.Visibility = Visibility.Collapsed; QuestsEditText.Focus();
    }
    /// <summary>
    /// Saves the text exactly as typed, with no comparison to the default note, unlike the per-step
    /// editor. Restore stores null.
    /// </summary>
    void QuestsSave_Click(object sender, RoutedEventArgs e) { if (_questsEditKey != null) MsqNotes.Set(_questsEditKey, QuestsEditText.Text); QuestsCancel_Click(sender, e); }
    void QuestsRestore_Click(object sender, RoutedEventArgs e) { if (_questsEditKey != null) MsqNotes.Set(_questsEditKey, null); QuestsCancel_Click(sender, e); }
    /// <summary>
    /// Also the closing path for save and restore: it clears the key, hides the editor and rebuilds
    /// both the panel and the step cards.
    /// </summary>
    void QuestsCancel_Click(object sender, RoutedEventArgs e) { _questsEditKey = null; QuestsEditor.Visibility = Visibility.Collapsed; ShowQuests(); QuestsRouteList_Changed(null, null); }
    void QuestsEnabled_Changed(object sender, RoutedEventArgs e) { var msq = _config.Overlay.Msq ??= new(); msq.Enabled = QuestsEnabled.IsChecked == true; _config.Save(); ShowQuests(); }
    /// <summary>
    /// Resets the settings through Reset, then persists and redraws.
    /// </summary>
    void QuestsCalibrate_Click(object sender, RoutedEventArgs e) { var msq = _config.Overlay.Msq ??= new(); msq.Reset(); _config.Save(); ShowQuests(); }
    void NotifyOverlay(LogEvent what)
    {
        if (_overlay is null) return;
        // These event kinds make the overlay pulse.
        if (what.Kind is LogEventKind.PickedUp or LogEventKind.UnitSpawned or LogEventKind.FightEnd or LogEventKind.Death or LogEventKind.Released or LogEventKind.LostSight)
            _overlay.Pulse();
        if (what.Kind == LogEventKind.FightEnd)
            _overlay.ShowFight(what.ItemId, what.Count, _session?.VendorTotal ?? 0);
        if (what.Kind == LogEventKind.PickedUp)
        {
            // Only worth a pop-up if it is worth looking up.
            long worth = _prices.Vendor(what.ItemId) * what.Count;
            // Worth is vendor price times count, e.g. 250 × 4 = 1000, compared with the pop-up
            // threshold. The fallback name is a localised string carrying the item id.
            if (worth >= _config.Overlay.DropPopupMinValue)
                _overlay.ShowDrop(_names.ItemName(what.ItemId) ?? Lang.L("cs386", what.ItemId), what.Count, worth, _names.Quality(what.ItemId));
        }
    }
    void Chest_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marks the click handled so it does not route further.
        e.Handled = true;
        // The button caption follows the chest window's new visibility.
        if (_chest.IsVisible) { _chest.Hide(); ChestText.Text = Lang.L("cs387"); }
        else { _chest.Show(); ChestText.Text = Lang.L("cs388"); }
    }
    void Window_Drag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click the drag area toggles maximise, like a native Windows title bar.
        if (e.ClickCount == 2) { e.Handled = true; Maximise_Click(sender, e); return; }
        // DragMove needs the left button still down, hence the check.
        e.Handled = true;
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
    void Minimise_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        WindowState = WindowState.Minimized;
    }
    void Maximise_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Fit the monitor's usable area and stop there — never cover the taskbar.
        var wa = Services.WindowDrag.WorkAreaOf(this);
        // Both limits are set before toggling, so the maximised size is bounded by this monitor's
        // work area plus 8 pixels in each dimension.
        MaxHeight = wa.Height + 8;
        MaxWidth = wa.Width + 8;
        // Toggles between maximised and normal.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
    /// <summary>
    /// Detach whatever is in a window so it can be re-parented elsewhere,
    /// leaving the window empty.
    /// </summary>
    static object TakeContent(Window source)
    {
        // A WPF element can have only one logical parent, so the window must let go of the content
        // before it can be placed elsewhere.
        var content = source.Content;
        source.Content = null;
        return content;
    }
    void Close_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Close runs the window's normal closing path.
        Close();
    }
    /// <summary>Names from named.txt beside the program, loaded once.</summary>
    static List<(int Id, string Name)> Named()
    {
        // Cached in static _named after the first call.
        if (_named is not null) return _named;
        // Assigned before reading, so a failed or missing file leaves an empty or partial list
        // cached and it is not retried.
        _named = [];
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "named.txt");
            if (File.Exists(path)) foreach (var raw in File.ReadAllLines(path))
                {
                    // Each line is id, tab, name. Extra fields are ignored, lines without a tab or
                    // with a non-integer id are skipped, and duplicate ids are kept.
                    var f = raw.Split('\t');
                    if (f.Length >= 2 && int.TryParse(f[0], out int id)) _named.Add((id, f[1]));
                }
        }
        catch { }
        return _named;
    }
    /// <summary>Ids given a name here.</summary>
    public static int NamedCount() { return Named().Count; }
}
