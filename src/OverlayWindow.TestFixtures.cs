/*
 * Provides self-checks and previews for the overlay window. They drive its real UI state and throw
 * when a shown value, layout bound, font or opacity is not what is expected. One routine runs a
 * loopback HTTP server that answers the service's health, target and state requests and holds one
 * chosen target request open, so a clear or a settings change can land while a poll is in flight.
 * Others align and measure header glyph baselines, render the window to PNG files and reject blank
 * renders, and push synthetic states through the header, the result notification and the menu.
 * Pointer handling shares _hover, the leave-delay timer and the opacity target with
 * PreviewPointer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AionDropTracker.Services;
namespace AionDropTracker;

public partial class OverlayWindow
{
    /// <summary>
    /// Runs one PollService cycle against a local server whose Nth /v1/targets request, with N set
    /// by delayedTargetRequest, waits on release before it answers. With the default of 1, the
    /// first targets request parks the server loop and completes arrived. The caller then clears
    /// DPS, or turns ordinary mode off, before the poll receives its response.
    /// </summary>
    private async Task CleanupClearEpochIntegrationFixture(
        DpsState state,
        DpsTargetRow target,
        int delayedTargetRequest = 1,
        bool disableOrdinary = false)
    {
        // Port 0 lets the OS pick a free loopback port, which is read back on the next lines and
        // handed to the service. The server loop exits only through the SocketException or
        // ObjectDisposedException caught below, which is how it ends once the listener is closed.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        // RunContinuationsAsynchronously keeps TrySetResult from running the awaiting code inline
        // on the setter's thread, so the server loop is not hijacked by the code awaiting arrived.
        var arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Only the server task touches this counter, and it handles one connection at a time, so
        // plain increments are enough.
        var targetRequests = 0;

        var server = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // Each connection serves exactly one request; the response says Connection:
                    // close and the client is disposed at the end of each iteration.
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    // leaveOpen is true, so disposing the reader does not close the stream the
                    // response is still written to; -1 selects the default buffer size.
                    using var reader = new StreamReader(stream, System.Text.Encoding.ASCII, true, -1, true);
                    var request = await reader.ReadLineAsync() ?? "";
                    var authorized = false;
                    string? line;
                    // Headers are read up to the blank line, and any request body is ignored. The
                    // token must match exactly after trimming, and if the header repeats, the last
                    // copy decides.
                    while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                        if (line.StartsWith("x-dbaion2-token:", StringComparison.OrdinalIgnoreCase))
                            authorized = line["x-dbaion2-token:".Length..].Trim() == "cleanup-clear-generation-fixture";
                    // The path is the second space-separated token of the request line with any
                    // query string removed; a malformed request line yields "" and gets "{}".
                    var path = request.Split(' ').ElementAtOrDefault(1)?.Split('?')[0] ?? "";
                    // The && short-circuits, so only targets requests advance the counter. With
                    // delayedTargetRequest = 2, the first targets request is answered at once and
                    // the second one blocks.
                    if (path == "/v1/targets" && ++targetRequests == delayedTargetRequest)
                    {
                        arrived.TrySetResult();
                        await release.Task;
                    }
                    // A request without the token gets "{}" with a 403 status; the service
                    // receives no target or state data without it.
                    var body = !authorized ? "{}" : path switch
                    {
                        "/v1/health" => "{\"capture\":\"ok\",\"game\":true,\"pingMs\":10}",
                        "/v1/targets" => JsonSerializer.Serialize(new[] { target }, options),
                        "/v1/state" => JsonSerializer.Serialize(state, options),
                        _ => "{}"
                    };
                    // Content-Length is the UTF-8 byte count, not the character count, so
                    // non-ASCII names in the serialized state still frame correctly.
                    var data = System.Text.Encoding.UTF8.GetBytes(body);
                    var header = System.Text.Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {(authorized ? "200 OK" : "403 Forbidden")}\r\nContent-Type: application/json\r\nContent-Length: {data.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(header);
                    await stream.WriteAsync(data);
                }
            }
            catch (System.Net.Sockets.SocketException) { }
            catch (ObjectDisposedException) { }
        });
        // The service is built through its non-public constructor, receiving the port, the same
        // token the server checks, and the already-started listener; the other arguments are null.
        using var service = (DpsService)Activator.CreateInstance(
            typeof(DpsService),
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
            null,
            new object[] { port, "cleanup-clear-generation-fixture", null!, null!, listener, null! },
            null)!;
        Task? poll = null;
        try
        {
            // Resets overlay fields so the poll starts from a known state; _ordinaryConsumedBoss
            // gets a non-null marker rather than null.
            _settings.OrdinaryMode = true;
            SnapshotCoordinator = null;
            Use(service);
            _sessionDps.Reset();
            _lastFight = _lastBoss = null;
            _wasActive = false;
            _finishedFightId = null;
            _ordinaryConsumedBoss = "cleanup-clear-consumed-boss-sentinel";
            _fightEndedAt = null;
            _ignoreServiceUntilDamage = false;

            // The poll is started without being awaited; it stalls on the server until release is
            // set.
            poll = PollService();
            // Throws TimeoutException if the chosen targets request does not reach the server
            // within two seconds.
            await arrived.Task.WaitAsync(TimeSpan.FromSeconds(2));
            if (disableOrdinary)
            {
                // A default setting change before request completion must not
                // fabricate a newer epoch; the old poll remains valid.
                _settings.OrdinaryMode = false;
                // Only the setting and the local fight fields change here, so the still-pending
                // poll is the one whose result must apply.
                _lastFight = null;
                _wasActive = false;
                _serviceState = null;
            }
            else
            {
                // The clear runs while the poll's targets response is still withheld, so the clear
                // sits between request and response.
                await ClearDpsAsync();
            }
            // Release must come before awaiting the poll, or the poll would wait on a response the
            // server never sends.
            release.TrySetResult();
            await poll.WaitAsync(TimeSpan.FromSeconds(2));
        }
        finally
        {
            // Runs again on every exit path, for example after a timeout at the arrived wait, so
            // the server loop is never left blocked; TrySetResult does nothing if the task has
            // already completed.
            release.TrySetResult();
            if (poll is not null) await poll.WaitAsync(TimeSpan.FromSeconds(3));
            service.Dispose();
            // The server task is awaited only after the service is disposed, because its accept
            // loop ends only when the listener is closed.
            await server.WaitAsync(TimeSpan.FromSeconds(2));
        }
    }
    /// <summary>
    /// Builds a new array on each call. Alignment uses all six texts, while
    /// VerifyIdleGlyphBaselines checks only the first four.
    /// </summary>
    private TextBlock[] IdleGlyphTexts() =>
    [
        TargetText,
        IdleCpText,
        EnergyText,
        NetworkPingText,
        ShugoKeysText,
        HiddenCubeKeysText
    ];

    /// <summary>
    /// Turns idle baseline alignment on or off. The LayoutUpdated handler is attached once, guarded
    /// by the flag, and re-reads _idleGlyphAlignment on every pass, so turning alignment off needs
    /// no detach. Idle gives every text TargetText's font; non-idle zeroes any vertical translate
    /// correction but leaves the fonts as they are.
    /// </summary>
    private void ConfigureIdleGlyphBaseline(bool idle)
    {
        _idleGlyphAlignment = idle;
        if (!_glyphAlignmentAttached)
        {
            _glyphAlignmentAttached = true;
            HeaderGrid.LayoutUpdated += (_, _) =>
            {
                // Runs after every header layout pass, unless the visual is disposed or idle
                // alignment is off.
                if (_idleGlyphAlignment && !_visualDisposed) AlignIdleGlyphBaselines();
            };
        }
        foreach (var text in IdleGlyphTexts())
        {
            if (idle) text.FontFamily = TargetText.FontFamily;
            if (!idle && text.RenderTransform is TranslateTransform correction)
                correction.Y = 0;
        }
    }

    private void AlignIdleGlyphBaselines() =>
        CleanupGlyphBaselineMetrics.Align(HeaderGrid, 1, IdleGlyphTexts());

    /// <summary>
    /// Forces alignment and a layout pass, then measures the visible texts among the first four. It
    /// throws if their baselines spread by more than 0.5 DIP: 10.2 and 10.8 differ by 0.6 and fail.
    /// Hidden texts are skipped, and with fewer than two visible texts only the font check can
    /// fail.
    /// </summary>
    private double[] VerifyIdleGlyphBaselines()
    {
        AlignIdleGlyphBaselines();
        HeaderGrid.UpdateLayout();
        var visible = new[] { TargetText, IdleCpText, EnergyText, NetworkPingText }
            .Where(text => text.IsVisible)
            .ToArray();
        var baselines = visible
            .Select(text => CleanupGlyphBaselineMetrics.Baseline(text, HeaderGrid))
            .ToArray();
        if (baselines.Length > 1 && baselines.Max() - baselines.Min() > .5)
            throw new InvalidOperationException(
                "Nickname/CP/Aether glyph baseline differs by more than 0.5 DIP: " +
                string.Join(", ", baselines));
        if (visible.Any(text => text.FontFamily.Source != TargetText.FontFamily.Source))
            throw new InvalidOperationException(
                "Nickname/CP/Aether do not share the selected font family");
        return baselines;
    }

    internal async Task PreviewResult()
    {
        // Does nothing when no service state is present; otherwise that state also becomes the
        // last boss state before the summary is shown.
        if (_serviceState is not { } state) return;
        _lastBoss = state;
        await ShowSummary(state, true);
    }

    /// <summary>
    /// Takes the second FrameworkElement child of the controls panel as the menu button, which
    /// throws if there are fewer than two. It raises a synthetic left-button press through the
    /// scope or overlay menu handler and returns the menu window that handler created.
    /// </summary>
    internal Window PreviewMenu(bool scope = false)
    {
        PreviewPointer(true);
        var button = ((Panel)Controls.Child).Children
            .OfType<FrameworkElement>().Skip(1).First();
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
        { RoutedEvent = UIElement.MouseLeftButtonDownEvent };
        if (scope) ScopeMenu(button, args);
        else OverlayMenu_Click(button, args);
        return _menuWindow!;
    }

    internal async Task VerifyHeaderResultAndMenu(DpsService fake)
    {
        NotificationLifetime.SelfTest();
        var oldWidth = _settings.Meter.Width;
        // 390 DIP is a narrow width, so the long title below has to share the header with the HP
        // bar.
        _settings.Meter.Width = 390;
        var longTitle = (await fake.State()) with
        {
            Target = new DpsTarget("Long boss name to check layout boundaries",
                2400017, true, 50, 1000, false, false, 500)
        };
        var headerState = _serviceState;
        var headerHealthy = _serviceHealthy;
        _serviceState = longTitle;
        _serviceHealthy = true;
        PreviewPointer(true);
        UpdateLayout();
        // Expects the HP pair with the current culture's group separator, for example "500 /
        // 1,000" under a comma separator, and a 50% label.
        if (HpNumbersText.Text != "500 / 1" + Lang.Culture.NumberFormat.NumberGroupSeparator + "000" ||
            HpText.Text != "50%")
            throw new Exception("Confirmed HP pair/percent presentation failed");
        // Both rectangles are mapped into HeaderGrid coordinates, so the containment check
        // compares the text and the track in one space.
        var hpTextBounds = HpNumbersText.TransformToAncestor(HeaderGrid)
            .TransformBounds(new Rect(0, 0, HpNumbersText.ActualWidth, HpNumbersText.ActualHeight));
        var hpTrackBounds = HpTrack.TransformToAncestor(HeaderGrid)
            .TransformBounds(new Rect(0, 0, HpTrack.ActualWidth, HpTrack.ActualHeight));
        if (!hpTrackBounds.Contains(hpTextBounds) || HpFill.Width > HpTrack.ActualWidth)
            throw new Exception("HP text/fill left its health bar");
        // The with expressions change only the HP fields and keep the long title and the rest of
        // the state.
        _serviceState = longTitle with { Target = longTitle.Target with { Hp = 250, HpPct = 25 } };
        DrawNow();
        UpdateLayout();
        if (HpText.Text != "25%" || HpNumbersText.Text[0] != '2')
            throw new Exception("Live HP change did not update header");
        // With no maximum HP, both the percent label and the pair must end in a dash rather than a
        // computed percent.
        _serviceState = longTitle with { Target = longTitle.Target with { MaxHp = null, HpPct = null } };
        DrawNow();
        if (HpText.Text != "—" || !HpNumbersText.Text.EndsWith("—"))
            throw new Exception("Unknown maximum fabricated HP percent");
        _serviceState = headerState;
        _serviceHealthy = headerHealthy;
        _settings.Meter.Width = oldWidth;
        Console.WriteLine(
            "Boss header 107 PASSED: known/changed/unknown HP, text inside bar, long title, 390 DIP.");
        // The expected string keeps the base 170 and the extra 10 apart instead of showing a
        // single sum.
        if (new CharacterResources { AetherBase = 170u, AetherExtra = 10u }.AetherDisplay(180u) != "170(+10)/840")
            throw new Exception("Aether base/bonus display lost separate values");
        var buffName = BuffMetadata.Name(22101011);
        if (string.IsNullOrEmpty(buffName) || BuffMetadata.Image(22101011) is null)
            throw new Exception("Game buff catalog/icon missing");

        // The second block saves every setting it changes and restores them in the finally block,
        // whatever the outcome.
        var state = await fake.State();
        state = state with { FightId = "iteration-104" };
        var oldState = _serviceState;
        var oldBoss = _lastBoss;
        var oldOutside = _settings.PointerOutsideOpacity;
        var oldOpacity = _settings.Opacity;
        var oldFade = _settings.FadeWhenPointerOutside;
        var oldOthers = _settings.ShowOtherPlayers;
        var oldSummaryEnabled = _settings.FightSummary;
        try
        {
            _serviceState = state;
            _serviceHealthy = true;
            _lastBoss = state;
            _settings.FightSummary = true;
            // A 30 percent setting must give window Opacity 0.3 while the pointer is outside, with
            // the content left at 1 so the fade is not applied twice.
            _settings.Opacity = 30;
            PreviewPointer(false);
            if (Math.Abs(Opacity - .3) > .001 || ((FrameworkElement)Content).Opacity != 1)
                throw new Exception(
                    "The slider must set the opacity away from the pointer, in a fight too (owner sheet 02.11)");
            await ShowSummary(state, true);
            // An empty ApplicationIdle dispatch lets the notification window open and lay out
            // before it is measured.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            var result = LastResultNotification ?? throw new Exception("Fight result notification missing");
            if (HeaderGrid.Visibility != Visibility.Visible ||
                SummaryPanel.Visibility == Visibility.Visible ||
                RowsPanel.Visibility != Visibility.Visible)
                throw new Exception("Fight result replaced the main overlay");
            if (Math.Abs(result.Opacity - Opacity) > .001 || ((FrameworkElement)result.Content).Opacity != 1)
                throw new Exception("Result opacity not synchronized or applied twice");
            var attachment = AttachmentSurface.TransformToAncestor(this)
                .TransformBounds(new Rect(0, 0, AttachmentSurface.ActualWidth, AttachmentSurface.ActualHeight));
            // The result must sit at or below the bottom of the attachment surface in screen
            // coordinates, and match its width within 0.5 DIP.
            if (result.Top < Top + attachment.Bottom || Math.Abs(result.Width - attachment.Width) > .5)
                throw new Exception("Fight result not aligned below the last overlay block");
            PreviewPointer(true);
            if (Opacity != 1 || result.Opacity != 1)
                throw new Exception("Hover did not restore all windows");
            // Changing _lastBoss before the click proves the details button uses the result's own
            // fight id, not the newest fight.
            _lastBoss = state with { FightId = "next-battle" };
            result.DetailsButton.RaiseEvent(
                new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            // Polls for up to 40 × 25 ms, about one second, for the fake service to record the
            // details request.
            for (var i = 0; i < 40 && fake.LastPlayerDetailFight != state.FightId; i++)
                await Task.Delay(25);
            if (fake.LastPlayerDetailFight != state.FightId)
                throw new Exception("Result details selected next battle");
            var click = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonDownEvent };
            var othersBefore = _settings.ShowOtherPlayers;
            // Two presses must flip ShowOtherPlayers and then flip it back, and neither press may
            // replace the current service state.
            ModeDps_Click(PersonalDpsButton, click);
            if (_settings.ShowOtherPlayers == othersBefore || !ReferenceEquals(_serviceState, state))
                throw new Exception("One-button mode failed or reset battle");
            ModeDps_Click(PersonalDpsButton, click);
            if (_settings.ShowOtherPlayers != othersBefore)
                throw new Exception("One-button mode cannot switch back");
            // A 290×150 menu at an anchor at (1800,1000) would reach x 2090 and y 1150 on a
            // 1920×1080 monitor, so it must open to the left and upward.
            var placement = OverlayMenuWindow.Placement(
                new Rect(1800, 1000, 24, 24), new Size(290, 150), new Rect(0, 0, 1920, 1080));
            if (placement.Right > 1920 || placement.Bottom > 1080 ||
                placement.Left >= 1800 || placement.Top >= 1000)
                throw new Exception("Menu did not fall back left/up within monitor");
            var beforeMenu = new Point(Left, Top);
            var menu = PreviewMenu();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (menu.Owner != this || !menu.Topmost || new Point(Left, Top) != beforeMenu || menu.Opacity != 1)
                throw new Exception("Owned menu layering/opacity moved the main overlay");
            // The menu must stay within the owner's work area; this is the same area the ticket
            // fitting uses.
            var area = WindowDrag.OwnerWorkArea(this);
            if (menu.Left < area.Left || menu.Top < area.Top ||
                menu.Left + menu.ActualWidth > area.Right ||
                menu.Top + menu.ActualHeight > area.Bottom)
                throw new Exception("Native menu escaped monitor");
            menu.Close();
            result.Close();
            // Removes the fight from the notified set so later runs can notify for the same id
            // again.
            _resultNotified.Remove(state.FightId);
            _serviceState = null;
            PreviewPointer(false);
            if (Math.Abs(Opacity - .3) > .001)
                throw new Exception("Idle final opacity differs from combat");
            Console.WriteLine(
                "Iteration 104 PASSED: final 30% idle/combat, shared opacity without double fade, independent result and snapshot, single mode button, menu edge placement, 10-second lifetime/queue/pause.");
        }
        finally
        {
            _serviceState = oldState;
            _lastBoss = oldBoss;
            _settings.PointerOutsideOpacity = oldOutside;
            _settings.Opacity = oldOpacity;
            _settings.FadeWhenPointerOutside = oldFade;
            _settings.ShowOtherPlayers = oldOthers;
            _settings.FightSummary = oldSummaryEnabled;
            // Re-applies the hovered look after the settings are restored, so the restored values
            // take effect right away.
            PreviewPointer(true);
        }
    }
    /// <summary>
    /// Renders the window at 96 DPI and draws guides over it: a green 24-DIP box 2 DIP below the
    /// header top, a red box inside header row 1 inset 4 DIP at top and bottom, and white lines at
    /// the header's left and right edges. The result is saved as a PNG in the given directory.
    /// </summary>
    private void SaveOverlayBoundsPreview(string directory)
    {
        UpdateLayout();
        var surface = new RenderTargetBitmap(
            (int)Math.Ceiling(ActualWidth), (int)Math.Ceiling(ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        surface.Render(this);
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawImage(surface, new Rect(0, 0, ActualWidth, ActualHeight));
            var header = HeaderGrid.TransformToAncestor(this)
                .TransformBounds(new Rect(0, 0, HeaderGrid.ActualWidth,
                    HeaderGrid.ActualHeight));
            var separator = header.Top + HeaderGrid.RowDefinitions[0].ActualHeight;
            // A null brush draws only the outlines, so the rendered overlay stays visible inside
            // the guide boxes.
            context.DrawRectangle(null!, new Pen(Brushes.LimeGreen, 1),
                new Rect(header.Left, header.Top + 2, header.Width, 24));
            context.DrawRectangle(null!, new Pen(Brushes.IndianRed, 1),
                new Rect(header.Left, separator + 4, header.Width,
                    HeaderGrid.RowDefinitions[1].ActualHeight - 8));
            context.DrawLine(new Pen(Brushes.White, 1),
                new Point(header.Left, header.Top),
                new Point(header.Left, header.Bottom));
            context.DrawLine(new Pen(Brushes.White, 1),
                new Point(header.Right, header.Top),
                new Point(header.Right, header.Bottom));
        }
        var bitmap = new RenderTargetBitmap(surface.PixelWidth, surface.PixelHeight,
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(Path.Combine(directory, "overlay-safe-guides.png"));
        encoder.Save(file);
    }
    /// <summary>
    /// Forces full visibility, then renders at the given scale: a 400×300 DIP window at 1.5 becomes
    /// 600×450 pixels at 144 DPI. The bitmap must pass the content check before it is saved. The
    /// controller target and the window Opacity are restored in finally, even when the check
    /// throws.
    /// </summary>
    private void SaveOverlayDpiPreview(string directory, string file, double dpiScale)
    {
        var beforeTarget = VisibilityController.Target;
        var beforeOpacity = Opacity;
        try
        {
            VisibilityController.Apply(1);
            DrawNow();
            UpdateLayout();
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(ActualWidth * dpiScale),
                (int)Math.Ceiling(ActualHeight * dpiScale),
                96 * dpiScale, 96 * dpiScale, PixelFormats.Pbgra32);
            bitmap.Render(this);
            VerifyOverlayBitmapContent(bitmap, file);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var target = File.Create(Path.Combine(directory, file));
            encoder.Save(target);
        }
        finally
        {
            VisibilityController.Apply(beforeTarget);
            Opacity = beforeOpacity;
        }
    }
    /// <summary>
    /// Rejects a render that is mostly transparent or nearly gray. Pbgra32 stores B, G, R, A, so
    /// offset + 3 is alpha. A pixel counts as painted when alpha exceeds 16, and as colored when
    /// its channel spread exceeds 12. A 600×450 render needs 67,500 painted pixels and 100 colored
    /// ones.
    /// </summary>
    private void VerifyOverlayBitmapContent(RenderTargetBitmap bitmap, string file)
    {
        // Four bytes per pixel with no padding, so a row is exactly width × 4 bytes.
        var stride = bitmap.PixelWidth * 4;
        var pixels = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(pixels, stride, 0);
        var painted = 0;
        var colored = 0;
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            if (pixels[offset + 3] <= 16) continue;
            painted++;
            var channelRange = Math.Max(pixels[offset],
                Math.Max(pixels[offset + 1], pixels[offset + 2])) -
                Math.Min(pixels[offset], Math.Min(pixels[offset + 1], pixels[offset + 2]));
            if (channelRange > 12) colored++;
        }
        if (painted < bitmap.PixelWidth * bitmap.PixelHeight / 4 || colored < 100)
            throw new Exception(
                $"Blank overlay DPI artifact {file}: alpha={painted}, color={colored}, " +
                $"windowOpacity={Opacity}, contentOpacity={((FrameworkElement)Content).Opacity}, " +
                $"visibility={Visibility}, controller={VisibilityController.Target}, " +
                $"hover={_hover}, lowLoad={RenderPolicy.LowLoad}");
        Console.WriteLine(
            $"DPI artifact {file}: {bitmap.PixelWidth}x{bitmap.PixelHeight}, alpha={painted}, color={colored}");
    }
    internal CharacterResources ResourceValues { get; set; } = new();

    /// <summary>
    /// Wires the card clip, the pointer-leave timer and the post-render fit; these handlers are
    /// attached once and stay for the window's life.
    /// </summary>
    private void InitializeTicketLayout()
    {
        // The transparent outer card may scroll independently, so the visible
        // ticket surface itself must own its rounded clip.
        Card.ClipToBounds = true;
        // The clip is rebuilt on every size change, so the 14-DIP rounded corners follow the
        // card's current size.
        Card.SizeChanged += (_, _) => Card.Clip = new RectangleGeometry(
            new Rect(0, 0, Card.ActualWidth, Card.ActualHeight), 14, 14);
        // The timer acts as a one-shot: it stops itself before dropping hover, so it fires once
        // per leave.
        _pointerLeaveDelay.Tick += (_, _) =>
        {
            _pointerLeaveDelay.Stop();
            SetCardHover(false);
        };
        Closed += (_, _) => _pointerLeaveDelay.Stop();
        // Fitting waits for the first render so ActualHeight values of the strip and pets panel
        // are known.
        ContentRendered += (_, _) => FitTicketContent();
    }

    private Rect OverlayWorkArea() => WindowDrag.OwnerWorkArea(this);

    /// <summary>
    /// Limits the scroll area to the work area minus the visible fixed strips. Scale is clamped to
    /// 50–200 percent. For example, Scale 150, area height 1040 and 100 fixed pixels give (1040 −
    /// 24 − 100) / 1.5 − 4 ≈ 606.7, never less than 1.
    /// </summary>
    private void FitTicketContent()
    {
        if (_settings is null) return;
        var scale = Math.Clamp(_settings.Scale, 50, 200) / 100.0;
        var area = OverlayWorkArea();
        var fixedContentPixels =
            (CubeStrip.Visibility == Visibility.Visible ? CubeStrip.ActualHeight : 0) +
            (PetsPanel.Visibility == Visibility.Visible ? PetsPanel.ActualHeight : 0);
        // WPF sizes MaxHeight in DIPs of the scaled content. ActualHeight is in
        // physical pixels under a Layout scale, so convert it before measuring;
        // otherwise a 150% overlay clips its final player rows.
        CardScroll.MaxHeight = Math.Max(1,
            (area.Height - 24 - fixedContentPixels) / scale - 4);
        // MaxHeight is never set below MinHeight, which keeps the pair consistent on a short work
        // area.
        MaxHeight = Math.Max(MinHeight, area.Height);
        if (_fullSizeUserSet)
        {
            // Once the user has sized the window, the minimums come from the full-layout helpers
            // and the maximums from the work area, never below those minimums.
            MinWidth = MinimumFullWidth();
            MinHeight = MinimumFullHeight();
            MaxWidth = Math.Max(MinWidth, area.Width);
            MaxHeight = Math.Max(MinHeight, area.Height);
        }
        CardScroll.ClipToBounds = true;
        // A manual split keeps a stable window height. After loading a compact
        // profit-only fragment, the next user-sized fight must be permitted to
        // return to full content; otherwise ordinary fights keep the compact
        // header's minimum height. Until the user sizes the window, its width
        // follows the card too.
        if (!_compactLayoutActive && !_fullSizeUserSet)
            SizeToContent = SizeToContent.WidthAndHeight;
    }
    /// <summary>
    /// Entering cancels any pending leave and sets hover at once. Leaving starts the delay only if
    /// it is not already running, so repeated leave events do not restart the countdown.
    /// </summary>
    private void SetCardPointer(bool inside)
    {
        if (inside)
        {
            _pointerLeaveDelay.Stop();
            SetCardHover(true);
        }
        else if (!_pointerLeaveDelay.IsEnabled)
        {
            _pointerLeaveDelay.Start();
        }
    }

    /// <summary>
    /// Hover is shared state: the expanded layout and the opacity target are both re-applied from
    /// it, in that order.
    /// </summary>
    private void SetCardHover(bool hover)
    {
        _hover = hover;
        ApplyExpanded();
        ApplyWindowOpacityTarget();
    }

    /// <summary>
    /// Sets the pointer state at once, without the leave delay. Setting _startupVisibleUntil to
    /// MinValue ends the startup visibility period, so opacity follows only hover. The final
    /// UpdateLayout lets callers measure the result right away.
    /// </summary>
    internal void PreviewPointer(bool hover)
    {
        _pointerLeaveDelay.Stop();
        _startupVisibleUntil = DateTime.MinValue;
        _hover = hover;
        _pointerIsInside = hover;
        DrawNow();
        ApplyExpanded();
        ApplyWindowOpacityTarget();
        UpdateLayout();
    }
}
