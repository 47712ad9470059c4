using MphRead;
using MphRead.Entities;
using MphRecomp.Arenas;
using OpenTK.Mathematics;
namespace MphRecomp.Campaign;
public static partial class EnemyPlacement
{
    /// <summary>A spawner of ours: its node is the one at its position.</summary>
    public sealed class PlacedEnemySpawner : EnemySpawnEntity
    {
        public PlacedEnemySpawner(EnemySpawnEntityData data, Scene scene) : base(data, "", scene) { }

        public override void Initialize()
        {
            base.Initialize();
            // The node is looked up after base initialisation, from the placed position.
            NodeRef = PickupPlacement.NodeAt(_scene, Position);
        }
    }

    /// <summary>
    /// A First Hunt spawner we place ourselves.
    /// </summary>
    public sealed class PlacedFhEnemySpawner : FhEnemySpawnEntity
    {
        /// <summary>Waves: does not spawn until its turn comes.</summary>
        public bool Held { get; set; }

        public PlacedFhEnemySpawner(FhEnemySpawnEntityData data, Scene scene) : base(data, scene)
        {
            HostInMph = true;
        }

        public override void Initialize()
        {
            base.Initialize();
            // Same as the plain spawner: its node is the one at its position.
            NodeRef = PickupPlacement.NodeAt(_scene, Position);
        }

        /// <summary>
        /// While held, the base update is skipped entirely, so it neither spawns nor advances, and
        /// it still returns true.
        /// </summary>
        public override bool Process() => Held || base.Process();
    }
}
