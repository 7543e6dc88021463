/*
 * Searches every settings section. Each section is built into the row panel, and only rows whose
 * own or descendant TextBlock text or string Content contains the query, ignoring case, are kept.
 * A row with a string Tag survives only the first time that tag is seen. Separator lines are then
 * placed between rows. FindTitle walks up logical parents, or visual parents where there are none,
 * to the nearest panel holding a StackPanel headed by a semibold TextBlock.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed partial class OverlaySettingsWindow
{
	private static string? FindTitle(DependencyObject el)
	{
		for (var p = el; p is not null; p = LogicalTreeHelper.GetParent(p) ?? VisualTreeHelper.GetParent(p))
			if (p is DockPanel or Grid or StackPanel)
				foreach (var c in LogicalTreeHelper.GetChildren(p).OfType<StackPanel>().Where(c => c.Children.Count > 0))
					if (c.Children[0] is TextBlock tb && tb.FontWeight == FontWeights.SemiBold)
						return tb.Text;
		return null;
	}

	private void Search(string query)
	{
		// An empty query redisplays the current section instead of searching.
		if (query.Length == 0) { Show(_section); return; }
		_rows.Children.Clear();
		_title.Text = Lang.L("osSearchTitle", query);
		_bindings.Clear();
		_subtitle.Text = "";
		var seen = new HashSet<string>();
		foreach (var section in Sections)
		{
			var from = _rows.Children.Count;
			Build(section);
			foreach (var el in _rows.Children.Cast<UIElement>().Skip(from).ToList())
				if (el is FrameworkElement fe && Matches(fe, query) && (fe.Tag is not string tag || seen.Add(tag))) { }
				else _rows.Children.Remove(el);
		}
		if (_rows.Children.Count == 0) _rows.Children.Add(Label(Lang.L("osSearchNone"), 13, "Faint"));
		foreach (var el in _rows.Children.Cast<UIElement>().ToList())
		{
			var i = _rows.Children.IndexOf(el);
			_rows.Children.Insert(i + 1, new Border { Height = 1, Opacity = .5, Background = (Brush)FindResource("Line") });
		}
		// This drops the separator after the last row; the "none" label guarantees at least one
		// row here.
		_rows.Children.RemoveAt(_rows.Children.Count - 1);
	}

	private static bool Matches(DependencyObject el, string query)
	{
		if (el is TextBlock { Text: var tx } && tx.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
		if (el is ContentControl { Content: string s } && s.Contains(query, StringComparison.OrdinalIgnoreCase)) return true;
		return LogicalTreeHelper.GetChildren(el).OfType<DependencyObject>().Any(c => Matches(c, query));
	}
}
