// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. A model built from its raw records (Read builds the ones the stand-in can, and the program builds its
// own), with the node, material and texture work its callers ask of it. It draws nothing.
using OpenTK.Mathematics;

namespace MphRead;

public class Model
{
    public Model(string name, bool firstHunt, Header header, IReadOnlyList<RawNode> nodes, IReadOnlyList<RawMesh> meshes,
        IReadOnlyList<RawMaterial> materials, IReadOnlyList<DisplayList> dlists,
        IReadOnlyList<IReadOnlyList<RenderInstruction>> renderInstructions, AnimationResults animationGroups,
        IReadOnlyList<Matrix4> textureMatrices, IReadOnlyList<Recolor> recolors, IReadOnlyList<int> nodeMatrixIds,
        IReadOnlyList<Vector3Fx> nodePos, IReadOnlyList<Vector3Fx> nodeInitPos, IReadOnlyList<int> nodePosCounts,
        IReadOnlyList<Fixed> nodePosScales)
    {
        Name = name;
        FirstHunt = firstHunt;
        Header = header;
        Scale = new Vector3(Fixed.ToFloat(header.Scale));
        RawNodes = nodes;
        Nodes = nodes.Select(n => new Node(n)).ToList();
        Meshes = meshes.Select(m => new Mesh(m)).ToList();
        Materials = materials.Select(m => new Material(m)).ToList();
        DisplayLists = dlists;
        RenderInstructionLists = renderInstructions.ToList();
        AnimationGroups = new AnimationGroups(animationGroups);
        TextureMatrices = textureMatrices.ToList();
        Recolors = recolors;
        NodeMatrixIds = nodeMatrixIds.ToList();
        NodePos = nodePos;
        NodeInitPos = nodeInitPos;
        NodePosCounts = nodePosCounts;
        NodePosScales = nodePosScales;
    }

    public string Name { get; }
    public bool FirstHunt { get; }
    public Header Header { get; }
    public Vector3 Scale { get; }
    public IReadOnlyList<RawNode> RawNodes { get; }
    public IReadOnlyList<Node> Nodes { get; }
    public IReadOnlyList<Mesh> Meshes { get; }
    public IReadOnlyList<Material> Materials { get; }
    public IReadOnlyList<DisplayList> DisplayLists { get; }
    /// <summary>Each display list's commands, by a mesh's DlistId; a list the program may edit.</summary>
    public IReadOnlyList<IReadOnlyList<RenderInstruction>> RenderInstructionLists { get; }
    public AnimationGroups AnimationGroups { get; }
    public List<Matrix4> TextureMatrices { get; }
    public IReadOnlyList<Recolor> Recolors { get; }
    /// <summary>The node of each matrix-stack slot a display list restores.</summary>
    public List<int> NodeMatrixIds { get; }
    public IReadOnlyList<Vector3Fx> NodePos { get; }
    public IReadOnlyList<Vector3Fx> NodeInitPos { get; }
    public IReadOnlyList<int> NodePosCounts { get; }
    public IReadOnlyList<Fixed> NodePosScales { get; }
    /// <summary>Per NodeMatrixIds slot, its node's Animation as 16 floats, row by row.</summary>
    public IReadOnlyList<float> MatrixStackValues { get; private set; } = Array.Empty<float>();

    /// <summary>Sets each node's Transform from its own and its parents', over the siblings from index and all
    /// their children.</summary>
    public void ComputeNodeMatrices(int index)
    {
        for (int i = index; i >= 0 && i < Nodes.Count; i = Nodes[i].NextIndex)
        {
            Node node = Nodes[i];
            node.Transform = node.ParentIndex >= 0 ? node.Local * Nodes[node.ParentIndex].Transform : node.Local;
            ComputeNodeMatrices(node.ChildIndex);
        }
    }

    /// <summary>Sets each node's Animation, over the siblings from index and all their children: the frame of the
    /// info's node group for the nodes it names, else the node's own transform, under parentTransform. Without
    /// includeRoot the siblings at index keep their own transform. Translations are divided by scale.</summary>
    public void AnimateNodes(int index, bool includeRoot, Matrix4 parentTransform, Vector3 scale, AnimationInfo info)
    {
        NodeAnimationGroup? group = info.Node.Group;
        for (int i = index; i >= 0 && i < Nodes.Count; i = Nodes[i].NextIndex)
        {
            Node node = Nodes[i];
            Matrix4 local = includeRoot && group != null && group.Animations.TryGetValue(node.Name, out NodeAnimation a)
                ? AnimateNode(group, a, (int)info.Frame[0], scale) : node.Local;
            node.Animation = local * parentTransform;
            AnimateNodes(node.ChildIndex, true, node.Animation, scale, info);
        }
    }

