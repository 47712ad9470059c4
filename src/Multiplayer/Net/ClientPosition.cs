/*
 * Checks and applies client-reported body positions on the host, and defines the byte trailer that
 * carries each report after a client's input. The client writes the trailer with WriteTrailer, and
 * the host finds and parses it with TrailerLength and ReadTrailer. On the host, HostStep runs over
 * the seats and records every move the host itself makes to a body. HostOffer then judges each
 * report against that record, the body's state and the movement rules, and hands believed points
 * to the CampaignHost. HostPin and HostHold replant the last believed point on later frames. All
 * of this shares the static per-seat array, which Start or TookOver resets. A report is never
 * believed for a seat until HostStep has seen it at least once.
 */
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using OpenTK.Mathematics;

namespace MphRecomp.Multiplayer.Net;

// A client's own motion, for its body on the host.
//
// The client appends where its body stands to each input. The host believes the report only
// when nothing it did to the body since then makes the report stale, the body is alive, free
// and in the reported form, and the move stays within one move's limit, a slowly refilling
// budget and clear of walls. Ranges set by feel.

public static class ClientPosition
{
    /// <summary>
    /// The trailer is 18 bytes: one mark byte, a 4-byte basis frame, three 4-byte floats for the
    /// position, and one flag byte. TrailerMax adds three more floats for the speed, which makes
    /// 30.
    /// </summary>
    public const int TrailerSize = 18;
    // the length with the speed appended: only when the client sent one
    public const int TrailerMax = 30;
    /// <summary>
    /// The leading byte that TrailerLength and ReadTrailer test to tell a trailer from plain input
    /// bytes.
    /// </summary>
    private const byte TrailerMark = 0x50;
    /// <summary>
    /// Serves both as the cap on a single move and as the ceiling of the refilling budget in
    /// HostOffer and HostPin.
    /// </summary>
    public static float Limit { get; set; } = 4.0f;        // world units, one move
    /// <summary>
    /// The budget drains by this amount divided by 60 for every host frame that passes.
    /// </summary>
    public static float LeakPerSecond { get; set; } = 1.5f; // wu/s of limit not yet spent
    public static bool Pin { get; set; } = false;          // bench: plant the reported position and pin it afterwards
    public static bool Hold { get; set; } = false;         // bench: also after the report stops
    // What the pin plants beyond the last report.
    public static int PinAfterMode = 1;                    // 0 none, 1 last + Gap, 2 last + Gap at the body's own height
    /// <summary>
    /// HostHold compares this against the frames since LastPinFrame.
    /// </summary>
    private const int HoldFrames = 30;                     // half a second
    /// <summary>
    /// The pin path measures a speed only when the two reports are 1 to 4 sequence numbers apart.
    /// </summary>
    private const int MaxReportGap = 4;                    // reports apart that a measured speed may span
    /// <summary>
    /// Indexed by the Move enum's order, so the two must stay in step for HostLine's labels.
    /// </summary>
    private static readonly string[] MoveNames =
        { "push", "pad", "body", "respawn/teleport", "form", "drone", "frozen", "death" };
    /// <summary>
    /// Seat slots are created lazily. Every loop is also capped by PlayerEntity.MaxPlayers.
    /// </summary>
    private static readonly SeatState[] _seats = new SeatState[16];
    /// <summary>
    /// Set only by Start or TookOver. While it is false, every host entry point returns at once.
    /// </summary>
    private static bool _on;

    // The fastest per-frame speed the pin rides.
    private const float SpeedMax = 3.0f;
    // Speed values agreeing to this many units a frame are one following action.
    private const float SpeedAgree = 0.25f;

    // Appends the position report to an input; 0 when there is none to send.
    public static int WriteTrailer(Span<byte> d, in NetInput input)
    {
        // A basis of 0 means there is no report. A buffer too small for the base trailer gets
        // nothing written, and the caller is told 0 bytes.
        if (input.ReportBasis == 0 || d.Length < TrailerSize)
            return 0;
        d[0] = TrailerMark;
        // Layout: byte 0 is the mark, bytes 1–4 hold the basis, bytes 5–16 hold X, Y and Z, and
        // byte 17 holds the flags (bit 0 is alt form, bit 1 means a speed follows).
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(d[1..], input.ReportBasis);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(d[5..], input.Report.X);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(d[9..], input.Report.Y);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(d[13..], input.Report.Z);
        d[17] = (byte)(input.ReportAlt ? 1 : 0);
        // Without a pushed speed, or without room for it, the 18-byte form goes out with bit 1
        // clear, so the reader stops at 18.
        if (!input.ReportPushes || d.Length < TrailerMax)
            return TrailerSize;
        // Bit 1 tells TrailerLength and ReadTrailer that the 12 speed bytes follow.
        d[17] |= 2;
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(d[TrailerSize..], input.ReportSpeed.X);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(d[22..], input.ReportSpeed.Y);
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(d[26..], input.ReportSpeed.Z);
        return TrailerMax;
    }

