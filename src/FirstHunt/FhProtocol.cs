using System.Buffers.Binary;
using MphRead;

namespace MphRecomp.FirstHunt;

// A relayed First Hunt game start: the mode, the level, the room name and, optionally,
// the host's network address.
public readonly record struct FhGameStart(FhMode Mode, int Level, string Room, string? Net = null);

// One single-player finish and its verdict: whether it failed, its score, frames and
// kills, the rank it took (-1 when unplaced) and whether it unlocked the movie. Travels
// as one space-separated line of numbers.
public sealed record FhTrainingResult(
    FhMode Mode, bool Failed, int Score, int DsFrames, int Kills, int Rank, bool MovieUnlocked)
{
    /// <summary>
    /// The field order must match the indices Parse reads.
    /// </summary>
    public string ToLine() => $"{(int)Mode} {(Failed ? 1 : 0)} {Score} {DsFrames} {Kills} {Rank} {(MovieUnlocked ? 1 : 0)}";

    public static FhTrainingResult? Parse(string line)
    {
        // Splitting on single spaces turns a doubled space into an empty field, which fails to
        // parse.
        var parts = line.Trim().Split(' ');
        if (parts.Length != 7) return null;
        var nums = new int[7];
        for (int i = 0; i < 7; i++)
            if (!int.TryParse(parts[i], out nums[i])) return null;
        // The mode keeps only its low byte (258 gives 2) and is not checked against defined modes.
        // Any nonzero flag reads as true.
        return new FhTrainingResult((FhMode)(byte)nums[0], nums[1] != 0, nums[2], nums[3], nums[4],
            nums[5], nums[6] != 0);
    }
}