    private Matrix4 AnimateNode(NodeAnimationGroup group, NodeAnimation a, int frame, Vector3 scale)
    {
        int count = group.FrameCount;
        var s = new Vector3(InterpolateAnimation(group.Scales, a.ScaleLutIndexX, frame, a.ScaleBlendX, a.ScaleLutLengthX, count, false),
            InterpolateAnimation(group.Scales, a.ScaleLutIndexY, frame, a.ScaleBlendY, a.ScaleLutLengthY, count, false),
            InterpolateAnimation(group.Scales, a.ScaleLutIndexZ, frame, a.ScaleBlendZ, a.ScaleLutLengthZ, count, false));
        var r = new Vector3(InterpolateAnimation(group.Rotations, a.RotateLutIndexX, frame, a.RotateBlendX, a.RotateLutLengthX, count, true),
            InterpolateAnimation(group.Rotations, a.RotateLutIndexY, frame, a.RotateBlendY, a.RotateLutLengthY, count, true),
            InterpolateAnimation(group.Rotations, a.RotateLutIndexZ, frame, a.RotateBlendZ, a.RotateLutLengthZ, count, true));
        var t = new Vector3(InterpolateAnimation(group.Translations, a.TranslateLutIndexX, frame, a.TranslateBlendX, a.TranslateLutLengthX, count, false),
            InterpolateAnimation(group.Translations, a.TranslateLutIndexY, frame, a.TranslateBlendY, a.TranslateLutLengthY, count, false),
            InterpolateAnimation(group.Translations, a.TranslateLutIndexZ, frame, a.TranslateBlendZ, a.TranslateLutLengthZ, count, false));
        return Matrix4.CreateScale(s) * Matrix4.CreateRotationX(r.X) * Matrix4.CreateRotationY(r.Y)
            * Matrix4.CreateRotationZ(r.Z) * Matrix4.CreateTranslation(t / scale);
    }

    /// <summary>A value of a table: a table of one value holds it on every frame; otherwise a value stands every
    /// blend frames (at least one), frames between two are interpolated (rotations the short way round), and frames
    /// past the last value hold it.</summary>
    public float InterpolateAnimation(IReadOnlyList<float> values, ushort lutIndex, int frame, byte blend, ushort lutLength,
        int frameCount, bool isRotation)
    {
        if (lutLength <= 1)
        {
            return values[lutIndex];
        }
        int step = Math.Max(1, (int)blend);
        int key = Math.Min(frame / step, lutLength - 1);
        float a = values[lutIndex + key];
        if (key == lutLength - 1 || frame % step == 0)
        {
            return a;
        }
        float d = values[lutIndex + key + 1] - a;
        if (isRotation)
        {
            d -= MathF.Tau * MathF.Round(d / MathF.Tau);
        }
        return a + d * (frame % step) / step;
    }

    /// <summary>Materials show their own colours and alpha: the info names no material group.</summary>
    public void AnimateMaterials(AnimationInfo info)
    {
        foreach (Material material in Materials)
        {
            material.CurrentDiffuse = material.Diffuse / 31f;
            material.CurrentAmbient = material.Ambient / 31f;
            material.CurrentSpecular = material.Specular / 31f;
            material.CurrentAlpha = material.Alpha / 31f;
        }
    }

    /// <summary>Materials show their own texture and palette: the info names no texture group.</summary>
    public void AnimateTextures(AnimationInfo info)
    {
        foreach (Material material in Materials)
        {
            material.CurrentTextureId = material.TextureId;
            material.CurrentPaletteId = material.PaletteId;
        }
    }

    public void UpdateMatrixStack()
    {
        var values = new float[NodeMatrixIds.Count * 16];
        for (int i = 0; i < NodeMatrixIds.Count; i++)
        {
            Matrix4 m = Nodes[NodeMatrixIds[i]].Animation;
            for (int k = 0; k < 16; k++)
            {
                values[i * 16 + k] = m[k / 4, k % 4];
            }
        }
        MatrixStackValues = values;
    }

    /// <summary>Shows the nodes of a room's layers. The stand-in's nodes carry no layers, so all stay as they are.</summary>
    public void FilterNodes(int mask)
    {
    }

    public bool NodeParentsEnabled(Node node)
    {
        for (int p = node.ParentIndex; p >= 0; p = Nodes[p].ParentIndex)
        {
            if (!Nodes[p].Enabled)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The first node of that name, or -1.</summary>
    public int GetNodeIndexByName(string name)
    {
        for (int i = 0; i < Nodes.Count; i++)
        {
            if (Nodes[i].Name == name)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>A texture's texels as colours of a recolour: direct-colour texels hold their colour, others an index
    /// into the palette; alpha is the texel's.</summary>
    public IReadOnlyList<ColorRgba> GetPixels(int textureId, int paletteId, int recolor)
    {
        Recolor colors = Recolors[recolor];
        bool direct = colors.Textures[textureId].Format == TextureFormat.DirectRgb;
        IReadOnlyList<PaletteData>? palette = direct ? null : colors.PaletteData[paletteId];
        return colors.TextureData[textureId].Select(t => Rgba(direct ? (ushort)t.Data : palette![(int)t.Data].Data, t.Alpha)).ToList();
    }

    private static ColorRgba Rgba(ushort color, byte alpha)
        => new((byte)((color & 31) * 255 / 31), (byte)((color >> 5 & 31) * 255 / 31), (byte)((color >> 10 & 31) * 255 / 31), alpha);
}
