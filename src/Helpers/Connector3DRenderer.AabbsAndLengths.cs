/*
 * Builds axis-aligned pipe routes and tidies them, then derives the collision boxes and lengths
 * that describe the finished pipe. The route helpers extend a point list toward a target and
 * rebuild the short correction legs at its end. The caller's list is replaced only when the
 * rebuilt candidate survives normalization and the U-turn checks. The box collectors and the
 * length calculation walk the same deduplicated polyline and cut each straight run back by the
 * elbow tangent length, so boxes and reported lengths match the rendered pipe. Solved paths are
 * fed back as obstacles, and candidates are tested against the case boxes with a touch tolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using SharpDX;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX.Helpers
{
    public static partial class Connector3DRenderer
    {
        #region Smart Routing Solver
        /// <summary>
        /// Extends path from its last point to target with single-coordinate legs, at most one per
        /// axis, so every appended leg is axis-aligned. The axis taken last is chosen from
        /// preferredFinalDir, or from the largest remaining distance when that direction is zero.
        /// Example with no usable direction and no incoming leg: last (0,0,0), target (5,3,0). X
        /// has the largest distance, so it goes last and the order is [Y, X]; the points added are
        /// (0,3,0), then (5,3,0).
        /// </summary>
        private static void AppendAxisAlignedToTarget(
    List<SharpDX.Vector3> path,
    SharpDX.Vector3 target,
    SharpDX.Vector3 preferredFinalDir)
        {
            // An empty path has no start point to extend from, so nothing is added.
            if (path == null || path.Count == 0)
                return;

            const float eps = 1e-6f;

            SharpDX.Vector3 last = path[path.Count - 1];
            // The direction is normalized first so that its largest absolute component picks the
            // axis of the final approach.
            SharpDX.Vector3 d = SafeNorm(preferredFinalDir);

            int preferredLastAxis;

            if (d.LengthSquared() > 1e-12f)
            {
                float ax = Math.Abs(d.X);
                float ay = Math.Abs(d.Y);
                float az = Math.Abs(d.Z);

                // Prefer vertical when directions are tied.
                if (ay >= ax && ay >= az)
                    preferredLastAxis = 1;
                else if (ax >= ay && ax >= az)
                    preferredLastAxis = 0;
                else
                    preferredLastAxis = 2;
            }
            else
            {
                // Without a usable direction, the axis with the largest remaining distance becomes
                // the final approach.
                float dx = Math.Abs(target.X - last.X);
                float dy = Math.Abs(target.Y - last.Y);
                float dz = Math.Abs(target.Z - last.Z);

                // Prefer vertical when distances are tied.
                if (dy >= dx && dy >= dz)
                    preferredLastAxis = 1;
                else if (dx >= dy && dx >= dz)
                    preferredLastAxis = 0;
                else
                    preferredLastAxis = 2;
            }

            // Stays -1 when the path has one point or its last leg does not run along a single
            // axis; then no axis is given priority for going straight on.
            int incomingAxis = -1;

            if (path.Count >= 2 &&
                TryGetSingleAxisDirection(path[path.Count - 2], path[path.Count - 1], 1e-6f, out var incomingDir))
            {
                incomingAxis = GetAxisIndexFromUnitDir(incomingDir);
            }

            int[] otherAxes;

            if (preferredLastAxis == 0)
                otherAxes = new[] { 1, 2 };
            else if (preferredLastAxis == 1)
                otherAxes = new[] { 0, 2 };
            else
                otherAxes = new[] { 0, 1 };

            var axisOrder = new List<int>();

            // Going on along the current leg's axis first saves a turn. It is not done when that
            // axis is the preferred last one, because that axis must stay at the end of the order.
            if (incomingAxis >= 0 &&
                incomingAxis != preferredLastAxis &&
                AxisNeedsMove(last, target, incomingAxis, eps))
            {
                axisOrder.Add(incomingAxis);
            }

            // Skipping the incoming axis keeps it from being added twice. Axes that are already at
            // the target's value are left out, so at most three legs are appended.
            foreach (int a in otherAxes)
            {
                if (a == incomingAxis)
                    continue;

                if (!AxisNeedsMove(last, target, a, eps))
                    continue;

                axisOrder.Add(a);
            }

            // Added last so that the final leg into target runs along the preferred axis.
            if (AxisNeedsMove(last, target, preferredLastAxis, eps))
                axisOrder.Add(preferredLastAxis);

            // Each leg copies the running point and changes one coordinate, so consecutive points
            // always differ on exactly one axis.
            foreach (int axis in axisOrder)
            {
                SharpDX.Vector3 next = last;

                if (axis == 0)
                    next.X = target.X;
                else if (axis == 1)
                    next.Y = target.Y;
                else
                    next.Z = target.Z;

                // This is a second zero-length guard on the actual move, so no duplicate points
                // are added.
                if ((next - last).LengthSquared() <= 1e-12f)
                    continue;

                path.Add(next);
                last = next;
            }
        }

        /// <summary>
        /// Takes the short legs just before the final run, collects their axes, and looks further
        /// back for the block of legs that uses only those axes. The end is then rebuilt from the
        /// block's first point: move along those axes to the pre-last point's values, then along
        /// the stopping leg's axis, then to the unchanged last point. It needs at least six points
        /// and returns false, with path left unchanged, whenever any step fails.
        /// </summary>
        private static bool TryPullEndCorrectionAxesBeforeLastRun(
    List<SharpDX.Vector3> path,
    float routeGrid)
        {
            if (path == null || path.Count < 6)
                return false;

            int lastIndex = path.Count - 1;
            int preLastIndex = path.Count - 2;

            if (!TryGetSingleAxisDirection(
                path[preLastIndex],
                path[lastIndex],
                1e-5f,
                out var finalDir))
            {
                return false;
            }

            int lastAxis = GetAxisIndexFromUnitDir(finalDir);
            if (lastAxis < 0)
                return false;

            int scanFrom = preLastIndex;

            // With routeGrid 10 a leg counts as a sliver up to 21 long. The 0.0001 floor keeps the
            // limit positive when routeGrid is zero or negative.
            float maxEndSliverLength = Math.Max(routeGrid * 2.1f, 0.0001f);

            // This list holds each axis once, in the order the backward scan first meets it, so
            // the axis nearest the end comes first.
            var correctionAxes = new List<int>();

            // Includes preLast and any shorter collinear sliver before it.
            while (scanFrom > 0)
            {
                // The scan stops at the first leg that is not axis-aligned, that runs along the
                // final axis, or that is longer than the sliver limit.
                SharpDX.Vector3 a = path[scanFrom - 1];
                SharpDX.Vector3 b = path[scanFrom];

                if (!TryGetSingleAxisDirection(a, b, 1e-5f, out var dir))
                    break;

                int axis = GetAxisIndexFromUnitDir(dir);
                if (axis < 0 || axis == lastAxis)
                    break;

                if ((b - a).Length() > maxEndSliverLength)
                    break;

                if (!correctionAxes.Contains(axis))
                    correctionAxes.Add(axis);

                scanFrom--;
            }

            // No slivers before the final run means there is nothing to pull.
            if (correctionAxes.Count == 0)
                return false;

            // If every leg back to the start was a sliver, there is no block before them to
            // rebuild from.
            if (scanFrom <= 0)
                return false;

            // scanFrom points to the last point of the winning rectangle block.
            int blockEnd = scanFrom - 1;

            // The leg that stopped the scan is path[blockEnd]→path[scanFrom]. If it is not
            // axis-aligned, the transform is abandoned.
            if (!TryGetSingleAxisDirection(path[blockEnd], path[scanFrom], 1e-5f, out var blockLastDir))
                return false;

            int blockLastAxis = GetAxisIndexFromUnitDir(blockLastDir);
            if (blockLastAxis < 0)
                return false;

            // Some long obstacle routes are not one clean rectangle, but:
            //
            //   original longVertical
            //   rectangle before it
            //
            // In that case prevAxis is the long vertical that should stay.
            // Since correctionAxes was built backwards, its last element is
            // the axis closest to the winning rectangle.
            if (correctionAxes.Contains(blockLastAxis))
                return false;

            // Walks further back while the legs still run on correction axes. This stretches the
            // block over the leg run that comes before the stopping leg.
            int blockFirstIndex = blockEnd;

            while (blockFirstIndex > 0)
            {
                if (!TryGetSingleAxisDirection(
                        path[blockFirstIndex - 1],
                        path[blockFirstIndex],
                        1e-5f,
                        out var dir))
                {
                    break;
                }

                int axis = GetAxisIndexFromUnitDir(dir);

                if (!correctionAxes.Contains(axis))
                    break;

                blockFirstIndex--;
            }

            // blockFirstIndex now points to the first point of the
            // complete original correction block.
            var rebuiltOrder = new List<int>();

            // Use order from the winning rectangle, if present.
            for (int i = blockFirstIndex; i < blockEnd; i++)
            {
                // Diagonal legs inside the block are skipped, and only the first appearance of
                // each correction axis sets its place in the order.
                if (!TryGetSingleAxisDirection(path[i], path[i + 1], 1e-5f, out var dir))
                    continue;

                int axis = GetAxisIndexFromUnitDir(dir);

                if (axis >= 0 &&
                    correctionAxes.Contains(axis) &&
                    !rebuiltOrder.Contains(axis))
                {
                    rebuiltOrder.Add(axis);
                }
            }

            // Append the remaining correction axes to prevAxis.
            // correctionAxes was built backwards, so iterate it backwards
            // to preserve the true travel order.
            for (int i = correctionAxes.Count - 1; i >= 0; i--)
            {
                int axis = correctionAxes[i];

                if (!rebuiltOrder.Contains(axis))
                    rebuiltOrder.Add(axis);
            }

            // The pre-last point is the target. The rebuilt legs take its coordinates on the
            // correction axes and on the stopping leg's axis before the final leg to the unchanged
            // last point.
            SharpDX.Vector3 last = path[lastIndex];
            SharpDX.Vector3 target = path[preLastIndex];

            var pulled = new List<SharpDX.Vector3>();

            // The rebuild starts at the block's first point, so everything before it stays as it
            // was.
            SharpDX.Vector3 outer = path[blockFirstIndex];
            pulled.Add(outer);

            // Each pull changes one coordinate of the running point, and zero-length pulls are
            // skipped so no duplicate points are added.
            foreach (int axis in rebuiltOrder)
            {
                float v = GetAxisValue(target, axis);
                SharpDX.Vector3 next = SetAxisValue(outer, axis, v);

                if ((next - outer).LengthSquared() <= 1e-12f)
                    continue;

                pulled.Add(next);
                outer = next;
            }

            // The stopping leg's axis is set last among the pulls, just before the final leg to
            // the end point.
            float finalAxisValue = GetAxisValue(target, blockLastAxis);
            SharpDX.Vector3 finalOuter = SetAxisValue(outer, blockLastAxis, finalAxisValue);

            if ((finalOuter - outer).LengthSquared() > 1e-12f)
            {
                pulled.Add(finalOuter);
                outer = finalOuter;
            }

            // Finally add the unchanged original endpoint.
            // Do not run another endpoint repair here:
            // this transform intentionally moves the last approach axis.
            if ((last - outer).LengthSquared() > 1e-12f)
                pulled.Add(last);

            // The rebuilt tail is normalized and tested for a U-turn on its own, and then again
            // once it is joined to the prefix, because the join adds a turn at
            // path[blockFirstIndex].
            pulled = NormalizeCase3Candidate(pulled);

            if (pulled.Count < 2)
                return false;

            // The U-turn test uses a clearance of routeGrid times AabbGraphExtraClearanceODFactor,
            // the same value as the later checks in this region.
            if (HasImmediateLocalUTurn(pulled, routeGrid * AabbGraphExtraClearanceODFactor))
                return false;

            // Preserve the original path before blockFirstIndex.
            // blockFirstIndex itself is the outer point of winning rectangle.
            var candidate = new List<SharpDX.Vector3>();

            // The points before blockFirstIndex are copied unchanged. pulled already starts with
            // path[blockFirstIndex], so that point is not doubled.
            for (int i = 0; i < blockFirstIndex; i++)
                candidate.Add(path[i]);

            candidate.AddRange(pulled);
            candidate = NormalizeCase3Candidate(candidate);

            if (candidate.Count < 2)
                return false;

            if (HasImmediateLocalUTurn(candidate, routeGrid * AabbGraphExtraClearanceODFactor))
                return false;

            // The caller's list is changed only here, after every check has passed.
            path.Clear();
            path.AddRange(candidate);

            return true;
        }

        /// <summary>
        /// Replays the short legs before the final run in reverse axis order, from the point where
        /// the short run begins up to the pre-last point's coordinates, and then to the last point.
        /// Example: if the short legs run X then Y before a final Z leg, the new end runs Y then X,
        /// then Z. At least two short legs are needed, and path changes only on success.
        /// </summary>
        private static bool TryReorderShortEndCorrections(
    List<SharpDX.Vector3> path,
    float routeGrid)
        {
            if (path == null || path.Count < 6)
                return false;

            int lastIndex = path.Count - 1;
            int preLastIndex = path.Count - 2;

            if (!TryGetSingleAxisDirection(
                path[preLastIndex],
                path[lastIndex],
                1e-5f,
                out var finalDir))
            {
                return false;
            }

            int lastAxis = GetAxisIndexFromUnitDir(finalDir);
            if (lastAxis < 0)
                return false;

            int scanFrom = preLastIndex;

            // Allow the preLast segment and previous sliver segments
            // to belong to the same short final P/L correction block.
            float maxEndSliverLength = Math.Max(
                routeGrid * 2.1f,
                0.0001f);

            // Built in travel order by inserting at the front. Unlike the pull transform above, an
            // axis can appear here more than once.
            List<int> axisBeforeLast = new List<int>();

            // This uses the same stop rules as the pull transform: a leg that is not axis-aligned,
            // that runs on the final axis, or that is longer than 2.1 grid units ends the scan.
            while (scanFrom > 0)
            {
                SharpDX.Vector3 a = path[scanFrom - 1];
                SharpDX.Vector3 b = path[scanFrom];

                if (!TryGetSingleAxisDirection(a, b, 1e-5f, out var dir))
                    break;

                int axis = GetAxisIndexFromUnitDir(dir);

                if (axis < 0 || axis == lastAxis)
                    break;

                float len = (b - a).Length();

                if (len > maxEndSliverLength)
                    break;

                axisBeforeLast.Insert(0, axis);

                scanFrom--;
            }

            // A single short leg has no order to swap.
            if (axisBeforeLast.Count < 2)
                return false;

            // Reversing swaps the order in which the correction axes are travelled. A repeated
            // axis, replayed a second time, gives a zero move and is dropped below.
            List<int> axisAfterLast = axisBeforeLast
                .AsEnumerable()
                .Reverse()
                .ToList();

            // path[scanFrom] is where the short run starts, which is the end of the leg that
            // stopped the scan. The rebuilt end grows from here.
            SharpDX.Vector3 orthPointBeforeP = path[scanFrom];
            SharpDX.Vector3 beforeLast = path[preLastIndex];
            SharpDX.Vector3 last = path[lastIndex];

            var reorderedEnd = new List<SharpDX.Vector3>
    {
        orthPointBeforeP
    };

            SharpDX.Vector3 c0 = orthPointBeforeP;

            foreach (int axis in axisAfterLast)
            {
                // Each replayed leg moves one coordinate to the pre-last point's value, so after
                // all the axes the running point sits where the final run began.
                float v = GetAxisValue(beforeLast, axis);

                SharpDX.Vector3 next = SetAxisValue(c0, axis, v);

                if ((next - c0).LengthSquared() <= 1e-12f)
                    continue;

                reorderedEnd.Add(next);
                c0 = next;
            }

            // Finishes at the original end point unless the running point is already there.
            if ((last - c0).LengthSquared() > 1e-12f)
                reorderedEnd.Add(last);

            // As in the pull transform, the new end and then the whole joined path are normalized
            // and checked for an immediate U-turn.
            reorderedEnd = NormalizeCase3Candidate(reorderedEnd);

            if (reorderedEnd.Count < 2)
                return false;

            if (HasImmediateLocalUTurn(
                    reorderedEnd,
                    routeGrid * AabbGraphExtraClearanceODFactor))
            {
                return false;
            }

            var candidate = new List<SharpDX.Vector3>();

            // The points before scanFrom are kept; reorderedEnd itself begins with path[scanFrom].
            for (int i = 0; i < scanFrom; i++)
                candidate.Add(path[i]);

            candidate.AddRange(reorderedEnd);

            candidate = NormalizeCase3Candidate(candidate);

            if (candidate.Count < 2)
                return false;

            if (HasImmediateLocalUTurn(
                    candidate,
                    routeGrid * AabbGraphExtraClearanceODFactor))
            {
                return false;
            }

            path.Clear();
            path.AddRange(candidate);

            return true;
        }

        /// <summary>
        /// True when the two points differ on the given axis (0 = X, 1 = Y, 2 = Z) by more than
        /// eps. Any other axis index returns false.
        /// </summary>
        private static bool AxisNeedsMove(
    SharpDX.Vector3 from,
    SharpDX.Vector3 to,
    int axis,
    float eps)
        {
            switch (axis)
            {
                case 0:
                    return Math.Abs(to.X - from.X) > eps;

                case 1:
                    return Math.Abs(to.Y - from.Y) > eps;

                case 2:
                    return Math.Abs(to.Z - from.Z) > eps;

                default:
                    return false;
            }
        }

        /// <summary>
        /// A straight pipe box is the axis-aligned segment box with the outer diameter as its
        /// width.
        /// </summary>
        private static void CollectPipeSegmentAabb(
            List<Shape3DRenderer.AabbBox> bucket,
            SharpDX.Vector3 from,
            SharpDX.Vector3 to,
            float outerDiameter)
        {
            CollectAxisAlignedSegmentAabb(bucket, from, to, outerDiameter);
        }

        /// <summary>
        /// Adds one box that spans the segment's extent on every axis. The box is padded by the
        /// radius only on the two axes across the dominant axis, so the ends are not padded.
        /// Example: (0,0,0)→(100,0,0) with diameter 20 gives min (0,-10,-10) and max (100,10,10).
        /// On ties X wins over Y, and Y over Z.
        /// </summary>
        private static void CollectAxisAlignedSegmentAabb(
            List<Shape3DRenderer.AabbBox> bucket,
            SharpDX.Vector3 from,
            SharpDX.Vector3 to,
            float diameter)
        {
            // A null bucket or a zero-length segment adds nothing.
            if (bucket == null)
                return;

            if ((to - from).LengthSquared() < 1e-12f)
                return;

            float radius = diameter * 0.5f;
            SharpDX.Vector3 delta = to - from;
            float ax = MathF.Abs(delta.X);
            float ay = MathF.Abs(delta.Y);
            float az = MathF.Abs(delta.Z);

            float minX = MathF.Min(from.X, to.X);
            float maxX = MathF.Max(from.X, to.X);
            float minY = MathF.Min(from.Y, to.Y);
            float maxY = MathF.Max(from.Y, to.Y);
            float minZ = MathF.Min(from.Z, to.Z);
            float maxZ = MathF.Max(from.Z, to.Z);

            if (ax >= ay && ax >= az)
            {
                minY -= radius;
                maxY += radius;
                minZ -= radius;
                maxZ += radius;
            }
            else if (ay >= ax && ay >= az)
            {
                minX -= radius;
                maxX += radius;
                minZ -= radius;
                maxZ += radius;
            }
            else
            {
                minX -= radius;
                maxX += radius;
                minY -= radius;
                maxY += radius;
            }

            // The min and max corners are put together from per-axis extremes, so the order of
            // from and to does not matter.
            bucket.Add(new Shape3DRenderer.AabbBox(
                new SharpDX.Vector3(minX, minY, minZ),
                new SharpDX.Vector3(maxX, maxY, maxZ)));
        }

        /// <summary>
        /// Bounds the elbow tube at corner by sampling its centre arc and growing each sample by
        /// the tube's cross-section. Nothing is added for zero-length directions, for bends under
        /// 0.0001 rad, or for reversals.
        /// </summary>
        private static void CollectPipeElbowAabb(
            List<Shape3DRenderer.AabbBox> bucket,
            SharpDX.Vector3 corner,
            SharpDX.Vector3 inDir,
            SharpDX.Vector3 outDir,
            float elbowRadius,
            float outerDiameter)
        {
            if (bucket == null)
                return;

            SharpDX.Vector3 a = SafeNorm(inDir);
            SharpDX.Vector3 b = SafeNorm(outDir);
            if (a.LengthSquared() <= 1e-12f || b.LengthSquared() <= 1e-12f)
                return;

            // The dot product is clamped so that rounding just outside [-1, 1] cannot make Acos
            // return NaN.
            float dot = Math.Clamp(SharpDX.Vector3.Dot(a, b), -1f, 1f);
            float angle = MathF.Acos(dot);
            if (angle < 0.0001f)
                return;

            // Full 180 reversal is represented by the straight segments nearby.
            if (dot <= -0.9999f)
                return;

            // n is the normal of the bend plane. Nearly parallel directions give no plane, so no
            // box is added.
            SharpDX.Vector3 n = SharpDX.Vector3.Cross(a, b);
            float nLen = n.Length();
            if (nLen < 1e-6f)
                return;
            n /= nLen;

            // centerRadius is half the outer diameter. It is passed to CreateElbowArc and used as
            // the cross-section radius of each sample.
            float centerRadius = outerDiameter * 0.5f;
            // p1 and p2 lie a tangent length t before and after the corner along the incoming and
            // outgoing directions.
            float t = TangentLen(elbowRadius, angle);
            SharpDX.Vector3 p1 = corner - a * t;
            SharpDX.Vector3 p2 = corner + b * t;

            SharpDX.Vector3 inwardA = SafeNorm(-SharpDX.Vector3.Cross(n, a));
            SharpDX.Vector3 inwardB = SafeNorm(-SharpDX.Vector3.Cross(n, b));
            if (inwardA.LengthSquared() <= 1e-12f || inwardB.LengthSquared() <= 1e-12f)
                return;

            // flowCenter is the midpoint of points offset by elbowRadius from the two tangent
            // points. It is used only as the reference from which each sample's outward direction
            // is taken.
            SharpDX.Vector3 c1 = p1 - inwardA * elbowRadius;
            SharpDX.Vector3 c2 = p2 - inwardB * elbowRadius;
            SharpDX.Vector3 flowCenter = (c1 + c2) * 0.5f;

            List<SharpDX.Vector3> arc = CreateElbowArc(
                corner,
                a,
                b,
                elbowRadius,
                centerRadius,
                0f);

            if (arc == null || arc.Count == 0)
                return;

            // The bounds start at infinity so the first sample sets them. If every sample is
            // skipped they stay infinite, and the check below drops the box.
            float minX = float.PositiveInfinity;
            float minY = float.PositiveInfinity;
            float minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxY = float.NegativeInfinity;
            float maxZ = float.NegativeInfinity;

            foreach (var p in arc)
            {
                SharpDX.Vector3 outward = p - flowCenter;
                outward = SafeNorm(outward);

                if (outward.LengthSquared() <= 1e-12f)
                    continue;

                // Treats the cross-section as a circle spanned by outward and n, and takes the
                // half-extent per axis as r·sqrt(u_k²+v_k²). Example: for a bend in the XY plane,
                // n=(0,0,1) and outward=(1,0,0) give ex=r, ey=0 and ez=r.
                float ex = centerRadius * MathF.Sqrt(outward.X * outward.X + n.X * n.X);
                float ey = centerRadius * MathF.Sqrt(outward.Y * outward.Y + n.Y * n.Y);
                float ez = centerRadius * MathF.Sqrt(outward.Z * outward.Z + n.Z * n.Z);

                minX = MathF.Min(minX, p.X - ex);
                minY = MathF.Min(minY, p.Y - ey);
                minZ = MathF.Min(minZ, p.Z - ez);

                maxX = MathF.Max(maxX, p.X + ex);
                maxY = MathF.Max(maxY, p.Y + ey);
                maxZ = MathF.Max(maxZ, p.Z + ez);
            }

            if (!float.IsFinite(minX) ||
                !float.IsFinite(minY) ||
                !float.IsFinite(minZ))
            {
                return;
            }

            var min = new SharpDX.Vector3(minX, minY, minZ);
            var max = new SharpDX.Vector3(maxX, maxY, maxZ);

            // A box that is flat or inverted on any axis is not added.
            if (max.X <= min.X || max.Y <= min.Y || max.Z <= min.Z)
                return;

            bucket.Add(new Shape3DRenderer.AabbBox(min, max));
        }

        // Straight bodies are split with exactly the same lengths used by
        // BuildPipeSpecs(): straight = total - tangent, then elbow centerline
        // length is added separately. This prevents bend.dat AABBs from being
        // padded/bridged across the gap left by rounded elbow centerlines.
        private static void CollectPipeBodyAabbsLikeFinal(
            List<Shape3DRenderer.AabbBox> bucket,
            List<SharpDX.Vector3> pipePath,
            float outerDiameter,
            float thickness)
        {
            if (bucket == null)
                return;

            if (pipePath == null || pipePath.Count < 2)
                return;

            // Consecutive duplicate points are removed first, so zero-length legs cannot produce
            // direction or tangent values from a zero vector.
            var clean = new List<SharpDX.Vector3>();
            foreach (var p in pipePath)
            {
                if (clean.Count == 0 || (p - clean[clean.Count - 1]).LengthSquared() > 1e-12f)
                    clean.Add(p);
            }

            if (clean.Count < 2)
                return;

            // This is the same elbow radius used by the length calculation, so the box cut points
            // match the reported centreline length.
            float elbowRadius = outerDiameter * ElbowRadiusFactor;

            // segStart is the vertex where the current straight begins, and inTang is how far the
            // previous elbow's tangent reaches into that straight.
            int segStart = 0;
            SharpDX.Vector3 flowDir = SafeNorm(clean[1] - clean[0]);
            float inTang = 0f;

            if (flowDir.LengthSquared() <= 1e-12f)
                return;

            for (int i = 1; i < clean.Count - 1; i++)
            {
                SharpDX.Vector3 rawOut = clean[i + 1] - clean[i];

                if (rawOut.LengthSquared() <= 1e-12f)
                    continue;

                SharpDX.Vector3 outDir = SafeNorm(rawOut);

                float dot = Math.Clamp(
                    SharpDX.Vector3.Dot(flowDir, outDir),
                    -1f,
                    1f);

                float theta = (float)Math.Acos(dot);
                SharpDX.Vector3 corner = clean[i];

                // The first straight starts at the first point. Later straights start a tangent
                // length past their start vertex, where the previous elbow ended.
                SharpDX.Vector3 straightStart =
                    i == 1
                        ? clean[0]
                        : clean[segStart] + flowDir * inTang;

                // A reversal gets no elbow. The straight runs right into the corner and the next
                // one starts there with no tangent.
                if (dot <= -0.9999f)
                {
                    CollectPipeSegmentAabb(
                        bucket,
                        straightStart,
                        corner,
                        outerDiameter);

                    segStart = i;
                    flowDir = outDir;
                    inTang = 0f;
                    continue;
                }

                // Near-straight vertex: paths are already resampled/decimated
                // and no elbow block is generated here.
                if (theta < 0.0001f)
                {
                    flowDir = outDir;
                    continue;
                }

                // Example: (0,0,0)→(100,0,0)→(100,100,0) with tangent t gives a box from x=0 to
                // x=100−t, an elbow box at the corner, and a last box from (100,t,0) to
                // (100,100,0).
                float tang = TangentLen(elbowRadius, theta);
                SharpDX.Vector3 arcIn = corner - flowDir * tang;

                CollectPipeSegmentAabb(
                    bucket,
                    straightStart,
                    arcIn,
                    outerDiameter);

                CollectPipeElbowAabb(
                    bucket,
                    corner,
                    flowDir,
                    outDir,
                    elbowRadius,
                    outerDiameter);

                // A vertex that is almost straight leaves segStart alone, so one box covers the
                // straight across it.
                segStart = i;
                flowDir = outDir;
                inTang = tang;
            }

            // With only two points the whole path is one straight box.
            SharpDX.Vector3 lastStart =
                clean.Count > 2
                    ? clean[segStart] + flowDir * inTang
                    : clean[0];

            CollectPipeSegmentAabb(
                bucket,
                lastStart,
                clean[clean.Count - 1],
                outerDiameter);
        }

        /// <summary>
        /// Adds one box per pipe end, from the port along its direction for the flange length. The
        /// box is 1.5 times the outer diameter wide, so an outer diameter of 100 gives a width of
        /// 150. An end with a zero direction gets no flange box.
        /// </summary>
        private static void CollectPipeEndFlangeAabbsLikeFinal(
            List<Shape3DRenderer.AabbBox> bucket,
            SharpDX.Vector3 startPos,
            SharpDX.Vector3 startDir,
            SharpDX.Vector3 endPos,
            SharpDX.Vector3 endDir,
            float innerDiameter,
            float outerDiameter)
        {
            if (bucket == null)
                return;

            // The flange length comes from the inner diameter, while the width comes from the
            // outer diameter.
            float flangeLen =
                Shape3DRenderer.NozzleSizing.CalculateFlangeLength(innerDiameter);

            float flangeDia = outerDiameter * 1.5f;

            SharpDX.Vector3 dirA = SafeNorm(startDir);
            SharpDX.Vector3 dirB = SafeNorm(endDir);

            if (dirA.LengthSquared() > 1e-12f)
            {
                SharpDX.Vector3 portA = startPos;
                SharpDX.Vector3 flangeEndA = portA + dirA * flangeLen;

                CollectAxisAlignedSegmentAabb(
                    bucket,
                    portA,
                    flangeEndA,
                    flangeDia);
            }

            if (dirB.LengthSquared() > 1e-12f)
            {
                SharpDX.Vector3 portB = endPos;
                SharpDX.Vector3 flangeEndB = portB + dirB * flangeLen;

                CollectAxisAlignedSegmentAabb(
                    bucket,
                    portB,
                    flangeEndB,
                    flangeDia);
            }
        }

        /// <summary>
        /// Returns a new list holding the body boxes followed by the two flange boxes when
        /// includeFlanges is set. This is the box set that the polyline clearance check compares
        /// against the case boxes.
        /// </summary>
        private static List<Shape3DRenderer.AabbBox> BuildPipeAabbsLikeFinal(
            List<SharpDX.Vector3> pipePath,
            SharpDX.Vector3 startPos,
            SharpDX.Vector3 startDir,
            SharpDX.Vector3 endPos,
            SharpDX.Vector3 endDir,
            float innerDiameter,
            float outerDiameter,
            float thickness,
            bool includeFlanges)
        {
            var bucket = new List<Shape3DRenderer.AabbBox>();

            CollectPipeBodyAabbsLikeFinal(
                bucket,
                pipePath,
                outerDiameter,
                thickness);

            if (includeFlanges)
            {
                CollectPipeEndFlangeAabbsLikeFinal(
                    bucket,
                    startPos,
                    startDir,
                    endPos,
                    endDir,
                    innerDiameter,
                    outerDiameter);
            }

            return bucket;
        }

        /// <summary>
        /// Writes the centreline length in mm to pipe.Data[362], the same value in display units to
        /// pipe.Data[352], and then the elbow list to pipe.Data[317].
        /// </summary>
        private static void UpdatePipeLength(DrawingItem pipe, List<SharpDX.Vector3> pipePath, float outerDiameter)
        {
            if (pipe == null || pipe.Data == null)
                return;

            // The list is padded with empty strings until index 362 exists, so the slot writes
            // below cannot go out of range.
            while (pipe.Data.Count <= 362)
                pipe.Data.Add("");

            double centerLineLengthMm = CalculateRenderedPipeCenterLineLength(
                pipePath,
                outerDiameter);// One unit is mm

            // Way point internal bends are ordinary pipe-like lengths and
            // are included in the total pipe length.
            centerLineLengthMm += CalculateWayPointInternalLengthFrom522(pipe);

            // The value is written with up to three decimals in invariant culture, so it reads
            // back the same under any locale.
            pipe.Data[362] = centerLineLengthMm.ToString("0.###", CultureInfo.InvariantCulture);

            // The stored mm value is read back and multiplied by the length unit factor from
            // UnitSettingWindow.GetA. A blank value is shown as "-".
            pipe.Data[352] = CalculationHelper.ToBlank(pipe.Data[362])
                ? "-" :
                (CalculationHelper.ToDouble(pipe.Data[362]) * UnitSettingWindow.GetA("Length")).ToString();// Actual Unit can be IN, m , ft or any unit

            UpdatePipeElbowInfo317(pipe, pipePath, outerDiameter);
        }

        /// <summary>
        /// Writes a JSON array to pipe.Data[317] with one entry per real bend. Each entry holds a
        /// 1-based number, the angle in degrees, the radius/diameter factor, the radius and the
        /// corner point. Straight vertices and reversals are not numbered. Fewer than three
        /// distinct points, or a zero first leg, writes "[]".
        /// </summary>
        private static void UpdatePipeElbowInfo317(
    DrawingItem pipe,
    List<SharpDX.Vector3> pipePath,
    float outerDiameter)
        {
            // R is the radius-to-diameter factor itself, and radius is that factor times the outer
            // diameter. Both values are the same for every elbow on the pipe.
            double R = ElbowRadiusFactor;
            double radius = outerDiameter * ElbowRadiusFactor;

            if (pipe == null || pipe.Data == null)
                return;

            while (pipe.Data.Count <= 317)
                pipe.Data.Add("");

            if (pipePath == null || pipePath.Count < 3)
            {
                pipe.Data[317] = "[]";
                return;
            }

            // Consecutive duplicate points are removed, as in the box and length walks, so the
            // elbow corners line up with the rendered elbows.
            var clean = new List<SharpDX.Vector3>();

            foreach (var p in pipePath)
            {
                if (clean.Count == 0 ||
                    (p - clean[clean.Count - 1]).LengthSquared() > 1e-12f)
                {
                    clean.Add(p);
                }
            }

            if (clean.Count < 3)
            {
                pipe.Data[317] = "[]";
                return;
            }

            var elbows = new List<SavedPipeElbow>();
            int elbowCount = 0;

            SharpDX.Vector3 flowDir = SafeNorm(clean[1] - clean[0]);
            if (flowDir.LengthSquared() <= 1e-12f)
            {
                pipe.Data[317] = "[]";
                return;
            }

            for (int i = 1; i < clean.Count - 1; i++)
            {
                var rawOut = clean[i + 1] - clean[i];
                if (rawOut.LengthSquared() <= 1e-12f)
                    continue;

                var outDir = SafeNorm(rawOut);

                float dotRaw = Math.Clamp(
                    SharpDX.Vector3.Dot(flowDir, outDir),
                    -1f,
                    1f);

                // Example: perpendicular legs give dot 0, Acos gives π/2, and the angle is 90°.
                double bendAngle = MathF.Acos(dotRaw) * 180.0 / Math.PI;

                // Below 0.01° the vertex is treated as straight. flowDir still moves on, so the
                // next angle is measured from the leg just taken.
                if (bendAngle < 0.01)
                {
                    flowDir = outDir;
                    continue;
                }

                // U/180 full reversals must NOT be written as 180 and rebuilt
                // as arc bends. ISOGEN rejects it with:
                // "T0194 : Invalid use of Pipe Bend data."
                if (bendAngle > 179.99)
                {
                    flowDir = outDir;
                    continue;
                }

                // Numbering counts only the bends that are written, so the numbers stay
                // consecutive.
                elbowCount++;

                elbows.Add(new SavedPipeElbow
                {
                    No = elbowCount,
                    Angle = Math.Round(bendAngle, 3),
                    RadiusOverDiameter = Math.Round(R, 3),
                    Radius = Math.Round(radius, 6),
                    X = Math.Round(clean[i].X, 6),
                    Y = Math.Round(clean[i].Y, 6),
                    Z = Math.Round(clean[i].Z, 6)
                });

                flowDir = outDir;
            }

            pipe.Data[317] = JsonSerializer.Serialize(elbows);
        }  

        /// <summary>
        /// Sums the straights, each cut back by the elbow tangent lengths at both ends, plus
        /// elbowRadius·theta for each elbow. It uses the same walk as the body boxes. Example: two
        /// 100 legs at 90° with tangent t give (100−t) + elbowRadius·π/2 + (100−t).
        /// </summary>
        private static double CalculateRenderedPipeCenterLineLength(
            List<SharpDX.Vector3> pipePath,
            float outerDiameter)
        {
            // Fewer than two points, or fewer than two distinct points, or a zero first leg gives
            // a length of 0.
            if (pipePath == null || pipePath.Count < 2)
                return 0;

            var clean = new List<SharpDX.Vector3>();

            foreach (var p in pipePath)
            {
                if (clean.Count == 0 ||
                    (p - clean[clean.Count - 1]).LengthSquared() > 1e-12f)
                {
                    clean.Add(p);
                }
            }

            if (clean.Count < 2)
                return 0;

            float elbowRadius = outerDiameter * ElbowRadiusFactor;

            int segStart = 0;
            SharpDX.Vector3 flowDir = SafeNorm(clean[1] - clean[0]);
            float inTang = 0f;

            if (flowDir.LengthSquared() <= 1e-12f)
                return 0;

            double total = 0;

            for (int i = 1; i < clean.Count - 1; i++)
            {
                SharpDX.Vector3 rawOut = clean[i + 1] - clean[i];
                if (rawOut.LengthSquared() <= 1e-12f)
                    continue;

                SharpDX.Vector3 outDir = SafeNorm(rawOut);

                float dot = Math.Clamp(
                    SharpDX.Vector3.Dot(flowDir, outDir),
                    -1f,
                    1f);

                float theta = (float)Math.Acos(dot);
                SharpDX.Vector3 corner = clean[i];

                SharpDX.Vector3 straightStart =
                    i == 1
                        ? clean[0]
                        : clean[segStart] + flowDir * inTang;

                // A reversal adds the full straight up to the corner and no arc, matching the
                // boxes, which have no elbow there.
                if (dot <= -0.9999f)
                {
                    total += (corner - straightStart).Length();

                    segStart = i;
                    flowDir = outDir;
                    inTang = 0f;
                    continue;
                }

                // An almost straight vertex adds nothing yet. Its straight is measured later, from
                // the same start, in one piece.
                if (theta < 0.0001f)
                {
                    flowDir = outDir;
                    continue;
                }

                float tang = TangentLen(elbowRadius, theta);
                SharpDX.Vector3 arcIn = corner - flowDir * tang;

                total += (arcIn - straightStart).Length();

                // YAML cumulativeRadM uses radius * theta.
                // So centerline length must also use radius * theta.
                total += elbowRadius * theta;

                segStart = i;
                flowDir = outDir;
                inTang = tang;
            }

            // The last straight runs from where the last elbow ended, or from the first point when
            // there are only two points.
            SharpDX.Vector3 lastStart =
                clean.Count > 2
                    ? clean[segStart] + flowDir * inTang
                    : clean[0];

            total += (clean[clean.Count - 1] - lastStart).Length();

            return total;
        }

        /// <summary>
        /// Reads the waypoint list from pipe.Data[522] and adds, for each waypoint, the straight
        /// distance from its first side-0 flange to its first side-1 flange. Waypoints missing
        /// either flange are skipped, and a slot that is missing, blank, "&lt;empty&gt;" or "[]"
        /// gives 0.
        /// </summary>
        private static double CalculateWayPointInternalLengthFrom522(DrawingItem pipe)
        {
            if (pipe?.Data == null || pipe.Data.Count <= 522)
                return 0;

            string json = pipe.Data[522];

            if (string.IsNullOrWhiteSpace(json) ||
                json == "<empty>" ||
                json == "[]")
            {
                return 0;
            }

            try
            {
                // Any error while deserializing or summing is caught and makes the whole result 0,
                // not a partial sum.
                var wayPoints =
                    JsonSerializer.Deserialize<List<Shape3DRenderer.WayPointSpool522Dto>>(json);

                if (wayPoints == null || wayPoints.Count == 0)
                    return 0;

                double total = 0;

                foreach (var wp in wayPoints)
                {
                    if (wp?.flanges == null)
                        continue;

                    var inlet = wp.flanges.FirstOrDefault(f => f.side == 0);
                    var outlet = wp.flanges.FirstOrDefault(f => f.side == 1);

                    if (inlet == null || outlet == null)
                        continue;

                    var a = new SharpDX.Vector3(
                        inlet.x,
                        inlet.y,
                        inlet.z);

                    var b = new SharpDX.Vector3(
                        outlet.x,
                        outlet.y,
                        outlet.z);

                    total += (b - a).Length();
                }

                return total;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds the solved path's body boxes, with no flanges, to each working list that is not
        /// null, so later routes treat this pipe as an obstacle at its full outer diameter. The
        /// logged counts are how many boxes each list gained.
        /// </summary>
        private static void AddSolvedSegmentPathToWorkingObstacles(
            List<Shape3DRenderer.AabbBox> workingCaseAabbs,
            List<Shape3DRenderer.AabbBox> workingAstarAabbs,
            List<SharpDX.Vector3> path,
            float outerDiameter,
            float thickness,
            string debugLabel = "")
        {
            // The counts are taken first so the log can show how many boxes this call added. A
            // null list counts as 0.
            int beforeCaseAabbCount = workingCaseAabbs?.Count ?? 0;
            int beforeAstarAabbCount = workingAstarAabbs?.Count ?? 0;

            // A path with fewer than two points adds nothing and writes no log.
            if (path == null || path.Count < 2)
                return;

            // Make previously solved pipe occupy the same block width as the
            // final pipe rendering. This prevents later pipes from crossing a
            // solved pipe just because the previous pipe was thinner.
            if (workingCaseAabbs != null)
            {
                CollectPipeBodyAabbsLikeFinal(
                    workingCaseAabbs,
                    path,
                    outerDiameter,
                    thickness);
            }

            if (workingAstarAabbs != null)
            {
                CollectPipeBodyAabbsLikeFinal(
                    workingAstarAabbs,
                    path,
                    outerDiameter,
                    thickness);
            }

            string label = debugLabel;

            DbgWpAstar(label,
                $"ADD SOLVED SEGMENT AABB OBSTACLE LIKE FINAL " +
                $"caseAabbAdded={(workingCaseAabbs?.Count ?? 0) - beforeCaseAabbCount}, " +
                $"astarAabbAdded={(workingAstarAabbs?.Count ?? 0) - beforeAstarAabbCount}, " +
                $"path={PathText(path)}");
        }
      
        /// <summary>
        /// Tests the single padded box of one straight segment against every case obstacle, and
        /// returns false at the first overlap. Elbows and flanges are not included in this check.
        /// </summary>
        private static bool IsCaseSegmentClearByAabb(
    SharpDX.Vector3 from,
    SharpDX.Vector3 to,
    RouteSolveContext ctx)
        {
            var segmentBoxes = new List<Shape3DRenderer.AabbBox>();

            CollectPipeSegmentAabb(
                segmentBoxes,
                from,
                to,
                ctx.OuterDiameter);

            foreach (var box in segmentBoxes)
            {
                foreach (var obstacle in ctx.CaseAabbs)
                {
                    if (IsAabbIntersecting(box, obstacle))
                        return false;
                }
            }

            return true;
        }       

        /// <summary>
        /// A null polyline, or one with fewer than two points, counts as not clear. Otherwise every
        /// body, elbow and flange box is tested against every case obstacle, and the first overlap
        /// returns false.
        /// </summary>
        private static bool IsCasePolylineClearByAabb(
    List<SharpDX.Vector3> candidate,
    RouteSolveContext ctx)
        {
            if (candidate == null || candidate.Count < 2)
                return false;

            // Same AABBs as the final 3D render/collision model:
            // - pipe body
            // - flanges
            var candidateBoxes = BuildPipeAabbsLikeFinal(
                candidate,
                ctx.StartPos,
                ctx.StartDir,
                ctx.EndPos,
                ctx.EndDir,
                ctx.InnerDiameter,
                ctx.OuterDiameter,
                ctx.Thickness,
                true);

            foreach (var candidateBox in candidateBoxes)
            {
                foreach (var obstacle in ctx.CaseAabbs)
                {
                    if (IsAabbIntersecting(candidateBox, obstacle))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Two boxes intersect only when they overlap by more than touchEps on all three axes.
        /// Example: a.Max.Z = 10 and b.Min.Z = 10 gives 10 &lt;= 10.00001, so the pair is not
        /// intersecting.
        /// </summary>
        private static bool IsAabbIntersecting(
            Shape3DRenderer.AabbBox a,
            Shape3DRenderer.AabbBox b)
        {
            const float touchEps = 1e-5f;

            // Touching faces/edges are not penetration.
            // This is especially important for:
            // prevAxis.Min.Z == partBox.Max.Z
            // where prevAxis starts exactly on top of the obstacle.
            if (a.Max.X <= b.Min.X + touchEps || a.Min.X >= b.Max.X - touchEps)
                return false;

            // The Y and Z tests use the same tolerance, so an overlap thinner than 1e-5 on any
            // single axis is treated as touching.
            if (a.Max.Y <= b.Min.Y + touchEps || a.Min.Y >= b.Max.Y - touchEps)
                return false;

            if (a.Max.Z <= b.Min.Z + touchEps || a.Min.Z >= b.Max.Z - touchEps)
                return false;

            return true;
        }
        #endregion 
    }
}
