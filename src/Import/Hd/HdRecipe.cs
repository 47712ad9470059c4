/*
 * Turns a parsed ImportRecipe into typed fields, reading both the recipe's accessors and its raw
 * JSON root, then checking that the fields fit together. From is the only method that fills them.
 * It sets the identity and model-choice fields first, then reads the mp4-only blocks, then
 * enforces the mp3 and static rules, and finally reads paks and the optional lists. Any broken
 * rule throws InvalidDataException, with a message that starts with the recipe id.
 */
using System.Globalization;
using System.Text.Json;

namespace MphRecomp.Import.Hd;

public sealed class HdRecipe
{
    public string Name = "";
    public string Game = "";
    public string DiscId = "";

    public string Char = "";

    public PakRef[] Paks = [];

    public sealed record PakRef(string Name, string Sha1);

    public ulong[] Chars = [];

    public uint Ancs;

    /// <summary>The file's CMDL id, which names a rigid model directly with no skeleton; or null.</summary>
    public ulong? Cmdl;

    /// <summary>
    /// Set only when "model" is present, and From rejects it unless Ancs is nonzero and Static is
    /// false.
    /// </summary>
    public uint? Model;

    /// <summary>
    /// Stays null unless "scale" is given; unlike Height it has no default.
    /// </summary>
    public double? Scale;

    /// <summary>
    /// Kept at 17.5 unless the JSON has a "height" number.
    /// </summary>
    public double Height = 17.5;

    public bool Static;

    public bool RigidHeadBand;

    public int MatSet;

    public int[]? Core;

    public VeinBall.Spec? Veins;

    public HdRecolor? Recolor;

    public string? StemName;
    /// <summary>
    /// With no StemName, a Name of "Foo" gives "DolFoo".
    /// </summary>
    public string Stem => StemName ?? "Dol" + Name;

    public string[] Skip = [];

    public Attach[] Attaches = [];

    public sealed record Attach(uint Cmdl, string Locator, string Bone);

    public Add[] Adds = [];

    public sealed record Add(uint Cmdl, int MatSet);

    public Hold[] Holds = [];

    public sealed record Hold(string Bone, double Cut, string[] Anchor, double Scale);

    public Borrow[] Borrows = [];

    public sealed record Borrow(ulong Char, string[] Names);

    public string Smdl = "";
    public string Chpr = "";
    public string AssetsSha1 = "";

    /// <summary>
    /// Filled only for mp4 from the "look" object; a repeated key overwrites the earlier value,
    /// since the indexer is used rather than Add.
    /// </summary>
    public readonly Dictionary<string, double> Look = new(StringComparer.Ordinal);

    public readonly List<Mark> Marks = [];
    public string MarksNote = "";

    public string FlourishChpr = "";
    public string FlourishChprSha1 = "";
    public string FlourishIdle = "";
    public string[] FlourishClips = [];

    public sealed record Mark(string Name, double X, double Y, double Z);

