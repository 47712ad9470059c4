/*
 * Parses a DS ROM held whole in memory. The constructor reads the header fields, then walks the
 * file name table recursively. Each file entry is paired with its start and end offsets from the
 * file allocation table and stored in a case-insensitive path map. Get serves files from that map,
 * Arm9 slices the main binary by header offsets, and Arm9Overlay finds an overlay's file id in the
 * overlay table and resolves it through the same allocation table. Every accessor returns a copy
 * of a slice of the one ROM array.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MphRecomp.Import;

/// <summary>
/// A Nintendo DS ROM (.nds): the header fields, the ARM9 binary and its overlays, and the files named in the ROM's
/// file tables.
/// </summary>
public sealed class NdsRom
{
	private readonly byte[] _rom;
	public string Title { get; }
	public string GameCode { get; }
	public int Version { get; }
	public IReadOnlyCollection<string> Files => _files.Keys;
	private readonly Dictionary<string, (int Start, int End)> _files = new(StringComparer.OrdinalIgnoreCase);

	public NdsRom(byte[] rom)
	{
		_rom = rom;
		if (rom.Length < 0x200)
			throw new InvalidDataException("not a DS ROM (too small)");
		Title = Encoding.ASCII.GetString(rom, 0x00, 12).TrimEnd('\0', ' ');
		GameCode = Encoding.ASCII.GetString(rom, 0x0C, 4);
		Version = rom[0x1E];
		int fnt = I32(0x40), fat = I32(0x48), fatSize = I32(0x4C);
		if (fnt <= 0 || fat <= 0 || fnt >= rom.Length || fat + fatSize > rom.Length)
			throw new InvalidDataException("not a DS ROM (no file tables)");
		// The FNT is a directory tree: root walk, then each subdirectory downward
		Walk(fnt, fat, fatSize / 8, 0xF000, "", 0);
	}

	public static NdsRom Read(Stream s)
	{
		using var ms = new MemoryStream();
		s.CopyTo(ms);
		return new NdsRom(ms.ToArray());
	}

	private int I32(int at) => BinaryPrimitives.ReadInt32LittleEndian(_rom.AsSpan(at, 4));

	private void Walk(int fnt, int fat, int fileCount, int dirId, string path, int depth)
	{
		// Subdirectory ids come from the ROM itself, so a table that points back to a parent would
		// recurse without end; the depth cap stops that.
		if (depth > 16)
			throw new InvalidDataException("DS file table too deep");
		// Directory ids carry 0xF000 in their top bits, and the low 12 bits index 8-byte directory
		// entries: root 0xF000 is at fnt, 0xF003 at fnt+24.
		int ofs = fnt + (dirId & 0xFFF) * 8;
		int buf = fnt + I32(ofs);
		int id = BinaryPrimitives.ReadUInt16LittleEndian(_rom.AsSpan(ofs + 4, 2));
		while (buf < _rom.Length)
		{
			int type = _rom[buf++];
			if (type == 0)
				break;
			// The low 7 bits give the name length, and a set top bit marks a subdirectory whose
			// 2-byte id follows the name.
			int len = type & 0x7F;
			string name = Encoding.Latin1.GetString(_rom, buf, len);
			buf += len;
			if ((type & 0x80) != 0)
			{
				int subId = BinaryPrimitives.ReadUInt16LittleEndian(_rom.AsSpan(buf, 2));
				buf += 2;
				Walk(fnt, fat, fileCount, subId, path + name + "/", depth + 1);
			}
			else
			{
				if (id < fileCount)
				{
					int start = I32(fat + id * 8), end = I32(fat + id * 8 + 4);
					if (start >= 0 && end >= start && end <= _rom.Length)
						_files[path + name] = (start, end);
				}
				// A directory's files take consecutive ids from its first id, so id advances even
				// for an entry that was skipped.
				id++;
			}
		}
	}

	/// <summary>The ARM9 binary, where the header places it.</summary>
	public byte[] Arm9()
	{
		int ofs = I32(0x20), size = I32(0x2C);
		if (ofs < 0 || size < 0 || (long)ofs + size > _rom.Length)
			throw new InvalidDataException("DS ARM9 binary outside the ROM");
		return _rom.AsSpan(ofs, size).ToArray();
	}
	public uint Arm9RamAddress => (uint)I32(0x28);

	/// <summary>ARM9 overlay n, by its position in the overlay table, with the RAM address it loads to.</summary>
	public (byte[] Data, uint Address)? Arm9Overlay(int n)
	{
		int tab = I32(0x50), count = I32(0x54);
		// The count at 0x54 is the table's size in bytes, at 32 bytes an entry, so a count of 64
		// allows n = 0 and 1.
		if (n < 0 || ((long)n + 1) * 32 > count)
			return null;
		if (tab < 0 || (long)tab + count > _rom.Length)
			throw new InvalidDataException("DS overlay table outside the ROM");
		int e = tab + n * 32;
		uint addr = (uint)I32(e + 4);
		int id = I32(e + 24);
		int fat = I32(0x48), fatSize = I32(0x4C);
		if (id < 0 || id >= fatSize / 8 || fat < 0 || fat + (long)id * 8 + 8 > _rom.Length)
			throw new InvalidDataException("DS overlay file id outside the file table");
		int start = I32(fat + id * 8), end = I32(fat + id * 8 + 4);
		if (start < 0 || end < start || end > _rom.Length)
			throw new InvalidDataException("DS overlay outside the ROM");
		return (_rom.AsSpan(start, end - start).ToArray(), addr);
	}

	public byte[] Get(string path)
	{
		path = path.Replace('\\', '/').TrimStart('/');
		return _files.TryGetValue(path, out var e) ? _rom.AsSpan(e.Start, e.End - e.Start).ToArray() : null;
	}
}
