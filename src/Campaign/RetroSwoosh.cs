/*
 * Simulates a trail effect as a ring buffer of points driven by a particle description's tracks,
 * then turns it into geometry. Place sets the emitter frame. Step advances one frame: it
 * overwrites the oldest slot with a freshly emitted point and updates every active point's
 * velocity, position, offset, color, radius and spin from the tracks. Triangles walks the ring
 * from newest to oldest and builds a triangular tube, a ribbon or spline-joined strips, depending
 * on Path, SIDE and SPLN; Spine returns the same points for sprites. The track readers share one
 * seeded Random, so results repeat only for the same seed and the same call order.
 */
using MphRead;
using MphRecomp.Import.Retro;
using static MphRecomp.Import.Retro.Part;
using OpenTK.Mathematics;
using System.Runtime.CompilerServices;

namespace MphRecomp.Campaign;

// A swoosh effect: a trail of points driven from a particle description.
public sealed class RetroSwoosh
{
    /// <summary>
    /// One slot of the ring. Pos moves by Vel each frame, UseOffset is Offset plus any NPOS
    /// displacement, and Center adds Pos and UseOffset; Ax, Ay and Az are the emitter axes copied
    /// at emission.
    /// </summary>
    private struct Point
    {
        public bool Active;
        public int Start;           // Frame at which this particular point began
        public Vector3 Pos;
        public Vector3 Vel;
        public Vector3 Offset;
        public Vector3 UseOffset;
        public Vector4 Color;
        public float Radius;
        public float Rot;           // Spin angle (degrees) of the cross-section around the spine
        public float Rotm;          // Extra spin angle (degrees)
        public Vector3 Ax;          // Point's frame - X axis
        public Vector3 Ay;          // Point's frame - Y axis
        public Vector3 Az;          // Point's frame - Z axis
        public float Right;         // Right radius (for non-centered shapes)
    }

    /// <summary>
    /// One output corner; U runs along the trail and V is 0 on one edge and 1 on the other.
    /// </summary>
    public readonly record struct Vertex(Vector3 Pos, Vector2 Uv, Vector4 Color);

    private readonly Swoosh _d;
    private readonly Random _rand;
    /// <summary>
    /// Ring of LENG + 1 slots, never fewer than two; stepping down from _cur with wrap-around
    /// visits ever older points.
    /// </summary>
    private readonly Point[] _pts;
    /// <summary>
    /// Last frame on which points are emitted; later Steps only retire slots.
    /// </summary>
    private readonly int _pslt;
    private readonly int _leng;
    private readonly int _side;
    private readonly int _spln;
    private readonly bool _tube;
    private readonly bool _wire;
    /// <summary>
    /// Index of the newest point; Step advances it before writing, so the slot it lands on held the
    /// oldest point.
    /// </summary>
    private int _cur;
    private int _frame;
    /// <summary>
    /// Number of active slots; nothing is drawn with fewer than two.
    /// </summary>
    private int _count;
    private Vector3 _at;
    private Vector3 _ax = Vector3.UnitX;
    private Vector3 _ay = Vector3.UnitY;
    private Vector3 _az = Vector3.UnitZ;
    /// <summary>
    /// Frame used by frame-based keyed tracks; stays -1 until a path Step sets it, after which
    /// those tracks read the swoosh's frame instead of a point's age.
    /// </summary>
    private int _ef = -1;
    /// <summary>
    /// Scratch for Spline: four cross sections of _side corners each, grown on demand and reused
    /// between calls.
    /// </summary>
    private Vector3[] _sp = Array.Empty<Vector3>();

    public bool Emitting = true;
    public bool Path;              // Its points start at the placed position

    public uint Texture => _d.Texture;
    /// <summary>
    /// A nonzero SBDM makes the swoosh additive whatever AALP says.
    /// </summary>
    public bool Additive => _d.Flag("AALP") || (_d["SBDM"]?.I ?? 0) != 0;

    // Blend mode of the swoosh.
    public (RetroBlend Blend, float Lod) Mode
    {
        get
        {
            Elem? mode = _d["SBDM"];
            if (mode == null)
            {
                // Without SBDM the AALP flag alone picks additive or alpha blending, with a level
                // of detail of 0.
                return (_d.Flag("AALP") ? RetroBlend.Add : RetroBlend.Alpha, 0f);
            }
            return RetroBlends.Mp3(mode.I);
        }
    }

