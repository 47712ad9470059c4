using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using MphRecomp.Assets;
using MphRecomp.Import;

namespace MphRecomp.Arenas;

// Picks a camera that sees the arena, from the arena alone, and renders a preview from it.
// Two renders produce it: an unlit occupancy pass (DepthOnly) that scores candidate eyes, and
// the final colour pass (Render), which runs each material's TEV stages.
//
//   THUMB_EYE=x,y,z,tx,ty,tz  render a named viewpoint, skip the search
//   THUMB_PLACED=1            draw every pass from 6 up at its PassModels placement
//   THUMB_ALTS=N              with THUMB_DEBUG, also write the N best distinct viewpoints as _altK.png
//   THUMB_DEBUG=1             log the top candidates and the frame geometry
public static partial class ArenaThumbnail
{
    public const string FileName = "thumb.png";

    // Thumbnails stamped with an older version are stale.
    public const int Version = 3;
    const string StampFile = "thumb.version";

    // Where the picture was taken from, so the tools can redraw the same shot.
    const string ViewFile = "thumb.view";

    /// <summary>
    /// The search renders at 64x41, close to the 1.56 aspect of 384x245, so what the search scores
    /// as in frame is roughly what the thumbnail shows.
    /// </summary>
    public const int Width = 384;
    public const int Height = 245;
    /// <summary>
    /// Each output pixel averages Super x Super samples: with 2 the scene is drawn at 768x490 and
    /// four samples make one pixel.
    /// </summary>
    const int Super = 2;
    /// <summary>
    /// FovYDeg only sets how high some orbit eyes sit; the projection itself uses Focal.
    /// </summary>
    const float FovYDeg = 55f;
    const float Near = 0.1f;
    const int SearchW = 64;
    const int SearchH = 41;

    // Pass -> model matrix for the passes from 6 up that THUMB_PLACED draws. A missing pass uses
    // identity; a null entry leaves the pass out.
    public static Dictionary<int, Matrix4x4?>? PassModels;

    const float UnderwaterTint = 0.35f;

    /// <summary>
    /// Guarded, like _refresh and _refreshQueued, by the lock on _refresh; true while the worker
    /// thread runs.
    /// </summary>
    static bool _refreshing;
    static List<(float Score, Vector3 Eye, Vector3 Target, string What)>? Debug;
    static readonly Queue<(string Dir, Func<IReadOnlyList<Vector3>> Focus)> _refresh = new();
    /// <summary>
    /// Directories queued or being drawn. An entry is removed only after its draw, so one directory
    /// is never in the queue twice.
    /// </summary>
    static readonly HashSet<string> _refreshQueued = [];

    // A pass drawn at a position with its own lighting, or, with WaterMax set, a water volume.
    public sealed class Extra
    {
        public int Pass;
        public Vector3 At;
        public float[]? Ambient;
        public List<float[]>? Lights;
        /// <summary>
        /// At is the volume's low corner. Water volumes draw no geometry; they only tint a frame
        /// whose eye is inside them.
        /// </summary>
        public Vector3? WaterMax;
    }

    public sealed class Result
    {
        public Vector3 Eye;
        public Vector3 Target;
        public int Seen;
        /// <summary>
        /// The number of marks the view was scored against.
        /// </summary>
        public int Focus;
        public float Score;
        public double Ms;
    }

