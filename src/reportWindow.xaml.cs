using HelixToolkit.Wpf;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpVectors.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;

namespace OBLELIX
{
    public partial class reportWindow : Window
    {
        private List<DrawingItem> AllItems;

        /// <summary>
        /// 8.27 in × 96 DIP per inch = 793.92, which is the A4 width (210 mm) rounded to two
        /// decimal inches. Changing it changes every page and table width derived from it.
        /// </summary>
        private const double A4Width = 793.92;
        /// <summary>
        /// 11.69 in × 96 DIP per inch = 1122.24, the A4 height (297 mm) at the same rounding. Keep
        /// it paired with A4Width so the page keeps its portrait proportion.
        /// </summary>
        private const double A4Height = 1122.24;
        /// <summary>
        /// Page spacing is set in millimetres and converted to DIP where it is used, so it stays
        /// the same on the printed page whatever the screen density.
        /// </summary>
        private const double TOP_GAP_MM = 3d;
        private const double HEADER_TO_TITLE_MM = 6d;

        /// <summary>
        /// The report is held as two flow documents, a cover and a body. HasBuiltDocs treats the
        /// report as ready only when both exist.
        /// </summary>
        private FlowDocument _coverDoc;
        private FlowDocument _bodyDoc;
        /// <summary>
        /// The package, XPS document, pack URI and backing stream together hold the current
        /// preview. They are kept as fields so the viewer can keep reading them after the build
        /// method returns.
        /// </summary>
        private Package _previewPackage;
        private XpsDocument _previewXps;
        private Uri _previewPackUri;
        private static ImageSource _headerLogo;
        private MemoryStream _previewStream;
        private readonly IReadOnlyList<ReportFlowSheetSource> _flowSheets;
        private BitmapSource _overall3DBitmap;
        /// <summary>
        /// There are separate tokens for building the documents and for writing the preview, so one
        /// stage can be cancelled without the other.
        /// </summary>
        private CancellationTokenSource _buildCts;
        private CancellationTokenSource _previewCts;
        private XpsDocumentWriter _previewWriter;
        /// <summary>
        /// This lets async code await the end of the XPS write, which completes through the
        /// writer's events rather than a returned task.
        /// </summary>
        private TaskCompletionSource<object> _previewWriteTcs;
        /// <summary>
        /// The flag is volatile so a read from another thread sees the latest write without taking
        /// a lock.
        /// </summary>
        private volatile bool _isBuildingReport;
        private bool _closeOnCancel;

        /// <summary>
        /// Both documents are required; one without the other is treated as not built.
        /// </summary>
        private bool HasBuiltDocs()
        {
            return _coverDoc != null && _bodyDoc != null;
        }

        /// <summary>
        /// The field is created eagerly at its declaration, so this getter only builds a new
        /// manager after the field has been set back to null. Callers never receive null.
        /// </summary>
        private HelixToolkit.Wpf.SharpDX.DefaultEffectsManager ReportEffectsManager
        {
            get
            {
                if (_reportEffectsManager == null)
                {
                    _reportEffectsManager = new HelixToolkit.Wpf.SharpDX.DefaultEffectsManager();
                }
                return _reportEffectsManager;
            }
        }

        /// <summary>
        /// There is one matrix view model per equipment grid tag. Each one is filled by its
        /// matching ReportInitial method (columns) and GridR1AddRows method (rows).
        /// </summary>
        private readonly MatrixViewModel prliR1VM = new MatrixViewModel();
        private readonly MatrixViewModel prnnR1VM = new MatrixViewModel();
        private readonly MatrixViewModel batlR1VM = new MatrixViewModel();
        private readonly MatrixViewModel pumpR1VM = new MatrixViewModel();
        private readonly MatrixViewModel compR1VM = new MatrixViewModel();
        private readonly MatrixViewModel branR1VM = new MatrixViewModel();
        private readonly MatrixViewModel vdruR1VM = new MatrixViewModel();
        private readonly MatrixViewModel hdruR1VM = new MatrixViewModel();
        private readonly MatrixViewModel coluR1VM = new MatrixViewModel();
        private readonly MatrixViewModel hetsR1VM = new MatrixViewModel();
        private readonly MatrixViewModel hexrR1VM = new MatrixViewModel();
        private readonly MatrixViewModel tankR1VM = new MatrixViewModel();
        private readonly MatrixViewModel cvlvR1VM = new MatrixViewModel();
        private readonly MatrixViewModel flowR1VM = new MatrixViewModel();
        private readonly MatrixViewModel mvlvR1VM = new MatrixViewModel();
        private readonly MatrixViewModel chekR1VM = new MatrixViewModel();
        private readonly MatrixViewModel straR1VM = new MatrixViewModel();
        private readonly MatrixViewModel reduR1VM = new MatrixViewModel();

        /// <summary>
        /// This eager initialiser means the lazy check in ReportEffectsManager does nothing until
        /// something clears the field.
        /// </summary>
        private HelixToolkit.Wpf.SharpDX.DefaultEffectsManager _reportEffectsManager = new HelixToolkit.Wpf.SharpDX.DefaultEffectsManager();

