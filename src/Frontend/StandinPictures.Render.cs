/*
 * Draws portraits in software, one body picture and one head picture per call, each 256 by 384
 * RGBA. Render runs Pose, which must come first because Vertices reads the node matrices and the
 * matrix stack that Pose leaves behind. Vertices flattens the posed model into a list of
 * world-space vertices, three to a triangle, and Head finds the head in that list. Draw then sends
 * each triangle, with its cached texture from Texture, to Triangle. Triangle projects it with
 * Screen, lights its corners with Lit and Share, samples with Wrap, and writes one shared
 * supersampled colour and depth buffer in two passes, which Draw then averages down.
 */
using System.Runtime.CompilerServices;
using MphRead;
using MphRead.Entities;
using MphRecomp.Multiplayer;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

// The portraits' software renderer: posing, the triangle soup, and the lit, z-buffered rasteriser.
public static partial class StandinPictures
{
    /// <summary>
    /// A decoded texture: W*H texels, row-major, four bytes each, with the material's wrap modes
    /// for U and V.
    /// </summary>
    private sealed class Tex
    {
        public int W;
        public int H;
        public byte[] Rgba = Array.Empty<byte>();
        public RepeatMode WrapS;
        public RepeatMode WrapT;
    }

    // One triangle: positions, normals, uvs, vertex colours, whether the colours are the diffuse and ambient, and the material.
    private struct Tri
    {
        public Vector3 P0, P1, P2;
        public Vector3 N0, N1, N2;
        public Vector2 T0, T1, T2;
        public Vector3 C0, C1, C2;
        public bool DifAmb;
        public int Material;
    }

    /// <summary>
    /// Returns (body, head), both 256x384 straight-alpha RGBA, drawn from the same posed vertex
    /// list with two cameras.
    /// </summary>
    public static ValueTuple<byte[], byte[]> Render(MphRead.Model model, MphRead.Hunter rig, Multiplayer.LookAlikes.Look look, bool floatPose, int clip, int frame, int recolor = 0)
    {
        Pose(model, rig, clip, frame, floatPose);
        // Each vertex tuple is (world position, world normal, uv, colour, colour-is-diffuse flag,
        // material id, owning node index).
        List<ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int>> verts = Vertices(model);
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var v in verts)
        {
            min = Vector3.ComponentMin(min, v.Item1);
            max = Vector3.ComponentMax(max, v.Item1);
        }

