using System;
using MphRead;
using MphRead.Entities;
using MphRecomp.Arenas;
using OpenTK.Mathematics;

namespace MphRecomp.Replay;

/// <summary>Fingerprints of a match, taken apart so a mismatch says what differs.
/// <see cref="Checksum"/> is one number to check every step against; the parts tell which area
/// disagrees.</summary>
public struct ReplayStateParts
{
    public uint Rng1;
    public uint Rng2;
    public ulong Match;
    public ulong Seat0;
    public ulong Seat1;
    public ulong Seat2;
    public ulong Seat3;
    /// <summary>The players beyond the first four.</summary>
    public ulong Seats4To7;
    public ulong Entities;
    /// <summary>The cosmetic entities, which aren't part of the checksum.</summary>
    public ulong Cosmetic;
    public uint Checksum;

    /// <summary>
    /// Any index of 3 or more returns Seat3.
    /// </summary>
    public readonly ulong Seat(int index) => index switch { 0 => Seat0, 1 => Seat1, 2 => Seat2, _ => Seat3 };

    /// <summary>The parts of the match that don't agree, space-separated; parts outside the checksum
    /// are in parentheses. Empty when they all agree.</summary>
    public readonly string Diff(in ReplayStateParts other)
    {
        // Only Rng1 and Cosmetic lie outside the checksum, which is why they are parenthesised.
        string s = "";
        if (Rng2 != other.Rng2) s += " rng2";
        if (Match != other.Match) s += " match";
        for (int i = 0; i < 4; i++)
            if (Seat(i) != other.Seat(i)) s += $" seat{i}";
        if (Seats4To7 != other.Seats4To7) s += " seats4-7";
        if (Entities != other.Entities) s += " entities";
        if (Rng1 != other.Rng1) s += " (rng1)";
        if (Cosmetic != other.Cosmetic) s += " (cosmetic)";
        return s.Trim();
    }
}

/// <summary>A fingerprint of the parts of a match that have to come out the same on any two
/// builds.
/// Not a hash of memory: it covers the rng, the match state and scores, each player's state and the
/// entities' positions. A replay that checksums the same has made the same decisions; one that
/// doesn't has already diverged and playing it on would only be noise.</summary>
public static class ReplayState
{
    private const PlayerFlags2 DrawFlags2 = PlayerFlags2.FallApart | PlayerFlags2.EchoesSplitter;

    /// <summary>Entity types hashed apart from the rest, outside the checksum.</summary>
    public static bool IsCosmetic(EntityType type) => (int)type switch
    {
        1 or 16 or 18 or 21 => true,
        _ => false,
    };

    /// <summary>How many entity types get their own slot in <see cref="CaptureByType"/>.</summary>
    /// <remarks>A type above the last slot joins slot 31.</remarks>
    public const int TypeSlots = 32;

