/*
 * Hosts the equipment workbook. For each kind ("hets", "hexr", "vdru", "tank", "colu", "hdru",
 * "pump", "comp") it binds two or three editable grids and one result grid to MatrixViewModel
 * instances. Rows are indices into each DrawingItem's Data array, and cells are looked up by item
 * name. Pump is built in the constructor; every other kind is built on first demand, from its
 * tab's Loaded handler or an AI lookup. Each build queues a lock pass that makes cells read-only
 * from the item's own lock fields. Closing the hosting AvalonDock document or calling Dispose runs
 * one shared teardown.
 */
using Fluent;
using OBLELIX.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WinHelper = OBLELIX.Helpers.WinHelper;

namespace OBLELIX
{
    public partial class EquipmentWorkbookView : UserControl, IDisposable
    {
        /// <summary>
        /// The drawing items that every view model, lock helper and the edit session read from.
        /// Lock passes filter this list by the kind prefix in Data[1] and address cells by the name
        /// in Data[2]. Teardown swaps in an empty list, so later passes through this field find no
        /// items.
        /// </summary>
        List<Models.DrawingItem> AllItems;

        /// <summary>
        /// Created once in the constructor with the editable grids from GetAllWorkbookGrids and
        /// with EquipmentworkRefreshByItem as its per-item callback. Teardown disposes it before
        /// the grids.
        /// </summary>
        private readonly WorkbookGridEditSession _editSession;

        /// <summary>
        /// Lock helpers, one per editable grid, 18 in all to match GetAllWorkbookGrids. Each stays
        /// null until its grid's first lock pass creates it. The press-grid refresh methods test
        /// for null to tell whether a category has been locked yet, and teardown detaches the
        /// helpers with null-conditional calls.
        /// </summary>
        private WorkbookGridDataHelper<MatrixRow> _hexrHelperW1;
        private WorkbookGridDataHelper<MatrixRow> _hexrHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _hetsHelperW1;
        private WorkbookGridDataHelper<MatrixRow> _hetsHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _vdruHelperW1;
        private WorkbookGridDataHelper<MatrixRow> _vdruHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _tankHelperW1;
        private WorkbookGridDataHelper<MatrixRow> _tankHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _coluHelperW1;
        private WorkbookGridDataHelper<MatrixRow> _coluHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _hdruHelperW1;
        private WorkbookGridDataHelper<MatrixRow> _hdruHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _pumpHelperW1;
        private WorkbookGridDataHelper<MatrixRow> _pumpHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _pumpHelperW3;
        private WorkbookGridDataHelper<MatrixRow> _compHelperW1;
        private WorkbookGridDataHelper<MatrixRow> _compHelperW2;
        private WorkbookGridDataHelper<MatrixRow> _compHelperW3;

        /// <summary>
        /// The nearest DockingManager ancestor, cached after the first successful lookup so later
        /// Loaded events skip the visual-tree walk.
        /// </summary>
        private Xceed.Wpf.AvalonDock.DockingManager _dmRef;
        /// <summary>
        /// Holds the action returned by the document-closed hook, and teardown invokes it. Being
        /// non-null also means the hook is in place, which stops AttachDocClosedOnceViaManager from
        /// hooking a second time.
        /// </summary>
        private Action _unhookDocumentClosed;
        /// <summary>
        /// Set once at the start of teardown and never cleared. The Loaded handler and every queued
        /// lock pass check it, because they run later on the dispatcher and would otherwise touch
        /// grids and view models that teardown already disposed or cleared.
        /// </summary>
        private bool _workbookResourcesReleased;

        /// <summary>AI chat: which workbook grid to use.</summary>
        internal WorkbookGrid GetAiWorkbookGrid(string kind, string section)
        {
            // Both strings match exactly and case-sensitively. The category is built before its
            // grid is returned. For example, ("vdru", "W1") builds the vdru grids on the first
            // call and returns WorkVdruGridW1. ("vdru", "W3") still builds them but returns null,
            // because only pump and comp have a W3 grid. An unknown kind returns null without
            // building anything.
            switch (kind)
            {
                // Pump was already built by the constructor, so this call returns at once through
                // the _pumpBuilt guard.
                case "pump":
                    BuildPumpGrids();
                    return section switch
                    {
                        "W1" => WorkPumpGridW1,
                        "W2" => WorkPumpGridW2,
                        "W3" => WorkPumpGridW3,
                        _ => null,
                    };
                case "vdru":
                    BuildVdruGrids();
                    return section switch
                    {
                        "W1" => WorkVdruGridW1,
                        "W2" => WorkVdruGridW2,
                        _ => null,
                    };
                case "hdru":
                    BuildHdruGrids();
                    return section switch
                    {
                        "W1" => WorkHdruGridW1,
                        "W2" => WorkHdruGridW2,
                        _ => null,
                    };
                case "colu":
                    BuildColuGrids();
                    return section switch
                    {
                        "W1" => WorkColuGridW1,
                        "W2" => WorkColuGridW2,
                        _ => null,
                    };
                // Comp, like pump, has a W3 grid; every other kind returns null for W3.
                case "comp":
                    BuildCompGrids();
                    return section switch
                    {
                        "W1" => WorkCompGridW1,
                        "W2" => WorkCompGridW2,
                        "W3" => WorkCompGridW3,
                        _ => null,
                    };
                case "hets":
                    BuildHetsGrids();
                    return section switch
                    {
                        "W1" => WorkHetsGridW1,
                        "W2" => WorkHetsGridW2,
                        _ => null,
                    };
                case "hexr":
                    BuildHexrGrids();
                    return section switch
                    {
                        "W1" => WorkHexrGridW1,
                        "W2" => WorkHexrGridW2,
                        _ => null,
                    };
                case "tank":
                    BuildTankGrids();
                    return section switch
                    {
                        "W1" => WorkTankGridW1,
                        "W2" => WorkTankGridW2,
                        _ => null,
                    };
                default:
                    return null;
            }
        }

        /// <summary>AI chat: editable workbook grid or read-only result grid.</summary>
        internal AiWorkbookReadSource GetAiWorkbookReadSource(string kind, string section)
        {
            // R1 names the read-only result grid, which GetAiWorkbookGrid does not map. It is
            // handled here and paired with its view model through FromResult. For example,
            // ("tank", "R1") builds the tank grids and wraps WorkTankGridR1 with tankR1VM, while
            // ("tank", "W2") skips this block and takes the editable path below. An unknown kind
            // with R1 returns null without building.
            if (section == "R1")
            {
                switch (kind)
                {
                    case "pump":
                        BuildPumpGrids();
                        return AiWorkbookReadSource.FromResult(WorkPumpGridR1, pumpR1VM);
                    case "vdru":
                        BuildVdruGrids();
                        return AiWorkbookReadSource.FromResult(WorkVdruGridR1, vdruR1VM);
                    case "hdru":
                        BuildHdruGrids();
                        return AiWorkbookReadSource.FromResult(WorkHdruGridR1, hdruR1VM);
                    case "colu":
                        BuildColuGrids();
                        return AiWorkbookReadSource.FromResult(WorkColuGridR1, coluR1VM);
                    case "comp":
                        BuildCompGrids();
                        return AiWorkbookReadSource.FromResult(WorkCompGridR1, compR1VM);
                    case "hets":
                        BuildHetsGrids();
                        return AiWorkbookReadSource.FromResult(WorkHetsGridR1, hetsR1VM);
                    case "hexr":
                        BuildHexrGrids();
                        return AiWorkbookReadSource.FromResult(WorkHexrGridR1, hexrR1VM);
                    case "tank":
                        BuildTankGrids();
                        return AiWorkbookReadSource.FromResult(WorkTankGridR1, tankR1VM);
                    default:
                        return null;
                }
            }

            // Every other section goes through the editable lookup. A null from it, for an unknown
            // kind or section, becomes a null source rather than an empty wrapper.
            var g = GetAiWorkbookGrid(kind, section);
            return g != null ? AiWorkbookReadSource.FromEditable(g) : null;
        }

        /// <summary>
        /// Gives UI automation a custom peer for the whole workbook control in place of the default
        /// UserControl peer.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new Helpers.WorkbookRootAutomationPeer(this);
        }

        /// <summary>Performance: only build Pump tab grid + data first; other categories on tab select.</summary>
        bool _hetsBuilt;
        bool _hexrBuilt;
        bool _vdruBuilt;
        bool _tankBuilt;
        bool _coluBuilt;
        bool _hdruBuilt;
        bool _pumpBuilt;
        bool _compBuilt;

        /// <summary>Latest active instance. Cleared when that instance releases its resources.</summary>
        public static EquipmentWorkbookView Active { get; private set; }

        /// <summary>Hexr workbook + result grids (MatrixViewModel, not DataTable).</summary>
        private readonly MatrixViewModel hexrW1VM = new MatrixViewModel();
        private readonly MatrixViewModel hexrW2VM = new MatrixViewModel();
        private readonly MatrixViewModel hexrR1VM = new MatrixViewModel();

        /// <summary>Hets tab.</summary>
        private readonly MatrixViewModel hetsW1VM = new MatrixViewModel();
        private readonly MatrixViewModel hetsW2VM = new MatrixViewModel();

        /// <summary>
        /// Result view models are filled the same way as the editable ones, but they go to
        /// AiWorkbookReadSource.FromResult together with their grid, and no lock helper or lock
        /// pass is ever created for them.
        /// </summary>
        private readonly MatrixViewModel hetsR1VM = new MatrixViewModel();

        /// <summary>Vdru tab.</summary>
        private readonly MatrixViewModel vdruW1VM = new MatrixViewModel();
        private readonly MatrixViewModel vdruW2VM = new MatrixViewModel();
        private readonly MatrixViewModel vdruR1VM = new MatrixViewModel();

        /// <summary>Tank tab.</summary>
        private readonly MatrixViewModel tankW1VM = new MatrixViewModel();
        private readonly MatrixViewModel tankW2VM = new MatrixViewModel();

        private readonly MatrixViewModel tankR1VM = new MatrixViewModel();

        /// <summary>Colu tab.</summary>
        private readonly MatrixViewModel coluW1VM = new MatrixViewModel();
        private readonly MatrixViewModel coluW2VM = new MatrixViewModel();

        private readonly MatrixViewModel coluR1VM = new MatrixViewModel();

        /// <summary>Hdru tab.</summary>
        private readonly MatrixViewModel hdruW1VM = new MatrixViewModel();
        private readonly MatrixViewModel hdruW2VM = new MatrixViewModel();

        private readonly MatrixViewModel hdruR1VM = new MatrixViewModel();

        /// <summary>Pump tab.</summary>
        private readonly MatrixViewModel pumpW1VM = new MatrixViewModel();
        private readonly MatrixViewModel pumpW2VM = new MatrixViewModel();
        private readonly MatrixViewModel pumpW3VM = new MatrixViewModel();
        private readonly MatrixViewModel pumpR1VM = new MatrixViewModel();

        /// <summary>Comp tab.</summary>
        private readonly MatrixViewModel compW1VM = new MatrixViewModel();
        private readonly MatrixViewModel compW2VM = new MatrixViewModel();
        private readonly MatrixViewModel compW3VM = new MatrixViewModel();

