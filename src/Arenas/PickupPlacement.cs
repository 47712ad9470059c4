using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas;

// The arena editor's placements: pickups, crates, spawns, jump pads and mode
// markers, and deletions of the arena's own, kept in one file per room.

// Where spawns, pads and pickups go, what their labels are, when the file is
// read and the entities built, and the shared helpers the rest of it uses.
public sealed partial class PickupPlacement
{
	/// <summary>
	/// A crate's center sits this far above its floor point, both for the fresh-arena affinity
	/// crate and AddAffinityCrate.
	/// </summary>
	private const float CrateLift = 1.1f;
	/// <summary>
	/// The Nearest lookups ignore anything farther than this from the point, so a delete or move
	/// only reaches what is close by.
	/// </summary>
	private const float DeleteReach = 6f;
	/// <summary>
	/// Length of the aim ray. A hit's Distance is a fraction of it, so 0.25 means 20 units out.
	/// </summary>
	private const float AimReach = 80f;
	public const int SpawnsWanted = 8;

	private readonly Scene _scene;
	private readonly string? _path;
	private readonly FileData _data;

	public sealed class FileData
	{
		public int RoomId { get; set; }
		public string Room { get; set; } = "";
		public string Arena { get; set; } = "";
		public string Saved { get; set; } = "";
		public List<SpawnSpotData> Spawns { get; set; } = new();
		/// <summary>
		/// Left out of the file while it is zero, so a room that never set it doesn't carry the
		/// key.
		/// </summary>
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
		public float OctolithSpawnClear { get; set; }
		public List<JumpPadSpotData> JumpPads { get; set; } = new();
		public List<PickupSpot> Pickups { get; set; } = new();
		public List<CrateSpotData> Crates { get; set; } = new();
		// deletions of what the arena itself placed
		public List<RemovedItem> RemovedItems { get; set; } = new();
		public List<RemovedCrate> RemovedCrates { get; set; } = new();
		public List<ModeSpotData> Modes { get; set; } = new();
	}

	// a placed pickup and how long it takes to come back
	public sealed class PickupSpot
	{
		/// <summary>
		/// Kept in seconds. AddItem turns it into frames at 30 a second, so 15 becomes 450.
		/// </summary>
		public int RespawnSeconds { get; set; }
		/// <summary>
		/// The ItemType name. A name that doesn't parse is skipped on load, so the next save drops
		/// it.
		/// </summary>
		public string Item { get; set; } = "";
		public float[] Pos { get; set; } = new float[3];
	}

	// a placed crate: what it can give, where it floats and the floor under it
	public sealed class CrateSpotData
	{
		/// <summary>
		/// ItemType names. Names that don't parse are dropped on load, and a crate left with an
		/// empty pool isn't rebuilt at all.
		/// </summary>
		public List<string> Pool { get; set; } = new();
		public float[] Pos { get; set; } = new float[3];
		public float[] Floor { get; set; } = new float[3];
	}

	// one of the arena's own items, deleted
	public sealed class RemovedItem
	{
		/// <summary>
		/// The arena entity's id. On load it is hidden only if that id still holds an item spawner
		/// of the same type.
		/// </summary>
		public int Id { get; set; }
		public string Item { get; set; } = "";
		public float[] Pos { get; set; } = new float[3];
	}

	// one of the arena's own crates, deleted
	public sealed class RemovedCrate
	{
		/// <summary>
		/// On load it is matched to an arena crate within half a unit of this point.
		/// </summary>
		public float[] Pos { get; set; } = new float[3];
	}

	// a mode marker: its kind, where it stands and its team
	public sealed class ModeSpotData
	{
		public string Kind { get; set; } = "";
		public float[] Pos { get; set; } = new float[3];
		public int Team { get; set; }
	}

	// a placed jump pad and where it launches to
	public sealed class JumpPadSpotData
	{
		public float[] Pos { get; set; } = new float[3];
		public float[] Target { get; set; } = new float[3];
	}

