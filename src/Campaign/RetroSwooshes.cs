/*
 * PlanetInfo is an immutable, constructor-filled record of a planet's id, name, landing room and
 * two area numbers. PlanetStatus pairs one with init-only progress counts and per-area states, set
 * once in an object initializer.
 */
using MphRead;
using MphRecomp.Import.Retro;
using static MphRecomp.Import.Retro.Part;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

public sealed class PlanetInfo
{
    public Planet Id { get; }
    public string Name { get; }
    public string LandingRoom { get; }
    public int LandingRoomId { get; }
    public int FirstArea { get; }
    public int AreaCount { get; }

    public PlanetInfo(Planet id, string name, string landingRoom, int landingRoomId, int firstArea,
        int areaCount)
    {
        Id = id;
        Name = name;
        LandingRoom = landingRoom;
        LandingRoomId = landingRoomId;
        FirstArea = firstArea;
        AreaCount = areaCount;
    }
}

public sealed class PlanetStatus
{
    /// <summary>
    /// Defaults to null with the warning suppressed, so every initializer must set it or readers
    /// will meet null.
    /// </summary>
    public PlanetInfo Planet { get; init; } = null!;
    public bool Unlocked { get; init; }
    public bool Visited { get; init; }
    public int Octoliths { get; init; }
    public int OctolithTotal { get; init; }
    public int Artifacts { get; init; }
    public int ArtifactTotal { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a status built without areas can still be iterated.
    /// </summary>
    public AreaState[] Areas { get; init; } = Array.Empty<AreaState>();
}
