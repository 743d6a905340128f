/*
 * Keeps a 3D scene in step with shared project data. It converts grid and far-plane values between
 * two blocks of the project's Data list and copies them into the view model. It rebuilds every
 * shape and pipe route in a fixed order, with progress reporting and cancellation. It reapplies
 * display materials to meshes matched by tag, renames an item's tags in obstacle managers, meshes
 * and overlay labels without rebuilding geometry, and decides whether an item's 3D name label is
 * shown. Most methods read and write AppSettings.GlobalProjectData.UserSetItem.Data, the AllItems
 * list and the view1 viewport, so results depend on those being current.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Fills slots 611–617 and FarPlaneMeterIndex from slots 511–517 and FarPlaneDisplayIndex
        /// by dividing by the factor from UnitSettingWindow.GetA("Length"). An EMPTY_MARK source is
        /// copied through unchanged, so a blank field stays blank. For example, with a factor of
        /// 1000, "2500" in slot 511 becomes "2.5" in slot 611. ToString uses the current culture
        /// for the output text. Render3DApplyUnitChange multiplies in the other direction.
        /// </summary>
        public static void Render3DCalculations1()
        {
            AppSettings.GlobalProjectData.UserSetItem.Data[611] = AppSettings.GlobalProjectData.UserSetItem.Data[511] == CommonDataStatic.EMPTY_MARK
                   ? CommonDataStatic.EMPTY_MARK
                   : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[511]) / UnitSettingWindow.GetA("Length")).ToString(); //render meter to display unit value

            AppSettings.GlobalProjectData.UserSetItem.Data[612] = AppSettings.GlobalProjectData.UserSetItem.Data[512] == CommonDataStatic.EMPTY_MARK
                   ? CommonDataStatic.EMPTY_MARK
                   : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[512]) / UnitSettingWindow.GetA("Length")).ToString(); //render meter to display unit value

            AppSettings.GlobalProjectData.UserSetItem.Data[613] = AppSettings.GlobalProjectData.UserSetItem.Data[513] == CommonDataStatic.EMPTY_MARK
                   ? CommonDataStatic.EMPTY_MARK
                   : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[513]) / UnitSettingWindow.GetA("Length")).ToString(); //render meter to display unit value

            AppSettings.GlobalProjectData.UserSetItem.Data[614] = AppSettings.GlobalProjectData.UserSetItem.Data[514] == CommonDataStatic.EMPTY_MARK
                   ? CommonDataStatic.EMPTY_MARK
                   : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[514]) / UnitSettingWindow.GetA("Length")).ToString(); //render meter to display unit value

            AppSettings.GlobalProjectData.UserSetItem.Data[615] = AppSettings.GlobalProjectData.UserSetItem.Data[515] == CommonDataStatic.EMPTY_MARK
                   ? CommonDataStatic.EMPTY_MARK
                   : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[515]) / UnitSettingWindow.GetA("Length")).ToString(); //render meter to display unit value

            AppSettings.GlobalProjectData.UserSetItem.Data[616] = AppSettings.GlobalProjectData.UserSetItem.Data[516] == CommonDataStatic.EMPTY_MARK
                   ? CommonDataStatic.EMPTY_MARK
                   : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[516]) / UnitSettingWindow.GetA("Length")).ToString(); //render meter to display unit value

            AppSettings.GlobalProjectData.UserSetItem.Data[617] = AppSettings.GlobalProjectData.UserSetItem.Data[517] == CommonDataStatic.EMPTY_MARK
                   ? CommonDataStatic.EMPTY_MARK
                   : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[517]) / UnitSettingWindow.GetA("Length")).ToString(); //render meter to display unit value

            // The far-plane pair uses named indexes instead of literals. It follows the same
            // divide rule, reading FarPlaneDisplayIndex and writing FarPlaneMeterIndex.
            AppSettings.GlobalProjectData.UserSetItem.Data[FarPlaneMeterIndex] = AppSettings.GlobalProjectData.UserSetItem.Data[FarPlaneDisplayIndex] == CommonDataStatic.EMPTY_MARK
                   ? CommonDataStatic.EMPTY_MARK
                   : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[FarPlaneDisplayIndex]) / UnitSettingWindow.GetA("Length")).ToString(); //render meter to display unit value
        }
        public static void Render3DCalculations3()
        {
            
        }
        /// <summary>
        /// Reverses Render3DCalculations1. It fills slots 511–517 and FarPlaneDisplayIndex by
        /// multiplying slots 611–617 and FarPlaneMeterIndex by the same GetA("Length") factor. With
        /// a factor of 1000, "2.5" in slot 611 becomes "2500" in slot 511. If the factor is
        /// unchanged between the two calls, a value goes round the trip back to its start, apart
        /// from floating-point and text formatting.
        /// </summary>
        public static void Render3DApplyUnitChange()
        {
            AppSettings.GlobalProjectData.UserSetItem.Data[511] = AppSettings.GlobalProjectData.UserSetItem.Data[611] == CommonDataStatic.EMPTY_MARK
                 ? CommonDataStatic.EMPTY_MARK
                 : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[611]) * UnitSettingWindow.GetA("Length")).ToString(); //display unit to render meter

            AppSettings.GlobalProjectData.UserSetItem.Data[512] = AppSettings.GlobalProjectData.UserSetItem.Data[612] == CommonDataStatic.EMPTY_MARK
                 ? CommonDataStatic.EMPTY_MARK
                 : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[612]) * UnitSettingWindow.GetA("Length")).ToString(); //display unit to render meter

            AppSettings.GlobalProjectData.UserSetItem.Data[513] = AppSettings.GlobalProjectData.UserSetItem.Data[613] == CommonDataStatic.EMPTY_MARK
                 ? CommonDataStatic.EMPTY_MARK
                 : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[613]) * UnitSettingWindow.GetA("Length")).ToString(); //display unit to render meter

            AppSettings.GlobalProjectData.UserSetItem.Data[514] = AppSettings.GlobalProjectData.UserSetItem.Data[614] == CommonDataStatic.EMPTY_MARK
                 ? CommonDataStatic.EMPTY_MARK
                 : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[614]) * UnitSettingWindow.GetA("Length")).ToString(); //display unit to render meter

            AppSettings.GlobalProjectData.UserSetItem.Data[515] = AppSettings.GlobalProjectData.UserSetItem.Data[615] == CommonDataStatic.EMPTY_MARK
                 ? CommonDataStatic.EMPTY_MARK
                 : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[615]) * UnitSettingWindow.GetA("Length")).ToString(); //display unit to render meter

            AppSettings.GlobalProjectData.UserSetItem.Data[516] = AppSettings.GlobalProjectData.UserSetItem.Data[616] == CommonDataStatic.EMPTY_MARK
                 ? CommonDataStatic.EMPTY_MARK
                 : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[616]) * UnitSettingWindow.GetA("Length")).ToString(); //display unit to render meter

            AppSettings.GlobalProjectData.UserSetItem.Data[517] = AppSettings.GlobalProjectData.UserSetItem.Data[617] == CommonDataStatic.EMPTY_MARK
                 ? CommonDataStatic.EMPTY_MARK
                 : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[617]) * UnitSettingWindow.GetA("Length")).ToString(); //display unit to render meter

            AppSettings.GlobalProjectData.UserSetItem.Data[FarPlaneDisplayIndex] = AppSettings.GlobalProjectData.UserSetItem.Data[FarPlaneMeterIndex] == CommonDataStatic.EMPTY_MARK
                 ? CommonDataStatic.EMPTY_MARK
                 : (CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[FarPlaneMeterIndex]) * UnitSettingWindow.GetA("Length")).ToString(); //display unit to render meter
        }
        /// <summary>
        /// Pushes the stored grid values, slots 511–517, into the view model, falling back to "-".
        /// It then sets the grid unit from slot 1005 and refreshes the far-plane UI, the selected
        /// item's grid and the move-gizmo units. Call it after the Data slots have been written,
        /// for example after Render3DApplyUnitChange, so the UI shows the new numbers.
        /// </summary>
        public void Render3DRefreshFromData()
        {
            viewModel.GridWidth = SafeGet(511, "-");
            viewModel.GridDepth = SafeGet(512, "-");
            viewModel.GridHeight = SafeGet(513, "-");
            viewModel.GridSize = SafeGet(514, "-");
            viewModel.GridX = SafeGet(515, "-");
            viewModel.GridZ = SafeGet(516, "-");
            viewModel.GridY = SafeGet(517, "-");

            viewModel.GridUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];

            RefreshFarPlaneUiFromData();

            // The selected-grid refresh needs an item, so it is skipped when nothing is selected.
            // The item's Data[0] is passed as its key.
            if (_selectedItem != null)
            {
                RefreshSelectedGridByItem(_selectedItem.Data[0]);
            }

            RefreshMoveGizmoUnits();
        }
        /// <summary>
        /// Rebuilds the whole 3D scene in phases that must run in order. It prepares the routing
        /// grid, re-renders every shape, removes old pipe visuals, registers locked pipes from
        /// their saved paths and routes each unlocked pipe. Only then does it draw the visible
        /// pipes from their saved paths, check rendering status and reapply colors. Shapes and
        /// locked pipes are placed before routing so routed pipes see them as occupied space.
        /// Cancellation is checked before each step and surfaces as OperationCanceledException.
        /// </summary>
        public async Task RebuildAllPipeRoutesAsync(
          List<DrawingItem> allItems,
          CancellationToken token
          )
        {
            // SuppressRelatedCollisionRefresh is forced on for the whole rebuild and restored in
            // the finally block. This restore runs even after cancellation or an exception, so a
            // failed rebuild does not leave the flag stuck on.
            bool oldSuppressRelatedCollisionRefresh = SuppressRelatedCollisionRefresh;
            SuppressRelatedCollisionRefresh = true;

            try
            {
                var shapes = allItems
                    .Where(IsShapeItem)
                    .ToList();

                // Sorted by diameter, largest first, then by tag, so larger pipes are routed
                // before smaller ones and the order is repeatable between runs. Pipes with no
                // usable diameter sort as 0 and go last.
                var pipes = allItems
                    .Where(IsConnectorItem)
                    .OrderByDescending(GetPipeSortDiameter)
                    .ThenBy(GetItemTag)
                    .ToList();

                // A pipe whose tag is in the locked set keeps its saved path and is never
                // rerouted. Every other pipe is routed again.
                var lockedRouteTags = Win3DRouteLock.GetLockedRouteTags();

                var lockedPipes = pipes
                    .Where(p => lockedRouteTags.Contains(GetItemTag(p)))
                    .ToList();

                var pipesToRebuild = pipes
                    .Where(p => !lockedRouteTags.Contains(GetItemTag(p)))
                    .ToList();

                // Only drawing visible pipes is not enough.
                // BFS rebuild must include hidden pipes too,
                // because hidden pipes still occupy 3D obstacle space.
                // Otherwise visible pipes later pass through hidden pipe routes.
                var visiblePipes = pipes
                    .Where(p => IsTagVisibleInCurrentFilter(GetItemTag(p)))
                    .ToList();

                // Sizes the progress bar. For example, 3 shapes, 1 locked pipe, 4 pipes to rebuild
                // and 2 visible pipes give 1+3+1+4+2+1+1+1 = 14.
                int total =
                    1 +                 // Prepare grid
                    shapes.Count +      // Render shapes
                    lockedPipes.Count +
                    pipesToRebuild.Count +  // Route pipes
                    visiblePipes.Count +    // Draw pipes
                    1 +                 // Check shape rendering
                    1 +                 // Check pipe rendering
                    1;                  // Colors

                // Cancelling from the progress window calls Cancel on _rebuildCts. The loops below
                // only stop at their checks of the token that was passed in.
                using (var prog = new AppProgressTracker(
                    owner: this,
                    totalSteps: total,
                    title: "Rebuild 3D Routes",
                    initialMessage: "Rebuilding pipe routes...",
                    onCancelRequested: () => _rebuildCts?.Cancel()
                ))
                {
                    token.ThrowIfCancellationRequested();

                    prog.ReportTask("Preparing 3D routing grid...");

                    // Cached shape bounds are cleared before the grid is set up again, so the
                    // shape render below recomputes them.
                    Shape3DRenderer.ShapeBoundsManager.InvalidateAll();

                    AppSettings.Configure3DRoutingGridFromProject(true);

                    RefreshGroundForPlotPlanUnderlay();
                    RenderReferenceImage3D();

                    prog.StepTask("Prepared 3D routing grid.");
                    await prog.YieldUI();

                    int shapeNo = 0;

                    foreach (var item in shapes)
                    {
                        token.ThrowIfCancellationRequested();

                        shapeNo++;
                        string tag = GetItemTag(item);

                        prog.ReportTask($"Rendering shape {shapeNo}/{shapes.Count}: {tag}");

                        RerenderShape3D(item);

                        prog.StepTask($"Rendered shape: {tag}");
                        await prog.YieldUI();
                    }

                    // Old visuals are removed for every pipe, hidden ones included. Only
                    // visiblePipes get drawn again later, so hidden pipes end up with routes but
                    // no visuals.
                    RemoveConnectorVisualsOnly(pipes);

                    int lockedNo = 0;

                    foreach (var item in lockedPipes)
                    {
                        token.ThrowIfCancellationRequested();

                        lockedNo++;
                        string tag = GetItemTag(item);

                        prog.ReportTask($"Keeping locked pipe {lockedNo}/{lockedPipes.Count}: {tag}");

                        // Locked pipes are registered as obstacles from their saved path before
                        // any unlocked pipe is routed. Without this, new routes could pass through
                        // them.
                        Connector3DRenderer.RegisterPipeObstacleFromSavedPathOnly(
                            allItems,
                            item,
                            true
                        );

                        prog.StepTask($"Kept locked pipe: {tag}");
                        await prog.YieldUI();
                    }

                    int pipeNo = 0;

                    foreach (var item in pipesToRebuild)
                    {
                        token.ThrowIfCancellationRequested();

                        pipeNo++;
                        string tag = GetItemTag(item);
                        double diameter = GetPipeSortDiameter(item);

                        prog.ReportTask(
                            $"Routing pipe {pipeNo}/{pipesToRebuild.Count}: {tag} / Diameter {diameter:0.###}"
                        );

                        // Runs in diameter order, so each pipe is routed around the shapes, the
                        // locked pipes and the pipes already routed in this loop.
                        Connector3DRenderer.RenderPipe(view1, allItems, item, false);

                        prog.StepTask($"Routed pipe: {tag}");
                        await prog.YieldUI();
                    }

                    int drawNo = 0;

                    foreach (var item in visiblePipes)
                    {
                        token.ThrowIfCancellationRequested();

                        drawNo++;
                        string tag = GetItemTag(item);

                        prog.ReportTask($"Drawing pipe {drawNo}/{visiblePipes.Count}: {tag}");

                        // Drawing happens in a separate pass after all routing. Each visible pipe
                        // is drawn from the path saved by the routing pass, not routed again.
                        Connector3DRenderer.RenderPipeFromSavedPathOnly(
                            view1,
                            allItems,
                            item,
                            true,
                            false
                        );

                        prog.StepTask($"Drawn pipe: {tag}");
                        await prog.YieldUI();
                    }

                    token.ThrowIfCancellationRequested();

                    prog.ReportTask("Checking pipe rendering status...");

                    Connector3DRenderer.CheckAllConnectorRenderingStatus(allItems);

                    prog.StepTask("Checked pipe rendering status.");
                    await prog.YieldUI();

                    prog.ReportTask("Checking shape rendering status...");

                    Shape3DRenderer.CheckAllShapeRenderingStatus(allItems);
                    RefreshLeftPalette();

                    prog.StepTask("Checked shape rendering status.");
                    await prog.YieldUI();

                    token.ThrowIfCancellationRequested();

                    prog.ReportTask("Applying 3D colors...");

                    ApplyMaterialOnlyColors();
                    RefreshAll3DNameLabels();

                    prog.StepTask("Applied 3D colors.");
                    await prog.YieldUI();

                    token.ThrowIfCancellationRequested();

                    prog.ReportTask("Updating FlowSheet colors...");

                    // Slot 320 is lower-cased and trimmed before comparison, so "Rendering Status"
                    // also matches. A null value counts as empty.
                    string colorCode =
                        (AppSettings.GlobalProjectData.UserSetItem.Data[320] ?? "")
                        .ToLower()
                        .Trim();

                    if (colorCode == "rendering status")
                    {
                        MainWindow.PipeColorUpdateAsColorOption();
                        prog.StepTask("Updated FlowSheet colors.");
                    }
                    else
                    {
                        prog.StepTask("Skipped FlowSheet colors. Color mode is not Rendering Status.");
                    }

                    await prog.YieldUI();
                }
            }
            finally
            {
                SuppressRelatedCollisionRefresh = oldSuppressRelatedCollisionRefresh;
            }
        }
        /// <summary>
        /// Returns the tag from Data[2]. It returns "" when the item, its Data or that slot is
        /// missing, so sorting, progress text and lookups never see null.
        /// </summary>
        private static string GetItemTag(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 2)
                return "";

            return item.Data[2] ?? "";
        }
        /// <summary>
        /// Bounds-checked read of any Data slot. It returns "" for a null item, null Data, an index
        /// past the end or a null entry.
        /// </summary>
        private static string GetSafeData(DrawingItem item, int index)
        {
            if (item?.Data == null || item.Data.Count <= index)
                return "";

            return item.Data[index] ?? "";
        }
        /// <summary>
        /// Takes the sort diameter from Data[122] when it parses to a positive number, otherwise
        /// Data[11], otherwise 0. For example, Data[122] = "" and Data[11] = "150" give 150. Both
        /// unparsable, or both "0", give 0.
        /// </summary>
        private static double GetPipeSortDiameter(DrawingItem pipe)
        {
            string rawSort = GetSafeData(pipe, 122);

            if (TryParseDouble(rawSort, out double sortDiameter) && sortDiameter > 0)
                return sortDiameter;

            string rawDiameter = GetSafeData(pipe, 11);

            if (TryParseDouble(rawDiameter, out double normalDiameter) && normalDiameter > 0)
                return normalDiameter;

            return 0;
        }
        /// <summary>
        /// Rejects null, whitespace and EMPTY_MARK, then tries the invariant culture before the
        /// current culture. NumberStyles.Float allows no thousands separator, so "1,5" fails the
        /// invariant parse. Under a culture with a comma decimal separator it then parses as 1.5.
        /// "1.5" parses in the invariant step.
        /// </summary>
        private static bool TryParseDouble(string raw, out double value)
        {
            value = 0;

            raw = (raw ?? "").Trim();

            if (string.IsNullOrWhiteSpace(raw) || raw == CommonDataStatic.EMPTY_MARK)
                return false;

            return double.TryParse(
                       raw,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value
                   )
                   || double.TryParse(
                       raw,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out value
                   );
        }
        /// <summary>
        /// Case-insensitive prefix test. "PRLI-01" and "prnn2" both count as connector-style pipes.
        /// </summary>
        private static bool IsConnectorStylePipe(string typeCode)
        {
            return typeCode.StartsWith("prli", StringComparison.OrdinalIgnoreCase)
                || typeCode.StartsWith("prnn", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Picks the display material by Data[1] type. Connector-style pipes use the pipe material.
        /// A waypoint ("wayp") uses the material of its parent pipe, found by matching its Data[91]
        /// against the pipe's Data[0] without regard to case. Everything else, including a waypoint
        /// whose parent is not found, falls through to the shape material. It returns false with a
        /// null material when Data has fewer than two entries.
        /// </summary>
        private bool TryCreateDisplayMaterialForItem(
            DrawingItem item,
            out Material material,
            out bool isTransparent)
        {
            material = null;
            isTransparent = false;

            if (item?.Data == null || item.Data.Count <= 1)
                return false;

            string typeCode = item.Data[1] ?? "";

            if (IsConnectorStylePipe(typeCode))
                return Connector3DRenderer.TryCreatePipeDisplayMaterial(item, out material, out isTransparent);

            if (typeCode.StartsWith("wayp", StringComparison.OrdinalIgnoreCase))
            {
                // A waypoint with 91 or fewer Data entries gets an empty parent id. No pipe then
                // matches unless a pipe's Data[0] is also empty.
                string parentPipeId = item.Data.Count > 91 ? item.Data[91] : "";

                DrawingItem parentPipe = AllItems?.FirstOrDefault(x =>
                    x?.Data != null &&
                    x.Data.Count > 2 &&
                    string.Equals(x.Data[0], parentPipeId, StringComparison.OrdinalIgnoreCase) &&
                    IsConnectorStylePipe(x.Data[1]));

                if (parentPipe != null)
                    return Connector3DRenderer.TryCreatePipeDisplayMaterial(parentPipe, out material, out isTransparent);
            }

            return Shape3DRenderer.TryCreateShapeDisplayMaterial(item, out material, out isTransparent);
        }
        private static void ApplyMaterialToMesh(
            DrawingItem item,
            MeshGeometryModel3D mesh,
            Material material,
            bool isTransparent)
        {
            // Defaultmodel-add-6 exception:
            // If its PHASER default part is visible, keep PHASER default material.
            mesh.Material = Shape3DRenderer.ResolveDefaultPartMaterial(item, mesh, material);
            // Transparency is set separately from the material, so it always follows isTransparent
            // even when a default-part material replaces the given one.
            mesh.IsTransparent = isTransparent;
        }


        /// <summary>
        /// Recolors every tagged mesh in view1 without rebuilding geometry. Meshes with an empty
        /// tag, or a tag that no item owns, are skipped. The selection highlight is cleared first
        /// and restored afterwards, so recoloring neither overwrites the highlight nor keeps the
        /// highlight as the mesh's base color.
        /// </summary>
        private void ApplyMaterialOnlyColors()
        {
            if (view1 == null || AllItems == null)
                return;

            ClearSelectionHighlight();

            // When several items share a tag, the first one in AllItems wins. The dictionary uses
            // the default comparer, so tag matching here is case-sensitive, unlike the single-item
            // version below.
            Dictionary<string, DrawingItem> itemByTag =
                AllItems
                    .Where(x => x?.Data != null && x.Data.Count > 2 && !string.IsNullOrWhiteSpace(x.Data[2]))
                    .GroupBy(x => x.Data[2])
                    .ToDictionary(g => g.Key, g => g.First());

            foreach (MeshGeometryModel3D mesh in view1.Items.OfType<MeshGeometryModel3D>())
            {
                string tag = mesh.Tag?.ToString() ?? "";

                if (string.IsNullOrWhiteSpace(tag))
                    continue;

                if (!itemByTag.TryGetValue(tag, out DrawingItem item))
                    continue;

                if (!TryCreateDisplayMaterialForItem(item, out Material displayMaterial, out bool isTransparent))
                    continue;

                // Important:
                // Do NOT clone Material per mesh here.
                ApplyMaterialToMesh(item, mesh, displayMaterial, isTransparent);
            }

            RestoreCurrent3DSelectionHighlight();
            view1.InvalidateRender();
        }
        /// <summary>
        /// Recolors only the meshes whose tag matches this item's Data[2], ignoring case. If the
        /// item is a selected user-color target, the selection appearance is refreshed too. For a
        /// connector-style pipe it then recolors each waypoint whose Data[91] names the pipe's
        /// Data[0]. A waypoint is not a pipe, so that recursion goes only one level deep.
        /// </summary>
        public void ApplyMaterialOnlyColorForItem(DrawingItem item)
        {
            if (view1 == null || AllItems == null || item?.Data == null || item.Data.Count <= 2)
                return;

            string tag = item.Data[2] ?? "";

            if (string.IsNullOrWhiteSpace(tag))
                return;

            // The material is resolved before the highlight is cleared. An item with no material
            // returns early and leaves the highlight untouched.
            if (!TryCreateDisplayMaterialForItem(item, out Material displayMaterial, out bool isTransparent))
                return;

            ClearSelectionHighlight();

            foreach (MeshGeometryModel3D mesh in view1.Items.OfType<MeshGeometryModel3D>())
            {
                string meshTag = mesh.Tag?.ToString() ?? "";

                if (!string.Equals(meshTag, tag, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Do NOT clone Material here.
                ApplyMaterialToMesh(item, mesh, displayMaterial, isTransparent);
            }

            RestoreCurrent3DSelectionHighlight();
            view1.InvalidateRender();

            if (Is3DUserColorTarget(item) && GetSelectedUserColorTargets().Any(x =>
                    string.Equals(Get3DItemTag(x), tag, StringComparison.OrdinalIgnoreCase)))
            {
                RefreshSelectionAppearance();
            }

            if (item.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                item.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase))
            {
                string pipeId = item.Data[0];

                // Only waypoints with more than 92 Data entries are included. Each recursive call
                // clears and restores the highlight and invalidates the render again.
                var wayps = AllItems.Where(x =>
                    x?.Data != null &&
                    x.Data.Count > 92 &&
                    x.Data[1].StartsWith("wayp", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Data[91], pipeId, StringComparison.OrdinalIgnoreCase)).ToList();

                foreach (var wayp in wayps)
                    ApplyMaterialOnlyColorForItem(wayp);
            }
        }

        /// <summary>
        /// Draws the obstacle boxes into view1. It does nothing until the viewport exists.
        /// </summary>
        public void ShowAabbObstacle()
        {
            if (view1 != null)
                Shape3DRenderer.RenderAabbObstacles(view1);
        }

        public void HideAabbObstacle()
        {
            if (view1 != null)
                Shape3DRenderer.ClearAabbObstacles(view1);
        }

        /// <summary>
        /// Moves every reference to an item from oldName to newName: obstacle and bounds managers,
        /// mesh tags (also the "_liquid" companion mesh) and the selected tag. Overlay labels use
        /// "t", "l" and "n" tag prefixes. It then rebuilds the name label by looking up an item
        /// whose Data[2] already equals newName, so the item must be renamed before this call or no
        /// label is rebuilt.
        /// </summary>
        public void RenameShapeLabelOnly(string oldName, string newName)
        {
            Shape3DRenderer.ObstacleManager.RenameTag(oldName, newName);
            Shape3DRenderer.ShapeBoundsManager.RenameTag(oldName, newName);

            string oldLiquidTag = oldName + "_liquid";
            string newLiquidTag = newName + "_liquid";

            foreach (MeshGeometryModel3D mesh in view1.Items.OfType<MeshGeometryModel3D>())
            {
                string tag = mesh.Tag?.ToString() ?? "";

                // Mesh tags match oldName without regard to case, but the replacement is always
                // newName exactly as given.
                if (string.Equals(tag, oldName, StringComparison.OrdinalIgnoreCase))
                {
                    mesh.Tag = newName;
                    continue;
                }

                if (string.Equals(tag, oldLiquidTag, StringComparison.OrdinalIgnoreCase))
                {
                    mesh.Tag = newLiquidTag;
                    continue;
                }
            }

            foreach (TextBlock label in OverlayCanvas.Children.OfType<TextBlock>())
            {
                string tag = label.Tag?.ToString() ?? "";

                // A "t" label is renamed only when its text is exactly oldName, so a label whose
                // text was changed keeps its text and tag.
                if (tag == "t" + oldName && string.Equals(label.Text, oldName, StringComparison.Ordinal))
                {
                    label.Text = newName;
                    label.Tag = "t" + newName;
                    continue;
                }

                if (tag == "l" + oldName)
                {
                    label.Tag = "l" + newName;
                    continue;
                }

                if (tag == "n" + oldName)
                {
                    label.Tag = "n" + newName;
                    continue;
                }
            }

            // Unlike the mesh match, the selected tag is compared with ordinal case, so "Tank1"
            // does not update a selection stored as "tank1".
            if (string.Equals(_selected3DTag, oldName, StringComparison.Ordinal))
            {
                _selected3DTag = newName;
            }

            Remove3DNameLabel(oldName);

            DrawingItem renamedItem = AllItems.FirstOrDefault(x =>
                x?.Data != null &&
                x.Data.Count > 2 &&
                string.Equals(x.Data[2], newName, StringComparison.OrdinalIgnoreCase));

            if (renamedItem != null)
                Refresh3DNameLabel(renamedItem);

            // Intentionally does not:
            // BuildPremiumSolidPlots3D
            // RerenderShape3D
            // RebuildAll...
            // InvalidateRender
            //
            // Geometry did not change, only item name / tag changed.
        }

        /// <summary>
        /// A null item counts as visible. The per-item setting wins when it says hide, invisible,
        /// show or visible, ignoring case. Otherwise the first four characters of the Data[1] type
        /// code, for example "prli" from "prli01", select a project-wide slot through
        /// NameLabel3DGlobalIndexByType. The label is hidden only when that slot holds "invisible".
        /// An unknown prefix or a slot past the end of the list means visible.
        /// </summary>
        private static bool Is3DNameVisible(DrawingItem item)
        {
            if (item?.Data == null)
                return true;

            // 3D Label Show / Hide is stored only in Data[410].
            // Empty or unknown value means Show.
            string rawItemSetting = item.Data.Count > 410 ? (item.Data[410]?.Trim() ?? "") : "";

            if (string.Equals(rawItemSetting, "hide", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawItemSetting, "invisible", StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.Equals(rawItemSetting, "show", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(rawItemSetting, "visible", StringComparison.OrdinalIgnoreCase))
                return true;

            string typeCode = item.Data.Count > 1
                ? (item.Data[1]?.Trim() ?? "")
                : "";

            string typePrefix = typeCode.Length >= 4
                ? typeCode.Substring(0, 4)
                : typeCode;

            if (!NameLabel3DGlobalIndexByType.TryGetValue(typePrefix, out int settingIndex))
                return true;

            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= settingIndex)
                return true;

            return !string.Equals(
                AppSettings.GlobalProjectData.UserSetItem.Data[settingIndex]?.Trim() ?? "",
                "invisible",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Name labels apply only to items that count as shapes or connectors. Other types, such as
        /// waypoints unless IsShapeItem or IsConnectorItem accepts them, never get one.
        /// </summary>
        private bool Is3DNameLabelTarget(DrawingItem item)
        {
            return IsShapeItem(item) || IsConnectorItem(item);
        }
    }
}
