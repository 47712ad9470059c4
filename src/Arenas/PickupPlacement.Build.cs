using System.Runtime.InteropServices;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

public sealed partial class PickupPlacement
{
	// The spawns again, their lookups; the jump pads, whose engine is elsewhere;
	// and the modes.

	// The entities a mode marker stands for in `mode`: a Capture spot is a flag and
	// its base, Octolith a flag, Drop a base, the rest a node; none when the marker
	// isn't for that mode
	internal static List<EntityBase> ModeEntities(
		ModeSpotData spot, MphRead.GameMode mode, ref int id, Scene scene)
	{
		// `id` advances once per entity made, so a Capture spot uses two ids and other kinds use
		// one.
		var made = new List<EntityBase>();
		if (!ForMode(spot.Kind, mode)) return made;
		Vector3 pos = V(spot.Pos);
		switch (spot.Kind)
		{
			case "Capture":
				// The team is narrowed to a byte for the flag and kept as a uint for the base.
				made.Add(new OctolithFlagEntity(OctolithData(id++, pos, (byte)spot.Team), scene));
				made.Add(new FlagBaseEntity(BaseData(id++, pos, (uint)spot.Team), scene));
				break;
			case "Octolith":
				made.Add(new OctolithFlagEntity(OctolithData(id++, pos, 0), scene));
				break;
			case "Drop":
				// A Drop base always takes team 1, whatever the marker holds.
				made.Add(new FlagBaseEntity(BaseData(id++, pos, 1), scene));
				break;
			default:
				made.Add(new NodeDefenseEntity(
					NodeData(id++, pos, ModeKinds.Radius(spot.Kind), ModeKinds.Height(spot.Kind)), scene));
				break;
		}
		return made;
	}

	// an upright cylinder volume of radius r and height h
	private static RawCollisionVolume Cylinder(float r, float h) => new(
		Vector3.UnitY.ToVector3Fx(), new Vector3Fx(0, 0, 0),
		new Fixed(Fixed.ToInt(r)), new Fixed(Fixed.ToInt(h))
	);

	/// <summary>
	/// Writes a type's own fields into a buffer that already holds the header.
	/// </summary>
	private delegate void Fields(Span<byte> bytes);

	/// <summary>
	/// The buffer spans the whole struct and the header goes in at offset 0, so T must begin with
	/// the header layout. Any byte the fields don't write stays zero.
	/// </summary>
	private static T Build<T>(EntityType type, int id, Vector3 pos, Fields fields) where T : struct
	{
		var header = new EntityDataHeader((ushort)type, (short)id, pos, Vector3.UnitY, Vector3.UnitZ);
		var bytes = new byte[Marshal.SizeOf<T>()];
		MemoryMarshal.Write(bytes, in header);
		fields(bytes);
		return MemoryMarshal.Read<T>(bytes);
	}

	/// <summary>
	/// Looks a field up by name. Renaming a struct field makes Marshal.OffsetOf throw at run time.
	/// </summary>
	private static int Offset<T>(string field) => (int)Marshal.OffsetOf<T>(field);

	internal static OctolithFlagEntityData OctolithData(int id, Vector3 pos, byte team) =>
		Build<OctolithFlagEntityData>(EntityType.OctolithFlag, id, pos, b =>
		{
			b[Offset<OctolithFlagEntityData>(nameof(OctolithFlagEntityData.TeamId))] = team;
		});

	internal static FlagBaseEntityData BaseData(int id, Vector3 pos, uint team) =>
		Build<FlagBaseEntityData>(EntityType.FlagBase, id, pos, b =>
		{
			// TeamId is written as four bytes, not one as for the flag.
			MemoryMarshal.Write(b[Offset<FlagBaseEntityData>(nameof(FlagBaseEntityData.TeamId))..], in team);
			var volume = Cylinder(1, 1);
			MemoryMarshal.Write(b[Offset<FlagBaseEntityData>(nameof(FlagBaseEntityData.Volume))..], in volume);
		});

