using System.IO;
using System.Media;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

public partial class MainWindow
{
    /// <summary>
    /// Keep this list and the alert-sound choices in the same spelling, because the chosen sound is
    /// matched against these names.
    /// </summary>
    private static readonly string[] AlertSounds = { "chime", "bell", "ping", "default" };
    private static readonly int[] AlertLeads = { 1, 3, 5, 10, 15, 30 };
    private static readonly TimeSpan MapFocusFor = TimeSpan.FromMinutes(30);
    private static readonly byte[] ChimeWav = ReadChime();
    private static int _chimeVolume = -1;
    private static string _siteHost = "https://tracker-site.example";

    private static readonly string[] NewsUrls =
    {
        "https://tracker-site.example/tracker/news.json",
        "https://tracker-mirror.example/tracker/news.json",
    };

    /// <summary>
    /// The cache path comes from AppContext.BaseDirectory, not the working directory, so it stays
    /// the same however the app is started.
    /// </summary>
    private static readonly string NewsCache = Path.Combine(AppContext.BaseDirectory, "tracker-news-cache.json");
    private static readonly HttpClient NewsHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// An assembly without a version falls back to 0.0, so comparisons never see null, and any real
    /// version with a non-zero part compares as newer.
    /// </summary>
    private static readonly Version AppVersion = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0);
    /// <summary>
    /// This client is kept apart from NewsHttp because HttpClient.Timeout covers every request of a
    /// client and can't be changed after the first one. The 8-second news limit would cut off long
    /// transfers.
    /// </summary>
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>Artwork per purchase length in days: a shape (circle "cx cy r" or path data),
    /// its stroke colour and opacity, its fill colour and opacity, and the stroke width.</summary>
    private static readonly Dictionary<int, (string Shape, string? Stroke, double StrokeOpacity,
        string? Fill, double FillOpacity, double Width)[]> BuyArt = new()
    {
        [7] =
        [
            ("60 60 42", "#9BB7F1", 0.55, null, 0, 1),
            ("60 60 35", "#B6CAFF", 0.3, null, 0, 1),
            ("M60 28 V39 M60 82 V93 M28 60 H39 M82 60 H93", "#B6CAFF", 1, null, 0, 1),
            ("M60 42 V62 L73 71", "#E3E9FF", 1, null, 0, 3),
            ("60 60 4", null, 0, "#B6C9FF", 1, 0),
            ("M60 5 L64 12 L60 19 L56 12 Z M103 60 L107 67 L103 74 L99 67 Z M16 60 L20 67 L16 74 L12 67 Z",
                null, 0, "#D8E4FF", 1, 0),
        ],
        [30] =
        [
            ("60 60 48", "#D0C5FF", 0.3, null, 0, 1),
            ("60 60 38", "#C9D8FF", 0.5, null, 0, 1),
            ("M60 14 L70 48 L105 60 L70 71 L60 106 L49 71 L15 60 L49 48 Z", "#E9E5FF", 1, "#C9D1FF", 0.12, 2),
            ("M60 30 L67 52 L89 60 L67 68 L60 91 L52 68 L30 60 L52 52 Z", null, 0, "#BEC5FF", 0.6, 0),
            ("M60 42 L66 55 L79 60 L66 65 L60 78 L54 65 L41 60 L54 55 Z", null, 0, "#FFFFFF", 1, 0),
        ],
        [90] =
        [
            ("60 60 39", "#A9BBF1", 0.4, null, 0, 1),
            ("M60 88 C54 79 45 64 27 59 L36 73 C25 72 18 67 12 60 C18 83 34 96 59 96 M61 88 C67 79 76 64 94 59 L85 73 C96 72 103 67 109 60 C103 83 87 96 62 96",
                "#CBD6FF", 1, "#A8BEFF", 0.25, 1.5),
            ("M60 26 L74 55 L60 82 L46 55 Z", "#E0E8FF", 1, "#A6B9FF", 0.3, 2),
            ("M60 37 V69 M48 55 H72", "#EFF3FF", 1, null, 0, 1),
        ],
        [365] =
        [
            ("60 60 43", "#E6C887", 0.5, null, 0, 1),
            ("M19 48 L38 63 L59 33 L81 63 L101 48 L94 85 L26 85 Z", "#F8E1A3", 1, "#E6CD92", 0.19, 2),
            ("M31 76 H88 M27 87 H94", "#F9E4AD", 1, null, 0, 2),
            ("M60 6 L64 15 L60 24 L56 15 Z M18 31 L21 37 L18 43 L15 37 Z M102 31 L105 37 L102 43 L99 37 Z",
                null, 0, "#F9E8B8", 1, 0),
            ("60 62 5", null, 0, "#FCE7AA", 1, 0),
        ],
    };

    private static readonly string[] LootOrder = { "gather", "drop", "box", "quest", "other" };

    /// <summary>Short day name in the interface language, first letter capitalised.</summary>
    internal static string DayShort(DayOfWeek d)
    {
        // ToUpper uses the interface culture, so that language's casing rules apply. A one-letter
        // abbreviation still works because Substring(1) then yields an empty string. For example,
        // "пн" becomes "Пн".
        string name = Lang.Culture.DateTimeFormat.GetAbbreviatedDayName(d);
        return char.ToUpper(name[0], Lang.Culture) + name.Substring(1);
    }

    /// <summary>True when the map knows a fresh own position with a heading.</summary>
    internal static bool HasHeading(MapView view)
        => view?.Self is { Fresh: true, Heading: not null };

    /// <summary>
    /// BeginInvoke runs ShowRankPlace on the window's thread and returns at once, so whoever raises
    /// the placement never waits on the UI.
    /// </summary>
    private void Rank_Placed(DpsRecords.Kill kill)
        => Dispatcher.BeginInvoke(new Action(() => ShowRankPlace(kill)));

    /// <summary>One schedule group's nearest events, with the end of their window if they have one.</summary>
    private record EventRow(string Group, DateTimeOffset At, List<GameSchedule.ScheduledEvent> Events,
        DateTimeOffset? WindowEnd);

    /// <summary>One item of patch notes as the site publishes them (/tracker/news.json): a version,
    /// its date, a short headline for the row and the texts that land in its popup.
    /// Pictures may accompany an entry: one embedded among its items (<paramref name="image"/>),
    /// shown after a given number of lines, and ones joined under the list (<paramref name="shots"/>).</summary>
    public sealed partial record NewsEntry(string version, string date, string title, string[] items,
        string? title_en = null, string[]? items_en = null, string? sha256 = null,
        string? image = null, int image_after = 0, string[]? shots = null)
    {
        public string When
        {
            get
            {
                // A date that doesn't parse is shown exactly as written instead of being dropped.
                // The version is always appended.
                string d = DateTime.TryParse(date, out DateTime dt)
                    ? dt.ToString("d MMMM yyyy", Lang.Culture) : date;
                return d + (Lang.Language == "en" ? " · version " : Lang.L("cs150")) + version;
            }
        }

        /// <summary>
        /// In English, an entry without title_en shows its base title.
        /// </summary>
        public string DisplayTitle => Lang.Language == "en" ? title_en ?? title : title;

        /// <summary>
        /// items_en replaces the whole list. Lines are never mixed between the two languages, even
        /// when one list is shorter.
        /// </summary>
        public string[] DisplayItems => Lang.Language == "en" ? items_en ?? items : items;

        /// <summary>The illustration, set through <see cref="image"/>; in an English
        /// session the "-en" variant is used.</summary>
        public ImageSource? Picture => image is null ? null : EventIcons.Get(
            Lang.Language == "en" ? image + "-en" : image, "news");

        /// <summary>Lines up to the picture; the rest follow it.</summary>
        public IEnumerable<string> ItemsBeforePicture => Picture is null
            ? DisplayItems : DisplayItems.Take(image_after);

        /// <summary>
        /// Both halves test Picture, so an image that isn't found keeps every line before the split
        /// and none are lost. image_after counts displayed lines: 0 puts the picture first, and a
        /// value past the end puts it last. With 5 lines and image_after 2, the split is 2 lines
        /// before and 3 after.
        /// </summary>
        public IEnumerable<string> ItemsAfterPicture => Picture is null
            ? Array.Empty<string>() : DisplayItems.Skip(image_after);

        /// <summary>Pictures joined under the list; an English session picks the variants whose
        /// name carries the "-en" suffix (only those that are found are shown).</summary>
        public ImageSource[] ShotPictures => (shots ?? Array.Empty<string>())
            .Select(s => EventIcons.Get(Lang.Language == "en" ? s + "-en" : s, "news"))
            .Where(p => p is not null).ToArray()!;

        /// <summary>
        /// ShotPictures is rebuilt on every read, so this property and ShotsLabel each look the
        /// images up again.
        /// </summary>
        public Visibility ShotsVisibility => ShotPictures.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The count covers pictures actually found, not the names listed in shots.
        /// </summary>
        public string ShotsLabel => Lang.L("newsShots", ShotPictures.Length);

        /// <summary>What the reading state remembers.</summary>
        public string Key => date + "|" + version + "|" + title;
    }
}
