/*
 * Saves the symbol being designed into the open project, and starts new empty symbols. On save,
 * the symbol is validated first. An id and display name are then chosen in one of three ways: Save
 * As, a first save, or an update. Two forms are built from the placed component hosts: a
 * standalone Viewbox XAML and a per-component design record. Both go to the main window's
 * user-shape registry, after which the editor's id, name, geometry baseline and dirty flag are
 * reset and adding connection points is locked. Starting a new symbol asks for a type and a grid
 * size before any editor state changes.
 */
using OBLELIX.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using OBLELIX.Models;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Ellipse = System.Windows.Shapes.Ellipse;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Panel = System.Windows.Controls.Panel;
using UIElement = System.Windows.UIElement;
using Visibility = System.Windows.Visibility;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Keyboard = System.Windows.Input.Keyboard;
using Keys = System.Windows.Forms.Keys;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Rectangle = System.Windows.Shapes.Rectangle;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Size = System.Windows.Size;
using Stretch = System.Windows.Media.Stretch;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using TransformGroup = System.Windows.Media.TransformGroup;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using Window = System.Windows.Window;
using XamlReader = System.Windows.Markup.XamlReader;
using XamlWriter = System.Windows.Markup.XamlWriter;

namespace OBLELIX
{
    public partial class SymbolWindow : Window
    {
        /// <summary>
        /// Disables connection point creation after a symbol is saved.
        /// </summary>
        private void LockConnectionPointEditing()
        {
            // Any pending placement or drag ends first. The drag is cancelled without restoring
            // the original position, so a moved point keeps where it is now.
            CancelEllipPlacement();
            CancelMovingEllip(restoreOriginalPosition: false);

            // All four point-editing buttons are disabled, so no point can be added or removed
            // after a save until new editor state enables them again.
            EllipButton.IsEnabled = false;
            ShellEllipButton.IsEnabled = false;
            TubeEllipButton.IsEnabled = false;
            RemoveLastEllipButton.IsEnabled = false;

            // Only ellipses whose Tag is a string count as placed connection points. Other
            // ellipses on the canvas are left as they are.
            foreach (Ellipse ellip in SymbolCanvas.Children
                .OfType<Ellipse>()
                .Where(item => item.Tag is string))
            {
                // Placed points stay hit-testable, with a move cursor, so they can still receive
                // the mouse-down handler below.
                ellip.IsHitTestVisible = true;
                ellip.Cursor = Cursors.SizeAll;

                // Detaching before attaching keeps exactly one handler on each ellipse, even
                // though this runs after every successful save.
                ellip.PreviewMouseLeftButtonDown -= PlacedEllip_PreviewMouseLeftButtonDown;
                ellip.PreviewMouseLeftButtonDown += PlacedEllip_PreviewMouseLeftButtonDown;
            }
        }

        /// <summary>
        /// Both save buttons share one path. The flag only decides whether a fresh id and a
        /// user-entered copy name are always used.
        /// </summary>
        private void SaveSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentSymbol(saveAs: false);
        }

