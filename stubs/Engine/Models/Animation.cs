// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A model's animation groups: per group a frame count, lookup tables of values and per node or material
// name where its values start (LutIndex), how many there are (LutLength) and how many frames lie between two of them
// (Blend); Model.InterpolateAnimation reads them.
using System.Runtime.InteropServices;

namespace MphRead;

/// <summary>The animation groups a model is built with, and where each group started in its file.</summary>
public class AnimationResults
{
    public List<NodeAnimationGroup> NodeAnimationGroups { get; } = new();
    public List<MaterialAnimationGroup> MaterialAnimationGroups { get; } = new();
    public List<TexcoordAnimationGroup> TexcoordAnimationGroups { get; } = new();
    public List<TextureAnimationGroup> TextureAnimationGroups { get; } = new();
    public List<int> NodeGroupOffsets { get; } = new();
    public List<int> MaterialGroupOffsets { get; } = new();
    public List<int> TexcoordGroupOffsets { get; } = new();
    public List<int> TextureGroupOffsets { get; } = new();
}

/// <summary>A model's animation groups: the lists it was built with, which stay open to additions.</summary>
public class AnimationGroups
{
    public AnimationGroups(AnimationResults results)
    {
        Node = results.NodeAnimationGroups;
        Material = results.MaterialAnimationGroups;
        Texcoord = results.TexcoordAnimationGroups;
        Texture = results.TextureAnimationGroups;
        Offsets = new AnimationOffsets(results.NodeGroupOffsets, results.MaterialGroupOffsets,
            results.TexcoordGroupOffsets, results.TextureGroupOffsets);
    }

    public IReadOnlyList<NodeAnimationGroup> Node { get; }
    public IReadOnlyList<MaterialAnimationGroup> Material { get; }
    public IReadOnlyList<TexcoordAnimationGroup> Texcoord { get; }
    public IReadOnlyList<TextureAnimationGroup> Texture { get; }
    public AnimationOffsets Offsets { get; }
}

public class AnimationOffsets
{
    public AnimationOffsets(IReadOnlyList<int> node, IReadOnlyList<int> material, IReadOnlyList<int> texcoord,
        IReadOnlyList<int> texture) => (Node, Material, Texcoord, Texture) = (node, material, texcoord, texture);

    public IReadOnlyList<int> Node { get; }
    public IReadOnlyList<int> Material { get; }
    public IReadOnlyList<int> Texcoord { get; }
    public IReadOnlyList<int> Texture { get; }
}

/// <summary>What an instance plays: the animation index, its frame count and current frame, and its node group.</summary>
public class AnimationInfo
{
    public int[] Index { get; } = new int[1];
    public int[] FrameCount { get; } = new int[1];
    public int[] Frame { get; } = new int[1];
    public NodeAnimationInfo Node { get; } = new();
}

public class NodeAnimationInfo
{
    public NodeAnimationGroup? Group { get; set; }
}

/// <summary>A frame count, read from the first word of the group's 20-byte record.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RawNodeAnimationGroup
{
    public int FrameCount;
    public uint ScaleLutOffset;
    public uint RotateLutOffset;
    public uint TranslateLutOffset;
    public uint AnimationOffset;
}

/// <summary>One node's tables, 48 bytes: per axis the blend, table length and table start of its scale, rotation
/// and translation.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct NodeAnimation
{
    public byte ScaleBlendX, ScaleBlendY, ScaleBlendZ, Padding3;
    public ushort ScaleLutLengthX, ScaleLutLengthY, ScaleLutLengthZ;
    public ushort ScaleLutIndexX, ScaleLutIndexY, ScaleLutIndexZ;
    public byte RotateBlendX, RotateBlendY, RotateBlendZ, Padding13;
    public ushort RotateLutLengthX, RotateLutLengthY, RotateLutLengthZ;
    public ushort RotateLutIndexX, RotateLutIndexY, RotateLutIndexZ;
    public byte TranslateBlendX, TranslateBlendY, TranslateBlendZ, Padding23;
    public ushort TranslateLutLengthX, TranslateLutLengthY, TranslateLutLengthZ;
    public ushort TranslateLutIndexX, TranslateLutIndexY, TranslateLutIndexZ;
}

