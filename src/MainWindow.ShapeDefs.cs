/*
 * Finds the definition for a shape, then reads and parses its symbol XAML. A user symbol
 * registered in _projectUserShapes is turned into a new ShapeDefinition and supplies its own XAML
 * text. Otherwise the built-in definition comes from shapeDict and its XAML from an application
 * resource named by ImagePath. Failures come back as false with an error message; exceptions of
 * kinds outside the caught ones still propagate.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Shape definitions: a project user symbol wins over the built-in definition of the same
    /// type, and its XAML comes from the project instead of the application resources.
    /// </summary>
    public partial class MainWindow
    {
        private bool TryResolveShapeDefinition(string shapeType, string userShapeId, out ShapeDefinition shapeDef, out ProjectUserShape userShape)
        {
            userShape = null;
            if (!string.IsNullOrWhiteSpace(userShapeId) && _projectUserShapes.TryGetValue(userShapeId, out userShape))
            {
                // A new definition is built on every call, with connectors rebuilt as new
                // ConnectorDefinition objects, so edits to the returned definition do not reach
                // the user shape. The user shape's BaseType becomes Type and its ShapeType becomes
                // Name.
                shapeDef = new ShapeDefinition
                {
                    Type = userShape.BaseType,
                    Name = userShape.ShapeType,
                    DisplayName = userShape.DisplayName,
                    Width = userShape.Width,
                    Height = userShape.Height,
                    ImagePath = userShape.ImagePath,
                    Connectors = userShape.Connectors.Select(c => new ConnectorDefinition { Name = c.Name, X = c.X, Y = c.Y }).ToList()
                };
                return true;
            }
            // A blank or unknown user symbol id falls through to the built-in lookup. A null type
            // is replaced by "" because Dictionary keys cannot be null.
            return shapeDict.TryGetValue(shapeType ?? "", out shapeDef);
        }

        private bool TryResolveShapeDefinition(DrawingItem item, out ShapeDefinition shapeDef, out ProjectUserShape userShape)
        {
            TryGetDrawingItemUserShapeId(item, out string userShapeId);
            // ElementAtOrDefault(1) yields null for a null item, null data or a list shorter than
            // two entries. The id from TryGetDrawingItemUserShapeId is passed on as that call
            // leaves it.
            return TryResolveShapeDefinition(item?.Data?.ElementAtOrDefault(1), userShapeId, out shapeDef, out userShape);
        }

        /// <summary>
        /// The symbol XAML: the user symbol's own text, or the application resource named by
        /// the definition's ImagePath.
        /// </summary>
        private static bool TryReadShapeXamlText(ShapeDefinition shapeDef, ProjectUserShape userShape, out string xamlText, out string error)
        {
            xamlText = null;
            error = null;
            if (userShape != null)
            {
                xamlText = userShape.XamlText;
                if (string.IsNullOrWhiteSpace(xamlText)) error = "The XAML of user symbol \"" + userShape.SymbolId + "\" is empty.";
                return error == null;
            }
            try
            {
                // Leading slashes are stripped, so a path such as "/Shapes/a.xaml" is read as the
                // resource "Shapes/a.xaml".
                xamlText = AppSettings.ReadTextResource(shapeDef.ImagePath.TrimStart('/'));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UriFormatException || ex is InvalidOperationException)
            {
                error = ex.Message;
                return false;
            }
        }

        private static bool TryLoadShapePreviewViewbox(ShapeDefinition shapeDef, ProjectUserShape userShape, out Viewbox viewbox, out string error)
        {
            viewbox = null;
            if (!TryReadShapeXamlText(shapeDef, userShape, out string xamlText, out error)) return false;
            try
            {
                // Only XamlParseException is caught here. A root that parses but is not a Viewbox
                // becomes null through the as cast and is reported below.
                viewbox = XamlReader.Parse(xamlText, useRestrictiveXamlReader: true) as Viewbox;
            }
            catch (XamlParseException ex)
            {
                error = ex.Message;
                return false;
            }
            if (viewbox == null) error = "The root element is not a Viewbox: " + shapeDef.ImagePath;
            return viewbox != null;
        }
    }
}
