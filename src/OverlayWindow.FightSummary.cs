/*
 * Builds the overlay's post-fight output, fills the main-story quest panel from tracker state, and
 * opens the currency, detail and sharing windows from click handlers. ShowFight checks the stored
 * last boss and a shown-kill id, then starts ShowSummary. ShowSummary awaits an optional skill
 * lookup and then checks again that the same fight is still current before filling the summary,
 * raising a one-time result notification and saving a new best boss DPS. Fields such as _lastBoss,
 * _shownKillId, _summaryFight and _resultNotified are shared across these calls. A native resize
 * routine checks that size, saved settings and the anchored edge agree after a programmatic
 * resize.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Resizes the window through SetWindowPos in physical pixels and throws unless the result
    /// matches. With anchorTop the bottom edge stays fixed and the top moves: shrinking from 400 to
    /// 300 DIPs at 150% scale moves the origin down by round(100 × 1.5) = 150 pixels.
    /// </summary>
    void ResizePreviewWindow(double targetHeight, bool anchorTop)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        var oldHeight = ActualHeight;
        var oldTop = Top;
        var oldBottom = Top + oldHeight;
        var width = ActualWidth;
        // The DPI scale converts WPF device-independent units into the pixel sizes SetWindowPos
        // expects; PointToScreen already returns pixels, so the origin is not scaled again.
        var dpi = VisualTreeHelper.GetDpi(this);
        var origin = PointToScreen(new Point(0, 0));
        var x = (int)Math.Round(origin.X);
        var y = (int)Math.Round(origin.Y);
        if (anchorTop) y += (int)Math.Round((oldHeight - targetHeight) * dpi.DpiScaleY);
        var pixelWidth = (int)Math.Round(width * dpi.DpiScaleX);
        var pixelHeight = (int)Math.Round(targetHeight * dpi.DpiScaleY);
        var handled = false;
        // The message hook is called directly with the enter and exit size-move codes, bracketing
        // the native move as a user drag would.
        OverlayHitTest(hwnd, 0x0231 /*WM_ENTERSIZEMOVE*/, IntPtr.Zero, IntPtr.Zero, ref handled);

        if (!SetWindowPos(hwnd, IntPtr.Zero, x, y, pixelWidth, pixelHeight, 0x0010 /*SWP_NOACTIVATE*/ | 0x0004 /*SWP_NOZORDER*/))
            throw new InvalidOperationException("Native test overlay SetWindowPos failed.");
        // Layout and drawing run before the exit message, so ActualWidth and ActualHeight already
        // reflect the new size when checked below.
        UpdateLayout();
        DrawNow();
        OverlayHitTest(hwnd, 0x0232 /*WM_EXITSIZEMOVE*/, IntPtr.Zero, IntPtr.Zero, ref handled);
        var anchored = anchorTop
            ? Math.Abs(Top + ActualHeight - oldBottom) <= 2
            : Math.Abs(Top - oldTop) <= 2;
        // Besides manual sizing and a 1-DIP size match, the saved panel size in settings must
        // already equal the new size, and the fixed edge must be within 2 DIPs of where it was.
        if (SizeToContent != SizeToContent.Manual || Math.Abs(ActualHeight - targetHeight) > 1 || Math.Abs(ActualWidth - width) > 1
            || Math.Abs(_settings.PanelHeight - ActualHeight) > 1 || Math.Abs(_settings.PanelWidth - ActualWidth) > 1 || !anchored)
            throw new InvalidOperationException($"Native {(anchorTop ? "top" : "bottom")} resize failed: target={targetHeight:0.0}, actual={ActualWidth:0.0}x{ActualHeight:0.0}, saved={_settings.PanelWidth:0.0}x{_settings.PanelHeight:0.0}, top={Top:0.0}, anchored={anchored}.");
    }

    /// <summary>
    /// The final callback returns live inventory counts only while the same server and character
    /// (name compared case-insensitively) are detected, and an empty dictionary otherwise, so
    /// counts from another character are not shown in the open window.
    /// </summary>
    void Currency_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var name = DetectedCharacterName ?? "";
        var server = OwnServer;
        CurrencyWindow.Open(this, name, server, Kinah, Engraved, _session, AetherEnergy,
            MainWindow.FarmEntitled ? _aetherSummary : null,
            KnownInventoryCounts, _names, ClassIcons, ResourceValues,
            () => OwnServer == server && string.Equals(DetectedCharacterName, name,
                StringComparison.OrdinalIgnoreCase) ? KnownInventoryCounts : new Dictionary<int, uint>());
    }
    void Today_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        TodayRequested?.Invoke();
    }

    /// <summary>
    /// When the feature is disabled, the panel collapses and nothing else runs. The base texts come
    /// from tracker state; a route position then overwrites the title and objective and sets the
    /// note and next lines.
    /// </summary>
    void DrawMsq()
    {
        MsqPanel.Visibility = _settings.Msq.Enabled ? Visibility.Visible : Visibility.Collapsed;
        if (!_settings.Msq.Enabled) return;
        var s = _msq.State;
        MsqQuestText.Text = s.Quest ?? Lang.L("msqNoMatch");
        MsqObjectiveText.Text = string.IsNullOrWhiteSpace(s.Objective) ? Lang.L("msqObjectiveWaiting") : s.Objective;
        MsqRegionText.Text = string.IsNullOrWhiteSpace(s.Region) ? "" : s.Region;
        MsqStatus.Text = s.Confirmed ? Lang.L("msqConfirmed") : Lang.L("msqWaiting");
        if (s.Route is RoutePosition at)
        {
            MsqTitleText.Text = Lang.L("msqRouteTitle", at.Quest.Idx, at.Total, at.Quest.Level);
            MsqObjectiveText.Text = at.Current is { } cur
                ? Lang.L("msqStep", at.Step + 1, at.Quest.Steps.Length, cur.Text)
                : Lang.L("msqObjectiveWaiting");
            var note = MsqNotes.For(at);
            MsqNoteText.Text = note;
            MsqNoteBox.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Next is the following step of the current quest or, after the last step, the name of
            // the quest with Idx + 1 in the same race's route. Example: on step index 2 of 3
            // steps, 3 < 3 fails, so the next quest is used. A negative Step or no such quest
            // gives null and hides the line.
            var next = at.Step >= 0
                ? (at.Step + 1 < at.Quest.Steps.Length
                    ? at.Quest.Steps[at.Step + 1].Text
                    : _msq.Route.Of(at.Quest.Race).FirstOrDefault(q => q.Idx == at.Quest.Idx + 1)?.Name)
                : null;
            MsqNextText.Text = next is null ? "" : Lang.L("msqNext", next);
            MsqNextText.Visibility = next is null ? Visibility.Collapsed : Visibility.Visible;
        }
        else { MsqTitleText.Text = Lang.L("msqTitle"); MsqNoteBox.Visibility = MsqNextText.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// A null target is ineligible; otherwise the target must be flagged as a boss and the fight
    /// must have lasted at least 15 seconds.
    /// </summary>
    internal static bool EligibleBoss(DpsState state)
        => (state.Target?.IsBoss ?? false) && state.DurationSec >= 15;

    public void ShowFight(int npc, int seconds, long lootBefore)
    {
        var last = _lastBoss;
        // An npc of 0 skips the id match. A fight whose id already equals _shownKillId is not
        // shown again. Setting it before the fire-and-forget call blocks repeat calls for the same
        // kill.
        if (last is null || !EligibleBoss(last) || (npc != 0 && last.Target?.NpcId is long id && npc != id) || _shownKillId == last.FightId) return;
        _shownKillId = last.FightId;
        _bossQuietSince = DateTime.MinValue;
        _ = ShowSummary(last, true);
    }

    /// <summary>
    /// Exits without output unless summaries are enabled with a positive duration and the player's
    /// own row is found. Players are sorted by damage, so rank is the own row's index + 1. If the
    /// skill lookup fails, skillText stays null.
    /// </summary>
    async Task ShowSummary(DpsState boss, bool defeated)
    {
        if (!_settings.FightSummary || _settings.FightSummarySeconds <= 0 || !EligibleBoss(boss)) return;
        var sorted = boss.Players.OrderByDescending(p => p.Damage).ToArray();
        var own = sorted.FirstOrDefault(Mine);
        if (own == null) return;
        string? skillText = null;
        try
        {
            if (_service != null)
                skillText = string.Join("\n", (await _service.Skills(own.Id, boss.FightId ?? "current"))
                    .OrderByDescending(s => s.Damage).Take(1)
                    .Select(s => SkillNames.SkillName(s) + " · " + s.Share.ToString("P0", Lang.Culture)));
        }
        catch
        {
            // Ignore background skill enrichment failures.
        }

        // The await may outlast the fight. The method stops if another boss is now last, or if
        // this non-defeat summary is for a fight that ShowFight already displayed.
        if (_lastBoss?.FightId != boss.FightId || (!defeated && _shownKillId == boss.FightId)) return;

        var npcId = (int)(boss.Target?.NpcId ?? 0);
        // A target name equal to the player's own name is dropped. The title then comes from the
        // NPC name lookup or the unknown-target label.
        var targetName = string.Equals(boss.Target?.Name, DetectedCharacterName, StringComparison.OrdinalIgnoreCase)
            ? null : boss.Target?.Name;
        var title = npcId > 0 ? (_names?.NpcName(npcId) ?? targetName ?? Lang.L("dpsUnknownTarget"))
            : (targetName ?? Lang.L("dpsUnknownTarget"));
        var context = _session?.Location is { Length: > 0 } zone && zone != Lang.L("cs195") ? " · " + zone : "";
        // A missing entry leaves previous at 0. Example: own DPS 12,000 against 10,000 passes (1.2
        // − 1) × 100 = 20 to the faster text; 8,000 passes −20 to the other text.
        _settings.BestBossDps.TryGetValue(npcId, out var previous);
        var pace = previous <= 0 ? Lang.L("cs438")
            : own.Dps > previous ? Lang.L("cs439", (own.Dps / previous - 1) * 100) : Lang.L("cs440", (own.Dps / previous - 1) * 100);
        // The record is raised only for a defeat with higher DPS, and it is saved at once.
        if (defeated && own.Dps > previous)
        {
            _settings.BestBossDps[npcId] = own.Dps;
            _config.Save();
        }
        _summaryFight = boss;
        SummaryOutcome.Text = (defeated ? Lang.L("cs422") : Lang.L("cs441")) + $" · {TimeSpan.FromSeconds(boss.DurationSec):mm\\:ss}";
        SummaryBoss.Text = title + context;
        SummaryBoss.ToolTip = title + context;
        SummaryDps.Inlines.Clear();
        SummaryDps.Inlines.Add(new Run(own.Dps.ToString("N0", Lang.Culture)));
        SummaryDps.Inlines.Add(new Run(" DPS") { FontSize = 14 });
        SummaryRank.Text = $"{Array.IndexOf(sorted, own) + 1} / {sorted.Length}";
        SummaryDamage.Text = Count(own.Damage);
        SummaryShare.Text = own.Share.ToString("P1", Lang.Culture);
        SummaryCrit.Text = own.CritRate?.ToString("P1", Lang.Culture) ?? "—";
        SummaryScore.Visibility = Visibility.Collapsed;
        SummaryBest.Text = pace;
        SummarySkills.Text = skillText ?? "";
        _summaryDefeated = defeated;
        // The panel is filled but left collapsed; the result reaches the user through the
        // notification window below.
        SummaryPanel.Visibility = Visibility.Collapsed;
        // Without a fight id, the key is the title plus the duration, e.g. "Boss" and 95 give
        // "Boss95". HashSet.Add returns false for a repeat, so each key notifies once.
        var resultNotificationKey = boss.FightId ?? (title + boss.DurationSec);
        if (_resultNotified.Add(resultNotificationKey))
        {
            var service = _service;
            // Display time is clamped to 3–30 seconds. The click callback requests details at the
            // clicked point and opens the local details window if that request throws.
            LastResultNotification = new FightResultWindow(this, boss, own, title, skillText, defeated,
                Math.Clamp(_config.Alerts.NotificationSeconds, 3, 30), async at =>
            {
                if (service == null) { AlertToast.Show(Lang.L("overlayDetailsMissing")); return; }
                try { await service.PlayerDetail(own.Id, boss.FightId ?? "current", (int)at.X, (int)at.Y); }
                catch { FightDetailsWindow.Open(this, service, ClassIcons, own, boss.FightId ?? "current", title); }
            });
            OverlayLayoutManager.For(this).Register(LastResultNotification, 50);
            AlertHistory.Record("fight", title);
            LastResultNotification.Show();
        }
        Pulse();
    }

    /// <summary>
    /// The score is dropped if the fight changed or the panel is hidden. UI writes go through the
    /// dispatcher, and the foreground is replaced only when the tier has a color.
    /// </summary>
    async Task UpdateSummaryScore(string fightId, string boss, string cls, double dps)
    {
        var score = await FightInsights.CachedScore(boss, cls, dps);
        if (score is null || _lastBoss?.FightId != fightId || SummaryPanel.Visibility != Visibility.Visible) return;

        await Dispatcher.InvokeAsync(() =>
        {
            SummaryScore.Text = Lang.L("fightScoreLabel", score.Percentile, score.Samples);
            if (FightInsights.TierColor(score.Tier) is { } color)
                SummaryScore.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            SummaryScore.Visibility = Visibility.Visible;
        });
    }

    public void ShowFarmSummary(FarmSession session)
    {
        // Toasts only for ended sessions, and only when farming entitlement and the farm summary
        // setting are both on.
        if (session.EndedAt == null || !MainWindow.FarmEntitled || !_settings.FarmSummary) return;
        AlertToast.Show(Lang.L("cs445", session.Experience, session.Kinah) + " · " + Lang.L("cs446", session.DropCount), "farm");
    }

    void HideSummary()
    {
        SummaryPanel.Visibility = Visibility.Collapsed;
        // Clearing the expiry time and the defeated flag keeps the next Draw from treating the
        // hidden summary as active.
        _summaryUntil = DateTime.MinValue;
        _summaryDefeated = false;
        Draw();
    }

    void SummaryClose_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; HideSummary(); }
    // Detail popups open 8 px past the overlay's right edge, in screen coordinates.
    Point Pos => PointToScreen(new Point(ActualWidth + 8, 0));
    /// <summary>
    /// Resolves the target name against the self player's name and stores the copy back in
    /// _summaryFight. It then asks the service for details near the overlay and falls back to the
    /// local details window if that throws.
    /// </summary>
    async void SummaryDetails_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_service == null || _summaryFight == null) return;
        if (_summaryFight.Target != null) _summaryFight = _summaryFight with{Target=_summaryFight.Target with{Name=ResolveTargetName(_summaryFight.Target,_summaryFight.Players.FirstOrDefault(p=>p.IsSelf)?.Name)}};
        var own = _summaryFight.Players.FirstOrDefault(Mine);
        if (own == null) return;
        try { await _service.PlayerDetail(own.Id, _summaryFight.FightId ?? "current", (int)Pos.X, (int)Pos.Y); }
        catch { FightDetailsWindow.Open(this, _service, ClassIcons, own, _summaryFight.FightId ?? "current", ResolveTargetName(_summaryFight.Target, own.Name) ?? Lang.L("dpsUnknownTarget")); }
    }

    async Task ShareState(DpsState state)
    {
        if (_service == null) return;
        // The record `with` creates a renamed copy for the shared log, so the caller's state keeps
        // its original target name.
        if (state.Target != null) state = state with{Target=state.Target with{Name=ResolveTargetName(state.Target,state.Players.FirstOrDefault(p=>p.IsSelf)?.Name)}};
        await FightLogActions.Share(this,_service,FightLogs.FromState(state),state,OwnServer,FightLogShowNames,FightLogConfirmUpload);
    }

    void AddOwnRow()
    {
        // Own share as a percent clamped to 0–100, or 0 when total damage is 0. Example: 2,500 of
        // 10,000 gives 25, passed as both 25 and 0.25.
        var share = _combat.TotalDamage > 0 ? Math.Clamp(_combat.OwnDamage * 100.0 / _combat.TotalDamage, 0, 100) : 0;
        var name = string.IsNullOrEmpty(_combat.Name) ? Lang.L("cs424") : _combat.Name;
        // Each class covers four consecutive job ids. Ids outside the listed ranges, such as
        // 37–44, give no class name.
        string? cls = _combat.Job switch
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
        AddCombatRow(name, _combat.Dps, share, share / 100, ClassBrush(_combat.Job), true,
            cls,
            null,null,0,null,null,null,null,false);
    }

}
