// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A room's entities from its entity file under the game's files. The engine's entity file layout is not here:
// the stand-in reads its records one after another, each as its length (16 bits) and its bytes, and tells a record's
// kind by the type in its header. Spawners, item spawners, doors and teleporters come with their records; other kinds
// with their id; each with its place from the header. The records carry no layers, so every layer reads them all.
using System.Buffers.Binary;
using MphRead.Entities;

namespace MphRead;

public static partial class Read
{
    public static IReadOnlyList<Entity> GetEntities(string path, int layer) => GetEntities(path, layer, false, false);

    public static IReadOnlyList<Entity> GetEntities(string path, int layer, bool firstHunt, bool editor)
    {
        byte[] file = ReadFile(path);
        var entities = new List<Entity>();
        for (int at = 0; at < file.Length;)
        {
            int length = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(at));
            if (length < 4 || at + 2 + length > file.Length)
                throw new InvalidDataException($"{path}: a record at {at} runs past the end");
            byte[] record = file[(at + 2)..(at + 2 + length)];
            var type = (EntityType)BinaryPrimitives.ReadUInt16LittleEndian(record);
            short id = BinaryPrimitives.ReadInt16LittleEndian(record.AsSpan(2));
            Entity entity = type switch
            {
                EntityType.EnemySpawn => new Entity<EnemySpawnEntityData>(type, id, Record<EnemySpawnEntityData>(record)),
                EntityType.FhEnemySpawn => new Entity<FhEnemySpawnEntityData>(type, id, Record<FhEnemySpawnEntityData>(record)),
                EntityType.ItemSpawn => new Entity<ItemSpawnEntityData>(type, id, Record<ItemSpawnEntityData>(record)),
                EntityType.Door => new Entity<DoorEntityData>(type, id, Record<DoorEntityData>(record)),
                EntityType.Teleporter => new Entity<TeleporterEntityData>(type, id, Record<TeleporterEntityData>(record)),
                _ => new Entity(type, id),
            };
            EntityDataHeader header = Record<EntityDataHeader>(record);
            (entity.Position, entity.UpVector, entity.FacingVector)
                = (header.Position.ToFloatVector(), header.UpVector.ToFloatVector(), header.FacingVector.ToFloatVector());
            entities.Add(entity);
            at += 2 + length;
        }
        return entities;
    }

    // a record shorter than its struct reads with the rest zero
    private static T Record<T>(byte[] record) where T : struct
    {
        var bytes = new byte[Math.Max(record.Length, System.Runtime.InteropServices.Marshal.SizeOf<T>())];
        record.CopyTo(bytes, 0);
        return ReadStruct<T>(bytes);
    }
}
