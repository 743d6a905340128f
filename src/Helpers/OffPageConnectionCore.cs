/*
 * Classifies drawing items by the type prefix in Data[1] as off-page connectors (OPCs), physical
 * pipes or continuation connectors ("psed"), and keeps the links that join a sender OPC, its
 * paired receiver OPC, the master pipe drawn to the sender and the continuation connector drawn
 * from the receiver. The links live in string fields on DrawingItem (OpcPairId, ConnectedOpcId,
 * MasterConnectorId, PsedConnectorId, ContinuationSide) and in Data slots 11 and 381–384. Every
 * lookup is a linear scan of the item list passed in. Connector creation takes two calls:
 * TryEvaluateConnectorCreation checks the endpoints before the connector exists, and
 * TryFinalizeCreatedConnector assigns roles and links afterwards. TryChangePair pairs and unpairs
 * OPCs and rolls roles and pair fields back when a later check fails, while
 * NormalizeOpcRolesAfterTopologyChange and SyncOpcSheetLinkInfo recompute derived state across the
 * whole list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using OBLELIX.Models;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// Holds no state of its own. Every result is read from, or written to, the DrawingItem objects
    /// and lists that callers pass in.
    /// </summary>
    public static class OffPageConnectionCore
    {
        /// <summary>
        /// Roles are compared ignoring case. Any other OpcRole value, including null or "", counts
        /// as an unknown role.
        /// </summary>
        public const string SenderRole = "Sender";
        public const string ReceiverRole = "Receiver";

        /// <summary>
        /// Needs at least two Data entries and a Data[1] that starts with "opcc" in any case. A
        /// null item, null Data or null Data[1] gives false, and the role checks below all build on
        /// this test.
        /// </summary>
        public static bool IsOpc(DrawingItem item)
        {
            return item?.Data != null
                && item.Data.Count > 1
                && (item.Data[1]?.StartsWith("opcc", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Both conditions must hold. An item whose OpcRole is "Sender" but whose type is not an
        /// OPC is not treated as a sender.
        /// </summary>
        public static bool IsOpcs(DrawingItem item)
        {
            return IsOpc(item)
                && string.Equals(item.OpcRole, SenderRole, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsOpcr(DrawingItem item)
        {
            return IsOpc(item)
                && string.Equals(item.OpcRole, ReceiverRole, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for an OPC whose role is null, empty or any text other than the two role constants,
        /// for example after ResetUnusedOpcRoles has set it to "".
        /// </summary>
        public static bool IsOpcRoleUnknown(DrawingItem item)
        {
            return IsOpc(item) && !IsOpcs(item) && !IsOpcr(item);
        }

        /// <summary>
        /// Detects a pipe that is registered as a master (it has a ConnectedOpcId and a "Start" or
        /// "End" continuation side) but still lacks a continuation link or a remote equipment tag.
        /// Unregistered pipes and non-pipes return false.
        /// </summary>
        public static bool IsIncompleteMasterPipe(DrawingItem item)
        {
            if (!IsPhysicalPipe(item))
                return false;

            // The side strings are written by TryRegisterMasterPipe. Any other value means the
            // pipe is not a master, so it cannot be incomplete.
            bool senderSide =
                string.Equals(item.ContinuationSide, "Start", StringComparison.OrdinalIgnoreCase);
            bool receiverSide =
                string.Equals(item.ContinuationSide, "End", StringComparison.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(item.ConnectedOpcId) || (!senderSide && !receiverSide))
                return false;

            // The remote tag comes from slot 381 for side "Start" and from slot 382 for "End", the
            // same slots TryFinalizeCreatedConnector writes. ElementAtOrDefault yields null past
            // the end of the list, so a short Data list reads as an empty tag and does not throw.
            string remoteEquipmentTag = senderSide ? (item.Data.ElementAtOrDefault(381) ?? "")
                : (item.Data.ElementAtOrDefault(382) ?? "");

            // Example: side "End", PsedConnectorId "c7" and Data[382] "<empty>" make IsEmpty true,
            // so the pipe counts as incomplete. A pipe with both values filled returns false.
            return string.IsNullOrWhiteSpace(item.PsedConnectorId) || IsEmpty(remoteEquipmentTag);
        }

        /// <summary>
        /// Decides whether an OPC's named ellipse handle may serve as a connector start or end.
        /// Non-OPC items accept any handle. A sender accepts only elli01 as an end point, and a
        /// receiver accepts only elli02 as a start point. This matches the endpoint roles that
        /// TryEvaluateConnectorCreation enforces.
        /// </summary>
        public static bool CanUseOpcEllipse(DrawingItem item, string ellipseName, bool selectingStart)
        {
            if (!IsOpc(item))
                return true;

            bool isRightEllipse = string.Equals(ellipseName, "elli01", StringComparison.OrdinalIgnoreCase);
            bool isLeftEllipse = string.Equals(ellipseName, "elli02", StringComparison.OrdinalIgnoreCase);

            if (IsOpcs(item))
                return !selectingStart && isRightEllipse;

            if (IsOpcr(item))
                return selectingStart && isLeftEllipse;

            // An unknown-role OPC accepts elli02 as a start and elli01 as an end. It can therefore
            // become a receiver or a sender depending on how the connector is drawn.
            return selectingStart ? isLeftEllipse : isRightEllipse;
        }

        /// <summary>
        /// Only "prli" and "prnn" type prefixes count as pipes. Continuation ("psed") items fail
        /// this test, so master-pipe lookups below never return a continuation connector.
        /// </summary>
        public static bool IsPhysicalPipe(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 1)
                return false;

            string type = item.Data[1] ?? "";
            return type.StartsWith("prli", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("prnn", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsPsed(DrawingItem item)
        {
            return item?.Data != null
                && item.Data.Count > 1
                && (item.Data[1]?.StartsWith("psed", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Looks up the partner in two steps. First it tries another OPC with the same OpcPairId.
        /// Failing that, it matches the tag stored in this OPC's Data[11] against other OPCs'
        /// Data[2]. The item itself is excluded by the item != opc test.
        /// </summary>
        public static DrawingItem GetPairedOpc(
            List<DrawingItem> allItems,
            DrawingItem opc)
        {
            if (allItems == null || opc == null || !IsOpc(opc))
                return null;

            if (!string.IsNullOrWhiteSpace(opc.OpcPairId))
            {
                var byPairId = allItems.FirstOrDefault(item =>
                    item != opc
                    && IsOpc(item)
                    && string.Equals(item.OpcPairId, opc.OpcPairId, StringComparison.OrdinalIgnoreCase));

                if (byPairId != null)
                    return byPairId;
            }

            // The tag fallback finds a partner even when OpcPairId is blank. Example: OpcPairId ""
            // and Data[11] "A-12" return the OPC whose Data[2] is "A-12". A missing, blank or
            // "<empty>" Data[11] returns null.
            string pairedTag = opc.Data.Count > 11
                ? opc.Data[11]?.Trim() ?? ""
                : "";

            if (IsEmpty(pairedTag))
                return null;

            return allItems.FirstOrDefault(item =>
                item != opc
                && IsOpc(item)
                && string.Equals(item.Data[2], pairedTag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resets the link fields that SyncOpcSheetLinkInfo fills in. Because sync calls this first
        /// for every OPC, names left over from a removed pair do not survive.
        /// </summary>
        public static void ClearOpcSheetLinkInfo(DrawingItem opc)
        {
            if (!IsOpc(opc))
                return;

            // Visual display fields used by the Properties Panel.
            // A display value of "<empty>" is not the same as a saved empty Sheet ID.
            opc.OpcToSheetName = "<empty>";
            opc.OpcFromSheetName = "<empty>";
            opc.OpcConnectedSheetName = "<empty>";
            opc.OpcToItemName = "<empty>";
            opc.OpcFromItemName = "<empty>";
            opc.OpcConnectedItemName = "<empty>";

            // The stored sheet ids are reset to "", unlike the display names above.
            opc.OpcToSheetId = "";
            opc.OpcFromSheetId = "";
        }

        /// <summary>
        /// Rebuilds the sheet and item display fields on every OPC in the list. Each OPC is
        /// cleared, its partner is found, and the partner's SheetId is looked up in flowSheets.
        /// Senders fill the To fields and receivers fill the From fields. Item names are then
        /// derived from the master pipe's remote-endpoint slots.
        /// </summary>
        public static void SyncOpcSheetLinkInfo(
            List<DrawingItem> allItems,
            IReadOnlyList<FlowSheetInfo> flowSheets)
        {
            if (allItems == null || flowSheets == null)
                return;

            var opcs = allItems.Where(IsOpc).ToList();

            foreach (DrawingItem opc in opcs)
            {
                ClearOpcSheetLinkInfo(opc);

                DrawingItem pairedOpc = GetPairedOpc(allItems, opc);
                if (pairedOpc == null)
                    continue;

                // With a blank partner SheetId the sheet fields keep the cleared values from
                // ClearOpcSheetLinkInfo.
                string remoteSheetId = pairedOpc.SheetId?.Trim() ?? "";

                if (!string.IsNullOrWhiteSpace(remoteSheetId))
                {
                    FlowSheetInfo remoteSheet = flowSheets.FirstOrDefault(sheet =>
                        string.Equals(sheet.Id, remoteSheetId, StringComparison.OrdinalIgnoreCase));

                    // If the id matches no sheet, or the sheet name is blank, the name shows
                    // "<empty>". The unmatched id is still stored in OpcToSheetId or
                    // OpcFromSheetId.
                    string remoteSheetName =
                        string.IsNullOrWhiteSpace(remoteSheet?.Name)
                            ? "<empty>"
                            : remoteSheet.Name.Trim();

                    // This is set for any role, including unknown. The To and From fields below
                    // are set only for an assigned role.
                    opc.OpcConnectedSheetName = remoteSheetName;

                    if (IsOpcs(opc))
                    {
                        opc.OpcToSheetId = remoteSheetId;
                        opc.OpcToSheetName = remoteSheetName;
                    }
                    else if (IsOpcr(opc))
                    {
                        opc.OpcFromSheetId = remoteSheetId;
                        opc.OpcFromSheetName = remoteSheetName;
                    }
                }

                // Item names need the master pipe, and the master pipe is reached only through a
                // pair id. A pair linked only by Data[11] tags keeps "<empty>" item names.
                if (string.IsNullOrWhiteSpace(opc.OpcPairId))
                    continue;

                DrawingItem masterPipe = GetMasterPipe(allItems, opc.OpcPairId);
                if (masterPipe == null)
                    continue;

                bool senderSide =
                    string.Equals(masterPipe.ContinuationSide, "Start", StringComparison.OrdinalIgnoreCase);
                bool receiverSide =
                    string.Equals(masterPipe.ContinuationSide, "End", StringComparison.OrdinalIgnoreCase);

                // A pipe with no recorded side has no remote-endpoint slot to read, so its OPCs
                // keep "<empty>" item names.
                if (!senderSide && !receiverSide)
                    continue;

                // With side "Start" the remote tag is read from slot 381 and the local tag from
                // slot 382. With "End" the two are swapped, matching where
                // TryFinalizeCreatedConnector writes the remote tag for each side.
                string localTag = senderSide
                    ? masterPipe.Data.ElementAtOrDefault(382) ?? ""
                    : masterPipe.Data.ElementAtOrDefault(381) ?? "";

                string remoteTag = senderSide
                    ? masterPipe.Data.ElementAtOrDefault(381) ?? ""
                    : masterPipe.Data.ElementAtOrDefault(382) ?? "";

                // A sender's To item is filled only when the pair's continuation exists and its
                // MasterConnectorId points back to this master. Otherwise the name stays
                // "<empty>", showing the remote side is not finished.
                if (IsOpcs(opc))
                {
                    DrawingItem psed = GetPsed(allItems, opc.OpcPairId);

                    if (psed != null && string.Equals(psed.MasterConnectorId, masterPipe.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        opc.OpcToItemName = GetConnectedShapeName(allItems, remoteTag);
                        opc.OpcConnectedItemName = opc.OpcToItemName;
                    }
                }
                else if (IsOpcr(opc))
                {
                    // A receiver takes its From item from the master's local slot. Unlike the
                    // sender, it needs no continuation connector.
                    opc.OpcFromItemName = GetConnectedShapeName(allItems, localTag);
                    opc.OpcConnectedItemName = opc.OpcFromItemName;
                }
            }
        }

        /// <summary>
        /// Returns the first item that is already an assigned sender with this pair id.
        /// Unknown-role OPCs are never returned, and a blank id returns null.
        /// </summary>
        public static DrawingItem GetOpcs(
            List<DrawingItem> allItems,
            string pairId)
        {
            if (allItems == null || string.IsNullOrWhiteSpace(pairId))
                return null;

            return allItems.FirstOrDefault(item =>
                IsOpcs(item)
                && string.Equals(item.OpcPairId, pairId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Mirrors GetOpcs for the receiver role. It returns the first match only, so a second
        /// receiver sharing the id is ignored.
        /// </summary>
        public static DrawingItem GetOpcr(
            List<DrawingItem> allItems,
            string pairId)
        {
            if (allItems == null || string.IsNullOrWhiteSpace(pairId))
                return null;

            return allItems.FirstOrDefault(item =>
                IsOpcr(item)
                && string.Equals(item.OpcPairId, pairId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds the connector drawn to an OPC. It first reads role slots: Data[3] for a sender,
        /// Data[4] for a receiver, and both for an unknown role. It then falls back to a search by
        /// tag. The result can be any "CON" item, so callers check IsPhysicalPipe themselves.
        /// </summary>
        public static DrawingItem GetVisualConnectorForOpc(
            List<DrawingItem> allItems,
            DrawingItem opc)
        {
            if (allItems == null || opc?.Data == null || !IsOpc(opc))
                return null;

            var roleSlots = IsOpcs(opc)
                ? new[] { 3 }
                : IsOpcr(opc)
                    ? new[] { 4 }
                    : new[] { 3, 4 };

            foreach (int roleSlot in roleSlots)
            {
                string roleRawTag = opc.Data.Count > roleSlot
                    ? opc.Data[roleSlot]?.Trim() ?? ""
                    : "";

                // A slot value needs a leading "o" or "i" and at least one more character.
                // Example: "oP-101" becomes "P-101", which is matched against "CON" items'
                // Data[2]. A lone "o" is skipped.
                if (roleRawTag.Length >= 2
                    && (roleRawTag.StartsWith("o", StringComparison.OrdinalIgnoreCase)
                        || roleRawTag.StartsWith("i", StringComparison.OrdinalIgnoreCase)))
                {
                    string prefixedConnectorTag = roleRawTag.Substring(1);

                    DrawingItem prefixedConnector = allItems.FirstOrDefault(item =>
                        item?.Data != null
                        && item.Data.Count > 2
                        && (item.Data[0]?.StartsWith("CON", StringComparison.OrdinalIgnoreCase) ?? false)
                        && string.Equals(item.Data[2], prefixedConnectorTag, StringComparison.OrdinalIgnoreCase));

                    if (prefixedConnector != null)
                        return prefixedConnector;
                }
            }

            string opcTag = opc.Data.Count > 2
                ? opc.Data[2] ?? ""
                : "";

            // Fallback: a "CON" item on the same SheetId whose slot 391 or 392 holds the OPC's
            // Data[2] tag. Limiting the search to one sheet stops a same-tagged connector on
            // another sheet from matching.
            return allItems.FirstOrDefault(item =>
                item?.Data != null
                && item.Data.Count > Math.Max(391, 392)
                && (item.Data[0]?.StartsWith("CON", StringComparison.OrdinalIgnoreCase) ?? false)
                && string.Equals(item.SheetId, opc.SheetId, StringComparison.OrdinalIgnoreCase)
                && (string.Equals(item.Data[391], opcTag, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Data[392], opcTag, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Finds the pair's master pipe, and needs an assigned sender to do so. It first tries a
        /// registered pipe that carries this pair id, names the sender in ConnectedOpcId and has no
        /// MasterConnectorId.
        /// </summary>
        public static DrawingItem GetMasterPipe(
            List<DrawingItem> allItems,
            string pairId)
        {
            if (allItems == null || string.IsNullOrWhiteSpace(pairId))
                return null;

            DrawingItem opcs = GetOpcs(allItems, pairId);
            if (opcs == null)
                return null;

            DrawingItem masterPipe = allItems.FirstOrDefault(item =>
                IsPhysicalPipe(item)
                && string.Equals(item.OpcPairId, pairId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.ConnectedOpcId, opcs.Id, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(item.MasterConnectorId));

            if (masterPipe != null)
                return masterPipe;

            // Fallback: the sender's drawn connector, if it is a physical pipe, even when it was
            // never registered. A pipe drawn before pairing therefore still blocks a second master
            // in TryEvaluateConnectorCreation.
            DrawingItem visualConnector = GetVisualConnectorForOpc(allItems, opcs);
            if (!IsPhysicalPipe(visualConnector))
                return null;

            return visualConnector;
        }

        public static DrawingItem GetPsed(
            List<DrawingItem> allItems,
            string pairId)
        {
            // Returns the first continuation connector carrying the pair id. A blank id returns
            // null, which TryUnpair relies on.
            if (allItems == null || string.IsNullOrWhiteSpace(pairId))
                return null;

            return allItems.FirstOrDefault(item =>
                IsPsed(item)
                && string.Equals(item.OpcPairId, pairId, StringComparison.OrdinalIgnoreCase));
        }

        public static DrawingItem GetMasterForPsed(
            List<DrawingItem> allItems,
            DrawingItem psed)
        {
            // Follows the continuation's MasterConnectorId to a pipe with that Id. It returns null
            // when the id is blank or the target is not a physical pipe.
            if (allItems == null
                || !IsPsed(psed)
                || string.IsNullOrWhiteSpace(psed.MasterConnectorId))
            {
                return null;
            }

            return allItems.FirstOrDefault(item =>
                IsPhysicalPipe(item)
                && string.Equals(item.Id, psed.MasterConnectorId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks a connector before it is created. Starting at an OPC means a continuation from a
        /// paired receiver. Ending at an OPC means a master pipe into a sender or unknown-role OPC.
        /// When neither end is an OPC it simply succeeds. The out values are meant to be passed on
        /// to TryFinalizeCreatedConnector.
        /// </summary>
        public static bool TryEvaluateConnectorCreation(
            List<DrawingItem> allItems,
            DrawingItem fromShape,
            DrawingItem toShape,
            out bool createPsed,
            out DrawingItem opcs,
            out DrawingItem opcr,
            out DrawingItem masterPipe,
            out string message)
        {
            // All outs are assigned before any check, so every early return leaves defined values,
            // with message as the only non-empty one.
            createPsed = false;
            opcs = null;
            opcr = null;
            masterPipe = null;
            message = "";

            if (allItems == null || fromShape == null || toShape == null)
            {
                message = "The connector endpoints could not be identified.";
                return false;
            }

            bool fromIsOpc = IsOpc(fromShape);
            bool toIsOpc = IsOpc(toShape);

            if (fromIsOpc && toIsOpc)
            {
                message = "Two off-page connectors cannot be connected directly.";
                return false;
            }

            if (fromIsOpc)
            {
                if (IsOpcs(fromShape))
                {
                    message = "An OPC Sender can only be selected as the end point of a connector.";
                    return false;
                }

                if (IsOpcRoleUnknown(fromShape))
                {
                    message = "Pair this OPC with a Sender before creating the continuation segment.";
                    return false;
                }

                // Senders and unknown roles were rejected above, so fromShape is an assigned
                // receiver at this point.
                opcr = fromShape;

                if (string.IsNullOrWhiteSpace(opcr.OpcPairId))
                {
                    message = "Pair the OPC Receiver with an OPC Sender first.";
                    return false;
                }

                // GetPairedOpc can also match by Data[11] tag, so the partner's role is checked
                // explicitly.
                DrawingItem pairedSender = GetPairedOpc(allItems, opcr);
                if (pairedSender == null || !IsOpcs(pairedSender))
                {
                    message = "The paired OPC Sender could not be found.";
                    return false;
                }

                opcs = pairedSender;

                // Any connector already attached to the receiver, whatever its type, blocks a
                // second continuation.
                if (GetVisualConnectorForOpc(allItems, opcr) != null)
                {
                    message = "The OPC Receiver '" + opcr.Data[2] + "' already has a continuation segment.";
                    return false;
                }

                // A continuation needs an existing master. It is found through the pair id via the
                // sender, so the pair must already have a registered or drawn sender pipe.
                masterPipe = GetMasterPipe(allItems, opcr.OpcPairId);
                if (masterPipe == null)
                {
                    message = "Create the sender-side master pipe first.";
                    return false;
                }

                if (GetPsed(allItems, opcr.OpcPairId) != null)
                {
                    message = "A continuation segment already exists for this OPC pair.";
                    return false;
                }

                createPsed = true;
                return true;
            }

            // An unknown-role OPC is accepted here as the end point. TryFinalizeCreatedConnector
            // later promotes it to Sender.
            if (toIsOpc)
            {
                if (IsOpcr(toShape))
                {
                    message = "An OPC Receiver can only be selected as the start point of a connector.";
                    return false;
                }

                opcs = toShape;

                if (GetVisualConnectorForOpc(allItems, opcs) != null)
                {
                    message = "The OPC Sender '" + opcs.Data[2] + "' already has a master pipe.";
                    return false;
                }

                // An unpaired end-point OPC skips the partner checks, so opcr stays null and only
                // the role change happens during finalization.
                if (!string.IsNullOrWhiteSpace(opcs.OpcPairId))
                {
                    DrawingItem pairedOpc = GetPairedOpc(allItems, opcs);
                    if (pairedOpc == null)
                    {
                        message = "The paired OPC could not be found.";
                        return false;
                    }

                    if (IsOpcs(pairedOpc))
                    {
                        message = "The paired OPC is already assigned as a Sender.";
                        return false;
                    }

                    opcr = pairedOpc;

                    if (GetMasterPipe(allItems, opcs.OpcPairId) != null)
                    {
                        message = "A master pipe already exists for this OPC pair.";
                        return false;
                    }
                }
            }

            // Reached for plain equipment-to-equipment connectors and for valid connectors ending
            // at an OPC. In both cases createPsed stays false.
            return true;
        }

        /// <summary>
        /// Applies the evaluated plan once the connector exists. In the master path it promotes
        /// roles and, for a paired sender, registers the connector as master, restoring roles on
        /// any failure. In the continuation path it links the connector to the receiver and the
        /// master and copies the remote endpoint onto the master.
        /// </summary>
        public static bool TryFinalizeCreatedConnector(
            List<DrawingItem> allItems,
            DrawingItem connector,
            DrawingItem fromShape,
            DrawingItem toShape,
            bool createPsed,
            DrawingItem opcs,
            DrawingItem opcr,
            DrawingItem masterPipe,
            out string message)
        {
            message = "";

            if (connector == null || fromShape == null || toShape == null)
            {
                message = "The connector could not be finalized.";
                return false;
            }

            if (!createPsed)
            {
                // No sender means an ordinary connector with nothing to link.
                if (opcs == null)
                    return true;

                DrawingItem pairedOpc = string.IsNullOrWhiteSpace(opcs.OpcPairId)
                    ? null
                    : GetPairedOpc(allItems, opcs);

                // These snapshots are captured by the local RestoreRoles, so every failure below
                // can undo the role changes made so far.
                string oldOpcsRole = opcs.OpcRole;
                string oldPairedRole = pairedOpc?.OpcRole ?? "";

                void RestoreRoles()
                {
                    opcs.OpcRole = oldOpcsRole;
                    if (pairedOpc != null)
                        pairedOpc.OpcRole = oldPairedRole;
                }

                if (IsOpcr(opcs))
                {
                    message = "The selected off-page connector is already assigned as a Receiver.";
                    return false;
                }

                // After promotion the IsOpcs check below can fail only when opcs is not an OPC
                // item at all.
                if (IsOpcRoleUnknown(opcs))
                    opcs.OpcRole = SenderRole;

                if (!IsOpcs(opcs))
                {
                    RestoreRoles();
                    message = "The selected off-page connector could not be assigned as a Sender.";
                    return false;
                }

                // An unpaired sender gets its role but its pipe is not registered here.
                // TryChangePair registers the sender's drawn pipe when the pair is formed later.
                if (!string.IsNullOrWhiteSpace(opcs.OpcPairId))
                {
                    if (pairedOpc == null)
                    {
                        RestoreRoles();
                        message = "The paired OPC could not be found.";
                        return false;
                    }

                    if (IsOpcs(pairedOpc))
                    {
                        RestoreRoles();
                        message = "The paired OPC is already assigned as a Sender.";
                        return false;
                    }

                    if (IsOpcRoleUnknown(pairedOpc))
                        pairedOpc.OpcRole = ReceiverRole;

                    if (!IsOpcr(pairedOpc))
                    {
                        RestoreRoles();
                        message = "The paired OPC could not be assigned as a Receiver.";
                        return false;
                    }

                    // Registration fails if the connector is not a physical pipe or neither slot
                    // 391 nor 392 holds the sender's tag. The message then comes from
                    // TryRegisterMasterPipe.
                    if (!TryRegisterMasterPipe(connector, opcs, opcs.OpcPairId, out message))
                    {
                        RestoreRoles();
                        return false;
                    }
                }

                return true;
            }

            if (!IsPsed(connector))
            {
                message = "The continuation connector type is invalid.";
                return false;
            }

            if (opcr == null || !IsOpcr(opcr))
            {
                message = "The OPC Receiver could not be identified.";
                return false;
            }

            if (masterPipe == null || !IsPhysicalPipe(masterPipe))
            {
                message = "The sender-side master pipe could not be found.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(masterPipe.ContinuationSide))
            {
                message = "The master pipe continuation side is not defined.";
                return false;
            }

            // Identifies the receiver end by reference. If the receiver is the start shape, the
            // far end's tag and side come from slots 392 and 394. Otherwise they come from 391 and
            // 393.
            bool fromIsOpc = ReferenceEquals(fromShape, opcr);
            DrawingItem remoteShape = fromIsOpc ? toShape : fromShape;

            string remoteConnectionTag = fromIsOpc
                ? connector.Data[392] ?? ""
                : connector.Data[391] ?? "";

            string remoteHexrSide = fromIsOpc
                ? connector.Data[394] ?? "<empty>"
                : connector.Data[393] ?? "<empty>";

            // The far end must carry a tag and must not be an OPC. This stops a continuation from
            // running straight into another off-page connector.
            if (string.IsNullOrWhiteSpace(remoteConnectionTag) || IsOpc(remoteShape))
            {
                message = "The receiver-side continuation must connect to a normal equipment item.";
                return false;
            }

            // A null slot already became "<empty>" above. This covers blank strings, so the master
            // never stores a blank side.
            if (string.IsNullOrWhiteSpace(remoteHexrSide))
                remoteHexrSide = "<empty>";

            // The continuation points to its receiver and its master. PsedConnectorId and
            // ContinuationSide are master-only fields, so they are cleared here.
            connector.OpcPairId = opcr.OpcPairId;
            connector.ConnectedOpcId = opcr.Id;
            connector.MasterConnectorId = masterPipe.Id;
            connector.PsedConnectorId = "";
            connector.ContinuationSide = "";

            // The continuation's own endpoint slots are blanked, because the remote endpoint is
            // recorded only on the master.
            connector.Data[381] = "<empty>";
            connector.Data[382] = "<empty>";
            connector.Data[383] = "<empty>";
            connector.Data[384] = "<empty>";

            masterPipe.PsedConnectorId = connector.Id;

            // Example: side "Start", the receiver as the start shape, connector Data[392] "E-5"
            // and Data[394] "<empty>". The master gets Data[381] "E-5" and Data[383] "<empty>".
            if (string.Equals(masterPipe.ContinuationSide, "Start", StringComparison.OrdinalIgnoreCase))
            {
                masterPipe.Data[381] = remoteConnectionTag;
                masterPipe.Data[383] = remoteHexrSide;
            }
            else if (string.Equals(masterPipe.ContinuationSide, "End", StringComparison.OrdinalIgnoreCase))
            {
                masterPipe.Data[382] = remoteConnectionTag;
                masterPipe.Data[384] = remoteHexrSide;
            }
            else
            {
                message = "The master pipe continuation side is invalid.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pairs or unpairs two OPCs. A null new partner means unpair. Otherwise it checks type,
        /// self-pairing, an existing different partner and a partner paired elsewhere, then assigns
        /// a role to one unknown side and validates the attached connectors. Last, it writes the
        /// pair id and tags and registers the sender's pipe, undoing everything if registration
        /// fails.
        /// </summary>
        public static bool TryChangePair(
            List<DrawingItem> allItems,
            DrawingItem currentOpc,
            DrawingItem newOppositeOpc,
            out DrawingItem psedToDelete,
            out string message)
        {
            psedToDelete = null;
            message = "";

            if (allItems == null || currentOpc == null || !IsOpc(currentOpc))
            {
                message = "The selected item is not a valid off-page connector.";
                return false;
            }

            // The previous partner is found by pair id or by Data[11] tag, so tag-only links also
            // count as existing pairs.
            DrawingItem previousOpposite = GetPairedOpc(allItems, currentOpc);

            if (newOppositeOpc == null)
                return TryUnpair(allItems, currentOpc, previousOpposite, out psedToDelete, out message);

            if (!IsOpc(newOppositeOpc))
            {
                message = "The selected pair item is not an off-page connector.";
                return false;
            }

            if (ReferenceEquals(currentOpc, newOppositeOpc))
            {
                message = "An off-page connector cannot be paired with itself.";
                return false;
            }

            // Re-selecting the current partner passes, which lets an existing pair be re-applied.
            // ResolveOrCreatePairId then keeps the shared id.
            if (previousOpposite != null && !ReferenceEquals(previousOpposite, newOppositeOpc))
            {
                message = "Set the current OPC connection to <empty> before selecting another connector.";
                return false;
            }

            DrawingItem otherExistingPair = GetPairedOpc(allItems, newOppositeOpc);
            if (otherExistingPair != null && !ReferenceEquals(otherExistingPair, currentOpc))
            {
                message =
                    $"The off-page connector '{newOppositeOpc.Data[2]}' is already paired with " +
                    $"'{otherExistingPair.Data[2]}'.";
                return false;
            }

            string originalCurrentRole = currentOpc.OpcRole;
            string originalOppositeRole = newOppositeOpc.OpcRole;

            void RestoreRoles()
            {
                currentOpc.OpcRole = originalCurrentRole;
                newOppositeOpc.OpcRole = originalOppositeRole;
            }

            // Same roles are rejected before any role is changed, so nothing needs restoring here.
            if ((IsOpcs(currentOpc) && IsOpcs(newOppositeOpc))
                || (IsOpcr(currentOpc) && IsOpcr(newOppositeOpc)))
            {
                message = "Two OPCs with the same role cannot be paired.";
                return false;
            }

            // Assign a role only to an endpoint whose role is unknown.
            if (IsOpcRoleUnknown(currentOpc) && IsOpcs(newOppositeOpc))
                currentOpc.OpcRole = ReceiverRole;
            else if (IsOpcRoleUnknown(currentOpc) && IsOpcr(newOppositeOpc))
                currentOpc.OpcRole = SenderRole;
            else if (IsOpcs(currentOpc) && IsOpcRoleUnknown(newOppositeOpc))
                newOppositeOpc.OpcRole = ReceiverRole;
            else if (IsOpcr(currentOpc) && IsOpcRoleUnknown(newOppositeOpc))
                newOppositeOpc.OpcRole = SenderRole;

            // After assignment, either both ends have roles or both are still unknown. The null
            // check below covers any other combination.
            DrawingItem senderOpc =
                IsOpcs(currentOpc) ? currentOpc :
                IsOpcs(newOppositeOpc) ? newOppositeOpc : null;

            DrawingItem receiverOpc =
                IsOpcr(currentOpc) ? currentOpc :
                IsOpcr(newOppositeOpc) ? newOppositeOpc : null;

            DrawingItem senderConnector = senderOpc != null
                ? GetVisualConnectorForOpc(allItems, senderOpc)
                : null;

            DrawingItem receiverConnector = receiverOpc != null
                ? GetVisualConnectorForOpc(allItems, receiverOpc)
                : null;

            // A pair between two unknown-role OPCs is allowed only when neither has a connector.
            // Their roles stay unassigned, but the pair id and tags are still written below.
            if (senderOpc == null && receiverOpc == null)
            {
                // Modifying unconnected, unassigned OPC objects is fine, but
                // they cannot form a complete pair.
                if (GetVisualConnectorForOpc(allItems, currentOpc) != null
                    || GetVisualConnectorForOpc(allItems, newOppositeOpc) != null)
                {
                    RestoreRoles();
                    message =
                        "An unassigned OPC with an existing connector cannot create an unassigned pair.";
                    return false;
                }
            }
            else
            {
                if (senderOpc == null || receiverOpc == null)
                {
                    RestoreRoles();
                    message = "The OPC Sender and Receiver roles could not be resolved.";
                    return false;
                }

                // If the receiver has its own connector, the pair already has at least two
                // visual connectors: receiver-side PSED plus sender-side master pipe.
                if (receiverConnector != null)
                {
                    RestoreRoles();
                    message =
                        "The OPC Receiver '" + receiverOpc.Data[2] +
                        "' already has a connector.\n\n" +
                        "Remove the receiver-side connector before creating this pair.";
                    return false;
                }

                if (senderConnector != null && !IsPhysicalPipe(senderConnector))
                {
                    RestoreRoles();
                    message =
                        "The OPC Sender '" + senderOpc.Data[2] +
                        "' is connected to an invalid connector type.\n\n" +
                        "Only a physical pipe can be registered as the master pipe.";
                    return false;
                }

                // The sender's pipe must name the sender's tag in slot 391 or 392 so that
                // TryRegisterMasterPipe can record its continuation side.
                if (senderConnector != null
                    && !TryGetConnectedSide(senderConnector, senderOpc, out _))
                {
                    RestoreRoles();
                    message = "The sender-side pipe endpoint could not be identified.";
                    return false;
                }
            }

            // Snapshots taken for rollback if master registration fails after the fields below are
            // written.
            string oldCurrentPairId = currentOpc.OpcPairId;
            string oldCurrentPairedTag = currentOpc.Data[11];
            string oldOppositePairId = newOppositeOpc.OpcPairId;
            string oldOppositePairedTag = newOppositeOpc.Data[11];

            string pairId = ResolveOrCreatePairId(allItems, currentOpc, newOppositeOpc);

            // Complete relation must be updated after both roles are known.
            currentOpc.OpcPairId = pairId;
            newOppositeOpc.OpcPairId = pairId;
            // The tags are written crosswise so that GetPairedOpc's Data[11] fallback finds each
            // side. Example: tags "A" and "B" give current Data[11] "B" and partner Data[11] "A".
            currentOpc.Data[11] = newOppositeOpc.Data[2];
            newOppositeOpc.Data[11] = currentOpc.Data[2];

            if (senderConnector != null)
            {
                if (!TryRegisterMasterPipe(senderConnector, senderOpc, pairId, out message))
                {
                    currentOpc.OpcPairId = oldCurrentPairId;
                    currentOpc.Data[11] = oldCurrentPairedTag;
                    newOppositeOpc.OpcPairId = oldOppositePairId;
                    newOppositeOpc.Data[11] = oldOppositePairedTag;
                    RestoreRoles();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Marks a physical pipe as the master of a sender's pair. The side comes from
        /// TryGetConnectedSide: "Start" when slot 391 holds the sender's tag, "End" for slot 392.
        /// Any earlier continuation link and remote endpoint on the pipe are cleared.
        /// </summary>
        public static bool TryRegisterMasterPipe(
            DrawingItem masterPipe,
            DrawingItem opcs,
            string pairId,
            out string message)
        {
            message = "";

            if (!IsPhysicalPipe(masterPipe))
            {
                message = "Only a physical pipe can be registered as the master pipe.";
                return false;
            }

            if (!IsOpcs(opcs))
            {
                message = "The master pipe must be connected to an OPC Sender.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(pairId))
            {
                message = "The OPC Pair ID is empty.";
                return false;
            }

            if (!TryGetConnectedSide(masterPipe, opcs, out string side))
            {
                message = "The master pipe is not visually connected to the OPC Sender.";
                return false;
            }

            masterPipe.OpcPairId = pairId;
            masterPipe.ConnectedOpcId = opcs.Id;
            masterPipe.MasterConnectorId = "";
            masterPipe.PsedConnectorId = "";
            masterPipe.ContinuationSide = side;
            // This must follow the ContinuationSide assignment, because the clear picks slots
            // 381/383 or 382/384 by that side.
            ClearMasterRemoteEndpoint(masterPipe);

            return true;
        }

        /// <summary>
        /// Blanks the remote-endpoint slots for the pipe's recorded side and drops the continuation
        /// link. With no valid side the slots are left alone, but PsedConnectorId is still cleared.
        /// Non-pipes are ignored.
        /// </summary>
        public static void ClearMasterRemoteEndpoint(DrawingItem masterPipe)
        {
            if (!IsPhysicalPipe(masterPipe))
                return;

            if (string.Equals(masterPipe.ContinuationSide, "Start", StringComparison.OrdinalIgnoreCase))
            {
                masterPipe.Data[381] = "<empty>";
                masterPipe.Data[383] = "<empty>";
            }
            else if (string.Equals(masterPipe.ContinuationSide, "End", StringComparison.OrdinalIgnoreCase))
            {
                masterPipe.Data[382] = "<empty>";
                masterPipe.Data[384] = "<empty>";
            }

            masterPipe.PsedConnectorId = "";
        }

        /// <summary>
        /// Updates a master's remote endpoint when its continuation's far end changes. It needs
        /// more than 384 Data entries on both items, a non-empty remote tag and a master with a
        /// valid side. Any failed check returns false before anything is written.
        /// </summary>
        public static bool TrySetMasterRemoteEndpointForPsed(
            List<DrawingItem> allItems,
            DrawingItem psed,
            string remoteTag,
            string remoteHexrSide)
        {
            if (allItems == null
                || !IsPsed(psed)
                || psed.Data == null
                || psed.Data.Count <= 384
                || IsEmpty(remoteTag))
            {
                return false;
            }

            DrawingItem master = GetMasterForPsed(allItems, psed);
            if (master?.Data == null || master.Data.Count <= 384)
                return false;

            bool senderSide =
                string.Equals(master.ContinuationSide, "Start", StringComparison.OrdinalIgnoreCase);
            bool receiverSide =
                string.Equals(master.ContinuationSide, "End", StringComparison.OrdinalIgnoreCase);

            if (!senderSide && !receiverSide)
                return false;

            // A blank or "<empty>" side is stored as "<empty>". A blank tag was already rejected
            // above.
            remoteHexrSide = IsEmpty(remoteHexrSide)
                ? "<empty>"
                : remoteHexrSide;

            // The continuation's own slots are blanked here, as in TryFinalizeCreatedConnector, so
            // the endpoint lives only on the master.
            psed.Data[381] = "<empty>";
            psed.Data[382] = "<empty>";
            psed.Data[383] = "<empty>";
            psed.Data[384] = "<empty>";

            if (senderSide)
            {
                master.Data[381] = remoteTag;
                master.Data[383] = remoteHexrSide;
            }
            else
            {
                master.Data[382] = remoteTag;
                master.Data[384] = remoteHexrSide;
            }

            return true;
        }

        /// <summary>
        /// Clears the five link fields only, not Data slots. Callers run ClearMasterRemoteEndpoint
        /// first, because that method reads ContinuationSide, which this one erases.
        /// </summary>
        public static void ClearConnectorRelation(DrawingItem connector)
        {
            if (connector == null)
                return;

            connector.OpcPairId = "";
            connector.ConnectedOpcId = "";
            connector.MasterConnectorId = "";
            connector.PsedConnectorId = "";
            connector.ContinuationSide = "";
        }

        /// <summary>
        /// Sets an OPC's role to "" only when it has no pair id, its Data[11] is blank or
        /// "&lt;empty&gt;", and no connector is found for it. Any of these keeps the role.
        /// </summary>
        public static void ResetUnusedOpcRoles(List<DrawingItem> allItems)
        {
            if (allItems == null)
                return;

            foreach (DrawingItem opc in allItems.Where(IsOpc).ToList())
            {
                string currentPairedTag = opc.Data.Count > 11
                    ? opc.Data[11]?.Trim() ?? ""
                    : "";

                bool hasRelation = !string.IsNullOrWhiteSpace(opc.OpcPairId)
                                   || !IsEmpty(currentPairedTag);

                bool hasConnector = GetVisualConnectorForOpc(allItems, opc) != null;

                if (!hasRelation && !hasConnector)
                    opc.OpcRole = "";
            }
        }

        /// <summary>
        /// Repairs roles and pipe links after items are added or removed. Each distinct, trimmed
        /// pair id (compared ignoring case) keeps its state only if it has a sender whose drawn
        /// connector is a physical pipe attached by slot 391 or 392. Otherwise its pipes lose their
        /// master links and its OPCs lose their roles.
        /// </summary>
        public static void NormalizeOpcRolesAfterTopologyChange(List<DrawingItem> allItems)
        {
            if (allItems == null)
                return;

            ResetUnusedOpcRoles(allItems);

            foreach (string pairId in allItems
                         .Where(IsOpc)
                         .Select(opc => opc.OpcPairId?.Trim() ?? "")
                         .Where(id => !string.IsNullOrWhiteSpace(id))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .ToList())
            {
                var opcsInPair = allItems
                    .Where(item =>
                        IsOpc(item)
                        && string.Equals(item.OpcPairId, pairId, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                DrawingItem sender = opcsInPair.FirstOrDefault(IsOpcs);
                DrawingItem senderConnector = sender != null
                    ? GetVisualConnectorForOpc(allItems, sender)
                    : null;

                if (sender == null
                    || !IsPhysicalPipe(senderConnector)
                    || !TryGetConnectedSide(senderConnector, sender, out _))
                {
                    // Pipes are matched by pair id or by ConnectedOpcId naming the sender, so a
                    // pipe registered to this sender under another id is also cleared.
                    foreach (DrawingItem connector in allItems.Where(item =>
                                 IsPhysicalPipe(item)
                                 && (string.Equals(item.OpcPairId, pairId, StringComparison.OrdinalIgnoreCase)
                                     || (sender != null
                                         && string.Equals(item.ConnectedOpcId, sender.Id, StringComparison.OrdinalIgnoreCase)))).ToList())
                    {
                        ClearMasterRemoteEndpoint(connector);
                        ClearConnectorRelation(connector);
                    }

                    // Only roles are cleared here. Pair ids and Data[11] tags stay, so the pair
                    // can become valid again once a proper sender pipe exists.
                    foreach (DrawingItem opc in opcsInPair)
                        opc.OpcRole = "";
                }
            }

            ResetUnusedOpcRoles(allItems);
        }

        /// <summary>
        /// Breaks a pair. The pair id comes from the current OPC, or from its old partner when the
        /// current one has none. The master pipe is cleared, and the pair's continuation is
        /// returned to the caller through psedToDelete rather than removed here. It always returns
        /// true.
        /// </summary>
        private static bool TryUnpair(
            List<DrawingItem> allItems,
            DrawingItem currentOpc,
            DrawingItem oldOppositeOpc,
            out DrawingItem psedToDelete,
            out string message)
        {
            psedToDelete = null;
            message = "";

            string pairId = currentOpc.OpcPairId ?? "";
            if (string.IsNullOrWhiteSpace(pairId) && oldOppositeOpc != null)
                pairId = oldOppositeOpc.OpcPairId ?? "";

            // A blank pair id makes both lookups return null, so tag-only pairs clear no pipe.
            DrawingItem masterPipe = GetMasterPipe(allItems, pairId);
            psedToDelete = GetPsed(allItems, pairId);

            if (masterPipe != null)
            {
                ClearMasterRemoteEndpoint(masterPipe);
                ClearConnectorRelation(masterPipe);
            }

            if (!string.IsNullOrWhiteSpace(pairId))
            {
                foreach (DrawingItem opc in allItems.Where(item =>
                             IsOpc(item)
                             && string.Equals(item.OpcPairId, pairId, StringComparison.OrdinalIgnoreCase)))
                {
                    opc.OpcPairId = "";
                    // Data[11] is set to "<empty>" rather than ""; IsEmpty treats both as
                    // unpaired.
                    opc.Data[11] = "<empty>";
                }
            }
            else
            {
                currentOpc.OpcPairId = "";
                currentOpc.Data[11] = "<empty>";

                if (oldOppositeOpc != null)
                {
                    oldOppositeOpc.OpcPairId = "";
                    oldOppositeOpc.Data[11] = "<empty>";
                }
            }

            // Preserve OPC roles if a physical connector is still visually attached.
            ResetUnusedOpcRoles(allItems);
            return true;
        }

        /// <summary>
        /// Compares the OPC's Data[2] tag with connector slot 391 first, then slot 392, ignoring
        /// case. If both slots hold the tag, the result is "Start".
        /// </summary>
        internal static bool TryGetConnectedSide(
            DrawingItem connector,
            DrawingItem opc,
            out string side)
        {
            side = "";

            if (connector?.Data == null || opc?.Data == null)
                return false;

            string opcTag = opc.Data.Count > 2 ? opc.Data[2] ?? "" : "";

            if (connector.Data.Count > 391
                && string.Equals(connector.Data[391], opcTag, StringComparison.OrdinalIgnoreCase))
            {
                side = "Start";
                return true;
            }

            if (connector.Data.Count > 392
                && string.Equals(connector.Data[392], opcTag, StringComparison.OrdinalIgnoreCase))
            {
                side = "End";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the id when both OPCs already share a non-blank one. Otherwise it builds
        /// "OPCPAIR_" plus the first eight hex digits of a new GUID, upper-cased, and retries while
        /// any item already uses that id.
        /// </summary>
        private static string ResolveOrCreatePairId(
            List<DrawingItem> allItems,
            DrawingItem opcs,
            DrawingItem opcr)
        {
            if (!string.IsNullOrWhiteSpace(opcs.OpcPairId)
                && string.Equals(opcs.OpcPairId, opcr.OpcPairId, StringComparison.OrdinalIgnoreCase))
            {
                return opcs.OpcPairId;
            }

            string pairId;
            do
            {
                pairId = "OPCPAIR_" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            }
            while (allItems.Any(item => string.Equals(item.OpcPairId, pairId, StringComparison.OrdinalIgnoreCase)));

            return pairId;
        }

        /// <summary>
        /// Trims the tag and matches it against Data[2] of "SHP" items that are not OPCs. It
        /// returns that shape's own Data[2] text, or "&lt;empty&gt;" when the tag is empty or
        /// unmatched.
        /// </summary>
        private static string GetConnectedShapeName(
            List<DrawingItem> allItems,
            string tag)
        {
            if (allItems == null || IsEmpty(tag))
                return "<empty>";

            string targetTag = tag.Trim();

            DrawingItem item = allItems.FirstOrDefault(shape =>
                shape?.Data != null
                && shape.Data.Count > 2
                && (shape.Data[0]?.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) ?? false)
                && !IsOpc(shape)
                && string.Equals(shape.Data[2], targetTag, StringComparison.OrdinalIgnoreCase));

            return item?.Data[2] ?? "<empty>";
        }

        /// <summary>
        /// Treats null, whitespace and the literal "&lt;empty&gt;" (any case) as empty, since the
        /// Data slots use "&lt;empty&gt;" as their blank marker.
        /// </summary>
        private static bool IsEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                   || string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------
        // Virtual PSED compatibility helpers
        // ---------------------------------------------------------

        public static DrawingItem GetPsedForMaster(
            List<DrawingItem> allItems,
            DrawingItem masterPipe)
        {
            // Prefers the continuation named by the master's PsedConnectorId. Otherwise it takes
            // the first continuation whose MasterConnectorId is this pipe or whose pair id matches
            // the master's non-blank pair id.
            if (allItems == null || !IsPhysicalPipe(masterPipe))
                return null;

            if (!string.IsNullOrWhiteSpace(masterPipe.PsedConnectorId))
            {
                DrawingItem item = allItems.FirstOrDefault(candidate =>
                    IsPsed(candidate)
                    && string.Equals(candidate.Id, masterPipe.PsedConnectorId, StringComparison.OrdinalIgnoreCase));

                if (item != null)
                    return item;
            }

            return allItems.FirstOrDefault(item =>
                IsPsed(item)
                && (string.Equals(item.MasterConnectorId, masterPipe.Id, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(masterPipe.OpcPairId)
                        && string.Equals(item.OpcPairId, masterPipe.OpcPairId, StringComparison.OrdinalIgnoreCase))));
        }

        public static void ClearPsedRelationBeforeDelete(
            List<DrawingItem> allItems,
            DrawingItem psed)
        {
            // Only the master's endpoint slots and PsedConnectorId are cleared. The master must
            // still be in allItems for GetMasterForPsed to find it.
            if (allItems == null || !IsPsed(psed))
                return;

            DrawingItem master = GetMasterForPsed(allItems, psed);
            if (master != null)
                ClearMasterRemoteEndpoint(master);
        }

        /// <summary>
        /// Maps a raw connection value to a physical pipe. One leading "i" or "o" is stripped when
        /// more characters follow, and the rest is matched against Data[2] of pipes and
        /// continuations. Example: "oP-7" looks up "P-7". If that is a continuation, its master is
        /// returned.
        /// </summary>
        public static DrawingItem ResolvePhysicalPipeFromConnection(
            List<DrawingItem> allItems,
            string rawConnection)
        {
            if (allItems == null || string.IsNullOrWhiteSpace(rawConnection))
                return null;

            string tag = rawConnection.Trim();

            if (tag.StartsWith("i", StringComparison.OrdinalIgnoreCase)
                || tag.StartsWith("o", StringComparison.OrdinalIgnoreCase))
            {
                if (tag.Length > 1)
                    tag = tag.Substring(1).Trim();
            }

            if (IsEmpty(tag))
                return null;

            DrawingItem item = allItems.FirstOrDefault(candidate =>
                candidate?.Data != null
                && candidate.Data.Count > 2
                && (IsPhysicalPipe(candidate) || IsPsed(candidate))
                && string.Equals(candidate.Data[2]?.Trim(), tag, StringComparison.OrdinalIgnoreCase));

            if (IsPsed(item))
                return GetMasterForPsed(allItems, item);

            return IsPhysicalPipe(item) ? item : null;
        }

        /// <summary>
        /// Returns the first shape slot, from 3 up to 22 or the last index if Data is shorter,
        /// whose connection resolves to the given pipe's Id. It returns -1 when none does.
        /// Continuations resolve to their master, so a slot naming the continuation also matches
        /// the master pipe.
        /// </summary>
        public static int FindConnectedSlotForPhysicalPipe(
            DrawingItem shape,
            List<DrawingItem> allItems,
            DrawingItem physicalPipe)
        {
            if (shape?.Data == null || allItems == null || physicalPipe == null)
                return -1;

            // Example: a shape with 10 Data entries gives maxSlot 9. With 3 or fewer entries the
            // loop does not run and the method returns -1.
            int maxSlot = Math.Min(22, shape.Data.Count - 1);

            for (int slot = 3; slot <= maxSlot; slot++)
            {
                DrawingItem resolved = ResolvePhysicalPipeFromConnection(allItems, shape.Data[slot]);

                if (resolved != null
                    && string.Equals(resolved.Id, physicalPipe.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return slot;
                }
            }

            return -1;
        }
    }
}
