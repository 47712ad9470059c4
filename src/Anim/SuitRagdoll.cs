using System;
using System.Collections.Generic;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// a suit skeleton posed from the corpse's 11 driver bones instead of its own motion data. pose(): per driver, rest point + (current driver's start - rest point) · that driver's rotation. the root's anchor follows its own driver's current point, so the whole tree follows the corpse - translation as well.
///
/// lengths, when given, stretches each part's rest arrow by that factor.
public sealed class SuitRagdoll
{
    private readonly Matrix4 _model;
    private readonly Matrix4 _modelInv;
    private readonly Matrix4[] _rest;            // world rest pose per part, model-scaled - the skeleton's rest matrices composed down its parent links
    private readonly int[] _driver;              // per part, the driver it hangs from (its own, or its nearest ancestor's)
    private readonly Vector3[] _anchor;          // per driver, its joint in the ragdoll's rest pose
    private readonly float[] _give;              // per driver, how much of the corpse's chain stretch it carries
    private readonly Vector4[]? _lay;            // per driver, the spin that lays the suit's arrow onto the corpse's limb (unit axis, angle; null: none)
    private const float LayTicks = 12;           // the lay is in full by this
    private readonly (int Ankle, int Toe, int Knee, int[] Foot)[]? _feet;         // feet to lift off the floor (null: follow the corpse)
    private const float PinTicks = 20;            // the root's rest offset is gone by this
    private readonly bool[]? _ground;            // per part, whether it counts toward the floor check
    public readonly bool Ok;                     // constructed
    public readonly string? Missing;             // not constructed, this bone isn't in the suit

    // per part: did the puppet animate it (its transform off the bone's rest is not identity)
    public readonly bool[] Animated;

    /// <summary>
    /// reused scratch for each Pose call, sized for the 11 drivers, so one instance can't pose from
    /// two threads at once.
    /// </summary>
    private readonly Vector3[] _anchorNow = new Vector3[11];
    private readonly Matrix3[] _turn = new Matrix3[11];
    private readonly Matrix3[] _laid = new Matrix3[11];