	// A spawn: where it stands, which way it faces, its team if it has one, and
	// the modes (named without their Teams suffix) that must not use it
	public sealed class SpawnSpotData
	{
		public float[] Pos { get; set; } = new float[3];
		/// <summary>
		/// Always stored flattened and normalized, as Level returns it.
		/// </summary>
		public float[] Facing { get; set; } = new float[3];
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public int? Team { get; set; }
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public List<string>? Skip { get; set; }

		// in Capture with team spawns, only a spawn with a team counts
		public bool In(GameMode mode, bool teamSpawns)
		{
			// A spawn with no team is left out only when Capture uses team spawns. Other modes
			// ignore Team here.
			if (mode == GameMode.Capture && teamSpawns && !Team.HasValue) return false;
			string flavor = mode.ToString();
			// "NodesTeams" becomes "Nodes", so one Skip entry covers both the solo and the team
			// flavor.
			if (flavor.EndsWith("Teams", StringComparison.Ordinal))
				flavor = flavor[..^5];
			// A spawn with no Skip list is in every mode.
			return Skip == null || !Skip.Contains(flavor);
		}
	}

	// how long a placed pickup takes to come back, by what it is
	public static int RespawnSeconds(ItemType t) => t switch
	{
		ItemType.HealthMedium or ItemType.HealthSmall
			or ItemType.UASmall or ItemType.MissileSmall => 15,
		ItemType.HealthBig or ItemType.UABig or ItemType.MissileBig => 10,
		ItemType.OmegaCannon => 20,
		ItemType.DoubleDamage => 60,
		ItemType.Cloak => 150,
		ItemType.Deathalt => 270,
		_ => 5,
	};

	/// <summary>
	/// Menu text. Anything not listed shows its enum name.
	/// </summary>
	public static string Label(ItemType t) => t switch
	{
		ItemType.VoltDriver => "Volt Driver",
		ItemType.ShockCoil => "Shock Coil",
		ItemType.OmegaCannon => "Omega Cannon",
		ItemType.PirateBlaster => "Pirate Blaster",
		ItemType.AffinityWeapon => "Affinity weapon",
		ItemType.HealthSmall => "Health small",
		ItemType.HealthMedium => "Health medium",
		ItemType.HealthBig => "Health big",
		ItemType.MissileSmall => "Missile small",
		ItemType.MissileBig => "Missile big",
		ItemType.UASmall => "UA small",
		ItemType.UABig => "UA big",
		ItemType.DoubleDamage => "Double damage",
		_ => t.ToString(),
	};

	// Every pickup that can be placed, weapons first
	public static readonly ItemType[] Placeable =
	{
		ItemType.PirateBlaster, ItemType.AffinityWeapon,
		ItemType.VoltDriver, ItemType.Battlehammer, ItemType.Imperialist,
		ItemType.Judicator, ItemType.Magmaul, ItemType.ShockCoil,
		ItemType.OmegaCannon,
		ItemType.HealthSmall, ItemType.HealthMedium, ItemType.HealthBig,
		ItemType.MissileSmall, ItemType.MissileBig,
		ItemType.UASmall, ItemType.UABig,
		ItemType.DoubleDamage, ItemType.Cloak, ItemType.Deathalt,
	};

	// where a fresh Echoes arena gets its affinity crate, by room id
	private static readonly Dictionary<int, Vector3> PickedAffinityCrates = new()
	{
		[1001] = new(-1.4f, 0.1f, 1.9f),
		[1002] = new(-0.5f, 2.1f, -124.4f),
		[1003] = new(-8f, -1.5f, -7.6f),
		[1004] = new(7.2f, -5.7f, 1.4f),
		[1005] = new(0.6f, 23.5f, 0.1f),
		[1006] = new(-0.1f, 2.4f, -12.9f),
	};

	// what an edit would act on, its label and how far away it is
	public readonly record struct Target(EntityBase Entity, string Label, float Distance);

	// whether this is an Echoes room, checked by id
	public bool IsEchoes { get; }
	// The file a room's pickups are saved in
	public string Path => _path!;

