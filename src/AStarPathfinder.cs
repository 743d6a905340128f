/*
 * Finds a route across a blocked grid with A* search and returns it as pixel points at cell
 * centres. FindPath keeps a sorted open set of Node entries, a best-known cost per cell (gScore)
 * and a parent map (cameFrom). Each step moves to one of four neighbours and costs 1, plus 3 more
 * when it changes direction. When the goal cell is popped, ReconstructPath walks the parent map
 * back to the start.
 */
using System;
using System.Collections.Generic;
using System.Windows;


public class AStarPathfinder
{
    private class Node
    {
        public int X, Y;
        public double G, F;
        public (int, int) Dir;
        public Node(int x, int y, double g, double f, (int, int) dir)
        {
            X = x; Y = y; G = g; F = f; Dir = dir;
        }
    }

    /// <summary>
    /// Orders by F, then X, then Y. Two entries for the same cell with equal F compare as equal, so
    /// SortedSet.Add keeps only the one already present.
    /// </summary>
    private class NodeComparer : IComparer<Node>
    {
        public int Compare(Node a, Node b)
        {
            int result = a.F.CompareTo(b.F);
            if (result != 0) return result;

            result = a.X.CompareTo(b.X);
            if (result == 0)
                result = a.Y.CompareTo(b.Y);

            return result;
        }
    }

    /// <summary>
    /// Start and goal are grid cell coordinates; the result is in pixels. Returns null when the
    /// open set runs out before the goal is reached.
    /// </summary>
    public static List<Point> FindPath(
        Point start,
        Point goal,
        bool[,] grid,
        HashSet<(int, int, int, int)> existingSegments,
        int cellSize,
        HashSet<(int, int)> avoidCorners)
    {
        int width = grid.GetLength(0);
        int height = grid.GetLength(1);

        SortedSet<Node> openSet = new SortedSet<Node>(new NodeComparer());
        Dictionary<(int, int), (int, int)> cameFrom = new();
        Dictionary<(int, int), double> gScore = new();

        // The casts truncate, so a start of (2.7, 3.9) becomes cell (2, 3).
        int startX = (int)start.X, startY = (int)start.Y;
        int goalX = (int)goal.X, goalY = (int)goal.Y;

        Node startNode = new Node(startX, startY, 0, Heuristic(startX, startY, goalX, goalY), (0, 0));
        openSet.Add(startNode);
        gScore[(startX, startY)] = 0;

        (int dx, int dy)[] directions = { (0, -1), (-1, 0), (1, 0), (0, 1) };

        while (openSet.Count > 0)
        {
            Node current = openSet.Min;
            // Improved nodes are added again rather than updated, so stale entries can still be
            // popped. They are skipped when their cost is above the current gScore of their cell.
            openSet.Remove(current);
            if (current.G > gScore[(current.X, current.Y)]) continue;

            if (current.X == goalX && current.Y == goalY)
            {
                return ReconstructPath(cameFrom, (goalX, goalY), cellSize);
            }

            foreach (var (dx, dy) in directions)
            {
                int nx = current.X + dx;
                int ny = current.Y + dy;

                if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                if (grid[nx, ny]) continue;
                // Segments are directional: a blocked (a, b, c, d) stops only the move from (a, b)
                // to (c, d).
                if (existingSegments.Contains((current.X, current.Y, nx, ny))) continue;
                if (avoidCorners.Contains((nx, ny))) continue;

                double turnPenalty = 3;
                // A Dir of (0, 0) marks the start node, so the first move is never a turn. A
                // reversal also counts as a turn.
                bool isTurn = (current.Dir != (dx, dy) && current.Dir != (0, 0));
                // Example: arriving by moving right with G = 5, then stepping up gives 5 + 1 + 3 =
                // 9.
                double newG = gScore[(current.X, current.Y)] + 1 + (isTurn ? turnPenalty : 0);

                if (!gScore.ContainsKey((nx, ny)) || newG < gScore[(nx, ny)])
                {
                    cameFrom[(nx, ny)] = (current.X, current.Y);
                    gScore[(nx, ny)] = newG;
                    double f = newG + Heuristic(nx, ny, goalX, goalY);
                    openSet.Add(new Node(nx, ny, newG, f, (dx, dy)));
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Manhattan distance. Every step costs at least 1, so it never overestimates the remaining
    /// cost.
    /// </summary>
    private static double Heuristic(int x1, int y1, int x2, int y2)
    {
        return Math.Abs(x1 - x2) + Math.Abs(y1 - y2);
    }

    /// <summary>
    /// The start cell never gets a cameFrom entry, because its gScore of 0 can't be beaten, so the
    /// loop stops there. The start is then inserted last, at the front.
    /// </summary>
    private static List<Point> ReconstructPath(
        Dictionary<(int, int), (int, int)> cameFrom,
        (int, int) current,
        int cellSize)
    {
        List<Point> path = new List<Point>();
        while (cameFrom.ContainsKey(current))
        {
            // Converts a cell to its pixel centre: with cellSize 10, cell (3, 4) becomes (35, 45).
            // cellSize / 2 uses integer division, so a cellSize of 5 offsets by 2.
            path.Insert(0, new Point(current.Item1 * cellSize + cellSize / 2, current.Item2 * cellSize + cellSize / 2));
            current = cameFrom[current];
        }
        path.Insert(0, new Point(current.Item1 * cellSize + cellSize / 2, current.Item2 * cellSize + cellSize / 2));
        return path;
    }
}
