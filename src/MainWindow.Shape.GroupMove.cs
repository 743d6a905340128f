/*
 * Builds the Ctrl+A group selection. It replaces any current selection with a group made of every
 * flowsheet grid whose item passes IsConnectorParentItem and every annotation grid. It adds only
 * those connectors whose two end fields both name a selected shape. The three group lists are
 * shared state that the highlight methods read, so they are filled before the three Highlight
 * calls run.
 */
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using static OBLELIX.Models.DrawingItem;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX
{
    public partial class MainWindow
    {

        private void SelectAllGroupedItems()
        {
            // Any earlier group is cancelled before the lists are rebuilt. The single shape and
            // single connector selections are also cleared, so only the group stays selected.
            CancelGroupSelection();
            selectedElement = null;
            selectedConnector = null;
            groupedGrids = FlowSheet.Children.OfType<Grid>()
                                .Where(g => g.Tag is DrawingItem it && IsConnectorParentItem(it))
                                .ToList();

            groupedAnnotations = AnnotationSheet.Children.OfType<Grid>().ToList();

            groupedConnectors.Clear();

            // Shape names come from Data[2]. Grids with an empty name are left out, so they can
            // never match a connector end.
            var selectedNames = groupedGrids
                                .Where(g => g.Tag is DrawingItem it && !string.IsNullOrEmpty(it.Data[2]))
                                .Select(g => (g.Tag as DrawingItem)!.Data[2])
                                .ToHashSet();

            // Connectors are items whose Data[0] starts with "CON". One is kept only when both
            // Data[391] and Data[392] are in the name set: a connector between selected shapes A
            // and B is grouped, but one from A to an unselected or unnamed shape is not.
            var connectorsBetween = AllItems
                                     .Where(it => !string.IsNullOrEmpty(it.Data[0]) && it.Data[0].StartsWith("CON"))
                                     .Where(it => selectedNames.Contains(it.Data[391]) &&
                                                  selectedNames.Contains(it.Data[392]))
                                     .ToList();

            groupedConnectors.AddRange(connectorsBetween);
            HighlightGroupedShapes();
            HighlightGroupedAnnotations();
            HighlightGroupedConnectors();

        }
    }
}
