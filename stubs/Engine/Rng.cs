// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine's seeded random numbers, replayable from their seeds.
namespace MphRead;

public static class Rng
{
    public static uint Rng1;
    public static uint Rng2;

    public static void SetRng1(uint value) => Rng1 = value;
    public static void SetRng2(uint value) => Rng2 = value;

    /// <summary>A number from 0 up to (not including) the bound, from the second seed's linear sequence.</summary>
    public static uint GetRandomInt2(uint bound)
    {
        Rng2 = Rng2 * 1664525 + 1013904223;
        return (uint)(((ulong)(Rng2 >> 16) * bound) >> 16);
    }
}
