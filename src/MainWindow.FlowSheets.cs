/*
 * Manages the project's flowsheets. Each FlowSheetInfo in _flowSheets is paired, by its Id, with a
 * document context in _flowSheetContexts, and _activeFlowSheetContext and _activeFlowSheetId track
 * which sheet is current. Tab order is read from the docking layout, written back into _flowSheets
 * and stored as a "|"-joined Id string in slot 106 of a setting item's Data; loading reads that
 * string to order the sheets before rebuilding their documents. Saving takes a copied snapshot,
 * while loading validates, clamps and rebuilds, then checks that each drawing item points at a
 * real sheet. Key presses in flowsheet views that sit in a window other than this one are
 * forwarded to the main window's key handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Layout;
using AppDrawingItem = OBLELIX.Models.DrawingItem;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Reads the sheet Id from the header grid's Tag and paints the grid's first Border with
        /// the sheet's TabColor. An unknown Id, a blank color or text that BrushConverter cannot
        /// parse all give Transparent, so a bad saved value clears the color strip instead of
        /// throwing. If the grid has no Border child, nothing is painted.
        /// </summary>
        private void ApplyFlowSheetTabColor(Grid headerRoot)
        {
            string sheetId = headerRoot.Tag?.ToString() ?? "";
            Models.FlowSheetInfo sheet = _flowSheets.FirstOrDefault(x => string.Equals(x.Id, sheetId, StringComparison.OrdinalIgnoreCase));
            Brush colorBrush = Brushes.Transparent;
            if (sheet != null && !string.IsNullOrWhiteSpace(sheet.TabColor))
            {
                try
                {
                    colorBrush = (Brush)new BrushConverter().ConvertFromString(sheet.TabColor);
                }
                catch
                {
                    colorBrush = Brushes.Transparent;
                }
            }

            // The first Border child is used as the color strip, so the order of children in the
            // header grid matters.
            Border colorBof = headerRoot.Children.OfType<Border>().FirstOrDefault();
            if (colorBof != null)
            {
                colorBof.Background = colorBrush;
            }
        }

        /// <summary>
        /// Opens the color picker next to the tab header, seeded with the saved color or White when
        /// the color is blank or invalid. Nothing happens for a null header or an unknown sheet.
        /// The selection callback stores the color, repaints the header and marks the project
        /// dirty.
        /// </summary>
        private void PickFlowSheetTabColor(string sheetId, Grid headerRoot)
        {
            if (headerRoot == null)
            {
                return;
            }

            Models.FlowSheetInfo sheet = _flowSheets.FirstOrDefault(x => string.Equals(x.Id, sheetId, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                return;
            }

            Color currentColor = Colors.White;
            if (!string.IsNullOrWhiteSpace(sheet.TabColor))
            {
                try
                {
                    object convertedColor = ColorConverter.ConvertFromString(sheet.TabColor);
                    if (convertedColor is Color color)
                    {
                        currentColor = color;
                    }
                }
                catch
                {
                    // Keep the default picker color for invalid saved color text.
                }
            }

            _phaserColorPicker.Show(
                headerRoot,
                currentColor,
                selected =>
                {
                    // Color.ToString gives "#AARRGGBB" text, for example "#FFFF0000" for opaque
                    // red, which both BrushConverter and ColorConverter parse back, so the stored
                    // text round-trips.
                    sheet.TabColor = selected.ToString();
                    ApplyFlowSheetTabColor(headerRoot);
                    Helpers.WinHelper.MarkDirty("Flowsheet tab color changed");
                },
                false,
                "No Color",
                null,
                RefreshFormatColorPalette);
        }

        /// <summary>
        /// True when keyboard focus is in a TextBox or RichTextBox (both derive from TextBoxBase),
        /// a PasswordBox or a ComboBox. The key handlers below return early in that case so that
        /// Delete, Ctrl+C and similar keys stay with the edit field.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            return Keyboard.FocusedElement is TextBoxBase ||
                   Keyboard.FocusedElement is PasswordBox ||
                   Keyboard.FocusedElement is ComboBox;
        }

        /// <summary>
        /// Acts only when some window is active, that window is not this MainWindow, and keyboard
        /// focus is inside this view. Escape goes to Window_PreviewKeyDown and the other chosen
        /// keys go to MainWindow_KeyDown, with the view passed as sender.
        /// </summary>
        private void FlowSheetView_PreviewKeyDown(FlowSheetDocumentContext context, KeyEventArgs e)
        {
            Window activeWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
            if (activeWindow == null || ReferenceEquals(activeWindow, this) || !context.View.IsKeyboardFocusWithin)
            {
                return;
            }

            // The sheet is made current before the text-input check, so focusing an edit field in
            // this view still switches the active sheet, without activating its document or moving
            // focus.
            if (!ReferenceEquals(_activeFlowSheetContext, context))
            {
                ActivateFlowSheetContext(context.Info.Id, false, false);
            }
            if (IsTextInputFocused())
            {
                return;
            }

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey; for
            // example Alt+F4 arrives as Key.System with SystemKey F4, so it matches F4 here.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool ctrlKey = key == Key.LeftCtrl || key == Key.RightCtrl;
            // C, V, X and A count only with Control held; a bare Ctrl press is also passed on
            // (line above), which pairs with the key-up handler that forwards only Ctrl releases.
            bool ctrlCombo = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (key == Key.C || key == Key.V || key == Key.X || key == Key.A);
            bool handledKey = ctrlKey || ctrlCombo || key == Key.Delete || key == Key.Escape || key == Key.F4 || key == Key.F12;
            if (!handledKey)
            {
                return;
            }

            if (key == Key.Escape)
            {
                Window_PreviewKeyDown(context.View, e);
            }
            else
            {
                MainWindow_KeyDown(context.View, e);
            }
            // Marked handled so the forwarded key is not processed a second time by the view
            // itself.
            e.Handled = true;
        }

        /// <summary>
        /// Uses the same window and focus gate as key-down, but does not switch sheets: it returns
        /// unless this context is already active, and it forwards only Left or Right Ctrl releases
        /// to MainWindow_KeyUp.
        /// </summary>
        private void FlowSheetView_PreviewKeyUp(FlowSheetDocumentContext context, KeyEventArgs e)
        {
            Window activeWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
            if (activeWindow == null || ReferenceEquals(activeWindow, this) || !context.View.IsKeyboardFocusWithin)
            {
                return;
            }
            if (!ReferenceEquals(_activeFlowSheetContext, context) || IsTextInputFocused())
            {
                return;
            }
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key != Key.LeftCtrl && key != Key.RightCtrl)
            {
                return;
            }
            MainWindow_KeyUp(context.View, e);
            e.Handled = true;
        }

        private void HookFlowSheetHostWindow(FlowSheetDocumentContext context)
        {
        }

        /// <summary>
        /// Drops the context's references to its host window and both preview key handlers.
        /// </summary>
        private static void UnhookFlowSheetHostWindow(FlowSheetDocumentContext context)
        {
            context.HostWindow = null;
            context.HostPreviewKeyDownHandler = null;
            context.HostPreviewKeyUpHandler = null;
        }

        /// <summary>
        /// Makes a sheet current. An unknown Id is ignored. When the sheet changes, the old sheet's
        /// view state is saved and interaction state is reset before the new context is stored, so
        /// the old zoom and scroll are kept and no interaction carries across sheets.
        /// </summary>
        private void ActivateFlowSheetContext(string sheetId, bool activateDocument = true, bool focusCanvas = true)
        {
            if (!TryGetFlowSheetContext(sheetId, out FlowSheetDocumentContext context))
            {
                return;
            }

            // While a paste preview is running, switching away from the current sheet is refused;
            // re-activating the same sheet is still allowed.
            if (isPastePreviewing && _activeFlowSheetContext != null && !ReferenceEquals(_activeFlowSheetContext, context))
            {
                return;
            }

            bool contextChanged = !ReferenceEquals(_activeFlowSheetContext, context);
            if (contextChanged)
            {
                if (_activeFlowSheetContext != null)
                {
                    SaveFlowSheetViewState(_activeFlowSheetContext);
                    ResetFlowSheetInteractionState();
                }

                _activeFlowSheetContext = context;
                _activeFlowSheetId = context.Info.Id;
            }

            if (activateDocument && context.Document != null && !context.Document.IsActive)
            {
                context.Document.IsActive = true;
            }

            if (focusCanvas)
            {
                // Focus is queued at Input priority so it runs after the current event and any
                // layout work from document activation. IsBackgroundTask is checked when the
                // callback runs, not when it is queued.
                _ = Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!PesAiInputControl.IsBackgroundTask)
                    {
                        context.View.FlowSheet.Focus();
                    }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Returns the first item in AllItems whose Data[1] equals "uass01" ignoring case;
        /// otherwise returns GlobalProjectData.UserSetItem, which callers allow to be null.
        /// </summary>
        private AppDrawingItem GetFlowSheetOrderSettingItem()
        {
            return AllItems.FirstOrDefault(item => item?.Data != null &&
                item.Data.Count > 1 &&
                string.Equals(item.Data[1], "uass01", StringComparison.OrdinalIgnoreCase)) ??
                Models.AppSettings.GlobalProjectData.UserSetItem;
        }

        /// <summary>
        /// Lists sheet Ids in on-screen tab order. It walks every document pane in the layout in
        /// traversal order, keeps only ContentIds that have a flowsheet context, and removes
        /// repeats ignoring case. Sheets in _flowSheets that are not found in the layout are
        /// appended in model order. Example: layout B, A with model A, B, C gives B, A, C. Without
        /// a layout root, the result is just the model order.
        /// </summary>
        private List<string> GetCurrentFlowSheetOrderIds()
        {
            var orderedIds = new List<string>();
            if ((DocumentsHost as ILayoutContainer)?.Root is ILayoutContainer rootContainer)
            {
                orderedIds = rootContainer.Descendents()
                    .OfType<LayoutDocumentPane>()
                    .SelectMany(pane => pane.Children.OfType<LayoutDocument>())
                    .Select(document => document.ContentId?.ToString() ?? "")
                    .Where(sheetId => !string.IsNullOrWhiteSpace(sheetId) && _flowSheetContexts.ContainsKey(sheetId))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            HashSet<string> includedIds = orderedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (Models.FlowSheetInfo sheet in _flowSheets)
            {
                if (includedIds.Add(sheet.Id))
                {
                    orderedIds.Add(sheet.Id);
                }
            }

            return orderedIds;
        }

        /// <summary>
        /// Reorders _flowSheets in place to follow orderedIds. Unknown or repeated Ids are skipped,
        /// and sheets that are not named keep their old relative order at the end, so no sheet is
        /// lost or duplicated. ToDictionary throws ArgumentException if two sheets share an Id
        /// ignoring case.
        /// </summary>
        private void ApplyFlowSheetOrderToModel(IEnumerable<string> orderedIds)
        {
            Dictionary<string, Models.FlowSheetInfo> sheetsById = _flowSheets
	            .ToDictionary(sheet => sheet.Id, StringComparer.OrdinalIgnoreCase);
            var orderedSheets = new List<Models.FlowSheetInfo>();
            var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string sheetId in orderedIds)
            {
                if (sheetsById.TryGetValue(sheetId, out Models.FlowSheetInfo sheet) && usedIds.Add(sheet.Id))
                {
                    orderedSheets.Add(sheet);
                }
            }

            foreach (Models.FlowSheetInfo sheet in _flowSheets)
            {
                if (usedIds.Add(sheet.Id))
                {
                    orderedSheets.Add(sheet);
                }
            }

            // Cleared and refilled rather than reassigned, so the same list object now holds the
            // new order.
            _flowSheets.Clear();
            _flowSheets.AddRange(orderedSheets);
        }

        /// <summary>
        /// Syncs the model and the stored order text with the current tab order. The signature
        /// comparison is ordinal, so "A|B" to "B|A" counts as a change. The signature is updated
        /// even when markDirty is false, so a later call only reports changes made after this one.
        /// </summary>
        private void UpdateFlowSheetOrderData(bool markDirty)
        {
            List<string> orderedIds = GetCurrentFlowSheetOrderIds();
            string orderText = string.Join("|", orderedIds);
            bool changed = !string.Equals(_lastFlowSheetOrderSignature, orderText, StringComparison.Ordinal);

            ApplyFlowSheetOrderToModel(orderedIds);

            AppDrawingItem settingItem = GetFlowSheetOrderSettingItem();
            if (settingItem?.Data != null)
            {
                // Pads Data with empty strings up to slot 106; for example, a Data list with 50
                // entries grows to 107 before the order text is written.
                while (settingItem.Data.Count <= 106)
                {
                    settingItem.Data.Add("");
                }
                settingItem.Data[106] = orderText;
            }

            _lastFlowSheetOrderSignature = orderText;

            if (markDirty && changed)
            {
                Helpers.WinHelper.MarkDirty("Flowsheet order changed");
            }
        }

        /// <summary>
        /// Orders loaded sheets by the saved order text. Blank text returns the sheets as given.
        /// The text is split on "|", trimmed, stripped of empty entries and de-duplicated ignoring
        /// case. Each Id takes the first unused sheet with that Id, and the rest follow in source
        /// order. Example: "C|A" with sheets A, B, C gives C, A, B.
        /// </summary>
        private List<Models.FlowSheetInfo> GetFlowSheetsInSavedOrder(IEnumerable<Models.FlowSheetInfo> sourceSheets)
        {
            var allSheets = sourceSheets.ToList();
            string orderText = GetFlowSheetOrderSettingItem()?.Data.ElementAtOrDefault(106) ?? "";
            if (string.IsNullOrWhiteSpace(orderText))
            {
                return allSheets;
            }

            List<string> orderedIds = orderText
                .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var orderedSheets = new List<Models.FlowSheetInfo>();
            // Tracks the sheet objects already placed, so a second sheet sharing an Id is not
            // dropped here but appended at the end.
            var usedSheets = new HashSet<Models.FlowSheetInfo>();

            foreach (string sheetId in orderedIds)
            {
                Models.FlowSheetInfo sheet = allSheets.FirstOrDefault(item => !usedSheets.Contains(item) &&
                    string.Equals(item.Id, sheetId, StringComparison.OrdinalIgnoreCase));
                if (sheet != null)
                {
                    usedSheets.Add(sheet);
                    orderedSheets.Add(sheet);
                }
            }

            foreach (Models.FlowSheetInfo sheet in allSheets)
            {
                if (usedSheets.Add(sheet))
                {
                    orderedSheets.Add(sheet);
                }
            }

            return orderedSheets;
        }

        /// <summary>
        /// Order and view states are refreshed first so the snapshot holds the current tab order,
        /// zoom and scroll. New FlowSheetInfo objects are built, so later edits to the live sheets
        /// do not change the returned data.
        /// </summary>
        private Models.FlowSheetProjectData GetFlowSheetProjectData()
        {
            UpdateFlowSheetOrderData(markDirty: false);
            SaveAllFlowSheetViewStates();

            return new Models.FlowSheetProjectData
            {
                ActiveSheetId = _activeFlowSheetId,
                Sheets = _flowSheets.Select(x => new Models.FlowSheetInfo
                {
                    Id = x.Id,
                    Name = x.Name,
                    TabColor = x.TabColor,
                    Zoom = x.Zoom,
                    HorizontalOffset = x.HorizontalOffset,
                    VerticalOffset = x.VerticalOffset
                }).ToList()
            };
        }

        /// <summary>
        /// Rebuilds every sheet from loaded data and throws InvalidDataException for a null or
        /// empty list, a blank Id or name, a duplicate Id, or items on unknown sheets. The old
        /// sheets and documents are cleared before the per-sheet checks, so a throw partway through
        /// leaves only the sheets added before it.
        /// </summary>
        private void ReplaceFlowSheetProjectData(Models.FlowSheetProjectData data)
        {
            if (data?.Sheets == null || data.Sheets.Count == 0)
            {
                throw new InvalidDataException("The flowsheet list is missing or empty.");
            }

            // Saved order is applied before rebuilding, so documents are created in tab order.
            List<Models.FlowSheetInfo> orderedSavedSheets = GetFlowSheetsInSavedOrder(data.Sheets);
            var idsInDataOrder = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ClearFlowSheetDocuments();
            _flowSheets.Clear();

            foreach (Models.FlowSheetInfo savedSheet in orderedSavedSheets)
            {
                // Values are trimmed before checking, so " A " becomes "A" and collides with "a"
                // in the case-insensitive duplicate set.
                string sheetId = savedSheet.Id?.Trim() ?? "";
                string sheetName = savedSheet.Name?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(sheetId) || string.IsNullOrWhiteSpace(sheetName))
                {
                    throw new InvalidDataException("A flowsheet has an empty ID or name.");
                }

                if (!idsInDataOrder.Add(sheetId))
                {
                    throw new InvalidDataException($"A duplicate flowsheet ID was found: {sheetId}");
                }

                // Zoom of zero or less becomes 1 and is then held between MinZoom and MaxZoom;
                // negative scroll offsets become 0.
                var info = new Models.FlowSheetInfo
                {
                    Id = sheetId,
                    Name = sheetName,
                    TabColor = savedSheet.TabColor ?? "",
                    Zoom = Math.Clamp(savedSheet.Zoom <= 0 ? 1 : savedSheet.Zoom, MinZoom, MaxZoom),
                    HorizontalOffset = Math.Max(0, savedSheet.HorizontalOffset),
                    VerticalOffset = Math.Max(0, savedSheet.VerticalOffset)
                };
                _flowSheets.Add(info);
                CreateFlowSheetDocument(info);
            }

            EnsureAddFlowSheetDocument();
            // Uses the saved active Id when it matches a loaded sheet ignoring case; otherwise the
            // first sheet in order becomes active. The list cannot be empty here because the loop
            // above has added at least one sheet.
            string activeSheetId = _flowSheets.Any(x => string.Equals(x.Id, data.ActiveSheetId, StringComparison.OrdinalIgnoreCase))
                ? data.ActiveSheetId
                : _flowSheets[0].Id;
            _activeFlowSheetContext = _flowSheetContexts[activeSheetId];
            _activeFlowSheetId = activeSheetId;
            _activeFlowSheetContext.Document.IsActive = true;

            // Runs after all sheets exist, so item SheetIds are checked against the full new set.
            ValidateFlowSheetAssignments();

            SyncOpcSheetLinkInfo(false);

            RefreshFlowSheetTabs();
            // The order is synced without marking dirty, so a fresh load does not count as an
            // edit.
            UpdateFlowSheetOrderData(markDirty: false);
        }

        /// <summary>
        /// Finds flowsheet visual items whose SheetId is blank or names no current sheet, ignoring
        /// case, and throws listing up to 10 of them. With none found, it returns without effect.
        /// </summary>
        private void ValidateFlowSheetAssignments()
        {
            var validIds = _flowSheets.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            List<AppDrawingItem> invalidItems = AllItems
                .Where(IsFlowSheetVisualItem)
                .Where(x => string.IsNullOrWhiteSpace(x.SheetId) || !validIds.Contains(x.SheetId))
                .Take(10)
                .ToList();
            if (invalidItems.Count == 0)
            {
                return;
            }

            // Each item is labelled by Data[2], or by its Id when Data has fewer than three
            // entries.
            string preview = string.Join("\n", invalidItems.Select(x => $"- {x.Data.ElementAtOrDefault(2) ?? x.Id}"));
            throw new InvalidDataException($"One or more drawing items do not belong to a valid flowsheet.\n\n{preview}");
        }

        /// <summary>
        /// Prompts with the next free default name; both cancel and blank input do nothing.
        /// AddFlowSheet repeats the trim and duplicate-name check, so it can also be called
        /// directly.
        /// </summary>
        private void AddFlowSheet_Click(object sender, RoutedEventArgs e)
        {
            string name = PromptFlowSheetName("Add Flowsheet", GetNextFlowSheetName());
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            name = name.Trim();
            if (_flowSheets.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("A flowsheet with the same name already exists.", "Flowsheet", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AddFlowSheet(name);
        }

        /// <summary>
        /// Creates a sheet with a new Id and zoom 1. Order of steps: add to the model, create its
        /// document, make it current without focusing, render it once through
        /// RunWithFlowSheetContext, restore its view state, refresh tabs and sync the order data.
        /// The dirty flag is set once at the end with its own message rather than by the order
        /// update.
        /// </summary>
        private void AddFlowSheet(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            name = name.Trim();
            if (_flowSheets.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("A flowsheet with the same name already exists.", "Flowsheet", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var info = new Models.FlowSheetInfo
            {
                Id = CreateFlowSheetId(),
                Name = name,
                Zoom = 1.0
            };
            _flowSheets.Add(info);
            FlowSheetDocumentContext context = CreateFlowSheetDocument(info);
            ActivateFlowSheetContext(info.Id, activateDocument: true, focusCanvas: false);

            RunWithFlowSheetContext(context, () => RefreshFlowSheet(false));
            RestoreFlowSheetViewState(context);
            RefreshFlowSheetTabs();
            UpdateFlowSheetOrderData(markDirty: false);
            Helpers.WinHelper.MarkDirty("Flowsheet added");
        }

        /// <summary>
        /// Picks the smallest n at which "Flowsheet n" is unused, ignoring case; for example, with
        /// "Flowsheet 1" and "flowsheet 3" it returns "Flowsheet 2".
        /// </summary>
        private string GetNextFlowSheetName()
        {
            int number = 1;
            while (_flowSheets.Any(x => string.Equals(x.Name, $"Flowsheet {number}", StringComparison.OrdinalIgnoreCase)))
            {
                number++;
            }

            return $"Flowsheet {number}";
        }

        private void SwitchFlowSheet(string sheetId)
        {
            ActivateFlowSheetContext(sheetId, activateDocument: true, focusCanvas: true);
        }

        private void RenameActiveFlowSheet_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_activeFlowSheetId))
            {
                RenameFlowSheet(_activeFlowSheetId);
            }
        }

        private void DeleteActiveFlowSheet_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_activeFlowSheetId))
            {
                DeleteFlowSheet(_activeFlowSheetId);
            }
        }

        /// <summary>
        /// Returns false for an unknown sheet, a blank name or a name used by another sheet
        /// ignoring case. A case-only change such as "flow" to "Flow" passes, because the sheet
        /// itself is excluded from the duplicate check. On success it updates the model, the
        /// document title and the tabs, and marks the project dirty.
        /// </summary>
        private bool TryApplyFlowSheetName(string sheetId, string requestedName)
        {
            Models.FlowSheetInfo sheet = _flowSheets.FirstOrDefault(x => string.Equals(x.Id, sheetId, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                return false;
            }

            string newName = requestedName?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(newName))
            {
                MessageBox.Show("Enter a flowsheet name.", "Flowsheet", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // An unchanged name counts as success without syncing or marking the project dirty.
            if (string.Equals(newName, sheet.Name, StringComparison.Ordinal))
            {
                return true;
            }

            if (_flowSheets.Any(x => !ReferenceEquals(x, sheet) && string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("A flowsheet with the same name already exists.", "Flowsheet", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            sheet.Name = newName;
            if (TryGetFlowSheetContext(sheet.Id, out FlowSheetDocumentContext context) && context.Document != null)
            {
                context.Document.Title = newName;
            }

            SyncOpcSheetLinkInfo(true);
            RefreshFlowSheetTabs();
            Helpers.WinHelper.MarkDirty("Flowsheet renamed");
            return true;
        }

        /// <summary>
        /// A null prompt result means cancel and does nothing, while an empty string is passed on
        /// so TryApplyFlowSheetName can ask the user to enter a name.
        /// </summary>
        private void RenameFlowSheet(string sheetId)
        {
            Models.FlowSheetInfo sheet = _flowSheets.FirstOrDefault(x => string.Equals(x.Id, sheetId, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                return;
            }

            string requestedName = PromptFlowSheetName("Rename Flowsheet", sheet.Name);
            if (requestedName == null)
            {
                return;
            }

            TryApplyFlowSheetName(sheetId, requestedName);
        }

        /// <summary>
        /// Starts inline rename on a double-click of a tab's TextBlock whose direct parent is the
        /// header Grid carrying a known sheet Id in its Tag. Single clicks and other senders pass
        /// through untouched, and a handled double-click stops there.
        /// </summary>
        private void FlowSheetTabHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2 || sender is not TextBlock textBlock || textBlock.Parent is not Grid headerRoot)
            {
                return;
            }

            string sheetId = headerRoot.Tag?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(sheetId) || !TryGetFlowSheetContext(sheetId, out FlowSheetDocumentContext context))
            {
                return;
            }

            BeginFlowSheetTabRename(headerRoot);
            e.Handled = true;
        }
    }
}
