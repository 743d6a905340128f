/*
 * Deletes a confirmed group of selected flowsheet items and maintains the editable name labels
 * shown beside shapes. Deletion runs in a fixed order: filter the grouped collections, ask for
 * confirmation, unpair off-page connections and drop their PSED partners, remove each connector
 * and then each shape from the canvas and AllItems, refresh OPC topology, purge 3D and
 * saved-filter data by tag, delete annotations, clear the group, mark the project dirty and
 * recalculate. Items are identified throughout by the tag in Data[2], and canvas elements find
 * their item through Tag. Shape labels keep their position in Data[401], their rotation in
 * Data[402] and their style in Data[403] to Data[408], and they share the
 * skipNextLostKeyboardFocus flag with the window.
 */
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static OBLELIX.Models.AppSettings; 
using static OBLELIX.Models.DrawingItem;

using Label = System.Windows.Controls.Label;
using Point = System.Windows.Point;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        public void DeleteGroupedItems()
        {
            // This early exit needs all three collections to be empty and the preview box to be
            // visible; any other empty case falls through to the check after filtering.
            if (groupedGrids.Count == 0 && groupedConnectors.Count == 0 && groupedAnnotations.Count == 0 && PreviewBox.Visibility == Visibility.Visible)
                return;

            // Anchor items are never deleted directly from the group; they go only as a side
            // effect of deleting the connector they belong to.
            var shapeGridsToDelete = groupedGrids.Where(g => g.Tag is DrawingItem item && !IsAnchorItem(item)).ToList();

            // Distinct keeps a connector that was grouped twice from being counted twice in the
            // prompt or processed twice below.
            var connectorsToDelete = groupedConnectors.Where(c => c.Id != "anchor").Distinct().ToList();

            var annotationGridsToDelete = groupedAnnotations
                .Where(a => a.Tag is string id)
                .ToList();

            // After filtering, a group that held only anchors leaves nothing to delete, so no
            // prompt is shown.
            if (shapeGridsToDelete.Count == 0  && connectorsToDelete.Count == 0 && annotationGridsToDelete.Count == 0)
                return;

            var sb = new StringBuilder();
            // Only non-zero categories get a line, so a group of 2 blocks and 1 pipe produces
            // exactly two count lines under the question.
            sb.AppendLine("Are you sure you want to delete the following items?\n");

            if (shapeGridsToDelete.Count > 0)
                sb.AppendLine($"{shapeGridsToDelete.Count} block(s)");

            if (connectorsToDelete.Count > 0)
                sb.AppendLine($"{connectorsToDelete.Count} pipe(s)");

            if (annotationGridsToDelete.Count > 0)
                sb.AppendLine($"{annotationGridsToDelete.Count} annotation(s)");

            var confirm = MessageBox.Show(sb.ToString(), "Confirm Group Deletion", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Any shape or connector deletion triggers the recalculation and refresh block at the
            // end, while an annotation-only deletion skips it.
            bool hasAnchorDeletion = shapeGridsToDelete.Count > 0 || connectorsToDelete.Count > 0;

            var deletedShapeItems = shapeGridsToDelete
                .Select(g => g.Tag as DrawingItem)
                .Where(i => i != null)
                .Distinct()
                .ToList();

            // Both sets ignore case so they match the case-insensitive tag comparisons used
            // elsewhere; impacted master tags are recoloured at the end.
            var opcImpactedMasterTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var opcDeletedPairTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The loop works on a snapshot because TryChangePair and PSED deletion change AllItems
            // while it runs.
            foreach (var opc in deletedShapeItems.Where(OffPageConnectionCore.IsOpc).ToList())
            {
                // This skips an OPC that an earlier iteration already took out of AllItems.
                if (!AllItems.Contains(opc))
                    continue;

                // The pair key falls back from OpcPairId to Id to Data[2]; for example, two
                // grouped OPCs that share OpcPairId "P1" both yield "P1", so the second fails the
                // Add below and is skipped.
                var opcPairTag = !string.IsNullOrWhiteSpace(opc.OpcPairId)
                    ? opc.OpcPairId
                    : (!string.IsNullOrWhiteSpace(opc.Id) ? opc.Id : opc.Data[2]);

                if (!opcDeletedPairTags.Add(opcPairTag))
                    continue;

                if (!string.IsNullOrWhiteSpace(opc.OpcPairId))
                {
                    // The master pipe of the pair is recorded before unpairing so its colour can
                    // be refreshed after the deletion.
                    var opcMember = OffPageConnectionCore.GetMasterPipe(AllItems, opc.OpcPairId);
                    if (opcMember?.Data != null && opcMember.Data.Count > 2 && !string.IsNullOrWhiteSpace(opcMember.Data[2]))
                        opcImpactedMasterTags.Add(opcMember.Data[2]);
                }

                // Passing null as the new partner unpairs the OPC; on failure the warning is shown
                // and the whole deletion stops, while changes made by earlier iterations stay in
                // place.
                if (!OffPageConnectionCore.TryChangePair(AllItems, opc, null, out var removedPsed, out var errorText))
                {
                    MessageBox.Show(errorText, "OPC Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The PSED released by unpairing is removed without a second prompt, but only
                // while it is still in AllItems.
                if (removedPsed != null && AllItems.Contains(removedPsed))
                    DeletePsedWithoutConfirmation(removedPsed);
            }

            // Each physical pipe being deleted first loses its attached PSED, so no PSED is left
            // pointing at a removed master.
            foreach (var master in connectorsToDelete.Where(OffPageConnectionCore.IsPhysicalPipe).ToList())
            {
                if (!AllItems.Contains(master))
                    continue;

                var attachedPsed = OffPageConnectionCore.GetPsedForMaster(AllItems, master);
                if (attachedPsed != null && AllItems.Contains(attachedPsed))
                    DeletePsedWithoutConfirmation(attachedPsed);
            }

            foreach (var psed in connectorsToDelete.Where(OffPageConnectionCore.IsPsed).ToList())
            {
                if (!AllItems.Contains(psed))
                    continue;

                // The opposite master survives this deletion, so its tag is kept for the
                // recolouring pass.
                var oppositeMaster = OffPageConnectionCore.GetMasterForPsed(AllItems, psed);
                if (oppositeMaster?.Data != null && oppositeMaster.Data.Count > 2 && !string.IsNullOrWhiteSpace(oppositeMaster.Data[2]))
                    opcImpactedMasterTags.Add(oppositeMaster.Data[2]);

                DeletePsedWithoutConfirmation(psed);
            }

            // PSED deletion may already have removed some grouped connectors, so only those still
            // in AllItems go on to the connector loop.
            connectorsToDelete = connectorsToDelete
                .Where(c => AllItems.Contains(c))
                .Distinct()
                .ToList();

            // These tags, from both connectors and shapes, are passed at the end to the 3D
            // collision refresh.
            var unselectMasterTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in connectorsToDelete)
            {
                if (item.Data != null && item.Data.Count > 2 && !string.IsNullOrWhiteSpace(item.Data[2]))
                    unselectMasterTags.Add(item.Data[2]);
            }

            foreach (var anchor in shapeGridsToDelete.Select(g => g.Tag as DrawingItem)
                .Where(i => i != null && i.Data != null && i.Data.Count > 2 && !string.IsNullOrWhiteSpace(i.Data[2])))
            {
                unselectMasterTags.Add(anchor.Data[2]);
            }

            // This set is handed to CreateAnchorsForDeletedParent together with each deleted
            // shape.
            var deletedConnectorTags = connectorsToDelete
                .Where(c => c.Data != null && c.Data.Count > 2)
                .Select(c => c.Data[2])
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A snapshot is used because AllItems and the canvas change inside the loop.
            foreach (var connector in connectorsToDelete.ToList())
            {
                if (!AllItems.Contains(connector))
                    continue;

                if (connector.Data == null || connector.Data.Count <= 2)
                    continue;

                string connName = connector.Data[2] ?? "";

                if (string.IsNullOrWhiteSpace(connName))
                    continue;

                // Every canvas element tagged with the connector name is removed: grids are
                // matched on their item's Data[2], and labels, text blocks, borders and text boxes
                // on Tag.
                var gridsToRemove = FlowSheet.Children
                    .OfType<UIElement>()
                    .Where(u => (u is Grid g && g.Tag is DrawingItem i && i.Data[2] == connName) ||
                                (u is Label l && l.Tag?.ToString() == connName) ||
                                (u is TextBlock tb && tb.Tag?.ToString() == connName) ||
                                (u is Border b && b.Tag?.ToString() == connName) ||
                                (u is System.Windows.Controls.TextBox tx && tx.Tag?.ToString() == connName))
                    .ToList();

                foreach (var g in gridsToRemove)
                    FlowSheet.Children.Remove(g);

                // Anchors are collected before the parent references are cleared; the lookup uses
                // only the anchor's own Data[3], so either order finds the same anchors.
                var connectedAnchors = FindAnchorsConnectedToConnector(connName);
                RemoveConnectorRefFromAllParents(connName);

                foreach (var anchor in connectedAnchors)
                    RemoveAnchorOnly(anchor);

                // The item leaves AllItems only after its visuals and references are gone, and
                // before obstacle, label and data-grid cleanup by name.
                AllItems.Remove(connector);

                UnmarkConnectorAsObstacle(connName);
                DelConnectionLabel(connName);
                DelDataGrid(connName, true);

                // Any open window whose tagged item has the same name, compared
                // case-insensitively, is closed so it does not keep editing a deleted item.
                var itemWindow = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.Tag is DrawingItem wi && wi.Data != null && wi.Data.Count > 2 && string.Equals(wi.Data[2], connName, StringComparison.OrdinalIgnoreCase));
                itemWindow?.Close();
            }

            foreach (var grid in shapeGridsToDelete)
            {
                // A shape already gone from AllItems, such as an OPC removed while unpairing, is
                // skipped.
                if (grid.Tag is not DrawingItem anchor || !AllItems.Contains(anchor))
                    continue;

                string anchorName = anchor.Data[2] ?? "";

                // Anchors for the deleted shape are created while the shape is still in AllItems
                // and on the canvas.
                CreateAnchorsForDeletedParent(anchor, deletedConnectorTags);


                FlowSheet.Children.Remove(grid);

                AllItems.Remove(anchor);
                UnmarkShapeAsObstacle(grid);
                DelShapeLabel(anchorName);
                DelDataGrid(anchorName, true);
                // Shapes also lose their pressure data grid, which the connector loop does not
                // touch.
                DelPressureDataGrid(anchorName);

                var itemWindow = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.Tag is DrawingItem wi && wi.Data != null && wi.Data.Count > 2 && string.Equals(wi.Data[2], anchorName, StringComparison.OrdinalIgnoreCase));
                itemWindow?.Close();
            }

            // Topology is refreshed once, after all 2D removals, rather than once per item.
            RefreshOpcTopologyState(true);

            // 3D geometry, saved filter presets and saved route locks are purged by connector name
            // after the 2D side is done.
            foreach (var connector in connectorsToDelete)
            {
                if (connector.Data == null || connector.Data.Count <= 2)
                    continue;

                string connName = connector.Data[2] ?? "";

                if (string.IsNullOrWhiteSpace(connName))
                    continue;

                Win3DRender.RemoveConnector3DGlobal(connName);
                Win3DFilter.RemoveTagFromSavedFilterPresets(connName);
                Win3DRouteLock.RemoveTagFromSavedRouteLocks(connName);
            }

            foreach (var grid in shapeGridsToDelete)
            {
                // Only non-anchor shapes are removed from the 3D view and the filter presets;
                // route locks are cleared only for connectors.
                if (grid.Tag is DrawingItem item && item.Data != null && item.Data.Count > 2 && !IsAnchorItem(item))
                {
                    Win3DRender.RemoveShape3DGlobal(item.Data[2]);
                    Win3DFilter.RemoveTagFromSavedFilterPresets(item.Data[2]);
                }
            }

            foreach (var grid in annotationGridsToDelete)
            {
                // The filter at the top guarantees a string Tag; DeleteAnnotation receives that
                // id.
                string id = grid.Tag as string;
                if (id != null)
                    DeleteAnnotation(id);
            }

            // All three group collections are emptied, so a later call starts from an empty
            // selection.
            groupedAnnotations.Clear();

            groupedGrids.Clear();
            groupedConnectors.Clear();

            WinHelper.MarkDirty("Delete Group Items");

            if (hasAnchorDeletion)
            {
                // Calculation direction and the run button state are recomputed from the reduced
                // AllItems.
                var calc = new LineCalculation();
                calc.SelectConnectorCalculationDirection(AllItems, null);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

                foreach (var masterTag in opcImpactedMasterTags)
                {
                    // A recorded master is recoloured only if it still exists; for example, a
                    // master deleted in this same group is skipped.
                    var changedItem = AllItems.FirstOrDefault(i => i.Data != null && i.Data.Count > 2 && string.Equals(i.Data[2], masterTag, StringComparison.OrdinalIgnoreCase));
                    if (changedItem != null)
                        ChangePipeColor(masterTag);
                }

                // Open workbook views reload from data so they no longer show deleted rows.
                PipeWorkbookView.Active?.PipeworkRefreshFromData();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshFromData();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshFromData();
                RefreshLeftPalette();
                Win3DRender.RefreshItemsThatHadCollisionWithDeletedTags(AllItems, unselectMasterTags);
            }

            // The preview box is reset, which also runs when only annotations were deleted.
            UpdatePreviewBox(null);
        }

        /// <summary>
        /// An anchor records its connector in Data[3] as "i" or "o" plus the connector name,
        /// compared case-insensitively; for connector "L-101", Data[3] values "iL-101" and "OL-101"
        /// both match.
        /// </summary>
        private List<DrawingItem> FindAnchorsConnectedToConnector(string connName)
        {
            string inputConn = "i" + connName;
            string outputConn = "o" + connName;

            return AllItems
                .Where(i => IsAnchorItem(i) && i.Data != null && i.Data.Count > 3)
                .Where(i => string.Equals(i.Data[3], inputConn, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(i.Data[3], outputConn, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Removes one anchor's grids, obstacle marks, AllItems entry, name label and data grid
        /// without a prompt and without any 3D cleanup.
        /// </summary>
        private void RemoveAnchorOnly(DrawingItem anchor)
        {
            if (anchor?.Data == null || anchor.Data.Count <= 2)
                return;

            string anchorName = anchor.Data[2] ?? "";

            // All grids carrying the anchor name are removed, in case more than one exists on the
            // canvas.
            var gridsToRemove = FlowSheet.Children
                .OfType<Grid>()
                .Where(g => g.Tag is DrawingItem item && item.Data != null && item.Data.Count > 2 && item.Data[2] == anchorName)
                .ToList();

            foreach (var g in gridsToRemove)
            {
                FlowSheet.Children.Remove(g);
                UnmarkShapeAsObstacle(g);
            }

            if (AllItems.Contains(anchor))
                AllItems.Remove(anchor);

            DelShapeLabel(anchorName);
            DelDataGrid(anchorName, true);
        }

        /// <summary>
        /// Parents hold connector references as "i" or "o" plus the connector name in fixed slots
        /// starting at Data[3]; matching slots are blanked to "" rather than removed so other slot
        /// indexes do not shift.
        /// </summary>
        private void RemoveConnectorRefFromAllParents(string connName)
        {
            string inputConn = "i" + connName;
            string outputConn = "o" + connName;

            foreach (var item in AllItems.Where(IsConnectorParentItem))
            {
                if (item?.Data == null || item.Data.Count <= 3)
                    continue;

                // An OPC uses only slots 3 and 4, while other parents are scanned from 3 through
                // 22.
                var maxIndex = OffPageConnectionCore.IsOpc(item)
                    ? 4
                    : 22;

                // The bound is also capped by Count, so a short Data list ends the scan early.
                for (int i = 3; i <= maxIndex && i < item.Data.Count; i++)
                {
                    if (string.Equals(item.Data[i], inputConn, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(item.Data[i], outputConn, StringComparison.OrdinalIgnoreCase))
                    {
                        item.Data[i] = "";
                    }
                }
            }
        }

        // -------------------------
        // SHAPE NAME LABEL
        // -------------------------
        public void AddShapeLabel(string shapeName, bool useSavedPosition)
        {
            // The lookup is by exact, case-sensitive match on Data[2]; an unknown name adds
            // nothing.
            var item = AllItems.FirstOrDefault(i => i.Data.Count > 2 && i.Data[2] == shapeName);
            if (item == null)
                return;

            // When RunOnItemOwnerFlowSheet returns true, it has taken this same call as its
            // action, and this invocation ends.
            if (RunOnItemOwnerFlowSheet(item, () => AddShapeLabel(shapeName, useSavedPosition)))
                return;

            if (!IsItemOnActiveFlowSheet(item))
                return;

            // Visibility is read first because a hidden label still needs its default position
            // stored when no saved position is used.
            bool show = IsNameLabelVisible(item);

            // With the label hidden and a saved position requested, any existing label is removed
            // and the stored position and style are left as they are.
            if (!show & useSavedPosition)
            {
                DelShapeLabel(shapeName);
                return;
            }

            // Any existing label is removed first, so repeated calls never stack duplicate text
            // boxes.
            DelShapeLabel(shapeName);

            // The label needs the shape's grid on the active canvas; a missing grid aborts with an
            // error message.
            var gridInList = FlowSheet.Children.OfType<Grid>().FirstOrDefault(g => g.Tag is DrawingItem gi && gi.Data[2] == item.Data[2]);
            if (gridInList == null)
            {
                MessageBox.Show("Not found grid: " + shapeName, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Each style slot from 403 to 408 is filled from the user default in slots 201 to 206
            // only while it is null, so existing per-item styling wins.
            item.Data[403] ??= GlobalProjectData.UserSetItem.Data[201];
            item.Data[404] ??= GlobalProjectData.UserSetItem.Data[202];
            item.Data[405] ??= GlobalProjectData.UserSetItem.Data[203];
            item.Data[406] ??= GlobalProjectData.UserSetItem.Data[204];
            item.Data[407] ??= GlobalProjectData.UserSetItem.Data[205];
            item.Data[408] ??= GlobalProjectData.UserSetItem.Data[206];


            double left = 0, top = 0;
            double rotationAngleDeg = 0;
            bool restored = false;

            if (useSavedPosition)
            {
                // Data[401] holds "left,top" in invariant format, for example "120.50,340.00"; a
                // missing or malformed value falls back to default placement.
                var parts = item.Data[401]?.Split(',');
                if (parts is { Length: 2 } &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top))
                {
                    // restore rotation too
                    _ = double.TryParse(item.Data.ElementAtOrDefault(402), out rotationAngleDeg);
                    restored = true;
                }
            }

            // The default puts the label 20 units right of the shape's left edge and 20 below its
            // bottom; with Data[101] "100,50" and Data[115] "80,40" the label lands at 120,110,
            // and without a size the height is 0, giving 120,70.
            if (!restored)
            {
                // default placement logic
                double gridLeft = 0, gridTop = 0, gridWidth = 0, gridHeight = 0;

                if (item.Data.Count > 101 && !string.IsNullOrWhiteSpace(item.Data[101]))
                {
                    var parts = item.Data[101].Split(',');
                    if (parts is { Length: 2 } &&
                        double.TryParse(parts[0], out gridLeft) &&
                        double.TryParse(parts[1], out gridTop))
                    {
                        if (item.Data.Count > 115 && !string.IsNullOrWhiteSpace(item.Data[115]))
                        {
                            var sizeParts = item.Data[115].Split(',');
                            if (sizeParts is { Length: 2 })
                            {
                                double.TryParse(sizeParts[0], out gridWidth);
                                double.TryParse(sizeParts[1], out gridHeight);
                            }
                        }

                        left = gridLeft + 20;
                        top = gridTop + gridHeight + 20;
                    }
                    else
                    {
                        // A position that does not parse, or no stored position at all, places the
                        // label at 200,200.
                        left = 200;
                        top = 200;
                    }
                }
                else
                {
                    left = 200;
                    top = 200;
                }

                // save initial coordinates/rotation
                item.Data[401] = FormattableString.Invariant($"{left:F2},{top:F2}");
                // Writing the position and rotation even for a hidden label means the next call
                // with a saved position restores them.
                item.Data[402] = "0";   // default rotation = 0
            }

            //if label visible
            if (!show)
                return;

            // A TextBox is used so the name can be edited in place, and its Tag keeps the original
            // name for reverting and for DelShapeLabel; Data[408] must hold a colour string that
            // ColorConverter accepts.
            var label = new System.Windows.Controls.TextBox
            {
                Text = shapeName ?? "",
                FontFamily = new System.Windows.Media.FontFamily(item.Data[403] ?? "Segoe UI"),
                FontSize = double.TryParse(item.Data[404], out var fs) ? fs : 12,
                FontWeight = item.Data[405]?.ToLower() == "true" ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = item.Data[406]?.ToLower() == "true" ? FontStyles.Italic : FontStyles.Normal,
                TextDecorations = item.Data[407]?.ToLower() == "true" ? TextDecorations.Underline : null,
                Foreground = !string.IsNullOrWhiteSpace(item.Data[408])
                    ? new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(item.Data[408]))
                    : System.Windows.Media.Brushes.Black,
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(2),
                Opacity = 1,
                Tag = shapeName,
                RenderTransform = new RotateTransform(rotationAngleDeg),
                RenderTransformOrigin = new Point(0.5, 0.5),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                IsReadOnly = false,
                Focusable = true,
                CaretBrush = System.Windows.Media.Brushes.Black, // caret visible
            };

            // Enter → apply, Escape → revert, then release focus
            label.KeyDown += (s, e) =>
            {
                // The skip flag is set before focus moves so the LostKeyboardFocus handler does
                // not apply the edit a second time, or apply it after Escape has reverted.
                var txt = s as System.Windows.Controls.TextBox;
                if (e.Key == Key.Enter)
                {
                    skipNextLostKeyboardFocus = true;
                    ApplyShapeLabelEdit(txt);
                    FlowSheet.Focus();
                    Keyboard.ClearFocus();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    skipNextLostKeyboardFocus = true;
                    txt.Text = (txt.Tag)?.ToString(); // revert
                    txt.Select(0, 0);
                    FlowSheet.Focus();
                    Keyboard.ClearFocus();
                    e.Handled = true;
                }
            };

            // Clicking outside → apply then close edit mode
            label.LostKeyboardFocus += (s, e) =>
            {
                // The flag is consumed here and reset, so only the focus loss caused by Enter or
                // Escape is ignored.
                if (skipNextLostKeyboardFocus)
                {
                    skipNextLostKeyboardFocus = false;
                    return;
                }

                var txt = s as System.Windows.Controls.TextBox;
                ApplyShapeLabelEdit(txt);
            };

            // The high Z-index keeps the label above the shapes and pipes on the canvas.
            Panel.SetZIndex(label, 8011);
            FlowSheet.Children.Add(label);
            Canvas.SetLeft(label, left);
            Canvas.SetTop(label, top);

            // Drag label handlers
            label.PreviewMouseLeftButtonDown += Label_MouseLeftButtonDown;
            label.PreviewMouseMove += Label_MouseMove;
            label.PreviewMouseLeftButtonUp += Label_MouseLeftButtonUp;

            // The pressure table for this shape is refreshed only when pressure labels are shown
            // and the item is a pressure-table target.
            if (IsPressureLabelVisible() && item != null && IsPressureTableTarget(item))
            {
                RefreshPressureDataGrid(shapeName);
            }
        }

        /// <summary>
        /// Renames a shape from its label text; the trimmed text is compared with the Tag, and
        /// NameUpdateShape performs the rename across AllItems.
        /// </summary>
        private void ApplyShapeLabelEdit(System.Windows.Controls.TextBox txt)
        {
            LogAutoCaller(null, "ApplyShapeLabelEdit");

            if (txt == null) return;

            string newName = (txt.Text ?? "").Trim();
            string oldName = txt.Tag?.ToString();

            // nothing changed?
            if (string.Equals(newName, oldName, StringComparison.Ordinal))
                return;

            bool ok = DrawingItem.NameUpdateShape(AllItems, oldName, newName);

            // When NameUpdateShape reports failure, the label text goes back to the old name so
            // the canvas matches the data.
            if (!ok)
            {
                txt.Text = oldName; // Revert to old name
            }

        }


        /// <summary>
        /// Removes every TextBox on the canvas whose Tag equals the name by ordinal comparison,
        /// whatever it labels, and then resets the preview box.
        /// </summary>
        public void DelShapeLabel(string shapeName)
        {
            var textBoxesToDelete = FlowSheet.Children
            .OfType<System.Windows.Controls.TextBox>()
            .Where(t => string.Equals(t.Tag?.ToString(), shapeName, StringComparison.Ordinal))
            .ToList();

            foreach (var textb in textBoxesToDelete)
                FlowSheet.Children.Remove(textb);

            UpdatePreviewBox(null);
        }
    }
}
