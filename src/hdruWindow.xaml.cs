using System.Collections.Generic;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Horizontal drum: the vertical drum's calculation on a drum lying on its axis. The liquid
    /// levels are heights above the drum bottom, so the gas column reaches up to the diameter;
    /// the nozzles sit in three blocks like the tank's.
    /// </summary>
    public partial class hdruWindow : EquipItemWindow
    {
        // Nozzle blocks converted with the Level unit besides the heights 1013..1032.
        private static readonly int[] NozzleBlocks = { 843, 883, 923 };
        private List<Field> fields;

        public hdruWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            InitItemWindow(item, AllItems);
        }

        // As on the other horizontal vessels, nozzle i+1 is allocated in 943+i ("Front" by default).
        protected override IReadOnlyList<Field> Fields => fields ??= VesselFields("Diameter", "Length", 943, hetsWindow.AllocationOptions1.ToArray());
        protected override void Calculate1(DrawingItem item) => hdruCalculations1(item);
        protected override void Render3D(DrawingItem item) => Shape3DRenderer.RenderHdru(View, Overlay, item, AllItems, true);

        public static void hdruCalculations1(DrawingItem item) => EquipCalc.VesselCalculations1(item, NozzleBlocks, 943);
        // The vertical extent of the horizontal drum is its diameter (1999).
        public static void hdruCalculations2(DrawingItem shp, List<DrawingItem> allItems) => EquipCalc.VesselCalculations2(shp, allItems, "hdru", 1999);
        public static void hdruCalculations3(DrawingItem item) => EquipCalc.VesselCalculations3(item);
        public static void hdruApplyUnitChange(DrawingItem item) => EquipCalc.VesselApplyUnitChange(item, NozzleBlocks);
        public static void CheckHdruErrors(DrawingItem item) => EquipCalc.CheckVesselErrors(item, "hdru");
        public static void ApplyHdruState(DrawingItem item) => EquipCalc.ApplyShapeState(item);

        public void hdruRefreshFromData(DrawingItem item) => RefreshFromData(item, nameof(hdruRefreshFromData));

        /// <summary>A vessel is listed in the equipment workbook.</summary>
        protected override void RefreshWorkbook() => EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

        /// <summary>A vessel marks only whether its operating pressure was entered.</summary>
        public override void SavePressuresStatus(DrawingItem item) =>
            item.Data[1107] = EquipCalc.IsEmpty(item.Data[1108]) ? "<empty>" : "OPER_ENTERED";
    }
}
