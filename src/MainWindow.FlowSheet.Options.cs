using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.ViewModels;

namespace OBLELIX
{
    /// <summary>
    /// The flowsheet options that the options window forwards here. Each colour is kept in its
    /// project slot (the slots LoadProjectOptionsFromSettings reads); "Apply to All" copies the
    /// project style into the style slots of every item, as new items take it: equipment labels
    /// 403..408 and shape colour 121, pipe line 421..423 and pipe labels 403..408, tables 413..418.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Opens the picker on the colour already in the slot, or black when the slot is missing,
        /// blank or not a readable colour. The slot is written and apply is run only inside the
        /// picker's callback.
        /// </summary>
        private void PickProjectColor(object sender, int slot, Action<Color> apply, string reason)
        {
            // The picker is anchored to the clicked element, so a sender that is not a UIElement
            // opens nothing.
            if (sender is not UIElement anchor)
                return;

            List<string> data = AppSettings.GlobalProjectData.UserSetItem.Data;
            Color current = Colors.Black;
            try
            {
                // ElementAtOrDefault gives null for a slot past the end of the list, so a short
                // list counts as blank instead of throwing.
                if (!string.IsNullOrWhiteSpace(data.ElementAtOrDefault(slot)))
                    current = (Color)ColorConverter.ConvertFromString(data[slot]);
            }
            catch (FormatException)
            {
            }

            _phaserColorPicker.Show(anchor, current, selected =>
            {
                // Pads with empty strings so the slot index exists before writing; for example, a
                // 100-entry list grows to 104 entries for slot 103.
                while (data.Count <= slot)
                    data.Add("");
                // Color.ToString gives the "#AARRGGBB" form, which ConvertFromString reads back at
                // the next pick.
                data[slot] = selected.ToString();
                apply(selected);
                WinHelper.MarkDirty(reason);
            }, false, "No Color", null, RefreshFormatColorPalette);
        }

        internal void PickBackgroundColor_Click(object sender, RoutedEventArgs e) =>
            PickProjectColor(sender, 101, color =>
            {
                _selectedBackgroundColor = color;
                // Runs under each sheet's context, because FlowSheet resolves to the current
                // context's canvas.
                RunOnAllFlowSheetContexts(() => FlowSheet.Background = new SolidColorBrush(color));
            }, "Flowsheet background color changed");