    // Where the move's input ends - 0 when there is no trailer.
    public static int TrailerLength(ReadOnlySpan<byte> d) =>
        d.Length >= TrailerSize && d[0] == TrailerMark
            ? (d[17] & 2) != 0 && d.Length >= TrailerMax
                ? TrailerMax
                : TrailerSize
            : 0;

    /// <summary>
    /// Leaves input as it was when there is no mark. ReportPushes and ReportSpeed are written only
    /// when the speed part is present; otherwise their incoming values stand.
    /// </summary>
    public static void ReadTrailer(ReadOnlySpan<byte> d, ref NetInput input)
    {
        if (d.Length < TrailerSize || d[0] != TrailerMark)
            return;
        input.ReportBasis = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(d[1..]);
        input.Report = new Vector3(
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(d[5..]),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(d[9..]),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(d[13..]));
        input.ReportAlt = (d[17] & 1) != 0;
        if ((d[17] & 2) != 0 && d.Length >= TrailerMax)
        {
            input.ReportPushes = true;
            input.ReportSpeed = new Vector3(
                System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(d[TrailerSize..]),
                System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(d[22..]),
                System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(d[26..]));
        }
    }

    // On for a hosted network session unless the match turns it off.
    public static void Start(IMatchNet net, MphRecomp.Campaign.CampaignHost host)
    {
        // Dropping every seat also clears the counters, the budgets and any pending pin or hold.
        Array.Clear(_seats);
        // Only the host of a NetMatchSession turns this on. A null Match counts as allowed.
        _on = net is NetMatchSession && net.IsHost && (host.Match?.ClientPosition ?? true);
    }

    // After a takeover this process is the host.
    public static void TookOver(MphRecomp.Campaign.CampaignHost host)
    {
        Array.Clear(_seats);
        // Unlike Start, this checks neither the session type nor the host flag.
        _on = host.Match?.ClientPosition ?? true;
    }

    // Per-seat bookkeeping: what arrived, what was believed, what was refused and why, and
    // what the host did to the body itself.
    private sealed class SeatState
    {
        /// <summary>
        /// Set by HostStep the first time it visits the seat. Until then, HostOffer refuses every
        /// report as Missed.
        /// </summary>
        public bool Seen;
        /// <summary>
        /// The host frame of the last host-made move. A report whose basis is older than this
        /// predates that move.
        /// </summary>
        public uint LastMoveTick;
        /// <summary>
        /// Starts as Respawn, so misses before the first HostStep are charged to respawn.
        /// </summary>
        public Move LastMove = Move.Respawn;
        /// <summary>
        /// A copy of the body's NetHostMoves counter, so HostStep can detect a change.
        /// </summary>
        public int Moves;
        public int AimEpoch;
        public bool Alt, Morphing, Dead, Frozen, Half, Seated;
        public int Inputs, Reports, Accepted;
        public double MovedSum, LagSum;
        public float MovedMax;
        public readonly int[] Refused = new int[(int)Refusal.Count];
        public readonly int[] Missed = new int[(int)Move.Count];
        public readonly int[] MovesBy = new int[(int)Move.Count];

        // the movement budget: up to Limit, refilled at LeakPerSecond
        public float Budget;
        /// <summary>
        /// The host frame at which Budget was last charged; the drain is measured from it.
        /// </summary>
        public long BudgetFrame;
        // the pin: the last believed point and the host frame it was set, and the report before it
        public int PrevSeq = -1;
        public Vector3 PrevReport, LastPin;
        /// <summary>
        /// A LastPinFrame of -1 means there is no point to hold. HostHold and HostPin set it there
        /// to cancel.
        /// </summary>
        public long LastPinFrame = -1;
        public bool PinAfter, HoldAfter;
        public Vector3 Gap;                                // the measured speed planted beyond the last report
        public int Pins, Holds, Snaps;
    }