    /// <summary>
    /// Path swooshes draw as a ribbon, tube or splines once they have two slots and two sides;
    /// others draw only as the fixed triangular tube.
    /// </summary>
    public bool Drawable => Path ? _leng >= 2 && !_wire && _side >= 2 : _tube;
    /// <summary>
    /// Finished once emission has stopped or run past PSLT and fewer than two points remain to form
    /// a segment.
    /// </summary>
    public bool Done => (!Emitting || _frame >= _pslt) && _count < 2;

    public RetroSwoosh(Swoosh desc, int seed)
    {
        // Shape settings are read once here, and the seed makes RAND, IRND and RNDV draws
        // repeatable. Without PSLT the emission limit is 0x7FFFFF frames.
        _d = desc;
        _rand = new Random(seed);
        _leng = Int(_d["LENG"], 0) + 1;
        _side = Int(_d["SIDE"], 0);
        _spln = Int(_d["SPLN"], 0);
        _wire = _d.Flag("WIRE");
        _pts = new Point[Math.Max(2, _leng)];
        _pslt = _d["PSLT"] != null ? Int(_d["PSLT"], 0) : 0x7FFFFF;
        _tube = _leng >= 2 && _side == 3 && _spln <= 0 && !_wire;
    }

    // Places a swoosh into the system's local space. The axes are used to widen the figure.
    public void Place(Matrix4 frame)
    {
        // In OpenTK's row layout Row3 holds the translation and Rows 0 to 2 the axes; new points
        // copy the axes at emission, and path points also start at the translation.
        _at = frame.Row3.Xyz;
        _ax = frame.Row0.Xyz;
        _ay = frame.Row1.Xyz;
        _az = frame.Row2.Xyz;
    }

    // On path swooshes, a vector is taken in the point's own frame.
    private Vector3 W(in Point p, Vector3 v) => Path ? p.Ax * v.X + p.Ay * v.Y + p.Az * v.Z : v;

    // Advances the simulation one frame.
    public void Step()
    {
        // Every track is sampled with the slot count as its life, so a ten-slot swoosh reaches the
        // end of a percent or LFTW track at age 10.
        int n = _pts.Length;
        // Path swooshes pin frame-based keyed tracks to the swoosh's frame; see Keyed.
        if (Path)
            _ef = _frame;
        // The head moves before writing, so the slot reused is the oldest one and _cur always
        // names the newest point.
        if (++_cur >= _pts.Length)
            _cur = 0;
        ref Point head = ref _pts[_cur];
        // The count rises only when the slot was idle, because overwriting an active point leaves
        // the total unchanged.
        if (Emitting && _frame < _pslt)
        {
            head.Pos = Path ? _at : Vector3.Zero; // Converted to world space when the triangles are built
            head.Rot = Real(_d["IROT"], 0, n, 0f);
            head.Rotm = 0;
            head.Start = _frame;
            if (!head.Active)
            {
                _count++;
                head.Active = true;
            }
            head.Ax = _ax;
            head.Ay = _ay;
            head.Az = _az;
            // Initial velocity and offset are turned into the emitter's axes on path swooshes.
            head.Vel = W(head, Vec(_d["IVEL"], 0, n));
            head.Offset = W(head, Vec(_d["POFS"], 0, n));
            head.UseOffset = head.Offset;
            head.Color = _d["COLR"] != null ? Color(_d["COLR"], 0, n) : Vector4.One;
        }
        else if (head.Active)
        {
            // Once emission stops, each Step retires the oldest slot, so the trail drains from its
            // tail until Done.
            _count = Math.Max(0, _count - 1);
            head.Active = false;
        }
        if (_count > 0)
        {
            bool star = _d.Flag("SROT");
            bool css = _d.Flag("LLRD") || _d["RRAD"] == null; // The left radius serves both sides
            for (int i = 0; i < _pts.Length; i++)
            {
                ref Point p = ref _pts[i];
                if (!p.Active)
                    continue;
                // Frames since emission, 0 on the Step that wrote the point.
                int age = _frame - p.Start;
                // With SROT the IROT track drives the spin over age and keeps the previous angle
                // if IROT is absent. Otherwise the spin holds and ROTM supplies the extra spin.
                if (star)
                {
                    p.Rot = Real(_d["IROT"], age, n, p.Rot);
                    p.Rotm = 0;
                }
                else
                {
                    p.Rotm = Real(_d["ROTM"], Path ? _frame : age, n, 0f);
                }
                // VLM2 runs after VELM, so a CNST in VLM2 overrides whatever VELM did this frame.
                Mod(_d["VELM"], age, n, ref p);
                Mod(_d["VLM2"], age, n, ref p);
                // A point stays where it was emitted on its first frame.
                if (age > 0)
                    p.Pos += p.Vel;
                if (_d["NPOS"] != null)
                    p.UseOffset = p.Offset + W(p, Vec(_d["NPOS"], age, n));
                if (_d["COLR"] != null)
                    p.Color = Color(_d["COLR"], age, n);
                p.Radius = Real(_d["LRAD"], age, n, 0f);
                if (Path)
                    p.Right = css ? p.Radius : Real(_d["RRAD"], age, n, 0f);
            }
        }
        // Incremented after the update, so a point emitted in this Step has age 0 throughout it.
        _frame++;
    }

