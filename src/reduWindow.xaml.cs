using System.Collections.Generic;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Reducer: an in-line fitting like the branch and battery limit. Of inlet, outlet and
    /// pressure drop (entered 0 by default) the relation in 1095 solves the one left open.
    /// </summary>
    public partial class reduWindow : EquipItemWindow
    {
        private List<Field> fields;

        public reduWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            InitItemWindow(item, AllItems);
        }

        protected override IReadOnlyList<Field> Fields => fields ??= InlineFields(
            new Field("Type", 991, FieldKind.Number, -1, new[] { "Concentric", "Eccentric" }));
        protected override void Calculate1(DrawingItem item) => reduCalculations1(item);
        protected override void Render3D(DrawingItem item) => Shape3DRenderer.RenderShapeGeometryAndObstacle(View, Overlay, item, AllItems, true, false);

        public static void reduCalculations1(DrawingItem item) => EquipCalc.InlineCalculations1(item);

        /// <summary>Solves the open pressure and records whether it changed since the last step.</summary>
        public static void reduCalculations2(DrawingItem shp)
        {
            var before = EquipCalc.ReadPressures(shp);
            EquipCalc.SolvePressureRelation(shp);
            EquipCalc.FinishConvergence(shp, "redu", before);
        }

        public static void reduCalculations3(DrawingItem item) => EquipCalc.InlineCalculations3(item);
        public static void reduApplyUnitChange(DrawingItem item) => EquipCalc.InlineApplyUnitChange(item);

        /// <summary>N101 without inlet and outlet, the 1090 code, E101 while no pressure relation is set.</summary>
        public static void CheckReduErrors(DrawingItem item)
        {
            if (item == null) return;
            var codes = EquipCalc.StartErrorCheck(item, "redu");
            if (EquipCalc.IsEmpty(item.Data[1095]?.Trim()))
                codes.Add("reduE101");
            EquipCalc.EndErrorCheck(item, "redu", codes);
        }

        public static void ApplyReduState(DrawingItem item) => EquipCalc.ApplyShapeState(item);

        public void reduRefreshFromData(DrawingItem item) => RefreshFromData(item, nameof(reduRefreshFromData));
    }
}