    public SuitRagdoll(PlayerRagdoll doll, DsSkeleton skel, float[]? lengths, Vector3?[]? offsets, Matrix4 model)
    {
        int count = skel.Count;
        _model = model;
        _modelInv = model.Inverted();
        _rest = new Matrix4[count];
        _driver = new int[count];
        _anchor = new Vector3[PlayerRagdoll.DriverBones.Length];
        _give = new float[PlayerRagdoll.DriverBones.Length];
        Animated = new bool[count];
        // each part's rest matrix relative to the puppet's placement
        Model puppet = doll.Models[0];
        Matrix4[] puppetRest = doll.Rest[0];
        Matrix4 dollInv = doll.Placement.Inverted();
        Matrix4[] arrow = new Matrix4[count];
        for (int i = 0; i < count; i++)
        {
            int node = puppet.GetNodeIndexByName(skel.Names[i]);
            if (node < 0 || node >= puppetRest.Length)
            {
                Missing = skel.Names[i];
                return;
            }
            arrow[i] = puppetRest[node] * dollInv;
            // more than 1e-4 off the identity in any element counts as moved.
            Animated[i] = !Near(arrow[i], Matrix4.Identity);
        }
        // compose down the hierarchy in depth order, parents before their children
        int[] depth = new int[count];
        int[] order = new int[count];
        for (int i = 0; i < count; i++)
        {
            order[i] = i;
            for (int p = skel.Parent[i]; p >= 0; p = skel.Parent[p])
            {
                depth[i]++;
            }
        }
        // sorts order by depth, so every parent is composed before its children read
        // local[parent].
        Array.Sort(depth, order);
        Matrix4[] local = new Matrix4[count];
        Vector3 s = skel.ModelScale;
        foreach (int i in order)
        {
            int parent = skel.Parent[i];
            if (!Animated[i])
            {
                // its identity passes unchanged to its children, which compose onto it.
                local[i] = Matrix4.Identity;            // one the puppet's animation doesn't move keeps its bone's rest
                continue;
            }
            // the part's transform relative to its parent, in OpenTK's row-vector order.
            Matrix4 a = parent >= 0 ? arrow[i] * arrow[parent].Inverted() : arrow[i];
            if (offsets != null && offsets.Length > i && offsets[i] is { } off)  // the limb's own offset, in its parent's terms, unscaled by the model
            {
                // divided per axis by ModelScale. E.g. a scale of 2 turns an offset X of 1 into
                // 0.5.
                a.Row3.Xyz = new Vector3(off.X / s.X, off.Y / s.Y, off.Z / s.Z);
            }
            else if (lengths != null && lengths.Length > i)
            {
                // only the translation row is scaled, so the part's own rotation is untouched.
                a.Row3.Xyz *= lengths[i];   // the corpse bigger or smaller along the limb
            }
            local[i] = parent >= 0 ? a * local[parent] : a;
        }
        for (int i = 0; i < count; i++)
        {
            _rest[i] = local[i] * model;
        }
        // driver: own name, else the nearest ancestor's
        for (int i = 0; i < count; i++)
        {
            // a part with no named driver anywhere up its chain keeps the default 0, the root
            // driver.
            for (int p = i; p >= 0; p = skel.Parent[p])
            {
                int driverIndex = PlayerRagdoll.DriverOf(skel.Names[p]);
                if (driverIndex < 0)
                {
                    continue;
                }
                _driver[i] = driverIndex;
                break;
            }
        }
        // anchors: the driver's start point carried through the puppet bone's inverse rest into the ragdoll's own rest; a bone the puppet doesn't move keeps the start point
        for (int i = 0; i < _anchor.Length; i++)
        {
            int boneIndex = skel.IndexOf(PlayerRagdoll.DriverBone(i));
            Vector3 driverStart = doll.Start[PlayerRagdoll.DriverPoint(i)];
            int node = boneIndex >= 0 ? puppet.GetNodeIndexByName(skel.Names[boneIndex]) : -1;
            // the puppet's start point is mapped into the bone's local space, then out through the
            // suit's rest.
            _anchor[i] = boneIndex >= 0 && Animated[boneIndex] ? Point(Point(driverStart, puppetRest[node].Inverted()), _rest[boneIndex]) : driverStart;
        }
        Gives(doll);
        Ok = true;
    }

