using System.Globalization;
using System.Text;
using MphRecomp.Import.Effects;
using MphRecomp.Import.Hd;
using MphRecomp.Import.Retro;
using static MphRecomp.Import.Retro.Mrea;

namespace MphRecomp.Import.Enemies;

/// <summary>
/// A stock enemy, from the disc.
/// </summary>
public sealed class EnemyImportKind : IImportKind
{
    public const String ConfigFile = "enemy.cfg";
    public const String FsmFile = "state.fsm2";
    /// <summary>The subfolder the enemy's body is exported into.</summary>
    public const String BodyDir = "body";

    public const UInt32 Patterned = 0xb3774750;   // the struct
    public const UInt32 StateMachine2 = 0xc1c7e255;   // the FSM
    public const UInt32 GibParticles = 0x684f00c9;   // the gib's PART

    public String Kind => "enemies";

    public IEnumerable<(String Name, String Sha1)> Sources(ImportRecipe recipe) =>
        HdRecipe.From(recipe).Paks.Select(p => (p.Name, p.Sha1));

    public void Run(ImportContext ctx, ImportRecipe recipe, String outDir, Action<Single, String>? progress, CancellationToken ct)
    {
        var h = HdRecipe.From(recipe);
        if (h.Game != "mp2") throw new NotSupportedException(recipe.Id + ": enemies from game '" + h.Game + "' are not importable yet");
        var paks = h.Paks.Select(p => ctx.Pak(p.Name)).ToArray();
        Export(id => Res(paks, h, id), recipe, outDir, progress, ct);
    }

    private static Byte[] Res(Pak[] paks, HdRecipe h, UInt32 id)
    {
        // The first pak in recipe order that holds the id wins.
        foreach (var pak in paks) if (pak.Contains(id)) return pak.Get(id);
        throw new KeyNotFoundException(id.ToString("x8") + " is in none of " + String.Join(", ", h.Paks.Select(p => p.Name)));
    }

    /// <summary>The testable core: the enemy's own script-instance file in, its data out.</summary>
    public static void Export(Func<UInt32, Byte[]> res, ImportRecipe recipe, String outDir, Action<Single, String>? progress, CancellationToken ct)
    {
        var h = HdRecipe.From(recipe);
        Directory.CreateDirectory(outDir);

        UInt32 area = recipe.Hex("area");
        uint instance = recipe.Hex("instance");
        var type = recipe.Str("type");
        // Both the instance id and the type have to match.
        var obj = Mrea.Read(res(area)).ReadScripts().FirstOrDefault(o => o.Id == instance && o.Type == type)
            ?? throw new InvalidDataException($"{recipe.Id}: no {type} {instance:x8} in area {area:x8}");

        var pat = obj.Root.Find(Patterned) ?? throw new InvalidDataException($"{recipe.Id}: {instance:x8} has no Patterned struct");
        UInt32 fsm = (pat.Find(StateMachine2) ?? throw new InvalidDataException($"{recipe.Id}: {instance:x8} names no state machine")).U32;
        // MaxValue stands for no gib property. Both it and 0 are left out of the config.
        UInt32 gib = pat.Find(GibParticles)?.U32 ?? UInt32.MaxValue;

        var fsmData = res(fsm);
        Fsm.Load(fsmData);   // proves the format this leaves is the one Fsm.cs reads
        File.WriteAllBytes(Path.Combine(outDir, FsmFile), fsmData);

        var cfg = new StringBuilder();
        cfg.Append(
            "# the enemy's own numbers, read from the disc (Import/Enemies/EnemyImportKind.cs)\n" +
            I($"type {type}\narea {area:x8}\ninstance {instance:x8}\nfsm {fsm:x8}\n"));
        if (gib != UInt32.MaxValue && gib != 0) cfg.Append(I($"gib {gib:x8}\n"));
        Leaves(obj.Root, "", cfg);
        File.WriteAllText(Path.Combine(outDir, ConfigFile), cfg.ToString());

        progress?.Invoke(0.1f, BodyDir);
        var bodyDir = Path.Combine(outDir, BodyDir);
        Bodies.BodyImporter.Export(res, h, bodyDir,
            progress == null ? null : (f, s) => progress(0.1f + 0.7f * f, s), ct);

        // the clip effects, from Echoes' own event records in the body's animation set
        progress?.Invoke(0.85f, "effects");
        ExportFx(res, recipe, h, gib, bodyDir);
        progress?.Invoke(1f, "done");
    }

