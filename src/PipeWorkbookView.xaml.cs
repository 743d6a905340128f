/*
 * Code-behind for a workbook view that shows a shared list of drawing items as matrix grids, one
 * group per component kind (PRLI, PRNN, BATL, BRAN, REDU, MVLV, CHEK, STRA). Each kind has
 * editable W sections and an R1 results section, each backed by its own MatrixViewModel. The
 * constructor hooks the same four edit handlers onto every grid, loads the pipe catalog and builds
 * the PRLI grids; other kinds are built only when GetAiWorkbookGrid or GetAiWorkbookReadSource
 * asks for them. An edit runs through the handlers in order: CellEditBeginning fills combo lists,
 * CellEditCommitting validates and may cancel, and CellEditCommitted or BulkEditCompleted passes
 * accepted edits to ProcessLightweightWorkbookEdit. Once loaded, the view publishes itself as
 * Active unless its resources were already released.
 */
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using static OBLELIX.Helpers.WorkbookGridSupport;

namespace OBLELIX
{
    public partial class PipeWorkbookView : UserControl, IDisposable
    {
        // ESSENTIAL
        private List<DrawingItem> AllItems;
        /// <summary>
        /// Set by the Loaded handler and read through the static property, so only the most
        /// recently loaded, unreleased view is reachable this way.
        /// </summary>
        public static PipeWorkbookView Active { get; private set; }

        // PRLI grids + samplesV2
        private readonly MatrixViewModel prliW1VM = new MatrixViewModel();
        /// <summary>
        /// Each W section is an editable grid and R1 is the results grid; only the R1 models are
        /// handed out directly, paired with their grids in GetAiWorkbookReadSource.
        /// </summary>
        private readonly MatrixViewModel prliW2VM = new MatrixViewModel();
        private readonly MatrixViewModel prliW3VM = new MatrixViewModel();
        private readonly MatrixViewModel prliR1VM = new MatrixViewModel();

        // PRNN
        private readonly MatrixViewModel prnnW1VM = new MatrixViewModel();
        private readonly MatrixViewModel prnnW2VM = new MatrixViewModel();
        private readonly MatrixViewModel prnnW3VM = new MatrixViewModel();
        private readonly MatrixViewModel prnnR1VM = new MatrixViewModel();

        // BATL
        private readonly MatrixViewModel batlW1VM = new MatrixViewModel();
        private readonly MatrixViewModel batlW2VM = new MatrixViewModel();
        private readonly MatrixViewModel batlR1VM = new MatrixViewModel();

        // BRAN
        private readonly MatrixViewModel branW1VM = new MatrixViewModel();
        private readonly MatrixViewModel branW2VM = new MatrixViewModel();
        private readonly MatrixViewModel branR1VM = new MatrixViewModel();

        // REDU
        private readonly MatrixViewModel reduW1VM = new MatrixViewModel();
        private readonly MatrixViewModel reduW2VM = new MatrixViewModel();
        private readonly MatrixViewModel reduR1VM = new MatrixViewModel();

        // MVLV grids + samplesV2
        private readonly MatrixViewModel mvlvW1VM = new MatrixViewModel();
        private readonly MatrixViewModel mvlvW2VM = new MatrixViewModel();
        private readonly MatrixViewModel mvlvW3VM = new MatrixViewModel();
        private readonly MatrixViewModel mvlvR1VM = new MatrixViewModel();

        // CHEK
        private readonly MatrixViewModel chekW1VM = new MatrixViewModel();
        private readonly MatrixViewModel chekW2VM = new MatrixViewModel();
        private readonly MatrixViewModel chekR1VM = new MatrixViewModel();

        // STRA
        private readonly MatrixViewModel straW1VM = new MatrixViewModel();
        private readonly MatrixViewModel straW2VM = new MatrixViewModel();
        private readonly MatrixViewModel straR1VM = new MatrixViewModel();

        // Lazy guards
        private bool _prliBuilt, _prnnBuilt, _batlBuilt, _branBuilt, _reduBuilt, _mvlvBuilt, _chekBuilt, _straBuilt;

