/*
 * Shows and edits one off-page connector item (one that OffPageConnectionCore.IsOpc accepts) in a
 * window: its name, memo, role, connected sheet and item, and which other connector it is paired
 * with. The constructor pads the item's Data list and fills blank slots, then RefreshFromData
 * copies Data into the controls, rebuilds the pair list and paints the status. A pair choice goes
 * through OffPageConnectionCore.TryChangePair, and every connector's status is then recomputed.
 * The static CheckOpccErrors writes a status code into Data[1091], ApplyOpccState turns that code
 * into Data[122] and a redraw, and ShowOpccErrorUI renders the codes for this window's item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class opccWindow : Window
    {
        /// <summary>
        /// The item being edited; opccRefreshFromData can swap it for another item while the window
        /// stays open.
        /// </summary>
        private DrawingItem currentItem;
        /// <summary>
        /// The full item list, shared with the caller; pairing, candidate filtering and status
        /// checks all scan it.
        /// </summary>
        private readonly List<DrawingItem> AllItems;
        /// <summary>
        /// Set by Enter and Escape in NameBox so that the focus loss caused by Keyboard.ClearFocus
        /// does not commit the name a second time.
        /// </summary>
        private bool skipNextLostKeyboardFocus;
        /// <summary>
        /// True while LoadPairOptions replaces ItemsSource and SelectedItem, so SelectionChanged
        /// ignores those programmatic changes.
        /// </summary>
        private bool isLoadingPairOptions;

        /// <summary>
        /// Order matters: Data must be padded before RefreshFromData reads fixed indices up to
        /// 1091.
        /// </summary>
        public opccWindow(DrawingItem item, List<DrawingItem> allItems)
        {
            InitializeComponent();

            currentItem = item;
            AllItems = allItems;
            Tag = item;

            PreviewKeyDown += Window_PreviewKeyDown;
            Closing += opccWindow_Closing;

            WinHelper.HookSaveForItemWindow(this, currentItem, 120);
            // Runs before RefreshFromData, whose status display looks codes up in
            // AppSettings.ErrorMessages.
            AppSettings.LoadErrorMessages();

            EnsureDataDefaults();
            RefreshFromData();
        }

        /// <summary>
        /// Pads Data to 1092 entries so every fixed index up to 1091 is valid; for example, a list
        /// of 500 entries gets 592 empty strings appended. Listed slots that are blank or
        /// whitespace become "&lt;empty&gt;", and existing values are kept.
        /// </summary>
        private void EnsureDataDefaults()
        {
            while (currentItem.Data.Count <= 1091)
                currentItem.Data.Add("");

            foreach (int index in new[] { 3, 4, 11, 12, 13, 14, 17, 18, 203 })
            {
                if (string.IsNullOrWhiteSpace(currentItem.Data[index]))
                    currentItem.Data[index] = "<empty>";
            }
        }

        /// <summary>
        /// The memo's "&lt;empty&gt;" marker is shown as a blank box, while a blank connected sheet
        /// or item is shown as "&lt;empty&gt;".
        /// </summary>
        private void RefreshFromData()
        {
            NameBox.Text = currentItem.Data[2];
            MemoBox.Text = string.Equals(currentItem.Data[203], "<empty>", StringComparison.OrdinalIgnoreCase)
                ? ""
                : currentItem.Data[203];
            ConnectedFlowSheetBox.Text = string.IsNullOrWhiteSpace(currentItem.Data[DrawingItem.OPC_CONNECTED_SHEET_NAME_DATA_INDEX]) ? "<empty>" : currentItem.Data[DrawingItem.OPC_CONNECTED_SHEET_NAME_DATA_INDEX];
            ConnectedItemBox.Text = string.IsNullOrWhiteSpace(currentItem.Data[DrawingItem.OPC_CONNECTED_ITEM_NAME_DATA_INDEX]) ? "<empty>" : currentItem.Data[DrawingItem.OPC_CONNECTED_ITEM_NAME_DATA_INDEX];
            Title = DrawingItem.GetWindowTitle(currentItem);

            LoadPairOptions();
            ShowOpccErrorUI(currentItem);
        }

        /// <summary>
        /// Rebuilds the pair drop-down from AllItems. The labels follow the item's role: a sender
        /// is offered receivers, a receiver is offered senders, and an item of unknown role is
        /// offered any connector.
        /// </summary>
        private void LoadPairOptions()
        {
            // The finally block clears the flag even if building the list throws, so later user
            // selections are still handled.
            isLoadingPairOptions = true;

            try
            {
                bool isSender = OffPageConnectionCore.IsOpcs(currentItem);
                bool isReceiver = OffPageConnectionCore.IsOpcr(currentItem);
                bool isRoleUnknown = OffPageConnectionCore.IsOpcRoleUnknown(currentItem);

                RoleBox.Text = isSender ? "Sender" : isReceiver ? "Receiver" : "Unassigned";
                PairLabel.Text = isSender ? "OPC Receiver" : isReceiver ? "OPC Sender" : "Paired OPC";
                PairComboBox.IsEnabled = true;
                PairHint.Text = isRoleUnknown
                    ? "Pairing does not assign a role. Sender and Receiver are determined when a pipe is connected."
                    : "";

                string savedPairName = GetLinkName(currentItem);
                string currentTag = currentItem.Data[2];

                // Keeps items with at least 12 Data entries (so Data[11] is readable) that are
                // connectors other than this one, with a compatible role, and either free or
                // already tied to this item. Names are then trimmed, blanks and "<empty>" are
                // dropped, and duplicates are merged case-insensitively before sorting.
                List<string> names = AllItems
                    .Where(item => item?.Data != null && item.Data.Count > 11)
                    .Where(OffPageConnectionCore.IsOpc)
                    .Where(item => !ReferenceEquals(item, currentItem))
                    .Where(IsCompatibleRole)
                    .Where(item => IsAvailablePairCandidate(item, savedPairName, currentTag))
                    .Select(item => item.Data[2]?.Trim() ?? "")
                    .Where(name => !string.IsNullOrWhiteSpace(name) &&
                                   !string.Equals(name, "<empty>", StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // "<empty>" is always the first entry so the pair can be cleared; the filter above
                // has already removed any item literally named "<empty>", so it never appears
                // twice.
                names.Insert(0, "<empty>");

                PairComboBox.ItemsSource = names;
                // If the stored pair name is not among the candidates, the selection falls back to
                // "<empty>".
                PairComboBox.SelectedItem = names.FirstOrDefault(name =>
                    string.Equals(name, savedPairName, StringComparison.OrdinalIgnoreCase)) ?? "<empty>";
            }
            finally
            {
                isLoadingPairOptions = false;
            }
        }

        /// <summary>
        /// An unknown-role current item accepts every candidate. A sender accepts receivers or
        /// unknown roles, and a receiver accepts senders or unknown roles. A current item that is
        /// none of the three accepts nothing.
        /// </summary>
        private bool IsCompatibleRole(DrawingItem candidate)
        {
            if (OffPageConnectionCore.IsOpcRoleUnknown(currentItem))
                return true;

            if (OffPageConnectionCore.IsOpcs(currentItem))
                return OffPageConnectionCore.IsOpcr(candidate) || OffPageConnectionCore.IsOpcRoleUnknown(candidate);

            return OffPageConnectionCore.IsOpcr(currentItem) &&
                   (OffPageConnectionCore.IsOpcs(candidate) || OffPageConnectionCore.IsOpcRoleUnknown(candidate));
        }

        /// <summary>
        /// The currently stored pair always passes, so it stays selectable even though it is no
        /// longer free. Any other candidate passes if it has no pair id and an empty link, or if it
        /// already points at this item, by a link name equal to this item's name or by the same
        /// non-blank pair id.
        /// </summary>
        private bool IsAvailablePairCandidate(DrawingItem candidate, string savedPairName, string currentTag)
        {
            if (string.Equals(candidate.Data[2]?.Trim() ?? "", savedPairName, StringComparison.OrdinalIgnoreCase))
                return true;

            string candidateLink = GetLinkName(candidate);

            bool isFree = string.IsNullOrWhiteSpace(candidate.OpcPairId) && IsEmptyLink(candidateLink);
            bool isLinkedToCurrent =
                string.Equals(candidateLink, currentTag, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(currentItem.OpcPairId) &&
                 string.Equals(candidate.OpcPairId, currentItem.OpcPairId, StringComparison.OrdinalIgnoreCase));

            return isFree || isLinkedToCurrent;
        }

        /// <summary>
        /// Rebuilt on every opening so the list reflects the current state of AllItems rather than
        /// the state when the window opened.
        /// </summary>
        private void PairComboBox_DropDownOpened(object sender, EventArgs e)
        {
            LoadPairOptions();
        }

        private void PairComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isLoadingPairOptions || currentItem == null)
                return;

            // A null selection is treated as clearing the pair.
            string selectedName = PairComboBox.SelectedItem as string ?? "<empty>";
            string currentLink = GetLinkName(currentItem);

            // Re-selecting the stored value, including "<empty>" over "<empty>", changes nothing.
            if (string.Equals(selectedName, currentLink, StringComparison.OrdinalIgnoreCase))
                return;

            // Switching straight from one partner to another is refused; the user must clear the
            // pair first. Reloading puts the combo box back on the stored pair.
            if (!IsEmptyLink(currentLink) && !IsEmptyLink(selectedName))
            {
                MessageBox.Show(
                    "Set the current OPC connection to <empty> before selecting another connector.",
                    "OPC Connection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                LoadPairOptions();
                return;
            }

            // Null when "<empty>" was chosen or when no connector has that name.
            DrawingItem? target = FindOpc(selectedName);

            // On failure the message is shown and the list is reloaded, so the combo box again
            // shows the stored pair.
            if (!OffPageConnectionCore.TryChangePair(AllItems, currentItem, target, out DrawingItem? removedPsed, out string message))
            {
                MessageBox.Show(message, "OPC Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadPairOptions();
                return;
            }

            // TryChangePair may return an item to be removed, and it is deleted through the main
            // window without asking.
            if (removedPsed != null && Application.Current.MainWindow is MainWindow deleteWindow)
                deleteWindow.DeletePsedWithoutConfirmation(removedPsed);

            // Roles are reset and sheet links synced before statuses are recomputed, so the checks
            // see the new pairing.
            OffPageConnectionCore.ResetUnusedOpcRoles(AllItems);

            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.SyncOpcSheetLinkInfo(true);

            RefreshAllOpccErrors(AllItems);
            LineCalculation.RefreshOpenWindowsByType("opcc");

            var calculation = new LineCalculation();
            calculation.SelectConnectorCalculationDirection(AllItems, null);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            WinHelper.MarkDirty("OPC pair changed (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Runs checks in a fixed order and stops at the first failure, writing its code into
        /// Data[1091]. The checks are: pair information exists, the partner is found, both sides
        /// share a pair id and link to each other, one side is a sender and the other a receiver,
        /// and the sender's master pipe or the receiver's psed item points back to this item. If
        /// all pass, the success code is written. Every path ends in ApplyOpccState.
        /// </summary>
        public static void CheckOpccErrors(DrawingItem item, List<DrawingItem> allItems)
        {
            if (item?.Data == null || !OffPageConnectionCore.IsOpc(item))
                return;

            while (item.Data.Count <= 1091)
                item.Data.Add("");

            // After the padding above, the Count test always passes.
            string linkName = item.Data.Count > 11 ? item.Data[11]?.Trim() ?? "" : "";

            // Either a non-blank OpcPairId or a real link name counts as pair information.
            bool hasPairInfo = !string.IsNullOrWhiteSpace(item.OpcPairId) ||
                               (!string.IsNullOrWhiteSpace(linkName) &&
                                !string.Equals(linkName, "<empty>", StringComparison.OrdinalIgnoreCase));

            if (!hasPairInfo)
            {
                item.Data[1091] = "opccN101";
                ApplyOpccState(item);
                return;
            }

            DrawingItem? paired = OffPageConnectionCore.GetPairedOpc(allItems, item);
            if (paired == null)
            {
                item.Data[1091] = "opccN102";
                ApplyOpccState(item);
                return;
            }

            // Both ids must be non-blank and equal ignoring case. The link must also run both
            // ways: for example, A.Data[11] = "B" and B.Data[11] = "A". That comparison uses the
            // untrimmed values.
            bool samePairId = !string.IsNullOrWhiteSpace(item.OpcPairId) &&
                              !string.IsNullOrWhiteSpace(paired.OpcPairId) &&
                              string.Equals(item.OpcPairId, paired.OpcPairId, StringComparison.OrdinalIgnoreCase);

            bool mutualLink = item.Data.Count > 11 && paired.Data.Count > 11 &&
                              string.Equals(item.Data[11], paired.Data[2], StringComparison.OrdinalIgnoreCase) &&
                              string.Equals(paired.Data[11], item.Data[2], StringComparison.OrdinalIgnoreCase);

            if (!samePairId || !mutualLink)
            {
                item.Data[1091] = "opccN103";
                ApplyOpccState(item);
                return;
            }

            // Two unknown-role items, or two senders, fail here.
            bool rolesMatch =
                (OffPageConnectionCore.IsOpcs(item) && OffPageConnectionCore.IsOpcr(paired)) ||
                (OffPageConnectionCore.IsOpcr(item) && OffPageConnectionCore.IsOpcs(paired));

            if (!rolesMatch)
            {
                item.Data[1091] = "opccN104";
                ApplyOpccState(item);
                return;
            }

            if (OffPageConnectionCore.IsOpcs(item))
            {
                // The master pipe is looked up by pair id, and its ConnectedOpcId must equal this
                // item's Id.
                DrawingItem? masterPipe = OffPageConnectionCore.GetMasterPipe(allItems, item.OpcPairId);
                if (masterPipe == null ||
                    !string.Equals(masterPipe.ConnectedOpcId, item.Id, StringComparison.OrdinalIgnoreCase))
                {
                    item.Data[1091] = "opccN105";
                    ApplyOpccState(item);
                    return;
                }
            }
            else if (OffPageConnectionCore.IsOpcr(item))
            {
                DrawingItem? psed = OffPageConnectionCore.GetPsed(allItems, item.OpcPairId);
                if (psed == null ||
                    !string.Equals(psed.ConnectedOpcId, item.Id, StringComparison.OrdinalIgnoreCase))
                {
                    item.Data[1091] = "opccN106";
                    ApplyOpccState(item);
                    return;
                }
            }

            item.Data[1091] = "opccR101";
            ApplyOpccState(item);
        }

        /// <summary>
        /// Ignores calls for any item other than the one this window shows. Data[1091] may hold
        /// several comma-separated codes; each known code whose message has at least three comma
        /// fields adds a bullet from field 0.
        /// </summary>
        public void ShowOpccErrorUI(DrawingItem item)
        {
            if (!ReferenceEquals(currentItem, item))
                return;

            string[] codes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // With no codes at all, a fixed "Unknown Status" is shown on a translucent green
            // background.
            if (codes.Length == 0)
            {
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
                return;
            }

            var descriptions = new List<string>();
            string? statusText = null;
            Brush background = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
            Brush foreground = Brushes.Black;

            foreach (string code in codes)
            {
                if (!AppSettings.ErrorMessages.TryGetValue(code, out string? message))
                    continue;

                string[] parts = message.Split(',');
                if (parts.Length < 3)
                    continue;

                descriptions.Add("• " + parts[0].Trim());

                // Only the first code sets the colours and the status text. If that first code is
                // unknown, the defaults of translucent red and black remain and the status text
                // stays null.
                if (code != codes[0])
                    continue;

                try
                {
                    // A colour string that fails to parse is ignored. Anything assigned before the
                    // failing conversion is kept.
                    background = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim())!;
                    foreground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim())!;
                    statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
                }
                catch
                {
                }
            }

            ErrorDescriptionBox.Text = string.Join("\n", descriptions);
            StatusTextBlock.Text = statusText;
            StatusTextBlock.Background = background;
            StatusTextBlock.Foreground = foreground;
        }

        /// <summary>
        /// Iterates over a copy of the connector list, so changes to allItems during the checks
        /// cannot break the enumeration.
        /// </summary>
        public static void RefreshAllOpccErrors(List<DrawingItem> allItems)
        {
            if (allItems == null)
                return;

            foreach (DrawingItem opc in allItems.Where(OffPageConnectionCore.IsOpc).ToList())
                CheckOpccErrors(opc, allItems);
        }

        /// <summary>
        /// Only the first code counts: field 3 of its message, when at least four fields exist,
        /// goes into Data[122]. The shape is redrawn even when the code is not found, but there is
        /// no redraw when Data is too short or the code is blank.
        /// </summary>
        public static void ApplyOpccState(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 1091)
                return;

            string code = (item.Data[1091] ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? "";

            if (string.IsNullOrWhiteSpace(code))
                return;

            if (AppSettings.ErrorMessages.TryGetValue(code, out string? message))
            {
                string[] parts = message.Split(',');
                if (parts.Length >= 4)
                    item.Data[122] = parts[3].Trim();
            }

            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.DrawShapeByName(item.Data[2]);
        }

        /// <summary>
        /// Lets other code point this open window at an item and refill it, padding that item's
        /// Data first.
        /// </summary>
        public void opccRefreshFromData(DrawingItem item)
        {
            if (item?.Data == null)
                return;

            currentItem = item;
            Tag = item;

            EnsureDataDefaults();
            RefreshFromData();
        }

        /// <summary>
        /// Enter commits the typed name, and Escape restores the stored name. Both clear focus and
        /// set the skip flag.
        /// </summary>
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                skipNextLostKeyboardFocus = true;
                NameUpdate();
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                skipNextLostKeyboardFocus = true;
                NameBox.Text = currentItem.Data[2];
                NameBox.Select(0, 0);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return;
            }

            string newName = NameBox.Text?.Trim() ?? "";
            string oldName = currentItem.Data[2];

            // The trimmed text is compared with the stored name, so adding only surrounding spaces
            // does not trigger a rename.
            if (string.Equals(newName, oldName, StringComparison.Ordinal))
                return;

            NameUpdate();
        }

        private void NameUpdate()
        {
            string newName = NameBox.Text?.Trim() ?? "";
            string oldName = currentItem.Data[2];

            // When the rename is rejected, the box shows the old name again.
            if (!DrawingItem.NameUpdateShape(AllItems, oldName, newName))
                NameBox.Text = oldName;
        }

        private void MemoBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            SaveMemo();
        }

        private void SaveMemo()
        {
            // Blank memo text and a blank stored memo both normalise to "<empty>", so clearing an
            // already blank memo is not a change. Non-blank text is stored untrimmed.
            string newMemo = string.IsNullOrWhiteSpace(MemoBox.Text) ? "<empty>" : MemoBox.Text;
            string oldMemo = string.IsNullOrWhiteSpace(currentItem.Data[203]) ? "<empty>" : currentItem.Data[203];

            if (string.Equals(newMemo, oldMemo, StringComparison.Ordinal))
                return;

            currentItem.Data[203] = newMemo;

            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.RefreshDataGrid(currentItem.Data[2], true, false);

            WinHelper.MarkDirty("OPC memo changed (" + currentItem.Data[2] + ")");
        }

        private void opccWindow_Closing(object? sender, CancelEventArgs e)
        {
            // The name is committed here only while NameBox still has focus, since its focus-loss
            // handler may not run before the window closes. SaveMemo returns early when nothing
            // changed.
            if (NameBox.IsKeyboardFocusWithin)
                NameUpdate();

            SaveMemo();
        }

        /// <summary>
        /// Escape first closes an open drop-down. Inside a text box or combo box it is left
        /// unhandled, so controls such as NameBox handle it themselves. Anywhere else it closes the
        /// window.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            if (PairComboBox.IsDropDownOpen)
            {
                PairComboBox.IsDropDownOpen = false;
                e.Handled = true;
                return;
            }

            IInputElement focused = Keyboard.FocusedElement;
            if (focused is TextBox || focused is ComboBox)
                return;

            e.Handled = true;
            Close();
        }

        private static bool IsEmptyLink(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ||
                   string.Equals(value, "<empty>", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed Data[11], or "&lt;empty&gt;" when the item or slot is missing or
        /// blank.
        /// </summary>
        private static string GetLinkName(DrawingItem? item)
        {
            if (item?.Data == null || item.Data.Count <= 11 || IsEmptyLink(item.Data[11]))
                return "<empty>";

            return item.Data[11].Trim();
        }

        /// <summary>
        /// Matches the untrimmed Data[2] ignoring case and returns the first connector found.
        /// </summary>
        private DrawingItem? FindOpc(string tag)
        {
            if (IsEmptyLink(tag))
                return null;

            return AllItems.FirstOrDefault(item =>
                OffPageConnectionCore.IsOpc(item) &&
                string.Equals(item.Data[2], tag, StringComparison.OrdinalIgnoreCase));
        }
    }
}
