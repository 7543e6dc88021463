/*
 * Builds a 1200×630 image of a single kill from a kill record. Render first loads the class icons
 * asynchronously, then draws the background, the player's name and class, the boss, a rank box,
 * four number tiles and up to six party rows onto a DrawingVisual, and rasterizes that into a
 * frozen bitmap. SaveAndCopy then writes the bitmap as a timestamped PNG and tries to place it on
 * the clipboard. Every label goes through Text, and ClassName, Short and TopPercent format the
 * values through Lang.Language and Lang.Culture, so the language setting changes both the wording
 * and the number format.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AionDropTracker.Services;

/// <summary>
/// Рисует «карточку килла» 1200×630: персонаж, босс, места в рейтинге урона,
/// плитки с цифрами боя и состав группы.
/// </summary>
internal static class KillCard
{
    /// <summary>
    /// In English only "Fighter" is renamed. Any other language uses the Russian table. An unknown
    /// name passes through unchanged in both cases.
    /// </summary>
    internal static string ClassName(string cls)
    {
        if (Lang.Language == "en")
        {
            return cls == "Fighter" ? "Brawler" : cls;
        }
        return cls switch
        {
            "Gladiator" => "Гладиатор",
            "Templar" => "Страж",
            "Ranger" => "Стрелок",
            "Assassin" => "Убийца",
            "Elementalist" => "Заклинатель",
            "Sorcerer" => "Волшебник",
            "Cleric" => "Целитель",
            "Chanter" => "Чародей",
            "Fighter" => "Мастер кулака",
            _ => cls,
        };
    }

    /// <summary>
    /// For example, 1234567 gives 1.234567 and then "1.23M", and 1500 gives "1.5K". Because the
    /// checks use &gt;=, exactly 1000 becomes "1.0K". Values below 1000, including negative ones,
    /// are printed as plain numbers.
    /// </summary>
    internal static string Short(long v)
    {
        if (v >= 1_000_000)
        {
            return (v / 1e6).ToString("0.00", Lang.Culture) + "M";
        }
        if (v >= 1000)
        {
            return (v / 1000.0).ToString("0.0", Lang.Culture) + "K";
        }
        return v.ToString(Lang.Culture);
    }

    /// <summary>
    /// The percentage is rounded up: place 14 of 312 is 4.49, which becomes 5. Place 1 of 400 is
    /// 0.25, which becomes 1, and Max keeps the result at 1 or more. A total of zero or less gives
    /// 100.
    /// </summary>
    internal static int TopPercent(int place, int of) => of > 0 ? Math.Max(1, (int)Math.Ceiling(place * 100.0 / of)) : 100;

    internal static async Task<BitmapSource> Render(DpsRecords.Kill kill, string server, Icons icons)
    {
        DpsRecords.Player self = kill.Self;
        // All icons are loaded before the DrawingContext opens, because the drawing block below is
        // synchronous.
        ImageSource? classIcon = await icons.ClassOfAsync(self.Class.ToLowerInvariant());
        Dictionary<string, ImageSource?> partyIcons = [];
        foreach (DpsRecords.Player p in kill.Players)
        {
            // A class is requested only while its cached entry is missing or null, so repeated
            // classes reuse the icon that was already loaded.
            partyIcons[p.Class] = partyIcons.GetValueOrDefault(p.Class) ?? await icons.ClassOfAsync(p.Class.ToLowerInvariant());
        }

        bool en = Lang.Language == "en";
        Color cream = Color.FromRgb(255, 210, 122);
        Color lav = Color.FromRgb(202, 174, 255);
        Color muted = Color.FromRgb(164, 169, 194);
        DrawingVisual visual = new();
        // All drawing has to finish inside this block, because disposing the context closes the
        // visual's content before it is rendered below.
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(8, 15, 31), Color.FromRgb(32, 20, 58), 25), null, new Rect(0, 0, 1200, 630));
            dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(14, 24, 47), Color.FromRgb(28, 25, 52), 25), new Pen(new SolidColorBrush(Color.FromArgb(85, 194, 170, 255)), 1), new Rect(40, 38, 1120, 554), 22, 22);

            Text(dc, "AlroDor · TeamMate", 24, lav, 78, 60, true);
            Text(dc, en ? "DPS ranking" : "Рейтинг урона", 17, muted, 960, 66, false);
            // иконка класса персонажа перед ником
            if (classIcon is not null)
            {
                dc.DrawImage(classIcon, new Rect(78, 112, 44, 44));
            }
            // When the 44 px icon is drawn, the name moves 56 px to the right to leave room for
            // it.
            Text(dc, self.Name, 40, Colors.White, classIcon is not null ? 134 : 78, 108, true);
            Text(dc, ClassName(self.Class) + " · " + server, 19, Color.FromRgb(179, 169, 210), 80, 166, false);
            Text(dc, kill.Boss, 26, cream, 80, 204, true);

            Rect rankBox = new(780, 108, 340, 140);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(40, 255, 210, 122)), new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 210, 122)), 1.5), rankBox, 16, 16);
            Text(dc, en ? "This week, class" : "Место за неделю в классе", 15, muted, rankBox.X + 20, rankBox.Y + 16, false);
            Text(dc, "#" + kill.Place, 54, cream, rankBox.X + 20, rankBox.Y + 40, true);
            Text(dc, (en ? "of " : "из ") + kill.Of.ToString("N0", Lang.Culture) + (en ? $" · top {TopPercent(kill.Place, kill.Of)}%" : $" · топ {TopPercent(kill.Place, kill.Of)}%"), 18, Colors.White, rankBox.X + 130, rankBox.Y + 66, false);
            if (kill.Record)
            {
                Text(dc, en ? "★ new personal best" : "★ личный рекорд", 15, cream, rankBox.X + 20, rankBox.Y + 108, true);
            }

            Tile(dc, "DPS", Short(kill.Dps(self)), 82, 262);
            Tile(dc, en ? "Damage" : "Урон", Short(self.Damage), 348, 262);
            Tile(dc, en ? "Fight" : "Бой", TimeSpan.FromSeconds(kill.Seconds).ToString(@"m\:ss"), 614, 262);
            // A dash is shown when AllPlace is zero or less, meaning there is no all-time rank.
            Tile(dc, en ? "All time" : "За всё время", kill.AllPlace > 0 ? $"#{kill.AllPlace} / {kill.AllOf:N0}" : "—", 880, 262);

            Text(dc, en ? "Party" : "Группа", 19, Color.FromRgb(205, 190, 238), 82, 380, true);
            int n = 0;
            // Rows fill two columns that are 520 px apart, with rows 40 px apart. Index 0 is drawn
            // at (82,418), index 1 at (602,418) and index 2 at (82,458).
            foreach (DpsRecords.Player p in kill.Players.OrderByDescending(p => p.Damage).Take(6))
            {
                double x = 82 + n % 2 * 520;
                double y = 418 + n / 2 * 40;
                n++;
                // маленькая иконка класса перед ником
                if (partyIcons.GetValueOrDefault(p.Class) is { } pi)
                {
                    dc.DrawImage(pi, new Rect(x, y, 26, 26));
                }
                Text(dc, p.Name, 16, p.Self ? cream : Color.FromRgb(231, 232, 244), x + 36, y + 2, p.Self);
                // When Total is zero or less, the share shows 0.0 instead of dividing by it.
                Text(dc, Short(kill.Dps(p)) + "/s · " + (kill.Total > 0 ? p.Damage * 100.0 / kill.Total : 0).ToString("0.0", Lang.Culture) + "%", 15, muted, x + 300, y + 3);
            }

            Text(dc, "alrodor.example/tracker/ranking", 17, lav, 82, 552, true);
            Text(dc, en ? "Free meter · TeamMate" : "Бесплатный метр · TeamMate", 15, muted, 900, 555);
        }

        // At 96 DPI one drawing unit equals one pixel, so the bitmap matches the 1200×630 layout
        // exactly.
        RenderTargetBitmap bitmap = new(1200, 630, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only and usable from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Сохраняет карточку PNG-файлом в «Картинки/AlroDor», копирует её
    /// в буфер обмена и возвращает путь к папке.</summary>
    internal static string SaveAndCopy(BitmapSource bitmap)
    {
        // CreateDirectory does nothing if the folder already exists.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AlroDor");
        Directory.CreateDirectory(dir);
        // The name uses local time to the second, so two saves within the same second use the same
        // path and File.Create replaces the earlier file.
        string file = Path.Combine(dir, $"kill-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream stream = File.Create(file))
        {
            encoder.Save(stream);
        }
        // буфер обмена может быть занят другим процессом
        try
        {
            Clipboard.SetImage(bitmap);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
        }
        // The method returns the folder, not the file path.
        return dir;
    }

    /// <summary>
    /// Each tile is 240×93. The callers space tiles 266 px apart, which leaves a 26 px gap between
    /// them.
    /// </summary>
    private static void Tile(DrawingContext dc, string label, string value, double x, double y)
    {
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(42, 186, 169, 237)), new Pen(new SolidColorBrush(Color.FromArgb(45, 202, 185, 247)), 1), new Rect(x, y, 240, 93), 13, 13);
        Text(dc, label, 14, Color.FromRgb(164, 169, 194), x + 16, y + 14, false);
        Text(dc, value, 26, Color.FromRgb(242, 232, 255), x + 16, y + 43, true);
    }

    private static void Text(DrawingContext dc, string text, double size, Color color, double x, double y, bool bold = false)
    {
        // The bold flag selects SemiBold rather than Bold. A pixelsPerDip of 1 matches the 96 DPI
        // target bitmap.
        FormattedText ft = new(text, Lang.Culture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, new SolidColorBrush(color), 1);
        dc.DrawText(ft, new Point(x, y));
    }

    internal static void SelfTest()
    {
        // These cases cover rounding up (14 of 312 gives 5), the last place (3 of 3 gives 100) and
        // an empty total (of 0 gives 100).
        if (TopPercent(1, 400) != 1 || TopPercent(14, 312) != 5 || TopPercent(3, 3) != 100 || TopPercent(1, 0) != 100)
        {
            throw new Exception("KillCard top percent");
        }
        // The expected value is formatted with the same culture, so the check passes whatever
        // decimal separator that culture uses.
        if (Short(1234567) != (1.23).ToString("0.00", Lang.Culture) + "M" || Short(999) != "999")
        {
            throw new Exception("KillCard short numbers");
        }
    }
}
