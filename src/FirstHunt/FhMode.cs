namespace MphRecomp.FirstHunt;

/// <summary>What a First Hunt game is: one of the three training levels or a multiplayer match. The save's
/// record tables and a training result's line carry it by number.</summary>
public enum FhMode : byte
{
    Regulator,
    Survivor,
    Morphball,
    Multiplayer,
}
