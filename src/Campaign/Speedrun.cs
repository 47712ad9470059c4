using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MphRead;

namespace MphRecomp.Campaign;

// one record: the run in progress, the fastest finished run, and the best segment ever run.
// file beside the save: speedrun<slot>.json.

public sealed class SpeedrunFile
{
    public int Version { get; set; } = 1;
    public SpeedrunRun? Current { get; set; }
    public SpeedrunRun? Best { get; set; }
    public Dictionary<string, double> BestSegments { get; set; } = new();

    public static string PathFor(string savesDir, int slot) => Path.Combine(savesDir, $"speedrun{slot}.json");

    /// <summary>
    /// A missing, unreadable or unparsable file gives an empty record. The next Save then replaces
    /// whatever was on disk.
    /// </summary>
    public static SpeedrunFile Load(string path)
    {
        try { if (File.Exists(path)) return FromJson(File.ReadAllText(path)); }
        catch (Exception) { }
        return new();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file and then moving it over the old one means an interrupted write
        // leaves the previous record whole, not a truncated one.
        string temp = path + ".tmp";
        File.WriteAllText(temp, ToJson());
        File.Move(temp, path, true);
    }

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public string ToJson() => JsonSerializer.Serialize(this, Options);
    /// <summary>
    /// A JSON literal null deserializes to null, which also becomes an empty record.
    /// </summary>
    public static SpeedrunFile FromJson(string json) => JsonSerializer.Deserialize<SpeedrunFile>(json, Options) ?? new();

    // a fresh run
    public SpeedrunRun Start(string startedIso) => Current = new SpeedrunRun { Started = startedIso };

    // one split, stamped with the run's current times
    public SpeedrunMark Split(string name)
    {
        // Start must have run first; with no current run this throws.
        var run = Current!;
        // A segment runs from the previous split's IGT, or from zero for the first split. With the
        // last split at 90 and IGT now 120, the segment is 30.
        double last = run.Splits.Count > 0 ? run.Splits[^1].Igt : 0;
        run.Splits.Add(new SpeedrunSplit { Name = name, Igt = run.Igt, Rta = run.Rta });
        double segment = run.Igt - last;
        // A name never seen before always counts as a best segment. Ties do not replace the stored
        // time.
        bool pb = !BestSegments.TryGetValue(name, out double known) || segment < known;
        if (pb) BestSegments[name] = segment;
        var onBest = Best?.Find(name);
        // A negative delta means ahead of the best run. With the best's split at 90 and IGT now
        // 80, the delta is -10.
        return new SpeedrunMark(name, run.Igt, onBest == null ? null : run.Igt - onBest.Igt, pb);
    }

    // the run is the credits — the last split, and a new best if it beat the record
    public SpeedrunMark Finish()
    {
        // The credits split goes through Split first, so it also feeds BestSegments and gets a
        // delta against the best run's credits.
        var mark = Split(SpeedrunSplits.CreditsSplit);
        var run = Current!;
        run.Finished = true;
        // Only a strictly faster IGT replaces the record. The copy keeps later changes to Current
        // out of Best.
        if (Best == null || run.Igt < Best.Igt) Best = run.Copy();
        return mark;
    }
}

public sealed class SpeedrunRun
{
    public string Started { get; set; } = "";
    public double Igt { get; set; }
    public double Rta { get; set; }
    public bool Finished { get; set; }
    public int Landed { get; set; }     // bit per planet — the landing split fires once per visited planet
    public int Bosses { get; set; }     // boss flags already banked (see SpeedrunSplits.BossSplits)
    public List<SpeedrunSplit> Splits { get; set; } = new();

    public SpeedrunRun Copy()
    {
        // The shallow clone covers the scalars and the string. The split list is rebuilt so the
        // two runs share no split objects.
        var copy = (SpeedrunRun)MemberwiseClone();
        copy.Splits = new List<SpeedrunSplit>();
        foreach (var split in Splits) copy.Splits.Add(new SpeedrunSplit { Name = split.Name, Igt = split.Igt, Rta = split.Rta });
        return copy;
    }

    public SpeedrunSplit? Find(string name)
    {
        // The first match wins, so a name split twice resolves to its earlier split.
        foreach (var split in Splits) if (split.Name == name) return split;
        return null;
    }
}

public sealed class SpeedrunSplit
{
    public string Name { get; set; } = "";
    public double Igt { get; set; }
    public double Rta { get; set; }
}

// what a split was worth, for the toast: its time, the delta against the best run, and whether it set a fastest-ever segment
public readonly struct SpeedrunMark(string name, double igt, double? delta, bool bestSegment)
{
    public readonly string Name = name;
    public readonly double Igt = igt;
    public readonly double? Delta = delta;
    public readonly bool BestSegment = bestSegment;
}

// pure split logic — split names, clock text and the self test; everything testable without an engine instance.
public static class SpeedrunSplits
{
    public const string CreditsSplit = "CREDITS";
    public const string GoreaSplit = "GOREA";

    /// <summary>
    /// Any planet not listed above falls through to OUBLIETTE.
    /// </summary>
    public static string Short(Planet planet) => planet switch
    {
        Planet.Alinos => "ALINOS",
        Planet.CelestialArchives => "ARCHIVES",
        Planet.VesperDefenseOutpost => "VDO",
        Planet.Arcterra => "ARCTERRA",
        _ => "OUBLIETTE"
    };

