using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;

namespace OBLELIX.Helpers
    {
    /// <summary>
    /// Root workbook peer that behaves like a stable pane container for UI Automation.
    /// </summary>
    public sealed class WorkbookRootAutomationPeer : FrameworkElementAutomationPeer
        {
        public WorkbookRootAutomationPeer(FrameworkElement owner)
            : base(owner)
            {
            }

        protected override List<AutomationPeer> GetChildrenCore()
            {
            // Returning an empty list avoids exposing raw visual-tree neighbors as pseudo-children.
            return new List<AutomationPeer>();
            }

        /// <summary>
        /// A fixed class name gives UI Automation clients an identifier that does not depend on the
        /// owner's runtime type.
        /// </summary>
        protected override string GetClassNameCore()
            {
            return "WorkbookView";
            }

        /// <summary>
        /// Reporting Pane lets automation tools treat the workbook as a container.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore()
            {
            return AutomationControlType.Pane;
            }
        }
    }
