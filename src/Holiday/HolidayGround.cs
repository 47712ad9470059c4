/*
 * Lays a snow cover over a room that sees the sky and has little snow of its own, and hands it to
 * the room renderer as an overlay model. Gather sorts the room's drawn triangles into floors and
 * solids. Shape drops the floors onto a grid of columns, links neighbouring ground levels,
 * measures sky, walls and drops, and emits top and rim triangles as a display list. ToModel wraps
 * that list in a one-mesh model textured from the game's snow room. Lists are cached gzipped under
 * a hash of every input, and can be read ahead, built beside the room load, or prebuilt on a
 * background thread; _shapeLock with _shaping keeps two threads from shaping the same cache file
 * at once.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using MphRead;
using MphRecomp.Arenas;
using MphRecomp.Multiplayer;
using MphRecomp.Render;
using OpenTK.Mathematics;

namespace MphRecomp.Holiday;

//Makes the snow on a room that has none.
//
//Several rooms already carry snow. A room with no snow of its own gets some wherever
//the sky is visible.
//
//The drift is the game's snow drawn again: the texture is the game's own.
//
//The texture is tinted toward the Shorelines drift.
public static class HolidayGround
{
    //The version goes in the cache name, the cache is gzipped.
    private const int Version = 10;
    /// <summary>
    /// The room whose model supplies the snow material, texture, palette and texture matrices.
    /// </summary>
    private const string SnowRoom = "UNIT4_RM5";
    private const string SnowMaterial = "lambert_Snow";
    /// <summary>
    /// Matched against the room metadata name; this room is skipped outright.
    /// </summary>
    private const string ShorelinesRoom = "PRIME PHENDRANA SHORELINES";

    /// <summary>
    /// The colour the snow texture's average is tinted toward, in the same units as the pixel
    /// channels Tint averages.
    /// </summary>
    private static readonly Vector3 Shorelines = new(194, 205, 205);

    //A surface counts as ground when it faces up this much.
    private const float Flat = 0.6f;
    /// <summary>
    /// Height the snow surface sits above the floor even where its depth is zero, so it never
    /// fights the floor for the same depth.
    /// </summary>
    private const float Lift = 0.05f;
    /// <summary>
    /// World units per texture repeat: a corner's U and V are its X and Z divided by this.
    /// </summary>
    private const float Tile = 4.0f;

    //Drawn triangles wider than this are left out of the room's mass.
    private const float MaxTriangle = 60.0f;

    //A room keeps its own snow when that snow covers more ground than this.
    private const float SnowFloorArea = 50.0f;

    /// <summary>
    /// Starting column width of the grid; Shape widens it until the grid fits MaxColumns.
    /// </summary>
    private const float Cell = 0.5f;
    private const int MaxColumns = 250000;
    /// <summary>
    /// Largest height difference at which two neighbouring ground levels can be linked; a bridge's
    /// middle columns must also have no ground within this of the bridge.
    /// </summary>
    private const float MaxStep = 0.7f;
    private const int CrevasseColumns = 2;
    /// <summary>
    /// Snow depth on open, flat ground away from walls, before noise.
    /// </summary>
    private const float Depth = 0.22f;
    /// <summary>
    /// How much a drift swells against walls: up to 1 + 0.8 × this beside a wall, plus 0.2 × this
    /// more in a corner.
    /// </summary>
    private const float Drift = 1.6f;
    /// <summary>
    /// Distance from a wall over which the wall swell fades to nothing.
    /// </summary>
    private const float WallReach = 1.8f;
    /// <summary>
    /// A distance to the nearest solid above greater than this counts as nothing above at all;
    /// Above returns about float.MaxValue when it finds nothing.
    /// </summary>
    private const float Open = 1000000f;
    /// <summary>
    /// Depth below which a point counts as bare: triangles are cut where depth crosses this, and
    /// rims end this far below the floor.
    /// </summary>
    private const float Thin = 0.03f;

    /// <summary>
    /// The scene and room the current cover belongs to; Frame clears the cover and the built flag
    /// when either changes.
    /// </summary>
    private static Scene? _scene = null;
    private static int _roomId = -1;
    private static ModelInstance? _cover = null;
    /// <summary>
    /// Set before building so a room that fails or has no snow is not tried again every frame.
    /// </summary>
    private static bool _built = false;
    /// <summary>
    /// Sixteen fixed directions for sky exposure: k 0 to 7 at 55 degrees up, every 45 degrees
    /// round; k 8 to 15 at 30 degrees up, turned half a step (22.5 degrees) between them.
    /// </summary>
    private static readonly Vector3[] SkyRays = [.. Enumerable.Range(0, 16).Select(k => {
            float a = ((k % 8) + (k < 8 ? 0.0f : 0.5f)) * MathF.PI / 4.0f;
            float e = (k < 8 ? 55 : 30) * MathF.PI / 180.0f;
            return new Vector3(MathF.Cos(e) * MathF.Cos(a), MathF.Sin(e), MathF.Cos(e) * MathF.Sin(a));
        } ) ];
    private const float SkyRayLength = 30.0f;
    /// <summary>
    /// Room id of the last read-ahead task, so ReadAheadOnce starts a task only for a new room.
    /// </summary>
    private static int _aheadRoom = -1;

    /// <summary>
    /// Where the cache lives; null turns off read ahead and prebuilding, and CacheDir then falls
    /// back to the temp directory.
    /// </summary>
    public static string? CacheRoot = null;

    /// <summary>
    /// Written first in every cache file; Load refuses a file that does not start with it and the
    /// current Version.
    /// </summary>
    private const uint Magic = 0x574E5348U;

    /// <summary>
    /// Values of side[]: 0 means the direction is linked, WallSide that a wall stops it, DropSide
    /// that the floor ends. A fresh byte array reads as Linked.
    /// </summary>
    private const int Linked = 0;
    private const int WallSide = 1;
    private const int DropSide = 2;

    /// <summary>
    /// What MakeEarly produced beside the room load: Src and List are null when the room gets no
    /// snow, and How is one of "none", "read ahead", "read from the cache" or "built". The two
    /// times are milliseconds after the start.
    /// </summary>
    internal sealed record Early(int RoomId, Source? Src, List<RenderInstruction>? List, int Triangles, string How,
        long GatherMs, long GotMs);

    /// <summary>
    /// A cache file read on a task, kept with its room and path so TakeAhead only hands it to a
    /// build whose cache name matches exactly.
    /// </summary>
    private sealed record Ahead(int RoomId, string Path, List<RenderInstruction> List, int Triangles);

    //What a room's own geometry is taken from: the static model's nodes, and the
    //arena parts the renderer keeps hung below it.
    internal sealed class Source
    {
        /// <summary>
        /// The room model whose header ToModel copies for the snow model.
        /// </summary>
        public Model Room = null!;

        //The snow piles are read from, for a room that has none. Kept loaded as a model:
        //its textures, palette and texture animation are the game's own, and the drift is
        //drawn from it.
        public Model Snow = null!;
        /// <summary>
        /// The snow room's material named by SnowMaterial; its texture and palette ids are used as
        /// they stand in the snow model.
        /// </summary>
        public Material Mat = null!;
        public Texture Tex = null!;
        /// <summary>
        /// Per-channel multiplier from Tint, largest channel 1.
        /// </summary>
        public Vector3 Tint = Vector3.One;
        /// <summary>
        /// The room's X scale; positions are kept scaled and Emit divides by this to write them
        /// back.
        /// </summary>
        public float Scale;
        /// <summary>
        /// Floors are upward ground triangles that may carry snow; Solids are every drawn triangle
        /// plus glass and ceiling, used for roofs, walls and rays.
        /// </summary>
        public readonly List<(Vector3, Vector3, Vector3)> Floors = [];
        public readonly List<(Vector3, Vector3, Vector3)> Solids = [];
        /// <summary>
        /// Brightness of the ground from its vertex colours, 0.3 to 1, applied to every corner's
        /// light.
        /// </summary>
        public float Shade;
        public int RoomId;
        public HolidaySnow.RoofMap Map = null!;
    }

    /// <summary>
    /// Column steps for the four directions: 0 is +X, 1 is -X, 2 is +Z, 3 is -Z. d ^ 1 gives the
    /// opposite direction, which the linking and wall cuts rely on.
    /// </summary>
    private static readonly int[] Di = [1, -1, 0, 0], Dj = [0, 0, 1, -1];

    /// <summary>
    /// Guards _shaping, _worker and _again, and is the monitor Build and MakeEarly wait on while a
    /// prebuild shapes the same cache file.
    /// </summary>
    private static readonly object _shapeLock = new();

    /// <summary>
    /// Default options with no limit on parallelism, used when Shape is given no options.
    /// </summary>
    private static readonly ParallelOptions AllCores = new();

    /// <summary>
    /// The snow room model MakeEarly loads once and keeps for later rooms.
    /// </summary>
    private static Model? _earlySnow = null;
    private static Task<Ahead?>? _ahead = null;
    /// <summary>
    /// The cover model, its display list id and the decoded vertices, from DecodeCoverAhead.
    /// </summary>
    private static Task<(Model, int, float[])>? _coverDecode = null;
    /// <summary>
    /// The cache path a prebuild is shaping right now, or null.
    /// </summary>
    private static string? _shaping = null;
    private static Thread? _worker = null;
    /// <summary>
    /// Rooms queued for another prebuild pass while the worker is still running.
    /// </summary>
    private static List<(RoomMetadata, int)>? _again = null;
    /// <summary>
    /// Stopwatch timestamp of the last MatchPlaying call.
    /// </summary>
    private static long _playingAt = 0;

    //Drawn over every room, if one is drifted: the room being drawn is always the scene's own.
    private static ModelInstance? Overlay(MphRead.Entities.RoomEntity room)
    {
        // The renderer may call this for any room entity, so the cover is only returned while the
        // stored scene's room is the one it was built for.
        if (!HolidaySnow.Enabled || _cover == null || _scene == null || _scene.RoomId != _roomId)
        {
            return null;
        }
        return _cover;
    }

    /// <summary>
    /// Per-frame entry with no early result; it builds the cover on the first call for a room.
    /// </summary>
    public static void Frame(Scene scene)
    {
        Frame(scene, null);
    }

    internal static void Frame(Scene scene, Early? early)
    {
        // Installs the overlay hook every frame; assigning it again is harmless.
        MphRead.Entities.RoomEntity.HostOverlay = Overlay;
        if (!ReferenceEquals(scene, _scene) || scene.RoomId != _roomId)
        {
            _scene = scene;
            _roomId = scene.RoomId;
            _cover = null;
            _built = false;
        }
        if (_built)
        {
            return;
        }
        _built = true;
        try
        {
            // An early result for another room makes Adopt return false, and the room is built
            // here instead.
            if (early == null || !Adopt(scene, early))
            {
                Build(scene);
            }
        }
        catch (Exception e)
        {
            // Any failure only logs; _built is already set, so the room stays bare until the scene
            // or room changes.
            Console.WriteLine($"Holiday ground snow: {e.Message}");
        }
    }

    private static void Build(Scene scene)
    {
        System.Diagnostics.Stopwatch total = new();
        total.Start();
        // Null means no snow for this room; the reason, when there is one, is logged inside
        // Gather.
        Source? src = Gather(scene);
        if (src == null)
        {
            return;
        }
        long gathered = total.ElapsedMilliseconds;
        string path = CachePath(src);
        long keyed = total.ElapsedMilliseconds;
        // A prebuild shaping this exact file would write it soon, so waiting lets the cache read
        // pick it up instead of shaping it twice. PrebuildRoom pulses the monitor when it clears
        // _shaping.
        lock (_shapeLock)
        {
            while (_shaping == path)
            {
                Monitor.Wait(_shapeLock);
            }
        }
        long waited = total.ElapsedMilliseconds;
        // Order of sources: the read-ahead result for this exact path, then the cache file, then
        // shaping and saving.
        bool ahead = TakeAhead(src.RoomId, path, out List<RenderInstruction>? list, out int triangles);
        LastReadAhead = ahead;
        if (!ahead)
        {
            list = Load(path, out triangles);
        }
        bool cached = list != null;
        if (list == null)
        {
            list = Shape(src, out triangles);
            Save(path, src.RoomId, list, triangles);
        }
        long shaped = total.ElapsedMilliseconds;
        long modeled = shaped;
        // An empty list gives no model, and the room keeps a null cover.
        if (triangles > 0)
        {
            Model model = ToModel(src, list);
            modeled = total.ElapsedMilliseconds;
            scene.LoadModel(model, true);
            _cover = new ModelInstance(model);
        }
        Console.WriteLine($"Holiday ground snow: room {src.RoomId}, {triangles} triangles, " +
            $"{(ahead ? "read ahead" : cached ? "read from the cache" : "built")} " +
            $"in {total.ElapsedMilliseconds} ms (reading the room {gathered} ms, key {keyed - gathered}," +
            $" wait {waited - keyed}, {(cached ? "cache" : "build")} {shaped - waited}," +
            $" model {modeled - shaped}, scene {total.ElapsedMilliseconds - modeled})");
    }

    private static Source? Gather(Scene scene)
    {
        // Only the room's first model is snowed over.
        if (scene.Room == null || scene.Room.GetModels().Count == 0)
        {
            return null;
        }
        // The roof map is made elsewhere; one for another room means the sky test is not ready, so
        // nothing is built.
        HolidaySnow.RoofMap? map = HolidaySnow.Map;
        if (map == null || map.RoomId != scene.RoomId)
        {
            return null;
        }
        RoomMetadata? meta = Metadata.GetRoomById(scene.RoomId, true);
        // The snow room model comes from Read's room-model instances here, while MakeEarly and the
        // prebuild read it uncached.
        return Gather(scene.Room.GetModels()[0].Model, meta, scene.RoomId, Read.GetRoomModelInstance(SnowRoom).Model,
            HolidaySnow.HdGlass(scene), HolidaySnow.CeilingFill, map);
    }

    private static Source? Gather(Model room, RoomMetadata? meta, int roomId, Model snow,
        List<(Vector3, Vector3, Vector3)> glass, List<(Vector3, Vector3, Vector3)> ceiling, HolidaySnow.RoofMap map)
    {
        // No open roof-map cell anywhere means every floor is indoors.
        if (!map.AnyOpen)
        {
            Console.WriteLine($"Holiday ground snow: room {roomId} sees no sky, indoors, no snow");
            return null;
        }
        if (meta?.Name == ShorelinesRoom)
        {
            Console.WriteLine("Holiday ground snow: Phendrana Shorelines is snow already, none added");
            return null;
        }
        // The loop does not stop at a match, so when several materials share the name the last one
        // is used.
        int matId = -1;
        for (int i = 0; i < snow.Materials.Count; i++)
        {
            if (snow.Materials[i].Name == SnowMaterial)
            {
                matId = i;
            }
        }
        if (matId == -1)
        {
            return null;
        }
        Source src = new()
        {
            Room = room,
            Snow = snow,
            Mat = snow.Materials[matId],
            Scale = room.Scale.X,
            RoomId = roomId,
            Map = map,
        };
        // The texture is taken from the first recolour, indexed by the material's texture id.
        src.Tex = snow.Recolors[0].Textures[src.Mat.TextureId];
        src.Tint = Tint(snow, src.Mat);
        // Names of every material with a material, texcoord or texture animation in the room; such
        // surfaces are never counted as ground.
        HashSet<string> animated = [];
        foreach (MaterialAnimationGroup group in room.AnimationGroups.Material)
        {
            animated.UnionWith(group.Animations.Keys);
        }
        foreach (TexcoordAnimationGroup group in room.AnimationGroups.Texcoord)
        {
            animated.UnionWith(group.Animations.Keys);
        }
        foreach (TextureAnimationGroup group in room.AnimationGroups.Texture)
        {
            animated.UnionWith(group.Animations.Keys);
        }
        float ownSnowArea = 0;
        float shade = 0;
        float area = 0;
        // Vertices are scaled into world units here so floors, solids, glass and the sky map share
        // one space.
        Matrix4 scale = Matrix4.CreateScale(room.Scale);
        // Echoes rooms count untextured materials as ground as well.
        bool echoes = meta != null && EchoesArena.IsEchoesRoom(meta.Name);
        foreach (Node node in room.Nodes)
        {
            if (!HolidaySnow.Drawn(room, node))
            {
                continue;
            }
            // Each node's first mesh is at half its MeshId, and its meshes follow in order.
            int start = node.MeshId / 2;
            for (int m = 0; m < node.MeshCount; m++)
            {
                Mesh mesh = room.Meshes[start + m];
                if (!mesh.Visible)
                {
                    continue;
                }
                Material mat = room.Materials[mesh.MaterialId];
                // Ground is a normal-render-mode material that is textured (or in an Echoes room),
                // not animated, and whose name contains none of the listed parts, case ignored.
                bool ground = mat.RenderMode == RenderMode.Normal && (mat.TextureId != -1 || echoes)
                    && !animated.Contains(mat.Name) && !Has(mat.Name, "lava") && !Has(mat.Name, "water")
                    && !Has(mat.Name, "acid") && !Has(mat.Name, "ice") && !Has(mat.Name, "glass")
                    && !Has(mat.Name, "light") && !Has(mat.Name, "glow");
                // A floor whose material name contains "snow" adds to the room's own snow area
                // instead of becoming a floor.
                bool ownSnow = Has(mat.Name, "snow");
                // Decoded as flat floats, 13 per vertex and three vertices per triangle; a
                // trailing partial triangle is skipped by the loop bound.
                float[] v = DsDisplayList.Decode(room, mesh, true, false);
                const int stride = 13;
                for (int i = 0; i + 3 * stride <= v.Length; i += 3 * stride)
                {
                    Vector3 a = Vector3.TransformPosition(new Vector3(v[i], v[i + 1], v[i + 2]), scale);
                    Vector3 b = Vector3.TransformPosition(new Vector3(v[i + stride], v[i + stride + 1], v[i + stride + 2]), scale);
                    Vector3 c = Vector3.TransformPosition(new Vector3(v[i + 2 * stride], v[i + 2 * stride + 1], v[i + 2 * stride + 2]), scale);
                    Vector3 cross = Vector3.Cross(b - a, c - a);
                    Vector3 min = Vector3.ComponentMin(a, Vector3.ComponentMin(b, c));
                    Vector3 max = Vector3.ComponentMax(a, Vector3.ComponentMax(b, c));
                    // Degenerate triangles and those wider than MaxTriangle in X or Z are dropped
                    // from both lists.
                    if (cross.LengthSquared < 1e-8f || max.X - min.X > MaxTriangle || max.Z - min.Z > MaxTriangle)
                    {
                        continue;
                    }
                    // Every triangle that gets here is a solid, whatever its material or slope.
                    src.Solids.Add((a, b, c));
                    float triArea = cross.Length / 2;
                    cross.Normalize();
                    // Triangles facing up less than Flat (normal Y 0.6) are walls or ceilings for
                    // the snow, not ground.
                    if (!ground || cross.Y < Flat)
                    {
                        continue;
                    }
                    if (ownSnow)
                    {
                        ownSnowArea += triArea;
                    }
                    else
                    {
                        src.Floors.Add((a, b, c));
                        for (int k = 0; k < 3; k++)
                        {
                            int o = i + k * stride;
                            // Each corner adds a third of the triangle's area times its
                            // brightness: when the float at offset 9 is 1, the luminance 0.3R +
                            // 0.59G + 0.11B of offsets 6 to 8, else 1.
                            shade += triArea / 3 * (v[o + 9] == 1 ? 0.3f * v[o + 6] + 0.59f * v[o + 7] + 0.11f * v[o + 8] : 1);
                        }
                        area += triArea;
                    }
                }
            }
        }
        // Glass counts as solid, and as floor when it faces up or down by at least Flat, since its
        // winding is not relied on.
        foreach ((Vector3 a, Vector3 b, Vector3 c) in glass)
        {
            Vector3 cross = Vector3.Cross(b - a, c - a);
            if (cross.LengthSquared < 1e-8f)
            {
                continue;
            }
            src.Solids.Add((a, b, c));
            if (MathF.Abs(cross.Normalized().Y) >= Flat)
            {
                src.Floors.Add((a, b, c));
            }
        }
        // Ceiling triangles only block sky and rays; they never carry snow.
        src.Solids.AddRange(ceiling);
        // Example: 80 square units of the room's own snow beats 50, and the room is left as it is.
        if (src.Floors.Count == 0 || ownSnowArea > SnowFloorArea)
        {
            Console.WriteLine($"Holiday ground snow: room {roomId}, none ({(src.Floors.Count == 0 ? "no floors"
                : $"its own snow on the ground, {ownSnowArea:0} sq units")})");
            return null;
        }
        // Example: an area-weighted brightness of 0.5 gives 0.3 + 0.375 = 0.675; ground with no
        // vertex colour averages 1 and gives 1.05, capped at 1.
        src.Shade = MathF.Min(1, 0.3f + 0.75f * shade / area);
        return src;
    }

    private static Vector3 Tint(Model snow, Material mat)
    {
        try
        {
            Vector3 sum = Vector3.Zero;
            int count = 0;
            // Averages the opaque pixels of the material's texture in its palette, frame 0.
            foreach (ColorRgba pixel in snow.GetPixels(mat.TextureId, mat.PaletteId, 0))
            {
                if (pixel.Alpha > 0)
                {
                    sum += new Vector3(pixel.Red, pixel.Green, pixel.Blue);
                    count++;
                }
            }
            // A texture with no opaque pixels or a zero channel keeps the white tint, avoiding a
            // division by zero below.
            if (count == 0 || sum.X <= 0 || sum.Y <= 0 || sum.Z <= 0)
            {
                return Vector3.One;
            }
            // Example: an average of (200, 200, 200) gives (0.97, 1.025, 1.025), and dividing by
            // 1.025 gives about (0.946, 1, 1); the tint only ever darkens channels.
            Vector3 tint = Shorelines / (sum / count);
            return tint / MathF.Max(tint.X, MathF.Max(tint.Y, tint.Z));
        }
        catch (Exception)
        {
            return Vector3.One;
        }
    }

    /// <summary>
    /// Runs the Gather and cache-or-shape steps with data read beside the room load, without a
    /// Scene; Frame later passes the result to Adopt, which only makes the model.
    /// </summary>
    internal static Early? MakeEarly(Model room, RoomMetadata meta, List<(Vector3, Vector3, Vector3)> glass,
        List<(Vector3, Vector3, Vector3)> ceiling, HolidaySnow.RoofMap map)
    {
        System.Diagnostics.Stopwatch total = new();
        total.Start();
        // The uncached snow model is kept in _earlySnow, so it is read once for all rooms that
        // take this path.
        Model? snow = _earlySnow;
        if (snow == null)
        {
            RoomMetadata? drift = Metadata.GetRoomByName(SnowRoom).Item1;
            if (drift != null)
            {
                _earlySnow = snow = Read.ReadRoomModelUncached(drift);
            }
        }
        if (snow == null)
        {
            return null;
        }
        Source? src = Gather(room, meta, meta.Id, snow, glass, ceiling, map);
        long gathered = total.ElapsedMilliseconds;
        if (src == null)
        {
            // A room with no snow still returns an Early, so Adopt logs it and Build does not run
            // for it again.
            return new Early(meta.Id, null, null, 0, "none", gathered, gathered);
        }
        string path = CachePath(src);
        // The same wait as in Build, so a prebuild shaping this file finishes before the cache is
        // read.
        lock (_shapeLock)
        {
            while (_shaping == path)
            {
                Monitor.Wait(_shapeLock);
            }
        }
        bool ahead = TakeAhead(src.RoomId, path, out var list, out var triangles);
        if (!ahead)
        {
            list = Load(path, out triangles);
        }
        string how = ahead ? "read ahead" : list != null ? "read from the cache" : "built";
        if (list == null)
        {
            list = Shape(src, out triangles);
            Save(path, src.RoomId, list, triangles);
        }
        return new Early(meta.Id, src, list, triangles, how, gathered, total.ElapsedMilliseconds);
    }

    private static bool Adopt(Scene scene, Early early)
    {
        // An early result made for another room is ignored, and Frame builds the room itself.
        if (early.RoomId != scene.RoomId)
        {
            return false;
        }
        System.Diagnostics.Stopwatch total = new();
        total.Start();
        // How is only ever set from the three strings in MakeEarly, so this comparison tells a
        // read-ahead apart.
        LastReadAhead = early.How == "read ahead";
        Source? src = early.Src;
        // Adopt returns true even when there is nothing to draw, so the room is not built a second
        // time.
        if (src != null && early.List != null && early.Triangles > 0)
        {
            Model model = ToModel(src, early.List);
            scene.LoadModel(model, true);
            _cover = new ModelInstance(model);
        }
        Console.WriteLine($"Holiday ground snow: room {early.RoomId}, {early.Triangles} triangles, {early.How}" +
            $" beside the room load in {early.GotMs} ms (reading the room {early.GatherMs}, {(early.How == "built" ? "build" : "cache")} {early.GotMs - early.GatherMs}), model + scene {total.ElapsedMilliseconds} ms after it");
        return true;
    }

    /// <summary>
    /// Starts a read-ahead only when none is held or the held one is for another room; DropAhead
    /// clears it, so the next call starts one again.
    /// </summary>
    internal static void ReadAheadOnce(RoomMetadata meta)
    {
        if (_ahead == null || _aheadRoom != meta.Id)
        {
            ReadAhead(meta);
        }
    }

    public static void ReadAhead(RoomMetadata meta)
    {
        if (!HolidaySnow.Enabled || CacheRoot == null)
        {
            return;
        }
        // The same Battle layer mask PrebuildRooms lists first, so the table key built below
        // matches a prebuilt entry for that layer.
        int mask = SceneSetup.GetNodeLayer(GameMode.Battle, meta.NodeLayer, 4);
        _aheadRoom = meta.Id;
        // Runs on the thread pool; TakeAhead later blocks on its result, so a build never sees a
        // half-read list.
        _ahead = Task.Run(() => {
            System.Diagnostics.Stopwatch total = new();
            total.Start();
            try
            {
                if (Directory.Exists(CacheDir))
                {
                    //The prebuilt table names the one file this room would have in the cache.
                    string tablePath = Path.Combine(CacheDir, "prebuilt.txt");
                    // Same key as PrebuildAll writes: version, room name, layer mask and file
                    // stamp, then a tab. An edited room file changes the stamp and misses the
                    // table.
                    string key = $"{Version}|{meta.Name}|{mask}|{Stamp(meta)}\t";
                    // LastOrDefault takes the newest of several lines for the same key.
                    string? name = File.Exists(tablePath)
                        ? File.ReadLines(tablePath).LastOrDefault(l => l.StartsWith(key, StringComparison.Ordinal)) : null;
                    //An empty name records a room with no triangles to write.
                    if (name != null && name.Length == key.Length)
                    {
                        return null;
                    }
                    // With no table line, a single cache file for this room and version is taken;
                    // zero or several leave the read to Build.
                    string[] files = name == null ? Directory.GetFiles(CacheDir, $"{meta.Id}_v{Version}_*.bin") : [];
                    if (name == null && files.Length != 1)
                    {
                        return null;
                    }
                    // With a table line, the file name is the text after the key.
                    string path = name == null ? files[0] : Path.Combine(CacheDir, name[key.Length..]);
                    List<RenderInstruction>? list = Load(path, out int triangles);
                    Console.WriteLine($"Holiday ground snow: {meta.Name} read ahead for the menus, " +
                                      $"{triangles} triangles in {total.ElapsedMilliseconds} ms");
                    return list == null ? null : new Ahead(meta.Id, path, list, triangles);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Holiday ground snow: {meta.Name} not read ahead ({e.Message})");
            }
            return null;
        } );
    }

    public static void DropAhead()
    {
        _ahead = null;
    }

    public static bool LastReadAhead { get; private set; }

    private static bool TakeAhead(int roomId, string path, out List<RenderInstruction>? list, out int triangles)
    {
        list = null;
        triangles = 0;
        // _ahead is read once so the task used below cannot change under this method.
        Task<Ahead?>? task = _ahead;
        if (task == null)
        {
            return false;
        }
        Ahead? ahead;
        try
        {
            // Blocks until the read-ahead finishes; a faulted task gives no result rather than an
            // exception.
            ahead = task.Result;
        }
        catch (AggregateException)
        {
            ahead = null;
        }
        // The path holds the hash of every input, so a file read ahead for other layers or an
        // older stamp is not taken.
        if (ahead == null || ahead.RoomId != roomId || ahead.Path != path)
        {
            return false;
        }
        // Taken results are cleared so they are used once.
        _ahead = null;
        list = ahead.List;
        triangles = ahead.Triangles;
        return true;
    }

    public static void DecodeCoverAhead(Scene scene)
    {
        // Only the current room's cover is decoded, and only while snow is on.
        Model? model = HolidaySnow.Enabled && ReferenceEquals(scene, _scene) && scene.RoomId == _roomId
            ? _cover?.Model : null;
        if (model == null || model.Meshes.Count != 1)
        {
            _coverDecode = null;
            return;
        }
        Mesh mesh = model.Meshes[0];
        // The mesh's display-list id travels with the vertices so TakeCoverVerts can check they
        // belong to the mesh asked about.
        _coverDecode = Task.Run(() => (model, mesh.DlistId, DsDisplayList.Decode(model, mesh, true, false)));
    }

    /// <summary>
    /// Hands back the vertices DecodeCoverAhead decoded, or null when none were started, the cover
    /// changed, or the mesh differs; a null tells the caller to decode itself.
    /// </summary>
    public static float[]? TakeCoverVerts(Model model, Mesh mesh)
    {
        Task<(Model, int, float[])>? task = _coverDecode;
        // A request for any model other than the current cover leaves the pending decode in place.
        if (task == null || !ReferenceEquals(model, _cover?.Model))
        {
            return null;
        }
        _coverDecode = null;
        try
        {
            (Model decoded, int dlist, float[] verts) = task.Result;
            return ReferenceEquals(decoded, model) && dlist == mesh.DlistId ? verts : null;
        }
        catch (AggregateException)
        {
            return null;
        }
    }

    private static uint Tex(float texels)
    {
        // Texture coordinates in sixteenths of a texel, clamped to 16-bit signed and kept as its
        // low 16 bits. Example: 2.5 texels gives 40.
        return (ushort)(short)Math.Clamp((int)MathF.Round(texels * 16), short.MinValue, short.MaxValue);
    }

    private static uint Ten(float v)
    {
        // A normal component as 10-bit signed, 512 per unit, clamped to -512..511 and masked to
        // its low 10 bits. Example: 1 gives 511, -1 gives 512.
        return (uint)(Math.Clamp((int)MathF.Round(v * 512), -512, 511) & 1023);
    }

    private static uint Fx(float v)
    {
        // A coordinate at 4096 per unit, clamped to 16-bit signed and masked to 16 bits. Example:
        // 1.5 gives 6144; anything beyond about ±8 clamps.
        return (ushort)(short)Math.Clamp((int)MathF.Round(v * 4096), short.MinValue, short.MaxValue);
    }

    /// <summary>
    /// With CacheRoot unset, the cache falls back to a folder under the temp path.
    /// </summary>
    private static string CacheDir => Path.Combine(CacheRoot ?? Path.Combine(Path.GetTempPath(), "SecondHunt"),
        "holiday_snow");

    //The ground's scale, shade and tint, the texture's size, and every triangle the grid
    //reads -- anything that changes which vertices come out changes the name.
    private static string CachePath(Source src)
    {
        // A 64-bit xor-then-multiply hash fed one byte at a time, low byte first, over every
        // float's bits.
        ulong hash = 14695981039346656037UL;
        Float(Version);
        Float(src.Scale);
        Float(src.Shade);
        Float(src.Tint.X);
        Float(src.Tint.Y);
        Float(src.Tint.Z);
        Float(src.Tex.Width);
        Float(src.Tex.Height);
        Tris(src.Floors);
        Tris(src.Solids);
        // The room id and Version lead the name so Save can find and delete this room's files from
        // other versions.
        return Path.Combine(CacheDir, $"{src.RoomId}_v{Version}_{hash:x16}.bin");

        void Float(float f)
        {
            // Hashing the exact bits means any change, however small, gives a new name.
            uint bits = (uint)BitConverter.SingleToInt32Bits(f);
            for (int i = 0; i < 4; i++)
            {
                hash = (hash ^ ((bits >> (8 * i)) & 0xFF)) * 1099511628211UL;
            }
        }

        void Tris(List<(Vector3, Vector3, Vector3)> tris)
        {
            // The count goes in before the triangles, so lists that only split differently between
            // floors and solids still hash apart.
            Float(tris.Count);
            foreach ((Vector3 a, Vector3 b, Vector3 c) in tris)
            {
                Float(a.X);
                Float(a.Y);
                Float(a.Z);
                Float(b.X);
                Float(b.Y);
                Float(b.Z);
                Float(c.X);
                Float(c.Y);
                Float(c.Z);
            }
        }
    }

    private static List<RenderInstruction>? Load(string path, out int triangles)
    {
        triangles = 0;
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            byte[] data;
            // The whole file is unzipped into memory before parsing, and every read is
            // bounds-checked, so a short file lands in the catch.
            using (GZipStream gzip = new(File.OpenRead(path), CompressionMode.Decompress))
            using (MemoryStream stream = new())
            {
                gzip.CopyTo(stream);
                // GetBuffer can be longer than the data, so it is trimmed to the stream length.
                data = stream.GetBuffer();
                Array.Resize(ref data, (int)stream.Length);
            }
            int at = 0;
            uint U32()
            {
                uint value = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at, 4));
                at += 4;
                return value;
            }
            // A file from another version or with a wrong header counts as absent, and the room is
            // shaped again.
            if (U32() != Magic || U32() != Version)
            {
                return null;
            }
            triangles = (int)U32();
            int count = (int)U32();
            List<RenderInstruction> list = new(count);
            // Instructions with at most two arguments repeat often, so equal ones share one
            // object; the argument count is put in the key's top bits so, say, a zero-argument and
            // a one-argument 0 differ.
            Dictionary<(uint, uint, uint), RenderInstruction> shared = [];
            for (int i = 0; i < count; i++)
            {
                uint code = U32();
                // The argument count is one byte, matching what Save writes.
                int args = data[at++];
                if (args <= 2)
                {
                    uint a = args > 0 ? U32() : 0;
                    uint b = args > 1 ? U32() : 0;
                    (uint, uint, uint) key = (code | (uint)(args << 28), a, b);
                    if (!shared.TryGetValue(key, out RenderInstruction instruction))
                    {
                        uint[] values = args == 0 ? [] : args == 1 ? [a] : [a, b];
                        instruction = RenderInstruction.HostUnchecked((InstructionCode)code, values);
                        shared[key] = instruction;
                    }
                    list.Add(instruction);
                }
                else
                {
                    uint[] values = new uint[args];
                    for (int r = 0; r < args; r++)
                    {
                        values[r] = U32();
                    }
                    list.Add(RenderInstruction.HostUnchecked((InstructionCode)code, values));
                }
            }
            return list;
        }
        catch (Exception e)
        {
            // A corrupt or truncated file is treated as a cache miss.
            Console.WriteLine($"Holiday ground snow: cache unreadable ({e.Message}), building again");
            triangles = 0;
            return null;
        }
    }

    private static void Save(string path, int roomId, List<RenderInstruction> list, int triangles)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            // Deletes this room's files from other versions; files of the current version are
            // kept, since other layer masks have their own names.
            foreach (string old in Directory.GetFiles(CacheDir, $"{roomId}_*.bin"))
            {
                if (!Path.GetFileName(old).StartsWith($"{roomId}_v{Version}_", StringComparison.Ordinal))
                {
                    File.Delete(old);
                }
            }
            // Writing to a per-thread temp file and then moving it means the cache name only ever
            // points at a finished file, and two threads saving the same room do not share a temp.
            string temp = $"{path}.{Environment.CurrentManagedThreadId}.tmp";
            using (BinaryWriter writer = new(new GZipStream(File.Create(temp), CompressionLevel.Fastest)))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(triangles);
                writer.Write(list.Count);
                foreach (RenderInstruction instruction in list)
                {
                    writer.Write((uint)instruction.Code);
                    writer.Write((byte)instruction.Arguments.Count);
                    foreach (uint arg in instruction.Arguments)
                    {
                        writer.Write(arg);
                    }
                }
            }
            // The move overwrites a file another thread may have finished meanwhile; both have the
            // same inputs by their name.
            File.Move(temp, path, true);
        }
        catch (Exception e)
        {
            Console.WriteLine($"Holiday ground snow: cache not written ({e.Message})");
        }
    }

    //The sizes and times of the room's own files, so an edited room's drift is rebuilt
    //rather than read back stale.
    private static string Stamp(RoomMetadata meta)
    {
        StringBuilder s = new();
        // Each path that is set adds "size:ticks," or "-," when the file is missing; an unset path
        // adds nothing.
        foreach (string? p in new[] { meta.ModelPath, meta.CollisionPath, meta.TexturePath })
        {
            if (p == null)
            {
                continue;
            }
            // First Hunt and hybrid rooms are looked up under their own file system.
            FileInfo f = new(Paths.Combine(meta.FirstHunt || meta.Hybrid ? Paths.FhFileSystem : Paths.FileSystem, p));
            s.Append(!f.Exists ? "-," : $"{f.Length}:{f.LastWriteTimeUtc.Ticks},");
        }
        // Echoes rooms also stamp their arena.bin when the room has a directory for it.
        if (EchoesArena.IsEchoesRoom(meta.Name))
        {
            string? d = EchoesArena.HdDir(meta.Name);
            if (d != null)
            {
                FileInfo f = new(Path.Combine(d, $"arena.bin"));
                s.Append(!f.Exists ? "-" : $"{f.Length}:{f.LastWriteTimeUtc.Ticks}");
            }
        }
        return s.ToString();
    }

    public static bool Prebuilding
    {
        get {
            // True while a prebuild thread is running, including while it waits out a match.
            lock (_shapeLock)
            {
                return _worker != null;
            }
        }
    }

    public static void MatchPlaying()
    {
        // Marks a match as running; the prebuild worker pauses until no call has come for three
        // seconds.
        Interlocked.Exchange(ref _playingAt, System.Diagnostics.Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// The prebuild loop checks this before each room and sleeps a second at a time while it is
    /// true.
    /// </summary>
    private static bool Playing => System.Diagnostics.Stopwatch.GetElapsedTime(
        Interlocked.Read(ref _playingAt)).TotalSeconds < 3;

    /// <summary>
    /// Starts one background pass over every room; with again set and a pass already running, the
    /// freshly listed rooms are queued for one more pass, and a later queued list replaces an
    /// earlier one.
    /// </summary>
    public static void Prebuild(bool again = false)
    {
        if (!HolidaySnow.Enabled || CacheRoot == null)
        {
            return;
        }
        try
        {
            if (!Directory.Exists(Paths.FileSystem))
            {
                return;
            }
        }
        catch (Exception)
        {
            return;
        }
        List<(RoomMetadata, int)> rooms;
        try
        {
            rooms = PrebuildRooms();
        }
        catch (Exception r)
        {
            Console.WriteLine($"Holiday ground snow: no rooms to build ahead ({r.Message})");
            return;
        }
        lock (_shapeLock)
        {
            // Only one worker runs at a time; _worker is cleared by the worker itself under the
            // same lock.
            if (_worker != null)
            {
                if (again)
                {
                    _again = rooms;
                }
                return;
            }
            // A background thread at below-normal priority does not hold the process open and
            // yields to the game.
            _worker = new Thread(() => PrebuildAll(rooms))
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "holiday snow",
            };
            _worker.Start();
        }
    }

    private static List<(RoomMetadata, int)> PrebuildRooms()
    {
        List<(RoomMetadata, int)> rooms = [];
        // Each match arena at every distinct layer mask from Battle and Capture with 4 and with 2.
        foreach (RoomMetadata m in MatchArenas.All)
        {
            foreach (int l in new[] {
                         SceneSetup.GetNodeLayer(GameMode.Battle, m.NodeLayer, 4),
                         SceneSetup.GetNodeLayer(GameMode.Battle, m.NodeLayer, 2),
                         SceneSetup.GetNodeLayer(GameMode.Capture, m.NodeLayer, 4),
                         SceneSetup.GetNodeLayer(GameMode.Capture, m.NodeLayer, 2),
                     } .Distinct())
            {
                rooms.Add((m, l));
            }
        }
        foreach (RoomMetadata m in Metadata.RoomList)
        {
            // Single-player rooms are every room that is not multiplayer, First Hunt or hybrid, at
            // the one SinglePlayer layer.
            if (m.Multiplayer || m.FirstHunt || m.Hybrid)
            {
                continue;
            }
            rooms.Add((m, SceneSetup.GetNodeLayer(GameMode.SinglePlayer, m.NodeLayer, 1)));
        }
        return rooms;
    }

    private static void PrebuildAll(List<(RoomMetadata, int)> rooms)
    {
        // Repeats while Prebuild has queued another list, then clears _worker and stops.
        while (true)
        {
            System.Diagnostics.Stopwatch total = System.Diagnostics.Stopwatch.StartNew();
            int built = 0;
            int done = 0;
            int failed = 0;
            try
            {
                // The table maps a key of version, name, layer mask and stamp to the cache file
                // name, or to an empty name for a room with no snow.
                string tablePath = Path.Combine(CacheDir, "prebuilt.txt");
                Dictionary<string, string> table = [];
                if (File.Exists(tablePath))
                {
                    foreach (string line in File.ReadAllLines(tablePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0)
                        {
                            // Lines without a tab, or starting with one, are skipped.
                            table[line[..tab]] = line[(tab + 1)..];
                        }
                    }
                }
                // A quarter of the cores, at least one, so shaping in the background leaves the
                // rest to the game.
                ParallelOptions cores = new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 4) };
                Model? snow = null;
                foreach ((RoomMetadata meta, int mask) in rooms)
                {
                    if (!HolidaySnow.Enabled)
                    {
                        break;
                    }
                    // Waits between rooms, never in the middle of one.
                    while (Playing)
                    {
                        Thread.Sleep(1000);
                    }
                    string key = $"{Version}|{meta.Name}|{mask}|{Stamp(meta)}";
                    // A room is done when its table name is empty or its file still exists; a
                    // deleted file is built again.
                    if (table.TryGetValue(key, out string? name)
                        && (name.Length == 0 || File.Exists(Path.Combine(CacheDir, name))))
                    {
                        done++;
                        continue;
                    }
                    try
                    {
                        // The snow model is read once for the whole pass, and only when some room
                        // needs building.
                        if (snow == null)
                        {
                            RoomMetadata? drift = Metadata.GetRoomByName(SnowRoom).Item1;
                            if (drift != null)
                            {
                                snow = Read.ReadRoomModelUncached(drift);
                            }
                        }
                        // One failing room is counted and logged, and the pass moves on.
                        table[key] = PrebuildRoom(meta, mask, snow!, cores, ref built);
                        Directory.CreateDirectory(CacheDir);
                        // The whole table is rewritten after each room, so progress survives the
                        // process stopping part way.
                        File.WriteAllLines(tablePath, table.Select(p => p.Key + "\t" + p.Value));
                    }
                    catch (Exception e)
                    {
                        failed++;
                        Console.WriteLine($"Holiday ground snow: {meta.Name} not built ahead ({e.Message})");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Holiday ground snow: building ahead stopped ({e.Message})");
            }
            Console.WriteLine($"Holiday ground snow: built ahead, {built} rooms built, {done} already done, " +
                $"{failed} failed, {total.ElapsedMilliseconds} ms");
            // _worker is cleared under the lock so a Prebuild call racing this check either queues
            // its list here or starts a fresh worker.
            lock (_shapeLock)
            {
                if (_again == null)
                {
                    _worker = null;
                    break;
                }
                rooms = _again;
                _again = null;
            }
        }
    }

    internal static HolidaySnow.RoofMap SkyMap(RoomMetadata meta, int mask, out Model room,
        out List<(Vector3, Vector3, Vector3)> glass, out List<(Vector3, Vector3, Vector3)> ceiling)
    {
        return SkyMap(meta, mask, out room, out glass, out ceiling, out _, out _, out _);
    }

    internal static HolidaySnow.RoofMap SkyMap(RoomMetadata meta, int mask, out Model room,
        out List<(Vector3, Vector3, Vector3)> glass, out List<(Vector3, Vector3, Vector3)> ceiling,
        out List<(Vector3, Vector3, Vector3)> tris, out List<sbyte> facing, out List<Vector3> sky)
    {
        // A fresh, uncached read, so filtering its nodes does not touch the model the game draws.
        room = Read.ReadRoomModelUncached(meta);
        room.FilterNodes(mask);
        // In this one room node 46 is switched off before the triangles are read.
        if (meta.Name == "UNIT2_C6")
        {
            room.Nodes[46].Enabled = false;
        }
        // The collision info is passed on when it is the MPH kind and is null otherwise.
        MphRead.Formats.Collision.MphCollisionInfo? info =
            MphRead.Formats.Collision.Collision.GetCollision(meta, mask).Info as MphRead.Formats.Collision.MphCollisionInfo;
        glass = HolidaySnow.ReadGlass(meta.Name);
        // Starts empty and goes to BuildMap last; Gather adds whatever it then holds to the
        // solids.
        ceiling = [];
        facing = [];
        sky = [];
        // The drawn triangles, whether each faces the sky, and the sky triangles feed BuildMap;
        // facing and sky are filled by DrawnTris.
        tris = HolidaySnow.DrawnTris(room, glass, facing, sky);
        return HolidaySnow.BuildMap(meta.Id, tris, facing, HolidaySnow.DrawsSky(meta, sky, info, Vector3.Zero),
            HolidaySnow.CeilingSource(meta, info), Vector3.Zero, ceiling);
    }

    private static string PrebuildRoom(RoomMetadata meta, int mask, Model snow, ParallelOptions cores, ref int built)
    {
        // The room is read and mapped the same way the game prepares it, so the cache name hashes
        // to the one a live build would look for.
        HolidaySnow.RoofMap map = SkyMap(meta, mask, out Model room, out var glass, out var ceiling);
        Source? src = Gather(room, meta, meta.Id, snow, glass, ceiling, map);
        if (src == null)
        {
            // An empty name is written to the table and tells ReadAhead the room has no snow.
            return "";
        }
        string path = CachePath(src);
        // A file from an earlier pass or a live build is reused, and only its name is recorded.
        if (File.Exists(path))
        {
            return Path.GetFileName(path);
        }
        // Publishing the path makes Build and MakeEarly on other threads wait rather than shape
        // the same file.
        lock (_shapeLock)
        {
            _shaping = path;
        }
        try
        {
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            List<RenderInstruction> list = Shape(src, out int triangles, cores);
            Save(path, src.RoomId, list, triangles);
            built++;
            Console.WriteLine($"Holiday ground snow: built ahead {meta.Name} (layers {mask:x}), {triangles} triangles " +
                $"in {watch.ElapsedMilliseconds} ms");
        }
        finally
        {
            // Cleared and pulsed even when shaping throws, so no waiter is left blocked.
            lock (_shapeLock)
            {
                _shaping = null;
                Monitor.PulseAll(_shapeLock);
            }
        }
        return Path.GetFileName(path);
    }

    private static List<RenderInstruction> Shape(Source src, out int triangles, ParallelOptions? cores = null)
    {
        System.Diagnostics.Stopwatch total = System.Diagnostics.Stopwatch.StartNew();
        List<(Vector3, Vector3, Vector3)> floors = src.Floors;
        // Bounds of the floors only; solids outside them are never bucketed into columns.
        Vector3 min = new(float.MaxValue);
        Vector3 max = new(float.MinValue);
        foreach ((Vector3 fa, Vector3 fb, Vector3 fc) in floors)
        {
            min = Vector3.ComponentMin(min, Vector3.ComponentMin(fa, Vector3.ComponentMin(fb, fc)));
            max = Vector3.ComponentMax(max, Vector3.ComponentMax(fa, Vector3.ComponentMax(fb, fc)));
        }
        float cell = Cell;
        // Example: floors 400 units square give 800 × 800 = 640000 columns at 0.5; widening by
        // 1.25 three times reaches about 0.977, and about 409 × 409 = 167772, which fits.
        while ((max.X - min.X) / cell * ((max.Z - min.Z) / cell) > MaxColumns)
        {
            cell *= 1.25f;
        }
        float x0 = min.X;
        float z0 = min.Z;
        // The +1 keeps the maximum edge inside the last column.
        int w = (int)MathF.Floor((max.X - x0) / cell) + 1;
        int h = (int)MathF.Floor((max.Z - z0) / cell) + 1;
        // Triangle indices per column, by bounding box; solids skip near-vertical triangles, since
        // YAt finds no height on them.
        List<int>?[] floorCol = Columns(floors, false);
        List<int>?[] solidCol = Columns(src.Solids, true);
        List<float> nodeX = [];
        List<float> nodeZ = [];
        List<float> nodeY = [];
        List<float> slope = [];
        // Offsets into the flat point lists per column; the extra last entry lets first[c + 1] end
        // every column, the last one included.
        int[] first = new int[w * h + 1];
        List<(float, float)>?[] levels = new List<(float, float)>?[w * h];

        //The levels of ground under each column's centre, with how much each faces up.
        for (int j = 0; j < h; j++)
        {
            for (int i = 0; i < w; i++)
            {
                List<int>? col = floorCol[j * w + i];
                if (col == null)
                {
                    continue;
                }
                float x = x0 + (i + 0.5f) * cell;
                float z = z0 + (j + 0.5f) * cell;
                List<(float, float)> found = [];
                foreach (int t in col)
                {
                    // YAt gives the floor height at the column centre, so a level is sampled only
                    // where a floor actually covers the centre.
                    if (YAt(floors[t], x, z, out float y))
                    {
                        (Vector3 a, Vector3 b, Vector3 c) = floors[t];
                        // The second value is how much the floor faces up, Abs so glass counts
                        // either way round.
                        found.Add((y, MathF.Abs(Vector3.Cross(b - a, c - a).Normalized().Y)));
                    }
                }
                found.Sort((p, q) => p.Item1.CompareTo(q.Item1));
                // Walks down from the top, dropping the lower of two levels less than 0.12 apart.
                // Example: 1.00, 1.05, 3.0 becomes 1.05, 3.0; this folds the double hit on an edge
                // two triangles share.
                for (int k = found.Count - 2; k >= 0; k--)
                {
                    if (found[k + 1].Item1 - found[k].Item1 < 0.12f)
                    {
                        found.RemoveAt(k);
                    }
                }
                levels[j * w + i] = found.Count > 0 ? found : null;
            }
        }

        //Narrow gaps between two flat levels at about the same height are bridged.
        List<(int, float)> bridges = [];
        // Finds gaps of one or two columns in +X and +Z from each flat level; looking one way
        // finds each gap once.
        for (int j = 0; j < h; j++)
        {
            for (int i = 0; i < w; i++)
            {
                List<(float, float)>? here = levels[j * w + i];
                if (here == null)
                {
                    continue;
                }
                foreach (var (y, up) in here)
                {
                    // Only flat levels (facing up at least Flat) start or end a bridge.
                    if (up < Flat)
                    {
                        continue;
                    }
                    for (int d = 0; d < 4; d += 2)
                    {
                        for (int gap = 1; gap <= 2; gap++)
                        {
                            // gap is the number of columns between; the far column is gap + 1
                            // steps away and must lie inside the grid.
                            int fi = i + Di[d] * (gap + 1);
                            int fj = j + Dj[d] * (gap + 1);
                            if (fi >= w || fj >= h)
                            {
                                continue;
                            }
                            List<(float, float)>? far = levels[fj * w + fi];
                            if (far == null)
                            {
                                continue;
                            }
                            float farY = float.NaN;
                            foreach (var (fy, fu) in far)
                            {
                                // The far side must be flat and within 0.25 in height; the last
                                // such level in the sorted list wins.
                                if (fu >= Flat && MathF.Abs(fy - y) < 0.25f)
                                {
                                    farY = fy;
                                }
                            }
                            if (float.IsNaN(farY))
                            {
                                continue;
                            }
                            bool clear = true;
                            // Each middle column is checked at the height interpolated between the
                            // two ends. Example: 2.0 to 2.1 over two middle columns checks 2.033
                            // and 2.067.
                            for (int s = 1; s <= gap & clear; s++)
                            {
                                int col = (j + Dj[d] * s) * w + i + Di[d] * s;
                                float at = Lerp(y, farY, s / (gap + 1f));
                                bool under = false;
                                List<(float, float)>? mid = levels[col];
                                if (mid != null)
                                {
                                    foreach (var (my, _) in mid)
                                    {
                                        // Ground within MaxStep below the bridge height, or
                                        // anywhere above it, means the gap is not a crack, and the
                                        // bridge is off.
                                        if (my > at - MaxStep)
                                        {
                                            clear = false;
                                        }
                                        else if (my > at - 3f)
                                        {
                                            under = true;
                                        }
                                    }
                                }
                                // A middle column also needs ground between 0.7 and 3 below; a
                                // deep hole, or one with nothing under it, stays open.
                                clear &= under;
                            }
                            if (clear)
                            {
                                for (int s = 1; s <= gap; s++)
                                {
                                    bridges.Add(((j + Dj[d] * s) * w + i + Di[d] * s, Lerp(y, farY, s / (gap + 1f))));
                                }
                                // Once the shorter gap bridges, the wider one is not tried in this
                                // direction.
                                break;
                            }
                        }
                    }
                }
            }
        }
        // Bridges are added after the search so the search sees only real levels; a point within
        // 0.12 of an existing level is not added twice.
        foreach (var (col, y) in bridges)
        {
            if (HasLevel(col, y, 0.12f))
            {
                continue;
            }
            // A middle column always has a level, since a bridge needs ground under it, so the
            // list is never null here.
            List<(float, float)> at = levels[col]!;
            at.Add((y, 1f));
            at.Sort((p, q) => p.Item1.CompareTo(q.Item1));
        }

        for (int j = 0; j < h; j++)
        {
            for (int i = 0; i < w; i++)
            {
                // Every column records its start, empty ones too, so each column's points lie
                // between first[c] and first[c + 1].
                first[j * w + i] = nodeY.Count;
                List<(float, float)>? here = levels[j * w + i];
                if (here == null)
                {
                    continue;
                }
                float x = x0 + (i + 0.5f) * cell;
                float z = z0 + (j + 0.5f) * cell;
                foreach (var (y, up) in here)
                {
                    nodeX.Add(x);
                    nodeZ.Add(z);
                    nodeY.Add(y);
                    slope.Add(up);
                }
            }
        }
        // The sentinel that ends the last column.
        first[w * h] = nodeY.Count;
        int count = nodeY.Count;
        triangles = 0;
        if (count == 0)
        {
            return [];
        }

        //Each point's nearest level in each neighbouring column, linked both ways.
        int[] near = new int[count * 4];
        // For each point and direction, the neighbour column's level closest in height and
        // strictly less than MaxStep away, or -1.
        for (int j = 0; j < h; j++)
        {
            for (int i = 0; i < w; i++)
            {
                for (int n = first[j * w + i]; n < first[j * w + i + 1]; n++)
                {
                    for (int d = 0; d < 4; d++)
                    {
                        near[n * 4 + d] = -1;
                        int ni = i + Di[d];
                        int nj = j + Dj[d];
                        if (ni < 0 || nj < 0 || ni >= w || nj >= h)
                        {
                            continue;
                        }
                        // Starting at MaxStep makes a difference of exactly 0.7 unlinkable.
                        float best = MaxStep;
                        for (int m = first[nj * w + ni]; m < first[nj * w + ni + 1]; m++)
                        {
                            float diff = MathF.Abs(nodeY[m] - nodeY[n]);
                            if (diff < best)
                            {
                                best = diff;
                                near[n * 4 + d] = m;
                            }
                        }
                    }
                }
            }
        }
        // A link needs both points to choose each other, so a point never links to two levels of
        // one column, and links are symmetric.
        int[] link = new int[count * 4];
        for (int n = 0; n < count; n++)
        {
            for (int d = 0; d < 4; d++)
            {
                int m = near[n * 4 + d];
                link[n * 4 + d] = m >= 0 && near[m * 4 + (d ^ 1)] == n ? m : -1;
            }
        }
        float[] cover = new float[count];
        bool[] open = new bool[count];
        // Each call writes only its own point's slots and reads data fixed by now, so the loop
        // needs no lock.
        Parallel.For(0, count, cores ?? AllCores, Probe);
        // No open point means nothing to drift from, and the room gets no snow.
        if (!open.Any(o => o))
        {
            Console.WriteLine($"Holiday ground snow: room {src.RoomId} has no floor open to the sky, no snow " +
                $"({total.ElapsedMilliseconds} ms)");
            return [];
        }
        long grid = total.ElapsedMilliseconds;
        // Both are built once over all solids and shared read-only by every Survey call.
        ArenaRaycaster ray = new(src.Solids);
        Blocker blocker = new(src.Solids);
        // Four slots per point, indexed n * 4 + d like link.
        float[] wallAt = new float[count * 4];
        byte[] side = new byte[count * 4];
        float[] reach = new float[count * 4];
        float[] exposure = new float[count];
        // Survey reads link, so it runs before the wall cuts below change it.
        Parallel.For(0, count, cores ?? AllCores, Survey);
        long rays = total.ElapsedMilliseconds - grid;

        //A wall between two linked points cuts the link.
        for (int n = 0; n < count; n++)
        {
            for (int d = 0; d < 4; d++)
            {
                int m = link[n * 4 + d];
                if (m < 0)
                {
                    continue;
                }
                int back = m * 4 + (d ^ 1);
                // A wall seen from either end cuts the link for both points, so links stay
                // symmetric.
                if (wallAt[n * 4 + d] >= 0 || wallAt[back] >= 0)
                {
                    link[n * 4 + d] = -1;
                    link[back] = -1;
                    side[n * 4 + d] = WallSide;
                    side[back] = WallSide;
                    // The side that saw the wall keeps its hit distance; the side that did not is
                    // held at half a column.
                    reach[n * 4 + d] = wallAt[n * 4 + d] >= 0 ? wallAt[n * 4 + d] : cell / 2;
                    reach[back] = wallAt[back] >= 0 ? wallAt[back] : cell / 2;
                }
            }
        }
        // Step counts along links from open points, from points beside a wall, and from points at
        // a drop; int.MaxValue where none can be reached.
        int[] fromOpen = Spread(n => open[n]);
        int[] fromWall = Spread(n => Walls(n) > 0);
        int[] fromDrop = Spread(n => {
            for (int d = 0; d < 4; d++)
            {
                if (side[n * 4 + d] == DropSide)
                {
                    return true;
                }
            }
            return false;
        });

        float[] depth = new float[count];
        for (int n = 0; n < count; n++)
        {
            // Open points get full depth; covered points get depth from how much sky they see or
            // how near an open point they are, whichever is more.
            float under = 1f;
            if (!open[n])
            {
                // Cover is the clear height above: higher cover lets snow reach further under it.
                // Example: 2 units gives 0.6; the range is 0.3 to 1.5.
                float spread = Math.Clamp(0.3f * cover[n], 0.3f, 1.5f);
                // The open edge is taken as half a column before the nearest open point. Example:
                // one step away with a 0.5 cell is 0.25 units.
                float nearOpen = fromOpen[n] == int.MaxValue ? 0 : 1 - SmoothStep(0, spread, (fromOpen[n] - 0.5f) * cell);
                // Exposure is the share of SkyRays that reached sky; 0.04 or less gives none, 0.5
                // or more full depth.
                under = MathF.Max(SmoothStep(0.04f, 0.5f, exposure[n]), nearOpen);
            }
            // Example: right beside a wall the factor is 1 + 1.6 × 0.8 = 2.28, falling to 1 at
            // WallReach.
            float swell = 1 + Drift * 0.8f * (1 - SmoothStep(0, WallReach, fromWall[n] * cell));
            // Two or more wall sides, a corner, add 0.32 more: 2.6 in all beside the wall.
            if (Walls(n) >= 2)
            {
                swell += Drift * 0.2f;
            }
            // Slopes facing up only Flat (0.6) get no depth, rising to full at 0.85.
            float level = SmoothStep(Flat, 0.85f, slope[n]);
            // The noise factor runs from 0.7 to 1.3. Example: open flat ground away from walls
            // with noise 0.5 is 0.22 × 1.0 = 0.22 deep.
            depth[n] = Depth * under * swell * level * (0.7f + 0.6f * Noise(nodeX[n] / 2.2f, nodeZ[n] / 2.2f));
        }
        // Depth is blurred before the thin cut, so bare-to-deep edges taper over a few columns.
        Blur(depth, link, 3);
        float[] top = new float[count];
        for (int n = 0; n < count; n++)
        {
            // Snow thins to 0.8 at a drop's edge. Example: at the drop point with a 0.5 cell, (0 +
            // 0.5) × 0.5 = 0.25, and smoothstep gives 0.5, a factor of 0.9.
            if (fromDrop[n] != int.MaxValue)
            {
                depth[n] *= 0.8f + 0.2f * SmoothStep(0, 0.5f, (fromDrop[n] + 0.5f) * cell);
            }
            // The surface height is floor + Lift + depth; it is blurred as a height so steps
            // between linked levels soften.
            top[n] = nodeY[n] + Lift + depth[n];
        }
        Blur(top, link, 2);
        for (int n = 0; n < count; n++)
        {
            // Blurring can pull a point below its own floor next to a higher neighbour, so the
            // surface is kept at least Lift above it.
            top[n] = MathF.Max(top[n], nodeY[n] + Lift);
        }

        Vector3[] pos = new Vector3[count];
        float[] light = new float[count];
        // A fixed sun direction shared by the top and the rims.
        Vector3 sun = Vector3.Normalize(new Vector3(0.45f, 1, 0.3f));
        for (int n = 0; n < count; n++)
        {
            Vector3 p = new(nodeX[n], top[n], nodeZ[n]);
            Vector3 centre = new(nodeX[n], 0, nodeZ[n]);
            for (int d = 0; d < 4; d++)
            {
                Vector3 dir = new(Di[d], 0, Dj[d]);
                // Wall sides push the point up to the wall, less Thin and at most 0.9 of a column,
                // so the snow meets the wall.
                if (side[n * 4 + d] == WallSide)
                {
                    p += dir * Math.Clamp(reach[n * 4 + d] - Thin, 0f, 0.9f * cell);
                }
                else if (side[n * 4 + d] == DropSide)
                {
                    // Drop sides push the point to the floor's edge and lower it to 85% of its
                    // height above the floor.
                    p += dir * MathF.Max(0, reach[n * 4 + d] - 0.02f);
                    p.Y = nodeY[n] + Lift + (top[n] - nodeY[n] - Lift) * 0.85f;
                }
            }
            // The total sideways push is capped at 0.75 of a column, so pushes from two sides
            // cannot cross a neighbour.
            Vector2 shift = new(p.X - centre.X, p.Z - centre.Z);
            if (shift.Length > 0.75f * cell)
            {
                shift *= 0.75f * cell / shift.Length;
            }
            p.X = centre.X + shift.X;
            p.Z = centre.Z + shift.Y;
            pos[n] = p;
            // The slope is taken across linked neighbours; an unlinked side uses the point's own
            // height, so edges read as flatter.
            float dx = (Top(0) - Top(1)) / (2 * cell);
            float dz = (Top(2) - Top(3)) / (2 * cell);
            light[n] = Lit(Vector3.Normalize(new Vector3(-dx, 1, -dz)));

            // Reads top of the point linked in direction d, or this point's own top when there is
            // none.
            float Top(int d)
            {
                int m = link[n * 4 + d];
                return m < 0 ? top[n] : top[m];
            }
        }

        //The points on the edge of the drift are smoothed along it.
        bool[] edge = new bool[count];
        // An edge point is one missing a link in any direction.
        for (int n = 0; n < count; n++)
        {
            for (int d = 0; d < 4; d++)
            {
                edge[n] |= link[n * 4 + d] < 0;
            }
        }
        Vector3[] next = new Vector3[count];
        // Three passes move edge points in X and Z only, averaging themselves (weight 2) with
        // linked edge neighbours, which rounds off the grid's stair steps along the rim.
        for (int pass = 0; pass < 3; pass++)
        {
            for (int n = 0; n < count; n++)
            {
                next[n] = pos[n];
                if (!edge[n])
                {
                    continue;
                }
                // Reads pos and writes next, so the order points are visited in does not matter.
                float sx = 2 * pos[n].X;
                float sz = 2 * pos[n].Z;
                float weight = 2;
                for (int d = 0; d < 4; d++)
                {
                    int m = link[n * 4 + d];
                    if (m >= 0 && edge[m])
                    {
                        sx += pos[m].X;
                        sz += pos[m].Z;
                        weight++;
                    }
                }
                next[n].X = sx / weight;
                next[n].Z = sz / weight;
            }
            Array.Copy(next, pos, count);
        }

        // Each point starts the quad to its east and south; the diagonal is found through east
        // then south, or south then east.
        List<(Corner, Corner, Corner)> tops = new(count * 2);
        for (int n = 0; n < count; n++)
        {
            int east = link[n * 4];
            int south = link[n * 4 + 2];
            // The quad may close even when one side's link is missing, if the diagonal is reached
            // the other way.
            int diag = east >= 0 ? link[east * 4 + 2] : -1;
            if (diag < 0 && south >= 0)
            {
                diag = link[south * 4];
            }
            // Full quad: two triangles split along n to the diagonal. Two or three corners: one
            // triangle, plus a fill toward a fourth point when the four are within 0.35 in height.
            if (east >= 0 && south >= 0 && diag >= 0)
            {
                Triangle(n, south, diag);
                Triangle(n, diag, east);
            }
            else if (east >= 0 && south >= 0)
            {
                Triangle(n, south, east);
            }
            else if (east >= 0 && diag >= 0)
            {
                Triangle(n, diag, east);
                // back is the diagonal's west neighbour, closing the quad whose south-east corner
                // is the diagonal.
                int back = link[diag * 4 + 1];
                if (back >= 0 && Level(n, east, diag, back))
                {
                    Triangle(n, back, diag);
                }
            }
            else if (south >= 0 && diag >= 0)
            {
                Triangle(n, south, diag);
                int up = link[diag * 4 + 3];
                if (up >= 0 && Level(n, south, diag, up))
                {
                    Triangle(n, diag, up);
                }
            }
            int west = link[n * 4 + 1];
            int north = link[n * 4 + 3];
            // Fills the corner between west and north when neither links to the other's diagonal,
            // so an inside corner of a drift's outline is not left notched.
            if (west >= 0 && north >= 0 && link[west * 4 + 3] < 0 && link[north * 4 + 1] < 0)
            {
                Triangle(west, n, north);
            }
        }

        //The drift's open edges, and which way each of their corners faces out.
        Dictionary<(int, int, int), int> index = [];
        List<Corner> verts = [];
        Dictionary<(int, int), (int Uses, int A, int B, int Third)> edges = [];
        foreach ((Corner ca, Corner cb, Corner cc) in tops)
        {
            int ia = Vertex(ca);
            int ib = Vertex(cb);
            int ic = Vertex(cc);
            // Corners are welded by position; a triangle welded down to fewer than three vertices
            // is still drawn but adds no edges.
            if (ia != ib && ib != ic && ia != ic)
            {
                Edge(ia, ib, ic);
                Edge(ib, ic, ia);
                Edge(ic, ia, ib);
            }
        }
        Dictionary<int, Vector3> outward = [];
        // An edge used by one triangle is on the drift's open boundary.
        foreach (var (uses, ea, eb, third) in edges.Values)
        {
            if (uses != 1)
            {
                continue;
            }
            Vector3 pa = verts[ea].P;
            Vector3 pb = verts[eb].P;
            Vector3 pc = verts[third].P;
            // The edge's perpendicular in the XZ plane, turned away from the triangle's third
            // corner so it points out of the drift.
            Vector3 o = new(pb.Z - pa.Z, 0, pa.X - pb.X);
            if (o.LengthSquared < 1e-10f)
            {
                continue;
            }
            o.Normalize();
            if (Vector3.Dot(o, pc - pa) > 0)
            {
                o = -o;
            }
            // Each boundary vertex sums the outward directions of its edges; where they cancel, as
            // at a thin sliver, the vertex gets no rim.
            outward[ea] = outward.GetValueOrDefault(ea) + o;
            outward[eb] = outward.GetValueOrDefault(eb) + o;
        }
        Dictionary<int, Corner[]> rims = [];
        int drops = 0;
        int rounds = 0;
        int skirts = 0;
        foreach ((int v, Vector3 o) in outward)
        {
            if (o.LengthSquared < 1e-8f)
            {
                continue;
            }
            // Each rim is six corners running from the top edge down and out.
            rims[v] = Lip(verts[v], o.Normalized());
        }
        List<(Corner, Corner, Corner)> lips = [];
        foreach (var (uses, ea, eb, third) in edges.Values)
        {
            // Both ends of an edge need rims for a strip to join them.
            if (uses != 1 || !rims.TryGetValue(ea, out Corner[]? ra) || !rims.TryGetValue(eb, out Corner[]? rb))
            {
                continue;
            }
            Vector3 pa = verts[ea].P;
            Vector3 pb = verts[eb].P;
            Vector3 pc = verts[third].P;
            Vector3 o = new Vector3(pb.Z - pa.Z, 0, pa.X - pb.X).Normalized();
            if (Vector3.Dot(o, pc - pa) > 0)
            {
                o = -o;
            }
            // Compares the first two bands' face directions with outward tilted a little up; if
            // they face inward, the winding is swapped.
            bool flip = Vector3.Dot(Vector3.Cross(rb[0].P - ra[0].P, ra[1].P - ra[0].P)
                + Vector3.Cross(rb[1].P - ra[1].P, ra[2].P - ra[1].P), o + new Vector3(0, 0.3f, 0)) < 0;
            // Five bands of two triangles each join the rims of the edge's two ends.
            for (int k = 0; k + 1 < ra.Length; k++)
            {
                AddLip(ra[k], rb[k], rb[k + 1], flip);
                AddLip(ra[k], rb[k + 1], ra[k + 1], flip);
            }
        }

        // One up normal is set once for the whole list; lighting is baked into the vertex colours
        // instead.
        List<RenderInstruction> list = new((tops.Count + lips.Count) * 7)
        {
            new RenderInstruction(InstructionCode.BEGIN_VTXS, new uint[] { 0 }),
            new RenderInstruction(InstructionCode.NORMAL, new uint[] { Ten(0) | Ten(1) << 10 | Ten(0) << 20 }),
        };
        // Starts at a value no 15-bit colour can equal, so the first corner always writes its
        // colour.
        uint color = uint.MaxValue;
        foreach ((Corner ta, Corner tb, Corner tc) in tops)
        {
            Emit(ta, tb, tc);
        }
        foreach ((Corner la, Corner lb, Corner lc) in lips)
        {
            Emit(la, lb, lc);
        }
        list.Add(new RenderInstruction(InstructionCode.END_VTXS, Array.Empty<uint>()));
        triangles = tops.Count + lips.Count;
        Console.WriteLine($"Holiday ground snow: room {src.RoomId}, {w}x{h} columns of {cell:0.##}, {count} points, " +
            $"{tops.Count} top + {lips.Count} edge triangles ({drops} lip, {rounds} rounded, {skirts} wall corners), " +
            $"{src.Solids.Count} drawn triangles, shaped in {total.ElapsedMilliseconds} ms (grid {grid}, rays {rays})");
        // A room whose surface is cut away to nothing returns an empty list, which Build treats as
        // no snow.
        if (triangles <= 0)
        {
            return [];
        }
        return list;

        // Buckets each triangle into every column its XZ bounding box touches, clipped to the
        // grid; triangles wholly outside fall in none.
        List<int>?[] Columns(List<(Vector3, Vector3, Vector3)> tris, bool skipUpright)
        {
            List<int>?[] byCol = new List<int>?[w * h];
            for (int t = 0; t < tris.Count; t++)
            {
                (Vector3 a, Vector3 b, Vector3 c) = tris[t];
                // Near-vertical solids (normal Y under 0.05) are skipped only for the solid
                // buckets.
                if (skipUpright && MathF.Abs(Vector3.Cross(b - a, c - a).Normalized().Y) < 0.05f)
                {
                    continue;
                }
                // Clipping to the grid's edges means a triangle entirely to one side gives an
                // empty range.
                int i0 = Math.Max(0, (int)MathF.Floor((MathF.Min(a.X, MathF.Min(b.X, c.X)) - x0) / cell));
                int i1 = Math.Min(w - 1, (int)MathF.Floor((MathF.Max(a.X, MathF.Max(b.X, c.X)) - x0) / cell));
                int j0 = Math.Max(0, (int)MathF.Floor((MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) - z0) / cell));
                int j1 = Math.Min(h - 1, (int)MathF.Floor((MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) - z0) / cell));
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        (byCol[j * w + i] ??= []).Add(t);
                    }
                }
            }
            return byCol;
        }

        // Outside the grid there is no column, so the helpers below find no floor, and Above
        // reports open sky.
        List<int>? ColumnAt(List<int>?[] byCol, float x, float z)
        {
            int i = (int)MathF.Floor((x - x0) / cell);
            int j = (int)MathF.Floor((z - z0) / cell);
            if (i >= 0 && j >= 0 && i < w && j < h)
            {
                return byCol[j * w + i];
            }
            return null;
        }

        // True when a floor under (x, z) lies within the given height of y.
        bool FloorNear(float x, float z, float y, float within)
        {
            List<int>? col = ColumnAt(floorCol, x, z);
            if (col != null)
            {
                foreach (int t in col)
                {
                    if (YAt(floors[t], x, z, out float fy) && MathF.Abs(fy - y) < within)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Distance from y up to the lowest solid more than gap above it; about float.MaxValue when
        // there is none, which is above Open.
        float Above(float x, float z, float y, float gap)
        {
            float best = float.MaxValue;
            List<int>? col = ColumnAt(solidCol, x, z);
            if (col != null)
            {
                foreach (int t in col)
                {
                    if (YAt(src.Solids[t], x, z, out float sy) && sy > y + gap && sy < best)
                    {
                        best = sy;
                    }
                }
            }
            // With no solid, float.MaxValue less y still exceeds Open for any room height.
            return best - y;
        }

        // Distance down to the highest solid below y, or a huge value when there is none; Lip
        // clamps it to 3.
        float Below(float x, float z, float y)
        {
            float best = float.MinValue;
            List<int>? col = ColumnAt(solidCol, x, z);
            if (col != null)
            {
                foreach (int t in col)
                {
                    if (YAt(src.Solids[t], x, z, out float sy) && sy < y && sy > best)
                    {
                        best = sy;
                    }
                }
            }
            return y - best;
        }

        // True when the column already has a level within the given height of y.
        bool HasLevel(int col, float y, float within)
        {
            List<(float, float)>? at = levels[col];
            if (at != null)
            {
                foreach (var (ly, _) in at)
                {
                    if (MathF.Abs(ly - y) < within)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The 0.3 gap ignores the point's own floor and anything nearly level with it, which are
        // in Solids too.
        void Probe(int n)
        {
            cover[n] = Above(nodeX[n], nodeZ[n], nodeY[n], 0.3f);
            // Open needs both nothing above and the roof map calling the point open.
            open[n] = cover[n] > Open && src.Map.OpenAt(new Vector3(nodeX[n], nodeY[n], nodeZ[n]));
        }

        // Sky exposure for covered points, then in each direction whether a wall or the floor's
        // end lies within a column.
        void Survey(int n)
        {
            Vector3 p = new(nodeX[n], nodeY[n], nodeZ[n]);
            if (open[n])
            {
                exposure[n] = 1;
            }
            else
            {
                // Rays start 0.3 above the floor; one counts when its far end sees sky (by the
                // roof map inside it, or by nothing above outside it) and no solid lies between.
                int seen = 0;
                Vector3 eye = p + new Vector3(0, 0.3f, 0);
                foreach (Vector3 dir in SkyRays)
                {
                    Vector3 end = eye + dir * SkyRayLength;
                    if ((src.Map.CellAt(end) >= 0 ? src.Map.SeesSky(end) : Above(end.X, end.Z, end.Y, 0) > Open)
                        && !blocker.Blocked(eye, end))
                    {
                        seen++;
                    }
                }
                // Example: 4 of the 16 rays reaching sky gives an exposure of 0.25.
                exposure[n] = (float)seen / SkyRays.Length;
            }
            // The wall ray runs one column out at 0.25 above the floor, low enough to catch kerbs
            // and the foot of walls.
            Vector3 start = p + new Vector3(0, 0.25f, 0);
            for (int d = 0; d < 4; d++)
            {
                Vector3 dir = new(Di[d], 0, Dj[d]);
                var hit = ray.Cast(start, start + dir * cell);
                // The hit's first item times the cell is kept as the distance; only hits whose
                // second item has Y under 0.5 count as a wall that cuts links.
                wallAt[n * 4 + d] = hit is { } wall && MathF.Abs(wall.Item2.Y) < 0.5f ? wall.Item1 * cell : -1;
                // Linked directions need no side; a wall there is handled by the cut after Survey.
                if (link[n * 4 + d] >= 0)
                {
                    continue;
                }
                // Any hit on an unlinked side counts as a wall, however it faces.
                if (hit is { } any)
                {
                    side[n * 4 + d] = WallSide;
                    reach[n * 4 + d] = any.Item1 * cell;
                }
                else
                {
                    // Four halvings find how far the floor continues within Lift + distance of
                    // this height, to a sixteenth of a column. Example with a 0.5 cell: tries
                    // 0.25, then 0.375 or 0.125, and so on.
                    float lo = 0;
                    float hi = cell;
                    for (int k = 0; k < 4; k++)
                    {
                        float mid = (lo + hi) / 2;
                        if (FloorNear(p.X + dir.X * mid, p.Z + dir.Z * mid, p.Y, Lift + mid))
                        {
                            lo = mid;
                        }
                        else
                        {
                            hi = mid;
                        }
                    }
                    side[n * 4 + d] = DropSide;
                    // Floor that runs on past 0.85 of a column (the search's best is 15/16) is
                    // held at half a column, leaving the edge between points.
                    reach[n * 4 + d] = lo > 0.85f * cell ? cell / 2 : lo;
                }
            }
        }

        // Breadth-first over links with unit steps, from every point the test picks at once.
        int[] Spread(Func<int, bool> start)
        {
            int[] dist = new int[count];
            Queue<int> queue = new();
            for (int n = 0; n < count; n++)
            {
                dist[n] = int.MaxValue;
                if (start(n))
                {
                    dist[n] = 0;
                    queue.Enqueue(n);
                }
            }
            while (queue.Count > 0)
            {
                int n = queue.Dequeue();
                for (int d = 0; d < 4; d++)
                {
                    int m = link[n * 4 + d];
                    if (m >= 0 && dist[m] > dist[n] + 1)
                    {
                        dist[m] = dist[n] + 1;
                        queue.Enqueue(m);
                    }
                }
            }
            return dist;
        }

        // Counts directions with a wall hit or a wall side.
        int Walls(int n)
        {
            int walls = 0;
            for (int d = 0; d < 4; d++)
            {
                if (wallAt[n * 4 + d] >= 0 || side[n * 4 + d] == WallSide)
                {
                    walls++;
                }
            }
            return walls;
        }

        // True when the four heights span less than 0.35.
        bool Level(int a, int b, int c, int e)
        {
            float low = MathF.Min(MathF.Min(nodeY[a], nodeY[b]), MathF.Min(nodeY[c], nodeY[e]));
            return MathF.Max(MathF.Max(nodeY[a], nodeY[b]), MathF.Max(nodeY[c], nodeY[e])) - low < 0.35f;
        }

        // Positions rounded to a thousandth of a unit weld corners that two triangles computed the
        // same way.
        int Vertex(Corner c)
        {
            (int, int, int) key = ((int)MathF.Round(c.P.X * 1000), (int)MathF.Round(c.P.Y * 1000),
                (int)MathF.Round(c.P.Z * 1000));
            if (!index.TryGetValue(key, out int v))
            {
                v = verts.Count;
                index[key] = v;
                verts.Add(c);
            }
            return v;
        }

        // Keeps the first triangle's order and third corner, and counts uses.
        void Edge(int a, int b, int third)
        {
            (int, int) key = (Math.Min(a, b), Math.Max(a, b));
            edges[key] = edges.TryGetValue(key, out var e) ? (e.Uses + 1, e.A, e.B, e.Third) : (1, a, b, third);
        }

        // Light is the ground shade times a sun term. Example: flat ground gives 0.35 + 0.7 ×
        // 0.88, about 0.966 of the shade.
        float Lit(Vector3 normal)
        {
            return src.Shade * MathF.Min(1.1f, 0.35f + 0.7f * MathF.Max(0, Vector3.Dot(normal, sun)));
        }

        //A triangle of points, cut where the drift thins out below the thin edge.
        void Triangle(int a, int b, int c)
        {
            int[] ring = [a, b, c];
            int deep = 0;
            foreach (int n in ring)
            {
                if (depth[n] >= Thin)
                {
                    deep++;
                }
            }
            // All three thinner than Thin: no triangle.
            if (deep == 0)
            {
                return;
            }
            if (deep == 3)
            {
                AddTop(At(a), At(b), At(c));
                return;
            }
            // Rotates the odd point to the front: the deep one when one is deep, the shallow one
            // when two are.
            while ((depth[ring[0]] >= Thin) != (deep == 1))
            {
                ring = [ring[1], ring[2], ring[0]];
            }
            Corner tip = At(ring[0]);
            // Cut points lie on the two edges leaving the odd point, where depth crosses Thin.
            Corner toB = Cut(ring[0], ring[1]);
            Corner toC = Cut(ring[0], ring[2]);
            if (deep == 1)
            {
                AddTop(tip, toB, toC);
                return;
            }
            // Two deep points: the quad between the cut line and the deep edge, split in two.
            Corner cb = At(ring[1]);
            Corner cc = At(ring[2]);
            AddTop(toB, cb, cc);
            AddTop(toB, cc, toC);
        }

        // Swaps two corners when needed so every top triangle winds facing up.
        void AddTop(Corner a, Corner b, Corner c)
        {
            if (Vector3.Cross(b.P - a.P, c.P - a.P).Y < 0)
            {
                (b, c) = (c, b);
            }
            tops.Add((a, b, c));
        }

        // The texture lies flat on the ground, one repeat per Tile units of X and Z.
        Corner At(int n)
        {
            return new Corner(pos[n], light[n], nodeY[n], pos[n].X / Tile, pos[n].Z / Tile);
        }

        // Sorting the ends makes two triangles sharing an edge compute the same cut bit for bit,
        // so Vertex welds them.
        Corner Cut(int m, int n)
        {
            if (m > n)
            {
                (m, n) = (n, m);
            }
            // Example: depths 0.01 and 0.05 give t = 0.5; the clamp covers the case where the ends
            // are equal.
            float t = Math.Clamp((Thin - depth[m]) / (depth[n] - depth[m]), 0f, 1f);
            Vector3 p = Vector3.Lerp(pos[m], pos[n], t);
            float floor = Lerp(nodeY[m], nodeY[n], t);
            // The cut sits exactly Thin above the floor plus Lift, the height where snow begins.
            p.Y = floor + Lift + Thin;
            return new Corner(p, Lerp(light[m], light[n], t), floor, p.X / Tile, p.Z / Tile);
        }

        //The rim of the drift at an open edge: against a wall, rounded onto a floor
        //just below, or hanging over a drop.
        Corner[] Lip(Corner c, Vector3 o)
        {
            Vector3 p = c.P;
            float floor = c.Floor;
            float rise = MathF.Max(0, p.Y - floor - Lift);
            Vector2[] profile = new Vector2[6];
            Vector3 foot = new(p.X, floor + 0.15f, p.Z);
            // A ray from just inside the foot to 0.3 outside, 0.15 above the floor, finds a wall
            // close by.
            if (ray.Cast(foot - o * Lift, foot + o * 0.3f).HasValue)
            {
                skirts++;
                for (int k = 0; k < 6; k++)
                {
                    // Against a wall the rim drops straight down to Thin below the floor, in five
                    // even steps.
                    profile[k] = new Vector2(0, -(p.Y - floor + Thin) * k / 5f);
                }
            }
            else if (FloorNear(p.X + o.X * 0.15f, p.Z + o.Z * 0.15f, floor, 0.25f))
            {
                rounds++;
                // Onto a floor: a quarter circle out by the rise (clamped 0.02 to 0.25) and down
                // to Thin below the floor.
                float r = Math.Clamp(rise, 0.02f, 0.25f);
                float drop = p.Y - floor + Thin;
                for (int k = 0; k < 6; k++)
                {
                    float a = k / 5f * MathF.PI / 2;
                    // Six steps from 0 to 90 degrees: out by r × sin, down by the drop × (1 −
                    // cos).
                    profile[k] = new Vector2(r * MathF.Sin(a), -drop * (1 - MathF.Cos(a)));
                }
            }
            else
            {
                drops++;
                // Over a drop: a bulge out by r and back in, hanging u below the top. Example: a
                // rise of 0.22 gives r = 0.157.
                float r = Math.Clamp(0.35f * rise + 0.08f, 0.08f, 0.27f);
                // A deeper drift hangs further, from 0.3 to 1.1, scaled by 0.5 to 1.5 with noise.
                float hang = Math.Clamp(2.2f * rise + 0.25f, 0.3f, 1.1f) * (0.5f + Noise(p.X / 1.3f, p.Z / 1.3f));
                // Space below is measured just inside the edge and capped at 3 units.
                float below = MathF.Min(3, Below(p.X - o.X * 0.1f, p.Z - o.Z * 0.1f, floor - 0.02f));
                // The hang reaches at least Thin below the floor, and at most 80% of the space
                // below past it.
                float u = MathF.Max(p.Y - floor + Thin, MathF.Min(hang, p.Y - floor + 0.8f * below));
                profile[0] = Vector2.Zero;
                profile[1] = new Vector2(0.75f * r, -0.12f * u);
                profile[2] = new Vector2(r, -0.4f * u);
                profile[3] = new Vector2(0.7f * r, -0.75f * u);
                profile[4] = new Vector2(0.15f * r, -u);
                profile[5] = new Vector2(-0.04f, -0.97f * u);
            }
            // Rim texture is laid on the side facing out: U from Z when facing X, else from X; V
            // runs down with -Y.
            bool facesX = MathF.Abs(o.X) > MathF.Abs(o.Z);
            Corner[] rim = new Corner[6];
            for (int k = 0; k < 6; k++)
            {
                Vector3 q = p + o * profile[k].X + new Vector3(0, profile[k].Y, 0);
                // Central differences along the profile, one-sided at the ends.
                Vector2 tangent = profile[Math.Min(5, k + 1)] - profile[Math.Max(0, k - 1)];
                float lit = c.Light;
                if (k > 0 && tangent.LengthSquared > 1e-10f)
                {
                    // The profile's normal in the plane of outward and up; the top corner keeps
                    // the surface's own light.
                    Vector3 normal = o * -tangent.Y + new Vector3(0, tangent.X, 0);
                    lit = Lit(normal.Normalized());
                }
                rim[k] = new Corner(q, lit, floor, (facesX ? q.Z : q.X) / Tile, -q.Y / Tile);
            }
            return rim;
        }

        // Bands that fold flat, for example where the rim profile has no width, are dropped.
        void AddLip(Corner a, Corner b, Corner c, bool flip)
        {
            if (Vector3.Cross(b.P - a.P, c.P - a.P).LengthSquared < 1e-12f)
            {
                return;
            }
            lips.Add(flip ? (a, c, b) : (a, b, c));
        }

        // Writes the three corners; U and V are shifted by whole repeats so each triangle starts
        // near zero and fits Tex's 16-bit range.
        void Emit(Corner a, Corner b, Corner c)
        {
            float u0 = MathF.Floor(MathF.Min(a.U, MathF.Min(b.U, c.U)));
            float v0 = MathF.Floor(MathF.Min(a.V, MathF.Min(b.V, c.V)));
            foreach (Corner k in new[] { a, b, c })
            {
                // Five bits a channel from light × tint. Example: light 0.966 with tint 1 gives
                // round(29.9) = 30.
                uint rgb = Channel(src.Tint.X) | Channel(src.Tint.Y) << 5 | Channel(src.Tint.Z) << 10;
                if (rgb != color)
                {
                    list.Add(new RenderInstruction(InstructionCode.COLOR, new uint[] { rgb }));
                    color = rgb;
                }
                list.Add(new RenderInstruction(InstructionCode.TEXCOORD,
                    new uint[] { Tex((k.U - u0) * src.Tex.Width) | Tex((k.V - v0) * src.Tex.Height) << 16 }));
                // Undoes the room scale applied in Gather; the result must stay within about ±8
                // for Fx.
                Vector3 at = k.P / src.Scale;
                list.Add(new RenderInstruction(InstructionCode.VTX_16,
                    new uint[] { Fx(at.X) | Fx(at.Y) << 16, Fx(at.Z) }));

                uint Channel(float tint)
                {
                    // Channel reads the light of the corner k being written.
                    return (uint)Math.Clamp((int)MathF.Round(k.Light * tint * 31), 0, 31);
                }
            }
        }
    }

    /// <summary>
    /// Wraps the list in a one-node, one-mesh, one-material model using the room's header, and the
    /// snow model's textures, palettes and texture matrices, so the snow material's ids resolve.
    /// </summary>
    private static Model ToModel(Source src, List<RenderInstruction> list)
    {
        Model room = src.Room;
        Model snow = src.Snow;
        // Writes 16-bit values at these byte offsets of the room's header, the texture, palette
        // and texture-matrix counts among them from the snow model.
        Header header = Patch(room.Header, (28, 0), (72, 1), (74, 1), (96, 1),
            (40, (ushort)snow.Recolors[0].Textures.Count), (48, (ushort)snow.Recolors[0].Palettes.Count),
            (98, (ushort)snow.TextureMatrices.Count));
        List<IReadOnlyList<RenderInstruction>> instructions = [list];
        // The mesh points at display list 0, taken from the room's first mesh; the instruction
        // list at the same index holds the shaped snow.
        List<DisplayList> dlists = [room.DisplayLists[room.Meshes[0].DlistId]];
        List<RawMesh> meshes = [MeshRaw(0, 0)];
        List<RawNode> nodes = [NodeRaw("holiday_snowcover")];
        // A copy of the snow room's material, so texture, palette and repeat are the game's own.
        List<RawMaterial> materials = [MaterialRaw(src.Mat)];
        return new Model("holiday_snowcover", false, header, nodes, meshes, materials, dlists, instructions,
            new AnimationResults(), snow.TextureMatrices, snow.Recolors, Array.Empty<int>(), Array.Empty<Vector3Fx>(),
            Array.Empty<Vector3Fx>(), Array.Empty<int>(), Array.Empty<Fixed>());
    }

    /// <summary>
    /// Each pass averages a point with its linked neighbours, itself weighted 2, into a second
    /// buffer so visiting order does not matter. Example: 1 with two neighbours at 0 becomes 2 / 4
    /// = 0.5.
    /// </summary>
    private static void Blur(float[] values, int[] link, int passes)
    {
        float[] next = new float[values.Length];
        for (int pass = 0; pass < passes; pass++)
        {
            for (int n = 0; n < values.Length; n++)
            {
                // A point with no links keeps its value.
                float sum = 2 * values[n];
                float weight = 2;
                for (int d = 0; d < 4; d++)
                {
                    int m = link[n * 4 + d];
                    if (m >= 0)
                    {
                        sum += values[m];
                        weight++;
                    }
                }
                next[n] = sum / weight;
            }
            Array.Copy(next, values, values.Length);
        }
    }

    /// <summary>
    /// Height of the triangle's plane at (x, z), when (x, z) lies inside the triangle seen from
    /// above.
    /// </summary>
    private static bool YAt((Vector3, Vector3, Vector3) tri, float x, float z, out float y)
    {
        (Vector3 a, Vector3 b, Vector3 c) = tri;
        y = 0;
        // Zero when the triangle is edge-on from above, and such a triangle has no height to give.
        float det = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
        if (MathF.Abs(det) < 1e-9f)
        {
            return false;
        }
        float l1 = ((b.Z - c.Z) * (x - c.X) + (c.X - b.X) * (z - c.Z)) / det;
        float l2 = ((c.Z - a.Z) * (x - c.X) + (a.X - c.X) * (z - c.Z)) / det;
        // The small tolerance counts points on an edge as inside, so a shared edge is covered by
        // both triangles.
        if (l1 < -0.0001f || l2 < -0.0001f || l1 + l2 > 1.0001f)
        {
            return false;
        }
        y = l1 * a.Y + l2 * b.Y + (1 - l1 - l2) * c.Y;
        return true;
    }

    /// <summary>
    /// Hermite smoothstep: 0 below e0, 1 above e1, smooth between.
    /// </summary>
    private static float SmoothStep(float e0, float e1, float x)
    {
        float t = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    private static float Lerp(float a, float b, float t)
    {
        return a + (b - a) * t;
    }

    /// <summary>
    /// Value noise on a unit lattice, smoothly blended between four corner hashes; the result lies
    /// in 0 to 1 and is the same for the same input on every run.
    /// </summary>
    private static float Noise(float x, float z)
    {
        int ix = (int)MathF.Floor(x);
        int iz = (int)MathF.Floor(z);
        float fx = x - ix;
        float fz = z - iz;
        fx = fx * fx * (3 - 2 * fx);
        fz = fz * fz * (3 - 2 * fz);
        return Lerp(Lerp(Hash(ix, iz), Hash(ix + 1, iz), fx), Lerp(Hash(ix, iz + 1), Hash(ix + 1, iz + 1), fx), fz);
    }

    /// <summary>
    /// Mixes the two lattice coordinates into 16 bits, scaled to 0 to 1.
    /// </summary>
    private static float Hash(int x, int z)
    {
        int a = (x * -1918454973) ^ (z * -669632447);
        int b = (a ^ (a >>> 13)) * 1540483477;
        return (uint)((b ^ (b >>> 15)) & 0xFFFF) / 65535f;
    }

    /// <summary>
    /// Case-insensitive substring test used for material names.
    /// </summary>
    private static bool Has(string name, string part)
    {
        return name.Contains(part, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fills a zeroed buffer the size of RawNode with fixed values at fixed offsets and reads it
    /// back as the struct.
    /// </summary>
    private static RawNode NodeRaw(string name)
    {
        byte[] bytes = new byte[Marshal.SizeOf<RawNode>()];
        // At most 63 name bytes, so the zeroed buffer keeps a terminating zero.
        Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, 63), bytes, 0);
        BitConverter.TryWriteBytes(bytes.AsSpan(64), (short)-1);
        BitConverter.TryWriteBytes(bytes.AsSpan(66), (short)-1);
        BitConverter.TryWriteBytes(bytes.AsSpan(68), (short)-1);
        BitConverter.TryWriteBytes(bytes.AsSpan(72), 1u);
        BitConverter.TryWriteBytes(bytes.AsSpan(76), (ushort)1);
        BitConverter.TryWriteBytes(bytes.AsSpan(78), (ushort)0);
        for (int i = 0; i < 3; i++)
        {
            // 4096 is 1.0 in the same ×4096 fixed point Fx writes.
            BitConverter.TryWriteBytes(bytes.AsSpan(80 + 4 * i), 4096);
        }
        BitConverter.TryWriteBytes(bytes.AsSpan(112), int.MaxValue);
        return Read.ReadStruct<RawNode>(bytes);
    }

    /// <summary>
    /// Writes the material back field by field in RawMaterial's layout, turning floats back to
    /// ×4096 fixed point, then reads the bytes as the struct.
    /// </summary>
    private static RawMaterial MaterialRaw(Material m)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        byte[] name = new byte[64];
        Encoding.ASCII.GetBytes(m.Name, 0, Math.Min(m.Name.Length, 63), name, 0);
        writer.Write(name);
        writer.Write(m.InitLighting);
        writer.Write((byte)0);
        writer.Write(m.Alpha);
        writer.Write(m.Wireframe);
        writer.Write((short)m.PaletteId);
        writer.Write((short)m.TextureId);
        writer.Write((byte)m.XRepeat);
        writer.Write((byte)m.YRepeat);
        foreach (ColorRgb color in new[] { m.Diffuse, m.Ambient, m.Specular })
        {
            writer.Write(color.Red);
            writer.Write(color.Green);
            writer.Write(color.Blue);
        }
        writer.Write((byte)0);
        writer.Write((uint)m.PolygonMode);
        writer.Write((byte)m.RenderMode);
        writer.Write((byte)m.AnimationFlags);
        writer.Write((ushort)0);
        writer.Write((uint)m.TexgenMode);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write(m.MatrixId);
        // Texture scale and translate go back to ×4096 fixed point.
        writer.Write((int)MathF.Round(m.ScaleS * 4096));
        writer.Write((int)MathF.Round(m.ScaleT * 4096));
        // Rotation goes back to 65536 steps per turn.
        writer.Write((ushort)MathF.Round(m.RotateZ / MathF.Tau * 65536));
        writer.Write((ushort)0);
        writer.Write((int)MathF.Round(m.TranslateS * 4096));
        writer.Write((int)MathF.Round(m.TranslateT * 4096));
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((ushort)0);
        return Read.ReadStruct<RawMaterial>(stream.ToArray());
    }

    /// <summary>
    /// Two 16-bit fields: material then display list.
    /// </summary>
    private static RawMesh MeshRaw(int material, int dlist)
    {
        byte[] bytes = new byte[4];
        BitConverter.TryWriteBytes(bytes.AsSpan(0), (ushort)material);
        BitConverter.TryWriteBytes(bytes.AsSpan(2), (ushort)dlist);
        return Read.ReadStruct<RawMesh>(bytes);
    }

    /// <summary>
    /// Copies a struct to bytes, overwrites 16-bit values at the given offsets, and reads it back,
    /// leaving the original value untouched.
    /// </summary>
    private static T Patch<T>(T value, params (int, ushort)[] fields) where T : struct
    {
        int size = Marshal.SizeOf<T>();
        byte[] bytes = new byte[size];
        nint ptr = Marshal.AllocHGlobal(size);
        try
        {
            // The unmanaged buffer is freed even when marshalling throws.
            Marshal.StructureToPtr(value, ptr, false);
            Marshal.Copy(ptr, bytes, 0, size);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
        foreach ((int offset, ushort field) in fields)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(offset), field);
        }
        return Read.ReadStruct<T>(bytes);
    }

    //The room's mass, bucketed on a coarse grid, for whether a straight line passes through it.
    private sealed class Blocker
    {
        /// <summary>
        /// Coarser buckets than Shape's columns, 4 units square in XZ, indexed without bounds, so
        /// any triangle and any ray end fits.
        /// </summary>
        private const float Cell = 4f;
        private readonly Vector3[] _a;
        private readonly Vector3[] _e1;
        private readonly Vector3[] _e2;
        private readonly Dictionary<(int, int), int[]> _grid;

        /// <summary>
        /// Keeps each triangle as a corner and two edges for the hit test, and lists it in every
        /// bucket its XZ bounding box touches.
        /// </summary>
        public Blocker(IReadOnlyList<(Vector3, Vector3, Vector3)> tris)
        {
            int count = tris.Count;
            _a = new Vector3[count];
            _e1 = new Vector3[count];
            _e2 = new Vector3[count];
            Dictionary<(int, int), List<int>> grid = [];
            for (int t = 0; t < count; t++)
            {
                (Vector3 a, Vector3 b, Vector3 c) = tris[t];
                _a[t] = a;
                _e1[t] = b - a;
                _e2[t] = c - a;
                Vector3 min = Vector3.ComponentMin(a, Vector3.ComponentMin(b, c));
                Vector3 max = Vector3.ComponentMax(a, Vector3.ComponentMax(b, c));
                for (int i = Key(min.X); i <= Key(max.X); i++)
                {
                    for (int j = Key(min.Z); j <= Key(max.Z); j++)
                    {
                        if (!grid.TryGetValue((i, j), out List<int>? list))
                        {
                            grid[(i, j)] = list = [];
                        }
                        list.Add(t);
                    }
                }
            }
            // Lists become arrays once building ends, for faster reading from many threads.
            _grid = grid.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
        }

        private static int Key(float v)
        {
            return (int)MathF.Floor(v / Cell);
        }

        /// <summary>
        /// Walks the buckets along the segment's XZ projection, testing each bucket's triangles; a
        /// triangle in several buckets may be tested more than once.
        /// </summary>
        public bool Blocked(Vector3 start, Vector3 end)
        {
            Vector3 dir = end - start;
            int i = Key(start.X);
            int j = Key(start.Z);
            int si = MathF.Sign(dir.X);
            int sj = MathF.Sign(dir.Z);
            // ti and tj are the fraction along the segment where it next crosses a bucket's X or Z
            // boundary; di and dj are the steps between crossings.
            float ti = si == 0 ? float.MaxValue : ((i + (si > 0 ? 1 : 0)) * Cell - start.X) / dir.X;
            float tj = sj == 0 ? float.MaxValue : ((j + (sj > 0 ? 1 : 0)) * Cell - start.Z) / dir.Z;
            float di = si == 0 ? float.MaxValue : Cell / MathF.Abs(dir.X);
            float dj = sj == 0 ? float.MaxValue : Cell / MathF.Abs(dir.Z);
            while (true)
            {
                if (_grid.TryGetValue((i, j), out int[]? tris))
                {
                    foreach (int t in tris)
                    {
                        if (Hits(start, dir, t))
                        {
                            return true;
                        }
                    }
                }
                // The next crossing lies past the end, so the end's bucket has been checked. A
                // segment with no XZ extent checks only its start bucket.
                if (MathF.Min(ti, tj) > 1)
                {
                    return false;
                }
                // Steps into whichever neighbour bucket the segment reaches first.
                if (ti < tj)
                {
                    i += si;
                    ti += di;
                }
                else
                {
                    j += sj;
                    tj += dj;
                }
            }
        }

        /// <summary>
        /// Ray–triangle intersection by barycentric coordinates u and v, with along as the fraction
        /// of the segment.
        /// </summary>
        private bool Hits(Vector3 o, Vector3 d, int t)
        {
            Vector3 e1 = _e1[t];
            Vector3 e2 = _e2[t];
            Vector3 pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (MathF.Abs(det) < 1e-9f)
            {
                return false;
            }
            float inv = 1 / det;
            Vector3 tv = o - _a[t];
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0 || u > 1)
            {
                return false;
            }
            Vector3 qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < 0 || u + v > 1)
            {
                return false;
            }
            // Only hits between start and end count, ends included.
            float along = Vector3.Dot(e2, qv) * inv;
            return along >= 0 && along <= 1;
        }
    }

    /// <summary>
    /// A surface corner: position, baked light, the floor height under it, and texture coordinates
    /// in Tile repeats.
    /// </summary>
    private readonly record struct Corner(Vector3 P, float Light, float Floor, float U, float V);
}
