// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Enums carry every member name the program uses.
namespace MphRead.Formats;

// UnkN names bit N.
[Flags]
public enum TestFlags
{
    None = 0, RayCast = 1, Hit = 1 << 1, Beams = 1 << 2, AffectsPlayers = 1 << 3, ForEntityRayCollision = 1 << 4,
    Unk13 = 1 << 13,
}