        // The grid is drawn again in the new colour only where it is shown (slot 102).
        internal void PickGridColor_Click(object sender, RoutedEventArgs e) =>
            PickProjectColor(sender, 103, color =>
            {
                _selectedGridColor = color;
                // Slot 102 is indexed without padding; the padding for slot 103 just before
                // guarantees that index 102 exists.
                if (string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[102], "true", StringComparison.OrdinalIgnoreCase))
                    RunOnAllFlowSheetContexts(DrawGridLines);
            }, "Flowsheet grid color changed");

        internal void PickShapeLabelColor_Click(object sender, RoutedEventArgs e) =>
            PickProjectColor(sender, 206, color => _selectedShapeLabelColor = color, "Equipment label color option changed");

        internal void PickShapeColor_Click(object sender, RoutedEventArgs e) =>
            PickProjectColor(sender, 207, color => _selectedShapeColor = color, "Equipment color option changed");

        internal void PickConnectorLabelColor_Click(object sender, RoutedEventArgs e) =>
            PickProjectColor(sender, 306, color => _selectedConnectorLabelColor = color, "Pipe label color option changed");

        internal void PickConnectorColorOption_Click(object sender, RoutedEventArgs e) =>
            PickProjectColor(sender, 322, color => _selectedConnectorColorOption = color, "Pipe color option changed");

        internal void PickDataGridColor_Click(object sender, RoutedEventArgs e) =>
            PickProjectColor(sender, 316, color => _selectedDataGridColor = color, "Table text color option changed");

        // The B, I and U toggles keep "true" or "false" in the project slot their Tag names:
        // 203..205 equipment labels, 303..305 pipe labels, 313..315 tables.
        internal void ToggleProjectStyle_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must hold a numeric slot that already exists in the list, because int.Parse
            // and the indexer are not guarded.
            if (sender is not ToggleButton { Tag: string slot } toggle)
                return;

            // A null IsChecked (indeterminate) is stored as "false".
            AppSettings.GlobalProjectData.UserSetItem.Data[int.Parse(slot)] = toggle.IsChecked == true ? "true" : "false";
            WinHelper.MarkDirty("Label style option changed");
        }

        // Copies project slots first.. onto item slots target.. for count slots.
        private static void CopyProjectSlots(DrawingItem item, int first, int target, int count)
        {
            List<string> data = AppSettings.GlobalProjectData.UserSetItem.Data;
            // Item lists are padded with null; for example, copying 6 slots to 403 grows a shorter
            // list to 409 entries.
            while (item.Data.Count < target + count)
                item.Data.Add(null);
            for (int i = 0; i < count; i++)
                item.Data[target + i] = data.ElementAtOrDefault(first + i);
        }

        internal void ApplyAllEquipmetAsOption_Click(object sender, RoutedEventArgs e)
        {
            // Only items whose type tag starts with "SHP" count as equipment. The query is
            // materialized before any redraw runs.
            foreach (DrawingItem item in AllItems
                         .Where(i => i?.Data != null && (i.Data[0] ?? "").StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                // Label style slots 201..206 go to 403..408, then shape colour 207 goes to 121,
                // before the item is redrawn by its name in Data[2].
                CopyProjectSlots(item, 201, 403, 6);
                CopyProjectSlots(item, 207, 121, 1);
                DrawShapeByName(item.Data[2]);
                RefreshNameLabel(item, true);
            }

            WinHelper.MarkDirty("Equipment style applied to all");
        }

        internal void ApplyAllPipesAsOption_Click(object sender, RoutedEventArgs e)
        {
            foreach (DrawingItem item in AllItems.Where(IsDrawable2DConnector).ToList())
            {
                // Line slots 321..323 go to 421..423 and label slots 301..306 go to 403..408.
                CopyProjectSlots(item, 321, 421, 3);
                CopyProjectSlots(item, 301, 403, 6);
                DrawConnectorPath(item.Data[2]);
                RefreshNameLabel(item, true);
            }

            WinHelper.MarkDirty("Pipe style applied to all");
        }

        internal void ApplyAllTablesAsOption_Click(object sender, RoutedEventArgs e)
        {
            // Tables hang on both equipment and pipes. Count > 2 guards the Data[2] read used for
            // the refresh.
            foreach (DrawingItem item in AllItems
                         .Where(i => i?.Data != null && i.Data.Count > 2 &&
                                     ((i.Data[0] ?? "").StartsWith("SHP", StringComparison.OrdinalIgnoreCase) || IsDrawable2DConnector(i)))
                         .ToList())
            {
                // Table text slots 311..316 go to 413..418.
                CopyProjectSlots(item, 311, 413, 6);
                RefreshDataGrid(item.Data[2]);
            }

            WinHelper.MarkDirty("Table style applied to all");
        }

        /// <summary>
        /// Enter commits the typed prefix; Escape puts the saved one back.
        /// </summary>
        internal void TagPrefixTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Rows whose DataContext is not a TagPrefixOption are ignored.
            if (sender is not TextBox box || box.DataContext is not TagPrefixOption option)
                return;

            if (e.Key == Key.Enter)
            {
                ApplyTagPrefix(box, option);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape shows the saved prefix again, so the focus-loss commit that may follow
                // finds no change to save.
                box.Text = option.Prefix;
                box.SelectAll();
                e.Handled = true;
            }
        }

        internal void TagPrefixTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the box commits in the same way as Enter, so typed text is not lost when
            // focus moves away.
            if (sender is TextBox box && box.DataContext is TagPrefixOption option)
                ApplyTagPrefix(box, option);
        }

        /// <summary>
        /// A valid prefix (1 to 10 letters, digits, '_' or '-') is stored for new tags of its type;
        /// anything else is refused and the saved prefix shown again.
        /// </summary>
        private void ApplyTagPrefix(TextBox box, TagPrefixOption option)
        {
            // The normalized text is what gets checked, shown and stored.
            string prefix = DrawingItem.NormalizeTagPrefix(box.Text);
            if (!DrawingItem.IsValidTagPrefix(prefix))
            {
                box.Text = option.Prefix;
                MessageBox.Show("A tag prefix has 1 to 10 letters, digits, '_' or '-'.", "Tag Prefix",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            box.Text = prefix;
            // An unchanged prefix returns here, so nothing is saved and the project is not marked
            // dirty.
            if (string.Equals(prefix, option.Prefix, StringComparison.Ordinal))
                return;

            option.Prefix = prefix;
            SaveTagPrefixOptions();
        }

        internal void RestoreDefaultTagPrefixes_Click(object sender, RoutedEventArgs e)
        {
            foreach (TagPrefixOption option in TagPrefixOptions)
            {
                // Options whose key has no definition keep their current prefix.
                DrawingItem.TagPrefixDefinition def = DrawingItem.TagPrefixDefinitions.FirstOrDefault(x => x.Key == option.Key);
                if (def != null)
                    option.Prefix = def.DefaultPrefix;
            }

            // Saves and marks the project dirty even when every prefix already had its default.
            SaveTagPrefixOptions();
            // The rows do not report changes, so the list is regenerated to show the defaults.
            CollectionViewSource.GetDefaultView(TagPrefixOptions).Refresh();
        }

        // The prefixes of all types are kept as JSON in project slot 300.
        private void SaveTagPrefixOptions()
        {
            List<string> data = AppSettings.GlobalProjectData.UserSetItem.Data;
            // Pads the list to at least 301 entries so slot 300 can be written.
            while (data.Count <= 300)
                data.Add("");
            // Keys are compared case-insensitively, so ToDictionary throws if two options have
            // keys that differ only in case.
            data[300] = DrawingItem.SerializeTagPrefixes(TagPrefixOptions.ToDictionary(x => x.Key, x => x.Prefix, StringComparer.OrdinalIgnoreCase));
            WinHelper.MarkDirty("Tag prefixes changed");
        }
    }
}
