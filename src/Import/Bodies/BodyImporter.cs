/*
 * Turns a game character into a gun-writer export of the body: one skinned mesh, its own skeleton,
 * and one clip per single-primitive animation. Export handles Prime 1 and 2 ANCS characters, and
 * Export3 handles a Prime 3 CHAR plus clips borrowed from other CHARs. Both fill a GunSource whose
 * clips are lambdas, so ANIM data is only read when the writer invokes them. Both then hand off to
 * Write, which measures the model's vertical extent, finds the skeleton's top bones and the bone
 * named RootBone, and installs a per-clip key filter. That filter pins the body in place and
 * records drift speeds for the config text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MphRecomp.Import.Guns;
using MphRecomp.Import.Hd;
using MphRecomp.Import.Retro;
using MphRecomp.Import.Retro3;

namespace MphRecomp.Import.Bodies;

/// <summary>
/// A full body: the owner's Prime 1 or 2 <c>ancs</c> character, or a Prime 3 CHAR,
/// exported with its own skeleton and clips through the gun writer.
/// </summary>
public static class BodyImporter
{
    /// <summary>
    /// Bone name that Write treats as the pelvis, that the root and speed lines refer to, and that
    /// borrowed clips are retargeted around.
    /// </summary>
    public const string RootBone = "Skeleton_Root";

    public static GunImporter.Result Export(Func<uint, byte[]> res, HdRecipe h, string outDir,
        Action<float, string>? progress = null, CancellationToken ct = default)
    {
        // Only "mp2" selects the Echoes byte order when clips are loaded; every other game value
        // goes down the Prime path.
        bool echoes = h.Game == "mp2";
        var (mesh, cskr, cinf) = Retro.Ancs.FindCharacter(res(h.Ancs), h.Char);
        var cmdl = Cmdl.Load(res, mesh, cskr, configSkin: h.MatSet);
        var skel = Cinf.Load(res(cinf));
        var skin = cmdl.Skin ?? throw new InvalidDataException($"{h.Char}: the model has no skin");
        var gm = GunMesh.From(cmdl);
        // Zero-weight bone influences are dropped, so the writer never sees empty weights.
        gm.SkinOf = c => skin[c.P].Where(bw => bw.Weight > 0);
        var src = new GunSource
        {
            Skeleton = GunSkeleton.From(skel),
            Texture = id => res((uint)id),
            Source = $"{h.Char} body (Retro, the owner's " + (echoes ? "Echoes" : "Prime") + " disc), its own skeleton and clips",
        };
        src.Meshes.Add(gm);

        // Clips: every clip in the set with a single primitive
        var set = Retro.Ancs.Parse(res(h.Ancs)).Set ?? throw new InvalidDataException($"{h.Ancs:x8}: no animation set found");
        var order = new List<string>();
        var ids = new Dictionary<string, uint>(StringComparer.Ordinal);
        foreach (var (name, meta) in set.Anims)
        {
            var prims = Retro.Ancs.Prims(meta);
            if (prims.Count != 1) continue;
            // A repeated name keeps its first position in order, but ids takes the last one's
            // animation id.
            if (!ids.ContainsKey(name)) order.Add(name);
            ids[name] = prims[0].AnimId;
        }
        foreach (var name in order)
        {
            uint aid = ids[name];
            // aid is declared inside the loop, so each lambda captures its own id and not the
            // final one.
            src.Animations.Add((name, () => Retro.Anim.Load(res(aid), echoesEndian: echoes)));
        }
        progress?.Invoke(0.05f, $"{h.Char}: model {mesh:x8} ({cmdl.TriangleCount} tris, {cmdl.Materials.Length} materials), {skel.Bones.Count} bones, {order.Count} clips");
        return Write(src, skel, h, outDir, progress, ct);
    }

    /// <summary>
    /// Prime 3's own body: the CHAR's CMDL/CSKR/CINF and its single ANIM prims, plus
    /// the clips borrowed from other CHARs, retargeted onto this skeleton.
    /// </summary>
    public static GunImporter.Result Export3(Pak3Set res, HdRecipe h, string outDir,
        Action<float, string>? progress = null, CancellationToken ct = default)
    {
        if (h.Chars.Length == 0) throw new InvalidDataException($"{h.Name}: a Prime 3 body names its CHAR (\"chars\")");
        // Only the first listed CHAR is used; any further entries are ignored here.
        ulong cid = h.Chars[0];
        var (name, parts) = Char3.CharIds(res.Get(cid), res.TypeOf);
        // Picks the first part of the given type the CHAR names and throws if it names none; it is
        // also called again for the progress message.
        ulong one(string type)
        {
            var id = parts.Where(x => x.Type == type).Select(x => new ulong?(x.Id)).FirstOrDefault();
            return id ?? throw new InvalidDataException($"CHAR {cid:x16} names no {type}");
        }
        var cmdl = Cmdl3.Load(res.Get(one("CMDL")), configSkin: h.MatSet);
        var skin = Skin3.Load(res.Get(one("CSKR")), cmdl.PositionCount, cmdl.SkinOrder, cmdl.TrianglePositions());
        var skel = Cinf.Load(res.Get(one("CINF")));
        var order = new List<string>();
        var ids = new Dictionary<string, ulong>(StringComparer.Ordinal);
        foreach (var (nm, meta) in Char3.Animations(res.Get(cid), id => res.TypeOf(id) == "ANIM"))
        {
            var prims = Char3.Prims(meta);
            // h.Skip applies only to this CHAR's own clips and not to borrowed names.
            if (prims.Count != 1 || h.Skip.Contains(nm)) continue;
            if (!ids.ContainsKey(nm)) order.Add(nm);
            ids[nm] = prims[0].AnimId;
        }
        var gm = new GunMesh
        {
            Positions = cmdl.Positions, Normals = cmdl.Normals, Uv0 = cmdl.Uv0,
            Triangles = cmdl.Triangles, TriangleMaterial = cmdl.TriangleMaterial,
            Materials = cmdl.Materials.Select(x => GunMaterial.From(Material3Gx.ToGx(x))).ToList(),
            SkinOf = c => skin[c.P].Where(bw => bw.Weight > 0),
        };
        var src = new GunSource
        {
            Skeleton = GunSkeleton.From(skel),
            Texture = res.Get,
            Source = $"{name} body (Retro, the owner's Corruption disc), its own skeleton and clips",
        };
        src.Meshes.Add(gm);
        foreach (var name2 in order)
        {
            ulong aid = ids[name2];
            src.Animations.Add((name2, () => Anim3.Load(res.Get(aid))));
        }
        // borrowed clips: the other CHAR's single ANIM prims, retargeted from its
        // skeleton onto this body's
        foreach (var b in h.Borrows)
        {
            var (bname, bparts) = Char3.CharIds(res.Get(b.Char), res.TypeOf);
            ulong bskel;
            {
                var id = bparts.Where(x => x.Type == "CINF").Select(x => new ulong?(x.Id)).FirstOrDefault();
                bskel = id ?? throw new InvalidDataException($"CHAR {b.Char:x16} names no CINF");
            }
            var bcinf = Cinf.Load(res.Get(bskel));
            var bprims = new Dictionary<string, ulong>(StringComparer.Ordinal);
            foreach (var (bn, meta) in Char3.Animations(res.Get(b.Char), id => res.TypeOf(id) == "ANIM"))
            {
                var prims = Char3.Prims(meta);
                // TryAdd keeps the first id for a repeated name, unlike the own-clip loop, which
                // keeps the last.
                if (prims.Count == 1) bprims.TryAdd(bn, prims[0].AnimId);
            }
            foreach (var nm in b.Names)
            {
                // A requested name must exist as a single-primitive clip on the lender, but one
                // the body already has is skipped silently, so own clips take precedence over
                // borrowed ones.
                if (!bprims.TryGetValue(nm, out ulong aid)) throw new InvalidDataException($"{h.Name}: {bname} has no single clip '{nm}'");
                if (ids.ContainsKey(nm)) continue;
                ids[nm] = aid;
                order.Add(nm);
                src.Animations.Add((nm, () => BodyClipRetarget.Retarget(bcinf, skel, Anim3.Load(res.Get(aid)), RootBone)));
            }
        }
        // A synthesized bind-pose clip is added only when something was borrowed and no clip is
        // already called "bind".
        if (h.Borrows.Length != 0 && !ids.ContainsKey("bind"))
        {
            order.Add("bind");
            src.Animations.Add(("bind", () => BodyClipRetarget.Bind(skel)));
        }
        progress?.Invoke(0.05f, $"{name}: model {one("CMDL"):x16} ({cmdl.TriangleCount} tris, {cmdl.Materials.Length} materials), {skel.Bones.Count} bones, {order.Count} clips");
        return Write(src, skel, h, outDir, progress, ct);
    }

    private static GunImporter.Result Write(GunSource src, Cinf skel, HdRecipe h, string outDir,
        Action<float, string>? progress, CancellationToken ct)
    {
        var result = new GunImporter.Result();

        // Steps through the third component of each position triple, which this code treats as
        // height; lo and hi become the feet level and the top.
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var gm in src.Meshes)
            for (int i = 2; i < gm.Positions.Length; i += 3)
            {
                lo = Math.Min(lo, gm.Positions[i]); hi = Math.Max(hi, gm.Positions[i]);
            }
        // Also fires for an empty mesh, since lo stays at MaxValue and hi at MinValue.
        if (hi <= lo) throw new InvalidDataException($"{h.Name}: the model has no height");
        // Null when no bone is named RootBone; the root line and root pinning are then left out.
        var pelvis = skel.Bones.Where(b => b.Value.Name == RootBone).Select(b => new uint?(b.Key)).FirstOrDefault();
        // Top bones are those that are their own parent or whose parent id is missing from the
        // skeleton.
        var tops = skel.Bones.Where(b => b.Value.Parent == b.Key || !skel.Bones.ContainsKey(b.Value.Parent))
                             .Select(b => b.Key).ToList();
        // Filled by KeyFilter and read by Cfg, so a clip gets a speed line only if its filter ran
        // before Cfg builds the text.
        var speeds = new List<(string, double)>();
        var opts = new GunWriter.Options
        {
            BaseName = "body",
            SplitPalettes = true,
            Cfg = _ =>
            {
                var sb = new StringBuilder();
                sb.Append("height ").Append((hi - lo).ToString("F4", CultureInfo.InvariantCulture)).Append('\n');
                sb.Append("feet ").Append(lo.ToString("F4", CultureInfo.InvariantCulture)).Append('\n');
                if (pelvis != null) sb.Append("root ").Append(RootBone).Append('\n');
                sb.Append("game ").Append(h.Game).Append('\n');
                foreach (var (name, speed) in speeds)
                    sb.Append("speed ").Append(name).Append(' ').Append(speed.ToString("F4", CultureInfo.InvariantCulture)).Append('\n');
                return sb.ToString();
            },
            KeyFilter = (a, name) =>
            {
                // clips whose tops and root drift over the clip get a speed line
                double sink = RootSpeed(tops, pelvis, a);
                // Drift of 0.01 units per second or less counts as standing still.
                if (sink > 0.01) speeds.Add((name, sink));
                return RootPin(skel, tops, pelvis, a);
            },
        };
        GunWriter.Write(src, outDir, result, opts, progress, ct);
        return result;
    }

    /// <summary>
    /// How far the tops and the root bone move, summed, from the first key to the
    /// last, in bone units per second.
    /// </summary>
    private static double RootSpeed(List<uint> tops, uint? pelvis, Retro.Anim a)
    {
        // Fewer than two keys or a non-positive duration gives no measurable span, so the speed is
        // 0.
        if (a.Keys < 2 || a.Duration <= 0) return 0;
        static (double X, double Z) Sum(double t, Retro.Anim a, List<uint> tops, uint? pelvis)
        {
            a.Sample(t, out _, out var trans);
            double x = 0, z = 0;
            // The pelvis is added to the tops unless it is absent or already one of them, so no
            // bone is counted twice.
            foreach (var b in pelvis == null || tops.Contains(pelvis.Value) ? tops : tops.Concat(new[] { pelvis.Value }))
                if (trans.TryGetValue(b, out var p))
                {
                    x += p[0];
                    z += p[1];
                }
            return (x, z);
        }
        var (x0, z0) = Sum(0, a, tops, pelvis);
        var (x1, z1) = Sum((a.Keys - 1) * a.Tick, a, tops, pelvis);
        // Horizontal distance divided by the span from first to last key; with 31 keys at a tick
        // of 1/30 the span is 1 s, so a sum moving by (3, 4) gives 5.
        return Math.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0)) / ((a.Keys - 1) * a.Tick);
    }

    /// <summary>
    /// Pins the tops to their bind pose and leaves the root bone only its sway around
    /// the straight line from the first key to the last, recentred, so the clip plays
    /// in place.
    /// </summary>
    private static Action<Dictionary<uint, double[]>, Dictionary<uint, double[]>>? RootPin(
        Cinf skel, List<uint> tops, uint? pelvis, Retro.Anim a)
    {
        double[]? pelvisBind = null;
        // At least one entry, so a clip with no keys still has a zero sway to index.
        var sway = new (double X, double Z)[Math.Max(a.Keys, 1)];
        if (pelvis is uint pv)
        {
            var bone = skel.Bones[pv];
            double px = 0, py = 0, pz = 0;
            if (bone.Parent != pv && skel.Bones.TryGetValue(bone.Parent, out var parent))
            {
                px = parent.X;
                py = parent.Y;
                pz = parent.Z;
            }
            // The pelvis bind is stored relative to its parent's bind position, or as absolute
            // when it has no separate parent.
            pelvisBind = new[] { bone.X - px, bone.Y - py, bone.Z - pz };
            var raw = new (double X, double Z)[sway.Length];
            for (int k = 0; k < a.Keys; k++)
            {
                a.Sample(k * a.Tick, out _, out var trans);
                // When the pelvis has no translation at this key, p is null and both components
                // fall back to the bind offset.
                double x = trans.TryGetValue(pv, out var p) ? p[0] : pelvisBind[0];
                double z = p != null ? p[1] : pelvisBind[1];
                foreach (var t in tops)
                    if (t != pv && trans.TryGetValue(t, out var tp))
                    {
                        x += tp[0];
                        z += tp[1];
                    }
                raw[k] = (x, z);
            }
            // Clamped to 1, so a single-key clip does not divide by zero.
            int last = Math.Max(a.Keys - 1, 1);
            double mx = 0, mz = 0;
            for (int k = 0; k < a.Keys; k++)
            {
                double t = (double)k / last;
                // Sway is each key's offset from the straight line between the first and last raw
                // values; raw X of 0, 1.5, 2 over three keys gives 0, 0.5, 0, and subtracting the
                // mean of 1/6 gives -1/6, 1/3, -1/6.
                sway[k] = (raw[k].X - (raw[0].X + (raw[^1].X - raw[0].X) * t),
                           raw[k].Z - (raw[0].Z + (raw[^1].Z - raw[0].Z) * t));
                mx += sway[k].X / a.Keys;
                mz += sway[k].Z / a.Keys;
            }
            // recentre the sway
            for (int k = 0; k < a.Keys; k++)
                sway[k] = (sway[k].X - mx, sway[k].Z - mz);
        }
        // The closure counts its own calls and uses that count as the key index, so it expects one
        // call per key, in order; calls past the last key reuse the last sway entry.
        int key = 0;
        return (rot, trans) =>
        {
            foreach (var b in tops)
            {
                var bone = skel.Bones[b];
                // Tops get identity rotation and their absolute bind position, which removes any
                // whole-body travel they carried.
                rot[b] = new[] { 0.0, 0.0, 0.0, 1.0 };
                trans[b] = new[] { bone.X, bone.Y, bone.Z };
            }
            if (pelvis is uint root && pelvisBind != null)
            {
                var (wx, wz) = sway[Math.Min(key, sway.Length - 1)];
                // Only the horizontal components are replaced; the root keeps the clip's height
                // for this key, or its bind height when none was sampled.
                double height = trans.TryGetValue(root, out var current) ? current[2] : pelvisBind[2];
                trans[root] = new[] { pelvisBind[0] + wx, pelvisBind[1] + wz, height };
            }
            key++;
        };
    }
}
