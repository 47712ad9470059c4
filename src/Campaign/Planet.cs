namespace MphRecomp.Campaign;

// The story's planets in area order: planet p holds areas 2p and 2p + 1, and its value is its bit index.
public enum Planet
{
    Alinos,
    CelestialArchives,
    VesperDefenseOutpost,
    Arcterra,
    Oubliette,
}
