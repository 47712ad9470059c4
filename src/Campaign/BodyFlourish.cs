/*
 * Builds and picks flourish clips for bodies from fixed sets of candidates. Prepare is run per
 * body first: for each candidate that needs a clip of its own, Make samples the parts key by key,
 * and the result is stored in the body's animation table under a name from MadeName. Start and
 * Clip then map the set's current candidate to a clip name, or to null when there is nothing to
 * play. Each Set carries a mutable Index shared by every caller, which Start advances when InTurn
 * is set.
 */
namespace MphRecomp.Campaign;

using System;
using System.Collections.Generic;
using System.Globalization;
using MphRead;
using OpenTK.Mathematics;

/// <summary>
/// Flourish candidates for gallery bodies, played in place of their
/// ready loop. A candidate with several parts, with a window of a clip
/// ("name:from-to", as fractions of its length) or marked upper is
/// made into a clip of its own: the parts are joined with a short
/// blend, and an upper candidate keeps the bones outside the torso on
/// the idle loop.
/// </summary>
public static class BodyFlourish
{
    public static int PlayNow;

    /// <summary>
    /// Seconds over which a later part eases in from the previous part's final pose; at a tick of
    /// 1/30 the blend reaches 1 at step 9.
    /// </summary>
    public const float JoinBlend = 0.3f;

    /// <summary>
    /// A candidate with no parts gives a null clip from Clip, so the body keeps its ready loop.
    /// </summary>
    public sealed record Candidate(string Label, bool Upper,
        params string[] Parts);

    /// <param name="inTurn">move on to the next candidate each time one
    /// is started, instead of staying on the one picked</param>
    public sealed class Set(
        string name, bool inTurn, params Candidate[] list)
    {
        public Set(string name, params Candidate[] list)
            : this(name, false, list) { }
        public readonly string Name = name;
        public readonly Candidate[] List = list;
        /// <summary>
        /// Not bounded here; Current clamps it, so an index past the end reads the last candidate.
        /// </summary>
        public int Index;
        public bool InTurn = inTurn;
        public Candidate Current => List[
            Math.Clamp(Index, 0, List.Length - 1)];
        /// <summary>
        /// Wraps to the start, e.g. with four candidates 3 becomes 0.
        /// </summary>
        public void Next() => Index = (Index + 1) % List.Length;
    }

    /// <summary>
    /// Makes the clips of the set's made candidates on the body, once.
    /// </summary>
    public static Set Prepare(NativeBody body, Set set, string idle,
        string torsoRoot = "Spine_1")
    {
        // Candidates whose made clip is already on the body are skipped, so repeated calls do not
        // rebuild. If Make returns null, nothing is stored and Clip later returns null for that
        // candidate.
        foreach (Candidate candidate in set.List)
        {
            if (!Made(candidate))
                continue;
            string name = MadeName(candidate);
            if (body.Clip(name) != null)
                continue;
            HdGun.Anim anim = Make(body, name, candidate,
                body.Clip(idle), body.Bone(torsoRoot));
            if (anim != null)
                body.Data.Anims[name] = anim;
        }
        return set;
    }

    public static string Start(NativeBody body, Set set)
    {
        // The clip is read before advancing, so the returned name belongs to the candidate that
        // was current.
        string clip = Clip(body, set);
        if (set != null && set.InTurn)
            set.Next();
        return clip;
    }

    public static string Clip(NativeBody body, Set set)
    {
        if (set == null || set.Current.Parts.Length == 0)
            return null;
        Candidate candidate = set.Current;
        // A candidate that is not made plays its single named clip directly.
        string name = Made(candidate)
            ? MadeName(candidate) : candidate.Parts[0];
        return body.Clip(name) == null ? null : name;
    }

    /// <summary>
    /// The &amp;&amp; binds tighter, so the last test is a single part carrying a window.
    /// </summary>
    private static bool Made(Candidate c) =>
        c.Parts.Length > 1 || c.Upper
        || c.Parts.Length == 1 && c.Parts[0].Contains(':');

