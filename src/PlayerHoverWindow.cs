/*
 * Shows a borderless, always-on-top card beside the owner window with one player's fight summary,
 * skill breakdown and buff uptimes. Present and the 500 ms timer both call Refresh, which asks the
 * selection callback for the current player and rebuilds the stats card synchronously only when
 * that player, name or target changed. Refresh then starts LoadSkills at most once a second, which
 * fetches skills, buffs and per-player detail together and fills the two persistent section
 * panels. A revision counter, bumped on hide, dismiss, close and selection change, lets a finished
 * fetch see that it is stale and drop its results. Place and Placement keep the card next to the
 * owner and inside the monitor's work area.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

// floating player detail. kept alive hidden; the owning row lends its resolved
// name/target via the latest-selection callback. ~500ms timer refresh, skill
// fetch rate-limited to 1/s.
internal sealed class PlayerHoverWindow : Window
{
    /// <summary>
    /// Snapshot handed over by the selection callback: the player row, its fight, and the display
    /// name and target line already resolved by the owning row.
    /// </summary>
    internal readonly record struct Selection(
        DpsPlayer Player,
        DpsState Fight,
        string Name,
        string Target);

    /// <summary>
    /// Called on every Present and Refresh and again after each fetch, so the card always shows
    /// what the owner currently has selected; a null result dismisses the card.
    /// </summary>
    private readonly Func<Selection?> _latest;
    private readonly DpsService _service;
    private readonly Icons _icons;
    private readonly StackPanel _body = new();
    private readonly StackPanel _skills = new();
    private readonly StackPanel _buffs = new();
    /// <summary>
    /// Per-player detail from the last successful fetch; null until then, which leaves most detail
    /// rates shown as an em dash.
    /// </summary>
    private DpsPlayerDetail? _detail;

    // last row top edge (so follow/size changes keep the same anchor).
    internal double RowTop { get; set; }

    /// <summary>
    /// Only an OverlayWindow owner registers the card with its visibility controller. The _timer
    /// field is declared further down but is initialised before this body runs, so the timer event
    /// can be wired here.
    /// </summary>
    internal PlayerHoverWindow(Window owner, Func<Selection?> latest,
        DpsService service, Icons icons)
    {
        Owner = owner;
        if (owner is OverlayWindow overlayWindow)
        {
            overlayWindow.VisibilityController.Register(this);
        }
        _latest = latest;
        _service = service;
        _icons = icons;
        // Width 520 minus 2 × 10 padding and 2 × 1 border leaves exactly the 498 px given to _body
        // below. Height follows content up to 640 px.
        Width = 520;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        Topmost = true;

        // Inside a DownOnly Viewbox, so a narrower card shrinks the body uniformly but never
        // enlarges it.
        _body.Width = 498;
        // fixed width so expanders/resources don't change the card width each
        // refresh (that restacking is what read as wobble and re-pinned it to
        // the top); only the height should change.
        Border card = new()
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10),
            Background = Brush("#FA10182B"),
            BorderBrush = Brush("#778F86D9"),
            BorderThickness = new Thickness(1),
            Child = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                Child = _body
            }
        };
        Content = card;

        SourceInitialized += (_, _) =>
        {
            // extended style: no-activate, click-through, tool window.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            int style = NativeApi.GetWindowLong(handle, -20);
            // ORs the extra bits into the style already read, so the window's existing extended
            // style bits are kept.
            NativeApi.SetWindowLong(handle, -20,
                style | 0x08000000 | 0x20 | 0x80);
        };

        _timer.Tick += (_, _) => Refresh();
        // The timer runs only while the card is shown. Hiding also bumps _revision, so a fetch
        // still in flight discards its results instead of filling a hidden card.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                _timer.Start();
            }
            else
            {
                _timer.Stop();
                _revision++;
            }
        };
        // Moving or resizing the owner, or the card's own height changing after a rebuild, re-runs
        // Place so the card stays anchored to RowTop.
        owner.LocationChanged += Follow;
        owner.SizeChanged += Follow;
        SizeChanged += (_, _) => Place();
        // After close, _closed makes any later Refresh dismiss at once, and the owner handlers are
        // removed so the closed card is not moved any more.
        Closed += (_, _) =>
        {
            _closed = true;
            _revision++;
            _timer.Stop();
            owner.LocationChanged -= Follow;
            owner.SizeChanged -= Follow;
        };
    }

    private void Follow(object? sender, EventArgs e) => Place();

    // card opens to the overlay's right unless that runs off-screen, then to
    // its left; top-aligned to the row, clamped inside the monitor's work area
    // (never under the taskbar).
    internal static Rect Placement(Rect overlay, double rowTop, Size card, Rect work)
    {
        // The card is never larger than the work area, so the clamp bounds below stay ordered.
        // Math.Max also keeps min ≤ max, since Math.Clamp throws otherwise.
        double width = Math.Min(card.Width, work.Width);
        double height = Math.Min(card.Height, work.Height);
        double left = overlay.Right + 8;
        // Example: overlay right edge 1500, card 520, work area right 1920. The right-hand try,
        // 1508 + 520 = 2028, overruns, so left becomes overlay.Left − 528.
        if (left + width > work.Right)
        {
            left = overlay.Left - width - 8;
        }

        // Top starts at the row's top and is pushed up when the card would pass the work area's
        // bottom edge, or down to the top edge.
        return new Rect(
            Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - width)),
            Math.Clamp(rowTop, work.Top, Math.Max(work.Top, work.Bottom - height)),
            width,
            height);
    }

    internal void Place()
    {
        // Nothing to place while either window is hidden; the next Present or visibility change
        // calls Place again.
        if (!IsVisible || Owner is null || !Owner.IsVisible)
        {
            return;
        }

        Rect work = WindowDrag.OwnerWorkArea(this);
        // Caps the card at 640 × 520 but shrinks it to the work area less 8 px, never below 1, on
        // small monitors.
        MaxHeight = Math.Min(640, Math.Max(1, work.Height - 8));
        Width = Math.Min(520, Math.Max(1, work.Width - 8));
        // Before the first layout ActualWidth is 0, so the requested Width is used instead.
        Rect placement = Placement(
            new Rect(Owner.Left, Owner.Top, Owner.ActualWidth, Owner.ActualHeight),
            RowTop,
            new Size(ActualWidth > 0 ? ActualWidth : Width, Math.Max(1, ActualHeight)),
            work);
        Left = placement.Left;
        Top = placement.Top;
    }

    internal void Present(double rowTop)
    {
        RowTop = rowTop;
        // RowTop is stored before this check, so a later Follow keeps the new anchor even if the
        // card is dismissed here.
        if (_latest() is not Selection first)
        {
            Dismiss();
            return;
        }

        // Refresh builds the card while it is still hidden. UpdateLayout then measures it, so
        // Place works with the real height rather than zero.
        Refresh();
        if (!IsVisible)
        {
            // A first show starts at the owner's top-left corner. Place moves it to its final spot
            // right after layout.
            Left = Owner.Left;
            Top = Owner.Top;
            Show();
        }
        UpdateLayout();
        Place();
    }

    internal void Dismiss()
    {
        // Bumping the revision invalidates any running fetch. Clearing _lastPlayer forces a full
        // rebuild on the next Present even for the same player.
        _revision++;
        _lastPlayer = null;
        if (IsVisible)
        {
            Hide();
        }
    }

    /// <summary>
    /// Drives Refresh while the card is visible; started and stopped by IsVisibleChanged.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };
    /// <summary>
    /// Generation counter for async fetches. LoadSkills captures it at start and applies results
    /// only when it has not changed since.
    /// </summary>
    private long _revision;
    /// <summary>
    /// True while a LoadSkills call is running, so overlapping refreshes do not start a second
    /// fetch.
    /// </summary>
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Fight and player pair whose skills and buffs are currently shown; a different pair resets
    /// all fetched state.
    /// </summary>
    private (string FightId, long PlayerId)? _skillKey;
    /// <summary>
    /// Start time of the last fetch, used for the one-second limit. MinValue makes the next Refresh
    /// fetch immediately.
    /// </summary>
    private DateTime _skillsAt;
    /// <summary>
    /// Last values Build used, compared with != on each refresh to decide whether the stats card
    /// must be rebuilt.
    /// </summary>
    private DpsPlayer? _lastPlayer;
    private string? _lastName;
    private string? _lastTarget;

    internal void Refresh()
    {
        // A closed window or a missing selection hides the card rather than leaving stale content.
        if (_closed || _latest() is not Selection selection)
        {
            Dismiss();
            return;
        }

        (string FightId, long PlayerId) key = (selection.Fight.FightId, selection.Player.Id);
        // On a new player or fight, old detail, skills and buffs are dropped at once and the
        // revision bump discards any fetch for the previous pair.
        if (_skillKey != key)
        {
            _skillKey = key;
            _revision++;
            _detail = null;
            _skills.Children.Clear();
            _buffs.Children.Clear();
            _skillsAt = DateTime.MinValue;
            _lastPlayer = null;
        }

        // rebuild the stats card only when the projected values, the arrow-stepped
        // player, or the identity labels change; steady identical refreshes leave
        // the card untouched so it cannot jitter.
        if (_lastPlayer != selection.Player || _lastName != selection.Name
            || _lastTarget != selection.Target)
        {
            _lastPlayer = selection.Player;
            _lastName = selection.Name;
            _lastTarget = selection.Target;
            Build(selection);
            Place();
        }

        // The limit counts from when the last fetch started. Example: a fetch at t = 10.2 s blocks
        // refreshes at 10.7 s, and the next may start at the 11.2 s tick or later, even if the
        // earlier fetch failed.
        if (_busy || _service is null
            || (DateTime.UtcNow - _skillsAt).TotalSeconds < 1)
        {
            return;
        }

        // Fire-and-forget; LoadSkills catches its own failures and checks the captured revision
        // before touching the UI.
        _ = LoadSkills(selection, _revision);
    }

    private void Build(Selection selection)
    {
        // Null rates render as an em dash; others as a one-decimal percent in Lang.Culture.
        string Rate(double? value) =>
            value is null ? "—" : value.Value.ToString("P1", Lang.Culture);

        // Clearing the body also detaches the persistent _skills and _buffs panels, so they can be
        // appended again at the end with their current contents.
        _body.Children.Clear();
        DpsPlayer player = selection.Player;

        // header: class icon | name(+target, CP on the same line below) |
        // result chip right.
        DockPanel header = new() { Margin = new Thickness(0, 0, 0, 6) };
        // No class icon is drawn when _icons is null or has no match; the header then starts with
        // the name.
        ImageSource? classIcon = _icons?.ClassOf(
            DpsTab.NormalizeClass(player.ClassId, player.ClassName),
            player.ClassIcon);
        if (classIcon is not null)
        {
            header.Children.Add(new Image
            {
                Source = classIcon,
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, 8, 0)
            });
        }
        // The badge text depends on whether the fight is still active.
        TextBlock badge = Text(
            Lang.L(selection.Fight.Active ? "osPreviewFight" : "hoverResult"),
            10,
            "#83E3B0");
        Border badgeChip = new()
        {
            CornerRadius = new CornerRadius(8),
            BorderBrush = Brush("#3B6559"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 2, 8, 2),
            Child = badge,
            VerticalAlignment = VerticalAlignment.Center
        };
        // In a DockPanel the right-docked chip must be added before the text block, which, as the
        // last child, fills the remaining width.
        DockPanel.SetDock(badgeChip, Dock.Right);
        header.Children.Add(badgeChip);
        StackPanel headerText = new();
        headerText.Children.Add(Text(selection.Name, 16, "#F4F1FF", true));
        StackPanel subline = new() { Orientation = Orientation.Horizontal };
        string? stackClassKey = Icons.ClassKey(
            DpsTab.NormalizeClass(player.ClassId, player.ClassName))?.ToLowerInvariant();
        // The fighter key is shown with the templar label.
        if (stackClassKey == "fighter")
        {
            stackClassKey = "templar";
        }
        string stackClassLabel = stackClassKey is null
            ? ""
            : Lang.L("osClass_" + stackClassKey);
        // A result that still starts with the key prefix is treated as no translation, and the
        // class part is dropped from the subline.
        if (stackClassLabel.StartsWith("osClass_", StringComparison.Ordinal))
        {
            stackClassLabel = "";
        }
        // Ellipsis trimming from Text plus the 300 px cap keep a long target line from widening
        // the header.
        TextBlock target = Text(
            (stackClassLabel.Length > 0 ? stackClassLabel + " · " : "")
                + selection.Target,
            10,
            "#BAC4DD");
        target.MaxWidth = 300;
        subline.Children.Add(target);
        // Combat power and its icon appear only when the player has a value.
        if (player.Cp is long cp)
        {
            subline.Children.Add(new Image
            {
                Source = Services.EventIcons.Get("CombatPower", "ev"),
                Width = 12,
                Height = 12,
                Margin = new Thickness(6, 0, 3, 0)
            });
            subline.Children.Add(Text(OverlayWindow.ShortCombatPower(cp), 10, "#8FDFE9"));
        }
        headerText.Children.Add(subline);
        header.Children.Add(headerText);
        _body.Children.Add(header);

        // summary stat row.
        UniformGrid summary = new() { Columns = 4, Margin = new Thickness(0, 0, 0, 6) };
        (string Label, string Value, string Color)[] stats =
        [
            (Lang.L("fdDamage"), player.Damage.ToString("N0", Lang.Culture), "#F5D991"),
            (Lang.L("fdDps"), player.Dps.ToString("N0", Lang.Culture), "#C9B4FF"),
            (Lang.L("fdShare"), player.Share.ToString("P1", Lang.Culture), "#F5D991"),
            (
                Lang.L("fdTime"),
                TimeSpan.FromSeconds(Math.Max(0, selection.Fight.DurationSec))
                    .ToString(@"mm\:ss"),
                "#83E7DC"
            )
        ];
        // Four columns, one cell per stat. Fight time uses mm:ss after clamping negatives to 0, so
        // 3725 s shows as 02:05 because the hours part is not printed.
        foreach ((string label, string value, string color) in stats)
        {
            StackPanel cell = new();
            cell.Children.Add(Text(label, 9, "#BAC4DD"));
            TextBlock big = Text(value, 15, color, true);
            // Only the large values use this font; labels keep the default.
            big.FontFamily = new FontFamily("Bahnschrift");
            cell.Children.Add(big);
            summary.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                Background = Brush("#1A243A"),
                BorderBrush = Brush("#364361"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 4, 0),
                Child = cell
            });
        }
        _body.Children.Add(summary);

        // critical-stat rows from the player detail; em dash until loaded.
        UniformGrid detail = new() { Columns = 4 };
        (string Label, string Value, string Color)[] details =
        [
            (Lang.L("fdHits"), player.Hits.ToString("N0", Lang.Culture), "#E8EDF9"),
            (Lang.L("fdParry"), Rate(_detail?.ParryRate), "#7FE2EC"),
            (Lang.L("fdCrit"), Rate(_detail?.CritRate ?? player.CritRate), "#FFAB93"),
            (Lang.L("fdFront"), Rate(_detail?.FrontRate), "#8FC6FF"),
            (Lang.L("fdBack"), Rate(_detail?.BackRate ?? player.BackRate), "#8FC6FF"),
            (Lang.L("fdPerfect"), Rate(_detail?.PerfectRate), "#C8A5FF"),
            (Lang.L("fdDouble"), Rate(_detail?.DoubleRate), "#F4CF8D"),
            (Lang.L("hoverEvade"), Rate(_detail?.EvadeRate), "#BAC7D8"),
            (Lang.L("fdMulti"), Rate(_detail?.MultiRate), "#EDAFCD"),
            (Lang.L("hoverBlocks"),
                _detail?.BlockCount?.ToString("N0", Lang.Culture) ?? "—", "#BCC6DD"),
            // deaths and highest hit carry into the card.
            (Lang.L("fdTabDeaths"), player.Deaths.ToString("N0", Lang.Culture), "#EDAFCD"),
            (Lang.L("fdM_max"), player.MaxHit.ToString("N0", Lang.Culture), "#F4CF8D")
        ];
        // Twelve metrics fill three rows of four. Crit and back fall back to the player's own
        // rates before detail arrives; parry, front, perfect, double, evade, multi and blocks stay
        // as an em dash until then.
        foreach ((string label, string value, string color) in details)
        {
            DockPanel cell = new();
            TextBlock metricValue = Text(value, 10, color, true);
            // Value docked right first, then the label fills the rest, so values line up on the
            // right edge of each cell.
            DockPanel.SetDock(metricValue, Dock.Right);
            cell.Children.Add(metricValue);
            cell.Children.Add(Text(label, 10, "#AFBED7"));
            detail.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = Brush("#172237"),
                BorderBrush = Brush("#344059"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 3, 5, 3),
                Margin = new Thickness(0, 0, 4, 4),
                Child = cell
            });
        }
        _body.Children.Add(detail);

        // The skill and buff panels keep content from the last fetch, so rebuilding the stats card
        // does not blank them.
        _body.Children.Add(_skills);
        _body.Children.Add(_buffs);
        _body.Children.Add(Text(Lang.L("hoverDoubleClickDetails"), 9, "#AAB7D2"));

    }

    /// <summary>
    /// Captures the selection and revision at call time; every await below can let the selection
    /// change before results are applied.
    /// </summary>
    private async Task LoadSkills(Selection selection, long revision)
    {
        _busy = true;
        // Set before any await so that Refresh calls during the fetch are rate-limited too.
        _skillsAt = DateTime.UtcNow;
        try
        {
            // A null fight id is requested as "current".
            string fight = selection.Fight.FightId ?? "current";
            Task<DpsSkill[]> skillsRequest = _service.Skills(selection.Player.Id, fight);
            Task<DpsBuffs> buffsRequest = _service.Buffs(selection.Player.Id, fight);
            Task<DpsPlayerDetail?> detailRequest = _service.Player(
                selection.Player.Id,
                fight);
            // The three requests run together; a failure in any of them goes to the catch and
            // leaves the card unchanged.
            await Task.WhenAll(skillsRequest, buffsRequest, detailRequest);
            // Skills with neither damage nor hits are dropped; the rest are sorted by damage so
            // Take(8) keeps the biggest hitters and the header can show 8 of N.
            DpsSkill[] allSkills = (await skillsRequest)
                .Where(skill => skill.Damage > 0 || skill.Hits > 0)
                .OrderByDescending(skill => skill.Damage)
                .ToArray();
            // Only the Player list from the buff response is used, sorted by uptime so the top six
            // are shown.
            DpsBuff[] allBuffs = (await buffsRequest).Player
                .OrderByDescending(buff => buff.Uptime)
                .ToArray();
            // Skill icons are looked up only for the shown rows. A missing icon service yields an
            // array of nulls of the same length, so images[index] stays aligned with skills.
            DpsSkill[] skills = allSkills.Take(8).ToArray();
            DpsBuff[] buffs = allBuffs.Take(6).ToArray();
            // one icon per skill; empty slots without an icon service.
            ImageSource?[] images = _icons is null
                ? new ImageSource?[skills.Length]
                : await Task.WhenAll(
                    skills.Select(skill => _icons.SkillForAsync(
                        skill.SkillId, skill.Name, skill.Icon)));
            // buff squares: the known effect icon wins, then the skill icon lookup.
            ImageSource?[] buffImages = await Task.WhenAll(buffs.Select(async buff =>
                BuffMetadata.Image(buff.Id)
                ?? (_icons is null
                ? null
                : await _icons.SkillForAsync(buff.Id, buff.Name, buff.Icon))));
            // Results are applied only if nothing was hidden, dismissed or closed, and the
            // callback still selects the same player in the same fight.
            if (_closed || revision != _revision || _latest() is not Selection current
                || current.Player.Id != selection.Player.Id
                || current.Fight.FightId != selection.Fight.FightId)
            {
                return;
            }
            // captured server detail wins over the rate projection.
            _detail = await detailRequest;
            // Forces the Refresh at the end to rebuild the stats card, so the new _detail rates
            // replace the em dashes.
            _lastPlayer = null;
            _skills.Children.Clear();
            _skills.Children.Add(SectionHeader(
                Lang.L("fdTopSkills"),
                Lang.L("hoverSkillCount", skills.Length, allSkills.Length)));
            // rows pair up into two columns; the 2px share bar sits at the
            // bottom of each row's text column.
            UniformGrid skillGrid = new() { Columns = 2 }; 
            _skills.Children.Add(skillGrid);
            // Each row has an auto-width icon column and a fill column; rows without an icon leave
            // column 0 empty and the text still sits in column 1.
            for (int index = 0; index < skills.Length; index++)
            {
                DpsSkill skill = skills[index];
                Grid row = new();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                ImageSource? image = images[index];
                if (image is not null)
                {
                    row.Children.Add(new Image
                    {
                        Source = image,
                        Width = 28,
                        Height = 28,
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Top
                    });
                }
                TextBlock skillName = Text(skill.Name ?? "", 10.5, "#E7EAF7", true);
                // right-aligned value, left-aligned name.
                DockPanel valueRow = new();
                // Example: 1,234,567 damage at a 0.352 share reads as 1.23M · 35.2%, with
                // separators and percent layout from Lang.Culture.
                TextBlock skillValue = Text(
                    $"{ShortValue(skill.Damage)} · {skill.Share.ToString("P1", Lang.Culture)}",
                    10,
                    "#83E7DC",
                    true);
                skillValue.Margin = new Thickness(4, 0, 0, 0);
                DockPanel.SetDock(skillValue, Dock.Right);
                valueRow.Children.Add(skillValue);
                valueRow.Children.Add(skillName);
                StackPanel stats = new();
                stats.Children.Add(valueRow);
                stats.Children.Add(Text(
                    $"{Lang.L("fdHits")} {skill.Hits:N0} · {Lang.L("fdCrit")} "
                    + $"{skill.CritRate?.ToString("P0", Lang.Culture) ?? "—"}",
                    9, "#AEBBD2"));
                // A null average hit prints an em dash; the maximum is always shown.
                stats.Children.Add(Text(
                    $"{Lang.L("hoverAverage")} {(
                        skill.AvgHit is double average ? ShortValue(average) : "—"
                    )} · {Lang.L("hoverMaximum")} {ShortValue(skill.MaxHit)}",
                    9, "#AEBBD2"));
                // lilac share bar: width = share of the 200px full-bar span.
                Grid shareBar = new()
                {
                    Height = 2,
                    Margin = new Thickness(0, 2, 0, 0),
                    Background = Brush("#253049")
                };
                // Share is clamped to 0–1 first; a share of 0.35 gives a 70 px bar on the 200 px
                // track.
                shareBar.Children.Add(new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 200 * Math.Clamp(skill.Share, 0, 1),
                    Background = Brush("#A79CF4"),
                    CornerRadius = new CornerRadius(2)
                });
                stats.Children.Add(shareBar);
                Grid.SetColumn(stats, 1);
                row.Children.Add(stats);
                skillGrid.Children.Add(new Border
                {
                    Background = Brush("#172237"),
                    BorderBrush = Brush("#344059"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(5, 3, 5, 3),
                    Margin = new Thickness(0, 3, 4, 0),
                    Child = row
                });
            }

            // The buff header appears only when there is at least one buff; the empty grid is
            // still added.
            _buffs.Children.Clear();
            if (buffs.Length > 0)
            {
                _buffs.Children.Add(SectionHeader(
                    Lang.L("hoverBuffUptime"),
                    Lang.L("hoverBuffCount", buffs.Length, allBuffs.Length)));
            }
            // same two-column pairing as the skill rows above.
            UniformGrid buffGrid = new() { Columns = 2 };
            _buffs.Children.Add(buffGrid);
            for (int index = 0; index < buffs.Length; index++)
            {
                DpsBuff buff = buffs[index];
                StackPanel name = new();
                // Name order: a non-empty name from BuffMetadata, then the server name unless
                // blank, then a localized unknown-effect text with the id.
                name.Children.Add(Text(
                    BuffMetadata.Name(buff.Id) is {Length: > 0} known
                        ? known
                        : string.IsNullOrWhiteSpace(buff.Name)
                            ? Lang.L("hoverUnknownEffect", buff.Id)
                            : buff.Name,
                    10.5,
                    "#E7EAF7",
                    true));
                // Uptime as a one-decimal percent, plus an mm:ss duration when the server sent
                // one, with negatives clamped to 0.
                name.Children.Add(Text(
                    buff.Uptime.ToString("P1", Lang.Culture)
                    + (buff.DurationSec is double duration
                        ? " · " + TimeSpan.FromSeconds(Math.Max(0, duration))
                            .ToString(@"mm\:ss")
                        : ""),
                    9,
                    "#C2A7F1"));
                DockPanel row = new();
                ImageSource? icon = buffImages[index];
                if (icon is not null)
                {
                    row.Children.Add(new Image
                    {
                        Source = icon,
                        Width = 26,
                        Height = 26,
                        Margin = new Thickness(0, 0, 6, 0)
                    });
                }
                row.Children.Add(name);
                buffGrid.Children.Add(new Border
                {
                    Background = Brush("#172237"),
                    BorderBrush = Brush("#344059"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(5, 3, 5, 3),
                    Margin = new Thickness(0, 3, 4, 0),
                    Child = row
                });
            }

            // Rebuilds the stats card with the new detail. _busy is still true here, so this
            // Refresh cannot start another fetch.
            Refresh();
            UpdateLayout();
            Place();
        }
        catch
        {
            // keep the projected card on skill fetch failure.
        }
        finally
        {
            // Cleared on success, stale result or failure alike, so the next timer tick can fetch
            // again once a second has passed.
            _busy = false;
        }
    }

    /// <summary>
    /// Parses a #RRGGBB or #AARRGGBB string into a new brush on every call.
    /// </summary>
    private static Brush Brush(string color)
        => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);

    // section label with per-section shown/total counter (right).
    private static DockPanel SectionHeader(string title, string count)
    {
        // Count text docked right first so the title fills the remaining space on the left.
        DockPanel panel = new() { Margin = new Thickness(0, 7, 0, 3) };
        TextBlock countText = Text(count, 9, "#A2AEC5");
        DockPanel.SetDock(countText, Dock.Right);
        panel.Children.Add(countText);
        panel.Children.Add(Text(title, 10.5, "#BDB1FF", true));
        return panel;
    }

    // compact skill damage value: K with one decimal, M with up to two.
    private static string ShortValue(double value)
    {
        // Example: 1,234,567 becomes 1.23M, 12,345 becomes 12.3K and 999 stays 999, with decimal
        // marks from Lang.Culture.
        if (value >= 1_000_000) return (value / 1_000_000).ToString("0.##", Lang.Culture) + "M";
        if (value >= 1_000) return (value / 1_000).ToString("0.#", Lang.Culture) + "K";
        return value.ToString("N0", Lang.Culture);
    }

    /// <summary>
    /// Shared text factory: no wrapping and ellipsis trimming, so long text is cut short instead of
    /// growing the fixed-width card.
    /// </summary>
    private static TextBlock Text(string value, double size, string color, bool bold = false)
        => new()
        {
            Text = value,
            FontSize = size,
            Foreground = Brush(color),
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
}
