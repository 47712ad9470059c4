// A body's particle effects and sound cues: the PARTs its animation events spawn, the CRSC's default
// effect and sound, the laser and any extra effects the recipe names. They are written under the
// body's fx folder with their textures, swooshes and waves, beside an fx.cfg the engine reads back.

using System.Globalization;
using System.Text;
using System.Text.Json;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Effects;

public static class BodyFx
{
    // The particle fields of the body's json; null when there is none.
    public static Spec From(ImportRecipe recipe)
    {
        if (!recipe.Root.TryGetProperty("fx", out JsonElement fx))
        {
            return null;
        }

        string[] clips = fx.TryGetProperty("clips", out JsonElement c)
            ? c.EnumerateArray().Select(x => x.GetString()).ToArray() : Array.Empty<string>();
        // The CRSC id is hex text in the json; without it the id stays 0, which Export reads as
        // "no CRSC".
        uint crsc = (uint)(fx.TryGetProperty("crsc", out JsonElement crscEl) ? (int)Hex(crscEl.GetString()) : 0);
        uint laser = (uint)(fx.TryGetProperty("laser", out JsonElement laserEl) ? (int)Hex(laserEl.GetString()) : 0);
        uint sfxLookup = 0;
        uint sfxGroup = 0;
        uint[] moreGroups = null;
        if (fx.TryGetProperty("sfx", out JsonElement sfx))
        {
            sfxLookup = Hex(sfx.GetProperty("lookup").GetString());
            // One group, hex, or an array of them: the first is the main group, the rest follow it.
            JsonElement g = sfx.GetProperty("group");
            uint[] groups = g.ValueKind == JsonValueKind.Array
                ? g.EnumerateArray().Select(x => Hex(x.GetString())).ToArray() : new[] { Hex(g.GetString()) };
            sfxGroup = groups[0];
            if (groups.Length > 1)
            {
                moreGroups = groups[1..];
            }
        }
        uint[] parts = fx.TryGetProperty("parts", out JsonElement parts2)
            ? parts2.EnumerateArray().Select(x => Hex(x.GetString())).ToArray() : null;
        uint[] sounds = fx.TryGetProperty("sounds", out JsonElement sounds2)
            ? sounds2.EnumerateArray().Select(x => x.GetUInt32()).ToArray() : null;
        return new Spec(clips, crsc, laser, sfxLookup, sfxGroup, parts, sounds, moreGroups);
    }

    /// <summary>
    /// Ids are bare hex digits, e.g. "1A" gives 26; text that is not hex throws FormatException,
    /// and more than eight digits overflows.
    /// </summary>
    private static uint Hex(string s) => uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    // The recipe's effects; a body without an fx block exports nothing.
    public static void Export(Func<uint, byte[]> res, ImportRecipe recipe, uint ancs, string outDir)
    {
        Spec spec = From(recipe);
        if (spec != null)
        {
            Export(res, spec, ancs, outDir);
        }
    }

