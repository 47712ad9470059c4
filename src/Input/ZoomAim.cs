/*
 * Holds zoomed-aim sensitivity settings in static properties that Load fills from RecompSettings,
 * and picks the scale each input source uses while zoomed. When zoom is paired, which is the
 * default, pad, mouse and stylus keep their normal scales. When unpaired, they switch to the
 * separate zoom level or speed. Gyro and touch each have their own pairing flag.
 */
using System;
using MphRecomp.Config;
using MphRead.Entities;

namespace MphRecomp.Input;

public static class ZoomAim
{
    public static bool Step { get; private set; }

    /// <summary>
    /// Levels are clamped to 1..15, giving 0.5625 to 1.4375; level 8 gives 1.0.
    /// </summary>
    public static float LevelScale(int level) => 0.5f + Math.Clamp(level, 1, 15) / 16f;

    public static float PadScale(float aimScale, bool zoomed) =>
        zoomed && !Paired ? LevelScale(PadLevel) : aimScale;

    public static int PadLevel { get; private set; } = 8;

    public static float MouseSens { get; private set; } = 2.5f;

    public static float MouseScaleNow(float mouseScale, bool zoomed) =>
        zoomed && !Paired ? MouseScale.UnitsPerCount(MouseSens) : mouseScale;

    public static float GyroScale(bool zoomed) =>
        zoomed ? GyroRatio : 1f;

    public static float StylusSens(float touchSens, int aimLevel, bool zoomed)
    {
        if (zoomed && !TouchPaired)
        {
            return StylusAim.SpeedSensitivity(TouchZoomSpeed);
        }

        float aim = StylusAim.SpeedSensitivity(touchSens);

        // Unpaired zoom multiplies by the ratio of the zoom pad level to the normal aim level on
        // the DS level curve. For example, zoom level 8 over aim level 3 is 1.3/0.8.
        return zoomed && !Paired ? aim * StylusAim.Sensitivity(PadLevel) / StylusAim.Sensitivity(aimLevel) : aim;
    }

    /// <summary>
    /// With touch zoom unpaired, the aim scale is multiplied by the zoom speed over the clamped
    /// normal touch sensitivity; otherwise the pad rule applies.
    /// </summary>
    public static float TouchStickScale(float aimScale, float touchSens, bool zoomed) =>
        !zoomed || TouchPaired ? PadScale(aimScale, zoomed)
            : aimScale * TouchZoomSpeed / TouchScale.Clamp(touchSens);

    public static bool Paired { get; private set; } = true;

    public static float GyroRatio { get; private set; } = 1f;

    public static bool TouchPaired { get; private set; } = true;

    public static float TouchZoomSpeed { get; private set; } = 2.0f;

    public static void Load(RecompSettings s)
    {
        Paired = s.ZoomSensPaired;
        PadLevel = Math.Clamp(s.ZoomSensitivity, 1, 15);
        MouseSens = MouseScale.Clamp(s.ZoomMouseSens);
        Step = s.ZoomStep;

        // The ratio is zoom sensitivity over normal sensitivity, for example 150/100 = 1.5. It is
        // 1 when paired or when normal sensitivity is 0 or less, which also keeps the division off
        // zero.
        GyroRatio = s.GyroZoomPaired || s.GyroSensitivity <= 0
            ? 1f
            : Math.Clamp(s.GyroZoomSensitivity, 1, 10000) / (float)s.GyroSensitivity;
        TouchPaired = s.TouchZoomPaired;
        TouchZoomSpeed = TouchScale.Clamp(s.TouchZoomSens);
        // The ready icon turns on only when step zoom is on as well.
        PlayerEntity.HostZoomReadyIcon = s.ZoomStep && s.ZoomReadyIcon;
    }

    /// <summary>
    /// Gives the starting touch scale for unpaired zoom. It takes the normal touch scale,
    /// multiplies it by the zoom-to-game level ratio when pad zoom is unpaired, and passes the
    /// result through TouchScale.Step with 0.
    /// </summary>
    public static float TouchUnpairStart(RecompSettings s)
    {
        float t = TouchScale.Of(s);
        if (!s.ZoomSensPaired)
        {
            t *= StylusAim.Sensitivity(s.ZoomSensitivity) / StylusAim.Sensitivity(s.GameSensitivity);
        }

        return TouchScale.Step(t, 0);
    }
}