    /// a suit whose bones are given directly as rest matrices with their parent links and names
    public SuitRagdoll(PlayerRagdoll doll, Matrix4[] bones, int[] parent, string[] dsName, Matrix4 model)
    {
        int count = bones.Length;
        _model = model;
        _modelInv = model.Inverted();
        _rest = new Matrix4[count];
        _driver = new int[count];
        _anchor = new Vector3[PlayerRagdoll.DriverBones.Length];
        _give = new float[PlayerRagdoll.DriverBones.Length];
        Animated = new bool[count];
        _ground = new bool[count];
        for (int i = 0; i < count; i++)
        {
            _rest[i] = bones[i] * model;
            Animated[i] = true;
            // the root and parts at the identity don't count toward the floor.
            _ground[i] = parent[i] >= 0 && !Near(bones[i], Matrix4.Identity);
        }
        // the driver points are the rest poses' own joints - the first bone named for each driver
        int[] at = new int[PlayerRagdoll.DriverBones.Length];
        Array.Fill(at, -1);
        for (int i = 0; i < count; i++)
        {
            int driverIndex = DriverOfBone(dsName, i);
            // when several bones name one driver, the first one wins.
            if (driverIndex >= 0 && at[driverIndex] < 0)
            {
                at[driverIndex] = i;
            }
        }
        for (int k = 0; k < at.Length; k++)
        {
            if (at[k] < 0)
            {
                // Ok stays false, so Pose writes nothing.
                Missing = PlayerRagdoll.DriverBone(k);
                return;
            }
            _anchor[k] = _rest[at[k]].Row3.Xyz;
        }
        // the lay: per limb one spin that turns the suit's arrow from the joint to its child onto the corpse's
        _lay = new Vector4[11];
        foreach ((string boneName, string childName, int point) in _limbs)
        {
            int bone = PlayerRagdoll.DriverOf(boneName);
            int child = Array.FindIndex(dsName, x => x == childName);
            // dsName may be longer than the bone list.
            if (bone < 0 || child < 0 || child >= count)
            {
                continue;
            }
            Vector3 want = _rest[child].Row3.Xyz - _anchor[bone];   // the joint into the limb point
            Vector3 got = doll.Start[point] - doll.Start[PlayerRagdoll.DriverPoint(bone)];
            // a zero-length arrow leaves _lay[bone] all zero, and a zero angle gives the identity,
            // so that limb gets no lay.
            if (want.LengthSquared < 1e-8f || got.LengthSquared < 1e-8f)
            {
                continue;
            }
            want.Normalize();
            got.Normalize();
            Vector3 cross = Vector3.Cross(want, got);
            float len = cross.Length;
            float dot = Vector3.Dot(want, got);
            if (len < 1e-5f)
            {
                continue;   // straight already
            }
            // atan2 of |cross| and dot stays accurate near 0 and π. E.g. perpendicular arrows give
            // 1 and 0, so π/2.
            _lay[bone] = new Vector4(cross / len, MathF.Atan2(len, dot));
        }
        // driver: own, else up
        for (int i = 0; i < count; i++)
        {
            for (int p = i; p >= 0 && p < count; p = parent[p])
            {
                int driverIndex = DriverOfBone(dsName, p);
                if (driverIndex < 0)
                {
                    continue;
                }
                _driver[i] = driverIndex;
                break;
            }
        }
        List<(int Ankle, int Toe, int Knee, int[] Foot)> pins = new();
        // each foot: the parts under the ankle, the farthest of them taken as the toe
        (string Ankle, string Knee)[] limbPoints = { ("L_ankle", "L_knee"), ("R_ankle", "R_knee") };
        foreach ((string ankleName, string kneeName) in limbPoints)
        {
            int a = Array.FindIndex(dsName, x => x == ankleName);
            // every knee driver has a bone here, since a missing driver already returned above.
            int k0 = at[PlayerRagdoll.DriverOf(kneeName)];
            if (a < 0 || a >= count || k0 < 0)
            {
                continue;
            }
            List<int> foot = new List<int>();
            int toe = -1;
            float reach = 0;
            for (int i = 0; i < count; i++)
            {
                int p = i;
                // climbs until the ankle or the top, so the foot includes the ankle itself at
                // distance 0.
                for (; p >= 0 && p < count && p != a; p = parent[p])
                {
                }
                if (p != a)
                {
                    continue;
                }
                foot.Add(i);
                float far = (_rest[i].Row3.Xyz - _rest[a].Row3.Xyz).Length;
                if (far > reach)
                {
                    reach = far;
                    toe = i;
                }
            }
            // a foot whose farthest part lies within 0.05 of the ankle gets no lift.
            if (toe < 0 || reach <= 0.05f)
            {
                continue;
            }
            pins.Add((a, toe, k0, foot.ToArray()));
        }
        _feet = pins.ToArray();
        Gives(doll);
        Ok = true;
    }

    private static int DriverOfBone(string[] dsName, int i)   // the driver named by bone i, if any
    {
        if (i < dsName.Length && dsName[i] is { } name)
        {
            return PlayerRagdoll.DriverOf(name);
        }
        return -1;
    }

    private void Gives(PlayerRagdoll doll)
    {
        // starts at 1 because driver 0 is the root with no parent; _give[0] stays 0 and is never
        // read.
        for (int k = 1; k < _anchor.Length; k++)
        {
            int up = PlayerRagdoll.DriverUp(k);
            float port = (doll.Start[PlayerRagdoll.DriverPoint(k)] - doll.Start[PlayerRagdoll.DriverPoint(up)]).Length;
            // e.g. a suit span of 0.6 over a corpse span of 0.5 gives 1.2; coincident corpse
            // points give 1. With a lay it is capped at 1, so the chain stretches and never
            // shrinks a limb.
            _give[k] = port > 1e-4f ? (_anchor[k] - _anchor[up]).Length / port : 1f;   // the suit's span over the corpse's
            if (_lay != null)
            {
                _give[k] = MathF.Min(_give[k], 1);
            }
        }
    }

    public Matrix4 Model => _model;

