/*
 * Lists the distinct names of drawing items whose first field starts with CON, SHP or 3DA, filters
 * them by typed text, and hands the chosen name to listeners through events. Results fill on load
 * with an empty query and again from Find or Enter. Locate and a row double-click both send the
 * selected name to RaiseLocate. Escape or Ctrl+F closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using OBLELIX.Models;
using OBLELIX.Helpers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace OBLELIX
{
    public partial class findWindow : Window
    {
        /// <summary>
        /// A null argument becomes an empty list, so the queries here never see a null source.
        /// </summary>
        private readonly List<DrawingItem> _allItems;

        /// <summary>
        /// Cleared and refilled in place rather than replaced, so the list bound through
        /// DataContext updates without rebinding.
        /// </summary>
        public ObservableCollection<string> Results { get; } = new();

        public findWindow(List<DrawingItem> allItems)
        {
            InitializeComponent();
            // Hooked at the preview stage so the closing keys are seen before the focused text box
            // handles them.
            this.PreviewKeyDown += Window_PreviewKeyDown;
            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow, this, 406);
            WinHelper.HookSaveForGlobalWindow(this, 406);
            _allItems = allItems ?? new List<DrawingItem>();
            DataContext = this;

            // Loading and focusing wait for Loaded because the text box can't take keyboard focus
            // before the window is shown; the empty query lists every name.
            Loaded += (s, e) =>
            {
                LoadResults("");
                FindTextBox.Focus();
                Keyboard.Focus(FindTextBox);
            };
        }

        private void LoadResults(string query = "")
        {
            Results.Clear();
            string q = (query ?? "").Trim();

            // Items need at least three fields: field 0, trimmed, picks the kind and field 2,
            // trimmed, is the name. The filter is a case-insensitive substring match, names
            // differing only in case collapse to the first spelling met, and the output is sorted
            // ignoring case: query "ip" over "Pipe", "PIPE", "Tip" gives "Pipe", "Tip".
            var names = _allItems
                .Where(it => it?.Data != null && it.Data.Count > 2)
                .Where(it =>
                    (it.Data[0] ?? "").Trim().StartsWith("CON", StringComparison.OrdinalIgnoreCase) ||
                    (it.Data[0] ?? "").Trim().StartsWith("SHP", StringComparison.OrdinalIgnoreCase) ||
                    (it.Data[0] ?? "").Trim().StartsWith("3DA", StringComparison.OrdinalIgnoreCase) 
                )
                .Select(it => (it.Data[2] ?? "").Trim())
                .Where(name => name.Length > 0)
                .Where(name => q.Length == 0 || name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

            foreach (var name in names)
                Results.Add(name);

            if (Results.Count > 0)
                ResultListBox.SelectedIndex = 0;
        }

        private void Find_Click(object sender, RoutedEventArgs e)
        {
            LoadResults(FindTextBox.Text);
        }

        private void RaiseLocate(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;

            // Takes the first item in list order whose trimmed field 2 equals the name ignoring
            // case; the kind prefix is not checked again here.
            var hit = _allItems.FirstOrDefault(it =>
                it?.Data != null &&
                it.Data.Count > 2 &&
                string.Equals((it.Data[2] ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));

            if (hit == null) return;

            // A 3DA hit raises only the 3D event; any other hit raises both events.
            if (!(hit.Data[0] ?? "").StartsWith("3DA", StringComparison.OrdinalIgnoreCase))
                LocateByNameRequested?.Invoke(name);

            // 3DA は 3D 選択にも投げる
            LocateByNameRequested3D?.Invoke(name);
        }

        public event Action<string> LocateByNameRequested;
        public event Action<string> LocateByNameRequested3D;

        private void Location_Click(object sender, RoutedEventArgs e)
        {
            var name = ResultListBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) return;
            RaiseLocate(name);
        }

        private void FindTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Find_Click(FindButton, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape ||
            (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control))
            {
                e.Handled = true;
                Close();
            }
        }

        private void ResultListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // ダブルクリックした要素が ListBoxItem の内側かを確認（見出し帯などはスルー）
            var dep = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element; reaching the root without a
            // ListBoxItem means the click missed the rows.
            while (dep != null && dep is not ListBoxItem)
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);

            if (dep is not ListBoxItem) return;   // アイテム以外（帯など）なら無視

            var name = ResultListBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) return;

            RaiseLocate(name);
        }

    }
}
