/*
 * Applies the ribbon's current annotation style settings (font, alignment, padding, outline, fill
 * and transparency) to annotation grids on the annotation sheet, and writes each value into the
 * matching item's string Data list at fixed indices. An item is found by matching the grid's Tag
 * against Data[0]. Geometry helpers store position and size, keep boxes and lines inside the sheet
 * size taken from user settings Data[104]/[105], and snap line starts to a 20-unit grid. In-place
 * text editing shares editingBorderAnnoTextBox and editingBorderAnnoOriginalText:
 * BeginBorderTextEdit sets them, and EndBorderTextEdit, run on lost keyboard focus, commits or
 * restores the text and clears them.
 */
using Fluent;
using Microsoft.Web.WebView2.Core;
using OxyPlot;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Buffers.Text;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using WinForms = System.Windows.Forms;
using FontWeights = System.Windows.FontWeights;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Applies every style group to the selected annotation in one pass, updating both the
        /// visuals and Data. The per-group ApplyAnno*OnlyToGrid helpers further down write
        /// transparencies with "F0", while this method writes them with "F2": a line transparency
        /// of 40.25 is stored as "40.25" here and as "40" there.
        /// </summary>
        public void ApplyFontToSelectedBorderAnno()
        {
            if (_selectedBorderAnno == null)
            {
                return;
            }

            var typeTag = _selectedBorderAnno.Tag?.ToString() ?? "";
            // Only an item whose Data has more than 48 entries is taken, so every index written
            // below exists. The first item whose Data[0] equals the grid's Tag wins; a null Tag
            // becomes "" and is matched the same way.
            var item = AllItems.FirstOrDefault(i => i.Data.Count > 48 && i.Data[0] == typeTag);
            if (item == null)
            {
                return;
            }

            // Data[1] holds the annotation kind string. It picks the image branch below or the
            // text-and-shape branch.
            var type = item.Data.ElementAtOrDefault(1) ?? "";
            var tb = GetAnnoTextBox(_selectedBorderAnno);
            var shape = GetAnnoOutlineShape(_selectedBorderAnno);
            var img = GetAnnoImage(_selectedBorderAnno);

            // Transparency is a percentage turned into opacity: 25 gives 0.75, 100 gives 0, 0
            // gives fully opaque.
            double textOpacity = 1.0 - (TextTransparency / 100.0);
            double lineOpacity = 1.0 - (LineTransparency / 100.0);
            double fillOpacity = 1.0 - (FillTransparency / 100.0);

            // An image annotation gets only an outline, because its shape fill is forced
            // transparent. Its fill transparency drives the image's own opacity instead. Only the
            // line slots and Data[32] are written. The early return skips the font slots and
            // UpdateAnnotationBorderHitBehavior.
            if (type == "imag01")
            {
                if (shape != null)
                {
                    shape.Fill = Brushes.Transparent;
                    shape.Stroke = new SolidColorBrush(SelectedLineColorAnno) { Opacity = lineOpacity };
                    shape.StrokeThickness = SelectedLineThickness;
                    shape.StrokeDashArray = GetLineDashArray(SelectedLineStyle);
                }
                if (img != null)
                {
                    img.Opacity = fillOpacity;
                }

                item.Data[22] = SelectedLineThickness.ToString("F0");
                item.Data[23] = SelectedLineStyle;
                item.Data[24] = SelectedLineColorAnno.ToString();
                item.Data[28] = LineTransparency.ToString("F2");
                item.Data[32] = FillTransparency.ToString("F2");
                WinHelper.MarkDirty("Annotation image property changed");
                return;
            }

            // Center is checked before Bottom, so Center wins if both flags are set; with neither
            // flag set the result is Top. The horizontal choice below works the same way, with
            // Center beating Right and Left as the default.
            string vert = "Top";
            if (IsVertCenterAnno)
            {
                vert = "Center";
            }
            else if (IsVertBottomAnno)
            {
                vert = "Bottom";
            }

            string hori = "Left";
            if (IsHoriCenterAnno)
            {
                hori = "Center";
            }
            else if (IsHoriRightAnno)
            {
                hori = "Right";
            }

            if (tb != null)
            {
                // A null family falls back to Segoe UI, and Data[12] records the same fallback, so
                // the visual and the stored value agree.
                tb.FontFamily = SelectedFontFamilyAnno ?? new FontFamily("Segoe UI");
                tb.FontSize = SelectedFontSizeAnno;
                tb.FontWeight = IsBoldAnno ? FontWeights.Bold : FontWeights.Normal;
                tb.FontStyle = IsItalicAnno ? FontStyles.Italic : FontStyles.Normal;
                tb.TextDecorations = IsUnderlineAnno ? System.Windows.TextDecorations.Underline : null;
                tb.Foreground = new SolidColorBrush(SelectedFontColorAnno) { Opacity = textOpacity };
                // The fill colour is carried by the outline shape below, so the text box
                // background stays transparent.
                tb.Background = Brushes.Transparent;
                tb.Padding = new Thickness(AnnoPaddingLeft, AnnoPaddingTop, AnnoPaddingRight, AnnoPaddingBottom);

                // The alignment strings built above are mapped back to WPF enums. Any string other
                // than Center or Bottom gives Top.
                tb.VerticalContentAlignment = vert switch
                {
                    "Center" => VerticalAlignment.Center,
                    "Bottom" => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Top
                };

                tb.TextAlignment = hori switch
                {
                    "Center" => TextAlignment.Center,
                    "Right" => TextAlignment.Right,
                    _ => TextAlignment.Left
                };

                tb.Margin = new Thickness(0);
            }

            if (shape != null)
            {
                shape.Fill = new SolidColorBrush(SelectedFillColorAnno) { Opacity = fillOpacity };
                shape.Stroke = new SolidColorBrush(SelectedLineColorAnno) { Opacity = lineOpacity };
                shape.StrokeThickness = SelectedLineThickness;
                shape.StrokeDashArray = GetLineDashArray(SelectedLineStyle);
            }

            // Data slots: 12 font family, 13 size, 14 text transparency, 15 to 17 bold, underline
            // and italic as lowercase "true" or "false", 18 font colour as Color.ToString's
            // "#AARRGGBB", 19 alignment, 20 padding, 22 to 24 line thickness, style and colour, 28
            // line transparency, 31 fill colour, 32 fill transparency.
            item.Data[12] = SelectedFontFamilyAnno?.Source ?? "Segoe UI";
            item.Data[13] = SelectedFontSizeAnno.ToString("F0");
            item.Data[14] = TextTransparency.ToString("F2");
            item.Data[15] = IsBoldAnno.ToString().ToLower();
            item.Data[16] = IsUnderlineAnno.ToString().ToLower();
            item.Data[17] = IsItalicAnno.ToString().ToLower();
            item.Data[18] = SelectedFontColorAnno.ToString();
            // With IsVertCenterAnno and IsHoriRightAnno set, this stores "Center, Right".
            // ApplyAnnoTextOnlyToGrid writes the same slot with no space.
            item.Data[19] = vert + ", " + hori;
            item.Data[20] = $"{FormatAnnoPadding(AnnoPaddingLeft)}, {FormatAnnoPadding(AnnoPaddingTop)}, {FormatAnnoPadding(AnnoPaddingRight)}, {FormatAnnoPadding(AnnoPaddingBottom)}";
            item.Data[22] = SelectedLineThickness.ToString("F0");
            item.Data[23] = SelectedLineStyle;
            item.Data[24] = SelectedLineColorAnno.ToString();
            item.Data[28] = LineTransparency.ToString("F2");
            item.Data[31] = SelectedFillColorAnno.ToString();
            item.Data[32] = FillTransparency.ToString("F2");

            // Runs after the new fill and stroke are set, so the hit behavior is computed from the
            // final brushes.
            UpdateAnnotationBorderHitBehavior(_selectedBorderAnno);
            WinHelper.MarkDirty("Annotation any property such as font or style changed");
        }

        /// <summary>
        /// Persists a grid's canvas position into Data[5] and its size into Data[27], each rounded
        /// to whole units. For example, left 120.4 and top 80.6 give "120, 81". An unset Width is
        /// NaN and fails the &gt; 0 test, so the laid-out ActualWidth is used; Height works the
        /// same way.
        /// </summary>
        private void SaveBorderAnnoGeometry(Grid border)
        {
            if (!(border.Tag is string typeTag))
            {
                return;
            }

            // Requires more than 27 entries so that Data[27] exists. A non-string Tag or an
            // unmatched id writes nothing.
            var item = AllItems.FirstOrDefault(i => i.Data.Count > 27 && i.Data[0] == typeTag);
            if (item == null)
            {
                return;
            }

            double left = Canvas.GetLeft(border);
            double top = Canvas.GetTop(border);
            double width = border.Width > 0 ? border.Width : border.ActualWidth;
            double height = border.Height > 0 ? border.Height : border.ActualHeight;

            item.Data[5] = $"{Math.Round(left)}, {Math.Round(top)}";
            item.Data[27] = $"{Math.Round(width)}, {Math.Round(height)}";
        }

        /// <summary>
        /// Returns the grid's box in AnnotationSheet coordinates. TransformToVisual includes render
        /// transforms, so a rotated grid yields its enclosing axis-aligned rectangle. UpdateLayout
        /// is called first so that ActualWidth, ActualHeight and the transform reflect pending
        /// changes. A null grid or sheet returns Rect.Empty.
        /// </summary>
        private Rect GetAnnotationVisualBounds(Grid border)
        {
            if (border == null || AnnotationSheet == null)
            {
                return Rect.Empty;
            }

            border.UpdateLayout();
            AnnotationSheet.UpdateLayout();

            GeneralTransform transform = border.TransformToVisual(AnnotationSheet);
            return transform.TransformBounds(new Rect(0, 0, border.ActualWidth, border.ActualHeight));
        }

        /// <summary>
        /// Moves a grid just far enough to bring its visual bounds back inside the sheet.
        /// </summary>
        private void ClampAnnotationInsideFlowSheet(Grid border)
        {
            if (border == null || AnnotationSheet == null)
            {
                return;
            }

            double sheetWidth = 0;
            double sheetHeight = 0;

            // TryParse leaves 0 on failure, so an unparsable setting falls through to the sheet's
            // actual size, just as a stored 0 or a negative value does.
            double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[104], out sheetWidth);
            double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[105], out sheetHeight);

            if (sheetWidth <= 0)
            {
                sheetWidth = AnnotationSheet.ActualWidth;
            }

            if (sheetHeight <= 0)
            {
                sheetHeight = AnnotationSheet.ActualHeight;
            }

            Rect bounds = GetAnnotationVisualBounds(border);
            if (bounds.IsEmpty)
            {
                return;
            }

            double deltaX = 0;
            double deltaY = 0;

            // The left edge is checked first, so a box wider than the sheet ends up flush with the
            // left edge. Example: with a sheet 800 wide and bounds from 750 to 850, deltaX is -50.
            if (bounds.Left < 0)
            {
                deltaX = -bounds.Left;
            }
            else if (bounds.Right > sheetWidth)
            {
                deltaX = sheetWidth - bounds.Right;
            }

            if (bounds.Top < 0)
            {
                deltaY = -bounds.Top;
            }
            else if (bounds.Bottom > sheetHeight)
            {
                deltaY = sheetHeight - bounds.Bottom;
            }

            // The delta is measured on the visual bounds but added to the Canvas offsets, so it
            // also works when a render transform makes the two differ. An unset offset (NaN)
            // counts as 0.
            if (deltaX != 0 || deltaY != 0)
            {
                double left = Canvas.GetLeft(border);
                double top = Canvas.GetTop(border);

                if (double.IsNaN(left))
                {
                    left = 0;
                }

                if (double.IsNaN(top))
                {
                    top = 0;
                }

                Canvas.SetLeft(border, left + deltaX);
                Canvas.SetTop(border, top + deltaY);
            }
        }

        /// <summary>
        /// Switches an annotation's text box from move mode into editing mode.
        /// </summary>
        private void BeginBorderTextEdit(Grid border)
        {
            TextBox tb = GetAnnoTextBox(border);
            if (tb == null)
            {
                return;
            }

            // Releasing capture stops the grid's drag handling from taking the mouse input the
            // text box now needs.
            if (border.IsMouseCaptured)
            {
                border.ReleaseMouseCapture();
            }

            editingBorderAnnoTextBox = tb;
            // The text saved here is what EndBorderTextEdit restores when editing is cancelled.
            editingBorderAnnoOriginalText = tb.Text ?? string.Empty;

            tb.IsReadOnly = false;
            tb.Cursor = System.Windows.Input.Cursors.IBeam;
            tb.AcceptsReturn = true;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Focus();
            tb.CaretIndex = tb.Text.Length;

            // Removing the handler before adding it keeps repeated edit starts from attaching it
            // twice.
            tb.LostKeyboardFocus -= BorderAnnoTextBox_LostKeyboardFocus;
            tb.LostKeyboardFocus += BorderAnnoTextBox_LostKeyboardFocus;

            HideBorderResizeHandle();
        }

        /// <summary>
        /// Losing keyboard focus always commits the edit.
        /// </summary>
        private void BorderAnnoTextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb == null)
            {
                return;
            }

            EndBorderTextEdit(tb, true);
        }

        /// <summary>
        /// Leaves text editing, either keeping the typed text (commit) or restoring the text saved
        /// when editing began.
        /// </summary>
        private void EndBorderTextEdit(TextBox tb, bool commit)
        {
            // Only the text box that is currently being edited is handled, so a stray focus event
            // after editing has ended does nothing.
            if (editingBorderAnnoTextBox != tb)
            {
                return;
            }

            if (!commit && editingBorderAnnoOriginalText != null)
            {
                tb.Text = editingBorderAnnoOriginalText;
            }

            // Restores the read-only, move-cursor state used when the annotation is not being
            // edited.
            tb.IsReadOnly = true;
            tb.Cursor = System.Windows.Input.Cursors.SizeAll;
            tb.AcceptsReturn = true;
            tb.TextWrapping = TextWrapping.Wrap;

            // The id comes from the Tag of the text box's direct parent grid. Data[11] is updated,
            // and the project marked dirty, only when the text differs by ordinal comparison.
            // Committing unchanged text leaves the project clean.
            if (commit && tb.Parent is Grid owner && owner.Tag is string id)
            {
                var item = AllItems.FirstOrDefault(i => i.Data.Count > 11 && i.Data[0] == id);
                if (item != null)
                {
                    string oldText = item.Data[11] ?? "";
                    string newText = tb.Text ?? "";
                    if (!string.Equals(oldText, newText, StringComparison.Ordinal))
                    {
                        item.Data[11] = newText;
                        WinHelper.MarkDirty("Annotation border text edited");
                    }
                }
            }

            // Cleared before the preview is redrawn, so later calls see that no edit is in
            // progress.
            editingBorderAnnoTextBox = null;
            editingBorderAnnoOriginalText = null;

            // The preview is shown again only if this grid is still the selected annotation.
            if (tb.Parent is Grid g && _selectedBorderAnno == g)
            {
                AnnoBorderShowPreview(g, 3);
            }
        }

        /// <summary>
        /// Builds the 10x10 corner handle. It starts collapsed and gets the highest z-index so it
        /// draws above the other sheet children.
        /// </summary>
        private Rectangle CreateBorderResizeHandle()
        {
            var handle = new Rectangle
            {
                Width = 10,
                Height = 10,
                Fill = Brushes.Orange,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Cursor = System.Windows.Input.Cursors.SizeNWSE,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = true
            };

            Panel.SetZIndex(handle, int.MaxValue);
            handle.MouseLeftButtonDown += BorderResizeHandle_MouseLeftButtonDown;
            return handle;
        }

        private void HideBorderResizeHandle()
        {
            if (_borderResizeHandle != null)
            {
                _borderResizeHandle.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of gridSize. Math.Round uses banker's rounding, so with a
        /// grid of 20: 47 gives 40, 50 gives 40 (2.5 rounds to 2), and 70 gives 80 (3.5 rounds to
        /// 4).
        /// </summary>
        private static double Snap(double value, double gridSize)
        {
            return Math.Round(value / gridSize) * gridSize;
        }

        /// <summary>
        /// Turns a proposed canvas position for a line grid into the one actually used. When
        /// snapping is on, the line's start point is snapped first; then both endpoints are pushed
        /// inside the sheet. Example: left 103 with X1 of 5 puts the start at 108, which snaps to
        /// 100, so left becomes 95. A later clamp can move the start off the grid again.
        /// </summary>
        private Point GetLineGridMovePosition(Grid lineGrid, Line line, double left, double top, bool snapEnabled)
        {
            if (snapEnabled)
            {
                double absoluteX1 = left + line.X1;
                double absoluteY1 = top + line.Y1;

                // 加上吸附偏移量
                left += Snap(absoluteX1, 20) - absoluteX1;
                top += Snap(absoluteY1, 20) - absoluteY1;
            }

            // 限制可用區域 (以  圖紙限制範圍做限制, 而不是以  網格線限制範圍 做限制)
            if (!double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[104], out double sheetW))
            {
                // Only a parse failure falls back to the sheet's actual size here; a stored 0 is
                // used as the limit.
                sheetW = AnnotationSheet.ActualWidth;
            }
            if (!double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[105], out double sheetH))
            {
                sheetH = AnnotationSheet.ActualHeight;
            }

            // 計算限制範圍
            double absX1 = left + line.X1;
            double absY1 = top + line.Y1;

            double absX2 = left + line.X2;
            double absY2 = top + line.Y2;

            // The line can run in any direction, so the extents come from the minimum and maximum
            // of both endpoints.
            double minX = Math.Min(absX1, absX2);
            double maxX = Math.Max(absX1, absX2);

            double minY = Math.Min(absY1, absY2);
            double maxY = Math.Max(absY1, absY2);

            // 執行限制
            if (minX < 0)
            {
                // The low edge is checked first. Example: with sheetW 1000 and endpoints at 990
                // and 1030, maxX exceeds the sheet by 30, so left moves back by 30.
                left -= minX;
            }
            else if (maxX > sheetW)
            {
                left -= (maxX - sheetW);
            }

            if (minY < 0)
            {
                top -= minY;
            }
            else if (maxY > sheetH)
            {
                top -= (maxY - sheetH);
            }

            return new Point(left, top);
        }

        /// <summary>
        /// Applies only the text style group, and only to rect01, text01 and circ01 grids. It
        /// writes Data[12] to Data[19] without marking the project dirty. Transparency is stored as
        /// a whole number, and alignment as "Center,Right" with no space.
        /// </summary>
        private void ApplyAnnoTextOnlyToGrid(Grid targetGrid, Models.DrawingItem item, string type)
        {
            if (type != "rect01" && type != "text01" && type != "circ01")
            {
                return;
            }

            TextBox tb = GetAnnoTextBox(targetGrid);
            if (tb == null)
            {
                return;
            }

            double textOpacity = 1.0 - (TextTransparency / 100.0);

            tb.FontFamily = SelectedFontFamilyAnno ?? new FontFamily("Segoe UI");
            tb.FontSize = SelectedFontSizeAnno;
            tb.FontWeight = IsBoldAnno ? FontWeights.Bold : FontWeights.Normal;
            tb.FontStyle = IsItalicAnno ? FontStyles.Italic : FontStyles.Normal;
            tb.TextDecorations = IsUnderlineAnno ? System.Windows.TextDecorations.Underline : null;
            tb.Foreground = new SolidColorBrush(SelectedFontColorAnno) { Opacity = textOpacity };

            string vert = "Top";
            if (IsVertCenterAnno)
            {
                vert = "Center";
            }
            else if (IsVertBottomAnno)
            {
                vert = "Bottom";
            }

            string hori = "Left";
            if (IsHoriCenterAnno)
            {
                hori = "Center";
            }
            else if (IsHoriRightAnno)
            {
                hori = "Right";
            }

            tb.VerticalContentAlignment = vert switch
            {
                "Center" => VerticalAlignment.Center,
                "Bottom" => VerticalAlignment.Bottom,
                _ => VerticalAlignment.Top
            };

            tb.TextAlignment = hori switch
            {
                "Center" => TextAlignment.Center,
                "Right" => TextAlignment.Right,
                _ => TextAlignment.Left
            };

            item.Data[12] = SelectedFontFamilyAnno?.Source ?? "Segoe UI";
            item.Data[13] = SelectedFontSizeAnno.ToString("F0");
            item.Data[14] = TextTransparency.ToString("F0");
            item.Data[15] = IsBoldAnno.ToString().ToLower();
            item.Data[16] = IsUnderlineAnno.ToString().ToLower();
            item.Data[17] = IsItalicAnno.ToString().ToLower();
            item.Data[18] = SelectedFontColorAnno.ToString();
            item.Data[19] = vert + "," + hori;
        }

        /// <summary>
        /// Applies and stores only the padding, and only for the three text-bearing kinds. Data[20]
        /// uses the same format as in ApplyFontToSelectedBorderAnno.
        /// </summary>
        private void ApplyAnnoPaddingOnlyToGrid(Grid targetGrid, Models.DrawingItem item, string type)
        {
            if (type != "rect01" && type != "text01" && type != "circ01")
            {
                return;
            }

            TextBox tb = GetAnnoTextBox(targetGrid);
            if (tb == null)
            {
                return;
            }

            tb.Padding = new Thickness(AnnoPaddingLeft, AnnoPaddingTop, AnnoPaddingRight, AnnoPaddingBottom);
            item.Data[20] = $"{FormatAnnoPadding(AnnoPaddingLeft)}, {FormatAnnoPadding(AnnoPaddingTop)}, {FormatAnnoPadding(AnnoPaddingRight)}, {FormatAnnoPadding(AnnoPaddingBottom)}";
        }

        /// <summary>
        /// Applies only the fill group. Shape kinds colour the outline shape and store Data[31] and
        /// Data[32]. imag01 sets the image's opacity and stores Data[32] only. Any other kind, such
        /// as line01, changes nothing.
        /// </summary>
        private void ApplyAnnoFillOnlyToGrid(Grid targetGrid, Models.DrawingItem item, string type)
        {
            double fillOpacity = 1.0 - (FillTransparency / 100.0);

            if (type == "rect01" || type == "text01" || type == "circ01")
            {
                TextBox tb = GetAnnoTextBox(targetGrid);
                Shape mainShape = GetAnnoOutlineShape(targetGrid);

                if (tb != null)
                {
                    tb.Background = Brushes.Transparent;
                }

                if (mainShape != null)
                {
                    mainShape.Fill = new SolidColorBrush(SelectedFillColorAnno) { Opacity = fillOpacity };
                }

                item.Data[31] = SelectedFillColorAnno.ToString();
                item.Data[32] = FillTransparency.ToString("F0");
                UpdateAnnotationBorderHitBehavior(targetGrid);
                return;
            }

            if (type == "imag01")
            {
                Image img = GetAnnoImage(targetGrid);
                if (img != null)
                {
                    img.Opacity = fillOpacity;
                }

                item.Data[32] = FillTransparency.ToString("F0");
            }
        }

        /// <summary>
        /// Applies only the outline group. The four box kinds, image included, restyle their
        /// outline shape. line01 stores the values first and then restyles the line. If a line grid
        /// has no main line, nothing is stored.
        /// </summary>
        private void ApplyAnnoLineOnlyToGrid(Grid targetGrid, Models.DrawingItem item, string type)
        {
            double lineOpacity = 1.0 - (LineTransparency / 100.0);

            if (type == "rect01" || type == "text01" || type == "circ01" || type == "imag01")
            {
                Shape mainShape = GetAnnoOutlineShape(targetGrid);
                TextBox tb = GetAnnoTextBox(targetGrid);

                if (mainShape != null)
                {
                    mainShape.Stroke = new SolidColorBrush(SelectedLineColorAnno) { Opacity = lineOpacity };
                    mainShape.StrokeThickness = SelectedLineThickness;
                    mainShape.StrokeDashArray = GetLineDashArray(SelectedLineStyle);
                }

                if (tb != null)
                {
                    tb.Margin = new Thickness(0);
                }

                item.Data[22] = SelectedLineThickness.ToString("F0");
                item.Data[23] = SelectedLineStyle;
                item.Data[24] = SelectedLineColorAnno.ToString();
                item.Data[28] = LineTransparency.ToString("F0");
                UpdateAnnotationBorderHitBehavior(targetGrid);
                return;
            }

            if (type == "line01")
            {
                Line mainLine = GetMainAnnoLine(targetGrid);
                if (mainLine == null)
                {
                    return;
                }

                item.Data[22] = SelectedLineThickness.ToString("F0");
                item.Data[23] = SelectedLineStyle;
                item.Data[24] = SelectedLineColorAnno.ToString();
                item.Data[28] = LineTransparency.ToString("F0");

                ApplyCurrentLineVisualToGrid(targetGrid, mainLine);
            }
        }

        /// <summary>
        /// Styles a line annotation. The main line gets the visible stroke; every other Line child
        /// gets a transparent stroke 12 units thicker, so thickness 2 gives 14. A transparent brush
        /// still takes hits in WPF, so those lines widen the area that responds to the mouse.
        /// Bounds and arrows are recalculated afterwards because the new thickness changes both.
        /// </summary>
        private void ApplyCurrentLineVisualToGrid(Grid targetGrid, Line mainLine)
        {
            double lineOpacity = 1.0 - (LineTransparency / 100.0);
            mainLine.StrokeThickness = SelectedLineThickness;
            mainLine.Stroke = new SolidColorBrush(SelectedLineColorAnno) { Opacity = lineOpacity };
            mainLine.StrokeDashArray = GetLineDashArray(SelectedLineStyle);

            foreach (var line in targetGrid.Children.OfType<Line>())
            {
                if (line == mainLine)
                {
                    continue;
                }

                line.StrokeThickness = SelectedLineThickness + 12;
                line.Stroke = Brushes.Transparent;
                line.StrokeDashArray = GetLineDashArray(SelectedLineStyle);
            }

            RecalcLineAnnoBounds(targetGrid, mainLine);
            UpdateLineArrows(targetGrid, mainLine);
        }

        /// <summary>
        /// Enters circle-drawing mode. It sets only the circle flag among the sub-modes and drops
        /// any selection and line handles.
        /// </summary>
        private void BtnAnnotationCircle_Click(object sender, RoutedEventArgs e)
        {
            LogAutoCaller();

            _annotationMode = true;
            _annotationTextMode = false;
            _annotationBorderMode = false;
            _annotationCircleMode = true;
            _annotationLineMode = false;
            _selectedBorderAnno = null;
            HideLineHandles();

            // A transparent background, unlike a null one, lets the sheet receive mouse hits on
            // empty areas, so drawing can start anywhere on it.
            AnnotationSheet.Background = Brushes.Transparent;
            AnnotationSheet.IsHitTestVisible = true;
            AnnotationSheet.Cursor = System.Windows.Input.Cursors.Cross;
        }
    }
}
