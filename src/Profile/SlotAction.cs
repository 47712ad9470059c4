namespace MphRecomp.Profile;

/// <summary>What importing a profile does with one save: take the pack's, keep an identical one, let the player
/// decide between two that both changed, or leave out one that can't be read.</summary>
public enum SlotAction
{
    Take,
    Same,
    Conflict,
    Unreadable,
}
