using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>
/// The Brawl zero suit's bakes of its retargeted clips: straight (the hips' turn away from the way ahead taken out,
/// the legs with them for a walk taken raw, else the legs keeping where they point) and upright (the spine's lean taken
/// out, its heading kept); and, after each pose, the held gun (the right hand's hold node) pointing along the aim.
/// </summary>
public sealed class BrawlZeroSuitRig
{
    /// <summary>Whether the Samus move set plays the straight bakes, and the upright ones over them.</summary>
    public static bool Straight { get; set; } = true;
    public static bool Upright { get; set; }

    private readonly int _hips, _hold;
    private readonly int[] _legs, _spine;

    public BrawlZeroSuitRig(NativeBody body)
    {
        _hips = body.Bone("HipN");
        _hold = body.Bone("RHaveN");
        _legs = new[] { body.Bone("LLegJ"), body.Bone("RLegJ") }.Where(b => b >= 0).ToArray();
        _spine = new[] { body.Bone("BodyN"), body.Bone("BustN") }.Where(b => b >= 0).ToArray();
    }

    public string Describe() => $"straight {(Straight ? "on" : "off")}, upright {(Upright ? "on" : "off")}"
        + (_hips < 0 ? ", no hips to straighten" : "");

    public HdGun.Anim BakeUpright(NativeBody body, HdGun.Anim clip, string name) => Bake(body, clip, name, false, false, true);

    /// <summary>A copy of a clip under a new name, straightened and stood upright as asked; raw keeps the legs turning
    /// with the hips.</summary>
    public HdGun.Anim Bake(NativeBody body, HdGun.Anim clip, string name, bool straight, bool raw, bool upright)
    {
        HdGun g = body.Data;
        int n = g.BoneCount, stride = g.KeyStride;
        var anim = new HdGun.Anim
        {
            Name = name, Duration = clip.Duration, Tick = clip.Tick, Keys = clip.Keys, Frames = (float[])clip.Frames.Clone(),
        };
        var was = new Quaternion[n];
        var now = new Quaternion[n];
        for (int k = 0; k < clip.Keys; k++)
        {
            foreach (int b in g.Order)
            {
                int o = (k * n + b) * stride, p = g.Parent[b];
                var local = new Quaternion(clip.Frames[o], clip.Frames[o + 1], clip.Frames[o + 2], clip.Frames[o + 3]);
                Quaternion parentWas = p >= 0 ? was[p] : Quaternion.Identity, parentNow = p >= 0 ? now[p] : Quaternion.Identity;
                was[b] = parentWas * local;
                Quaternion world = parentNow * local;
                if (straight && b == _hips)
                    world = Yaw(-YawOf(was[b])) * was[b];
                else if (straight && !raw && _legs.Contains(b))
                    world = was[b];
                if (upright && _spine.Contains(b))
                    world = Yaw(YawOf(was[b]));
                now[b] = world;
                Quaternion set = (Quaternion.Invert(parentNow) * world).Normalized();
                (anim.Frames[o], anim.Frames[o + 1], anim.Frames[o + 2], anim.Frames[o + 3]) = (set.X, set.Y, set.Z, set.W);
            }
        }
        return anim;
    }

    /// <summary>Points the held gun along the player's aim: ahead, pitched by how far the facing rises.</summary>
    public void AfterPose(NativeBody body, PlayerEntity player)
    {
        if (_hold < 0)
            return;
        Matrix4 world = Matrix4.CreateRotationX(-MathF.Asin(Math.Clamp(player.FacingVector.Y, -1f, 1f)));
        world.Row3 = body.World[_hold].Row3;
        body.SetWorld(_hold, world);
    }

    // the heading of a turn: where it takes +Z, about the up axis
    private static float YawOf(Quaternion q)
    {
        Vector3 ahead = Vector3.Transform(Vector3.UnitZ, q);
        return MathF.Atan2(ahead.X, ahead.Z);
    }

    private static Quaternion Yaw(float angle) => Quaternion.FromAxisAngle(Vector3.UnitY, angle);
}
