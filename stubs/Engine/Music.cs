// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The engine plays a room's music through Music.RoomHost as the room loads, and the game's own songs through
// PlaySeq and PlayMusic; this stand-in has no sequencer and plays no sound, so no host of its own is set.
namespace MphRead;

/// <summary>What plays a room's music as the room loads; the program may stand in front of the engine's.</summary>
public interface IRoomMusicHost
{
    bool PlayRoom(int roomId, int track);
    void Stop(float fadeTime);
    void Tempo(ushort tempo, float time);
}

public static class Music
{
    /// <summary>The room-music host the engine calls as a room loads.</summary>
    public static IRoomMusicHost? RoomHost;

    /// <summary>Plays a sequence with the tracks the mask names.</summary>
    public static void PlaySeq(SeqId seq, ushort tracks)
    {
    }

    /// <summary>Plays a numbered song of the engine's music table.</summary>
    public static void PlayMusic(MusicId music)
    {
    }
}
