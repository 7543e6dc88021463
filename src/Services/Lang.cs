/*
 * Lang holds the UI language ("ru" or "en") and switches it at run time. It sets the thread
 * cultures, swaps a merged resource dictionary and updates the language of open windows. L turns
 * resource keys into formatted text. SelfTest checks that the two string dictionaries share keys
 * and that live switching reaches bound text and MainWindow.SiteBase. It also scans source files
 * for Cyrillic outside comments.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AionDropTracker.Services;

public static class Lang
{
    /// <summary>"ru" (default) or "en".</summary>
    public static string Language { get; private set; } = "ru";
    /// <summary>
    /// "en" maps to en-GB, and anything else maps to ru-RU.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "en" ? "en-GB" : "ru-RU");

    public static void Apply(string language)
    {
        // Any value other than "en" becomes "ru".
        Language = language == "en" ? "en" : "ru";
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        Thread.CurrentThread.CurrentCulture = Culture;
        Thread.CurrentThread.CurrentUICulture = Culture;
        // This replaces slot 2, so the application resources must already hold at least three
        // merged dictionaries. Elements bound through resource references then pick up the new
        // strings.
        Application.Current.Resources.MergedDictionaries[2] = new ResourceDictionary { Source = new Uri("Strings/" + Language + ".xaml", UriKind.Relative) };
        foreach (Window win in Application.Current.Windows)
            win.Language = XmlLanguage.GetLanguage(Culture.IetfLanguageTag);
    }

    public static string L(string key, params object?[] args)
    {
        // An explicit null array becomes one null argument, which string.Format renders as empty.
        args ??= new object?[1];
        // A missing key, or no running application, makes the key itself the text.
        string f = Application.Current?.TryFindResource(key) as string ?? key;
        // Without arguments the text is returned as is, so braces in it need no escaping.
        return args.Length > 0 ? string.Format(Culture, f, args) : f;
    }

    public static void SelfTest()
    {
        ResourceDictionary ru = new() { Source = new Uri("Strings/ru.xaml", UriKind.Relative) };
        ResourceDictionary en = new() { Source = new Uri("Strings/en.xaml", UriKind.Relative) };
        if (!ru.Keys.Cast<object>().ToHashSet().SetEquals(en.Keys.Cast<object>())
            || en.Values.OfType<string>().Any(s => s.Any(c => c is >= '\u0400' and <= '\u04FF')))
            throw new Exception("Language resources differ or English contains Cyrillic");
        string previous = Language;
        // OnExplicitShutdown keeps the application running while the temporary window exists and
        // is closed. The original mode is restored afterwards.
        ShutdownMode dend = Application.Current.ShutdownMode;
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        TextBlock target = new();
        Window window = new() { Content = target, ShowInTaskbar = false };
        // A resource reference rather than a copied value lets Text follow each Apply call.
        target.SetResourceReference(TextBlock.TextProperty, "FarmTime");
        Apply("en");
        if (target.Text != "Farm time" || !MainWindow.SiteBase.EndsWith("/en"))
            throw new Exception("English live resource or site path failed");
        Apply("ru");
        if (target.Text != "Время фарма" || MainWindow.SiteBase.EndsWith("/en"))
            throw new Exception("Russian live resource or site path failed: " + target.Text + ", " + MainWindow.SiteBase);
        Apply(previous);
        window.Close();
        Application.Current.ShutdownMode = dend;
        // The source scan runs only when the project file sits one folder above the output
        // directory.
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        if (!File.Exists(Path.Combine(root, "AionDropTracker.csproj")))
            return;
        IEnumerable<string> sources = Directory.GetFiles(root, "*.cs").Concat(Directory.GetFiles(root, "*.xaml"))
            .Concat(Directory.GetFiles(Path.Combine(root, "Services"), "*.cs", SearchOption.AllDirectories));
        List<string> bad = [];
        foreach (string cs in sources)
        {
            string file = Path.GetFileName(cs);
            // Block and XML comments are removed before splitting, and n + 1 turns the zero-based
            // index into a line number.
            foreach ((string line, int n) in Regex.Replace(File.ReadAllText(cs), @"/\*[\s\S]*?\*/|<!--[\s\S]*?-->", "").Split('\n').Select((line, index) => (line, index)))
                if (Regex.IsMatch(Regex.Replace(line, @"//.*", ""), "[А-Яа-яЁё]"))
                    bad.Add($"{file}:{n + 1}");
        }
        if (bad.Count > 0) throw new Exception("Cyrillic source literals: " + string.Join(", ", bad));
    }
}
