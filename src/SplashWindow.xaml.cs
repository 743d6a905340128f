using System.Windows;

namespace OBLELIX
{
    /// <summary>
    /// Shown while the main window is built; App closes it once the main window has rendered.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
