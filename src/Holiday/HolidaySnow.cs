using System.Diagnostics;
using System.Text;
using MphRead;
using MphRead.Entities;
using MphRead.Formats.Collision;
using MphRecomp.Arenas;
using OpenTK.Mathematics;

namespace MphRecomp.Holiday;

/// <summary>
/// The holiday snow that makes a dressed room feel like winter.
/// </summary>
public static class HolidaySnow
{
    public const float SkyCell = 0.5f;
    /// <summary>
    /// Real heights are clamped to ±32767, so this value never clashes with one.
    /// </summary>
    public const short NoRoof = short.MinValue;
    // The most cells a sky map holds before its cell is widened.
    private const int MaxCells = 4000000;
    // Heights this close in one cell count as the same surface.
    private const float Tie = 0.05f;
    // The least area, in square units, a patch of open sky must cover.
    private const float MinSky = 4f;
    // The size of the roof index's buckets.
    private const float CellXZ = 2f;
    // How far above a point the roof test looks.
    private const float SkyRay = 300f;
    // A drawn triangle wider than this is the sky's painting, never a roof.
    private const float SkyTriangle = 60f;
    // How far past the collision's bounds drawn sky still counts as the room's own.
    private const float SkyReach = 30f;
    // How close a collision ceiling must come to a drawn top to match it.
    private const float CeilingMatch = 1.5f;

    private static Task<Early> _early;

    public static bool Enabled { get; private set; }
    public static RoofMap Map { get; private set; } = null;

    /// <param name="mode">off, on, or auto: auto is on from December to the sixth of January.</param>
    public static void Apply(string mode)
    {
        DateTime now = DateTime.Now;
        // Local time: on from 1 December through 6 January, decided at each Apply call.
        bool winter = now.Month == 12 || (now.Month == 1 && now.Day <= 6);
        Enabled = mode == "on" || (mode == "auto" && winter);
        // The hook is set in every mode; Frame does nothing while the snow is off.
        Scene.HostCosmeticFrame = Frame;
    }

    private static void Frame(Scene scene)
    {
        if (!Ready(scene))
        {
            return;
        }
        HolidayGround.Frame(scene);
        HolidayBreath.Frame(scene, RoofAbove);
    }

    /// <summary>
    /// Lays the room's snow before its first frame: the sky map and ground
    /// snow made beside the room's load (<see cref="PrepareEarly"/>) are
    /// taken when they belong to this room, and otherwise the room builds
    /// its own here.
    /// </summary>
    public static void Prepare(Scene scene)
    {
        System.Diagnostics.Stopwatch wait = System.Diagnostics.Stopwatch.StartNew();
        // The read-ahead is taken and cleared, so each one is used by one Prepare at most.
        Task<Early> pending = _early;
        _early = null;
        Early early = null;
        if (pending != null)
        {
            try
            {
                // This blocks until the read-ahead finishes. It returns null on its own failures,
                // so the room builds here.
                early = pending.Result;
            }
            catch (AggregateException)
            {
                // A failed read-ahead records its own reason; this room
                // reads for itself.
            }
        }
        long waited = wait.ElapsedMilliseconds;
        // Dropped when it belongs to another room or the snow was switched off meanwhile.
        if (early != null && (early.RoomId != scene.RoomId || !Enabled))
        {
            early = null;
        }
        if (early != null)
        {
            Adopt(scene, early);
            System.Console.WriteLine($"Holiday snow: room {early.RoomId}'s sky map " +
                $"and ground snow made beside its load (map {early.MapMs} ms," +
                $" ground {early.GroundMs} ms), waited {waited} ms for them");
        }
        // Adopt must come first: it sets the scene, room id and built flag, so Ready here sees the
        // room as current and does not clear or rebuild what was just taken.
        if (Ready(scene))
        {
            HolidayGround.Frame(scene, early?.Ground);
        }
        if (early != null
            && Environment.GetEnvironmentVariable("MPH_HOLIDAY_EARLY_CHECK") == "1")
        {
            CheckEarly(scene, early);
        }
    }

    /// <summary>
    /// Builds the room's sky map and ground snow on another thread while
    /// the room itself loads, for <see cref="Prepare"/> to pick up.
    /// </summary>
    public static void PrepareEarly(RoomMetadata meta)
    {
        // Cleared first, so an early return leaves Prepare nothing to wait on.
        _early = null;
        if (!Enabled || meta == null || Environment.GetEnvironmentVariable("MPH_HOLIDAY_EARLY") == "0")
        {
            return;
        }
        // The mask is worked out on the calling thread and captured by the task.
        int mask = SceneSetup.GetNodeLayer(GameMode.BattleTeams, meta.NodeLayer, 4);
        HolidayGround.ReadAheadOnce(meta);
        _early = Task.Run(() =>
        {
            try
            {
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                var done = HolidayGround.SkyMap(meta, mask, out Model model,
                    out var tris, out var ceiling, out var drawn,
                    out var facing, out var sky);
                long firstMs = clock.ElapsedMilliseconds;
                var ground = HolidayGround.MakeEarly(model, meta, tris, ceiling, done);
                return new Early(meta.Id, done, drawn, facing, sky,
                    ceiling, ground, firstMs,
                    clock.ElapsedMilliseconds - firstMs);
            }
            catch (Exception ex)
            {
                // The room reads its own sky map; only the wait was spent.
                System.Console.WriteLine(
                    $"Holiday snow: {meta.Name}'s snow not made beside its load ({ex.Message})");
                return null;
            }
        });
    }

