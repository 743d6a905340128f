using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBLELIX.Models;
using SharpDX;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// Route model of the 3D pipe router: saved-data slots, the records written to them, and the
    /// small vector helpers every solver uses.
    /// </summary>
    public static partial class Connector3DRenderer
    {
        #region Data slots and sizing
        private const int Index120_Elevation = 120;
        private const int Index362_ErrorCounter = 362;
        private const int Index509_StartEndPointForPipeInMm = 509;
        private const int Index511_SavedPipePathPointInMm = 511;
        private const int Index513_SavedPipeSegment = 513;
        private const int Index519_StartEndPointForPipe = 519;
        private const int Index521_SavedPipePathPoint = 521;
        private const int Index522_WayPointSpools = 522;
        private const int Index533_RenderingStatus = 533;
        private const int Index534_RenderingStatusColor = 534;
        /// <summary>Colliding item tags of the pipe (JSON list), read back by the pipe window as Data[535].</summary>
        private const int Index535_SavedPipePathPoint = 535;

        /// <summary>Render-status ids of a pipe (Data[533]): no route, and a route through another item.</summary>
        public const string PipeRouteFailStatusId = "CONE101";
        public const string PipeCrashStatusId = "CONW101";

        /// <summary>Bend radius over outer diameter (long-radius elbow).</summary>
        private const float ElbowRadiusFactor = 1.5f;
        private const float PipeInsideDiameterDefault = 0.1f;
        private const float PipeThicknedDefault = 0.01f;
        /// <summary>Extra straight between two bends, in outer diameters.</summary>
        private const float BendToBendExtraStraightODFactor = 1.0f;
        /// <summary>Straight stub off a flange before the search grid starts, in outer diameters.</summary>
        private const float AstarStubODFactor = 1.0f;
        /// <summary>Extra straight before the end flange in the case routes, in outer diameters.</summary>
        private const float CaseEndExtraODFactor = 0.5f;
        private const float CaseAxisTolODFactor = 0.01f;
        private const float CaseAxisTolMin = 0.001f;
        #endregion

        #region Records
        private sealed class RoutedPoint
        {
            public Vector3 Pos { get; set; }
            public string Kind { get; set; } = "";
        }

        private sealed class SavedPipeSegment
        {
            public int SegNo { get; set; }
            public string From { get; set; } = "";
            public string To { get; set; } = "";
            public string Kind { get; set; } = "";
            public int? WpNo { get; set; }
        }

        private sealed class SavedPipePoint
        {
            [JsonPropertyName("x")] public float X { get; set; }
            [JsonPropertyName("y")] public float Y { get; set; }
            [JsonPropertyName("z")] public float Z { get; set; }
            [JsonPropertyName("kind")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string Kind { get; set; }
        }

        private sealed class SavedVec3
        {
            [JsonPropertyName("x")] public float X { get; set; }
            [JsonPropertyName("y")] public float Y { get; set; }
            [JsonPropertyName("z")] public float Z { get; set; }
            public Vector3 ToVector3() => new Vector3(X, Y, Z);
        }

        private sealed class SavedRouteMeta
        {
            [JsonPropertyName("startPoint")] public SavedVec3 StartPoint { get; set; }
            [JsonPropertyName("startDir")] public SavedVec3 StartDir { get; set; }
            [JsonPropertyName("endPoint")] public SavedVec3 EndPoint { get; set; }
            [JsonPropertyName("endDir")] public SavedVec3 EndDir { get; set; }
            public string RouteKind { get; set; } = "";
            public bool IsAxisAligned { get; set; }
        }

        private sealed class SavedPipeElbow
        {
            public int No { get; set; }
            public double Angle { get; set; }
            public double RadiusOverDiameter { get; set; }
            public double Radius { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }

        private sealed class PipeWayPointDto
        {
            public string wpTag { get; set; } = "";
            public float x { get; set; }
            public float y { get; set; }
            public float z { get; set; }
            public string orientation { get; set; } = "Horizontal";
            public string flip { get; set; } = "Normal";
            public float rotation { get; set; }
        }

        /// <summary>A point the route must pass: a flange or stub with its outward direction, or a waypoint without.</summary>
        private sealed class RouteNode
        {
            public RouteNode(Vector3 pos, Vector3? dir, RouteNodeKind kind)
            {
                Pos = pos;
                Dir = dir.HasValue && dir.Value.LengthSquared() > 1e-12f ? dir : null;
                Kind = kind;
            }

            public Vector3 Pos { get; }
            public Vector3? Dir { get; }
            public RouteNodeKind Kind { get; }
        }

        /// <summary>Everything a case solver needs about one leg: ends, obstacles, pipe size and tolerances.</summary>
        private sealed class RouteSolveContext
        {
            public RouteSolveContext(
                Vector3 startPos, Vector3 startDir, Vector3 endPos, Vector3 endDir,
                List<Vector3> midPoints, List<Shape3DRenderer.AabbBox> caseAabbs,
                float routeGrid, float innerDiameter, float outerDiameter, float thickness,
                float requiredStraight)
            {
                StartPos = startPos;
                StartDir = startDir;
                EndPos = endPos;
                EndDir = endDir;
                MidPoints = midPoints ?? new List<Vector3>();
                CaseAabbs = caseAabbs ?? new List<Shape3DRenderer.AabbBox>();
                RouteGrid = routeGrid;
                InnerDiameter = innerDiameter;
                OuterDiameter = outerDiameter;
                Thickness = thickness;
                RequiredStraight = requiredStraight;
                CaseAxisTol = MathF.Max(CaseAxisTolMin, outerDiameter * CaseAxisTolODFactor);
                BendToBendStraightMin = TangentLen(outerDiameter * ElbowRadiusFactor, MathF.PI / 2f) * 2f
                                        + outerDiameter * BendToBendExtraStraightODFactor;
                EndStraightMin = TangentLen(outerDiameter * ElbowRadiusFactor, MathF.PI / 2f)
                                 + outerDiameter * CaseEndExtraODFactor;
            }

            public Vector3 StartPos { get; }
            public Vector3 StartDir { get; }
            public Vector3 EndPos { get; }
            public Vector3 EndDir { get; }
            public List<Vector3> MidPoints { get; }
            public List<Shape3DRenderer.AabbBox> CaseAabbs { get; }
            public float RouteGrid { get; }
            public float InnerDiameter { get; }
            public float OuterDiameter { get; }
            public float Thickness { get; }
            public float RequiredStraight { get; }
            public float CaseAxisTol { get; }
            public float DirTolDot { get; } = 0.999f;
            public float BendToBendStraightMin { get; }
            public float EndStraightMin { get; }
        }

        /// <summary>Search state of the axis-line graph: grid indices and the direction it was entered by.</summary>
        private readonly record struct AabbGraphState(int Ix, int Iy, int Iz, sbyte Dx, sbyte Dy, sbyte Dz);
        #endregion

        #region Vector helpers
        private static Vector3 SafeNorm(Vector3 v)
        {
            float len = v.Length();
            return len > 1e-9f ? v / len : Vector3.Zero;
        }

        private static string V3(Vector3 v)
            => string.Create(CultureInfo.InvariantCulture, $"({v.X:0.####}, {v.Y:0.####}, {v.Z:0.####})");

        private static string PathText(List<Vector3> path)
            => path == null ? "<null>" : string.Join(" -> ", path.Select(V3));

        private static void DbgWpAstar(string label, string message)
        {
            if (DEBUG_WP_ASTAR)
                System.Diagnostics.Debug.WriteLine($"[WP-ASTAR] {label}: {message}");
        }

        private static void DbgAabbGraph(string label, string message)
        {
            if (DEBUG_AABB_GRAPH_ALWAYS)
                System.Diagnostics.Debug.WriteLine($"[AABB-GRAPH] {label}: {message}");
        }

        /// <summary>True when the direction lies along one axis: its largest normalized component reaches dotTol.</summary>
        private static bool IsAxisAlignedDir(Vector3 dir, float dotTol)
        {
            Vector3 n = SafeNorm(dir);
            if (n.LengthSquared() <= 1e-12f)
                return false;
            return MathF.Max(MathF.Abs(n.X), MathF.Max(MathF.Abs(n.Y), MathF.Abs(n.Z))) >= dotTol;
        }

        /// <summary>The node's direction (the start leaves along it, the end is approached against it); zero without one.</summary>
        private static Vector3 ResolveLegDir(RouteNode node, bool isStartNode)
            => node?.Dir.HasValue == true ? SafeNorm(node.Dir.Value) : Vector3.Zero;

        /// <summary>Tangent length of a bend of radius r through angle (radians): r·tan(angle/2).</summary>
        private static float TangentLen(float radius, float angle)
            => radius * MathF.Tan(angle * 0.5f);

        /// <summary>
        /// Points of the elbow arc at the corner between inDir and outDir with the given bend
        /// radius, offset outward from the centreline by offset; one point per 7.5 degrees or so.
        /// </summary>
        private static List<Vector3> CreateElbowArc(
            Vector3 corner, Vector3 inDir, Vector3 outDir, float elbowRadius, float pipeRadius, float offset)
        {
            var pts = new List<Vector3>();
            Vector3 a = SafeNorm(inDir), b = SafeNorm(outDir);
            float dot = Math.Clamp(Vector3.Dot(a, b), -1f, 1f);
            float angle = MathF.Acos(dot);
            if (angle < 1e-4f || dot <= -0.9999f)
                return pts;

            float t = TangentLen(elbowRadius, angle);
            Vector3 p1 = corner - a * t;
            Vector3 toCenter = SafeNorm(b - a * dot);
            Vector3 center = p1 + toCenter * elbowRadius;
            Vector3 u = p1 - center;
            Vector3 axis = SafeNorm(Vector3.Cross(a, b));
            int steps = Math.Max(2, (int)MathF.Ceiling(angle / (MathF.PI / 24f)));
            float r = elbowRadius + offset;
            for (int i = 0; i <= steps; i++)
            {
                float th = angle * i / steps;
                // Rodrigues rotation of u about axis; u is perpendicular to axis.
                Vector3 rotated = u * MathF.Cos(th) + Vector3.Cross(axis, u) * MathF.Sin(th);
                pts.Add(center + SafeNorm(rotated) * r);
            }
            return pts;
        }

        /// <summary>True when a→b moves along exactly one axis (others within tol); dir is the signed unit axis.</summary>
        private static bool TryGetSingleAxisDirection(Vector3 a, Vector3 b, float tol, out Vector3 dir)
        {
            dir = Vector3.Zero;
            Vector3 d = b - a;
            int moving = 0, axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(GetCoord(d, i)) > tol)
                {
                    moving++;
                    axis = i;
                }
            }
            if (moving != 1)
                return false;
            dir = SetCoord(Vector3.Zero, axis, MathF.Sign(GetCoord(d, axis)));
            return true;
        }

        /// <summary>0, 1 or 2 for a unit axis direction (either sign), -1 otherwise.</summary>
        private static int GetAxisIndexFromUnitDir(Vector3 dir)
        {
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(MathF.Abs(GetCoord(dir, i)) - 1f) < 1e-3f &&
                    MathF.Abs(dir.Length() - 1f) < 1e-3f)
                    return i;
            }
            return -1;
        }

        private static bool TryGetAxisUnitDir(Vector3? dir, out Vector3 unit)
        {
            unit = Vector3.Zero;
            if (!dir.HasValue || !IsAxisAlignedDir(dir.Value, 0.999f))
                return false;
            unit = ToDominantAxisDir(dir.Value);
            return true;
        }

        private static float AxisSegmentLength(Vector3 a, Vector3 b)
            => MathF.Abs(b.X - a.X) + MathF.Abs(b.Y - a.Y) + MathF.Abs(b.Z - a.Z);

        /// <summary>
        /// A start leaves along its direction; an end is reached moving against its outward
        /// direction. A node without direction matches anything.
        /// </summary>
        private static bool DirectionMatchesSegment(Vector3? nodeDir, Vector3 segmentDir, bool isStart, float dotTol)
        {
            if (!nodeDir.HasValue)
                return true;
            Vector3 expected = isStart ? SafeNorm(nodeDir.Value) : -SafeNorm(nodeDir.Value);
            return Vector3.Dot(expected, SafeNorm(segmentDir)) >= dotTol;
        }

        /// <summary>a→b→c doubles back on itself (the two legs point in opposite directions).</summary>
        private static bool IsImmediateLocalUTurn(Vector3 a, Vector3 b, Vector3 c, float tol)
        {
            Vector3 d1 = b - a, d2 = c - b;
            if (d1.Length() <= tol || d2.Length() <= tol)
                return false;
            return Vector3.Dot(SafeNorm(d1), SafeNorm(d2)) < -0.999f;
        }

        private static bool HasImmediateLocalUTurn(List<Vector3> path, float tol)
        {
            if (path == null)
                return false;
            for (int i = 0; i + 2 < path.Count; i++)
            {
                if (IsImmediateLocalUTurn(path[i], path[i + 1], path[i + 2], tol))
                    return true;
            }
            return false;
        }

        /// <summary>Drops duplicate points and points lying on the straight line of their neighbours (within tol).</summary>
        private static void PruneCollinearVectorPoints(List<Vector3> path, float tol)
        {
            if (path == null)
                return;
            for (int i = path.Count - 2; i >= 0; i--)
            {
                if ((path[i + 1] - path[i]).LengthSquared() <= tol * tol + 1e-12f)
                    path.RemoveAt(i + 1);
            }
            for (int i = path.Count - 2; i >= 1; i--)
            {
                Vector3 a = path[i - 1], b = path[i], c = path[i + 1];
                Vector3 ac = c - a;
                float len = ac.Length();
                if (len <= 1e-9f)
                    continue;
                float along = Vector3.Dot(b - a, ac) / len;
                float dist = Vector3.Cross(b - a, ac).Length() / len;
                if (dist <= tol && along >= -tol && along <= len + tol)
                    path.RemoveAt(i);
            }
        }

        /// <summary>The stub point off a flange: at least required along dir, rounded up to whole grid cells.</summary>
        private static Vector3 GetExtendedStubAlongDirection(Vector3 pos, Vector3 dir, float routeGrid, float required)
        {
            Vector3 n = SafeNorm(dir);
            if (n.LengthSquared() <= 1e-12f)
                return pos;
            float len = MathF.Max(required, routeGrid);
            if (routeGrid > 1e-6f)
                len = MathF.Ceiling(len / routeGrid - 1e-4f) * routeGrid;
            return pos + n * len;
        }

        /// <summary>Axis-by-axis path from→to in the given axis order; axes already equal within eps add no point.</summary>
        private static List<Vector3> BuildAxisOrderPath(Vector3 from, Vector3 to, IEnumerable<int> axisOrder, float eps)
        {
            var path = new List<Vector3> { from };
            Vector3 cur = from;
            foreach (int axis in axisOrder)
            {
                if (!AxisNeedsMove(cur, to, axis, eps))
                    continue;
                cur = SetCoord(cur, axis, GetCoord(to, axis));
                path.Add(cur);
            }
            if ((to - cur).LengthSquared() > 1e-12f)
                path.Add(to);
            return path;
        }

        /// <summary>The axis order of the last-resort route: moves that do not reverse the start first, the final axis last.</summary>
        private static IEnumerable<int> BuildLastResortAxisOrder(Vector3 from, Vector3 to, Vector3 startDir, int finalAxis, float eps)
            => MakeRouteCycle(from, to, finalAxis, eps, startDir);

        private static void AppendSegment(List<Vector3> path, List<Vector3> segment)
        {
            if (segment == null)
                return;
            foreach (Vector3 p in segment)
            {
                if (path.Count == 0 || (p - path[path.Count - 1]).LengthSquared() > 1e-12f)
                    path.Add(p);
            }
        }

        /// <summary>Shortest straight from a flange to its first bend: one 90-degree tangent plus the case end extra.</summary>
        private static float GetAabbGraphEndToBendCornerMin(float outerDiameter)
            => TangentLen(outerDiameter * ElbowRadiusFactor, MathF.PI / 2f) + outerDiameter * CaseEndExtraODFactor;
        #endregion

        #region Route kinds
        private static string WithCase2CandidateNo(string kind, int candidateNo)
            => WithCaseCandidateNo(kind, candidateNo);

        /// <summary>"case1b" with candidate 2 gives "case1b#2"; candidate 0 or less leaves the kind as is.</summary>
        private static string WithCaseCandidateNo(string kind, int candidateNo)
            => candidateNo > 0 ? $"{kind}#{candidateNo}" : kind;

        /// <summary>Lower-case kind without candidate number and without the "crash" and "diag" suffixes.</summary>
        private static string NormalizeRouteKindForStatus(string kind)
        {
            string k = (kind ?? "").Trim().ToLowerInvariant();
            int hash = k.IndexOf('#');
            if (hash >= 0)
                k = k.Substring(0, hash);
            if (k.EndsWith("crash"))
                k = k.Substring(0, k.Length - "crash".Length);
            if (k.EndsWith("diag") && k != "astardiag")
                k = k.Substring(0, k.Length - "diag".Length);
            return k;
        }

        private static SavedPipeSegment BuildSavedPipeSegment(int segNo, string from, string to, string kind, int? wpNo = null)
            => new SavedPipeSegment { SegNo = segNo, From = from ?? "", To = to ?? "", Kind = kind ?? "fail", WpNo = wpNo };
        #endregion
    }
}
