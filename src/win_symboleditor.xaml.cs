/*
 * Sets up the symbol editor window's fixed colors, two case-insensitive sets of type codes, and
 * the list of symbol types the user can pick. It also holds the dialog that asks for a grid size
 * and the routine that clears the design surface to an empty grid. AskGridSize builds its dialog
 * in code and checks both inputs with TryParseGridCount. It hands back counts of the kind
 * CreateEmptyDesignCanvas takes to resize SymbolCanvas and its border. The reset goes through
 * shared window state such as the placement lists, transform states, current symbol identity and
 * dirty flag.
 */
using ControlzEx.Theming;
using Fluent;
using OBLELIX.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace OBLELIX
{
    public partial class SymbolWindow : Window
    {
        /// <summary>
        /// These colors are parsed from hex text once, when the type is first initialized.
        /// </summary>
        private static readonly Color OriginalOutlineColor = ParseHexColor("#000000");
        private static readonly Color OriginalAccentColor = ParseHexColor("#808080");
        private static readonly Color PreviewMainColor = ParseHexColor("#204C8C");

        /// <summary>
        /// The comparer ignores case, so "PUMP" and "pump" match the same entry; "hexr" from
        /// SymbolTypes is in neither this set nor VariableEllipTypes.
        /// </summary>
        private static readonly HashSet<string> ExactTwoEllipTypes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "batl", "opcc", "pump", "comp", "hets", "redu",
                "cvlv", "mvlv", "flow", "chek", "stra"
            };

        private static readonly HashSet<string> VariableEllipTypes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "vdru", "hdru", "tank", "colu", "bran"
            };

        /// <summary>
        /// The order here is the order in which options are listed; each option shows its Display
        /// text because SymbolTypeOption overrides ToString.
        /// </summary>
        private static readonly SymbolTypeOption[] SymbolTypes = new[]
        {
            new SymbolTypeOption("Battery Limit", "batl"),
            new SymbolTypeOption("Off-Page Connector", "opcc"),
            new SymbolTypeOption("Pump", "pump"),
            new SymbolTypeOption("Branch", "bran"),
            new SymbolTypeOption("Vertical Drum", "vdru"),
            new SymbolTypeOption("Horizontal Drum", "hdru"),
            new SymbolTypeOption("Column", "colu"),
            new SymbolTypeOption("Compressor", "comp"),
            new SymbolTypeOption("Heater", "hets"),
            new SymbolTypeOption("Heat Exchanger", "hexr"),
            new SymbolTypeOption("Tank", "tank"),
            new SymbolTypeOption("Control Valve", "cvlv"),
            new SymbolTypeOption("Flowmeter", "flow"),
            new SymbolTypeOption("Check Valve", "chek"),
            new SymbolTypeOption("Manual Valve", "mvlv"),
            new SymbolTypeOption("Reducer", "redu"),
            new SymbolTypeOption("Strainer", "stra"),
        };

        /// <summary>
        /// Returns true only when OK was pressed with both values valid; the text boxes start
        /// filled with the last stored grid counts.
        /// </summary>
        private bool AskGridSize(out int gridColumns, out int gridRows)
        {
            // Out parameters must be set before any return, so a cancelled dialog hands back 0 for
            // both.
            gridColumns = 0;
            gridRows = 0;

            TextBox columnsTextBox = new TextBox
            {
                Style = TryFindResource("TextBoxBlueInputStyle") as Style,
                Width = 120,
                Text = _lastGridColumns.ToString(CultureInfo.InvariantCulture)
            };

            TextBox rowsTextBox = new TextBox
            {
                Style = TryFindResource("TextBoxBlueInputStyle") as Style,
                Width = 120,
                Text = _lastGridRows.ToString(CultureInfo.InvariantCulture)
            };

            Grid inputGrid = new Grid { Margin = new Thickness(0, EllipDiameter, 0, 14) };
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inputGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inputGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock columnsLabel = new TextBlock
            {
                Text = "Width (cells):",
                Margin = new Thickness(0, 4, EllipDiameter, 4),
                VerticalAlignment = VerticalAlignment.Center
            };

            TextBlock rowsLabel = new TextBlock
            {
                Text = "Height (cells):",
                Margin = new Thickness(0, 4, EllipDiameter, 4),
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetRow(columnsLabel, 0);
            Grid.SetColumn(columnsLabel, 0);

            Grid.SetRow(columnsTextBox, 0);
            Grid.SetColumn(columnsTextBox, 1);

            Grid.SetRow(rowsLabel, 1);
            Grid.SetColumn(rowsLabel, 0);

            Grid.SetRow(rowsTextBox, 1);
            Grid.SetColumn(rowsTextBox, 1);

            inputGrid.Children.Add(columnsLabel);
            inputGrid.Children.Add(columnsTextBox);
            inputGrid.Children.Add(rowsLabel);
            inputGrid.Children.Add(rowsTextBox);

            Button okButton = new Button { Content = "OK", Width = 80, Margin = new Thickness(4), IsDefault = true };
            Button cancelButton = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(4), IsCancel = true };
            StackPanel buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            StackPanel contentPanel = new StackPanel { Margin = new Thickness(18) };
            contentPanel.Children.Add(new TextBlock { Text = "Enter the number of grid cells.", FontWeight = FontWeights.SemiBold });
            // The lower bound of 1 shown here is the same minimum TryParseGridCount enforces.
            contentPanel.Children.Add(new TextBlock
            {
                Text = $"Allowed range: {1}–{MaximumGridCount} cells",
                Margin = new Thickness(0, 3, 0, 0),
                Foreground = Brushes.DimGray
            });
            contentPanel.Children.Add(inputGrid);
            contentPanel.Children.Add(buttonPanel);

            Window dialog = new Window
            {
                Title = "Grid Size",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Content = contentPanel
            };

            // The OK handler captures these locals and writes them, and the method reads them
            // after the modal dialog returns.
            int parsedColumns = 0;
            int parsedRows = 0;

            okButton.Click += (_, _) =>
            {
                // Because of short-circuiting, rows are not parsed when columns already fail, and
                // the dialog stays open since DialogResult is never set.
                if (!TryParseGridCount(columnsTextBox.Text, out parsedColumns) ||
                    !TryParseGridCount(rowsTextBox.Text, out parsedRows))
                {
                    MessageBox.Show(
                        dialog,
                        $"Width and Height must be whole numbers between {1} and {MaximumGridCount}.",
                        "Invalid Grid Size",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Setting DialogResult on a window shown as a dialog closes it, and the dialog
                // call then returns true.
                dialog.DialogResult = true;
            };

            bool? result = WinHelper.ShowDialogWithShake(dialog);
            // A false or null result, such as from Cancel, the Escape key through IsCancel, or
            // closing the window, leaves the out values at 0.
            if (result != true)
            {
                return false;
            }

            gridColumns = parsedColumns;
            gridRows = parsedRows;
            return true;
        }

        /// <summary>
        /// NumberStyles.Integer accepts surrounding whitespace and a leading sign but no group
        /// separators: " 12 " passes if MaximumGridCount is at least 12, "-3" parses but fails the
        /// range check, "1,000" fails, and overflowing text makes TryParse return false.
        /// </summary>
        private static bool TryParseGridCount(string? text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value) &&
                   value >= 1 &&
                   value <= MaximumGridCount;
        }

        private void CreateEmptyDesignCanvas(SymbolTypeOption symbolType, int gridColumns, int gridRows)
        {
            // Placement, drop preview, selection, positions and symbol identity are all cleared
            // first, so the blank canvas is not tied to any earlier symbol.
            CancelEllipPlacement();
            RemoveComponentDropPreview();
            ClearComponentSelection();
            _ellipPositions.Clear();
            _ellipPlacementOrder.Clear();
            _currentSymbolId = null;
            _currentDisplayName = null;
            ClearOriginalFixedGeometry();

            // Each cell spans MaximumEllipCount units, so 4 columns make a canvas 4 ×
            // MaximumEllipCount wide; the background grid below tiles every 20 units whatever that
            // cell size is.
            double canvasWidth = gridColumns * MaximumEllipCount;
            double canvasHeight = gridRows * MaximumEllipCount;

            SymbolCanvas.Children.Clear();
            // Transform states are cleared along with the canvas children, so no state outlives a
            // component that was removed.
            _componentTransformStates.Clear();
            SymbolCanvas.Width = canvasWidth;
            SymbolCanvas.Height = canvasHeight;
            SymbolCanvas.Background = CreateGridBackground(20);

            // The border thickness is added so the canvas fills the border's inside exactly; for
            // example, a 200-unit canvas with 1-unit left and right borders gives a width of 202.
            DesignSurfaceBorder.Width = canvasWidth + DesignSurfaceBorder.BorderThickness.Left + DesignSurfaceBorder.BorderThickness.Right;
            DesignSurfaceBorder.Height = canvasHeight + DesignSurfaceBorder.BorderThickness.Top + DesignSurfaceBorder.BorderThickness.Bottom;

            DesignSurfaceBorder.Visibility = Visibility.Visible;
            UpdateCanvasTitle();
            // A freshly created empty canvas counts as unmodified, and the symbol list and command
            // and connection UI are then refreshed to match that state.
            _isSymbolDirty = false;
            RefreshCurrentSymbols(null);
            UpdateSymbolCommandUi();
            UpdateConnectionPointUi();
        }
        /// <summary>
        /// A single spacing-by-spacing tile draws a vertical line on its right edge and a
        /// horizontal line on its bottom edge, so tiling it gives grid lines every gridSpacing
        /// units.
        /// </summary>
        private static Brush CreateGridBackground(double gridSpacing)
        {
            GeometryGroup geometry = new GeometryGroup();
            geometry.Children.Add(new LineGeometry(new Point(gridSpacing, 0), new Point(gridSpacing, gridSpacing)));
            geometry.Children.Add(new LineGeometry(new Point(0, gridSpacing), new Point(gridSpacing, gridSpacing)));

            // The stroke is a mostly transparent gray (alpha 45 of 255) at half a unit wide, so
            // the grid stays faint behind components.
            DrawingBrush brush = new DrawingBrush(new GeometryDrawing(
                null,
                new Pen(new SolidColorBrush(Color.FromArgb(45, 90, 90, 90)), 0.5),
                geometry))
            {
                // Absolute viewport and viewbox with Stretch.None keep each tile at its true size,
                // so the grid spacing does not scale with the canvas size.
                TileMode = TileMode.Tile,
                ViewportUnits = BrushMappingMode.Absolute,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, gridSpacing, gridSpacing),
                Viewbox = new Rect(0, 0, gridSpacing, gridSpacing),
                Stretch = Stretch.None
            };

            return brush;
        }
        /// <summary>
        /// Being a record, two options with the same Display and Code compare equal.
        /// </summary>
        private sealed record SymbolTypeOption(string Display, string Code)
        {
            public override string ToString() => Display;
        }

        private sealed partial class ComponentTransformState
        {
            /// <summary>
            /// Rotation is kept as an integer; no range or step is enforced in this class.
            /// </summary>
            public int Rotation { get; set; }
            public bool FlipHorizontal { get; set; }
            public bool FlipVertical { get; set; }
            public bool OutlineFollowsMainColor { get; set; }
        }

        /// <summary>
        /// Walks depth-first in pre-order, yielding each child before its own descendants and never
        /// the root itself; evaluation is lazy and recursion goes as deep as the visual tree.
        /// </summary>
        private static IEnumerable<DependencyObject> GetVisualDescendants(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                yield return child;

                foreach (DependencyObject grandChild in GetVisualDescendants(child))
                {
                    yield return grandChild;
                }
            }
        }
    }
}
