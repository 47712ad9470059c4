/*
 * Turns a source character or static model into a trophy's output folder: PNG textures, a COLLADA
 * .dae, a .gx.json of TEV programs, a .joints.txt for skinned models, and a .convert.json. Convert
 * reads resources by 32-bit id and can join, attach or build extra parts. Convert3 reads a PAK3
 * set by 64-bit id and merges everything into a single part. Both fill a Result with the main
 * model as Parts[0] and one shared scale, then hand it to Finish, which writes every file.
 * Positions go through ToTrophy into Y-up, X-negated, scaled doubles; Parts[0] is the one that
 * Joints and the final report read.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Hd;

// Port of tools/prime_to_trophy.py: a Retro model (with its skeleton, when it has one) to a
// trophy's .dae, textures, .gx.json, .joints.txt and .convert.json.
public static class RetroTrophy
{
    /// <summary>
    /// The .dae and .joints.txt text is built with "\n" and converted to CRLF just before writing;
    /// the .gx.json dump is given this as its newline instead.
    /// </summary>
    private const string Crlf = "\r\n";

    /// <summary>
    /// One model with its materials and its vertex arrays already in trophy axes. Tag prefixes
    /// every geometry, material and program name built from this part ("mat", "add0_mat",
    /// "att1_mat"), which keeps names from different parts from colliding.
    /// </summary>
    public sealed class Part
    {
        /// <summary>
        /// Always set by whoever creates the part; Dae, GxPrograms and Joints read its triangles,
        /// texcoords and skin.
        /// </summary>
        public Cmdl Model = null!;
        public Mat[] Mats = Array.Empty<Mat>();
        /// <summary>
        /// P holds flat x,y,z triples parallel to Model.Positions, scaled; N holds the normals,
        /// converted the same way with scale 1.
        /// </summary>
        public double[] P = Array.Empty<double>();
        public double[] N = Array.Empty<double>();
        public string Tag = "mat";
        public string? Owner;                 // attached part's bone: its positions count toward that bone's centre
    }

    /// <summary>
    /// A material in one shape for both loaders, so Dae and GxPrograms never need to know which
    /// format it came from.
    /// </summary>
    public sealed class Mat
    {
        /// <summary>
        /// Widened to ulong so 32-bit and 64-bit resource ids share one type; a stage's Tex indexes
        /// this array, and 255 in Tex means no texture.
        /// </summary>
        public ulong[] TexIds = Array.Empty<ulong>();
        public uint Flags;
        /// <summary>
        /// Each entry is one konst colour of 0-255 integer components; GxPrograms divides them by
        /// 255 and pads the list to four slots.
        /// </summary>
        public int[][] Konst = Array.Empty<int[]>();
        public uint[] Channels = Array.Empty<uint>();
        public Cmdl.TevStage[] Stages = Array.Empty<Cmdl.TevStage>();
        public Cmdl.TexGen[] TexGens = Array.Empty<Cmdl.TexGen>();
        public Cmdl.UvAnim?[] UvAnims = Array.Empty<Cmdl.UvAnim?>();
        public int BlendDst;
        public int BlendSrc;
        /// <summary>
        /// Converts the ids and konst components element by element; the stage, texgen, channel and
        /// UV-animation arrays are assigned as they are, not copied.
        /// </summary>
        public static Mat From(Cmdl.Material m) => new()   // the decoded Retro material
        {
            TexIds = m.TexIds.Select(static x => (ulong)x).ToArray(), Flags = m.Flags,
            Konst = m.Konst.Select(static c => c.Select(static x => (int)x).ToArray()).ToArray(),
            Channels = m.Channels, Stages = m.Stages, TexGens = m.TexGens,
            UvAnims = m.UvAnims, BlendDst = m.BlendDst, BlendSrc = m.BlendSrc,
        };
        public static Mat From(Retro3.GxMaterial3 m) => new()   // the PAK3 material's own fields
        {
            TexIds = m.TexIds, Flags = m.Flags, Konst = m.Konst, Channels = m.Channels, Stages = m.Stages,
            TexGens = m.TexGens, UvAnims = m.UvAnims, BlendDst = m.BlendDst, BlendSrc = m.BlendSrc,
        };
    }

    /// <summary>
    /// State carried through the whole conversion. The loaders fill Parts, Skeleton and Scale,
    /// VeinBall.Build may add parts and texture filters, and Finish counts Textures and Materials
    /// and appends to Log.
    /// </summary>
    public sealed class Result
    {
        public double Scale, Feet;
        public int Textures, Materials;
        public Cinf? Skeleton;                // the character's own skeleton; null for a static model
        public readonly List<string> Log = [];
        public readonly List<Part> Parts = [];
        /// <summary>
        /// Finish applies a filter after the recipe's recolour and before the rows are flipped and
        /// the PNG is written.
        /// </summary>
        public readonly Dictionary<ulong, Action<byte[]>> TexFilters = [];  // trophy tid -> filter on the decoded texels
    }

    /// <summary>
    /// res maps a 32-bit resource id to its bytes. The main model comes either straight from
    /// h.Cmdl, or from the character h.Char of h.Ancs, optionally replaced by h.Model wearing that
    /// character's skin. Joined, attached and vein parts follow, all using the main model's scale.
    /// </summary>
    public static Result Convert(Func<uint, byte[]> res, HdRecipe h, string outDir,
                                 Action<float, string>? progress = null,
                                 CancellationToken ct = default)
    {
        var result = new Result();
        // Every message is kept in the result's log and forwarded to the optional progress
        // callback with a 0-1 fraction.
        void Say(float f, string msg) { result.Log.Add(msg); progress?.Invoke(f, msg); }
        Directory.CreateDirectory(outDir);

        Cmdl mm;
        Cinf? cinf = null;
        if (h.Cmdl is { } mid)                 // a model named directly, without a character
        {
            // checked makes an id that doesn't fit in 32 bits throw OverflowException rather than
            // wrap to another resource.
            mm = Cmdl.Load(res, checked((uint)mid), null, h.MatSet);
            Say(0.05f, $"model {mid:x8}: material set {h.MatSet} of {mm.MaterialSets}");
        }
        else
        {
            var (ancs, ch, cinfTag) = Ancs.FindCharacter(res(h.Ancs), h.Char);
            mm = Cmdl.Load(res, ancs, h.Static ? null : ch, h.MatSet);
            if (h.Model is { } mtag)
            {
                // A separate model on the character's own skin: each of its positions takes
                // the skin weight of the nearest position of the character's model.
                var own = mm;
                // The character's own model is kept as own only to lend its skin weights; from
                // here on mm is the separate model.
                mm = Cmdl.Load(res, mtag, null, h.MatSet);
                mm.Skin = SkinFrom(own, mm, out int exact);
                Say(0.05f, $"{h.Char}: model {mtag:x8} on {ancs:x8}'s skin, {exact} of {mm.PositionCount} positions exactly on it");
            }
            cinf = h.Static ? null : Cinf.Load(res(cinfTag));
            if (h.Static) Say(0.05f, $"{h.Char}: model {ancs:x8}, material set {h.MatSet} of {mm.MaterialSets}");
        }
        result.Skeleton = cinf;
        // Measured on the main model alone, before any joined or attached part exists; every part
        // then uses the same s, so they stay aligned.
        var s = Scale(mm, h);
        result.Scale = s;
        // Bone positions by name, in the skeleton's own unscaled axes; if two bones share a name
        // the later one wins, and a null name is stored under "".
        var landmarks = new Dictionary<string, double[]>(StringComparer.Ordinal);
        if (cinf is not null)
            foreach (var b in cinf.Bones.Values) landmarks[b.Name ?? ""] = [b.X, b.Y, b.Z];
        // The main model must be Parts[0]: Finish, Joints and the final report all read it from
        // there.
        result.Parts.Add(new Part { Model = mm, Mats = mm.Materials.Select(Mat.From).ToArray(),
                                    P = ToTrophy(mm.Positions, s), N = ToTrophy(mm.Normals, 1), Tag = "mat" });

        for (int ai = 0; ai < h.Adds.Length; ai++)
        {
            var a = h.Adds[ai];
            // Joined models already sit in the main model's space, so they get no offset and no
            // owning bone.
            var jm = Cmdl.Load(res, a.Cmdl, null, a.MatSet);
            result.Parts.Add(new Part { Model = jm, Mats = jm.Materials.Select(Mat.From).ToArray(),
                                        P = ToTrophy(jm.Positions, s), N = ToTrophy(jm.Normals, 1), Tag = $"add{ai}_mat" });
            Say(0.1f, $"joined {a.Cmdl:x8} (material set {a.MatSet} of {jm.MaterialSets}): {jm.TriangleCount} triangles");
        }

        // Attached models: placed at a locator of the skeleton, owned by a bone
        for (int ai = 0; ai < h.Attaches.Length; ai++)
        {
            var a = h.Attaches[ai];
            // Attached models always load material set 0.
            var am = Cmdl.Load(res, a.Cmdl, null, 0);
            // The locator's position is added to every attached position in source axes, before
            // scaling and the axis swap.
            if (!landmarks.TryGetValue(a.Locator, out var off))
                throw new InvalidDataException($"{h.Char}: no locator '{a.Locator}' in the skeleton");
            // Owner makes Joints count this part's positions toward that bone's mesh centre.
            result.Parts.Add(new Part { Model = am, Mats = am.Materials.Select(Mat.From).ToArray(),
                                        P = ToTrophy(am.Positions, s, off), N = ToTrophy(am.Normals, 1),
                                        Tag = $"att{ai}_mat", Owner = a.Bone });
            Say(0.1f, $"attached {a.Cmdl:x8} at {a.Locator} on {a.Bone}: {am.PositionCount} positions, {am.TriangleCount} triangles");
        }

        // May append parts and texture filters to result, using the same scale and logging through
        // Say.
        if (h.Veins is not null) VeinBall.Build(res, h, result, s, Say);

        ct.ThrowIfCancellationRequested();
        // Finish hands ids back as ulong; the checked narrowing throws if a part names a texture
        // id wider than 32 bits.
        return Finish(id => res(checked((uint)id)), result, h, outDir, Say, ct);
    }

    /// <summary>
    /// Same pipeline for a PAK3 set with 64-bit ids. Either h.Cmdl names one model, or every CHAR
    /// in h.Chars is merged into a single Cmdl that must share one skeleton. Only one Part is
    /// produced, so there are no joined or attached parts here.
    /// </summary>
    public static Result Convert3(Retro3.Pak3Set res, HdRecipe h, string outDir,
                                  Action<float, string>? progress = null,
                                  CancellationToken ct = default)
    {
        var result = new Result();
        void Say(float f, string msg) { result.Log.Add(msg); progress?.Invoke(f, msg); }
        Directory.CreateDirectory(outDir);

        // The port's own storage: a plain .CMDL (v5) carrying the trophy's vertex lists and
        // texcoord sets, so Finish's shared tail -- the GxMat programs, the uv-copy detection,
        // the DAE -- needs no changes.
        var m = new Cmdl { Version = 5 };
        var mats = new List<Mat>();
        Cinf? cinf = null;
        if (h.Cmdl is { } tag)                  // one model, named directly
        {
            // The 64-bit tag is passed through unchanged; this branch loads no skeleton, so cinf
            // stays null.
            var g = Retro3.Cmdl3.Load(res.Get(tag), h.MatSet);
            m.Positions = g.Positions; m.Normals = g.Normals; m.Uv0 = g.Uv0;
            m.Triangles = g.Triangles; m.TriangleMaterial = g.TriangleMaterial; m.MaterialSets = g.MaterialSets;
            mats.AddRange(g.Materials.Select(static x => Mat.From(Retro3.Material3Gx.ToGx(x))));
            Say(0.05f, $"model {tag:x16}: {g.TriangleCount} triangles");
        }
        else                                     // several characters on one skeleton: every part joined
        {
            // The merged buffers. p0, n0 and t0 count the positions, normals and texcoords already
            // appended, so each CHAR's corner indices can be shifted into the merged arrays. For
            // example, if the first CHAR has 100 positions, the second CHAR's corner P = 3 becomes
            // 103.
            var pos = new List<float>(); var nrm = new List<float>(); var uv = new List<float>();
            var tris = new List<Cmdl.Corner>(); var tmat = new List<int>();
            var skin = new List<(uint, float)[]>();
            ulong? world = null;
            int p0 = 0, n0 = 0, t0 = 0;
            foreach (var cid in h.Chars)
            {
                // Of returns the first id of the asked resource type among the CHAR's listed ids,
                // or null when there is none.
                var (type, ids) = Retro3.Char3.CharIds(res.Get(cid), res.TypeOf);
                ulong? Of(string type) => ids.Where(x => x.Item1 == type).Select(static x => (ulong?)x.Item2).FirstOrDefault();
                var model = Of("CMDL") ?? throw new InvalidDataException($"{h.Name}: CHAR {cid:x16} names no model");
                var skn = Of("CSKR") ?? throw new InvalidDataException($"{h.Name}: CHAR {cid:x16} names no skin");
                var rig = Of("CINF") ?? throw new InvalidDataException($"{h.Name}: CHAR {cid:x16} names no skeleton");
                // The first CHAR fixes the skeleton; any later CHAR naming a different one stops
                // the conversion.
                if (world is null) world = rig;
                else if (rig != world) throw new InvalidDataException($"{h.Name}: the parts must share one skeleton");

                var sm = Retro3.Cmdl3.Load(res.Get(model), 0);
                int nv = sm.PositionCount;
                // All four texcoord slots index the same merged Uv0 array and share the t0 offset;
                // a negative index means the slot is absent and stays -1.
                foreach (var c in sm.Triangles) tris.Add(new Cmdl.Corner {
                    P = c.P + p0, N = c.N + n0,
                    T0 = c.T0 >= 0 ? c.T0 + t0 : -1, T1 = c.T1 >= 0 ? c.T1 + t0 : -1,
                    T2 = c.T2 >= 0 ? c.T2 + t0 : -1, T3 = c.T3 >= 0 ? c.T3 + t0 : -1 });
                // each part's materials follow the previous parts': its material indices are offset
                tmat.AddRange(sm.TriangleMaterial.Select(x => x + mats.Count));
                mats.AddRange(sm.Materials.Select(static x => Mat.From(Retro3.Material3Gx.ToGx(x))));
                pos.AddRange(sm.Positions); nrm.AddRange(sm.Normals); uv.AddRange(sm.Uv0);
                // One skin entry is appended per position, in position order, so skin[i] stays
                // matched with merged position i.
                skin.AddRange(Retro3.Skin3.Load(res.Get(skn), nv, sm.SkinOrder, sm.TrianglePositions()));
                // n0 and t0 count triples and pairs of the flat float arrays, not floats.
                p0 += nv; n0 += sm.Normals.Length / 3; t0 += sm.Uv0.Length / 2;
                Say(0.05f, $"{type}: {nv} positions, {sm.TriangleCount} triangles, {sm.Materials.Length} materials");
            }
            // An empty h.Chars leaves world null and ends up here.
            if (world is null) throw new InvalidDataException(h.Name + ": no CHARs");
            m.Positions = pos.ToArray(); m.Normals = nrm.ToArray(); m.Uv0 = uv.ToArray();
            m.Triangles = tris.ToArray(); m.TriangleMaterial = tmat.ToArray(); m.Skin = skin;
            cinf = Cinf.Load(res.Get(world.Value));
        }
        result.Skeleton = cinf;

        // The scale is measured over all merged CHARs together.
        var s = Scale(m, h);
        result.Scale = s;
        result.Parts.Add(new Part { Model = m, Mats = mats.ToArray(),
            P = ToTrophy(m.Positions, s), N = ToTrophy(m.Normals, 1), Tag = "mat" });

        ct.ThrowIfCancellationRequested();
        return Finish(res.Get, result, h, outDir, Say, ct);
    }

    // Each position of the other model takes the skin of the nearest position of the own model
    static List<(uint, float)[]> SkinFrom(Cmdl own, Cmdl other, out int exact)
    {
        // Each position of other gets the weight array of its nearest own position, found by a
        // brute-force squared-distance search over other × own positions. Only own's first
        // min(PositionCount, skin.Count) positions are candidates. Ties keep the lower index,
        // because the comparison is strict. The returned list holds the same weight arrays as
        // own's skin.
        var skin = own.Skin ?? throw new InvalidDataException("the character's own model has no skin");
        int n = Math.Min(own.PositionCount, skin.Count);
        var o = new List<(uint, float)[]>(other.PositionCount);
        exact = 0;
        for (int i = 0; i < other.PositionCount; i++)
        {
            float x = other.Positions[3 * i], y = other.Positions[3 * i + 1], z = other.Positions[3 * i + 2];
            float best = float.MaxValue;
            int nearest = 0;
            for (int j = 0; j < n; j++)
            {
                float dx = own.Positions[3 * j] - x;
                float dy = own.Positions[3 * j + 1] - y;
                float dz = own.Positions[3 * j + 2] - z;
                float d = dx * dx + dy * dy + dz * dz;
                if (d < best) { best = d; nearest = j; }
            }
            // A squared distance under 1e-6 (distance under 0.001) counts as lying exactly on the
            // character's model; this count is used only for the log.
            if (best < 1e-6f) exact++;
            o.Add(skin[nearest]);
        }
        return o;
    }

    // The recipe's own scale, else the model's Z extent brought to the recipe's height
    static double Scale(Cmdl m, HdRecipe h)
    {
        // Any nonzero recipe scale wins outright. Otherwise the scale is Height over the source Z
        // range, since source Z becomes trophy Y. For example, Z from -0.5 to 2.5 with Height 30
        // gives 10.
        if (h.Scale is { } fixedScale && fixedScale != 0) return fixedScale;
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        for (int i = 2; i < m.Positions.Length; i += 3)
        {
            double z = m.Positions[i];
            if (z < lo) lo = z;
            if (z > hi) hi = z;
        }
        return h.Height / (hi - lo);
    }

    /// <summary>
    /// Maps a bone name to the landmark its skinned vertices count toward. The exact RMap entry is
    /// tried first, then the head-part pattern, the finger patterns and the wrist names, then names
    /// ending in LCTR; anything else comes back unchanged. For example, "Neck_1" gives "Spine_2",
    /// "L_index_2" gives "L_wrist", and "R_pinky_1" and "R_wrist" give "R_elbow".
    /// </summary>
    public static string Ds(string j)
    {
        if (RMap.TryGetValue(j, out var a)) return a;
        if (HeadParts.IsMatch(j)) return "Head_1";
        if (LeftHand.IsMatch(j) || j is "L_wrist_input") return "L_wrist";
        if (RightHand.IsMatch(j) || j is "R_wrist" or "R_wrist_input") return "R_elbow";
        if (j.EndsWith("LCTR", StringComparison.Ordinal)) return "R_elbow";
        return j;
    }

    // .NET's "1E-05" written as C's "1e-05" (at least two exponent digits), for the dump's
    // equality tests to hold byte for byte
    static string G6(double v)
    {
        // Examples: 1.5e-5 gives "1.5E-05", which is rewritten to "1.5e-05"; "1E+20" gives
        // "1e+20"; "1E+100" keeps its three digits. Values with no exponent, such as "0.123457",
        // are returned as they are.
        var s = v.ToString("G6", CultureInfo.InvariantCulture);
        int e = s.IndexOf('E');
        if (e < 0) return s;
        char sign = s[(e + 1)..][0] == '-' ? '-' : '+';
        var ex = s[(e + 1)..].TrimStart('+', '-').TrimStart('0').PadLeft(2, '0');
        return s[..e] + "e" + sign + ex;
    }

    /// <summary>
    /// Writes the values space-separated with no trailing space, each in G6.
    /// </summary>
    static void Arr(StringBuilder sb, IEnumerable<double> values)
    {
        bool first = true;
        foreach (var x in values)
        {
            if (!first) sb.Append(' ');
            sb.Append(G6(x)); first = false;
        }
    }

    // Unique indices sorted ascending, and each original index's position in that list:
    // numpy.unique(return_inverse = True).
    static (int[] U, int[] Inv) Unique(List<int> idx)
    {
        // For example, idx [5, 2, 5, 7] gives U [2, 5, 7] and Inv [1, 0, 1, 2]. A negative index
        // such as -1 is kept as a value and sorts first.
        var u = idx.Distinct().OrderBy(static x => x).ToArray();
        var pos = new Dictionary<int, int>(u.Length);
        for (int j = 0; j < u.Length; j++) pos[u[j]] = j;
        return (u, idx.Select(x => pos[x]).ToArray());
    }

    // Python's negative indexing
    static int Wrap(int i, int n) => i >= 0 ? i : i + n;

    // One <geometry> per (part, material) that has triangles, each with its own effect,
    // material and scene node
    static string Dae(List<Part> parts, string name, SortedSet<ulong> texIds)
    {
        // The five libraries are built side by side and joined at the end. Every texture id gets
        // an image, even one that Finish fails to decode.
        var geo = new StringBuilder();
        var mats = new StringBuilder();
        var fx = new StringBuilder();
        var imgs = new StringBuilder();
        var nodes = new StringBuilder();

        foreach (var tid in texIds)
            imgs.Append($"<image id=\"img{tid:x8}\" name=\"{tid:x8}\"><init_from>{tid:x8}.png</init_from></image>");

        for (int pi = 0; pi < parts.Count; pi++)
        {
            var pt = parts[pi];
            var m = pt.Model;
            // nuv is the number of uv pairs. A negative index i is read as i + nuv, so a corner
            // with T0 = -1 reads the last uv pair.
            int nuv = m.Uv0.Length / 2;
            for (int mat = 0; mat < pt.Mats.Length; mat++)
            {
                var ti = new List<int>();
                // Triangles keep their original order within a material; materials with no
                // triangles produce nothing here, matching GxPrograms' filter.
                for (int i = 0; i < m.TriangleMaterial.Length; i++)
                    if (m.TriangleMaterial[i] == mat) ti.Add(i);
                if (ti.Count == 0) continue;

                var pIdx = new List<int>(ti.Count * 3);
                var nIdx = new List<int>(ti.Count * 3);
                var tIdx = new List<int>(ti.Count * 3);
                foreach (var t in ti)
                    for (int c = 0; c < 3; c++)
                    {
                        var cp = m.Triangles[t * 3 + c];
                        pIdx.Add(cp.P); nIdx.Add(cp.N); tIdx.Add(cp.T0);
                    }
                // Positions, normals and uvs are each deduplicated separately, so every geometry
                // carries only the vertices it uses. For example, corners with P [8, 3, 8] write
                // positions 3 and 8 and the indices 1 0 1.
                var (pU, pInv) = Unique(pIdx);
                var (nU, nInv) = Unique(nIdx);
                var (tU, tInv) = Unique(tIdx);

                // gid carries the trophy-facing name, shared with the .gx.json program of the same
                // part and material; gx, made of part and material indices, keeps the XML ids
                // unique.
                var gid = $"{name}_{pt.Tag}{mat}";
                var gx = $"{pi}_{mat}";
                var pm = pt.Mats[mat];
                // The effect's texture is the one stage 0 samples; with no stages, or a Tex past
                // the end of TexIds, the material falls back to a plain white effect.
                int tex = pm.Stages.Length > 0 ? pm.Stages[0].Tex : 255;
                ulong? tex0 = tex < pm.TexIds.Length ? pm.TexIds[tex] : null;
                geo.Append($"<geometry id=\"g{gx}\" name=\"{gid}\"><mesh>\n");
                geo.Append($"<source id=\"g{gx}_pos\"><float_array id=\"g{gx}_pos_a\" count=\"{pU.Length * 3}\">");
                // Positions and normals come from the part's converted arrays, already in trophy
                // axes.
                Arr(geo, pU.SelectMany(i => new[] { pt.P[3 * i], pt.P[3 * i + 1], pt.P[3 * i + 2] }));
                geo.Append($"</float_array><technique_common><accessor source=\"#g{gx}_pos_a\" count=\"{pU.Length}\" stride=\"3\"><param name=\"X\" type=\"float\"/><param name=\"Y\" type=\"float\"/><param name=\"Z\" type=\"float\"/></accessor></technique_common></source>\n");
                geo.Append($"<source id=\"g{gx}_nrm\"><float_array id=\"g{gx}_nrm_a\" count=\"{nU.Length * 3}\">");
                Arr(geo, nU.SelectMany(i => new[] { pt.N[3 * i], pt.N[3 * i + 1], pt.N[3 * i + 2] }));
                geo.Append($"</float_array><technique_common><accessor source=\"#g{gx}_nrm_a\" count=\"{nU.Length}\" stride=\"3\"><param name=\"X\" type=\"float\"/><param name=\"Y\" type=\"float\"/><param name=\"Z\" type=\"float\"/></accessor></technique_common></source>\n");
                geo.Append($"<source id=\"g{gx}_uv\"><float_array id=\"g{gx}_uv_a\" count=\"{tU.Length * 2}\">");
                // UVs come from the model's raw Uv0, because the axis swap doesn't touch
                // texcoords; only uv0 (T0) is exported.
                Arr(geo, tU.SelectMany(i => new[] { (double)m.Uv0[2 * Wrap(i, nuv)], m.Uv0[2 * Wrap(i, nuv) + 1] }));
                geo.Append($"</float_array><technique_common><accessor source=\"#g{gx}_uv_a\" count=\"{tU.Length}\" stride=\"2\"><param name=\"S\" type=\"float\"/><param name=\"T\" type=\"float\"/></accessor></technique_common></source>\n");
                geo.Append($"<vertices id=\"g{gx}_v\"><input semantic=\"POSITION\" source=\"#g{gx}_pos\"/></vertices>\n");
                // Offsets 0, 1 and 2 match the order of the index triplets written into <p> below.
                geo.Append($"<triangles material=\"{gid}\" count=\"{ti.Count}\"><input semantic=\"VERTEX\" source=\"#g{gx}_v\" offset=\"0\"/><input semantic=\"NORMAL\" source=\"#g{gx}_nrm\" offset=\"1\"/><input semantic=\"TEXCOORD\" source=\"#g{gx}_uv\" offset=\"2\" set=\"0\"/><p>");
                for (int k = 0; k < pInv.Length; k++)
                {
                    if (k > 0) geo.Append(' ');
                    geo.Append(pInv[k]).Append(' ').Append(nInv[k]).Append(' ').Append(tInv[k]);
                }
                geo.Append("</p></triangles>\n</mesh></geometry>");

                if (tex0 is { } t0)
                    fx.Append($"<effect id=\"{gid}-fx\"><profile_COMMON><newparam sid=\"s{gx}-surface\"><surface type=\"2D\"><init_from>img{t0:x8}</init_from></surface></newparam><newparam sid=\"s{gx}-sampler\"><sampler2D><source>s{gx}-surface</source></sampler2D></newparam><technique sid=\"common\"><lambert><diffuse><texture texture=\"s{gx}-sampler\" texcoord=\"UVSET0\"/></diffuse></lambert></technique></profile_COMMON></effect>");
                else
                    fx.Append($"<effect id=\"{gid}-fx\"><profile_COMMON><technique sid=\"common\"><lambert><diffuse><color>1 1 1 1</color></diffuse></lambert></technique></profile_COMMON></effect>");

                mats.Append($"<material id=\"{gid}\" name=\"{gid}\"><instance_effect url=\"#{gid}-fx\"/></material>");
                nodes.Append($"<node id=\"n{gx}\" name=\"{gid}\"><instance_geometry url=\"#g{gx}\"><bind_material><technique_common><instance_material symbol=\"{gid}\" target=\"#{gid}\"/></technique_common></bind_material></instance_geometry></node>");
            }
        }

        // Y_UP matches ToTrophy's conversion of source Z into trophy Y.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
            + "<COLLADA xmlns=\"http://www.collada.org/2005/11/COLLADASchema\" version=\"1.4.1\">\n"
            + "<asset><up_axis>Y_UP</up_axis></asset>\n"
            + $"<library_images>{imgs}</library_images>\n"
            + $"<library_effects>{fx}</library_effects>\n"
            + $"<library_materials>{mats}</library_materials>\n"
            + $"<library_geometries>{geo}</library_geometries>\n"
            + $"<library_visual_scenes><visual_scene id=\"scene\">{nodes}</visual_scene></library_visual_scenes>\n"
            + "<scene><instance_visual_scene url=\"#scene\"/></scene>\n</COLLADA>\n";
    }

    // JSON written on one line, ", " separated, as python3's json.dumps writes it: the
    // values in the outputs are compared against the reference's files
    static string Compact(object? v) => v switch
    {
        PyJson.Obj o => "{" + string.Join(", ", o.Select(kv => PyJson.Dump(kv.Key, 1, "\n") + ": " + Compact(kv.Value))) + "}",
        string or bool or null => PyJson.Dump(v, 1, "\n"),
        System.Collections.IEnumerable arr => "[" + string.Join(", ", arr.Cast<object?>().Select(Compact)) + "]",
        _ => PyJson.Dump(v, 1, "\n"),
    };

    // The .gx.json: each material's TEV stages, konst colours and texture layers

    private sealed class GxMat
    {
        /// <summary>
        /// One program per (part, material) with at least one triangle. BakeRegisterColours edits
        /// Konst, KonstPad and Stages in place before ToJson runs.
        /// </summary>
        public string Name = "";
        public List<GxStage> Stages = [];
        public double[][] Konst = Array.Empty<double[]>();
        public bool[] KonstPad = Array.Empty<bool>();                 // slots added as padding, written as integers
        public List<GxLayer> Layers = [];
        public bool Lit, Blend, AlphaTest;
        public int BlendSrc, BlendDst;

        /// <summary>
        /// Keys are written in this fixed order. depthWrite is always the inverse of blend, and
        /// cull is always 2. A padded konst slot is written with integer components, so it appears
        /// as 0 rather than 0.0.
        /// </summary>
        public PyJson.Obj ToJson() => new()
        {
            { "name", Name },
            { "stages", Stages.Select(st => (object)new PyJson.Obj
                { { "c", st.C }, { "cop", st.Cop }, { "cbias", st.Cbias }, { "cscale", st.Cscale }, { "cclamp", st.Cclamp },
                  { "cdest", st.Cdest }, { "a", st.A }, { "aop", st.Aop }, { "abias", st.Abias }, { "ascale", st.Ascale },
                  { "aclamp", st.Aclamp }, { "adest", st.Adest }, { "texmap", st.TexMap }, { "texcoord", st.TexCoord },
                  { "ras", st.Ras }, { "kc", st.Kc }, { "ka", st.Ka } }).ToList() },
            { "konst", Konst.Select((k, i) => (object)k.Select(x => (object)(KonstPad[i] ? (int)x : x)).ToList()).ToList() },
            { "lit", Lit },
            { "layers", Layers.Select(l => (object)new PyJson.Obj
                { { "name", l.Name }, { "texmap", l.TexMap }, { "texcoord", l.TexCoord }, { "env", l.Env },
                  { "scroll", l.Scroll.Select(x => (object)x).ToList() }, { "mtx", l.Mtx.Select(x => (object)x).ToList() } }).ToList() },
            { "blend", Blend }, { "blendSrc", BlendSrc }, { "blendDst", BlendDst }, { "depthWrite", !Blend }, { "alphaTest", AlphaTest }, { "cull", 2 },
        };
    }

    private sealed class GxStage
    {
        /// <summary>
        /// C and A are the stage's four colour and alpha inputs, cloned so that baking a register
        /// colour doesn't alter the loaded stage.
        /// </summary>
        public int[] C = new int[4], A = new int[4];
        public int Cop, Cbias, Cscale, Cclamp, Cdest;
        public int Aop, Abias, Ascale, Aclamp, Adest;
        /// <summary>
        /// TexMap is -1 for a stage with no texture.
        /// </summary>
        public int TexMap, TexCoord, Ras, Kc, Ka;
    }

    private sealed class GxLayer
    {
        public int TexMap, TexCoord;
        public bool Env;
        public string Name = "";
        public double[] Scroll = new double[] { 0, 0 };
        /// <summary>
        /// Scroll is the per-axis UV slide of a mode 2 animation and stays 0, 0 otherwise.
        /// </summary>
        public double[] Mtx = new double[] { 1, 0, 0, 0, 1, 0 };      // row-major 2x3; identity unless a uv copy is fitted
    }

    /// <summary>
    /// Walks parts and materials in the same order and with the same has-triangles filter as Dae,
    /// so program names line up with geometry names.
    /// </summary>
    static List<GxMat> GxPrograms(List<Part> parts, string name, List<string> log)
    {
        var programs = new List<GxMat>();
        foreach (var pt in parts)
        {
            var m = pt.Model;
            int nuv = m.Uv0.Length / 2;
            for (int mat = 0; mat < pt.Mats.Length; mat++)
            {
                if (Array.IndexOf(m.TriangleMaterial, mat) < 0) continue;
                var mm = pt.Mats[mat];

                // konst colours, padded with zeros to the four slots
                var raw = mm.Konst.Select(static c => c.Select(static x => x / 255d).ToList()).ToList();
                while (raw.Count < 4) raw.Add(new[] { 0.0, 0.0, 0.0, 0.0 }.ToList());
                var g = new GxMat
                {
                    Name = $"{name}_{pt.Tag}{mat}",
                    Konst = raw.Take(4).Select(static c => c.ToArray()).ToArray(),
                    KonstPad = Enumerable.Range(0, 4).Select(i => i >= mm.Konst.Length).ToArray(),
                };

                foreach (var st in mm.Stages)
                    g.Stages.Add(new GxStage
                    {
                        C = (int[])st.ColorIn.Clone(), Cop = st.ColorOp.Op, Cbias = st.ColorOp.Bias,
                        Cscale = st.ColorOp.Scale, Cclamp = st.ColorOp.Clamp, Cdest = st.ColorOp.Out,
                        A = (int[])st.AlphaIn.Clone(), Aop = st.AlphaOp.Op, Abias = st.AlphaOp.Bias,
                        Ascale = st.AlphaOp.Scale, Aclamp = st.AlphaOp.Clamp, Adest = st.AlphaOp.Out,
                        TexMap = st.Tex == 255 ? -1 : st.Tex, TexCoord = st.TexCoord,
                        Ras = st.Ras == 4 ? 0 : st.Ras == 5 ? 1 : 7, Kc = st.KColor, Ka = st.KAlpha,
                    });

                // one layer per texture: the texcoord its stages use, whether it is generated
                // from the position or normal (env), the scroll of a sliding UV animation, and
                // the matrix of a texcoord set that is an affine copy of uv0
                for (int ti = 0; ti < mm.TexIds.Length; ti++)
                {
                    // The texcoords of every stage sampling texture ti; only the first one decides
                    // the layer's source, matrix and texcoord.
                    var tcs = mm.Stages.Where(st => st.Tex == ti).Select(static st => st.TexCoord).ToList();
                    // These defaults stand when no stage samples the texture or its texcoord has
                    // no texgen; with mtx 30 no UV animation is looked up.
                    int src = 4, mtx = 30;
                    if (tcs.Count > 0 && tcs[0] < mm.TexGens.Length)
                    {
                        src = mm.TexGens[tcs[0]].Src; mtx = mm.TexGens[tcs[0]].Mtx;
                    }
                    bool env = src is 0 or 1;  // generated from the position or the normal
                    var scroll = new double[2];
                    // Each animation covers three matrix numbers, so for example mtx 33 reads
                    // UvAnims[11]; an index past the array, or a null entry, gives no animation.
                    var anim = mtx / 3 < mm.UvAnims.Length && mtx != 30 ? mm.UvAnims[mtx / 3] : null;
                    if (anim is { Mode: 2 })
                        scroll = new double[] { anim.Params[2], -anim.Params[3] };
                    var mtxLayer = new double[] { 1, 0, 0, 0, 1, 0 };
                    // Modes 0 and 1 also mark the layer as env, as a position or normal source
                    // does.
                    if (anim is { Mode: 0 or 1 })
                        env = true;
                    if (!env && tcs.Count > 0 && src is >= 5 and <= 7)   // a layer on uv1-uv3: is it
                    {                                        // an affine copy of uv0?
                        // Sources 5, 6 and 7 give I = 1, 2 and 3, which selects the corner's T1,
                        // T2 or T3 index.
                        int I = src - 4;
                        var u0 = new List<(double, double)>();
                        var uk = new List<(double, double)>();
                        for (int i = 0; i < m.TriangleMaterial.Length; i++) if (m.TriangleMaterial[i] == mat)
                            for (int c = 0; c < 3; c++)
                            {
                                var cp = m.Triangles[i * 3 + c];
                                int v = I == 2 ? cp.T2 : I == 1 ? cp.T1 : cp.T3;
                                // Samples are collected only from corners that have a uvI index;
                                // T0 is wrapped, but the uvI index is used as it is.
                                if (v >= 0) { int k = Wrap(cp.T0, nuv); u0.Add((m.Uv0[2 * k], m.Uv0[2 * k + 1])); uk.Add((m.Uv0[2 * v], m.Uv0[2 * v + 1])); }
                            }
                        double worst = 0;
                        for (int k = 0; k < u0.Count; k++)
                            worst = Math.Max(worst, Math.Max(Math.Abs(u0[k].Item1 - uk[k].Item1), Math.Abs(u0[k].Item2 - uk[k].Item2)));
                        // When every sample matches within 1e-6, the set is an exact copy of uv0,
                        // and the identity matrix is kept without a log line.
                        if (u0.Count > 0 && worst > 1e-6)
                        {
                            // fit is 3×2: its rows weight u0.x, u0.y and the constant 1; its
                            // columns give uk.x and uk.y.
                            var fit = LeastSquares(u0, uk, out double miss);   // least squares over every corner
                            // [uk.x, uk.y] = [u0.x, u0.y, 1] * fit, written as the layer's 2x3 matrix
                            mtxLayer = new double[] { fit[0, 0], -fit[1, 0], fit[1, 0] + fit[2, 0],
                                                      -fit[0, 1],  fit[1, 1], 1 - fit[1, 1] - fit[2, 1] };
                            log.Add($"{name}_{pt.Tag}{mat} layer {ti}: uv{I} = affine copy of uv0 (worst miss {miss.ToString("F3", CultureInfo.InvariantCulture)})");
                        }
                    }
                    // Only the first stage's texcoord is checked; any mismatch with the texture's
                    // index stops the whole conversion.
                    if (tcs.Count > 0 && tcs[0] != ti)   // the app's GX batches assume texmap == texcoord
                        throw new InvalidDataException($"{name}_{pt.Tag}{mat}: texmap != texcoord (the app's GX batches assume they match)");
                    g.Layers.Add(new GxLayer
                    {
                        Name = $"{mm.TexIds[ti]:x8}", TexMap = ti, TexCoord = tcs.Count > 0 ? tcs[0] : ti,
                        Env = env, Scroll = scroll, Mtx = mtxLayer,
                    });
                }

                g.BlendSrc = mm.BlendSrc; g.BlendDst = mm.BlendDst;
                // Only source 1 with destination 0 counts as unblended; for example (1, 0) is
                // opaque and writes depth.
                g.Blend = mm.BlendSrc != 1 || mm.BlendDst != 0;
                // lit follows bit 0 of the first colour channel, and alphaTest follows bit 0x20 of
                // Flags.
                g.Lit = mm.Channels.Length > 0 && (mm.Channels[0] & 1) != 0;
                g.AlphaTest = (mm.Flags & 0x20) != 0;
                programs.Add(g);
            }
        }
        return programs;
    }

    // The least-squares fit above: X^T X F = X^T uk, X the samples of (uv0, 1), solved per
    // column by Gaussian elimination with partial pivoting
    static double[,] LeastSquares(List<(double, double)> u0, List<(double, double)> uk, out double worstMiss)
    {
        // Accumulates the normal equations A = Σ v·vᵀ (3×3) and B = Σ v·ukᵀ (3×2), with v = (u0.x,
        // u0.y, 1), then solves each of B's two columns separately on an augmented 3×4 copy. For
        // example, uk = 2·u0 gives rows (2, 0), (0, 2), (0, 0).
        var a = new double[3, 3]; var b = new double[3, 2];
        for (int k = 0; k < u0.Count; k++)
        {
            var v = new[] { u0[k].Item1, u0[k].Item2, 1.0 };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) a[i, j] += v[i] * v[j];
                b[i, 0] += v[i] * uk[k].Item1; b[i, 1] += v[i] * uk[k].Item2;
            }
        }
        var x = new double[3, 2];
        for (int col = 0; col < 2; col++)
        {
            var m = new double[3, 4];
            for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) m[i, j] = a[i, j]; m[i, 3] = b[i, col]; }
            for (int c = 0; c < 3; c++)
            {
                int p = c;
                // Partial pivoting: the row with the largest magnitude in the column is moved up.
                for (int r = c + 1; r < 3; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
                if (p != c) for (int j = 0; j < 4; j++) (m[c, j], m[p, j]) = (m[p, j], m[c, j]);
                // Only an exactly zero pivot throws; samples that all lie on one line can leave a
                // tiny nonzero pivot that passes this check.
                if (m[c, c] == 0) throw new InvalidDataException("uv copy: singular fit");
                for (int r = c + 1; r < 3; r++)
                {
                    double f = m[r, c] / m[c, c];
                    for (int j = c; j < 4; j++) m[r, j] -= f * m[c, j];
                }
            }
            // Back substitution from the last row, using the solved entries below the current one.
            for (int i = 2; i >= 0; i--)
            {
                double x0 = m[i, 3];
                for (int j = i + 1; j < 3; j++) x0 -= m[i, j] * x[j, col];
                x[i, col] = x0 / m[i, i];
            }
        }
        // The largest absolute residual in either coordinate over all samples; it is reported only
        // in the log.
        worstMiss = 0;
        for (int k = 0; k < u0.Count; k++)
        {
            double a0 = u0[k].Item1 * x[0, 0] + u0[k].Item2 * x[1, 0] + x[2, 0];
            double a1 = u0[k].Item1 * x[0, 1] + u0[k].Item2 * x[1, 1] + x[2, 1];
            worstMiss = Math.Max(worstMiss, Math.Max(Math.Abs(a0 - uk[k].Item1), Math.Abs(a1 - uk[k].Item2)));
        }
        return x;
    }

    // GX register 1 is set by the game's code, not by the model: where the character's
    // colour is known, a stage reading it reads that colour from a free konst slot instead

    static void BakeRegisterColours(string character, List<GxMat> materials, List<string> log)
    {
        // rgb is null for a character without an entry; the loop still runs so that every stage
        // reading the register is logged.
        Reg1Colour.TryGetValue(character, out var rgb);
        foreach (var mat in materials)
        {
            bool spent = false;
            for (int i = 0; i < mat.Stages.Count; i++)
            {
                var st = mat.Stages[i];
                // Input 5 is only logged and never rewritten.
                if (!spent && st.C.Contains(5)) log.Add($"{mat.Name} stage {i}: reads register 1's ALPHA as a colour -- not handled, reads 0");
                if (!spent && st.C.Contains(4))
                {
                    if (rgb is null) log.Add($"{mat.Name} stage {i}: reads GX register 1, set by the game's code; no colour known for '{character}' -> reads 0");
                    else
                    {
                        // The konst colours that stages reading konst (input 14) already select; a
                        // slot they select is not free even when it is all zeros.
                        var wanted = mat.Stages.Where(x => x.C.Contains(14)).Select(static x => x.Kc).ToHashSet();
                        int slot = -1;
                        for (int k = 0; k < 4; k++)
                            if (mat.Konst[k].All(static x => x == 0) && !wanted.Contains(12 + k)) { slot = k; break; }
                        if (slot < 0) log.Add($"{mat.Name} stage {i}: no free konst slot for the register colour -> reads 0");
                        else if (mat.Stages[i].C.Contains(14) && mat.Stages[i].Kc != 12 + slot)
                            log.Add($"{mat.Name} stage {i}: already reads another konst colour -> register left at 0");
                        else
                        {
                            mat.Konst[slot] = new[] { rgb[0] / 255.0, rgb[1] / 255.0, rgb[2] / 255.0, 1.0 };
                            mat.KonstPad[slot] = false;
                            // Every input 4 in the stage becomes input 14, and Kc points at the
                            // chosen slot; for example, slot 2 gives Kc 14.
                            mat.Stages[i].C = mat.Stages[i].C.Select(static c => c == 4 ? 14 : c).ToArray();
                            mat.Stages[i].Kc = 12 + slot;
                            log.Add($"{mat.Name} stage {i}: game-set register 1 colour ({rgb[0]}, {rgb[1]}, {rgb[2]}) -> konst {slot}");
                        }
                    }
                }
                // Checked after the stage's own inputs, so the writing stage itself can still be
                // baked.
                if (st.Cdest == 2) spent = true;   // this stage writes register 1: later stages read its output
            }
        }
    }

    // The .joints.txt: the landmark bones in trophy axes (x negated, z up to y), the mesh
    // centres of the head, the feet and the hands, and one attach line per hold
    static string Joints(List<Part> parts, Cinf skel, HdRecipe h, double s, out int count)
    {
        // Only the main part's skin decides the vertex groups; attached parts add to a centre only
        // through their Owner.
        var cb = parts[0]; var m = cb.Model; var p = cb.P;
        int npos = m.PositionCount;
        var landmarks = new Dictionary<string, double[]>(StringComparer.Ordinal);
        // Bones are walked by key order, so when two bones share a name, the one with the higher
        // key wins deterministically.
        foreach (var b in skel.Bones.Keys.OrderBy(static x => x)) landmarks[skel.Bones[b].Name ?? ""] = [skel.Bones[b].X, skel.Bones[b].Y, skel.Bones[b].Z];
        var landmarks_seq = new List<(string Key, double[] V)>();
        // landmarks_seq keeps output order: Set replaces an existing key in place and appends a
        // new one, so entries added after the table loop come last.
        void Set(string key, double[] v) { int i = landmarks_seq.FindIndex(x => x.Key == key); if (i >= 0) landmarks_seq[i] = (key, v); else landmarks_seq.Add((key, v)); }
        bool Has(string key) => landmarks_seq.Any(x => x.Key == key);
        double[] Get(string key) => landmarks_seq.First(x => x.Key == key).V;

        foreach (var (n, b) in Landmarks)
            if (landmarks.TryGetValue(b, out var bp))
                Set(n, [-bp[0] * s, bp[2] * s, bp[1] * s]);
        // The fallback is appended after the whole table, not at Pelvis's table position.
        if (!Has("Pelvis") && Has("Skeleton_Root")) Set("Pelvis", Get("Skeleton_Root"));

        var assign = new string[npos];
        var skin = m.Skin ?? throw new InvalidDataException(h.Char + ": the model has no skin");
        for (int i = 0; i < npos; i++)
        {
            // "?" marks a position with no weights or a bone missing from the skeleton; it never
            // matches a centre name.
            if (i >= skin.Count || skin[i].Length == 0) { assign[i] = "?"; continue; }
            var bw = skin[i][0];
            // The heaviest weight wins, and ties keep the first listed.
            foreach (var q in skin[i]) if (q.Item2 > bw.Item2) bw = q;
            assign[i] = skel.Bones.TryGetValue(bw.Item1, out var bone) ? Ds(bone.Name ?? "") : "?";
        }

        // Mesh centres of the head, the feet and the hands, attached parts included
        foreach (var attr in new[] { "Head_1", "L_ankle", "R_ankle", "L_wrist", "R_elbow" })
        {
            double sx = 0, sy = 0, sz = 0; int nn = 0;
            for (int i = 0; i < npos; i++) if (assign[i] == attr) { sx += p[3 * i]; sy += p[3 * i + 1]; sz += p[3 * i + 2]; nn++; }
            foreach (var att in parts.Skip(1)) if (att.Owner == attr)
                {
                    for (int i = 0; i + 2 < att.P.Length; i += 3) { sx += att.P[i]; sy += att.P[i + 1]; sz += att.P[i + 2]; nn++; }
                }
            // A centre is written only when more than 10 positions back it, counting owned parts.
            if (nn > 10) Set(attr + ".center", [sx / nn, sy / nn, sz / nn]);
        }
        // Both markers start at the Head_1 bone, not at its mesh centre, and are offset by a tenth
        // of the recipe height; with Height 30, that is 3 units along trophy z and trophy y.
        if (Has("Head_1")) { var hd = Get("Head_1"); Set("Head_1.fwd", [hd[0], hd[1], hd[2] + 0.1 * h.Height]); Set("Head_1.up", [hd[0], hd[1] + 0.1 * h.Height, hd[2]]); }

        var sb = new StringBuilder();
        sb.Append($"# {h.Stem}: Retro's own joints of {h.Char} (bind pose = T-pose), from the owner's Prime disc (prime_to_trophy.py)\n");
        // Each line holds the name padded to 24 characters and three F4 values padded to 10.
        foreach (var (bn, bp) in landmarks_seq) sb.Append(bn.PadRight(24)).Append(' ').Append(bp[0].ToString("F4", CultureInfo.InvariantCulture).PadLeft(10)).Append(' ').Append(bp[1].ToString("F4", CultureInfo.InvariantCulture).PadLeft(10)).Append(' ').Append(bp[2].ToString("F4", CultureInfo.InvariantCulture).PadLeft(10)).Append('\n');
        foreach (var hold in h.Holds)
        {
            double hx = 0, hy = 0, hz = 0;
            // The hold's point is the mean of its anchor bones, each converted to trophy axes.
            foreach (var anchor in hold.Anchor)
                if (landmarks.TryGetValue(anchor, out var bp)) { hx += -bp[0] * s; hz += bp[2] * s; hy += bp[1] * s; }
                else throw new InvalidDataException($"{h.Char}: no bone '{anchor}' to hold {hold.Bone}'s part at");
            int k = hold.Anchor.Length;
            // hx, hz and hy are written in that order, which gives the same (-x·s, z·s, y·s)
            // triple as the landmark lines.
            sb.Append("attach ").Append(hold.Bone).Append(' ').Append(hold.Cut.ToString("F4", CultureInfo.InvariantCulture)).Append(' ').Append((hx / k).ToString("F4", CultureInfo.InvariantCulture)).Append(' ').Append((hz / k).ToString("F4", CultureInfo.InvariantCulture)).Append(' ').Append((hy / k).ToString("F4", CultureInfo.InvariantCulture)).Append(' ').Append(hold.Scale.ToString("F4", CultureInfo.InvariantCulture)).Append('\n');
        }
        // The count covers landmark lines only, not attach lines.
        count = landmarks_seq.Count;
        return sb.ToString();
    }

    // Shared by Convert and Convert3: the textures, the Dae, the .gx.json, the .joints.txt
    // and the .convert.json
    static Result Finish(Func<ulong, byte[]> res, Result result, HdRecipe h, string outDir,
                         Action<float, string> Say, CancellationToken ct)
    {
        // Textures come from every part. Each is decoded, recoloured, filtered, flipped and saved
        // as <id>.png; one that can't be decoded is logged and skipped. The .dae and .gx.json
        // follow. A static recipe stops after its .convert.json; otherwise the .joints.txt is
        // written from result.Skeleton.
        string name = h.Stem;
        var m = result.Parts[0].Model;
        double s = result.Scale;
        // The sorted set deduplicates texture ids across parts and fixes the ascending order used
        // for decoding and for the .dae image library.
        var texIds = new SortedSet<ulong>(result.Parts.SelectMany(q => q.Mats).SelectMany(static mm => mm.TexIds));

        foreach (var tid in texIds)
        {
            ct.ThrowIfCancellationRequested();
            var decoded = Txtr.Decode(res(tid), out uint format, out int w, out int hh);
            if (decoded is null)
            { Say(0.3f, $"texture {tid:x8}: {(format < Txtr.FormatNames.Length ? Txtr.FormatNames[format] : format.ToString(CultureInfo.InvariantCulture))} not decoded"); continue; }
            h.Recolor?.Apply(tid, decoded);
            if (result.TexFilters.TryGetValue(tid, out var filter)) filter(decoded);
            // Rows are reversed before writing, with w and hh as the decoded size.
            PngOut.Write(Path.Combine(outDir, $"{tid:x8}.png"), Txtr.FlipRows(decoded, w, hh), w, hh);
            result.Textures++;
        }
        Say(0.4f, $"{result.Textures} textures");

        File.WriteAllText(Path.Combine(outDir, name + ".dae"), Dae(result.Parts, name, texIds).Replace("\n", Crlf));
        ct.ThrowIfCancellationRequested();

        var gx = GxPrograms(result.Parts, name, result.Log);
        // Baking runs after the programs exist and before they are dumped, with the character name
        // as the key for its register colour.
        BakeRegisterColours(h.Char, gx, result.Log);
        result.Materials = gx.Count;
        File.WriteAllText(Path.Combine(outDir, name + ".gx.json"), PyJson.Dump(new PyJson.Obj
        {
            { "source", h.Char + " (Retro, the owner's Prime disc)" },
            { "materials", gx.Select(static x => (object)x.ToJson()).ToList() },
        }, 1, Crlf));
        Say(0.7f, $"{gx.Count} materials");

        // A static model has no skeleton, so there is no .joints.txt, and .convert.json gets a
        // static flag.
        if (h.Static)
        {
            // A static model: no skeleton, so no .joints.txt
            var sdc = new PyJson.Obj
            {
                { "character", h.Char }, { "scale", s }, { "trophy", h.Name }, { "static", true },
            };
            // Core components are divided by 255, the same scale as the konst colours.
            if (h.Core is { } core) sdc.Add("core", core.Select(static c => (object)(c / 255.0)).ToList());
            // Written on one line with no CRLF conversion.
            File.WriteAllText(Path.Combine(outDir, name + ".convert.json"), Compact(sdc));
            Say(1f, $"{name}: static model, {result.Parts.Sum(static q => q.Model.TriangleCount)} triangles, {texIds.Count} textures");
            return result;
        }

        // Needs result.Skeleton, which only a loaded skeleton sets.
        File.WriteAllText(Path.Combine(outDir, name + ".joints.txt"), Joints(result.Parts, result.Skeleton!, h, s, out int nj).Replace("\n", Crlf));

        // The same fields as the static file, without the static flag and core colour.
        var rdc = new PyJson.Obj
        {
            { "character", h.Char }, { "scale", s }, { "trophy", h.Name },
        };
        File.WriteAllText(Path.Combine(outDir, name + ".convert.json"), Compact(rdc));
        // The position and triangle counts are the main part's alone.
        Say(1f, $"{name}: {m.PositionCount} positions, {m.TriangleCount} triangles, {gx.Count} materials, {texIds.Count} textures, {nj} landmarks; scale {s.ToString("F3", CultureInfo.InvariantCulture)}");
        return result;
    }

    /// <summary>
    /// Converts flat source triples into trophy axes. For example, (1, 2, 3) with s = 2 gives (-2,
    /// 6, 4). The output is cut to a whole number of triples, and the offset is added in source
    /// axes before scaling.
    /// </summary>
    internal static double[] ToTrophy(float[] xyz, double s, double[]? offset = null)
    {
        var o = new double[xyz.Length / 3 * 3];
        for (int i = 0; i + 2 < xyz.Length; i += 3)
        {
            double x = xyz[i], y = xyz[i + 1], z = xyz[i + 2];
            if (offset is not null) { x += offset[0]; y += offset[1]; z += offset[2]; }
            o[i] = -x * s; o[i + 1] = z * s; o[i + 2] = y * s;   // Z-up to Y-up, X negated
        }
        return o;
    }

    // Bone names taken as another bone's when the skin is assigned
    static readonly Dictionary<string, string> RMap = new(StringComparer.Ordinal)
    {
        ["Skeleton_Root"] = "Pelvis", ["root"] = "Pelvis", ["L_ball"] = "L_ankle", ["R_ball"] = "R_ankle",
        ["Collar"] = "Spine_2", ["L_collar"] = "Spine_2", ["R_collar"] = "Spine_2",
        ["Neck_1"] = "Spine_2", ["L_varia_SDK"] = "L_varias2_SDK", ["R_varia_SDK"] = "R_varias2_SDK",
        ["Spine_3"] = "Spine_2", ["L_shoulder_pad"] = "L_varias2_SDK", ["R_shoulder_pad"] = "R_varias2_SDK",
        ["L_varia_bottom_SDK"] = "L_varias2_SDK", ["R_varia_bottom_SDK"] = "R_varias2_SDK",
        ["L_varia_Bottom_SDK"] = "L_varias2_SDK", ["R_varia_Bottom_SDK"] = "R_varias2_SDK",
    };

    /// <summary>
    /// Unanchored and case-insensitive, so any bone whose name contains one of these words joins
    /// the head group.
    /// </summary>
    static readonly Regex HeadParts = new("eye|brow|lid|jaw|mouth|lip|tongue|cheek|hair", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored at the start: only names beginning with L_ followed by a finger word count.
    /// </summary>
    static readonly Regex LeftHand = new("^L_(thumb|index|middle|ring|pinky)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// R_ finger bones join the R_elbow group in Ds, not a right-wrist group.
    /// </summary>
    static readonly Regex RightHand = new("^R_(thumb|index|middle|ring|pinky)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Register 1's colour as the game sets it, per character: (r, g, b)
    static readonly Dictionary<string, int[]> Reg1Colour = new(StringComparer.Ordinal)
    {
        ["power_trooper"] = [0xFD, 0xEF, 0x56],
    };
    // The .joints.txt's landmarks in output order: (name, skeleton bone)
    static readonly (string Key, string Bone)[] Landmarks =
    [
        ("Skeleton_Root", "Skeleton_Root"), ("Pelvis", "Pelvis"), ("Spine_1", "Spine_1"), ("Spine_2", "Spine_2"), ("Head_1", "Head_1"),
        ("L_hip", "L_hip"), ("L_knee", "L_knee"), ("L_ankle", "L_ankle"), ("R_hip", "R_hip"), ("R_knee", "R_knee"), ("R_ankle", "R_ankle"),
        ("L_shoulder", "L_shoulder"), ("L_elbow", "L_elbow"), ("L_wrist", "L_wrist"), ("R_shoulder", "R_shoulder"), ("R_elbow", "R_elbow"),
        ("L_varias2_SDK", "L_varia_SDK"), ("R_varias2_SDK", "R_varia_SDK"),
    ];
}
