using MphRead;
using MphRead.Entities;

namespace MphRecomp.Multiplayer.Net;

/// <summary>
/// A network match's items by the tag they travel under: the host tags each item as it appears in its scene, and the
/// tag names that item in snapshots, claims and the handoff. Tag 0 is no item.
/// </summary>
public sealed class ItemSync
{
    private readonly Dictionary<ushort, ItemInstanceEntity> _items = new();
    private readonly Dictionary<ItemInstanceEntity, ushort> _tags = new();
    private readonly Dictionary<ushort, int> _takenBy = new();
    private ushort _next;

    /// <summary>Tags the items that appeared since the last frame and lets go of those that left.</summary>
    public void HostFrame(Scene scene)
    {
        var now = scene.Entities.OfType<ItemInstanceEntity>().ToHashSet();
        foreach (ItemInstanceEntity gone in _tags.Keys.Where(i => !now.Contains(i)).ToList())
        {
            _items.Remove(_tags[gone]);
            _tags.Remove(gone);
        }
        foreach (ItemInstanceEntity item in now.Where(i => !_tags.ContainsKey(i)))
        {
            _next = (ushort)(_next == ushort.MaxValue ? 1 : _next + 1);
            _items[_next] = item;
            _tags[item] = _next;
        }
    }

    public ushort IdOf(ItemInstanceEntity item) => _tags.GetValueOrDefault(item);

    public ItemInstanceEntity? LocalItem(ushort tag) => _items.GetValueOrDefault(tag);

    /// <summary>The seat an item went to, -1 for none.</summary>
    public int TakenBy(ushort tag) => _takenBy.GetValueOrDefault(tag, -1);

    public void Took(ushort tag, int seat) => _takenBy[tag] = seat;

    /// <summary>The items on their way out, with their despawn countdowns.</summary>
    public (ushort, short)[] HostTimers() => _items.Where(kv => kv.Value.DespawnTimer != 0)
        .Select(kv => (kv.Key, (short)Math.Clamp(kv.Value.DespawnTimer, short.MinValue, short.MaxValue))).ToArray();
}
