/*
 * Exports the effect assets behind a set of named roles from Corruption paks and writes a config
 * that Config.Load reads back. Export first maps each 32-bit folded id to its full 64-bit id
 * across all paks and marks folds that different ids share. Sound roles are decoded straight into
 * WAV clips. Every other role is walked breadth-first through its effect dependencies: each effect
 * package is written once and texture ids are collected, then decoded to PNG. File names and
 * config lines use folded ids, so the fold map must be built before the walk.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using MphRecomp.Import.Retro;
using MphRecomp.Import.Retro3;

namespace MphRecomp.Import.Effects;

// Corruption's Hyper Mode effects, named by role. Three kinds of output are written: effect packages are
// copied verbatim, their textures are re-encoded as RGBA PNGs, and CAUD clips become 16-bit PCM WAVs.
// hyper.cfg ties the roles to these files.
public static class HyperFx
{
    public const string Folder = "hyper";

    // The recipe's "hyperfx" object maps each role to its hex asset id; null when the recipe has none.
    public static (string Role, ulong Id)[]? From(ImportRecipe recipe) =>
        recipe.Root.TryGetProperty("hyperfx", out var e)
            ? e.EnumerateObject().Select(p => (p.Name, ulong.Parse(p.Value.GetString()!, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture))).ToArray()
            : null;

    /// <summary>
    /// Returns 0 and leaves the output folder untouched when the recipe has no "hyperfx" object.
    /// </summary>
    public static int Export(Pak3Set res, ImportRecipe recipe, string outDir) =>
        From(recipe) is { } roles ? Export(res, roles, outDir) : 0;

    // hyper.cfg lists each effect role as <role> <type> <folded id>; a sound role's clips are <role>_<n>.wav.
    public static int Export(Pak3Set res, (string Role, ulong Id)[] roles, string outDir)
    {
        // The hyper folder is deleted and recreated so that files from an earlier export do not
        // remain alongside the new ones.
        string dir = Path.Combine(outDir, Folder);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
        Directory.CreateDirectory(dir);
        // Part.Fold narrows asset ids to 32 bits, so two ids can meet here; such a fold is refused, not guessed.
        Dictionary<uint, ulong> full = new();
        HashSet<uint> clash = new();
        foreach (Pak3 p in res.Paks)
        {
            foreach (ulong id in p.Order)
            {
                uint f = Part.Fold(id);
                // The same full id seen again in another pak is not a clash; only a different full
                // id landing on a fold already taken is, and the first full id stays in the map.
                if (full.TryGetValue(f, out ulong prev) && prev != id)
                {
                    clash.Add(f);
                }
                else
                {
                    full[f] = id;
                }
            }
        }
        // Full turns a folded id from a dependency back into the 64-bit id that res.Get needs,
        // throwing if the fold is shared or unknown.
        ulong Full(uint ai) => clash.Contains(ai) ? throw new InvalidDataException($"{ai:x8}: two Corruption ids fold to it") :
            full.TryGetValue(ai, out ulong v) ? v : throw new InvalidDataException($"{ai:x8}: not in the paks");
        bool Clash(ulong id) => clash.Contains(Part.Fold(id));
        HashSet<ulong> done = new();
        SortedSet<uint> textures = new();
        var queue = new Queue<ulong>();
        StringBuilder cfg = new("# Dark Samus's Corruption Hyper Mode effects (Import/Effects/HyperFx.cs)\n");
        int files = 0;
        foreach ((string role, ulong rid) in roles)
        {
            string ty = res.TypeOf(rid) ?? throw new InvalidDataException($"hyperfx {role}: {rid:x16} is in none of the paks");
            if (Clash(rid))
            {
                throw new InvalidDataException($"hyperfx {role}: {rid:x16} folds onto another id");
            }
            // Each clip of a CAUD role becomes <role>_<i>.wav plus one sound line; the weight uses
            // the R format so the same float is parsed back, and loops is written as 1 or 0.
            if (ty == "CAUD")
            {
                var caud = Caud3.Load(res.Get(rid));
                for (int i = 0; i < caud.Entries.Count; i++)
                {
                    (short[] samples, int rate, _, int mult) = Caud3.Decode(res.Get(caud.Entries[i].Clip));
                    MusyX.WriteWav(Path.Combine(dir, SoundFile(role, i)), samples, rate);
                    files++;
                    cfg.Append(Inv($"sound {role} {i} {caud.Entries[i].Weight:R} {(caud.Loops ? 1 : 0)} {caud.Entries[i].Index} {caud.Entries[i].Parm0} {mult}\n"));
                }
            }
            else
            {
                cfg.Append(Inv($"role {role} {ty} {Part.Fold(rid):x8}\n"));
                queue.Enqueue(rid);
            }
        }
        while (queue.Count > 0)
        {
            ulong id = queue.Dequeue();
            // done holds full ids, so an effect reached from several roles or through a cycle is
            // written only once.
            if (!done.Add(id))
            {
                continue;
            }
            string ty = res.TypeOf(id) ?? throw new InvalidDataException($"{id:x16} is in none of the paks");
            byte[] bytes = res.Get(id);
            // Each type yields its outgoing references; DPSC keeps only textures and USRC has
            // none, while any other type stops the export as not an effect.
            IEnumerable<(string Type, uint Id)> deps = ty switch
            {
                "PART" => Part.Load(bytes).Dependencies(),
                "SWHC" => Part.Swoosh.Load(bytes).Texture is var t and not (0 or uint.MaxValue)
                    ? new[] { ("TXTR", t) } : Array.Empty<(string, uint)>(),
                "ELSC" => Elsc.Load(bytes).Dependencies(),
                "WPSC" => WpscDeps(Wpsc.Load(bytes)),
                "CRSC" => Crsc.Load(bytes) is var cr ? new[] { ("PART", cr.DefaultEffect), ("DPSC", cr.DefaultDecal) } : null!,
                "DPSC" => Part.Dpsc.Load(bytes).Dependencies().Where(d => d.Type == "TXTR"),
                "USRC" => Array.Empty<(string, uint)>(),
                _ => throw new InvalidDataException($"{id:x16}: a {ty} is not an effect"),
            };
            // Files are named by folded id and lowercase type; for example, an ELSC whose id folds
            // to 00ab12cd becomes 00ab12cd.elsc, matching the ids in role lines.
            File.WriteAllBytes(Path.Combine(dir, $"{Part.Fold(id):x8}.{ty.ToLowerInvariant()}"), bytes);
            files++;
            foreach ((string type, uint oid) in deps)
            {
                // 0 and uint.MaxValue mark an empty reference; reference types other than TXTR and
                // the five listed below are dropped.
                if (oid == 0 || oid == uint.MaxValue)
                {
                    continue;
                }
                if (type == "TXTR")
                {
                    // Textures are only collected here, so each one is decoded once even when
                    // several effects share it, and the SortedSet writes them in ascending id
                    // order.
                    textures.Add(oid);
                }
                else if (type == "PART" || type == "SWHC" || type == "ELSC" || type == "CRSC" || type == "DPSC")
                {
                    queue.Enqueue(Full(oid));
                }
            }
        }
        foreach (uint oid in textures)
        {
            byte[] t = res.Get(Full(oid));
            // Format 9 is decoded by Rgba8 and any other format by Txtr.Decode, whose null result
            // means that format is not handled.
            byte[] rgb = Txtr.Header(t).Format == 9 ? Rgba8(t, out int W, out int H) : Txtr.Decode(t, out _, out W, out H);
            uint fmt = Txtr.Header(t).Format;
            if (rgb == null)
            {
                throw new InvalidDataException($"texture {Full(oid):x16}: format {fmt} is not decoded");
            }
            PngOut.Write(Path.Combine(dir, $"{oid:x8}.png"), rgb, W, H);
            files++;
        }
        File.WriteAllText(Path.Combine(dir, "hyper.cfg"), cfg.ToString());
        // The extra 1 counts hyper.cfg.
        return files + 1;
    }

    // RGBA8 (format 9) texels: 4x4 tiles from offset 12, the size padded up to whole tiles; each tile holds
    // 32 bytes of AR pairs, then 32 bytes of GB pairs.
    internal static byte[] Rgba8(byte[] t, out int w, out int h)
    {
        var (_, ww, hh) = Txtr.Header(t);
        w = ww; h = hh;
        // Width and height are rounded up to whole tiles: a 10x6 texture walks 12x8 texels, which
        // is 3 by 2 tiles of 64 bytes each.
        int tw = (w + 3) / 4 * 4, th = (h + 3) / 4 * 4;
        byte[] rgb = new byte[w * h * 4];
        int o = 12;
        for (int ty = 0; ty < th; ty += 4)
        {
            for (int tx = 0; tx < tw; tx += 4)
            {
                for (int i = 0; i < 16; i++)
                {
                    int x = tx + (i % 4), y = ty + (i / 4);
                    // Padding texels are skipped, but o still advances by 64 for each tile; texels
                    // whose bytes lie past the end of the data stay zero, which is transparent
                    // black.
                    if (x < w && y < h && o + 33 + (i * 2) < t.Length)
                    {
                        int p = ((y * w) + x) * 4;
                        // Within a tile, texel i's alpha and red are at bytes 2i and 2i+1 and its
                        // green and blue at 32+2i and 33+2i; the output is row-major R, G, B, A.
                        rgb[p + 3] = t[o + (i * 2)];
                        rgb[p] = t[o + (i * 2) + 1];
                        rgb[p + 1] = t[o + 32 + (i * 2)];
                        rgb[p + 2] = t[o + 33 + (i * 2)];
                    }
                }
                o += 64;
            }
        }
        return rgb;
    }

    /// <summary>
    /// Yields PART for APSM and APS2, SWHC for the three ASW slots and CRSC for COLR when the id is
    /// non-zero, then the B1TX texture; uint.MaxValue ids from AssetId are dropped later by Export.
    /// </summary>
    private static IEnumerable<(string Type, uint Id)> WpscDeps(Wpsc w)
    {
        (string asset, string type)[] refs = { ("APSM", "PART"), ("APS2", "PART"), ("ASW1", "SWHC"),
            ("ASW2", "SWHC"), ("ASW3", "SWHC"), ("COLR", "CRSC") };
        foreach ((string asset, string type) in refs)
        {
            if (w.AssetId(asset) is uint id and not 0)
            {
                yield return (type, id);
            }
        }
        if (w["B1TX"] is Part.Elem e && e.Id is not (0 or uint.MaxValue))
        {
            yield return ("TXTR", e.Id);
        }
    }

    /// <summary>
    /// Numbers in hyper.cfg use the invariant culture, so Config.Load, which parses with the same
    /// culture, reads them back under any locale.
    /// </summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
    public static string SoundFile(string role, int n) => Inv($"{role}_{n}.wav");

    // Finds the first KEYE/KEYP chunk in a USRC and reads its big-endian float array; null when there is none
    // or its count does not fit the data.
    public static float[]? Curve(byte[] usrc)
    {
        int q = 0;
        while (q + 4 <= usrc.Length)
        {
            if (usrc[q]=='K' && usrc[q+1]=='E' && usrc[q+2]=='Y' && (usrc[q+3]=='E' || usrc[q+3]=='P'))
            {
                // The count sits 22 bytes after the tag's start: with KEYE at q = 100, the count
                // is read at 122 and the floats start at 126.
                int n = q + 4 + 4 + 4 + 2 + 4 + 4;
                if (n + 4 <= usrc.Length)
                {
                    int c = BinaryPrimitives.ReadInt32BigEndian(usrc.AsSpan(n)); n += 4;
                    // The long product keeps a huge count from overflowing the bounds check; a
                    // count of 0 or less also gives null.
                    if (c > 0 && n + (long)c * 4 <= usrc.Length)
                    {
                        float[] r = new float[c];
                        for (int i = 0; i < c; i++)
                        {
                            r[i] = BinaryPrimitives.ReadSingleBigEndian(usrc.AsSpan(n + (4 * i)));
                        }
                        return r;
                    }
                }
                // Only the first KEYE or KEYP tag is examined; if its count does not fit, no later
                // tag is tried.
                return null;
            }
            ++q;
        }
        return null;
    }

    // ---------------------------------------------------------------- runtime
    // hyper.cfg read back; Load gives null when the folder has none
    public sealed class Config
    {
        /// <summary>
        /// Role names compare ordinally, so they are case-sensitive; a later role line for the same
        /// name replaces the earlier one.
        /// </summary>
        public readonly Dictionary<string, (string Type, uint Id)> Roles = new(StringComparer.Ordinal);
        // sound: role -> (n, weight, loops, index, parm0, source multiplier)
        public readonly Dictionary<string, List<(int N, float W, bool Loops, int Index, int Parm, int Mult)>> Sounds = new(StringComparer.Ordinal);
        public static Config? Load(string bodyDir)
        {
            string f = Path.Combine(bodyDir, Folder, "hyper.cfg");
            if (!File.Exists(f))
            {
                return null;
            }
            Config c = new();
            var inv = CultureInfo.InvariantCulture;
            foreach (string raw in File.ReadAllLines(f))
            {
                // Runs of spaces are allowed because empty entries are dropped; lines with another
                // keyword or too few fields are ignored.
                string[] l = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (l.Length == 0 || l[0].StartsWith('#'))
                {
                    continue;
                }
                if (l[0] == "role" && l.Length >= 4)
                {
                    c.Roles[l[1]] = (l[2], uint.Parse(l[3], NumberStyles.HexNumber, inv));
                }
                else if (l[0] == "sound" && l.Length >= 5)
                {
                    if (!c.Sounds.TryGetValue(l[1], out var list))
                    {
                        // A role's clips keep the order of their lines in the file, which is the
                        // numbering Export writes.
                        c.Sounds[l[1]] = list = new();
                    }
                    // lines without the index, parm0 and multiplier columns read them as 0
                    list.Add((int.Parse(l[2], inv), float.Parse(l[3], inv), l[4] == "1",
                        l.Length >= 7 ? int.Parse(l[5], inv) : 0, l.Length >= 7 ? int.Parse(l[6], inv) : 0,
                        l.Length >= 8 ? int.Parse(l[7], inv) : 0));
                }
            }
            return c;
        }
        // 0 for a role the file does not name
        public uint Id(string role) => Roles.TryGetValue(role, out var r) ? r.Id : 0;
    }
}
