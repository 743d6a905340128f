/*
 * Lists the offered stroke thicknesses and style names, turns a style name into a WPF dash array,
 * and turns a dash array back into a name. For the five listed styles, CreateDashArray and
 * GetStyle are exact inverses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// 図面の枠線・点線スタイルを UIコンボと共通で扱うヘルパー
    /// </summary>
    public static class StrokeStyleHelper
    {
        public static ReadOnlyCollection<double> ThicknessOptions { get; } =
            Array.AsReadOnly(new[] { 0.5, 1.0, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0, 4.5, 5.0 });

        public static ReadOnlyCollection<string> StyleOptions { get; } =
            Array.AsReadOnly(new[] { "Solid", "Dash", "Dot", "DashDot", "DashDotDot" });

        public static DoubleCollection? CreateDashArray(string? style)
        {
            // Solid, null and unknown names yield null, meaning a continuous stroke; dash and gap
            // lengths scale with stroke thickness.
            return style switch
            {
                "Dot" => [1, 2],
                "Dash" => [4, 2],
                "DashDot" => [4, 2, 1, 2],
                "DashDotDot" => [6, 2, 1, 2, 1, 2],
                _ => null
            };
        }

        public static void ApplyDashStyle(Shape shape, string? style)
        {
            // An unrecognized style clears any existing dash pattern, so the shape draws solid.
            shape.StrokeDashArray = CreateDashArray(style);
        }

        public static string GetStyle(DoubleCollection dashArray)
        {
            // A null or empty array counts as Solid, and an unlisted pattern also falls back to
            // Solid.
            if (dashArray == null || dashArray.Count == 0) return "Solid";
            if (DashEquals(dashArray, 1, 2)) return "Dot";
            if (DashEquals(dashArray, 4, 2)) return "Dash";
            if (DashEquals(dashArray, 4, 2, 1, 2)) return "DashDot";
            if (DashEquals(dashArray, 6, 2, 1, 2, 1, 2)) return "DashDotDot";
            return "Solid";
        }

        /// <summary>
        /// Matches only when the lengths are equal and each element is within 1e-6, so [4, 2, 4, 2]
        /// is not read as Dash.
        /// </summary>
        private static bool DashEquals(DoubleCollection dashArray, params double[] values)
        {
            if (dashArray.Count != values.Length) return false;
            for (int i = 0; i < values.Length; i++)
            {
                if (Math.Abs(dashArray[i] - values[i]) > 0.000001) return false;
            }
            return true;
        }
    }
}