        // Hooks/proxies
        // Each grid section has its own horizontal sync group.
        // Keep them separate: PRLI will not scroll PRNN, and Mvlv/Chek will not scroll Stra.
        private readonly WorkbookGridHorizontalScrollSyncGroup _prliSync = new WorkbookGridHorizontalScrollSyncGroup();
        private readonly WorkbookGridHorizontalScrollSyncGroup _prnnSync = new WorkbookGridHorizontalScrollSyncGroup();
        private readonly WorkbookGridHorizontalScrollSyncGroup _batlSync = new WorkbookGridHorizontalScrollSyncGroup();
        private readonly WorkbookGridHorizontalScrollSyncGroup _branSync = new WorkbookGridHorizontalScrollSyncGroup();
        private readonly WorkbookGridHorizontalScrollSyncGroup _reduSync = new WorkbookGridHorizontalScrollSyncGroup();
        private readonly WorkbookGridHorizontalScrollSyncGroup _mvlvSync = new WorkbookGridHorizontalScrollSyncGroup();
        private readonly WorkbookGridHorizontalScrollSyncGroup _chekSync = new WorkbookGridHorizontalScrollSyncGroup();
        private readonly WorkbookGridHorizontalScrollSyncGroup _straSync = new WorkbookGridHorizontalScrollSyncGroup();
        /// <summary>
        /// One data helper per editable grid; the R1 results grids have no helper.
        /// </summary>
        private WorkbookGridDataHelper<MatrixRow> _prliHelperW1, _prliHelperW2, _prliHelperW3;
        private WorkbookGridDataHelper<MatrixRow> _prnnHelperW1, _prnnHelperW2, _prnnHelperW3;
        private WorkbookGridDataHelper<MatrixRow> _batlHelperW1, _batlHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _branHelperW1, _branHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _reduHelperW1, _reduHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _mvlvHelperW1, _mvlvHelperW2, _mvlvHelperW3;
        private WorkbookGridDataHelper<MatrixRow> _chekHelperW1, _chekHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _straHelperW1, _straHelperW2;

        private DockingManager _dmRef;
        private Action _unhookDocumentClosed;
        /// <summary>
        /// Checked in the Loaded handler so a view whose resources were already released does not
        /// register itself as Active again.
        /// </summary>
        private bool _workbookResourcesReleased;

        private MatrixRow _editRow;
        private string _editHeader, _oldValue;

        // Debounced recalc
        private CancellationTokenSource _calcCts;

        /// <summary>
        /// The grids are named XAML elements, so InitializeComponent must run before any handler is
        /// attached to them; the catalog is loaded before the PRLI grids are built.
        /// </summary>
        public PipeWorkbookView(List<DrawingItem> AllItems)
        {
            InitializeComponent();
            this.AllItems = AllItems;

            // The grids exist from here on, so hooking them here means no edit can happen before
            // validation is in place.
            AttachLightweightWorkbookGridEvents();
            PipeCatalogHelper.Load(AllItems, true);
            BuildPrliGrids();

            // Loaded can fire again when the control re-enters the visual tree, so the release
            // flag is checked on every firing.
            Loaded += (_, __) =>
            {
                if (_workbookResourcesReleased)
                    return;
                Active = this;
                AttachDocClosedOnceViaManager();
            };
        }

        #region Granular Helpers       
        /// <summary>
        /// Subscribes the four edit handlers on every grid from GetAllWorkbookGrids, including
        /// grids of kinds not built yet.
        /// </summary>
        private void AttachLightweightWorkbookGridEvents()
        {
            foreach (WorkbookGrid Grid in GetAllWorkbookGrids())
            {
                Grid.CellEditBeginning += LightweightGrid_CellEditBeginning;
                Grid.CellEditCommitting += LightweightGrid_CellEditCommitting;
                Grid.CellEditCommitted += LightweightGrid_CellEditCommitted;
                Grid.BulkEditCompleted += LightweightGrid_BulkEditCompleted;
            }
        }

        /// <summary>
        /// Must remove the same four handler methods that AttachLightweightWorkbookGridEvents
        /// added, or the grids keep references to this view.
        /// </summary>
        private void DetachLightweightWorkbookGridEvents()
        {
            foreach (WorkbookGrid Grid in GetAllWorkbookGrids())
            {
                Grid.CellEditBeginning -= LightweightGrid_CellEditBeginning;
                Grid.CellEditCommitting -= LightweightGrid_CellEditCommitting;
                Grid.CellEditCommitted -= LightweightGrid_CellEditCommitted;
                Grid.BulkEditCompleted -= LightweightGrid_BulkEditCompleted;
            }
        }

