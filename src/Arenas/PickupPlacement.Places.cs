using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

public sealed partial class PickupPlacement
{
	// The nearest of everything standing — placed and the arena's own — within
	// reach; what delete takes
	public Target? Nearest(Vector3 p)
	{
		Target? best = null;
		void Consider(EntityBase e, string label)
		{
			float d = (e.Position - p).Length;
			if (d <= DeleteReach && (best == null || d < best.Value.Distance))
				best = new Target(e, label, d);
		}
		// Placed entities are considered first, and a later one must be strictly closer, so on a
		// tie the placed one is taken.
		foreach ((ItemSpawnEntity entity, _) in _items)
			Consider(entity, "your " + Label(entity.Data.ItemType));
		foreach ((EchoesCrateEntity entity, _) in _crates)
			Consider(entity, "your " + CrateLabel(entity));
		foreach (ItemSpawnEntity entity in ArenaItems())
			Consider(entity, "arena's " + Label(entity.Data.ItemType));
		foreach (EchoesCrateEntity entity in ArenaCrates())
			Consider(entity, "arena's " + CrateLabel(entity));
		return best;
	}

	// an affinity crate is one whose only item is the affinity weapon
	private static string CrateLabel(EchoesCrateEntity c)
	{
		// Any other pool, empty included, counts as a weapon crate.
		return c.Pool.Count == 1 && c.Pool[0] == ItemType.AffinityWeapon
			? "affinity crate" : "weapon crate";
	}

	// A placed one leaves the file; one of the arena's own is recorded as deleted
	public void Delete(EntityBase e)
	{
		// The lists are checked first, so anything placed or adopted only leaves the file and is
		// never recorded as deleted.
		int at = _items.FindIndex(p => p.Entity == e);
		if (at >= 0) { _data.Pickups.Remove(_items[at].Data); _items.RemoveAt(at); }
		else if ((at = _crates.FindIndex(p => p.Entity == e)) >= 0)
			{ _data.Crates.Remove(_crates[at].Data); _crates.RemoveAt(at); }
		else if ((at = _spawns.FindIndex(p => p.Entity == e)) >= 0)
			{ _data.Spawns.Remove(_spawns[at].Data); _spawns.RemoveAt(at); }
		else if ((at = _pads.FindIndex(p => p.Entity == e)) >= 0)
			{ _data.JumpPads.Remove(_pads[at].Data); _pads.RemoveAt(at); }
		else if ((at = _modes.FindIndex(p => p.Entity == e)) >= 0)
			{ _data.Modes.Remove(_modes[at].Data); _modes.RemoveAt(at); }
		else if (e is PlayerSpawnEntity arena)
			AdoptArenaSpawns(arena);	// its file then holds the rest
		else if (e is ItemSpawnEntity item)
			_data.RemovedItems.Add(new RemovedItem { Id = item.Id, Item = item.Data.ItemType.ToString(),
				Pos = A(item.Position) });
		else if (e is EchoesCrateEntity crate)
			_data.RemovedCrates.Add(new RemovedCrate { Pos = A(crate.Position) });
		// Runs in every case, even for an entity on no list.
		Destroy(e);
	}
}
