/*
 * Stacks secondary windows directly beneath an anchor window, at the width of the anchor's
 * attachment area, and keeps the anchor and its stack inside the anchor's work area. A static map
 * holds one manager per anchor. Moves, resizes, visibility changes and closes of the anchor or its
 * cards call Request, which merges them into a single Render-priority Place. Place sizes the
 * cards, passes their heights to the pure Arrange, moves the anchor back onto the work area if
 * needed, then shows or hides each card according to its slot.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AionDropTracker.Services;

/// <summary>Window-lifetime chain: one width, visible height, priority/FIFO queue.</summary>
internal sealed class OverlayLayoutManager
{
    /// <summary>
    /// Height is in device-independent units; a node with Visible false is left out of the plan
    /// entirely.
    /// </summary>
    internal readonly record struct Node(string Id, double Height, int Priority, bool Visible = true);
    /// <summary>
    /// Top is an absolute screen coordinate; Queued marks a node that did not fit below the anchor
    /// and is hidden.
    /// </summary>
    internal readonly record struct Slot(string Id, double Top, double Height, bool Queued);
    internal sealed record Plan(Rect Anchor, Slot[] Slots);

    /// <summary>
    /// Entries are removed when their anchor closes.
    /// </summary>
    internal static readonly Dictionary<Window, OverlayLayoutManager> Owners = new();
    private readonly Window _anchor;
    /// <summary>
    /// Order grows with each registration; it breaks priority ties first-come-first-served and, as
    /// a string, serves as the node Id.
    /// </summary>
    private readonly List<(Window Window, int Priority, long Order)> _windows = [];
    /// <summary>
    /// _pending stops more than one callback from being queued; _placing blocks Request while Place
    /// moves windows, which raises their own change events.
    /// </summary>
    private bool _pending;
    private bool _placing;
    private long _order;
    private OverlayLayoutManager(Window anchor)
    {
        _anchor = anchor;
        anchor.LocationChanged += (_, _) => Request();
        anchor.SizeChanged += (_, _) => Request();
        anchor.IsVisibleChanged += (_, _) => Request();
        // The list is copied first because each card's Closed handler removes that card from
        // _windows.
        anchor.Closed += (_, _) => { Owners.Remove(anchor); var all = _windows.ToArray(); foreach (var card in all) card.Window.Close(); _windows.Clear(); };
    }
    internal IEnumerable<Window> Windows => _windows.Select(static entry => entry.Window);
    internal static OverlayLayoutManager For(Window anchor)
    { if (!Owners.TryGetValue(anchor, out var owner)) Owners.Add(anchor, owner = new(anchor)); return owner; }
    /// <summary>
    /// Greedy fit: each visible node, highest priority first, reserves max(1, height) plus the gap
    /// if that still fits below the anchor. A node that misses is queued, but a smaller node after
    /// it may still fit. In the SelfTest edge case, 880 is available, so the boss, shugo and rift
    /// nodes all fit. The anchor top is then clamped to 1080 - 200 - 192 = 688.
    /// </summary>
    internal static Plan Arrange(Rect desired, Rect work, IEnumerable<Node> nodes, double physicalGap, double dpiScale)
    {
        // The gap is given in physical pixels, clamped to 0–2, and converted to DIPs: 1 px at
        // scale 1.5 gives about 0.667.
        double gap = Math.Clamp(physicalGap, 0, 2) / Math.Max(0.1, dpiScale);
        var ordered = nodes.Where(static n => n.Visible).OrderByDescending(static n => n.Priority).ToArray();
        double available = Math.Max(0, work.Height - desired.Height);
        double reserved = 0; var included = new HashSet<string>();
        foreach (var node in ordered)
        {
            double need = Math.Max(1, node.Height) + gap;
            if (reserved + need <= available + 0.1) { included.Add(node.Id); reserved += need; }
        }
        // The Math.Max guards keep Clamp's minimum no greater than its maximum when the anchor is
        // wider or taller than the work area.
        var anchor = new Rect(Math.Clamp(desired.Left, work.Left, Math.Max(work.Left, work.Right - desired.Width)), Math.Clamp(desired.Top, work.Top, Math.Max(work.Top, work.Bottom - desired.Height - reserved)), Math.Min(desired.Width, work.Width), Math.Min(desired.Height, work.Height));
        // A queued slot records where it would have gone, but it does not advance top, so the next
        // fitting node closes the gap.
        double top = anchor.Bottom; var slots = ordered.Select(node => { bool queued = !included.Contains(node.Id); var slot = new Slot(node.Id, top + gap, node.Height, queued); if (!queued) top = slot.Top + node.Height; return slot; }).ToArray();
        return new(anchor, slots);
    }
    internal void Register(Window window, int priority)
    {
        // A duplicate registration is ignored, and its priority is not updated.
        if (_windows.Any(entry => entry.Window == window)) return;
        _windows.Add((window, priority, ++_order));
        if (_anchor is OverlayWindow ownerOverlay) ownerOverlay.VisibilityController.Register(window);
        // Any card resize or close replans the chain; a closed card leaves the list so the cards
        // below move up.
        window.SizeChanged += (_, _) => Request(); window.Closed += (_, _) => { _windows.RemoveAll(entry => entry.Window == window); Request(); }; Request();
    }
    internal void Request()
    {
        // A request made before the anchor is loaded is dropped, not deferred.
        if (_pending || _placing || !_anchor.IsLoaded) return; _pending = true;
        _anchor.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () => { _pending = false; Place(); });
    }
    private void Place()
    {
        if (_placing) return;
        // While the anchor is hidden, all cards are hidden; the next Place with a visible anchor
        // shows them again.
        if (!_anchor.IsVisible) { foreach (var card in _windows) if (card.Window.IsVisible) card.Window.Hide(); return; }
        _placing = true;
        try
        {
            Rect work = WindowDrag.OwnerWorkArea(_anchor); double dpi = VisualTreeHelper.GetDpi(_anchor).DpiScaleY;
            var ordered = _windows.OrderByDescending(static entry => entry.Priority).ThenBy(static entry => entry.Order).ToArray();
            var attachment = _anchor is OverlayWindow owner ? owner.AttachmentSurface : null;
            // Cards align with the attachment surface's bounds in anchor coordinates, or with the
            // whole anchor if there is no surface.
            Rect stack = attachment is null ? new(0, 0, _anchor.ActualWidth, _anchor.ActualHeight) : attachment.TransformToAncestor(_anchor).TransformBounds(new(0, 0, attachment.ActualWidth, attachment.ActualHeight));
            foreach (var entry in ordered)
            {
                double scale = _anchor is OverlayWindow resizableOwner ? resizableOwner.AttachmentScale : 1d;
                // Content is laid out at width/scale and then scaled, so it spans the stack width:
                // a stack of 400 at scale 2 gives content 200 wide.
                if (entry.Window.Content is FrameworkElement content) { content.LayoutTransform = new ScaleTransform(scale, scale); content.Width = Math.Max(1, stack.Width / scale); }
                // UpdateLayout makes ActualHeight reflect the new width before it is measured.
                entry.Window.Width = stack.Width; entry.Window.UpdateLayout();
            }
            // A card that has never been shown has an ActualHeight of 0, so its DesiredSize height
            // is used instead.
            var plan = Arrange(new Rect(_anchor.Left + stack.Left, _anchor.Top + stack.Top, stack.Width, stack.Height), work, ordered.Select(entry => new Node(entry.Order.ToString(), entry.Window.ActualHeight > 0 ? entry.Window.ActualHeight : entry.Window.DesiredSize.Height, entry.Priority)), 1, dpi);
            // Offsets under half a unit are ignored; subtracting stack.Left turns the stack
            // position back into a window position.
            if (Math.Abs(_anchor.Left + stack.Left - plan.Anchor.Left) > 0.5) _anchor.Left = plan.Anchor.Left - stack.Left;
            if (Math.Abs(_anchor.Top + stack.Top - plan.Anchor.Top) > 0.5) _anchor.Top = plan.Anchor.Top - stack.Top;

            foreach (var slot in plan.Slots)
            {
                var item = ordered.Single(item => item.Order.ToString() == slot.Id);
                if (slot.Queued) { if (item.Window.IsVisible) item.Window.Hide(); continue; }
                // Every card takes the stack's left edge, not the anchor window's left edge.
                item.Window.Left = plan.Anchor.Left; item.Window.Top = slot.Top; if (!item.Window.IsVisible) item.Window.Show();
            }
        }
        finally { _placing = false; }
    }
    /// <summary>
    /// In the overflow case only 130 units are free: boss needs about 71 and fits, while shugo and
    /// rift each need 61 and are queued.
    /// </summary>
    internal static void SelfTest()
    {
        var work = new Rect(-1920, 0, 1920, 1080); // Negative monitor.
        var chaos = new[] { new Node("hidden", 200, 99, false), new Node("shugo", 60, 30), new Node("boss", 70, 40), new Node("rift", 60, 20) };
        var edge = Arrange(new Rect(-600, 990, 500, 200), work, chaos, 1, 1.5);
        if (edge.Anchor.Left < work.Left || edge.Anchor.Bottom > work.Bottom || edge.Slots.Length != 3 || edge.Slots[0].Id != "boss" || edge.Slots.Any(static s => s.Queued)) throw new Exception("Overlay chain bounds/priority/hidden node failed");
        for (int i = 1; i < edge.Slots.Length; i++) if (Math.Abs(edge.Slots[i].Top - (edge.Slots[i - 1].Top + edge.Slots[i - 1].Height) - (1 / 1.5)) > 0.01) throw new Exception("Overlay chain gap/DPI failed");
        var overflow = Arrange(new Rect(0, 0, 500, 950), new Rect(0, 0, 1920, 1080), chaos, 1, 1);
        if (overflow.Slots[0].Queued || !overflow.Slots.Any(static s => s.Queued)) throw new Exception("Overlay overflow lost high-priority event or failed to queue");
        Console.WriteLine("Overlay layout manager PASSED: hidden nodes, priority, DPI gaps, negative monitor, edge clamp, overflow queue.");
    }
    /// <summary>
    /// Builds three real cards 50, 60 and 70 high with priorities 30, 29 and 28, then checks
    /// bounds, the roughly 1-pixel gaps, and the reflow after the middle card closes.
    /// </summary>
    internal static async Task VerifyWindowChain(OverlayWindow anchor)
    {
        var manager = For(anchor); var work = WindowDrag.OwnerWorkArea(anchor);
        var cards = Enumerable.Range(0, 3).Select(i => new Window { Width = 300, WindowStyle = WindowStyle.None, ShowActivated = false, ShowInTaskbar = false, SizeToContent = SizeToContent.Height, Content = new Border { Height = 50 + i * 10 } }).ToArray();
        try
        {
            for (int i = 0; i < cards.Length; i++) { cards[i].Show(); manager.Register(cards[i], 30 - i); }
            // Placing the anchor at the work-area bottom forces the clamp to push it up. Waiting
            // for ApplicationIdle lets the Render-priority Place run first.
            anchor.Top = work.Bottom - anchor.ActualHeight; manager.Request(); await anchor.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            foreach (var card in cards) if (!card.IsVisible || card.Left < work.Left - .5 || card.Top + card.ActualHeight > work.Bottom + .5) throw new Exception("Native attachment chain escaped monitor or hid a fitting event");
            double dpi = VisualTreeHelper.GetDpi(anchor).DpiScaleY;
            for (int i = 1; i < cards.Length; i++) if (Math.Abs(((cards[i].Top - cards[i - 1].Top - cards[i - 1].ActualHeight) * dpi) - 1) > 0.6) throw new Exception("Native attachment chain gap exceeded physical pixel budget");
            cards[1].Close(); manager.Request(); await anchor.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (Math.Abs(((cards[2].Top - cards[0].Top - cards[0].ActualHeight) * dpi) - 1) > 0.6) throw new Exception("Native attachment chain did not close the removed-card gap");
            Console.WriteLine("Native layout chain PASSED: three events, bottom edge, removal, physical gaps.");
        }
        finally { foreach (var card in cards.Where(static c => c.IsLoaded)) card.Close(); }
    }
}