    // One spec's assets and fx.cfg under outDir/fx, replacing an earlier export.
    public static void Export(Func<uint, byte[]> res, Spec spec, uint ancs, string outDir)
    {
        string dir = Path.Combine(outDir, "fx");
        if (Directory.Exists(dir))
        {
            // The folder always starts empty, so files from an earlier export never linger, and
            // the swoosh check below can use a file's existence to mean "already written in this
            // run".
            Directory.Delete(dir, true);
        }
        Directory.CreateDirectory(dir);

        List<Event> events = new();
        List<Sound> sounds = new();
        if (spec.Clips.Length > 0)
        {
            Ancs.AnimSet set = Ancs.Parse(res(ancs)).Set ?? throw new InvalidDataException($"{ancs:x8}: no animation set");
            foreach (string clip in spec.Clips)
            {
                Ancs.MetaAnim meta = set.Anims.FirstOrDefault(x => x.Item1 == clip).Item2
                    ?? throw new InvalidDataException($"{ancs:x8}: no clip {clip}");
                // Only the meta-animation's first primitive is used to find the clip's event data.
                uint anim = Ancs.Prims(meta).First().AnimId;
                uint evnt = set.Resources.FirstOrDefault(x => x.Item1 == anim).Item2;
                // 0 and uint.MaxValue both mean the resource table has no event id for this
                // animation.
                if (evnt == 0 || evnt == uint.MaxValue)
                {
                    evnt = Be.U32(res(anim), 8); // no event id in the table: the animation names it at offset 8
                }
                // If the animation's own field is also 0 or uint.MaxValue, the clip has no events
                // and is skipped.
                if (evnt != 0 && evnt != uint.MaxValue)
                {
                    ReadEvnt(res(evnt), clip, events, sounds);
                }
            }
        }

        // The CRSC's default effect and the laser join the clips' effects. Every PART's textures and
        // the swooshes' own come along.
        Crsc crsc = spec.Crsc != 0 ? Crsc.Load(res(spec.Crsc), false) : null;
        SortedDictionary<uint, Part> parts = new();
        // Sorted and deduplicated, so a texture shared by several effects is decoded once, in id
        // order.
        SortedSet<uint> textures = new();
        // Ids can repeat across events and PART dependencies; the parts dictionary is the visited
        // set, so each PART is loaded and written once, even when PARTs depend on each other in a
        // cycle.
        Queue<uint> queue = new(events.Select(e => e.Part));
        if (crsc != null && crsc.DefaultEffect != 0)
        {
            queue.Enqueue(crsc.DefaultEffect);
        }
        if (spec.Laser != 0)
        {
            queue.Enqueue(spec.Laser);
        }
        // Extra effects the animation never spawns, as the spec names them.
        foreach (uint id in spec.Parts ?? Array.Empty<uint>())
        {
            queue.Enqueue(id);
        }
        while (queue.Count > 0)
        {
            uint id = queue.Dequeue();
            if (parts.ContainsKey(id))
            {
                continue;
            }
            byte[] data = res(id);
            Part part = Part.Load(data, mp3: false, echoes: false);
            parts[id] = part;
            File.WriteAllBytes(Path.Combine(dir, $"{id:x8}.part"), data);
            foreach ((string ty, uint dep) in part.Dependencies())
            {
                if (ty == "PART")
                {
                    queue.Enqueue(dep);
                }
                else if (ty == "TXTR")
                {
                    textures.Add(dep);
                }
                else if (ty == "SWHC" && !File.Exists(Path.Combine(dir, $"{dep:x8}.swhc")))
                {
                    byte[] sw = res(dep);
                    uint sTex = Part.Swoosh.Load(sw, false).Texture;
                    if (sTex != 0)
                    {
                        textures.Add(sTex);
                    }
                    File.WriteAllBytes(Path.Combine(dir, $"{dep:x8}.swhc"), sw);
                }
            }
        }
        foreach (uint tex in textures)
        {
            // An undecodable format aborts the export; fx.cfg is written last, so that folder then
            // has no cfg and Config.Load gives null for it.
            byte[] pixels = Txtr.Decode(res(tex), out uint format, out int tw, out int th)
                ?? throw new InvalidDataException($"texture {tex:x8}: format {format} is not decoded");
            PngOut.Write(Path.Combine(dir, $"{tex:x8}.png"), pixels, tw, th);
        }

        StringBuilder cfg = new();
        cfg.Append("# the body's particle effects (Import/Effects/BodyFx.cs)\n");
        foreach (Event e in events)
        {
            // The field order must match the "event" case in Config.Load. ":R" round-trips the
            // floats exactly.
            cfg.Append(Inv($"event {e.Clip} {e.Time:R} {e.Frames} {e.Bone} {e.Part:x8} {e.Mode} {e.Scale:R}\n"));
        }
        foreach (Sound s in sounds)
        {
            cfg.Append(Inv($"sound {s.Clip} {s.Time:R} {s.Id} {s.Name}\n"));
        }
        if (crsc != null)
        {
            if (crsc.DefaultEffect != 0)
            {
                cfg.Append($"impact {crsc.DefaultEffect:x8}\n");
            }
            // uint.MaxValue means the CRSC has no default sound; Config.ImpactSound uses the same
            // value when this line is absent.
            if (crsc.DefaultSound != uint.MaxValue)
            {
                cfg.Append(Inv($"impactsound {crsc.DefaultSound}\n"));
            }
        }
        if (spec.Laser != 0)
        {
            cfg.Append($"laser {spec.Laser:x8}\n");
        }
        foreach (uint part in spec.Parts ?? Array.Empty<uint>())
        {
            cfg.Append($"part {part:x8}\n");
        }
        // The sound effects: each cue id goes through the lookup table and is rendered from the
        // first group that yields samples. A cue without a render gets no wave and no sfx line.
        if (spec.SfxLookup != 0 && spec.SfxGroup != 0)
        {
            short[] lookup = MusyX.Lookup(res(spec.SfxLookup));
            // The main group comes first, so it is tried first for every cue.
            Agsc[] tables = spec.MoreGroups == null
                ? new[] { Agsc.Parse(res(spec.SfxGroup)) }
                : new[] { spec.SfxGroup }.Concat(spec.MoreGroups).Select(g => Agsc.Parse(res(g))).ToArray();
            // Cues from clip events, the spec's extra sounds and the impact sound are merged; the
            // set renders each id only once.
            SortedSet<uint> soundIds = new(sounds.Select(x => x.Id).Concat(spec.Sounds ?? Array.Empty<uint>()));
            if (crsc != null && crsc.DefaultSound != uint.MaxValue)
            {
                soundIds.Add(crsc.DefaultSound);
            }
            foreach (uint id in soundIds)
            {
                int table = MusyX.Translate(lookup, id);
                // A negative table means the lookup has no entry for this cue.
                if (table < 0)
                {
                    continue;
                }
                Agsc.Rendered render = null;
                foreach (Agsc group in tables)
                {
                    Agsc.Rendered rendered = group.Render((ushort)table);
                    // A render with no samples counts as none, and the next group is tried.
                    if (rendered != null && rendered.Pcm.Length > 0)
                    {
                        render = rendered;
                        break;
                    }
                }
                if (render != null)
                {
                    MusyX.WriteWav(Path.Combine(dir, SfxFile(id)), render.Pcm, render.Rate);
                    // Config.Load reads this line back as a cue id to table index entry in Sfx.
                    cfg.Append(Inv($"sfx {id} {table}\n"));
                }
            }
        }
        File.WriteAllText(Path.Combine(dir, "fx.cfg"), cfg.ToString());
    }

