/*
 * Parses an "ARC" archive held in memory into a name, a version and a list of entries, each a
 * slice of the input bytes rather than a copy. Read walks the entry table from 0x40, where each
 * 32-byte entry header is followed directly by its data and the next header starts at the next
 * 32-byte boundary. DataOf then resolves entries that point at another entry instead of holding
 * their own bytes. BrawlBytes supplies the big-endian field readers, each of which checks bounds
 * first and throws InvalidDataException naming the field being read.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MphRecomp.Import.Brawl
{
    // One file of an "ARC" archive: its table position, kind, index, group, redirect, data offset and bytes.
    public sealed record BrawlArchiveEntry(int Number, int Kind, int Index, int Group, int Redirect, int Offset,
                                           ReadOnlyMemory<byte> Data)
    {
        /// <summary>
        /// Size of this entry's own bytes as given in its header; for a redirecting entry this is
        /// not the size of the target's data.
        /// </summary>
        public int Length => Data.Length;

        // The first four header bytes, printed as characters.
        public string Magic => BrawlBytes.FourCC(Data.Span);
    }

    /// <summary>
    /// Entries keeps table order, so an entry's Number equals its position in Entries, which DataOf
    /// relies on when it uses a redirect value as an index.
    /// </summary>
    public sealed class BrawlArchive
    {
        // The kinds of the three content tables.
        public const int KindMisc = 1;
        public const int KindModels = 2;
        public const int KindTextures = 3;

        public string Name { get; }
        public int Version { get; }
        public IReadOnlyList<BrawlArchiveEntry> Entries { get; }

        private BrawlArchive(string name, int version, IReadOnlyList<BrawlArchiveEntry> entries)
        {
            Name = name;
            Version = version;
            Entries = entries;
        }

        public static BrawlArchive Read(byte[] pac) => Read(new ReadOnlyMemory<byte>(pac));

        public static BrawlArchive Read(ReadOnlyMemory<byte> pac)
        {
            ReadOnlySpan<byte> d = pac.Span;
            // The fixed header is 0x40 bytes: magic at 0, version at 4, entry count at 6 and a
            // zero-padded name in bytes 16 to 63; entry headers begin right after it.
            BrawlBytes.Need(d, 0, 0x40, "archive header");
            if (d[0] != 'A' || d[1] != 'R' || d[2] != 'C' || d[3] != 0)
            {
                throw new InvalidDataException("archive header: not an \"ARC\" archive");
            }
            int version = BrawlBytes.U16(d, 4, "archive header");
            int entryCount = BrawlBytes.U16(d, 6, "archive header");
            string name = BrawlBytes.Ascii(d, 16, 48, "archive header");

            var list = new List<BrawlArchiveEntry>(entryCount);
            long table = 0x40;
            for (int i = 0; i < entryCount; i++)
            {
                string part = $"archive entry {i} header";
                BrawlBytes.Need(d, table, 32, part);
                int kind = BrawlBytes.U16(d, table, part);
                int index = BrawlBytes.U16(d, table + 2, part);
                uint size = BrawlBytes.U32(d, table + 4, part);
                int group = BrawlBytes.U8(d, table + 8, part);
                // Read as signed so that 0xFFFF becomes -1, which DataOf treats as an entry
                // holding its own data; any value of 0 or more names another entry.
                int redirect = BrawlBytes.I16(d, table + 10, part);
                // Data begins immediately after the 32-byte entry header; header byte 9 and bytes
                // 12 to 31 are not read.
                long offset = table + 32;
                BrawlBytes.Need(d, offset, size, $"archive entry {i} data");
                // The int casts hold once Need has passed, since offset plus size then lies within
                // the span's int length; Slice shares the caller's buffer, so changes to that
                // array show through in every entry.
                list.Add(new BrawlArchiveEntry(i, kind, index, group, redirect, (int)offset, pac.Slice((int)offset, (int)size)));
                // The next entry header starts 32-byte aligned after this entry's data.
                table = BrawlBytes.RoundUp(offset + size, 32);
            }
            return new BrawlArchive(name, version, list);
        }

        // Follows redirects to the entry that holds the bytes; a redirect loop throws.
        public ReadOnlyMemory<byte> DataOf(BrawlArchiveEntry e)
        {
            BrawlArchiveEntry target = e;
            int guard = 0;
            // A negative redirect marks an entry holding its own bytes, so the loop ends there and
            // returns that entry's data.
            while (target.Redirect >= 0)
            {
                if (target.Redirect >= Entries.Count)
                {
                    throw new InvalidDataException($"archive entry {target.Number}: redirect to entry {target.Redirect}, past the last ({Entries.Count - 1})");
                }
                // More hops than there are entries can only happen in a cycle: with two entries
                // pointing at each other, the third hop makes guard 3, above the count 2, and
                // throws.
                if (++guard > Entries.Count)
                {
                    throw new InvalidDataException($"archive entry {e.Number}: redirects loop");
                }
                target = Entries[target.Redirect];
            }
            return target.Data;
        }
    }

    // All bounds are checked; Span / BinaryPrimitives throw on overrun, but their exceptions do
    // not name which field.
    internal static class BrawlBytes
    {
        /// <summary>
        /// Arithmetic is in long so that a 32-bit size read from the file cannot overflow before
        /// the comparison; a count of zero passes at any position up to the end.
        /// </summary>
        public static void Need(ReadOnlySpan<byte> d, long pos, long count, string part)
        {
            if (pos < 0 || count < 0 || pos + count > d.Length)
            {
                throw new InvalidDataException($"{part}: 0x{count:X} bytes at 0x{pos:X} run past the end (0x{d.Length:X} bytes)");
            }
        }

        public static byte U8(ReadOnlySpan<byte> d, long o, string part)
        {
            Need(d, o, 1, part);
            return d[(int)o];
        }

        public static ushort U16(ReadOnlySpan<byte> d, long o, string part)
        {
            Need(d, o, 2, part);
            return BinaryPrimitives.ReadUInt16BigEndian(d.Slice((int)o, 2));
        }

        public static short I16(ReadOnlySpan<byte> d, long o, string part)
        {
            Need(d, o, 2, part);
            return BinaryPrimitives.ReadInt16BigEndian(d.Slice((int)o, 2));
        }

        public static uint U32(ReadOnlySpan<byte> d, long o, string part)
        {
            Need(d, o, 4, part);
            return BinaryPrimitives.ReadUInt32BigEndian(d.Slice((int)o, 4));
        }

        public static int I32(ReadOnlySpan<byte> d, long o, string part)
        {
            Need(d, o, 4, part);
            return BinaryPrimitives.ReadInt32BigEndian(d.Slice((int)o, 4));
        }

        public static float F32(ReadOnlySpan<byte> d, long o, string part)
        {
            Need(d, o, 4, part);
            return BinaryPrimitives.ReadSingleBigEndian(d.Slice((int)o, 4));
        }

        /// <summary>
        /// Compares each byte with the code of the matching char; on the first mismatch it throws,
        /// showing the whole found field with unprintable bytes as '?'.
        /// </summary>
        public static void Magic(ReadOnlySpan<byte> d, long o, string magic, string part)
        {
            Need(d, o, magic.Length, part);
            for (int i = 0; i < magic.Length; i++)
            {
                if (d[(int)o + i] != magic[i])
                {
                    throw new InvalidDataException($"{part}: expected \"{magic}\" at 0x{o:X}, found \"{Letters(d.Slice((int)o, magic.Length))}\"");
                }
            }
        }

        // The first four bytes as letters; anything unprintable shows as '?'.
        public static string FourCC(ReadOnlySpan<byte> d)
            => d.Length >= 4 ? Letters(d[..4]) : "";

        /// <summary>
        /// Reads a fixed n-byte field and stops at the first zero byte; with no zero the whole
        /// field is used, so a name filling all 48 header bytes keeps every byte.
        /// </summary>
        public static string Ascii(ReadOnlySpan<byte> d, long o, long n, string part)
        {
            Need(d, o, n, part);
            ReadOnlySpan<byte> s = d.Slice((int)o, (int)n);
            int stop = s.IndexOf((byte)0);
            return Encoding.ASCII.GetString(stop < 0 ? s : s[..stop]);
        }

        /// <summary>
        /// Rounds v up to a multiple of step; data ending at 0xA5 gives (0xA5 + 31) / 32 * 32 =
        /// 0xC0, while an end already on a boundary such as 0xC0 stays unchanged.
        /// </summary>
        public static long RoundUp(long v, long step) => (v + step - 1) / step * step;

        private static string Letters(ReadOnlySpan<byte> s)
        {
            var c = new char[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                c[i] = s[i] >= 0x20 && s[i] < 0x7F ? (char)s[i] : '?';
            }
            return new string(c);
        }
    }
}