    /// <summary>
    /// Parts a:0-0.82 and b with Upper give flourish:a:0-0.82+b|upper, so the same parts with and
    /// without Upper get separate clips.
    /// </summary>
    private static string MadeName(Candidate c) =>
        "flourish:" + string.Join("+", c.Parts)
        + (c.Upper ? "|upper" : "");

    private static (HdGun.Anim Anim, float From, float To)? Part(
        NativeBody body, string spec)
    {
        // For x:0-0.82 on a clip of length 2, this gives clip x from 0 to 1.64. A window that does
        // not split into exactly two fields keeps the whole clip, and a non-numeric bound makes
        // float.Parse throw.
        string[] bits = spec.Split(':');
        HdGun.Anim anim = body.Clip(bits[0]);
        if (anim == null)
            return null;
        float from = 0f, to = 1f;
        if (bits.Length > 1)
        {
            string[] range = bits[1].Split('-');
            if (range.Length == 2)
            {
                from = float.Parse(range[0], CultureInfo.InvariantCulture);
                to = float.Parse(range[1], CultureInfo.InvariantCulture);
            }
        }
        return (anim, from * anim.Duration, to * anim.Duration);
    }

    private static HdGun.Anim Make(NativeBody body, string name,
        Candidate c, HdGun.Anim idle, int torsoRoot)
    {
        HdGun data = body.Data;
        var parts = new List<(HdGun.Anim Anim, float From, float To)>();
        foreach (string spec in c.Parts)
        {
            // One missing part clip drops the whole candidate.
            if (Part(body, spec) is not { } part)
                return null;
            parts.Add(part);
        }
        // The idle duration is used as a modulus below, and a negative torso bone index counts as
        // absent.
        if (c.Upper
            && (idle == null || idle.Duration <= 0f || torsoRoot < 0))
            return null;

        int bones = data.BoneCount;
        int stride = data.KeyStride;
        var torso = new bool[bones];
        // A bone belongs to the torso if it or any ancestor on its parent chain is the torso root;
        // the walk ends when a parent index is negative.
        for (int bone = 0; bone < bones; bone++)
            for (int up = bone; up >= 0; up = data.Parent[up])
                if (up == torsoRoot)
                    torso[bone] = true;

        // Every part is sampled at the first part's tick, with 1/30 used when that tick is not
        // positive.
        float tick = parts[0].Anim.Tick > 0f
            ? parts[0].Anim.Tick : 1f / 30f;
        var steps = new int[parts.Count];
        int keys = 0;
        for (int p = 0; p < parts.Count; p++)
        {
            // A window of 1.64 at tick 1/30 gives round(49.2) = 49 steps. The first part adds both
            // end keys, and later parts add one fewer, so parts of 49 and 12 steps make 62 keys.
            steps[p] = Math.Max(1, (int)MathF.Round(
                (parts[p].To - parts[p].From) / tick));
            keys += p == 0 ? steps[p] + 1 : steps[p];
        }

        // Key-major, then bone, then stride floats: rotation xyzw, position xyz, and scale xyz
        // only when the stride has room.
        var frames = new float[keys * bones * stride];
        // Holds the previous part's end pose. Blend is 1 for the first part, so these are read
        // only after they have been filled.
        var lastRot = new Quaternion[bones];
        var lastPos = new Vector3[bones];
        var lastScale = new Vector3[bones];
        int key = 0;
        for (int p = 0; p < parts.Count; p++)
        {
            var (anim, from, to) = parts[p];
            // later parts skip their first key, the join takes its place
            for (int step = p == 0 ? 0 : 1; step <= steps[p];
                step++, key++)
            {
                // Clamped because the rounded step count can carry the last time past the window
                // end.
                float time = Math.Min(from + step * tick, to);
                float blend = p == 0 ? 1f
                    : MathHelper.Clamp(step * tick / JoinBlend, 0f, 1f);
                // Smoothstep eases the join at both ends, e.g. 3 steps at 1/30 gives 0.333, which
                // becomes 0.259.
                blend = blend * blend * (3f - 2f * blend);
                for (int bone = 0; bone < bones; bone++)
                {
                    Quaternion rot;
                    Vector3 pos, scale;
                    if (c.Upper && !torso[bone])
                    {
                        // Outside bones follow the idle loop on the output timeline, so they run
                        // on through joins without blending.
                        data.Sample(idle, key * tick % idle.Duration,
                            bone, out rot, out pos, out scale);
                    }
                    else
                    {
                        data.Sample(anim, time, bone,
                            out rot, out pos, out scale);
                        if (blend < 1f)
                        {
                            rot = Quaternion.Slerp(lastRot[bone], rot, blend);
                            pos = Vector3.Lerp(lastPos[bone], pos, blend);
                            scale = Vector3.Lerp(lastScale[bone], scale, blend);
                        }
                    }
                    int at = (key * bones + bone) * stride;
                    frames[at] = rot.X;
                    frames[at + 1] = rot.Y;
                    frames[at + 2] = rot.Z;
                    frames[at + 3] = rot.W;
                    frames[at + 4] = pos.X;
                    frames[at + 5] = pos.Y;
                    frames[at + 6] = pos.Z;
                    if (stride >= 10)
                    {
                        frames[at + 7] = scale.X;
                        frames[at + 8] = scale.Y;
                        frames[at + 9] = scale.Z;
                    }
                }
            }
            // The pose at the exact window end becomes the start point for the next part's blend.
            for (int bone = 0; bone < bones; bone++)
                data.Sample(anim, to, bone, out lastRot[bone],
                    out lastPos[bone], out lastScale[bone]);
        }

        return new HdGun.Anim
        {
            Name = name,
            Keys = keys,
            Tick = tick,
            Duration = (keys - 1) * tick,
            Frames = frames,
        };
    }

