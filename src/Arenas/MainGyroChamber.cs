/*
 * Edits one room's script objects and derives its extra geometry. Freeze rewrites transforms and
 * active flags in the shared script list and removes objects, so every later call sees the frozen
 * room. TunnelPlugs probes the level through the raycaster and returns crate transforms; Seals and
 * Looks both take that list. Seals emits collision triangles through the solid callback, and Looks
 * registers drawn models, each with its own lighting pass, in info. StandInSpawns and ElevatorPads
 * pick floor spots with the raycaster, and WindowHole decides per collision triangle whether it is
 * dropped.
 */
using System.Buffers.Binary;
using MphRecomp.Import;
using MphRecomp.Import.Retro;
using static MphRecomp.Import.Retro.Mrea;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

/// <summary>
/// Main Gyro Chamber, room <c>M08_MainGyroChamber</c>: freezes the room's moving pieces,
/// seals its doors and tunnels, places its models and picks spawn points and elevator pads.
/// </summary>
internal static class MainGyroChamber
{
    public const string Key = "M08_MainGyroChamber";
    public const string MusicKey = "tracks:MP2SanctuaryFortress";

    //Entities, by their ids in the room.
    private const uint OuterRing = 0x0024001D;
    private const uint Elevator = 0x00240203;
    private const uint ElevatorI = 0x002401E9;
    private const uint EchoGate = 0x1C240358;
    private const uint SpinnerDoor = 0x00240006;
    private const uint CrateModel = 0x120AE46A;
    /// <summary>
    /// Seen only by ElevatorPads, which maps it as a vector so that its length in output units is
    /// the radius searched around each top stop.
    /// </summary>
    private const float ElevatorHalf = 5f;      //the half-extent along the platform's long axis

    /// <summary>
    /// Animation set that Looks poses on every door with its LockClip clip, using character 0.
    /// </summary>
    private const uint LockAncs = 0x9486A701;
    /// <summary>
    /// Drawn unanimated at each door's transform by Looks.
    /// </summary>
    private const uint ShieldModel = 0x6B78FD92;

    private const string LockClip = "closed_lock";

    //Property ids.
    private const uint AnimParamsId = 0xE25FB08C;   //animation parameters {anim, character, initial animation index}
    private const uint BoxId = 0xF344C0B0;          //Box: full extents, X Y Z
    private const uint OffsetId = 0x2E686C2A;       //Offset: the box's local middle
    private const uint ModelId = 0xC27FFA8F;        //Model
    private const uint DclnId = 0x0FC966DC;         //Collision model (DCLN)
    private const uint SolidId = 0x1D8DD846;        //Solid

    /// <summary>
    /// Each door gets a collision box in Seals, an animated body, lock and shield in Looks, and two
    /// ground spots in front of it in StandInSpawns.
    /// </summary>
    private static readonly uint[] Doors =
    [
        0x00240003, 0x00240090, 0x00240095, 0x0024009B, 0x002400F4
    ];

    /// <summary>
    /// Sealed with their own box and drawn with their own model; RoomActors leaves them out so
    /// neither pass handles them twice.
    /// </summary>
    private static readonly uint[] MissileLocks =
        [0x0024004E, 0x00240102];

    /// <summary>The objects the freeze removes from the room.</summary>
    private static readonly uint[] Dropped =
    [
        0x00240017,
        0x08240111,
        0x08240088,
        0x08240061,
        0x08240069, 0x0824006B, 0x0824006C,
        0x1C240329, 0x1C24033F, 0x1C24034B, 0x1C240351,
        0x002402D1,
        0x00240089, 0x0024008D,
        0x00240154, 0x00240153,
        0x002402BC,
    ];

    //Each elevator: its resting Z, its top stop's Z, and its shaft's X/Y.
    private static readonly (uint Id, string What, float Z, float Top, Vector2 At)[] Elevators =
    [
        (Elevator, "Elevator", -11.2f, 3.2f, new(62.46f, 216.43f)),
        (ElevatorI, "Elevator I", -34.8f, -11.2f, new(74.46f, 216.43f)),
    ];

    //Room actors whose names hold these are display lights, not bodies.
    private static readonly string[] LightFx = ["Glow", "holo"];

    /// <summary>
    /// Linear search that returns the first object with the id, or null, which callers treat as
    /// "not in the room".
    /// </summary>
    private static ScriptObject? Obj(List<ScriptObject> scripts, uint id) =>
        scripts.FirstOrDefault(o => o.Id == id);

    /// <summary>
    /// Needs at least 12 bytes and reads three floats at offsets 0, 4 and 8; anything shorter
    /// yields null instead of a partial vector.
    /// </summary>
    private static Vector3? Vec(ScriptObject o, uint prop) =>
        o.Root.Find(prop) is { Data.Length: >= 12 } p
            ? new Vector3(Be.F32(p.Data, 0), Be.F32(p.Data, 4), Be.F32(p.Data, 8))
            : null;

    /// <summary>A property in the entity's editor properties.</summary>
    private static Property? Editor(ScriptObject o, uint id) =>
        o.Root.Find(0x255A4580)?.Find(id);

    /// <summary>
    /// Writes one big-endian float at byte 4*index of the editor transform, which must hold at
    /// least 36 bytes (nine floats). Elsewhere, indices 0 to 2 are used as position, 5 as a heading
    /// in degrees and 6 to 8 as scale. A missing or short property is skipped silently.
    /// </summary>
    private static void SetXf(ScriptObject o, int index, float v)
    {
        if (Editor(o, 0x5846524D) is { Data.Length: >= 36 } p)
            BinaryPrimitives.WriteSingleBigEndian(p.Data.AsSpan(4 * index), v);
    }