	// Everything placed: pickups and crates
	public int PlacedCount => _items.Count + _crates.Count;
	// The arena's own pickups and crates, hidden
	public int DeletedCount => _data.RemovedItems.Count + _data.RemovedCrates.Count;

	public int SpawnCount => _spawns.Count;
	public int PadCount => _pads.Count;
	/// <summary>
	/// A team below zero counts markers of every team.
	/// </summary>
	public int ModeCount(string kind, int team = -1) =>
		_modes.Count(m => m.Data.Kind == kind && (team < 0 || m.Data.Team == team));

	// the last read or save that failed, or null once a save works
	public string? LastError { get; private set; }

	/// <summary>
	/// Each entity is paired with the very record held in _data, so Delete can remove that record
	/// from the file by reference.
	/// </summary>
	private readonly List<(ItemSpawnEntity Entity, PickupSpot Data)> _items = new();
	private readonly List<(EchoesCrateEntity Entity, CrateSpotData Data)> _crates = new();

	// every spawn, authored or placed (the arena's own go on the list too, so one
	// can be moved or deleted like any other)
	private readonly List<(PlayerSpawnEntity Entity, SpawnSpotData Data)> _spawns = new();

	private readonly List<(JumpPadEntity Entity, JumpPadSpotData Data)> _pads = new();
	private readonly List<(PlacedModeMarker Entity, ModeSpotData Data)> _modes = new();

	/// <summary>
	/// Ids for placed entities count up from here. NextId skips any id the scene already has.
	/// </summary>
	private int _nextId = 20000;

	// Reads the room's own file and builds everything. A fresh Echoes arena then
	// gets its affinity crate; one that's already been saved is left as it is, so
	// deleting or moving it sticks
	public PickupPlacement(Scene scene, int roomId, string dir)
	{
		_scene = scene;
		RoomMetadata? meta = MphRead.Metadata.GetRoomById(roomId);
		IsEchoes = EchoesArena.All.Any(d => d.Id == roomId);
		string room = meta?.Name ?? roomId.ToString();
		// With no directory there is no file: nothing is read, and Save writes nothing and reports
		// success.
		_path = dir == null ? null : System.IO.Path.Combine(dir, FileName(room));
		// This starts empty and the room names come from metadata, not the file. Only what the Add
		// calls rebuild goes back in, so anything that can't be rebuilt is gone after the next
		// save.
		_data = new FileData { Room = room, RoomId = roomId, Arena = meta?.InGameName ?? room };

		FileData? file = null;
		if (_path != null && System.IO.File.Exists(_path))
		{
			// A file that can't be parsed leaves file null and sets LastError, so the room gets
			// neither the affinity crate nor the Save that would follow it.
			try { file = JsonSerializer.Deserialize<FileData>(System.IO.File.ReadAllText(_path)); }
			catch (Exception ex) { LastError = $"couldn't read {_path}: {ex.Message}"; }
		}

		// show every one of the arena's crates up
		foreach (EchoesCrateEntity crate in ArenaCrates())
			crate.UpNow();

		// draw the arena's spawns as their models rather than placeholders
		foreach (PlayerSpawnEntity spawn in ArenaSpawns())
			foreach (ModelInstance instance in spawn.GetModels())
				instance.IsPlaceholder = false;

		if (file != null)
		{
			// The only value copied straight across. Everything else comes back through the Add
			// calls, which put it into _data.
			_data.OctolithSpawnClear = file.OctolithSpawnClear;
			foreach (PickupSpot spot in file.Pickups)
				if (Enum.TryParse(spot.Item, out ItemType type))
					AddItem(type, V(spot.Pos), spot.RespawnSeconds);
			foreach (CrateSpotData spot in file.Crates)
			{
				ItemType[] pool = spot.Pool.Select(n => Enum.TryParse(n, out ItemType t) ? t : ItemType.None)
					.Where(t => t != ItemType.None).ToArray();
				if (pool.Length > 0) AddCrate(V(spot.Floor), V(spot.Pos), pool);
			}
			// once the file has spawns, they replace the arena's own
			if (file.Spawns.Count > 0)
				foreach (PlayerSpawnEntity arena in ArenaSpawns())
					Destroy(arena);
			foreach (SpawnSpotData spot in file.Spawns)
				AddSpawn(V(spot.Pos), V(spot.Facing), spot);
			// A pad that MakeJumpPad won't build is neither added nor kept.
			foreach (JumpPadSpotData spot in file.JumpPads)
				AddJumpPad(V(spot.Pos), V(spot.Target), out _);
			foreach (ModeSpotData spot in file.Modes)
				AddMode(spot.Kind, spot.Team, V(spot.Pos));
			foreach (RemovedItem gone in file.RemovedItems)
			{
				// make sure the item behind the id is the one that was deleted
				// before hiding it
				if (scene.TryGetEntity(gone.Id, out EntityBase? entity) &&
					entity is ItemSpawnEntity spawn &&
					spawn.Data.ItemType.ToString() == gone.Item)
				{
					Destroy(spawn);
				}
				// The record is kept even when no entity matched, so it survives later saves.
				_data.RemovedItems.Add(gone);
			}
			foreach (RemovedCrate gone in file.RemovedCrates)
			{
				// an arena crate is matched by where it stood
				EchoesCrateEntity? crate = ArenaCrates().FirstOrDefault(c =>
					(c.Position - V(gone.Pos)).LengthSquared < 0.25f);
				if (crate != null) Destroy(crate);
				// Kept even when no crate matched, like the items above.
				_data.RemovedCrates.Add(gone);
			}
		}
		else if (LastError == null && IsEchoes && PickedAffinityCrates.TryGetValue(roomId, out Vector3 perch))
		{
			// put the crate on the floor under its point, if there is one there
			Vector3 floor = FloorBelow(perch.AddY(1), 3) ?? perch;
			AddCrate(floor, floor.AddY(CrateLift), new[] { ItemType.AffinityWeapon });
			// Saving now puts the crate in the file, so the next load takes the file branch
			// instead of adding a second crate.
			Save();
		}
	}