    public static ReplayStateParts Capture(Scene scene, bool turretState = true)
    {
        // Both rng words are kept for Diff, but only Rng2 enters the checksum.
        var parts = new ReplayStateParts { Rng1 = Rng.Rng1, Rng2 = Rng.Rng2 };

        var match = Hash.Start();
        match.Add((uint)GameState.MatchState);
        match.Add(GameState.MatchTime);
        // The first four players' scores; the rest are in the seats 4-7 part.
        for (int i = 0; i < 4; i++)
        {
            match.Add(GameState.Points[i]);
            match.Add(GameState.TeamPoints[i]);
            match.Add(GameState.Kills[i]);
            match.Add(GameState.Deaths[i]);
        }
        parts.Match = match.Finish();

        // Each of the first four players gets a word of its own, zero when the seat is empty.
        for (int i = 0; i < 4; i++)
        {
            // An empty seat, or one beyond PlayerCount, hashes as 0.
            ulong seat = i < PlayerEntity.PlayerCount && PlayerEntity.Players[i] is { } p ? SeatHash(p) : 0;
            switch (i)
            {
                case 0: parts.Seat0 = seat; break;
                case 1: parts.Seat1 = seat; break;
                case 2: parts.Seat2 = seat; break;
                default: parts.Seat3 = seat; break;
            }
        }
        // Players beyond the first four share one word, which only exists when the build allows
        // more than four, so four-player checksums stay unchanged.
        if (PlayerEntity.MaxPlayers > 4)
        {
            Hash seats = Hash.Start();
            for (int i = 4; i < PlayerEntity.MaxPlayers; i++)
            {
                seats.Add(GameState.Points[i]);
                seats.Add(GameState.TeamPoints[i]);
                seats.Add(GameState.Kills[i]);
                seats.Add(GameState.Deaths[i]);
                seats.Add(i < PlayerEntity.PlayerCount && PlayerEntity.Players[i] is { } p ? SeatHash(p) : 0UL);
            }
            // When MaxPlayers is 4 or less, Seats4To7 stays 0 and never enters the total.
            parts.Seats4To7 = seats.Finish();
        }

        Hash entities = Hash.Start();
        Hash cosmetic = Hash.Start();
        foreach (EntityBase entity in scene.Entities)
        {
            // These two types are left out of both the checksum and the cosmetic part.
            // CaptureByType still counts them.
            if ((int)entity.Type == 25 || (int)entity.Type == 200) continue;
            // Cosmetic entities count toward a part of their own.
            if (IsCosmetic(entity.Type)) { AddEntity(ref cosmetic, entity); continue; }
            AddEntity(ref entities, entity);
            // A turret's own state isn't in the generic entity fields, so it goes in too; older
            // recordings were hashed without it.
            if (turretState && entity is EchoesTurretEntity turret)
                AddTurret(ref entities, turret);
        }
        parts.Entities = entities.Finish();
        parts.Cosmetic = cosmetic.Finish();

        var total = Hash.Start();
        total.Add(parts.Rng2);
        total.Add(parts.Match);
        // Seats 4-7 only go in when the build allows more than four players, so a four-player
        // build's checksum is unchanged.
        total.Add(parts.Seat0); total.Add(parts.Seat1);
        total.Add(parts.Seat2); total.Add(parts.Seat3);
        if (PlayerEntity.MaxPlayers > 4)
            total.Add(parts.Seats4To7);
        total.Add(parts.Entities);
        ulong h = total.Finish();
        // Folds the 64-bit hash into 32 bits by XORing in its high half: h = 0x0000000100000002
        // gives 3.
        parts.Checksum = (uint)(h ^ (h >> TypeSlots));
        return parts;
    }

    /// <summary>The entities hashed apart by type, one slot per type, so a mismatch shows which type
    /// differs. <paramref name="byType"/> wants <see cref="TypeSlots"/> slots; a type above the last
    /// slot joins it.</summary>
    public static void CaptureByType(Scene scene, Span<ulong> byType)
    {
        Span<Hash> hashes = stackalloc Hash[TypeSlots];
        for (int i = 0; i < TypeSlots; i++) hashes[i] = Hash.Start();
        foreach (EntityBase entity in scene.Entities)
            AddEntity(ref hashes[Math.Min((int)entity.Type, TypeSlots - 1)], entity);
        // A shorter span gets only its first slots. A longer one keeps whatever it held past slot
        // 31.
        for (int i = 0; i < TypeSlots && i < byType.Length; i++)
            byType[i] = hashes[i].Finish();
    }

