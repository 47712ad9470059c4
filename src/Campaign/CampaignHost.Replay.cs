using System.Buffers.Binary;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Campaign;

/// <summary>
/// What a network match's other seats do to the host's match: dropping out and coming back, hits they claim, where
/// they say they are, pickups they claim, their shots and their true aim. Each passes through a member here, which
/// tells its tap (a recording hooks the taps, so each event lands at the step it came in on, as a small record), and
/// a replay hands the same record back to the member that reads it.
/// </summary>
public sealed partial class CampaignHost
{
    public Action<int>? SeatDropTap;
    public Action<int>? SeatRejoinTap;
    /// <summary>The shooter's seat and the hit's record (ReadClaimRecord reads it).</summary>
    public Action<int, byte[]>? ClaimedHitTap;
    public Action<int, byte[]>? ClientPositionTap;
    public Action<int, byte[]>? PickupClaimTap;
    public Action<int, byte[]>? ShotEventTap;
    public Action<int, ushort>? TrueAimTap;

    /// <summary>A hit a guest claimed for its shot and the host applies: rescued when it named no shot the host
    /// saw, upgraded when the host saw it as a body hit.</summary>
    public readonly record struct ClaimedHit(int Shooter, int Shot, int Victim, Vector3 Point, bool Head,
        bool Rescued = false, bool Upgraded = false);

    public void DisconnectSeat(int seat)
    {
        SeatDropTap?.Invoke(seat);
        PlayerEntity.Players[seat].LoadFlags &= ~LoadFlags.Active;
    }

    public void ReconnectSeat(int seat)
    {
        SeatRejoinTap?.Invoke(seat);
        PlayerEntity.Players[seat].LoadFlags |= LoadFlags.Active;
    }

    public void ClaimHit(in ClaimedHit hit)
    {
        // 18 bytes: shot 4, victim 1, point 12, flags 1 (head, rescued, upgraded)
        var record = new byte[18];
        BinaryPrimitives.WriteInt32LittleEndian(record, hit.Shot);
        record[4] = (byte)hit.Victim;
        WriteVector(record.AsSpan(5), hit.Point);
        record[17] = (byte)((hit.Head ? 1 : 0) | (hit.Rescued ? 2 : 0) | (hit.Upgraded ? 4 : 0));
        ClaimedHitTap?.Invoke(hit.Shooter, record);
        PlayerEntity.Players[hit.Shooter].NetClaimHit(hit.Shot, PlayerEntity.Players[hit.Victim], hit.Point, hit.Head);
    }

    public static ClaimedHit ReadClaimRecord(int seat, byte[] record)
        => new(seat, BinaryPrimitives.ReadInt32LittleEndian(record), record[4], ReadVector(record.AsSpan(5)),
            (record[17] & 1) != 0, (record[17] & 2) != 0, (record[17] & 4) != 0);

    /// <summary>Where a guest's own machine has its player: planted there, or only offered.</summary>
    public void TakeClientPosition(int seat, Vector3 at, bool hasSpeed, Vector3? speed, bool plant)
    {
        // the position 12, flags 1 (has speed, plant, speed given), then the speed when one is given
        var record = new byte[speed == null ? 13 : 25];
        WriteVector(record, at);
        record[12] = (byte)((hasSpeed ? 1 : 0) | (plant ? 2 : 0) | (speed != null ? 4 : 0));
        if (speed is { } given)
            WriteVector(record.AsSpan(13), given);
        ClientPositionTap?.Invoke(seat, record);
        PlayerEntity player = PlayerEntity.Players[seat];
        player.Position = at;
        if (speed is { } s)
            player.Speed = s;
        player.NetClientPushes = hasSpeed;
    }

    public void TakeClientPosition(int seat, byte[] record)
        => TakeClientPosition(seat, ReadVector(record), (record[12] & 1) != 0,
            (record[12] & 4) != 0 ? ReadVector(record.AsSpan(13)) : null, (record[12] & 2) != 0);

    public static bool IsPositionRecord(byte[] record)
        => record.Length >= 13 && record.Length == ((record[12] & 4) != 0 ? 25 : 13);

    /// <summary>Gives a pickup to the seat that claimed it; false when it has already gone.</summary>
    public bool ClaimPickup(int seat, ItemInstanceEntity item)
    {
        ushort tag = _items.IdOf(item);
        if (tag == 0 || item.DespawnTimer == 0 || _items.TakenBy(tag) >= 0)
            return false;
        // 13 bytes: the item's type, then where it lies
        var record = new byte[13];
        record[0] = (byte)item.ItemType;
        WriteVector(record.AsSpan(1), item.Position);
        PickupClaimTap?.Invoke(seat, record);
        _items.Took(tag, seat);
        PlayerEntity.HostClaimedPickups.Add((seat, item));
        return true;
    }

    public void ClaimPickupRecord(int seat, byte[] record)
    {
        Vector3 at = ReadVector(record.AsSpan(1));
        if (Scene.Entities.OfType<ItemInstanceEntity>().FirstOrDefault(i => (byte)i.ItemType == record[0] && i.Position == at)
            is { } item)
            ClaimPickup(seat, item);
    }

    /// <summary>A seat's shot events as its own machine fired them: whether they drive its shots, a count, then
    /// each event's 31 bytes.</summary>
    public void SetRemoteShotsRecord(int seat, byte[] record)
    {
        ShotEventTap?.Invoke(seat, record);
        PlayerEntity.Players[seat].NetTakeShotEvents(record[0] != 0, record.AsSpan(2));
    }

    public static bool IsShotRecord(byte[] record) => record.Length >= 2 && record.Length == 2 + record[1] * 31;

    public void SetRemoteTrueAim(int seat, ushort code)
    {
        TrueAimTap?.Invoke(seat, code);
        PlayerEntity.Players[seat].HostTrueAim = code;
    }

    private static void WriteVector(Span<byte> to, Vector3 v)
    {
        BinaryPrimitives.WriteSingleLittleEndian(to, v.X);
        BinaryPrimitives.WriteSingleLittleEndian(to[4..], v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(to[8..], v.Z);
    }

    private static Vector3 ReadVector(ReadOnlySpan<byte> from)
        => new(BinaryPrimitives.ReadSingleLittleEndian(from), BinaryPrimitives.ReadSingleLittleEndian(from[4..]),
            BinaryPrimitives.ReadSingleLittleEndian(from[8..]));
}
