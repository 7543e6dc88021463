/*
 * Runs an end-to-end check of packet decoding and the gathering radar UI, and throws on the first
 * failed check. It first runs the static self tests of the readers, decoder and radar. It then
 * checks the gathering catalog's size and its embedded icons. For each language and two meter
 * widths, it opens an overlay, attaches a resource card and a selection window, and checks layout,
 * attachment chain membership and row filtering. Each pass closes its windows in a finally block.
 * The run ends by confirming that no user settings were read, then prints a pass line.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using AionDropTracker.Services;
using AionDropTracker.Services.Packets;

namespace AionDropTracker;

internal static class IntegrationSelfTest
{
    internal static async Task Run()
    {
        // The run needs smoke mode. Without it, an InvalidOperationException is thrown before any
        // window or config is created.
        if (!App.Smoke) throw new InvalidOperationException("Integration checks require isolated smoke mode");
        // Fixes the language and a default appearance before the static self tests, so they run
        // under known settings.
        Lang.Apply("ru"); RenderPolicy.Apply(new AppearanceConfig());
        ContentsResourceReader.SelfTest(); Characters.ResourceIdentitySelfTest();
        PacketDecoder.FramingSelfTest(); PacketDecoder.HiddenCubeKeySelfTest(); PacketDecoder.KoreanNameSelfTest();
        PacketDecoder.PositionTimestampSelfTest(); PacketDecoder.InvalidArrivalSelfTest(); PacketDecoder.DeathSelfTest();
        CubeNativePosition.SelfTest(); GatheringRadar.SelfTest(); GatheringProtocolCheck.SelfTest();
        var catalog = new GatheringCatalog();
        // The catalog must hold exactly 72 kinds with 142 environment ids in total, so a change in
        // either count fails the run.
        if (catalog.All.Count != 72 ||
            catalog.All.Sum(k => k.EnvironmentIds.Length) != 142) throw new Exception("Gathering catalog size changed");
        foreach (var kind in catalog.All)
            if (catalog.Icon(kind.Key) is null) throw new Exception($"Missing original gathering icon {kind.Key}");
        // Each overlay must be a BitmapSource of exact pixel size: 72x72 for shugo and 256x256 for
        // both keys. A null result or another image type fails the pattern match.
        if (!(EventIcons.Overlay("shugo") is System.Windows.Media.Imaging.BitmapSource shugo && shugo.PixelWidth == 72 && shugo.PixelHeight == 72) ||
            !(EventIcons.Overlay("shugokey") is System.Windows.Media.Imaging.BitmapSource shugoKey && shugoKey.PixelWidth == 256 && shugoKey.PixelHeight == 256) ||
            !(EventIcons.Overlay("cubekey") is System.Windows.Media.Imaging.BitmapSource key && key.PixelWidth == 256 && key.PixelHeight == 256))
            throw new Exception("Original game Shugo/key icons were not compiled into the candidate");
        foreach (var language in new[] { "ru", "en" })
        {
            Lang.Apply(language);
            // Each language is tried with a narrow and a wide meter width, which gives four passes
            // in all.
            foreach (int width in new[] { 280, 390 })
            {
                var config = new AppearanceConfig();
                config.Overlay.MigrateApprovedLayout(); config.Overlay.Meter.Width = width; config.Overlay.OnlyOverGame = false;
                OverlayWindow? overlay = new(config, false) { ShowActivated = false, Left = 25, Top = 25 };
                ResourceRadarWindow? resourceWindow = null;
                ResourceSelectionWindow? selectionWindow = null;
                try
                {
                    // Awaiting an empty dispatch at ApplicationIdle lets pending layout and
                    // rendering finish before any size is read.
                    overlay.Show(); await overlay.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                    var kind = catalog.All[0];
                    // The node sits at (300, 400, 1200), and its direction is taken from a
                    // position at the origin.
                    var node = new GatheringRadar.Node(1, kind.EnvironmentIds[0], 300, 400, 1200, 1, DateTime.UtcNow);
                    resourceWindow = new ResourceRadarWindow(overlay, catalog);
                    resourceWindow.Update(kind, node, new CubeNativePosition.Position(0, 0, 0, 0).Towards(node.X, node.Y, node.Z));
                    resourceWindow.Show(); await resourceWindow.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                    var content = resourceWindow.Content as System.Windows.FrameworkElement;
                    // Maps the content's render size into window coordinates. The check fails on a
                    // non-finite height, a height under 35, or a card larger than the window by
                    // more than 1 unit in either axis.
                    var card = content?.TransformToAncestor(resourceWindow).TransformBounds(new System.Windows.Rect(content.RenderSize));
                    if (content is null || !double.IsFinite(resourceWindow.ActualHeight) || resourceWindow.ActualHeight < 35 ||
                        !card.HasValue || card.Value.Width > resourceWindow.ActualWidth + 1 ||
                        card.Value.Height > resourceWindow.ActualHeight + 1)
                        throw new Exception($"Gathering card overflow: {language}/{width}; card={resourceWindow.ActualWidth}x{resourceWindow.ActualHeight}; content={(resourceWindow.Content as System.Windows.FrameworkElement)?.ActualWidth}x{(resourceWindow.Content as System.Windows.FrameworkElement)?.ActualHeight}; desired={(resourceWindow.Content as System.Windows.FrameworkElement)?.DesiredSize}");
                    // The card must join the overlay's shared chain and leave it on close. Setting
                    // the variable to null keeps the finally block from closing it a second time.
                    var chain = OverlayLayoutManager.For(overlay);
                    if (!chain.Windows.Contains(resourceWindow)) throw new Exception("Resource card missing from shared attachment chain");
                    resourceWindow.Close(); resourceWindow = null;
                    if (chain.Windows.Any(w => w is ResourceRadarWindow)) throw new Exception("Closed resource card remained in attachment chain");
                    selectionWindow = new ResourceSelectionWindow(catalog, new GatheringSettings(), () => { }, false) { Owner = overlay };
                    selectionWindow.Show(); await selectionWindow.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                    if (!selectionWindow.IsVisible) throw new Exception("Gathering menu failed to render");
                    // A page-mode window with its content cleared is never shown and serves only
                    // for RowsFor queries. A two-character prefix of the first kind's Ru name must
                    // match at least one row, an empty filter must match every row, and "zzzz"
                    // must match none.
                    var resourcePage = new ResourceSelectionWindow(catalog, new GatheringSettings { Accepted = true }, () => { }, true) { Content = null! };
                    if (resourcePage.RowsFor(catalog.All[0].Ru[..2]) == 0 ||
                        resourcePage.RowsFor("") != catalog.All.Count ||
                        resourcePage.RowsFor("zzzz") != 0)
                        throw new Exception("Resource list lost its rows after the page moved into the main window");
                }
                finally { selectionWindow?.Close(); resourceWindow?.Close(); overlay.Close(); }
            }
        }
        // Any read of user data during the run counts as a failure.
        if (App.UserDataReads != 0) throw new Exception("Integration tests read user settings");
        Console.WriteLine("Integrated resources/navigation UI PASSED: wallet73, hidden keys, Korean identity, Steam/PURPLE geometry/proof, separate gathering cache, original game icons, RU/EN menus/cards and attachment cleanup");
    }
}
