// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A model as one user holds it, with what it plays.
namespace MphRead;

public class ModelInstance
{
    public ModelInstance(Model model) => Model = model;

    public Model Model { get; }
    public AnimationInfo AnimInfo { get; } = new();
    /// <summary>Whether the model stands in for one not yet chosen or not found.</summary>
    public bool IsPlaceholder { get; set; }

    /// <summary>Plays the model's node group of that index (none when it has no such group) in a slot, from frame 0.</summary>
    public void SetAnimation(int id, int slot, SetFlags flags, AnimFlags animFlags = AnimFlags.None)
    {
        IReadOnlyList<NodeAnimationGroup> groups = Model.AnimationGroups.Node;
        AnimInfo.Node.Group = id >= 0 && id < groups.Count ? groups[id] : null;
        AnimInfo.Index[slot] = id;
        AnimInfo.FrameCount[slot] = AnimInfo.Node.Group?.FrameCount ?? 1;
        AnimInfo.Frame[slot] = 0;
    }
}
