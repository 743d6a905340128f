/*
 * Drives a pump item's editor from the item's string Data slots. It locks or unlocks the pressure
 * and efficiency text boxes, enables the Head and Curve check boxes from selection values, and
 * writes edited curve rows back into Data. CheckPumpErrors writes a comma-joined code list into
 * Data[1091]. ShowPumpErrorUI and ApplyPumpState read that list back and look each code up in
 * AppSettings.ErrorMessages, whose values are comma-separated fields: message, background,
 * foreground, a value copied into Data[122], and status text. A parallel path shows 3D error codes
 * read from Data[439] or Data[533] through AppSettings.ErrorMessages3D. The rest reuses a single
 * design window, lists connected stream items, and pans the curve plot's axes from two scroll
 * bars, skipping work while _updatingFromAxis is set.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX.Direct3D11;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using static OBLELIX.MainWindow;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace OBLELIX
{
    public partial class pumpWindow : Window
    {
        /// <summary>
        /// Recomputes the read-only state of the inlet, outlet, pressure-drop and efficiency boxes
        /// and the enabled state of the Head and Curve check boxes from Data[1096], Data[1097],
        /// Data[1100] and Data[1109]. The steps run in order and later steps override earlier ones,
        /// so the order matters. Any box that no step touches keeps the state it already had.
        /// </summary>
        private void TextBoxLockState()
        {
            // Locking disables the box as well as making it read-only, so it also stops receiving
            // focus, and it swaps to the read-only style resource.
            void Lock(TextBox tb)
            {
                tb.IsReadOnly = true;
                tb.IsEnabled = false;
                tb.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

            // Reverses Lock exactly. FindResource throws if either style key cannot be resolved
            // from this window.
            void Unlock(TextBox tb)
            {
                tb.IsReadOnly = false;
                tb.IsEnabled = true;
                tb.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            // Default
            string val1096 = currentItem.Data[1096];
            string val1097 = currentItem.Data[1097];

            // Both values must be "<empty>" for this reset. Any other value that matches no case
            // below leaves the three boxes as they were.
            if (val1096 == "<empty>" && val1097 == "<empty>")
            {
                Unlock(InletPressureBox);
                Unlock(OutletPressureBox);
                Unlock(PressureDropBox);
            }

            // FlowPressSpceified
            switch (val1096)
            {
                // The Data[1096] switch runs first, and the Data[1097] switch below can overwrite
                // its result. For example, LOCK_IN here followed by LOCK_PD there ends with only
                // the pressure-drop box locked.
                case "LOCK_IN":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;

                case "LOCK_OUT":
                    Lock(OutletPressureBox);
                    Unlock(InletPressureBox);
                    Unlock(PressureDropBox);
                    break;

                case "LOCK_PD":
                    Lock(PressureDropBox);
                    Unlock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    break;
            }

            // Head Specified
            switch (val1097)
            {
                // Every case sets all three boxes explicitly, so a matching Data[1097] value fully
                // replaces whatever the Data[1096] switch decided.
                case "LOCK_ALL":
                    Lock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;

                case "LOCK_OUT_PD":
                    Unlock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;

                case "LOCK_PD":
                    Unlock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;

                case "LOCK_IN_OUT":
                    Lock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;

                case "LOCK_IN":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;

                case "LOCK_OUT":
                    Unlock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;

                case "LOCK_IN_PD":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
            }


            // Specified By  : Head    or    Curve
            if (currentItem.Data[1109] == "Head" || currentItem.Data[1109] == "Curve")
            {
                // Runs after both switches, so Head or Curve in Data[1109] locks the pressure-drop
                // box even when a switch case unlocked it.
                Lock(PressureDropBox);
            }

            // --------------- Why are HeadCheckBox and CurveCheckBox separate? ------------------
            // When SpecifiedPress is PRESSDROP or PRESSDROP_ENTERED, only one of HeadCheckBox
            // and CurveCheckBox can be selected

            // If powerSpecBy is neither Head nor Curve,
            //  and the performance specification option is PRESSDROP or PRESSDROP_ENTERED,
            //  both HeadCheckBox and CurveCheckBox must be automatically turned off
            if (currentItem.Data[1109] != "Head" && currentItem.Data[1109] != "Curve")
            {
                // Only the mode with neither Head nor Curve disables both boxes here. The Head and
                // Curve modes are handled by the two blocks below.
                if (currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED")
                {
                    HeadCheckBox.IsEnabled = false;
                    CurveCheckBox.IsEnabled = false;
                }
            }

            // PressDrop or PressDrop_Entered + Head 
            //  ->     Head On   /    Curve Off
            if (currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED")
            {
                if (currentItem.Data[1109] == "Head")
                {
                    HeadCheckBox.IsEnabled = true;
                    CurveCheckBox.IsEnabled = false;
                }
            }

            // PressDrop or PressDrop_Entered + Curve 
            //  ->     Head Off   /    Curve On
            if (currentItem.Data[1100] == "PRESSDROP" || currentItem.Data[1100] == "PRESSDROP_ENTERED")
            {
                if (currentItem.Data[1109] == "Curve")
                {
                    HeadCheckBox.IsEnabled = false;
                    CurveCheckBox.IsEnabled = true;
                }
            }


            // !PressDrop && !PressDrop_Entered + !Head && !Curve  
            // ->      Head On   /    Curve On
            if ((currentItem.Data[1100] != "PRESSDROP") &&
                (currentItem.Data[1100] != "PRESSDROP_ENTERED") &&
                (currentItem.Data[1109] != "Head") &&
                (currentItem.Data[1109] != "Curve"))
            {
                // No block changes the check boxes when Data[1100] is not a PRESSDROP value but
                // Data[1109] is Head or Curve. In that case they keep their previous enabled
                // state.
                HeadCheckBox.IsEnabled = true;
                CurveCheckBox.IsEnabled = true;
            }


            // When powercurvefit is in use,
            // the efficiency is taken from the curve data,
            // so the efficiency value must be locked.
            if (currentItem.Data[1109] == "Curve")
            {
                Lock(EfficiencyBox);
            }
            else
            {
                Unlock(EfficiencyBox);
            }
        }

        /// <summary>
        /// Copies the ten curve grid rows into Data, with flow in 1210+i, head in 1220+i and
        /// efficiency in 1230+i. For example, row 4 (i = 3) writes 1213, 1223 and 1233. Each field
        /// is validated on its own: a non-number shows a warning and reverts to the stored value,
        /// and a blank becomes "&lt;empty&gt;".
        /// </summary>
        private void SaveCurveRowsToData()
        {
            // Blank and "<empty>" count as valid so that empty cells pass. double.TryParse uses
            // the current culture's number format.
            bool IsValid(string value) =>
                string.IsNullOrWhiteSpace(value) || value == "<empty>" || double.TryParse(value, out _);

            bool IsEmpty(string value) =>
                string.IsNullOrWhiteSpace(value) || value == "<empty>";

            for (int i = 0; i < 10; i++)
            {
                var row = viewModel.CurveRows[i];
                // A null row is skipped, so its three Data slots keep their old values.
                if (row is null) continue;

                // Replace invalid input with previous value
                var prevFlow = currentItem.Data[1210 + i] ?? "<empty>";
                var prevHead = currentItem.Data[1220 + i] ?? "<empty>";
                var prevEff = currentItem.Data[1230 + i] ?? "<empty>";

                // Each invalid field shows its own message box, so a row with three bad cells
                // raises three warnings in sequence.
                if (!IsValid(row.Flowrate))
                {
                    MessageBox.Show($"Flow in Curve (Row {i + 1}) must be a number.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    row.Flowrate = prevFlow;
                }
                else if (IsEmpty(row.Flowrate)) row.Flowrate = "<empty>";

                if (!IsValid(row.Head))
                {
                    MessageBox.Show($"Head in Curve (Row {i + 1}) must be a number.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    row.Head = prevHead;
                }
                else if (IsEmpty(row.Head)) row.Head = "<empty>";

                if (!IsValid(row.Efficiency))
                {
                    MessageBox.Show($"Efficiency in Curve (Row {i + 1}) must be a number.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    row.Efficiency = prevEff;
                }
                else if (IsEmpty(row.Efficiency)) row.Efficiency = "<empty>";

                // Save
                currentItem.Data[1210 + i] = row.Flowrate;
                currentItem.Data[1220 + i] = row.Head;
                currentItem.Data[1230 + i] = row.Efficiency;
            }
        }





        /// <summary>
        /// Rebuilds the item's error-code list in Data[1091] and then applies the resulting state.
        /// The method is static so it can run on any item, not only the one open in this window.
        /// </summary>
        public static void CheckPumpErrors(DrawingItem item)
        {
            if (item == null) return;

            // Expand data length to 1201 if shorter
            while (item.Data.Count <= 1200)
            {
                // Pads Data until it has at least 1201 entries so that the fixed indices read
                // below, up to 1200, exist.
                item.Data.Add("");
            }
            // Clears the previous result before new codes are gathered.
            item.Data[1091] = "";


            // The directions list holds the lower-cased first letter of each non-empty entry in
            // Data[3] to Data[22], kept only when it is 'i' or 'o'. For example, "iS1" and "oS2"
            // give ['i','o'] and pass, but "iS1" and "iS2" give ['i','i'] and add pumpN101. The
            // pumpE111 check examines the eight slots Data[1193] to Data[1200], and only when
            // Data[1109] is Curve.
            List<string> Errors = new List<string>();

            // The flow direction must be the same throughout the entire process.
            var directions = Enumerable.Range(3, 20) // Data[3]~[22]
                .Select(i => item.Data[i])
                .Where(s => !IsEmptyInput(s))
                .Select(s => s.Trim())
                .Select(s => s.Length == 0 ? '\0' : char.ToLowerInvariant(s[0]))
                .Where(c => c == 'i' || c == 'o')  // Only if it starts with "i" or "o"
                .ToList();


            // Pump101 - Both Flow In and Out with no flow obtained
            // There must be either a flow in or a flow out.

            // Either of them
            if (directions.Count == 0 || directions.All(c => c == 'i') || directions.All(c => c == 'o'))
                Errors.Add($"pumpN101");

            // Pump102 - Pressure Drop cannot be obtained
            if (!IsEmptyInput(item.Data[1090]))
                Errors.Add($"pump{item.Data[1090]}");

            // Pump103 - Curve was not obtained
            if (IsEmptyInput(item.Data[1095]))
                Errors.Add($"pumpE101");

            // Pump111 - Curve mode with a curve coefficient that is not a number
            if (Enumerable.Range(1193, 8).Any(i => !IsEmptyOrNullOrNumeric(item.Data[i])) && item.Data[1109] == "Curve")
                Errors.Add($"pumpE111");

            // Pump999-m - Returns if there are no errors.
            if (Errors.Count == 0)
                Errors.Add($"pumpR101");

            // Codes keep the order they were added, and that order matters because the first code
            // alone sets the status colors and Data[122]. When no check fires, pumpR101 is added,
            // so this method never leaves Data[1091] empty.
            item.Data[1091] = string.Join(",", Errors);

            ApplyPumpState(item);
        }


        /// <summary>
        /// Renders the codes in Data[1091] into the status block and the description box. It does
        /// nothing when the item is not the one this window is editing.
        /// </summary>
        public void ShowPumpErrorUI(DrawingItem item)
        {
            if (currentItem != item)
            {
                return;
            }

            var errorCodes = item.Data[1091]
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // With no codes the status shows a translucent green "Unknown Status". The following
            // ApplyPumpState call then returns at its own empty-code check without redrawing.
            if (errorCodes.Length == 0)
            {
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
                ApplyPumpState(item);
                return;
            }

            var displayMessages = new List<string>();

            // These defaults remain when the first code is not in ErrorMessages, has fewer than
            // three fields, or has colors that fail to parse: translucent red, black text and a
            // null status text.
            string? statusText = null;
            Brush? statusBg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
            Brush? statusFg = Brushes.Black;

            // Codes missing from ErrorMessages, or whose value has fewer than three comma fields,
            // are skipped without a bullet. Because values are split on every comma, the message
            // text itself cannot contain a comma.
            foreach (var code in errorCodes)
            {
                if (AppSettings.ErrorMessages.TryGetValue(code, out var message))
                {
                    var parts = message.Split(',');
                    if (parts.Length >= 3)
                    {
                        displayMessages.Add("• " + parts[0].Trim());

                        // Only the first code, or a later repeat of the same string, sets the
                        // colors and the status text.
                        if (code == errorCodes[0])
                        {
                            try
                            {
                                // BrushConverter accepts color names or hex strings. If the
                                // foreground fails after the background succeeds, the parsed
                                // background is kept and the failure is swallowed.
                                statusBg = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                statusFg = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                // A value with four fields, or fewer, leaves statusText null, so
                                // the status block ends up with no text.
                                statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
                            }
                            catch { }
                        }
                    }
                }
            }

            ErrorDescriptionBox.Text = string.Join("\n", displayMessages);
            StatusTextBlock.Text = statusText;
            StatusTextBlock.Background = statusBg;
            StatusTextBlock.Foreground = statusFg;

            ApplyPumpState(item);
        }


        /// <summary>
        /// Same rendering scheme as ShowPumpErrorUI, but it drives the 3D status controls. The item
        /// type prefix in Data[0] picks the source slot: SHP uses Data[439] and CON uses Data[533].
        /// Any other prefix returns and leaves the 3D status untouched.
        /// </summary>
        public void ShowPumpRenderingErrorUI(DrawingItem item)
        {
            string rawType = item?.Data?[0] ?? "";

            string errorField = "";

            if (rawType.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                // The count checks guard against short Data lists, and a null slot is treated as
                // an empty string.
                errorField = item.Data.Count > 439 ? (item.Data[439] ?? "") : "";
            }
            else if (rawType.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                errorField = item.Data.Count > 533 ? (item.Data[533] ?? "") : "";
            }
            else
            {
                return;
            }

            // "<empty>" is treated the same as blank, which gives the green "Unknown Status"
            // display.
            var errorCodes = string.IsNullOrWhiteSpace(errorField) || errorField == "<empty>"
                ? Array.Empty<string>()
                : errorField.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (errorCodes.Length == 0)
            {
                Status3DTextBlock.Text = "Unknown Status";
                Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                Status3DTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescription3DBox.Text = "";
                return;
            }

            var displayMessages = new List<string>();
            string? statusText = null;
            Brush? statusBg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
            Brush? statusFg = Brushes.Black;

            foreach (var code in errorCodes)
            {
                if (AppSettings.ErrorMessages3D.TryGetValue(code, out var message))
                {
                    var parts = message.Split(',');
                    if (parts.Length >= 3)
                    {
                        string line = "• " + parts[0].Trim();

                        // For SHP items, a code ending in W101 also lists the tags of colliding
                        // items under its bullet. Nothing is added when there are no tags.
                        if (rawType.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                            code.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                        {
                            List<string> crashTags = GetShapeAabbCrashItemTags(item);

                            if (crashTags.Count > 0)
                            {
                                line += "\n  → Collision item : " + string.Join(", ", crashTags);
                            }
                        }

                        displayMessages.Add(line);

                        // As in the 2D path, only the first code's entry sets the 3D colors and
                        // the status text.
                        if (code == errorCodes[0])
                        {
                            try
                            {
                                statusBg = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                statusFg = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
                            }
                            catch { }
                        }
                    }
                }
            }

            ErrorDescription3DBox.Text = string.Join("\n", displayMessages);
            Status3DTextBlock.Text = statusText;
            Status3DTextBlock.Background = statusBg;
            Status3DTextBlock.Foreground = statusFg;
        }

        /// <summary>
        /// Reads collision item tags from Data[441] as a JSON string array. If parsing throws, it
        /// falls back to comma-separated text. Both paths drop blanks, remove case-insensitive
        /// duplicates and sort.
        /// </summary>
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 441)
                return new List<string>();

            string raw = item.Data[441] ?? "";

            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
                return new List<string>();

            try
            {
                // A literal JSON null deserializes to null and yields an empty list. Non-array
                // JSON, such as a number, throws and takes the comma path instead.
                List<string>? tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);

                return tags?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList() ?? new List<string>();
            }
            catch
            {
                // Fallback example: "B, a, A" gives a sorted list of two tags, because "a" and "A"
                // collapse into one. Unlike the JSON path, this path trims each entry.
                return raw
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        /// <summary>
        /// Uses the first code in Data[1091] to set Data[122], then asks the main window to redraw
        /// the item's shape by its name in Data[2]. CheckPumpErrors calls it after every rebuild,
        /// and both Show methods call it after rendering.
        /// </summary>
        public static void ApplyPumpState(DrawingItem item)
        {
            if (item == null) return;

            var errorCodes = item.Data[1091]
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (errorCodes.Length == 0) return;

            if (AppSettings.ErrorMessages.TryGetValue(errorCodes[0], out var message))
            {
                var parts = message.Split(',');
                if (parts.Length >= 4)
                {
                    // Only an ErrorMessages entry with at least four comma fields changes
                    // Data[122]. Otherwise the previous value stays, but the redraw below still
                    // happens.
                    item.Data[122] = parts[3].Trim();
                }
            }

            // When the application's main window is not a MainWindow, the redraw is skipped.
            var mainWin = Application.Current.MainWindow as MainWindow;
            mainWin?.DrawShapeByName(item.Data[2]);
        }







        /// <summary>
        /// Keeps a single design-basis window. An open one is switched to the pump tab, restored if
        /// minimized and brought to the front. Otherwise a new one is created.
        /// </summary>
        private void DesignBasisSets_Click(object sender, RoutedEventArgs e)
        {
            designSetWindow existingWin = Application.Current.Windows
                .OfType<designSetWindow>()
                .FirstOrDefault();

            if (existingWin != null)
            {
                existingWin.SelectPumpDesignTab();

                if (existingWin.WindowState == WindowState.Minimized)
                    existingWin.WindowState = WindowState.Normal;

                existingWin.Activate();
                existingWin.Focus();

                return;
            }

            // The new window gets the shared AllItems collection and is owned by the main window,
            // not by this pump window.
            var newWin = new designSetWindow(AllItems)
            {
                Owner = Application.Current.MainWindow
            };

            newWin.SelectPumpDesignTab();
            newWin.Show();
        }

        /// <summary>
        /// Returns the Data[0] values of stream items linked to the current pump. Tags come from
        /// entries in Data[3] to Data[22] that start with 'i' or 'o', with that first letter
        /// removed; for example, "iS-101" gives "S-101". An entry that is only "i" or "o"
        /// contributes nothing.
        /// </summary>
        private List<string> GetConnectedStreamNames()
        {
            // 1. Collect stream tags from Data[3] ~ Data[22] of current item
            var connectedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 3; i <= 22; i++)
            {
                if (currentItem.Data.Count > i)
                {
                    string val = currentItem.Data[i]?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(val) && val != "<empty>")
                    {
                        if (val.StartsWith("i", StringComparison.OrdinalIgnoreCase) ||
                            val.StartsWith("o", StringComparison.OrdinalIgnoreCase))
                        {
                            if (val.Length > 1)
                                connectedTags.Add(val.Substring(1));
                        }
                    }
                }
            }

            // 2. Filter Data[1]=="PRNN"/"PRLI" && Data[2] in connectedTags, return Data[0]
            return AllItems
                .Where(x => x.Data.Count > 2 &&
                            (x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                             x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase)) &&
                            connectedTags.Contains(x.Data[2]))
                .OrderBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Data[0])
                .ToList();
        }

        /// <summary>
        /// Treats the scroll value as the left edge of a window xViewSize wide and clamps it into
        /// xAbsMin to xAbsMax. For example, with a range of 0 to 100, a view size of 20 and a new
        /// value of 90, the max of 110 is clamped to 100 and the min becomes 80.
        /// </summary>
        private void XScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingFromAxis) return;

            var xAxis = PumpCurvePlot.Model?.Axes?.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom);
            if (xAxis != null)
            {
                _updatingFromScroll = true;

                double newMin = e.NewValue;
                double newMax = newMin + xViewSize;

                if (newMax > xAbsMax)
                {
                    newMax = xAbsMax;
                    newMin = newMax - xViewSize;
                }
                // This clamp runs last, so when xViewSize exceeds the full range the min wins and
                // the max can pass xAbsMax.
                if (newMin < xAbsMin)
                {
                    newMin = xAbsMin;
                    newMax = newMin + xViewSize;
                }

                xAxis.Zoom(newMin, newMax);
                // InvalidatePlot(false) redraws without re-reading series data, which is enough
                // for a pan.
                PumpCurvePlot.Model.InvalidatePlot(false);

                _updatingFromScroll = false;
            }
            // The early return on _updatingFromAxis skips this call, so scroll changes made while
            // that flag is set do not mark the window dirty.
            WinHelper.MarkDirty($"{nameof(XScrollBar_ValueChanged)} ({currentItem.Data[2]})");
        }

        private void YScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingFromAxis) return;

            var yAxis = PumpCurvePlot.Model?.Axes?.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left);
            if (yAxis != null)
            {
                _updatingFromScroll = true;

                // The scroll value is inverted so that the bar's minimum end shows the top of the
                // range. With a range of 0 to 100 and a view size of 20, a value of 0 gives a view
                // of 80 to 100, and a value of 80 gives 0 to 20.
                double flipped = (yAbsMax - yAbsMin) - (e.NewValue - yAbsMin);
                double newMin = yAbsMin + flipped - yViewSize;
                double newMax = newMin + yViewSize;

                // The clamps run min first here, the reverse of the X handler. When yViewSize
                // exceeds the range, the max wins and the min can fall below yAbsMin.
                if (newMin < yAbsMin)
                {
                    newMin = yAbsMin;
                    newMax = newMin + yViewSize;
                }
                if (newMax > yAbsMax)
                {
                    newMax = yAbsMax;
                    newMin = newMax - yViewSize;
                }

                yAxis.Zoom(newMin, newMax);
                PumpCurvePlot.Model.InvalidatePlot(false);

                _updatingFromScroll = false;
            }
            WinHelper.MarkDirty($"{nameof(YScrollBar_ValueChanged)} ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Loads the stored axis limits from Data[1240] to Data[1245] into the view model before
        /// plotting, so the first UpdatePumpCurvePlot call uses them. It also restores the
        /// auto-axis check boxes from the view model.
        /// </summary>
        private void CurveWindow_Loaded()
        {
            // ViewModel - These must be loaded into the XAxis, YAxis, and EffAxis of the loaded window.
            viewModel.XMin = currentItem.Data[1240];
            viewModel.XMax = currentItem.Data[1241];
            viewModel.YMin = currentItem.Data[1242];
            viewModel.YMax = currentItem.Data[1243];
            viewModel.EffMin = currentItem.Data[1244];
            viewModel.EffMax = currentItem.Data[1245];

            // Restore CheckBox states
            if (XAxisAutoCheckBox != null)
                XAxisAutoCheckBox.IsChecked = viewModel.UseDataAxisX;

            if (YAxisAutoCheckBox != null)
                YAxisAutoCheckBox.IsChecked = viewModel.UseDataAxisY;

            UpdatePumpCurvePlot();

            // Removing each handler before adding it leaves exactly one subscription from this
            // method, however many times it runs.
            XScrollBar.ValueChanged -= XScrollBar_ValueChanged;
            XScrollBar.ValueChanged += XScrollBar_ValueChanged;

            YScrollBar.ValueChanged -= YScrollBar_ValueChanged;
            YScrollBar.ValueChanged += YScrollBar_ValueChanged;
        }
    }
}
