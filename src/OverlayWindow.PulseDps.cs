/*
 * Holds overlay actions of the main overlay window. ResizePreviewWindow resizes the window
 * natively and checks the result against the saved panel size. Click handlers open the currency
 * window or raise TodayRequested, and DrawMsq fills the quest panel from _msq state. ShowFight
 * passes the last boss state to ShowSummary, which fetches the top skill, compares DPS with the
 * stored best and shows a result notification once per fight key. ShareState uploads a fight log
 * and AddOwnRow draws the player's own combat row from _combat.
 */
using System.Windows.Controls;
using System.Runtime.InteropServices;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace AionDropTracker;
public partial class OverlayWindow
{
    /// <summary>
    /// Turns DIP sizes into physical pixels with the window's DPI scale. For example, with
    /// anchorTop, a previous height of 300, a target of 200 and a scale of 1.5, pixelY moves down
    /// by 150 so the bottom edge stays where it was.
    /// </summary>
    private void ResizePreviewWindow(double targetHeight, bool anchorTop)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var previousHeight = ActualHeight;
        var previousTop = Top;
        var previousBottom = Top + previousHeight;
        var previousWidth = ActualWidth;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        var origin = PointToScreen(new Point(0, 0));
        var pixelX = (int)Math.Round(origin.X);
        var pixelY = (int)Math.Round(origin.Y);
        if (anchorTop) pixelY += (int)Math.Round((previousHeight - targetHeight) * dpi.DpiScaleY);
        var pixelWidth = (int)Math.Round(previousWidth * dpi.DpiScaleX);
        var pixelHeight = (int)Math.Round(targetHeight * dpi.DpiScaleY);
        var handled = false;
        // OverlayHitTest runs with one code before the native resize and another after layout and
        // redraw, so its handling brackets the resize. A failed SetWindowPos throws before any
        // size is checked.
        OverlayHitTest(hwnd, 0x0231, IntPtr.Zero, IntPtr.Zero, ref handled); if (!SetWindowPos(hwnd, IntPtr.Zero, pixelX, pixelY, pixelWidth, pixelHeight, 0x0004 | 0x0010)) throw new InvalidOperationException("Native test overlay SetWindowPos failed.");
        UpdateLayout(); DrawNow();
        OverlayHitTest(hwnd, 0x0232, IntPtr.Zero, IntPtr.Zero, ref handled);
        // With anchorTop the bottom edge must stay within 2 DIPs of where it was; otherwise the
        // top edge must.
        var bottomOk = anchorTop ? Math.Abs(Top + ActualHeight - previousBottom) <= 2 : Math.Abs(Top - previousTop) <= 2;
        // This passes only if sizing is Manual, the size is within 1 DIP of the target and
        // previous width, and the saved PanelWidth and PanelHeight already match it, so the resize
        // handling must have written the settings back.
        if (SizeToContent != SizeToContent.Manual || Math.Abs(ActualHeight - targetHeight) > 1 || Math.Abs(ActualWidth - previousWidth) > 1 || Math.Abs(_settings.PanelHeight - ActualHeight) > 1 || Math.Abs(_settings.PanelWidth - ActualWidth) > 1 || !bottomOk) throw new InvalidOperationException($"Native {(anchorTop ? "top" : "bottom")} resize failed: target={targetHeight:0.0}, actual={ActualWidth:0.0}x{ActualHeight:0.0}, saved={_settings.PanelWidth:0.0}x{_settings.PanelHeight:0.0}, top={Top:0.0}, anchored={bottomOk}.");
    }
    void Currency_Click(object? sender, MouseButtonEventArgs e)
    {
        // The name and server are captured when the click happens; a missing name becomes empty.
        e.Handled = true; var name = DetectedCharacterName ?? ""; var server = OwnServer;
        // The last delegate returns an empty dictionary once the server or detected character
        // differs from the captured ones, so the window stops showing the counts. The aether
        // summary is passed only when FarmEntitled.
        CurrencyWindow.Open(this, name, server, Kinah, Engraved, _session, AetherEnergy, MainWindow.FarmEntitled ? _aetherSummary : null, KnownInventoryCounts, _names, ClassIcons, ResourceValues, () => OwnServer != server || !string.Equals(DetectedCharacterName, name, StringComparison.OrdinalIgnoreCase) ? new Dictionary<int, uint>() : KnownInventoryCounts);
    }
    void Today_Click(object? sender, MouseButtonEventArgs e) { e.Handled = true; TodayRequested?.Invoke(); }
    void DrawMsq()
    {
        // When the feature is disabled the panel is collapsed and nothing else is filled.
        MsqPanel.Visibility = _settings.Msq.Enabled ? Visibility.Visible : Visibility.Collapsed; if (!_settings.Msq.Enabled) return;
        var state = _msq.State; MsqQuestText.Text = state.Quest ?? Lang.L("msqNoMatch"); MsqObjectiveText.Text = string.IsNullOrWhiteSpace(state.Objective) ? Lang.L("msqObjectiveWaiting") : state.Objective;
        MsqRegionText.Text = string.IsNullOrWhiteSpace(state.Region) ? "" : state.Region; MsqStatus.Text = state.Confirmed ? Lang.L("msqConfirmed") : Lang.L("msqWaiting");
        if (state.Route is { } route)
        {
            // With a route, the title and objective switch to route form; the step number shown is
            // Step + 1 out of the quest's step count.
            MsqTitleText.Text = Lang.L("msqRouteTitle", route.Quest.Idx, route.Total, route.Quest.Level);
            MsqObjectiveText.Text = route.Current is { } step ? Lang.L("msqStep", route.Step + 1, route.Quest.Steps.Length, step.Text) : Lang.L("msqObjectiveWaiting");
            var note = MsqNotes.For(route); MsqNoteText.Text = note;
            MsqNoteBox.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Next is null when Step is negative. Otherwise it is the following step's text, or on
            // the last step the name of the quest with Idx + 1 in the same race's route. For
            // example, Step 2 of 3 steps has no index 3, so the next quest is looked up.
            var next = route.Step < 0 ? null : route.Step + 1 < route.Quest.Steps.Length ? route.Quest.Steps[route.Step + 1].Text
                : _msq.Route.Of(route.Quest.Race).FirstOrDefault(q => q.Idx == route.Quest.Idx + 1)?.Name;
            MsqNextText.Text = next is null ? "" : Lang.L("msqNext", next); MsqNextText.Visibility = next is null ? Visibility.Collapsed : Visibility.Visible;
        }
        else { MsqTitleText.Text = Lang.L("msqTitle"); MsqNoteBox.Visibility = MsqNextText.Visibility = Visibility.Collapsed; }
    }
    public void ShowFight(int npc, int seconds, long lootBefore)
    {
        var boss = _lastBoss;
        // An npc of 0 matches any boss; a fight whose id was already shown is skipped.
        if (boss is null || !EligibleBoss(boss) || (npc != 0 && boss.Target?.NpcId is long bossNpc && npc != bossNpc) || _shownKillId == boss.FightId) return;
        // The id is stored before the async summary starts, so repeated calls for the same fight
        // do nothing.
        _shownKillId = boss.FightId;
        _bossQuietSince = DateTime.MinValue;
        _ = ShowSummary(boss, true);
    }
    /// <summary>
    /// A target must be flagged as a boss and the fight must last at least 15 seconds.
    /// </summary>
    internal static bool EligibleBoss(DpsState state) => state.Target?.IsBoss == true && state.DurationSec >= 15;
    private async Task ShowSummary(DpsState boss, bool defeated)
    {
        if (!_settings.FightSummary || _settings.FightSummarySeconds <= 0 || !EligibleBoss(boss)) return;
        var sorted = boss.Players.OrderByDescending(p => p.Damage).ToArray();
        // The summary needs the player's own row; without one nothing is shown.
        var own = sorted.FirstOrDefault(Mine); if (own is null) return;
        string? skillText = null;
        // Any failure fetching skills is swallowed and leaves skillText null; Take(1) keeps only
        // the top skill by damage.
        try
        {
            if (_service is not null)
            {
                var skills = await _service.Skills(own.Id, boss.FightId ?? "current");
                skillText = string.Join("\n", skills.OrderByDescending(s => s.Damage).Take(1).Select(s => DpsTab.SkillName(s) + " · " + s.Share.ToString("P0", Lang.Culture)));
            }
        }
        catch { }
        // After the await this checks again: it stops if another fight became the last boss, or,
        // for a summary that is not a defeat, if this fight has meanwhile been shown as killed.
        if (_lastBoss?.FightId != boss.FightId || !defeated && _shownKillId == boss.FightId) return;
        var npcId = (int)(boss.Target?.NpcId ?? 0);
        var summaryTargetName = string.Equals(boss.Target?.Name, DetectedCharacterName, StringComparison.OrdinalIgnoreCase) ? null : boss.Target?.Name;
        // The title prefers the NPC name lookup, then the target name unless it equals the
        // player's own name, then the unknown-target text.
        string title = npcId > 0 ? _names?.NpcName(npcId) ?? summaryTargetName ?? Lang.L("dpsUnknownTarget") : summaryTargetName ?? Lang.L("dpsUnknownTarget");
        var location = _session?.Location is { Length: > 0 } where && where != Lang.L("cs195") ? " · " + where : "";
        _settings.BestBossDps.TryGetValue(npcId, out var previousBest);
        // A missing record reads as 0 and gives cs438. 1200 against a best of 1000 passes 20 to
        // cs439, and 900 passes -10 to cs440.
        var comparison = previousBest <= 0 ? Lang.L("cs438") : own.Dps > previousBest ? Lang.L("cs439", (own.Dps / previousBest - 1) * 100) : Lang.L("cs440", (own.Dps / previousBest - 1) * 100);
        // A new best is stored only for a defeat and is saved to config at once.
        if (defeated && own.Dps > previousBest) { _settings.BestBossDps[npcId] = own.Dps; _config.Save(); }
        _summaryFight = boss; SummaryOutcome.Text = $"{(defeated ? Lang.L("cs422") : Lang.L("cs441"))} · {TimeSpan.FromSeconds(boss.DurationSec):mm\\:ss}";
        SummaryBoss.Text = title + location; SummaryBoss.ToolTip = title + location;
        SummaryDps.Inlines.Clear(); SummaryDps.Inlines.Add(new Run(own.Dps.ToString("N0", Lang.Culture))); SummaryDps.Inlines.Add(new Run(" DPS") { FontSize = 14 });
        // Rank is the 1-based position in the damage-sorted list.
        SummaryRank.Text = $"{Array.IndexOf(sorted, own) + 1} / {sorted.Length}"; SummaryDamage.Text = Count(own.Damage); SummaryShare.Text = own.Share.ToString("P1", Lang.Culture); SummaryCrit.Text = own.CritRate?.ToString("P1", Lang.Culture) ?? "—";
        SummaryScore.Visibility = Visibility.Collapsed;
        SummaryBest.Text = comparison; SummarySkills.Text = skillText ?? "";
        // The inline panel stays collapsed; the result appears in the notification window instead.
        _summaryDefeated = defeated; SummaryPanel.Visibility = Visibility.Collapsed;
        // Without a FightId the key is title plus duration; the set's Add makes each key notify
        // only once.
        var notificationKey = boss.FightId ?? title + boss.DurationSec;
        if (_resultNotified.Add(notificationKey))
        {
            var service = _service;
            // Display time is clamped to 3–30 seconds. The click callback uses the captured
            // service: it shows a toast if there is none, and opens FightDetailsWindow if
            // PlayerDetail throws.
            LastResultNotification = new FightResultWindow(this, boss, own, title, skillText, defeated, Math.Clamp(_config.Alerts.NotificationSeconds, 3, 30), async at =>
            {
                if (service is null) { AlertToast.Show(Lang.L("overlayDetailsMissing")); return; }
                try { await service.PlayerDetail(own.Id, boss.FightId ?? "current", (int)at.X, (int)at.Y); }
                catch { FightDetailsWindow.Open(this, service, ClassIcons, own, boss.FightId ?? "current", title); }
            });
            OverlayLayoutManager.For(this).Register(LastResultNotification, 50);
            AlertHistory.Record("fight", title);
            LastResultNotification.Show();
        }
        Pulse();
    }
    private async Task UpdateSummaryScore(string fightId, string boss, string cls, double dps)
    {
        var score = await FightInsights.CachedScore(boss, cls, dps);
        // The score is applied only if it exists, the same fight is still the last boss and the
        // panel is visible.
        if (score is null || _lastBoss?.FightId != fightId || SummaryPanel.Visibility != Visibility.Visible) return;
        await Dispatcher.InvokeAsync(() => { SummaryScore.Text = Lang.L("fightScoreLabel", score.Percentile, score.Samples); if (FightInsights.TierColor(score.Tier) is { } color) SummaryScore.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); SummaryScore.Visibility = Visibility.Visible; });
    }
    public void ShowFarmSummary(FarmSession session)
    {
        // A toast appears only for an ended session when farming is entitled and enabled.
        if (!session.EndedAt.HasValue || !MainWindow.FarmEntitled || !_settings.FarmSummary) return;
        AlertToast.Show(Lang.L("cs445", session.Experience, session.Kinah) + " · " + Lang.L("cs446", session.DropCount), "farm");
    }
    private void SummaryClose_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; HideSummary(); }
    private void HideSummary()
    {
        SummaryPanel.Visibility = Visibility.Collapsed;
        // Clearing the timer and defeat flag before Draw keeps the redraw from treating the
        // summary as still active.
        _summaryUntil = DateTime.MinValue; _summaryDefeated = false;
        Draw();
    }
    private async Task ShareState(DpsState state)
    {
        if (_service is null) return;
        // The record is copied with a resolved target name, using the self player's name, before
        // the log is built.
        if (state.Target is not null) state = state with { Target = state.Target with { Name = ResolveTargetName(state.Target, state.Players.FirstOrDefault(p => p.IsSelf)?.Name) } };
        await FightLogActions.Share(this, _service, FightLogs.FromState(state), state, OwnServer, FightLogShowNames, FightLogConfirmUpload);
    }
    private void AddOwnRow()
    {
        // Width is the own share of total damage, clamped to 0–100, and 0 when there is no total.
        // For example, 250 of 1000 gives 25, which is also passed as 0.25.
        var width = _combat.TotalDamage > 0 ? Math.Clamp(_combat.OwnDamage * 100.0 / _combat.TotalDamage, 0, 100) : 0;
        var name = string.IsNullOrEmpty(_combat.Name) ? Lang.L("cs424") : _combat.Name;
        // Each class covers four consecutive job ids; ids outside the listed ranges give no class
        // name.
        string? className = _combat.Job switch
        {
            >= 5 and <= 8 => "Gladiator",
            >= 9 and <= 12 => "Templar",
            >= 13 and <= 16 => "Ranger",
            >= 17 and <= 20 => "Assassin",
            >= 21 and <= 24 => "Elementalist",
            >= 25 and <= 28 => "Sorcerer",
            >= 29 and <= 32 => "Cleric",
            >= 33 and <= 36 => "Chanter",
            >= 45 and <= 48 => "Fighter",
            _ => null
        };
        AddCombatRow(name, _combat.Dps, width, width / 100, ClassBrush(_combat.Job), true, className);
    }
}
