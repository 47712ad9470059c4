using System.Text;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Guns;

/// <summary>
/// Writes a gun or a body: <c>{base}.bin</c>, <c>{base}.gx.json</c>, the textures as PNGs and,
/// when asked, <c>{base}.cfg</c>.
/// </summary>
/// <remarks>
/// <para>The <c>.bin</c>, little-endian: "MPHGUN2\0"; u32 bone count, { i32 parent (-1 for a
/// root, always an earlier bone); f32[16] inverse bind, the transpose of the row-major matrix
/// (translation in the last four); name (u8 length, Latin-1) }; u32 draw count, { u32 palette
/// count, i32 bones; u32 vertex count, three a triangle, 19 f32 each: position, normal, uv, the
/// constants 1, 1, 255.999, four palette slots, four weights }; u32 clip count, { name; f32
/// duration; f32 seconds a frame; u32 frames; per frame, per bone, ten f32: rotation x, y, z,
/// w, translation from the parent, scale }. The same layout as the Prime 4 body's.</para>
/// <para>The <c>.gx.json</c>: { "source", "materials": one per draw, { "name", "lit", "layers":
/// [{ "name" (the texture's file name), "texmap", "texcoord" }], "blend", "blendSrc",
/// "blendDst", "depthWrite", "alphaTest" } }.</para>
/// </remarks>
public static class GunWriter
{
    /// <summary>How many bones one draw's palette holds when palettes are split.</summary>
    public const int MaxPalette = 32;

    public sealed class Options
    {
        /// <summary>The files' name: "gun" gives gun.bin, gun.gx.json and gun.cfg.</summary>
        public string BaseName = "gun";
        /// <summary>Whether a material whose triangles reach more than <see cref="MaxPalette"/> bones is split into several draws.</summary>
        public bool SplitPalettes;
        /// <summary>The .cfg's text, made once every clip is written; none: no .cfg.</summary>
        public Func<GunImporter.Result, string>? Cfg;
        /// <summary>Per clip, a filter each key's pose goes through (rotations and translations by bone id) before it is written.</summary>
        public Func<Retro.Anim, string, Action<Dictionary<uint, double[]>, Dictionary<uint, double[]>>?>? KeyFilter;
    }

    public sealed record Bone(int Parent, double[] InvBind, string Name);

    /// <summary>One triangle corner: position, normal, uv and its bones (indices into the bone list) with their weights.</summary>
    public sealed record Corner(double[] P, double[] N, double[] Uv, IReadOnlyList<(int Bone, double W)> Skin);

    public sealed class Draw
    {
        public int Material;
        public readonly List<int> Palette = new();
        public readonly List<float> Vertices = new();
    }

    public sealed record Clip(string Name, double Duration, double Dt, int Frames, float[] Data);

    public static void Write(GunSource src, string outDir, GunImporter.Result result, Options opts,
        Action<float, string>? progress = null, CancellationToken ct = default)
    {
        void Log(float f, string msg) { result.Log.Add(msg); progress?.Invoke(f, msg); }
        Directory.CreateDirectory(outDir);
        GunSkeleton sk = src.Skeleton;
        if (sk.Ids.Length == 0)
            throw new InvalidDataException("the gun has no skeleton");
        var index = sk.Ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);

        // Parents first: each bone after its parent, roots in id order.
        var order = new List<int>();
        var placed = new bool[sk.Ids.Length];
        void Place(int b)
        {
            if (placed[b]) return;
            placed[b] = true;
            if (sk.Parent[b] >= 0) Place(sk.Parent[b]);
            order.Add(b);
        }
        for (int b = 0; b < sk.Ids.Length; b++) Place(b);
        var at = new int[sk.Ids.Length];
        for (int i = 0; i < order.Count; i++) at[order[i]] = i;
        // The bind is a translation only, so its inverse moves back by the bind position.
        var bones = order.Select(b => new Bone(sk.Parent[b] >= 0 ? at[sk.Parent[b]] : -1,
            [1, 0, 0, -sk.Bind[b][0], 0, 1, 0, -sk.Bind[b][1], 0, 0, 1, -sk.Bind[b][2], 0, 0, 0, 1], sk.Names[b])).ToList();

