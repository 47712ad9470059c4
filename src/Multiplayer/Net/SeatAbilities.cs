/*
 * Carries each seat's ability state from host to clients. Capture samples the host's seats into
 * parallel per-seat arrays, or returns null when no seat is using any of these abilities. Write
 * packs the arrays into one count byte followed by SeatSize bytes per seat. On the client, Read
 * rebuilds the arrays from that layout. Apply then hands each seat's values to its PlayerEntity
 * and tells it whether the seat is remote.
 */
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Multiplayer.Net;

// The host's per-seat ability state, shipped so the clients render it: a client cannot tell from
// a remote seat's position alone that it is clinging, using its drone, in hyper ball mode,
// paralyzed or marked.
public sealed class SeatAbilities
{
  /// <summary>
  /// Write and Read use offsets 0 to 16 within each seat's block, so changing this size means
  /// updating both of them.
  /// </summary>
  public const int SeatSize = 17;

  // Fixed 17-byte stride: five cling bytes, eight drone bytes, then hyper ball, hyper targets,
  // paralysis timer and squad mark, one byte each.
  private static byte HyperAt(byte[] a, int i) => i < a.Length ? a[i] : (byte)0;

  public PlayerNetCling[] Cling = System.Array.Empty<PlayerNetCling>();
  public PlayerNetDrone[] Drone = System.Array.Empty<PlayerNetDrone>();
  public byte[] Hyper = System.Array.Empty<byte>();
  public byte[] HyperTargets = System.Array.Empty<byte>();
  public byte[] Paralyzed = System.Array.Empty<byte>();
  public byte[] SquadMark = System.Array.Empty<byte>();

  /// <summary>
  /// One count byte plus SeatSize bytes per seat: 4 seats give 1 + 4 * 17 = 69, which is the same
  /// value Write returns. The destination span needs at least this many bytes.
  /// </summary>
  public int Size => 1 + Cling.Length * SeatSize;

  // Sampled from the host's seats; null when no one is using these abilities, so nothing is shipped.
  public static SeatAbilities Capture(int seats)
  {
    bool any = false;
    for (int i = 0; i < seats; i++)
    {
      var p = PlayerEntity.Players[i];
      // Only these flags and the two affinity beams decide whether anything ships. Once any seat
      // qualifies, the paralysis and squad mark values are sampled for every seat.
      if (p.HostWallCling || p.HostScoutDrone || p.HostHyperBall
        || p.HostAffinityBeam == BeamType.Judicator
        || p.HostAffinityBeam == BeamType.Magmaul)
        any = true;
    }
    if (!any) return null;
    var state = new SeatAbilities
    {
      Cling = new PlayerNetCling[seats],
      Drone = new PlayerNetDrone[seats],
      Hyper = new byte[seats],
      HyperTargets = new byte[seats],
      Paralyzed = new byte[seats],
      SquadMark = new byte[seats],
    };
    for (int i = 0; i < seats; i++)
    {
      var p = PlayerEntity.Players[i];
      // Clamped so the timer fits in one byte: a timer of 300 ships as 255.
      state.Paralyzed[i] = (byte)System.Math.Min(p.HostParalyzedTimer, 255);
      state.SquadMark[i] = p.NetSquadMark;
      state.Cling[i] = p.NetCling;
      state.Drone[i] = p.NetDrone;
      state.Hyper[i] = p.NetHyperBall;
      state.HyperTargets[i] = p.NetHyperTargets;
    }
    return state;
  }

  public void Apply(int local)
  {
    // Bounded by both the array length and MaxPlayers, so a seat count read from the wire cannot
    // index past the local player table.
    for (int i = 0; i < Cling.Length && i < PlayerEntity.MaxPlayers; i++)
    {
      var p = PlayerEntity.Players[i];
      bool remote = i != local;
      p.NetApplyCling(ref Cling[i], remote);
      p.NetApplyDrone(ref Drone[i], remote);
      p.NetApplyHyperBall(HyperAt(Hyper, i), HyperAt(HyperTargets, i), remote);
      p.NetApplyParalyzed(HyperAt(Paralyzed, i), remote);
      // Squad mark is the only value passed without the remote flag, so the local seat receives it
      // the same way as the others.
      p.NetApplySquadMark(HyperAt(SquadMark, i));
    }
  }

  // Write and Read share this one layout: the seat count, then SeatSize bytes per seat.
  public int Write(System.Span<byte> destination)
  {
    // The seat count is stored in a single byte.
    destination[0] = (byte)Cling.Length;
    int o = 1;
    for (int i = 0; i < Cling.Length; i++)
    {
      var c = Cling[i];
      destination[o] = (byte)(c.Clinging ? 1 : 0);
      destination[o + 1] = c.Timer;
      destination[o + 2] = c.Chain;
      // The normal components go out as raw bytes, and Read casts them back to sbyte, so a
      // negative component comes back with its sign.
      destination[o + 3] = (byte)c.NormalX;
      destination[o + 4] = (byte)c.NormalZ;
      var d = Drone[i];
      destination[o + 5] = d.FireState;
      destination[o + 6] = d.FireFrame;
      destination[o + 7] = d.Cooldown;
      destination[o + 8] = d.LaserFrame;
      destination[o + 9] = d.LaserPattern;
      // LaserWait takes two bytes, o+10 and o+11, stored little-endian, which is why the next
      // field sits at o+12.
      System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(destination[(o + 10)..], d.LaserWait);
      destination[o + 12] = d.LaserDist;
      destination[o + 13] = HyperAt(Hyper, i);
      destination[o + 14] = HyperAt(HyperTargets, i);
      destination[o + 15] = HyperAt(Paralyzed, i);
      destination[o + 16] = HyperAt(SquadMark, i);
      o += SeatSize;
    }
    return o;
  }

  public static SeatAbilities Read(System.ReadOnlySpan<byte> source, out int size)
  {
    // The size output ends up as 1 + 17 * count, which lets a caller step past this block to
    // whatever follows it.
    int count = source[0];
    var state = new SeatAbilities
    {
      Cling = new PlayerNetCling[count],
      Drone = new PlayerNetDrone[count],
      Hyper = new byte[count],
      HyperTargets = new byte[count],
      Paralyzed = new byte[count],
      SquadMark = new byte[count],
    };

    int o = 1;
    for (int i = 0; i < count; i++)
    {
      state.Cling[i] = new PlayerNetCling
      {
        Clinging = source[o] != 0,
        Timer = source[o + 1],
        Chain = source[o + 2],
        NormalX = (sbyte)source[o + 3],
        NormalZ = (sbyte)source[o + 4],
      };
      state.Drone[i] = new PlayerNetDrone
      {
        FireState = source[o + 5],
        FireFrame = source[o + 6],
        Cooldown = source[o + 7],
        LaserFrame = source[o + 8],
        LaserPattern = source[o + 9],
        LaserWait = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(source[(o + 10)..]),
        LaserDist = source[o + 12],
      };
      state.Hyper[i] = source[o + 13];
      state.HyperTargets[i] = source[o + 14];
      state.Paralyzed[i] = source[o + 15];
      state.SquadMark[i] = source[o + 16];
      o += SeatSize;
    }
    size = o;
    return state;
  }
}
