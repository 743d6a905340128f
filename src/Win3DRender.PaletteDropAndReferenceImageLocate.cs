/*
 * Handles two interactions in the 3D view: placing palette shapes by drag-and-drop, and
 * positioning a plan image laid under the scene. During a drag, a translucent box follows the
 * surface point under the cursor; on drop, that point becomes the position of a new item, which is
 * added to AllItems, tagged into the saved 3D filter and selected. The reference-image code loads
 * and saves its settings as JSON in one slot of the project's user settings and keeps the panel
 * buttons in step with three flags: edit, calibrate and locate. Locate and calibrate each need
 * edit mode and cancel one another, and locating moves the image so that a picked point lands on
 * typed coordinates.
 */
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Model.Scene;
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Vector3 = SharpDX.Vector3;

namespace OBLELIX
{
    public partial class Win3DRender
    {
        /// <summary>
        /// Runs on every drag move. Each exit path sets Handled, so the effect chosen here is the
        /// one the drag source sees, and each rejecting path also removes any preview left from an
        /// earlier move.
        /// </summary>
        private void View3DDropArea_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // The reference image edit mode blocks all shape drops, so no preview is drawn while
            // it is on.
            if (_isReferenceImageEditMode)
            {
                e.Effects = DragDropEffects.None;
                Remove3DDropPreview();
                e.Handled = true;
                return;
            }

            if (!e.Data.GetDataPresent("Shape3D"))
            {
                e.Effects = DragDropEffects.None;
                Remove3DDropPreview();
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Copy;

            // The shape type is not checked for blank text here. A blank type still gets the
            // default 1 x 1 x 0.5 preview, and the drop handler then ignores it.
            string shapeType = e.Data.GetData("Shape3D")?.ToString() ?? "";
            Point p = e.GetPosition(view1);
            Vector3 hit;

            // The preview is created with IsHitTestVisible false, so the hit test finds the scene
            // under the cursor and not the preview box itself.
            if (TryGetDropWorldPoint(p, out hit))
            {
                Update3DDropPreview(shapeType, hit);
            }
            else
            {
                Remove3DDropPreview();
            }

            e.Handled = true;
        }
        /// <summary>
        /// Starts click-to-place mode for a palette shape, storing its type and showing a cross
        /// cursor. The call is ignored while the reference image is being edited or when the shape
        /// type is blank.
        /// </summary>
        public void Begin3DPalettePlacement(string shapeType)
        {
            if (_isReferenceImageEditMode)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(shapeType))
            {
                return;
            }

            // Clears any earlier placement and its preview first, so only one placement is pending
            // at a time.
            Cancel3DPalettePlacement();
            HideHoverTable3D();

            _is3DPalettePlacementMode = true;
            _3DPalettePlacementShapeType = shapeType;
            view1.Cursor = System.Windows.Input.Cursors.Cross;
        }

