/*
 * Builds the right-click menu for annotations, rotates annotations, switches the sheet into text
 * or border drawing mode, and handles pressing and dragging border-style annotations. Every action
 * finds its annotation record in AllItems by Data[0] (the id, matched against the grid's Tag) and
 * branches on the kind string in Data[1]. The selection fields (_selectedBorderAnno, the three
 * _selectedLine fields and currentAnnotationItem) and _isContextMenuShowing are shared across
 * these handlers and gate one another. A drag relies on call order: MouseLeftButtonDown records
 * the pointer offset and captures the mouse, and MouseMove only moves the grid while that capture
 * holds.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace OBLELIX
{
	public partial class MainWindow : Fluent.RibbonWindow, System.ComponentModel.INotifyPropertyChanged
	{
		private void ShowAnnotationContextMenu(System.Windows.Controls.Grid g, string annoId)
		{
			// The menu is built fresh on every call and opened at the end with IsOpen, anchored to
			// the clicked grid.
			var contextMenu = new Fluent.ContextMenu
			{
				PlacementTarget = g
			};

			var mFront = new Fluent.MenuItem { Header = "Bring To Front" };
			mFront.Click += (_, __) =>
			{
				// The z-order handlers look up the selected grid when the item is clicked, not the
				// g passed in, so they act on whatever is selected at that moment.
				var current = GetCurrentSelectedAnnoGrid();
				if (current == null) return;
				BringAnnoToFront(current);
				WinHelper.MarkDirty("Annotation bring to front");
			};
			mFront.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/AnnoTab_Frontest.svg", 16);

			var mForward = new Fluent.MenuItem { Header = "Bring Forward" };
			mForward.Click += (_, __) =>
			{
				var current = GetCurrentSelectedAnnoGrid();
				if (current == null) return;
				BringAnnoForward(current);
				WinHelper.MarkDirty("Annotation bring forward");
			};
			mForward.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/AnnoTab_Front.svg", 16);

			var mBackward = new Fluent.MenuItem { Header = "Send Backward" };
			mBackward.Click += (_, __) =>
			{
				var current = GetCurrentSelectedAnnoGrid();
				if (current == null) return;
				SendAnnoBackward(current);
				WinHelper.MarkDirty("Annotation send backward");
			};
			mBackward.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/AnnoTab_Back.svg", 16);

			var mBack = new Fluent.MenuItem { Header = "Send To Back" };
			mBack.Click += (_, __) =>
			{
				var current = GetCurrentSelectedAnnoGrid();
				if (current == null) return;
				SendAnnoToBack(current);
				WinHelper.MarkDirty("Annotation send to back");
			};
			mBack.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/AnnoTab_Backest.svg", 16);

			var mLeft = new Fluent.MenuItem { Header = "Left Rotate" };
			// The rotate items reuse the ribbon rotate handlers and pass the menu item as sender.
			mLeft.Click += (s, e) => RotateLeft_Click(s, e);
			mLeft.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_LRotate.svg", 16);

			var mRight = new Fluent.MenuItem { Header = "Right Rotate" };
			mRight.Click += (s, e) => RotateRight_Click(s, e);
			mRight.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/FlowsheetTab_RRotate.svg", 16);

			var mSetDefault = new Fluent.MenuItem { Header = "Set as Default" };
			// Copies the format fields of the selected annotation into its kind's template record,
			// so the template's values become the new default for that kind.
			mSetDefault.Click += (_, __) =>
			{
				var current = GetCurrentSelectedAnnoGrid();
				if (current == null || !(current.Tag is string currentId)) return;
				// The Count > 30 check keeps out records too short to hold the format fields that
				// are copied below.
				var user = AllItems.FirstOrDefault(i => i.Data.Count > 30 && i.Data[0] == currentId);
				if (user == null) return;

				string kind = user.Data.ElementAtOrDefault(1) ?? string.Empty;

				string baseKey = null;
				int[] copyIndeces;

				// The kind match is a case-insensitive prefix, so any kind starting with "text"
				// (for example "text01") maps to the "text00" template. Line and image kinds copy
				// a shorter list of indexes than the text, rect and circle kinds.
				if (kind.StartsWith("text", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "text00";
					copyIndeces = new[] { 12, 13, 14, 15, 16, 17, 18, 19, 20, 22, 23, 24, 28, 31, 32 };
				}
				else if (kind.StartsWith("rect", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "rect00";
					copyIndeces = new[] { 12, 13, 14, 15, 16, 17, 18, 19, 20, 22, 23, 24, 28, 31, 32 };
				}
				else if (kind.StartsWith("line", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "line00";
					copyIndeces = new[] { 22, 23, 24, 25, 28 };
				}
				else if (kind.StartsWith("imag", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "imag00";
					copyIndeces = new[] { 22, 23, 24, 28, 32 };
				}
				else if (kind.StartsWith("circ", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "circ00";
					copyIndeces = new[] { 12, 13, 14, 15, 16, 17, 18, 19, 20, 22, 23, 24, 28, 31, 32 };
				}
				else
				{
					return;
				}

				// The template is matched on the exact, case-sensitive Data[1] value. If no
				// template record exists, nothing is copied.
				var template = AllItems.FirstOrDefault(i => (i.Data.ElementAtOrDefault(1) ?? string.Empty) == baseKey);
				if (template == null) return;

				foreach (var idx in copyIndeces)
				{
					// An index past the end of the user record is skipped, which leaves the
					// template's value unchanged.
					if (user.Data.Count <= idx)
						continue;

					// Pads the template with empty strings until the index exists. For example,
					// with 25 entries and idx 28, entries 25 to 28 are added and then entry 28 is
					// overwritten.
					while (template.Data.Count <= idx)
					{
						template.Data.Add(string.Empty);
					}

					template.Data[idx] = user.Data[idx];
				}

				WinHelper.MarkDirty("Annotation set as default");
			};
			mSetDefault.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/AnnoTab_SetDefault.svg", 16);

			var mApplyDefault = new Fluent.MenuItem { Header = "Apply Default Format" };
			// The reverse of Set as Default: it copies the template's format fields into the
			// selected annotation, then refreshes the visuals and the UI from the record.
			mApplyDefault.Click += (_, __) =>
			{
				var current = GetCurrentSelectedAnnoGrid();
				if (current == null || !(current.Tag is string currentId)) return;
				var user = AllItems.FirstOrDefault(i => i.Data.Count > 30 && i.Data[0] == currentId);
				if (user == null) return;

				string kind = user.Data.ElementAtOrDefault(1) ?? string.Empty;

				string baseKey = null;
				int[] copyIndeces;

				// Only text, rect, line and circle kinds are handled here. Any other kind returns
				// without changes.
				if (kind.StartsWith("text", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "text00";
					copyIndeces = new[] { 12, 13, 14, 15, 16, 17, 18, 19, 20, 22, 23, 24, 28, 31, 32 };
				}
				else if (kind.StartsWith("rect", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "rect00";
					copyIndeces = new[] { 12, 13, 14, 15, 16, 17, 18, 19, 20, 22, 23, 24, 28, 31, 32 };
				}
				else if (kind.StartsWith("line", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "line00";
					copyIndeces = new[] { 22, 23, 24, 25, 28 };
				}
				else if (kind.StartsWith("circ", StringComparison.OrdinalIgnoreCase))
				{
					baseKey = "circ00";
					copyIndeces = new[] { 12, 13, 14, 15, 16, 17, 18, 19, 20, 22, 23, 24, 28, 31, 32 };
				}
				else
				{
					return;
				}

				var template = AllItems.FirstOrDefault(i => (i.Data.ElementAtOrDefault(1) ?? string.Empty) == baseKey);
				if (template == null) return;

				foreach (var idx in copyIndeces)
				{
					// A value the template lacks becomes an empty string, so a short template
					// clears that field on the annotation.
					string templateValue = template.Data.ElementAtOrDefault(idx) ?? string.Empty;

					while (user.Data.Count <= idx)
					{
						user.Data.Add(string.Empty);
					}

					user.Data[idx] = templateValue;
				}

				// Re-selecting the grid and reapplying the font pushes the copied fields back onto
				// the border-style visual.
				if (kind.StartsWith("text", StringComparison.OrdinalIgnoreCase) ||
					kind.StartsWith("rect", StringComparison.OrdinalIgnoreCase) ||
					kind.StartsWith("circ", StringComparison.OrdinalIgnoreCase))
				{
					HandleBorderSelected(current);
					ApplyFontToSelectedBorderAnno();
				}
				else if (kind.StartsWith("line", StringComparison.OrdinalIgnoreCase))
				{
					// Uses the line that is already selected when there is one. Otherwise it falls
					// back to the first Line inside the grid.
					var line = _selectedLineMainAnno ?? current.Children.OfType<System.Windows.Shapes.Line>().FirstOrDefault();
					if (line != null)
					{
						HandleLineSelected(current, line);
						ApplyCurrentLineVisualToUI();
					}
				}

				WinHelper.MarkDirty("Annotation apply default format");
			};
			mApplyDefault.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/AnnoTab_ApplyDefault.svg", 16);

			var mCut = new Fluent.MenuItem { Header = "Cut" };
			mCut.Click += (_, __) => CutSelectedShapes();
			mCut.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Cut.svg", 16);

			var mCopy = new Fluent.MenuItem { Header = "Copy" };
			mCopy.Click += (_, __) => CopySelectedShapes();
			mCopy.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Copy.svg", 16);

			var mDelete = new Fluent.MenuItem { Header = "Delete" };
			// Delete uses the id captured when the menu was built, not the selection at click
			// time.
			mDelete.Click += (_, __) => DeleteAnnotation(annoId);
			mDelete.Icon = MakeSvgIcon("pack://application:,,,/PHASER ES;component/Icon/HomeTab_Delete.svg", 16);

			contextMenu.Items.Add(mFront);
			contextMenu.Items.Add(mForward);
			contextMenu.Items.Add(mBackward);
			contextMenu.Items.Add(mBack);
			contextMenu.Items.Add(new Separator());
			contextMenu.Items.Add(mLeft);
			contextMenu.Items.Add(mRight);
			contextMenu.Items.Add(new Separator());
			contextMenu.Items.Add(mSetDefault);
			contextMenu.Items.Add(mApplyDefault);
			contextMenu.Items.Add(new Separator());
			contextMenu.Items.Add(mCut);
			contextMenu.Items.Add(mCopy);
			contextMenu.Items.Add(mDelete);

			// While the menu is open, the flag makes the mouse down and move handlers return
			// early. Releasing capture stops a drag that started before the right-click from
			// continuing under the menu.
			contextMenu.Opened += (_, __) =>
			{
				_isContextMenuShowing = true;
				_selectedBorderAnno?.ReleaseMouseCapture();
				AnnotationSheet.ReleaseMouseCapture();
			};
			contextMenu.Closed += (_, __) =>
			{
				_isContextMenuShowing = false;
			};

			contextMenu.IsOpen = true;
		}

		/// <summary>
		/// Removes the annotation's record and its grid, then clears every annotation selection
		/// field and hides the handles and preview.
		/// </summary>
		private void DeleteAnnotation(string annoId)
		{
			// The record match is case-sensitive, but the grid match below ignores case. Only the
			// first match of each is removed, and a missing one is skipped.
			var item = AllItems.FirstOrDefault(i => i.Data.Count > 0 && i.Data[0] == annoId);
			if (item != null)
				AllItems.Remove(item);

			var grid = AnnotationSheet.Children.OfType<Grid>()
				.FirstOrDefault(g => string.Equals(g.Tag?.ToString(), annoId, StringComparison.OrdinalIgnoreCase));
			if (grid != null)
			{
				groupedAnnotations.Remove(grid);
				AnnotationSheet.Children.Remove(grid);
			}

			_selectedBorderAnno = null;
			_selectedLineItemAnno = null;
			_selectedLineGridAnno = null;
			_selectedLineMainAnno = null;
			currentAnnotationItem = null;

			HideLineHandles();
			HideBorderResizeHandle();
			UpdatePreviewBox(null);
			WinHelper.MarkDirty("Delete annotation");
		}

		/// <summary>
		/// Rotates an annotation by deltaAngle degrees and stores the result in Data[6]. Records
		/// with 6 or fewer entries are ignored.
		/// </summary>
		private void RotateAnnotation(Grid grid, double deltaAngle)
		{
			if (grid == null)
				return;

			if (!(grid.Tag is string id))
				return;

			var item = AllItems.FirstOrDefault(i => i.Data != null && i.Data.Count > 6 && i.Data[0] == id);
			if (item == null)
				return;

			string kind = item.Data.ElementAtOrDefault(1) ?? "";
			// Kind "line01" is rotated by moving its endpoints rather than by applying a
			// transform.
			if (kind == "line01")
			{
				RotateLineAnnotationByCoordinates(grid, item, deltaAngle);
				return;
			}

			double currentAngle = 0;
			// The live transform angle takes precedence over the stored one. If Data[6] is not
			// parsed, TryParse leaves the angle at 0.
			if (grid.RenderTransform is RotateTransform rt)
			{
				currentAngle = rt.Angle;
			}
			else
			{
				double.TryParse(item.Data[6], out currentAngle);
			}

			// C# % keeps the sign of the dividend, so negatives are shifted into 0 to 360. For
			// example, 350 + 90 = 440 gives 80, and 10 - 90 = -80 becomes 280.
			double newAngle = (currentAngle + deltaAngle) % 360;
			if (newAngle < 0)
				newAngle += 360;

			grid.RenderTransform = new RotateTransform(newAngle);
			// Origin 0.5, 0.5 rotates the grid about its own center instead of its top-left
			// corner.
			grid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

			item.Data[6] = newAngle.ToString("F2");

			ClampAnnotationInsideFlowSheet(grid);
			AnnoBorderShowPreview(grid, 3);
			SaveBorderAnnoGeometry(grid);

			WinHelper.MarkDirty("Annotation rotated");
		}

		/// <summary>
		/// Standard 2D rotation of p about center. Because WPF's y axis points down, a positive
		/// angle turns clockwise on screen. For example, (10, 0) about (0, 0) by 90 gives roughly
		/// (0, 10).
		/// </summary>
		private Point RotatePoint(Point p, Point center, double angleDeg)
		{
			double a = angleDeg * Math.PI / 180.0;
			double cos = Math.Cos(a);
			double sin = Math.Sin(a);

			double dx = p.X - center.X;
			double dy = p.Y - center.Y;

			return new Point(
				center.X + dx * cos - dy * sin,
				center.Y + dx * sin + dy * cos
			);
		}

		/// <summary>
		/// Bakes the rotation into the line's endpoints, rotating them about their midpoint, then
		/// rebuilds the line grid from the updated record and re-selects it.
		/// </summary>
		private void RotateLineAnnotationByCoordinates(Grid grid, DrawingItem item, double deltaAngle)
		{
			if (AnnotationSheet == null)
				return;

			if (!(grid.Tag is string id))
				return;

			Line mainLine = GetMainAnnoLine(grid);
			Point p1;
			Point p2;

			if (mainLine != null)
			{
				// Layout is refreshed so that TranslatePoint returns the grid's current position
				// on the sheet.
				grid.UpdateLayout();
				AnnotationSheet.UpdateLayout();
				p1 = grid.TranslatePoint(new Point(mainLine.X1, mainLine.Y1), AnnotationSheet);
				p2 = grid.TranslatePoint(new Point(mainLine.X2, mainLine.Y2), AnnotationSheet);
			}
			else
			{
				// With no main line to read, the endpoints come from Data[5] and Data[27] as point
				// strings, defaulting to 0, 0.
				var (x1, y1) = ParsePointString(item.Data.ElementAtOrDefault(5), 0, 0);
				var (x2, y2) = ParsePointString(item.Data.ElementAtOrDefault(27), 0, 0);
				p1 = new Point(x1, y1);
				p2 = new Point(x2, y2);
			}

			var center = new Point((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0);

			Point rp1 = RotatePoint(p1, center, deltaAngle);
			Point rp2 = RotatePoint(p2, center, deltaAngle);

			// Endpoints are rounded to whole units. Data[6] is set to "0" because the angle now
			// lives in the coordinates themselves.
			item.Data[5] = $"{Math.Round(rp1.X)}, {Math.Round(rp1.Y)}";
			item.Data[27] = $"{Math.Round(rp2.X)}, {Math.Round(rp2.Y)}";
			item.Data[6] = "0";

			HideLineHandles();
			UpdatePreviewBox(null);

			// The old grid is removed before AddLineAnnoFromItem, and the new grid is then found
			// again by its Tag id.
			if (AnnotationSheet.Children.Contains(grid))
				AnnotationSheet.Children.Remove(grid);

			AddLineAnnoFromItem(item);

			var newGrid = AnnotationSheet.Children.OfType<Grid>()
				.FirstOrDefault(g => g.Tag as string == id);

			if (newGrid != null)
			{
				var newMainLine = GetMainAnnoLine(newGrid);

				currentAnnotationItem = item;
				_selectedLineItemAnno = item;
				_selectedLineGridAnno = newGrid;
				_selectedLineMainAnno = newMainLine;
				_selectedBorderAnno = null;

				if (newMainLine != null)
				{
					RecalcLineAnnoBounds(newGrid, newMainLine);
					HandleLineSelected(newGrid, newMainLine);

					// Showing the handles is deferred to Loaded priority so the rebuilt grid has
					// been laid out before the handle positions are computed.
					Dispatcher.BeginInvoke(new Action(() =>
					{
						var g = newMainLine.Parent as Grid;
						if (g == null)
							return;

						g.UpdateLayout();
						AnnotationSheet.UpdateLayout();

						ShowLineHandles(newMainLine);
						UpdateHandlePositions(newMainLine);
					}), DispatcherPriority.Loaded);
				}
			}

			WinHelper.MarkDirty("Annotation line rotated");
		}

		/// <summary>
		/// Turns on text drawing mode and turns off the other drawing modes, so only one is active.
		/// </summary>
		private void BtnAnnotationText_Click(object sender, RoutedEventArgs e)
		{
			LogAutoCaller();

			_annotationMode = true;
			_annotationTextMode = true;

			_annotationBorderMode = false;
			_annotationCircleMode = false;
			_annotationLineMode = false;

			_selectedBorderAnno = null;
			HideLineHandles();

			// A Transparent background, unlike a null one, makes the sheet receive mouse hits
			// across its whole area.
			AnnotationSheet.Background = System.Windows.Media.Brushes.Transparent;
			AnnotationSheet.IsHitTestVisible = true;
			AnnotationSheet.Cursor = System.Windows.Input.Cursors.Cross;
		}

		/// <summary>
		/// Returns true only while an editable border text box exists and sender is the grid that
		/// directly contains it. Mouse handlers then leave the events to the text box.
		/// </summary>
		private bool IsEditingBorderText(object sender)
		{
			if (editingBorderAnnoTextBox == null || editingBorderAnnoTextBox.IsReadOnly)
				return false;

			var grid = editingBorderAnnoTextBox.Parent as System.Windows.Controls.Grid;
			return grid != null && ReferenceEquals(sender, grid);
		}

		private void BtnAnnotationBorder_Click(object sender, RoutedEventArgs e)
		{
			LogAutoCaller();

			_annotationMode = true;
			_annotationTextMode = false;
			_annotationBorderMode = true;

			_annotationCircleMode = false;
			_annotationLineMode = false;

			_selectedBorderAnno = null;
			HideLineHandles();

			AnnotationSheet.Background = System.Windows.Media.Brushes.Transparent;
			AnnotationSheet.IsHitTestVisible = true;
			AnnotationSheet.Cursor = System.Windows.Input.Cursors.Cross;
		}

		/// <summary>
		/// The guards run first: an open context menu, a paste preview in progress, or active text
		/// editing in this grid all end the handler.
		/// </summary>
		private void AnnoBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			LogAutoCaller();

			if (_isContextMenuShowing)
				return;

			if (isPastePreviewing)
				return;

			if (IsEditingBorderText(sender))
				return;

			// part of group selection with other annotations
			if (sender is Grid gridAll && groupedAnnotations.Contains(gridAll) && (groupedGrids.Count + groupedConnectors.Count + groupedAnnotations.Count) > 1)
			{
				// clear line and border anno
				_selectedBorderAnno = null;
				// A grouped annotation, in a group of more than one member across grids,
				// connectors and annotations, starts a group move instead of selecting on its own.
				_selectedLineItemAnno = null;
				_selectedLineGridAnno = null;
				_selectedLineMainAnno = null;

				// clear other selections
				selectedElement = null;
				selectedConnector = null;
				selectedDataGrid = null;
				UpdatePreviewBox(null);
				StartGroupMove(e.GetPosition(FlowSheet), true);
				e.Handled = true;
				return;
			}

			// not part of group selection, clear selections
			_selectedBorderAnno = null;
			_selectedLineItemAnno = null;
			_selectedLineGridAnno = null;
			_selectedLineMainAnno = null;
			UpdatePreviewBox(null);
			CancelGroupSelection();

			selectedElement = null;
			selectedConnector = null;
			selectedDataGrid = null;

			HideLineHandles();

			if (sender is Grid grid)
			{
				// A double-click on kind rect01, text01 or circ01 opens text editing instead of
				// selecting for a drag.
				if (e.ClickCount == 2)
				{
					string id = grid.Tag as string;
					if (id != null)
					{
						var item = AllItems.FirstOrDefault(i => i.Data[0] == id);
						string type = item?.Data[1] ?? "";

						if (type == "rect01" || type == "text01" || type == "circ01")
						{
							BeginBorderTextEdit(grid);
							e.Handled = true;
							return;
						}
					}
				}

				var posInGrid = e.GetPosition(grid);

				HandleBorderSelected(grid);
				_selectedBorderAnno = grid;

				AnnoBorderShowPreview(grid, 3);

				double left = Canvas.GetLeft(grid);
				double top = Canvas.GetTop(grid);
				var posInSheet = e.GetPosition(AnnotationSheet);
				// The offset is the pointer position minus the grid's canvas left and top.
				// MouseMove subtracts it again so the grid keeps its grip point under the pointer.
				borderAnnoMouseOffset = new Point(posInSheet.X - left, posInSheet.Y - top);

				grid.Focus();
				// Capturing the mouse keeps MouseMove events flowing to this grid even when the
				// pointer leaves it. MouseMove requires this capture.
				grid.CaptureMouse();

				if (e.ClickCount == 1)
				{
					// Only single clicks are marked handled. Other click counts fall through to
					// other handlers.
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Drags the selected border annotation while the left button is held and the mouse is
		/// captured. Group moves, an open menu and text editing suppress it.
		/// </summary>
		private void AnnoBorder_MouseMove(object sender, MouseEventArgs e)
		{
			// if setting group move
			if (isGroupMoving)
				return;

			if (_isContextMenuShowing)
				return;

			if (IsEditingBorderText(sender))
				return;

			if (sender is Grid hoverGrid)
			{
				if (_selectedBorderAnno == null)
				{
					var pos = e.GetPosition(hoverGrid);
				}
			}

			// All four conditions must hold: a selection exists, the event comes from it, it has
			// capture, and the left button is down.
			if (_selectedBorderAnno != null &&
				sender == _selectedBorderAnno &&
				_selectedBorderAnno.IsMouseCaptured &&
				e.LeftButton == MouseButtonState.Pressed)
			{
				var pos = e.GetPosition(AnnotationSheet);
				// For example, a pointer at 135, 80 with offset 15, 20 places the grid at 120, 60.
				double newLeft = pos.X - borderAnnoMouseOffset.X;
				double newTop = pos.Y - borderAnnoMouseOffset.Y;

				// Holding either Shift key, or having SnapEnabled set, passes both coordinates
				// through Snap with step 20.
				if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || SnapEnabled)
				{
					newLeft = Snap(newLeft, 20);
					newTop = Snap(newTop, 20);
				}

				Canvas.SetLeft(_selectedBorderAnno, newLeft);
				Canvas.SetTop(_selectedBorderAnno, newTop);

				// The position is clamped after being set, so the stored left and top can change
				// again before the preview is redrawn.
				ClampAnnotationInsideFlowSheet(_selectedBorderAnno);
				AnnoBorderShowPreview(_selectedBorderAnno, 3);
			}
		}
	}
}
