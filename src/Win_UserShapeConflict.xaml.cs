/*
 * Shows a dialog in which the user settles clashes between user shapes already in the project and
 * incoming ones. Each UserShapeConflictInfo works out once whether the two shapes share fixed
 * geometry. Each UserShapeConflictRow built from it offers all three actions only in that case and
 * Import as New otherwise, and carries scaled previews of both shapes. The window lists the rows
 * and keeps a summary of the chosen actions current, whether one row changes or the apply-to-all
 * box sets them all. Paste fills Decisions with one action per symbol id and closes with a true
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;
using OBLELIX.Models;
using OBLELIX.ViewModels;

namespace OBLELIX
{
    public sealed class UserShapeConflictInfo
    {
        public ProjectUserShape Existing { get; }
        public ProjectUserShape Incoming { get; }
        public bool HasSameFixedGeometry { get; }

        public UserShapeConflictInfo(ProjectUserShape existing, ProjectUserShape incoming)
        {
            Existing = existing ?? throw new ArgumentNullException(nameof(existing));
            Incoming = incoming ?? throw new ArgumentNullException(nameof(incoming));
            HasSameFixedGeometry = HasSameImmutableGeometry(Existing, Incoming);
        }

        /// <summary>
        /// Geometry counts as the same when the base type matches ignoring case, width and height
        /// differ by at most 1e-6, and connectors match by name and position. Connector order does
        /// not matter: {B(1,2), A(0,0)} against {a(0,0), b(1,2)} sorts both to A then B and returns
        /// true.
        /// </summary>
        private static bool HasSameImmutableGeometry(ProjectUserShape existing, ProjectUserShape incoming)
        {
            if (!string.Equals(existing.BaseType, incoming.BaseType, StringComparison.OrdinalIgnoreCase))
                return false;

            if (Math.Abs(existing.Width - incoming.Width) > 0.000001 ||
                Math.Abs(existing.Height - incoming.Height) > 0.000001)
                return false;

            // A null connector list counts as empty, so two shapes without connectors still match.
            // OrderBy is stable, so connectors with duplicate names keep their list order when
            // paired.
            var existingConnectors = (existing.Connectors ?? new List<ProjectUserShapeConnector>()).OrderBy(connector => connector.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var incomingConnectors = (incoming.Connectors ?? new List<ProjectUserShapeConnector>()).OrderBy(connector => connector.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (existingConnectors.Count != incomingConnectors.Count)
                return false;

            for (int i = 0; i < existingConnectors.Count; i++)
            {
                var left = existingConnectors[i];
                var right = incomingConnectors[i];
                if (!string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (Math.Abs(left.X - right.X) > 0.000001 || Math.Abs(left.Y - right.Y) > 0.000001)
                    return false;
            }

            return true;
        }
    }

    public sealed class UserShapeConflictRow : INotifyPropertyChanged
    {
        public const string UseExistingText = "Use Existing";
        public const string ImportAsNewText = "Import as New";
        public const string ReplaceExistingText = "Replace Existing";

        /// <summary>
        /// Every row starts at Import as New, the one action that is offered whatever the geometry.
        /// </summary>
        private string _selectedAction = ImportAsNewText;

        public string DisplayName { get; }
        public string SymbolId { get; }
        public FrameworkElement ExistingPreview { get; }
        public FrameworkElement IncomingPreview { get; }
        public IReadOnlyList<string> ActionOptions { get; }
        public string ActionNote { get; }

        public string SelectedAction
        {
            get => _selectedAction;
            set
            {
                // Setting the same text again raises no PropertyChanged, so the window does not
                // redo its summary needlessly.
                if (string.Equals(_selectedAction, value, StringComparison.Ordinal))
                    return;
                _selectedAction = value;
                OnPropertyChanged();
            }
        }

        public UserShapeConflictRow(UserShapeConflictInfo conflict)
        {
            // Falls back to the symbol id when the incoming display name is null, empty or
            // whitespace.
            DisplayName = string.IsNullOrWhiteSpace(conflict.Incoming.DisplayName)
                ? conflict.Incoming.SymbolId
                : conflict.Incoming.DisplayName;
            SymbolId = conflict.Incoming.SymbolId;
            ExistingPreview = CreatePreview(conflict.Existing);
            IncomingPreview = CreatePreview(conflict.Incoming);

            // Use Existing and Replace Existing are offered only when fixed geometry matches.
            // Otherwise the row is limited to Import as New and the note says why.
            if (conflict.HasSameFixedGeometry)
            {
                ActionOptions = new[] { UseExistingText, ImportAsNewText, ReplaceExistingText };
                ActionNote = "";
            }
            else
            {
                ActionOptions = new[] { ImportAsNewText };
                ActionNote = "Fixed geometry differs. Import as New only.";
            }
        }

        /// <summary>
        /// Maps the chosen text back to the enum. Any text other than the two named ones, null
        /// included, gives ImportAsNew.
        /// </summary>
        public UserShapeConflictAction GetAction()
        {
            return SelectedAction switch
            {
                UseExistingText => UserShapeConflictAction.UseExisting,
                ReplaceExistingText => UserShapeConflictAction.ReplaceExisting,
                _ => UserShapeConflictAction.ImportAsNew
            };
        }

        private static FrameworkElement CreatePreview(ProjectUserShape userShape)
        {
            try
            {
                var xaml = userShape.XamlText ?? "";
                // Main colour and brush resource references are swapped for a fixed colour
                // literal, so the markup can be parsed on its own without the resources it names.
                xaml = Regex.Replace(xaml, @"\{StaticResource\s+MainColor\s*\}", "#5B9BD5", RegexOptions.IgnoreCase);
                xaml = Regex.Replace(xaml, @"\{StaticResource\s+MainBrush\s*\}", "#5B9BD5", RegexOptions.IgnoreCase);

                // The root must be a Viewbox. Any other root, or markup that fails to parse, lands
                // in the catch below.
                if (XamlReader.Parse(xaml, useRestrictiveXamlReader: true) is not Viewbox viewbox)
                    throw new InvalidOperationException("The symbol root element is not a Viewbox.");

                // Stored sizes replace the markup's own only when positive. A zero or negative
                // width keeps whatever the parsed Viewbox had.
                viewbox.Width = userShape.Width > 0 ? userShape.Width : viewbox.Width;
                viewbox.Height = userShape.Height > 0 ? userShape.Height : viewbox.Height;

                // The shape is wrapped in a fixed 130 by 88 box that scales it uniformly both up
                // and down. It takes no hit tests, so a preview never catches clicks meant for the
                // row.
                return new Viewbox
                {
                    Width = 130,
                    Height = 88,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.Both,
                    Child = viewbox,
                    IsHitTestVisible = false
                };
            }
            catch (Exception ex)
            {
                // Any failure becomes a small text block with the exception message, so one bad
                // shape does not stop the dialog from opening.
                return new TextBlock
                {
                    Width = 130,
                    Text = "Preview unavailable\n" + ex.Message,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.DarkRed,
                    FontSize = 10
                };
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public partial class Win_UserShapeConflict : Window
    {
        /// <summary>
        /// Set while apply-to-all rewrites every row, so that each row's change does not recount
        /// the summary.
        /// </summary>
        private bool _isApplyingAll;

        public ObservableCollection<UserShapeConflictRow> Rows { get; } = new();
        public IReadOnlyDictionary<string, UserShapeConflictAction> Decisions { get; private set; }
            = new Dictionary<string, UserShapeConflictAction>(StringComparer.OrdinalIgnoreCase);

        public Win_UserShapeConflict(IEnumerable<UserShapeConflictInfo> conflicts)
        {
            InitializeComponent();
            DataContext = this;

            // Rows are sorted by the incoming display name and then by symbol id, both ignoring
            // case. A blank display name therefore sorts before named ones, even though the row
            // shows its symbol id.
            foreach (var conflict in conflicts.OrderBy(item => item.Incoming.DisplayName, StringComparer.OrdinalIgnoreCase)
                                               .ThenBy(item => item.Incoming.SymbolId, StringComparer.OrdinalIgnoreCase))
            {
                var row = new UserShapeConflictRow(conflict);
                row.PropertyChanged += Row_PropertyChanged;
                Rows.Add(row);
            }

            ApplyToAllComboBox.ItemsSource = new[]
            {
                UserShapeConflictRow.UseExistingText,
                UserShapeConflictRow.ImportAsNewText,
                UserShapeConflictRow.ReplaceExistingText
            };
            // Import as New is preselected, which matches every row's starting action.
            ApplyToAllComboBox.SelectedItem = UserShapeConflictRow.ImportAsNewText;
            UpdateSummary();
        }

        private void ApplyToAllComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isApplyingAll || ApplyToAllComboBox.SelectedItem is not string selectedAction)
                return;

            _isApplyingAll = true;
            try
            {
                foreach (var row in Rows)
                {
                    // A row that does not offer the chosen action gets Import as New. For example,
                    // choosing Use Existing leaves a row with different geometry on Import as New.
                    row.SelectedAction = row.ActionOptions.Contains(selectedAction, StringComparer.Ordinal)
                        ? selectedAction
                        : UserShapeConflictRow.ImportAsNewText;
                }
            }
            finally
            {
                // Reset in finally so a throw inside the loop cannot leave row updates muted for
                // good.
                _isApplyingAll = false;
            }

            // A single recount after the bulk change stands in for the recounts the guard
            // suppressed.
            UpdateSummary();
        }

        private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_isApplyingAll && e.PropertyName == nameof(UserShapeConflictRow.SelectedAction))
                UpdateSummary();
        }

        private void UpdateSummary()
        {
            // Each count goes through GetAction, so a row with unrecognised text is counted as
            // Import as New.
            int useExisting = Rows.Count(row => row.GetAction() == UserShapeConflictAction.UseExisting);
            int importAsNew = Rows.Count(row => row.GetAction() == UserShapeConflictAction.ImportAsNew);
            int replace = Rows.Count(row => row.GetAction() == UserShapeConflictAction.ReplaceExisting);
            SummaryTextBlock.Text =
                $"{Rows.Count} symbol conflict{(Rows.Count == 1 ? "" : "s")} found    " +
                $"Use Existing: {useExisting}    Import as New: {importAsNew}    Replace Existing: {replace}";
        }

        private void PasteButton_Click(object sender, RoutedEventArgs e)
        {
            // Decisions is keyed by symbol id ignoring case. Two rows whose ids differ only in
            // case, or a null id, make ToDictionary throw before the dialog closes.
            Decisions = Rows.ToDictionary(row => row.SymbolId, row => row.GetAction(), StringComparer.OrdinalIgnoreCase);
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Decisions is left as it was, an empty map unless Paste ran before.
            DialogResult = false;
        }
    }
}