    // Converts the structure into triangles in world space, with color and texture coordinates attached.
    public void Triangles(Matrix4 toWorld, List<Vertex> into, Vector3 camera = default)
    {
        // A segment needs two active points, so fewer draw nothing.
        if (!Drawable || _count < 2)
            return;
        // TSPN is the number of points per texture repeat. A zero, negative or absent value falls
        // back to the slot count minus one, so ten slots give a span of 1/9.
        int tspn = _d["TSPN"] != null ? Int(_d["TSPN"], 0) : 0;
        if (tspn <= 0)
            tspn = _pts.Length - 1;
        float span = 1f / tspn; // The texture coordinate advances by this much per point
        // Path swooshes without three sides go to Ribbon (two sides, no spline) or Spline. A
        // three-sided path with SPLN also uses Spline, and every other case becomes the triangular
        // tube below.
        if (Path && _side != 3)
        {
            // A path swoosh with no three-sided cross section
            if (_side == 2 && _spln <= 0)
            {
                Ribbon(toWorld, into, span, camera);
                return;
            }
            Spline(toWorld, into, span, tspn);
            return;
        }
        if (Path && _spln > 0)
        {
            Spline(toWorld, into, span, tspn);
            return;
        }
        // Three corners 120 degrees apart form the tube's cross section.
        const float Step = 2f * MathF.PI / 3f;
        // Two slots per corner, swapped through cur and prev, hold this point's ring and the ring
        // of the point before it in the walk.
        Vector3[] cornerA = new Vector3[2];
        Vector3[] cornerB = new Vector3[2];
        Vector3[] cornerC = new Vector3[2];
        int cur = 0;
        int prev = 1;
        Vector4 colorCur = Vector4.Zero;
        Vector4 colorPrev;
        bool defined = false;
        float texFar = -span;
        int ptr = _cur;
        // Walks from newest to oldest. Corners are built even for inactive slots, but faces are
        // emitted only between two consecutive active points.
        for (int age = 0; age < _pts.Length; age++)
        {
            Point p = _pts[ptr];
            if (--ptr < 0)
                ptr = _pts.Length - 1;
            float angle = MathF.PI * (p.Rot + p.Rotm) / 180f;
            Vector3 mid = Center(p);
            if (Path)
            {
                cornerA[cur] = TubeCorner(p, angle) + mid;
                cornerB[cur] = TubeCorner(p, angle + Step) + mid;
                cornerC[cur] = TubeCorner(p, angle + 2 * Step) + mid;
            }
            else
            {
                cornerA[cur] = Corner(angle, p.Radius) + mid;
                cornerB[cur] = Corner(angle + Step, p.Radius) + mid;
                cornerC[cur] = Corner(angle + 2 * Step, p.Radius) + mid;
            }
            cornerA[cur] = Vector3.TransformPosition(cornerA[cur], toWorld);
            cornerB[cur] = Vector3.TransformPosition(cornerB[cur], toWorld);
            cornerC[cur] = Vector3.TransformPosition(cornerC[cur], toWorld);
            colorPrev = colorCur;
            // A gap breaks the tube, and the next active point only seeds the ring for the face
            // after it.
            if (!p.Active)
            {
                defined = false;
            }
            else if (!defined)
            {
                defined = true;
                colorCur = p.Color;
            }
            else
            {
                colorCur = p.Color;
                float umax = texFar;
                texFar += span;
                // Both ends subtract the integer part of the nearer end, keeping u small without
                // splitting a face. With span 0.25 the first face has umax -0.25, vcur -1, tcur
                // 0.75 and tprev 1.0; the next has umax 0, vcur 0, tcur 0 and tprev 0.25. The
                // small bias makes a value a hair under a whole number count as that number.
                float vcur = MathF.Floor(umax + 0.0001f);
                float tcur = umax - vcur;
                float tprev = texFar - vcur;
                // This point's corners get tprev and the previous point's corners get tcur, each
                // end with its own color.
                Face(into, cornerA[cur], cornerB[cur], cornerB[prev], cornerA[prev], tprev, tcur, colorCur, colorPrev);
                Face(into, cornerB[cur], cornerC[cur], cornerC[prev], cornerB[prev], tprev, tcur, colorCur, colorPrev);
                Face(into, cornerC[cur], cornerA[cur], cornerA[prev], cornerC[prev], tprev, tcur, colorCur, colorPrev);
            }
            // Swapping makes this point's corners the previous ring for the next iteration.
            cur ^= 1;
            prev ^= 1;
        }
    }

