// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A spawner built from its record: while active, and once the main player comes within its wake distance (or
// always, when it is always active), it puts its enemies in the scene, a batch of SpawnCount at a time, no more than
// SpawnLimit alive at once, SpawnTotal in all (0: no end); it spawns again as they die only when it respawns. The
// enemies are plain ones of its type, at its position, with the stand-in's spawn health.
using OpenTK.Mathematics;

namespace MphRead.Entities;

public partial class EnemySpawnEntity
{
    private readonly List<EnemyInstanceEntity> _spawned = new();

    public EnemySpawnEntity(EnemySpawnEntityData data, string nodeName, Scene scene) : base(EntityType.EnemySpawn, scene)
    {
        Data = data;
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
        SetActive(data.Active != 0);
    }

    public EnemySpawnEntityData Data { get; }
    public SpawnerFlags Flags { get; init; }
    public int SpawnedCount { get; private set; }
    /// <summary>Its enemies in the scene now.</summary>
    public int ActiveCount => _spawned.Count(e => _scene.TryGetEntity(e.Id, out EntityBase? live) && ReferenceEquals(live, e));

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
        Initialize();
    }

    public virtual void Initialize()
    {
    }

    public override bool Process()
    {
        bool endless = Data.SpawnTotal == 0;
        bool again = Flags.HasFlag(SpawnerFlags.RespawnUntilCountReached) || SpawnedCount == 0;
        if (!Active || !again || !endless && SpawnedCount >= Data.SpawnTotal || !Near())
            return true;
        int room = Math.Min(Data.SpawnCount, Data.SpawnLimit - ActiveCount);
        for (int i = 0; i < room && (endless || SpawnedCount < Data.SpawnTotal); i++)
        {
            var enemy = new EnemyInstanceEntity(new EnemyInstanceEntityData(Data.EnemyType, this), NodeRef, _scene)
                { Position = Position };
            enemy.SetHealth(EnemyInstanceEntity.SpawnHealth);
            _spawned.Add(enemy);
            _scene.AddEntity(enemy);
            SpawnedCount++;
        }
        return true;
    }

    private bool Near() => Data.AlwaysActive != 0 && Data.ActiveDistance <= 0
        || PlayerEntity.Main is { } main && Vector3.Distance(main.Position, Position) <= Fixed.ToFloat(Data.ActiveDistance);
}

/// <summary>First Hunt's spawner, to the same rules; it is finished once its total is spawned and dead.</summary>
public partial class FhEnemySpawnEntity
{
    private readonly List<EnemyInstanceEntity> _spawned = new();

    public FhEnemySpawnEntity(FhEnemySpawnEntityData data, Scene scene) : base(EntityType.FhEnemySpawn, scene)
    {
        Data = data;
        Id = data.Header.EntityId;
        Position = data.Header.Position.ToFloatVector();
    }

    public FhEnemySpawnEntityData Data { get; }
    /// <summary>Whether it runs in a game room rather than a First Hunt one.</summary>
    public bool HostInMph { get; set; }
    public int SpawnedCount { get; private set; }
    public int AliveCount => _spawned.Count(e => _scene.TryGetEntity(e.Id, out EntityBase? live) && ReferenceEquals(live, e));
    public bool Finished => Data.SpawnTotal > 0 && SpawnedCount >= Data.SpawnTotal && AliveCount == 0;

    public override void Initialize(Scene scene)
    {
        base.Initialize(scene);
        Initialize();
    }

    public virtual void Initialize()
    {
    }

    public override bool Process()
    {
        bool endless = Data.SpawnTotal == 0;
        int room = Math.Min(Data.SpawnCount, Data.SpawnLimit - AliveCount);
        for (int i = 0; i < room && (endless || SpawnedCount < Data.SpawnTotal); i++)
        {
            var enemy = new EnemyInstanceEntity(new EnemyInstanceEntityData(EnemyType.Airborne, this), NodeRef, _scene)
                { Position = Position };
            enemy.SetHealth(EnemyInstanceEntity.SpawnHealth);
            _spawned.Add(enemy);
            _scene.AddEntity(enemy);
            SpawnedCount++;
        }
        return true;
    }
}
