/*
 * Shares a fight log and deletes shared ones, reporting every outcome through toasts. Share loads
 * the fight state when none is passed, can ask the user through a modal confirm window, uploads
 * the log, copies the returned URL to the clipboard and shows it as a link. Any exception in
 * either action becomes an error toast instead of propagating to the caller. The confirm window is
 * built in code, takes its colours from dynamic resource keys, and reports acceptance through a
 * flag that only the send button sets.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDropTracker.Services;

namespace AionDropTracker;

internal static class FightLogActions
{
    internal const bool Enabled = false;

    internal static async Task Share(Window owner, DpsService service, DpsFight fight, DpsState? state,
        int server, bool showNames, bool confirm)
    {
        try
        {
            // A null state means the caller has not loaded it yet, so it is fetched by fight id.
            // The player count shown in the dialog and the uploaded data then come from the same
            // state.
            state ??= await service.Fight(fight.FightId);
            // A missing target shows as an empty boss name. Declining returns quietly, so nothing
            // is uploaded and no toast appears.
            if (confirm && !FightLogConfirmWindow.Confirm(owner, fight.Target ?? "", state.Players.Length, showNames)) return;
            var result = await FightLogs.Upload(service, fight, state, server, showNames);
            // The clipboard call sits inside the try, so if it throws, the error toast is shown
            // instead of the link toast.
            Clipboard.SetText(result.Url);
            AlertToast.ShowLink(Lang.L("flCopied"), result.Url);
        }
        catch (Exception ex)
        {
            // The exception message is passed into the localized error text, so the user sees the
            // raw failure reason.
            AlertToast.Show(Lang.L("flError", ex.Message));
        }
    }

    internal static async Task Delete(Window owner, FightLogDeleteEntry entry)
    {
        try
        {
            await FightLogs.Delete(entry);
            AlertToast.Show(Lang.L("flDeleted"));
        }
        catch (Exception ex)
        {
            AlertToast.Show(Lang.L("flError", ex.Message));
        }
    }
}

sealed class FightLogConfirmWindow : Window
{
    /// <summary>
    /// Starts false, so closing with Escape, with the cancel button or by any other means makes
    /// Confirm return false.
    /// </summary>
    bool _accepted;

    internal static bool Confirm(Window owner, string boss, int players, bool showNames)
    {
        var win = new FightLogConfirmWindow(boss, players, showNames) { Owner = owner };
        // ShowDialog blocks until the window closes, so the flag is final when it is read.
        win.ShowDialog();
        return win._accepted;
    }

    internal static Window Preview()
    {
        // Builds the window with sample data and no owner, and does not show it. The fixed Left
        // and Top values place it on screen.
        return new FightLogConfirmWindow("Bakarma", 6, false) { Left = 80, Top = 80 };
    }

    FightLogConfirmWindow(string boss, int players, bool showNames)
    {
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Title = Lang.L("flConfirmTitle");
        Width = 430;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        // Needs WindowStyle None. With the transparent background, only the rounded card is
        // visible.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };

        var card = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(20) };
        // Resource references rather than fixed brushes let the card follow theme changes.
        card.SetResourceReference(Border.BackgroundProperty, "Back");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");
        var panel = new StackPanel();
        card.Child = panel;
        Content = card;
        WindowDrag.Attach(this, card);

        var title = Text(Lang.L("flConfirmTitle"), 18, "Ink");
        title.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(title);

        var body = Text(Lang.L("flConfirmIntro"), 12.5, "Faint");
        body.TextWrapping = TextWrapping.Wrap;
        body.Margin = new Thickness(0, 8, 0, 12);
        panel.Children.Add(body);

        var box = new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        box.SetResourceReference(Border.BackgroundProperty, "Field");
        box.SetResourceReference(Border.BorderBrushProperty, "Line");
        var inner = new StackPanel();
        box.Child = inner;
        inner.Children.Add(Text(Lang.L("flConfirmBoss", boss), 13, "Ink"));
        inner.Children.Add(Text(Lang.L("flConfirmPlayers", players), 12, "Dim"));
        inner.Children.Add(Text(Lang.L("flConfirmStats"), 12, "Dim"));
        // Shown names use the warning brush, hidden names the good brush.
        inner.Children.Add(Text(Lang.L(showNames ? "flConfirmNamesOn" : "flConfirmNamesOff"), 12,
            showNames ? "Warn" : "Good"));
        panel.Children.Add(box);

        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancel = new Button { Content = Lang.L("flCancel"), Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => Close();
        var send = new Button { Content = Lang.L("flSend"), Padding = new Thickness(16, 7, 16, 7) };
        send.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Accent");
        // The flag is set before Close, so Confirm reads true after ShowDialog returns.
        send.Click += (_, _) => { _accepted = true; Close(); };
        footer.Children.Add(cancel);
        footer.Children.Add(send);
        panel.Children.Add(footer);
    }

    /// <summary>
    /// Shared text factory: wrapping text with small vertical spacing, coloured by a resource key.
    /// </summary>
    TextBlock Text(string text, double size, string brush)
    {
        var t = new TextBlock { Text = text, FontSize = size, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }
}
