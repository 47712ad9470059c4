/*
 * Snapshots per-seat status timers, scoring counters and push accumulators from the player
 * entities and GameState, packs them into a count-prefixed little-endian byte block, and rebuilds
 * and writes them back on the receiving side. The sending side calls Capture then ToBytes; the
 * receiving side calls FromBytes then Apply, which writes Seats and Stats but leaves Pushes on the
 * object. A separate static class sends host-measured seat round-trip times about once per second
 * over a side channel. Start resets its timer and listener, and non-host sessions copy received
 * tables into PlayerEntity.HostSeatPingMs.
 */
using System;
using System.Buffers.Binary;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Multiplayer.Net
{
    // Host-authoritative per seat bag that does not fit fixed-size descriptors:
    // weapon-status tables and the per-player score tracking.
    public sealed class SeatExtras
    {
        /// <summary>
        /// ToBytes stores the seat count as a single header byte, which FromBytes uses to size this
        /// array.
        /// </summary>
        public PlayerNetExtras[] Seats = Array.Empty<PlayerNetExtras>();
        /// <summary>
        /// CaptureStats never yields more than StatSeats entries, so this is normally at most 8
        /// long.
        /// </summary>
        public SeatStats[] Stats = Array.Empty<SeatStats>();
        // Per seat push-window state: rider observers' cross-push must build
        // from the same accumulator the host used.
        public PushState[] Pushes;

        /// <summary>
        /// Seven ushort timers (14 bytes) plus the one-byte BurnedBy gives 15.
        /// </summary>
        public const int SeatSize = 15;
        /// <summary>
        /// Four byte counters (4), three ushorts (6), nine beam-kill bytes (9) and one uint (4) add
        /// up to 23.
        /// </summary>
        public const int StatsSize = 23;
        // Seats that own scoring state (GameState arrays index 0..7).
        public const int StatSeats = 8;
        /// <summary>
        /// One count byte plus three 4-byte floats.
        /// </summary>
        public const int PushSize = 13;

        /// <summary>
        /// Worked example with 4 seats, 4 stat rows and pushes present: 2 + 60 + 92 + (1 + 52) =
        /// 207 bytes.
        /// </summary>
        public int Size => 2 + Seats.Length * SeatSize + Stats.Length * StatsSize +
            (Pushes == null ? 0 : 1 + Pushes.Length * PushSize);

        /// <summary>
        /// Reads PlayerEntity.Players[0..seats-1], so seats must not exceed that array; stat rows
        /// are limited to StatSeats.
        /// </summary>
        public static SeatExtras Capture(int seats)
        {
            int statSeats = Math.Min(seats, StatSeats);
            var x = new SeatExtras { Seats = new PlayerNetExtras[seats] };
            for (int i = 0; i < seats; i++)
                x.Seats[i] = PlayerEntity.Players[i].NetCaptureExtras();
            x.Stats = CaptureStats(statSeats);
            x.Pushes = new PushState[seats];
            for (int i = 0; i < seats; i++)
                x.Pushes[i] = new PushState { Count = PlayerEntity.Players[i].NetPushCount,
                    Sum = PlayerEntity.Players[i].NetPushSum };
            return x;
        }

        /// <summary>
        /// Seat entries past PlayerEntity.MaxPlayers are skipped.
        /// </summary>
        public void Apply()
        {
            for (int i = 0; i < Seats.Length && i < PlayerEntity.MaxPlayers; i++)
                PlayerEntity.Players[i].NetApplyExtras(in Seats[i]);
            ApplyStats(Stats);
        }

        public byte[] ToBytes()
        {
            var data = new byte[Size];
            data[0] = (byte)Seats.Length;
            data[1] = (byte)Stats.Length;
            int o = 2;
            for (int i = 0; i < Seats.Length; i++)
            {
                ref PlayerNetExtras s = ref Seats[i];
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o), s.Frozen);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o + 2), s.Disrupted);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o + 4), s.Burn);
                // FromBytes casts this byte back to sbyte, so a negative BurnedBy such as -1
                // survives as 0xFF on the wire.
                data[o + 6] = (byte)s.BurnedBy;
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o + 7), s.DoubleDamage);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o + 9), s.Cloak);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o + 11), s.Deathalt);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(o + 13), s.Turret);
                o += SeatSize;
            }
            for (int i = 0; i < Stats.Length; i++)
            {
                WriteStats(data.AsSpan(o), in Stats[i]);
                o += StatsSize;
            }
            // The push block is optional and only written when Pushes exists; FromBytes detects it
            // from the bytes left over.
            if (Pushes != null)
            {
                data[o++] = (byte)Pushes.Length;
                for (int i = 0; i < Pushes.Length; i++)
                {
                    data[o] = Pushes[i].Count;
                    BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(o + 1), Pushes[i].Sum.X);
                    BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(o + 5), Pushes[i].Sum.Y);
                    BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(o + 9), Pushes[i].Sum.Z);
                    o += PushSize;
                }
            }
            return data;
        }

        public static SeatExtras FromBytes(ReadOnlySpan<byte> d)
        {
            // Without the two count bytes nothing can be sized, so the result is null.
            if (d.Length < 2) return null;
            var x = new SeatExtras { Seats = new PlayerNetExtras[d[0]],
                Stats = new SeatStats[d[1]] };
            // Pushes is still null here, so Size covers only the header, seat and stat sections.
            if (d.Length < x.Size) return null;
            int o = 2;
            for (int i = 0; i < x.Seats.Length; i++)
            {
                x.Seats[i] = new PlayerNetExtras
                {
                    Frozen = BinaryPrimitives.ReadUInt16LittleEndian(d[o..]),
                    Disrupted = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 2)..]),
                    Burn = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 4)..]),
                    BurnedBy = (sbyte)d[o + 6],
                    DoubleDamage = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 7)..]),
                    Cloak = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 9)..]),
                    Deathalt = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 11)..]),
                    Turret = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 13)..])
                };
                o += SeatSize;
            }
            for (int i = 0; i < x.Stats.Length; i++)
            {
                x.Stats[i] = ReadStats(d[o..]);
                o += StatsSize;
            }
            // The push block is read only if a count byte remains and the buffer holds that many
            // 13-byte entries; with 5 bytes left and a count of 1 (needing 14), Pushes stays null.
            if (d.Length > o && d.Length >= o + 1 + d[o] * PushSize)
            {
                x.Pushes = new PushState[d[o++]];
                for (int i = 0; i < x.Pushes.Length; i++)
                {
                    x.Pushes[i] = new PushState { Count = d[o],
                        Sum = new OpenTK.Mathematics.Vector3(
                            BinaryPrimitives.ReadSingleLittleEndian(d[(o + 1)..]),
                            BinaryPrimitives.ReadSingleLittleEndian(d[(o + 5)..]),
                            BinaryPrimitives.ReadSingleLittleEndian(d[(o + 9)..])) };
                    o += PushSize;
                }
            }
            return x;
        }

        public struct PushState { public byte Count; public OpenTK.Mathematics.Vector3 Sum; }

        /// <summary>
        /// Narrowed copies of the GameState scoring arrays for one seat, in the 23-byte StatsSize
        /// layout.
        /// </summary>
        public struct SeatStats
        {
            public byte KillStreak;
            public byte Suicides;
            public byte FriendlyKills;
            public byte HeadshotKills;
            public ushort BeamDamageDealt;
            public ushort DamageCount;
            public ushort AltDamageCount;
            /// <summary>
            /// Must hold at least 9 entries; WriteStats and ApplyStats both index slots 0..8.
            /// </summary>
            public byte[] BeamKills;
            public uint BeamDamageMax;
        }

        public static SeatStats[] CaptureStats(int seats)
        {
            var result = new SeatStats[Math.Min(seats, StatSeats)];
            for (int i = 0; i < result.Length; i++)
            {
                // Nine beam-kill slots per seat, matching the second dimension read from
                // GameState.BeamKills.
                var beamKills = new byte[9];
                for (int j = 0; j < 9; j++)
                    beamKills[j] = (byte)Math.Clamp(GameState.BeamKills[i, j], 0, 255);
                result[i] = new SeatStats
                {
                    KillStreak = (byte)Math.Clamp(GameState.KillStreak[i], 0, 255),
                    Suicides = (byte)Math.Clamp(GameState.Suicides[i], 0, 255),
                    FriendlyKills = (byte)Math.Clamp(GameState.FriendlyKills[i], 0, 255),
                    HeadshotKills = (byte)Math.Clamp(GameState.HeadshotKills[i], 0, 255),
                    BeamDamageDealt = (ushort)Math.Clamp(GameState.BeamDamageDealt[i], 0, 65535),
                    DamageCount = (ushort)Math.Clamp(GameState.DamageCount[i], 0, 65535),
                    AltDamageCount = (ushort)Math.Clamp(GameState.AltDamageCount[i], 0, 65535),
                    BeamKills = beamKills,
                    BeamDamageMax = (uint)Math.Max(GameState.BeamDamageMax[i], 0),
                };
            }
            return result;
        }

        public static void ApplyStats(SeatStats[] stats)
        {
            // Rows beyond the array or beyond StatSeats are ignored, so extra incoming rows never
            // index past GameState's arrays.
            for (int i = 0; i < stats.Length && i < StatSeats; i++)
            {
                ref SeatStats s = ref stats[i];
                GameState.KillStreak[i] = s.KillStreak;
                GameState.Suicides[i] = s.Suicides;
                GameState.FriendlyKills[i] = s.FriendlyKills;
                GameState.HeadshotKills[i] = s.HeadshotKills;
                GameState.BeamDamageDealt[i] = s.BeamDamageDealt;
                GameState.DamageCount[i] = s.DamageCount;
                GameState.AltDamageCount[i] = s.AltDamageCount;
                // A received uint above int.MaxValue is capped instead of wrapping negative.
                GameState.BeamDamageMax[i] = (int)Math.Min(s.BeamDamageMax, int.MaxValue);
                for (int j = 0; j < 9; j++)
                    GameState.BeamKills[i, j] = s.BeamKills[j];
            }
        }

        public static void WriteStats(Span<byte> d, in SeatStats s)
        {
            d[0] = s.KillStreak;
            d[1] = s.Suicides;
            d[2] = s.FriendlyKills;
            d[3] = s.HeadshotKills;
            BinaryPrimitives.WriteUInt16LittleEndian(d[4..], s.BeamDamageDealt);
            BinaryPrimitives.WriteUInt16LittleEndian(d[6..], s.DamageCount);
            BinaryPrimitives.WriteUInt16LittleEndian(d[8..], s.AltDamageCount);
            // AsSpan(0, 9) throws if BeamKills has fewer than 9 entries.
            s.BeamKills.AsSpan(0, 9).CopyTo(d[10..]);
            BinaryPrimitives.WriteUInt32LittleEndian(d[19..], s.BeamDamageMax);
        }

        /// <summary>
        /// Expects at least StatsSize (23) bytes; offsets mirror WriteStats exactly.
        /// </summary>
        public static SeatStats ReadStats(ReadOnlySpan<byte> d) => new SeatStats
        {
            KillStreak = d[0],
            Suicides = d[1],
            FriendlyKills = d[2],
            HeadshotKills = d[3],
            BeamDamageDealt = BinaryPrimitives.ReadUInt16LittleEndian(d[4..]),
            DamageCount = BinaryPrimitives.ReadUInt16LittleEndian(d[6..]),
            AltDamageCount = BinaryPrimitives.ReadUInt16LittleEndian(d[8..]),
            BeamKills = d.Slice(10, 9).ToArray(),
            BeamDamageMax = BinaryPrimitives.ReadUInt32LittleEndian(d[19..]),
        };
    }

    // Host-authored seat ping table, mirrored on every client.
    // Rides the side channel under type 0x03, broadcast about once per second.
    public static class SeatPings
    {
        /// <summary>
        /// First byte of a side message; OnSide drops anything with a different value.
        /// </summary>
        public const byte TypePings = 0x03;
        private const int EveryMs = 1000;

        /// <summary>
        /// The session whose SideReceived currently has OnSide attached, kept so Start can detach
        /// it before subscribing again and avoid duplicate handlers.
        /// </summary>
        private static IMatchNet _listening;
        private static long _sentAt;

        /// <summary>
        /// Clears the ping table and the send timer, then listens only when the session is a
        /// non-host NetMatchSession.
        /// </summary>
        public static void Start(IMatchNet net)
        {
            PlayerEntity.ResetSeatPings();
            _sentAt = 0;
            if (_listening != null)
            {
                _listening.SideReceived -= OnSide;
                _listening = null;
            }
            if (net is NetMatchSession && !net.IsHost)
            {
                net.SideReceived += OnSide;
                _listening = net;
            }
        }

        public static void HostTick(NetMatchSession net)
        {
            long now = Environment.TickCount64;
            // Throttled by Environment.TickCount64 to one broadcast per EveryMs; nothing is sent
            // while Settings is null.
            if (now - _sentAt < EveryMs || net.Settings is not { } s)
                return;
            _sentAt = now;
            int n = Math.Min(s.Players.Count, PlayerEntity.HostSeatPingMs.Length);
            var rtts = net.SeatRtts(n);
            // When ServedHost is false and LocalSeat is inside the table, that seat's entry is
            // reported as 0 ms.
            if (!s.ServedHost && s.LocalSeat >= 0 && s.LocalSeat < n)
                rtts[s.LocalSeat] = 0;
            // Layout: type byte, seat count, then one little-endian int16 per seat.
            var data = new byte[2 + n * 2];
            data[0] = TypePings;
            data[1] = (byte)n;
            for (int i = 0; i < n; i++)
            {
                // The host's own table keeps the unclamped value, while the wire copy is clamped.
                PlayerEntity.HostSeatPingMs[i] = rtts[i];
                BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(2 + i * 2),
                    (short)Math.Clamp(rtts[i], -1, 32767));
            }
            foreach (var seat in net.RemoteSeats)
            {
                // A send failure ends this tick's broadcast, so later seats miss this round;
                // because _sentAt is already updated, the next attempt waits another EveryMs.
                try { net.SendSide(seat, data); }
                catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException
                    or System.IO.IOException or System.Net.Sockets.SocketException)
                { return; }
            }
        }

        private static void OnSide(int fromSeat, byte[] data)
        {
            if (data.Length < 2 || data[0] != TypePings)
                return;
            // Bounded by the announced count, by the int16 entries actually present and by the
            // local table; a count of 8 in a 12-byte message reads only 5 entries.
            int n = Math.Min(Math.Min(data[1], (data.Length - 2) / 2),
                PlayerEntity.HostSeatPingMs.Length);
            for (int i = 0; i < n; i++)
                PlayerEntity.HostSeatPingMs[i] = Math.Max(-1,
                    (int)BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(2 + i * 2)));
        }
    }
}
