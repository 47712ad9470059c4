// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A spawned effect element and its particles, in scene seconds.
namespace MphRead.Effects;

public class EffectElementEntry
{
    public float CreationTime { get; init; }
    public bool Expired { get; init; }
    public IReadOnlyList<EffectParticle> Particles { get; init; } = Array.Empty<EffectParticle>();
}

public class EffectParticle
{
    public float CreationTime { get; init; }
    public float ExpirationTime { get; set; }
    public float Lifespan { get; set; }
}
