using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OBLELIX
{
    /// <summary>
    /// The small always-on-top "please wait" window that StartLoadingPopupDelayed shows on its own
    /// thread: a title, a message and a running progress bar.
    /// </summary>
    public class LoadingPopupWindow : Window
    {
        public LoadingPopupWindow(string title, string message)
        {
            Title = title;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;

            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 260 };
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(new TextBlock { Text = message, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6 });
            Content = panel;
        }
    }
}
