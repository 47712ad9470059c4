using MphRead;
using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// <summary>
/// A DS model's node tree as a skeleton: names and parents by node index, its poses sampled from the model's node
/// animations, and the world matrices a pose gives.
/// </summary>
public sealed class DsSkeleton
{
    public readonly string[] Names;
    public readonly int[] Parent;
    /// <summary>The model's scale: animated translations are stored scaled by it.</summary>
    public readonly Vector3 ModelScale;

    public DsSkeleton(Model model)
    {
        Names = model.Nodes.Select(n => n.Name).ToArray();
        Parent = model.Nodes.Select(n => n.ParentIndex).ToArray();
        ModelScale = model.Scale;
    }

    public int Count => Names.Length;

    public int IndexOf(string name) => Array.IndexOf(Names, name);

    /// <summary>
    /// Each node's scale, rotation (radians) and translation at a frame of the model's node animation: a node the
    /// animation names is marked animated and takes its values, the translation in the node's own units; the others
    /// keep their own. An animation the model lacks leaves every node at its own.
    /// </summary>
    public static void Sample(Model model, int animation, int frame, SkeletonPose pose)
    {
        IReadOnlyList<NodeAnimationGroup> groups = model.AnimationGroups.Node;
        NodeAnimationGroup? group = animation >= 0 && animation < groups.Count ? groups[animation] : null;
        for (int i = 0; i < model.Nodes.Count && i < pose.S.Length; i++)
        {
            RawNode raw = model.RawNodes[i];
            if (group != null && group.Animations.TryGetValue(model.Nodes[i].Name, out NodeAnimation a))
            {
                int n = group.FrameCount;
                pose.S[i] = new Vector3(model.InterpolateAnimation(group.Scales, a.ScaleLutIndexX, frame, a.ScaleBlendX, a.ScaleLutLengthX, n, false),
                    model.InterpolateAnimation(group.Scales, a.ScaleLutIndexY, frame, a.ScaleBlendY, a.ScaleLutLengthY, n, false),
                    model.InterpolateAnimation(group.Scales, a.ScaleLutIndexZ, frame, a.ScaleBlendZ, a.ScaleLutLengthZ, n, false));
                pose.R[i] = new Vector3(model.InterpolateAnimation(group.Rotations, a.RotateLutIndexX, frame, a.RotateBlendX, a.RotateLutLengthX, n, true),
                    model.InterpolateAnimation(group.Rotations, a.RotateLutIndexY, frame, a.RotateBlendY, a.RotateLutLengthY, n, true),
                    model.InterpolateAnimation(group.Rotations, a.RotateLutIndexZ, frame, a.RotateBlendZ, a.RotateLutLengthZ, n, true));
                pose.T[i] = new Vector3(model.InterpolateAnimation(group.Translations, a.TranslateLutIndexX, frame, a.TranslateBlendX, a.TranslateLutLengthX, n, false),
                    model.InterpolateAnimation(group.Translations, a.TranslateLutIndexY, frame, a.TranslateBlendY, a.TranslateLutLengthY, n, false),
                    model.InterpolateAnimation(group.Translations, a.TranslateLutIndexZ, frame, a.TranslateBlendZ, a.TranslateLutLengthZ, n, false))
                    / model.Scale;
                pose.Animated[i] = true;
            }
            else
            {
                pose.S[i] = raw.Scale.ToFloatVector();
                pose.R[i] = new Vector3(Angle(raw.AngleX), Angle(raw.AngleY), Angle(raw.AngleZ));
                pose.T[i] = raw.Position.ToFloatVector();
                pose.Animated[i] = false;
            }
        }
    }

    private static float Angle(ushort value) => value / 65536f * MathF.Tau;

    /// <summary>Each node's world matrix in a pose: scale, the X, Y and Z turns, the translation, then the parent's.</summary>
    public void Fk(SkeletonPose pose, Matrix4[] world)
    {
        var done = new bool[Count];
        for (int i = 0; i < Count; i++)
            Place(i, pose, world, done);
    }

    private void Place(int i, SkeletonPose pose, Matrix4[] world, bool[] done)
    {
        if (done[i])
            return;
        Matrix4 local = Matrix4.CreateScale(pose.S[i]) * Matrix4.CreateRotationX(pose.R[i].X)
            * Matrix4.CreateRotationY(pose.R[i].Y) * Matrix4.CreateRotationZ(pose.R[i].Z) * Matrix4.CreateTranslation(pose.T[i]);
        int p = Parent[i];
        if (p >= 0)
            Place(p, pose, world, done);
        world[i] = p >= 0 ? local * world[p] : local;
        done[i] = true;
    }
}
