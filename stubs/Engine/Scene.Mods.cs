// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The scene's enemies, and level messages: no entity of the stand-in acts on a message, so a message only
// reaches the program's message hook.
using MphRead.Entities;

namespace MphRead;

public partial class Scene
{
    public IEnumerable<EnemyInstanceEntity> GetEnemyInstanceEntities() => _entities.OfType<EnemyInstanceEntity>();

    public void SendMessage(Message message, EntityBase? sender, EntityBase? target, object? param1, object? param2, int delay = 0)
        => GameEvents.Messages?.Invoke(message, sender?.Id ?? -1, target?.Id ?? -1, param1, param2);
}
