/*
 * Plans, executes and verifies automated moves of single flowsheet shapes or groups of them, and
 * sizes and zooms the flowsheet workspace for automated placement. A move goes through three
 * steps: a Prepare method checks the request against a pipe snapshot and returns a plan, an
 * Execute method applies that plan through the existing native move paths, and VerifyAiShapeMove
 * compares the result with the plan. Workspace preparation works in a similar way.
 * GetAiWorkspaceInfo issues a state ID tied to a signature of the canvas and view, and
 * PrepareAiWorkspace refuses to act once that signature has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Color = System.Windows.Media.Color;
using CornerRadius = System.Windows.CornerRadius;
using Ellipse = System.Windows.Shapes.Ellipse;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;    
using Size = System.Windows.Size;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf.SharpDX;
using Fluent;
using OBLELIX.Models;
using OBLELIX.Helpers;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Checks every precondition for moving one shape and returns a plan; it changes nothing on
        /// the canvas. For a group move, movingIds holds the other members, so their current
        /// positions do not count as overlaps.
        /// </summary>
        internal PesMovePlan PrepareAiShapeMove(PesPipeSnapshot snapshot,string id,double x,double y,HashSet<string>? movingIds=null)
        {
            Dispatcher.VerifyAccess(); CheckAiPipeSnapshot(snapshot);
            // A single move is refused while any interactive mode or grouped selection is active,
            // because those keep their own state about the grids.
            if(isConnecting||isPaletteClickMode||_isReconnecting||IsConnectorRouteEditMode()||isPastePreviewing||isGroupMoving||groupedGrids.Count>0||groupedConnectors.Count>0||groupedAnnotations.Count>0||groupedLabels.Count>0||groupedDataGrids.Count>0)throw new PesPipeRejectedException("Finish pending operations and clear grouped selection before moving one shape.","connection_rejected");
            if(System.Windows.Input.Keyboard.Modifiers!=System.Windows.Input.ModifierKeys.None)throw new PesPipeRejectedException("Release modifier keys before move.","connection_rejected");
            // The snapshot's port keys pair an item ID with a port name. Any one port of the item
            // is enough to locate its grid.
            var key=snapshot.Ports.Keys.FirstOrDefault(k=>k.Item1==id);if(key.Item1==null)throw new PesPipeRejectedException("Unknown movable item; request fresh pipe state.","connection_rejected");
            var source=ResolveAiPipePort(snapshot,id,key.Item2);if(!SupportedAiPipeShape(source.Item))throw new PesPipeRejectedException("OPC/anchors/pipes cannot use move_shape.","connection_rejected");
            // Every pipe on the active sheet that refers to this shape at either end must resolve
            // and pass the check before the move, so that a failed check afterwards can be put
            // down to the move itself.
            foreach(var p in AllItems.Where(p=>IsAiPipeConnector(p)&&p.SheetId==_activeFlowSheetId&&(PipeData(p,391)==PipeData(source.Item,2)||PipeData(p,392)==PipeData(source.Item,2))).ToArray()){if(FindAiPipeEndpoint(snapshot,p,true)==null||FindAiPipeEndpoint(snapshot,p,false)==null||!VerifyAiMovedPipe(snapshot,p))throw new PesPipeRejectedException($"Cannot move '{PipeData(source.Item,2)}': pipe '{PipeData(p,2)}' has an invalid endpoint or route. Check the existing connection before moving.","connection_not_verified");}
            // Only shapes with identity render and layout transforms and orientation data "HRT"
            // pass this check.
            if(!source.Grid.RenderTransform.Value.IsIdentity||!source.Grid.LayoutTransform.Value.IsIdentity||PipeData(source.Item,106)!="HRT")throw new PesPipeRejectedException("Rotated/flipped equipment is not supported by move_shape yet.","connection_rejected");
            var before=GetBounds(source.Grid);if(!double.IsFinite(x)||!double.IsFinite(y)||x<0||y<0||!double.IsFinite(gridSize)||gridSize<=0)throw new PesPipeRejectedException("Invalid move coordinates/snap.","connection_rejected");
            // Snaps the requested top-left to the grid with Math.Round. With gridSize 20, x=133
            // and y=47 give 6.65→7 and 2.35→2, so the target is (140,40). The shape keeps its
            // size.
            var target=new Rect(Math.Round(x/gridSize)*gridSize,Math.Round(y/gridSize)*gridSize,before.Width,before.Height);
            // The canvas is shrunk by 40 on each side. Both the current and the target footprint
            // must lie inside this area, and if the canvas is smaller than 80 in either dimension
            // the area is empty and the move is refused.
            var area=new Rect(0,0,FlowSheet.Width,FlowSheet.Height);area.Inflate(-40,-40);if(area.IsEmpty||!area.Contains(before)||!area.Contains(target))throw new PesPipeRejectedException("Both complete footprints must be inside the canvas with a 40 DIP margin. Expand the workspace first.","connection_rejected");
            // Connector grids are skipped here. Pipes are checked through the endpoint
            // verification instead.
            if(FlowSheet.Children.OfType<Grid>().Any(g=>!ReferenceEquals(g,source.Grid)&&(movingIds==null||!(g.Tag is DrawingItem t&&movingIds.Contains(t.Id)))&&(g.Tag is not DrawingItem ti||!IsConnectorItem(ti))&&target.IntersectsWith(GetBounds(g))))throw new PesPipeRejectedException("Move target overlaps equipment. Query get_routing_obstacles and select another position.","connection_rejected");
            // Snapping can pull a small request back to the current position. For example, a 9 DIP
            // request on a 20 grid rounds to 0 or 20, and any result under 8 is refused.
            var delta=target.TopLeft-before.TopLeft;if(delta.Length<8)throw new PesPipeRejectedException("Move must be at least 8 DIPs after snapping.","connection_rejected");
            // Data slot 114 holds "offX,offY". It is parsed here so that execution can turn the
            // snapped top-left back into the position the native move expects.
            var o=PipeData(source.Item,114).Split(',');if(o.Length!=2||!double.TryParse(o[0],out var offX)||!double.TryParse(o[1],out var offY)||!double.IsFinite(offX)||!double.IsFinite(offY))throw new PesPipeRejectedException("Invalid shape position offset.","connection_rejected");
            // The topology captured here is the baseline that VerifyAiShapeMove compares against.
            return new(snapshot,source.Item,key.Item2,before,target,AiTopology());
        }
        /// <summary>
        /// Builds one plan per ID by applying the same displacement to each shape's current bounds.
        /// All plans are returned, or an exception is thrown if any check fails.
        /// </summary>
        internal PesMovePlan[] PrepareAiShapeGroupMove(PesPipeSnapshot snapshot,string[] ids,double dx,double dy)
        {
            CheckAiPipeSnapshot(snapshot);if(ids.Length<2||ids.Length>100||ids.Any(string.IsNullOrWhiteSpace)||ids.Distinct(StringComparer.Ordinal).Count()!=ids.Length)throw new PesPipeRejectedException("Group requires 2..100 unique item IDs.","connection_rejected");
            if(!double.IsFinite(dx)||!double.IsFinite(dy))throw new PesPipeRejectedException("Invalid group displacement.","connection_rejected");
            var set=ids.ToHashSet(StringComparer.Ordinal);var plans=new List<PesMovePlan>();
            // Passing the whole ID set lets members move through each other's current positions.
            // Overlaps between their targets are checked separately below.
            foreach(var id in ids){var key=snapshot.Ports.Keys.FirstOrDefault(k=>k.Item1==id);if(key.Item1==null)throw new PesPipeRejectedException("Unknown group item.","connection_rejected");var port=ResolveAiPipePort(snapshot,id,key.Item2);var before=GetBounds(port.Grid);plans.Add(PrepareAiShapeMove(snapshot,id,before.X+dx,before.Y+dy,set));}
            var delta=plans[0].Target.TopLeft-plans[0].Before.TopLeft;
            // Each shape snaps on its own, so off-grid shapes can round in different directions.
            // Any deviation from the first plan's delta of more than 0.01 DIP would distort the
            // layout, so the request is refused.
            if(plans.Any(p=>(p.Target.TopLeft-p.Before.TopLeft-delta).Length>0.01))throw new PesPipeRejectedException("Snap would change relative spacing; align shapes to the grid first.","connection_rejected");
            // This is a pairwise check over the snapped targets, O(n²) for up to 100 items.
            for(int i=0;i<plans.Count;i++)for(int j=i+1;j<plans.Count;j++)if(plans[i].Target.IntersectsWith(plans[j].Target))throw new PesPipeRejectedException("Group targets overlap each other.","connection_rejected");
            return plans.ToArray();
        }
        internal bool ExecuteAiNativeShapeMove(PesMovePlan plan)
        {
            // The snapshot is checked again because the canvas may have changed since the plan was
            // made.
            Dispatcher.VerifyAccess();CheckAiPipeSnapshot(plan.Snapshot);var port=ResolveAiPipePort(plan.Snapshot,plan.Item.Id,plan.Port);var o=PipeData(port.Item,114).Split(',');
            // Subtracts the stored offset from the target top-left to give the point passed to
            // CommitExistingShapeMove.
            var targetCenter=new Point(plan.Target.X-double.Parse(o[0]),plan.Target.Y-double.Parse(o[1]));return CommitExistingShapeMove(port.Grid,targetCenter,false);
        }
        /// <summary>
        /// Reuses the interactive group-move path. It fills groupedGrids in plan order so that
        /// index i matches plans[i], places each grid at its target, and commits.
        /// </summary>
        internal bool ExecuteAiNativeGroupMove(PesMovePlan[] plans)
        {
            Dispatcher.VerifyAccess();CheckAiPipeSnapshot(plans[0].Snapshot);
            groupedGrids=plans.Select(p=>ResolveAiPipePort(p.Snapshot,p.Item.Id,p.Port).Grid).ToList();var started=false;
            // isGroupMoving is cleared before the commit, so a failure inside CommitGroupMove does
            // not trigger the restore in the catch block.
            try{StartGroupMove(new Point(0,0),false);started=true;for(int i=0;i<plans.Length;i++){Canvas.SetLeft(groupedGrids[i],plans[i].Target.X);Canvas.SetTop(groupedGrids[i],plans[i].Target.Y);}isGroupMoving=false;return CommitGroupMove(false);}
            catch{if(!started||isGroupMoving)RestoreGroupBackup();throw;}
            finally{isGroupMoving=false;CancelGroupSelection();RebindCurrentMoveEndpoints();FlowSheet.UpdateLayout();}
        }
        internal Rect ResolveAiGroupMoveBounds(PesMovePlan plan)=>GetBounds(ResolveAiPipePort(plan.Snapshot,plan.Item.Id,plan.Port).Grid);
        /// <summary>
        /// A pipe passes only if exactly one snapshot port matches each of its endpoints and
        /// InspectAiPipe accepts the route between them. No match, or more than one match, fails.
        /// </summary>
        bool VerifyAiMovedPipe(PesPipeSnapshot snapshot,DrawingItem pipe)
        {var s=snapshot.Ports.Keys.Where(k=>PipeEndpointMatches(pipe.StartConnector,snapshot.Ports[k],k.Item2)).ToArray();var e=snapshot.Ports.Keys.Where(k=>PipeEndpointMatches(pipe.EndConnector,snapshot.Ports[k],k.Item2)).ToArray();return s.Length==1&&e.Length==1&&InspectAiPipe(pipe,ResolveAiPipePort(snapshot,s[0].Item1,s[0].Item2),ResolveAiPipePort(snapshot,e[0].Item1,e[0].Item2),null).Item1;}
        /// <summary>
        /// Builds the status report after a move. The move counts as done only if the topology is
        /// unchanged, all attached pipes verify, the shape moved more than 0.5 DIP, and it landed
        /// within max(1, gridSize) of the target.
        /// </summary>
        internal object VerifyAiShapeMove(PesMovePlan plan)
        {
            // IsEnabled is false while a modal reroute warning is shown, so verification cannot
            // finish until the user closes it.
            CheckAiPipeSnapshot(plan.Snapshot);if(!IsEnabled)throw new PesPipeRejectedException("A modal reroute warning is open; user intervention required.","connection_rejected");
            // The topology must match the plan's exactly: same count, and every key present with
            // an equal value.
            var port=ResolveAiPipePort(plan.Snapshot,plan.Item.Id,plan.Port);var rect=GetBounds(port.Grid);var now=AiTopology();bool same=now.Count==plan.Topology.Count&&plan.Topology.All(k=>now.TryGetValue(k.Key,out var v)&&v==k.Value);
            var pipes=AllItems.Where(i=>IsAiPipeConnector(i)&&i.SheetId==_activeFlowSheetId&&(PipeData(i,391)==PipeData(plan.Item,2)||PipeData(i,392)==PipeData(plan.Item,2))).ToArray();bool network=same&&pipes.All(i=>VerifyAiMovedPipe(plan.Snapshot,i));var moved=(rect.TopLeft-plan.Before.TopLeft).Length>0.5;var exact=(rect.TopLeft-plan.Target.TopLeft).Length<=Math.Max(1,gridSize);
            return new{status=network&&moved&&exact?"moved":"move_not_verified",queried=port.Item.Id,before=AiRectData(plan.Before),target=AiRectData(plan.Target),actual=AiRectData(rect),existing_connections_verified=network,movedPipes=pipes.Select(i=>i.Id).ToArray(),message=network&&moved&&exact?"Native move completed; topology, endpoint identities and rendered pipes verified. Read fresh ports before connecting.":"Do not repeat blindly. Inspect obstacles/actual bounds. A native reroute failure may restore the original position."};
        }
        /// <summary>
        /// Builds a string that changes whenever the sheet, canvas size, zoom, viewport size or
        /// scroll offset, or any item grid's ID or bounds change. The "R" format and invariant
        /// culture make the same state always produce the same text.
        /// </summary>
        string AiWorkspaceSignature()
        {
            var sb=new StringBuilder();sb.Append(_activeFlowSheetId).Append('|');
            foreach(var n in new[]{FlowSheet.Width,FlowSheet.Height,currentZoom,MainScrollViewer.ViewportWidth,MainScrollViewer.ViewportHeight,MainScrollViewer.HorizontalOffset,MainScrollViewer.VerticalOffset})sb.Append(n.ToString("R",CultureInfo.InvariantCulture)).Append('|');
            foreach(var g in FlowSheet.Children.OfType<Grid>().Where(g=>g.Tag is DrawingItem)){var item=(DrawingItem)g.Tag;var r=GetBounds(g);sb.Append(item.Id).Append(':').Append(r.ToString(CultureInfo.InvariantCulture)).Append('|');}
            return sb.ToString();
        }
        internal object GetAiWorkspaceInfo()
        {
            // A new random state ID is issued only when the signature differs from the last one
            // stored, or when no ID has been issued yet. Repeated reads of an unchanged workspace
            // return the same ID.
            Dispatcher.VerifyAccess();var sig=AiWorkspaceSignature();if(sig!=_aiWorkspaceSignature||_aiWorkspaceId.Length==0){_aiWorkspaceSignature=sig;_aiWorkspaceId=Guid.NewGuid().ToString("N");}
            return new{stateId=_aiWorkspaceId,flowsheet=_activeFlowSheetId,zoom=AiNumber(currentZoom),viewport=new{width=AiNumber(MainScrollViewer.ViewportWidth),height=AiNumber(MainScrollViewer.ViewportHeight)},limits=new{maximumCanvasDimension=AiWorkspaceMaxDimension,minimumZoom=AiWorkspaceMinZoom,maximumShapes=100,routingGrid=20,expandOnly=true},guidance="Before first placement, plan ALL requested equipment, boundaries/branches and pipe corridors using catalog footprints and occupied bounds. Ensure the canvas contains the full planned layout. Use prepare_flowsheet_workspace when expansion or view adjustment is needed. Canvas size is a project-wide setting. The tool expands but never shrinks it, then fits the requested view. Leave >=40 DIPs at canvas edges. Native shape placement and pipe connection do not require visibility or zoom; requested positions must be inside the canvas/routing grid. View fitting is for inspection only. occupied excludes pipes; query local routing obstacles for additions to an existing network."};
        }

        /// <summary>
        /// Grows the canvas if needed, sets the zoom and scrolls to centre the requested view. It
        /// returns a status object, except for inactive AI mode or a change in item IDs, which
        /// throw.
        /// </summary>
        internal object PrepareAiWorkspace(string stateId, double width, double height, Rect view)
        {
            object Reject(string status,string message) => new{status,applied=false,message};
            Dispatcher.VerifyAccess();
            if(!_isAiMode||!IsEnabled)throw new InvalidOperationException("No AI/PES operation is active.");
            // Both the caller's ID and a fresh signature must match, so any edit, scroll or zoom
            // since GetAiWorkspaceInfo makes the request stale.
            if(stateId!=_aiWorkspaceId||AiWorkspaceSignature()!=_aiWorkspaceSignature)return Reject("workspace_stale","Workspace changed. Read the updated placement state and plan again.");
            if(isPaletteClickMode||isConnecting||_isReconnecting||IsConnectorRouteEditMode())return Reject("workspace_rejected","Finish the pending placement/connection/route edit first.");

            ActivateFlowSheetContext(_activeFlowSheetId,true,true);MainScrollViewer.UpdateLayout();
            var oldW=FlowSheet.Width;var oldH=FlowSheet.Height;
            // Requested dimensions must be finite and lie between the current size and
            // AiWorkspaceMaxDimension, so the canvas can only grow.
            if(!double.IsFinite(width)||!double.IsFinite(height)||width<oldW||height<oldH||width>AiWorkspaceMaxDimension||height>AiWorkspaceMaxDimension)return Reject("workspace_rejected","Use current or larger canvas dimensions, up to 20000 DIPs. Shrinking is not supported.");
            // Rounds up to the 20 DIP routing grid, for example 1234 becomes 1240.
            width=Math.Ceiling(width/20)*20;height=Math.Ceiling(height/20)*20;
            if(view.Width<100||view.Height<100||!double.IsFinite(view.X)||!double.IsFinite(view.Y)||!double.IsFinite(view.Width)||!double.IsFinite(view.Height)||!new Rect(0,0,width,height).Contains(view))return Reject("workspace_rejected","The planned view must be finite and inside the proposed canvas; minimum size is 100x100 DIPs.");
            // Keeps a 32 DIP margin on each side of the viewport when fitting the view.
            double availableW=MainScrollViewer.ViewportWidth-64;double availableH=MainScrollViewer.ViewportHeight-64;
            if(availableW<=0||availableH<=0)return Reject("workspace_rejected","Flowsheet viewport is not available. Activate the Flowsheet first.");
            // Fits the view without zooming above 1. For example, an available area of 1000x700
            // and a 2000x1000 view give min(1, 0.5, 0.7) = 0.5.
            var requestedZoom=Math.Min(1.0,Math.Min(availableW/view.Width,availableH/view.Height));
            // Reports the largest view that would still fit at the minimum zoom, without changing
            // anything.
            if(requestedZoom<Math.Max(MinZoom,AiWorkspaceMinZoom))return new{status="workspace_view_too_large",applied=false,minimumVisibleWidth=AiNumber(availableW/Math.Max(MinZoom,AiWorkspaceMinZoom)),minimumVisibleHeight=AiNumber(availableH/Math.Max(MinZoom,AiWorkspaceMinZoom)),message="Split the planned layout into smaller visible work regions. No size or zoom was changed."};

            bool sizeChanged=width!=oldW||height!=oldH;
            // Item IDs are sorted and saved before the size refresh so that the check after it can
            // confirm no shape or connection was added or removed.
            var items=AllItems.Select(i=>i.Id).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
            if(sizeChanged){
                // Canvas size is saved in project settings slots 104 and 105, formatted in the
                // current culture, and the project is marked dirty.
                AppSettings.GlobalProjectData.UserSetItem.Data[104]=width.ToString(CultureInfo.CurrentCulture);AppSettings.GlobalProjectData.UserSetItem.Data[105]=height.ToString(CultureInfo.CurrentCulture);WinHelper.MarkDirty("AI Flowsheet workspace expanded");
                ApplyCanvasSettings();DrawOuterBorderLine();RefreshFlowSheet(false);
            }
            currentZoom=Math.Min(MaxZoom,requestedZoom);
            ApplyZoom(fromMouseWheel:false);
            OverallSheet.UpdateLayout();MainScrollViewer.UpdateLayout();
            // Scrolls so that the view centre sits mid-viewport, clamped at 0. With view X=0,
            // width 2000, zoom 0.5 and viewport width 1064, 500−532 gives −32, which clamps to 0.
            MainScrollViewer.ScrollToHorizontalOffset(Math.Max(0,(view.X+view.Width/2)*currentZoom-MainScrollViewer.ViewportWidth/2));
            MainScrollViewer.ScrollToVerticalOffset(Math.Max(0,(view.Y+view.Height/2)*currentZoom-MainScrollViewer.ViewportHeight/2));
            MainScrollViewer.UpdateLayout();FlowSheet.UpdateLayout();

            if(!items.SequenceEqual(AllItems.Select(i=>i.Id).OrderBy(x=>x,StringComparer.Ordinal)))throw new InvalidOperationException("Shape or connection IDs changed after the workspace was updated. Check the current document.");
            // The requested view, shrunk by 20 on each side, must lie inside the visible placement
            // area. Otherwise the change stays in place but the status asks for replanning.
            var placement=AiVisiblePlacementArea();var visible=view;visible.Inflate(-20,-20);var complete=placement.Contains(visible);
            return new{status=complete?"workspace_prepared":"workspace_view_incomplete",applied=true,changed=sizeChanged,request=AiRectData(view),actual_visible=AiRectData(placement),final_zoom=AiNumber(currentZoom),message=complete?"Workspace prepared using PES size/refresh/zoom paths. Use fresh placement state; previous pipe/obstacle IDs are invalid. Get fresh ports before connecting.":"Size/zoom were applied but the requested view is not fully visible. Do not place yet; replan using actual_visible."};
        }
    }
}
