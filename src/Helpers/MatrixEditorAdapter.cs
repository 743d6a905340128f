/*
 * Presents each catalog data index as one grid row whose columns are drawing items, looked up by
 * their first data field (Data[0]). The string indexer reads and writes that index on the named
 * item through DataUtils, translating combo values to and from their display text. Derived rows
 * instead compute every cell with a caller-supplied delegate and ignore writes. Per-item read-only
 * flags live on the row and bump ReadOnlyVersion. The MultiBindings built by the factory pair the
 * row with that version, so the style, enabled and opacity converters re-run when a flag flips.
 * The two column classes attach formatted text, read-only styling and result highlighting to the
 * cells they generate.
 */
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace OBLELIX.Helpers
    {
    /// <summary>
    /// One grid row: the DataGrid binds each item column to this row's indexer, using the item name
    /// as the index text.
    /// </summary>
    public class MatrixRow : System.ComponentModel.INotifyPropertyChanged, IGridEditableRow
        {
        /// <summary>
        /// Item name (Data[0]) to item, compared case-sensitively, unlike _readOnlyItemKeys below.
        /// When several items share a name, the constructors keep the first, while
        /// Map_AddOrUpdateItem replaces the entry with the later one.
        /// </summary>
        private readonly Dictionary<string, DrawingItem> _itemMap;
        /// <summary>
        /// Non-null only on rows built by the derived-row constructor; it drives IsVirtualReadOnly,
        /// Style, Locked and the indexer's read-only path.
        /// </summary>
        private readonly Func<DrawingItem, string> _virtualGetter;
        private int _readOnlyVersion;
        private string _value;

        public int DataIndex { get; }
        public string Label { get; }
        public string QuantityKey { get; }
        public string Unit { get; }
        public string TypePrefix { get; }
        /// <summary>
        /// Passed as the third binding to PrecisionByQuantityConverter, where it takes priority
        /// over the [Format] precision of QuantityKey.
        /// </summary>
        public int? PrecisionOverride { get; }
        /// <summary>
        /// True for derived/read-only columns (Result tab). The displayed value is produced by the
        /// virtual getter delegate rather than read from the per-item data index.
        /// </summary>
        public bool IsVirtualReadOnly => _virtualGetter != null;
        /// <summary>
        /// Returned as Rule when UseCombo is set, so callers see the accepted combo values.
        /// </summary>
        public IList<string> ComboSource { get; set; } = new List<string>();
        /// <summary>
        /// Item names whose cell on this row is locked. Keys differing only in case count as one
        /// flag.
        /// </summary>
        private readonly HashSet<string> _readOnlyItemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raw value -> visible string. If present, combo cells show the Description (e.g. "Parallel-plates",
        /// "Per brackets") instead of the value ("PARA", "BRACK"). Empty dictionary => raw display.
        /// </summary>
        public Dictionary<string, string> ComboValueToDisplay { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Visible string -> raw value (for paste/edit round trip). Falls back to the input string when no
        /// match, so retyping a display sets a value immediately.
        /// </summary>
        public Dictionary<string, string> ComboDisplayToValue { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolves the row's data index, label, quantity and unit from GridCatalog for the given
        /// type prefix and address key.
        /// </summary>
        public MatrixRow(string typePrefix, int addressKey, List<DrawingItem> items)
            {
            GridCatalogDefaults.EnsureLoaded();
            TypePrefix = typePrefix ?? "";
            // Items with null or empty Data are skipped, and a null list gives an empty map. If
            // two items both have Data[0] "A", only the first one is reachable through the
            // indexer.
            _itemMap = (items ?? new List<DrawingItem>())
                .Where(x => x?.Data != null && x.Data.Count > 0)
                .GroupBy(x => x.Data[0])
                .ToDictionary(g => g.Key, g => g.First());

            // When the catalog has no entry, the address key is used directly as the data index.
            // For example, 12 gives DataIndex 12, label "V12" and an empty quantity, so without an
            // override, numeric cells render with 0 decimals.
            if (!GridCatalog.TryResolve(typePrefix, addressKey, out int dataIndex, out string label, out string quantityKey, out string unit))
                {
                dataIndex = addressKey;
                label = "V" + addressKey;
                quantityKey = "";
                unit = "";
                }

            DataIndex = dataIndex;
            Label = label;
            QuantityKey = quantityKey;
            Unit = unit;
            // The override is looked up with the original address key even when the catalog lookup
            // above failed.
            PrecisionOverride = GridCatalog.PrecisionOverrideOf(typePrefix, addressKey);
            }

        /// <summary>
        /// Derived/read-only row. No particular sheet data index: display value is computed by a delegate
        /// supplied by the caller based on the per-item DrawingItem. Writes through the indexer are ignored.
        /// </summary>
        public MatrixRow(string label, string quantityKey, string unit,
                         List<DrawingItem> items, Func<DrawingItem, string> virtualGetter)
            {
            // Builds the same first-wins name map as the catalog constructor. This path makes no
            // catalog calls.
            _itemMap = (items ?? new List<DrawingItem>())
                .Where(x => x?.Data != null && x.Data.Count > 0)
                .GroupBy(x => x.Data[0])
                .ToDictionary(g => g.Key, g => g.First());

            TypePrefix = "";
            // The indexer never reads or writes DataIndex when a getter is present. Here ItemKey
            // becomes the text of int.MinValue.
            DataIndex = int.MinValue;
            Label = label;
            QuantityKey = quantityKey ?? "";
            Unit = unit ?? "";
            _virtualGetter = virtualGetter;
            }

        /// <summary>
        /// Switches both the combo value/display translation in the indexer and the value list
        /// reported by Rule.
        /// </summary>
        public bool UseCombo { get; set; }
        public bool UseCheck { get; set; }

        /// <summary>Row key of the AI workbook tools: the data index as text, as WorkbookGrid finds rows.</summary>
        public string ItemKey => DataIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>The values a combo or check row accepts; null when cells take typed values.</summary>
        public IList<string> Rule => UseCombo ? ComboSource : UseCheck ? new[] { bool.TrueString, bool.FalseString } : null;
        /// <summary>"Total" for derived rows computed from the item, else "".</summary>
        public string Style => IsVirtualReadOnly ? "Total" : "";
        /// <summary>Derived rows ignore writes, so the whole row is locked.</summary>
        public bool Locked => IsVirtualReadOnly;

        /// <summary>
        /// Increments when per-column read-only updates so MultiBinding converters re-evaluate (WPF does
        /// not always re-apply Style / IsReadOnly on virtualized cells when only a separate service dict changes).
        /// </summary>
        public int ReadOnlyVersion
            {
            // Bound as the second MultiBinding source by MatrixReadOnlyBindingFactory. Its change
            // notification is what makes the converters run again.
            get => _readOnlyVersion;
            private set
                {
                // Raises PropertyChanged only on a real change, so an unchanged value triggers no
                // re-evaluation.
                if (_readOnlyVersion == value)
                    return;
                _readOnlyVersion = value;
                OnPropertyChanged(nameof(ReadOnlyVersion));
                }
            }

        /// <summary>
        /// A blank key is never read-only, so converters given an empty parameter always report
        /// editable.
        /// </summary>
        public bool IsReadOnlyFor(string itemKey)
            {
            return !string.IsNullOrWhiteSpace(itemKey) && _readOnlyItemKeys.Contains(itemKey);
            }

        /// <summary>
        /// Blank keys are ignored. HashSet Add and Remove return false when nothing changes, so
        /// marking an already read-only key again leaves ReadOnlyVersion as it was and causes no
        /// refresh.
        /// </summary>
        public void SetReadOnlyFor(string itemKey, bool isReadOnly)
            {
            if (string.IsNullOrWhiteSpace(itemKey))
                return;

            bool changed = isReadOnly
                ? _readOnlyItemKeys.Add(itemKey)
                : _readOnlyItemKeys.Remove(itemKey);
            if (!changed)
                return;
            ReadOnlyVersion++;
            }

        /// <summary>
        /// Trims the stored value and uses it as the lookup key. Values with no mapping, and blank
        /// values, are shown as they are, so " X " with no entry displays as "X".
        /// </summary>
        private string ToComboDisplayValue(string storedValue)
            {
            string value = storedValue?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(value))
                return value;
            if (ComboValueToDisplay != null && ComboValueToDisplay.TryGetValue(value, out string display))
                return display;
            return value;
            }

        /// <summary>
        /// Blank input becomes the literal key "&lt;empty&gt;", which lets a mapping give blank
        /// display text its own raw value. If neither dictionary knows the trimmed text, that text
        /// itself is stored.
        /// </summary>
        private string ToComboStorageValue(string displayValue)
            {
            string display = string.IsNullOrWhiteSpace(displayValue) ? "<empty>" : displayValue.Trim();
            if (ComboDisplayToValue != null && ComboDisplayToValue.TryGetValue(display, out string raw))
                return raw;
            if (ComboValueToDisplay != null && ComboValueToDisplay.ContainsKey(display))
                return display;
            return display;
            }

        /// <summary>
        /// The name must exactly match an item's Data[0]. Unknown names read as "" and writes to
        /// them are dropped without notification.
        /// </summary>
        public string this[string itemName]
            {
            get
                {
                if (!_itemMap.TryGetValue(itemName, out var item))
                    return "";
                // The delegate runs only for mapped items, so it never receives null from this
                // path.
                if (_virtualGetter != null)
                    return _virtualGetter(item);

                // DataIndex is the row's resolved catalog index (or the raw address key), applied
                // to whichever item the column names.
                string stored = DataUtils.SafeGet(item, DataIndex);
                // Translation applies only when the row is a combo and a mapping was supplied;
                // otherwise the stored text passes through unchanged.
                if (UseCombo && ComboValueToDisplay != null && ComboValueToDisplay.Count > 0)
                    return ToComboDisplayValue(stored);
                return stored;
                }
            set
                {
                // Derived rows swallow writes and raise no notification, so the bound cell simply
                // keeps showing the computed value.
                if (_virtualGetter != null)
                    return; // read-only column
                if (_itemMap.TryGetValue(itemName, out var item))
                    {
                    string storageValue = value;
                    // Combo edits are turned back into raw values before storing. Text with no
                    // mapping is stored trimmed.
                    if (UseCombo && ComboDisplayToValue != null && ComboDisplayToValue.Count > 0)
                        storageValue = ToComboStorageValue(value);
                    DataUtils.SafeSet(item, DataIndex, storageValue);
                    // "Item[]" tells WPF that every indexer path on this row changed, so all item
                    // columns on the row refresh, not just the edited one.
                    OnPropertyChanged("Item[]");
                    }
                }
            }

        public string Value
            {
            get => _value;
            set { _value = value; OnPropertyChanged("Item[]"); }
            }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Shared by the indexer setter, Value and ReadOnlyVersion to raise change notifications.
        /// </summary>
        protected void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new(n));

        /// <summary>
        /// The key is not used: every indexer binding on the row is refreshed.
        /// </summary>
        public void NotifyCellChanged(string key)
            {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            }

        // ---- add/remove type support ---------------------------------------
        public void Map_AddOrUpdateItem(DrawingItem item)
            {
            // Items without data or with a blank first field cannot be addressed by name, so they
            // are not added.
            if (item?.Data == null || item.Data.Count == 0)
                return;
            string key = item.Data[0];
            if (string.IsNullOrWhiteSpace(key))
                return;
            // Replaces any existing entry with the same name, unlike the constructors, which keep
            // the first.
            _itemMap[key] = item;
            }

        /// <summary>
        /// Also clears the item's read-only flag, so an item later re-added under the same name
        /// starts editable. If the item was locked, this also bumps ReadOnlyVersion.
        /// </summary>
        public void Map_RemoveItem(string itemKey)
            {
            if (string.IsNullOrWhiteSpace(itemKey))
                return;
            _itemMap.Remove(itemKey);
            SetReadOnlyFor(itemKey, false);
            }

        /// <summary>
        /// Returns null for blank or unknown names rather than throwing.
        /// </summary>
        public DrawingItem GetMappedItem(string itemName)
            {
            if (string.IsNullOrWhiteSpace(itemName))
                return null;
            return _itemMap.TryGetValue(itemName, out var item) ? item : null;
            }

        /// <summary>
        /// Reads any data index of the named item, independent of this row's own DataIndex, and
        /// returns "" when the item is unknown.
        /// </summary>
        public string GetItemData(string itemName, int dataIndex)
            {
            var item = GetMappedItem(itemName);
            return item != null ? DataUtils.SafeGet(item, dataIndex) : "";
            }
        }

    /// <summary>
    /// Chooses the cell text style from the read-only flag for the item named by the converter
    /// parameter.
    /// </summary>
    public sealed class MatrixReadOnlyTextStyleConverter : IMultiValueConverter
        {
        public System.Windows.Style NormalStyle { get; set; }
        public System.Windows.Style ReadOnlyStyle { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
            // values[0] is the row itself (Binding "."). values[1], the version, is ignored here;
            // it is bound only so that changing it forces this method to run again.
            if (values.Length == 0 || values[0] is not MatrixRow row)
                return NormalStyle;

            string itemKey = parameter?.ToString() ?? "";
            // Without a read-only style, locked cells keep the normal style.
            return row.IsReadOnlyFor(itemKey) && ReadOnlyStyle != null
                ? ReadOnlyStyle
                : NormalStyle;
            }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
        }

    /// <summary>
    /// Reports the item's read-only flag; Invert flips it for properties such as IsEnabled that
    /// mean the opposite.
    /// </summary>
    public sealed class MatrixReadOnlyBoolConverter : IMultiValueConverter
        {
        public bool Invert { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
            // For non-row data, this returns Invert. With Invert true, as the column uses it, the
            // control is treated as enabled.
            if (values.Length == 0 || values[0] is not MatrixRow row)
                return Invert;

            string itemKey = parameter?.ToString() ?? "";
            bool isReadOnly = row.IsReadOnlyFor(itemKey);
            return Invert ? !isReadOnly : isReadOnly;
            }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
        }

    public sealed class MatrixReadOnlyOpacityConverter : IMultiValueConverter
        {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
            if (values.Length == 0 || values[0] is not MatrixRow row)
                return 1.0;

            string itemKey = parameter?.ToString() ?? "";
            // Locked editors are dimmed to 0.55 opacity; everything else stays fully opaque.
            return row.IsReadOnlyFor(itemKey) ? 0.55 : 1.0;
            }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
        }

    internal static class MatrixReadOnlyBindingFactory
        {
        /// <summary>
        /// Uses the first read-only style found among two application resources. If neither exists,
        /// it uses the normal style, and read-only cells then look the same as editable ones.
        /// </summary>
        public static System.Windows.Data.MultiBinding MakeStyleBinding(string indexKey, System.Windows.Style normalStyle)
            {
            System.Windows.Style readOnlyStyle =
                System.Windows.Application.Current.TryFindResource("DataGridReadOnlyCellStyle") as System.Windows.Style
                ?? System.Windows.Application.Current.TryFindResource("DataGridReadOnlyStyle") as System.Windows.Style
                ?? normalStyle;

            return new System.Windows.Data.MultiBinding
                {
                Converter = new MatrixReadOnlyTextStyleConverter
                    {
                    NormalStyle = normalStyle,
                    ReadOnlyStyle = readOnlyStyle
                    },
                ConverterParameter = indexKey,
                Mode = System.Windows.Data.BindingMode.OneWay,
                Bindings =
                    {
                    new System.Windows.Data.Binding("."),
                    new System.Windows.Data.Binding(nameof(MatrixRow.ReadOnlyVersion))
                    }
                };
            }

        /// <summary>
        /// The disabled argument becomes Invert. Passing true gives "not read-only", which suits
        /// IsEnabled and IsHitTestVisible.
        /// </summary>
        public static System.Windows.Data.MultiBinding MakeBoolBinding(string indexKey, bool disabled)
            {
            return new System.Windows.Data.MultiBinding
                {
                Converter = new MatrixReadOnlyBoolConverter { Invert = disabled },
                ConverterParameter = indexKey,
                Mode = System.Windows.Data.BindingMode.OneWay,
                Bindings =
                    {
                    new System.Windows.Data.Binding("."),
                    new System.Windows.Data.Binding(nameof(MatrixRow.ReadOnlyVersion))
                    }
                };
            }

        /// <summary>
        /// The opacity converter needs no settings; only the item key is passed in as the
        /// parameter.
        /// </summary>
        public static System.Windows.Data.MultiBinding MakeOpacityBinding(string indexKey)
            {
            return new System.Windows.Data.MultiBinding
                {
                Converter = new MatrixReadOnlyOpacityConverter(),
                ConverterParameter = indexKey,
                Mode = System.Windows.Data.BindingMode.OneWay,
                Bindings =
                    {
                    new System.Windows.Data.Binding("."),
                    new System.Windows.Data.Binding(nameof(MatrixRow.ReadOnlyVersion))
                    }
                };
            }
        }

    /// <summary>
    /// Text column whose display text is formatted by precision and whose display and editing
    /// elements react to the row's per-item read-only flags.
    /// </summary>
    public sealed class MatrixReadOnlyTextColumn : DataGridTextColumn
        {
        private readonly string _indexKey;
        private readonly System.Windows.Style _normalStyle;

        public MatrixReadOnlyTextColumn(string indexKey, System.Windows.Style normalStyle)
            {
            _indexKey = indexKey ?? "";
            _normalStyle = normalStyle;
            }

        /// <summary>
        /// Feeds the raw cell text, the row's quantity and its override into
        /// PrecisionByQuantityConverter. For example, "3.14159" with an override of 2 shows "3.14".
        /// With an empty quantity and no override it shows "3", and non-numeric text passes through
        /// unchanged.
        /// </summary>
        private System.Windows.Data.MultiBinding MakeDisplayBinding()
            {
            return new System.Windows.Data.MultiBinding
                {
                Converter = new PrecisionByQuantityConverter(),
                Mode = System.Windows.Data.BindingMode.OneWay,
                Bindings =
                    {
                    new System.Windows.Data.Binding("[" + _indexKey + "]"),
                    new System.Windows.Data.Binding(nameof(MatrixRow.QuantityKey)),
                    new System.Windows.Data.Binding(nameof(MatrixRow.PrecisionOverride))
                    }
                };
            }

        protected override System.Windows.FrameworkElement GenerateElement(
            System.Windows.Controls.DataGridCell cell,
            object dataItem)
            {
            // The base element is created first and then rebound: its Text is replaced by the
            // formatted binding, and its Style follows the read-only flag.
            var element = base.GenerateElement(cell, dataItem);
            if (element is System.Windows.Controls.TextBlock tb)
                {
                System.Windows.Data.BindingOperations.SetBinding(
                    tb,
                    System.Windows.Controls.TextBlock.TextProperty,
                    MakeDisplayBinding());
                System.Windows.Data.BindingOperations.SetBinding(
                    tb,
                    System.Windows.FrameworkElement.StyleProperty,
                    MatrixReadOnlyBindingFactory.MakeStyleBinding(_indexKey, _normalStyle));
                }

            return element;
            }

        protected override System.Windows.FrameworkElement GenerateEditingElement(
            System.Windows.Controls.DataGridCell cell,
            object dataItem)
            {
            // The editing element keeps the Text binding the base column gives it. Only
            // enablement, hit testing and opacity are bound to the read-only flag.
            var element = base.GenerateEditingElement(cell, dataItem);
            if (element is System.Windows.Controls.Control control)
                {
                // Both IsEnabled and IsHitTestVisible are turned off for locked items, so the
                // editor neither accepts input nor receives mouse clicks.
                System.Windows.Data.BindingOperations.SetBinding(
                    control,
                    System.Windows.Controls.Control.IsEnabledProperty,
                    MatrixReadOnlyBindingFactory.MakeBoolBinding(_indexKey, disabled: true));
                System.Windows.Data.BindingOperations.SetBinding(
                    control,
                    System.Windows.Controls.Control.IsHitTestVisibleProperty,
                    MatrixReadOnlyBindingFactory.MakeBoolBinding(_indexKey, disabled: true));
                System.Windows.Data.BindingOperations.SetBinding(
                    control,
                    System.Windows.Controls.Control.OpacityProperty,
                    MatrixReadOnlyBindingFactory.MakeOpacityBinding(_indexKey));
                }

            return element;
            }
        }

    /// <summary>
    /// Result-tab column that gives cells on highlighted rows a style whose background comes from
    /// ResultCriteriaHighlightBackgroundConverter.
    /// </summary>
    public sealed class ResultCriteriaTextColumn : DataGridTextColumn
        {
        private readonly string _indexKey;
        private readonly System.Windows.Style _normalCellStyle;
        private readonly System.Windows.Style _criteriaCellStyle;

        public ResultCriteriaTextColumn(string indexKey)
            {
            _indexKey = indexKey ?? "";
            // When the application defines no DataGridCellStyle, the criteria style has no base
            // style and normal cells keep their existing style.
            _normalCellStyle = System.Windows.Application.Current.TryFindResource("DataGridCellStyle") as System.Windows.Style;
            _criteriaCellStyle = _normalCellStyle != null
                ? new System.Windows.Style(typeof(System.Windows.Controls.DataGridCell), _normalCellStyle)
                : new System.Windows.Style(typeof(System.Windows.Controls.DataGridCell));

            // Binds both the row and the cell's own indexer value, so the background is
            // recalculated whenever the row raises "Item[]".
            var backgroundBinding = new System.Windows.Data.MultiBinding
                {
                Converter = new ResultCriteriaHighlightBackgroundConverter(),
                ConverterParameter = _indexKey,
                Mode = System.Windows.Data.BindingMode.OneWay
                };
            backgroundBinding.Bindings.Add(new System.Windows.Data.Binding(".") { Mode = System.Windows.Data.BindingMode.OneWay });
            backgroundBinding.Bindings.Add(new System.Windows.Data.Binding("[" + _indexKey + "]") { Mode = System.Windows.Data.BindingMode.OneWay });

            _criteriaCellStyle.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Control.BackgroundProperty,
                backgroundBinding));
            }

        protected override System.Windows.FrameworkElement GenerateElement(
            System.Windows.Controls.DataGridCell cell,
            object dataItem)
            {
            var element = base.GenerateElement(cell, dataItem);
            // Only rows that ResultCriteriaHighlightHelper accepts, judged by type prefix and data
            // index, receive the criteria style. Other cells are given the normal style, so a
            // reused cell does not keep a previous highlight.
            if (dataItem is MatrixRow row && ResultCriteriaHighlightHelper.IsTargetRow(row.TypePrefix, row.DataIndex))
                cell.Style = _criteriaCellStyle;
            else if (_normalCellStyle != null)
                cell.Style = _normalCellStyle;
            return element;
            }
        }
    }