	internal static NodeDefenseEntityData NodeData(int id, Vector3 pos, float r, float h) =>
		Build<NodeDefenseEntityData>(EntityType.NodeDefense, id, pos, b =>
		{
			var volume = Cylinder(r, h);
			MemoryMarshal.Write(b[Offset<NodeDefenseEntityData>(nameof(NodeDefenseEntityData.Volume))..], in volume);
		});

	public EchoesCrateEntity AddAffinityCrate(Vector3 floor) =>
		AddCrate(floor, floor.AddY(CrateLift), new[] { ItemType.AffinityWeapon });

	/// <summary>
	/// Returns the free id and moves past it, so the same id is never handed out twice.
	/// </summary>
	private int NextId()
	{
		while (_scene.TryGetEntity(_nextId, out _)) _nextId++;
		return _nextId++;
	}

	// the game's own item spawner bytes: header, then the item, whether it stands
	// on a base, and the respawn interval handed in; the rest is left at its
	// default
	internal static ItemSpawnEntityData SpawnerData(
		int id, ItemType type, Vector3 pos, bool hasBase, ushort interval)
	{
		var bytes = new byte[Marshal.SizeOf<ItemSpawnEntityData>()];
		using (var w = new BinaryWriter(new MemoryStream(bytes)))
		{
			w.Write((ushort)EntityType.ItemSpawn);
			// The id is written as a short. The bytes that follow must match ItemSpawnEntityData
			// field for field, because the buffer is read back as that struct.
			w.Write((short)id);
			// Position, up and facing, each as three fixed-point ints.
			foreach (Vector3 v in new[] { pos, Vector3.UnitY, Vector3.UnitZ })
			{
				w.Write(Fixed.ToInt(v.X));
				w.Write(Fixed.ToInt(v.Y));
				w.Write(Fixed.ToInt(v.Z));
			}
			w.Write(-1);
			w.Write((int)type);
			w.Write((byte)1);
			w.Write(hasBase ? (byte)1 : (byte)0);
			w.Write((byte)0); w.Write((byte)0);
			w.Write((ushort)0);
			// In frames. AddItem passes seconds times 30.
			w.Write(interval);
			w.Write((ushort)0);
			w.Write((short)-1);
			w.Write(0u);
			w.Write(0); w.Write(0);
		}
		return MemoryMarshal.Read<ItemSpawnEntityData>(bytes);
	}

	public Target? NearestSpawn(Vector3 p)
	{
		Target? best = null;
		void Consider(EntityBase e, string label)
		{
			// Placed spawns are numbered by list order and the arena's separately, so the numbers
			// shift whenever a spawn is deleted.
			float d = (e.Position - p).Length;
			if (d <= DeleteReach && (best == null || d < best.Value.Distance))
				best = new Target(e, label, d);
		}
		for (int i = 0; i < _spawns.Count; i++)
			Consider(_spawns[i].Entity, $"spawn {i + 1}");
		List<PlayerSpawnEntity> standing = ArenaSpawns();
		for (int i = 0; i < standing.Count; i++)
			Consider(standing[i], $"arena's spawn {i + 1}");
		return best;
	}

	// takes the arena's other spawns into the file, so deleting one keeps the rest
	private void AdoptArenaSpawns(PlayerSpawnEntity except)
	{
		// When the file has spawns they replace the arena's own on load. Taking in the other arena
		// spawns is what makes a deleted one stay gone.
		foreach (PlayerSpawnEntity arena in ArenaSpawns())
		{
			if (arena == except) continue;
			// Adopted spawns carry no team and no Skip.
			var data = new SpawnSpotData { Pos = A(arena.Position), Facing = A(Level(arena.FacingVector)) };
			_spawns.Add((arena, data));
			_data.Spawns.Add(data);
		}
	}

	public JumpPadEntity? AddJumpPad(Vector3 pad, Vector3 target, out Editor.MapPads.Launch launch)
	{
		JumpPadEntity? made = MakeJumpPad(
			NextId(), pad, target, IsEchoes, "", _scene, out launch);
		// Nothing is added when MakeJumpPad builds no pad.
		if (made == null) return null;
		_scene.AddEntity(made);
		made.NodeRef = NodeAt(pad);
		var data = new JumpPadSpotData { Pos = A(pad), Target = A(target) };
		_pads.Add((made, data));
		_data.JumpPads.Add(data);
		return made;
	}