        /// <summary>
        /// Only combo rows in the PRLI or PRNN W2 grids are handled; for those, the dropdown list
        /// is rebuilt on every edit so it reflects the current catalog.
        /// </summary>
        private void LightweightGrid_CellEditBeginning(object sender, WorkbookGridCellEditEventArgs e)
        {
            WorkbookGrid sourceGrid = sender as WorkbookGrid;
            if (sourceGrid == null || e.Row.UseCombo == false)
                return;

            bool isPrliGrid = sourceGrid == WorkPrliGridW2;
            bool isPrnnGrid = sourceGrid == WorkPrnnGridW2;

            if (isPrliGrid || isPrnnGrid)
            {
                MatrixViewModel vm = isPrliGrid ? this.prliW2VM : this.prnnW2VM;

                // Row 10 lists each distinct catalog Class once, sorted; the catalog is reloaded
                // from AllItems first so recent changes show up.
                if (e.Row.DataIndex == 10)
                {
                    PipeCatalogHelper.Load(AllItems, true);
                    e.Row.ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                                                         .Select(p => p.Class)
                                                         .Distinct()
                                                         .OrderBy(x => x)
                                                         .ToList();
                    return;
                }

                // Row 11 lists sizes for the class already entered in row 10 of the same column
                // (e.ItemKey). For example, a class cell of " A1 " is trimmed to "A1" and only
                // entries with Class "A1" give sizes, sorted by AppSettings.NpsSortKey. With no
                // class row or an empty cell, only entries whose Class is empty match.
                if (e.Row.DataIndex == 11)
                {
                    MatrixRow classRow = vm.Rows.FirstOrDefault(r => r.DataIndex == 10);
                    string selectedClass = classRow?[e.ItemKey]?.Trim() ?? string.Empty;

                    PipeCatalogHelper.Load(AllItems, true);
                    e.Row.ComboSource = PipeCatalogHelper.PipeTotalDataEntries
                                                         .Where(p => p.Class == selectedClass)
                                                         .Select(p => p.Size)
                                                         .Distinct()
                                                         .OrderBy(AppSettings.NpsSortKey)
                                                         .ToList();
                    return;
                }

                // Row 216 uses the criteria types for "pipe"; both value/display maps are cleared
                // so nothing from an earlier fill carries over.
                if (e.Row.DataIndex == 216)
                {
                    e.Row.ComboSource = WinHelper.GetCriteriaTypes("pipe");
                    e.Row.ComboValueToDisplay.Clear();
                    e.Row.ComboDisplayToValue.Clear();
                }
            }
        }

