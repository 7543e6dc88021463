/*
 * Nested helper classes of the overlay window: small predicates and projections over players,
 * fights, targets and row visuals; a self-test helper; and classes that capture state for the
 * per-row mouse and menu handlers. The row handlers share one pattern. They prefer the owner's
 * live _serviceState when its FightId equals the captured fight's. Otherwise they use the captured
 * snapshot. Within that fight they look up the player by Id, falling back to the captured player.
 * Match delegates are cached in fields on first use, and the hover timer and the hovered player id
 * are owner state read and changed here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class OverlayWindow
{
    private sealed partial class CachedLambdas
    {
        internal bool IsWritable(PropertyInfo p)
        {
            return p.CanWrite;
        }

        /// <summary>
        /// Returns a snapshot tuple; width, height and margin are value types read at call time, so
        /// later changes to the icon do not alter the captured values.
        /// </summary>
        internal (Image, double, double, Thickness) CaptureIconLayout(Image icon)
        {
            return (icon, icon.Width, icon.Height, icon.Margin);
        }

        internal void NoOp1()
        {
        }

        /// <summary>
        /// Three decimals with the invariant culture, so the separator is always a dot whatever the
        /// system locale: 1.5 gives "1.500".
        /// </summary>
        internal string FormatF3(double x)
        {
            return x.ToString("F3", CultureInfo.InvariantCulture);
        }

        internal bool IsSelf(DpsPlayer p)
        {
            return p.IsSelf;
        }

        /// <summary>
        /// The local player is kept even with zero damage; other players are kept only when their
        /// damage is positive.
        /// </summary>
        internal bool IsSelfOrDealtDamage(DpsPlayer p)
        {
            return p.IsSelf || p.Damage > 0;
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison on the first item only; any other tag, including
        /// null, passes.
        /// </summary>
        internal bool IsNotCompactHeader((string, string, string) h)
        {
            return h.Item1 != "compact";
        }

        internal void NoOp2()
        {
        }

        internal void NoOp3()
        {
        }

        internal void NoOp4()
        {
        }

        /// <summary>
        /// A border that is Visible but not yet measured has ActualWidth 0 and fails, so only
        /// laid-out borders with non-zero size match.
        /// </summary>
        internal bool IsVisibleWithSize(Border b)
        {
            return b.Visibility == Visibility.Visible && b.ActualWidth > 0.0 && b.ActualHeight > 0.0;
        }

        internal void NoOp5()
        {
        }

        internal bool IsSelf2(DpsPlayer p)
        {
            return p.IsSelf;
        }

        internal bool IsSelf3(DpsPlayer p)
        {
            return p.IsSelf;
        }

        internal bool IsCurrentTarget(DpsTargetRow t)
        {
            return t.Current;
        }

        internal bool IsSelf4(DpsPlayer p)
        {
            return p.IsSelf;
        }

        internal void NoOp6()
        {
        }

        /// <summary>
        /// Matches on localized label text, so the result follows the current Lang.L strings rather
        /// than a fixed key.
        /// </summary>
        internal bool IsPvpWindowScope((string, string, Action) i)
        {
            return i.Item1 == Lang.L("ovScopePvpWindow");
        }

        internal bool IsPvpScope((string, string, Action) i)
        {
            return i.Item1 == Lang.L("ovScopePvp");
        }

        /// <summary>
        /// True only for Uid exactly "row-pvp" or "row-pvp2"; any other value, including null,
        /// gives false.
        /// </summary>
        internal bool IsPvpLabel(TextBlock t)
        {
            string uid = t.Uid;
            bool match;
            if (!(uid == "row-pvp") && !(uid == "row-pvp2"))
            {
                match = false;
            }
            else
            {
                match = true;
            }
            return match;
        }

        internal bool IsDeadMarker(Border b)
        {
            return b.Uid == "row-dead";
        }

        internal bool IsNameLabel(TextBlock t)
        {
            return t.Uid == "row-name";
        }

        internal bool IsDeadMarker2(Border b)
        {
            return b.Uid == "row-dead";
        }

        internal bool HasCs425Text(TextBlock t)
        {
            return t.Text == Lang.L("cs425");
        }

        internal bool IsTrue(bool x)
        {
            return x;
        }

        internal string TextOf(TextBlock t)
        {
            return t.Text;
        }

        /// <summary>
        /// A null Uid counts as not the share label, so such blocks are kept.
        /// </summary>
        internal bool IsNotShareLabel(TextBlock t)
        {
            return t.Uid != "row-share";
        }

        internal string TextOf2(TextBlock t)
        {
            return t.Text;
        }

        internal bool IsNotShareLabel2(TextBlock t)
        {
            return t.Uid != "row-share";
        }

        internal string TextOf3(TextBlock t)
        {
            return t.Text;
        }

        internal bool IsShareLabel(TextBlock t)
        {
            return t.Uid == "row-share";
        }

        internal bool IsFillBar(Border x)
        {
            return x.Uid == "row-fill";
        }

        internal string UidOf(TextBlock x)
        {
            return x.Uid;
        }

        internal long SkillDamage(DpsSkill x)
        {
            return x.Damage;
        }

        internal double FightStart(DpsFight f)
        {
            return f.StartedAt;
        }

        /// <summary>
        /// Negative durations are clamped, e.g. -2.5 becomes 0 and 12.0 stays 12.0.
        /// </summary>
        internal double FightDuration(DpsFight f)
        {
            return Math.Max(0.0, f.DurationSec);
        }

        internal IEnumerable<DpsPlayer> PlayersOf(DpsState s)
        {
            return s.Players;
        }

        internal long PlayerId(DpsPlayer p)
        {
            return p.Id;
        }

        internal long PlayerDamage(DpsPlayer p)
        {
            return p.Damage;
        }

        /// <summary>
        /// A set ContributionDamage wins even when it is 0; Damage is used only when it is null,
        /// e.g. (null, 500) gives 500 and (0, 500) gives 0.
        /// </summary>
        internal long ContributionOrDamage(DpsPlayer p)
        {
            long? contributionDamage = p.ContributionDamage;
            if (!contributionDamage.HasValue)
            {
                return p.Damage;
            }
            return contributionDamage.GetValueOrDefault();
        }

        internal bool IsBossFight(DpsFight f)
        {
            return f.IsBoss;
        }

        internal bool IsBossFight2(DpsFight f)
        {
            return f.IsBoss;
        }

        internal string FightTarget(DpsFight f)
        {
            return f.Target;
        }

        /// <summary>
        /// Null, empty and whitespace-only names are rejected.
        /// </summary>
        internal bool HasText(string n)
        {
            return !string.IsNullOrWhiteSpace(n);
        }

        /// <summary>
        /// Uses type tests, so subclasses of either window type also match; every other window
        /// gives false.
        /// </summary>
        internal bool IsMapOrRecapWindow(Window window)
        {
            bool result;
            if (!(window is MapOverlayWindow) && !(window is DeathRecapWindow))
            {
                result = false;
            }
            else
            {
                result = true;
            }
            return result;
        }
    }

    /// <summary>
    /// checks holds the number of Check calls made, and the first false condition throws with its
    /// message, ending the run.
    /// </summary>
    private sealed class SelfTest
    {
        public int checks;
        public OverlayWindow owner;

        internal void Check(bool condition, string message)
        {
            // The counter is raised before the test, so a failing check is included in the count.
            int count = checks;
            checks = count + 1;
            if (!condition)
            {
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Collects keys of combat rows whose border sits in RowsPanel, either directly or inside a
        /// container that is itself a direct child of RowsPanel, sorted ascending; rows nested
        /// deeper or detached are left out.
        /// </summary>
        internal long[] VisibleRowKeys()
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Order(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(this.owner._combatRows.Values, (OverlayWindow.CombatRowVisual row) => {
                if (!object.ReferenceEquals(row.Border.Parent, this.owner.RowsPanel))
                {
                    FrameworkElement frameworkElement = row.Border.Parent as FrameworkElement;
                    return frameworkElement != null && object.ReferenceEquals(frameworkElement.Parent, this.owner.RowsPanel);
                }
                return true;
            }), (OverlayWindow.CombatRowVisual row) => {
                return row.Key;
            })));
        }

        /// <summary>
        /// Switches service only when it differs from the current one. The poll is awaited before
        /// drawing, and UpdateLayout runs last so measured sizes reflect the drawn rows.
        /// </summary>
        internal async Task RenderWith(DpsService service)
        {
            if (!object.ReferenceEquals(this.owner._service, service))
            {
                this.owner.Use(service);
            }
            await this.owner.PollService();
            this.owner.DrawNow();
            this.owner.UpdateLayout();
        }

        /// <summary>
        /// Waits at most 80 tries of 25 ms, about two seconds, for the id to appear; on timeout it
        /// returns without error. The idle-priority empty invoke lets queued dispatcher work of
        /// higher priority run before the caller continues.
        /// </summary>
        internal async Task WaitForResult(string id)
        {
            for (int attempt = 0; attempt < 80 && !this.owner._resultNotified.Contains(id); attempt++)
            {
                await Task.Delay(25);
            }
            await this.owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        }
    }

    private sealed class DetailFetch
    {
        public DpsService service;
        public DpsState fight;

        /// <summary>
        /// Any exception from the request becomes a null detail paired with the player's Id, so
        /// callers always get a tuple instead of an exception.
        /// </summary>
        internal async Task<(long, DpsPlayerDetail?)> FetchDetail(DpsPlayer player)
        {
            try
            {
                long id = player.Id;
                DpsPlayerDetail detail = await this.service.Player(player.Id, this.fight.FightId);
                return (id, detail);
            }
            catch
            {
                return (player.Id, null);
            }
        }
    }

    private sealed class FightingTarget
    {
        public DpsState fighting;

        /// <summary>
        /// Both value and presence are checked: with TargetId null nothing matches, not even a row
        /// with Id 0, although GetValueOrDefault gives 0.
        /// </summary>
        internal bool IsFightingTarget(DpsTargetRow t)
        {
            long rowId = t.Id;
            long? targetId = this.fighting.TargetId;
            return rowId == targetId.GetValueOrDefault() && targetId.HasValue;
        }
    }

    private sealed class WindowHandles
    {
        public nint hwnd;
        public OverlayWindow owner;
        public bool lootReset;

        /// <summary>
        /// Sends a message to hwnd with the point converted by byf as the last parameter and
        /// returns the raw result.
        /// </summary>
        internal nint HitTest(Point p)
        {
            return NativeApi.SendMessage(hwnd, 132, nint.Zero, OverlayWindow.byf(p));
        }

        /// <summary>
        /// Reference comparison between the given border and byh of child i; i must be within
        /// RowsPanel.Children or the indexer throws.
        /// </summary>
        internal bool IsRowAt(Border row, int i)
        {
            return object.ReferenceEquals(row, OverlayWindow.byh(this.owner.RowsPanel.Children[i]));
        }

        /// <summary>
        /// True only for own rows whose border is currently a direct child of RowsPanel.
        /// </summary>
        internal bool IsOwnRowShown(OverlayWindow.CombatRowVisual row)
        {
            return row.IsOwn && this.owner.RowsPanel.Children.Contains(row.Border);
        }

        internal void MarkLootReset()
        {
            this.lootReset = true;
        }
    }

    private sealed class DummyMatch
    {
        public string dummyName;
        public OverlayWindow owner;

        /// <summary>
        /// Empty words are rejected because Contains with an empty string matches any name;
        /// matching ignores case.
        /// </summary>
        internal bool HasWord(string w)
        {
            return w.Length > 0 && this.dummyName.Contains(w, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The owner's LootPrice delegate takes precedence; FarmSession.ValueOf is used only when
        /// it is null.
        /// </summary>
        internal long PriceOf(int id)
        {
            return (this.owner.LootPrice ?? FarmSession.ValueOf).Invoke(id);
        }
    }

    private sealed class MetricRanking
    {
        public DpsPlayer ownRow;
        public string metric;
        public OverlayWindow.DummyMatch dummy;

        /// <summary>
        /// Players for whom Mine is false are always ranked; for the others only the exact ownRow
        /// instance is kept, so another object for the same player is excluded.
        /// </summary>
        internal bool IsRanked(DpsPlayer p)
        {
            return !this.dummy.owner.Mine(p) || object.ReferenceEquals(p, this.ownRow);
        }

        internal double MetricOf(DpsPlayer p)
        {
            return OverlayPresentation.MetricValue(p, this.metric);
        }

        /// <summary>
        /// Only the exact string "damage" switches to contribution damage, falling back to raw
        /// damage when that is null; every other metric goes through MetricValue.
        /// </summary>
        internal double RankValue(DpsPlayer p)
        {
            if (!(this.metric == "damage"))
            {
                return this.MetricOf(p);
            }
            long? contributionDamage = p.ContributionDamage;
            return contributionDamage.HasValue ? contributionDamage.GetValueOrDefault() : p.Damage;
        }
    }

    /// <summary>
    /// Captures the fight snapshot, player, meter settings and border that a row was built from;
    /// the three match delegates start null and are filled on first use.
    /// </summary>
    private sealed class RowHandlers
    {
        public OverlayWindow owner;

        public DpsState fight;

        public DpsPlayer player;

        public MeterSettings m;

        public Border border;

        public Func<DpsPlayer, bool> clickMatch;

        public Func<DpsPlayer, bool> copyMatch;

        public Func<DpsPlayer, bool> detailsMatch;

        /// <summary>
        /// Marks the event handled before raising PvpRequested; with no subscribers nothing else
        /// happens.
        /// </summary>
        internal void OnPvpClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            this.owner.PvpRequested?.Invoke();
        }

        internal bool MatchesPlayer(DpsPlayer p)
        {
            return p.Id == this.player.Id;
        }

        internal void OnMouseEnter(object sender, MouseEventArgs e)
        {
            this.owner.ShowPlayerHover(this.player.Id, this.border, this.fight);
        }

        /// <summary>
        /// Acts only while the hover still belongs to this player. Stop then Start restarts the
        /// timer's full interval, so the hover hides one interval after the last leave.
        /// </summary>
        internal void OnMouseLeave(object sender, MouseEventArgs e)
        {
            long? hoverPlayer = this.owner._hoverPlayer;
            long id = this.player.Id;
            if (hoverPlayer.GetValueOrDefault() == id && hoverPlayer.HasValue)
            {
                this.owner._hoverHide.Stop();
                this.owner._hoverHide.Start();
            }
        }

        /// <summary>
        /// Uses the live state only when its FightId equals the snapshot's, then that state's entry
        /// for this player so the copied numbers are current, falling back to the captured player.
        /// </summary>
        internal void OnCopyLine(object sender, RoutedEventArgs e)
        {
            DpsState fight;
            DpsState serviceState = this.owner._serviceState;
            fight = ((serviceState != null && serviceState.FightId == this.fight.FightId) ? serviceState : this.fight);
            DpsPlayer dpsPlayer = fight.Players.FirstOrDefault(copyMatch ?? (copyMatch = new Func<DpsPlayer, bool>(MatchesPlayer2))) ?? player;
            string[] lines = new string[1] { owner.ChatLine(dpsPlayer, fight) };
            OverlayWindow.CopyChat(lines);
        }

        internal bool MatchesPlayer2(DpsPlayer p)
        {
            return p.Id == this.player.Id;
        }

        /// <summary>
        /// Produces one chat line per player, in the resolved fight's Players order.
        /// </summary>
        internal void OnCopyAll(object sender, RoutedEventArgs e)
        {
            mo copy = new mo();
            copy.glx = this;
            DpsState serviceState = this.owner._serviceState;
            copy.latestFight = ((serviceState != null && serviceState.FightId == this.fight.FightId) ? serviceState : this.fight);
            OverlayWindow.CopyChat(System.Linq.Enumerable.Select(copy.latestFight.Players, new Func<DpsPlayer, string>(copy.gly)));
        }

        /// <summary>
        /// Returns early without a service. The new-window path passes a copy of the player with a
        /// normalized class name, and "current" when the fight has no id. Failures of the inline
        /// path are swallowed, and being async void, nothing is reported to the caller.
        /// </summary>
        internal async void OnOpenDetails(object sender, RoutedEventArgs e)
        {
            if (this.owner._service == null)
            {
                return;
            }
            DpsState serviceState = this.owner._serviceState;
            DpsState current = ((serviceState != null && serviceState.FightId == this.fight.FightId) ? serviceState : this.fight);
            DpsPlayer dpsPlayer = current.Players.FirstOrDefault(detailsMatch ?? (detailsMatch = (DpsPlayer p) => p.Id == this.player.Id)) ?? this.player;
            if (FightDetailsRouting.UsesNewWindow(this.owner._settings.Meter.DetailsView))
            {
                FightDetailsWindow.Open(this.owner, this.owner._service, this.owner.ClassIcons, dpsPlayer with
                {
                    ClassName = DpsTab.NormalizeClass(dpsPlayer.ClassId, dpsPlayer.ClassName)
                }, current.FightId ?? "current", this.owner.ResolveTargetName(current.Target, dpsPlayer.Name));
                return;
            }
            try
            {
                // The mouse position is converted to screen coordinates and truncated to integers.
                Point point = this.owner.PointToScreen(Mouse.GetPosition(this.owner));
                await this.owner.OpenPlayerDetail(this.player.Id, (int)point.X, (int)point.Y, current.FightId ?? "current");
            }
            catch
            {
            }
        }

        internal bool MatchesPlayer3(DpsPlayer p)
        {
            return p.Id == this.player.Id;
        }

        internal void OnShare(object sender, RoutedEventArgs e)
        {
            DpsState fight;
            DpsState serviceState = this.owner._serviceState;
            fight = ((serviceState != null && serviceState.FightId == this.fight.FightId) ? serviceState : this.fight);
            this.owner.ShareState(fight);
        }

        /// <summary>
        /// Blank names do nothing; otherwise the armory search address with the escaped name is
        /// opened through the shell.
        /// </summary>
        internal void OnOpenArmory(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(this.player.Name))
            {
                Process.Start(new ProcessStartInfo(MainWindow.SiteBase + "/armory/?q=" + Uri.EscapeDataString(this.player.Name))
                {
                    UseShellExecute = true
                });
            }
        }
    }

    private sealed class RowClick
    {
        public DpsService service;

        public RowHandlers row;

        /// <summary>
        /// Marks the click handled even when it is then ignored. It needs both the ClickDetails
        /// setting and an accepted click count.
        /// </summary>
        internal async void OnRowClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (!this.row.owner._settings.Meter.ClickDetails || !OverlayWindow.ShouldOpenRowDetails(e.ClickCount))
            {
                return;
            }
            this.row.owner.HidePlayerHover();
            DpsState current = this.row.fight;
            // Unlike the menu handlers, a null fight is tolerated: current stays null, the lookup
            // is skipped and the id becomes "current".
            if (this.row.fight != null)
            {
                DpsState serviceState = this.row.owner._serviceState;
                if (serviceState != null && serviceState.FightId == this.row.fight.FightId)
                {
                    current = serviceState;
                }
            }
            DpsPlayer dpsPlayer = current?.Players.FirstOrDefault(this.row.clickMatch ?? (this.row.clickMatch = (DpsPlayer p) => p.Id == this.row.player.Id)) ?? this.row.player;
            // The screen point is the window's top-left corner, not the mouse position.
            Point point = this.row.owner.PointToScreen(new Point(0.0, 0.0));
            if (FightDetailsRouting.UsesNewWindow(this.row.m.DetailsView))
            {
                // Falls back to the service captured in this click object when the owner has none.
                FightDetailsWindow.Open(this.row.owner, this.row.owner._service ?? this.service, this.row.owner.ClassIcons, dpsPlayer, current?.FightId ?? "current", this.row.owner.ResolveTargetName(current?.Target, dpsPlayer.Name));
                return;
            }
            await this.row.owner.OpenPlayerDetail(dpsPlayer.Id, (int)point.X, (int)point.Y, current?.FightId ?? "current");
        }
    }

    private sealed partial class PlayerClick
    {
        /// <summary>
        /// The id the two predicates compare against; both give the same result for any player.
        /// </summary>
        public long id;

        public RowClick click;

        public Func<DpsPlayer, bool> firstMatch;

        public Func<DpsPlayer, bool> secondMatch;

        internal bool HasId(DpsPlayer p)
        {
            return p.Id == this.id;
        }

        internal bool HasId2(DpsPlayer p)
        {
            return p.Id == this.id;
        }
    }
}
