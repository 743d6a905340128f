/*
 * Nested types of the window: an option view model that keeps grid settings as raw strings and
 * raises change notifications, a saved camera record, an axis-aligned bounding box, a filter-state
 * holder, a tagged gizmo segment and a corner enum. The view model and the camera record implement
 * INotifyPropertyChanged so bound WPF controls refresh when their properties are assigned. The
 * other types are plain data holders with no shared state between them.
 */
using HelixToolkit.Wpf.SharpDX;
using Microsoft.Win32;
using SharpDX;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using OBLELIX.Helpers;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using System.Linq;
using System.Collections.Generic;
using Color = SharpDX.Color;
using Line3DGeometryModel3D = HelixToolkit.Wpf.SharpDX.LineGeometryModel3D;
using OBLELIX.Utils;
using DrawingItem = OBLELIX.Models.DrawingItem;
using OBLELIX.ViewModels;
using System.DirectoryServices.ActiveDirectory;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        public partial class OptionViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// GridDepth reads and writes the _gridLength field but raises its notification under
            /// the name GridDepth. These setters have no equality check, so every assignment raises
            /// PropertyChanged, even one that leaves the value unchanged.
            /// </summary>
            public string GridDepth { get => _gridLength; set { _gridLength = value; OnPropertyChanged(nameof(GridDepth)); } }
            public string GridHeight { get => _gridHeight; set { _gridHeight = value; OnPropertyChanged(nameof(GridHeight)); } }
            public string GridSize { get => _gridSize; set { _gridSize = value; OnPropertyChanged(nameof(GridSize)); } }
            public string GridUnit { get => _gridUnit; set { _gridUnit = value; OnPropertyChanged(nameof(GridUnit)); } }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                // The null-conditional call makes raising with no subscribers a no-op instead of
                // an exception.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            public LeftPaletteViewModel LeftPalette { get; set; }

            /// <summary>
            /// The collection is get-only, so bindings always see the same instance, which starts
            /// with four labels.
            /// </summary>
            public ObservableCollection<string> ColorOption { get; } =
                new ObservableCollection<string> { "Default", "Run Status", "Rendering Status", "User Defined"};
            private string _colormode = "Default";

            public OptionViewModel() { }
        }

        public class SavedCameraView : INotifyPropertyChanged
        {
            private string _name = "";

            public string Name
            {
                get => _name;
                set
                {
                    // An equal value returns early, so no notification is raised for a no-op
                    // assignment.
                    if (_name == value)
                        return;

                    _name = value;
                    PropertyChanged?.Invoke(this,
                        new PropertyChangedEventArgs(nameof(Name)));
                }
            }

            /// <summary>
            /// List controls that display items through ToString show the view's Name.
            /// </summary>
            public override string ToString() => Name;

            public string Projection { get; set; } = "Perspective";

            /// <summary>
            /// The position, look and up vectors are each held as three separate double components.
            /// </summary>
            public double PositionX { get; set; }
            public double PositionY { get; set; }
            public double PositionZ { get; set; }

            public double LookX { get; set; }
            public double LookY { get; set; }
            public double LookZ { get; set; }

            public double UpX { get; set; }
            public double UpY { get; set; }
            public double UpZ { get; set; }

            /// <summary>
            /// These defaults apply whenever a view is created without setting these properties.
            /// </summary>
            public double FieldOfView { get; set; } = 20;
            public double OrthographicWidth { get; set; } = 10;
            public double NearPlaneDistance { get; set; } = 0.01;

            public bool HasPivot { get; set; }
            public double PivotX { get; set; }
            public double PivotY { get; set; }
            public double PivotZ { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        private struct Bounds3D
        {
            public double MinX;
            public double MaxX;

            public double MinY;
            public double MaxY;

            public double MinZ;
            public double MaxZ;

            /// <summary>
            /// Each extent is clamped to at least 0.25, so a flat or inverted box still has a
            /// usable size: MinX = 2 and MaxX = 2 gives 0.25, and MinX = 3 and MaxX = 1 also gives
            /// 0.25.
            /// </summary>
            public double ExtX => Math.Max(MaxX - MinX, 0.25);
            public double ExtY => Math.Max(MaxY - MinY, 0.25);
            public double ExtZ => Math.Max(MaxZ - MinZ, 0.25);

            /// <summary>
            /// The centre uses the raw bounds rather than the clamped extents, so MinX = -1 and
            /// MaxX = 3 gives X = 1.
            /// </summary>
            public Point3D Center =>
                new Point3D(
                    (MinX + MaxX) * 0.5,
                    (MinY + MaxY) * 0.5,
                    (MinZ + MaxZ) * 0.5);
        }

        private class FilterCheckedState
        {
            public bool HasSavedState { get; set; }
            public string Title { get; set; } = "";
            /// <summary>
            /// The list starts empty rather than null, so callers can enumerate it without a check.
            /// </summary>
            public List<string> SelectedTags { get; set; } = new List<string>();
        }

        private sealed class MoveGizmoHitSegment
        {
            public string Tag { get; set; } = "";
            public Vector3 Start { get; set; }
            public Vector3 End { get; set; }
        }

        private enum ReferenceImageResizeCorner
        {
            /// <summary>
            /// The values act as two bits: bit 0 selects max X and bit 1 selects max Z, so MaxXMaxZ
            /// is 1 + 2 = 3.
            /// </summary>
            MinXMinZ = 0,
            MaxXMinZ = 1,
            MinXMaxZ = 2,
            MaxXMaxZ = 3,
        }

    }


}
