using OBLELIX.Helpers;
using OBLELIX.Models;
using System.Windows;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// The 3D view's pipe rendering option: while Pause Pipe Rendering is on, 3D pipes are not
        /// rebuilt as the flowsheet changes (user settings slot 252, read by
        /// Win3DRender.IsPipeUpdatePaused). The user is asked whether to switch it.
        /// </summary>
        public void OpenPipeRenderingOption(Window owner)
        {
            bool paused = Win3DRender.IsPipeUpdatePaused;
            if (System.Windows.MessageBox.Show(owner,
                    $"Pause Pipe Rendering is currently {(paused ? "ON" : "OFF")}.\n\nDo you want to turn it {(paused ? "OFF" : "ON")}?",
                    "Pipe Rendering Option", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _isPipeRenderingPausedOption = !paused;
            string reason = _isPipeRenderingPausedOption ? "Pause Pipe Rendering Enabled" : "Pause Pipe Rendering Disabled";
            if (owner is Win3DRender view)
            {
                view.SetPipeUpdatePaused(_isPipeRenderingPausedOption, reason);
                return;
            }
            var settings = AppSettings.GlobalProjectData.UserSetItem?.Data;
            if (settings == null || settings.Count <= 252)
                return;
            settings[252] = _isPipeRenderingPausedOption ? "true" : "false";
            WinHelper.MarkDirty(reason);
        }
    }
}
