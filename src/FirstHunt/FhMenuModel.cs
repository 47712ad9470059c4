using MphRead;
using MphRecomp.Frontend;
using MphRecomp.Render;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MphRecomp.FirstHunt
{
    // A chibi-3D menu model from menusTD, decoded and animated for player-menu drawing. Transforms are the
    // same Det matrices the engine uses (DetMatrix), driven by the frame-locked clock.
    public sealed class FhMenuModel
    {
        // Per node, the playing state it is bound to and its index in that state's node list.
        private readonly (PlayingState, int)?[] _bound;
        private int _stamp;
        private readonly int _topRoot;
        private readonly int _bottomRoot;

        public string Name { get; }
        public Model Model { get; }
        public IReadOnlyDictionary<string, (int, int)> TextureAnimOffsets => _textureAnimBase;
        public int DefaultFrame { get; set; }
        // CPU_Flat_flag: the engine skips lighting when this is set — every vertex renders with the material
        // colour (v59/v61), no per-vertex normal shade. Options CAMERA and PICK set it at init 0x02059d08.
        public bool Flat { get; set; }
        private readonly List<float[]> _meshes = new List<float[]>();

        // Restricts a model's meshes to those whose texture is this id (or id+1: ImageFilter texanim groups
        // carry single-texture and image-pair materials alike), for meshes sharing one geometry.
        public int ImagePair { get; set; } = -1;

        public FhMenuModel(string name, bool animated = true)
        {
            Name = name;
            string groups = $"menusTD/{name}_Anim.bin";
            // The animation file is optional. When it is absent or animated is false, the model
            // loads without it.
            bool anim = animated && File.Exists(Paths.Combine(Paths.FhFileSystem, groups));
            Model = Read.ReadModelFile($"fhmenu:{name}", $"menusTD/{name}_Model.bin", anim ? groups : null, true);
            _bound = new (PlayingState, int)?[Model.Nodes.Count];
            foreach (Mesh mesh in Model.Meshes)
                _meshes.Add(DsDisplayList.Decode(Model, mesh, false, false));
            Model.ComputeNodeMatrices(0);
            TextureAnimBases();
            // Either root is -1 when the model has no such node. With both absent, Evaluate falls
            // back to the ancestor check.
            _topRoot = NodeIndex("topScreen");
            _bottomRoot = NodeIndex("bottomScreen");
        }

        public int FrameCount
        {
            get
            {
                AnimationGroups g = Model.AnimationGroups;
                // The first group present sets the length, checked in the order node, material,
                // texture. With none, the count is 1.
                if (g.Node.Count > 0)
                    return g.Node[0].FrameCount;
                if (g.Material.Count > 0)
                    return g.Material[0].FrameCount;
                if (g.Texture.Count > 0)
                    return g.Texture[0].FrameCount;
                return 1;
            }
        }

        public int NodeIndex(string node)
        {
            // The first node with the name wins.
            for (var i = 0; i < Model.Nodes.Count; i++)
                if (Model.Nodes[i].Name == node)
                    return i;
            return -1;
        }

        // Bind node names to a scripted timeline (engine 0x0205a0b0). Binding replaces any previous
        // binding of the same node; clear=true discards bindings the new state does not mention.
        public bool Play(FhMenuState? state, bool clear = false)
        {
            if (state == null)
                return false;
            // One PlayingState is shared by every node this state names, so those nodes always
            // advance together.
            var playing = new PlayingState { State = state, Cur = new short[state.Nodes.Count] };
            for (var i = 0; i < state.Nodes.Count; i++)
                playing.Cur[i] = state.Nodes[i].Start;
            for (var ni = 0; ni < Model.Nodes.Count; ni++)
            {
                string name = Model.Nodes[ni].Name;
                var found = -1;
                for (var i = 0; i < state.Nodes.Count; i++)
                    if (state.Nodes[i].Node == name)
                    {
                        found = i;
                        break;
                    }
                // Nodes the state does not name keep their old binding unless clear is set.
                if (found >= 0)
                    _bound[ni] = (playing, found);
                else if (clear)
                    _bound[ni] = null;
            }
            return true;
        }

        public bool Finished(FhMenuState state)
        {
            foreach ((PlayingState, int)? slot in _bound)
                if (slot is (PlayingState p, _) && ReferenceEquals(p.State, state) && !p.Finished)
                    return false;
            return true;
        }

        // Advance every bound node one engine step.
        public void Tick()
        {
            _stamp++;
            foreach ((PlayingState, int)? slot in _bound)
            {
                if (slot is not (PlayingState p, _))
                    continue;
                // A PlayingState shared by several nodes sits in several slots. The stamp makes it
                // advance once per Tick, not once per bound node.
                if (p.Stamp == _stamp)
                    continue;
                p.Stamp = _stamp;
                p.Tick++;
                // Frames move only on every second Tick, so a timeline runs at half the step rate.
                if (p.Tick % 2 != 0)
                    continue;
                for (var i = 0; i < p.State.Nodes.Count; i++)
                {
                    FhMenuStateNode node = p.State.Nodes[i];
                    // Start < End counts up, Start > End counts down, and Start == End holds the
                    // frame. Passing End jumps to Loop, so Start 0, End 5, Loop 2 plays 0..5, then
                    // 2..5 repeatedly.
                    if (node.End > node.Start)
                    {
                        if (++p.Cur[i] > node.End)
                            p.Cur[i] = node.Loop;
                    }
                    else if (node.End < node.Start)
                    {
                        if (--p.Cur[i] < node.End)
                            p.Cur[i] = node.Loop;
                    }
                }
            }
        }

        private int[] NodeFrames()
        {
            var frames = new int[Model.Nodes.Count];
            for (var i = 0; i < frames.Length; i++)
                frames[i] = _bound[i] is (PlayingState p, int ni) ? p.Cur[ni] : DefaultFrame;
            return frames;
        }

        // A node's current frame: its playing state's, or DefaultFrame if unbound (-1 if there is no such node).
        public int FrameOf(string node)
        {
            int ni = NodeIndex(node);
            return ni < 0 ? -1 : NodeFrames()[ni];
        }

        // Evaluate the hierarchy at the given step (fractional while between ticks) and emit triangles in
        // UI pixels, with depth for the 3D subscreen, centered on its pivot node, tinted and faded.
        public void Evaluate(UiTextureCache textures, List<WidgetTri> output, float alpha = 1f,
            ISet<string>? hidden = null, Vector2 offset = default,
            IReadOnlyDictionary<string, FhText>? texts = null, FhMenuFont? font = null,
            bool top = true, bool bottom = true)
        {
            int[] frames = NodeFrames();
            AnimationGroups groups = Model.AnimationGroups;
            NodeAnimationGroup? nodeGroup = groups.Node.Count > 0 ? groups.Node[0] : null;
            MaterialAnimationGroup? matGroup = groups.Material.Count > 0 ? groups.Material[0] : null;
            TextureAnimationGroup? texGroup = groups.Texture.Count > 0 ? groups.Texture[0] : null;
            TexcoordAnimationGroup? uvGroup = groups.Texcoord.Count > 0 ? groups.Texcoord[0] : null;

            // Animate every node first — parents compose into children, and hierarchy nodes don't draw.
            for (var i = 0; i < Model.Nodes.Count; i++)
            {
                Node node = Model.Nodes[i];
                Matrix4 animation = node.Transform;
                // Nodes absent from the node animation keep their static Transform and are not
                // composed with their parent.
                if (nodeGroup != null && nodeGroup.Animations.TryGetValue(node.Name, out NodeAnimation anim))
                {
                    animation = AnimateNode(nodeGroup, anim, Clamp(frames[i], nodeGroup.FrameCount));
                    // The parent's Animation comes from this same pass only when the parent
                    // precedes the child in node order. Otherwise its matrix from the previous
                    // evaluation is used.
                    if (node.ParentIndex != -1 && !node.AnimIgnoreParent)
                        animation *= Model.Nodes[node.ParentIndex].Animation;
                }
                node.Animation = animation;
            }
            Model.UpdateMatrixStack();

            // The engine draws only updown_(Dn|Up): the other screen down and its whole subtree are
            // skipped from the draw list.
            int topRoot = _topRoot, bottomRoot = _bottomRoot;
            for (var i = 0; i < Model.Nodes.Count; i++)
            {
                Node node = Model.Nodes[i];
                if (!node.Enabled)
                    continue;
                if (hidden != null && hidden.Contains(node.Name))
                    continue;
                // When either screen root exists, only direct children of a requested root are
                // drawn. The roots themselves and deeper descendants are skipped, and
                // AncestorsEnabled is not consulted.
                if (topRoot >= 0 || bottomRoot >= 0)
                {
                    bool drawn = (top && topRoot >= 0 && node.ParentIndex == topRoot)
                        || (bottom && bottomRoot >= 0 && node.ParentIndex == bottomRoot);
                    if (!drawn)
                        continue;
                }
                else if (!AncestorsEnabled(i, hidden))
                    continue;
                // Materials are animated before emitting because EmitMesh and the font tint read
                // the Current fields. A material shared by nodes on different frames takes each
                // node's frame at that node's emit.
                for (var j = 0; j < node.MeshCount; j++)
                    AnimateMaterial(Model.Materials[Model.Meshes[node.MeshId / 2 + j].MaterialId], matGroup, texGroup, frames[i]);

                int start = output.Count;
                // A node with placed text emits glyphs instead of its meshes, tinted and faded by
                // its first mesh's material.
                if (texts != null && texts.TryGetValue(node.Name, out FhText placed))
                {
                    if (font != null && node.MeshCount > 0 && placed.Text.Length > 0)
                    {
                        Material panel = Model.Materials[Model.Meshes[node.MeshId / 2].MaterialId];
                        float a = panel.CurrentAlpha * alpha;
                        if (a > 0)
                            font.Emit(textures, output, placed, node.Animation, Model.Scale.X, panel.CurrentDiffuse, a, offset);
                    }
                }
                else
                {
                    for (var j = 0; j < node.MeshCount; j++)
                    {
                        int meshIndex = node.MeshId / 2 + j;
                        Mesh mesh = Model.Meshes[meshIndex];
                        Material material = Model.Materials[mesh.MaterialId];
                        // With ImagePair set, only meshes textured with that id or the next are
                        // emitted. Untextured meshes (id -1) never match.
                        if (ImagePair >= 0 && material.TextureId != ImagePair && material.TextureId != ImagePair + 1)
                            continue;
                        Matrix4 texMatrix = TexcoordMatrix(material, uvGroup, frames[i]);
                        EmitMesh(textures, mesh, _meshes[meshIndex], node, texMatrix, alpha, offset, output);
                    }
                }
                // Also runs when nothing was emitted, in which case the range is empty.
                TagNode(output, start, i);
            }
        }

        // Identity of the menu drawing the triangles, for the frame sink and a node's picking rectangle.
        public int Tag { get; set; }
        // Rendering's frame takes one id per triangle; picking reads the node back out.
        public static int ItemOf(int tag, int node) => (tag << 12) | (node + 1);

        // The leaf a triangle was drawn from; triangles keep the id left behind, so each node's run is
        // tagged right after emitting it.
        private void TagNode(List<WidgetTri> output, int start, int node)
        {
            int item = ItemOf(Tag, node);
            for (var i = start; i < output.Count; i++)
            {
                WidgetTri t = output[i];
                t.Item = item;
                output[i] = t;
            }
        }

        // One node's mesh with its own transform (not its parents'), at an absolute 3D-subscreen position,
        // fully opaque — the command-list pass quantizes positions and alpha to the engine's GPU types.
        public void EvaluateNodeAt(UiTextureCache textures, List<WidgetTri> output, string name, Vector3 at, float alpha)
        {
            int ni = NodeIndex(name);
            if (ni < 0)
                return;
            Node node = Model.Nodes[ni];
            // The node's Animation and each material's alpha are swapped in here and restored
            // afterwards, so the next Evaluate sees them unchanged.
            var saved = node.Animation;
            // Divided by the model scale because EmitMesh multiplies positions by Model.Scale.X.
            node.Animation = Matrix4.CreateTranslation(at.X / Model.Scale.X, at.Y / Model.Scale.Y, at.Z / Model.Scale.Z);
            for (var j = 0; j < node.MeshCount; j++)
            {
                int meshIndex = node.MeshId / 2 + j;
                Mesh mesh = Model.Meshes[meshIndex];
                Material material = Model.Materials[mesh.MaterialId];
                float was = material.CurrentAlpha;
                material.CurrentAlpha = alpha;
                // force bypasses the matrix stack so only this node's own matrix applies. A null
                // group yields the material's static texture transform.
                EmitMesh(textures, mesh, _meshes[meshIndex], node, TexcoordMatrix(material, null, 0),
                    1f, default, output, force: true);
                material.CurrentAlpha = was;
            }
            node.Animation = saved;
        }

        // A textured quad, for flat single-image backdrops (no 3D model) — GameplaySettings' scanline.tga.
        // at and st are the quad's four corners (top-left, top-right, bottom-right, bottom-left), in UI
        // pixels and image-pixel coordinates; rendered through the menu's own colours, so the image's dark
        // source texels fade to the background they cover (srcblend register 0x5003, source minus destination).
        public void EmitMaterialQuad(UiTextureCache textures, List<WidgetTri> output, string materialName,
            Vector2[] at, Vector2[] st, float alpha, float z)
        {
            Material? material = Model.Materials.FirstOrDefault(m => m.Name == materialName);
            if (material == null || alpha <= 0)
                return;
            AnimationGroups groups = Model.AnimationGroups;
            AnimateMaterial(material, groups.Material.Count > 0 ? groups.Material[0] : null,
                groups.Texture.Count > 0 ? groups.Texture[0] : null, DefaultFrame);
            // A material without a current texture emits nothing.
            if (material.CurrentTextureId < 0)
                return;
            Texture texture = Model.Recolors[0].Textures[material.CurrentTextureId];
            int texId = TextureFor(textures, material.CurrentTextureId, material.CurrentPaletteId);
            Vector3 c = material.CurrentDiffuse;
            // st is divided by the texture size to give 0..1 coordinates, e.g. texel 32 on a
            // 64-wide image becomes 0.5.
            UiVertex V(int i) => new UiVertex(at[i].X, at[i].Y,
                st[i].X / texture.Width, st[i].Y / texture.Height, c.X, c.Y, c.Z, alpha);
            var tri = new WidgetTri { TextureId = texId, WrapS = (UiWrap)material.XRepeat, WrapT = (UiWrap)material.YRepeat, Z = z };
            // The quad is split along the corner 0 to corner 2 diagonal, so the corners must come
            // in perimeter order.
            tri.A = V(0); tri.B = V(1); tri.C = V(2); output.Add(tri);
            tri.A = V(0); tri.B = V(2); tri.C = V(3); output.Add(tri);
        }

        // The material's current texture as a GL name.
        public (int Id, int Width, int Height) MaterialTexture(UiTextureCache textures, int materialId)
        {
            Material material = Model.Materials[materialId];
            // Uses the material's base ids, not the animated current ones.
            Texture texture = Model.Recolors[0].Textures[material.TextureId];
            return (TextureFor(textures, material.TextureId, material.PaletteId), texture.Width, texture.Height);
        }

        private bool AncestorsEnabled(int index, ISet<string>? hidden)
        {
            // A disabled or hidden ancestor hides its whole subtree.
            for (int p = Model.Nodes[index].ParentIndex; p != -1; p = Model.Nodes[p].ParentIndex)
            {
                Node ancestor = Model.Nodes[p];
                if (!ancestor.Enabled || (hidden != null && hidden.Contains(ancestor.Name)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Counts of 0 or 1 always give frame 0. Otherwise out-of-range frames pin to the ends,
        /// e.g. 40 of 30 gives 29 and -3 gives 0.
        /// </summary>
        private static int Clamp(int frame, int count) => count > 1 ? Math.Clamp(frame, 0, count - 1) : 0;

        private Matrix4 AnimateNode(NodeAnimationGroup group, NodeAnimation a, int f)
        {
            int frameCount = group.FrameCount;
            Vector3 modelScale = Model.Scale;
            float scaleX = Model.InterpolateAnimation(group.Scales, a.ScaleLutIndexX, f, a.ScaleBlendX, a.ScaleLutLengthX, frameCount, false);
            float scaleY = Model.InterpolateAnimation(group.Scales, a.ScaleLutIndexY, f, a.ScaleBlendY, a.ScaleLutLengthY, frameCount, false);
            float scaleZ = Model.InterpolateAnimation(group.Scales, a.ScaleLutIndexZ, f, a.ScaleBlendZ, a.ScaleLutLengthZ, frameCount, false);
            float rotateX = Model.InterpolateAnimation(group.Rotations, a.RotateLutIndexX, f, a.RotateBlendX, a.RotateLutLengthX, frameCount, true);
            float rotateY = Model.InterpolateAnimation(group.Rotations, a.RotateLutIndexY, f, a.RotateBlendY, a.RotateLutLengthY, frameCount, true);
            float rotateZ = Model.InterpolateAnimation(group.Rotations, a.RotateLutIndexZ, f, a.RotateBlendZ, a.RotateLutLengthZ, frameCount, true);
            float transX = Model.InterpolateAnimation(group.Translations, a.TranslateLutIndexX, f, a.TranslateBlendX, a.TranslateLutLengthX, frameCount, false);
            float transY = Model.InterpolateAnimation(group.Translations, a.TranslateLutIndexY, f, a.TranslateBlendY, a.TranslateLutLengthY, frameCount, false);
            float transZ = Model.InterpolateAnimation(group.Translations, a.TranslateLutIndexZ, f, a.TranslateBlendZ, a.TranslateLutLengthZ, frameCount, false);
            // Divided by the model scale because emitted positions are multiplied by Model.Scale
            // afterwards.
            Matrix4 translation = Matrix4.CreateTranslation(transX / modelScale.X, transY / modelScale.Y, transZ / modelScale.Z);
            // With OpenTK's row vectors this applies scale first, then X, Y and Z rotation, then
            // translation. Reordering the product changes the pose.
            translation = DetMatrix.CreateRotationX(rotateX) * DetMatrix.CreateRotationY(rotateY) * DetMatrix.CreateRotationZ(rotateZ) * translation;
            return Matrix4.CreateScale(scaleX, scaleY, scaleZ) * translation;
        }

        private Matrix4 TexcoordMatrix(Material material, TexcoordAnimationGroup? group, int frame)
        {
            if (material.TexgenMode == TexgenMode.None)
                return Matrix4.Identity;
            if (group != null && group.Animations.TryGetValue(material.Name, out TexcoordAnimation? a))
            {
                int f = Clamp(frame, group.FrameCount);
                int count = group.FrameCount;
                float scaleS = Model.InterpolateAnimation(group.Scales, a.ScaleLutIndexS, f, a.ScaleBlendS, a.ScaleLutLengthS, count, false);
                float scaleT = Model.InterpolateAnimation(group.Scales, a.ScaleLutIndexT, f, a.ScaleBlendT, a.ScaleLutLengthT, count, false);
                float rotateZ = Model.InterpolateAnimation(group.Rotations, a.RotateLutIndexZ, f, a.RotateBlendZ, a.RotateLutLengthZ, count, true);
                float transS = Model.InterpolateAnimation(group.Translations, a.TranslateLutIndexS, f, a.TranslateBlendS, a.TranslateLutLengthS, count, false);
                float transT = Model.InterpolateAnimation(group.Translations, a.TranslateLutIndexT, f, a.TranslateBlendT, a.TranslateLutLengthT, count, false);
                return Srt(scaleS, scaleT, rotateZ, transS, transT);
            }
            return Srt(material.ScaleS, material.ScaleT, material.RotateZ, material.TranslateS, material.TranslateT);
        }

        private static Matrix4 Srt(float scaleS, float scaleT, float rotateZ, float translateS, float translateT)
        {
            // Translation is multiplied by the scale, so a 0.25 shift at scale 2 moves 0.5.
            Matrix4 trans = Matrix4.CreateTranslation(scaleS * translateS, scaleT * translateT, 0);
            trans = Matrix4.CreateScale(scaleS, scaleT, 1.0f) * trans;
            if (rotateZ == 0)
                return trans;
            // The rotation turns about the texture centre (0.5, 0.5) before the scale and
            // translation apply.
            return Matrix4.CreateTranslation(-0.5f, -0.5f, 0)
                * DetMatrix.CreateRotationZ(rotateZ)
                * Matrix4.CreateTranslation(0.5f, 0.5f, 0)
                * trans;
        }

        // Record each animated material's (texture id - texture animation id, palette id - texture
        // animation id) at load (engine 0x020951f4 and 2mtexanmtx_ogl_tdgui's, verified): a cycle changes
        // the displayed id, the offset keeps the base in effect before the first key and outside the
        // cycle's id range — the pickup buttons LAUNCHER/SCAN/MAP/FILTER stay cycle-less.
        private readonly Dictionary<string, (int TexId, int PalId)> _textureAnimBase = new Dictionary<string, (int, int)>();

        private void TextureAnimBases()
        {
            if (Model.AnimationGroups.Texture.Count == 0)
                return;
            TextureAnimationGroup group = Model.AnimationGroups.Texture[0];
            int texCount = Model.Recolors[0].Textures.Count;
            int palCount = Model.Recolors[0].Palettes.Count;
            foreach (Material material in Model.Materials)
            {
                // Untextured materials and empty cycles get no base.
                if (material.TextureId < 0 || !group.Animations.TryGetValue(material.Name, out TextureAnimation? a) || a.Count == 0)
                    continue;
                var minTex = int.MaxValue; var maxTex = 0; var minPal = int.MaxValue; var maxPal = 0;
                for (int k = a.StartIndex; k < a.StartIndex + a.Count; k++)
                {
                    minTex = Math.Min(minTex, group.TextureIds[k]);
                    maxTex = Math.Max(maxTex, group.TextureIds[k]);
                    minPal = Math.Min(minPal, group.PaletteIds[k]);
                    maxPal = Math.Max(maxPal, group.PaletteIds[k]);
                }
                // Example: a material with TextureId 7 and a cycle over ids 2..4 gives offset 5,
                // so the cycle shows 7..9.
                int texOffset = material.TextureId - minTex, palOffset = material.PaletteId - minPal;
                // Unless the shifted id still indexes a texture and palette (ImageFilter reuses SCANLINE.tga's
                // single-texture group for its own material).
                if (maxTex + texOffset >= texCount || maxPal + palOffset >= palCount || minPal + palOffset < 0)
                    continue;
                _textureAnimBase[material.Name] = (texOffset, palOffset);
            }
        }

        private void AnimateMaterial(Material material, MaterialAnimationGroup? group, TextureAnimationGroup? textures, int frame)
        {
            // Static values are reloaded on every call, so a channel the animation disables or
            // lacks never keeps an earlier frame's value. Dividing by 31 maps the 0..31 colour
            // range onto 0..1.
            material.CurrentDiffuse = material.Diffuse / 31.0f;
            material.CurrentAmbient = material.Ambient / 31.0f;
            material.CurrentSpecular = material.Specular / 31.0f;
            material.CurrentAlpha = material.Alpha / 31.0f;
            if (group != null && group.Animations.TryGetValue(material.Name, out MaterialAnimation? a))
            {
                int f = Clamp(frame, group.FrameCount);
                int count = group.FrameCount;
                if (!material.AnimationFlags.TestFlag(MatAnimFlags.DisableDiffuse))
                {
                    float r = Model.InterpolateAnimation(group.Colors, a.DiffuseLutIndexR, f, a.DiffuseBlendR, a.DiffuseLutLengthR, count, false);
                    float g = Model.InterpolateAnimation(group.Colors, a.DiffuseLutIndexG, f, a.DiffuseBlendG, a.DiffuseLutLengthG, count, false);
                    float b = Model.InterpolateAnimation(group.Colors, a.DiffuseLutIndexB, f, a.DiffuseBlendB, a.DiffuseLutLengthB, count, false);
                    material.CurrentDiffuse = new Vector3(r, g, b) / 31.0f;
                }
                if (!material.AnimationFlags.TestFlag(MatAnimFlags.DisableAlpha))
                {
                    material.CurrentAlpha = Model.InterpolateAnimation(group.Colors, a.AlphaLutIndex, f, a.AlphaBlend, a.AlphaLutLength, count, false) / 31.0f;
                }
            }
            material.CurrentTextureId = material.TextureId;
            material.CurrentPaletteId = material.PaletteId;
            if (textures != null && textures.Animations.TryGetValue(material.Name, out TextureAnimation? t))
            {
                int f = Clamp(frame, textures.FrameCount);
                // Materials without a recorded base use offset (0, 0).
                _textureAnimBase.TryGetValue(material.Name, out (int TexId, int PalId) bases);
                // Every key at or before f overwrites the ids, so the last qualifying key in list
                // order wins. Before the first key, the material's own ids stay.
                for (int i = t.StartIndex; i < t.StartIndex + t.Count; i++)
                {
                    if (textures.FrameIndices[i] > f)
                        continue;
                    material.CurrentTextureId = textures.TextureIds[i] + bases.TexId;
                    material.CurrentPaletteId = textures.PaletteIds[i] + bases.PalId;
                }
            }
        }

        private void EmitMesh(UiTextureCache textures, Mesh mesh, float[] verts, Node node, Matrix4 texMatrix,
            float alpha, Vector2 offset, List<WidgetTri> output, bool force = false)
        {
            if (!mesh.Visible)
                return;
            Material material = Model.Materials[mesh.MaterialId];
            float a = material.CurrentAlpha * alpha;
            if (a <= 0)
                return;
            int texId = material.CurrentTextureId == -1 ? -1 : TextureFor(textures, material.CurrentTextureId, material.CurrentPaletteId);
            Vector3 color = material.CurrentDiffuse;
            bool lighting = material.Lighting != MatLightMode.None;
            if (lighting)
                color = Vector3.ComponentMin(color * (31.0f / 16.0f), Vector3.One); // engine's 15.5/8 light gain
            float scale = Model.Scale.X;
            // Per-vertex layout read below: position at 0..2, colour at 6..8, texgen at 9, texture
            // coordinates at 10..11, node index at 12.
            const int floatsPerVert = 13;
            int vertCount = verts.Length / floatsPerVert;
            var tri = new WidgetTri { TextureId = texId, WrapS = (UiWrap)material.XRepeat, WrapT = (UiWrap)material.YRepeat };
            float zSum = 0;
            for (var i = 0; i < vertCount; i++)
            {
                int vi = i * floatsPerVert;
                int nodeIndex = (int)verts[vi + 12];
                // When the model has node matrix ids, each vertex takes its own node's stack
                // matrix. Otherwise, or when forced, it uses the drawing node's Animation.
                Matrix4 matrix = Model.NodeMatrixIds.Count > 0 && !force ? StackMatrix(nodeIndex) : node.Animation;
                Vector4 pos = new Vector4(verts[vi], verts[vi + 1], verts[vi + 2], 1.0f) * matrix;
                Vector4 st = new Vector4(verts[vi + 10], verts[vi + 11], 0.0f, 1.0f) * texMatrix;
                float gen = verts[vi + 9];
                // Flat draws white. Lit vertices and texgen mode 2 take the material colour, and
                // all others keep their vertex colour.
                float r = Flat ? 1.0f : lighting || gen == 2 ? color.X : verts[vi + 6];
                float g = Flat ? 1.0f : lighting || gen == 2 ? color.Y : verts[vi + 7];
                float b = Flat ? 1.0f : lighting || gen == 2 ? color.Z : verts[vi + 8];
                // Only Scale.X is applied, to both X and Y.
                var v = new UiVertex(pos.X * scale + offset.X, pos.Y * scale + offset.Y, st.X, st.Y, r, g, b, a);
                zSum += pos.Z * scale;
                // Vertices are taken in threes, and a trailing one or two are dropped. Z is the
                // mean of the three scaled depths.
                switch (i % 3)
                {
                    case 0:
                        tri.A = v;
                        break;
                    case 1:
                        tri.B = v;
                        break;
                    default:
                        tri.C = v;
                        tri.Z = zSum / 3.0f;
                        zSum = 0;
                        // Snapping needs the texture's size, so untextured triangles skip it.
                        if (texId >= 0)
                        {
                            Texture tex = Model.Recolors[0].Textures[material.CurrentTextureId];
                            SnapTexels(ref tri, tex.Width, tex.Height);
                        }
                        output.Add(tri);
                        break;
                }
            }
        }

        // Widget quads are pixel-aligned, so their corners' texture coordinates cover exactly w x h
        // texels. When the triangle really is a w x h axis-aligned rectangle, nudge all six texture
        // coordinates by the same sub-pixel amount so each coordinate lands on its texel boundary: the card
        // band of giveItem menus then clips flush on every side instead of bleeding the glow padding
        // through a 1/64-pixel seam, and uniformly so its shared edge with card.bmp stays gap-free. The
        // shift is at most half a pixel; triangles at another scale, or with skewed coordinates, pass
        // through untouched.
        private static void SnapTexels(ref WidgetTri tri, int width, int height)
        {
            // Snap when the triangle's screen box is exactly the p x q axis-aligned texel region it spans:
            // its texture coordinate span in texels is p x q (0.02 texel tolerance), the two coordinates
            // uniform across the triangle, and the screen box 1:1 with the texels — the rectangle the
            // triangle is half of, so it clips flush instead of bleeding a 1/64-pixel seam through the gap.
            float dx = Snap(tri.A.U, tri.B.U, tri.C.U, tri.A.X, tri.B.X, tri.C.X, width);
            tri.A.U += dx / width;
            tri.B.U += dx / width;
            tri.C.U += dx / width;
            float dy = Snap(tri.A.V, tri.B.V, tri.C.V, tri.A.Y, tri.B.Y, tri.C.Y, height);
            tri.A.V += dy / height;
            tri.B.V += dy / height;
            tri.C.V += dy / height;
        }

        // One axis: t0..t2 texture coordinates, p0..p2 corner positions.
        private static float Snap(float t0, float t1, float t2, float p0, float p1, float p2, int size)
        {
            float lo = Math.Min(t0, Math.Min(t1, t2)) * size, hi = Math.Max(t0, Math.Max(t1, t2)) * size;
            float p = Math.Max(p0, Math.Max(p1, p2)) - Math.Min(p0, Math.Min(p1, p2));
            // Returns 0 when the screen span is under a pixel, or when the texel span differs from
            // it by more than 2% of the screen span. Example: a 64-wide texture with U from
            // 0.24375 to 0.74375 spans 15.6..47.6 texels over 32 pixels. That returns 0.4 texel,
            // which becomes a U shift of 0.4/64.
            if (p < 1 || Math.Abs(hi - lo - p) > 0.02f * p)
                return 0;
            return MathF.Round(lo) - lo;
        }

        private Matrix4 StackMatrix(int index)
        {
            IReadOnlyList<float> s = Model.MatrixStackValues;
            // Each matrix is 16 floats, read in storage order as four rows.
            int o = index * 16;
            return new Matrix4(s[o], s[o + 1], s[o + 2], s[o + 3], s[o + 4], s[o + 5], s[o + 6], s[o + 7], s[o + 8], s[o + 9], s[o + 10], s[o + 11], s[o + 12], s[o + 13], s[o + 14], s[o + 15]);
        }

        private int TextureFor(UiTextureCache textures, int textureId, int paletteId)
        {
            // Keyed by model name, texture and palette, so each texture and palette pairing is
            // built once per cache.
            string key = $"fhmenu/{Name}|{textureId}|{paletteId}";
            (int id, _, _) = textures.GetOrAdd(key, () =>
            {
                Texture texture = Model.Recolors[0].Textures[textureId];
                IReadOnlyList<ColorRgba> pixels = Model.GetPixels(textureId, paletteId, 0);
                var bytes = new byte[texture.Width * texture.Height * 4];
                // The bound stops at the buffer size if more pixels come back. Missing pixels stay
                // zero, i.e. transparent black.
                for (var i = 0; i < pixels.Count && i * 4 + 3 < bytes.Length; i++)
                {
                    ColorRgba px = pixels[i];
                    bytes[i * 4] = px.Red;
                    bytes[i * 4 + 1] = px.Green;
                    bytes[i * 4 + 2] = px.Blue;
                    bytes[i * 4 + 3] = px.Alpha;
                }
                return (texture.Width, texture.Height, bytes);
            });
            return id;
        }

        // A scripted timeline bound to one or more nodes, advanced once per engine step.
        private sealed class PlayingState
        {
            public FhMenuState State = null!;
            public int Tick;
            /// <summary>
            /// Tick / 2 is the number of frame advances. With Length 10 this turns true at Tick 22.
            /// </summary>
            public bool Finished => Tick / 2 > State.Length;
            public short[] Cur = Array.Empty<short>();
            /// <summary>
            /// -1 never equals the owner's stamp, which is at least 1 after its first Tick.
            /// </summary>
            public int Stamp = -1;
        }
    }
}
