using MphRead;
using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// <summary>
/// A dead player's body let go: 15 points at its joints (pelvis, chest, head, and each shoulder, elbow, wrist, hip,
/// knee and ankle) that fall under gravity, held apart by the bones between them and stopped by the floor. Its 11
/// drivers are the bones a suit hangs from (<see cref="SuitRagdoll"/>): each has a point it turns about, the driver it
/// hangs under, and a turn from how its points have moved since the start.
/// </summary>
public sealed class PlayerRagdoll
{
    /// <summary>The driver bones, each listed after the one it hangs under.</summary>
    public static readonly string[] DriverBones =
        ["Pelvis", "Spine_2", "Head_1", "L_shoulder", "L_elbow", "R_shoulder", "R_elbow", "L_hip", "L_knee", "R_hip", "R_knee"];

    // the points, by the bone each sits at
    private static readonly string[] PointBones =
        ["Pelvis", "Spine_2", "Head_1", "L_shoulder", "L_elbow", "L_wrist", "R_shoulder", "R_elbow", "R_wrist",
         "L_hip", "L_knee", "L_ankle", "R_hip", "R_knee", "R_ankle"];

    // per driver: its point, the point its limb runs to, and the driver it hangs under
    private static readonly (int Point, int Tip, int Up)[] Drivers =
        [(0, 1, -1), (1, 2, 0), (2, 2, 1), (3, 4, 1), (4, 5, 3), (6, 7, 1), (7, 8, 5), (9, 10, 0), (10, 11, 7), (12, 13, 0), (13, 14, 9)];

    // the bones, and the braces that keep the chest and hips rigid
    private static readonly (int A, int B)[] Sticks =
        [(0, 1), (1, 2), (1, 3), (3, 4), (4, 5), (1, 6), (6, 7), (7, 8), (0, 9), (9, 10), (10, 11), (0, 12), (12, 13), (13, 14),
         (3, 6), (9, 12), (0, 3), (0, 6), (1, 9), (1, 12)];

    private const float Gravity = -9.8f, Tick = 1 / 60f, Damping = 0.99f;
    private const int Passes = 8;

    /// <summary>The body's models (the first is the one the points come from) and their node matrices at death.</summary>
    public readonly Model[] Models;
    public readonly Matrix4[][] Rest;
    /// <summary>Where the body stood: its model matrix.</summary>
    public readonly Matrix4 Placement;
    /// <summary>The points at death, and now.</summary>
    public readonly Vector3[] Start, Pos;
    /// <summary>Ticks since it was let go.</summary>
    public float LetGo { get; private set; }

    private readonly Vector3[] _last;
    private readonly float[] _length;
    private readonly float _floor;

    /// <summary>
    /// The body of model, its nodes at death at rest (world matrices), standing at placement, thrown at push (units a
    /// second) above a floor at that height. Throws when the model lacks a point's bone.
    /// </summary>
    public PlayerRagdoll(Model model, Matrix4[] rest, Matrix4 placement, Vector3 push, float floor)
    {
        Models = [model];
        Rest = [rest];
        Placement = placement;
        _floor = floor;
        Start = new Vector3[PointBones.Length];
        for (int i = 0; i < Start.Length; i++)
        {
            int node = model.GetNodeIndexByName(PointBones[i]);
            if (node < 0 || node >= rest.Length)
                throw new ArgumentException($"{model.Name} has no {PointBones[i]}");
            Start[i] = rest[node].Row3.Xyz;
        }
        Pos = (Vector3[])Start.Clone();
        _last = Start.Select(p => p - push * Tick).ToArray();
        _length = Sticks.Select(s => (Start[s.B] - Start[s.A]).Length).ToArray();
    }

    public static int DriverOf(string bone) => Array.IndexOf(DriverBones, bone);

    public static string DriverBone(int driver) => DriverBones[driver];

    public static int DriverPoint(int driver) => Drivers[driver].Point;

    public static int DriverUp(int driver) => Drivers[driver].Up;

    /// <summary>One tick: the points carry on and fall, then the bones and the floor hold them.</summary>
    public void Step()
    {
        for (int i = 0; i < Pos.Length; i++)
        {
            Vector3 moved = (Pos[i] - _last[i]) * Damping;
            _last[i] = Pos[i];
            Pos[i] += moved + new Vector3(0, Gravity * Tick * Tick, 0);
        }
        for (int pass = 0; pass < Passes; pass++)
        {
            for (int s = 0; s < Sticks.Length; s++)
            {
                (int a, int b) = Sticks[s];
                Vector3 d = Pos[b] - Pos[a];
                float len = d.Length;
                if (len < 1e-6f)
                    continue;
                Vector3 fix = d * ((len - _length[s]) / len * 0.5f);
                Pos[a] += fix;
                Pos[b] -= fix;
            }
            for (int i = 0; i < Pos.Length; i++)
            {
                if (Pos[i].Y < _floor)
                    Pos[i].Y = _floor;
            }
        }
        LetGo++;
    }

    /// <summary>
    /// Each driver's turn since the start, for row vectors: the pelvis and chest by their whole frame (up the spine
    /// and across the hips or shoulders), the head with the chest, a limb by the least turn that lays its bone where
    /// it now lies after its parent's turn. False when a frame has folded flat.
    /// </summary>
    public bool Turns(Span<Matrix3> turns)
    {
        for (int k = 0; k < Drivers.Length; k++)
        {
            (int point, int tip, int up) = Drivers[k];
            if (k < 2)
            {
                (int a, int b) = k == 0 ? (9, 12) : (3, 6);
                if (!Frame(Start, point, tip, a, b, out Matrix3 from) || !Frame(Pos, point, tip, a, b, out Matrix3 to))
                    return false;
                turns[k] = Matrix3.Transpose(from) * to;
            }
            else if (point == tip)
                turns[k] = turns[up];
            else
                turns[k] = turns[up] * Align((Start[tip] - Start[point]) * turns[up], Pos[tip] - Pos[point]);
        }
        return true;
    }

    // rows: along the bone, across it toward b, and square to both
    private static bool Frame(Vector3[] p, int point, int tip, int a, int b, out Matrix3 frame)
    {
        Vector3 along = p[tip] - p[point];
        Vector3 across = p[b] - p[a];
        Vector3 third = Vector3.Cross(along, across);
        frame = default;
        if (along.LengthSquared < 1e-10f || third.LengthSquared < 1e-10f)
            return false;
        along.Normalize();
        third.Normalize();
        frame = new Matrix3(along, Vector3.Cross(third, along), third);
        return true;
    }

    // the least turn taking a's direction to b's
    private static Matrix3 Align(Vector3 a, Vector3 b)
    {
        Vector3 axis = Vector3.Cross(a, b);
        float sin = axis.Length, cos = Vector3.Dot(a, b);
        if (sin < 1e-8f)
            return Matrix3.Identity;
        return Matrix3.CreateFromAxisAngle(axis, MathF.Atan2(sin, cos));
    }
}
