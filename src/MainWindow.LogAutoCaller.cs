using OBLELIX.Models;
using System;
using System.Runtime.CompilerServices;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>
        /// Writes the calling member, and the item or tag it works on, to the caller log of the
        /// developer window (F12 in developer mode) while that window is open.
        /// </summary>
        public void LogAutoCaller(object context = null, [CallerMemberName] string caller = "")
        {
            if (_shapeInfoWin == null) return;
            string target = context switch
            {
                null => "",
                DrawingItem item => item.Data != null && item.Data.Count > 2 ? item.Data[2] : "",
                _ => context.ToString()
            };
            _shapeInfoWin.AppendCallerLog($"[{DateTime.Now:HH:mm:ss.fff}] {caller}" + (string.IsNullOrEmpty(target) ? "" : $" ({target})"));
        }
    }
}