        /// <summary>
        /// Leaves placement mode and removes the preview. The cursor goes back to a hand if pan
        /// mode is on, or to an arrow if not. view1 is checked for null so this also works before
        /// the viewport exists.
        /// </summary>
        public void Cancel3DPalettePlacement()
        {
            _is3DPalettePlacementMode = false;
            _3DPalettePlacementShapeType = "";

            Remove3DDropPreview();

            if (view1 != null)
            {
                view1.Cursor = _isPanMode
                    ? System.Windows.Input.Cursors.Hand
                    : System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Keeps a single preview model in the viewport. The box is rebuilt only when there is none
        /// yet or the shape type has changed (compared without case); otherwise only its
        /// translation moves to the new point.
        /// </summary>
        private void Update3DDropPreview(string shapeType, SharpDX.Vector3 worldPoint)
        {
            if (view1 == null)
            {
                return;
            }

            if (_dropPreviewModel == null ||
                !string.Equals(_dropPreviewShapeType, shapeType, StringComparison.OrdinalIgnoreCase))
            {
                Remove3DDropPreview();

                _dropPreviewShapeType = shapeType;

                // Unknown shape types keep this 1 x 1 x 0.5 default. The four prefixes below are
                // tested in order and without case, so the first match wins.
                float sizeX = 1.0f;
                float sizeZ = 1.0f;
                float height = 0.5f;

                if (shapeType.StartsWith("pits", StringComparison.OrdinalIgnoreCase))
                {
                    sizeX = 1.0f;
                    sizeZ = 1.0f;
                    height = 0.50f;
                }
                else if (shapeType.StartsWith("floo", StringComparison.OrdinalIgnoreCase))
                {
                    sizeX = 1.0f;
                    sizeZ = 1.0f;
                    height = 0.20f;
                }
                else if (shapeType.StartsWith("tlor", StringComparison.OrdinalIgnoreCase))
                {
                    sizeX = 2.5f;
                    sizeZ = 15.0f;
                    height = 4.00f;
                }
                else if (shapeType.StartsWith("rack", StringComparison.OrdinalIgnoreCase))
                {
                    sizeX = 6.0f;
                    sizeZ = 12.0f;
                    height = 8.0f;
                }

                // The box centre is raised by half its height, so its base sits on the local
                // origin and, after translation, on the hit surface. Example for "tlor": height 4
                // puts the centre at y 2, spanning y 0 to 4. The box gets length sizeZ along X and
                // sizeX along the third axis, so it is 15 along X and 2.5 along Z.
                var preview = new MeshBuilder();
                preview.AddBox(
                    new Vector3(0, height * 0.5f, 0),
                    Vector3.UnitX,
                    Vector3.UnitY,
                    sizeZ,
                    height,
                    sizeX);

                // The alpha of 0.35 with IsTransparent makes the preview see-through.
                // DropPreviewTag marks the model as the preview, apart from real items.
                _dropPreviewModel = new MeshGeometryModel3D
                {
                    Geometry = preview.ToMeshGeometry3D(),
                    Material = new PhongMaterial
                    {
                        DiffuseColor = new Color4(0.2f, 0.7f, 1.0f, 0.35f)
                    },
                    IsTransparent = true,
                    IsHitTestVisible = false,
                    Tag = DropPreviewTag
                };

                view1.Items.Add(_dropPreviewModel);
            }

            // The transform is replaced on every call, not added to, so the box sits exactly at
            // the latest hit point.
            _dropPreviewModel.Transform = new System.Windows.Media.Media3D.TranslateTransform3D(
                worldPoint.X,
                worldPoint.Y,
                worldPoint.Z);

            view1.InvalidateRender();
        }

        /// <summary>
        /// Clearing the stored shape type as well makes the next Update3DDropPreview call build a
        /// fresh box, even for the same shape.
        /// </summary>
        private void Remove3DDropPreview()
        {
            if (view1 != null && _dropPreviewModel != null)
            {
                view1.Items.Remove(_dropPreviewModel);
            }

            _dropPreviewModel = null;
            _dropPreviewShapeType = "";
            view1?.InvalidateRender();
        }

        /// <summary>
        /// The edit-mode check comes before anything else, so a drop made while editing the image
        /// leaves placement mode as it was.
        /// </summary>
        private void View3DDropArea_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (_isReferenceImageEditMode)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Placement mode and its preview are cleared on every drop that gets past edit mode,
            // even when no item is created below.
            Cancel3DPalettePlacement();

            if (!e.Data.GetDataPresent("Shape3D"))
            {
                return;
            }

            string shapeType = e.Data.GetData("Shape3D")?.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(shapeType))
            {
                return;
            }

            Point p = e.GetPosition(view1);
            Vector3 hit;

            if (!TryGetDropWorldPoint(p, out hit))
            {
                return;
            }

            // Handled is set only once an item is really added. Drops with no data, a blank type
            // or no surface under the cursor return without setting it.
            Add3DPaletteItem(shapeType, hit);
            e.Handled = true;
        }

