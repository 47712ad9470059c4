using System;
using System.Collections.Generic;
using System.IO;

namespace MphRecomp.Import.Retro3;

// Sound definition: a weighted entry list plus flags (bit 0 loops). Each entry names the
// sound asset (the tail of its unique id) and volume.
public sealed class Caud3
{
    public string Name = "";
    public uint Flags;
    public bool Loops => (Flags & 1) != 0;
    public readonly List<(ulong Id, float Volume, int Pitch, int Kind)> Entries = new();

    public static Caud3 Load(byte[] b)
    {
        if (System.Text.Encoding.Latin1.GetString(b, 0, 4) != "CAUD")
            throw new InvalidDataException("not a Corruption sound (CAUD)");
        var c = new Caud3();
        int o = 8;
        c.Name = Be.CString(b, o, out int n); o = n + 1;
        uint assets = Be.U32(b, o); o += 4;
        for (uint i = 0; i < assets; i++) { Be.CString(b, o, out n); o = n + 1; } // event names
        o += 16;
        c.Flags = Be.U32(b, o);                 // loop flag
        uint count = Be.U32(b, o + 4); o += 8;
        for (uint i = 0; i < count; i++)
        {
            int size = (int)Be.U32(b, o);
            int p = o + 4;
            // Volume sits at offset 28, so an entry needs at least 32 bytes. Pitch and kind need
            // 44 bytes and read as 0 in shorter entries.
            if (size < 32 || p + size > b.Length) throw new InvalidDataException(
                $"CAUD {c.Name}: entry {i} runs past the file");
            c.Entries.Add((Retro.Part.U64(b, p), Be.F32(b, p + 28),
                size >= 44 ? (int)Be.U32(b, p + 36) : 0,
                size >= 44 ? (int)Be.U32(b, p + 40) : 0));
            // Advancing by the declared size skips any extra bytes in an entry. An entry at 100
            // with size 44 puts the next one at 148.
            o = p + size;
        }
        return c;
    }
}
