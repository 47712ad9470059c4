using System;
using OpenTK.Mathematics;
using MphRecomp.Multiplayer;

namespace MphRecomp.Frontend;

// One portrait render request: the body's skin, the HD root it is read from, the rig it is posed with
// and the two pictures it writes
public sealed record CharacterPictureJob(string Skin, string HdRoot, MphRead.Hunter Rig, string Full, string Head,
    bool Standin = false)
{
    // Which picture this is, not which body: Skin alone would make a copy picture overwrite the seat's
    // own no matter which finishes first
    public string Key { get; init; } = Skin;
    // The copy, -1 for the seat's own picture
    public int Copy { get; init; } = -1;
    // The seat a colour copy is pictured for
    public MatchPlayer Seat { get; init; } = null!;
    // The DS model a copy without a mesh of its own renders
    public string? DsModel { get; init; }
    public bool Float { get; init; }
    // The look a standin copy is rendered with
    public LookAlikes.Look DsLook { get; init; } = LookAlikes.Look.None;
}

// The portraits' lifecycle: which pictures are on disk, which are queued, and the queue the host renders from.
public static class CharacterPictures
{
    // skin or colour key -> (full png, head png); an empty pair is a seat known not to have pictures, and
    // absence from the map means the pictures have not been asked about yet
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Full, string Head)> s_known =
        new(System.StringComparer.OrdinalIgnoreCase);
    // skins whose job has been queued but whose pictures are not out yet
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> s_pending =
        new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Concurrent.ConcurrentQueue<CharacterPictureJob> s_jobs = new();

    // the sizes of the two pictures
    public const int FullW = 256;
    public const int FullH = 384;
    public const int HeadW = 256;
    public const int HeadH = 384;

    /// <summary>
    /// For example, one sixth of a 384-high picture is 64 rows.
    /// </summary>
    public const float HeadCropTop = 1f / 6f;
    // the picture version, part of every picture file name
    public const string Look = "v3";

    // the colour copies' extra version tag, and the joint the head picture frames
    public const string ColourLook = "k8";
    public const string HeadJoint = "Head_1";
    // the head camera's turn and rise in degrees, how much of the view the head fills, and the
    // thresholds of the dark-picture lift
    private const float HeadTurn = 16f;
    private const float HeadRise = 4f;
    private const float HeadFill = 0.95f;
    private const float LiftBelow = 0.2f;
    private const float LiftTo = 0.27f;

    // whether this process renders portraits; jobs are only queued when it does
    public static bool HostRenders { get; set; }

    // bumped by every Invalidate
    public static int Generation { get; private set; }

    /// <summary>Drops the cache so the next match render rebakes against what is on disk now.</summary>
    public static void Invalidate()
    {
        // The cache is dropped before Generation moves, so anyone who sees the new generation asks
        // afresh.
        Forget();
        Generation++;
    }

    // where the portraits are written
    public static string? Dir(string dataRoot) => System.IO.Path.Combine(dataRoot, "cache", "characters");

    /// <summary>Portrait paths for a modded seat's skin, or null when there are none yet (the render is
    /// queued on the host) or none at all.</summary>
    public static (string Full, string Head)? For(string? hdRoot, string? picturesDir, string? skin)
    {
        if (hdRoot is null || picturesDir is null || string.IsNullOrEmpty(skin)
            || MphRecomp.Multiplayer.Characters.IsOriginal(skin)) return null;

        // already answered
        if (s_known.TryGetValue(skin, out var known)) return known.Full.Length > 0 ? known : null;

        var dae = Dae(hdRoot, skin);
        // a skin without a body mesh is pictured from its standin, unless it is imported

        var art = StandinPictures.Of(skin);
        // An imported skin without a mesh gets no standin picture.
        var standin = dae is null && art.HasValue && !MphRecomp.Multiplayer.Characters.Imported(hdRoot, skin);
        // A skin with neither a mesh nor a standin is remembered as having no pictures.
        if (dae is null && !standin) { s_known[skin] = ("", ""); return null; }
        // The body's write time in hex ticks goes into the file name, so an edited body misses the
        // old pictures and rebakes. Standins share the fixed "standin1".
        var version = dae is null ? "standin1" : System.IO.File.GetLastWriteTimeUtc(dae).Ticks.ToString("x");
        var stem = System.IO.Path.Combine(picturesDir, $"{skin}_{version}_{Look}");
        var pair = (Full: stem + "_full.png", Head: stem + "_head.png");
        // Both files must exist. A lone full or head picture counts as not rendered.
        if (System.IO.File.Exists(pair.Full) && System.IO.File.Exists(pair.Head)) { s_known[skin] = pair; return pair; }

        // not on disk yet: answer none until the job finishes, and queue the job only once
        s_known[skin] = ("", "");
        // TryAdd makes one job per skin across threads. Without HostRenders nothing is queued, and
        // the answer stays none until Forget.
        if (HostRenders && s_pending.TryAdd(skin, true))
        {
            // A skin with no known rig is posed on the Samus rig.
            var hunter = MphRecomp.Anim.TrophyRigs.TryHunterFor(skin, out var resolved) ? resolved : MphRead.Hunter.Samus;
            s_jobs.Enqueue(new CharacterPictureJob(skin, hdRoot, hunter, pair.Full, pair.Head, standin));
        }
        return null;
    }

    private static string? Dae(string hdRoot, string skin)
    {
        var folder = System.IO.Path.Combine(hdRoot, skin);
        // The body is the first .dae the folder enumeration yields.
        try { return System.IO.Directory.Exists(folder) ? System.Linq.Enumerable.FirstOrDefault(System.IO.Directory.EnumerateFiles(folder, "*.dae")) : null; }
        // an unreadable body folder is no body, not a crash
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        { System.Console.Error.WriteLine($"character picture: {folder} unreadable ({e.Message})"); return null; }
    }

    // The portrait key: copy number plus the skin that supplies the mesh — copies of original seats carry no
    // skin of their own, so the hunter fills in for them.  "c" keeps a copy's key from meeting a seat's own skin
    public static string ColourKey(MatchPlayer seat, int copy) => "c" + copy + "~" +
        (MphRecomp.Multiplayer.Characters.IsOriginal(seat.Skin) ? "orig-" + seat.Hunter.ToString().ToLowerInvariant() : seat.Skin);

    // Portraits for a colour copy of a seat, keyed by ColourKey; copy 0 of a modded seat is the seat's own picture
    public static (string Full, string Head)? ForColour(string? hdRoot, string? picturesDir, MatchPlayer seat, int copy)
    {
        if (hdRoot is null || picturesDir is null || copy < 0 || copy >= 8) return null;
        var skin = seat.Skin;
        var orig = string.IsNullOrEmpty(skin) || MphRecomp.Multiplayer.Characters.IsOriginal(skin);
        // Copy 0 of a modded seat shares the seat's own key and files rather than rendering twice.
        if (!orig && copy == 0) return For(hdRoot, picturesDir, skin);
        var key = ColourKey(seat, copy);
        if (s_known.TryGetValue(key, out var known)) return known.Full.Length > 0 ? known : null;
        var dae = orig ? null : Dae(hdRoot, skin!);
        string bodySkin = skin ?? "";
        // the suit's look-alike stands in for the skin's own mesh only when it is imported and has a mesh
        if (dae is not null)
        {
            var palette = MphRecomp.Multiplayer.SuitColours.Palette(skin!, VariantOf(copy));
            // The palette's body replaces the skin's only if it differs from the skin, is imported
            // and has a mesh.
            if (palette != skin && MphRecomp.Multiplayer.Characters.Imported(hdRoot!, palette)
                && Dae(hdRoot!, palette) is { } paletteDae)
            { dae = paletteDae; bodySkin = palette; }
        }
        string? ds = null;
        string suitVersion;
        var hunter = seat.Hunter;
        var float_ = false;
        var look = LookAlikes.Look.None;
        if (dae is not null)
        {
            suitVersion = System.IO.File.GetLastWriteTimeUtc(dae).Ticks.ToString("x");
            hunter = MphRecomp.Anim.TrophyRigs.TryHunterFor(bodySkin, out var h) ? h : MphRead.Hunter.Samus;
        }
        else
        {
            // no mesh at all: an original seat without a look-alike shows its hunter's first model, a modded
            // skin that is not imported shows its standin, and anything else gets no picture
            if (orig && LookAlikes.For(seat) == LookAlikes.Look.None
                && MphRead.Metadata.HunterModels.TryGetValue(seat.Hunter, out var models) && models.Count > 0)
            { ds = models[0]; suitVersion = "standin1"; }
            else if (!orig && StandinPictures.Of(skin!) is var ownStandin && ownStandin.HasValue
                && !MphRecomp.Multiplayer.Characters.Imported(hdRoot!, skin!)) { ds = ownStandin.Value.Item1; hunter = ownStandin.Value.Item2; float_ = ownStandin.Value.Item4; look = ownStandin.Value.Item3 == LookAlikes.Look.None ? LookAlikes.Look.Palette : ownStandin.Value.Item3; suitVersion = "standin1"; }
            else { s_known[key] = ("", ""); return null; }
        }
        // ColourLook in the name keeps colour copies' files apart from For's files, even for the
        // same skin and version.
        var stem = System.IO.Path.Combine(picturesDir, $"{key}_{suitVersion}_{Look}{ColourLook}");
        var pair = (Full: stem + "_full.png", Head: stem + "_head.png");
        if (System.IO.File.Exists(pair.Full) && System.IO.File.Exists(pair.Head)) { s_known[key] = pair; return pair; }
        s_known[key] = ("", "");
        if (HostRenders && s_pending.TryAdd(key, true))
        {
            // the job keeps its own copy of the seat's identity
            var seat2 = new MatchPlayer { Hunter = seat.Hunter, Character = seat.Character, Skin = seat.Skin };
            // Original seats pass no skin, and their mesh comes from DsModel.
            s_jobs.Enqueue(new CharacterPictureJob(orig ? "" : bodySkin, hdRoot, hunter, pair.Full, pair.Head)
            { Key = key, Copy = copy, Seat = seat2, DsModel = ds, Float = float_, DsLook = look });
        }
        return null;
    }

    // copy number -> the look-alike variant for that copy; copies from 4 on skip two variants
    public static LookAlikes.Variant VariantOf(int copy) => copy >= 4 ? (LookAlikes.Variant)(copy + 2) : (LookAlikes.Variant)copy;

    /// <summary>Whether a pictures job for this skin or key is queued but unfinished.</summary>
    public static bool Pending(string skin) => s_pending.ContainsKey(skin);

    // The host's renderer takes jobs here and reports each back through Finished.
    /// <summary>Host portrait job dequeued from the shared queue.</summary>
    public static bool TryTake(out CharacterPictureJob job)
    {
        if (s_jobs.TryDequeue(out var next)) { job = next; return true; }
        job = null!; return false;
    }
    /// <summary>Marks a portrait job finished with its success and clears the skin's pending mark.</summary>
    public static void Finished(CharacterPictureJob job, bool ok)
    {
        // The files are checked again even when the job reports success, so a missing file becomes
        // "none" and not a broken path.
        s_known[job.Key] = ok && System.IO.File.Exists(job.Full) && System.IO.File.Exists(job.Head)
            ? (job.Full, job.Head) : ("", "");
        // The answer is written before the pending mark is cleared, so the key is never neither
        // pending nor answered.
        s_pending.TryRemove(job.Key, out _);
    }

    /// <summary>Drops every answer whose job is not pending, so the next frame asks again.</summary>
    public static void Forget()
    {
        // Answers for pending jobs are kept, because their finished result will arrive through
        // Finished.
        foreach (var key in s_known.Keys)
            if (!s_pending.ContainsKey(key)) s_known.TryRemove(key, out _);
    }

    // ----- The head framing -----

    /// <summary>The head joint's landmarks from the body's sidecar: the .center row (else the joint itself),
    /// the joint, and the .fwd row when present.</summary>
    public static (Vector3 Center, Vector3 Joint, Vector3? Fwd)? HeadLandmarks(string folder)
    {
        try
        {
            var dae = System.IO.Directory.Exists(folder) ? System.Linq.Enumerable.FirstOrDefault(System.IO.Directory.EnumerateFiles(folder, "*.dae")) : null;
            var sidecar = dae is null ? null : MphRecomp.Anim.TrophyLandmarks.PathFor(dae);
            if (sidecar is null || !System.IO.File.Exists(sidecar)) return null;
            var joints = MphRecomp.Anim.TrophyLandmarks.Load(sidecar).Joints;
            if (!joints.TryGetValue(HeadJoint, out var joint)) return null;
            // Without a .center row the joint itself is the centre.
            return (joints.TryGetValue(HeadJoint + ".center", out var center) ? center : joint,
                joint, joints.TryGetValue(HeadJoint + ".fwd", out var fwd) ? fwd : null);
        }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException or System.FormatException)
        {
            System.Console.Error.WriteLine($"character picture: {folder}: no head landmarks ({e.Message})");
            return null;
        }
    }

    // the head's posed centre, its facing (from the joint to the .fwd landmark, else -Z) and its radius;
    // null when the skeleton has no head joint the rig and the pose cover
    public static (Vector3 Center, Vector3 Joint, float Radius)? PosedHead(MphRecomp.Anim.TrophyRig rig,
        MphRecomp.Anim.DsSkeleton sk, Matrix4[] world, (Vector3 Center, Vector3 Joint, Vector3? Fwd) head)
    {
        var bone = sk.IndexOf(HeadJoint);
        // The bone must index both the rig's bind matrices and the pose.
        if (bone < 0 || bone >= rig.InvBind.Length || bone >= world.Length) return null;
        var center = Posed(rig, world, bone, head.Center);
        // The facing is a raw difference of two posed points and is not normalised here.
        // HeadCamera only uses its direction.
        var facing = head.Fwd is { } f ? Posed(rig, world, bone, f) - Posed(rig, world, bone, head.Joint) : -Vector3.UnitZ;
        return (center, facing, HeadRadius(rig, world, bone, center));
    }

    // a trophy-space landmark through the rig's trophy transform, shifted by the average bind offset of the
    // bone's own vertices when the rig has bind positions, then posed with the bone
    public static Vector3 Posed(MphRecomp.Anim.TrophyRig rig, Matrix4[] world, int bone, Vector3 trophy)
    {
        var baseCenter = Vector3.TransformPosition(trophy, rig.TrophyToRig);
        if (rig.BindPos is not null)
        {
            var sum = OpenTK.Mathematics.Vector3.Zero; var count = 0;
            foreach (var v in OwnVertices(rig, bone))
            {
                sum += rig.BindPos[v] - OpenTK.Mathematics.Vector3.TransformPosition(rig.Vertices[v], rig.TrophyToRig);
                count++;
            }
            // With no own vertices the landmark is posed without the bind offset.
            if (count > 0) baseCenter += sum / count;
        }
        // OpenTK multiplies row vectors, so InvBind applies first and the bone's world pose
        // second.
        return Vector3.TransformPosition(baseCenter, rig.InvBind[bone] * world[bone]);
    }

    // the 95th percentile of the posed distances of the bone's own vertices from the centre
    public static float HeadRadius(MphRecomp.Anim.TrophyRig rig, Matrix4[] world, int bone, Vector3 center)
    {
        var final = rig.InvBind[bone] * world[bone];
        var radii = new System.Collections.Generic.List<float>();
        foreach (var v in OwnVertices(rig, bone))
        {
            var vertex = rig.BindPos?[v] ?? Vector3.TransformPosition(rig.Vertices[v], rig.TrophyToRig);
            radii.Add((Vector3.TransformPosition(vertex, final) - center).Length);
        }
        if (radii.Count == 0) return 0;
        radii.Sort();
        // Index count*95/100 gives 9 of 10 vertices and 95 of 100. A single vertex gives index 0.
        return radii[System.Math.Min(radii.Count - 1, radii.Count * 95 / 100)];
    }

    // the vertices that are not hidden and whose weight on the bone is at least 99%
    private static System.Collections.Generic.IEnumerable<int> OwnVertices(MphRecomp.Anim.TrophyRig rig, int bone)
    {
        for (var v = 0; v < rig.Vertices.Length; v++)
        {
            // Hidden may be shorter than Vertices, and vertices past its end count as visible.
            if (rig.Hidden.Length > v && rig.Hidden[v]) continue;
            for (var j = 0; j < 4; j++)
                if (rig.Bones[v * 4 + j] == bone && rig.Weights[v * 4 + j] >= 0.99f) { yield return v; break; }
        }
    }

    // the head picture's camera: looking at the centre from the head's level facing, turned and raised a
    // little, and far enough back that the radius fills the given share of the view
    public static (Vector3 Eye, Vector3 Target) HeadCamera(Vector3 center, Vector3 facing, float radius, float fovY)
    {
        var view = new Vector3(facing.X, 0, facing.Z);
        // Only the horizontal part of the facing is kept, so a head tilted up or down doesn't tilt
        // the camera. A facing that is nearly vertical has no usable horizontal part and falls
        // back to -Z rather than normalising a zero vector.
        view = view.LengthSquared > 1e-8f ? view.Normalized() : -Vector3.UnitZ;
        var right = Vector3.Cross(Vector3.UnitY, view);
        // view and right are unit and perpendicular, so direction is unit length too: cos16 ≈
        // 0.961 forward and sin16 ≈ 0.276 sideways, then tilted up by 4 degrees.
        var direction = (view * System.MathF.Cos(HeadTurn * System.MathF.PI / 180f)
            + right * System.MathF.Sin(HeadTurn * System.MathF.PI / 180f)) * System.MathF.Cos(HeadRise * System.MathF.PI / 180f)
            + Vector3.UnitY * System.MathF.Sin(HeadRise * System.MathF.PI / 180f);
        var tanX = 0.6352201f;
        // The radius is floored at 0.05 so a head with no own vertices still puts the eye in front
        // of the centre. fovY is in degrees, and fovY*PI/360 is half of it in radians. For
        // example, fovY 90 and radius 0.1 give 0.1 / (1 * 0.6352201 * 0.95) ≈ 0.166.
        var depth = System.MathF.Max(radius, 0.05f) / (System.MathF.Tan(fovY * System.MathF.PI / 360f) * tanX * HeadFill);
        return (center + direction * depth, center);
    }

    /// <summary>
    /// Lifts a dark RGBA picture in place: when the mean luma of its opaque pixels is below LiftBelow, solves
    /// the gamma (no lower than minGamma) that brings the mean to LiftTo and applies it; returns the gamma.
    /// </summary>
    public static float Lift(byte[] px, float minGamma = 0.3f)
    {
        var hist = new int[256];
        var tally = 0;
        float Mean(float l)
        {
            double m = 0;
            for (int i = 0; i < 256; i++) if (hist[i] > 0) m += hist[i] * System.Math.Pow(i / 255.0, l);
            return (float)(m / tally);
        }
        for (int p = 0; p < px.Length; p += 4)
        {
            // Only pixels with alpha of 128 or more count, so a transparent background doesn't
            // pull the mean down.
            if (px[p + 3] >= 128) hist[Luma(px, p)]++;
            tally += px[p + 3] >= 128 ? 1 : 0;
        }
        // With no opaque pixels the mean is undefined, so the picture is left as it is at gamma 1.
        if (tally == 0) return 1;
        if (Mean(1f) >= LiftBelow) return 1;
        float lo = minGamma, hi = 1f;
        for (int i = 0; i < 24; i++)
        {
            var m = (lo + hi) / 2;
            // Raising the exponent darkens values in 0..1, so Mean falls as the gamma grows. Too
            // bright means the gamma must rise. After 24 halvings of the 0.7-wide range the gamma
            // is within about 4e-8. If even minGamma can't reach LiftTo, the search settles on
            // minGamma.
            if (Mean(m) > LiftTo) lo = m; else hi = m;
        }
        var gamma = (lo + hi) / 2;
        var lut = new float[256]; // gamma out/in per luma, the ratio each channel is scaled by
        // lut[0] stays 0, which is what marks luma-0 pixels to be skipped below. Scaling all three
        // channels by one ratio keeps the hue. For example, luma 51 at gamma 0.5 becomes about
        // 114, a ratio of about 2.24.
        for (int i = 1; i < 256; i++) lut[i] = (float)(System.Math.Pow(i / 255.0, gamma) * 255 / i);
        for (int p = 0; p < px.Length; p += 4)
        {
            var r = lut[Luma(px, p)];
            if (r <= 0) continue; // black stays black
            // Each channel is rounded and capped at 255, since a strong ratio can push a saturated
            // channel past a byte.
            px[p] = (byte)System.Math.Min(255, (int)(px[p] * r + 0.5f));
            px[p + 1] = (byte)System.Math.Min(255, (int)(px[p + 1] * r + 0.5f));
            px[p + 2] = (byte)System.Math.Min(255, (int)(px[p + 2] * r + 0.5f));
        }
        return gamma;
    }

    /// <summary>
    /// These are the Rec. 601 weights. The +0.5 rounds, and the cap keeps float error off index
    /// 256.
    /// </summary>
    private static int Luma(byte[] px, int i) => System.Math.Min(255, (int)(0.299f * px[i] + 0.587f * px[i + 1] + 0.114f * px[i + 2] + 0.5f));
}
