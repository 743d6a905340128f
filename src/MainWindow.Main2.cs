/*
 * Opens the shared color picker next to the clicked control to choose the annotation text, line or
 * fill color. When a color is chosen, its callback stores the color, applies it to the target
 * annotations with a change description, and re-syncs the swatch highlight. The line and fill
 * pickers also pass a callback that stores Transparent, the stored form of "no line" or "no fill".
 * The text picker passes null for that callback. All three pickers pass RefreshFormatColorPalette
 * as their last argument.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fluent;
using OBLELIX.Controls;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.ViewModels;
using Application = System.Windows.Application;
using Button = Fluent.Button;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        private void PickTextColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not UIElement host) return;
            // The picker opens with the current text color as its initial value.
            _phaserColorPicker.Show(host, SelectedFontColorAnno, selected =>
            {
                SelectedFontColorAnno = selected;
                ApplyCurrentAnnoPropertiesToTargets("text", "Annotation text color changed");
                SyncAnnoColorHighlight("text");
            }, false, "No Color", null, RefreshFormatColorPalette);
        }

        private void PickLineColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not UIElement host) return;
            _phaserColorPicker.Show(host, SelectedLineColorAnno, selected =>
            {
                SelectedLineColorAnno = selected;
                ApplyCurrentAnnoPropertiesToTargets("line", "Annotation line color changed");
                SyncAnnoColorHighlight("line");
            }, true, "No Line", () =>
            {
                SelectedLineColorAnno = Colors.Transparent;
                ApplyCurrentAnnoPropertiesToTargets("line", "Annotation line removed");
                SyncAnnoColorHighlight("line");
            }, RefreshFormatColorPalette);
        }

        private void PickFillColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not UIElement host) return;
            _phaserColorPicker.Show(host, SelectedFillColorAnno, selected =>
            {
                SelectedFillColorAnno = selected;
                ApplyCurrentAnnoPropertiesToTargets("fill", "Annotation fill color changed");
                SyncAnnoColorHighlight("fill");
            }, true, "No Fill", () =>
            {
                SelectedFillColorAnno = Colors.Transparent;
                ApplyCurrentAnnoPropertiesToTargets("fill", "Annotation fill removed");
                SyncAnnoColorHighlight("fill");
            }, RefreshFormatColorPalette);
        }
    }
}