        private readonly MatrixViewModel compR1VM = new MatrixViewModel();

        // Horizontal scroll sync between the grids of each tab.
        private readonly WorkbookGridHorizontalScrollSyncGroup _hetsSync =
            new WorkbookGridHorizontalScrollSyncGroup();

        private readonly WorkbookGridHorizontalScrollSyncGroup _hexrSync =
            new WorkbookGridHorizontalScrollSyncGroup();

        private readonly WorkbookGridHorizontalScrollSyncGroup _vdruSync =
            new WorkbookGridHorizontalScrollSyncGroup();

        private readonly WorkbookGridHorizontalScrollSyncGroup _tankSync =
            new WorkbookGridHorizontalScrollSyncGroup();

        private readonly WorkbookGridHorizontalScrollSyncGroup _coluSync =
            new WorkbookGridHorizontalScrollSyncGroup();

        private readonly WorkbookGridHorizontalScrollSyncGroup _hdruSync =
            new WorkbookGridHorizontalScrollSyncGroup();

        /// <summary>
        /// The pump and comp groups are later attached to four grids (three editable plus the
        /// result grid); every other group is attached to three.
        /// </summary>
        private readonly WorkbookGridHorizontalScrollSyncGroup _pumpSync =
            new WorkbookGridHorizontalScrollSyncGroup();

        private readonly WorkbookGridHorizontalScrollSyncGroup _compSync =
            new WorkbookGridHorizontalScrollSyncGroup();
        public EquipmentWorkbookView(List<Models.DrawingItem> AllItems)
        {
            // InitializeComponent must run first, because the named grids it creates are read by
            // GetAllWorkbookGrids for the edit session and by BuildPumpGrids.
            InitializeComponent();
            this.AllItems = AllItems;
            // The edit session receives all 18 editable grids here, although only pump is about to
            // be built. The others are not yet set up by their Build method.
            _editSession = new WorkbookGridEditSession(AllItems, GetAllWorkbookGrids(), EquipmentworkRefreshByItem);

            // Initial tab is Pump: defer Hets grid setup until appropriate tab is active.
            BuildPumpGrids();
            // In WPF, Loaded can fire again whenever the control re-enters the visual tree. Each
            // time, this handler marks the instance as Active and retries the close hook, which
            // does nothing once hooked.
            Loaded += (_, __) =>
            {
                // After teardown the handler returns at once, so a released view never becomes
                // Active again.
                if (_workbookResourcesReleased)
                {
                    return;
                }

                // Active therefore names the most recently loaded instance that has not been
                // released.
                Active = this;
                AttachDocClosedOnceViaManager();
            };
        }

        /// <summary>
        /// Teardown, reached from the document-closed hook or from Dispose. The flag makes a second
        /// call a no-op. It is set before anything else so that dispatcher callbacks queued by the
        /// Build methods see it and skip their lock passes.
        /// </summary>
        private void ReleaseWorkbookResources()
        {
            if (_workbookResourcesReleased)
            {
                return;
            }

            _workbookResourcesReleased = true;

            // Active is cleared only when it still points here; a workbook that loaded later stays
            // Active.
            if (ReferenceEquals(Active, this))
            {
                Active = null;
            }

            // Scroll sync groups are detached for every kind, whether its grids were built or not.
            // Helpers come next, and exist only for grids whose lock pass has run, hence the
            // null-conditional calls.
            _hetsSync.Detach();
            _hexrSync.Detach();
            _vdruSync.Detach();
            _tankSync.Detach();
            _coluSync.Detach();
            _hdruSync.Detach();
            _pumpSync.Detach();
            _compSync.Detach();

            _hetsHelperW1?.Detach();
            _hetsHelperW2?.Detach();
            _hexrHelperW1?.Detach();
            _hexrHelperW2?.Detach();
            _vdruHelperW1?.Detach();
            _vdruHelperW2?.Detach();
            _tankHelperW1?.Detach();
            _tankHelperW2?.Detach();
            _coluHelperW1?.Detach();
            _coluHelperW2?.Detach();
            _hdruHelperW1?.Detach();
            _hdruHelperW2?.Detach();
            _pumpHelperW1?.Detach();
            _pumpHelperW2?.Detach();
            _pumpHelperW3?.Detach();
            _compHelperW1?.Detach();
            _compHelperW2?.Detach();
            _compHelperW3?.Detach();

            // The edit session is disposed before the grids it was created with. Then every
            // editable and result grid is disposed, built or not.
            _editSession.Dispose();

            foreach (var g in GetAllWorkbookGrids())
            {
                g.Dispose();
            }

            foreach (var r in GetAllResultGrids())
            {
                r.Dispose();
            }

            // All 26 view models are cleared, one for each of the 18 editable and 8 result grids.
            foreach (var vm in new[]
                     {
                         hetsW1VM, hetsW2VM, hetsR1VM,
                         hexrW1VM, hexrW2VM, hexrR1VM,
                         vdruW1VM, vdruW2VM, vdruR1VM,
                         tankW1VM, tankW2VM, tankR1VM,
                         coluW1VM, coluW2VM, coluR1VM,
                         hdruW1VM, hdruW2VM, hdruR1VM,
                         pumpW1VM, pumpW2VM, pumpW3VM, pumpR1VM,
                         compW1VM, compW2VM, compW3VM, compR1VM,
                     })
            {
                vm.Clear();
            }

            // Once the helpers are null, EquipmentworkRefreshLockPressGridAll and
            // EquipmentworkRefreshLockPressGridByType skip every category, even though the built
            // flags stay true.
            _hetsHelperW1 = _hetsHelperW2 = null;
            _hexrHelperW1 = _hexrHelperW2 = null;
            _vdruHelperW1 = _vdruHelperW2 = null;
            _tankHelperW1 = _tankHelperW2 = null;
            _coluHelperW1 = _coluHelperW2 = null;
            _hdruHelperW1 = _hdruHelperW2 = null;
            _pumpHelperW1 = _pumpHelperW2 = _pumpHelperW3 = null;
            _compHelperW1 = _compHelperW2 = _compHelperW3 = null;

            // A fresh empty list replaces the shared one in this field, and the DataContext is
            // dropped.
            AllItems = new List<Models.DrawingItem>();
            DataContext = null;
            // The unhook action runs last and is then nulled so it cannot run twice; the manager
            // reference is released with it.
            _unhookDocumentClosed?.Invoke();
            _unhookDocumentClosed = null;
            _dmRef = null;
        }

        /// <summary>Hets grids + row data + lock rules (lock after layout).</summary>
        void BuildHetsGrids()
        {
            if (_hetsBuilt)
            {
                return;
            }

            // The flag is set before any work. A re-entrant call, such as a repeated Loaded or an
            // AI lookup, then returns at once, and if a later step throws, the category still
            // counts as built.
            _hetsBuilt = true;

            // All Initial calls run before any AddRows call. Each AddRows clears its view model's
            // rows first, so a rebuild does not duplicate them.
            HetsGridW1Initial();
            HetsGridW2Initial();
            HetsGridR1Initial();

            HetsGridW1AddRows();
            HetsGridW2AddRows();
            HetsGridR1AddRows();

            // The lock pass is queued at Loaded priority and runs later on the UI thread, after
            // this method and the sync attach below have finished. No lock is applied to the
            // result grid.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    HetsWorkGridW1LockRows();
                    HetsWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            // Sync is attached at once, ahead of the queued lock pass, and ties both editable
            // grids to the result grid.
            _hetsSync.Attach(Dispatcher, WorkHetsGridW1, WorkHetsGridW2, WorkHetsGridR1);
        }

        /// <summary>
        /// Same sequence as BuildHetsGrids: guard, Initial calls, AddRows calls, a queued lock pass
        /// for the two editable grids, then scroll sync.
        /// </summary>
        void BuildHexrGrids()
        {
            if (_hexrBuilt)
            {
                return;
            }

            _hexrBuilt = true;

            HexrGridW1Initial();
            HexrGridW2Initial();
            HexrGridR1Initial();

            HexrGridW1AddRows();
            HexrGridW2AddRows();
            HexrGridR1AddRows();

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    HexrWorkGridW1LockRows();
                    HexrWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            _hexrSync.Attach(Dispatcher, WorkHexrGridW1, WorkHexrGridW2, WorkHexrGridR1);
        }

        /// <summary>
        /// Same sequence again. The queued vdru W1 pass locks only cell 1108, and W2 locks only row
        /// 2.
        /// </summary>
        void BuildVdruGrids()
        {
            if (_vdruBuilt) return;
            _vdruBuilt = true;

            VdruGridW1Initial();
            VdruGridW2Initial();
            VdruGridR1Initial();

            VdruGridW1AddRows();
            VdruGridW2AddRows();
            VdruGridR1AddRows();

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    VdruWorkGridW1LockRows();
                    VdruWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
            _vdruSync.Attach(Dispatcher, WorkVdruGridW1, WorkVdruGridW2, WorkVdruGridR1);

        }

        /// <summary>
        /// Tank follows the vdru pattern exactly: the guard, three grids, two queued lock passes
        /// and one sync group.
        /// </summary>
        void BuildTankGrids()
        {
            if (_tankBuilt) return;
            _tankBuilt = true;

            TankGridW1Initial();
            TankGridW2Initial();
            TankGridR1Initial();

            TankGridW1AddRows();
            TankGridW2AddRows();
            TankGridR1AddRows();

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    TankWorkGridW1LockRows();
                    TankWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            _tankSync.Attach(Dispatcher, WorkTankGridW1, WorkTankGridW2, WorkTankGridR1);


        }

        /// <summary>
        /// Colu is built the same way as vdru and tank, with its own flag, view models and sync
        /// group.
        /// </summary>
        void BuildColuGrids()
        {
            if (_coluBuilt) return;
            _coluBuilt = true;

            ColuGridW1Initial();
            ColuGridW2Initial();
            ColuGridR1Initial();

            ColuGridW1AddRows();
            ColuGridW2AddRows();
            ColuGridR1AddRows();


            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    ColuWorkGridW1LockRows();
                    ColuWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            _coluSync.Attach(Dispatcher, WorkColuGridW1, WorkColuGridW2, WorkColuGridR1);
        }

        /// <summary>
        /// Hdru repeats the drum-style build: guard, Initial, AddRows, queued lock passes, sync.
        /// </summary>
        void BuildHdruGrids()
        {
            if (_hdruBuilt) return;
            _hdruBuilt = true;

            HdruGridW1Initial();
            HdruGridW2Initial();
            HdruGridR1Initial();

            HdruGridW1AddRows();
            HdruGridW2AddRows();
            HdruGridR1AddRows();

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    HdruWorkGridW1LockRows();
                    HdruWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            _hdruSync.Attach(Dispatcher, WorkHdruGridW1, WorkHdruGridW2, WorkHdruGridR1);
        }

