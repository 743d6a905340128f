/*
 * Implements cut and cancel-cut for flowsheet items. CutSelectedShapes first restores any cut
 * still pending, clears every buffer and reads the current selection. It stores two deep clones of
 * each selected shape, connector, waypoint and annotation: one in the _cutBackup* lists for
 * restoring and one in the copied* buffers for pasting. It then blanks the connector references on
 * the parent shapes, creates temporary anchors for connectors that stay on the sheet, and removes
 * the items from the canvas, AllItems and the 3D view. RestoreCutBackup reverses these steps while
 * _cutMode is set and then empties both the backup lists and the clipboard buffers. When the
 * selection involves OPC items, a plan-driven policy also deletes PSEDs and clears master sender
 * links before anything is removed.
 */
using HelixToolkit.Wpf.SharpDX;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using Fluent;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Does nothing unless the current cut was flagged for OPC policy. It backs up the OPC
        /// relations, deletes each planned PSED once, and prunes those PSEDs from the caller's
        /// connector list in place. This keeps the generic cut loops from cloning or removing them
        /// a second time. Last, it clears the remote endpoint and relation on every master sender
        /// whose plan asks to break it.
        /// </summary>
        void ApplyOpcCutPolicyBeforeRemoval(List<DrawingItem> selectedConnectorItems)
        {
            if (!_cutUsesOpcPolicy)
                return;

            // The backup is taken before any deletion so that RestoreOpcCutRelationBackup can
            // later bring back the state from before the cut.
            BackupOpcCutRelationItems();

            // Plans may share a PSED, so the PSEDs are grouped by Id, ignoring case. For example,
            // two plans pointing at "P1" and "p1" produce one entry, and the delete runs only
            // once.
            List<DrawingItem> psedsToDelete = _activeOpcCutPlans
                .Where(plan => plan.DeletePsed && plan.Psed != null)
                .Select(plan => plan.Psed)
                .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            // Blanks the PSEDs' o/i references on their parent shapes and records the old values
            // in _cutParentShapeRefBackup, so a restore can put them back.
            if (psedsToDelete.Count > 0)
                DetachSelectedConnectorsFromParentsForCut(psedsToDelete);

            foreach (DrawingItem psed in psedsToDelete)
            {
                // Skips a PSED that is no longer in AllItems, so a deletion never runs on an item
                // that has already gone.
                if (AllItems.Contains(psed))
                    DeletePsedWithoutConfirmation(psed);
            }

            // Drops the deleted PSEDs from the caller's list, matching by Id and ignoring case, so
            // CutSelectedShapes neither backs them up nor removes them again.
            selectedConnectorItems.RemoveAll(item =>
                item != null &&
                psedsToDelete.Any(psed => string.Equals(psed.Id, item.Id, StringComparison.OrdinalIgnoreCase)));

            foreach (OpcCutPlan plan in _activeOpcCutPlans.Where(plan => plan.BreakMasterSender))
            {
                DrawingItem sender = plan.Master;
                // Skips a plan whose master is null or has already left AllItems.
                if (sender == null || !AllItems.Contains(sender))
                    continue;

                OffPageConnectionCore.ClearMasterRemoteEndpoint(sender);
                OffPageConnectionCore.ClearConnectorRelation(sender);
            }
        }

        /// <summary>
        /// The order of steps matters. Clones are taken before parent references are detached, so
        /// the backups keep the original links while the clipboard clones lose links to connectors
        /// left behind. Items are removed only after the anchors exist. An empty selection, a
        /// failed OPC validation or a selection that yields no clones all return without removing
        /// anything.
        /// </summary>
        void CutSelectedShapes()
        {
            LogAutoCaller(null, nameof(CutSelectedShapes));

            // 🔥 RESET BACKUP DULU (PENTING)
            if (_cutMode)
            {
                // Puts the previous cut's items back on the sheet before its backup lists are
                // cleared below; without this step those items would be lost for good.
                RestoreCutBackup();
            }

            // Every backup, the OPC plans and the policy flag are reset, so nothing from an
            // earlier cut carries into this one.
            _cutBackupShapes.Clear();
            _cutBackupShapeDefs.Clear();
            _cutBackupConnectors.Clear();
            _cutBackupWayPoints.Clear();
            _cutBackupAnnotations.Clear();
            _cutDetachedConnBackup.Clear();
            _cutCreatedAnchors.Clear();
            _cutParentShapeRefBackup.Clear();
            _cutOpcRelationBackup.Clear();
            _activeOpcCutPlans.Clear();
            _cutUsesOpcPolicy = false;

            // Empties the paste clipboard, so it ends up holding only this cut's clones.
            ClearCopiedItemBuffers();

            GetCurrentFlowSheetSelectionTargets(
                out List<Grid> shapeTargets,
                out List<DrawingItem> selectedConnectorItems,
                out List<Grid> annotationTargets);

            if (shapeTargets.Count == 0 &&
                selectedConnectorItems.Count == 0 &&
                annotationTargets.Count == 0)
                return;

            // The OPC plans are built from the raw selection, and HasOpcCutContext then decides
            // whether the OPC policy applies to this cut at all.
            _activeOpcCutPlans.AddRange(BuildOpcCutPlans(shapeTargets, selectedConnectorItems));
            _cutUsesOpcPolicy = HasOpcCutContext(shapeTargets, selectedConnectorItems, _activeOpcCutPlans);
            // A failed validation shows its message and returns with the plans cleared. _cutMode
            // is still false at this point, and the sheet has not been changed.
            if (_cutUsesOpcPolicy &&
                !ValidateOpcCutSelection(shapeTargets, selectedConnectorItems, out string opcCutValidationMessage))
            {
                MessageBox.Show(
                    opcCutValidationMessage,
                    "Cut OPC Items",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                _activeOpcCutPlans.Clear();
                _cutUsesOpcPolicy = false;
                return;
            }

            // Cut mode is set before the removals, so a later cut or cancel calls RestoreCutBackup
            // for this cut.
            _cutMode = true;
            // Runs before the cloning loops so that deleted PSEDs are already gone from
            // selectedConnectorItems.
            if (_cutUsesOpcPolicy)
                ApplyOpcCutPolicyBeforeRemoval(selectedConnectorItems);

            // Ids of the selected non-OPC connectors, compared ignoring case. They decide which
            // o/i shape references survive in the clipboard and which connectors need anchors.
            HashSet<string> selectedConnNames =
                selectedConnectorItems
                    .Where(item => item != null && !OffPageConnectionCore.IsOpc(item))
                    .Select(item => item.Id)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (Grid shapeTarget in shapeTargets)
            {
                if (shapeTarget.Tag is DrawingItem item &&
                    TryResolveShapeDefinition(item, out ShapeDefinition def, out _))
                {
                    DeepCloneShape_KeepId(item);

                    // The backup clone keeps its references intact. Its definition is added at the
                    // same index in _cutBackupShapeDefs, because RestoreCutBackup pairs the two
                    // lists by position.
                    _cutBackupShapes.Add(DeepCloneShape_KeepId(item));
                    _cutBackupShapeDefs.Add(def);

                    // A separate clone for the clipboard, so blanking its references does not
                    // change the backup copy.
                    DrawingItem shapeClone = DeepCloneShape_KeepId(item);
                    DetachShapeRefsForCutClipboard(shapeClone, selectedConnNames);

                    copiedShapes.Add(shapeClone);
                    copiedShapeDefs.Add(def);
                }
            }

            foreach (DrawingItem conn in selectedConnectorItems)
            {
                if (conn == null)
                    continue;

                // Two independent clones are made: one is restored on cancel and the other is
                // pasted.
                _cutBackupConnectors.Add(DeepCloneConnector_KeepId(conn));
                copiedConnectors.Add(DeepCloneConnector_KeepId(conn));
            }

            // Fills copiedWayPoints from the waypoints of the selected connectors; each of them is
            // then snapshotted into the backup list.
            CopyWayPointsOfSelectedConnectors(selectedConnectorItems);

            foreach (DrawingItem wp in copiedWayPoints)
            {
                _cutBackupWayPoints.Add(CloneDrawingItemState(wp));
            }
            // Runs after all the cloning, so the clones still hold the parent links that this call
            // blanks on the live parent shapes.
            DetachSelectedConnectorsFromParentsForCut(selectedConnectorItems);

            foreach (Grid annoTarget in annotationTargets)
            {
                // Annotation grids carry their annotation id as a string Tag; a grid without one
                // is skipped.
                string annoId = annoTarget.Tag as string;
                if (string.IsNullOrWhiteSpace(annoId))
                    continue;

                var srcAnno = AllItems.FirstOrDefault(i => string.Equals(i.Id, annoId, StringComparison.OrdinalIgnoreCase));
                if (srcAnno == null)
                    continue;

                var backupClone = DeepCloneAnnotation_KeepId(srcAnno);
                // Clones are added to both lists only when the backup clone exists, so the backup
                // and the clipboard stay matched.
                if (backupClone != null)
                {
                    _cutBackupAnnotations.Add(backupClone);
                    copiedAnnotations.Add(DeepCloneAnnotation_KeepId(srcAnno));
                }
            }

            // If nothing could be cloned, cut mode is dropped and nothing is removed from the
            // sheet.
            if (copiedShapes.Count == 0 &&
                copiedConnectors.Count == 0 &&
                copiedWayPoints.Count == 0 &&
                copiedAnnotations.Count == 0)
            {
                _cutMode = false;
                return;
            }

            // For each shape being removed, this saves the fields of every connector that stays
            // behind and creates anchors so those connectors keep an endpoint.
            CreateAnchorsForCutDeletedParents(shapeTargets, selectedConnNames);
            // Redraws the 2D path and the 3D model of the connectors that were rewired to anchors.
            RefreshDetachedConnectors3DForCut();

            foreach (Grid shapeTarget in shapeTargets)
            {
                if (shapeTarget.Tag is not DrawingItem item)
                    continue;

                // Every per-shape artifact is keyed by the name in Data[2]: the label, both data
                // grids, the obstacle mark, the canvas element, the model entry, the 3D shape and
                // the saved filter tag.
                DelShapeLabel(item.Data[2]);
                DelDataGrid(item.Data[2]);
                DelPressureDataGrid(item.Data[2]);
                UnmarkShapeAsObstacle(shapeTarget);
                FlowSheet.Children.Remove(shapeTarget);

                AllItems.Remove(item);
                Win3DRender.RemoveShape3DGlobal(item.Data[2]);
                Win3DFilter.RemoveTagFromSavedFilterPresets(item.Data[2]);
            }

            foreach (DrawingItem conn in selectedConnectorItems)
            {
                if (conn == null)
                    continue;

                DelConnectionLabel(conn.Data[2]);
                DelDataGrid(conn.Data[2]);

                // Collects into a list every canvas element tied to this connector, whether the
                // item itself is the Tag or a string tag begins with CON or SIG. The list is built
                // first because removing from Children while enumerating it would throw.
                foreach (FrameworkElement child in FlowSheet.Children.OfType<FrameworkElement>()
                    .Where(ch => ReferenceEquals(ch.Tag, conn) || Equals(ch.Tag, $"CON{conn.Data[2]}") || Equals(ch.Tag, $"SIG{conn.Data[2]}")||
                    Equals(ch.Tag, $"CON{conn.Data[0]}") || Equals(ch.Tag, $"SIG{conn.Data[386]}"))
                    .ToList())
                {
                    FlowSheet.Children.Remove(child);
                }

                AllItems.Remove(conn);
                Win3DRender.RemoveConnector3DGlobal(conn.Data[2]);
                Win3DFilter.RemoveTagFromSavedFilterPresets(conn.Data[2]);
                Win3DRouteLock.RemoveTagFromSavedRouteLocks(conn.Data[2]);
            }

            // Waypoints are removed from AllItems by Id match. Their 3D shape and filter tag are
            // removed only when Data[2] exists and is not blank.
            foreach (DrawingItem backupWayPoint in _cutBackupWayPoints)
            {
                DrawingItem removeW = AllItems.FirstOrDefault(i => string.Equals(i.Id, backupWayPoint.Id, StringComparison.OrdinalIgnoreCase));
                if (removeW != null)
                    AllItems.Remove(removeW);

                if (backupWayPoint.Data.Count > 2 && !string.IsNullOrWhiteSpace(backupWayPoint.Data[2]))
                {
                    Win3DRender.RemoveShape3DGlobal(backupWayPoint.Data[2]);
                    Win3DFilter.RemoveTagFromSavedFilterPresets(backupWayPoint.Data[2]);
                }
            }

            // Annotations are deleted through their id Tag, after their clones were taken above.
            foreach (Grid annoTarget in annotationTargets)
            {
                string annoId = annoTarget.Tag as string;
                if (!string.IsNullOrWhiteSpace(annoId))
                    DeleteAnnotation(annoId);
            }

            // Clears the grouping and selection state so that nothing still refers to the removed
            // elements.
            groupedGrids.Clear();
            groupedConnectors.Clear();
            groupedAnnotations.Clear();
            selectedElement = null;
            selectedConnector = null;
            _selectedBorderAnno = null;
            _selectedLineGridAnno = null;
            WinHelper.MarkDirty("Cut (pending paste)");
        }

        /// <summary>
        /// Reference slots run from 3 to 4 for OPC shapes and from 3 to 22 otherwise. A value such
        /// as "oC1" or "iC1" names connector "C1" once the first character is dropped. If that
        /// connector is not being cut, or the set is null, the slot on the clone is blanked.
        /// Example: with selectedConnNames {C1}, "oC1" is kept and "iC2" becomes "". Values that do
        /// not start with a lowercase o or i are left alone.
        /// </summary>
        void DetachShapeRefsForCutClipboard(DrawingItem shapeClone, HashSet<string> selectedConnNames)
        {
            // A null clone, or a clone with null Data, is left unchanged.
            if (shapeClone?.Data == null)
                return;

            int maxRefIndex = OffPageConnectionCore.IsOpc(shapeClone)
                ? 4
                : 22;

            for (int i = 3; i <= maxRefIndex; i++)
            {
                string value = shapeClone.Data[i] ?? "";
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                // Hanya sentuh format o<CONN> / i<CONN>
                if (!value.StartsWith("o") && !value.StartsWith("i"))
                    continue;

                string connName = value.Substring(1);
                if (string.IsNullOrWhiteSpace(connName))
                    continue;

                // Kalau CONN itu TIDAK ikut dipotong, lepas ref di clipboard
                if (selectedConnNames == null || !selectedConnNames.Contains(connName))
                    shapeClone.Data[i] = "";
            }
        }

        /// <summary>
        /// For each connector, the names read into src and dst are deduplicated, and each names a
        /// parent item found through IsConnectorParentItem plus a Data[2] match. Any slot on that
        /// parent equal to "o" or "i" plus the connector name is blanked, ignoring case. The old
        /// value is recorded in _cutParentShapeRefBackup under the parent's Data[0], and only the
        /// first value seen for each slot is kept.
        /// </summary>
        void DetachSelectedConnectorsFromParentsForCut(List<DrawingItem> selectedConnectorItems)
        {
            if (selectedConnectorItems == null || selectedConnectorItems.Count == 0)
                return;

            foreach (DrawingItem conn in selectedConnectorItems)
            {
                // A connector with 392 or fewer entries has no src or dst fields to read and is
                // skipped.
                if (conn?.Data == null || conn.Data.Count <= 392)
                    continue;

                string connName = conn.Data[2] ?? "";
                if (string.IsNullOrWhiteSpace(connName))
                    continue;

                string src = conn.Data[391] ?? "";
                string dst = conn.Data[392] ?? "";

                // Distinct ensures that a connector whose two ends name the same parent is
                // processed only once.
                var parentNames = new[] { src, dst }
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (string parentName in parentNames)
                {
                    DrawingItem parent =
                        AllItems.FirstOrDefault(x =>
                            IsConnectorParentItem(x) &&
                            string.Equals(x.Data[2], parentName, StringComparison.OrdinalIgnoreCase));

                    if (parent?.Data == null)
                        continue;

                    string parentId = parent.Data[0] ?? "";
                    if (string.IsNullOrWhiteSpace(parentId))
                        continue;

                    bool parentChanged = false;

                    int maxIndex = OffPageConnectionCore.IsOpc(parent)
                        ? 4
                        : 22;

                    // The extra Count bound stops a parent with a short Data list from being
                    // indexed past its end.
                    for (int i = 3; i <= maxIndex && i < parent.Data.Count; i++)
                    {
                        string v = parent.Data[i] ?? "";

                        if (!string.Equals(v, "o" + connName, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(v, "i" + connName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (!_cutParentShapeRefBackup.TryGetValue(parentId, out var backupRows))
                        {
                            backupRows = new List<(int Index, string Value)>();
                            _cutParentShapeRefBackup[parentId] = backupRows;
                        }

                        if (!backupRows.Any(x => x.Item1 == i))
                            backupRows.Add((i, v));

                        parent.Data[i] = "";
                        parentChanged = true;
                    }

                    // The grid and any anchor UI are refreshed only when at least one slot was
                    // actually blanked.
                    if (parentChanged)
                    {
                        RefreshDataGrid(parent.Data[2]);

                        if (IsAnchorItem(parent))
                            AddOrUpdateAnchorUI(parent, false);
                    }
                }
            }
        }

        /// <summary>
        /// Redraws each connector saved in _cutDetachedConnBackup, matched by Data[0]; a connector
        /// no longer in AllItems is skipped. The keys are copied with ToList before the loop.
        /// </summary>
        void RefreshDetachedConnectors3DForCut()
        {
            foreach (string connId in _cutDetachedConnBackup.Keys.ToList())
            {
                DrawingItem conn =
                    AllItems.FirstOrDefault(x =>
                        x?.Data != null &&
                        x.Data.Count > 2 &&
                        x.Data[0] == connId);

                if (conn == null)
                    continue;

                DrawConnectorPath(conn.Data[2]);
                Win3DRender.RefreshConnector3D(AllItems, conn);
            }
        }

        /// <summary>
        /// For each shape being cut, finds its o/i references to connectors that are not being cut.
        /// For each such connector it snapshots eight fields, once per connector Id. It then calls
        /// CreateAnchorsForDeletedParent and records the anchors it returns, so RestoreCutBackup
        /// can delete them and write the snapshot back.
        /// </summary>
        void CreateAnchorsForCutDeletedParents(
            List<Grid> shapeTargets,
            HashSet<string> selectedConnNames)
        {
            // defensive: if shapeTargets null, nothing to do
            if (shapeTargets == null)
                return;

            foreach (Grid shapeTarget in shapeTargets)
            {
                if (shapeTarget?.Tag is not DrawingItem parentItem)
                    continue;

                int maxIndex = OffPageConnectionCore.IsOpc(parentItem) ? 4 : 22;

                for (int i = 3; i <= maxIndex; i++)
                {
                    string raw = parentItem.Data[i] ?? "";

                    if (string.IsNullOrWhiteSpace(raw))
                        continue;

                    if (!raw.StartsWith("o") && !raw.StartsWith("i"))
                        continue;

                    string connName = raw.Substring(1);
                    if (string.IsNullOrWhiteSpace(connName))
                        continue;

                    if (selectedConnNames != null && selectedConnNames.Contains(connName))
                        continue;

                    // Only items whose Data[0] starts with CON, ignoring case, and that have more
                    // than 394 entries qualify; they are then matched by name in Data[2].
                    DrawingItem conn =
                        AllItems.FirstOrDefault(x =>
                            x?.Data != null &&
                            x.Data.Count > 394 &&
                            x.Data[0]?.StartsWith("CON", StringComparison.OrdinalIgnoreCase) == true &&
                            string.Equals(x.Data[2], connName, StringComparison.OrdinalIgnoreCase));

                    if (conn == null)
                        continue;

                    {
                        string connId = conn.Data[0];

                        // no duplicate stores
                        if (_cutDetachedConnBackup.ContainsKey(connId))
                            continue;

                        // The tuple has eight values, so C# stores the eighth in Rest; the restore
                        // therefore reads it as saved.Rest.Item1.
                        _cutDetachedConnBackup[connId] =
                            (
                                conn.Data[381] ?? "",
                                conn.Data[382] ?? "",
                                conn.Data[383] ?? "",
                                conn.Data[384] ?? "",
                                conn.Data[391] ?? "",
                                conn.Data[392] ?? "",
                                conn.Data[393] ?? "",
                                conn.Data[394] ?? ""
                            );
                    }
                }

                // create anchors for this deleted parent
                var createdAnchors = CreateAnchorsForDeletedParent(parentItem, selectedConnNames);
                if (createdAnchors != null && createdAnchors.Count > 0)
                {
                    // register created anchors to backup list
                    _cutCreatedAnchors.AddRange(createdAnchors);
                }
            }
        }

        /// <summary>
        /// Shapes are restored first so that connectors, parent references and anchors can find
        /// their endpoints. Then come waypoints, connectors, the saved connector fields, OPC
        /// relations, parent references, sheet-link sync, deletion of temporary anchors, the
        /// recalculation and the annotations. At the end every backup and clipboard buffer is
        /// cleared, so a cancelled cut cannot be pasted afterwards.
        /// </summary>
        void RestoreCutBackup()
        {
            if (!_cutMode)
                return;

            // With no backed-up items, the method only leaves cut mode.
            if (_cutBackupShapes.Count == 0 &&
                _cutBackupConnectors.Count == 0 &&
                _cutBackupWayPoints.Count == 0 &&
                _cutBackupAnnotations.Count == 0)
            {
                _cutMode = false;
                return;
            }

            // ----------------------------------------------------------
            // 1) kembalikan shape
            //    - jika parent tidak muncul di active sheet, jangan injek UI
            //    - simpan item ke AllItems dan insert ke HandoverSheet yang benar
            // ----------------------------------------------------------
            for (int i = 0; i < _cutBackupShapes.Count; i++)
            {
                // Shapes and definitions are paired by index, in the same order CutSelectedShapes
                // added them.
                DrawingItem item = _cutBackupShapes[i];
                ShapeDefinition def = _cutBackupShapeDefs[i];

                // Items whose Data[0] is already present are skipped, so a restore never
                // duplicates them.
                bool exists = AllItems.Any(x => x.Data[0] == item.Data[0]);
                if (exists)
                    continue;

                // item belongs to inactive sheet -> do not create UI now
                if (!IsItemOnActiveFlowSheet(item))
                {
                    // A shape that belongs to a sheet other than the active one gets back only its
                    // model entry, its owner-sheet refresh and, unless it is an anchor, its 3D
                    // shape and filter tag; no UI is built for it.
                    AllItems.Add(item);
                    RefreshItemOnOwnerFlowSheet(item);

                    if (!IsAnchorItem(item))
                    {
                        Win3DFilter.AddTagToSavedFilterPresets(item.Data[2]);
                        Win3DRender.RefreshShape3D(AllItems, item);
                    }
                    continue;
                }

                // normal path for currently visible sheet
                Grid g = AddOrUpdateShapeUI(item, def, true);
                // If AddOrUpdateShapeUI returns null, the label, obstacle mark and grids are
                // skipped.
                if (g != null)
                {
                    g.Opacity = 1;
                    MarkShapeAsObstacle(g);
                    AddShapeLabel(item.Data[2], true);
                    RefreshDataGrid(item.Data[2]);   // sekarang aman: ID_DRAW sudah ada
                    RefreshPressureDataGrid(item.Data[2]);
                }
            }

            // ----------------------------------------------------------
            // 2) kembalikan waypoint
            //    PENTING: restore state lengkap, bukan railroad biasa saja
            // ----------------------------------------------------------
            foreach (DrawingItem backupWayPoint in _cutBackupWayPoints)
            {
                // Each missing waypoint is restored from a fresh clone of its backup, matched by
                // Id and ignoring case.
                bool exists = AllItems.Any(item => string.Equals(item.Id, backupWayPoint.Id, StringComparison.OrdinalIgnoreCase));
                if (exists)
                    continue;

                DrawingItem restoredWayPoint = CloneDrawingItemState(backupWayPoint);
                AllItems.Add(restoredWayPoint);

                if (restoredWayPoint.Data.Count > 2 && !string.IsNullOrWhiteSpace(restoredWayPoint.Data[2]))
                {
                    Win3DFilter.AddTagToSavedFilterPresets(restoredWayPoint.Data[2]);
                }
            }

            // ----------------------------------------------------------
            // 3) kembalikan connector
            // ----------------------------------------------------------
            foreach (DrawingItem conn in _cutBackupConnectors)
            {
                // Each connector is added back and its path, label and grid are rebuilt; a 3D
                // model is refreshed only for connectors that are not PSEDs.
                bool exists = AllItems.Any(x => x.Data[0] == conn.Data[0]);
                if (exists)
                    continue;

                AllItems.Add(conn);
                DrawConnectorPath(conn.Data[2]);
                AddConnectionLabel(conn.Data[2]);
                RefreshDataGrid(conn.Data[2]);

                if (!OffPageConnectionCore.IsPsed(conn))
                    Win3DRender.RefreshConnector3D(AllItems, conn);
            }

            // ----------------------------------------------------------
            // 4) restore data connector yang sempat di-cut
            // ----------------------------------------------------------
            foreach (var kv in _cutDetachedConnBackup)
            {
                string connId = kv.Key;
                var saved = kv.Value;

                // Connectors that stayed on the sheet get their eight saved fields back, which
                // undoes the anchor rewiring, and are then redrawn. Only items with more than 394
                // entries qualify.
                DrawingItem conn =
                    AllItems.FirstOrDefault(x =>
                        x.Data != null &&
                        x.Data.Count > 394 &&
                        x.Data[0] == connId);

                if (conn == null)
                    continue;

                conn.Data[381] = saved.Item1;
                conn.Data[382] = saved.Item2;
                conn.Data[383] = saved.Item3;
                conn.Data[384] = saved.Item4;
                conn.Data[391] = saved.Item5;
                conn.Data[392] = saved.Item6;
                conn.Data[393] = saved.Item7;
                conn.Data[394] = saved.Rest.Item1;

                DrawConnectorPath(conn.Data[2]);
                Win3DRender.RefreshConnector3D(AllItems, conn);
            }

            // OPC relations are restored before the parent references and before the sheet links
            // are synced and redrawn.
            RestoreOpcCutRelationBackup();

            // ----------------------------------------------------------
            // 4b) restore parent shape ref (o### / i###)
            // ----------------------------------------------------------
            RestoreCutParentShapeRefs();
            SyncOpcSheetLinkInfo(true);
            RefreshOpcCutRelationBackupVisuals();

            // ----------------------------------------------------------
            // 5) hapus anchor sementara yang dibuat saat cut
            // ----------------------------------------------------------
            foreach (DrawingItem anchorItem in _cutCreatedAnchors.ToList())
            {
                // The temporary anchors are deleted by their Data[2] name only after the
                // connectors point back at their original parents. The loop walks over a copy of
                // the list.
                if (anchorItem?.Data == null || anchorItem.Data.Count <= 2)
                    continue;

                DeleteAnchorByName(anchorItem.Data[2]);
            }

            // Connectivity has changed, so the calculation direction and the run button state are
            // recomputed over AllItems.
            new LineCalculation().SelectConnectorCalculationDirection(AllItems);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            _cutCreatedAnchors.Clear();
            _cutDetachedConnBackup.Clear();
            // ----------------------------------------------------------
            // 6) kembalikan annotation data dulu
            // ----------------------------------------------------------
            foreach (DrawingItem anno in _cutBackupAnnotations)
            {
                // Annotations are added back by Data[0] when missing, and the annotation UI is
                // then rebuilt from data in every flowsheet context.
                bool exists = AllItems.Any(x => x.Data[0] == anno.Data[0]);
                if (!exists)
                    AllItems.Add(anno);
            }

            RunOnAllFlowSheetContexts(RebuildAllAnnotationsFromData);

            // Clears cut mode, all backups, the clipboard buffers, the name map and the OPC state.
            _cutMode = false;
            _cutBackupShapes.Clear();
            _cutBackupShapeDefs.Clear();
            _cutBackupConnectors.Clear();
            _cutBackupWayPoints.Clear();
            _cutBackupAnnotations.Clear();
            _cutDetachedConnBackup.Clear();

            copiedShapes.Clear();
            copiedShapeDefs.Clear();
            copiedConnectors.Clear();
            copiedWayPoints.Clear();
            copiedAnnotations.Clear();
            copiedNameMap.Clear();
            _cutOpcRelationBackup.Clear();
            _activeOpcCutPlans.Clear();
            _cutUsesOpcPolicy = false;

            WinHelper.MarkDirty("Cut canceled by ESC (restored)");
        }

        /// <summary>
        /// Writes each saved (index, value) back into the parent whose Data[0] matches, ignoring
        /// case, and which has more than 22 entries. Out-of-range indexes are skipped. The backup
        /// is cleared afterwards, so a second call does nothing.
        /// </summary>
        void RestoreCutParentShapeRefs()
        {
            foreach (var kv in _cutParentShapeRefBackup)
            {
                string parentId = kv.Key;
                var rows = kv.Value;

                DrawingItem parent =
                    AllItems.FirstOrDefault(x =>
                        x?.Data != null &&
                        x.Data.Count > 22 &&
                        string.Equals(x.Data[0], parentId, StringComparison.OrdinalIgnoreCase));

                if (parent == null)
                    continue;

                foreach (var row in rows)
                {
                    if (row.Item1 >= 0 && row.Item1 < parent.Data.Count)
                        parent.Data[row.Item1] = row.Item2;
                }

                RefreshDataGrid(parent.Data[2]);
                if (IsAnchorItem(parent))
                    AddOrUpdateAnchorUI(parent, false);
            }

            _cutParentShapeRefBackup.Clear();
        }

        /// <summary>
        /// Collects every non-blank Data[2] name, ignoring case. The base tag is returned if it is
        /// free; otherwise the first free "-n" suffix counting from 1 is used. Example: with
        /// "P-101" and "P-101-1" taken, the result is "P-101-2". "p-101" also counts as taken.
        /// </summary>
        string GenerateUniqueTag(string baseTag)
        {
            HashSet<string> usedNames = new HashSet<string>(
                AllItems
                    .Where(i => i?.Data != null && i.Data.Count > 2)
                    .Select(i => i.Data[2])
                    .Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.OrdinalIgnoreCase);

            if (!usedNames.Contains(baseTag))
                return baseTag;

            int suffix = 1;
            string check_tag = $"{baseTag}-{suffix}";

            while (usedNames.Contains(check_tag))
            {
                suffix++;
                check_tag = $"{baseTag}-{suffix}";
            }

            return check_tag;
        }

        /// <summary>
        /// Numbering starts at 100 and counts up past names already reserved;
        /// the chosen name is added to reservedNames so repeated calls in one paste never return
        /// the same tag.
        /// </summary>
        string GetNextPasteAnchorTag(HashSet<string> reservedNames)
        {
            int next = 100;
            string candidate = $"ANC-{next}";

            // Example: with {ANC-100, ANC-101} reserved, the loop stops at ANC-102.
            while (reservedNames.Contains(candidate))
            {
                next++;
                candidate = $"ANC-{next}";
            }

            reservedNames.Add(candidate);
            return candidate;
        }
    }
}
