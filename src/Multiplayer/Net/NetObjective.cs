/*
 * Copies the match objective state between the local game and a byte buffer and back. Capture
 * reads the per-seat times, the prime hunter and seven stat arrays from GameState, and asks each
 * octolith flag and defense node in the scene for its own state. Write packs that snapshot into a
 * little-endian buffer, and Read unpacks one into a fresh snapshot. Apply pushes a snapshot back
 * into GameState and into the scene's flags and nodes, matched by id. Write needs a span of at
 * least Size bytes, and Read expects exactly the layout Write produces.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Multiplayer.Net
{
    // The shared objective state: octolith flag positions, carriers, timers
    // and events; node-defense capture points, progress and score timers;
    // per-team time and per-player stats. Applied to the live entities directly.
    public sealed class NetObjective
    {
        /// <summary>
        /// Number of seats sent. Capture sets it to PlayerEntity.MaxPlayers and Read sets it to the
        /// clamped count byte. The per-seat arrays hold 8 entries, so it has to stay at 8 or below.
        /// </summary>
        public int SeatCount = 4;
        public readonly float[] Time = new float[8];
        public readonly float[] TeamTime = new float[8];
        /// <summary>
        /// Written as one byte and read back as sbyte, so -1 survives the round trip as 0xFF.
        /// </summary>
        public sbyte PrimeHunter = -1;
        public const int StatCount = 7;
        /// <summary>
        /// Indexed [stat, seat], where the stat index follows StatArray's mapping.
        /// </summary>
        public readonly short[,] Stats = new short[StatCount, 8];
        public OctolithFlagEntity.NetState[] Octoliths = System.Array.Empty<OctolithFlagEntity.NetState>();
        public NodeDefenseEntity.NetState[] Nodes = System.Array.Empty<NodeDefenseEntity.NetState>();
        private const int EventRing = 4;
        /// <summary>
        /// 35 bytes per flag: id 2, then carrier, last carrier and flag bits 3, position 12, reset
        /// timer 4, gravity 4, event sequence 2, and a kind byte and a slot byte for each of the
        /// four events.
        /// </summary>
        private const int OctolithSize = 2 + 3 + 12 + 4 + 4 + 2 + EventRing * 2;
        /// <summary>
        /// 16 bytes per node: id 2, then presence, current team, occupying team, occupied-by and
        /// flag bits 5, progress 4, score timer 4, and captured player 1.
        /// </summary>
        private const int NodeSize = 2 + 5 + 4 + 4 + 1;

        /// <summary>
        /// Must match what Write emits: a seat count byte, two floats per seat, the prime hunter
        /// byte, seven shorts per seat, then a count byte and fixed-size records for flags and for
        /// nodes. With 4 seats, 2 flags and 3 nodes this gives 1 + 32 + 1 + 56 + 1 + 70 + 1 + 48 =
        /// 210.
        /// </summary>
        public int Size => 1 + SeatCount * (4 + 4) + 1 + StatCount * SeatCount * 2
            + 1 + Octoliths.Length * OctolithSize + 1 + Nodes.Length * NodeSize;

        /// <summary>
        /// Maps a stat index to the live GameState array it mirrors. Any index other than 0 to 5
        /// selects PrimesKilled, so index 6 and anything out of range land there.
        /// </summary>
        private static int[] StatArray(int index) => index switch
        {
            0 => GameState.OctolithScores, 1 => GameState.OctolithDrops, 2 => GameState.OctolithStops,
            3 => GameState.NodesCaptured, 4 => GameState.NodesLost, 5 => GameState.KillsAsPrime,
            _ => GameState.PrimesKilled,
        };

        public static NetObjective Capture(Scene scene)
        {
            var snapshot = new NetObjective { PrimeHunter = (sbyte)GameState.PrimeHunter, SeatCount = PlayerEntity.MaxPlayers };
            for (int i = 0; i < snapshot.SeatCount; i++)
            {
                snapshot.Time[i] = GameState.Time[i];
                snapshot.TeamTime[i] = GameState.TeamTime[i];
                for (int s = 0; s < StatCount; s++)
                {
                    // Stats travel as 16-bit values, so a count above 32767 is sent as 32767
                    // instead of wrapping.
                    snapshot.Stats[s, i] = (short)System.Math.Clamp(StatArray(s)[i], short.MinValue, short.MaxValue);
                }
            }
            var octoliths = new List<OctolithFlagEntity.NetState>();
            // Flags and nodes keep the order in which the scene enumerates them. Apply matches
            // them by id, not by position.
            foreach (OctolithFlagEntity flag in scene.GetOctolithFlagEntities())
            {
                octoliths.Add(flag.NetCapture());
            }
            snapshot.Octoliths = octoliths.ToArray();
            var nodes = new List<NodeDefenseEntity.NetState>();
            foreach (NodeDefenseEntity node in scene.GetNodeDefenseEntities())
            {
                nodes.Add(node.NetCapture());
            }
            snapshot.Nodes = nodes.ToArray();
            return snapshot;
        }

        public void Apply(Scene scene)
        {
            // Each live flag takes the first state with its id. Flags with no matching state are
            // left alone, and states with no live flag are dropped.
            foreach (OctolithFlagEntity flag in scene.GetOctolithFlagEntities())
            {
                for (int i = 0; i < Octoliths.Length; i++)
                {
                    if (Octoliths[i].Id == (ushort)flag.Id)
                    {
                        flag.NetApply(ref Octoliths[i]);
                        break;
                    }
                }
            }
            // Nodes are matched by id in the same way as flags.
            foreach (NodeDefenseEntity node in scene.GetNodeDefenseEntities())
            {
                for (int i = 0; i < Nodes.Length; i++)
                {
                    if (Nodes[i].Id == (ushort)node.Id)
                    {
                        node.NetApply(ref Nodes[i]);
                        break;
                    }
                }
            }
            // Stops at whichever is smaller, the received seat count or PlayerEntity.MaxPlayers.
            // Seats beyond the received count keep their current values.
            for (int i = 0; i < SeatCount && i < PlayerEntity.MaxPlayers; i++)
            {
                GameState.Time[i] = Time[i];
                GameState.TeamTime[i] = TeamTime[i];
                for (int s = 0; s < StatCount; s++)
                {
                    StatArray(s)[i] = Stats[s, i];
                }
            }
            // PrimeHunter is overwritten even when no seats were received.
            GameState.PrimeHunter = PrimeHunter;
        }

        public int Write(Span<byte> d)
        {
            int at = 0;
            int seats = SeatCount;
            // Assumes d holds at least Size bytes. The returned offset equals Size.
            d[at++] = (byte)seats;
            for (int i = 0; i < seats; i++)
            {
                BinaryPrimitives.WriteSingleLittleEndian(d[at..], Time[i]);
                // Times are not interleaved: all Time floats come first, and the TeamTime floats
                // start seats * 4 bytes later. With 4 seats, Time[1] sits at byte 5 and
                // TeamTime[1] at byte 21.
                BinaryPrimitives.WriteSingleLittleEndian(d[(at + seats * 4)..], TeamTime[i]);
                at += 4;
            }
            // Skips past the TeamTime block, which the loop filled without advancing at.
            at = 1 + seats * 8;
            d[at++] = (byte)PrimeHunter;
            // Stats are written one stat at a time, each covering every seat, and Read mirrors
            // this order.
            for (int s = 0; s < StatCount; s++)
            {
                for (int i = 0; i < seats; i++)
                {
                    BinaryPrimitives.WriteInt16LittleEndian(d[at..], Stats[s, i]);
                    at += 2;
                }
            }
            // Counts go out as a single byte, and Read sizes its arrays from that byte.
            d[at++] = (byte)Octoliths.Length;
            foreach (OctolithFlagEntity.NetState flag in Octoliths)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(d[at..], flag.Id);
                d[at + 2] = (byte)flag.Carrier;
                d[at + 3] = (byte)flag.LastCarrier;
                // Bit 0 is AtBase and bit 1 is Grounded.
                d[at + 4] = (byte)((flag.AtBase ? 0x01 : 0) | (flag.Grounded ? 0x02 : 0));
                WriteVec(d[(at + 5)..], flag.Position);
                BinaryPrimitives.WriteSingleLittleEndian(d[(at + 17)..], flag.ResetTimer);
                BinaryPrimitives.WriteSingleLittleEndian(d[(at + 21)..], flag.Gravity);
                BinaryPrimitives.WriteUInt16LittleEndian(d[(at + 25)..], flag.EventSeq);
                // Each NetState must carry at least EventRing entries in both event arrays.
                for (int e = 0; e < EventRing; e++)
                {
                    d[at + 27 + e * 2] = (byte)flag.EventKinds[e];
                    d[at + 28 + e * 2] = (byte)flag.EventSlots[e];
                }
                at += OctolithSize;
            }
            d[at++] = (byte)Nodes.Length;
            foreach (NodeDefenseEntity.NetState node in Nodes)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(d[at..], node.Id);
                d[at + 2] = node.Presence;
                d[at + 3] = (byte)node.CurrentTeam;
                d[at + 4] = (byte)node.OccupyingTeam;
                d[at + 5] = node.OccupiedBy;
                // Bit 0 is Contested and bit 1 is InProgress.
                d[at + 6] = (byte)((node.Contested ? 0x01 : 0) | (node.InProgress ? 0x02 : 0));
                BinaryPrimitives.WriteSingleLittleEndian(d[(at + 7)..], node.Progress);
                BinaryPrimitives.WriteSingleLittleEndian(d[(at + 11)..], node.ScoreTimer);
                d[at + 15] = (byte)node.CapturedPlayer;
                at += NodeSize;
            }
            return at;
        }

        public static NetObjective Read(ReadOnlySpan<byte> d, out int size)
        {
            size = 0;
            // Any rejection returns null with size left at 0.
            if (d.Length < 1)
            {
                return null;
            }
            var snapshot = new NetObjective();
            int at = 0;
            // Clamped to 8, the length of Time, TeamTime and the stat columns.
            int seats = System.Math.Clamp((int)d[at++], 0, 8);
            // Checks the fixed part, up to and including the octolith count byte, before any of it
            // is read.
            if (d.Length < 1 + seats * 8 + 1 + StatCount * seats * 2 + 1)
            {
                return null;
            }
            snapshot.SeatCount = seats;
            for (int i = 0; i < seats; i++)
            {
                snapshot.Time[i] = BinaryPrimitives.ReadSingleLittleEndian(d[at..]);
                snapshot.TeamTime[i] = BinaryPrimitives.ReadSingleLittleEndian(d[(at + seats * 4)..]);
                at += 4;
            }
            at = 1 + seats * 8;
            snapshot.PrimeHunter = (sbyte)d[at++];
            for (int s = 0; s < StatCount; s++)
            {
                for (int i = 0; i < seats; i++)
                {
                    snapshot.Stats[s, i] = BinaryPrimitives.ReadInt16LittleEndian(d[at..]);
                    at += 2;
                }
            }
            // d[at] is the octolith count. The check also covers the node count byte that follows
            // the flag records.
            if (d.Length < at + 1 + d[at] * OctolithSize + 1)
            {
                return null;
            }
            snapshot.Octoliths = new OctolithFlagEntity.NetState[d[at++]];
            for (int o = 0; o < snapshot.Octoliths.Length; o++)
            {
                var flag = new OctolithFlagEntity.NetState
                {
                    Id = BinaryPrimitives.ReadUInt16LittleEndian(d[at..]),
                    Carrier = (sbyte)d[at + 2],
                    LastCarrier = (sbyte)d[at + 3],
                    AtBase = (d[at + 4] & 0x01) != 0,
                    Grounded = (d[at + 4] & 0x02) != 0,
                    Position = ReadVec(d[(at + 5)..]),
                    ResetTimer = BinaryPrimitives.ReadSingleLittleEndian(d[(at + 17)..]),
                    Gravity = BinaryPrimitives.ReadSingleLittleEndian(d[(at + 21)..]),
                    EventSeq = BinaryPrimitives.ReadUInt16LittleEndian(d[(at + 25)..]),
                    EventKinds = new OctolithFlagEntity.NetEventKind[EventRing],
                    EventSlots = new sbyte[EventRing]
                };
                for (int e = 0; e < EventRing; e++)
                {
                    flag.EventKinds[e] = (OctolithFlagEntity.NetEventKind)d[at + 27 + e * 2];
                    flag.EventSlots[e] = (sbyte)d[at + 28 + e * 2];
                }
                snapshot.Octoliths[o] = flag;
                at += OctolithSize;
            }
            // Only the node records are checked here. Bytes past them belong to the caller, which
            // learns from size where this block ends.
            if (d.Length < at + 1 + d[at] * NodeSize)
            {
                return null;
            }
            snapshot.Nodes = new NodeDefenseEntity.NetState[d[at++]];
            for (int n = 0; n < snapshot.Nodes.Length; n++)
            {
                snapshot.Nodes[n] = new NodeDefenseEntity.NetState
                {
                    Id = BinaryPrimitives.ReadUInt16LittleEndian(d[at..]),
                    Presence = d[at + 2],
                    CurrentTeam = (sbyte)d[at + 3],
                    OccupyingTeam = (sbyte)d[at + 4],
                    OccupiedBy = d[at + 5],
                    Contested = (d[at + 6] & 0x01) != 0,
                    InProgress = (d[at + 6] & 0x02) != 0,
                    Progress = BinaryPrimitives.ReadSingleLittleEndian(d[(at + 7)..]),
                    ScoreTimer = BinaryPrimitives.ReadSingleLittleEndian(d[(at + 11)..]),
                    CapturedPlayer = (sbyte)d[at + 15]
                };
                at += NodeSize;
            }
            // size is the number of bytes consumed and equals the sender's Size, so a caller can
            // read the next block from there.
            size = at;
            return snapshot;
        }

        // The shared state in display form.
        public static string Summary()
        {
            // Reads the live GameState, not a snapshot. It lists the prime hunter, then each stat
            // as a comma-separated list over MaxPlayers seats, all joined by spaces.
            var parts = new List<string> { $"prime {GameState.PrimeHunter}" };
            for (int s = 0; s < StatCount; s++)
            {
                int[] array = StatArray(s);
                parts.Add(string.Join(",", array.Take(PlayerEntity.MaxPlayers)));
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Packs X, Y and Z as three little-endian floats, 12 bytes in all, matching the position
        /// slot in the flag record.
        /// </summary>
        private static void WriteVec(Span<byte> d, Vector3 v)
        {
            BinaryPrimitives.WriteSingleLittleEndian(d, v.X);
            BinaryPrimitives.WriteSingleLittleEndian(d[4..], v.Y);
            BinaryPrimitives.WriteSingleLittleEndian(d[8..], v.Z);
        }

        /// <summary>
        /// Inverse of WriteVec, reading the same 12-byte layout.
        /// </summary>
        private static Vector3 ReadVec(ReadOnlySpan<byte> d)
        {
            return new Vector3(BinaryPrimitives.ReadSingleLittleEndian(d),
                BinaryPrimitives.ReadSingleLittleEndian(d[4..]),
                BinaryPrimitives.ReadSingleLittleEndian(d[8..]));
        }
    }
}
