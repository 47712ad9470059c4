using System;
using System.Numerics;

namespace MphRecomp.Input;

// Takes camera motion whose stream arrival is late by at most the lag we have already seen,
// and leaves it banked when the look it arrived for stops; nothing is ever invented, and
// learned lag decays so the camera recovers from spikes.
public sealed class PacedSum
{
    public const long DefaultLagCapNs = 30_000_000;
    private const long IdleNs = 50_000_000;

    private readonly long _lagCapNs;
    private readonly long _idleNs;

    public PacedSum(long lagCapNs = DefaultLagCapNs)
    {
        _lagCapNs = lagCapNs;
        // The idle limit always sits at least 20 ms above the lag cap, so learned lag alone never
        // makes motion look idle. For example, a 30 ms cap gives 50 ms and a 60 ms cap gives 80
        // ms.
        _idleNs = Math.Max(IdleNs, lagCapNs + 20_000_000);
    }

    public Vector2 Pending { get; private set; }

    public void Add(Vector2 v, long timeNs)
    {
        Pending += v;
        // Unstamped motion stays in Pending. It is carried by the next stamped sample's running
        // total or released by TakeAll.
        if (timeNs <= 0)
        {
            return;
        }

        // When the ring is full, the oldest stamp is dropped. Its motion is not lost, because
        // later entries hold running totals.
        if (_count == _ns.Length)
        {
            _start = (_start + 1) % _ns.Length;
            _count--;
        }

        int i = (_start + _count) % _ns.Length;

        _ns[i] = timeNs;
        // Each entry stores the running total at its stamp, not a delta. The interpolation and the
        // subtraction below depend on this.
        _at[i] = Pending;
        _count++;
    }

    public Vector2 TakeAll()
    {
        Vector2 taken = Pending;
        Pending = Vector2.Zero;
        if (_count > 0)
        {
            // The taken time never moves backward.
            _takenNs = Math.Max(_takenNs, _ns[(_start + _count - 1) % _ns.Length]);
        }

        _count = 0;

        return taken;
    }

    public Vector2 TakePaced(long nowNs, long behindNs)
    {
        if (nowNs <= 0)
        {
            return TakeAll();
        }

        if (_count == 0)
        {
            // Nothing is pending: track how long the newest acknowledged sample has been
            // outstanding, as long as the gap still reads as our own clock.
            long gap = nowNs - _seenNs;
            if (_seenNs > 0 && gap >= 0 && gap <= ClockSlackNs)
            {
                _waitNs = Math.Max(_waitNs, gap);
            }

            return Vector2.Zero;
        }

        long newestNs = _ns[(_start + _count - 1) % _ns.Length];
        long behindThisNs = nowNs - newestNs;

        // A difference this large is no lag at all; treated as one we would hold a whole
        // window and dump it in a burst, so stand aside entirely.
        if (behindThisNs < -ClockSlackNs || behindThisNs > ClockSlackNs)
        {
            return TakeAll();
        }

        if (newestNs != _seenNs)
        {
            // Find the first sample that arrived after the one last acknowledged.
            long prevNs = newestNs;
            for (int i = _count - 1; i >= 0; i--)
            {
                long ns = _ns[(_start + i) % _ns.Length];
                if (ns <= _seenNs)
                {
                    break;
                }

                prevNs = ns;
            }

            // The wait counts as lag only when the new stamp is within half the wait of the last
            // one. For example, waiting 20 ms for a sample stamped 8 ms later learns 20 ms. A
            // longer stamp gap means the stream was idle, not late.
            if (_seenNs > 0 && (prevNs - _seenNs) * 2 <= _waitNs)
            {
                Learn(_waitNs);
            }

            _seenNs = newestNs;
            _waitNs = 0;
            Learn(behindThisNs);
        }
        else
        {
            _waitNs = Math.Max(_waitNs, behindThisNs);
        }

        // Decays by 0.2% per call. After 1000 calls, about 13.5% of the learned lag remains.
        _lagNs *= 0.998f;

        if (behindThisNs > _idleNs)
        {
            return TakeAll(); // nothing has arrived for a long while, so nothing is being aimed with
        }

        // Release everything stamped up to now minus the requested delay and the learned lag. The
        // cut is never earlier than what was already taken.
        long cutNs = nowNs - Math.Max(behindNs, 0) - (long)_lagNs;
        if (cutNs < _takenNs)
        {
            cutNs = _takenNs;
        }

        if (cutNs >= newestNs)
        {
            return TakeAll(); // every stamped sample has arrived; run them out together
        }

        Vector2 taken = Vector2.Zero;
        Vector2 acc = Vector2.Zero;
        long accNs = _takenNs;
        int keep = _count;
        for (int i = 0; i < _count; i++)
        {
            int p = (_start + i) % _ns.Length;
            long ns = _ns[p];
            if (ns <= cutNs)
            {
                accNs = ns;
                acc = taken = _at[p];
                keep = _count - i - 1;
                continue;
            }

            // Part of the first sample past the cut is released in proportion to time. For
            // example, with the previous total at 10 ms, a sample at 20 ms and a cut at 15 ms,
            // half of the difference is released. Equal stamps release the whole sample.
            float f = ns > accNs ? Math.Clamp((float)(cutNs - accNs) / (ns - accNs), 0f, 1f) : 1f;
            taken = Vector2.Lerp(acc, _at[p], f);
            break;
        }

        _start = (_start + _count - keep) % _ns.Length;
        _count = keep;
        for (int i = 0; i < _count; i++)
        {
            // Remaining entries are made relative to the new Pending, so they stay running totals.
            _at[(_start + i) % _ns.Length] -= taken;
        }

        Pending -= taken;
        _takenNs = cutNs;

        return taken;
    }

