/*
 * Gives gyro aim a zoom scale: 1 unless the player is zoomed with a field of view narrower than
 * twice NormalFov, otherwise GyroAim.ZoomScale decides.
 */
using System;
using MphRead;
using MphRead.Entities;
using static System.MathF;

namespace MphRecomp.Input;

public static class GyroMph
{
    public static float ZoomScale(PlayerEntity p)
    {
        if (!p.EquipInfo.Zoomed)
        {
            return 1f;
        }
        float baseFov = p.Values.NormalFov.ToFloat() * 2f;
        if (p.CameraInfo.Fov >= baseFov)
        {
            return 1f;
        }
        return GyroAim.ZoomScale(p.CameraInfo.Fov, baseFov, p.ZoomAimFactor());
    }
}
