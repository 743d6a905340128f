using System;
using System.Collections.Generic;
using System.Windows;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Newtonian pipe (prli), the sibling of the non-Newtonian pipe window. It edits the line's
    /// stream data in display units (temperature 7, length 13, liquid 20..24, vapour 35..40);
    /// LineCalculation.prliCalculations1 takes them into base units and the line run computes
    /// the pressures. Its status codes are in 212, its state in 424.
    /// </summary>
    public partial class prliWindow : EquipItemWindow
    {
        private List<Field> fields;

        public prliWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            InitItemWindow(item, AllItems);
        }

        protected override int StatusIndex => 212;

        protected override IReadOnlyList<Field> Fields => fields ??= new List<Field>
        {
            new("Stream", 3, FieldKind.Text), new("Service", 4, FieldKind.Text),
            new("Note", 211, FieldKind.Text), new("Memo", 214, FieldKind.Text),
            new("Piping Class", 10, FieldKind.Text, -1, null, true),
            new("Nominal Size", 11, FieldKind.Text, -1, null, true),
            new("Temperature", 7, FieldKind.Number, 1001),
            new("Estimate Line Length", 316, FieldKind.Number, -1, new[] { "true", "false" }),
            new("Line Length", 13, FieldKind.Number, 1005),
            new("Liquid Flow Rate", 20, FieldKind.Number, 1004),
            new("Liquid Flow Design Margin", 21, FieldKind.Number),
            new("Liquid Density", 22, FieldKind.Number, 1006),
            new("Liquid Viscosity", 23, FieldKind.Number, 1012),
            new("Surface Tension", 24, FieldKind.Number, 1013),
            new("Vapour Flow Rate", 35, FieldKind.Number, 1004),
            new("Vapour Flow Design Margin", 36, FieldKind.Number),
            new("Vapour Density", 37, FieldKind.Number, 1006),
            new("Molecular Weight", 38, FieldKind.Number),
            new("Compressibility", 39, FieldKind.Number),
            new("Vapour Viscosity", 40, FieldKind.Number, 1012),
            new("Phase", 5, FieldKind.Text, -1, null, true),
            new("Inlet Pressure", 8, FieldKind.Number, 1003, null, true),
            new("Outlet Pressure", 9, FieldKind.Number, 1003, null, true),
            new("Liquid Design Flow", 25, FieldKind.Number, 1004, null, true),
            new("Vapour Design Flow", 41, FieldKind.Number, 1004, null, true),
        };

        protected override void Calculate1(DrawingItem item) => new LineCalculation().prliCalculations1(item);

        protected override void Render3D(DrawingItem item)
        {
            if (item.Data[1].StartsWith("prli"))
                Connector3DRenderer.RenderPipeFromSavedPathOnly(View, AllItems, item, true, false);
        }

        /// <summary>An edit recalculates the line's base values and rechecks the errors of its run, as the pipe workbook does.</summary>
        protected override void OnFieldCommitted(Field f)
        {
            if (f.Kind != FieldKind.Text)
            {
                Calculate1(currentItem);
                new LineCalculation().CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            }
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            (Application.Current.MainWindow as MainWindow)?.RefreshDataGrid(currentItem.Data[2], true, true);
            RefreshView(currentItem);
        }

        /// <summary>
        /// N101 while the line waits for its ends (391/392 empty, an anchor, or an incomplete
        /// master); E101 no nominal size; E102 a liquid flow without density; E103 a vapour flow
        /// without density or molecular weight; E104 no flow at all; E105 no length unless it is
        /// estimated; E106 no inside diameter. R101 when nothing applies.
        /// </summary>
        public static void CheckPrliErrors(DrawingItem item)
        {
            if (item == null) return;
            string Get(int index) => index >= item.Data.Count ? "" : item.Data[index]?.Trim() ?? "";
            bool Empty(int index) => EquipCalc.IsEmpty(Get(index)) || Get(index) == "-";
            bool Anchor(int index) => !Empty(index) && Get(index).StartsWith("ANC-", StringComparison.OrdinalIgnoreCase);
            while (item.Data.Count <= 212) item.Data.Add("");
            var codes = new List<string>();
            if (Empty(391) || Empty(392) || Anchor(391) || Anchor(392) || OffPageConnectionCore.IsIncompleteMasterPipe(item))
                codes.Add("prliN101");
            if (Empty(11)) codes.Add("prliE101");
            if (!Empty(20) && Empty(22)) codes.Add("prliE102");
            // The run writes "-" into a density it has none for, so "-" counts as blank, as for E106.
            if (!Empty(35) && (Empty(37) || Get(37) == "-") && Empty(38)) codes.Add("prliE103");
            if (Empty(20) && Empty(35)) codes.Add("prliE104");
            if (!string.Equals(Get(316), "true", StringComparison.OrdinalIgnoreCase) && Empty(13)) codes.Add("prliE105");
            if (Empty(17) || Get(17) == "-") codes.Add("prliE106");
            if (codes.Count == 0) codes.Add("prliR101");
            item.Data[212] = string.Join(",", codes);
            ApplyPrliState(item);
        }

        /// <summary>Field 4 of the first code's message is the pipe's state (424); the pipe and its paired end are recoloured.</summary>
        public static void ApplyPrliState(DrawingItem item)
        {
            if (item == null) return;
            string[] codes = item.Data[212].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (codes.Length == 0) return;
            if (AppSettings.ErrorMessages.TryGetValue(codes[0], out var message))
            {
                var parts = message.Split(',');
                if (parts.Length >= 4) item.Data[424] = parts[3].Trim();
            }
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.ChangePipeColor(item.Data[2]);
                DrawingItem psed = OffPageConnectionCore.GetPsedForMaster(mw.AllItems, item);
                if (psed != null) mw.ChangePipeColor(psed.Data[2]);
            }
        }

        public void prliRefreshFromData(DrawingItem item) => RefreshFromData(item, nameof(prliRefreshFromData));
    }
}
