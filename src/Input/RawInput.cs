/*
 * Holds one snapshot of raw controller state: a flag for each RawButton member and a value for
 * each RawAxis member, indexed by the enum's integer value.
 */
using System;
using System.Numerics;

namespace MphRecomp.Input;

public sealed class RawInput
{
    /// <summary>
    /// The arrays are sized by enum member count, so indexing relies on the enum values running
    /// from 0 without gaps.
    /// </summary>
    public readonly bool[] Buttons = new bool[Enum.GetValues<RawButton>().Length];
    public readonly float[] Axes = new float[Enum.GetValues<RawAxis>().Length];

    public bool Down(RawButton b) => Buttons[(int)b];

    public float Axis(RawAxis a) => Axes[(int)a];

    public void Set(RawButton b, bool down) => Buttons[(int)b] = down;

    public void Set(RawAxis a, float v) => Axes[(int)a] = v;

    public void Clear()
    {
        Array.Clear(Buttons);
        Array.Clear(Axes);
    }
}
