namespace MphRecomp.Multiplayer.Net;

/// <summary>What ClientPrediction made of a snapshot: nothing to compare, compared (and corrected if need be), or a
/// divergence to snap to the host's position.</summary>
public enum ReconcileResult
{
    NotCompared,
    Compared,
    Snap,
}
