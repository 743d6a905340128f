/*
 * Builds a read-only WPF DataGrid summary of drawing items from a list of column definitions.
 * Callers add fields to DesignBasisSummaryViewModel, either raw getters or catalog-resolved data
 * indexes, and give it items and an optional filter. DesignBasisGridHelper.RefreshColumnsAndRows
 * then turns each field into a bound text column and each kept item into a row holding one string
 * per field key. Cells bind by indexer path, can be formatted through a precision converter, and
 * chosen data indexes get a background from ResultCriteriaHighlightHelper. Header clicks are
 * sorted by a custom comparer that orders numbers numerically and keeps blank values last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OBLELIX.Models;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// One summary column: the key its row values are stored under, header, sizing and alignment,
    /// the getter that produces its text, and optional catalog metadata that drives precision
    /// formatting and criteria highlighting.
    /// </summary>
    public sealed class DesignBasisSummaryField
    {
        public string Key { get; }
        public string Header { get; }

        /// <summary>
        /// Adds the unit in brackets only when it carries information. Header "Pressure" with unit
        /// "MPa" gives "Pressure [MPa]". A blank unit, or the placeholders "unit", "-" and "N/A" in
        /// any case, leave the header bare.
        /// </summary>
        public string HeaderText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Unit))
                    return Header;

                if (string.Equals(Unit, "unit", StringComparison.OrdinalIgnoreCase))
                    return Header;

                if (string.Equals(Unit, "-", StringComparison.OrdinalIgnoreCase))
                    return Header;

                if (string.Equals(Unit, "N/A", StringComparison.OrdinalIgnoreCase))
                    return Header;

                return Header + " [" + Unit + "]";
            }
        }
        public double Width { get; }
        public double MinWidth { get; }
        public bool AlignLeft { get; }
        /// <summary>
        /// Never null after construction, because a missing getter is replaced by one returning an
        /// empty string.
        /// </summary>
        public Func<DrawingItem, string> Getter { get; }

        public string QuantityKey { get; }
        public string Unit { get; }
        public int? PrecisionOverride { get; }
        /// <summary>
        /// When true, the column binds through a MultiBinding with PrecisionByQuantityConverter
        /// instead of a plain indexer binding.
        /// </summary>
        public bool UsePrecisionFormat { get; }

        public string TypePrefix { get; }
        public int? DataIndex { get; }
        public bool ApplyCriteriaHighlight { get; }

        public DesignBasisSummaryField(
            string key,
            string header,
            Func<DrawingItem, string> getter,
            double width = 100,
            double minWidth = 0,
            bool alignLeft = true,
            string quantityKey = "",
            string unit = "",
            int? precisionOverride = null,
            bool usePrecisionFormat = false,
            string typePrefix = "",
            int? dataIndex = null,
            bool applyCriteriaHighlight = false)
        {
            // A blank key falls back to one derived from the header, and a null header then falls
            // back to the key, so both are always filled.
            Key = string.IsNullOrWhiteSpace(key) ? CreateKey(header) : key;
            Header = header ?? Key;
            Getter = getter ?? (_ => "");
            Width = width;
            MinWidth = minWidth;
            AlignLeft = alignLeft;

            QuantityKey = quantityKey ?? "";
            Unit = unit ?? "";
            PrecisionOverride = precisionOverride;
            UsePrecisionFormat = usePrecisionFormat;

            TypePrefix = typePrefix ?? "";
            DataIndex = dataIndex;
            ApplyCriteriaHighlight = applyCriteriaHighlight;
        }

        /// <summary>
        /// Keeps only the header's letters and digits, so "Flow Rate (kg/h)" becomes "FlowRatekgh"
        /// and a null header becomes "Column". A header with no letters or digits, such as "-",
        /// gets a fresh 32-digit GUID, so the same header yields a different key on every call.
        /// </summary>
        public static string CreateKey(string header)
        {
            string key = header ?? "Column";
            key = new string(key.Where(char.IsLetterOrDigit).ToArray());

            if (!string.IsNullOrWhiteSpace(key))
                return key;

            return Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// One grid row: string values stored by field key, matched without regard to case, plus the
    /// drawing item they came from, which the highlight converter reads back.
    /// </summary>
    public sealed class DesignBasisSummaryRow : INotifyPropertyChanged
    {
        private readonly Dictionary<string, string> _values
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DrawingItem SourceItem { get; init; }

        public string this[string key]
        {
            // An unknown key reads as an empty string rather than throwing, so a field that was
            // never filled shows blank.
            get => _values.TryGetValue(key, out var value) ? value : "";
            set
            {
                _values[key] = value ?? "";
                // "Item[]" is the WPF change name for indexers, so every binding on this row's
                // indexer re-reads, including the highlight binding on the same key.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Holds the column definitions and the rows built from them. Fields and items are set
    /// separately, and no rows are rebuilt until RefreshRows runs.
    /// </summary>
    public sealed class DesignBasisSummaryViewModel
    {
        public ObservableCollection<DesignBasisSummaryRow> Rows { get; }
            = new ObservableCollection<DesignBasisSummaryRow>();

        public List<DesignBasisSummaryField> Fields { get; }
            = new List<DesignBasisSummaryField>();

        private List<DrawingItem> _items = new List<DrawingItem>();
        private Func<DrawingItem, bool> _filter = _ => true;

        /// <summary>
        /// Stores a snapshot of the items. A null sequence becomes empty and a null filter keeps
        /// every item.
        /// </summary>
        public void SetItems(IEnumerable<DrawingItem> items, Func<DrawingItem, bool> filter = null)
        {
            _items = (items ?? Enumerable.Empty<DrawingItem>()).ToList();
            _filter = filter ?? (_ => true);
        }

        public void ClearFields()
        {
            Fields.Clear();
        }

        public void AddFieldRaw(string header, Func<DrawingItem, string> getter, string key = null, double width = 100, double minWidth = 0, bool alignLeft = true)
        {
            key = key ?? DesignBasisSummaryField.CreateKey(header);

            Fields.Add(new DesignBasisSummaryField(
                key,
                header,
                getter,
                width,
                minWidth,
                alignLeft));
        }

        /// <summary>
        /// Adds a column for one slot of the item data. The catalog supplies header, quantity key
        /// and unit; without an entry, index 12 gets the header "Data[12]" and no unit. The default
        /// key is "prefix_index", e.g. "prli_27". Precision formatting is on when a quantity key
        /// was resolved or a precision override exists.
        /// </summary>
        public void AddDataIndex(string typePrefix, int dataIndex, string header = null, string key = null, double width = 100, double minWidth = 0, bool alignLeft = false, bool applyCriteriaHighlight = true)
        {
            // Catalog entries must be loaded before the lookup below.
            GridCatalogDefaults.EnsureLoaded();

            if (!GridCatalog.TryResolve(typePrefix, dataIndex, out _, out var resolvedHeader, out var resolvedQuantityKey, out var resolvedUnit))
            {
                resolvedHeader = $"Data[{dataIndex}]";
                resolvedQuantityKey = "";
                resolvedUnit = "";
            }

            var precisionOverride = GridCatalog.PrecisionOverrideOf(typePrefix, dataIndex);
            key = key ?? $"{typePrefix}_{dataIndex}";
            header = header ?? resolvedHeader;

            // The getter reads through SafeGet, so out-of-range indexes and "<empty>" values show
            // as blank.
            Fields.Add(new DesignBasisSummaryField(
                key,
                header,
                item => DesignBasisGridHelper.SafeGet(item, dataIndex),
                width,
                minWidth,
                alignLeft,
                resolvedQuantityKey,
                resolvedUnit,
                precisionOverride,
                !string.IsNullOrWhiteSpace(resolvedQuantityKey) || precisionOverride.HasValue,
                typePrefix,
                dataIndex,
                applyCriteriaHighlight));
        }

        /// <summary>
        /// Rebuilds every row from scratch. Items that are null or have no Data are dropped before
        /// the filter runs, so the filter never sees them. Null getter results are stored as empty
        /// strings, and two fields sharing a key leave the later field's value.
        /// </summary>
        public void RefreshRows()
        {
            Rows.Clear();

            foreach (DrawingItem item in _items.Where(x => x?.Data != null).Where(_filter))
            {
                var row = new DesignBasisSummaryRow
                {
                    SourceItem = item
                };

                foreach (DesignBasisSummaryField field in Fields)
                {
                    row[field.Key] = field.Getter(item) ?? "";
                }

                Rows.Add(row);
            }
        }
    }

    /// <summary>
    /// Connects a DataGrid to a summary view model: builds columns from its fields, binds its rows,
    /// and takes over header-click sorting.
    /// </summary>
    public sealed class DesignBasisGridHelper
    {
        private readonly DataGrid _grid;
        private readonly DesignBasisSummaryViewModel _viewModel;
        /// <summary>
        /// Maps each generated column back to its field so the sorting handler can find the key to
        /// sort by. Columns not in this map are left to the grid's own sorting.
        /// </summary>
        private readonly Dictionary<DataGridColumn, DesignBasisSummaryField> _columnFields
            = new Dictionary<DataGridColumn, DesignBasisSummaryField>();

        public DesignBasisGridHelper(DataGrid grid, DesignBasisSummaryViewModel viewModel)
        {
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

            // Use DataGrid-level sorting so the original ItemsSource collection is not replaced.
            _grid.Sorting -= Grid_Sorting;
            _grid.Sorting += Grid_Sorting;
        }

        public void Initial()
        {
            _grid.AutoGenerateColumns = false;
            _grid.CanUserAddRows = false;
            _grid.CanUserDeleteRows = false;
            _grid.IsReadOnly = true;
            _grid.ItemsSource = _viewModel.Rows;
        }

        /// <summary>
        /// Columns are built before rows are refreshed, so the rows fill values for exactly the
        /// keys the new columns bind to.
        /// </summary>
        public void RefreshColumnsAndRows()
        {
            BuildColumns();
            _viewModel.RefreshRows();
            _grid.ItemsSource = _viewModel.Rows;
        }

        /// <summary>
        /// Clears the columns and the column-to-field map together, so sorting never resolves a
        /// column from an earlier build.
        /// </summary>
        private void BuildColumns()
        {
            _grid.Columns.Clear();
            _columnFields.Clear();

            foreach (DesignBasisSummaryField field in _viewModel.Fields)
            {
                BindingBase binding = CreateBinding(field);

                // A width of zero or less makes the column take a star share of the remaining
                // space.
                var column = new DataGridTextColumn
                {
                    Header = field.HeaderText,
                    Binding = binding,
                    CanUserSort = true,
                    Width = field.Width <= 0
                        ? new DataGridLength(1, DataGridLengthUnitType.Star)
                        : new DataGridLength(field.Width),
                    MinWidth = field.MinWidth
                };

                string styleKey = field.AlignLeft
                    ? "DataGridBlueShowLeftStyle"
                    : "DataGridBlueShowStyle";

                // If the style resource is absent, the column keeps the default text style.
                if (Application.Current.TryFindResource(styleKey) is Style style)
                    column.ElementStyle = style;

                ApplyResultCriteriaHighlight(column, field);

                _columnFields[column] = field;
                _grid.Columns.Add(column);
            }
        }

        /// <summary>
        /// Plain fields bind straight to the row indexer. Formatted fields send the converter the
        /// cell text plus the field's QuantityKey and PrecisionOverride, and those two bind with
        /// the field as their source rather than the row.
        /// </summary>
        private static BindingBase CreateBinding(DesignBasisSummaryField field)
        {
            if (!field.UsePrecisionFormat)
                return new Binding($"[{field.Key}]") { Mode = BindingMode.OneWay };

            return new MultiBinding
            {
                Converter = new PrecisionByQuantityConverter(),
                Mode = BindingMode.OneWay,
                Bindings =
                {
                    new Binding($"[{field.Key}]"),
                    new Binding(nameof(DesignBasisSummaryField.QuantityKey))
                    {
                        Source = field
                    },
                    new Binding(nameof(DesignBasisSummaryField.PrecisionOverride))
                    {
                        Source = field
                    }
                }
            };
        }

        /// <summary>
        /// Handles sorting only for generated columns; marking the event handled stops the grid's
        /// default sort. Ascending flips to Descending, and none or Descending becomes Ascending.
        /// Other columns lose their arrow, and the rows' default view gets a comparer on this
        /// field's key. If that view is not a ListCollectionView, only the header arrow changes.
        /// </summary>
        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (!_columnFields.TryGetValue(e.Column, out DesignBasisSummaryField field))
                return;

            e.Handled = true;

            ListSortDirection direction =
                (e.Column.SortDirection == ListSortDirection.Ascending)
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;

            foreach (DataGridColumn column in _grid.Columns)
            {
                if (!ReferenceEquals(column, e.Column))
                    column.SortDirection = null;
            }

            e.Column.SortDirection = direction;

            if (CollectionViewSource.GetDefaultView(_grid.ItemsSource) is ListCollectionView view)
                view.CustomSort = new SummaryRowComparer(field.Key, direction);
        }

        /// <summary>
        /// Orders summary rows by one key. Blank, "-" and "&lt;empty&gt;" values go after all
        /// others, pairs that both parse as numbers compare numerically, and the rest compare as
        /// current-culture text ignoring case.
        /// </summary>
        private sealed class SummaryRowComparer : IComparer
        {
            private readonly string _key;
            private readonly ListSortDirection _direction;

            public SummaryRowComparer(string key, ListSortDirection direction)
            {
                _key = key;
                _direction = direction;
            }

            public int Compare(object x, object y)
            {
                // Anything that is not a summary row compares equal.
                if (!(x is DesignBasisSummaryRow rowX) || !(y is DesignBasisSummaryRow rowY))
                    return 0;

                string textX = Normalize(rowX[_key]);
                string textY = Normalize(rowY[_key]);

                bool emptyX = IsEmpty(textX);
                bool emptyY = IsEmpty(textY);

                // 빈 값은 ascending/descending 관계없이 항상 뒤로 보낸다.
                if (emptyX && emptyY)
                    return 0;

                // These returns come before the direction is applied, so a descending sort does
                // not reverse them.
                if (emptyX)
                    return 1;

                if (emptyY)
                    return -1;

                int result;

                // Numbers compare numerically only when both sides parse. Ascending "10", "-", "2"
                // gives 2, 10, then "-", while "10" against "abc" falls back to text comparison.
                if (TryParseNumber(textX, out double numberX) && TryParseNumber(textY, out double numberY))
                    result = numberX.CompareTo(numberY);
                else
                    result = StringComparer.CurrentCultureIgnoreCase.Compare(textX, textY);

                return _direction == ListSortDirection.Ascending ? result : -result;
            }

            private static string Normalize(string value)
            {
                return value?.Trim() ?? "";
            }

            private static bool IsEmpty(string value)
            {
                return string.IsNullOrWhiteSpace(value)
                       || value == "-"
                       || string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Tries the invariant format first, then the current culture with group separators
            /// allowed. "1,234.5" fails the first attempt and parses on the second in a culture
            /// that groups with commas.
            /// </summary>
            private static bool TryParseNumber(string value, out double number)
            {
                return double.TryParse(
                           value,
                           NumberStyles.Float,
                           CultureInfo.InvariantCulture,
                           out number)
                       ||
                       double.TryParse(
                           value,
                           NumberStyles.Float | NumberStyles.AllowThousands,
                           CultureInfo.CurrentCulture,
                           out number);
            }
        }


        /// <summary>
        /// Adds a background binding to the cell style, only for highlighted data-index fields. The
        /// new style derives from the existing column, grid or application cell style, so those
        /// setters are kept. The binding passes the whole row and the cell text, so the converter
        /// reruns whenever the row's indexer raises a change.
        /// </summary>
        private void ApplyResultCriteriaHighlight(DataGridTextColumn column, DesignBasisSummaryField field)
        {
            if (column == null || field == null)
                return;

            if (!field.ApplyCriteriaHighlight || !field.DataIndex.HasValue)
                return;

            Style baseStyle =
                column.CellStyle
                ?? _grid.CellStyle
                ?? Application.Current.TryFindResource("DataGridCellStyle") as Style;

            var cellStyle = baseStyle != null
                ? new Style(typeof(DataGridCell), baseStyle)
                : new Style(typeof(DataGridCell));

            var backgroundBinding = new MultiBinding
            {
                Converter = new DesignBasisCriteriaHighlightBackgroundConverter(),
                ConverterParameter = field
            };

            backgroundBinding.Bindings.Add(new Binding("."));
            backgroundBinding.Bindings.Add(new Binding("[" + field.Key + "]") { Mode = BindingMode.OneWay });

            cellStyle.Setters.Add(new Setter(
                Control.BackgroundProperty,
                backgroundBinding
            ));

            column.CellStyle = cellStyle;
        }

        /// <summary>
        /// Reads the pipe type from the item's data slot 1 and keeps only types starting with
        /// "prli" or "prnn". It then asks ResultCriteriaHighlightHelper for a brush. Each case
        /// without a brush returns UnsetValue, so the inherited background remains.
        /// </summary>
        public sealed class DesignBasisCriteriaHighlightBackgroundConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                if (values == null || values.Length == 0)
                    return DependencyProperty.UnsetValue;

                if (!(values[0] is DesignBasisSummaryRow row))
                    return DependencyProperty.UnsetValue;

                if (!(parameter is DesignBasisSummaryField field))
                    return DependencyProperty.UnsetValue;

                if (!field.ApplyCriteriaHighlight || !field.DataIndex.HasValue)
                    return DependencyProperty.UnsetValue;

                DrawingItem item = row.SourceItem;
                if (item?.Data == null)
                    return DependencyProperty.UnsetValue;

                string typePrefix = NormalizePipeTypePrefix(SafeGet(item, 1));
                if (string.IsNullOrWhiteSpace(typePrefix))
                    return DependencyProperty.UnsetValue;

                // Uses the bound cell text when present, otherwise reads the row directly.
                string currentText = values.Length > 1
                    ? values[1]?.ToString() ?? ""
                    : row[field.Key];

                return ResultCriteriaHighlightHelper.GetBrush(
                           typePrefix,
                           item,
                           field.DataIndex.Value,
                           currentText)
                       ?? DependencyProperty.UnsetValue;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Reduces a type string to its prefix, e.g. "PRLI-01" to "prli". Any other start gives
            /// an empty string, which turns off highlighting.
            /// </summary>
            private static string NormalizePipeTypePrefix(string value)
            {
                value = value ?? "";

                if (value.StartsWith("prli", StringComparison.OrdinalIgnoreCase))
                    return "prli";

                if (value.StartsWith("prnn", StringComparison.OrdinalIgnoreCase))
                    return "prnn";

                return "";
            }
        }


        /// <summary>
        /// A null item, missing data, an out-of-range index, a null entry, or "&lt;empty&gt;" in
        /// any case all yield an empty string.
        /// </summary>
        public static string SafeGet(DrawingItem item, int index)
        {
            if (item?.Data == null) return "";
            if (index < 0 || index >= item.Data.Count) return "";

            var value = item.Data[index] ?? "";
            return string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase) ? "" : value;
        }

        /// <summary>
        /// Parses the slot as an invariant, then a current-culture number. Blank or unparseable
        /// text gives 0, so 0 also stands for a missing value.
        /// </summary>
        public static double SafeDouble(DrawingItem item, int index)
        {
            var value = SafeGet(item, index);
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d
                : double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out d)
                    ? d
                    : 0;
        }
    }
}