    public static string LandingSplit(Planet planet) => "LAND " + Short(planet);

    // each of the first eight areas owns two bits of the boss flags; either bit banks that area's octolith
    // split once, in whatever order they appear. bit 16 banks the gorea split.
    public static void BossSplits(SpeedrunRun run, int bossFlags, List<string> into)
    {
        int owned = run.Bosses;
        foreach (var planet in ShipNavigation.Planets)
        {
            for (int area = 0; area < planet.AreaCount; area++)
            {
                int index = planet.FirstArea + area;
                // Only indices 0 to 7 own a pair. They fill bits 0 to 15, leaving bit 16 free for
                // Gorea.
                if (index > 7) continue;
                // Index 2 gives 3 << 4 = 48, bits 4 and 5. Flag 16 or 32 then banks the same
                // split.
                int mask = 3 << (2 * index);
                if ((bossFlags & mask) != 0 && (owned & mask) == 0)
                {
                    owned |= mask;
                    // Area numbers in split names are 1-based.
                    into.Add($"{Short(planet.Id)} {area + 1} OCTOLITH");
                }
            }
        }

        const int voidBringerMask = 1 << 16;
        if ((bossFlags & voidBringerMask) != 0 && (owned & voidBringerMask) == 0)
        {
            owned |= voidBringerMask;
            into.Add(GoreaSplit);
        }

        run.Bosses = owned;
    }

    // a planet's landing split, fired once per visited planet, whichever way the player comes.
    public static bool Land(SpeedrunRun run, Planet planet)
    {
        // The planet's enum value is the bit index, so it must stay below 31.
        int bit = 1 << (int)planet;
        if ((run.Landed & bit) != 0) return false;
        run.Landed |= bit;
        return true;
    }

    // H:MM:SS.t / M:SS.t — floored to tenths, with a small epsilon against float rounding
    public static string Clock(double seconds)
    {
        // Negative time clamps to zero. 5.06 gives floor(50.6) = 50, which prints "0:05.0". The
        // epsilon lifts values like 2.9999999 tenths back to 3. 3723.45 gives 37234 tenths, which
        // prints "1:02:03.4".
        long tenths = (long)Math.Floor(Math.Max(0, seconds) * 10 + 1e-6);
        long t = tenths % 10, s = tenths / 10 % 60, m = tenths / 600 % 60, h = tenths / 36000;
        return h > 0 ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}.{3}", h, m, s, t)
                     : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}.{2}", m, s, t);
    }

    /// <summary>
    /// Zero prints with "+".
    /// </summary>
    public static string Delta(double seconds) => (seconds < 0 ? "-" : "+") + Clock(Math.Abs(seconds));

    /// <summary>
    /// Returns null when every check passes, otherwise the first failing check's message.
    /// </summary>
    public static string? SelfTest()
    {
        // one landing split per planet, boss splits bank once in any order, and the first finish is the best
        var file = new SpeedrunFile();
        var run = file.Start("2026-11-16T00:00:00Z");
        if (!Land(run, Planet.CelestialArchives) || Land(run, Planet.CelestialArchives)) return "landing splits once";
        run.Igt = 90; file.Split(SpeedrunSplits.LandingSplit(Planet.CelestialArchives));
        var bossBuffer = new List<string>();
        SpeedrunSplits.BossSplits(run, 16, bossBuffer); // archives' octolith alone
        if (bossBuffer.Count != 1 || bossBuffer[0] != "ARCHIVES 1 OCTOLITH") return $"archives octolith: {string.Join(",", bossBuffer)}";
        bossBuffer.Clear();
        SpeedrunSplits.BossSplits(run, 32, bossBuffer); // the pair's other bit; the owned record keeps it once
        if (bossBuffer.Count != 0) return "octolith twice";
        SpeedrunSplits.BossSplits(run, 32 | 1024 | (1 << 16), bossBuffer);
        if (string.Join(",", bossBuffer) != "VDO 2 OCTOLITH,GOREA") return $"vdo + gorea: {string.Join(",", bossBuffer)}";
        run.Igt = 3723.45; file.Finish();
        if (file.Best == null || file.Best.Igt != 3723.45 || !run.Finished) return "first finish is the best";
        if (Clock(3723.45) != "1:02:03.4" || Clock(5.06) != "0:05.0" || Delta(-4.1) != "-0:04.1") return "clock text";
        var rerun = file.Start("2026-11-17T00:00:00Z");
        rerun.Igt = 80;
        var mark = file.Split(SpeedrunSplits.LandingSplit(Planet.CelestialArchives));
        if (mark.Delta != -10 || !mark.BestSegment) return "delta vs best / best segment";
        rerun.Igt = 4000; file.Finish(); // slower: no new best, splits stay the fast run's
        if (file.Best.Igt != 3723.45 || file.Best.Splits.Count != 2) return "a slower finish keeps the best";
        var loaded = FromJsonRoundTrip(file);
        if (loaded.BestSegments["LAND ARCHIVES"] != 80 || loaded.Best?.Splits.Count != 2 || loaded.Current?.Finished != true) return "json round trip";
        return null;
    }

    static SpeedrunFile FromJsonRoundTrip(SpeedrunFile file) => SpeedrunFile.FromJson(file.ToJson());
}
