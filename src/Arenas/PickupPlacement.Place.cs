using System.Runtime.InteropServices;
using System.Text.Json;
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using MphRead.Formats.Culling;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

public sealed partial class PickupPlacement
{
	// The editing half: which spot a click's ray lands on, the floor under a
	// point, and putting one, deleting one or keeping the file.

	public bool CanPlaceCrate => IsEchoes;

	// the floor within `depth` under a point, if any
	public Vector3? FloorBelow(Vector3 p, float depth)
	{
		CollisionResult hit = default;
		// A hit anywhere on the segment from p down to `depth` below counts. Missing it gives
		// null.
		if (CollisionDetection.CheckBetweenPoints(p, p.AddY(-depth), TestFlags.None, _scene, ref hit))
			return hit.Position;
		return null;
	}

	// the floor under a player, or where the player is when there's none
	public Vector3? SpotAtFeet(PlayerEntity p) =>
		FloorBelow(p.Position.AddY(0.5f), 4) ?? p.Position;

	// where the aim lands: on top of a floor it hits, or the floor in front of a
	// wall it hits
	public Vector3? SpotAtAim(Vector3 eye, Vector3 dir, out float distance)
	{
		distance = 0;
		// A zero-length direction can't be normalized, so no spot.
		if (dir.LengthSquared < 1e-6f) return null;
		dir.Normalize();
		CollisionResult hit = default;
		if (!CollisionDetection.CheckBetweenPoints(eye, eye + dir * AimReach, TestFlags.None, _scene, ref hit))
			return null;
		distance = hit.Distance * AimReach;
		// A surface facing mostly up is a floor, so the search starts 0.3 above it. Otherwise it
		// starts 0.6 back along the ray from the wall, then reaches up to 30 units down.
		Vector3 from = hit.Plane.Y > 0.7f ? hit.Position.AddY(0.3f) : hit.Position - dir * 0.6f;
		return FloorBelow(from, 30);
	}

	// the room part a point is in: the smallest part whose bounds hold it, the
	// game's own part first, else what the game's lookup says
	public NodeRef NodeAt(Vector3 floor) => NodeAt(_scene, floor);

	public static NodeRef NodeAt(Scene scene, Vector3 floor)
	{
		NodeRef best = NodeRef.None;
		float bestSize = float.MaxValue;
		Model? model = scene.Room?.GetModels().FirstOrDefault()?.Model;
		// The game's lookup is asked from 0.65 above the floor.
		NodeRef room = scene.GetNodeRefByPosition(floor.AddY(0.65f));
		if (model == null) return room;
		var stack = new Stack<int>();
		foreach (MphRead.Node start in model.Nodes)
		{
			// Only room-part nodes with children are walked, each subtree with its own stack of
			// sibling chains.
			if (start.RoomPartId < 0 || start.ChildIndex == -1) continue;
			stack.Push(start.ChildIndex);
			while (stack.Count > 0)
			{
				int i = stack.Pop();
				while (i != -1)
				{
					MphRead.Node n = model.Nodes[i];
					if (n.ChildIndex != -1)
						stack.Push(n.ChildIndex);
					if (n.MeshCount != 0)
					{
						Vector3 lo = n.MinBounds, hi = n.MaxBounds;
						// Bounds are padded by half a unit on X and Z and by one on Y.
						if (floor.X >= lo.X - 0.5f && floor.X <= hi.X + 0.5f
							&& floor.Z >= lo.Z - 0.5f && floor.Z <= hi.Z + 0.5f
							&& floor.Y >= lo.Y - 1f && floor.Y <= hi.Y + 1f)
						{
							// Each side gets one added, so a flat node still has volume: 10 by 0
							// by 4 gives 11 × 1 × 5 = 55.
							float size = (hi.X - lo.X + 1) * (hi.Y - lo.Y + 1)
								* (hi.Z - lo.Z + 1);
							// Parts other than the lookup's must be over a thousand times smaller
							// to win.
							if (start.RoomPartId != room.PartIndex) size *= 1000;
							if (size < bestSize)
							{
								bestSize = size;
								// This records the start node and its first child, not the mesh
								// node that matched.
								best = new NodeRef(start.RoomPartId, start.ChildIndex, 0);
							}
						}
					}
					i = model.Nodes[i].NextIndex;
				}
			}
		}
		return best.PartIndex != -1 ? best : room;
	}