    // Every move the host can make to this body's position or state.
    private enum Move { Push, Pad, Body, Respawn, Form, Drone, Frozen, Death, Count }
    /// <summary>
    /// The order indexes the Refused array, and Count sizes it.
    /// </summary>
    private enum Refusal { Missed, Bad, Dead, Frozen, Morphing, Form, Seat, Far, Wall, Budget, Count }

    // One seat's report on the host side: taken if it may stand, else counted under the
    // Refusal it turns back for.
    public static void HostOffer(MphRecomp.Campaign.CampaignHost host, int seat, in NetInput input)
    {
        // Reports for seats outside both the slot array and the player range are ignored without
        // being counted.
        if (!_on || seat < 0 || seat >= _seats.Length || seat >= PlayerEntity.MaxPlayers)
            return;
        // Created on first contact, so even seats that only send inputs are counted.
        var st = _seats[seat] ??= new SeatState();
        st.Inputs++;
        if (input.ReportBasis == 0)
            return; // an older client, or its first frame: nothing to believe
        st.Reports++;
        var p = PlayerEntity.Players[seat];
        var at = input.Report;
        // Under FruitySync the whole judgement is done by FruityOffer instead.
        if (FruitySync.On)
        {
            FruityOffer(host, seat, st, p, at, input);
            return;
        }
        Refusal? turned = null;
        // Refused as Bad when the body is not host-remote, any coordinate is NaN or infinite, or
        // the basis frame is still in the future.
        if (!p.HostRemote || !float.IsFinite(at.X) || !float.IsFinite(at.Y) || !float.IsFinite(at.Z)
            || input.ReportBasis > host.Frame)
        {
            turned = Refusal.Bad;
        }
        else if (!st.Seen || input.ReportBasis < st.LastMoveTick)
        {
            // Anything the host did to this body since the report was taken is a later move
            // the client never saw, whatever the report says: stale, and counted as such.
            turned = Refusal.Missed;
            // The miss is charged to the kind of host move that made the report stale.
            st.Missed[(int)st.LastMove]++;
        }
        else if (p.Health == 0 || !p.LoadFlags.TestFlag(LoadFlags.Loaded)
            || !p.LoadFlags.TestFlag(LoadFlags.Exists))
        {
            turned = Refusal.Dead;
        }
        else if (p.NetFrozen || p.ParalyzerStunned)
        {
            turned = Refusal.Frozen;
        }
        else if (p.IsMorphing || p.IsUnmorphing)
        {
            turned = Refusal.Morphing;
        }
        else if (p.IsAltForm != input.ReportAlt)
        {
            // The body changed form without the report saying so: defer to the host.
            turned = Refusal.Form;
        }
        else if (p.HostSeated)
        {
            // Seated on the host: where the body stands is the host's question.
            turned = Refusal.Seat;
        }
        else
        {
            var off = at - p.Position;
            float moved = off.Length;
            // The budget after draining. For example, with Budget 3.0 charged at frame 100 and now
            // frame 140: 3.0 − 1.5·40/60 = 2.0. A move of 1.5 then totals 3.5 ≤ 4 and is taken; a
            // move of 2.5 totals 4.5 and is refused as Budget.
            float budget = MathF.Max(0, st.Budget - LeakPerSecond * (host.Frame - st.BudgetFrame) / 60f);
            // Checked in order: a single move over Limit is Far before the budget is even
            // considered.
            if (moved > Limit)
                turned = Refusal.Far;
            else if (budget + moved > Limit)
                turned = Refusal.Budget;
            else if (moved > 0.05f && Blocked(host, p, off))
                turned = Refusal.Wall;
            else
            {
                // The accepted move is charged to the drained budget, and the drain restarts from
                // this frame.
                st.Budget = budget + moved;
                st.BudgetFrame = host.Frame;
                st.Accepted++;
                st.MovedSum += moved;
                st.MovedMax = MathF.Max(st.MovedMax, moved);
                // Adds how many frames old the report's basis was, for HostLine's average.
                st.LagSum += host.Frame - input.ReportBasis;

                var speed = input.ReportSpeed;
                bool hasSpeed = input.ReportPushes && float.IsFinite(speed.X)
                    && float.IsFinite(speed.Y) && float.IsFinite(speed.Z);
                // Without Pin, the point is handed over unplanted, carrying the client's speed if
                // it sent a finite one.
                if (!Pin)
                    host.TakeClientPosition(seat, at, hasSpeed, hasSpeed ? speed : null, plant: false);
                else
                {
                    // The speed measured between this report and the last one, against the
                    // host's own vertical speed.
                    Vector3? measured = null;
                    // Example: PrevSeq 10, Seq 12 and a move of (2,0,0) give dt 2 and step
                    // (1,0,0). That is within SpeedMax, so measured becomes (1, the body's own Y
                    // speed, 0).
                    int dt = input.Seq - st.PrevSeq;
                    if (st.PrevSeq >= 0 && dt >= 1 && dt <= MaxReportGap)
                    {
                        var step = (at - st.PrevReport) / dt;
                        if (step.Length <= SpeedMax)
                            measured = new Vector3(step.X, p.Speed.Y, step.Z);
                    }
                    // Updated whether or not a speed was measured, so the next step is taken from
                    // this report.
                    st.PrevReport = at;
                    st.PrevSeq = input.Seq;
                    Vector3? after = measured;
                    // Example: a client speed of (1,0,0) against a measured X of 1.2 differs by
                    // 0.2 ≤ 0.25, so the client's horizontal speed is used. Against a measured X
                    // of 1.5 the difference is 0.5, so the measured speed stays.
                    if (hasSpeed && speed.Length <= SpeedMax)
                    {
                        // The client's own speed wins after a push; without one, its horizontal
                        // part stands unless the measured step disagrees with it.
                        if (host.PushRecent(seat))
                            after = speed;
                        else
                        {
                            var last = measured.GetValueOrDefault();
                            if (measured == null
                                || new Vector2(speed.X - last.X, speed.Z - last.Z).Length <= SpeedAgree)
                                after = new Vector3(speed.X, p.Speed.Y, speed.Z);
                        }
                    }
                    st.LastPin = at;
                    st.LastPinFrame = host.Frame;
                    // HostPin plants again next frame only when a speed was measured. Gap is the
                    // one-frame step added to the point.
                    st.PinAfter = measured != null;
                    st.Gap = measured ?? Vector3.Zero;
                    host.TakeClientPosition(seat, at, hasSpeed, after, plant: true);
                }
            }
        }
        // At most one refusal is counted per report, the first check that failed.
        if (turned != null)
        {
            var turn = turned.GetValueOrDefault();
            st.Refused[(int)turn]++;
        }
    }

