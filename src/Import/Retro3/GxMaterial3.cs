using MphRecomp.Import.Retro;

namespace MphRecomp.Import.Retro3;

/// <summary>A Corruption material as a GX program, in the fields the Retro materials carry.</summary>
public sealed class GxMaterial3
{
    public ulong[] TexIds = [];
    public uint Flags;
    public int[][] Konst = [];
    public uint[] Channels = [];
    public Cmdl.TevStage[] Stages = [];
    public Cmdl.TexGen[] TexGens = [];
    public Cmdl.UvAnim?[] UvAnims = [];
    public int BlendDst, BlendSrc;
}
