// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A model's records in their byte layout: the program builds them with Read.ReadStruct from bytes it writes
// and patches 16-bit fields at byte offsets, so each layout is the one those writers use. Fixed-point values are
// 4096 a unit; angles are 65536 a turn.
using System.Runtime.InteropServices;
using OpenTK.Mathematics;

namespace MphRead;

/// <summary>A model's header: its scale and the counts of its parts, at the offsets the model builders patch.</summary>
[StructLayout(LayoutKind.Explicit, Size = 100)]
public struct Header
{
    [FieldOffset(0)] public int Scale;
    [FieldOffset(28)] public ushort NodeMatrixIdCount;
    [FieldOffset(40)] public ushort TextureCount;
    [FieldOffset(48)] public ushort PaletteCount;
    [FieldOffset(72)] public ushort MaterialCount;
    [FieldOffset(74)] public ushort NodeCount;
    [FieldOffset(96)] public ushort MeshCount;
    [FieldOffset(98)] public ushort TextureMatrixCount;
}

/// <summary>A node: name, tree links (-1 for none), whether it is enabled, its meshes (MeshId is twice the index of
/// the first), its local scale, angles and position, and its bounds.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
public struct RawNode
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    public short ParentIndex;
    public short ChildIndex;
    public short NextIndex;
    public ushort Padding46;
    public uint Enabled;
    public ushort MeshCount;
    public ushort MeshId;
    public Vector3Fx Scale;
    public ushort AngleX;
    public ushort AngleY;
    public ushort AngleZ;
    public ushort Padding5E;
    public Vector3Fx Position;
    public int BoundingRadius;
    public Vector3Fx MinBounds;
    public Vector3Fx MaxBounds;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RawMesh
{
    public ushort MaterialId;
    public ushort DlistId;
}

/// <summary>A material, 0x84 bytes, in the order the material writers lay it out.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
public struct RawMaterial
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Name;
    public byte Lighting;
    public CullingMode Culling;
    public byte Alpha;
    public byte Wireframe;
    public short PaletteId;
    public short TextureId;
    public RepeatMode XRepeat;
    public RepeatMode YRepeat;
    public ColorRgb Diffuse;
    public ColorRgb Ambient;
    public ColorRgb Specular;
    public byte Padding53;
    public PolygonMode PolygonMode;
    public RenderMode RenderMode;
    public MatAnimFlags AnimationFlags;
    public ushort Padding5A;
    public TexgenMode TexgenMode;
    public ushort Padding60;
    public ushort Padding62;
    public uint MatrixId;
    public int ScaleS;
    public int ScaleT;
    public ushort RotateZ;
    public ushort Padding72;
    public int TranslateS;
    public int TranslateT;
    public ushort Padding7C;
    public ushort Padding7E;
    public byte Padding80;
    public byte Padding81;
    public ushort Padding82;
}

/// <summary>A fixed-point value, 4096 a unit.</summary>
public readonly struct Fixed
{
    public const int One = 4096;

    public Fixed(int value) => Value = value;

    public int Value { get; }

    public float ToFloat() => ToFloat(Value);
    public static float ToFloat(int value) => value / (float)One;
    public static int ToInt(float x) => (int)MathF.Round(x * One);
}

/// <summary>A fixed-point vector, 4096 a unit.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vector3Fx
{
    public int X;
    public int Y;
    public int Z;

    public Vector3Fx(int x, int y, int z) => (X, Y, Z) = (x, y, z);

    public readonly Vector3 ToFloatVector() => new(Fixed.ToFloat(X), Fixed.ToFloat(Y), Fixed.ToFloat(Z));
}
