using MphRecomp.Import.Retro;
using OpenTK.Mathematics;
using Exp = MphRecomp.Import.Retro.Part.Elem;

namespace MphRecomp.Campaign;

// An electric emitter: each bolt is an arc between two emitted endpoints, shaped from a seed
//  drawn from the emitter's own random stream
public sealed partial class RetroElectric
{
    /// <summary>
    /// With no BLDM the emitter draws additively; only an explicit zero turns that off.
    /// </summary>
    public bool Additive => (_d["BLDM"]?.I ?? 1) != 0;
    public uint Texture => _d.Texture;
    public int Live => _live.Count;
    public int Most => _most;
    public float Rate => Real(_d["GRAT"], 0);

    /// <summary>
    /// Scales the tangents of every bolt added after it changes, on every emitter. At 0 both
    /// tangents vanish and new bolts take the straight path in Shape.
    /// </summary>
    public static float Bend = 1;

    private readonly Elsc _d;
    private readonly List<Bolt> _live = [];
    private readonly Random _rand;
    private readonly int _most;
    private readonly int _segs;
    private float _remainder;
    private int _frame;

    public Matrix4 Transform = Matrix4.Identity;
    public bool Emitting = true;

    public RetroElectric(Elsc d, int seed)
    {
        _d = d;
        _rand = new Random(seed);
        // SCNT caps live bolts at 0 to 32, default 1; it is read once, so a RAND here is rolled
        // only at construction.
        _most = Math.Clamp(Int(_d["SCNT"], 1), 0, 32);
        // Each bolt has _segs + 1 points, for example 9 points for the default 8.
        _segs = Math.Clamp(Int(_d["SSEG"], 8), 1, 64);
    }

    public bool Done => !Emitting && _live.Count == 0;

