using MphRead;
using MphRecomp.Arenas;
using static MphRead.Music;

namespace MphRecomp.PrimeMusic;

/// <summary>The music in a match: in multiplayer, the track the picker names, or the arena's own track from the
/// library, plays in place of the room music; otherwise the game's own host plays it.</summary>
public sealed class MatchMusic : IRoomMusicHost
{
    /// <summary>The track the picker names: a track id, the shuffle, or '' -- the arena's own.</summary>
    public static string Choice { get; set; } = "";

    private readonly IMusicOutput _out;
    private readonly IRoomMusicHost _inner;
    private readonly Action<string> _log;
    /// <summary>
    /// Static, like s_last, so each Attach that replaces the host keeps the same draw history.
    /// </summary>
    private static readonly Random s_rng = new();

    /// <summary>The track that played last, so a shuffle doesn't draw it again.</summary>
    private static string s_last;

    /// <summary>The track ids the player has hidden.</summary>
    public static ICollection<string> Hidden { get; set; }

    /// <summary>The folder the imported tracks are in.</summary>
    public static string ImportRoot { get; set; }

    private MatchMusic(IMusicOutput output, IRoomMusicHost inner, Action<string> log) => (_out, _inner, _log) = (output, inner, log);

    /// <summary>Stands in front of the current room host, once.</summary>
    public static void Attach(IMusicOutput output, Action<string> log = null)
    {
        var write = output;
        // Attaching again wraps the inner host of the existing wrapper. Repeated calls never stack
        // wrappers, and the old instance's playing state is dropped.
        var upstream = RoomHost as MatchMusic;
        RoomHost = new MatchMusic(write, upstream != null ? upstream._inner : RoomHost, log);
    }

    private Track _playing;
    /// <summary>
    /// -1 matches no room, so the first PlayRoom always resolves a track.
    /// </summary>
    private int _room = -1;

    public bool PlayRoom(int roomId, int track)
    {
        if (GameState.Multiplayer)
        {
            if (roomId == _room && _playing != null) return true; // a new life, same map; the track runs on
            // RoomSong returns null whenever a choice is set. A chosen track that can't play
            // therefore falls to the inner host, not to the arena's default.
            var song = MusicLibrary.Resolve(Choice, ImportRoot, Hidden, s_last, s_rng) ?? RoomSong(roomId);
            if (song != null && Play(song))
            {
                _room = roomId;
                // Only shuffle draws move s_last. Playing a named track leaves the last draw in
                // place.
                if (Choice == MusicLibrary.Shuffle) s_last = song.Id; // the next draw leaves this one out
                return true;
            }
        }
        // In single player, with nothing resolved, or after a failed open, our track is stopped
        // before the inner host plays, so two never overlap.
        if (_playing != null) Stop(0f);
        return _inner?.PlayRoom(roomId, track) ?? false;
    }

    /// <summary>The arena's own track from the library, where no choice is made and its files can play.</summary>
    private static Track RoomSong(int roomId)
    {
        if (!(string.IsNullOrEmpty(Choice) && ImportRoot != null && MusicLibrary.On)) return null;
        var id = EchoesArena.All.FirstOrDefault(d => d.Id == roomId)?.Music;
        return id != null && MusicLibrary.Find(id) is { } track && TrackCatalog.Usable(ImportRoot, track) ? track : null;
    }

    /// <summary>A track onto the output, replacing what's playing; false where it won't open.</summary>
    private bool Play(Track song)
    {
        try
        {
            if (song.Hunters)
            {
                // Going from an imported track to a game song stops the output first. A game song
                // following a game song is left to the game.
                if (_playing is { Hunters: false }) _out.Stop(0f);
                HuntersMusic.PlayInGame(song);
                _playing = song;
                _log?.Invoke($"match music: {song.Title} (HUNTERS, {song.Id})");
                return true;
            }
            var stream = TrackCatalog.Open(ImportRoot, song);
            _out.Start(stream, song.Gain, 0.01f, 0f, 0f, true);
            _playing = song;
            _log?.Invoke($"match music: {song.Title} ({MusicLibrary.GameName(song.Game)}, {song.Id})");
            return true;
        }
        catch (Exception e) // a file that won't open leaves the arena's own music
        {
            _log?.Invoke($"match music: {song.Id} won't open ({e.Message}); the arena's own plays");
            return false;
        }
    }

    public void Stop(float fadeTime)
    {
        if (_playing != null)
        {
            if (!_playing.Hunters) _out.Stop(fadeTime); // the game's own song is stopped by the game
            _playing = null;
            // Resetting the room makes the next PlayRoom resolve afresh, even in the same room.
            _room = -1;
        }
        _inner?.Stop(fadeTime);
    }

    public void Tempo(ushort tempo, float time)
    {
        // Tempo changes go to the inner host only while none of our tracks plays.
        if (_playing == null) _inner?.Tempo(tempo, time);
    }
}