    // Reports beyond this on any axis are refused.
    private const float FruityBound = 100000.0f;
    // A report further than this from the previous one is a discontinuity, not a move.
    private const float FruitySnap = 15.0f;
    // The largest speed derived from two reports.
    private const float FruitySpeedMax = 5.0f;
    /// <summary>
    /// The divisor is capped at 8 frames. For example, a move of (8,0,0) across a gap of 16 gives a
    /// speed of 1 per frame, not 0.5.
    /// </summary>
    private const int FruityMaxApart = 8; // frames a report's speed reaches over
    // Host moves that make an older report stale under the position sync.
    private static bool FruityLife(Move m) =>
        m is Move.Respawn or Move.Form or Move.Drone or Move.Death;

    private static void FruityOffer(MphRecomp.Campaign.CampaignHost host, int seat, SeatState st,
        PlayerEntity p, Vector3 at, in NetInput input)
    {
        Refusal? turned = null;
        // Beyond the checks in HostOffer, this also refuses coordinates at or past FruityBound and
        // a report of exactly the origin.
        if (!p.HostRemote || !float.IsFinite(at.X) || !float.IsFinite(at.Y) || !float.IsFinite(at.Z)
            || MathF.Abs(at.X) >= FruityBound || MathF.Abs(at.Y) >= FruityBound || MathF.Abs(at.Z) >= FruityBound
            || at == Vector3.Zero || input.ReportBasis > host.Frame)
        {
            turned = Refusal.Bad;
        }
        else if (!st.Seen || input.ReportBasis < st.LastMoveTick && FruityLife(st.LastMove))
        {
            turned = Refusal.Missed;
            st.Missed[(int)st.LastMove]++;
        }
        else if (p.Health == 0 || !p.LoadFlags.TestFlag(LoadFlags.Loaded)
            || !p.LoadFlags.TestFlag(LoadFlags.Exists))
        {
            turned = Refusal.Dead;
        }
        else if (p.NetFrozen || p.ParalyzerStunned)
        {
            turned = Refusal.Frozen;
        }
        else if (p.IsAltForm != input.ReportAlt)
        {
            turned = Refusal.Form;
        }
        else if (p.HostSeated)
        {
            turned = Refusal.Seat;
        }
        // Refusals return early. An accepted report then faces no Far, budget or wall checks and
        // charges no budget.
        if (turned != null)
        {
            var turn = turned.GetValueOrDefault();
            st.Refused[(int)turn]++;
            return;
        }

        float moved = (at - p.Position).Length;
        st.Accepted++;
        st.MovedSum += moved;
        st.MovedMax = MathF.Max(st.MovedMax, moved);
        st.LagSum += host.Frame - input.ReportBasis;

        // The speed the host should simulate the body at: the span between the last two
        // reports over the frames between them. Zero when there is no last point, so the body
        // holds still until a span exists.
        var speed = Vector3.Zero;
        int dt = input.Seq - st.PrevSeq;
        if (st.PrevSeq >= 0 && dt >= 1)
        {
            var delta = at - st.PrevReport;
            // A jump over 15 units is counted as a snap, and the speed stays zero for this report.
            if (delta.Length > FruitySnap)
                st.Snaps++; // too far to be a move: a discontinuity
            else
            {
                speed = delta / MathF.Min(dt, FruityMaxApart);
                // Clamped by length while keeping the direction. For example, a step of (6,0,8)
                // has length 10 and becomes (3,0,4).
                if (speed.Length > FruitySpeedMax)
                    speed = speed.Normalized() * FruitySpeedMax;
            }
        }
        st.PrevReport = at;
        st.PrevSeq = input.Seq; // a newer point even when the span was skipped

        st.LastPin = at;
        st.LastPinFrame = host.Frame;
        // Always set, so HostPin runs for this seat on the next frame.
        st.PinAfter = true;
        var inSpeed = input.ReportSpeed;
        bool hasSpeed = input.ReportPushes && float.IsFinite(inSpeed.X)
            && float.IsFinite(inSpeed.Y) && float.IsFinite(inSpeed.Z);
        // The speed passed on is the one derived from the two reports, not the client's. Only the
        // flag comes from the client.
        host.TakeClientPosition(seat, at, hasSpeed, speed, plant: true);
    }

