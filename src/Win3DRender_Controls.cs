using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using HelixToolkit.Wpf.SharpDX;
using System.Windows.Input;
using SharpDX;
using OBLELIX.Models;
using static OBLELIX.Helpers.TextBoxHelper;
using OBLELIX.Helpers;
using OBLELIX.UOM;
using Fluent;
using System.Text.Json;
using static OBLELIX.Models.MyDrawingInfos;
using System.Security.Policy;
using Path = System.IO.Path;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Win32;


namespace OBLELIX
{
    public partial class Win3DRender : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "9.0.7.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((OBLELIX.Win3DRender)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.Render3DWindow_MouseDown);
                    return;

                case 2:
                    this.MainTabControl = ((System.Windows.Controls.TabControl)(target));
                    return;

                case 3:
                    this.LeftPaletteScrollViewer = ((System.Windows.Controls.ScrollViewer)(target));
                    return;

                case 6:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RebuildAllPipeRoutes_Click);
                    return;

                case 7:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RouteLock_Click);
                    return;

                case 8:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenPipeRenderingOption_Click);
                    return;

                case 9:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.Open3DPalette_Click);
                    return;

                case 10:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.Filter_Click);
                    return;

                case 11:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.PlotSizeSet_Click);
                    return;

                case 12:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.NameSet_Click);
                    return;

                case 13:
                    ((System.Windows.Controls.Primitives.Selector)(target)).SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ColorOption_Changed);
                    return;

                case 14:
                    this.ReferenceImageAddButton = ((System.Windows.Controls.Button)(target));
                    this.ReferenceImageAddButton.Click += new System.Windows.RoutedEventHandler(this.ReferenceImageAddOrReplace_Click);
                    return;

                case 15:
                    this.ReferenceImageRemoveButton = ((System.Windows.Controls.Button)(target));
                    this.ReferenceImageRemoveButton.Click += new System.Windows.RoutedEventHandler(this.ReferenceImageRemove_Click);
                    return;

                case 16:
                    this.ReferenceImageShowCheckBox = ((System.Windows.Controls.CheckBox)(target));
                    this.ReferenceImageShowCheckBox.Click += new System.Windows.RoutedEventHandler(this.ReferenceImageShowCheckBox_Click);
                    return;

                case 17:
                    this.ReferenceImageEditButton = ((System.Windows.Controls.Button)(target));
                    this.ReferenceImageEditButton.Click += new System.Windows.RoutedEventHandler(this.ReferenceImageEdit_Click);
                    return;

                case 18:
                    this.ReferenceImageCalibrateButton = ((System.Windows.Controls.Button)(target));
                    this.ReferenceImageCalibrateButton.Click += new System.Windows.RoutedEventHandler(this.ReferenceImageCalibrate_Click);
                    return;

                case 19:
                    this.ReferenceImageLocateButton = ((System.Windows.Controls.Button)(target));
                    this.ReferenceImageLocateButton.Click += new System.Windows.RoutedEventHandler(this.ReferenceImageLocate_Click);
                    return;

                case 20:
                    this.ReferenceImageNameText = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 21:
                    this.GridCheckBox = ((System.Windows.Controls.CheckBox)(target));
                    this.GridCheckBox.Click += new System.Windows.RoutedEventHandler(this.GridCheckBox_Click);
                    return;

                case 22:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.GridSetup_Click);
                    return;

                case 23:
                    this.MoveModeCheckBox = ((System.Windows.Controls.CheckBox)(target));
                    this.MoveModeCheckBox.Click += new System.Windows.RoutedEventHandler(this.MoveModeCheckBox_Click);
                    return;

                case 24:
                    this.SnapModeCheckBox = ((System.Windows.Controls.CheckBox)(target));
                    this.SnapModeCheckBox.Click += new System.Windows.RoutedEventHandler(this.SnapModeCheckBox_Click);
                    return;

                case 25:
                    this.MovePlanPanel = ((System.Windows.Controls.StackPanel)(target));
                    return;

                case 26:
                    this.MoveSouthPlanButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.MoveSouthPlanButton.Click += new System.Windows.RoutedEventHandler(this.MovePlanButton_Click);
                    return;

                case 27:
                    this.MoveNorthPlanButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.MoveNorthPlanButton.Click += new System.Windows.RoutedEventHandler(this.MovePlanButton_Click);
                    return;

                case 28:
                    this.MoveEastPlanButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.MoveEastPlanButton.Click += new System.Windows.RoutedEventHandler(this.MovePlanButton_Click);
                    return;

                case 29:
                    this.MoveWestPlanButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.MoveWestPlanButton.Click += new System.Windows.RoutedEventHandler(this.MovePlanButton_Click);
                    return;

                case 30:
                    this.MoveTopPlanButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.MoveTopPlanButton.Click += new System.Windows.RoutedEventHandler(this.MovePlanButton_Click);
                    return;

                case 31:
                    this.MoveBottomPlanButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.MoveBottomPlanButton.Click += new System.Windows.RoutedEventHandler(this.MovePlanButton_Click);
                    return;

                case 32:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SouthView_Click);
                    return;

                case 33:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.NorthView_Click);
                    return;

                case 34:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.EastView_Click);
                    return;

                case 35:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.WestView_Click);
                    return;

                case 36:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.TopView_Click);
                    return;

                case 37:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.BottomView_Click);
                    return;

                case 38:
                    this.SavedCameraViewComboBox = ((System.Windows.Controls.ComboBox)(target));
                    this.SavedCameraViewComboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SavedCameraViewComboBox_SelectionChanged);
                    return;

                case 39:
                    this.GoCameraViewButton = ((System.Windows.Controls.Button)(target));
                    this.GoCameraViewButton.Click += new System.Windows.RoutedEventHandler(this.GoCameraView_Click);
                    return;

                case 40:
                    this.SaveCameraViewButton = ((System.Windows.Controls.Button)(target));
                    this.SaveCameraViewButton.Click += new System.Windows.RoutedEventHandler(this.SaveCameraView_Click);
                    return;

                case 41:
                    this.RenameCameraViewButton = ((System.Windows.Controls.Button)(target));
                    this.RenameCameraViewButton.Click += new System.Windows.RoutedEventHandler(this.RenameCameraView_Click);
                    return;

                case 42:
                    this.DeleteCameraViewButton = ((System.Windows.Controls.Button)(target));
                    this.DeleteCameraViewButton.Click += new System.Windows.RoutedEventHandler(this.DeleteCameraView_Click);
                    return;

                case 43:
                    this.DeleteAllCameraViewsButton = ((System.Windows.Controls.Button)(target));
                    this.DeleteAllCameraViewsButton.Click += new System.Windows.RoutedEventHandler(this.DeleteAllCameraViews_Click);
                    return;

                case 44:
                    this.SelectionColorButton = ((System.Windows.Controls.Button)(target));
                    this.SelectionColorButton.Click += new System.Windows.RoutedEventHandler(this.SelectionColorButton_Click);
                    return;

                case 45:
                    this.SelectionColorPreview = ((System.Windows.Controls.Border)(target));
                    return;

                case 46:
                    this.SelectionTransparencyBox = ((System.Windows.Controls.TextBox)(target));
                    this.SelectionTransparencyBox.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(this.TextBox_PreviewMouseDown);
                    this.SelectionTransparencyBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.TextBox_GotKeyboardFocus);
                    this.SelectionTransparencyBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.SelectionTransparencyBox_KeyDown);
                    this.SelectionTransparencyBox.LostFocus += new System.Windows.RoutedEventHandler(this.SelectionTransparencyBox_LostFocus);
                    return;

                case 47:
                    this.SelectedItemGridW = ((OBLELIX.Helpers.WorkbookGrid)(target));
                    return;

                case 48:
                    ((System.Windows.Controls.Grid)(target)).DragOver += new System.Windows.DragEventHandler(this.View3DDropArea_DragOver);
                    ((System.Windows.Controls.Grid)(target)).Drop += new System.Windows.DragEventHandler(this.View3DDropArea_Drop);
                    ((System.Windows.Controls.Grid)(target)).DragLeave += new System.Windows.DragEventHandler(this.View3DDropArea_DragLeave);
                    return;

                case 49:
                    this.view1 = ((HelixToolkit.Wpf.SharpDX.Viewport3DX)(target));
                    return;

                case 50:
                    this.ModeStatusOverlay = ((System.Windows.Controls.Border)(target));
                    return;

                case 51:
                    this.ModeStatusText = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 52:
                    this.OverlayCanvas = ((System.Windows.Controls.Canvas)(target));
                    return;

                case 53:
                    this.BoxSelectRect = ((System.Windows.Shapes.Rectangle)(target));
                    return;

                case 54:
                    this.ViewCubeView = ((HelixToolkit.Wpf.SharpDX.Viewport3DX)(target));
                    return;

                case 55:
                    this.BtnSelect = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.BtnSelect.Click += new System.Windows.RoutedEventHandler(this.BtnSelect_Click);
                    return;

                case 56:
                    this.BtnPan = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    this.BtnPan.Click += new System.Windows.RoutedEventHandler(this.BtnPan_Click);
                    return;

                case 57:
                    this.BtnPerspectiveView = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    return;

                case 58:
                    this.BtnOrthographicView = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    return;

                case 59:
                    this.FarPlaneSlider = ((System.Windows.Controls.Slider)(target));
                    this.FarPlaneSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.FarPlaneSlider_ValueChanged);
                    return;

                case 60:
                    this.FarPlaneValueText = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 61:
                    this.MoveGizmoManualPanel = ((System.Windows.Controls.Border)(target));
                    this.MoveGizmoManualPanel.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.MoveGizmoManualPanel_PreviewKeyDown);
                    return;

                case 62:
                    this.MoveGizmoManualTitle = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 63:
                    this.MoveGizmoDxBox = ((System.Windows.Controls.TextBox)(target));
                    this.MoveGizmoDxBox.LostFocus += new System.Windows.RoutedEventHandler(this.MoveGizmoDeltaBox_LostFocus);
                    return;

                case 64:
                    this.MoveGizmoManualUnitTextdX = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 65:
                    this.MoveGizmoXBox = ((System.Windows.Controls.TextBox)(target));
                    this.MoveGizmoXBox.LostFocus += new System.Windows.RoutedEventHandler(this.MoveGizmoPositionBox_LostFocus);
                    return;

                case 66:
                    this.MoveGizmoManualUnitTextX = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 67:
                    this.MoveGizmoDyBox = ((System.Windows.Controls.TextBox)(target));
                    this.MoveGizmoDyBox.LostFocus += new System.Windows.RoutedEventHandler(this.MoveGizmoDeltaBox_LostFocus);
                    return;

                case 68:
                    this.MoveGizmoManualUnitTextdY = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 69:
                    this.MoveGizmoYBox = ((System.Windows.Controls.TextBox)(target));
                    this.MoveGizmoYBox.LostFocus += new System.Windows.RoutedEventHandler(this.MoveGizmoPositionBox_LostFocus);
                    return;

                case 70:
                    this.MoveGizmoManualUnitTextY = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 71:
                    this.MoveGizmoDzBox = ((System.Windows.Controls.TextBox)(target));
                    this.MoveGizmoDzBox.LostFocus += new System.Windows.RoutedEventHandler(this.MoveGizmoDeltaBox_LostFocus);
                    return;

                case 72:
                    this.MoveGizmoManualUnitTextdZ = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 73:
                    this.MoveGizmoZBox = ((System.Windows.Controls.TextBox)(target));
                    this.MoveGizmoZBox.LostFocus += new System.Windows.RoutedEventHandler(this.MoveGizmoPositionBox_LostFocus);
                    return;

                case 74:
                    this.MoveGizmoManualUnitTextZ = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 75:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoveGizmoManualApply_Click);
                    return;

                case 76:
                    ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.MoveGizmoManualReset_Click);
                    return;

                case 77:
                    this.CameraPosText = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 78:
                    this.PivotPosText = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 79:
                    this.CamPivotDistText = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 80:
                    this.StatusTextBlock = ((System.Windows.Controls.TextBlock)(target));
                    return;

                case 81:
                    this.ErrorDescriptionBox = ((System.Windows.Controls.TextBox)(target));
                    return;

                default:
                    this._contentLoaded = true;
                    return;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "9.0.7.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 4:
                    ((System.Windows.UIElement)(target)).PreviewMouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.PaletteListBox_PreviewMouseWheel);
                    break;
                case 5:
                    {
                        System.Windows.EventSetter eventSetter = new System.Windows.EventSetter();
                        eventSetter.Event = System.Windows.UIElement.MouseLeftButtonUpEvent;
                        eventSetter.Handler = new System.Windows.Input.MouseButtonEventHandler(this.Palette_ListItem_Click);
                        ((System.Collections.ObjectModel.Collection<System.Windows.SetterBase>)(((System.Windows.Style)(target)).Setters)).Add(eventSetter);
                        eventSetter = new System.Windows.EventSetter();
                        eventSetter.Event = System.Windows.Controls.Control.MouseDoubleClickEvent;
                        eventSetter.Handler = new System.Windows.Input.MouseButtonEventHandler(this.Palette_ListItem_DoubleClick);
                        ((System.Collections.ObjectModel.Collection<System.Windows.SetterBase>)(((System.Windows.Style)(target)).Setters)).Add(eventSetter);
                        break;
                    }
            }
        }
    }
}
