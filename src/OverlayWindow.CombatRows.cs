using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using AionDropTracker.Services;
namespace AionDropTracker
{
    public partial class OverlayWindow
    {
        private void AddCombatRow(string nickname, double damagePerSecond, double? share, double portion, Brush colour, bool own, string className, long? playerId = null, string? classAsset = null, long damage = 0, DpsPlayer? player = null, DpsState? fight = null, double? groupShare = null, (string Text, string Text2, bool Fr)? pvp = null, bool count = false)
        {
            var m = _settings.Meter;
            _obsRows.Add(new(
                nickname,
                pvp?.Text2 ?? (m.ShowDps ? RateText(m, damagePerSecond, count) : ""),
                pvp?.Text ?? (m.ShowDamage ? MeterNumber(m, damage) : ""),
                m.ShowShare ? (share is { } obsShare ? obsShare.ToString("0.0", Lang.Culture) + "%" : "—") : "",
                Math.Clamp(portion, 0, 1),
                colour is SolidColorBrush s ? $"#{s.Color.R:X2}{s.Color.G:X2}{s.Color.B:X2}" : "#7A8299",
                own));
            // Rows without a player share fixed keys: the own row uses long.MinValue, and any
            // other row without playerId uses long.MinValue + 1. Two such rows therefore collide
            // on one cached visual.
            var id = player?.Id ?? (own ? long.MinValue : playerId ?? long.MinValue + 1);
            var showDead = m.ShowDeathMark && player?.IsDead == true;
            var healKey = m.HealScope == "healers" ? DpsTab.ClassKey(className) : null;
            var showHps = _settings.ShowHealerHps && OverlayPresentation.ShowsHeal(
                m.HealScope, own, healKey, player?.Hps ?? 0, player?.HealTotal ?? 0, m.HealPositiveOnly);
            var showHeal = _settings.ShowTotalHealing && OverlayPresentation.ShowsHeal(
                m.HealScope, own, healKey, player?.HealTotal ?? 0, player?.Hps ?? 0, m.HealPositiveOnly);
            // Everything that changes a row's structure goes into this key. A changed key rebuilds
            // the row instead of updating it in place, so a new structural setting must be added
            // here or existing rows keep their old layout.
            var layout = string.Join("|", pvp is { } l ? "pvp" + l.Fr : "", showDead, nickname, className, classAsset, own, colour.ToString(),
                m.ShowClassIcon, m.ShowDamage, m.ShortNumbers, m.ShowDps, m.ShowShare, m.ShowFightScore,
                m.RowHeight, m.Width, showHps, showHeal, m.MetricMode, m.HealColor);
            bool created;
            Border border;
            if (_combatRows.TryGetValue(id, out var visual) && visual.Layout == layout)
            {
                created = false;
                border = visual.Border;
                visual.Name.Text = nickname;
                if (visual.Damage is not null) visual.Damage.Text = MeterNumber(m, damage);
                if (visual.Dps is not null) visual.Dps.Text = RateText(m, damagePerSecond, count);
                if (visual.Share is not null) visual.Share.Text = share is { } shareValue ? shareValue.ToString("0.0", Lang.Culture) + "%" : "—";
                if (visual.Border.Child is Grid visualGrid)
                    foreach (var item in visualGrid.Children.OfType<TextBlock>())
                    {
                        if (item.Uid == "row-hps") item.Text = ShortNumber((long)(player?.Hps ?? 0));
                        if (item.Uid == "row-healing") item.Text = ShortNumber(player?.HealTotal ?? 0);
                        if (item.Uid == "row-pvp" && pvp is { } pvpText) item.Text = pvpText.Text;
                        if (item.Uid == "row-pvp2" && pvp is { } pvpText2) item.Text = pvpText2.Text2;
                    }
                // The fill spans the inner width. For example, Width 300 and portion 0.5 give a
                // fill of 149.
                visual.Fill.Width = (m.Width - 2) * Math.Clamp(portion, 0, 1);
                if (visual.Border.Child is Grid visualLayout)
                    FitRowName(visualLayout, visual.Name, m.Width);
            }
            else
            {
                created = true;
                border = CombatRow(m, nickname, damagePerSecond, share ?? 0, portion, damage, colour, own, ClassIcons?.ClassOf(className, classAsset), player?.Hps, player?.HealTotal, showHps, showHeal, pvp, showDead, count);
                if (border.Child is Grid grid && grid.Children.OfType<Border>().FirstOrDefault(x => x.Uid == "row-fill") is { } fill)
                {
                    // The cache holds at most 50 rows. The first enumerated key is evicted along
                    // with its hover fight.
                    if (_combatRows.Count >= 50)
                    {
                        var stale = _combatRows.Keys.First();
                        _combatRows.Remove(stale); _hoverRowFights.Remove(stale);
                    }
                    // Each TextBlock in the row grid needs a distinct Uid, or ToDictionary throws.
                    // The row-name block is required by the indexer below.
                    var parts = grid.Children.OfType<TextBlock>().ToDictionary(x => x.Uid, StringComparer.Ordinal);
                    _combatRows[id] = new(border, fill, parts["row-name"], parts.GetValueOrDefault("row-damage"), parts.GetValueOrDefault("row-dps"), parts.GetValueOrDefault("row-share"), parts.GetValueOrDefault("row-score"), own, id, layout);
                    // CombatRow received share ?? 0, so a missing share is replaced by a dash
                    // here.
                    if (parts.GetValueOrDefault("row-share") is { } missingShare && share is null) missingShare.Text = "—";
                }
            }
            // Own combat power from OwnCombatPowerInfo takes precedence over the player's Cp.
            long? combatPowerValue = (own ? OwnCombatPowerInfo.Value : null) ?? player?.Cp;
            if (combatPowerValue is { } combatPower && _settings.ShowPartyCp && _combatRows.TryGetValue(id, out var cpVisual))
                ApplyPlayerName(cpVisual.Name, nickname, combatPower, true);
            if (player is not null && fight is not null)
                _hoverRowFights[player.Id] = fight;
            // This keeps the open hover popup bound to the fight of the row it is anchored on.
            if (_hoverPlayer == player?.Id && ReferenceEquals(_hoverAnchor, border))
                _hoverFight = fight;
            // The score badge replaces the name only on the own row when the player has no Cp. The
            // preview shows a fixed sample score.
            if (own && !(player?.Cp is not null) && m.ShowFightScore &&
                _rowFightScores.TryGetValue(id, out var score) && _combatRows.TryGetValue(id, out var scoreVisual))
                ApplyScoreName(scoreVisual.Name, nickname, score);
            else if (own && !(player?.Cp is not null) && m.ShowFightScore && _previewScore && _combatRows.TryGetValue(id, out var previewVisual))
                ApplyScoreName(previewVisual.Name, nickname, new(82, 24, "purple"));
            // Only other players in an active boss fight with a known boss HP qualify. For
            // example, HpPct 70 means 30 lost, which passes a 25 threshold. The row share is used,
            // falling back to groupShare.
            var highlight = _settings.LowContributionHighlight && !own && fight?.Active == true &&
                fight.Target is { IsBoss: true, HpPct: { } contributionBossHp } &&
                100 - contributionBossHp >= _settings.LowContributionAfterLostPct &&
                (((share ?? groupShare) is { } rowShare && rowShare < _settings.LowContributionPct));
            var results = (fight?.Active == true || _fightEndedAt is not null);
            border.BorderBrush = highlight ? OverlayBrush("#A6FB7185") : Brushes.Transparent;
            // A highlight gives 1.5, results mode gives 0, and otherwise the border is 1.
            border.BorderThickness = highlight ? new Thickness(1.5) : results ? new Thickness(0) : new Thickness(1);
            // Handlers and the menu are attached only when the row is newly built. Reused rows
            // would otherwise stack duplicate handlers on every redraw.
            if (created && pvp is not null)
            {
                border.Cursor = Cursors.Hand;
            }
            else if (created && player is not null && m.ClickDetails && _service is { } service)
            {
                border.Cursor = Cursors.Hand;
                // Only a double click or the right button opens details; a single left click does
                // nothing.
                border.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2 || e.ChangedButton == MouseButton.Right) ShowPlayerDetail(player, fight); };
            }
            else if (created && playerId is { } armoryId)
            {
                border.MouseLeftButtonDown += (_, _) => Open(_settings.ArmoryUrl, armoryId.ToString(), player?.Name ?? nickname);
            }
            if (created && player is not null)
            {
                border.MouseEnter += (_, _) => Hover(player, anchor: border, force: false, fight);
                border.MouseLeave += (_, _) => ScheduleHoverHide(border);
            }
            if (created && player is not null && fight is not null)
            {
                var menu = new ContextMenu();
                var copyPlayer = new MenuItem { Header = Lang.L("chatCopyPlayer") };
                copyPlayer.Click += (_, _) => CopyMetric(player, false);
                var copyGroup = new MenuItem { Header = Lang.L("chatCopyGroup") };
                copyGroup.Click += (_, _) => CopyMetric(player, true);
                var details = new MenuItem { Header = Lang.L("chatDetails") };
                details.Click += (_, _) => ShowPlayerDetail(player, fight);
                var flShare = new MenuItem { Header = Lang.L("flShare") };
                flShare.Click += (_, _) => OpenFlShareCompose(player);
                var armory = new MenuItem { Header = Lang.L("dpsArmory") };
                armory.Click += (_, _) => Open(_settings.ArmoryUrl, player.Id.ToString(), player.Name);
                menu.Items.Add(copyPlayer); menu.Items.Add(copyGroup); menu.Items.Add(new Separator());
                menu.Items.Add(details); menu.Items.Add(flShare); menu.Items.Add(new Separator());
                menu.Items.Add(armory);
                border.ContextMenu = menu;
            }
            // Stats are shown only after the fight, when it is inactive or an end time is
            // recorded. PostStatsOnlyMe limits them to the own row.
            var canStats = player is not null && fight is not null && _settings.Meter.PostFightStats && ((!fight.Active) || _fightEndedAt is not null) && (!_settings.Meter.PostStatsOnlyMe || own);
            var details3 = player is null || fight?.FightId is not { } dFightId ? null : _postFightDetails.GetValueOrDefault((dFightId, player.Id));
            if (player is not null && canStats && details3 != null)
            {
                // A WPF element can have only one parent, so the row is detached before it goes
                // into the stats block.
                if (border.Parent is Panel oldParent) oldParent.Children.Remove(border);
                var block = new StackPanel();
                block.Children.Add(border);
                if (canStats && details3 is { } d)
                {
                    var labels = new List<string>();
                    // P0 shows a rate as a whole percent, for example 0.42 becomes 42%. Null rates
                    // are skipped.
                    void Rate(string key, double? value) { if (value is { } r) labels.Add($"{Lang.L(key)} {r:P0}"); }
                    if (m.PostStatsFrontBack) { Rate("ovStatFront", d.FrontRate); Rate("ovStatBack", d.BackRate); }
                    if (m.PostStatsPower) Rate("ovStatPower", d.DoubleRate);
                    if (m.PostStatsPerfect) Rate("ovStatPerfect", d.PerfectRate);
                    if (m.PostStatsCrit) Rate("ovStatCrit", d.CritRate);
                    if (m.PostStatsParry) Rate("ovStatParry", d.ParryRate);
                    if (labels.Count > 0)
                        block.Children.Add(new TextBlock { Text = string.Join(" · ", labels), Foreground = OverlayBrush("#AFC0E8"), FontSize = 9.5, Margin = new Thickness(24, 0, 8, 4), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis });
                }
                RowsPanel.Children.Add(block);
            }
            else
            {
                if (border.Parent is Panel p) p.Children.Remove(border);
                RowsPanel.Children.Add(border);
            }
        }
        private async Task UpdateOverlayScore(string fightId, string boss, DpsPlayer player)
        {
            var score = await FightInsights.CachedScore(boss, DpsTab.NormalizeClass(player.ClassId, player.ClassName), player.Dps);
            // The score arrives after an await, so it is dropped if the fight changed, scores were
            // turned off, or the window unloaded.
            if (score is null || _serviceState?.FightId != fightId || !_settings.Meter.ShowFightScore || !IsLoaded) return;
            // The score is written and the redraw done on the UI thread.
            await Dispatcher.InvokeAsync(() =>
            {
                _rowFightScores[player.Id] = score;
                Draw();
            });
        }
        private void ApplyPlayerName(TextBlock name, string nickname, long cp, bool rowColumn = false)
        {
            name.Inlines.Clear();
            var dpi = VisualTreeHelper.GetDpi(name).PixelsPerDip;
            var face = new Typeface(name.FontFamily, name.FontStyle, name.FontWeight, name.FontStretch);
            double Width(string text, double size) => new FormattedText(text, Lang.Culture, FlowDirection.LeftToRight, face, size, Brushes.White, dpi).WidthIncludingTrailingWhitespace;
            var power = ShortCombatPower(cp);
            var cpSize = Math.Max(9, name.FontSize - 1);
            // The reserved space is the 16 px icon, plus the CP text width, plus 2 px spacing.
            var reservedCp = 16 + Width(power, cpSize) + 2;
            // Without a finite MaxWidth the name is never truncated.
            var maxName = name.MaxWidth > 0 && double.IsFinite(name.MaxWidth) ? name.MaxWidth - reservedCp : double.PositiveInfinity;
            var label = nickname + " ";
            var nameWidth = Width(label, name.FontSize);
            if (nameWidth > maxName)
            {
                var keep = nickname.Length;
                while (keep > 1 && Width(nickname[..keep] + "… ", name.FontSize) > maxName) keep--;
                label = nickname[..keep] + "… ";
                nameWidth = Width(label, name.FontSize);
            }
            name.Inlines.Add(new Run(label));
            if (rowColumn)
            {
                // The column grows to the widest name seen so that CP values line up across rows.
                // The spacer is capped at maxName.
                _rowCpColumn = Math.Max(_rowCpColumn, nameWidth);
                var gap = Math.Min(_rowCpColumn, maxName) - nameWidth;
                if (gap > 0) name.Inlines.Add(new InlineUIContainer(new Border { Width = gap, Height = 1 }));
            }
            var alpha = rowColumn ? _settings.Meter.TextAlpha("cp") : 1;
            var icon = EventIcons.Get("CombatPower", "ev");
            if (icon is not null) name.Inlines.Add(new InlineUIContainer(new Image { Source = icon, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Opacity = alpha }));
            // Alpha is folded into the ARGB hex. For example, 0.5 becomes 128, giving "#80A4B8CC".
            name.Inlines.Add(new Run(power) { Foreground = OverlayBrush("#" + ((byte)Math.Round(255 * alpha)).ToString("X2") + "A4B8CC"), FontSize = cpSize });
        }
        internal static bool StartsCompact(bool compactStripEnabled, bool? lastCompactMode) => false;
        private string CompactHpLabel(double? hpPct) => hpPct is { } hp ? Lang.L("compactPercent", (long)hp) : "—";
        private void ApplyScoreName(TextBlock name, string nickname, FightScore score)
        {
            name.Inlines.Clear();
            var tier = FightInsights.TierColor(score.Tier);
            name.Inlines.Add(new Run(nickname + " ") { Foreground = name.Foreground });
            // This purple is used when the tier has no colour.
            var color = tier is null ? (Color)ColorConverter.ConvertFromString("#FFB58BFF") : (Color)ColorConverter.ConvertFromString(tier);
            // The badge uses the tier colour at alpha 45 for the fill and 150 for the border.
            var badge = new Border { Background = new SolidColorBrush(Color.FromArgb(45, color.R, color.G, color.B)), BorderBrush = new SolidColorBrush(Color.FromArgb(150, color.R, color.G, color.B)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = score.Percentile.ToString(), Foreground = new SolidColorBrush(color), FontSize = 9.5, FontWeight = FontWeights.Bold } };
            name.Inlines.Add(new InlineUIContainer(badge));
            name.ToolTip = Lang.L("fightScoreLabel", score.Percentile, score.Samples);
        }
        internal static bool ShouldOpenRowDetails(int clickCount) => clickCount == 2;
        // A row's bar and share follow the chosen metric: healing and deaths use their totals,
        // damage the contribution damage when the service knows it.
        private long RowBarValue(DpsPlayer p) => _settings.Meter.MetricMode switch { "healing" => p.HealTotal, "deaths" => p.Deaths, _ => p.Damage };
        private double RowContributionSource(DpsPlayer p) => _settings.Meter.MetricMode switch { "healing" => p.HealTotal, "deaths" => p.Deaths, _ => p.ContributionDamage ?? p.Damage };
        // The row's hover card: a row that already holds the card keeps it unless forced.
        private void Hover(DpsPlayer player, FrameworkElement anchor, bool force, DpsState? fight)
        {
            if (!force && _hoverPlayer == player.Id && ReferenceEquals(_hoverAnchor, anchor) && _hoverCard?.IsVisible == true) return;
            ShowPlayerHover(player.Id, anchor, fight);
        }
        // Only the row that owns the hover restarts the hide timer, for its full interval.
        private void ScheduleHoverHide(FrameworkElement anchor)
        {
            if (!ReferenceEquals(_hoverAnchor, anchor)) return;
            _hoverHide.Stop(); _hoverHide.Start();
        }
        // The live state while it is still the row's fight, else the row's own snapshot.
        private DpsState? RowFight(long playerId, DpsState? fight = null)
        {
            fight ??= _hoverRowFights.GetValueOrDefault(playerId);
            return _serviceState is { } live && (fight is null || live.FightId == fight.FightId) ? live : fight;
        }
        private void CopyMetric(DpsPlayer player, bool group)
        {
            if (RowFight(player.Id) is not { } fight) return;
            if (group) CopyChat(fight.Players.Select(p => ChatLine(p, fight)).ToList());
            else CopyChat([ChatLine(fight.Players.FirstOrDefault(p => p.Id == player.Id) ?? player, fight)]);
        }
        private async void ShowPlayerDetail(DpsPlayer player, DpsState? fight)
        {
            // Both detail paths need a service, so nothing opens without one.
            if (_service is not { } service) return;
            HidePlayerHover();
            // The row's latest fight wins over the one captured when the row was built.
            var current = RowFight(player.Id, _hoverRowFights.GetValueOrDefault(player.Id) ?? fight);
            var shown = current?.Players.FirstOrDefault(p => p.Id == player.Id) ?? player;
            if (FightDetailsRouting.UsesNewWindow(_settings.Meter.DetailsView))
            {
                FightDetailsWindow.Open(this, service, ClassIcons, shown with { ClassName = DpsTab.NormalizeClass(shown.ClassId, shown.ClassName) },
                    current?.FightId ?? "current", ResolveTargetName(current?.Target, shown.Name));
                return;
            }
            try
            {
                var point = PointToScreen(Mouse.GetPosition(this));
                await OpenPlayerDetail(shown.Id, (int)point.X, (int)point.Y, current?.FightId ?? "current");
            }
            catch { }
        }
        private void OpenFlShareCompose(DpsPlayer player)
        {
            if (RowFight(player.Id) is { } fight) _ = ShareState(fight);
        }
        // Opens the armory page for a player: a set address takes the player id, and without one the
        // site's armory is searched by name, as the DPS tab does. A player without a name gets no
        // search.
        private static void Open(string url, string id, string? name)
        {
            if (string.IsNullOrWhiteSpace(url) && string.IsNullOrWhiteSpace(name)) return;
            try
            {
                Process.Start(new ProcessStartInfo(string.IsNullOrWhiteSpace(url)
                    ? MainWindow.SiteBase + "/armory/?q=" + Uri.EscapeDataString(name!)
                    : url + Uri.EscapeDataString(id)) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
