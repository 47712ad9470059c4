/*
 * Converts a left-stick vector into the game's classic movement inputs: a snapped eight-way step,
 * a push level and a fine direction index from 1 to DirSteps. Apply does this conversion on a
 * CampaignInput. ToPlayer later turns the push level and direction index back into the player's
 * host movement fields, using the precomputed direction tables.
 */
using System;
using System.Numerics;

namespace MphRecomp.Input;

// The classic stick step: the game reads the stick as sixteen strengths in its own 45-degree
// octants. So the circle is turned back into that mapping on its way to the game.
public static class StickCurve
{
    public const string Modern = "modern";
    public const string Classic = "classic";
    public static readonly string[] Options = [Modern, Classic];

    public const float Edge = 0.92f;
    public const float Floor = 0.15f;
    public const float Power = 1f;
    public const int DirSteps = 120;

    /// <summary>
    /// Tilt at or below the dead zone gives 0. Above it, the ramp is linear up to Edge and clamped
    /// there, then lifted so the output runs from Floor to 1. With a 0.15 dead zone, tilt 0.535
    /// gives ramp 0.5 and push 0.575.
    /// </summary>
    public static float Push(float tilt)
    {
        if (tilt <= DeadZone)
        {
            return 0f;
        }

        float ramp = Math.Clamp((tilt - DeadZone) / (Edge - DeadZone), 0f, 1f);
        return Floor + (1 - Floor) * MathF.Pow(ramp, Power);
    }

    /// <summary>
    /// Rounds push to sixteenths and keeps at least 1, but a result of 16 returns 0. So push 0.575
    /// yields 9, and a full push of 1.0 yields 0.
    /// </summary>
    public static byte Level(float push)
    {
        int level = (int)MathF.Round(push * 16f);
        return level < 16 ? (byte)Math.Max(level, 1) : (byte)0;
    }

    // Snapping both components to the 4096 grid keeps the read-back exact.
    private static readonly float[] _right = new float[DirSteps];
    private static readonly float[] _forward = new float[DirSteps];

    static StickCurve()
    {
        for (int i = 0; i < DirSteps; i++)
        {
            double angle = i * 2 * Math.PI / DirSteps;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            // Dividing by the larger component projects each angle onto the unit square, so one
            // component is ±1. Index 15 (45 degrees) gives both as 1.
            double longest = Math.Max(Math.Abs(cos), Math.Abs(sin));
            _right[i] = (float)(Math.Round(cos / longest * 4096) / 4096);
            _forward[i] = (float)(Math.Round(sin / longest * 4096) / 4096);
        }
    }

    // Direction is 1..DirSteps, 0 for none.
    public static bool Axes(byte dir, out float right, out float forward)
    {
        // Indices are 1-based so that 0 can mean no direction; anything past DirSteps is treated
        // the same way.
        if (dir == 0 || dir > DirSteps)
        {
            right = forward = 0f;
            return false;
        }

        right = _right[dir - 1];
        forward = _forward[dir - 1];
        return true;
    }

    public static float DeadZone => StickShape.LeftDeadZone;

    public static void ToPlayer(MphRead.Entities.PlayerEntity p, byte push, byte dir)
    {
        p.HostMovePush = Campaign.CampaignInput.PushScale(push);
        p.HostMoveAnalog = Axes(dir, out float right, out float forward);
        p.HostMoveRight = right;
        p.HostMoveForward = forward;
    }

    public static void Apply(ref Campaign.CampaignInput input)
    {
        Vector2 move = input.Move;
        float magnitude = move.Length();
        if (magnitude <= DeadZone)
        {
            input.Move = Vector2.Zero;
            input.MovePush = 0;
            input.MoveDir = 0;
            return;
        }

        float angle = MathF.Atan2(move.Y, move.X);
        // Dividing by 45 degrees and rounding picks the nearest octant. The double modulo maps
        // negative results, such as -1 for about -45 degrees, to 7.
        int octant = (int)MathF.Round(angle / (MathF.PI / 4));
        octant = (octant % 8 + 8) % 8;
        // Octant 0 is right, 2 forward, 4 left and 6 back. Diagonals set both components, so Move
        // becomes a unit-step grid vector.
        int right = octant is 0 or 1 or 7 ? 1 : octant is 3 or 4 or 5 ? -1 : 0;
        int forward = octant is 1 or 2 or 3 ? 1 : octant is 5 or 6 or 7 ? -1 : 0;
        input.Move = new Vector2(right, forward);
        input.MovePush = Level(Push(magnitude));
        // Fine directions are 3-degree steps, wrapped into 0..119 and shifted to 1..120 to match
        // Axes. Straight ahead (angle pi/2) gives 30, then 31, which Axes reads back as right 0,
        // forward 1.
        int dir = (int)MathF.Round(angle / (2 * MathF.PI) * DirSteps);
        input.MoveDir = (byte)((dir % DirSteps + DirSteps) % DirSteps + 1);
    }
}