    /// <summary>
    /// Takes the sky map and triangles made beside the load as the room's own.
    /// </summary>
    private static void Adopt(Scene scene, Early early)
    {
        // Setting the scene and room id here, and the built flag below, keeps Ready from
        // rebuilding.
        _scene = scene;
        _roomId = scene.RoomId;
        _roofs.Clear();
        _drawn.Clear();
        _drawnFacing.Clear();
        _drawnSky.Clear();
        _drawn.AddRange(early.Tris);
        _drawnFacing.AddRange(early.Facing);
        _drawnSky.AddRange(early.Sky);
        AddRoofs();
        CeilingFill.Clear();
        CeilingFill.AddRange(early.Ceiling);
        Map = early.Map;
        _roofsBuilt = true;
    }

    /// <summary>
    /// Builds the room's sky map again on the loaded room and prints
    /// whether it agrees with the one made beside the load: a developer
    /// check, on demand.
    /// </summary>
    private static void CheckEarly(Scene scene, Early early)
    {
        var theirs = early.Map;
        // Copies are taken before the lists are cleared and rebuilt in place below.
        var loaded = (new List<(Vector3 A, Vector3 B, Vector3 C)>(_drawn),
            new List<(Vector3 A, Vector3 B, Vector3 C)>(CeilingFill));
        _roofs.Clear();
        _drawn.Clear();
        _drawnFacing.Clear();
        _drawnSky.Clear();
        BuildRoofs(scene);
        // This also refills CeilingFill, which is compared against the copy.
        RoofMap ours = BuildMap(scene);
        bool same = theirs.X0 == ours.X0 && theirs.Z0 == ours.Z0
            && theirs.W == ours.W && theirs.H == ours.H
            && theirs.OpenCells == ours.OpenCells
            && theirs.Top.AsSpan().SequenceEqual(ours.Top)
            && theirs.Open.AsSpan().SequenceEqual(ours.Open)
            && _drawn.Count == loaded.Item1.Count
            && CeilingFill.Count == loaded.Item2.Count;
        Console.WriteLine($"Holiday snow early check: room {scene.RoomId} sky map " +
            $"{(same ? "MATCHES" : "DIFFERS FROM")} the loaded room's" +
            $" ({_drawn.Count} / {loaded.Item1.Count} drawn triangles," +
            $" {CeilingFill.Count} / {loaded.Item2.Count} ceiling)");
        // The room keeps the map made beside its load.
        Map = theirs;
    }

    private static bool Ready(Scene scene)
    {
        // A new scene object, or a new room in the same one, drops all cached triangles and the
        // map.
        if (!ReferenceEquals(scene, _scene) || scene.RoomId != _roomId)
        {
            _scene = scene;
            _roomId = scene.RoomId;
            _roofs.Clear();
            _drawn.Clear();
            _drawnFacing.Clear();
            _drawnSky.Clear();
            _roofsBuilt = false;
            Map = null;
        }
        // When disabled, Map is cleared so nothing reads a map from before.
        if (!Enabled)
        {
            Map = null;
            return false;
        }
        if (!_roofsBuilt)
        {
            // The flag is set before building, so a room's build is tried once even if it throws.
            _roofsBuilt = true;
            BuildRoofs(scene);
            Map = BuildMap(scene);
        }
        return true;
    }

    /// <summary>
    /// The wind at time t: two slow sines on each axis, out of step with
    /// each other.
    /// </summary>
    public static Vector2 Wind(float t)
    {
        // The periods are 8.5 s and 3.3 s on X and 11.7 s and 4.1 s on Z. Peak strength is 0.75 on
        // X and 0.55 on Z.
        return new Vector2(
            0.55f * MathF.Sin(t * MathF.Tau / 8.5f) + 0.20f * MathF.Sin(t * MathF.Tau / 3.3f + 1.1f),
            0.40f * MathF.Sin(t * MathF.Tau / 11.7f + 2.3f) + 0.15f * MathF.Sin(t * MathF.Tau / 4.1f));
    }

    /// <summary>
    /// The room's sky map, built on the loaded room's drawn triangles and
    /// its collision.
    /// </summary>
    private static RoofMap BuildMap(Scene scene)
    {
        MphCollisionInfo info = null;
        Vector3 shift = Vector3.Zero;
        RoomEntity entry = scene.Room;
        // Only the first collision entry and its translation are used.
        if (entry != null && entry.RoomCollision.Count > 0
            && entry.RoomCollision[0].Info is MphCollisionInfo ci)
        {
            info = ci;
            shift = entry.RoomCollision[0].Translation;
        }
        // Cleared here because BuildMap only adds to fill.
        CeilingFill.Clear();
        var meta = scene.Room?.Meta;
        return BuildMap(scene.RoomId, _drawn, _drawnFacing, DrawsSky(meta, _drawnSky, info, shift),
            CeilingSource(meta, info), shift, CeilingFill);
    }

    /// <summary>
    /// The collision whose ceilings may close the sky map: none for an
    /// arena room, whose drawn mesh comes from its HD pack.
    /// </summary>
    internal static MphCollisionInfo CeilingSource(RoomMetadata meta, MphCollisionInfo info)
    {
        if (meta == null || !EchoesArena.IsEchoesRoom(meta.Name))
        {
            return info;
        }
        return null;
    }