        /// <summary>
        /// This is a dedicated lock object for the preview scope, so no outside code can lock on
        /// the same instance.
        /// </summary>
        private readonly object _previewScopeLock = new object();

        internal reportWindow(List<DrawingItem> allItems, IReadOnlyList<ReportFlowSheetSource>? flowSheets)
        {
            InitializeComponent();
            AllItems = allItems;
            // ToList copies the caller's list, so later changes to the source do not alter the
            // report. A null argument becomes an empty list, so _flowSheets is never null.
            _flowSheets = flowSheets != null ? flowSheets.ToList() : new List<ReportFlowSheetSource>();
            // Ctrl+P (and any other path that executes Print) → ApplicationCommands.Print.
            ReportViewer.CommandBindings.Add(new CommandBinding(
                ApplicationCommands.Print,
                Report_PrintCommand_Executed,
                Report_PrintCommand_CanExecute));
            // The first build waits for Loaded so the window and viewer exist before the preview
            // is attached.
            Loaded += reportWindow_Loaded;
        }

        /// <summary>
        /// This is async void because it is an event handler. Any exception thrown after the await
        /// surfaces on the dispatcher instead of reaching a caller.
        /// </summary>
        private async void reportWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The first load asks for a full catalog refresh. Later refreshes may skip it.
            await RefreshPreviewAsync(fullCatalogRefresh: true);
        }

        /// <summary>
        /// A full refresh, or one before both documents exist, runs the whole build as the Auto
        /// button does; otherwise only the preview is rebuilt from the documents already built.
        /// </summary>
        private async Task RefreshPreviewAsync(bool fullCatalogRefresh)
        {
            if (fullCatalogRefresh || !HasBuiltDocs())
            {
                BtnAuto_Click(this, new RoutedEventArgs());
                return;
            }
            await RebuildPreviewFromMergedPaginatorAsync(CancellationToken.None);
        }

        /// <summary>
        /// This holds the scope of the preview build in progress, or null when none is active.
        /// </summary>
        private reportWindow.ReportBuildScope? _activePreviewScope;

