/*
 * Describes a placeable shape as read from a JSON resource and builds its WPF element.
 * LoadFromJson turns the resource's list into a dictionary keyed by Name. CreateShapeUI then
 * builds a padded Grid holding the shape image and one hidden, hover-highlighted ellipse per
 * connector. Mouse-down on the image and mouse-enter on the grid are routed to MainWindow
 * handlers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace OBLELIX.Models
{
    /// <summary>
    /// Properties are filled by System.Text.Json from the resource; Connectors may stay null, and
    /// CreateShapeUI allows for that.
    /// </summary>
    public class ShapeDefinition
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string ImagePath { get; set; }
        public string DisplayName { get; set; } = "";
        public string Appearance { get; set; } = "";
        public string Usage { get; set; } = "";
        public List<ConnectorDefinition> Connectors { get; set; }

        #region ShapeDefinition
        /// <summary>
        /// Property names match case-insensitively. Null entries and entries with a blank Name are
        /// dropped, and a null deserialization result gives an empty dictionary. Two entries with
        /// the same Name make ToDictionary throw ArgumentException.
        /// </summary>
        public static Dictionary<string, ShapeDefinition> LoadFromJson(string path)
        {
            string json = AppSettings.ReadTextResource(path);
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var dict = JsonSerializer.Deserialize<List<ShapeDefinition>>(json, options);

            return dict?
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name))
                .ToDictionary(s => s.Name, s => s)
                ?? new Dictionary<string, ShapeDefinition>();
        }
        /// <summary>
        /// The grid is 40 larger than the shape in each dimension, so a 100×60 shape gives a
        /// 140×100 grid with the image at offset (20, 20). This leaves room for connectors that sit
        /// on or just outside the image edge.
        /// </summary>
        public Grid CreateShapeUI()
        {
            double shapeMargin = 20;

            // 形状本体
            Image shapeImage = new Image
            {
                Source = new BitmapImage(new System.Uri(ImagePath, System.UriKind.RelativeOrAbsolute)),
                Width = Width,
                Height = Height,
                Tag = Name,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(shapeMargin, shapeMargin, 0, 0)
            };

            var shapeGrid = new Grid
            {
                Width = Width + shapeMargin * 2,
                Height = Height + shapeMargin * 2,
                Background = null,
                IsHitTestVisible = true
            };
            // The high Z-index keeps the shape grid above sibling elements with lower Z-index in
            // the same panel.
            Panel.SetZIndex(shapeGrid, 8000);

            // 形状クリック開始
            shapeImage.PreviewMouseLeftButtonDown += MainWindow.Shape_MouseDown;
            shapeGrid.Children.Add(shapeImage);

            // コネクタ追加
            foreach (var conn in Connectors ?? Enumerable.Empty<ConnectorDefinition>())
            {
                // Subtracting 5 from X and Y centres the 10×10 ellipse on (conn.X, conn.Y). That
                // point is measured from the grid's top-left corner, not from the image, because
                // shapeMargin is not added.
                var connector = new Ellipse
                {
                    Name = conn.Name,
                    Width = 10,
                    Height = 10,
                    Fill = Brushes.Blue,
                    Visibility = Visibility.Hidden,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(conn.X - 5, conn.Y - 5, 0, 0)
                };

                // Storing the owning grid in Tag lets a handler that receives the connector reach
                // its shape.
                connector.Tag = shapeGrid;
                shapeGrid.Children.Add(connector);

                // Hover only swaps the fill colour; the ellipse starts Hidden, so it gets these
                // events only after other code makes it visible.
                connector.MouseEnter += (s, e) =>
                {
                    connector.Fill = Brushes.Yellow;
                };
                connector.MouseLeave += (s, e) =>
                {
                    connector.Fill = Brushes.Blue;
                };
            }

            // Grid全体にMouseEnterを追加して、コネクターに重なっても反応するようにする
            var mainWindow = (MainWindow)Application.Current.MainWindow;
            // The cast throws InvalidCastException if Application.Current.MainWindow is not a
            // MainWindow.
            shapeGrid.MouseEnter += mainWindow.Shape_MouseEnter;

            return shapeGrid;
        }
        #endregion
    }
}
