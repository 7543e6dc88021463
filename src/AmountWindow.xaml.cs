/*
 * Modal prompt that returns either a positive whole number in Value or a non-empty trimmed text in
 * Said, depending on which constructor built it. Enter or OK runs Accept, which closes with
 * DialogResult true only on valid input; Escape or Cancel closes with DialogResult false.
 */
using AionDropTracker.Services;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace AionDropTracker
{
    /// Small prompt window that asks for a number or a short text.
    public partial class AmountWindow : Window
    {
        public long Value { get; private set; }
        public string Said { get; private set; } = "";
        /// <summary>
        /// Defaults to number mode, so only the text constructor has to clear it.
        /// </summary>
        private readonly bool _number = true;

        public AmountWindow(string title, string ask, long already = 1)
        {
            InitializeComponent();
            // drag from anywhere on the no-titlebar window; Window.DragMove hits stop at
            // interactive children so the text box and buttons stay usable
            WindowDrag.Attach(this, Content as UIElement ?? this);
            TitleText.Text = title; AskText.Text = ask; Input.Text = already.ToString();
            // Focusing and selecting on Loaded lets typing replace the preset value at once.
            Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
        }

        public AmountWindow(string title, string ask, string already)
        {
            InitializeComponent();
            WindowDrag.Attach(this, Content as UIElement ?? this);
            _number = false; TitleText.Text = title; AskText.Text = ask; Input.Text = already;
            Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
        }

        private void Ok_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; Accept(); }
        private void Input_Key(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Accept();
            if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        }

        private void Accept()
        {
            if (!_number)
            {
                var t = Input.Text.Trim();
                // Blank text keeps the window open and sets no result.
                if (t.Length == 0) return;
                Said = t; DialogResult = true; Close(); return;
            }
            // Non-digits are dropped, so "1,500" gives 1500 and "-3" gives 3; empty, zero or
            // overflowing input leaves the window open.
            var digits = new string(Input.Text.Where(char.IsDigit).ToArray());
            if (digits.Length == 0 || !long.TryParse(digits, out var amt) || amt <= 0) return;
            Value = amt; DialogResult = true; Close();
        }

        private void Cancel_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; DialogResult = false; Close(); }

        private void Window_Drag(object sender, MouseButtonEventArgs e) { e.Handled = true; if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
