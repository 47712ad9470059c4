using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using MphRecomp.Import.Brawl;

namespace MphRecomp.Assets
{
    // The materials of every model (MDL0 version 9) in a resource file as GX state: the TEV stages from the
    // register writes of the material's shader, the TEV colour registers and blend mode from the material's own
    // register writes, the first light channel's material colour, and the texture each layer binds to its map.
    public static class Mdl0Gx
    {
        public static List<GxMaterial> Read(string path)
        {
            BrawlResFile file = BrawlResFile.Read(File.ReadAllBytes(path));
            ReadOnlySpan<byte> d = file.Data.Span;
            var result = new List<GxMaterial>();
            foreach (BrawlResItem model in file.Folder(BrawlResFile.Models))
            {
                // The materials folder is the model's seventh section; zero marks none.
                int folder = BrawlBytes.I32(d, model.Position + 0x10 + 4 * 6, "mesh " + model.Name);
                if (folder == 0)
                    continue;
                foreach ((string name, long m) in BrawlMesh.Records(d, model.Position + folder, $"mesh {model.Name} materials folder"))
                {
                    string part = "material " + name;
                    var g = new GxMaterial { Name = name, NumTevStage = BrawlBytes.U8(d, m + 0x16, part) };
                    // Light channel 0 sits at 0x3EC: flags, then the material colour as RGBA bytes.
                    if (BrawlBytes.U8(d, m + 0x15, part) > 0)
                    {
                        g.MatColor = new Vector3(BrawlBytes.U8(d, m + 0x3F0, part), BrawlBytes.U8(d, m + 0x3F1, part),
                            BrawlBytes.U8(d, m + 0x3F2, part)) / 255f;
                        g.MatColorA = BrawlBytes.U8(d, m + 0x3F3, part) / 255f;
                    }
                    // Layers are 0x34 bytes: the texture name's offset from the layer, and its map at 0x10.
                    long layers = m + BrawlBytes.I32(d, m + 0x30, part);
                    for (int i = 0; i < BrawlBytes.I32(d, m + 0x2C, part); i++)
                    {
                        long layer = layers + 0x34 * i;
                        g.TexNames[BrawlBytes.U32(d, layer + 0x10, part)] = BrawlResFile.Name(d, layer + BrawlBytes.I32(d, layer, part), part);
                    }
                    // The material's display list opens with its pixel-engine and TEV colour writes (0xA0 bytes); the
                    // shader's follows its 0x20-byte header to the shader's end.
                    var regs = new Dictionary<int, int>();
                    Bp(d, m + BrawlBytes.I32(d, m + 0x38, part), 0xA0, regs, part);
                    long shader = m + BrawlBytes.I32(d, m + 0x28, part);
                    Bp(d, shader + 0x20, BrawlBytes.U32(d, shader, part) - 0x20, regs, part);
                    if (regs.TryGetValue(0x41, out int blend))
                    {
                        g.BlendEnable = (blend & 1) != 0;
                        g.BlendDst = blend >> 5 & 7;
                        g.BlendSrc = blend >> 8 & 7;
                    }
                    // Registers 0xE0 + 2i (red, alpha) and 0xE1 + 2i (blue, green) hold colour register i (0 the
                    // previous stage's) as signed 11-bit values.
                    for (int i = 0; i < 4; i++)
                    {
                        int ra = regs.GetValueOrDefault(0xE0 + 2 * i), bg = regs.GetValueOrDefault(0xE1 + 2 * i);
                        g.Reg[i] = new Vector4(S11(ra), S11(bg >> 12), S11(bg), S11(ra >> 12)) / 255f;
                    }
                    g.Stages = new GxTevStage[g.NumTevStage];
                    for (int i = 0; i < g.NumTevStage; i++)
                    {
                        // Two stages share an order register, twelve bits apiece: map, coordinate, map enabled.
                        int order = regs.GetValueOrDefault(0x28 + i / 2) >> 12 * (i % 2);
                        int c = regs.GetValueOrDefault(0xC0 + 2 * i), a = regs.GetValueOrDefault(0xC1 + 2 * i);
                        g.Stages[i] = new GxTevStage
                        {
                            TexMap = (order & 0x40) != 0 ? order & 7 : -1,
                            Ca = c >> 12 & 15, Cb = c >> 8 & 15, Cc = c >> 4 & 15, Cd = c & 15,
                            Aa = a >> 13 & 7, Ab = a >> 10 & 7, Ac = a >> 7 & 7, Ad = a >> 4 & 7,
                        };
                    }
                    result.Add(g);
                }
            }
            return result;
        }

        private static float S11(int v) => v << 21 >> 21;

        // The BP register writes (0x61, the register, a 24-bit value) in length bytes from at; anything else is
        // padding. A write to the mask register (0xFE) limits the next write to its bits. The TEV colour registers'
        // konst writes (bit 23 set) are left out.
        private static void Bp(ReadOnlySpan<byte> d, long at, long length, Dictionary<int, int> regs, string part)
        {
            int mask = 0xFFFFFF;
            for (long end = at + length; at < end;)
            {
                if (BrawlBytes.U8(d, at, part) != 0x61)
                {
                    at++;
                    continue;
                }
                uint word = BrawlBytes.U32(d, at + 1, part);
                int reg = (int)(word >> 24), value = (int)(word & 0xFFFFFF);
                at += 5;
                if (reg == 0xFE)
                {
                    mask = value;
                    continue;
                }
                if (reg < 0xE0 || reg > 0xE7 || (value & 0x800000) == 0)
                    regs[reg] = regs.GetValueOrDefault(reg) & ~mask | value & mask;
                mask = 0xFFFFFF;
            }
        }
    }
}
