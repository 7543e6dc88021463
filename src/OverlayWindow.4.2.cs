/*
 * Builds and refreshes the per-player rows of the overlay's combat meter. AddCombatRow keeps row
 * visuals in _combatRows by row id and updates a cached row in place while its layout signature is
 * unchanged; otherwise it builds a fresh row. It then decorates the name with combat power or a
 * fight-score chip, marks low contributors, wires input handlers on new rows only, and appends the
 * row to RowsPanel, nested with a post-fight stats line when enabled. UpdateOverlayScore stores
 * async scores in _rowFightScores for the next Draw, and the hover handlers share _hoverPlayer,
 * _hoverFight and _hoverAnchor with Draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using AionDropTracker.Services;
using static AionDropTracker.Services.Lang;

namespace AionDropTracker;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Adds one meter row to RowsPanel, reusing or creating its visual; the optional arguments
    /// enable healing columns, hover, menus, details and stats.
    /// </summary>
    private void AddCombatRow(string nickname, double damagePerSecond, double? share,
        double portion, Brush colour, bool own, string? className,
        long? playerId = null, string? classAsset = null, long damage = 0, DpsPlayer? player = null, DpsState? fight = null, double? groupShare = null)
    {
        var meter = _settings.Meter;
        // A player's Id wins; rows without one share a fixed key, long.MinValue for the own row
        // and long.MinValue + 1 for others lacking playerId, so such rows overwrite each other's
        // cache slot.
        long rowId = player?.Id ?? (own ? long.MinValue : playerId ?? long.MinValue + 1);
        // Signature of everything that shapes the row's structure; a change to any part, including
        // whether the player has any healing, forces a rebuild instead of an in-place update.
        var layout = string.Join("|", nickname, className, classAsset, own, colour.ToString(),
            meter.ShowClassIcon, meter.ShowDamage, meter.ShortNumbers, meter.ShowDps,
            meter.ShowShare, meter.ShowFightScore, meter.RowHeight, meter.Width,
            _settings.ShowHealerHps, _settings.ShowTotalHealing, player?.HealTotal > 0 || player?.Hps > 0);
        Grid? content;
        Border border;
        bool created = false;
        // Reuse path: only texts and the fill bar are refreshed, so the existing border keeps its
        // handlers and menu.
        if (_combatRows.TryGetValue(rowId, out var visual) && visual.Layout == layout)
        {
            border = visual.Border;
            visual.Name.Text = nickname;
            if (visual.Damage is not null) visual.Damage.Text = MeterNumber(meter, damage);
            if (visual.Dps is not null) visual.Dps.Text = L("dpsPerSecond", MeterNumber(meter, (long)damagePerSecond));
            if (visual.Share is not null) visual.Share.Text = (share is { } value ? value.ToString("0.0", Lang.Culture) + "%" : "—");
            content = visual.Border.Child as Grid;
            if (content is not null)
                foreach (var text in content.Children.OfType<TextBlock>())
                {
                    // Healing texts are found by Uid because the cached visual has no fields for
                    // them.
                    if (text.Uid == "row-hps") text.Text = ShortHeal((long?)player?.Hps ?? 0);
                    if (text.Uid == "row-healing") text.Text = ShortHeal(player?.HealTotal ?? 0);
                }
            // Fill spans the meter width minus 2; with Width 300 and portion 0.5 it is 149, and
            // portion is clamped so 1.3 gives 298.
            visual.Fill.Width = (meter.Width - 2) * Math.Clamp(portion, 0, 1);
            if (visual.Border.Child is Grid hydratedGrid) FitRowName(hydratedGrid, visual.Name, meter.Width);
        }
        else
        {
            // Marks a fresh border so event handlers below are attached once, not on every
            // refresh.
            created = true;
            border = CombatRow(meter, nickname, damagePerSecond, share ?? 0, portion,
                damage, colour, own, ClassIcons?.ClassOf(className, classAsset), player?.Hps, player?.HealTotal,
                _settings.ShowHealerHps, _settings.ShowTotalHealing);
            content = border.Child as Grid;
            // A row without a row-fill border is never cached, so it is rebuilt on every call.
            var fill = content?.Children.OfType<Border>().FirstOrDefault(x => x.Uid == "row-fill");
            if (fill is not null)
            {
                // Caps the cache at 50 rows by dropping the first key in enumeration order,
                // together with its hover fight.
                if (_combatRows.Count >= 50)
                {
                    var stale = _combatRows.Keys.First();
                    _combatRows.Remove(stale);
                    _hoverRowFights.Remove(stale);
                }
                // ToDictionary throws on duplicate Uids, and the indexer requires a row-name block
                // to exist.
                var texts = content!.Children.OfType<TextBlock>().ToDictionary(x => x.Uid, StringComparer.Ordinal);
                _combatRows[rowId] = new CombatRowVisual(border, fill, texts["row-name"],
                    texts.GetValueOrDefault("row-damage"), texts.GetValueOrDefault("row-dps"),
                    texts.GetValueOrDefault("row-share"), texts.GetValueOrDefault("row-score"), own, rowId, layout);
                // CombatRow received share ?? 0, so an unknown share is reset to a dash here.
                if (texts.GetValueOrDefault("row-share") is { } createdShare && share is null) createdShare.Text = "—";
            }
        }
        // The own row prefers the separately seen combat power; other rows use the player's Cp.
        long? hydrationCp = own && OwnCombatPowerInfo is { Value: { } seen } ? seen : player?.Cp;
        // Only cached rows get the CP decoration, since it is applied through the stored name
        // block.
        if (hydrationCp is { } updatedCp
            && _settings.ShowPartyCp && _combatRows.TryGetValue(rowId, out var hydratedRow))
            ApplyPlayerName(hydratedRow.Name, nickname, updatedCp, rowColumn: true);
        // Remembers which fight each player row belongs to for hover lookups.
        if (player is not null && fight is not null) _hoverRowFights[player.Id] = fight;
        // Keeps the hovered fight current when this border is still the hover anchor.
        if (_hoverPlayer == player?.Id && ReferenceEquals(_hoverAnchor, border)) _hoverFight = fight;
        // A score chip is shown only for the own row without CP; when no real score exists and
        // preview is on, a fixed sample score is shown.
        if (own && player?.Cp is null && meter.ShowFightScore
            && _rowFightScores.TryGetValue(rowId, out var fightScore)
            && _combatRows.TryGetValue(rowId, out var scoredRow))
            ApplyScoreName(scoredRow.Name, nickname, fightScore);
        else if (own && player?.Cp is null && meter.ShowFightScore
                 && _previewScore
                 && _combatRows.TryGetValue(rowId, out var previewRow))
            ApplyScoreName(previewRow.Name, nickname, new FightScore(82, 24, "purple"));
        // Example: LostPct 30 and boss HP 65 means 35 lost, so a non-own row with share 4 under a
        // threshold of 5 is highlighted; group share is used when share is null.
        bool lowContribution = _settings.LowContributionHighlight
            && !own
            && fight is { Active: true, Target: { IsBoss: true } target }
            && target.HpPct is { } hp
            && 100 - hp >= _settings.LowContributionAfterLostPct
            && (share ?? groupShare) is { } displayedShare
            && displayedShare < _settings.LowContributionPct;
        bool statsOverlayVisible = fight is { Active: true } || _fightEndedAt is not null;
        border.BorderBrush = lowContribution ? OverlayBrush("#A6FB7185") : Brushes.Transparent;
        // Post-fight or active-fight rows drop the default 1-pixel border.
        border.BorderThickness = lowContribution ? new Thickness(1.5) : statsOverlayVisible ? new Thickness(0) : new Thickness(1);
        // With click details, a double click opens the details flyout; otherwise rows with only a
        // playerId open the armory on any left click.
        if (created && player is not null && meter.ClickDetails && _service is { } service)
        {
            border.Cursor = System.Windows.Input.Cursors.Hand;
            border.MouseLeftButtonDown += (_, e) =>
            {
                if (ShouldOpenRowDetails(e.ClickCount))
                    DetailsFlyout.Show(this, service, fight, player);
            };
        }
        else if (created && playerId is not null)
            border.MouseLeftButtonDown += (_, _) =>
                Services.PlayerArmoryWindow.Open(playerId.Value, this);
        if (created && player is not null)
        {
            // Re-entering the already hovered player returns early to avoid a redundant Draw.
            border.MouseEnter += (_, _) =>
            {
                if (_hoverPlayer == player.Id) return;
                _hoverPlayer = player.Id;
                _hoverFight = fight;
                _hoverAnchor = border;
                Draw();
            };
            border.MouseLeave += (_, _) =>
            {
                // Clears hover only if this border is still the anchor, so leaving an old row
                // after entering a new one keeps the new hover.
                if (_hoverAnchor == border)
                {
                    _hoverPlayer = null;
                    _hoverFight = null;
                    _hoverAnchor = null;
                    Draw();
                }
            };
        }
        // Right-click a player row → copy summaries, details, armory.
        if (created && player is not null && fight is not null)
        {
            // Menu handlers capture this call's fight and player, since the menu is built only
            // when the row is created.
            var menu = new ContextMenu();
            var copyPlayer = new MenuItem { Header = L("chatCopyPlayer") };
            copyPlayer.Click += (_, _) => CopyContextSummary(fight, [player], includeNickname: true);
            var copyGroup = new MenuItem { Header = L("chatCopyGroup") };
            copyGroup.Click += (_, _) => CopyContextSummary(fight, Group(player), includeNicknames: true);
            var details = new MenuItem { Header = L("chatDetails") };
            details.Click += (_, _) => { if (_service is not null) DetailsFlyout.Show(this, _service, fight, player); };
            var flow = new MenuItem { Header = L("flShare") };
            flow.Click += (_, _) => ShowFlow(player, fight);
            var armory = new MenuItem { Header = L("dpsArmory") };
            armory.Click += (_, _) => PlayerArmoryWindow.Open(player.Id, this);
            menu.Items.Add(copyPlayer);
            menu.Items.Add(copyGroup);
            menu.Items.Add(new Separator());
            menu.Items.Add(details);
            menu.Items.Add(flow);
            menu.Items.Add(new Separator());
            menu.Items.Add(armory);
            border.ContextMenu = menu;
        }
        // Stats appear after the fight ends or once an end time is recorded, and only for the own
        // row when PostStatsOnlyMe is set.
        bool showStats = player is not null && fight is not null
            && _settings.Meter.PostFightStats
            && (!fight.Active || _fightEndedAt is not null)
            && (!_settings.Meter.PostStatsOnlyMe || own);
        // Details are looked up per fight id and player id pair; a missing fight id gives no
        // stats.
        DpsPlayerDetail? detail = player is not null && fight?.FightId is { } fightIdForStats
            ? _postFightDetails.GetValueOrDefault((fightIdForStats, player.Id))
            : null;
        if (player is not null && showStats && detail is { })
        {
            // A row may still belong to a panel; always detach before nesting.
            (border.Parent as Panel)?.Children.Remove(border);
            // The row and its stats line are added to RowsPanel as one stack.
            var rowStack = new StackPanel();
            rowStack.Children.Add(border);
            if (showStats && detail is not null)
            {
                var item = detail;
                var labels = new List<string>();
                void Rate(string key, double? value)
                {
                    // Rates are shown as whole percentages, so 0.237 appears as 24%.
                    if (value is { } rate) labels.Add($"{L(key)} {rate:P0}");
                }
                if (_settings.Meter.PostStatsFrontBack)
                {
                    Rate("ovStatFront", item.FrontRate);
                    Rate("ovStatBack", item.BackRate);
                }
                if (_settings.Meter.PostStatsPower)
                    Rate("ovStatPower", item.DoubleRate);
                if (_settings.Meter.PostStatsPerfect)
                    Rate("ovStatPerfect", item.PerfectRate);
                if (_settings.Meter.PostStatsCrit)
                    Rate("ovStatCrit", item.CritRate);
                if (_settings.Meter.PostStatsParry)
                    Rate("ovStatParry", item.ParryRate);
                // No stats line is added when every enabled rate is missing.
                if (labels.Count > 0)
                {
                    rowStack.Children.Add(new TextBlock
                    {
                        Text = string.Join(" · ", labels),
                        Foreground = OverlayBrush("#AFC0E8"),
                        FontSize = 9.5,
                        Margin = new Thickness(24, 0, 8, 4),
                        TextWrapping = TextWrapping.Wrap,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                }
            }
            RowsPanel.Children.Add(rowStack);
            // Returns so the border is not also added directly to RowsPanel.
            return;
        }
        (border.Parent as Panel)?.Children.Remove(border);
        // Detaching first prevents an error when the reused border still has a parent.
        RowsPanel.Children.Add(border);
    }

    /// <summary>
    /// Fetches a cached score and drops it if the fight changed, scores were turned off, or the
    /// window unloaded while awaiting.
    /// </summary>
    private async Task UpdateOverlayScore(string fightId, string? boss, DpsPlayer player)
    {
        var score = await FightInsights.CachedScore(boss, DpsTab.NormalizeClass(player.ClassId, player.ClassName), player.Dps);
        if (score is null || _serviceState?.FightId != fightId || !_settings.Meter.ShowFightScore || !IsLoaded) return;
        // The store and redraw run on the UI thread, where AddCombatRow later reads
        // _rowFightScores.
        await Dispatcher.InvokeAsync(() => { _rowFightScores[player.Id] = score; Draw(); });
    }

    /// <summary>
    /// Rebuilds the name as nickname, optional padding, CP icon and CP text, ellipsising the
    /// nickname to fit MaxWidth.
    /// </summary>
    private void ApplyPlayerName(TextBlock name, string nickname, long cp, bool rowColumn = false)
    {
        name.Inlines.Clear();
        double dip = VisualTreeHelper.GetDpi(name).PixelsPerDip;
        var face = new Typeface(name.FontFamily, name.FontStyle, name.FontWeight, name.FontStretch);
        double Width(string text, double size) => new FormattedText(text, Lang.Culture, FlowDirection.LeftToRight,
            face, size, Brushes.White, dip).WidthIncludingTrailingWhitespace;
        string segment = ShortCombatPower(cp);
        double cpSize = Math.Max(9, name.FontSize - 1);
        // Reserve the icon and CP text inside the existing column before ellipsising the nickname.
        double decorations = 16 + Width(segment, cpSize) + 2;
        // Without a finite positive MaxWidth the nickname is never shortened.
        double available = double.IsFinite(name.MaxWidth) && name.MaxWidth > 0
            ? name.MaxWidth - decorations : double.PositiveInfinity;
        string prefix = nickname + " ";
        double prefixWidth = Width(prefix, name.FontSize);
        if (prefixWidth > available)
        {
            int count = nickname.Length;
            while (count > 1 && Width(nickname[..count] + "… ", name.FontSize) > available) count--;
            prefix = nickname[..count] + "… ";
            prefixWidth = Width(prefix, name.FontSize);
        }
        name.Inlines.Add(new Run(prefix));
        // Player rows align CP in one shared column.
        if (rowColumn)
        {
            // The shared column only grows, tracking the widest prefix seen; with column 80 and
            // prefix 60 the pad is 20, capped by the available width.
            _rowCpColumn = Math.Max(_rowCpColumn, prefixWidth);
            double pad = Math.Min(_rowCpColumn, available) - prefixWidth;
            if (pad > 0) name.Inlines.Add(new InlineUIContainer(new Border { Width = pad, Height = 1 }));
        }
        // The icon is skipped when it cannot be loaded, leaving just the CP text.
        if (EventIcons.Get("CombatPower", "ev") is { } icon)
            name.Inlines.Add(new InlineUIContainer(new System.Windows.Controls.Image
            {
                Source = icon, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center
            }));
        name.Inlines.Add(new Run(segment) { Foreground = OverlayBrush("#A4B8CC"), FontSize = cpSize });
    }

    /// <summary>
    /// Always false, whatever the arguments.
    /// </summary>
    internal static bool StartsCompact(bool compactStripEnabled, bool? lastCompactMode)
        => false;

    /// <summary>
    /// The cast truncates, so 67.8 shows as 67; no value shows a dash.
    /// </summary>
    private string CompactHpLabel(double? hpPct)
        => hpPct is { } hp ? L("compactPercent", (long)hp) : "—";

    /// <summary>
    /// Replaces the name with the nickname and a percentile chip tinted by tier, using a fixed
    /// purple when the tier has no colour.
    /// </summary>
    private void ApplyScoreName(TextBlock name, string nickname, FightScore score)
    {
        name.Inlines.Clear();
        string? tone = FightInsights.TierColor(score.Tier);
        name.Inlines.Add(new Run(nickname + " ") { Foreground = name.Foreground });
        var chipColour = tone is null
            ? (Color)ColorConverter.ConvertFromString("#FFB58BFF")
            : (Color)ColorConverter.ConvertFromString(tone);
        // The same colour is used at alpha 45 for the fill, 150 for the outline and full for the
        // text.
        name.Inlines.Add(new InlineUIContainer(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(45, chipColour.R, chipColour.G, chipColour.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(150, chipColour.R, chipColour.G, chipColour.B)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = score.Percentile.ToString(), Foreground = new SolidColorBrush(chipColour),
                FontSize = 9.5, FontWeight = FontWeights.Bold
            }
        }));
        // Tooltip gives the percentile together with the sample count.
        name.ToolTip = L("fightScoreLabel", score.Percentile, score.Samples);
    }

    /// <summary>
    /// Only an exact double click opens details; single and triple clicks do not.
    /// </summary>
    internal static bool ShouldOpenRowDetails(int clickCount)
        => clickCount == 2;
}
