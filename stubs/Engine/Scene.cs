// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The scene keeps its entity list and runs one frame as each entity's Process, the game state's step and the
// frame hooks; it draws nothing and plays no sound.
using MphRead.Entities;

namespace MphRead;

public partial class Scene
{
    public static Action<Scene>? HostCosmeticFrame;

    private readonly List<EntityBase> _entities = new();
    private int _nextId;

    public int RoomId { get; private set; } = -1;
    public RoomEntity? Room { get; private set; }
    public long FrameCount { get; private set; }
    public float FrameTime { get; } = 1 / 60f;
    public float ElapsedTime { get; private set; }
    public IReadOnlyList<EntityBase> Entities => _entities;

    /// <summary>Loads a room: its entities are the players and an arena's own item spawners, then what the
    /// extra-entities hook adds.</summary>
    public void LoadRoom(RoomMetadata room, IEnumerable<EntityBase> entities)
    {
        RoomId = room.Id;
        Room = new RoomEntity(room);
        IReadOnlyList<EntityBase> all = [.. entities, .. ArenaItems(room)];
        if (SceneSetup.HostExtraEntities != null)
            all = SceneSetup.HostExtraEntities(this, room.Id, all);
        foreach (EntityBase entity in all)
            AddEntity(entity);
        Music.RoomHost?.PlayRoom(room.Id, -1);
        if (GameEvents.Any)
        {
            GameEvents.Raise("room_enter", room.Name, room.Id);
            if (GameState.Multiplayer)
                GameEvents.Raise("game_start", GameState.Mode.ToString(), room.Name, room.Id, PlayerEntity.PlayerCount);
        }
    }

    public void AddEntity(EntityBase entity)
    {
        if (entity.Id < 0)
            entity.Id = _nextId++;
        _entities.Add(entity);
        entity.Initialize(this);
    }

    public void RemoveEntity(EntityBase entity) => _entities.Remove(entity);

    public bool TryGetEntity(int id, out EntityBase? entity)
    {
        entity = _entities.Find(e => e.Id == id);
        return entity != null;
    }

    public IEnumerable<PlayerEntity> GetPlayerEntities() => _entities.OfType<PlayerEntity>();

    /// <summary>One frame: every entity, then the game state, then the frame hooks.</summary>
    public void ProcessFrame()
    {
        foreach (EntityBase entity in _entities.ToList())
        {
            if (!entity.Process())
                RemoveEntity(entity);
        }
        MatchState before = GameState.MatchState;
        GameState.UpdateState(doStep: true, this);
        if (GameEvents.Tick)
            GameEvents.Raise("tick", (double)FrameTime, FrameCount);
        if (GameEvents.Any && before != MatchState.GameOver && GameState.MatchState == MatchState.GameOver)
            GameEvents.Raise("match_end", GameState.Mode.ToString());
        HostCosmeticFrame?.Invoke(this);
        FrameCount++;
        ElapsedTime += FrameTime;
    }
}
