/*
 * Provides a project options window whose event handlers forward each click, focus change and key
 * press to the MainWindow that created it, passing the original sender and event arguments along.
 * The constructor binds the window to that MainWindow, sets the bold, italic and underline toggles
 * from the project's stored values, and opens the requested tab. The window keeps no option state
 * of its own, so the MainWindow's handlers do the work.
 */
using OBLELIX.Models;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace OBLELIX
{
    public partial class Win_Options : Window
    {
        /// <summary>
        /// Target of every forwarded handler and the window's DataContext; it is set once in the
        /// constructor.
        /// </summary>
        private readonly MainWindow _mainWindow;

        public Win_Options(MainWindow mainWindow, ProjectOptionSection initialSection = ProjectOptionSection.Flowsheet)
        {
            // Throwing before InitializeComponent means a window is never built without a
            // MainWindow to forward to.
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));

            InitializeComponent();
            // Assigned after InitializeComponent, so the XAML bindings resolve against the
            // MainWindow's properties.
            DataContext = _mainWindow;
            // Each B, I and U toggle shows the project slot its Tag names, the slot it stores.
            foreach (ToggleButton toggle in new[] { EquipLabelBold, EquipLabelItalic, EquipLabelUnderline, LineLabelBold, LineLabelItalic, LineLabelUnderline, DataGridBold, DataGridItalic, DataGridUnderline })
                toggle.IsChecked = string.Equals(AppSettings.GlobalProjectData.UserSetItem.Data[int.Parse((string)toggle.Tag)], "true", StringComparison.OrdinalIgnoreCase);
            // Runs last, after the toggles are set, so the tab opens already showing the stored
            // styles.
            SelectSection(initialSection);
        }

        public void SelectSection(ProjectOptionSection section)
        {
            // Any value other than TagPrefix or Plot3D, including Flowsheet, falls to the default
            // arm and selects FlowsheetTab.
            MainTabControl.SelectedItem = section switch
            {
                ProjectOptionSection.TagPrefix => TagPrefixTab,
                ProjectOptionSection.Plot3D => Plot3DTab,
                _ => FlowsheetTab
            };
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FlowsheetSizeSet_Click(object sender, RoutedEventArgs e)
        {
            // Passes this window itself to the MainWindow method.
            _mainWindow.OpenFlowsheetSizeSettings(this);
        }

        private void PickBackgroundColor_Click(object sender, RoutedEventArgs e)
        {
            // The sender here is this window's button, so the MainWindow handler receives a
            // control from the options window.
            _mainWindow.PickBackgroundColor_Click(sender, e);
        }

        private void PickGridColor_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.PickGridColor_Click(sender, e);
        }

        private void PickShapeLabelColor_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.PickShapeLabelColor_Click(sender, e);
        }

        private void PickShapeColor_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.PickShapeColor_Click(sender, e);
        }

        private void PickConnectorLabelColor_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.PickConnectorLabelColor_Click(sender, e);
        }

        private void PickConnectorColorOption_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.PickConnectorColorOption_Click(sender, e);
        }

        private void PickDataGridColor_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.PickDataGridColor_Click(sender, e);
        }

        private void StyleToggle_Click(object sender, RoutedEventArgs e)
        {
            // The same handler serves all nine style toggles, so each sender still carries its
            // slot Tag.
            _mainWindow.ToggleProjectStyle_Click(sender, e);
        }

        private void ApplyAllEquipmentAsOption_Click(object sender, RoutedEventArgs e)
        {
            // Forwards to the MainWindow handler under the name it has there.
            _mainWindow.ApplyAllEquipmetAsOption_Click(sender, e);
        }

        private void ApplyAllPipesAsOption_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.ApplyAllPipesAsOption_Click(sender, e);
        }

        private void ApplyAllTablesAsOption_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.ApplyAllTablesAsOption_Click(sender, e);
        }

        private void TagPrefixTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Text in the tag prefix box goes to the MainWindow handler once the box loses focus.
            _mainWindow.TagPrefixTextBox_LostKeyboardFocus(sender, e);
        }

        private void TagPrefixTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            _mainWindow.TagPrefixTextBox_PreviewKeyDown(sender, e);
        }

        private void RestoreDefaultTagPrefixes_Click(object sender, RoutedEventArgs e)
        {
            // The MainWindow handler restores the default tag prefixes.
            _mainWindow.RestoreDefaultTagPrefixes_Click(sender, e);
        }
    }
}