    /// <summary>One player's own word: their network snapshot, their flags (without the draw-only
    /// ones) and their camera.</summary>
    static ulong SeatHash(PlayerEntity p)
    {
        PlayerNetState n = p.NetCapture();
        Hash h = Hash.Start();
        h.Add(n.Flags);
        h.Add(n.Position.X); h.Add(n.Position.Y); h.Add(n.Position.Z);
        h.Add(n.Speed.X); h.Add(n.Speed.Y); h.Add(n.Speed.Z);
        h.Add(n.Facing.X); h.Add(n.Facing.Y); h.Add(n.Facing.Z);
        h.Add(n.Up.X); h.Add(n.Up.Y); h.Add(n.Up.Z);
        h.Add(n.Yaw); h.Add(n.Pitch);
        h.Add(n.Health);
        // Weapon and the ammo counts are narrowed before widening, so sign extension doesn't reach
        // the hash: ammo of -1 hashes as 0xFFFF.
        h.Add((uint)(byte)n.Weapon);
        h.Add(n.Weapons);
        h.Add((uint)(ushort)n.Ammo0);
        h.Add((uint)(ushort)n.Ammo1);
        h.Add(n.Controls);
        h.Add((uint)p.Flags1);
        // FallApart and EchoesSplitter are masked out, so they can never change the checksum.
        h.Add((uint)p.Flags2 & ~(uint)DrawFlags2); // draw-only bits, see above
        var cam = p.CameraInfo;
        h.Add(cam.Position.X); h.Add(cam.Position.Y); h.Add(cam.Position.Z);
        h.Add(cam.Target.X); h.Add(cam.Target.Y); h.Add(cam.Target.Z);
        h.Add(cam.UpVector.X); h.Add(cam.UpVector.Y); h.Add(cam.UpVector.Z);
        h.Add(cam.Fov);
        return h.Finish();
    }

    /// <summary>A turret's own state: its state machine and armed flag, who occupies and holds it,
    /// its health, shots, aim and timers.</summary>
    private static void AddTurret(ref Hash h, EchoesTurretEntity t)
    {
        // Armed sits at bit 8, so a State value of 0x100 or more would collide with it.
        h.Add((uint)t.State | (t.Armed ? 0x100u : 0u));
        h.Add(t.Occupant?.SlotIndex ?? -1);
        h.Add(t.Held?.SlotIndex ?? -1);
        h.Add(t.Hp);
        h.Add(t.Shots);
        h.Add(t.Yaw); h.Add(t.Pitch);
        h.Add(t.SinceShot);
        h.Add(t.StateTime);
    }

    private static void AddEntity(ref Hash h, EntityBase entity)
    {
        // Type with the active and initialized flags, then the position. The fingerprint is
        // cheap precisely because it doesn't try to be exhaustive.
        h.Add((uint)entity.Type
            | (entity.Active ? 0x10000u : 0u)
            | (entity.Initialized ? 0x20000u : 0u));
        Vector3 pos = entity.Position;
        h.Add(pos.X);
        h.Add(pos.Y);
        h.Add(pos.Z);
    }

    /// <summary>A player as their slot index, or -1 for none.</summary>
    internal static int SlotIndexOf(MphRead.Entities.PlayerEntity? p) => p?.SlotIndex ?? -1;

    /// <summary>A float as the hex of its bits, so it reads back exactly.</summary>
    internal static string FloatBits(float f) => $"{BitConverter.SingleToInt32Bits(f):x8}";

    /// <summary>A vector as its three floats' bits, comma-joined: <c>x,y,z</c>.</summary>
    internal static string VectorBits(Vector3 v) => $"{FloatBits(v.X)},{FloatBits(v.Y)},{FloatBits(v.Z)}";

    /// <summary>
    /// FNV-1a 64 taken over 32-bit words rather than bytes, then run through the splitmix64
    /// finalizer. Changing any constant or the word order changes every checksum already recorded.
    /// </summary>
    private struct Hash
    {
        private ulong _h;

        public static Hash Start() => new() { _h = 14695981039346656037UL };

        public void Add(uint value)
        {
            _h = (_h ^ value) * 1099511628211UL;
        }

        public void Add(int value) => Add((uint)value);

        // A float is hashed as its bits.
        public void Add(float value) => Add((uint)BitConverter.SingleToInt32Bits(value));

        public void Add(ulong value)
        {
            // Low word first, then high.
            Add((uint)value);
            Add((uint)(value >> 32));
        }

        public readonly ulong Finish()
        {
            ulong h = _h;
            h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
            h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL;
            return h ^ (h >> 31);
        }
    }
}
