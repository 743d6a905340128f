/*
 * Describes one grid column: its display settings and how a cell's text is read from and written
 * to a row object. Reads and writes use the supplied delegates when set, and otherwise fall back
 * to reflection on the public property named by PropertyName.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace OBLELIX.Helpers
{
    public sealed class ShapeWinGridColumn
    {
        public string Header { get; set; } = "";
        public string PropertyName { get; set; } = "";
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public double Width { get; set; } = 80;
        public bool UseEmptyMarker { get; set; } = true;
        public TextAlignment TextAlignment { get; set; } = TextAlignment.Right;
        public bool IsReadOnly { get; set; } = false;
        public bool IsNumeric { get; set; } = false;
        public bool ComboButtonOnLeft { get; set; } = false;
        public TextAlignment HeaderTextAlignment { get; set; }

        public Brush? Background { get; set; }
        public Func<object, Brush?>? BackgroundGetter { get; set; }

        public Brush? Foreground { get; set; }
        public FontWeight? ReadOnlyFontWeight { get; set; }
        public ShapeWinGridType EditorType { get; set; }
        public System.Collections.Generic.IEnumerable<string>? ItemsSource { get; set; }
        public Func<object, System.Collections.Generic.IEnumerable<string>?>? ItemsSourceGetter { get; set; }
        /// <summary>
        /// The per-row getter wins; if it is unset or returns null, the fixed ItemsSource is used.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string>? GetItemsSource(object row) => ItemsSourceGetter?.Invoke(row) ?? ItemsSource;
        public string? ToolTip { get; set; }

        public Func<object, string>? ValueGetter { get; set; }
        public Action<object, string>? ValueSetter { get; set; }

        internal string GetValue(object row)
        {
            // A null from the getter becomes empty text, so callers get no null here.
            if (ValueGetter != null)
                return ValueGetter(row) ?? "";

            if (row == null || string.IsNullOrWhiteSpace(PropertyName))
                return "";

            // A missing property or a null value both give empty text; non-string values go
            // through ToString.
            return row.GetType().GetProperty(PropertyName)?.GetValue(row)?.ToString() ?? "";
        }

        internal bool SetValue(object row, string value)
        {
            if (ValueSetter != null)
            {
                // The delegate's outcome is not checked; true is returned once it runs.
                ValueSetter(row, value);
                return true;
            }

            if (row == null || string.IsNullOrWhiteSpace(PropertyName))
                return false;

            var prop = row.GetType().GetProperty(PropertyName);
            if (prop == null || !prop.CanWrite)
                return false;

            // The string is assigned unconverted, so a property of another type makes SetValue
            // throw instead of returning false.
            prop.SetValue(row, value);
            return true;
        }
    }
}
