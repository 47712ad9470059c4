namespace MphRecomp.Online.Voice;

/// <summary>
/// How much a heard voice turns the music down, smoothed.
///
/// <para>A voice has to be heard for <see cref="OnsetMs"/> before anything goes down; the
/// music then goes down to <see cref="DuckGain"/> over <see cref="AttackMs"/>, and once
/// nobody has been heard for <see cref="HoldMs"/> it comes back up over
/// <see cref="ReleaseMs"/>.</para>
/// </summary>
public sealed class DuckEnvelope
{
    public const float DuckGain = 0.15f;
    public const int OnsetMs = 350;
    public const int HoldMs = 900;
    public const int AttackMs = 250;
    public const int ReleaseMs = 900;

    /// <summary>
    /// What the talker's own player plays drops to, and how fast: no onset, a short hold
    /// past the end of each line, and a quicker attack and release.
    /// </summary>
    public const float SelfDuckGain = 0.08f;
    public const int SelfHoldMs = 250;
    public const int SelfAttackMs = 80;
    public const int SelfReleaseMs = 600;

    /// <summary>
    /// A gap between steps longer than this, such as a stall, moves the gain by at most 60 ms'
    /// worth, so a hitch never drops or restores the music in one jump.
    /// </summary>
    private const int DeltaCapMs = 60;

    private readonly float _duckGain;
    private readonly int _onsetMs, _holdMs, _attackMs, _releaseMs;
    private float _gain = 1;
    private long _lastMs;
    private long _heardSince;
    private long _lastHeard;
    private bool _down;

    public DuckEnvelope() : this(DuckGain, OnsetMs, HoldMs, AttackMs, ReleaseMs) { }

    public DuckEnvelope(float duckGain, int onsetMs, int holdMs, int attackMs, int releaseMs)
    {
        _duckGain = duckGain;
        _onsetMs = onsetMs;
        _holdMs = holdMs;
        _attackMs = attackMs;
        _releaseMs = releaseMs;
    }

    /// <summary>The envelope for the player that is doing the talking.</summary>
    public static DuckEnvelope Self() =>
        new DuckEnvelope(SelfDuckGain, 0, SelfHoldMs, SelfAttackMs, SelfReleaseMs);

    public float Gain => _gain;

    /// <summary>
    /// Advance to a moment and answer what the music's volume is then.
    /// <paramref name="heard"/> is whether anyone is being listened to, and
    /// <paramref name="enabled"/> whether the feature is switched on at all — switching it off
    /// lets the music come back up.
    /// </summary>
    public float Step(long nowMs, bool heard, bool enabled)
    {
        // The first step only sets the clock (dt 0). A clock that goes backwards gives 0, not a
        // negative move.
        long dt = _lastMs == 0 ? 0 : Math.Clamp(nowMs - _lastMs, 0, DeltaCapMs);
        _lastMs = nowMs;
        if (!enabled)
        {
            _heardSince = 0;
            _down = false;
        }
        else if (heard)
        {
            // Zero stands for "not being heard", and the onset is measured from the first heard
            // step.
            if (_heardSince == 0)
            {
                _heardSince = nowMs;
            }
            _lastHeard = nowMs;
            if (nowMs - _heardSince >= _onsetMs)
            {
                _down = true;
            }
        }
        else
        {
            _heardSince = 0;
            // The hold counts from the last heard step, so a short pause mid-sentence keeps the
            // music down.
            if (_down && nowMs - _lastHeard >= _holdMs)
            {
                _down = false;
            }
        }
        // Example with the defaults: dipped is 0.85, so a 20 ms step moves the gain 0.85 × 20 /
        // 250 = 0.068 down, about 250 ms from 1 to 0.15. Going up moves 0.85 × 20 / 900 ≈ 0.019
        // per step.
        float dipped = 1 - _duckGain;
        _gain = _down
            ? Math.Max(_duckGain, _gain - dipped * dt / _attackMs)
            : Math.Min(1, _gain + dipped * dt / _releaseMs);
        return _gain;
    }
}