    public static HdRecipe From(ImportRecipe r)
    {
        JsonElement j = r.Root;
        string? cmdl = r.OptStr("cmdl");
        // chars is true whenever the property exists, even if the array is empty; prime4 is an
        // exact match on "mp4".
        bool chars = j.TryGetProperty("chars", out JsonElement ch), prime4 = r.Game == "mp4";
        // Ancs is read via r.Hex("ancs") only when there is no cmdl, no chars and the game is not
        // mp4; otherwise it stays 0. Char is required when there is no cmdl, and falls back to "x"
        // when there is one.
        var h = new HdRecipe
        {
            Name = r.Name, Game = r.Game,
            DiscId = r.OptStr("discId") ?? "",
            Cmdl = cmdl == null ? null : Hex64(cmdl),
            Ancs = cmdl != null || chars || prime4 ? 0 : r.Hex("ancs"),
            Char = cmdl == null ? r.Str("char") : r.OptStr("char") ?? "x",
            Chars = chars ? ch.EnumerateArray().Select(x => Hex64(x.GetString()!)).ToArray() : [],
            Static = r.Bool("static", false),
            MatSet = r.Int("matset", 0),
            RigidHeadBand = r.Bool("rigidHeadBand", false),
        };
        if (prime4)
        {
            h.Smdl = r.Str("smdl").ToLowerInvariant();
            h.Chpr = r.Str("chpr").ToLowerInvariant();
            h.AssetsSha1 = r.Str("assetsSha1").ToLowerInvariant();
            // Only the length is checked here: 40 characters, the size of a hex SHA-1.
            if (h.AssetsSha1.Length != 40)
                throw new InvalidDataException(r.Id + ": assetsSha1 must be a SHA-1");
            if (j.TryGetProperty("look", out JsonElement lk))
                foreach (JsonProperty p in lk.EnumerateObject())
                    h.Look[p.Name] = p.Value.GetDouble();
            if (j.TryGetProperty("marks", out JsonElement mk))
            {
                h.MarksNote = mk.GetProperty("note").GetString() ?? "";
                // A "marks" block must have both "note" and "joints", and each joint must be an
                // array of exactly three numbers.
                foreach (JsonProperty p in mk.GetProperty("joints").EnumerateObject())
                {
                    double[] xyz = p.Value.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    if (xyz.Length != 3)
                        throw new InvalidDataException(r.Id + ": mark " + p.Name + " needs x, y, z");
                    h.Marks.Add(new Mark(p.Name, xyz[0], xyz[1], xyz[2]));
                }
            }

            if (j.TryGetProperty("flourish", out JsonElement fl))
            {
                // All four flourish properties are required once the block exists; chpr and its
                // sha1 are lowercased, while idle and clips keep their case.
                h.FlourishChpr = fl.GetProperty("chpr").GetString()!.ToLowerInvariant();
                h.FlourishChprSha1 = fl.GetProperty("chprSha1").GetString()!.ToLowerInvariant();
                h.FlourishIdle = fl.GetProperty("idle").GetString()!;
                h.FlourishClips = fl.GetProperty("clips").EnumerateArray().Select(x => x.GetString()!).ToArray();
            }
        }

        string? model = r.OptStr("model");
        // An mp3 recipe with no cmdl must list CHAR ids, because Ancs is 0 whenever "chars" is
        // present.
        if (h.Game == "mp3" && h.Cmdl == null && h.Chars.Length == 0)
            throw new InvalidDataException(r.Id + ": a Prime 3 character names its CHAR ids (\"chars\")");
        if (h.Cmdl != null && !h.Static)
            throw new InvalidDataException(
                r.Id + ": a model by its CMDL id has no skeleton: it must be static");
        if (model != null)
        {
            // Ancs is 0 for cmdl, chars and mp4 recipes, so "model" only passes on a non-static
            // ancs + char recipe.
            if (h.Ancs == 0 || h.Static)
                throw new InvalidDataException(r.Id + ": \"model\" goes on a skinned ancs + char character");
            h.Model = Hex(model);
        }

        if (j.TryGetProperty("height", out JsonElement he)) h.Height = he.GetDouble();
        if (j.TryGetProperty("scale", out JsonElement sc)) h.Scale = sc.GetDouble();
        var paks = new List<PakRef>();
        foreach (JsonElement pk in j.GetProperty("paks").EnumerateArray())
        {
            // For mp4, a pak without "sha1" gets "" and its length is never checked. For other
            // games, "sha1" is required by GetProperty, and a lowercased value must be 40
            // characters.
            string sha1 = prime4 && !pk.TryGetProperty("sha1", out _)
                ? "" : (pk.GetProperty("sha1").GetString() ?? "").ToLowerInvariant();
            var pk1 = new PakRef(pk.GetProperty("name").GetString()!, sha1);
            if (!prime4 && pk1.Sha1.Length != 40)
                throw new InvalidDataException(r.Id + ": " + pk1.Name + ": sha1 must be a SHA-1");
            paks.Add(pk1);
        }

        // At least one pak is required; an empty "paks" array fails here.
        if (paks.Count == 0) throw new InvalidDataException(r.Id + ": no paks");
        h.Paks = paks.ToArray();
        if (j.TryGetProperty("attach", out JsonElement at))
            h.Attaches = at.EnumerateArray().Select(x => new Attach(
                Hex(x.GetProperty("cmdl").GetString()!),
                x.GetProperty("locator").GetString()!,
                x.GetProperty("bone").GetString()!)).ToArray();
        // Each added model's matset defaults to 0, independent of the recipe-level MatSet.
        if (j.TryGetProperty("add", out JsonElement ad))
            h.Adds = ad.EnumerateArray().Select(x => new Add(
                Hex(x.GetProperty("cmdl").GetString()!),
                x.TryGetProperty("matset", out var s) ? s.GetInt32() : 0)).ToArray();
        // Core stays null when absent, so callers can tell "not given" from an empty list.
        if (j.TryGetProperty("core", out _)) h.Core = r.Ints("core");
        if (j.TryGetProperty("recolor", out JsonElement rc))
            h.Recolor = HdRecolor.Parse(rc);

        if (j.TryGetProperty("veins", out JsonElement ve))
        {
            // Veins are only allowed on static recipes, the reverse of the hold and attach rules
            // below.
            if (!h.Static)
                throw new InvalidDataException(r.Id + ": \"veins\" rebuilds a static ball");
            int[] IntArray(string k) => ve.GetProperty(k).EnumerateArray().Select(x => x.GetInt32()).ToArray();
            h.Veins = new VeinBall.Spec(
                Hex(ve.GetProperty("ancs").GetString()!), ve.GetProperty("char").GetString()!,
                ve.GetProperty("pose").GetString()!, ve.GetProperty("shell").GetInt32(),
                ve.GetProperty("red").GetInt32(), IntArray("blue"),
                ve.GetProperty("vent").GetInt32(), IntArray("middle"));
        }

        if (j.TryGetProperty("hold", out JsonElement hj))
        {
            var holds = new List<Hold>();
            foreach (JsonElement x in hj.EnumerateArray())
            {
                string[] anchor = x.GetProperty("anchor").EnumerateArray().Select(v => v.GetString()!).ToArray();
                // An empty anchor list is rejected; a missing "scale" means 1.
                if (anchor.Length == 0)
                    throw new InvalidDataException(r.Id + ": a held part names its anchor bones");
                holds.Add(new Hold(
                    x.GetProperty("bone").GetString()!, x.GetProperty("cut").GetDouble(), anchor,
                    x.TryGetProperty("scale", out JsonElement s) ? s.GetDouble() : 1));
            }

            h.Holds = holds.ToArray();
        }

        if (j.TryGetProperty("clips", out JsonElement cl))
            h.Borrows = cl.EnumerateArray().Select(x => new Borrow(
                Hex64(x.GetProperty("char").GetString()!),
                x.GetProperty("names").EnumerateArray().Select(v => v.GetString()!).ToArray())).ToArray();
        if (j.TryGetProperty("skip", out JsonElement sk))
            h.Skip = sk.EnumerateArray().Select(x => x.GetString()!).ToArray();
        // These static checks run after all lists are read, so a static recipe with holds or
        // attaches still parses them first and then throws.
        if (h.Static && h.Holds.Length > 0)
            throw new InvalidDataException(r.Id + ": a static model has no hand to hold a part");
        if (h.Static && h.Attaches.Length > 0)
            throw new InvalidDataException(r.Id + ": a static model has no skeleton to attach to");
        return h;
    }

    /// <summary>
    /// HexNumber takes bare hex digits with no "0x" prefix; bad digits throw FormatException, and
    /// values wider than 32 or 64 bits throw OverflowException.
    /// </summary>
    private static uint Hex(string s) => uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    private static ulong Hex64(string s) => ulong.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
