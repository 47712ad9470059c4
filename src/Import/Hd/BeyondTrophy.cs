/*
 * Turns a game character, read out of a list of archives, into trophy output. `Source.FromGame`
 * reads the meshes, materials, skeleton and texture bytes and hashes every asset it reads.
 * `Convert` then folds each vertex's four joint weights onto the seventeen `Ds` bones through the
 * ordered `Map` table and drops triangles whose weight lies mostly on dropped joints. It compacts
 * and rescales the vertices, bakes shading into new PNGs for each material, and writes a material
 * JSON, a COLLADA mesh, a joint listing and a conversion record. It also returns an in-memory
 * skinned model and a flat skeleton. The sorting, summing and resampling helpers follow fixed
 * orders of arithmetic so their float results are reproducible.
 */
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MphRecomp.Import.Beyond;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Hd;

/// <summary>Makes a trophy out of Metroid Prime 4: Beyond's own files: the vertices, the weights and
/// the joints come out of the game's <c>.smdl</c> + <c>.chpr</c>, and every MP4 joint is folded onto
/// the DS skeleton through one table, <see cref="BuildMap"/>.</summary>
public static class BeyondTrophy
{
    // The written text files use "\r\n" whatever the platform.
    private const string Crlf = "\r\n";

    /// <summary>The DS bones an MP4 skeleton is folded onto, in this order.</summary>
    internal static readonly string[] Ds =
    {
        "Pelvis", "Spine_1", "Spine_2", "Head_1", "L_hip", "L_knee", "L_ankle",
        "R_hip", "R_knee", "R_ankle", "L_shoulder", "L_elbow", "L_wrist",
        "R_shoulder", "R_elbow", "L_varias2_SDK", "R_varias2_SDK",
    };

    // Ordered: the first hit decides.
    private static readonly (Regex Pattern, string? Ds)[] Map = BuildMap();

    /// <summary>
    /// Builds the ordered rows of `Map`: a regex on the source joint name and a `Ds` target, where
    /// null means the joint is dropped. Some targets contain `$1`, which `OwnDsName` and `DsName`
    /// expand from the first capture group. Because the first matching row wins, the drop rows come
    /// before every bone row.
    /// </summary>
    private static (Regex Pattern, string? Ds)[] BuildMap()
    {
        // The drop rows lead so that, for example, "root.foo" hits the `root\.` prefix and is
        // dropped, while plain "root" falls through to the Pelvis row. Any name ending in "_vis"
        // is dropped too.
        List<(string, string?)> rows = new()
        {
            ("^(lockjaw|VFX|ParticleState|ParticleSignal|SoundState|SoundSignal|UserState|Portal|"
                + "root\\.|cinematic|s1_|visor_|viola_visor)", null),
            ("_vis$", null),
            ("^(Skeleton_Root|root)$", "Pelvis"),
            ("^(hip_C0|pelvis_bind|pelvis_C0)", "Pelvis"),
            ("^spine_0[12]_bind", "Spine_1"),
            ("^spine_0[34]_bind", "Spine_2"),
            ("^clavicle_[lr]_bind", "Spine_2"),
        };
        // Generates five rows for each side from one template. For 'L', `low` is "l" and `upp` is
        // "L", so the hip row becomes `^(hip_l_bind|outer_thigh_plate_L0)` mapping to "L_hip".
        foreach (char side in "LR")
        {
            string low = char.ToLowerInvariant(side).ToString(), upp = side.ToString();
            rows.Add(($"^(hip_{low}_bind|outer_thigh_plate_{upp}0)", upp + "_hip"));
            rows.Add(($"^(knee_{low}_bind|knee_guard_{upp}0)", upp + "_knee"));
            // The ankle bone also collects the ball and toe joints and the ankle spur and guard
            // pieces, since `Ds` has no foot or toe bone.
            rows.Add(($"^(ankle_{low}_bind|ball_{low}_bind|toe_{low}_end|ankle_side_spur_{upp}0|"
                + $"ankle_guard_{upp}0)", upp + "_ankle"));
            // These varia and pauldron rows sit before the shoulder rows of the same side, so
            // armour pieces on the shoulder keep their own `Ds` bone.
            rows.Add(($"^(varia_{low}_bind|legacy_pauldron_{upp}0|viola_{upp}0)", upp + "_varias2_SDK"));
            // "arm_L0_upper_twist" is caught here as a shoulder, ahead of the generic
            // `^arm_(L|R)0_upper_jnt` row further down.
            rows.Add(($"^(shoulder_{low}_bind|arm_{upp}0_upper_twist)", upp + "_shoulder"));
        }
        // Fixed rows follow the per-side ones. `Ds` has no right wrist, so the right wrist, the
        // gun and the hydraulic joints fold onto R_elbow. A `$1` target takes the side letter from
        // the match: "dogleg_R0_knee_jnt" becomes "R_knee".
        rows.AddRange(new (string, string?)[]
        {
            ("^(elbow_l_bind|arm_L0_forearm_twist)", "L_elbow"),
            ("^(wrist_l_bind|meta_L0|(pinky|index|ring|middle|thumb)_L0|grip_jnt)", "L_wrist"),
            ("^(elbow_r_bind|wrist_r_bind|gun_|hydraulic_R0)", "R_elbow"),
            ("^dogleg_(L|R)0_(hip|thigh)_jnt", "$1_hip"),
            ("^dogleg_(L|R)0_knee_jnt", "$1_knee"),
            ("^dogleg_(L|R)0_(ankle|toe)_jnt", "$1_ankle"),
            ("^collar_(L|R)0_shoulder_jnt", "Spine_2"),
            ("^leg_and_foot_(L|R)0_hip_jnt", "$1_hip"),
            ("^leg_and_foot_(L|R)0_knee", "$1_knee"),
            ("^kneepad_(L|R)0", "$1_knee"),
            ("^leg_and_foot_(L|R)0_(ankle|toe|toeTip)_jnt", "$1_ankle"),
            ("^spine_C0_(hip|0)_jnt", "Spine_1"),
            ("^spine_C0_[12]_jnt", "Spine_2"),
            ("^neck_C0_head_jnt", "Head_1"),
            ("^neck_C0_[0-9]_jnt", "Spine_2"),
            ("^shoulder_(L|R)0_shoulder_jnt", "Spine_2"),
            ("^pauldron_(L|R)0", "$1_varias2_SDK"),
            ("^arm_(L|R)0_upper_jnt", "$1_shoulder"),
            ("^arm_L0_forearm", "L_elbow"),
            ("^(arm_L0_wrist|wrist_offset_L|meta_L|finger_L|thumb_L)", "L_wrist"),
            ("^(arm_R0_forearm|arm_R0_wrist|wrist_offset_R|meta_R|finger_R|thumb_R|shock|GunFX)",
                "R_elbow"),
        });
        // Matching is case-sensitive (only `CultureInvariant` is set), so "hip_L_bind" does not
        // hit the `hip_l_bind` row. The compiled array is built once, when the static field `Map`
        // is initialised.
        return rows.Select(x => (new Regex(x.Item1, RegexOptions.CultureInvariant), x.Item2)).ToArray();
    }

    /// <summary>Which DS bone one MP4 joint folds onto by its own name -- null for the joints the
    /// table drops and for those it has no row for.</summary>
    internal static string? OwnDsName(string j)
    {
        // Walks the rows in order and stops at the first hit. A drop row and a name with no row
        // both give null, so a caller cannot tell the two apart from the result.
        foreach ((Regex re, string? ds) in Map)
        {
            var m = re.Match(j);
            // `Match.Result` substitutes `$1` from this match, so "leg_and_foot_L0_hip_jnt"
            // against `$1_hip` yields "L_hip".
            if (m.Success) return ds is null ? null : ds.Contains('$') ? m.Result(ds) : ds;
        }
        return null;
    }

    /// <summary>Which DS bone one source joint folds onto, walking up the parent chain for a joint
    /// that has no row in the table of its own.</summary>
    internal static string DsName(string j, Dictionary<string, string> parent)
    {
        // `seen` ends the walk if the parent map loops back on itself: `Add` returns false for a
        // joint already tried, and the method then falls through to "Spine_2".
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (seen.Add(j))
        {
            // Each pass tests the current joint against every row. Only when none match does the
            // walk step to the parent.
            foreach ((Regex re, string? ds) in Map)
            {
                var m = re.Match(j);
                // A drop row hit anywhere on the chain returns null, despite the non-nullable
                // return type. `Convert` sends such a joint's weight into the catch-all slot, so a
                // joint with no row of its own under a dropped parent is dropped as well.
                if (m.Success) return ds is null ? null! : ds.Contains('$') ? m.Result(ds) : ds;
            }
            // The chain stops at a joint that has no entry in `parent`, or whose parent is null or
            // empty. `FromGame` stores null for a root joint.
            if (!parent.TryGetValue(j, out var up) || string.IsNullOrEmpty(up)) break;
            j = up;
        }
        // Exhausting the chain without a match lands on the spine.
        return "Spine_2";
    }

    /// <summary>One mesh object of the <c>.smdl</c>.</summary>
    public sealed class Mesh
    {
        public string Name = "";
        /// <summary>
        /// The vertex count throughout `Convert` is `P.Length / 3`; `N`, `Uv0`, `Joints` and
        /// `Weights` are indexed with the same vertex number.
        /// </summary>
        public float[] P = Array.Empty<float>();          // float[3 v]
        public float[] N = Array.Empty<float>();          // float[3 v]
        public float[] Uv0 = Array.Empty<float>();        // float[2 v]
        public float[]? Uv1;                               // float[2 v] or null
        /// <summary>
        /// These joint numbers index `Source.SkinNames`, not the skeleton order of the character
        /// file. `Convert` resolves them through `DsName` on those names.
        /// </summary>
        public int[] Joints = Array.Empty<int>();         // int[4 v]  (into the skeleton)
        public float[] Weights = Array.Empty<float>();    // float[4 v]
        /// <summary>
        /// `Convert` adds a running offset of all earlier meshes' vertex counts to these indices
        /// when it merges meshes into one vertex list.
        /// </summary>
        public int[] Indices = Array.Empty<int>();        // int[3 t]  (zero-based into the mesh)
    }

    /// <summary>One <c>.mati</c>: its texture slots and its colour parameters.</summary>
    public sealed class Material
    {
        /// <summary>
        /// Holds the string "MATI/&lt;guid&gt;.mati". `Convert` compares these strings to spot
        /// meshes that repeat a material another mesh already carries.
        /// </summary>
        public string Mati = "";
        /// <summary>
        /// Keyed by parameter tag. `Convert` reads BCLR, ICAN, METL and NMAP; a UvSet of 1 on ICAN
        /// can trigger the uv1-to-uv0 rebake.
        /// </summary>
        public readonly Dictionary<string, (int UvSet, string Id)> Tex =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Each entry holds three doubles. `GlowHue` reads the ICNC entry.
        /// </summary>
        public readonly Dictionary<string, double[]> Col = new(StringComparer.Ordinal);
    }

