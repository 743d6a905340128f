/*
 * Routes a pipe on a grid of 20-unit cells from startConnector to an end point with
 * AStarPathfinder. Without isFinal it draws an orange dashed preview. With isFinal it builds a
 * full connector DrawingItem, checks and finalizes it through OffPageConnectionCore, retires the
 * replaced pipe when reconnecting, and adds the new item to AllItems and the 2D, 3D, grid and
 * workbook views. The method snaps both ends to cells, skips previews whose cells have not
 * changed, and routes around a copy of shapeObstacleMap and of the existing segments and corners.
 * It then clears the previous preview and branches. When a NativePipeAttempt is passed, nothing is
 * clamped and no message box is shown: every rejection throws PesPipeRejectedException and
 * cancellation is checked. The call relies on state held across calls:
 * _lastPreviewStartGrid/_lastPreviewEndGrid, previewPathLines, the reconnect fields and
 * goalConnector.
 */
#nullable enable
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OBLELIX;


public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
{
    /// <summary>
    /// endPt is in FlowSheet coordinates. isFinal commits a connector instead of previewing. A
    /// non-null attempt turns every warning and silent return after the first guard into a
    /// PesPipeRejectedException, and it can also supply the start point.
    /// </summary>
    private void DrawPreviewPath(Point endPt, bool isFinal = false, NativePipeAttempt? attempt = null)
    {
        LogAutoCaller();

        // With no start connector or obstacle map there is nothing to route, so the call does
        // nothing and does not throw, even when an attempt is running.
        if (startConnector == null || shapeObstacleMap == null)
            return;

        // Cancellation is checked here before any state changes and once more right after routing.
        // After that second check the call runs to its end.
        attempt?.Token.ThrowIfCancellationRequested();

        // Convert the start point and end point to grid coordinates
        Point startPt = attempt?.StartPoint ?? startConnector.TranslatePoint(new Point(startConnector.Width / 2, startConnector.Height / 2), FlowSheet);
        // The start point is the attempt's StartPoint, or else the centre of startConnector in
        // FlowSheet coordinates. Math.Round rounds halves to even, so a start at (130, 47) gives
        // 6.5 → 6 and 2.35 → 2, which is cell (6, 2).
        Point startGrid = new Point((int)Math.Round(startPt.X / 20), (int)Math.Round(startPt.Y / 20));

        // Ensure mouse cursor is clipped within the grid bounds
        int gridWidth = Math.Max(0, GRID_WIDTH);
        // Math.Clamp throws when its maximum is below its minimum, so a negative grid size is
        // raised to 0 first. A size of 0 pins the end to cell 0.
        int gridHeight = Math.Max(0, GRID_HEIGHT);

        int gridEndX = (int)Math.Round(endPt.X / 20);
        int gridEndY = (int)Math.Round(endPt.Y / 20);
        // An interactive drag clamps the end cell into 0..GRID_WIDTH and 0..GRID_HEIGHT, bounds
        // included, so the preview follows the edge when the cursor leaves the canvas. An attempt
        // is not clamped: both its start and end cells must lie within the obstacle map's
        // dimensions, or it is rejected with "connection_rejected".
        if (attempt == null)
        {
            gridEndX = Math.Clamp(gridEndX, 0, gridWidth);
            gridEndY = Math.Clamp(gridEndY, 0, gridHeight);
        }
        else if (startGrid.X < 0 || startGrid.Y < 0 ||
            startGrid.X >= shapeObstacleMap.GetLength(0) || startGrid.Y >= shapeObstacleMap.GetLength(1) ||
            gridEndX < 0 || gridEndY < 0 ||
            gridEndX >= shapeObstacleMap.GetLength(0) || gridEndY >= shapeObstacleMap.GetLength(1))
        {
            throw new PesPipeRejectedException("Endpoint is outside routing grid.", "connection_rejected");
        }

        Point Grid_endPt = new Point(gridEndX, gridEndY);

        // Mouse moves inside one cell give the same cell pair, so rerouting is skipped and the
        // preview already on screen stays. A final call always goes on, so a click on the cell
        // already previewed still commits.
        if (!isFinal &&
            _lastPreviewStartGrid is Point previousStart &&
            _lastPreviewEndGrid is Point previousEnd &&
            previousStart == startGrid &&
            previousEnd == Grid_endPt)
        {
            return;
        }


        // The cache is updated for final calls too. A preview with the same cells just after a
        // commit is therefore skipped until the end cell changes.
        _lastPreviewStartGrid = startGrid;
        _lastPreviewEndGrid = Grid_endPt;

        // This second log entry is written only by calls that got past the repeat check.
        LogAutoCaller();


        // Clone obstacle map & reserve start and end points
        bool[,] obstacleMap = (bool[,])shapeObstacleMap.Clone();
        // Opening the start and end cells on the copy lets a route leave and enter blocked cells
        // without changing shapeObstacleMap for later calls.
        obstacleMap[(int)startGrid.X, (int)startGrid.Y] = false;
        obstacleMap[(int)Grid_endPt.X, (int)Grid_endPt.Y] = false;

        // Convert all existing segments into HashSet for sharing map
        HashSet<(int x1, int y1, int x2, int y2)> existingSegmentsSet =
            new HashSet<(int, int, int, int)>(_connSegmentsAll);

        // Convert all existing corners into HashSet for sharing map 
        HashSet<(int x, int y)> existingCornersSet =
            new HashSet<(int, int)>(_connCornersAll);

        // If we are reconnecting an anchor, the pipe we are moving shouldn't block its own target spot.
        // We must create temporary sets that exclude the segments of the pipe currently being moved.
        foreach (var reconnectSource in _reconnectObstacle)
        {
            // Names without recorded segments or corners are passed over. Only the local copies
            // lose entries; _connSegmentsAll and _connCornersAll keep them.
            if (_connSegmentsByName.TryGetValue(reconnectSource, out var segmentsToRemove))
            {
                foreach (var seg in segmentsToRemove) existingSegmentsSet.Remove(seg);
            }

            if (_connCornersByName.TryGetValue(reconnectSource, out var cornersToRemove))
            {
                foreach (var cor in cornersToRemove) existingCornersSet.Remove(cor);
            }
        }

        // --- Run hybrid routing ---
        List<Point> gridPath = AStarPathfinder.FindPath(startGrid, Grid_endPt, obstacleMap, existingSegmentsSet, 20, existingCornersSet);
        // This is the last cancellation check; routing is the only step between the two checks.
        attempt?.Token.ThrowIfCancellationRequested();
        // A preview that finds no route returns before the clearing below, so the previous preview
        // stays on screen. An attempt is rejected with "route_not_found" instead.
        if (gridPath == null || gridPath.Count < 2)
        {
            if (attempt != null)
                throw new PesPipeRejectedException("Native A* found no route between the requested ports.", "route_not_found");
            return;
        }

        // Clear old preview
        foreach (var line in previewPathLines)
            FlowSheet.Children.Remove(line);
        // This also runs for final calls, so a commit removes the dashed preview before the real
        // connector is drawn.
        previewPathLines.Clear();

        // Convert grid points back to canvas-aligned real positions
        var linePoints = gridPath
            .Select(p => new Point(p.X - 10, p.Y - 10))
            .ToList();

        // Create path geometry
        var figure = new PathFigure
        {
            StartPoint = linePoints[0],
            Segments = { new PolyLineSegment(linePoints.Skip(1), true) }
        };

        // The figure is one open polyline that starts at the first point and passes through each
        // later one. Each path point is shifted by −10 on both axes, half of the 20-unit step used
        // to pick cells. Only the preview branch uses this geometry; the final branch passes
        // linePoints to SetConnectorPathPoints.
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        // Detect reconnect-mode and use existing TagNumber 
        bool isReconnecting =
            _isReconnecting &&
            _reconnectItem != null &&
            !string.IsNullOrWhiteSpace(_reconnectName);


        // A reconnect keeps the old item's Id when it is not blank. Any other connector gets
        // "CON_" plus the first 8 of the 32 lowercase hex digits of a new GUID in "N" format.
        string connId = (isReconnecting && !string.IsNullOrWhiteSpace(_reconnectItem!.Id))
                    ? _reconnectItem.Id
                    : ("CON_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Data starts as 5000 null slots. Every default below treats null as "not set", so indexed
        // writes up to 532 are in range and only untouched slots are filled. The item is built for
        // previews too, but only the final branch uses it.
        var connectorItem = new DrawingItem
        {
            Id = connId,
            Data = new List<string>(new string[5000]),
            SheetId = _activeFlowSheetId
        };

        // This default type can later be replaced by the reconnected item's own type, or by
        // "psed01" when the evaluation asks for a continuation shape.
        string pipeType = IsNonNewtonian ? "prnn01" : "prli01";

        // All of these stay null or false for previews. The final branch fills them from the
        // evaluation's out parameters.
        DrawingItem? startShape = null;
        DrawingItem? GoalShape = null;
        DrawingItem? startShapeSourceEndpoint = null;
        DrawingItem? goalShapeTargetEndpoint = null;
        DrawingItem? sourceMasterPipe = null;
        bool createPsedShape = false;
        if (isFinal)
        {
            // goalConnector is read from the field, not from endPt; both ellipses must resolve to
            // shapes before anything is evaluated.
            startShape = GetShapeFromConnectorEllipse(startConnector);
            GoalShape = GetShapeFromConnectorEllipse(goalConnector);
            if (startShape == null || GoalShape == null)
            {
                if (attempt != null)
                    throw new PesPipeRejectedException("The connector endpoints could not be identified.", "connection_rejected");
                MessageBox.Show(
                    "The connector endpoints could not be identified.",
                    "Connector Creation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // During a reconnect the pipe being replaced is left out of the list given to the
            // evaluation, so its existing connection is not weighed against the new one. Otherwise
            // AllItems is passed unchanged.
            if (!OffPageConnectionCore.TryEvaluateConnectorCreation(
                    isReconnecting && _reconnectItem != null
                        ? AllItems.Where(item => item != _reconnectItem).ToList()
                        : AllItems,
                    startShape,
                    GoalShape,
                    out createPsedShape,
                    out startShapeSourceEndpoint,
                    out goalShapeTargetEndpoint,
                    out sourceMasterPipe,
                    out string createEvaluationError))
            {
                if (attempt != null)
                    throw new PesPipeRejectedException(createEvaluationError, "connection_rejected");
                MessageBox.Show(
                    createEvaluationError,
                    "Connector Creation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (isReconnecting && _reconnectItem != null)
            {
                // The reconnect check below throws when an attempt is running and otherwise
                // shows a message box.
                bool existingIsPsed = OffPageConnectionCore.IsPsed(_reconnectItem);
                // A reconnect must keep the item's kind: continuation-shape creation must match
                // IsPsed of the old item. When it does, the type is copied from the old item's
                // Data[1], so a reconnected pipe keeps its type whatever IsNonNewtonian now says.
                if (createPsedShape != existingIsPsed)
                {
                    if (attempt != null)
                        throw new PesPipeRejectedException("Reconnection cannot change a physical pipe into a continuation segment or vice versa.", "connection_rejected");
                    MessageBox.Show(
                        "Reconnection cannot change a physical pipe into a continuation segment or vice versa.",
                        "Connector Reconnection",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                pipeType = _reconnectItem.Data[1];
            }
            else if (createPsedShape)
            {
                pipeType = "psed01";
            }

            // Slots 0 to 2 are set before the defaults, so the null-only fills below never touch
            // them. Data[2] keeps the old name on reconnect and otherwise comes from
            // GetNextConnectorTag for the chosen type.
            connectorItem.Data[0] = connectorItem.Id;
            connectorItem.Data[1] = pipeType;
            connectorItem.Data[2] = isReconnecting
                ? _reconnectName!
                : GetNextConnectorTag(pipeType);
            // For attempts, the tag must be unique across all items, compared case-insensitively.
            // A reconnection keeps _reconnectName while the old pipe is still in AllItems at this
            // point, so the old pipe is left out of this comparison.
            if (attempt != null)
            {
                if (AllItems.Any(i => !(isReconnecting && i == _reconnectItem) && string.Equals(i.Data.ElementAtOrDefault(2), connectorItem.Data[2], StringComparison.OrdinalIgnoreCase)))
                    throw new PesPipeRejectedException("Native pipe tag is not unique.", "connection_rejected");
                // The candidate is recorded before the path points, defaults and finalization, so
                // an attempt rejected by a later check still holds this item.
                attempt.Candidate = connectorItem;
            }
            // This runs before the default fills, and those fill only null slots, so any slot it
            // writes keeps its value.
            SetConnectorPathPoints(connectorItem, linePoints);

            // 1d. Fill the connector.Data values with their defaults
            if (pipeType == "prli01")
            {
                // prli01 defaults are "<empty>" in most slots, "-" at 5, 8 and 9, "Fitting" at 14
                // and "HTFS" at 54. psed01, and any other type carried over by a reconnect, gets
                // none of these.
                if (connectorItem.Data[3] == null) connectorItem.Data[3] = "<empty>";
                if (connectorItem.Data[4] == null) connectorItem.Data[4] = "<empty>";
                if (connectorItem.Data[5] == null) connectorItem.Data[5] = "-";
                if (connectorItem.Data[6] == null) connectorItem.Data[6] = "<empty>";
                if (connectorItem.Data[7] == null) connectorItem.Data[7] = "<empty>";
                if (connectorItem.Data[8] == null) connectorItem.Data[8] = "-";
                if (connectorItem.Data[9] == null) connectorItem.Data[9] = "-";
                if (connectorItem.Data[10] == null) connectorItem.Data[10] = "<empty>";
                if (connectorItem.Data[11] == null) connectorItem.Data[11] = "<empty>";
                if (connectorItem.Data[13] == null) connectorItem.Data[13] = "<empty>";
                if (connectorItem.Data[14] == null) connectorItem.Data[14] = "Fitting";
                if (connectorItem.Data[15] == null) connectorItem.Data[15] = "<empty>";
                if (connectorItem.Data[20] == null) connectorItem.Data[20] = "<empty>";
                if (connectorItem.Data[21] == null) connectorItem.Data[21] = "<empty>";
                if (connectorItem.Data[22] == null) connectorItem.Data[22] = "<empty>";
                if (connectorItem.Data[23] == null) connectorItem.Data[23] = "<empty>";
                if (connectorItem.Data[24] == null) connectorItem.Data[24] = "<empty>";
                if (connectorItem.Data[35] == null) connectorItem.Data[35] = "<empty>";
                if (connectorItem.Data[36] == null) connectorItem.Data[36] = "<empty>";
                if (connectorItem.Data[38] == null) connectorItem.Data[38] = "<empty>";
                if (connectorItem.Data[39] == null) connectorItem.Data[39] = "<empty>";
                if (connectorItem.Data[40] == null) connectorItem.Data[40] = "<empty>";
                if (connectorItem.Data[54] == null) connectorItem.Data[54] = "HTFS";
                if (connectorItem.Data[110] == null) connectorItem.Data[110] = "<empty>";

                if (connectorItem.Data[112] == null) connectorItem.Data[112] = "<empty>";
                if (connectorItem.Data[113] == null) connectorItem.Data[113] = "<empty>";
                if (connectorItem.Data[114] == null) connectorItem.Data[114] = "<empty>";
                if (connectorItem.Data[118] == null) connectorItem.Data[118] = "<empty>";
                if (connectorItem.Data[120] == null) connectorItem.Data[120] = "<empty>";
                if (connectorItem.Data[125] == null) connectorItem.Data[125] = "<empty>";
                if (connectorItem.Data[127] == null) connectorItem.Data[127] = "<empty>";
                if (connectorItem.Data[128] == null) connectorItem.Data[128] = "<empty>";
                if (connectorItem.Data[140] == null) connectorItem.Data[140] = "<empty>";
                if (connectorItem.Data[143] == null) connectorItem.Data[143] = "<empty>";
                if (connectorItem.Data[144] == null) connectorItem.Data[144] = "<empty>";
                if (connectorItem.Data[145] == null) connectorItem.Data[145] = "<empty>";

                if (connectorItem.Data[211] == null) connectorItem.Data[211] = "<empty>";
                if (connectorItem.Data[214] == null) connectorItem.Data[214] = "<empty>";
                if (connectorItem.Data[216] == null) connectorItem.Data[216] = "<empty>";
                // The loop bounds are inclusive, so this covers the 39 slots 223 through 261.
                for (int i = 223; i <= 261; i++)
                {
                    if (connectorItem.Data[i] == null) connectorItem.Data[i] = "<empty>";
                }

                if (connectorItem.Data[212] == null) connectorItem.Data[212] = "prliE100";
                // Each of the three visibility slots, 409, 410 and 419, reads a UserSetItem entry
                // (211, 430 and 703 for prli01). Exactly "visible" gives "show"; any other value,
                // null included, gives "hide".
                if (AppSettings.GlobalProjectData.UserSetItem.Data[211] == "visible")
                {
                    if (connectorItem.Data[409] == null) connectorItem.Data[409] = "show";
                }
                else
                {
                    if (connectorItem.Data[409] == null) connectorItem.Data[409] = "hide";
                }
                if (AppSettings.GlobalProjectData.UserSetItem.Data[430] == "visible")
                {
                    if (connectorItem.Data[410] == null) connectorItem.Data[410] = "show";
                }
                else
                {
                    if (connectorItem.Data[410] == null) connectorItem.Data[410] = "hide";
                }
                if (AppSettings.GlobalProjectData.UserSetItem.Data[703] == "visible")
                {
                    if (connectorItem.Data[419] == null) connectorItem.Data[419] = "show";
                }
                else
                {
                    if (connectorItem.Data[419] == null) connectorItem.Data[419] = "hide";
                }

            }
            else if (pipeType == "prnn01")
            {
                // prnn01 fills the same slots as prli01, except that 35, 39, 40, 128, 140 and 143
                // to 145 default to "-" instead of "<empty>", and slot 54 gets no default.
                if (connectorItem.Data[3] == null) connectorItem.Data[3] = "<empty>";
                if (connectorItem.Data[4] == null) connectorItem.Data[4] = "<empty>";
                if (connectorItem.Data[5] == null) connectorItem.Data[5] = "-";
                if (connectorItem.Data[6] == null) connectorItem.Data[6] = "<empty>";
                if (connectorItem.Data[7] == null) connectorItem.Data[7] = "<empty>";
                if (connectorItem.Data[8] == null) connectorItem.Data[8] = "-";
                if (connectorItem.Data[9] == null) connectorItem.Data[9] = "-";
                if (connectorItem.Data[10] == null) connectorItem.Data[10] = "<empty>";
                if (connectorItem.Data[11] == null) connectorItem.Data[11] = "<empty>";
                if (connectorItem.Data[13] == null) connectorItem.Data[13] = "<empty>";
                if (connectorItem.Data[14] == null) connectorItem.Data[14] = "Fitting";
                if (connectorItem.Data[15] == null) connectorItem.Data[15] = "<empty>";
                if (connectorItem.Data[20] == null) connectorItem.Data[20] = "<empty>";
                if (connectorItem.Data[21] == null) connectorItem.Data[21] = "<empty>";
                if (connectorItem.Data[22] == null) connectorItem.Data[22] = "<empty>";
                if (connectorItem.Data[23] == null) connectorItem.Data[23] = "<empty>";
                if (connectorItem.Data[24] == null) connectorItem.Data[24] = "<empty>";
                if (connectorItem.Data[35] == null) connectorItem.Data[35] = "-";
                if (connectorItem.Data[36] == null) connectorItem.Data[36] = "<empty>";
                if (connectorItem.Data[38] == null) connectorItem.Data[38] = "<empty>";
                if (connectorItem.Data[39] == null) connectorItem.Data[39] = "-";
                if (connectorItem.Data[40] == null) connectorItem.Data[40] = "-";
                if (connectorItem.Data[110] == null) connectorItem.Data[110] = "<empty>";

                if (connectorItem.Data[112] == null) connectorItem.Data[112] = "<empty>";
                if (connectorItem.Data[113] == null) connectorItem.Data[113] = "<empty>";
                if (connectorItem.Data[114] == null) connectorItem.Data[114] = "<empty>";
                if (connectorItem.Data[118] == null) connectorItem.Data[118] = "<empty>";
                if (connectorItem.Data[120] == null) connectorItem.Data[120] = "<empty>";
                if (connectorItem.Data[125] == null) connectorItem.Data[125] = "<empty>";
                if (connectorItem.Data[127] == null) connectorItem.Data[127] = "<empty>";
                if (connectorItem.Data[128] == null) connectorItem.Data[128] = "-";
                if (connectorItem.Data[140] == null) connectorItem.Data[140] = "-";
                if (connectorItem.Data[143] == null) connectorItem.Data[143] = "-";
                if (connectorItem.Data[144] == null) connectorItem.Data[144] = "-";
                if (connectorItem.Data[145] == null) connectorItem.Data[145] = "-";

                if (connectorItem.Data[211] == null) connectorItem.Data[211] = "<empty>";
                if (connectorItem.Data[214] == null) connectorItem.Data[214] = "<empty>";
                if (connectorItem.Data[216] == null) connectorItem.Data[216] = "<empty>";
                for (int i = 223; i <= 261; i++)
                {
                    if (connectorItem.Data[i] == null) connectorItem.Data[i] = "<empty>";
                }

                // The visibility slots read UserSetItem entries 212, 431 and 718 here, not the
                // 211, 430 and 703 used for prli01.
                if (connectorItem.Data[212] == null) connectorItem.Data[212] = "prnnE100";
                if (AppSettings.GlobalProjectData.UserSetItem.Data[212] == "visible")
                {
                    if (connectorItem.Data[409] == null) connectorItem.Data[409] = "show";
                }
                else
                {
                    if (connectorItem.Data[409] == null) connectorItem.Data[409] = "hide";
                }
                if (AppSettings.GlobalProjectData.UserSetItem.Data[431] == "visible")
                {
                    if (connectorItem.Data[410] == null) connectorItem.Data[410] = "show";
                }
                else
                {
                    if (connectorItem.Data[410] == null) connectorItem.Data[410] = "hide";
                }
                if (AppSettings.GlobalProjectData.UserSetItem.Data[718] == "visible")
                {
                    if (connectorItem.Data[419] == null) connectorItem.Data[419] = "show";
                }
                else
                {
                    if (connectorItem.Data[419] == null) connectorItem.Data[419] = "hide";
                }
            }

            // This applies to every connector that is not a continuation shape, including
            // reconnected types outside the two blocks above.
            if (!createPsedShape)
            {
                if (connectorItem.Data[315] == null) connectorItem.Data[315] = "false";
                if (connectorItem.Data[316] == null) connectorItem.Data[316] = "false";
            }

            // A continuation shape with a master pipe copies slots 421 to 424 from the master
            // whatever they hold, and forces 419 to "hide". Every other case, including a
            // continuation shape without a master, fills those slots only when null: 421 to 423
            // from UserSetItem 321 to 323, and 424 from a fixed literal.
            if (createPsedShape && sourceMasterPipe != null)
            {
                connectorItem.Data[421] = sourceMasterPipe.Data[421];
                connectorItem.Data[422] = sourceMasterPipe.Data[422];
                connectorItem.Data[423] = sourceMasterPipe.Data[423];
                connectorItem.Data[424] = sourceMasterPipe.Data[424];
                connectorItem.Data[419] = "hide";
            }
            else
            {
                if (connectorItem.Data[421] == null) connectorItem.Data[421] = AppSettings.GlobalProjectData.UserSetItem.Data[321];
                if (connectorItem.Data[422] == null) connectorItem.Data[422] = AppSettings.GlobalProjectData.UserSetItem.Data[322];
                if (connectorItem.Data[423] == null) connectorItem.Data[423] = AppSettings.GlobalProjectData.UserSetItem.Data[323];
                if (connectorItem.Data[424] == null) connectorItem.Data[424] = "#747474";
            }
            // Continuation shapes get no defaults for 501 and 532.
            if (!createPsedShape)
            {
                if (connectorItem.Data[501] == null) connectorItem.Data[501] = "0";
                if (connectorItem.Data[532] == null) connectorItem.Data[532] = "false";
            }

            // 2. Set the connector start and end from user inputs
            connectorItem.StartConnector = startConnector!;
            // The ellipses are stored on the item before the endpoint blocks below, which read
            // them back. They are set again after a reconnect and once more before the item is
            // added.
            connectorItem.EndConnector = goalConnector!;

            // 2a. Get source end information and update connector
            if (connectorItem.StartConnector is FrameworkElement sourcevisual &&
                sourcevisual.Tag is Grid sourcegrid &&
                sourcegrid.Tag is DrawingItem sourcevisualItem)
            {
                // The endpoint item is reached through two Tag hops: the ellipse's Tag is a Grid,
                // and that Grid's Tag is the DrawingItem. If either hop fails, slots 381, 391, 393
                // and 383 stay as they were. 391 always receives the source tag; 381 gets
                // "<empty>" for an Opc item.
                connectorItem.Data[381] = OffPageConnectionCore.IsOpc(sourcevisualItem)
                    ? "<empty>"
                    : sourcevisualItem.Data[2];
                connectorItem.Data[391] = sourcevisualItem.Data[2];

                // Now update ExcCoil end type data values
                if (sourcevisualItem.Data[1].StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a hexr source sets tube or shell. An ellipse named "elli3" gives
                    // Substring(4) "3", which parses to 3, so the end is "tube". "elli12", a name
                    // that does not parse, a null name (the ?. yields null, which is not == true)
                    // or a non-ellipse all give "shell".
                    if (connectorItem.StartConnector is Ellipse sourceEllipse &&
                        sourceEllipse.Name?.StartsWith("elli", StringComparison.OrdinalIgnoreCase) == true &&
                        int.TryParse(sourceEllipse.Name.Substring(4), out int excCoilHoverId) &&
                        (excCoilHoverId == 3 || excCoilHoverId == 4))
                    {
                        connectorItem.Data[393] = "tube";
                    }
                    else
                    {
                        connectorItem.Data[393] = "shell";
                    }
                }
                else
                {
                    connectorItem.Data[393] = "<empty>";
                }

                // Also use the same value updated above to the (Another End Type) data value
                connectorItem.Data[383] = OffPageConnectionCore.IsOpc(sourcevisualItem)
                    ? "<empty>"
                    : connectorItem.Data[393]; // ShellOrTube visible name
            }

            // 2b. Get target end information and update connector
            if (connectorItem.EndConnector is FrameworkElement targetvisual &&
                targetvisual.Tag is Grid targetgrid &&
                targetgrid.Tag is DrawingItem targetvisualItem)
            {
                // The target end mirrors the source end, using slots 382, 392, 394 and 384 and the
                // same tube/shell rule on EndConnector.
                connectorItem.Data[382] = OffPageConnectionCore.IsOpc(targetvisualItem)
                    ? "<empty>"
                    : targetvisualItem.Data[2];
                connectorItem.Data[392] = targetvisualItem.Data[2];

                // Now update ExcCoil end type data values
                if (targetvisualItem.Data[1].StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
                {
                    if (connectorItem.EndConnector is Ellipse targetEllipse &&
                        targetEllipse.Name?.StartsWith("elli", StringComparison.OrdinalIgnoreCase) == true &&
                        int.TryParse(targetEllipse.Name.Substring(4), out int excCoilHoverId) &&
                        (excCoilHoverId == 3 || excCoilHoverId == 4))
                    {
                        connectorItem.Data[394] = "tube";
                    }
                    else
                    {
                        connectorItem.Data[394] = "shell";
                    }
                }
                else
                {
                    connectorItem.Data[394] = "<empty>";
                }

                // Also use the same value updated above to the (Another End Type) data value
                connectorItem.Data[384] = OffPageConnectionCore.IsOpc(targetvisualItem)
                    ? "<empty>"
                    : connectorItem.Data[394]; // ShellOrTube visible name
            }

            // Finalize the new child pipe or complete the Replace Source -> pPSD reattachment.
            if (!OffPageConnectionCore.TryFinalizeCreatedConnector(
                    AllItems,
                    connectorItem,
                    startShape,
                    GoalShape,
                    createPsedShape,
                    startShapeSourceEndpoint,
                    goalShapeTargetEndpoint,
                    sourceMasterPipe,
                    out string createValidationError))
            {
                // At this point nothing has been added to AllItems or drawn, and a reconnected
                // pipe is still untouched. Because the preview was cleared earlier, a rejection
                // leaves no path on screen.
                if (attempt != null)
                    throw new PesPipeRejectedException(createValidationError, "connection_rejected");
                MessageBox.Show(
                    createValidationError,
                    "Connector Creation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Update connector private line 2D data
            UpdateShapeDataWithLine(connectorItem);

            // Also, this is a part for replacing upstream or downstream shape feature
            var lineCalculation = new OBLELIX.Models.LineCalculation();

            // The old pipe is retired only after finalization has succeeded, so a rejected
            // reconnect keeps it.
            if (_isReconnecting
                && _reconnectItem != null
                && !string.IsNullOrEmpty(_reconnectName))
            {
                var oldPipe = _reconnectItem;
                string oldName = _reconnectName;
                // Reconnection retirement must clear header-owned
                // visible-pipe references, so capture the old token layout first.
                var oldTokens = oldPipe.Data.ToList();
                // The token copy taken above outlives the old item's removal. It feeds both
                // CopyRanges and RemoveUnusedAnchorsAfterReconnection below.
                RemoveConnectorPath(oldName);

                // Reconnection can retarget an Opc pipe's master.
                // Clear the old remote endpoint itself so pPSD Save cannot recreate it.
                if (OffPageConnectionCore.IsPsed(oldPipe))
                {
                    // The old master's remote endpoint is cleared only when the retired pipe was a
                    // continuation shape and its master differs by Id (case-insensitive) from the
                    // new sourceMasterPipe. With the same master, or with no new master, it is
                    // left as is.
                    var oldMaster = OffPageConnectionCore.GetMasterForPsed(AllItems, oldPipe);
                    if (oldMaster != null
                        && sourceMasterPipe != null
                        && !string.Equals(oldMaster.Id, sourceMasterPipe.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        OffPageConnectionCore.ClearMasterRemoteEndpoint(oldMaster);
                        Win3DRender.RefreshConnector3D(AllItems, oldMaster);
                    }
                }

                // The old item leaves AllItems before the parent scan, and the new item is added
                // only near the end.
                AllItems.Remove(oldPipe);

                // Reassign only exact old connector references in parent anchor items.
                // Do not apply string containment or blanket "o"/"i" mutations to shared header items.
                var parentItems = AllItems.Where(IsConnectorParentItem).ToList();
                foreach (var item in parentItems)
                {
                    // Opc items are scanned in slots 3 to 4 and other parent items in 3 to 22.
                    // With oldName "L7", slots holding exactly "oL7" or "iL7" become "", while
                    // "oL70" stays, because the ordinal comparison requires an exact match. Empty
                    // and null slots are skipped.
                    int lastOffset = OffPageConnectionCore.IsOpc(item) ? 4 : 22;
                    for (int index = 3; index <= lastOffset; index++)
                    {
                        string value = item.Data[index];
                        if (string.IsNullOrEmpty(value))
                            continue;

                        if (string.Equals(value, "o" + oldName, StringComparison.Ordinal) ||
                            string.Equals(value, "i" + oldName, StringComparison.Ordinal))
                        {
                            item.Data[index] = "";
                        }
                    }
                }

                // Reassign to the new item
                connectorItem.StartConnector = startConnector!;
                connectorItem.EndConnector = goalConnector!;

                // 1d. Copy the old pipe's values to the connector.Data values
                if (pipeType == "prli01")
                {
                    // The old pipe's values are copied from the saved tokens, not from the removed
                    // item. The prli01 and prnn01 range lists differ, and any other type copies
                    // nothing here.
                    CopyRanges(oldTokens, connectorItem.Data,
                        (2, 5), (7, 7), (10, 14), (17, 18), (20, 24),
                        (35, 40), (54, 54), (57, 57), (112, 112), (118, 118),
                        (122, 123), (125, 129), (140, 145), (211, 211), (214, 214),
                        (216, 216), (223, 261), (315, 316), (351, 351), (361, 361),
                        (401, 410), (411, 419), (421, 423));
                }
                else if (pipeType == "prnn01")
                {
                    CopyRanges(oldTokens, connectorItem.Data,
                        (2, 5), (7, 7), (10, 14), (17, 18), (20, 22),
                        (24, 24), (36, 36), (38, 38), (112, 112), (118, 118),
                        (122, 123), (125, 127), (129, 129), (141, 141), (143, 143),
                        (211, 211), (214, 214), (216, 216), (223, 261), (315, 316),
                        (351, 351), (361, 361), (401, 410), (411, 419), (421, 423));
                }

                UpdateShapeDataWithLine(connectorItem);

                // This runs after the new item's data is settled and receives the old name, the
                // old tokens and the new item.
                RemoveUnusedAnchorsAfterReconnection(oldName, oldTokens, connectorItem);

            }

            connectorItem.StartConnector = startConnector!;
            connectorItem.EndConnector = goalConnector!;

            // This is read before the add, and it decides both whether the tag goes into filter
            // presets and whether the pipe colour is changed later.
            bool isPsed = OffPageConnectionCore.IsPsed(connectorItem);

            AllItems.Add(connectorItem);
            // The item is added and marked before an attempt's verification, so Verify sees it in
            // AllItems and already drawn. Verified becomes true only if Verify returns without
            // throwing.
            MarkConnectorAsObstacle(connectorItem);
            if (attempt != null)
            {
                DrawConnectorPath(connectorItem.Data[2]);
                attempt.Verify.Invoke(connectorItem);
                attempt.Verified = true;
            }
            // The topology refresh runs in both modes, after the item is in AllItems.
            RefreshOpcTopologyState();

            if (!isPsed)
            {
                // Continuation shapes are kept out of the saved filter presets.
                Win3DFilter.AddTagToSavedFilterPresets(connectorItem.Data[2]);
            }

            // Areas where pipe is just created then update to other tabs, else will be only refresh the data
            if (_isReconnecting &&
                _reconnectItem != null &&
                !string.IsNullOrEmpty(_reconnectName))
            {
                // A reconnect keeps the same tag, so any open prliWindow or prnnWindow still bound
                // to the old item is found by tag. The window is rebound and refreshed only if its
                // kind matches the new item's Data[1] prefix.
                var openPrli = Application.Current.Windows
                    .OfType<prliWindow>()
                    .FirstOrDefault(w => (w.Tag as DrawingItem)?.Data[2] == connectorItem.Data[2]);

                var openPrnn = Application.Current.Windows
                    .OfType<prnnWindow>()
                    .FirstOrDefault(w => (w.Tag as DrawingItem)?.Data[2] == connectorItem.Data[2]);

                if (openPrli != null && connectorItem.Data[1].StartsWith("prli"))
                {
                    openPrli.Tag = connectorItem;
                    openPrli.prliRefreshFromData(connectorItem);
                }

                if (openPrnn != null && connectorItem.Data[1].StartsWith("prnn"))
                {
                    openPrnn.Tag = connectorItem;
                    openPrnn.prnnRefreshFromData(connectorItem);
                }

                // Only the reconnect path leaves the connect mode here.
                ExitCtrlConnectMode();

                // The workbook receives inserts only for prli01 and prnn01, keyed by Data[0], the
                // Id; psed01 and other types are not inserted.
                if (pipeType == "prli01")
                    PipeWorkbookView.Active?.PipeworkRefreshPrli_InsertOne(connectorItem.Data[0]);
                if (pipeType == "prnn01")
                    PipeWorkbookView.Active?.PipeworkRefreshPrnn_InsertOne(connectorItem.Data[0]);
            }
            else
            {
                if (pipeType == "prli01")
                    PipeWorkbookView.Active?.PipeworkRefreshPrli_InsertOne(connectorItem.Data[0]);
                if (pipeType == "prnn01")
                    PipeWorkbookView.Active?.PipeworkRefreshPrnn_InsertOne(connectorItem.Data[0]);
            }

            WinHelper.MarkDirty("Connector new added");

            AddConnectionLabel(connectorItem.Data[2]);
            RefreshDataGrid(connectorItem.Data[2], useSavedPosition: true);

            // Attempts already drew the path before verification, so each mode draws it exactly
            // once.
            if (attempt == null)
                DrawConnectorPath(connectorItem.Data[2]);

            RefreshConnector3DFrom2DChange(connectorItem);

            // Select connector calculation direction
            lineCalculation.SelectConnectorCalculationDirection(AllItems, null);

            // Update RUN button enabled status
            OBLELIX.Models.LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            // Only continuation shapes have their pipe colour changed after drawing.
            if (isPsed)
            {
                ChangePipeColor(connectorItem.Data[2]);
            }

            // A final call ends here, and only the preview branch below adds to previewPathLines.
            RefreshLeftPalette();
            return;
        }
        else
        {
            // Create preview path as real-time
            var previewPath = new System.Windows.Shapes.Path
            {
                Data = geometry,
                Stroke = Brushes.Orange,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                StrokeStartLineCap = PenLineCap.Flat,
                StrokeEndLineCap = PenLineCap.Flat,
                IsHitTestVisible = false
            };
            // Z-index 9000 keeps the preview above children with lower values. With hit testing
            // off, mouse events reach whatever lies underneath. The dash array 2,2 is measured in
            // stroke widths. Keeping the path in previewPathLines lets the next call remove it.
            Panel.SetZIndex(previewPath, 9000);
            FlowSheet.Children.Add(previewPath);
            previewPathLines.Add(previewPath);
        }
    }
}