        private void SaveAsSymbolButton_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentSymbol(saveAs: true);
        }

        /// <summary>
        /// Picks the id and name by case. Save As always gets a new id and a prompted name. A first
        /// save (no current id) also gets a new id and a prompted name. Saving an existing symbol
        /// keeps its id and takes the name from the text box. Any cancelled prompt or failed check
        /// returns without changing state.
        /// </summary>
        private void SaveCurrentSymbol(bool saveAs)
        {
            // Ends any pending point placement before the point counts are checked.
            CancelEllipPlacement();

            if (!ValidateSymbolBeforeSave())
                return;

            // The project window holds the user-shape registry and its existing ids, so nothing
            // can be saved without it.
            if (Application.Current.MainWindow is not MainWindow projectWindow)
            {
                MessageBox.Show(
                    this,
                    "The main project window could not be found.",
                    saveAs ? "Save Symbol As" : "Save Symbol",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            // A blank id means the design has never been saved. Only saved symbols have a geometry
            // baseline to compare against, so new ones skip that check.
            bool isNewUserSymbol = string.IsNullOrWhiteSpace(_currentSymbolId);
            bool fixedGeometryChanged = !isNewUserSymbol && HasFixedGeometryChanged();

            // A plain Save of an existing symbol is refused when its size or connection geometry
            // differs from the captured baseline. Save As still works because it writes under a
            // new id.
            if (!saveAs && fixedGeometryChanged)
            {
                MessageBox.Show(
                    this,
                    "The symbol size or connection-point geometry has changed. Use Save As to create a new symbol.",
                    "Save Symbol",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                UpdateSymbolCommandUi();
                return;
            }

            string symbolId;
            string displayName;

            if (saveAs)
            {
                // The default copy name comes from the text box, then the stored display name,
                // then "User Symbol". For example, "Pump A" becomes "Pump A - Copy".
                string defaultName = CurrentSymbolNameTextBox.Text.Trim();

                if (string.IsNullOrWhiteSpace(defaultName))
                    defaultName = _currentDisplayName ?? "User Symbol";

                string? copiedName = AskSymbolDisplayName(
                    "Save User Symbol As",
                    "Enter a name for the new user symbol.",
                    defaultName + " - Copy");

                // A cancelled dialog returns null, so nothing is saved.
                if (string.IsNullOrWhiteSpace(copiedName))
                    return;

                // The new id is checked against every key already in the project, so Save As never
                // overwrites the source symbol.
                symbolId = CreateNewUserSymbolId(projectWindow.ProjectUserShapes.Keys);
                displayName = copiedName;
            }
            else if (isNewUserSymbol)
            {
                // The suggested name uses the display text of the option whose code matches the
                // current type, ignoring case. An option displayed as "Pump" gives "My Pump", and
                // no match gives "My User Symbol".
                string baseTypeName = SymbolTypes
                    .FirstOrDefault(option => string.Equals(
                        option.Code,
                        _currentSymbolType,
                        StringComparison.OrdinalIgnoreCase))
                    ?.Display ?? "User Symbol";

                string? chosenName = AskSymbolDisplayName(
                    "Save User Symbol",
                    "Enter a name for the user symbol.",
                    "My " + baseTypeName);

                if (string.IsNullOrWhiteSpace(chosenName))
                    return;

                symbolId = CreateNewUserSymbolId(projectWindow.ProjectUserShapes.Keys);
                displayName = chosenName;
            }
            else
            {
                // An existing symbol keeps its id. The name typed in the box must pass the same
                // checks the dialog applies: not blank and at most 80 characters.
                displayName = CurrentSymbolNameTextBox.Text.Trim();

                if (string.IsNullOrWhiteSpace(displayName))
                {
                    MessageBox.Show(
                        this,
                        "Enter a symbol name.",
                        "Save User Symbol",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    CurrentSymbolNameTextBox.Focus();
                    return;
                }

                if (displayName.Length > 80)
                {
                    MessageBox.Show(
                        this,
                        "The symbol name must be 80 characters or fewer.",
                        "Save User Symbol",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    CurrentSymbolNameTextBox.Focus();
                    return;
                }

                // The id is non-blank here because isNewUserSymbol is false on this branch.
                symbolId = _currentSymbolId!;
            }

            try
            {
                // Both forms are built before anything is registered. An exception from either,
                // such as a failed clone, goes to the catch, and the registry and editor state
                // stay unchanged.
                string finalSymbolXaml = BuildFinalSymbolXaml();

                var projectDesign = BuildProjectUserShapeDesign();

                // ShapeType appends "99" to the base code, so "hexr" becomes "hexr99". Both paths
                // are keyed by the id, for example "usershapes/USR_1A2B3C4D/symbol.xaml".
                // Connectors are sorted by name, ignoring case, so their order does not depend on
                // the order the points were added.
                var userShape = new ProjectUserShape
                {
                    SymbolId = symbolId,
                    BaseType = _currentSymbolType,
                    ShapeType = _currentSymbolType + "99",
                    DisplayName = displayName,
                    Width = SymbolCanvas.Width,
                    Height = SymbolCanvas.Height,
                    ImagePath = $"usershapes/{symbolId}/symbol.xaml",
                    DesignPath = $"usershapes/{symbolId}/design.json",
                    XamlText = finalSymbolXaml,
                    Design = projectDesign,
                    Connectors = _ellipPositions
                        .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(pair => new ProjectUserShapeConnector
                        {
                            Name = pair.Key,
                            X = pair.Value.X,
                            Y = pair.Value.Y
                        })
                        .ToList()
                };

                projectWindow.RegisterOrUpdateProjectUserShape(userShape);

                // A first-time save changes this editor from an unsaved design into a known user symbol.
                _currentSymbolId = symbolId;
                _currentDisplayName = displayName;
                // The geometry just saved becomes the new baseline, so a later plain Save compares
                // against it rather than the earlier state.
                CaptureOriginalFixedGeometry();
                _isSymbolDirty = false;

                // The type, the symbol list (with the saved id selected) and the point lock are
                // updated first. Title and command states follow, so they reflect the new id and
                // the cleared dirty flag.
                SelectCurrentSymbolType(userShape.BaseType);
                RefreshCurrentSymbols(userShape.SymbolId);
                LockConnectionPointEditing();

                UpdateCanvasTitle();
                UpdateConnectionPointUi();
                UpdateSymbolCommandUi();

                // The message tells the three cases apart: saved as new, first save, or update of
                // an existing symbol.
                MessageBox.Show(
                    this,
                    saveAs
                        ? "The user symbol was saved as a new symbol in the current project."
                        : isNewUserSymbol
                            ? "The user symbol was saved to the current project cache."
                            : "The user symbol was updated in the current project cache.",
                    saveAs ? "Save Symbol As" : "Save Symbol",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Editor state is only changed after registration succeeds, so after this message
                // the user can fix the problem and save again.
                MessageBox.Show(
                    this,
                    "The user symbol could not be saved.\n\n" + ex.Message,
                    saveAs ? "Save Symbol As Error" : "Save Symbol Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Selects the base type in the symbol-type combo box.
        /// </summary>
        private void SelectCurrentSymbolType(string baseType)
        {
            // A blank type, or one with no matching option, leaves the current combo selection
            // unchanged.
            if (string.IsNullOrWhiteSpace(baseType))
                return;

            SymbolTypeOption? matchingOption = SymbolTypes.FirstOrDefault(item =>
                string.Equals(
                    item.Code,
                    baseType,
                    StringComparison.OrdinalIgnoreCase));

            if (matchingOption != null)
                CurrentSymbolTypeComboBox.SelectedItem = matchingOption;
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure, each with its own message: a
        /// visible canvas with a type, a valid boundary, at least one component, and the
        /// connection-point count.
        /// </summary>
        private bool ValidateSymbolBeforeSave()
        {
            if (DesignSurfaceBorder.Visibility != Visibility.Visible || string.IsNullOrWhiteSpace(_currentSymbolType))
            {
                MessageBox.Show(
                    this,
                    "Create a symbol canvas first.",
                    "Save Symbol",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return false;
            }

            // The boundary check supplies its own error text, which is shown unchanged.
            if (!TryValidateSymbolBoundary(out string boundaryError))
            {
                MessageBox.Show(
                    this,
                    boundaryError,
                    "Invalid Symbol Boundary",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                UpdateSymbolCommandUi();
                return false;
            }

            if (GetPlacedComponentHosts().Count == 0)
            {
                MessageBox.Show(
                    this,
                    "Add at least one component before saving.",
                    "Save Symbol",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }

            if (!ValidateConnectionPointCount())
                return false;

            return true;
        }

        /// <summary>
        /// Validates the connection-point count required by the current source-symbol type.
        /// Heat Exchanger is validated as Shell + Tube = 2 + 2.
        /// </summary>
        private bool ValidateConnectionPointCount()
        {
            // "hexr" is checked first because its points are counted per side, not in total. For
            // example, 3 shell and 1 tube points fail even though the total is 4.
            if (string.Equals(_currentSymbolType, "hexr", StringComparison.OrdinalIgnoreCase))
            {
                if (GetShellEllipCount() != 2 || GetTubeEllipCount() != 2)
                {
                    MessageBox.Show(
                        this,
                        "Heat Exchanger requires exactly 2 Shell Side and 2 Tube Side connection points.",
                        "Save Symbol",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return false;
                }

                return true;
            }

            // A null type is compared as an empty string, so it can match only if a set contains
            // "".
            if (ExactTwoEllipTypes.Contains(_currentSymbolType ?? ""))
            {
                if (_ellipPositions.Count != 2)
                {
                    MessageBox.Show(
                        this,
                        "This symbol requires exactly 2 connection points.",
                        "Save Symbol",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return false;
                }

                return true;
            }

            if (VariableEllipTypes.Contains(_currentSymbolType ?? ""))
            {
                // The allowed range is inclusive: 2 and MaximumEllipCount both pass.
                if (_ellipPositions.Count < 2 || _ellipPositions.Count > MaximumEllipCount)
                {
                    MessageBox.Show(
                        this,
                        $"This symbol requires between " +
                        $"2 and {MaximumEllipCount} " +
                        $"connection points.",
                        "Save Symbol",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return false;
                }

                return true;
            }

            // A type in none of the groups returns false with no message, so the save stops.
            return false;
        }

        /// <summary>
        /// Builds a small modal name prompt in code. It returns the trimmed name on OK, or null
        /// when cancelled.
        /// </summary>
        private string? AskSymbolDisplayName(
            string title,
            string prompt,
            string defaultName)
        {
            // The default name is preloaded in the box, and the style is applied only if that
            // resource is found.
            TextBox nameTextBox = new()
            {
                Style = TryFindResource("TextBoxLeftBlueInputStyle") as Style,
                Width = 280,
                Margin = new Thickness(0, 8, 0, 14),
                Text = defaultName
            };

            Button okButton = new()
            {
                Content = "OK",
                Width = 80,
                Margin = new Thickness(4),
                IsDefault = true
            };

            // IsCancel lets Esc or this button close the dialog without setting a true result.
            Button cancelButton = new()
            {
                Content = "Cancel",
                Width = 80,
                Margin = new Thickness(4),
                IsCancel = true
            };

            StackPanel buttonPanel = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            StackPanel content = new()
            {
                Margin = new Thickness(18)
            };

            content.Children.Add(new TextBlock
            {
                Text = prompt,
                FontWeight = FontWeights.SemiBold
            });
            content.Children.Add(nameTextBox);
            content.Children.Add(buttonPanel);

            Window dialog = new()
            {
                Title = title,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Content = content
            };

            // The trimmed text is checked before closing. A blank or over-80-character name shows
            // a warning and leaves the dialog open. Only a valid name sets DialogResult to true,
            // which closes it.
            okButton.Click += (_, _) =>
            {
                string value = nameTextBox.Text.Trim();

                if (string.IsNullOrWhiteSpace(value))
                {
                    MessageBox.Show(
                        dialog,
                        "Enter a symbol name.",
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                if (value.Length > 80)
                {
                    MessageBox.Show(
                        dialog,
                        "The symbol name must be 80 characters or fewer.",
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                dialog.DialogResult = true;
            };

            // Focusing and selecting all when shown means typing replaces the suggested name at
            // once.
            dialog.Loaded += (_, _) =>
            {
                nameTextBox.Focus();
                nameTextBox.SelectAll();
            };

            bool? result = WinHelper.ShowDialogWithShake(dialog);

            // Any result other than true, including null, counts as cancelled.
            if (result != true)
                return null;

            // The text already passed the OK checks, so trimming it again gives the same value
            // that was validated.
            return nameTextBox.Text.Trim();
        }

        /// <summary>
        /// Builds "USR_" plus the first 8 hex characters of a new GUID in upper case, for example
        /// "USR_3F9A0C1B". It loops until the id is absent from the existing ids, compared ignoring
        /// case.
        /// </summary>
        private static string CreateNewUserSymbolId(IEnumerable<string> existingIds)
        {
            var idSet = existingIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

            string newId;

            do
            {
                newId = "USR_" + Guid.NewGuid()
                    .ToString("N")[..8]
                    .ToUpperInvariant();
            }
            while (idSet.Contains(newId));

            return newId;
        }

        /// <summary>
        /// Component hosts are the Grid children whose Tag is a non-blank string. The tag holds the
        /// component path that the design record stores.
        /// </summary>
        private List<Grid> GetPlacedComponentHosts()
        {
            return SymbolCanvas.Children
                .OfType<Grid>()
                .Where(grid =>
                {
                    string? tag = grid.Tag as string;
                    return tag != null &&
                           !string.IsNullOrWhiteSpace(tag);
                })
                .ToList();
        }

        /// <summary>
        /// Orders hosts by z-index, and breaks ties by their position in the canvas child list.
        /// </summary>
        private List<Grid> GetOrderedComponentHosts()
        {
            return GetPlacedComponentHosts()
                .OrderBy(Panel.GetZIndex)
                .ThenBy(host => SymbolCanvas.Children.IndexOf(host))
                .ToList();
        }

        /// <summary>
        /// Rewrites z-indices as consecutive values from ComponentZIndexBase in the given order.
        /// Three hosts get base, base+1 and base+2.
        /// </summary>
        private static void NormalizeComponentZIndices(
            IReadOnlyList<Grid> orderedHosts)
        {
            for (int index = 0; index < orderedHosts.Count; index++)
            {
                Panel.SetZIndex(
                    orderedHosts[index],
                    ComponentZIndexBase + index);
            }
        }

        /// <summary>
        /// A new component goes one above the current highest z-index, or at the base when the
        /// canvas has no components.
        /// </summary>
        private int GetNextComponentZIndex()
        {
            var hosts = GetPlacedComponentHosts();

            return hosts.Count == 0
                ? ComponentZIndexBase
                : hosts.Max(Panel.GetZIndex) + 1;
        }


        /// <summary>
        /// Records the grid size and one entry per host in ascending z-index. OrderBy is stable, so
        /// hosts with equal z keep canvas order. Instance ids follow that order: CMP_001, CMP_002,
        /// and so on.
        /// </summary>
        private ProjectUserShapeDesign BuildProjectUserShapeDesign()
        {
            var design = new ProjectUserShapeDesign
            {
                GridColumns = _lastGridColumns,
                GridRows = _lastGridRows
            };

            int componentIndex = 1;

            foreach (Grid host in GetPlacedComponentHosts()
                .OrderBy(Panel.GetZIndex))
            {
                // The host Tag is the component path; the hosts given by GetPlacedComponentHosts
                // always have a non-blank tag.
                string componentPath = host.Tag as string ?? "";

                double left = Canvas.GetLeft(host);
                double top = Canvas.GetTop(host);

                // An unset Canvas.Left or Canvas.Top reads as NaN and is stored as 0.
                if (double.IsNaN(left))
                    left = 0;

                if (double.IsNaN(top))
                    top = 0;

                // Only the host's first FrameworkElement child is serialized. A host with no such
                // child is stored with empty XAML.
                FrameworkElement? visualChild = host.Children
                    .OfType<FrameworkElement>()
                    .FirstOrDefault();

                // Serialized colors equal to the preview main color are turned back into resource
                // references before storing.
                string componentXaml = visualChild == null
                    ? ""
                    : RestoreMainColorTokens(
                        XamlWriter.Save(visualChild));

                design.Components.Add(new ProjectUserShapeComponent
                {
                    InstanceId = $"CMP_{componentIndex:000}",
                    ComponentPath = componentPath,
                    X = left,
                    Y = top,
                    Width = host.Width,
                    Height = host.Height,
                    ZIndex = Panel.GetZIndex(host),
                    XamlText = componentXaml
                });

                componentIndex++;
            }

            return design;
        }

        /// <summary>
        /// Builds the XAML block that belongs to the selected source symbol.
        /// Connection-point Ellip is intentionally excluded.
        /// </summary>
        private string BuildFinalSymbolXaml()
        {
            // The output canvas matches the design canvas size and holds cloned hosts only, so
            // connection-point ellipses never reach the symbol XAML.
            Canvas outputCanvas = new()
            {
                Width = SymbolCanvas.Width,
                Height = SymbolCanvas.Height,
                Background = Brushes.Transparent,
                ClipToBounds = false
            };

            foreach (Grid componentHost in GetPlacedComponentHosts()
                .OrderBy(Panel.GetZIndex))
            {
                // Each host is cloned by writing it to XAML and parsing it back, with names
                // stripped from the text before parsing. The live host is never re-parented.
                string componentXaml = XamlWriter.Save(componentHost);

                componentXaml = RemoveXamlNames(componentXaml);

                if (XamlReader.Parse(componentXaml) is not Grid clonedHost)
                    throw new InvalidOperationException("A component could not be cloned.");

                // The clone drops its Tag and ToolTip, so the component path and editor tooltip
                // are not part of the output.
                clonedHost.Tag = null;
                clonedHost.ToolTip = null;

                // Position and z-index are set on the clone from the live host, with unset
                // coordinates as 0, so layering matches the editor.
                double left = Canvas.GetLeft(componentHost);
                double top = Canvas.GetTop(componentHost);

                if (double.IsNaN(left)) left = 0;
                if (double.IsNaN(top)) top = 0;

                Canvas.SetLeft(clonedHost, left);
                Canvas.SetTop(clonedHost, top);
                Panel.SetZIndex(clonedHost, Panel.GetZIndex(componentHost));

                outputCanvas.Children.Add(clonedHost);
            }

            // Wrapping the canvas in a uniform Viewbox of the same size lets the symbol scale up
            // or down to any size it is later given, without distortion.
            Viewbox outputViewbox = new()
            {
                Width = SymbolCanvas.Width,
                Height = SymbolCanvas.Height,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                Child = outputCanvas
            };

            // The whole output is serialized, stripped of names, and parsed once as a check. Any
            // failure throws to the caller's catch before color tokens are restored.
            string standaloneXaml = RemoveXamlNames(XamlWriter.Save(outputViewbox));

            if (XamlReader.Parse(standaloneXaml) is not Viewbox)
                throw new InvalidOperationException("The generated symbol XAML is not a Viewbox.");

            return RestoreMainColorTokens(standaloneXaml);
        }

        /// <summary>
        /// Builds a regex for the color with or without an FF alpha. "#FF204C8C" trims to "204C8C"
        /// and gives "#(?:FF)?204C8C", which matches both "#FF204C8C" and "#204C8C". An 8-digit
        /// value with other alpha is kept whole.
        /// </summary>
        private static string GetOpaqueColorPattern(string hex)
        {
            string value = hex.TrimStart('#');

            // The designer editor displays colors internally as #AARRGGBB.
            // OBLELIX design XAML normally stores the same color as #RRGGBB.
            if (value.Length == 8 && value.StartsWith("FF", StringComparison.OrdinalIgnoreCase))
                value = value[2..];

            return "#(?:FF)?" + Regex.Escape(value);
        }

        /// <summary>
        /// Only quoted attribute values that are exactly the preview main color, ignoring case, are
        /// replaced. Other colors are left as literals. Blank input is returned unchanged.
        /// </summary>
        private static string RestoreMainColorTokens(string xaml)
        {
            if (string.IsNullOrWhiteSpace(xaml))
                return xaml;

            string colorPattern = GetOpaqueColorPattern(PreviewMainColorHex);

            // Restore brush attributes such as Stroke="#FF204C8C" back to Stroke="{StaticResource MainBrush}".
            xaml = Regex.Replace(
                xaml,
                @"(\b(?:Stroke|Fill|BorderBrush|Foreground)\s*=\s*"")" + colorPattern + @"("")",
                @"$1{StaticResource MainBrush}$2",
                RegexOptions.IgnoreCase);

            // Restore color attributes such as Color="#FF204C8C" back to Color="{StaticResource MainColor}".
            xaml = Regex.Replace(
                xaml,
                @"(\bColor\s*=\s*"")" + colorPattern + @"("")",
                @"$1{StaticResource MainColor}$2",
                RegexOptions.IgnoreCase);

            return xaml;
        }

        /// <summary>
        /// Removes x:Name attributes, then plain Name attributes, ignoring case, together with
        /// their leading whitespace. Whitespace must come right before "Name", so an attribute such
        /// as FontName is not matched.
        /// </summary>
        private static string RemoveXamlNames(string xaml)
        {
            xaml = Regex.Replace(
                xaml,
                "\\s+x:Name=\"[^\"]*\"",
                "",
                RegexOptions.IgnoreCase);

            return Regex.Replace(
                xaml,
                @"\s+Name=""[^""]*""",
                "",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Each prompt can abort: discard confirmation, type, then grid size. Editor state only
        /// changes after all three succeed, and the type and grid size are stored before the empty
        /// canvas is built from them.
        /// </summary>
        private void NewCreate_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardCurrentSymbolChanges())
                return;

            SymbolTypeOption? selectedType = AskSymbolType();

            if (selectedType == null)
                return;

            if (!AskGridSize(out int gridColumns, out int gridRows))
                return;

            _currentSymbolType = selectedType.Code;
            SelectCurrentSymbolType(_currentSymbolType);

            _lastGridColumns = gridColumns;
            _lastGridRows = gridRows;

            CreateEmptyDesignCanvas(selectedType, gridColumns, gridRows);
        }

        /// <summary>
        /// The first type is preselected, so OK normally succeeds at once. OK closes the dialog
        /// only when a SymbolTypeOption is selected, and a cancelled dialog returns null.
        /// </summary>
        private SymbolTypeOption? AskSymbolType()
        {
            ComboBox typeComboBox = new()
            {
                Width = 260,
                Margin = new Thickness(0, 8, 0, 14),
                ItemsSource = SymbolTypes,
                SelectedIndex = 0
            };

            Button okButton = new()
            {
                Content = "OK",
                Width = 80,
                Margin = new Thickness(4),
                IsDefault = true
            };

            Button cancelButton = new()
            {
                Content = "Cancel",
                Width = 80,
                Margin = new Thickness(4),
                IsCancel = true
            };

            StackPanel buttonPanel = new()
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);

            StackPanel content = new()
            {
                Margin = new Thickness(18)
            };

            content.Children.Add(new TextBlock
            {
                Text = "Select the type of symbol to create.",
                FontWeight = FontWeights.SemiBold
            });

            content.Children.Add(typeComboBox);
            content.Children.Add(buttonPanel);

            Window dialog = new()
            {
                Title = "New Symbol",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Content = content
            };

            okButton.Click += (_, _) =>
            {
                if (typeComboBox.SelectedItem is not SymbolTypeOption)
                    return;

                dialog.DialogResult = true;
            };

            bool? result = WinHelper.ShowDialogWithShake(dialog);

            return result == true
                ? typeComboBox.SelectedItem as SymbolTypeOption
                : null;
        }
    }
}