    /// <summary>
    /// A corner on a circle of radius r in the local XZ plane, used by non-path tubes, which ignore
    /// the point axes.
    /// </summary>
    private static Vector3 Corner(float angle, float r) => new(r * MathF.Cos(angle), 0f, r * MathF.Sin(angle));

    // The points of the swoosh in world space, with their radius and color, for drawing as sprites.
    public void Spine(Matrix4 toWorld, List<(Vector3 Pos, float Radius, Vector4 Color)> into)
    {
        if (!Drawable || _count < 2)
            return;
        // Length of the world X axis, used to scale the radius into world units.
        float vs = toWorld.Row0.Xyz.Length;
        int ptr = _cur;
        for (int age = 0; age < _pts.Length; age++)
        {
            Point p = _pts[ptr];
            if (--ptr < 0)
                ptr = _pts.Length - 1;
            // One entry per slot, newest first, so gaps keep their place in the sequence.
            into.Add(p.Active
                ? (Vector3.TransformPosition(Center(p), toWorld), p.Radius * vs * (Path ? p.Ax.Length : 1f), p.Color)
                : (Vector3.Zero, -1f, default)); // A negative radius marks a gap
        }
    }

    // A corner of the tube's cross section in the point's frame.
    private static Vector3 TubeCorner(in Point s, float angle) => s.Ax * (s.Radius * MathF.Sin(angle))
        + s.Az * (s.Radius * MathF.Cos(angle));

    /// <summary>
    /// Index modulo the slot count that stays non-negative; with 10 slots Wrap(-1) is 9.
    /// </summary>
    private int Wrap(int i) => (i % _pts.Length + _pts.Length) % _pts.Length;

    /// <summary>
    /// Position plus the NPOS-adjusted offset; every builder uses this as the point's middle.
    /// </summary>
    private static Vector3 Center(in Point s) => s.Pos + s.UseOffset;

