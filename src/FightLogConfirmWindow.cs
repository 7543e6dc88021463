/*
 * Builds, entirely in code, a borderless, topmost dialog card that shows the boss, the player
 * count and whether player names will be included, before a fight log is sent. Confirm shows it
 * modally and returns true only if Send was clicked. Escape, Cancel or any other close leaves the
 * answer false. Colours come from resource keys rather than fixed brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

/// Asks for consent before a fight log is uploaded.
internal sealed class FightLogConfirmWindow : Window
{
    /// <summary>
    /// Starts false and is set only by the Send button, so every other way of closing counts as a
    /// refusal.
    /// </summary>
    private bool _accepted;

    internal static bool Confirm(Window owner, string boss, int players, bool showNames)
    {
        var window = new FightLogConfirmWindow(boss, players, showNames) { Owner = owner };
        // ShowDialog blocks until the window closes, so the flag read next is the final choice.
        window.ShowDialog();
        return window._accepted;
    }

    internal static Window Preview()
    {
        // Uses fixed sample values and a fixed screen position, since no owner is set to centre
        // on.
        return new FightLogConfirmWindow("Bakarma", 6, false) { Left = 80, Top = 80 };
    }

    private FightLogConfirmWindow(string boss, int players, bool showNames)
    {
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Title = Lang.L("flConfirmTitle");
        Width = 430; SizeToContent = SizeToContent.Height;
        // WPF allows a transparent window only when WindowStyle is None, and the transparent
        // background lets the card's rounded corners show.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        // CenterOwner relies on the Owner that Confirm assigns.
        ResizeMode = ResizeMode.NoResize; Topmost = true; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var card = new Border { CornerRadius = new System.Windows.CornerRadius(16), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(20) };
        // SetResourceReference looks the brush up by key, so a change to that resource also
        // restyles the open window.
        card.SetResourceReference(Border.BackgroundProperty, "Back");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        var panel = new StackPanel();
        card.Child = panel;
        Content = card;
        WindowDrag.Attach(this, card);

        var title = Text(Lang.L("flConfirmTitle"), 18, "Ink"); title.FontWeight = FontWeights.SemiBold; panel.Children.Add(title);
        var intro = Text(Lang.L("flConfirmIntro"), 12.5, "Faint");
        intro.TextWrapping = TextWrapping.Wrap;
        intro.Margin = new System.Windows.Thickness(0, 8, 0, 12);
        panel.Children.Add(intro);

        var facts = new Border { Padding = new System.Windows.Thickness(12), CornerRadius = new System.Windows.CornerRadius(10), BorderThickness = new System.Windows.Thickness(1) };
        facts.SetResourceReference(Border.BackgroundProperty, "Field");
        facts.SetResourceReference(Border.BorderBrushProperty, "Line");
        var factsPanel = new StackPanel();
        facts.Child = factsPanel;
        factsPanel.Children.Add(Text(Lang.L("flConfirmBoss", boss), 13, "Ink"));
        factsPanel.Children.Add(Text(Lang.L("flConfirmPlayers", players), 12, "Dim"));
        factsPanel.Children.Add(Text(Lang.L("flConfirmStats"), 12, "Dim"));
        // The names line is tinted "Warn" when names will be shown and "Good" when they stay
        // hidden.
        factsPanel.Children.Add(Text(Lang.L(showNames ? "flConfirmNamesOn" : "flConfirmNamesOff"), 12,
            showNames ? "Warn" : "Good"));
        panel.Children.Add(facts);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new System.Windows.Thickness(0, 16, 0, 0) };
        var cancel = new Button { Content = Lang.L("flCancel"), Padding = new System.Windows.Thickness(14, 7, 14, 7), Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => Close();
        var send = new Button { Content = Lang.L("flSend"), Padding = new System.Windows.Thickness(16, 7, 16, 7) };
        send.SetResourceReference(Button.BackgroundProperty, "Accent");
        // The flag is set before Close so that Confirm, which is waiting in ShowDialog, reads
        // true.
        send.Click += (_, _) => { _accepted = true; Close(); };
        buttons.Children.Add(cancel);
        buttons.Children.Add(send);
        panel.Children.Add(buttons);
    }

    /// <summary>
    /// Creates a wrapping text line whose foreground comes from the given resource key.
    /// </summary>
    private TextBlock Text(string text, double size, string brush)
    {
        var block = new TextBlock { Text = text, FontSize = size, Margin = new System.Windows.Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }
}