    /// <summary>One line per leaf property, the path in hex a segment to a level.</summary>
    private static void Leaves(Property p, String path, StringBuilder cfg)
    {
        foreach (var c in p.Children ?? new List<Property>())
        {
            // Ids are joined from the root down, for example "0000abcd/00001234".
            var sub = path.Length == 0 ? $"{c.Id:x8}" : $"{path}/{c.Id:x8}";
            // A null Children list marks a leaf. Only leaves get a line.
            if (c.Children != null) Leaves(c, sub, cfg);
            else cfg.Append($"p {sub} {Convert.ToHexString(c.Data).ToLowerInvariant()}\n");
        }
    }

    /// <summary>
    /// The clip effects, from Echoes' own event records in the body's animation set: the authored
    /// timing, frame count, bone, scale and mode of each particle, and each sound. Every particle
    /// and swoosh a clip's records name is cut from the disc into fx/ with its texture beside it,
    /// so fx.cfg names exactly what is there.
    /// </summary>
    private static void ExportFx(Func<UInt32, Byte[]> res, ImportRecipe recipe, HdRecipe h, UInt32 gib, String bodyDir)
    {
        var fxDir = Path.Combine(bodyDir, "fx");
        // The folder is wiped and rebuilt on every run, so fx.cfg only ever lists files from this
        // run. The swoosh File.Exists check further down depends on starting from an empty folder.
        if (Directory.Exists(fxDir)) Directory.Delete(fxDir, true);
        Directory.CreateDirectory(fxDir);

        var ancs = Ancs.Parse(res(h.Ancs));
        var set = ancs.Set ?? throw new InvalidDataException($"{h.Ancs:x8}: no animation set");
        if (set.EventsAt < 0)
            throw new InvalidDataException($"{h.Ancs:x8}: no inline event sets (not an Echoes ANCS?)");
        var scos = EchoesEvents.Read(res(h.Ancs), set.EventsAt);
        var cinf = Cinf.Load(res(Ancs.FindCharacter(res(h.Ancs), h.Char).cinf));

        var clipEffects = new List<BodyFx.Event>();
        var clipSounds = new List<BodyFx.Sound>();
        foreach (var (clip, anim) in set.Anims)
        {
            var eset = scos.For(anim);
            if (eset == null) continue;
            foreach (var p in eset.Particles)
                clipEffects.Add(new BodyFx.Event(clip, p.Base.Time, (Int32)p.Frames, BoneName(cinf, p.Bone), p.Part, (Int32)p.Mode, p.Scale));
            foreach (var s in eset.Sounds)
                clipSounds.Add(new BodyFx.Sound(clip, s.Base.Time, s.Id, s.Base.Name.Replace(' ', '_')));
        }

        // every record's particle, swoosh and texture, and the gib the enemy's own config names,
        // cut from the disc whole, textures to PNG. A particle chain is PART nested in PART, the
        // swoosh's texture sits inside its SWHC, and each of those textures is an effect texture
        // in its own right, read the same way.
        var parts = new List<UInt32>();
        if (gib != UInt32.MaxValue && gib != 0) parts.Add(gib);
        var seenParts = new HashSet<UInt32>();
        // Texture ids are collected from particles and swooshes, then each one is decoded once, in
        // ascending id order.
        var textures = new SortedSet<UInt32>();
        // The queue starts with every clip record's particle, then the gib. Nested PARTs are added
        // as they are found, so a whole chain gets cut.
        var queue = new Queue<UInt32>(clipEffects.Select(e => e.Part).Concat(parts));
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // Each id is processed only once. This stops a PART that several records share, or a
            // chain that loops back on itself, from being cut twice or never finishing.
            if (!seenParts.Add(id)) continue;
            var data = res(id);
            // A GPSM's electric arc is not a PART, so it is checked for by its magic before
            // Part.Load. It is saved as it is and none of its dependencies are followed.
            if (data.Length >= 4 && data[0] == (Byte)'E' && data[1] == (Byte)'L' && data[2] == (Byte)'S' && data[3] == (Byte)'M')
            {
                File.WriteAllBytes(Path.Combine(fxDir, id.ToString("x8") + ".elsm"), data);   // a GPSM's electric arc
                continue;
            }
            var part = Part.Load(data, false, true);
            File.WriteAllBytes(Path.Combine(fxDir, id.ToString("x8") + ".part"), data);
            foreach (var (fcc, dep) in part.Dependencies())
            {
                if (fcc == "PART") queue.Enqueue(dep);
                else if (fcc == "TXTR") textures.Add(dep);
                else if (fcc == "SWHC" && !File.Exists(Path.Combine(fxDir, dep.ToString("x8") + ".swhc")))
                {
                    var swhc = res(dep);
                    var sw = Part.Swoosh.Load(swhc);
                    if (sw.Texture != 0) textures.Add(sw.Texture);
                    File.WriteAllBytes(Path.Combine(fxDir, dep.ToString("x8") + ".swhc"), swhc);
                }
            }
        }
        foreach (UInt32 tex in textures)
        {
            var rgba = Txtr.Decode(res(tex), out var fmt, out var tw, out var th)
                ?? throw new InvalidDataException($"texture {tex:x8}: format {fmt} is not decoded");
            PngOut.Write(Path.Combine(fxDir, tex.ToString("x8") + ".png"), rgba, tw, th);
        }

