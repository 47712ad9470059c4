// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. The editor's view of entities (what a level conversion keeps or changes), room portals, and the packing
// of entity files. The stand-in reads no First Hunt entity files, so a conversion finds no entities in them; it
// packs entities into its own plain layout: a count, then each entity's type, id and position.
using OpenTK.Mathematics;

namespace MphRead.Editor;

public abstract class EntityEditorBase
{
    protected EntityEditorBase(EntityType type) => Type = type;

    public short Id { get; set; }
    public EntityType Type { get; }
    public Vector3 Position { get; set; }
    public Vector3 Up { get; set; } = Vector3.UnitY;
    public Vector3 Facing { get; set; } = Vector3.UnitZ;
}

public class ItemSpawnEntityEditor : EntityEditorBase
{
    public ItemSpawnEntityEditor() : base(EntityType.ItemSpawn)
    {
    }

    public ItemType ItemType { get; set; }
    public ushort SpawnInterval { get; set; }
}

public class JumpPadEntityEditor : EntityEditorBase
{
    public JumpPadEntityEditor() : base(EntityType.JumpPad)
    {
    }

    public Vector3 BeamVector { get; set; }
    public float Speed { get; set; }
    public int ControlLockTime { get; set; }
    public TriggerFlags TriggerFlags { get; set; }
    public uint Unused28 { get; set; }
}

public class MorphCameraEntityEditor : EntityEditorBase
{
    public MorphCameraEntityEditor() : base(EntityType.MorphCamera)
    {
    }
}

public class PlayerSpawnEntityEditor : EntityEditorBase
{
    public PlayerSpawnEntityEditor() : base(EntityType.PlayerSpawn)
    {
    }

    public ushort LayerMask { get; set; }
    public string NodeName { get; set; } = "";
    public bool Availability { get; set; }
    public bool Active { get; set; }
    public byte TeamIndex { get; set; }
}

/// <summary>A portal between two room parts: its corners, its sides' planes and its own plane.</summary>
public class Portal
{
    public Portal(string nodeName1, string nodeName2, List<Vector3> points, List<Vector4> planes, Vector4 plane)
        => (NodeName1, NodeName2, Points, Planes, Plane) = (nodeName1, nodeName2, points, planes, plane);

    public string NodeName1 { get; }
    public string NodeName2 { get; }
    public List<Vector3> Points { get; }
    public List<Vector4> Planes { get; }
    public Vector4 Plane { get; }
}

public static class Repack
{
    /// <summary>A First Hunt entity file's entities as this game's; the stand-in reads none.</summary>
    public static List<EntityEditorBase> FhEntitiesAsMph(string path) => [];

    public static byte[] PackEntities(List<EntityEditorBase> entities)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(entities.Count);
        foreach (EntityEditorBase e in entities)
        {
            writer.Write((ushort)e.Type);
            writer.Write(e.Id);
            writer.Write(e.Position.X);
            writer.Write(e.Position.Y);
            writer.Write(e.Position.Z);
        }
        return stream.ToArray();
    }
}