    // A strip of quads between two-sided cross sections.
    private void Ribbon(Matrix4 toWorld, List<Vertex> into, float span, Vector3 camera)
    {
        bool orient = _d.Flag("ORNT");
        Vector3 campoint = Vector3.TransformPosition(camera, toWorld.Inverted()); // Camera in the figure's space
        Vector3 across = Vector3.Zero;
        Vector3 endA = default;
        Vector3 endB = default;
        Vector4 endColor = default;
        float endRank = 0;
        // Whether the previous active point left an edge to join. A gap clears it, so no quad
        // spans the gap.
        bool paired = false;
        float tex = 0;
        int ptr = _cur;
        for (int age = 0; age < _pts.Length; age++)
        {
            Point p = _pts[ptr];
            if (!p.Active)
            {
                paired = false;
                ptr = Wrap(ptr - 1);
                continue;
            }
            Vector3 mid = Center(p);
            Vector3 offA;
            Vector3 offB;
            if (orient)
            {
                // The edges lie across the strip, perpendicular to the direction toward the camera.
                int prev = Wrap(ptr - 1);
                int next = Wrap(ptr + 1);
                // Direction toward the older neighbour. At the oldest slot, whose older neighbour
                // wraps to the head, or when that neighbour is inactive, it uses the direction
                // away from the newer neighbour instead.
                Vector3 along = prev != _cur && _pts[prev].Active
                    ? _pts[prev].Pos - p.Pos
                    : p.Pos - _pts[next].Pos;
                Vector3 to = campoint - mid;
                Vector3 side = Vector3.Cross(along, to);
                // A degenerate cross product, as when the camera lies along the trail, reuses the
                // previous edge direction.
                side = side.LengthSquared > 1e-12f ? side.Normalized() : across;
                if (Vector3.Dot(side, across) < 0)
                    side = -side; // Keeps the faces from flipping sides between points
                across = side;
                // The unit edge direction carries no emitter scale, so the length of the X axis
                // supplies it.
                float vs = p.Ax.Length;
                offA = side * (p.Radius * vs) + mid;
                offB = -side * (p.Right * vs) + mid;
            }
            else
            {
                float angle = MathF.PI * (p.Rot + p.Rotm) / 180f;
                // Edge direction spun in the Ax/Az plane by the point's rotation; edge A reaches
                // Radius along it and edge B reaches Right the other way.
                Vector3 direction = p.Ax * MathF.Sin(angle) + p.Az * MathF.Cos(angle);
                offA = direction * p.Radius + mid;
                offB = -direction * p.Right + mid;
            }
            offA = Vector3.TransformPosition(offA, toWorld);
            offB = Vector3.TransformPosition(offB, toWorld);

            // Quad from the previous point's edge to this one, with the A edge at v 0 and the B
            // edge at v 1, as two triangles.
            if (paired)
            {
                var aa = new Vertex(endA, new Vector2(endRank, 0), endColor);
                var ba = new Vertex(endB, new Vector2(endRank, 1), endColor);
                var bb = new Vertex(offB, new Vector2(tex, 1), p.Color);
                var ab = new Vertex(offA, new Vector2(tex, 0), p.Color);
                into.Add(aa); into.Add(ba); into.Add(bb);
                into.Add(aa); into.Add(bb); into.Add(ab);
            }
            // u wraps after the quad is emitted, so one quad can end at exactly 1 and the next
            // starts at 0. With span 0.5 the ranks run 0, 0.5, 1, then 0, 0.5.
            if (tex >= 1)
                tex--;
            endA = offA;
            endB = offB;
            endColor = p.Color;
            endRank = tex;
            paired = true;
            tex += span;
            ptr = Wrap(ptr - 1);
        }
    }

