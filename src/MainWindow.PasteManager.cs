/*
 * These MainWindow members rework pasted piping items so that copied connectors, off-page
 * connection markers (OPCs) and their pairings refer to the new copies instead of the originals.
 * Endpoint lookup finds the point of a connector's slot on its parent marker and falls back to the
 * connector's path ends. Anchor creation uses that point plus the paste offset to build a marker
 * for an endpoint whose parent was not copied. RemapOpcCopyRelationsForPaste runs ordered passes
 * over the prepared shapes and connectors, sharing one pair-id map so each old pair id gets a
 * single fresh id. A separate helper renames way-point tags inside a connector's JSON path model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OBLELIX.Common;
using OBLELIX.Controls;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.ViewModels;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Get the point of the slot on the connector's parent marker that belongs to the given endpoint.
        /// If no such slot is found, return the first or last point of the connector path.
        /// </summary>
        private Point GetConnectorEndpointPointForPaste(DrawingItem conn, bool isStart)
        {
            // A null connector or data row yields the origin, so callers always get a point.
            if (conn?.Data == null)
                return new Point(0, 0);

            // The connector's own ShapeName acts as the slot sequence; a short row gives "", so
            // the wanted reference becomes just the prefix.
            string sequence = conn.Data.Count > (int)PipingConnectionFormat50.ShapeName ? conn.Data[(int)PipingConnectionFormat50.ShapeName] : "";
            // The start endpoint reads the parent tag column and the end endpoint reads the child
            // tag column; a missing column gives "", which matches no named shape.
            string parentName = conn.Data.Count > (isStart ? (int)PipingConnectionFormat50.ParentOppTag : (int)PipingConnectionFormat50.ChildOppTag)
                ? conn.Data[isStart ? (int)PipingConnectionFormat50.ParentOppTag : (int)PipingConnectionFormat50.ChildOppTag]
                : "";

            // Only items with more than 42 data columns are considered, and names are compared
            // case-insensitively; the first match wins.
            var ownerShape = AllItems.FirstOrDefault(i =>
                i?.Data != null &&
                i.Data.Count > 42 &&
                string.Equals(i.Data[(int)PipingShapeFormat50.ShapeName], parentName, StringComparison.OrdinalIgnoreCase));

            if (ownerShape != null)
            {
                // A start endpoint is stored in the owner's slots as "o" plus the sequence and an
                // end as "i" plus it, e.g. sequence P-12 at the start gives "oP-12".
                string ownerPrefix = isStart ? "o" : "i";
                string wantedReference = ownerPrefix + sequence;
                // For OPC markers the slot scan stops at index 4 rather than at Slot20.
                int lastSlotIndex = OffPageConnectionCore.IsOpc(ownerShape) ? 4 : (int)PipingShapeFormat50.Slot20;

                for (int slotIndex = (int)PipingShapeFormat50.Slot01; slotIndex <= lastSlotIndex; slotIndex++)
                {
                    if (!string.Equals(ownerShape.Data[slotIndex], wantedReference, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The point column lies as far from FirstWayPointX as the slot lies from
                    // Slot01; e.g. the third slot (Slot01 + 2) reads FirstWayPointX + 2.
                    int pointIndex = (int)PipingShapeFormat50.FirstWayPointX + (slotIndex - (int)PipingShapeFormat50.Slot01);
                    // A matching slot whose point is out of range or does not parse is skipped,
                    // and the scan goes on to later slots.
                    if (pointIndex < ownerShape.Data.Count && TryParseConnectorPathPoint(ownerShape.Data[pointIndex], out Point slotPoint))
                        return slotPoint;
                }
            }

            // When no owner or slot yields a point, the first or last path point is used; an empty
            // path falls through to the origin.
            var pathPoints = GetConnectorPathPoints(conn);
            if (pathPoints.Count > 0)
                return isStart ? pathPoints.First() : pathPoints.Last();

            return new Point(0, 0);
        }

        /// <summary>
        /// True only for a registered OPC Master whose ContinuationSide names the requested
        /// endpoint, compared case-insensitively.
        /// </summary>
        private static bool IsMasterContinuationEndpoint(DrawingItem connector, bool isStart)
        {
            if (!IsRegisteredOpcMaster(connector))
                return false;

            if (!isStart)
                return string.Equals(connector.ContinuationSide, PipingConnectionSemantics.EndSide, StringComparison.OrdinalIgnoreCase);

            return string.Equals(connector.ContinuationSide, PipingConnectionSemantics.StartSide, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Set one copied endpoint without creating any companion relationship between different OPC types.
        /// </summary>
        private static void SetPasteConnectorParent(
            DrawingItem connector,
            bool isStart,
            string parentTag,
            string visualHexrSide = null)
        {
            // Rows too short to hold EndVisualHexrSide are left untouched.
            if (connector?.Data == null || connector.Data.Count <= (int)PipingConnectionFormat50.EndVisualHexrSide)
                return;

            int parentIndex = isStart
                ? (int)PipingConnectionFormat50.ParentOppTag
                : (int)PipingConnectionFormat50.ChildOppTag;
            int visualHexrIndex = isStart
                ? (int)PipingConnectionFormat50.StartVisualHexrSide
                : (int)PipingConnectionFormat50.EndVisualHexrSide;
            int semanticParentIndex = isStart
                ? (int)PipingConnectionFormat50.StartSemanticParentOppTag
                : (int)PipingConnectionFormat50.EndSemanticParentOppTag;
            int semanticHexrIndex = isStart
                ? (int)PipingConnectionFormat50.StartSemanticHexrSide
                : (int)PipingConnectionFormat50.EndSemanticHexrSide;

            // The visual parent is always written; the side column is written only when a value is
            // passed, so null keeps the existing side.
            connector.Data[parentIndex] = parentTag;
            if (visualHexrSide != null)
                connector.Data[visualHexrIndex] = visualHexrSide;

            // A PSED connector carries no semantic parent on either end, so its semantic columns
            // for this endpoint are set to "<empty>" whatever tag was passed.
            if (OffPageConnectionCore.IsPsed(connector))
            {
                connector.Data[semanticParentIndex] = "<empty>";
                connector.Data[semanticHexrIndex] = "<empty>";
                return;
            }

            // The continuation side of a copied Master keeps its semantic
            // columns; only the visual endpoint is set here.
            if (IsMasterContinuationEndpoint(connector, isStart))
                return;

            // Ordinary connectors mirror the visual endpoint into the semantic columns.
            connector.Data[semanticParentIndex] = parentTag;
            if (visualHexrSide != null)
                connector.Data[semanticHexrIndex] = visualHexrSide;
        }

        /// <summary>
        /// Create the marker that was directly connected to the copied Pipe
        /// when the selected copy does not include that marker.
        /// </summary>
        private DrawingItem CreatePasteAnchorForMissingParent(
            DrawingItem oldConn,
            DrawingItem newConn,
            bool isStart,
            Point offset,
            HashSet<string> reservedNames)
        {
            // The anchor sits at the original endpoint shifted by the paste offset, e.g. an old
            // point (100, 50) with offset (20, 20) gives (120, 70).
            Point oldPoint = GetConnectorEndpointPointForPaste(oldConn, isStart);
            Point anchorPoint = new(oldPoint.X + offset.X, oldPoint.Y + offset.Y);

            // The new connector's ShapeName column is passed to CreateAnchorItem as the anchor
            // type.
            string anchorType = newConn.Data[(int)PipingConnectionFormat50.ShapeName];
            var anchorItem = CreateAnchorItem(anchorType, isStart, anchorPoint);
            // The tag comes from GetNextPasteAnchorTag with the shared reserved set, so anchors
            // made during one paste get distinct names.
            anchorItem.Data[(int)PipingShapeFormat50.ShapeName] = GetNextPasteAnchorTag(reservedNames);

            // The new connector's endpoint is reattached to the anchor with an "<empty>" side.
            SetPasteConnectorParent(newConn, isStart, anchorItem.Data[(int)PipingShapeFormat50.ShapeName], "<empty>");
            return anchorItem;
        }

        /// <summary>
        /// Draws "OPCPAIR_" plus the first eight hex digits of a new GUID in upper case until the
        /// id is not in the set, then adds it so later calls with the same set never repeat it.
        /// </summary>
        private static string CreateNewCopiedPairId(HashSet<string> reservedPairIds)
        {
            string pairId;
            do
            {
                pairId = "OPCPAIR_" + Guid.NewGuid()
                    .ToString("N")
                    .Substring(0, 8)
                    .ToUpperInvariant();
            }
            while (reservedPairIds.Contains(pairId));

            reservedPairIds.Add(pairId);
            return pairId;
        }

        private static void SetCopiedMasterRemoteEndpoint(DrawingItem master, string remoteTag, string remoteHexrSide)
        {
            // A blank remote side is stored as "<empty>".
            remoteHexrSide = string.IsNullOrWhiteSpace(remoteHexrSide)
                ? "<empty>"
                : remoteHexrSide;

            // Only the semantic columns of the continuation side are written; the other end keeps
            // its values, and a Master with neither side set fails the paste.
            if (string.Equals(master.ContinuationSide, PipingConnectionSemantics.StartSide, StringComparison.OrdinalIgnoreCase))
            {
                master.Data[(int)PipingConnectionFormat50.StartSemanticParentOppTag] = remoteTag;
                master.Data[(int)PipingConnectionFormat50.StartSemanticHexrSide] = remoteHexrSide;
                return;
            }

            if (string.Equals(master.ContinuationSide, PipingConnectionSemantics.EndSide, StringComparison.OrdinalIgnoreCase))
            {
                master.Data[(int)PipingConnectionFormat50.EndSemanticParentOppTag] = remoteTag;
                master.Data[(int)PipingConnectionFormat50.EndSemanticHexrSide] = remoteHexrSide;
                return;
            }

            throw new InvalidOperationException(
                "The copied master pipe '" + master.Data[(int)PipingConnectionFormat50.ShapeName] + "' " +
                "has an invalid continuation side.");
        }

        private void RemapOpcCopyRelationsForPaste(
            List<(DrawingItem Shape, ShapeDefinition Def)> preparedShapes,
            List<DrawingItem> preparedConnectors,
            Dictionary<string, string> sourceIdToNewId)
        {
            // Item1 is the Shape element of each tuple; null shapes are dropped.
            List<DrawingItem> preparedItems = preparedShapes
                .Select(entry => entry.Item1)
                .Where(item => item != null)
                .ToList();

            // Every pair id already on the canvas is reserved, case-insensitively, so fresh ids
            // cannot collide with existing pairs.
            var reservedPairIds = AllItems
                .Where(item => !string.IsNullOrWhiteSpace(item.OpcPairId))
                .Select(item => item.OpcPairId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Maps each old pair id to its new one so markers and connectors that shared a pair
            // keep sharing it after the paste.
            var pairMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string RemapPairId(string oldPairId)
            {
                if (string.IsNullOrWhiteSpace(oldPairId))
                    return "";

                if (!pairMap.TryGetValue(oldPairId, out string newPairId))
                {
                    newPairId = CreateNewCopiedPairId(reservedPairIds);
                    pairMap[oldPairId] = newPairId;
                }

                return newPairId;
            }

            // Returns "" when the id is not among the copied items; callers treat "" as not
            // copied.
            string RemapItemId(string oldId)
            {
                if (string.IsNullOrWhiteSpace(oldId))
                    return "";

                return sourceIdToNewId.TryGetValue(oldId, out string newId)
                    ? newId
                    : "";
            }

            // First pass: copied OPC markers get new pair ids and their MasterConnectorTag is
            // cleared; the pairing pass further down rebuilds it from the new names.
            foreach (var item in preparedItems.Where(OffPageConnectionCore.IsOpc))
            {
                string oldPairId = item.OpcPairId;
                if (!string.IsNullOrWhiteSpace(oldPairId))
                    item.OpcPairId = RemapPairId(oldPairId);

                if (item.Data.Count > (int)PipingShapeFormat50.MasterConnectorTag)
                    item.Data[(int)PipingShapeFormat50.MasterConnectorTag] = PipingConnectionSemantics.Empty;
            }

            foreach (var connector in preparedConnectors)
            {
                string oldPairId = connector.OpcPairId;

                // A copied PSED must have a pair id and must reference both a copied OPC and a
                // copied Master, or the whole remap throws.
                if (OffPageConnectionCore.IsPsed(connector))
                {
                    string newOpcId = RemapItemId(connector.ConnectedOpcId);
                    string newMasterId = RemapItemId(connector.MasterConnectorId);

                    if (string.IsNullOrWhiteSpace(oldPairId) ||
                        string.IsNullOrWhiteSpace(newOpcId) ||
                        string.IsNullOrWhiteSpace(newMasterId))
                    {
                        throw new InvalidOperationException(
                            "The copied continuation segment '" + connector.Data[(int)PipingConnectionFormat50.ShapeName] + "' " +
                            "has an incomplete OPC relationship.");
                    }

                    connector.OpcPairId = RemapPairId(oldPairId);
                    connector.ConnectedOpcId = newOpcId;
                    connector.MasterConnectorId = newMasterId;
                    // PSED links to other PSEDs and its continuation side are cleared, and all
                    // four semantic columns are blanked, matching how SetPasteConnectorParent
                    // treats PSEDs.
                    connector.PsedConnectorId = "";
                    connector.ContinuationSide = "";

                    connector.Data[(int)PipingConnectionFormat50.StartSemanticParentOppTag] = "<empty>";
                    connector.Data[(int)PipingConnectionFormat50.EndSemanticParentOppTag] = "<empty>";
                    connector.Data[(int)PipingConnectionFormat50.StartSemanticHexrSide] = "<empty>";
                    connector.Data[(int)PipingConnectionFormat50.EndSemanticHexrSide] = "<empty>";
                    continue;
                }

                // A physical pipe linked to an OPC keeps the link only if that OPC was copied;
                // otherwise ClearConnectorRelation drops it. Its PsedConnectorId becomes "" when
                // the PSED was not copied.
                if (OffPageConnectionCore.IsPhysicalPipe(connector) &&
                    !string.IsNullOrWhiteSpace(connector.ConnectedOpcId))
                {
                    string newOpcId = RemapItemId(connector.ConnectedOpcId);
                    string newPsedId = RemapItemId(connector.PsedConnectorId);

                    if (string.IsNullOrWhiteSpace(newOpcId))
                    {
                        OffPageConnectionCore.ClearConnectorRelation(connector);
                        continue;
                    }

                    connector.OpcPairId = string.IsNullOrWhiteSpace(oldPairId)
                        ? ""
                        : RemapPairId(oldPairId);
                    connector.ConnectedOpcId = newOpcId;
                    connector.MasterConnectorId = "";
                    connector.PsedConnectorId = newPsedId;
                }
            }

            // Markers are grouped by their new pair id, case-insensitively.
            foreach (var group in preparedItems
                .Where(item => OffPageConnectionCore.IsOpc(item) && !string.IsNullOrWhiteSpace(item.OpcPairId))
                .GroupBy(item => item.OpcPairId, StringComparer.OrdinalIgnoreCase))
            {
                var members = group.ToList();
                var master = members.FirstOrDefault(OffPageConnectionCore.IsOpcs);
                var receiver = members.FirstOrDefault(OffPageConnectionCore.IsOpcr);

                // A group with a Master and a Receiver cross-links the first of each by ShapeName;
                // further members of the group are left unchanged.
                if (master != null && receiver != null)
                {
                    master.Data[(int)PipingShapeFormat50.MasterConnectorTag] = receiver.Data[(int)PipingShapeFormat50.ShapeName];
                    receiver.Data[(int)PipingShapeFormat50.MasterConnectorTag] = master.Data[(int)PipingShapeFormat50.ShapeName];
                }
                else if (members.Count == 2 &&
                    members.All(OffPageConnectionCore.IsOpcRoleUnknown))
                {
                    // Exactly two members that both have an unknown role are linked to each other.
                    members[0].Data[(int)PipingShapeFormat50.MasterConnectorTag] = members[1].Data[(int)PipingShapeFormat50.ShapeName];
                    members[1].Data[(int)PipingShapeFormat50.MasterConnectorTag] = members[0].Data[(int)PipingShapeFormat50.ShapeName];
                }
                else
                {
                    // Any other group, e.g. a lone Master whose Receiver was not copied, has each
                    // member reset.
                    foreach (var member in members)
                        ResetCopiedOpc(member);
                }
            }

            // Link each copied Master back to its PSED and take the remote
            // endpoint from the PSED side that is not clipped to the Receiver.
            foreach (var psed in preparedConnectors.Where(OffPageConnectionCore.IsPsed))
            {
                // The copied OPC and Master are found by the ids already remapped in the connector
                // pass, compared case-insensitively.
                var copiedOpc = preparedItems.FirstOrDefault(item =>
                    string.Equals(item.Id, psed.ConnectedOpcId, StringComparison.OrdinalIgnoreCase));
                var copiedMaster = preparedConnectors.FirstOrDefault(connector =>
                    string.Equals(connector.Id, psed.MasterConnectorId, StringComparison.OrdinalIgnoreCase));

                if (copiedOpc == null || copiedMaster == null)
                {
                    throw new InvalidOperationException(
                        "The copied continuation segment '" +
                        psed.Data[(int)PipingConnectionFormat50.ShapeName] +
                        "' could not find its Master or Receiver.");
                }

                // The end whose tag equals the OPC's ShapeName is the clipped one; e.g. if
                // ParentOppTag matches, the remote tag is ChildOppTag and the remote side is
                // EndVisualHexrSide.
                bool startClippedToReceiver = string.Equals(
                    psed.Data[(int)PipingConnectionFormat50.ParentOppTag],
                    copiedOpc.Data[(int)PipingShapeFormat50.ShapeName],
                    StringComparison.OrdinalIgnoreCase);
                bool endClippedToReceiver = string.Equals(
                    psed.Data[(int)PipingConnectionFormat50.ChildOppTag],
                    copiedOpc.Data[(int)PipingShapeFormat50.ShapeName],
                    StringComparison.OrdinalIgnoreCase);

                if (!startClippedToReceiver && !endClippedToReceiver)
                {
                    throw new InvalidOperationException(
                        "The copied continuation segment '" +
                        psed.Data[(int)PipingConnectionFormat50.ShapeName] +
                        "' is not connected to its Receiver.");
                }

                string remoteTag = startClippedToReceiver
                    ? psed.Data[(int)PipingConnectionFormat50.ChildOppTag]
                    : psed.Data[(int)PipingConnectionFormat50.ParentOppTag];
                string remoteHexrSide = startClippedToReceiver
                    ? psed.Data[(int)PipingConnectionFormat50.EndVisualHexrSide]
                    : psed.Data[(int)PipingConnectionFormat50.StartVisualHexrSide];

                // A blank or "<empty>" remote tag leaves the Master with no endpoint to continue
                // to, so the paste fails.
                if (string.IsNullOrWhiteSpace(remoteTag) ||
                    string.Equals(remoteTag, "<empty>", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "The copied continuation segment '" +
                        psed.Data[(int)PipingConnectionFormat50.ShapeName] +
                        "' has no remote endpoint.");
                }

                // The Master points back to this PSED and takes the remote endpoint on its
                // continuation side.
                copiedMaster.PsedConnectorId = psed.Id;
                SetCopiedMasterRemoteEndpoint(copiedMaster, remoteTag, remoteHexrSide);
            }
        }


        /// <summary>
        /// Replaces wpTag values in the JSON list stored in the PathModel522 column using the map;
        /// a null connector, a short row, an empty map or an empty or "&lt;empty&gt;" model leaves
        /// the column as it is.
        /// </summary>
        private static void RemapCopiedWayPointTagsIn522(
            DrawingItem connector,
            IReadOnlyDictionary<string, string> wayPointTagMap)
        {
            if (connector?.Data == null ||
                connector.Data.Count <= (int)PipingConnectionFormat50.PathModel522 ||
                wayPointTagMap == null ||
                wayPointTagMap.Count == 0)
            {
                return;
            }

            string json = connector.Data[(int)PipingConnectionFormat50.PathModel522] ?? "";
            if (string.IsNullOrWhiteSpace(json) ||
                string.Equals(json, "<empty>", StringComparison.OrdinalIgnoreCase) ||
                json == "[]")
            {
                return;
            }

            // Any exception while parsing or writing is swallowed, leaving the column unchanged.
            try
            {
                var items = System.Text.Json.JsonSerializer
                    .Deserialize<List<Helpers.Shape3DRenderer.WayPointSpool522Dto>>(json);

                if (items == null)
                    return;

                bool changed = false;

                foreach (var item in items)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.wpTag))
                        continue;

                    // Tags not found in the map keep their value.
                    if (!wayPointTagMap.TryGetValue(item.wpTag, out string newTag))
                        continue;

                    item.wpTag = newTag;
                    changed = true;
                }

                // The column is rewritten only when at least one tag changed, so untouched models
                // keep their original JSON text.
                if (changed)
                {
                    connector.Data[(int)PipingConnectionFormat50.PathModel522] =
                        System.Text.Json.JsonSerializer.Serialize(items);
                }
            }
            catch
            {
            }
        }
    }
}