    /// <summary>Everything the converter reads out of the game -- the meshes, the materials, the
    /// joints with their parents and bind positions, and a resolver for the textures.</summary>
    public sealed class Source
    {
        /// <summary>
        /// Kept in the model's mesh order, which is also the order in which `Convert` appends their
        /// vertices.
        /// </summary>
        public List<Mesh> Meshes = new();
        /// <summary>
        /// Index i is material slot i. `Convert` picks a mesh's material by the number after
        /// "MatID" in the mesh name.
        /// </summary>
        public List<Material> Mats = new();
        public string[] SkinNames = Array.Empty<string>();
        /// <summary>
        /// Null marks a root joint, or a joint whose parent index fell outside the skeleton.
        /// </summary>
        public Dictionary<string, string?> Parent = new(StringComparer.Ordinal);
        /// <summary>
        /// Each value is {x, y, z}, the bind translation rounded to float precision. `Convert`
        /// reads it for the root and chain joints.
        /// </summary>
        public Dictionary<string, double[]> JointPos = new(StringComparer.Ordinal);
        /// <summary>RGBA pixels for one TXTR id, or null for anything that is not an
        /// uncompressed 2D image.</summary>
        public Func<string, (byte[] Pixels, int Width, int Height)?> Texture = _ => null;

        /// <summary>SHA-1 over every asset the conversion was read from (model, character file,
        /// materials and textures, each with its side data), lower-case hex. Empty when nothing was
        /// read from the game.</summary>
        public string AssetsSha1 = "";