    /// <summary>
    /// Whether the room draws a sky. An arena room answers from its HD
    /// mesh; any other room draws one when it has no collision, or when a
    /// wide drawn triangle reaches above or beside the collision's bounds.
    /// </summary>
    internal static bool DrawsSky(RoomMetadata meta, List<Vector3> sky,
        MphCollisionInfo info, Vector3 shift)
    {
        if (meta != null && EchoesArena.IsEchoesRoom(meta.Name))
        {
            return HdDrawsSky(meta.Name);
        }
        // A room without collision points is taken to draw a sky.
        if (info == null || info.Points.Count == 0)
        {
            return true;
        }
        Vector3 min = new(float.MaxValue);
        Vector3 max = new(float.MinValue);
        foreach (Vector3 p in info.Points)
        {
            min = Vector3.ComponentMin(min, p + shift);
            max = Vector3.ComponentMax(max, p + shift);
        }
        foreach (Vector3 c in sky)
        {
            // Only height above the collision's top counts on Y; low drawn bounds never do. For
            // example, a collision top at 40 and a node corner at 75 is past 70, so the room draws
            // a sky.
            if (c.Y > max.Y + SkyReach || c.X < min.X - SkyReach || c.X > max.X + SkyReach
                || c.Z < min.Z - SkyReach || c.Z > max.Z + SkyReach)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether an arena room's HD mesh holds a sky record, read once per
    /// pack file and cached. A room with no pack, or an unreadable one,
    /// draws a sky.
    /// </summary>
    internal static bool HdDrawsSky(string name)
    {
        string path;
        {
            string hd = EchoesArena.HdDir(name);
            path = hd != null ? Path.Combine(hd, "arena.bin") : null;
        }
        // A filled pack lands under the same name: key on its write,
        // not on the name alone, or the first read's word outlives the
        // fill. An absent record's verdict is cached in turn, one disk
        // check a session.
        string key = path != null && File.Exists(path)
            ? $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}" : name;
        // The cache is read and written under separate locks. Two callers may both read the file,
        // and each stores the same answer for the key.
        lock (_hdSky)
        {
            if (_hdSky.TryGetValue(key, out bool found))
            {
                return found;
            }
        }
        // The default stays true when the file is absent or its header does not match, and that
        // answer is cached too.
        bool sky = true;
        try
        {
            if (path != null && File.Exists(path))
            {
                using BinaryReader br = new(File.OpenRead(path));
                if (Encoding.ASCII.GetString(br.ReadBytes(8)) == "MPHARN1\0")
                {
                    br.ReadInt32();
                    br.ReadInt32();
                    int nRec = br.ReadInt32();
                    // With a matching header the answer is no sky, until a record has 3 in its
                    // fourth field and a count above zero. The first such record ends the loop.
                    sky = false;
                    for (int i = 0; i < nRec && !sky; i++)
                    {
                        br.ReadInt32();
                        br.ReadInt32();
                        int cnt = br.ReadInt32();
                        sky = br.ReadInt32() == 3 && cnt > 0;
                    }
                    Console.WriteLine($"Holiday snow: {name} " +
                        $"{(sky ? "draws a sky" : "draws no sky, indoors")} (its HD mesh)");
                }
            }
        }
        catch (Exception ex)
        {
            // Any read error counts as drawing a sky.
            sky = true;
            Console.WriteLine($"Holiday snow: {name} sky unread ({ex.Message})");
        }
        lock (_hdSky)
        {
            _hdSky[key] = sky;
        }
        return sky;
    }

    /// <summary>
    /// The HD glass of the scene's room, read once per room.
    /// </summary>
    internal static List<(Vector3 a, Vector3 b, Vector3 c)> HdGlass(Scene scene)
    {
        var meta = scene.Room?.Meta;
        string name = meta?.Name;
        // Only the last room's glass is cached. A null name matches the initial null, so it
        // returns the empty starting list without reading.
        if (name == _glassRoom)
        {
            return _glass;
        }
        _glassRoom = name;
        _glass = ReadGlass(name);
        return _glass;
    }

    /// <summary>
    /// Reads an arena room's glass triangles from its HD pack; none for a
    /// room without one.
    /// </summary>
    internal static List<(Vector3 a, Vector3 b, Vector3 c)> ReadGlass(string name)
    {
        var tris = new List<(Vector3, Vector3, Vector3)>();
        try
        {
            if (name == null || !EchoesArena.IsEchoesRoom(name))
            {
                return tris;
            }
            string dir = EchoesArena.HdDir(name);
            if (dir == null || !File.Exists(Path.Combine(dir, "arena.bin")))
            {
                return tris;
            }
            using BinaryReader br = new(File.OpenRead(Path.Combine(dir, "arena.bin")));
            if (Encoding.ASCII.GetString(br.ReadBytes(8)) != "MPHARN1\0")
            {
                return tris;
            }
            int floats = br.ReadInt32();
            int total = br.ReadInt32();
            int nRec = br.ReadInt32();
            var recs = new List<(int Start, int Count)>();
            for (int i = 0; i < nRec; i++)
            {
                br.ReadInt32();
                int start = br.ReadInt32();
                int cnt = br.ReadInt32();
                if (br.ReadInt32() == 1) // glass meshes
                {
                    recs.Add((start, cnt));
                }
            }
            // The product is taken as long so it does not wrap in int arithmetic before the
            // allocation.
            float[] data = new float[(long)total * floats];
            // The first three floats of each vertex are its position.
            Vector3 P(int i) => new(data[i * floats], data[i * floats + 1], data[i * floats + 2]);
            byte[] raw = br.ReadBytes(data.Length * 4);
            // A short file copies only what was read, and the remaining floats stay zero.
            Buffer.BlockCopy(raw, 0, data, 0, raw.Length);
            foreach ((int start, int cnt) in recs)
            {
                // The loop stops at both the record's end and the vertex total, and a trailing
                // partial triangle is dropped. For example, start 6 and count 7 gives triangles at
                // 6 and 9, and vertex 12 is left out.
                for (int i = start; i + 2 < start + cnt && i + 2 < total; i += 3)
                {
                    tris.Add((P(i), P(i + 1), P(i + 2)));
                }
            }
            Console.WriteLine($"Holiday snow: {name} glass, {tris.Count} triangles from its HD mesh");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Holiday snow: {name} glass unread ({ex.Message})");
        }
        return tris;
    }

    /// <summary>
    /// The sky map over a room's drawn triangles: each cell keeps the
    /// height of its highest surface and whether that surface takes snow.
    /// Stray open cells are dropped, the collision's ceilings close the
    /// holes under them, and a room that draws no sky is left with none
    /// open.
    /// </summary>
    internal static RoofMap BuildMap(int roomId,
        List<(Vector3 A, Vector3 B, Vector3 C)> tris, List<sbyte> facing, bool drawsSky,
        MphCollisionInfo info, Vector3 shift,
        List<(Vector3 A, Vector3 B, Vector3 C)> fill)
    {
        Stopwatch clock = Stopwatch.StartNew();
        RoofMap map = new() { RoomId = roomId };
        // With no triangles the map stays 0×0. CellAt then always returns -1 and AnyOpen is false.
        if (tris.Count == 0)
        {
            return map;
        }
        Vector3 min = new(float.MaxValue);
        Vector3 max = new(float.MinValue);
        foreach (var (a, b, c) in tris)
        {
            min = Vector3.ComponentMin(min, Vector3.ComponentMin(a, Vector3.ComponentMin(b, c)));
            max = Vector3.ComponentMax(max, Vector3.ComponentMax(a, Vector3.ComponentMax(b, c)));
        }
        float cell = SkyCell;
        // Widens the cell by a quarter until the map fits MaxCells. For a 1200 by 1200 room, 0.5
        // gives 2400² = 5.76M cells; 0.625 gives 1920² ≈ 3.69M cells, so the loop stops there.
        while ((max.X - min.X) / cell * ((max.Z - min.Z) / cell) > MaxCells)
        {
            cell *= 1.25f;
        }
        // At least one cell per axis, even when every triangle shares one X or Z.
        int w = Math.Max(1, (int)MathF.Ceiling((max.X - min.X) / cell));
        int h = Math.Max(1, (int)MathF.Ceiling((max.Z - min.Z) / cell));
        map.X0 = min.X;
        map.Z0 = min.Z;
        map.Cell = cell;
        map.W = w;
        map.H = h;
        var top = new float[w * h];
        Array.Fill(top, float.NegativeInfinity);
        map.Open = new bool[w * h];
        Raster(tris, facing, map, top, map.Open);
        // Strays are dropped before the ceiling fill and again after it, since filling can open
        // small new patches.
        int strays = DropStrays(map);
        map.Top = new short[w * h];
        int covered = 0;
        for (int i = 0; i < w * h; i++)
        {
            if (float.IsNegativeInfinity(top[i]))
            {
                map.Top[i] = NoRoof;
            }
            else
            {
                // Heights are kept in eighths and rounded up, and the clamp keeps short.MinValue
                // free for NoRoof. A height of 1.23 becomes 9.84 and is stored as 10, which reads
                // back as 1.25; the range is about ±4095.9 units.
                map.Top[i] = (short)Math.Clamp(MathF.Ceiling(top[i] * 8), -32767, 32767);
                covered++;
            }
        }
        int filled = 0;
        if (drawsSky)
        {
            filled = info == null ? 0 : FillCeilings(info, shift, map, fill);
            strays += DropStrays(map);
        }
        else
        {
            // The room draws no sky: nothing in it is open to one.
            Array.Clear(map.Open);
        }
        for (int i = 0; i < w * h; i++)
        {
            if (map.Open[i])
            {
                map.OpenCells++;
            }
        }
        Console.WriteLine($"Holiday snow sky map: room {roomId}, {w}x{h} cells of {cell:0.00}" +
            $" from ({min.X:0.0}, {min.Z:0.0}), {covered} with a surface, {map.OpenCells} open to the sky" +
            $" ({map.OpenCells * cell * cell:0} sq units){(drawsSky ? "" : ", draws no sky")}" +
            $"{(map.AnyOpen ? "" : ", none: indoors, no snow")}, {strays} stray, {filled} closed by the ceiling," +
            $" {tris.Count} triangles, {clock.ElapsedMilliseconds} ms");
        return map;
    }

    /// <summary>
    /// Rasterises the triangles straight down into the cells: each cell
    /// keeps the highest height of the triangle pieces clipped to it, and
    /// the open flag of that surface; surfaces within Tie of it share the
    /// flag, and all of them must be open for the cell to stay open.
    /// </summary>
    private static void Raster(List<(Vector3 A, Vector3 B, Vector3 C)> tris,
        List<sbyte> facing, RoofMap map, float[] top, bool[] open)
    {
        float cell = map.Cell;
        int w = map.W, h = map.H;
        Vector3[] src = new Vector3[8];
        Vector3[] dst = new Vector3[8];
        for (int t = 0; t < tris.Count; t++)
        {
            var (a, b, c) = tris[t];
            bool isOpen = facing == null || facing[t] >= 0;
            int x0 = Math.Max(0, (int)MathF.Floor((MathF.Min(a.X, MathF.Min(b.X, c.X)) - map.X0) / cell));
            int x1 = Math.Min(w - 1, (int)MathF.Floor((MathF.Max(a.X, MathF.Max(b.X, c.X)) - map.X0) / cell));
            int z0 = Math.Max(0, (int)MathF.Floor((MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) - map.Z0) / cell));
            int z1 = Math.Min(h - 1, (int)MathF.Floor((MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) - map.Z0) / cell));
            for (int z = z0; z <= z1; z++)
            {
                float lz = map.Z0 + z * cell;
                for (int x = x0; x <= x1; x++)
                {
                    float lx = map.X0 + x * cell;
                    src[0] = a;
                    src[1] = b;
                    src[2] = c;
                    // Four clips cut the triangle to this cell's square, passing the points back
                    // and forth between the two buffers, so the piece ends in src. Each clip adds
                    // at most one point, 3 to 7, which is why the buffers hold 8.
                    int n = Clip(src, 3, dst, true, lx, 1);
                    n = Clip(dst, n, src, true, lx + cell, -1);
                    n = Clip(src, n, dst, false, lz, 1);
                    n = Clip(dst, n, src, false, lz + cell, -1);
                    if (n == 0)
                    {
                        continue;
                    }
                    float y = src[0].Y;
                    for (int i = 1; i < n; i++)
                    {
                        y = MathF.Max(y, src[i].Y);
                    }
                    int ci = z * w + x;
                    // A surface more than Tie above the cell's top replaces it along with its
                    // flag. One within Tie merges, and the cell stays open only if both are open.
                    // For example, top 2.00 open plus 2.03 closed gives 2.03 closed; 1.90 is
                    // ignored.
                    if (y > top[ci] + HolidaySnow.Tie)
                    {
                        top[ci] = y;
                        open[ci] = isOpen;
                    }
                    else if (y >= top[ci] - HolidaySnow.Tie)
                    {
                        top[ci] = MathF.Max(top[ci], y);
                        open[ci] &= isOpen;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Closes the stray open cells: an open cell stays open only beside a
    /// core cell (open with all eight neighbours), and only when its patch
    /// of such cells covers at least MinSky square units. Returns the
    /// cells closed.
    /// </summary>
    private static int DropStrays(RoofMap map)
    {
        int w = map.W, h = map.H;
        bool[] open = map.Open;
        bool[] core = new bool[w * h];
        // Border cells are never core, since they lack eight neighbours.
        for (int z = 1; z + 1 < h; z++)
        {
            for (int x = 1; x + 1 < w; x++)
            {
                bool all = true;
                for (int dz = -1; dz <= 1 && all; dz++)
                {
                    for (int dx = -1; dx <= 1 && all; dx++)
                    {
                        all = open[(z + dz) * w + x + dx];
                    }
                }
                core[z * w + x] = all;
            }
        }
        bool[] keep = new bool[w * h];
        for (int z = 0; z < h; z++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = z * w + x;
                if (!open[i])
                {
                    continue;
                }
                // An open cell is kept when any cell in its 3×3 block, itself included, is core.
                for (int dz = -1; dz <= 1 && !keep[i]; dz++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int nx = x + dx;
                        int nz = z + dz;
                        if (nx >= 0 && nz >= 0 && nx < w && nz < h && core[nz * w + nx])
                        {
                            keep[i] = true;
                            break;
                        }
                    }
                }
            }
        }
        // The patch size in cells. With MinSky 4 and cell 0.5 this is 16 cells; with a widened
        // cell of 0.625 it is ceil(10.24) = 11.
        int clump = (int)MathF.Ceiling(MinSky / (map.Cell * map.Cell));
        var seen = new bool[w * h];
        var cells = new List<int>();
        var stack = new Stack<int>();
        for (int start = 0; start < w * h; start++)
        {
            if (!keep[start] || seen[start])
            {
                continue;
            }
            cells.Clear();
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int ci = stack.Pop();
                cells.Add(ci);
                int cx = ci % w;
                int cz = ci / w;
                for (int k = 0; k < 4; k++)
                {
                    int nx = cx + (k == 0 ? 1 : k == 1 ? -1 : 0);
                    int nz = cz + (k == 2 ? 1 : k == 3 ? -1 : 0);
                    int ni = nz * w + nx;
                    if (nx >= 0 && nz >= 0 && nx < w && nz < h
                        && keep[ni] && !seen[ni])
                    {
                        seen[ni] = true;
                        stack.Push(ni);
                    }
                }
            }
            if (cells.Count < clump)
            {
                foreach (int ci in cells)
                {
                    keep[ci] = false;
                }
            }
        }
        int dropped = 0;
        for (int i = 0; i < w * h; i++)
        {
            if (open[i] && !keep[i])
            {
                open[i] = false;
                dropped++;
            }
        }
        return dropped;
    }

    /// <summary>
    /// Clips a polygon to one side of an axis-aligned line, keeping the
    /// points on or inside the kept side.
    /// </summary>
    private static int Clip(Vector3[] src, int n, Vector3[] dst, bool alongX, float bound, int side)
    {
        int d = 0;
        for (int i = 0; i < n; i++)
        {
            Vector3 a = src[i];
            Vector3 b = src[(i + 1) % n];
            // Side 1 keeps coordinates at or above the bound, and -1 keeps those at or below.
            float da = side * ((alongX ? a.X : a.Z) - bound);
            float db = side * ((alongX ? b.X : b.Z) - bound);
            if (da >= 0)
            {
                dst[d++] = a;
            }
            if ((da >= 0) != (db >= 0))
            {
                // The signs differ here, so da - db is never zero.
                dst[d++] = a + (b - a) * (da / (da - db));
            }
        }
        return d;
    }

    /// <summary>
    /// Lays the collision's ceilings into the map where the drawn
    /// geometry leaves a hole under them: an enclosed patch whose rim
    /// mostly meets the ceiling's height, and is mostly closed there,
    /// takes the ceiling's height and is opened to the snow. Each such
    /// cell, and each cell at the ceiling's height beside one, gets a
    /// quad in fill. Returns the cells filled.
    /// </summary>
    private static int FillCeilings(MphCollisionInfo info, Vector3 shift, RoofMap map,
        List<(Vector3 A, Vector3 B, Vector3 C)> fill)
    {
        var ceilings = new List<(Vector3 A, Vector3 B, Vector3 C)>();
        foreach (CollisionData data in info.Data)
        {
            // Walls are no ceilings.
            if (MathF.Abs(info.Planes[data.PlaneIndex].Y) < 0.2f)
            {
                continue;
            }
            // Each collision polygon is fanned from its first point into triangles.
            Vector3 first = info.Points[info.PointIndices[data.PointStartIndex]] + shift;
            for (int k = 1; k + 1 < data.PointIndexCount; k++)
            {
                ceilings.Add((first,
                    info.Points[info.PointIndices[data.PointStartIndex + k]] + shift,
                    info.Points[info.PointIndices[data.PointStartIndex + k + 1]] + shift));
            }
        }
        if (ceilings.Count == 0)
        {
            return 0;
        }
        int w = map.W, h = map.H;
        float cell = map.Cell;
        float[] ceiling = new float[w * h];
        void Shelter(int ci)
        {
            float x = map.X0 + ci % w * cell;
            float z = map.Z0 + ci / w * cell;
            float y = ceiling[ci];
            Vector3 a = new(x, y, z);
            Vector3 b = new(x + cell, y, z);
            Vector3 c = new(x + cell, y, z + cell);
            Vector3 d = new(x, y, z + cell);
            fill.Add((a, b, c));
            fill.Add((a, c, d));
        }
        Array.Fill(ceiling, float.NegativeInfinity);
        // Facing is null, so every ceiling piece counts as open. The open array is thrown away;
        // only the heights are used.
        Raster(ceilings, null, map, ceiling, new bool[w * h]);
        bool[] above = new bool[w * h];
        for (int i = 0; i < w * h; i++)
        {
            short top = map.Top[i];
            // A ceiling counts as above when no drawn surface covers the cell, or when the ceiling
            // is more than CeilingMatch over the drawn top. For example, a drawn top of 2.0 under
            // a ceiling of 4.0 differs by 2.0 and counts.
            above[i] = !float.IsNegativeInfinity(ceiling[i])
                && (top == NoRoof || ceiling[i] - top / 8f > CeilingMatch);
        }
        bool[] seen = new bool[w * h];
        bool[] filled = new bool[w * h];
        var cells = new List<int>();
        var stack = new Stack<int>();
        int closed = 0;
        for (int start = 0; start < w * h; start++)
        {
            if (!above[start] || seen[start])
            {
                continue;
            }
            cells.Clear();
            seen[start] = true;
            stack.Push(start);
            int matched = 0;
            int rim = 0;
            int rimOpen = 0;
            bool edge = false;
            while (stack.Count > 0)
            {
                int ci = stack.Pop();
                cells.Add(ci);
                int cx = ci % w;
                int cz = ci / w;
                for (int k = 0; k < 4; k++)
                {
                    int nx = cx + (k == 0 ? 1 : k == 1 ? -1 : 0);
                    int nz = cz + (k == 2 ? 1 : k == 3 ? -1 : 0);
                    if (nx < 0 || nz < 0 || nx >= w || nz >= h)
                    {
                        edge = true;
                        continue;
                    }
                    int ni = nz * w + nx;
                    if (above[ni])
                    {
                        if (!seen[ni])
                        {
                            seen[ni] = true;
                            stack.Push(ni);
                        }
                    }
                    else
                    {
                        // Rim is counted per step from a patch cell to a neighbour outside it, so
                        // one rim cell can count more than once.
                        rim++;
                        short top = map.Top[ni];
                        if (top != NoRoof && MathF.Abs(top / 8f - ceiling[ci]) <= CeilingMatch)
                        {
                            matched++;
                            if (map.Open[ni])
                            {
                                rimOpen++;
                            }
                        }
                    }
                }
            }
            // Left alone when the patch reaches the map's edge, when fewer than half its rim steps
            // meet the ceiling's height, or when a quarter or more of the matching rim is open.
            // For example, rim 20, matched 12 and rimOpen 2 is filled; rimOpen 3 gives 12 >= 12
            // and is skipped.
            if (edge || matched * 2 < rim || rimOpen * 4 >= matched)
            {
                continue;
            }
            foreach (int ci in cells)
            {
                map.Top[ci] = (short)Math.Clamp(MathF.Ceiling(ceiling[ci] * 8), -32767, 32767);
                map.Open[ci] = true;
                filled[ci] = true;
                Shelter(ci);
                closed++;
            }
        }
        // Cells next to a filled cell whose drawn top is within CeilingMatch below the ceiling, or
        // above it, get a quad too. Their map cell is left unchanged.
        for (int i = 0; i < w * h; i++)
        {
            if (filled[i] || above[i] || float.IsNegativeInfinity(ceiling[i])
                || map.Top[i] == NoRoof || map.Top[i] / 8f < ceiling[i] - CeilingMatch)
            {
                continue;
            }
            int cx = i % w;
            int cz = i / w;
            bool beside = false;
            for (int dz = -1; dz <= 1 && !beside; dz++)
            {
                for (int dx = -1; dx <= 1 && !beside; dx++)
                {
                    int nx = cx + dx;
                    int nz = cz + dz;
                    beside = nx >= 0 && nz >= 0 && nx < w && nz < h && filled[nz * w + nx];
                }
            }
            if (beside)
            {
                Shelter(i);
            }
        }
        return closed;
    }

    private static bool _roofsBuilt = false;

    /// <summary>
    /// Reads the room model's drawn triangles, with the room's HD glass,
    /// and indexes them for the roof test.
    /// </summary>
    private static void BuildRoofs(Scene scene)
    {
        // Without a model nothing is added, and the map built after it stays empty.
        if (scene.Room == null || scene.Room.GetModels().Count == 0)
        {
            return;
        }
        _drawn.AddRange(DrawnTris(scene.Room.GetModels()[0].Model, HdGlass(scene),
            _drawnFacing, _drawnSky));
        AddRoofs();
    }

    /// <summary>
    /// Whether a drawn surface lies over the point within the sky ray's reach.
    /// </summary>
    private static bool RoofAbove(Vector3 p)
    {
        // Only the point's own bucket is searched. AddRoofs put each triangle in every bucket its
        // XZ bounds touch, so any triangle lying over the point is in this bucket.
        if (_roofs.TryGetValue(((int)MathF.Floor(p.X / CellXZ), (int)MathF.Floor(p.Z / CellXZ)), out var list))
        {
            foreach (var (a, b, c) in list)
            {
                if (HitsUp(p, a, b, c))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a ray straight up from the point meets the triangle within SkyRay.
    /// </summary>
    private static bool HitsUp(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        float det = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
        // A near-zero determinant means the triangle is edge-on from above, so it is vertical or
        // degenerate.
        if (MathF.Abs(det) < 1e-6f)
        {
            return false;
        }
        float u = ((b.Z - c.Z) * (p.X - c.X) + (c.X - b.X) * (p.Z - c.Z)) / det;
        float v = ((c.Z - a.Z) * (p.X - c.X) + (a.X - c.X) * (p.Z - c.Z)) / det;
        if (u < 0f || v < 0f || u + v > 1f)
        {
            return false;
        }
        float y = u * a.Y + v * b.Y + (1f - u - v) * c.Y;
        // The hit must be strictly above the point and under SkyRay; for example, a point at 10
        // finds roofs between 10 and 310.
        return y > p.Y && y < p.Y + SkyRay;
    }

    private static int _roomId = -1;
    // The drawn triangles bucketed by CellXZ squares, for the roof test.
    private static readonly Dictionary<(int X, int Z), List<(Vector3 A, Vector3 B, Vector3 C)>> _roofs = new();
    private static readonly List<(Vector3 A, Vector3 B, Vector3 C)> _drawn = new();
    private static readonly List<sbyte> _drawnFacing = new();
    /// <summary>
    /// Bounds of the wide drawn nodes, two corners each, that tell whether
    /// the room draws a sky.
    /// </summary>
    private static readonly List<Vector3> _drawnSky = new();

    internal static readonly List<(Vector3 A, Vector3 B, Vector3 C)> CeilingFill = new();

    /// <summary>
    /// Puts every drawn triangle in each roof bucket its bounds touch.
    /// </summary>
    private static void AddRoofs()
    {
        foreach (var (a, b, c) in _drawn)
        {
            Vector3 min = Vector3.ComponentMin(a, Vector3.ComponentMin(b, c));
            Vector3 max = Vector3.ComponentMax(a, Vector3.ComponentMax(b, c));
            // For example, a triangle spanning X 1 to 5 goes in buckets 0, 1 and 2.
            for (int gx = (int)MathF.Floor(min.X / CellXZ); gx <= (int)MathF.Floor(max.X / CellXZ); gx++)
            {
                for (int gz = (int)MathF.Floor(min.Z / CellXZ); gz <= (int)MathF.Floor(max.Z / CellXZ); gz++)
                {
                    if (!_roofs.TryGetValue((gx, gz), out var l))
                    {
                        _roofs[(gx, gz)] = l = new List<(Vector3 A, Vector3 B, Vector3 C)>();
                    }
                    l.Add((a, b, c));
                }
            }
        }
    }

    /// <summary>
    /// The room model's drawn triangles in its own scaled space, with the
    /// given glass after them. Only triangles turned well off the vertical
    /// and no wider than SkyTriangle are kept. Per triangle, facing gets 0
    /// for glass, 1 where the face toward the sky is drawn and -1 where it
    /// is not. Sky receives the bounds of every enabled node, sky-named
    /// ones too, that holds a triangle wider than SkyTriangle.
    /// </summary>
    internal static List<(Vector3 a, Vector3 b, Vector3 c)> DrawnTris(Model model,
        List<(Vector3 a, Vector3 b, Vector3 c)> glass, List<sbyte> facing = null,
        List<Vector3> sky = null)
    {
        var drawn = new List<(Vector3 a, Vector3 b, Vector3 c)>();
        Matrix4 scale = Matrix4.CreateScale(model.Scale);
        foreach (Node node in model.Nodes)
        {
            bool isDrawn = Drawn(model, node);
            // A node that is not drawn, such as one named for the sky, is still scanned when sky
            // is given and it is enabled with meshes. Its bounds may be recorded, but its
            // triangles never reach drawn.
            if (!isDrawn && !(sky != null && node.MeshCount != 0 && node.Enabled
                && model.NodeParentsEnabled(node)))
            {
                continue;
            }
            Vector3 skyMin = new(float.MaxValue);
            Vector3 skyMax = new(float.MinValue);
            bool wide = false;
            int first = node.MeshId / 2;
            for (int i = 0; i < node.MeshCount; i++)
            {
                Mesh mesh = model.Meshes[first + i];
                if (!mesh.Visible)
                {
                    continue;
                }
                CullingMode culling = model.Materials[mesh.MaterialId].Culling;
                float[] decoded = Render.DsDisplayList.Decode(model, mesh, true, false);
                // Thirteen floats per decoded vertex, position first; three vertices per triangle.
                const int stride = 13;
                for (int j = 0; j + 3 * stride <= decoded.Length; j += 3 * stride)
                {
                    Vector3 p1 = Vector3.TransformPosition(new(decoded[j], decoded[j + 1], decoded[j + 2]), scale);
                    Vector3 p2 = Vector3.TransformPosition(new(decoded[j + stride], decoded[j + stride + 1], decoded[j + stride + 2]), scale);
                    Vector3 p3 = Vector3.TransformPosition(new(decoded[j + 2 * stride], decoded[j + 2 * stride + 1], decoded[j + 2 * stride + 2]), scale);
                    if (sky != null)
                    {
                        Vector3 skyA = Vector3.ComponentMin(p1, Vector3.ComponentMin(p2, p3));
                        Vector3 skyB = Vector3.ComponentMax(p1, Vector3.ComponentMax(p2, p3));
                        Vector3 spread = skyB - skyA;
                        // Any axis counts, height included, so a tall thin triangle also makes its
                        // node wide.
                        wide |= MathF.Max(spread.X, MathF.Max(spread.Y, spread.Z)) > SkyTriangle;
                        skyMin = Vector3.ComponentMin(skyMin, skyA);
                        skyMax = Vector3.ComponentMax(skyMax, skyB);
                    }
                    if (isDrawn)
                    {
                        CollectSky(p1, p2, p3, culling);
                    }
                }
            }
            if (wide)
            {
                // Two corners per wide node: its minimum, then its maximum.
                sky.Add(skyMin);
                sky.Add(skyMax);
            }
        }
        foreach ((Vector3 a, Vector3 b, Vector3 c) in glass)
        {
            // Glass gets Back culling, and isGlass makes its facing 0.
            CollectSky(a, b, c, CullingMode.Back, isGlass: true);
        }

        void CollectSky(Vector3 p1, Vector3 p2, Vector3 p3, CullingMode culling, bool isGlass = false)
        {
            Vector3 skyMin = Vector3.ComponentMin(p1, Vector3.ComponentMin(p2, p3));
            Vector3 skyMax = Vector3.ComponentMax(p1, Vector3.ComponentMax(p2, p3));
            Vector3 n = Vector3.Cross(p2 - p1, p3 - p1);
            // With |n.Y| under 0.2, surfaces within about 11.5 degrees of vertical are dropped. So
            // are zero-area triangles and any triangle wider than SkyTriangle in X or Z.
            if (n.LengthSquared < 1e-8f || MathF.Abs((n / n.Length).Y) < 0.2f
                || skyMax.X - skyMin.X > SkyTriangle || skyMax.Z - skyMin.Z > SkyTriangle)
            {
                // Walls, slivers and the sky's own wide painting are no roofs.
                return;
            }
            drawn.Add((p1, p2, p3));
            // 1 when the upward side is the drawn one: the normal points up and the culling is not
            // Front, or it points down and the culling is Front. Otherwise -1. Glass gets 0, which
            // Raster treats as open.
            facing?.Add(isGlass ? (sbyte)0 : (n.Y > 0f) == (culling != CullingMode.Front) ? (sbyte)1 : (sbyte)-1);
        }
        return drawn;
    }

    /// <summary>
    /// Whether a node is drawn in the room: it has meshes, it and its
    /// parents are enabled, and it is not the sky's.
    /// </summary>
    internal static bool Drawn(Model model, Node node)
    {
        return node.MeshCount > 0 && node.Enabled && model.NodeParentsEnabled(node)
            && !node.Name.Contains("sky", StringComparison.OrdinalIgnoreCase);
    }

    private static string _glassRoom;
    private static List<(Vector3 a, Vector3 b, Vector3 c)> _glass = new();

    /// <summary>
    /// Whether each HD pack draws a sky, keyed on its path and last write.
    /// </summary>
    private static readonly Dictionary<string, bool> _hdSky = new();

    private static Scene _scene;

    /// <summary>
    /// A room's sky map: per cell the height of its top surface in
    /// eighths of a unit, or NoRoof, and whether the snow reaches it.
    /// </summary>
    public sealed class RoofMap
    {
        public int RoomId;
        public float X0;
        public float Z0;
        public int W;
        public int H;
        public int OpenCells;
        /// <summary>
        /// BuildMap may widen this beyond SkyCell.
        /// </summary>
        public float Cell = SkyCell;
        public short[] Top = Array.Empty<short>();
        public bool[] Open = Array.Empty<bool>();

        public bool AnyOpen => OpenCells > 0;

        /// <summary>
        /// The cell under a point, or -1 off the map.
        /// </summary>
        public int CellAt(Vector3 at)
        {
            int x = (int)MathF.Floor((at.X - X0) / Cell);
            int z = (int)MathF.Floor((at.Z - Z0) / Cell);
            if (x >= 0 && z >= 0 && x < W && z < H)
            {
                return z * W + x;
            }
            return -1;
        }

        /// <summary>
        /// Whether the point's cell is open and the point is at or above its top.
        /// </summary>
        public bool SeesSky(Vector3 at)
        {
            int i = CellAt(at);
            // Both sides are in eighths. Because Top was rounded up, a point at 1.23 over a
            // surface at 1.23 (Top 10) reads as below it until it reaches 1.25.
            return i >= 0 && Open[i] && at.Y * 8f >= Top[i];
        }

        public bool OpenAt(Vector3 at)
        {
            int i = CellAt(at);
            return i >= 0 && Open[i];
        }
    }

    /// <summary>
    /// What was made beside a room's load, and how long it took.
    /// </summary>
    private sealed record Early(int RoomId, RoofMap Map,
        List<(Vector3 A, Vector3 B, Vector3 C)> Tris, List<sbyte> Facing, List<Vector3> Sky,
        List<(Vector3 A, Vector3 B, Vector3 C)> Ceiling, HolidayGround.Early Ground,
        long MapMs, long GroundMs);
}
