/*
 * Mirrors the state of breakable and movable arena pieces and of a single turret between hosts.
 * Capture collects the matching scene entities in id order and packs each into one state byte.
 * Write and Read move those bytes, plus an optional turret record, through a buffer. Apply walks
 * the receiving scene's own id-ordered list and hands each byte to the element at the same
 * position, so both sides must hold the same set of elements for positions to line up.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using MphRead;
using MphRead.Entities;
using MphRecomp.Arenas;

namespace MphRecomp.Multiplayer.Net
{
    // The shared world state: destructible arena elements and the turret.
    public sealed class NetWorld
    {
        // One state byte per destructible element, in id order: up and hit
        // bits plus a six-bit break count.
        public byte[] States = System.Array.Empty<byte>();
        /// <summary>
        /// Null when the scene had no turret, in which case Write sends only a zero flag byte.
        /// </summary>
        public NetTurret Turret;
        public const byte Up = 1, Hit = 2;
        private const int TurretSize = 13;

        /// <summary>
        /// Counts the count byte, the state bytes, the turret flag byte, and 13 turret bytes when a
        /// turret is present. Five elements plus a turret give 1 + 5 + 1 + 13 = 20.
        /// </summary>
        public int Size => 1 + States.Length + 1 + (Turret != null ? TurretSize : 0);

        // The lists come out id-sorted.
        public static List<EnemyInstanceEntity> Elements(Scene scene)
        {
            var elements = new List<EnemyInstanceEntity>();
            foreach (EntityBase entity in scene.Entities)
            {
                // Only these six types count as elements, and each is cast to EnemyInstanceEntity.
                if (entity is EchoesCrateEntity or EchoesBreakableEntity or MiningPlazaPillarEntity
                    or MiningPlazaGateEntity or MiningPlazaCrateEntity or MainQuarryCraneEntity)
                {
                    elements.Add((EnemyInstanceEntity)entity);
                }
            }
            // Sorting by id gives both sides the same order however the scene stores its entities.
            // This shared order is what lets Apply pair states by index.
            elements.Sort((a, b) => a.Id.CompareTo(b.Id));
            return elements;
        }

        public static EchoesTurretEntity TurretOf(Scene scene)
        {
            // Returns the first turret found, so any further turrets are not mirrored.
            foreach (EntityBase entity in scene.Entities)
            {
                if (entity is EchoesTurretEntity turret)
                {
                    return turret;
                }
            }
            return null;
        }

        public static NetWorld Capture(Scene scene)
        {
            List<EnemyInstanceEntity> elements = Elements(scene);
            EchoesTurretEntity turret = TurretOf(scene);
            // Null tells the caller there is no world state to send for this arena.
            if (elements.Count == 0 && turret == null)
            {
                return null;
            }

            // At most 255 elements fit because the count is written as one byte. Elements past
            // that, in id order, are not sent.
            var snapshot = new NetWorld { States = new byte[System.Math.Min(elements.Count, 255)], Turret = turret?.NetCapture() };
            for (int i = 0; i < snapshot.States.Length; i++)
            {
                (bool up, bool flash, int ramp) = elements[i] switch
                {
                    EchoesCrateEntity c => (c.Up, c.Flash, c.Breaks),
                    EchoesBreakableEntity b => (b.Up, b.Flash, b.Breaks),
                    MiningPlazaPillarEntity p => (!p.Fallen, false, p.Breaks),
                    MiningPlazaGateEntity g => (!g.Opened, false, 0),
                    MiningPlazaCrateEntity r => (r.Up, r.Flash, r.Breaks),
                    MainQuarryCraneEntity c => (c.WallUp, false, c.Swings),
                    _ => (false, false, 0),
                };
                // Bit 0 is up, bit 1 is hit, and bits 2 to 7 hold the low six bits of the count.
                // Up, not hit, with 3 breaks gives 1 | 0 | 12 = 13, and a count of 70 wraps to 6.
                snapshot.States[i] = (byte)((up ? Up : 0) | (flash ? Hit : 0) | ((ramp & 0x3F) << 2));
            }
            return snapshot;
        }

        public void Apply(Scene scene)
        {
            List<EnemyInstanceEntity> elements = Elements(scene);
            // Pairs states by index, stopping at the shorter of the local list and the received
            // states.
            for (int i = 0; i < elements.Count && i < States.Length; i++)
            {
                byte flags = States[i];
                bool up = (flags & Up) != 0, flash = (flags & Hit) != 0;
                // Recovers the six-bit count. Each element type decides what up, flash and the
                // count mean for it.
                int ramp = flags >> 2;
                switch (elements[i])
                {
                    case EchoesCrateEntity crate:
                        crate.NetApply(up, flash, ramp);
                        break;
                    case EchoesBreakableEntity breakable:
                        breakable.NetApply(up, flash, ramp);
                        break;
                    case MiningPlazaPillarEntity pillar:
                        pillar.NetApply(up, flash, ramp);
                        break;
                    case MiningPlazaGateEntity gate:
                        gate.NetApply(up, flash, ramp);
                        break;
                    case MainQuarryCraneEntity core:
                        core.NetApply(up, flash, ramp);
                        break;
                    case MiningPlazaCrateEntity crate:
                        crate.NetApply(up, flash, ramp);
                        break;
                }
            }
            if (Turret != null)
            {
                // Applied only when both the snapshot and the local scene have a turret.
                TurretOf(scene)?.NetApply(Turret);
            }
        }

        public int Write(Span<byte> dest)
        {
            dest[0] = (byte)States.Length;
            States.CopyTo(dest[1..]);
            int at = 1 + States.Length;
            dest[at++] = (byte)(Turret != null ? 1 : 0);
            Turret?.Write(dest[at..]);
            // Returns Size rather than a running offset, so it counts 13 turret bytes whenever
            // Turret is set.
            return Size;
        }

        public static NetWorld Read(ReadOnlySpan<byte> src, out int size)
        {
            size = 0;
            // Needs the count byte and that many state bytes, and otherwise returns null with size
            // 0.
            if (src.Length < 1 || src.Length < 1 + src[0])
            {
                return null;
            }
            size = 1 + src[0];
            var snapshot = new NetWorld { States = src.Slice(1, src[0]).ToArray() };
            // The turret flag byte is optional. If the buffer ends after the states, size stays at
            // 1 + count and Turret is null.
            if (src.Length > size)
            {
                bool has = src[size++] == 1;
                // A flag other than 1, or too few bytes after it, leaves Turret null while size
                // still includes the flag byte.
                if (has && src.Length >= size + TurretSize)
                {
                    snapshot.Turret = NetTurret.Read(src[size..]);
                    size += TurretSize;
                }
            }
            return snapshot;
        }
    }
}
