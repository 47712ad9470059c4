using System;
using System.Collections.Generic;
using MphRead;

namespace MphRecomp.Replay;

/// <summary>Watches <see cref="GameState"/>'s kill and death tallies across steps, turning each new
/// entry into a <see cref="ReplayMark"/>.
/// Both the live and the replayed match advance those counters the identical, deterministic way, so a
/// set of marks captured off a recording lines up with a later play of that same recording.</summary>
public sealed class ReplayMarkTracker
{
    /// <summary>
    /// After Reset, the next Observe turns the whole current tallies into marks, since the baseline
    /// is zero.
    /// </summary>
    public void Reset()
    {
        Array.Clear(_kills);
        Array.Clear(_deaths);
    }

    /// <summary>Every player whose tally has grown since the last call becomes one mark per fresh
    /// point, at <paramref name="step"/>.</summary>
    public void Observe(int step, List<ReplayMark> into)
    {
        for (int i = 0; i < _kills.Length; i++)
        {
            // One mark per point gained: kills going from 2 to 4 in one step gives two kill marks
            // at that step.
            for (int n = _kills[i]; n < GameState.Kills[i]; n++)
                into.Add(new ReplayMark(step, (byte)i, false));
            for (int n = _deaths[i]; n < GameState.Deaths[i]; n++)
                into.Add(new ReplayMark(step, (byte)i, true));
            // The baseline always takes the current value. A tally that drops produces no marks
            // and lowers the baseline.
            _kills[i] = GameState.Kills[i];
            _deaths[i] = GameState.Deaths[i];
        }
    }

    private readonly int[] _kills = new int[GameState.Kills.Length];
    private readonly int[] _deaths = new int[GameState.Deaths.Length];
}
