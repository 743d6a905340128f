using System.Collections.Generic;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Refreshes the pressure tables of the given items after a calculation; items that carry
        /// no pressure table are passed over.
        /// </summary>
        public void RefreshPressureDataGridsForItems(List<DrawingItem> items)
        {
            foreach (DrawingItem item in items)
            {
                if (IsPressureTableTarget(item))
                    RefreshPressureDataGrid(item.Data[2]);
            }
        }

        /// <summary>
        /// Refreshes the pressure tables of every item on the flowsheet after a run.
        /// </summary>
        public void RefreshAllPressureDataGrids()
        {
            RefreshPressureDataGridsForItems(AllItems);
        }
    }
}
