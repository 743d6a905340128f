using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Ctrl+V, the ribbon Paste and the flowsheet menu. A pending cut pastes its own buffers;
        /// otherwise flowsheet items on the Windows clipboard (written by Copy in this or another window) are loaded
        /// into the copy buffers first, and the paste preview starts from those buffers.
        /// </summary>
        private void PasteCopiedItems()
        {
            if (isPastePreviewing)
                return;

            if (!_cutMode && TryReadCopiedItemsFromWindowsClipboard(out PesFlowsheetClipboardData clipboardData))
            {
                if (!LoadClipboardIntoCopyBuffers(clipboardData))
                    return;
            }

            StartPastePreview();
        }

        /// <summary>
        /// Fills the copy buffers from clipboard data. User symbols are merged into the project
        /// first (the conflict dialog may cancel); shapes whose definition cannot be resolved are
        /// left out, as Copy leaves them out. Units that differ from the project's mark the paste
        /// for unit conversion when it is placed.
        /// </summary>
        private bool LoadClipboardIntoCopyBuffers(PesFlowsheetClipboardData clipboardData)
        {
            List<DrawingItem> shapes = (clipboardData.Shapes ?? new List<PesClipboardItem>())
                .Select(x => RestorePesClipboardItem(x, 0)).ToList();

            try
            {
                if (!TryApplyClipboardUserShapes(clipboardData, shapes))
                    return false;
            }
            catch (InvalidDataException ex)
            {
                MessageBox.Show(ex.Message, "Paste Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            ClearCopiedItemBuffers();
            foreach (DrawingItem shape in shapes)
            {
                if (IsAnchorItem(shape))
                {
                    copiedShapes.Add(shape);
                    copiedShapeDefs.Add(null);
                }
                else if (TryResolveShapeDefinition(shape, out ShapeDefinition def, out _))
                {
                    copiedShapes.Add(shape);
                    copiedShapeDefs.Add(def);
                }
            }

            copiedConnectors.AddRange((clipboardData.Connectors ?? new List<PesClipboardItem>()).Select(x => RestorePesClipboardItem(x, 0)));
            copiedWayPoints.AddRange((clipboardData.WayPoints ?? new List<PesClipboardItem>()).Select(x => RestorePesClipboardItem(x, 0)));
            copiedAnnotations.AddRange((clipboardData.Annotations ?? new List<PesClipboardItem>()).Select(x => RestorePesClipboardItem(x, 0)));

            _pasteRequiresUnitConversion = !ArePesUnitSettingsSame(clipboardData.Units);
            return true;
        }

        /// <summary>
        /// A deep copy; newId, when given, replaces the symbol id.
        /// </summary>
        private static ProjectUserShape CloneProjectUserShape(ProjectUserShape shape, string newId)
        {
            ProjectUserShapeDesign design = shape.Design ?? new ProjectUserShapeDesign();
            return new ProjectUserShape
            {
                SymbolId = newId ?? shape.SymbolId,
                BaseType = shape.BaseType,
                ShapeType = shape.ShapeType,
                DisplayName = shape.DisplayName,
                Width = shape.Width,
                Height = shape.Height,
                ImagePath = shape.ImagePath,
                DesignPath = shape.DesignPath,
                Connectors = (shape.Connectors ?? new List<ProjectUserShapeConnector>())
                    .Select(c => new ProjectUserShapeConnector { Name = c.Name, X = c.X, Y = c.Y })
                    .ToList(),
                XamlText = shape.XamlText,
                Design = new ProjectUserShapeDesign
                {
                    GridColumns = design.GridColumns,
                    GridRows = design.GridRows,
                    Components = (design.Components ?? new List<ProjectUserShapeComponent>())
                        .Select(c => new ProjectUserShapeComponent
                        {
                            InstanceId = c.InstanceId,
                            ComponentPath = c.ComponentPath,
                            X = c.X,
                            Y = c.Y,
                            Width = c.Width,
                            Height = c.Height,
                            ZIndex = c.ZIndex,
                            XamlText = c.XamlText
                        })
                        .ToList()
                }
            };
        }

        /// <summary>
        /// Two definitions of one symbol are equal when everything that draws it matches: the
        /// geometry, the names, the XAML and the design with its components in order.
        /// </summary>
        private static bool AreProjectUserShapeContentsEqual(ProjectUserShape a, ProjectUserShape b)
        {
            if (!HasSameImmutableUserShapeGeometry(a, b) ||
                !string.Equals(a.ShapeType, b.ShapeType, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(a.DisplayName, b.DisplayName, StringComparison.Ordinal) ||
                !string.Equals(a.XamlText ?? "", b.XamlText ?? "", StringComparison.Ordinal))
            {
                return false;
            }

            ProjectUserShapeDesign da = a.Design ?? new ProjectUserShapeDesign();
            ProjectUserShapeDesign db = b.Design ?? new ProjectUserShapeDesign();
            var ca = da.Components ?? new List<ProjectUserShapeComponent>();
            var cb = db.Components ?? new List<ProjectUserShapeComponent>();
            if (da.GridColumns != db.GridColumns || da.GridRows != db.GridRows || ca.Count != cb.Count)
                return false;

            for (int i = 0; i < ca.Count; i++)
            {
                ProjectUserShapeComponent x = ca[i], y = cb[i];
                if (x.InstanceId != y.InstanceId || x.ComponentPath != y.ComponentPath ||
                    x.X != y.X || x.Y != y.Y || x.Width != y.Width || x.Height != y.Height ||
                    x.ZIndex != y.ZIndex || (x.XamlText ?? "") != (y.XamlText ?? ""))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