        /// <summary>
        /// `Raw` reads an asset and its side data from whichever archive holds it and appends both
        /// to one running SHA-1. The hash therefore covers model, character file, materials in slot
        /// order, then textures in first-reference order, and any change of that order changes
        /// `AssetsSha1`.
        /// </summary>
        public static Source FromGame(IReadOnlyList<BeyondArchive> paks, Guid smdl, Guid chpr)
        {
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            (byte[] Main, byte[] Side) Raw(Guid id, string what)
            {
                // Each file is read out of the pak that has it.
                BeyondArchive pak = BeyondPakModelSource.Holder(paks, id, what);
                BeyondArchive.Entry entry = pak.GetEntry(id);
                byte[] main = pak.ReadAsset(entry);
                byte[] side = entry.HasSideData ? pak.ReadSideData(entry) : Array.Empty<byte>();
                hash.AppendData(main);
                hash.AppendData(side);
                return (main, side);
            }
            // The model and character file are read here only to feed the hash; their bytes are
            // dropped, and `BeyondPakModelSource` reads them itself.
            Raw(smdl, "model");
            Raw(chpr, "character file");
            BeyondPakModelSource model = new(
                paks, smdl, chpr, BeyondModelFile.Selection.TopLevel);
            var s = new Source { SkinNames = model.Skin.Names };
            foreach (BeyondModelMesh m in model.ModelMeshes)
                s.Meshes.Add(new Mesh
                {
                    Name = m.Name, P = m.Positions, N = m.Normals,
                    Uv0 = m.Uv0 ?? new float[2 * m.VertexCount], Uv1 = m.Uv1,
                    Joints = m.Joints, Weights = m.Weights, Indices = m.Indices,
                });
            // Materials are appended in slot order, so `Mats[i]` matches the "MatID<i>" number in
            // mesh names.
            foreach (Guid mati in model.Model.MaterialSlots)
            {
                BeyondMaterialInstance instance = BeyondMaterialInstance.Parse(
                    Raw(mati, "material").Main, "MATI " + mati);
                var m = new Material { Mati = "MATI/" + mati + ".mati" };
                foreach (BeyondMaterialInstance.Parameter p in instance.Parameters)
                {
                    // A later parameter with the same tag overwrites the earlier one. For colours,
                    // the "R" round trip gives each float's shortest decimal as a double, so 0.1f
                    // is stored as 0.1 rather than 0.10000000149011612.
                    if (p.IsTexture) m.Tex[p.Tag] = (p.UvSet, p.Texture.ToString());
                    // Colour formats keep their first three values.
                    else if (p.Format is 3 or 4 or 10 or 12)
                        m.Col[p.Tag] = p.Values.Take(3).Select(
                            f => double.Parse(f.ToString("R",
                                CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
                            .ToArray();
                }
                s.Mats.Add(m);
            }
            // Each joint's parent and bind position, out of the .chpr's skeleton.
            var sk = ChprSkeleton.Build(Chpr.Parse(
                BeyondPakModelSource.Holder(paks, chpr, "character file")
                .ReadAsset(chpr)));
            // Runs over the character file's own skeleton, whose names can differ from
            // `SkinNames`. Joints that never appear in `SkinNames` still get a parent and a
            // position.
            for (int j = 0; j < sk.Names.Length; j++)
            {
                string name = sk.Names[j];
                // A later joint with the same name is skipped completely: neither its parent nor
                // its position is stored.
                if (s.JointPos.ContainsKey(name)) continue;   // the first joint of a name wins
                // A negative or out-of-range parent index is stored as null, which makes the joint
                // a root for `DsName`'s walk.
                s.Parent[name] = sk.Parent[j] >= 0 && sk.Parent[j] < sk.Names.Length
                    ? sk.Names[sk.Parent[j]] : null;
                // Prefers the bind matrix and falls back to the rest matrix. Elements 3, 7 and 11
                // of the 16 values are taken as x, y and z, each rounded to float before being
                // widened again.
                double[] bind = sk.BindWorld.TryGetValue(j, out var b) ? b : sk.RestWorld[j];
                s.JointPos[name] = new double[] { (float)bind[3], (float)bind[7], (float)bind[11] };
            }
            // Texture bytes are read now so they enter the hash before `AssetsSha1` is taken.
            // Decoding waits until `Texture` is first called for that id.
            var raws = new Dictionary<string, (byte[] Main, byte[] Side)>(StringComparer.Ordinal);
            // An id listed by several materials is read and hashed once; the first material that
            // names it decides its place in the hash.
            foreach (Material m in s.Mats)
                foreach (var (_, id) in m.Tex.Values)
                    if (!raws.ContainsKey(id)
                        // A texture no pak holds is skipped.
                        && paks.Any(p => p.Contains(Guid.Parse(id))))
                        raws[id] = Raw(Guid.Parse(id), "texture");
            // `GetHashAndReset` finalises the SHA-1, which is then lower-cased hex. Nothing read
            // after this point would be counted.
            s.AssetsSha1 = System.Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // Memoises each decode by id, null results included, so an id that is not an
            // uncompressed 2D image is parsed only once.
            var cache = new Dictionary<string, (byte[], int, int)?>(StringComparer.Ordinal);
            s.Texture = id =>
            {
                if (cache.TryGetValue(id, out var c)) return c;
                (byte[], int, int)? t = null;
                if (raws.TryGetValue(id, out var raw))
                {
                    BeyondTexture tx = BeyondTexture.Parse(raw.Main, raw.Side, "TXTR " + id);
                    // Only shape 1 is decoded to RGBA; every other shape, like an id with no bytes
                    // in `raws`, yields null.
                    if (tx.Shape == 1) t = (tx.DecodeRgba(), tx.Width, tx.Height);
                }
                // The assignment expression both caches and returns `t`.
                return cache[id] = t;
            };
            return s;
        }
    }

    /// <summary>The shading constants the converter bakes into the textures.</summary>
    public sealed class Look
    {
        /// <summary>Converts the public <c>--look</c> mapping into the shading constants.</summary>
        public static Look From(IReadOnlyDictionary<string, double> d)
        {
            // Keys are matched case-sensitively. A constant missing from the mapping keeps its
            // default below, so an empty mapping gives the stock look.
            var l = new Look();
            foreach ((string k, double v) in d) switch (k)
            {
                case "darken": l.Darken = v; break;
                case "spec": l.Spec = v; break;
                case "sat": l.Sat = v; break;
                case "msat": l.MSat = v; break;
                case "glint": l.Glint = v; break;
                case "glow": l.Glow = v; break;
                case "gleam": l.Gleam = v; break;
                case "ao": l.Ao = v; break;
                // An unrecognised key stops the whole conversion before any file is written.
                default: throw new InvalidDataException("look: unknown constant \"" + k + "\"");
            }
            return l;
        }
        /// <summary>How much metal darkens the diffuse: it is scaled by <c>1 - metal*darken</c>.</summary>
        public double Darken = 0.55;
        /// <summary>Strength of the specular layer.</summary>
        public double Spec = 2.4;
        /// <summary>Saturation of the colour texture around its own grey.</summary>
        public double Sat = 1.35;
        /// <summary>Saturation on full metal; the saturation runs <c>sat - (sat - msat)*metal</c>.</summary>
        public double MSat = 1.15;
        /// <summary>Strength of the glint layer.</summary>
        public double Glint = 1.8;
        /// <summary>Gain of the emissive ramp.</summary>
        public double Glow = 1.8;
        /// <summary>Extra factor on the emissive ramp when more than 15% of the colour texture is
        /// lit by its alpha.</summary>
        public double Gleam = 0.3;
        /// <summary>The exponent on the ambient-occlusion channel; 1 is the authored map.</summary>
        public double Ao = 1.0;
    }

    /// <summary>Moves the model into Retro's own place -- bind pose, feet on the ground -- and
    /// writes the textures, the <c>.gx.json</c>, the <c>.dae</c>, the <c>.joints.txt</c> and the
    /// <c>.convert.json</c>.</summary>
    public static RetroTrophy.Result Convert(
        Source src, HdRecipe h, Look look, string outDir, Action<float, string>? progress = null,
        CancellationToken ct = default, IEnumerable<int>? alsoMats = null)
    {
        // `Info` appends every progress message to `result.Log` as well as passing it to
        // `progress`.
        var result = new RetroTrophy.Result();
        void Info(float f, string msg) { result.Log.Add(msg); progress?.Invoke(f, msg); }
        Directory.CreateDirectory(outDir);
        // An empty or null `h.Char` falls back to the stem for the character label in the outputs.
        string stem = h.Stem, character = string.IsNullOrEmpty(h.Char) ? stem : h.Char;
        double targetH = h.Height;        // metres; 0 = keep game scale

        // -------------------------------------------------------------- read it
        string[] dsOf = src.SkinNames.Select(name => DsName(name, src.Parent)).ToArray();

        // Flat per-vertex lists across all meshes. `SB` holds, for each of a vertex's four weight
        // slots, a `Ds` bone index or -1 when that slot's weight is zero.
        var positions = new List<float>(); var normals = new List<float>();
        var uv0 = new List<float>(); var uv1 = new List<float>();
        var weights = new List<float>(); var SB = new List<int>();
        // `triKeep` holds the merged vertex indices of kept triangles, three per triangle, and
        // `triMat` holds one material number per kept triangle.
        var triMat = new List<int>(); var triKeep = new List<int>();
        // `kept` counts every vertex appended so far, including those of dropped triangles, and
        // serves as the index offset for the next mesh. `dropped` counts triangles.
        int kept = 0, dropped = 0;

        var matOf = new Regex(@"MatID([0-9]+)", RegexOptions.CultureInvariant);
        // A mesh name without "MatID<digits>" gives an empty group, and `int.Parse` then throws
        // `FormatException`.
        int MatOf(Mesh m) => int.Parse(matOf.Match(m.Name).Groups[1].Value,
            CultureInfo.InvariantCulture);
        string MatId(Mesh m) => src.Mats[MatOf(m)].Mati;
        // A model with both "_LOD0_Mat" and "_LOD0_1_" meshes: a "_LOD0_1_" mesh whose material
        // another mesh already carries is a duplicate and is skipped.
        bool fromHd = src.Meshes.Any(m => m.Name.Contains("_LOD0_Mat", StringComparison.Ordinal))
            && src.Meshes.Any(m => m.Name.Contains("_LOD0_1_", StringComparison.Ordinal));
        // The materials carried by every mesh that is not a "_LOD0_1_" mesh. This set is empty
        // unless both name kinds are present.
        var stockMatsHd = fromHd ? src.Meshes.Where(m => !m.Name.Contains("_LOD0_1_", StringComparison.Ordinal))
            .Select(MatId).ToHashSet() : new HashSet<string>();

        var wsum = new float[Ds.Length + 1];   // last slot is the catch-all
        // `idx` and `negw` are reused for every vertex; `idx` ends up holding the `Ds` indices
        // ordered by falling weight.
        var idx = new int[Ds.Length];
        var negw = new float[Ds.Length];
        foreach (Mesh mesh in src.Meshes)
        {
            // Such a duplicate mesh contributes no vertices at all, so `kept` is not advanced for
            // it.
            if (fromHd && mesh.Name.Contains("_LOD0_1_", StringComparison.Ordinal)
                && stockMatsHd.Contains(src.Mats[MatOf(mesh)].Mati)) continue;
            int matOf2 = MatOf(mesh);
            int nv = mesh.P.Length / 3;
            // A mesh with no second UV set repeats its first set into `uv1`, so both UV lists keep
            // the same length as `positions`.
            float[] uv1r = mesh.Uv1 ?? mesh.Uv0;
            var vertexKept = new bool[nv];
            for (int v = 0; v < nv; v++)
            {
                // `wsum` has one slot per `Ds` bone plus the catch-all, and is cleared before each
                // vertex.
                Array.Clear(wsum);
                // Two source joints folding onto the same bone add up: weights 0.6 on
                // spine_01_bind and 0.4 on spine_02_bind both land in Spine_1, giving 1.0.
                for (int k = 0; k < 4; k++)
                {
                    string? ds = dsOf[mesh.Joints[4 * v + k]];
                    wsum[ds is null ? Ds.Length : Array.IndexOf(Ds, ds)] += mesh.Weights[4 * v + k];
                }
                // Kept unless the dropped joints carry more weight than the DS bones.
                vertexKept[v] = h.Static || PairwiseSum17(wsum) > wsum[Ds.Length];
                // argsort descending: the top four bones are kept
                for (int i = 0; i < Ds.Length; i++) negw[i] = -wsum[i];
                // A vertex is kept when the summed `Ds` slots outweigh the catch-all: 0.7 against
                // 0.3 keeps it, 0.4 against 0.6 drops it. A static recipe keeps every vertex.
                // Sorting the negated weights ascending gives the bones in falling weight; equal
                // weights end in the order the quicksort leaves them.
                NumpyArgsort(negw, Ds.Length, idx);
                // Only the four heaviest `Ds` bones survive, and their sum becomes the normaliser.
                float sum = 0; for (int k = 0; k < 4; k++) sum += wsum[idx[k]];
                // The floor avoids a division by zero for a vertex whose weight all went to the
                // catch-all. Its four weights then come out as 0 and its bones as -1.
                sum = Math.Max(sum, 1e-9f);
                for (int k = 0; k < 4; k++)
                {
                    // Renormalises the top four to sum to one: 0.5 and 0.3 with two zeros (sum
                    // 0.8) become 0.625 and 0.375.
                    float w = wsum[idx[k]] / sum;
                    weights.Add(w);
                    // A zero-weight slot gets bone -1, so the skin lists built later skip it.
                    SB.Add(w > 0 ? idx[k] : -1);
                }
            }
            // Every vertex of the mesh is copied, even one used only by dropped triangles; the
            // compaction below removes those.
            for (int i = 0; i < 3 * nv; i++) { positions.Add(mesh.P[i]); normals.Add(mesh.N[i]); }
            for (int i = 0; i < 2 * nv; i++) { uv0.Add(mesh.Uv0[i]); uv1.Add(uv1r[i]); }

            // A trailing index group of fewer than three entries is ignored.
            for (int t = 0; t + 2 < mesh.Indices.Length; t += 3)
            {
                int a = mesh.Indices[t], b = mesh.Indices[t + 1], c = mesh.Indices[t + 2];
                // One dropped corner drops the whole triangle.
                if (!vertexKept[a] || !vertexKept[b] || !vertexKept[c]) { dropped++; continue; }
                triKeep.Add(a + kept); triKeep.Add(b + kept); triKeep.Add(c + kept);
                triMat.Add(matOf2);
            }
            kept += nv;
        }

        // ------------------------------------------------------------ compact the vertex set
        var used = new int[kept];
        // -1 marks a vertex that no kept triangle references.
        Array.Fill(used, -1);
        foreach (int i in triKeep) used[i] = 0;
        int nkv = 0;
        var usedIdx = new List<int>();
        // New indices follow the old order. With `kept` = 5 and triangles using 0, 2 and 4, `used`
        // becomes [0, -1, 1, -1, 2] and `usedIdx` becomes [0, 2, 4].
        for (int v = 0; v < kept; v++)
            if (used[v] >= 0) { used[v] = nkv++; usedIdx.Add(v); }
        // Rewrites the triangle list into the compacted numbering.
        for (int i = 0; i < triKeep.Count; i++) triKeep[i] = used[triKeep[i]];

        float[] cp = Pick(positions, usedIdx, 3), cn = Pick(normals, usedIdx, 3);
        float[] cu0 = Pick(uv0, usedIdx, 2), cu1 = Pick(uv1, usedIdx, 2);
        float[] cw = Pick(weights, usedIdx, 4);
        // Picks the four bone slots of each surviving vertex in the same order as `cw`.
        int[] cSB = usedIdx.SelectMany(v => Enumerable.Range(0, 4).Select(k => SB[4 * v + k])).ToArray();
        int[] ctri = triKeep.ToArray(), ctm = triMat.ToArray();

        // ------------------------------------------------------------- scale + feet to the ground
        float feet = float.PositiveInfinity, top = float.NegativeInfinity;
        // Starts at index 1 with stride 3, so it visits only the y of each vertex.
        for (int i = 1; i < cp.Length; i += 3) { feet = Math.Min(feet, cp[i]); top = Math.Max(top, cp[i]); }
        // s maps the kept vertices' vertical extent onto targetH unless h.Scale is given; a targetH
        // of 0 keeps the game scale (s = 1). Example:
        // y from -0.1 to 1.9 with targetH 1.8 gives s = 0.9 and feet = -0.1.
        double s = h.Scale ?? (targetH == 0 ? 1d : targetH / (top - feet));
        var posT = new double[cp.Length];
        for (int i = 0; i < cp.Length; i += 3)
        {
            posT[i] = cp[i] * s;
            // Subtracting `feet` before scaling puts the lowest kept vertex at y = 0.
            posT[i + 1] = ((double)cp[i + 1] - feet) * s;
            posT[i + 2] = cp[i + 2] * s;
        }
        // The scale and the unscaled floor are handed back so callers can map other points the
        // same way.
        result.Scale = s; result.Feet = feet;
        Info(0.2f, $"{stem}: {usedIdx.Count} vertices, {ctri.Length / 3} triangles kept "
            + $"({dropped} dropped with Lockjaw / VFX joints), "
            + $"scale {s.ToString("F3", CultureInfo.InvariantCulture)}");
        // Cancellation is checked between stages and once per material, never inside the
        // per-vertex loops.
        ct.ThrowIfCancellationRequested();

        // Applies the same scale and floor shift as `posT`, so joint positions line up with the
        // mesh.
        double[] Sh(double[] v) => new[] { v[0] * s, (v[1] - feet) * s, v[2] * s };
        // Returns the first candidate joint name present in `JointPos`, or null when none is
        // present.
        string? SelH(params string[] js) => js.FirstOrDefault(j => src.JointPos.ContainsKey(j));
        // Four decimals, right-aligned in a field of width `w`: 0.95 at width 10 becomes "
        // 0.9500".
        static string Num(double v, int w) => v.ToString("F4", CultureInfo.InvariantCulture).PadLeft(w);

        // ------------------------------------------------------------ textures + materials
        var matsOut = new List<PyJson.Obj>();
        // Caches by id on top of `src.Texture`'s own cache, since the same texture can serve
        // several materials or roles.
        var texCache = new Dictionary<string, (byte[], int, int)?>(StringComparer.Ordinal);
        // Makes sure the two studio sphere maps are written at most once per call.
        bool studioWritten = false;
        int written = 0;
        (byte[], int, int)? GetTex(string id)
        {
            if (!texCache.TryGetValue(id, out var t)) texCache[id] = t = src.Texture(id);
            return t;
        }
        // PNG rows are written bottom row first, and a fully opaque alpha channel is added;
        // `written` counts every PNG this makes.
        void WriteRgb(byte[] rgb, int w, int hh, string fname)
        {
            PngOut.Write(Path.Combine(outDir, fname + ".png"), FlipRgb(rgb, w, hh), w, hh);
            written++;
        }

        // Materials used by kept triangles, plus any extra ones requested, without repeats and in
        // ascending order. `Dae` pairs `matsOut[g]` with `need[g]` by position, and each entry
        // here adds exactly one material object. A requested material with no triangles becomes an
        // empty geometry.
        int[] need = ctm.Concat(alsoMats ?? Array.Empty<int>()).Distinct().OrderBy(x => x).ToArray();
        foreach (int mid in need)
        {
            ct.ThrowIfCancellationRequested();
            Material mm = src.Mats[mid];
            var layers = new List<PyJson.Obj>();
            var stages = new List<(int[] C, int[] A, int Tex, int Coord, int Ras, int Dest, int Kc)>();
            // A layer's texmap and texcoord are both its position in `layers`; the returned index
            // is what a stage refers to.
            int AddLayer(string fname, bool env = false)
            {
                layers.Add(new PyJson.Obj
                {
                    { "name", fname }, { "texmap", layers.Count }, { "texcoord", layers.Count },
                    { "env", env }, { "scroll", new List<object> { 0.0, 0.0 } },
                    { "mtx", new List<object> { 1, 0, 0, 0, 1, 0 } },
                });
                return layers.Count - 1;
            }

            bool haveBase = mm.Tex.TryGetValue("BCLR", out var baseTag);
            bool haveGlow = mm.Tex.TryGetValue("ICAN", out var glowTag);
            bool haveMetl = mm.Tex.TryGetValue("METL", out var metlTag);
            bool haveNmap = mm.Tex.TryGetValue("NMAP", out var nmapTag);
            // The base colour can be listed yet fail to decode, in which case `baseTex` is null
            // and the untextured stage below is used.
            var baseTex = haveBase ? GetTex(baseTag.Id) : null;
            if (baseTex is { } bt && bt.Item1 != null)
            {
                var (bpx, bw, bh) = bt;
                int count = bw * bh;
                // The metal and normal maps are resampled to the base colour's size, so one pixel
                // index `p` addresses all three.
                byte[]? metal = haveMetl ? Sized(GetTex(metlTag.Id), bw, bh, metlTag.Id) : null;
                byte[]? nrm = haveNmap ? Sized(GetTex(nmapTag.Id), bw, bh, nmapTag.Id) : null;
                // A normal map whose red and green agree almost everywhere carries its Y in alpha.
                bool yInAlpha = false;
                if (nrm != null)
                {
                    // Counts pixels whose red and green bytes are equal. With 8-bit values any
                    // difference is at least 1/255 ≈ 0.0039, above the 0.001 limit, so only exact
                    // matches count.
                    int same = 0;
                    for (int p = 0; p < count; p++)
                        if (Math.Abs(nrm[4 * p] / 255f - nrm[4 * p + 1] / 255f) < 0.001f) same++;
                    yInAlpha = (double)same / count > 0.95;
                }
                // The metal map's blue channel is its metalness. The material counts as metallic
                // only when some pixel exceeds 0.05, that is a byte of 13 or more.
                float metalMax = 0f;
                if (metal != null)
                    for (int p = 0; p < count; p++) metalMax = Math.Max(metalMax, metal[4 * p + 2] / 255f);
                bool metallic = metal != null && metalMax > 0.05;
                // `satDrop` is how far saturation falls on full metal: 1.35 - 1.15 = 0.2 with the
                // default look.
                float sat = (float)look.Sat, satDrop = (float)(look.Sat - look.MSat);
                float darken = (float)look.Darken, spec = (float)look.Spec, glint = (float)look.Glint;
                var diffuse = new byte[3 * count];
                byte[]? nrmOut = nrm != null ? new byte[3 * count] : null;
                byte[]? specOut = metallic ? new byte[3 * count] : null;
                byte[]? glintOut = metallic ? new byte[3 * count] : null;
                double metalSum = 0, glossSum = 0;
                for (int p = 0; p < count; p++)
                {
                    // Channels are read as 0..1 floats; the base alpha is not used in this loop.
                    float r = bpx[4 * p] / 255f, g = bpx[4 * p + 1] / 255f, b = bpx[4 * p + 2] / 255f;
                    // metal map: R = occlusion, G = roughness, B = metalness
                    float met = metal != null ? metal[4 * p + 2] / 255f : 0f;
                    // Without a metal map, roughness is 1 and occlusion is 1, so the diffuse comes
                    // only from saturation and the normal term.
                    float rough = metal != null ? metal[4 * p + 1] / 255f : 1f;
                    // The occlusion is raised to `look.Ao`. `Pow` returns the value untouched at
                    // exponent 1, the default.
                    float ao = metal != null ? Pow(metal[4 * p] / 255f, look.Ao) : 1f;
                    float shade = ao;
                    if (nrm != null)
                    {
                        // X is negated and Y comes from alpha or green, each mapped from 0..1 to
                        // -1..1; Z is rebuilt so the vector has unit length. A flat texel (0, 0)
                        // gives nz = 1 and shade = ao, and a fully tilted one gives 0.85 × ao.
                        float nx = -(nrm[4 * p] / 255f * 2f - 1f);
                        float ny = (yInAlpha ? nrm[4 * p + 3] : nrm[4 * p + 1]) / 255f * 2f - 1f;
                        float nz = MathF.Sqrt(Math.Clamp(1f - nx * nx - ny * ny, 0f, 1f));
                        shade = ao * (0.85f + 0.15f * Pow(nz, 3d));
                        // Writes the normal back as 8-bit with the rebuilt Z, so the output map
                        // carries all three components.
                        nrmOut![3 * p] = U8(nx * 0.5f + 0.5f);
                        nrmOut[3 * p + 1] = U8(ny * 0.5f + 0.5f);
                        nrmOut[3 * p + 2] = U8(nz * 0.5f + 0.5f);
                    }
                    // With default look values, full metal gives 1.35 - 0.2 × 1 = 1.15 and no
                    // metal gives 1.35.
                    float satHere = sat - satDrop * met;
                    float grey = (r + g + b) / 3f;
                    // Saturation scales each channel's distance from the pixel's grey, and the
                    // result is clamped to 0..1.
                    float cr = Math.Clamp(grey + (r - grey) * satHere, 0f, 1f);
                    float cg = Math.Clamp(grey + (g - grey) * satHere, 0f, 1f);
                    float cb = Math.Clamp(grey + (b - grey) * satHere, 0f, 1f);
                    // Metal darkens the diffuse: with darken 0.55, met 1 and shade 1, `lit` is
                    // 0.45.
                    float lit = (1f - darken * met) * shade;
                    if (metal == null)
                    {
                        // With no metal map `met` is 0, so this matches the saturated colour times
                        // `shade`, computed in double precision through `U8D`.
                        diffuse[3 * p] = U8D(Math.Clamp(grey + (r - grey) * look.Sat, 0d, 1d) * shade);
                        diffuse[3 * p + 1] = U8D(Math.Clamp(grey + (g - grey) * look.Sat, 0d, 1d) * shade);
                        diffuse[3 * p + 2] = U8D(Math.Clamp(grey + (b - grey) * look.Sat, 0d, 1d) * shade);
                    }
                    else
                    {
                        diffuse[3 * p] = U8(cr * lit);
                        diffuse[3 * p + 1] = U8(cg * lit);
                        diffuse[3 * p + 2] = U8(cb * lit);
                    }
                    if (metallic)
                    {
                        // Gloss is (1 - roughness)^1.5: roughness 0.36 gives 0.64^1.5 = 0.512.
                        float gloss = Pow(Math.Clamp(1f - rough, 0f, 1f), 1.5);
                        float shadeC = Math.Clamp(shade, 0f, 1f);
                        // Continuing that example with met 1, spec 2.4 and shade 1 gives `sp` ≈
                        // 1.23, so full colour channels clamp at 255.
                        float sp = met * gloss * spec * shadeC;
                        specOut![3 * p] = U8(cr * sp);
                        specOut[3 * p + 1] = U8(cg * sp);
                        specOut[3 * p + 2] = U8(cb * sp);
                        // The glint is grey: met × gloss^1.5 × glint. For gloss 0.512 this is
                        // 0.366 × 1.8 ≈ 0.659, which `U8` truncates to 168.
                        byte gv = U8(met * Pow(gloss, 1.5) * glint * shadeC);
                        glintOut![3 * p] = gv;
                        glintOut[3 * p + 1] = gv;
                        glintOut[3 * p + 2] = gv;
                        // Summed only for metallic materials; the log divides by the full pixel
                        // count to give means.
                        metalSum += met;
                        glossSum += gloss;
                    }
                }
                // Output names are the source texture id plus a suffix, so two materials sharing a
                // base colour write the same file.
                WriteRgb(diffuse, bw, bh, baseTag.Id + "_diffuse");
                int diff = AddLayer(baseTag.Id + "_diffuse");
                if (nrmOut != null)
                {
                    WriteRgb(nrmOut, bw, bh, nmapTag.Id + "_nrm");
                    // The normal-map layer is marked with an extra "nmap" key on its layer object.
                    layers[AddLayer(nmapTag.Id + "_nrm")].Add("nmap", true);
                }
                // The first stage samples the diffuse layer with its own coordinates; every stage
                // uses the same layer index for texmap and texcoord.
                stages.Add((new[] { 15, 8, 10, 15 }, new[] { 7, 7, 7, 6 }, diff, diff, 0, 0, 12));
                if (metallic)
                {
                    // The studio maps are also skipped when the file already exists in the output
                    // directory, for example from an earlier run.
                    if (!studioWritten && !File.Exists(Path.Combine(outDir, "env_studio_room.png")))
                    {
                        var (roomRgb, hotRgb) = StudioSpheres(256);
                        PngOut.Write(Path.Combine(outDir, "env_studio_room.png"), Rgba(roomRgb), 256, 256);
                        PngOut.Write(Path.Combine(outDir, "env_studio_hot.png"), Rgba(hotRgb), 256, 256);
                    }
                    studioWritten = true;
                    // Both studio layers are flagged `env`; they are the only layers that set it.
                    int env = AddLayer("env_studio_room", true);
                    // A metallic material gets four stages after the diffuse one, in this order:
                    // room reflection, specular, hot reflection, glint.
                    stages.Add((new[] { 15, 15, 15, 8 }, new[] { 7, 7, 7, 0 }, env, env, 7, 2, 12));
                    WriteRgb(specOut!, bw, bh, baseTag.Id + "_spec");
                    int sp = AddLayer(baseTag.Id + "_spec");
                    stages.Add((new[] { 15, 8, 4, 0 }, new[] { 7, 7, 7, 0 }, sp, sp, 7, 0, 12));
                    int hot = AddLayer("env_studio_hot", true);
                    stages.Add((new[] { 15, 15, 15, 8 }, new[] { 7, 7, 7, 0 }, hot, hot, 7, 3, 12));
                    WriteRgb(glintOut!, bw, bh, baseTag.Id + "_glint");
                    int gl = AddLayer(baseTag.Id + "_glint");
                    stages.Add((new[] { 15, 8, 6, 0 }, new[] { 7, 7, 7, 0 }, gl, gl, 7, 0, 12));
                    // Reports the mean metalness as a percentage and the mean gloss of the base
                    // texture.
                    Info(0.3f, $"  mat{mid}: metal "
                        + (metalSum / count * 100d).ToString("F0", CultureInfo.InvariantCulture)
                        + "% of the texture, " + "gloss "
                        + (glossSum / count).ToString("F2", CultureInfo.InvariantCulture)
                        + " -> studio reflections + glints");
                }
            }
            else
                stages.Add((new[] { 15, 15, 15, 10 }, new[] { 7, 7, 7, 6 }, -1, 0, 0, 0, 12));

            // The emissive map, on uv0; a small or uv1 glow is turned into a ramp masked by the
            // colour texture's alpha.
            var glowTex = haveGlow ? GetTex(glowTag.Id) : null;
            // Runs only when the ICAN texture decodes. Its stage is appended after all base
            // stages.
            if (glowTex is { } gt && gt.Item1 != null)
            {
                // `gOut`, `gW`, `gH` and `gName` start as the decoded glow and are replaced when
                // it is rebaked or masked.
                var (gpx, gw, gh) = gt;
                byte[] gOut = gpx;
                int gW = gw, gH = gh;
                string gName = glowTag.Id;
                // `masked` needs a BCLR tag, even one that fails to decode. An 8×8 glow, or any
                // glow on uv1, is masked when the material lists a base colour.
                bool masked = (Math.Min(gW, gH) <= 16 || glowTag.UvSet == 1) && haveBase;
                // The compacted triangle numbers that use this material; both the affine test and
                // the rebake read only these.
                int[] sel = Enumerable.Range(0, ctm.Length).Where(x => ctm[x] == mid).ToArray();
                // When uv1 is an exact affine function of uv0 over these triangles, the glow keeps
                // its own layout and is not rebaked.
                if (glowTag.UvSet == 1 && !Affine(sel, ctri, cu0, cu1))
                {
                    int size;
                    // An unmasked rebake uses the glow's larger side. A masked one takes the base
                    // colour's width; if that base did not decode, the conversion fails with the
                    // message below.
                    if (!masked) size = Math.Max(gW, gH);
                    else if (baseTex is null)
                        throw new InvalidDataException(
                            $"{stem}: mat{mid}: the glow's ramp needs the colour texture {baseTag.Id}");
                    else size = baseTex.Value.Item2;
                    // The rebaked texture is square, so `gW` and `gH` both become `size`.
                    var rebaked = Rebake(gpx, gw, gh, sel, ctri, cu0, cu1, size);
                    gOut = rebaked.Tex;
                    gW = gH = size;
                    gName = glowTag.Id + "_uv0";
                    Info(0.35f, $"  mat{mid}: glow {glowTag.Id} re-baked from uv1 onto uv0 ("
                        + (rebaked.Coverage * 100d).ToString("F0", CultureInfo.InvariantCulture)
                        + "% of the texture covered)");
                }
                if (masked)
                {
                    // The base colour is resampled to the glow's size so its alpha can act as a
                    // mask texel for texel.
                    byte[] col = Sized(baseTex, gW, gH, baseTag.Id)
                        ?? throw new InvalidDataException($"{stem}: mat{mid}: no colour texture for the glow ramp");
                    int cnt = gW * gH;
                    int litPx = 0;
                    // A texel counts as lit when its alpha byte is 64 or more, since 64/255 ≈
                    // 0.251 passes 0.25 and 63/255 ≈ 0.247 does not.
                    for (int p = 0; p < cnt; p++)
                        if (col[4 * p + 3] / 255f > 0.25f) litPx++;
                    // `frac` is the lit share of the mask; above 0.15 the whole ramp is damped by
                    // `gleam`.
                    double frac = (double)litPx / cnt;
                    float glow = (float)look.Glow, gleam = (float)look.Gleam;
                    var ramp = new byte[3 * cnt];
                    for (int p = 0; p < cnt; p++)
                    {
                        float r = gOut[4 * p] / 255f, g = gOut[4 * p + 1] / 255f, b = gOut[4 * p + 2] / 255f;
                        float grey = (r + g + b) / 3f;
                        // Alpha is boosted by 1.6 and clamped, so any alpha byte of 160 or more
                        // masks nothing.
                        float alpha = Math.Clamp(col[4 * p + 3] / 255f * 1.6f, 0f, 1f);
                        for (int ch = 0; ch < 3; ch++)
                        {
                            float x = ch == 0 ? r : ch == 1 ? g : b;
                            // Saturates by 1.8 around grey, then multiplies by mask and gain. A
                            // white texel with full mask and glow 1.8 gives 1.8, which `U8` clamps
                            // to 255; with the gleam factor 0.3 it gives 0.54, written as 137.
                            float y = Math.Clamp(grey + (x - grey) * 1.8f, 0f, 1f) * alpha * glow;
                            if (frac > 0.15) y *= gleam;
                            ramp[3 * p + ch] = U8(y);
                        }
                    }
                    gName = glowTag.Id + "_masked";
                    WriteRgb(ramp, gW, gH, gName);
                    Info(0.4f, $"  mat{mid}: glow ramp masked by the colour texture's alpha ("
                        + (frac * 100d).ToString("F1", CultureInfo.InvariantCulture)
                        + "% lit" + (frac > 0.15 ? ", a subtle gleam" : "") + ")");
                }
                else
                {
                    // An unmasked glow keeps its own alpha: it is written as RGBA with flipped
                    // rows, not through `WriteRgb`.
                    PngOut.Write(Path.Combine(outDir, gName + ".png"), FlipRows(gOut, gW, gH, 4), gW, gH);
                    written++;
                }
                int gm = AddLayer(gName);
                // `white` holds when ICNC is absent or scales to exactly 1, 1, 1: (2, 2, 2) is
                // scaled down to white too.
                bool white = GlowHue(mm).All(x => System.Convert.ToDouble(x, CultureInfo.InvariantCulture) == 1d);
                // The glow stage is the one stage that takes konst colour 13 instead of 12, and
                // its third colour input depends on `white`.
                stages.Add((new[] { 15, 8, white ? 12 : 14, 0 }, new[] { 7, 7, 7, 0 }, gm, gm, 7, 0, 13));
            }

            // The scaled ICNC hue fills the second konst colour; the other three konst colours are
            // constant.
            object[] hue = GlowHue(mm);
            var konst = new List<object>
            {
                new List<object> { 1, 1, 1, 1 },
                new List<object> { hue[0], hue[1], hue[2], 1 },
                new List<object> { 0, 0, 0, 0 },
                new List<object> { 0, 0, 0, 0 },
            };
            // Each stage tuple becomes a JSON object; fields not carried in the tuple get the same
            // fixed values in every stage.
            List<object> stageObjs = stages.Select(st => (object)new PyJson.Obj
            {
                { "c", st.C.Cast<object>().ToList() }, { "cop", 0 }, { "cbias", 0 }, { "cscale", 0 },
                { "cclamp", 1 }, { "cdest", st.Dest },
                { "a", st.A.Cast<object>().ToList() }, { "aop", 0 }, { "abias", 0 }, { "ascale", 0 },
                { "aclamp", 1 }, { "adest", 0 },
                { "texmap", st.Tex }, { "texcoord", st.Coord }, { "ras", st.Ras }, { "kc", st.Kc },
                { "ka", 28 },
            }).ToList();
            // Material names are "<stem>_mat<number>", and `Dae` reuses them as geometry, material
            // and node names.
            matsOut.Add(new PyJson.Obj
            {
                { "name", $"{stem}_mat{mid}" }, { "stages", stageObjs }, { "konst", konst },
                { "lit", true }, { "layers", layers.Cast<object>().ToList() },
                { "blend", false }, { "blendSrc", 1 }, { "blendDst", 0 },
                { "depthWrite", true }, { "alphaTest", false }, { "cull", 2 },
            });
        }

        var gxJson = new PyJson.Obj
        {
            { "source", character + " (Retro, Metroid Prime 4: Beyond -- the owner's own dump)" },
            { "materials", matsOut.Cast<object>().ToList() },
        };
        // Written with indent 1 and CRLF line ends.
        File.WriteAllText(Path.Combine(outDir, stem + ".gx.json"), PyJson.Dump(gxJson, 1, Crlf));
        result.Materials = matsOut.Count;
        // `written` counts PNGs from `WriteRgb` and the unmasked glow; the two studio maps are not
        // counted.
        result.Textures = written;
        Info(0.5f, $"{matsOut.Count} materials, {written} textures");
        ct.ThrowIfCancellationRequested();

        // --------------------------------------------------------------- write outputs
        File.WriteAllText(Path.Combine(outDir, stem + ".dae"),
            Dae(matsOut, need, ctm, ctri, posT, cn, cu0).Replace("\n", Crlf));
        // The COLLADA file holds the scaled, floor-shifted positions and one geometry per material
        // in `need`.
        ct.ThrowIfCancellationRequested();

        string trophy = h.Name;
        // A static recipe writes no joint listing and no skeleton, and returns right after the
        // conversion record.
        if (h.Static)
        {
            // --- static path: model + material only, no joints.
            var conv = new PyJson.Obj
                { { "character", character }, { "scale", s }, { "trophy", trophy }, { "static", true } };
            // Core colour bytes are stored as 0..1 fractions: 128 becomes 0.50196….
            if (h.Core != null)
                conv.Add("core", h.Core.Select<int, object>(c => c / 255d).ToList());
            File.WriteAllText(Path.Combine(outDir, stem + ".convert.json"), Compact(conv));
            Info(1f, $"{stem}: static model, {ctri.Length / 3} triangles, {matsOut.Count} materials");
            // The static part carries an empty `Cmdl`, and `result.Skeleton` stays unset.
            result.Parts.Add(new RetroTrophy.Part { Model = new Cmdl(), P = posT, N = cn.Select(x => (double)x).ToArray() });
            return result;
        }

        // --- joints: feet on the ground, DS order.
        string root = SelH("hip_C0_0_jnt", "pelvis_bind", "pelvis_C0_0_jnt")
            ?? throw new InvalidDataException(stem + ": no root joint");
        // Skeleton_Root, Pelvis and Spine_1 all start at the root joint. No chain below sets
        // Spine_1, so it stays there.
        var jp = new Dictionary<string, double[]>(StringComparer.Ordinal)
        {
            ["Skeleton_Root"] = Sh(src.JointPos[root]),
            ["Pelvis"] = Sh(src.JointPos[root]),
            ["Spine_1"] = Sh(src.JointPos[root]),
        };
        // Each chain lists one candidate name per joint-naming family; the first one present in
        // `JointPos` wins.
        var hChain = new[] { "spine_C0_1_jnt", "spine_03_bind" };
        var neck = new[] { "neck_C0_head_jnt" };
        var hudP = new (string, string)[] { ("L", "l"), ("R", "r") };
        var chains = new List<(string, string[])>();
        chains.Add(("Spine_2", hChain));
        chains.Add(("Head_1", neck));
        foreach (var (U, lw) in hudP)
        {
            chains.Add(($"{U}_hip", new[] { $"leg_and_foot_{U}0_hip_jnt", $"hip_{lw}_bind", $"dogleg_{U}0_hip_jnt" }));
            chains.Add(($"{U}_knee", new[] { $"leg_and_foot_{U}0_knee_jnt", $"knee_{lw}_bind", $"dogleg_{U}0_knee_jnt" }));
            chains.Add(($"{U}_ankle", new[] { $"leg_and_foot_{U}0_ankle_jnt", $"ankle_{lw}_bind", $"dogleg_{U}0_ankle_jnt" }));
            chains.Add(($"{U}_shoulder", new[] { $"arm_{U}0_upper_jnt", $"shoulder_{lw}_bind" }));
            chains.Add(($"{U}_elbow", new[] { $"arm_{U}0_forearm_jnt", $"elbow_{lw}_bind" }));
            chains.Add(($"{U}_varias2_SDK", new[] { $"pauldron_{U}0_0_jnt", $"varia_{lw}_bind" }));
        }
        // Only the left wrist gets a position, because `Ds` has no right wrist.
        chains.Add(("L_wrist", new[] { "arm_L0_wrist_jnt", "wrist_l_bind" }));
        foreach (var (ds, opts) in chains)
        {
            // A `Ds` bone with no candidate present stays out of `jp`: the joint listing omits it
            // and the skeleton below puts it on the pelvis.
            string? tag = SelH(opts);
            if (tag is not null) jp[ds] = Sh(src.JointPos[tag]);
        }

        // `n` equals the number of compacted vertices.
        int n = cp.Length / 3;
        // Each vertex's dominant DS bone.
        var dom = new string[n];
        // After sorting, the first slot holds the heaviest bone. A vertex with no weighted bone at
        // all is counted under the last `Ds` name.
        for (int v = 0; v < n; v++)
            dom[v] = cSB[4 * v] < 0 ? Ds[^1] : Ds[cSB[4 * v]];

        // Landmarks: the centre of each of these bones' vertices, when it has more than ten.
        var landmarks = new List<(string Name, double[] P)>();
        // Each landmark is the mean position of the vertices dominated by one bone, written only
        // when that bone dominates more than ten vertices.
        foreach (string bone in new[] { "Head_1", "L_ankle", "R_ankle", "L_wrist", "R_elbow" })
        {
            double sx = 0, sy = 0, sz = 0;
            int cnt = 0;
            for (int v = 0; v < n; v++)
                if (dom[v] == bone) { sx += posT[3 * v]; sy += posT[3 * v + 1]; sz += posT[3 * v + 2]; cnt++; }
            if (cnt > 10) landmarks.Add((bone + ".center", new[] { sx / cnt, sy / cnt, sz / cnt }));
        }
        // `Head_1` is always present in `jp`, so this lookup throws when no "neck_C0_head_jnt"
        // joint was found.
        double[] head = jp["Head_1"];
        // The listing starts with one header line; `Info` later counts every line after it.
        var lines = new List<string>
        {
            $"# {stem}: Retro's own joints of {character} (Metroid Prime 4: Beyond, bind pose = A-pose), "
                + "folded onto the DS skeleton (mp4_to_trophy.py)",
        };
        // Names are written in `Ds` order after Skeleton_Root, left-aligned in 24 columns: Pelvis
        // at (0, 0.95, 0.012) reads "Pelvis" followed by "    0.0000     0.9500     0.0120".
        foreach (string name in new[] { "Skeleton_Root" }.Concat(Ds))
            if (jp.TryGetValue(name, out var p))
                lines.Add($"{name,-24} {Num(p[0], 10)} {Num(p[1], 10)} {Num(p[2], 10)}");
        // The two head direction points sit 0.1 × `targetH` ahead and above: 0.18 for a height of
        // 1.8. With a height of 0 both equal the head position.
        foreach ((string name, double[] p) in landmarks.Concat(new (string, double[])[]
        {
            ("Head_1.fwd", new[] { head[0], head[1], head[2] + 0.1 * targetH }),
            ("Head_1.up", new[] { head[0], head[1] + 0.1 * targetH, head[2] }),
        }))
            lines.Add($"{name,-24} {Num(p[0], 10)} {Num(p[1], 10)} {Num(p[2], 10)}");
        // Lines are joined with "\n" and turned into CRLF only when the file is written.
        string jt = string.Join("\n", lines) + "\n";
        // The mark rows have no separator between fields and rely on the width-10 padding of each
        // number.
        if (h.Marks.Count > 0)
            jt += "\n# foot_fix: " + h.MarksNote + "\n"
                + string.Join("\n", h.Marks.Select(mk => $"{mk.Name,-24}{Num(mk.X, 10)}{Num(mk.Y, 10)}{Num(mk.Z, 10)}"))
                + "\n";

        File.WriteAllText(Path.Combine(outDir, stem + ".joints.txt"), jt.Replace("\n", Crlf));
        // The skinned conversion record has the same keys as the static one minus "static" and
        // "core".
        File.WriteAllText(Path.Combine(outDir, stem + ".convert.json"),
            Compact(new PyJson.Obj { { "character", character }, { "scale", s }, { "trophy", trophy } }));

        // --- the skeleton: one bone per DS name at its bind position, in game units; a bone
        // with no joint of its own sits on the pelvis.
        var bCinf = new Cinf();
        // Bone j is `Ds[j]`, and every bone is a root (`uint.MaxValue`). Positions are divided by
        // `s` and mapped to X = -x, Y = z, Z = y; the floor shift stays in. A `jp` point (0.1,
        // 0.9, 0.02) with s = 0.5 becomes X = -0.2, Y = 0.04, Z = 1.8.
        for (int j = 0; j < Ds.Length; j++)
        {
            double[] wb = jp.TryGetValue(Ds[j], out var w) ? w : jp["Pelvis"];
            bCinf.Bones[(uint)j] = new Cinf.Bone { Id = (uint)j, Parent = uint.MaxValue,
                Name = Ds[j], X = -wb[0] / s, Y = wb[2] / s, Z = wb[1] / s };
        }

        // Each vertex's skin lists only its slots with a bone index, so a vertex can have fewer
        // than four influences or none.
        var bkp = new List<(uint, float)[]>(n);
        var posS = new float[3 * n];
        for (int v = 0; v < n; v++)
        {
            bkp.Add(Enumerable.Range(0, 4).Where(k => cSB[4 * v + k] >= 0)
                .Select(k => ((uint)cSB[4 * v + k], cw[4 * v + k])).ToArray());
            // Same axis swap and unscaling as the skeleton bones, so the skin positions and the
            // bones share one space.
            posS[3 * v] = (float)(-posT[3 * v] / s);
            posS[3 * v + 1] = (float)(posT[3 * v + 2] / s);
            posS[3 * v + 2] = (float)(posT[3 * v + 1] / s);
        }
        result.Skeleton = bCinf;
        result.Parts.Add(new RetroTrophy.Part
        {
            Model = new Cmdl { Positions = posS, Skin = bkp },
            P = posT, N = cn.Select(x => (double)x).ToArray(),
        });
        // Counts vertices per dominant bone in `Ds` order, leaving out bones with none.
        var ratio = Ds.Select(d => (d, c: dom.Count(x => x == d))).Where(x => x.c > 0);
        Info(1f, $"{stem}: {matsOut.Count} materials, {written} textures, {lines.Count - 1} landmarks; "
            + "vertices per DS bone: " + string.Join(", ", ratio.Select(x => $"{x.d} {x.c}")));
        return result;
    }

    // numpy's quicksort argsort: median-of-three partitions, insertion sort below 16.
    static void NumpyArgsort(float[] v, int n, int[] idx)
    {
        // `idx` starts as 0..n-1 and is reordered so that `v[idx[i]]` ascends; `v` itself is never
        // moved.
        for (int i = 0; i < n; i++) idx[i] = i;
        // The stack holds sub-ranges still to sort. Pushing the larger side and looping on the
        // smaller keeps its depth logarithmic.
        var st = new Stack<(int lo, int hi)>();
        void Swap(int a, int b) { (idx[a], idx[b]) = (idx[b], idx[a]); }
        bool LtAt(int a, int b) => v[idx[a]] < v[idx[b]];
        int lo = 0, hi = n - 1;
        void Intro()
        {
            // Only ranges of more than 16 entries are partitioned. With the 17 entries `Convert`
            // passes, one partition step runs and insertion sort finishes both sides.
            while (hi - lo > 15)
            {
                int mid = lo + (hi - lo) / 2;
                // Median of three leaves lo ≤ mid ≤ hi. The median pivot is then parked at hi - 1,
                // and the values at lo and hi stop the inner scans from leaving the range.
                if (LtAt(mid, lo)) Swap(mid, lo);
                if (LtAt(hi, mid)) Swap(hi, mid);
                if (LtAt(mid, lo)) Swap(mid, lo);
                float pivot = v[idx[mid]];
                int i = lo, j = hi - 1;
                Swap(mid, j);
                while (true)
                {
                    // The scans use strict comparisons, so runs equal to the pivot are split
                    // between both sides instead of piling onto one.
                    while (v[idx[++i]] < pivot) { }
                    do { } while (pivot < v[idx[--j]]);
                    if (i >= j) break;
                    Swap(i, j);
                }
                // Puts the pivot between the two partitions, at its final place `i`.
                Swap(i, hi - 1);
                if (i - lo < hi - i) { st.Push((i + 1, hi)); hi = i - 1; }
                else { st.Push((lo, i - 1)); lo = i + 1; }
            }
        }
        while (true)
        {
            Intro();
            // Insertion sort over what `Intro` left, moving an entry only past strictly greater
            // values.
            for (int i = lo + 1; i <= hi; i++)
            {
                int t = idx[i], j = i;
                while (j > lo && v[t] < v[idx[j - 1]]) { idx[j] = idx[j - 1]; j--; }
                idx[j] = t;
            }
            // Ends when no pending range remains; otherwise the next range is popped and
            // partitioned.
            if (st.Count == 0) break;
            (lo, hi) = st.Pop();
        }
    }

    // numpy's pairwise float sum over seventeen values.
    static float PairwiseSum17(float[] a)
    {
        // Pairs entry i with entry i + 8 for the first sixteen values and combines them in a fixed
        // tree, adding entry 16 last. Float rounding therefore follows this order, which can
        // decide near-ties in the keep test. `Convert` passes the 18-slot `wsum`, so the catch-all
        // at index 17 is left out.
        float r0 = a[0] + a[8], r1 = a[1] + a[9], r2 = a[2] + a[10], r3 = a[3] + a[11];
        float r4 = a[4] + a[12], r5 = a[5] + a[13], r6 = a[6] + a[14], r7 = a[7] + a[15];
        return r0 + r1 + (r2 + r3) + (r4 + r5 + (r6 + r7)) + a[16];
    }

    /// <summary>
    /// Gathers the w-wide rows listed in `used`, in that order: with used [0, 2] and w = 3 it
    /// returns src[0..2] followed by src[6..8].
    /// </summary>
    static float[] Pick(List<float> src, List<int> used, int w)
    {
        var o = new float[used.Count * w];
        for (int i = 0; i < used.Count; i++) for (int k = 0; k < w; k++)
            o[w * i + k] = src[w * used[i] + k];
        return o;
    }

    /// <summary>
    /// At exponent 1 the value is returned as is, with no double round trip.
    /// </summary>
    static float Pow(float x, double e) => e == 1 ? x : (float)Math.Pow(x, e);

    /// <summary>
    /// Scales to 0..255 and truncates: 0.5 becomes 127. Values at or below 0 give 0, and at or
    /// above 1 give 255.
    /// </summary>
    static byte U8D(double v) { double x = v * 255; return x <= 0 ? (byte)0 : x >= 255 ? (byte)255 : (byte)x; }

    static byte U8(float v) { float x = v * 255; return x <= 0 ? (byte)0 : x >= 255 ? (byte)255 : (byte)x; }

    /// <summary>
    /// Reverses the row order: row y of the input becomes row h - 1 - y.
    /// </summary>
    static byte[] FlipRows(byte[] px, int w, int h, int ch)
    {
        var o = new byte[px.Length];
        int stride = w * ch;
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(px, y * stride, o, (h - 1 - y) * stride, stride);
        return o;
    }

    static byte[] FlipRgb(byte[] rgb, int w, int h) => Rgba(FlipRows(rgb, w, h, 3));

    /// <summary>
    /// Appends an alpha of 255 to every RGB triple; the output is four thirds the input length.
    /// </summary>
    static byte[] Rgba(byte[] rgb)
    {
        var o = new byte[rgb.Length / 3 * 4];
        for (int s = 0, d = 0; s < rgb.Length; s += 3, d += 4)
        { o[d] = rgb[s]; o[d + 1] = rgb[s + 1]; o[d + 2] = rgb[s + 2]; o[d + 3] = 255; }
        return o;
    }

    /// <summary>The texture's RGBA pixels at w x h: as they are when the size already matches,
    /// else resampled bilinearly with premultiplied alpha.</summary>
    static byte[]? Sized((byte[], int, int)? t, int w, int h, string id)
    {
        // A null texture, or one without pixels, gives null; `Convert` treats that as having no
        // such map.
        if (t is not { } tex || tex.Item1 is null) return null;
        var (px, tw, th) = tex;
        // When the size already matches, the same array is returned unchanged, without
        // premultiplication.
        if (tw == w && th == h) return px;
        var pre = new byte[px.Length];
        for (int i = 0; i < px.Length; i += 4)
        {
            int a = px[i + 3];
            for (int k = 0; k < 3; k++)
            {
                // A rounded division by 255: colour 200 at alpha 128 gives 25728, then ((25728 >>
                // 8) + 25728) >> 8 = 100, matching 200 × 128 / 255 ≈ 100.4.
                int v = px[i + k] * a + 128;
                pre[i + k] = (byte)(((v >> 8) + v) >> 8);
            }
            pre[i + 3] = (byte)a;
        }
        // Resampling premultiplied values keeps transparent texels from bleeding their colour into
        // opaque neighbours.
        byte[] o = PilBilinear(pre, tw, th, w, h);
        for (int i = 0; i < o.Length; i += 4)
        {
            int a = o[i + 3];
            // Undoes the premultiplication with integer division, capped at 255. Fully transparent
            // and fully opaque texels are left as they are.
            if (a != 255 && a != 0)
                for (int k = 0; k < 3; k++) o[i + k] = (byte)Math.Min(255, 255 * o[i + k] / a);
        }
        return o;
    }

    // Pillow's bilinear resample in its fixed-point arithmetic (22 fractional bits), horizontal
    // pass first.
    static byte[] PilBilinear(byte[] src, int sw, int sh, int dw, int dh)
    {
        // Accumulators carry 22 fractional bits; shifting them out and clamping gives the byte.
        static byte Clip(long w) { w >>= 22; return (byte)(w < 0 ? 0 : w > 255 ? 255 : w); }
        static (int[] Bounds, int[] Sizes, int[][] Kernel) Precompute(int inSize, int outSize)
        {
            // A scale above 1 means shrinking, and `filterScale` then widens the triangle filter
            // to cover all source pixels under one output pixel.
            double scale = (double)inSize / outSize;
            double filterScale = Math.Max(scale, 1d);
            double support = 1d * filterScale;
            double inv = 1d / filterScale;
            var bounds = new int[outSize];
            var sizes = new int[outSize];
            var kernel = new int[outSize][];
            for (int o = 0; o < outSize; o++)
            {
                // The centre of output pixel `o`, measured in source pixels.
                double center = (o + 0.5) * scale;
                // The truncating casts clamp the window to the source. Upscaling 2 to 4, output 0
                // has centre 0.25 and gets the single tap [0], while output 1 has centre 0.75 and
                // gets taps [0, 1].
                int lo = Math.Max((int)(center - support + 0.5), 0);
                int size = Math.Min((int)(center + support + 0.5), inSize) - lo;
                var w = new double[size];
                double total = 0;
                for (int i = 0; i < size; i++)
                {
                    // Triangle (tent) weights. For output 1 above the distances are 0.25 and 0.75,
                    // giving weights 0.75 and 0.25.
                    double p = Math.Abs((i + lo - center + 0.5) * inv);
                    w[i] = p < 1 ? 1 - p : 0;
                    total += w[i];
                }
                var k = new int[size];
                for (int i = 0; i < size; i++)
                {
                    // Weights are normalised to sum to one, then stored in fixed point with
                    // 4194304 = 2^22, rounded away from zero.
                    double r = total != 0 ? w[i] / total : w[i];
                    k[i] = r < 0 ? (int)(-0.5 + r * 4194304.0) : (int)(0.5 + r * 4194304.0);
                }
                bounds[o] = lo; sizes[o] = size; kernel[o] = k;
            }
            return (bounds, sizes, kernel);
        }

        byte[] cur = src; int W = sw;
        // Each axis is resampled only when its size changes; the vertical pass reads the
        // horizontal result, whose row width is `W`.
        if (dw != sw)
        {
            var (bounds, sizes, kx) = Precompute(sw, dw);
            var o = new byte[dw * sh * 4];
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < dw; x++)
                    for (int ch = 0; ch < 4; ch++)
                    {
                        // Starting at 2^21, half of one unit, makes `Clip`'s shift round to
                        // nearest instead of truncating.
                        long a = 1L << 21;
                        for (int i = 0; i < sizes[x]; i++) a += (long)cur[(y * sw + bounds[x] + i) * 4 + ch] * kx[x][i];
                        o[(y * dw + x) * 4 + ch] = Clip(a);
                    }
            cur = o; W = dw;
        }
        if (dh != sh)
        {
            var (bounds, sizes, ky) = Precompute(sh, dh);
            var o = new byte[W * dh * 4];
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < W; x++)
                    for (int ch = 0; ch < 4; ch++)
                    {
                        long a = 1L << 21;
                        for (int i = 0; i < sizes[y]; i++) a += (long)cur[((bounds[y] + i) * W + x) * 4 + ch] * ky[y][i];
                        o[(y * W + x) * 4 + ch] = Clip(a);
                    }
            cur = o;
        }
        return cur;
    }