    // Strips between cross sections, joined by splines.
    private void Spline(Matrix4 toWorld, List<Vertex> into, float span, int tspn)
    {
        int side = Math.Max(1, _side);
        int spline = Math.Max(0, _spln);
        int count = _pts.Length;
        // With CROS only half the sides are stepped, each joined to the opposite corner
        bool css = _d.Flag("CROS");
        // One or two sides give a single strip; six sides give six strips, or three with CROS.
        int steps = side <= 2 ? 1 : (css ? side / 2 : side);
        // Each span that is joined by splines is divided evenly, every division carrying its texture.
        float chunk = span / (spline + 1);
        // Four sections are buffered: the newer neighbour, the pair's two points and the older
        // neighbour.
        if (_sp.Length < 4 * side)
            _sp = new Vector3[4 * side];
        int ptr = _cur;
        // Visits count - 1 adjacent pairs, newest first; a pair with an inactive end leaves a gap.
        for (int age = 0; age < count - 1; age++)
        {
            int prev = Wrap(ptr - 1);
            if (!_pts[ptr].Active || !_pts[prev].Active)
            {
                ptr = Wrap(ptr - 1);
                continue;
            }
            int before = Wrap(ptr + 1);
            int after = Wrap(ptr - 2);
            // Neighbours beyond either end of the live trail, including a wrap onto the head, are
            // replaced by the pair's own endpoints.
            if (ptr == _cur || !_pts[before].Active)
                before = ptr;
            if (after == _cur || !_pts[after].Active)
                after = prev;
            // With only two slots the wrapped neighbour indices would land on the pair in swapped
            // order, so both are pinned.
            if (count <= 2)
            {
                before = ptr;
                after = prev;
            }
            Section(0, _pts[before], side);
            Section(1, _pts[ptr], side);
            Section(2, _pts[prev], side);
            Section(3, _pts[after], side);
            // The whole segment takes the newer point's color.
            Vector4 color = _pts[ptr].Color;
            // u restarts every tspn segments; span 0.25, tspn 4 and age 6 give tcur 0.5.
            float tcur = age % tspn * span;
            // Each segment is cut into SPLN + 1 pieces, each advancing u by chunk; SPLN 1 with
            // span 0.25 gives 0.125 per piece.
            for (int s = 0; s <= spline; s++)
            {
                float t0 = (float)s / (spline + 1);
                float t1 = (float)(s + 1) / (spline + 1);
                float ucur = tcur + chunk;
                for (int i = 0; i < steps; i++)
                {
                    // j is the opposite corner with CROS, otherwise the next corner round,
                    // wrapping to 0.
                    int j = css ? i + side / 2 : (i + 1) % side;
                    Vector3 a = Spline(i, side, t0);
                    Vector3 b = Spline(j, side, t0);
                    a = Vector3.TransformPosition(a, toWorld);
                    b = Vector3.TransformPosition(b, toWorld);
                    Vector3 c = Spline(j, side, t1);
                    Vector3 d = Spline(i, side, t1);
                    c = Vector3.TransformPosition(c, toWorld);
                    d = Vector3.TransformPosition(d, toWorld);
                    var va = new Vertex(a, new Vector2(tcur, 0), color);
                    var vb = new Vertex(b, new Vector2(tcur, 1), color);
                    var vc = new Vertex(c, new Vector2(ucur, 1), color);
                    var vd = new Vertex(d, new Vector2(ucur, 0), color);
                    into.Add(va); into.Add(vb); into.Add(vc);
                    into.Add(va); into.Add(vc); into.Add(vd);
                }
                tcur = ucur;
            }
            ptr = Wrap(ptr - 1);
        }
    }

    /// <summary>
    /// Fills row j of _sp with the corners of s, in the swoosh's local space.
    /// </summary>
    private void Section(int j, in Point s, int side)
    {
        for (int i = 0; i < side; i++)
        {
            // The corners are spaced evenly around the circle, and the spin is added to each angle.
            float a = 360f / side * i;
            float r = MathF.PI * (a + s.Rot + s.Rotm) / 180f;
            // Corners with an angle in (0, 180] use Radius, and the rest, corner 0 included, use
            // Right. With four sides the corners at 90 and 180 take Radius, and those at 0 and 270
            // take Right.
            float c = a > 0 && a <= 180 ? s.Radius : s.Right;
            _sp[j * side + i] = s.Ax * (c * MathF.Cos(r)) + s.Az * (c * MathF.Sin(r)) + Center(s);
        }
    }

    // A cardinal spline, the general form of the Hermite blend used to join points into a smooth curve.
    private Vector3 Spline(int k, int side, float t)
    {
        // The four rows of _sp are this corner's control points. The curve runs from p1 at t = 0
        // to p2 at t = 1, and p0 and p3 only shape its slope.
        Vector3 p0 = _sp[k];
        Vector3 p1 = _sp[side + k];
        Vector3 p2 = _sp[side * 2 + k];
        Vector3 p3 = _sp[side * 3 + k];
        if (t <= 0)
            return p1;
        if (t >= 1)
            return p2;
        float t2 = t * t;
        float t3 = t2 * t;
        return p0 * (-0.5f * t3 + t2 - 0.5f * t) + p1 * (1.5f * t3 - 2.5f * t2 + 1)
            + p2 * (-1.5f * t3 + 2 * t2 + 0.5f * t) + p3 * (0.5f * t3 - 0.5f * t2);
    }

