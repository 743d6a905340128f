// Stand-in for ControlzEx.Theming.ThemeManager: remembers the theme name applied to each application; changes no looks.
using System.Runtime.CompilerServices;
using System.Windows;

namespace ControlzEx.Theming
{
    public class ThemeManager
    {
        private readonly ConditionalWeakTable<Application, string> _themes = new ConditionalWeakTable<Application, string>();

        public static ThemeManager Current { get; } = new ThemeManager();

        public string ChangeTheme(Application app, string themeName)
        {
            _themes.AddOrUpdate(app, themeName);
            return themeName;
        }
    }
}
