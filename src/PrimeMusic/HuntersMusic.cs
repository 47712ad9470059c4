using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Formats.Sound;

namespace MphRecomp.PrimeMusic;

/// <summary>
/// Prime Hunters songs. Each entry is a name, a number and whether that number is a plain
/// sequence id or a slot in MphRead's numbered music table.
/// </summary>
public static class HuntersMusic
{
    public const string Kind = "mph";

    /// <summary>
    /// The flag becomes Track.SeqOnly. When true, Seq is a plain sequence id; when false, it is a
    /// slot in the numbered music table. The same number can mean different songs under the two
    /// flags, e.g. 34 and 33.
    /// </summary>
    private static readonly (string Name, int Seq, bool ShipOnly)[] s_songs =
    {
        ("MPHShadows", 17, false),
        ("MPHTheArchives", 1, false),
        ("MPHSpaceDecay", 59, false),
        ("MPHEnemies", 28, false),
        ("MPHPursuit", 30, false),
        ("MPHShipCelestial", 32, true),
        ("MPHAlinos", 13, false),
        ("MPHTheElders", 60, false),
        ("MPHMagmaDrop", 67, false),
        ("MPHShipAlinos", 31, true),
        ("MPHTheOutpost", 19, false),
        ("MPHWatching", 53, false),
        ("MPHShipVdo", 33, true),
        ("MPHDesolation", 48, false),
        ("MPHArcterra", 14, false),
        ("MPHDesolationMaze", 54, false),
        ("MPHShipArcterra", 34, true),
        ("MPHForeboding", 2, false),
        ("MPHGorea", 20, false),
        ("MPHOubliette", 34, false),
        ("MPHKanden", 3, false),
        ("MPHSpire", 37, false),
        ("MPHWeavel", 10, false),
        ("MPHSylux", 39, false),
        ("MPHNoxus", 7, false),
        ("MPHTrace", 41, false),
        ("MPHGuardians", 18, false),
        ("MPHCretaphid", 4, false),
        ("MPHSlench", 29, false),
        ("MPHDemonSpawn", 16, false),
        ("MPHAftermath", 5, false),
        ("MPHEscape", 55, false),
        ("MPHCelestialVs", 15, false),
        ("MPHAlinosVs", 12, false),
        ("MPHVdoVs", 33, false),
        ("MPHArcterraVs", 36, false),
        ("MPHIntro", 16, true),
        ("MPHMenu", 43, true),
        ("MPHResults", 6, true),
        ("MPHStory", 37, true),
        ("MPHTetraGalaxy", 4, true),
        ("MPHCredits", 65, false),
        ("MPHMenuUnused", 17, true),
    };

    /// <summary>
    /// Built on first access to All. Title falls back to the raw name when the catalog has no entry
    /// for it.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Track>> s_all = new(() =>
        s_songs.Select(s => new Track
        {
            Name = s.Name,
            Game = "mph",
            Source = Kind,
            Seq = s.Seq,
            SeqOnly = s.ShipOnly,
            Format = "seq",
            Title = MusicCatalog.Listed(s.Name) ? MusicCatalog.Label(s.Name) : s.Name,
        }).ToList());

    /// <summary>MphRead's own music table (`SoundRead.ReadInterMusicInfo`): the seq id and the
    /// track mask for each numbered slot.</summary>
    private static IReadOnlyList<MusicTrack>? s_info;

    public static IReadOnlyList<Track> All => s_all.Value;

    /// <summary>
    /// Case-insensitive match where the first entry wins; returns null when no name matches.
    /// </summary>
    public static Track? Find(string name)
        => All.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A plain sequence plays with every track; a numbered song is looked up in the music table,
    /// and a number outside it yields no sequence.
    /// </summary>
    public static (MphRead.SeqId Seq, ushort Tracks) Tune(Track t)
    {
        if (t.SeqOnly)
        {
            // ushort.MaxValue sets all 16 mask bits, so every track plays.
            return (((MphRead.SeqId)t.Seq), ushort.MaxValue);
        }
        // The table is read on the first numbered lookup and reused after that.
        s_info ??= SoundRead.ReadInterMusicInfo();
        if (t.Seq < 0 || t.Seq >= s_info.Count)
        {
            // The result for an out-of-range slot is sequence id -1 with an empty track mask.
            return (unchecked((MphRead.SeqId)(-1)), 0);
        }
        return ((s_info[t.Seq].SeqId), s_info[t.Seq].Tracks);
    }

    public static void PlayInGame(Track t)
    {
        if (t.SeqOnly)
        {
            MphRead.Music.PlaySeq((MphRead.SeqId)t.Seq, ushort.MaxValue);
        }
        else
        {
            // A numbered song is passed as its slot, not as a sequence id.
            MphRead.Music.PlayMusic((MphRead.MusicId)t.Seq);
        }
    }
}
