// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's random numbers come from two state words; a recording starts from them and sets them back
// to play a match again. Nothing in the stand-in draws from them.
namespace MphRead;

public static class Rng
{
    public static uint Rng1 { get; private set; }
    public static uint Rng2 { get; private set; }

    public static void SetRng1(uint rng1) => Rng1 = rng1;

    public static void SetRng2(uint rng2) => Rng2 = rng2;
}
