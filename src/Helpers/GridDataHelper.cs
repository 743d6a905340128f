/*
 * Wires a WPF DataGrid's key and edit events so that Ctrl+V pastes a tab-separated block and
 * Delete blanks cells. Each accepted value goes into the grid row and, through a (row, display
 * column) to Data index map, into the current DrawingItem's Data list. Rows are either MatrixRow
 * objects, addressed by column key and carrying their own read-only and combo rules, or other row
 * objects written through binding paths or a Value property. A per-row set of read-only column
 * keys, together with each MatrixRow's own flags, blocks editing, pasting and deleting on those
 * cells. After each paste or delete, the key handler picks recalculation, error checks, 3D and
 * workbook refreshes by grid name, then refreshes FlowSheet tables and open windows.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;
using OBLELIX.Models;
using static OBLELIX.Models.AppSettings;
using OBLELIX.Utils;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// T must be a reference type implementing IGridEditableRow. The code still tests each row for
    /// MatrixRow at run time: those rows are written through the indexer, and other rows through
    /// reflection or a dynamic Value property. One instance serves one grid and stays subscribed to
    /// it until Detach is called.
    /// </summary>
    public class GridDataHelper<T>  where T : class, IGridEditableRow
    {
        /// <summary>
        /// The grid whose events are hooked; its Tag, or its Name when there is no Tag, selects the
        /// post-paste processing.
        /// </summary>
        private readonly DataGrid grid;
        private IList<T> rows;             // ← DataGrid가 보여주는 원본 컬렉션
        /// <summary>
        /// Item whose Data list receives mapped cell writes from Paste and Delete; both skip the
        /// Data sync when it is null.
        /// </summary>
        private readonly DrawingItem currentItem;
        /// <summary>
        /// Maps (row index in rows, column DisplayIndex) to an index in currentItem.Data. The
        /// instance is the caller's own, and ReplaceCellToDataIndex rewrites it in place. Cells
        /// with no entry are still written to the row by Paste but never reach Data, and Delete
        /// skips them entirely.
        /// </summary>
        private readonly Dictionary<(int row, int col), int> cellToDataIndex;
        /// <summary>
        /// True while OnBeginEdit is subscribed to BeginningEdit, so that Detach unsubscribes only
        /// once and SetRO subscribes again only after a Detach.
        /// </summary>
        private bool editHooked;
        /// <summary>
        /// Every DrawingItem known to the caller. Names, renames, pipe catalog loads and
        /// recalculation targets are all resolved against this list by Data[0].
        /// </summary>
        private readonly List<DrawingItem> allItems;
        private bool isBulkPasting;  // 전체 붙여넣기 실행 중 여부 (hexr W2/W3 반영용)
        /// <summary>
        /// Raised when a W1 pressure-relation cell was processed cell by cell during the current
        /// WorkBookPaste, and reset on each handled key. While it is set, RunW1PressurePostProcess
        /// leaves out its batch direction selection, and the key handler refreshes all pressure
        /// lock grids once at the end instead.
        /// </summary>
        private bool sequentialPressurePasteDone;

        /// <summary>
        /// Reflects the flag of the last handled Ctrl+V or Delete. It stays true after a paste has
        /// finished, until the next handled key resets it.
        /// </summary>
        public bool IsBulkPasting => isBulkPasting;

        /// <summary>readOnly[row] = 해당 row에서 읽기 전용인 컬럼 key들.</summary>
        private readonly Dictionary<int, HashSet<string>> readOnly = new Dictionary<int, HashSet<string>>();

        /// <summary>붙여넣기 검증기에서 허용되는 값 목록 (유형별)</summary>
        private static readonly Dictionary<string, List<string>> AllowedValues =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "checkbox", new List<string> { "True", "False", "<empty>" } }
            };

        /// <summary>
        /// 그리드의 키/편집 이벤트를 연결하여 붙여넣기·삭제·읽기 전용 처리를 담당합니다.
        /// </summary>
        /// <param name="grid">그리드 컨트롤</param>
        /// <param name="rows">그리드에 보여줄 원본 리스트</param>
        /// <param name="currentItem">Data 배열을 들고 있는 DrawingItem</param>
        /// <param name="cellToDataIndex">
        ///     셀(row, displayIndex) → Data[index] 매핑  
        /// </param>
        /// <param name="allItems">전체 DrawingItem 목록</param>
        public GridDataHelper(DataGrid grid,
                              IList<T> rows,              // MatrixRow 또는 강타입 DTO
                              DrawingItem currentItem,
                              Dictionary<(int row, int col), int> cellToDataIndex,
                              List<DrawingItem> allItems)
        {
            // Only references are stored. Rows and cellToDataIndex are the caller's live objects,
            // so later changes made to them are visible here.
            this.grid = grid;
            this.rows = rows;
            this.currentItem = currentItem;
            this.cellToDataIndex = cellToDataIndex;
            this.allItems = allItems;

            // 키 이벤트 연결
            grid.PreviewKeyDown += OnPreviewKeyDown;

            // 편집 시작 시 ComboBox 드롭다운 처리 = PreparingCellForEdit (per-cell editor)
            grid.PreparingCellForEdit += OnPreparingCellForEdit;
    
            // RO는 편집 시점에 안전하게 차단
            grid.BeginningEdit += OnBeginEdit;
            // Records that BeginningEdit is already hooked. Without this, the first SetRO would
            // subscribe OnBeginEdit a second time and every edit would be checked twice.
            editHooked = true;
        }

        public void Detach()
        {
            // Removes all three handlers. After Detach the grid no longer pastes, deletes or
            // blocks read-only edits through this helper, though a later SetRO can subscribe
            // BeginningEdit again.
            grid.PreviewKeyDown -= OnPreviewKeyDown;
            grid.PreparingCellForEdit -= OnPreparingCellForEdit;
            if (editHooked) { grid.BeginningEdit -= OnBeginEdit; editHooked = false; }
        }

        /// <summary>
        /// Tells whether input is acceptable for the given type and returns, through normalized,
        /// the value to store. Blank input is accepted as "&lt;empty&gt;". For a type listed in
        /// AllowedValues, where only "checkbox" is listed and matched ignoring case, the trimmed
        /// input must match an entry ignoring case, and the entry's own casing is returned: " true
        /// " gives "True", "&lt;EMPTY&gt;" gives "&lt;empty&gt;", and "yes" is rejected. Any other
        /// type accepts the trimmed input.
        /// </summary>
        public static bool PasteValidator(string input, string type, out string normalized)
        {
            // ✅ '입력 문자열'이 아니라 '정규화된 결과'를 내보낸다.
            normalized = "<empty>";
            if (string.IsNullOrWhiteSpace(input)) return true;

            if (AllowedValues.TryGetValue(type.ToLowerInvariant(), out var list))
            {
                // 대소문자 무시 매칭
                var match = list.FirstOrDefault(v => string.Equals(v, input.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    normalized = match;  // ✅ 리스트의 표준 케이스로 통일
                    return true;
                }
                // A rejected input leaves normalized as "<empty>"; the caller decides whether to
                // drop the cell.
                return false; // 붙여넣기 무시
            }

            normalized = input.Trim();
            return true;
        }

        /// <summary>
        /// 강타입 행의 편집 셀에 ComboBox가 있으면 포커스를 주고 드롭다운을 연 뒤,
        /// 드롭다운이 닫힐 때 값이 커밋되도록 연결합니다.
        /// </summary>
        private void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            // MatrixRow cells keep their own template behaviour; only other row types get the
            // automatic drop-down.
            if (e.Row.Item is MatrixRow) return;

            var editor = e.EditingElement;
            // ContextIdle defers the work until the editing element has been loaded and laid out,
            // so its template parts and any nested ComboBox exist and can take focus.
            editor.Dispatcher.BeginInvoke(new Action(() =>
            {
                editor.ApplyTemplate();
                var cb = editor as ComboBox ?? FindVisualChild<ComboBox>(editor);
                // Editors without a ComboBox, such as text or check cells, end here, and so do
                // hidden or disabled combos.
                if (cb == null || !cb.IsVisible || !cb.IsEnabled) return;

                // Removing the handler before adding it keeps exactly one DropDownClosed
                // subscription when the same ComboBox is prepared for editing more than once.
                cb.DropDownClosed -= OnEditingComboBoxDropDownClosed;
                cb.DropDownClosed += OnEditingComboBoxDropDownClosed;
                // Both logical focus and keyboard focus are set before the list opens, so keyboard
                // input goes to the open combo.
                cb.Focus();
                Keyboard.Focus(cb);
                cb.IsDropDownOpen = true;
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void OnEditingComboBoxDropDownClosed(object? sender, EventArgs e)
        {
            // Pushes the combo's current choice to its source through whichever of the
            // SelectedItem, SelectedValue and Text bindings exist, then ends the edit. A missing
            // binding expression is null and is skipped.
            if (sender is not ComboBox cb) return;

            // WPF 기본 바인딩 우선: 바인딩된 소스로 커밋
            cb.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
            cb.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
            cb.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();

            // 마무리 커밋은 Dispatcher에서
            cb.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The commit is queued at Background priority, so the binding updates and the
                // closing drop-down finish first. The cell is committed before the row, the same
                // order that Paste and WorkBookPaste use.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// PHASER connector W3: 컬럼 변경 후 cellToDataIndex 교체 (btn0_Apply에서 호출)
        /// </summary>
        public void ReplaceCellToDataIndex(Dictionary<(int row, int col), int> newMap)
        {
            // A null map leaves the current mapping untouched. Otherwise entries are copied into
            // the existing dictionary, so every holder of that instance sees the new columns.
            if (newMap == null) return;
            cellToDataIndex.Clear();
            foreach (var kv in newMap)
                cellToDataIndex[kv.Key] = kv.Value;
        }

        /// <summary>
        /// 태그가 있으면 태그로, 없으면 Name으로 그리드 식별
        /// </summary>
        private string GetEffectiveGridName() => grid.Tag as string ?? grid.Name;

        /// <summary>
        /// Picks the items whose Data[0] is in names. When names is one of the case-insensitive
        /// HashSets built in this class, Contains uses that set's comparer, so "LINE-1" matches an
        /// item named "line-1". Items with null or empty Data are skipped.
        /// </summary>
        private List<DrawingItem> ResolveItemsByNames(IEnumerable<string> names) =>
            allItems.Where(x => x?.Data?.Count > 0 && names.Contains(x.Data[0])).ToList();

        /// <summary>
        /// Gathers header text from the selection after a Delete; on these grids a header is
        /// matched against items' Data[0]. Plain string headers and TextBlock headers are read, and
        /// other header content is ignored. The set ignores case, so two columns that differ only
        /// by case count once.
        /// </summary>
        private HashSet<string> CollectImpactedNamesFromSelection()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ci in grid.SelectedCells)
            {
                // Cells on rows that are not T, such as the new-item placeholder, are ignored.
                if (!(ci.Item is T)) continue;
                // 컬럼 헤더 텍스트 = Data 항목 이름(Item Name 등)
                string? h = ci.Column.Header as string;
                if (h == null) h = (ci.Column.Header as TextBlock)?.Text;
                if (!string.IsNullOrWhiteSpace(h))
                    names.Add(h);
            }
            return names;
        }

        /// <summary>
        /// Gives the key that addresses a column in MatrixRow and in the readOnly map. A bound
        /// column's binding path wins: an indexer path such as "[NewColumnB]" becomes "NewColumnB",
        /// and a plain path such as "Value" is kept. Without a usable path the header text is used,
        /// and "" is returned when the header is neither a string nor a TextBlock. Callers treat ""
        /// as having no key.
        /// </summary>
        private string GetColumnKey(DataGridColumn col)
        {
            if (col is DataGridBoundColumn bound &&
                bound.Binding is Binding b &&
                b.Path != null)
            {
                var p = b.Path.Path;
                if (!string.IsNullOrEmpty(p))
                {
                    // "[ColName]" 형태면 대괄호 제거
                    if (p.Length >= 2 && p[0] == '[' && p[^1] == ']')
                        return p.Substring(1, p.Length - 2);
                    return p;
                }
            }

            // 바인딩 경로가 없으면 컬럼 헤더 사용
            return col.Header as string
                   ?? (col.Header as TextBlock)?.Text
                   ?? "";
        }

        /// <summary>
        /// Turns a display position into a column key. DisplayIndex is matched first because
        /// columns may have been reordered. Only if no column has that DisplayIndex is the number
        /// used as a collection index, and only while it is in range. Anything else gives "".
        /// </summary>
        private string GetColumnKeyByDisplayIndex(int displayIndex)
        {
            // 1) DisplayIndex 우선
            var c = grid.Columns.FirstOrDefault(c => c.DisplayIndex == displayIndex);
            // 2) 없으면 컬렉션 인덱스 폴백
            if (c == null && displayIndex >= 0 && displayIndex < grid.Columns.Count)
                c = grid.Columns[displayIndex];

            return c != null ? GetColumnKey(c) : "";
        }

        /// <summary>
        /// Returns the row index of the first MatrixRow whose DataIndex equals addressKey, or -1.
        /// Rows that are not MatrixRow never match, so on grids of other row types the result is
        /// always -1.
        /// </summary>
        public int FindRowIndexByAddress(int addressKey)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i] is MatrixRow r && r.DataIndex == addressKey)
                    return i;
            }
            return -1;
        }
        
        /// <summary>
        /// Returns the key of the first column whose cell in the DataIndex 2 row equals targetName,
        /// ignoring case. It returns "" when that row is missing or no cell matches. Columns are
        /// scanned in collection order, so duplicate names resolve to the earliest column.
        /// </summary>
        private string FindColumnKeyByName(string targetName)
        {
            // (1) DataIndex==2 'Name' 행을 찾는다
            int nameRow = FindRowIndexByAddress(2);
            if (nameRow < 0) return "";   // 행 자체가 없음

            var row = rows[nameRow] as MatrixRow;
            if (row == null) return "";

            // (2) 모든 컬럼을 훑어 그 행의 값을 읽는다
            foreach (var col in grid.Columns)
            {
                var key = GetColumnKey(col);      // ex) "NewColumnB"
                if (string.IsNullOrWhiteSpace(key)) continue;

                string cellValue = row[key];      // ex) "Nozzle Name 3"
                if (string.Equals(cellValue, targetName,
                                  StringComparison.OrdinalIgnoreCase))
                {
                    return key;                   // ✔ 찾았다!
                }
            }

            return "";                            // 못 찾음
        }
        
        /// <summary>
        /// Public entry that takes a display position. The key is resolved from that position and
        /// recorded by the string overload. col is also passed on unchanged to
        /// ApplyNonMatrixReadOnlyVisual, which uses it as a cell container index, not as a
        /// DisplayIndex.
        /// </summary>
        public void SetRO(int row, int col)
        {
            // row는 rows(원본 리스트)에서의 index 라고 가정
            var key = GetColumnKeyByDisplayIndex(col);
            SetRO(row, key);

            // ✅ 강타입 DTO는 UI에서 IsReadOnly를 직접 다루기 어렵기 때문에
            // 셀 시각(회색배경/TextBox IsReadOnly) + CheckBox(IsEnabled) 동시 처리
            if (row >= 0 && row < rows.Count && rows[row] is not MatrixRow)
                ApplyNonMatrixReadOnlyVisual(row, col, isReadOnly: true);
        }
        
        /// <summary>
        /// Records key as read-only for row. A row appears in the dictionary only while it has at
        /// least one key: entries are created here and removed by ClearRO. A negative row or a
        /// blank key is ignored. A row beyond rows.Count is still recorded but updates no
        /// MatrixRow.
        /// </summary>
        private void SetRO(int row, string key)
        {
            if (row < 0 || string.IsNullOrWhiteSpace(key)) return;

            if (!readOnly.TryGetValue(row, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                readOnly[row] = set;
            }
            set.Add(key);
            
            // (1) 행 타입이 MatrixRow면 행 내부 지도에도 반영 → 바인딩 IsReadOnly 활성화
            if (row < rows.Count && rows[row] is MatrixRow mr)
                mr.SetReadOnlyFor(key, true);

            // (2) ★ 편집 이벤트를 실제로 '몸통'에 연결(최초 1회)
            if (!editHooked)
            {
                // BeginningEdit is subscribed again only if Detach had removed it; otherwise the
                // subscription made in the constructor is still live.
                grid.BeginningEdit += OnBeginEdit;   // PHASER display merge/RO version
                editHooked = true;
            }
        }

        /// <summary>
        /// Mirror of SetRO: drops the key from the map and, for rows that are not MatrixRow,
        /// restores the editable style and re-enables any CheckBox in the cell.
        /// </summary>
        public void ClearRO(int row, int col)
        {
            var key = GetColumnKeyByDisplayIndex(col);
            ClearRO(row, key);

            if (row >= 0 && row < rows.Count && rows[row] is not MatrixRow)
                ApplyNonMatrixReadOnlyVisual(row, col, isReadOnly: false);
        }
        
        /// <summary>
        /// Removing the last key also removes the row entry, so readOnly never holds empty sets.
        /// The MatrixRow flag is cleared even when the map had no entry for that row.
        /// </summary>
        private void ClearRO(int row, string key)
        {
            if (row < 0 || string.IsNullOrWhiteSpace(key)) return;

            if (readOnly.TryGetValue(row, out var set))
            {
                set.Remove(key);
                if (set.Count == 0) readOnly.Remove(row);
            }
            // MatrixRow면 행 내부 지도에서도 해제 → 바인딩 IsReadOnly 해지
            if (row < rows.Count && rows[row] is MatrixRow mr)
                mr.SetReadOnlyFor(key, false);
        }

        /// <summary>강타입 row(MatrixRow 제외)의 특정 셀을 읽기전용/편집가능 시각상태로 갱신.</summary>
        private void ApplyNonMatrixReadOnlyVisual(int row, int col, bool isReadOnly)
        {
            // Any row or column index out of range ends the method without change.
            if (row < 0 || row >= rows.Count || col < 0 || col >= grid.Columns.Count) return;

            // UpdateLayout forces containers to be generated, so ContainerFromIndex can return the
            // row when it is realized. Under virtualization an off-screen row or cell has no
            // container.
            grid.UpdateLayout();
            var rowContainer = grid.ItemContainerGenerator.ContainerFromIndex(row) as DataGridRow;
            if (rowContainer == null) return;
            var presenter = FindVisualChild<DataGridCellsPresenter>(rowContainer);
            if (presenter == null) return;

            // col is used directly as the index into this row's cell containers.
            var cell = presenter.ItemContainerGenerator.ContainerFromIndex(col) as DataGridCell;
            // A missing cell container gets one retry after scrolling its row and column into view
            // and laying out again. If it is still missing, the method returns without a visual
            // change, although the read-only mark already recorded in the map still applies.
            if (cell == null)
            {
                grid.ScrollIntoView(rows[row], grid.Columns[col]);
                grid.UpdateLayout();
                rowContainer = grid.ItemContainerGenerator.ContainerFromIndex(row) as DataGridRow;
                presenter = rowContainer == null ? null : FindVisualChild<DataGridCellsPresenter>(rowContainer);
                cell = presenter?.ItemContainerGenerator.ContainerFromIndex(col) as DataGridCell;
            }
            if (cell == null) return;

            // Check cells are locked by disabling their CheckBox, because a TextBlock style alone
            // would not stop clicks on it.
            var checkBox = FindVisualChild<CheckBox>(cell);
            if (checkBox != null) checkBox.IsEnabled = !isReadOnly;

            var textBlock = FindVisualChild<TextBlock>(cell);
            if (textBlock == null) return;

            // Both style keys are looked up in application resources. If a key is not found, the
            // TextBlock keeps its current style.
            string key = isReadOnly ? "DataGridReadOnlyCellStyle" : "DataGridBlueShowStyle";
            if (Application.Current.TryFindResource(key) is Style s)
                textBlock.Style = s;
        }

        public void ApplyReadOnlyVisualsNow()
        {
        }

        /// <summary>
        /// Clears every read-only mark. MatrixRow rows also get their own flags cleared. Other
        /// rows, and rows beyond the current count, only lose their map entry, and their cell
        /// visuals are left as they are. The ToList snapshots let the loops run while the
        /// collections are being modified.
        /// </summary>
        public void ResetRO()
        {
            foreach (var kv in readOnly.ToList())
            {
                var rowIndex = kv.Key;
                if (rowIndex < 0 || rowIndex >= rows.Count) continue;

                if (rows[rowIndex] is MatrixRow mr)
                {
                    foreach (var key in kv.Value.ToList())
                        mr.SetReadOnlyFor(key, false); // ★ 메서드 하나로 정리
                }
            }
            readOnly.Clear();
        }

        /// <summary>
        /// Locks the cell where the row with DataIndex addressKey meets the column whose Name row
        /// (DataIndex 2) cell holds shapeNameByData2. Example: if the Name row's "ColC" cell is
        /// "Nozzle Name 3", then SetRO_ByName("Nozzle Name 3", 5) marks key "ColC" on the row whose
        /// DataIndex is 5. If either lookup fails, nothing changes.
        /// </summary>
        public void SetRO_ByName(string shapeNameByData2, int addressKey)
        {
            int r = FindRowIndexByAddress(addressKey);
            string key = FindColumnKeyByName(shapeNameByData2);
            if (r >= 0 && !string.IsNullOrWhiteSpace(key))
                SetRO(r, key);
        }

        /// <summary>
        /// Inverse of SetRO_ByName, using the same two lookups; a failed lookup leaves everything
        /// as it was.
        /// </summary>
        public void UnsetRO_ByName(string shapeNameByData2, int addressKey)
        {
            int r = FindRowIndexByAddress(addressKey);
            string key = FindColumnKeyByName(shapeNameByData2);
            if (r >= 0 && !string.IsNullOrWhiteSpace(key))
                ClearRO(r, key);
        }

        /// <summary>
        /// Cancels an edit before it starts. MatrixRow rows are judged by their own read-only flag
        /// for the column key, and other rows by the readOnly map entry for their index in the
        /// grid.
        /// </summary>
        private void OnBeginEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            // MatrixRow는 행 내부 RO 지도로 판정
            if (e.Row.Item is MatrixRow mrForRo)
            {
                // RO 체크 먼저
                string key = GetColumnKey(e.Column);
                if (mrForRo.IsReadOnlyFor(key))
                {
                    e.Cancel = true;
                    return;
                }
                // 마우스 클릭으로 편집 시작 시에만 취소 – 마우스 클릭 = ComboBox/CheckBox 드롭다운, 타이핑/F2/Enter = 텍스트 편집 허용
                if (mrForRo.UseCombo && e.EditingEventArgs is MouseButtonEventArgs)
                {
                    e.Cancel = true;
                    return;
                }
                return;
            }
            // The readOnly map is keyed by index in rows, so this check depends on the grid
            // listing rows in the same order as rows.
            int rowIndex = e.Row.GetIndex();
            string colKey = GetColumnKey(e.Column);

            if (readOnly.TryGetValue(rowIndex, out var keys) &&
                keys.Contains(colKey))
            {
                e.Cancel = true; // 🔒 RO면 편집 시작 자체를 막음
            }
        }

        /// <summary>
        /// Shared read-only test for Paste, WorkBookPaste and Delete. Out-of-range rows, null
        /// columns and columns without a key count as editable. For a MatrixRow only the row's own
        /// flag counts, and any readOnly map entry for it is not consulted here; other rows use the
        /// map.
        /// </summary>
        private bool IsReadOnlyCell(int rowIndex, DataGridColumn column)
        {
            if (rowIndex < 0 || rowIndex >= rows.Count || column == null)
                return false;

            string colKey = GetColumnKey(column);
            if (string.IsNullOrWhiteSpace(colKey))
                return false;

            // MatrixRow(강타입이 아닌 MatrixRow 전용)는 내부 지도로 RO 판정
            if (rows[rowIndex] is MatrixRow mr)
            {
                return mr.IsReadOnlyFor(colKey);
            }

            // 그 외(강타입 DTO)는 'readOnly 지도' 우선
            if (readOnly.TryGetValue(rowIndex, out var keys))
                return keys.Contains(colKey);

            return false;
        }

        // 비어 있거나 False인 값 판정
        internal static bool IsEmptyOrFalse(string v) =>
            string.IsNullOrWhiteSpace(v) || v == "<empty>" || v == "False";

        private bool IsEmpty(string value) =>
                string.IsNullOrWhiteSpace(value) || value == "<empty>";

        /// <summary>
        /// PreviewKeyDown runs before the focused cell handles the key, so plain Ctrl+V and Delete
        /// are taken over for the whole selection. Any other key, and either of these keys pressed
        /// with extra modifiers (Ctrl+Shift+V, Shift+Delete), passes through untouched.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V : 사각형(범위) 붙여넣기, Del : cellToDataIndex 매핑된 칸만 <empty>로 비우기
            bool isPaste = e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control;
            bool isDelete = e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None;
            if (!isPaste && !isDelete) return;

            // The document is marked dirty before the editing check, so a key that ends up going
            // to an open cell editor still marks it.
            WinHelper.MarkDirty("OnPreviewKeyDown : Grid ctrl + V or Del key");

            // A cell in edit mode keeps the key for its own editor, which pastes into or deletes
            // within its text. With no current column the content lookup gives null, FindParent
            // returns null and handling continues.
            var del = FindParent<DataGridCell>(grid.CurrentColumn?.GetCellContent(grid.CurrentItem));
            if (del?.IsEditing == true) return;

            // -----------------------------------------------------------------
            // 그리드 식별
            // -----------------------------------------------------------------
            string gridName = GetEffectiveGridName();

            // One LineCalculation instance is shared by every branch below for this key press.
            LineCalculation lineCalc = new LineCalculation();
            // Both flags start false on each key press. isBulkPasting is raised only for Ctrl+V,
            // and sequentialPressurePasteDone may be raised during WorkBookPaste.
            isBulkPasting = false;
            sequentialPressurePasteDone = false;
            // Stays empty for grids pasted through Paste(), so their impactedItems list is empty
            // on Ctrl+V; only WorkBookPaste and the Delete path fill it.
            var pastedItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // -----------------------------------------------------------------
            // ① Ctrl v – 사각형 붙여넣기 
            // -----------------------------------------------------------------
            if (isPaste)
            {
                // Handled is set before the grid name is checked, so a grid name not listed here
                // still swallows Ctrl+V without pasting anything.
                e.Handled = true;
                isBulkPasting = true;
                // The name comes from Tag when one is set, so a control can be routed as a
                // different grid than its Name suggests.
                switch (gridName)
                {
                    // The single-item condition, data, nozzle and level grids use the rectangular
                    // Paste, which writes mapped cells into currentItem.Data.
                    case "StreamConditionGrid":
                    case "LiquidConditionGrid":
                    case "VaporConditionGrid":
                    case "PumpDataGrid":
                    case "CompDataGrid":
                        Paste();
                        break;

                    case "PrnnStreamConditionGrid":
                    case "PrnnLiquidConditionGrid":
                    case "NnConditionGrid":
                        Paste();
                        break;

                    case "VdruInletConditionGrid":
                    case "VdruOutletConditionGrid":
                    case "VdruInletNozzleGrid":
                    case "VdruOutletNozzleGrid":
                    case "VdruLevelGrid":
                        Paste();
                        break;

                    case "TankInletConditionGrid":
                    case "TankOutletConditionGrid":
                    case "TankInletNozzleGrid":
                    case "TankOutletNozzleGrid":
                    case "TankLevelGrid":
                    case "ColuInletConditionGrid":
                    case "ColuOutletConditionGrid":
                    case "ColuInletNozzleGrid":
                    case "ColuOutletNozzleGrid":
                    case "ColuLevelGrid":
                    case "HdruInletConditionGrid":
                    case "HdruOutletConditionGrid":
                    case "HdruInletNozzleGrid":
                    case "HdruOutletNozzleGrid":
                    case "HdruLevelGrid":
                    case "BranInletNozzleGrid":
                    case "BranOutletNozzleGrid":
                    case "HexrInletNozzleGrid":
                    case "HexrOutletNozzleGrid":
                    case "HetsInletNozzleGrid":
                    case "HetsOutletNozzleGrid":
                    case "CompInletNozzleGrid":
                    case "CompOutletNozzleGrid":
                    case "PumpInletNozzleGrid":
                    case "PumpOutletNozzleGrid":
                        Paste();
                        break;

                    // 영향 Item Name 수집
                    case "SelectedPrliGrid": pastedItemNames = WorkBookPaste(); break;
                    case "SelectedPrnnGrid": pastedItemNames = WorkBookPaste(); break;
                    case "SelectedShapeGrid": pastedItemNames = WorkBookPaste(); break;
                    // These grids show several items side by side, keyed by column. WorkBookPaste
                    // returns the column keys it touched, and those keys are resolved to the items
                    // to recalculate.
                    case "WorkPrliGridW1": case "WorkPrliGridW2": case "WorkPrliGridW3": case "PrliFittingGridW3":
                        pastedItemNames = WorkBookPaste(); break;
                    case "WorkPrnnGridW1": case "WorkPrnnGridW2": case "WorkPrnnGridW3": case "PrnnFittingGridW3":
                        pastedItemNames = WorkBookPaste(); break;
                    case "WorkBatlGridW1": case "WorkBatlGridW2":
                    case "WorkBranGridW1": case "WorkBranGridW2":
                    case "WorkReduGridW1": case "WorkReduGridW2":
                    case "WorkCvlvGridW1": case "WorkCvlvGridW2": case "WorkCvlvGridW3":
                    case "WorkMvlvGridW1": case "WorkMvlvGridW2": case "WorkMvlvGridW3":
                    case "WorkHexrGridW1": case "WorkHexrGridW2":
                    case "WorkPumpGridW1": case "WorkPumpGridW2": case "WorkPumpGridW3":
                    case "WorkCompGridW1": case "WorkCompGridW2": case "WorkCompGridW3":
                    case "WorkFlowGridW1": case "WorkFlowGridW2":
                    case "WorkStraGridW1": case "WorkStraGridW2":
                    case "WorkChekGridW1": case "WorkChekGridW2":
                    case "WorkHetsGridW1": case "WorkHetsGridW2":
                    case "WorkVdruGridW1": case "WorkVdruGridW2":
                    case "WorkTankGridW1": case "WorkTankGridW2":
                    case "WorkColuGridW1": case "WorkColuGridW2":
                    case "WorkHdruGridW1": case "WorkHdruGridW2":
                        pastedItemNames = WorkBookPaste(); break;
                }
            }

            // -----------------------------------------------------------------
            // ② Del – cellToDataIndex 매핑된 칸만 <empty>로
            // -----------------------------------------------------------------
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Each selected cell is skipped if it lies on the Name row or is read-only,
                // unmapped or protected. Every other selected cell is set to "<empty>". Cells not
                // on a T row are ignored.
                e.Handled = true;
                foreach (var ci in grid.SelectedCells)
                {
                    if (ci.Item is not T row) continue;
                    // rows.IndexOf gives the index that the readOnly map and cellToDataIndex use.
                    // A row missing from rows gives -1 and therefore finds no mapping.
                    int rowIndex = rows.IndexOf(row);
                    int displayCol = ci.Column.DisplayIndex;

                    // W2의 Name 행(DataIndex == 2)은 비우기 대상에서 제외
                    if (row is MatrixRow mr && mr.DataIndex == 2) continue;
                    if (IsReadOnlyCell(rowIndex, ci.Column)) continue;

                    // Only mapped cells are cleared. The lookup also supplies the Data index that
                    // the protection check needs.
                    if (!cellToDataIndex.TryGetValue((rowIndex, displayCol), out int dataIndex))
                        continue;

                    // W2의 일부 Combo 셀은 보호되어 있어 직접 수정할 수 없으면 건너뛰기
                    if (IsComboCellProtected(gridName, dataIndex, displayCol)) continue;

                    // MatrixRow cells are addressed here by header text rather than by
                    // GetColumnKey's binding path, so headers must match the row's column keys.
                    var colKey = ci.Column.Header?.ToString();

                    // (A) MatrixRow(통합 열 매트릭스, 예: Selected Pipe W3 / Fitting)는
                    // 행 값만 직접 비웁니다.
                    if (row is MatrixRow mrSpace && !string.IsNullOrEmpty(colKey))
                    {
                        // On this branch MatrixRow cells are written only through the indexer;
                        // currentItem.Data is not touched.
                        mrSpace[colKey] = "<empty>";
                        continue;
                    }

                    // (B) 강타입 DTO: 셀 내용을 비우고 currentItem.Data 동기화
                    ci.Column.OnPastingCellClipboardContent(row, "<empty>");
                    // The column clears the cell through its clipboard-paste hook, and the same
                    // Data slot is blanked when there is a current item.
                    if (currentItem != null)
                        currentItem.Data[dataIndex] = "<empty>";
                }
                // Names are taken from the whole selection, including cells that were skipped, so
                // items whose cells were protected are still recalculated.
                pastedItemNames = CollectImpactedNamesFromSelection();
            }

            // Turns the collected names into DrawingItems from allItems; an empty name set gives
            // an empty list.
            var impactedItems = ResolveItemsByNames(pastedItemNames);
            // -----------------------------------------------------------------

            switch (gridName)
            {
                // connector item 계산 후 오류 검사 및 Pipe workbook 갱신
                case "StreamConditionGrid":
                case "LiquidConditionGrid":
                case "VaporConditionGrid":
                    // The same grid name chooses the post-processing for both Ctrl+V and Delete.
                    // For these condition grids the current item is recalculated, errors are
                    // re-checked over all items, and the active pipe workbook, if there is one,
                    // refreshes that item by its Data[0].
                    lineCalc.prliCalculations1(currentItem);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                    break;

                case "PrnnStreamConditionGrid":
                case "PrnnLiquidConditionGrid":
                case "NnConditionGrid":
                    lineCalc.prnnCalculations1(currentItem);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                    break;

                // Vessel item CalculateItem 후 연동 shape window, 3D 화면 표시 갱신
                case "VdruInletConditionGrid":
                case "VdruOutletConditionGrid":
                case "VdruInletNozzleGrid":
                case "VdruOutletNozzleGrid":
                    // Nozzle and condition grids of this kind recalculate the item, redraw its 3D
                    // shape, then re-check errors, so the check sees the recalculated values.
                    vdruWindow.vdruCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "TankInletConditionGrid":
                case "TankOutletConditionGrid":
                case "TankInletNozzleGrid":
                case "TankOutletNozzleGrid":
                    tankWindow.tankCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "ColuInletConditionGrid":
                case "ColuOutletConditionGrid":
                case "ColuInletNozzleGrid":
                case "ColuOutletNozzleGrid":
                    coluWindow.coluCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "HdruInletConditionGrid":
                case "HdruOutletConditionGrid":
                case "HdruInletNozzleGrid":
                case "HdruOutletNozzleGrid":
                    hdruWindow.hdruCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "HetsInletNozzleGrid":
                case "HetsOutletNozzleGrid":
                    hetsWindow.hetsCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "CompInletNozzleGrid":
                case "CompOutletNozzleGrid":
                    compWindow.compCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "BranInletNozzleGrid":
                case "BranOutletNozzleGrid":
                    branWindow.branCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "HexrInletNozzleGrid":
                case "HexrOutletNozzleGrid":
                    hexrWindow.hexrCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "PumpInletNozzleGrid":
                case "PumpOutletNozzleGrid":
                    pumpWindow.pumpCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    break;

                case "PrliFittingGridW3":
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                    break;
                case "PrnnFittingGridW3":
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                    break;

                case "VdruLevelGrid":
                    vdruWindow.vdruCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    // Level grids follow the same steps and also refresh the item in the active
                    // equipment workbook.
                    EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                    break;

                case "TankLevelGrid":
                    tankWindow.tankCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                    break;

                case "ColuLevelGrid":
                    coluWindow.coluCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                    break;

                case "HdruLevelGrid":
                    hdruWindow.hdruCalculations1(currentItem);
                    //계산식이나, 다른 데이터의 변경이 있으면
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                    break;

                // ───── Pump CalculateListPage1 / Comp CalculateListPage1 ─────
                case "PumpDataGrid":
                    // Only pump-prefixed items among the resolved ones are recalculated. After a
                    // Ctrl+V through Paste() that list is empty, so the loop acts only on Delete.
                    // The curve calculation for the current item is queued on the dispatcher, so
                    // it runs after this handler has returned.
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("pump", StringComparison.OrdinalIgnoreCase)))
                        pumpWindow.pumpCalculations1(item);

                    // The host window is found from the grid's visual tree. If the grid is not
                    // inside a pumpWindow, the queued call does nothing.
                    var pumphost = Window.GetWindow(grid) as pumpWindow;
                    grid.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        pumphost?.RunCurveCalculations(currentItem);
                    }));
                    break;

                case "CompDataGrid":
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("comp", StringComparison.OrdinalIgnoreCase)))
                        compWindow.compCalculations1(item);

                    var comphost = Window.GetWindow(grid) as compWindow;
                    grid.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        comphost?.RunCurveCalculations(currentItem);
                    }));
                    break;
                
                // ───── Rigorous Pipe W1의 셀 A ------
                case "SelectedPrliGrid" when (currentItem?.Data?[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase) == true):
                    // The when guard runs this branch only when the current item's type string
                    // starts with "prli". Otherwise no branch matches and only the common
                    // refreshes after the switch run. Connector 3D is refreshed before the error
                    // check and the workbook update.
                    lineCalc.prliCalculations1(currentItem);
                    Win3DRender.RefreshConnector3D(allItems, currentItem, true, true, false);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                    break;

                case "SelectedPrnnGrid" when (currentItem?.Data?[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase) == true):
                    lineCalc.prnnCalculations1(currentItem);
                    Win3DRender.RefreshConnector3D(allItems, currentItem, true, true, false);
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                    break;
                
                case "SelectedShapeGrid":
                    // The first four characters of Data[1], lower-cased, choose the calculation:
                    // "Pump-02" gives "pump". A shorter or null type gives "", so no inner case
                    // runs, but the error check and 3D refresh after the inner switch still run.
                    string p = currentItem.Data[1]?.Length >= 4 ? currentItem.Data[1].Substring(0, 4).ToLower() : "";

                    switch (p)
                    {
                        case "batl":
                            batlWindow.batlCalculations1(currentItem);
                            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "bran":
                            branWindow.branCalculations1(currentItem);
                            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "redu":
                            reduWindow.reduCalculations1(currentItem);
                            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "cvlv":
                            cvlvWindow.cvlvCalculations1(currentItem);
                            InstrumentWorkbookView.Active?.InstrumentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "mvlv":
                            mvlvWindow.mvlvCalculations1(currentItem);
                            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "hexr":
                            hexrWindow.hexrCalculations1(currentItem);
                            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "pump":
                            pumpWindow.pumpCalculations1(currentItem);
                            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "comp":
                            compWindow.compCalculations1(currentItem);
                            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "flow":
                            flowWindow.flowCalculations1(currentItem);
                            InstrumentWorkbookView.Active?.InstrumentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "stra":
                            straWindow.straCalculations1(currentItem);
                            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "chek":
                            chekWindow.chekCalculations1(currentItem);
                            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "hets":
                            hetsWindow.hetsCalculations1(currentItem);
                            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "vdru":
                            vdruWindow.vdruCalculations1(currentItem);
                            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "tank":
                            tankWindow.tankCalculations1(currentItem);
                            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "colu":
                            coluWindow.coluCalculations1(currentItem);
                            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                            break;
                        case "hdru":
                            hdruWindow.hdruCalculations1(currentItem);
                            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
                            break;
                    }
                    // These two steps run for every shape type after its own calculation, so
                    // errors and the 3D view reflect the new values.
                    lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, currentItem);
                    Win3DRender.RefreshShape3D(allItems, currentItem, true, true);
                    break;
                
                case "WorkPrliGridW2":
                    // Keeps one prli item per name, ignoring case, with the first occurrence
                    // winning. Each item is then recalculated and refreshed once, even if several
                    // pasted columns resolved to it.
                    var connGroups = impactedItems
                        .Where(x => x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase))
                        .GroupBy(x => x.Data[0], StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToList();

                    foreach (var item in connGroups)
                    {
                        lineCalc.prliCalculations1(item);
                        PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[0]);
                        Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                    }

                    // The 3D refresh is batched over the whole group after all calculations, and
                    // errors are checked once for the list. An empty group skips the error check.
                    Win3DRender.RefreshPipesAndConnectedShapes3D(allItems, connGroups);
                    if (connGroups.Count > 0)
                        lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, connGroups);
                    break;

                case "WorkPrliGridW1":
                case "WorkPrliGridW3":
                    // The W1 and W3 pipe grids recalculate every matching item first and only then
                    // run the per-item error checks, so each check sees all items already
                    // recalculated.
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase)))
                    {
                        lineCalc.prliCalculations1(item);
                        PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[0]);
                        Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                    }
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase)))
                    {
                        lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, item);
                    }
                    break;

                case "WorkPrnnGridW2":
                    // Same flow as the prli W2 branch, applied to prnn items.
                    var prnnConnGroups = impactedItems
                        .Where(x => x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase))
                        .GroupBy(x => x.Data[0], StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToList();

                    foreach (var item in prnnConnGroups)
                    {
                        lineCalc.prnnCalculations1(item);
                        PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[0]);
                        Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                    }

                    Win3DRender.RefreshPipesAndConnectedShapes3D(allItems, prnnConnGroups);
                    if (prnnConnGroups.Count > 0)
                        lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, prnnConnGroups);
                    break;

                case "WorkPrnnGridW1":
                case "WorkPrnnGridW3":
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase)))
                    {
                        lineCalc.prnnCalculations1(item);
                        PipeWorkbookView.Active?.PipeworkRefreshByItem(item.Data[0]);
                        Win3DRender.Active?.RefreshSelectedGridByItem(item.Data[0]);
                    }
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase)))
                    {
                        lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, item);
                    }
                    break;

                // Tag교체를 통해 Grid 이름과 실제 계산할 Grid명 다르기 때문에, 분리하여 실행
                // batl은 W1-1101/1102/1103 붙여넣기/Del 시 압력 타입·W2 보호·lock grid가 필요해 별도 경로
                case "WorkBatlGridW1":
                    // Each W1 grid hands its family's four-letter type prefix to the shared
                    // pressure post-process.
                    RunW1PressurePostProcess(lineCalc, "batl", impactedItems);
                    break;
                case "WorkBranGridW1":
                    RunW1PressurePostProcess(lineCalc, "bran", impactedItems);
                    break;
                case "WorkReduGridW1":
                    RunW1PressurePostProcess(lineCalc, "redu", impactedItems);
                    break;
                case "WorkCvlvGridW1":
                    RunW1PressurePostProcess(lineCalc, "cvlv", impactedItems);
                    break;
                case "WorkMvlvGridW1":
                    RunW1PressurePostProcess(lineCalc, "mvlv", impactedItems);
                    break;
                case "WorkPumpGridW1":
                    RunW1PressurePostProcess(lineCalc, "pump", impactedItems);
                    break;
                case "WorkCompGridW1":
                    RunW1PressurePostProcess(lineCalc, "comp", impactedItems);
                    break;
                case "WorkFlowGridW1":
                    RunW1PressurePostProcess(lineCalc, "flow", impactedItems);
                    break;
                case "WorkStraGridW1":
                    RunW1PressurePostProcess(lineCalc, "stra", impactedItems);
                    break;
                case "WorkChekGridW1":
                    RunW1PressurePostProcess(lineCalc, "chek", impactedItems);
                    break;
                case "WorkHetsGridW1":
                    RunW1PressurePostProcess(lineCalc, "hets", impactedItems);
                    break;
                case "WorkHexrGridW1":
                    RunW1PressurePostProcess(lineCalc, "hexr", impactedItems);
                    break;
                case "WorkVdruGridW1":
                    RunW1PressurePostProcess(lineCalc, "vdru", impactedItems);
                    break;
                case "WorkTankGridW1":
                    RunW1PressurePostProcess(lineCalc, "tank", impactedItems);
                    break;
                case "WorkColuGridW1":
                    RunW1PressurePostProcess(lineCalc, "colu", impactedItems);
                    break;
                case "WorkHdruGridW1":
                    RunW1PressurePostProcess(lineCalc, "hdru", impactedItems);
                    break;

                case "WorkPumpGridW2":
                case "WorkCompGridW2":
                case "WorkCvlvGridW2":
                case "WorkMvlvGridW2":
                case "WorkBatlGridW2": case "WorkBranGridW2": case "WorkReduGridW2": case "WorkVdruGridW2":
                case "WorkColuGridW2": case "WorkHdruGridW2": case "WorkHexrGridW2":
                case "WorkCvlvGridW3": case "WorkMvlvGridW3":
                case "WorkFlowGridW2": case "WorkStraGridW2": case "WorkChekGridW2":
                case "WorkHetsGridW2": case "WorkTankGridW2":
                case "WorkPumpGridW3": case "WorkCompGridW3":
                    // These grids may hold items of several families, so each resolved item is
                    // sent to the calculation for its type prefix. An item whose Data[1] starts
                    // with none of these prefixes is not recalculated, but it is still included in
                    // the refreshes below.
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("batl", StringComparison.OrdinalIgnoreCase)))
                        batlWindow.batlCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("bran", StringComparison.OrdinalIgnoreCase)))
                        branWindow.branCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("redu", StringComparison.OrdinalIgnoreCase)))
                        reduWindow.reduCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("vdru", StringComparison.OrdinalIgnoreCase)))
                        vdruWindow.vdruCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("tank", StringComparison.OrdinalIgnoreCase)))
                        tankWindow.tankCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("colu", StringComparison.OrdinalIgnoreCase)))
                        coluWindow.coluCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("hdru", StringComparison.OrdinalIgnoreCase)))
                        hdruWindow.hdruCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("hexr", StringComparison.OrdinalIgnoreCase)))
                        hexrWindow.hexrCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("cvlv", StringComparison.OrdinalIgnoreCase)))
                        cvlvWindow.cvlvCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("mvlv", StringComparison.OrdinalIgnoreCase)))
                        mvlvWindow.mvlvCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("pump", StringComparison.OrdinalIgnoreCase)))
                        pumpWindow.pumpCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("comp", StringComparison.OrdinalIgnoreCase)))
                        compWindow.compCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("flow", StringComparison.OrdinalIgnoreCase)))
                        flowWindow.flowCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("chek", StringComparison.OrdinalIgnoreCase)))
                        chekWindow.chekCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("stra", StringComparison.OrdinalIgnoreCase)))
                        straWindow.straCalculations1(item);
                    foreach (var item in impactedItems.Where(x => x.Data[1].StartsWith("hets", StringComparison.OrdinalIgnoreCase)))
                        hetsWindow.hetsCalculations1(item);

                    // Pump/Comp/Cvlv/Mvlv W2는 3D 갱신 없이 계산·오류 검사만
                    bool isEquipmentW2 = gridName == "WorkPumpGridW2" || gridName == "WorkCompGridW2" ||
                                         gridName == "WorkCvlvGridW2" || gridName == "WorkMvlvGridW2";
                    // Only the four grids named above skip the 3D refresh; every other grid in
                    // this case list refreshes shapes and their connected pipes.
                    if (!isEquipmentW2)
                        Win3DRender.RefreshShapesAndConnectedPipes3D(allItems, impactedItems);
                    // An empty impact list skips the batch error check.
                    if (impactedItems.Count > 0)
                        lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, impactedItems);
                    break;
            }

            // 붙여넣기 대상 item의 FlowSheet 테이블 갱신
            if (sequentialPressurePasteDone)
                LineCalculation.RefreshAllPressureLockGrids();

            // Runs after every handled Ctrl+V or Delete, whatever the grid. When no item was
            // resolved, the current item is used instead. If a W1 pressure cell was processed
            // during the paste, all pressure lock grids have just been refreshed once above.
            RefreshFlowSheetTablesAfterGridEdit(impactedItems);

            // Last, all open item windows are refreshed and the run button state is recomputed
            // from the whole item list.
            LineCalculation.RefreshAllOpenItemWindows(null);
            LineCalculation.UpdateRunButtonEnabledStatus(allItems);
        }

        /// <summary>
        /// W1/W2/셀단위 등 어떤 경로로 특성값이 바뀌든 동일하게 FlowSheet 테이블을 갱신한다.
        /// 영향을 받은 item이 없으면 currentItem 기준으로 갱신한다.
        /// </summary>
        private void RefreshFlowSheetTablesAfterGridEdit(List<DrawingItem> impactedItems)
        {
            // Nothing is refreshed unless the application's main window is a MainWindow.
            if (Application.Current.MainWindow is not MainWindow mw) return;

            // Items need at least three Data entries, because Data[2] is the value passed to
            // RefreshDataGrid.
            var candidates = impactedItems?
                .Where(x => x?.Data != null && x.Data.Count > 2)
                .ToList() ?? new List<DrawingItem>();

            if (candidates.Count == 0 && currentItem?.Data != null && currentItem.Data.Count > 2)
            {
                candidates.Add(currentItem);
            }

            // Grouping by Data[0], ignoring case, refreshes each item once even when it was
            // resolved several times.
            foreach (var item in candidates
                .GroupBy(x => x.Data[0], StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()))
            {
                // FlowSheet 표의 해당 행/셀만 재바인딩
                mw.RefreshDataGrid(item.Data[2], true, true);
            }
        }

        // ────────────────────────────────────────────────────────
        //  Ctrl v: Condition/Nozzle/Level/Data 그리드 사각형 붙여넣기 (보이는 컬럼 순서 기준)
        // ────────────────────────────────────────────────────────
        public void Paste()
        {
            // Without text on the clipboard nothing happens, not even the commit.
            if (!Clipboard.ContainsText()) return;
            // 미완성 셀 편집이 있으면 먼저 커밋
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            // Committing first closes any open editor, so the values written below are the last
            // ones set on those cells.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Rows are split on CRLF or LF and cells on tab. Spreadsheet copies usually end with a
            // newline, which leaves one blank last line; that line is dropped so it does not paste
            // an extra "<empty>" cell. Example: "1\t2\r\n3\t4\r\n" becomes [[1,2],[3,4]].
            var lines = Clipboard.GetText()
                                 .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines = lines[..^1];
            var data = lines.Select(line => line.Split('\t')).ToArray();
            if (grid.SelectedCells.Count == 0) return;
            // 0. 선택 좌표
            var anchor = grid.SelectedCells[0];
            // The first entry in SelectedCells is the anchor. Its position in grid.Items is used
            // as an index into rows, so both must list the same rows in the same order.
            int anchorRow = grid.Items.IndexOf(anchor.Item);
            // grid.Name, not the Tag-based name, selects the condition-grid validation rules
            // below.
            string gridName = grid.Name;
            // 보이는 컬럼만 DisplayIndex 순으로
            var cols = grid.Columns
                   .Where(c => c.Visibility == Visibility.Visible)
                   .OrderBy(c => c.DisplayIndex)
                   .ToList();
            // An anchor column that is not in the visible list starts the block at the first
            // visible column.
            int anchorVisIndex = cols.IndexOf(anchor.Column);
            if (anchorVisIndex < 0) anchorVisIndex = 0;

            // Block cell [r][c] goes to row anchorRow + r and to visible position anchorVisIndex +
            // c. With the anchor at row 5 and visible position 2, cell [1][1] lands on row 6 at
            // visible position 3. A row past the end stops the whole paste; a column past the end
            // ends only that line.
            for (int r = 0; r < data.Length; r++)
            {
                int row = anchorRow + r;
                if (row >= rows.Count) break;

                // The row object comes from rows at the same index that cellToDataIndex and the
                // readOnly map use.
                var target = rows[row];                    // 대상 원본 객체

                for (int c = 0; c < data[r].Length; c++)
                {
                    // 보이는 순서 기준 컬럼
                    int vIndex = anchorVisIndex + c;
                    if (vIndex >= cols.Count) break;

                    var col = cols[vIndex];
                    // cellToDataIndex is keyed by (row, DisplayIndex), not by visible
                    // position. A block pasted over a hidden column therefore still maps each
                    // value to its own Data slot.
                    int wpf = col.DisplayIndex;   // DisplayIndex

                    /* 읽기전용 셀은 붙여넣기 제외 */
                    if (IsReadOnlyCell(row, col)) continue;

                    string input = data[r][c] ?? "";
                    // Blank clipboard cells become "<empty>" and other cells are trimmed.
                    string candidate = string.IsNullOrWhiteSpace(input) ? "<empty>" : input.Trim();
                    string key = GetColumnKey(col);
                    if (string.IsNullOrWhiteSpace(key)) key = "";

                    // 1) 콤보 컬럼이면 목록 값만 허용 (목록의 표준 케이스로 통일)
                    bool needsNumericCheck = true;
                    // Combo columns accept only list values, stored in the list's casing, and skip
                    // the numeric test. A combo column whose list is empty rejects every value.
                    if (TryNormalizeByColumnComboSource(col, candidate, out string comboNormalized, out bool isComboColumn))
                    {
                        candidate = comboNormalized;
                        needsNumericCheck = false;
                    }
                    else if (isComboColumn)
                    {
                        continue; // 목록 외 값은 붙여넣기 무시
                    }

                    // 2) 그 외 셀은 숫자만 허용
                    if (needsNumericCheck && candidate != "<empty>" && !double.TryParse(candidate, out _))
                        continue;

                    // The extra range checks apply only to numeric cells that map to a Data slot
                    // while a current item exists.
                    if (needsNumericCheck && cellToDataIndex.TryGetValue((row, wpf), out int dataIndexForPaste) && currentItem != null)
                    {
                        bool checkNotZero = false;
                        bool isFlowRateDesignMargin = false;
                        string fieldName = "Value";
                        // Condition grids of these two families get per-field rules keyed by Data
                        // index. All other grids keep only the numeric test.
                        bool isPrliCondition = gridName == "StreamConditionGrid" || gridName == "LiquidConditionGrid" || gridName == "VaporConditionGrid";
                        bool isPrnnCondition = gridName == "PrnnStreamConditionGrid" || gridName == "PrnnLiquidConditionGrid" || gridName == "NnConditionGrid";

                        // Prli condition fields other than 3, 7, 21 and 36 go through the not-zero
                        // validator, and prnn fields other than 3, 7 and 21 do too. fieldName only
                        // labels the message; unlisted indices show "Value".
                        if (isPrliCondition &&
                            dataIndexForPaste != 3 && dataIndexForPaste != 7 && dataIndexForPaste != 21 && dataIndexForPaste != 36)
                        {
                            checkNotZero = true;
                            fieldName = dataIndexForPaste switch
                            {
                                20 => "Liquid Flow Rate",
                                22 => "Liquid Density",
                                23 => "Liquid Viscosity",
                                24 => "Liquid Surface Tension",
                                35 => "Vapor Flow Rate",
                                38 => "Vapor Molecular Weight",
                                39 => "Vapor Compressibility",
                                40 => "Vapor Viscosity",
                                _  => "Value"
                            };
                        }
                        if (isPrnnCondition &&
                            dataIndexForPaste != 3 && dataIndexForPaste != 7 && dataIndexForPaste != 21)
                        {
                            checkNotZero = true;
                            fieldName = dataIndexForPaste switch
                            {
                                20 => "Liquid Flow Rate",
                                22 => "Liquid Density",
                                24 => "Liquid Surface Tension",
                                36 => "Power Law Index",
                                38 => "Consistency Index",
                                _  => "Value"
                            };
                        }
                        // Liquid/Vapor Flow Rate Design Margin: 숫자만 허용, -100 초과
                        if (isPrliCondition && (dataIndexForPaste == 21 || dataIndexForPaste == 36))
                        {
                            isFlowRateDesignMargin = true;
                            fieldName = dataIndexForPaste == 21 ? "Liquid Flow Rate Design Margin" : "Vapor Flow Rate Design Margin";
                        }
                        if (isPrnnCondition && dataIndexForPaste == 21)
                        {
                            isFlowRateDesignMargin = true;
                            fieldName = "Liquid Flow Rate Design Margin";
                        }

                        // Example of the margin rule: "-99.5" is kept. "-100" shows a warning, and
                        // the cell falls back to its current Data value, or to "<empty>" when that
                        // value is blank.
                        if (isFlowRateDesignMargin)
                        {
                            if (candidate != "<empty>" && double.TryParse(candidate, out var num) && num <= -100)
                            {
                                MessageBox.Show(fieldName + " must be greater than -100.",
                                    "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                // The current Data value is read before anything is written, so it
                                // is still the value from before the paste.
                                string oldValue = DataUtils.SafeGet(currentItem, dataIndexForPaste);
                                candidate = string.IsNullOrWhiteSpace(oldValue) ? "<empty>" : oldValue;
                            }
                        }
                        else if (checkNotZero)
                        {
                            // The validator's result replaces the candidate. The first lambda
                            // supplies the value to restore, which is the current Data value or
                            // "<empty>"; the second shows any message in a warning box.
                            candidate = TextBoxHelper.ValidationHelper.NumericPositiveOrEmptyNot0(
                                candidate, dataIndexForPaste, fieldName,
                                _ =>
                                {
                                    string previous = DataUtils.SafeGet(currentItem, dataIndexForPaste);
                                    return !string.IsNullOrWhiteSpace(previous) ? previous : "<empty>";
                                },
                                m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
                        }
                    }

                    // -------------------------------------------------------------
                    //  3) 값 대입: 바인딩 경로 속성 → MatrixRow 인덱서 → Value 속성 순
                    // -------------------------------------------------------------
                    bool written = false;
                    // The write goes through the column's binding path first. For a MatrixRow
                    // column bound to "[ColA]" the path names no property, GetProperty returns
                    // null, and the indexer branch takes over with key "ColA".
                    string bindingPath = GetColumnBindingPathForSet(col);
                    if (!string.IsNullOrWhiteSpace(bindingPath))
                    {
                        // GetProperty matches a public property named exactly like the path; a
                        // nested path such as "A.B" names no property.
                        PropertyInfo? prop = typeof(T).GetProperty(bindingPath);
                        if (prop != null && prop.CanWrite)
                        {
                            prop.SetValue(target, candidate);
                            written = true;
                        }
                    }
                    // MatrixRow rows are written through the indexer with the same key that
                    // IsReadOnlyCell checked.
                    if (!written && target is MatrixRow mr && !string.IsNullOrEmpty(key))
                    {
                        mr[key] = candidate;
                        written = true;
                    }
                    // Rows with neither a writable bound property nor a MatrixRow key get a
                    // dynamic Value assignment. If that assignment throws, the exception is
                    // swallowed and the row is left unchanged, while the Data sync below still
                    // runs.
                    if (!written)
                    {
                        try
                        {
                            ((dynamic)target).Value = candidate;
                        }
                        catch
                        {
                            // Value 속성이 없는 행은 무시
                        }
                    }

                    // 4) currentItem.Data 동기화
                    if (cellToDataIndex.TryGetValue((row, wpf), out int di) && currentItem != null)
                    {
                        // Data receives the final candidate, after any fallback to the previous
                        // value, whichever branch wrote the row.
                        currentItem.Data[di] = candidate;
                    }
                }
            }
        }
        // -------------------------------------------------------------
        // 콤보 컬럼(DataGridComboBoxColumn / Template 내 ComboBox)의 항목 목록과
        // 붙여넣기 값을 대소문자 무시로 매칭하여 목록의 표준값으로 정규화
        // <param name="input">클립보드 원문</param>
        // <param name="normalized">리스트와 맞는 표준 cell 값</param>
        // -------------------------------------------------------------
        private bool TryNormalizeByColumnComboSource(DataGridColumn column, string input,
            out string normalized, out bool isComboColumn)
        {
            // normalized starts as the trimmed input or "<empty>", so it carries a cleaned value
            // even when the method returns false.
            normalized = string.IsNullOrWhiteSpace(input) ? "<empty>" : input.Trim();
            isComboColumn = false;

            var allowedVals = new List<string>();


            // A combo column's list comes from its ItemsSource.
            if (column is DataGridComboBoxColumn comboCol)
            {
                isComboColumn = true;
                AddComboAllowedValues(comboCol.ItemsSource, allowedVals);
            }
            else if (column is DataGridTemplateColumn templateCol && templateCol.CellEditingTemplate != null)
            {
                // LoadContent builds a fresh, never-shown copy of the editing template only to
                // inspect its ComboBox. ItemsSource is tried first, and the static Items
                // collection only when that gave nothing.
                var editingElement = templateCol.CellEditingTemplate.LoadContent();
                var templateCombo = editingElement as ComboBox
                                    ?? (editingElement != null ? FindVisualChild<ComboBox>(editingElement) : null);
                if (templateCombo != null)
                {
                    isComboColumn = true;
                    AddComboAllowedValues(templateCombo.ItemsSource, allowedVals);
                    if (allowedVals.Count == 0)
                        AddComboAllowedValues(templateCombo.Items, allowedVals);
                }
            }

            if (!isComboColumn)
                return false;

            // Blank entries are dropped and duplicates collapsed ignoring case, so {"Yes", "yes ",
            // ""} becomes {"Yes"}.
            allowedVals = allowedVals
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (allowedVals.Count == 0)
                return false;

            // 붙여넣기 문자열과 리스트 항목 매칭 (대소문자 무시) → 리스트의 표준 케이스로 통일
            string target = normalized;
            // Example: with {"Yes", "No"}, the input "yes" gives "Yes". "<empty>" fails unless the
            // list contains it, so Paste does not write blanks into combo columns.
            string? hit = allowedVals.FirstOrDefault(x =>
                string.Equals(x, target, StringComparison.OrdinalIgnoreCase));
            if (hit == null) return false;
            normalized = hit;
            return true;
        }

        /// <summary>combo column의 ItemsSource / Items에서 허용 값 목록 구성</summary>
        private void AddComboAllowedValues(System.Collections.IEnumerable? source, List<string> allowed)
        {
            // A string is itself enumerable, so it is rejected rather than read as characters.
            // ComboBoxItem and other ContentControl entries contribute their Content text, and
            // anything else its ToString().
            if (source == null || source is string) return;
            foreach (var item in source)
            {
                string? val = item is ComboBoxItem cbi ? cbi.Content?.ToString() :
                              item is ContentControl cc ? cc.Content?.ToString() : item?.ToString();
                if (!string.IsNullOrWhiteSpace(val))
                    allowed.Add(val.Trim());
            }
        }

        /// <summary>컬럼에서 값 설정용 바인딩 경로 추출 (Binding Path → Tag)</summary>
        private string GetColumnBindingPathForSet(DataGridColumn column)
        {
            // DataGridBoundColumn – normal Binding
            if (column is DataGridBoundColumn bound && bound.Binding is Binding b && b.Path != null)
                return b.Path.Path;

            // After the bound-column Binding, combo columns are tried in the order SelectedItem,
            // SelectedValue, Text. Paths are returned as written, brackets included, unlike
            // GetColumnKey.
            if (column is DataGridComboBoxColumn comboCol)
            {
                if (comboCol.SelectedItemBinding is Binding sib && sib.Path != null)
                    return sib.Path.Path;
                if (comboCol.SelectedValueBinding is Binding svb && svb.Path != null)
                    return svb.Path.Path;
                if (comboCol.TextBinding is Binding tb && tb.Path != null)
                    return tb.Path.Path;
            }

            // ClipboardContentBinding – works for both ComboBox and Template columns
            string fromClip = GetBindingPathFromBindingBase(column.ClipboardContentBinding);
            // ClipboardContentBinding is tried next, before the Tag of the template's ComboBox.
            if (!string.IsNullOrWhiteSpace(fromClip))
                return fromClip;

            // DataGridTemplateColumn – 편집 템플릿 ComboBox의 Tag
            if (column is DataGridTemplateColumn templateCol && templateCol.CellEditingTemplate != null)
            {
                var editingElement = templateCol.CellEditingTemplate.LoadContent();
                var templateCombo = editingElement as ComboBox
                                    ?? (editingElement != null ? FindVisualChild<ComboBox>(editingElement) : null);
                if (templateCombo?.Tag is string tagPath && !string.IsNullOrWhiteSpace(tagPath))
                    return tagPath;
            }

            // "" means no path was found; Paste then falls back to the MatrixRow indexer or to a
            // Value property.
            return "";
        }

        /// <summary>BindingBase가 Binding이면 Path 경로 반환 (Binding 전용)</summary>
        private string GetBindingPathFromBindingBase(BindingBase bindingBase)
        {
            // MultiBinding and other non-Binding kinds give "".
            if (bindingBase is Binding b && b.Path != null)
            {
                var p = b.Path.Path;
                if (!string.IsNullOrWhiteSpace(p)) return p;
            }
            return "";
        }

        /// <summary>
        /// Check rows accept only True, False or "&lt;empty&gt;", in any casing. Combo rows accept
        /// a trimmed, case-insensitive list match; failing that, a key of ComboValueToDisplay,
        /// whose mapped value is stored. Rows of neither kind always pass with the trimmed value or
        /// "&lt;empty&gt;".
        /// </summary>
        private bool TryNormalizeByRowSchema(MatrixRow mr, string input, out string normalized)
        {
            string candidate = string.IsNullOrWhiteSpace(input)
                ? "<empty>"
                : input.Trim();

            normalized = candidate;

            // 1) bool 행은 엄격하게 T/F만
            if (mr.UseCheck)
                return PasteValidator(candidate, "checkbox", out normalized);

            // 2) combo 행은 정확 매치만 통과 (fallback 강제 보정 없음)
            if (mr.UseCombo)
            {
                // A combo row whose source is null or holds only blanks rejects every value.
                // WorkBookPaste then skips the cell, or blanks it for the protected DataIndex 11
                // pipe rows.
                var allowed = mr.ComboSource?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();

                if (allowed == null || allowed.Count == 0)
                    return false;

                // 1) 그리드 리스트에 있는 값일 때만 붙여넣기 허용.
                //    Trim 후 대소문자 무시 비교, 일치하면 리스트 원문 값을 넣음.
                string? hit = allowed.FirstOrDefault(x =>
                    string.Equals(x?.Trim(), candidate, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                {
                    normalized = hit;
                    return true;
                }

                // 2) ✅ Display→Value (예: Bi-directional -> BiDirectional)
                // ComboValueToDisplay 가 null 이면 매핑 존재 검사 자체를 생략
                if (mr.ComboValueToDisplay != null &&
                    mr.ComboValueToDisplay.TryGetValue(candidate, out var displayValue))
                {
                    normalized = displayValue;
                    return true;
                }

                // 3) 목록 외 문자열은 붙여넣기 무시
                return false;
            }
                
            // 3) 그 외 일반 행은 기존 규칙 유지
            return true;
        }
        // -----------------------------------------------------------------
        //  Work Book 용 붙여넣기: 붙여넣은 컬럼 키(Item Name) 목록 반환
        // -----------------------------------------------------------------
        public HashSet<string> WorkBookPaste()
        {
            // Returns the keys of every column it attempted to write, ignoring case. The set is
            // empty on an empty clipboard or an empty selection.
            var pastedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!Clipboard.ContainsText()) return pastedNames;
            // This name comes from Tag when one is set, while the W1 rules further down test
            // grid.Name.
            string gridName = GetEffectiveGridName();
            var lines = Clipboard.GetText()
                                 .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines = lines[..^1];
            var data = lines.Select(line => line.Split('\t')).ToArray();

            // 선택 좌표
            if (grid.SelectedCells.Count == 0) return pastedNames;
            // Unlike Paste, edits are committed only after a selection is known to exist.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var anchor = grid.SelectedCells[0];
            int anchorRow = grid.Items.IndexOf(anchor.Item);
            // Columns are walked by DisplayIndex from the anchor, hidden ones included, whereas
            // Paste counts only visible columns.
            int anchorDisplayCol = anchor.Column.DisplayIndex;

            for (int r = 0; r < data.Length; r++)
            {
                int row = anchorRow + r;
                if (row >= rows.Count) break;
                var target = rows[row];
                for (int c = 0; c < data[r].Length; c++)
                {
                    // DisplayIndex → WPF index 변환
                    int displayCol = anchorDisplayCol + c;
                    if (displayCol >= grid.Columns.Count) break;
                    // Display positions 0 and 1 are never written. A block anchored at position 1
                    // therefore loses the first cell of each line: [a, b, c] writes b to position
                    // 2 and c to position 3.
                    if (displayCol <= 1)                         // Tails(0), Name(1) 보호
                        continue;

                    // DisplayIndex is matched first, with a collection-index fallback, the same
                    // lookup as GetColumnKeyByDisplayIndex.
                    var col = grid.Columns
                                  .FirstOrDefault(cc => cc.DisplayIndex == displayCol)
                              ?? (displayCol >= 0 && displayCol < grid.Columns.Count ? grid.Columns[displayCol] : null);
                    if (col == null || IsReadOnlyCell(row, col)) continue;

                    // 열 바인딩 키
                    string? rawInput = data[r][c]; 
                    // Non-blank input is not trimmed here; for non-name MatrixRow rows
                    // TryNormalizeByRowSchema trims it later.
                    string candidate = string.IsNullOrWhiteSpace(rawInput) ? "<empty>" : rawInput;

                    // Same key rule as GetColumnKey, but a bound column whose path is empty falls
                    // back to its header.
                    string key = null;
                    if (col is DataGridBoundColumn bound &&
                        bound.Binding is Binding bi &&
                        bi.Path != null &&
                        !string.IsNullOrEmpty(bi.Path.Path))
                    {
                        var p = bi.Path.Path;
                        key = (p.Length >= 2 && p[0] == '[' && p[^1] == ']')
                                 ? p[1..^1] : p;
                    }
                    if (key == null)
                        key = col.Header as string ?? (col.Header as TextBlock)?.Text;
                    // The key is recorded before validation, so rejected or protected cells still
                    // name their item for recalculation.
                    if (!string.IsNullOrWhiteSpace(key)) pastedNames.Add(key);
                    if (target is MatrixRow mr && !string.IsNullOrEmpty(key))
                    {
                        // ① Name 행(DataIndex 2)은 이름 변경
                        if (mr.DataIndex == 2)
                        {
                            // On the name row the pasted text renames the item across allItems.
                            // Connector renaming is used for the pipe W1 and Selected pipe grids,
                            // shape renaming for all others. A blank paste renames nothing, and
                            // the cell itself is not assigned here.
                            string oldName = mr[key];
                            string newName = candidate == "<empty>" ? "" : candidate;
                            if (!string.IsNullOrWhiteSpace(newName))
                            {
                                if (gridName == "WorkPrliGridW1" || gridName == "WorkPrnnGridW1" ||
                                    gridName == "SelectedPrliGrid" || gridName == "SelectedPrnnGrid")
                                    DrawingItem.NameUpdateConnector(allItems, oldName, newName);
                                else
                                    DrawingItem.NameUpdateShape(allItems, oldName, newName);
                            }
                        }
                        else
                        {
                            // isUsable is cleared for specific W1 rows to skip the numeric
                            // validation below.
                            bool isUsable = true;

                            // ★ Pipe W2의 Class(10) / Size(11) 행이면 붙여넣기 전에 ComboSource 준비
                            PreparePipeComboSourceForPaste(gridName, mr, key);

                            // 행 스키마 기반 통합 검증/보정
                            if (TryNormalizeByRowSchema(mr, candidate, out string normalized))
                            {
                                // Combo/Check: 검증기 결과 적용
                                if (mr.UseCombo || mr.UseCheck)
                                {
                                    // Combo and check rows store the normalized value, run the
                                    // pressure-relation and pipe class/size follow-ups, and then
                                    // stop; they never reach the numeric checks.
                                    mr[key] = normalized;
                                    RunSequentialPressurePastePostProcessIfNeeded(gridName, mr, key);
                                    ApplyPipeClassSizeAfterPaste(gridName, mr, key, normalized);
                                    continue;
                                }
                                // Rows of neither kind continue with the trimmed value.
                                candidate = normalized;
                            }
                            else
                            {
                                if (mr.UseCombo || mr.UseCheck)
                                {
                                    // Pipe W2 Class(11) 셀은 목록 외 값이면 <empty>로 보호, 그 외 combo/check는 붙여넣기 무시
                                    bool isAlwaysComboProtected = (gridName == "WorkPrliGridW2" || gridName == "WorkPrnnGridW2" ||
                                                                   gridName == "SelectedPrliGrid" || gridName == "SelectedPrnnGrid") &&
                                                                  mr.DataIndex == 11;
                                    // Outside the protected pipe rows, a rejected combo or check
                                    // value is dropped and the cell is left unchanged.
                                    if (!isAlwaysComboProtected) continue;

                                    // For the protected rows the cell and the item's Data[11] are
                                    // blanked; the item is matched by Data[0] with exact casing.
                                    // Example: a size pasted while no class is selected meets an
                                    // empty list from PreparePipeComboSourceForPaste, so the cell
                                    // becomes "<empty>" and the catalog values are cleared.
                                    mr[key] = "<empty>";
                                    var protectedItem = allItems.FirstOrDefault(x => x.Data[0] == key);
                                    if (protectedItem != null) protectedItem.Data[11] = "<empty>";
                                    // Pipe W2: 붙여넣기 시에도 Schedule/Roughness 자동 재계산
                                    ApplyPipeClassSizeAfterPaste(gridName, mr, key, "<empty>");
                                    continue;
                                }
                            }

                            // W1 셀 검증 (문자열→숫자/bool 필드 일괄 우회 방지)
                            if (grid.Name == "WorkPrliGridW1" &&
                               (mr.DataIndex == 3 || mr.DataIndex == 4))
                            { isUsable = false; } // Pipe W1 (DataIndex 3,4)은 숫자 검증 생략
                            if (grid.Name == "WorkPrnnGridW1" &&
                               (mr.DataIndex == 3 || mr.DataIndex == 4))
                            { isUsable = false; } // Pipe W1 (DataIndex 3,4)은 숫자 검증 생략
                            // Row 201 of each of these W1 grids skips numeric validation and
                            // accepts any text.
                            if (grid.Name == "WorkBatlGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkBranGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkReduGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkFlowGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkHetsGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkChekGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkStraGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkPumpGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkCompGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkCvlvGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkMvlvGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkHexrGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkHdruGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkVdruGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkTankGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            if (grid.Name == "WorkColuGridW1" && mr.DataIndex == 201)             { isUsable = false; } // Pre-set.. 검증 생략
                            // 숫자 셀 검증 (Liquid Flow Rate Design Margin, Vapor Flow Rate Design Margin: 숫자만, ≠0 체크 없음; 그 외 0 불가)
                            if (isUsable)
                            {
                                // 숫자가 아닌 문자열은 붙여넣기 무시
                                if (candidate != "<empty>" && !double.TryParse(candidate, out _))
                                    continue;

                                bool isPipeW1  = grid.Name == "WorkPrliGridW1" || grid.Name == "SelectedPrliGrid";
                                bool isPipeW1Prnn = grid.Name == "WorkPrnnGridW1" || grid.Name == "SelectedPrnnGrid";
                                bool isFlowRateDesignMargin = (isPipeW1 && (mr.DataIndex == 21 || mr.DataIndex == 36)) ||
                                                              (isPipeW1Prnn && mr.DataIndex == 21);
                                // Which check runs, traced: on prli W1 grids, DataIndex 21 or 36
                                // takes the -100 margin test, 3 and 7 need only a number, and
                                // other indices go through the not-zero validator. Prnn W1 uses 21
                                // for the margin and 3 and 7 as number-only. On all other grids
                                // skipNotZero is false, so only the number-or-"<empty>" rule
                                // applies.
                                bool skipNotZero = (isPipeW1 && isFlowRateDesignMargin) ||
                                                   (isPipeW1 && mr.DataIndex != 3 && mr.DataIndex != 7) ||
                                                   (isPipeW1Prnn && mr.DataIndex != 3 && mr.DataIndex != 7);
                                // The label only names the field in the warning message; unlisted
                                // rows show "Value".
                                string fieldName = (isPipeW1, isPipeW1Prnn, mr.DataIndex) switch
                                {
                                    (true, _, 20)  => "Liquid Flow Rate",
                                    (true, _, 21)  => "Liquid Flow Rate Design Margin",
                                    (true, _, 22)  => "Liquid Density",
                                    (true, _, 23)  => "Liquid Viscosity",
                                    (true, _, 24)  => "Liquid Surface Tension",
                                    (true, _, 35)  => "Vapor Flow Rate",
                                    (true, _, 36)  => "Vapor Flow Rate Design Margin",
                                    (true, _, 38)  => "Vapor Molecular Weight",
                                    (true, _, 39)  => "Vapor Compressibility",
                                    (true, _, 40)  => "Vapor Viscosity",
                                    (_, true, 20)  => "Liquid Flow Rate",
                                    (_, true, 21)  => "Liquid Flow Rate Design Margin",
                                    (_, true, 22)  => "Liquid Density",
                                    (_, true, 24)  => "Liquid Surface Tension",
                                    (_, true, 36)  => "Power Law Index",
                                    (_, true, 38)  => "Consistency Index",
                                    _              => "Value"
                                };
                                // The cell's current value is what gets restored when a value is
                                // refused.
                                string oldValue = mr[key];
                                if (isFlowRateDesignMargin)
                                {
                                    if (candidate != "<empty>" && double.TryParse(candidate, out var num) && num <= -100)
                                    {
                                        MessageBox.Show(fieldName + " must be greater than -100.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        candidate = !string.IsNullOrWhiteSpace(oldValue) ? oldValue : "<empty>";
                                    }
                                }
                                else if (skipNotZero)
                                {
                                    candidate = TextBoxHelper.ValidationHelper.NumericPositiveOrEmptyNot0(
                                        candidate, mr.DataIndex, fieldName,
                                        _ => !string.IsNullOrWhiteSpace(oldValue) ? oldValue : "<empty>",
                                        m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
                                }
                            }
                            // Accepted values are written first; the pressure-relation follow-up
                            // then runs before the pipe class/size follow-up.
                            mr[key] = candidate;
                            RunSequentialPressurePastePostProcessIfNeeded(gridName, mr, key);
                            // Ctrl+V로 Pipe W2 Class/Size 변경 시 Roughness·Schedule 자동 반영
                            ApplyPipeClassSizeAfterPaste(gridName, mr, key, candidate);
                        }

                    }
                    else
                    {
                        DataGridColumn col2 = grid.Columns
                            .FirstOrDefault(cc => cc.DisplayIndex == displayCol) ?? (displayCol >= 0 && displayCol < grid.Columns.Count ? grid.Columns[displayCol] : null);
                        // Rows that are not MatrixRow are written only in visible columns, first
                        // through the column's paste hook and then through a dynamic Value
                        // assignment.
                        if (col2?.Visibility == Visibility.Visible)
                        {
                            col2.OnPastingCellClipboardContent(target as dynamic, candidate);
                            ((dynamic)target).Value = candidate;
                        }
                    }
                }
            }
            return pastedNames;
        }

        /// <summary>
        /// Pipe W2/Selected Pipe 그리드의 Class(10)/Size(11) 행에 붙여넣기 전,
        /// Class 목록 또는 선택된 Class의 Size 목록으로 ComboSource를 준비합니다.
        /// </summary>
        private void PreparePipeComboSourceForPaste(string gridName, MatrixRow row, string colName)
        {
            // Only the prli/prnn W2 and Selected pipe grids, and only rows 10 and 11, get a combo
            // source rebuilt before validation.
            bool isPrli = gridName == "WorkPrliGridW2" || gridName == "SelectedPrliGrid";
            bool isPrnn = gridName == "WorkPrnnGridW2" || gridName == "SelectedPrnnGrid";
            if (!isPrli && !isPrnn) return;
            if (row.DataIndex != 10 && row.DataIndex != 11) return;

            // The catalog is loaded from allItems before its entries are read.
            PipeCatalogHelper.Load(allItems, true);

            // Class 행: 카탈로그 전체 Class 목록
            if (row.DataIndex == 10)
            {
                // Row 10 offers every distinct non-blank Class in the catalog, sorted.
                row.ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                    .Select(p => p.Class)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();
                return;
            }

            // Size 행: 같은 열의 Class에 해당하는 Size 목록
            var classRow = rows.OfType<MatrixRow>().FirstOrDefault(r => r.DataIndex == 10);
            // Row 11 offers the sizes of the class held by row 10 in the same column, matched with
            // exact casing and ordered by NpsSortKey. A blank class gives an empty list, which
            // makes every size paste fail validation.
            string? selectedClass = classRow?[colName]?.Trim();
            if (string.IsNullOrWhiteSpace(selectedClass))
            {
                row.ComboSource = new List<string>();
                return;
            }

            row.ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                .Where(p => p.Class == selectedClass)
                .Select(p => p.Size)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .OrderBy(AppSettings.NpsSortKey)
                .ToList();
        }

        /// <summary>
        /// Pipe W2/Selected Pipe 그리드에서 Class(10) / Size(11) 붙여넣기 후
        /// Size 목록·Schedule·Roughness를 카탈로그 기준으로 다시 적용하고 단위 재계산합니다.
        /// </summary>
        private void ApplyPipeClassSizeAfterPaste(string gridName, MatrixRow row, string colName, string pastedValue)
        {
            // Uses the same grid and row filter as PreparePipeComboSourceForPaste.
            bool isPrli = gridName == "WorkPrliGridW2" || gridName == "SelectedPrliGrid";
            bool isPrnn = gridName == "WorkPrnnGridW2" || gridName == "SelectedPrnnGrid";
            if (!isPrli && !isPrnn) return;
            if (row.DataIndex != 10 && row.DataIndex != 11) return;

            PipeCatalogHelper.Load(allItems, true);

            // The column key is matched against item names ignoring case; if no item matches,
            // nothing changes.
            var item = allItems.FirstOrDefault(x =>
                string.Equals(x.Data[0], colName, StringComparison.OrdinalIgnoreCase));
            if (item == null) return;

            var classRow = rows.OfType<MatrixRow>().FirstOrDefault(r => r.DataIndex == 10);
            var sizeRow = rows.OfType<MatrixRow>().FirstOrDefault(r => r.DataIndex == 11);
            var schedRow = rows.OfType<MatrixRow>().FirstOrDefault(r => r.DataIndex == 12);
            // Without both the class row and the size row, there is nothing to match against the
            // catalog.
            if (classRow == null || sizeRow == null) return;

            // Class가 바뀌면:
            // 1) 새 Class에 대한 Size 드롭다운 목록 생성
            // 2) 기존 Size가 목록에 없으면 "<empty>"로 초기화
            if (row.DataIndex == 10)
            {
                // On a class paste, the size list is rebuilt for the new class, and a current size
                // that is not in it is blanked in both the grid and Data[11]. Example: if class A
                // offers 2 and 4 and class B offers 4 and 6, switching from A to B keeps 4 but
                // blanks 2.
                string newClass = pastedValue?.Trim() ?? "";
                var sizeList = PipeCatalogHelper.PipeTotalDataEntries
                    .Where(p => p.Class == newClass)
                    .Select(p => p.Size)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
                    .OrderBy(AppSettings.NpsSortKey)
                    .ToList();

                sizeRow.ComboSource = sizeList;
                string curSize = sizeRow[colName]?.Trim();
                if (!sizeList.Contains(curSize))
                {
                    sizeRow[colName] = "<empty>";
                    item.Data[11] = "<empty>";
                }
            }

            // Class and size are re-read from the grid after any blanking above.
            string selectedClass = classRow[colName]?.Trim() ?? "";
            string selectedSize = sizeRow[colName]?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(selectedClass) || string.IsNullOrWhiteSpace(selectedSize) ||
                selectedClass == "<empty>" || selectedSize == "<empty>")
            {
                // With the class or size blank or "<empty>", catalog values are cleared on the
                // item, the schedule cell is blanked, and the unit recalculation below is not
                // reached.
                PipeCatalogHelper.ClearPipeCatalogDataToItem(item, "<empty>");
                if (schedRow != null) schedRow[colName] = "<empty>";
                return;
            }
            else
            {
                // The catalog entry is the one whose class and size match exactly. Its size,
                // schedule and roughness go onto the item, and the schedule cell mirrors Data[12].
                // When no entry matches, the values are cleared as above but, unlike the blank
                // case, the recalculation still runs.
                var catalogEntry = PipeCatalogHelper.PipeTotalDataEntries
                    .FirstOrDefault(p => p.Class == selectedClass && p.Size == selectedSize);

                if (catalogEntry != null)
                {
                    PipeCatalogHelper.ApplyPipeCatalogDataToItem(
                        item, catalogEntry.Size, catalogEntry.Schedule, catalogEntry.Roughness);

                    if (schedRow != null)
                        schedRow[colName] = item.Data[12];
                }
                else
                {
                    PipeCatalogHelper.ClearPipeCatalogDataToItem(item, "<empty>");
                    if (schedRow != null) schedRow[colName] = "<empty>";
                }
            }

            // schedule 변경 후 다른 값들 재계산
            var calc = new LineCalculation();
            // A new LineCalculation reapplies units for the item, using the prli or the prnn
            // routine according to the grid family.
            if (isPrli)
                calc.prliApplyUnitChange(item);
            else
                calc.prnnApplyUnitChange(item);
        }

        /// <summary>
        /// Called only by Delete: di is the mapped Data index and colIndex is the column's
        /// DisplayIndex. Workbook grids protect fixed Data indices; condition and nozzle grids
        /// protect fixed display positions, which are checked only when colIndex is given, since
        /// the default of -1 skips them. A true result leaves the cell unchanged.
        /// </summary>
        private static bool IsComboCellProtected(string gridName, int di, int colIndex = -1)
        {
            if (gridName == "WorkPrliGridW2")
                if (di == 14 || di == 54 || di == 315 || di == 316) return true; // Class, Item Name, Design Pressure, Design Temperature 보호
            if (gridName == "WorkPrnnGridW2")
                if (di == 14 || di == 315 || di == 316) return true; // Class, Design Pressure, Design Temperature 보호
            if (gridName == "WorkBatlGridW2" && di == 995) return true; // Type Selection 보호
            if (gridName == "WorkBranGridW2" && di == 995) return true; // Type Selection 보호
            if (gridName == "WorkReduGridW2" && di == 995) return true; // Manufacturer Selection 보호
            if (gridName == "WorkCvlvGridW2" && (di == 1112 || di == 1117 || di == 1113 || di == 1118)) return true;
            if (gridName == "WorkCvlvGridW3" && di == 995) return true;
            if (gridName == "WorkMvlvGridW2" && (di == 1112 || di == 1117 || di == 1113 || di == 1118)) return true;
            if (gridName == "WorkMvlvGridW3" && di == 995) return true;
            if (gridName == "WorkHexrGridW2" && (di == 994 || di == 995)) return true;
            if (gridName == "WorkFlowGridW1" && di == 1109) return true;
            if (gridName == "WorkFlowGridW2" && di == 995) return true;
            if (gridName == "WorkChekGridW1" && di == 1109) return true;
            if (gridName == "WorkChekGridW2" && di == 995) return true;
            if (gridName == "WorkStraGridW1" && di == 1109) return true;
            if (gridName == "WorkStraGridW2" && di == 995) return true;
            if (gridName == "WorkHetsGridW1" && di == 1109) return true;
            if (gridName == "WorkHetsGridW2" && di == 995) return true;
            // Example: Delete on HexrInletNozzleGrid at display positions 1, 2 or 3 is ignored,
            // while position 4 is cleared if it is mapped.
            if (colIndex >= 0 && (
                (gridName == "VdruInletConditionGrid"  && colIndex == 3) ||
                (gridName == "VdruOutletConditionGrid" && colIndex == 3) ||
                (gridName == "TankInletConditionGrid"  && colIndex == 3) ||
                (gridName == "TankOutletConditionGrid" && colIndex == 3) ||
                (gridName == "ColuInletConditionGrid"  && colIndex == 3) ||
                (gridName == "ColuOutletConditionGrid" && colIndex == 3) ||
                (gridName == "HdruInletConditionGrid"  && colIndex == 3) ||
                (gridName == "HdruOutletConditionGrid" && colIndex == 3) ||
                (gridName == "HdruInletNozzleGrid"     && colIndex == 1) ||
                (gridName == "HdruOutletNozzleGrid"    && colIndex == 1) ||
                (gridName == "BranInletNozzleGrid"     && colIndex == 1) ||
                (gridName == "BranOutletNozzleGrid"    && colIndex == 1) ||
                (gridName == "HexrInletNozzleGrid"     && (colIndex == 1 || colIndex == 2 || colIndex == 3)) ||
                (gridName == "HexrOutletNozzleGrid"    && (colIndex == 1 || colIndex == 2 || colIndex == 3))
            )) return true;
            return false;
        }

        /// <summary>
        /// W1 Pressure Type(1101)/Downstream(1102)/Upstream(1103) 붙여넣기·Del 후, prefix에 해당하는 item마다
        /// 압력 플래그 갱신 및 계산을 실행하고, 셀 단위 후처리가 없었으면 계산 방향 선택 및 lock grid를 갱신합니다.
        /// </summary>
        private void RunW1PressurePostProcess(LineCalculation calc, string prefix,
                                               IEnumerable<DrawingItem> impactedItems)
        {
            // 붙여넣기 한 번의 영향 item에서 해당 prefix만 고유 item으로 수집
            var conns = impactedItems
                .Where(x => x?.Data != null && x.Data.Count > 1
                            && x.Data[1].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.Data[0], StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // Each item of the family, kept once per name ignoring case, gets its pressure flags
            // updated and its calculation run. Items with fewer than two Data entries were
            // filtered out above.
            foreach (var item in conns)
            {
                LineCalculation.UpdateW1PressureFlagsAndRunCalculation(item);
            }

            // If any cell was already processed one by one during this paste, direction selection
            // and the lock grid refresh are left out here, and the key handler refreshes all lock
            // grids once instead. An empty family list also skips them.
            if (!sequentialPressurePasteDone && conns.Count > 0)
            {
                calc.SelectConnectorCalculationDirectionLocal(allItems, conns);
                LineCalculation.RefreshAllPressureLockGrids();
            }
        }

        /// <summary>
        /// For a pressure-relation cell just pasted in a W1 grid, this updates the item's flags and
        /// calculation, selects its calculation direction, refreshes the lock grid for its type,
        /// and records that per-cell processing happened. It returns at once for cells that are not
        /// relation cells and for keys that name no item.
        /// </summary>
        private void RunSequentialPressurePastePostProcessIfNeeded(string gridName, MatrixRow mr, string itemKey)
        {
            if (!IsPressureLockRelationCell(gridName, mr.DataIndex))
                return;

            var item = allItems.FirstOrDefault(x =>
                x?.Data != null
                && x.Data.Count > 1
                && string.Equals(x.Data[0], itemKey, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;

            // 관계에 영향받는 특성값 계산: Pre-set.. 계산
            LineCalculation.UpdateW1PressureFlagsAndRunCalculation(item);
            var calc = new LineCalculation();
            calc.SelectConnectorCalculationDirectionLocal(allItems, item);
            LineCalculation.RefreshPressureLockGridByCurrentItemType(item);
            sequentialPressurePasteDone = true;
        }
        /// <summary>
        /// Relation cells by grid: Data indices 1101–1103 for the first five grids, the same plus
        /// 1109 for the next six, eight indices for the hexr W1 grid, and only 1108 for the last
        /// four. Every other grid has no relation cells.
        /// </summary>
        private bool IsPressureLockRelationCell(string gridName, int dataIndex)
        {
            if (gridName == "WorkBatlGridW1" || gridName == "WorkBranGridW1" || gridName == "WorkReduGridW1" ||
                gridName == "WorkCvlvGridW1" || gridName == "WorkMvlvGridW1")
                return dataIndex == 1101 || dataIndex == 1102 || dataIndex == 1103;

            if (gridName == "WorkPumpGridW1" || gridName == "WorkCompGridW1" || gridName == "WorkFlowGridW1" ||
                gridName == "WorkStraGridW1" || gridName == "WorkChekGridW1" || gridName == "WorkHetsGridW1")
                return dataIndex == 1101 || dataIndex == 1102 || dataIndex == 1103 || dataIndex == 1109;

            if (gridName == "WorkHexrGridW1")
                return dataIndex == 1101 || dataIndex == 1102 || dataIndex == 1103 || dataIndex == 1109 ||
                       dataIndex == 1201 || dataIndex == 1202 || dataIndex == 1203 || dataIndex == 1209;

            if (gridName == "WorkVdruGridW1" || gridName == "WorkTankGridW1" ||
                gridName == "WorkColuGridW1" || gridName == "WorkHdruGridW1")
                return dataIndex == 1108;

            return false;
        }

        // ────────────────────────────────────────────────────────
        //   Visual tree 탐색 헬퍼
        // ────────────────────────────────────────────────────────
        private T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            // Depth-first search that returns the first descendant of type T, testing each child
            // before its own subtree, and default (null) when there is none. In a cell holding a
            // StackPanel with a TextBlock followed by a CheckBox, T = TextBlock finds that
            // TextBlock.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is T result) return result;
                T child_result = FindVisualChild<T>(child);
                if (child_result != null) return child_result;
            }
            return default;
        }

        /// <summary>
        /// Walks up from the parent of child, so child itself is never returned. Null input, or
        /// reaching the root without a match, gives null.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent;
            while (child != null)
            {
                parent = VisualTreeHelper.GetParent(child);
                if (parent is T typedParent)
                    return typedParent;
                child = parent;
            }
            return null;
        }
    }
}
