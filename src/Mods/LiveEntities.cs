using MphRead;
using MphRead.Entities;

namespace MphRecomp.Mods;

/// <summary>The entity-handle registry behind entity.enemies / entity.get / entity.remove:
/// handles are handed out in the order the scene lists its enemies; an enemy the game destroyed
/// on its own answers a nil get.</summary>
public sealed class LiveEntities : IModEntities
{
    public static readonly LiveEntities Instance = new();

    /// <summary>Ids for spawned entities start here, past the level's own.</summary>
    private const int FirstSpawnId = 40000;

    /// <summary>
    /// Reference equality gives every enemy object its own handle, whatever its Equals says.
    /// </summary>
    private readonly Dictionary<EnemyInstanceEntity, int> _handles = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<int, EnemyInstanceEntity> _byHandle = new();
    /// <summary>
    /// Handles start at 1 and only grow until Reset, so within a scene a stale handle never names a
    /// newer enemy.
    /// </summary>
    private int _next = 1;
    private WeakReference<Scene>? _scene;

    /// <summary>The running scene, held weakly; null once it's gone.</summary>
    public Scene? Scene => _scene != null && _scene.TryGetTarget(out var scene) ? scene : null;

    /// <summary>A new scene starts a new set of handles.</summary>
    public void SetScene(Scene? scene)
    {
        // Held weakly so the registry never keeps an unloaded scene alive.
        _scene = scene == null ? null : new WeakReference<Scene>(scene);
        Reset();
    }

    public void Reset()
    {
        _handles.Clear();
        _byHandle.Clear();
        _next = 1;
    }

    /// <summary>The live enemies of the scene, in first-seen order. Enemies no longer in the
    /// scene lose their handles.</summary>
    public IReadOnlyList<int> Enemies()
    {
        var handles = new List<int>();
        var scene = Scene;
        if (scene == null) return handles;
        var seen = new HashSet<EnemyInstanceEntity>(ReferenceEqualityComparer.Instance);
        foreach (var enemy in scene.GetEnemyInstanceEntities())
        {
            seen.Add(enemy);
            if (!_handles.TryGetValue(enemy, out var id))
            {
                id = _next++;
                _handles[enemy] = id;
                _byHandle[id] = enemy;
            }
            handles.Add(id);
        }
        // Every listed enemy has a handle, so the counts are equal exactly when none is stale.
        // With 5 handles and 3 listed, 2 are dropped.
        if (_handles.Count > seen.Count)
        {
            // ToList first, because removing from _handles while enumerating its keys would throw.
            var gone = _handles.Keys.Where(e => !seen.Contains(e)).ToList();
            foreach (var enemy in gone)
            {
                _byHandle.Remove(_handles[enemy]);
                _handles.Remove(enemy);
            }
        }
        return handles;
    }

    /// <summary>The enemy behind a handle while the scene still lists it; a handle whose enemy
    /// is gone is dropped.</summary>
    private EnemyInstanceEntity? Find(int handle)
    {
        var scene = Scene;
        if (scene == null || !_byHandle.TryGetValue(handle, out var enemy))
            return null;
        foreach (var e in scene.GetEnemyInstanceEntities())
        {
            if (ReferenceEquals(e, enemy))
                return enemy;
        }
        // Both maps drop the pair together, so they stay mirrors of each other.
        _byHandle.Remove(handle);
        _handles.Remove(enemy);
        return null;
    }

    /// <summary>entity.get's reading of one enemy: nil once it's gone.</summary>
    public ModEntityInfo? Get(int handle)
    {
        var enemy = Find(handle);
        if (enemy == null)
            return null;
        var position = enemy.Position;
        return new ModEntityInfo("enemy", enemy.EnemyType.ToString(), position.X, position.Y, position.Z,
            enemy.Health, enemy.HealthMax);
    }

    /// <summary>Parts of bigger enemies (by type id) can't be removed alone.</summary>
    private static bool Removable(EnemyType type)
    {
        var id = (byte)type;
        return id is not ((>= 19 and <= 29) or (>= 31 and <= 33) or (>= 40 and <= 45) or 48 or 49 or 50);
    }

    /// <summary>Removes a spawned enemy, telling its spawner it was destroyed; returns why it
    /// can't, or null when done.</summary>
    public string? Remove(Scene scene, int handle)
    {
        var enemy = Find(handle);
        if (enemy == null)
            return "no such enemy (gone already?)";
        if (!Removable(enemy.EnemyType))
            return $"{enemy.EnemyType} is part of a bigger enemy and can't be removed alone";
        // Only enemies owned by a spawner are removed, since the spawner must be told of it.
        if (enemy.Owner is not (EnemySpawnEntity or FhEnemySpawnEntity))
            return $"{enemy.EnemyType} has no spawner and can't be removed";
        // The spawner is told before the enemy is destroyed and taken out of the scene.
        scene.SendMessage(Message.Destroyed, enemy, enemy.Owner, 0, 0);
        scene.SendMessage(Message.Destroyed, enemy, null, 0, 0, 1);
        enemy.Destroy();
        scene.RemoveEntity(enemy);
        _byHandle.Remove(handle);
        _handles.Remove(enemy);
        return null;
    }

    /// <summary>The first entity id from FirstSpawnId up that the scene doesn't use.</summary>
    public int FreeId(Scene scene)
    {
        var id = FirstSpawnId;
        // If 40000 and 40001 are taken, this returns 40002.
        while (scene.TryGetEntity(id, out _))
            id++;
        return id;
    }
}