    // The host's own pin: the frame after a believed report (or a hold), the body is planted at
    // the last believed point, under the same limit, budget and wall rules as a report.
    public static void HostPin(MphRecomp.Campaign.CampaignHost host)
    {
        // Expected once per host frame. It spends the pin or hold flags that HostOffer and
        // HostHold set.
        if (!_on) return;
        for (int seat = 0; seat < _seats.Length && seat < PlayerEntity.MaxPlayers; seat++)
        {
            var st = _seats[seat];
            if (st == null || (!st.PinAfter && !st.HoldAfter)
                || PlayerEntity.Players.Count <= seat)
                continue;
            var p = PlayerEntity.Players[seat];
            bool hold = st.HoldAfter;
            // Cleared before any check, so each believed point or hold drives at most one pin,
            // even when the pin is then skipped.
            st.PinAfter = st.HoldAfter = false; // this point is spent
            if (FruitySync.On)
            {
                // Under the position sync the pin only records where the body stands.
                if (st.LastMoveTick > st.LastPinFrame && FruityLife(st.LastMove))
                    st.LastPinFrame = -1;
                else if (!hold)
                {
                    st.LastPin = p.Position;
                    st.LastPinFrame = host.Frame;
                    st.Pins++;
                }
            }
            else if (st.LastMoveTick > st.LastPinFrame)
            {
                // Any move the host made since the point was believed ends the pin.
                st.LastPinFrame = -1;
            }
            else if (p.HostRemote && p.Health != 0 && p.LoadFlags.TestFlag(LoadFlags.Exists)
                && !p.NetFrozen && !p.ParalyzerStunned && !p.IsMorphing && !p.IsUnmorphing
                && !p.HostSeated)
            {
                // A hold replants the exact last point. A pin plants one measured step beyond it.
                var planted = hold ? st.LastPin : st.LastPin + st.Gap;
                // Mode 0 plants nothing beyond the report, and the flags are already spent.
                if (!hold && PinAfterMode == 0)
                    continue;
                if (!hold && PinAfterMode == 2)
                    planted.Y = p.Position.Y; // ride the point, keep the real height
                var off = planted - p.Position;
                float moved = off.Length;
                // A non-finite or over-limit distance skips this frame's pin.
                if (!float.IsFinite(moved) || moved > Limit)
                    continue;
                // Only a forward pin is held to the budget and the wall sweep. It reads the budget
                // without charging it, and it moves LastPin so a later hold plants at the advanced
                // point.
                if (!hold)
                {
                    float budget = MathF.Max(0, st.Budget - LeakPerSecond * (host.Frame - st.BudgetFrame) / 60f);
                    if (budget + moved > Limit || moved > 0.05f && Blocked(host, p, off))
                        continue;
                    st.LastPin = planted;
                    st.LastPinFrame = host.Frame;
                }
                // A hold zeroes horizontal speed and keeps the body's vertical speed. A pin passes
                // no speed.
                host.PinNow(seat, planted, hold ? new Vector3(0, p.Speed.Y, 0) : null);
                st.Pins++;
            }
        }
    }