        /// <summary>
        /// The constructor calls this first. PumpTab_Loaded and the AI lookups then hit the guard,
        /// and the pump lock pass is already queued by the time the control first loads.
        /// </summary>
        void BuildPumpGrids()
        {
            if (_pumpBuilt) return;
            _pumpBuilt = true;

            PumpGridW1Initial();
            PumpGridW2Initial();
            PumpGridW3Initial();
            PumpGridR1Initial();

            PumpGridW1AddRows();
            PumpGridW2AddRows();
            PumpGridW3AddRows();
            PumpGridR1AddRows();

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    PumpWorkGridW1LockRows();
                    PumpWorkGridW2LockRows();
                    PumpWorkGridW3LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            _pumpSync.Attach(Dispatcher, WorkPumpGridW1, WorkPumpGridW2, WorkPumpGridW3, WorkPumpGridR1);
        }

        /// <summary>
        /// Comp mirrors pump with three editable grids. Three lock passes are queued, and four
        /// grids share one scroll sync group.
        /// </summary>
        void BuildCompGrids()
        {
            if (_compBuilt) return;
            _compBuilt = true;

            CompGridW1Initial();
            CompGridW2Initial();
            CompGridW3Initial();
            CompGridR1Initial();

            CompGridW1AddRows();
            CompGridW2AddRows();
            CompGridW3AddRows();
            CompGridR1AddRows();

            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    CompWorkGridW1LockRows();
                    CompWorkGridW2LockRows();
                    CompWorkGridW3LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            _compSync.Attach(Dispatcher, WorkCompGridW1, WorkCompGridW2, WorkCompGridW3, WorkCompGridR1);
        }

        /// <summary>
        /// The hook needs the DockingManager, which is only an ancestor once the control sits in a
        /// docked visual tree. If none is found, nothing is stored and the next Loaded event tries
        /// again.
        /// </summary>
        void AttachDocClosedOnceViaManager()
        {
            if (_unhookDocumentClosed != null)
                return; // bir kez bağla

            if (_dmRef == null)
                _dmRef = FindParent<Xceed.Wpf.AvalonDock.DockingManager>(this);

            if (_dmRef == null)
                return;

            // ReleaseWorkbookResources is passed as the close callback. The returned action undoes
            // the hook, and teardown calls it.
            _unhookDocumentClosed = WinHelper.HookAvalonDockDocumentClosed(_dmRef, this, ReleaseWorkbookResources);
        }

        /// <summary>
        /// Builds a new array on every call holding the 18 editable grids: three each for pump and
        /// comp, two for each of the other six kinds. Both teardown and the edit session take their
        /// grid set from here.
        /// </summary>
        private WorkbookGrid[] GetAllWorkbookGrids()
        {
            return new[]
            {
                WorkPumpGridW1, WorkPumpGridW2, WorkPumpGridW3,
                WorkVdruGridW1, WorkVdruGridW2,
                WorkHdruGridW1, WorkHdruGridW2,
                WorkColuGridW1, WorkColuGridW2,
                WorkCompGridW1, WorkCompGridW2, WorkCompGridW3,
                WorkHetsGridW1, WorkHetsGridW2,
                WorkHexrGridW1, WorkHexrGridW2,
                WorkTankGridW1, WorkTankGridW2
            };
        }

        /// <summary>
        /// The eight result grids, one per kind, in the same kind order as GetAllWorkbookGrids.
        /// </summary>
        private WorkBookGridResult[] GetAllResultGrids()
        {
            return new[]
            {
                WorkPumpGridR1,
                WorkVdruGridR1,
                WorkHdruGridR1,
                WorkColuGridR1,
                WorkCompGridR1,
                WorkHetsGridR1,
                WorkHexrGridR1,
                WorkTankGridR1
            };
        }

        /// <summary>
        /// Clears Active unconditionally, unlike teardown, which clears it only when this instance
        /// holds it.
        /// </summary>
        public static void ClearActive()
        {
            Active = null;
        }

        /// <summary>
        /// Walks up with VisualTreeHelper.GetParent, starting from the parent, so the child itself
        /// is never returned. The nearest ancestor of type T wins, and null comes back once the
        /// walk passes the root.
        /// </summary>
        static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
                if (parent is T p) return p;
                child = parent;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds every kind, whether or not its tab was ever shown, so it also forces lazy kinds
        /// into existence. All built flags are set first, so a later tab Loaded event or AI lookup
        /// does not run the build sequence again.
        /// </summary>
        public void EquipmentworkRefreshFromData()
        {
            _hetsBuilt = _hexrBuilt = _vdruBuilt = _tankBuilt = _coluBuilt = _hdruBuilt = _pumpBuilt = _compBuilt = true;

            // Each kind follows the order of the Build methods: the Initial calls, then the
            // AddRows calls, with locking deferred.
            HetsGridW1Initial();
            HetsGridW2Initial();
            HetsGridR1Initial();
            HetsGridW1AddRows();
            HetsGridW2AddRows();
            HetsGridR1AddRows();

            HexrGridW1Initial();
            HexrGridW2Initial();
            HexrGridR1Initial();
            HexrGridW1AddRows();
            HexrGridW2AddRows();
            HexrGridR1AddRows();

            VdruGridW1Initial();
            VdruGridW2Initial();
            VdruGridR1Initial();
            VdruGridW1AddRows();
            VdruGridW2AddRows();
            VdruGridR1AddRows();

            TankGridW1Initial();
            TankGridW2Initial();
            TankGridR1Initial();
            TankGridW1AddRows();
            TankGridW2AddRows();
            TankGridR1AddRows();

            ColuGridW1Initial();
            ColuGridW2Initial();
            ColuGridR1Initial();
            ColuGridW1AddRows();
            ColuGridW2AddRows();
            ColuGridR1AddRows();

            HdruGridW1Initial();
            HdruGridW2Initial();
            HdruGridR1Initial();
            HdruGridW1AddRows();
            HdruGridW2AddRows();
            HdruGridR1AddRows();

            PumpGridW1Initial();
            PumpGridW2Initial();
            PumpGridW3Initial();
            PumpGridR1Initial();
            PumpGridW1AddRows();
            PumpGridW2AddRows();
            PumpGridW3AddRows();
            PumpGridR1AddRows();

            CompGridW1Initial();
            CompGridW2Initial();
            CompGridW3Initial();
            CompGridR1Initial();
            CompGridW1AddRows();
            CompGridW2AddRows();
            CompGridW3AddRows();
            CompGridR1AddRows();

            // One queued pass relocks all 18 editable grids after teardown is checked. Each lock
            // method creates its helper if this is the first pass for that grid, then calls
            // ResetRO before applying locks.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                    {
                        return;
                    }

