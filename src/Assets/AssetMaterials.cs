using System;
using System.Numerics;

namespace MphRecomp.Assets
{
    // One model material's render-relevant state: colors, lighting flags and blend/depth hints.
    public sealed class Mdl0Material
    {
        public string Name = "";

        public readonly Vector3?[] Register = new Vector3?[3];
        public readonly Vector3?[] Konst = new Vector3?[4];
        public Vector3? MaterialColor;
        public Vector3? AmbientColor;
        public float LerpScale = 2.0f;
        public float ReflScale = 2.0f;
        public float UnlitScale = 1.0f;
        public uint ColorControl;
        public int AlphaRef = 128;
        public bool CombineSwap;
        public bool Additive;
        public bool Translucent;
        public bool DepthWrite = true;
        public bool AlphaCutout;

        public bool Lit => (ColorControl & 0x2) != 0;
        public bool MatSrcVertex => (ColorControl & 0x1) != 0;
        // Register-0 color when set and not black, else the material color, else a gray.
        public Vector3 BaseColor {
            get {
                var r = Register[0];
                // A channel sum at or below 0.05 counts as unset, so near-black colors fall
                // through to the next source.
                if (r != null && r.Value.X + r.Value.Y + r.Value.Z > 0.05f)
                    return r.Value;
                var m = MaterialColor;
                if (m != null && m.Value.X + m.Value.Y + m.Value.Z > 0.05f)
                    return m.Value;
                return new Vector3(0.5f);
            }
        }
    }

    // One GX TEV stage: color and alpha combiner inputs and settings, plus texture,
    // rasterized channel, konst selection and swap table indices.
    public sealed class GxTevStage
    {
        public int Ca, Cb, Cc, Cd;
        public int Cbias, Cop, Cclamp, Cscale, Cdest;
        public int Aa, Ab, Ac, Ad;          // alpha likewise
        public int Abias, Aop, Aclamp, Ascale, Adest;
        public int TexCoord;
        public int TexMap = -1;         // -1 none
        public int RasChan;
        public int KcSel = 0xff;        // 0xff = none
        public int KaSel = 0xff;
        public int RasSwap;
        public int TexSwap;
    }

    // One GX color channel's material and ambient colors plus its control words.
    public struct GxChannel
    {
        public Vector4 Mat;
        public Vector4 Amb;
        public uint ColorCtrl;
        public uint AlphaCtrl;
        public static bool VtxMat(uint c) => (c & 0x1u) != 0;
        public static bool Lit(uint c) => (c & 0x2u) != 0;
        public static bool VtxAmb(uint c) => (c & 0x40u) != 0;
        /// <summary>
        /// Two-bit field at bits 7-8, giving 0..3.
        /// </summary>
        public static int DiffFn(uint c) => (int)((c >> 7) & 0x3);
        /// <summary>
        /// Two-bit field at bits 9-10, giving 0..3.
        /// </summary>
        public static int Attn(uint c) => (int)((c >> 9) & 0x3);
    }

    // GX texture layer state: sampler settings, the optional UV matrix, scroll/strip
    // animation and the 3x4 texture effect.
    public sealed class GxLayer
    {
        public string Name;
        public int TexMapId;
        public float LodBias;
        public Vector2 Trans;
        public float RotDeg;
        public int MapMode;
        public int WrapS = 1, WrapT = 1;
        public int MinFilter = 1, MagFilter = 1;

        public float[] UvMtx;
        public Vector2 ScrollPerSec;
        public float[] Strip;             // UV-strip animation 5-tuple
        public Vector2 Scale = Vector2.One;
        public int CamRef = -1;
        public int LightRef = -1;
        public bool IdentityEffect = true;
        public float[] Effect = { 1, 0, 0, 0,   0, 1, 0, 0,   0, 0, 1, 0 };  // 3x4 row-major
        public bool Moves => ScrollPerSec != Vector2.Zero || Strip != null;

        // UV offset at the given time: the scroll wrapped to [0, 1) plus the current strip cell.
        public Vector2 UvShift(double seconds)
        {
            // C# % keeps the dividend's sign, so a negative scroll rate gives offsets in (-1, 0],
            // not [0, 1). Wrapping before the float cast keeps the offset small however long the
            // clock runs.
            var shift = new Vector2((float)(ScrollPerSec.X * seconds % 1d), (float)(ScrollPerSec.Y * seconds % 1d));
            // A Strip of any length other than five adds no strip offset.
            if (Strip != null && Strip.Length == 5)
            {
                // Time is wrapped at 900 s before scaling, and Strip[4] shifts the start. With
                // Strip = {4, 2, 4, 0.25, 0} at 1.3 s, prod = 1.3 * 2 * 0.25 = 0.65.
                double prod = (Strip[4] + seconds % 900) * Strip[1] * Strip[3];
                // The fractional part of prod times Strip[2], truncated, picks the cell, which is
                // then scaled by Strip[3]. Continuing the example: 0.65 * 4 = 2.6, truncated to 2,
                // then 2 * 0.25 = 0.5.
                float cell = (float)(Math.Truncate((prod - Math.Truncate(prod)) * Strip[2]) * Strip[3]);
                // Strip[0] == 4 moves the strip along U. Any other value moves it along V.
                shift += Strip[0] == 4 ? new Vector2(cell, 0) : new Vector2(0, cell);
            }
            return shift;
        }
    }

    // GX material state: blend/depth/cull/alpha-test settings, TEV stages, register/konst
    // constants, color channels and texture generation.
    public sealed class GxMaterial
    {
        public string Name = "";
        public int NumTexGen;
        public int NumTevStage;
        public int CullMode;
        public int NumChans;
        public int TexMtxMode;
        public bool BlendEnable;
        public int BlendSrc = 4, BlendDst = 5;
        public bool BlendSubtract;
        public bool AlphaTest;
        public int AlphaComp0 = 7, AlphaComp1 = 7;
        public int AlphaLogic;
        public int AlphaRef0, AlphaRef1;
        public bool DepthTest = true, DepthWrite = true;
        public int DepthFunc = 3;

        public GxTevStage[] Stages = System.Array.Empty<GxTevStage>();
        /// <summary>
        /// Every table starts as the identity mapping, so components pass through unswapped.
        /// </summary>
        public int[,] Swap = { { 0, 1, 2, 3 }, { 0, 1, 2, 3 }, { 0, 1, 2, 3 }, { 0, 1, 2, 3 } };  // [table][channel] -> component
        public Vector4[] Reg = new Vector4[4], Konst = new Vector4[4];
        public Vector3 AmbColor;
        public Vector3 MatColor = Vector3.One;
        public float MatColorA = 1, AmbColorA = 1;
        public GxChannel[] Chan = new GxChannel[2];
        public string[] TexNames = new string[8];
        public int[] TexCoordSrc = new int[8];
        public int[] TexGenSrc = new int[8];
        public bool[] TexGenStq = new bool[8];
        public GxLayer[] Layers = new GxLayer[8];
        public int NormalMap = -1;
        public uint ColorControl;
        public int NormalMapCoord;

        public bool Lit => (ColorControl & 0x2) != 0;
        /// <summary>
        /// Both flags read the same BlendDst, so at most one of Additive and Translucent is true.
        /// </summary>
        public bool Additive => BlendEnable && BlendDst == 1;
        public bool Translucent => BlendEnable && BlendDst == 5;
    }
}
