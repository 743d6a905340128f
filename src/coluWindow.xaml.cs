using System.Collections.Generic;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Column: a vertical vessel like the vertical drum, with the same data layout. Its operating
    /// pressure is entered (1108) or carried back from a connected line through the gas and
    /// liquid columns, and each nozzle's pressure follows from it and the liquid levels.
    /// </summary>
    public partial class coluWindow : EquipItemWindow
    {
        // Nozzle blocks converted with the Level unit besides the heights 1013..1032.
        private static readonly int[] NozzleBlocks = { 823, 843 };
        private List<Field> fields;

        public coluWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            InitItemWindow(item, AllItems);
        }

        protected override IReadOnlyList<Field> Fields => fields ??= VesselFields("Diameter", "Height", 1943, new[] { "Top", "Middle", "Bottom" });
        protected override void Calculate1(DrawingItem item) => coluCalculations1(item);
        protected override void Render3D(DrawingItem item) => Shape3DRenderer.RenderColu(View, Overlay, item, AllItems, true);

        public static void coluCalculations1(DrawingItem item) => EquipCalc.VesselCalculations1(item, NozzleBlocks, 1943);
        // The vertical extent of the column is its height (2000).
        public static void coluCalculations2(DrawingItem shp, List<DrawingItem> allItems) => EquipCalc.VesselCalculations2(shp, allItems, "colu", 2000);
        public static void coluCalculations3(DrawingItem item) => EquipCalc.VesselCalculations3(item);
        public static void coluApplyUnitChange(DrawingItem item) => EquipCalc.VesselApplyUnitChange(item, NozzleBlocks);
        public static void CheckColuErrors(DrawingItem item) => EquipCalc.CheckVesselErrors(item, "colu");
        public static void ApplyColuState(DrawingItem item) => EquipCalc.ApplyShapeState(item);

        public void coluRefreshFromData(DrawingItem item) => RefreshFromData(item, nameof(coluRefreshFromData));

        /// <summary>A vessel is listed in the equipment workbook.</summary>
        protected override void RefreshWorkbook() => EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

        /// <summary>A vessel marks only whether its operating pressure was entered.</summary>
        public override void SavePressuresStatus(DrawingItem item) =>
            item.Data[1107] = EquipCalc.IsEmpty(item.Data[1108]) ? "<empty>" : "OPER_ENTERED";
    }
}
