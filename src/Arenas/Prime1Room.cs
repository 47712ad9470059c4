using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MphRecomp.Import;
using MphRecomp.Import.Retro;
using static MphRecomp.Import.Retro.Scly1;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// Prime 1 rooms built as arenas from their SCLY objects and pak assets: door seals, solid
/// scenery, the room's fluid (and lava floor), breakable crates, drawn models and bot spawns.
/// </summary>
internal sealed class Prime1Room
{
    public const string MonitorStationKey = "P1_MonitorStation";
    public const string ShorelinesKey = "P1_PhendranaShorelines";
    public const string MonitorStationMusic = "tracks:MP1MagmoorCaverns";
    public const string ShorelinesMusic = "tracks:MP1PhendranaDrifts";

    /// <summary>The room with the given arena key, or null.</summary>
    public static Prime1Room? Find(string key) =>
        All.FirstOrDefault(r => r.Key == key);

    private const byte ActorType = 0, DoorType = 3, PlatformType = 8, GeneratorType = 10,
        DebrisType = 69, SpawnPointType = 15, WaterType = 32, AreaAttributesType = 78;
    private static readonly ArenaHdWriter.FluidLook Lava = new(
        TopTexture: 3598011320, TopSpeedU: 10, TopSpeedV: 30,
        SideTexture: 117134624, SideSpeedU: 20, SideSpeedV: 40,
        Color: [1.0f, 0.62f, 0.32f], Tint: [1.0f, 0.55f, 0.18f], Alpha: 0.94f);
    private static readonly ArenaHdWriter.FluidLook IceWater = new(
        TopTexture: 3001645351, TopSpeedU: 5, TopSpeedV: 12,
        SideTexture: 2837040919, SideSpeedU: 16, SideSpeedV: 30,
        Color: [0.443f, 0.569f, 0.624f], Tint: [0.72f, 0.88f, 0.95f], Alpha: 0.65f);
    /// <summary>
    /// Ids in _meshSolid take effect only when they are also listed in _solid, because Seals checks
    /// _meshSolid only while walking _solid. _lava matters only when _fluid names a water volume.
    /// </summary>
    public static readonly IReadOnlyList<Prime1Room> All =
    [
        new() {
            Key = MonitorStationKey, Name = "Monitor Station",
            _doors = [ // (door, linked actor)
                (0x0009003d, [0x00090056]),
                (0x00090059, [0x0009005c]),
                (0x0009005f, [0x00090062]),
                (0x0009009b, [0x0009009e]),
            ],
            _solid = [0x00090015, 0x00090006, 0x00090025, 0x00090115, 0x0009006d, 0x0009009a, 0x000900ab, 0x000900b2],
            _drawn = [0x00090004, 0x00090009, 0x0009002f, 0x0009000a],
            _crates = [0x00090169, 0x0009016c, 0x0009016f, 0x00090172, 0x00090192, 0x00090195,
                0x00090198, 0x0009019b, 0x0009026b, 0x0009026d, 0x0009026f, 0x00090271, 0x000901f5, 0x000901f8],
            _fluid = 0x0009001e,
            _lava = true,
            _look = Lava,
        },
        new() {
            Key = ShorelinesKey, Name = "Phendrana Shorelines",
            _doors = [
                (0x00020037, [0x0002003a]),
                (0x0002003d, [0x00020040]),
                (0x00020043, [0x00020048]),
                (0x00020019, [0x00020026]),
                (0x00020239, [0x0002023c]),
                (0x0002030c, [0x0002030f]),
            ],
            _solid = [0x000200f1, 0x000200f2, 0x000200f5, 0x00020110, 0x00020113, 0x00020336, 0x040200f7, 0x04020101],
            _meshSolid = [0x040200f7, 0x04020101],
            _fluid = 0x00020047,
            _look = IceWater,
        },
    ];

    public string Key { get; private init; } = "";
    public string Name { get; private init; } = "";
    private (uint Door, uint[] Actors)[] _doors = [];  // each door and the actors drawn with it
    private uint[] _solid = [];                        // solid actors and platforms
    private uint[] _drawn = [];                        // further models the room draws
    private uint[] _crates = [];                       // breakable crates
    private uint[] _meshSolid = [];                    // actors whose model is their collision
    private uint _fluid = uint.MaxValue;               // the room's fluid volume
    private bool _lava;
    private ArenaHdWriter.FluidLook _look = null!;  // the per-room presentation of its fluid
    /// <summary>
    /// Only LavaFloor sets this, so NoBots and the lava check in StandInSpawns depend on Seals
    /// having run first for the same room.
    /// </summary>
    private (Vector3 Min, Vector3 Max)? _lavaBox;   // the lava floor's box, kept free of bots

    private static Obj? Obj(List<Obj> objs, uint id) =>
        objs.FirstOrDefault(o => o.Id == id);

    /// <summary>The offset of the properties after the object's name.</summary>
    private static int Start(Obj o)
    {
        Be.CString(o.Props, 0, out int end);
        return end + 1;
    }