        // The triangles, material by material across the meshes.
        var tris = new List<(int Material, Corner[] Corners)>();
        var materials = new List<GunMaterial>();
        foreach (GunMesh m in src.Meshes)
        {
            int first = materials.Count;
            materials.AddRange(m.Materials);
            for (int t = 0; t < m.TriangleMaterial.Length; t++)
            {
                var corners = new Corner[3];
                for (int c = 0; c < 3; c++)
                {
                    Cmdl.Corner k = m.Triangles[3 * t + c];
                    var skin = m.SkinOf == null ? [(at[0], 1.0)]
                        : m.SkinOf(k).Select(bw => index.TryGetValue(bw.Bone, out int b) ? (at[b], (double)bw.Weight)
                            : throw new InvalidDataException($"the skin names bone {bw.Bone}, which the skeleton lacks")).ToList();
                    corners[c] = new Corner([m.Positions[3 * k.P], m.Positions[3 * k.P + 1], m.Positions[3 * k.P + 2]],
                        k.N >= 0 ? [m.Normals[3 * k.N], m.Normals[3 * k.N + 1], m.Normals[3 * k.N + 2]] : [0, 0, 0],
                        k.T0 >= 0 ? [m.Uv0[2 * k.T0], m.Uv0[2 * k.T0 + 1]] : [0, 0], skin);
                }
                tris.Add((first + m.TriangleMaterial[t], corners));
            }
        }
        List<Draw> draws = Draws(tris, opts.SplitPalettes);

        // The clips: each key sampled, filtered, and laid out bone by bone in the bin's order.
        var clips = new List<Clip>();
        for (int i = 0; i < src.Animations.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (name, load) = src.Animations[i];
            Retro.Anim a = load();
            var filter = opts.KeyFilter?.Invoke(a, name);
            int keys = Math.Max(a.Keys, 1);
            var data = new float[keys * order.Count * 10];
            for (int k = 0; k < keys; k++)
            {
                a.Sample(k * a.Tick, out var rot, out var trans);
                filter?.Invoke(rot, trans);
                for (int j = 0; j < order.Count; j++)
                {
                    int b = order[j], o = (k * order.Count + j) * 10, p = sk.Parent[b];
                    double[] r = rot.TryGetValue(sk.Ids[b], out var rr) ? rr : [0, 0, 0, 1];
                    // A bone the clip leaves out keeps its bind offset from its parent.
                    double[] tr = trans.TryGetValue(sk.Ids[b], out var tt) ? tt
                        : [sk.Bind[b][0] - (p >= 0 ? sk.Bind[p][0] : 0), sk.Bind[b][1] - (p >= 0 ? sk.Bind[p][1] : 0), sk.Bind[b][2] - (p >= 0 ? sk.Bind[p][2] : 0)];
                    for (int q = 0; q < 4; q++) data[o + q] = (float)r[q];
                    for (int q = 0; q < 3; q++) { data[o + 4 + q] = (float)tr[q]; data[o + 7 + q] = 1f; }
                }
            }
            clips.Add(new Clip(name, (keys - 1) * a.Tick, a.Tick, keys, data));
            progress?.Invoke(0.1f + 0.6f * (i + 1) / src.Animations.Count, $"clip {name}: {keys} keys");
        }

        result.Bytes = Save(Path.Combine(outDir, opts.BaseName + ".bin"), bones, draws, clips);
        result.Bones = bones.Count;
        result.Materials = draws.Count;
        result.Animations = clips.Count;
        Log(0.8f, $"{opts.BaseName}.bin: {bones.Count} bones, {draws.Count} draws, {tris.Count} triangles, {clips.Count} clips");

