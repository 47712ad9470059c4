using System.Collections.Concurrent;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

// Per-play area-map index: parses every game AREA_MAP script (room
// boxes + connector boxes, unit-offset by the "_2" halves) and answers
// "which connector is the player inside of" for the current room.  A
// connector is seeded when at least two room boxes overlap it and all
// of those rooms are visited.
public sealed class AreaMapIndex
{
    private readonly Dictionary<string, (int Unit, Vector3 Origin)> _rooms =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(int Unit, int RoomId, Vector3 Min, Vector3 Max)> _roomBoxes = new();
    private readonly List<(int Unit, int Number, Vector3 Min, Vector3 Max)> _connectors = new();

    public static AreaMapIndex Build(string fileSystemRoot)
    {
        AreaMapIndex index = new();
        foreach (string file in AreaMapModel.FindFiles(fileSystemRoot))
        {
            (int unit, int half) = AreaMapModel.UnitHalf(file);
            if (unit is < 1 or > 4) continue;
            // Units 1 to 4 map to pairs 0, 2, 4 and 6, since each unit owns two bit words:
            // connectors 1 to 32 use word pair and 33 to 64 use pair + 1. For example, unit 3,
            // connector 40 is word 5, bit 7.
            int pair = (unit - 1) * 2;
            Vector3 offset = half == 2 ? AreaMapModel.HalfOffsets[pair + 1] : Vector3.Zero;
            foreach (AreaMapModel.Part part in AreaMapModel.Load(file).Parts)
            {
                if (part.IsConnector)
                    index._connectors.Add(
                        (pair, part.ConnectorNumber, part.Min + offset, part.Max + offset));
                else
                {
                    // A later file with the same room name overwrites the earlier origin. Rooms
                    // without an id still get an origin but add no box to Seed.
                    index._rooms[part.Name] = (pair, part.Origin + offset);
                    if (part.RoomId >= 0)
                        index._roomBoxes.Add((pair, part.RoomId, part.Min + offset, part.Max + offset));
                }
            }
        }
        return index;
    }

    // The connector box containing the player (engine space) for the
    // given local half-map, or null if they are not inside one.
    public (int Pair, int Number)? ConnectorAt(string room, Vector3 position)
    {
        if (!_rooms.TryGetValue(room, out var here))
            return null;
        // The position is room-local, so adding the room origin moves it into map space.
        Vector3 point = position + here.Origin;
        foreach (var c in _connectors)
        {
            if (c.Unit != here.Unit)
                continue;
            // Each face allows 0.25 units of slack, inclusive, and the first match in file order
            // wins.
            if (point.X >= c.Min.X - 0.25f && point.X <= c.Max.X + 0.25f
                && point.Y >= c.Min.Y - 0.25f && point.Y <= c.Max.Y + 0.25f
                && point.Z >= c.Min.Z - 0.25f && point.Z <= c.Max.Z + 0.25f)
                return (c.Unit, c.Number);
        }
        return null;
    }

    // Sets any connector bit that at least two room boxes overlap when
    // all of those rooms are visited.
    public void Seed(uint[] bits, Func<int, bool> visited)
    {
        foreach (var connector in _connectors)
        {
            var overlapping = _roomBoxes.Where(r =>
                r.Unit == connector.Unit
                && connector.Min.X <= r.Max.X + 1.5f && connector.Max.X >= r.Min.X - 1.5f
                && connector.Min.Y <= r.Max.Y + 1.5f && connector.Max.Y >= r.Min.Y - 1.5f
                && connector.Min.Z <= r.Max.Z + 1.5f && connector.Max.Z >= r.Min.Z - 1.5f)
                .ToList();
            // Requiring two rooms means a connector touching only one room is never seeded.
            if (overlapping.Count >= 2 && overlapping.All(r => visited(r.RoomId)))
                Set(bits, connector.Unit, connector.Number);
        }
    }

    public static bool Has(uint[] bits, int pair, int number)
    {
        if (bits == null || number is < 1 or > 64)
            return false;
        int word = pair + (number > 32 ? 1 : 0);
        return word >= 0 && word < bits.Length && (bits[word] & (1u << ((number - 1) & 31))) != 0;
    }

    public static bool Set(uint[] bits, int pair, int number)
    {
        if (number is < 1 or > 64)
            return false;
        int word = pair + (number > 32 ? 1 : 0);
        if (word < 0 || word >= bits.Length)
            return false;
        uint mask = 1u << ((number - 1) & 31);
        // Returns true only when the bit was newly set.
        if ((bits[word] & mask) != 0)
            return false;
        bits[word] |= mask;
        return true;
    }
}