    // Invariant-cultured cfg writing: a comma radix would make the loader misparse the numbers on
    // a machine whose culture uses one.
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    // The file name a cue's wave is stored under: sfx_<id>.wav.
    public static string SfxFile(uint id) => Inv($"sfx_{id}.wav");

    // A clip's event data: version, then a table [count, {place, 1 byte}], a table [count, {place,
    // u32, name}], the effect events [count, {place, type, 4 bytes, part, bone, scale, mode}], and from
    // version 2 the sound events [count, {place, id, f32, f32}].
    public static void ReadEvnt(byte[] b, string clip, List<Event> events, List<Sound> sounds)
    {
        int o = 0;
        static uint u32(byte[] b, ref int o) { uint v = Be.U32(b, o); o += 4; return v; }
        static float f32(byte[] b, ref int o) { float v = Be.F32(b, o); o += 4; return v; }
        static string str(byte[] b, ref int o) { string v = Be.CString(b, o, out int n); o = n + 1; return v; }
        // A place: 2 bytes, name, 2 bytes, the f32 weight, then 21 bytes.
        static (string, float) place(byte[] b, ref int o)
        {
            o += 2;
            string name = str(b, ref o);
            o += 2;
            float w = f32(b, ref o);
            // With a 3-letter name, a place spans 2 + 4 (name and terminator) + 2 + 4 + 21 = 33
            // bytes.
            o += 21;
            return (name, w);
        }
        uint version = u32(b, ref o);
        uint n = u32(b, ref o);
        for (uint i = 0; i < n; i++)
        {
            place(b, ref o);
            // Entries of this table are read only to step past them.
            o += 1;
        }
        n = u32(b, ref o);
        for (uint i = 0; i < n; i++)
        {
            place(b, ref o);
            u32(b, ref o);
            str(b, ref o);
        }
        n = u32(b, ref o);
        for (uint i = 0; i < n; i++)
        {
            // The place's weight becomes the event's Time, and the type becomes its Frames.
            float weight = place(b, ref o).Item2;
            int type = (int)u32(b, ref o);
            o += 4;
            uint part = u32(b, ref o);
            string bone = str(b, ref o);
            float scale = f32(b, ref o);
            int mode = (int)u32(b, ref o);
            events.Add(new Event(clip, weight, type, bone, part, mode, scale));
        }
        // Version 1 data ends after the effect events and has no sound table.
        if (version >= 2)
        {
            n = u32(b, ref o);
            for (uint i = 0; i < n; i++)
            {
                (string name, float weight) = place(b, ref o);
                uint id = u32(b, ref o);
                f32(b, ref o);
                f32(b, ref o);
                // Spaces become underscores because fx.cfg fields are split on spaces.
                sounds.Add(new Sound(clip, weight, id, name.Replace(' ', '_')));
            }
        }
    }