        Vector3 center = (min + max) / 2;
        // With width over height at 0.667, the horizontal extent is divided by it below, so a wide
        // model is fitted by its width and a tall one by its height.
        var aspect = 256.0f / 384;
        // Far enough to fit the whole model in the view, seen from a little to one side.
        var fitDist = MathF.Max(max.Y - min.Y, MathF.Max(max.X - min.X, max.Z - min.Z) / aspect) / 2 * 1.08f;
        // The direction is mostly along -Z with a small X offset. It is normalized so that take is
        // the true distance from the centre.
        Vector3 dir = new Vector3(-1.6f, 0.02f, -5.4f).Normalized();
        // FovY*PI/360 is half the vertical field of view in radians. For a model 2 tall and 1
        // wide, fitDist = max(2, 1/0.667)/2*1.08 = 1.08, and tan(15°) ≈ 0.268 gives a distance of
        // about 4.03.
        var take = fitDist / MathF.Tan(FovY * MathF.PI / 360);
        var body = Draw(model, look, recolor, verts, center + dir * take, center, 256, 384);
        (Vector3 head, float span) = Head(model, verts, min, max);
        // Records this call's head centre, head size and body bounds in LastHead.
        LastHead = (head, span, min, max);
        (Vector3 camPos, Vector3 camTarget) = CharacterPictures.HeadCamera(head - Vector3.UnitY * span * 0.2f, -Vector3.UnitZ, span, FovY);
        var pixels = Draw(model, look, recolor, verts, camPos, camTarget, 256, 384);
        return (body, pixels);
    }

    // Poses the model at one frame of one clip, optionally in the host float pose, then scales every node by the hunter's scale.
    private static void Pose(MphRead.Model model, MphRead.Hunter rig, int clip, int frame, bool floatPose)
    {
        // A fresh AnimationInfo is used, so each call starts from its own animation state.
        var info = new AnimationInfo();
        model.AnimateMaterials(info);
        model.AnimateTextures(info);
        AnimationGroups group = model.AnimationGroups;
        // A clip index outside the node groups leaves the group null, and the frame count then
        // falls back to 1.
        info.Node.Group = clip >= 0 && clip < group.Node.Count ? group.Node[clip] : null;
        info.Index[0] = clip;
        info.FrameCount[0] = info.Node.Group?.FrameCount ?? 1;
        // Keeps the frame inside the clip: in a 10-frame clip, frame 15 becomes 9 and -3 becomes
        // 0. An empty clip still gives frame 0.
        info.Frame[0] = Math.Clamp(frame, 0, Math.Max(0, info.FrameCount[0] - 1));
        model.AnimateNodes(0, false, Matrix4.Identity, Vector3.One, info);
        if (floatPose)
        {
            PlayerEntity.ApplyHostFloatPose(model, 1.0f, 0, Vector4.Zero, 0);
        }
        var s = MphRead.Metadata.HunterScales[rig];
        Matrix4 scale = Matrix4.Identity;
        // A uniform scale by the hunter's factor on the three axes, with no translation.
        scale.Row0.Xyz = new Vector3(1.0f, 0, 0) * s;
        scale.Row1.Xyz = new Vector3(0, 1.0f, 0) * s;
        scale.Row2.Xyz = new Vector3(0, 0, 1.0f) * s;
        foreach (Node node in model.Nodes)
        {
            // Row vectors multiply on the left, so the scale applies after each node's own
            // transform and scales translations about the origin as well.
            node.Animation *= scale;
        }

        // Vertices reads the matrix stack, so this call comes after the scaling.
        model.UpdateMatrixStack();
    }

    // The posed model as a triangle soup: the visible, not fully transparent meshes of every enabled node, each vertex taken to world space by the matrix stack or its node, then the whole shifted so its lowest point is at Y 0.
    private static List<ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int>> Vertices(MphRead.Model model)
    {
        var output = new List<ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int>>();
        // Decoded mesh data, filled lazily on first use so that a mesh emitted by several nodes is
        // decoded once.
        var meshes = new float[model.Meshes.Count][];

        // Follows a sibling chain through NextIndex and recurses into children. A disabled node
        // skips its own meshes and its whole subtree, but its siblings are still visited.
        void Walk(int index)
        {
            var current = index;
            while (current != -1)
            {
                Node node = model.Nodes[current];
                if (node.Enabled)
                {
                    // The first mesh is MeshId halved, followed by MeshCount consecutive meshes:
                    // MeshId 6 with MeshCount 2 gives meshes 3 and 4.
                    var first = node.MeshId / 2;
                    for (var m = 0; m < node.MeshCount; m++)
                    {
                        Emit(first + m, node, current);
                    }
                    if (node.ChildIndex != -1)
                    {
                        Walk(node.ChildIndex);
                    }
                }
                current = node.NextIndex;
            }
        }

        void Emit(int meshId, Node node, int nodeIndex)
        {
            Mesh mesh = model.Meshes[meshId];
            if (!mesh.Visible)
            {
                return;
            }
            Material material = model.Materials[mesh.MaterialId];
            if (material.CurrentAlpha <= 0)
            {
                return;
            }

            // 13 floats a vertex: position, normal, colour, colour mode, uv and matrix id.
            float[] data = meshes[meshId] ??= MphRecomp.Render.DsDisplayList.Decode(model, mesh, false, false);
            Vector3 diffuse = material.CurrentDiffuse;
            // Only whole 13-float records are read; any trailing partial record is ignored.
            for (var v = 0; v + 13 <= data.Length; v += 13)
            {
                var matrixId = (int)data[v + 12];
                // A model with node matrix ids takes each vertex's matrix from the stack by its
                // matrix id. Otherwise every vertex uses its node's animation matrix.
                var stacked = model.NodeMatrixIds.Count > 0;
                Matrix4 transform = stacked ? StackMatrix(model, matrixId) : node.Animation;
                // The owner is the node Head matches against. A matrix id beyond the id table
                // falls back to the emitting node.
                var owner = stacked && matrixId < model.NodeMatrixIds.Count ? model.NodeMatrixIds[matrixId] : nodeIndex;
                Vector3 pos = (new Vector4(data[v], data[v + 1], data[v + 2], 1) * transform).Xyz;
                // With w at 0 the normal skips the translation. A near-zero normal is replaced by
                // +Z rather than normalized into NaN.
                Vector3 normal = (new Vector4(data[v + 3], data[v + 4], data[v + 5], 0) * transform).Xyz;
                normal = normal.LengthSquared > 1e-12f ? normal.Normalized() : Vector3.UnitZ;
                var colourMode = data[v + 9];
                // Colour mode 2 takes the material's diffuse, and mode 0 marks the colour as the
                // diffuse for Lit, which then uses no ambient.
                Vector3 colour = colourMode == 2 ? diffuse : new Vector3(data[v + 6], data[v + 7], data[v + 8]);
                output.Add((pos, normal, new Vector2(data[v + 10], data[v + 11]), colour, colourMode == 0, mesh.MaterialId, owner));
            }
        }

        // A model with no nodes yields an empty list, and the shift below then does nothing.
        if (model.Nodes.Count > 0)
        {
            Walk(0);
        }

        var low = float.MaxValue;
        foreach (var v in output)
        {
            low = MathF.Min(low, v.Item1.Y);
        }
        // The list indexer returns a copy of each tuple, so each one is changed and written back.
        for (var i = 0; i < output.Count; i++)
        {
            var v = output[i];
            v.Item1.Y -= low;
            output[i] = v;
        }
        return output;
    }

    /// <summary>
    /// Reads the 16 floats of stack matrix index, row by row: index 2 uses values 32 to 47.
    /// </summary>
    private static Matrix4 StackMatrix(MphRead.Model model, int index)
    {
        IReadOnlyList<float> values = model.MatrixStackValues;
        var at = index * 16;
        return new Matrix4(values[at], values[at + 1], values[at + 2], values[at + 3],
                           values[at + 4], values[at + 5], values[at + 6], values[at + 7],
                           values[at + 8], values[at + 9], values[at + 10], values[at + 11],
                           values[at + 12], values[at + 13], values[at + 14], values[at + 15]);
    }

    // The head's centre and size: the box around the vertices of Head_1, or else of the first node with "head" in its name; with fewer than eight of those, a guess near the top of the body.
    private static ValueTuple<Vector3, float> Head(MphRead.Model model, List<ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int>> verts, Vector3 min, Vector3 max)
    {
        var headNode = -1;
        // An exact "Head_1" wins. Only if none exists does the second loop take the first name
        // containing "head" in any case.
        for (var i = 0; i < model.Nodes.Count && headNode < 0; i++)
        {
            if (model.Nodes[i].Name == "Head_1")
            {
                headNode = i;
            }
        }
        for (var i = 0; i < model.Nodes.Count && headNode < 0; i++)
        {
            if (model.Nodes[i].Name.Contains("head", StringComparison.OrdinalIgnoreCase))
            {
                headNode = i;
            }
        }

        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        var count = 0;
        // Gathers the box of the vertices whose owning node is the head node found above.
        foreach (var v in verts)
        {
            if (v.Item7 == headNode)
            {
                low = Vector3.ComponentMin(low, v.Item1);
                high = Vector3.ComponentMax(high, v.Item1);
                count++;
            }
        }

        // The fallback for a model 2 tall puts the head 0.16 below the top, centred in X and Z,
        // with a size of 0.18.
        if (count < 8)
        {
            var height = max.Y - min.Y;
            return (new Vector3((min.X + max.X) / 2, max.Y - height * 0.08f, (min.Z + max.Z) / 2), height * 0.09f);
        }

        Vector3 size = high - low;
        // The size is half the box's largest side times HeadScale: a 0.3×0.4×0.35 box gives
        // 0.2*1.6 = 0.32.
        return ((low + high) / 2, MathF.Max(size.X, MathF.Max(size.Y, size.Z)) / 2 * HeadScale);
    }

    // Rasterises the soup from one camera into a supersampled buffer, opaque texels first and translucent ones over them, then box-filters it down to straight-alpha RGBA.
    private static byte[] Draw(MphRead.Model model, Multiplayer.LookAlikes.Look look, int recolor, List<ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int>> verts, Vector3 eye, Vector3 target, int outW, int outH, int super = Super)
    {
        // The buffers are supersampled: with Super at 3, a 256x384 picture is drawn at 768x1152.
        var w = outW * super;
        var h = outH * super;
        Matrix4 view = Matrix4.LookAt(eye, target, Vector3.UnitY);
        // The field of view is 30 degrees, the same as FovY, so the distances worked out from FovY
        // frame as intended. The aspect comes from the output size.
        Matrix4 persp = Matrix4.CreatePerspectiveFieldOfView(MathF.PI / 180 * 30.0f, (float)outW / outH, 0.05f, 100.0f);
        Matrix4 viewProj = view * persp;
        float[] color = new float[w * h * 4];
        float[] depth = new float[w * h];
        Array.Fill(depth, float.MaxValue);
        // Textures are cached per texture and palette id for this call. A null result from Texture
        // is cached too, so a failing texture is not retried.
        Dictionary<ValueTuple<int, int>, Tex?> textures = new();
        foreach (var pass in new[] { 0, 1 })
        {
            // Vertices are taken in threes; any leftover one or two at the end are ignored.
            for (var i = 0; i + 2 < verts.Count; i += 3)
            {
                ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int> a = verts[i];
                ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int> b = verts[i + 1];
                ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int> c = verts[i + 2];
                // The whole triangle uses the material of its first vertex.
                Material mat = model.Materials[a.Item6];
                Tex? tex = null;
                if (mat.CurrentTextureId >= 0)
                {
                    ValueTuple<int, int> key = new(mat.CurrentTextureId, mat.CurrentPaletteId);
                    if (!textures.TryGetValue(key, out tex))
                    {
                        textures[key] = tex = Texture(model, mat, look, recolor);
                    }
                }

                Triangle(mat, tex, a, b, c, view, viewProj, w, h, color, depth, pass);
            }
        }

        // The output starts zeroed, so a pixel that no sample covers stays transparent black.
        var output = new byte[outW * outH * 4];
        for (var y = 0; y < outH; y++)
        {
            for (var x = 0; x < outW; x++)
            {
                var r = 0.0f;
                var g = 0.0f;
                var b = 0.0f;
                var a = 0.0f;
                for (var dy = 0; dy < super; dy++)
                {
                    for (var dx = 0; dx < super; dx++)
                    {
                        var i = ((y * super + dy) * w + x * super + dx) * 4;
                        var alpha = color[i + 3];
                        // Colours are weighted by alpha and later divided by the total alpha, so
                        // empty samples do not darken the edges.
                        r += color[i] * alpha;
                        g += color[i + 1] * alpha;
                        b += color[i + 2] * alpha;
                        a += alpha;
                    }
                }

                var op = (y * outW + x) * 4;
                if (a <= 0)
                {
                    continue;
                }

                output[op] = (byte)Math.Clamp(r / a * 255.0f + 0.5f, 0, 255);
                output[op + 1] = (byte)Math.Clamp(g / a * 255.0f + 0.5f, 0, 255);
                output[op + 2] = (byte)Math.Clamp(b / a * 255.0f + 0.5f, 0, 255);
                // The alpha is the covered share of the samples. With 9 samples and 3 of them
                // opaque, a is 3 and alpha is 3/9*255+0.5, which rounds down to 85, while the
                // colour is the average of those 3 samples.
                output[op + 3] = (byte)Math.Clamp(a / (super * super) * 255.0f + 0.5f, 0, 255);
            }
        }

        return output;
    }

    private static Tex? Texture(MphRead.Model model, Material material, Multiplayer.LookAlikes.Look look, int recolor)
    {
        // Any out-of-range index inside the lookup yields null, and the triangle is then drawn
        // untextured.
        try
        {
            // An out-of-range recolor falls back to palette 0.
            if (recolor < 0 || recolor >= model.Recolors.Count)
            {
                recolor = 0;
            }
            // A recolor other than 0 shows its own colours, not the look's.
            if (recolor != 0)
            {
                look = Multiplayer.LookAlikes.Look.None;
            }

            Texture texture = model.Recolors[recolor].Textures[material.CurrentTextureId];
            IReadOnlyList<ColorRgba> pixels = model.GetPixels(material.CurrentTextureId, material.CurrentPaletteId, recolor);
            var tex = new Tex { W = texture.Width, H = texture.Height, WrapS = material.XRepeat, WrapT = material.YRepeat };
            tex.Rgba = new byte[tex.W * tex.H * 4];
            // Bounded both by the pixel count and by the buffer size from the texture's
            // dimensions.
            for (var i = 0; i < pixels.Count && i * 4 + 3 < tex.Rgba.Length; i++)
            {
                ColorRgba p = pixels[i];
                var r = p.Red;
                var g = p.Green;
                var b = p.Blue;
                if (look != Multiplayer.LookAlikes.Look.None) // the look's colour mapping, applied to the texel in 15-bit colour
                {
                    // Rounds 8 bits to 5: 255 gives (7905+127)/255 = 31, and 128 gives 16.
                    var r5 = (r * 31 + 127) / 255;
                    var g5 = (g * 31 + 127) / 255;
                    var b5 = (b * 31 + 127) / 255;
                    // Packs red in bits 0–4, green in 5–9 and blue in 10–14. The mapped value is
                    // widened back, so 16 becomes 16*255/31 = 131. Alpha is never remapped.
                    var mapped = Multiplayer.LookAlikes.MapColor((ushort)(r5 | g5 << 5 | b5 << 10), look);
                    r = (byte)((mapped & 0x1F) * 255 / 31);
                    g = (byte)(((mapped >> 5) & 0x1F) * 255 / 31);
                    b = (byte)(((mapped >> 10) & 0x1F) * 255 / 31);
                }

                tex.Rgba[i * 4] = r;
                tex.Rgba[i * 4 + 1] = g;
                tex.Rgba[i * 4 + 2] = b;
                tex.Rgba[i * 4 + 3] = p.Alpha;
            }
            return tex;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // Two fixed lights over the material's diffuse, ambient and specular; a vertex that carries its own colour uses it as the diffuse with no ambient, and with lighting off the vertex colour is used as it is.
    private static Vector3 Lit(Material material, Vector3 n, Vector3 vertex, bool difAmb)
    {
        if (material.Lighting == 0)
        {
            return vertex;
        }

        Vector3 diffuse = difAmb ? vertex : material.CurrentDiffuse;
        Vector3 ambient = difAmb ? Vector3.Zero : material.CurrentAmbient;
        // The two lights' shares are added and then clamped to 1 per channel.
        return Vector3.ComponentMin(Share(Light0Dir, Light0Color, n, diffuse, ambient, material.CurrentSpecular)
                                  + Share(Light1Dir, Light1Color, n, diffuse, ambient, material.CurrentSpecular), Vector3.One);
    }

    private static Vector3 Share(Vector3 dir, Vector3 light, Vector3 n, Vector3 diffuse, Vector3 ambient, Vector3 specular)
    {
        // The light direction points from the light into the scene, so a normal facing the light
        // gives a positive diffuse term. The normals arrive in view space, so the lights stay
        // fixed relative to the camera.
        var diff = MathF.Max(0, -Vector3.Dot(dir, n));
        // A half vector between the light and the -Z view axis. The specular term is its dot
        // product with the normal, squared.
        Vector3 hvec = (dir + new Vector3(0, 0, -1)) / 2;
        var spec = MathF.Max(0, Vector3.Dot(-hvec, n));
        spec *= spec;
        return specular * light * spec + diffuse * light * diff + ambient * light;
    }

    private static void Triangle(Material material, Tex? tex, ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int> a,
                                 ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int> b, ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int> c,
                                 Matrix4 view, Matrix4 viewProj, int w, int h, float[] color, float[] depth, int pass)
    {
        // Moves a normal into view space, without translation, for lighting and normal texgen.
        Vector3 Nv(Vector3 df)
        {
            return (new Vector4(df, 0) * view).Xyz.Normalized();
        }

        Vector4 p0 = new Vector4(a.Item1, 1) * viewProj;
        Vector4 p1 = new Vector4(b.Item1, 1) * viewProj;
        Vector4 p2 = new Vector4(c.Item1, 1) * viewProj;
        // A triangle with any corner at or behind w = 0.01 is dropped whole; it is never clipped.
        if (p0.W <= 0.01f || p1.W <= 0.01f || p2.W <= 0.01f)
        {
            return;
        }

        Vector3 a0 = Screen(p0, w, h);
        Vector3 a1 = Screen(p1, w, h);
        Vector3 a2 = Screen(p2, w, h);
        // Twice the signed screen area. It sets the winding and is the divisor for the barycentric
        // weights.
        var area = ((a1.X - a0.X) * (a2.Y - a0.Y)) - ((a1.Y - a0.Y) * (a2.X - a0.X));
        if (MathF.Abs(area) < 1e-6f)
        {
            return;
        }

        var backFacing = area < 0; // flip Y from NDC makes winding CCW on screen mean camera-facing
        if (material.Culling == CullingMode.Front && !backFacing || material.Culling == CullingMode.Back && backFacing)
        {
            return;
        }

        Vector3 n0 = Nv(a.Item2);
        Vector3 n1 = Nv(b.Item2);
        Vector3 n2 = Nv(c.Item2);
        Vector3 lit0 = Lit(material, n0, a.Item4, a.Item5);
        Vector3 lit1 = Lit(material, n1, b.Item4, b.Item5);
        Vector3 lit2 = Lit(material, n2, c.Item4, c.Item5);

        Vector2 t0 = a.Item3;
        Vector2 t1 = b.Item3;
        Vector2 t2 = c.Item3;
        // Normal texgen maps the view-space normal's X and Y from [-1,1] to [0,1], with V flipped.
        // A normal facing the camera, (0,0,1), samples at (0.5,0.5).
        if (material.TexgenMode == TexgenMode.Normal)
        {
            t0 = new Vector2(n0.X * 0.5f + 0.5f, -n0.Y * 0.5f + 0.5f);
            t1 = new Vector2(n1.X * 0.5f + 0.5f, -n1.Y * 0.5f + 0.5f);
            t2 = new Vector2(n2.X * 0.5f + 0.5f, -n2.Y * 0.5f + 0.5f);
        }

        var alpha = material.CurrentAlpha;
        // The reciprocal w values are used for the perspective-correct interpolation below.
        var iw0 = 1.0f / p0.W;
        var iw1 = 1.0f / p1.W;
        var iw2 = 1.0f / p2.W;
        // The triangle's screen box, clamped to the buffer, limits which samples are tested.
        var xMin = Math.Max(0, (int)MathF.Floor(MathF.Min(a0.X, MathF.Min(a1.X, a2.X))));
        var xMax = Math.Min(w - 1, (int)MathF.Ceiling(MathF.Max(a0.X, MathF.Max(a1.X, a2.X))));
        var yMin = Math.Max(0, (int)MathF.Floor(MathF.Min(a0.Y, MathF.Min(a1.Y, a2.Y))));
        var yMax = Math.Min(h - 1, (int)MathF.Ceiling(MathF.Max(a0.Y, MathF.Max(a1.Y, a2.Y))));
        for (var py = yMin; py <= yMax; py++)
        {
            var cy = py + 0.5f;
            for (var px = xMin; px <= xMax; px++)
            {
                var cx = px + 0.5f;
                // Each weight is an edge function divided by the signed area, so it is positive
                // inside whichever way the triangle winds.
                var w0 = (((a1.X - cx) * (a2.Y - cy)) - ((a1.Y - cy) * (a2.X - cx))) / area;
                var w1 = (((a2.X - cx) * (a0.Y - cy)) - ((a2.Y - cy) * (a0.X - cx))) / area;
                var w2 = 1.0f - w0 - w1;
                // Samples exactly on an edge have a weight of 0 and are kept.
                if (w0 < 0 || w1 < 0 || w2 < 0)
                {
                    continue;
                }

                // NDC depth is affine in screen space and so is interpolated linearly. Equal depth
                // fails the test, so the first fragment drawn at a given depth stays.
                var zs = w0 * a0.Z + w1 * a1.Z + w2 * a2.Z;
                var i = py * w + px;
                if (zs >= depth[i])
                {
                    continue;
                }

                // Perspective correction: each weight is divided by its corner's w and the three
                // are renormalized to sum to 1.
                var f0 = w0 * iw0;
                var f1 = w1 * iw1;
                var f2 = w2 * iw2;
                var fs = f0 + f1 + f2;
                f0 /= fs;
                f1 /= fs;
                f2 /= fs;
                Vector3 litC = lit0 * f0 + lit1 * f1 + lit2 * f2;
                var r = litC.X;
                var g = litC.Y;
                var bl = litC.Z;
                var ta = alpha;
                if (tex != null)
                {
                    Vector2 uv = t0 * f0 + t1 * f1 + t2 * f2;
                    // Floors uv times the texture size, then applies the material's wrap mode on
                    // each axis.
                    var tx = Wrap((int)MathF.Floor(uv.X * tex.W), tex.W, tex.WrapS);
                    var ty = Wrap((int)MathF.Floor(uv.Y * tex.H), tex.H, tex.WrapT);
                    var ti = (ty * tex.W + tx) * 4;
                    var tr = tex.Rgba[ti] / 255.0f;
                    var tg = tex.Rgba[ti + 1] / 255.0f;
                    var tb = tex.Rgba[ti + 2] / 255.0f;
                    var ya = tex.Rgba[ti + 3] / 255.0f;
                    // Decal blends the texel over the lit colour by the texel's alpha and keeps
                    // the material alpha. Other modes multiply the colour and alpha by the texel.
                    if (material.PolygonMode == PolygonMode.Decal)
                    {
                        r = tr * ya + r * (1 - ya);
                        g = tg * ya + g * (1 - ya);
                        bl = tb * ya + bl * (1 - ya);
                    }
                    else
                    {
                        r *= tr;
                        g *= tg;
                        bl *= tb;
                        ta *= ya;
                    }
                }

                // The first pass writes opaque fragments with their depth; the second blends translucent ones over what is already there, in front of the stored depth, writing no depth of its own.
                var opaque = ta >= 0.99f;
                if (pass == 0)
                {
                    if (!opaque)
                    {
                        continue;
                    }
                    depth[i] = zs;
                    color[i * 4] = r;
                    color[i * 4 + 1] = g;
                    color[i * 4 + 2] = bl;
                    color[i * 4 + 3] = 1.0f;
                }
                else
                {
                    // Translucent fragments are composited with the over operator in list order.
                    // Source 0.5 over opaque destination gives alpha 1 and an even mix; over an
                    // empty sample it gives alpha 0.5 with the source colour.
                    if (opaque || ta <= 0)
                    {
                        continue;
                    }
                    var da = color[i * 4 + 3];
                    var oa = ta + da * (1 - ta);
                    if (oa <= 0)
                    {
                        continue;
                    }
                    color[i * 4] = (r * ta + color[i * 4] * da * (1 - ta)) / oa;
                    color[i * 4 + 1] = (g * ta + color[i * 4 + 1] * da * (1 - ta)) / oa;
                    color[i * 4 + 2] = (bl * ta + color[i * 4 + 2] * da * (1 - ta)) / oa;
                    color[i * 4 + 3] = oa;
                }
            }
        }
    }

    private static Vector3 Screen(Vector4 clip, int w, int h)
    {
        // NDC X maps to [0,w]. Y is flipped so +Y is row 0. NDC Z is kept for the depth test.
        return new Vector3((clip.X / clip.W * 0.5f + 0.5f) * w, (0.5f - clip.Y / clip.W * 0.5f) * h, clip.Z / clip.W);
    }

    // Clamp, and the two repeat modes GL exposes.
    private static int Wrap(int i, int size, RepeatMode mode)
    {
        if (mode == RepeatMode.Repeat)
        {
            // A positive modulo: -1 with size 8 gives 7.
            return ((i % size) + size) % size;
        }
        else if (mode == RepeatMode.Mirror)
        {
            // Mirroring repeats every 2*size: with size 8, 9 gives 6 and -1 gives 0.
            var c = ((i % (2 * size)) + 2 * size) % (2 * size);
            return c < size ? c : 2 * size - 1 - c;
        }
        // Any other mode clamps to the edge texel.
        return Math.Clamp(i, 0, size - 1);
    }
}