    private static uint U32At(Obj o, int off)
    {
        // Four bytes that would run past the end give uint.MaxValue, the value callers treat as no
        // asset.
        if (Start(o) + off + 4 > o.Props.Length)
            return uint.MaxValue;
        return Be.U32(o.Props, Start(o) + off);
    }

    /// <summary>
    /// The offset here is absolute within Props, not relative to Start as it is in U32At. Callers
    /// add Start themselves.
    /// </summary>
    private static Vector3 Vec(Obj o, int at) =>
        new(Be.F32(o.Props, at), Be.F32(o.Props, at + 4), Be.F32(o.Props, at + 8));

    /// <summary>The object's transform: position, rotation and scale.</summary>
    private static float[] Xf(Obj o)
    {
        int at = Start(o);
        var xf = new float[9];
        for (int k = 0; k < 9; k++)
            xf[k] = Be.F32(o.Props, at + 4 * k);
        return xf;
    }

    private static uint ModelOf(Obj o) => o.Type switch
    {
        ActorType => U32At(o, 196),
        PlatformType => U32At(o, 60),
        _ => uint.MaxValue,
    };

    private static uint DclnOf(Obj o) =>
        o.Type != PlatformType ? uint.MaxValue : U32At(o, 206);

    /// <summary>
    /// A model without positions yields an inverted box, float.MaxValue to float.MinValue. A
    /// trailing partial vertex is ignored.
    /// </summary>
    private static (Vector3, Vector3) Bounds(Cmdl g)
    {
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        for (int i = 0; i + 2 < g.Positions.Length; i += 3)
        {
            var p = new Vector3(g.Positions[i], g.Positions[i + 1], g.Positions[i + 2]);
            lo = Vector3.ComponentMin(lo, p);
            hi = Vector3.ComponentMax(hi, p);
        }
        return (lo, hi);
    }

