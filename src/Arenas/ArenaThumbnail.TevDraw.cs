/*
 * Stores the opaque world triangles (pass 0, no alpha test) once, each as a corner and two edge
 * vectors. Clear then answers segment visibility by testing every triangle in turn.
 */
using System.Numerics;
using MphRecomp.Assets;

namespace MphRecomp.Arenas;

public static partial class ArenaThumbnail
{
    // The opaque triangles, for line-of-sight tests.
    sealed class Solid
    {
        readonly Vector3[] _a, _e1, _e2;

        public Solid(Bundle b)
        {
            var a = new List<Vector3>();
            var e1 = new List<Vector3>();
            var e2 = new List<Vector3>();
            foreach (var (m, first, count, pass) in b.Batches)
                if (pass == 0 && !b.Mats[m].Gx.AlphaTest)
                    for (int v = first; v + 2 < first + count; v += 3)
                    {
                        Vector3 p0 = b.Pos(v);
                        a.Add(p0);
                        e1.Add(b.Pos(v + 1) - p0);
                        e2.Add(b.Pos(v + 2) - p0);
                    }
            _a = [.. a];
            _e1 = [.. e1];
            _e2 = [.. e2];
        }

        /// Whether no opaque triangle crosses the segment between the two points (Moller-Trumbore).
        public bool Clear(Vector3 from, Vector3 to)
        {
            // d is the segment unnormalised, so t runs from 0 at from to 1 at to. Faces of either
            // winding block, since the sign of det is not checked.
            Vector3 d = to - from;
            for (int i = 0; i < _a.Length; i++)
            {
                Vector3 pv = Vector3.Cross(d, _e2[i]);
                float det = Vector3.Dot(_e1[i], pv);
                if (MathF.Abs(det) < 1e-9f)
                    continue;
                float inv = 1 / det;
                Vector3 tv = from - _a[i];
                float u = Vector3.Dot(tv, pv) * inv;
                if (u is < 0 or > 1)
                    continue;
                Vector3 qv = Vector3.Cross(tv, _e1[i]);
                float v = Vector3.Dot(d, qv) * inv;
                if (v < 0 || u + v > 1)
                    continue;
                float t = Vector3.Dot(_e2[i], qv) * inv;
                // Hits within 0.0001 of from are ignored, so a point on a surface does not block
                // itself, and hits at or past to do not count. For example, a segment from the
                // origin to (0, 10, 0) crossing a triangle at y = 5 has t = 0.5 and is blocked.
                if (t is > 0.0001f and < 1)
                    return false;
            }
            return true;
        }
    }
}