    /// the pose, corpse-driven: world transforms for every part, each turned about its driver's anchor and moved to that anchor's current point. nothing written when not Ok. with ground parts, the whole pose is raised so they stay above the corpse's lowest point.
    public bool Pose(PlayerRagdoll doll, Matrix4[] world)
    {
        Span<Matrix3> turned = _turn;
        // a world array shorter than the part count gives false with nothing written.
        if (!Ok || world.Length < _rest.Length || !doll.Turns(turned))
        {
            return false;
        }
        // e.g. LetGo 6 gives w 0.5; from 12 ticks on it is 1.
        float w = MathF.Min(1, doll.LetGo / LayTicks);
        // each driver turns by its lay on top of the corpse's rotation, eased in
        if (_lay != null)
        {
            for (int i = 0; i < turned.Length; i++)
            {
                // the lay is applied first in row-vector order, then the corpse's turn. w eases it
                // from none to all.
                _laid[i] = Turn(_lay[i].Xyz, _lay[i].W * w) * _turn[i];
            }
            turned = _laid;
        }
        int rootPoint = PlayerRagdoll.DriverPoint(0);
        // e.g. LetGo 10 gives cling 0.5, and from 20 ticks on the root sits on the corpse's point.
        float cling = _lay != null ? 1 - MathF.Min(1, doll.LetGo / PinTicks) : 1;   // with a lay, the root's rest offset eases out
        _anchorNow[0] = doll.Pos[rootPoint] + RowMul(_anchor[0] - doll.Start[rootPoint], turned[0]) * cling;
        for (int i = 1; i < _anchorNow.Length; i++)
        {
            int up = PlayerRagdoll.DriverUp(i);
            int point = PlayerRagdoll.DriverPoint(i);
            int upPoint = PlayerRagdoll.DriverPoint(up);
            // the corpse's chain stretch between the two points beyond what its parent's turn explains
            Vector3 chain = doll.Pos[point] - doll.Pos[upPoint] - RowMul(doll.Start[point] - doll.Start[upPoint], _turn[up]);
            // this reads _anchorNow[up], so it is only right when the parent driver is filled
            // earlier in this loop.
            _anchorNow[i] = _anchorNow[up] + RowMul(_anchor[i] - _anchor[up], turned[up]) + chain * _give[i];
        }
        for (int i = 0; i < _rest.Length; i++)
        {
            int driverIndex = _driver[i];
            Matrix3 turn = turned[driverIndex];
            Matrix4 rot = new Matrix4(new Vector4(turn.Row0, 0), new Vector4(turn.Row1, 0), new Vector4(turn.Row2, 0), Vector4.UnitW);
            Matrix4 m = _rest[i];
            // moves the part into its driver's anchor frame, turns it, then sets it on the
            // anchor's current point.
            m.Row3.Xyz -= _anchor[driverIndex];
            m = m * rot;
            m.Row3.Xyz += _anchorNow[driverIndex];
            world[i] = m;
        }
        if (_feet != null)
        {
            foreach ((int ankle, int toe, int knee, int[] foot) in _feet)
            {
                // lifted before the floor raise, so the raise sees the lifted feet.
                Lift(world, ankle, toe, knee, foot, w);
            }
        }
        if (_ground != null)
        {
            float height = float.MaxValue;
            float low = float.MaxValue;
            foreach (Vector3 pos in doll.Pos)
            {
                height = MathF.Min(height, pos.Y);
            }
            for (int i = 0; i < _rest.Length; i++)
            {
                if (_ground[i])
                {
                    low = MathF.Min(low, world[i].Row3.Y);
                }
            }
            // lifts the lowest ground part to 0.08 below the corpse's lowest point, only upward,
            // eased by w. E.g. a corpse low of 0.2 and a part at 0 raise by 0.12 at w 1. With no
            // ground parts low stays MaxValue and nothing moves.
            float raise = (height - 0.08f - low) * w;
            if (raise > 0)
            {
                for (int i = 0; i < _rest.Length; i++)
                {
                    world[i].Row3.Y += raise;
                }
            }
        }
        for (int i = 0; i < _rest.Length; i++)
        {
            // the result is in the model's own space, undoing the model transform applied to
            // _rest.
            world[i] *= _modelInv;
        }
        return true;
    }

