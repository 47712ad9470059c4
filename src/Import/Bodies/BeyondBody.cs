/*
 * Builds a skinned, animated body from the game's archives and writes body.bin, body.gx.json, the
 * needed textures and body.cfg into one folder. Export checks the recipe's hashes and converts the
 * model's look into a temporary .look folder. It then keeps the triangles that lean on the chosen
 * joints, maps those joints onto the flourish character's skeleton, orders the needed bones
 * parent-first, and bakes the idle and every clip onto them. The local function FramesByJoint
 * reads Export's bone order and decoded idle, so it is only called once both are set. The .look
 * folder is deleted only after the textures have been copied out of it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MphRecomp.Import.Beyond;
using MphRecomp.Import.Guns;
using MphRecomp.Import.Hd;

namespace MphRecomp.Import.Bodies;

/// Makes a body of Prime 4 from the game's own files: its model's triangles skinned to the character's skeleton, posed by the
/// flourish clips, with its look's materials and textures. -part lockjaw builds the Lockjaw piece from the same model.
public static class BeyondBody
{
    /// How many bones the palette of one draw holds.
    public const int MaxPalette = 32;

    /// <summary>
    /// Returns the counts it wrote (bones, draws, clips, bytes, textures); every failed check
    /// throws InvalidDataException before any output but the .look folder is written. Progress runs
    /// from 0 to 1, and each message is also kept in result.Log.
    /// </summary>
    public static GunImporter.Result Export(IReadOnlyList<BeyondArchive> paks, HdRecipe h, string outDir,
        Action<float, string>? progress = null, CancellationToken ct = default, string part = "body")
    {
        // Log appends to the result and forwards to progress, so the returned log holds every step
        // even when no callback is given.
        var result = new GunImporter.Result();
        void Log(float f, string msg) { result.Log.Add(msg); progress?.Invoke(f, msg); }
        // Both the idle and at least one clip are needed, because the idle's first frame is the
        // rest pose and the fallback for joints a clip does not animate.
        if (h.FlourishClips.Length == 0 || h.FlourishIdle.Length == 0)
            throw new InvalidDataException(h.Name + ": a Prime 4 body needs the recipe's \"flourish\" (idle + clips)");
        Directory.CreateDirectory(outDir);

        // ---- the look: every material's json and texture ----
        Log(0.02f, "reading the model, materials and textures");
        // The model and its own character are read by the two Guids; the material and skin data
        // below all come from this source.
        var src = BeyondTrophy.Source.FromGame(paks, Guid.Parse(h.Smdl), Guid.Parse(h.Chpr));
        // Refuses a different revision of the files, since the recipe's joint names, material ids
        // and look were made against exact bytes.
        if (src.AssetsSha1 != h.AssetsSha1)
            throw new InvalidDataException(
                $"{h.Name}'s files are a different revision (SHA-1 {src.AssetsSha1}, the recipe was made from {h.AssetsSha1})");
        var look = Path.Combine(outDir, ".look");
        // A stale .look from an earlier run is cleared so that conversion and the later texture
        // copy see only this run's files.
        if (Directory.Exists(look)) Directory.Delete(look, recursive: true);
        var matOf = new Regex("MatID([0-9]+)", RegexOptions.CultureInvariant);
        // Material number taken from a mesh name such as "X_MatID12": 12. A name with no MatID
        // gives an empty group, and int.Parse throws.
        int Mati(BeyondTrophy.Mesh m) => int.Parse(matOf.Match(m.Name).Groups[1].Value, CultureInfo.InvariantCulture);
        // a model with twin LODs: the LOD0_1 pieces drawn with a material the other pieces also use are left out
        bool twinLods = src.Meshes.Any(m => m.Name.Contains("_LOD0_Mat", StringComparison.Ordinal))
            && src.Meshes.Any(m => m.Name.Contains("_LOD0_1_", StringComparison.Ordinal));
        // With twin LODs, look0 is the set of material ids used outside the LOD0_1 pieces; a
        // LOD0_1 mesh is later skipped only if its material is in this set.
        var look0 = twinLods
            ? src.Meshes.Where(m => !m.Name.Contains("_LOD0_1_", StringComparison.Ordinal)).Select(m => src.Mats[Mati(m)].Mati).ToHashSet()
            : new HashSet<string>();
        // Progress of the conversion is mapped into 0.05..0.40; with the lockjaw part every
        // material index is passed, and otherwise null.
        bool lockjaw = part == "lockjaw";
        // -part lockjaw converts every material of the model
        BeyondTrophy.Convert(src, h, BeyondTrophy.Look.From(h.Look), look,
            (f, m) => progress?.Invoke(0.05f + 0.35f * f, "look: " + m), ct, lockjaw ? Enumerable.Range(0, src.Mats.Count) : null);
        // the look's materials, by name
        var texNames = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        // Materials of the converted look, keyed by name; a node without a name is skipped, and a
        // repeated name keeps the last node.
        foreach (var n in JsonNode.Parse(File.ReadAllText(Path.Combine(look, h.Stem + ".gx.json")))!["materials"]!.AsArray())
        {
            var nm = n?["name"]?.GetValue<string>();
            if (nm != null) texNames[nm] = n!;
        }
        // Checked here so that a cancel during the long conversion stops before the character
        // files are read.
        ct.ThrowIfCancellationRequested();

        // ---- the animations decode against the flourish character; the bind poses come from the model's own character ----
        var flo = Guid.Parse(h.FlourishChpr);
        // The animations are decoded from the flourish character, which can differ from the
        // model's own character; its bytes are hashed before they are parsed.
        var floBytes = BeyondPakModelSource.Holder(paks, flo, "character file").ReadAsset(flo);
        var floSha = Convert.ToHexString(SHA1.HashData(floBytes)).ToLowerInvariant();
        // The recipe's hash must be lowercase hex, since the computed one is lowered before the
        // ordinal comparison.
        if (floSha != h.FlourishChprSha1)
            throw new InvalidDataException($"{h.Name}: character {h.FlourishChpr} has SHA-1 {floSha}, the recipe was made from {h.FlourishChprSha1}");
        var character = ChprCharacter.Load(floBytes);
        var sk = character.Skeleton;
        var sNames = sk.Names;
        var sParent = sk.Parent;
        var li = Guid.Parse(h.Chpr);
        // Only the model's own skeleton's bind and rest worlds are used from this character, to
        // find the bind pose of each body bone.
        var lskSk = ChprCharacter.Load(BeyondPakModelSource.Holder(paks, li, "character file").ReadAsset(li)).Skeleton;
        // The part name is checked only here, after both characters have been read.
        if (!lockjaw && part != "body") throw new InvalidDataException(h.Name + ": unknown body part '" + part + "'");
        var placed = new HashSet<int>();
        var order = new List<int>();
        // Place adds a joint after all its ancestors, recursing up the parent chain first, so
        // every parent precedes its children in order.
        void Place(int j) { if (placed.Contains(j)) return; if (sParent[j] >= 0) Place(sParent[j]); placed.Add(j); order.Add(j); }
        // the joints the body wears: the plain body keeps the joints that are not dropped, -part lockjaw the lockjaw_ ones
        var droppedJ = src.SkinNames.Select(n => BeyondTrophy.DsName(n, src.Parent) == null).ToArray();
        // Covered joints decide which triangles survive: names starting with lockjaw_ for that
        // part, and every joint DsName does not drop for the body.
        var covered = src.SkinNames.Select((n, k) => lockjaw ? n.StartsWith("lockjaw_", StringComparison.Ordinal) : !droppedJ[k]).ToArray();
        // each skin joint on the character's skeleton: itself, or its nearest ancestor there
        var pick = new int[src.SkinNames.Length];
        // Counts skin joints that land on an ancestor rather than on a joint of the same name.
        int crossed = 0;
        for (int k = 0; k < pick.Length; k++)
        {
            string? n = src.SkinNames[k];
            int j = -1;
            // Walks up the model's parent names until one is in the character's skeleton; the
            // 200-step cap ends a walk over a parent map that loops.
            for (int depth = 0; n != null && depth < 200; depth++)
            {
                if (sk.Index.TryGetValue(n, out j)) break;
                j = -1;
                n = src.Parent.TryGetValue(n!, out var p) ? p : null;
            }
            // Only a covered joint must land on the skeleton; an uncovered one may keep -1,
            // because its weight never reaches a kept vertex's skin.
            if (j < 0 && covered[k])
                throw new InvalidDataException(h.Name + ": skin joint '" + src.SkinNames[k] + "' is not in the character's skeleton");
            if (j >= 0 && sNames[j] != src.SkinNames[k]) crossed++;
            pick[k] = j;
        }
        if (crossed > 0) Log(0.42f, $"{crossed} skin joints not in the character's skeleton ride an ancestor");
        // a triangle is kept only when each of its vertices weighs more on covered joints than on the others
        var tris = new List<Tri>();
        int bodyDropped = 0;
        // the bind height, over the triangles whose vertices stand mostly on joints that are not dropped
        double yLo = double.MaxValue, yHi = double.MinValue;
        foreach (var m in src.Meshes)
        {
            // The twin-LOD duplicate: a LOD0_1 mesh whose material is also drawn by another piece.
            if (twinLods && m.Name.Contains("_LOD0_1_", StringComparison.Ordinal) && look0.Contains(src.Mats[Mati(m)].Mati)) continue;
            int side = Mati(m);
            int nv = m.P.Length / 3;
            // Per vertex, vKeep says it leans more on covered joints, vPut more on joints that are
            // not dropped; vSkin holds its weights on character joints.
            var vKeep = new bool[nv]; var vPut = new bool[nv];
            var vSkin = new List<(int J, double W)>[nv];
            for (int v = 0; v < nv; v++)
            {
                double wKept = 0, wLose = 0, wYes = 0, wPut = 0;
                var acc = new List<(int J, double W)>(4);
                for (int k = 0; k < 4; k++)
                {
                    float wt = m.Weights[4 * v + k];
                    if (wt <= 0f) continue;
                    int joint = m.Joints[4 * v + k];
                    (droppedJ[joint] ? ref wPut : ref wYes) += wt;
                    if (!covered[joint]) { wLose += wt; continue; }
                    wKept += wt;
                    int at = acc.FindIndex(x => x.J == pick[joint]);
                    // Joints that land on the same character joint are merged. For example, 0.6
                    // and 0.3 on two covered joints sharing one ancestor, plus 0.1 uncovered: kept
                    // (0.9 > 0.1), one entry of weight 0.9.
                    if (at >= 0) acc[at] = (pick[joint], acc[at].W + wt); else acc.Add((pick[joint], wt));
                }
                vKeep[v] = wKept > wLose;
                vPut[v] = wYes > wPut;
                // Weights are divided by the covered total, so the 0.9 above becomes 1.0; the 1e-9
                // floor avoids a zero divide on a vertex with no covered weight.
                vSkin[v] = acc.Select(x => (x.J, x.W / Math.Max(wKept, 1e-9))).ToList();
            }
            for (int t = 0; t + 2 < m.Indices.Length; t += 3)
            {
                int i0 = m.Indices[t], i1 = m.Indices[t + 1], i2 = m.Indices[t + 2];
                // The height range is taken before the keep test, so with the lockjaw part it
                // still spans the body's triangles.
                if (vPut[i0] && vPut[i1] && vPut[i2])
                    foreach (int v in new[] { i0, i1, i2 }) { yLo = Math.Min(yLo, m.P[3 * v + 1]); yHi = Math.Max(yHi, m.P[3 * v + 1]); }
                // A triangle is dropped if any one of its corners is not kept, so kept triangles
                // never straddle the cut.
                if (!vKeep[i0] || !vKeep[i1] || !vKeep[i2]) { bodyDropped++; continue; }
                Tri tri = new() { Material = side };
                int[] vs = { i0, i1, i2 };
                for (int c = 0; c < 3; c++)
                {
                    int v = vs[c];
                    for (int q = 0; q < 3; q++) { tri.Pos[3 * c + q] = m.P[3 * v + q]; tri.Nrm[3 * c + q] = m.N[3 * v + q]; }
                    tri.Uv[2 * c] = m.Uv0[2 * v]; tri.Uv[2 * c + 1] = m.Uv0[2 * v + 1];
                    tri.Skin[c] = vSkin[v];
                }
                tris.Add(tri);
            }
        }
        if (tris.Count == 0) throw new InvalidDataException(h.Name + ": no triangle is drawn");
        Log(0.45f, lockjaw
            ? $"Lockjaw triangles {tris.Count} ({bodyDropped} are the body's / VFX)"
            : $"triangles {tris.Count} ({bodyDropped} dropped with Lockjaw / VFX joints)");

        // ---- order the bones: every parent before its children ----
        var needed = new HashSet<int>();
        // Gathers every joint a kept corner uses plus all its ancestors; HashSet.Add returning
        // false stops the walk where an ancestor is already in.
        foreach (var t in tris) foreach (var sk2 in t.Skin) foreach (var (j, _) in sk2)
        {
            int x = j;
            while (x >= 0 && needed.Add(x)) x = sParent[x];
        }
        // Ascending indices plus Place give a fixed parent-first order; order[0] is always a root,
        // since Place adds a root before anything under it.
        foreach (int j in needed.OrderBy(x => x)) Place(j);
        var bix = new Dictionary<int, int>();           // character joint -> order index
        for (int i = 0; i < order.Count; i++) bix[order[i]] = i;
        int nb = order.Count;
        // ---- the bind poses: the model's own bind, or rest, world of each joint; a joint it does not have takes the
        // character's rest world
        var bindWorld = new double[nb][];
        double gap = 0; string where = "";
        for (int i = 0; i < nb; i++)
        {
            string nm = sNames[order[i]];
            double[]? at = null;
            // The model's own bind world is used when it has one, otherwise its rest world; a name
            // absent from the model's skeleton falls back to the character's rest world below.
            if (lskSk.Index.TryGetValue(nm, out int k)) at = lskSk.BindWorld.TryGetValue(k, out var bound) ? bound : lskSk.RestWorld[k];
            bindWorld[i] = at ?? sk.RestWorld[order[i]];
            var same = sk.RestWorld[order[i]];
            // Matrices are 16 doubles, row-major with the translation at 3, 7 and 11; this
            // measures how far each bind sits from the character's rest, and the largest gap is
            // logged.
            double d = Math.Sqrt(Sq(bindWorld[i][3] - same[3]) + Sq(bindWorld[i][7] - same[7]) + Sq(bindWorld[i][11] - same[11]));
            if (d > gap) { gap = d; where = nm; }
        }
        Log(0.5f, $"bones {nb}; the model's binds vs the character's rest: at most {gap:0.####} apart ({where})");

        // ---- the poses: the flourish's own idle, and every clip on the same joints ----
        var idle = FlourishClip(h.FlourishIdle);
        var idleAt = JointMap(idle);
        // a joint a clip does not animate takes the idle's first frame, and one under neither the character's rest
        var loaded = new List<(string Name, float[] Data, int Frames, double Fps)>();
        // The idle is always loaded first, so loaded[0] and its first frame serve as the rest pose
        // below; the idle is decoded once and reused.
        foreach (var clip in h.FlourishClips.Prepend(h.FlourishIdle))
        {
            ct.ThrowIfCancellationRequested();
            var an = clip == h.FlourishIdle ? idle : FlourishClip(clip);
            float[] byJoint = FramesByJoint(an);
            loaded.Add((clip, byJoint, an.Frames, an.FpsAssumed));
            // how far a clip's scale is off 1
            double sw = 0;
            // Steps over every joint of every frame, ten floats at a time, to find the largest
            // scale component away from 1.
            for (int j = 0; j < byJoint.Length; j += 10)
                sw = Math.Max(sw, Math.Max(Math.Abs(byJoint[j + 7] - 1f), Math.Max(Math.Abs(byJoint[j + 8] - 1f), Math.Abs(byJoint[j + 9] - 1f))));
            Log(0.55f, $"  {clip}: {an.Frames} frames at {an.FpsAssumed:0.#} fps; scale off 1 by at most {sw:0.###}");
        }
        // The first nb*10 floats of the idle's data are its first frame, one block per bone in
        // order.
        var p0 = loaded[0].Data;
        var rest = new double[nb][];
        var ap = new double[nb][];
        for (int i = 0; i < nb; i++)
        {
            int q = 10 * i;
            // Quaternion passed as w, x, y, z, taken from the x, y, z, w layout of the frame data.
            rest[i] = ChprMath.Trs(new double[] { p0[q + 3], p0[q], p0[q + 1], p0[q + 2] },
                new double[] { p0[q + 4], p0[q + 5], p0[q + 6] }, new double[] { p0[q + 7], p0[q + 8], p0[q + 9] });
            int par = sParent[order[i]];
            // The world of each bone is its parent's world times its local pose; the parent's
            // world already exists because parents come earlier in order.
            ap[i] = par < 0 ? rest[i] : ChprMath.MatMul(ap[bix[par]], rest[i]);
        }
        var inv = new double[nb][];
        var skinmat = new double[nb][];
        for (int i = 0; i < nb; i++)
        {
            // the inverse bind, and the skin matrix from the bind world to the idle's first frame
            inv[i] = ChprMath.Invert(bindWorld[i]);
            // The skin matrix carries a vertex from the bind pose into the idle's first frame.
            skinmat[i] = ChprMath.MatMul(ap[i], inv[i]);
        }
        // the idle's lowest point: every vertex skinned to the idle's first frame
        double feet = double.MaxValue;
        foreach (var t in tris)
            for (int c = 0; c < 3; c++)
            {
                double vx = t.Pos[3 * c], vy = t.Pos[3 * c + 1], vz = t.Pos[3 * c + 2];
                double ft = 0;
                foreach (var (j, wt) in t.Skin[c])
                {
                    var sm = skinmat[bix[j]];
                    // Row 1 of the skin matrix gives the posed height; every merged weight is used
                    // here, not only the four largest kept for drawing.
                    ft += wt * (sm[4] * vx + sm[5] * vy + sm[6] * vz + sm[7]);
                }
                feet = Math.Min(feet, ft);
            }
        Log(0.6f, $"bind height {yHi - yLo:0.###} (feet {yLo:0.###}); the idle's lowest point {feet:0.###}");

        // ---- body.bin ----
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        // body.bin starts with an 8-byte magic and the bone count, then each bone's parent as an
        // order index (-1 for the root), inverse bind and name.
        w.Write(Encoding.ASCII.GetBytes("MPHGUN2\0"));
        w.Write((uint)nb);
        for (int i = 0; i < nb; i++)
        {
            int par = sParent[order[i]];
            w.Write(par >= 0 ? bix[par] : -1);
            // With c outer and q inner, the row-major inverse bind is written column by column.
            for (int c = 0; c < 4; c++) for (int q = 0; q < 4; q++) w.Write((float)inv[i][4 * q + c]);
            Str(w, sNames[order[i]]);
        }
        // the draws: split by material and, within one, by size of palette -- a palette has MaxPalette entries
        var draws = new List<(int Material, List<int> Pal, List<float> Tri)>();
        // Draws follow ascending material number; one material may yield several draws when its
        // bones overflow the palette.
        foreach (int mat in tris.Select(t => t.Material).Distinct().OrderBy(x => x))
        {
            var pal = new List<int>();
            var palSet = new HashSet<int>();
            var td = new List<float>();
            foreach (var t in tris.Where(x => x.Material == mat))
            {
                // Each corner keeps at most its four heaviest weights; a triangle therefore needs
                // at most 12 bones, which always fits in one empty palette.
                var chosen = t.Skin.Select(s => s.OrderByDescending(x => x.W).Take(4).ToList()).ToArray();
                var need = new HashSet<int>(chosen.SelectMany(s => s.Select(j => bix[j.J])));
                // If the triangle's new bones would push the palette past MaxPalette, the current
                // draw is closed and a fresh one starts; the first triangle of a material never
                // closes an empty draw.
                if (palSet.Count + need.Count(x => !palSet.Contains(x)) > MaxPalette)
                {
                    draws.Add((mat, pal, td));
                    pal = new List<int>(); palSet = new HashSet<int>(); td = new List<float>();
                }
                foreach (int x in need.Where(x => !palSet.Contains(x)).OrderBy(x => x)) { pal.Add(x); palSet.Add(x); }
                for (int c = 0; c < 3; c++)
                {
                    var s = chosen[c];
                    // The four kept weights are scaled to sum to 1. For example, 0.5, 0.2, 0.15,
                    // 0.1 (with 0.05 left out) sum to 0.95, and 0.5 becomes about 0.526.
                    double sum = Math.Max(s.Sum(x => x.W), 1e-12);
                    double nx = t.Nrm[3 * c], ny = t.Nrm[3 * c + 1], nz = t.Nrm[3 * c + 2];
                    // The 1e-12 keeps a zero normal from dividing by zero.
                    double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz) + 1e-12;
                    td.Add((float)t.Pos[3 * c]); td.Add((float)t.Pos[3 * c + 1]); td.Add((float)t.Pos[3 * c + 2]);
                    td.Add((float)(nx / nl)); td.Add((float)(ny / nl)); td.Add((float)(nz / nl));
                    td.Add((float)t.Uv[2 * c]); td.Add((float)t.Uv[2 * c + 1]);
                    // Each corner is 19 floats: position 3, unit normal 3, uv 2, these three
                    // constants, four palette slots and four weights; unused slots get index 0 and
                    // weight 0.
                    td.Add(1f); td.Add(1f); td.Add(255.999f);
                    for (int k = 0; k < 4; k++) td.Add(k < s.Count ? pal.IndexOf(bix[s[k].J]) : 0);
                    for (int k = 0; k < 4; k++) td.Add(k < s.Count ? (float)(s[k].W / sum) : 0f);
                }
            }
            draws.Add((mat, pal, td));
        }
        w.Write((uint)draws.Count);
        foreach (var d in draws)
        {
            w.Write((uint)d.Pal.Count);
            foreach (int x in d.Pal) w.Write(x);
            // The count written here is the number of 19-float corners, three per triangle.
            w.Write((uint)(d.Tri.Count / 19));
            foreach (float q in d.Tri) w.Write(q);
        }
        w.Write((uint)loaded.Count);
        foreach (var (name, data, frames, fps) in loaded)
        {
            double dt = 1.0 / fps;
            Str(w, name);
            // The length is (frames - 1) times the step, so 61 frames at 30 fps give 2 s; a single
            // frame gives 0.
            w.Write((float)(frames > 1 ? (frames - 1) * dt : 0));
            w.Write((float)dt);
            w.Write((uint)frames);
            // The clip's frames follow as written by FramesByJoint: frames x bones x 10 floats.
            foreach (float q in data) w.Write(q);
        }
        w.Flush();
        File.WriteAllBytes(Path.Combine(outDir, "body.bin"), stream.ToArray());
        result.Bones = nb; result.Materials = draws.Count; result.Animations = loaded.Count; result.Bytes = (int)stream.Length;
        Log(0.8f, $"body.bin: {nb} bones, {draws.Count} draws, {tris.Count} triangles, {loaded.Count} clips, {stream.Length / 1048576.0:F1} MB");

        // ---- the materials: the look's own json for every draw's material, and the textures its layers name ----
        var mats = new JsonArray();
        var texSet = new SortedSet<string>(StringComparer.Ordinal);
        // One material entry is written per draw, so a material split across draws appears once
        // for each of them, matching the draw order in body.bin.
        foreach (var (name, pal, _) in draws)
        {
            string nm = $"{h.Stem}_mat{name}";
            // The look must hold the stem's material for every drawn material number, or the
            // export stops.
            if (!texNames.TryGetValue(nm, out var node)) throw new InvalidDataException(h.Name + ": the look has no material " + nm);
            mats.Add(node.DeepClone());
            foreach (var layer in node["layers"]?.AsArray() ?? new JsonArray())
            {
                var tex = layer?["name"]?.GetValue<string>();
                if (tex != null) texSet.Add(tex);
            }
        }
        var outJson = new JsonObject
        {
            ["source"] = h.Char + " (Metroid Prime 4: Beyond, own skeleton -- the owner's own dump)",
            ["materials"] = mats
        };
        File.WriteAllText(Path.Combine(outDir, "body.gx.json"), outJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // Texture names are deduplicated and sorted; a name with no PNG in .look is only logged.
        foreach (var n in texSet)
        {
            if (File.Exists(Path.Combine(look, n + ".png")))
            {
                File.Copy(Path.Combine(look, n + ".png"), Path.Combine(outDir, n + ".png"), true);
                result.Textures++;
            }
            else Log(0.9f, "  missing texture " + n);
        }
        // Deleted only now, after every texture has been copied out.
        Directory.Delete(look, recursive: true);
        var cfg = new StringBuilder();
        cfg.Append("height ").Append((yHi - yLo).ToString("F4", CultureInfo.InvariantCulture)).Append('\n');
        cfg.Append("feet ").Append(feet.ToString("F4", CultureInfo.InvariantCulture)).Append('\n');
        // order[0] is a root bone, as Place guarantees.
        cfg.Append("root ").Append(sNames[order[0]]).Append('\n');
        cfg.Append("game mp4\n");
        File.WriteAllText(Path.Combine(outDir, "body.cfg"), cfg.ToString());
        Log(1.0f, $"body.gx.json: {mats.Count} draws, {result.Textures} textures");
        return result;

        ChprAnimation FlourishClip(string clipName)
        {
            // A negative index means the flourish character has no clip of that name.
            int animIndex = character.FindAnim(clipName);
            if (animIndex < 0) throw new InvalidDataException(h.Name + ": the character has no animation '" + clipName + "'");
            var decoded = character.Decode(animIndex);
            if (!decoded.Ok || decoded.Animation == null)
                throw new InvalidDataException($"{h.Name}: animation '{clipName}': {decoded.Status} {decoded.Message}");
            return decoded.Animation;
        }

        // every frame of a clip on the body's joints, ten floats a joint: rotation xyzw, translation, scale
        float[] FramesByJoint(ChprAnimation clipAnim)
        {
            var clipAt = JointMap(clipAnim);
            int clipFrames = clipAnim.Frames, clipJoints = clipAnim.Joints.Length;
            // Layout is frame-major: bone b of frame fr starts at (fr * nb + b) * 10.
            var frameData = new float[clipFrames * nb * 10];
            for (int b = 0; b < nb; b++)
            {
                string boneName = sNames[order[b]];
                for (int fr = 0; fr < clipFrames; fr++)
                {
                    // For example, with nb = 50 the offset of bone 3 in frame 2 is (2 * 50 + 3) *
                    // 10 = 1030.
                    int o = (fr * nb + b) * 10;
                    if (clipAt.TryGetValue(boneName, out int cj))
                    {
                        Array.Copy(clipAnim.RotXyzw, (fr * clipJoints + cj) * 4, frameData, o, 4);
                        Array.Copy(clipAnim.Trans, (fr * clipJoints + cj) * 3, frameData, o + 4, 3);
                        Array.Copy(clipAnim.Scale, (fr * clipJoints + cj) * 3, frameData, o + 7, 3);
                    }
                    else if (idleAt.TryGetValue(boneName, out cj))
                    {
                        // Offsets cj*4 and cj*3 with no frame term read the idle's first frame,
                        // for a joint this clip does not animate.
                        Array.Copy(idle.RotXyzw, cj * 4, frameData, o, 4);
                        Array.Copy(idle.Trans, cj * 3, frameData, o + 4, 3);
                        Array.Copy(idle.Scale, cj * 3, frameData, o + 7, 3);
                    }
                    else
                    {
                        var (rot, pos) = sk.RestLocal(boneName);
                        // The rest local rotation comes as w, x, y, z and is stored as x, y, z, w,
                        // with scale 1.
                        frameData[o] = (float)rot[1]; frameData[o + 1] = (float)rot[2]; frameData[o + 2] = (float)rot[3]; frameData[o + 3] = (float)rot[0];
                        frameData[o + 4] = (float)pos[0]; frameData[o + 5] = (float)pos[1]; frameData[o + 6] = (float)pos[2];
                        frameData[o + 7] = 1f; frameData[o + 8] = 1f; frameData[o + 9] = 1f;
                    }
                }
            }
            return frameData;
        }
    }

    /// A clip's joints by name; a name spelled twice keeps its first index.
    static Dictionary<string, int> JointMap(ChprAnimation an)
    {
        var at = new Dictionary<string, int>(StringComparer.Ordinal);
        // TryAdd keeps the first index of a name that appears twice.
        for (int j = 0; j < an.Joints.Length; j++) at.TryAdd(an.Joints[j], j);
        return at;
    }

    static double Sq(double x) => x * x;

    // a name as a length byte and at most 255 Latin-1 bytes
    static void Str(BinaryWriter w, string s)
    {
        // Names longer than 255 bytes are cut at 255, so the length fits in one byte.
        var bytes = Encoding.Latin1.GetBytes(s);
        int len = Math.Min(bytes.Length, 255);
        w.Write((byte)len);
        w.Write(bytes, 0, len);
    }

    /// <summary>
    /// One kept triangle in the model's bind space: per corner position, normal and uv, flattened,
    /// and Skin holds each corner's weights by character joint index, summing to 1.
    /// </summary>
    sealed class Tri
    {
        /// <summary>
        /// The mesh's MatID number, which both groups the draws and names the look's material.
        /// </summary>
        public int Material;
        public double[] Pos = new double[9];
        public double[] Nrm = new double[9];
        public double[] Uv = new double[6];
        public List<(int J, double W)>[] Skin = new List<(int, double)>[3];
    }
}
