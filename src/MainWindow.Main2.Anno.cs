/*
 * Manages the annotation formatting controls and the stacking order of annotations on the active
 * flow sheet. Color swatch clicks and the no-color buttons store the chosen text, line or fill
 * color, push it to the target annotations, then call SyncAnnoColorHighlight to highlight the
 * matching swatch. Annotation grids are resolved to their DrawingItem through the grid Tag.
 * Stacking order lives as a number string in Data[7] of each item: the reorder methods rewrite
 * those strings, then ApplyAllAnnoZIndexToUI copies them onto Panel.ZIndex of the grids on
 * AnnotationSheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OBLELIX.Controls;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.ViewModels;
using Button = Fluent.Button;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using Line = System.Windows.Shapes.Line;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Clears the local values rather than setting new ones, so the button falls back to
        /// whatever its style or template supplies.
        /// </summary>
        private static void SetAnnoNoColorButtonNormal(System.Windows.Controls.Button button)
        {
            button.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            button.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            button.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
        }

        /// <summary>
        /// The no-color buttons show selection with the shared selected-swatch background and a
        /// one-pixel transparent border, so the layout does not shift between states.
        /// </summary>
        private static void SetAnnoNoColorButtonSelected(System.Windows.Controls.Button button)
        {
            button.BorderThickness = new Thickness(1);
            button.BorderBrush = System.Windows.Media.Brushes.Transparent;
            button.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("ColorSwatchSelectedBackgroundBrush");
        }

        /// <summary>
        /// The highlight goes on the template's OuterBorder, not on button.Background, because
        /// SyncAnnoColorHighlight identifies a swatch by its Background color and must still be
        /// able to read it.
        /// </summary>
        private void SetAnnoColorButtonSelected(Button button)
        {
            button.BorderThickness = new Thickness(1);
            button.BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("ColorSwatchNormalBorderBrush");
            // The template must be applied before FindName, or the named part may not exist yet
            // and the background would not be set.
            button.ApplyTemplate();
            if (button.Template.FindName("OuterBorder", button) is Border outerBorder)
                outerBorder.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("ColorSwatchSelectedBackgroundBrush");
        }

        /// <summary>
        /// Moves the selection highlight for one mode ("text", "line" or "fill", in any case) to
        /// the swatch whose color equals the current color for that mode. Any other mode returns
        /// without changing anything.
        /// </summary>
        private void SyncAnnoColorHighlight(string mode)
        {
            mode = mode.ToLowerInvariant();
            switch (mode.ToLowerInvariant())
            {
                case "text":
                    // Clears the previous highlight first, so at most one swatch per mode stays
                    // highlighted.
                    if (_selectedColorButtonAnnoText is not null)
                    {
                        SetAnnoColorButtonNormal(_selectedColorButtonAnnoText);
                        _selectedColorButtonAnnoText = null;
                    }
                    break;
                case "line":
                    if (_selectedColorButtonAnnoLine is not null)
                    {
                        SetAnnoColorButtonNormal(_selectedColorButtonAnnoLine);
                        _selectedColorButtonAnnoLine = null;
                    }
                    SetAnnoNoColorButtonNormal(AnnoLineNoFillButton);
                    // A fully transparent color means "no line", so the no-color button gets the
                    // highlight and the swatch search is skipped.
                    if (SelectedLineColorAnno.A == 0)
                    {
                        SetAnnoNoColorButtonSelected(AnnoLineNoFillButton);
                        return;
                    }
                    break;
                case "fill":
                    if (_selectedColorButtonAnnoFill is not null)
                    {
                        SetAnnoColorButtonNormal(_selectedColorButtonAnnoFill);
                        _selectedColorButtonAnnoFill = null;
                    }
                    SetAnnoNoColorButtonNormal(AnnoFillNoFillButton);
                    // A fully transparent color means "no fill", handled the same way as the line
                    // case above.
                    if (SelectedFillColorAnno.A == 0)
                    {
                        SetAnnoNoColorButtonSelected(AnnoFillNoFillButton);
                        return;
                    }
                    break;
                default:
                    return;
            }

            Color target = mode.ToLowerInvariant() switch
            {
                "text"  => SelectedFontColorAnno,
                "line"  => SelectedLineColorAnno,
                "fill"  => SelectedFillColorAnno,
                _       => default,
            };

            // Searches the whole window's visual tree. A button counts as a match only if its Tag
            // equals the mode ignoring case and its solid background equals the target color
            // exactly, alpha included. Only the first match is highlighted and remembered.
            foreach (Button btn in FindVisualChildren<Button>(this))
            {
                if (btn.Background is not SolidColorBrush brush) continue;
                if (((btn.Tag as string)?.ToLowerInvariant() ?? "") != mode) continue;
                if (brush.Color != target) continue;

                SetAnnoColorButtonSelected(btn);

                switch (mode)
                {
                    case "text":
                        _selectedColorButtonAnnoText = btn;
                        break;
                    case "line":
                        _selectedColorButtonAnnoLine = btn;
                        break;
                    case "fill":
                        _selectedColorButtonAnnoFill = btn;
                        break;
                }
                break;
            }
        }

        /// <summary>
        /// Parses "left,top,right,bottom" with invariant culture. Null, blank or wrongly sized
        /// input gives zero, as does any part that fails to parse. Negative parts are clamped, so
        /// "2, -1, 3.5, 0" yields (2, 0, 3.5, 0).
        /// </summary>
        private Thickness ThicknessFromString(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return new Thickness(0);
            var parts = s.Split(',').Select(p => p.Trim()).ToArray();
            if (parts.Length != 4) return new Thickness(0);
            if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double l) &&
                double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double t) &&
                double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r) &&
                double.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double b))
                return new Thickness(Math.Max(0, l), Math.Max(0, t), Math.Max(0, r), Math.Max(0, b));
            return new Thickness(0);
        }

        /// <summary>
        /// Writes at most two decimals with invariant culture, so 3 becomes "3" and 1.256 becomes
        /// "1.26". The output can be read back by ThicknessFromString.
        /// </summary>
        private static string FormatAnnoPadding(double value) =>
            value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The swatch's own background is the color to apply, and its Tag selects the target. A
        /// missing Tag means text, and "font" is folded into "text" so the apply and highlight
        /// steps see one name.
        /// </summary>
        private void ColorGalleryItemAnno_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Background is not SolidColorBrush brush) return;

            string mode = (btn.Tag as string)?.ToLowerInvariant() ?? "text";
            switch (mode)
            {
                case "text":
                case "font":
                    SelectedFontColorAnno = brush.Color;
                    mode = "text";
                    break;
                case "fill":
                    SelectedFillColorAnno = brush.Color;
                    break;
                case "line":
                    SelectedLineColorAnno = brush.Color;
                    break;
            }
            ApplyCurrentAnnoPropertiesToTargets(mode, "Annotation color changed");
            SyncAnnoColorHighlight(mode);
        }

        /// <summary>
        /// Transparent is the stored form of "no line". Its zero alpha makes SyncAnnoColorHighlight
        /// highlight the no-color button instead of a swatch.
        /// </summary>
        private void AnnoLineNoFillButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedLineColorAnno = Colors.Transparent;
            ApplyCurrentAnnoPropertiesToTargets("line", "Annotation line removed");
            SyncAnnoColorHighlight("line");
        }

        /// <summary>
        /// Transparent is the stored form of "no fill", recognised by its zero alpha in
        /// SyncAnnoColorHighlight.
        /// </summary>
        private void AnnoFillNoFillButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedFillColorAnno = Colors.Transparent;
            ApplyCurrentAnnoPropertiesToTargets("fill", "Annotation fill removed");
            SyncAnnoColorHighlight("fill");
        }

        /// <summary>
        /// Loads eight user palette colors from settings entries 189 to 196 onto the text, line and
        /// fill swatch rows. Returns early when there is no user settings data.
        /// </summary>
        private void ApplyAnnoColorPalette()
        {
            if (AppSettings.GlobalProjectData.UserSetItem?.Data is not { } d) return;

            var bc = new System.Windows.Media.BrushConverter();

            var textBtns = new[] { BtnTextColor01, BtnTextColor02, BtnTextColor03, BtnTextColor04, BtnTextColor05, BtnTextColor06, BtnTextColor07, BtnTextColor08 };
            var lineBtns = new[] { BtnLineColor01, BtnLineColor02, BtnLineColor03, BtnLineColor04, BtnLineColor05, BtnLineColor06, BtnLineColor07, BtnLineColor08 };
            var fillBtns = new[] { BtnFillColor01, BtnFillColor02, BtnFillColor03, BtnFillColor04, BtnFillColor05, BtnFillColor06, BtnFillColor07, BtnFillColor08 };

            for (int i = 0; i < 8; i++)
            {
                // Opaque black is passed as the fallback for an entry that cannot be parsed. The
                // same brush is shared by the matching swatch in all three rows, so the rows
                // always show the same eight colors.
                var brush = TryParseBrushOrDefault(d[189 + i], "#FF000000", bc);
                textBtns[i].Background = brush;
                lineBtns[i].Background = brush;
                fillBtns[i].Background = brush;
            }
        }

        /// <summary>
        /// A selected annotation border grid takes priority. Otherwise the parent of the selected
        /// main line is used when that parent is a Grid, and null is returned when nothing is
        /// selected.
        /// </summary>
        private System.Windows.Controls.Grid GetCurrentSelectedAnnoGrid()
        {
            if (_selectedBorderAnno != null) return _selectedBorderAnno;
            if (_selectedLineMainAnno != null) return _selectedLineMainAnno.Parent as System.Windows.Controls.Grid;
            return null;
        }

        /// <summary>
        /// A multi-selection group takes precedence over the single selection. Only group entries
        /// with a string Tag are kept, which also drops nulls, and duplicates are removed. With no
        /// group and no selection the result is an empty list.
        /// </summary>
        private List<System.Windows.Controls.Grid> GetTargetAnnotationGrids()
        {
            if (groupedAnnotations.Count > 0)
                return [.. groupedAnnotations.Where(g => g?.Tag is string).Distinct()];
            var selected = GetCurrentSelectedAnnoGrid();
            return selected != null ? [selected] : [];
        }

        /// <summary>
        /// Returns the first Line child of the grid, or null if it has none.
        /// </summary>
        private System.Windows.Shapes.Line GetMainAnnoLine(System.Windows.Controls.Grid g)
            => g.Children.OfType<System.Windows.Shapes.Line>().FirstOrDefault();

        /// <summary>
        /// Each of the four stacking handlers does nothing without a selected annotation. Otherwise
        /// it reorders, refreshes the selection preview and marks the document dirty with its own
        /// description.
        /// </summary>
        private void BtnAnnoBringForward_Click(object sender, RoutedEventArgs e)
        {
            LogAutoCaller();
            var border = GetCurrentSelectedAnnoGrid();
            if (border == null)
                return;
            BringAnnoForward(border);
            AnnoBorderShowPreview(border);
            WinHelper.MarkDirty("Annotation bring forward");
        }

        private void BtnAnnoSendBackward_Click(object sender, RoutedEventArgs e)
        {
            LogAutoCaller();
            var border = GetCurrentSelectedAnnoGrid();
            if (border == null)
                return;
            SendAnnoBackward(border);
            AnnoBorderShowPreview(border);
            WinHelper.MarkDirty("Annotation send backward");
        }

        private void BtnAnnoBringToFront_Click(object sender, RoutedEventArgs e)
        {
            LogAutoCaller();
            var border = GetCurrentSelectedAnnoGrid();
            if (border == null)
                return;
            BringAnnoToFront(border);
            AnnoBorderShowPreview(border);
            WinHelper.MarkDirty("Annotation bring to front");
        }

        private void BtnAnnoSendToBack_Click(object sender, RoutedEventArgs e)
        {
            LogAutoCaller();
            var border = GetCurrentSelectedAnnoGrid();
            if (border == null)
                return;
            SendAnnoToBack(border);
            AnnoBorderShowPreview(border);
            WinHelper.MarkDirty("Annotation send to back");
        }

        /// <summary>
        /// Annotations are the items whose ID in Data[0] starts with "ANN_", compared ignoring
        /// case. Only items on the active flow sheet are included, so stacking operations never
        /// touch other sheets.
        /// </summary>
        private IEnumerable<DrawingItem> GetAllAnnoItems()
            => AllItems.Where(i =>
                i.Data != null &&
                !string.IsNullOrWhiteSpace(i.Data[0]) &&
                i.Data[0].StartsWith("ANN_", StringComparison.OrdinalIgnoreCase) &&
                IsItemOnActiveFlowSheet(i));

        /// <summary>
        /// Unparsable z values count as 10000. With no annotations the result is 10001; with z
        /// values 10001 and 10003 it is 10004.
        /// </summary>
        private int GetNextAnnoZIndex()
        {
            var zList = GetAllAnnoItems()
                .Select(i => int.TryParse(i.Data.ElementAtOrDefault(7), out int z) ? z : 10000)
                .ToList();
            if (zList.Count == 0) return 10001;
            return zList.Max() + 1;
        }

        /// <summary>
        /// Dash and gap lengths are in multiples of the stroke thickness, as WPF treats
        /// StrokeDashArray. The style names are matched case-sensitively, and any other name
        /// returns null, which draws a solid line.
        /// </summary>
        private static DoubleCollection GetLineDashArray(string style)
        {
            return style switch
            {
                "Dot"      => new DoubleCollection { 1, 2 },
                "Dash"     => new DoubleCollection { 4, 2 },
                "DashDot"  => new DoubleCollection { 4, 2, 1, 2 },
                "DashDotDot"=> new DoubleCollection { 6, 2, 1, 2, 1, 2 },
                _          => null
            };
        }

        private DrawingItem GetAnnoItemFromGrid(System.Windows.Controls.Grid g)
        {
            // Preferred: Tag IS the DrawingItem object.
            if (g.Tag is DrawingItem directItem) return directItem;

            // Fallback: Tag is the ID string -- look it up in AllItems.
            object tagRaw = g.Tag;
            // The ID must equal Data[0] exactly. The first matching item wins, and null is
            // returned when none matches or the Tag is neither an item nor a string.
            if (tagRaw is string id)
            {
                return AllItems.FirstOrDefault(i =>
                    i.Data.Count > 0 && i.Data[0] == id);
            }

            return null;
        }

        private void ApplyAnnoZIndexToGrid(System.Windows.Controls.Grid g)
        {
            var item = GetAnnoItemFromGrid(g);
            if (item == null) return;
            // A missing or unparsable z value falls back to 10001.
            int z = int.TryParse(item.Data.ElementAtOrDefault(7), out int zVal) ? zVal : 10001;
            System.Windows.Controls.Panel.SetZIndex(g, z);
        }

        private void ApplyAllAnnoZIndexToUI()
        {
            // Only direct Grid children of AnnotationSheet are updated. Grids whose item is
            // missing or is not an annotation keep their current ZIndex.
            foreach (System.Windows.Controls.Grid child in AnnotationSheet.Children.OfType<System.Windows.Controls.Grid>())
            {
                DrawingItem item = GetAnnoItemFromGrid(child);
                if (item == null || !item.Data[0].StartsWith("ANN_", StringComparison.OrdinalIgnoreCase))
                    continue;
                int z = int.TryParse(item.Data.ElementAtOrDefault(7), out int zVal) ? zVal : 10001;
                System.Windows.Controls.Panel.SetZIndex(child, z);
            }
        }

        /// <summary>
        /// Sorts annotations bottom to top, treating unparsable z values as 10001. OrderBy is
        /// stable, so items with equal z values keep their AllItems order.
        /// </summary>
        private List<DrawingItem> GetSortedAnnoItems()
            => [.. GetAllAnnoItems().OrderBy(i => int.TryParse(i.Data.ElementAtOrDefault(7), out int z) ? z : 10001)];

        /// <summary>
        /// Swaps z strings with the next item up, so z values 10001 and 10002 become 10002 and
        /// 10001. Nothing happens if the item is already on top or not found among the annotations.
        /// </summary>
        private void BringAnnoForward(Grid border)
        {
            var item = GetAnnoItemFromGrid(border);
            if (item == null) return;
            var sorted = GetSortedAnnoItems();
            int idx = sorted.IndexOf(item);
            if (idx < 0 || idx == sorted.Count - 1) return;

            var above = sorted[idx + 1];
            string currentZ = item.Data.ElementAtOrDefault(7) ?? "10001";
            string aboveZ = above.Data.ElementAtOrDefault(7) ?? "10001";
            // Only the two strings trade places, so other items keep their values. If both held
            // the same value, the visible order does not change.
            item.Data[7] = aboveZ;
            above.Data[7] = currentZ;

            ApplyAllAnnoZIndexToUI();
        }

        /// <summary>
        /// The mirror of BringAnnoForward: trades z strings with the next item down, and does
        /// nothing when the item is already at the bottom.
        /// </summary>
        private void SendAnnoBackward(Grid border)
        {
            var item = GetAnnoItemFromGrid(border);
            if (item == null) return;
            var sorted = GetSortedAnnoItems();
            int idx = sorted.IndexOf(item);
            if (idx <= 0) return;

            var below = sorted[idx - 1];
            string currentZ = item.Data.ElementAtOrDefault(7) ?? "10001";
            string belowZ = below.Data.ElementAtOrDefault(7) ?? "10001";
            item.Data[7] = belowZ;
            below.Data[7] = currentZ;

            ApplyAllAnnoZIndexToUI();
        }

        /// <summary>
        /// Renumbers every annotation on the sheet consecutively from 10001 while keeping their
        /// order. For example, z values 10004, 10001 and 10009 become 10002, 10001 and 10003,
        /// closing gaps and ties.
        /// </summary>
        private void NormalizeAnnoZIndex()
        {
            var sorted = GetSortedAnnoItems();
            const int baseZ = 10001;
            foreach (var (item, i) in sorted.Select((it, idx) => (it, idx)))
                item.Data[7] = (baseZ + i).ToString();
            ApplyAllAnnoZIndexToUI();
        }

        /// <summary>
        /// Moves the item to the end of the sorted list, then renumbers every annotation from
        /// 10001. The item ends one above all the others, and the rest keep their relative order.
        /// </summary>
        private void BringAnnoToFront(Grid border)
        {
            var item = GetAnnoItemFromGrid(border);
            if (item == null) return;
            var sorted = GetSortedAnnoItems();
            sorted.Remove(item);
            sorted.Add(item);
            const int baseZ = 10001;
            foreach (var (it, i) in sorted.Select((it, idx) => (it, idx)))
                it.Data[7] = (baseZ + i).ToString();
            ApplyAllAnnoZIndexToUI();
        }

        /// <summary>
        /// Moves the item to the start of the sorted list and renumbers from 10001. The item gets
        /// 10001 and every other annotation moves up by one.
        /// </summary>
        private void SendAnnoToBack(Grid border)
        {
            var item = GetAnnoItemFromGrid(border);
            if (item == null) return;
            var sorted = GetSortedAnnoItems();
            sorted.Remove(item);
            sorted.Insert(0, item);
            const int baseZ = 10001;
            foreach (var (it, i) in sorted.Select((it, idx) => (it, idx)))
                it.Data[7] = (baseZ + i).ToString();
            ApplyAllAnnoZIndexToUI();
        }
    }
}
