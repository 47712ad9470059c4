namespace MphRecomp.Campaign;

// One area of a planet, as PlanetStatus lists it.
public sealed class AreaState
{
}