	// whichever is near: going in wants the pad, going up wants where it lands
	public Target? NearestPad(Vector3 p)
	{
		Target? best = null;
		for (int i = 0; i < _pads.Count; i++)
		{
			float onPad = (_pads[i].Entity.Position - p).Length;
			float atTop = (V(_pads[i].Data.Target) - p).Length;
			float d = MathF.Min(onPad, atTop);
			// When the two distances are equal, the pad wins the label.
			string part = onPad <= atTop ? $"jump pad {i + 1}" : $"jump pad {i + 1} (its landing)";
			if (d <= DeleteReach && (best == null || d < best.Value.Distance))
				best = new Target(_pads[i].Entity, part, d);
		}
		return best;
	}

	// a single one replaces the last of its kind and team; nodes can be many
	public PlacedModeMarker AddMode(string kind, int team, Vector3 floor)
	{
		// Copied with ToList because Delete removes from _modes during the loop.
		if (ModeKinds.Single(kind))
			foreach ((PlacedModeMarker entity, _) in
				_modes.Where(m => m.Data.Kind == kind && m.Data.Team == team).ToList())
				Delete(entity);

		var made = new PlacedModeMarker(kind, team, floor, _scene);
		_scene.AddEntity(made);
		made.NodeRef = NodeAt(floor);
		var data = new ModeSpotData { Kind = kind, Team = team, Pos = A(floor) };
		_modes.Add((made, data));
		_data.Modes.Add(data);
		return made;
	}

	// hide every marker but `mode`'s; null shows them all
	public void ShowMode(string? mode)
	{
		foreach ((PlacedModeMarker entity, ModeSpotData data) in _modes)
			entity.Hidden = mode != null && ModeKinds.Mode(data.Kind) != mode;
	}

	public Target? NearestMode(Vector3 p, string kind, int team)
	{
		Target? best = null;
		// Counts only markers of this kind and team, in list order, even those out of reach, so
		// "node 2" is the second such marker.
		int n = 0;
		foreach ((PlacedModeMarker entity, ModeSpotData data) in _modes)
		{
			if (data.Kind != kind || data.Team != team) continue;
			n++;
			float d = (entity.Position - p).Length;
			string label = ModeKinds.Single(kind) ? ModeKinds.Label(kind, team) : $"node {n}";
			if (d <= DeleteReach && (best == null || d < best.Value.Distance))
				best = new Target(entity, label, d);
		}
		return best;
	}

	// Which modes a marker kind stands for. One marker is one entity set, so the
	// rest of this only has to answer "is it on now"
	private static bool ForMode(string kind, MphRead.GameMode mode) => kind switch
	{
		"Capture" => mode == MphRead.GameMode.Capture,
		"Octolith" or "Drop" =>
			mode is MphRead.GameMode.Bounty or MphRead.GameMode.BountyTeams,
		"Node" => mode is MphRead.GameMode.Nodes or MphRead.GameMode.NodesTeams,
		"Defend" => mode is MphRead.GameMode.Defender or MphRead.GameMode.DefenderTeams,
		_ => false,
	};

	public static bool HasModeElements(FileData file, MphRead.GameMode mode)
		=> file.Modes.Any(m => ForMode(m.Kind, mode));

	// counts per mode, tallied once rather than once per marker
	public static (int Flags, int Bases, int Nodes) ModeCounts(FileData file, MphRead.GameMode mode)
	{
		int flags = 0, bases = 0, nodes = 0;
		foreach (ModeSpotData m in file.Modes.Where(m => ForMode(m.Kind, mode)))
		{
			// A Capture spot counts as one flag and one base.
			if (m.Kind is "Capture" or "Octolith") flags++;
			if (m.Kind is "Capture" or "Drop") bases++;
			if (m.Kind is "Node" or "Defend") nodes++;
		}
		return (flags, bases, nodes);
	}
}