    // One quad of the tube, as two triangles.
    private static void Face(List<Vertex> into, Vector3 curA, Vector3 curB, Vector3 prevB, Vector3 prevA,
        float uCur, float uPrev, Vector4 cCur, Vector4 cPrev)
    {
        // The cur pair takes uCur and cCur and the prev pair takes uPrev and cPrev; A corners sit
        // at v 0 and B corners at v 1.
        var a0 = new Vertex(curA, new Vector2(uCur, 0), cCur);
        var a1 = new Vertex(curB, new Vector2(uCur, 1), cCur);
        var b0 = new Vertex(prevB, new Vector2(uPrev, 1), cPrev);
        var b1 = new Vertex(prevA, new Vector2(uPrev, 0), cPrev);
        // Both triangles are wound the same way round
        into.Add(a0); into.Add(a1); into.Add(b0);
        into.Add(a0); into.Add(b0); into.Add(b1);
    }

    /// <summary>
    /// Uniform in [0, 1) from the shared seeded generator; each call advances it, so the order of
    /// draws matters.
    /// </summary>
    private float Rnd() => (float)_rand.NextDouble();

    // Samples a keyframe track.
    private float Keyed(Elem e, int frame, int life, int width, int lane)
    {
        // Keys are stored flat, width values per key, with lane picking the component; a color
        // track of width 4 reads lane 2 at index key * 4 + 2.
        float[] keys = e.Keys;
        int n = keys.Length / width;
        if (n == 0)
            return 0;
        if (e.Percent)
        {
            // Keys spaced by percent of the life. The last value is held from the life's end on; there is
            // no loop.
            float pos = frame * 100f / Math.Max(1, life);
            // With life 8 and frame 3, pos is 37.5, so the value lies halfway between keys 37 and
            // 38.
            int q = (int)pos;
            if (q >= n - 1)
                return keys[(n - 1) * width + lane];
            float f = pos - q;
            return keys[q * width + lane] + (keys[(q + 1) * width + lane] - keys[q * width + lane]) * f;
        }
        // Path swooshes sample by the swoosh's own frame; a looping track wraps between its loop bounds.
        int position = _ef >= 0 ? _ef : frame;
        // With a loop from 2 to 6, position 9 becomes (9 - 2) % 4 + 2 = 5. Without a loop,
        // positions past the last key hold that key, and negative ones read key 0.
        if (e.Loop && position >= e.LoopEnd && e.LoopEnd > e.LoopStart)
            position = (position - e.LoopStart) % (e.LoopEnd - e.LoopStart) + e.LoopStart;
        // Frame-based tracks step from key to key with no blending.
        return keys[Math.Clamp(position, 0, n - 1) * width + lane];
    }

    /// <summary>
    /// Reads an integer setting, truncated. A keyed track gives its value at frame 0, but once a
    /// path Step has set _ef, a frame-based track samples the swoosh's frame.
    /// </summary>
    private int Int(Elem e, int dflt)
    {
        if (e == null)
            return dflt;
        switch (e.Kind)
        {
            case "CNST":
                return e.I;
            case "KEYE":
            case "KEYP":
                return (int)Keyed(e, 0, 1, 1, 0);
            default:
                return dflt;
        }
    }

    // A real track. The ramp forms bound the value over the life.
    private float Real(Elem e, int frame, int life, float dflt)
    {
        // Missing tracks and unknown kinds give dflt, and child tracks fall back to 0.
        if (e == null)
            return dflt;
        switch (e.Kind)
        {
            case "CNST":
                return e.F;
            case "KEYE":
            case "KEYP":
                return Keyed(e, frame, life, 1, 0);
            case "RAND":
            case "IRND":
                {
                    // Each call draws anew, so a point gets a different value every Step in which
                    // the track is sampled.
                    float low = Real(e.Kid(0), frame, life, 0);
                    float high = Real(e.Kid(1), frame, life, 0);
                    return low + (high - low) * Rnd();
                }
            case "LFTW":
            case "ISWT":
                {
                    float low = Real(e.Kid(0), frame, life, 0);
                    float high = Real(e.Kid(1), frame, life, 0);
                    // Low 1, high 3, life 4 and frame 2 give 2; past the life the value stays at
                    // high.
                    return low + (high - low) * Math.Min(1, (float)frame / Math.Max(1, life));
                }
            case "ADD_":
                return Real(e.Kid(0), frame, life, 0) + Real(e.Kid(1), frame, life, 0);
            case "SUB_":
                return Real(e.Kid(0), frame, life, 0) - Real(e.Kid(1), frame, life, 0);
            case "MULT":
                return Real(e.Kid(0), frame, life, 0) * Real(e.Kid(1), frame, life, 0);
            case "SCAL":
                // Grows linearly with the frame; a child of 0.5 at frame 6 gives 3.
                return Real(e.Kid(0), frame, life, 0) * frame;
            default:
                return dflt;
        }
    }

