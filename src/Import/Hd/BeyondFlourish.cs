/*
 * Turns one trophy's flourish clips and idle clip from a character asset into per-frame bone
 * matrices in the DS skeleton and writes them to "<stem>.flourish.bin". Write checks the asset's
 * SHA-1 against the recipe, maps each DS bone to one source bone, and measures how far the idle
 * stance's feet sit above the rest pose. It then bakes every frame of every clip through the same
 * output transform. Each frame is posed by AddPose, with idle frame 0 filling any joint a clip
 * leaves out.
 */
using MphRecomp.Anim;
using MphRecomp.Import.Beyond;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MphRecomp.Import.Hd;

/// <summary>
/// The flourish: the trophy's own clips and its idle clip, their bones taken off the character
/// file and mapped onto the DS bone names. Every frame is written as a fixed matrix per bone,
/// so no clip has to be sampled at runtime.
/// </summary>
public static class BeyondFlourish
{
    public static void Write(IReadOnlyList<BeyondArchive> paks, HdRecipe h, RetroTrophy.Result conv,
        string outDir, Action<float, string> progress)
    {
        // Without flourish clips nothing is read and no file is written.
        if (h.FlourishClips.Length == 0)
        {
            return;
        }

        var guid = Guid.Parse(h.FlourishChpr);
        var holder = BeyondPakModelSource.Holder(paks, guid, "flourish character file");
        var bytes = holder.ReadAsset(guid);
        // The digest is lowercase hex, so the recipe's FlourishChprSha1 must be lowercase too to
        // match.
        string sha = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
        if (sha != h.FlourishChprSha1)
        {
            throw new InvalidDataException($"{h.Name}: flourish character {h.FlourishChpr} has SHA-1 " +
                sha + ", the recipe was made from " + h.FlourishChprSha1);
        }

        var ch = ChprCharacter.Load(bytes);
        var sk = ch.Skeleton;
        string[] names = sk.Names;
        var parentName = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (int i = 0; i < names.Length; i++)
        {
            // Root bones (negative parent) map to null.
            parentName[names[i]] = sk.Parent[i] >= 0 ? names[sk.Parent[i]] : null;
        }

        string[] ds = BeyondTrophy.Ds;
        var src = new int[ds.Length];
        Array.Fill(src, -1);
        for (int i = 0; i < names.Length; i++)
        {
            string? d = BeyondTrophy.OwnDsName(names[i]);
            int k = d != null ? Array.IndexOf(ds, d) : -1;
            // Several source bones can map to the same DS name; the one with the fewest ancestors
            // keeps the slot.
            if (k >= 0 && (src[k] < 0 || Depth(i) < Depth(src[k])))
            {
                src[k] = i; // shallowest wins
            }
        }

        int pelvis = Array.IndexOf(ds, "Pelvis");
        int spine1 = Array.IndexOf(ds, "Spine_1");
        // The fallback applies when Pelvis has no source, or when its source is the skeleton root.
        if (pelvis >= 0 && spine1 >= 0 && src[spine1] >= 0 && (src[pelvis] < 0 || sk.Parent[src[pelvis]] < 0))
        {
            src[pelvis] = src[spine1]; // a missing or root pelvis follows Spine_1
        }

        for (int l = 0; l < ds.Length; l++)
        {
            progress.Invoke(0.97f, "flourish: " + ds[l] + " follows " + (src[l] >= 0 ? names[src[l]] : "(none)"));
        }

        var idle = LoadClip(h.FlourishIdle);

        // The lowest ankle of the standing stance over the lowest ankle of the rest pose is
        // taken off the whole flourish. Measured at the standing stance rather than at the
        // source rest.
        int[] feet = Enumerable.Range(0, names.Length)
            .Where(i => BeyondTrophy.DsName(names[i], parentName) is "L_ankle" or "R_ankle").ToArray();
        double sink = 0.0;
        if (feet.Length > 0)
        {
            var stand = PoseWorlds(idle, 0);
            // Index 7 of a row-major 4x4 is the Y translation, so this is the lowest ankle height
            // at idle frame 0 minus the lowest ankle height at rest.
            sink = feet.Min(i => stand[names[i]][7]) - feet.Min(RestHeight);
        }

        double scale = conv.Scale, feetOffset = conv.Feet;
        progress.Invoke(0.97f, $"flourish: the standing stance's feet {sink:0.###} over the bind's (taken off)");
        var output = new double[] { scale, 0, 0, 0, 0, scale, 0, -scale * (feetOffset + sink), 0, 0, scale, 0, 0, 0, 0, 1 };
        // Multiplying output by this cancels the scale, but only feetOffset comes back in Y. A
        // bone still at its rest pose therefore bakes to identity rotation with a Y translation of
        // -scale*sink. For example, scale 2 and sink 0.1 give -0.2.
        var outputInverse = new double[] { 1 / scale, 0, 0, 0, 0, 1 / scale, 0, feetOffset, 0, 0, 1 / scale, 0, 0, 0, 0, 1 };
        // Unmapped bones get null here, but that entry is never read because such bones take the
        // identity branch below.
        var fix = src.Select(RestInverse).ToArray();

        var doc = new TrophyFlourish
        {
            Bones = ds.ToArray(),
            Idle = h.FlourishIdle,
        };
        // The idle clip is always baked last, after every named clip.
        foreach (string clipName in h.FlourishClips.Append(h.FlourishIdle))
        {
            var an = LoadClip(clipName);
            var clip = new TrophyFlourish.Clip { Name = clipName, Fps = (float)an.FpsAssumed, Frames = an.Frames };
            // Frames are laid out frame-major: bone i of frame f sits at f*ds.Length+i.
            clip.D = new Matrix4[an.Frames * ds.Length];
            for (int f = 0; f < an.Frames; f++)
            {
                var worlds = PoseWorlds(an, f);
                for (int i = 0; i < ds.Length; i++)
                {
                    // output * world * inverse(rest) * inverse(output); bones without a source
                    // stay at identity.
                    var m = src[i] >= 0
                        ? ChprMath.MatMul(ChprMath.MatMul(output, ChprMath.MatMul(worlds[names[src[i]]], fix[i])), outputInverse)
                        : new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                    // The row-major 4x4 is stored transposed, translation in the last row.
                    clip.D[f * ds.Length + i] = new Matrix4(
                        (float)m[0], (float)m[4], (float)m[8], 0,
                        (float)m[1], (float)m[5], (float)m[9], 0,
                        (float)m[2], (float)m[6], (float)m[10], 0,
                        (float)m[3], (float)m[7], (float)m[11], 1);
                }
            }

            doc.Clips.Add(clip);
            progress.Invoke(0.98f, $"flourish: {clipName} {an.Frames} frames at {an.FpsAssumed:0.#} fps");
        }

        doc.Write(Path.Combine(outDir, h.Stem + ".flourish.bin"));

        int Depth(int j)
        {
            int n = 0;
            // Counts the bone itself plus each ancestor, so a root has depth 1. The cap of 1000
            // stops a parent cycle from looping forever.
            while (j >= 0 && n < 1000) { n++; j = sk.Parent[j]; }
            return n;
        }

        ChprAnimation LoadClip(string name)
        {
            // A missing name or a failed decode throws, which aborts the whole flourish.
            int i = ch.FindAnim(name);
            if (i < 0)
            {
                throw new InvalidDataException($"{h.Name}: the flourish character has no animation '{name}'");
            }

            var r = ch.Decode(i);
            if (!r.Ok || r.Animation == null)
            {
                throw new InvalidDataException($"{h.Name}: flourish '{name}': {r.Status} {r.Message}");
            }

            return r.Animation;
        }

        Dictionary<string, double[]> PoseWorlds(ChprAnimation an, int f)
        {
            var locals = new Dictionary<string, double[]>(StringComparer.Ordinal);
            // Clip joints go in first, so they win; idle frame 0 then supplies only the joints
            // this clip does not animate.
            AddPose(an, f, ref locals);
            AddPose(idle, 0, ref locals);
            return sk.Worlds(locals);
        }

        double RestHeight(int j)
        {
            return sk.RestWorld[j][7];
        }

        double[] RestInverse(int j)
        {
            return j >= 0 ? ChprMath.Invert(sk.RestWorld[j]) : null!;
        }
    }

    // Joints already posed are kept, so a later call only fills the channels left out before.
    private static void AddPose(ChprAnimation a, int fa, ref Dictionary<string, double[]> locals)
    {
        int joints = a.Joints.Length;
        for (int j = 0; j < joints; j++)
        {
            if (locals.ContainsKey(a.Joints[j]))
            {
                continue;
            }
            // Rotations take four values per joint per frame; translation and scale take three
            // each.
            int q = (fa * joints + j) * 4, tr = (fa * joints + j) * 3;
            locals[a.Joints[j]] = ChprMath.Trs(
                new double[] { a.RotXyzw[q + 3], a.RotXyzw[q], a.RotXyzw[q + 1], a.RotXyzw[q + 2] }, // wxyz
                new double[] { a.Trans[tr], a.Trans[tr + 1], a.Trans[tr + 2] },
                new double[] { a.Scale[tr], a.Scale[tr + 1], a.Scale[tr + 2] });
        }
    }
}
