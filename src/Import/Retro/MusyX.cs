namespace MphRecomp.Import.Retro;

// The MusyX side of the game's sounds: the sound lookup table that turns a game sound id into a
// sound group's sfx number, and the WAV files the rendered sounds are written to.
public static class MusyX
{
    /// <summary>The lookup table: a count, then one 16-bit sfx number per sound id; -1 where a
    /// sound id has none.</summary>
    public static short[] Lookup(byte[] b)
    {
        int n = Be.I32(b, 0);
        if (n < 0 || 4 + 2L * n > b.Length) throw new InvalidDataException($"sound lookup table: {n} entries in {b.Length} bytes");
        var t = new short[n];
        for (int i = 0; i < n; i++) t[i] = Be.I16(b, 4 + 2 * i);
        return t;
    }

    /// <summary>The sfx number of a sound id, or -1 when the table has none for it.</summary>
    public static int Translate(short[] table, uint id) => id < (uint)table.Length ? table[id] : -1;

    /// <summary>A mono 16-bit PCM WAV file.</summary>
    public static void WriteWav(string path, short[] pcm, int rate)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + 2 * pcm.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(2 * rate); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(2 * pcm.Length);
        foreach (short s in pcm) w.Write(s);
    }
}
