// Stand-in for Fluent.RibbonWindow: a plain WPF window that hosts a ribbon.
using System.Windows;

namespace Fluent
{
    public class RibbonWindow : Window
    {
    }
}
