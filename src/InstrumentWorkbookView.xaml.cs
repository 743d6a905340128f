/*
 * Hosts two sets of workbook grids, "cvlv" and "flow", over one shared list of DrawingItem
 * objects. Each set has editable grids (W1, W2, W3) and a result grid (R1), and each grid's rows
 * are filled from fixed indices of every item's Data array. A set is built only once, either in
 * the constructor, when its tab loads, or when an AI lookup asks for it. Read-only locks are then
 * applied at Loaded dispatcher priority, after the grids have rows, and all the grids of a set
 * share horizontal scrolling. Closing the hosting AvalonDock document, or Dispose, releases every
 * grid, helper and view model once and clears the static Active reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System.Windows.Automation.Peers;

namespace OBLELIX
{
    public partial class InstrumentWorkbookView : UserControl, IDisposable
    {
        /// <summary>AI 워크북 조회용 편집 그리드(CVLV / FLOW) 반환.</summary>
        internal WorkbookGrid? GetAiWorkbookGrid(string kind, string section)
        {
            // Each grid set is built before its grid is returned, so an AI lookup gets populated
            // grids even if the user never opened that tab; an unknown kind or section gives null.
            switch (kind)
            {
                case "cvlv":
                    BuildCvlvGrids();
                    return section switch
                    {
                        "W1" => WorkCvlvGridW1,
                        "W2" => WorkCvlvGridW2,
                        "W3" => WorkCvlvGridW3,
                        _ => null,
                    };
                case "flow":
                    BuildFlowGrids();
                    return section switch
                    {
                        "W1" => WorkFlowGridW1,
                        "W2" => WorkFlowGridW2,
                        _ => null,
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Wraps either a result grid with its view model or an editable grid into one read source,
        /// so AI readers treat both kinds the same way.
        /// </summary>
        internal AiWorkbookReadSource? GetAiWorkbookReadSource(string kind, string section)
        {
            // "R1" is the only section that maps to a result grid, and result grids need their
            // view model passed along with the grid.
            if (section == "R1")
            {
                switch (kind)
                {
                    case "cvlv":
                        BuildCvlvGrids();
                        return AiWorkbookReadSource.FromResult(WorkCvlvGridR1, cvlvR1VM);
                    case "flow":
                        BuildFlowGrids();
                        return AiWorkbookReadSource.FromResult(WorkFlowGridR1, flowR1VM);
                    default:
                        return null;
                }
            }

            // Any other section falls back to the editable lookup; for example, kind "flow" with
            // section "W3" returns null there, so it returns null here too.
            var editable = GetAiWorkbookGrid(kind, section);
            return editable is null ? null : AiWorkbookReadSource.FromEditable(editable);
        }

        /// <summary>
        /// Supplies a custom automation peer for the workbook root instead of the default
        /// UserControl peer.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer() =>
            new WorkbookRootAutomationPeer(this);


        #region Static
        /// <summary>
        /// The workbook instance whose tab was loaded most recently; it is set in the Loaded
        /// handler and cleared on release only if it still points at this instance, so another
        /// tab's instance is not cleared by mistake.
        /// </summary>
        public static InstrumentWorkbookView? Active
        {
            get;
            private set;
        }
        #endregion Static

        // Control Valve
        private readonly MatrixViewModel cvlvW1VM = new(), cvlvW2VM = new(), cvlvW3VM = new(), cvlvR1VM = new();
        // Flow
        private readonly MatrixViewModel flowW1VM = new(), flowW2VM = new(), flowR1VM = new();

        /// <summary>
        /// One group per set links horizontal scrolling across that set's grids; each group is
        /// attached only when its set is built, and detached on release.
        /// </summary>
        private readonly WorkbookGridHorizontalScrollSyncGroup _cvlvSync = new WorkbookGridHorizontalScrollSyncGroup(),
            _flowSync = new WorkbookGridHorizontalScrollSyncGroup();

        /// <summary>
        /// Shared item list that every view model, row and helper reads from; after release it is
        /// replaced with an empty list so that any later refresh sees no items.
        /// </summary>
        private List<DrawingItem> AllItems;
        /// <summary>
        /// Created with the five editable grids and InstrumentworkRefreshByItem as its callback, so
        /// an edit to one item can refresh that item's column in every grid.
        /// </summary>
        private readonly WorkbookGridEditSession _editSession;
        /// <summary>
        /// Lock helpers are created lazily by the LockRows methods and stay null until the first
        /// deferred lock pass has run.
        /// </summary>
        private WorkbookGridDataHelper<MatrixRow>? _cvlvHelperW1;
        private WorkbookGridDataHelper<MatrixRow>? _cvlvHelperW2;
        private WorkbookGridDataHelper<MatrixRow>? _cvlvHelperW3;
        private WorkbookGridDataHelper<MatrixRow>? _flowHelperW1;
        private WorkbookGridDataHelper<MatrixRow>? _flowHelperW2;
        /// <summary>
        /// Guard flags that make BuildCvlvGrids and BuildFlowGrids run only once.
        /// </summary>
        private bool _cvlvBuilt;
        private bool _flowBuilt;
        /// <summary>
        /// Cached DockingManager found by walking up the visual tree.
        /// </summary>
        private Xceed.Wpf.AvalonDock.DockingManager? _dmRef;
        /// <summary>
        /// Delegate returned by the close hook; when it is non-null, the close hook is already
        /// attached.
        /// </summary>
        private Action? _unhookDocumentClosed;
        /// <summary>
        /// Set once on release; deferred dispatcher work and the Loaded handler check it so that
        /// they do not touch grids that have been disposed.
        /// </summary>
        private bool _workbookResourcesReleased;

        /// <summary>
        /// The cvlv set is built right away, while the flow set waits for its tab or an AI lookup.
        /// </summary>
        public InstrumentWorkbookView(List<DrawingItem> AllItems)
        {
            InitializeComponent();

            this.AllItems = AllItems;
            // The edit session is given all five editable grids at once, including the flow grids,
            // which are not yet populated.
            _editSession = new WorkbookGridEditSession(AllItems, GetAllWorkbookGrids(), InstrumentworkRefreshByItem);
            BuildCvlvGrids();

            // Loaded can fire again each time the document tab is shown again, so Active is
            // reassigned on every return; the hook call is guarded so that it attaches only once.
            Loaded += (_, __) =>
            {
                // A released view can still be loaded by docking again; this guard keeps it from
                // becoming Active or hooking the close event a second time.
                if (_workbookResourcesReleased)
                    return;
                Active = this;      // 이 문서 탭으로 돌아오면 현재 인스턴스가 활성화됨
                // Attaching here and not in the constructor is needed, because the DockingManager
                // ancestor exists only once the control is in the visual tree.
                AttachDocClosedOnceViaManager();
            };
        }

        /// <summary>
        /// Tears everything down in order: first the scroll sync and lock helpers, which hold
        /// references to the grids, then the edit session, then the grids themselves, and last the
        /// row data and the docking hook.
        /// </summary>
        void ReleaseWorkbookResources()
        {
            // Idempotent, because both the document-closed hook and Dispose can call it.
            if (_workbookResourcesReleased)
                return;
            _workbookResourcesReleased = true;

            if (ReferenceEquals(Active, this))
                Active = null;

            // Detaching the sync groups and helpers before disposing the grids keeps their
            // handlers from running against disposed grids.
            _cvlvSync.Detach();
            _flowSync.Detach();
            _cvlvHelperW1?.Detach();
            _cvlvHelperW2?.Detach();
            _cvlvHelperW3?.Detach();
            _flowHelperW1?.Detach();
            _flowHelperW2?.Detach();

            _editSession.Dispose();

            // Result grids are not part of GetAllWorkbookGrids, so they are disposed in a second
            // loop.
            foreach (WorkbookGrid ed in GetAllWorkbookGrids())
                ed.Dispose();
            foreach (WorkBookGridResult res in GetAllResultGrids())
                res.Dispose();

            // All seven view models are cleared, including those of a set that was never built,
            // where the call only empties rows that are already empty.
            cvlvW1VM.Clear();
            cvlvW2VM.Clear();
            cvlvW3VM.Clear();
            cvlvR1VM.Clear();
            flowW1VM.Clear();
            flowW2VM.Clear();
            flowR1VM.Clear();

            // Nulling the helpers makes any later LockRows call create a new helper over the
            // emptied rows instead of using a detached one.
            _cvlvHelperW1 = _cvlvHelperW2 = _cvlvHelperW3 = _flowHelperW1 = _flowHelperW2 = null;
            AllItems = new List<DrawingItem>();

            // Clearing DataContext drops the bindings that still point at this view's data.
            DataContext = null;

            // Unsubscribes from the document-closed event and clears the delegate, so it cannot
            // run twice.
            _unhookDocumentClosed?.Invoke();
            _unhookDocumentClosed = null;

            _dmRef = null;
        }

        /// <summary>
        /// The flag is set before any work is done, so a second call made while building, for
        /// example from a tab Loaded event, returns early.
        /// </summary>
        private void BuildCvlvGrids()
        {
            if (_cvlvBuilt)
                return;
            _cvlvBuilt = true;

            // Initialize runs on all four grids before any rows are added, so each grid is set up
            // before its view model is filled.
            CvlvGridW1Initial();
            CvlvGridW2Initial();
            CvlvGridW3Initial();
            CvlvGridR1Initial();
            CvlvGridW1AddRows();
            CvlvGridW2AddRows();
            CvlvGridW3AddRows();
            CvlvGridR1AddRows();
            // Locking is queued at Loaded priority so that it runs after the grids have generated
            // their rows; the guard skips it if the view was released in the meantime.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                        return;
                    // Only the editable grids get locks; the R1 result grid is not locked here.
                    CvlvWorkGridW1LockRows();
                    CvlvWorkGridW2LockRows();
                    CvlvWorkGridW3LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            // All four cvlv grids, R1 included, join one sync group so that they scroll
            // horizontally together.
            _cvlvSync.Attach(Dispatcher, new FrameworkElement[]
            {
                WorkCvlvGridW1, WorkCvlvGridW2, WorkCvlvGridW3, WorkCvlvGridR1,
            });
        }

        /// <summary>
        /// Same lazy, run-once build as BuildCvlvGrids, for the two editable flow grids and the
        /// flow result grid.
        /// </summary>
        private void BuildFlowGrids()
        {
            if (_flowBuilt)
                return;
            _flowBuilt = true;

            FlowGridW1Initial();
            FlowGridW2Initial();
            FlowGridR1Initial();
            FlowGridW1AddRows();
            FlowGridW2AddRows();
            FlowGridR1AddRows();
            // Lock application is deferred for the same reason as in the cvlv build: rows must
            // exist first.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                        return;
                    FlowWorkGridW1LockRows();
                    FlowWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);

            // The flow grids share their own sync group, separate from the cvlv group.
            _flowSync.Attach(Dispatcher, new FrameworkElement[]
            {
                WorkFlowGridW1, WorkFlowGridW2, WorkFlowGridR1,
            });
        }

        /// <summary>
        /// Runs from every Loaded event, but does its work only once, because the stored unhook
        /// delegate ends later calls early.
        /// </summary>
        void AttachDocClosedOnceViaManager()
        {
            if (_unhookDocumentClosed != null)
                return;

            // DockingManager 찾아서 X 버튼(닫기) 이벤트 구독
            if (_dmRef is null)
                _dmRef = FindParent<Xceed.Wpf.AvalonDock.DockingManager>(this);
            // With no DockingManager ancestor, for example when the control is hosted outside
            // AvalonDock, no close hook is attached, and release happens only through Dispose.
            if (_dmRef is null)
                return;

            // Closing the document runs ReleaseWorkbookResources; the returned delegate is kept so
            // that release can unsubscribe itself.
            _unhookDocumentClosed = WinHelper.HookAvalonDockDocumentClosed(_dmRef, this, ReleaseWorkbookResources);
        }

        // 워크북에서 사용하는 모든 편집 그리드를 배열로 반환
        WorkbookGrid[] GetAllWorkbookGrids()
        {
            // A new array is made on each call; the order is cvlv W1 to W3, then flow W1 and W2.
            return new WorkbookGrid[]
            {
                WorkCvlvGridW1,
                WorkCvlvGridW2,
                WorkCvlvGridW3,
                WorkFlowGridW1,
                WorkFlowGridW2,
            };
        }

        /// <summary>
        /// The two result grids, which are disposed separately from the editable grids during
        /// release.
        /// </summary>
        WorkBookGridResult[] GetAllResultGrids()
        {
            return new WorkBookGridResult[]
            {
                WorkCvlvGridR1,
                WorkFlowGridR1,
            };
        }

        /// <summary>
        /// Lets outside code drop the static reference without touching the instance.
        /// </summary>
        public static void ClearActive()
        {
            Active = null;
        }

        /// <summary>
        /// Walks up through VisualTreeHelper.GetParent and returns the first ancestor of type T; it
        /// returns null when the root is reached with no match.
        /// </summary>
        static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var current = child;
            while (current != null)
            {
                var parent = VisualTreeHelper.GetParent(current);
                if (parent is T match)
                    return match;
                current = parent;
            }

            return default;
        }

        // 외부에서 Workbook 재갱신
        public void InstrumentworkRefreshFromData()
        {
            // Rebuilds both sets from the current AllItems, whatever their built state, and marks
            // both as built so that later lazy builds do not repeat the work.
            _cvlvBuilt = true;
            _flowBuilt = true;

            // The same Initial-then-AddRows order as in the lazy builders, with each AddRows
            // clearing its rows first.
            CvlvGridW1Initial();
            CvlvGridW2Initial();
            CvlvGridW3Initial();
            CvlvGridR1Initial();
            CvlvGridW1AddRows();
            CvlvGridW2AddRows();
            CvlvGridW3AddRows();
            CvlvGridR1AddRows();

            FlowGridW1Initial();
            FlowGridW2Initial();
            FlowGridR1Initial();
            FlowGridW1AddRows();
            FlowGridW2AddRows();
            FlowGridR1AddRows();
            // Both sets' locks are queued together at Loaded priority after the rows are rebuilt.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (_workbookResourcesReleased)
                        return;
                    CvlvWorkGridW1LockRows();
                    CvlvWorkGridW2LockRows();
                    CvlvWorkGridW3LockRows();

                    FlowWorkGridW1LockRows();
                    FlowWorkGridW2LockRows();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // 외부에서 모든 Press 의 UI Lock 을 초기화(unlock)하고 다시 락/Unlock을 적용한다.
        public void InstrumentworkRefreshLockPressGridAll()
        {
            // Runs only after the first deferred lock pass has created the W1 helper; before that
            // there are no locks to reset.
            if (_cvlvBuilt && _cvlvHelperW1 != null)
            {
                // Clears read-only on the three lockable rows for each cvlv item, then reapplies
                // the current lock rules, so locks that were removed from an item's data are
                // undone.
                foreach (var it in AllItems.Where(x => x.Data[1].StartsWith("cvlv")))
                {
                    var name = it.Data[2];
                    _cvlvHelperW1.UnsetRO_ByName(name, 1101);
                    _cvlvHelperW1.UnsetRO_ByName(name, 1102);
                    _cvlvHelperW1.UnsetRO_ByName(name, 1103);
                }
                CvlvWorkGridW1LockRows();
            }

            // Flow
            if (_flowBuilt && _flowHelperW1 != null)
            {
                // Flow also clears 1109, because the flow lock rules can lock that row as well.
                foreach (var it in AllItems.Where(x => x.Data[1].StartsWith("flow")))
                {
                    var name = it.Data[2];
                    _flowHelperW1.UnsetRO_ByName(name, 1101);
                    _flowHelperW1.UnsetRO_ByName(name, 1102);
                    _flowHelperW1.UnsetRO_ByName(name, 1103);
                    _flowHelperW1.UnsetRO_ByName(name, 1109);
                }
                FlowWorkGridW1LockRows();
            }
        }

        // 외부에서 특정 dataset에 대한 락 적용 API
        public void InstrumentworkRefreshLockPressGridByType(string typePrefix)
        {
            // An empty or whitespace prefix does nothing.
            if (string.IsNullOrWhiteSpace(typePrefix)) return;

            // 예: "cvlv", "flow"
            if (typePrefix.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase))
            {
                // This reapplies locks without the explicit unset pass of
                // InstrumentworkRefreshLockPressGridAll.
                if (_cvlvBuilt && _cvlvHelperW1 != null)
                {
                    CvlvWorkGridW1LockRows();
                }
                return;
            }

            if (typePrefix.StartsWith("flow", StringComparison.OrdinalIgnoreCase))
            {
                if (_flowBuilt && _flowHelperW1 != null)
                {
                    FlowWorkGridW1LockRows();
                }
                return;
            }
        }

        /// <summary>
        /// The edit session's callback: it refreshes the column for one item name in all seven
        /// grids, both editable and result.
        /// </summary>
        public void InstrumentworkRefreshByItem(string itemName)
        {
            RefreshColumnForGrid(WorkFlowGridW1, flowW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkFlowGridW2, flowW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkFlowGridR1, flowR1VM.Rows, itemName);

            RefreshColumnForGrid(WorkCvlvGridW1, cvlvW1VM.Rows, itemName);
            RefreshColumnForGrid(WorkCvlvGridW2, cvlvW2VM.Rows, itemName);
            RefreshColumnForGrid(WorkCvlvGridW3, cvlvW3VM.Rows, itemName);
            RefreshColumnForGrid(WorkCvlvGridR1, cvlvR1VM.Rows, itemName);
        }

        /// <summary>
        /// Only the grid and key are used to refresh the named item's column.
        /// </summary>
        private static void RefreshColumnForGrid(
            FrameworkElement? grid,
            IEnumerable<MatrixRow> rows,
            string key)
        {
            WorkbookGridSupport.RefreshColumn(grid, key);
        }

        #region Control Valve
        /// <summary>
        /// Each Initial call binds one grid to its view model, with the items filtered by the
        /// "cvlv" prefix.
        /// </summary>
        void CvlvGridW1Initial()
        {
            WorkbookGridSupport.Initialize(WorkCvlvGridW1, cvlvW1VM, AllItems, "cvlv");
        }
        void CvlvGridW2Initial()
        {
            WorkbookGridSupport.Initialize(WorkCvlvGridW2, cvlvW2VM, AllItems, "cvlv");
        }
        void CvlvGridW3Initial()
        {
            WorkbookGridSupport.Initialize(WorkCvlvGridW3, cvlvW3VM, AllItems, "cvlv");
        }
        void CvlvGridR1Initial()
        {
            WorkbookGridSupport.Initialize(WorkCvlvGridR1, cvlvR1VM, AllItems, "cvlv");
        }
        /// <summary>
        /// Clearing first makes the method safe to call again on refresh; the rows are then added
        /// in this fixed order of Data indices.
        /// </summary>
        void CvlvGridW1AddRows()
        {
            cvlvW1VM.Rows.Clear();
            cvlvW1VM.AddRow("cvlv", 2, AllItems);
            cvlvW1VM.AddRow("cvlv", 201, AllItems);
            cvlvW1VM.AddRow("cvlv", 1101, AllItems);
            cvlvW1VM.AddRow("cvlv", 1102, AllItems);
            cvlvW1VM.AddRow("cvlv", 1103, AllItems);
        }
        void CvlvGridW2AddRows()
        {
            cvlvW2VM.Rows.Clear();
            cvlvW2VM.AddRow("cvlv", 2, AllItems);

            // Combo rows are built by hand so that UseCombo and a fixed ComboSource can be set
            // before the row is added.
            var r1113 = new MatrixRow("cvlv", 1113, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Universal Gas", "Equation E" }
            };
            cvlvW2VM.Rows.Add(r1113);

            var r1112 = new MatrixRow("cvlv", 1112, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Linear", "Equal" }
            };
            cvlvW2VM.Rows.Add(r1112);

            cvlvW2VM.AddRow("cvlv", 1108, AllItems);
            cvlvW2VM.AddRow("cvlv", 1114, AllItems);
            cvlvW2VM.AddRow("cvlv", 1109, AllItems);
            cvlvW2VM.AddRow("cvlv", 1110, AllItems);
            cvlvW2VM.AddRow("cvlv", 1111, AllItems);
            cvlvW2VM.AddRow("cvlv", 1107, AllItems);
        }
        void CvlvGridW3AddRows()
        {
            cvlvW3VM.Rows.Clear();
            cvlvW3VM.AddRow("cvlv", 2, AllItems);
            cvlvW3VM.AddRow("cvlv", 997, AllItems);
            cvlvW3VM.AddRow("cvlv", 998, AllItems);
            cvlvW3VM.AddRow("cvlv", 1001, AllItems);
            cvlvW3VM.AddRow("cvlv", 999, AllItems);
            cvlvW3VM.AddRow("cvlv", 1000, AllItems);

            // Rows 995, 991, 1990 and 993 are built by hand to get a combo or a check box; the
            // others use plain AddRow.
            var r995 = new MatrixRow("cvlv", 995, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Horizontal", "Vertical" }
            };
            cvlvW3VM.Rows.Add(r995);
            cvlvW3VM.AddRow("cvlv", 996, AllItems);
            var r991 = new MatrixRow("cvlv", 991, AllItems)
            {
                UseCombo = true
            };
            // Row 991's combo items come from WinHelper instead of a fixed list, and
            // RefreshWorkCvlvCriteriaTypeRows fills it again later.
            WinHelper.ApplyCvlvTypeComboSource(r991);
            cvlvW3VM.Rows.Add(r991);
            var r1990 = new MatrixRow("cvlv", 1990, AllItems)
            {
                UseCheck = true
            };
            cvlvW3VM.Rows.Add(r1990);
            var r993 = new MatrixRow("cvlv", 993, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Normal", "Flipped" }
            };
            cvlvW3VM.Rows.Add(r993);

            cvlvW3VM.AddRow("cvlv", 994, AllItems);
            cvlvW3VM.AddRow("cvlv", 123, AllItems);
        }
        /// <summary>
        /// Result rows are added in a fixed order; no locks are applied to them.
        /// </summary>
        void CvlvGridR1AddRows()
        {
            cvlvR1VM.Rows.Clear();
            cvlvR1VM.AddRow("cvlv", 2, AllItems);
            cvlvR1VM.AddRow("cvlv", 1104, AllItems);
            cvlvR1VM.AddRow("cvlv", 1105, AllItems);
            cvlvR1VM.AddRow("cvlv", 1106, AllItems);
            cvlvR1VM.AddRow("cvlv", 1121, AllItems);
            cvlvR1VM.AddRow("cvlv", 1122, AllItems);
            cvlvR1VM.AddRow("cvlv", 1123, AllItems);
            cvlvR1VM.AddRow("cvlv", 1124, AllItems);
            cvlvR1VM.AddRow("cvlv", 1125, AllItems);
        }
        /// <summary>
        /// The helper is created on first use over the W1 rows, and ResetRO clears all read-only
        /// marks before the locks are applied again from each item's current data.
        /// </summary>
        void CvlvWorkGridW1LockRows()
        {
            if (_cvlvHelperW1 == null)
            {
                _cvlvHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkCvlvGridW1, cvlvW1VM.Rows, null, null, AllItems);
            }

            _cvlvHelperW1?.ResetRO();

            // 항목의 Lock 타입에 따라 Lock 상태 적용
            // cvlv
            foreach (var it in AllItems.Where(x => x.Data[1].StartsWith("cvlv")))
            {
                var name = it.Data[2];
                var firstLock = it.Data[1096];
                var equationLock = it.Data[1097];
                var cldIndex = 1101;
                var idIndex = 1102;
                var pdIndex = 1103;

                // An item whose two lock fields both hold the literal "<empty>" has nothing to
                // lock and is skipped.
                if (firstLock == "<empty>" && equationLock == "<empty>")
                    continue;

                // firstLock locks at most one row, and any value not listed locks nothing.
                switch (firstLock)
                {
                    case "LOCK_IN":
                        _cvlvHelperW1.SetRO_ByName(name, cldIndex);
                        break;
                    case "LOCK_OUT":
                        _cvlvHelperW1.SetRO_ByName(name, idIndex);
                        break;
                    case "LOCK_PD":
                        _cvlvHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                }

                // equationLock can lock one, two or all three rows; unknown values fall to the
                // default and lock nothing.
                switch (equationLock)
                {
                    case "LOCK_ALL":
                        _cvlvHelperW1.SetRO_ByName(name, cldIndex);
                        _cvlvHelperW1.SetRO_ByName(name, idIndex);
                        _cvlvHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                    case "LOCK_OUT_PD":
                        _cvlvHelperW1.SetRO_ByName(name, idIndex);
                        _cvlvHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                    case "LOCK_PD":
                        _cvlvHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                    case "LOCK_IN_OUT":
                        _cvlvHelperW1.SetRO_ByName(name, cldIndex);
                        _cvlvHelperW1.SetRO_ByName(name, idIndex);
                        break;
                    case "LOCK_IN":
                        _cvlvHelperW1.SetRO_ByName(name, cldIndex);
                        break;
                    case "LOCK_OUT":
                        _cvlvHelperW1.SetRO_ByName(name, idIndex);
                        break;
                    case "LOCK_IN_PD":
                        _cvlvHelperW1.SetRO_ByName(name, cldIndex);
                        _cvlvHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// W2 and W3 lock only row 2 for each cvlv item; row 2 is the same Data index the lock code
        /// reads as the item name.
        /// </summary>
        void CvlvWorkGridW2LockRows()
        {
            if (_cvlvHelperW2 == null)
            {
                _cvlvHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkCvlvGridW2, cvlvW2VM.Rows, null, null, AllItems);
            }

            _cvlvHelperW2?.ResetRO();

            foreach (var it in AllItems.Where(x => x.Data[1].StartsWith("cvlv")))
            {
                var name = it.Data[2];
                _cvlvHelperW2.SetRO_ByName(name, 2);
            }
        }
        void CvlvWorkGridW3LockRows()
        {
            if (_cvlvHelperW3 == null)
            {
                _cvlvHelperW3 = new WorkbookGridDataHelper<MatrixRow>(WorkCvlvGridW3, cvlvW3VM.Rows, null, null, AllItems);
            }

            _cvlvHelperW3?.ResetRO();

            foreach (var it in AllItems.Where(x => x.Data[1].StartsWith("cvlv")))
            {
                var name = it.Data[2];
                _cvlvHelperW3.SetRO_ByName(name, 2);
            }
        }
        /// <summary>
        /// Tab Loaded handler; repeated loads are harmless, because BuildCvlvGrids returns early
        /// once the set is built.
        /// </summary>
        private void CvlvTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildCvlvGrids();
        }

        /// <summary>CVLV W3 본체 타입 행의 콤보 목록 갱신.</summary>
        public void RefreshWorkCvlvCriteriaTypeRows()
        {
            // Before the set is built, row 991 does not exist, so there is nothing to refresh.
            if (!_cvlvBuilt)
                return;
            // Reloads the combo source of the 991 row, then raises a change for every column so
            // that each cell picks up the new list.
            var typeRow = cvlvW3VM.Rows.FirstOrDefault(r => r.DataIndex == 991);
            if (typeRow != null)
            {
                WinHelper.ApplyCvlvTypeComboSource(typeRow);
                foreach (var cn in cvlvW3VM.ColumnNames)
                    typeRow.NotifyCellChanged(cn);
            }

            // Items.Refresh re-evaluates the whole grid, covering cells that the per-cell
            // notifications do not redraw.
            WorkCvlvGridW3.Items.Refresh();
        }
        #endregion Control Valve

        #region Flow
        /// <summary>
        /// Flow grids are initialized like the cvlv ones, but with the "flow" prefix to filter
        /// items.
        /// </summary>
        void FlowGridW1Initial()
        {
            WorkbookGridSupport.Initialize(WorkFlowGridW1, flowW1VM, AllItems, "flow");
        }
        void FlowGridW2Initial()
        {
            WorkbookGridSupport.Initialize(WorkFlowGridW2, flowW2VM, AllItems, "flow");
        }
        void FlowGridR1Initial()
        {
            WorkbookGridSupport.Initialize(WorkFlowGridR1, flowR1VM, AllItems, "flow");
        }
        void FlowGridW1AddRows()
        {
            flowW1VM.Rows.Clear();
            flowW1VM.AddRow("flow", 2, AllItems);
            flowW1VM.AddRow("flow", 201, AllItems);
            flowW1VM.AddRow("flow", 1101, AllItems);
            flowW1VM.AddRow("flow", 1102, AllItems);
            flowW1VM.AddRow("flow", 1103, AllItems);
            // In flow, row 1109 is a check box row, and FlowWorkGridW1LockRows compares its stored
            // value with the text "True".
            var r1109 = new MatrixRow("flow", 1109, AllItems)
            {
                UseCheck = true
            };
            flowW1VM.Rows.Add(r1109);
            flowW1VM.AddRow("flow", 1107, AllItems);
            flowW1VM.AddRow("flow", 1114, AllItems);
            flowW1VM.AddRow("flow", 1115, AllItems);
        }
        /// <summary>
        /// Flow W2 has the same row layout as cvlv W3, but its 991 combo comes from the flow
        /// source.
        /// </summary>
        void FlowGridW2AddRows()
        {
            flowW2VM.Rows.Clear();
            flowW2VM.AddRow("flow", 2, AllItems);
            flowW2VM.AddRow("flow", 997, AllItems);
            flowW2VM.AddRow("flow", 998, AllItems);
            flowW2VM.AddRow("flow", 1001, AllItems);
            flowW2VM.AddRow("flow", 999, AllItems);
            flowW2VM.AddRow("flow", 1000, AllItems);
            var r995 = new MatrixRow("flow", 995, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Horizontal", "Vertical" }
            };
            flowW2VM.Rows.Add(r995);
            flowW2VM.AddRow("flow", 996, AllItems);
            var r991 = new MatrixRow("flow", 991, AllItems)
            {
                UseCombo = true
            };
            WinHelper.ApplyFlowTypeComboSource(r991);
            flowW2VM.Rows.Add(r991);
            var r1990 = new MatrixRow("flow", 1990, AllItems)
            {
                UseCheck = true
            };
            flowW2VM.Rows.Add(r1990);

            var r993 = new MatrixRow("flow", 993, AllItems)
            {
                UseCombo = true,
                ComboSource = { "Normal", "Flipped" }
            };
            flowW2VM.Rows.Add(r993);

            flowW2VM.AddRow("flow", 994, AllItems);
            flowW2VM.AddRow("flow", 123, AllItems);
        }
        void FlowGridR1AddRows()
        {
            flowR1VM.Rows.Clear();
            flowR1VM.AddRow("flow", 2, AllItems);
            flowR1VM.AddRow("flow", 1104, AllItems);
            flowR1VM.AddRow("flow", 1105, AllItems);
            flowR1VM.AddRow("flow", 1106, AllItems);
        }
        /// <summary>
        /// Applies the same two lock switches as cvlv W1, without the "&lt;empty&gt;" skip, and
        /// then adds a rule based on Data 1109 and 1100.
        /// </summary>
        void FlowWorkGridW1LockRows()
        {
            if (_flowHelperW1 == null)
            {
                _flowHelperW1 = new WorkbookGridDataHelper<MatrixRow>(WorkFlowGridW1, flowW1VM.Rows, null, null, AllItems);
            }

            _flowHelperW1?.ResetRO();

            // 항목의 Lock 타입에 따라 Lock 상태 적용
            // flow
            foreach (var it in AllItems.Where(x => x.Data[1].StartsWith("flow")))
            {
                var name = it.Data[2];
                string firstLock = it.Data[1096];
                string equationLock = it.Data[1097];
                string pumpType = it.Data[1109];
                string equation = it.Data[1100];
                var cldIndex = 1101;
                var idIndex = 1102;
                var pdIndex = 1103;
                var pumpIndex = 1109;

                switch (firstLock)
                {
                    case "LOCK_IN":
                        _flowHelperW1.SetRO_ByName(name, cldIndex);
                        break;
                    case "LOCK_OUT":
                        _flowHelperW1.SetRO_ByName(name, idIndex);
                        break;
                    case "LOCK_PD":
                        _flowHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                }

                switch (equationLock)
                {
                    case "LOCK_ALL":
                        _flowHelperW1.SetRO_ByName(name, cldIndex);
                        _flowHelperW1.SetRO_ByName(name, idIndex);
                        _flowHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                    case "LOCK_OUT_PD":
                        _flowHelperW1.SetRO_ByName(name, idIndex);
                        _flowHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                    case "LOCK_PD":
                        _flowHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                    case "LOCK_IN_OUT":
                        _flowHelperW1.SetRO_ByName(name, cldIndex);
                        _flowHelperW1.SetRO_ByName(name, idIndex);
                        break;
                    case "LOCK_IN":
                        _flowHelperW1.SetRO_ByName(name, cldIndex);
                        break;
                    case "LOCK_OUT":
                        _flowHelperW1.SetRO_ByName(name, idIndex);
                        break;
                    case "LOCK_IN_PD":
                        _flowHelperW1.SetRO_ByName(name, cldIndex);
                        _flowHelperW1.SetRO_ByName(name, pdIndex);
                        break;
                    default:
                        break;
                }

                // When 1109 holds "True", row 1103 (pdIndex) becomes read-only, on top of any
                // locks from the switches.
                if (pumpType == "True")
                {
                    _flowHelperW1.SetRO_ByName(name, pdIndex);
                }

                // When 1109 is anything but "True" and 1100 is "PRESSDROP" or "PRESSDROP_ENTERED",
                // row 1109 itself is locked; for example, 1109 "False" with 1100 "PRESSDROP" locks
                // 1109, and leaves 1103 to the switches alone.
                if (pumpType != "True")
                {
                    if (equation == "PRESSDROP" || equation == "PRESSDROP_ENTERED")
                    {
                        _flowHelperW1.SetRO_ByName(name, pumpIndex);
                    }
                }
            }
        }
        /// <summary>
        /// Locks row 2 for each flow item in W2, like cvlv W2 and W3.
        /// </summary>
        void FlowWorkGridW2LockRows()
        {
            if (_flowHelperW2 == null)
            {
                _flowHelperW2 = new WorkbookGridDataHelper<MatrixRow>(WorkFlowGridW2, flowW2VM.Rows, null, null, AllItems);
            }

            _flowHelperW2?.ResetRO();

            foreach (var it in AllItems.Where(x => x.Data[1].StartsWith("flow")))
            {
                var name = it.Data[2];
                _flowHelperW2.SetRO_ByName(name, 2);
            }
        }
        /// <summary>
        /// Flow tab Loaded handler; this is the normal trigger for the lazy flow build.
        /// </summary>
        private void FlowTab_Loaded(object sender, RoutedEventArgs e)
        {
            BuildFlowGrids();
        }
        /// <summary>FLOW W2 본체 타입 행의 콤보 목록 갱신.</summary>
        public void RefreshWorkFlowCriteriaTypeRows()
        {
            // As with the cvlv version, it only runs after the flow grids are built.
            if (!_flowBuilt)
                return;
            var typeRow = flowW2VM.Rows.FirstOrDefault(r => r.DataIndex == 991);
            if (typeRow != null)
            {
                WinHelper.ApplyFlowTypeComboSource(typeRow);
                foreach (var cn in flowW2VM.ColumnNames)
                    typeRow.NotifyCellChanged(cn);
            }

            WorkFlowGridW2.Items.Refresh();
        }
        #endregion Flow

        /// <summary>
        /// Moves keyboard focus to MainTabControl on any mouse press inside the view.
        /// </summary>
        private void InstrumentWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 클릭되면 키보드 포커스를 TabControl으로 이동
            // 이후 키보드 입력은 활성 TabItem의 DataGrid에게 전달됨
            Keyboard.Focus(MainTabControl);
        }

        /// <summary>
        /// Passes the drag on to the shared resize routine, which receives the bar that raised it.
        /// </summary>
        private void ResizeBar_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            WorkbookGridSupport.ResizeGrid(sender, e);
        }

        /// <summary>
        /// Runs the same release as a document close, so calling Dispose after closing does nothing
        /// more.
        /// </summary>
        public void Dispose()
        {
            ReleaseWorkbookResources();
            GC.SuppressFinalize(this);
        }
    }
}
