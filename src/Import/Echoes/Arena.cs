/*
 * Turns the JSON of an arena import recipe into an ArenaRecipe and passes it to
 * EchoesArena.Import. ArenaRecipe.From finds the arena definition by the recipe's name. It then
 * copies the main pak, an optional scale, up to five optional extra paks, a jingle file, crate
 * items and launch pads, reading each one only when its key is present. EchoesArenaImportKind
 * calls From in both Sources and Run: Sources lists the main pak and every non-empty optional name
 * with its SHA-1, and Run opens the same names through the import context.
 */
using MphRead;
using MphRecomp.Arenas;
using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Echoes;

// The recipe JSON for one Echoes deathmatch arena: which arena, which paks and files, and the inset scale.
public sealed class ArenaRecipe
{
    public EchoesArena.Def Def = null!;
    public string Pak = "", PakSha1 = "";
    /// <summary>
    /// Kept unchanged when the recipe has no "scale" key.
    /// </summary>
    public float Scale = 0.5925926f;
    // The score jingle file; empty where the recipe names none.
    public string Jingle = "", JingleSha1 = "";
    // The crates' items in order; null where the recipe gives none.
    public List<ItemType> Crates;
    // The optional extra paks handed on to the arena import; empty where the recipe names none.
    public string AudioPak = "", AudioPakSha1 = "", HudPak = "", HudPakSha1 = "";
    public string SpiderFxPak = "", SpiderFxPakSha1 = "";
    public string GunFxPak = "", GunFxPakSha1 = "", MiscPak = "", MiscPakSha1 = "";
    // The launch pads; empty where the recipe gives none.
    public readonly List<ArenaCannons.Cannon> Pads = new();

    /// <summary>
    /// Throws InvalidDataException when no EchoesArena definition has a Key equal to the recipe's
    /// name; the main pak and its SHA-1 are always read, the rest only when their key exists.
    /// </summary>
    public static ArenaRecipe From(ImportRecipe r)
    {
        ArenaRecipe result = new()
        {
            Def = EchoesArena.All.FirstOrDefault(d => d.Key == r.Name)
                ?? throw new InvalidDataException($"{r.Id}: no Echoes arena '{r.Name}'"),
            Pak = r.Str("pak"), PakSha1 = r.Str("pakSha1"),
        };
        if (r.Root.TryGetProperty("scale", out var s))
        {
            result.Scale = s.GetSingle();
        }
        // Each optional SHA-1 is read only once its name key is present; a JSON null name becomes
        // empty, which Sources and Run then treat as no pak.
        if (r.Root.TryGetProperty("audioPak", out var ap))
        {
            result.AudioPak = ap.GetString() ?? ""; result.AudioPakSha1 = r.Str("audioPakSha1");
        }
        if (r.Root.TryGetProperty("hudPak", out var hp))
        {
            result.HudPak = hp.GetString() ?? ""; result.HudPakSha1 = r.Str("hudPakSha1");
        }
        if (r.Root.TryGetProperty("gunFxPak", out var fp))
        {
            result.GunFxPak = fp.GetString() ?? ""; result.GunFxPakSha1 = r.Str("gunFxPakSha1");
        }
        if (r.Root.TryGetProperty("spiderFxPak", out var xp))
        {
            result.SpiderFxPak = xp.GetString() ?? ""; result.SpiderFxPakSha1 = r.Str("spiderFxPakSha1");
        }
        if (r.Root.TryGetProperty("miscPak", out var mp))
        {
            result.MiscPak = mp.GetString() ?? ""; result.MiscPakSha1 = r.Str("miscPakSha1");
        }
        if (r.Root.TryGetProperty("jingle", out var j))
        {
            result.Jingle = j.GetString() ?? ""; result.JingleSha1 = r.Str("jingleSha1");
        }
        // A present "crates" key, even with an empty array, gives a non-null list, while an absent
        // key leaves Crates null.
        if (r.Root.TryGetProperty("crates", out var crates))
        {
            result.Crates = new List<ItemType>();
            foreach (var e in crates.EnumerateArray())
            {
                string name = e.GetString() ?? "";
                // Enum.TryParse also accepts numeric strings, so the check rejects the value -1
                // whether it came from a name or a number; any failed parse throws with the
                // offending name.
                if (!Enum.TryParse(name, out ItemType id) || id == (ItemType)(-1))
                {
                    throw new InvalidDataException($"{r.Id}: crates: no MPH item '{name}'");
                }
                result.Crates.Add(id);
            }
        }
        if (r.Root.TryGetProperty("pads", out var pads))
        {
            // Every pad field except "target" is required; JsonElement.GetProperty throws when one
            // is missing, so one incomplete pad fails the whole recipe.
            foreach (var e in pads.EnumerateArray())
            {
                result.Pads.Add(new ArenaCannons.Cannon
                {
                    Slot = Vec(e, "slot"), Pad = Vec(e, "pad"), Launch = Vec(e, "launch"),
                    Target = e.TryGetProperty("target", out var tg) ? Vec(e, "target") : [],
                    LockFrames = e.GetProperty("lockFrames").GetUInt16(),
                    AltOk = e.GetProperty("altOk").GetBoolean(),
                    Dropped = e.GetProperty("dropped").GetBoolean(),
                    Plan = e.GetProperty("plan").GetString() ?? "",
                    Landed = Vec(e, "landed"),
                    Miss = e.GetProperty("miss").GetSingle(),
                    AltMiss = e.GetProperty("altMiss").GetSingle(),
                    AltLanded = Vec(e, "altLanded")
                });
            }
        }
        return result;
    }
    /// <summary>
    /// Reads the array under key as floats and demands exactly three; for example "slot": [1, 2]
    /// throws "slot: expected 3 numbers, got 2".
    /// </summary>
    private static float[] Vec(System.Text.Json.JsonElement o, string key)
    {
        float[] v = o.GetProperty(key).EnumerateArray().Select(x => x.GetSingle()).ToArray();
        return v.Length == 3 ? v : throw new InvalidDataException($"{key}: expected 3 numbers, got {v.Length}");
    }
}

