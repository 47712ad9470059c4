/*
 * Parses an EFLS effect list: a 16-byte header with the magic, an entry count, a model file count
 * and 8 kept bytes, then that many 16-byte entries starting at 0x10. Each entry's name is a
 * zero-terminated ASCII string found at an absolute offset in the same data, with offset 0 meaning
 * no name. Find searches the parsed entries by that name in table order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MphRecomp.Import.Brawl
{
    // One 16-byte entry of an EFLS effect list: model file, repeat count, name offset and name,
    // then the remaining fields kept as they are.
    public sealed record BrawlEffectListEntry(int ModelFile, int ModelFileRepeat, uint NameOffset, string Name,
                                              uint Reserved08, byte Extra, byte[] Reserved0D);

    public sealed class BrawlEffectList
    {
        public int EntryCount { get; }
        public int ModelFileCount { get; }
        // The 8 bytes after the header counts, kept as they are.
        public byte[] Reserved08 { get; }
        public IReadOnlyList<BrawlEffectListEntry> Entries { get; }

        private BrawlEffectList(int entryCount, int modelFileCount, byte[] reserved, List<BrawlEffectListEntry> entries)
        {
            EntryCount = entryCount;
            ModelFileCount = modelFileCount;
            Reserved08 = reserved;
            Entries = entries;
        }

        // The first entry with the given name, or null.
        public BrawlEffectListEntry Find(string effectName)
        {
            // Compared with ==, so duplicates after the first are never returned, and passing null
            // matches the first entry that had no name.
            foreach (BrawlEffectListEntry e in Entries)
            {
                if (e.Name == effectName)
                {
                    return e;
                }
            }
            return null;
        }

        public static BrawlEffectList Read(byte[] data) => Read(new ReadOnlyMemory<byte>(data));

        public static BrawlEffectList Read(ReadOnlyMemory<byte> data)
        {
            ReadOnlySpan<byte> d = data.Span;
            BrawlBytes.Magic(d, 0, "EFLS", "effect list header");
            int entryCount = BrawlBytes.U16(d, 4, "effect list header");
            int modelFileCount = BrawlBytes.U16(d, 6, "effect list header");
            BrawlBytes.Need(d, 8, 8, "effect list header");
            byte[] reserved = d.Slice(8, 8).ToArray();
            // Checking the whole entry table here also covers the 3-byte slice at e + 13 below,
            // which does not go through Need; the 0x10L keeps the product in long.
            BrawlBytes.Need(d, 0x10, 0x10L * entryCount, "effect list entries");

            var list = new List<BrawlEffectListEntry>(entryCount);
            for (int i = 0; i < entryCount; i++)
            {
                string part = $"effect list entry {i}";
                long e = 0x10 + 0x10L * i;
                int model = BrawlBytes.U16(d, e, part);
                int repeat = BrawlBytes.U16(d, e + 2, part);
                uint name = BrawlBytes.U32(d, e + 4, part);
                uint flag = BrawlBytes.U32(d, e + 8, part);
                byte extra = BrawlBytes.U8(d, e + 12, part);
                byte[] zero = d.Slice((int)e + 13, 3).ToArray();
                // Name offsets count from the start of the effect list data, not from the entry,
                // and may point anywhere in it.
                string effectName = name == 0 ? null : CString(d, name, part + " name");
                // 0xFFFF in the model field is stored as -1; the raw name offset is kept even when
                // Name is null.
                list.Add(new BrawlEffectListEntry(model == 0xFFFF ? -1 : model, repeat, name, effectName, flag, extra, zero));
            }
            return new BrawlEffectList(entryCount, modelFileCount, reserved, list);
        }

        // A zero-terminated ASCII string; a missing terminator throws.
        private static string CString(ReadOnlySpan<byte> d, long o, string part)
        {
            // Only the first byte is checked here; the search for the terminator then runs to the
            // end of the data, so a name has no fixed length limit.
            BrawlBytes.Need(d, o, 1, part);
            ReadOnlySpan<byte> s = d.Slice((int)o);
            int stop = s.IndexOf((byte)0);
            if (stop < 0)
            {
                throw new InvalidDataException($"{part}: no terminating zero after 0x{o:X}");
            }
            return Encoding.ASCII.GetString(s[..stop]);
        }
    }
}