	public ItemSpawnEntity AddItem(ItemType type, Vector3 floor, int respawnSeconds = -1)
	{
		// A negative value means the default for the item type.
		if (respawnSeconds < 0) respawnSeconds = RespawnSeconds(type);
		// Copies the first arena spawner's base setting. With no arena spawners there is no base.
		bool hasBase = ArenaItems().FirstOrDefault()?.Data.HasBase is byte b && b != 0;
		var entity = new ItemSpawnEntity(SpawnerData(
			NextId(), type, floor, hasBase, (ushort)(respawnSeconds * 30)), "", _scene);
		_scene.AddEntity(entity);
		entity.NodeRef = NodeAt(floor);
		var spot = new PickupSpot { Item = type.ToString(), Pos = A(floor), RespawnSeconds = respawnSeconds };
		_items.Add((entity, spot));
		_data.Pickups.Add(spot);
		return entity;
	}

	// takes its size and light from the nearest crate standing
	public EchoesCrateEntity AddCrate(Vector3 floor, Vector3 center, ItemType[] pool)
	{
		EchoesCrateEntity? existing = ArenaCrates().Concat(_crates.Select(c => c.Entity))
			.OrderBy(c => (c.Position - center).LengthSquared).FirstOrDefault();
		// Used when no crate stands anywhere in the room.
		float scale = existing?.Scale ?? 16f / 27f;
		foreach (ItemType t in pool)
			_scene.LoadModel(MphRead.Metadata.Items[(int)t]);
		_scene.LoadEffect(77);
		var entity = new EchoesCrateEntity(NextId(), center, floor, existing?.Light, pool, scale, _scene);
		_scene.AddEntity(entity);
		entity.UpNow();
		var spot = new CrateSpotData
		{
			Pool = pool.Select(t => t.ToString()).ToList(),
			Pos = A(center),
			Floor = A(floor),
		};
		_crates.Add((entity, spot));
		_data.Crates.Add(spot);
		return entity;
	}

	// A spawn drawn as its model, with the tags it was given
	public PlayerSpawnEntity AddSpawn(
		Vector3 floor, Vector3 facing, SpawnSpotData? tags = null)
	{
		facing = Level(facing);
		var entity = new PlayerSpawnEntity(SpawnData(NextId(), floor, facing), "", _scene);
		foreach (ModelInstance instance in entity.GetModels())
			instance.IsPlaceholder = false;
		_scene.AddEntity(entity);
		entity.NodeRef = NodeAt(floor);
		var spot = new SpawnSpotData
		{
			Pos = A(floor), Facing = A(facing),
			Team = tags?.Team, Skip = tags?.Skip,
		};
		_spawns.Add((entity, spot));
		_data.Spawns.Add(spot);
		return entity;
	}

	// a facing flattened to the ground; one with no horizontal part faces +Z
	internal static Vector3 Level(Vector3 facing)
	{
		facing.Y = 0;
		// For example, (3, 5, 4) becomes (0.6, 0, 0.8).
		return facing.LengthSquared > 1e-6f ? facing.Normalized() : Vector3.UnitZ;
	}

	internal static PlayerSpawnEntityData SpawnData(int id, Vector3 pos, Vector3 facing,
		int team = -1)
	{
		var bytes = new byte[Marshal.SizeOf<PlayerSpawnEntityData>()];
		using (var w = new BinaryWriter(new MemoryStream(bytes)))
		{
			w.Write((ushort)EntityType.PlayerSpawn);
			w.Write((short)id);
			foreach (Vector3 v in new[] { pos, Vector3.UnitY, facing })
			{
				w.Write(Fixed.ToInt(v.X));
				w.Write(Fixed.ToInt(v.Y));
				w.Write(Fixed.ToInt(v.Z));
			}
			w.Write((byte)0);
			w.Write((byte)1);
			// The team as a signed byte, with -1 meaning none.
			w.Write((sbyte)team);
		}
		return MemoryMarshal.Read<PlayerSpawnEntityData>(bytes);
	}

	private void Destroy(EntityBase e)
	{
		// A spawner's current item is removed along with it.
		if (e is ItemSpawnEntity spawn && spawn.Item != null)
		{
			spawn.Item.Destroy();
			_scene.RemoveEntity(spawn.Item);
			spawn.Item = null;
		}
		e.Destroy();
		_scene.RemoveEntity(e);
	}

	// The file is written whole through a temporary file, then moved over the old
	public bool Save()
	{
		if (_path == null) return true;
		try
		{
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
			_data.Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			// A failed write leaves the old file whole, because it is only replaced by the move.
			string tmp = _path + ".tmp";
			System.IO.File.WriteAllText(tmp,
				JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
			System.IO.File.Move(tmp, _path, overwrite: true);
			LastError = null;
			return true;
		}
		catch (Exception ex) { LastError = $"couldn't save {_path}: {ex.Message}"; return false; }
	}
}
