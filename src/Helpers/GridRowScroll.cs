/*
 * Turns mouse-wheel input on an owner element into vertical scrolling of a ScrollViewer that lands
 * on whole rows, while Shift+wheel scrolls horizontally by a fixed pixel amount. Wheel deltas
 * build up until a full 120-unit notch; each notch moves by WheelDistance, and the result goes
 * through Snap against the viewer's scrollable height. A pending target lets several notches add
 * up before the viewer reports the move, and any scroll or layout change clears it. ExtentHeight
 * pads the extent so the last row can scroll fully into view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OBLELIX.Helpers
{
    // Keeps a grid's vertical scroll offset aligned to whole rows.
    internal sealed class GridRowScroll:IDisposable
    {
        readonly UIElement _owner;
        readonly ScrollViewer _viewer;
        readonly Func<double> _rowHeight;
        readonly Action _updateExtent;
        /// <summary>
        /// Partial wheel delta carried between events; it keeps the sign of the delta that produced
        /// it.
        /// </summary>
        int _wheelRemainder;
        /// <summary>
        /// Offset most recently requested; null means start from the viewer's actual offset.
        /// </summary>
        double? _wheelTarget;
        bool _disposed;

        public GridRowScroll(UIElement owner,ScrollViewer viewer,Func<double> rowHeight,Action updateExtent)
        {
            _owner=owner;
            _viewer=viewer;
            _rowHeight=rowHeight;
            _updateExtent=updateExtent;
            _owner.PreviewMouseWheel+=MouseWheel;
            _viewer.ScrollChanged+=ScrollChanged;
        }

        static double ValidRowHeight(double height)
        {
            // The fallback of 20 keeps the divisions below away from zero, NaN and infinity.
            return double.IsFinite(height)&&height>0 ? height : 20;
        }

        internal static double MaximumOffset(double contentHeight,double viewportHeight,double rowHeight)
        {
            double row=ValidRowHeight(rowHeight);
            // Example: content 230, viewport 100, row 20 gives 130/20=6.5, rounded up to 7 rows,
            // so 140; the 1e-8 stops a float error just above a whole number from adding a row.
            double contentRows=Math.Max(0,Math.Ceiling((contentHeight-Math.Max(0,viewportHeight))/row-1e-8));
            return contentRows*row;
        }

        internal static double ExtentHeight(ScrollViewer viewer,double contentHeight,double rowHeight)
        {
            double viewport=viewer.ViewportHeight;
            if(!double.IsFinite(viewport)||viewport<=0||contentHeight<=viewport)
                return Math.Max(1,contentHeight);
            // Whole-row padding can make the extent exceed the content, e.g. 100+140=240.
            double exact=viewport+MaximumOffset(contentHeight,viewport,rowHeight);
            double scale=VisualTreeHelper.GetDpi(viewer).DpiScaleY;
            // Extent and viewport are rounded independently. Rounding the extent up
            // preserves the whole final row when both values end at an x.5 pixel.
            return Math.Ceiling(exact*scale-1e-8)/scale;
        }

        internal static double Snap(double offset,double maximum,double rowHeight,int direction=0)
        {
            double row=ValidRowHeight(rowHeight);
            double rows=Math.Max(0,offset)/row;
            double nearest=Math.Round(rows);
            // Offsets within 1e-7 of a row boundary count as aligned, so a direction cannot push
            // float noise onto the neighbouring row.
            if(Math.Abs(rows-nearest)<1e-7) rows=nearest;
            else rows=direction>0 ? Math.Ceiling(rows) : direction<0 ? Math.Floor(rows) : nearest;
            // Flooring keeps the snapped offset at or below the maximum.
            double maximumRows=Math.Max(0,Math.Floor((maximum+1e-6)/row));
            return Math.Clamp(rows,0,maximumRows)*row;
        }

        internal static int WheelSteps(ref int remainder,int delta)
        {
            // A reversal drops the leftover: remainder 60 then delta -120 gives 0, then -120, so
            // one step up with nothing left over.
            if(remainder!=0&&Math.Sign(remainder)!=Math.Sign(delta)) remainder=0;
            remainder+=delta;
            int steps=remainder/120;
            remainder%=120;
            return steps;
        }

        static bool IsComboEvent(object source)
        {
            for(DependencyObject node=source as DependencyObject;node!=null;
                node=node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
                if(node is ComboBox) return true;
            return false;
        }

        void MouseWheel(object sender,MouseWheelEventArgs e)
        {
            // Wheel events from inside a ComboBox are left for the combo to handle.
            if(_disposed||e.Handled||IsComboEvent(e.OriginalSource)) return;
            if((Keyboard.Modifiers&ModifierKeys.Shift)!=0)
            {
                _viewer.ScrollToHorizontalOffset(_viewer.HorizontalOffset
                    -e.Delta/120.0*Math.Max(1,SystemParameters.WheelScrollLines)*16);
                e.Handled=true;
                return;
            }
            // Partial notches are still marked handled, so inner controls do not scroll natively.
            e.Handled=true;
            int steps=WheelSteps(ref _wheelRemainder,e.Delta);
            if(steps==0) return;
            // Starting from the pending target stops rapid notches from reading a stale offset.
            double baseline=_wheelTarget ?? _viewer.VerticalOffset;
            _wheelTarget=Snap(baseline-steps*WheelDistance(_rowHeight(),_viewer.ViewportHeight),
                _viewer.ScrollableHeight,_rowHeight());
            _viewer.ScrollToVerticalOffset(_wheelTarget.Value);
        }

        void ScrollChanged(object sender,ScrollChangedEventArgs e)
        {
            if(_disposed||!ReferenceEquals(e.OriginalSource,_viewer)) return;
            bool structural=e.ViewportHeightChange!=0||e.ViewportWidthChange!=0||e.ExtentHeightChange!=0;
            if(e.ViewportHeightChange!=0||e.ViewportWidthChange!=0) _updateExtent();
            // The viewer's own response to ScrollToVerticalOffset also clears the target, so it
            // only bridges notches that arrive before the move is applied.
            if(structural||e.VerticalChange!=0) _wheelTarget=null;
        }

        public void Dispose()
        {
            if(_disposed) return;
            _disposed=true;
            _owner.PreviewMouseWheel-=MouseWheel;
            _viewer.ScrollChanged-=ScrollChanged;
        }

        internal static double WheelDistance(double rowHeight,double viewportHeight)
        {
            double row=ValidRowHeight(rowHeight);
            int lines=SystemParameters.WheelScrollLines;
            if(lines<0) // Windows -1 means one viewport; retain full rows across scaling.
            {
                double viewport=double.IsFinite(viewportHeight)&&viewportHeight>0 ? viewportHeight : row;
                // Page mode moves by the whole rows that fit: viewport 130, row 20 gives 6 rows,
                // so 120.
                return Math.Max(1,Math.Floor(viewport/row))*row;
            }
            return Math.Max(0,lines)*row;
        }
    }
}
