/*
 * Loads a baked arena and draws it two ways. Bundle.Read takes the interleaved vertices and
 * batches from arena.bin and the materials from arena.gx.json, then decodes and shrinks the
 * textures the materials name, caching each by name. DepthOnly rasterises only the opaque pass-0
 * world into inverse depth and back-face flags for scoring views. Render walks the passes in a
 * fixed order and shades each covered pixel through Shade, Light when an extra supplies lighting,
 * and Blend against a shared inverse-depth buffer. It then applies underwater fog and box-filters
 * the supersampled image down to RGBA bytes.
 */
using System.Numerics;
using System.Text;
using MphRecomp.Assets;
using MphRecomp.Import;

namespace MphRecomp.Arenas;

public static partial class ArenaThumbnail
{
    // A decoded RGBA texture.
    sealed class Tex
    {
        /// <summary>
        /// Px is row-major RGBA, four bytes per texel, W*H*4 bytes in all.
        /// </summary>
        public int W, H;
        public byte[] Px = [];
    }

    // The material as the renderer reads it: which texture each unit samples, which texcoord set
    // feeds that unit, how each set's coordinates are produced, the wrap modes and each set's
    // UV matrix. Read once at bundle time.
    sealed class Mat
    {
        public GxMaterial Gx = null!;
        /// <summary>
        /// Units is indexed by texture map id. Tc maps each unit to the texcoord set whose Mode and
        /// Mtx produce its coordinates.
        /// </summary>
        public readonly Tex?[] Units = new Tex[8];
        public readonly int[] Tc = new int[8];
        // Per texcoord set: 0 the first UV set, 1 a sphere map from the normal, 2 the second UV set.
        public readonly int[] Mode = new int[8];
        /// <summary>
        /// Indexed by unit, like Units, not by texcoord set.
        /// </summary>
        public readonly int[] WrapS = new int[8], WrapT = new int[8];
        // Per texcoord set, identity where the layer has no UV matrix.
        public readonly float[][] Mtx = new float[8][];
    }

    // The baked arena: vertices, batches and materials, decoded once.
    sealed class Bundle
    {
        /// <summary>
        /// V is interleaved with Floats values per vertex: position at 0-2, normal at 3-5, first UV
        /// at 6-7 and second UV at 8-9, so Floats must be at least 10 for Uv1. Triangles are
        /// consecutive vertex triples with no index buffer.
        /// </summary>
        public float[] V = [];
        public int Floats;
        /// <summary>
        /// Each batch draws Count vertices starting at vertex First, with material index Mat, in
        /// render pass Pass.
        /// </summary>
        public readonly List<(int Mat, int First, int Count, int Pass)> Batches = [];
        public readonly List<Mat> Mats = [];

