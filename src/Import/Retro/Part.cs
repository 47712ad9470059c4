/*
 * Parses particle-package byte streams into trees of tagged elements. Each Load checks a magic
 * word, then reads property tag after property tag until _END, handing each tag to a Reader method
 * that reads a four-character element kind and then, recursively, its operands. All reads share
 * the Reader's single offset O, so operands must be read in exactly the order the stream lays them
 * out. Results land in string-keyed Props dictionaries of Elem nodes, which Dependencies walks for
 * referenced assets and Dpsc.Quad rebuilds into a new Part. The Mp3 and Echoes flags widen the
 * accepted tags and change how IDs and keyframes are read.
 */
using System.Text;
using OpenTK.Mathematics;

namespace MphRecomp.Import.Retro;

// Particle-package assets:
//
//   GPSM  one particle generator,
//   SWSH  a swoosh,
//   DPSC  a decal.
public sealed class Part
{
	public const uint Magic = 0x47_50_53_4D;

	/// <summary>Folds a 64-bit chunk ID to 32 bits; the all-ones ID stays all ones.</summary>
	public static uint Fold(ulong id) => id == ulong.MaxValue
		? uint.MaxValue
		: (uint)(id ^ (id >> 32));

	/// <summary>
	/// Reads eight bytes at offset o, most significant first, for Reader.Id's 64-bit IDs; AsSpan
	/// throws ArgumentOutOfRangeException when fewer than eight bytes remain, which Reader.Any
	/// catches while probing.
	/// </summary>
	public static ulong U64(byte[] b, int o) =>
		System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(o, 8));

	/// <summary>
	/// Keyed by the four-character property tag with ordinal comparison; a value may be null when
	/// the stream wrote NONE, and a repeated tag keeps only its last element.
	/// </summary>
	public readonly Dictionary<string, Elem> Props = new(StringComparer.Ordinal);
	/// <summary>
	/// Filled from the KSSM chunk in stream order with one entry per chunk ID, so a frame that
	/// lists several IDs yields several entries sharing the same Frame.
	/// </summary>
	public readonly List<Spawn> Spawns = new();
	/// <summary>
	/// Set from the KSSM CNST header; stays 0 when the package has no such chunk.
	/// </summary>
	public int SpawnEndFrame;
	public bool Echoes { get; private set; }
	public bool Mp3 { get; private set; }

	/// <summary>
	/// Returns null both for an absent tag and for a tag stored as NONE, so callers cannot tell the
	/// two apart.
	/// </summary>
	public Elem this[string tag] => Props.GetValueOrDefault(tag);

	/// <summary>A missing element is false.</summary>
	public bool Flag(string tag) => this[tag]?.B ?? false;

	/// <summary>What this package names: every asset element's (type, ID), plus what the
	/// spawn chunk references.</summary>
	public IEnumerable<(string Type, uint Id)> Dependencies()
	{
		// Shared by both loops, so a (type, ID) pair reached through several elements, or a PART
		// from ICTS that also appears in the spawn list, is yielded once; IDs 0 and all-ones count
		// as empty.
		var seen = new HashSet<(string, uint)>();
		foreach (var v in Props.Values)
		foreach (var d in Assets(v))
		{
			if (d.Id is 0 or uint.MaxValue) continue;
			if (seen.Add(d)) yield return d;
		}
		foreach (var s in Spawns)
		{
			if (s.Part is 0 or uint.MaxValue) continue;
			if (seen.Add(("PART", s.Part))) yield return ("PART", s.Part);
		}
	}

	/// <summary>
	/// Walks depth-first, yielding the element's own reference before those of its Kids; it filters
	/// only ID 0 and leaves the all-ones check to Dependencies.
	/// </summary>
	private static IEnumerable<(string Type, uint Id)> Assets(Elem e)
	{
		if (e == null) yield break;
		if (e.Cat == Cat.Texture && e.Id != 0) yield return ("TXTR", e.Id);
		if (e.Cat == Cat.Asset && e.Id != 0) yield return (e.Kind, e.Id);
		foreach (var k in e.Kids)
		foreach (var d in Assets(k)) yield return d;
	}

	/// <param name="mp3">The 64-bit build: chunk IDs are read as 64 bits and folded.</param>
	public static Part Load(byte[] b, bool mp3 = false, bool echoes = false)
	{
		// The Reader flags decide whether Id reads 4 or 8 bytes and whether KEYF and the other
		// extended element kinds are accepted.
		var r = new Reader(b) { Mp3 = mp3, Echoes = echoes };
		// ext gates the property tags of the later builds; with it set, an unlisted tag is probed
		// by Reader.Any instead of throwing.
		bool ext = mp3 || echoes;
		if (r.U32() != Magic) throw new InvalidDataException("not a particle generator (GPSM)");
		var part = new Part { Echoes = echoes, Mp3 = mp3 };
		for (; ; )
		{
			string tag = r.Tag();
			if (tag == "_END") break;
			// KSSM is handled before the switch because it fills Spawns rather than Props; when
			// its sub-tag is not CNST, only those four sub-tag bytes are consumed and reading
			// resumes at the next property tag.
			if (tag == "KSSM")
			{
				// Spawned child generators: per frame, a count of chunk IDs, each followed
				// by a 12-byte block.
				if (r.Tag() == "CNST")
				{
					// Of the four header words only the third is kept, as SpawnEndFrame; the rest
					// are read and discarded to keep the offset aligned.
					r.U32();
					r.U32();
					part.SpawnEndFrame = r.I32();
					r.U32();
					// n counts frames; each frame then carries its own count m of IDs.
					int n = r.I32();
					for (int i = 0; i < n; i++)
					{
						int frame = r.I32();
						int m = r.I32();
						for (int j = 0; j < m; j++)
						{
							// Id reads 4 bytes, or 8 folded to 32 when Mp3 is set, so each entry
							// spans 16 or 20 bytes with the skipped block.
							uint id = r.Id();
							r.Skip(12);
							part.Spawns.Add(new(frame, id));
						}
					}
				}
				continue;
			}
			// Each arm consumes an element kind tag plus its operands. A when ext guard covers its
			// arm's whole or-pattern, so without ext those tags fall through to the throwing
			// default: a plain file holding STOP throws, while an Echoes file reads it as a Bool.
			var unit = tag switch
			{
				"PSIV" or "PSOV" or "ILOC" or "IVEC" or "POFS" or "PMOP" or "PMRT" or "PMSC"
					or "SSPO" or "SEPO" or "LOFF" or "LDIR" => r.Vector(),
				"PSVM" or "VEL1" or "VEL2" or "VEL3" or "VEL4" => r.Mod(),
				"PSTS" or "GRTE" or "SIZE" or "ROTA" or "LENG" or "WIDT" or "LINT"
					or "LFOR" or "LSLA" or "ADV1" or "ADV2" or "ADV3" or "ADV4" or "ADV5"
					or "ADV6" or "ADV7" or "ADV8" => r.Real(),
				"PSLT" or "PSWT" or "MBSP" or "MAXP" or "LTME" or "SEED" or "NCSY" or "CSSD"
					or "NDSY" or "PISY" or "SISY" or "SSSD" or "SESD" or "LTYP" or "LFOT"
					=> r.Int(),
				"LIT_" or "ORNT" or "RSOP" or "AAPH" or "ZBUF" or "SORT" or "MBLR" or "VMD1"
					or "VMD2" or "VMD3" or "VMD4" or "CIND" or "PMAB" or "PMUS" or "PMOO"
					or "LINE" or "FXLL"
					or "OPTS" => r.Bool(),
				"EMTR" => r.Emitter(),
				"COLR" or "PMCL" or "LCLR" => r.Color(),
				"TEXR" or "TIND" => r.Texture(),
				"PMDL" => r.Asset("CMDL"),
				"ICTS" or "IDTS" or "IITS" => r.Asset("PART"),
				"SSWH" => r.Asset("SWHC"),
				"SELC" => r.Asset("ELSC"),
				// Only in the extended builds.
				"PBDM" or "MBDM" or "XTAD" or "ALSC" when ext => r.Int(),
				"ISVF" or "SVEO" when ext => r.Real(),
				"STOP" or "RDOP" or "INDM" or "VGD1" or "VGD2" or "VGD3" or "VGD4" or "VMPC"
					or "DBPS" when ext => r.Bool(),
				"PMOV" when ext => r.Vector(),
				_ when ext => r.Any(tag),
				_ => throw new InvalidDataException($"particle property {tag} at {r.O - 4:x} is not known"),
			};
			part.Props[tag] = unit;
		}
		return part;
	}

	/// <summary>
	/// Which payload fields are set depends on Cat and Kind: CNST ints fill I, CNST reals fill F,
	/// BOOL fills B, textures and assets fill Id, KEYE, KEYP and KEYF fill Keys, and composite
	/// kinds keep their operands in Kids in read order.
	/// </summary>
	public sealed class Elem
	{
		public Cat Cat;
		public float F;
		public int I;
		public bool B;
		public uint Id;
		/// <summary>
		/// Flattened as count times width values (1 for int and real, 3 for vector, 4 for colour);
		/// int keys are stored as floats.
		/// </summary>
		public float[] Keys;
		public bool Percent;
		public bool Loop;
		public int LoopStart;
		public int LoopEnd;
		public float KeyStart;
		/// <summary>
		/// The element kind tag, or for Cat.Asset the asset type such as CMDL, which Dependencies
		/// reports.
		/// </summary>
		public string Kind = "";
		public Elem[] Kids = Array.Empty<Elem>();
		/// <summary>
		/// Kids may hold null where an operand was NONE, so an in-range index can still return
		/// null.
		/// </summary>
		public Elem Kid(int i) => i < Kids.Length ? Kids[i] : null;
		public override string ToString() => Kind;
	}

	/// <summary>
	/// Names the reader that produced an element, not the category of its kids: an Int RTOI element
	/// holds two Real kids.
	/// </summary>
	public enum Cat : byte
	{
		Int,
		Real,
		Vector,
		Color,
		ModVector,
		Emitter,
		Texture,
		Bool,
		Asset,
	}

	/// <summary>A chunk list entry: start a particle generator of the given chunk ID.</summary>
	public readonly record struct Spawn(int Frame, uint Part);

	/// <summary>Swoosh (SWSH) package.</summary>
	public sealed class Swoosh
	{
		public const uint Magic = 0x53_57_53_48;

		public readonly Dictionary<string, Part.Elem> Props = new(StringComparer.Ordinal);
		public Part.Elem this[string tag] => Props.GetValueOrDefault(tag);
		public bool Flag(string tag) => this[tag]?.B ?? false;

		public static Swoosh Load(byte[] b, bool mp3 = false)
		{
			// Swoosh sets no Echoes flag, so only mp3 enables the extra tags, the extended element
			// kinds, the Any fallback and 8-byte IDs.
			var r = new Part.Reader(b) { Mp3 = mp3 };
			if (r.U32() != Magic) throw new InvalidDataException("not a swoosh (SWSH)");
			var swoosh = new Swoosh();
			for (; ; )
			{
				string tag = r.Tag();
				if (tag == "_END") break;
				var unit = tag switch
				{
					"PSLT" or "LENG" or "SIDE" or "SPLN" or "TSPN" => r.Int(),
					"IROT" or "TIME" or "LRAD" or "RRAD" or "ROTM" => r.Real(),
					"COLR" => r.Color(),
					"POFS" or "NPOS" or "IVEL" => r.Vector(),
					"VELM" or "VLM2" => r.Mod(),
					"TEXR" => r.Texture(),
					"SROT" or "ORNT" or "WIRE" or "LLRD" or "CRND" or "CROS" or "VLS2" or "VLS1"
						or "TEXW" or "AALP" or "ZBUF" => r.Bool(),
					"SBDM" when mp3 => r.Int(),
					"YROT" when mp3 => r.Real(),
					"CLTX" when mp3 => r.Bool(),
					_ when mp3 => r.Any(tag),
					_ => throw new InvalidDataException($"swoosh property {tag} at {r.O - 4:x} is not known"),
				};
				swoosh.Props[tag] = unit;
			}
			return swoosh;
		}

		/// <summary>
		/// 0 when TEXR is absent or stored as NONE.
		/// </summary>
		public uint Texture => this["TEXR"]?.Id ?? 0;
	}

	/// <summary>Decal: both quads' texture, size, rotation and colour, lifetime and
	/// offset, with additive flags.</summary>
	public sealed class Dpsc
	{
		public const uint Magic = 0x44_50_53_4D;

		public readonly Dictionary<string, Part.Elem> Props = new(StringComparer.Ordinal);
		public Part.Elem this[string tag] => Props.GetValueOrDefault(tag);

		public static Dpsc Load(byte[] b, bool mp3 = false)
		{
			// As with Swoosh only mp3 widens the reader; here it adds no named tags, just the
			// extended element kinds and the Any fallback.
			var r = new Part.Reader(b) { Mp3 = mp3 };
			if (r.U32() != Magic) throw new InvalidDataException("not a decal (DPSM)");
			var decal = new Dpsc();
			for (; ; )
			{
				string tag = r.Tag();
				if (tag == "_END") break;
				var unit = tag switch
				{
					"1LFT" or "2LFT" or "DLFT" => r.Int(),
					"1SZE" or "2SZE" or "1ROT" or "2ROT" => r.Real(),
					"1OFF" or "2OFF" or "DMOP" or "DMRT" or "DMSC" => r.Vector(),
					"1CLR" or "2CLR" or "DMCL" => r.Color(),
					"1TEX" or "2TEX" => r.Texture(),
					"DMOO" or "1ADD" or "2ADD" or "DMAB" => r.Bool(),
					"DMDL" => r.Asset("CMDL"),
					_ when mp3 => r.Any(tag),
					_ => throw new InvalidDataException($"decal property {tag} at {r.O - 4:x} is not known"),
				};
				decal.Props[tag] = unit;
			}
			return decal;
		}

		/// <summary>
		/// Yields at most three entries in a fixed order (1TEX, 2TEX, then DMDL), looking only at
		/// those top-level elements and not into their kids.
		/// </summary>
		public IEnumerable<(string Type, uint Id)> Dependencies()
		{
			foreach (var d in new[] { "1TEX", "2TEX" })
			{
				var e = this[d];
				if (e is { Id: not (0 or uint.MaxValue) }) yield return ("TXTR", e.Id);
			}
			var m = this["DMDL"];
			if (m is { Id: not (0 or uint.MaxValue) }) yield return ("CMDL", m.Id);
		}

		/// <summary>One quad of a decal as a generator package: its offset, its rotation, its
		/// colour and texture, its size the decal's times two, its life the decal's.</summary>
		public Part Quad(int n)   // 1 or 2
		{
			// Wraps a float as a CNST real, the same shape Reader.Real returns for CNST.
			static Part.Elem R(float f) => new() { Cat = Part.Cat.Real, Kind = "CNST", F = f };
			var tex = this[n + "TEX"];
			// A quad without a usable texture ID produces no generator.
			if (tex is not { Id: not (0 or uint.MaxValue) }) return null;
			// The size becomes a MULT of the decal size and 2: 1SZE CNST 0.5 gives MULT(0.5, 2),
			// evaluating to 1.0; with no size the constant 2 is used.
			var size = this[n + "SZE"] is { } s ? new Part.Elem { Cat = Part.Cat.Real, Kind = "MULT", Kids = new[] { s, R(2) } } : R(2);
			// Built from elements with no bytes parsed; Mp3 is set and Echoes left false.
			var part = new Part { Mp3 = true };
			part.Props["PMUS"] = new() { Cat = Part.Cat.Bool, Kind = "BOOL", B = true };
			part.Props["RDOP"] = new() { Cat = Part.Cat.Bool, Kind = "BOOL", B = false };
			part.Props["PMAB"] = new() { Cat = Part.Cat.Bool, Kind = "BOOL", B = this[n + "ADD"]?.B ?? false };
			part.Props["TEXR"] = tex;
			// PMCL and PMOP are stored even when the decal lacks them, leaving null values that
			// the indexer reports like absent tags.
			part.Props["PMCL"] = this[n + "CLR"];
			// Scale is (size, 1, size) with the same size instance in both outer slots; rotation
			// is set only in the middle component.
			part.Props["PMSC"] = new() { Cat = Part.Cat.Vector, Kind = "CNST", Kids = new[] { size, R(1), size } };
			part.Props["PMRT"] = new() { Cat = Part.Cat.Vector, Kind = "CNST", Kids = new[] { R(0), this[n + "ROT"] ?? R(0), R(0) } };
			part.Props["PMOP"] = this[n + "OFF"];
			// A missing lifetime falls back to 1, and MAXP, GRTE and PSLT are fixed at 1.
			part.Props["LTME"] = this[n + "LFT"] ?? ConstInt(1);
			part.Props["MAXP"] = ConstInt(1);
			part.Props["GRTE"] = R(1);
			part.Props["PSLT"] = ConstInt(1);
			return part;
		}
		/// <summary>A constant integer element.</summary>
		internal static Part.Elem ConstInt(int i) => new() { Cat = Part.Cat.Int, Kind = "CNST", I = i };
	}

	/// <summary>Big-endian readers for the chunk stream; an element the dispatch does not
	/// name is thrown as unknown.</summary>
	internal sealed class Reader
	{
		private readonly byte[] _b;
		/// <summary>
		/// The current read offset; every read advances it, and Any and KeyF rewind or reposition
		/// it.
		/// </summary>
		public int O;
		public bool Mp3;
		public bool Echoes;
		/// <summary>Extended keyframes and the elements added in the later builds.</summary>
		private bool Ext => Mp3 || Echoes;

		public Reader(byte[] b) => _b = b;

		/// <summary>
		/// Chunk and asset IDs take 4 bytes normally; with Mp3, 8 bytes are folded by XOR of the
		/// two halves, so 0x00000001_00000002 becomes 3.
		/// </summary>
		public uint Id()
		{
			if (!Mp3) return U32();
			ulong v = Part.U64(_b, O);
			O += 8;
			return Part.Fold(v);
		}

		public uint U32() { uint v = Be.U32(_b, O); O += 4; return v; }
		public int I32() { int v = Be.I32(_b, O); O += 4; return v; }
		public float F32() { float v = Be.F32(_b, O); O += 4; return v; }
		public void Skip(int n) => O += n;

		public string Tag()
		{
			// Latin1 maps each byte to one char, so any four bytes form a four-character tag
			// without decoding errors.
			var s = Encoding.Latin1.GetString(_b, O, 4);
			O += 4;
			return s;
		}

		/// <summary>
		/// Operands passed here are evaluated left to right, which is the order the stream stores
		/// them in.
		/// </summary>
		private static Elem E(Cat c, string k, params Elem[] kids) => new() { Cat = c, Kind = k, Kids = kids };

		/// <summary>
		/// Layout after the kind tag: a percent word, a discarded word, a loop byte and one skipped
		/// byte, loop end, loop start, a count, then count times width values.
		/// </summary>
		private Elem Keys(Cat c, string k, int width)
		{
			var e = new Elem { Cat = c, Kind = k };
			e.Percent = U32() != 0;
			U32();
			e.Loop = _b[O] != 0;
			O += 2;
			e.LoopEnd = I32();
			e.LoopStart = I32();
			int count = I32();
			e.Keys = new float[count * width];
			for (int i = 0; i < e.Keys.Length; i++)
				e.Keys[i] = c == Cat.Int ? I32() : F32();
			return e;
		}

		/// <summary>An extended keyframe run: the header length is found by looking for the
		/// output count whose outputs end at the next tag.</summary>
		private Elem KeyF(Cat c, int width = 1)
		{
			// Probes header lengths 20 to 34 in steps of two, accepting the first whose count
			// satisfies 0 < count < 5000 and whose values end exactly at tag-shaped bytes;
			// otherwise 22 is used. With width 3, candidate 22 and count 2, end = start + 22 + 4 +
			// 24 = start + 50, which must hold four tag characters.
			int start = O;
			int head = 22;
			for (int at = 20; at <= 34; at += 2)
			{
				int count = Be.I32(_b, start + at);
				int end = start + at + 4 + 4 * count * width;
				if (count > 0 && count < 5000 && end + 4 <= _b.Length && IsTag(end))
				{
					head = at;
					break;
				}
			}
			// The word just before the count is kept as F.
			var e = new Elem { Cat = c, Kind = "KEYF", F = Be.F32(_b, start + head - 4) };
			// Only a 26-byte header in the 64-bit build carries the loop byte, loop start and key
			// start; only then are int keys read as ints, otherwise every key is read as a float.
			bool wide = Mp3 && head == 26;
			if (wide)
			{
				e.Loop = _b[start + 8] != 0;
				e.LoopStart = Be.I32(_b, start + head - 12);
				e.KeyStart = Be.F32(_b, start + head - 8);
			}
			O = start + head;
			int n = I32();
			e.Keys = new float[n * width];
			for (int i = 0; i < e.Keys.Length; i++)
				e.Keys[i] = wide && c == Cat.Int ? I32() : F32();
			// The keys are followed by one real element, the tag the probe found at end.
			e.Kids = new[] { Real() };
			return e;
		}

		/// <summary>
		/// Accepts only A–Z, 0–9 and underscore, so lowercase bytes or a run past the buffer end
		/// fail; KeyF and Any use it as their boundary check.
		/// </summary>
		public bool IsTag(int at)
		{
			if (at + 4 > _b.Length) return false;
			for (int i = 0; i < 4; i++)
			{
				byte ch = _b[at + i];
				if (ch is not ((>= (byte)'A' and <= (byte)'Z') or (>= (byte)'0' and <= (byte)'9') or (byte)'_'))
					return false;
			}
			return true;
		}

		/// <summary>An unknown property: the first element kind that reads up to a tag.</summary>
		public Elem Any(string tag)
		{
			// The first reader that neither throws a caught exception nor stops off a tag boundary
			// wins. Bool reads any four bytes plus one byte, so a property whose next nine bytes
			// are tag-shaped, any byte, then tag-shaped is taken as Bool even if a later reader
			// would also fit.
			int start = O;
			foreach (var read in new Func<Elem>[] { Bool, Int, Real, Vector, Color, Mod, Emitter, Texture })
			{
				O = start;
				try
				{
					var e = read();
					if (IsTag(O)) return e;
				}
				catch (Exception ex) when (ex is InvalidDataException or ArgumentOutOfRangeException or IndexOutOfRangeException)
				{
				}
			}
			// The reported offset is the property tag's, four bytes before the element start.
			throw new InvalidDataException($"property {tag} at {start - 4:x} is not known");
		}

		public Elem Bool()
		{
			// The kind tag is read but not checked; any four bytes are accepted.
			Tag();
			var e = new Elem { Cat = Cat.Bool, Kind = "BOOL", B = _b[O] != 0 };
			O++;
			return e;
		}

		public Elem Int()
		{
			string k = Tag();
			// Operands are read by the reader of their own category, so RTOI takes two reals and
			// TSCL one, and the stream must nest exactly as these arms expect; NONE gives null in
			// place of an element.
			return k switch
			{
				"NONE" => null,
				"CNST" => new Elem { Cat = Cat.Int, Kind = k, I = I32() },
				"KEYE" or "KEYP" => Keys(Cat.Int, k, 1),
				"TSCL" => E(Cat.Int, k, Real()),
				"MODU" or "DETH" or "ADD_" or "MULT" or "SUB_" or "RAND" or "IRND" => E(Cat.Int, k, Int(), Int()),
				"CHAN" or "CLMP" or "SPAH" => E(Cat.Int, k, Int(), Int(), Int()),
				"PULS" => E(Cat.Int, k, Int(), Int(), Int(), Int()),
				"ILPT" or "IMPL" => E(Cat.Int, k, Int()),
				"RTOI" => E(Cat.Int, k, Real(), Real()),
				"GEMT" or "GAPC" or "GTCP" => E(Cat.Int, k),
				"KEYF" when Ext => KeyF(Cat.Int, 1),
				_ => throw new InvalidDataException($"int element {k} at {O - 4:x} is not known"),
			};
		}

		public Elem Real()
		{
			string k = Tag();
			// CNST stores its float in F; composites recurse, so DOTP reads two vectors and ITRL
			// an int then a real.
			return k switch
			{
				"NONE" => null,
				"CNST" => new Elem { Cat = Cat.Real, Kind = k, F = F32() },
				"KEYE" or "KEYP" => Keys(Cat.Real, k, 1),
				"RLPT" or "SCAL" => E(Cat.Real, k, Real()),
				"SINE" or "CLMP" => E(Cat.Real, k, Real(), Real(), Real()),
				"MULT" or "ISWT" or "ADD_" or "SUB_" or "RAND" or "IRND" or "LFTW" => E(Cat.Real, k, Real(), Real()),
				"DOTP" => E(Cat.Real, k, Vector(), Vector()),
				"CHAN" => E(Cat.Real, k, Real(), Real(), Int()),
				"PULS" => E(Cat.Real, k, Int(), Int(), Real(), Real()),
				"PSLL" or "PRLW" or "PAP1" or "PAP2" or "PAP3" or "PAP4" or "PAP5" or "PAP6"
					or "PAP7" or "PAP8" => E(Cat.Real, k),
				"VXTR" or "VYTR" or "VZTR" or "VMAG" => E(Cat.Real, k, Vector()),
				"CEQL" or "CLTN" => E(Cat.Real, k, Real(), Real(), Real(), Real()),
				"CRNG" => E(Cat.Real, k, Real(), Real(), Real(), Real(), Real()),
				"CEXT" => E(Cat.Real, k, Int()),
				"ITRL" => E(Cat.Real, k, Int(), Real()),
				"GTCR" or "GTCG" or "GTCB" or "GTCA" => E(Cat.Real, k, Color()),
				"KEYF" when Ext => KeyF(Cat.Real, 1),
				"KPIN" when Ext => E(Cat.Real, k, Real()),
				"GTCP" when Ext => E(Cat.Real, k),
				"TOCS" when Ext => E(Cat.Real, k, Bool(), Int(), Int(), Int()),
				_ => throw new InvalidDataException($"real element {k} at {O - 4:x} is not known"),
			};
		}

		public Elem Vector()
		{
			string k = Tag();
			// A vector CNST keeps no payload of its own: its three components are Real elements in
			// Kids.
			return k switch
			{
				"NONE" => null,
				"CNST" => E(Cat.Vector, k, Real(), Real(), Real()),
				"KEYE" or "KEYP" => Keys(Cat.Vector, k, 3),
				"ANGC" => E(Cat.Vector, k, Real(), Real(), Real(), Real(), Real()),
				"CONE" => E(Cat.Vector, k, Vector(), Real()),
				"CIRC" => E(Cat.Vector, k, Vector(), Vector(), Real(), Real(), Real()),
				"CCLU" => E(Cat.Vector, k, Vector(), Vector(), Int(), Real()),
				"MULT" or "ADD_" or "SUB_" => E(Cat.Vector, k, Vector(), Vector()),
				"CHAN" => E(Cat.Vector, k, Vector(), Vector(), Int()),
				"PULS" => E(Cat.Vector, k, Int(), Int(), Vector(), Vector()),
				"RTOV" => E(Cat.Vector, k, Real()),
				"PLOC" or "PSOF" or "PSOU" or "PSOR" or "PLCO" or "PVEL" or "PSTR" => E(Cat.Vector, k),
				"CTVC" => E(Cat.Vector, k, Color()),
				"RNDV" when Ext => E(Cat.Vector, k, Real()),
				"PNCV" when Ext => E(Cat.Vector, k),
				"KEYF" when Ext => KeyF(Cat.Vector, 3),
				_ => throw new InvalidDataException($"vector element {k} at {O - 4:x} is not known"),
			};
		}

		public Elem Color()
		{
			string k = Tag();
			// In extended builds KPIN reads only a colour; its three SLOT kids are created without
			// consuming any bytes.
			return k switch
			{
				"NONE" => null,
				"CNST" => E(Cat.Color, k, Real(), Real(), Real(), Real()),
				"KEYE" or "KEYP" => Keys(Cat.Color, k, 4),
				"FADE" => E(Cat.Color, k, Color(), Color(), Real()),
				"CFDE" => E(Cat.Color, k, Color(), Color(), Real(), Real()),
				"CHAN" => E(Cat.Color, k, Color(), Color(), Int()),
				"PULS" => E(Cat.Color, k, Int(), Int(), Color(), Color()),
				"PCOL" => E(Cat.Color, k),
				"CFDL" or "MULT" or "SUB_" or "ADD_" when Ext => E(Cat.Color, k, Color(), Color()),
				"VRTC" when Ext => E(Cat.Color, k, Vector(), Real()),
				"MDAO" when Ext => E(Cat.Color, k, Color(), Real()),
				"KPIN" when Ext => E(Cat.Color, k, Color(),
					new Elem { Cat = Cat.Real, Kind = "SLOT" },
					new Elem { Cat = Cat.Real, Kind = "SLOT" },
					new Elem { Cat = Cat.Real, Kind = "SLOT" }),
				_ => throw new InvalidDataException($"colour element {k} at {O - 4:x} is not known"),
			};
		}

		public Elem Mod()
		{
			string k = Tag();
			// CHAN, PULS and SPHV nest further mod-vectors, so one tree can mix vectors, reals,
			// ints and bools.
			return k switch
			{
				"NONE" => null,
				"CNST" => E(Cat.ModVector, k, Real(), Real(), Real()),
				"GRAV" or "SPOS" => E(Cat.ModVector, k, Vector()),
				"WIND" => E(Cat.ModVector, k, Vector(), Real()),
				"EXPL" => E(Cat.ModVector, k, Real(), Real()),
				"CHAN" => E(Cat.ModVector, k, Mod(), Mod(), Int()),
				"PULS" => E(Cat.ModVector, k, Int(), Int(), Mod(), Mod()),
				"EMPL" or "IMPL" or "LMPL" => E(Cat.ModVector, k, Vector(), Real(), Real(), Real(), Bool()),
				"SWRL" => E(Cat.ModVector, k, Vector(), Vector(), Real(), Real()),
				"BNCE" => E(Cat.ModVector, k, Vector(), Vector(), Real(), Real(), Bool()),
				"SPHV" when Ext => E(Cat.ModVector, k, Vector(), Real(), Mod()),
				_ => throw new InvalidDataException($"mod-vector element {k} at {O - 4:x} is not known"),
			};
		}

		public Elem Emitter()
		{
			string k = Tag();
			switch (k)
			{
				case "NONE":
					return null;
				// SETR is returned with kind SEMR, its kids null when the ILOC or IVEC sub-tags
				// are missing; each sub-tag's four bytes are consumed either way.
				case "SETR":
				{
					// Read as a plain emitter: the location and vector sub-tags, if present.
					Elem loc = null;
					Elem vec = null;
					if (Tag() == "ILOC")
					{
						loc = Vector();
						if (Tag() == "IVEC") vec = Vector();
					}
					return E(Cat.Emitter, "SEMR", loc, vec);
				}
				case "SEMR":
					return E(Cat.Emitter, k, Vector(), Vector());
				case "SPHE":
					return E(Cat.Emitter, k, Vector(), Real(), Real());
				case "ASPH":
					return E(Cat.Emitter, k, Vector(), Real(), Real(), Real(), Real(), Real(), Real());
				case "ELPS" when Ext:
					return E(Cat.Emitter, k, Vector(), Vector(), Vector(), Real(), Bool());
			}
			throw new InvalidDataException($"emitter element {k} at {O - 4:x} is not known");
		}

		public Elem Texture()
		{
			// Layout: kind tag, then a second tag; unless that tag is NONE an ID follows, so a
			// CNST texture whose second tag is NONE has ID 0.
			string k = Tag();
			if (k == "NONE") return null;
			uint id = Tag() != "NONE" ? Id() : 0;
			if (k == "CNST") return new Elem { Cat = Cat.Texture, Kind = k, Id = id };
			if (k == "TEXP" && Ext)
				return new Elem { Cat = Cat.Texture, Kind = k, Id = id, Kids = new[] { Int(), Int(), Real() } };
			if (k == "ATEX")
				return new Elem { Cat = Cat.Texture, Kind = k, Id = id, Kids = new[] { Int(), Int(), Int(), Int(), Int(), Bool() } };
			throw new InvalidDataException($"texture element {k} at {O - 8:x} is not known");
		}

		/// <summary>
		/// The tag is checked only for NONE; any other tag is followed by an ID read through Id.
		/// </summary>
		public Elem Asset(string type) =>
			Tag() == "NONE" ? null : new Elem { Cat = Cat.Asset, Kind = type, Id = Id() };
	}
}
