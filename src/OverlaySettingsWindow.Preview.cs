/*
 * Builds the live preview in the overlay settings window. DrawPreview clears the preview panel and
 * adds a bitmap from a single offscreen overlay renderer that is created lazily and then reused.
 * When the boss HP window is enabled and the preview is not idle, it also adds a sample boss-HP
 * bitmap. ApplyPreviewOpacity then sets the card background from the idle and away flags. The
 * other helpers build similar content from hand-made WPF elements: a boss-HP sample card, an idle
 * layout of name, badges and event tiles, and the small coloured badges made by Chip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using AionDropTracker.Services;

namespace AionDropTracker;

internal sealed partial class OverlaySettingsWindow
{
	private void DrawPreview()
	{
		RenderDiagnostics.PreviewDraws++;
		// Clearing first makes each call rebuild the preview from scratch rather than append to
		// it.
		_preview.Children.Clear();
		_previewCard.Width = M.Width;
		// Padding, border and background are reset so that the rendered bitmap alone defines the
		// card's look.
		_previewCard.Padding = new Thickness(0);
		_previewCard.BorderThickness = new Thickness(0);
		_previewCard.Background = System.Windows.Media.Brushes.Transparent;
		(_actualPreview ??= new(new() { Overlay = Copy(O), SoftwareRendering = _config.SoftwareRendering }, true)).ClassIcons = _icons;
		// The renderer gets the negation of _previewAway; without an owner overlay, the name and
		// class key are passed as null.
		var img = _actualPreview.RenderSettingsPreview(O, _previewIdle, !_previewAway, _ownerOverlay?.DetectedCharacterName, _ownerOverlay?.OwnClassKey);
		// Stretch None at the bitmap's pixel size shows the image one to one, without scaling.
		_preview.Children.Add(new System.Windows.Controls.Image
		{
			Source = img, Width = img.PixelWidth, Height = img.PixelHeight, Stretch = System.Windows.Media.Stretch.None,
		});
		// This replaces the M.Width set above, so the card matches the bitmap actually rendered.
		_previewCard.Width = img.PixelWidth;
		if (O.BossHpWindow && !_previewIdle)
		{
			// The boss-HP sample uses fixed literal data, so it looks the same whatever the live
			// fight state is.
			var bhp = BossHpWindow.RenderPreview(O, new(Lang.L("osSampleBoss"), 2701528, true, 30.4, null, false, false, null), 108);
			_preview.Children.Add(new System.Windows.Controls.Image { Source = bhp, Width = bhp.PixelWidth, Height = bhp.PixelHeight, Margin = new(0, 8, 0, 0) });
		}
		// This runs after the content is built because it replaces the transparent background set
		// at the start.
		ApplyPreviewOpacity();
	}

	private Border BossHpWindowSample()
	{
		var sp = new StackPanel();
		sp.Children.Add(new TextBlock { Text = Lang.L("osSampleBoss"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White });
		sp.Children.Add(new Border
		{
			Height = 6, CornerRadius = new(3), Margin = new(0, 4, 0, 2), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x38, 0x43, 0x5B)),
			Child = new Border { Width = 66, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new(3), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xAF, 0x98, 0xFA)) },
		});
		sp.Children.Add(new TextBlock { Text = "30,4% · 01:48", FontSize = 10.5, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCF, 0xC0, 0xFA)) });
		return new() { Width = 220, HorizontalAlignment = HorizontalAlignment.Right, Padding = new(8, 6, 8, 6), Margin = new(0, 0, 0, 6), CornerRadius = new(8), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x1C, 0x2E)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x53, 0x60, 0x80)), BorderThickness = new(1), Child = sp, ToolTip = Lang.L("bossHpWindowSetting") };
	}

	private void ApplyPreviewOpacity()
	{
		// Without a SolidColorBrush resource named Panel, this returns early and the card keeps
		// the transparent background DrawPreview gave it.
		if (TryFindResource("Panel") is not System.Windows.Media.SolidColorBrush panel) return;
		// The result is scaled to an alpha byte, so an opacity of 0.6 becomes Math.Round(153) =
		// 153 over the panel's RGB.
		var opacity = OverlayWindow.BackgroundOpacityTarget(!_previewAway, O.Opacity);
		// Only the idle preview gets the tinted panel colour; otherwise the card stays
		// transparent.
		_previewCard.Background = _previewIdle
			? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Math.Round(opacity * 255), panel.Color.R, panel.Color.G, panel.Color.B))
			: System.Windows.Media.Brushes.Transparent;
		// Opacity is reset to 1 so that the brush alpha is the only fading applied.
		_previewCard.Opacity = 1;
	}

	private void DrawIdlePreview()
	{
		var detected = _ownerOverlay?.DetectedCharacterName;
		// The dimmed teammate row at 55% opacity appears only when the preview is not in the away
		// state.
		if (!_previewAway)
		{
			var prow = new DockPanel { Margin = new(0, 0, 0, 8), Opacity = .55 };
			prow.Children.Add(new System.Windows.Controls.Image
			{
				Source = new BitmapImage(new("pack://application:,,,/assets/app.ico")), Width = 20, Height = 20, Margin = new(0, 0, 5, 0),
			});
			prow.Children.Add(Label("TeamMate", 12, "Dim"));
			_preview.Children.Add(prow);
		}
		var grid = new Grid { Margin = new(0, 0, 0, 8) };
		grid.ColumnDefinitions.Add(new());
		grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		// Falls back to the localized "osYou" text when no name was detected. Font size is
		// M.NameFontSize when positive, else 15, with a floor of 10, so 8 becomes 10 and 0 becomes
		// 15.
		var name = Label(string.IsNullOrWhiteSpace(detected) ? Lang.L("osYou") : detected, Math.Max(10, M.NameFontSize > 0 ? M.NameFontSize : 15), "Ink");
		name.TextTrimming = TextTrimming.CharacterEllipsis;
		grid.Children.Add(name);
		var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		// Badge text size is kept between 10 and 24.
		var idleSize = Math.Clamp(O.IdleInfoFontSize, 10, 24);
		// English gets a dot-decimal sample; every other language gets a comma-decimal variant.
		if (O.ShowPlayerCp) right.Children.Add(Chip("power", Lang.Language == "en" ? "93.9K" : "93,9\u041a", "#9FC0FF", idleSize));
		if (O.ShowAetherEnergy) right.Children.Add(Chip("aether", "15(+5)", "#F4C96A", idleSize));
		// Network bars and shugo keys are exclusive; when both are on, the bars win.
		if (O.ShowNetworkBars) right.Children.Add(Label("▂▄▆", idleSize, "Good"));
		else if (O.ShowShugoKeys) right.Children.Add(Chip("shugokey", "6", "#AF98FA", idleSize));
		if (O.ShowHiddenCubeKeys) right.Children.Add(Chip("cubekey", "11", "#AF98FA", idleSize));
		Grid.SetColumn(right, 1);
		grid.Children.Add(right);
		_preview.Children.Add(grid);
		// The server line uses a fixed sample id; if Region returns null, the label is empty.
		if (O.ShowServerLine) _preview.Children.Add(Label(ServerNames.Region(2302) is { } r ? $"{r} · {ServerNames.Name(2302)}" : "", 15, "Faint"));
		var row = new UniformGrid { Rows = 1 };
		// A tile is added only for elements that O.Showing reports; the field boss icon comes from
		// EventIcons.Get while the others come from EventIcons.Overlay.
		foreach (var (group, key, t, tm) in new[]
		{
			("fieldboss", "element-fieldboss", Lang.L("overlayBossesShort"), "—:—"),
			("rift", "element-rift", Lang.L("evTabRift"), "27:24"),
			("shugo", "element-shugo", Lang.L("evTabShugo"), "47:24"),
		})
			if (O.Showing(key)) row.Children.Add(new Border
			{
				Height = 42, Padding = new(3, 2, 3, 2), CornerRadius = new(9), BorderThickness = new(1), Margin = new(0, 0, 4, 0), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x48, 0x58, 0x76)),
				Child = new DockPanel
				{
					Children = { new System.Windows.Controls.Image { Source = group is "fieldboss" ? EventIcons.Get("RaidBossRed", "ev") : EventIcons.Overlay(group), Width = 24, Height = 24, Margin = new(0, 0, 4, 0) }, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { Label(t, 13, "Ink"), Label(tm, 11, "Dim") } } },
				},
			});
		_preview.Children.Add(row);
	}

	private Border Chip(string group, string text, string colour, double size = 16)
	{
		// One parsed colour drives the badge border at alpha 0x66 and the background at alpha
		// 0x22.
		var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colour);
		var panel = new StackPanel { Orientation = Orientation.Horizontal };
		// The icon is added only when EventIcons.Overlay returns an image, so a badge can be text
		// alone.
		if (EventIcons.Overlay(group) is { } image) panel.Children.Add(new System.Windows.Controls.Image { Source = image, Width = 20, Height = 20, Margin = new(0, 0, 5, 0) });
		var label = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
		// A resource reference, rather than a fixed brush, lets the text follow changes to the Ink
		// resource.
		label.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
		panel.Children.Add(label);
		return new() { Child = panel, Padding = new(0), Margin = new(0, 0, 2, 0), CornerRadius = new(10), BorderThickness = new(1), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, color.R, color.G, color.B)), Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x22, color.R, color.G, color.B)) };
	}
}
