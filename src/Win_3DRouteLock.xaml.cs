/*
 * Lets the user choose which pipe connection items are route-locked and stores that choice as JSON
 * in one slot of the project's shared user-setting list. The constructor builds one row per
 * qualifying drawing item. It then restores check marks from the stored JSON and fills the
 * filtered grid. Each single check change, header toggle or Save rebuilds the stored JSON from
 * every row, including rows hidden by the filters. Static members read, rename and remove tags in
 * the same JSON without needing a window instance. A bulk-update flag stops per-row saves while
 * many rows change in one loop.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OBLELIX
{
    public partial class Win3DRouteLock : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Items supplied by the caller, never null after the constructor; rows are built only from
        /// those that pass IsRouteLockTarget.
        /// </summary>
        private readonly List<DrawingItem> AllItems;
        /// <summary>
        /// One row per target item, sorted by name then type. Filtering never removes rows from
        /// this list, so saving always covers every row.
        /// </summary>
        private readonly List<RouteLockRow> _allRows = new List<RouteLockRow>();

        /// <summary>
        /// Position in AppSettings.GlobalProjectData.UserSetItem.Data that holds the JSON;
        /// EnsureStoreSlot pads the list so this index is always valid before it is read or
        /// written.
        /// </summary>
        private const int RouteLockStoreIndex = 286;

        /// <summary>
        /// While true, RouteLockRow_PropertyChanged ignores IsChecked changes, so a bulk loop saves
        /// once at its end, or not at all, instead of once per row.
        /// </summary>
        private bool _isBulkCheckUpdating = false;

        /// <summary>
        /// Tri-state header value: true when all visible rows are checked, false when none are
        /// checked or nothing is visible, null when mixed.
        /// </summary>
        private bool? _isHeaderChecked = false;
        public bool? IsHeaderChecked
        {
            get => _isHeaderChecked;
            set
            {
                // Raises PropertyChanged only on a real change.
                if (_isHeaderChecked == value)
                    return;

                _isHeaderChecked = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsHeaderChecked)));
            }
        }

        /// <summary>
        /// Rows matching the filter boxes; they are the same objects as in _allRows, so a check
        /// made here changes the row that gets saved.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<RouteLockRow> FilteredItems { get; } = new();

        public Win3DRouteLock(List<DrawingItem> allItems)
        {
            InitializeComponent();

            // A null list gives an empty grid rather than an exception.
            AllItems = allItems ?? new List<DrawingItem>();
            // Lets bindings in the window resolve against this instance, including
            // IsHeaderChecked.
            DataContext = this;
            // Sets up the grid columns before any rows exist; ApplyFilters later fills
            // FilteredItems and hands it to the grid.
            InitializeRouteLockGrid();

            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow, this, 402);

            // The slot must exist before RestoreLockedItemTags reads it by index.
            EnsureStoreSlot();

            // Rows must exist before restore sets their checks, and restore runs under the bulk
            // flag, so opening the window does not rewrite the stored JSON.
            BuildRows();
            RestoreLockedItemTags();
            ApplyFilters();
        }

        /// <summary>
        /// Pads with empty strings until the index exists; with Count 280 it adds 7 entries, giving
        /// Count 287 and a valid index 286.
        /// </summary>
        private void EnsureStoreSlot()
        {
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= RouteLockStoreIndex)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
            }
        }

        /// <summary>
        /// Static twin of EnsureStoreSlot for the static members, which have no window instance.
        /// </summary>
        private static void EnsureStoreSlotStatic()
        {
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= RouteLockStoreIndex)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
            }
        }

        /// <summary>
        /// Parses the stored JSON into a trimmed, case-insensitive set. It returns an empty set for
        /// a blank slot, null JSON, HasSavedState false or any parse failure.
        /// </summary>
        public static HashSet<string> GetLockedRouteTags()
        {
            EnsureStoreSlotStatic();

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[RouteLockStoreIndex];

            if (string.IsNullOrWhiteSpace(raw))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var state = JsonSerializer.Deserialize<RouteLockState>(raw);

                // HasSavedState false is treated the same as nothing locked.
                if (state == null || !state.HasSavedState)
                    return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                return new HashSet<string>(
                    (state.LockedTags ?? new List<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim()),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Parses the stored JSON again on every call, then looks up the trimmed tag
        /// case-insensitively, so " line-1 " matches a stored "LINE-1".
        /// </summary>
        public static bool IsRouteLocked(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
                return false;

            return GetLockedRouteTags().Contains(tag.Trim());
        }

        /// <summary>
        /// Drops each stored entry equal to the tag after trimming, ignoring case, then trims,
        /// de-duplicates and sorts the rest.
        /// </summary>
        public static void RemoveTagFromSavedRouteLocks(string tagToRemove)
        {
            if (string.IsNullOrWhiteSpace(tagToRemove))
                return;

            EnsureStoreSlotStatic();

            string cleanTag = tagToRemove.Trim();
            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[RouteLockStoreIndex];

            // Nothing stored means nothing to remove, and the slot is left blank.
            if (string.IsNullOrWhiteSpace(raw))
                return;

            // Any parse or serialize failure is swallowed before the assignment, so the stored
            // string stays as it was.
            try
            {
                var state = JsonSerializer.Deserialize<RouteLockState>(raw) ?? new RouteLockState();
                int oldCount = state.LockedTags?.Count ?? 0;

                state.LockedTags = (state.LockedTags ?? new List<string>())
                    .Where(x => !string.Equals(x?.Trim(), cleanTag, StringComparison.OrdinalIgnoreCase))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Writes only when the cleaned list's count differs from the stored count.
                if (state.LockedTags.Count == oldCount)
                    return;

                state.HasSavedState = true;

                AppSettings.GlobalProjectData.UserSetItem.Data[RouteLockStoreIndex] =
                    JsonSerializer.Serialize(state);

                WinHelper.MarkDirty("Win3DRouteLock_RemoveTag_" + cleanTag);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Replaces each stored entry equal to oldTag after trimming, ignoring case, with the
        /// trimmed newTag, then cleans the list. If newTag was already locked, the two merge:
        /// ["A","B"] renamed A to b becomes ["b","B"], and Distinct plus OrderBy give ["b"].
        /// </summary>
        public static void RenameTagInSavedRouteLocks(string oldTag, string newTag)
        {
            if (string.IsNullOrWhiteSpace(oldTag) || string.IsNullOrWhiteSpace(newTag))
                return;

            EnsureStoreSlotStatic();

            string cleanOldTag = oldTag.Trim();
            string cleanNewTag = newTag.Trim();

            // A rename that changes only letter case returns early, so a stored "line1" keeps its
            // casing when renamed to "LINE1".
            if (string.Equals(cleanOldTag, cleanNewTag, StringComparison.OrdinalIgnoreCase))
                return;

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[RouteLockStoreIndex];

            if (string.IsNullOrWhiteSpace(raw))
                return;

            try
            {
                var state = JsonSerializer.Deserialize<RouteLockState>(raw) ?? new RouteLockState();
                state.LockedTags ??= new List<string>();

                bool changed = false;

                for (int i = 0; i < state.LockedTags.Count; i++)
                {
                    if (string.Equals(state.LockedTags[i]?.Trim(), cleanOldTag, StringComparison.OrdinalIgnoreCase))
                    {
                        state.LockedTags[i] = cleanNewTag;
                        changed = true;
                    }
                }

                // No matching entry means no write.
                if (!changed)
                    return;

                state.LockedTags = state.LockedTags
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                state.HasSavedState = true;

                AppSettings.GlobalProjectData.UserSetItem.Data[RouteLockStoreIndex] =
                    JsonSerializer.Serialize(state);

                WinHelper.MarkDirty("Win3DRouteLock_RenameTag_" + cleanOldTag + "_to_" + cleanNewTag);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both the Name column and the locked tag come from Data[2]. Display trims the shown
        /// values and blanks the "&lt;empty&gt;" text; the sort is by Name, then Type, ignoring
        /// case.
        /// </summary>
        private void BuildRows()
        {
            _allRows.Clear();

            foreach (var item in AllItems)
            {
                if (!IsRouteLockTarget(item))
                    continue;

                // Kept raw so GetTypeDisplayName can test its prefix before any display cleanup.
                string typeRaw = GetData(item, 1);

                var row = new RouteLockRow
                {
                    SourceItem = item,
                    IsChecked = false,
                    Name = Display(GetData(item, 2)),
                    Type = GetTypeDisplayName(typeRaw),
                    Service = Display(GetData(item, 4)),
                    PipeClass = Display(GetData(item, 10)),
                    PipeSize = Display(GetData(item, 11))
                };

                // Detached again in RouteLockWindow_Closed.
                row.PropertyChanged += RouteLockRow_PropertyChanged;

                _allRows.Add(row);
            }

            _allRows.Sort((a, b) =>
            {
                int nameCompare = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

                if (nameCompare != 0)
                    return nameCompare;

                return string.Compare(a.Type, b.Type, StringComparison.OrdinalIgnoreCase);
            });

            // FilteredItems is still empty during construction, so this sets the header to false.
            RefreshHeaderCheckState();
        }

        /// <summary>
        /// Qualifies only items with at least three Data entries, where Data[0] starts with "CON"
        /// and Data[1] starts with "prli" or "prnn", all ignoring case.
        /// </summary>
        private static bool IsRouteLockTarget(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 2)
                return false;

            string category = item.Data[0] ?? "";
            string type = item.Data.Count > 1 ? (item.Data[1] ?? "") : "";

            if (!category.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
                return false;

            return type.StartsWith("prli", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("prnn", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the two accepted type prefixes to readable labels; any other value is shown trimmed
        /// through Display.
        /// </summary>
        private static string GetTypeDisplayName(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return "";

            string cleanType = type.Trim().ToLower();

            if (cleanType.StartsWith("prli"))
                return "Pipe (Newtonian)";

            if (cleanType.StartsWith("prnn"))
                return "Pipe (Non-Newtonian)";

            return Display(type);
        }

        /// <summary>
        /// A null list or out-of-range index yields "", so items with short Data lists show blank
        /// columns instead of throwing.
        /// </summary>
        private static string GetData(DrawingItem item, int index)
        {
            if (item?.Data == null)
                return "";

            if (index < 0 || index >= item.Data.Count)
                return "";

            return item.Data[index] ?? "";
        }

        /// <summary>
        /// Treats the literal text "&lt;empty&gt;", in any case, the same as a blank value.
        /// </summary>
        private static string Display(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            if (string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase))
                return "";

            return value.Trim();
        }

        private void InitializeRouteLockGrid()
        {
            // Five read-only columns 130 wide are bound by property name. Check state goes through
            // delegates that cast to RouteLockRow, so every grid row must be a RouteLockRow.
            FilterGrid.SetData(
                rows: FilteredItems,
                columns: new[]
                {
                    new ShapeWinGridColumn
                    {
                        Header = "Name",
                        PropertyName = nameof(RouteLockRow.Name),
                        Width = 130,
                        IsReadOnly = true
                    },
                    new ShapeWinGridColumn
                    {
                        Header = "Type",
                        PropertyName = nameof(RouteLockRow.Type),
                        Width = 130,
                        IsReadOnly = true
                    },
                    new ShapeWinGridColumn
                    {
                        Header = "Service",
                        PropertyName = nameof(RouteLockRow.Service),
                        Width = 130,
                        IsReadOnly = true
                    },
                    new ShapeWinGridColumn
                    {
                        Header = "Pipe Class",
                        PropertyName = nameof(RouteLockRow.PipeClass),
                        Width = 130,
                        IsReadOnly = true
                    },
                    new ShapeWinGridColumn
                    {
                        Header = "Pipe Size",
                        PropertyName = nameof(RouteLockRow.PipeSize),
                        Width = 130,
                        IsReadOnly = true
                    }
                },
                getIsChecked: row => ((RouteLockRow)row).IsChecked,
                setIsChecked: (row, value) => ((RouteLockRow)row).IsChecked = value
            );

            // Header clicks drive bulk checking through this handler; IsHeaderChecked only
            // reflects the result.
            FilterGrid.HeaderCheckClicked += HeaderCheckBox_Click;
            Closed += RouteLockWindow_Closed;
        }

        /// <summary>
        /// Unhooks the handlers and disposes the grid; nothing is saved here, because every check
        /// change was already written when it happened.
        /// </summary>
        private void RouteLockWindow_Closed(object sender, EventArgs e)
        {
            FilterGrid.HeaderCheckClicked -= HeaderCheckBox_Click;
            FilterGrid.Dispose();

            foreach (var row in _allRows)
            {
                row.PropertyChanged -= RouteLockRow_PropertyChanged;
            }

            Closed -= RouteLockWindow_Closed;
        }

        /// <summary>
        /// Reads the grid's header state after the click: true checks all visible rows, while false
        /// or null unchecks them.
        /// </summary>
        private void HeaderCheckBox_Click(object sender, EventArgs e)
        {
            SetVisibleChecks(FilterGrid.HeaderCheckState == true);
        }

        /// <summary>
        /// Changes only the filtered rows, leaving hidden rows as they were. The finally resets the
        /// flag even if a row handler throws, and one save follows.
        /// </summary>
        private void SetVisibleChecks(bool isChecked)
        {
            _isBulkCheckUpdating = true;

            try
            {
                foreach (var row in FilteredItems)
                {
                    row.IsChecked = isChecked;
                }
            }
            finally
            {
                _isBulkCheckUpdating = false;
            }

            RefreshHeaderCheckState();
            SaveLockedItemTags();
        }

        /// <summary>
        /// A single row click refreshes the header and immediately rewrites the whole stored
        /// selection.
        /// </summary>
        private void RouteLockRow_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(RouteLockRow.IsChecked))
                return;

            if (_isBulkCheckUpdating)
                return;

            RefreshHeaderCheckState();

            if (!_isBulkCheckUpdating)
                SaveLockedItemTags();
        }

        /// <summary>
        /// Looks only at visible rows: 3 visible with 1 checked gives null, and 3 of 3 checked
        /// gives true.
        /// </summary>
        private void RefreshHeaderCheckState()
        {
            if (FilteredItems.Count == 0)
            {
                IsHeaderChecked = false;
                return;
            }

            bool allChecked = FilteredItems.All(x => x.IsChecked);
            bool allUnchecked = FilteredItems.All(x => !x.IsChecked);

            if (allChecked)
                IsHeaderChecked = true;
            else if (allUnchecked)
                IsHeaderChecked = false;
            else
                IsHeaderChecked = null;
        }

        private void ApplyFilters()
        {
            // Returns while any filter box or the grid is still null, since text-change events can
            // reach here before those controls are assigned.
            if (NameBox == null || TypeBox == null || ServiceBox == null || PipeClassBox == null || PipeSizeBox == null)
                return;

            if (FilterGrid == null)
                return;

            string nameKeyword = NormalizeFilter(NameBox.Text);
            string typeKeyword = NormalizeFilter(TypeBox.Text);
            string serviceKeyword = NormalizeFilter(ServiceBox.Text);
            string pipeClassKeyword = NormalizeFilter(PipeClassBox.Text);
            string pipeSizeKeyword = NormalizeFilter(PipeSizeBox.Text);

            // Each box is a case-insensitive substring test, all combined with AND; an empty box
            // matches every row.
            var matches = _allRows.Where(x =>
                MatchFilter(x.Name, nameKeyword) &&
                MatchFilter(x.Type, typeKeyword) &&
                MatchFilter(x.Service, serviceKeyword) &&
                MatchFilter(x.PipeClass, pipeClassKeyword) &&
                MatchFilter(x.PipeSize, pipeSizeKeyword));

            // Rebuilds the shared collection in place and then passes it to the grid again.
            FilteredItems.Clear();

            foreach (var row in matches)
                FilteredItems.Add(row);

            FilterGrid.SetRows(FilteredItems);

            RefreshHeaderCheckState();
        }

        private static string NormalizeFilter(string value)
        {
            return (value ?? "").Trim();
        }

        /// <summary>
        /// A blank keyword matches everything, and a blank value fails any non-blank keyword;
        /// keyword "50" matches "150A".
        /// </summary>
        private static bool MatchFilter(string source, string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
                return true;

            if (string.IsNullOrWhiteSpace(source))
                return false;

            return source.Contains(keyword, StringComparison.OrdinalIgnoreCase);
        }

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Sets every row, not just visible ones, without saving; used by restore when there is
        /// nothing valid to apply.
        /// </summary>
        private void SetAllChecksWithoutSaving(bool isChecked)
        {
            _isBulkCheckUpdating = true;

            try
            {
                foreach (var row in _allRows)
                {
                    row.IsChecked = isChecked;
                }
            }
            finally
            {
                _isBulkCheckUpdating = false;
            }

            RefreshHeaderCheckState();
        }

        /// <summary>
        /// Collects tags from the raw Data[2] of every checked row, trimmed, de-duplicated ignoring
        /// case and sorted. It overwrites the slot with HasSavedState true even when the list is
        /// empty, so unchecking everything stores an explicit empty selection.
        /// </summary>
        private void SaveLockedItemTags()
        {
            EnsureStoreSlot();

            var lockedNames = _allRows
                .Where(x => x.IsChecked && x.SourceItem != null)
                .Select(x => GetData(x.SourceItem, 2))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var state = new RouteLockState
            {
                HasSavedState = true,
                LockedTags = lockedNames
            };

            AppSettings.GlobalProjectData.UserSetItem.Data[RouteLockStoreIndex] =
                JsonSerializer.Serialize(state);

            WinHelper.MarkDirty("Win3DRouteLock_LockedItemsSaved");
        }

        private void RestoreLockedItemTags()
        {
            EnsureStoreSlot();

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[RouteLockStoreIndex];

            // A blank slot means no saved selection, so all rows start unchecked.
            if (string.IsNullOrWhiteSpace(raw))
            {
                SetAllChecksWithoutSaving(false);
                return;
            }

            try
            {
                var state = JsonSerializer.Deserialize<RouteLockState>(raw);

                if (state == null || !state.HasSavedState)
                {
                    SetAllChecksWithoutSaving(false);
                    return;
                }

                // Stored tags become a case-insensitive set for the per-row lookup below.
                var lockedNames = new HashSet<string>(
                    (state.LockedTags ?? new List<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                // Keeps restore from triggering per-row saves; the stored JSON stays untouched
                // until the user changes a check.
                _isBulkCheckUpdating = true;

                try
                {
                    foreach (var row in _allRows)
                    {
                        string name = GetData(row.SourceItem, 2);
                        row.IsChecked = lockedNames.Contains(name);
                    }
                }
                finally
                {
                    _isBulkCheckUpdating = false;
                }

                RefreshHeaderCheckState();
            }
            catch
            {
                // Malformed JSON unchecks all rows but leaves the stored string as it is until the
                // next save.
                SetAllChecksWithoutSaving(false);
            }
        }

        /// <summary>
        /// Writes the current selection once more and then closes.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveLockedItemTags();
            Close();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Grid row for one drawing item; only IsChecked raises change events, while the text
        /// columns are set once in BuildRows.
        /// </summary>
        public class RouteLockRow : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _isChecked;

            public DrawingItem SourceItem { get; set; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // No event on an unchanged value, so setting the same state in a bulk loop
                    // costs nothing.
                    if (_isChecked == value)
                        return;

                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }

            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public string Service { get; set; } = "";
            public string PipeClass { get; set; } = "";
            public string PipeSize { get; set; } = "";

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Serialized shape of the slot; HasSavedState separates an explicit empty selection from
        /// having no saved data.
        /// </summary>
        private class RouteLockState
        {
            public bool HasSavedState { get; set; }
            public List<string> LockedTags { get; set; } = new List<string>();
        }

        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBoxHelper.HandleMouseDown(sender, e);
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBoxHelper.HandleSelectAll(sender);
        }

        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            // Enter ends editing in a filter box by clearing keyboard focus.
            if (e.Key == Key.Enter)
            {
                // Remove focus from the TextBox
                Keyboard.ClearFocus(); // Clears keyboard focus for the application

                // Mark the event as handled so the TextBox doesn't further react to Enter
                e.Handled = true;
            }
        }

        /// <summary>
        /// A click anywhere outside a TextBox clears keyboard focus, which ends editing in the
        /// filter boxes.
        /// </summary>
        private void Win3DRouteLock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Check if the click originated from a TextBox or its children
            var originalSource = e.OriginalSource as DependencyObject;

            // Look up the visual tree for a TextBox
            var parentTextBox = FindParent<TextBox>(originalSource);

            // If the click was NOT on a TextBox, clear the focus
            if (parentTextBox == null)
            {
                Keyboard.ClearFocus();
            }
        }

        // Helper method to find a parent control in the visual tree
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Tests only ancestors, starting from the parent of the given element, and returns
            // null at the root of the visual tree.
            while (child != null)
            {
                DependencyObject parentObject = VisualTreeHelper.GetParent(child);

                if (parentObject is T parent)
                    return parent;

                child = parentObject;
            }

            // If no parent could be found
            return null;
        }
    }
}
