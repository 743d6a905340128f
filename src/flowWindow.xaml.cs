using System;
using System.Collections.Generic;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    /// <summary>
    /// Flow element (flowmeter): an in-line item like the strainer and check valve. With the KV
    /// mode on (1109 "True") its pressure drop follows from the KV (1107) and the flow of the
    /// entering line; a reference drop (1114) at a reference flow (1115) is kept beside the KV.
    /// </summary>
    public partial class flowWindow : EquipItemWindow
    {
        private List<Field> fields;

        public flowWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            InitItemWindow(item, AllItems);
        }

        protected override IReadOnlyList<Field> Fields => fields ??= InlineFields(
            // Switching KV mode sets the drop marker and redoes the direction, as a pressure edit does.
            new Field("Pressure Drop from KV", 1109, FieldKind.Pressure, -1, new[] { "True", "false" }),
            new Field("KV", 1107, FieldKind.Number),
            new Field("Reference Pressure Drop", 1114, FieldKind.Number, 1002),
            new Field("Reference Flow", 1115, FieldKind.Number, 1010));
        protected override void Calculate1(DrawingItem item) => flowCalculations1(item);
        protected override void Render3D(DrawingItem item) => Shape3DRenderer.RenderShapeGeometryAndObstacle(View, Overlay, item, AllItems, true, false);

        /// <summary>Besides the in-line values: the KV in KV mode (no unit), reference drop and flow into base units.</summary>
        public static void flowCalculations1(DrawingItem item)
        {
            EquipCalc.InlineCalculations1(item);
            if (item.Data[1109] == "True")
                item.Data[2107] = item.Data[1107] == "<empty>" ? "<empty>" : CalculationHelper.ToDouble(item.Data[1107]).ToString();
            EquipCalc.ToBase(item, 1114, 2114, "Presa");
            EquipCalc.ToBase(item, 1115, 2115, "LVflow");
        }

        /// <summary>
        /// One step: in KV mode the drop from the KV, then the open pressure from the relation,
        /// the stream values of both lines and the convergence against the previous step.
        /// </summary>
        public static void flowCalculations2(DrawingItem shp, List<DrawingItem> allItems)
        {
            var before = EquipCalc.ReadPressures(shp);
            bool kvMode = shp.Data[1109] == "True";
            if (kvMode)
                DiffPressCalculation2(shp, allItems);
            // In KV mode the drop is computed, so "PD=IN-OUT" leaves it alone.
            if (!(kvMode && shp.Data[1095] == "PD=IN-OUT"))
                EquipCalc.SolvePressureRelation(shp);

            var (inConn, outConn) = EquipCalc.FindLines(shp, allItems);
            // Without both lines the previous status stays, as for the strainer.
            if (inConn == null || outConn == null) return;
            EquipCalc.CopyStreams(shp, inConn, outConn);
            EquipCalc.FinishConvergence(shp, "flow", before);
        }

        /// <summary>
        /// Drop from the KV: ((V + G) / KV)² / 98.0665, with V and G the liquid and vapour volume
        /// flows of the entering line (131, 147). Nothing changes for KV ≤ 0 or without that line.
        /// </summary>
        public static void DiffPressCalculation2(DrawingItem item, List<DrawingItem> allItems)
        {
            double kv = CalculationHelper.ToDouble(item.Data[1107]);
            if (kv <= 0) return;
            var (inConn, _) = EquipCalc.FindLines(item, allItems);
            if (inConn == null || inConn.Data.Count <= 147) return;
            double volume = CalculationHelper.ToDouble(inConn.Data[131]) + CalculationHelper.ToDouble(inConn.Data[147]);
            item.Data[2106] = (Math.Pow(volume / kv, 2) / 98.0665).ToString();
        }

        public static void flowCalculations3(DrawingItem item)
        {
            EquipCalc.InlineCalculations3(item);
            EquipCalc.StreamsToDisplay(item);
        }

        public static void flowApplyUnitChange(DrawingItem item)
        {
            EquipCalc.InlineApplyUnitChange(item);
            EquipCalc.EnteredToDisplay(item, 2114, 1114, "Presa");
            EquipCalc.ToDisplay(item, 2115, 1115, "LVflow");
        }

        /// <summary>N101, the 1090 code, E101 without a pressure relation, E102 in KV mode without a positive KV.</summary>
        public static void CheckFlowErrors(DrawingItem item)
        {
            if (item == null) return;
            var codes = EquipCalc.StartErrorCheck(item, "flow");
            if (EquipCalc.IsEmpty(item.Data[1095]?.Trim()))
                codes.Add("flowE101");
            string kv = item.Data.Count > 1107 ? item.Data[1107]?.Trim() ?? "" : "";
            if (item.Data[1109] == "True" && (EquipCalc.IsEmpty(kv) || !double.TryParse(kv, out double k) || k <= 0))
                codes.Add("flowE102");
            EquipCalc.EndErrorCheck(item, "flow", codes);
        }

        public static void ApplyFlowState(DrawingItem item) => EquipCalc.ApplyShapeState(item);

        public void flowRefreshFromData(DrawingItem item) => RefreshFromData(item, nameof(flowRefreshFromData));

        /// <summary>A flow element is listed in the instrument workbook.</summary>
        protected override void RefreshWorkbook() => InstrumentWorkbookView.Active?.InstrumentworkRefreshByItem(currentItem.Data[0]);

        /// <summary>As the check valve marks it: in KV mode the drop counts as entered even when blank.</summary>
        public override void SavePressuresStatus(DrawingItem item)
        {
            base.SavePressuresStatus(item);
            item.Data[1100] = EquipCalc.IsEmpty(item.Data[1103]) && string.Equals(item.Data[1109], "false", StringComparison.OrdinalIgnoreCase) ? "<empty>" : "PRESSDROP_ENTERED";
        }
    }
}