                    HetsWorkGridW1LockRows();
                    HetsWorkGridW2LockRows();
                    HexrWorkGridW1LockRows();
                    HexrWorkGridW2LockRows();
                    PumpWorkGridW1LockRows();
                    PumpWorkGridW2LockRows();
                    PumpWorkGridW3LockRows();
                    CompWorkGridW1LockRows();
                    CompWorkGridW2LockRows();
                    CompWorkGridW3LockRows();
                    VdruWorkGridW1LockRows();
                    VdruWorkGridW2LockRows();
                    TankWorkGridW1LockRows();
                    TankWorkGridW2LockRows();
                    ColuWorkGridW1LockRows();
                    ColuWorkGridW2LockRows();
                    HdruWorkGridW1LockRows();
                    HdruWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Relocks the W1 grid of every built kind whose helper exists. Before the relock,
        /// UnsetRO_ByName is called on each item's lockable cells. For hets, pump and comp these
        /// are 1101, 1102, 1103 and 1109. Hexr has those four plus 1201, 1202, 1203 and 1209. Vdru,
        /// hdru, tank and colu have 1108 alone. The W2 and W3 grids are not touched.
        /// </summary>
        public void EquipmentworkRefreshLockPressGridAll()
        {
            // A kind is skipped if it was never built, or if its first deferred lock pass has not
            // run yet, since only that pass creates the helper.
            if (_hexrBuilt && _hexrHelperW1 != null)
            {
                // Every item needs a non-null Data[1], because StartsWith is called on it. The
                // match is case-sensitive, so an item whose Data[1] begins "HEXR" is not unlocked
                // here.
                foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hexr")))
                {
                    var name = item.Data[2];
                    _hexrHelperW1.UnsetRO_ByName(name, 1101);
                    _hexrHelperW1.UnsetRO_ByName(name, 1102);
                    _hexrHelperW1.UnsetRO_ByName(name, 1103);
                    _hexrHelperW1.UnsetRO_ByName(name, 1109);
                    _hexrHelperW1.UnsetRO_ByName(name, 1201);
                    _hexrHelperW1.UnsetRO_ByName(name, 1202);
                    _hexrHelperW1.UnsetRO_ByName(name, 1203);
                    _hexrHelperW1.UnsetRO_ByName(name, 1209);
                }
                HexrWorkGridW1LockRows();
            }

            // The drum-style kinds unset only 1108, the one cell their W1 lock pass controls.
            if (_vdruBuilt && _vdruHelperW1 != null)
            {
                foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("vdru")))
                {
                    var name = item.Data[2];
                    _vdruHelperW1.UnsetRO_ByName(name, 1108);
                }
                VdruWorkGridW1LockRows();
            }

            if (_hdruBuilt && _hdruHelperW1 != null)
            {
                foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hdru")))
                {
                    var name = item.Data[2];
                    _hdruHelperW1.UnsetRO_ByName(name, 1108);
                }
                HdruWorkGridW1LockRows();
            }

            if (_tankBuilt && _tankHelperW1 != null)
            {
                foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("tank")))
                {
                    var name = item.Data[2];
                    _tankHelperW1.UnsetRO_ByName(name, 1108);
                }
                TankWorkGridW1LockRows();
            }

            if (_coluBuilt && _coluHelperW1 != null)
            {
                foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("colu")))
                {
                    var name = item.Data[2];
                    _coluHelperW1.UnsetRO_ByName(name, 1108);
                }
                ColuWorkGridW1LockRows();
            }

            // Pump, comp and hets unset the in, out and pd cells 1101 to 1103 and the 1109 cell
            // before relocking.
            if (_pumpBuilt && _pumpHelperW1 != null)
            {
                foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("pump")))
                {
                    var name = item.Data[2];
                    _pumpHelperW1.UnsetRO_ByName(name, 1101);
                    _pumpHelperW1.UnsetRO_ByName(name, 1102);
                    _pumpHelperW1.UnsetRO_ByName(name, 1103);
                    _pumpHelperW1.UnsetRO_ByName(name, 1109);
                }
                PumpWorkGridW1LockRows();
            }

            if (_compBuilt && _compHelperW1 != null)
            {
                foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("comp")))
                {
                    var name = item.Data[2];
                    _compHelperW1.UnsetRO_ByName(name, 1101);
                    _compHelperW1.UnsetRO_ByName(name, 1102);
                    _compHelperW1.UnsetRO_ByName(name, 1103);
                    _compHelperW1.UnsetRO_ByName(name, 1109);
                }
                CompWorkGridW1LockRows();
            }

            if (_hetsBuilt && _hetsHelperW1 != null)
            {
                foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hets")))
                {
                    var name = item.Data[2];
                    _hetsHelperW1.UnsetRO_ByName(name, 1101);
                    _hetsHelperW1.UnsetRO_ByName(name, 1102);
                    _hetsHelperW1.UnsetRO_ByName(name, 1103);
                    _hetsHelperW1.UnsetRO_ByName(name, 1109);
                }
                HetsWorkGridW1LockRows();
            }
        }

        /// <summary>
        /// Relocks only the W1 grid of the one kind whose name typePrefix begins with, matched
        /// case-insensitively; "Pump-12" and "PUMP" both select pump. Null, empty or whitespace
        /// input, or a prefix naming no kind, does nothing. Unlike the All variant, no cells are
        /// unset first.
        /// </summary>
        public void EquipmentworkRefreshLockPressGridByType(string typePrefix)
        {
            if (string.IsNullOrWhiteSpace(typePrefix)) return;
            // Branches are tried in order and the first match returns, so at most one grid is
            // relocked per call.
            if (typePrefix.StartsWith("hets", StringComparison.OrdinalIgnoreCase))
            {
                if (_hetsBuilt && _hetsHelperW1 != null) HetsWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
            {
                if (_hexrBuilt && _hexrHelperW1 != null) HexrWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("vdru", StringComparison.OrdinalIgnoreCase))
            {
                if (_vdruBuilt && _vdruHelperW1 != null) VdruWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("tank", StringComparison.OrdinalIgnoreCase))
            {
                if (_tankBuilt && _tankHelperW1 != null) TankWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("colu", StringComparison.OrdinalIgnoreCase))
            {
                if (_coluBuilt && _coluHelperW1 != null) ColuWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("hdru", StringComparison.OrdinalIgnoreCase))
            {
                if (_hdruBuilt && _hdruHelperW1 != null) HdruWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("pump", StringComparison.OrdinalIgnoreCase))
            {
                if (_pumpBuilt && _pumpHelperW1 != null) PumpWorkGridW1LockRows();
                return;
            }
            if (typePrefix.StartsWith("comp", StringComparison.OrdinalIgnoreCase))
            {
                if (_compBuilt && _compHelperW1 != null) CompWorkGridW1LockRows();
                return;
            }
        }

        /// <summary>
        /// The edit session calls this with an item name, and it is also public. It refreshes that
        /// item's column in all 26 grids through WorkbookGridSupport.RefreshColumn, with no check
        /// on whether a kind has been built.
        /// </summary>
        public void EquipmentworkRefreshByItem(string itemName)
        {
            RefreshColumnForGrid(WorkHetsGridW1, hetsW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkHetsGridW2, hetsW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkHetsGridR1, hetsR1VM.Rows, itemName);

            RefreshColumnForGrid(WorkHexrGridW1, hexrW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkHexrGridW2, hexrW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkHexrGridR1, hexrR1VM.Rows, itemName);

            RefreshColumnForGrid(WorkVdruGridW1, vdruW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkVdruGridW2, vdruW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkVdruGridR1, vdruR1VM.Rows, itemName);

            RefreshColumnForGrid(WorkTankGridW1, tankW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkTankGridW2, tankW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkTankGridR1, tankR1VM.Rows, itemName);

            RefreshColumnForGrid(WorkColuGridW1, coluW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkColuGridW2, coluW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkColuGridR1, coluR1VM.Rows, itemName);

            RefreshColumnForGrid(WorkHdruGridW1, hdruW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkHdruGridW2, hdruW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkHdruGridR1, hdruR1VM.Rows, itemName);

            RefreshColumnForGrid(WorkPumpGridW1, pumpW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkPumpGridW2, pumpW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkPumpGridW3, pumpW3VM.Rows, itemName);
            RefreshColumnForGrid(WorkPumpGridR1, pumpR1VM.Rows, itemName);

            RefreshColumnForGrid(WorkCompGridW1, compW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkCompGridW2, compW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkCompGridW3, compW3VM.Rows, itemName);
            RefreshColumnForGrid(WorkCompGridR1, compR1VM.Rows, itemName);
        }

        /// <summary>
        /// Delegates the column refresh for key to WorkbookGridSupport, passing the grid.
        /// </summary>
        private static void RefreshColumnForGrid(FrameworkElement grid, IEnumerable<MatrixRow> rows, string key)
        {
            WorkbookGridSupport.RefreshColumn(grid, key);
        }

        /// <summary>
        /// Each Initial call binds one grid to its view model with the shared item list and the
        /// kind string, here "hets" for both editable grids and the result grid.
        /// </summary>
        void HetsGridW1Initial() => WorkbookGridSupport.Initialize(WorkHetsGridW1, hetsW1VM, AllItems, "hets");
        void HetsGridW2Initial() => WorkbookGridSupport.Initialize(WorkHetsGridW2, hetsW2VM, AllItems, "hets");
        void HetsGridR1Initial() => WorkbookGridSupport.Initialize(WorkHetsGridR1, hetsR1VM, AllItems, "hets");

        /// <summary>
        /// Rows land in the order of these calls. Rows that need a checkbox or combo are
        /// constructed directly so that UseCheck or UseCombo is set before the row joins the
        /// collection; all others go through AddRow.
        /// </summary>
        void HetsGridW1AddRows()
        {
            hetsW1VM.Rows.Clear();
            hetsW1VM.AddRow("hets", 2, AllItems);
            hetsW1VM.AddRow("hets", 201, AllItems);
            hetsW1VM.AddRow("hets", 1101, AllItems);
            hetsW1VM.AddRow("hets", 1102, AllItems);
            hetsW1VM.AddRow("hets", 1103, AllItems);
            // The 1109 row is a checkbox. HetsWorkGridW1LockRows reads the same index as
            // deltaCheck, and only the exact string "True" locks the pd cell.
            var rowDeltaP = new MatrixRow("hets", 1109, AllItems)
            {
                UseCheck = true,
            };
            hetsW1VM.Rows.Add(rowDeltaP);

            hetsW1VM.AddRow("hets", 1107, AllItems);
            hetsW1VM.AddRow("hets", 1114, AllItems);

            hetsW1VM.AddRow("hets", 1115, AllItems);
        }

        /// <summary>
        /// Every W2 and W3 row list, this one included, starts with row 2, which the matching lock
        /// pass makes read-only for each item.
        /// </summary>
        void HetsGridW2AddRows()
        {
            hetsW2VM.Rows.Clear();
            hetsW2VM.AddRow("hets", 2, AllItems);
            hetsW2VM.AddRow("hets", 997, AllItems);
            hetsW2VM.AddRow("hets", 998, AllItems);
            hetsW2VM.AddRow("hets", 1001, AllItems);
            hetsW2VM.AddRow("hets", 981, AllItems);
            hetsW2VM.AddRow("hets", 982, AllItems);
            hetsW2VM.AddRow("hets", 983, AllItems);
            hetsW2VM.AddRow("hets", 996, AllItems);
            // This row is built with the kind in upper case ("HETS").
            // RefreshWorkHetsCriteriaTypeRows finds it by DataIndex 991 alone and applies the same
            // combo source again.
            var rowType = new MatrixRow("HETS", 991, AllItems)
            {
                UseCombo = true,
            };
            WinHelper.ApplyHetsTypeComboSource(rowType);
            hetsW2VM.Rows.Add(rowType);
            var rowHetsCalcMode = new MatrixRow("hets", 1990, AllItems)
            {
                UseCheck = true,
            };
            hetsW2VM.Rows.Add(rowHetsCalcMode);
            hetsW2VM.AddRow("hets", 123, AllItems);
        }

        /// <summary>
        /// Result rows for the R1 grid. No lock helper or lock pass is ever created for this grid.
        /// </summary>
        void HetsGridR1AddRows()
        {
            hetsR1VM.Rows.Clear();
            hetsR1VM.AddRow("hets", 2, AllItems);
            hetsR1VM.AddRow("hets", 1104, AllItems);
            hetsR1VM.AddRow("hets", 1105, AllItems);
            hetsR1VM.AddRow("hets", 1106, AllItems);
        }

        /// <summary>
        /// Rebuilds the W1 read-only state for every hets item. The helper is created on the first
        /// pass and reused, and ResetRO runs before any lock. Locks come from the item's fields
        /// 1096 (first lock), 1097 (equation lock), 1109 (delta check) and 1100 (exist), all
        /// compared as exact, case-sensitive strings.
        /// </summary>
        void HetsWorkGridW1LockRows()
        {
            if (_hetsHelperW1 == null) _hetsHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkHetsGridW1, hetsW1VM.Rows, null, null, AllItems);
            _hetsHelperW1?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hets")))
            {
                string name = item.Data[2];
                string firstLock = item.Data[1096];
                string equationLock = item.Data[1097];
                // Index 1109 is both the field read here and the check cell locked below, so the
                // checkbox's own value decides whether pd locks.
                string deltaCheck = item.Data[1109];
                string exist = item.Data[1100];
                int inIdx = 1101;
                int outIdx = 1102;
                int pdIdx = 1103;
                int checkIdx = 1109;

                // The first lock (1096) locks at most one of the in, out or pd cells.
                if (firstLock == "LOCK_IN")
                {
                    _hetsHelperW1.SetRO_ByName(name, inIdx);
                }
                else if (firstLock == "LOCK_OUT")
                {
                    _hetsHelperW1.SetRO_ByName(name, outIdx);
                }
                else if (firstLock == "LOCK_PD")
                {
                    _hetsHelperW1.SetRO_ByName(name, pdIdx);
                }

                // The equation lock (1097) is applied in addition to the first lock, and the locks
                // combine. For example, first "LOCK_IN" with equation "LOCK_OUT_PD" locks all three
                // cells. Values that match no branch, including null, lock nothing.
                if (equationLock == "LOCK_ALL")
                {
                    _hetsHelperW1.SetRO_ByName(name, inIdx);
                    _hetsHelperW1.SetRO_ByName(name, outIdx);
                    _hetsHelperW1.SetRO_ByName(name, pdIdx);
                }
                else if (equationLock == "LOCK_OUT_PD")
                {
                    _hetsHelperW1.SetRO_ByName(name, outIdx);
                    _hetsHelperW1.SetRO_ByName(name, pdIdx);
                }
                else if (equationLock == "LOCK_PD")
                {
                    _hetsHelperW1.SetRO_ByName(name, pdIdx);
                }
                else if (equationLock == "LOCK_IN_OUT")
                {
                    _hetsHelperW1.SetRO_ByName(name, inIdx);
                    _hetsHelperW1.SetRO_ByName(name, outIdx);
                }
                else if (equationLock == "LOCK_IN")
                {
                    _hetsHelperW1.SetRO_ByName(name, inIdx);
                }
                else if (equationLock == "LOCK_OUT")
                {
                    _hetsHelperW1.SetRO_ByName(name, outIdx);
                }
                else if (equationLock == "LOCK_IN_PD")
                {
                    _hetsHelperW1.SetRO_ByName(name, inIdx);
                    _hetsHelperW1.SetRO_ByName(name, pdIdx);
                }

                // The delta-check rule adds its lock independently of the two lock fields. For
                // example, firstLock "LOCK_IN" with no equation lock and deltaCheck "True" leaves
                // the in and pd cells read-only.
                if (deltaCheck == "True")
                {
                    _hetsHelperW1.SetRO_ByName(name, pdIdx);
                }

                // When the check is anything but "True" (including "False" or null) and exist is
                // "PRESSDROP" or "PRESSDROP_ENTERED", the checkbox cell itself is locked so it
                // cannot be edited. With the check on, no lock is put on the checkbox.
                if (deltaCheck != "True")
                {
                    if (exist == "PRESSDROP" || exist == "PRESSDROP_ENTERED")
                    {
                        _hetsHelperW1.SetRO_ByName(name, checkIdx);
                    }
                }
            }
        }

        /// <summary>
        /// The W2 pass locks only row 2 for every hets item and applies no other lock.
        /// </summary>
        void HetsWorkGridW2LockRows()
        {
            if (_hetsHelperW2 == null) _hetsHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkHetsGridW2, hetsW2VM.Rows, null, null, AllItems);
            _hetsHelperW2?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hets")))
            {
                string name = item.Data[2];
                _hetsHelperW2.SetRO_ByName(name, 2);
            }
        }

        /// <summary>
        /// Loaded may fire more than once; the _hetsBuilt guard in BuildHetsGrids makes the repeats
        /// return immediately.
        /// </summary>
        private void HetsTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildHetsGrids();
        }

        /// <summary>
        /// Refreshes Hets criteria "Type" row after the view was opened.
        /// </summary>
        public void RefreshWorkHetsCriteriaTypeRows()
        {
            // Before the first build the row does not exist, so there is nothing to refresh.
            if (!_hetsBuilt)
            {
                return;
            }

            // The row is looked up by DataIndex 991, not by kind, so its upper-case kind does not
            // matter. After the combo source is reapplied, every column is notified so each cell
            // re-reads it. The grid's Items are refreshed even when no row was found.
            var r = hetsW2VM.Rows.FirstOrDefault(x => x.DataIndex == 991);
            if (r != null)
            {
                WinHelper.ApplyHetsTypeComboSource(r);
                foreach (var col in hetsW2VM.ColumnNames)
                {
                    r.NotifyCellChanged(col);
                }
            }

            WorkHetsGridW2.Items.Refresh();
        }

        void HexrGridW1Initial() => WorkbookGridSupport.Initialize(WorkHexrGridW1, hexrW1VM, AllItems, "hexr");
        void HexrGridW2Initial() => WorkbookGridSupport.Initialize(WorkHexrGridW2, hexrW2VM, AllItems, "hexr");
        void HexrGridR1Initial() => WorkbookGridSupport.Initialize(WorkHexrGridR1, hexrR1VM, AllItems, "hexr");

        /// <summary>
        /// Hexr W1 holds two sets of lockable cells: 1101 to 1103 with check 1109, and 1201 to 1203
        /// with check 1209. Each set is followed by its own rows, 1107/1114/1115 or 1207/1214/1215.
        /// </summary>
        void HexrGridW1AddRows()
        {
            hexrW1VM.Rows.Clear();
            hexrW1VM.AddRow("hexr", 2, AllItems);
            hexrW1VM.AddRow("hexr", 201, AllItems);
            hexrW1VM.AddRow("hexr", 1101, AllItems);
            hexrW1VM.AddRow("hexr", 1102, AllItems);
            hexrW1VM.AddRow("hexr", 1103, AllItems);
            hexrW1VM.AddRow("hexr", 1201, AllItems);
            hexrW1VM.AddRow("hexr", 1202, AllItems);
            hexrW1VM.AddRow("hexr", 1203, AllItems);
            var rowDeltaP = new MatrixRow("hexr", 1109, AllItems)
            {
                UseCheck = true,
            };
            hexrW1VM.Rows.Add(rowDeltaP);
            hexrW1VM.AddRow("hexr", 1107, AllItems);
            hexrW1VM.AddRow("hexr", 1114, AllItems);
            hexrW1VM.AddRow("hexr", 1115, AllItems);

            // The second checkbox, 1209, is the check cell for the 1201 to 1203 set and is read by
            // the second half of the hexr lock pass.
            var rowDeltaP2 = new MatrixRow("hexr", 1209, AllItems)
            {
                UseCheck = true,
            };
            hexrW1VM.Rows.Add(rowDeltaP2);
            hexrW1VM.AddRow("hexr", 1207, AllItems);

            hexrW1VM.AddRow("hexr", 1214, AllItems);
            hexrW1VM.AddRow("hexr", 1215, AllItems);
        }

        void HexrGridW2AddRows()
        {
            hexrW2VM.Rows.Clear();
            hexrW2VM.AddRow("hexr", 2, AllItems);
            hexrW2VM.AddRow("hexr", 997, AllItems);
            hexrW2VM.AddRow("hexr", 998, AllItems);
            hexrW2VM.AddRow("hexr", 1001, AllItems);

            // ComboSource = { ... } is a collection initializer. It adds to the list MatrixRow
            // already holds rather than assigning a new one, so ComboSource must be non-null after
            // construction.
            var row995 = new MatrixRow("hexr", 995, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Horizontal", "Vertical" },
            };
            hexrW2VM.Rows.Add(row995);

            hexrW2VM.AddRow("hexr", 996, AllItems);

            // Two type rows, 1993 and 1994, both get ApplyHexrTypeComboSource, and
            // RefreshWorkHexrCriteriaTypeRows reapplies it to each. Their kind is upper case, like
            // the hets 991 row.
            var rowType = new MatrixRow("HEXR", 1993, AllItems)
            {
                UseCombo = true,
            };
            WinHelper.ApplyHexrTypeComboSource(rowType);
            hexrW2VM.Rows.Add(rowType);

            var rowHexrCalc = new MatrixRow("hexr", 1989, AllItems)
            {
                UseCheck = true,
            };
            hexrW2VM.Rows.Add(rowHexrCalc);

            var rowType2 = new MatrixRow("HEXR", 1994, AllItems)
            {
                UseCombo = true,
            };
            WinHelper.ApplyHexrTypeComboSource(rowType2);
            hexrW2VM.Rows.Add(rowType2);

            var rowHexrCalcMode = new MatrixRow("hexr", 1990, AllItems)
            {
                UseCheck = true,
            };
            hexrW2VM.Rows.Add(rowHexrCalcMode);

            // The 995 and 994 rows carry fixed inline lists rather than a source supplied by
            // WinHelper.
            var row994 = new MatrixRow("hexr", 994, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Shell and Tube", "Kettle", "Plate" },
            };
            hexrW2VM.Rows.Add(row994);

            hexrW2VM.AddRow("hexr", 999, AllItems);
            hexrW2VM.AddRow("hexr", 1000, AllItems);
            hexrW2VM.AddRow("hexr", 991, AllItems);
            hexrW2VM.AddRow("hexr", 992, AllItems);
            hexrW2VM.AddRow("hexr", 971, AllItems);
            hexrW2VM.AddRow("hexr", 972, AllItems);
            hexrW2VM.AddRow("hexr", 981, AllItems);
            hexrW2VM.AddRow("hexr", 982, AllItems);
            hexrW2VM.AddRow("hexr", 983, AllItems);
            hexrW2VM.AddRow("hexr", 123, AllItems);
        }

        void HexrGridR1AddRows()
        {
            hexrR1VM.Rows.Clear();
            hexrR1VM.AddRow("hexr", 2, AllItems);
            hexrR1VM.AddRow("hexr", 1104, AllItems);
            hexrR1VM.AddRow("hexr", 1105, AllItems);
            hexrR1VM.AddRow("hexr", 1106, AllItems);
            hexrR1VM.AddRow("hexr", 1204, AllItems);
            hexrR1VM.AddRow("hexr", 1205, AllItems);
            hexrR1VM.AddRow("hexr", 1206, AllItems);
        }

        /// <summary>
        /// Applies the hets W1 rules twice per item. The first run uses fields 1096, 1097, 1109 and
        /// 1100 for cells 1101, 1102, 1103 and check 1109. The second uses fields 1196, 1197, 1209
        /// and 1200 for cells 1201, 1202, 1203 and check 1209. The two sides are independent: side
        /// one "LOCK_ALL" with side two unset locks 1101 to 1103 and nothing from 1201 up.
        /// </summary>
        void HexrWorkGridW1LockRows()
        {
            if (_hexrHelperW1 == null) _hexrHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkHexrGridW1, hexrW1VM.Rows, null, null, AllItems);
            _hexrHelperW1?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hexr")))
            {
                string name = item.Data[2];
                string firstLock = item.Data[1096];
                string equationLock = item.Data[1097];
                string deltaCheck = item.Data[1109];
                string exist = item.Data[1100];
                const int inIdx = 1101;
                const int outIdx = 1102;
                const int pdIdx = 1103;
                const int checkIdx = 1109;

                if (firstLock == "LOCK_IN")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx);
                }
                else if (firstLock == "LOCK_OUT")
                {
                    _hexrHelperW1.SetRO_ByName(name, outIdx);
                }
                else if (firstLock == "LOCK_PD")
                {
                    _hexrHelperW1.SetRO_ByName(name, pdIdx);
                }

                if (equationLock == "LOCK_ALL")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx);
                    _hexrHelperW1.SetRO_ByName(name, outIdx);
                    _hexrHelperW1.SetRO_ByName(name, pdIdx);
                }
                else if (equationLock == "LOCK_OUT_PD")
                {
                    _hexrHelperW1.SetRO_ByName(name, outIdx);
                    _hexrHelperW1.SetRO_ByName(name, pdIdx);
                }
                else if (equationLock == "LOCK_PD")
                {
                    _hexrHelperW1.SetRO_ByName(name, pdIdx);
                }
                else if (equationLock == "LOCK_IN_OUT")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx);
                    _hexrHelperW1.SetRO_ByName(name, outIdx);
                }
                else if (equationLock == "LOCK_IN")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx);
                }
                else if (equationLock == "LOCK_OUT")
                {
                    _hexrHelperW1.SetRO_ByName(name, outIdx);
                }
                else if (equationLock == "LOCK_IN_PD")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx);
                    _hexrHelperW1.SetRO_ByName(name, pdIdx);
                }

                if (deltaCheck == "True")
                {
                    _hexrHelperW1.SetRO_ByName(name, pdIdx);
                }

                if (deltaCheck != "True")
                {
                    if (exist == "PRESSDROP" || exist == "PRESSDROP_ENTERED")
                    {
                        _hexrHelperW1.SetRO_ByName(name, checkIdx);
                    }
                }

                // Hexr side 2.
                string firstLock2 = item.Data[1196];
                string equationLock2 = item.Data[1197];
                string deltaCheck2 = item.Data[1209];
                string exist2 = item.Data[1200];
                const int inIdx2 = 1201;
                const int outIdx2 = 1202;
                const int pdIdx2 = 1203;
                const int checkIdx2 = 1209;

                if (firstLock2 == "LOCK_IN")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx2);
                }
                else if (firstLock2 == "LOCK_OUT")
                {
                    _hexrHelperW1.SetRO_ByName(name, outIdx2);
                }
                else if (firstLock2 == "LOCK_PD")
                {
                    _hexrHelperW1.SetRO_ByName(name, pdIdx2);
                }

                if (equationLock2 == "LOCK_ALL")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx2);
                    _hexrHelperW1.SetRO_ByName(name, outIdx2);
                    _hexrHelperW1.SetRO_ByName(name, pdIdx2);
                }
                else if (equationLock2 == "LOCK_OUT_PD")
                {
                    _hexrHelperW1.SetRO_ByName(name, outIdx2);
                    _hexrHelperW1.SetRO_ByName(name, pdIdx2);
                }
                else if (equationLock2 == "LOCK_PD")
                {
                    _hexrHelperW1.SetRO_ByName(name, pdIdx2);
                }
                else if (equationLock2 == "LOCK_IN_OUT")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx2);
                    _hexrHelperW1.SetRO_ByName(name, outIdx2);
                }
                else if (equationLock2 == "LOCK_IN")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx2);
                }
                else if (equationLock2 == "LOCK_OUT")
                {
                    _hexrHelperW1.SetRO_ByName(name, outIdx2);
                }
                else if (equationLock2 == "LOCK_IN_PD")
                {
                    _hexrHelperW1.SetRO_ByName(name, inIdx2);
                    _hexrHelperW1.SetRO_ByName(name, pdIdx2);
                }

                if (deltaCheck2 == "True")
                {
                    _hexrHelperW1.SetRO_ByName(name, pdIdx2);
                }

                if (deltaCheck2 != "True")
                {
                    if (exist2 == "PRESSDROP" || exist2 == "PRESSDROP_ENTERED")
                    {
                        _hexrHelperW1.SetRO_ByName(name, checkIdx2);
                    }
                }
            }
        }

        /// <summary>
        /// Hexr W2 locks only row 2 per item, like the other W2 and W3 passes.
        /// </summary>
        void HexrWorkGridW2LockRows()
        {
            if (_hexrHelperW2 == null) _hexrHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkHexrGridW2, hexrW2VM.Rows, null, null, AllItems);
            _hexrHelperW2?.ResetRO();
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hexr")))
            {
                string name = item.Data[2];
                _hexrHelperW2.SetRO_ByName(name, 2);
            }
        }

        private void HexrTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildHexrGrids();
        }

        /// <summary>
        /// Refreshes Hexr criteria Type1/Type2 combos after the view was opened.
        /// </summary>
        public void RefreshWorkHexrCriteriaTypeRows()
        {
            if (!_hexrBuilt)
            {
                return;
            }

            // Each type row is handled on its own, so a missing 1993 row does not stop 1994 from
            // being refreshed. The grid refresh at the end always runs.
            var r = hexrW2VM.Rows.FirstOrDefault(x => x.DataIndex == 1993);
            if (r != null)
            {
                WinHelper.ApplyHexrTypeComboSource(r);
                foreach (var col in hexrW2VM.ColumnNames)
                {
                    r.NotifyCellChanged(col);
                }
            }

            var r2 = hexrW2VM.Rows.FirstOrDefault(x => x.DataIndex == 1994);
            if (r2 != null)
            {
                WinHelper.ApplyHexrTypeComboSource(r2);
                foreach (var col in hexrW2VM.ColumnNames)
                {
                    r2.NotifyCellChanged(col);
                }
            }

            WorkHexrGridW2.Items.Refresh();
        }

        void VdruGridW1Initial() => WorkbookGridSupport.Initialize(WorkVdruGridW1, vdruW1VM, AllItems, "vdru");
        void VdruGridW2Initial() => WorkbookGridSupport.Initialize(WorkVdruGridW2, vdruW2VM, AllItems, "vdru");
        void VdruGridR1Initial() => WorkbookGridSupport.Initialize(WorkVdruGridR1, vdruR1VM, AllItems, "vdru");

        /// <summary>
        /// Vdru W1 holds only rows 2, 201 and 1108; 1108 is the single cell its lock pass can make
        /// read-only.
        /// </summary>
        void VdruGridW1AddRows()
        {
            vdruW1VM.Rows.Clear();
            vdruW1VM.AddRow("vdru", 2, AllItems);
            vdruW1VM.AddRow("vdru", 201, AllItems);
            vdruW1VM.AddRow("vdru", 1108, AllItems);
        }

        /// <summary>
        /// Sixteen plain rows come first, then the 994 combo, then row 123 last.
        /// </summary>
        void VdruGridW2AddRows()
        {
            vdruW2VM.Rows.Clear();
            vdruW2VM.AddRow("vdru", 2, AllItems);
            vdruW2VM.AddRow("vdru", 997, AllItems);
            vdruW2VM.AddRow("vdru", 998, AllItems);
            vdruW2VM.AddRow("vdru", 1001, AllItems);
            vdruW2VM.AddRow("vdru", 996, AllItems);
            vdruW2VM.AddRow("vdru", 999, AllItems);
            vdruW2VM.AddRow("vdru", 1000, AllItems);
            vdruW2VM.AddRow("vdru", 1003, AllItems);
            vdruW2VM.AddRow("vdru", 1004, AllItems);
            vdruW2VM.AddRow("vdru", 1005, AllItems);
            vdruW2VM.AddRow("vdru", 1006, AllItems);
            vdruW2VM.AddRow("vdru", 1007, AllItems);
            vdruW2VM.AddRow("vdru", 1008, AllItems);
            vdruW2VM.AddRow("vdru", 1009, AllItems);
            vdruW2VM.AddRow("vdru", 1010, AllItems);
            vdruW2VM.AddRow("vdru", 1011, AllItems);

            // For vdru and colu, the 994 row takes its items from WinHelper.DrumHeadTypes through
            // ApplyComboSource instead of an inline list.
            var rowTophead = new MatrixRow("vdru", 994, AllItems)
            {
                UseCombo = true,
            };
            WinHelper.ApplyComboSource(rowTophead, WinHelper.DrumHeadTypes);
            vdruW2VM.Rows.Add(rowTophead);

            vdruW2VM.AddRow("vdru", 123, AllItems);
        }

        /// <summary>
        /// The vdru, tank, colu and hdru result grids each hold just row 2 and row 1109.
        /// </summary>
        void VdruGridR1AddRows()
        {
            vdruR1VM.Rows.Clear();
            vdruR1VM.AddRow("vdru", 2, AllItems);
            vdruR1VM.AddRow("vdru", 1109, AllItems);
        }

        void VdruWorkGridW1LockRows()
        {
            if (_vdruHelperW1 == null) _vdruHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkVdruGridW1, vdruW1VM.Rows, null, null, AllItems);
            _vdruHelperW1?.ResetRO();

            // Drums, tanks and columns have a single lockable W1 cell, locked only when the equation
            // lock is exactly "LOCK_OPER".
            const int idx1108 = 1108;

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("vdru")))
            {
                string name = item.Data[2];
                // Only Data[1097] is read here. The first-lock, delta and exist fields used by
                // hets, hexr, pump and comp play no part, and only the exact string "LOCK_OPER"
                // locks the cell.
                string equationLock = item.Data[1097];

                if (equationLock == "LOCK_OPER")
                {
                    _vdruHelperW1.SetRO_ByName(name, idx1108);
                }
            }
        }

        /// <summary>
        /// Vdru W2 locks row 2 for each vdru item and nothing else.
        /// </summary>
        void VdruWorkGridW2LockRows()
        {
            if (_vdruHelperW2 == null) _vdruHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkVdruGridW2, vdruW2VM.Rows, null, null, AllItems);
            _vdruHelperW2?.ResetRO();
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("vdru")))
            {
                string name = item.Data[2];
                _vdruHelperW2.SetRO_ByName(name, 2);
            }
        }

        private void VdruTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildVdruGrids();
        }

        void TankGridW1Initial() => WorkbookGridSupport.Initialize(WorkTankGridW1, tankW1VM, AllItems, "tank");
        void TankGridW2Initial() => WorkbookGridSupport.Initialize(WorkTankGridW2, tankW2VM, AllItems, "tank");
        void TankGridR1Initial() => WorkbookGridSupport.Initialize(WorkTankGridR1, tankR1VM, AllItems, "tank");

        void TankGridW1AddRows()
        {
            tankW1VM.Rows.Clear();
            tankW1VM.AddRow("tank", 2, AllItems);
            tankW1VM.AddRow("tank", 201, AllItems);
            tankW1VM.AddRow("tank", 1108, AllItems);
        }

        void TankGridW2AddRows()
        {
            tankW2VM.Rows.Clear();
            tankW2VM.AddRow("tank", 2, AllItems);
            tankW2VM.AddRow("tank", 997, AllItems);
            tankW2VM.AddRow("tank", 998, AllItems);
            tankW2VM.AddRow("tank", 1001, AllItems);
            tankW2VM.AddRow("tank", 996, AllItems);

            // Tank builds its 994 combo from an inline list, where vdru and colu use
            // WinHelper.DrumHeadTypes; hdru has no 994 row at all.
            var rowTopHead = new MatrixRow("tank", 994, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Cone Roof", "Dome Roof", "Flat Roof", "Floating Roof", "Rectangular" },
            };
            tankW2VM.Rows.Add(rowTopHead);

            tankW2VM.AddRow("tank", 999, AllItems);
            tankW2VM.AddRow("tank", 1000, AllItems);
            tankW2VM.AddRow("tank", 981, AllItems);
            tankW2VM.AddRow("tank", 982, AllItems);
            tankW2VM.AddRow("tank", 983, AllItems);
            tankW2VM.AddRow("tank", 1003, AllItems);
            tankW2VM.AddRow("tank", 1004, AllItems);
            tankW2VM.AddRow("tank", 1005, AllItems);
            tankW2VM.AddRow("tank", 1006, AllItems);
            tankW2VM.AddRow("tank", 1007, AllItems);
            tankW2VM.AddRow("tank", 1008, AllItems);
            tankW2VM.AddRow("tank", 1009, AllItems);
            tankW2VM.AddRow("tank", 1010, AllItems);
            tankW2VM.AddRow("tank", 1011, AllItems);
            tankW2VM.AddRow("tank", 123, AllItems);
        }

        void TankGridR1AddRows()
        {
            tankR1VM.Rows.Clear();
            tankR1VM.AddRow("tank", 2, AllItems);
            tankR1VM.AddRow("tank", 1109, AllItems);
        }

        /// <summary>
        /// Same LOCK_OPER rule as vdru, applied to tank items through the tank W1 helper.
        /// </summary>
        void TankWorkGridW1LockRows()
        {
            if (_tankHelperW1 == null) _tankHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkTankGridW1, tankW1VM.Rows, null, null, AllItems);
            _tankHelperW1?.ResetRO();

            const int idx1108 = 1108;

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("tank")))
            {
                string name = item.Data[2];
                string equationLock = item.Data[1097];

                if (equationLock == "LOCK_OPER")
                {
                    _tankHelperW1.SetRO_ByName(name, idx1108);
                }
            }
        }

        void TankWorkGridW2LockRows()
        {
            if (_tankHelperW2 == null) _tankHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkTankGridW2, tankW2VM.Rows, null, null, AllItems);
            _tankHelperW2?.ResetRO();
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("tank")))
            {
                string name = item.Data[2];
                _tankHelperW2.SetRO_ByName(name, 2);
            }
        }

        private void TankTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildTankGrids();
        }

        void ColuGridW1Initial() => WorkbookGridSupport.Initialize(WorkColuGridW1, coluW1VM, AllItems, "colu");
        void ColuGridW2Initial() => WorkbookGridSupport.Initialize(WorkColuGridW2, coluW2VM, AllItems, "colu");
        void ColuGridR1Initial() => WorkbookGridSupport.Initialize(WorkColuGridR1, coluR1VM, AllItems, "colu");

        void ColuGridW1AddRows()
        {
            coluW1VM.Rows.Clear();
            coluW1VM.AddRow("colu", 2, AllItems);
            coluW1VM.AddRow("colu", 201, AllItems);
            coluW1VM.AddRow("colu", 1108, AllItems);
        }

        void ColuGridW2AddRows()
        {
            coluW2VM.Rows.Clear();
            coluW2VM.AddRow("colu", 2, AllItems);
            coluW2VM.AddRow("colu", 997, AllItems);
            coluW2VM.AddRow("colu", 998, AllItems);
            coluW2VM.AddRow("colu", 1001, AllItems);
            coluW2VM.AddRow("colu", 996, AllItems);
            coluW2VM.AddRow("colu", 999, AllItems);
            coluW2VM.AddRow("colu", 1000, AllItems);
            coluW2VM.AddRow("colu", 1003, AllItems);
            coluW2VM.AddRow("colu", 1004, AllItems);
            coluW2VM.AddRow("colu", 1005, AllItems);
            coluW2VM.AddRow("colu", 1006, AllItems);
            coluW2VM.AddRow("colu", 1007, AllItems);
            coluW2VM.AddRow("colu", 1008, AllItems);
            coluW2VM.AddRow("colu", 1009, AllItems);
            coluW2VM.AddRow("colu", 1010, AllItems);
            coluW2VM.AddRow("colu", 1011, AllItems);

            var rowTophead = new MatrixRow("colu", 994, AllItems)
            {
                UseCombo = true,
            };
            WinHelper.ApplyComboSource(rowTophead, WinHelper.DrumHeadTypes);
            coluW2VM.Rows.Add(rowTophead);

            coluW2VM.AddRow("colu", 123, AllItems);
        }

        void ColuGridR1AddRows()
        {
            coluR1VM.Rows.Clear();
            coluR1VM.AddRow("colu", 2, AllItems);
            coluR1VM.AddRow("colu", 1109, AllItems);
        }

        /// <summary>
        /// Colu uses the same LOCK_OPER rule on cell 1108.
        /// </summary>
        void ColuWorkGridW1LockRows()
        {
            if (_coluHelperW1 == null) _coluHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkColuGridW1, coluW1VM.Rows, null, null, AllItems);
            _coluHelperW1?.ResetRO();

            const int idx1108 = 1108;

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("colu")))
            {
                string name = item.Data[2];
                string equationLock = item.Data[1097];

                if (equationLock == "LOCK_OPER")
                {
                    _coluHelperW1.SetRO_ByName(name, idx1108);
                }
            }
        }

        void ColuWorkGridW2LockRows()
        {
            if (_coluHelperW2 == null) _coluHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkColuGridW2, coluW2VM.Rows, null, null, AllItems);
            _coluHelperW2?.ResetRO();
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("colu")))
            {
                string name = item.Data[2];
                _coluHelperW2.SetRO_ByName(name, 2);
            }
        }

        private void ColuTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildColuGrids();
        }

        void HdruGridW1Initial() => WorkbookGridSupport.Initialize(WorkHdruGridW1, hdruW1VM, AllItems, "hdru");
        void HdruGridW2Initial() => WorkbookGridSupport.Initialize(WorkHdruGridW2, hdruW2VM, AllItems, "hdru");
        void HdruGridR1Initial() => WorkbookGridSupport.Initialize(WorkHdruGridR1, hdruR1VM, AllItems, "hdru");

        void HdruGridW1AddRows()
        {
            hdruW1VM.Rows.Clear();
            hdruW1VM.AddRow("hdru", 2, AllItems);
            hdruW1VM.AddRow("hdru", 201, AllItems);
            hdruW1VM.AddRow("hdru", 1108, AllItems);
        }

        /// <summary>
        /// Unlike vdru and colu, hdru W2 lists 999 and 1000 before 996 and has no combo row.
        /// </summary>
        void HdruGridW2AddRows()
        {
            hdruW2VM.Rows.Clear();
            hdruW2VM.AddRow("hdru", 2, AllItems);
            hdruW2VM.AddRow("hdru", 997, AllItems);
            hdruW2VM.AddRow("hdru", 998, AllItems);
            hdruW2VM.AddRow("hdru", 1001, AllItems);
            hdruW2VM.AddRow("hdru", 999, AllItems);
            hdruW2VM.AddRow("hdru", 1000, AllItems);
            hdruW2VM.AddRow("hdru", 996, AllItems);
            hdruW2VM.AddRow("hdru", 1003, AllItems);
            hdruW2VM.AddRow("hdru", 1004, AllItems);
            hdruW2VM.AddRow("hdru", 1005, AllItems);
            hdruW2VM.AddRow("hdru", 1006, AllItems);
            hdruW2VM.AddRow("hdru", 1007, AllItems);
            hdruW2VM.AddRow("hdru", 1008, AllItems);
            hdruW2VM.AddRow("hdru", 1009, AllItems);
            hdruW2VM.AddRow("hdru", 1010, AllItems);
            hdruW2VM.AddRow("hdru", 1011, AllItems);
            hdruW2VM.AddRow("hdru", 123, AllItems);
        }

        void HdruGridR1AddRows()
        {
            hdruR1VM.Rows.Clear();
            hdruR1VM.AddRow("hdru", 2, AllItems);
            hdruR1VM.AddRow("hdru", 1109, AllItems);
        }

        /// <summary>
        /// Hdru W1 also locks only 1108, and only for "LOCK_OPER".
        /// </summary>
        void HdruWorkGridW1LockRows()
        {
            if (_hdruHelperW1 == null) _hdruHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkHdruGridW1, hdruW1VM.Rows, null, null, AllItems);
            _hdruHelperW1?.ResetRO();

            const int idx1108 = 1108;

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hdru")))
            {
                string name = item.Data[2];
                string equationLock = item.Data[1097];

                if (equationLock == "LOCK_OPER")
                {
                    _hdruHelperW1.SetRO_ByName(name, idx1108);
                }
            }
        }

        void HdruWorkGridW2LockRows()
        {
            if (_hdruHelperW2 == null) _hdruHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkHdruGridW2, hdruW2VM.Rows, null, null, AllItems);
            _hdruHelperW2?.ResetRO();
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("hdru")))
            {
                string name = item.Data[2];
                _hdruHelperW2.SetRO_ByName(name, 2);
            }
        }
        private void HdruTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildHdruGrids();
        }
        void PumpGridW1Initial() => WorkbookGridSupport.Initialize(WorkPumpGridW1, pumpW1VM, AllItems, "pump");
        void PumpGridW2Initial() => WorkbookGridSupport.Initialize(WorkPumpGridW2, pumpW2VM, AllItems, "pump");
        void PumpGridW3Initial() => WorkbookGridSupport.Initialize(WorkPumpGridW3, pumpW3VM, AllItems, "pump");
        void PumpGridR1Initial() => WorkbookGridSupport.Initialize(WorkPumpGridR1, pumpR1VM, AllItems, "pump");

        /// <summary>
        /// Here row 1109 is a combo with "&lt;empty&gt;", "Curve" and "Head" rather than a
        /// checkbox. PumpWorkGridW1LockRows tests the same index for "Head" or "Curve".
        /// </summary>
        void PumpGridW1AddRows()
        {
            pumpW1VM.Rows.Clear();
            pumpW1VM.AddRow("pump", 2, AllItems);
            pumpW1VM.AddRow("pump", 201, AllItems);
            pumpW1VM.AddRow("pump", 1101, AllItems);
            pumpW1VM.AddRow("pump", 1102, AllItems);
            pumpW1VM.AddRow("pump", 1103, AllItems);
            pumpW1VM.AddRow("pump", 1107, AllItems);
            var rowType = new MatrixRow("pump", 1109, AllItems)
            {
                UseCombo = true,
                ComboSource = { "<empty>", "Curve", "Head" },
            };
            pumpW1VM.Rows.Add(rowType);
        }

        void PumpGridW2AddRows()
        {
            pumpW2VM.Rows.Clear();
            pumpW2VM.AddRow("pump", 2, AllItems);
            pumpW2VM.AddRow("pump", 1126, AllItems);
            pumpW2VM.AddRow("pump", 1112, AllItems);
            pumpW2VM.AddRow("pump", 1113, AllItems);
            pumpW2VM.AddRow("pump", 1123, AllItems);
            pumpW2VM.AddRow("pump", 1111, AllItems);
            pumpW2VM.AddRow("pump", 1110, AllItems);
            pumpW2VM.AddRow("pump", 1124, AllItems);
        }

        void PumpGridW3AddRows()
        {
            pumpW3VM.Rows.Clear();
            pumpW3VM.AddRow("pump", 2, AllItems);
            pumpW3VM.AddRow("pump", 997, AllItems);
            pumpW3VM.AddRow("pump", 998, AllItems);
            pumpW3VM.AddRow("pump", 991, AllItems);
            pumpW3VM.AddRow("pump", 992, AllItems);
            // The 1990 row is the only checkbox among the pump W3 rows.
            var rowHydroCtrl = new MatrixRow("pump", 1990, AllItems)
            {
                UseCheck = true,
            };
            pumpW3VM.Rows.Add(rowHydroCtrl);
            pumpW3VM.AddRow("pump", 999, AllItems);
            pumpW3VM.AddRow("pump", 1000, AllItems);
            pumpW3VM.AddRow("pump", 996, AllItems);
            pumpW3VM.AddRow("pump", 123, AllItems);
        }

        /// <summary>
        /// Seventeen result rows, placed in the order of these calls rather than in numeric order.
        /// </summary>
        void PumpGridR1AddRows()
        {
            pumpR1VM.Rows.Clear();
            pumpR1VM.AddRow("pump", 2, AllItems);
            pumpR1VM.AddRow("pump", 1104, AllItems);
            pumpR1VM.AddRow("pump", 1116, AllItems);
            pumpR1VM.AddRow("pump", 1105, AllItems);
            pumpR1VM.AddRow("pump", 1106, AllItems);
            pumpR1VM.AddRow("pump", 1143, AllItems);
            pumpR1VM.AddRow("pump", 1144, AllItems);
            pumpR1VM.AddRow("pump", 1001, AllItems);
            pumpR1VM.AddRow("pump", 1108, AllItems);
            pumpR1VM.AddRow("pump", 1114, AllItems);
            pumpR1VM.AddRow("pump", 1115, AllItems);
            pumpR1VM.AddRow("pump", 1122, AllItems);
            pumpR1VM.AddRow("pump", 1125, AllItems);
            pumpR1VM.AddRow("pump", 1121, AllItems);
            pumpR1VM.AddRow("pump", 1117, AllItems);
            pumpR1VM.AddRow("pump", 1118, AllItems);
            pumpR1VM.AddRow("pump", 1119, AllItems);
        }

        /// <summary>
        /// First and equation locks follow the hets rules, with cells 1101, 1102 and 1103 written
        /// as literals. The delta rule differs: "Head" or "Curve" in 1109 locks 1103. Any other
        /// value, including "&lt;empty&gt;" or null, lets an exist value of "PRESSDROP" or
        /// "PRESSDROP_ENTERED" lock the 1109 combo itself. For example, "Curve" with exist
        /// "PRESSDROP" locks only 1103, and "&lt;empty&gt;" with the same exist locks only 1109.
        /// </summary>
        void PumpWorkGridW1LockRows()
        {
            if (_pumpHelperW1 == null) _pumpHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkPumpGridW1, pumpW1VM.Rows, null, null, AllItems);
            _pumpHelperW1?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("pump")))
            {
                string name = item.Data[2];
                string firstLock = item.Data[1096];
                string equationLock = item.Data[1097];
                string deltaCheck = item.Data[1109];
                string exist = item.Data[1100];

                if (firstLock == "LOCK_IN")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1101);
                }
                else if (firstLock == "LOCK_OUT")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1102);
                }
                else if (firstLock == "LOCK_PD")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1103);
                }

                if (equationLock == "LOCK_ALL")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1101);
                    _pumpHelperW1.SetRO_ByName(name, 1102);
                    _pumpHelperW1.SetRO_ByName(name, 1103);
                }
                else if (equationLock == "LOCK_OUT_PD")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1102);
                    _pumpHelperW1.SetRO_ByName(name, 1103);
                }
                else if (equationLock == "LOCK_PD")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1103);
                }
                else if (equationLock == "LOCK_IN_OUT")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1101);
                    _pumpHelperW1.SetRO_ByName(name, 1102);
                }
                else if (equationLock == "LOCK_IN")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1101);
                }
                else if (equationLock == "LOCK_OUT")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1102);
                }
                else if (equationLock == "LOCK_IN_PD")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1101);
                    _pumpHelperW1.SetRO_ByName(name, 1103);
                }

                // Comparisons are exact, so a lower-case "head" locks nothing.
                if (deltaCheck == "Head" || deltaCheck == "Curve")
                {
                    _pumpHelperW1.SetRO_ByName(name, 1103);
                }

                if (deltaCheck != "Head" && deltaCheck != "Curve")
                {
                    if (exist == "PRESSDROP" || exist == "PRESSDROP_ENTERED")
                    {
                        _pumpHelperW1.SetRO_ByName(name, 1109);
                    }
                }
            }
        }

        /// <summary>
        /// Pump W2 locks row 2 for each pump item.
        /// </summary>
        void PumpWorkGridW2LockRows()
        {
            if (_pumpHelperW2 == null) _pumpHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkPumpGridW2, pumpW2VM.Rows, null, null, AllItems);
            _pumpHelperW2?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("pump")))
            {
                string name = item.Data[2];
                _pumpHelperW2.SetRO_ByName(name, 2);
            }
        }

        /// <summary>
        /// Pump W3 gets the same row-2-only lock as W2.
        /// </summary>
        void PumpWorkGridW3LockRows()
        {
            if (_pumpHelperW3 == null) _pumpHelperW3 = new WorkbookGridDataHelper<MatrixRow>(WorkPumpGridW3, pumpW3VM.Rows, null, null, AllItems);
            _pumpHelperW3?.ResetRO();
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("pump")))
            {
                string name = item.Data[2];
                _pumpHelperW3.SetRO_ByName(name, 2);
            }
        }

        private void PumpTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildPumpGrids();
        }
        /// <summary>
        /// Comp uses the pump layout: three editable grids, a result grid, and the same combo-based
        /// lock rule in CompWorkGridW1LockRows.
        /// </summary>
        void CompGridW1Initial() => WorkbookGridSupport.Initialize(WorkCompGridW1, compW1VM, AllItems, "comp");
        void CompGridW2Initial() => WorkbookGridSupport.Initialize(WorkCompGridW2, compW2VM, AllItems, "comp");
        void CompGridW3Initial() => WorkbookGridSupport.Initialize(WorkCompGridW3, compW3VM, AllItems, "comp");
        void CompGridR1Initial() => WorkbookGridSupport.Initialize(WorkCompGridR1, compR1VM, AllItems, "comp");

        void CompGridW1AddRows()
        {
            compW1VM.Rows.Clear();
            compW1VM.AddRow("comp", 2, AllItems);
            compW1VM.AddRow("comp", 201, AllItems);
            compW1VM.AddRow("comp", 1101, AllItems);
            compW1VM.AddRow("comp", 1102, AllItems);
            compW1VM.AddRow("comp", 1103, AllItems);
            compW1VM.AddRow("comp", 1107, AllItems);

            // Same three-choice combo as pump, with the same values tested by the comp lock pass.
            var rowType = new MatrixRow("comp", 1109, AllItems)
            {
                UseCombo = true,
                ComboSource = { "<empty>", "Curve", "Head" },
            };
            compW1VM.Rows.Add(rowType);
        }

        void CompGridW2AddRows()
        {
            compW2VM.Rows.Clear();
            compW2VM.AddRow("comp", 2, AllItems);
            compW2VM.AddRow("comp", 1128, AllItems);
            compW2VM.AddRow("comp", 1124, AllItems);
        }

        void CompGridW3AddRows()
        {
            compW3VM.Rows.Clear();
            compW3VM.AddRow("comp", 2, AllItems);
            compW3VM.AddRow("comp", 997, AllItems);
            compW3VM.AddRow("comp", 998, AllItems);
            compW3VM.AddRow("comp", 1001, AllItems);
            compW3VM.AddRow("comp", 981, AllItems);
            compW3VM.AddRow("comp", 982, AllItems);
            compW3VM.AddRow("comp", 983, AllItems);
            compW3VM.AddRow("comp", 996, AllItems);
            compW3VM.AddRow("comp", 123, AllItems);
        }

        /// <summary>
        /// The comp result grid holds ten rows, a subset of pump's without 1116, 1001, 1114, 1115
        /// and 1117 to 1119.
        /// </summary>
        void CompGridR1AddRows()
        {
            compR1VM.Rows.Clear();
            compR1VM.AddRow("comp", 2, AllItems);
            compR1VM.AddRow("comp", 1104, AllItems);
            compR1VM.AddRow("comp", 1105, AllItems);
            compR1VM.AddRow("comp", 1106, AllItems);
            compR1VM.AddRow("comp", 1143, AllItems);
            compR1VM.AddRow("comp", 1144, AllItems);
            compR1VM.AddRow("comp", 1108, AllItems);
            compR1VM.AddRow("comp", 1122, AllItems);
            compR1VM.AddRow("comp", 1125, AllItems);
            compR1VM.AddRow("comp", 1121, AllItems);
        }

        /// <summary>
        /// Same rule set as PumpWorkGridW1LockRows, applied to comp items through the comp W1
        /// helper.
        /// </summary>
        void CompWorkGridW1LockRows()
        {
            if (_compHelperW1 == null) _compHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkCompGridW1, compW1VM.Rows, null, null, AllItems);
            _compHelperW1?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("comp")))
            {
                string name = item.Data[2];
                string firstLock = item.Data[1096];
                string equationLock = item.Data[1097];
                string deltaCheck = item.Data[1109];
                string exist = item.Data[1100];

                if (firstLock == "LOCK_IN")
                {
                    _compHelperW1.SetRO_ByName(name, 1101);
                }
                else if (firstLock == "LOCK_OUT")
                {
                    _compHelperW1.SetRO_ByName(name, 1102);
                }
                else if (firstLock == "LOCK_PD")
                {
                    _compHelperW1.SetRO_ByName(name, 1103);
                }

                if (equationLock == "LOCK_ALL")
                {
                    _compHelperW1.SetRO_ByName(name, 1101);
                    _compHelperW1.SetRO_ByName(name, 1102);
                    _compHelperW1.SetRO_ByName(name, 1103);
                }
                else if (equationLock == "LOCK_OUT_PD")
                {
                    _compHelperW1.SetRO_ByName(name, 1102);
                    _compHelperW1.SetRO_ByName(name, 1103);
                }
                else if (equationLock == "LOCK_PD")
                {
                    _compHelperW1.SetRO_ByName(name, 1103);
                }
                else if (equationLock == "LOCK_IN_OUT")
                {
                    _compHelperW1.SetRO_ByName(name, 1101);
                    _compHelperW1.SetRO_ByName(name, 1102);
                }
                else if (equationLock == "LOCK_IN")
                {
                    _compHelperW1.SetRO_ByName(name, 1101);
                }
                else if (equationLock == "LOCK_OUT")
                {
                    _compHelperW1.SetRO_ByName(name, 1102);
                }
                else if (equationLock == "LOCK_IN_PD")
                {
                    _compHelperW1.SetRO_ByName(name, 1101);
                    _compHelperW1.SetRO_ByName(name, 1103);
                }

                if (deltaCheck == "Head" || deltaCheck == "Curve")
                {
                    _compHelperW1.SetRO_ByName(name, 1103);
                }

                if (deltaCheck != "Head" && deltaCheck != "Curve")
                {
                    if (exist == "PRESSDROP" || exist == "PRESSDROP_ENTERED")
                    {
                        _compHelperW1.SetRO_ByName(name, 1109);
                    }
                }
            }
        }

        /// <summary>
        /// Comp W2 and W3 each lock row 2 per comp item and nothing else.
        /// </summary>
        void CompWorkGridW2LockRows()
        {
            if (_compHelperW2 == null) _compHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkCompGridW2, compW2VM.Rows, null, null, AllItems);
            _compHelperW2?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("comp")))
            {
                string name = item.Data[2];
                _compHelperW2.SetRO_ByName(name, 2);
            }
        }

        void CompWorkGridW3LockRows()
        {
            if (_compHelperW3 == null) _compHelperW3 = new WorkbookGridDataHelper<MatrixRow>(WorkCompGridW3, compW3VM.Rows, null, null, AllItems);
            _compHelperW3?.ResetRO();

            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith("comp")))
            {
                string name = item.Data[2];
                _compHelperW3.SetRO_ByName(name, 2);
            }
        }

        private void CompTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildCompGrids();
        }
        /// <summary>
        /// A mouse-down handled here moves keyboard focus to MainTabControl.
        /// </summary>
        private void pipeWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Keyboard.Focus(MainTabControl);
        }

        /// <summary>
        /// Resizing is delegated to WorkbookGridSupport with the sender and drag arguments
        /// unchanged.
        /// </summary>
        private void ResizeBar_DragDelta(object sender, DragDeltaEventArgs e)
        {
            WorkbookGridSupport.ResizeGrid(sender, e);
        }

        /// <summary>
        /// Runs the same teardown as the document-closed hook. Because teardown is idempotent,
        /// calling both, or either one twice, releases resources once.
        /// </summary>
        public void Dispose()
        {
            ReleaseWorkbookResources();
            GC.SuppressFinalize(this);
        }
    }
}
