/*
 * Tracks the UI language and matching culture, and localizes strings. Load sets the language
 * without raising LanguageChanged. Set raises it only when the language actually changes. Both
 * apply the culture to the calling thread only.
 */
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
namespace AionDropTracker.Services;

public enum Language { English, Korean }

public static partial class Lang
{
    private static Language _current = Language.English;
    public static Language Current => _current;
    public static CultureInfo Culture =>
        _current == Language.Korean ? CultureInfo.GetCultureInfo("ko-KR")
        : CultureInfo.GetCultureInfo("en-US");

    public static event Action LanguageChanged;

    public static void Load(Language language)
    {
        _current = language;
        Thread.CurrentThread.CurrentCulture = Culture;
        Thread.CurrentThread.CurrentUICulture = Culture;
    }

    public static void Set(Language language)
    {
        if (_current == language) return;
        _current = language;
        Thread.CurrentThread.CurrentCulture = Culture;
        Thread.CurrentThread.CurrentUICulture = Culture;
        LanguageChanged?.Invoke();
    }

    public static string L(string key, params object[] args)
    {
        // The key itself is the fallback template, used for English and for missing Korean
        // entries.
        var template = _current == Language.Korean && Korean.TryGetValue(key, out var ko) ? ko : key;
        // Arguments are formatted with the current language's culture.
        return args.Length == 0 ? template : string.Format(Culture, template, args);
    }
}
