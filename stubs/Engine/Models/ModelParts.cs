// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A model's nodes, meshes and materials as built from its raw records, its colours, and its display lists
// as lists of DS geometry commands.
using OpenTK.Mathematics;

namespace MphRead;

public class Node
{
    public Node(RawNode raw)
    {
        Name = raw.Name ?? "";
        ParentIndex = raw.ParentIndex;
        ChildIndex = raw.ChildIndex;
        NextIndex = raw.NextIndex;
        Enabled = raw.Enabled != 0;
        MeshCount = raw.MeshCount;
        MeshId = raw.MeshId;
        MinBounds = raw.MinBounds.ToFloatVector();
        MaxBounds = raw.MaxBounds.ToFloatVector();
        // Scale, then the X, Y and Z turns, then the position (row vectors).
        Local = Matrix4.CreateScale(raw.Scale.ToFloatVector())
            * Matrix4.CreateRotationX(Angle(raw.AngleX)) * Matrix4.CreateRotationY(Angle(raw.AngleY))
            * Matrix4.CreateRotationZ(Angle(raw.AngleZ)) * Matrix4.CreateTranslation(raw.Position.ToFloatVector());
        Transform = Local;
        Animation = Local;
    }

    private static float Angle(ushort value) => value / 65536f * MathF.Tau;

    public string Name { get; }
    public int ParentIndex { get; }
    public int ChildIndex { get; }
    public int NextIndex { get; }
    public bool Enabled { get; set; }
    public int MeshCount { get; }
    public int MeshId { get; }
    public Vector3 MinBounds { get; }
    public Vector3 MaxBounds { get; }
    /// <summary>The room part a room model's node belongs to; -1 outside room parts.</summary>
    public int RoomPartId { get; } = -1;
    public bool AnimIgnoreParent { get; }

    /// <summary>The node's own transform, before its parents'.</summary>
    internal Matrix4 Local { get; }
    /// <summary>The bind transform with its parents', once the model has computed its node matrices.</summary>
    public Matrix4 Transform { get; set; }
    /// <summary>The animated transform with its parents'.</summary>
    public Matrix4 Animation { get; set; }

    public IReadOnlyList<int> GetMeshIds() => Enumerable.Range(MeshId / 2, MeshCount).ToList();
}

public class Mesh
{
    public Mesh(RawMesh raw) => (MaterialId, DlistId) = (raw.MaterialId, raw.DlistId);

    public int MaterialId { get; }
    public int DlistId { get; }
    public bool Visible { get; } = true;
}

public class Material
{
    public Material(RawMaterial raw)
    {
        Name = raw.Name ?? "";
        InitLighting = raw.Lighting;
        Lighting = (MatLightMode)raw.Lighting;
        Culling = raw.Culling;
        Alpha = raw.Alpha;
        Wireframe = raw.Wireframe != 0;
        PaletteId = raw.PaletteId;
        TextureId = raw.TextureId;
        XRepeat = raw.XRepeat;
        YRepeat = raw.YRepeat;
        Diffuse = raw.Diffuse;
        Ambient = raw.Ambient;
        Specular = raw.Specular;
        PolygonMode = raw.PolygonMode;
        RenderMode = raw.RenderMode;
        AnimationFlags = raw.AnimationFlags;
        TexgenMode = raw.TexgenMode;
        MatrixId = raw.MatrixId;
        ScaleS = Fixed.ToFloat(raw.ScaleS);
        ScaleT = Fixed.ToFloat(raw.ScaleT);
        RotateZ = raw.RotateZ / 65536f * MathF.Tau;
        TranslateS = Fixed.ToFloat(raw.TranslateS);
        TranslateT = Fixed.ToFloat(raw.TranslateT);
        CurrentDiffuse = Diffuse / 31f;
        CurrentAmbient = Ambient / 31f;
        CurrentSpecular = Specular / 31f;
        CurrentAlpha = Alpha / 31f;
        CurrentTextureId = TextureId;
        CurrentPaletteId = PaletteId;
    }

    public string Name { get; }
    public byte InitLighting { get; }
    public MatLightMode Lighting { get; }
    public CullingMode Culling { get; }
    /// <summary>0 to 31.</summary>
    public byte Alpha { get; }
    public bool Wireframe { get; }
    public int PaletteId { get; }
    public int TextureId { get; }
    public RepeatMode XRepeat { get; }
    public RepeatMode YRepeat { get; }
    public ColorRgb Diffuse { get; }
    public ColorRgb Ambient { get; }
    public ColorRgb Specular { get; }
    public PolygonMode PolygonMode { get; }
    public RenderMode RenderMode { get; }
    public MatAnimFlags AnimationFlags { get; }
    public TexgenMode TexgenMode { get; }
    public uint MatrixId { get; }
    public float ScaleS { get; }
    public float ScaleT { get; }
    /// <summary>Radians.</summary>
    public float RotateZ { get; }
    public float TranslateS { get; }
    public float TranslateT { get; }

    /// <summary>The values as animated for the frame drawn; colours and alpha 0 to 1.</summary>
    public Vector3 CurrentDiffuse { get; set; }
    public Vector3 CurrentAmbient { get; set; }
    public Vector3 CurrentSpecular { get; set; }
    public float CurrentAlpha { get; set; }
    public int CurrentTextureId { get; set; }
    public int CurrentPaletteId { get; set; }
}

/// <summary>A colour of three 0-31 channels.</summary>
public struct ColorRgb
{
    public byte Red;
    public byte Green;
    public byte Blue;

    public static Vector3 operator /(ColorRgb color, float divisor) => new Vector3(color.Red, color.Green, color.Blue) / divisor;
}

/// <summary>A colour of four 0-255 channels.</summary>
public struct ColorRgba
{
    public byte Red;
    public byte Green;
    public byte Blue;
    public byte Alpha;

    public ColorRgba(byte red, byte green, byte blue, byte alpha) => (Red, Green, Blue, Alpha) = (red, green, blue, alpha);
}

/// <summary>A display list's record in the model; its commands are the model's RenderInstructionLists.</summary>
public class DisplayList
{
}

/// <summary>One DS geometry command and its argument words.</summary>
public class RenderInstruction
{
    public RenderInstruction(InstructionCode code, params uint[] arguments) => (Code, Arguments) = (code, arguments);

    public InstructionCode Code;
    public IReadOnlyList<uint> Arguments;

    /// <summary>A command built from words the caller has already checked.</summary>
    public static RenderInstruction HostUnchecked(InstructionCode code, uint[] arguments) => new(code, arguments);
}
