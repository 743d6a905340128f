/*
 * Commits a pending paste or cut-and-paste of flowsheet items into the model, and moves copied
 * items through the Windows clipboard as JSON. FinalizePasteCore takes the previewed shapes,
 * connectors, waypoints and annotations, adds them to AllItems, rewrites their stored coordinates
 * from where the preview was dropped, re-routes connectors, and undoes the whole paste if any
 * shape cannot be reconnected. The preview collections, groupOriginalPositions, the cut backups
 * and isPastePreviewing are shared state filled before the call and cleared on both the success
 * and the failure path. The clipboard helpers turn each DrawingItem into a sparse index-to-value
 * record and back, and store the current unit settings so they can be compared with
 * ArePesUnitSettingsSame.
 */
using Fluent;
using Microsoft.Win32;
using OxyPlot;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX.Direct3D11;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        #region === 1. FIELDS (Campos Privados) ===
        // Flags de control de modos/momentos

        // Colecciones internas
        #endregion Fields

        #region === 3. PASTE & CUT (Finalización) ===


        private void FinalizePasteCore()
        {
            // Connectors and waypoints are committed before any shape is processed. The reference
            // check keeps an item already in AllItems from being added a second time.
            foreach (var connector in previewPasteConnectors)
            {
                if (!AllItems.Any(i => object.ReferenceEquals(i, connector)))
                    AllItems.Add(connector);
            }

            foreach (var wayPoint in previewPasteWayPoints)
            {
                if (!AllItems.Any(i => object.ReferenceEquals(i, wayPoint)))
                    AllItems.Add(wayPoint);
            }

            // Each preview grid carries its DrawingItem in Tag; grids with any other tag are
            // skipped.
            foreach (var grid in previewPasteGrids)
            {
                if (!(grid.Tag is DrawingItem item))
                    continue;

                double currentLeft = Canvas.GetLeft(grid);
                double currentTop = Canvas.GetTop(grid);
                // Anchors store absolute geometry instead of a moved offset: the center in
                // Data[23], the top-left in Data[101] and Data[111], the size in Data[105] and
                // Data[115], and a zero delta in Data[114].
                if (IsAnchorItem(item))
                {
                    // An unset (NaN) or non-positive Width falls back to the rendered size, e.g.
                    // Width NaN, ActualWidth 40 and left 100 give centerX 120.
                    double anchorW = double.IsNaN(grid.Width) || grid.Width <= 0 ? grid.ActualWidth : grid.Width;
                    double anchorH = double.IsNaN(grid.Height) || grid.Height <= 0 ? grid.ActualHeight : grid.Height;
                    double centerX = currentLeft + anchorW / 2.0;
                    double centerY = currentTop + anchorH / 2.0;
                    item.Data[23] = FormattableString.Invariant($"{centerX:F2},{centerY:F2}");
                    item.Data[101] = $"{currentLeft:F2},{currentTop:F2}";
                    item.Data[111] = $"{currentLeft:F2},{currentTop:F2}";
                    item.Data[105] = $"{anchorW:F2},{anchorH:F2}";
                    item.Data[115] = $"{anchorW:F2},{anchorH:F2}";
                    item.Data[114] = "0,0"; // DeltaAnchor
                    grid.Opacity = 1.0;
                    // Anchors skip the obstacle, label and data-grid refresh that normal shapes
                    // get below.
                    continue;
                }

                // Data[114] must hold two numbers separated by a comma, parsed in the current
                // culture; anything else throws here.
                string[] deltaParts = item.Data[114].Split(',');
                double deltaX = double.Parse(deltaParts[0]);
                double deltaY = double.Parse(deltaParts[1]);
                // The stored position is the canvas position minus the delta, e.g. left 250 with
                // deltaX 10 gives newLeft 240, while Data[111] keeps the raw 250.
                double newLeft = currentLeft - deltaX;
                double newTop = currentTop - deltaY;

                item.Data[101] = $"{newLeft:F2},{newTop:F2}";
                item.Data[111] = $"{currentLeft:F2},{currentTop:F2}"; // NewDeltaAnchor

                // groupOriginalPositions must have an entry for every preview grid, or the indexer
                // throws. The result is how far the shape moved from its copied position, e.g.
                // original X 100 and newLeft 240 give 140.
                double deltaAnchorX = newLeft - groupOriginalPositions[grid].X;
                double deltaAnchorY = newTop - groupOriginalPositions[grid].Y;

                // Slots 23 to 42 hold the connection points that pair with the tag slots 3 to 22.
                // Each valid "x,y" value is moved by the same delta, e.g. "10.00,5.00" with delta
                // (140, 20) becomes "150.00,25.00". Blank or malformed values stay as they are.
                for (int i = 23; i <= 42; i++)
                {
                    if (i < item.Data.Count && !string.IsNullOrWhiteSpace(item.Data[i]))
                    {
                        var parts = item.Data[i].Split(',');
                        if (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double oldX) && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double oldY))
                            item.Data[i] = FormattableString.Invariant($"{oldX + deltaAnchorX:F2},{oldY + deltaAnchorY:F2}");
                    }
                }

                grid.Opacity = 1.0;

                // The shape becomes a routing obstacle, and its label and both data grids are
                // rebuilt from its tag in Data[2].
                MarkShapeAsObstacle(grid);
                AddShapeLabel(item.Data[2], false);
                RefreshDataGrid(item.Data[2], false, true);
                RefreshPressureDataGrid(item.Data[2]);

            }

            // 🔹 PASO 2: ACTUALIZAR RUTAS Y PRESIONES 
            if (_cutMode && _cutUsesOpcPolicy)
            {
                // In a cut that uses the OPC policy, the OPC relations are settled before any
                // connector is re-routed.
                FinalizeOpcCutRelationsAfterPaste();
            }

            // Data[391] and Data[392] hold the tags of the connector's source and target items,
            // which are looked up by their Data[2] tag.
            foreach (var conn in previewPasteConnectors)
            {
                string originalFromTag = conn.Data[391];
                string originalToTag = conn.Data[392];

                DrawingItem originalFromItem = AllItems.FirstOrDefault(i => i.Data[2] == originalFromTag);
                DrawingItem originalToItem = AllItems.FirstOrDefault(i => i.Data[2] == originalToTag);

                string fromOffsetStr = "";
                string toOffsetStr = "";

                if (originalFromItem != null)
                {
                    // OPC items keep connections only in slots 3 and 4, while other items use
                    // slots 3 to 22. The source side is listed as "o" plus the connector tag, the
                    // target side as "i" plus the tag. The matching point is at 23 + (i - 3), so
                    // slot 5 maps to slot 28.
                    int offsetOmax = OffPageConnectionCore.IsOpc(originalFromItem) ? 4 : 22;
                    for (int i = 3; i <= offsetOmax; i++)
                    {
                        string val = originalFromItem.Data[i];
                        if (string.IsNullOrWhiteSpace(val)) continue;
                        if (string.Equals(val, "o" + conn.Data[2], StringComparison.OrdinalIgnoreCase))
                        {
                            int offsetIndex = 23 + (i - 3);
                            // If the point slot lies past the end of Data, the search stops and
                            // the offset stays empty.
                            if (offsetIndex >= originalFromItem.Data.Count) break;
                            fromOffsetStr = originalFromItem.Data[offsetIndex];
                            break;
                        }
                    }
                }

                if (originalToItem != null)
                {
                    int offsetOmax = OffPageConnectionCore.IsOpc(originalToItem) ? 4 : 22;
                    for (int i = 3; i <= offsetOmax; i++)
                    {
                        string val = originalToItem.Data[i];
                        if (string.IsNullOrWhiteSpace(val)) continue;
                        if (string.Equals(val, "i" + conn.Data[2], StringComparison.OrdinalIgnoreCase))
                        {
                            int offsetIndex = 23 + (i - 3);
                            if (offsetIndex >= originalToItem.Data.Count) break;
                            toOffsetStr = originalToItem.Data[offsetIndex];
                            break;
                        }
                    }
                }

                // A missing or unparsable offset defaults to (0, 0).
                Point nodeFrom;
                if (!TryParseConnectorPathPoint(fromOffsetStr, out nodeFrom))
                {
                    nodeFrom = new Point(0, 0);
                }

                Point nodeTo;
                if (!TryParseConnectorPathPoint(toOffsetStr, out nodeTo))
                {
                    nodeTo = new Point(0, 0);
                }

                // Only the two end points are set here; the full route is rebuilt per shape in the
                // loop below.
                SetConnectorPathPoints(conn, new[] { nodeFrom, nodeTo });
            }

            // Recalcular después de re-anclar
            foreach (var grid in previewPasteGrids)
            {
                // The first shape whose lines cannot be updated cancels the entire paste.
                if (grid.Tag is DrawingItem item)
                {
                    if (!UpdateLinesAfterShapeMove(item.Data[2]))
                    {
                        // The rollback removes every pasted shape, connector, waypoint and
                        // annotation grid, with no undo entry and no save, then clears the preview
                        // state.
                        MessageBox.Show("Failed to connect '" + item.Data[2] + "' while pasting.",
                            "Paste Canceled", MessageBoxButton.OK, MessageBoxImage.Warning);

                        // Eliminar todo lo creado en el pegado (similar a RemoveShape but without undo or saving) 
                        foreach (var gridToRemove in previewPasteGrids)
                        {
                            if (gridToRemove.Tag is DrawingItem itemToRemove)
                            {
                                DelDataGrid(itemToRemove.Data[2],true);
                                DelPressureDataGrid(itemToRemove.Data[2]);
                                FlowSheet.Children.Remove(gridToRemove);
                                AllItems.Remove(itemToRemove);
                                DelShapeLabel(itemToRemove.Data[2]);
                                UnmarkShapeAsObstacle(gridToRemove);
                                Win3DRender.RemoveShape3DGlobal(itemToRemove.Data[2]);
                            }
                        }

                        foreach (var conn in previewPasteConnectors)
                        {

                            DelConnectionLabel(conn.Data[2]);
                            DelDataGrid(conn.Data[2],true);
                            // Connector visuals are found by a Tag that refers to this exact
                            // connector object.
                            var childrenToRemove = FlowSheet.Children.OfType<FrameworkElement>().Where(fe => fe.Tag == conn).ToList();
                            foreach (var child in childrenToRemove)
                                FlowSheet.Children.Remove(child);
                            AllItems.Remove(conn);
                            UnmarkConnectorAsObstacle(conn.Data[2]);
                            Win3DRender.RemoveConnector3DGlobal(conn.Data[2]);
                        }

                        foreach (var wayPoint in previewPasteWayPoints)
                        {
                            // A waypoint entry in AllItems is matched when it shares the very same
                            // Data list instance.
                            var matchingDrawingItem = AllItems.FirstOrDefault(i =>
                            object.ReferenceEquals(i?.Data, wayPoint.Data));
                            if (matchingDrawingItem != null)
                            {
                                AllItems.Remove(matchingDrawingItem);
                            }
                            if (wayPoint.Data.Count > 2 && !string.IsNullOrWhiteSpace(wayPoint.Data[2]))
                            {
                                Win3DRender.RemoveShape3DGlobal(wayPoint.Data[2]);
                                Win3DFilter.RemoveTagFromSavedFilterPresets(wayPoint.Data[2]);
                            }  
                        }

                        // Annotation grids are taken off AnnotationSheet, and a grid whose tag is
                        // a DrawingItem is also removed from AllItems.
                        foreach (Grid gridAnno in previewPasteAnnoGrids)
                        {
                            DrawingItem item_ = gridAnno.Tag as DrawingItem;
                            if (item_ != null)
                            {
                                
                                AllItems.Remove(item_);
                            }
                            if (AnnotationSheet.Children.Contains(gridAnno))
                            {
                                AnnotationSheet.Children.Remove(gridAnno);
                            }


                        }

                        // This resets the same state as the success path, and the user-shape
                        // transaction is rolled back instead of committed. In cut mode the cut-out
                        // items are restored. Returning here skips marking the project dirty and
                        // cancelling the group selection.
                        previewPasteGrids.Clear();
                        previewPasteConnectors.Clear();
                        previewPasteWayPoints.Clear();
                        previewPasteAnnoGrids.Clear();
                        previewPasteAnnotations.Clear();
                        groupOriginalPositions.Clear();
                        isPastePreviewing = false;
                        _pasteRequiresUnitConversion = false;
                        RollbackPasteUserShapeTransaction();
                        if (_cutMode)
                        {
                            RestoreCutBackup();
                        }
                        return;
                    }
                }
            }

            // Annotations are committed only after every shape has reconnected.
            if (previewPasteAnnotations.Count > 0)
            {
                // Actualizar la posición initial/final de los items "line01"
                foreach (Grid annoG in previewPasteAnnoGrids)
                {
                    object tagObj = annoG.Tag;
                    // Annotation grids are tagged with the annotation's Id string, matched by
                    // reference to the same string instance rather than by equal text.
                    string id = tagObj as string;
                    if (id != null)
                    {
                        var source_ = previewPasteAnnotations.FirstOrDefault(di => object.ReferenceEquals(di?.Id, id));
                        if (source_ != null && groupAnnoOriginalPositions.TryGetValue(annoG, out Point originalPos))
                        {
                            double currentLeft = Canvas.GetLeft(annoG);
                            double currentTop = Canvas.GetTop(annoG);
                            // The shift is the drop position minus the copied position, e.g. left
                            // 300 from an original X of 120 gives dX 180. Data[5] is moved;
                            // "line01" items also move their second point in Data[27].
                            double dX = currentLeft - originalPos.X;
                            double dY = currentTop - originalPos.Y;
                            ShiftPointString(source_.Data, 5, new Point(dX, dY));
                            if ((source_.Data.ElementAtOrDefault(1) ?? "").Equals("line01", StringComparison.OrdinalIgnoreCase))
                                ShiftPointString(source_.Data, 27, new Point(dX, dY));
                        }
                    }
                }

                // The annotations enter AllItems only now, and then every annotation is redrawn
                // from its data.
                foreach (var annotation in previewPasteAnnotations)
                {
                    AllItems.Add(annotation);

                }
                RebuildAllAnnotationsFromData();
                previewPasteAnnotations.Clear();
            }

            // The unit tables are loaded first. Distinct stops an item that is both a shape tag
            // and a connector or waypoint from being converted twice.
            if (_pasteRequiresUnitConversion)
            {
                UnitSettingWindow.LoadUnits();
                List<DrawingItem> typeUnitConvertItems = previewPasteGrids
                                .Where(g => g.Tag is DrawingItem)
                                .Select(g => (DrawingItem)g.Tag)
                                .Where(i => i != null)
                                .Concat(previewPasteConnectors.Where(i => i != null))
                                .Concat(previewPasteWayPoints.Where(i => i != null))
                                .Distinct()
                                .ToList();

                // Every item is converted before any grid is refreshed, so the grids show the
                // converted values.
                foreach (var item in typeUnitConvertItems)
                {
                    UnitSettingWindow.ApplyFlowsheetItemUnitChange(item, false);
                }

                foreach (DrawingItem item in typeUnitConvertItems)
                {
                    // Items without a usable tag in Data[2] are skipped for the grid refresh.
                    if (item?.Data == null || item.Data.Count <= 2 || string.IsNullOrWhiteSpace(item.Data[2])) continue;
                    RefreshPressureDataGrid(item.Data[2]);
                    RefreshDataGrid(item.Data[2], true, true);
                }
            }

            // ---------------------------------------------------------
            // NOTIFICAR AL GESTOR DE ESPACIOS DE NOMBRES DE USUARIO 3D
            // ---------------------------------------------------------
            // Rastrea los nuevos tags para guardar las configuraciones de renderizado correctas
            foreach (var grid in previewPasteGrids)
            {
                // Anchors get no 3D object or filter entry. Waypoints only get a filter entry,
                // while connectors get both a filter entry and a 3D refresh.
                if (grid.Tag is DrawingItem item)
                {
                    if (!IsAnchorItem(item))
                    {
                        Win3DFilter.AddTagToSavedFilterPresets(item.Data[2]);
                        Win3DRender.RefreshShape3D(AllItems, item, false, true);
                    }
                }
            }
            foreach (DrawingItem wayPoint in previewPasteWayPoints)
            {
                Win3DFilter.AddTagToSavedFilterPresets(wayPoint.Data[2]);
            }
            foreach (var conn in previewPasteConnectors)
            {
                Win3DFilter.AddTagToSavedFilterPresets(conn.Data[2]);
                Win3DRender.RefreshConnector3D(AllItems, conn, false, true, false);
            }

            // The command requery is queued at Background priority, so command enablement is
            // re-checked after this method and the pending layout have run.
            WinHelper.MarkDirty("Group or Single Item Paste Finalized");
            RefreshLeftPalette();
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                CommandManager.InvalidateRequerySuggested();
            }), DispatcherPriority.Background);


            // Limpiamos

            if (_cutMode)
            {
                // The cut backups are dropped only here, on success; after this, RestoreCutBackup
                // has nothing to restore.
                _cutMode = false;
                _cutBackupShapes.Clear();
                _cutBackupShapeDefs.Clear();
                _cutBackupConnectors.Clear();
                _cutBackupWayPoints.Clear();
                _cutBackupAnnotations.Clear();
                _cutOpcRelationBackup.Clear();
                _activeOpcCutPlans.Clear();
                _cutUsesOpcPolicy = false;
            }

            // Topology, calculation direction and the run-button state are recomputed only once
            // all pasted items are in AllItems.
            RefreshOpcTopologyState(true);
            calc.SelectConnectorCalculationDirection(AllItems, null);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            // This commit pairs with RollbackPasteUserShapeTransaction on the failure path, so
            // exactly one of the two runs per paste.
            CommitPasteUserShapeTransaction();
            // These cut records are cleared whether or not cut mode was active.
            _cutDetachedConnBackup.Clear();
            _cutCreatedAnchors.Clear();
            _cutParentShapeRefBackup.Clear();
            previewPasteGrids.Clear();
            previewPasteConnectors.Clear();
            previewPasteWayPoints.Clear();
            previewPasteAnnoGrids.Clear();
            previewPasteAnnotations.Clear();
            groupOriginalPositions.Clear();
            isPastePreviewing = false;
            _pasteRequiresUnitConversion = false;
            CancelGroupSelection();
        }

        /// <summary>
        /// Moves an "x,y" entry in place by the given offset. A null list, an out-of-range index, a
        /// blank value or a value without a comma leave the entry unchanged. An unparsable
        /// coordinate counts as 0, and parts after the second are dropped. Parsing and formatting
        /// use the current culture. Example: "10,20" with offset (5, -3) becomes "15.00,17.00".
        /// </summary>
        private void ShiftPointString(List<string> data, int index, Point offset)
        {
            if (data == null || index < 0 || index >= data.Count) return;
            string raw = data[index];
            if (string.IsNullOrWhiteSpace(raw)) return;
            var parts = raw.Split(',');
            if (parts.Length < 2) return;
            if (!double.TryParse(parts[0], out double px)) px = 0;
            if (!double.TryParse(parts[1], out double py)) py = 0;
            px += offset.X;
            py += offset.Y;
            data[index] = $"{px:F2},{py:F2}";
        }



        /// <summary>
        /// Overwrites the identity and OPC link fields of target from source. Data is replaced with
        /// a new list holding the same strings, so later edits to target do not change the
        /// snapshot.
        /// </summary>
        private static void RestoreDrawingItemState(DrawingItem target, DrawingItem source)
        {
            target.Id = source.Id;
            target.SheetId = source.SheetId;
            target.OpcPairId = source.OpcPairId;
            target.ConnectedOpcId = source.ConnectedOpcId;
            target.MasterConnectorId = source.MasterConnectorId;
            target.PsedConnectorId = source.PsedConnectorId;
            target.ContinuationSide = source.ContinuationSide;
            target.OpcRole = source.OpcRole;
            target.Data = new List<string>(source.Data);
        }

        /// <summary>
        /// Puts back every backed-up OPC-related item. An item that still exists by Id is
        /// overwritten in place. A missing one is cloned, added, and given UI only if it is an
        /// anchor or an "SHP" item whose shape definition resolves. Items overwritten in place are
        /// not redrawn here; RefreshOpcCutRelationBackupVisuals redraws them by the same keys.
        /// </summary>
        private void RestoreOpcCutRelationBackup()
        {
            foreach (DrawingItem snapshot in _cutOpcRelationBackup.Values)
            {
                DrawingItem current = FindItemById(snapshot.Id);
                if (current != null)
                {
                    RestoreDrawingItemState(current, snapshot);
                }
                else
                {
                    var restoredItem = CloneDrawingItemState(snapshot);
                    AllItems.Add(restoredItem);
                    if (IsAnchorItem(restoredItem))
                    {
                        AddOrUpdateAnchorUI(restoredItem, false);
                    }
                    else if (restoredItem.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                             TryResolveShapeDefinition(restoredItem, out ShapeDefinition restoredDef, out ProjectUserShape restoredShape))
                    {
                        AddOrUpdateShapeUI(restoredItem, restoredDef, false);
                    }
                }
            }
        }

        /// <summary>
        /// Redraws each backed-up item that still exists and has at least three data entries. A
        /// "CON" item gets its path, label, grid and, unless it is a PSED connector, its 3D object
        /// rebuilt. Anchors get their UI updated, and any other item gets both data grids
        /// refreshed.
        /// </summary>
        private void RefreshOpcCutRelationBackupVisuals()
        {
            foreach (string id in _cutOpcRelationBackup.Keys)
            {
                DrawingItem current = FindItemById(id);
                if (current?.Data == null || current.Data.Count <= 2) continue;

                if (current.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase))
                {
                    DrawConnectorPath(current.Data[2]);
                    AddConnectionLabel(current.Data[2], true);
                    RefreshDataGrid(current.Data[2], true, true);
                    if (!OffPageConnectionCore.IsPsed(current))
                    {
                        Win3DRender.RefreshConnector3D(AllItems, current, false, true, false);
                    }
                }
                else if (IsAnchorItem(current))
                {
                    AddOrUpdateAnchorUI(current, false);
                }
                else
                {
                    RefreshDataGrid(current.Data[2], true, true);
                    RefreshPressureDataGrid(current.Data[2]);
                }
            }
        }

        /// <summary>
        /// Builds a sparse record that keeps only non-empty values by index, plus the full length
        /// in DataCount so trailing blanks can be rebuilt. Example: Data ["SHP", "", "T1"] gives
        /// Values {0: "SHP", 2: "T1"} and DataCount 3. A null item gives Id "" and DataCount 0.
        /// </summary>
        private static PesClipboardItem CreatePesClipboardItem(DrawingItem item)
        {
            var clipboardItem = new PesClipboardItem
            {
                Id = item?.Id ?? "",
                DataCount = item?.Data?.Count ?? 0
            };

            if (item?.Data == null)
                return clipboardItem;

            for (int i = 0; i < item.Data.Count; i++)
            {
                string value = item.Data[i];
                if (!string.IsNullOrEmpty(value))
                    clipboardItem.Values[i] = value;
            }

            return clipboardItem;
        }

        /// <summary>
        /// The list length is the larger of minimumDataCount and the stored count, filled with "".
        /// For example, a minimum of 400 and a count of 120 give 400 slots before the values are
        /// placed. Keys outside the list are ignored, and null values become "".
        /// </summary>
        private static DrawingItem RestorePesClipboardItem(PesClipboardItem clipboardItem, int minimumDataCount)
        {
            int dataCount = Math.Max(minimumDataCount, clipboardItem?.DataCount ?? 0);
            var restoredItem = new DrawingItem
            {
                Id = clipboardItem?.Id ?? "",
                Data = Enumerable.Repeat("", dataCount).ToList()
            };

            if (clipboardItem?.Values != null)
            {
                foreach (var kvp in clipboardItem.Values)
                {
                    int index = kvp.Key;
                    if (index < 0 || index >= restoredItem.Data.Count)
                        continue;
                    restoredItem.Data[index] = kvp.Value ?? "";
                }
            }

            return restoredItem;
        }

        /// <summary>
        /// Returns one trimmed entry for each index from PesUnitStartIndex to PesUnitEndIndex
        /// inclusive, using "" where the settings list is missing or too short. The length
        /// therefore depends only on those two bounds.
        /// </summary>
        private static List<string> GetCurrentPesUnitSettings()
        {
            List<string> currentUnits = new List<string>();
            var data = AppSettings.GlobalProjectData.UserSetItem.Data;
            for (int i = PesUnitStartIndex; i <= PesUnitEndIndex; i++)
            {
                string value = data != null && data.Count > i ? data[i] ?? "" : "";
                currentUnits.Add(value.Trim());
            }
            return currentUnits;
        }

        /// <summary>
        /// Returns false for null input or a different count; otherwise it compares entry by entry,
        /// in order, with ordinal case-insensitive matching.
        /// </summary>
        private static bool ArePesUnitSettingsSame(List<string> sourceUnits)
        {
            if (sourceUnits == null)
                return false;

            List<string> currentUnits = GetCurrentPesUnitSettings();
            if (sourceUnits.Count != currentUnits.Count)
                return false;

            return sourceUnits.SequenceEqual(currentUnits, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Serializes the copied shapes, connectors, waypoints, annotations and user shapes,
        /// together with the current units and schema version 5, into one JSON string. The string
        /// is stored under the custom format. Passing true lets the data stay on the clipboard
        /// after the application exits. Any exception only shows a warning.
        /// </summary>
        private void WriteCopiedItemsToWindowsClipboard()
        {
            try
            {
                var clipboardData = new PesFlowsheetClipboardData
                {
                    SchemaVersion = 5,
                    Units = GetCurrentPesUnitSettings(),
                    Shapes = copiedShapes.Select(CreatePesClipboardItem).ToList(),
                    Connectors = copiedConnectors.Select(CreatePesClipboardItem).ToList(),
                    WayPoints = copiedWayPoints.Select(CreatePesClipboardItem).ToList(),
                    Annotations = copiedAnnotations.Select(CreatePesClipboardItem).ToList(),
                    UserShapes = GetCopiedProjectUserShapes().Select(CreatePesClipboardUserShape).ToList()
                };

                string payload = JsonSerializer.Serialize(clipboardData);

                var dataObject = new DataObject();
                dataObject.SetData(PesFlowsheetClipboardFormat, payload);
                Clipboard.SetDataObject(dataObject, true);
            }
            catch (Exception)
            {
                MessageBox.Show("Failed to copy the selected items to the Windows Clipboard.", "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns false when the custom format is absent, its payload is not a non-blank string,
        /// or deserialization yields null. Exceptions, such as invalid JSON or an unavailable
        /// clipboard, show a warning and also return false. On every false return clipboardData is
        /// null.
        /// </summary>
        private bool TryReadCopiedItemsFromWindowsClipboard(out PesFlowsheetClipboardData clipboardData)
        {
            clipboardData = null;

            try
            {
                if (!Clipboard.ContainsData(PesFlowsheetClipboardFormat))
                    return false;

                if (!(Clipboard.GetData(PesFlowsheetClipboardFormat) is string payload) || string.IsNullOrWhiteSpace(payload))
                    return false;

                clipboardData = JsonSerializer.Deserialize<PesFlowsheetClipboardData>(payload);
                return clipboardData != null;
            }
            catch (Exception)
            {
                MessageBox.Show("Failed to read the copied PES items from the Windows Clipboard.", "Paste Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
        #endregion


    }
}