    // Hold: keeps the body at the last believed point for up to HoldFrames after the reports
    // stop, under the same life and state checks as the pin.
    public static bool HostHold(MphRecomp.Campaign.CampaignHost host, int seat)
    {
        // Holds happen only when the Hold bench switch is on and FruitySync is off.
        if (!_on || !Hold || FruitySync.On
            || seat < 0 || seat >= _seats.Length || seat >= PlayerEntity.MaxPlayers
            || PlayerEntity.Players.Count <= seat)
            return false;
        var st = _seats[seat];
        var p = PlayerEntity.Players[seat];
        // LastPinFrame is not advanced by the hold itself, so the window runs from the last
        // believed point. For example, a point pinned at frame 500 is held through frame 530 and
        // released at frame 531.
        if (st == null || st.LastPinFrame < 0 || host.Frame - st.LastPinFrame > HoldFrames || !p.HostRemote)
            return false;
        // Any host move after the last pin ends the hold for good, by clearing LastPinFrame.
        if (st.LastMoveTick > st.LastPinFrame && (!FruitySync.On || FruityLife(st.LastMove)))
        {
            st.LastPinFrame = -1;
            return false;
        }
        if (p.Health == 0 || !p.LoadFlags.TestFlag(LoadFlags.Exists) || p.NetFrozen
            || p.ParalyzerStunned || p.IsMorphing || p.IsUnmorphing || p.HostSeated)
        {
            return false;
        }
        host.TakeClientPosition(seat, st.LastPin, p.NetClientPushes, new Vector3(0, p.Speed.Y, 0), plant: true);
        // Makes HostPin replant the same point on the next frame as well.
        st.HoldAfter = true;
        st.Holds++;
        return true;
    }

    /// <summary>
    /// Sweeps the collision sphere's centre along the offset through the host's scene. It returns
    /// true when CheckBetweenPoints reports something in between.
    /// </summary>
    private static bool Blocked(MphRecomp.Campaign.CampaignHost host, PlayerEntity p, Vector3 off)
    {
        var from = p.Volume.SpherePosition;
        CollisionResult _ = default;
        return CollisionDetection.CheckBetweenPoints(from, from + off, TestFlags.Unk13, host.Scene, ref _);
    }

