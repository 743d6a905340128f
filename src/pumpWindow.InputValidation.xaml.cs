/*
 * Validation support for the pump window's inputs. Simple predicates treat blank text and the
 * literal "<empty>" placeholder alike. The Validate wrappers hand each value, index and label to a
 * ValidationHelper method, along with a lookup that calls SafeGet with "-" as its second argument
 * and a callback that shows a warning message box.
 */
using System.Windows;

namespace OBLELIX
{
    public partial class pumpWindow : Window
    {

        public static bool SkipNozzleRowRefresh = false;

        /// <summary>
        /// Keys run 0 to 2; a lookup with any other index finds no entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> pressdropMap = new System.Collections.Generic.Dictionary<int, int>
        {
            { 0, 1101 }, { 1, 1102 }, { 2, 1103 }
        };

        // Common predicates
        internal static bool IsEmptyOrNull(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";
        /// <summary>
        /// "3.5" and "&lt;empty&gt;" both pass, while "abc" fails; double.TryParse uses the current
        /// culture, so the decimal separator depends on locale.
        /// </summary>
        internal static bool IsEmptyOrNullOrNumeric(string value) =>
            string.IsNullOrWhiteSpace(value) || value == "<empty>" || double.TryParse(value, out _);
        internal static bool IsEmptyInput(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";

        internal static void ShowErrorMessage(string m)
        {
            System.Windows.MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The min and max bounds go straight to the helper; errors surface through
        /// ShowErrorMessage.
        /// </summary>
        private string ValidatePressure(string v, int idx, string label, double min, double max)
        {
            return OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericBetweenInclusiveOrEmpty(
                v,
                idx,
                label,
                id => SafeGet(id, "-"),
                min,
                max,
                msg => ShowErrorMessage(msg));
        }

        internal static void ShowSimpleError(string m)
        {
            System.Windows.MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

        }

        /// <summary>
        /// Unlike the other wrappers, this one takes no bounds and calls NumericPositiveOrEmpty.
        /// </summary>
        private string ValidateHead(string value, int idx, string label)
        {
            return OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(
                value,
                idx,
                label,
                id => SafeGet(id, "-"),
                msg => ShowSimpleError(msg));
        }

        /// <summary>
        /// Calls NumericBetween rather than the NumericBetweenInclusiveOrEmpty method used by
        /// ValidatePressure and ValidateDesignMargin.
        /// </summary>
        private string ValidatePressureDrop(string v, int idx, string label, double min, double max)
        {
            return OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericBetween(
                v,
                idx,
                label,
                id => SafeGet(id, "-"),
                min,
                max,
                msg => ShowSimpleError(msg));
        }

        private string ValidateDesignMargin(string v, int idx, string label, double min, double max)
        {
            return OBLELIX.Helpers.TextBoxHelper.ValidationHelper.NumericBetweenInclusiveOrEmpty(
                v,
                idx,
                label,
                id => SafeGet(id, "-"),
                min,
                max,
                msg => ShowSimpleError(msg));
        }

        internal static bool IsEmptyNote(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";
    }
}