    // Renders the thumbnail of the baked arena in hdDir and writes it to outPath, or into hdDir
    // together with its view and version stamp.
    public static Result? Write(string hdDir, IReadOnlyList<Vector3> focus, string? outPath = null,
        Action<string>? log = null, bool inside = false, IReadOnlyList<Extra>? extras = null)
    {
        // With no extras given, arena.json in hdDir or its parent supplies them.
        extras ??= ReadExtras(hdDir);
        Stopwatch clock = Stopwatch.StartNew();
        Bundle? b = Bundle.Read(hdDir, log);
        // A missing arena.bin or arena.gx.json, or a bad header, means no thumbnail and nothing
        // written.
        if (b == null)
            return null;
        Debug = Environment.GetEnvironmentVariable("THUMB_DEBUG") == "1" ? [] : null;
        Result result = Search(b, focus, inside);
        string? forced = Environment.GetEnvironmentVariable("THUMB_EYE");
        if (forced != null)
        {
            string[] p = forced.Split(',');
            float f(int i) => float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
            // Only exactly six numbers replace the searched view; Seen and Score are then 0.
            if (p.Length == 6)
                result = new Result { Eye = new Vector3(f(0), f(1), f(2)), Target = new Vector3(f(3), f(4), f(5)), Focus = result.Focus };
        }
        if (Debug != null)
        {
            log?.Invoke($"thumbnail: {Debug.Count} candidates");
            foreach (var d in Debug.OrderByDescending(d => d.Score).Take(6))
                log?.Invoke(FormattableString.Invariant($"  {d.Score:0.00} {d.What}"));
        }
        byte[] pixels = Render(b, result.Eye, result.Target, Width, Height, extras);
        if (outPath != null)
            PngOut.Write(outPath, pixels, Width, Height);
        else
        {
            string final = Path.Combine(hdDir, FileName);
            // Writing to .part and moving it over keeps a reader from ever opening a half-written
            // thumb.png.
            string tmp = final + ".part";
            PngOut.Write(tmp, pixels, Width, Height);
            File.Move(tmp, final, true);
            File.WriteAllText(Path.Combine(hdDir, ViewFile),
                FormattableString.Invariant($"{result.Eye.X} {result.Eye.Y} {result.Eye.Z} {result.Target.X} {result.Target.Y} {result.Target.Z}"));
            // The stamp is written last: if anything before it throws, Stale still reports the
            // arena and it is drawn again.
            File.WriteAllText(Path.Combine(hdDir, StampFile), Version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // THUMB_ALTS=N also writes up to N other strong candidates, for inspection.
        if (Debug != null && int.TryParse(Environment.GetEnvironmentVariable("THUMB_ALTS"), out int alts))
        {
            var kept = new List<Vector3>();
            foreach (var d in Debug.OrderByDescending(d => d.Score))
            {
                if (kept.Count >= alts)
                    break;
                // 9 is 3 squared, so alternates closer than 3 units to one already written are
                // skipped.
                if (kept.Any(e => Vector3.DistanceSquared(e, d.Eye) < 9f))
                    continue;
                kept.Add(d.Eye);
                // For example thumb.png gives thumb_alt1.png, thumb_alt2.png and so on.
                string altPath = Path.ChangeExtension(outPath ?? Path.Combine(hdDir, FileName), null) + $"_alt{kept.Count}.png";
                PngOut.Write(altPath, Render(b, d.Eye, d.Target, Width, Height, extras), Width, Height);
                log?.Invoke(FormattableString.Invariant($"thumbnail: alt {kept.Count} {d.Score:0.00} {d.What}"));
            }
        }
        result.Ms = clock.Elapsed.TotalMilliseconds;
        if (Environment.GetEnvironmentVariable("THUMB_DEBUG") == "1" && focus.Count > 0)
        {
            var box = OpaqueCorners(b);
            log?.Invoke($"thumbnail: world {Fmt(box[0])}..{Fmt(box[1])}, focus {Fmt(focus.Aggregate(Vector3.Min))}..{Fmt(focus.Aggregate(Vector3.Max))}");
        }
        log?.Invoke($"thumbnail: eye {Fmt(result.Eye)} -> {Fmt(result.Target)}, {result.Seen}/{result.Focus} focus points seen, "
            + $"score {result.Score:0.00}, {result.Ms:0} ms");
        return result;
    }

    // The extras an arena's info describes: breakables, statics, crates (pass 4) and water volumes.
    public static List<Extra> Extras(EchoesArena.Info info)
    {
        var list = new List<Extra>();
        foreach (EchoesArena.BreakSpot s in info.Breakables ?? [])
            list.Add(new Extra { Pass = s.Pass, Ambient = s.Ambient, Lights = s.Lights });
        foreach (EchoesArena.StaticSpot s in info.Statics ?? [])
            list.Add(new Extra { Pass = s.Pass, Ambient = s.Ambient, Lights = s.Lights });
        foreach (EchoesArena.CrateSpot c in info.Crates)
            list.Add(new Extra { Pass = 4, At = new Vector3(c.Pos[0], c.Pos[1], c.Pos[2]), Ambient = c.Ambient, Lights = c.Lights });
        foreach (EchoesArena.FluidSpot f in info.Fluids ?? [])
            if (f.Kind == "water")
                list.Add(new Extra { Pass = -1, At = new Vector3(f.Min[0], f.Min[1], f.Min[2]),
                    WaterMax = new Vector3(f.Max[0], f.Max[1], f.Max[2]) });
        return list;
    }

    public static List<Extra>? ReadExtras(string hdDir)
    {
        string path = Path.Combine(hdDir, "arena.json");
        if (!File.Exists(path))
            path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(hdDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "", "arena.json");
        if (!File.Exists(path))
            return null;
        // A malformed arena.json means no extras, not a failed render.
        try
        {
            EchoesArena.Info? info = JsonSerializer.Deserialize<EchoesArena.Info>(File.ReadAllText(path));
            return info == null ? null : Extras(info);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The eye and target the stored thumbnail was taken from, if there is a readable one.
    public static (Vector3 Eye, Vector3 Target)? ReadView(string hdDir)
    {
        try
        {
            string path = Path.Combine(hdDir, ViewFile);
            if (!File.Exists(path))
                return null;
            string[] p = File.ReadAllText(path).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Six invariant-culture numbers separated by spaces, as Write stores them.
            if (p.Length != 6)
                return null;
            var f = new float[6];
            for (int i = 0; i < 6; i++)
                if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i]))
                    return null;
            return (new Vector3(f[0], f[1], f[2]), new Vector3(f[3], f[4], f[5]));
        }
        catch (Exception)
        {
            return null;
        }
    }

    // A baked arena whose thumbnail is missing or stamped with an older version.
    public static bool Stale(string hdDir)
    {
        // Without arena.bin there is nothing to render, so the arena is never stale.
        if (!File.Exists(Path.Combine(hdDir, "arena.bin")))
            return false;
        try
        {
            string path = Path.Combine(hdDir, StampFile);
            return !File.Exists(path)
                || !int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int stamp)
                || stamp < Version;
        }
        catch (Exception)
        {
            // An IO error reports not stale, so a directory that cannot be read is not queued over
            // and over.
            return false;
        }
    }

