using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    /// <summary>
    /// Common frame of the item windows of the column, horizontal drum, control valve, reducer,
    /// flow element and Newtonian pipe. Each view holds NameBox, FieldsGrid, StatusTextBlock,
    /// ErrorDescriptionBox, view1 and OverlayCanvas; the rows of FieldsGrid come from Fields,
    /// one per data index, and an edit is written back into that index.
    /// </summary>
    public abstract class EquipItemWindow : Window
    {
        protected enum FieldKind { Text, Pressure, Number }

        /// <summary>A row of the window: label, data index, how an edit is saved, unit slot of the user settings (-1 none), choices, read only.</summary>
        protected sealed record Field(string Label, int Index, FieldKind Kind, int UnitSlot = -1, string[] Options = null, bool ReadOnly = false);

        protected DrawingItem currentItem;
        protected List<DrawingItem> AllItems;
        private bool skipNextLostKeyboardFocus;
        private bool refreshing;
        private readonly List<(Field Field, Control Editor, TextBlock Unit)> editors = new();

        protected abstract IReadOnlyList<Field> Fields { get; }
        /// <summary>The kind's Calculations1: display values into base units.</summary>
        protected abstract void Calculate1(DrawingItem item);
        protected abstract void Render3D(DrawingItem item);
        /// <summary>Slot of the comma-joined status codes: 1091 for shapes, 212 for pipes.</summary>
        protected virtual int StatusIndex => 1091;

        protected Viewport3DX View => (Viewport3DX)FindName("view1");
        protected Canvas Overlay => (Canvas)FindName("OverlayCanvas");
        private TextBox NameBoxEl => (TextBox)FindName("NameBox");

        protected void InitItemWindow(DrawingItem item, List<DrawingItem> allItems)
        {
            currentItem = item;
            AllItems = allItems;
            Tag = item;
            Title = DrawingItem.GetWindowTitle(item);
            PreviewKeyDown += Window_PreviewKeyDown;
            WinHelper.HookSaveForItemWindow(this, currentItem);
            WinHelper.SetupViewportInputBindingsOnLoaded(this, View);

            NameBoxEl.KeyDown += NameBox_KeyDown;
            NameBoxEl.LostKeyboardFocus += NameBox_LostKeyboardFocus;
            BuildFields();
            RefreshView(item);
            Loaded += (_, __) => ZoomFitSingleShape3D("South");
        }

        protected string SafeGet(int index, string defaultIfEmpty = "-")
        {
            // Like the sibling windows, a blank slot is filled with the default when read.
            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");
            if (!string.IsNullOrWhiteSpace(currentItem.Data[index]))
                return currentItem.Data[index];
            currentItem.Data[index] = defaultIfEmpty;
            return defaultIfEmpty;
        }

        private void BuildFields()
        {
            var grid = (Grid)FindName("FieldsGrid");
            foreach (var f in Fields)
            {
                int row = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new TextBlock { Text = f.Label, Margin = new Thickness(0, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
                Control editor;
                if (f.Options != null)
                {
                    var box = new ComboBox { ItemsSource = f.Options, Margin = new Thickness(0, 2, 0, 2), IsEnabled = !f.ReadOnly };
                    box.SelectionChanged += (s, e) => { if (!refreshing && box.SelectedItem is string v) Commit(f, v); };
                    editor = box;
                }
                else
                {
                    var box = new TextBox { Margin = new Thickness(0, 2, 0, 2), IsReadOnly = f.ReadOnly };
                    if (f.ReadOnly) box.Background = Brushes.WhiteSmoke;
                    box.KeyDown += (s, e) => { if (e.Key == Key.Enter) { Keyboard.ClearFocus(); e.Handled = true; } };
                    box.LostKeyboardFocus += (s, e) => { if (!refreshing && !box.IsReadOnly) Commit(f, box.Text); };
                    editor = box;
                }
                var unit = new TextBlock
                {
                    Margin = new Thickness(6, 2, 0, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(label, row);
                Grid.SetRow(editor, row); Grid.SetColumn(editor, 1);
                Grid.SetRow(unit, row); Grid.SetColumn(unit, 2);
                grid.Children.Add(label);
                grid.Children.Add(editor);
                grid.Children.Add(unit);
                editors.Add((f, editor, unit));
            }
        }

        /// <summary>Shows the item's data, its lock state and its status.</summary>
        protected void RefreshView(DrawingItem item)
        {
            currentItem = item;
            refreshing = true;
            NameBoxEl.Text = item.Data[2];
            foreach (var (f, editor, unit) in editors)
            {
                unit.Text = f.UnitSlot >= 0 ? AppSettings.GlobalProjectData.UserSetItem.Data[f.UnitSlot] : "";
                // A choice or a read-only row keeps a blank slot "<empty>" rather than writing "-" into it.
                string value = SafeGet(f.Index, f.Options != null || f.ReadOnly ? "<empty>" : "-");
                if (editor is ComboBox cb) cb.SelectedItem = f.Options.FirstOrDefault(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
                else if (editor is TextBox tb)
                {
                    tb.Text = value;
                    // A pressure that the lock state derives is not typed in.
                    if (f.Kind == FieldKind.Pressure)
                    {
                        bool locked = EquipCalc.IsPressureLocked(item, f.Index);
                        tb.IsReadOnly = f.ReadOnly || locked;
                        tb.Background = tb.IsReadOnly ? Brushes.WhiteSmoke : Brushes.White;
                    }
                }
            }
            refreshing = false;
            AppSettings.LoadErrorMessages();
            ShowErrorUI(item);
        }

        private void Commit(Field f, string text)
        {
            string newVal = (text ?? "").Trim();
            string oldVal = currentItem.Data.Count > f.Index ? currentItem.Data[f.Index] ?? "" : "";
            if (newVal == oldVal) return;

            (Application.Current.MainWindow as MainWindow)?.LogAutoCaller(currentItem);
            if (f.Kind != FieldKind.Text && f.Options == null)
            {
                newVal = TextBoxHelper.ValidationHelper.NumericOrEmpty(newVal, f.Index, f.Label, i => SafeGet(i, "-"),
                    m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
                if (newVal == oldVal) { RefreshView(currentItem); return; }
            }
            currentItem.Data[f.Index] = newVal;
            OnFieldCommitted(f);
            WinHelper.MarkDirty($"{GetType().Name} field {f.Index} ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Recalculates after an edit the way the sibling windows do: a pressure edit sets the
        /// entered markers and redoes the line's calculation direction, any other number
        /// recalculates the item and rechecks the errors of its line.
        /// </summary>
        protected virtual void OnFieldCommitted(Field f)
        {
            var mw = Application.Current.MainWindow as MainWindow;
            var calc = new LineCalculation();
            if (f.Kind == FieldKind.Pressure)
            {
                SavePressuresStatus(currentItem);
                Calculate1(currentItem);
                calc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);
                PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            }
            else if (f.Kind == FieldKind.Number || f.Options != null)
            {
                Calculate1(currentItem);
                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
                calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            }
            RefreshWorkbook();
            mw?.RefreshDataGrid(currentItem.Data[2], true, true);
            RefreshView(currentItem);
            RerenderSigleShape3D(currentItem);
        }

        /// <summary>Refreshes the item's column in the workbook that lists its kind; the pipe workbook unless the kind lists elsewhere.</summary>
        protected virtual void RefreshWorkbook() => PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);

        /// <summary>Marks which of inlet, outlet and drop the user entered (1098..1100).</summary>
        public virtual void SavePressuresStatus(DrawingItem item)
        {
            item.Data[1098] = EquipCalc.IsEmpty(item.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            item.Data[1099] = EquipCalc.IsEmpty(item.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            item.Data[1100] = EquipCalc.IsEmpty(item.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
        }

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The flag stops the focus loss raised by ClearFocus from saving twice.
                skipNextLostKeyboardFocus = true;
                NameUpdate();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                skipNextLostKeyboardFocus = true;
                NameBoxEl.Text = currentItem.Data[2];
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (skipNextLostKeyboardFocus) { skipNextLostKeyboardFocus = false; return; }
            if (string.Equals(NameBoxEl.Text?.Trim() ?? "", currentItem.Data[2], StringComparison.Ordinal)) return;
            NameUpdate();
        }

        private void NameUpdate()
        {
            string oldName = currentItem.Data[2];
            bool ok = currentItem.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase)
                ? DrawingItem.NameUpdateConnector(AllItems, oldName, NameBoxEl.Text)
                : DrawingItem.NameUpdateShape(AllItems, oldName, NameBoxEl.Text);
            if (!ok) NameBoxEl.Text = oldName;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window unless a text box is being edited.
            if (e.Key != Key.Escape || Keyboard.FocusedElement is TextBox) return;
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Lists the messages of the status codes; the first code gives the colours and status
        /// text ("message,background,foreground,state[,statusText]").
        /// </summary>
        protected void ShowErrorUI(DrawingItem item)
        {
            if (!ReferenceEquals(currentItem, item)) return;
            var status = (TextBlock)FindName("StatusTextBlock");
            var description = (TextBox)FindName("ErrorDescriptionBox");
            string raw = item.Data.Count > StatusIndex ? item.Data[StatusIndex] ?? "" : "";
            string[] codes = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (codes.Length == 0)
            {
                status.Text = "Unknown Status";
                status.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                status.Foreground = Brushes.DarkGreen;
                description.Text = "";
                return;
            }
            var lines = new List<string>();
            string statusText = null;
            Brush background = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
            Brush foreground = Brushes.Black;
            foreach (string code in codes)
            {
                if (!AppSettings.ErrorMessages.TryGetValue(code, out string message)) continue;
                string[] parts = message.Split(',');
                if (parts.Length < 3) continue;
                lines.Add("• " + parts[0].Trim());
                if (code != codes[0]) continue;
                try
                {
                    background = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                    foreground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                    statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
                }
                catch { }
            }
            description.Text = string.Join("\n", lines);
            status.Text = statusText;
            status.Background = background;
            status.Foreground = foreground;
        }

        public void RemoveSigleShape3D(string tag)
        {
            foreach (var element in View.Items.Where(m => m.Tag?.ToString() == tag || m.Tag?.ToString() == tag + "_liquid").ToList())
                View.Items.Remove(element);
            Shape3DRenderer.RemoveLabelsByTag(Overlay, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(Overlay, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(Overlay, "n" + tag);
        }

        public void RerenderSigleShape3D(DrawingItem item)
        {
            if (item == null || item.Data.Count <= 2 || string.IsNullOrEmpty(item.Data[2])) return;
            RemoveSigleShape3D(item.Data[2]);
            Render3D(item);
            Shape3DRenderer.AddFlangeStreamLabels(View, Overlay, item);
        }

        public void ZoomFitSingleShape3D(string view, double margin = 1.3)
        {
            if (currentItem?.Data == null || View == null) return;
            RerenderSigleShape3D(currentItem);
            Shape3DZoomHelper.ZoomFitSingleShape3D(View, currentItem, view, margin, true);
        }

        /// <summary>
        /// Rows of a vessel: plot, size, elevation, the entered operating pressure or the line
        /// that carries it (1101 inlet, 1102 outlet, read only), the nine levels, each connected nozzle's
        /// height, level, drop and allocation (<paramref name="allocationIndex"/> + i, one of
        /// <paramref name="allocations"/>), and the results.
        /// </summary>
        protected List<Field> VesselFields(string size1, string size2, int allocationIndex, string[] allocations)
        {
            var fields = new List<Field>
            {
                new("Service", 201, FieldKind.Text), new("Note", 202, FieldKind.Text), new("Memo", 203, FieldKind.Text),
                new("Head Type", 994, FieldKind.Text),
                new("Plot X", 997, FieldKind.Number, 1005), new("Plot Y", 998, FieldKind.Number, 1005),
                new(size1, 999, FieldKind.Number, 1018), new(size2, 1000, FieldKind.Number, 1018),
                new("Elevation", 1001, FieldKind.Number, 1016),
                new("Operating Pressure", 1108, FieldKind.Pressure, 1003),
                // The line run picks the line that carries the pressure when none is entered.
                new("Base Inlet Line", 1101, FieldKind.Text, -1, null, true),
                new("Base Outlet Line", 1102, FieldKind.Text, -1, null, true),
            };
            string[] levels = { "HHHH", "HHH", "HH", "H", "N", "L", "LL", "LLL", "LLLL" };
            for (int i = 0; i < 9; i++)
                fields.Add(new($"Level {levels[i]}", 1003 + i, FieldKind.Number, 1017));
            for (int i = 0; i < 20; i++)
            {
                if (EquipCalc.IsEmpty(SafeGet(3 + i, "<empty>"))) continue;
                string n = $"Nozzle {i + 1} ({currentItem.Data[3 + i]})";
                fields.Add(new($"{n} Height", 1013 + i, FieldKind.Number, 1017));
                fields.Add(new($"{n} Level", 1033 + i, FieldKind.Number, -1, levels));
                fields.Add(new($"{n} Pressure Drop", 1113 + i, FieldKind.Number, 1002));
                fields.Add(new($"{n} Allocation", allocationIndex + i, FieldKind.Number, -1, allocations));
            }
            fields.Add(new("Calc. Operating Pressure", 1109, FieldKind.Number, 1003, null, true));
            fields.Add(new("Gas Density", 1111, FieldKind.Number, -1, null, true));
            fields.Add(new("Liquid Density", 1112, FieldKind.Number, -1, null, true));
            return fields;
        }

        /// <summary>Rows of an in-line item: remarks, placement and the entered and solved pressures.</summary>
        protected List<Field> InlineFields(params Field[] own)
        {
            var fields = new List<Field>
            {
                new("Service", 201, FieldKind.Text), new("Note", 202, FieldKind.Text), new("Memo", 203, FieldKind.Text),
                new("Inlet Pressure", 1101, FieldKind.Pressure, 1003),
                new("Outlet Pressure", 1102, FieldKind.Pressure, 1003),
                new("Pressure Drop", 1103, FieldKind.Pressure, 1002),
            };
            fields.AddRange(own);
            fields.AddRange(new Field[]
            {
                new("Flip", 993, FieldKind.Number, -1, new[] { "Normal", "Flipped" }),
                new("Orientation", 995, FieldKind.Number, -1, new[] { "Horizontal", "Vertical" }),
                new("Rotation", 996, FieldKind.Number),
                new("Plot X", 997, FieldKind.Number, 1005), new("Plot Y", 998, FieldKind.Number, 1005),
                new("Spool Diameter", 999, FieldKind.Number, 1015), new("Spool Length", 1000, FieldKind.Number, 1018),
                new("Elevation", 1001, FieldKind.Number, 1016),
                new("Calc. Inlet Pressure", 1104, FieldKind.Number, 1003, null, true),
                new("Calc. Outlet Pressure", 1105, FieldKind.Number, 1003, null, true),
                new("Calc. Pressure Drop", 1106, FieldKind.Number, 1002, null, true),
            });
            return fields;
        }

        /// <summary>Reloads the window from the item and redraws its preview.</summary>
        protected void RefreshFromData(DrawingItem item, string caller)
        {
            if (item?.Data == null) return;
            (Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2], caller);
            RefreshView(item);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            RerenderSigleShape3D(item);
        }
    }
}
