using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign.Retro;

// Spawns enemies from a spawner a level places. Each carries its own count and limit: up to `Count`
// per go, up to `Limit` alive at once and up to `Total` in all (0 never runs out). A "near" spawner
// waits for the player to come within its radius; a "wave" one stays held until a level releases it.
public sealed class PlacedRetroSpawner : EntityBase
{
    public readonly string Name;
    public readonly RetroEnemyConfig Config;
    public readonly int Total, Limit, Count;
    public readonly float Radius, Yaw;
    public readonly bool Near;

    public bool Held { get; set; }       // kept off until something releases it
    public int SpawnedCount { get; private set; }
    public int AliveCount { get; private set; }
    /// <summary>
    /// Counts as finished only with a finite Total, once all have spawned and none of them are left
    /// alive. A Total of 0 never finishes.
    /// </summary>
    public bool Finished => Total > 0 && SpawnedCount >= Total && AliveCount == 0;

    public PlacedRetroSpawner(int id, string name, RetroEnemyConfig config, Vector3 pos,
        float facingDegrees, int total, int limit, int count, string trigger, float radius, Scene scene)
        : base((EntityType)201, scene)
    {
        Id = id;
        Name = name;
        Config = config;
        Position = pos;
        Yaw = MathHelper.DegreesToRadians(facingDegrees);
        // A negative total becomes 0, meaning unlimited. Limit and Count are raised to at least 1,
        // so a spawner given 0 still spawns one at a time.
        Total = Math.Max(total, 0);
        Limit = Math.Max(limit, 1);
        Count = Math.Max(count, 1);
        Near = trigger == "near";
        Radius = radius;
        Held = trigger == "wave";        // there's no zone or hit trigger to wake it - a level chains it in
    }

    public override bool GetTargetable() => false;

    public override bool Process()
    {
        // Recounted every tick from the scene's enemies owned by this spawner, so deaths show up
        // without any callback.
        AliveCount = 0;
        foreach (EnemyInstanceEntity? e in _scene.GetEnemyInstanceEntities())
        {
            if (ReferenceEquals(e.Owner, this))
                AliveCount++;
        }
        if (Held || (Total > 0 && SpawnedCount >= Total))
            return true;
        if (!_triggered)                 // a near spawner waits for the player to come to it
        {
            // Compares squared distances. A radius of 5 is checked against 25.
            if (Near && Vector3.DistanceSquared(PlayerEntity.Main.Position, Position) > Radius * Radius)
                return true;
            // Once triggered it stays triggered, even if the player walks back out of range.
            _triggered = true;
        }
        if (_wait > 0)
        {
            // Assumes 60 ticks a second, so the 2 s cooldown lasts 120 ticks.
            _wait -= 1 / 60f;
            return true;
        }
        // Spawn raises AliveCount and SpawnedCount, so each pass re-checks them. With Count 3,
        // Limit 2 and one alive, only one spawns.
        for (int i = 0; i < Count && AliveCount < Limit && (Total == 0 || SpawnedCount < Total); i++)
            Spawn();
        return true;
    }

    private void Spawn()
    {
        // Takes the lowest free entity id from 31000 upward.
        int id = 31000;
        while (_scene.TryGetEntity(id, out _))
            id++;
        // The first spawn with none alive goes at the centre. Others go on a 0.6 ring, stepping
        // 2.4 rad per spawn. SpawnedCount 1 gives about (0.41, 0, -0.44).
        float a = SpawnedCount * 2.4f;
        Vector3 at = Position + (AliveCount == 0 ? Vector3.Zero
            : new Vector3(MathF.Sin(a), 0, MathF.Cos(a)) * 0.6f);
        var enemy = new EchoesSplinter(id, Config, at, Yaw, _scene,
            Id * 31 + SpawnedCount + 1, this);
        _scene.AddEntity(enemy);
        SpawnedCount++;
        AliveCount++;
        // _wait is only checked before the loop, so every spawn in one pass happens on the same
        // tick.
        _wait = Cooldown;
    }

    // seconds between spawns, counted down at 60 ticks a second
    private const float Cooldown = 2f;
    private float _wait;
    private bool _triggered;
}