public class NodeAnimationGroup
{
    public NodeAnimationGroup(RawNodeAnimationGroup raw, List<float> scales, List<float> rotations,
        List<float> translations, Dictionary<string, NodeAnimation> animations)
        => (FrameCount, Scales, Rotations, Translations, Animations) = (raw.FrameCount, scales, rotations, translations, animations);

    public int FrameCount { get; }
    public IReadOnlyList<float> Scales { get; }
    /// <summary>Radians.</summary>
    public IReadOnlyList<float> Rotations { get; }
    public IReadOnlyList<float> Translations { get; }
    public IReadOnlyDictionary<string, NodeAnimation> Animations { get; }
}

public class MaterialAnimation
{
    public byte DiffuseBlendR { get; init; }
    public byte DiffuseBlendG { get; init; }
    public byte DiffuseBlendB { get; init; }
    public ushort DiffuseLutLengthR { get; init; }
    public ushort DiffuseLutLengthG { get; init; }
    public ushort DiffuseLutLengthB { get; init; }
    public ushort DiffuseLutIndexR { get; init; }
    public ushort DiffuseLutIndexG { get; init; }
    public ushort DiffuseLutIndexB { get; init; }
    public byte AlphaBlend { get; init; }
    public ushort AlphaLutLength { get; init; }
    public ushort AlphaLutIndex { get; init; }
}

public class MaterialAnimationGroup
{
    public int FrameCount { get; init; }
    /// <summary>0 to 31.</summary>
    public IReadOnlyList<float> Colors { get; init; } = Array.Empty<float>();
    public IReadOnlyDictionary<string, MaterialAnimation> Animations { get; init; } = new Dictionary<string, MaterialAnimation>();

    public static MaterialAnimationGroup Empty() => new();
}

public class TexcoordAnimation
{
    public byte ScaleBlendS { get; init; }
    public byte ScaleBlendT { get; init; }
    public ushort ScaleLutLengthS { get; init; }
    public ushort ScaleLutLengthT { get; init; }
    public ushort ScaleLutIndexS { get; init; }
    public ushort ScaleLutIndexT { get; init; }
    public byte RotateBlendZ { get; init; }
    public ushort RotateLutLengthZ { get; init; }
    public ushort RotateLutIndexZ { get; init; }
    public byte TranslateBlendS { get; init; }
    public byte TranslateBlendT { get; init; }
    public ushort TranslateLutLengthS { get; init; }
    public ushort TranslateLutLengthT { get; init; }
    public ushort TranslateLutIndexS { get; init; }
    public ushort TranslateLutIndexT { get; init; }
}

public class TexcoordAnimationGroup
{
    public int FrameCount { get; init; }
    public IReadOnlyList<float> Scales { get; init; } = Array.Empty<float>();
    public IReadOnlyList<float> Rotations { get; init; } = Array.Empty<float>();
    public IReadOnlyList<float> Translations { get; init; } = Array.Empty<float>();
    public IReadOnlyDictionary<string, TexcoordAnimation> Animations { get; init; } = new Dictionary<string, TexcoordAnimation>();

    public static TexcoordAnimationGroup Empty() => new();
}

/// <summary>A material's run of keys in its group's FrameIndices, TextureIds and PaletteIds.</summary>
public class TextureAnimation
{
    public int StartIndex { get; init; }
    public int Count { get; init; }
}

public class TextureAnimationGroup
{
    public int FrameCount { get; init; }
    public IReadOnlyList<int> FrameIndices { get; init; } = Array.Empty<int>();
    public IReadOnlyList<byte> TextureIds { get; init; } = Array.Empty<byte>();
    public IReadOnlyList<byte> PaletteIds { get; init; } = Array.Empty<byte>();
    public IReadOnlyDictionary<string, TextureAnimation> Animations { get; init; } = new Dictionary<string, TextureAnimation>();

    public static TextureAnimationGroup Empty() => new();
}
