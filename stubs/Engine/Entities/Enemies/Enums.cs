// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Enums carry every member name the program uses.
namespace MphRead.Entities.Enemies;

[Flags]
public enum GoreaArmFlags
{
    Dead = 1,
}
