/*
 * Turns one room's scripted objects into collision triangles, drawn model placements and per-room
 * records that are added to a shared EchoesArena.Info and a list of placed models. Seals and the
 * pillar, crate and gate builders read script properties through Obj, Vec and Root.Find, place
 * model-space points with ArenaHdWriter.Place, and convert them through the caller's map function.
 * Triangles are wound so their normal points away from an inside point, using Tri in Seals and
 * Stream or an inline loop in Pillars. New draw passes start at 6 and rise past the highest pass
 * already placed, so the order of calls into Looks, Pillars, Crates and Gate decides the pass
 * numbers. RoomActors leaves out every id that OwnsObject or SealIds claims, so those objects are
 * drawn and made solid only by their own builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OpenTK.Mathematics;

using MphRecomp.Import;
using MphRecomp.Import.Retro;
using static MphRecomp.Import.Retro.Mrea;

namespace MphRecomp.Arenas;

/// <summary>
/// Mining Plaza (M07) set pieces: the sealed doors and blockers as collision, the room's actor
/// models, the two falling pillars, the sand crates, the Luminoth gate and stand-in spawns.
/// </summary>
internal static class MiningPlaza
{
    /// <summary>
    /// Public so other code can match this room by key; nothing in this class reads it.
    /// </summary>
    public const string Key = "M07_MiningPlaza";
    /// <summary>
    /// Script object ids, resolved with Obj; a lookup returns null when the room lacks the id, and
    /// callers then skip the object or add a note.
    /// </summary>
    private const uint North = 0x20064;
    private const uint West = 0x20037;
    private const uint South = 0x2024D;
    private const uint East = 0x20082;
    private const uint Morph = 0x200DE;
    private const uint MissileLock = 0x20021;
    private const uint GateClosed = 0x2021B;
    private const uint LuminothGate = 0x202EA;
    private const uint RockBlocker = 0x201F8;
    /// <summary>
    /// Asset ids in the pak; each is checked with pak.Contains before it is loaded.
    /// </summary>
    private const uint LockAncs = 0x9486A701;
    private const uint ShieldModel = 0x6B78FD92;
    private const string LockClip = "closed_lock";
    /// <summary>
    /// Property ids found under an object's Root. The animation parameters are read as three 32-bit
    /// fields at offsets 0, 4 and 8: set id, character index and clip index.
    /// </summary>
    private const uint AnimParamsId = 0xE25FB08C;
    private const uint BoxId = 0xF344C0B0;
    private const uint OffsetId = 0x2E686C2A;
    private const uint ModelId = 0xC27FFA8F;
    private const uint DclnId = 0x0FC966DC;
    /// <summary>
    /// Fallback DCLN ids, used when an object has no DCLN property, its data is under 4 bytes, or
    /// it holds uint.MaxValue.
    /// </summary>
    private const uint RockDcln = 0x27DB7333;
    private const uint GateDcln = 0xCBF844B1;
    private const uint CrateDcln = 0xD34BFDEB;
    private const uint SolidId = 0x1D8DD846;
    private const uint DebrisCountId = 0x3FA67145;
    private const uint Holo1 = 0x202ED;
    private const uint Holo2 = 0x202E6;
    private const uint Glow1 = 0x202C5;
    private const uint Glow2 = 0x202C6;
    private const uint GateBottomMarker = 0x202C4;
    private const uint CrateGenerator = 0x2017D;
    /// <summary>
    /// Fallbacks for the pillars' bottom and rubble collision, shared by both pillar sets.
    /// </summary>
    private const uint BottomDcln = 0x95F8CEEE;
    private const uint RubbleDcln = 0xB95747D4;
    /// <summary>
    /// Frame rate used to bake crate clips and stored on each CrateSpot; a 0.5 s clip becomes 15
    /// frames.
    /// </summary>
    public const float CrateFps = 30f;

    // the four locked doors
    private static readonly uint[] LockedDoors = { North, West, South, East };
    /// <summary>
    /// Objects sealed by Seals and drawn by Looks; RoomActors skips these ids so they are not
    /// handled twice.
    /// </summary>
    private static readonly uint[] SealIds = { MissileLock, GateClosed, LuminothGate, RockBlocker };

    // the pillars' pieces, drawn by Pillars rather than as room actors
    private static readonly uint[] PillarIds =
    {
        0x20140, 0x20139, 0x20141, 0x2013F, 0x20143, 0x20144, 0x20156, 0x2014C,
        0x20148, 0x20150, 0x20157, 0x20152, 0x20109, 0x2011A, 0x20119, 0x2011B
    };
    /// <summary>
    /// LuminothGate appears here and in SealIds, so RoomActors excludes it either way; Looks skips
    /// it because Gate draws it.
    /// </summary>
    private static readonly uint[] GateIds = { LuminothGate, Holo1, Holo2, Glow1, Glow2 };
    /// <summary>
    /// Crates lays these out in this order, and the first one found is the base that every frame is
    /// baked onto.
    /// </summary>
    private static readonly uint[] CrateIds =
        { 0x2039A, 0x20085, 0x2016A, 0x2039D, 0x2016C, 0x2017F, 0x202EF };
    // object, axis, degrees per period, period in seconds
    private static readonly (uint Id, int Axis, float Degrees, float Period)[] Spinners =
        { (0x2027D, 5, 360f, 4f), (0x2010F, 3, 360f, 10f), (0x20110, 3, -360f, 12f), (0x2010C, 3, 360f, 15f) };

    // column, top, middle, bottom, cover, rubble, fall end, explosion, impact, impact yaw, dust
    private static readonly (uint Column, uint Top, uint Middle, uint Bottom, uint Cover, uint Rubble, Vector3 End,
        Vector3 Death, Vector3 Impact, float Yaw, Vector3 Dust1, Vector3 Dust2)[] PillarSet =
    {
        (0x20140, 0x20139, 0x20141, 0x2013F, 0x20143, 0x20144, new Vector3(-328.309f, -42.301f, -21.116f),
            new Vector3(-331.6f, -39.9f, -19f), new Vector3(-315.707f, -32.868f, -19.781f), -112.232f,
            new Vector3(-311.6f, -36f, -17.9f), new Vector3(-312.7f, -31.9f, -18f)),
        (0x20156, 0x2014C, 0x20148, 0x20150, 0x20157, 0x20152, new Vector3(-352.919f, -97.183f, -21.964f),
            new Vector3(-355.7f, -99.6f, -20.6f), new Vector3(-354.621f, -81.533f, -20.765f), -52.845f,
            new Vector3(-353.9f, -78.4f, -19f), new Vector3(-349.8f, -79.6f, -18.9f)),
    };
    /// <summary>
    /// Indexed by pillar set, parallel to PillarSet; adding a set needs a matching column fallback
    /// here.
    /// </summary>
    private static readonly uint[] ColumnDcln = { 0x4A9C7CA4, 0xCC080E0A };
    /// <summary>
    /// Fallback end of the gate's lowering, used only when GateBottomMarker is absent; in source
    /// coordinates, not yet mapped.
    /// </summary>
    private static readonly Vector3 GateBottom = new Vector3(-336.804f, -14.604f, -40.584f);
    /// <summary>
    /// Dust emitter points in source coordinates; Gate passes them through map.
    /// </summary>
    private static readonly Vector3 DustFront = new Vector3(-329.75f, -15.369f, -30.191f);
    private static readonly Vector3 DustBack = new Vector3(-329.833f, -11.824f, -30.191f);

    /// <summary>
    /// A linear search through three small arrays; RoomActors calls it so these objects are not
    /// drawn or made solid as plain actors.
    /// </summary>
    public static bool OwnsObject(uint id) =>
        Array.IndexOf(PillarIds, id) >= 0 || Array.IndexOf(GateIds, id) >= 0 || Array.IndexOf(CrateIds, id) >= 0;

    /// <summary>
    /// Returns the first object with the id, or null when none matches.
    /// </summary>
    private static ScriptObject Obj(List<ScriptObject> scripts, uint id) =>
        scripts.FirstOrDefault(o => o.Id == id);

    /// <summary>
    /// Three 32-bit floats from the first 12 bytes of a property; null when the property is missing
    /// or shorter than 12 bytes.
    /// </summary>
    private static Vector3? Vec(ScriptObject o, uint prop) =>
        o.Root.Find(prop) is Property p && p.Data is { Length: >= 12 }
            ? new Vector3(Be.F32(p.Data, 0), Be.F32(p.Data, 4), Be.F32(p.Data, 8))
            : null;

    /// <summary>
    /// The locked doors, the Missile Lock, the closed translator gate and the rock blocker as
    /// collision, then the room actors that carry their own collision mesh.
    /// </summary>
    public static void Seals(Pak pak, List<ScriptObject> scripts,
        System.Func<float, float, float, Vector3> map, Action<Vector3, Vector3, Vector3, Surface> solid,
        List<string> notes)
    {
        // Every emitted triangle adds one, so the notes can report how many triangles each phase
        // added.
        int count = 0;

        // Emits one triangle wound outward from inside and passes it to the caller's solid
        // callback.
        void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 inside, Surface s)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            // A near-zero cross product means a degenerate triangle, which is dropped without
            // being counted.
            if (n.LengthSquared < 1e-10f)
                return;
            // When the normal points back toward inside (negative dot with centroid minus inside),
            // b and c are swapped to flip the winding.
            if (Vector3.Dot(n, (a + b + c) / 3f - inside) < 0f)
                (c, b) = (b, c);
            solid(a, b, c, s);
            count++;
        }

        // Every point is placed first and mapped last, so inside points and corners share the same
        // space.
        Vector3 M(Vector3 p) => map(p.X, p.Y, p.Z);
        // one model space box: its eight corners placed and mapped, two triangles per face,
        // each wound away from the box's middle
        void Box(float[] xf, Vector3 lo, Vector3 hi, Surface s)
        {
            // Bit 0 of i picks hi.X, bit 1 hi.Y and bit 2 hi.Z; corner 0 is lo and corner 7 is hi.
            Vector3 C(int i)
            {
                return M(ArenaHdWriter.Place(xf, new Vector3((i & 1) != 0 ? hi.X : lo.X,
                    (i & 2) != 0 ? hi.Y : lo.Y, (i & 4) != 0 ? hi.Z : lo.Z)));
            }
            // The box's placed middle serves as the inside point, so every face winds away from it
            // whatever the rotation or scale.
            Vector3 inside = M(ArenaHdWriter.Place(xf, (lo + hi) / 2f));
            // The faces in corner numbers: x low and high, y low and high, z low and high.
            foreach (int[] q in new[]
            {
                new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 }, new[] { 0, 4, 5, 1 },
                new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }
            })
            {
                // Each quad becomes a fan from its first corner, giving twelve triangles per box
                // when none is degenerate.
                Tri(C(q[0]), C(q[1]), C(q[2]), inside, s);
                Tri(C(q[0]), C(q[2]), C(q[3]), inside, s);
            }
        }
        // a scripted object's own collision extents and offset as a box
        bool OwnBox(uint id, Surface s)
        {
            ScriptObject o = Obj(scripts, id);
            // A missing object, a missing extents property, or an extents product of zero or less
            // leaves the door without a box.
            if (o == null || Vec(o, BoxId) is not Vector3 e || e.X * e.Y * e.Z <= 0f)
                return false;
            // The box is centred on the offset property and spans half the extents each way, so
            // extents (2,4,6) at offset zero run from (-1,-2,-3) to (1,2,3).
            Vector3 off = Vec(o, OffsetId) ?? Vector3.Zero;
            Box(o.Transform, off - e / 2f, off + e / 2f, s);
            return true;
        }
        // a scripted object's own DCLN at its placement
        bool Mesh(ScriptObject o, uint mesh, Surface s)
        {
            // MeshTris returns null when the mesh is not in the pak or cannot be read, and Mesh
            // then reports false.
            var tris = MeshTris(pak, o, mesh, map);
            if (tris == null)
                return false;
            foreach ((Vector3 a0, Vector3 b0, Vector3 c0, Vector3 inside) in tris)
                Tri(a0, b0, c0, inside, s);
            return true;
        }

        // A door without a box is noted and stays passable.
        foreach (uint id in LockedDoors)
            if (!OwnBox(id, Surface.Metal))
                notes.Add($"Mining Plaza: door {id:x8} has no collision box; left open");
        // The Missile Lock's result is ignored, so a missing box adds no note.
        OwnBox(MissileLock, Surface.Metal);
        // the closed translator gate: its model's bounds as a box
        {
            ScriptObject gate = Obj(scripts, GateClosed);
            // Only a gate whose model property names an asset present in the pak gets a box built
            // from the model's bounds.
            if (gate != null && gate.Root.Find(ModelId) is Property m && m.Data is { Length: >= 4 }
                && pak.Contains(m.U32))
            {
                // Bounds is axis-aligned in model space, and Box then places its corners with the
                // gate's transform.
                var (mn, mx) = Bounds(Cmdl.Load(pak.Get, m.U32));
                Box(gate.Transform, mn, mx, Surface.Metal);
            }
            else
                notes.Add("Mining Plaza: Gate Closed not found; the translator gate is open");
            // the rock blocker: its own DCLN, or the default mesh when it names none
            foreach ((uint id, uint fallback, Surface s) in new (uint, uint, Surface)[]
            {
                (RockBlocker, RockDcln, Surface.Stone),
            })
            {
                ScriptObject o = Obj(scripts, id);
                // uint.MaxValue in the DCLN property counts as no mesh, so the fallback is used.
                uint mesh = o?.Root.Find(DclnId) is Property p && p.Data is { Length: >= 4 }
                    && p.U32 != uint.MaxValue ? p.U32 : fallback;
                // A missing object and an unreadable mesh both end up as the same note, naming the
                // object or its hex id.
                if (o == null || !Mesh(o, mesh, s))
                    notes.Add($"Mining Plaza: {o?.Name ?? id.ToString("x8")} collision {mesh:x8} not read; left open");
            }
            // Count so far covers only the seals, before any room actor adds triangles.
            notes.Add($"Mining Plaza: {count} sealing collision triangles (4 doors, Missile Lock, translator gate, bomb rock)");

            // room actors with their own collision mesh; actors only when flagged solid
            int before = count;
            // Names of actors whose mesh was read, for the note that follows.
            var model = new List<string>();
            foreach (ScriptObject o in RoomActors(scripts))
            {
                // Actors without a usable DCLN reference are skipped silently.
                if (o.Root.Find(DclnId) is not Property dcln || dcln.Data is not { Length: >= 4 }
                    || dcln.U32 == uint.MaxValue)
                    continue;
                // ACTR objects need a nonzero first byte in the solid property; PLAT objects are
                // made solid whenever their mesh reads.
                if (o.Type == "ACTR"
                    && (o.Root.Find(SolidId) is not Property sld || sld.Data is not { Length: >= 1 }
                        || sld.Data[0] == 0))
                    continue;
                // The surface is chosen by substrings of the object's name through SurfaceOf.
                if (Mesh(o, dcln.U32, SurfaceOf(o.Name)))
                    model.Add(o.Name);
                else
                    notes.Add($"Mining Plaza: {o.Name} {o.Id:x8} collision {dcln.U32:x8} not read; not solid");
            }
            // The difference from before counts only the room actors' triangles.
            notes.Add($"Mining Plaza: {count - before} room actor collision triangles ({string.Join(", ", model)})");
        }
    }

    // the DCLN at the placement of one scripted object, each triangle paired with the mesh's middle
    private static List<(Vector3 A, Vector3 B, Vector3 C, Vector3 Inside)> MeshTris(Pak pak, ScriptObject o,
        uint mesh, System.Func<float, float, float, Vector3> map)
    {
        // Null when the mesh is absent or ReadDcln does not yield both a vertex and an index
        // array; v holds x,y,z triples and t holds index triples.
        if (!pak.Contains(mesh) || EchoesTurret.ReadDcln(pak.Get(mesh), false) is not (float[] v, int[] t))
            return null;
        // Transform slots 6 to 8 are the scale; xf is cloned before any change, so the object's
        // own transform is never edited.
        float[] xf = o.Transform;
        Vector3 P(int i)
        {
            Vector3 p = ArenaHdWriter.Place(xf, new Vector3(v[3 * i], v[3 * i + 1], v[3 * i + 2]));
            return map(p.X, p.Y, p.Z);
        }
        // a scaled object whose mesh already matches its scaled model is placed unscaled
        if (MathF.Abs(xf[6] - 1f) > 0.01f || MathF.Abs(xf[7] - 1f) > 0.01f || MathF.Abs(xf[8] - 1f) > 0.01f)
            if (o.Root.Find(ModelId) is Property mp && mp.Data is { Length: >= 4 } && pak.Contains(mp.U32))
            {
                // Only objects scaled by more than 0.01 on some axis reach this test.
                var (mn, mx) = Bounds(Cmdl.Load(pak.Get, mp.U32));
                Vector3 lo = new Vector3(float.MaxValue), hi = new Vector3(float.MinValue);
                for (int i = 0; i + 2 < v.Length; i += 3)
                {
                    lo = Vector3.ComponentMin(lo, new Vector3(v[i], v[i + 1], v[i + 2]));
                    hi = Vector3.ComponentMax(hi, new Vector3(v[i], v[i + 1], v[i + 2]));
                }
                Vector3 sc = new Vector3(xf[6], xf[7], xf[8]);
                // Whichever of scaled or unscaled model extents lies nearer the mesh extents
                // decides. With model extent 2 and scale 3, a mesh extent of 6 gives 0 against 4,
                // so the mesh is placed unscaled; a mesh extent of 2 gives 4 against 0, so the
                // scale is kept.
                if ((hi - lo - (mx - mn) * sc).Length < (hi - lo - (mx - mn)).Length)
                {
                    // The clone keeps the scale change local to this call.
                    xf = (float[])xf.Clone();
                    xf[6] = xf[7] = xf[8] = 1f;
                }
            }
        // The inside point is the mean of all placed vertices, not the middle of their bounds.
        Vector3 vc = Vector3.Zero;
        for (int i = 0; i < v.Length / 3; i++)
            vc += P(i);
        // Max(1, ...) keeps an empty vertex list from dividing by zero, which leaves the middle at
        // zero.
        vc /= Math.Max(1, v.Length / 3);
        var r = new List<(Vector3, Vector3, Vector3, Vector3)>();
        // Trailing indices that do not make a full triple are ignored.
        for (int i = 0; i + 2 < t.Length; i += 3)
            r.Add((P(t[i]), P(t[i + 1]), P(t[i + 2]), vc));
        return r;
    }

    // mesh triangles as a flat stream, each wound away from the mesh's middle
    private static float[] Stream(List<(Vector3 A, Vector3 B, Vector3 C, Vector3 Inside)> tris)
    {
        // Nine floats per triangle: a, b, c, each as x, y, z.
        var stream = new List<float>(tris.Count * 9);
        foreach ((Vector3 a, Vector3 b0, Vector3 c0, Vector3 inside) in tris)
        {
            (Vector3 b, Vector3 c) = (b0, c0);
            // Degenerate triangles are dropped, as in Seals' Tri.
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.LengthSquared < 1e-10f)
                continue;
            // Same outward winding rule as Tri: swap b and c when the normal faces the inside
            // point.
            if (Vector3.Dot(n, (a + b + c) / 3f - inside) < 0f)
                (c, b) = (b, c);
            stream.AddRange(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z });
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Case-sensitive substring tests; a name holding "SAND CRATE" is organic even if it also holds
    /// "Stone".
    /// </summary>
    private static Surface SurfaceOf(string name) =>
        name.Contains("SAND CRATE") ? Surface.Organic
        : name.Contains("Pillar") || name.Contains("Chunk") || name.Contains("Stone") || name.Contains("Rubble")
            || name.Contains("Lore") ? Surface.Stone : Surface.Metal;

    /// <summary>
    /// Active layer-0 ACTR and PLAT objects, apart from the seals and the objects the pillar, gate
    /// and crate builders own.
    /// </summary>
    private static IEnumerable<ScriptObject> RoomActors(List<ScriptObject> scripts) => scripts
        .Where(o => o.Active && o.Layer == 0 && o.Type is "ACTR" or "PLAT"
            && !SealIds.Contains(o.Id) && !OwnsObject(o.Id));

    /// <summary>
    /// Axis-aligned bounds of the model's position triples; with no positions, lo stays at
    /// float.MaxValue and hi at float.MinValue.
    /// </summary>
    private static (Vector3, Vector3) Bounds(Cmdl g)
    {
        Vector3 lo = new Vector3(float.MaxValue), hi = new Vector3(float.MinValue);
        for (int i = 0; i + 2 < g.Positions.Length; i += 3)
        {
            Vector3 p = new Vector3(g.Positions[i], g.Positions[i + 1], g.Positions[i + 2]);
            lo = Vector3.ComponentMin(lo, p);
            hi = Vector3.ComponentMax(hi, p);
        }
        return (lo, hi);
    }

    /// <summary>
    /// The models drawn for the locked doors (door clip, lock and shield), the Morph Ball door,
    /// the sealing objects and the room actors, then the spinners' rotation.
    /// </summary>
    public static void Looks(Pak pak, List<ScriptObject> scripts, System.Func<float, float, float, Vector3> map,
        ArenaRaycaster ray, IReadOnlyList<Light> lights, EchoesArena.Info info, List<ArenaHdWriter.Placed> placed)
    {
        // Names added by PieceAt, reported in the notes and cleared between the sealing and room
        // actor groups.
        var drawn = new List<string>();

        // Adds one static piece with its lighting and a pass, unless a static of that name already
        // exists.
        void PieceAt(string name, ArenaHdWriter.Placed pl, Vector3 middle)
        {
            info.Statics ??= new List<EchoesArena.StaticSpot>();
            // Dedupe by name: a repeated name draws nothing, which is why names carry the object
            // id.
            if (info.Statics.Any(st => st.Name == name))
                return;
            // Passes follow 6, the breakables and the statics already listed; with 3 breakables
            // and 2 statics the new piece gets pass 11.
            int pass = 6 + (info.Breakables?.Count ?? 0) + info.Statics.Count;
            // Lighting is sampled at middle, a point in source space that Lighting receives along
            // with map.
            var (amb, lts) = EchoesCrates.Lighting(lights, middle, map, ray, 4);
            info.Statics.Add(new() { Name = name, Pass = pass, Ambient = amb, Lights = lts });
            // The placed record is copied with the new pass, and both lists gain entries together.
            placed.Add(pl with { Pass = pass });
            drawn.Add(name);
        }

        // a model rendered where its own script object sits
        void Solid(ScriptObject o, uint model, string name)
        {
            // A model missing from the pak is skipped without a note.
            if (!pak.Contains(model))
                return;
            var (mn, mx) = Bounds(Cmdl.Load(pak.Get, model));
            // The lighting point is the model's bounds middle placed with the object's transform.
            PieceAt(name, new(model, o.Transform, 0), ArenaHdWriter.Place(o.Transform, (mn + mx) / 2f));
        }

        // an ANCS character's model at the object's placement, skinned and posed at the clip's first frame
        void Anim(ScriptObject o, uint ancsId, int character, Func<Ancs.AnimSet, Ancs.MetaAnim> clip, string name)
        {
            // A missing set, a character index past the list, a missing animation set or a clip
            // selector that returns null each draw nothing.
            if (!pak.Contains(ancsId))
                return;
            Ancs ancs = Ancs.Parse(pak.Get(ancsId));
            Ancs.MetaAnim drop;
            if (character >= ancs.Characters.Count || ancs.Set == null || (drop = clip(ancs.Set)) == null)
                return;
            Ancs.Character ch = ancs.Characters[character];
            // A clip that plays one animation, or has no children, uses its own animation id;
            // otherwise the first primitive's, and uint.MaxValue when there is none.
            uint take = drop.Kind == "Play" || drop.Children.Count == 0
                ? drop.AnimId : Ancs.Prims(drop).FirstOrDefault()?.AnimId ?? uint.MaxValue;
            // The animation, skeleton and model must all be in the pak before anything loads.
            if (!pak.Contains(take) || !pak.Contains(ch.Cinf) || !pak.Contains(ch.Cmdl))
                return;
            Cinf skel = Cinf.Load(pak.Get(ch.Cinf));
            Import.Retro.Anim anim = Import.Retro.Anim.Load(pak.Get(take), true);
            var pose = new Dictionary<uint, Matrix4>();
            foreach ((uint id, (double[] rot, double[] off)) in EchoesTurret.Pose(skel, anim, 0))
            {
                // rotation about the bind position, then the sampled translation
                Cinf.Bone b = skel.Bones[id];
                // Each bone's matrix is built from the pose sampled at time 0, the clip's first
                // frame.
                pose[id] = Matrix4.CreateTranslation(-(float)b.X, -(float)b.Y, -(float)b.Z)
                    * Matrix4.CreateFromQuaternion(new((float)rot[0], (float)rot[1], (float)rot[2],
                        (float)rot[3])) * Matrix4.CreateTranslation((float)off[0], (float)off[1], (float)off[2]);
            }
            // The lighting point comes from the unposed model's bounds.
            var (mn, mx) = Bounds(Cmdl.Load(pak.Get, ch.Cmdl));
            PieceAt(name, new(ch.Cmdl, o.Transform, 0) { Skin = ch.Cskr, Pose = pose },
                ArenaHdWriter.Place(o.Transform, (mn + mx) / 2f));
        }

        // a scripted object at the clip its animation parameters name
        void Door(ScriptObject o)
        {
            // The parameters need 12 bytes to hold the set id, character index and clip index.
            if (o.Root.Find(AnimParamsId) is not Property p || p.Data is not { Length: >= 12 })
                return;
            // A clip index past the set's clips returns null from the selector, and Anim then
            // draws nothing.
            int clip = (int)Be.U32(p.Data, 8);
            // The name carries the object's name and id, so PieceAt's dedupe keeps each door
            // separate.
            Anim(o, Be.U32(p.Data, 0), (int)Be.U32(p.Data, 4), s => clip < s.Anims.Count ? s.Anims[clip].Item2 : null,
                $"{o.Name} door {o.Id:x8}");
        }

        // each locked door: its own clip, then the lock and the shield
        foreach (uint id in LockedDoors)
        {
            // Missing doors are skipped, with no note here.
            ScriptObject o = Obj(scripts, id);
            if (o == null)
                continue;
            Door(o);
            // The lock clip is picked by name; when none matches, FirstOrDefault yields a default
            // pair whose clip is null, so no lock is drawn.
            Anim(o, LockAncs, 0, s => s.Anims.FirstOrDefault(a => a.Item1 == LockClip).Item2, $"Door Lock {o.Id:x8}");
            // The same shield model is placed at each door, kept apart by the id in its name.
            Solid(o, ShieldModel, $"Door Shield {o.Id:x8}");
        }
        // the Morph Ball door at its own clip
        if (Obj(scripts, Morph) is ScriptObject morph)
            Door(morph);
        // the sealing objects' own models; the Luminoth gate is drawn by Gate
        foreach (uint id in SealIds)
        {
            // LuminothGate is left for Gate, which places it with its own pass and motion data.
            if (id == LuminothGate)
                continue;
            ScriptObject o = Obj(scripts, id);
            // uint.MaxValue as the model id means no model.
            if (o?.Root.Find(ModelId) is Property m && m.Data is { Length: >= 4 } && m.U32 != uint.MaxValue)
                Solid(o, m.U32, $"{o.Name} {o.Id:x8}");
        }
        // Counts only the sealing pieces added so far; the list is cleared right after so the room
        // actor note counts separately.
        info.Notes.Add($"Mining Plaza: {drawn.Count} sealing models drawn: {string.Join(", ", drawn)}");
        drawn.Clear();
        {
            foreach (ScriptObject o in RoomActors(scripts))
            {
                string name = $"{o.Name} {o.Id:x8}";
                // Actors with usable animation parameters whose set is in the pak are posed at
                // their clip; other actors fall back to a plain model.
                if (o.Root.Find(AnimParamsId) is Property p && p.Data is { Length: >= 12 }
                    && Be.U32(p.Data, 0) is uint ancs && ancs != uint.MaxValue && pak.Contains(ancs))
                {
                    // The clip index is captured before the selector lambda, which checks it
                    // against the set's clips.
                    int clip = (int)Be.U32(p.Data, 8);
                    Anim(o, ancs, (int)Be.U32(p.Data, 4), s => clip < s.Anims.Count ? s.Anims[clip].Item2 : null, name);
                }
                else if (o.Root.Find(ModelId) is Property m && m.Data is { Length: >= 4 }
                    && m.U32 != uint.MaxValue)
                    Solid(o, m.U32, name);
            }
        }
        // Actors that PieceAt skipped for a repeated name, or that had nothing to draw, are not
        // counted.
        info.Notes.Add($"Mining Plaza: {drawn.Count} room actor models drawn: {string.Join(", ", drawn)}");

        // the room's spinning models
        foreach ((uint id, int axis, float deg, float period) in Spinners)
        {
            // A spinner is matched to the static whose name Looks built as name plus hex id, so
            // only spinners drawn above can spin.
            ScriptObject o = Obj(scripts, id);
            // Statics is still null when nothing was drawn; the ?. then yields null and the
            // spinner is skipped.
            var st = o == null ? null : info.Statics?.FirstOrDefault(s => s.Name == $"{o.Name} {o.Id:x8}");
            if (st != null)
            {
                // A clone of the transform, so the spin setup never shares the script object's
                // array.
                st.SpinXf = (float[])o.Transform.Clone();
                st.SpinAxis = axis;
                st.SpinDegrees = deg;
                st.SpinPeriod = period;
                // The static gets the arena scale along with its spin settings.
                st.Scale = info.Scale;
                // The note prints the axis less 3, beside the object's transform slots 3 to 5.
                info.Notes.Add($"Mining Plaza: {st.Name} spins {deg} deg about its axis {axis - 3}"
                    + $" every {period} s (rotation {o!.Transform[3]:0.#}, {o.Transform[4]:0.#},"
                    + $" {o.Transform[5]:0.#})");
            }
        }
    }

    /// <summary>
    /// The two falling pillars: each piece drawn at its own placement, the lighting standing and
    /// fallen, the explosion, impact and dust points, and the collision of the column, bottom and rubble.
    /// </summary>
    public static void Pillars(Pak pak, List<ScriptObject> scripts, System.Func<float, float, float, Vector3> map,
        ArenaRaycaster ray, IReadOnlyList<Light> lights, EchoesArena.Info info, List<ArenaHdWriter.Placed> placed)
    {
        // Maps a source point and returns it as a three-float array for the pillar record.
        float[] F(Vector3 p)
        {
            Vector3 v = map(p.X, p.Y, p.Z);
            return new[] { v.X, v.Y, v.Z };
        }
        // Replaced on every call, so pillars from an earlier call never remain.
        info.Pillars = new();
        for (int set = 0; set < PillarSet.Length; set++)
        {
            // One tuple gives the pieces' ids and the fixed fall, explosion, impact and dust
            // points of one pillar.
            var (column, top, mid, bottom, cover, rubble, end, death, impact, yaw, dust1, dust2) = PillarSet[set];
            // col is resolved before the local functions, which put its id in their notes; they
            // are only called after the null check further down.
            ScriptObject col = Obj(scripts, column);
            Vector3 colMid = Vector3.Zero;
            // one scripted piece: its model, its placement, its pass
            int Piece(uint id, string role)
            {
                // A piece with no object, no model property, a uint.MaxValue id or an asset
                // missing from the pak gets pass -1 and a note.
                ScriptObject o = Obj(scripts, id);
                if (o == null || o.Root.Find(ModelId) is not Property m || m.Data is not { Length: >= 4 }
                    || m.U32 == uint.MaxValue || !pak.Contains(m.U32))
                {
                    info.Notes.Add($"Mining Plaza: pillar {col.Id:x8} {role} {id:x8} has no model; not drawn");
                    return -1;
                }
                // the column's model middle is the point its lighting is sampled at
                if (role == "column")
                {
                    // Only the column records its model middle; the lighting below uses it.
                    var (mn, mx) = Bounds(Cmdl.Load(pak.Get, m.U32));
                    colMid = (mn + mx) / 2f;
                }
                // Each piece takes a pass one above the highest placed so far, and never below 6.
                int pass = placed.Count == 0 ? 6 : Math.Max(6, placed.Max(p => p.Pass) + 1);
                placed.Add(new(m.U32, o.Transform, pass));
                return pass;
            }
            // a piece's collision as a flat triangle stream
            float[] Solid(uint id, uint fallback, string role)
            {
                // Same DCLN choice as the rock blocker: the object's own DCLN, else the given
                // fallback.
                ScriptObject o = Obj(scripts, id);
                uint dcln = o?.Root.Find(DclnId) is Property p && p.Data is { Length: >= 4 }
                    && p.U32 != uint.MaxValue ? p.U32 : fallback;
                // A missing object or an unreadable mesh gives an empty stream, so the pillar
                // still gets a record.
                if (o == null || MeshTris(pak, o, dcln, map) is not List<(Vector3 A, Vector3 B, Vector3 C, Vector3 Inside)> t)
                {
                    info.Notes.Add($"Mining Plaza: pillar {col.Id:x8} {role} collision {dcln:x8} not read; not solid");
                    return Array.Empty<float>();
                }
                // Same winding and degenerate filtering as Stream.
                var stream = new List<float>(t.Count * 9);
                foreach ((Vector3 a0, Vector3 b0, Vector3 c0, Vector3 inside) in t)
                {
                    (Vector3 a, Vector3 b, Vector3 c) = (a0, b0, c0);
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    if (n.LengthSquared < 1e-10f)
                        continue;
                    if (Vector3.Dot(n, (a + b + c) / 3f - inside) < 0f)
                        (c, b) = (b, c);
                    stream.AddRange(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z });
                }
                return stream.ToArray();
            }
            // A missing column drops the whole set, so no pieces are placed for it.
            if (col == null)
            {
                info.Notes.Add($"Mining Plaza: pillar {column:x8} not in the room; left out");
                continue;
            }
            // Xf is a clone, so later changes to the record never reach the script object.
            var pillar = new MiningPlazaPillars.PillarSpot
            {
                Id = col.Id, Xf = (float[])col.Transform.Clone(), End = new[] { end.X, end.Y, end.Z },
                Scale = info.Scale, Explosion = F(death), Impact = F(impact),
                Dust1 = F(dust1), Dust2 = F(dust2)
            };
            // the impact frame's axes, mapped and unit-length
            float[] impactXf = { impact.X, impact.Y, impact.Z, 0f, 0f, yaw, 1f, 1f, 1f };
            // The impact frame is the impact point with only yaw in rotation slot 5 and unit
            // scale; each unit axis is placed, mapped and measured from the mapped origin.
            Vector3 impactAt = map(impact.X, impact.Y, impact.Z);
            var pillarAxes = new List<float>();
            foreach (Vector3 e in new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ })
            {
                Vector3 p = ArenaHdWriter.Place(impactXf, e);
                // Normalising keeps these as directions even when map scales space; ImpactAxes
                // holds nine floats, the x, y and z axes in turn.
                Vector3 d = (map(p.X, p.Y, p.Z) - impactAt).Normalized();
                pillarAxes.AddRange(new[] { d.X, d.Y, d.Z });
            }
            pillar.ImpactAxes = pillarAxes.ToArray();
            // Reset before the pieces, so a column without a model leaves colMid at zero rather
            // than a stale value.
            colMid = Vector3.Zero;
            // Pieces are placed column first, so their passes rise in this order when no other
            // placement comes between them.
            pillar.Column = Piece(column, "column");
            pillar.Top = Piece(top, "top");
            pillar.Middle = Piece(mid, "middle");
            pillar.Bottom = Piece(bottom, "bottom");
            pillar.Cover = Piece(cover, "cover");
            pillar.Rubble = Piece(rubble, "rubble");
            // the lighting at the column's middle, standing and fallen
            (pillar.Ambient, pillar.Lights) = EchoesCrates.Lighting(lights,
                ArenaHdWriter.Place(col.Transform, colMid), map, ray, 4);
            // The fallen lighting is sampled at the same model middle, placed with FallXf's
            // transform for the column's fall to End.
            float[] fallXf = MiningPlazaPillars.FallXf(col.Transform, pillar.End, 2.7f);
            (pillar.DownAmbient, pillar.DownLights) = EchoesCrates.Lighting(lights,
                ArenaHdWriter.Place(fallXf, colMid), map, ray, 4);
            // Column collision falls back to this set's entry in ColumnDcln; bottom and rubble
            // share fallbacks across sets.
            pillar.ColumnTris = Solid(column, ColumnDcln[set], "column");
            pillar.BottomTris = Solid(bottom, BottomDcln, "bottom");
            pillar.RubbleTris = Solid(rubble, RubbleDcln, "rubble");
            info.Pillars.Add(pillar);
            // Each collision stream holds nine floats per triangle, so length over 9 gives the
            // triangle count.
            info.Notes.Add($"Mining Plaza: pillar {col.Id:x8}: passes column {pillar.Column}, top {pillar.Top},"
                + $" middle {pillar.Middle}, bottom {pillar.Bottom}, cover {pillar.Cover}, rubble {pillar.Rubble};"
                + $" collision {pillar.ColumnTris.Length / 9}/{pillar.BottomTris.Length / 9}/{pillar.RubbleTris.Length / 9} triangles");
        }
    }

    /// <summary>
    /// The sand crates: their ready and flinch animations baked frame by frame onto the first
    /// crate, each crate's offset from it, footprint, lighting and collision, and the debris its
    /// generator spawns when it breaks.
    /// </summary>
    public static void Crates(Pak pak, List<ScriptObject> scripts, List<ScriptObject> withGenerated,
        System.Func<float, float, float, Vector3> map, ArenaRaycaster ray, IReadOnlyList<Light> lights,
        EchoesArena.Info info, List<ArenaHdWriter.Placed> placed)
    {
        // Cleared first, so every early return leaves no crates, and CrateFx then yields nothing.
        info.SandCrates = null;
        // Crates missing from the room are dropped; the order of CrateIds is kept.
        List<ScriptObject> crates = CrateIds.Select(id => Obj(scripts, id)).OfType<ScriptObject>().ToList();
        if (crates.Count == 0)
            return;
        // The first crate found supplies the animation set, character and base transform for all
        // crates.
        ScriptObject first = crates[0];
        // Without parameters holding a set present in the pak, no crates are built at all.
        if (first.Root.Find(AnimParamsId) is not Property animParams || animParams.Data is not { Length: >= 12 }
            || !pak.Contains(Be.U32(animParams.Data, 0)))
        {
            info.Notes.Add("Mining Plaza: sand crate animation set not found; crates left out");
            return;
        }
        Ancs ancs = Ancs.Parse(pak.Get(Be.U32(animParams.Data, 0)));
        int character = (int)Be.U32(animParams.Data, 4);
        // Clip 0 is baked as ready and clip 1 as flinch, so at least two clips are required.
        if (character >= ancs.Characters.Count || ancs.Set == null || ancs.Set.Anims.Count < 2)
        {
            info.Notes.Add("Mining Plaza: sand crate animation set has no ready/flinch clips; crates left out");
            return;
        }
        Ancs.Character ch = ancs.Characters[character];
        Ancs.AnimSet animSet = ancs.Set;
        // The skeleton and model are loaded without a pak.Contains check, unlike the animation
        // set.
        Cinf sk = Cinf.Load(pak.Get(ch.Cinf));
        // The unposed bounds give every crate's footprint corners and lighting point.
        var (mn, mx) = Bounds(Cmdl.Load(pak.Get, ch.Cmdl));
        // Per generator id: debris list, spawn count and ACTV link count; crates that share a
        // generator get the same tuple.
        var debrisFor = new Dictionary<uint, (List<TurretFx>, int, int)>();
        var debrisPasses = new Dictionary<uint, int>();

        // Next pass after the highest already placed, at least 6; it grows as every frame and
        // debris model is added.
        int NextPass() => placed.Count == 0 ? 6 : Math.Max(6, placed.Max(pl => pl.Pass) + 1);

        // one clip baked at the crate frame rate, a pass per frame
        int[] Frames(int index)
        {
            Ancs.MetaAnim clip = animSet.Anims[index].Item2;
            // Same choice of animation as in Looks: the clip's own id, or its first primitive's.
            uint take = clip.Kind == "Play" || clip.Children.Count == 0
                ? clip.AnimId : Ancs.Prims(clip).FirstOrDefault()?.AnimId ?? uint.MaxValue;
            if (!pak.Contains(take))
                return Array.Empty<int>();
            Import.Retro.Anim anim = Import.Retro.Anim.Load(pak.Get(take), true);
            // At least one frame; a 0.5 s clip at 30 fps gives round(15) = 15 frames, sampled at
            // 0, 1/30, ... 14/30 s.
            int frames = Math.Max(1, (int)Math.Round(anim.Duration * CrateFps));
            var passes = new int[frames];
            // Each frame is a separate skinned placement at the first crate's transform with its
            // own pass; other crates reuse these passes through Delta.
            for (int f = 0; f < frames; f++)
            {
                var pose = new Dictionary<uint, Matrix4>();
                foreach ((uint id, (double[] rot, double[] off)) in EchoesTurret.Pose(sk, anim, f / CrateFps))
                {
                    Cinf.Bone b = sk.Bones[id];
                    pose[id] = Matrix4.CreateTranslation(-(float)b.X, -(float)b.Y, -(float)b.Z)
                        * Matrix4.CreateFromQuaternion(new((float)rot[0], (float)rot[1], (float)rot[2],
                            (float)rot[3])) * Matrix4.CreateTranslation((float)off[0], (float)off[1], (float)off[2]);
                }
                passes[f] = NextPass();
                placed.Add(new(ch.Cmdl, first.Transform, passes[f]) { Skin = ch.Cskr, Pose = pose });
            }
            return passes;
        }

        // the generator a crate's links name, else the room's crate generator
        ScriptObject Generator(ScriptObject crate) =>
            crate.Connections.Select(c => withGenerated.FirstOrDefault(g => g.Id == c.Item3 && g.Type == "GENR"))
                .OfType<ScriptObject>().FirstOrDefault()
            ?? withGenerated.FirstOrDefault(g => g.Id == CrateGenerator && g.Type == "GENR");

        // the debris models a generator activates, how many it spawns and how many it links
        (List<TurretFx>, int, int) Debris(ScriptObject genr)
        {
            // A crate without a generator gets no debris, a zero spawn count and zero slots.
            if (genr == null)
                return (new List<TurretFx>(), 0, 0);
            // A cached result returns the same list instance, so each debris model is placed once.
            if (debrisFor.TryGetValue(genr.Id, out var known))
                return known;
            var list = new List<TurretFx>();
            // Only ACTV links that resolve to a DBR2 object are read for debris.
            foreach (ScriptObject w in genr.Connections.Where(c => c.Item2 == "ACTV")
                .Select(c => withGenerated.FirstOrDefault(g => g.Id == c.Item3 && g.Type == "DBR2"))
                .OfType<ScriptObject>())
            {
                TurretFx fx = EchoesTurret.GrateDebris(w);
                // Debris is kept only when its id is in the pak and is a CMDL model.
                if (fx == null || !pak.Contains(fx.Id) || pak.TypeOf(fx.Id) != "CMDL")
                    continue;
                list.Add(fx);
                if (!debrisPasses.ContainsKey(fx.Id))
                {
                    // Each distinct debris model gets one pass, placed at the origin with no
                    // rotation and unit scale.
                    debrisPasses[fx.Id] = NextPass();
                    placed.Add(new(fx.Id, new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f }, debrisPasses[fx.Id]));
                }
            }
            // The spawn count comes from the generator's property when present, else the number of
            // debris models found.
            int spawned = genr.Root.Find(DebrisCountId) is Property n && n.Data is { Length: >= 4 }
                ? (int)n.U32 : list.Count;
            // Slots count every ACTV link, including ones that resolved to no debris model.
            int slots = genr.Connections.Count(c => c.Item2 == "ACTV");
            return debrisFor[genr.Id] = (list, spawned, slots);
        }

        // Ready frames are baked first, so their passes come before the flinch passes.
        int[] ready = Frames(0);
        int[] flinch = Frames(1);
        // Delta for each crate is firstFrame inverted times that crate's frame, a transform from
        // the first crate's frame into its own; the first crate's Delta is identity.
        Matrix4 firstFrame = MiningPlazaPillars.Frame(first.Transform, info.Scale);
        info.SandCrates = new List<MiningPlazaCrates.CrateSpot>();
        foreach (ScriptObject o in crates)
        {
            Matrix4 frame = MiningPlazaPillars.Frame(o.Transform, info.Scale);
            Vector3 origin = map(o.Transform[0], o.Transform[1], o.Transform[2]);
            // The model's eight bound corners are placed and mapped, and their axis-aligned box
            // gives the footprint in mapped space.
            Vector3 lo = new Vector3(float.MaxValue), hi = new Vector3(float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = ArenaHdWriter.Place(o.Transform, new Vector3((i & 1) != 0 ? mx.X : mn.X,
                    (i & 2) != 0 ? mx.Y : mn.Y, (i & 4) != 0 ? mx.Z : mn.Z));
                Vector3 world = map(corner.X, corner.Y, corner.Z);
                lo = Vector3.ComponentMin(lo, world);
                hi = Vector3.ComponentMax(hi, world);
            }
            Vector3 center = (lo + hi) / 2f;
            // Radius is half the wider of the X and Z spans, so spans of 2 and 3 give 1.5; Top is
            // the highest mapped Y.
            var spot = new MiningPlazaCrates.CrateSpot
            {
                Id = o.Id, Ready = ready, Flinch = flinch, Fps = CrateFps,
                Delta = MiningPlazaCrates.F(firstFrame.Inverted() * frame),
                Origin = new[] { origin.X, origin.Y, origin.Z },
                Center = new[] { center.X, center.Y, center.Z },
                Radius = MathF.Max(hi.X - lo.X, hi.Z - lo.Z) / 2f,
                Top = hi.Y
            };
            (spot.Ambient, spot.Lights) = EchoesCrates.Lighting(lights,
                ArenaHdWriter.Place(o.Transform, (mn + mx) / 2f), map, ray, 4);
            // Crate collision uses the crate's own DCLN, else CrateDcln.
            uint dcln = o.Root.Find(DclnId) is Property dp && dp.Data is { Length: >= 4 }
                && dp.U32 != uint.MaxValue ? dp.U32 : CrateDcln;
            // A crate whose mesh cannot be read keeps a spot, with a note, but gains no triangles.
            var tris = MeshTris(pak, o, dcln, map);
            if (tris != null)
                spot.Tris = Stream(tris);
            else
                info.Notes.Add($"Mining Plaza: sand crate {o.Id:x8} collision {dcln:x8} not read; not solid");
            // The generator is the first GENR a crate links to, else CrateGenerator, both looked
            // up in withGenerated.
            var (debris, spawned, slots) = Debris(Generator(o));
            spot.Debris = debris;
            spot.DebrisCount = spawned;
            spot.DebrisSlots = slots;
            // Every debris id has a pass, because Debris assigned one to each model it added to
            // the list.
            spot.DebrisPasses = debris.Select(fx => fx.Id).Distinct().ToDictionary(id => id, id => debrisPasses[id]);
            info.SandCrates.Add(spot);
        }
        // Spawn count and slots are reported for the first crate only; crates is non-empty here,
        // so it is present.
        info.Notes.Add($"Mining Plaza: {info.SandCrates.Count} sand crates, ready {ready.Length} + flinch {flinch.Length} frames at {CrateFps} fps,"
            + $" debris {string.Join("/", info.SandCrates.Select(c => c.Debris.Count))} pieces"
            + $" ({info.SandCrates[0].DebrisCount} of {info.SandCrates[0].DebrisSlots}),"
            + $" collision {string.Join("/", info.SandCrates.Select(c => c.Tris.Length / 9))} triangles");
    }

    /// <summary>
    /// The death effects the crates' debris name, each with its own key.
    /// </summary>
    public static IEnumerable<(string, uint)> CrateFx(EchoesArena.Info info) =>
        info.SandCrates?.SelectMany(c => c.Debris).Select(d => d.Death).Where(d => d != 0).Distinct()
            .Select(d => ($"crate_death_{d:x8}", d))
        ?? Enumerable.Empty<(string, uint)>();

    /// <summary>
    /// The Luminoth gate: its model, holograms and glows, the lowering to its bottom marker with
    /// its ease, spin, dust and sound cues, its lighting and its collision.
    /// </summary>
    public static void Gate(Pak pak, List<ScriptObject> scripts, System.Func<float, float, float, Vector3> map,
        ArenaRaycaster ray, IReadOnlyList<Light> lights, EchoesArena.Info info, List<ArenaHdWriter.Placed> placed)
    {
        // The gate's motion data is fixed in the record below; only its end point comes from the
        // room.
        ScriptObject gate = Obj(scripts, LuminothGate);
        // Set by the gate's own Piece call to its placed model middle, which sets the lighting
        // point and Center.
        Vector3 mid = Vector3.Zero;
        float[] F(Vector3 p)
        {
            Vector3 v = map(p.X, p.Y, p.Z);
            return new[] { v.X, v.Y, v.Z };
        }
        // one gate piece: its model, its placement, its pass
        int Piece(ScriptObject o, bool middle)
        {
            // A piece without a usable model id present in the pak gets pass -1, and the pass
            // lists still record it.
            if (o.Root.Find(ModelId) is not Property m || m.Data is not { Length: >= 4 }
                || m.U32 == uint.MaxValue || !pak.Contains(m.U32))
            {
                info.Notes.Add($"Mining Plaza: gate piece {o.Name} {o.Id:x8} has no model; not drawn");
                return -1;
            }
            // Only the gate body passes middle as true, so holograms and glows leave mid as it is.
            if (middle)
            {
                var (mn, mx) = Bounds(Cmdl.Load(pak.Get, m.U32));
                mid = ArenaHdWriter.Place(o.Transform, (mn + mx) / 2f);
            }
            // Same pass rule as the pillars: one above the highest placed, at least 6.
            int pass = placed.Count == 0 ? 6 : Math.Max(6, placed.Max(p => p.Pass) + 1);
            placed.Add(new(m.U32, o.Transform, pass));
            return pass;
        }
        // Without the gate object nothing is placed and info.Gate keeps whatever it held before.
        if (gate == null)
        {
            info.Notes.Add("Mining Plaza: Luminoth gate not in the room; left out");
            return;
        }
        // The bottom marker's position (transform slots 0 to 2) is the lowering's end, else the
        // GateBottom constant.
        ScriptObject bottom = Obj(scripts, GateBottomMarker);
        Vector3 end = bottom != null
            ? new Vector3(bottom.Transform[0], bottom.Transform[1], bottom.Transform[2]) : GateBottom;
        // Xf is cloned so the record does not share the object's array.
        var spot = new MiningPlazaGate.GateSpot
        {
            Id = gate.Id, Xf = (float[])gate.Transform.Clone(), End = new[] { end.X, end.Y, end.Z },
            Scale = info.Scale, HolosOff = 0f, MoveStart = 1f, MoveEnd = 6f,
            Ease = new List<float[]> { new float[2], new[] { 0.1f, 0.1f }, new[] { 0.2f, 0.1f }, new[] { 1f, 1f } },
            SpinPeriod = 4f,
            Spin = new List<float[]> { new float[2], new[] { 1f, -360f } },
            DustFront = F(DustFront),
            DustBack = F(DustBack),
            Cues = new List<MiningPlazaGate.GateCue>
            {
                new() { Role = "squeak", At = 0f }, new() { Role = "stop", At = 0f },
                new() { Role = "dust", At = 0.49f }, new() { Role = "lower", At = 1.299f },
                new() { Role = "idleoff", At = 4.9f }, new() { Role = "loweroff", At = 4.9f },
                new() { Role = "dustoff", At = 5f }, new() { Role = "stop", At = 5.5f }
            }
        };
        // Reset just before the gate's piece, so only that piece decides the middle.
        mid = Vector3.Zero;
        // The gate's pass is taken before the holograms and glows, so theirs come later.
        spot.Pass = Piece(gate, true);
        (spot.Ambient, spot.Lights) = EchoesCrates.Lighting(lights, mid, map, ray, 4);
        // Center is the mapped form of the same middle used for lighting.
        spot.Center = F(mid);
        Vector3 holoSum = Vector3.Zero;
        int holos = 0;
        // Hologram passes and transforms are added in pairs, so the two lists keep the same order.
        foreach (uint id in new[] { Holo1, Holo2 })
        {
            ScriptObject o = Obj(scripts, id);
            if (o == null)
                continue;
            spot.HoloPasses.Add(Piece(o, false));
            spot.HoloXf.Add((float[])o.Transform.Clone());
            // Hologram lighting is sampled at the mean of their source positions; two holograms at
            // x 0 and 4 light at x 2.
            holoSum += new Vector3(o.Transform[0], o.Transform[1], o.Transform[2]);
            holos++;
        }
        // Glows get passes only; no transforms or lighting of their own.
        foreach (uint id in new[] { Glow1, Glow2 })
        {
            ScriptObject o = Obj(scripts, id);
            if (o != null)
                spot.GlowPasses.Add(Piece(o, false));
        }
        // Without holograms the hologram lighting is left as the record's default.
        if (holos > 0)
            (spot.HoloAmbient, spot.HoloLights) = EchoesCrates.Lighting(lights, holoSum / holos, map, ray, 4);
        // Gate collision uses the gate's own DCLN, else GateDcln.
        uint dcln = gate.Root.Find(DclnId) is Property dp && dp.Data is { Length: >= 4 }
            && dp.U32 != uint.MaxValue ? dp.U32 : GateDcln;
        // MeshTris places the mesh at the gate's standing transform.
        var tris = MeshTris(pak, gate, dcln, map);
        if (tris != null)
            spot.Tris = Stream(tris);
        else
            info.Notes.Add($"Mining Plaza: Luminoth gate collision {dcln:x8} not read; not solid");
        // Replaces any earlier gate record.
        info.Gate = spot;
        // The note reports how far the gate drops: transform slot 2 minus the end's Z.
        info.Notes.Add($"Mining Plaza: Luminoth gate {gate.Id:x8}: pass {spot.Pass}, holograms {string.Join("/", spot.HoloPasses)},"
            + $" glows {string.Join("/", spot.GlowPasses)}, collision {spot.Tris.Length / 9} triangles,"
            + $" down {spot.Xf[2] - end.Z:0.000} m");
    }

    /// <summary>
    /// Up to eight spawn points on the floor: the room's active spawn points, then points in
    /// front of each locked door, none closer than 2 m to another.
    /// </summary>
    public static List<(Vector3, Vector3)> StandInSpawns(List<ScriptObject> scripts,
        System.Func<float, float, float, Vector3> map, ArenaRaycaster ray)
    {
        // Pairs of mapped floor point and facing direction.
        var res = new List<(Vector3, Vector3)>();
        // Keeps a candidate only if fewer than eight are held, a floor is found below a point 0.3
        // above it, and no held point is within 2 m.
        void Try(Vector3 s, Vector3 facing)
        {
            if (res.Count >= 8 || ray.FloorBelow(s + Vector3.UnitY * 0.3f, 6f, 0.7f) is not Vector3 floor)
                return;
            // A squared distance under 4 means closer than 2 m; the earlier point wins.
            if (res.Any(r => (r.Item1 - floor).LengthSquared < 4f))
                return;
            res.Add((floor, facing));
        }
        // Active spawn points come first, in script order, so they fill the eight places before
        // any door point.
        foreach (ScriptObject o in scripts.Where(s => s.Type == "SPWN" && s.Active))
        {
            float[] xf = o.Transform;
            // Transform slot 5 is taken as yaw in degrees.
            float yaw = MathHelper.DegreesToRadians(xf[5]);
            // Facing is (-sin yaw, cos yaw, 0) in source space, passed through map and normalised.
            Try(map(xf[0], xf[1], xf[2]), map(-MathF.Sin(yaw), MathF.Cos(yaw), 0f).Normalized());
        }
        // Every door is tried at 4 before any at 9, so the nearer points are preferred.
        foreach (float back in new[] { 4f, 9f })
            foreach (uint id in LockedDoors)
            {
                ScriptObject door = Obj(scripts, id);
                if (door == null)
                    continue;
                // A point back along the door's local -X and 1 up in local Z; one more unit back
                // gives the facing.
                Vector3 near = ArenaHdWriter.Place(door.Transform, new Vector3(-back, 0f, 1f));
                Vector3 far = ArenaHdWriter.Place(door.Transform, new Vector3(-back - 1f, 0f, 1f));
                Vector3 at = map(near.X, near.Y, near.Z);
                // The direction is the mapped difference of the two points, so it points away from
                // the door.
                Vector3 dir = map(far.X, far.Y, far.Z) - at;
                // Flattened to the horizontal; a zero result falls back to +Z.
                dir.Y = 0f;
                Try(at, dir.LengthSquared > 0f ? dir.Normalized() : Vector3.UnitZ);
            }
        // Empty when no candidate found a floor.
        return res;
    }
}