    public sealed record Spec(
        string[] Clips,
        uint Crsc, uint Laser = 0, uint SfxLookup = 0, uint SfxGroup = 0,
        uint[] Parts = null, uint[] Sounds = null, uint[] MoreGroups = null);

    public sealed record Event(string Clip, float Time, int Frames, string Bone, uint Part, int Mode, float Scale);

    public sealed record Sound(string Clip, float Time, uint Id, string Name);

    // An exported body's fx.cfg; Load gives null when there is none.
    public sealed class Config
    {
        public readonly List<Event> Events = new();
        public readonly List<Sound> Sounds = new();
        /// <summary>
        /// Impact and Laser stay 0 when their lines are absent.
        /// </summary>
        public uint Impact, ImpactSound = uint.MaxValue, Laser;
        public readonly List<uint> Parts = new();
        public readonly Dictionary<uint, int> Sfx = new();

        public static Config Load(string bodyDir)
        {
            string file = Path.Combine(bodyDir, "fx", "fx.cfg");
            if (!File.Exists(file))
            {
                return null;
            }
            Config conf = new();
            foreach (string line in File.ReadAllLines(file))
            {
                // Runs of spaces are tolerated. A line with an unknown keyword or too few fields
                // matches no case and is ignored.
                string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith('#'))
                {
                    continue;
                }
                CultureInfo inv = CultureInfo.InvariantCulture;
                switch (f[0])
                {
                    case "event" when f.Length >= 8:
                        conf.Events.Add(new Event(f[1], float.Parse(f[2], inv), int.Parse(f[3], inv),
                            f[4], Hex(f[5]), int.Parse(f[6], inv), float.Parse(f[7], inv)));
                        break;
                    case "sound" when f.Length >= 5:
                        conf.Sounds.Add(new Sound(f[1], float.Parse(f[2], inv), uint.Parse(f[3], inv), f[4]));
                        break;
                    case "impact" when f.Length >= 2:
                        conf.Impact = Hex(f[1]);
                        break;
                    case "impactsound" when f.Length >= 2:
                        conf.ImpactSound = uint.Parse(f[1], inv);
                        break;
                    case "laser" when f.Length >= 2:
                        conf.Laser = Hex(f[1]);
                        break;
                    case "part" when f.Length >= 2:
                        conf.Parts.Add(Hex(f[1]));
                        break;
                    case "sfx" when f.Length >= 3:
                        // A later sfx line for the same cue id overwrites the earlier one.
                        conf.Sfx[uint.Parse(f[1], inv)] = int.Parse(f[2], inv);
                        break;
                }
            }
            return conf;
        }
    }
}