    private static readonly (string Bone, string Child, int Point)[] _limbs =
        { ("Spine_2", "Head_1", 2),
          ("L_shoulder", "L_elbow", 4), ("L_elbow", "L_wrist", 5),
          ("R_shoulder", "R_elbow", 7), ("R_elbow", "R_wrist", 8),
          ("L_hip", "L_knee", 10), ("L_knee", "L_ankle", 11),
          ("R_hip", "R_knee", 13), ("R_knee", "R_ankle", 14) };

    // turns the foot about the ankle, on the axis across toe and shin, until the toe clears the floor - by w of that turn
    private static void Lift(Matrix4[] world, int ankle, int toe, int knee, int[] foot, float w)
    {
        if (w <= 0)
        {
            return;
        }
        Vector3 a = world[ankle].Row3.Xyz;
        Vector3 t = world[toe].Row3.Xyz - a;
        // a toe within 0.05 below the ankle is left as posed.
        if (t.Y >= -0.05f)
        {
            return;   // the toe isn't below the ankle
        }
        Vector3 up = a - world[knee].Row3.Xyz;   // from the knee to the ankle
        float len = t.Length;
        if (up.LengthSquared < 1e-8f || len < 1e-4f)
        {
            return;
        }
        up.Normalize();
        // turning t about t × up by a positive angle swings it toward up.
        Vector3 axis = Vector3.Cross(t / len, up);
        float cross = axis.Length;
        if (cross < 1e-4f)
        {
            return;   // toe and shin in line: no axis to turn about
        }
        axis /= cross;
        float total = MathF.Atan2(cross, Vector3.Dot(t / len, up));
        // when the full turn clears the toe, search for the smallest turn that still does
        float angle = total;
        // the full turn lines the toe up with the knee-to-ankle direction. When that clears the
        // floor, 12 halvings find the least turn in [0, total] that still does, to within
        // total/4096. E.g. for π/2 that is about 0.0004 rad.
        if (RowMul(t, Turn(axis, total)).Y >= -0.05f)
        {
            float below = 0;
            float above = total;
            for (int n = 0; n < 12; n++)
            {
                float mid = (below + above) * 0.5f;
                if (RowMul(t, Turn(axis, mid)).Y < -0.05f)
                {
                    below = mid;
                }
                else
                {
                    above = mid;
                }
            }
            angle = above;
        }
        Matrix3 turn = Turn(axis, angle * w);
        Matrix4 rot = new Matrix4(new Vector4(turn.Row0, 0), new Vector4(turn.Row1, 0), new Vector4(turn.Row2, 0), Vector4.UnitW);
        foreach (int part in foot)
        {
            Matrix4 m = world[part];
            // the foot turns about the ankle's current point.
            m.Row3.Xyz -= a;
            m *= rot;
            m.Row3.Xyz += a;
            world[part] = m;
        }
    }

    private static Matrix3 Turn(Vector3 axis, float angle)   // rotation about a unit axis, for row vectors
    {
        // exact identity; a zero axis with a zero angle also gives it.
        if (angle == 0)
        {
            return Matrix3.Identity;
        }
        float c = MathF.Cos(angle);
        float s = MathF.Sin(angle);
        // each row is a basis vector turned about the axis, so v times the matrix turns v.
        Vector3 Row(Vector3 e) => e * c + Vector3.Cross(axis, e) * s + axis * (Vector3.Dot(axis, e) * (1 - c));
        return new Matrix3(Row(Vector3.UnitX), Row(Vector3.UnitY), Row(Vector3.UnitZ));
    }

    private static Vector3 RowMul(Vector3 v, in Matrix3 m) => v.X * m.Row0 + v.Y * m.Row1 + v.Z * m.Row2;

    private static Vector3 Point(Vector3 v, in Matrix4 m) => (new Vector4(v, 1) * m).Xyz;

    private static bool Near(in Matrix4 a, in Matrix4 b)
    {
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                if (MathF.Abs(a[i, j] - b[i, j]) > 1e-4f)
                {
                    return false;
                }
            }
        }
        return true;
    }
}