        /// <summary>
        /// Builds the new item and then, in order: stores its position, adds it to AllItems,
        /// registers its tag with the saved filter, redraws and selects it. The plan point passed
        /// to CreateNew3D uses world X and Z, because Y is the vertical axis in this scene.
        /// </summary>
        private void Add3DPaletteItem(string shapeType, Vector3 worldPoint)
        {
            if (string.IsNullOrWhiteSpace(shapeType))
            {
                return;
            }

            DrawingItem item = DrawingItem.CreateNew3D(
                shapeType,
                null,
                new Point(worldPoint.X, worldPoint.Z),
                AllItems);

            // The position is written before the item joins AllItems and before RefreshShape3D, so
            // the first render already shows it at the drop point.
            ApplyInitial3DPositionToAcc(item, worldPoint);

            AllItems.Add(item);

            RegisterNew3DItemToCurrentFilter(item);

            // Only "pits" shapes change the ground, so only they trigger a ground rebuild.
            if (shapeType.StartsWith("pits", StringComparison.OrdinalIgnoreCase))
            {
                RebuildGroundPavedOnly();
            }

            RefreshShape3D(AllItems, item, false, true);
            RefreshLeftPalette();

            _selectedItem = item;
            // Data[2] is used as the item's tag for selection and highlighting, the same value
            // RegisterNew3DItemToCurrentFilter adds to the filter.
            _selected3DTag = item.Data[2];

            HighlightSelectedTag(_selected3DTag);

            WinHelper.MarkDirty("3D accessory added");
        }

        /// <summary>
        /// Takes the first hit from FindHits, whatever model it belongs to. When nothing is under
        /// the cursor it returns false with a zero vector.
        /// </summary>
        private bool TryGetDropWorldPoint(System.Windows.Point mousePos, out SharpDX.Vector3 worldPoint)
        {
            worldPoint = SharpDX.Vector3.Zero;

            var hits = view1.FindHits(mousePos);

            if (hits == null || hits.Count == 0)
            {
                return false;
            }

            worldPoint = hits[0].PointHit;
            return true;
        }
        /// <summary>
        /// Stores the drop point in three Data slots as invariant-culture strings with at most four
        /// decimals, so 1.23456 is saved as "1.2346" and 2 as "2". Y goes to the third slot.
        /// shapeApplyUnitChange then runs on the item after these values are set.
        /// </summary>
        private void ApplyInitial3DPositionToAcc(DrawingItem item, SharpDX.Vector3 worldPoint)
        {
            item.Data[1997] = worldPoint.X.ToString("0.####", CultureInfo.InvariantCulture);
            item.Data[1998] = worldPoint.Z.ToString("0.####", CultureInfo.InvariantCulture);
            item.Data[2001] = worldPoint.Y.ToString("0.####", CultureInfo.InvariantCulture);

            shapeApplyUnitChange(item);
        }