    public static readonly Set Trooper = new("Trooper",
        new Candidate("talk (blade arm gestures)", true,
            "B_talk2_pirate"),
        new Candidate("taunt (head back, arms up)", false,
            "B_taunt_pirate"),
        new Candidate("activate (arms spread)", true,
            "B_activate_pirate"),
        new Candidate("none (ready loop, as before)", false));

    public static readonly Set Echoes = new("Dark Samus (Echoes)",
        new Candidate("taunt 1 (crouch, arms spread)", false,
            "B_taunt_1_dark_samus"),
        new Candidate("taunt 2 (crouch, arms up)", false,
            "B_taunt_2_dark_samus"),
        new Candidate("psycho laugh", false,
            "B_psychoLaugh_dark_samus"),
        new Candidate("look around", false,
            "R_lookAround_dark_samus"),
        new Candidate("enraged (long)", false,
            "R_Im_Pissed_Off_dark_samus"),
        new Candidate("none (ready loop, as before)", false));

    /// <summary>
    /// The first candidate joins a window of one clip to the start of another.
    /// </summary>
    public static readonly Set Corruption = new("Dark Samus (Corruption)",
        new Candidate("arms raised (barrage wind-up)", true,
            "a_phazon_barrage_telegraph_dark_samus:0-0.82",
            "b_ready_dark_samus:0-0.4"),
        new Candidate("cannon overhead (spear summon)", true,
            "a_summon_spears_dark_samus"),
        new Candidate("cannon charge (blaster wind-up)", true,
            "a_mega_blaster_telegraph_dark_samus"),
        new Candidate("phazon recharge", true,
            "b_ready2recharge_dark_samus", "b_recharge_dark_samus",
            "b_recharge2ready_dark_samus"),
        new Candidate("none (float loop, as before)", false));

    /// <summary>
    /// With InTurn set, each Start moves on to the next candidate, and this set has no empty
    /// candidate.
    /// </summary>
    public static readonly Set Beyond = new("Sylux (Beyond)", true,
        new Candidate("flex", true,
            "taunt_flex_sylux"),
        new Candidate("arm swipe", true,
            "taunt_armSwipe_sylux"));

    public static readonly Set[] All = [
        Trooper,
        Echoes,
        Corruption,
        Beyond];
}
