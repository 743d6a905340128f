/*
 * Shows a filterable, checkable list of the 3D drawing items and stores the checked items as named
 * presets in the global project settings. The constructor sets up the grid, the preset list and
 * the saved preset pointer first. It then builds one FilterRow per 3D item, restores the checks of
 * the current preset and fills the visible list through ApplyFilters. Presets occupy slots 271 to
 * 280 of UserSetItem.Data as JSON FilterCheckedState objects, and slot 270 holds the number of the
 * active slot as text. Checks are saved as the trimmed Data[2] values of the checked items. The
 * static methods keep those tag lists in step when tags are added, renamed or removed elsewhere,
 * and the Apply button hands the active slot number to a Win3DRender window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class Win3DFilter : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Source items passed to the constructor; a null argument becomes an empty list, so
        /// BuildRows can loop without a null check.
        /// </summary>
        private readonly List<DrawingItem> AllItems;
        /// <summary>
        /// Rows that pass the current text filters, in the sorted order of _allRows; this
        /// collection is what the grid shows.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<FilterRow> FilteredItems { get; } = new System.Collections.ObjectModel.ObservableCollection<FilterRow>();
        /// <summary>
        /// Every row built from AllItems, whether or not it is visible; saving and restoring checks
        /// always run over this full list.
        /// </summary>
        private readonly List<FilterRow> _allRows = new List<FilterRow>();

        // 프리셋 프로젝트 인덱스
        private const int FilterPresetPointerIndex = 270;
        /// <summary>
        /// The ten preset slots run from 271 to 280 inclusive, and the pointer slot sits directly
        /// below them.
        /// </summary>
        private const int FilterPresetStartIndex = 271;
        private const int FilterPresetEndIndex = 280;

        // 현재 저장소 인덱스 (271~280)
        private int _currentPresetStoreIndex = FilterPresetStartIndex;

        // 프리셋 변경 중 저장 방지
        private bool _isPresetChanging = false;

        /// <summary>
        /// One entry per preset slot for the combo box, rebuilt by LoadPresetTitles in slot order.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<FilterPresetItem> PresetItems { get; } =
            new System.Collections.ObjectModel.ObservableCollection<FilterPresetItem>();

        /// <summary>
        /// Combo entry that links a display title to its slot in UserSetItem.Data; ToString returns
        /// Title so the combo can show it as plain text.
        /// </summary>
        public class FilterPresetItem : System.ComponentModel.INotifyPropertyChanged
        {
            public int DataIndex { get; set; }

            private string _title = "";
            public string Title
            {
                get => _title;
                set
                {
                    if (_title == value) return;
                    _title = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Title)));
                }
            }

            public override string ToString()
            {
                return Title;
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// JSON shape of one preset slot. HasSavedState is true only once the checks have been
        /// written by SaveCheckedItemTags, and the title-only save keeps whatever value is already
        /// stored.
        /// </summary>
        private sealed class FilterCheckedState
        {
            public bool HasSavedState { get; set; }

            public string Title { get; set; } = "";

            public List<string> SelectedTags { get; set; } = new List<string>();
        }

        /// <summary>
        /// Three-state value for the header check box: true when every visible row is checked,
        /// false when none are or the list is empty, and null when the checks are mixed.
        /// </summary>
        public bool? IsHeaderChecked
        {
            get => _isHeaderChecked;
            set
            {
                if (_isHeaderChecked == value) return;

                _isHeaderChecked = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsHeaderChecked)));
            }
        }

        private bool? _isHeaderChecked = true;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// One grid row. The five text columns are copied once from the source item when the row is
        /// built, and IsChecked raises PropertyChanged only on a real change.
        /// </summary>
        public class FilterRow : System.ComponentModel.INotifyPropertyChanged
        {
            public DrawingItem SourceItem { get; set; }

            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public string Service { get; set; } = "";
            public string PipeClass { get; set; } = "";
            public string PipeSize { get; set; } = "";

            private bool _isChecked = true;
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked == value) return;
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        public Win3DFilter(List<DrawingItem> allItems)
        {
            // The grid is set up before any rows exist because ApplyFilters, at the end of the
            // constructor, pushes rows into FilterGrid.
            InitializeComponent();

            AllItems = allItems ?? new List<DrawingItem>();
            DataContext = this;

            InitializeFilterGrid();

            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow, this, 402);

            // Pads the settings list before anything reads slots 270 to 280.
            EnsurePresetSlots();
            // PresetItems must be filled before SelectPresetInCombo, which looks the slot up in
            // this collection.
            LoadPresetTitles();

            // An unreadable or out-of-range pointer falls back to slot 271.
            _currentPresetStoreIndex = GetSavedPresetStoreIndex();

            // 콤보박스도 반드시 저장된 프리셋 선택
            SelectPresetInCombo(_currentPresetStoreIndex);

            // Order matters here: rows are built, then their checks are set from the saved tags,
            // then ApplyFilters fills the visible list and the header state.
            LoadCurrentPresetTitleToEditor();
            BuildRows();
            RestoreCheckedItemTags();
            ApplyFilters();
        }

        /// <summary>
        /// Appends empty strings until the list has at least 281 entries, so indices 270 to 280 are
        /// always valid. A list of 100 entries gets 181 blanks; a longer list is left as it is.
        /// </summary>
        private void EnsurePresetSlots()
        {
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= FilterPresetEndIndex)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
            }
        }

        /// <summary>
        /// Same padding as EnsurePresetSlots, for the static sync methods that have no window
        /// instance.
        /// </summary>
        private static void EnsurePresetSlotsStatic()
        {
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= FilterPresetEndIndex)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
            }
        }

        /// <summary>
        /// Reads one preset slot for the static sync methods and returns true only for a slot that
        /// parses and has HasSavedState set. Empty, malformed or never-saved slots return false
        /// with a fresh state, so callers skip them.
        /// </summary>
        private static bool TryLoadPresetStateForSync(int dataIndex, out FilterCheckedState state)
        {
            state = new FilterCheckedState();

            EnsurePresetSlotsStatic();

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[dataIndex];
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            try
            {
                // A JSON literal null deserializes to null, so it is replaced by an empty state.
                state = JsonSerializer.Deserialize<FilterCheckedState>(raw) ?? new FilterCheckedState();
                return state.HasSavedState;
            }
            catch
            {
                state = new FilterCheckedState();
                return false;
            }
        }

        /// <summary>
        /// Overwrites the whole slot with the serialized state, title included.
        /// </summary>
        private static void SavePresetStateForSync(int dataIndex, FilterCheckedState state)
        {
            EnsurePresetSlotsStatic();

            AppSettings.GlobalProjectData.UserSetItem.Data[dataIndex] = JsonSerializer.Serialize(state);
        }

        /// <summary>
        /// Appends a tag to every saved preset that lacks it, so items added after a preset was
        /// saved can be kept checked there too. Slots without saved state are skipped;
        /// RestoreCheckedItemTags checks every row for those anyway.
        /// </summary>
        public static void AddTagToSavedFilterPresets(string newTag)
        {
            if (string.IsNullOrWhiteSpace(newTag))
                return;

            // Matching is done on the trimmed text and ignores case, the same way the lists are
            // built in SaveCheckedItemTags.
            string cleanTag = newTag.Trim();
            bool changed = false;

            for (int i = FilterPresetStartIndex; i <= FilterPresetEndIndex; i++)
            {
                if (!TryLoadPresetStateForSync(i, out FilterCheckedState state))
                    continue;

                if (state.SelectedTags == null)
                    state.SelectedTags = new List<string>();

                bool exists = state.SelectedTags.Any(x =>
                    string.Equals(x?.Trim(), cleanTag, StringComparison.OrdinalIgnoreCase));

                if (exists)
                    continue;

                state.SelectedTags.Add(cleanTag);

                // The list is rebuilt trimmed, without blanks, without duplicates and sorted
                // ignoring case. For example, ["b", "A"] plus "c" becomes ["A", "b", "c"].
                state.SelectedTags = state.SelectedTags
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                SavePresetStateForSync(i, state);
                changed = true;
            }

            // MarkDirty is called once, after the loop, and only if at least one slot was
            // rewritten.
            if (changed)
            {
                WinHelper.MarkDirty("Win3DFilter_AddTagToPresets_" + cleanTag);
            }
        }

        /// <summary>
        /// Replaces a tag in every saved preset. An empty argument, or two names that differ only
        /// in case or surrounding spaces, ends the call without changes.
        /// </summary>
        public static void RenameTagInSavedFilterPresets(string oldTag, string newTag)
        {
            if (string.IsNullOrWhiteSpace(oldTag) || string.IsNullOrWhiteSpace(newTag))
                return;

            string cleanOldTag = oldTag.Trim();
            string cleanNewTag = newTag.Trim();

            if (string.Equals(cleanOldTag, cleanNewTag, StringComparison.OrdinalIgnoreCase))
                return;

            bool changed = false;

            for (int i = FilterPresetStartIndex; i <= FilterPresetEndIndex; i++)
            {
                if (!TryLoadPresetStateForSync(i, out FilterCheckedState state))
                    continue;

                if (state.SelectedTags == null)
                    state.SelectedTags = new List<string>();

                bool presetChanged = false;

                for (int j = 0; j < state.SelectedTags.Count; j++)
                {
                    string current = state.SelectedTags[j];

                    // Every entry that matches the old tag is replaced. An entry is matched after
                    // trimming and without regard to case, so " pump1 " also matches "Pump1".
                    if (string.Equals(current?.Trim(), cleanOldTag, StringComparison.OrdinalIgnoreCase))
                    {
                        state.SelectedTags[j] = cleanNewTag;
                        presetChanged = true;
                    }
                }

                if (!presetChanged)
                    continue;

                // Deduplication merges the renamed entry with any entry that already has the new
                // name. ["Pump1", "P2"] renamed from "pump1" to "P2" becomes ["P2"].
                state.SelectedTags = state.SelectedTags
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                SavePresetStateForSync(i, state);
                changed = true;
            }

            if (changed)
            {
                WinHelper.MarkDirty("Win3DFilter_RenameTag_" + cleanOldTag + "_to_" + cleanNewTag);
            }
        }

        /// <summary>
        /// Removes a tag from every saved preset, matching on the trimmed text without regard to
        /// case.
        /// </summary>
        public static void RemoveTagFromSavedFilterPresets(string tagToRemove)
        {
            if (string.IsNullOrWhiteSpace(tagToRemove))
                return;

            string cleanTag = tagToRemove.Trim();
            bool changed = false;

            for (int i = FilterPresetStartIndex; i <= FilterPresetEndIndex; i++)
            {
                if (!TryLoadPresetStateForSync(i, out FilterCheckedState state))
                    continue;

                if (state.SelectedTags == null)
                    state.SelectedTags = new List<string>();

                int oldCount = state.SelectedTags.Count;

                state.SelectedTags = state.SelectedTags
                    .Where(x => !string.Equals(x?.Trim(), cleanTag, StringComparison.OrdinalIgnoreCase))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // A slot is rewritten only when the rebuilt list is shorter. This happens when the
                // tag was found, or when blank or duplicate entries were dropped.
                if (state.SelectedTags.Count == oldCount)
                    continue;

                SavePresetStateForSync(i, state);
                changed = true;
            }

            if (changed)
            {
                WinHelper.MarkDirty("Win3DFilter_RemoveTag_" + cleanTag);
            }
        }

        /// <summary>
        /// Trims a title; an empty or blank title becomes the default name of the slot, such as
        /// "Filter 3" for slot 273.
        /// </summary>
        private string NormalizePresetTitle(string value, int dataIndex)
        {
            string trimmed = (value ?? "").Trim();

            if (!string.IsNullOrWhiteSpace(trimmed))
                return trimmed;

            // 저장 이름이 비어있으면 기본 이름으로 표시
            return GetDefaultPresetTitle(dataIndex);
        }

        /// <summary>
        /// Takes the text in the title box, normalizes it and writes it into the matching combo
        /// entry. It then puts the normalized text back into the box and returns it. No settings
        /// slot is changed here; SavePresetTitleOnly does that.
        /// </summary>
        private string CommitPresetTitleEditorToCollection()
        {
            string normalized = NormalizePresetTitle(PresetTitleBox.Text, _currentPresetStoreIndex);

            var item = PresetItems.FirstOrDefault(x => x.DataIndex == _currentPresetStoreIndex);
            if (item != null)
            {
                // Setting Title raises PropertyChanged on the entry; the combo is refreshed as
                // well because it shows entries through ToString.
                item.Title = normalized;
            }

            // 콤보 목록 표시 갱신
            PresetComboBox.Items.Refresh();

            // 화면 입력칸도 실제 이름으로 정리
            PresetTitleBox.Text = normalized;

            return normalized;
        }

        /// <summary>
        /// Reads slot 270 as an integer. "275" gives 275; text that does not parse, or a number
        /// outside 271 to 280, gives 271.
        /// </summary>
        private int GetSavedPresetStoreIndex()
        {
            EnsurePresetSlots();

            if (int.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[FilterPresetPointerIndex], out int saved) &&
                saved >= FilterPresetStartIndex &&
                saved <= FilterPresetEndIndex)
            {
                return saved;
            }

            return FilterPresetStartIndex;
        }

        /// <summary>
        /// Stores only the edited title, keeping the saved tags and HasSavedState of the current
        /// slot.
        /// </summary>
        private void SavePresetTitleOnly()
        {
            EnsurePresetSlots();

            string title = CommitPresetTitleEditorToCollection();

            // 현재 프리셋 데이터 보존하면서 제목만 갱신
            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[_currentPresetStoreIndex];
            FilterCheckedState state;

            // Empty or malformed slot text yields a new state, so the slot then holds just the
            // title with HasSavedState false and no tags.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    state = JsonSerializer.Deserialize<FilterCheckedState>(raw) ?? new FilterCheckedState();
                }
                catch
                {
                    state = new FilterCheckedState();
                }
            }
            else
            {
                state = new FilterCheckedState();
            }

            state.Title = title;

            AppSettings.GlobalProjectData.UserSetItem.Data[_currentPresetStoreIndex] = JsonSerializer.Serialize(state);
            // The pointer is written again so that the preset being renamed is the one reopened
            // next time.
            SaveCurrentPresetPointer();

            WinHelper.MarkDirty("Win3DFilter_PresetTitleChanged");
        }

        /// <summary>
        /// Slot 271 gives "Filter 1" and slot 280 gives "Filter 10".
        /// </summary>
        private string GetDefaultPresetTitle(int dataIndex)
        {
            int localNumber = dataIndex - FilterPresetStartIndex + 1; // 271 -> 1
            return "Filter " + localNumber;
        }

        /// <summary>
        /// Falls back to the default name when no combo entry has the current slot.
        /// </summary>
        private void LoadCurrentPresetTitleToEditor()
        {
            var item = PresetItems.FirstOrDefault(x => x.DataIndex == _currentPresetStoreIndex);
            string title = item?.Title ?? GetDefaultPresetTitle(_currentPresetStoreIndex);

            // NOTE:
            // TextChanged 이벤트에 제목 저장 로직을 붙이지 말고
            // 프리셋 전환/초기화 시에는 값만 채워서 불필요한 저장을 막음
            PresetTitleBox.Text = title;
        }

        /// <summary>
        /// Stores the active slot number as text in slot 270, the value GetSavedPresetStoreIndex
        /// reads back.
        /// </summary>
        private void SaveCurrentPresetPointer()
        {
            EnsurePresetSlots();
            AppSettings.GlobalProjectData.UserSetItem.Data[FilterPresetPointerIndex] =
                _currentPresetStoreIndex.ToString();
        }

        /// <summary>
        /// Rebuilds _allRows from AllItems, keeping only items whose Data[0] marks them as 3D
        /// targets.
        /// </summary>
        private void BuildRows()
        {
            _allRows.Clear();

            foreach (var item in AllItems)
            {
                if (!Is3DTarget(item)) continue;

                string rawType = GetData(item, 1);

                // Data[1] starting with PRLI or PRNN marks a pipe. A pipe takes its service from
                // Data[4], its class from Data[10] and its size from Data[11]. Any other item
                // takes its service from Data[201] and leaves class and size blank.
                bool isPipe = rawType.StartsWith("PRLI", StringComparison.OrdinalIgnoreCase) ||
                              rawType.StartsWith("PRNN", StringComparison.OrdinalIgnoreCase);

                string service = isPipe ? GetData(item, 4) : GetData(item, 201);
                string pipeClass = isPipe ? GetData(item, 10) : "";
                string pipeSize = isPipe ? GetData(item, 11) : "";

                // Each row starts checked; RestoreCheckedItemTags sets the saved checks later.
                var row = new FilterRow
                {
                    SourceItem = item,
                    IsChecked = true,
                    Name = Display(GetData(item, 2)),
                    Type = GetTypeDisplayName(rawType),
                    Service = Display(service),
                    PipeClass = Display(pipeClass),
                    PipeSize = Display(pipeSize)
                };

                // The handler is attached after the initializer, so setting IsChecked during
                // construction raises nothing to it.
                row.PropertyChanged += FilterRow_PropertyChanged;
                _allRows.Add(row);
            }

            // Rows are sorted by Name and then by Type, ignoring case, and ApplyFilters keeps that
            // order.
            _allRows.Sort((a, b) =>
            {
                int nameCompare = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (nameCompare != 0) return nameCompare;

                return string.Compare(a.Type, b.Type, StringComparison.OrdinalIgnoreCase);
            });

            RefreshHeaderCheckState();
        }

        /// <summary>
        /// An item counts as 3D when Data[0] starts with SHP, CON or 3DA, ignoring case; a null or
        /// empty Data list is excluded.
        /// </summary>
        private static bool Is3DTarget(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count == 0)
                return false;

            string first = item.Data[0] ?? "";

            return first.StartsWith("SHP", StringComparison.OrdinalIgnoreCase)
                || first.StartsWith("CON", StringComparison.OrdinalIgnoreCase)
                || first.StartsWith("3DA", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the type code to a readable name by its first four letters, ignoring case. For
        /// example, "PUMP-A" becomes "Pump". Unknown codes go through Display.
        /// </summary>
        private static string GetTypeDisplayName(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return "";

            string t = type.Trim().ToLower();

            if (t.StartsWith("batl")) return "Battery Limit";
            if (t.StartsWith("bran")) return "Branch";
            if (t.StartsWith("redu")) return "Reducer";

            if (t.StartsWith("mvlv")) return "Manual Valve";
            if (t.StartsWith("chek")) return "Check Valve";
            if (t.StartsWith("stra")) return "Strainer";
            if (t.StartsWith("cvlv")) return "Control Valve";
            if (t.StartsWith("flow")) return "Flowmeter";

            if (t.StartsWith("hets")) return "Heater";
            if (t.StartsWith("hexr")) return "Heat Exchanger";
            if (t.StartsWith("vdru")) return "Vertical Drum";
            if (t.StartsWith("hdru")) return "Horizontal Drum";
            if (t.StartsWith("tank")) return "Tank";
            if (t.StartsWith("colu")) return "Column";

            if (t.StartsWith("pump")) return "Pump";
            if (t.StartsWith("comp")) return "Compressor";

            if (t.StartsWith("prli")) return "Pipe (Newtonian)";
            if (t.StartsWith("prnn")) return "Pipe (Non-Newtonian)";

            // CON
            if (t.StartsWith("pits")) return "Pit";
            if (t.StartsWith("floo")) return "Floor";
            if (t.StartsWith("rack")) return "Pipe Rack";
            if (t.StartsWith("tlor")) return "Trailer";
            if (t.StartsWith("wayp")) return "Way Point";

            return Display(type);
        }

        /// <summary>
        /// Bounds-checked read of one Data entry; a null list, an index out of range or a null
        /// entry all give "".
        /// </summary>
        private static string GetData(DrawingItem item, int index)
        {
            if (item?.Data == null) return "";
            if (index < 0 || index >= item.Data.Count) return "";
            return item.Data[index] ?? "";
        }

        /// <summary>
        /// Binds the grid to FilteredItems with five read-only columns. The two delegates let the
        /// grid read and set IsChecked on each row without knowing the FilterRow type.
        /// </summary>
        private void InitializeFilterGrid()
        {
            FilterGrid.SetData(
                FilteredItems,
                new[]
                {
                    new ShapeWinGridColumn { Header = "Name", PropertyName = nameof(FilterRow.Name), Width = 130, IsReadOnly = true },
                    new ShapeWinGridColumn { Header = "Type", PropertyName = nameof(FilterRow.Type), Width = 130, IsReadOnly = true },
                    new ShapeWinGridColumn { Header = "Service", PropertyName = nameof(FilterRow.Service), Width = 130, IsReadOnly = true },
                    new ShapeWinGridColumn { Header = "Pipe Class", PropertyName = nameof(FilterRow.PipeClass), Width = 130, IsReadOnly = true },
                    new ShapeWinGridColumn { Header = "Pipe Size", PropertyName = nameof(FilterRow.PipeSize), Width = 130, IsReadOnly = true }
                },
                row => ((FilterRow)row).IsChecked,
                (row, value) => ((FilterRow)row).IsChecked = value
            );

            FilterGrid.HeaderCheckClicked += HeaderCheckBox_Click;
            // Closed is hooked here so the handlers set up for the grid and the rows are removed
            // when the window goes away.
            Closed += FilterWindow_Closed;
        }

        /// <summary>
        /// Detaches the header handler before disposing the grid, then the row handlers, then this
        /// handler itself.
        /// </summary>
        private void FilterWindow_Closed(object sender, EventArgs e)
        {
            FilterGrid.HeaderCheckClicked -= HeaderCheckBox_Click;
            FilterGrid.Dispose();

            foreach (var row in _allRows)
            {
                row.PropertyChanged -= FilterRow_PropertyChanged;
            }

            Closed -= FilterWindow_Closed;
        }

        private void HeaderCheckBox_Click(object sender, EventArgs e)
        {
            // Only a header state of true checks the visible rows; false and null both uncheck
            // them.
            SetVisibleChecks(FilterGrid.HeaderCheckState == true);
        }

        /// <summary>
        /// While set, FilterRow_PropertyChanged ignores check changes, so a bulk update does not
        /// refresh and save once per row.
        /// </summary>
        private bool _isBulkCheckUpdating = false;

        /// <summary>
        /// Changes only the visible rows, but the save that follows stores the checks of all rows.
        /// Rows hidden by the text filters keep their previous checks.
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

            // The header refresh and the single save run after the flag is cleared, once for the
            // whole batch.
            RefreshHeaderCheckState();
            SaveCheckedItemTags();
        }

        /// <summary>
        /// Handles a single check change made in the grid: refreshes the header state and saves the
        /// current preset immediately.
        /// </summary>
        private void FilterRow_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(FilterRow.IsChecked))
                return;

            // 필터 적용 중 대량 체크 변경이면 저장/갱신 스킵
            if (_isBulkCheckUpdating)
                return;

            RefreshHeaderCheckState();

            if (!_isBulkCheckUpdating)
                SaveCheckedItemTags();
        }

        /// <summary>
        /// Sets the header from the visible rows only. For example, three visible rows with two
        /// checked give null.
        /// </summary>
        private void RefreshHeaderCheckState()
        {
            if (FilteredItems.Count == 0)
            {
                IsHeaderChecked = false;
                return;
            }

            bool hasChecked = FilteredItems.All(x => x.IsChecked);
            bool hasUnchecked = FilteredItems.All(x => !x.IsChecked);

            if (hasChecked) IsHeaderChecked = true;
            else if (hasUnchecked) IsHeaderChecked = false;
            else IsHeaderChecked = null;
        }

        /// <summary>
        /// Trims a cell value and shows blank text or the literal "&lt;empty&gt;" (any case) as an
        /// empty cell.
        /// </summary>
        private static string Display(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            if (string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase)) return "";
            return value.Trim();
        }

        /// <summary>
        /// Filters _allRows with every non-empty box as a case-insensitive substring condition, all
        /// combined with AND. The result is copied into FilteredItems, which is then pushed to the
        /// grid. Checks are not changed here.
        /// </summary>
        private void ApplyFilters()
        {
            string nameKeyword = NormalizeFilter(NameBox.Text);
            string typeKeyword = NormalizeFilter(TypeBox.Text);
            string serviceKeyword = NormalizeFilter(ServiceBox.Text);
            string pipeClassKeyword = NormalizeFilter(PipeClassBox.Text);
            string pipeSizeKeyword = NormalizeFilter(PipeSizeBox.Text);

            var filtered = _allRows.Where(x =>
                MatchFilter(x.Name, nameKeyword) &&
                MatchFilter(x.Type, typeKeyword) &&
                MatchFilter(x.Service, serviceKeyword) &&
                MatchFilter(x.PipeClass, pipeClassKeyword) &&
                MatchFilter(x.PipeSize, pipeSizeKeyword));

            FilteredItems.Clear();
            foreach (var item in filtered)
            {
                FilteredItems.Add(item);
            }

            // The null-conditional guards calls made before the grid field is available, such as a
            // TextChanged raised while the XAML is loading.
            FilterGrid?.SetRows(FilteredItems);

            RefreshHeaderCheckState();
        }

        /// <summary>
        /// Saves the checks first so the render window reads an up-to-date slot. The owner is used
        /// if it is a Win3DRender, otherwise Win3DRender.Active; with neither, only the save
        /// happens.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // 현재 체크 상태를 현재 프리셋에 저장 후 적용
            SaveCheckedItemTags();

            if (Owner is Win3DRender owner)
            {
                owner.ApplyFilterPreset(_currentPresetStoreIndex);
            }
            else if (Win3DRender.Active != null)
            {
                Win3DRender.Active.ApplyFilterPreset(_currentPresetStoreIndex);
            }
        }

        /// <summary>
        /// Trims a filter box value; null becomes "".
        /// </summary>
        private static string NormalizeFilter(string value)
        {
            return (value ?? "").Trim();
        }

        /// <summary>
        /// Sets every row, visible or not, without saving. It is used when a preset has nothing
        /// stored, so the slot is not written just by opening it.
        /// </summary>
        private void SetAllChecksWithoutSaving(bool isChecked)
        {
            _isBulkCheckUpdating = true;
            try
            {
                foreach (var row in _allRows)
                    row.IsChecked = isChecked;
            }
            finally
            {
                _isBulkCheckUpdating = false;
            }

            RefreshHeaderCheckState();
        }

        /// <summary>
        /// An empty keyword matches everything, and an empty value never matches a non-empty
        /// keyword. "P-101" matches "p-1".
        /// </summary>
        private static bool MatchFilter(string source, string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
                return true;

            if (string.IsNullOrWhiteSpace(source))
                return false;

            return source.Contains(keyword, StringComparison.OrdinalIgnoreCase);
        }

        private void FilterBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Ignores selections made by SelectPresetInCombo and reselection of the active slot.
        /// </summary>
        private void PresetComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isPresetChanging)
                return;

            if (!(PresetComboBox.SelectedItem is FilterPresetItem selectedItem))
                return;

            // The old preset must be saved before _currentPresetStoreIndex changes, or its checks
            // would be written into the newly selected slot.
            if (selectedItem.DataIndex == _currentPresetStoreIndex)
                return;

            // 기존 프리셋 체크상태 저장
            SaveCheckedItemTags();

            // 새 프리셋 전환
            _currentPresetStoreIndex = selectedItem.DataIndex;
            SaveCurrentPresetPointer();

            // 새 프리셋 체크상태 복원 후 즉시 반영
            RestoreCheckedItemTags();
            ApplyFilters();
            LoadCurrentPresetTitleToEditor();
        }

        /// <summary>
        /// Writes the current preset from scratch. The tags are the trimmed Data[2] values of all
        /// checked rows, deduplicated ignoring case and sorted. HasSavedState is true.
        /// </summary>
        private void SaveCheckedItemTags()
        {
            EnsurePresetSlots();

            var checkedTags = _allRows
                .Where(x => x.IsChecked && x.SourceItem != null)
                .Select(x => GetData(x.SourceItem, 2))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The title comes from the combo entry, not from the edit box, so text typed but not
            // yet saved with the name button is not stored.
            string currentTitle = PresetItems.FirstOrDefault(x => x.DataIndex == _currentPresetStoreIndex)?.Title
                                  ?? GetDefaultPresetTitle(_currentPresetStoreIndex);

            var state = new FilterCheckedState
            {
                Title = currentTitle,
                HasSavedState = true,
                SelectedTags = checkedTags
            };

            AppSettings.GlobalProjectData.UserSetItem.Data[_currentPresetStoreIndex] =
                JsonSerializer.Serialize(state);

            SaveCurrentPresetPointer();

            WinHelper.MarkDirty("Win3DFilter_CheckedItemsSaved");
        }

        /// <summary>
        /// The name button is the step that persists a title; it also renames the combo entry.
        /// </summary>
        private void SavePresetNameButton_Click(object sender, RoutedEventArgs e)
        {
            // SavePresetTitleOnly 내부에서 CommitPresetTitleEditorToCollection() 호출함
            SavePresetTitleOnly();
        }

        /// <summary>
        /// Enter only drops keyboard focus and consumes the key; the title is stored through the
        /// name button.
        /// </summary>
        private void PresetTitleBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;

            Keyboard.ClearFocus();
            e.Handled = true;
        }

        /// <summary>
        /// Sets the check of every row from the current slot. An empty, malformed or never-saved
        /// slot checks all rows. Otherwise a row is checked when its Data[2] value is in the saved
        /// list, compared ignoring case.
        /// </summary>
        private void RestoreCheckedItemTags()
        {
            EnsurePresetSlots();

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[_currentPresetStoreIndex];

            if (string.IsNullOrWhiteSpace(raw))
            {
                // 비어 있으면 현재 목록 전체 체크 상태로만 초기화
                SetAllChecksWithoutSaving(true);
                return;
            }

            try
            {
                var state = JsonSerializer.Deserialize<FilterCheckedState>(raw);

                if (state == null || !state.HasSavedState)
                {
                    SetAllChecksWithoutSaving(true);
                    return;
                }

                // The HashSet ignores case, so a saved "p-101" restores the check of an item whose
                // tag is "P-101".
                var tags = new HashSet<string>(
                    (state.SelectedTags ?? new List<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim()),
                    StringComparer.OrdinalIgnoreCase
                );

                _isBulkCheckUpdating = true;
                try
                {
                    foreach (var row in _allRows)
                    {
                        string tag = GetData(row.SourceItem, 2);
                        row.IsChecked = tags.Contains(tag);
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
                // Any parse failure falls back to checking every row without writing to the slot.
                SetAllChecksWithoutSaving(true);
            }
        }

        /// <summary>
        /// Builds one combo entry per slot from 271 to 280. A slot's default name is replaced by
        /// its stored title when the JSON parses and the title is not blank.
        /// </summary>
        private void LoadPresetTitles()
        {
            EnsurePresetSlots();
            PresetItems.Clear();

            for (int i = FilterPresetStartIndex; i <= FilterPresetEndIndex; i++)
            {
                string raw = AppSettings.GlobalProjectData.UserSetItem.Data[i];
                string title = "Filter " + (i - FilterPresetStartIndex + 1);

                if (!string.IsNullOrWhiteSpace(raw))
                {
                    try
                    {
                        var state = JsonSerializer.Deserialize<FilterCheckedState>(raw);
                        if (state != null && !string.IsNullOrWhiteSpace(state.Title))
                        {
                            title = state.Title.Trim();
                        }
                    }
                    catch
                    {
                        // 잘못된 저장값이면 기본 이름 사용
                    }
                }

                PresetItems.Add(new FilterPresetItem
                {
                    DataIndex = i,
                    Title = title
                });
            }
        }

        /// <summary>
        /// Selects the entry for a slot while _isPresetChanging is set, so the SelectionChanged
        /// handler does not save or restore anything.
        /// </summary>
        private void SelectPresetInCombo(int dataIndex)
        {
            _isPresetChanging = true;
            try
            {
                PresetComboBox.SelectedItem = PresetItems.FirstOrDefault(x => x.DataIndex == dataIndex);
            }
            finally
            {
                _isPresetChanging = false;
            }
        }

        /// <summary>
        /// Focus and mouse handlers for the text boxes; the select-all behavior is done by the
        /// shared TextBoxHelper.
        /// </summary>
        private void TextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            OBLELIX.Helpers.TextBoxHelper.HandleSelectAll(sender);
        }

        private void TextBox_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OBLELIX.Helpers.TextBoxHelper.HandleMouseDown(sender, e);
        }

        /// <summary>
        /// Enter drops keyboard focus and consumes the key, the same as in the title box.
        /// </summary>
        private void TextBox_KeyDown3(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A mouse press anywhere in the window except inside a TextBox clears keyboard focus.
        /// </summary>
        private void Win3DFilter_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            if (source != null && FindParent<System.Windows.Controls.TextBox>(source) != null)
                return;

            System.Windows.Input.Keyboard.ClearFocus();
        }

        // 부모 요소를 타입으로 찾는 유틸
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Walks up the visual tree from the parent of the given element and returns the first
            // ancestor of type T, or null at the root.
            while (child != null)
            {
                var parent = VisualTreeHelper.GetParent(child);
                if (parent is T typed)
                    return typed;

                child = parent;
            }

            return null;
        }
    }
}
