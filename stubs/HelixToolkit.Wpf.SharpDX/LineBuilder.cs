// Stand-in for HelixToolkit.Wpf.SharpDX's LineBuilder: really collects the line segments the code adds.
using SharpDX;

namespace HelixToolkit.Wpf.SharpDX
{
    public class LineBuilder
    {
        private readonly Vector3Collection _positions = new Vector3Collection();
        private readonly IntCollection _lineIndices = new IntCollection();

        public void AddLine(Vector3 p0, Vector3 p1)
        {
            _positions.Add(p0);
            _positions.Add(p1);
            _lineIndices.Add(_positions.Count - 2);
            _lineIndices.Add(_positions.Count - 1);
        }

        /// <summary>Builds the line list; when unify is true, equal positions are merged into one.</summary>
        public LineGeometry3D ToLineGeometry3D(bool unify = false)
        {
            if (!unify)
            {
                return new LineGeometry3D { Positions = new Vector3Collection(_positions), Indices = new IntCollection(_lineIndices) };
            }
            var positions = new Vector3Collection();
            var indices = new IntCollection();
            var seen = new Dictionary<Vector3, int>();
            foreach (int i in _lineIndices)
            {
                var p = _positions[i];
                if (!seen.TryGetValue(p, out int j))
                {
                    j = positions.Count;
                    positions.Add(p);
                    seen[p] = j;
                }
                indices.Add(j);
            }
            return new LineGeometry3D { Positions = positions, Indices = indices };
        }
    }
}
