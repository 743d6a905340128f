using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// Shared behaviour of the numeric text boxes in the item and settings windows: the whole
    /// text is selected when a box is entered, and typed values are checked before they are
    /// stored.
    /// </summary>
    public static class TextBoxHelper
    {
        /// <summary>
        /// A click into a text box that does not have the focus yet only focuses it, so that
        /// <see cref="HandleSelectAll"/> keeps the whole text selected instead of the click
        /// placing the caret.
        /// </summary>
        public static void HandleMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                tb.Focus();
            }
        }

        public static void HandleSelectAll(object sender)
        {
            if (sender is TextBox tb)
                tb.SelectAll();
        }

        /// <summary>
        /// Each check returns the text to store: the trimmed input when it passes, "&lt;empty&gt;"
        /// for a blank input where blanks are allowed, and otherwise the stored value read through
        /// <c>getOldValue(index)</c> after <c>warn</c> has been given the message.
        /// </summary>
        public static class ValidationHelper
        {
            private const string EmptyValue = "<empty>";

            public static string NumericOrEmpty(string text, int index, string label, Func<int, string> getOldValue, Action<string> warn)
                => Check(text, index, getOldValue, warn, true, v => null,
                         $"{label}: enter a number.");

            public static string NumericPositiveOrEmpty(string text, int index, string label, Func<int, string> getOldValue, Action<string> warn)
                => Check(text, index, getOldValue, warn, true, v => v < 0 ? $"{label} must be 0 or greater." : null,
                         $"{label}: enter a number of 0 or greater.");

            public static string NumericPositiveOrEmptyNot0(string text, int index, string label, Func<int, string> getOldValue, Action<string> warn)
                => Check(text, index, getOldValue, warn, true, v => v <= 0 ? $"{label} must be greater than 0." : null,
                         $"{label}: enter a number greater than 0.");

            /// <summary>Bounds are inclusive; a blank input is refused.</summary>
            public static string NumericBetween(string text, int index, string label, Func<int, string> getOldValue, double min, double max, Action<string> warn)
                => Check(text, index, getOldValue, warn, false, v => v < min || v > max ? RangeMessage(label, min, max) : null,
                         RangeMessage(label, min, max));

            public static string NumericBetweenInclusiveOrEmpty(string text, int index, string label, Func<int, string> getOldValue, double min, double max, Action<string> warn)
                => Check(text, index, getOldValue, warn, true, v => v < min || v > max ? RangeMessage(label, min, max) : null,
                         RangeMessage(label, min, max));

            public static string IntegerBetweenInclusiveOrEmpty(string text, int index, string label, Func<int, string> getOldValue, int min, int max, Action<string> warn)
                => Check(text, index, getOldValue, warn, true,
                         v => v != Math.Floor(v) ? $"{label} must be a whole number between {min} and {max}."
                              : v < min || v > max ? RangeMessage(label, min, max) : null,
                         $"{label}: enter a whole number between {min} and {max}.");

            private static string RangeMessage(string label, double min, double max)
                => string.Format(CultureInfo.CurrentCulture, "{0} must be between {1} and {2}.", label, min, max);

            private static string Check(string text, int index, Func<int, string> getOldValue, Action<string> warn,
                                        bool allowEmpty, Func<double, string> rule, string notNumberMessage)
            {
                string s = (text ?? "").Trim();
                string message;
                if (s.Length == 0 || string.Equals(s, EmptyValue, StringComparison.OrdinalIgnoreCase))
                {
                    if (allowEmpty) return EmptyValue;
                    message = notNumberMessage;
                }
                else if (!TryParse(s, out double v))
                    message = notNumberMessage;
                else if ((message = rule(v)) == null)
                    return s;

                warn?.Invoke(message);
                string old = getOldValue?.Invoke(index);
                return string.IsNullOrWhiteSpace(old) ? EmptyValue : old;
            }

            private static bool TryParse(string s, out double value)
                => (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                    || double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                   && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