    // Settle the host's own moves: any change to a body's move counter, form, state or life
    // since the last frame is recorded, so an older report is known to be stale.
    public static void HostStep(MphRecomp.Campaign.CampaignHost host)
    {
        if (!_on || host.Match == null)
            return;
        // Covers only seats present in the match, within both limits.
        int n = Math.Min(Math.Min(host.Match.Players.Count, PlayerEntity.MaxPlayers), _seats.Length);
        for (int seat = 0; seat < n; seat++)
        {
            var p = PlayerEntity.Players[seat];
            if (!p.HostRemote) continue;
            var st = _seats[seat] ??= new SeatState();
            bool alt = p.IsAltForm;
            bool morphing = p.IsMorphing || p.IsUnmorphing;
            bool dead = p.Health == 0 || !p.LoadFlags.TestFlag(LoadFlags.Loaded) || !p.LoadFlags.TestFlag(LoadFlags.Exists);
            bool frozen = p.NetFrozen || p.ParalyzerStunned;
            bool half = p.Flags2.TestFlag(PlayerFlags2.Halfturret);
            bool seated = p.HostSeated;
            Move? moved = null;
            // Later checks overwrite earlier ones, so the last kind wins. For example, a body that
            // dies and changes form in the same frame records Death.
            if (p.NetHostMoves != st.Moves)
                moved = p.NetHostMoveKind switch { NetHostMove.Pad => Move.Pad, NetHostMove.Body => Move.Body, _ => Move.Push };
            if (alt != st.Alt || morphing != st.Morphing)
                moved = Move.Form;
            if (half != st.Half)
                moved = Move.Drone;
            if (frozen != st.Frozen)
                moved = Move.Frozen;
            // A new aim epoch, a change in seating, or the seat's first visit all count as a
            // respawn.
            if (p.NetAimEpoch != st.AimEpoch || seated != st.Seated || !st.Seen)
                moved = Move.Respawn;
            if (dead != st.Dead)
                moved = dead ? Move.Death : Move.Respawn;
            if (moved != null)
            {
                var move = moved.GetValueOrDefault();
                // The body was reset since any older report: the next report must stand alone
                st.LastMoveTick = (uint)host.Frame;
                st.LastMove = move;
                // The seat's first recorded move is not tallied in MovesBy.
                if (st.Seen)
                    st.MovesBy[(int)move]++; // the very first one is the joining client's own seed
            }
            st.Seen = true;
            st.Moves = p.NetHostMoves;
            st.AimEpoch = p.NetAimEpoch;
            st.Alt = alt;
            st.Morphing = morphing;
            st.Dead = dead;
            st.Frozen = frozen;
            st.Half = half;
            st.Seated = seated;
        }
    }

    // The telemetry line - what the host has believed, what it refused and why,
    // and what it did to the body itself.
    public static string HostLine()
    {
        // HostLine reads the counters without changing them. It is "off" when the feature is
        // disabled.
        if (!_on)
            return "off";
        var text = new System.Text.StringBuilder();
        for (int seat = 0; seat < _seats.Length; seat++)
        {
            var st = _seats[seat];
            // Seats with no inputs at all are left out of the line.
            if (st == null || st.Inputs == 0)
                continue;
            int refused = 0;
            foreach (int r in st.Refused)
                refused += r;
            var turns = st.Refused;
            if (text.Length > 0)
                text.Append("; ");
            text.Append($"seat {seat}: inputs {st.Inputs}, reports {st.Reports}, accepted {st.Accepted}");
            if (st.Accepted > 0)
                text.Append($" (moved avg {st.MovedSum / st.Accepted:0.000} max {st.MovedMax:0.00}, " +
                    $"basis {st.LagSum / st.Accepted:0.0} frames old)");
            // Each refusal reason is listed by its Refusal index, and the missed count is broken
            // down by the kind of host move that caused it.
            text.Append($", refused {refused} (missed a host move {turns[(int)Refusal.Missed]} " +
                $"[{Kinds(st.Missed)}], bad {turns[(int)Refusal.Bad]}, dead {turns[(int)Refusal.Dead]}, " +
                $"frozen {turns[(int)Refusal.Frozen]}, morphing {turns[(int)Refusal.Morphing]}, " +
                $"form {turns[(int)Refusal.Form]}, seat {turns[(int)Refusal.Seat]}, " +
                $"far {turns[(int)Refusal.Far]}, wall {turns[(int)Refusal.Wall]}, budget {turns[(int)Refusal.Budget]}); " +
                $"host moves [{Kinds(st.MovesBy)}]; pins {st.Pins}, held frames {st.Holds}" +
                (FruitySync.On ? $", snaps {st.Snaps}" : ""));
        }
        // On, but no seat has sent an input yet.
        return text.Length > 0 ? text.ToString() : "no reports";
    }

    /// <summary>
    /// Pairs each Move name with its count, in enum order. The array must be Move.Count long.
    /// </summary>
    private static string Kinds(int[] counts)
    {
        var text = new System.Text.StringBuilder();
        for (int m = 0; m < (int)Move.Count; m++)
        {
            if (text.Length > 0)
                text.Append(", ");
            text.Append($"{MoveNames[m]} {counts[m]}");
        }
        return text.ToString();
    }
}