    /// <summary>A box in the object's local space as twelve triangles, each with the box's centre as its inside point.</summary>
    private static void Box(float[] xf, Vector3 lo, Vector3 hi, Func<float, float, float, Vector3> map,
        Action<Vector3, Vector3, Vector3, Vector3> tri)
    {
        Vector3 M(Vector3 p) => map(p.X, p.Y, p.Z);
        // Bit 0 of k picks X, bit 1 picks Y and bit 2 picks Z, taking hi when set. For example, k
        // = 6 gives (lo.X, hi.Y, hi.Z). Winding is settled later against the inside point.
        Vector3 C(int k) => M(ArenaHdWriter.Place(xf, new Vector3((k & 1) != 0 ? hi.X : lo.X, (k & 2) != 0 ? hi.Y : lo.Y, (k & 4) != 0 ? hi.Z : lo.Z)));
        var inside = M(ArenaHdWriter.Place(xf, (lo + hi) / 2));
        foreach (var f in new[] { new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 } })
        {
            tri(C(f[0]), C(f[1]), C(f[2]), inside);
            tri(C(f[0]), C(f[2]), C(f[3]), inside);
        }
    }

    /// <summary>The object's model triangles as its collision, facing away from a point below the model.</summary>
    private static bool MeshShape(Pak pak, Obj o, Func<float, float, float, Vector3> map, Action<Vector3, Vector3, Vector3, Vector3> tri)
    {
        uint model = ModelOf(o);
        if (!pak.Contains(model))
            return false;
        var g = Cmdl.Load(pak.Get, model);
        if (g.Triangles.Length < 3)
            return false;
        var xf = Xf(o);
        var (lo, hi) = Bounds(g);
        var below = (lo + hi) / 2;
        // The inside point lies one full model height below the bottom. For lo.Z = 0 and hi.Z = 4,
        // it sits at Z = -4, so triangles are turned to face away from a point under the model.
        below.Z = lo.Z - (hi.Z - lo.Z);
        var b = ArenaHdWriter.Place(xf, below);
        var inside = map(b.X, b.Y, b.Z);

        Vector3 P(int i)
        {
            var p = ArenaHdWriter.Place(xf, new Vector3(g.Positions[3 * i], g.Positions[3 * i + 1], g.Positions[3 * i + 2]));
            return map(p.X, p.Y, p.Z);
        }

        for (int i = 0; i + 2 < g.Triangles.Length; i += 3)
            tri(P(g.Triangles[i].P), P(g.Triangles[i + 1].P), P(g.Triangles[i + 2].P), inside);
        return true;
    }

    /// <summary>The object's collision: its DCLN when it has one, else its model's bounds as a box.</summary>
    private static bool Shape(Pak pak, Obj o, Func<float, float, float, Vector3> map, Action<Vector3, Vector3, Vector3, Vector3> tri)
    {
        uint dcln = DclnOf(o);
        if (dcln != uint.MaxValue)
        {
            if (!pak.Contains(dcln) || EchoesTurret.ReadDcln(pak.Get(dcln), true) is not { } read
                || read.Item1 is not { } v || read.Item2 is not { } idx)
                return false;
            var xf = Xf(o);

            Vector3 P(int n)
            {
                var q = ArenaHdWriter.Place(xf, new Vector3(v[3 * n], v[3 * n + 1], v[3 * n + 2]));
                return map(q.X, q.Y, q.Z);
            }

            // This runs after P is declared but before it is first called, and P reads the same
            // array, so DCLN vertices are placed without the object's scale. Moving this below the
            // loops would scale the collision.
            xf[6] = xf[7] = xf[8] = 1;
            var inside = Vector3.Zero;
            for (int i = 0; i < v.Length / 3; i++)
                inside += P(i);
            // Math.Max keeps an empty vertex list from dividing by zero.
            inside /= Math.Max(1, v.Length / 3);
            for (int i = 0; i + 2 < idx.Length; i += 3)
                tri(P(idx[i]), P(idx[i + 1]), P(idx[i + 2]), inside);
            return true;
        }
        uint model = ModelOf(o);
        if (!pak.Contains(model))
            return false;
        var (lo, hi) = Bounds(Cmdl.Load(pak.Get, model));
        Box(Xf(o), lo, hi, map, tri);
        return true;
    }

    public uint Sky(Pak pak, List<Obj> objs, List<string> notes)
    {
        var aa = objs.FirstOrDefault(o => o.Type == AreaAttributesType);
        // The enable byte at 4 and the sky id at 25 are read from the start of Props, not after
        // the name. Reading the id needs 29 bytes.
        if (aa == null || aa.Props.Length < 29) { notes.Add(Name + ": no AreaAttributes; no sky"); return uint.MaxValue; }
        bool enabled = aa.Props[4] != 0;
        uint sky = Be.U32(aa.Props, 25);
        if (!enabled) { notes.Add(Name + ": AreaAttributes shows no sky"); return uint.MaxValue; }
        if (pak.Contains(sky))
        {
            notes.Add($"{Name}: sky {sky:x8} (the room's AreaAttributes)");
            return sky;
        }
        foreach (uint id in pak.Order)
        {
            if (pak.TypeOf(id) != "MLVL")
                continue;
            var mlvl = pak.Get(id);
            // An MLVL shorter than 0x14 bytes yields uint.MaxValue. Only the first MLVL in pak
            // order is tried.
            uint world = (uint)(mlvl.Length >= 0x14 ? (int)Be.U32(mlvl, 0x10) : -1);
            notes.Add($"{Name}: sky {world:x8} (the world's default, MLVL {id:x8}){(pak.Contains(world) ? "" : " NOT in the pak")}");
            return pak.Contains(world) ? world : uint.MaxValue;
        }
        notes.Add(Name + ": no MLVL in the pak; no sky");
        return uint.MaxValue;
    }

    private (Vector3, Vector3)? FluidBox(List<Obj> objs)
    {
        var f = Obj(objs, _fluid);
        if (f == null || f.Type != WaterType || f.Props.Length < Start(f) + 24) return null;
        // The volume stores a centre, then a size. For a centre of (0, 0, 5) and a size of (10, 4,
        // 2), the box spans (-5, -2, 4) to (5, 2, 6), in SCLY coordinates.
        var c = Vec(f, Start(f)); var s = Vec(f, Start(f) + 12);
        return (c - s / 2, c + s / 2);
    }

    /// <summary>
    /// The lava floor's box, raised a little, as the area bots keep out of; null when the room
    /// has no lava floor.
    /// </summary>
    public IReadOnlyList<(Vector3, Vector3)>? NoBots => _lavaBox is { } b ? [(b.Min, b.Max + Vector3.UnitY * 0.1f)] : null;

    /// <summary>
    /// Solid collision for the room: a box across each door's frame, each solid actor's or
    /// platform's DCLN, model mesh or model bounds, and the lava floor when the room's fluid is lava.
    /// </summary>
    public void Seals(Pak pak, List<Obj> objs, Func<float, float, float, Vector3> map, ArenaRaycaster area,
        Action<Vector3, Vector3, Vector3, Mrea.Surface> solid, Action<Vector3, Vector3, Vector3> lava, List<string> notes)
    {
        int count = 0;

        // each triangle faces away from the inside point; degenerate ones are dropped
        Action<Vector3, Vector3, Vector3, Vector3> Seal(Mrea.Surface s) => (a, b, c, inside) =>
        {
            var n = Vector3.Cross(b - a, c - a);
            if (n.LengthSquared < 1e-10f)
                return;
            if (Vector3.Dot(n, (a + b + c) / 3 - inside) < 0)
                (b, c) = (c, b);
            solid(a, b, c, s);
            count++;
        };

        int before = count;
        foreach (var d in _doors)
        {
            var door = Obj(objs, d.Door);
            if (door == null || door.Type != DoorType || door.Props.Length < Start(door) + 64) { notes.Add($"{Name}: door {d.Door:x8} not found; left open"); continue; }
            var xf = Xf(door);
            // The frame's extent and centre sit at fixed positions counted back from the end of
            // the properties.
            int p = door.Props.Length - 32;
            var ext = Vec(door, p);      // the frame's extent
            var c = Vec(door, p + 12);   // and its centre
            // Rotation is zeroed and scale set to one, so the frame box is only moved to the
            // door's position, never turned or scaled by the door's transform.
            Box(new[] { xf[0], xf[1], xf[2], 0, 0, 0, 1, 1, 1 }, c - ext / 2, c + ext / 2, map, Seal(Mrea.Surface.Metal));
        }
        int doorTris = count - before;
        var solidKinds = new List<string>();
        foreach (uint id in _solid)
        {
            var o = Obj(objs, id);
            if (o == null) { notes.Add($"{Name}: {id:x8} not found"); continue; }
            // This check comes before the active flag, so mesh-solid actors are solid whatever
            // that flag holds.
            if (o.Type == ActorType && _meshSolid.Contains(id))
            {
                if (MeshShape(pak, o, map, Seal(Mrea.Surface.Snow))) solidKinds.Add($"{o.Name} {id:x8} (its model)");
                else notes.Add($"{Name}: {o.Name} {id:x8} model not read; not solid");
                continue;
            }
            // The flag is the 15th byte from the end of the properties; a zero drops the actor
            // without a note.
            if (o.Type == ActorType && o.Props[o.Props.Length - 15] == 0) continue;  // not active
            if (o.Type == ActorType || o.Type == PlatformType)
            {
                // The name test is case-sensitive; anything else, as well as every mesh solid, is
                // snow.
                var s = (o.Type == PlatformType && o.Name.Contains("Ice")) ? Mrea.Surface.Ice : Mrea.Surface.Snow;
                if (Shape(pak, o, map, Seal(s))) solidKinds.Add($"{o.Name} {id:x8}");
                else notes.Add($"{Name}: {o.Name} {id:x8} collision not read; not solid");
            }
        }
        notes.Add($"{Name}: {doorTris} door seal triangles, {count - doorTris - before} platform/scenery triangles ({string.Join(", ", solidKinds)})");
        if (_lava && FluidBox(objs) is { } raw) LavaFloor(raw.Item1, raw.Item2, map, area, lava, notes);
    }

    /// <summary>
    /// The lava floor: the fluid volume's top, tiled in 2 m cells. A cell with floor below it
    /// within the volume's depth is lava, and each run of such cells in a row is one quad. Also
    /// records the floor's box, which bots keep out of.
    /// </summary>
    private void LavaFloor(Vector3 lo, Vector3 hi, Func<float, float, float, Vector3> map, ArenaRaycaster area, Action<Vector3, Vector3, Vector3> lava, List<string> notes)
    {
        // Cells are 2 m and rounded up, so a 9 m by 4 m top gives 5 by 2 cells. The last column is
        // clamped to hi.X and is only 1 m wide.
        int width = (int)float.Ceiling((hi.X - lo.X) / 2), wide = (int)float.Ceiling((hi.Y - lo.Y) / 2);
        var normal = map(0, 0, 1).Normalized();
        // The probe reaches the volume's height plus 4 m, so a 3 m deep volume gives a 7 m ray.
        // The difference cancels any offset map adds.
        float depth = (map(0, 0, hi.Z - lo.Z + 4) - map(0, 0, 0)).Length;
        int cells = 0, tris = 0;

        void Quad(float x0, float y0, float x1, float y1, Action<Vector3, Vector3, Vector3> wr)
        {
            var a = map(x0, y0, hi.Z); var b = map(x1, y0, hi.Z); var c = map(x1, y1, hi.Z); var d = map(x0, y1, hi.Z);
            foreach (var t in new[] { (a, b, c), (a, c, d) })
            {
                // each triangle wound so that its normal points up
                var n = Vector3.Cross(t.Item2 - t.Item1, t.Item3 - t.Item1);
                // Y is up in arena space, so a negative Y normal means the triangle faces down and
                // is rewound.
                if (n.Y < 0) wr(t.Item1, t.Item3, t.Item2); else wr(t.Item1, t.Item2, t.Item3);
                tris++;
            }
        }

        for (int j = 0; j < wide; j++)
        {
            float yA = lo.Y + j * 2, yB = float.Min(hi.Y, yA + 2);
            int run = -1;  // runs of walkable cells draw as one flat quad
            // The loop goes one step past the last cell; that extra step is never walkable, so it
            // closes a run that reaches the row's end. Without it, that run's quad would never be
            // emitted.
            for (int i = 0; i <= width; i++)
            {
                bool walk = false;
                if (i < width)
                {
                    float xA = lo.X + i * 2, xB = float.Min(hi.X, xA + 2);
                    // The probe starts 0.02 above the fluid top so the ray begins above the
                    // surface it looks under.
                    var mist = map((xA + xB) / 2, (yA + yB) / 2, hi.Z) + normal * 0.02f;
                    walk = area.FloorBelow(mist, depth) != null;
                    if (walk) cells++;
                }
                if (walk && run < 0) run = i;
                else if (!walk && run >= 0) { Quad(lo.X + run * 2, yA, float.Min(hi.X, lo.X + i * 2), yB, lava); run = -1; }
            }
        }
        // The box covers the whole top of the volume, whatever cells turned out walkable. Its Min
        // and Max share one Y, which is why NoBots raises Max by 0.1.
        var g = map(lo.X, lo.Y, hi.Z);
        var h = map(hi.X, hi.Y, hi.Z);
        _lavaBox = (Vector3.ComponentMin(g, h), Vector3.ComponentMax(g, h));
        notes.Add($"{Name}: lava floor (MPH Lava terrain) at {g.Y:0.00}: {cells} of {width * wide} 2 m cells, {tris} triangles");
    }

    /// <summary>
    /// The room's fluid: drawn over its SCLY volume, and for water also given to the arena info
    /// in arena coordinates.
    /// </summary>
    public void Fluids(List<Obj> objs, Func<float, float, float, Vector3> map, EchoesArena.Info info,
        List<ArenaHdWriter.Fluid> fluids)
    {
        float R(float v) => float.Round(v, 4);
        if (FluidBox(objs) is not { } box)
            return;
        if (_look == null)
            return;
        var (a, b) = box;
        // The drawn fluid stays in SCLY coordinates with its surface at the top Z. Only water is
        // also passed to the arena info.
        fluids.Add(new ArenaHdWriter.Fluid([a.X, a.Y, a.Z], [b.X, b.Y, b.Z], b.Z, _look));
        if (_lava)
        {
            info.Notes.Add($"{Name}: lava drawn over {b.X - a.X:0}x{b.Y - a.Y:0} m");
            return;
        }
        // Min and max are taken after mapping, since map may flip axes.
        var lo = Vector3.ComponentMin(map(a.X, a.Y, a.Z), map(b.X, b.Y, b.Z));
        var hi = Vector3.ComponentMax(map(a.X, a.Y, a.Z), map(b.X, b.Y, b.Z));
        info.Fluids ??= [];
        info.Fluids.Add(new EchoesArena.FluidSpot
        {
            Kind = "water",
            Min = [R(lo.X), R(lo.Y), R(lo.Z)], Max = [R(hi.X), R(hi.Y), R(hi.Z)],
            Surface = R(hi.Y)
        });
    }

    /// <summary>
    /// The room's breakable crates: each model placed in a pass of its own, its bounds, lighting
    /// and collision, and the debris pieces of the generator it is linked to.
    /// </summary>
    public void Crates(Pak pak, List<Obj> objs, Func<float, float, float, Vector3> map,
        ArenaRaycaster ray, IReadOnlyList<Mrea.Light> lights, EchoesArena.Info info, List<ArenaHdWriter.Placed> placed)
    {
        if (_crates.Length == 0)
            return;
        // Each call gives the pass after the highest one already in placed, and at least 6. With
        // placed empty the result is 6; with a highest pass of 9 it is 10. The matching placed.Add
        // must follow before the next call, or two models get the same pass.
        int passFor()
        {
            return placed.Count == 0 ? 6 : Math.Max(6, placed.Max(p => p.Pass) + 1);
        }
        // Any crates from an earlier call are replaced, not kept.
        info.SandCrates = [];
        float[] fwd = MiningPlazaCrates.F(Matrix4.Identity);
        // Cached by generator id, so crates sharing a generator share one debris list. Passes are
        // keyed by model id, so each debris model is placed once across all generators.
        var debrisFor = new Dictionary<uint, (List<TurretFx>, int, int)>();
        var debrisPasses = new Dictionary<uint, int>();

        (List<TurretFx>, int, int) debrisOf(Obj crate)
        {
            var g = crate.Connections.Select(c => Obj(objs, c.Item3)).FirstOrDefault(x => x?.Type == GeneratorType);
            if (g == null)
                return ([], 0, 0);
            if (debrisFor.TryGetValue(g.Id, out var cached))
                return cached;
            var pieces = new List<TurretFx>();
            // each piece model is placed once, in a pass of its own
            var kids = g.Connections.Select(c => Obj(objs, c.Item3)).OfType<Obj>().Where(o => o.Type == DebrisType).ToList();
            foreach (var k in kids)
            {
                var piece = PieceOf(k);
                if (piece == null || !pak.Contains(piece.Id) || pak.TypeOf(piece.Id) != "CMDL")
                    continue;
                pieces.Add(piece);
                if (!debrisPasses.ContainsKey(piece.Id))
                {
                    debrisPasses[piece.Id] = passFor();
                    placed.Add(new(piece.Id, new float[] { 0, 0, 0, 0, 0, 0, 1, 1, 1 }, debrisPasses[piece.Id]));
                }
            }
            uint n = U32At(g, 0);  // the number to spawn
            // A spawn count from 1 to 255 is used as stored. Otherwise, including uint.MaxValue
            // from short properties, every usable piece is counted. Slots counts all linked Debris
            // objects, including ones skipped as unusable, so it can exceed the piece count.
            return debrisFor[g.Id] = (pieces, n is > 0 and < 256 ? (int)n : pieces.Count, kids.Count);
        }

        foreach (uint id in _crates)
        {
            var o = Obj(objs, id);
            if (o == null || !pak.Contains(ModelOf(o)))
            {
                info.Notes.Add($"{Name}: crate {id:x8} not found");
                continue;
            }
            var xf = Xf(o);
            uint model = ModelOf(o);
            var (lo, hi) = Bounds(Cmdl.Load(pak.Get, model));
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            for (int k = 0; k < 8; k++)
            {
                var p = ArenaHdWriter.Place(xf, new Vector3((k & 1) != 0 ? hi.X : lo.X, (k & 2) != 0 ? hi.Y : lo.Y, (k & 4) != 0 ? hi.Z : lo.Z));
                var w = map(p.X, p.Y, p.Z);
                min = Vector3.ComponentMin(min, w);
                max = Vector3.ComponentMax(max, w);
            }
            var center = (min + max) / 2;
            var origin = map(xf[0], xf[1], xf[2]);
            int pass = passFor();
            placed.Add(new ArenaHdWriter.Placed(model, xf, pass));
            // Radius is half the larger horizontal extent, so a 2 by 3 crate gets 1.5.
            var spot = new MiningPlazaCrates.CrateSpot
            {
                Id = id,
                Ready = [pass],
                Fps = 1,
                Delta = fwd,
                Origin = [origin.X, origin.Y, origin.Z],
                Center = [center.X, center.Y, center.Z],
                Radius = MathF.Max(max.X - min.X, max.Z - min.Z) / 2,
                Top = max.Y,
            };
            (spot.Ambient, spot.Lights) = EchoesCrates.Lighting(lights, ArenaHdWriter.Place(xf, (lo + hi) / 2), map, ray);
            var tris = new List<float>();
            if (Shape(pak, o, map, (a, b, c, inside) =>
                {
                    var n = Vector3.Cross(b - a, c - a);
                    if (n.LengthSquared < 1e-10f)
                        return;
                    if (Vector3.Dot(n, (a + b + c) / 3 - inside) < 0)
                        (b, c) = (c, b);
                    // Nine floats per triangle, so Tris.Length / 9 is the triangle count in the
                    // note.
                    tris.AddRange(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z });
                }))
                spot.Tris = tris.ToArray();
            else
                info.Notes.Add($"{Name}: crate {o.Name} {id:x8} collision not read; not solid");
            var (debris, debrisCount, debrisSlots) = debrisOf(o);
            spot.Debris = debris;
            spot.DebrisCount = debrisCount;
            spot.DebrisSlots = debrisSlots;
            // The lookup cannot miss, since every piece in a debris list had its pass recorded
            // when the list was built.
            spot.DebrisPasses = debris.Select(d => d.Id).Distinct().ToDictionary(m => m, m => debrisPasses[m]);
            info.SandCrates.Add(spot);
        }

        info.Notes.Add($"{Name}: {info.SandCrates.Count} breakable crates (respawn 30 s), collision {string.Join("/", info.SandCrates.Select(c => c.Tris.Length / 9))} triangles, debris {string.Join("/", info.SandCrates.Select(c => $"{c.DebrisCount} of {c.Debris.Count}"))} pieces");
        info.Notes.Add(MainQuarry.Stacks(objs, info.SandCrates, Name));
    }

    /// <summary>
    /// One Debris object as a debris piece descriptor: its model, its orientation's basis turned
    /// from Z-up to Y-up, and its motion values.
    /// </summary>
    internal static TurretFx? PieceOf(Obj o)
    {
        static float R(float v) => float.Round(v, 5);
        int at = Start(o);
        // The model id lies 140 bytes after the name, so 144 bytes are required. A model of 0 or
        // uint.MaxValue gives no piece.
        if (at + 144 > o.Props.Length)
            return null;
        uint model = U32At(o, 140);
        if (model is 0 or uint.MaxValue)
            return null;
        var x = Xf(o);

        float F(int off) => Be.F32(o.Props, at + off);
        // the actor's orientation (its own transform, without its position): basis columns
        Vector3 Ax(Vector3 p)
        {
            // Subtracting the placed origin leaves only the transform's effect on the axis,
            // without its position.
            var w = ArenaHdWriter.Place(x, p) - ArenaHdWriter.Place(x, Vector3.Zero);
            // The mapping (x, y, z) becomes (x, z, -y), Z-up to Y-up. For example, the local Z
            // axis (0, 0, 1) becomes (0, 1, 0).
            return new(w.X, w.Z, -w.Y);
        }
        var rx = Ax(Vector3.UnitX); var ry = Ax(Vector3.UnitY); var rz = Ax(Vector3.UnitZ);
        var f = new float[21];
        f[0] = F(36); f[3] = 1;
        f[4] = F(40); f[5] = F(44); f[6] = F(48); f[7] = F(52);
        f[8] = F(56); f[9] = F(60); f[10] = F(64) / 100; f[11] = F(68) / 100;
        for (int k = 0; k < 4; k++) f[12 + k] = F(88 + 4 * k);
        f[16] = F(104) / 100;
        for (int k = 0; k < 3; k++) f[17 + k] = F(108 + 4 * k);
        f[20] = F(124);
        return new TurretFx { Role = "crate", Kind = "debris", Id = model,
            At = [R(rx.X), R(rx.Y), R(rx.Z), R(ry.X), R(ry.Y), R(ry.Z), R(rz.X), R(rz.Y), R(rz.Z), 0, 0, 0],
            Debris = f.Select(R).ToArray() };
    }

    /// <summary>
    /// The room's drawn models as lit statics: each door (posed when its clip can be read) with
    /// its linked actors, then the solid and drawn objects.
    /// </summary>
    public void Looks(Pak pak, List<Obj> objs, Func<float, float, float, Vector3> map, ArenaRaycaster ray,
        IReadOnlyList<Mrea.Light> lights, EchoesArena.Info info, List<ArenaHdWriter.Placed> placed)
    {
        var drawn = new List<string>();

        void Scenery(string name, ArenaHdWriter.Placed pl, Vector3 middle)
        {
            // a model already drawn under this name is not drawn again
            info.Statics ??= [];
            // The name carries the object id, so an object reached both as a door's linked actor
            // and through _solid or _drawn is drawn once.
            if (info.Statics.Any(st => st.Name == name))
                return;
            // A new static's pass follows the breakables and the statics already added. With 2
            // breakables and 3 statics, it is 11.
            int pass = 6 + (info.Breakables?.Count ?? 0) + info.Statics.Count;
            var (ambient, otherLights) = EchoesCrates.Lighting(lights, middle, map, ray);
            info.Statics.Add(new EchoesArena.StaticSpot { Name = name, Pass = pass, Ambient = ambient, Lights = otherLights });
            placed.Add(pl with { Pass = pass });
            drawn.Add(name);
        }

        void StaticModel(float[] xf, uint model, string name)
        {
            if (!pak.Contains(model)) return;
            var g = Cmdl.Load(pak.Get, model);
            var (lo, hi) = Bounds(g);
            Scenery(name, new ArenaHdWriter.Placed(model, xf, 0), ArenaHdWriter.Place(xf, (lo + hi) / 2));
        }

        // The door as SCLY has it: its own transform and its animation set's character model,
        // posed at its clip's first frame when that can be read.
        void StaticDoor(Obj o)
        {
            var xf = Xf(o);
            string name = $"{o.Name} {o.Id:x8}";
            // Casting to int turns uint.MaxValue into -1, which the range checks below reject.
            uint set = U32At(o, 36); int ch = (int)U32At(o, 40), clip = (int)U32At(o, 44);
            if (!pak.Contains(set)) { info.Notes.Add($"{Name}: {name} animation set {set:x8} not in the pak"); return; }
            var ancs = Ancs.Parse(pak.Get(set));
            if (ch < 0 || ch >= ancs.Characters.Count) return;
            var c = ancs.Characters[ch];
            if (!pak.Contains(c.Cmdl)) return;
            var (lo, hi) = Bounds(Cmdl.Load(pak.Get, c.Cmdl));
            var middle = ArenaHdWriter.Place(xf, (lo + hi) / 2);
            try
            {
                if (ancs.Set is { } op && clip >= 0 && clip < op.Anims.Count && pak.Contains(c.Cinf))
                {
                    var m = op.Anims[clip].Item2;
                    // A Play node or a node without children uses its own clip. Otherwise the
                    // first primitive under it is used, falling back to uint.MaxValue.
                    uint aa = m.Kind == "Play" || m.Children.Count == 0 ? m.AnimId : Ancs.Prims(m).FirstOrDefault()?.AnimId ?? uint.MaxValue;
                    if (pak.Contains(aa))
                    {
                        var cinf = Cinf.Load(pak.Get(c.Cinf));
                        var an = Import.Retro.Anim.Load(pak.Get(aa));
                        // each bone: the inverse rest offset, then the clip's own rotation and translation
                        var w = new Dictionary<uint, Matrix4>();
                        foreach (var (bi, q) in EchoesTurret.Pose(cinf, an, 0))
                        {
                            var b = cinf.Bones[bi];
                            // OpenTK multiplies row vectors on the left, so the leftmost matrix
                            // applies first. Reordering the product changes the pose.
                            w[bi] = Matrix4.CreateTranslation(-(float)b.X, -(float)b.Y, -(float)b.Z)
                                * Matrix4.CreateFromQuaternion(new Quaternion((float)q.Item1[0], (float)q.Item1[1], (float)q.Item1[2], (float)q.Item1[3]))
                                * Matrix4.CreateTranslation((float)q.Item2[0], (float)q.Item2[1], (float)q.Item2[2]);
                        }
                        Scenery(name, new ArenaHdWriter.Placed(c.Cmdl, xf, 0) { Skin = c.Cskr, Pose = w }, middle);
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or IndexOutOfRangeException or ArgumentException or KeyNotFoundException)
            { info.Notes.Add($"{Name}: {name} clip {clip} not posed ({ex.Message}); drawn in its bind pose"); }
            Scenery(name, new ArenaHdWriter.Placed(c.Cmdl, xf, 0), middle);
        }

        foreach (var d in _doors)
        {
            var door = Obj(objs, d.Door); var links = d.Actors;
            if (door is not { Type: DoorType }) continue;
            StaticDoor(door);
            foreach (uint a in links)
            {
                var s = Obj(objs, a);
                if (s is { Type: ActorType }) StaticModel(Xf(s), ModelOf(s), $"{s.Name} {s.Id:x8}");
            }
        }
        foreach (uint id in _solid.Concat(_drawn))
        {
            var o = Obj(objs, id);
            if (o != null) StaticModel(Xf(o), ModelOf(o), $"{o.Name} {o.Id:x8}");
        }
        info.Notes.Add($"{Name}: {drawn.Count} models drawn: {string.Join(", ", drawn)}");
    }

    /// <summary>
    /// Up to eight bot spawns on the floor: each spawn point facing its yaw, spots beside each
    /// door's frame facing along it, and spots around each crate and solid object. Points on the
    /// lava floor or within 2 units of one already taken are left out.
    /// </summary>
    public List<(Vector3 At, Vector3 Facing)> StandInSpawns(List<Obj> objs, Func<float, float, float, Vector3> map, ArenaRaycaster ray)
    {
        var res = new List<(Vector3, Vector3)>();

        void Try(Vector3 z, Vector3 facing)
        {
            if (res.Count >= 8) return;
            // the floor the point stands on; no floor, no spawn
            if (ray.FloorBelow(z + Vector3.UnitY * 0.3f, 6f) is not { } p) return;
            // not on the lava floor itself
            if (_lavaBox is { } l && p.X >= l.Min.X && p.X <= l.Max.X && p.Z >= l.Min.Z && p.Z <= l.Max.Z && MathF.Abs(p.Y - l.Min.Y) < 0.05f) return;
            // A squared distance under 4 means closer than 2 units.
            if (res.Any(at => (at.Item1 - p).LengthSquared < 4)) return;
            facing.Y = 0;
            // Facing is flattened to the floor plane. A zero facing falls back to +Z.
            res.Add((p, facing.LengthSquared > 0 ? facing.Normalized() : Vector3.UnitZ));
        }

        Vector3 At(float[] xf, Vector3 local)
        {
            var p = ArenaHdWriter.Place(xf, local);
            return map(p.X, p.Y, p.Z);
        }

        foreach (var spawn in objs.Where(o => o.Type == SpawnPointType))
        {
            var x = Xf(spawn);
            // Yaw is xf[5] in degrees. Yaw 0 faces +Y, and yaw 90 gives (-1, 0, 0) before mapping.
            float yaw = float.DegreesToRadians(x[5]);
            Try(map(x[0], x[1], x[2]), map(-MathF.Sin(yaw), MathF.Cos(yaw), 0));
        }
        // Doors: 4 and 9 units to each side of the frame, facing away from it.
        foreach (float lx in new[] { 4f, 9f }) foreach (var d in _doors)
        {
            var door = Obj(objs, d.Door);
            if (door == null) continue;
            // With the scale reset, the offsets below are in plain units whatever the door's
            // scale.
            var xf = Xf(door); xf[6] = xf[7] = xf[8] = 1;  // unscaled
            foreach (float side in new[] { -1f, 1f })
            {
                var w0 = At(xf, new(side * lx, 0, 1)); var w1 = At(xf, new(side * (lx + 1), 0, 1));
                Try(w0, w1 - w0);
            }
        }
        // Crates and solids: 4 units off each side, facing the object.
        foreach (uint id in _crates.Concat(_solid))
        {
            var o = Obj(objs, id);
            if (o == null) continue;
            var xf = Xf(o);
            // Offsets are added to the position as they stand, ignoring the object's rotation. The
            // +1 lifts the probe, and the facing points back toward the object.
            foreach (var q in new[] { new Vector3(4, 0, 1), new(-4, 0, 1), new(0, 4, 1), new(0, -4, 1) })
                Try(map(xf[0] + q.X, xf[1] + q.Y, xf[2] + q.Z), map(-q.X, -q.Y, 0));
        }
        return res;
    }
}
