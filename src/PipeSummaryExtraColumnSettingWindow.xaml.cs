/*
 * A dialog lets the user build a list of extra summary columns, where each grid row picks one
 * property option by its display text, and returns the chosen option indices. The constructor
 * turns the incoming indices into rows. It then builds two dictionaries that map unique display
 * text to an option and back, and the grid's combo box uses them to convert between text and rows.
 * Add, Delete and OK first commit any pending grid edit so that Rows is current. OK collects each
 * row's DataIndex in row order, without repeats, into SelectedDataIndices and sets DialogResult
 * true.
 */
using System.Linq;

namespace OBLELIX
{
    public partial class PipeSummaryExtraColumnSettingWindow : System.Windows.Window
    {
        private readonly string _summaryName;
        /// <summary>
        /// Display text to option, compared ordinally; keys are unique because colliding texts get
        /// suffixes in InitializeExtraColumnGrid.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, PipeSummaryPropertyOption> _optionsByText
            = new(System.StringComparer.Ordinal);
        /// <summary>
        /// PipeSummaryPropertyOption does not override Equals, so options are keyed by reference:
        /// two options with equal Index and Name still get separate entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<PipeSummaryPropertyOption, string> _textByOption
            = new();

        public PipeSummaryExtraColumnSettingWindow(
            System.Collections.Generic.IEnumerable<int> dataIndices,
            System.Collections.Generic.IEnumerable<PipeSummaryPropertyOption> propertyOptions,
            string summaryName = "Pipe Summary")
        {
            InitializeComponent();
            // A null, empty or whitespace name falls back to "Summary" for the description and the
            // warning texts.
            _summaryName = string.IsNullOrWhiteSpace(summaryName) ? "Summary" : summaryName;
            DescriptionTextBlock.Text = $"Select extra properties to show in {_summaryName}.";
            PropertyOptions = propertyOptions.ToList();

            // Each index takes the first option with a matching Index. Indices with no option are
            // dropped, and a repeated index yields repeated rows; for example, indices [3, 9, 3]
            // with options 3 and 5 give two rows for option 3.
            foreach (int dataIndex in dataIndices)
            {
                PipeSummaryPropertyOption option = PropertyOptions
                    .FirstOrDefault(x => x.Index == dataIndex);
                if (option != null)
                {
                    Rows.Add(new PipeSummaryExtraColumnRow { SelectedOption = option });
                }
            }
            DataContext = this;
            InitializeExtraColumnGrid();
        }

        public System.Collections.Generic.List<PipeSummaryPropertyOption> PropertyOptions { get; }
        public System.Collections.ObjectModel.ObservableCollection<PipeSummaryExtraColumnRow> Rows { get; }
            = new();
        public System.Collections.Generic.List<int> SelectedDataIndices { get; private set; } = new();

