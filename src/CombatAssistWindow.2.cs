using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AionDropTracker.Services;

namespace AionDropTracker;

/// <summary>
/// Combat assist overlay: a small always-on-top grid of the active class's buff timers and
/// skill cooldowns, greyed-out while a skill is on cooldown. Reads off the local player's
/// state (<see cref="AionDropTracker.Services.CombatAssist"/>).
/// </summary>
sealed class CombatAssistWindow : Window
{
    readonly AppearanceConfig _config;
    readonly Icons _icons;
    readonly CombatAssist _engine;
    readonly WrapPanel _buffs = new();
    readonly WrapPanel _cds = new();
    readonly StackPanel _root = new();
    readonly TextBlock _hint = new()
    {
        FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(204, 221, 230, 255)),
        Margin = new Thickness(2, 0, 2, 4)
    };
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    DpsService _service;
    bool _overlayShown = true;
    bool _closed;
    AssistSettings A => _config.Assist;
    internal CombatAssistWindow(AppearanceConfig config, Icons icons)
    {
        _config = config;
        _icons = icons;
        _engine = new CombatAssist(config.Assist);
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        _root.Children.Add(_hint);
        _root.Children.Add(_buffs);
        _root.Children.Add(_cds);
        Content = new Border { Child = _root, Padding = new Thickness(4) };
        WindowDrag.Attach(this, _root, () => !A.Locked);
        MouseLeftButtonUp += (_, _) =>
        {
            if (A.Locked) return;
            // Releasing the mouse ends a drag, so this is when the new spot is stored.
            A.Left = Left; A.Top = Top;
            _config.Save();
        };
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            // With no saved spot, the window starts 150 px left of the work-area centre and 62% of
            // the way down.
            Left = double.IsNaN(A.Left) ? wa.Left + wa.Width / 2 - 150 : A.Left;
            Top = double.IsNaN(A.Top) ? wa.Top + wa.Height * 0.62 : A.Top;
            // The window stays sized to its content, so it grows or shrinks with the tile count
            // and the size setting on later ticks.
            ApplyLock();
        };
        _timer.Tick += async (_, _) =>
        {
            // Exceptions from a tick are swallowed so the timer keeps running and the next tick
            // tries again.
            try { await Tick(); } catch { }
        };
        _timer.Start();
        // Setting _closed lets a Tick that is still awaiting Poll bail out after the engine is
        // disposed.
        Closed += (_, _) => { _closed = true; _timer.Stop(); _engine.Dispose(); };
    }

    internal void Use(DpsService service) => _service = service;

    /// <summary>True while the tracker's own overlay is on screen — used by the
    /// "only while the overlay is visible" stay-open rule.</summary>
    internal void OverlayShown(bool shown) => _overlayShown = shown;

    internal CombatAssist Engine => _engine;

    internal void ApplyLock()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // There is no handle before the window is first shown. Loaded and the first Show both call
        // this again, so the style still gets applied.
        if (hwnd == IntPtr.Zero) return;
        var ex = NativeApi.GetWindowLong(hwnd, NativeApi.GWL_EXSTYLE);
        // Locked adds WS_EX_TRANSPARENT so clicks pass through to the game underneath. Unlocking
        // clears only that bit and keeps the other extended styles.
        NativeApi.SetWindowLong(hwnd, NativeApi.GWL_EXSTYLE,
            A.Locked ? ex | NativeApi.WS_EX_TRANSPARENT : ex & ~NativeApi.WS_EX_TRANSPARENT);
        Cursor = A.Locked ? null : Cursors.SizeAll;
    }

    /// <summary>Centre over the game again — the recovery when the window's been dragged away.</summary>
    internal void ResetPlace()
    {
        // NaN marks "no saved spot", so the next Loaded also uses the default placement.
        A.Left = double.NaN; A.Top = double.NaN;
        var wa = SystemParameters.WorkArea;
        Left = wa.Left + wa.Width / 2 - ActualWidth / 2;
        Top = wa.Top + wa.Height * 0.62;
        _config.Save();
    }

    async Task Tick()
    {
        if (_closed) return;
        // Disengage when the feature is off or not entitled — the window comes down.
        if (!MainWindow.FarmEntitled || !A.Enabled || _service == null)
        {
            if (IsVisible) Hide();
            return;
        }
        var snap = await _engine.Poll(_service);
        // Poll is awaited, so the window may have closed in the meantime. Checking _closed again
        // stops a closed window from being redrawn or re-shown.
        if (snap == null || _closed) return;
        // Fight gating and overlay gating must both pass. StayWhenHidden overrides only the
        // overlay rule.
        var show = (!A.OnlyInFight || snap.Fighting) && (A.StayWhenHidden || _overlayShown);
        // Mode picks what's shown at all. With "only when active", empty lists hide the
        // window entirely.
        var buffs = A.Mode == "cds" ? Array.Empty<CombatAssist.Item>() : snap.Buffs;
        var cds = A.Mode == "buffs" ? new List<CombatAssist.Item>()
            : snap.Cooldowns.Where(c => !A.OnlyWhenActive || c.Remaining > 0).ToList();
        if (A.OnlyWhenActive && buffs.Count == 0 && cds.Count == 0) show = false;
        if (!show) { if (IsVisible) Hide(); return; }
        Draw(buffs, cds, snap.Live);
        if (!IsVisible) { Show(); ApplyLock(); }
    }

    internal void Draw(IReadOnlyList<CombatAssist.Item> buffs, IReadOnlyList<CombatAssist.Item> cds, bool live)
    {
        // Size steps 60–200% resize the whole overlay (icons, timers, hint).
        var scale = Math.Clamp(A.Size, 60, 200) / 100.0;
        _root.LayoutTransform = new ScaleTransform(scale, scale);
        _buffs.Orientation = _cds.Orientation = A.Horizontal ? Orientation.Horizontal : Orientation.Vertical;
        // In horizontal mode each group runs as a row and the rows stack; vertically the
        // groups sit side by side as columns.
        _root.Orientation = A.Horizontal ? Orientation.Vertical : Orientation.Horizontal;
        _hint.Text = A.Locked ? "" : Lang.L("caDragHint");
        _hint.Visibility = A.Locked ? Visibility.Collapsed : Visibility.Visible;
        _buffs.Children.Clear();
        foreach (var it in buffs) if (Icon(it) is { } img) _buffs.Children.Add(img);
        _cds.Children.Clear();
        foreach (var it in cds) if (Icon(it) is { } img) _cds.Children.Add(img);
        // The gap goes right of the buff column when vertical. When horizontal it goes below the
        // buff row, and only if that row has icons.
        _buffs.Margin = new Thickness(0, 0, A.Horizontal ? 0 : 6, A.Horizontal && buffs.Count > 0 ? 4 : 0);
    }

    FrameworkElement Icon(CombatAssist.Item item)
    {
        var size = 40.0;
        var grid = new Grid { Width = size, Height = size, Margin = new Thickness(0, 0, 4, 4),
            Opacity = Math.Clamp(A.IconOpacity, 20, 100) / 100.0, ToolTip = item.Name };
        // Skill art from the event icons first, then the assist data's icon, then the shared icon set.
        var source = EventIcons.Skill(item.Icon) ?? EventIcons.Skill(AssistData.Of(item.Key)?.Icon)
                     ?? _icons?.SkillOf(item.Icon);
        // Draw skips null results, so a skill without art leaves no gap in the grid.
        if (source == null) return null; // unknown skill — no art for it, omit it
        // An active skill on cooldown reads as faded; buffs never do. Invert flips which reads as faded.
        var fade = !item.Buff && item.Remaining > 0;
        // Invert changes only the image's dimming. The sweep and border below still follow the
        // uninverted fade.
        var faded = A.Invert ? !fade : fade;
        var img = new Image { Source = source, Width = size - 0, Height = size - 0, Stretch = Stretch.UniformToFill };
        if (faded) img.Opacity = 0.35;
        grid.Children.Add(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = img });
        // Cooldown sweep — a dark band that shrinks as it comes back up, just enough to read
        // "how close" at a glance without a second number.
        if (fade && item.Total > 0)
        {
            // The band height is the remaining share of the cooldown. For example, 6 s left of 24
            // s gives 0.25, a 10 px band on a 40 px icon. The clamp keeps Remaining > Total inside
            // the icon.
            var frac = Math.Clamp(item.Remaining / item.Total, 0, 1);
            grid.Children.Add(new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom, Height = size * frac,
                CornerRadius = new CornerRadius(0, 0, 8, 8),
                Background = new SolidColorBrush(Color.FromArgb(136, 0, 0, 0))
            });
        }
        // Remaining lifetime of a buff — a green bar across the base so it reads as a fuel
        // gauge rather than a cooldown sweep.
        if (item.Buff && item.Total > 0)
        {
            // For example, 11.4 s left of 15 s gives 0.76, so the bar is 36 × 0.76 ≈ 27 px.
            var frac = Math.Clamp(item.Remaining / item.Total, 0, 1);
            grid.Children.Add(new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left,
                Height = 3, Margin = new Thickness(2, 0, 2, 2), Width = (size - 4) * frac,
                Background = new SolidColorBrush(Color.FromRgb(127, 227, 154)),
                CornerRadius = new CornerRadius(2)
            });
        }
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(item.Buff ? 2 : 1),
            BorderBrush = new SolidColorBrush(item.Buff ? Color.FromRgb(127, 227, 154)
                : fade ? Color.FromArgb(102, 255, 255, 255) : Color.FromRgb(244, 201, 106))
        };
        grid.Children.Add(border);
        var shown = item.Remaining;
        if (A.ShowTimers && shown > 0)
        {
            // 75.3 shows as "1:15", 12.6 as "13" and 4.25 as "4.3". The minute form truncates and
            // the shorter forms round.
            var secs = shown >= 60
                ? $"{(int)shown / 60}:{(int)shown % 60:00}"
                : shown >= 10 ? $"{shown:0}" : $"{shown:0.0}";
            grid.Children.Add(new TextBlock
            {
                Text = secs, Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                FontSize = 14 * Math.Clamp(A.TimeFont, 50, 150) / 100.0,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 3, ShadowDepth = 0, Opacity = 1 }
            });
        }
        return grid;
    }

    /// <summary>Static sample for the appearance picker — two buffs and a row of cooldowns with
    /// every other one on cooldown, so readers see both states.</summary>
    internal static Window Preview()
    {
        var cfg = new AppearanceConfig { Assist = { Enabled = true, Class = "Ranger" } };
        var w = new CombatAssistWindow(cfg, null) { Left = 40, Top = 40 };
        // Preview has no service, so a running Tick would hide the window at once.
        w._timer.Stop();
        var real = AssistData.ForClass("Ranger").Where(s => s.Cd > 0).Take(6).ToList();
        // The Ranger data needs at least two Stigma entries, because the buffs are indexed [0] and
        // [1].
        var buffs = AssistData.ForClass("Ranger").Where(s => s.Stigma).Take(2).ToList();
        w.Draw(new[]
        {
            new CombatAssist.Item(buffs[0].Id, buffs[0].Name, buffs[0].Icon, 11.4, 15, true, true),
            new CombatAssist.Item(buffs[1].Id, buffs[1].Name, buffs[1].Icon, 4.2, 10, true, true)
        }, real.Select((s, i) => new CombatAssist.Item(s.Id, s.Name, s.Icon, i % 2 == 0 ? s.Cd * 0.4 : 0, s.Cd, false, true)).ToList(), true);
        return w;
    }
}
