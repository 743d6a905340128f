using System.Windows;

namespace OBLELIX
{
    /// <summary>
    /// Asks for one line of text. ResultText holds what was typed, whichever button closed it.
    /// </summary>
    public partial class PromptWindow : Window
    {
        public string ResultText => InputTextBox.Text;

        public PromptWindow(string title, string message, string defaultValue)
        {
            InitializeComponent();
            Title = title;
            MessageTextBlock.Text = message;
            InputTextBox.Text = defaultValue ?? "";
            Loaded += (_, _) => { InputTextBox.Focus(); InputTextBox.SelectAll(); };
        }

        private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
