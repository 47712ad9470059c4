/*
 * Tracks per-seat shot and beam-hit counters in a networked match, so the host can compare its own
 * counts with what each guest device reports. Start resets the shared PlayerEntity counters and
 * the last-seen guest values. It subscribes OnSide to side messages only when the net is a
 * NetMatchSession acting as host. Guests call GuestTick, which sends their own counts at most once
 * per second. HostLine formats one summary entry per remote seat.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using MphRead.Entities;

namespace MphRecomp.Multiplayer.Net;

public static class ShotReport
{
    public const byte TypeShots = 4;

    private const int EveryMs = 1000;

    /// <summary>
    /// Last fired and hit counts each guest reported, indexed by seat; -1 means no report has
    /// arrived yet, which Seen prints as "?".
    /// </summary>
    private static readonly int[] _seenFired = new int[16];
    private static readonly int[] _seenHits = new int[16];

    private static IMatchNet? _listening;
    private static long _sentAt;

    public static void Start(IMatchNet net)
    {
        PlayerEntity.ResetNetShots();
        Array.Fill(_seenFired, -1);
        Array.Fill(_seenHits, -1);
        _sentAt = 0;

        // Detaching the previous session first keeps a repeated Start from leaving OnSide attached
        // twice or attached to an old session.
        if (_listening is not null)
        {
            _listening.SideReceived -= OnSide;
            _listening = null;
        }
        if (net is NetMatchSession && net.IsHost)
        {
            net.SideReceived += OnSide;
            _listening = net;
        }
    }

    public static void GuestTick(IMatchNet net, int seat)
    {
        long now = Environment.TickCount64;
        // The unsigned cast turns a negative seat into a large value, so one comparison rejects
        // both negative seats and seats past the array end.
        if (now - _sentAt < EveryMs || (uint)seat >= PlayerEntity.NetShotsFired.Length)
        {
            return;
        }
        _sentAt = now;

        // Layout is byte 0 for the type, bytes 1-4 for shots fired and bytes 5-8 for beam hits,
        // little-endian; 3 fired is written as 03 00 00 00.
        byte[] payload = new byte[9];
        payload[0] = TypeShots;
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(1), PlayerEntity.NetShotsFired[seat]);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(5), PlayerEntity.NetBeamHits[seat]);
        try
        {
            // Errors from a closed or broken connection are swallowed; because _sentAt was already
            // updated, the next attempt comes a full interval later.
            net.SendSide(0, payload);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException
                                      or System.IO.IOException or SocketException)
        {
        }
    }

    private static void OnSide(int fromSeat, byte[] data)
    {
        // Messages that are too short, of another type, or from an out-of-range seat are ignored.
        // Otherwise each report overwrites the previous one.
        if (data.Length < 9 || data[0] != TypeShots || (uint)fromSeat >= _seenFired.Length)
        {
            return;
        }
        _seenFired[fromSeat] = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(1));
        _seenHits[fromSeat] = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(5));
    }

    public static string HostLine(int seats)
    {
        StringBuilder sb = new StringBuilder();
        for (int seat = 0; seat < seats && seat < PlayerEntity.NetShotsFired.Length; seat++)
        {
            if (!PlayerEntity.Players[seat].HostRemote)
            {
                continue;
            }
            if (sb.Length > 0)
            {
                sb.Append("; ");
            }
            sb.Append($"seat {seat}: fired {PlayerEntity.NetShotsFired[seat]} "
                + $"(its device {Seen(_seenFired[seat])}), "
                + $"refused cooldown {PlayerEntity.NetShotsRefused[seat, 0]} gun "
                + $"{PlayerEntity.NetShotsRefused[seat, 1]} none {PlayerEntity.NetShotsRefused[seat, 2]}, "
                + $"beam hits {PlayerEntity.NetBeamHits[seat]} "
                + $"(its device {Seen(_seenHits[seat])})");
            // Shot-event counts are added only when the seat is event-driven or has recorded at
            // least one fired or dropped event.
            if (PlayerEntity.Players[seat].NetShotEventsDriven
                || PlayerEntity.NetShotEventsFired[seat] + PlayerEntity.NetShotEventsDropped[seat] > 0)
            {
                sb.Append($", shot events fired {PlayerEntity.NetShotEventsFired[seat]} "
                    + $"dropped {PlayerEntity.NetShotEventsDropped[seat]}");
            }
        }
        return sb.Length > 0 ? sb.ToString() : "no remote seats";
    }

    private static string Seen(int value) => value >= 0 ? value.ToString() : "?";
}
