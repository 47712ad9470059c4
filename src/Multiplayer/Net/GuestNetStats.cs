/*
 * Counts snapshot arrivals into two records, a 30 s window and the whole match, and formats each
 * as a one-line report. Reset must come first, because OnSnapshot, Tick and Finish do nothing
 * while the tracker is inactive. Tick returns a line only once 30 s have passed and then clears
 * the window. Finish returns the match line and deactivates the tracker. The missing-base counter
 * is reported as its change since the window or match began.
 */
using System;

namespace MphRecomp.Multiplayer.Net;

// The guest's transport record: per 30 s and for the whole match — snapshot gaps, tick steps (loss),
// the missing-base counter's delta, and staleness. One line each.
internal sealed class GuestNetStats
{
  private const long ReportMs = 30_000;

  private struct Counts
  {
    public int Snaps, Over50, Over100, Over250, Stale;
    public int TickGaps;
    public long GapSum, MaxGap, TickGapSum, MaxTickGap;
    public long Bytes;
  }

  private Counts _window, _total;
  private long _matchStart, _windowStart, _lastArrival;
  private uint _lastTick;
  private int _missingSeen, _missingStart;
  private bool _active;

  public void Reset(long now, int missingBase)
  {
    _window = default; _total = default;
    _matchStart = _windowStart = now; _lastArrival = 0; _lastTick = 0;
    _missingSeen = _missingStart = missingBase;
    _active = true;
  }

  public void OnSnapshot(long now, uint tick, bool newest, int bytes)
  {
    if (!_active)
    {
      return;
    }
    // Both records are updated before the last arrival and last tick move forward, so the gap is
    // measured against the previous new snapshot.
    Add(ref _window, now, tick, newest, bytes);
    Add(ref _total, now, tick, newest, bytes);
    // Gaps are arrival to arrival of NEW ticks; a stale snapshot is identified, not measured
    if (newest)
    {
      _lastArrival = now;
      _lastTick = tick;
    }
  }

  private void Add(ref Counts c, long now, uint tick, bool newest, int bytes)
  {
    c.Snaps++;
    c.Bytes += bytes;
    if (!newest)
    {
      c.Stale++;
      return;
    }
    // A zero last arrival or last tick means no new snapshot since Reset, so the first one only
    // seeds the values.
    if (_lastArrival != 0)
    {
      long gap = now - _lastArrival;
      c.GapSum += gap;
      c.MaxGap = Math.Max(c.MaxGap, gap);
      // The thresholds overlap: a 120 ms gap counts in both the over-50 and the over-100 totals.
      if (gap > 50) { c.Over50++; }
      if (gap > 100) { c.Over100++; }
      if (gap > 250) { c.Over250++; }
    }
    // Only forward steps count; ticks 10 then 13 give a step of 3, meaning two ticks were never
    // received.
    if (_lastTick != 0 && tick > _lastTick)
    {
      long step = tick - _lastTick;
      c.TickGaps++;
      c.TickGapSum += step;
      c.MaxTickGap = Math.Max(c.MaxTickGap, step);
    }
  }

  public string Tick(long now, int missingBase, int rttMs)
  {
    if (!_active || now - _windowStart < ReportMs)
    {
      return null;
    }
    // A counter that read 12 at the window start and 15 now gives 3.
    string line = Format("30s window", _window, now - _windowStart, missingBase - _missingSeen, rttMs);
    _missingSeen = missingBase;
    _window = default;
    _windowStart = now;
    return line;
  }

  public string Finish(long now, int missingBase, int rttMs)
  {
    // A match with no snapshots gives no line, and the tracker is deactivated either way.
    if (!_active || _total.Snaps == 0)
    {
      _active = false;
      return null;
    }
    _active = false;
    return Format("match total", _total, now - _matchStart, missingBase - _missingStart, rttMs);
  }

  private static string Format(string label, in Counts c, long ms, int missing, int rttMs)
  {
    double sec = Math.Max(0.001, ms / 1000.0);
    // With 10 snapshots of which 2 are stale there are 8 new arrivals and 7 gaps; the floor of 1
    // avoids division by zero.
    int newest = Math.Max(1, c.Snaps - c.Stale - 1); // gap count is per ARRIVAL, seeded by the first
    return $"net: {label} ({sec:0}s): snaps {c.Snaps} ({c.Snaps / sec:0.0}/s, {c.Bytes / 1024.0:0.0} KB), " +
      $"avg gap {(double)c.GapSum / newest:0} ms, max {c.MaxGap} ms; gaps >50 ms {c.Over50}, >100 ms {c.Over100}, >250 ms {c.Over250}; " +
      $"tick step avg {(c.TickGaps > 0 ? (double)c.TickGapSum / c.TickGaps : 0.0):0.0} max {c.MaxTickGap}; " +
      $"stale {c.Stale}, missing base {missing}; rtt {(rttMs < 0 ? "n/a" : rttMs + " ms")}";
  }
}
