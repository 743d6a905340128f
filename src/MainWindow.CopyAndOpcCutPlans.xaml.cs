/*
 * Copies the current flow-sheet selection into the copy buffers and prepares the OPC bookkeeping
 * used when cutting. CopySelectedShapes drives the copy: it clones shapes, connectors, waypoints,
 * referenced anchors and annotations with fresh ids. ApplyOpcCopyPolicyToCopiedItems then rewrites
 * the pairing fields of those clones, and it restores pairing only where the partner items were
 * selected too. For a cut, BuildOpcCutPlans builds one OpcCutPlan for each pair id the selection
 * touches, ValidateOpcCutSelection checks that a selected continuation segment comes with its
 * Receiver, and BackupOpcCutRelationItems snapshots the related items. The *_KeepId clones keep
 * the original id for backups, while the other clones create new prefixed ids.
 */
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Copies the id and every relation field, and gives the copy its own Data list of the same
        /// length, so later edits to either list stay separate. Data must be non-null, or the List
        /// constructor throws.
        /// </summary>
        private static DrawingItem CloneDrawingItemState(DrawingItem original)
        {
            return new DrawingItem
            {
                Id = original.Id,
                SheetId = original.SheetId,
                OpcPairId = original.OpcPairId,
                ConnectedOpcId = original.ConnectedOpcId,
                MasterConnectorId = original.MasterConnectorId,
                PsedConnectorId = original.PsedConnectorId,
                ContinuationSide = original.ContinuationSide,
                OpcRole = original.OpcRole,
                Data = new List<string>(original.Data)
            };
        }

        /// <summary>
        /// Runs after copiedShapes and copiedConnectors are filled, because every step finds clones
        /// through FindCopiedShapeBySourceId or FindCopiedConnectorBySourceId. Pairing that the
        /// selection doesn't fully cover is cleared, not carried over into the copies.
        /// </summary>
        private void ApplyOpcCopyPolicyToCopiedItems(
            List<Grid> selectedShapes,
            List<DrawingItem> selectedConnectorItems)
        {
            // Distinct drops a grid tag that appears twice, so no pair is handled twice through
            // the same source item.
            var selectedRegularItems = selectedShapes
                .Where(grid => (grid?.Tag as DrawingItem) != null)
                .Select(grid => (DrawingItem)grid.Tag)
                .Distinct()
                .ToList();

            // Ids are matched case-insensitively, and blank ids are left out so they can never
            // count as selected.
            var selectedIds = selectedRegularItems
                .Select(item => item.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var selectedConnectorIds = selectedConnectorItems
                .Select(item => item.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Every copied OPC goes through ResetCopiedOpc first, and the passes below then set
            // pairing data back only where the selection supports it.
            foreach (var senderOpc in copiedShapes.Where(OffPageConnectionCore.IsOpc))
            {
                ResetCopiedOpc(senderOpc);
            }

            // Copied physical pipes and PSED connectors lose their relations here. The final loop
            // restores them only for continuations whose sender was selected.
            foreach (var connector in copiedConnectors.Where(item =>
                         OffPageConnectionCore.IsPhysicalPipe(item) || OffPageConnectionCore.IsPsed(item)))
            {
                OffPageConnectionCore.ClearConnectorRelation(connector);

                if (OffPageConnectionCore.IsPsed(connector))
                {
                    connector.Data[381] = "<empty>";
                    connector.Data[382] = "<empty>";
                    connector.Data[383] = "<empty>";
                    connector.Data[384] = "<empty>";
                }
            }

            // Pair ids are trimmed and compared case-insensitively, so " P1" and "p1" count as one
            // pair.
            var processedPairIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Handles pairs whose OPC role is still unknown. Both items must have the unknown role
            // and both must be selected; otherwise the copies stay unpaired.
            foreach (var receiverSource in selectedRegularItems.Where(item =>
                         OffPageConnectionCore.IsOpcRoleUnknown(item) &&
                         !string.IsNullOrWhiteSpace(item.OpcPairId)))
            {
                string pairId = receiverSource.OpcPairId.Trim();
                // HashSet.Add returns false for a pair id already seen, so the second member of a
                // pair doesn't process the pair again.
                if (!processedPairIds.Add(pairId))
                {
                    continue;
                }

                var senderSource = OffPageConnectionCore.GetPairedOpc(AllItems, receiverSource);
                if (senderSource == null ||
                    !OffPageConnectionCore.IsOpcRoleUnknown(senderSource) ||
                    !selectedIds.Contains(senderSource.Id))
                {
                    continue;
                }

                var senderCopy = FindCopiedShapeBySourceId(GetCopySourceId(receiverSource));
                var receiverCopy = FindCopiedShapeBySourceId(GetCopySourceId(senderSource));
                if (senderCopy == null || receiverCopy == null)
                {
                    continue;
                }

                senderCopy.OpcPairId = pairId;
                receiverCopy.OpcPairId = pairId;
                senderCopy.OpcRole = string.Empty;
                receiverCopy.OpcRole = string.Empty;
                // Each copy's Data[11] takes the Data[2] value of the other item in its pair. The
                // same cross-assignment is used for known roles below.
                senderCopy.Data[11] = senderSource.Data[2];
                receiverCopy.Data[11] = receiverSource.Data[2];
            }

            // Handles selected sender OPCs. A sender keeps its role when its receiver was selected
            // too, or when its selected physical pipe continues it visually.
            foreach (var senderSource in selectedRegularItems.Where(OffPageConnectionCore.IsOpcs))
            {
                var senderCopy = FindCopiedShapeBySourceId(GetCopySourceId(senderSource));
                if (senderCopy == null)
                {
                    continue;
                }

                var pairedReceiver = OffPageConnectionCore.GetPairedOpc(AllItems, senderSource);
                // A full pair needs the paired item to be a Receiver, the Receiver to be selected,
                // and the sender to carry a non-blank pair id.
                bool hasFullPair = pairedReceiver != null &&
                    OffPageConnectionCore.IsOpcr(pairedReceiver) &&
                    selectedIds.Contains(pairedReceiver.Id) &&
                    !string.IsNullOrWhiteSpace(senderSource.OpcPairId);

                var visualConnector = OffPageConnectionCore.GetVisualConnectorForOpc(AllItems, senderSource);
                bool hasVisualContinuation = visualConnector != null &&
                    OffPageConnectionCore.IsPhysicalPipe(visualConnector) &&
                    selectedConnectorIds.Contains(visualConnector.Id);

                if (hasVisualContinuation || hasFullPair)
                {
                    senderCopy.OpcRole = "Sender";
                }

                var receiverCopy = pairedReceiver != null
                    ? FindCopiedShapeBySourceId(GetCopySourceId(pairedReceiver))
                    : null;

                // If hasFullPair holds but the receiver was not copied, the sender copy keeps the
                // "Sender" role set above without any pair data.
                if (hasFullPair && receiverCopy != null)
                {
                    senderCopy.OpcRole = "Sender";
                    receiverCopy.OpcRole = "Receiver";
                    senderCopy.OpcPairId = senderSource.OpcPairId;
                    receiverCopy.OpcPairId = senderSource.OpcPairId;
                    senderCopy.Data[11] = pairedReceiver.Data[2];
                    receiverCopy.Data[11] = senderSource.Data[2];
                }

                var connectorCopy = visualConnector != null
                    ? FindCopiedConnectorBySourceId(GetCopySourceId(visualConnector))
                    : null;

                // Without a selected and copied continuation pipe, only the OPC copies set above
                // are changed for this sender.
                if (!hasVisualContinuation || connectorCopy == null)
                {
                    continue;
                }

                // The continuation side is resolved from the source pipe and the source sender,
                // not from the clones.
                string continuationSide = ResolveMasterContinuationSide(visualConnector, senderSource);

                // Sender without a copied receiver: the pipe copy stays tied to the sender but has
                // no pair id, master link or PSED link.
                if (!hasFullPair)
                {
                    connectorCopy.OpcPairId = string.Empty;
                    connectorCopy.ConnectedOpcId = senderSource.Id;
                    connectorCopy.MasterConnectorId = string.Empty;
                    connectorCopy.PsedConnectorId = string.Empty;
                    connectorCopy.ContinuationSide = continuationSide;
                    OffPageConnectionCore.ClearMasterRemoteEndpoint(connectorCopy);
                    continue;
                }

                // Full pair: the pipe copy keeps the pair id. The master and PSED links are
                // cleared first and set again below only if the PSED was also selected and copied.
                connectorCopy.OpcPairId = senderSource.OpcPairId;
                connectorCopy.ConnectedOpcId = senderSource.Id;
                connectorCopy.MasterConnectorId = string.Empty;
                connectorCopy.PsedConnectorId = string.Empty;
                connectorCopy.ContinuationSide = continuationSide;
                OffPageConnectionCore.ClearMasterRemoteEndpoint(connectorCopy);

                var psedSource = OffPageConnectionCore.GetPsed(AllItems, senderSource.OpcPairId);
                if (psedSource == null || !selectedConnectorIds.Contains(psedSource.Id))
                {
                    continue;
                }

                var psedCopy = FindCopiedConnectorBySourceId(GetCopySourceId(psedSource));
                if (psedCopy == null)
                {
                    continue;
                }

                // The PSED copy is linked using the source items' ids (the receiver, the master
                // pipe), and its entries 381 to 384 are reset the same way as in the earlier
                // connector pass.
                psedCopy.OpcPairId = senderSource.OpcPairId;
                psedCopy.ConnectedOpcId = pairedReceiver.Id;
                psedCopy.MasterConnectorId = visualConnector.Id;
                psedCopy.PsedConnectorId = string.Empty;
                psedCopy.ContinuationSide = string.Empty;
                psedCopy.Data[381] = "<empty>";
                psedCopy.Data[382] = "<empty>";
                psedCopy.Data[383] = "<empty>";
                psedCopy.Data[384] = "<empty>";
                connectorCopy.PsedConnectorId = psedSource.Id;
            }
        }

        /// <summary>
        /// Order matters here. A pending cut is undone and the buffers are cleared before anything
        /// is collected, and the OPC policy runs only after every shape and connector clone exists.
        /// </summary>
        public void CopySelectedShapes()
        {
            LogAutoCaller();

            if (_cutMode)
            {
                // A copy started during cut mode first restores the cut items, which cancels the
                // cut.
                RestoreCutBackup();
            }
            ClearCopiedItemBuffers();
            _cutMode = false;

            GetCurrentFlowSheetSelectionTargets(out var shapeTargets, out var selectedConnectorItems, out var annotationTargets);


            if (shapeTargets.Count == 0 && selectedConnectorItems.Count == 0 && annotationTargets.Count == 0)
                return;

            // The filtered list replaces the raw selection, and every later step, including the
            // OPC policy, uses it.
            selectedConnectorItems = FilterOpcConnectorsForCopy(shapeTargets, selectedConnectorItems);

            // Names at Data[391] and Data[392] of selected connectors that pass IsAnchorName. The
            // Count > 392 check keeps index 392 in range.
            var selectedAnchorNames = selectedConnectorItems
                .Where(connector => connector?.Data != null && connector.Data.Count > 392)
                .SelectMany(connector => new[] { connector.Data[391], connector.Data[392] })
                .Where(IsAnchorName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // copiedShapes and copiedShapeDefs are parallel lists and are always appended
            // together. Anchors get a null definition.
            foreach (var g in shapeTargets)
            {
                if ((g?.Tag as DrawingItem) is not DrawingItem original)
                    continue;

                // A selected anchor is copied only if a selected connector refers to it by its
                // Data[2] name; other anchors are skipped.
                if (IsAnchorItem(original))
                {
                    if (selectedAnchorNames.Contains(original.Data[2]))
                    {
                        copiedShapes.Add(DeepCloneShape(original));
                        copiedShapeDefs.Add(null);
                    }

                    continue;
                }

                // Shapes whose definition can't be resolved are left out of the copy.
                if (!TryResolveShapeDefinition(original, out var def, out var userShape))
                    continue;

                copiedShapes.Add(DeepCloneShape(original));
                copiedShapeDefs.Add(def);
            }

            foreach (var original in selectedConnectorItems)
            {
                copiedConnectors.Add(DeepCloneConnector(original));
            }

            CopyWayPointsOfSelectedConnectors(selectedConnectorItems);

            // Adds anchors that the copied connectors refer to but that were not selected, taking
            // the first matching anchor in AllItems. Names already present in copiedShapes are
            // skipped, so no anchor is added twice.
            foreach (string anchorName in selectedAnchorNames)
            {
                bool shapeExists = copiedShapes.Any(item => string.Equals(item.Data[2], anchorName, StringComparison.OrdinalIgnoreCase));
                if (shapeExists)
                {
                    continue;
                }

                var sourceAnchor = AllItems.FirstOrDefault(item =>
                    IsAnchorItem(item) && string.Equals(item.Data[2], anchorName, StringComparison.OrdinalIgnoreCase));
                if (sourceAnchor == null)
                {
                    continue;
                }

                copiedShapes.Add(DeepCloneShape(sourceAnchor));
                copiedShapeDefs.Add(null);
            }

            ApplyOpcCopyPolicyToCopiedItems(
                shapeTargets,
                selectedConnectorItems);

            foreach (var g in annotationTargets)
            {
                if (g?.Tag is not string id)
                {
                    continue;
                }

                // Annotation grids carry their id as a string Tag, which is matched against
                // Data[0] of the items in AllItems.
                var original = AllItems.FirstOrDefault(a => string.Equals(a.Data[0], id, StringComparison.OrdinalIgnoreCase));
                if (original == null)
                {
                    continue;
                }

                var copied = DeepCloneAnnotation(original);
                if (copied != null)
                {
                    copiedAnnotations.Add(copied);
                }
            }

            // The clipboard is written only if at least one buffer holds something, so a selection
            // that yields nothing leaves it untouched.
            if (copiedShapes.Count == 0 && copiedConnectors.Count == 0 && copiedWayPoints.Count == 0 && copiedAnnotations.Count == 0)
            {
                return;
            }

            WriteCopiedItemsToWindowsClipboard();
        }

        /// <summary>
        /// Precedence is grouped annotations first, then the selected border annotation, then the
        /// selected line annotation. The group is returned as a new list.
        /// </summary>
        private List<Grid> GetSelectedAnnotationGrids()
        {
            if (groupedAnnotations is { Count: > 0 })
            {
                return groupedAnnotations.ToList();
            }

            if (_selectedBorderAnno != null)
            {
                return new List<Grid> { _selectedBorderAnno };
            }

            if (_selectedLineGridAnno != null)
            {
                return new List<Grid> { _selectedLineGridAnno };
            }

            return new List<Grid>();
        }

        /// <summary>
        /// The new id is "SHP_" plus the first 8 hex digits of a GUID. Data always has 5000
        /// entries: entries of the original beyond 5000 are dropped, and null entries become "".
        /// </summary>
        private DrawingItem DeepCloneShape(DrawingItem original)
        {
            var newItem = new DrawingItem
            {
                Id = "SHP_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                SheetId = original.SheetId,
                OpcPairId = original.OpcPairId,
                ConnectedOpcId = original.ConnectedOpcId,
                MasterConnectorId = original.MasterConnectorId,
                PsedConnectorId = original.PsedConnectorId,
                ContinuationSide = original.ContinuationSide,
                OpcRole = original.OpcRole,
                Data = new List<string>(new string[5000])
            };
            for (int i = 0; i < original.Data.Count && i < newItem.Data.Count; i++)
                newItem.Data[i] = original.Data[i] != null ? string.Copy(original.Data[i]) : "";
            return newItem;
        }

        /// <summary>
        /// Same as DeepCloneShape, but the id has the "CON_" prefix.
        /// </summary>
        private DrawingItem DeepCloneConnector(DrawingItem original)
        {
            var newItem = new DrawingItem
            {
                Id = "CON_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                SheetId = original.SheetId,
                OpcPairId = original.OpcPairId,
                ConnectedOpcId = original.ConnectedOpcId,
                MasterConnectorId = original.MasterConnectorId,
                PsedConnectorId = original.PsedConnectorId,
                ContinuationSide = original.ContinuationSide,
                OpcRole = original.OpcRole,
                Data = new List<string>(new string[5000])
            };
            for (int i = 0; i < original.Data.Count && i < newItem.Data.Count; i++)
                newItem.Data[i] = original.Data[i] != null ? string.Copy(original.Data[i]) : "";
            return newItem;
        }

        /// <summary>
        /// Data[0] is set to the new "ANN_" id and Data[7] is blanked. The source Data must
        /// therefore hold at least eight entries, or the index assignments throw.
        /// </summary>
        private DrawingItem DeepCloneAnnotation(DrawingItem src)
        {
            if (src == null) return null;

            var clone = new DrawingItem
            {
                Id = "ANN_" + Guid.NewGuid().ToString("N").Substring(0,8),
                Data = new List<string>(src.Data ?? new List<string>())
            };
            clone.SheetId = src.SheetId;

            clone.Data[0] = clone.Id;
            clone.Data[7] = "";

            return clone;
        }

        private DrawingItem DeepCloneShape_KeepId(DrawingItem original)
        {
            return CloneDrawingItemState(original);
        }

        private DrawingItem DeepCloneConnector_KeepId(DrawingItem original)
        {
            return CloneDrawingItemState(original);
        }

        /// <summary>
        /// Only Id, Data and SheetId are copied; the OPC relation fields stay at their defaults.
        /// </summary>
        private DrawingItem DeepCloneAnnotation_KeepId(DrawingItem src)
        {
            if (src == null) return null;

            return new DrawingItem
            {
                Id = src.Id,
                Data = new List<string>(src.Data ?? new List<string>()),
                SheetId = src.SheetId
            };
        }

        /// <summary>
        /// A physical pipe counts as a registered master if any one of its four relation fields is
        /// non-blank.
        /// </summary>
        private static bool IsRegisteredOpcMaster(DrawingItem item)
        {
            return OffPageConnectionCore.IsPhysicalPipe(item)
                && (
                    !string.IsNullOrWhiteSpace(item.OpcPairId)
                    || !string.IsNullOrWhiteSpace(item.ConnectedOpcId)
                    || !string.IsNullOrWhiteSpace(item.PsedConnectorId)
                    || !string.IsNullOrWhiteSpace(item.ContinuationSide));
        }

        /// <summary>
        /// Produces a plan for every pair id with a member that is directly selected, or with a
        /// master or PSED whose Data[391] or Data[392] equals the Data[2] value of a selected
        /// shape.
        /// </summary>
        private List<OpcCutPlan> BuildOpcCutPlans(List<Grid> shapeTargets, List<DrawingItem> selectedConnectorItems)
        {
            var selectedShapeIds = shapeTargets
                .Where(grid => (grid?.Tag as DrawingItem) != null)
                .Select(grid => ((DrawingItem)grid.Tag).Id)
                .Concat(selectedConnectorItems.Where(item => item != null).Select(item => item.Id))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Blank tags are excluded, so a null or missing Data[391] or Data[392] (turned into ""
            // below) never matches.
            var selectedTags = shapeTargets
                .Where(grid => (grid?.Tag as DrawingItem) != null)
                .Select(grid => ((DrawingItem)grid.Tag).Data?.ElementAtOrDefault(2) ?? string.Empty)
                .Where(tag => !string.IsNullOrWhiteSpace(tag))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var pairIds = AllItems
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.OpcPairId))
                .Select(item => item.OpcPairId.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var plans = new List<OpcCutPlan>();
            foreach (var pairId in pairIds)
            {
                var sender = OffPageConnectionCore.GetOpcs(AllItems, pairId);
                var receiver = OffPageConnectionCore.GetOpcr(AllItems, pairId);
                var master = OffPageConnectionCore.GetMasterPipe(AllItems, pairId);
                var psed = OffPageConnectionCore.GetPsed(AllItems, pairId);

                bool senderSelected = sender != null && selectedShapeIds.Contains(sender.Id);
                bool receiverSelected = receiver != null && selectedShapeIds.Contains(receiver.Id);
                bool masterSelected = master != null && selectedShapeIds.Contains(master.Id);
                bool psedSelected = psed != null && selectedShapeIds.Contains(psed.Id);
                bool labelSelected = master != null &&
                    (selectedTags.Contains(master.Data?.ElementAtOrDefault(391) ?? string.Empty) ||
                     selectedTags.Contains(master.Data?.ElementAtOrDefault(392) ?? string.Empty));
                // labelSelected only decides whether the plan is kept and is not stored. For
                // example, if only a shape whose Data[2] equals master.Data[391] is selected, the
                // plan is added with all four Selected flags false.
                labelSelected |= psed != null &&
                    (selectedTags.Contains(psed.Data?.ElementAtOrDefault(391) ?? string.Empty) ||
                     selectedTags.Contains(psed.Data?.ElementAtOrDefault(392) ?? string.Empty));

                if (!senderSelected && !receiverSelected && !masterSelected && !psedSelected && !labelSelected)
                {
                    continue;
                }

                plans.Add(new OpcCutPlan
                {
                    PairId = pairId,
                    Sender = sender,
                    Receiver = receiver,
                    Master = master,
                    Psed = psed,
                    SenderSelected = senderSelected,
                    ReceiverSelected = receiverSelected,
                    MasterSelected = masterSelected,
                    PsedSelected = psedSelected
                });
            }

            return plans;
        }

        /// <summary>
        /// True when any selected shape is an OPC, any selected connector is a PSED or a registered
        /// master, or at least one plan exists.
        /// </summary>
        private bool HasOpcCutContext(List<Grid> shapeTargets, List<DrawingItem> selectedConnectorItems, List<OpcCutPlan> plans)
        {
            bool selectedOpc = shapeTargets.Any(grid => (grid?.Tag as DrawingItem) is { } item && OffPageConnectionCore.IsOpc(item));
            bool selectedContinuation = selectedConnectorItems.Any(item =>
                OffPageConnectionCore.IsPsed(item) || IsRegisteredOpcMaster(item));

            return selectedOpc || selectedContinuation || plans.Count > 0;
        }

        private bool ValidateOpcCutSelection(List<Grid> shapeTargets, List<DrawingItem> selectedConnectorItems, out string message)
        {
            message = string.Empty;

            var selectedShapeIds = shapeTargets
                .Where(grid => (grid?.Tag as DrawingItem) != null)
                .Select(grid => ((DrawingItem)grid.Tag).Id)
                .Concat(selectedConnectorItems.Where(item => item != null).Select(item => item.Id))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Checks each selected PSED. The first PSED whose receiver is missing or unselected
            // sets the message and returns false. A selection with no PSED passes.
            foreach (var psed in selectedConnectorItems.Where(OffPageConnectionCore.IsPsed))
            {
                var expectedReceiver =
                    !string.IsNullOrWhiteSpace(psed.ConnectedOpcId)
                        ? AllItems.FirstOrDefault(item =>
                            OffPageConnectionCore.IsOpcr(item) &&
                            string.Equals(item.Id, psed.ConnectedOpcId, StringComparison.OrdinalIgnoreCase))
                        : null;

                // If ConnectedOpcId is blank or names no Receiver, the Receiver of the PSED's pair
                // id is used instead.
                expectedReceiver ??= OffPageConnectionCore.GetOpcr(AllItems, psed.OpcPairId);

                if (expectedReceiver == null || !selectedShapeIds.Contains(expectedReceiver.Id))
                {
                    message =
                        "A continuation segment cannot be cut without its OPC Receiver.\n\nSelect both the Receiver and the continuation segment, then try again.";
                    return false;
                }
            }

            return true;
        }

        private void BackupOpcCutRelationItems()
        {
            // _activeOpcCutPlans must already hold the plans for this cut. Null members are
            // skipped by the helper below.
            foreach (var plan in _activeOpcCutPlans)
            {
                dct(plan.Sender);
                dct(plan.Receiver);
                dct(plan.Master);
                dct(plan.Psed);

                // Anchors found through the PSED's Data[2] value are backed up too, and the Count
                // > 2 check keeps that index in range.
                if (plan.Psed?.Data != null && plan.Psed.Data.Count > 2)
                {
                    foreach (var anchor in FindAnchorsConnectedToConnector(plan.Psed.Data[2]))
                    {
                        dct(anchor);
                    }
                }
            }

            // Each related item is backed up once, keyed by id, in its state before the cut.
            void dct(DrawingItem item)
            {
                if (item != null && !_cutOpcRelationBackup.ContainsKey(item.Id))
                    _cutOpcRelationBackup[item.Id] = CloneDrawingItemState(item);
            }
        }

    }
}
