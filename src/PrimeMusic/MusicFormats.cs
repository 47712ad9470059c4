using MphRecomp.Import;
using MphRecomp.Import.Retro;

namespace MphRecomp.PrimeMusic;

/// <summary>The formats a track's files can be read as.</summary>
public static class MusicFormats
{
    /// <summary>Every container format a track can name.</summary>
    public static readonly string[] All = { "dsp", "rsf", "rs03", "fsb3" };

    /// <summary>The reader a format's files play from.</summary>
    public static IMusicStream Open(string format, byte[][] files, bool rsfLoops = true)
    {
        // A format must be added to All, Open and Looks together. The import rejects anything not
        // in All, and Open throws on anything it doesn't know.
        IMusicStream stream = format switch
        {
            "dsp" => DspMusic.FromDsp(files),
            "rsf" => new RsfMusic(One(files), rsfLoops),
            "rs03" => new Rs03Music(new RetroStream(One(files))),
            "fsb3" => DspMusic.FromFsb3(One(files)),
            _ => throw new NotSupportedException($"music format '{format}'")
        };
        return stream;
    }

    /// <summary>Whether the file is a format's.</summary>
    public static bool Looks(string format, byte[] file) => format switch
    {
        "dsp" => DspMusic.IsDsp(file),
        "rsf" => file.Length > 1024,
        "rs03" => RetroStream.IsRetroStream(file),
        "fsb3" => DspMusic.IsFsb3(file),
        _ => false
    };

    /// <summary>The one file a single-file format needs.</summary>
    private static byte[] One(byte[][] files) => files.Length == 1 ? files[0] : throw new ArgumentException("this format is one file a track", nameof(files));
}
