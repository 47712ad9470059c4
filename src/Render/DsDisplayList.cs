using System.Collections.Generic;
using MphRead;

namespace MphRecomp.Render;

/// <summary>
/// A mesh's display list decoded into triangles, 13 floats a vertex: position (0 to 2), normal (3 to 5), colour
/// 0..1 (6 to 8), colour mode (9: 0 where DIF_AMB set the colour, 1 where COLOR did, 2 where neither has and the
/// material's colour applies), texture coordinates in texture sizes (10, 11) and the matrix slot last restored, an
/// index into NodeMatrixIds (12).
/// </summary>
public static class DsDisplayList
{
    /// <summary>
    /// Quads and strips are cut into triangles. Neither flag changes the result: room is true for a room's meshes,
    /// and every caller passes false for unused.
    /// </summary>
    public static float[] Decode(Model model, Mesh mesh, bool room, bool unused)
    {
        Material material = model.Materials[mesh.MaterialId];
        // Texture coordinates come in 1/16 texel. An untextured mesh keeps them in texels.
        float width = 16;
        float height = 16;
        if (material.TextureId >= 0)
        {
            Texture texture = model.Recolors[0].Textures[material.TextureId];
            width *= texture.Width;
            height *= texture.Height;
        }
        var output = new List<float>();
        var run = new List<float[]>();
        int kind = 0;
        // Until a command sets them, vertices are white in mode 2, with a zero normal and matrix slot 0.
        var vertex = new float[13];
        vertex[6] = vertex[7] = vertex[8] = 1;
        vertex[9] = 2;
        foreach (RenderInstruction instruction in model.RenderInstructionLists[mesh.DlistId])
        {
            uint a = instruction.Arguments.Count > 0 ? instruction.Arguments[0] : 0;
            switch (instruction.Code)
            {
            case InstructionCode.MTX_RESTORE:
                vertex[12] = a;
                break;
            case InstructionCode.COLOR:
            case InstructionCode.DIF_AMB:
                // Five bits a channel, red lowest.
                vertex[6] = (a & 31) / 31f;
                vertex[7] = (a >> 5 & 31) / 31f;
                vertex[8] = (a >> 10 & 31) / 31f;
                vertex[9] = instruction.Code == InstructionCode.COLOR ? 1 : 0;
                break;
            case InstructionCode.NORMAL:
                vertex[3] = Ten(a);
                vertex[4] = Ten(a >> 10);
                vertex[5] = Ten(a >> 20);
                break;
            case InstructionCode.TEXCOORD:
                // S in the low half, T in the high half, both signed.
                vertex[10] = (short)a / width;
                vertex[11] = (short)(a >> 16) / height;
                break;
            case InstructionCode.BEGIN_VTXS:
                kind = (int)(a & 3);
                run.Clear();
                break;
            case InstructionCode.END_VTXS:
                run.Clear();
                break;
            case InstructionCode.VTX_16:
                // X in the low half of the first word, Y in its high half, Z in the second word; 4096 a unit.
                vertex[0] = (short)a / 4096f;
                vertex[1] = (short)(a >> 16) / 4096f;
                vertex[2] = (short)instruction.Arguments[1] / 4096f;
                run.Add((float[])vertex.Clone());
                Emit(output, run, kind);
                break;
            }
        }
        return output.ToArray();
    }

    // Ten-bit signed, 512 a unit: 0x200 is -1.
    private static float Ten(uint bits)
    {
        return ((int)(bits << 22) >> 22) / 512f;
    }

    // The kinds as BEGIN_VTXS numbers them: 0 triangles, 1 quads, 2 triangle strips, 3 quad strips. Each triangle
    // goes out when its last vertex arrives; a strip's every other triangle is flipped, so all face one way.
    private static void Emit(List<float> output, List<float[]> run, int kind)
    {
        int n = run.Count;
        switch (kind)
        {
        case 0 when n % 3 == 0:
            Add(output, run[n - 3], run[n - 2], run[n - 1]);
            break;
        case 1 when n % 4 == 0:
            Add(output, run[n - 4], run[n - 3], run[n - 2]);
            Add(output, run[n - 4], run[n - 2], run[n - 1]);
            break;
        case 2 when n >= 3:
            if (n % 2 == 1)
            {
                Add(output, run[n - 3], run[n - 2], run[n - 1]);
            }
            else
            {
                Add(output, run[n - 2], run[n - 3], run[n - 1]);
            }
            break;
        // Each new pair closes a quad with the previous pair: 0, 1, 3, 2 around.
        case 3 when n >= 4 && n % 2 == 0:
            Add(output, run[n - 4], run[n - 3], run[n - 1]);
            Add(output, run[n - 4], run[n - 1], run[n - 2]);
            break;
        }
    }

    private static void Add(List<float> output, float[] a, float[] b, float[] c)
    {
        output.AddRange(a);
        output.AddRange(b);
        output.AddRange(c);
    }
}
