/*
 * Builds and validates axis-aligned polylines between two route nodes whose positions share
 * exactly one coordinate, and also validates polylines of a second kind that have separate
 * end-stub and bend-to-bend length limits. TryBuildCase2PatternSegment is the entry point. It
 * first tries the family where both node directions lie on one axis, split into patterns A, B and
 * C. It then tries the family where the directions lie on two different in-plane axes, with
 * builders D through G in that order. Each builder produces candidate point lists in a fixed
 * order, and the first list that passes TryValidateCase2Polyline wins; its 1-based position is
 * reported in the segment label. Points are assembled per axis index (0 = X, 1 = Y, 2 = Z) through
 * BuildCase2Point, with tolerances, minimum straights and grid step read from RouteSolveContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using SharpDX;
using Color4 = SharpDX.Color4;
using Matrix = SharpDX.Matrix;
using Vec3 = SharpDX.Vector3;

namespace OBLELIX.Helpers
{
    public static partial class Connector3DRenderer
    {
        /// <summary>
        /// Returns true only if every rule passes, and any failing rule rejects at once.
        /// IsCasePolylineClearByAabb is reached only by a candidate that has already passed all the
        /// geometric checks above it.
        /// </summary>
        private static bool TryValidateCase3Polyline(
            RouteSolveContext ctx,
            RouteNode fromNode,
            RouteNode toNode,
            List<Vec3> rawCandidate)
        {
            // Normalization runs first so redundant points do not count as extra segments. For
            // example, (0,0,0),(1,0,0),(2,0,0) becomes (0,0,0),(2,0,0), so the middle point cannot
            // create a short segment that fails the minimum-length rule below.
            List<Vec3> candidate = NormalizeCase3Candidate(rawCandidate);
            // Fewer than two remaining points means there is no segment to route; a null input
            // normalizes to an empty list and lands here.
            if (candidate == null || candidate.Count < 2)
                return false;

            // Both endpoints must coincide with the node positions (squared distance at most
            // 1e-12). The first raw point always survives normalization, so a mismatch means the
            // caller's list did not start at fromNode.
            if ((candidate[0] - fromNode.Pos).LengthSquared() > 1e-12f)
                return false;
            if ((candidate[candidate.Count - 1] - toNode.Pos).LengthSquared() > 1e-12f)
                return false;

            // A reversing three-point turn at the start or at the end, as judged by
            // IsImmediateLocalUTurn with CaseAxisTol, rejects the candidate. Both checks need at
            // least three points, so a two-point straight line skips them.
            if (candidate.Count >= 3 &&
                IsImmediateLocalUTurn(candidate[0], candidate[1], candidate[2], ctx.CaseAxisTol))
                return false;
            if (candidate.Count >= 3 &&
                IsImmediateLocalUTurn(
                    candidate[candidate.Count - 3],
                    candidate[candidate.Count - 2],
                    candidate[candidate.Count - 1],
                    ctx.CaseAxisTol))
                return false;

            // Rejects candidates of four or more points whose end approach lands on the far side
            // of the first interior point, measured along the end direction's axis.
            if (IsCase3EndApproachCrossedOppositeSide(candidate, toNode, ctx.CaseAxisTol))
                return false;

            // Each segment must run along exactly one axis. First and last segments are stubs held
            // to EndStraightMin, and interior segments are held to BendToBendStraightMin. With
            // only two points the single segment is both first and last, so it must meet
            // EndStraightMin and both direction checks.
            for (int i = 0; i < candidate.Count - 1; i++)
            {
                Vec3 segStart = candidate[i];
                Vec3 segEnd = candidate[i + 1];

                Vec3 dirVec;
                if (!TryGetSingleAxisDirection(segStart, segEnd, ctx.CaseAxisTol, out dirVec))
                    return false;

                float segLen = AxisSegmentLength(segStart, segEnd);

                float minLength =
                    (i == 0 || i == candidate.Count - 2)
                        ? ctx.EndStraightMin
                        : ctx.BendToBendStraightMin;

                // The tolerance is added to the measured length, so a segment short of the minimum
                // by no more than CaseAxisTol still passes. With minimum 10 and tol 0.01, a length
                // of 9.995 passes and 9.98 fails.
                if (segLen + ctx.CaseAxisTol < minLength)
                    return false;

                // The first segment must agree with the start node's direction and the last
                // segment with the end node's, via DirectionMatchesSegment with DirTolDot. The
                // boolean argument distinguishes the start check from the end check.
                if (i == 0 &&
                    !DirectionMatchesSegment(fromNode.Dir, dirVec, true, ctx.DirTolDot))
                    return false;

                if (i == candidate.Count - 2 &&
                    !DirectionMatchesSegment(toNode.Dir, dirVec, false, ctx.DirTolDot))
                    return false;
            }

            if (!IsCasePolylineClearByAabb(candidate, ctx))
                return false;

            return true;
        }
    
        /// <summary>
        /// Works on the axis of the end direction only, comparing candidate[1] with
        /// candidate[Count-2] and with the end node. Example with approach axis X: candidate[1].X =
        /// 0, candidate[Count-2].X = 5 and end X = -3 give deltas +5 and -3. The signs are
        /// opposite, so it returns true. Every failure path returns false, which the caller reads
        /// as not crossed.
        /// </summary>
        private static bool IsCase3EndApproachCrossedOppositeSide(
            List<Vec3> candidate,
            RouteNode toNode,
            float tol)
        {
            // Needs at least four points so that candidate[1] and candidate[Count-2] are distinct
            // interior points.
            if (candidate == null || candidate.Count < 4)
                return false;

            Vec3 approachUnit;
            if (!TryGetAxisUnitDir(toNode.Dir, out approachUnit))
                return false;

            int approachAxis = GetAxisIndexFromUnitDir(approachUnit);
            if (approachAxis < 0)
                return false;

            float junctionValue = GetAxisValue(candidate[1], approachAxis);
            float approachJunctionValue = GetAxisValue(candidate[candidate.Count - 2], approachAxis);
            float endValue = GetAxisValue(toNode.Pos, approachAxis);

            float deltaJunction = approachJunctionValue - junctionValue;
            float deltaEnd = endValue - junctionValue;

            // If either delta is within tol, the side cannot be decided and no crossing is
            // reported.
            if (MathF.Abs(deltaJunction) <= tol || MathF.Abs(deltaEnd) <= tol)
                return false;

            // Если конец находится на той же стороне перпендикуляра,
            // где был junction, перенос по нормали ещё не пересёк линию.
            // Если на противоположной стороне — был именно перескок через B.
            return Math.Sign(deltaJunction) != Math.Sign(deltaEnd);
        }        
        
		// =====================================================================
		// 4) НОРМАЛИЗАЦИЯ КАНДИДАТА CASE 3
		// - схлопывает почти одинаковые точки
		// - схлопывает коллинеарные промежуточные точки
		// =====================================================================
 		private static List<Vec3> NormalizeCase3Candidate(List<Vec3> candidate)
		{
			// Builds a new list and leaves the input untouched. Each point is dropped if it
			// repeats the last kept point (squared distance at most 1e-12), merged into the last
			// kept point if it continues the same direction, and appended otherwise. Null input
			// gives an empty list.
			List<Vec3> result = new List<Vec3>();
			if (candidate == null)
				return result;

			foreach (Vec3 p in candidate)
			{
				if (result.Count == 0)
				{
					result.Add(p);
					continue;
				}

				if ((p - result[result.Count - 1]).LengthSquared() <= 1e-12f)
					continue;

				if (result.Count >= 2)
				{
					Vec3 a = result[result.Count - 2];
					Vec3 b = result[result.Count - 1];

					Vec3 d1 = b - a;
					Vec3 d2 = p - b;

					if (d1.LengthSquared() > 1e-12f &&
						d2.LengthSquared() > 1e-12f)
					{
						Vec3 u1 = SafeNorm(d1);
						Vec3 u2 = SafeNorm(d2);

						// A dot above 0.9999 means both unit steps point the same way, so the
						// middle point b is redundant and is replaced by p. A reversal (dot near
						// -1) is kept, leaving the U-turn for the validator to reject.
						if (Vec3.Dot(u1, u2) > 0.9999f)
						{
							result[result.Count - 1] = p;
							continue;
						}
					}
				}

				result.Add(p);
			}

			return result;
		}
		
		// =====================================================================
		// 5) ОРТОГОНАЛЬНЫЙ ПАТТЕРН — CASE 2
		// -------------------- ВАЖНО ---------------------------
		// Case 2 покрывает чистую 2D заломную схему:
		// - две точки лежат в одной плоскости
		// - обе ортогонально поворачивают
		// =============================================================		
		private static bool TryBuildCase2PatternSegment(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			out List<Vec3> segment,
			out string segKind)
		{
			// segKind stays "fail" unless a builder succeeds. On success it holds that builder's
			// label joined with its picked candidate number by WithCase2CandidateNo.
			segment = new List<Vec3>();
			segKind = "fail";

			int sharedAxis, dirAxis, mainAxis;
			float sharedValue;
			float startD, endD;
			float startM, endM;
			int startDirSign, endDirSign;

			// Same-axis family: both node directions lie on one in-plane axis. TryGetCase2Axes
			// requires equal direction axes and TryGetCase2OrthogonalAxes requires different ones,
			// so for any node pair at most one of them succeeds.
			if (TryGetCase2Axes(
					ctx, fromNode, toNode,
					out sharedAxis,
					out dirAxis,
					out mainAxis,
					out sharedValue,
					out startD, out endD,
					out startM, out endM,
					out startDirSign, out endDirSign))
			{
				// The pattern selects exactly one builder. If that builder finds nothing, or the
				// pattern is None, control falls through to the orthogonal family below. Its axis
				// extraction then fails for this same pair, so the method returns false.
				Case2PatternType pattern = ClassifyCase2Pattern(
					startD, endD,
					startDirSign, endDirSign,
					ctx.CaseAxisTol);

				switch (pattern)
				{
					case Case2PatternType.Case2A:
					{
						int cand;
						if (TryBuildCase2A_Segment(
								ctx, fromNode, toNode,
								sharedAxis, dirAxis, mainAxis,
								sharedValue,
								startD, endD,
								startM, endM,
								startDirSign, endDirSign,
								out segment, out cand))
						{
							segKind = WithCase2CandidateNo("case2a", cand);
							return true;
						}
						break;
					}

					case Case2PatternType.Case2B:
					{
						int cand;
						if (TryBuildCase2B_Segment(
								ctx, fromNode, toNode,
								sharedAxis, dirAxis, mainAxis,
								sharedValue,
								startD, endD,
								startM, endM,
								startDirSign, endDirSign,
								out segment, out cand))
						{
							segKind = WithCase2CandidateNo("case2b", cand);
							return true;
						}
						break;
					}

					case Case2PatternType.Case2C:
					{
						int cand;
						if (TryBuildCase2C_Segment(
								ctx, fromNode, toNode,
								sharedAxis, dirAxis, mainAxis,
								sharedValue,
								startD, endD,
								startM, endM,
								startDirSign,
								out segment, out cand))
						{
							segKind = WithCase2CandidateNo("case2c", cand);
							return true;
						}
						break;
					}
				}
			}

			int sharedAxis2, startAxis2, endAxis2;
			float sharedValue2;
			float startA2, endA2, startB2, endB2;
			int startDirSign2, endDirSign2;

			// Orthogonal family: the builders are tried in fixed order D, E, F, G, and the first
			// success wins. Reordering these calls changes which route is chosen when several are
			// valid.
			if (TryGetCase2OrthogonalAxes(
					ctx, fromNode, toNode,
					out sharedAxis2,
					out startAxis2,
					out endAxis2,
					out sharedValue2,
					out startA2, out endA2,
					out startB2, out endB2,
					out startDirSign2, out endDirSign2))
			{
				int cand;

				if (TryBuildCase2D_Segment(
						ctx, fromNode, toNode,
						sharedAxis2, startAxis2, endAxis2,
						sharedValue2,
						startA2, endA2,
						startB2, endB2,
						out segment, out cand))
				{
					segKind = WithCase2CandidateNo("case2d", cand);
					return true;
				}

				if (TryBuildCase2E_Segment(
						ctx, fromNode, toNode,
						sharedAxis2, startAxis2, endAxis2,
						sharedValue2,
						startA2, endA2,
						startB2, endB2,
						startDirSign2, endDirSign2,
						out segment, out cand))
				{
					segKind = WithCase2CandidateNo("case2e", cand);
					return true;
				}

				if (TryBuildCase2F_Segment(
						ctx, fromNode, toNode,
						sharedAxis2, startAxis2, endAxis2,
						sharedValue2,
						startA2, endA2,
						startB2, endB2,
						startDirSign2, endDirSign2,
						out segment, out cand))
				{
					segKind = WithCase2CandidateNo("case2f", cand);
					return true;
				}

				if (TryBuildCase2G_Segment(
						ctx, fromNode, toNode,
						sharedAxis2, startAxis2, endAxis2,
						sharedValue2,
						startA2, endA2,
						startB2, endB2,
						startDirSign2, endDirSign2,
						out segment, out cand))
				{
					segKind = WithCase2CandidateNo("case2g", cand);
					return true;
				}
			}

			return false;
		}
		
		
		// ---------------------------------------------------------------------
		// Имя функции: TryGetCase2Axes
		// Назначение : извлечь параметры CASE 2
		// RU: выделяет shared axis, directional axis,
		// RU: main axis и начальные/конечные направления.
		// ---------------------------------------------------------------------
		private static bool TryGetCase2Axes(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			out int sharedAxis,
			out int dirAxis,
			out int mainAxis,
			out float sharedValue,
			out float startD,
			out float endD,
			out float startM,
			out float endM,
			out int startDirSign,
			out int endDirSign)
		{
			// Every output is given a default up front because each early return must still assign
			// them; after a false return their values carry no meaning.
			sharedAxis = -1;
			dirAxis = -1;
			mainAxis = -1;
			sharedValue = 0f;
			startD = endD = startM = endM = 0f;
			startDirSign = endDirSign = 0;

			Vec3 from = fromNode.Pos;
			Vec3 to = toNode.Pos;

			// Fails unless exactly one coordinate matches within CaseAxisTol; that matching axis
			// defines the plane the route stays in.
			if (!TryGetSharedAxis(from, to, ctx.CaseAxisTol, out sharedAxis))
				return false;

			Vec3 startUnit;
			if (!TryGetAxisUnitDir(fromNode.Dir, out startUnit))
				return false;

			Vec3 endUnit;
			if (!TryGetAxisUnitDir(toNode.Dir, out endUnit))
				return false;

			int startDirAxis = GetAxisIndexFromUnitDir(startUnit);
			int endDirAxis = GetAxisIndexFromUnitDir(endUnit);

			if (startDirAxis < 0 || endDirAxis < 0)
				return false;

			// ВАЖНО:
			// CASE 2 только "чистый 2D":
			// обе точки уже и так лежат в одной плоскости,
			// и обе ортогонально поворачивают внутри этой плоскости.
			if (startDirAxis != endDirAxis)
				return false;

			dirAxis = startDirAxis;

			// A direction along the shared axis would leave the plane, so it is rejected.
			if (dirAxis == sharedAxis)
				return false;

			// The three distinct axis indices 0, 1 and 2 sum to 3, so the remaining axis is 3
			// minus the other two. For example, shared Y (1) and direction X (0) give main axis Z
			// (2).
			mainAxis = 3 - sharedAxis - dirAxis;

			sharedValue = GetAxisValue(from, sharedAxis);

			if (Math.Abs(GetAxisValue(to, sharedAxis) - sharedValue) > ctx.CaseAxisTol)
				return false;

			startD = GetAxisValue(from, dirAxis);
			endD = GetAxisValue(to, dirAxis);

			startM = GetAxisValue(from, mainAxis);
			endM = GetAxisValue(to, mainAxis);

			// Each sign comes from the node's unit direction component on dirAxis, where +1 means
			// the node faces the positive side. A zero component rejects the pair.
			startDirSign = SignNonZero(GetAxisValue(startUnit, dirAxis));
			endDirSign = SignNonZero(GetAxisValue(endUnit, dirAxis));

			if (startDirSign == 0 || endDirSign == 0)
				return false;

			return true;
		}
		
		// ---------------------------------------------------------------------
		// Имя функции: TryGetCase2OrthogonalAxes
		// Назначение : извлечь параметры истинной ortho-схемы CASE 2
		// RU: shared axis + startAxis + endAxis,
		// RU: где startAxis и endAxis различны.
		// ---------------------------------------------------------------------
		private static bool TryGetCase2OrthogonalAxes(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			out int sharedAxis,
			out int startAxis,
			out int endAxis,
			out float sharedValue,
			out float startA,
			out float endA,
			out float startB,
			out float endB,
			out int startDirSign,
			out int endDirSign)
		{
			sharedAxis = -1;
			startAxis = -1;
			endAxis = -1;
			sharedValue = 0f;
			startA = endA = startB = endB = 0f;
			startDirSign = endDirSign = 0;

			Vec3 from = fromNode.Pos;
			Vec3 to = toNode.Pos;

			// Performs the same checks as TryGetCase2Axes, except the two direction axes must
			// differ and both must avoid the shared axis. With three axes, this makes startAxis
			// and endAxis exactly the two non-shared axes.
			if (!TryGetSharedAxis(from, to, ctx.CaseAxisTol, out sharedAxis))
				return false;

			Vec3 startUnit;
			if (!TryGetAxisUnitDir(fromNode.Dir, out startUnit))
				return false;

			Vec3 endUnit;
			if (!TryGetAxisUnitDir(toNode.Dir, out endUnit))
				return false;

			startAxis = GetAxisIndexFromUnitDir(startUnit);
			endAxis = GetAxisIndexFromUnitDir(endUnit);

			if (startAxis < 0 || endAxis < 0)
				return false;

			// Истинный ортогональный CASE 2:
			// обе точки уже лежат в одной плоскости,
			// но направления заломов ортогональны внутри этой плоскости.
			if (startAxis == endAxis)
				return false;

			if (startAxis == sharedAxis || endAxis == sharedAxis)
				return false;

			sharedValue = GetAxisValue(from, sharedAxis);

			if (Math.Abs(GetAxisValue(to, sharedAxis) - sharedValue) > ctx.CaseAxisTol)
				return false;

			startA = GetAxisValue(from, startAxis);
			endA = GetAxisValue(to, startAxis);

			startB = GetAxisValue(from, endAxis);
			endB = GetAxisValue(to, endAxis);

			// startDirSign is read on startAxis from the start direction, and endDirSign on
			// endAxis from the end direction.
			startDirSign = SignNonZero(GetAxisValue(startUnit, startAxis));
			endDirSign = SignNonZero(GetAxisValue(endUnit, endAxis));

			if (startDirSign == 0 || endDirSign == 0)
				return false;

			if (Math.Abs(endA - startA) <= ctx.CaseAxisTol)
				return false;

			if (Math.Abs(endB - startB) <= ctx.CaseAxisTol)
				return false;

			return true;
		}
		
		// ---------------------------------------------------------------------
		// Имя функции: TryBuildCase2D_Segment
		// Назначение : 1-й обычный ортогональный прямоугольник CASE 2
		// RU: equal-depth bridge:
		// RU: (startA,startB) -> (endA,startB) -> (endA,endB)
		// ---------------------------------------------------------------------
		private static bool TryBuildCase2D_Segment(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			int sharedAxis,
			int startAxis,
			int endAxis,
			float sharedValue,
			float startA,
			float endA,
			float startB,
			float endB,
			out List<Vec3> segment,
			out int candidateNo)
		{
			segment = new List<Vec3>();
			candidateNo = 0;

			// Single-corner route: p2 takes the end's coordinate on startAxis and the start's
			// coordinate on endAxis. With startAxis X, endAxis Z, from (0,y,0) and to (10,y,4), p2
			// is (10,y,0). The list is validated without normalization and is reported as
			// candidate 1.
			Vec3 p2 = BuildCase2Point(
				sharedAxis, sharedValue,
				startAxis, endA,
				endAxis, startB);

			List<Vec3> candidate = new List<Vec3>
			{
				fromNode.Pos,
				p2,
				toNode.Pos
			};

			if (TryValidateCase2Polyline(ctx, fromNode, toNode, candidate))
			{
				segment = candidate;
				candidateNo = 1;
				return true;
			}

			return false;
		}
	
		// ---------------------------------------------------------------------
		// Имя функции: TryBuildCase2E_Segment
		// Назначение : 2-й ортогональный прямоугольник
		// RU: shifted bridge:
		// RU: (startA,startB) -> (reliefA,startB) -> (reliefA,bridgeB) -> (endA,bridgeB)
		// ---------------------------------------------------------------------
		private static bool TryBuildCase2E_Segment(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			int sharedAxis,
			int startAxis,
			int endAxis,
			float sharedValue,
			float startA,
			float endA,
			float startB,
			float endB,
			int startDirSign,
			int endDirSign,
			out List<Vec3> segment,
			out int candidateNo)
		{
			segment = new List<Vec3>();
			candidateNo = 0;

			// Builds 18 candidates from 3 relief offsets along startAxis times 3 bridge offsets
			// along endAxis. Each pair adds two lists in order, the shifted bridge and then the
			// corner variant, so odd candidate numbers are shifted bridges and even ones are
			// corner variants.
			float relief = ctx.RequiredStraight;
			List<List<Vec3>> candidates = new List<List<Vec3>>();

			// Offsets move in each node's facing direction by RequiredStraight, RequiredStraight
			// plus one grid step, and twice RequiredStraight. With startA 0, sign +1, relief 10
			// and grid 5, this gives 10, 15 and 20.
			float[] startAVariants =
			{
				startA + startDirSign * relief,
				startA + startDirSign * (relief + ctx.RouteGrid),
				startA + startDirSign * (relief * 2f)
			};

			float[] endBVariants =
			{
				endB + endDirSign * relief,
				endB + endDirSign * (relief + ctx.RouteGrid),
				endB + endDirSign * (relief * 2f)
			};

			foreach (float reliefA in startAVariants)
			{
				foreach (float bridgeB in endBVariants)
				{
					Vec3 p2 = BuildCase2Point(
						sharedAxis, sharedValue,
						startAxis, reliefA,
						endAxis, startB);

					Vec3 p3 = BuildCase2Point(
						sharedAxis, sharedValue,
						startAxis, reliefA,
						endAxis, bridgeB);

					Vec3 p4 = BuildCase2Point(
						sharedAxis, sharedValue,
						startAxis, endA,
						endAxis, bridgeB);

					// Shifted bridge: leave along startAxis to reliefA, cross along endAxis to
					// bridgeB, run along startAxis to endA, then enter the end along endAxis.
					candidates.Add(new List<Vec3>
					{
						fromNode.Pos,
						p2,
						p3,
						p4,
						toNode.Pos
					});

					// corner variant:
					// (startA,startB) -> (reliefA,startB) -> (endA,startB) -> (endA,bridgeB)
					Vec3 p3Rev = BuildCase2Point(
						sharedAxis, sharedValue,
						startAxis, endA,
						endAxis, startB);

					// p2 and p3Rev both sit at startB, so this route keeps going along startAxis
					// from reliefA to endA before turning toward bridgeB and the end.
					Vec3 p4Rev = BuildCase2Point(
						sharedAxis, sharedValue,
						startAxis, endA,
						endAxis, bridgeB);

					candidates.Add(new List<Vec3>
					{
						fromNode.Pos,
						p2,
						p3Rev,
						p4Rev,
						toNode.Pos
					});
				}
			}

			// Candidates are normalized and validated in list order, and the first valid one is
			// returned.
			return TryPickValidCase2Candidate(
				ctx, fromNode, toNode, candidates,
				out segment,
				out candidateNo);
		}	
		
		
		private static Case2PatternType ClassifyCase2Pattern(
			float startD,
			float endD,
			int startDirSign,
			int endDirSign,
			float tol)
		{
			// With both signs equal to ±1, exactly one of opposite and sameDir holds, so None
			// comes from a depth difference within tol. Examples: startD 0, endD 10 with signs
			// +1/-1 gives deltaSign +1, equal to startDirSign, so Case2A. Swapping the depths
			// gives Case2B. Signs +1/+1 give Case2C for either sign of deltaD.
			float deltaD = endD - startD;

			// совпадение по d — паттерн не определён
			if (Math.Abs(deltaD) <= tol)
				return Case2PatternType.None;

			bool opposite = (startDirSign == -endDirSign);
			bool sameDir = (startDirSign == endDirSign);

			int deltaSign = Math.Sign(deltaD);

			if (opposite)
			{
				// Case2A: ровное
				// p -> +d -> начало отрезка, потом плавно расширяется,
				// и сходится плавно к p2 -> -d
				if (deltaSign == startDirSign)
					return Case2PatternType.Case2A;

				// Case2B: заход в сторону от deltaD,
				// потом p1, потом от p1 к началу отрезка знак d плавно меняется на deltaD,
				// и заканчивается +deltaD
				return Case2PatternType.Case2B;
			}

			if (sameDir)
			{
				// Case2C: одинаковые знаки d,
				// значит при независимом заходе случайно оба попали в одну линию d
				return Case2PatternType.Case2C;
			}

			return Case2PatternType.None;
		}
		
		// ---------------------------------------------------------------------
		// Имя функции: TryBuildCase2A_Segment
		// Назначение : построить Case2A без полилиний под 45°
		// RU: Case2A:
		// RU: противоположные знаки заломов по d;
		// RU: все промежуточные повороты — в ортогональных плоскостях,
		// RU: которые не пересекают само ребро 3D connector.
		// ---------------------------------------------------------------------
		private static bool TryBuildCase2A_Segment(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			int sharedAxis,
			int dirAxis,
			int mainAxis,
			float sharedValue,
			float startD,
			float endD,
			float startM,
			float endM,
			int startDirSign,
			int endDirSign,
			out List<Vec3> segment,
			out int candidateNo)
		{
			segment = new List<Vec3>();
			candidateNo = 0;

			float requiredStraight = ctx.RequiredStraight;

			// Случай, когда основной промежуток вырожден.
			// Тогда касательных прямых быть не должно.
			int sign = SignNonZero(endM - startM);
			// A main-axis gap shorter than RequiredStraight rejects the pattern. The sign is
			// needed because the outer-split points step away from the end along the main axis.
			if (sign == 0)
				return false;

			// Если p1 и p2 фактически совпали/почти совпали,
			// эта схема не должна применяться.
			if (Math.Abs(endM - startM) < requiredStraight)
				return false;

			List<List<Vec3>> finalCandidates = new List<List<Vec3>>();

            // Each stub sits RequiredStraight in front of its node along dirAxis, so the legs
            // leaving and entering the nodes can meet the minimum straight.
            float startStub = startD + startDirSign * requiredStraight;
            float endStub = endD + endDirSign * requiredStraight;

            float o1 = startStub;
            float o2 = endStub;
            float o3 = (startD + endD) * 0.5f;
            // Seven depth levels along dirAxis, tried in this order: start stub, midpoint of the
            // two depths, end stub, each stub pushed one more grid step, and each stub pushed one
            // more RequiredStraight. Each level o gives the U-shaped route from -> (o, startM) ->
            // (o, endM) -> to, numbered as candidates 1 to 7.
            float[] oVariantsA =
            {
                o1,
                o3,
                o2,
                o1 + startDirSign * ctx.RouteGrid,
                o2 + endDirSign * ctx.RouteGrid,
                o1 + startDirSign * requiredStraight,
                o2 + endDirSign * requiredStraight
            };
       
            // ---------- ВАРИАНТЫ 1 .. N ТОЛЬКО CASE2A ----------
            foreach (float o in oVariantsA)
			{
				Vec3 pA = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, o,
					mainAxis, startM);

				Vec3 pB = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, o,
					mainAxis, endM);

				finalCandidates.Add(new List<Vec3>
				{
					fromNode.Pos,
					pA,
					pB,
					toNode.Pos
				});
			}

			// ---------- ВАРИАНТЫ N+1 .. M: OUTER SPLIT ----------
			float[] outerOffsets =
			{
				Math.Max(ctx.RouteGrid, requiredStraight),
				Math.Max(ctx.RouteGrid * 2f, requiredStraight + ctx.RouteGrid),
				Math.Max(ctx.RouteGrid * 3f, requiredStraight * 2f)
			};

			// Outer split, candidates 8 to 10: the route steps to outerM, behind the start on the
			// side away from the end, and crosses there between the two stubs. With
			// RequiredStraight 10 and grid 5 the offsets are 10, 15 and 20, so startM 0 and endM
			// 40 give outerM of -10, -15 and -20.
			foreach (float outerOffset in outerOffsets)
			{
				float outerM = startM - sign * outerOffset;

				// формируем 5 одновременно живущих ортогональных плоскостей,
				// не считая самого ребра 3D connector
				Vec3 q1 = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, startStub,
					mainAxis, startM);

				Vec3 q2 = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, startStub,
					mainAxis, outerM);

				Vec3 q3 = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, endStub,
					mainAxis, outerM);

				Vec3 q4 = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, endStub,
					mainAxis, endM);

				finalCandidates.Add(new List<Vec3>
				{
					fromNode.Pos,
					q1,
					q2,
					q3,
					q4,
					toNode.Pos
				});
			}

			return TryPickValidCase2Candidate(
				ctx, fromNode, toNode, finalCandidates,
				out segment,
				out candidateNo);
		}		
		
		// ---------------------------------------------------------------------
		// Имя функции: TryBuildCase2B_Segment
		// Назначение : построить Case2B без полилиний под 45°
		// RU: Case2B:
		// RU: противоположные знаки заломов по d, deltaD против направления старта;
		// RU: цикл смещается в сторону конечной точки.
		// ---------------------------------------------------------------------
		private static bool TryBuildCase2B_Segment(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			int sharedAxis,
			int dirAxis,
			int mainAxis,
			float sharedValue,
			float startD,
			float endD,
			float startM,
			float endM,
			int startDirSign,
			int endDirSign,
			out List<Vec3> segment,
			out int candidateNo)
		{
			segment = new List<Vec3>();
			candidateNo = 0;

			float requiredStraight = ctx.RequiredStraight;

			int sign = SignNonZero(endM - startM);
			if (sign == 0)
				return false;

			// Для CASE2B нужен зазор между p1 и p2 побольше:
			// чтобы влезли outer split и subsplit.
			if (Math.Abs(endM - startM) < requiredStraight * 2f)
				return false;

			List<List<Vec3>> finalCandidates = new List<List<Vec3>>();

			// Stubs are placed as in Case2A, but here the depth stays fixed at the stubs and the
			// variants move the crossing level o along the main axis.
			float startStub = startD + startDirSign * requiredStraight;
			float endStub = endD + endDirSign * requiredStraight;

			// Вариант 1 активен только для CASE2B:
			// максимально отдаляем end-stub перпендикулярную точку
			// от первой перпендикулярной точки p1.
			float[] oVariantsB =
			{
				endM - sign * requiredStraight,
				(startM + endM) * 0.5f,
				startM + sign * requiredStraight,
				startM - sign * Math.Max(ctx.RouteGrid, requiredStraight),
				startM - sign * Math.Max(ctx.RouteGrid * 2f, requiredStraight + ctx.RouteGrid),
				endM + sign * Math.Max(ctx.RouteGrid, requiredStraight),
				endM + sign * Math.Max(ctx.RouteGrid * 2f, requiredStraight + ctx.RouteGrid)
			};

			// Each o gives from -> (startStub, startM) -> (startStub, o) -> (endStub, o) ->
			// (endStub, endM) -> to, as candidates 1 to 7. Example with startM 0, endM 40,
			// RequiredStraight 10 and grid 5: o takes the values 30, 20, 10, -10, -15, 50 and 55
			// in order.
			foreach (float o in oVariantsB)
			{
				Vec3 pA = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, startStub,
					mainAxis, startM);

				Vec3 pB = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, startStub,
					mainAxis, o);

				Vec3 pC = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, endStub,
					mainAxis, o);

				Vec3 pD = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, endStub,
					mainAxis, endM);

				finalCandidates.Add(new List<Vec3>
				{
					fromNode.Pos,
					pA,
					pB,
					pC,
					pD,
					toNode.Pos
				});
			}

			return TryPickValidCase2Candidate(
				ctx, fromNode, toNode, finalCandidates,
				out segment,
				out candidateNo);
		}
		
		
		// ---------------------------------------------------------------------
		// Имя функции: TryBuildCase2C_Segment
		// Назначение : построить Case2C без полилиний под 45°
		// RU: Case2C:
		// RU: одинаковые знаки d,
		// RU: кандидат 1 — p2 с кусочком 3D path и конечная точка p;
		// RU: кандидат 2 — как выше + один обратный ортогональный сегмент.
		// ---------------------------------------------------------------------
		private static bool TryBuildCase2C_Segment(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			int sharedAxis,
			int dirAxis,
			int mainAxis,
			float sharedValue,
			float startD,
			float endD,
			float startM,
			float endM,
			int startDirSign,
			out List<Vec3> segment,
			out int candidateNo)
		{
			segment = new List<Vec3>();
			candidateNo = 0;

			float requiredStraight = ctx.RequiredStraight;

			float deltaM = endM - startM;
			int sign = SignNonZero(deltaM);
			if (sign == 0)
				return false;

			// Если p1 и p2 фактически совпали/почти совпали,
			// эта схема не должна применяться.
			if (Math.Abs(deltaM) < requiredStraight)
				return false;

			List<List<Vec3>> finalCandidates = new List<List<Vec3>>();

			// Общая боковая плоскость мира для одинаковых знаков,
			// на которой попали и p, и p2.
			float sharedD = (startDirSign > 0)
				? Math.Max(startD, endD) + requiredStraight
				: Math.Min(startD, endD) - requiredStraight;

			// Кандидат 1:
			// p2-точка отнесена в боковую плоскость, дальше прям путь к p
			float[] sharedDVariants =
			{
				sharedD,
				sharedD + startDirSign * ctx.RouteGrid
			};

			// sharedD lies RequiredStraight beyond whichever node is farther out in the common
			// facing direction, so both nodes reach it moving forward. For example, startD 0, endD
			// 8, sign +1 and RequiredStraight 10 give 18. Candidates 1 and 2 use sharedD and
			// sharedD plus one grid step, routing from -> (sharedD, startM) -> (sharedD, endM) ->
			// to.
			foreach (float sharedVariantD in sharedDVariants)
			{
				Vec3 q2Side = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, sharedVariantD,
					mainAxis, startM);

				Vec3 psSide = BuildCase2Point(
					sharedAxis, sharedValue,
					dirAxis, sharedVariantD,
					mainAxis, endM);

				finalCandidates.Add(new List<Vec3>
				{
					fromNode.Pos,
					q2Side,
					psSide,
					toNode.Pos
				});
			}

			// Кандидат 2:
			// p2-точка = линия d начала + p-точка = линия d конца,
			// p1-точка отнесена в боковую плоскость,
			// затем ёще +1 обратный подъём без захода за линию,
			// затем уже выход к p.
			float startStubC = startD + startDirSign * requiredStraight;
			// The second group uses each node's own stub, both offset by startDirSign, which
			// equals the end sign in this pattern. q2ReturnD and psReturnD therefore always stay
			// endD minus startD apart.
			float endStubC = endD + startDirSign * requiredStraight;

			float[] returnVariantsC =
			{
				0f,
				ctx.RouteGrid,
				requiredStraight,
				requiredStraight + ctx.RouteGrid
			};

			float[] outerEscapeOffsets =
			{
				Math.Max(ctx.RouteGrid, requiredStraight),
				Math.Max(ctx.RouteGrid * 2f, requiredStraight + ctx.RouteGrid),
				Math.Max(ctx.RouteGrid * 3f, requiredStraight * 2f)
			};

			// Four return offsets times three outer offsets give candidates 3 to 14. Each leaves
			// to outerM behind the start along the main axis, crosses there between the two
			// depths, and comes back at endM.
			foreach (float returnOffset in returnVariantsC)
			{
				float q2ReturnD = startStubC + startDirSign * returnOffset;
				float psReturnD = endStubC + startDirSign * returnOffset;

				foreach (float outerOffset in outerEscapeOffsets)
				{
					float outerM = startM - sign * outerOffset;

					Vec3 q2A = BuildCase2Point(
						sharedAxis, sharedValue,
						dirAxis, q2ReturnD,
						mainAxis, startM);

					Vec3 q2B = BuildCase2Point(
						sharedAxis, sharedValue,
						dirAxis, q2ReturnD,
						mainAxis, outerM);

					Vec3 psA = BuildCase2Point(
						sharedAxis, sharedValue,
						dirAxis, psReturnD,
						mainAxis, outerM);

					Vec3 psB = BuildCase2Point(
						sharedAxis, sharedValue,
						dirAxis, psReturnD,
						mainAxis, endM);

					finalCandidates.Add(new List<Vec3>
					{
						fromNode.Pos,
						q2A,
						q2B,
						psA,
						psB,
						toNode.Pos
					});
				}
			}

			return TryPickValidCase2Candidate(
				ctx, fromNode, toNode, finalCandidates,
				out segment,
				out candidateNo);
		}		

		
		// ---------------------------------------------------------------------
		// Имя функции: TryValidateCase2Polyline
		// Назначение : 3-я универсальная часть CASE 2
		// RU: проверяет конечный кандидат по правилам:
		// RU: ортогональность, минимальная прямая RequiredStraight, корректный вход/выход,
		// RU: отсутствие локального разворота на 180°,
		// RU: collision-check по AABB.
		// ---------------------------------------------------------------------
		private static bool TryValidateCase2Polyline(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			List<Vec3> candidate)
		{
			// Unlike the Case3 validator, this one does not normalize. Lists from
			// TryPickValidCase2Candidate arrive normalized, while the D and rectangle builders
			// pass theirs as built. Every segment, ends included, must reach RequiredStraight less
			// CaseAxisTol, and HasImmediateLocalUTurn receives the whole list.
			if (candidate == null || candidate.Count < 2)
				return false;

			if ((candidate[0] - fromNode.Pos).LengthSquared() > 1e-12f)
				return false;

			if ((candidate[candidate.Count - 1] - toNode.Pos).LengthSquared() > 1e-12f)
				return false;

			// Если промежуточная ломаная создаёт локальный разворот
			// уже прямо у старта или прямо у конца — кандидат грязный.
			if (HasImmediateLocalUTurn(candidate, ctx.CaseAxisTol))
				return false;

			for (int i = 0; i < candidate.Count - 1; i++)
			{
				Vec3 segStart = candidate[i];
				Vec3 segEnd = candidate[i + 1];

				Vec3 dirVec;
				if (!TryGetSingleAxisDirection(segStart, segEnd, ctx.CaseAxisTol, out dirVec))
					return false;

				float segLen = AxisSegmentLength(segStart, segEnd);

				if (segLen + ctx.CaseAxisTol < ctx.RequiredStraight)
					return false;

				if (i == 0 &&
					!DirectionMatchesSegment(fromNode.Dir, dirVec, true, ctx.DirTolDot))
					return false;

				if (i == candidate.Count - 2 &&
					!DirectionMatchesSegment(toNode.Dir, dirVec, false, ctx.DirTolDot))
					return false;
			}

			if (!IsCasePolylineClearByAabb(candidate, ctx))
				return false;

			return true;
		}


		// ---------------------------------------------------------------------
		// Имя функции: TryPickValidCase2Candidate
		// Назначение: выбрать первый валидный кандидат CASE 2
		// ---------------------------------------------------------------------
		private static bool TryPickValidCase2Candidate(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			IEnumerable<List<Vec3>> candidates,
			out List<Vec3> segment,
			out int pickedCandidateNo)
		{
			// Candidate numbers are 1-based positions in the sequence, counted for failing
			// candidates too, so the number identifies which generated list won. A null sequence
			// is treated as empty, and the returned segment is the normalized copy.
			segment = new List<Vec3>();
			pickedCandidateNo = 0;

			int no = 0;
			foreach (List<Vec3> rawCandidate in candidates ?? Enumerable.Empty<List<Vec3>>())
			{
				no++;

				List<Vec3> normalized = NormalizeCase2Candidate(rawCandidate);
				if (TryValidateCase2Polyline(ctx, fromNode, toNode, normalized))
				{
					segment = normalized;
					pickedCandidateNo = no;
					return true;
				}
			}

			return false;
		}


		// ---------------------------------------------------------------------
		// Имя функции: NormalizeCase2Candidate
		// Назначение: убрать почти одинаковые идущие подряд узлы
		// ---------------------------------------------------------------------
		private static List<Vec3> NormalizeCase2Candidate(List<Vec3> candidate)
		{
			// Only consecutive near-duplicates (squared distance at most 1e-12) are removed.
			// Collinear middle points are kept, unlike in NormalizeCase3Candidate, so two
			// consecutive same-direction segments stay separate and each must reach
			// RequiredStraight.
			List<Vec3> result = new List<Vec3>();

			if (candidate == null)
				return result;

			foreach (Vec3 p in candidate)
			{
				if (result.Count == 0)
				{
					result.Add(p);
					continue;
				}

				if ((p - result[result.Count - 1]).LengthSquared() <= 1e-12f)
					continue;

				result.Add(p);
			}

			return result;
		}

		
		// ---------------------------------------------------------------------
		// Имя функции: GetAxisValue
		// Назначение : получить координату вектора по индексу оси
		// RU: 0 = X, 1 = Y, 2 = Z.
		// ---------------------------------------------------------------------
		private static float GetAxisValue(Vec3 v, int axis)
		{
			// Any index outside 0..2, including the -1 used when no axis was found, yields 0
			// instead of throwing.
			switch (axis)
			{
				case 0: return v.X;
				case 1: return v.Y;
				case 2: return v.Z;
				default: return 0f;
			}
		}

		// ---------------------------------------------------------------------
		// Имя функции: SetAxisValue
		// Назначение : задать координату вектора по индексу оси
		// RU: 0 = X, 1 = Y, 2 = Z.
		// ---------------------------------------------------------------------
		private static Vec3 SetAxisValue(Vec3 v, int axis, float value)
		{
			// Vec3 is a struct passed by value, so the change is made to the local copy and
			// returned. An index outside 0..2 returns the vector unchanged.
			switch (axis)
			{
				case 0: v.X = value; break;
				case 1: v.Y = value; break;
				case 2: v.Z = value; break;
			}

			return v;
		}

		// ---------------------------------------------------------------------
		// Имя функции: BuildCase2Point
		// Назначение : собрать точку CASE 2 по 3 осям
		// ---------------------------------------------------------------------
		private static Vec3 BuildCase2Point(
			int sharedAxis, float sharedValue,
			int dirAxis, float dirValue,
			int mainAxis, float mainValue)
		{
			// Starts from zero and writes each axis. With three distinct indices every component
			// is set; for example, shared 1 = 5, dir 0 = 2 and main 2 = 7 give (2,5,7). If indices
			// repeat, the later write wins and the unnamed component stays 0.
			Vec3 v = Vec3.Zero;
			v = SetAxisValue(v, sharedAxis, sharedValue);
			v = SetAxisValue(v, dirAxis, dirValue);
			v = SetAxisValue(v, mainAxis, mainValue);
			return v;
		}


		// ---------------------------------------------------------------------
		// Имя функции: SignNonZero
		// Назначение : вернуть знак только для ненулевого значения
		// ---------------------------------------------------------------------
		private static int SignNonZero(float v)
		{
			// Returns 0 for zero and also for NaN, since both comparisons are false; callers treat
			// 0 as a failure.
			if (v > 0f) return 1;
			if (v < 0f) return -1;
			return 0;
		}

		#region 8) РЕЗОЛВ МАРШРУТА МЕЖДУ ВХОДОМ И ВЫХОДОМ
		// =====================================================================
		// 11) РЕЗОЛВ МАРШРУТА МЕЖДУ ВХОДОМ И ВЫХОДОМ
		// маршрут строится через узлы start / mids / end:
		// start и end — стабы с направлением, mids — промежуточные точки.
		// =============================================================
		private static List<RouteNode> BuildRouteNodes(RouteSolveContext ctx)
		{
			// The order defines the route: the start stub with its SafeNorm direction, each entry
			// of ctx.MidPoints in order with no direction, then the end stub. The returned list
			// therefore holds at least the two stubs.
			List<RouteNode> nodes = new List<RouteNode>();

			nodes.Add(new RouteNode(
				ctx.StartPos,
				SafeNorm(ctx.StartDir),
				RouteNodeKind.Stub));

			foreach (Vec3 mid in ctx.MidPoints)
			{
				nodes.Add(new RouteNode(
					mid,
					null,
					RouteNodeKind.Waypoint));
			}

			nodes.Add(new RouteNode(
				ctx.EndPos,
				SafeNorm(ctx.EndDir),
				RouteNodeKind.Stub));

			return nodes;
		}

		// ---------------------------------------------------------------------
		// Имя функции: TryGetSharedAxis
		// Назначение : найти общую неподвижную ось между двумя точками
		// RU: если ровно одна координата совпадает — точки лежат
		// RU: в одной плоскости.
		// ---------------------------------------------------------------------
		private static bool TryGetSharedAxis(
			Vec3 from,
			Vec3 to,
			float posTol,
			out int sharedAxis)
		{
			// Exactly one coordinate must match within posTol. From (0,0,0) to (5,0,3) only Y
			// matches, giving axis 1. (5,0,0) matches on Y and Z and is rejected, as are point
			// pairs matching on no axis or on all three.
			sharedAxis = -1;

			bool xEq = Math.Abs(to.X - from.X) <= posTol;
			bool yEq = Math.Abs(to.Y - from.Y) <= posTol;
			bool zEq = Math.Abs(to.Z - from.Z) <= posTol;

			int eqCount = (xEq ? 1 : 0) + (yEq ? 1 : 0) + (zEq ? 1 : 0);
			int diffCount = 3 - eqCount;

			if (eqCount != 1 || diffCount != 2)
				return false;

			if (xEq) sharedAxis = 0;
			else if (yEq) sharedAxis = 1;
			else sharedAxis = 2;

			return true;
		}

		// ---------------------------------------------------------------------
		// Имя функции: TryBuildOrthogonalRectangleCandidate
		// Назначение : построить валидный ортогональный прямоугольник CASE 2
		// RU: p -> p1relief -> p1relief2 -> p2endAxis -> p2.
		// ---------------------------------------------------------------------
		private static bool TryBuildOrthogonalRectangleCandidate(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			int sharedAxis,
			int startAxis,
			int endAxis,
			float sharedValue,
			float reliefA,
			float bridgeB,
			out List<Vec3> segment)
		{
			// Here endA holds the start node's coordinate on endAxis, and startB holds the end
			// node's coordinate on startAxis. The route leaves along startAxis to reliefA, runs
			// along endAxis to bridgeB, runs along startAxis to the end's startAxis coordinate,
			// then enters the end along endAxis. The list is validated without normalization.
			segment = new List<Vec3>();

			float endA = GetAxisValue(fromNode.Pos, endAxis);
			float startB = GetAxisValue(toNode.Pos, startAxis);

			Vec3 p1 = BuildCase2Point(
				sharedAxis, sharedValue,
				startAxis, reliefA,
				endAxis, endA);

			Vec3 p2 = BuildCase2Point(
				sharedAxis, sharedValue,
				startAxis, reliefA,
				endAxis, bridgeB);

			Vec3 p3 = BuildCase2Point(
				sharedAxis, sharedValue,
				startAxis, startB,
				endAxis, bridgeB);

			List<Vec3> candidate = new List<Vec3>
			{
				fromNode.Pos,
				p1,
				p2,
				p3,
				toNode.Pos
			};

			if (TryValidateCase2Polyline(ctx, fromNode, toNode, candidate))
			{
				segment = candidate;
				return true;
			}

			return false;
		}
		
		
		// ---------------------------------------------------------------------
		// Имя функции: TryBuildCase2F_Segment
		// Назначение: попытаться построить case2f.
		// ---------------------------------------------------------------------
		private static bool TryBuildCase2F_Segment(
			RouteSolveContext ctx,
			RouteNode fromNode,
			RouteNode toNode,
			int sharedAxis,
			int startAxis,
			int endAxis,
			float sharedValue,
			float startA,
			float endA,
			float startB,
			float endB,
			int startDirSign,
			int endDirSign,
			out List<Vec3> segment,
			out int candidateNo)
		{
			segment = new List<Vec3>();
			candidateNo = 0;

			// The first try offsets each node by RequiredStraight in its facing direction and is
			// candidate 1. With startA 0, sign +1, endB 4, sign -1 and RequiredStraight 10, this
			// gives reliefA 10 and bridgeB -6.
			float reliefA = startA + startDirSign * ctx.RequiredStraight;
			float bridgeB = endB + endDirSign * ctx.RequiredStraight;

			if (TryBuildOrthogonalRectangleCandidate(
					ctx, fromNode, toNode,
					sharedAxis, startAxis, endAxis,
					sharedValue,
					reliefA, bridgeB,
					out segment))
			{
				candidateNo = 1;
				return true;
			}

			// Второй обычный вариант — с +1 шагом сетки.
			float reliefA2 = reliefA + startDirSign * ctx.RouteGrid;
			float bridgeB2 = bridgeB + endDirSign * ctx.RouteGrid;

			// Both offsets grow by one grid step in the same directions, for example to 15 and -11
			// with grid 5, and this route is reported as candidate 2.
			if (TryBuildOrthogonalRectangleCandidate(
					ctx, fromNode, toNode,
					sharedAxis, startAxis, endAxis,
					sharedValue,
					reliefA2, bridgeB2,
					out segment))
			{
				candidateNo = 2;
				return true;
			}

			return false;
		}		

		
        #endregion
	}
}
