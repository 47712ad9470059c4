// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The scene's models and effects: it draws nothing, so loading readies nothing and an effect spawns nothing.
using MphRead.Effects;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRead;

public partial class Scene
{
    public void LoadModel(Model model, bool rigidBody = false)
    {
    }

    public void LoadEffect(int effectId, bool firstHunt = false)
    {
    }

    public void SpawnEffect(int effectId, Matrix4 transform, bool attached = false, EntityBase? owner = null)
    {
    }

    /// <summary>A cosmetic effect to follow, or null when none is spawned: the stand-in spawns none.</summary>
    public EffectElementEntry? HostSpawnCosmeticEffect(int effectId, Matrix4 transform) => null;
}