	// The room's file name: its name made of filesystem-safe characters
	public static string FileName(string room) =>
		new string(room.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()) + ".json";

	// a saved vector; anything but three numbers reads as zero
	private static Vector3 V(float[]? v) =>
		v == null || v.Length != 3 ? Vector3.Zero : new Vector3(v[0], v[1], v[2]);

	// a vector as the file keeps it, rounded to three places
	private static float[] A(Vector3 v) => new[]
	{
		MathF.Round(v.X, 3), MathF.Round(v.Y, 3), MathF.Round(v.Z, 3),
	};

	// the arena's own crates, not the placed ones
	private IEnumerable<EchoesCrateEntity> ArenaCrates()
	{
		// Built into a list before returning, so callers can destroy what they loop over without
		// walking the scene's own collection.
		var crates = new List<EchoesCrateEntity>();
		foreach (EnemyInstanceEntity e in _scene.GetEnemyInstanceEntities())
		{
			if (e is EchoesCrateEntity c && !_crates.Any(p => p.Entity == c))
				crates.Add(c);
		}
		return crates;
	}

	// the arena's own spawns, not the ones on the list
	private List<PlayerSpawnEntity> ArenaSpawns()
	{
		var spawns = new List<PlayerSpawnEntity>();
		foreach (PlayerSpawnEntity e in _scene.GetPlayerSpawnEntities())
		{
			if (!_spawns.Any(p => p.Entity == e))
				spawns.Add(e);
		}
		return spawns;
	}

	// the arena's own item spawners, not the placed ones
	private IEnumerable<ItemSpawnEntity> ArenaItems()
	{
		var items = new List<ItemSpawnEntity>();
		foreach (ItemSpawnEntity e in _scene.GetItemSpawnEntities())
		{
			if (!_items.Any(p => p.Entity == e))
				items.Add(e);
		}
		return items;
	}
}
