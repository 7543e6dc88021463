using System.Windows;

namespace AionDropTracker;

// In-app modal replacing MessageBox: a native MessageBox always renders a title bar
// and standard buttons, and with no owner it draws detached from the app entirely
// (and with the app's original exeName it even declared itself "From another app").
// Themed via DynamicResource the owner wires onto these elements, so it reskins live.
public partial class ConfirmWindow : Window
{
    private ConfirmWindow(Window owner, string title, string message, string accept, bool confirm)
    {
        InitializeComponent();
        // WindowStyle None leaves no title bar to drag, so the content is the drag handle. The
        // window itself is used when Content isn't a UIElement.
        Services.WindowDrag.Attach(this, Content as UIElement ?? this);
        if (owner != null) Owner = owner;
        Heading.Text = title;
        Message.Text = message;
        AcceptButton.Content = accept;
        // Tell passes false, leaving Accept as the only button.
        CancelButton.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
    }

    public static bool Ask(Window owner, string title, string message,
                           string? accept = null) =>
        new ConfirmWindow(owner, title, message, accept ?? Services.Lang.L("cs001"), true)
            { Topmost = owner?.Topmost == true }.ShowDialog() == true;

    public static void Tell(Window owner, string title, string message) =>
        new ConfirmWindow(owner, title, message, Services.Lang.L("cs002"), false).ShowDialog();

    // Styling-panel Preview button. Modeless so the panel's recoloring
    // shows through behind it; the user closes it by hand.
    internal static ConfirmWindow Preview()
    {
        return new ConfirmWindow(null, Services.Lang.L("cs003"), Services.Lang.L("cs004"), Services.Lang.L("cs001"), true);
    }

    private void Accept_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
