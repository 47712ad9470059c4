// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Collision shapes: surfaces (a plane and the points around it) packed into the stand-in's own plain layout
// and read back from it. The stand-in reads no room collision files, so a room's collision has no surfaces.
using System.Runtime.InteropServices;
using MphRead.Editor;
using OpenTK.Mathematics;

namespace MphRead.Formats.Collision;

/// <summary>One surface: its plane and its run of PointIndices.</summary>
public class CollisionData
{
    public CollisionData(int planeIndex, int pointStartIndex, int pointIndexCount)
        => (PlaneIndex, PointStartIndex, PointIndexCount) = (planeIndex, pointStartIndex, pointIndexCount);

    public int PlaneIndex { get; }
    public int PointStartIndex { get; }
    public int PointIndexCount { get; }
}

/// <summary>A surface as the program writes it: plane (normal and distance), points in order, what it blocks.</summary>
public class CollisionDataEditor
{
    public Vector4 Plane { get; set; }
    public List<Vector3> Points { get; } = new();
    public ushort LayerMask { get; set; }
    public Terrain Terrain { get; set; }
    public bool Beams { get; set; }
    public bool Players { get; set; }
}

/// <summary>The counts at the start of a packed shape; points, planes, surfaces and point indices follow in that
/// order.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct CollisionHeader
{
    public int PointCount;
    public int PlaneCount;
    public int DataCount;
    public int PointIndexCount;
}

public abstract class CollisionInfo
{
}

public class MphCollisionInfo : CollisionInfo
{
    public MphCollisionInfo(IReadOnlyList<Vector3> points, IReadOnlyList<Vector4> planes, IReadOnlyList<int> pointIndices,
        IReadOnlyList<CollisionData> data) => (Points, Planes, PointIndices, Data) = (points, planes, pointIndices, data);

    public IReadOnlyList<Vector3> Points { get; }
    public IReadOnlyList<Vector4> Planes { get; }
    public IReadOnlyList<int> PointIndices { get; }
    public IReadOnlyList<CollisionData> Data { get; }
}

public class CollisionInstance
{
    public CollisionInstance(string name, CollisionInfo info, bool isEntity) => (Name, Info, IsEntity) = (name, info, isEntity);

    public string Name { get; }
    public CollisionInfo Info { get; }
    public bool IsEntity { get; }
    public bool Active { get; set; } = true;
    public Vector3 Translation { get; }
}

public static class Collision
{
    /// <summary>A room's collision for its layer mask: the stand-in reads none, so it has no surfaces.</summary>
    public static CollisionInstance GetCollision(RoomMetadata meta, int mask)
        => new(meta.Name, new MphCollisionInfo([], [], [], []), false);

    /// <summary>A packed shape's surfaces. The stand-in's surfaces carry no layers, so the mask keeps them all.</summary>
    public static MphCollisionInfo ReadMphCollision(CollisionHeader header, byte[] data, int roomLayerMask)
    {
        using var reader = new BinaryReader(new MemoryStream(data));
        reader.BaseStream.Position = Marshal.SizeOf<CollisionHeader>();
        var points = new List<Vector3>();
        for (int i = 0; i < header.PointCount; i++)
        {
            points.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
        }
        var planes = new List<Vector4>();
        for (int i = 0; i < header.PlaneCount; i++)
        {
            planes.Add(new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
        }
        var surfaces = new List<CollisionData>();
        for (int i = 0; i < header.DataCount; i++)
        {
            surfaces.Add(new CollisionData(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
        }
        var indices = new List<int>();
        for (int i = 0; i < header.PointIndexCount; i++)
        {
            indices.Add(reader.ReadInt32());
        }
        return new MphCollisionInfo(points, planes, indices, surfaces);
    }
}

public static class RepackCollision
{
    /// <summary>The surfaces packed: a header, then each surface's points, planes, plane and point run, and the
    /// point indices.</summary>
    public static byte[] PackMphCollision(List<CollisionDataEditor> editors)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        int points = editors.Sum(e => e.Points.Count);
        writer.Write(points);
        writer.Write(editors.Count);
        writer.Write(editors.Count);
        writer.Write(points);
        foreach (Vector3 point in editors.SelectMany(e => e.Points))
        {
            writer.Write(point.X);
            writer.Write(point.Y);
            writer.Write(point.Z);
        }
        foreach (CollisionDataEditor editor in editors)
        {
            writer.Write(editor.Plane.X);
            writer.Write(editor.Plane.Y);
            writer.Write(editor.Plane.Z);
            writer.Write(editor.Plane.W);
        }
        int start = 0;
        for (int i = 0; i < editors.Count; i++)
        {
            writer.Write(i);
            writer.Write(start);
            writer.Write(editors[i].Points.Count);
            start += editors[i].Points.Count;
        }
        for (int i = 0; i < points; i++)
        {
            writer.Write(i);
        }
        return stream.ToArray();
    }

    /// <summary>The surfaces packed with the room's portals; the stand-in's layout keeps no portals.</summary>
    public static byte[] PackMphCollision(List<CollisionDataEditor> editors, List<Portal> portals) => PackMphCollision(editors);
}
