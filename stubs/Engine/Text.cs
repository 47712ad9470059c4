// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The game's string tables, by name. The engine's string table files are not here: the stand-in reads a
// table from strings/<name>.json under the game's files, a list of entries, each its id, its category letter and its
// two values. Tables are read once.
using System.Text.Json;

namespace MphRead
{
    public class StringTableEntry(uint id, char category, string value1, string value2)
    {
        public uint Id { get; } = id;
        public char Category { get; } = category;
        public string Value1 { get; } = value1;
        public string Value2 { get; } = value2;
    }
}

namespace MphRead.Text
{
    public static class StringTables
    {
        public const string ScanLog = "ScanLog";
        public const string HudMessagesSP = "HudMessagesSP";
    }

    public static class Strings
    {
        private static readonly Dictionary<string, IReadOnlyList<StringTableEntry>> _cache = new();

        public static IReadOnlyList<StringTableEntry> ReadStringTable(string table)
        {
            lock (_cache)
            {
                if (!_cache.TryGetValue(table, out IReadOnlyList<StringTableEntry>? entries))
                {
                    entries = JsonSerializer.Deserialize<List<StringTableEntry>>(Read.ReadFile($"strings/{table}.json")) ?? [];
                    _cache[table] = entries;
                }
                return entries;
            }
        }

        /// <summary>The text of the table's entry of that category and id; empty when the table has none.</summary>
        public static string GetMessage(char category, int id, string table)
            => ReadStringTable(table).FirstOrDefault(e => e.Category == category && e.Id == id)?.Value1 ?? "";
    }
}
