/*
 * Defines two private enums used by the connector renderer, and a method that yields the order of
 * axes (0 = X, 1 = Y, 2 = Z as indices) along which a right-angled route steps from one point to
 * another, always ending on a requested final axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HelixToolkit.Wpf;
using OBLELIX.Models;
using SharpDX;

namespace OBLELIX.Helpers
{
    public static partial class Connector3DRenderer
    {
        private enum Case2PatternType
        {
            None,
            Case2A,
            Case2B,
            Case2C,
            Case2D,
            Case2E,
            Case2F,
            Case2G,
            Case2H
        }

        private enum RouteNodeKind
        {
            Flange,
            Stub,
            Waypoint
        }

        /// <summary>
        /// Lazily yields each axis that needs movement, followed by finalAxis exactly once and
        /// last. The other axes are ranked Y, then Z, then X. An axis gets a +100 penalty when its
        /// signed move has a dot product below -0.5 with the normalized startDir. For example, with
        /// moves needed on axes 0 and 1, finalAxis 2 and a zero startDir, the result is 1, 0, 2. If
        /// the Y move instead points against startDir, Y ranks 101 against X's 2, giving 0, 1, 2.
        /// </summary>
        static IEnumerable<int> MakeRouteCycle(
    Vector3 from,
    Vector3 to,
    int finalAxis,
    float eps,
    Vector3 startDir = default)
        {
            var needed = new List<int>();
            for (int axis = 0; axis < 3; axis++)
            {
                if (AxisNeedsMove(from, to, axis, eps))
                    needed.Add(axis);
            }

            // The final axis is always part of the route, even when from and to already agree on
            // it.
            if (!needed.Contains(finalAxis))
                needed.Add(finalAxis);

            var remaining = needed
                .Where(a => a != finalAxis)
                .ToList();

            var ordered = remaining
                .OrderBy(axis =>
                {
                    Vector3 axisMove = GetSignedAxisMove(from, to, axis, eps);
                    Vector3 firstStartDir = SafeNorm(startDir);

                    int reversePenalty = 0;
                    // A zero-length start or move vector skips the penalty, so the default
                    // startDir leaves only the fixed axis ranking.
                    if (firstStartDir.LengthSquared() > 1e-12f &&
                        axisMove.LengthSquared() > 1e-12f &&
                        Vector3.Dot(axisMove, firstStartDir) < -0.5f)
                    {
                        reversePenalty += 100;
                    }

                    return reversePenalty + axis switch
                    {

                        1 => 0,
                        2 => 1,

                        0 => 2,
                        _ => 9
                    };
                });

            foreach (int next in ordered)
                yield return next;

            yield return finalAxis;
        }

    }
}
