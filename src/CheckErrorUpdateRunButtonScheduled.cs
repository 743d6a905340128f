using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Error check after an edit, deferred to Background priority: items asked for while a check
    /// is pending join it, so a burst of edits runs the check and the run-button update once.
    /// </summary>
    internal static class ScheduledErrorCheck
    {
        private static readonly List<DrawingItem> Pending = [];
        private static List<DrawingItem> _allItems;
        private static DispatcherOperation _operation;

        public static void Schedule(List<DrawingItem> allItems, IEnumerable<DrawingItem> items)
        {
            if (allItems == null || items == null)
                return;

            // A different item list (another project) first runs what was queued for the old one.
            if (_allItems != null && !ReferenceEquals(_allItems, allItems))
                Run();

            _allItems = allItems;
            foreach (var item in items)
                if (item != null && !Pending.Contains(item))
                    Pending.Add(item);

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Run();
                return;
            }
            _operation ??= dispatcher.BeginInvoke(new Action(Run), DispatcherPriority.Background);
        }

        private static void Run()
        {
            _operation?.Abort();
            _operation = null;
            var allItems = _allItems;
            var items = Pending.ToList();
            Pending.Clear();
            _allItems = null;
            if (allItems == null || items.Count == 0)
                return;

            new LineCalculation().CheckAllErrorsAndRefreshOpenWindowsLocal(allItems, items);
            LineCalculation.UpdateRunButtonEnabledStatus(allItems);
        }
    }

    public partial class PipeWorkbookView
    {
        private void CheckErrorUpdateRunButtonScheduled(DrawingItem item) =>
            ScheduledErrorCheck.Schedule(AllItems, [item]);
    }

    public partial class Win3DRender
    {
        private void CheckErrorUpdateRunButtonScheduled(DrawingItem item) =>
            ScheduledErrorCheck.Schedule(AllItems, [item]);

        private void CheckErrorUpdateRunButtonScheduled(List<DrawingItem> items) =>
            ScheduledErrorCheck.Schedule(AllItems, items);
    }
}
