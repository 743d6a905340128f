/*
 * Appends one detail page per vertical drum item and per column item to a report FlowDocument.
 * Both methods pick items from AllItems by the prefix of Data[1]. For each item they add a bold
 * heading that starts a new page, then one Grid wrapped in a BlockUIContainer. The grid's left
 * cell shows a nested FlowDocument holding a matrix table and any inlet or outlet condition
 * tables, its right cell shows a captured 3D bitmap or a placeholder, and a note box spans a
 * second row. The cancellation token is checked and progress is reported before each item, so a
 * cancel stops between pages.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using BrushConverter = System.Windows.Media.BrushConverter;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Formatting = System.Xml.Formatting;
using Grid = System.Windows.Controls.Grid;
using IDataObject = System.Windows.IDataObject;
using Image = System.Windows.Controls.Image;
using ImageConverter = System.Drawing.ImageConverter;
using Label = System.Windows.Controls.Label;
using LineCap = System.Windows.Media.PenLineCap;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using V3 = SharpDX.Vector3;

namespace OBLELIX
{
	public partial class reportWindow : Window
	{
		#region 05-Detailed Report Section

		/// <summary>
		/// Builds one page per item whose Data has more than two entries and whose Data[1] starts
		/// with "vdru". Data[2] supplies the heading name and Data[0] chooses the matrix column.
		/// </summary>
		private void AddVdruDetailPage(FlowDocument doc, AppProgressTracker prog)
		{
			// The Count > 2 test keeps the reads of indexes 0 to 2 below in range; items with
			// shorter Data are skipped, not reported.
			var vdruItems = AllItems.Where(i => i.Data.Count > 2 && i.Data[1].StartsWith("vdru")).ToList();
			// Done counts only finished items, so the progress text for the first of three drums
			// reads "(0/3)".
			int Total = vdruItems.Count; int Done = 0;
			foreach (var item in vdruItems)
			{
				string drumName = item.Data[2];
				// Cancellation is checked once per item, before anything for that item is added.
				// Pages already appended stay in doc, and the exception ends the loop.
				if (_buildCts?.IsCancellationRequested == true) { throw new OperationCanceledException(); }

				prog.ReportTask($"Capturing Vertical Drum 3D preview... ({Done}/{Total})");
				prog.StepTask($"Generating Vertical Drum Detail: {drumName}");

				// BreakPageBefore puts every drum on its own page, even the first one.
				var drumPara = new Paragraph(new Run($"Drum Name : {drumName}"))
				{
					FontSize = 12,
					FontFamily = new FontFamily("Arial"),
					FontWeight = FontWeights.Bold,
					Margin = new Thickness(0, 0, 0, MmToDip(3)),
					BreakPageBefore = true
				};
				doc.Blocks.Add(drumPara);

				// The usable width is A4Width less 10 mm. After the 2 mm gap is taken off, the
				// left area gets 50% of the rest and the viewer 49%. For a remainder of 700 DIP
				// that gives 350 and 343, so 7 DIP stay unused and the three grid columns fit
				// inside totalWidthDip.
				double totalWidthDip = A4Width - MmToDip(10);
				double page2ViewerHeight = MmToDip(200);
				double page2Gap = MmToDip(2);
				double page2LeftAreaWidth = (totalWidthDip - page2Gap) * .5;
				double page2ViewerWidth = (totalWidthDip - page2Gap) * .49;

				List<string> vdruColumnsToShow;
				// The matrix shows a single column, the one named by Data[0] when the view model
				// has it, otherwise the first one. It shows no column when ColumnNames is empty.
				if (vdruR1VM.ColumnNames.Contains(item.Data[0]))
				{
					vdruColumnsToShow = new List<string> { item.Data[0] };
				}
				else
				{
					vdruColumnsToShow = vdruR1VM.ColumnNames.Take(1).ToList();
				}

				// These are fixed DIP widths for the label, unit and item columns of the matrix
				// table, independent of the page width computed above.
				double layoutPageFirstColW = 220;
				double layoutPageW = 60;
				double layoutPageRotW = 90;
				var vdruTable = MakeMatrixTable(vdruR1VM, vdruColumnsToShow, labelW: layoutPageFirstColW, unitW: layoutPageW, itemW: layoutPageRotW);
				vdruTable.Margin = new Thickness(0);

				var inletRows = new ObservableCollection<NozzleConditionRow>();
				var outletRows = new ObservableCollection<NozzleConditionRow>();
				// The collections come back through out parameters, so ConditionGridsAddRows must
				// run after ConditionGridsInitial to fill the instances it produced.
				ConditionGridsInitial(out inletRows, out outletRows);
				ConditionGridsAddRows(item, inletRows, outletRows);
				// A zero PagePadding and an infinite ColumnWidth keep the nested tables in one
				// column flush with the viewer's edges, instead of the FlowDocument default of
				// padded multi-column layout.
				FlowDocument combinedViewerDoc = new FlowDocument
				{
					PagePadding = new Thickness(0),
					ColumnWidth = double.PositiveInfinity,
					Background = Brushes.Transparent
				};
				combinedViewerDoc.Blocks.Add(vdruTable);
				// A condition table is added only when it has rows. The empty zero-margin
				// paragraph before it separates it from the block above.
				if (inletRows.Count > 0)
				{
					combinedViewerDoc.Blocks.Add(new Paragraph(new Run("")) { Margin = new Thickness(0, MmToDip(0), 0, 0) });
					Section inletSec = MakeNozzleConditionTable("Inlet Conditions", inletRows, page2LeftAreaWidth);
					combinedViewerDoc.Blocks.Add(inletSec);
				}
				if (outletRows.Count > 0)
				{
					combinedViewerDoc.Blocks.Add(new Paragraph(new Run("")) { Margin = new Thickness(0, MmToDip(0), 0, 0) });
					Section outletSec = MakeNozzleConditionTable("Outlet Conditions", outletRows, page2LeftAreaWidth);
					combinedViewerDoc.Blocks.Add(outletSec);
				}

				// The nested document is hosted in a viewer because a Grid cell takes UIElements,
				// not Blocks. With hidden scroll bars and hit testing off, it renders as a static
				// table in the report.
				FlowDocumentScrollViewer combinedTableViewer = new FlowDocumentScrollViewer
				{
					Document = combinedViewerDoc,
					VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
					HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
					IsHitTestVisible = false,
					Width = page2LeftAreaWidth,
					Background = Brushes.Transparent,
					Margin = new Thickness(0),
					Padding = new Thickness(0),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Top
				};
				// A NaN height lets the viewer size itself to the nested tables, so the Auto row
				// grows with them.
				combinedTableViewer.Height = double.NaN;

				// ── 3D Viewport ──
				var (vdruVpW, vdruVpH) = GetReport3DCaptureSize(page2ViewerWidth, page2ViewerHeight, 2, 1000);
				// The capture's pixel size comes from the viewer's DIP size. The image is drawn at
				// DIP size with Uniform stretch, so the bitmap keeps its aspect ratio whatever
				// pixel size is returned.
				int vdruViewportW = vdruVpW;
				int vdruViewportH = vdruVpH;
				// A null bitmap selects the placeholder branch below.
				var drum3dBitmap = Capture3D_Offscreen_Blocking(item, vdruViewportW, vdruViewportH, "South");

				UIElement vdru3dElement;
				// Both branches use the same outer width and 200 mm height, so the grid's layout
				// is the same whether or not the capture succeeded.
				if (drum3dBitmap != null)
				{
					var drumImage = new Image
					{
						Source = drum3dBitmap,
						Width = page2ViewerWidth,
						Height = MmToDip(200),
						Stretch = Stretch.Uniform,
						SnapsToDevicePixels = true
					};
					var drumBorder = new Border
					{
						Width = page2ViewerWidth, Height = MmToDip(200),
						BorderBrush = Brushes.Gray, BorderThickness = new Thickness(.5),
						Padding = new Thickness(0), Margin = new Thickness(0),
						Child = drumImage
					};
					vdru3dElement = drumBorder;
				}
				else
				{
					var placeholder = new Border
					{
						Width = page2ViewerWidth, Height = MmToDip(200),
						BorderBrush = Brushes.Gray, BorderThickness = new Thickness(.5),
						Padding = new Thickness(4), Margin = new Thickness(0),
						Child = new TextBlock
						{
							Text = "3D Preview capture failed. Please try again.",
							FontFamily = new FontFamily("Arial"), FontSize = 9, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap
						}
					};
					vdru3dElement = placeholder;
				}

				// The note body is Data[202] only when Data has at least 203 entries. Otherwise,
				// or when that entry is null, the box shows just the "Note" line.
				string noteCellText = "Note\n" + ((item.Data.Count > 202) ? item.Data[202] ?? "" : "");
				// The box is 99% of the total width and a fixed 60 mm tall, so its height does not
				// change with the length of the note.
				Border noteBox = new Border
				{
					Width = totalWidthDip * 0.99, Height = MmToDip(60),
					BorderBrush = Brushes.Gray, BorderThickness = new Thickness(.5),
					Padding = new Thickness(5), Margin = new Thickness(0, MmToDip(2), 0, 0),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Top,
					Child = new TextBlock { Text = noteCellText, FontFamily = new FontFamily("Arial"), FontSize = 10, TextWrapping = TextWrapping.Wrap }
				};

				// The grid has two Auto rows over three columns: left area, gap and viewer. Row 0
				// takes the height of the taller of the tables viewer and the 200 mm preview.
				Grid page2Grid = new Grid
				{
					Width = totalWidthDip,
					Margin = new Thickness(0),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left
				};
			page2Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			page2Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			page2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(page2LeftAreaWidth) });
			page2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(page2Gap) });
			page2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(page2ViewerWidth) });

				Grid.SetRow(combinedTableViewer, 0);
				Grid.SetColumn(combinedTableViewer, 0);
				page2Grid.Children.Add(combinedTableViewer);

				Grid.SetRow(vdru3dElement, 0);
				Grid.SetColumn(vdru3dElement, 2);
				page2Grid.Children.Add(vdru3dElement);

				// The note starts in column 0 and spans all three columns, so it sits below both
				// the tables and the preview.
				Grid.SetRow(noteBox, 1);
				Grid.SetColumn(noteBox, 0);
				Grid.SetColumnSpan(noteBox, 3);
				page2Grid.Children.Add(noteBox);

				// BlockUIContainer turns the whole grid into one block of the main document,
				// placed directly after the heading paragraph.
				var page2Ui = new BlockUIContainer(page2Grid) { Margin = new Thickness(0) };
				doc.Blocks.Add(page2Ui);

				// The count is bumped only after the page is appended, so the next item's progress
				// text includes this one.
				Done++;
			}
		}

		/// <summary>
		/// Builds column pages the same way as the drum pages above. It differs only in the "colu"
		/// prefix of Data[1], coluR1VM as the matrix source and the heading text.
		/// </summary>
		private void AddColuDetailPage(FlowDocument doc, AppProgressTracker prog)
		{
			// As with drums, items whose Data has three or fewer entries are left out.
			var coluItems = AllItems.Where(i => i.Data.Count > 2 && i.Data[1].StartsWith("colu")).ToList();
			int Total = coluItems.Count; int Done = 0;
			foreach (var item in coluItems)
			{
				string colName = item.Data[2];
				// A cancel request raises the exception before this column's heading is added, so
				// no half-built page is left in doc.
				if (_buildCts?.IsCancellationRequested == true) { throw new OperationCanceledException(); }

				prog.ReportTask($"Capturing Column 3D preview... ({Done}/{Total})");
				prog.StepTask($"Generating Column Detail: {colName}");

				System.Windows.Documents.Paragraph colNamePara = new Paragraph(new Run($"Column Name : {colName}"))
				{
					FontSize = 12, FontFamily = new FontFamily("Arial"), FontWeight = FontWeights.Bold,
					Margin = new Thickness(0, 0, 0, MmToDip(3)),
					BreakPageBefore = true
				};
				doc.Blocks.Add(colNamePara);

				// The layout sizes here match the drum page, so both page kinds line up when
				// printed together.
				double totalWidthDip = A4Width - MmToDip(10);
				double page2ViewerHeight = MmToDip(200);
				double page2Gap = MmToDip(2);
				double page2LeftAreaWidth = (totalWidthDip - page2Gap) * .5;
				double page2ViewerWidth = (totalWidthDip - page2Gap) * .49;

				List<string> page2ColsToShow;
				// Only one property column is shown, the one matching the column's id if present,
				// otherwise the first. It is empty when there are no columns.
				if (coluR1VM.ColumnNames.Contains(item.Data[0]))
				{ page2ColsToShow = new List<string> { item.Data[0] }; }
				else { page2ColsToShow = coluR1VM.ColumnNames.Take(1).ToList(); }

				double layoutPage2FirstColW = 220;
				double layoutPage2W = 60;
				double layoutPage2RotW = 90;
				Section page2Table = MakeMatrixTable(coluR1VM, page2ColsToShow, labelW: layoutPage2FirstColW, unitW: layoutPage2W, itemW: layoutPage2RotW);
				page2Table.Margin = new Thickness(0);

				var inletRows = new ObservableCollection<NozzleConditionRow>();
				var outletRows = new ObservableCollection<NozzleConditionRow>();
				// ConditionGridsInitial replaces both collections before ConditionGridsAddRows
				// fills them from this item.
				ConditionGridsInitial(out inletRows, out outletRows);
				ConditionGridsAddRows(item, inletRows, outletRows);
				FlowDocument combinedViewerDoc = new FlowDocument
				{
					PagePadding = new Thickness(0),
					ColumnWidth = double.PositiveInfinity,
					Background = Brushes.Transparent
				};
				combinedViewerDoc.Blocks.Add(page2Table);
				// A condition table is added only when it has rows, so a column with no inlet or
				// outlet rows shows just the matrix table.
				if (inletRows.Count > 0)
				{
					combinedViewerDoc.Blocks.Add(new Paragraph(new Run("")) { Margin = new Thickness(0, MmToDip(0), 0, 0) });
					Section inletSec = MakeNozzleConditionTable("Inlet Conditions", inletRows, page2LeftAreaWidth);
					combinedViewerDoc.Blocks.Add(inletSec);
				}
				if (outletRows.Count > 0)
				{
					combinedViewerDoc.Blocks.Add(new Paragraph(new Run("")) { Margin = new Thickness(0, MmToDip(0), 0, 0) });
					Section outletSec = MakeNozzleConditionTable("Outlet Conditions", outletRows, page2LeftAreaWidth);
					combinedViewerDoc.Blocks.Add(outletSec);
				}

				FlowDocumentScrollViewer combinedTableViewer = new FlowDocumentScrollViewer
				{
					Document = combinedViewerDoc,
					VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
					HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
					IsHitTestVisible = false,
					Width = page2LeftAreaWidth,
					Background = Brushes.Transparent,
					Margin = new Thickness(0),
					Padding = new Thickness(0),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Top
				};
				combinedTableViewer.Height = double.NaN;

				// ── 3D Viewport ──
				var (colVpW, colVpH) = GetReport3DCaptureSize(page2ViewerWidth, page2ViewerHeight, 2, 1000);
				int page2ViewportW = colVpW;
				int page2ViewportH = colVpH;
				var drum3dBitmap = Capture3D_Offscreen_Blocking(item, page2ViewportW, page2ViewportH, "South");

				UIElement page2Vdru3dElement;
				// A failed capture shows the gray text placeholder at the same size, keeping the
				// page layout fixed.
				if (drum3dBitmap != null)
				{
					var drumImage = new Image
					{
						Source = drum3dBitmap,
						Width = page2ViewerWidth, Height = MmToDip(200),
						Stretch = Stretch.Uniform,
						SnapsToDevicePixels = true
					};
					var drumBorder = new Border
					{
						Width = page2ViewerWidth, Height = MmToDip(200),
						BorderBrush = Brushes.Gray, BorderThickness = new Thickness(.5),
						Padding = new Thickness(0), Margin = new Thickness(0),
						Child = drumImage
					};
					page2Vdru3dElement = drumBorder;
				}
				else
				{
					var placeholder = new Border
					{
						Width = page2ViewerWidth, Height = MmToDip(200),
						BorderBrush = Brushes.Gray, BorderThickness = new Thickness(.5),
						Padding = new Thickness(4), Margin = new Thickness(0),
						Child = new TextBlock
						{
							Text = "3D Preview capture failed. Please try again.",
							FontFamily = new FontFamily("Arial"), FontSize = 9, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap
						}
					};
					page2Vdru3dElement = placeholder;
				}

				// Data[202] is read only when Data has more than 202 entries; a missing or null
				// entry leaves the note with just its heading line.
				string noteText = "Note\n" + ((item.Data.Count > 202) ? item.Data[202] ?? "" : "");
				Border noteBox = new Border
				{
					Width = totalWidthDip * 0.99, Height = MmToDip(60),
					BorderBrush = Brushes.Gray, BorderThickness = new Thickness(.5),
					Padding = new Thickness(5), Margin = new Thickness(0, MmToDip(2), 0, 0),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Top,
					Child = new TextBlock { Text = noteText, FontFamily = new FontFamily("Arial"), FontSize = 10, TextWrapping = TextWrapping.Wrap }
				};

				Grid page2Grid = new Grid
				{
					Width = totalWidthDip,
					Margin = new Thickness(0),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left
				};
				// These are the same two Auto rows and three fixed columns as in the drum page
				// grid.
				page2Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				page2Grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				page2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(page2LeftAreaWidth) });
				page2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(page2Gap) });
				page2Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(page2ViewerWidth) });

				Grid.SetRow(combinedTableViewer, 0);
				Grid.SetColumn(combinedTableViewer, 0);
				page2Grid.Children.Add(combinedTableViewer);

				Grid.SetRow(page2Vdru3dElement, 0);
				Grid.SetColumn(page2Vdru3dElement, 2);
				page2Grid.Children.Add(page2Vdru3dElement);

				// The note spans all three columns in the second row, below the tables and the
				// preview.
				Grid.SetRow(noteBox, 1);
				Grid.SetColumn(noteBox, 0);
				Grid.SetColumnSpan(noteBox, 3);
				page2Grid.Children.Add(noteBox);

				var page2Ui = new BlockUIContainer(page2Grid) { Margin = new Thickness(0) };
				doc.Blocks.Add(page2Ui);

				// Done feeds the "(Done/Total)" counter in the next item's progress text.
				Done++;
			}
		}
		#endregion
	}
}