        private void InitializeExtraColumnGrid()
        {
            // Names used by more than one option; a null name counts as "", so several unnamed
            // options land in one group.
            System.Collections.Generic.HashSet<string> duplicateNames = PropertyOptions
                .GroupBy(option => option.Name ?? "", System.StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .ToHashSet(System.StringComparer.Ordinal);
            foreach (PipeSummaryPropertyOption option in PropertyOptions)
            {
                // The same option instance listed twice in PropertyOptions gets its text only
                // once.
                if (_textByOption.ContainsKey(option))
                {
                    continue;
                }
                string baseText = option.Name ?? "";
                // Shared or blank names get the index appended: two options named "Length" with
                // Index 3 and 7 become "Length [3]" and "Length [7]", and a blank name with Index
                // 5 becomes " [5]".
                string text = duplicateNames.Contains(baseText) || string.IsNullOrWhiteSpace(baseText)
                    ? $"{baseText} [{option.Index}]"
                    : baseText;
                string candidate = text;
                int number = 2;
                // Text can still collide, for example two options both named "Length" with Index
                // 3. The second then becomes "Length [3] (2)", the next one "(3)", and so on.
                while (_optionsByText.ContainsKey(candidate))
                {
                    candidate = $"{text} ({number++})";
                }
                _optionsByText.Add(candidate, option);
                _textByOption.Add(option, candidate);
            }

            ExtraColumnGrid.AllowDisjointSelection = true;
            // The combo list follows the insertion order of the dictionary, which is the order of
            // PropertyOptions.
            ExtraColumnGrid.SetData(Rows, new[]
            {
                new Helpers.ShapeWinGridColumn
                {
                    Header = "Property",
                    PropertyName = "SelectedOption",
                    Width = 480,
                    EditorType = Helpers.ShapeWinGridType.ComboBox,
                    ComboButtonOnLeft = true,
                    TextAlignment = System.Windows.TextAlignment.Left,
                    FontWeight = System.Windows.FontWeights.Bold,
                    UseEmptyMarker = false,
                    ItemsSource = _optionsByText.Keys.ToList(),
                    ValueGetter = item =>
                    {
                        PipeSummaryPropertyOption option = ((PipeSummaryExtraColumnRow)item).SelectedOption;
                        // A row with no option, or an option missing from the map, shows empty
                        // text. The setter below does the reverse, and unknown text sets the
                        // option to null, which makes DataIndex -1.
                        return option == null || !_textByOption.TryGetValue(option, out string text)
                            ? ""
                            : text;
                    },
                    ValueSetter = (item, text) =>
                    {
                        ((PipeSummaryExtraColumnRow)item).SelectedOption =
                            _optionsByText.TryGetValue(text, out PipeSummaryPropertyOption option)
                                ? option
                                : null;
                    }
                }
            });
            ExtraColumnGrid.CellEditCommitting += ExtraColumnGrid_CellEditCommitting;
            // With horizontal scrolling off, FitPropertyColumn keeps the single column as wide as
            // the viewport.
            ExtraColumnGrid.BodyScrollViewer.HorizontalScrollBarVisibility =
                System.Windows.Controls.ScrollBarVisibility.Disabled;
            ExtraColumnGrid.BodyScrollViewer.ScrollChanged += ExtraColumnGrid_ViewportChanged;
            ExtraColumnGrid.Loaded += ExtraColumnGrid_Loaded;
        }

        private void ExtraColumnGrid_CellEditCommitting(
            object sender, Helpers.ShapeWinGridCellEditEventArgs e)
        {
            // Empty text is accepted and clears the row; text from the list is accepted; any other
            // text is cancelled.
            if (string.IsNullOrEmpty(e.NewValue) || _optionsByText.ContainsKey(e.NewValue))
            {
                return;
            }
            e.Cancel = true;
            // Bulk edits are cancelled without a message, so a multi-cell edit does not raise one
            // box per cell.
            if (!e.IsBulkEdit)
            {
                System.Windows.MessageBox.Show(
                    "Please select a property from the list.",
                    "Summary Extra Columns",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        private void ExtraColumnGrid_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            FitPropertyColumn();
        }

        private void ExtraColumnGrid_ViewportChanged(
            object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            // Only width changes of the body viewer itself count; vertical scrolling has a
            // ViewportWidthChange of zero, and events from other sources are ignored.
            if (e.OriginalSource == ExtraColumnGrid.BodyScrollViewer &&
                e.ViewportWidthChange != 0)
            {
                FitPropertyColumn();
            }
        }

        private void FitPropertyColumn()
        {
            double width = ExtraColumnGrid.BodyScrollViewer.ViewportWidth;
            // Before layout the viewport width can be zero or not finite, so nothing is resized
            // then.
            if (!double.IsFinite(width) ||
                width <= 0 ||
                ExtraColumnGrid.ColumnCount == 0)
            {
                return;
            }

            // A width already within 0.1 of the viewport skips the RefreshAll call.
            if (System.Math.Abs(ExtraColumnGrid.Columns[0].Width - width) < 0.1)
            {
                return;
            }

            ExtraColumnGrid.Columns[0].Width = width;
            ExtraColumnGrid.RefreshAll();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Handlers are detached before the grid is disposed, so that no handler runs against a
            // disposed grid.
            ExtraColumnGrid.CellEditCommitting -= ExtraColumnGrid_CellEditCommitting;
            ExtraColumnGrid.BodyScrollViewer.ScrollChanged -= ExtraColumnGrid_ViewportChanged;
            ExtraColumnGrid.Loaded -= ExtraColumnGrid_Loaded;
            ExtraColumnGrid.Dispose();
            base.OnClosed(e);
        }

        private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExtraColumnGrid.CommitPendingEdit();
            // A new row starts on the first option. With no options there is nothing to pick, so a
            // warning is shown and no row is added.
            PipeSummaryPropertyOption first = PropertyOptions.FirstOrDefault();
            if (first == null)
            {
                System.Windows.MessageBox.Show(
                    $"No available properties for {_summaryName}.",
                    "Summary Extra Columns",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
            var row = new PipeSummaryExtraColumnRow { SelectedOption = first };
            Rows.Add(row);
            ExtraColumnGrid.SelectCell(Rows.IndexOf(row), 0);
        }

        private void Delete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExtraColumnGrid.CommitPendingEdit();
            // Selected indices are mapped to row objects before any removal, because removing a
            // row shifts the positions of the rows after it; out-of-range indices are dropped.
            var rows = ExtraColumnGrid.GetSelectedRowIndices()
                .Where(index => index >= 0 && index < Rows.Count)
                .Select(index => Rows[index])
                .ToList();
            foreach (PipeSummaryExtraColumnRow row in rows)
            {
                Rows.Remove(row);
            }
        }

        private void OK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExtraColumnGrid.CommitPendingEdit();
            var selected = new System.Collections.Generic.List<int>();
            foreach (PipeSummaryExtraColumnRow row in Rows)
            {
                // Rows whose text was cleared carry DataIndex -1 and are left out of the result.
                if (row.DataIndex < 0)
                {
                    continue;
                }
                // An index that no option matches stops OK with a warning. The dialog stays open
                // and SelectedDataIndices keeps its previous value.
                if (!PropertyOptions.Any(x => x.Index == row.DataIndex))
                {
                    System.Windows.MessageBox.Show(
                        $"Invalid data index: {row.DataIndex}",
                        "Summary Extra Columns",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }
                // Repeats keep their first position: rows with indices 4, 2 and 4 give [4, 2].
                if (!selected.Contains(row.DataIndex))
                {
                    selected.Add(row.DataIndex);
                }
            }
            SelectedDataIndices = selected;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// A grid row whose SelectedOption setter also keeps DataIndex in step with the chosen option.
    /// </summary>
    public class PipeSummaryExtraColumnRow : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public int DataIndex
        {
            get => _dataIndex;
            set
            {
                // Setting the same value raises no PropertyChanged.
                if (_dataIndex == value)
                {
                    return;
                }
                _dataIndex = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DataIndex)));
            }
        }
        /// <summary>
        /// -1 means the row has no property chosen.
        /// </summary>
        private int _dataIndex = -1;

        public PipeSummaryPropertyOption SelectedOption
        {
            get => _selectedOption;
            set
            {
                // Options are compared by reference, so an equal but distinct option instance
                // still counts as a change.
                if (ReferenceEquals(_selectedOption, value))
                {
                    return;
                }
                _selectedOption = value;
                // DataIndex is updated first, so its change notification fires before the one for
                // SelectedOption.
                DataIndex = value?.Index ?? -1;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SelectedOption)));
            }
        }
        private PipeSummaryPropertyOption _selectedOption;
    }

    /// <summary>
    /// One selectable property: Index is the value returned through SelectedDataIndices, and Name
    /// is the base of its display text.
    /// </summary>
    public class PipeSummaryPropertyOption
    {
        public int Index { get; set; }
        public string Name { get; set; } = "";
    }
}
