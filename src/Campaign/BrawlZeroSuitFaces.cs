/*
 * Hides all but one face head of a suit model by putting a zero scale in front of the world
 * matrices of the other face bones. Load finds the five face bones and reads faces.txt from the
 * body's directory into per-clip tracks of on/off keys for each face. It returns null if any bone
 * or the file is missing, or if no line parses. Apply asks Choose for a clip, frame and loop flag
 * from the player's state, fits the frame to the track and lets Shown pick the face. Apply
 * multiplies into body.World, so it must run once World holds this frame's posed matrices.
 */
using System.Globalization;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

// Face emotion: the suit models keep several heads and change emotion by showing one head
// while scaling the others away. This adapter owns the choice of face and the world-matrix
// overrides; the renderer still owns the skeleton pose.
internal sealed class BrawlZeroSuitFaces
{
    public static readonly string[] Bones =
    [
        "FaceSetF", "FaceSetBH", "FaceSetB", "FaceSetO", "FaceSetT"
    ];

    private static readonly string[] Keys = ["F", "BH", "B", "O", "T"];
    private static readonly int[] Pick = [4, 3, 2, 1, 0]; // T over O over B over BH over F.

    public const string FlourishClip = "Wait2";

    private const float BlinkEvery = 4.2f;

    private readonly int[] _bones;
    private readonly Dictionary<string, Track> _tracks;

    private BrawlZeroSuitFaces(int[] bones, Dictionary<string, Track> tracks)
    {
        _bones = bones;
        _tracks = tracks;
    }

    public int Count => _tracks.Count;

