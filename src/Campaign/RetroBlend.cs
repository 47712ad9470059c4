namespace MphRecomp.Campaign;

/// <summary>
/// How an imported effect's pixels blend: None (the default) is unset; Alpha (Blend) mixes by alpha; Add and AddOne
/// add (by alpha, and whole); Max keeps the brighter; Soft adds scaled by what is behind.
/// </summary>
public enum RetroBlend
{
    None,
    Alpha,
    Add,
    AddOne,
    Max,
    Soft,
    Blend = Alpha,
}
