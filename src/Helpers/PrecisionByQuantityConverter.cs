using System;
using System.Globalization;
using System.Windows.Data;

namespace OBLELIX.Helpers
    {
    /// <summary>
    /// One-way converter for grid TextColumn: takes [raw value, Quantity, DecimalsOrNull] and renders
    /// the raw value with the precision declared in [Format].
    /// Used with a MultiBinding of:
    ///   - Binding row[idx]
    ///   - Binding Path=QuantityKey
    ///   - Binding Path=PrecisionOverride (Nullable&lt;int&gt; or null when the catalog has no override)
    /// Non-numeric raw values (e.g. "BW+7.5°") are passed through verbatim.
    /// </summary>
    public class PrecisionByQuantityConverter : IMultiValueConverter
        {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
            if (values.Length == 0) return "";
            string raw = values[0]?.ToString() ?? "";
            string quantity = values.Length > 1 ? (values[1]?.ToString() ?? "") : "";

            int? decimalsOverride = null;
            // A null or non-integer PrecisionOverride leaves the override unset, so [Format]
            // decides. An override of 0 is honoured and does not count as absent.
            if (values.Length > 2 && int.TryParse(values[2]?.ToString(), out int d))
                decimalsOverride = d;

            // An optional fourth value of boolean true returns the raw text before any numeric
            // parsing.
            bool passThrough = values.Length > 3 && values[3] is bool b && b;
            if (passThrough) return raw;

            // Parsing is invariant-culture, so "1,5" is not numeric and passes through unchanged.
            // With 2 digits, "12.3456" becomes "12.35".
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                {
                int digits = decimalsOverride ?? PrecisionLookup.GetPrecisionByQuantity(quantity);
                return n.ToString("F" + digits, CultureInfo.InvariantCulture);
                }

            return raw;
            }

        /// <summary>
        /// Only the raw-value source gets the edited text. Binding.DoNothing leaves the other
        /// sources untouched.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => new object[] { value?.ToString() ?? "", Binding.DoNothing, Binding.DoNothing, Binding.DoNothing };
        }

    /// <summary>
    /// Two-way variant: the grid TextBox shows the same “F{N}” string in edit mode, and on commit
    /// ConvertBack writes that string back into row[idx].
    /// </summary>
    public class PrecisionTwoWayConverter : IMultiValueConverter
        {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
            string raw = values.Length == 0 ? "" : (values[0]?.ToString() ?? "");
            string quantity = values.Length <= 1 ? "" : (values[1]?.ToString() ?? "");
            bool passThrough = values.Length > 3 && values[3] is bool b && b;

            if (passThrough) return raw;

            // This variant never reads values[2], so the digit count always comes from [Format].
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                {
                int digits = PrecisionLookup.GetPrecisionByQuantity(quantity);
                return n.ToString("F" + digits, CultureInfo.InvariantCulture);
                }
            return raw;
            }

        /// <summary>
        /// The committed text is the formatted string, so an unchanged edit of 1.23456 shown with 2
        /// digits is stored as "1.23".
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => new object[] { value?.ToString() ?? "", Binding.DoNothing, Binding.DoNothing };
        }
    }
