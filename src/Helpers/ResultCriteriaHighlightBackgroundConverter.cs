/*
 * Supplies the cell background for matrix rows. The binding parameter names a mapping id, and the
 * row returns the drawing item mapped to it and that item's text at the row's data index.
 * ResultCriteriaHighlightHelper then picks the brush using the row's type prefix. A missing row,
 * id or mapped item, or a null brush, returns UnsetValue so the cell keeps its normal background.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using OBLELIX.Models;

namespace OBLELIX.Helpers
{
    public sealed class ResultCriteriaHighlightBackgroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0)
                return DependencyProperty.UnsetValue;

            if (!(values[0] is MatrixRow matrixRow))
                return DependencyProperty.UnsetValue;

            string mappingId = parameter?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(mappingId))
                return DependencyProperty.UnsetValue;

            DrawingItem mappedItem = matrixRow.GetMappedItem(mappingId);
            if (mappedItem == null)
                return DependencyProperty.UnsetValue;

            string currentText = matrixRow.GetItemData(mappingId, matrixRow.DataIndex);

            return ResultCriteriaHighlightHelper.GetBrush(
                    matrixRow.TypePrefix,
                    mappedItem,
                    matrixRow.DataIndex,
                    currentText)
                ?? DependencyProperty.UnsetValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
