using MphRecomp.Import;
using MphRecomp.Import.Retro;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

// The spider ball in Echoes: its loop sound and the effect files and
// textures it is drawn with.
//
// The sound is rendered from the audio pak into one file beside the
// level's other data.
public static class EchoesSpider
{
	public const string LoopFile = "spider_loop.wav";

	// The sound lookup table and the morph ball sound group in the audio pak,
	// and the id of the loop within it.
	const uint SoundLookup = 0xB7C1B3A7;
	const uint SoundGroup = 0x51674564;
	const uint LoopId = 0x2641;
	public const string FxDir = "spider_fx";
	public const uint BeadsId = 0x22B005A1; // the track beads
	public const uint ArcsId = 0x4735D6E1;  // the big arcs
	public static bool HasTrack(string key) => key is "M01_SidehopperStation" or "M05_SpiderComplex";

	// The ball's one sound. If it can't be rendered, the old file is
	// removed and the notes say why.
	internal static void ImportSound(Pak audio, string hdDir, List<string> notes, bool any)
	{
		string path = Path.Combine(hdDir, LoopFile);
		// The old file goes first, so a run that writes nothing never leaves a stale loop behind.
		if (File.Exists(path)) File.Delete(path);
		if (!any) return;
		if (audio is null || !audio.Contains(SoundLookup) || !audio.Contains(SoundGroup))
		{
			notes.Add("spider ball sound: no AudioGrp.pak (or its morph ball group); none written");
			return;
		}

		short[] tranTab = MusyX.Lookup(audio.Get(SoundLookup));
		Agsc grp = Agsc.Parse(audio.Get(SoundGroup));
		// The table maps the loop id to an sfx index in the group; a negative index means no
		// entry, and nothing is rendered.
		int idx = MusyX.Translate(tranTab, LoopId);
		Agsc.Rendered r = idx >= 0 ? grp.Render((ushort)idx) : null;
		if (r is null || r.Loop.Length == 0)
		{
			notes.Add($"spider ball sound: loop ({LoopId:x4}, sfx {idx}) not rendered");
			return;
		}
		MusyX.WriteWav(path, r.Loop, r.Rate);
		// The length is samples over rate, so 44100 samples at 22050 Hz reads 2.00 s.
		notes.Add($"spider ball sound: loop (sfx {idx}, {(float)r.Loop.Length / r.Rate:0.00} s)");
	}

	// The ball's look: its effect trees, walked whole from the two roots,
	// and the textures they read. Effect files are copied as they are and
	// textures decode to PNG.
	internal static void ImportFx(Pak pak, string hdDir, List<string> notes, bool any)
	{
		string dir = Path.Combine(hdDir, FxDir);
		// The whole folder is cleared, so files from an earlier walk with other roots do not
		// linger.
		if (Directory.Exists(dir)) Directory.Delete(dir, true);
		if (!any) return;
		if (pak is null)
		{
			notes.Add("spider ball look: no TestAnim.pak; the drawn stand-in is used");
			return;
		}
		Directory.CreateDirectory(dir);
		FxWalk(pak, FxRoots, dir, notes);
	}

	// Every effect file reachable from the roots, and every texture a
	// walked file names. Returns how many effect records were counted.
	public static int FxWalk(Pak pak, IEnumerable<uint> roots, string dir, List<string> notes)
	{
		var seen = new HashSet<uint>();
		var txtrs = new SortedSet<uint>();
		var queue = new Queue<uint>(roots);
		var missing = new List<uint>();
		var broken = new List<string>();
		while (queue.Count > 0)
		{
			uint id = queue.Dequeue();
			// Each id is handled once, which stops cycles and shared children from being walked or
			// written twice.
			if (!seen.Add(id)) continue;
			if (!pak.Contains(id)) { missing.Add(id); continue; }
			string type = pak.TypeOf(id);
			// Other types are neither written nor followed, but they stay in the seen set.
			if (type is not ("PART" or "ELSC" or "SWHC")) continue;
			byte[] bytes = pak.Get(id);
			IEnumerable<(string, uint)> deps;
			try
			{
				deps = type switch
				{
					"PART" => Part.Load(bytes, false, echoes: true).Dependencies(),
					"ELSC" => Elsc.Load(bytes, false).Dependencies(),
					_ => Part.Swoosh.Load(bytes, false).Texture is uint st and not 0 and not uint.MaxValue
						? new[] { ("TXTR", st) } : Array.Empty<(string, uint)>(),
				};
			}
			catch (Exception e) { broken.Add($"{type} {id:x8}: {e.Message}"); continue; }
			// A null folder walks and counts without writing anything.
			if (dir is not null)
				File.WriteAllBytes(Path.Combine(dir, $"{id:x8}.{type.ToLowerInvariant()}"), bytes);
			foreach ((string t, uint u) in deps)
			{
				// Zero and all-ones mark an empty reference and are never followed.
				if (u is 0 or uint.MaxValue) continue;
				if (t == "TXTR") txtrs.Add(u);
				else if (t is "PART" or "ELSC" or "SWHC") queue.Enqueue(u);
			}
		}
		int wrote = 0;
		foreach (uint id in txtrs)
		{
			if (!pak.Contains(id)) { missing.Add(id); continue; }
			byte[] bytes = pak.Get(id);
			// Format 9 is read by HyperFx.Rgba8; every other format goes through Txtr.Decode.
			byte[] rgba = Txtr.Header(bytes).Item1 == 9
				? Import.Effects.HyperFx.Rgba8(bytes, out int iw, out int ih)
				: Txtr.Decode(bytes, out _, out iw, out ih);
			if (rgba is null) { broken.Add($"TXTR {id:x8} format {Txtr.Header(bytes).Item1}"); continue; }
			if (dir is not null) PngOut.Write(Path.Combine(dir, $"{id:x8}.png"), rgba, iw, ih);
			wrote++;
		}
		int effects = seen.Count - missing.Count - broken.Count;
		notes.Add($"spider ball look: {effects} effect files, {wrote} textures"
			+ (missing.Count > 0 ? "; not in the pak: " + string.Join(", ", missing.ConvertAll(m => m.ToString("x8"))) : "")
			+ (broken.Count > 0 ? "; unread: " + string.Join(", ", broken) : ""));
		return effects;
	}

	public static readonly uint[] FxRoots = { BeadsId, ArcsId };
}
