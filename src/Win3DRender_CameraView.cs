/*
 * Manages six saved camera view slots and one start view for the 3D viewport.
 * InitializeSavedCameraViews loads entries from SettingsService. EnsureDefaultSavedCameraViews
 * fills any missing index 0..5 with a placeholder, and RefreshSavedCameraViewsUI rebinds the combo
 * box. Once confirmed, save, rename, delete and delete-all each edit the shared SavedCameraViews
 * list, refresh the combo, then persist, in that order. GoCameraView copies the selected entry
 * back onto view1's camera, syncs the projection toggles and view-model flags, and restores the
 * captured layout. SaveStartView fills _startView, and GoStartView reapplies it, including the
 * theme brushes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using HelixToolkit.Wpf.SharpDX;
using System.Windows.Input;
using SharpDX;
using OBLELIX.Models;
using static OBLELIX.Helpers.TextBoxHelper;
using OBLELIX.Helpers;
using OBLELIX.UOM;
using System.Text.Json;
using System.ComponentModel;
using System.Windows.Threading;
using static OBLELIX.Models.MyDrawingInfos;
using System.Security.Policy;
using Path = System.IO.Path;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Win32;
using Xceed.Wpf.AvalonDock.Layout.Serialization;
using System.Xaml;

namespace OBLELIX
{
    /// <summary>
    /// Camera View Save/Recall and Start View controls.
    /// </summary>
    public partial class Win3DRender : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Loads the array-backed Camera View list from RENNEDOR.
        /// </summary>
        private void InitializeSavedCameraViews()
        {
            // Clearing first lets this run again without stacking duplicate entries on top of
            // earlier ones.
            SavedCameraViews.Clear();

            var loaded = SettingsService.Instance.NamedCameraViews;
            if (loaded != null)
            {
                // Entries that are null or have a blank name are dropped on load, and the rest are
                // ordered by Index, so a slot deleted earlier comes back as a placeholder in the
                // next step.
                SavedCameraViews.AddRange(
                    loaded
                        .Where(v => v != null && !string.IsNullOrWhiteSpace(v.Name))
                        .OrderBy(v => v.Index));
            }

            // Defaults must be added before the combo is refreshed, so the UI always shows at
            // least the six slot entries.
            EnsureDefaultSavedCameraViews();
            RefreshSavedCameraViewsUI();
        }

        /// <summary>
        /// Creates fixed V1-V6 Camera View entries if missing.
        /// </summary>
        private void EnsureDefaultSavedCameraViews()
        {
            // Loops the 1-based view numbers 1..6 and maps each to array index i - 1. For example,
            // i = 3 checks Index 2 and, if it is absent, adds an entry named "V3" with all camera
            // fields left at their defaults.
            for (int i = 1; i <= 6; i++)
            {
                int arrayIndex = i - 1;

                var existing = SavedCameraViews.FirstOrDefault(x => x != null && x.Index == arrayIndex);

                if (existing == null)
                {
                    SavedCameraViews.Add(new NamedCameraView
                    {
                        Index = arrayIndex,
                        Name = $"V{i}",
                        Description = "",
                        Position = default,
                        Look = default,
                        Up = default,
                        FieldOfView = default,
                        NearPlaneDistance = default,
                        FarPlaneDistance = default,
                        IsPerspective = default
                    });
                }
            }

            // Appended placeholders land at the end, so the list is re-sorted to keep entries in
            // Index order for the combo and for persistence.
            SavedCameraViews.Sort((a, b) => a.Index.CompareTo(b.Index));
        }

        /// <summary>
        /// The saved Camera View items for UI/logic.
        /// Stored array-backed: 0..5 = V1..V6.
        /// </summary>
        private List<NamedCameraView> SavedCameraViews = new List<NamedCameraView>();

        /// <summary>
        /// Persists the array-backed Camera View list to RENNEDOR.
        /// </summary>
        private void SavePendingCameraViewsToDisk()
        {
            // Only entries with a non-blank name are written. A slot whose name was cleared by
            // Delete or by saving with an empty name keeps its camera data in memory but is left
            // out of settings, and reloads as a "V#" placeholder.
            var ordered = SavedCameraViews
                .Where(v => v != null && !string.IsNullOrWhiteSpace(v.Name))
                .OrderBy(v => v.Index)
                .ToList();

            SettingsService.Instance.NamedCameraViews = ordered;
        }

        /// <summary>
        /// Rebinds the combo box to the current SavedCameraViews contents and leaves nothing
        /// selected.
        /// </summary>
        private void RefreshSavedCameraViewsUI()
        {
            // Returns quietly while the combo field has not been assigned, so it can be called
            // before the window's controls are connected.
            if (SavedCameraViewComboBox == null)
                return;

            // The combo is cleared and refilled from the current list, so SelectedItem-based
            // handlers see the saved views once one is selected.
            SavedCameraViewComboBox.SelectedIndex = -1;
            SavedCameraViewComboBox.Text = "";
            // Setting ItemsSource to null and then to a fresh ToList copy forces the combo to show
            // the current entries. The copy holds the same NamedCameraView objects, so edits to a
            // selected item change the shared list entry.
            SavedCameraViewComboBox.ItemsSource = null;
            SavedCameraViewComboBox.ItemsSource = SavedCameraViews.ToList();
        }

        /// <summary>
        /// Enables all five camera-view buttons on any selection change, including the change to -1
        /// made by a refresh. The Go, Rename and Delete handlers therefore check for a null
        /// selection themselves.
        /// </summary>
        private void SavedCameraViewComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SaveCameraViewButton.IsEnabled = true;
            GoCameraViewButton.IsEnabled = true;
            RenameCameraViewButton.IsEnabled = true;
            DeleteCameraViewButton.IsEnabled = true;
            DeleteAllCameraViewsButton.IsEnabled = true;
        }

        /// <summary>
        /// Saves the current camera to one of the six array-backed views (V1..V6).
        /// Prompts for a name, overwrites description/layout, and persists.
        /// </summary>
        private void SaveCameraView_Click(object sender, RoutedEventArgs e)
        {
            // The slot count matches the six indexes 0..5 kept by EnsureDefaultSavedCameraViews.
            int maxViews = 6;

            var slots = new List<KeyValuePair<int, string>>(maxViews);

            for (int i = 0; i < maxViews; i++)
            {
                // The D2 format pads the number, so slot 0 shows as "V01", and an existing name is
                // appended, for example "V01 - Front".
                string label = $"V{i + 1:D2}";

                string existingName =
                    SavedCameraViews?.FirstOrDefault(v => v.Index == i)?.Name ?? "";

                if (!string.IsNullOrWhiteSpace(existingName))
                    label += $" - {existingName}";

                slots.Add(new KeyValuePair<int, string>(i, label));
            }

            var dialog = new System.Windows.Window
            {
                Title = "Save Camera View",
                Width = 350,
                Height = 190,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current?.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                Background = System.Windows.SystemColors.WindowBrush
            };

            var panel = new StackPanel { Margin = new Thickness(12) };

            panel.Children.Add(new TextBlock
            {
                Text = "Select Camera View Slot :",
                Margin = new Thickness(0, 0, 0, 6)
            });

            var combo = new ComboBox
            {
                ItemsSource = slots,
                DisplayMemberPath = "Value",
                SelectedValuePath = "Key",
                Margin = new Thickness(0, 0, 0, 6),
                ToolTip = "Select a slot"
            };

            combo.SelectedIndex = 0;

            // Preselects the first slot whose entry is missing or has a blank name. For example,
            // if slots 0 and 1 are named and slot 2 is blank, usedSlot stops at 2.
            int usedSlot = 0;

            while (usedSlot < maxViews &&
                   !string.IsNullOrWhiteSpace(
                       SavedCameraViews?.FirstOrDefault(v => v.Index == usedSlot)?.Name))
                usedSlot++;

            // When all six slots are named, the else branch clamps the current index 0 into 0..5,
            // so the first slot stays selected.
            if (usedSlot < maxViews)
                combo.SelectedIndex = usedSlot;
            else
                combo.SelectedIndex = Math.Min(
                    Math.Max(combo.SelectedIndex, 0),
                    maxViews - 1);

            panel.Children.Add(combo);

            panel.Children.Add(new TextBlock
            {
                Text = "Select Camera View Name :",
                Margin = new Thickness(0, 0, 0, 6)
            });

            var nameBox = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(nameBox);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var ok = new Button
            {
                Content = "SAVE",
                IsDefault = true,
                Width = 80,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var cancel = new Button
            {
                Content = "CANCEL",
                IsCancel = true,
                Width = 80
            };

            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            dialog.Content = panel;

            ok.Click += (_, __) => { dialog.DialogResult = true; dialog.Close(); };
            cancel.Click += (_, __) => { dialog.DialogResult = false; dialog.Close(); };

            if (dialog.ShowDialog() != true)
                return;

            // Prefers the Key of the selected pair, which equals the slot index, and falls back to
            // SelectedIndex if SelectedValue is not an int.
            int viewSlot = combo.SelectedValue is int v ? v : combo.SelectedIndex;

            string name = nameBox.Text.Trim();

            // Ensures the requested view layout rule:
            // unnamed views should be blanked out.
            if (string.IsNullOrWhiteSpace(name))
                name = "";

            // Keep the full slate of 6 saved slots available.
            EnsureDefaultSavedCameraViews();

            // Captures the live camera state only after the dialog is confirmed, so any movement
            // made while it was open is included.
            Point3D posNow = view1.Camera.Position;
            Vector3D lookNow = view1.Camera.LookDirection;
            Vector3D upNow = view1.Camera.UpDirection;

            // The projection is decided by the camera's runtime type, not by the toggle buttons.
            bool isPers = view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera;

            // Orthographic cameras record 45 degrees, since only the perspective camera exposes
            // that value here.
            double fovNow =
                view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc
                    ? pc.FieldOfView
                    : 45.0;

            double nearNow = view1.Camera.NearPlaneDistance;

            double farNow = view1.Camera.FarPlaneDistance;

            // A missing resource key yields null, so White and RoyalBlue are used as fallbacks. A
            // resource that is not a Brush would make the cast throw.
            Brush controlBackground =
                (Brush)System.Windows.Application.Current.Resources["ControlBackground"]
                ?? Brushes.White;

            Brush accentColor =
                (Brush)System.Windows.Application.Current.Resources["AccentColor"]
                ?? Brushes.RoyalBlue;

            // The layout is captured alongside the camera so that GoCameraView can restore the
            // panel arrangement together with the view.
            var layoutInfo = CaptureLayout();

            if (SavedCameraViews == null)
                SavedCameraViews = new List<NamedCameraView>();

            // Because the defaults were just ensured, a slot in 0..5 normally already exists and
            // is overwritten in place. The Add branch covers a slot index that has no entry.
            var existing = SavedCameraViews.FirstOrDefault(v => v.Index == viewSlot);

            if (existing == null)
            {
                SavedCameraViews.Add(new NamedCameraView
                {
                    Index = viewSlot,
                    Name = name,
                    Description = "",
                    Position = posNow,
                    Look = lookNow,
                    Up = upNow,
                    FieldOfView = fovNow,
                    NearPlaneDistance = nearNow,
                    FarPlaneDistance = farNow,
                    IsPerspective = isPers,
                    Background = controlBackground,
                    AccentColor = accentColor,
                    XmlLayoutJson = layoutInfo
                });
            }
            else
            {
                // Every field is replaced, and Description is reset to empty, so nothing from the
                // previous save in this slot remains.
                existing.Name = name;
                existing.Description = "";
                existing.Position = posNow;
                existing.Look = lookNow;
                existing.Up = upNow;
                existing.FieldOfView = fovNow;
                existing.NearPlaneDistance = nearNow;
                existing.FarPlaneDistance = farNow;
                existing.IsPerspective = isPers;
                existing.Background = controlBackground;
                existing.AccentColor = accentColor;
                existing.XmlLayoutJson = layoutInfo;
            }

            // The sort keeps Index order after a possible Add, before the list is copied to the
            // combo and to settings.
            SavedCameraViews.Sort((a, b) => a.Index.CompareTo(b.Index));

            // The UI is refreshed before saving, so the combo reflects the change even though
            // entries with blank names are not written.
            RefreshSavedCameraViewsUI();
            SavePendingCameraViewsToDisk();
        }

        /// <summary>
        /// Reads V# from an item using direct property first, then compatible dictionary.
        /// </summary>
        private static int GetViewNumber(NamedCameraView view)
        {
            // A null view gives 0, which GetViewLabel treats as "no number" and replaces with its
            // fallback.
            if (view == null)
                return 0;

            // Any exception from reading CameraViewNumber is swallowed, and the lookup moves on to
            // the Extra dictionary.
            try
            {
                if (view.CameraViewNumber > 0)
                    return view.CameraViewNumber;
            }
            catch
            {
            }

            // The dictionary route only applies when Extra is an IDictionary<string, object> that
            // holds a non-null "CameraViewNumber" value convertible by Convert.ToInt32.
            if (view.Extra is IDictionary<string, object> extra)
            {
                if (extra.TryGetValue("CameraViewNumber", out object value) && value != null)
                {
                    try
                    {
                        int v = Convert.ToInt32(value);

                        // A stored 0 is mapped to 1. Negative values pass through unchanged, and
                        // GetViewLabel then uses its fallback for them.
                        return v == 0 ? 1 : v;
                    }
                    catch
                    {
                    }
                }
            }

            // The last resort derives the number from the array index, for example Index 2 gives
            // 3.
            return view.Index + 1;
        }

        /// <summary>
        /// Formats V# from a saved Camera View.
        /// </summary>
        private static string GetViewLabel(NamedCameraView view, int fallbackOneBasedIndex)
        {
            // Only positive numbers are used. For example, a view with Index 4 and no other number
            // gives "V5", while a result of 0 or less gives "V" plus fallbackOneBasedIndex.
            int number = GetViewNumber(view);

            if (number > 0)
                return $"V{number}";

            return $"V{fallbackOneBasedIndex}";
        }

        private void GoCameraView_Click(object sender, RoutedEventArgs e)
        {
            // Uses the combo's selected object directly, which is the shared entry in
            // SavedCameraViews.
            var selected = SavedCameraViewComboBox.SelectedItem as NamedCameraView;

            if (selected == null)
                return;

            try
            {
                // Field of view is applied only when the live camera is perspective, because an
                // orthographic camera has no such value here.
                if (view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pcStart)
                    pcStart.FieldOfView = selected.FieldOfView;

                // The first pass writes through the common camera properties, and any exception is
                // swallowed so the remaining steps still run.
                view1.Camera.Position = selected.Position;
                view1.Camera.LookDirection = selected.Look;
                view1.Camera.UpDirection = selected.Up;
                view1.Camera.NearPlaneDistance = selected.NearPlaneDistance;

                // In this pass the far plane is set only on a perspective camera. An orthographic
                // camera gets it in the type-matched block below.
                if (view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pcEnd)
                    pcEnd.FarPlaneDistance = selected.FarPlaneDistance;
            }
            catch
            {
            }

            // The view toggles mirror the saved projection even if the live camera type differs.
            if (BtnPerspectiveView != null)
                BtnPerspectiveView.IsChecked = selected.IsPerspective;

            if (BtnOrthographicView != null)
                BtnOrthographicView.IsChecked = !selected.IsPerspective;

            {
                // Re-applies the saved values, including the far plane, only when the live
                // camera's type matches the saved projection. For example, a saved orthographic
                // view shown on a perspective camera skips both branches and keeps only the values
                // from the first pass.
                if (view1.Camera is HelixToolkit.Wpf.SharpDX.OrthographicCamera oc && !selected.IsPerspective)
                {
                    oc.Position = selected.Position;
                    oc.LookDirection = selected.Look;
                    oc.UpDirection = selected.Up;
                    oc.NearPlaneDistance = selected.NearPlaneDistance;
                    oc.FarPlaneDistance = selected.FarPlaneDistance;
                }
                else if (view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc && selected.IsPerspective)
                {
                    pc.Position = selected.Position;
                    pc.LookDirection = selected.Look;
                    pc.UpDirection = selected.Up;
                    pc.NearPlaneDistance = selected.NearPlaneDistance;
                    pc.FarPlaneDistance = selected.FarPlaneDistance;
                }
            }

            try
            {
                // Failures while updating the effects from the new camera geometry are swallowed,
                // so the projection UI and layout are still updated.
                ApplyCameraGeometryToEffects();
            }
            catch
            {
            }

            try
            {
                PostProcessEffect = null;
                PPR = null;
            }
            catch
            {
            }

            // Runs after the camera is set so that UpdatePerspectiveOnlyUI sees the restored
            // state.
            UpdatePerspectiveOnlyUI();

            if (selected.IsPerspective && PerspToggleButton != null)
            {
                PerspToggleButton.IsChecked = true;
            }
            else if (!selected.IsPerspective && OrthoToggleButton != null)
            {
                OrthoToggleButton.IsChecked = true;
            }

            // The gizmo is handed the current camera so it follows the restored orientation.
            if (seGizmo != null)
            {
                seGizmo.UpdateCamera(view1.Camera);
            }

            // The view-model flags are kept mutually opposite from the saved projection.
            if (_mvvm != null)
            {
                _mvvm.IsPerspectiveMode = selected.IsPerspective;
                _mvvm.IsOrthographicMode = !selected.IsPerspective;
            }

            bool hasLayout =
                !string.IsNullOrWhiteSpace(selected.XmlLayoutJson) ||
                !string.IsNullOrWhiteSpace(selected.XmlLayout);

            if (hasLayout)
            {
                try
                {
                    RestoreLayout(selected.XmlLayoutJson);
                }
                catch (Exception ex)
                {
                    // A layout restore failure is reported through the RENNEDOR error hook with
                    // the exception message and stack trace instead of being thrown, so the camera
                    // change still stands.
                    RENNEDOR.API.Hooks.RENNEDOR_Hooks.RaiseErrorOccurred(
                        "E3I2",
                        ex.Message,
                        source: "Camera View/Palette layout",
                        stackTrace: ex.StackTrace);
                }
            }
        }

        private void DeleteAllCameraViews_Click(object sender, RoutedEventArgs e)
        {
            // With nothing in the list, no confirmation is shown and nothing is persisted.
            if (SavedCameraViews == null || SavedCameraViews.Count == 0)
                return;

            // No is the default result, so pressing Enter keeps the views.
            var result = MessageBox.Show(
                "Are you sure you want to delete ALL Saved Camera Views.\n\n" +
                "Keep them anyway, but its a nuclear option ;-)",
                "Delete All Saved Camera Views",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result != MessageBoxResult.Yes)
                return;

            // Clearing and then ensuring defaults leaves exactly six placeholder entries named
            // V1..V6 with default camera values, and those placeholders are what gets persisted.
            SavedCameraViews.Clear();
            EnsureDefaultSavedCameraViews();
            RefreshSavedCameraViewsUI();
            SavePendingCameraViewsToDisk();
        }

        private void RenameCameraView_Click(object sender, RoutedEventArgs e)
        {
            // Rename works on the combo's selected object, so changing its Name updates the shared
            // list entry without a lookup.
            var selected = SavedCameraViewComboBox.SelectedItem as NamedCameraView;

            if (selected == null)
            {
                MessageBox.Show(
                    "Please select a camera view to rename.",
                    "Rename",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var dialog = new System.Windows.Window
            {
                Title = "Rename Camera View",
                Width = 300,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current?.MainWindow,
                ResizeMode = ResizeMode.NoResize,
                Background = System.Windows.SystemColors.WindowBrush
            };

            var panel = new StackPanel { Margin = new Thickness(12) };

            panel.Children.Add(new TextBlock
            {
                Text = $"New name for '{selected.Name}':",
                Margin = new Thickness(0, 0, 0, 6)
            });

            // The box is prefilled with the current name so the user can edit it rather than
            // retype it.
            var box = new TextBox
            {
                Text = selected.Name,
                Margin = new Thickness(0, 0, 0, 10)
            };

            panel.Children.Add(box);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var ok = new Button
            {
                Content = "RENAME",
                IsDefault = true,
                Width = 80,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var cancel = new Button
            {
                Content = "CANCEL",
                IsCancel = true,
                Width = 80
            };

            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            dialog.Content = panel;

            ok.Click += (_, __) => { dialog.DialogResult = true; dialog.Close(); };
            cancel.Click += (_, __) => { dialog.DialogResult = false; dialog.Close(); };

            if (dialog.ShowDialog() != true)
                return;

            // The text is trimmed, and an empty result is rejected with a message, so rename can
            // never blank a slot. Only Delete does that.
            string newName = (box.Text ?? "").Trim();

            if (string.IsNullOrEmpty(newName))
            {
                MessageBox.Show(
                    "Name cannot be empty.",
                    "Invalid Name",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The name changes on the same object held by SavedCameraViews. The rebuild that
            // follows shows it, and the save writes it.
            selected.Name = newName;

            // Keep the full slate of 6 saved slots available.
            EnsureDefaultSavedCameraViews();

            RefreshSavedCameraViewsUI();
            SavePendingCameraViewsToDisk();
        }

        private void DeleteCameraView_Click(object sender, RoutedEventArgs e)
        {
            var selected = SavedCameraViewComboBox.SelectedItem as NamedCameraView;

            if (selected == null)
            {
                MessageBox.Show(
                    "Please select a camera view to delete.",
                    "Delete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to delete '{selected.Name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result != MessageBoxResult.Yes)
            {
                // On cancel, the selection is cleared so the combo returns to the unselected
                // state.
                SavedCameraViewComboBox.SelectedIndex = -1;
                return;
            }

            // Preserve the slot. Do NOT renumber view numbers.
            selected.Name = "";
            // Blanking the name keeps the slot's Index and camera data in memory, and
            // EnsureDefaultSavedCameraViews does not replace it because an entry with that Index
            // still exists. The next save then leaves it out of settings.
            selected.Description = "";

            // Keep the full slate of 6 saved slots available.
            EnsureDefaultSavedCameraViews();

            RefreshSavedCameraViewsUI();
            SavePendingCameraViewsToDisk();
        }

        private void SaveStartView_Click(object sender, RoutedEventArgs e)
        {
            // The start view object is created on first use and then updated in place on later
            // saves.
            if (_startView == null)
                _startView = new SavedCameraViewInfo();

            // Only position and directions are copied from the camera. The near and far planes are
            // not stored in _startView.
            _startView.CameraPos = view1.Camera.Position;
            _startView.LookDirection = view1.Camera.LookDirection;
            _startView.UpDirection = view1.Camera.UpDirection;

            // Unlike SaveCameraView, the projection here comes from BtnPerspectiveView's checked
            // state, while the field of view still depends on the camera type: 45.0 is stored
            // whenever the camera is not perspective.
            _startView.IsPerspective = false;

            if (BtnPerspectiveView != null && BtnPerspectiveView.IsChecked == true)
            {
                _startView.IsPerspective = true;
            }

            double fov =
                view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc
                    ? pc.FieldOfView
                    : 45.0;

            _startView.FieldOfView = fov;
            _startView.UseCustomParameters = true;

            // The stored projection is pushed to the view-model flags and the toggle buttons right
            // away, so the UI matches what was captured.
            if (_mvvm != null)
            {
                _mvvm.IsPerspectiveMode = _startView.IsPerspective;
                _mvvm.IsOrthographicMode = !_startView.IsPerspective;
            }

            if (_startView.IsPerspective && PerspToggleButton != null)
            {
                PerspToggleButton.IsChecked = true;
            }
            else if (!_startView.IsPerspective && OrthoToggleButton != null)
            {
                OrthoToggleButton.IsChecked = true;
            }

            {
                // The current theme brushes are captured, with the same White and RoyalBlue
                // fallbacks for missing keys, and GoStartView writes them back into application
                // resources.
                Brush controlBackground =
                    (Brush)System.Windows.Application.Current.Resources["ControlBackground"]
                    ?? Brushes.White;
                Brush accentColor =
                    (Brush)System.Windows.Application.Current.Resources["AccentColor"]
                    ?? Brushes.RoyalBlue;

                _startView.Background = controlBackground;
                _startView.AccentColor = accentColor;
            }

            // The layout is captured into the JSON field. GoStartView prefers that field over
            // XmlLayout.
            var layoutInfo = CaptureLayout();
            _startView.XmlLayoutJson = layoutInfo;

            // The far plane is set on the live camera only and is not part of _startView, so
            // GoStartView leaves it unchanged.
            view1.Camera.FarPlaneDistance = 10000.0;
        }

        private void GoStartView_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until SaveStartView has run at least once.
            if (_startView == null)
                return;

            // Restores position and directions only. The near and far planes keep their current
            // values.
            view1.Camera.Position = _startView.CameraPos;
            view1.Camera.LookDirection = _startView.LookDirection;
            view1.Camera.UpDirection = _startView.UpDirection;

            {
                if (view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc)
                    pc.FieldOfView = _startView.FieldOfView;
            }

            if (_mvvm != null)
            {
                _mvvm.IsPerspectiveMode = _startView.IsPerspective;
                _mvvm.IsOrthographicMode = !_startView.IsPerspective;
            }

            if (BtnPerspectiveView != null)
                BtnPerspectiveView.IsChecked = _startView.IsPerspective;

            if (BtnOrthographicView != null)
                BtnOrthographicView.IsChecked = !_startView.IsPerspective;

            // Writing into Application.Current.Resources replaces the brushes for anything that
            // looks up these keys, not just this window. A null stored brush leaves the current
            // one in place.
            if (_startView.Background != null)
            {
                Application.Current.Resources["ControlBackground"] = _startView.Background;
            }

            if (_startView.AccentColor != null)
            {
                Application.Current.Resources["AccentColor"] = _startView.AccentColor;
            }

            // The JSON layout is preferred, and XmlLayout is only used when the JSON field is
            // blank. If both are blank, the layout is left as it is.
            if (!string.IsNullOrWhiteSpace(_startView.XmlLayoutJson))
            {
                RestoreLayout(_startView.XmlLayoutJson);
            }
            else if (!string.IsNullOrWhiteSpace(_startView.XmlLayout))
            {
                RestoreLayout(_startView.XmlLayout);
            }
        }
    }
}
