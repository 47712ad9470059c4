/*
 * Serializes one tick of multiplayer match state into a little-endian byte layout and parses it
 * back. Write lays down a 10-byte header and one 62-byte record per seat, then optional blocks in
 * a fixed order, each opened by a presence byte. Size predicts the exact byte count so callers can
 * allocate first. The trailing blocks (taken records, lives, aim cameras, shots, death poses) are
 * left out when absent, but zero bytes fill any skipped slot that comes before a later block that
 * is present. Read walks the same order, stops once the buffer ends, and patches the per-seat
 * throw, lives and death-pose data back into the seat entries.
 */
using System.Buffers.Binary;
using MphRead;
using MphRead.Entities;
using OpenTK.Mathematics;

namespace MphRecomp.Multiplayer.Net;

// Per-tick world snapshot. Scalar tick state comes first, then the seat records, then optional
// blocks, each led by a presence byte.
public sealed class Snapshot {
    public uint Tick;
    public float MatchTime;
    public byte MatchState;
    /// <summary>
    /// Seats, Points, Kills and Deaths are parallel arrays: Write indexes all four by seat, so the
    /// score arrays need at least Seats.Length entries. Read allocates all four from the header's
    /// seat count, which is a single byte.
    /// </summary>
    public PlayerNetState[] Seats = System.Array.Empty<PlayerNetState>();
    public short[] Points = System.Array.Empty<short>();
    public short[] Kills = System.Array.Empty<short>();
    public short[] Deaths = System.Array.Empty<short>();
    // Items block: count clamped to 255, 17 bytes each.
    public NetItem[] Items;
    /// <summary>
    /// Objective, Abilities and World size themselves: Write adds what their Write returns, Read
    /// adds the used count their Read reports, and Size takes their Size properties.
    /// </summary>
    public NetObjective Objective;
    public int InputHeld;
    public int InputAck = -1;
    public int InputPace = -1;
    public SeatExtras Extras;
    public HostHandoff Handoff;
    public SeatAbilities Abilities;
    /// <summary>
    /// Sent as a presence byte, one count byte, then 23 bytes per entry. Read keeps it null unless
    /// the remaining bytes hold every entry.
    /// </summary>
    public SeatExtras.SeatStats[] Stats;
    public NetWorld World;
    /// <summary>
    /// Header: tick uint32 at 0, match time float at 4, match state at 8, seat count at 9.
    /// </summary>
    public const int HeaderSize = 10;
    public const int SeatSize = 62;
    /// <summary>
    /// When set, Write emits a presence byte, MatchId as uint16, a count byte, then Generation and
    /// LifeId as uint16 values per seat. Read sets it only if at least three bytes follow the
    /// presence byte.
    /// </summary>
    public bool HasLives;
    public ushort MatchId;
    /// <summary>
    /// Sent as a presence byte, a count byte clamped to 255, then one uint16 each. Read shrinks the
    /// count to what the remaining bytes can hold.
    /// </summary>
    public ushort[] AimCams;
    public const int LifeSize = 4;
    /// <summary>
    /// Sent as a presence byte, a slot count byte, a uint16 frame, then 76 bytes per slot from
    /// WriteSlots.
    /// </summary>
    public NetHostShotBlock Shots;
    /// <summary>
    /// Each entry is a uint16 record followed by a meta byte, TakenSize bytes in all.
    /// </summary>
    public (ushort record, byte meta)[] Taken;
    public const int TakenSize = 3;
    /// <summary>
    /// Death poses are not stored on Snapshot; Write gathers them from seats whose HasDeathPose is
    /// set.
    /// </summary>
    public const int DeathPoseSize = 66;
    // Throw block: per-seat speed and push vectors as int16 at 1/2048, count-prefixed.
    public const int ThrowSize = 13;
    /// <summary>
    /// This scale keeps int16 range near ±16 units: 1.5 encodes as 3072, and anything past
    /// 32767/2048 saturates.
    /// </summary>
    const float ThrowScale = 2048f;
    /// <summary>
    /// Built term by term in Write's order, including the zero placeholder bytes Write inserts for
    /// absent earlier slots. Example: two seats, every optional field null, no throws, no lives: 10
    /// + 2*62 + five presence bytes + one throw byte = 140.
    /// </summary>
    public int Size => HeaderSize + this.Seats.Length * SeatSize + 1 + (this.Items == null ? 0 : 1 + this.Items.Length * 17) + 1 + (this.Objective?.Size ?? 0) + 1 + (this.Abilities?.Size ?? 0) +
        1 + (this.Stats == null ? 0 : 1 + this.Stats.Length * 23) + 1 + (this.World?.Size ?? 0) + this.ThrowsSize + (this.Taken == null ? (this.HasLives ? 1 : 0) : 2 + this.Taken.Length * 3) +
        (this.HasLives ? 4 + this.Seats.Length * 4 : 0) + ((this.AimCams != null ? (this.Taken == null && !this.HasLives ? 1 : 0) + (!this.HasLives ? 1 : 0) + 2 + this.AimCams.Length * 2 : 0)) +
        ((this.Shots != null ? (this.AimCams == null ? (this.Taken == null && !this.HasLives ? 1 : 0) + (!this.HasLives ? 1 : 0) + 1 : 0) + 4 + this.Shots.SeatCount * 76 : 0)) +
        ((this.DeathPoseCount != 0 ? (this.Shots == null ? (this.AimCams == null ? (this.Taken == null && !this.HasLives ? 1 : 0) + (!this.HasLives ? 1 : 0) + 1 : 0) + 1 : 0) + 2 + Math.Min(this.DeathPoseCount, 255) * DeathPoseSize : 0));
    /// <summary>
    /// Shared by Size and Write, so both count the same seats. Write also clamps it to 255.
    /// </summary>
    private int DeathPoseCount { get { int n = 0; foreach (PlayerNetState s in Seats) { if (s.HasDeathPose) { n++; } } return n; } }
    private int ThrowCount { get { int n = 0; foreach (PlayerNetState s in Seats) { if (s.HasThrow) { n++; } } return n; } }
    /// <summary>
    /// With no throws only a zero presence byte goes out. Otherwise it is presence, count, and 13
    /// bytes per throwing seat, so three throwing seats take 2 + 39 = 41 bytes.
    /// </summary>
    private int ThrowsSize => ThrowCount == 0 ? 1 : 2 + ThrowCount * ThrowSize;
    /// <summary>
    /// Returns the bytes written, which matches Size. dest must be at least that long, or span
    /// indexing throws.
    /// </summary>
    public int Write(Span<byte> dest) {
        BinaryPrimitives.WriteUInt32LittleEndian(dest, Tick);
        BinaryPrimitives.WriteSingleLittleEndian(dest[4..], MatchTime);
        dest[8] = MatchState;
        dest[9] = (byte)Seats.Length;
        // o is the running offset. Every block below advances it by exactly what it wrote, so the
        // next block starts right after.
        int o = HeaderSize;
        for (int i = 0; i < Seats.Length; i++) {
            WriteSeat(dest[o..], in Seats[i], Points[i], Kills[i], Deaths[i]);
            o += SeatSize;
        }
        if (Items == null) {
            dest[o++] = 0;
        }
        else {
            int n = Math.Min(Items.Length, 255);
            dest[o++] = 1;
            dest[o++] = (byte)n;
            for (int j = 0; j < n; j++) {
                Items[j].Write(dest[o..]);
                o += 17;
            }
        }
        if (Objective == null) {
            dest[o++] = 0;
        }
        else {
            dest[o++] = 1;
            o += Objective.Write(dest[o..]);
        }
        if (Abilities == null) {
            dest[o++] = 0;
        }
        else {
            dest[o++] = 1;
            o += Abilities.Write(dest[o..]);
        }
        if (Stats == null) {
            dest[o++] = 0;
        }
        else {
            dest[o++] = 1;
            dest[o++] = (byte)Stats.Length;
            for (int st = 0; st < Stats.Length; st++) {
                SeatExtras.WriteStats(dest[o..], Stats[st]);
                o += 23;
            }
        }
        if (World == null) {
            dest[o++] = 0;
        }
        else {
            dest[o++] = 1;
            o += World.Write(dest[o..]);
        }
        // Throws come from seats with HasThrow. Each record is led by its seat index so Read can
        // route it back to that seat.
        int throws = ThrowCount;
        if (throws == 0) {
            dest[o++] = 0;
        }
        else {
            dest[o++] = 1;
            dest[o++] = (byte)throws;
            for (int q = 0; q < Seats.Length; q++) {
                if (Seats[q].HasThrow) {
                    dest[o++] = (byte)q;
                    WriteThrowVec(dest[o..], Seats[q].ThrowSpeed);
                    WriteThrowVec(dest[(o + 6)..], Seats[q].ThrowPush);
                    // The seat byte was already counted by o++, so only the 12 vector bytes of the
                    // 13-byte record remain.
                    o += ThrowSize - 1;
                }
            }
        }
        // From here on a slot is written only when it or a later block is present. With lives on
        // but Taken null, a zero byte holds the Taken slot, so Read does not parse the lives block
        // as Taken.
        if (Taken != null) {
            int tc = Math.Min(Taken.Length, 255);
            dest[o++] = 1;
            dest[o++] = (byte)tc;
            for (int t = 0; t < tc; t++) {
                BinaryPrimitives.WriteUInt16LittleEndian(dest[o..], Taken[t].record);
                dest[o + 2] = Taken[t].meta;
                o += 3;
            }
        }
        else if (HasLives) {
            dest[o++] = 0;
        }
        if (HasLives) {
            int lc = Math.Min(Seats.Length, 255);
            dest[o++] = 1;
            BinaryPrimitives.WriteUInt16LittleEndian(dest[o..], MatchId);
            dest[o + 2] = (byte)lc;
            o += 3;
            for (int lp = 0; lp < lc; lp++) {
                BinaryPrimitives.WriteUInt16LittleEndian(dest[o..], Seats[lp].Generation);
                BinaryPrimitives.WriteUInt16LittleEndian(dest[(o + 2)..], Seats[lp].LifeId);
                o += 4;
            }
        }
        // AimCams needs both earlier slots to exist. A zero stands in for Taken when neither Taken
        // nor lives wrote anything, and another for lives whenever lives are off, so AimCams alone
        // yields 0, 0, 1, count.
        if (AimCams != null) {
            if (Taken == null && !HasLives) {
                dest[o++] = 0;
            }
            if (!HasLives) {
                dest[o++] = 0;
            }
            int acn = Math.Min(AimCams.Length, 255);
            dest[o++] = 1;
            dest[o++] = (byte)acn;
            for (int ap = 0; ap < acn; ap++) {
                BinaryPrimitives.WriteUInt16LittleEndian(dest[o..], AimCams[ap]);
                o += 2;
            }
        }
        if (Shots != null) {
            // With no AimCams block, the Taken, lives and AimCams slots are padded the same way
            // before shots.
            if (AimCams == null) {
                if (Taken == null && !HasLives) {
                    dest[o++] = 0;
                }
                if (!HasLives) {
                    dest[o++] = 0;
                }
                dest[o++] = 0;
            }
            int shotCount = Shots.SeatCount;
            dest[o++] = 1;
            dest[o++] = (byte)shotCount;
            BinaryPrimitives.WriteUInt16LittleEndian(dest[o..], Shots.Frame);
            o += 2;
            Shots.WriteSlots(dest[o..], shotCount);
            o += shotCount * 76;
        }
        // No death poses means nothing more is written. Otherwise every missing earlier slot is
        // padded first, so poses alone give 0, 0, 0, 0, 1, count.
        int poseCount = Math.Min(DeathPoseCount, 255);
        if (poseCount > 0) {
            if (Shots == null) {
                if (AimCams == null) {
                    if (Taken == null && !HasLives) {
                        dest[o++] = 0;
                    }
                    if (!HasLives) {
                        dest[o++] = 0;
                    }
                    dest[o++] = 0;
                }
                dest[o++] = 0;
            }
            dest[o++] = 1;
            dest[o++] = (byte)poseCount;
            // Seats are walked in order and the loop stops after poseCount records, so flagged
            // seats past 255 are dropped, matching the clamp in Size.
            for (int sd = 0, written = 0; sd < Seats.Length && written < poseCount; sd++) {
                if (Seats[sd].HasDeathPose) {
                    WriteDeathPose(dest[o..], (byte)sd, Seats[sd].DeathPose);
                    o += DeathPoseSize;
                    written++;
                }
            }
        }
        return o;
    }
    /// <summary>
    /// The header and seat records are read without checks, so src must hold at least 10 + count*62
    /// bytes. Each later block is tried only while bytes remain, so a buffer that ends early leaves
    /// later fields null, false or at their initializers.
    /// </summary>
    public static Snapshot Read(ReadOnlySpan<byte> src) {
        int n = src[9];
        Snapshot r = new() {
            Tick = BinaryPrimitives.ReadUInt32LittleEndian(src),
            MatchTime = BinaryPrimitives.ReadSingleLittleEndian(src[4..]),
            MatchState = src[8],
            Seats = new PlayerNetState[n],
            Points = new short[n],
            Kills = new short[n],
            Deaths = new short[n],
        };
        int o = HeaderSize;
        for (int i = 0; i < n; i++) {
            // Generation, LifeId, throw and death-pose state are not in the seat record; later
            // blocks fill them into these entries.
            r.Seats[i] = ReadSeat(src[o..], out r.Points[i], out r.Kills[i], out r.Deaths[i]);
            o += SeatSize;
        }
        if (o < src.Length) {
            // A presence byte other than 1 skips the block but is still consumed, which is what
            // Write's zero placeholders rely on.
            if (src[o++] == 1) {
                int c = src[o++];
                r.Items = new NetItem[c];
                for (int i = 0; i < c; i++) {
                    r.Items[i] = NetItem.Read(src[o..]);
                    o += 17;
                }
            }
        }
        if (o < src.Length) {
            if (src[o++] == 1) {
                r.Objective = NetObjective.Read(src[o..], out int used);
                o += used;
            }
        }
        if (o < src.Length) {
            if (src[o++] == 1) {
                r.Abilities = SeatAbilities.Read(src[o..], out int used);
                o += used;
            }
        }
        // Optional SeatStats block: count then one 23-byte record per seat.
        if (o < src.Length) {
            if (src[o++] == 1 && o < src.Length) {
                int c = src[o++];
                if (src.Length - o >= c * 23) {
                    r.Stats = new SeatExtras.SeatStats[c];
                    for (int i = 0; i < c; i++) {
                        r.Stats[i] = SeatExtras.ReadStats(src[o..]);
                        o += 23;
                    }
                }
            }
        }
        if (o < src.Length) {
            if (src[o++] == 1) {
                r.World = NetWorld.Read(src[o..], out int used);
                o += used;
            }
        }
        if (o < src.Length) {
            if (src[o++] == 1 && o < src.Length) {
                int tc = src[o++];
                // Stops once a full 13-byte record no longer fits. Records naming a seat at or
                // past the header's count are consumed but ignored.
                for (; tc > 0 && src.Length - o >= ThrowSize; tc--, o += ThrowSize) {
                    int seat = src[o];
                    if (seat < n) {
                        r.Seats[seat].HasThrow = true;
                        r.Seats[seat].ThrowSpeed = ReadThrowVec(src[(o + 1)..]);
                        r.Seats[seat].ThrowPush = ReadThrowVec(src[(o + 7)..]);
                    }
                }
            }
        }
        if (o < src.Length) {
            if (src[o++] == 1 && o < src.Length) {
                // The count is capped to the whole 3-byte entries left, so a truncated block gives
                // a shorter array instead of reading past the end.
                int tc = Math.Min(src[o++], (src.Length - o) / 3);
                r.Taken = new (ushort, byte)[tc];
                for (int t = 0; t < tc; t++) {
                    r.Taken[t] = (BinaryPrimitives.ReadUInt16LittleEndian(src[o..]), src[o + 2]);
                    o += 3;
                }
            }
        }
        if (o < src.Length) {
            if (src[o++] == 1 && src.Length - o >= 3) {
                r.HasLives = true;
                r.MatchId = BinaryPrimitives.ReadUInt16LittleEndian(src[o..]);
                // Entries beyond the seat count are consumed but not stored. A header count of 2
                // and a lives count of 4 stores two entries and skips eight bytes.
                int lc = Math.Min(src[o + 2], (src.Length - o - 3) / 4);
                o += 3;
                for (int lp = 0; lp < lc; lp++) {
                    if (lp < n) {
                        r.Seats[lp].Generation = BinaryPrimitives.ReadUInt16LittleEndian(src[o..]);
                        r.Seats[lp].LifeId = BinaryPrimitives.ReadUInt16LittleEndian(src[(o + 2)..]);
                    }
                    o += 4;
                }
            }
        }
        if (o < src.Length) {
            if (src[o++] == 1 && o < src.Length) {
                int cn = Math.Min(src[o++], (src.Length - o) / 2);
                r.AimCams = new ushort[cn];
                for (int cp = 0; cp < cn; cp++) {
                    r.AimCams[cp] = BinaryPrimitives.ReadUInt16LittleEndian(src[o..]);
                    o += 2;
                }
            }
        }
        if (o < src.Length) {
            // Needs the count byte and the uint16 frame. Slots are capped to the whole 76-byte
            // records that remain.
            if (src[o++] == 1 && o + 3 <= src.Length) {
                int n2 = Math.Min(src[o], (src.Length - o - 3) / 76);
                ushort frame = BinaryPrimitives.ReadUInt16LittleEndian(src[(o + 1)..]);
                o += 3;
                r.Shots = new NetHostShotBlock(frame, NetHostShotBlock.ReadSlots(src[o..], n2));
                o += n2 * 76;
            }
        }
        if (o < src.Length) {
            if (src[o++] == 1 && o < src.Length) {
                // Each record starts with its seat byte, which picks the seat here and sits at
                // offset 0 of the layout ReadDeathPose parses.
                int poseCount = Math.Min(src[o++], (src.Length - o) / DeathPoseSize);
                for (int pc = 0; pc < poseCount; pc++) {
                    int seat = src[o];
                    if (seat < n) {
                        r.Seats[seat].HasDeathPose = true;
                        r.Seats[seat].DeathPose = ReadDeathPose(src[o..]);
                    }
                    o += DeathPoseSize;
                }
            }
        }
        return r;
    }
    // seat byte, flags byte (HasRest | OnFoot<<1 | RestFromHips<<2 | RestNoHeading<<3), position vec3 at 2, facing vec3 at 14, lateral X/Z floats at 26, gun vec3 at 34,
    // legs anim/frame at 46, torso anim/frame at 49, rest pelvis vec3 at 52, rest heading int16 at 64 (66 B total):
    private static void WriteDeathPose(Span<byte> d, byte seat, NetDeathPose p) {
        d[0] = seat;
        d[1] = (byte)((p.HasRest ? 1 : 0) | (p.OnFoot ? 2 : 0) | (p.RestFromHips ? 4 : 0) | (p.RestNoHeading ? 8 : 0));
        WriteVec(d[2..], p.Position);
        WriteVec(d[14..], p.Facing);
        BinaryPrimitives.WriteSingleLittleEndian(d[26..], p.LateralX);
        BinaryPrimitives.WriteSingleLittleEndian(d[30..], p.LateralZ);
        WriteVec(d[34..], p.Gun);
        d[46] = p.LegsAnim;
        BinaryPrimitives.WriteUInt16LittleEndian(d[47..], p.LegsFrame);
        d[49] = p.TorsoAnim;
        BinaryPrimitives.WriteUInt16LittleEndian(d[50..], p.TorsoFrame);
        // Without a rest pose the pelvis and heading go out as zeros. ReadDeathPose reads them
        // whatever the flag says.
        WriteVec(d[52..], p.HasRest ? p.RestPelvis : Vector3.Zero);
        BinaryPrimitives.WriteInt16LittleEndian(d[64..], p.HasRest ? p.RestHeading : (short)0);
    }
    /// <summary>
    /// Mirrors WriteDeathPose field by field. The seat byte at offset 0 is left to the caller.
    /// </summary>
    private static NetDeathPose ReadDeathPose(ReadOnlySpan<byte> d) => new NetDeathPose {
        HasRest = (d[1] & 1) != 0,
        OnFoot = (d[1] & 2) != 0,
        RestFromHips = (d[1] & 4) != 0,
        RestNoHeading = (d[1] & 8) != 0,
        Position = ReadVec(d[2..]),
        Facing = ReadVec(d[14..]),
        LateralX = BinaryPrimitives.ReadSingleLittleEndian(d[26..]),
        LateralZ = BinaryPrimitives.ReadSingleLittleEndian(d[30..]),
        Gun = ReadVec(d[34..]),
        LegsAnim = d[46],
        LegsFrame = BinaryPrimitives.ReadUInt16LittleEndian(d[47..]),
        TorsoAnim = d[49],
        TorsoFrame = BinaryPrimitives.ReadUInt16LittleEndian(d[50..]),
        RestPelvis = ReadVec(d[52..]),
        RestHeading = BinaryPrimitives.ReadInt16LittleEndian(d[64..])
    };
    private static void WriteThrowVec(Span<byte> d, Vector3 v) {
        for (int i = 0; i < 3; i++) {
            // Rounding and clamping before the cast make large values saturate instead of
            // wrapping: 20 becomes 32767, which reads back as about 15.9995.
            float t = Math.Clamp(MathF.Round(v[i] * ThrowScale), -32768f, 32767f);
            BinaryPrimitives.WriteInt16LittleEndian(d[(i * 2)..], (short)t);
        }
    }

