// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Enums carry every member name the program uses.
namespace MphRead;

public enum BeamType : byte
{
    Power, VoltDriver, Missile, Battlehammer, Imperialist, Judicator, Magmaul, ShockCoil, OmegaCannon,
    Platform, Enemy,
    None = 0xFF,
    PowerBeam = Power, Omega = OmegaCannon,
}
