/*
 * Sets up the prnn work grids: each of the four Initial methods binds one grid to its own view
 * model through a shared helper, passing the full item list and the "prnn" tag, and the W1 row
 * builder fills its view model with a fixed set of data rows.
 */
using OBLELIX.Helpers;

namespace OBLELIX
{
    public partial class PipeWorkbookView
    {
        private void PrnnGridW1Initial()
        {
            WorkbookGridSupport.Initialize(WorkPrnnGridW1, prnnW1VM, AllItems, "prnn");
        }
        private void PrnnGridW2Initial()
        {
            WorkbookGridSupport.Initialize(WorkPrnnGridW2, prnnW2VM, AllItems, "prnn");
        }
        private void PrnnGridW3Initial()
        {
            WorkbookGridSupport.Initialize(WorkPrnnGridW3, prnnW3VM, AllItems, "prnn");
        }
        private void PrnnGridR1Initial()
        {
            WorkbookGridSupport.Initialize(WorkPrnnGridR1, prnnR1VM, AllItems, "prnn");
        }
        private void PrnnGridW1AddRows()
        {
            // Clearing first lets this run again without duplicating rows; rows appear in the grid
            // in call order, not sorted by index.
            prnnW1VM.Rows.Clear();
            prnnW1VM.AddRow("prnn", 2, AllItems);
            prnnW1VM.AddRow("prnn", 4, AllItems);
            prnnW1VM.AddRow("prnn", 3, AllItems);
            prnnW1VM.AddRow("prnn", 7, AllItems);
            prnnW1VM.AddRow("prnn", 20, AllItems);
            prnnW1VM.AddRow("prnn", 21, AllItems);
            prnnW1VM.AddRow("prnn", 22, AllItems);
            prnnW1VM.AddRow("prnn", 24, AllItems);
            prnnW1VM.AddRow("prnn", 36, AllItems);
            prnnW1VM.AddRow("prnn", 38, AllItems);
        }
    }
}