        /// <summary>
        /// Runs the shared ValidateEdit first, then extra numeric range checks for PRLI and PRNN
        /// grids, which are told apart by name prefix so every section of those kinds is covered.
        /// </summary>
        private void LightweightGrid_CellEditCommitting(object sender, WorkbookGridCellEditEventArgs e)
        {
            bool isPrliOrPrnnGrid = sender is WorkbookGrid grid &&
                                     (grid.Name.StartsWith("WorkPrli", StringComparison.OrdinalIgnoreCase) ||
                                      grid.Name.StartsWith("WorkPrnn", StringComparison.OrdinalIgnoreCase));

            WorkbookGridSupport.ValidateEdit(e, AllItems, isPrliOrPrnnGrid);

            // Rows 2–4 and 201 skip the range checks below, as do combo and checkbox rows and any
            // edit ValidateEdit already cancelled.
            bool isUncheckedRow = (e.Row.DataIndex >= 2 && e.Row.DataIndex <= 4) || e.Row.DataIndex == 201;

            if (e.Cancel || isUncheckedRow || e.Row.UseCombo || e.Row.UseCheck)
                return;

            string value = e.NewValue;

            if (sender is WorkbookGrid sourceGrid &&
                (sourceGrid.Name.StartsWith("WorkPrli", StringComparison.OrdinalIgnoreCase) ||
                 sourceGrid.Name.StartsWith("WorkPrnn", StringComparison.OrdinalIgnoreCase)))
            {
                // Rows 3, 7, 21 and 36 are exempt from the positive-value rule; row 3 is already
                // skipped above, so in practice this matters for 7, 21 and 36.
                bool isPressureInlet =
                            e.Row.DataIndex == 3 ||
                            e.Row.DataIndex == 7 ||
                            e.Row.DataIndex == 21 ||
                            e.Row.DataIndex == 36;

                // Text that does not parse as a number passes through these checks unchanged.
                if (!isPressureInlet && double.TryParse(value, out double num))
                {
                    // Row 13 accepts zero, and every other checked row needs a value above zero.
                    // For example, "0" is accepted on row 13 but rejected on row 12, and "-1" is
                    // rejected on both.
                    bool allowZero = e.Row.DataIndex == 13;

                    if (allowZero ? num < 0 : num <= 0)
                    {
                        // During a bulk edit the message box is suppressed so a paste over many
                        // cells does not raise one dialog per cell; the cell is still cancelled.
                        if (!e.IsBulkEdit)
                        {
                            MessageBox.Show(allowZero
                                ? $"{e.Row.Label} must be greater than or equal to 0."
                                : $"{e.Row.Label} must be greater than 0.",
                                "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                        e.Cancel = true;
                        return;
                    }
                }

                // Rows 21 and 36 may be negative but must stay above -100: "-99.5" is accepted,
                // while "-100" and "-150" are cancelled.
                if ((e.Row.DataIndex == 21 || e.Row.DataIndex == 36) &&
                    double.TryParse(value, out double tempNum) &&
                    tempNum <= -100)
                {
                    if (!e.IsBulkEdit)
                    {
                        MessageBox.Show($"{e.Row.Label} must be greater than -100.",
                            "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    e.Cancel = true;
                    return;
                }
            }

            e.NewValue = value;
        }

        /// <summary>
        /// Single-cell edits are processed right away; bulk edits are mostly left to
        /// BulkEditCompleted so each item is processed once after the whole batch.
        /// </summary>
        private void LightweightGrid_CellEditCommitted(object sender, WorkbookGridCellEditEventArgs e)
        {
            WorkbookGrid sourceGrid = sender as WorkbookGrid;
            if (sourceGrid == null)
                return;

            if (e.IsBulkEdit)
            {
                // The exception is the class and size rows (10 and 11) in the PRLI/PRNN W2 grids,
                // where each cell's catalog selection is applied to its item as it commits.
                bool flag = sourceGrid == WorkPrliGridW2 || sourceGrid == WorkPrnnGridW2;
                if (flag)
                {
                    flag = e.Row.DataIndex == 10 || e.Row.DataIndex == 11;
                }

                if (flag)
                {
                    // The key match here is exact ordinal; an item that is not found is skipped.
                    DrawingItem item = AllItems.FirstOrDefault(x => x.Data[0] == e.ItemKey);
                    if (item != null)
                    {
                        ApplyLightweightPipeCatalogSelection(sourceGrid, e.ItemKey, e.Row.DataIndex, item);
                    }
                }

                return;
            }

            ProcessLightweightWorkbookEdit(sourceGrid, e.ItemKey, e.Row, false);
        }

        /// <summary>
        /// Turns the batch of edited keys into distinct items, then processes each once, with an
        /// extra pressure/direction pass when the source is the W1 grid of BATL, BRAN, REDU, MVLV,
        /// CHEK or STRA.
        /// </summary>
        private void LightweightGrid_BulkEditCompleted(object sender, WorkBookGridBulkEditEventArgs e)
        {
            WorkbookGrid sourceGrid = sender as WorkbookGrid;
            if (sourceGrid == null)
                return;

            // Keys map to items case-insensitively, unknown keys are dropped, and keys differing
            // only in case collapse to the first match. For example, keys ["P1", "p1", "X"] with
            // no item X give one item, P1.
            List<DrawingItem> items = e.ItemKeys
                .Select(itemKey => AllItems.FirstOrDefault(x => string.Equals(x.Data[0], itemKey, StringComparison.OrdinalIgnoreCase)))
                .Where(x => x != null)
                .GroupBy(x => x.Data[0], StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToList();

            bool isW1Grid = sourceGrid == WorkBatlGridW1 ||
                            sourceGrid == WorkBranGridW1 ||
                            sourceGrid == WorkReduGridW1 ||
                            sourceGrid == WorkMvlvGridW1 ||
                            sourceGrid == WorkChekGridW1 ||
                            sourceGrid == WorkStraGridW1;

            // An empty item list skips the pressure pass and falls through to the loop below,
            // which then does nothing.
            if (isW1Grid && items.Count > 0)
            {
                foreach (DrawingItem item in items)
                {
                    // Pressure flags and the calculation run for each edited item before the
                    // connector direction pass, which receives both the full item list and the
                    // edited subset.
                    LineCalculation.UpdateW1PressureFlagsAndRunCalculation(item);
                }

                LineCalculation calculation = new LineCalculation();
                calculation.SelectConnectorCalculationDirectionLocal(AllItems, items);

                // The pressure-lock grids are refreshed before each edit is processed, and only
                // this path passes true as the last argument.
                LineCalculation.RefreshAllPressureLockGrids();

                foreach (DrawingItem item in items)
                {
                    ProcessLightweightWorkbookEdit(sourceGrid, item.Data[0], null, true);
                }

                return;
            }

            // Grids other than those W1 grids, including every PRLI and PRNN grid, process each
            // item without the pressure pass.
            foreach (DrawingItem item in items)
            {
                ProcessLightweightWorkbookEdit(sourceGrid, item.Data[0], null, false);
            }
        }

        #endregion

        /// <summary>
        /// Maps a kind and section to an editable grid, building that kind's grids first so the
        /// grid has data. PRLI, PRNN and MVLV have W1–W3; the others have W1–W2. Any other kind or
        /// section, including R1, gives null; for example ("batl", "W3") returns null.
        /// </summary>
        internal WorkbookGrid GetAiWorkbookGrid(string kind, string section)
        {
            switch (kind)
            {
                case "prli":
                    BuildPrliGrids();
                    return section == "W1" ? WorkPrliGridW1 : section == "W2" ? WorkPrliGridW2 : section == "W3" ? WorkPrliGridW3 : null;
                case "prnn":
                    BuildPrnnGrids();
                    return section == "W1" ? WorkPrnnGridW1 : section == "W2" ? WorkPrnnGridW2 : section == "W3" ? WorkPrnnGridW3 : null;
                case "batl":
                    BuildBatlGrids();
                    return section == "W1" ? WorkBatlGridW1 : section == "W2" ? WorkBatlGridW2 : null;
                case "bran":
                    BuildBranGrids();
                    return section == "W1" ? WorkBranGridW1 : section == "W2" ? WorkBranGridW2 : null;
                case "redu":
                    BuildReduGrids();
                    return section == "W1" ? WorkReduGridW1 : section == "W2" ? WorkReduGridW2 : null;
                case "mvlv":
                    BuildMvlvGrids();
                    return section == "W1" ? WorkMvlvGridW1 : section == "W2" ? WorkMvlvGridW2 : section == "W3" ? WorkMvlvGridW3 : null;
                case "chek":
                    BuildChekGrids();
                    return section == "W1" ? WorkChekGridW1 : section == "W2" ? WorkChekGridW2 : null;
                case "stra":
                    BuildStraGrids();
                    return section == "W1" ? WorkStraGridW1 : section == "W2" ? WorkStraGridW2 : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// R1 returns the results grid together with its view model; any other section falls back
        /// to the editable grid. For example, ("stra", "R1") gives the STRA results source,
        /// ("stra", "W2") wraps WorkStraGridW2, and an unknown pair gives null.
        /// </summary>
        internal AiWorkbookReadSource GetAiWorkbookReadSource(string kind, string section)
        {
            if (section == "R1")
            {
                switch (kind)
                {
                    case "prli":
                        BuildPrliGrids();
                        return AiWorkbookReadSource.FromResult(WorkPrliGridR1, prliR1VM);
                    case "prnn":
                        BuildPrnnGrids();
                        return AiWorkbookReadSource.FromResult(WorkPrnnGridR1, prnnR1VM);
                    case "batl":
                        BuildBatlGrids();
                        return AiWorkbookReadSource.FromResult(WorkBatlGridR1, batlR1VM);
                    case "bran":
                        BuildBranGrids();
                        return AiWorkbookReadSource.FromResult(WorkBranGridR1, branR1VM);
                    case "redu":
                        BuildReduGrids();
                        return AiWorkbookReadSource.FromResult(WorkReduGridR1, reduR1VM);
                    case "mvlv":
                        BuildMvlvGrids();
                        return AiWorkbookReadSource.FromResult(WorkMvlvGridR1, mvlvR1VM);
                    case "chek":
                        BuildChekGrids();
                        return AiWorkbookReadSource.FromResult(WorkChekGridR1, chekR1VM);
                    case "stra":
                        BuildStraGrids();
                        return AiWorkbookReadSource.FromResult(WorkStraGridR1, straR1VM);
                    default:
                        return null;
                }
            }

            WorkbookGrid editableGrid = GetAiWorkbookGrid(kind, section);
            return editableGrid != null ? AiWorkbookReadSource.FromEditable(editableGrid) : null;
        }

        /// <summary>
        /// Gives the view its own automation peer instead of the default UserControl peer, so UI
        /// Automation clients see it through WorkbookRootAutomationPeer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new WorkbookRootAutomationPeer(this);
        }

    }
}
