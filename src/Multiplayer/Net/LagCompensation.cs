using OpenTK.Mathematics;
using MphRead.Entities;

namespace MphRecomp.Multiplayer.Net;

public sealed class LagCompensation
{
    // Lag-compensation history.  Rolling 128-frame buffer of each seat's
    // origin, epoch and liveness, so a shot can resolve against where the
    // target was the frame the shooter aimed rather than where it is after
    // the shot's latency.
    private const int Size = 128;
    public static int MaxRewind { get; set; } = 45;

    /// <summary>Useful rewinds actually produced -- tests and diagnostics.</summary>
    public int Shifted { get; private set; }

    private struct Entry
    {
        public long Frame;
        public Vector3 Position;
        public int Epoch;
        public bool Up;
    }

    private Entry[,] _hist = new Entry[Size, 4];
    private long _frame = -1;

    public void Record(long frame)
    {
        int max = PlayerEntity.MaxPlayers;
        // Keep it in step with MaxPlayers if the roster is ever raised.
        if (_hist.GetLength(1) < max)
        {
            // Resizing drops all history, so shifts return zero until frames are recorded again.
            _hist = new Entry[Size, max];
        }
        // Frame 130 lands in slot 2, overwriting frame 2.
        int index = (int)(frame % Size);
        for (int i = 0; i < max; i++)
        {
            var p = PlayerEntity.Players[i];
            _hist[index, i] = new Entry
            {
                Frame = frame,
                Position = p.Position,
                Epoch = p.NetAimEpoch,
                Up = p.Health > 0,
            };
        }
        _frame = frame;
    }

    /// <summary>
    /// The position shift to overlay on `target` for a shot `shooter` fired,
    /// or zero when no usable rewind is held.
    /// </summary>
    public Vector3 Shift(PlayerEntity shooter, PlayerEntity target)
    {
        int rewind = Math.Min(shooter.HostLagRewind, MaxRewind);
        int slot = target.SlotIndex;
        if (rewind <= 0 || _frame < 0 || (slot < 0 || slot >= _hist.GetLength(1))) return Vector3.Zero;
        long frame = _frame - rewind;
        if (frame < 0) return Vector3.Zero;
        // The buffer is a ring, so this slot may hold a frame 128 or more newer or older, or a
        // never-written entry with Frame 0 and Up false; the checks below reject those.
        ref Entry past = ref _hist[(int)(frame % Size), slot];
        // Comparing the epoch refuses the shift unless the rewound body is
        // the one the shot is aimed at.
        if (frame < 0 || past.Frame != frame || !past.Up || past.Epoch != target.NetAimEpoch) return Vector3.Zero;
        // Past minus current: a target at (0,0,10) then and (0,0,14) now gives (0,0,-4).
        Vector3 shift = past.Position - target.Position;
        if (shift == Vector3.Zero)
        {
            return Vector3.Zero;
        }
        // Counts only non-zero shifts.
        Shifted++;
        return shift;
    }

    /// <summary>
    /// The position a seat had at an absolute frame, for callers that resolve
    /// against a body other than a live entity.  Fails rather than guesses.
    /// </summary>
    public bool TryPositionAt(int seat, long frame, out Vector3 position)
    {
        position = default;
        int max = _hist.GetLength(1);
        if (frame < 0 || frame > _frame || seat < 0 || seat >= max) return false;
        ref Entry e = ref _hist[(int)(frame % Size), seat];
        if (e.Frame != frame || !e.Up) return false;
        position = e.Position;
        return true;
    }

    /// <summary>
    /// The position and epoch a seat carried at an absolute frame.  Fails when
    /// the frame is outside the buffer or the seat was down.
    /// </summary>
    public bool TryPoseAt(int seat, long frame, out Vector3 position, out int epoch)
    {
        epoch = 0;
        if (!TryPositionAt(seat, frame, out position)) return false;
        // TryPositionAt already matched this slot's frame, so the epoch belongs to that frame.
        epoch = _hist[(int)(frame % Size), seat].Epoch;
        return true;
    }

    /// <summary>The rewind a shot earns: arrival minus when it was aimed.</summary>
    public static int RewindFor(long frame, uint viewTick)
    {
        // A zero view tick yields no rewind.
        if (viewTick == 0) return 0;
        // Frame 1000 with tick 980 gives 20; a tick ahead of the frame gives 0; tick 900 caps at
        // MaxRewind.
        return (int)Math.Clamp(frame - viewTick, 0, MaxRewind);
    }
}
