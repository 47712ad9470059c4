using System;
using System.Collections.Generic;

namespace MphRecomp.Frontend;

// one scan's log entry. scanned is whether the loaded save's logbook has it
public sealed class LogEntry
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public string Text { get; init; } = "";
    public bool Scanned { get; init; }
}

// the ship's logbook, read from the scan log string table: lore, bioforms and
// objects. whether an entry has been scanned comes from the save file
public static class ShipLogbook
{
    /// <summary>
    /// any other category value maps to 'E', so it matches the table's entries tagged 'E'.
    /// </summary>
    private static char Letter(LogCategory c) => c switch
    {
        LogCategory.Lore => 'L',
        LogCategory.Bioform => 'B',
        LogCategory.Object => 'O',
        _ => 'E',
    };

    private static bool Is(MphRead.StringTableEntry entry, LogCategory c)
        => entry.Category == Letter(c);

    // the other scans the objects page also lists with allScans
    private static bool Extra(MphRead.StringTableEntry entry, LogCategory c)
        => c == LogCategory.Object && entry.Category is 'X' or 'o' or 'x';

    // a category's scans with the save's own flags, in name order. allScans
    // also lists the other scans on the objects page
    public static List<LogEntry> Entries(MphRead.StorySave save, LogCategory c,
        bool allScans = false)
    {
        IReadOnlyList<MphRead.StringTableEntry> log
            = MphRead.Text.Strings.ReadStringTable(MphRead.Text.StringTables.ScanLog);
        var list = new List<LogEntry>();
        for (int i = 0; i < log.Count; i++)
        {
            // an entry is kept for its own category letter, or on the objects page as an extra
            // scan when allScans is set.
            if (!Is(log[i], c) && !(allScans && Extra(log[i], c)))
            {
                continue;
            }
            list.Add(new LogEntry
            {
                Index = i, Name = log[i].Value1, Text = log[i].Value2,
                Scanned = save.CheckLogbook(log[i]),
            });
        }
        // names are compared ignoring case first, then ordinally, so names that differ only in
        // case still get a fixed order. the table index breaks any remaining tie, which makes
        // List.Sort's unstable order repeatable.
        list.Sort((a, b) =>
        {
            int n = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            if (n == 0)
            {
                n = string.CompareOrdinal(a.Name, b.Name);
            }
            return n == 0 ? a.Index - b.Index : n;
        });
        return list;
    }

    // whole percent of the given categories' scans the save has
    public static int Percent(MphRead.StorySave save, params LogCategory[] categories)
    {
        IReadOnlyList<MphRead.StringTableEntry> log
            = MphRead.Text.Strings.ReadStringTable(MphRead.Text.StringTables.ScanLog);
        int total = 0; int found = 0;
        for (int i = 0; i < log.Count; i++)
        {
            // only the category letter counts, never the extra scans, so listing all scans leaves
            // the percentage unchanged. a category passed twice still counts each entry once.
            if (!Array.Exists(categories, c => Is(log[i], c)))
            {
                continue;
            }
            total++;
            if (save.CheckLogbook(log[i]))
            {
                found++;
            }
        }
        // rounds down: 2 of 3 gives 66. no categories, or none matching, gives 0 instead of
        // dividing by zero.
        return total == 0 ? 0 : found * 100 / total;
    }
}