        // Reads arena.bin and arena.gx.json from dir and loads the textures the materials name.
        public static Bundle? Read(string dir, Action<string>? log)
        {
            string bin = Path.Combine(dir, "arena.bin");
            string gx = Path.Combine(dir, "arena.gx.json");
            if (!File.Exists(bin) || !File.Exists(gx))
                return null;
            var b = new Bundle();
            var mats = GxJson.Read(gx);
            // Which texcoord sets read the second UV set, per material, and which textures have
            // at most one mip level.
            var uvSets = new List<HashSet<int>>();
            var noMips = new HashSet<string>();
            // The file is parsed again as raw JSON for the per-layer uv flag and the mips table.
            // uvSets is matched to mats by position, so both must list materials in the same
            // order.
            using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(gx)))
            {
                foreach (var m in doc.RootElement.GetProperty("materials").EnumerateArray())
                {
                    var set = new HashSet<int>();
                    foreach (var l in m.GetProperty("layers").EnumerateArray())
                        if (l.TryGetProperty("uv", out var uv) && uv.GetInt32() == 1)
                            set.Add(l.GetProperty("texcoord").GetInt32());
                    uvSets.Add(set);
                }
                if (doc.RootElement.TryGetProperty("mips", out var mips))
                    foreach (var t in mips.EnumerateObject())
                        if (t.Value.GetInt32() <= 1)
                            noMips.Add(t.Name);
            }
            var textures = new Dictionary<string, Tex?>();
            for (int m = 0; m < mats.Count; m++)
            {
                var gmat = mats[m];
                gmat.Reg[2] = Vector4.One;
                var mat = new Mat { Gx = gmat };
                for (int t = 0; t < 8; t++)
                {
                    var l = gmat.Layers[t];
                    // Shade reads this 3x3 matrix column by column: u' = m0*u + m3*v + m6 and v' =
                    // m1*u + m4*v + m7.
                    mat.Mtx[t] = l?.UvMtx ?? [1, 0, 0, 0, 1, 0, 0, 0, 1];
                    if (l == null)
                        continue;
                    // Map modes 1, 3 and 4, or mode 0 with texgen source 1, sample a sphere map.
                    // Otherwise a layer flagged uv 1 in the JSON reads the second UV set, and any
                    // other layer reads the first.
                    mat.Mode[t] = l.MapMode is 1 or 3 or 4 ? 1 : l.MapMode == 0 && gmat.TexGenSrc[t] == 1 ? 1 : uvSets[m].Contains(t) ? 2 : 0;
                    // A layer whose map id is outside 0..7 keeps its texcoord mode but binds no
                    // unit. When two layers name the same id, the later one wins.
                    if (l.TexMapId is >= 0 and < 8)
                    {
                        mat.Units[l.TexMapId] = Load(l.Name ?? gmat.TexNames[l.TexMapId], dir, textures, noMips, log);
                        mat.Tc[l.TexMapId] = t;
                        mat.WrapS[l.TexMapId] = l.WrapS;
                        mat.WrapT[l.TexMapId] = l.WrapT;
                    }
                }
                b.Mats.Add(mat);
            }
            // The layout is an 8-byte magic, then int32 floats per vertex, vertex count and batch
            // count, then four int32s per batch, then the vertex floats, read little-endian. A
            // wrong magic returns null.
            using var r = new BinaryReader(File.OpenRead(bin));
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "MPHARN1\0")
                return null;
            b.Floats = r.ReadInt32();
            int n = r.ReadInt32(), batches = r.ReadInt32();
            for (int i = 0; i < batches; i++)
                b.Batches.Add((r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
            b.V = new float[n * b.Floats];
            for (int i = 0; i < b.V.Length; i++)
                b.V[i] = r.ReadSingle();
            return b;
        }

        // One mip level down: a 2x2 box filter, rounded.
        static byte[] Half(byte[] px, ref int w, ref int h)
        {
            // Odd dimensions are floored, which drops the last row or column. The +2 rounds to
            // nearest: texels 10, 11, 12 and 13 sum to 46 and give 48 / 4 = 12.
            int w2 = w / 2, h2 = h / 2;
            var src = px;
            px = new byte[w2 * h2 * 4];
            for (int y = 0; y < h2; y++)
                for (int x = 0; x < w2; x++)
                    for (int c = 0; c < 4; c++)
                    {
                        int s = src[((2 * y) * w + 2 * x) * 4 + c] + src[((2 * y) * w + 2 * x + 1) * 4 + c]
                              + src[((2 * y + 1) * w + 2 * x) * 4 + c] + src[((2 * y + 1) * w + 2 * x + 1) * 4 + c];
                        px[(y * w2 + x) * 4 + c] = (byte)((s + 2) / 4);
                    }
            w = w2;
            h = h2;
            return px;
        }

        static Tex? Load(string? name, string dir, Dictionary<string, Tex?> textures, HashSet<string> noMips, Action<string>? log)
        {
            if (name == null)
                return null;
            // Results are cached by name, failures included, so each texture is read and halved
            // once and a bad one is logged once.
            if (textures.TryGetValue(name, out Tex? t))
                return t;
            string file = Path.Combine(dir, name + ".png");
            try
            {
                // Textures with mips are halved until they are at most 256 wide.
                byte[] px = PngOut.Read(file, out int w, out int h);
                // The loop stops at 256 wide or less, at height 1, or at an odd size. For example,
                // 1024x512 becomes 512x256 and then 256x128.
                while (!noMips.Contains(name) && w > 256 && h > 1 && w % 2 == 0 && h % 2 == 0)
                    px = Half(px, ref w, ref h);
                t = new Tex { W = w, H = h, Px = px };
            }
            catch (Exception e)
            {
                log?.Invoke($"thumbnail: texture {name}: {e.Message}");
                // Shade samples a null unit as white, so a texture that fails to load does not
                // darken its stage.
                t = null;
            }
            textures[name] = t;
            return t;
        }

        public Vector3 Pos(int v) => new(V[v * Floats], V[v * Floats + 1], V[v * Floats + 2]);
        public Vector3 Nrm(int v) => new(V[v * Floats + 3], V[v * Floats + 4], V[v * Floats + 5]);
        public Vector2 Uv0(int v) => new(V[v * Floats + 6], V[v * Floats + 7]);
        public Vector2 Uv1(int v) => new(V[v * Floats + 8], V[v * Floats + 9]);
    }

    // Occupancy only -- where the level's opaque geometry is, not what it looks like: inverse
    // depth per pixel, and whether the nearest surface there faces away.
    static void DepthOnly(Bundle b, Matrix4x4 view, int w, int h, float[] depth, bool[] back)
    {
        Array.Clear(depth);
        Array.Clear(back);
        // Only pass 0 without alpha test counts as occupancy. It is drawn double-sided, and the
        // nearest surface wins as the largest 1/z. A depth of 0 marks an empty pixel, since every
        // drawn 1/z is positive.
        foreach (var (m, first, count, pass) in b.Batches)
            if (pass == 0 && !b.Mats[m].Gx.AlphaTest)
                for (int v = first; v + 2 < first + count; v += 3)
                {
                    Vector3 p0 = Vector3.Transform(b.Pos(v), view);
                    Vector3 p1 = Vector3.Transform(b.Pos(v + 1), view);
                    Vector3 p2 = Vector3.Transform(b.Pos(v + 2), view);
                    Vector3 normalSum = Vector3.TransformNormal(b.Nrm(v) + b.Nrm(v + 1) + b.Nrm(v + 2), view);
                    // In view space the eye sits at the origin, so the centroid is the view ray. A
                    // summed normal pointing along it means the triangle faces away. This flag
                    // covers the whole triangle, so the rasteriser's own backFacing argument is
                    // ignored.
                    bool backs = Vector3.Dot(normalSum, (p0 + p1 + p2) / 3) > 0;
                    Raster(p0, p1, p2, w, h, 0, (x, y, iz, _, _) =>
                    {
                        int i = y * w + x;
                        if (iz <= depth[i])
                            return;
                        depth[i] = iz;
                        back[i] = backs;
                    });
                }
    }

    // The colour pass, drawn at Super times the size and box-filtered down: the sky pass first
    // (rotation only, no depth), then the opaque world, the extras at their positions, the
    // placed passes when THUMB_PLACED asks for them, and passes 1, 2 and 5 last. An eye inside
    // a water volume tints the whole frame.
    static byte[] Render(Bundle b, Vector3 eye, Vector3 target, int width, int height, IReadOnlyList<Extra>? extras)
    {
        int w = width * Super, h = height * Super;
        var color = new Vector4[w * h];
        var depth = new float[w * h];
        Matrix4x4 view = Matrix4x4.CreateLookAt(eye, target, Vector3.UnitY);
        // skyView drops the translation so the sky is drawn around the eye wherever it stands. rot
        // keeps only the 3x3 rotation and turns normals into view space for sphere maps.
        Matrix4x4 skyView = view;
        skyView.Translation = Vector3.Zero;
        var rot = new Matrix4x4(view.M11, view.M12, view.M13, 0, view.M21, view.M22, view.M23, 0,
            view.M31, view.M32, view.M33, 0, 0, 0, 0, 1);
        var passes = new List<(int Pass, Matrix4x4 Model, Extra? Extra)>
        {
            (3, Matrix4x4.Identity, null),
            (0, Matrix4x4.Identity, null),
        };
        // Each extra without WaterMax adds its pass again at its own position, so a pass shared by
        // several extras is drawn once per extra.
        if (extras != null)
            foreach (Extra given in extras.Where(e => e.WaterMax == null))
                passes.Add((given.Pass, Matrix4x4.CreateTranslation(given.At), given));
        if (Environment.GetEnvironmentVariable("THUMB_PLACED") == "1")
        {
            // THUMB_PLACED replaces the extras' passes from 6 up with every such pass found in the
            // batches, in ascending order. A null PassModels entry has no value, so that pass is
            // skipped.
            passes.RemoveAll(p => p.Pass >= 6);
            foreach (int pass in b.Batches.Select(t => t.Pass).Where(p => p >= 6).Distinct().OrderBy(p => p))
            {
                Matrix4x4? placement = Matrix4x4.Identity;
                if (PassModels != null && PassModels.TryGetValue(pass, out Matrix4x4? placed))
                    placement = placed;
                if (placement.HasValue)
                    passes.Add((pass, placement.Value, null));
            }
        }
        passes.Add((1, Matrix4x4.Identity, null));
        passes.Add((2, Matrix4x4.Identity, null));
        passes.Add((5, Matrix4x4.Identity, null));

        foreach (var (pass, model, extra) in passes)
        {
            bool sky = pass == 3;
            foreach (var (mi, first, count, batchPass) in b.Batches)
            {
                if (batchPass != pass)
                    continue;
                Mat m = b.Mats[mi];
                GxMaterial g = m.Gx;
                // System.Numerics uses row vectors, so model * view applies the model matrix
                // first.
                Matrix4x4 modelView = sky ? skyView : model * view;
                // The rasterised colour is white for unlit materials and lit sky, 0.7 for lit pass
                // 4 and passes from 6 up, and black for other lit passes. An extra with an ambient
                // colour replaces it through Light.
                Vector3 rasc = new(g.Lit ? (sky ? 1f : (pass >= 6 || pass == 4 ? 0.7f : 0f)) : 1f);
                Extra? light = g.Lit && extra?.Ambient != null ? extra : null;
                for (int v = first; v + 2 < first + count; v += 3)
                {
                    Vector3 p0 = Vector3.Transform(b.Pos(v), modelView);
                    Vector3 p1 = Vector3.Transform(b.Pos(v + 1), modelView);
                    Vector3 p2 = Vector3.Transform(b.Pos(v + 2), modelView);
                    int v0 = v;
                    Raster(p0, p1, p2, w, h, 1, (x, y, iz, wt, _) =>
                    {
                        int i = y * w + x;
                        // The sky ignores depth. Elsewhere a fragment is rejected only when it
                        // lies clearly behind the stored surface; the 0.9999 factor lets coplanar
                        // layers at equal depth through.
                        if (!sky && depth[i] > 0 && iz < depth[i] * 0.9999f)
                            return;
                        Vector4 src = Shade(b, m, v0, wt, rot, light != null ? Light(light, b, v0, wt, model) : rasc);
                        if (g.AlphaTest && src.W < 128f / 255f)
                            return;
                        Vector4 dst = color[i];
                        Vector4 blended = g.BlendEnable ? Blend(src, dst, g.BlendSrc, g.BlendDst) : src;
                        color[i] = Vector4.Clamp(blended, Vector4.Zero, Vector4.One);
                        // Depth keeps the nearest value. The sky writes none, so the world drawn
                        // after it covers it.
                        if (!sky && g.DepthWrite)
                            depth[i] = MathF.Max(depth[i], iz);
                    });
                }
            }
        }

        // The water box includes its minimum faces and excludes its top, so an eye exactly at the
        // surface is not tinted.
        if (extras != null && extras.Any(e => e.WaterMax is Vector3 top
            && eye.X >= e.At.X && eye.X <= top.X && eye.Z >= e.At.Z && eye.Z <= top.Z && eye.Y >= e.At.Y && eye.Y < top.Y))
        {
            var fog = new Vector4(EchoesArena.WaterFog[0], EchoesArena.WaterFog[1], EchoesArena.WaterFog[2], 1);
            for (int i = 0; i < color.Length; i++)
                color[i] = Vector4.Lerp(color[i], fog, UnderwaterTint);
        }

        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                Vector4 sum = Vector4.Zero;
                for (int sy = 0; sy < Super; sy++)
                    for (int sx = 0; sx < Super; sx++)
                        sum += color[(y * Super + sy) * w + x * Super + sx];
                // Each output pixel averages Super*Super samples, four when Super is 2. Alpha is
                // always written as opaque.
                sum /= Super * Super;
                int o = (y * width + x) * 4;
                pixels[o] = (byte)MathF.Round(sum.X * 255);
                pixels[o + 1] = (byte)MathF.Round(sum.Y * 255);
                pixels[o + 2] = (byte)MathF.Round(sum.Z * 255);
                pixels[o + 3] = 255;
            }
        return pixels;
    }
}