        /// <summary>
        /// The catalog must be loaded before SetColumns, which builds the columns for the "prli"
        /// tag from it. EnsureLoaded is called in every Initial method, so each can run alone and
        /// in any order.
        /// </summary>
        private void PrliReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();   
            prliR1VM.SetColumns(AllItems, gridTag: "prli");
        }

        private void PrnnReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            prnnR1VM.SetColumns(AllItems, gridTag: "prnn");
        }

        private void BatlReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            batlR1VM.SetColumns(AllItems, gridTag: "batl");
        }

        private void PumpReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            pumpR1VM.SetColumns(AllItems, gridTag: "pump");
        }

        private void CompReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            compR1VM.SetColumns(AllItems, gridTag: "comp");
        }

        private void BranReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            branR1VM.SetColumns(AllItems, gridTag: "bran");
        }

        private void VdruReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            vdruR1VM.SetColumns(AllItems, gridTag: "vdru");
        }

        private void HdruReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            hdruR1VM.SetColumns(AllItems, gridTag: "hdru");
        }

        private void ColuReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            coluR1VM.SetColumns(AllItems, gridTag: "colu");
        }

        private void HetsReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            hetsR1VM.SetColumns(AllItems, gridTag: "hets");
        }

        private void HexrReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            hexrR1VM.SetColumns(AllItems, gridTag: "hexr");
        }

        private void TankReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            tankR1VM.SetColumns(AllItems, gridTag: "tank");
        }

        private void CvlvReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            cvlvR1VM.SetColumns(AllItems, gridTag: "cvlv");
        }

        private void FlowReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            flowR1VM.SetColumns(AllItems, gridTag: "flow");
        }

        private void MvlvReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            mvlvR1VM.SetColumns(AllItems, gridTag: "mvlv");
        }

        private void ChekReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            chekR1VM.SetColumns(AllItems, gridTag: "chek");
        }

        private void StraReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            straR1VM.SetColumns(AllItems, gridTag: "stra");
        }

        private void ReduReportInitial()
        {
            GridCatalogDefaults.EnsureLoaded();
            reduR1VM.SetColumns(AllItems, gridTag: "redu");
        }

        /// <summary>
        /// Rows are cleared first so rebuilding the preview does not append a second copy of every
        /// row. Each AddRow takes a grid tag and a catalog field number. Rows print in call order,
        /// so reordering these lines reorders the report table.
        /// </summary>
        private void PrliGridR1AddRows()
        {
            prliR1VM.Rows.Clear();
            prliR1VM.AddRow("prli", 2, AllItems);   //prli name
            prliR1VM.AddRow("prli", 4, AllItems);   //from node number
            prliR1VM.AddRow("prli", 3, AllItems);   //to node number
            prliR1VM.AddRow("prli", 7, AllItems);   //from elevation
            prliR1VM.AddRow("prli", 8, AllItems);   //to elevation
            prliR1VM.AddRow("prli", 9, AllItems);   //length
            prliR1VM.AddRow("prli", 5, AllItems);   //inside dia
            prliR1VM.AddRow("prli", 12, AllItems);   //slope
            prliR1VM.AddRow("prli", 17, AllItems);   //resistence coefficient
            prliR1VM.AddRow("prli", 18, AllItems);   //fluid type
            prliR1VM.AddRow("prli", 15, AllItems);   //hight/depth
            prliR1VM.AddRow("prli", 14, AllItems);   //width
            // Field 353 sits between the geometry rows and the schedule row by position in this
            // list, not by number order.
            prliR1VM.AddRow("prli", 353, AllItems);   //flow meter
            prliR1VM.AddRow("prli", 16, AllItems);   //schedule
            prliR1VM.AddRow("prli", 20, AllItems);   //fluid density
            prliR1VM.AddRow("prli", 25, AllItems);   //vapour density
            prliR1VM.AddRow("prli", 26, AllItems);   //steam quality
            prliR1VM.AddRow("prli", 22, AllItems);   //dynamic viscosity
            prliR1VM.AddRow("prli", 23, AllItems);   //kinematic viscosity
            prliR1VM.AddRow("prli", 24, AllItems);   //specific volume
            prliR1VM.AddRow("prli", 27, AllItems);   //vapour pressure
            prliR1VM.AddRow("prli", 28, AllItems);   //compressibility factor
            prliR1VM.AddRow("prli", 29, AllItems);   //specific heat ratio(vapour)
            prliR1VM.AddRow("prli", 31, AllItems);   //stream pressure
            prliR1VM.AddRow("prli", 32, AllItems);   //stream temperature
            prliR1VM.AddRow("prli", 33, AllItems);   //mass flowrate
            prliR1VM.AddRow("prli", 35, AllItems);   //volume flowrate
            prliR1VM.AddRow("prli", 41, AllItems);   //elbow resistance
            prliR1VM.AddRow("prli", 42, AllItems);   //t jun btm resistance
            prliR1VM.AddRow("prli", 43, AllItems);   //t jun brn resistance
            prliR1VM.AddRow("prli", 38, AllItems);   // red tpr dia
            prliR1VM.AddRow("prli", 39, AllItems);   // red con dia
            prliR1VM.AddRow("prli", 40, AllItems);   // red ecc dia
            prliR1VM.AddRow("prli", 44, AllItems);   //control valve resistance
            prliR1VM.AddRow("prli", 45, AllItems);   //control valve position
            prliR1VM.AddRow("prli", 46, AllItems);   //control valve rated config
            prliR1VM.AddRow("prli", 47, AllItems);   //control valve action
            prliR1VM.AddRow("prli", 48, AllItems);   //machine valve rated config
            prliR1VM.AddRow("prli", 49, AllItems);   //machine valve action
            prliR1VM.AddRow("prli", 51, AllItems);   //discharge coefficient
            prliR1VM.AddRow("prli", 52, AllItems);   //flow indicator setting
            prliR1VM.AddRow("prli", 53, AllItems);   //disc coefficient
            prliR1VM.AddRow("prli", 54, AllItems);   //orifice dia
            // The orifice rows (321–325) are grouped after the 5x discharge rows, in the order
            // data input type, numerator, denominator, diameter, differential pressure.
            prliR1VM.AddRow("prli", 324, AllItems);   //data input type
            prliR1VM.AddRow("prli", 321, AllItems);   //orifice numerator
            prliR1VM.AddRow("prli", 322, AllItems);   //orifice denominator
            prliR1VM.AddRow("prli", 323, AllItems);   //orifice diameter
            prliR1VM.AddRow("prli", 325, AllItems);   //orifice diff pressure
            prliR1VM.AddRow("prli", 85, AllItems);   //from branch header
            prliR1VM.AddRow("prli", 88, AllItems);   //superheated steam flag
            prliR1VM.AddRow("prli", 89, AllItems);   //steam line name
            prliR1VM.AddRow("prli", 102, AllItems);   //from valve
            prliR1VM.AddRow("prli", 105, AllItems);   //to valve
        }

        /// <summary>
        /// Rows are cleared first, for the same reason as in the prli grid. Row order follows the
        /// call order below.
        /// </summary>
        private void PrnnGridR1AddRows()
        {
            prnnR1VM.Rows.Clear();
            prnnR1VM.AddRow("prnn", 2, AllItems);   //prli name
            prnnR1VM.AddRow("prnn", 4, AllItems);   //from node number
            prnnR1VM.AddRow("prnn", 7, AllItems);   //from elevation
            prnnR1VM.AddRow("prnn", 8, AllItems);   //to elevation
            prnnR1VM.AddRow("prnn", 9, AllItems);   //length
            prnnR1VM.AddRow("prnn", 5, AllItems);   //inside dia
            prnnR1VM.AddRow("prnn", 12, AllItems);   //slope
            prnnR1VM.AddRow("prnn", 17, AllItems);   //resistence coefficient
            prnnR1VM.AddRow("prnn", 18, AllItems);   //fluid type
            prnnR1VM.AddRow("prnn", 15, AllItems);   //hight/depth
            prnnR1VM.AddRow("prnn", 14, AllItems);   //width
            prnnR1VM.AddRow("prli", 353, AllItems);   //flow meter
            prnnR1VM.AddRow("prnn", 16, AllItems);   //schedule
            prnnR1VM.AddRow("prnn", 20, AllItems);   //fluid density
            prnnR1VM.AddRow("prnn", 25, AllItems);   //vapour density
            prnnR1VM.AddRow("prnn", 26, AllItems);   //steam quality
            prnnR1VM.AddRow("prnn", 22, AllItems);   //dynamic viscosity
            prnnR1VM.AddRow("prnn", 23, AllItems);   //kinematic viscosity
            prnnR1VM.AddRow("prnn", 24, AllItems);   //specific volume
            prnnR1VM.AddRow("prnn", 27, AllItems);   //vapour pressure
            prnnR1VM.AddRow("prnn", 28, AllItems);   //compressibility factor
            prnnR1VM.AddRow("prnn", 29, AllItems);   //specific heat ratio(vapour)
            prnnR1VM.AddRow("prnn", 31, AllItems);   //stream pressure
            prnnR1VM.AddRow("prnn", 32, AllItems);   //stream temperature
            prnnR1VM.AddRow("prnn", 33, AllItems);   //mass flowrate
            prnnR1VM.AddRow("prnn", 35, AllItems);   //volume flowrate
            prnnR1VM.AddRow("prnn", 36, AllItems);   // red tpr dia
            prnnR1VM.AddRow("prnn", 37, AllItems);   // red con dia
            prnnR1VM.AddRow("prnn", 38, AllItems);   // red ecc dia
            prnnR1VM.AddRow("prnn", 39, AllItems);   //control valve resistance
            prnnR1VM.AddRow("prnn", 40, AllItems);   //control valve position
            prnnR1VM.AddRow("prnn", 44, AllItems);   //control valve rated config
            prnnR1VM.AddRow("prnn", 43, AllItems);   //control valve action
        }

        /// <summary>
        /// Rows are cleared before re-adding so repeated builds stay idempotent. Fields 995–1001
        /// are the shared flange, gasket and weld set that most equipment grids also list.
        /// </summary>
        private void BatlGridR1AddRows()
        {
            batlR1VM.Rows.Clear();
            batlR1VM.AddRow("batl", 2, AllItems);   //branch name
            batlR1VM.AddRow("batl", 201, AllItems);   //branch name (description)
            batlR1VM.AddRow("batl", 1104, AllItems);   //type
            batlR1VM.AddRow("batl", 1105, AllItems);   //fluid type
            batlR1VM.AddRow("batl", 1106, AllItems);   //schedule
            batlR1VM.AddRow("batl", 997, AllItems);   //flange type
            batlR1VM.AddRow("batl", 998, AllItems);   //flange class
            batlR1VM.AddRow("batl", 1001, AllItems);   //flange rating
            batlR1VM.AddRow("batl", 999, AllItems);   //gasket type
            batlR1VM.AddRow("batl", 1000, AllItems);   //gasket thickness
            batlR1VM.AddRow("batl", 995, AllItems);   //corrosion allowance
            batlR1VM.AddRow("batl", 996, AllItems);   //joint efficiency
        }

        /// <summary>
        /// This follows the same clear-then-add pattern. The call order sets the printed order:
        /// identity, then duty and rating data, then vendor data, then flange and gasket data.
        /// </summary>
        private void PumpGridR1AddRows()
        {
            pumpR1VM.Rows.Clear();
            pumpR1VM.AddRow("pump", 2, AllItems);   //pump name
            pumpR1VM.AddRow("pump", 201, AllItems);   //pump name (description)
            pumpR1VM.AddRow("pump", 1104, AllItems);   //type
            pumpR1VM.AddRow("pump", 1116, AllItems);   //mech type
            pumpR1VM.AddRow("pump", 1105, AllItems);   //fluid type
            pumpR1VM.AddRow("pump", 1143, AllItems);   //steam flag
            pumpR1VM.AddRow("pump", 1144, AllItems);   //shaft speed
            pumpR1VM.AddRow("pump", 1112, AllItems);   //sealing height
            pumpR1VM.AddRow("pump", 1113, AllItems);   //total dynamic head
            pumpR1VM.AddRow("pump", 1123, AllItems);   //npsh available
            pumpR1VM.AddRow("pump", 1111, AllItems);   //efficiency
            pumpR1VM.AddRow("pump", 1110, AllItems);   //hydraulic power
            pumpR1VM.AddRow("pump", 1124, AllItems);   //rated power
            pumpR1VM.AddRow("pump", 1106, AllItems);   //schedule
            pumpR1VM.AddRow("pump", 1108, AllItems);   //discharge nozzle dia
            pumpR1VM.AddRow("pump", 1114, AllItems);   //rated speed
            pumpR1VM.AddRow("pump", 1115, AllItems);   //rated capacity
            pumpR1VM.AddRow("pump", 1122, AllItems);   //capacity point total
            pumpR1VM.AddRow("pump", 1125, AllItems);   //quoted capacity total
            pumpR1VM.AddRow("pump", 1121, AllItems);   //quoted power
            pumpR1VM.AddRow("pump", 1117, AllItems);   //manufacturer name
            pumpR1VM.AddRow("pump", 1118, AllItems);   //requisition number
            pumpR1VM.AddRow("pump", 1119, AllItems);   //item index
            pumpR1VM.AddRow("pump", 997, AllItems);   //flange type
            pumpR1VM.AddRow("pump", 998, AllItems);   //flange class
            pumpR1VM.AddRow("pump", 1001, AllItems);   //flange rating
            pumpR1VM.AddRow("pump", 999, AllItems);   //gasket type
            pumpR1VM.AddRow("pump", 1000, AllItems);   //gasket thickness
            pumpR1VM.AddRow("pump", 996, AllItems);   //joint efficiency
        }

        /// <summary>
        /// This follows the same clear-then-add pattern. Fields 981–983 add insulation rows, which
        /// this grid lists but the pump grid does not.
        /// </summary>
        private void CompGridR1AddRows()
        {
            compR1VM.Rows.Clear();
            compR1VM.AddRow("comp", 2, AllItems);   //comp name
            compR1VM.AddRow("comp", 201, AllItems);   //comp name (description)
            compR1VM.AddRow("comp", 1104, AllItems);   //type
            compR1VM.AddRow("comp", 1105, AllItems);   //fluid type
            compR1VM.AddRow("comp", 1106, AllItems);   //schedule
            compR1VM.AddRow("comp", 1143, AllItems);   //steam flag
            compR1VM.AddRow("comp", 1144, AllItems);   //shaft speed
            compR1VM.AddRow("comp", 1108, AllItems);   //discharge nozzle dia
            compR1VM.AddRow("comp", 1122, AllItems);   //capacity point total
            compR1VM.AddRow("comp", 1125, AllItems);   //quoted capacity total
            compR1VM.AddRow("comp", 1121, AllItems);   //quoted power
            compR1VM.AddRow("comp", 997, AllItems);   //flange type
            compR1VM.AddRow("comp", 998, AllItems);   //flange class
            compR1VM.AddRow("comp", 1001, AllItems);   //flange rating
            compR1VM.AddRow("comp", 981, AllItems);   //insulation type
            compR1VM.AddRow("comp", 982, AllItems);   //insulation density
            compR1VM.AddRow("comp", 983, AllItems);   //insulation thickness
            compR1VM.AddRow("comp", 996, AllItems);   //joint efficiency
        }

        /// <summary>
        /// This follows the same clear-then-add pattern. Each AddRow call produces one row.
        /// </summary>
        private void BranGridR1AddRows()
        {
            branR1VM.Rows.Clear();
            branR1VM.AddRow("bran", 2, AllItems);   //branch name
            branR1VM.AddRow("bran", 201, AllItems);   //branch name (description)
            branR1VM.AddRow("bran", 1104, AllItems);   //type
            branR1VM.AddRow("bran", 1105, AllItems);   //fluid type
            branR1VM.AddRow("bran", 1106, AllItems);   //schedule
            branR1VM.AddRow("bran", 997, AllItems);   //flange type
            branR1VM.AddRow("bran", 998, AllItems);   //flange class
            branR1VM.AddRow("bran", 1001, AllItems);   //flange rating
            branR1VM.AddRow("bran", 999, AllItems);   //gasket type
            branR1VM.AddRow("bran", 1000, AllItems);   //gasket thickness
            branR1VM.AddRow("bran", 995, AllItems);   //corrosion allowance
            branR1VM.AddRow("bran", 996, AllItems);   //joint efficiency
        }

        /// <summary>
        /// The vessel-type grids (vdru, hdru, colu, tank) share the 1109 and 1003–1011 field block,
        /// so a change to one layout usually belongs in all four.
        /// </summary>
        private void VdruGridR1AddRows()
        {
            vdruR1VM.Rows.Clear();
            vdruR1VM.AddRow("vdru", 2, AllItems);   //vdru name
            vdruR1VM.AddRow("vdru", 201, AllItems);   //vdru name (description)
            vdruR1VM.AddRow("vdru", 1109, AllItems);   //design pressure
            vdruR1VM.AddRow("vdru", 1111, AllItems);   //water full volume
            vdruR1VM.AddRow("vdru", 1112, AllItems);   //design temperature
            vdruR1VM.AddRow("vdru", 1003, AllItems);   //min yield
            vdruR1VM.AddRow("vdru", 1004, AllItems);   //min tensile
            vdruR1VM.AddRow("vdru", 1005, AllItems);   //long disc coefficient
            vdruR1VM.AddRow("vdru", 1006, AllItems);   //hoop stress long disc material
            vdruR1VM.AddRow("vdru", 1007, AllItems);   //cir weld efficiency
            vdruR1VM.AddRow("vdru", 1008, AllItems);   //yield stress material
            vdruR1VM.AddRow("vdru", 1009, AllItems);   //wall thickness calcu
            vdruR1VM.AddRow("vdru", 1010, AllItems);   //mat density
            vdruR1VM.AddRow("vdru", 1011, AllItems);   //vessel type
            vdruR1VM.AddRow("vdru", 997, AllItems);   //flange type
            vdruR1VM.AddRow("vdru", 998, AllItems);   //flange class
            vdruR1VM.AddRow("vdru", 1001, AllItems);   //flange rating
            vdruR1VM.AddRow("vdru", 999, AllItems);   //gasket type
            vdruR1VM.AddRow("vdru", 1000, AllItems);   //gasket thickness
            vdruR1VM.AddRow("vdru", 994, AllItems);   //long weld efficiency
        }

        /// <summary>
        /// This follows the same clear-then-add pattern as the vdru grid. The grid tag passed to
        /// each AddRow picks which catalog the field number is read from.
        /// </summary>
        private void HdruGridR1AddRows()
        {
            hdruR1VM.Rows.Clear();
            hdruR1VM.AddRow("hdru", 2, AllItems);   //hdru name
            hdruR1VM.AddRow("hdru", 201, AllItems);   //hdru name (description)
            hdruR1VM.AddRow("hdru", 1109, AllItems);   //design pressure
            hdruR1VM.AddRow("vdru", 1111, AllItems);   //water full volume
            hdruR1VM.AddRow("vdru", 1112, AllItems);   //design temperature
            hdruR1VM.AddRow("hdru", 1003, AllItems);   //min yield
            hdruR1VM.AddRow("hdru", 1004, AllItems);   //min tensile
            hdruR1VM.AddRow("hdru", 1005, AllItems);   //long disc coefficient
            hdruR1VM.AddRow("hdru", 1006, AllItems);   //hoop stress long disc material
            hdruR1VM.AddRow("hdru", 1007, AllItems);   //cir weld efficiency
            hdruR1VM.AddRow("hdru", 1008, AllItems);   //yield stress material
            hdruR1VM.AddRow("hdru", 1009, AllItems);   //wall thickness calcu
            hdruR1VM.AddRow("hdru", 1010, AllItems);   //mat density
            hdruR1VM.AddRow("hdru", 1011, AllItems);   //vessel type
            hdruR1VM.AddRow("hdru", 997, AllItems);   //flange type
            hdruR1VM.AddRow("hdru", 998, AllItems);   //flange class
            hdruR1VM.AddRow("hdru", 1001, AllItems);   //flange rating
            hdruR1VM.AddRow("hdru", 999, AllItems);   //gasket type
            hdruR1VM.AddRow("hdru", 1000, AllItems);   //gasket thickness
            hdruR1VM.AddRow("hdru", 996, AllItems);   //long weld efficiency
        }

        /// <summary>
        /// This follows the same clear-then-add pattern as the vdru grid, with its rows in the same
        /// order.
        /// </summary>
        private void ColuGridR1AddRows()
        {
            coluR1VM.Rows.Clear();
            coluR1VM.AddRow("colu", 2, AllItems);   //colu name
            coluR1VM.AddRow("colu", 201, AllItems);   //colu name (description)
            coluR1VM.AddRow("colu", 1109, AllItems);   //design pressure
            coluR1VM.AddRow("vdru", 1111, AllItems);   //water full volume
            coluR1VM.AddRow("vdru", 1112, AllItems);   //design temperature
            coluR1VM.AddRow("colu", 1003, AllItems);   //min yield
            coluR1VM.AddRow("colu", 1004, AllItems);   //min tensile
            coluR1VM.AddRow("colu", 1005, AllItems);   //long disc coefficient
            coluR1VM.AddRow("colu", 1006, AllItems);   //hoop stress long disc material
            coluR1VM.AddRow("colu", 1007, AllItems);   //cir weld efficiency
            coluR1VM.AddRow("colu", 1008, AllItems);   //yield stress material
            coluR1VM.AddRow("colu", 1009, AllItems);   //wall thickness calcu
            coluR1VM.AddRow("colu", 1010, AllItems);   //mat density
            coluR1VM.AddRow("colu", 1011, AllItems);   //vessel type
            coluR1VM.AddRow("colu", 997, AllItems);   //flange type
            coluR1VM.AddRow("colu", 998, AllItems);   //flange class
            coluR1VM.AddRow("colu", 1001, AllItems);   //flange rating
            coluR1VM.AddRow("colu", 999, AllItems);   //gasket type
            coluR1VM.AddRow("colu", 1000, AllItems);   //gasket thickness
            coluR1VM.AddRow("colu", 994, AllItems);   //long weld efficiency
        }

        /// <summary>
        /// This follows the same clear-then-add pattern. Rows 1107, 1114 and 1115 carry
        /// heater-specific data between design pressure and the flange block.
        /// </summary>
        private void HetsGridR1AddRows()
        {
            hetsR1VM.Rows.Clear();
            hetsR1VM.AddRow("hets", 2, AllItems);   //hets name
            hetsR1VM.AddRow("hets", 201, AllItems);   //hets name (description)
            hetsR1VM.AddRow("hets", 1104, AllItems);   //type
            hetsR1VM.AddRow("hets", 1105, AllItems);   //fluid type
            hetsR1VM.AddRow("hets", 1106, AllItems);   //schedule
            hetsR1VM.AddRow("hets", 1109, AllItems);   //design pressure
            hetsR1VM.AddRow("hets", 1107, AllItems);   //atmospheric heaters
            hetsR1VM.AddRow("hets", 1114, AllItems);   //skin temperature
            hetsR1VM.AddRow("hets", 1115, AllItems);   //fluid temperatureflows
            hetsR1VM.AddRow("hets", 997, AllItems);   //flange type
            hetsR1VM.AddRow("hets", 998, AllItems);   //flange class
            hetsR1VM.AddRow("hets", 1001, AllItems);   //flange rating
            hetsR1VM.AddRow("hets", 981, AllItems);   //insulation type
            hetsR1VM.AddRow("hets", 982, AllItems);   //insulation density
            hetsR1VM.AddRow("hets", 983, AllItems);   //insulation thickness
            hetsR1VM.AddRow("hets", 996, AllItems);   //joint efficiency
        }

        /// <summary>
        /// This grid has the longest row list. It holds the hot-side fields (12xx) and the preheat,
        /// startup and insulation fields (97x–99x) after the shared flange block.
        /// </summary>
        private void HexrGridR1AddRows()
        {
            hexrR1VM.Rows.Clear();
            hexrR1VM.AddRow("hexr", 2, AllItems);   //hexr name
            hexrR1VM.AddRow("hexr", 201, AllItems);   //hexr name (description)
            hexrR1VM.AddRow("hexr", 1104, AllItems);   //type
            hexrR1VM.AddRow("hexr", 1105, AllItems);   //fluid type
            hexrR1VM.AddRow("hexr", 1106, AllItems);   //schedule
            hexrR1VM.AddRow("hexr", 1204, AllItems);   //hot fluid
            hexrR1VM.AddRow("hexr", 1205, AllItems);   //hot schedule
            hexrR1VM.AddRow("hexr", 1206, AllItems);   //hot type
            hexrR1VM.AddRow("hexr", 1109, AllItems);   //design pressure
            hexrR1VM.AddRow("hexr", 1107, AllItems);   //atmospheric heaters
            hexrR1VM.AddRow("hexr", 1114, AllItems);   //skin temperature
            hexrR1VM.AddRow("hexr", 1115, AllItems);   //fluid temperatureflows
            hexrR1VM.AddRow("hexr", 1209, AllItems);   //design press
            hexrR1VM.AddRow("hexr", 1207, AllItems);   //heat duty
            hexrR1VM.AddRow("hexr", 1214, AllItems);   //inlet temp
            hexrR1VM.AddRow("hexr", 1215, AllItems);   //outlet temp
            hexrR1VM.AddRow("hexr", 997, AllItems);   //flange type
            hexrR1VM.AddRow("hexr", 998, AllItems);   //flange class
            hexrR1VM.AddRow("hexr", 1001, AllItems);   //flange rating
            hexrR1VM.AddRow("hexr", 995, AllItems);   //corrosion allowance
            hexrR1VM.AddRow("hexr", 996, AllItems);   //joint efficiency
            hexrR1VM.AddRow("hexr", 994, AllItems);   //long seam weld efficiency
            hexrR1VM.AddRow("hexr", 999, AllItems);   //gasket type
            hexrR1VM.AddRow("hexr", 1000, AllItems);   //gasket thickness
            hexrR1VM.AddRow("hexr", 991, AllItems);   //preheat sys start
            hexrR1VM.AddRow("hexr", 992, AllItems);   //energy dissipated
            hexrR1VM.AddRow("hexr", 971, AllItems);   //method
            hexrR1VM.AddRow("hexr", 972, AllItems);   //startup time
            hexrR1VM.AddRow("hexr", 981, AllItems);   //insulation type
            hexrR1VM.AddRow("hexr", 982, AllItems);   //insulation density
            hexrR1VM.AddRow("hexr", 983, AllItems);   //insulation thickness
        }

        /// <summary>
        /// This follows the same clear-then-add pattern. As elsewhere, the tag argument on each
        /// call, not the view model, decides which catalog the field comes from.
        /// </summary>
        private void TankGridR1AddRows()
        {
            tankR1VM.Rows.Clear();
            tankR1VM.AddRow("tank", 2, AllItems);   //tank name
            tankR1VM.AddRow("tank", 201, AllItems);   //tank name (description)
            tankR1VM.AddRow("tank", 1109, AllItems);   //design pressure
            tankR1VM.AddRow("vdru", 1111, AllItems);   //water full volume
            tankR1VM.AddRow("vdru", 1112, AllItems);   //design temperature
            tankR1VM.AddRow("tank", 1003, AllItems);   //min yield
            tankR1VM.AddRow("tank", 1004, AllItems);   //min tensile
            tankR1VM.AddRow("tank", 1005, AllItems);   //long disc coefficient
            tankR1VM.AddRow("tank", 1006, AllItems);   //hoop stress long disc material
            tankR1VM.AddRow("tank", 1007, AllItems);   //cir weld efficiency
            tankR1VM.AddRow("tank", 1008, AllItems);   //yield stress material
            tankR1VM.AddRow("tank", 1009, AllItems);   //wall thickness calcu
            tankR1VM.AddRow("tank", 1010, AllItems);   //mat density
            tankR1VM.AddRow("tank", 1011, AllItems);   //vessel type
            tankR1VM.AddRow("tank", 997, AllItems);   //flange type
            tankR1VM.AddRow("tank", 998, AllItems);   //flange class
            tankR1VM.AddRow("tank", 1001, AllItems);   //flange rating
            tankR1VM.AddRow("tank", 996, AllItems);   //joint efficiency
            tankR1VM.AddRow("hexr", 994, AllItems);   //long weld efficiency
            tankR1VM.AddRow("tank", 999, AllItems);   //gasket type
            tankR1VM.AddRow("tank", 1000, AllItems);   //gasket thickness
            tankR1VM.AddRow("tank", 981, AllItems);   //insulation type
            tankR1VM.AddRow("tank", 982, AllItems);   //insulation density
            tankR1VM.AddRow("tank", 983, AllItems);   //insulation thickness
        }

        /// <summary>
        /// This follows the same clear-then-add pattern. The valve sizing fields (1107–1125) are
        /// listed in the order they are to appear, not in number order.
        /// </summary>
        private void CvlvGridR1AddRows()
        {
            cvlvR1VM.Rows.Clear();
            cvlvR1VM.AddRow("cvlv", 2, AllItems);   //cvlv name
            cvlvR1VM.AddRow("cvlv", 201, AllItems);   //cvlv name (description)
            cvlvR1VM.AddRow("cvlv", 1104, AllItems);   //type
            cvlvR1VM.AddRow("cvlv", 1105, AllItems);   //fluid type
            cvlvR1VM.AddRow("cvlv", 1106, AllItems);   //schedule
            cvlvR1VM.AddRow("cvlv", 1113, AllItems);   //pressure drop ratio
            cvlvR1VM.AddRow("cvlv", 1112, AllItems);   //specific heat ratio(liquid)
            cvlvR1VM.AddRow("cvlv", 1108, AllItems);   //nozzle size
            cvlvR1VM.AddRow("cvlv", 1114, AllItems);   //cavitation index
            cvlvR1VM.AddRow("cvlv", 1109, AllItems);   //critical pdr
            cvlvR1VM.AddRow("cvlv", 1110, AllItems);   //fl factor
            cvlvR1VM.AddRow("cvlv", 1111, AllItems);   //specified cv
            cvlvR1VM.AddRow("cvlv", 1107, AllItems);   //cv location position
            cvlvR1VM.AddRow("cvlv", 1121, AllItems);   //available cv
            cvlvR1VM.AddRow("cvlv", 1122, AllItems);   //ticagged cvstroke
            cvlvR1VM.AddRow("cvlv", 1123, AllItems);   //trimsize
            cvlvR1VM.AddRow("cvlv", 1124, AllItems);   //rated cvstatus
            cvlvR1VM.AddRow("cvlv", 1125, AllItems);   //ez cv
            cvlvR1VM.AddRow("cvlv", 997, AllItems);   //flange type
            cvlvR1VM.AddRow("cvlv", 998, AllItems);   //flange class
            cvlvR1VM.AddRow("cvlv", 1001, AllItems);   //flange rating
            cvlvR1VM.AddRow("cvlv", 999, AllItems);   //gasket type
            cvlvR1VM.AddRow("cvlv", 1000, AllItems);   //gasket thickness
            cvlvR1VM.AddRow("cvlv", 995, AllItems);   //corrosion allowance
            cvlvR1VM.AddRow("cvlv", 996, AllItems);   //joint efficiency
            cvlvR1VM.AddRow("cvlv", 994, AllItems);   //atmospheric cv
        }

        /// <summary>
        /// This follows the same clear-then-add pattern. Field 991 comes last, after the shared
        /// flange and gasket block.
        /// </summary>
        private void ReduGridR1AddRows()
        {
            reduR1VM.Rows.Clear();
            reduR1VM.AddRow("redu", 2, AllItems);   //redu name
            reduR1VM.AddRow("redu", 201, AllItems);   //redu name (description)
            reduR1VM.AddRow("redu", 1104, AllItems);   //type
            reduR1VM.AddRow("redu", 1105, AllItems);   //fluid type
            reduR1VM.AddRow("redu", 1106, AllItems);   //schedule
            reduR1VM.AddRow("redu", 997, AllItems);   //flange type
            reduR1VM.AddRow("redu", 998, AllItems);   //flange class
            reduR1VM.AddRow("redu", 1001, AllItems);   //flange rating
            reduR1VM.AddRow("redu", 999, AllItems);   //gasket type
            reduR1VM.AddRow("redu", 1000, AllItems);   //gasket thickness
            reduR1VM.AddRow("redu", 995, AllItems);   //corrosion allowance
            reduR1VM.AddRow("redu", 996, AllItems);   //joint efficiency
            reduR1VM.AddRow("redu", 991, AllItems);   //reducer type
        }

        /// <summary>
        /// Page numbering starts at 1, so the first page printed is page 1.
        /// </summary>
        int _pageNo = 1;
        /// <summary>
        /// This is a field initialiser, so MmToDip must be static; instance members cannot be
        /// called here. The title height is fixed at 10 mm and converted to DIP.
        /// </summary>
        double flowsheetTitleH = MmToDip(10);
    }
}
