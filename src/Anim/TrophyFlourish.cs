using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// <summary>
/// Per-scan motion: baked dance clips, one matrix per bone per frame, measured in the trophy's
/// own space and conjugated into rig space on playback. MPHFLR1 files carry no origin pose.
/// </summary>
public sealed class TrophyFlourish
{
    /// <summary>
    /// Derived from the model file's name: "a/b.dae" becomes "a/b.flourish.bin" in the same
    /// directory.
    /// </summary>
    public const string Suffix = ".flourish.bin";
    private const string Magic = "MPHFLR2";
    private const string Magic1 = "MPHFLR1";               // older format, no origin pose

    public string[] Bones = [];

    /// <summary>The origin pose the clips are baked against; MPHFLR1 files predate it (empty).</summary>
    public string Idle = "";

    public sealed class Clip
    {
        public string Name = "";

        /// <summary>Frames per second of playback.</summary>
        public float Fps = 30;
        public int Frames;

        /// <summary><see cref="Frames"/> poses of bone matrices, frame-major:
        /// <c>D[frame * Bones.Length + bone]</c>.</summary>
        public Matrix4[] D = [];

        /// <summary>
        /// Time from the first to the last frame, e.g. 31 frames at 30 fps last 1 s; a single frame
        /// lasts 0.
        /// </summary>
        public float Duration => Frames <= 1 ? 0 : (Frames - 1) / Fps;
    }

    public readonly List<Clip> Clips = [];

    public static string PathFor(string dae) =>
        Path.Combine(Path.GetDirectoryName(dae) ?? "",
                     Path.GetFileNameWithoutExtension(dae) + Suffix);

    public void Write(string path)
    {
        using var w = new BinaryWriter(File.Create(path), System.Text.Encoding.UTF8);
        w.Write(System.Text.Encoding.ASCII.GetBytes(Magic));
        w.Write(Bones.Length);
        foreach (var b in Bones) w.Write(b);
        w.Write(Idle);
        w.Write(Clips.Count);
        foreach (var c in Clips)
        {
            w.Write(c.Name);
            w.Write(c.Fps);
            w.Write(c.Frames);
            // The three basis rows and the translation row; the fourth column is implicit.
            foreach (var m in c.D)
            {
                // Twelve floats (48 bytes) per matrix; Load restores the fourth column as 0,0,0,1.
                w.Write(m.M11); w.Write(m.M12); w.Write(m.M13);
                w.Write(m.M21); w.Write(m.M22); w.Write(m.M23);
                w.Write(m.M31); w.Write(m.M32); w.Write(m.M33);
                w.Write(m.M41); w.Write(m.M42); w.Write(m.M43);
            }
        }
    }