    /// <summary>
    /// Sets the first byte of an editor flag to 1 or 0. Switching it on also moves the object to
    /// layer 0, the only layer RoomActors accepts.
    /// </summary>
    private static void Enable(ScriptObject o, bool on)
    {
        if (Editor(o, 0x41435456) is { Data.Length: >= 1 } p)
            p.Data[0] = (byte)(on ? 1 : 0);
        if (on)
            o.Layer = 0;
    }

    /// <summary>Put the room's moving pieces at rest and remove the dropped objects.</summary>
    public static void Freeze(List<ScriptObject> scripts, List<string> notes)
    {
        // Collects what was applied, for the summary note at the end.
        var done = new List<string>();
        // A missing id is recorded as a note rather than thrown, so the freeze still goes ahead in
        // a room whose objects differ.
        void At(uint id, string what, Action<ScriptObject> f)
        {
            if (Obj(scripts, id) is { } o)
            {
                f(o);
                done.Add(what);
            }
            else
                notes.Add($"Main Gyro Chamber: {what} ({id:x8}) not in the room");
        }

        // Only the outer ring's position is rewritten; the rest of its transform stays as it is.
        At(OuterRing, "outer ring at rest", o =>
        {
            SetXf(o, 0, 68.46f);
            SetXf(o, 1, 277.299f);
            SetXf(o, 2, -12.234f);
        });

        // Only Z changes, to each elevator's resting height, so the platform stays in its shaft's
        // X/Y.
        foreach (var (id, what, z, _, _) in Elevators)
            At(id, what + " down", o => SetXf(o, 2, z));

        // The gate is both moved and switched on, and Enable also sets its layer to 0.
        At(EchoGate, "Echo Gate down", o =>
        {
            SetXf(o, 0, 73.2f);
            SetXf(o, 1, 298.9f);
            SetXf(o, 2, -42.8f);
            Enable(o, true);
        });

        // Index 3 is the only slot of the spinner door's transform that is changed.
        At(SpinnerDoor, "spinner door open", o => SetXf(o, 3, 135f));

        // Removes each listed id and also every object of type "BALW", whatever its id; the
        // returned count goes into the note.
        int dropped = scripts.RemoveAll(o => Array.IndexOf(Dropped, o.Id) >= 0 || o.Type == "BALW");
        notes.Add($"Main Gyro Chamber: frozen ({string.Join(", ", done)}); " +
                  $"{dropped} objects dropped (sphere, L2 pickup, cannon pieces, Echo Locks, spider walls, hint, glass)");
    }

