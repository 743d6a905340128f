// Stand-in for ControlzEx.Theming.ThemeManager: ChangeTheme is accepted and changes no looks.
using System.Windows;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        public static ThemeManager Current { get; } = new ThemeManager();

        public string ChangeTheme(Application app, string themeName) => themeName;
    }
}
