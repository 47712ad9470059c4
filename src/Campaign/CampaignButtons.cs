namespace MphRecomp.Campaign;

/// <summary>The buttons a frame's input holds.</summary>
[Flags]
public enum CampaignButtons
{
    None = 0,
    Shoot = 1 << 0,
    Jump = 1 << 1,
    Morph = 1 << 2,
    Boost = 1 << 3,
    AltAttack = 1 << 4,
    Zoom = 1 << 5,
    NextWeapon = 1 << 6,
    PrevWeapon = 1 << 7,
    AffinitySlot = 1 << 8,
    ZoomIn = 1 << 9,
    ZoomOut = 1 << 10,
}
