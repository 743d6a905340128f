using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace OBLELIX.Helpers
    {
    /// <summary>
    /// <see cref="ComboBox"/> that exposes no automation peer of its own.
    /// </summary>
    public sealed class WorkbookComboBox : ComboBox
        {
        /// <summary>
        /// Returning null keeps this combo out of the UI Automation tree.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
            {
            return null;
            }
        }
    }