        // The materials, one a draw, and the textures they name.
        var written = new HashSet<ulong>();
        var json = new List<object>();
        foreach (Draw d in draws)
        {
            GunMaterial mat = materials[d.Material];
            foreach (ulong id in mat.TexIds)
            {
                ct.ThrowIfCancellationRequested();
                if (!written.Add(id)) continue;
                byte[]? rgba = Txtr.Decode(src.Texture(id), out uint format, out int w, out int h);
                if (rgba == null) { Log(0.9f, $"texture {id:x8}: format {format} is not decoded"); continue; }
                PngOut.Write(Path.Combine(outDir, $"{id:x8}.png"), rgba, w, h);
                result.Textures++;
            }
            bool blend = mat.BlendSrc != 1 || mat.BlendDst != 0;
            json.Add(new PyJson.Obj
            {
                { "name", $"{opts.BaseName}_mat{d.Material}" },
                { "lit", mat.Channels.Length > 0 && (mat.Channels[0] & 1) != 0 },
                { "layers", mat.TexIds.Select((id, i) => (object)new PyJson.Obj { { "name", $"{id:x8}" }, { "texmap", i }, { "texcoord", i } }).ToList() },
                { "blend", blend }, { "blendSrc", mat.BlendSrc }, { "blendDst", mat.BlendDst }, { "depthWrite", !blend },
                { "alphaTest", (mat.Flags & 0x20) != 0 },
            });
        }
        File.WriteAllText(Path.Combine(outDir, opts.BaseName + ".gx.json"),
            PyJson.Dump(new PyJson.Obj { { "source", src.Source }, { "materials", json } }, 1, "\n"));
        if (opts.Cfg != null)
            File.WriteAllText(Path.Combine(outDir, opts.BaseName + ".cfg"), opts.Cfg(result));
        Log(1f, $"{opts.BaseName}.gx.json: {draws.Count} draws, {result.Textures} textures");
    }

    /// <summary>
    /// The draws: one a material, in material order, split when asked so that no palette holds
    /// more than <see cref="MaxPalette"/> bones. A corner keeps its four heaviest bones, their
    /// weights renormalised; normals are normalised.
    /// </summary>
    public static List<Draw> Draws(IEnumerable<(int Material, Corner[] Corners)> tris, bool split)
    {
        var draws = new List<Draw>();
        foreach (var group in tris.GroupBy(t => t.Material).OrderBy(g => g.Key))
        {
            var d = new Draw { Material = group.Key };
            foreach (var (_, corners) in group)
            {
                var chosen = corners.Select(c => c.Skin.OrderByDescending(x => x.W).Take(4).ToList()).ToArray();
                var need = chosen.SelectMany(s => s.Select(x => x.Bone)).Distinct().Where(b => !d.Palette.Contains(b)).ToList();
                if (split && d.Palette.Count + need.Count > MaxPalette)
                {
                    draws.Add(d);
                    d = new Draw { Material = group.Key };
                    need = chosen.SelectMany(s => s.Select(x => x.Bone)).Distinct().ToList();
                }
                d.Palette.AddRange(need.Order());
                for (int c = 0; c < 3; c++)
                {
                    Corner k = corners[c];
                    var s = chosen[c];
                    double sum = Math.Max(s.Sum(x => x.W), 1e-12);
                    double nl = Math.Sqrt(k.N.Sum(x => x * x)) + 1e-12;
                    d.Vertices.AddRange(k.P.Select(x => (float)x));
                    d.Vertices.AddRange(k.N.Select(x => (float)(x / nl)));
                    d.Vertices.AddRange([(float)k.Uv[0], (float)k.Uv[1], 1f, 1f, 255.999f]);
                    for (int q = 0; q < 4; q++) d.Vertices.Add(q < s.Count ? d.Palette.IndexOf(s[q].Bone) : 0);
                    for (int q = 0; q < 4; q++) d.Vertices.Add(q < s.Count ? (float)(s[q].W / sum) : 0f);
                }
            }
            draws.Add(d);
        }
        return draws;
    }

    /// <summary>Writes the .bin; gives its length in bytes.</summary>
    public static int Save(string path, IReadOnlyList<Bone> bones, IReadOnlyList<Draw> draws, IReadOnlyList<Clip> clips)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("MPHGUN2\0"));
        w.Write((uint)bones.Count);
        foreach (Bone b in bones)
        {
            w.Write(b.Parent);
            for (int c = 0; c < 4; c++) for (int q = 0; q < 4; q++) w.Write((float)b.InvBind[4 * q + c]);
            Str(w, b.Name);
        }
        w.Write((uint)draws.Count);
        foreach (Draw d in draws)
        {
            w.Write((uint)d.Palette.Count);
            foreach (int x in d.Palette) w.Write(x);
            w.Write((uint)(d.Vertices.Count / 19));
            foreach (float f in d.Vertices) w.Write(f);
        }
        w.Write((uint)clips.Count);
        foreach (Clip c in clips)
        {
            Str(w, c.Name);
            w.Write((float)c.Duration);
            w.Write((float)c.Dt);
            w.Write((uint)c.Frames);
            foreach (float f in c.Data) w.Write(f);
        }
        w.Flush();
        File.WriteAllBytes(path, stream.ToArray());
        return (int)stream.Length;
    }

    // A name as a length byte and at most 255 Latin-1 bytes.
    private static void Str(BinaryWriter w, string s)
    {
        byte[] bytes = Encoding.Latin1.GetBytes(s);
        int len = Math.Min(bytes.Length, 255);
        w.Write((byte)len);
        w.Write(bytes, 0, len);
    }
}
