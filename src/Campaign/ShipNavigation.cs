namespace MphRecomp.Campaign;

// Where the gunship can fly: each planet, the room it lands in and its areas.
public static class ShipNavigation
{
    // In Planet order, so Planets[(int)p] is p. Unit n's landing room is UNITn_LAND.
    public static readonly IReadOnlyList<PlanetInfo> Planets =
    [
        new(Planet.Alinos, "Alinos", "UNIT1_LAND", 27, 0, 2),
        new(Planet.CelestialArchives, "Celestial Archives", "UNIT2_LAND", 45, 2, 2),
        new(Planet.VesperDefenseOutpost, "Vesper Defense Outpost", "UNIT3_LAND", 65, 4, 2),
        new(Planet.Arcterra, "Arcterra", "UNIT4_LAND", 77, 6, 2),
        new(Planet.Oubliette, "Oubliette", "UNIT5_LAND", 89, 8, 1),
    ];

    public static PlanetInfo Get(Planet planet) => Planets[(int)planet];

    // null for a room no planet lands in
    public static PlanetInfo? ByLandingRoom(int roomId) => Planets.FirstOrDefault(p => p.LandingRoomId == roomId);
}
