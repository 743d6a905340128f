/*
 * Handles the camera in the 3D window: applying saved camera views, managing their list, and
 * fitting the camera to all shape items from a chosen face direction. Save, rename, delete and
 * delete-all each change _savedCameraViews, then call SaveSavedCameraViews,
 * UpdateSavedCameraViewButtons and MarkDirty in that order. Rename and delete also update the view
 * name stored in the 3D Report options, so the report never points to a name that no longer
 * exists. ZoomFitSingleShape3D computes a box around every SHP item and places a new perspective
 * or orthographic camera in front of it, depending on the stored projection flag at index 268.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Runtime.InteropServices;
using System.Windows.Input;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using static OBLELIX.Models.AppSettings;
using static OBLELIX.Helpers.Viewport3DCommonHelper;
using static OBLELIX.Helpers.WinHelper;
using OrthographicCamera = HelixToolkit.Wpf.SharpDX.OrthographicCamera;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;
namespace OBLELIX
{
    /// <summary>
    /// win_3drender.xaml 的互動邏輯
    /// </summary>
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Rebuilds a HelixToolkit camera from the stored numbers and replaces view1.Camera with
        /// it. A null view or a missing viewport does nothing. Two edit modes block the apply with
        /// a message, and so does a look direction that cannot be recovered.
        /// </summary>
        private void ApplySavedCameraView(SavedCameraView? savedView)
        {
            // Returning quietly here lets callers pass the combo box selection straight in, even
            // when nothing is selected.
            if (savedView == null || view1 == null)
                return;

            // The underlay adjust mode is checked before Move Mode, so if both are active only the
            // underlay message is shown.
            if (_isReferenceImageEditMode)
            {
                MessageBox.Show(
                    "Saved Camera Views cannot be applied while Plot Plan Underlay Adjust Mode is active.",
                    "Saved Camera View",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (IsMoveModeActive)
            {
                MessageBox.Show(
                    "Saved Camera Views cannot be applied while Move Mode is active.",
                    "Saved Camera View",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Position, look and up are stored as separate scalar fields and put back together
            // into WPF 3D structs.
            Point3D position = new Point3D(
                savedView.PositionX,
                savedView.PositionY,
                savedView.PositionZ);

            Vector3D lookDirection = new Vector3D(
                savedView.LookX,
                savedView.LookY,
                savedView.LookZ);

            Vector3D upDirection = new Vector3D(
                savedView.UpX,
                savedView.UpY,
                savedView.UpZ);

            // 相容 2.1.0.5 以前只存 Pivot 的舊檔
            if (lookDirection.Length <= 1e-6 && savedView.HasPivot)
            {
                // Example: position (0,0,10) and pivot (0,0,0) give a look vector of (0,0,-10),
                // which points at the pivot. A pivot equal to the position gives a zero vector,
                // and that leaves the look direction unusable.
                Vector3D convertedLook =
                    new Point3D(savedView.PivotX, savedView.PivotY, savedView.PivotZ) - position;

                if (convertedLook.Length > 1e-6)
                    lookDirection = convertedLook;
            }

            // A zero look direction cannot orient a camera, so the apply is refused instead of
            // building a degenerate view.
            if (lookDirection.Length <= 1e-6)
            {
                MessageBox.Show(
                    "The saved camera view contains an invalid Look Direction.",
                    "Saved Camera View",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A missing up vector falls back to +Y, the same up vector that ZoomFitSingleShape3D
            // uses for the side views.
            if (upDirection.Length <= 1e-6)
                upDirection = new Vector3D(0, 1, 0);

            // Any Projection text other than "Orthographic" (in any letter case) is treated as
            // perspective, including null or empty text.
            bool savedIsOrthographic =
                string.Equals(savedView.Projection, "Orthographic", StringComparison.OrdinalIgnoreCase);

            if (savedIsOrthographic)
            {
                // The far plane always comes from the window's current _farPlaneDistanceMeters and
                // not from the saved view, so a restored view uses today's clipping distance.
                // Width is at least 0.1 and near is at least 0.001.
                view1.Camera = new OrthographicCamera
                {
                    Position = position,
                    LookDirection = lookDirection,
                    UpDirection = upDirection,

                    // HelixToolkit 的 OrthographicCamera.Width 沒有直接的 Height 屬性。
                    // 這個專案目前是透過 Width 儲存 / 還原 Orthographic zoom。
                    // 高度跟著當前 viewport aspect 重新計算。
                    Width = Math.Max(savedView.OrthographicWidth, 0.1),

                    NearPlaneDistance = Math.Max(savedView.NearPlaneDistance, 0.001),
                    FarPlaneDistance = Math.Max(_farPlaneDistanceMeters, 0.1)
                };
            }
            else
            {
                // The saved FieldOfView is clamped to the range 1 to 120 degrees, so 150 becomes
                // 120 and 0 becomes 1. The near plane has a floor of 0.001.
                view1.Camera = new PerspectiveCamera
                {
                    Position = position,
                    LookDirection = lookDirection,
                    UpDirection = upDirection,
                    FieldOfView = Math.Max(1, Math.Min(120, savedView.FieldOfView)),
                    NearPlaneDistance = Math.Max(savedView.NearPlaneDistance, 0.001),
                    FarPlaneDistance = Math.Max(_farPlaneDistanceMeters, 0.1)
                };
            }

            // 套用後視為自訂相機，不再顯示某個固定 Face 已啟用
            _currentViewFace = "Custom";

            // 同步更新目前 3D Report 使用的 Projection 設定，避免 UI 顯示和後續報表不一致
            GlobalProjectData.UserSetItem.Data[268] =
                savedIsOrthographic ? "true" : "false";

            // These are the same zoom settings ZoomFitSingleShape3D applies, so the camera behaves
            // the same no matter which path set it.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.ZoomDistanceLimitNear = 0;
            view1.ZoomDistanceLimitFar = 10000;
            view1.ZoomAroundMouseDownPoint = true;

            // The projection and view cube controllers read the camera that was just assigned, so
            // they must run after view1.Camera is replaced. The null-conditional calls skip them
            // if they are not created yet.
            _projectionModeController?.RefreshFromCamera();
            _viewCubeController?.UpdateOrientation();
            UpdateCameraPositionText();

            // Logical focus and keyboard focus are both moved to the viewport so key input goes to
            // the 3D view after the button click. The explicit render request then shows the new
            // camera.
            view1.Focus();
            System.Windows.Input.Keyboard.Focus(view1);
            view1.InvalidateRender();
        }

        /// <summary>
        /// Go, Rename and Delete need a selected SavedCameraView. Delete All only needs the list to
        /// be non-empty. Null checks let this run before the XAML controls exist.
        /// </summary>
        private void UpdateSavedCameraViewButtons()
        {
            bool hasSelection = SavedCameraViewComboBox?.SelectedItem is SavedCameraView;
            bool hasAnyView = _savedCameraViews.Count > 0;

            if (GoCameraViewButton != null)
                GoCameraViewButton.IsEnabled = hasSelection;

            if (RenameCameraViewButton != null)
                RenameCameraViewButton.IsEnabled = hasSelection;

            if (DeleteCameraViewButton != null)
                DeleteCameraViewButton.IsEnabled = hasSelection;

            if (DeleteAllCameraViewsButton != null)
                DeleteAllCameraViewsButton.IsEnabled = hasAnyView;
        }

        /// <summary>
        /// Keeps the button states in step with the combo box whenever its selection changes,
        /// including when it is set from code.
        /// </summary>
        private void SavedCameraViewComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSavedCameraViewButtons();
        }

        /// <summary>
        /// A selection that is not a SavedCameraView (for example null) is ignored.
        /// </summary>
        private void GoCameraView_Click(object sender, RoutedEventArgs e)
        {
            if (SavedCameraViewComboBox.SelectedItem is not SavedCameraView selectedView)
                return;

            ApplySavedCameraView(selectedView);
        }

        /// <summary>
        /// Captures the current camera under a name chosen by the user. An existing name, matched
        /// without regard to case, is overwritten in place after confirmation. A new name is
        /// appended.
        /// </summary>
        private void SaveCameraView_Click(object sender, RoutedEventArgs e)
        {
            // The selected view's name is offered as the default, which makes overwriting the
            // selected view a one-click action.
            string initialName =
                (SavedCameraViewComboBox.SelectedItem as SavedCameraView)?.Name ?? "";

            string? name = ShowCameraViewNameDialog(
                title: "Save Camera View",
                prompt: "Enter a name for the current camera view.",
                initialText: initialName);

            // A null result means the dialog was cancelled or closed.
            if (name == null)
                return;

            // The dialog already trims, but trimming here again keeps this method correct on its
            // own.
            name = name.Trim();

            // The literal "<empty>" is refused as a name in any letter case, in the same way as
            // blank input.
            if (string.IsNullOrWhiteSpace(name) ||
                string.Equals(name, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Please enter a valid camera view name.",
                    "Save Camera View",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Capture can fail and return null. The list is then left unchanged and nothing is
            // saved.
            SavedCameraView? newView = CaptureCurrentCameraView(name);
            if (newView == null)
                return;

            // Names are matched without regard to case, so "North" and "north" count as the same
            // view.
            SavedCameraView? existingView = _savedCameraViews.FirstOrDefault(x =>
                string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

            int selectedIndex;

            if (existingView != null)
            {
                MessageBoxResult result = MessageBox.Show(
                    $"Camera view '{existingView.Name}' already exists.\n\n" +
                    $"Do you want to overwrite it with the current camera position?",
                    "Overwrite Camera View",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;

                // RemoveAt followed by Insert at the same index keeps the overwritten view in its
                // old position. Example: overwriting the view at index 2 of 5 leaves the new view
                // at index 2.
                selectedIndex = _savedCameraViews.IndexOf(existingView);
                _savedCameraViews.RemoveAt(selectedIndex);
                _savedCameraViews.Insert(selectedIndex, newView);
            }
            else
            {
                // A new view goes to the end, so its index is Count - 1.
                _savedCameraViews.Add(newView);
                selectedIndex = _savedCameraViews.Count - 1;
            }

            // The list is saved before the combo box is touched, so the stored data already has
            // the new view when selection logic runs.
            SaveSavedCameraViews();

            // The flag stays true only while the selection is set from code. The finally block
            // resets it even if the assignment throws.
            _updatingSavedCameraViewSelection = true;
            try
            {
                SavedCameraViewComboBox.SelectedItem = _savedCameraViews[selectedIndex];
            }
            finally
            {
                _updatingSavedCameraViewSelection = false;
            }

            // The selection handler already refreshes the buttons. This call covers the case where
            // the selected item did not change and no event fired.
            UpdateSavedCameraViewButtons();

            MarkDirty("Saved Camera View : " + name);
        }

        /// <summary>
        /// Renames the selected view in place, keeps it unique among the other views, and updates
        /// the report options when they use the old name.
        /// </summary>
        private void RenameCameraView_Click(object sender, RoutedEventArgs e)
        {
            if (SavedCameraViewComboBox.SelectedItem is not SavedCameraView selectedView)
                return;

            string? newName = ShowCameraViewNameDialog(
                title: "Rename Camera View",
                prompt: "Enter a new name for the selected camera view.",
                initialText: selectedView.Name);

            if (newName == null)
                return;

            // The old name is kept before the assignment because the report options are matched
            // against it afterwards.
            string oldName = selectedView.Name;

            newName = newName.Trim();

            if (string.IsNullOrWhiteSpace(newName) ||
                string.Equals(newName, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Please enter a valid camera view name.",
                    "Rename Camera View",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Only an exact, case-sensitive match counts as no change. A case-only rename such as
            // "north" to "North" still goes ahead.
            if (string.Equals(selectedView.Name, newName, StringComparison.Ordinal))
                return;

            // The selected view is left out of the duplicate check by reference. This is what
            // allows case-only renames of the same view.
            bool exists = _savedCameraViews.Any(x =>
                !object.ReferenceEquals(x, selectedView) &&
                string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase));

            if (exists)
            {
                MessageBox.Show(
                    $"Camera view '{newName}' already exists.",
                    "Rename Camera View",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            selectedView.Name = newName;

            // 如果原本有以這個 Camera 名稱設為 3D Report 輸出視角，同步改名。
            // 這樣畫面上看到的 Camera View 名稱，和報表套用的 Camera View 名稱會保持一致。
            RenameSavedCameraViewInReportOptions(oldName, newName);

            // Persisting happens after the report options are updated, so both stores end up with
            // the new name.
            SaveSavedCameraViews();
            UpdateSavedCameraViewButtons();

            MarkDirty("Rename Camera View : " + newName);
        }

        /// <summary>
        /// 如果 3D Report 目前選定的 Camera View 被改名，
        /// 一併更新 reportsetdata.txt 裡的 SavedViewName。
        /// 這裡保留 reportsetWindow. 前綴，因為同名 method 在多個 class 都有定義。
        /// </summary>
        public static void RenameSavedCameraViewInReportOptions(string oldName, string newName)
        {
            // Blank names are ignored, so a blank saved name is never replaced.
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return;

            reportsetWindow.Overall3DReportOptions options =
                reportsetWindow.LoadOverall3DReportOptions();

            // The stored report name is compared without regard to case, the same rule the view
            // list uses. Options that point to another view are not written.
            if (!string.Equals(options.SavedViewName, oldName, StringComparison.OrdinalIgnoreCase))
                return;

            // The new name is trimmed again because this method is public and static and may get
            // untrimmed input.
            options.SavedViewName = newName.Trim();
            reportsetWindow.SaveOverall3DReportOptions(options);
        }

        /// <summary>
        /// 如果 3D Report 目前選定的 Camera View 被刪掉，
        /// 一併清除 reportsetdata.txt 裡的 SavedViewName。
        /// 這裡保留 reportsetWindow. 前綴，因為同名 method 在多個 class 都有定義。
        /// </summary>
        public static void RemoveSavedCameraViewFromReportOptions(string deletedName)
        {
            // A blank name returns early so an empty SavedViewName is never matched and cleared.
            if (string.IsNullOrWhiteSpace(deletedName))
                return;

            reportsetWindow.Overall3DReportOptions options =
                reportsetWindow.LoadOverall3DReportOptions();

            // Only the one case-insensitive match is cleared. Report options that point to another
            // view stay as they are.
            if (!string.Equals(options.SavedViewName, deletedName, StringComparison.OrdinalIgnoreCase))
                return;

            options.SavedViewName = "";
            reportsetWindow.SaveOverall3DReportOptions(options);
        }

        /// <summary>
        /// Delete All 後清空目前 3D Report 的 Saved Camera View 設定。
        /// </summary>
        public static void ClearSavedCameraViewFromReportOptions()
        {
            // Clears the report's saved view name whatever it refers to, because after Delete All
            // no saved view is left for it to name.
            reportsetWindow.Overall3DReportOptions options =
                reportsetWindow.LoadOverall3DReportOptions();

            // A blank name returns early, so the options are only written when a clear actually
            // changes them.
            if (string.IsNullOrWhiteSpace(options.SavedViewName))
                return;

            options.SavedViewName = "";
            reportsetWindow.SaveOverall3DReportOptions(options);
        }

        /// <summary>
        /// Deletes the selected view after confirmation and clears the report reference to it when
        /// the names match.
        /// </summary>
        private void DeleteCameraView_Click(object sender, RoutedEventArgs e)
        {
            if (SavedCameraViewComboBox.SelectedItem is not SavedCameraView selectedView)
                return;

            MessageBoxResult result = MessageBox.Show(
                $"Are you sure you want to delete camera view '{selectedView.Name}'?",
                "Delete Camera View",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // The selection is cleared before the item is removed, so the combo box never holds an
            // item that is no longer in the list.
            _updatingSavedCameraViewSelection = true;
            try
            {
                SavedCameraViewComboBox.SelectedItem = null;

                // Removal uses the reference taken before the selection was cleared. selectedView
                // stays valid afterwards, and its name is still used below.
                _savedCameraViews.Remove(selectedView);

                // 如果這個 Camera View 曾被 3D Report 選為輸出視角，改或刪 Camera View 後要保持一致。
                RemoveSavedCameraViewFromReportOptions(selectedView.Name);
            }
            finally
            {
                _updatingSavedCameraViewSelection = false;
            }

            // The trimmed list is saved before the buttons are refreshed. Delete All follows the
            // same order.
            SaveSavedCameraViews();
            UpdateSavedCameraViewButtons();

            MarkDirty("Delete Camera View : " + selectedView.Name);
        }

        /// <summary>
        /// Delete All does nothing on an empty list and asks for confirmation, showing the current
        /// count.
        /// </summary>
        private void DeleteAllCameraViews_Click(object sender, RoutedEventArgs e)
        {
            if (_savedCameraViews.Count == 0)
                return;

            MessageBoxResult result = MessageBox.Show(
                $"Are you sure you want to delete all saved camera views?\n\n" +
                $"Count : {_savedCameraViews.Count}\n\n" +
                $"This action cannot be undone.",
                "Delete All Camera Views",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            // The selection is cleared and the list emptied under the same flag, and the report
            // reference is cleared there too.
            _updatingSavedCameraViewSelection = true;
            try
            {
                SavedCameraViewComboBox.SelectedItem = null;
                _savedCameraViews.Clear();

                // Delete All 後，目前 3D Report 也沒有任何可套用的 Saved Camera View。
                ClearSavedCameraViewFromReportOptions();
            }
            finally
            {
                _updatingSavedCameraViewSelection = false;
            }

            // After Clear the list is empty, so this saves an empty list and turns off every
            // button that needs a view.
            SaveSavedCameraViews();
            UpdateSavedCameraViewButtons();

            MarkDirty("Delete All Camera Views");
        }

        /// <summary>
        /// Builds a small modal name dialog in code and returns the trimmed text on OK, or null on
        /// Cancel or close.
        /// </summary>
        private string? ShowCameraViewNameDialog(string title, string prompt, string initialText)
        {
            TextBlock promptText = new TextBlock
            {
                Text = prompt,
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };

            TextBox nameBox = new TextBox
            {
                Text = initialText ?? "",
                Height = 24,
                Margin = new Thickness(0, 0, 0, 12)
            };

            // The shared text box style is used when it can be found. Otherwise the default
            // TextBox look stays.
            if (TryFindResource("TextBoxBlueInputStyle") is Style smallTextBoxStyle)
                nameBox.Style = smallTextBoxStyle;

            // IsDefault lets Enter run the OK click handler, so its blank-name check also applies
            // to Enter.
            Button okButton = new Button
            {
                Content = "OK",
                Width = 80,
                Height = 25,
                Margin = new Thickness(4),
                IsDefault = true
            };

            // IsCancel lets Escape close the dialog with a non-true result, which makes this
            // method return null.
            Button cancelButton = new Button
            {
                Content = "Cancel",
                Width = 80,
                Height = 25,
                Margin = new Thickness(4),
                IsCancel = true
            };

            StackPanel buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            StackPanel contentPanel = new StackPanel
            {
                Margin = new Thickness(15)
            };

            contentPanel.Children.Add(promptText);
            contentPanel.Children.Add(nameBox);
            contentPanel.Children.Add(buttonPanel);

            Window dialog = new Window
            {
                Title = title,
                Width = 360,
                Height = 165,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Content = contentPanel
            };

            // OK keeps the dialog open while the box is blank or whitespace, so the callers' blank
            // checks only catch the "<empty>" literal.
            okButton.Click += (_, __) =>
            {
                if (string.IsNullOrWhiteSpace(nameBox.Text?.Trim() ?? ""))
                {
                    MessageBox.Show(
                        "Please enter a name.",
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    nameBox.Focus();
                    return;
                }

                // Setting DialogResult to true closes the modal dialog and becomes the value
                // returned by the show call.
                dialog.DialogResult = true;
            };

            // Focus and select-all run on Loaded because the text box cannot take focus before the
            // window is shown. Typing then replaces the initial name.
            dialog.Loaded += (_, __) =>
            {
                nameBox.Focus();
                nameBox.SelectAll();
            };

            // Only an explicit true counts as confirmation; false and null both lead to a null
            // return.
            bool? dialogResult = ShowDialogWithShake(dialog);

            return dialogResult == true ? nameBox.Text?.Trim() : null;
        }

        /// <summary>
        /// Places a new camera that frames the box around all SHP items, seen from the named face.
        /// margin scales the fitted distance or width: 1.3 adds 30 percent.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.3)
        {
            // Unparsable text becomes the fallback, so a bad optional field does not drop the
            // whole item.
            double ParseOr(string text, double fallback)
            {
                return double.TryParse(text, out double parsed) ? parsed : fallback;
            }

            // No viewport or no items means there is nothing to frame, and the current camera is
            // kept.
            if (this.view1 == null || AllItems == null || AllItems.Count == 0)
                return;

            double actualWidth = this.view1.ActualWidth;
            double actualHeight = this.view1.ActualHeight;

            // Viewport 還沒完成 layout 時，不要算，避免縮成單色
            if (actualWidth < 2 || actualHeight < 2)
                return;

            // hasShape marks the first usable item, which seeds the bounds. The MaxValue/MinValue
            // values are only starting points.
            bool hasShape = false;

            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;

            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;

            // Items are skipped unless they have data up to index 2001, a first field starting
            // with "SHP", and parsable values at 1997 and 1998.
            foreach (DrawingItem item in AllItems)
            {
                if (item == null || item.Data == null || item.Data.Count <= 2001)
                    continue;

                if (string.IsNullOrWhiteSpace(item.Data[0]) ||
                    !item.Data[0].StartsWith("SHP"))
                    continue;

                // X and Y are required. A missing Z defaults to 0, and a missing diameter or
                // height defaults to 1.
                if (!double.TryParse(item.Data[1997], out double x) ||
                    !double.TryParse(item.Data[1998], out double y))
                    continue;

                double z = ParseOr(item.Data[2001], 0.0);
                double diameter = ParseOr(item.Data[1999], 1.0);
                double height = ParseOr(item.Data[2000], 1.0);

                // Shape 現在雖然是 BillboardSingleImage3D，外觀比較像 2D 貼片，
                // 但 item.Position.Z 仍然是底部高度，因此計算範圍時要視為 3D Box。
                //
                // X / Y 使用 CylinderMesh(radius = diameter * 0.5)
                // Z 使用 CylinderMesh(height = src.Height)
                double safeDiameter = Math.Max(diameter, 0.25);
                double safeHeight = Math.Max(height, 0.25);

                // Each shape counts as a box: x and y plus or minus half the diameter, and z up to
                // z plus the height. Example: x=10, y=20, z=0, diameter 2, height 4 gives X 9..11,
                // Y 19..21, Z 0..4.
                double halfDiameter = safeDiameter * 0.5;

                double itemMinX = x - halfDiameter;
                double itemMaxX = x + halfDiameter;

                double itemMinY = y - halfDiameter;
                double itemMaxY = y + halfDiameter;

                // z：底部
                double itemMinZ = z;

                // z + Height：頂部
                double itemMaxZ = z + safeHeight;

                // The first item sets the bounds directly. Later items only widen them with Min
                // and Max.
                if (!hasShape)
                {
                    minX = itemMinX;
                    maxX = itemMaxX;

                    minZ = itemMinZ;
                    maxZ = itemMaxZ;

                    minY = itemMinY;
                    maxY = itemMaxY;

                    hasShape = true;
                }
                else
                {
                    minX = Math.Min(minX, itemMinX);
                    maxX = Math.Max(maxX, itemMaxX);

                    minZ = Math.Min(minZ, itemMinZ);
                    maxZ = Math.Max(maxZ, itemMaxZ);

                    minY = Math.Min(minY, itemMinY);
                    maxY = Math.Max(maxY, itemMaxY);
                }
            }

            // If every item was skipped, nothing is framed and the camera stays as it is.
            if (!hasShape)
                return;

            // Every extent is at least 0.25, so a single thin item still has a size. In the
            // example, width 2, height 4, depth 2.
            double modelWidth = Math.Max(maxX - minX, 0.25);
            double modelHeight = Math.Max(maxZ - minZ, 0.25);
            double modelDepth = Math.Max(maxY - minY, 0.25);

            // Source Z becomes the 3D Y axis and source Y becomes 3D Z, so height is vertical on
            // screen. The example center is (10, 2, 20).
            Point3D modelCenter = new Point3D(
                (minX + maxX) * 0.5,
                (minZ + maxZ) * 0.5,
                (minY + maxY) * 0.5
            );

            // Width over height, each floored at 1. Example: 800x600 gives 1.333.
            double aspect =
                Math.Max(1.0, view1.ActualWidth) /
                Math.Max(1.0, view1.ActualHeight);

            // FieldOfView is read as the vertical angle. When the current camera is orthographic
            // there is no FOV, so 20 degrees is used.
            double pFov = (this.view1.Camera as PerspectiveCamera)?.FieldOfView ?? 20.0;
            double fovRad = pFov * Math.PI / 180.0;

            double verticalFov = fovRad;
            // The horizontal FOV comes from tan(h/2) = tan(v/2) * aspect. For 20 degrees and 1.333
            // that is 0.1763 * 1.333 = 0.2351.
            double horizontalFov = 2 * Math.Atan(Math.Tan(verticalFov * 0.5) * aspect);

            Vector3D view3D;
            Vector3D upVector;
            double viewWidth;
            double viewHeight;
            double viewDepth;

            // ------------------------------------------------------------
            // 依照視圖方向決定「眼睛看到的寬 / 高 / 深」
            //
            // 注意：
            // view3D 是「視線方向」，不是相機站的位置。
            // ------------------------------------------------------------
            switch (view)
            {
                case "South":
                    view3D = new Vector3D(0, 0, -1);
                    upVector = new Vector3D(0, 1, 0);

                    viewWidth = modelWidth;
                    viewHeight = modelHeight;
                    viewDepth = modelDepth;
                    break;

                case "North":
                    view3D = new Vector3D(0, 0, 1);
                    upVector = new Vector3D(0, 1, 0);

                    viewWidth = modelWidth;
                    viewHeight = modelHeight;
                    viewDepth = modelDepth;
                    break;

                // West and East look along 3D X, so the source Y extent fills the screen width and
                // the source X extent becomes the depth.
                case "West":
                    view3D = new Vector3D(1, 0, 0);
                    upVector = new Vector3D(0, 1, 0);

                    // West 看的是 Y/Z，深度是 X
                    viewWidth = modelDepth;
                    viewHeight = modelHeight;
                    viewDepth = modelWidth;
                    break;

                // East is West reversed, with the same extents.
                case "East":
                    view3D = new Vector3D(-1, 0, 0);
                    upVector = new Vector3D(0, 1, 0);

                    viewWidth = modelDepth;
                    viewHeight = modelHeight;
                    viewDepth = modelWidth;
                    break;

                case "Top":
                    // Top = 使用 Bottom 的相機直接上下翻轉影像輸出
                    // Bottom 的 view3D 仍然以相機往上看為基準，
                    // upVector 則使用 Bottom 原本的來源 Y 作為螢幕上方。
                    view3D = new Vector3D(0, 1, 0);
                    upVector = new Vector3D(0, 0, -1);

                    // Top 看到的平面仍然是 XY，因此寬度使用來源 X 範圍。
                    viewWidth = modelWidth;

                    // Top 的影像高度使用來源 Y 範圍，與 Bottom 相同。
                    viewHeight = modelDepth;

                    // Top 的 viewer depth 使用來源 Z 範圍，與 Bottom 相同。
                    viewDepth = modelHeight;
                    break;

                case "Bottom":
                    // Bottom = 相機位在物件下方，視線往上
                    view3D = new Vector3D(0, 1, 0);

                    // 往上看時，還是讓 Z 當螢幕 Up，和 Top 保持一致
                    upVector = new Vector3D(0, 0, -1);

                    // Bottom 看到的平面也是 XY
                    viewWidth = modelWidth;

                    // 螢幕高度使用來源 Y，和 Top 保持一致
                    viewHeight = modelDepth;

                    // 往上看時的相機移動距離使用來源 Z 高度
                    viewDepth = modelHeight;
                    break;

                default:
                    // 保底給 South
                    view3D = new Vector3D(0, 0, -1);
                    upVector = new Vector3D(0, 1, 0);

                    viewWidth = modelWidth;
                    viewHeight = modelHeight;
                    viewDepth = modelDepth;
                    break;
            }

            // 避免 0
            viewWidth = Math.Max(viewWidth, 0.000001);
            viewHeight = Math.Max(viewHeight, 0.000001);
            viewDepth = Math.Max(viewDepth, 0.000001);

            // The orthographic branch runs only when the app's main window is a MainWindow and
            // flag 268 is exactly "true", the same value ApplySavedCameraView writes. Anything
            // else gives perspective.
            if (System.Windows.Application.Current.MainWindow is MainWindow f1 &&
                GlobalProjectData.UserSetItem.Data[268] == "true")
            {
                // 改正交投影！
                double orthoHeight = Math.Max(viewWidth, viewHeight * aspect) * margin;
                // The camera stands at least twice the largest extent away. The example gives
                // max(2*2, 4*2) = 8, so a South view sits at (10, 2, 28).
                double bigDistance = Math.Max(viewDepth * 2, Math.Max(modelWidth, Math.Max(modelHeight, modelDepth)) * 2);
                // Position is the center moved back along the view direction. The look vector is
                // center minus position, so it points at the center with length bigDistance.
                var orthoPosition = new Point3D(
                    modelCenter.X - view3D.X * bigDistance,
                    modelCenter.Y - view3D.Y * bigDistance,
                    modelCenter.Z - view3D.Z * bigDistance
                );
                var orthoLookDir = new Vector3D(
                    modelCenter.X - orthoPosition.X,
                    modelCenter.Y - orthoPosition.Y,
                    modelCenter.Z - orthoPosition.Z
                );

                // Width holds the fitted size. The example gives max(2, 4*1.333) * 1.3 = 6.93.
                view1.Camera = new OrthographicCamera()
                {
                    Position = orthoPosition,
                    LookDirection = orthoLookDir,
                    UpDirection = upVector,
                    Width = Math.Max(orthoHeight, 0.1),
                    NearPlaneDistance = 0.01,
                    FarPlaneDistance = Math.Max(0.1, _farPlaneDistanceMeters)
                };

                view1.IsChangeFieldOfViewEnabled = false;
            }
            else
            {
                // 正交不要透視保持垂直 FOV
                double requiredDistanceByDepth = (viewHeight * 0.5) / Math.Tan(verticalFov * 0.5);
                // The distance that fits the width uses the horizontal FOV. In the example it is 1
                // / 0.2351 = 4.25, while the height needs 2 / 0.1763 = 11.34.
                double requiredDistanceByWidth = (viewWidth * 0.5) / Math.Tan(horizontalFov * 0.5);
                // Taking the larger distance makes sure both directions fit. Here the height wins
                // with 11.34.
                double requiredDistance = Math.Max(requiredDistanceByDepth, requiredDistanceByWidth);

                // Half the depth is added so the near face of the box is also inside the frustum,
                // then margin scales the result. The example gives (11.34 + 1) * 1.3 = 16.04.
                double distance =
                    (requiredDistance + viewDepth * 0.5) * margin;

                // The example gives position (10, 2, 36.04) and look vector (0, 0, -16.04) toward
                // the center.
                var newPos = new Point3D(
                    modelCenter.X - view3D.X * distance,
                    modelCenter.Y - view3D.Y * distance,
                    modelCenter.Z - view3D.Z * distance
                );

                var newVec = new Vector3D(
                    modelCenter.X - newPos.X,
                    modelCenter.Y - newPos.Y,
                    modelCenter.Z - newPos.Z
                );

                // The FOV that was read is reused, so only position, direction and near plane
                // change. The near plane grows with the distance times MoveGizmoWorldPerPixel but
                // is never below 0.01.
                view1.Camera = new PerspectiveCamera()
                {
                    Position = newPos,
                    LookDirection = newVec,
                    UpDirection = upVector,

                    // 不要只改相機位置，要讓 Horizontal FOV 決定 XY 視角大小
                    FieldOfView = pFov,

                    NearPlaneDistance = Math.Max(0.01, distance * MoveGizmoWorldPerPixel),
                    FarPlaneDistance = Math.Max(0.1, _farPlaneDistanceMeters)
                };

                // Both branches turn off field-of-view changes.
                view1.IsChangeFieldOfViewEnabled = false;
            }

            // ZoomExtent的時候相機不因游標自動移動
            view1.ZoomDistanceLimitNear = 0.0;
            // These are the same zoom limits ApplySavedCameraView sets, so later zooming behaves
            // the same after a fit.
            view1.ZoomDistanceLimitFar = 10000.0;
            view1.ZoomAroundMouseDownPoint = true;

            // Viewport 視角大小由 Camera FOV 控制。
            // 這個方法只調整相機位置 / 方向 / 裁切距離，不調整 Viewport 縮放倍率。
            // 不要呼叫 ResetView() / ResetCamera()，否則會把剛剛計算好的視角重置掉。

            view1.UpdateLayout();
            // The render request is queued at Render priority so it runs after the layout pass
            // above has been processed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                view1.InvalidateRender();
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Each face button passes a literal face name. These names match the cases in
        /// ZoomFitSingleShape3D's switch, and any other name would fall back to South there.
        /// </summary>
        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");
    }
}