        /// <summary>
        /// Adds a tag to the tag list of the saved filter state, so that a newly placed item stays
        /// visible under the active filter.
        /// </summary>
        private static void AddTagToCurrent3DFilterIfNeeded(string tag)
		{
		    if (string.IsNullOrWhiteSpace(tag))
		    {
		        return;
		    }
		
		    // The filter slot defaults to 271. A number stored in Data[270] replaces it only when
		    // it parses as an integer from 271 to 280; for example, "275" selects slot 275, and
		    // "300" or "abc" leave 271.
		    int filterIndex = 271;
		
		    if (AppSettings.GlobalProjectData.UserSetItem.Data.Count > 270 &&
		        int.TryParse(
		            AppSettings.GlobalProjectData.UserSetItem.Data[270],
		            out int savedIndex) &&
		        savedIndex >= 271 &&
		        savedIndex <= 280)
		    {
		        filterIndex = savedIndex;
		    }

            // Pads the list with empty strings so that reading the chosen slot cannot go out of
            // range.
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= filterIndex)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
            }

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[filterIndex];

            // An empty slot means no filter has been saved yet, so there is no tag list to extend.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            try
            {
                var filterState = System.Text.Json.JsonSerializer.Deserialize<FilterCheckedState>(raw);

                // A state with HasSavedState false is left unchanged; a tag is added only to a
                // filter that was really saved.
                if (filterState == null || !filterState.HasSavedState)
                {
                    return;
                }

                filterState.SelectedTags ??= new List<string>();

                // Stored tags are trimmed and compared without case, so a saved " PumpA " counts
                // as a match for "pumpa" and no duplicate is added.
                bool alreadyExists = filterState.SelectedTags.Any(x =>
                    string.Equals(
                        x?.Trim(),
                        tag,
                        StringComparison.OrdinalIgnoreCase));

                if (!alreadyExists)
                {
                    filterState.SelectedTags.Add(tag.Trim());

                    // The slot is rewritten only when a tag was added. If the JSON cannot be read,
                    // the catch below leaves the slot as it was.
                    AppSettings.GlobalProjectData.UserSetItem.Data[filterIndex] =
                        System.Text.Json.JsonSerializer.Serialize(filterState);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Entry point for registering a new item. It needs at least three Data entries and a
        /// non-blank Data[2], which it trims before passing it on.
        /// </summary>
        public static void RegisterNew3DItemToCurrentFilter(DrawingItem item)
		{
		    if (item?.Data == null || item.Data.Count <= 2)
		    {
		        return;
		    }
		
		    string? tag = item.Data[2]?.Trim();
		
		    if (string.IsNullOrWhiteSpace(tag))
		    {
		        return;
		    }
		
		    AddTagToCurrent3DFilterIfNeeded(tag);
		}

        /// <summary>
        /// Pads the project data so that ReferenceImage3DDataIndex can be read and written without
        /// a range check.
        /// </summary>
        private static void EnsureReferenceImageDataIndex()
        {
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= ReferenceImage3DDataIndex)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
            }
        }

        /// <summary>
        /// Reads the saved image settings. The data is accepted only if it deserializes and has
        /// image bytes plus a width and depth above zero; in every other case _referenceImageData
        /// stays null and the panel shows "No image".
        /// </summary>
        private void LoadReferenceImageDataFromProject()
        {
            EnsureReferenceImageDataIndex();
            _referenceImageData = null;

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[ReferenceImage3DDataIndex]?.Trim();
            // Blank text and the literal "<empty>" (in any case) both mean no image, so
            // deserialization is skipped.
            if (!string.IsNullOrWhiteSpace(raw) &&
                !string.Equals(raw, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<ReferenceImage3DData>(raw);
                    if (loaded != null &&
                        !string.IsNullOrWhiteSpace(loaded.ImageBase64) &&
                        loaded.Width3D > 0 &&
                        loaded.Depth3D > 0)
                    {
                        _referenceImageData = loaded;
                    }
                }
                catch (Exception)
                {
                }
            }

            // The panel is refreshed on every path, including a failed load, so the buttons always
            // match what was loaded.
            RefreshReferenceImageUi();
        }

        /// <summary>
        /// With no image the slot is set to an empty string, which
        /// LoadReferenceImageDataFromProject reads back as no image.
        /// </summary>
        private void SaveReferenceImageDataToProject()
        {
            EnsureReferenceImageDataIndex();

            AppSettings.GlobalProjectData.UserSetItem.Data[ReferenceImage3DDataIndex] =
                _referenceImageData == null
                    ? ""
                    : System.Text.Json.JsonSerializer.Serialize(_referenceImageData);
        }

        /// <summary>
        /// Turns the image data and the three mode flags into control states. Each control is
        /// checked for null, so this can run before the controls are built.
        /// </summary>
        private void RefreshReferenceImageUi()
        {
            bool hasImage = _referenceImageData != null;
            bool visible = hasImage && _referenceImageData.Visible;

            if (ReferenceImageNameText != null)
            {
                ReferenceImageNameText.Text = hasImage && !string.IsNullOrWhiteSpace(_referenceImageData.FileName)
                    ? _referenceImageData.FileName
                    : "No image";
            }

            if (ReferenceImageAddButton != null)
            {
                // Adding a new image stays possible without one, but is blocked during edit mode.
                ReferenceImageAddButton.IsEnabled = !_isReferenceImageEditMode;
            }

            if (ReferenceImageRemoveButton != null)
            {
                ReferenceImageRemoveButton.IsEnabled = hasImage && !_isReferenceImageEditMode;
            }

            if (ReferenceImageEditButton != null)
            {
                // Adjust needs a visible image. Its label shows "Finish" while edit mode is on, so
                // the same button leaves the mode.
                ReferenceImageEditButton.IsEnabled = hasImage && visible;
                ReferenceImageEditButton.Content = _isReferenceImageEditMode ? "Finish" : "Adjust";
            }

            if (ReferenceImageCalibrateButton != null)
            {
                // Calibrate and Locate each turn the other off while running, so only one of the
                // two tasks can be started at a time.
                ReferenceImageCalibrateButton.IsEnabled = hasImage && visible && !_isReferenceImageLocating;
                ReferenceImageCalibrateButton.Content = _isReferenceImageCalibrating ? "Cancel Cal." : "Calibrate";
            }

            if (ReferenceImageLocateButton != null)
            {
                ReferenceImageLocateButton.IsEnabled = hasImage && visible && !_isReferenceImageCalibrating;
                ReferenceImageLocateButton.Content = _isReferenceImageLocating ? "Cancel" : "Locate";
            }

            if (ReferenceImageShowCheckBox != null)
            {
                ReferenceImageShowCheckBox.IsEnabled = hasImage;
                ReferenceImageShowCheckBox.IsChecked = visible;
            }
        }

        /// <summary>
        /// Draws or removes the orange cross at the picked locate point. Without an active locate,
        /// a picked point or a viewport, it removes the cross instead.
        /// </summary>
        private void UpdateReferenceImageLocateVisual()
        {
            if (!_isReferenceImageLocating || !_referenceImageLocatePoint.HasValue || view1 == null)
            {
                RemoveReferenceImageLocateVisual();
                return;
            }

            if (_referenceImageLocateModel == null)
            {
                // The lines are not hit-testable, so later clicks reach the image beneath. The
                // large negative DepthBias pulls their depth toward the camera, so the cross is
                // not hidden by the image surface it lies on.
                _referenceImageLocateModel = new LineGeometryModel3D
                {
                    Color = System.Windows.Media.Colors.Orange,
                    Thickness = 2.5,
                    DepthBias = -100002,
                    IsHitTestVisible = false,
                    Tag = ReferenceImageLocateTag
                };

                view1.Items.Add(_referenceImageLocateModel);
            }

            // With an orthographic camera the cross scales with the view width, at 0.8% of it and
            // never below 0.015. A width of 50 gives 0.4, and a width of 1 gives 0.008, raised to
            // 0.015. Other cameras use a fixed 0.03.
            float cross;
            if (view1.Camera is HelixToolkit.Wpf.SharpDX.OrthographicCamera oc)
            {
                cross = (float)Math.Max(oc.Width * 0.008, 0.015);
            }
            else
            {
                cross = 0.03f;
            }

            Vector3 p = _referenceImageLocatePoint.Value;
            // The cross is drawn at the fixed calibration visual height and not at the hit height,
            // matching TryGetReferenceImagePoint.
            Vector3 v = new Vector3(p.X, ReferenceImageCalibrationVisualY, p.Z);

            var lineBuilder = new LineBuilder();
            lineBuilder.AddLine(v - Vector3.UnitX * cross, v + Vector3.UnitX * cross);
            lineBuilder.AddLine(v - Vector3.UnitZ * cross, v + Vector3.UnitZ * cross);
            _referenceImageLocateModel.Geometry = lineBuilder.ToLineGeometry3D(false);

            view1.InvalidateRender();
        }

        /// <summary>
        /// One click in locate mode picks a point on the image, marks it with the cross, then asks
        /// for its real coordinates. Cancelling the dialog ends locate mode; confirming it moves
        /// the image.
        /// </summary>
        private void HandleReferenceImageLocateClick(System.Windows.Point mousePosition)
        {
            if (!_isReferenceImageLocating || _referenceImageData == null)
            {
                return;
            }

            Vector3 hitPoint;
            if (!TryGetReferenceImagePoint(mousePosition, out hitPoint))
            {
                return;
            }

            _referenceImageLocatePoint = hitPoint;
            UpdateReferenceImageLocateVisual();
            UpdateModeStatusOverlay();

            if (!TryShowReferenceImageLocateDialog(hitPoint, out double targetXMeters, out double targetZMeters))
            {
                CancelReferenceImageLocate();
                return;
            }

            ApplyReferenceImageLocate(hitPoint, targetXMeters, targetZMeters);
        }

        /// <summary>
        /// Shows a modal dialog filled with the picked point multiplied by the length unit factor,
        /// and returns what the user enters divided by that factor, back in scene units. Example
        /// with a factor of 1000: X 2.5 is shown as "2500", and an entry of 3000 returns 3.
        /// </summary>
        private bool TryShowReferenceImageLocateDialog(Vector3 point, out double targetXMeters, out double targetZMeters)
        {
            targetXMeters = 0;
            targetZMeters = 0;

            double scale = UnitSettingWindow.GetA("Length");
            // A factor that is not finite or is zero or below falls back to 1, which also rules
            // out division by zero when converting back.
            if (!double.IsFinite(scale) || scale <= 0) scale = 1.0;

            // The unit label is read from Data[1005] only if that slot exists. When it is blank
            // the row labels have no unit suffix.
            string unit = AppSettings.GlobalProjectData.UserSetItem.Data.Count > 1005
                ? AppSettings.GlobalProjectData.UserSetItem.Data[1005] ?? ""
                : "";

            double currentXInMeters = point.X * scale;
            double currentZInMeters = point.Z * scale;

            TextBox xBox = new TextBox
            {
                Text = currentXInMeters.ToString("0.###", CultureInfo.InvariantCulture),
                Width = 110,
                Height = 24,
                Style = TryFindResource("TextBoxBlueInputStyle") as Style,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right
            };

            TextBox zBox = new TextBox
            {
                Text = currentZInMeters.ToString("0.###", CultureInfo.InvariantCulture),
                Width = 110,
                Height = 24,
                Style = TryFindResource("TextBoxBlueInputStyle") as Style,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right
            };

            UIElement CreateRow(string label, TextBox box)
            {
                StackPanel row = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                row.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(unit) ? label : label + " (" + unit + ")",
                    Width = 120,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                row.Children.Add(box);
                return row;
            }

            StackPanel root = new StackPanel { Margin = new Thickness(15) };
            root.Children.Add(new TextBlock
            {
                Text = "Enter the actual coordinates of the selected point.",
                Margin = new Thickness(0, 0, 0, 8)
            });
            root.Children.Add(CreateRow("Plot X", xBox));
            root.Children.Add(CreateRow("Plot Z", zBox));

            Button ok = new Button { Content = "OK", Width = 80, Height = 24, Margin = new Thickness(5), IsDefault = true };
            Button cancel = new Button { Content = "Cancel", Width = 80, Height = 24, Margin = new Thickness(5), IsCancel = true };

            StackPanel buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);

            var dialog = new Window
            {
                Title = "Locate Plot Plan",
                Width = 340,
                Height = 210,
                Owner = this,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Content = root
            };

            double accepted = 0;
            double acceptedZ = 0;

            // Invalid input shakes the dialog and leaves it open. DialogResult is set only after
            // both boxes parse, so the results are never half set.
            ok.Click += (_, _) =>
            {
                if (double.TryParse(xBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double xVal) &&
                    double.TryParse(zBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double zVal))
                {
                    accepted = xVal / scale;
                    acceptedZ = zVal / scale;
                    dialog.DialogResult = true;
                }
                else
                {
                    OBLELIX.Helpers.WinHelper.ShakeWindow(dialog, 12, 4, 600);
                    return;
                }
            };

            dialog.Loaded += (_, _) =>
            {
                xBox.SelectAll();
                xBox.Focus();
            };

            if (OBLELIX.Helpers.WinHelper.ShowDialogWithShake(dialog) != true)
            {
                return false;
            }

            targetXMeters = accepted;
            targetZMeters = acceptedZ;
            return true;
        }

        /// <summary>
        /// Moves the image so the picked point lands on the target: the difference is added to the
        /// image position. Example: picked X 10 and target X 12 give dx 2. Y is not changed.
        /// </summary>
        private void ApplyReferenceImageLocate(Vector3 selectedPoint, double targetX, double targetZ)
        {
            if (_referenceImageData == null)
            {
                CancelReferenceImageLocate();
                return;
            }

            double dx = targetX - selectedPoint.X;
            double dz = targetZ - selectedPoint.Z;

            _referenceImageData.PositionX += dx;
            _referenceImageData.PositionZ += dz;

            // The geometry is rebuilt before saving, so the view and the stored data show the same
            // position.
            UpdateReferenceImageModelGeometry();
            SaveReferenceImageDataToProject();
            WinHelper.MarkDirty("3D Plot Plan Underlay located");

            // Locate mode ends, but edit mode stays on, and the edit visuals come back.
            _isReferenceImageLocating = false;
            _referenceImageLocatePoint = null;

            RemoveReferenceImageLocateVisual();
            UpdateReferenceImageEditVisuals();
            RefreshReferenceImageUi();
            UpdateModeStatusOverlay();

            view1.Cursor = System.Windows.Input.Cursors.Arrow;
            view1.InvalidateRender();
            view1.Focus();
        }

        private void RemoveReferenceImageLocateVisual()
        {
            if (view1 != null && _referenceImageLocateModel != null)
            {
                view1.Items.Remove(_referenceImageLocateModel);
            }

            _referenceImageLocateModel = null;
        }

        /// <summary>
        /// The Locate button toggles. A second press cancels; otherwise a running calibration is
        /// cancelled first and edit mode is turned on, since BeginReferenceImageLocate does nothing
        /// outside edit mode.
        /// </summary>
        private void ReferenceImageLocate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_referenceImageData == null || !_referenceImageData.Visible)
            {
                return;
            }

            if (_isReferenceImageLocating)
            {
                CancelReferenceImageLocate();
                return;
            }

            if (_isReferenceImageCalibrating)
            {
                CancelReferenceImageCalibration();
            }

            if (!_isReferenceImageEditMode)
            {
                EnterReferenceImageEditMode();
            }

            BeginReferenceImageLocate();
        }

        /// <summary>
        /// Any edit drag in progress is cancelled and the edit handles are removed, so clicks in
        /// this mode pick a point and do not move the image.
        /// </summary>
        private void BeginReferenceImageLocate()
        {
            if (!_isReferenceImageEditMode || _referenceImageData == null)
            {
                return;
            }

            CancelReferenceImageEditDrag();

            _isReferenceImageLocating = true;
            _referenceImageLocatePoint = null;

            RemoveReferenceImageEditVisuals();
            RemoveReferenceImageLocateVisual();

            view1.Cursor = System.Windows.Input.Cursors.Cross;
            RefreshReferenceImageUi();
            UpdateModeStatusOverlay();
            view1.InvalidateRender();
            view1.Focus();
        }

        /// <summary>
        /// The edit visuals and arrow cursor come back only when edit mode is still on. Null checks
        /// on view1 let this run after the viewport is gone.
        /// </summary>
        private void CancelReferenceImageLocate()
        {
            _isReferenceImageLocating = false;
            _referenceImageLocatePoint = null;

            RemoveReferenceImageLocateVisual();

            if (_isReferenceImageEditMode)
            {
                UpdateReferenceImageEditVisuals();
                view1.Cursor = System.Windows.Input.Cursors.Arrow;
            }

            RefreshReferenceImageUi();
            UpdateModeStatusOverlay();
            view1?.InvalidateRender();
            view1?.Focus();
        }

        /// <summary>
        /// Hiding the image ends edit mode first, then saves, refreshes the ground and removes only
        /// the visual. The image data is kept, so showing it again redraws from the stored
        /// settings.
        /// </summary>
        private void ReferenceImageShowCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_referenceImageData == null)
            {
                RefreshReferenceImageUi();
                return;
            }

            bool visible = ReferenceImageShowCheckBox.IsChecked == true;
            _referenceImageData.Visible = visible;

            if (!visible && _isReferenceImageEditMode)
            {
                ExitReferenceImageEditMode();
            }

            SaveReferenceImageDataToProject();
            RefreshGroundForPlotPlanUnderlay();

            if (visible)
            {
                RenderReferenceImage3D();
            }
            else
            {
                RemoveReferenceImageVisualOnly();
            }

            RefreshReferenceImageUi();
            WinHelper.MarkDirty(visible
                ? "3D Plot Plan Underlay shown"
                : "3D Plot Plan Underlay hidden");
            view1?.InvalidateRender();
        }

        /// <summary>
        /// Toggles edit mode; it does nothing when there is no image.
        /// </summary>
        private void ReferenceImageEdit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_referenceImageData == null)
            {
                return;
            }

            if (_isReferenceImageEditMode)
            {
                ExitReferenceImageEditMode();
                return;
            }

            EnterReferenceImageEditMode();
        }

        /// <summary>
        /// Works like the Locate button: a second press cancels, and the first turns on edit mode
        /// before calibration begins.
        /// </summary>
        private void ReferenceImageCalibrate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_referenceImageData == null || !_referenceImageData.Visible)
            {
                return;
            }

            if (_isReferenceImageCalibrating)
            {
                CancelReferenceImageCalibration();
                return;
            }

            if (!_isReferenceImageEditMode)
            {
                EnterReferenceImageEditMode();
            }

            BeginReferenceImageCalibration();
        }

        /// <summary>
        /// Both calibration points are cleared, so each calibration starts again from the first
        /// point.
        /// </summary>
        private void BeginReferenceImageCalibration()
        {
            if (!_isReferenceImageEditMode || _referenceImageData == null)
            {
                return;
            }

            CancelReferenceImageEditDrag();

            _isReferenceImageCalibrating = true;
            _referenceImageCalibrationPoint1 = null;
            _referenceImageCalibrationPoint2 = null;

            RemoveReferenceImageEditVisuals();
            RemoveReferenceImageCalibrationVisuals();

            view1.Cursor = System.Windows.Input.Cursors.Cross;
            RefreshReferenceImageUi();
            UpdateModeStatusOverlay();
            view1.InvalidateRender();
            view1.Focus();
        }

        /// <summary>
        /// Clears both points and their visuals. The edit handles come back only if edit mode is
        /// still on.
        /// </summary>
        private void CancelReferenceImageCalibration()
        {
            _isReferenceImageCalibrating = false;
            _referenceImageCalibrationPoint1 = null;
            _referenceImageCalibrationPoint2 = null;

            RemoveReferenceImageCalibrationVisuals();

            if (_isReferenceImageEditMode)
            {
                UpdateReferenceImageEditVisuals();
                view1.Cursor = System.Windows.Input.Cursors.Arrow;
            }

            RefreshReferenceImageUi();
            UpdateModeStatusOverlay();
            view1?.InvalidateRender();
            view1?.Focus();
        }

        /// <summary>
        /// Unlike TryGetDropWorldPoint, this goes through every hit and takes the first one whose
        /// model tag matches ReferenceImage3DTag, without case. Models in front of the image are
        /// skipped, and other surfaces never count.
        /// </summary>
        private bool TryGetReferenceImagePoint(Point mousePosition, out Vector3 worldPoint)
        {
            worldPoint = Vector3.Zero;

            if (view1 == null || _referenceImageModel == null)
            {
                return false;
            }

            var hits = view1.FindHits(mousePosition);
            if (hits == null || hits.Count == 0)
            {
                return false;
            }

            foreach (var hit in hits)
            {
                if (hit.ModelHit is Element3D element3D)
                {
                    string tag = element3D.Tag?.ToString();
                    if (string.Equals(tag, ReferenceImage3DTag, StringComparison.OrdinalIgnoreCase))
                    {
                        // Y is set to the calibration visual height, so picked points and their
                        // markers lie on one plane whatever the hit height.
                        worldPoint = new Vector3(
                            hit.PointHit.X,
                            ReferenceImageCalibrationVisualY,
                            hit.PointHit.Z);
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