    // The material's ICNC colour, scaled down to a maximum of 1; white when it has none.
    static object[] GlowHue(Material mm)
    {
        // With no ICNC the hue is white, written as the integers 1, 1, 1.
        if (!mm.Col.TryGetValue("ICNC", out var c)) return new object[] { 1, 1, 1 };
        // Divides by the largest channel only when it exceeds 1: (2, 1, 0.5) becomes (1, 0.5,
        // 0.25), and (0.5, 0.2, 0) is kept as is.
        double mx = Math.Max(c[0], Math.Max(c[1], c[2]));
        return mx > 1
            ? new object[] { c[0] / mx, c[1] / mx, c[2] / mx }
            : new object[] { c[0], c[1], c[2] };
    }

    // Whether uv1 is an affine map of uv0 over the selected triangles: a least-squares fit,
    // then every corner checked to 1e-3.
    static bool Affine(int[] sel, int[] tri, float[] uv0, float[] uv1)
    {
        // Accumulates the normal equations for fitting (u0, v0, 1) to uv1. `m` sums the outer
        // products of the rows, and `rhs` has one column per uv1 component.
        var m = new double[3, 3]; var rhs = new double[3, 2];
        foreach (int ti in sel) for (int k = 0; k < 3; k++)
        {
            int i = tri[3 * ti + k];
            double[] row = new[] { uv0[2 * i], uv0[2 * i + 1], 1.0 };
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) m[r, c] += row[r] * row[c];
                rhs[r, 0] += row[r] * uv1[2 * i];
                rhs[r, 1] += row[r] * uv1[2 * i + 1];
            }
        }
        // Null for a singular system. An empty selection, or corners all sharing one uv0 point,
        // gives null and so false.
        var coef = Solve3(m, rhs);
        if (coef is null) return false;
        foreach (int ti in sel)
            for (int k = 0; k < 3; k++)
            {
                int i = tri[3 * ti + k];
                for (int r = 0; r < 2; r++)
                {
                    double pred = uv0[2 * i] * coef[0, r] + uv0[2 * i + 1] * coef[1, r] + coef[2, r];
                    // Every corner must reproduce both uv1 components within 1e-3, or the map is
                    // not treated as affine.
                    if (Math.Abs(pred - uv1[2 * i + r]) > 1e-3) return false;
                }
            }
        return true;
    }

    // Gauss-Jordan with partial pivoting; null when the system is singular.
    static double[,]? Solve3(double[,] m, double[,] rhs)
    {
        // Works on copies, so the caller's matrices are left unchanged.
        var a = (double[,])m.Clone(); var b = (double[,])rhs.Clone();
        for (int col = 0; col < 3; col++)
        {
            int piv = col; for (int r = col + 1; r < 3; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col])) piv = r;
            // A pivot below 1e-12 in magnitude is treated as singular.
            if (Math.Abs(a[piv, col]) < 1e-12) return null;
            for (int c = 0; c < 3; c++) (a[col, c], a[piv, c]) = (a[piv, c], a[col, c]);
            for (int c = 0; c < 2; c++) (b[col, c], b[piv, c]) = (b[piv, c], b[col, c]);
            // Eliminates the pivot column from every other row, above as well as below, so `a`
            // ends up diagonal.
            for (int r = 0; r < 3; r++)
            {
                if (r == col) continue;
                double f = a[r, col] / a[col, col];
                for (int c = 0; c < 3; c++) a[r, c] -= f * a[col, c];
                for (int c = 0; c < 2; c++) b[r, c] -= f * b[col, c];
            }
        }
        var o = new double[3, 2];
        // Since `a` is diagonal, each solution row is its right-hand side divided by the diagonal
        // entry.
        for (int r = 0; r < 3; r++) for (int c = 0; c < 2; c++) o[r, c] = b[r, c] / a[r, r];
        return o;
    }

    /// <summary>Re-renders a texture laid out on uv1 onto a size x size texture laid out on uv0,
    /// nearest texel, and reports the share of texels covered.</summary>
    static (byte[] Tex, double Coverage) Rebake(
        byte[] src, int sw, int sh, int[] sel, int[] tri, float[] uv0, float[] uv1, int size)
    {
        // Texels no triangle reaches stay transparent black.
        var tex = new byte[size * size * 4];
        var cov = new bool[size * size];
        var a = new float[6]; var b = new float[6];
        foreach (int ti in sel)
        {
            for (int k = 0; k < 3; k++)
            {
                int i = tri[3 * ti + k];
                // Corners go into destination texel units via uv0 × size; the uv1 corners stay in
                // 0..1 source units.
                a[2 * k] = uv0[2 * i] * size; a[2 * k + 1] = uv0[2 * i + 1] * size;
                b[2 * k] = uv1[2 * i]; b[2 * k + 1] = uv1[2 * i + 1];
            }
            int x0 = (int)Math.Floor(Math.Min(a[0], Math.Min(a[2], a[4])));
            int y0 = (int)Math.Floor(Math.Min(a[1], Math.Min(a[3], a[5])));
            int x1 = (int)Math.Ceiling(Math.Max(a[0], Math.Max(a[2], a[4])));
            int y1 = (int)Math.Ceiling(Math.Max(a[1], Math.Max(a[3], a[5])));
            // A triangle whose texel bounding box is wider or taller than the whole texture is
            // skipped.
            if (Math.Max(x1 - x0, y1 - y0) > size) continue;   // a seam crossing, not the mesh
            float e1x = a[2] - a[0], e1y = a[3] - a[1], e2x = a[4] - a[0], e2y = a[5] - a[1];
            double det = (double)e1x * e2y - (double)e2x * e1y;
            // Degenerate triangles, with nearly zero area in uv0, write nothing.
            if (Math.Abs(det) < 1e-9) continue;
            double p1 = e1x, q1 = e2x, r1 = e1y, s1 = e2y;
            // Solves the 2×2 edge system for barycentrics, pivoting on the larger entry of the
            // first edge column. `u` is the elimination factor and `invd` the inverse of the
            // reduced second pivot.
            bool swap = Math.Abs(r1) > Math.Abs(p1);
            if (swap) { (p1, r1) = (r1, p1); (q1, s1) = (s1, q1); }
            double u = r1 * (1d / p1), denom = s1 - u * q1, invd = 1 / denom, inv1x = 1 / p1;
            for (int y = y0; y <= y1; y++)
                for (int xp = x0; xp <= x1; xp++)
                {
                    // Sample points are texel centres, relative to the first corner.
                    double rdx = xp + 0.5 - a[0], rdy = y + 0.5 - a[1];
                    double along = swap ? rdy : rdx, across = swap ? rdx : rdy;
                    // `lu` and `lv` weight the second and third corners and `lw` the first; all
                    // three are at least 0 inside the triangle.
                    double lv = (across - u * along) * invd, lu = (along - q1 * lv) * inv1x;
                    double lw = 1 - lu - lv;
                    // Allowing -0.02 lets texels just past an edge be filled too.
                    if (lw < -0.02 || lu < -0.02 || lv < -0.02) continue;
                    // Interpolates the uv1 position with the same barycentrics.
                    double cu = lw * b[0] + lu * b[2] + lv * b[4];
                    double cv = lw * b[1] + lu * b[3] + lv * b[5];
                    // Wraps uv1 into [0, 1) and takes the nearest source texel. The `% sw` and `%
                    // sh` keep a value that rounds up to 1.0 inside the texture.
                    int tx = (int)(PyMod1(cu) * sw) % sw, ty = (int)(PyMod1(cv) * sh) % sh;
                    // Destination texels are wrapped as well, so triangles that spill past the
                    // edge land on the opposite side.
                    int xw = ((xp % size) + size) % size, yw = ((y % size) + size) % size;
                    // A later triangle overwrites the texels an earlier one wrote.
                    Buffer.BlockCopy(src, 4 * (ty * sw + tx), tex, 4 * (yw * size + xw), 4);
                    cov[yw * size + xw] = true;
                }
        }
        // Coverage is the share of destination texels written at least once.
        return (tex, (double)cov.Count(x => x) / cov.Length);
    }

    /// <summary>
    /// Like Python's % 1.0: -0.25 gives 0.75, where C#'s remainder alone would keep -0.25.
    /// </summary>
    static double PyMod1(double x) { double m = x % 1.0; return m < 0 ? m + 1 : m; }

    /// <summary>Two n x n sphere maps of a studio: the room's soft light, and its hot highlights.</summary>
    static (byte[] Room, byte[] Hot) StudioSpheres(int n)
    {
        // Normalises a direction; the fixed light directions below are made unit length once.
        double[] Unit(double x, double y, double z)
        {
            double r = Math.Sqrt(x * x + y * y + z * z);
            return new[] { x / r, y / r, z / r };
        }
        var L0 = Unit(-0.45, 0.55, 0.70);
        var L1 = Unit(0.85, 0.25, -0.15);
        var L3 = Unit(0.60, 0.70, 0.40);
        var room = new byte[n * n * 3]; var hot = new byte[n * n * 3];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Pixel centres are mapped to -1..1, with y pointing up.
                double nx = (x + 0.5) / n * 2 - 1, ny = 1 - (y + 0.5) / n * 2;
                // The sphere's z at that point; outside the unit disc it is clamped to 0.
                double r2 = nx * nx + ny * ny, nz = Math.Sqrt(Math.Clamp(1 - r2, 0.0, 1.0));
                // A clamped cosine raised to `p`: the larger the exponent, the narrower the
                // highlight.
                double Lobe(double[] s, double p) => Math.Pow(Math.Clamp(nx * s[0] + ny * s[1] + nz * s[2], 0.0, 1.0), p);
                // The room map adds a small floor, an upward gradient, two broad lobes and a rim
                // term (1 - nz)^3 that brightens the disc's edge.
                double r = 0.05 + 0.28 * Math.Pow(Math.Clamp((ny + 0.4) / 1.3, 0.0, 1.0), 1.6)
                    + 0.30 * Lobe(L0, 10) + 0.35 * Lobe(L1, 6) + 0.25 * Math.Pow(1 - nz, 3);
                // The hot map holds only narrow, strong lobes, so it is dark apart from a few
                // highlights.
                double h = 1.30 * Lobe(L0, 60) + 0.60 * Lobe(L3, 90) + 0.35 * Lobe(L1, 30);
                // Pixels outside the disc are black in both maps.
                bool i = r2 <= 1;
                // Values are clamped to 0..1 and truncated to a byte.
                byte u = (byte)(Math.Clamp(i ? r : 0.0, 0, 1) * 255);
                byte e = (byte)(Math.Clamp(i ? h : 0.0, 0, 1) * 255);
                int j = 3 * (y * n + x);
                room[j] = room[j + 1] = room[j + 2] = u;
                hot[j] = hot[j + 1] = hot[j + 2] = e;
            }
        return (room, hot);
    }

    // ------------------------------------------------------------- formatting

    // Six significant digits with a lower-case, signed, two-digit exponent.
    static string G6(double v)
    {
        // The exponent is rewritten after formatting: "1.5E-07" becomes "1.5e-07". Values without
        // an exponent come back unchanged.
        var s = v.ToString("G6", CultureInfo.InvariantCulture);
        int i = s.IndexOf('E');
        if (i < 0) return s;
        char sign = s[i + 1] == '-' ? '-' : '+';
        string x = s[(i + 1)..].TrimStart('+', '-').TrimStart('0').PadLeft(2, '0');
        return s[..i] + "e" + sign + x;
    }

    /// <summary>
    /// Writes the values separated by single spaces, with no trailing space.
    /// </summary>
    static void Arr(StringBuilder sb, IEnumerable<double> values)
    {
        bool first = true;
        foreach (double v in values) { if (!first) sb.Append(' '); sb.Append(G6(v)); first = false; }
    }

    /// <summary>
    /// Builds one geometry, effect, material and scene node per material. `gx[g]` must describe the
    /// material `mids[g]`.
    /// </summary>
    static string Dae(List<PyJson.Obj> gx, int[] mids, int[] tm, int[] tri,
        double[] pt, float[] n, float[] uv0)
    {
        var imgs = new StringBuilder(); var fx = new StringBuilder();
        var ms = new StringBuilder(); var gs = new StringBuilder(); var vs = new StringBuilder();
        for (int g = 0; g < gx.Count; g++)
        {
            int mid = mids[g];
            var rows = new List<int>(); int ntri = 0;
            // Collects this material's triangles. Each corner becomes its own vertex, so shared
            // vertices are repeated and the index list is simply 0..ncv-1.
            for (int t = 0; t < tm.Length; t++)
                if (tm[t] == mid) { rows.Add(tri[3 * t]); rows.Add(tri[3 * t + 1]); rows.Add(tri[3 * t + 2]); ntri++; }
            string name = (string)gx[g].First(kv => kv.Key == "name").Value;
            var layers = (List<object>)gx[g].First(kv => kv.Key == "layers").Value;
            // The image entry uses the material's first layer, the diffuse when a base colour was
            // baked. A material with no layers gets no image.
            if (layers.Count > 0)
            {
                var gref = (PyJson.Obj)layers[0];
                string fn = (string)gref.First(kv => kv.Key == "name").Value;
                imgs.Append($"<image id=\"img{g}\" name=\"{fn}\"><init_from>{fn}.png</init_from></image>");
            }
            // `ncv` is three times `ntri`, one entry per triangle corner.
            int ncv = rows.Count;
            vs.Append($"<geometry id=\"g{g}\" name=\"{name}\"><mesh>\n");
            vs.Append($"<source id=\"g{g}_p\"><float_array id=\"g{g}_pa\" count=\"{3 * ncv}\">");
            Arr(vs, rows.SelectMany(v => new[] { pt[3 * v], pt[3 * v + 1], pt[3 * v + 2] }));
            vs.Append($"</float_array><technique_common><accessor source=\"#g{g}_pa\" count=\"{ncv}\" stride=\"3\">"
                + "<param name=\"X\" type=\"float\"/><param name=\"Y\" type=\"float\"/><param name=\"Z\" type=\"float\"/></accessor></technique_common></source>\n");
            vs.Append($"<source id=\"g{g}_n\"><float_array id=\"g{g}_na\" count=\"{3 * ncv}\">");
            Arr(vs, rows.SelectMany(v => new double[] { n[3 * v], n[3 * v + 1], n[3 * v + 2] }));
            vs.Append($"</float_array><technique_common><accessor source=\"#g{g}_na\" count=\"{ncv}\" stride=\"3\">"
                + "<param name=\"X\" type=\"float\"/><param name=\"Y\" type=\"float\"/><param name=\"Z\" type=\"float\"/></accessor></technique_common></source>\n");
            vs.Append($"<source id=\"g{g}_t\"><float_array id=\"g{g}_ta\" count=\"{2 * ncv}\">");
            Arr(vs, rows.SelectMany(v => new double[] { uv0[2 * v], uv0[2 * v + 1] }));
            vs.Append($"</float_array><technique_common><accessor source=\"#g{g}_ta\" count=\"{ncv}\" stride=\"2\">"
                + "<param name=\"S\" type=\"float\"/><param name=\"T\" type=\"float\"/></accessor></technique_common></source>\n");
            vs.Append($"<vertices id=\"g{g}_v\"><input semantic=\"POSITION\" source=\"#g{g}_p\"/></vertices>\n");
            vs.Append($"<triangles material=\"{name}\" count=\"{ntri}\"><input semantic=\"VERTEX\" source=\"#g{g}_v\" offset=\"0\"/>"
                + $"<input semantic=\"NORMAL\" source=\"#g{g}_n\" offset=\"0\"/>"
                + $"<input semantic=\"TEXCOORD\" source=\"#g{g}_t\" offset=\"0\" set=\"0\"/><p>");
            // Position, normal and UV all read the same sequential index at offset 0.
            vs.Append(string.Join(" ", Enumerable.Range(0, ncv)));
            vs.Append("</p></triangles>\n</mesh></geometry>");
            // Every effect is a flat white Lambert; the baked textures are not bound to it.
            fx.Append($"<effect id=\"{name}-fx\"><profile_COMMON><technique sid=\"common\">"
                + "<lambert><diffuse><color>1 1 1 1</color></diffuse></lambert></technique></profile_COMMON></effect>");
            ms.Append($"<material id=\"{name}\" name=\"{name}\"><instance_effect url=\"#{name}-fx\"/></material>");
            gs.Append($"<node id=\"n{g}\" name=\"{name}\"><instance_geometry url=\"#g{g}\">"
                + $"<bind_material><technique_common><instance_material symbol=\"{name}\" target=\"#{name}\"/></technique_common></bind_material>"
                + "</instance_geometry></node>");
        }
        // Declares Y up. The positions are the scaled, floor-shifted metres, not the swapped axes
        // of the skinned model.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
            + "<COLLADA xmlns=\"http://www.collada.org/2005/11/COLLADASchema\" version=\"1.4.1\">\n"
            + "<asset><up_axis>Y_UP</up_axis></asset>\n"
            + $"<library_images>{imgs}</library_images><library_effects>{fx}</library_effects>"
            + $"<library_materials>{ms}</library_materials>\n"
            + $"<library_geometries>{vs}</library_geometries>\n"
            + $"<library_visual_scenes><visual_scene id=\"scene\">{gs}</visual_scene></library_visual_scenes>"
            + "<scene><instance_visual_scene url=\"#scene\"/></scene>\n</COLLADA>\n";
    }

    // The whole object on one line, lists inline.
    static string Compact(PyJson.Obj o)
        => "{" + string.Join(", ", o.Select(kv =>
            PyJson.Dump(kv.Key, 1, "\n") + ": " + (kv.Value is IList l && !(kv.Value is string)
                ? "[" + string.Join(", ", l.Cast<object>().Select(x => PyJson.Dump(x, 1, "\n"))) + "]"
                : PyJson.Dump(kv.Value, 1, "\n")))) + "}";
}