    public static TrophyFlourish? Load(string path)
    {
        if (!File.Exists(path)) return null;
        using var r = new BinaryReader(File.OpenRead(path), System.Text.Encoding.UTF8);
        // Both magics are seven ASCII bytes with no length prefix, so this one read covers either
        // version.
        string magic = System.Text.Encoding.ASCII.GetString(r.ReadBytes(Magic.Length));
        if (magic != Magic && magic != Magic1)
            throw new InvalidDataException($"{Path.GetFileName(path)}: not a flourish file");
        var f = new TrophyFlourish { Bones = new string[r.ReadInt32()] };
        for (int i = 0; i < f.Bones.Length; i++) f.Bones[i] = r.ReadString();
        if (magic == Magic) f.Idle = r.ReadString();                   // MPHFLR1 predates the origin pose
        int nc = r.ReadInt32();
        for (int i = 0; i < nc; i++)
        {
            var c = new Clip { Name = r.ReadString(), Fps = r.ReadSingle(), Frames = r.ReadInt32() };
            // Frame-major, Frames × Bones.Length matrices.
            c.D = new Matrix4[c.Frames * f.Bones.Length];
            for (int j = 0; j < c.D.Length; j++)
            {
                c.D[j] = new Matrix4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 0,
                                     r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 0,
                                     r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 0,
                                     r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1);
            }
            f.Clips.Add(c);
        }
        return f;
    }

    /// <summary>Resolve each skeleton slot to its track slot by name (-1 if the scan has no
    /// track).</summary>
    public int[] MapTo(IReadOnlyList<string> skeleton)
    {
        var map = new int[skeleton.Count];
        for (int i = 0; i < map.Length; i++)
            map[i] = Array.IndexOf(Bones, skeleton[i]);
        return map;
    }

    /// <summary>
    /// Play a clip over a pose (rig space), frame-blended by <paramref name="t"/>, at blend
    /// weight <paramref name="w"/> toward the dance. Each bone's track is played where
    /// <paramref name="map"/> names one; <paramref name="only"/>, when given, gates which bones
    /// are applied. With an <paramref name="anchor"/> bone, every target's translation is
    /// shifted by the anchor's difference between the current pose and its target, so the
    /// whole scan stays where the anchor is.
    /// </summary>
    public void Blend(int c, float t, float w, TrophyRig rig, int[] map,
                      Matrix4[] pose, bool[]? only = null, int anchor = -1)
    {
        // Zero weight or an unknown clip leaves the pose untouched.
        if (w <= 0f || c < 0 || c >= Clips.Count) return;
        var clip = Clips[c];
        int nb = Bones.Length;
        // Time becomes a fractional frame clamped to the last one, e.g. t = 0.51 s at 30 fps gives
        // s = 15.3, f0 = 15, f1 = 16, u = 0.3.
        float s = Math.Clamp(t * clip.Fps, 0, Math.Max(clip.Frames - 1, 0));
        // At the last frame f1 equals f0, so playback holds the final pose.
        int f0 = (int)s, f1 = Math.Min(f0 + 1, clip.Frames - 1);
        float u = s - f0;
        // The recorded tracks are measured in the trophy's space.
        var toRig = rig.TrophyToRig;
        var fromRig = toRig.Inverted();

        // A bone's target: its bind taken into trophy space, the blended track applied there,
        // and the result taken back to rig space.
        Matrix4 Target(int i)
        {
            int k = map[i];
            var dev = clip.D[f0 * nb + k] * (1 - u) + clip.D[f1 * nb + k] * u;
            // Row-vector order: bind, then into trophy space, then the track, then back to rig
            // space.
            return rig.BindWorld[i] * fromRig * dev * toRig;
        }

        // The anchor's miss, added to every target's translation.
        var lift = Vector3.Zero;
        // Measured on the pose before the loop below overwrites it, so the anchor's target lands
        // exactly on its current position.
        if (anchor >= 0 && anchor < map.Length && map[anchor] >= 0)
            lift = pose[anchor].ExtractTranslation() - Target(anchor).ExtractTranslation();

        // Bounded by the shortest of map, pose and BindWorld.
        for (int i = 0; i < map.Length && i < pose.Length && i < rig.BindWorld.Length; i++)
        {
            if (map[i] < 0) continue;
            // Bones past the end of only are left unchanged.
            if (only != null && (i >= only.Length || !only[i])) continue;
            var target = Target(i);
            // Row3 holds the translation; the zero w keeps the homogeneous 1.
            target.Row3 += new Vector4(lift, 0);
            // Full weight takes the target as is and skips the decomposition.
            pose[i] = w >= 1f ? target : Mix(pose[i], target, w);
        }
    }

    /// <summary>Two SRT poses by <paramref name="w"/> of <paramref name="b"/>: lerp and slerp
    /// the decompositions, not the matrix entries — those can shear.</summary>
    private static Matrix4 Mix(Matrix4 a, Matrix4 b, float w)
    {
        // Passing true normalizes the rows first, so scale does not distort the quaternion.
        var ra = a.ExtractRotation(true);
        var rb = b.ExtractRotation(true);
        var rot = Quaternion.Slerp(ra, rb, w);
        var scale = Vector3.Lerp(a.ExtractScale(), b.ExtractScale(), w);
        var trans = Vector3.Lerp(a.ExtractTranslation(), b.ExtractTranslation(), w);
        // Scale, then rotate, then translate under row vectors.
        return Matrix4.CreateScale(scale) * Matrix4.CreateFromQuaternion(rot)
               * Matrix4.CreateTranslation(trans);
    }
}