// Imports one Echoes deathmatch arena from its paks into EchoesArena's layout folder.
public sealed class EchoesArenaImportKind : IImportKind
{
    public string Kind => "arenas";
    public IEnumerable<(string Name, string Sha1)> Sources(ImportRecipe recipe)
    {
        // The yield order is fixed: the main pak first, then audio, HUD, gun effects, spider
        // effects, misc pak and jingle, each only when its name is non-empty.
        ArenaRecipe r = ArenaRecipe.From(recipe);
        yield return (r.Pak, r.PakSha1);
        if (r.AudioPak != "")
        {
            yield return (r.AudioPak, r.AudioPakSha1);
        }
        if (r.HudPak != "")
        {
            yield return (r.HudPak, r.HudPakSha1);
        }
        if (r.GunFxPak != "")
        {
            yield return (r.GunFxPak, r.GunFxPakSha1);
        }
        if (r.SpiderFxPak != "")
        {
            yield return (r.SpiderFxPak, r.SpiderFxPakSha1);
        }
        if (r.MiscPak != "")
        {
            yield return (r.MiscPak, r.MiscPakSha1);
        }
        if (r.Jingle != "")
        {
            yield return (r.Jingle, r.JingleSha1);
        }
    }
    public void Run(ImportContext ctx, ImportRecipe recipe, string outDir, Action<float, string> progress, CancellationToken ct)
    {
        ArenaRecipe r = ArenaRecipe.From(recipe);
        // The arena definition's game must match the recipe's game, so a mismatch is refused
        // before any pak is opened.
        if (recipe.Game != r.Def.Game)
        {
            throw new NotSupportedException($"{recipe.Id}: arenas from game '{recipe.Game}' are not importable");
        }
        Pak pak = ctx.Pak(r.Pak);
        // The jingle is fetched as a plain file with ctx.File, while every other source is opened
        // as a Pak; each optional argument is null when its name is empty.
        EchoesArena.Import(pak, r.Def, EchoesArena.Layout.Folder(outDir), r.Scale, r.Pads, progress: progress, ct: ct,
            crates: r.Crates,
            audio: r.AudioPak != "" ? ctx.Pak(r.AudioPak) : null, hud: r.HudPak != "" ? ctx.Pak(r.HudPak) : null,
            gunFx: r.GunFxPak != "" ? ctx.Pak(r.GunFxPak) : null,
            jingle: r.Jingle != "" ? ctx.File(r.Jingle) : null,
            spiderFx: r.SpiderFxPak != "" ? ctx.Pak(r.SpiderFxPak) : null,
            misc: r.MiscPak != "" ? ctx.Pak(r.MiscPak) : null);
    }
}