        // every sound a clip triggers, looked up by its id in the recipe's MusyX table and
        // rendered from the first of the recipe's sound groups that holds it, written as WAV
        var cfg = new StringBuilder();
        cfg.Append("# the enemy's clip effects (Import/Enemies/EnemyImportKind.cs, Echoes inline events)\n");
        foreach (var f in clipEffects)
            cfg.Append(I($"event {f.Clip} {f.Time:R} {f.Frames} {f.Bone} {f.Part:x8} {f.Mode} {f.Scale:R}\n"));
        foreach (var s in clipSounds)
            cfg.Append(I($"sound {s.Clip} {s.Time:R} {s.Id} {s.Name}\n"));
        foreach (var p in parts)
            cfg.Append($"part {p:x8}\n");
        if (recipe.Root.TryGetProperty("sfx", out var sfx))
        {
            var lookup = MusyX.Lookup(res(RecipeHex.HexOf(recipe, sfx.GetProperty("lookup"))));
            var groupEl = sfx.GetProperty("group");
            // "group" may be a single id or an array of ids.
            var groups = (groupEl.ValueKind == System.Text.Json.JsonValueKind.Array ? groupEl.EnumerateArray().AsEnumerable() : new[] { groupEl })
                .Select(x => Agsc.Parse(res(RecipeHex.HexOf(recipe, x)))).ToArray();
            // Each sound id is rendered once, in ascending order, even when many clips trigger it.
            foreach (UInt32 id in new SortedSet<UInt32>(clipSounds.Select(x => x.Id)))
            {
                int note = MusyX.Translate(lookup, id);
                // A negative note means the lookup has no entry, so there is no WAV and no sfx
                // line. The clip's sound line stays.
                if (note < 0) continue;
                // The first group, in recipe order, that renders non-empty PCM wins.
                var pcm = groups.Select(x => x.Render((UInt16)note)).FirstOrDefault(x => x != null && x.Pcm.Length > 0);
                if (pcm == null) continue;
                MusyX.WriteWav(Path.Combine(fxDir, BodyFx.SfxFile(id)), pcm.Pcm, pcm.Rate);
                cfg.Append(I($"sfx {id} {note}\n"));
            }
        }
        File.WriteAllText(Path.Combine(fxDir, "fx.cfg"), cfg.ToString());
    }

    /// <summary>The bone's name in the character's skeleton, or bone{id} where it has none.</summary>
    private static String BoneName(Cinf cinf, UInt32 id) =>
        cinf.Bones.TryGetValue(id, out var b) && !String.IsNullOrEmpty(b.Name) ? b.Name : $"bone{id}";

    /// <summary>
    /// The invariant culture keeps "." as the decimal point whatever the machine locale is, so the
    /// config files always parse the same way.
    /// </summary>
    private static String I(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}

internal static class RecipeHex
{
    /// <summary>A bare hex string in the recipe.</summary>
    public static UInt32 HexOf(this ImportRecipe a, System.Text.Json.JsonElement e) => UInt32.Parse(e.GetString()!, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
