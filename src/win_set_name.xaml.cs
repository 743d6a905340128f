/*
 * Lets the user toggle name-label visibility per equipment type, separately for the flowsheet view
 * and the 3D view. The constructor sets each checkbox from a fixed slot in the global settings
 * list, treating blank or "visible" as checked. On click, the checkbox's Tag is parsed as
 * "prefix|index". Every drawing item whose type code (Data[1]) starts with that prefix gets "show"
 * or "hide" in a per-item slot (409 for flowsheet, 410 for 3D), and the matching view is
 * refreshed. The handler then stores "visible"/"invisible" in the global slot and marks the
 * project dirty. Short lists are padded before each write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBLELIX.Models;
using System.Windows;
using System.Windows.Controls;
using OBLELIX.Helpers;

namespace OBLELIX
{
    public partial class namesetWindow : Window
    {
        #region Member

        /// <summary>
        /// Items are filtered from this list on every click, so the window works on whatever the
        /// list holds at that moment.
        /// </summary>
        readonly List<DrawingItem> AllItems;

        #endregion Member

        #region Constructor

        public namesetWindow(List<DrawingItem> allItems)
        {
            InitializeComponent();
            AllItems = allItems;

            // Flowsheet slots run from 211 to 229. Each index here must equal the index in the
            // same checkbox's Tag, because clicks write to the Tag index while these calls read
            // from this one.
            SetInitialState(ShowPrliNameButton, 211);
            SetInitialState(ShowPrnnNameButton, 212);
            SetInitialState(ShowBatlNameButton, 213);
            SetInitialState(ShowPumpNameButton, 214);
            SetInitialState(ShowBranNameButton, 215);
            SetInitialState(ShowVdruNameButton, 216);
            SetInitialState(ShowHdruNameButton, 217);
            SetInitialState(ShowColuNameButton, 218);
            SetInitialState(ShowCompNameButton, 219);
            SetInitialState(ShowHetsNameButton, 220);
            SetInitialState(ShowHexrNameButton, 221);
            SetInitialState(ShowTankNameButton, 222);
            SetInitialState(ShowCvlvNameButton, 223);
            SetInitialState(ShowFlowNameButton, 224);
            SetInitialState(ShowMvlvNameButton, 225);
            SetInitialState(ShowChekNameButton, 226);
            SetInitialState(ShowStraNameButton, 227);
            SetInitialState(ShowReduNameButton, 228);
            SetInitialState(ShowOpccNameButton, 229);

            // 3D slots run from 430 to 451 and cover 22 checkboxes, against 19 in the flowsheet
            // group.
            SetInitialState(Show3DPrliNameButton, 430);
            SetInitialState(Show3DPrnnNameButton, 431);
            SetInitialState(Show3DBatlNameButton, 432);
            SetInitialState(Show3DPumpNameButton, 433);
            SetInitialState(Show3DBranNameButton, 434);
            SetInitialState(Show3DVdruNameButton, 435);
            SetInitialState(Show3DHdruNameButton, 436);
            SetInitialState(Show3DColuNameButton, 437);
            SetInitialState(Show3DCompNameButton, 438);
            SetInitialState(Show3DHetsNameButton, 439);
            SetInitialState(Show3DHexrNameButton, 440);
            SetInitialState(Show3DTankNameButton, 441);
            SetInitialState(Show3DCvlvNameButton, 442);
            SetInitialState(Show3DFlowNameButton, 443);
            SetInitialState(Show3DMvlvNameButton, 444);
            SetInitialState(Show3DChekNameButton, 445);
            SetInitialState(Show3DStraNameButton, 446);
            SetInitialState(Show3DReduNameButton, 447);
            SetInitialState(Show3DPitsNameButton, 448);
            SetInitialState(Show3DFlooNameButton, 449);
            SetInitialState(Show3DTlorNameButton, 450);
            SetInitialState(Show3DWaypNameButton, 451);
        }

        #endregion Constructor

        #region Method

        /// <summary>
        /// The list is padded first, so reading a slot past its end yields "" (which counts as
        /// checked) instead of throwing.
        /// </summary>
        private static void SetInitialState(CheckBox checkBox, int globalIndex)
        {
            EnsureGlobalDataIndex(globalIndex);
            checkBox.IsChecked = IsVisibleDefault(AppSettings.GlobalProjectData.UserSetItem.Data[globalIndex]);
        }

        /// <summary>
        /// Empty counts as visible, so unset slots default to shown. Any other text, such as
        /// "invisible", unchecks the box.
        /// </summary>
        private static bool IsVisibleDefault(string value)
        {
            return string.IsNullOrWhiteSpace(value) ||
                   string.Equals(value, "visible", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pads with "": with Count 215 and index 220, six entries are added so that Data[220]
        /// exists.
        /// </summary>
        private static void EnsureGlobalDataIndex(int index)
        {
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= index)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
            }
        }

        /// <summary>
        /// Item lists are padded with "&lt;empty&gt;" rather than "", unlike the global list.
        /// </summary>
        private static void EnsureItemDataIndex(DrawingItem item, int index)
        {
            while (item.Data.Count <= index)
            {
                item.Data.Add("<empty>");
            }
        }

        /// <summary>
        /// A Tag of "ABC|214" yields prefix "ABC" and index 214. A missing Tag, a part count other
        /// than two, a blank prefix, or a non-integer index returns false, and the click is
        /// ignored.
        /// </summary>
        private static bool TryGetSettingInfo(CheckBox checkBox, out string typePrefix, out int globalIndex)
        {
            typePrefix = "";
            globalIndex = -1;

            string tag = checkBox.Tag?.ToString() ?? "";
            string[] parts = tag.Split('|');
            if (parts.Length != 2) return false;
            if (string.IsNullOrWhiteSpace(parts[0])) return false;
            if (!int.TryParse(parts[1], out globalIndex)) return false;

            typePrefix = parts[0].Trim();
            return true;
        }

        /// <summary>
        /// The match is a case-insensitive prefix, so "AB" selects both "ab1" and "ABX". Null
        /// items, null Data, or fewer than two entries are skipped, and a null type code is treated
        /// as "".
        /// </summary>
        private List<DrawingItem> GetItemsByType(string typePrefix)
        {
            return AllItems.Where(x =>
                    x?.Data != null &&
                    x.Data.Count > 1 &&
                    (x.Data[1] ?? "").StartsWith(typePrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        #endregion Method

        #region EventHandler

        /// <summary>
        /// Order: per-item values and label refreshes first, then the global default, then the
        /// dirty mark with a description such as "All X FlowSheet Name Hide".
        /// </summary>
        private void ShowFlowSheetName_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == null) return;

            if (!TryGetSettingInfo(checkBox, out string typePrefix, out int globalIndex)) return;

            // IsChecked is nullable, so an indeterminate state counts as hidden.
            bool visible = checkBox.IsChecked == true;
            string itemValue = visible ? "show" : "hide";
            string globalValue = visible ? "visible" : "invisible";

            List<DrawingItem> items = GetItemsByType(typePrefix);
            // If the main window is not a MainWindow, item values still change but no labels are
            // refreshed.
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;

            foreach (DrawingItem item in items)
            {
                EnsureItemDataIndex(item, 409);
                item.Data[409] = itemValue;
                // Labels are refreshed one item at a time here, whereas the 3D handler passes the
                // whole batch once.
                mainWindow?.RefreshNameLabel(item, true);
            }

            EnsureGlobalDataIndex(globalIndex);
            AppSettings.GlobalProjectData.UserSetItem.Data[globalIndex] = globalValue;

            // Falls back to the prefix when the checkbox has no Content.
            string typeTitle = "All " + (checkBox.Content?.ToString() ?? typePrefix);
            WinHelper.MarkDirty(typeTitle + " FlowSheet Name " + (visible ? "Show" : "Hide"));
        }

        private void Show3DName_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox == null) return;

            if (!TryGetSettingInfo(checkBox, out string typePrefix, out int globalIndex)) return;

            bool visible = checkBox.IsChecked == true;
            string itemValue = visible ? "show" : "hide";
            string globalValue = visible ? "visible" : "invisible";

            List<DrawingItem> items = GetItemsByType(typePrefix);

            foreach (DrawingItem item in items)
            {
                EnsureItemDataIndex(item, 410);
                item.Data[410] = itemValue;
            }

            // With no active 3D window, only the stored values change.
            Win3DRender.Active?.Refresh3DNameLabels(items);

            EnsureGlobalDataIndex(globalIndex);
            AppSettings.GlobalProjectData.UserSetItem.Data[globalIndex] = globalValue;

            string typeTitle = "All " + (checkBox.Content?.ToString() ?? typePrefix);
            WinHelper.MarkDirty(typeTitle + " 3D Name " + (visible ? "Show" : "Hide"));
        }
        #endregion EventHandler
    }
}