    /// <summary>
    /// Only divides by the scale, so each component carries up to 1/4096 of rounding loss.
    /// </summary>
    private static Vector3 ReadThrowVec(ReadOnlySpan<byte> d) => new(BinaryPrimitives.ReadInt16LittleEndian(d) / ThrowScale, BinaryPrimitives.ReadInt16LittleEndian(d[2..]) / ThrowScale, BinaryPrimitives.ReadInt16LittleEndian(d[4..]) / ThrowScale);
    // seat block, 62 bytes: flags byte, position vec3, speed vec3, facing vec3 (3 x int16/32767), up vec3 (3 x int16/32767), yaw int16 (deg * 65536/360), pitch int16 (deg*100), aim epoch byte, health u16, weapon sbyte, weapons u16, ammo0/1 int16, controls u16,
    // points/kills/deaths int16 each, lastAttacker/lastBeam sbyte, lastFlags byte
    public static void WriteSeat(Span<byte> d, in PlayerNetState s, short points, short kills, short deaths) {
        // Every offset here must match ReadSeat and stay within SeatSize, because Write and Read
        // step by that constant.
        d[0] = s.Flags;
        WriteVec(d[1..], s.Position);
        WriteVec(d[13..], s.Speed);
        WriteUnit(d[25..], s.Facing);
        WriteUnit(d[31..], s.Up);
        // Wrap subtracts whole turns, then 65536/360 steps per degree fill int16. 270 becomes 270
        // - 360*floor(450/360) = -90, encoded as -16384, which ReadSeat turns back into -90;
        // exactly 180 wraps to -180, encoded as -32768.
        BinaryPrimitives.WriteInt16LittleEndian(d[37..], (short)Math.Clamp(MathF.Round(Wrap(s.Yaw) * 65536f / 360f), -32768f, 32767f));
        // Hundredths of a degree, clamped to ±180 degrees: 45.5 is sent as 4550.
        BinaryPrimitives.WriteInt16LittleEndian(d[39..], (short)Math.Clamp(MathF.Round(s.Pitch * 100f), -18000f, 18000f));
        d[41] = s.AimEpoch;
        BinaryPrimitives.WriteUInt16LittleEndian(d[42..], s.Health);
        // Signed values go out as their raw byte and are cast back to sbyte on read, so -1
        // round-trips through 0xFF; the same holds for LastAttacker and LastBeam.
        d[44] = (byte)s.Weapon;
        BinaryPrimitives.WriteUInt16LittleEndian(d[45..], s.Weapons);
        BinaryPrimitives.WriteInt16LittleEndian(d[47..], s.Ammo0);
        BinaryPrimitives.WriteInt16LittleEndian(d[49..], s.Ammo1);
        BinaryPrimitives.WriteUInt16LittleEndian(d[51..], s.Controls);
        BinaryPrimitives.WriteInt16LittleEndian(d[53..], points);
        BinaryPrimitives.WriteInt16LittleEndian(d[55..], kills);
        BinaryPrimitives.WriteInt16LittleEndian(d[57..], deaths);
        d[59] = (byte)s.LastAttacker;
        d[60] = (byte)s.LastBeam;
        d[61] = s.LastFlags;
    }
    public static PlayerNetState ReadSeat(ReadOnlySpan<byte> d, out short points, out short kills, out short deaths) {
        // Scores come back through out parameters because they live in Snapshot's parallel arrays,
        // not in PlayerNetState.
        points = BinaryPrimitives.ReadInt16LittleEndian(d[53..]);
        kills = BinaryPrimitives.ReadInt16LittleEndian(d[55..]);
        deaths = BinaryPrimitives.ReadInt16LittleEndian(d[57..]);
        return new PlayerNetState {
            Flags = d[0],
            Position = ReadVec(d[1..]),
            Speed = ReadVec(d[13..]),
            Facing = ReadUnit(d[25..]),
            Up = ReadUnit(d[31..]),
            Yaw = BinaryPrimitives.ReadInt16LittleEndian(d[37..]) * 360f / 65536f,
            Pitch = BinaryPrimitives.ReadInt16LittleEndian(d[39..]) / 100f,
            AimEpoch = d[41],
            Health = BinaryPrimitives.ReadUInt16LittleEndian(d[42..]),
            Weapon = (sbyte)d[44],
            Weapons = BinaryPrimitives.ReadUInt16LittleEndian(d[45..]),
            Ammo0 = BinaryPrimitives.ReadInt16LittleEndian(d[47..]),
            Ammo1 = BinaryPrimitives.ReadInt16LittleEndian(d[49..]),
            Controls = BinaryPrimitives.ReadUInt16LittleEndian(d[51..]),
            LastAttacker = (sbyte)d[59],
            LastBeam = (sbyte)d[60],
            LastFlags = d[61]
        };
    }
    // Three floats (12 B), little-endian.
    private static void WriteVec(Span<byte> d, Vector3 v) {
        BinaryPrimitives.WriteSingleLittleEndian(d, v.X);
        BinaryPrimitives.WriteSingleLittleEndian(d[4..], v.Y);
        BinaryPrimitives.WriteSingleLittleEndian(d[8..], v.Z);
    }
    private static Vector3 ReadVec(ReadOnlySpan<byte> d) => new(BinaryPrimitives.ReadSingleLittleEndian(d), BinaryPrimitives.ReadSingleLittleEndian(d[4..]), BinaryPrimitives.ReadSingleLittleEndian(d[8..]));
    /// <summary>
    /// Each component is scaled by 32767 and clamped symmetrically, so (0, 1, 0) encodes as (0,
    /// 32767, 0) and values outside [-1, 1] saturate.
    /// </summary>
    private static void WriteUnit(Span<byte> d, Vector3 v) {
        BinaryPrimitives.WriteInt16LittleEndian(d, (short)Math.Clamp(MathF.Round(v.X * 32767f), -32767f, 32767f));
        BinaryPrimitives.WriteInt16LittleEndian(d[2..], (short)Math.Clamp(MathF.Round(v.Y * 32767f), -32767f, 32767f));
        BinaryPrimitives.WriteInt16LittleEndian(d[4..], (short)Math.Clamp(MathF.Round(v.Z * 32767f), -32767f, 32767f));
    }
    private static Vector3 ReadUnit(ReadOnlySpan<byte> d) {
        Vector3 v = new(BinaryPrimitives.ReadInt16LittleEndian(d) / 32767f, BinaryPrimitives.ReadInt16LittleEndian(d[2..]) / 32767f, BinaryPrimitives.ReadInt16LittleEndian(d[4..]) / 32767f);
        // Renormalizing removes the quantization error. An all-zero vector is returned unchanged,
        // because normalizing it would divide by zero.
        return v.LengthSquared > 0f ? v.Normalized() : v;
    }

    // Wrap to [-180, 180) for int16 headroom.
    private static float Wrap(float degrees) => degrees - 360f * MathF.Floor((degrees + 180f) / 360f);
}