    private void Learn(long lagNs)
    {
        // Lag only grows here and is limited to the cap. With a 30 ms cap, a measured 45 ms is
        // learned as 30 ms. Only the decay lowers it.
        _lagNs = Math.Max(_lagNs, Math.Clamp(lagNs, 0, _lagCapNs));
    }

    public void Clear()
    {
        Pending = Vector2.Zero;
        _count = 0;
        _takenNs = 0;
        _lagNs = 0;
        _seenNs = _waitNs = 0;
    }

    private readonly long[] _ns = new long[128];
    private readonly Vector2[] _at = new Vector2[128];
    private const long ClockSlackNs = 500_000_000; // beyond this a stamp is unrelated to our clock

    private int _start;
    private int _count;

    private long _takenNs;
    private float _lagNs;

    private long _seenNs; // the newest sample the tracking has acknowledged
    private long _waitNs; // how long the newest sample has been known to be outstanding
}

// One controller's sensor timestamps mapped onto this machine's clock, for readers
// that overlay its motion onto another controller's stream.
//
// The estimate tracks the trailing minimum of arrival-minus-sample: slow to pull apart
// (a late sample raises no minimum), quick to snap down (one early sample proves the level),
// and bounded upward by floors that refresh once in a while, so a lead that really
// entered mid-run is reabsorbed.
public sealed class SensorClock
{
    private const long WindowNs = 50_000_000; // resolution of the floors' memory
    private const long SlewNsPerSecond = 30_000_000;
    private const long SnapDownNs = 20_000_000;

    // Right after a (re)start the offset follows the floor directly; a level this far
    // above the current offset re-opens the start instead.
    private const long SettleNs = 500_000_000;
    private const long JumpNs = 250_000_000;

    private long _startedNs;
    private long _windowStartNs;
    private long _minNs;
    private long _prevMinNs;
    private long _offsetNs;
    private long _arrivedNs;
    private bool _set;

    public long ToLocal(long sampleNs, long arrivedNs)
    {
        long level = arrivedNs - sampleNs;
        // The first sample, or a level more than 250 ms above the offset, restarts the estimate
        // and takes that level directly.
        if (!_set || level > _offsetNs + JumpNs)
        {
            _set = true;
            _startedNs = _windowStartNs = _arrivedNs = arrivedNs;
            _minNs = _prevMinNs = _offsetNs = level;
            return sampleNs + _offsetNs;
        }

        // Windows rotate every 50 ms of arrival time. The floor below is the minimum of the
        // current and previous windows, so it remembers 50 to 100 ms.
        if (arrivedNs - _windowStartNs >= WindowNs)
        {
            _windowStartNs = arrivedNs;
            _prevMinNs = _minNs;
            _minNs = level;
        }
        else
        {
            _minNs = Math.Min(_minNs, level);
        }

        long floor = Math.Min(_minNs, _prevMinNs);
        // Jump straight to the floor when it is more than 20 ms below the offset, or during the
        // first 500 ms after a start.
        if (_offsetNs - floor > SnapDownNs || arrivedNs - _startedNs < SettleNs)
        {
            _offsetNs = floor;
        }
        else if (arrivedNs > _arrivedNs)
        {
            // Slew is limited to 30 ms per second of arrival time, and gaps longer than one second
            // count as one second. For example, arrivals 10 ms apart move the offset by at most
            // 0.3 ms.
            long slew = Math.Min(arrivedNs - _arrivedNs, 1_000_000_000) * SlewNsPerSecond / 1_000_000_000;
            _offsetNs = floor > _offsetNs ? Math.Min(floor, _offsetNs + slew) : Math.Max(floor, _offsetNs - slew);
        }

        // Out-of-order arrivals never rewind the slew reference.
        _arrivedNs = Math.Max(_arrivedNs, arrivedNs);

        return sampleNs + _offsetNs;
    }

    public void Reset()
    {
        _set = false;
    }
}