    public void Step()
    {
        // EndAt ties a bolt's far end to a point recomputed every frame, which is how an arc
        // tracks its target; world space in, local out
        Matrix4? inv = null;
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var b = _live[i];
            // Age rises before the check, so a Life 1 bolt survives until the next Step and is
            // drawn for one frame.
            if (++b.Age >= b.Life)
            {
                _live.RemoveAt(i); continue;
            }
            Widths(b);
            if (b.EndAt is not null)
            {
                // Inverted once per Step, and only when some bolt tracks a target.
                inv ??= Transform.Inverted();
                b.P1 = Vector3.TransformPosition(b.EndAt(), inv.Value);
                // The same seed replays the same jitter, so only the endpoint moves and the arc
                // keeps its look.
                b.Points = Shape(b);
            }
        }
        // No LIFE means the emitter never stops on its own; a RAND here is re-rolled every frame.
        int life = Int(_d["LIFE"], int.MaxValue);
        if (Emitting && _frame < life)
        {
            // GRAT per frame; one bolt per whole unit in the remainder, capped by SCNT
            _remainder += Math.Max(0, Rate);
            // Example: GRAT 0.4 accumulates 0.4, 0.8, 1.2 (one birth, 0.2 left), 0.6, 1.0 (one
            // birth). Births refused by the SCNT cap are dropped, not carried over.
            int births = (int)MathF.Floor(_remainder);
            _remainder -= births;
            for (int n = 0; n < births && _live.Count < _most; n++)
            {
                var (p0, v0) = Start();
                var (p1, v1) = End();
                Add(p0, v0, p1, v1);
            }
        }
        // Advances even when not emitting, because emitter expressions read _frame.
        _frame++;
    }

    // the two endpoints as the emitters roll them
    public (Vector3 Point, Vector3 Dir) Start() => Emit(_d["IEMT"], Vector3.Zero);
    /// <summary>
    /// With neither IEMT nor FEMT a bolt runs one unit along Y from the origin.
    /// </summary>
    public (Vector3 Point, Vector3 Dir) End() => Emit(_d["FEMT"], Vector3.UnitY);

    // a bolt whose far end is chosen by the caller rather than rolled. The far end is given in
    // world coordinates and passes through the inverse of Transform
    public int Spawn(Vector3 p0, Vector3 v0, Func<Vector3> endAt, Vector3 v1, int life = 0)
        => Add(p0, v0, Vector3.TransformPosition(endAt(), Transform.Inverted()), v1, endAt, life).Life;

    private Bolt Add(Vector3 p0, Vector3 v0, Vector3 p1, Vector3 v1,
                     Func<Vector3>? endAt = null, int life = 0)
    {
        var b = new Bolt
        {
            P0 = p0, V0 = v0 * Bend, P1 = p1, V1 = v1 * Bend, EndAt = endAt,
            Seed = _rand.Next(), Life = Math.Max(1, life > 0 ? life : Int(_d["SLIF"], 1))
        };
        b.Points = Shape(b);
        Widths(b);
        _live.Add(b);
        return b;
    }

    private void Widths(Bolt b)
    {
        for (int i = 0; i < 3; i++)
        {
            // Widths are evaluated at the bolt's own age and life, so percent envelopes run over
            // the bolt's life. A missing layer reads 0, and Collect skips it.
            b.Width[i] = Real(_d["LWD" + (i + 1)], 0, b.Age, b.Life);
        }
    }

    // The arc from P0 to P1. A bolt with no tangents is straight; give them a length and the
    // bolt follows a bezier through them
    private Vector3[] Shape(Bolt bolt)
    {
        // All shape randomness comes from this private stream, so reshaping a tracking bolt never
        // draws from _rand.
        var r = new Random(bolt.Seed);
        var (p0, p1, v0, v1) = (bolt.P0, bolt.P1, bolt.V0, bolt.V1);
        int n = _segs;
        var pts = new Vector3[n + 1];
        float step = 1f / n;
        if (v0 != Vector3.Zero || v1 != Vector3.Zero)
        {
            // A missing tangent borrows the other end's: with v0 zero, q0 sits at p1 + 2·v1.
            var q0 = v0 != Vector3.Zero ? p0 + v0 : p1 + v1 * 2;
            var q1 = v1 != Vector3.Zero ? p1 + v1 : p0 + v0 * 2;
            pts[0] = p0;
            for (int i = 1; i < n; i++)
            {
                // Jitter of ±0.45 of a step keeps neighbouring samples in order, since 0.45 + 0.45
                // < 1.
                float t = (i + Range(r, -0.45f, 0.45f)) * step;
                float u = 1 - t;
                pts[i] = u * u * u * p0 + 3 * u * u * t * q0 + 3 * u * t * t * q1 + t * t * t * p1;
            }
        }
        else
        {
            var dt = (p1 - p0) * step;
            pts[0] = p0;
            for (int i = 1; i < n; i++)
            {
                pts[i] = p0 + dt * (i + Range(r, -0.45f, 0.45f));
            }
        }
        // The endpoints are set exactly and are never displaced; the loops below touch only
        // indices 1 to n-1.
        pts[n] = p1;

        // one magnitude per chunk, from a fractal pass along the arc
        var ampls = new float[n + 1];
        // AMPL is read at the start of its envelope and doubled; with no AMPL the magnitude scale
        // is 1.
        float ampl = _d["AMPL"] is not null ? Real(_d["AMPL"], 1, 0, 1) * 2 : 1;
        float ampd = Real(_d["AMPD"], 0, 0, 1);
        // mags[0] and mags[n] stay 0, so the displacement tapers to nothing at both ends.
        Fractal(r, ampls, 0, n, ampl, ampd);

        // each chunk is pushed off the arc by its magnitude, turned about its direction by a
        //  shared random offset plus a jitter of its own
        Vector3 up = Vector3.UnitZ;
        {
            // up is the normal of the plane through the first, second and last points. It falls
            // back to LookUp when they are nearly collinear or too short.
            var to = pts[0] - pts[1];
            var fore = pts[n] - pts[1];
            if (to.LengthSquared > 1e-12f && fore.LengthSquared > 1e-12f)
            {
                to.Normalize();
                fore.Normalize();
                up = MathF.Abs(Vector3.Dot(to, fore)) > 0.9999f ? LookUp(pts[0], pts[1])
                    : Vector3.Cross(to, fore).Normalized();
            }
            else if (pts[0] != pts[1])
            {
                up = LookUp(pts[0], pts[1]);
            }
        }
        // One offset per bolt is drawn before any per-chunk jitter, so all chunks share a base
        // turn.
        float offset = Range(r, 0, 360);
        var disp = new Vector3[n + 1];
        for (int i = 1; i < n; i++)
        {
            var dir = pts[i] - pts[i - 1];
            if (dir.LengthSquared < 1e-12f) continue;
            // The jitter reaches ±16° scaled by this chunk's magnitude relative to ampl.
            float angle = (ampl != 0 ? ampls[i] / ampl * 16 * Range(r, -1, 1) : 0) + offset;
            disp[i] = Vector3.Transform(ampls[i] * up,
                Quaternion.FromAxisAngle(dir.Normalized(), MathHelper.DegreesToRadians(angle)));
        }
        // Applied in a separate pass so each chunk's axis above came from the undisplaced arc.
        for (int i = 1; i < n; i++)
        {
            pts[i] += disp[i];
        }
        if (_d.Flag("ZERY"))
        {
            // Flattening happens after displacement and includes the endpoints.
            for (int i = 0; i < pts.Length; i++) pts[i].Y = 0;
        }
        return pts;
    }

    // midpoint displacement: each midpoint is its ends' average plus a random amount scaled by
    //  the span and one scaled by AMPD
    private void Fractal(Random r, float[] mags, int start, int end, float ampl, float ampd)
    {
        // The random spread shrinks with the span. Example: n = 8 gives 9 mags, so the first call
        // uses r1 = 8/9·ampl around midpoint 4.
        float r1 = (end - start) / (float)mags.Length * ampl;
        int i = (start + end) / 2;
        float a = (mags[start] + mags[end]) / 2 + r1 * (float)r.NextDouble() - r1 / 2;
        mags[i] = a + ampd * (float)r.NextDouble() - ampd / 2;
        if ((start + end) % 2 == 1) mags[end - 1] = mags[end];
        if (i - start > 1) Fractal(r, mags, start, i, ampl, ampd);
        if (end - i > 1) Fractal(r, mags, i, end, ampl, ampd);
    }

    private static Vector3 LookUp(Vector3 from, Vector3 to)
    {
        var fwd = (to - from).Normalized();
        var right = Vector3.Cross(fwd, Vector3.UnitZ);
        if (right.LengthSquared < 1e-8f)
        {
            // forward is down or up the world z axis, so cross with z gives nothing to hold
            right = Vector3.UnitX;
        }
        // Returns the part of world Z perpendicular to the direction, unit length.
        return Vector3.Cross(right.Normalized(), fwd).Normalized();
    }

    // one segment per bolt, from its first point to its last
    public void Ends(List<(object Owner, Vector3 P0, Vector3 P1)> into)
    {
        foreach (var b in _live)
        {
            if (b.Points.Length != 0)
                into.Add((b, b.Points[0], b.Points[^1]));
        }
    }

    public void Collect(List<Line> into)
    {
        foreach (var b in _live)
        {
            // The local points are moved into world space on every call, and all layers of a bolt
            // share the one array.
            var pts = new Vector3[b.Points.Length];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = Vector3.TransformPosition(b.Points[i], Transform);
            for (int i = 1; i <= 3; i++)
            {
                float w = b.Width[i - 1];
                if (w <= 0 || _d["LWD" + i] is null) continue;
                var c = Color(_d["LCL" + i], b.Age, b.Life);
                // Alpha that truncates to 0 in 8 bits is skipped; for example, 0.003 × 255 = 0.77
                // gives 0.
                if ((int)(Math.Clamp(c.W, 0, 1) * 255) <= 0) continue;
                // Texture ids 0 and uint.MaxValue are both passed on as 0.
                into.Add(new Line(pts, w, c, i, Texture is 0 or uint.MaxValue ? 0 : Texture));
            }
        }
    }

    private float Rnd() => (float)_rand.NextDouble();
    private static float Range(Random r, float a, float b) => a + (b - a) * (float)r.NextDouble();

    private Vector3 RandomDir()
    {
        Vector3 v;
        float m;
        do
        {
            v = new Vector3(Rnd() * 2 - 1, Rnd() * 2 - 1, Rnd() * 2 - 1);
            m = v.LengthSquared;
        } while (m is <= 0.0001f or > 1);
        return v / MathF.Sqrt(m);
    }

    // an emitter's origin and direction; kinds not handled here are read as a plain vector
    private (Vector3 Point, Vector3 Dir) Emit(Exp? e, Vector3 none)
    {
        // An absent emitter yields the fallback point and a zero direction, and so a zero tangent.
        if (e is null) return (none, Vector3.Zero);
        int f = _frame;
        switch (e.Kind)
        {
            case "SEMR":
                return (Vec(e.Kid(0), f), Vec(e.Kid(1), f));
            case "SPHE":
            {
                var dir = RandomDir();
                // SPHE places the point on a sphere of radius Kid(1) around Kid(0), with speed
                // Kid(2).
                return (Vec(e.Kid(0), f) + dir * Real(e.Kid(1), 0, f), dir * Real(e.Kid(2), 0, f));
            }
            case "ASPH":
            {
                // direction from two angles, each with its own spread; the position is pushed
                //  along that direction by km, and lm is the speed
                var pos = Vec(e.Kid(0), f);
                float a = Real(e.Kid(1), 0, f), ar = Real(e.Kid(2), 0, f);
                float th = Real(e.Kid(3), 0, f), th2 = Real(e.Kid(4), 0, f);
                float lm = Real(e.Kid(5), 0, f), km = Real(e.Kid(6), 0, f);
                float yaw = MathHelper.DegreesToRadians(a + th * 0.5f - Rnd() * th);
                float pitch = MathHelper.DegreesToRadians(ar + th2 * 0.5f - Rnd() * th2);
                // Unit length, since x² + z² = cos²yaw. Yaw spans a ± th/2 and pitch spans ar ±
                // th2/2.
                var dir = new Vector3(-MathF.Sin(pitch) * MathF.Cos(yaw), MathF.Sin(yaw), MathF.Cos(yaw) * MathF.Cos(pitch));
                // The position moves lm along dir, and the returned direction has length km.
                return (pos + dir * lm, dir * km);
            }
            default:
                return (Vec(e, f), Vector3.Zero);
        }
    }

    /// <summary>
    /// RAND draws from the emitter stream on every evaluation, so random widths evaluated each Step
    /// shift the seeds of later bolts.
    /// </summary>
    private float Real(Exp? e, float dflt, int frame = 0, int life = 0) => e switch
    {
        null => dflt,
        { Kind: "CNST" } => e.F,
        { Kind: "RAND" or "IRND" } => MathHelper.Lerp(Real(e.Kid(0), 0, frame, life), Real(e.Kid(1), 0, frame, life), Rnd()),
        { Kind: "ADD_" } => Real(e.Kid(0), 0, frame, life) + Real(e.Kid(1), 0, frame, life),
        { Kind: "SUB_" } => Real(e.Kid(0), 0, frame, life) - Real(e.Kid(1), 0, frame, life),
        { Kind: "MULT" } => Real(e.Kid(0), 0, frame, life) * Real(e.Kid(1), 0, frame, life),
        { Kind: "KEYE" or "KEYP" } => Keyed(e, frame, life, 1),
        { Kind: "PULS" } => Real(Pulse(e, frame) ? e.Kid(2) : e.Kid(3), 0, frame, life),
        _ => dflt
    };

    private int Int(Exp? e, int dflt)
    {
        if (e is null) return dflt;
        switch (e.Kind)
        {
            case "CNST":
                return e.I;
            case "RAND":
            {
                int lo = Int(e.Kid(0), 0), hi = Int(e.Kid(1), 0);
                // Covers lo through hi: lo 2 and hi 4 give 2, 3 or 4.
                return lo + (int)(Rnd() * (hi - lo + 1));
            }
            case "ADD_":
                return Int(e.Kid(0), 0) + Int(e.Kid(1), 0);
            case "MULT":
                return Int(e.Kid(0), 0) * Int(e.Kid(1), 0);
            case "KEYE":
            case "KEYP":
                // Integer envelopes are always read at frame 0.
                return (int)Keyed(e, 0, 1, 1);
            default:
                return dflt;
        }
    }

    private bool Pulse(Exp e, int frame, bool vector = false)
    {
        int on = Int(e.Kid(0), 0), off = Int(e.Kid(1), 0);
        // Example: on 2 and off 3 give span 6. Scalars take Kid(2) on frames 0 to 1 of each cycle,
        // vectors on frames 0 to 2. off below 1 means always on.
        int span = on + off + 1;
        if (span < 0) span = 1;
        if (off < 1 || span == 0) return true;
        int f = frame % span;
        return vector ? f <= on : f < on;
    }

    private Vector3 Vec(Exp? e, int frame = 0) => e switch
    {
        null => Vector3.Zero,
        { Kind: "CNST" } => new Vector3(Real(e.Kid(0), 0, frame), Real(e.Kid(1), 0, frame), Real(e.Kid(2), 0, frame)),
        { Kind: "RNDV" } => RandomDir() * Real(e.Kid(0), 0, frame),
        { Kind: "ADD_" } => Vec(e.Kid(0), frame) + Vec(e.Kid(1), frame),
        { Kind: "PULS" } => Vec(Pulse(e, frame, true) ? e.Kid(2) : e.Kid(3), frame),
        { Kind: "KEYE" or "KEYP" } => new Vector3(Keyed(e, 0, 1, 3, 0), Keyed(e, 0, 1, 3, 1), Keyed(e, 0, 1, 3, 2)),
        _ => Vector3.Zero
    };

    // a colour is a float4; CFDL fades from its first colour to its second over the life
    private Vector4 Color(Exp? e, int frame, int life) => e switch
    {
        null => Vector4.One,
        { Kind: "CNST" } => new Vector4(Real(e.Kid(0), 0, frame, life), Real(e.Kid(1), 0, frame, life),
            Real(e.Kid(2), 0, frame, life), Real(e.Kid(3), 0, frame, life)),
        { Kind: "KEYE" or "KEYP" } => new Vector4(Keyed(e, frame, life, 4, 0), Keyed(e, frame, life, 4, 1),
            Keyed(e, frame, life, 4, 2), Keyed(e, frame, life, 4, 3)),
        { Kind: "CFDL" } => Vector4.Lerp(Color(e.Kid(0), frame, life), Color(e.Kid(1), frame, life),
            Math.Clamp(frame / (float)Math.Max(1, life), 0, 1)),
        { Kind: "MULT" } => Color(e.Kid(0), frame, life) * Color(e.Kid(1), frame, life),
        { Kind: "ADD_" } => Color(e.Kid(0), frame, life) + Color(e.Kid(1), frame, life),
        _ => Vector4.One
    };

    // Keyed values: a percent envelope interpolates across the life; a frame envelope indexes
    // by frame, wrapping between LoopStart and LoopEnd when it loops, and otherwise holds its
    // last key
    private static float Keyed(Exp e, int frame, int life, int width, int lane = 0)
    {
        float[] k = e.Keys;
        int count = k.Length / width;
        if (count == 0) return 0;
        if (e.Percent)
        {
            // One key per percent of life: frame 3 of 10 gives pf 30, key 30 exactly. Past the
            // last key its value holds.
            float pf = frame * 100f / Math.Max(1, life);
            int i = (int)pf;
            return i >= count - 1 ? k[(count - 1) * width + lane]
                : MathHelper.Lerp(k[i * width + lane], k[(i + 1) * width + lane], pf - i);
        }
        int f = frame;
        if (e.Loop && e.LoopEnd > e.LoopStart && f >= e.LoopEnd)
            f = (f - e.LoopStart) % (e.LoopEnd - e.LoopStart) + e.LoopStart;
        else if (e.Loop && count > 0) f %= count;
        // The clamp holds the last key once a non-looping envelope runs out.
        return k[Math.Clamp(f, 0, count - 1) * width + lane];
    }
}
