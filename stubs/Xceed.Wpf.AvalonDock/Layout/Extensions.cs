// Stand-in for AvalonDock's layout extension methods (Descendents).
using System.Collections.Generic;

namespace Xceed.Wpf.AvalonDock.Layout
{
    public static class Extensions
    {
        public static IEnumerable<ILayoutElement> Descendents(this ILayoutElement element)
        {
            if (element is not ILayoutContainer container) yield break;
            foreach (var child in container.Children)
            {
                yield return child;
                foreach (var descendent in child.Descendents()) yield return descendent;
            }
        }
    }
}
