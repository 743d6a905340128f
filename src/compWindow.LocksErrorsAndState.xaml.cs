/*
 * Drives a component's edit window. It sets which pressure boxes, Head/Curve checkboxes and the
 * efficiency box are editable, based on flag strings in currentItem.Data. It validates the ten
 * curve rows and writes them into fixed Data slots, and it computes component error codes into
 * Data[1091]. ApplyCompState maps the first of those codes to a state field and redraws the shape.
 * The status panels show descriptions and colours looked up in AppSettings, and the curve plot is
 * panned through two scrollbars guarded by the shared _updatingFromAxis and _updatingFromScroll
 * flags. CheckCompErrors has to run before ShowCompErrorUI, because the UI only reads the codes it
 * stored.
 */
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static OBLELIX.MainWindow;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX
{
    public partial class compWindow : Window
    {
        /// <summary>
        /// Blocks run in order and later ones override earlier ones: the 1097 switch wins over
        /// 1096, and Head/Curve in 1109 then forces PressureDropBox locked. For example, 1096 =
        /// "LOCK_IN" with 1097 = "LOCK_OUT" ends with only the outlet locked. All three boxes are
        /// reset to unlocked only when both flags are "&lt;empty&gt;". An unmatched value leaves
        /// the boxes as earlier calls set them.
        /// </summary>
        private void TextBoxLockState()
        {

            // === Helper lock/unlock methods ===
            void Lock(TextBox tb)
            {
                // Locking changes three things together so the box can neither be typed in nor
                // focused, and looks grey; FindResource throws if the style key is not in scope.
                tb.IsReadOnly = true;
                tb.IsEnabled = false;
                tb.Style = (Style)FindResource("TextBoxReadOnlyStyle"); // grey readonly style
            }

            void Unlock(TextBox tb)
            {
                // Unlock reverses all three properties of Lock, so a box can move freely between
                // the two states on repeated calls.
                tb.IsReadOnly = false;
                tb.IsEnabled = true;
                tb.Style = (Style)FindResource("TextBoxBlueInputStyle"); // blue editable style
            }

            // === Reset defaults ===
            if (currentItem.Data[1096] == "<empty>" && currentItem.Data[1097] == "<empty>")
            {
                Unlock(InletPressureBox);
                Unlock(OutletPressureBox);
                Unlock(PressureDropBox);
            }

            // ==== 1096: Single input lock ====
            switch (currentItem.Data[1096])
            {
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

            // ==== 1097: Combination input lock ====
            switch (currentItem.Data[1097])
            {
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

            // ==== 1100 & 1109: Special modes ====
            // 1109 = Head or Curve → always lock PressureDropBox
            if (currentItem.Data[1109] == "Head" || currentItem.Data[1109] == "Curve")
                Lock(PressureDropBox);

            // Checkbox outcome: in a PRESSDROP mode with neither Head nor Curve, both checkboxes
            // are disabled. With Head only HeadCheckBox is enabled, and with Curve only
            // CurveCheckBox. Outside PRESSDROP with neither mode, both are enabled. Outside
            // PRESSDROP with Head or Curve set, no branch touches them, so they keep their
            // previous state.
            if (currentItem.Data[1109] != "Head" && currentItem.Data[1109] != "Curve")
            {
                // 1100 = Pressure drop
                if (currentItem.Data[1100] == ("PRESSDROP") || currentItem.Data[1100] == ("PRESSDROP_ENTERED"))
                {
                    HeadCheckBox.IsEnabled = false;
                    CurveCheckBox.IsEnabled = false;
                }
            }


            if (currentItem.Data[1100] == ("PRESSDROP") || currentItem.Data[1100] == ("PRESSDROP_ENTERED"))
            {
                if (currentItem.Data[1109] == ("Head"))
                {
                    HeadCheckBox.IsEnabled = true;
                    CurveCheckBox.IsEnabled = false;
                }
            }

            if (currentItem.Data[1100] == ("PRESSDROP") || currentItem.Data[1100] == ("PRESSDROP_ENTERED"))
            {
                if (currentItem.Data[1109] == ("Curve"))
                {
                    HeadCheckBox.IsEnabled = false;
                    CurveCheckBox.IsEnabled = true;
                }
            }

            if (currentItem.Data[1100] != ("PRESSDROP") && currentItem.Data[1100] != ("PRESSDROP_ENTERED"))
                if (currentItem.Data[1109] != "Head" && currentItem.Data[1109] != "Curve")
                {
                    HeadCheckBox.IsEnabled = true;
                    CurveCheckBox.IsEnabled = true;
                }

            // Unlike the checkboxes, EfficiencyBox is set on every call: locked in Curve mode,
            // unlocked otherwise.
            if (currentItem.Data[1109] == "Curve")
                Lock(EfficiencyBox);


            else
                Unlock(EfficiencyBox);

        }

        /// <summary>
        /// Row i is stored as Flowrate in Data[1210+i], Head in Data[1220+i] and Efficiency in
        /// Data[1230+i]; row 2, for example, goes to 1212, 1222 and 1232. CurveRows needs at least
        /// ten entries and Data needs at least 1240 slots, or indexing throws.
        /// </summary>
        private void SaveCurveRowsToData()
        {
            bool IsValid(string value)
            {
                // Blank values count as valid so that they reach the IsEmpty branch and get
                // normalised to "<empty>"; the number check uses the current culture of
                // double.TryParse.
                return string.IsNullOrWhiteSpace(value) || value == "<empty>" || double.TryParse(value, out _);
            }

            bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";

            for (int i = 0; i < 10; i++)
            {
                var row = viewModel.CurveRows[i];
                // A null row is skipped, so its three Data slots keep whatever they held.
                if (row == null) continue;

                // Keep old values in case validation fails
                string oldX = currentItem.Data[1210 + i] ?? "<empty>";
                // These stored values are the rollback targets for a bad entry; a null slot falls
                // back to "<empty>".
                string oldY = currentItem.Data[1220 + i] ?? "<empty>";
                string oldEff = currentItem.Data[1230 + i] ?? "<empty>";

                // Flowrate
                if (!IsValid(row.Flowrate))
                {
                    MessageBox.Show($"Flow in Curve (Row {i + 1}) must be a number.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The row is reverted, so the write-back below stores the old value again.
                    // Each bad field raises its own dialog, so one row can show up to three
                    // warnings.
                    row.Flowrate = oldX;
                }
                else if (IsEmpty(row.Flowrate))
                {
                    row.Flowrate = "<empty>";
                }

                // Head
                if (!IsValid(row.Head))
                {
                    MessageBox.Show($"Head in Curve (Row {i + 1}) must be a number.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    row.Head = oldY;
                }
                else if (IsEmpty(row.Head))
                {
                    row.Head = "<empty>";
                }

                // Efficiency
                if (!IsValid(row.Efficiency))
                {
                    MessageBox.Show($"Efficiency in Curve (Row {i + 1}) must be a number.", "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    row.Efficiency = oldEff;
                }
                else if (IsEmpty(row.Efficiency))
                {
                    row.Efficiency = "<empty>";
                }

                // Save back
                currentItem.Data[1210 + i] = row.Flowrate;
                // Every non-null row is written back even when nothing changed, and the row
                // objects now hold the normalised text as well.
                currentItem.Data[1220 + i] = row.Head;
                currentItem.Data[1230 + i] = row.Efficiency;
            }
        }

        /// <summary>
        /// Collects codes into a list, stores them comma-joined in Data[1091] and then applies the
        /// resulting state. For example, stream slots holding only "i03" and "i04", with Data[1095]
        /// blank, give "compN101,compE101". With no detected problem the result is "compR101".
        /// </summary>
        public static void CheckCompErrors(DrawingItem item)
        {
            List<string> detectedIssues = new();
            List<char> prefixes;

            if (item == null) { return; }
            // Padding makes sure index 1091 exists before it is cleared and later written; Get
            // stays bounds-safe for the reads beyond the current count.
            while (item.Data.Count <= 1091)
            {
                item.Data.Add("");
            }
            item.Data[1091] = "";

            string Get(int i) => i < item.Data.Count ? item.Data[i] : null;
            static bool IsBlank(string s) => string.IsNullOrWhiteSpace(s) || s == "<empty>";
            static bool IsNumeric(string s) => double.TryParse(s, out _);


            // === Process check ===
            prefixes = Enumerable.Range(3, 20) // Indexes 3 to 22
                .Select(i => i < item.Data.Count ? item.Data[i] : null)
                .Where(s => !string.IsNullOrWhiteSpace(s) && s != "<empty>")
                .Select(s => s.Trim())
                .Select(s => s.Length > 0 ? char.ToLowerInvariant(s[0]) : '\0')
                .Where(c => c == 'i' || c == 'o')
                .ToList();

            // The prefixes are the first letters, lowercased, of the non-blank values in slots
            // 3–22, keeping only 'i' and 'o'. compN101 is raised unless at least one of each is
            // present.
            if (prefixes.Count == 0 || prefixes.All(c => c =='i') || prefixes.All(c=> c == 'o'))
            {
                detectedIssues.Add("compN101");
            }

            // === 1090: isNormWorking (not "<empty>") ===
            if (!IsBlank(item.Data[1090]))
            {
                // Any 1090 value other than a blank or "<empty>" becomes a code with the "comp"
                // prefix.
                detectedIssues.Add($"comp{item.Data[1090]}");

            }

            // === 1095: theOutlet is empty or missing ===
            if (IsBlank(Get(1095)))
            {
                // Get returns null past the end of Data, so a missing slot counts as blank here
                // too.
                detectedIssues.Add("compE101");

            }

            // === 1193–1200: 8 numbers in a specific order (any <empty> = skip), checked in Curve mode ===
            if (Enumerable.Range(1193, 8).Any(i => !(IsNumeric(Get(i)) || Get(i) == "<empty>")) && item.Data[1109] == "Curve")
            {
                // Each of the eight slots 1193–1200 must parse as a number or be exactly
                // "<empty>". A blank or whitespace string fails both tests and raises compE111,
                // but only when 1109 is "Curve".
                detectedIssues.Add("compE111");
            }

            // Final fallback if nothing triggered
            if (detectedIssues.Count == 0)
            {
                // compR101 appears only when no other code was added, so it never shares the list
                // with an error code.
                detectedIssues.Add("compR101");
            }

            // === Store full issue list as a comma-separated string ===
            item.Data[1091] = string.Join(",", detectedIssues);

            // === Apply logic to color/status ===
            ApplyCompState(item);
        }

        /// <summary>
        /// Returns unless item is the one this window edits. Each code is looked up in
        /// AppSettings.ErrorMessages, whose entries are read as comma-separated fields:
        /// description, background, foreground, state and status text. Codes that are not found, or
        /// have fewer than three fields, are dropped from the list without notice.
        /// </summary>
        public void ShowCompErrorUI(DrawingItem item)
        {
            if (currentItem != item) return;

            // === Get error codes from item.Data[1091] ===
            var issues = item.Data[1091].Split(',', StringSplitOptions.RemoveEmptyEntries);
            // ApplyCompState is still called here, but with no codes it returns before changing
            // state or redrawing.
            if (issues.Length == 0)
            {
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0)); // light green
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
                ApplyCompState(item);
                return;
            }

            List<string> errorMessages = new();
            string? statusFromFirstIssue = null;
            // These defaults, translucent red with black text, stay in force when the first code
            // is unknown or its colours fail to convert.
            Brush bgBrush = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
            Brush fgBrush = Brushes.Black;

            foreach (var issue in issues)
            {
                // Because the entry is split on commas, a description cannot itself contain a
                // comma without shifting the colour fields.
                if (AppSettings.ErrorMessages.TryGetValue(issue, out var message))
                {
                    var parts = message.Split(',');
                    if (parts.Length >= 3)
                    {
                        string description = parts[0].Trim();
                        string alarmBg = parts[1].Trim();
                        string alarmFg = parts[2].Trim();

                        errorMessages.Add("• " + description);

                        // === Capture status and colors from the first issue ===
                        if (issue == issues[0])
                        {
                            // The check compares string values, so a later repeat of the first
                            // code re-applies the same colours. If the background converts but the
                            // foreground throws, the new background is kept. A first entry with
                            // fewer than five fields leaves the status null.
                            try
                            {
                                bgBrush = (Brush)new BrushConverter().ConvertFromString(alarmBg);
                                fgBrush = (Brush)new BrushConverter().ConvertFromString(alarmFg);
                                statusFromFirstIssue = parts.Length >= 5 ? parts[4].Trim() : statusFromFirstIssue;
                            }
                            catch
                            {
                                // If converter fails, keep default brushes
                            }
                        }
                    }
                }
            }

            // === Apply to UI ===
            ErrorDescriptionBox.Text = string.Join("\n", errorMessages);
            // A null status clears the status text rather than leaving the previous one.
            StatusTextBlock.Text = statusFromFirstIssue;
            StatusTextBlock.Background = bgBrush;
            StatusTextBlock.Foreground = fgBrush;

            ApplyCompState(item);
        }

        /// <summary>
        /// The item kind comes from the prefix of Data[0]. "SHP" items read codes from Data[439],
        /// "CON" items from Data[533], and any other kind returns without touching the 3D panel, so
        /// it keeps its earlier content. Codes are looked up in AppSettings.ErrorMessages3D, using
        /// the same field layout as the component messages.
        /// </summary>
        public void ShowCompRenderingErrorUI(DrawingItem item)
        {
            string tag = item?.Data?[0] ?? "";

            string errorCodesRaw = "";

            // Shape item: error code stored in Data[439]
            if (tag.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                errorCodesRaw = (item.Data.Count > 439 ? item.Data[439] : "") ?? "";
            }
            // Connection / Letter item: error code stored in Data[533]
            else if (tag.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                errorCodesRaw = (item.Data.Count > 533 ? item.Data[533] : "") ?? "";
            }
            else
            {
                return; // other item types don't use this error system
            }



            // === Split into individual codes ===
            var issues = errorCodesRaw.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Without this, the text "<empty>" would split into one code named "<empty>" and fall
            // through to the red defaults.
            if (string.IsNullOrWhiteSpace(errorCodesRaw) || errorCodesRaw == "<empty>")
                issues = Array.Empty<string>();
            if (issues.Length == 0)
            {
                Status3DTextBlock.Text = "Unknown Status";
                Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0)); // light green
                Status3DTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescription3DBox.Text = "";
                return;
            }

            List<string> errorMessages = new();
            string? statusFromFirstIssue = null;
            Brush bgBrush = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
            Brush fgBrush = Brushes.Black;

            foreach (var issue in issues)
            {
                if (AppSettings.ErrorMessages3D.TryGetValue(issue, out var message))
                {
                    var parts = message.Split(',');
                    if (parts.Length >= 3)
                    {
                        string description = parts[0].Trim();
                        string alarmBg = parts[1].Trim();
                        string alarmFg = parts[2].Trim();

                        string line = "• " + description;

                        // Only shape codes ending in "W101" get the list of colliding item tags
                        // appended, as an indented second line under the description.
                        if (tag.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                            issue.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                        {
                            var crashList = GetShapeAabbCrashItemTags(item);
                            if (crashList.Count > 0)
                                line += "\n  → Collision item : " + string.Join(", ", crashList);
                        }

                        errorMessages.Add(line);


                        // === Capture status and colors from the first issue ===
                        if (issue == issues[0])
                        {
                            try
                            {
                                bgBrush = (Brush)new BrushConverter().ConvertFromString(alarmBg);
                                fgBrush = (Brush)new BrushConverter().ConvertFromString(alarmFg);
                                statusFromFirstIssue = parts.Length >= 5 ? parts[4].Trim() : statusFromFirstIssue;
                            }
                            catch
                            {
                                // If converter fails, keep default brushes
                            }
                        }
                    }
                }
            }

            // === Apply to 3D UI ===
            ErrorDescription3DBox.Text = string.Join("\n", errorMessages);
            Status3DTextBlock.Text = statusFromFirstIssue;
            Status3DTextBlock.Background = bgBrush;
            Status3DTextBlock.Foreground = fgBrush;
        }

        /// <summary>
        /// Reads Data[441] first as a JSON array of strings and falls back to comma-separated text
        /// when parsing throws, for example when the slot holds plain text. Both paths drop blanks,
        /// remove duplicates ignoring case while keeping the first spelling, and sort. Text "b, a,
        /// B" fails JSON, splits and trims to b, a, B, and ends as a, b.
        /// </summary>
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data == null) return new List<string>();
            const int SHP_AABB_CRASH_ITEM = 441;

            // A slot that was never filled gives an empty list rather than an index exception.
            if (item.Data.Count <= SHP_AABB_CRASH_ITEM) return new List<string>();

            // ✅ Data[441] is JSON, e.g. ["pmp 2","scr 1"] or "<empty>"
            string raw = item.Data[SHP_AABB_CRASH_ITEM] ?? "";

            // Handle empty / none
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>") return new List<string>();

            // ✅ Try JSON first
            try
            {
                var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
                // JSON "null" deserialises to null, which the null-conditional turns into an empty
                // list.
                return list?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList() ?? new List<string>();
            }
            catch
            {
                // ✅ Fallback: if it was stored as comma-separated text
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
        /// Copies the fourth field of the first code's message into Data[122], then asks the main
        /// window to redraw the shape named by Data[2]. If the first code is unknown or has fewer
        /// than four fields, Data[122] is left as it was but the redraw still happens; with no
        /// codes at all the method returns before either step.
        /// </summary>
        public static void ApplyCompState(DrawingItem item)
        {
            if (item == null) { return; }
            var issues = item.Data[1091].Split(',', StringSplitOptions.RemoveEmptyEntries);

            if (issues.Length == 0)
            {
                return; // No error codes
            }

            if (AppSettings.ErrorMessages.TryGetValue(issues[0], out var message))
            {
                var parts = message.Split(',');
                if (parts.Length >= 4)
                {
                    item.Data[122] = parts[3].Trim(); // State field
                }
            }

            // === Redraw the shape in MainWindow ===
            var mainWindow = Application.Current.MainWindow as MainWindow;
            // The as-cast yields null when the application's main window is not a MainWindow, and
            // the null-conditional then skips the redraw.
            mainWindow?.DrawShapeByName(item.Data[2]);
        }

        /// <summary>
        /// Slot values such as "i03" or "o03" both reduce to "03", and the set keeps it once.
        /// Values that start with another letter, or that are just "i" or "o", are ignored.
        /// </summary>
        private List<string> GetConnectedStreamNames()
        {
            // Collect stream tags (without i/o prefix) from Data[3..22]
            // Values are like "i03" or "o01"; we match item.Data[2] == "03"/"01"
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 3; i <= 22; i++)
            {
                if (currentItem.Data.Count > i)
                {
                    string val = currentItem.Data[i]?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(val) && val != "<empty>")
                    {
                        if (val.StartsWith("i", StringComparison.OrdinalIgnoreCase) || val.StartsWith("o", StringComparison.OrdinalIgnoreCase))
                        {
                            if (val.Length > 1)
                                tags.Add(val.Substring(1));  // remove i/o → just "03"
                        }
                    }
                }
            }

            // Matches items whose Data[1] starts with "prli" or "prnn" and whose Data[2] equals a
            // tag, ignoring case. The result is their Data[0] values, ordered by Data[2]; the
            // Count check guards the index 2 read.
            return AllItems
                .Where(x => x.Data.Count > 2 &&
                            (x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                             x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase)) &&
                            tags.Contains(x.Data[2]))
                .OrderBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Data[0])
                .ToList();
        }

        /// <summary>
        /// The scrollbar value is taken as the left edge of a window of fixed width xViewSize,
        /// clamped inside xAbsMin–xAbsMax. With a range of 0–100, width 20 and a value of 90, the
        /// end would be 110, so the window becomes 80–100. Returning while _updatingFromAxis is set
        /// keeps value changes made under that flag from zooming the axis again.
        /// </summary>
        private void XScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingFromAxis) return;

            var xAxis = CompCurvePlot.Model?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            if (xAxis != null)
            {
                // The flag is raised only for the zoom and redraw and is lowered straight after,
                // so it marks exactly this scroll-driven change.
                _updatingFromScroll = true;

                // New visible start
                double start = e.NewValue;

                // Keep clamped
                double end = start + xViewSize;
                if (end > xAbsMax) { end = xAbsMax; start = end - xViewSize; }
                if (start < xAbsMin) { start = xAbsMin; end = start + xViewSize; }

                xAxis.Zoom(start, end);

                CompCurvePlot.Model.InvalidatePlot(false);
                _updatingFromScroll = false;
            }
            // The window is marked dirty even when no bottom axis was found, but not when the
            // event was skipped by the early return.
            WinHelper.MarkDirty($"XScrollBar_ValueChanged ({currentItem.Data[2]})");
        }

        /// <summary>
        /// The vertical mapping is inverted so that the scrollbar's minimum shows the top of the
        /// data. With a range of 0–100 and height 20, a value of 0 shows 80–100 and a value of 80
        /// shows 0–20. A value of 90 would start at -10, so it is clamped to 0–20.
        /// </summary>
        private void YScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingFromAxis) return;

            var yAxis = CompCurvePlot.Model?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Left);
            if (yAxis != null)
            {
                _updatingFromScroll = true;

                double range = (yAbsMax - yAbsMin);
                double scrollValue = e.NewValue - yAbsMin;

                // Invert mapping so scroll works naturally
                double start = yAbsMin + (range - scrollValue - yViewSize);
                double end = start + yViewSize;

                // Clamp
                if (start < yAbsMin) { start = yAbsMin; end = start + yViewSize; }
                if (end > yAbsMax) { end = yAbsMax; start = end - yViewSize; }

                // Zoom sets the axis's visible range directly, and InvalidatePlot(false) redraws
                // without recomputing the series data.
                yAxis.Zoom(start, end);

                CompCurvePlot.Model.InvalidatePlot(false);
                _updatingFromScroll = false;
            }
            WinHelper.MarkDirty($"YScrollBar_ValueChanged ({currentItem.Data[2]})");
        }

        /// <summary>
        /// The six stored range strings are copied from Data[1240..1245] into the view model before
        /// UpdateCompCurvePlot, so the first plot already uses them. The auto-axis checkboxes are
        /// set only if they exist, and take their values from the view model's flags.
        /// </summary>
        private void CurveWindow_Loaded()
        {
            // Load existing range values from the DrawingItem
            viewModel.XMin = currentItem.Data[1240];
            viewModel.XMax = currentItem.Data[1241];
            viewModel.YMin = currentItem.Data[1242];
            viewModel.YMax = currentItem.Data[1243];
            viewModel.EffMin = currentItem.Data[1244];
            viewModel.EffMax = currentItem.Data[1245];
            if (XAxisAutoCheckBox != null)
                XAxisAutoCheckBox.IsChecked = viewModel.UseDataAxisX;

            if (YAxisAutoCheckBox != null)
                YAxisAutoCheckBox.IsChecked = viewModel.UseDataAxisY;

            UpdateCompCurvePlot();

            // Detaching before attaching leaves exactly one subscription per scrollbar even if
            // this method runs more than once.
            XScrollBar.ValueChanged -= XScrollBar_ValueChanged;
            XScrollBar.ValueChanged += XScrollBar_ValueChanged;

            YScrollBar.ValueChanged -= YScrollBar_ValueChanged;
            YScrollBar.ValueChanged += YScrollBar_ValueChanged;
        }
    }
}
