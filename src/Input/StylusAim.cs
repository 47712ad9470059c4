/*
 * Converts stylus drag into yaw and pitch aim deltas. By default each frame's movement is scaled
 * straight through. With Vanilla set, movement fills an eight-slot ring, and output starts only
 * once the touch has been held more than MinHoldFrames frames; it is then the ring's sum. Static
 * helpers turn percent and level settings into pitch, vertical and sensitivity scales.
 */
using System;
using System.Numerics;
using MphRecomp.Config;

namespace MphRecomp.Input;

public sealed class StylusAim
{
    private const int Window = 8;
    private const int MinHoldFrames = 10;
    public const float YawFactor = 0.53979490f;

    public const float PitchFactor = 0.27783203f;
    public bool Vanilla { get; set; }

    public static readonly int[] PitchPercents = [0, 60, 70, 80, 90, 100, 110, 125, 150];

    public static readonly int[] YPercents = [50, 60, 70, 80, 90, 100, 110, 125, 150, 175, 200];

    public float PitchScale { get; set; } = 1f;

    /// <summary>
    /// Multiplying by YawFactor/PitchFactor means that at 100 percent, pitch in Step ends up with
    /// yaw's per-unit rate. Percent 0 keeps scale 1.
    /// </summary>
    public static float PitchScaleFor(int percent) =>
        percent > 0 ? Math.Clamp(percent, MinHoldFrames, 300) / 100f * YawFactor / PitchFactor : 1f;

    public static string PitchText(int percent) =>
        percent > 0 ? $"{percent}%" : "DS";

    public static float YScale(int percent) =>
        percent > 0 ? Math.Clamp(percent, MinHoldFrames, 300) / 100f : 1f;

    // DS sensitivity level 1–15 → unit scale.
    public static float Sensitivity(int level) => 0.6f + 0.1f * (Math.Clamp(level, 1, 15) - 1);

    public const float DsPixelMm = 0.23984376f;

    public static float SpeedSensitivity(float speed) =>
        TouchScale.Clamp(speed) * 10 / 10 * DsPixelMm / 2.15917969f;

    private readonly Vector2[] _ring = new Vector2[Window];
    private int _index;
    private int _holdFrames;

    public Vector2 Step(bool down, Vector2 moved, float sensitivity, bool invertY)
    {
        // Outside Vanilla mode, release only clears the ring; the frame's movement is still scaled
        // and returned whether or not the stylus is down.
        if (!Vanilla)
        {
            if (!down)
            {
                Reset();
            }

            return new Vector2(
                moved.X * 4f * YawFactor * sensitivity * 4f,
                (invertY ? -1 : 1) * moved.Y * 4f * PitchFactor * PitchScale * sensitivity * 4f);
        }

        if (!down)
        {
            Reset();

            return Vector2.Zero;
        }

        _holdFrames++;

        // The first held frame's movement is recorded as zero.
        if (_holdFrames == 1)
        {
            moved = Vector2.Zero;
        }

        _ring[_index] = moved;
        _index = (_index + 1) % Window;

        // Frames 1 to 10 only fill the ring. From frame 11 on, each output is the sum of the last
        // eight frames, so one drag sample counts in eight consecutive outputs.
        if (_holdFrames <= MinHoldFrames)
        {
            return Vector2.Zero;
        }

        Vector2 sum = Vector2.Zero;
        foreach (Vector2 v in _ring)
        {
            sum += v;
        }

        // Halving and multiplying by 4 applies a net factor of 2 to the eight-frame sum.
        float yaw = sum.X * YawFactor * sensitivity / 2 * 4;
        float pitch = (invertY ? -1 : 1) * sum.Y * PitchFactor * PitchScale * sensitivity / 2 * 4;

        return new Vector2(yaw, pitch);
    }

    public void Reset()
    {
        Array.Clear(_ring);
        _index = 0;
        _holdFrames = 0;
    }
}