    // Queues a redraw of hdDir's thumbnail; one background thread works the queue off.
    public static void RefreshStale(string hdDir, Func<IReadOnlyList<Vector3>> focus, Action<string>? log = null)
    {
        lock (_refresh)
        {
            // Already queued or being drawn: nothing to add.
            if (!_refreshQueued.Add(hdDir))
                return;
            _refresh.Enqueue((hdDir, focus));
            // The running worker will pick the job up.
            if (_refreshing)
                return;
            _refreshing = true;
        }
        new Thread(() =>
        {
            while (true)
            {
                (string Dir, Func<IReadOnlyList<Vector3>> Focus) job;
                lock (_refresh)
                {
                    if (_refresh.Count == 0)
                    {
                        // Cleared under the same lock that enqueues, so a job added after this
                        // check starts a new thread instead of waiting in a queue nobody reads.
                        _refreshing = false;
                        break;
                    }
                    job = _refresh.Dequeue();
                }
                try
                {
                    // The focus points are fetched here, on the worker, at draw time. inside is
                    // true, so only eyes within the opaque box are tried.
                    if (Write(job.Dir, job.Focus(), null, log, true) == null)
                        log?.Invoke($"thumbnail: {job.Dir}: not redrawn");
                }
                catch (Exception e)
                {
                    log?.Invoke($"thumbnail: {job.Dir}: {e.Message}");
                }
                finally
                {
                    // A request for this directory that arrives while it is being drawn is
                    // dropped, not queued.
                    lock (_refresh)
                        _refreshQueued.Remove(job.Dir);
                }
            }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ArenaThumbnail" }.Start();
    }

    // Candidate eyes rise above and behind the outermost marks and circle the middle; each is
    // scored by an occupancy render towards the middle and towards the mark nearest it. When few
    // marks are seen, each eye is tried again looking at the marks it can see.
    static Result Search(Bundle b, IReadOnlyList<Vector3> focus, bool inside)
    {
        // With no focus points, the two corners of the opaque box serve as marks, so marks is
        // never empty.
        List<Vector3> marks = focus.Count > 0 ? [.. focus] : OpaqueCorners(b);
        Vector3 c = Vector3.Zero;
        foreach (Vector3 p in marks)
            c += p;
        c /= marks.Count;

        // Aim part way up from the lowest mark rather than at the centroid.
        float floor = marks.Min(p => p.Y);
        // Aims 35% of the way from the lowest mark up to the centroid height: floor 0 and centroid
        // 10 give 3.5.
        Vector3 middle = new(c.X, floor + UnderwaterTint * (c.Y - floor), c.Z);
        // The farthest horizontal distance of a mark from the centroid, at least 5.
        float reach = MathF.Max(5f, marks.Max(p => new Vector2(p.X - c.X, p.Z - c.Z).Length()));
        // Marks are lifted 0.8 so that a mark lying on a floor is tested just above it.
        marks = marks.Select(p => p + new Vector3(0, 0.8f, 0)).ToList();

        var solid = new Solid(b);
        // Pass 3 is the sky. Having one relaxes the bare-background penalty and, unless inside is
        // set, keeps eyes outside the opaque box.
        bool sky = b.Batches.Any(t => t.Pass == 3);

        var candidates = new List<Vector3>();
        // Above and behind the outermost marks, at most 24 of them, at least 3 apart.
        var spread = new List<Vector3>();
        // Outermost first, so the 24 taken are the farthest-out marks that are at least 3 apart.
        foreach (Vector3 mark in marks.OrderByDescending(m => new Vector2(m.X - c.X, m.Z - c.Z).LengthSquared()))
            if (spread.All(q => Vector3.DistanceSquared(q, mark) > 9f))
                spread.Add(mark);
        foreach (Vector3 o in spread.Take(24))
        {
            Vector3 outward = new(o.X - c.X, 0, o.Z - c.Z);
            outward = outward.LengthSquared() > 1e-6f ? Vector3.Normalize(outward) : Vector3.UnitX;
            // 6 rises by 3 setbacks give up to 18 eyes per mark, 432 in all. Each is kept only
            // with a clear line to its mark.
            foreach (float rise in new[] { 2.5f, 4f, 8f, 13f, 20f, 30f })
                foreach (float behind in new[] { 0f, 4f, 8f })
                {
                    Vector3 eye = o + new Vector3(0, rise, 0) + outward * behind;
                    if (solid.Clear(o, eye))
                        candidates.Add(eye);
                }
        }
        // Elevated views of the middle of the marks.
        foreach (float height in new[] { 0.5f, 0.8f, 1.1f })
            foreach (float fov in new[] { 30f, 42f, FovYDeg })
                for (int k = 0; k < 12; k++)
                {
                    float a = k * MathF.PI / 6;
                    float dist = height * reach;
                    // The eye is height*reach out and at elevation angle fov. For example reach
                    // 20, height 0.8 and fov 42 give 16 out and about 14.4 up, at 30 degree steps
                    // round the middle.
                    var eye = middle + new Vector3(MathF.Cos(a) * dist, dist * MathF.Tan(fov * MathF.PI / 180), MathF.Sin(a) * dist);
                    // Kept when at least one mark has a clear line to it.
                    if (marks.Any(m => solid.Clear(m, eye)))
                        candidates.Add(eye);
                }

        // Score MinValue lets the first evaluated view replace this. If no candidate survives,
        // this default is returned with Seen 0.
        Result best = new() { Eye = middle + new Vector3(0, reach, reach), Target = middle, Score = float.MinValue, Focus = marks.Count };
        // Reused by every Evaluate call.
        var depth = new float[SearchW * SearchH];
        var back = new bool[SearchW * SearchH];

        // Scores a view by the share of marks it sees, less near walls, back faces, a blocked
        // centre and bare background; a moderate downward pitch earns a bonus outside the room pass.
        void Evaluate(Vector3 eye, Vector3 target, bool room = false)
        {
            // Skips eyes less than 1 unit horizontally from the target, where a look-at with UnitY
            // up has no defined orientation.
            if (new Vector2(eye.X - target.X, eye.Z - target.Z).LengthSquared() < 1f)
                return;
            Matrix4x4 view = Matrix4x4.CreateLookAt(eye, target, Vector3.UnitY);
            DepthOnly(b, view, SearchW, SearchH, depth, back);
            int open = 0, backSeen = 0, close = 0, blocked = 0;
            float dist = Vector3.Distance(eye, target);
            float openness = 0;
            for (int i = 0; i < depth.Length; i++)
            {
                if (depth[i] <= 0)
                    continue;
                open++;
                // 1/depth is distance. Each pixel adds its distance over reach, capped at 1.
                openness += MathF.Min(1f, 1f / depth[i] / reach);
                if (back[i]) backSeen++;
                // Surfaces nearer than 12% of the eye-target distance count as close. Between 12%
                // and 50% they count only inside the centre box.
                if (1f / depth[i] < 0.12f * dist) close++;
                else if (1f / depth[i] < 0.5f * dist)
                {
                    int u = i % SearchW, v = i / SearchW;
                    // The centre box is the middle 40% of columns and the middle 50% of rows.
                    if (u > SearchW * 0.30f && u < SearchW * 0.70f && v > SearchH * 0.25f && v < SearchH * 0.75f) blocked++;
                }
            }
            int seen = 0;
            foreach (Vector3 mPoint in marks)
            {
                Vector3 v = Vector3.Transform(mPoint, view);
                // Behind the near plane.
                if (v.Z > -Near)
                    continue;
                var (px, py) = Project(v, SearchW, SearchH);
                // Marks within 4% of an edge are not counted as seen.
                if (px < SearchW * 0.04f || px > SearchW * 0.96f || py < SearchH * 0.04f || py > SearchH * 0.96f)
                    continue;
                float d = depth[(int)py * SearchW + (int)px];
                // A mark is hidden when it is more than 3% farther than the surface drawn there.
                // The slack keeps a mark lying on that surface counted.
                if (d > 0 && 1f / -v.Z < d * 0.97f)
                    continue;
                seen++;
            }
            float total = depth.Length;
            // For example 60% empty with no sky costs 1.5 x 0.45 = 0.675; with sky it costs 0.5 x
            // 0.1 = 0.05.
            float bare = 1 - open / total, barePenalty = sky ? 0.50f * MathF.Max(0, bare - 0.5f) : 1.50f * MathF.Max(0, bare - 0.15f);
            float pitch = MathF.Atan2(eye.Y - target.Y, new Vector2(eye.X - target.X, eye.Z - target.Z).Length()) * 180 / MathF.PI;
            // A pitch below 12 degrees costs 0.05. A pitch of 20 to 45 degrees earns 0.05, except
            // for views from the room pass.
            float deep = pitch < 12 ? -0.05f : pitch >= 20 && pitch <= 45 && !room ? 0.05f : 0;
            float value = (float)seen / marks.Count - 2 * backSeen / total - 1.5f * close / total
                - 1.5f * blocked / (0.16f * total) - barePenalty + deep + 0.3f * openness / total;
            Debug?.Add((value, eye, target, $"{Fmt(eye)} -> {Fmt(target)} seen {seen} open {openness / total:0.00} "
                + $"near {close / total:0.00} block {blocked / (0.16f * total):0.00} back {backSeen / total:0.00} bare {barePenalty:0.00} pitch {pitch:0}"));
            // Strictly greater: on a tie the earlier candidate stays.
            if (value > best.Score)
                best = new Result { Eye = eye, Target = target, Seen = seen, Focus = marks.Count, Score = value };
        }

        // The pad is 3% of each side, so a 100-unit-wide box drops eyes within 3 units of either X
        // face.
        if (!sky || inside)
        {
            // Indoors: keep only the eyes inside the opaque geometry's box, a little in from its faces.
            List<Vector3> box = OpaqueCorners(b);
            Vector3 pad = (box[1] - box[0]) * 0.03f;
            candidates = candidates.Where(e => e.X > box[0].X + pad.X && e.Y > box[0].Y + pad.Y && e.Z > box[0].Z + pad.Z
                && e.X < box[1].X - pad.X && e.Y < box[1].Y - pad.Y && e.Z < box[1].Z - pad.Z).ToList();
        }

        // The middle, and the mark nearest it.
        Vector3[] targets = [middle, marks.OrderBy(m => Vector3.DistanceSquared(m, middle)).First()];

        foreach (Vector3 a in candidates)
            foreach (Vector3 target in targets)
                Evaluate(a, target);

        // Too few marks seen: look from each eye at the marks it can see.
        if (best.Seen < Near * marks.Count)
            foreach (Vector3 eye in candidates)
            {
                var mine = marks.Where(m => solid.Clear(m, eye)).ToList();
                // At least two visible marks are needed to frame a view.
                if (mine.Count < 2)
                    continue;
                Vector3 centroid = Vector3.Zero;
                foreach (Vector3 mPoint in mine)
                    centroid += mPoint;
                centroid /= mine.Count;
                float target = mine.Min(m => m.Y);
                // These views compete with the first round for best; room withholds the pitch
                // bonus.
                Evaluate(eye, new Vector3(centroid.X, target + UnderwaterTint * (centroid.Y - target), centroid.Z), room: true);
            }

        return best;
    }

    // World-space corners of the opaque geometry: the framing reference when there are no
    // focus points.
    static List<Vector3> OpaqueCorners(Bundle b)
    {
        // Without pass 0 vertices the corners stay at MaxValue and MinValue.
        Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
        foreach (var t in b.Batches.Where(t => t.Pass == 0))
            for (int v = t.First; v < t.First + t.Count; v++)
            {
                lo = Vector3.Min(lo, b.Pos(v));
                hi = Vector3.Max(hi, b.Pos(v));
            }
        return [lo, hi];
    }

    static string Fmt(Vector3 v) => FormattableString.Invariant($"({v.X:0.0}, {v.Y:0.0}, {v.Z:0.0})");
}
