namespace MphRecomp.Input;

/// <summary>Gyro aim while zoomed.</summary>
public static class GyroAim
{
    /// <summary>
    /// The scale of gyro turns in a zoomed view: the narrowing of the view (fov over baseFov), taken factor of the way
    /// from 1. A factor of 0 keeps the unzoomed speed; 1 slows the aim as much as the view narrows.
    /// </summary>
    public static float ZoomScale(float fov, float baseFov, float factor) => 1f + (fov / baseFov - 1f) * factor;
}
