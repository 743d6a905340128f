/*
 * Ribbon toggle handlers here show or hide the on-canvas data tables of every item of one type,
 * and also the legend. Each handler records the choice in the item's Data slot 419 and in a
 * per-type flag in AppSettings.GlobalProjectData.UserSetItem, then marks the project dirty. The
 * rest of the code builds hover tables. CreateHoverTableForItem resolves the item that owns the
 * content and checks that its type is supported. BuildTableVariables then turns a range of
 * UserSetItem slots into label, value, unit and brush rows, and CreateHoverTableVisual lays those
 * rows out in a WPF Grid. The QuickView hover settings sit 1000 slots above the Table settings,
 * but only once that type's "configured" flag is set.
 */
using Fluent;
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Checking the button marks each item whose tag (Data[1]) starts with "hets" as "show" in
        /// slot 419 and rebuilds its grid, keyed by the item name in Data[2]. Unchecking marks each
        /// one "hide" and deletes its grid. UserSetItem slot 838 holds the project-wide state and
        /// sits two slots after the hets label flag (836) used by GetTableColumnFlagIndices.
        /// </summary>
        private void ShowHetsTable_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so both false and an indeterminate null take the hide
            // branch.
            if (ShowHetsTableButton.IsChecked == true)
            {
                // StartsWith(string) here is case- and culture-sensitive, so a tag such as "HETS1"
                // is not matched, unlike in the OPCC handler.
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("hets")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Hets grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[838] = "visible";
                WinHelper.MarkDirty("All Hets Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("hets")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Hets grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[838] = "invisible";
                WinHelper.MarkDirty("All Hets Table Hide");
            }
        }

        /// <summary>
        /// Follows the same show/hide pattern as the hets handler for tags starting with "hexr",
        /// with its project flag in slot 853 (hexr label flag 851 plus 2).
        /// </summary>
        private void ShowHexrTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowHexrTableButton.IsChecked == true)
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("hexr")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Hexr grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[853] = "visible";
                WinHelper.MarkDirty("All Hexr Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("hexr")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Hexr grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[853] = "invisible";
                WinHelper.MarkDirty("All Hexr Table Hide");
            }
        }

        /// <summary>
        /// Follows the same pattern for tags starting with "tank", with its project flag in slot
        /// 868 (label flag 866 plus 2).
        /// </summary>
        private void ShowTankTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowTankTableButton.IsChecked == true)
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("tank")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Tank grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[868] = "visible";
                WinHelper.MarkDirty("All Tank Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("tank")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Tank grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[868] = "invisible";
                WinHelper.MarkDirty("All Tank Table Hide");
            }
        }

        /// <summary>
        /// Follows the same pattern for tags starting with "cvlv", with its project flag in slot
        /// 883 (label flag 881 plus 2).
        /// </summary>
        private void ShowCvlvTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowCvlvTableButton.IsChecked == true)
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("cvlv")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Cvlv grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[883] = "visible";
                WinHelper.MarkDirty("All Cvlv Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("cvlv")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Cvlv grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[883] = "invisible";
                WinHelper.MarkDirty("All Cvlv Table Hide");
            }
        }

        /// <summary>
        /// Follows the same pattern for tags starting with "flow", with its project flag in slot
        /// 898 (label flag 896 plus 2).
        /// </summary>
        private void ShowFlowTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowFlowTableButton.IsChecked == true)
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("flow")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Flow grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[898] = "visible";
                WinHelper.MarkDirty("All Flow Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("flow")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Flow grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[898] = "invisible";
                WinHelper.MarkDirty("All Flow Table Hide");
            }
        }

        /// <summary>
        /// Follows the same pattern for tags starting with "mvlv", with its project flag in slot
        /// 913 (label flag 911 plus 2).
        /// </summary>
        private void ShowMvlvTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowMvlvTableButton.IsChecked == true)
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("mvlv")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Mvlv grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[913] = "visible";
                WinHelper.MarkDirty("All Mvlv Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("mvlv")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Mvlv grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[913] = "invisible";
                WinHelper.MarkDirty("All Mvlv Table Hide");
            }
        }

        /// <summary>
        /// Follows the same pattern for tags starting with "chek", with its project flag in slot
        /// 928 (label flag 926 plus 2).
        /// </summary>
        private void ShowChekTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowChekTableButton.IsChecked == true)
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("chek")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Chek grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[928] = "visible";
                WinHelper.MarkDirty("All Chek Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("chek")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Chek grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[928] = "invisible";
                WinHelper.MarkDirty("All Chek Table Hide");
            }
        }

        /// <summary>
        /// Follows the same pattern for tags starting with "stra", with its project flag in slot
        /// 943 (label flag 941 plus 2).
        /// </summary>
        private void ShowStraTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowStraTableButton.IsChecked == true)
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("stra")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Stra grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[943] = "visible";
                WinHelper.MarkDirty("All Stra Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("stra")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Stra grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[943] = "invisible";
                WinHelper.MarkDirty("All Stra Table Hide");
            }
        }

        /// <summary>
        /// Follows the same pattern for tags starting with "redu", with its project flag in slot
        /// 958 (label flag 956 plus 2).
        /// </summary>
        private void ShowReduTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowReduTableButton.IsChecked == true)
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("redu")))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Redu grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[958] = "visible";
                WinHelper.MarkDirty("All Redu Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("redu")))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Redu grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[958] = "invisible";
                WinHelper.MarkDirty("All Redu Table Hide");
            }
        }

        /// <summary>
        /// Follows the same pattern for OPCC items, with its project flag in slot 973 (label flag
        /// 971 plus 2).
        /// </summary>
        private void ShowOpccTable_Click(object sender, RoutedEventArgs e)
        {
            if (ShowOpccTableButton.IsChecked == true)
            {
                // This is the only table handler that matches case-insensitively, so tags like
                // "OPCC7" and "opcc7" are both included.
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("opcc", StringComparison.OrdinalIgnoreCase)))
                {
                    kvp.Data[419] = "show";
                    RefreshDataGrid(kvp.Data[2], true, true); // Opcc grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[973] = "visible";
                WinHelper.MarkDirty("All OPCC Table Show");
            }
            else
            {
                foreach (var kvp in AllItems.Where(x => x.Data[1].StartsWith("opcc", StringComparison.OrdinalIgnoreCase)))
                {
                    kvp.Data[419] = "hide";
                    DelDataGrid(kvp.Data[2], true); // Opcc grid
                }
                AppSettings.GlobalProjectData.UserSetItem.Data[973] = "invisible";
                WinHelper.MarkDirty("All OPCC Table Hide");
            }
        }

        /// <summary>
        /// The legend keeps its state in UserSetItem slot 419, the same index each item uses for
        /// its own table visibility.
        /// </summary>
        private void ShowLegend_Click(object sender, RoutedEventArgs e)
        {
            if (ShowLegendButton.IsChecked == true)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data[419] = "show";
                AddLegendGrid(true);
                WinHelper.MarkDirty("Legend Show");
            }
            else
            {
                AppSettings.GlobalProjectData.UserSetItem.Data[419] = "hide";
                DelLegend();
                WinHelper.MarkDirty("Legend Hide");
            }
        }

        /// <summary>
        /// Text that does not parse as a double, such as "&lt;empty&gt;", is returned unchanged.
        /// Numbers are rewritten in fixed-point form with the precision looked up for the quantity;
        /// for example, "3.14159" with precision 2 becomes "3.14". Parsing and formatting both use
        /// the current culture.
        /// </summary>
        private string FormatValueForDisplay(string value, string quantityKey)
        {
            if (!double.TryParse(value, out var dblValue))
                return value;
            int precision = Helpers.PrecisionLookup.GetPrecisionByQuantity(quantityKey);
            return dblValue.ToString($"F{precision}");
        }

        /// <summary>
        /// typeKey is always assigned, even when the method returns false. A type counts as
        /// supported only when its key is non-blank, the item's tag begins with that key regardless
        /// of case (for example, "PUMP12" with key "pump"), and a table range exists for the key.
        /// </summary>
        private bool TryGetSupportedTableTypeKey(DrawingItem item, out string typeKey)
        {
            typeKey = GetTableTypeKey(item);
            var tag = item?.Data?.ElementAtOrDefault(1) ?? "";
            return !string.IsNullOrWhiteSpace(typeKey) &&
                   tag.StartsWith(typeKey, StringComparison.OrdinalIgnoreCase) &&
                   TryGetTableRange(typeKey, out _, out _);
        }

        /// <summary>
        /// Each UserSetItem slot in the type's inclusive range holds a data index as text. That
        /// index picks the value from the owner's Data and the label, unit and quantity from
        /// GridCatalog. For example, a slot holding "25" yields a row built from item.Data[25]. Any
        /// failed precondition returns an empty list, which CreateHoverTableForItem treats as
        /// nothing to show.
        /// </summary>
        private List<(string label, string value, string unit, Brush backgroundBrush)> BuildTableVariables(
            DrawingItem visualItem,
            TableVariableProfile profile = TableVariableProfile.Table)
        {
            var variables = new List<(string, string, string, Brush)>();
            // The rows come from the content owner returned by GetTableContentOwner, not
            // necessarily from the item passed in.
            var item = GetTableContentOwner(visualItem);
            if (item == null)
                return variables;

            if (!TryGetSupportedTableTypeKey(item, out var typeKey))
                return variables;

            // TryGetSupportedTableTypeKey has already confirmed that the range exists; this call
            // only retrieves its bounds.
            if (!TryGetTableRange(typeKey, out var startIndex, out var endIndex))
                return variables;

            // QuickView reuses the Table range shifted by 1000, but only once the type's
            // QuickView profile is marked configured; until then hover tables list the same slots
            // as the on-canvas table.
            if (profile == TableVariableProfile.QuickView && IsQuickViewProfileConfigured(typeKey))
            {
                startIndex += 1000;
                endIndex += 1000;
            }

            // The catalog is loaded once, before the loop, because every row below reads labels,
            // units and quantities from it.
            Helpers.GridCatalogDefaults.EnsureLoaded();
            for (int idx = startIndex; idx <= endIndex; idx++)
            {
                // A slot past the end of a shorter settings list is skipped rather than indexed,
                // so such a list just yields fewer rows.
                if (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= idx)
                    continue;
                var rawFlag = AppSettings.GlobalProjectData.UserSetItem.Data[idx]?.Trim() ?? "";
                // Slots that are blank, hold "<empty>" or hold non-integer text are unassigned and
                // produce no row.
                if (string.IsNullOrWhiteSpace(rawFlag) || rawFlag == "<empty>" || !int.TryParse(rawFlag, out int dataIndex))
                    continue;
                var label = Helpers.GridCatalog.LabelOf(typeKey, dataIndex);

                // A data index past the end of the owner's Data shows "<empty>", which
                // FormatValueForDisplay leaves as it is.
                var valueText = item.Data.Count > dataIndex ? item.Data[dataIndex] : "<empty>";
                var unit = Helpers.GridCatalog.UnitOf(typeKey, dataIndex);
                var quantity = Helpers.GridCatalog.QuantityOf(typeKey, dataIndex);
                var formattedValue = FormatValueForDisplay(valueText, quantity);

                // The highlight helper receives the rounded display text, not the raw value. A
                // null brush becomes Transparent, so each row always carries a brush.
                var backgroundBrush = Helpers.ResultCriteriaHighlightHelper.GetBrush(typeKey, item, dataIndex, formattedValue);
                variables.Add((label, formattedValue, unit, backgroundBrush ?? Brushes.Transparent));
            }

            return variables;
        }

        /// <summary>
        /// Maps a type key to its label and unit flag slots; each type owns a 15-slot block
        /// starting at 701 for "prli". An unknown key falls back to the "prli" pair. For example,
        /// "pump" gives (746, 747), or (1746, 1747) once its QuickView profile is configured.
        /// </summary>
        private static (int labelFlag, int unitFlag) GetTableColumnFlagIndices(
            string typeKey,
            TableVariableProfile profile = TableVariableProfile.Table)
        {
            (int labelFlag, int unitFlag) = typeKey switch
            {
                "prli" => (701, 702),
                "prnn" => (716, 717),
                "batl" => (731, 732),
                "pump" => (746, 747),
                "bran" => (761, 762),
                "vdru" => (776, 777),
                "hdru" => (791, 792),
                "colu" => (806, 807),
                "comp" => (821, 822),
                "hets" => (836, 837),
                "hexr" => (851, 852),
                "tank" => (866, 867),
                "cvlv" => (881, 882),
                "flow" => (896, 897),
                "mvlv" => (911, 912),
                "chek" => (926, 927),
                "stra" => (941, 942),
                "redu" => (956, 957),
                "opcc" => (971, 972),
                _ => (701, 702)
            };

            // The same 1000 shift as in BuildTableVariables keeps the label and unit
            // flags aligned with the shifted variable range. Without it, hover columns would
            // follow the Table settings while the rows follow QuickView.
            if (profile == TableVariableProfile.QuickView && IsQuickViewProfileConfigured(typeKey))
            {
                labelFlag += 1000;
                unitFlag += 1000;
            }

            return (labelFlag, unitFlag);
        }

        /// <summary>
        /// The "configured" flag sits at the Table label flag plus 1002; for pump that is 746 +
        /// 1002 = 1748. The lookup must use the Table profile, because the QuickView branch of
        /// GetTableColumnFlagIndices calls back into this method and would otherwise recurse
        /// without end. A missing slot counts as not configured, and the value is trimmed and
        /// compared without regard to case.
        /// </summary>
        private static bool IsQuickViewProfileConfigured(string typeKey)
        {
            var (labelFlag, _) = GetTableColumnFlagIndices(typeKey, TableVariableProfile.Table);
            var configuredFlagIndex = labelFlag + 1002;

            return AppSettings.GlobalProjectData.UserSetItem.Data.Count > configuredFlagIndex &&
                   string.Equals(
                       AppSettings.GlobalProjectData.UserSetItem.Data[configuredFlagIndex]?.Trim(),
                       "configured",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an empty Border when no content owner is found. The label and unit column flags
        /// are read with the QuickView profile, so they follow the same slot block as the rows that
        /// BuildTableVariables produced for the hover table. A flag shows its column only when its
        /// value is exactly "true", ignoring case; unlike the configured check, the value is not
        /// trimmed.
        /// </summary>
        private FrameworkElement CreateHoverTableVisual(DrawingItem visualItem, List<(string label, string value, string unit, Brush backgroundBrush)> variables)
        {
            var item = GetTableContentOwner(visualItem);
            if (item == null)
                return new Border();
            var typeKey = GetTableTypeKey(item);
            var (labelFlagIndex, unitFlagIndex) = GetTableColumnFlagIndices(typeKey, TableVariableProfile.QuickView);
            bool showLabelColumn = AppSettings.GlobalProjectData.UserSetItem.Data.Count > labelFlagIndex &&
                                   string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[labelFlagIndex], "true", StringComparison.OrdinalIgnoreCase);
            bool showUnitColumn = AppSettings.GlobalProjectData.UserSetItem.Data.Count > unitFlagIndex &&
                                  string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[unitFlagIndex], "true", StringComparison.OrdinalIgnoreCase);

            var tableStyle = new FluentTextStyle
            {
                fontFamily = new FontFamily("Segoe UI"),
                fontSize = 12,
                fontWeight = FontWeights.Normal,
                fontStyle = FontStyles.Normal,
                isUnderline = false,
                foreground = Brushes.Black
            };

            // IsHitTestVisible false on the grid and on the enclosing border keeps the hover
            // visual from taking mouse input away from the canvas underneath.
            var grid = new Grid
            {
                Background = Brushes.White,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                IsHitTestVisible = false
            };
            // Columns are numbered in the order label, value, unit. A hidden column keeps the
            // index -1 and is never used. For example, with the label hidden and the unit shown,
            // the value column is 0 and the unit column is 1.
            int colIndex = 0;
            int labelCol = -1;
            int valueCol;
            int unitCol = -1;

            if (showLabelColumn)
            {
                labelCol = colIndex++;
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            valueCol = colIndex++;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            if (showUnitColumn)
            {
                unitCol = colIndex++;
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            // headerColSpan equals the number of columns created, from 1 to 3, so the header spans
            // the full width.
            int headerColSpan = colIndex;
            // Row 0 is the header, and each variable adds one row below it.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            for (int i = 0; i < variables.Count; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var headerBrush = new SolidColorBrush(Color.FromRgb(238, 238, 238));

            // The header shows the owner's name from Data[2], or an empty string when that slot is
            // missing, centred across all columns.
            grid.Children.Add(CreateCell(item.Data.ElementAtOrDefault(2) ?? "", 0, 0, headerBrush, TextAlignment.Center, true, headerColSpan, ref tableStyle));

            for (int i = 0; i < variables.Count; i++)
            {
                var variable = variables[i];
                int row = i + 1;

                if (showLabelColumn)
                    grid.Children.Add(CreateCell(variable.label, row, labelCol, Brushes.White, TextAlignment.Left, false, 1, ref tableStyle));

                // Only the value cell takes the row's highlight brush; label and unit cells stay
                // white.
                grid.Children.Add(CreateCell(variable.value, row, valueCol, variable.backgroundBrush ?? Brushes.White, TextAlignment.Right, false, 1, ref tableStyle));

                if (showUnitColumn)
                    grid.Children.Add(CreateCell(variable.unit, row, unitCol, Brushes.White, TextAlignment.Left, false, 1, ref tableStyle));
            }

            // The border colour comes from the text style's foreground, and MaxWidth caps the
            // hover table at 520 device-independent units.
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = tableStyle.foreground,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Child = grid,
                MaxWidth = 520,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                IsHitTestVisible = false
            };

            return border;
        }

        /// <summary>
        /// Builds a hover table for the specified diagram item.
        /// </summary>
        public FrameworkElement CreateHoverTableForItem(DrawingItem visualItem)
        {
            // Every path with nothing to show returns null rather than an empty visual: no Data,
            // no content owner, an unsupported type, or no rows.
            if (visualItem?.Data == null)
                return null;

            var item = GetTableContentOwner(visualItem);
            if (item == null || !TryGetSupportedTableTypeKey(item, out var _))
                return null;
            // The QuickView profile makes the rows use the shifted slot range once configured,
            // matching the columns CreateHoverTableVisual chooses with the same profile.
            var variables = BuildTableVariables(visualItem, TableVariableProfile.QuickView);
            if (variables.Count == 0)
                return null;

            return CreateHoverTableVisual(visualItem, variables);
        }
    }
}
