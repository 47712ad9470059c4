// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine reads its numbered music table from the game's sound files, which the stand-in does not read:
// the table is empty.
namespace MphRead.Formats.Sound;

/// <summary>One slot of the numbered music table: the sequence and the mask of its tracks that play.</summary>
public readonly record struct MusicTrack(SeqId SeqId, ushort Tracks);

public static class SoundRead
{
    public static IReadOnlyList<MusicTrack> ReadInterMusicInfo() => [];
}
