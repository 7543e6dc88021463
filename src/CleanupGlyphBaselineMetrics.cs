/*
 * Lines up the baselines of separate TextBlocks in one Grid row and computes the row height they
 * need. Both use the tallest ascent plus the tallest descent. Align reads ActualHeight and
 * positions, so it only works after layout.
 */
using System.Windows.Controls;
using System.Windows.Media;
namespace AionDropTracker;

/// <summary>Shared baseline metrics for independent row text controls.</summary>
static class CleanupGlyphBaselineMetrics
{
    internal static double NaturalHeight(TextBlock text)
    {
        text.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        // Removes the vertical margins so only the text's own height counts, clamped at zero.
        return Math.Max(0, text.DesiredSize.Height - text.Margin.Top - text.Margin.Bottom);
    }

    internal static double RequiredHeight(IEnumerable<TextBlock> texts)
    {
        var metrics = texts.Select(text => { var height = NaturalHeight(text); return (baseline: text.BaselineOffset, descent: height - text.BaselineOffset); }).ToArray();
        // For example, baselines 12 and 10 with heights 16 and 18 give descents 4 and 8, so the
        // result is 12 + 8 = 20; no texts give 0.
        return metrics.Length == 0 ? 0 : metrics.Max(x => x.baseline) + metrics.Max(x => x.descent);
    }

    internal static double Baseline(TextBlock text, Visual ancestor) => text.TransformToAncestor(ancestor).Transform(new System.Windows.Point(0, text.BaselineOffset)).Y;

    internal static void Align(Grid ancestor, int row, IEnumerable<TextBlock> source)
    {
        var visible = source.Where(text => text.Visibility == System.Windows.Visibility.Visible && text.ActualHeight > 0).ToArray();
        if (visible.Length == 0) return;
        var ascent = visible.Max(text => text.BaselineOffset);
        var descent = visible.Max(text => text.ActualHeight - text.BaselineOffset);
        // This is the rows above, plus half the spare space, plus the ascent: a 20 row above, a 30
        // row, ascent 12 and descent 6 put the shared baseline at 20 + 6 + 12 = 38.
        var contentTop = ancestor.RowDefinitions.Take(row).Sum(definition => definition.ActualHeight) + (ancestor.RowDefinitions[row].ActualHeight - ascent - descent) / 2 + ascent;
        foreach (var text in visible)
        {
            var transform = text.RenderTransform as TranslateTransform;
            if (transform == null) text.RenderTransform = transform = new TranslateTransform();
            var correction = contentTop - Baseline(text, ancestor);
            // The baseline is measured through the current transform, so the correction adds to
            // the existing offset and repeated calls settle. Differences under 0.01 are skipped.
            if (Math.Abs(correction) > .01) transform.Y += correction;
        }
    }
}
