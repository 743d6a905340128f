/*
 * Builds DataGrid columns whose cells bind to a row indexer by key, and supplies the event
 * handlers those cells use to start and finish edits. The two text-column builders return custom
 * column subclasses with either an explicit-update binding or a converter-driven multi-binding.
 * The template-column builder nests each cell in a named ContentPresenter whose template is
 * swapped between text, combo and check layouts by DataTriggers on UseCombo and UseCheck, once for
 * display and once for editing. Combo and check editors push their value to the source at once,
 * then queue cell and row commits on the dispatcher at Background priority so dependent values
 * settle first. FindAncestor walks the visual tree so every handler can locate its owning cell and
 * grid from the element that raised the event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace OBLELIX.Helpers;
/// <summary>
/// Static holder for the column builders, the IsHoverComboColumn attached property and the
/// routed-event handlers that the built templates attach by method reference.
/// </summary>
public static class DataGridColumnFactory
{
    /// <summary>
    /// Returns a plain text column over the row indexer; for indexKey "Xloc" the binding path
    /// becomes "[Xloc]", so each row is read through its indexer with that key.
    /// </summary>
    public static DataGridTextColumn MakeIndexedValueColumn(
        string header,
        string indexKey,
        Style?  showStyle,
        Style?  editStyle)
    {
        // With an Explicit trigger, typing never reaches the source; the value is written only
        // when UpdateSource is called on this binding, as a cell commit does.
        var bind = new Binding($"[{indexKey}]")
        {
            Mode                 = BindingMode.TwoWay,
            UpdateSourceTrigger  = UpdateSourceTrigger.Explicit,
        };

        // showStyle is handed to the column constructor rather than assigned to ElementStyle,
        // unlike the formatted builder below.
        var col = new MatrixReadOnlyTextColumn(indexKey, showStyle)
        {
            Header  = header,
            Binding = bind,
            Width   = new DataGridLength(80)
        };

        // A null editStyle leaves the column's default TextBox editing style in place.
        if (editStyle is not null)
            col.EditingElementStyle = editStyle;

        return col;
    }

    /// <summary>
    /// Returns a text column whose display text comes from PrecisionTwoWayConverter fed by the
    /// indexed value and the row's QuantityKey.
    /// </summary>
    public static DataGridTextColumn MakeIndexedFormattedValueColumn(
        string header,
        string indexKey,
        Style? showStyle,
        Style? editStyle)
    {
        // Both the multi-binding and its parts are OneWay, so no value flows back to the source
        // through this binding.
        var bind = new MultiBinding
        {
            Converter = new PrecisionTwoWayConverter(),
            Mode = BindingMode.OneWay
        };

        bind.Bindings.Add(new Binding($"[{indexKey}]")
        {
            Mode = BindingMode.OneWay
        });

        // QuantityKey is read from the same row object, so a change to it reruns the converter and
        // reformats the cell without touching the indexed value.
        bind.Bindings.Add(new Binding("QuantityKey")
        {
            Mode = BindingMode.OneWay
        });

        // Only the key is passed to this column type; styles are assigned afterwards and only when
        // supplied, so null arguments keep the defaults.
        var col = new ResultCriteriaTextColumn(indexKey)
        {
            Header = header,
            Binding = bind,
            Width = new DataGridLength(80)
        };

        if (showStyle is not null)
        {
            col.ElementStyle = showStyle;
        }

        if (editStyle is not null)
        {
            col.EditingElementStyle = editStyle;
        }

        return col;
    }

    /// <summary>
    /// Returns a template column whose cell shows text, a combo-style text-plus-button, or a
    /// checkbox depending on the row's UseCombo and UseCheck flags, with matching editors for edit
    /// mode.
    /// </summary>
    public static DataGridTemplateColumn MakeIndexedValueComboCheckColumn(
        string header,
        string indexKey,
        Style showStyle,
        Style editTextStyle,
        Style? editComboStyle = null,
        Style? editCheckStyle = null,
        IValueConverter? checkConverter = null)
    {
        /* ---------------- ReadOnly viewer ---------------- */
        var readTpl = new DataTemplate();
        {
            var tbFactory = new FrameworkElementFactory(typeof(TextBlock));
            // The Style property is not set directly; it is bound through
            // MatrixReadOnlyBindingFactory.MakeStyleBinding with this key and showStyle.
            if (showStyle is not null)
                tbFactory.SetBinding(FrameworkElement.StyleProperty, MatrixReadOnlyBindingFactory.MakeStyleBinding(indexKey, showStyle));
            // Three inputs feed PrecisionByQuantityConverter: the indexed value, QuantityKey and
            // PrecisionOverride, and a change to any one of them rereads the text.
            var multi = new MultiBinding
            {
                Converter = new PrecisionByQuantityConverter(),
                Mode = BindingMode.OneWay
            };
            multi.Bindings.Add(new Binding($"[{indexKey}]"));
            multi.Bindings.Add(new Binding("QuantityKey"));
            multi.Bindings.Add(new Binding("PrecisionOverride"));

            tbFactory.SetBinding(TextBlock.TextProperty, multi);
            readTpl.VisualTree = tbFactory;
        }

        /* ---------------- ConboBoxEdit ---------------- */
        var comboTpl = new DataTemplate();
        {
            // Default Stack
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            // Text and button sit side by side, pushed to the right edge of the cell.
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            stack.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                        HorizontalAlignment.Right);

            // Default Text
            var txtFactory = new FrameworkElementFactory(typeof(TextBlock));
            if (showStyle is not null)
                txtFactory.SetBinding(FrameworkElement.StyleProperty,
                    MatrixReadOnlyBindingFactory.MakeStyleBinding(indexKey, showStyle));
            // Being set in the template, this Transparent background outranks a Background setter
            // in the bound style.
            txtFactory.SetValue(TextBlock.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            var txtBind = new MultiBinding
            {
                Converter = new PrecisionByQuantityConverter(),
                Mode = BindingMode.OneWay
            };
            txtBind.Bindings.Add(new Binding($"[{indexKey}]"));
            txtBind.Bindings.Add(new Binding("QuantityKey"));
            txtBind.Bindings.Add(new Binding("PrecisionOverride"));
            txtFactory.SetBinding(TextBlock.TextProperty,
                                  txtBind);

            // Default Button
            var btnFactory = new FrameworkElementFactory(typeof(Button));
            // The button style is looked up by resource key; if that key is absent the button
            // keeps its default look.
            if (Application.Current.TryFindResource("GridComboHoverButtonStyle") is Style hoverStyle)
            {
                btnFactory.SetValue(FrameworkElement.StyleProperty, hoverStyle);
            }
            // Whether the button is enabled comes from the read-only binding factory for this key.
            btnFactory.SetBinding(UIElement.IsEnabledProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            // Clicking the button runs OnComboHoverButtonClick, which makes this cell current and
            // puts the grid into edit mode.
            btnFactory.AddHandler(Button.ClickEvent,
                                new RoutedEventHandler(OnComboHoverButtonClick));

            stack.AppendChild(txtFactory);
            stack.AppendChild(btnFactory);

            comboTpl.VisualTree = stack;
        }

        /* ---------------- CheckBoxEdit ---------------- */
        var checkTpl = new DataTemplate();
        {
            // The display-mode checkbox is live: its binding is two-way with PropertyChanged, so a
            // click writes the value even before the cell enters edit mode.
            var chkFactory = new FrameworkElementFactory(typeof(CheckBox));
            chkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                            HorizontalAlignment.Center);
            chkFactory.SetValue(FrameworkElement.VerticalAlignmentProperty,
                            VerticalAlignment.Center);

            // base binding
            var baseBind = new Binding($"[{indexKey}]")
            {
                Mode                = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };

            // optional converter injection
            if (checkConverter is not null)
                baseBind.Converter = checkConverter;

            chkFactory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, baseBind);
            chkFactory.SetBinding(UIElement.IsEnabledProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            chkFactory.SetBinding(UIElement.IsHitTestVisibleProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            chkFactory.SetBinding(UIElement.OpacityProperty, MatrixReadOnlyBindingFactory.MakeOpacityBinding(indexKey));
            // The Click handler forces the source update and then queues the cell and row commit.
            chkFactory.AddHandler(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent,               // use Click instead of custom event
                new RoutedEventHandler(OnCheckChangedCommit));
            checkTpl.VisualTree = chkFactory;
        }

        /* ---------- outer view-presenter: trigger on UseCombo ---------- */
        var presenterTpl = new DataTemplate();

        // The Name lets the trigger setters below reach this presenter through their TargetName.
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.Name = "PART_ViewPresenter";
        // readTpl is the fallback template, used while neither trigger matches.
        presenterFactory.SetValue(ContentPresenter.ContentTemplateProperty, readTpl);
        presenterTpl.VisualTree = presenterFactory;

        // DataTrigger: when UseCombo is true, override the template
        var comboTrigger = new DataTrigger
        {
            Binding = new Binding("UseCombo"),
            Value = true
        };

        // When UseCombo is true, the text-plus-button layout replaces the read-only text.
        comboTrigger.Setters.Add(
            new Setter(ContentPresenter.ContentTemplateProperty, comboTpl, "PART_ViewPresenter"));
        presenterTpl.Triggers.Add(comboTrigger);

        // DataTrigger: when UseCheck is true, override the template
        var checkTrigger = new DataTrigger
        {
            Binding = new Binding("UseCheck"),
            Value = true
        };

        // This trigger is added after the combo trigger, so when both UseCombo and UseCheck are
        // true the later one wins and the checkbox is shown.
        checkTrigger.Setters.Add(
            new Setter(ContentPresenter.ContentTemplateProperty, checkTpl, "PART_ViewPresenter"));
        presenterTpl.Triggers.Add(checkTrigger);
        /* ========================================================== */

        /* ---------------- TextBoxEdit ---------------- */
        var textEditTpl = new DataTemplate();
        {
            // base binding
            var baseBind = new Binding($"[{indexKey}]")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.Explicit
            };

            var txtFactory = new FrameworkElementFactory(typeof(TextBox));
            // The style is applied only when its TargetType is exactly TextBox; a style aimed at
            // any other type is ignored.
            if (editTextStyle is not null && editTextStyle.TargetType == typeof(TextBox))
                txtFactory.SetValue(FrameworkElement.StyleProperty, editTextStyle);
            txtFactory.SetBinding(TextBox.TextProperty, baseBind);
            txtFactory.SetBinding(UIElement.IsEnabledProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            txtFactory.SetBinding(UIElement.IsHitTestVisibleProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            txtFactory.SetBinding(UIElement.OpacityProperty, MatrixReadOnlyBindingFactory.MakeOpacityBinding(indexKey));
            textEditTpl.VisualTree = txtFactory;
        }

        /* ---------------- ConboBoxEdit ---------------- */
        var comboEditTpl = new DataTemplate();
        {
            // SelectedItem is bound two-way with PropertyChanged, so picking an item writes the
            // indexed value at once.
            var comboFactory = new FrameworkElementFactory(typeof(WorkbookComboBox));
            comboFactory.SetBinding(
                Selector.SelectedItemProperty,
                new Binding($"[{indexKey}]") // Column binding (Source is ActiveSection)
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            // ItemsSource comes from the row's ComboSource, the same object the selection is bound
            // to.
            comboFactory.SetBinding(ItemsControl.ItemsSourceProperty, // DataContext in ComboBox is ActiveSection as well, so we can bind ComboSource as well
                new Binding("ComboSource")
                { Mode = BindingMode.OneWay });

            // A style whose TargetType is exactly ComboBox is accepted for the WorkbookComboBox
            // editor; any other target type is skipped.
            if (editComboStyle is not null && editComboStyle.TargetType == typeof(ComboBox))
                comboFactory.SetValue(FrameworkElement.StyleProperty, editComboStyle);

            comboFactory.SetBinding(UIElement.IsEnabledProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            comboFactory.SetBinding(UIElement.IsHitTestVisibleProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            comboFactory.SetBinding(UIElement.OpacityProperty, MatrixReadOnlyBindingFactory.MakeOpacityBinding(indexKey));

            // On Loaded the combo subscribes its commit-on-close handler and opens its dropdown,
            // so entering edit mode shows the list straight away.
            comboFactory.AddHandler(
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnComboLoadedAttachCommit));

            comboEditTpl.VisualTree = comboFactory;
        }

        /* ---------------- CheckBoxEdit ---------------- */
        var checkEditTpl = new DataTemplate();
        {
            var chkFactory = new FrameworkElementFactory(typeof(CheckBox));
            chkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                            HorizontalAlignment.Center);
            chkFactory.SetValue(FrameworkElement.VerticalAlignmentProperty,
                            VerticalAlignment.Center);

            // base binding
            var baseBind = new Binding($"[{indexKey}]")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };

            // optional converter injection
            if (checkConverter is not null)
                baseBind.Converter = checkConverter;

            chkFactory.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, baseBind);
            chkFactory.SetBinding(UIElement.IsEnabledProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            chkFactory.SetBinding(UIElement.IsHitTestVisibleProperty, MatrixReadOnlyBindingFactory.MakeBoolBinding(indexKey, disabled: true));
            chkFactory.SetBinding(UIElement.OpacityProperty, MatrixReadOnlyBindingFactory.MakeOpacityBinding(indexKey));
            // The edit checkbox style is applied only when its TargetType is exactly CheckBox.
            if (editCheckStyle is not null && editCheckStyle.TargetType == typeof(CheckBox))
                chkFactory.SetValue(FrameworkElement.StyleProperty, editCheckStyle);
            chkFactory.AddHandler(
                System.Windows.Controls.Primitives.ButtonBase.ClickEvent,               // use Click instead of custom event
                new RoutedEventHandler(OnCheckChangedCommit));
            checkEditTpl.VisualTree = chkFactory;
        }

        /* ---------- outer edit-presenter: trigger on UseCombo ---------- */
        var presenterEditTpl = new DataTemplate();

        var presenterEditFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterEditFactory.Name = "PART_EditPresenter";
        // In edit mode the TextBox template is the default until a trigger replaces it.
        presenterEditFactory.SetValue(
            ContentPresenter.ContentTemplateProperty, // the TARGET of the setter
            textEditTpl                               // the NEW separate template
        );
        presenterEditTpl.VisualTree = presenterEditFactory;

        // When UseCombo == true, present comboEditTpl
        var comboEditTrigger = new DataTrigger
        {
            Binding = new Binding("UseCombo"),
            Value = true
        };
        comboEditTrigger.Setters.Add(
            new Setter(
                ContentPresenter.ContentTemplateProperty, // property to change
                comboEditTpl,                             // new value = edit-combo template
                "PART_EditPresenter"                      // must match presenter’s Name
            )
        );
        presenterEditTpl.Triggers.Add(comboEditTrigger);

        // When UseCheck == true, present checkEditTpl
        var checkEditTrigger = new DataTrigger
        {
            Binding = new Binding("UseCheck"),
            Value = true
        };
        // As in display mode, this trigger comes last, so UseCheck outranks UseCombo when both are
        // true.
        checkEditTrigger.Setters.Add(
            new Setter(
                ContentPresenter.ContentTemplateProperty,
                checkEditTpl,
                "PART_EditPresenter"
            )
        );
        presenterEditTpl.Triggers.Add(checkEditTrigger);

        // Build outer template column
        var col = new DataGridTemplateColumn
        {
            Header                   = header,
            CellTemplate             = presenterTpl, // baseline = read-only
            CellEditingTemplate      = presenterEditTpl,
            Width = new DataGridLength(80),
            ClipboardContentBinding = new Binding($"[{indexKey}]")
        };

        return col;
    }

    /// <summary>
    /// Attached flag, false by default, that OnHoverComboBeginningEdit reads from the column to
    /// decide whether a mouse press may start editing.
    /// </summary>
    public static readonly DependencyProperty IsHoverComboColumnProperty =
        DependencyProperty.RegisterAttached(
            "IsHoverComboColumn",
            typeof(bool),
            typeof(DataGridColumnFactory),
            new PropertyMetadata(false));

    public static void SetIsHoverComboColumn(DependencyObject element, bool value)
        => element.SetValue(IsHoverComboColumnProperty, value);

    public static bool GetIsHoverComboColumn(DependencyObject element)
        => (bool)element.GetValue(IsHoverComboColumnProperty);

    /// <summary>
    /// Cancels only mouse-initiated edits on flagged columns; an edit started from the keyboard, or
    /// by BeginEdit from the hover button, is not a MouseButtonEventArgs and goes through.
    /// </summary>
    public static void OnHoverComboBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (e.EditingEventArgs is MouseButtonEventArgs && GetIsHoverComboColumn(e.Column))
        {
            e.Cancel = true; // Disable default begin edit on mouse down
        }
    }

    public static void OnComboHoverButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn)
        {
            return;
        }

        // The search starts at the button itself and climbs through the cell's visual parents.
        var cell = FindAncestor<DataGridCell>(btn);
        var dg = FindAncestor<DataGrid>(btn);

        // Nothing happens outside a grid cell or on a read-only cell, and the click is left
        // unhandled.
        if (cell is null || dg is null || cell.IsReadOnly)
        {
            return;
        }

        // The cell is focused and made current first because BeginEdit acts on the grid's current
        // cell.
        cell.Focus();
        dg.CurrentCell = new DataGridCellInfo(cell);
        if (dg.BeginEdit())          // switch entire row to edit-mode
        {
            e.Handled = true;        // prevent button from consuming event
        }
    }

    /// <summary>
    /// Opens a ComboBox's dropdown once it has loaded, using the same steps as
    /// OnComboLoadedAttachCommit but without subscribing the commit handler.
    /// </summary>
    public static void OpenComboOnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox cb)
        {
            return;
        }

        // Queued at Input priority so the combo has finished loading before it takes focus.
        cb.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // By the time the queued action runs, the combo may have been unloaded, hidden or
            // disabled, and then it is left alone.
            if (!cb.IsLoaded || !cb.IsVisible || !cb.IsEnabled)
            {
                return;
            }

            // Make this ComboBox the focused element in the grid
            cb.Focus();

            // Try to keep keyboard focus on it too, if your DataGrid allows it
            Keyboard.Focus(cb);

            // Open the dropdown
            cb.IsDropDownOpen = true;
        }));
    }

    /// <summary>
    /// Click handler for both checkbox templates: writes IsChecked to the source, then ends editing
    /// for the cell and row.
    /// </summary>
    public static void OnCheckChangedCommit(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe)
        {
            return;
        }

        // Returns early when the checkbox is not inside a DataGrid.
        var dg = FindAncestor<DataGrid>(fe);
        if (dg is null)
        {
            return;
        }

        // Ensure WPF has copied IsChecked into the binding source now.
        var be = fe.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty);
        // With no binding on IsChecked the null-conditional skips the update, and the commit still
        // runs.
        be?.UpdateSource();

        // Defer FullRow/cell commit to let bindings/notifications settle.
        dg.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The grid may have been unloaded before this Background-priority action runs.
            if (!dg.IsLoaded)
            {
                return;
            }

            // The cell commit runs before the row commit, so the row commit sees the committed
            // cell value.
            dg.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            dg.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Loaded handler for the combo editor: subscribes the commit-on-close handler, then focuses
    /// the combo and opens its dropdown.
    /// </summary>
    public static void OnComboLoadedAttachCommit(object? sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox cb)
        {
            return;
        }

        // Removing first keeps exactly one subscription when Loaded fires again for the same
        // combo; removing a handler that was never added does nothing.
        cb.DropDownClosed -= OnComboDropDownClosedCommit; // block duplicate attach
        cb.DropDownClosed += OnComboDropDownClosedCommit;

        // The open step is deferred at Input priority and skipped if the combo is no longer
        // loaded, visible and enabled.
        cb.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (!cb.IsLoaded || !cb.IsVisible || !cb.IsEnabled)
            {
                return;
            }

            // Make this ComboBox the focused element in the grid
            cb.Focus();

            // Try to keep keyboard focus on it too, if your DataGrid allows it
            Keyboard.Focus(cb);

            // Open the dropdown
            cb.IsDropDownOpen = true;
        }));
    }

    /// <summary>
    /// Runs when a combo editor's dropdown closes, whether or not the selection changed, and
    /// commits the cell and the row.
    /// </summary>
    public static void OnComboDropDownClosedCommit(object? sender, EventArgs e)
    {
        if (sender is not ComboBox cb)
        {
            return;
        }

        // Returns early for a combo that is not inside a DataGrid.
        var dg = FindAncestor<DataGrid>(cb);
        if (dg is null)
        {
            return;
        }

        // Ensure the binding source is updated (WPF may defer when bound to Selector.SelectedItem).
        var be = cb.GetBindingExpression(Selector.SelectedItemProperty);
        be?.UpdateSource();

        // Defer commit AFTER property changes propagate (quantity/precision re-eval).
        cb.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Full-row commit persists changes after a recalculation anywhere in the row.
            dg.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            dg.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns the nearest element of type T, checking d itself first, then each visual parent;
    /// returns null once GetParent reaches the root without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T t)
            {
                return t;
            }

            d = VisualTreeHelper.GetParent(d);
        }

        return null;
    }
}
