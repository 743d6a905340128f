using System.Collections.Generic;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Control valve. Its data layout is the manual valve's (opening 1107, rated Cv 1108, Fp 1109,
    /// xtp 1110, Cp/Cv 1111, characteristic 1112, gas Cv method 1113, C 1114, results
    /// 1121..1125), so the manual valve's valve calculation does the sizing: the required Cv from
    /// the pressure drop and the line flows, the opening it needs on the characteristic, and the
    /// flows at the set opening. Only the status codes carry the control valve's prefix.
    /// </summary>
    public partial class cvlvWindow : EquipItemWindow
    {
        private List<Field> fields;

        public cvlvWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            InitItemWindow(item, AllItems);
        }

        protected override IReadOnlyList<Field> Fields => fields ??= InlineFields(
            new Field("Opening", 1107, FieldKind.Number),
            new Field("Rated Cv", 1108, FieldKind.Number),
            new Field("Characteristic", 1112, FieldKind.Number, -1, new[] { "Equal", "Linear" }),
            new Field("Gas Cv Method", 1113, FieldKind.Number, -1, new[] { "ISA", "Universal Gas", "Equation E" }),
            new Field("C1", 1114, FieldKind.Number),
            new Field("Fp", 1109, FieldKind.Number),
            new Field("Max Xtp", 1110, FieldKind.Number),
            new Field("Ideal Cp/Cv Ratio", 1111, FieldKind.Number),
            new Field("Stem Rotation", 994, FieldKind.Number),
            new Field("Calc. Opening", 1121, FieldKind.Number, -1, null, true),
            new Field("Calc. Cv", 1122, FieldKind.Number, -1, null, true),
            new Field("Liquid Flow at Opening", 1123, FieldKind.Number, 1004, null, true),
            new Field("Gas Flow at Opening", 1124, FieldKind.Number, 1004, null, true),
            new Field("Cv at Opening", 1125, FieldKind.Number, -1, null, true),
            new Field("Flow Rate", 1142, FieldKind.Number, 1004, null, true));
        protected override void Calculate1(DrawingItem item) => cvlvCalculations1(item);
        protected override void Render3D(DrawingItem item) => Shape3DRenderer.RenderShapeGeometryAndObstacle(View, Overlay, item, AllItems, true, false);

        public static void cvlvCalculations1(DrawingItem item) => mvlvWindow.mvlvCalculations1(item);

        /// <summary>The valve step of the manual valve; its convergence code is then given the control valve's prefix.</summary>
        public static void cvlvCalculations2(DrawingItem shp, IEnumerable<DrawingItem> allItems)
        {
            mvlvWindow.mvlvCalculations2(shp, allItems);
            if (shp.Data[1091].StartsWith("mvlv"))
                shp.Data[1091] = "cvlv" + shp.Data[1091].Substring(4);
        }

        public static void cvlvCalculations3(DrawingItem item) => mvlvWindow.mvlvCalculations3(item);
        public static void cvlvApplyUnitChange(DrawingItem item) => mvlvWindow.mvlvApplyUnitChange(item);

        /// <summary>N101 without inlet and outlet, the 1090 code, E101 while no pressure relation is set.</summary>
        public static void CheckCvlvErrors(DrawingItem item)
        {
            if (item == null) return;
            var codes = EquipCalc.StartErrorCheck(item, "cvlv");
            if (EquipCalc.IsEmpty(item.Data[1095]?.Trim()))
                codes.Add("cvlvE101");
            EquipCalc.EndErrorCheck(item, "cvlv", codes);
        }

        public static void ApplyCvlvState(DrawingItem item) => EquipCalc.ApplyShapeState(item);

        public void cvlvRefreshFromData(DrawingItem item) => RefreshFromData(item, nameof(cvlvRefreshFromData));

        /// <summary>A control valve is listed in the instrument workbook.</summary>
        protected override void RefreshWorkbook() => InstrumentWorkbookView.Active?.InstrumentworkRefreshByItem(currentItem.Data[0]);
    }
}