    /// <summary>The sealing collision, after <see cref="Freeze"/> has enabled the doors.</summary>
    public static void Seals(Pak pak, List<ScriptObject> scripts, Func<float, float, float, Vector3> map,
        IReadOnlyList<float[]> plugs, Action<Vector3, Vector3, Vector3, Surface> solid, List<string> notes)
    {
        // Running total across every Tri call; the later room-actor note reports the difference
        // from a snapshot taken after the seals.
        int count = 0;
        // Skips degenerate triangles, then orders the corners so the normal points away from the
        // inside point. Example: a=(0,0,0), b=(1,0,0), c=(0,1,0) gives n=(0,0,1); with
        // inside=(0,0,1) the centroid minus inside is (1/3,1/3,−1), the dot is −1, so b and c swap
        // and the normal becomes (0,0,−1), facing away.
        void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 inside, Surface s)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.LengthSquared < 1e-10f)
                return;
            if (Vector3.Dot(n, (a + b + c) / 3f - inside) < 0)
                (b, c) = (c, b);
            solid(a, b, c, s);
            count++;
        }

        // Applies the caller's coordinate mapping to a whole vector.
        Vector3 M(Vector3 l) => map(l.X, l.Y, l.Z);
        // Builds 12 triangles for an oriented box. Corner k takes hi on X when bit 0 is set, on Y
        // for bit 1 and on Z for bit 2, so k=6 is (lo.X, hi.Y, hi.Z). Corners and the centre go
        // through the entity transform and then map, and the mapped centre is the inside point Tri
        // orients against.
        void Box(float[] xf, Vector3 lo, Vector3 hi, Surface s)
        {
            Vector3 C(int k) =>
                M(ArenaHdWriter.Place(xf, new Vector3(
                    (k & 1) != 0 ? hi.X : lo.X,
                    (k & 2) != 0 ? hi.Y : lo.Y,
                    (k & 4) != 0 ? hi.Z : lo.Z)));
            Vector3 inside = M(ArenaHdWriter.Place(xf, (lo + hi) / 2f));
            // Each quad lists one face's corners in turn: X=lo, X=hi, Y=lo, Y=hi, Z=lo, Z=hi. Each
            // is split along the diagonal from its first corner.
            foreach (var q in new[] { new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 }, new[] { 0, 4, 5, 1 },
                new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 } })
            {
                Tri(C(q[0]), C(q[1]), C(q[2]), inside, s);
                Tri(C(q[0]), C(q[2]), C(q[3]), inside, s);
            }
        }
        // False when the object is absent, has no 12-byte Box, or its extents multiply to zero or
        // less. The box is centred on Offset, or on the origin when there is none, and spans half
        // the full extents each way.
        bool OwnBox(uint id, Surface s)
        {
            if (Obj(scripts, id) is not { } o
                || Vec(o, BoxId) is not { } b || b.X * b.Y * b.Z <= 0)
                return false;
            Vector3 at = Vec(o, OffsetId) ?? Vector3.Zero;
            Box(o.Transform, at - b / 2, at + b / 2, s);
            return true;
        }

        //The entity's own box, in its collision surface.
        foreach (uint id in Doors.Concat(MissileLocks))
            if (!OwnBox(id, Surface.Metal))
                notes.Add($"Main Gyro Chamber: {id:x8} has no collision box; left open");

        //The tunnel crates.
        if (plugs.Count > 0)
        {
            // Crate bounds are read once and reused for every plug transform. Each crate collides
            // as its model's bounding box scaled by that transform.
            var (p, h) = Bounds(Cmdl.Load(pak.Get, CrateModel));
            foreach (float[] xf in plugs)
                Box(xf, p, h, Surface.Metal);
        }
        // Counts here cover only doors, locks and crates, because the room actors are added after
        // this note.
        notes.Add($"Main Gyro Chamber: {count} sealing collision triangles ({Doors.Length} doors, " +
                  $"{MissileLocks.Length} Missile Locks, {plugs.Count} tunnel crates)");

        //The room actors' own collision models.
        int before = count;
        // Names of the actors that contributed collision, for the second note.
        var coll = new List<string>();
        foreach (var o in RoomActors(scripts))
        {
            // Skips actors whose collision property is missing, shorter than 4 bytes or all ones.
            if (o.Root.Find(DclnId) is not { } f || f.Data is not { Length: >= 4 } || f.U32 == uint.MaxValue)
                continue;
            //An actor counts only with its Solid flag present and on.
            if (o.Type == "ACTR" && (o.Root.Find(SolidId) is not { Data.Length: >= 1 } su || su.Data[0] == 0))
                continue;
            // Null from MeshTris means the asset is absent or unreadable; the actor is then left
            // without collision and noted.
            if (MeshTris(pak, o, f.U32, map) is not { } ts)
            {
                notes.Add($"Main Gyro Chamber: {o.Name} {o.Id:x8} collision {f.U32:x8} not read; not solid");
                continue;
            }
            // Each triangle arrives with the mesh's mean point as its inside point, so Tri orients
            // it outward from the body's middle.
            foreach (var (a, b, c, inside) in ts)
                Tri(a, b, c, inside, Surface.Metal);
            coll.Add($"{o.Name} {o.Id:x8}");
        }
        // count − before is just the triangles added by room actors.
        notes.Add($"Main Gyro Chamber: {count - before} room actor collision triangles ({string.Join(", ", coll)})");
    }

    /// <summary>A model's collision mesh through an entity's transform, scale included.</summary>
    private static List<(Vector3, Vector3, Vector3, Vector3)>? MeshTris(Pak pak, ScriptObject o, uint mesh,
        Func<float, float, float, Vector3> map)
    {
        // Requires the asset in the pak and both a vertex array (flat x, y, z floats) and an index
        // array from ReadDcln; otherwise returns null.
        if (!pak.Contains(mesh) || EchoesTurret.ReadDcln(pak.Get(mesh), false) is not { Item1: { } v, Item2: { } i })
            return null;
        // The entity's own transform, used as is unless the size check below swaps in an unscaled
        // copy.
        float[] xf = o.Transform;
        //A scaled entity whose collision mesh already has its model's scaled size is placed unscaled.
        if (Math.Abs(xf[6] - 1) > 0.01f || Math.Abs(xf[7] - 1) > 0.01f || Math.Abs(xf[8] - 1) > 0.01f)
            if (o.Root.Find(ModelId) is { Data.Length: >= 4 } mdl && pak.Contains(mdl.U32)
                && Bounds(Cmdl.Load(pak.Get, mdl.U32)) is var (bmin, bmax))
            {
                Vector3 vmin = new(float.MaxValue), vmax = new(float.MinValue);
                for (int k = 0; k + 2 < v.Length; k += 3)
                {
                    vmin = Vector3.ComponentMin(vmin, new Vector3(v[k], v[k + 1], v[k + 2]));
                    vmax = Vector3.ComponentMax(vmax, new Vector3(v[k], v[k + 1], v[k + 2]));
                }
                Vector3 size = new(xf[6], xf[7], xf[8]);
                // Compares the mesh's size with the model's size scaled and unscaled. Example:
                // model 2 wide, scale 3, mesh 6 wide gives |6−6|=0 < |6−2|=4, so scale is dropped;
                // a mesh 2 wide gives 4 against 0 and the scale is kept.
                if ((vmax - vmin - (bmax - bmin) * size).Length < (vmax - vmin - (bmax - bmin)).Length)
                {
                    // Clones before resetting the scale, so the entity's own transform array is
                    // left unchanged.
                    xf = (float[])xf.Clone();
                    xf[6] = xf[7] = xf[8] = 1;
                }
            }
        // Vertex k, placed by the chosen transform and then mapped.
        Vector3 P(int k) { var u = ArenaHdWriter.Place(xf, new(v[3 * k], v[3 * k + 1], v[3 * k + 2])); return map(u.X, u.Y, u.Z); }
        // The mean of all mapped vertices, with each entry in the vertex array counted once.
        Vector3 c = Vector3.Zero;
        for (int k = 0; k < v.Length / 3; k++)
            c += P(k);
        // Math.Max guards against dividing by zero when the mesh has no vertices.
        c /= Math.Max(1, v.Length / 3);
        var sides = new List<(Vector3, Vector3, Vector3, Vector3)>();
        //Every triangle gets the whole body's middle as its inside point.
        for (int k = 0; k + 2 < i.Length; k += 3)
            sides.Add((P(i[k]), P(i[k + 1]), P(i[k + 2]), c));
        return sides;
    }

    /// <summary>
    /// Compared with each triangle's centroid in WindowHole, in the same axes as the Collision
    /// vertices it is given.
    /// </summary>
    private static readonly Vector3 WindowLo = new(54.5f, 303.3f, -11.2f), WindowHi = new(82.5f, 307.6f, -1.2f);

    /// <summary>Every active room actor on layer 0, Missile Locks excepted.</summary>
    private static IEnumerable<ScriptObject> RoomActors(List<ScriptObject> scripts) =>
        scripts.Where(o => o is { Active: true, Layer: 0 }
            && o.Type is "ACTR" or "PLAT" && Array.IndexOf(MissileLocks, o.Id) < 0);

    /// <summary>A model's position bounds.</summary>
    private static (Vector3 min, Vector3 max) Bounds(Cmdl g)
    {
        // With no positions the result stays (MaxValue, MinValue), an inverted box that callers do
        // not check for. A trailing incomplete triple is ignored.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        for (int k = 0; k + 2 < g.Positions.Length; k += 3)
        {
            var p = new Vector3(g.Positions[k], g.Positions[k + 1], g.Positions[k + 2]);
            min = Vector3.ComponentMin(min, p);
            max = Vector3.ComponentMax(max, p);
        }
        return (min, max);
    }

    // ---- art: doors, Missile Locks, crates and room actors --------------------------

    /// <summary>Places the doors, their locks and shields, the Missile Locks, the crates and the room actors' models.</summary>
    public static void Looks(Pak pak, List<ScriptObject> scripts, IReadOnlyList<float[]> plugs,
        Func<float, float, float, Vector3> map, ArenaRaycaster ray, IReadOnlyList<Light> lights,
        EchoesArena.Info info, List<ArenaHdWriter.Placed> placed)
    {
        // Names drawn in the current phase; it is cleared between the sealing note and the
        // room-actor note.
        var drawn = new List<string>();

        // Each distinct name is drawn once, and later calls with a name already in info.Statics do
        // nothing. The pass is 6 plus the breakable count plus the statics already present.
        // Example: 3 breakables and 2 statics give pass 11. The placement copy carries that pass,
        // so it matches its lighting entry.
        void Draw(string name, ArenaHdWriter.Placed pl, Vector3 middle)
        {
            info.Statics ??= new List<EchoesArena.StaticSpot>();
            if (info.Statics.Any(st => st.Name == name))
                return;
            int pass = 6 + (info.Breakables?.Count ?? 0) + info.Statics.Count;
            var (ambient, near) = EchoesCrates.Lighting(lights, middle, map, ray, 4);
            info.Statics.Add(new EchoesArena.StaticSpot { Name = name, Pass = pass, Ambient = ambient, Lights = near });
            placed.Add(pl with { Pass = pass });
            drawn.Add(name);
        }
        // Draws a model unanimated at the entity transform. Its middle is the model's bounds
        // centre placed by that transform, which is the point lighting is sampled around. A model
        // missing from the pak is skipped.
        void Stand(ScriptObject o, uint model, string name)
        {
            if (!pak.Contains(model))
                return;
            var (lo, hi) = Bounds(Cmdl.Load(pak.Get, model));
            Draw(name, new ArenaHdWriter.Placed(model, o.Transform, 0), ArenaHdWriter.Place(o.Transform, (lo + hi) / 2f));
        }
        // Draws a skinned model posed at frame 0 of the chosen clip. It returns without drawing if
        // the animation set, character, clip, animation, skeleton or model is missing.
        void Driven(ScriptObject o, uint ancsId, int character, Func<Ancs.AnimSet, Ancs.MetaAnim?> clip, string name)
        {
            if (!pak.Contains(ancsId))
                return;
            var ancs = Ancs.Parse(pak.Get(ancsId));
            if (character >= ancs.Characters.Count || ancs.Set is not { } set || clip(set) is not { } meta)
                return;
            var ch = ancs.Characters[character];
            // A "Play" node or a node without children gives its own animation. Otherwise the
            // first primitive under it is used, and uint.MaxValue when there is none, which the
            // following Contains check then has to reject.
            uint anim = meta.Kind == "Play" || meta.Children.Count == 0
                ? meta.AnimId : Ancs.Prims(meta).FirstOrDefault()?.AnimId ?? uint.MaxValue;
            if (!pak.Contains(anim) || !pak.Contains(ch.Cinf) || !pak.Contains(ch.Cmdl))
                return;
            //The pose is the clip's frame 0.
            var cinf = Cinf.Load(pak.Get(ch.Cinf));
            var mla = Import.Retro.Anim.Load(pak.Get(anim), true);
            var byBone = new Dictionary<uint, Matrix4>();
            // Each posed bone gives a rotation r and translation t. The matrix moves a vertex from
            // the bone's bind position to the origin, rotates it, then translates it. OpenTK
            // multiplies row vectors, so the factors apply left to right.
            foreach (var (id, (r, t)) in EchoesTurret.Pose(cinf, mla, 0))
            {
                var b = cinf.Bones[id];
                byBone[id] = Matrix4.CreateTranslation((float)-b.X, (float)-b.Y, (float)-b.Z)
                    * Matrix4.CreateFromQuaternion(new Quaternion(
                        (float)r[0], (float)r[1], (float)r[2], (float)r[3]))
                    * Matrix4.CreateTranslation((float)t[0], (float)t[1], (float)t[2]);
            }
            // Only used for the lighting middle.
            var (lo, hi) = Bounds(Cmdl.Load(pak.Get, ch.Cmdl));
            Draw(name, new ArenaHdWriter.Placed(ch.Cmdl, o.Transform, 0) { Skin = ch.Cskr, Pose = byBone },
                ArenaHdWriter.Place(o.Transform, (lo + hi) / 2f));
        }
        // Animation parameters hold the animation set id at byte 0, the character index at 4 and
        // the clip index at 8. A clip index past the set's end yields null, so nothing is drawn.
        void DoorAnim(ScriptObject o)
        {
            if (o.Root.Find(AnimParamsId) is not { Data.Length: >= 12 } ap)
                return;
            int clip = (int)Be.U32(ap.Data, 8);
            Driven(o, Be.U32(ap.Data, 0), (int)Be.U32(ap.Data, 4),
                s => clip >= s.Anims.Count ? null : s.Anims[clip].Item2, $"{o.Name} door {o.Id:x8}");
        }

        //Each door, its closed lock and its shield.
        foreach (uint id in Doors)
            if (Obj(scripts, id) is { } o)
            {
                // The three parts have names that differ by prefix, so Draw keeps all three per
                // door.
                DoorAnim(o);
                // Selects the clip by name. If it is absent, FirstOrDefault gives a default tuple
                // with a null clip and Driven draws nothing.
                Driven(o, LockAncs, 0, set => set.Anims.FirstOrDefault(a => a.Item1 == LockClip).Item2,
                    $"Door Lock {o.Id:x8}");
                Stand(o, ShieldModel, $"Door Shield {o.Id:x8}");
            }

        //Each Missile Lock stands at rest.
        foreach (uint id in MissileLocks)
            if (Obj(scripts, id) is { } o && o.Root.Find(ModelId) is { Data.Length: >= 4 } md && md.U32 != uint.MaxValue)
                Stand(o, md.U32, $"{o.Name} {o.Id:x8}");

        // A plug list from TunnelPlugs is only non-empty when the pak holds CrateModel, so loading
        // it here then succeeds.
        if (plugs.Count > 0)
        {
            //The crates, one per plug.
            var (mn, mx) = Bounds(Cmdl.Load(pak.Get, CrateModel));
            for (int n = 0; n < plugs.Count; n++)
                Draw($"Tunnel Crate {n + 1}", new ArenaHdWriter.Placed(CrateModel, plugs[n], 0),
                    ArenaHdWriter.Place(plugs[n], (mn + mx) / 2));
        }
        // Clearing drawn afterwards makes the next note count only room actors. Draw's
        // de-duplication by name still spans both phases.
        info.Notes.Add($"Main Gyro Chamber: {drawn.Count} sealing models drawn: {string.Join(", ", drawn)}");
        drawn.Clear();

        //The room's own bodies, display lights excepted: animated where they carry
        //animation parameters, otherwise their plain model.
        foreach (var o in RoomActors(scripts))
        {
            // Case-insensitive substring match, so any name containing "glow" or "HOLO" is
            // skipped.
            if (LightFx.Any(n => o.Name.Contains(n, StringComparison.OrdinalIgnoreCase)))
                continue;
            string name = $"{o.Name} {o.Id:x8}";
            // When the animation set is valid and present, only the animated path is tried. Even
            // if Driven draws nothing, the plain model is not used for that actor.
            if (o.Root.Find(AnimParamsId) is { } ap && ap.Data is { Length: >= 12 })
            {
                uint id = Be.U32(ap.Data, 0);
                if (id != uint.MaxValue && pak.Contains(id))
                {
                    int clip = (int)Be.U32(ap.Data, 8);
                    Driven(o, id, (int)Be.U32(ap.Data, 4), set => clip >= set.Anims.Count
                        ? null : set.Anims[clip].Item2, name);
                    continue;
                }
            }
            // Actors with no usable animation fall back to their Model property, unless it is all
            // ones.
            if (o.Root.Find(ModelId) is { Data.Length: >= 4 } md && md.U32 != uint.MaxValue)
                Stand(o, md.U32, name);
        }
        info.Notes.Add($"Main Gyro Chamber: {drawn.Count} room actor models drawn: {string.Join(", ", drawn)}");
    }

    /// <summary>
    /// Where stand-in enemies spawn, at floor level: the room's spawn points, the ground
    /// in front of each door, and rings around the room's middle, each facing inward.
    /// Each needs a floor, 1.8 of headroom, and 2 gu from every other spawn; at most 8.
    /// </summary>
    public static List<(Vector3, Vector3)> StandInSpawns(List<ScriptObject> scripts,
        Func<float, float, float, Vector3> map, ArenaRaycaster ray)
    {
        // Candidates are accepted first come, first served: spawn points, then doors at 4, then
        // doors at 9, then the rings, until 8 are taken.
        var res = new List<(Vector3, Vector3)>();
        void Try(Vector3 x, Vector3 facing)
        {
            // Rejects when 8 are already chosen, when no floor is found searching down 6 from 0.3
            // above the point, when the floor is under 2 units from a chosen one (squared distance
            // below 4), or when anything lies between 0.1 and 1.9 above it.
            if (res.Count >= 8 || ray.FloorBelow(x + Vector3.UnitY * 0.3f, 6f, 0.7f) is not { } f
                || res.Any(q => (q.Item1 - f).LengthSquared < 4f)
                || ray.Cast(f + Vector3.UnitY * 0.1f, f + Vector3.UnitY * 1.9f) is not null)
                return;
            res.Add((f, facing));
        }
        // Only active objects of type SPWN count.
        foreach (var o in scripts.Where(o => o.Type == "SPWN" && o.Active))
        {
            float[] xf = o.Transform;
            // Transform index 5 is read as a heading in degrees.
            float a = MathHelper.DegreesToRadians(xf[5]);
            Vector3 wp = map(xf[0], xf[1], xf[2]);
            // The direction (−sin a, cos a, 0) in room axes goes through map and is normalized.
            // Example: a=0 gives room +Y.
            Vector3 toPlayer = map(-MathF.Sin(a), MathF.Cos(a), 0);
            Try(wp, toPlayer.Normalized());
        }
        // The outer loop is the distance, so every door's near spot is tried before any far one.
        foreach (float walk in new[] { 4f, 9f })
            foreach (uint id in Doors)
                if (Obj(scripts, id) is { } o)
                {
                    // A point walk units along the door's local −X and 1 up its local Z. The
                    // second point, one unit further, sets the direction.
                    var ff = ArenaHdWriter.Place(o.Transform, new Vector3(-walk, 0, 1));
                    var p0 = ArenaHdWriter.Place(o.Transform, new Vector3(-walk - 1, 0, 1));
                    var fr = map(ff.X, ff.Y, ff.Z);
                    // Faces from the near spot toward the further one, flattened to horizontal; +Z
                    // is used if that leaves zero.
                    var dr = map(p0.X, p0.Y, p0.Z) - fr;
                    dr.Y = 0;
                    Try(fr, dr.LengthSquared > 0 ? dr.Normalized() : Vector3.UnitZ);
                }
        // The room's middle in output space, which every ring spot faces.
        var c = map(68.5f, 277.3f, -11.2f);
        foreach (float high in new[] { 14f, 20f, 26f })
            for (int n = 0; n < 8; n++)
            {
                // Eight angles 45° apart, on radii 14, 20 and 26 in room units, placed one unit
                // above the middle's height. Example: n=2 gives (68.5, 277.3 + radius).
                float an = n * MathF.PI / 4;
                var at = map(68.5f + high * MathF.Cos(an), 277.3f + high * MathF.Sin(an), -10.2f);
                Vector3 dr = c - at;
                dr.Y = 0;
                Try(at, dr.LengthSquared > 0 ? dr.Normalized() : Vector3.UnitZ);
            }
        return res;
    }

    /// <summary>
    /// A pad for each frozen elevator: its platform's floor, and the nearest floor around
    /// its top stop that is level with it, clear for the body, in straight sight of the
    /// stop and with room around it.
    /// </summary>
    public static System.Collections.Generic.List<ArenaCannons.Cannon> ElevatorPads(
        System.Collections.Generic.List<ScriptObject> scripts, ArenaRaycaster ray,
        System.Func<float, float, float, Vector3> map, System.Collections.Generic.List<string> notes)
    {
        // Flattens a vector into the three-float arrays the cannon record stores.
        float[] F(Vector3 v) => [v.X, v.Y, v.Z];
        var cannons = new System.Collections.Generic.List<ArenaCannons.Cannon>();
        foreach (var el in Elevators)
        {
            // Elevators missing from the room get no pad and no note.
            if (Obj(scripts, el.Id) is null)
                continue;
            // Searches down up to 4 from 2 above the resting height at the shaft, which finds the
            // top of the frozen platform.
            var shaft = map(el.At.X, el.At.Y, el.Z + 2);
            if (ray.FloorBelow(shaft, 4, 0.7f) is not { } pad)
            {
                notes.Add($"Main Gyro Chamber: {el.What}: no floor on the frozen platform; no pad");
                continue;
            }
            var top = map(el.At.X, el.At.Y, el.Top);
            // Mapping both ends and taking the difference keeps only the mapping's scale and axes.
            // rr is the platform's half-length in output units.
            var half = map(ElevatorHalf, 0, 0) - map(0, 0, 0);
            float rr = half.Length;
            Vector3? stand = null;
            // Rings run from rr+1.5 to rr+16 in steps of 1, with 16 directions 22.5° apart. The
            // first ring that yields a spot ends the search, so a nearer cramped floor beats a
            // farther roomy one.
            for (float dist = rr + 1.5f; dist <= rr + 16 && stand is null; dist += 1)
            {
                Vector3? rimmed = null;
                for (int n = 0; n < 16; n++)
                {
                    float an = n * MathF.PI / 8;
                    var at = top + new Vector3(MathF.Cos(an), 0, MathF.Sin(an)) * dist;
                    // A candidate needs a floor within 1.6 below a point 1 above it, floor height
                    // within 0.6 of the top stop, clear headroom from 0.1 to 1.9, and a clear line
                    // from 1 above the stop to 1 above the floor.
                    if (ray.FloorBelow(at + Vector3.UnitY, 1.6f, 0.7f) is not { } fl
                        || MathF.Abs(fl.Y - top.Y) > 0.6f
                        || ray.Cast(fl + Vector3.UnitY * 0.1f, fl + Vector3.UnitY * 1.9f) is not null
                        || ray.Cast(top + Vector3.UnitY, fl + Vector3.UnitY) is not null)    //straight line
                        continue;
                    // A spot with Room of at least 2 is taken at once. Otherwise the first passing
                    // spot on this ring is kept in rimmed and used if no roomier one appears
                    // there.
                    if (ArenaCannons.Room(ray, fl) >= 2)
                    {
                        stand = fl;
                        break;
                    }
                    rimmed ??= fl;
                }
                stand ??= rimmed;
            }
            if (stand is null)
            {
                notes.Add($"Main Gyro Chamber: {el.What}: no floor at its top stop; no pad");
                continue;
            }
            var at0 = stand.Value;
            // Slot and Pad are both the platform floor; Marker and Target are both the floor found
            // by the top stop.
            cannons.Add(new ArenaCannons.Cannon { Name = el.What, Rule = "elevator top stop",
                Slot = F(pad), Pad = F(pad), Marker = F(at0), Target = F(at0) });
            notes.Add($"Main Gyro Chamber: {el.What} pad at ({pad.X:0.0}, {pad.Y:0.0}, {pad.Z:0.0}) to "
                + $"({at0.X:0.0}, {at0.Y:0.0}, {at0.Z:0.0})");
        }
        return cannons;
    }

    /// <summary>Whether a collision triangle's middle lies inside the window's box; those are dropped and counted per surface.</summary>
    public static bool WindowHole(Collision col, int t, Surface surface, System.Collections.Generic.List<string> notes)
    {
        // Centroid of triangle t: three indices from Triangles, each selecting an x, y, z triple
        // in Vertices.
        var c = Vector3.Zero;
        for (int k = 0; k < 3; k++)
        {
            int j = col.Triangles[3 * t + k];
            c += new Vector3(col.Vertices[3 * j], col.Vertices[3 * j + 1], col.Vertices[3 * j + 2]) / 3;
        }
        // Outside the box on any axis keeps the triangle.
        if (c.X < WindowLo.X || c.Y < WindowLo.Y || c.Z < WindowLo.Z
            || c.X > WindowHi.X || c.Y > WindowHi.Y || c.Z > WindowHi.Z)
            return false;
        // The running count for each surface lives in the note text itself. Example: "…Metal
        // triangles dropped: 4" is parsed and rewritten as 5. No other note may start with the
        // same key.
        string key = $"Main Gyro Chamber: window hole, {surface} triangles dropped: ";
        int at = notes.FindIndex(n => n.StartsWith(key));
        if (at < 0)
            notes.Add(key + "1");
        else
            notes[at] = key + (int.Parse(notes[at][key.Length..]) + 1);
        return true;
    }

    // ---- the tunnel plugs ---------------------------------------------------------

    /// <summary>
    /// Transforms for crate stacks that close the room's tunnels. The level is sampled on a
    /// 0.3-gu grid for floors with a low ceiling; connected pieces of at least 60 such cells
    /// are tunnels, their open edges are mouths, and each group of neighbouring mouths that
    /// face alike gets a row of crates across it.
    /// </summary>
    public static List<float[]> TunnelPlugs(Pak pak, ArenaRaycaster ray, Func<float, float, float, Vector3> map,
        List<string> notes)
    {
        // Returned empty when the crate model is absent, and Seals and Looks then add no crates.
        var plugs = new List<float[]>();
        if (!pak.Contains(CrateModel))
        {
            notes.Add($"Main Gyro Chamber: crate model {CrateModel:x8} not in the pak; tunnels left open");
            return plugs;
        }
        // Scale taken as the X of map(1,0,0); dividing by it turns output sizes back into room
        // units. The conversion further down treats map as (x, y, z) → scale·(x, z, −y).
        float scale = map(1, 0, 0).X;

        //Every floor in every grid column with a ceiling between 0.6 and 1.5 above it.
        var cells = new Dictionary<(int, int), List<(float Floor, float Ceiling)>>();
        // Grid columns are 0.3 apart in output X and Z, covering the raycaster's bounds. Example:
        // Min.X = −10 gives x0 = floor(−33.3) = −34.
        int x0 = (int)MathF.Floor(ray.Min.X / 0.3f), x1 = (int)MathF.Ceiling(ray.Max.X / 0.3f);
        int z0 = (int)MathF.Floor(ray.Min.Z / 0.3f), z1 = (int)MathF.Ceiling(ray.Max.Z / 0.3f);
        // Rays start 1 above and end 1 below the level's bounds.
        float top = ray.Max.Y + 1, bottom = ray.Min.Y - 1;
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
            {
                float y = top;
                // Peels up to 64 surfaces per column. Each downward hit's height comes from the
                // hit fraction, and the next cast starts 0.05 below it so it passes through that
                // surface.
                for (int hit = 0; hit < 64 && y > bottom; hit++)
                {
                    var from = new Vector3(x * 0.3f, y, z * 0.3f);
                    if (ray.Cast(from, new Vector3(from.X, bottom, from.Z)) is not { } down)
                        break;
                    float floor = y + (bottom - y) * down.Item1;
                    y = floor - 0.05f;
                    // Only surfaces facing up (normal Y of at least 0.7) count as floors.
                    if (down.Item2.Y < 0.7f)
                        continue;
                    var on = new Vector3(from.X, floor, from.Z);
                    // Requires a downward-facing hit within 1.45 of a point 0.05 above the floor.
                    // Example: fraction 0.5 gives room 0.05 + 0.725 = 0.775, kept since it is at
                    // least 0.6.
                    if (ray.Cast(on + Vector3.UnitY * 0.05f, on + Vector3.UnitY * 1.5f) is not { } up
                        || up.Item2.Y > -0.7f)
                        continue;
                    float room = 0.05f + 1.45f * up.Item1;
                    if (room < 0.6f)
                        continue;
                    if (!cells.TryGetValue((x, z), out var spans))
                        cells[(x, z)] = spans = new List<(float Floor, float Ceiling)>();
                    spans.Add((floor, floor + room));
                }
            }

        // Flattens every column's spans into one list; index maps (column, span number) to a
        // position in it.
        var all = new List<(int X, int Z, float Floor, float Ceiling)>();
        var index = new Dictionary<(int, int, int), int>();
        foreach (var ((cx, cz), list) in cells)
            for (int n = 0; n < list.Count; n++)
            {
                index[(cx, cz, n)] = all.Count;
                all.Add((cx, cz, list[n].Floor, list[n].Ceiling));
            }

        // Floors within 0.4 of each other count as the same level.
        static bool Same(float a, float b) => MathF.Abs(a - b) < 0.4f;
        // Returns the first span in the neighbouring column on the same level, or −1.
        int Find(int x, int z, float floor)
        {
            if (!cells.TryGetValue((x, z), out var spans))
                return -1;
            int n = spans.FindIndex(s => Same(s.Floor, floor));
            return n < 0 ? -1 : index[(x, z, n)];
        }

        //Connected pieces.
        int[] piece = Enumerable.Repeat(-1, all.Count).ToArray();
        // Cell count of each connected piece, indexed by piece id.
        var sizes = new List<int>();
        (int X, int Z)[] sides = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        // Depth-first fill over the four grid neighbours on the same level. Cells are marked when
        // pushed, so each is counted once.
        for (int n = 0; n < all.Count; n++)
        {
            if (piece[n] >= 0)
                continue;
            int id = sizes.Count, size = 0;
            var stack = new Stack<int>();
            stack.Push(n);
            piece[n] = id;
            while (stack.Count > 0)
            {
                int k = stack.Pop();
                size++;
                foreach (var (dx, dz) in sides)
                {
                    int next = Find(all[k].X + dx, all[k].Z + dz, all[k].Floor);
                    if (next >= 0 && piece[next] < 0)
                    {
                        piece[next] = id;
                        stack.Push(next);
                    }
                }
            }
            sizes.Add(size);
        }

        //Tunnel cells with an open side that has no neighbour.
        var mouths = new List<(int Cell, Vector2 Out)>();
        // Only pieces of 60 or more cells (5.4 square units) are tunnels.
        for (int n = 0; n < all.Count; n++)
        {
            if (sizes[piece[n]] < 60)
                continue;
            // Tested 0.4 above the floor. A side is a mouth only if it has no same-level neighbour
            // and a 0.9 cast that way is clear, so a wall does not count as an opening.
            var at = new Vector3(all[n].X * 0.3f, all[n].Floor + 0.4f, all[n].Z * 0.3f);
            foreach (var (dx, dz) in sides)
                if (Find(all[n].X + dx, all[n].Z + dz, all[n].Floor) < 0
                    && ray.Cast(at, at + new Vector3(dx, 0, dz) * 0.9f) is null)
                    mouths.Add((n, new Vector2(dx, dz)));
        }

        //Mouth groups: near each other, on the same floor, not facing apart.
        int[] group = Enumerable.Repeat(-1, mouths.Count).ToArray();
        // Each group holds indices into mouths.
        var groups = new List<List<int>>();
        // Grows a group breadth-first while iterating it. A mouth joins when it is within 2 cells
        // on both axes of any member, on the same level, and not facing the opposite way (dot ≥
        // 0). Chaining lets a group reach further than 2 cells.
        for (int n = 0; n < mouths.Count; n++)
        {
            if (group[n] >= 0)
                continue;
            var members = new List<int> { n };
            group[n] = groups.Count;
            for (int k = 0; k < members.Count; k++)
            {
                var a = all[mouths[members[k]].Cell];
                for (int m = 0; m < mouths.Count; m++)
                {
                    var b = all[mouths[m].Cell];
                    if (group[m] < 0 && Math.Abs(a.X - b.X) <= 2 && Math.Abs(a.Z - b.Z) <= 2 && Same(a.Floor, b.Floor)
                        && Vector2.Dot(mouths[members[k]].Out, mouths[m].Out) >= 0)
                    {
                        group[m] = groups.Count;
                        members.Add(m);
                    }
                }
            }
            groups.Add(members);
        }

        //A row of crates across each group's mouth.
        var (lo, hi) = Bounds(Cmdl.Load(pak.Get, CrateModel));
        // Crate model size and centre, for scaling and centring each crate.
        Vector3 size3 = hi - lo, mid = (lo + hi) / 2f;
        var made = new List<string>();
        foreach (var members in groups)
        {
            // A single mouth cell gets no crates.
            if (members.Count < 2)
                continue;
            // d is the group's mean outward direction and across is perpendicular to it.
            Vector2 d = members.Aggregate(Vector2.Zero, (v, m) => v + mouths[m].Out).Normalized();
            var across = new Vector2(-d.Y, d.X);
            var spots = members.Select(m => new Vector2(all[mouths[m].Cell].X, all[mouths[m].Cell].Z) * 0.3f).ToList();
            float near = spots.Min(v => Vector2.Dot(v, across));
            float far = spots.Max(v => Vector2.Dot(v, across));
            float front = spots.Max(v => Vector2.Dot(v, d)) + 0.15f;
            // The row spans the cells along across, plus one cell width and 0.5 margin on each
            // side. Example: near 3.0, far 4.2 gives width 2.5, start 2.35, count ceil(2.5/1.6) =
            // 2 and each 1.25.
            float width = far - near + 0.3f + 1f;
            float start = near - 0.15f - 0.5f;
            // Floor and ceiling are pushed 0.05 outward so crates overlap the surfaces around
            // them.
            float floor = members.Min(m => all[mouths[m].Cell].Floor) - 0.05f;
            float ceiling = members.Max(m => all[mouths[m].Cell].Ceiling) + 0.05f;
            int count = Math.Max(1, (int)MathF.Ceiling(width / 1.6f));
            float each = width / count;
            // Negating Y converts the output-space direction to room axes before taking the
            // heading in degrees.
            var facing = new Vector2(across.X, -across.Y);
            float heading = MathHelper.RadiansToDegrees(MathF.Atan2(facing.Y, facing.X));
            // Each crate is one share wide, 1 deep and floor-to-ceiling tall, converted to room
            // units.
            Vector3 extent = new Vector3(each, 1, ceiling - floor) / scale;
            for (int k = 0; k < count; k++)
            {
                // Centre of crate k along the row, set 0.5 back from the front line so its 1-deep
                // body ends flush with the mouth.
                Vector2 at = across * (start + each * (k + 0.5f)) + d * (front - 0.5f);
                // Nine-slot transform: position at 0 to 2 (filled below), heading at 5, and scale
                // at 6 to 8 so the model fills the extent.
                float[] xf = [0, 0, 0, 0, 0, heading, extent.X / size3.X, extent.Y / size3.Y, extent.Z / size3.Z];
                // The target centre, converted from output space back to room axes.
                var to = new Vector3(at.X / scale, -at.Y / scale, (floor + ceiling) / 2 / scale);
                // Places the model's centre with zero translation, then sets the translation to
                // the remaining difference so the centre lands on the target.
                var from = ArenaHdWriter.Place(xf, mid);
                xf[0] = to.X - from.X;
                xf[1] = to.Y - from.Y;
                xf[2] = to.Z - from.Z;
                plugs.Add(xf);
            }
            // The row's middle, reported only in the note.
            Vector2 middle = across * (start + width / 2) + d * (front - 0.5f);
            made.Add($"({middle.X:0.0}, {floor:0.0}, {middle.Y:0.0}) {width:0.0} wide in {count}, {members.Count} cells, facing ({d.X:0.0}, {d.Y:0.0})");
        }
        // Reports the cell total, all piece sizes at or above 60, mouths and each crate row.
        notes.Add($"Main Gyro Chamber: {all.Count} tunnel cells in {sizes.Count} pieces ({sizes.Count(n => n >= 60)} tunnels, "
            + $"{string.Join("/", sizes.Where(n => n >= 60).OrderByDescending(n => n))} cells); {mouths.Count} mouth cells; "
            + $"{plugs.Count} crates: {string.Join("; ", made)}");
        return plugs;
    }
}
