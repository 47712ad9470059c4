/*
 * Carries item state from an old host to a new one. Capture reads each item spawner's active flag
 * and HostSpawnState from the scene, and the despawn timers from ItemSync. ToBytes packs that into
 * a little-endian buffer, and FromBytes parses it back. Apply then writes it into the receiving
 * scene, matching spawners by id and items by tag. The expected order is Capture, then ToBytes on
 * the old host, then FromBytes and Apply on the receiver.
 */
using System.Buffers.Binary;
using MphRead;
using MphRead.Entities;
namespace MphRecomp.Multiplayer.Net;
/// <summary>
/// What a host leaves behind when the party moves to a new host: the item spawners' state and the item despawn countdowns, written once, read once, and
/// carried in the host's final snapshot.
/// </summary>
public sealed class HostHandoff
{
    /// <summary>
    /// On the wire a spawner is 7 bytes: id (2), active flag (1), cooldown (2), count (2), which is
    /// what SpawnerSize records.
    /// </summary>
    public struct Spawner { public short Id; public bool Active; public ushort Cooldown; public ushort Count; }
    private const int SpawnerSize = 7;
    private const int ItemSize = 4;
    public Spawner[] Spawners = [];
    /// <summary>Despawn countdowns only: an item on its way out stays on its way out.</summary>
    public (ushort, short)[] Items = [];

    /// <summary>
    /// Walks every entity and keeps only ItemSpawnEntity instances, taking their state as it stands
    /// at the moment of capture.
    /// </summary>
    public static HostHandoff Capture(Scene scene, ItemSync sync)
    {
        var spawners = new List<Spawner>();
        var enumerator = scene.Entities.GetEnumerator();
        while (enumerator.MoveNext())
        {
            if (enumerator.Current is ItemSpawnEntity isp)
            {
                (ushort cooldown, ushort count) = isp.HostSpawnState;
                spawners.Add(new Spawner { Id = (short)isp.Id, Active = isp.Active, Cooldown = cooldown, Count = count });
            }
        }
        // Sorting by id makes the encoded order independent of entity enumeration order.
        spawners.Sort((a, b) => a.Id.CompareTo(b.Id));
        return new HostHandoff { Spawners = spawners.ToArray(), Items = sync.HostTimers() };
    }

    /// <summary>
    /// Scene spawners with no entry in the handoff are left untouched, and entries with no matching
    /// entity are ignored.
    /// </summary>
    public void Apply(Scene scene, ItemSync sync)
    {
        var byId = new Dictionary<int, Spawner>();
        foreach (Spawner s in Spawners)
        {
            // If the handoff holds the same id twice, the later entry wins.
            byId[s.Id] = s;
        }
        var enumerator = scene.Entities.GetEnumerator();
        while (enumerator.MoveNext())
        {
            if (enumerator.Current is ItemSpawnEntity isp && byId.TryGetValue(isp.Id, out Spawner s))
            {
                isp.Active = s.Active;
                isp.HostSpawnState = (s.Cooldown, s.Count);
            }
        }
        foreach ((ushort tag, short despawn) in Items)
        {
            ItemInstanceEntity? item = sync.LocalItem(tag);
            // Only countdowns already running locally are replaced; a local item whose
            // DespawnTimer is 0 keeps 0, and unknown tags are skipped.
            if (item is not null && item.DespawnTimer != 0)
            {
                item.DespawnTimer = despawn;
            }
        }
    }

    #region Wire

    public byte[] ToBytes()
    {
        // Two count fields plus the records, e.g. 3 spawners and 2 items give 2 + 21 + 2 + 8 = 33
        // bytes.
        var bytes = new byte[2 + Spawners.Length * SpawnerSize + 2 + Items.Length * ItemSize];
        int pos = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, (ushort)Spawners.Length);
        pos += 2;
        foreach (Spawner s in Spawners)
        {
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(pos), s.Id);
            bytes[pos + 2] = (byte)(s.Active ? 1 : 0);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(pos + 3), s.Cooldown);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(pos + 5), s.Count);
            pos += SpawnerSize;
        }
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(pos), (ushort)Items.Length);
        pos += 2;
        foreach ((ushort tag, short despawn) in Items)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(pos), tag);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(pos + 2), despawn);
            pos += ItemSize;
        }
        return bytes;
    }

    /// <summary>Returns null for a handoff that is too short to read.</summary>
    public static HostHandoff? FromBytes(ReadOnlySpan<byte> b)
    {
        // Four bytes is the smallest valid handoff: both counts, each zero.
        if (b.Length < 4)
        {
            return null;
        }
        int pos = 0;
        int spawners = BinaryPrimitives.ReadUInt16LittleEndian(b);
        pos += 2;
        // Checks that all spawner records and the item count that follows them fit, before
        // allocating the array.
        if (b.Length < pos + spawners * SpawnerSize + 2)
        {
            return null;
        }
        var handoff = new HostHandoff { Spawners = new Spawner[spawners] };
        for (int i = 0; i < spawners; i++)
        {
            handoff.Spawners[i] = new Spawner
            {
                Id = BinaryPrimitives.ReadInt16LittleEndian(b[pos..]),
                Active = b[pos + 2] != 0,
                Cooldown = BinaryPrimitives.ReadUInt16LittleEndian(b[(pos + 3)..]),
                Count = BinaryPrimitives.ReadUInt16LittleEndian(b[(pos + 5)..]),
            };
            pos += SpawnerSize;
        }
        int items = BinaryPrimitives.ReadUInt16LittleEndian(b[pos..]);
        pos += 2;
        // Bytes past the last item record are ignored.
        if (b.Length < pos + items * ItemSize)
        {
            return null;
        }
        handoff.Items = new (ushort, short)[items];
        for (int i = 0; i < items; i++)
        {
            handoff.Items[i] = (BinaryPrimitives.ReadUInt16LittleEndian(b[pos..]),
                BinaryPrimitives.ReadInt16LittleEndian(b[(pos + 2)..]));
            pos += ItemSize;
        }
        return handoff;
    }

    #endregion
}
