/*
 * Runs the editor window for one manual valve, whose values live in a string list indexed by fixed
 * slot numbers. Static routines move values between display units and base units:
 * mvlvCalculations1 and mvlvCalculations3 go one way each, and mvlvApplyUnitChange goes back.
 * mvlvCalculations2 finds the two connectors attached to the valve and solves the missing
 * pressure. It then computes Cv, the Cv percentage, the Cv at the set opening and the
 * back-calculated flows, and records a convergence code. The window loads slots into
 * PressDropViewModel, checks edits when a box loses focus, writes them back and reruns
 * mvlvCalculations1. It then refreshes the grids, pressure-box locks, status panels and 3D view
 * through mvlvRefreshFromData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OBLELIX.Helpers;
using static OBLELIX.Helpers.Viewport3DCommonHelper;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX;

// ================================================================
// mvlvWindow (Manual Valve) - partial 1/4  [Core : fields, ctor,
//                                          Name, init/map,
//                                          unit convert,
//                                          Refresh, ViewModel]
// ================================================================

public partial class mvlvWindow : Window
{
	/// <summary>
	/// Pairs positions 0, 1 and 2 with slots 1101, 1102 and 1103. The pressure text boxes in this
	/// window read and write the inlet pressure, outlet pressure and pressure drop in those slots.
	/// </summary>
	private static readonly Dictionary<int, int> pressdropMap = new()
		{
			{ 0, 1101 },
			{ 1, 1102 },
			{ 2, 1103 },
		};

	private DrawingItem currentItem;
	private List<DrawingItem> AllItems;
	/// <summary>
	/// Set by Enter or Escape in NameBox so that the LostKeyboardFocus raised by
	/// Keyboard.ClearFocus is swallowed once, instead of running the rename a second time or on a
	/// cancelled edit.
	/// </summary>
	private bool skipNextLostKeyboardFocus;
	/// <summary>
	/// Bound as the DataContext. RefreshViewModelFromData refills it from currentItem whenever the
	/// item is reloaded.
	/// </summary>
	private PressDropViewModel viewModel;

	/// <summary>
	/// R1 to R3 each back one result grid (MvlvResultsGridR1 to R3). They are set up by the
	/// GridResultsR*Initial and GridResultsR*AddRows pairs.
	/// </summary>
	private readonly MatrixViewModel mvlvresultsR1VM = new();
	private readonly MatrixViewModel mvlvresultsR2VM = new();
	private readonly MatrixViewModel mvlvresultsR3VM = new();
	private readonly MatrixViewModel mvlvresultsR4VM = new();

	private ViewCubeController _viewCubeController;
	private ProjectionModeController _projectionModeController;
	/// <summary>
	/// The face name returned to the view-cube controller through the getCurrentFace lambda.
	/// ApplyFaceView updates it.
	/// </summary>
	private string _currentViewFace = "South";

	/// <summary>
	/// Polls every 50 ms so the view cube follows camera moves made by mouse or keyboard. The timer
	/// is handed to HookDispose3DResources together with the 3D objects.
	/// </summary>
	private readonly DispatcherTimer _cameraPosTimer = new();

	public mvlvWindow(
		DrawingItem item,
		List<DrawingItem> AllItems)
	{
		// Must run before anything below, because NameBox, view1 and the grids used by later calls
		// are created here.
		InitializeComponent();

		currentItem = item;
		this.AllItems = AllItems;

		// mvlvRefreshFromData finds open valve windows by checking that their Tag holds a
		// DrawingItem, so Tag is set to the edited item.
		Tag = item;
		Title = DrawingItem.GetWindowTitle(item);

		PreviewKeyDown += Window_PreviewKeyDown;
		WinHelper.HookSaveForItemWindow(this, currentItem, 120);
		_cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
		_cameraPosTimer.Tick += (_, __) =>
		{
			_viewCubeController?.UpdateOrientation();
		};
		_cameraPosTimer.Start();
		WinHelper.SetupViewportInputBindingsOnLoaded(this, view1);
		// Created before RefreshViewModelFromData fills it and before it becomes the DataContext,
		// so bindings see filled values on first load.
		viewModel = new PressDropViewModel();

		RefreshViewModelFromData(currentItem);

		DataContext = viewModel;

		// Each grid is first given its columns and data key, then its rows. mvlvRefreshFromData
		// repeats the same order.
		GridResultsR1Initial();
		GridResultsR1AddRows();

		GridResultsR2Initial();
		GridResultsR2AddRows();

		GridResultsR3Initial();
		GridResultsR3AddRows();

		// The two calls show the connected stream results for connectors of kind prli and prnn in
		// separate grids.
		ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli", true);
		ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn", true);

		// Runs after the view model is filled so the lock flags in slots 1096 and 1097 decide
		// which pressure boxes can be edited on first display.
		TextBoxLockState();

		// Called before the two Show methods, which look codes up in AppSettings.ErrorMessages and
		// AppSettings.ErrorMessages3D.
		AppSettings.LoadErrorMessages();
		ShowMvlvErrorUI(currentItem);
		ShowMvlvRenderingErrorUI(currentItem);

		(_viewCubeController, _projectionModeController) =
		WinHelper.CreateViewCubeAndProjection(
			view1: view1,
			viewCubeView: ViewCubeView,
			btnPerspective: BtnPerspectiveView,
			btnOrthographic: BtnOrthographicView,
			getCurrentFace: () => _currentViewFace,
			applyFaceView: ApplyFaceView,
			getCurrentItem: () => currentItem,
			orthoDataIndex: 438,
			switchProjection: SwitchProjectionKeepCamera,
			logTag: "ProjectionModeController_Click");
		// Given the viewports, both controllers, the overlay canvas, the camera timer and a field
		// name. The window's 3D resources are released through this hook.
		WinHelper.HookDispose3DResources(
			owner: this,
			view1: view1,
			viewCubeView: ViewCubeView,
			viewCubeController: _viewCubeController,
			projectionModeController: _projectionModeController,
			overlayCanvas: OverlayCanvas,
			cameraPosTimer: _cameraPosTimer,
			effectsManagerFieldName: "effectsManager");
	}

	/// <summary>
	/// Enter commits the new name; Escape restores the stored name in Data[2]. Both set
	/// skipNextLostKeyboardFocus before clearing focus, because clearing focus raises
	/// LostKeyboardFocus, which would otherwise run the same logic again.
	/// </summary>
	private void NameBox_KeyDown(
		object sender,
		KeyEventArgs e)
	{
		if(e.Key == Key.Enter)
		{
			skipNextLostKeyboardFocus = true;

			NameUpdate();

			// Removing focus here triggers NameBox_LostKeyboardFocus. There the flag set above is
			// consumed and reset.
			Keyboard.ClearFocus();

			e.Handled = true;
			return;
		}
		if(e.Key == Key.Escape)
		{
			skipNextLostKeyboardFocus = true;

			// Focus 제거
			NameBox.Text = currentItem.Data[2];
			NameBox.Select(0, 0);
			Keyboard.ClearFocus();

			e.Handled = true;
		}
	}

	/// <summary>
	/// Handles leaving the name box by mouse or Tab. A leave that follows Enter or Escape is
	/// skipped once. Otherwise the rename runs only when the trimmed text differs from Data[2] by
	/// ordinal comparison, so changing only case still counts as a change.
	/// </summary>
	private void NameBox_LostKeyboardFocus(
			object sender,
			KeyboardFocusChangedEventArgs e)
	{
		if(skipNextLostKeyboardFocus)
		{
			// 첫 번째 LostKeyboardFocus 발생 → skip
			skipNextLostKeyboardFocus = false;
			return;
		}

		// Data와 실제 TextBox 값이 같다면 skip
		string newName = NameBox.Text?.Trim() ?? "";
		string oldName = currentItem.Data[2];

		if(string.Equals(
			newName,
			oldName,
			StringComparison.Ordinal))
			return;

		// 두 번째 LostKeyboardFocus 발생 → 실제 처리
		NameUpdate();
	}

	/// <summary>
	/// Passes the untrimmed text and the old name to DrawingItem.NameUpdateShape together with all
	/// items. When that call reports failure, the box text is put back to the stored name.
	/// </summary>
	private void NameUpdate()
	{
		string newName = NameBox.Text;
		string oldName = currentItem.Data[2];

		bool ok = DrawingItem.NameUpdateShape(AllItems, oldName, newName);

		if(!ok)
		{
			NameBox.Text = oldName;   // 값 되돌림
			return;
		}
	}

	/// <summary>
	/// Reads a slot of currentItem, padding Data with "" until index exists. A blank slot is
	/// overwritten with defaultIfEmpty, so reading also persists the default. Example: Data.Count
	/// is 1000 and index is 1107; 108 empty strings are appended and "-" is stored at 1107 and
	/// returned.
	/// </summary>
	private string SafeGet(
		int index,
		string defaultIfEmpty = "-")
	{
		while(currentItem.Data.Count <= index)
			currentItem.Data.Add("");

		if(!string.IsNullOrWhiteSpace(currentItem.Data[index]))
			return currentItem.Data[index];

		// 값이 비어 있을 때 저장해 주기
		currentItem.Data[index] = defaultIfEmpty;
		return defaultIfEmpty;
	}

	// 규격별로 읽어옴
	public static void mvlvCalculations1(DrawingItem item)
	{
		// __유닛 환산초기화
		// LENGTH
		item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
		// Each line of mvlvCalculations1 divides a display-unit value by the
		// UnitSettingWindow.GetA factor for its quantity and stores the result 1000 slots higher;
		// "<empty>" is kept as is. Slots 2104 to 2106 repeat the conversions of 1101 to 1103,
		// giving mvlvCalculations2 working copies of inlet, outlet and drop that it may overwrite.
		item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
		// DIAMETER
		item.Data[1999] = item.Data[999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[999]) / UnitSettingWindow.GetA("Diameter")).ToString();
		item.Data[2000] = item.Data[1000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1000]) / UnitSettingWindow.GetA("Size")).ToString();
		item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
		// PRESSURE
		item.Data[2101] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
		item.Data[2102] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
		item.Data[2103] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
		item.Data[2104] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
		item.Data[2105] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
		item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
	}

	// MainWindow.Connections 에서 연결한 커넥션 데이터 가져옴
	public static void mvlvCalculations2(
	DrawingItem shp,
	IEnumerable<DrawingItem> allItems)
	{
		// mvlvCalculations2 works on base values in slots 2104 and up. The pressures read first
		// are the values the end of the method compares against to decide convergence. Text that
		// is not numeric, such as "<empty>", becomes NaN. The method then solves the pressure
		// chosen by the mode in 1095 and copies streams from the inlet and outlet connectors. Next
		// it computes Cv (1122), Cv percentage (1121), Cv at the set opening (1125) and flows
		// (2123, 2124), and finally writes status codes into 1091 and 1092.
		double inletPressure =
			double.TryParse(shp.Data[2104], out var in_) ? in_ : double.NaN;

		double outletPressure =
			double.TryParse(shp.Data[2105], out var out_) ? out_ : double.NaN;

		double pressureDrop =
			double.TryParse(shp.Data[2106], out var pd) ? pd : double.NaN;

		// 0. 조건에 따라 미지값을 계산한다
		if(shp.Data[1095] == "PD=IN-OUT" && shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
		{
			// The mode string in 1095 picks the unknown. Example: "PD=IN-OUT" with inlet 5 and
			// outlet 3 stores 2 in 2106. double.Parse throws on text other than numbers, so each
			// slot used here must hold a number or "<empty>".
			shp.Data[2106] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2105])).ToString();
		}
		else if(shp.Data[1095] == "IN=OUT+PD" && shp.Data[2105] != "<empty>" && shp.Data[2106] != "<empty>")
		{
			// Example: "IN=OUT+PD" with outlet 3 and drop 2 stores 5 as the inlet pressure.
			shp.Data[2104] = (double.Parse(shp.Data[2105]) + double.Parse(shp.Data[2106])).ToString();
		}
		else if(shp.Data[1095] == "OUT=IN-PD" && shp.Data[2104] != "<empty>" && shp.Data[2106] != "<empty>")
		{
			shp.Data[2105] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2106])).ToString();
		}

		// 1) 입구측 연결 찾기 (Data[2] <-> Data[382])
		var inConn =
			allItems.FirstOrDefault(conn =>
				conn != null &&
				conn.Data.Count > 382 &&
				conn.Data[0].StartsWith("CON") &&
				(conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
				conn.Data[382] == shp.Data[2]);
		// inConn is the first CON item of kind prli or prnn whose Data[382] equals this valve's
		// tag. Returning here leaves Cv, flows and status codes unchanged, but the pressure solved
		// above has already been stored.
		if(inConn == null) return;

		// 2) 출구측 연결 찾기 (Data[2] <-> Data[381])
		var outConn =
			allItems.FirstOrDefault(conn =>
				conn != null &&
				conn.Data.Count > 381 &&
				conn.Data[0].StartsWith("CON") &&
				(conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) &&
				conn.Data[381] == shp.Data[2]);
		// outConn is matched on Data[381] in the same way. A valve with an inlet connector but no
		// outlet connector also stops here.
		if(outConn == null) return;

		// 최신 연결 정보 가져오기
		EquipCalc.CopyStreams(shp, inConn, outConn);

		// SUMM
		var inPressure_ = CalculationHelper.ToDouble(shp.Data.Count > 2131 ? shp.Data[2131] : "");
		// The copied inlet and outlet pressures give the pressure drop in 2132 as 2131 minus 2151.
		// The list is padded first so the write cannot go past its end. When either value converts
		// to NaN, 2132 keeps its earlier content.
		var outPressure_  = CalculationHelper.ToDouble(shp.Data.Count > 2151 ? shp.Data[2151] : "");
		if(!double.IsNaN(inPressure_) && !double.IsNaN(outPressure_))
		{
			double value = inPressure_- outPressure_;
			while(shp.Data.Count <= 2132)
				shp.Data.Add("");
			shp.Data[2132] = CalculationHelper.ToStringCustom(value);
		}

		// 2단계: 방향 판별
		bool inputGas =
			inConn != null &&
			inConn.Data.Count > 20 &&
			!string.IsNullOrWhiteSpace(inConn.Data[20]) &&
			inConn.Data[20] != "<empty>" &&
			inConn.Data[20] != "-";

		bool inputLiquid =
			inConn != null &&
			inConn.Data.Count > 35 &&
			!string.IsNullOrWhiteSpace(inConn.Data[35]) &&
			inConn.Data[35] != "<empty>" &&
			inConn.Data[35] != "-";

		// The phase case comes from the inlet connector. Only Data[20] filled selects
		// isInputGasOutputLiquid; only Data[35] filled selects isInputLiquidOutputGas; both filled
		// select isInputGasOutputGas. With neither filled, every Cv branch below writes "-", and
		// the flow slots are left alone or set to "<empty>", depending on the method.
		bool isInputGasOutputLiquid = inputGas && !inputLiquid;
		bool isInputLiquidOutputGas = !inputGas && inputLiquid;
		bool isInputGasOutputGas = inputGas && inputLiquid;

		//__MAIN CALCULATION
		// 1-1) ISA formula
		if(shp.Data[1113] == "ISA")
		{
			// ISA coefficients come from 1109, 1110 and 1111. If any of them holds "<empty>", each
			// ISA branch writes "-" to 1122 after computing.
			double nObj = CalculationHelper.ToDouble(shp.Data[1109]);      // FP
			double fObj = CalculationHelper.ToDouble(shp.Data[1110]);      // xtp
			double gObj = CalculationHelper.ToDouble(shp.Data[1111]);      // k

			// 1-1-1) Gas only formula
			if(isInputGasOutputLiquid)
			{
				// Both pressures are built from the gauge inlet in 2131 and the drop in 2132, so
				// pout is always derived from pin minus the drop rather than read from the outlet
				// stream.
				double pin = (CalculationHelper.ToDouble(shp.Data[2131]) * 0.980665 + 1.01325) * 14.50377;
				double pout = ((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2132])) * 0.980665 + 1.01325) * 14.50377;
				double liquidDensity = CalculationHelper.ToDouble(shp.Data[2136]);
				double xg = 1.0;
				double liquidVolumeFlow = CalculationHelper.ToDouble(shp.Data[2133]) / liquidDensity;
				double sg = liquidDensity / 1000.0;
				// The result is stored below only when all three ISA inputs are filled and pin is
				// not below pout. The value is computed first either way.
				double cv = (liquidVolumeFlow * 4.402867539302480) / (xg * nObj * Math.Sqrt((pin - pout) / sg));

				if(shp.Data[1109] == "<empty>" || shp.Data[1110] == "<empty>" || shp.Data[1111] == "<empty>" || (pin - pout) < 0.0)
					shp.Data[1122] = "-";
				else
					shp.Data[1122] = cv.ToString();
			}

			// 1-1-2) Liquid only formula
			else if(isInputLiquidOutputGas)
			{
				double Pin = (CalculationHelper.ToDouble(shp.Data[2131]) * 0.9806650 + 1.013250) * 14.50377;
				double Pout = ((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2132])) * 0.9806650 + 1.013250) * 14.50377;
				double SG = CalculationHelper.ToDouble(shp.Data[2137]);
				double T = (CalculationHelper.ToDouble(shp.Data[2135]) + 273.15) * 1.8;
				double N = 1360;
				double wt = CalculationHelper.ToDouble(shp.Data[2134]) / SG;
				double k = CalculationHelper.ToDouble(shp.Data[2139]);
				double mw = CalculationHelper.ToDouble(shp.Data[2138]);
				double x = (Pin - Pout) / Pin;
				double gm = mw / 28.97;
				double Fk = gObj / 1.4;
				double Y = 1.0 - x / (3.0 * Fk * fObj);
				// When the expansion factor Y falls below zero, it is pinned to zero and x is
				// reset to Fk times fObj, the limit this formula uses for the pressure ratio.
				if(Y < 0.0)
				{
					Y = 0.0;
					x = Fk * fObj;
				}
				// The result goes to 1122 under the same guard as the other ISA branch: all three
				// coefficients filled and a non-negative pressure difference.
				double cv = wt * 35.3146667214886 * (520.0 / T) * (Pin / 14.7) / k / (N * nObj * Pin * Y * Math.Sqrt(x / (gm * T * k)));

				if(shp.Data[1109] == "<empty>" || shp.Data[1110] == "<empty>" || shp.Data[1111] == "<empty>" || (Pin - Pout) < 0.0)
					shp.Data[1122] = "-";
				else
					shp.Data[1122] = cv.ToString();
			}

			// 1-1-3) Gas & Liquid formula
			else if(isInputGasOutputGas)
			{
				double Pin = (CalculationHelper.ToDouble(shp.Data[2131]) * 0.9806650 + 1.013250) * 14.50377;
				double Pout = ((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2132])) * 0.9806650 + 1.013250) * 14.50377;
				double SG = CalculationHelper.ToDouble(shp.Data[2136]);
				double GD = CalculationHelper.ToDouble(shp.Data[2137]);
				double T = (CalculationHelper.ToDouble(shp.Data[2135]) + 273.15) * 1.8;
				double xg = 1.0;
				double liquidVolumeFlow = CalculationHelper.ToDouble(shp.Data[2133]) / SG;
				double sg = SG / 1000.0;
				// ao is the Cv term built from the 2133 flow and the 2136 density, and co below is
				// the term from 2134 and 2137. The two are summed and scaled by the fm factor.
				double ao = liquidVolumeFlow * 4.402867 / (xg * nObj * Math.Sqrt((Pin - Pout) / sg));
				double N = 1360.0;
				double wt = CalculationHelper.ToDouble(shp.Data[2134]) / GD;
				double k = CalculationHelper.ToDouble(shp.Data[2139]);
				double mw = CalculationHelper.ToDouble(shp.Data[2138]);
				double x = (Pin - Pout) / Pin;
				double gm = mw / 28.97;
				double Fk = gObj / 1.4;
				double Y = 1.0 - x / (3.0 * Fk * fObj);
				if(Y < 0.0)
				{
					Y = 0.0;
					x = Fk * fObj;
				}
				double co = wt * 35.3146667214886 * (520.0 / T) * (Pin / 14.7) / k / (N * nObj * Pin * Y * Math.Sqrt(x / (gm * T * k)));

				// Vr 계산
				double gwmix = CalculationHelper.ToDouble(inConn.Data[147]) * 3600 / (CalculationHelper.ToDouble(inConn.Data[147]) * 3600 + CalculationHelper.ToDouble(inConn.Data[131]));
				// gwmix is the share of inlet connector Data[147] times 3600 in the sum with
				// Data[131], clamped to 0..1. Example: 0.01 and 36 give 36 / (36 + 36) = 0.5.
				if(gwmix < 0) gwmix = 0;
				if(gwmix > 1) gwmix = 1;
				// Looks up the correction from the Vr/Fm table. When the table cannot be loaded,
				// fm is 0 and the sum below is used unscaled.
				double fm = GetFmFromVr(gwmix);

				// Example: ao 10, co 30 and fm 0.25 give (10 + 30) × 1.25 = 50 as the stored Cv.
				var combined = (ao + co) * (1 + fm);

				if(shp.Data[1109] == "<empty>" || shp.Data[1110] == "<empty>" || shp.Data[1111] == "<empty>" || (Pin - Pout) < 0.0)
					shp.Data[1122] = "-";
				else
					shp.Data[1122] = combined.ToString();
			}
			else
				shp.Data[1122] = "-";
		}

		// 1-2) calculate
		if(shp.Data[1113] == "Equation E" || shp.Data[1113] == "Universal Gas")
		{
			// The isInputGasOutputLiquid case uses one formula for both Equation E and Universal
			// Gas. Its guard compares the raw inlet (2131) and outlet (2151) pressures, not the
			// ISA-style converted values.
			if(isInputGasOutputLiquid)
			{
				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0))
					shp.Data[1122] = "-";
				else
					shp.Data[1122] = (4.402867539302480 * (CalculationHelper.ToDouble(shp.Data[2133]) / CalculationHelper.ToDouble(shp.Data[2136]))
									   * Math.Sqrt(CalculationHelper.ToDouble(shp.Data[2136]) / 1000.0
									   / (14.22334330711960 * CalculationHelper.ToDouble(shp.Data[2132])))).ToString();
			}

			else if(shp.Data[1113] == "Universal Gas" & isInputLiquidOutputGas)
			{
				// shp.Data[1122] : Universal Gas_Cv
				// shp.Data[1114] : Universal Gas_C
				// shp.Data[2132] : Calculated Pressure Drop

				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0) || shp.Data[1114] == "<empty>")
					shp.Data[1122] = "-";
				else
				{
					// Data assign
					double wt = CalculationHelper.ToDouble(shp.Data[2134]);
					double DensityP = CalculationHelper.ToDouble(shp.Data[2137]);
					double T = CalculationHelper.ToDouble(shp.Data[2135]);
					double CVR = CalculationHelper.ToDouble(shp.Data[2139]);
					double Pin = CalculationHelper.ToDouble(shp.Data[2131]);
					double Hpress = CalculationHelper.ToDouble(shp.Data[2132]);
					double C = CalculationHelper.ToDouble(shp.Data[1114]);

					// PuA is an inlet pressure built from 2131 and used by the Universal Gas Cv
					// expression below.
					double PuA = (Pin + 1.0332) * 14.22334330711960;
					double Ratio = (T + 273.15) * 1.8;
					// crc is an angle computed in degrees from C (1114) and the drop-to-inlet
					// ratio, then turned into radians. It is capped at π/2, so the sine used below
					// never exceeds 1.
					double crc = 3417 / C * Math.Sqrt(Hpress * 0.980665 / (Pin * 0.980665 + 1.01325)) * Math.PI / 180.0;
					if(crc > (Math.PI / 2.0))
						crc = (Math.PI / 2.0);

					// mz is the flow-side term and Cv the term for unit opening. Their ratio N9 is
					// the required Cv, written with the invariant culture.
					double mz = wt / DensityP * 35.3146667214886 * (520 / Ratio * PuA / 14.7) / CVR;
					double Cv = C * Math.Sqrt(520 / Ratio) * PuA * Math.Sin(crc);
					double N9 = mz / Cv;

					shp.Data[1122] = N9.ToString(CultureInfo.InvariantCulture);    // Cv value
				}
			}

			else if(shp.Data[1113] == "Equation E" & isInputLiquidOutputGas)
			{
				// shp.Data[1122] : EquationE_Cv
				// shp.Data[1114] : EquationE_C
				// shp.Data[2132] : Calculated Pressure Drop

				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0) || shp.Data[1114] == "<empty>")
					shp.Data[1122] = "-";
				else
				{   // Data assign
					double wt = CalculationHelper.ToDouble(shp.Data[2134]);          // Total mass flow rate (kg/h)
					double DensityP = CalculationHelper.ToDouble(shp.Data[2137]);
					double Pin = CalculationHelper.ToDouble(shp.Data[2131]);
					double Hpress = CalculationHelper.ToDouble(shp.Data[2132]);
					double C = CalculationHelper.ToDouble(shp.Data[1114]);

					double PuA = (Pin + 1.0332) * 14.22334330711960;
					// Equation E uses the same angle and cap as Universal Gas but a different Cv
					// expression, built from the density converted to lb/ft3.
					double crc = 3417.0 / C * Math.Sqrt(Hpress * 0.980665 / (Pin * 0.980665 + 1.01325)) * Math.PI / 180.0;
					if(crc > (Math.PI / 2.0)) crc = (Math.PI / 2.0);
					double wtU = wt * 2.20462262184877;  // Converting kg/h to lbs/h
					double sg = DensityP * 0.06242797;   // Converting kg/m3 to lbs/ft3
					double Cv = 1.06 * C * Math.Sqrt(sg * PuA) * Math.Sin(crc);
					double N6 = wtU / Cv;

					shp.Data[1122] = N6.ToString(CultureInfo.InvariantCulture);
				}
			}
			else if(isInputGasOutputGas)
			{
				// shp.Data[1122] : Calculated Cv
				// shp.Data[2132] : Calculated Pressure Drop

				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0) || shp.Data[1114] == "<empty>")
					shp.Data[1122] = "-";
				else
				{
					// Part1: Gas CV
					double SG = CalculationHelper.ToDouble(shp.Data[2136]);
					double wg = CalculationHelper.ToDouble(shp.Data[2133]);
					double delP = CalculationHelper.ToDouble(shp.Data[2132]);

					double gge = wg / SG;
					// cvGas is the part from the 2133 flow and the 2136 density over the 2132
					// drop. cvLiq is added by whichever of the two methods is selected in 1113.
					double cvGas = gge * 4.402867 * Math.Sqrt(SG / 1000.0 / (14.22334330711960 * delP));

					double cvLiq = 0;
					// The two if blocks are mutually exclusive because 1113 holds a single method
					// name; if it held neither name cvLiq would stay 0.
					if(shp.Data[1113] == "Universal Gas")
					{
						double wt = CalculationHelper.ToDouble(shp.Data[2134]);
						double DensityP = CalculationHelper.ToDouble(shp.Data[2137]);
						double T = CalculationHelper.ToDouble(shp.Data[2135]);
						double CVR = CalculationHelper.ToDouble(shp.Data[2139]);
						double Pin = CalculationHelper.ToDouble(shp.Data[2131]);
						double Hpress = CalculationHelper.ToDouble(shp.Data[2132]);
						double C = CalculationHelper.ToDouble(shp.Data[1114]);

						double PuA = (Pin + 1.0332) * 14.22334330711960;
						double Ratio = (T + 273.15) * 1.8;
						double crc = 3417 / C * Math.Sqrt(Hpress * 0.980665 / (Pin * 0.980665 + 1.01325)) * Math.PI / 180.0;
						if(crc > (Math.PI / 2.0))
							crc = (Math.PI / 2.0);

						double mz = wt / DensityP * 35.3146667214886 * (520 / Ratio * PuA / 14.7) / CVR;
						double Cv = C * Math.Sqrt(520 / Ratio) * PuA * Math.Sin(crc);
						cvLiq = mz / Cv;
					}
					if(shp.Data[1113] == "Equation E")
					{
						double wt = CalculationHelper.ToDouble(shp.Data[2134]);          // Total mass flow rate (kg/h)
						double DensityP = CalculationHelper.ToDouble(shp.Data[2137]);
						double Pin = CalculationHelper.ToDouble(shp.Data[2131]);
						double Hpress = CalculationHelper.ToDouble(shp.Data[2132]);
						double C = CalculationHelper.ToDouble(shp.Data[1114]);

						double PuA = (Pin + 1.0332) * 14.22334330711960;
						double crc = 3417.0 / C * Math.Sqrt(Hpress * 0.980665 / (Pin * 0.980665 + 1.01325)) * Math.PI / 180.0;
						if(crc > (Math.PI / 2.0)) crc = (Math.PI / 2.0);
						double wtU = wt * 2.20462262184877;  // Converting kg/h to lbs/h
						double sg = DensityP * 0.06242797;   // Converting kg/m3 to lbs/ft3
						double Cv = 1.06 * C * Math.Sqrt(sg * PuA) * Math.Sin(crc);
						cvLiq = wtU / Cv;
					}
					// Part2: Calculate gas and liquid split
					double gwmix = CalculationHelper.ToDouble(inConn.Data[147]) * 3600 / (CalculationHelper.ToDouble(inConn.Data[147]) * 3600 + CalculationHelper.ToDouble(inConn.Data[131]));
					// Same split rule as the ISA mixed case: Data[147] × 3600 against Data[131] on
					// the inlet connector, clamped to 0..1, then mapped through GetFmFromVr.
					if(gwmix < 0) gwmix = 0;
					if(gwmix > 1) gwmix = 1;
					double fm = GetFmFromVr(gwmix);

					// The combined Cv is stored with the invariant culture. Other results in this
					// method use the current culture's ToString.
					var combined = (cvGas + cvLiq) * (1 + fm);

					shp.Data[1122] = combined.ToString(CultureInfo.InvariantCulture);
				}
			}
			else
				shp.Data[1122] = "-";
		}

		// 1-3) calculate
		if(shp.Data[1112] == "Linear")
		{
			// Linear percentage of rated Cv: calculated Cv 50 with rated Cv (1108) 200 gives 25. A
			// "-" Cv or an empty rating gives "-".
			if(shp.Data[1108] == "<empty>" || shp.Data[1122] == "-")
				shp.Data[1121] = "-";
			else
				shp.Data[1121] = ((CalculationHelper.ToDouble(shp.Data[1122])
								   / CalculationHelper.ToDouble(shp.Data[1108])) * 100).ToString();
		}
		else if(shp.Data[1112] == "Equal")
		{
			if(shp.Data[1108] == "<empty>" || shp.Data[1122] == "-")
				shp.Data[1121] = "-";
			else
			{
				// Equal percentage with rangeability 100: Cv 50 and rating 200 give (1 − ln 4 / ln
				// 100) × 100 ≈ 69.9.
				double dst = 100;
				shp.Data[1121] = ((1 - (Math.Log(CalculationHelper.ToDouble(shp.Data[1108])
									/ CalculationHelper.ToDouble(shp.Data[1122])) / Math.Log(dst)))
								   * 100).ToString();
				// A calculated Cv below 1 % of the rating would make the percentage negative, so
				// it is floored at "0".
				if(CalculationHelper.ToDouble(shp.Data[1121]) < 0)
					shp.Data[1121] = "0";
			}
		}
		else
		{
			// Any characteristic other than "Linear" or "Equal", including "<empty>", marks the
			// percentage as "<empty>".
			shp.Data[1121] = "<empty>";
		}

		// 1) Opening valve%
		double nb = CalculationHelper.ToDouble(shp.Data[1107]);
		// nb is the opening percentage (1107) and ec the rated Cv (1108). mbase is the Cv at that
		// opening and feeds the flow back-calculations below.
		double ec = CalculationHelper.ToDouble(shp.Data[1108]);
		double dh = 100;
		double mbase = 0;

		// Either input empty gives "-" and leaves mbase at 0, which the flow branches below then
		// guard against separately.
		if(shp.Data[1108] == "<empty>" || shp.Data[1107] == "<empty>")
			shp.Data[1125] = "-";
		else if(shp.Data[1112] == "Linear")
		{
			// Example: rated 200 at 50 % opening gives a Cv of 100 for Linear.
			mbase = ec * (nb / 100.0);
			shp.Data[1125] = mbase.ToString();
		}
		else if(shp.Data[1112] == "Equal")
		{
			// Example: rated 200 at 50 % gives 200 / 100^0.5 = 20 for Equal. At 100 % the exponent
			// is 0 and the full rating is returned.
			mbase = ec / Math.Pow(dh, 1 - nb / 100.0);
			shp.Data[1125] = mbase.ToString();
		}
		else
		{
			// An unknown characteristic gives mbase 0 and stores "<empty>" for the opening Cv.
			mbase = 0;
			shp.Data[1125] = "<empty>";
		}

		// 2-1) ISA gas calculation
		if(shp.Data[1113] == "ISA")
		{
			// The three branches below are separate if statements. Because the phase flags exclude
			// each other, at most one runs. With no flag set, 2123 and 2124 are left unchanged.
			double nObj = CalculationHelper.ToDouble(shp.Data[1109]);      // FP
			double fObj = CalculationHelper.ToDouble(shp.Data[1110]);      // xt
			double gObj = CalculationHelper.ToDouble(shp.Data[1111]);      // k

			// 2-1-1) Gas only formula
			if(isInputGasOutputLiquid)
			{
				// A negative raw difference between 2131 and 2151, or an empty opening or rating,
				// makes both flow results "-" instead of computing with mbase.
				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0))
				{
					shp.Data[2123] = "-";
					shp.Data[2124] = "-";
				}
				else
				{
					if(shp.Data[1107] == "<empty>" || shp.Data[1108] == "<empty>")
					{
						shp.Data[2123] = "-";
						shp.Data[2124] = "-";
					}
					else
					{
						double pin = (CalculationHelper.ToDouble(shp.Data[2131]) * 0.980665 + 1.01325) * 14.50377;
						double pout = ((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2132])) * 0.980665 + 1.013250) * 14.50377;
						double T = CalculationHelper.ToDouble(shp.Data[2136]);
						double xg = 1.0;
						double sg = T / 1000.0;
						// Back-calculates the 2123 flow from mbase and the 2136 density, and marks
						// the other flow slot as "<empty>".
						double wt = mbase * (xg * nObj * Math.Sqrt((pin - pout) / sg)) * 0.22712470 * T;
						shp.Data[2123] = wt.ToString();
						shp.Data[2124] = "<empty>";
					}
				}
			}

			// 2-1-2) Liquid only formula
			if(isInputLiquidOutputGas)
			{
				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0))
				{
					shp.Data[2123] = "-";
					shp.Data[2124] = "-";
				}
				else
				{
					if(shp.Data[1107] == "<empty>" || shp.Data[1108] == "<empty>")
					{
						shp.Data[2123] = "-";
						shp.Data[2124] = "-";
					}
					else
					{
						double Pin = (CalculationHelper.ToDouble(shp.Data[2131]) * 0.9806650 + 1.0132500) * 14.50377;
						double Pout = ((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2132])) * 0.9806650 + 1.0132500) * 14.50377;
						double SG = CalculationHelper.ToDouble(shp.Data[2137]);
						double T = (CalculationHelper.ToDouble(shp.Data[2135]) + 273.15) * 1.8;
						double N = 1360;
						double k = CalculationHelper.ToDouble(shp.Data[2139]);
						double mw = CalculationHelper.ToDouble(shp.Data[2138]);
						double x = (Pin - Pout) / Pin;
						double gm = mw / 28.97;
						double Fk = gObj / 1.4;
						double Y = 1.0 - x / (3.0 * Fk * fObj);
						if(Y < 0.0)
						{
							Y = 0.0;
							x = Fk * fObj;
						}
						// Back-calculates the 2124 flow from mbase with the same Y handling as the
						// ISA Cv branch. The 2123 slot is marked "<empty>".
						double wt = mbase * (N * nObj * Pin * Y * Math.Sqrt(x / (gm * T * k))) * (T / 520.0) * (14.7 / Pin) * (k / 1.0) * 0.02831684 * SG;
						shp.Data[2124] = wt.ToString();
						shp.Data[2123] = "<empty>";
					}
				}
			}

			// 2-1-3) Gas & Liquid mix formula
			if(isInputGasOutputGas)
			{
				// shp.Data[1109] : nObj     = FP
				// shp.Data[1110] : fObj     = X_t
				// shp.Data[1111] : gObj     = k

				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0))
				{
					shp.Data[2123] = "-";
					shp.Data[2124] = "-";
				}
				else
				{
					if(shp.Data[1107] == "<empty>" || shp.Data[1108] == "<empty>")
					{
						shp.Data[2123] = "-";
						shp.Data[2124] = "-";
					}
					else
					{
						double pin = (CalculationHelper.ToDouble(shp.Data[2131]) * 0.980665 + 1.01325) * 14.50377;
						double pout = ((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2132])) * 0.980665 + 1.013250) * 14.50377;
						double SG = CalculationHelper.ToDouble(shp.Data[2136]);
						double GD = CalculationHelper.ToDouble(shp.Data[2137]);

						// gf is the inlet split from Data[147] × 3600 and Data[131], clamped to
						// 0..1 before it selects fm.
						double vaporVolumeFlow = CalculationHelper.ToDouble(inConn.Data[147]) * 3600.0;
						double liquidVolumeFlow = CalculationHelper.ToDouble(inConn.Data[131]);
						double gf = vaporVolumeFlow / (vaporVolumeFlow + liquidVolumeFlow);

						// 1) 클램프(0~1)
						gf = Math.Clamp(gf, 0.0, 1.0);

						// 2) fm(표) 보정 계수 가져오기
						double fm = GetFmFromVr(gf);

						// A zero or negative difference is raised to 1e-9 so that the square root
						// and the division in gasTerm stay finite.
						double dP = pin - pout;

						const double epsDP = 1e-9;
						if(dP <= 0.0)
							dP = epsDP;

						double T = (CalculationHelper.ToDouble(shp.Data[2135]) + 273.15) * 1.8;
						double xg = 1.0;
						double N = 1360.0;
						double sg = SG / 1000.0;
						double k = CalculationHelper.ToDouble(shp.Data[2139]);
						double mw = CalculationHelper.ToDouble(shp.Data[2138]);

						// Pressure drop ratio dP / Pin
						double x = (pin - pout) / pin;
						double gm = mw / 28.97;
						double Fk = gObj / 1.4;
						double Y = 1.0 - x / (3.0 * Fk * fObj);
						if(Y < 0.0)
						{
							Y = 0.0;
							x = Fk * fObj;
						}

						// Recomputes the opening Cv from the rating and opening. Any
						// characteristic other than "Linear" takes the Equal formula here, unlike
						// mbase above.
						double valveCv = shp.Data[1112] == "Linear" ? ec * (nb / 100.0) : ec / Math.Pow(dh, 1 - nb / 100.0);

						double gasTerm = 4.40286753930248 / (xg * nObj * Math.Sqrt(dP / sg));
						// The Math.Max keeps the square root argument at or above zero when x or
						// the other inputs make the ratio negative.
						double vaporTerm = 35.3146667214886 * (520.0 / T) / 14.7 / (N * nObj * Y * Math.Sqrt(Math.Max(x / (gm * T * k), 0.0)) * k);

						// comb is the Cv needed per unit of flow. Dividing the valve Cv by it
						// gives total, and the (1 − gf) / gf factor gives the other phase's share.
						double comb = (1.0 + fm) * (vaporTerm + gasTerm * ((1.0 - gf) / gf));

						// 최종 질량유량으로 역산
						double total = valveCv / comb;
						// Example: gf 0.5 makes (1 − gf) / gf equal 1, so split equals total. gf
						// 0.8 makes it 0.25, so split is a quarter of total.
						double split = (1.0 - gf) / gf * total;

						// 최종 값 세팅
						shp.Data[2123] = (SG * split).ToString();
						// 2123 is scaled by the 2136 density and 2124 by the 2137 density. Both
						// are then converted for display by mvlvCalculations3.
						shp.Data[2124] = (GD * total).ToString();
					}
				}
			}
		}
		else if(shp.Data[1113] == "Equation E" || shp.Data[1113] == "Universal Gas")
		{
			// Shared inputs for the Equation E and Universal Gas flow branches: gObj comes from
			// stream slot 2139 here, not from 1111 as in ISA, and cInp is the C value from 1114.
			double gObj = CalculationHelper.ToDouble(shp.Data[2139]);
			double cInp = CalculationHelper.ToDouble(shp.Data[1114]);           // C

			double Rr = CalculationHelper.ToDouble(shp.Data[2131]);
			double Rp = CalculationHelper.ToDouble(shp.Data[2132]); // Calculated Pressure Drop
			double Rv = CalculationHelper.ToDouble(shp.Data[2135]);
			double nr = CalculationHelper.ToDouble(shp.Data[2136]);
			double ur = CalculationHelper.ToDouble(shp.Data[2137]);

			// uu and ny turn the 2131 inlet and 2132 drop into the same pressure basis; uv is the
			// temperature term from 2135.
			double uu = (Rr + 1.0332) * 14.22334330711960; // (psia)
			double uv = (Rv + 273.15) * 1.8;
			double ny = Rp * 14.22334330711960; // (psia)

			// LIQUID
			if(isInputGasOutputLiquid)
			{
				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0))
				{
					shp.Data[2123] = "-";
					shp.Data[2124] = "-";
				}
				else
				{
					if(shp.Data[1107] == "<empty>" || shp.Data[1108] == "<empty>")
					{
						shp.Data[2123] = "-";
						shp.Data[2124] = "-";
					}
					else
					{
						// mbase divided by the square-root term, then scaled by the 2136 density,
						// gives the 2123 flow. The 2124 slot is set to "<empty>".
						double wt = mbase / Math.Sqrt(nr / 1000.0 / ny) * 0.22712470 * nr;
						shp.Data[2123] = wt.ToString();
						shp.Data[2124] = "<empty>";
					}
				}
			}

			// Gas
			else if(shp.Data[1113] == "Universal Gas" & isInputLiquidOutputGas)
			{
				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0))
				{
					shp.Data[2123] = "-";
					shp.Data[2124] = "-";
				}
				else
				{
					if(shp.Data[1107] == "<empty>" || shp.Data[1108] == "<empty>" || shp.Data[1114] == "<empty>")
					{
						shp.Data[2123] = "-";
						shp.Data[2124] = "-";
					}
					else
					{
						// Same capped angle as the Universal Gas Cv branch, recomputed from cInp,
						// the drop Rp and the inlet Rr.
						double crc = 3417 / cInp * Math.Sqrt(Rp * 0.980665 / (Rr * 0.980665 + 1.01325)) * Math.PI / 180.0;
						if(crc > (Math.PI / 2.0))
							crc = (Math.PI / 2.0);

						double crcValue = Math.Sin(crc);
						// The sine is floored at 1e-12 so a zero or negative value cannot make the
						// result zero or negative through crcValue.
						if(crcValue <= 0.0)
						{
							crcValue = 1e-12;
						}
						// Inverts the Universal Gas Cv relation: mbase times the unit-opening
						// capacity gives the flow stored in 2124.
						double wt = mbase * cInp * Math.Sqrt(520 / uv) * uu * crcValue * (uv / 520) * (14.7 / uu) * gObj / 35.3146667214886 * ur;
						shp.Data[2124] = wt.ToString();
						shp.Data[2123] = "<empty>";
					}
				}
			}

			else if(shp.Data[1113] == "Equation E" & isInputLiquidOutputGas)
			{
				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0))
				{
					shp.Data[2123] = "-";
					shp.Data[2124] = "-";
				}
				else
				{
					if(shp.Data[1107] == "<empty>" || shp.Data[1108] == "<empty>" || shp.Data[1114] == "<empty>")
					{
						shp.Data[2123] = "-";
						shp.Data[2124] = "-";
					}
					else
					{
						double crc = 3417 / cInp * Math.Sqrt(Rp * 0.980665 / (Rr * 0.980665 + 1.01325)) * Math.PI / 180.0;
						if(crc > (Math.PI / 2.0))
							crc = (Math.PI / 2.0);

						double crcValue = Math.Sin(crc);
						if(crcValue <= 0.0)
						{
							crcValue = 1e-12;
						}

						double sg = ur * 0.06242797;   // Converting kg/m3 to lbs/ft3
						// Inverts the Equation E relation. Dividing by 2.20462262184877 turns the
						// pound-based flow back to kilograms.
						double wt = mbase * 1.06 * cInp * Math.Sqrt(sg * uu) * crcValue / 2.20462262184877;
						shp.Data[2124] = wt.ToString();
						shp.Data[2123] = "<empty>";
					}
				}
			}

			// GAS&LIQ
			else if(isInputGasOutputGas)
			{
				if((CalculationHelper.ToDouble(shp.Data[2131]) - CalculationHelper.ToDouble(shp.Data[2151]) < 0))
				{
					shp.Data[2123] = "-";
					shp.Data[2124] = "-";
				}
				else
				{
					if(shp.Data[1107] == "<empty>" || shp.Data[1108] == "<empty>" || shp.Data[1114] == "<empty>")
					{
						shp.Data[2123] = "-";
						shp.Data[2124] = "-";
					}
					else
					{
						// Volume flows and two densities are read from the inlet connector:
						// Data[127] scales the 2123 result and Data[152] the 2124 result.
						var vaporVolumeFlow = CalculationHelper.ToDouble(inConn.Data[147]) * 3600.0;
						var liquidVolumeFlow = CalculationHelper.ToDouble(inConn.Data[131]);
						var ym = CalculationHelper.ToDouble(inConn.Data[127]);
						var wm = CalculationHelper.ToDouble(inConn.Data[152]);

						double gf = vaporVolumeFlow / (vaporVolumeFlow + liquidVolumeFlow);

						// 1) 클램프(0~1)
						gf = Math.Clamp(gf, 0.0, 1.0);

						// 2) fm(표) 보정 계수 가져오기
						double fm = GetFmFromVr(gf);

						// As in the ISA mixed case, any characteristic other than "Linear" uses
						// the Equal formula for the valve Cv.
						double valveCv = shp.Data[1112] == "Linear" ? ec * (nb / 100.0) : ec / Math.Pow(dh, 1 - nb / 100.0);
						uu = (Rr + 1.0332) * 14.22334330711960; // (psia)
						uv = (Rv + 273.15) * 1.8;

						// sinθ 계산
						double rawS = 3417.0 / cInp * Math.Sqrt(Rp * 0.980665 / (Rr * 0.980665 + 1.01325));
						// The angle stays in degrees here, so the cap is 90 rather than π/2. The
						// result matches the radian cap used elsewhere.
						if(rawS > 90.0) rawS = 90.0;

						double sinTheta = Math.Sin(rawS * Math.PI / 180.0);
						if(sinTheta <= 0.0) sinTheta = 1e-12;

						// wg1 is the Cv per unit of the other phase's flow, weighted by (1 − gf) /
						// gf; wg2 is the per-unit term of the selected method.
						double wg1 = (1.0 - gf) / gf * 4.40286753930248 * Math.Sqrt(ym / 1000 / (14.22334330711960 * Rp));

						double wg2 = 0.0;
						if(shp.Data[1113] == "Universal Gas")
						{
							wg2 = (35.3146667214886 / (cInp * sinTheta)) * Math.Sqrt(520.0 / uv) / 14.7 / gObj;
						}
						else if(shp.Data[1113] == "Equation E")
						{
							double sg = wm * 0.06242797; // kg/m3 -> lb/ft3
							wg2 = 2.20462262184877 * wm / (1.06 * cInp * sinTheta * Math.Sqrt(sg * uu));
						}

						double comb = (1.0 + fm) * (wg1 + wg2);

						// wg3 is the flow that fills the valve Cv, and wg4 is the other phase's
						// share of it. Example: valveCv 60 and comb 3 give wg3 20; with gf 0.8,
						// wg4 is 5.
						double wg3 = valveCv / comb;

						double wg4 = (1.0 - gf) / gf * wg3;

						// 최종 값 세팅 (kg/h)
						shp.Data[2123] = (ym * wg4).ToString();
						shp.Data[2124] = (wm * wg3).ToString();
					}
				}
			}

			else
			{
				// A method of Equation E or Universal Gas with no phase flag set resets both flows
				// to "<empty>".
				shp.Data[2123] = "<empty>";
				shp.Data[2124] = "<empty>";
			}
		}

		// 4) Error Generate
		double newInlet = double.TryParse(shp.Data[2104], out var newIn) ? newIn : double.NaN;
		// Re-reads the working pressures after this run. They are compared with the values
		// captured on entry, so the differences reflect what this run wrote to 2104 to 2106.
		double newOutlet = double.TryParse(shp.Data[2105], out var newOut) ? newOut : double.NaN;
		double newDrop = double.TryParse(shp.Data[2106], out var newPd) ? newPd : double.NaN;

		// 정규화된 차이(비율)
		double diffIn = CalculationHelper.GetNormalizedDifference(newInlet, inletPressure);
		// Each difference is the normalized gap between the new and the entry value as returned by
		// CalculationHelper.GetNormalizedDifference.
		double diffOut = CalculationHelper.GetNormalizedDifference(newOutlet, outletPressure);
		double diffDrop = CalculationHelper.GetNormalizedDifference(newDrop, pressureDrop);

		// 전역값 판단(프로젝트 설정 불러오기)
		var gTol = AppSettings.GlobalProjectData.UserSetItem.Data[52];
		// The tolerance comes from project setting slot 52, falling back to 0.001 when it is not
		// numeric.
		double mEps = double.TryParse(gTol, out var _e) ? _e : 1e-3; // 기본 0.001

		// 모든 비율이 mEps 미만 -> '일치'
		bool isConverged = (diffIn < mEps) && (diffOut < mEps) && (diffDrop < mEps);

		// 에러 코드/값 기록
		shp.Data[1091] = isConverged ? "mvlvC101" : "mvlvX101";
		// 1091 receives mvlvC101 when all three differences are below the tolerance, else
		// mvlvX101, and 1092 keeps the largest difference. CheckMvlvErrors writes the same slot,
		// so the routine run last decides the stored codes.
		shp.Data[1092] = Math.Max(Math.Max(diffIn, diffOut), diffDrop).ToString();

		// A converged result with a negative drop in 2106 is downgraded to mvlvW101.
		if(isConverged && double.TryParse(shp.Data[2106], out var finalDrop) && finalDrop < 0)
		{
			shp.Data[1091] = "mvlvW101";
		}

		// 사용자 메시지 출력
		if(Application.Current.MainWindow is MainWindow mainWindow)
			mainWindow?.PrintConvergenceMessage(shp);
	}

	/// <summary>
	/// Converts base results back to display units by multiplying by GetA. Temperatures also add
	/// GetB, and the two plain values 2138 and 2139 are copied without a factor. "&lt;empty&gt;"
	/// passes through unchanged.
	/// </summary>
	public static void mvlvCalculations3(DrawingItem item)
	{
		// USER UNITS
		item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString();
		item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString();
		item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString();
		// The flow results may hold "-" from mvlvCalculations2, so they pass "-" through as well
		// as "<empty>" instead of converting them.
		item.Data[1123] = item.Data[2123] == "<empty>" || item.Data[2123] == "-" ? item.Data[2123] : (CalculationHelper.ToDouble(item.Data[2123]) * UnitSettingWindow.GetA("Mflow")).ToString();
		item.Data[1124] = item.Data[2124] == "<empty>" || item.Data[2124] == "-" ? item.Data[2124] : (CalculationHelper.ToDouble(item.Data[2124]) * UnitSettingWindow.GetA("Mflow")).ToString();

		item.Data[1131] = item.Data[2131] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2131]) * UnitSettingWindow.GetA("Presg")).ToString();
		item.Data[1133] = item.Data[2133] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2133]) * UnitSettingWindow.GetA("Mflow")).ToString();
		item.Data[1134] = item.Data[2134] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2134]) * UnitSettingWindow.GetA("Mflow")).ToString();
		item.Data[1135] = item.Data[2135] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2135]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();
		item.Data[1136] = item.Data[2136] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2136]) * UnitSettingWindow.GetA("Density")).ToString();
		item.Data[1137] = item.Data[2137] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2137]) * UnitSettingWindow.GetA("Density")).ToString();
		item.Data[1138] = item.Data[2138] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2138])).ToString();
		item.Data[1139] = item.Data[2139] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2139])).ToString();
		item.Data[1140] = item.Data[2140] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2140]) * UnitSettingWindow.GetA("Viscosity")).ToString();
		item.Data[1141] = item.Data[2141] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2141]) * UnitSettingWindow.GetA("Viscosity")).ToString();
		item.Data[1142] = item.Data[2142] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2142]) * UnitSettingWindow.GetA("Mflow")).ToString();

		item.Data[1151] = item.Data[2151] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2151]) * UnitSettingWindow.GetA("Presg")).ToString();
		item.Data[1152] = item.Data[2152] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2152]) * UnitSettingWindow.GetA("Mflow")).ToString();
		item.Data[1153] = item.Data[2153] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2153]) * UnitSettingWindow.GetA("Mflow")).ToString();
		item.Data[1154] = item.Data[2154] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2154]) * UnitSettingWindow.GetA("Temp") + UnitSettingWindow.GetB("Temp")).ToString();
		item.Data[1155] = item.Data[2155] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2155]) * UnitSettingWindow.GetA("Density")).ToString();
		item.Data[1156] = item.Data[2156] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2156]) * UnitSettingWindow.GetA("Density")).ToString();
		item.Data[1159] = item.Data[2159] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2159]) * UnitSettingWindow.GetA("Viscosity")).ToString();
		item.Data[1160] = item.Data[2160] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2160]) * UnitSettingWindow.GetA("Viscosity")).ToString();
	}

	//__유닛 바뀐것 반영
	public static void mvlvApplyUnitChange(DrawingItem item)
	{
		// Rebuilds the display slots from the stored base values after the unit settings change,
		// using each quantity's current GetA factor. It mirrors mvlvCalculations1 in reverse for
		// geometry and the three entered pressures.
		var lengthA = UnitSettingWindow.GetA("Length");            // 길이단위 환산
		var diameterA = UnitSettingWindow.GetA("Diameter");        // 직경단위 환산
		var sizeA = UnitSettingWindow.GetA("Size");                // 크기단위 환산
		var elevationA = UnitSettingWindow.GetA("Elevation");      // 높이단위 환산
		var presgA = UnitSettingWindow.GetA("Presg");              // 압력(게이지)환산
		var presaA = UnitSettingWindow.GetA("Presa");              // 압력(절대압)환산

		// INDEX LENGTH = 990
		item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1997]) * lengthA).ToString();
		item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1998]) * lengthA).ToString();
		// INDEX DIMETER = 990+9
		item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1999]) * diameterA).ToString();
		item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2000]) * sizeA).ToString();
		item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2001]) * elevationA).ToString();
		// INDEX PRESSURE = 1090+11
		item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2101]) * presgA);
		// The pressure lines decide on "<empty>" by looking at the display slot itself. Otherwise
		// they rebuild it from 2101 to 2103, formatted by ToCleanDoubleString15.
		item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2102]) * presgA);
		item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2103]) * presaA);
	}

	/// <summary>
	/// Re-points the window at item, then rebuilds the view model, all grids, stream grids, locks,
	/// status panels and the 3D shape. The save handlers call it after recalculation so the window
	/// shows new results.
	/// </summary>
	public void mvlvRefreshFromData(DrawingItem item)
	{
		// A null item or Data leaves the window as it was. currentItem must be set before
		// RefreshViewModelFromData, because SafeGet reads currentItem rather than the item
		// argument.
		if(item == null || item.Data == null)
			return;

		// 1) 이 창이 다루는 아이템 갱신
		currentItem = item;
		(Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2]);
		// 2) ViewModel(문자열들)도 새 데이터 기준으로 다시 만들기
		RefreshViewModelFromData(item);

		// 3) 그리드들도 새 item으로 재초기화
		GridResultsR1Initial();
		GridResultsR1AddRows();

		GridResultsR2Initial();
		GridResultsR2AddRows();

		GridResultsR3Initial();
		GridResultsR3AddRows();

		ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, item, AllItems, "prli", true);
		ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, item, AllItems, "prnn", true);
		// 4) 편집 잠금 상태 갱신
		foreach(Window w in Application.Current.Windows)
		{
			// Lock state is refreshed in every open valve window, not just this one, since lock
			// flags on other items may change with this save.
			if(w is mvlvWindow cw && cw.Tag is DrawingItem)
			{
				cw.TextBoxLockState();
			}
		}
		// Lets LineCalculation re-evaluate the run button against all items after this item
		// changed.
		LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

		AppSettings.LoadErrorMessages();
		ShowMvlvErrorUI(item);
		ShowMvlvRenderingErrorUI(item);

		// Redraws this valve alone in the window's viewport so geometry edits appear without a
		// full scene rebuild.
		RerenderSigleShape3D(item);
	}

	/// <summary>
	/// Copies slots into view-model strings. SafeGet stores "-" into any blank slot it reads, so
	/// opening or refreshing the window also writes defaults into the item. Unit labels come from
	/// project setting slots.
	/// </summary>
	private void RefreshViewModelFromData(DrawingItem item)
	{
		// The constructor creates the model first; this check covers a call made before that.
		if(viewModel == null)
			viewModel = new PressDropViewModel();

		// 이름(텍스트박스)도 갱신
		NameBox.Text = item.Data[2];

		viewModel.Service = SafeGet(201, "-");
		viewModel.Note = SafeGet(202, "-");
		viewModel.Memo = SafeGet(203, "-");

		viewModel.InletPressure = SafeGet(1101, "-");
		viewModel.OutletPressure = SafeGet(1102, "-");
		viewModel.PressureDrop = SafeGet(1103, "-");
		viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
		viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];
		viewModel.FlowRateUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1004];
		// Flip, characteristic, method and orientation are read directly without SafeGet, so a
		// blank slot stays blank and the combo box shows no selection.
		viewModel.SelectedFlip = currentItem.Data[993];
		viewModel.StemRotation = SafeGet(994, "-");
		viewModel.Rotation = SafeGet(996, "-");
		viewModel.PlotX = SafeGet(997, "-");
		viewModel.PlotY = SafeGet(998, "-");
		viewModel.SpoolDiameter = SafeGet(999, "-");
		viewModel.SpoolLength = SafeGet(1000, "-");
		viewModel.Elevation = SafeGet(1001, "-");
		viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
		viewModel.PipeDiameterUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1015];
		viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
		viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];
		viewModel.SelectedCharacter = currentItem.Data[1112];
		viewModel.SelectedGasCVMethod = currentItem.Data[1113];
		viewModel.SelectedOrientation = currentItem.Data[995];

		viewModel.OpeningP = SafeGet(1107, "-");
		viewModel.RatedCv = SafeGet(1108, "-");
		viewModel.C1 = SafeGet(1114, "-");
		viewModel.FP = SafeGet(1109, "-");
		viewModel.MaxXtp = SafeGet(1110, "-");
		viewModel.IdealCpCv = SafeGet(1111, "-");
		viewModel.Flowrate = SafeGet(1142, "-");
	}

	/// <summary>
	/// Writes the chosen flip back to slot 993 and flags the change. It does nothing before the
	/// window has its item and model.
	/// </summary>
	private void FlipBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if(viewModel == null || currentItem == null)
			return;
		currentItem.Data[993] = viewModel.SelectedFlip;
		WinHelper.MarkDirty($"FlipBox_SelectionChanged ({currentItem.Data[2]})");
	}

	/// <summary>
	/// Holds the window's editable strings as bindable properties. Each setter raises
	/// PropertyChanged for its name. The Selected* and FlowCalcMode setters return early when the
	/// value is unchanged.
	/// </summary>
	public class PressDropViewModel : INotifyPropertyChanged
	{
		private string _service;
		private string _note;
		private string _memo;
		private string _inlet;
		private string _pressureunit;
		private string _outlet;
		private string _drop;
		private string _pressuredropunit;
		private string _elev;
		private string _elevationunit;
		private string _plotx;
		private string _ploty;
		private string _plotunit;
		private string _pipediameterunit;
		private string _spooldiameter;
		private string _spoollength;
		private string _flowrateunit;
		private string _selectedgascvmethod;
		private string _selectedcharacter;
		private string _rotation;
		private string _stemrotation;
		private string _rotationunit;
		private string _sizeunit;
		private bool _flowCalcMode;
		private string _opningP;
		private string _ratedCv;
		private string _c1;
		private string _fp;
		private string _maxxtp;
		private string _idealcpcv;
		private string _flowrate;
		private string _selectedOrientation = "Horizontal";
		private string _selectedFlip = "Normal";

		/// <summary>
		/// Fixed choice lists for the combo boxes. These strings are the exact values stored in
		/// slots 995, 1112, 1113 and 993 and compared by mvlvCalculations2.
		/// </summary>
		public ObservableCollection<string> Orientations { get; } = new() { "Horizontal", "Vertical" };
		public ObservableCollection<string> CharacterOptions { get; } = new() { "Linear", "Equal" };
		public ObservableCollection<string> GasCVMethodOptions { get; } = new() { "Universal Gas", "Equation E", "ISA" };
		public ObservableCollection<string> Flips { get; } = new() { "Normal", "Flipped" };

		public string Service { get => _service; set { _service = value; OnPropertyChanged(nameof(Service)); } }
		public string Note { get => _note; set { _note = value; OnPropertyChanged(nameof(Note)); } }
		public string Memo { get => _memo; set { _memo = value; OnPropertyChanged(nameof(Memo)); } }
		public string InletPressure { get => _inlet; set { _inlet = value; OnPropertyChanged(nameof(InletPressure)); } }
		public string PressureUnit { get => _pressureunit; set { _pressureunit = value; OnPropertyChanged(nameof(PressureUnit)); } }
		public string OutletPressure { get => _outlet; set { _outlet = value; OnPropertyChanged(nameof(OutletPressure)); } }
		public string PressureDrop { get => _drop; set { _drop = value; OnPropertyChanged(nameof(PressureDrop)); } }
		public string PressureDropUnit { get => _pressuredropunit; set { _pressuredropunit = value; OnPropertyChanged(nameof(PressureDropUnit)); } }
		public string Elevation { get => _elev; set { _elev = value; OnPropertyChanged(nameof(Elevation)); } }
		public string ElevationUnit { get => _elevationunit; set { _elevationunit = value; OnPropertyChanged(nameof(ElevationUnit)); } }
		public string PlotX { get => _plotx; set { _plotx = value; OnPropertyChanged(nameof(PlotX)); } }
		public string PlotY { get => _ploty; set { _ploty = value; OnPropertyChanged(nameof(PlotY)); } }
		public string PlotUnit { get => _plotunit; set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); } }
		public string PipeDiameterUnit { get => _pipediameterunit; set { _pipediameterunit = value; OnPropertyChanged(nameof(PipeDiameterUnit)); } }
		public string SpoolDiameter { get => _spooldiameter; set { _spooldiameter = value; OnPropertyChanged(nameof(SpoolDiameter)); } }
		public string SpoolLength { get => _spoollength; set { _spoollength = value; OnPropertyChanged(nameof(SpoolLength)); } }
		public string FlowRateUnit { get => _flowrateunit; set { _flowrateunit = value; OnPropertyChanged(nameof(FlowRateUnit)); } }

		public string SelectedOrientation
		{
			get => _selectedOrientation;
			set
			{
				if(_selectedOrientation == value) return;
				_selectedOrientation = value;
				OnPropertyChanged(nameof(SelectedOrientation));
			}
		}

		public string SelectedFlip
		{
			get => _selectedFlip;
			set
			{
				if(_selectedFlip == value) return;
				_selectedFlip = value;
				OnPropertyChanged(nameof(SelectedFlip));
			}
		}

		/// <summary>
		/// Compared after trimming and ignoring case, so " universal gas" also shows the Universal
		/// Gas and Equation E inputs.
		/// </summary>
		public bool IsUnivVisible =>
			string.Equals(_selectedgascvmethod?.Trim(), "Universal Gas", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(_selectedgascvmethod?.Trim(), "Equation E", StringComparison.OrdinalIgnoreCase);

		public bool IsISAVisible =>
			string.Equals(_selectedgascvmethod?.Trim(), "ISA", StringComparison.OrdinalIgnoreCase);

		public string SelectedGasCVMethod
		{
			get => _selectedgascvmethod;
			set
			{
				// Both visibility properties depend on this field, so changing the method also
				// raises change notices for IsUnivVisible and IsISAVisible.
				if(_selectedgascvmethod == value) return;
				_selectedgascvmethod = value;
				OnPropertyChanged(nameof(SelectedGasCVMethod));
				OnPropertyChanged(nameof(IsUnivVisible));
				OnPropertyChanged(nameof(IsISAVisible));
			}
		}

		public string SelectedCharacter
		{
			get => _selectedcharacter;
			set
			{
				if(_selectedcharacter == value) return;
				_selectedcharacter = value;
				OnPropertyChanged(nameof(SelectedCharacter));
			}
		}

		public string Rotation { get => _rotation; set { _rotation = value; OnPropertyChanged(nameof(Rotation)); } }
		public string StemRotation { get => _stemrotation; set { _stemrotation = value; OnPropertyChanged(nameof(StemRotation)); } }
		public string RotationUnit { get => _rotationunit; set { _rotationunit = value; OnPropertyChanged(nameof(RotationUnit)); } }
		public string SizeUnit { get => _sizeunit; set { _sizeunit = value; OnPropertyChanged(nameof(SizeUnit)); } }

		public bool FlowCalcMode
		{
			get => _flowCalcMode;
			set
			{
				if(_flowCalcMode == value) return;
				_flowCalcMode = value;
				OnPropertyChanged(nameof(FlowCalcMode));
			}
		}

		public string OpeningP { get => _opningP; set { _opningP = value; OnPropertyChanged(nameof(OpeningP)); } }
		public string RatedCv { get => _ratedCv; set { _ratedCv = value; OnPropertyChanged(nameof(RatedCv)); } }
		public string C1 { get => _c1; set { _c1 = value; OnPropertyChanged(nameof(C1)); } }
		public string FP { get => _fp; set { _fp = value; OnPropertyChanged(nameof(FP)); } }
		public string MaxXtp { get => _maxxtp; set { _maxxtp = value; OnPropertyChanged(nameof(MaxXtp)); } }
		public string IdealCpCv { get => _idealcpcv; set { _idealcpcv = value; OnPropertyChanged(nameof(IdealCpCv)); } }
		public string Flowrate { get => _flowrate; set { _flowrate = value; OnPropertyChanged(nameof(Flowrate)); } }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged with the given name. It does nothing when no handler is attached.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}
}

// mvlvWindow (Manual Valve) - partial 2/4  [TextBox lock states]
public partial class mvlvWindow
{
	private void TextBox_PreviewMouseDown(
	object sender,
	MouseButtonEventArgs e)
	{
		TextBoxHelper.HandleMouseDown(
			sender,
			e);
	}

	private void TextBox_GotKeyboardFocus(
		object sender,
		KeyboardFocusChangedEventArgs e)
	{
		TextBoxHelper.HandleSelectAll(
			sender);
	}

	/// <summary>
	/// Enter moves focus to the next control. The focus change raises LostFocus, where the value is
	/// checked and saved.
	/// </summary>
	private void TextBox_KeyDown(
		object sender,
		KeyEventArgs e)
	{
		if(e.Key == Key.Enter)
		{
			((UIElement)sender).MoveFocus(
				new TraversalRequest(
					FocusNavigationDirection.Next));
		}
	}

	/// <summary>
	/// Saves the pressure group only when the trimmed box text differs from the stored slot. A box
	/// name not listed compares against "", so any non-empty text in it triggers a save.
	/// </summary>
	private void TextBox_LostFocus(
		object sender,
		RoutedEventArgs e)
	{
		// 값 변경 체크
		if(sender is TextBox tb)
		{
			var newVal = tb.Text?.Trim() ?? "";
			string oldVal = tb.Name switch
			{
				"InletPressureBox" => currentItem.Data[1101],
				"OutletPressureBox" => currentItem.Data[1102],
				"PressureDropBox" => currentItem.Data[1103],

				_ => ""
			};

			if(newVal == (oldVal ?? ""))
				return; // 변경 없으면 저장 안 함
		}

		// 변경 있을 때만 저장
		SavePressuresData();
	}

	private void TextBox_KeyDown2(
		object sender,
		KeyEventArgs e)
	{
		if(e.Key == Key.Enter)
		{
			((UIElement)sender).MoveFocus(
				new TraversalRequest(
					FocusNavigationDirection.Next));
		}
	}

	private void TextBox_LostFocus2(
		object sender,
		RoutedEventArgs e)
	{
		// 값 변경 체크
		if(sender is TextBox tb)
		{
			var newVal = tb.Text?.Trim() ?? "";
			// Maps each geometry or valve-parameter box to its slot so an unchanged value does not
			// rerun SaveOtherData.
			string oldVal = tb.Name switch
			{
				"RotationBox" => currentItem.Data[996],
				"StemRotationBox" => currentItem.Data[994],
				"PlotXBox" => currentItem.Data[997],
				"PlotYBox" => currentItem.Data[998],
				"ElevationBox" => currentItem.Data[1001],
				"SpoolDiameterBox" => currentItem.Data[999],
				"SpoolLengthBox" => currentItem.Data[1000],

				"OpeningPBox" => currentItem.Data[1107],
				"RatedCvBox" => currentItem.Data[1108],
				"C1Box" => currentItem.Data[1114],
				"FPBox" => currentItem.Data[1109],
				"MaxXTPBox" => currentItem.Data[1110],
				"IdealCpCvPBox" => currentItem.Data[1111],
				_ => ""
			};

			if(newVal == (oldVal ?? ""))
				return; // 변경 없으면 저장 안 함
		}

		// 변경 있을 때만 저장
		SaveOtherData();
	}

	private void TextBox_KeyDown3(
			object sender,
			KeyEventArgs e)
	{
		if(e.Key == Key.Enter)
		{
			((UIElement)sender).MoveFocus(
				new TraversalRequest(
					FocusNavigationDirection.Next));
		}
	}

	private void TextBox_LostFocus3(
		object sender,
		RoutedEventArgs e)
	{
		// 값 변경 체크
		if(sender is TextBox tb)
		{
			var newVal = tb.Text?.Trim() ?? "";
			// Service, note and memo boxes compared with slots 201 to 203. Any difference calls
			// SaveMinorData, which does no recalculation.
			string oldVal = tb.Name switch
			{
				"ServiceBox" => currentItem.Data[201],
				"NoteBox" => currentItem.Data[202],
				"MemoBox" => currentItem.Data[203],
				_ => ""
			};

			if(newVal == (oldVal ?? ""))
				return; // 변경 없으면 저장 안 함
		}

		// 변경 있을 때만 저장
		SaveMinorData();

	}

	/// <summary>수치 유효성 검증 + 실패 시 기존값 유지</summary>	
	private void SavePressuresData()
	{
		(Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem);
		// Each value is checked as numeric or empty. On rejection, ValV returns the current slot
		// content read through SafeGet, and Warn shows a message box.
		viewModel.InletPressure = ValV(viewModel.InletPressure, 1101, "InletPressure");
		viewModel.OutletPressure = ValV(viewModel.OutletPressure, 1102, "OutletPressure");
		viewModel.PressureDrop = ValV(viewModel.PressureDrop, 1103, "PressureDrop");

		// Saved in display units; the base copies in 2101 to 2106 are rebuilt by mvlvCalculations1
		// below.
		currentItem.Data[1101] = viewModel.InletPressure;
		currentItem.Data[1102] = viewModel.OutletPressure;
		currentItem.Data[1103] = viewModel.PressureDrop;

		// 압력 제어 모드 상태값 세팅
		SavePressuresStatus(
				currentItem);

		// Must follow SavePressuresStatus and precede the connector direction calculation, which
		// works from the refreshed base values.
		mvlvCalculations1(currentItem);

		var item = new LineCalculation();
		// Recomputes flow direction for connectors around this valve using all items.
		item.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

		PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
		PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
		EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
		InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

		// Reloads the window from the item after the workbook views are refreshed, so the shown
		// values include what the line calculation changed.
		mvlvRefreshFromData(currentItem);

		WinHelper.MarkDirty($"SavePressuresData ({currentItem.Data[2]})");

		void Warn(string m) =>
			MessageBox.Show(m, "Input Error",
				MessageBoxButton.OK, MessageBoxImage.Warning);

		// Wraps the validator so every pressure uses the same fallback and warning.
		string ValV(string v, int idx, string label)
		{
			return TextBoxHelper.ValidationHelper.NumericOrEmpty(v, idx, label, i => SafeGet(i, "-"), Warn);
		}
	}

	// 압력 제어 모드 상태값 세팅
	public void SavePressuresStatus(DrawingItem currentItem)
	{
		// Records which of the three pressures the user entered: a slot that is blank or "<empty>"
		// gets "<empty>", otherwise an ENTERED marker.
		bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";

		currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
		currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
		currentItem.Data[1100] = IsEmpty(currentItem.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
	}


	/// <summary>
	/// Checks geometry and valve parameters, stores them, reruns unit conversion and then refreshes
	/// the 3D shape, error checks, workbook and main data grid.
	/// </summary>
	private void SaveOtherData()
	{
		static void Warn(string msg)
		{
			MessageBox.Show(msg,
				"Input Error",
				MessageBoxButton.OK,
				MessageBoxImage.Warning);
		}


		var mw = Application.Current.MainWindow as MainWindow;
		mw.LogAutoCaller(currentItem);
		// Upper bounds for the plot location come from project setting slots 501 and 502; both
		// coordinates must fall between 0 and those values.
		var ra = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
		var rb = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);
		viewModel.Elevation = ValV1(viewModel.Elevation, 1001, "Elevation");
		viewModel.PlotX = ValV3(viewModel.PlotX, 997, "Location", 0, ra);
		viewModel.PlotY = ValV3(viewModel.PlotY, 998, "Location", 0, rb);
		// Diameter, length, rotations and opening must be positive or empty; the Cv-related
		// parameters use the variant that also rejects 0.
		viewModel.SpoolDiameter = ValV2(viewModel.SpoolDiameter, 999, "Spool Diameter");
		viewModel.SpoolLength = ValV2(viewModel.SpoolLength, 1000, "Spool Length");
		viewModel.Rotation = ValV2(viewModel.Rotation, 996, "Rotation");
		viewModel.StemRotation = ValV2(viewModel.StemRotation, 994, "Stem Rotation");
		viewModel.OpeningP = ValV2(viewModel.OpeningP, 1107, "Opening %");
		viewModel.RatedCv = ValV5(viewModel.RatedCv, 1108, "Rated Cv");
		viewModel.C1 = ValV5(viewModel.C1, 1114, "C1");
		viewModel.FP = ValV5(viewModel.FP, 1109, "Fp");
		viewModel.MaxXtp = ValV5(viewModel.MaxXtp, 1110, "Max Xtp");
		viewModel.IdealCpCv = ValV5(viewModel.IdealCpCv, 1111, "Ideal Cp/Cv Ratio");

		// 값 할당
		currentItem.Data[994] = viewModel.StemRotation;
		currentItem.Data[996] = viewModel.Rotation;
		currentItem.Data[997] = viewModel.PlotX;
		currentItem.Data[998] = viewModel.PlotY;
		currentItem.Data[999] = viewModel.SpoolDiameter;
		currentItem.Data[1000] = viewModel.SpoolLength;
		currentItem.Data[1001] = viewModel.Elevation;
		currentItem.Data[1107] = viewModel.OpeningP;
		currentItem.Data[1108] = viewModel.RatedCv;
		currentItem.Data[1109] = viewModel.FP;
		currentItem.Data[1110] = viewModel.MaxXtp;
		currentItem.Data[1111] = viewModel.IdealCpCv;
		currentItem.Data[1114] = viewModel.C1;

		// Refreshes the base copies of the geometry slots before the 3D refresh and error checks
		// read them.
		mvlvCalculations1(currentItem);

		var item = new LineCalculation();
		Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
		item.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
		PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[2]);

		// Refreshes the main grid row for this tag; SaveMinorData uses the same call.
		mw.RefreshDataGrid(currentItem.Data[2], true, true);
		WinHelper.MarkDirty($"SaveOtherData ({currentItem.Data[2]})");

		string ValV1(string v, int idx, string label)
		{
			return TextBoxHelper.ValidationHelper.NumericOrEmpty(v, idx, label, i => SafeGet(i, "-"), Warn);
		}

		string ValV2(string v, int idx, string label)
		{
			return TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(v, idx, label, i => SafeGet(i, "-"), Warn);
		}

		string ValV3(string v, int idx, string label, double min, double max)
		{
			return TextBoxHelper.ValidationHelper.NumericBetween(v, idx, label, i => SafeGet(i, "-"), min, max, Warn);
		}

		string ValV5(string v, int idx, string label)
		{
			return TextBoxHelper.ValidationHelper.NumericPositiveOrEmptyNot0(v, idx, label, i => SafeGet(i, "-"), Warn);
		}
	}

	/// <summary>
	/// Stores service, note and memo without validation or recalculation, then refreshes the views
	/// that show them.
	/// </summary>
	private void SaveMinorData()
	{
		var mw = Application.Current.MainWindow as MainWindow;
		mw.LogAutoCaller(currentItem);

		// 값 할당
		currentItem.Data[201] = viewModel.Service;
		currentItem.Data[202] = viewModel.Note;
		currentItem.Data[203] = viewModel.Memo;

		PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
		Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
		mw.RefreshDataGrid(currentItem.Data[2], true, true);
		WinHelper.MarkDirty($"SaveMinorData ({currentItem.Data[2]})");
	}

	/// <summary>
	/// Sets the three pressure boxes from the inner lock (1096) and then the outer lock (1097).
	/// Because the outer switch runs last, it overrides the inner one. Example: inner LOCK_IN with
	/// outer LOCK_PD leaves inlet and outlet enabled and only the drop locked.
	/// </summary>
	private void TextBoxLockState()
	{
		void Lock(TextBox tb)
		{
			tb.IsReadOnly = true;
			tb.IsEnabled = false;
			tb.Style = (Style)FindResource("TextBoxReadOnlyStyle");
		}

		void Unlock(TextBox tb)
		{
			tb.IsReadOnly = false;
			tb.IsEnabled = true;
			tb.Style = (Style)FindResource("TextBoxBlueInputStyle");
		}

		// A value matching neither switch, with the other flag not "<empty>", leaves the boxes in
		// whatever state they had before.
		string innerLock = currentItem.Data[1096];
		string outerLock = currentItem.Data[1097];

		// Unlocks all three only when both flags are "<empty>"; other combinations are settled by
		// the switches.
		if(innerLock == "<empty>" && outerLock == "<empty>")
		{
			Unlock(InletPressureBox);
			Unlock(OutletPressureBox);
			Unlock(PressureDropBox);
		}

		// INNER LOCK
		switch(innerLock)
		{
			// A locked box is made read-only, disabled and restyled. Unlock reverses all three.
			case "LOCK_IN":
				Lock(InletPressureBox);
				Unlock(OutletPressureBox);
				Unlock(PressureDropBox);
				break;
			case "LOCK_OUT":
				Lock(OutletPressureBox);
				Unlock(InletPressureBox);
				Unlock(PressureDropBox);
				break;
			case "LOCK_PD":
				Lock(PressureDropBox);
				Unlock(InletPressureBox);
				Unlock(OutletPressureBox);
				break;
		}

		// OUTER LOCK (inner 보다 우선)
		switch(outerLock)
		{
			case "LOCK_ALL":
				Lock(InletPressureBox);
				Lock(OutletPressureBox);
				Lock(PressureDropBox);
				break;
			case "LOCK_OUT_PD":
				Unlock(InletPressureBox);
				Lock(OutletPressureBox);
				Lock(PressureDropBox);
				break;
			case "LOCK_PD":
				Unlock(InletPressureBox);
				Unlock(OutletPressureBox);
				Lock(PressureDropBox);
				break;
			case "LOCK_IN_OUT":
				Lock(InletPressureBox);
				Lock(OutletPressureBox);
				Unlock(PressureDropBox);
				break;
			case "LOCK_IN":
				Lock(InletPressureBox);
				Unlock(OutletPressureBox);
				Unlock(PressureDropBox);
				break;
			case "LOCK_OUT":
				Unlock(InletPressureBox);
				Lock(OutletPressureBox);
				Unlock(PressureDropBox);
				break;
			case "LOCK_IN_PD":
				Lock(InletPressureBox);
				Unlock(OutletPressureBox);
				Lock(PressureDropBox);
				break;
		}
	}
}

// mvlvWindow (Manual Valve) - partial 3/4  [Matrix result grids]
public partial class mvlvWindow
{
	/// <summary>
	/// Limits fm values to 0..1.
	/// </summary>
	private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

	/// <summary>
	/// Sorted Vr values and matching Fm values loaded by InitFm; they stay empty until a load
	/// succeeds.
	/// </summary>
	private static double[] _vr = [];
	private static double[] _fm = [];
	private static bool _fmInit = false;

	/// <summary>
	/// Loads the Vr/Fm table from Data\fmdata.json, or fmdata.json beside the executable when that
	/// file is absent. GetFmFromVr calls it on every lookup, so the file is read and parsed again
	/// each time. Any exception empties both arrays and returns false.
	/// </summary>
	private static bool InitFm()
	{
		try
		{
			var baseDir = AppDomain.CurrentDomain.BaseDirectory;

			// 우선순위: 신규 구조(Data\fmdata.json) -> 기존(루트\fmdata.json)
			string path1 = Path.Combine(baseDir, "Data", "fmdata.json");
			string path2 = Path.Combine(baseDir, "fmdata.json");
			// Chooses the first existing path. When neither exists, it falls back to path1, which
			// fails the existence check below.
			string path = File.Exists(path1) ? path1 : (File.Exists(path2) ? path2 : path1);

			if (!File.Exists(path))
			{
				_fmInit = false;
				return false;
			}

			using var jsonDoc = JsonDocument.Parse(File.ReadAllText(path));
			if (jsonDoc.RootElement.ValueKind != JsonValueKind.Array)
			{
				_fmInit = false;
				return false;
			}

			// 1) 원본 읽기(중복 Vr 포함)
			var tmp = new List<(double Vr, double Fm)>(jsonDoc.RootElement.GetArrayLength());

			// Only entries with numeric Vr and Fm properties are kept; others are skipped without
			// error.
			foreach (var e in jsonDoc.RootElement.EnumerateArray())
			{
				if (e.TryGetProperty("Vr", out var vrE) &&
					e.TryGetProperty("Fm", out var fmE) &&
					vrE.TryGetDouble(out var vr) &&
					fmE.TryGetDouble(out var fm))
				{
					tmp.Add((vr, fm));
				}
			}

			// Interpolation needs at least two points, so fewer valid entries count as no table.
			if (tmp.Count < 2)
			{
				_fmInit = false;
				return false;
			}

			// 2) Vr 기준 정렬
			tmp.Sort((a, b) => a.Vr.CompareTo(b.Vr));

			// 3) Vr 중복 제거 (마지막 값을 우선 사용)
			var uniq = new List<(double Vr, double Fm)>(tmp.Count);
			// After sorting, entries whose Vr values differ by less than 1e-12 are merged, keeping
			// whichever comes later in sorted order.
			foreach (var cur in tmp)
			{
				if (uniq.Count > 0 && Math.Abs(uniq[^1].Vr - cur.Vr) < 1e-12)
				{
					// 같은 Vr이면 마지막 값으로 업데이트
					uniq[^1] = cur;
				}
				else
				{
					uniq.Add(cur);
				}
			}

			// 4) 최종 배열 생성
			_vr = uniq.Select(t => t.Vr).ToArray();
			_fm = uniq.Select(t => t.Fm).ToArray();
			_fmInit = true;

			// Can still return false after duplicates collapse the table to one point.
			return _vr.Length >= 2;
		}
		catch (Exception)
		{
			// 파일 없음/Json 손상/파싱 실패 등 전부 여기로 옴
			_vr = Array.Empty<double>();
			_fm = Array.Empty<double>();
			_fmInit = false;
			return false;
		}
	}

	/// <summary>
	/// Returns the interpolated Fm for a Vr in 0..1, or 0 when no table loads. Example: with points
	/// (0, 0), (0.5, 0.2) and (1, 0.4), Vr 0.25 falls between the first two, t is 0.5 and the
	/// result is 0.1.
	/// </summary>
	private static double GetFmFromVr(double vr)
	{
		if (!InitFm()) return 0.0; // 테이블 없으면 fm=0 처리

		vr = Math.Clamp(vr, 0.0, 1.0);

		// A non-negative index is an exact match. A negative one is the bitwise complement of the
		// insertion position.
		int idx = Array.BinarySearch(_vr, vr);
		if (idx >= 0) return Clamp01(_fm[idx]);

		int j = ~idx; // j: 삽입 위치
		// Values below the first point or above the last take the end value rather than
		// extrapolating.
		if (j <= 0) return Clamp01(_fm[0]);
		if (j >= _vr.Length) return Clamp01(_fm[^1]);

		int left = j - 1;
		int right = j;

		// Linear interpolation between the neighbours around the insertion position; the result is
		// clamped to 0..1.
		double t = (vr - _vr[left]) / (_vr[right] - _vr[left]);
		return Clamp01(_fm[left] + (_fm[right] - _fm[left]) * t);
	}

	/// <summary>
	/// Loads grid catalog defaults, builds columns for the mvlv kind over all items, sets column
	/// widths and binds the rows to this item's Data[0] key. AddRows must follow to fill the rows.
	/// </summary>
	private void GridResultsR1Initial()
	{
		GridCatalogDefaults.EnsureLoaded();
		mvlvresultsR1VM.SetColumns(AllItems, "mvlv");
		MvlvResultsGridR1.ConfigureWidths(148, 0);
		MvlvResultsGridR1.SetData(mvlvresultsR1VM.Rows, new[] { currentItem.Data[0] });
	}

	/// <summary>
	/// Rows are cleared first, so repeated refreshes do not duplicate entries. Each row shows one
	/// slot: Cv percentage (1121) and calculated Cv (1122).
	/// </summary>
	private void GridResultsR1AddRows()
	{
		mvlvresultsR1VM.Rows.Clear();
		mvlvresultsR1VM.AddRow("mvlv", 1121, AllItems);
		mvlvresultsR1VM.AddRow("mvlv", 1122, AllItems);
	}

	private void GridResultsR2Initial()
	{
		GridCatalogDefaults.EnsureLoaded();
		mvlvresultsR2VM.SetColumns(AllItems, "mvlv");
		MvlvResultsGridR2.ConfigureWidths(148, 0);
		MvlvResultsGridR2.SetData(mvlvresultsR2VM.Rows, new[] { currentItem.Data[0] });
	}

	private void GridResultsR2AddRows()
	{
		mvlvresultsR2VM.Rows.Clear();
		mvlvresultsR2VM.AddRow("mvlv", 1123, AllItems);
		mvlvresultsR2VM.AddRow("mvlv", 1124, AllItems);
		mvlvresultsR2VM.AddRow("mvlv", 1125, AllItems);
	}

	private void GridResultsR3Initial()
	{
		GridCatalogDefaults.EnsureLoaded();
		mvlvresultsR3VM.SetColumns(AllItems, "mvlv");
		MvlvResultsGridR3.ConfigureWidths(240, 0);
		MvlvResultsGridR3.SetData(mvlvresultsR3VM.Rows, new[] { currentItem.Data[0] });
	}

	private void GridResultsR3AddRows()
	{
		mvlvresultsR3VM.Rows.Clear();
		// The summary grid lists the tag followed by pressures, Cv results, flows and opening Cv.
		mvlvresultsR3VM.AddRow("mvlv", 2, AllItems);
		mvlvresultsR3VM.AddRow("mvlv", 1104, AllItems);
		mvlvresultsR3VM.AddRow("mvlv", 1105, AllItems);
		mvlvresultsR3VM.AddRow("mvlv", 1106, AllItems);
		mvlvresultsR3VM.AddRow("mvlv", 1121, AllItems);
		mvlvresultsR3VM.AddRow("mvlv", 1122, AllItems);
		mvlvresultsR3VM.AddRow("mvlv", 1123, AllItems);
		mvlvresultsR3VM.AddRow("mvlv", 1124, AllItems);
		mvlvresultsR3VM.AddRow("mvlv", 1125, AllItems);
	}

	/// <summary>
	/// Collects tags from connection slots 3 to 22 whose values start with "i" or "o", case
	/// ignored, and strips that letter. Example: "iS12" gives "S12". It returns Data[0] of the prli
	/// or prnn items with those tags, ordered by tag.
	/// </summary>
	private List<string> GetConnectedStreamNames()
	{
		var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		for(int i = 3; i <= 22; i++)
		{
			if(currentItem.Data.Count <= i)
				continue;

			string value = currentItem.Data[i]?.Trim() ?? "";
			if(string.IsNullOrWhiteSpace(value) || value == "<empty>")
				continue;

			// A bare "i" or "o" is skipped by the length check.
			if((value.StartsWith("i", StringComparison.OrdinalIgnoreCase) || value.StartsWith("o", StringComparison.OrdinalIgnoreCase)) &&
			   value.Length > 1)
			{
				tags.Add(value.Substring(1));
			}
		}

		return AllItems
			.Where(x => x.Data.Count > 2 &&
						(x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase) || x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase)) &&
						tags.Contains(x.Data[2]))
			.OrderBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
			.Select(x => x.Data[0])
			.ToList();
	}
}

// mvlvWindow (Manual Valve) - partial 4/4  [UI / DropDown / Convergence / Misc helpers]
public partial class mvlvWindow
{
	/// <summary>
	/// Waits until the viewport has real size, then unsubscribes itself and zooms to the South
	/// view. Zooming a viewport smaller than 2 pixels is skipped by ZoomFitSingleShape3D.
	/// </summary>
	private void View1_SizeChangedOnce(object s, SizeChangedEventArgs args)
	{
		if(view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
		{
			view1.SizeChanged -= View1_SizeChangedOnce;
			ZoomFitSingleShape3D("South");
		}
	}

	private void VertHoriBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if(currentItem == null || viewModel == null)
			return;
		// Writes the chosen orientation to slot 995; recalculation happens when the drop-down
		// closes.
		currentItem.Data[995] = viewModel.SelectedOrientation;
		WinHelper.MarkDirty($"VertHoriBox_SelectionChanged ({currentItem.Data[2]})");
	}

	private void CVCharComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Only string selections are stored in slot 1112; the dirty flag is set either way.
		if(currentItem != null &&
		   CVCharComboBox.SelectedItem is string selectedValue)
		{
			currentItem.Data[1112] = selectedValue;
		}

		WinHelper.MarkDirty($"CVCharComboBox_SelectionChanged ({currentItem.Data[2]})");
	}

	private void GasCvMethodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if(currentItem != null &&
		   GasCvMethodComboBox.SelectedItem is string selectedValue)
		{
			currentItem.Data[1113] = selectedValue;
		}
		WinHelper.MarkDirty($"GasCvMethodComboBox_SelectionChanged ({currentItem.Data[2]})");
	}

	/// <summary>
	/// Runs the error checks and refreshes the workbook and 3D shape after a combo box closes, so a
	/// selection change is processed once rather than on each SelectionChanged.
	/// </summary>
	private void ComboBox_DropDownClosed(object sender, EventArgs e)
	{
		var item = new LineCalculation();
		item.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
		PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
		Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
		WinHelper.MarkDirty($"ComboBox_DropDownClosed ({currentItem.Data[2]})");
	}

	/// <summary>
	/// Moves keyboard focus to the tab control on any click in the window. It then walks the visual
	/// tree up from the click source to see whether the click landed inside view1.
	/// </summary>
	private void mvlvWindow_MouseDown(object sender, MouseButtonEventArgs e)
	{
		var src = e.OriginalSource as DependencyObject;
		if(src == null)
			return;

		// Tab focus 유지
		// 어떤 텍스트박스에 포커스가 있어도
		// 창 전체 클릭 시 Tab focus를 잊지 않도록 한다
		Keyboard.Focus(MainTabControl);

		// 클릭 지점이 3D viewport 내부인지 확인
		var cur = src;
		bool isInside3DView = false;

		// Stops at the first ancestor equal to view1, or at the root when GetParent returns null.
		while(cur != null)
		{
			if(cur == view1)
			{
				isInside3DView = true;
				break;
			}

			cur = VisualTreeHelper.GetParent(cur);
		}

		// 3D view 내부 클릭이면 viewport 우선 포커스
		if(isInside3DView)
		{
			// Queued at Input priority so the viewport takes focus after the current mouse event
			// finishes, instead of the tab control focus set above.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				view1.Focus();
				Keyboard.Focus(view1);
			}), System.Windows.Threading.DispatcherPriority.Input);
		}
	}

	/// <summary>
	/// Escape closes the window unless a TextBox has focus. In that case the event is left
	/// unhandled so the box, including NameBox, can handle Escape itself.
	/// </summary>
	private void Window_PreviewKeyDown(
		object sender,
		KeyEventArgs e)
	{
		if(e.Key != Key.Escape)
			return;

		// 현재 포커스가 TextBox 이면
		// 입력 중이므로 창을 닫지 않는다
		if(Keyboard.FocusedElement is TextBox)
			return;

		// 그 외에는 창 닫기
		e.Handled = true;
		Close();
	}

	/// <summary>
	/// Builds the validity codes for a valve into slot 1091 and applies the resulting state. The
	/// list is padded so that slot 1091 exists before it is cleared.
	/// </summary>
	public static void CheckMvlvErrors(DrawingItem item)
	{
		if(item == null)
			return;

		while(item.Data.Count <= 1091)
			item.Data.Add("");

		item.Data[1091] = "";
		var codes = new List<string>();

		string GetData(int index) =>
			index >= item.Data.Count ? "" : item.Data[index]?.Trim() ?? "";

		static bool IsEmpty(string value) =>
			string.IsNullOrWhiteSpace(value) || value == "<empty>";

		// 연결 방향(i/o) 확인
		var directions = Enumerable.Range(3, 20)
			.Select(GetData)
			.Where(s => !IsEmpty(s))
			.Select(s => s.Trim())
			.Select(s => s.Length == 0 ? '\0' : char.ToLowerInvariant(s[0]))
			.Where(c => c == 'i' || c == 'o')
			.ToList();

		// Needs at least one inlet and one outlet connection. Example: connections "iS1" and "oS2"
		// give 'i' and 'o' and pass; "iS1" alone adds mvlvN101.
		if(directions.Count == 0 ||
		   directions.All(c => c == 'i') ||
		   directions.All(c => c == 'o'))
		{
			codes.Add("mvlvN101");
		}

		// A non-empty Data[1090] becomes a code by prefixing "mvlv".
		if(!IsEmpty(item.Data[1090]))
			codes.Add("mvlv" + item.Data[1090]);

		// An empty pressure mode in 1095 adds mvlvE101; mvlvCalculations2 needs that mode to
		// choose which pressure to solve.
		if(IsEmpty(GetData(1095)))
			codes.Add("mvlvE101");

		// With no problem codes, mvlvR101 is recorded so the slot is never left empty by this
		// routine.
		if(codes.Count == 0)
			codes.Add("mvlvR101");

		item.Data[1091] = string.Join(",", codes);
		ApplyMvlvState(item);
	}

	/// <summary>
	/// Shows the status of 1091 in the window's own panel and is ignored for any other item. Each
	/// message is a comma list: text, background, foreground, a state value and optional status
	/// text.
	/// </summary>
	public void ShowMvlvErrorUI(DrawingItem item)
	{
		if(!ReferenceEquals(currentItem, item))
			return;

		// Empty parts are dropped, so "a,,b" gives two codes.
		string[] codes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

		if(codes.Length != 0)
		{
			var lines = new List<string>();
			string statusText = null;
			Brush background = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
			Brush foreground = Brushes.Black;

			foreach(string code in codes)
			{
				if(!AppSettings.ErrorMessages.TryGetValue(code, out string message))
					continue;

				// Messages with fewer than three parts are skipped and add no line.
				string[] parts = message.Split(',');
				if(parts.Length < 3)
					continue;

				lines.Add("• " + parts[0].Trim());

				// Colors and status text come from the first code only. If it has no message, or a
				// color string fails to convert, the red and black defaults stay. A failure on the
				// foreground keeps a background that was already converted.
				if(code == codes[0])
				{
					try
					{
						background = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
						foreground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
						statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
					}
					catch
					{
					}
				}
			}

			ErrorDescriptionBox.Text = string.Join("\n", lines);
			// Without a fifth message part, statusText stays null and the status block is cleared.
			StatusTextBlock.Text = statusText;
			StatusTextBlock.Background = background;
			StatusTextBlock.Foreground = foreground;
		}
		else
		{
			// No codes at all shows "Unknown Status" on a light green background.
			StatusTextBlock.Text = "Unknown Status";
			StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
			StatusTextBlock.Foreground = Brushes.DarkGreen;
			ErrorDescriptionBox.Text = "";
		}

		ApplyMvlvState(item);
	}

	public void ShowMvlvRenderingErrorUI(DrawingItem item)
	{
		// Shape items read 3D codes from slot 439 and connector items from slot 533; any other
		// kind leaves the 3D panel as it is.
		string kind = item?.Data?[0] ?? "";
		string raw;

		if(kind.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
			raw = item.Data.Count <= 439 ? "" : item.Data[439] ?? "";
		else if(kind.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
			raw = item.Data.Count <= 533 ? "" : item.Data[533] ?? "";
		else
			return;

		// A blank or "<empty>" slot counts as no codes and shows "Unknown Status".
		string[] codes = string.IsNullOrWhiteSpace(raw) || raw == "<empty>"
			? Array.Empty<string>()
			: raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

		if(codes.Length != 0)
		{
			var lines = new List<string>();
			string statusText = null;
			Brush background = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
			Brush foreground = Brushes.Black;

			foreach(string code in codes)
			{
				if(!AppSettings.ErrorMessages3D.TryGetValue(code, out string message))
					continue;

				string[] parts = message.Split(',');
				if(parts.Length < 3)
					continue;

				string line = "• " + parts[0].Trim();

				// 충돌 아이템 표시
				if(kind.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
				   code.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
				{
					// For shapes, W101 codes list the colliding item tags stored in slot 441.
					var crashTags = GetShapeAabbCrashItemTags(item);
					if(crashTags.Count > 0)
						line += "\n  → Collision item : " + string.Join(", ", crashTags);
				}

				lines.Add(line);

				if(code == codes[0])
				{
					try
					{
						background = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
						foreground = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
						statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
					}
					catch
					{
					}
				}
			}

			ErrorDescription3DBox.Text = string.Join("\n", lines);
			Status3DTextBlock.Text = statusText;
			Status3DTextBlock.Background = background;
			Status3DTextBlock.Foreground = foreground;
			return;
		}

		Status3DTextBlock.Text = "Unknown Status";
		Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
		Status3DTextBlock.Foreground = Brushes.DarkGreen;
		ErrorDescription3DBox.Text = "";
	}

	/// <summary>
	/// Reads slot 441 as a JSON array of strings or, failing that, as comma-separated text. Blanks
	/// are dropped, duplicates are removed ignoring case, and the rest is sorted. Example:
	/// ["T2","t2","T1"] gives T1, T2.
	/// </summary>
	private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
	{
		if(item?.Data == null || item.Data.Count <= 441)
			return new List<string>();

		string raw = item.Data[441] ?? "";
		if(string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
			return new List<string>();

		try
		{
			// A JSON null deserializes to null, and the null check then returns an empty list.
			var tags = JsonSerializer.Deserialize<List<string>>(raw);
			return tags?
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(x => x)
				.ToList() ?? new List<string>();
		}
		catch
		{
			// JSON 이 아니면 콤마 구분 문자열로 처리
			return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(x => x.Trim())
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(x => x)
				.ToList();
		}
	}

	/// <summary>
	/// Copies the fourth message part of the first code in 1091 into slot 122, then asks the main
	/// window to redraw the shape by tag. With no codes it returns before redrawing.
	/// </summary>
	public static void ApplyMvlvState(DrawingItem item)
	{
		if(item == null)
			return;

		string[] codes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		if(codes.Length == 0)
			return;

		if(AppSettings.ErrorMessages.TryGetValue(codes[0], out string message))
		{
			string[] parts = message.Split(',');
			// A message with fewer than four parts leaves slot 122 unchanged but still triggers
			// the redraw.
			if(parts.Length >= 4)
				item.Data[122] = parts[3].Trim();
		}

		(Application.Current.MainWindow as MainWindow)?.DrawShapeByName(item.Data[2]);
	}

	/// <summary>
	/// Removes every viewport item whose Tag text equals tag, then the overlay labels tagged with
	/// "t", "l" and "n" plus the tag. The list is copied first because the loop removes from the
	/// collection it enumerates.
	/// </summary>
	public void RemoveSigleShape3D(string tag)
	{
		foreach(var element in view1.Items.Where(m => m.Tag?.ToString() == tag).ToList())
		{
			view1.Items.Remove(element);
		}

		Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
		Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
		Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
	}

	/// <summary>
	/// Clears the shape's old meshes and labels before drawing, so repeated calls do not stack
	/// copies. Only items of kind mvlv are re-rendered, but flange stream labels are added for any
	/// item.
	/// </summary>
	public void RerenderSigleShape3D(DrawingItem item)
	{
		if(item == null || string.IsNullOrEmpty(item.Data[2]))
			return;

		RemoveSigleShape3D(item.Data[2]);

		if(item.Data[1].StartsWith("mvlv"))
			Shape3DRenderer.RenderMvlv(view1, OverlayCanvas, item, AllItems, true);

		Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
	}

	/// <summary>
	/// Acts only when the Geometry tab is selected. Ground is added, then zooming is queued at
	/// Render priority so the viewport has been laid out first.
	/// </summary>
	private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if(!GeometryTab.IsSelected)
			return;

		Shape3DRenderer.AddGroundPaved(view1, null, true);

		Dispatcher.BeginInvoke(new Action(() =>
		{
			if(view1.ActualWidth < 2 || view1.ActualHeight < 2)
			{
				// A viewport that still has no size defers the zoom to View1_SizeChangedOnce.
				view1.SizeChanged += View1_SizeChangedOnce;
				return;
			}
			ZoomFitSingleShape3D("South");
		}), System.Windows.Threading.DispatcherPriority.Render);
	}

	/// <summary>
	/// Redraws the shape and fits the camera to it from the given face; margin 1.2 leaves space
	/// around the shape.
	/// </summary>
	public void ZoomFitSingleShape3D(string view, double margin = 1.2)
	{
		if(currentItem?.Data == null || view1 == null)
			return;

		if(view1.ActualWidth < 2 || view1.ActualHeight < 2)
			return;

		RerenderSigleShape3D(currentItem);
		Shape3DZoomHelper.ZoomFitSingleShape3D(view1, currentItem, view, margin, true);
	}

	private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
	private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
	private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
	private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
	private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
	private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");

	/// <summary>
	/// Stores the face before zooming so the view cube reads the new face, then lets the projection
	/// controller update from the new camera.
	/// </summary>
	private void ApplyFaceView(string face)
	{
		_currentViewFace = face;
		ZoomFitSingleShape3D(face);
		_projectionModeController?.RefreshFromCamera();
	}

	/// <summary>
	/// Swaps camera type while keeping position and directions, matching visible extent at the
	/// look-at distance. Asking for the type already in use leaves the camera unchanged but still
	/// refreshes. Example: distance 10, field of view 90 and aspect 1.5 give width 2 × 10 × 1 × 1.5
	/// = 30.
	/// </summary>
	private void SwitchProjectionKeepCamera(bool toOrthographic)
	{
		if(view1?.Camera == null)
			return;

		// Sizes are raised to at least 1 so an unsized viewport cannot divide by zero.
		double aspect = Math.Max(1.0, view1.ActualWidth) / Math.Max(1.0, view1.ActualHeight);

		if(view1.Camera is HelixToolkit.Wpf.SharpDX.PerspectiveCamera perspective)
		{
			if(toOrthographic)
			{
				double distance = perspective.LookDirection.Length;
				double fovRad = perspective.FieldOfView * Math.PI / 180.0;
				double width = 2.0 * distance * Math.Tan(fovRad * 0.5) * aspect;

				view1.Camera = new HelixToolkit.Wpf.SharpDX.OrthographicCamera
				{
					Position = perspective.Position,
					LookDirection = perspective.LookDirection,
					UpDirection = perspective.UpDirection,
					Width = Math.Max(width, 0.1),
					NearPlaneDistance = perspective.NearPlaneDistance,
					FarPlaneDistance = perspective.FarPlaneDistance
				};
			}
		}
		else if(view1.Camera is HelixToolkit.Wpf.SharpDX.OrthographicCamera orthographic)
		{
			if(!toOrthographic)
			{
				// Reverse example: width 30 at aspect 1.5 gives height 20; with distance 10,
				// 2·atan(1) is 90 degrees. The result is clamped to 1..120 degrees.
				double distance = orthographic.LookDirection.Length;
				double height = orthographic.Width / aspect;
				double fov = 2.0 * Math.Atan(height * 0.5 / Math.Max(distance, 1e-6)) * 180.0 / Math.PI;

				view1.Camera = new HelixToolkit.Wpf.SharpDX.PerspectiveCamera
				{
					Position = orthographic.Position,
					LookDirection = orthographic.LookDirection,
					UpDirection = orthographic.UpDirection,
					FieldOfView = Math.Max(1.0, Math.Min(120.0, fov)),
					NearPlaneDistance = orthographic.NearPlaneDistance,
					FarPlaneDistance = orthographic.FarPlaneDistance
				};
			}
		}

		// Field-of-view zooming is turned off after each switch, and the view cube is updated at
		// once rather than waiting for the next timer tick.
		view1.IsChangeFieldOfViewEnabled = false;
		view1.InvalidateRender();
		_viewCubeController?.UpdateOrientation();
	}

	/* [TextBox 잠금 설정]*/
	// LOCK LOGIC SUMMARY
	// INNER LOCK = Data[1096], OUTER LOCK = Data[1097]
	// [TWO LEVEL LOCK SYSTEM]

	// 1) INNER LOCK --> ONLY ONE PRESSURE TEXTBOX LOCKED
	//---------------------------------------------
	//   LOCK_IN
	//      IN   = DISABLED
	//      OUT  = ENABLED
	//      PD   = ENABLED
	//---------------------------------------------
	//   LOCK_OUT
	//      IN   = ENABLED
	//      OUT  = DISABLED
	//      PD   = ENABLED
	//---------------------------------------------
	//   LOCK_PD
	//      IN   = ENABLED
	//      OUT  = ENABLED
	//      PD   = DISABLED
	//---------------------------------------------

	// 2) OUTER LOCK
	// EXPLAIN
	//   IN  = Inlet Pressure TextBox
	//   OUT = Outlet Pressure TextBox
	//   PD  = Pressure Drop TextBox
	// PRIORITY RULE
	//  OUTER lockState precedes inner lockState

	//---------------------------------------------
	//   LOCK_ALL
	//      IN   = DISABLED
	//      OUT  = DISABLED
	//      PD   = DISABLED
	//---------------------------------------------
	//   LOCK_OUT_PD
	//      IN   = ENABLED
	//      OUT  = DISABLED
	//      PD   = DISABLED
	//---------------------------------------------
	//   LOCK_PD
	//      IN   = ENABLED
	//      OUT  = ENABLED
	//      PD   = DISABLED
	//---------------------------------------------
	//   LOCK_IN_OUT
	//      IN   = DISABLED
	//      OUT  = DISABLED
	//      PD   = ENABLED
	//---------------------------------------------
	//   LOCK_IN
	//      IN   = DISABLED
	//      OUT  = ENABLED
	//      PD   = ENABLED
	//---------------------------------------------
	//   LOCK_OUT
	//      IN   = ENABLED
	//      OUT  = DISABLED
	//      PD   = ENABLED
	//---------------------------------------------
	//   LOCK_IN_PD
	//      IN   = DISABLED
	//      OUT  = ENABLED
	//      PD   = DISABLED
	//---------------------------------------------
}
