// Stand-in for HelixToolkit.Wpf.SharpDX's Viewport3DX: holds what the code sets and hands it back, draws nothing.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace HelixToolkit.Wpf.SharpDX
{
    public enum FXAALevel { None, Low, Medium, High, Ultra }

    public enum MSAALevel { Disable, Maximum, Two, Four, Eight }

    /// <summary>The scene elements of a viewport.</summary>
    public class ObservableElement3DCollection : ObservableCollection<Element3D>
    {
    }

    /// <summary>
    /// A WPF control that keeps the camera, lights and models given to it. It raises the usual
    /// WPF input and size events, but renders no 3D picture.
    /// </summary>
    [ContentProperty(nameof(Items))]
    public class Viewport3DX : Control, IDisposable
    {
        public Viewport3DX()
        {
            RenderHost = new RenderHost(this);
            Focusable = true;
        }

        public ObservableElement3DCollection Items { get; } = new ObservableElement3DCollection();

        public Camera Camera { get; set; } = new PerspectiveCamera();

        public EffectsManager EffectsManager { get; set; }

        public Color BackgroundColor { get; set; } = Colors.White;

        public bool ShowCoordinateSystem { get; set; }

        public bool ShowViewCube { get; set; } = true;

        public bool IsChangeFieldOfViewEnabled { get; set; } = true;

        public bool IsRotationEnabled { get; set; } = true;

        public bool IsZoomEnabled { get; set; } = true;

        public bool ZoomAroundMouseDownPoint { get; set; }

        public double ZoomDistanceLimitNear { get; set; } = 0.001;

        public double ZoomDistanceLimitFar { get; set; } = double.PositiveInfinity;

        public FXAALevel FXAALevel { get; set; }

        public MSAALevel MSAA { get; set; }

        public RenderHost RenderHost { get; }

        public object RenderContext => RenderHost.RenderContext;

        /// <summary>Nothing is drawn, so there is nothing to redraw.</summary>
        public void InvalidateRender()
        {
        }

        public void Dispose()
        {
            Items.Clear();
        }
    }

    /// <summary>The camera commands that input bindings of a viewport name; nothing executes them here.</summary>
    public static class ViewportCommands
    {
        public static readonly RoutedCommand Rotate = new RoutedCommand(nameof(Rotate), typeof(ViewportCommands));

        public static readonly RoutedCommand Pan = new RoutedCommand(nameof(Pan), typeof(ViewportCommands));

        public static readonly RoutedCommand ZoomExtents = new RoutedCommand(nameof(ZoomExtents), typeof(ViewportCommands));
    }

    /// <summary>The render host of a viewport: its size and its render context.</summary>
    public class RenderHost
    {
        private readonly Viewport3DX _viewport;

        public RenderHost(Viewport3DX viewport) => _viewport = viewport;

        public double ActualWidth => _viewport.ActualWidth;

        public double ActualHeight => _viewport.ActualHeight;

        /// <summary>The viewport once it is loaded; null before.</summary>
        public object RenderContext => _viewport.IsLoaded ? _viewport : null;
    }
}