    public static BrawlZeroSuitFaces? Load(NativeBody body)
    {
        var bones = new int[Bones.Length];
        for (int i = 0; i < Bones.Length; i++)
        {
            bones[i] = body.Bone(Bones[i]);
            if (bones[i] < 0)
            {
                return null;
            }
        }
        string subset = Path.Combine(body.Dir, "faces.txt");
        if (!File.Exists(subset))
        {
            return null;
        }
        var tracks = new Dictionary<string, Track>();
        foreach (string line in File.ReadLines(subset))
        {
            // Each line is a clip name, an integer frame count, then tokens such as F[...]; lines
            // with fewer than three fields or a bad count are skipped.
            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3 || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frames))
            {
                continue;
            }
            // Flooring Frames at 1 keeps the modulo and clamp in Apply from dividing by zero or
            // clamping to a negative range.
            var track = new Track { Frames = Math.Max(1, frames) };
            for (int i = 2; i < f.Length; i++)
            {
                int open = f[i].IndexOf('[');
                if (open <= 0 || !f[i].EndsWith(']'))
                {
                    continue;
                }
                int k = Array.IndexOf(Keys, f[i][..open]);
                if (k < 0)
                {
                    continue;
                }
                string spec = f[i][(open + 1)..^1];
                var keys = new List<(int Frame, int Shown)>();
                // A spec starting with C is constant: "C1" shows the face from frame 0, and any
                // other C spec hides it. Otherwise "0:0,10:1" means hidden, then shown from frame
                // 10; malformed pairs are dropped.
                if (spec.StartsWith('C'))
                {
                    keys.Add((0, spec == "C1" ? 1 : 0));
                }
                else
                {
                    foreach (string pair in spec.Split(','))
                    {
                        string[] kv = pair.Split(':');
                        if (kv.Length == 2 && int.TryParse(kv[0], out int frame) && int.TryParse(kv[1], out int shown))
                        {
                            keys.Add((frame, shown));
                        }
                    }
                }
                track.Keys[k] = keys.ToArray();
            }
            // A repeated clip name replaces the earlier track, and a repeated face token replaces
            // that face's keys.
            tracks[f[0]] = track;
        }
        return tracks.Count > 0 ? new BrawlZeroSuitFaces(bones, tracks) : null;
    }

    public void Apply(NativeBody body, PlayerEntity? p)
    {
        int shown = 0;
        if (Choose(p) is { } c && c.Name is { } clip && _tracks.TryGetValue(clip, out Track? track))
        {
            int frame = (int)c.Frame;
            // With Frames 30, a looping frame -5 becomes 25, while a non-looping frame 42 clamps
            // to 29.
            frame = c.Loop
                ? ((frame % track.Frames) + track.Frames) % track.Frames
                : Math.Clamp(frame, 0, track.Frames - 1);
            // With no clip, or a clip missing from faces.txt, shown stays 0, so the F head is
            // kept.
            shown = Shown(track, frame);
        }
        for (int i = 0; i < _bones.Length; i++)
        {
            // Scaling first collapses the head's geometry onto its bone origin while leaving the
            // posed transform intact.
            if (i != shown) body.World[_bones[i]] = Matrix4.CreateScale(0f) * body.World[_bones[i]];
        }
    }

    /// <summary>
    /// For each face in priority order, takes the Shown value of the last key in list order whose
    /// frame is at or before the given frame. If no key qualifies, the first key's value is used.
    /// Returns 0 if every face is off.
    /// </summary>
    private static int Shown(Track track, int frame)
    {
        foreach (int k in Pick)
        {
            var keys = track.Keys[k];
            if (keys == null || keys.Length == 0) continue;
            int shown = keys[0].Shown;
            foreach (var (t, s) in keys)
            {
                if (t <= frame) shown = s;
            }
            if (shown != 0) return k;
        }
        return 0;
    }

    private (string? Name, float Frame, bool Loop)? Choose(PlayerEntity? p)
    {
        float t = Environment.TickCount64 / 1000f;
        if (p == null) return null;
        if (p.Health == 0) return ("DownWaitU", 0, false);
        if (p.ParalyzerStunned) return ("DamageElec", t * 60f, true);
        AnimationInfo b = p.BipedModel2.AnimInfo;
        // Damage animations map to face clips, with the body's frame doubled.
        switch ((PlayerAnimation)(sbyte)b.Index[0])
        {
            case PlayerAnimation.DAMAGE_N1: return ("DamageN2", b.Frame[0] * 2f, false);
            case PlayerAnimation.DAMAGE_N0: return ("DamageN1", b.Frame[0] * 2f, false);
            case PlayerAnimation.DAMAGE_HI: return ("DamageHi1", b.Frame[0] * 2f, false);
            case PlayerAnimation.DAMAGE_AIR: return ("DamageAir1", b.Frame[0] * 2f, false);
        }
        AnimationInfo host = p.HostBipedModel1.AnimInfo;
        var hostAnimation = (PlayerAnimation)(sbyte)host.Index[0];
        // Maps the host shot's progress onto the flourish track: host frame 5 of 10 on a 40-frame
        // track gives frame 20.
        if (hostAnimation == PlayerAnimation.H_SHOT1
            && host.FrameCount[0] > 0
            && _tracks.TryGetValue(FlourishClip, out Track? flourishTrack))
            return (FlourishClip, (float)host.Frame[0] / host.FrameCount[0] * flourishTrack.Frames, false);
        if (hostAnimation is >= PlayerAnimation.H_JUMP and <= PlayerAnimation.H_IMP_OUT)
            return ("JumpF", host.Frame[0] * 2f, false);
        // Each slot's phase is offset by 1.37 s. The Wait3 frame runs at 60 per second up to 20,
        // which it reaches after a third of a second, then holds until the 4.2 s cycle restarts.
        float blink = (t + p.SlotIndex * 1.37f) % BlinkEvery;
        return ("Wait3", Math.Min(blink * 60f, 20f), false);
    }

    private sealed class Track
    {
        public int Frames;
        /// <summary>
        /// Indexed like Keys and Bones; a null entry means the face had no token, and Shown skips
        /// it.
        /// </summary>
        public readonly (int Frame, int Shown)[][] Keys = new (int, int)[5][];
    }
}