    /// <summary>
    /// Vector tracks, with missing or unknown kinds giving zero; MULT multiplies component by
    /// component.
    /// </summary>
    private Vector3 Vec(Elem e, int frame, int life)
    {
        if (e == null)
            return Vector3.Zero;
        switch (e.Kind)
        {
            case "CNST":
                return new Vector3(Real(e.Kid(0), frame, life, 0), Real(e.Kid(1), frame, life, 0),
                    Real(e.Kid(2), frame, life, 0));
            case "KEYE":
            case "KEYP":
                return new Vector3(Keyed(e, frame, life, 3, 0), Keyed(e, frame, life, 3, 1), Keyed(e, frame, life, 3, 2));
            case "ADD_":
                return Vec(e.Kid(0), frame, life) + Vec(e.Kid(1), frame, life);
            case "SUB_":
                return Vec(e.Kid(0), frame, life) - Vec(e.Kid(1), frame, life);
            case "MULT":
                return Vec(e.Kid(0), frame, life) * Vec(e.Kid(1), frame, life);
            case "RNDV":
                if (Path)
                {
                    // A random direction from inside the unit sphere
                    float length = Real(e.Kid(0), frame, life, 0);
                    Vector3 v;
                    // Rejection sampling keeps draws inside the unit sphere and away from zero, so
                    // the normalized direction is uniform over the sphere.
                    do
                    {
                        v = new Vector3(Rnd() * 2 - 1, Rnd() * 2 - 1, Rnd() * 2 - 1);
                    } while (v.LengthSquared > 1 || v.LengthSquared < 1e-6f);
                    return v.Normalized() * length;
                }
                break;
        }
        return Vector3.Zero;
    }

    // A color track.
    private Vector4 Color(Elem e, int frame, int life)
    {
        // Missing tracks and unknown kinds give opaque white.
        if (e == null)
            return Vector4.One;
        switch (e.Kind)
        {
            case "CNST":
                return new Vector4(Real(e.Kid(0), frame, life, 0), Real(e.Kid(1), frame, life, 0),
                    Real(e.Kid(2), frame, life, 0), Real(e.Kid(3), frame, life, 0));
            case "KEYE":
            case "KEYP":
                return new Vector4(Keyed(e, frame, life, 4, 0), Keyed(e, frame, life, 4, 1), Keyed(e, frame, life, 4, 2),
                    Keyed(e, frame, life, 4, 3));
            case "FADE":
                {
                    Vector4 start = Color(e.Kid(0), frame, life);
                    Vector4 end = Color(e.Kid(1), frame, life);
                    float length = Real(e.Kid(2), frame, life, 0);
                    // FADE blends over kid 2 frames, so length 10 at frame 4 is 40% of the way to
                    // end; a length of zero or less jumps straight to end.
                    float fraction = length > 0 ? frame / length : 1;
                    return fraction > 1 ? end : Vector4.Lerp(start, end, fraction);
                }
            case "CFDL":
                if (Path)
                {
                    // CFDL blends across the point's life instead and reaches the second color at
                    // age life.
                    return Vector4.Lerp(Color(e.Kid(0), frame, life), Color(e.Kid(1), frame, life),
                        Math.Min(1, (float)frame / Math.Max(1, life)));
                }
                break;
        }
        return Vector4.One;
    }

    // Velocity changes: GRAV adds to the velocity, CNST sets it.
    private void Mod(Elem e, int frame, int life, ref Point p)
    {
        if (e == null)
            return;
        switch (e.Kind)
        {
            case "GRAV":
                // GRAV accumulates on every Step and is turned into the point's axes on path
                // swooshes.
                p.Vel += W(p, Vec(e.Kid(0), frame, life));
                break;
            case "CNST":
                p.Vel = W(p, new Vector3(Real(e.Kid(0), frame, life, 0), Real(e.Kid(1), frame, life, 0),
                    Real(e.Kid(2), frame, life, 0)));
                break;
        }
    }
}
