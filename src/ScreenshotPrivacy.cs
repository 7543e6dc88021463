using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static AionDropTracker.Services.Lang;

namespace AionDropTracker;

/// <summary>
/// Replaces a private nickname in the visible text of a visual tree with a sample
/// player name, and refuses to continue if any occurrence remains afterwards.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ScreenshotPrivacy
{
    internal static void Anonymize(DependencyObject root)
    {
        var name = L("samplePlayer");
        Visit(root, name, true);
        // The second pass only counts. Any text block still holding the nickname after replacement
        // makes the whole call throw, so the caller never goes on with a leaked name.
        if (Visit(root, name, false) != 0)
            throw new InvalidOperationException("Screenshot contains a private nickname");
    }

    /// <summary>Returns how many private nicknames were found, optionally replacing them.</summary>
    private static int Visit(DependencyObject node, string name, bool replace)
    {
        var count = 0;
        // Counts one per matching text block, not per occurrence. Word boundaries leave longer
        // words that contain the nickname untouched.
        if (node is TextBlock text && Regex.IsMatch(text.Text, @"\bexampleuser\b", RegexOptions.IgnoreCase))
        {
            count++;
            // SetCurrentValue changes the displayed text without replacing any binding set on
            // Text.
            if (replace)
                text.SetCurrentValue(TextBlock.TextProperty, Regex.Replace(text.Text, @"\bexampleuser\b", name, RegexOptions.IgnoreCase));
        }
        // Walks the visual tree only, so it sees just what is currently realised.
        var children = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < children; i++)
            count += Visit(VisualTreeHelper.GetChild(node, i), name, replace);
        return count;
    }
}
