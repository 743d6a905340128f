/*
 * Builds a half-transparent paste preview from the copied shapes, connectors, waypoints and
 * annotations, and commits it later. StartPastePreview clones each copied item. In cut mode the
 * clones keep their ids and tags; otherwise they get new ids and unique tags. It then moves every
 * stored coordinate by the offset from the first copied item's origin to the grid-snapped mouse
 * position. It rewires connector ends, waypoint parents and shape connection slots through
 * copiedNameMap, and ghost-draws the results into shared preview collections and position maps.
 * FinalizePaste runs FinalizePasteCore under a busy popup and blocks reentry; on failure it
 * cancels the preview or rolls back. FinalizeOpcCutRelationsAfterPaste rebuilds off-page connector
 * pairings from the active cut plans.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Shapes are cloned before connectors so that copiedNameMap already holds every shape tag
        /// when connector ends are remapped. Connectors come before waypoints because waypoints
        /// look up their parent pipe among the cloned connectors.
        /// </summary>
        public void StartPastePreview()
        {
            LogAutoCaller();
            // With nothing copied, the method returns before clearing anything, so an earlier
            // preview stays as it was and isPastePreviewing is not set here.
            if (copiedShapes.Count == 0
                && copiedConnectors.Count == 0
                && copiedWayPoints.Count == 0
                && copiedAnnotations.Count == 0)
                return;

            // clear any prior preview
            previewPasteGrids.Clear();
            previewPasteConnectors.Clear();
            previewPasteWayPoints.Clear();
            previewPasteAnnotations.Clear();
            // Stale grid positions and old-to-new tag pairs from an earlier paste would otherwise
            // mix into this one.
            groupOriginalPositions.Clear();
            copiedNameMap.Clear();

            // Starts as the set of tags already in use (Data[2]), compared case-insensitively;
            // items with null Data or fewer than three entries are skipped. Every new tag is added
            // as it is created, and the set is passed on when anchors are made for missing
            // parents.
            var pastedTags = new HashSet<string>(
                AllItems
                    .Where(item =>
                        item?.Data != null
                        && item.Data.Count > 2
                        && !string.IsNullOrWhiteSpace(item.Data[2]))
                    .Select(item => item.Data[2]),
                StringComparer.OrdinalIgnoreCase);

            // The mouse position is kept in groupMoveStart as well as being used as the snap
            // target below.
            groupMoveStart = Mouse.GetPosition(FlowSheet);

            // The origin comes from the first shape's Data[101], else the first annotation's
            // Data[5], else the first connector's endpoint. If parsing fails it stays at 0,0, so
            // delta becomes the snapped mouse position itself.
            double originX = 0, originY = 0;
            if (copiedShapes.Count > 0)
            {
                var po = copiedShapes[0].Data[101]?.Split(',');
                if (po?.Length == 2 &&
                    double.TryParse(po[0], NumberStyles.Float, CultureInfo.InvariantCulture, out originX) &&
                    double.TryParse(po[1], NumberStyles.Float, CultureInfo.InvariantCulture, out originY))
                { /* loaded */ }
            }
            else if (copiedAnnotations.Count > 0)
            {
                // Unlike the shape branch, these values are parsed with the current culture's
                // default number format.
                var po = copiedAnnotations[0].Data.ElementAtOrDefault(5)?.Split(',');
                if (po?.Length == 2 &&
                    double.TryParse(po[0], out originX) &&
                    double.TryParse(po[1], out originY))
                { /* loaded */ }
            }
            else if (copiedConnectors.Count > 0)
            {
                var firstConnector = copiedConnectors[0];
                var origin = GetConnectorEndpointPointForPaste(firstConnector, true);
                originX = origin.X;
                originY = origin.Y;
            }

            // snap mouse
            double snappedX = Math.Round(groupMoveStart.X / gridSize) * gridSize;
            double snappedY = Math.Round(groupMoveStart.Y / gridSize) * gridSize;
            Point delta = new Point(snappedX - originX, snappedY - originY);

            // Pairs each clone with its shape definition. Anchors created for missing connector
            // parents are added with a null definition, and the ghost-draw loop draws anchors
            // without needing one.
            var pastedShapeDefs = new List<(DrawingItem Item, ShapeDefinition Definition)>();
            // Maps source ids to new ids in copy mode only; it is used to find the new parent pipe
            // of each waypoint and to remap OPC relations.
            var pastedIdMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // copiedShapes and copiedShapeDefs are read by the same index, so they must have the
            // same order and at least as many definitions as shapes.
            for (int i = 0; i < copiedShapes.Count; i++)
            {
                var src = copiedShapes[i];
                var def = copiedShapeDefs[i];

                var item = _cutMode
                ? DeepCloneShape_KeepId(src)
                : DeepCloneShape(src);
                AssignItemToActiveFlowSheet(item);

                bool isAnchorSource = IsAnchorItem(src);
                string oldTag = src.Data[2];
                if (!_cutMode)
                {
                    string newTag = GenerateUniqueTag(oldTag);
                    string sourceId = GetCopySourceId(src);
                    // The id is a prefix plus the first 8 hex digits of a new GUID: ANC_ for
                    // anchors, SHP_ for other shapes.
                    string newId = isAnchorSource ? "ANC_" + Guid.NewGuid().ToString("N").Substring(0, 8) : "SHP_" + Guid.NewGuid().ToString("N").Substring(0, 8);

                    item.Id = newId;
                    item.Data[0] = newId;
                    item.Data[2] = newTag;

                    // Both the recorded copy-source id and the source's own Id point to the clone,
                    // so a lookup by either one finds it.
                    if (!string.IsNullOrWhiteSpace(sourceId))
                        pastedIdMap[sourceId] = newId;

                    if (!string.IsNullOrWhiteSpace(src.Id))
                        pastedIdMap[src.Id] = newId;

                    copiedNameMap[oldTag] = newTag;
                    pastedTags.Add(newTag);
                }
                else
                {
                    // In cut mode the map pairs each tag with the clone's own tag, so later
                    // lookups work the same way in both modes.
                    copiedNameMap[oldTag] = item.Data[2];
                    pastedTags.Add(item.Data[2]);
                }

                // offset data[101]
                var p0 = item.Data[101]?.Split(',');
                // Values that are not in "x,y" form are left untouched. Rewritten values have two
                // decimals, e.g. "50,40" with delta (70,50) becomes "120.00,90.00".
                if (p0?.Length == 2 &&
                    double.TryParse(p0[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var px) &&
                    double.TryParse(p0[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var py))
                {
                    item.Data[101] = string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2}", px + delta.X, py + delta.Y);
                }

                // offset data[111]
                var p1 = item.Data[111]?.Split(',');
                if (p1?.Length == 2 &&
                    double.TryParse(p1[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var qx) &&
                    double.TryParse(p1[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var qy))
                {
                    item.Data[111] = string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2}", qx + delta.X, qy + delta.Y);
                }

                // Slots 23 through 42 hold further point strings that move with the shape; blank
                // or malformed slots are skipped.
                for (int dataIndex = 23; dataIndex <= 42; dataIndex++)
                {
                    var pointStr = item.Data[dataIndex];
                    if (string.IsNullOrWhiteSpace(pointStr))
                        continue;

                    var pair = pointStr.Split(',');
                    if (pair.Length == 2 &&
                        double.TryParse(pair[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var pointX) &&
                        double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pointY))
                    {
                        item.Data[dataIndex] = string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2}", pointX + delta.X, pointY + delta.Y);
                    }
                }

                pastedShapeDefs.Add((item, def));

                // reset continuity flags
                item.Data[401] = "";
                item.Data[402] = "";
                item.Data[411] = "";
                item.Data[412] = "";
            }

            // --- CLONE CONNECTORS ---
            foreach (var srcConn in copiedConnectors)
            {
                var itemConn = _cutMode
                ? DeepCloneConnector_KeepId(srcConn)
                : DeepCloneConnector(srcConn);
                AssignItemToActiveFlowSheet(itemConn);

                string oldTag = srcConn.Data[2];
                if (!_cutMode)
                {
                    string newTag = GenerateUniqueTag(oldTag);
                    string sourceId = GetCopySourceId(srcConn);
                    // Connector clones use the CON_ prefix with the same 8-hex-digit GUID form.
                    string newId = "CON_" + Guid.NewGuid().ToString("N").Substring(0, 8);

                    itemConn.Id = newId;
                    itemConn.Data[0] = newId;
                    itemConn.Data[2] = newTag;

                    if (!string.IsNullOrWhiteSpace(sourceId))
                        pastedIdMap[sourceId] = newId;

                    if (!string.IsNullOrWhiteSpace(srcConn.Id))
                        pastedIdMap[srcConn.Id] = newId;

                    copiedNameMap[oldTag] = newTag;
                    pastedTags.Add(newTag);
                }
                else
                {
                    copiedNameMap[oldTag] = itemConn.Data[2];
                    pastedTags.Add(itemConn.Data[2]);
                }

                // remap start/end
                if (copiedNameMap.TryGetValue(srcConn.Data[391], out var newStart))
                {
                    SetPasteConnectorParent(itemConn, true, newStart);
                }
                else
                {
                    var anchor = CreatePasteAnchorForMissingParent(srcConn, itemConn, true, delta, pastedTags);
                    pastedShapeDefs.Add((anchor, null));
                }

                // The same rule applies to the end parent tag in Data[392].
                if (copiedNameMap.TryGetValue(srcConn.Data[392], out var newEnd))
                {
                    SetPasteConnectorParent(itemConn, false, newEnd);
                }
                else
                {
                    var anchor = CreatePasteAnchorForMissingParent(srcConn, itemConn, false, delta, pastedTags);
                    pastedShapeDefs.Add((anchor, null));
                }

                // clear continuity for connectors too
                if (OffPageConnectionCore.IsPsed(itemConn))
                {
                    itemConn.Data[381] = "<empty>";
                    itemConn.Data[382] = "<empty>";
                    itemConn.Data[383] = "<empty>";
                    itemConn.Data[384] = "<empty>";
                }

                itemConn.Data[401] = "";
                itemConn.Data[402] = "";
                itemConn.Data[411] = "";
                itemConn.Data[412] = "";

                // The Data[1001] field is cleared so the pasted connector starts
                // without the source's value there.
                itemConn.Data[1001] = "";

                // The waypoint pass below finds cloned parent pipes by searching this list.
                previewPasteConnectors.Add(itemConn);
            }



            // (A) Collect and store original waypoints
            if (!_cutMode)
            {
                // Holds only the waypoint renames, for rewriting waypoint tags stored on pasted
                // connectors; the same pairs also go into copiedNameMap.
                var wpNameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (var srcWp in copiedWayPoints)
                {
                    //index 91
                    var oldParentPipeId = srcWp.Data.ElementAtOrDefault(91) ?? "";

                    // A waypoint is dropped when its parent pipe (Data[91]) was not pasted. A
                    // blank id never matches, because pastedIdMap only has non-blank keys.
                    if (!pastedIdMap.TryGetValue(
                            oldParentPipeId,
                            out var newParentPipeId))
                    {
                        continue;
                    }

                    var clonedParentPipe =
                        previewPasteConnectors.FirstOrDefault(
                            connector => string.Equals(
                                connector.Id,
                                newParentPipeId,
                                StringComparison.OrdinalIgnoreCase));

                    if (clonedParentPipe == null)
                        continue;

                    var itemWp = CloneDrawingItemState(srcWp);

                    //index 2
                    var oldWayPointTag =
                        srcWp.Data.ElementAtOrDefault(2)
                        ?? "";

                    // Waypoints with a blank tag are skipped entirely and do not appear in the
                    // preview.
                    if (!string.IsNullOrWhiteSpace(
                            oldWayPointTag))
                    {
                        var newWayPointTag =
                            GenerateUniqueTag(
                                oldWayPointTag);

                        // Despite its name, this variable holds the newly generated 3DA_ id for
                        // the clone.
                        var oldWayPointId =
                            "3DA_" +
                            Guid.NewGuid()
                                .ToString("N")
                                .Substring(0, 8);

                        itemWp.Id = oldWayPointId;
                        itemWp.Data[0] = oldWayPointId;
                        itemWp.Data[2] = newWayPointTag;
                        itemWp.Data[91] = clonedParentPipe.Id;

                        // Example: a parent pipe tagged P-2 gives the waypoint Data[3] value
                        // "iP-2".
                        itemWp.Data[3] =
                            "i" +
                            clonedParentPipe.Data[2];

                        itemWp.SheetId = clonedParentPipe.SheetId;

                        wpNameMap[oldWayPointTag] =
                            newWayPointTag;

                        copiedNameMap[oldWayPointTag] =
                            newWayPointTag;

                        pastedTags.Add(
                            newWayPointTag);

                        previewPasteWayPoints.Add(
                            itemWp);
                    }
                }

                // (B) Rename waypoint tags on pasted pipes/connectors
                foreach (var itemConn in previewPasteConnectors)
                {
                    RemapCopiedWayPointTagsIn522(
                        itemConn,
                        wpNameMap);
                }

                // Runs after every shape and connector has its new id, so pastedIdMap is complete
                // when OPC relations are remapped.
                RemapOpcCopyRelationsForPaste(
                    pastedShapeDefs,
                    previewPasteConnectors,
                    pastedIdMap);
            }
            else
            {
                // Cut and paste

                foreach (var srcWp in copiedWayPoints)
                {
                    // Cut mode keeps ids, so the parent pipe is matched directly by the original
                    // Data[91] id among the clones. The waypoint keeps its own id and tag.
                    var oldParentPipeId = srcWp.Data.ElementAtOrDefault(91) ?? "";

                    var clonedParentPipe = previewPasteConnectors.FirstOrDefault(
                        connector => string.Equals(connector.Id, oldParentPipeId, StringComparison.OrdinalIgnoreCase));

                    if (clonedParentPipe == null)
                    {
                        continue;
                    }

                    var itemWp = CloneDrawingItemState(srcWp);
                    itemWp.Data[91] = clonedParentPipe.Id;
                    itemWp.Data[3] = "i" + clonedParentPipe.Data[2];
                    itemWp.SheetId = clonedParentPipe.SheetId;
                    previewPasteWayPoints.Add(itemWp);
                }


            }


            // In copy mode, slots 3 to 22 (3 to 4 for OPC items) hold a one-character prefix plus
            // a linked item's tag. This loop also covers the anchors made for missing parents.
            // Example: "sA" where A was pasted as A-1 becomes "sA-1".
            if (!_cutMode)
            {
                foreach (var (item_shapeDef, shapedef) in pastedShapeDefs)
                {
                    int maxIndex = OffPageConnectionCore.IsOpc(item_shapeDef)
                        ? 4
                        : 22;

                    for (int tagIndex = 3; tagIndex <= maxIndex; tagIndex++)
                    {
                        string oldConnName = item_shapeDef.Data[tagIndex];
                        // An entry needs at least two characters: the prefix plus a name.
                        if (string.IsNullOrWhiteSpace(oldConnName) || oldConnName.Length < 2)
                            continue;

                        string sideOrType = oldConnName.Substring(0, 1);
                        oldConnName = oldConnName.Substring(1);
                        if (copiedNameMap.TryGetValue(oldConnName, out var newName))
                        {
                            // overwrite with the renamed clone
                            item_shapeDef.Data[tagIndex] = sideOrType + newName;
                        }
                        else if (previewPasteConnectors.Any(c => string.Equals(c.Data[2], oldConnName, StringComparison.OrdinalIgnoreCase)))
                        {
                            item_shapeDef.Data[tagIndex] = sideOrType + oldConnName; // wasn't copied and has been pasted already — keep the cloned one
                        }
                        else
                        {
                            item_shapeDef.Data[tagIndex] = ""; // wasn't copied and hasn't been pasted yet — leave empty
                        }
                    }
                }
            }

            // --- CLONE ANNOTATIONS ---
            if (copiedAnnotations.Count > 0)
            {
                foreach (var src in copiedAnnotations)
                {
                    // A null clone is skipped and adds nothing to the preview.
                    var annoClone = _cutMode
                    ? DeepCloneAnnotation_KeepId(src)
                    : DeepCloneAnnotation(src);
                    if (annoClone != null)
                    {
                        AssignItemToActiveFlowSheet(annoClone);
                        // Shift the annotation position: Data[5]
                        ShiftPointString(annoClone.Data, 5, delta);

                        // For pipelines, shift the end point as well
                        string ann_type = annoClone.Data.ElementAtOrDefault(1);

                        // Only "line01" annotations have a second point, in Data[27], which is
                        // shifted by the same delta.
                        if (!string.IsNullOrWhiteSpace(ann_type) && ann_type.Equals("line01", StringComparison.OrdinalIgnoreCase))
                        {
                            ShiftPointString(annoClone.Data, 27, delta);
                        }

                        previewPasteAnnotations.Add(annoClone);
                    }
                }
            }


            // Set once all clones exist and before drawing. FinalizePaste's error handling checks
            // this flag to choose between cancelling and rolling back.
            isPastePreviewing = true;

            // ghost‐draw shapes & anchors
            foreach (var (item, def) in pastedShapeDefs)
            {
                // Anchors are drawn whatever their definition; a non-anchor without a definition
                // is not drawn.
                Grid grid;
                if (IsAnchorItem(item))
                {
                    grid = AddOrUpdateAnchorUI(item, true);
                }
                else
                {
                    if (def == null)
                        continue;

                    grid = AddOrUpdateShapeUI(item, def, true);
                    UnmarkShapeAsObstacle(grid);
                }

                if (grid == null)
                    continue;

                // configure it
                grid.Opacity = 0.5;
                // The Tag links each ghost grid back to its cloned item.
                grid.Tag = item;
                previewPasteGrids.Add(grid);

                // remember original point
                var parts = item.Data[101].Split(',');
                if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var ox) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var oy))
                    groupOriginalPositions[grid] = new Point(ox, oy);
            }

            // ghost‐draw annotations (rectangle, text, image)
            foreach (var annoItem in previewPasteAnnotations)
            {
                // Types other than the five listed are not drawn, but the grid lookup below still
                // runs for them.
                string type = annoItem.Data.ElementAtOrDefault(1) ?? "";
                if (type == "rect01" || type == "text01" || type == "circ01")
                    AddBorderAnnoFromItem(annoItem);
                else if (type == "imag01")
                    AddImageAnnoFromItem(annoItem);
                else if (type == "line01")
                    AddLineAnnoFromItem(annoItem);

                // grab the Grid we just added
                var annoGrid = AnnotationSheet.Children
                    .OfType<Grid>()
                    .LastOrDefault(g =>
                        g.Tag is string t
                        && t == annoItem.Data[0]);

                if (annoGrid != null)
                {
                    annoGrid.Opacity = 0.5;
                    previewPasteAnnoGrids.Add(annoGrid);

                    // remember its original Canvas-position for cancel/move logic
                    var origLeft = Canvas.GetLeft(annoGrid);
                    var origTop = Canvas.GetTop(annoGrid);
                    groupAnnoOriginalPositions[annoGrid] = new Point(origLeft, origTop);
                }
            }

        }


        // Drops the previews into Sheet1 in memory at the current mouse location
        public async void FinalizePaste()
        {
            LogAutoCaller();
            // A second call made while the first is still awaiting returns at once; the finally
            // block clears the flag whether the paste succeeded or failed.
            if (_isFinalizingPaste)
                return;

            _isFinalizingPaste = true;

            try
            {
                // FinalizePasteCore runs synchronously inside the delegate, which then hands back
                // an already completed task.
                await AppProgressTracker.RunWithDelayedBusyPopupAsync(
                    this,
                    () =>
            {
                FinalizePasteCore();
                return Task.CompletedTask;
            },
                    "Pasting Items…",
                    "Generating Items on flowsheet and 3D plot. Please wait.",
                    1500,
                    120000);
            }
            catch (Exception ex)
            {
                // If the preview was still active when the exception arrived, only the preview is
                // cancelled; otherwise the user-shape transaction is rolled back before the
                // message is shown.
                if (isPastePreviewing)
                {
                    CancelGroupSelection();
                }
                else
                {
                    RollbackPasteUserShapeTransaction();
                }

                MessageBox.Show(
                    "The Paste operation could not be completed.\n\n" + ex.Message,
                    "Paste Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                _isFinalizingPaste = false;
            }
        }

        /// <summary>
        /// Returns null for a blank id; otherwise returns the first item in AllItems whose Id
        /// matches, ignoring case.
        /// </summary>
        private DrawingItem FindItemById(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;

            return AllItems.FirstOrDefault(
                item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Works only when both cut mode and the OPC cut policy are on. Each plan's items are
        /// looked up again by their recorded ids, which cut mode keeps. Any inconsistency ends the
        /// method with an InvalidOperationException, so ResetUnusedOpcRoles runs only when every
        /// plan succeeds.
        /// </summary>
        private void FinalizeOpcCutRelationsAfterPaste()
        {
            if (!_cutMode || !_cutUsesOpcPolicy)
                return;

            foreach (var plan in _activeOpcCutPlans)
            {
                var sender = FindItemById(plan.Sender?.Id);
                var receiver = FindItemById(plan.Receiver?.Id);
                var master = FindItemById(plan.Master?.Id);
                var psed = FindItemById(plan.Psed?.Id);

                // Preserve the ChE-facing pairing independently of the new hydraulic paths.
                if (sender != null && receiver != null && !string.IsNullOrWhiteSpace(plan.PairId))
                {
                    sender.OpcPairId = plan.PairId;
                    receiver.OpcPairId = plan.PairId;
                    // Each side's Data[11] holds the tag of its partner.
                    sender.Data[11] = receiver.Data[2];
                    receiver.Data[11] = sender.Data[2];
                }

                // When the plan breaks the master-sender link, the master's relation is cleared
                // and the rest of the plan is skipped.
                if (plan.BreakMasterSender)
                {
                    if (master != null)
                        OffPageConnectionCore.ClearConnectorRelation(master);

                    continue;
                }

                if (master != null && sender != null)
                {
                    master.OpcPairId = plan.PairId;
                    master.ConnectedOpcId = sender.Id;
                    master.MasterConnectorId = "";
                    // A blank side is filled in by checking which end parent tag of the master
                    // equals the sender's tag: Data[391] gives "Start", Data[392] gives "End". If
                    // neither matches, an exception is thrown.
                    if (string.IsNullOrWhiteSpace(master.ContinuationSide))
                    {
                        if (string.Equals(
                            master.Data[391],
                            sender.Data[2],
                            StringComparison.OrdinalIgnoreCase))
                        {
                            master.ContinuationSide = "Start";
                        }
                        else if (string.Equals(
                            master.Data[392],
                            sender.Data[2],
                            StringComparison.OrdinalIgnoreCase))
                        {
                            master.ContinuationSide = "End";
                        }
                        else
                        {
                            throw new InvalidOperationException(
                                "The master pipe '" + master.Data[2] +
                                "' is not connected to its OPC Sender.");
                        }
                    }
                }

                // With the continuation segment deleted or absent, the master loses its pointer to
                // it and nothing more is restored for this plan.
                if (plan.DeletePsed || plan.Psed == null)
                {
                    if (master != null)
                        master.PsedConnectorId = "";

                    continue;
                }

                // Rebuilding the continuation needs all four items to be found.
                if (master == null || sender == null || receiver == null || psed == null)
                {
                    throw new InvalidOperationException(
                        "The OPC cut relation '" + plan.PairId +
                        "' could not be restored.");
                }

                psed.OpcPairId = plan.PairId;
                psed.ConnectedOpcId = receiver.Id;
                psed.MasterConnectorId = master.Id;
                psed.PsedConnectorId = "";
                psed.ContinuationSide = "";
                master.PsedConnectorId = psed.Id;
                psed.Data[381] = "<empty>";
                psed.Data[382] = "<empty>";
                psed.Data[383] = "<empty>";
                psed.Data[384] = "<empty>";

                // The receiver must be at one end of the segment, and the remote endpoint is the
                // other end. Example: a receiver at the start (391) makes the remote tag Data[392]
                // and the remote side Data[394].
                bool receiverBelongsToStart = string.Equals(
                    psed.Data[391],
                    receiver.Data[2],
                    StringComparison.OrdinalIgnoreCase);
                bool receiverBelongsToEnd = string.Equals(
                    psed.Data[392],
                    receiver.Data[2],
                    StringComparison.OrdinalIgnoreCase);
                if (!receiverBelongsToStart && !receiverBelongsToEnd)
                {
                    throw new InvalidOperationException(
                        "The continuation segment '" + psed.Data[2] +
                        "' is not connected to its OPC Receiver.");
                }

                string remoteParentTag = receiverBelongsToStart
                    ? psed.Data[392]
                    : psed.Data[391];
                string remoteSide = receiverBelongsToStart
                    ? psed.Data[394]
                    : psed.Data[393];

                // The "<empty>" marker counts as blank here.
                if (string.IsNullOrWhiteSpace(remoteParentTag)
                    || string.Equals(remoteParentTag, "<empty>", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "The continuation segment '" + psed.Data[2] +
                        "' has no remote endpoint.");
                }

                if (!OffPageConnectionCore.TrySetMasterRemoteEndpointForPsed(
                    AllItems,
                    psed,
                    remoteParentTag,
                    remoteSide))
                {
                    throw new InvalidOperationException(
                        "The hydraulic endpoint for '" + psed.Data[2] +
                        "' could not be restored.");
                }
            }

            OffPageConnectionCore.ResetUnusedOpcRoles(AllItems);
        }
    }
}
