/*
 * Decides, once per call for each bot player, whether that bot should walk to a turret's seat or
 * to its slot, and returns a BotErrand with a target position, facing and hold flags and a jump
 * kind. Errand picks or keeps a job per player slot, using a deterministic hash roll and rest
 * timers. Go and GoStep then either head straight for the goal when it is near and unobstructed,
 * or follow the turret's navigation nodes one hop at a time. With the HostTurretBotNav switch on,
 * Route, Replan and the ledge tests add path search, ban lists and jumps. All state is static and
 * per slot, and Start must run before the first Errand for a turret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using OpenTK.Mathematics;
using static System.MathF;
using static MphRead.Entities.PlayerEntity;

namespace MphRecomp.Arenas
{
    /// <summary>
    /// Every array below is indexed by the player's SlotIndex, and Errand returns null for any slot
    /// outside 0 to 15.
    /// </summary>
    public static class EchoesTurretBots
    {
        /// <summary>
        /// Reach is the errand radius in units, and Level is both a vertical tolerance and the
        /// range multiplier that keeps a job alive (30 × 1.5 = 45 units).
        /// </summary>
        private const int Slots = 16;
        private const float Reach = 30f;
        private const float Close = 4f;
        private const float Level = 1.5f;
        /// <summary>
        /// The distance limits (HopReached, JumpFrom, OverSlot) are compared against vertical or
        /// horizontal offsets, and several of them appear squared in GoStep, e.g. 2.5² = 6.25.
        /// </summary>
        private const float HopReached = 1.2f;
        private const float JumpFrom = 2.5f;
        private const float OverSlot = 1f;
        /// <summary>
        /// Progress tracking used by Replan: a hop counts as closer only after a 0.3 unit gain, and
        /// it is abandoned when the bot is 4 units worse than its best, or more than 12 units away
        /// with a blocked line, or when no gain has come for 50 frames.
        /// </summary>
        private const float Gain = 0.3f;
        private const float Lost = 4f;
        private const float Stray = 12f;
        private const int StuckFrames = 50;
        private const int JumpFrames = 30;
        /// <summary>
        /// Each slot keeps at most this many banned edges; when the list is full the oldest is
        /// dropped.
        /// </summary>
        private const int Banned = 8;

        /// <summary>
        /// A slot's current errand; None also covers resting between attempts.
        /// </summary>
        private enum Job
        {
            None,
            Seat,
            Slot
        }

        public static bool On { get; set; } = true;

        /// <summary>
        /// Tallies, reset by Start: [0] seat attempts, [1] seat jobs taken, [2] slot attempts, [3]
        /// slot jobs taken, [4] hop advances, [5] frames a jump was requested.
        /// </summary>
        public static readonly int[] Counts = new int[6];

        /// <summary>
        /// When set, the first bot to ask while the turret is free starts a 180 frame timer;
        /// whichever bot asks after it expires is put into the seat. _forceAt is shared by all
        /// slots, and 0 means no timer is running.
        /// </summary>
        public static bool ForceSeat { get; set; } = false;
        private static int _forceAt;

        internal static EchoesTurretEntity? Live;

        /// <summary>
        /// Per-slot errand state: job, deadline frame, rest-until frame, and the last frame Errand
        /// was called.
        /// </summary>
        private static readonly Job[] _job = new Job[Slots];
        private static readonly int[] _until = new int[Slots];
        private static readonly int[] _rest = new int[Slots];
        private static readonly int[] _asked = new int[Slots];
        /// <summary>
        /// Per-slot path state: latched close-approach flag, current and previous graph node, best
        /// flat distance, last progress frame, stuck count, jump window end, remembered slide edge
        /// and banned edges.
        /// </summary>
        private static readonly bool[] _rolling = new bool[Slots];
        private static readonly NodeData3?[] _hop = new NodeData3?[Slots];
        private static readonly NodeData3?[] _prev = new NodeData3?[Slots];
        private static readonly float[] _best = new float[Slots];
        private static readonly int[] _since = new int[Slots];
        private static readonly int[] _tries = new int[Slots];
        private static readonly int[] _jumpUntil = new int[Slots];
        private static readonly (int From, int To)[] _cut = new (int From, int To)[Slots];
        private static readonly List<(int From, int To)>[] _banned =
            Enumerable.Range(0, Slots).Select(_ => new List<(int From, int To)>()).ToArray();
        /// <summary>
        /// The last target and jump kind handed out, kept only for ToOf and JumpOf.
        /// </summary>
        private static readonly Vector3[] _to = new Vector3[Slots];
        private static readonly int[] _jumpOf = new int[Slots];

        /// <summary>
        /// Built lazily from the turret's nodes and cleared by Start, so each turret builds its own
        /// graph.
        /// </summary>
        private static List<int>[]? _links;
        private static HashSet<(int From, int To)>? _cuts;
        private static IReadOnlyList<NodeData3>? _nodes;
        private static NodeData3? _seatNode;
        private static NodeData3? _slotNode;
        private static bool _graph;

        /// <summary>
        /// Clears every slot and the cached graph. Watch(-1) resets all progress trackers and also
        /// empties the ban lists, which the single-slot form leaves alone.
        /// </summary>
        internal static void Start(EchoesTurretEntity turret)
        {
            Live = turret;
            Array.Clear(_job);
            Array.Clear(_until);
            Array.Clear(_rest);
            Array.Clear(_asked);
            Array.Clear(_rolling);
            Array.Clear(_hop);
            Array.Clear(_prev);
            Watch(-1, 0);
            Array.Clear(Counts);
            _forceAt = 0;
            _nodes = null;
            _links = null;
            _cuts = null;
            _slotNode = null;
            _seatNode = null;
            _graph = false;
        }

        /// <summary>
        /// Gives a value in 0–99 that depends only on slot and frame, so a given bot asking on a
        /// given frame always gets the same outcome.
        /// </summary>
        internal static int Roll(int slot, int frame) => (int)(Hash(slot, frame) % 100);

        /// <summary>
        /// Maps the hash to 0–2000, then scales it to −1.000…1.000 in steps of 0.001.
        /// </summary>
        internal static float Signed(int slot, int frame) =>
            ((Hash(slot, frame) % 2001) / 1000f) - 1f;

        /// <summary>
        /// Multiplies and xor-shifts slot and frame with wrapping int arithmetic; &gt;&gt;&gt; is
        /// an unsigned shift, so no sign bits are carried in.
        /// </summary>
        private static uint Hash(int slot, int frame)
        {
            int h = (frame * unchecked((int)0x9E3779B1)) ^ ((slot + 1) * unchecked((int)0x85EBCA77));
            h = (h ^ (h >>> 15)) * unchecked((int)0x85EBCA77);
            return (uint)(h ^ (h >>> 13));
        }

        /// <summary>
        /// Returns null when the bot should do nothing turret-related. Otherwise it returns the
        /// next step of its current job, or picks a new job and recurses once so that the new job's
        /// step is returned on the same frame.
        /// </summary>
        public static BotErrand? Errand(PlayerEntity p)
        {
            EchoesTurretEntity? t = Live;
            int s = p.SlotIndex;

            if (t == null || EchoesTurret.Mirror || !p.IsBot || s < 0 || s >= Slots)
                return null;
            Graph(t);

            int now = t.Frames;
            // A dead or already seated bot drops any job and rests 20 seconds; every rest and
            // deadline counts 60 frames per second.
            if (p.Health == 0 || p.HostSeated)
            {
                if (_job[s] != Job.None)
                    End(s, now, restSeconds: 20);
                return null;
            }

            // With HostTurretBotNav on, a job is dropped with no rest when more than 30 frames
            // pass between calls, so a bot that stopped asking does not resume a stale route. The
            // recursive call after Try sees prevAsked equal to now, so it is not affected.
            int prevAsked = _asked[s];
            _asked[s] = now;
            if (MphRead.Entities.PlayerEntity.HostTurretBotNav && _job[s] != Job.None && now - prevAsked > 30)
                End(s, now, restSeconds: 0);

            switch (_job[s])
            {
                // A seat job lasts while the turret is free, the deadline has not passed and,
                // under HostTurretBotNav, the bot is within 45 units; any failure falls through to
                // End below.
                case Job.Seat:
                    if (t.State == EchoesTurretEntity.TurretState.Free && now <= _until[s] &&
                        (!MphRead.Entities.PlayerEntity.HostTurretBotNav || Within(p, t.EnterCentre, Level)))
                        return Go(t, p, s, t.EnterCentre, _seatNode, slot: false);
                    break;
                // A slot job needs an active turret whose occupant is an enemy of this bot.
                case Job.Slot:
                    if (t.State == EchoesTurretEntity.TurretState.Active && Enemy(t.Occupant, p) && now <= _until[s]
                        && (!MphRead.Entities.PlayerEntity.HostTurretBotNav || Within(p, t.SlotCentre, Level)))
                        return Go(t, p, s, t.SlotCentre, _slotNode, slot: true);
                    break;
                default:
                    // Force seating skips the random roll and rest timers entirely, and a turret
                    // that is not free cancels a pending timer.
                    if (ForceSeat && t.State == EchoesTurretEntity.TurretState.Free)
                    {
                        if (_forceAt == 0)
                        {
                            _forceAt = now + 180;
                        }
                        else if (now >= _forceAt)
                        {
                            _forceAt = 0;
                            t.PutIn(p);
                            return null;
                        }
                    }
                    else if (ForceSeat)
                    {
                        _forceAt = 0;
                    }
                    if (now < _rest[s])
                        return null;
                    // Only one slot may hold the seat job at a time (Taken scans all slots), and
                    // the bot must be within 30 units. A 30% roll starts a 20 second job; a miss
                    // rests the slot 10 seconds.
                    if (t.State == EchoesTurretEntity.TurretState.Free && !Taken(Job.Seat) && Within(p, t.EnterCentre))
                    {
                        if (!Try(s, now, Job.Seat, chance: 30, seconds: 20, restSeconds: 10))
                            return null;
                        return Errand(p);
                    }
                    // The slot job is 50% per attempt, 20 seconds long, with 8 seconds of rest
                    // after a miss, and is also limited to one bot.
                    if (t.State == EchoesTurretEntity.TurretState.Active && Enemy(t.Occupant, p) && !Taken(Job.Slot)
                        && Within(p, t.SlotCentre))
                    {
                        if (!Try(s, now, Job.Slot, chance: 50, seconds: 20, restSeconds: 8))
                            return null;
                        return Errand(p);
                    }
                    return null;
            }
            // Reached when a running job's conditions fail: a seat job rests 20 seconds, a slot
            // job 15.
            End(s, now, restSeconds: _job[s] == Job.Seat ? 20 : 15);
            return null;
        }

        /// <summary>
        /// Records the step so that ToOf and JumpOf can report it after Errand returns.
        /// </summary>
        private static BotErrand Go(EchoesTurretEntity t, PlayerEntity p, int s, Vector3 goal, NodeData3? goalNode, bool slot)
        {
            BotErrand step = GoStep(t, p, s, goal, goalNode, slot);
            _to[s] = step.To;
            _jumpOf[s] = step.Jump;
            return step;
        }

        /// <summary>
        /// Picks an approach point for the slot goal. radial points from EnterCentre out to the
        /// goal. If the bot is within 0.4 units of that line, or within 0.75 units of it and no
        /// more than 1.2 units on the centre side, it heads for the goal itself. Otherwise it aims
        /// 1.6 units back toward the centre along the line. Example: with the bot 1 unit off the
        /// line, cross = 1 &gt; 0.5625, so the aim point is goal − 1.6·radial.
        /// </summary>
        private static Vector3 Mouth(EchoesTurretEntity t, PlayerEntity p, Vector3 goal)
        {
            Vector3 radial = (goal - t.EnterCentre).WithY(0);
            if (radial.LengthSquared < 0.01f)
                return goal;
            radial = radial.Normalized();
            Vector3 rel = (p.Position - goal).WithY(0);
            float along = Vector3.Dot(rel, radial);
            float cross = (rel - radial * along).LengthSquared;
            return cross < 0.16f || (along > -1.2f && cross < 0.5625f) ? goal
                : goal - radial * 1.6f;
        }

        /// <summary>
        /// Direct mode applies when the goal is within 4 units flat and 1.5 vertically with an
        /// unblocked line at chest height, or when there are no nodes to follow. Otherwise the bot
        /// moves along graph hops. Every returned target is a position on a node or goal, never a
        /// direction.
        /// </summary>
        private static BotErrand GoStep(EchoesTurretEntity t, PlayerEntity p, int s, Vector3 goal, NodeData3? goalNode, bool slot)
        {
            Vector3 d0 = goal - p.Position;
            float flat = d0.X * d0.X + d0.Z * d0.Z;
            bool threshold = flat < 16f && Abs(d0.Y) < Level
                && !t.Blocked(p.Position.AddY(0.5f), goal.WithY(p.Position.Y + 0.5f), TestFlags.AffectsPlayers);
            // For slot jobs the close-approach flag latches: once it is set, it stays on out to 8
            // units (64 squared) and 3 vertically, so the bot does not fall back to graph mode at
            // the 4 unit edge.
            _rolling[s] = slot && (threshold || (_rolling[s] && flat < 64f && Abs(d0.Y) < 3f));
            if (threshold || _rolling[s] || _nodes == null || goalNode == null)
            {
                Vector3 to = slot && MphRead.Entities.PlayerEntity.HostTurretBotNav ? Mouth(t, p, goal) : goal;
                // Facing is requested on slot approach unless, under HostTurretBotNav, the bot is
                // strafing in alt form, isn't holding the slot and is over 1 unit away.
                bool face = slot && (!MphRead.Entities.PlayerEntity.HostTurretBotNav || p.Values.AltFormStrafe == 0
                    || p.HostSlotHeld || flat < 1f);
                return new BotErrand(to.WithY(p.Position.Y), face, slot && p.HostSlotHeld, 0);
            }

            int frame = t.Frames;
            bool hunterNav = MphRead.Entities.PlayerEntity.HostTurretBotNav;
            // With no current hop, the walk starts from the nearest visible node, skipping
            // whole-node bans only under HostTurretBotNav.
            NodeData3 hop = _hop[s] ?? NearestSeen(t, p.Position, hunterNav ? _banned[s] : null);
            // Reaching a hop (1.2 units flat, 2 vertical) makes it the previous node and advances
            // to the next one, unless it is already the goal node. Route is used only when there
            // are bans or the turret is active; otherwise the node's own next-hop table decides.
            if (Reached(p, hop))
            {
                _prev[s] = hop;
                if (!ReferenceEquals(hop, goalNode))
                {
                    hop = hunterNav && (_banned[s].Count > 0 || t.State == EchoesTurretEntity.TurretState.Active)
                        ? Route(t, s, hop, goalNode) : NextHop(hop, goalNode);
                    Counts[4]++;
                }
            }
            // Replan compares hop with the stored _hop[s] before it is overwritten, which is how
            // it tells a freshly chosen hop from one it is already tracking.
            hop = hunterNav ? Replan(t, p, s, hop, frame) : hop;
            _hop[s] = hop;
            // The link kind of the edge from the previous node to this hop, 0 when there is no
            // previous node or the edge is not listed in HostNavLinks.
            int link = _prev[s] is { } prev &&
                (MphRead.Entities.PlayerEntity.HostNavLinks?.TryGetValue((prev.Id, hop.Id), out int kind) ?? false) ? kind : 0;

            Vector3 dHop = hop.Position - p.Position;
            int jump = 0;
            // Within 2.5 units of the hop, a typed link or a hop over 1 unit higher asks for a
            // jump: kind 1 on a link of kind 1 when the rise is under 1.5, otherwise kind 2.
            bool atHop = dHop.X * dHop.X + dHop.Z * dHop.Z < 6.25f && (link is >= 1 and <= 3 || dHop.Y > OverSlot);
            if (atHop)
            {
                jump = link == 1 && dHop.Y < Level ? 1 : 2;
                Counts[5]++;
            }
            else if (hunterNav && frame < _jumpUntil[s])
            {
                jump = 2;
                Counts[5]++;
            }
            else if (hunterNav && dHop.Y > 0.5f && dHop.Y < JumpFrom && Ledge(t, p, dHop))
            {
                jump = 1;
                Counts[5]++;
            }
            else if (hunterNav)
            {
                NodeData3? prevNode = _prev[s];
                // A climb over 2.5 units between the previous node and this hop, started near the
                // previous node with the hop 2.5 to 4.5 units above, opens a 30 frame jump window.
                if (prevNode != null && hop.Position.Y - prevNode.Position.Y > JumpFrom && dHop.Y > JumpFrom && dHop.Y < 4.5f
                    && Flat(prevNode.Position - p.Position) < JumpFrom && Ledge(t, p, dHop))
                {
                    _jumpUntil[s] = frame + JumpFrames;
                    jump = 2; Counts[5]++;
                }
                else if (dHop.Y > -0.5f && dHop.Y <= 0.5f && frame - _since[s] > 10 && Lip(t, p, dHop))
                {
                    jump = 1; Counts[5]++;
                }
            }

            Vector3 h = hop.Position;
            // When the hop is not above the bot and the previous node has a clear line both from
            // the bot and to the hop, the bot may steer back to that node. It does so if the
            // straight line to the hop is blocked, or if it already committed to the same
            // previous-node/hop pair while 0.4 to 2 units from it. The remembered pair keeps the
            // choice steady across frames.
            if (hunterNav)
            {
                NodeData3? slide = _prev[s];
                if (slide != null && hop.Position.Y + 0.5f < p.Position.Y + Level
                && Clear(t, slide.Position.AddY(0.5f), hop.Position)
                && Clear(t, p.Position, slide.Position.AddY(0.5f)))
                {
                    float across = Flat(slide.Position - p.Position);
                    bool inReach = across > 0.4f && across < 2f;
                    bool again = inReach && _cut[s] == (slide.Id, hop.Id);
                    if (again || !Clear(t, p.Position, hop.Position))
                    {
                        h = slide.Position; _cut[s] = inReach ? (slide.Id, hop.Id) : (-1, -1);
                    }
                    else _cut[s] = (-1, -1);
                }
            }
            return new BotErrand(h, false, false, jump);
        }

        /// <summary>
        /// Tests three parallel horizontal lines, the centre and 0.4 units to each side, all at
        /// from's height; any RoomBetween hit makes the path unclear. Points under 0.01 units apart
        /// count as clear.
        /// </summary>
        private static bool Clear(EchoesTurretEntity t, Vector3 from, Vector3 to)
        {
            Vector3 flat = to.WithY(from.Y);
            Vector3 delta = flat - from;
            float length = Flat(delta);
            if (length < 0.01f)
                return true;
            Vector3 side = new Vector3(-delta.Z / length, 0f, delta.X / length) * 0.4f;
            return !t.RoomBetween(from, flat) && !t.RoomBetween(from + side, flat + side) && !t.RoomBetween(from - side, flat - side);
        }

        /// <summary>
        /// Returns the hop to keep following, or a replacement. Progress is measured as flat
        /// distance and must improve by more than Gain to reset the 50 frame stuck timer.
        /// </summary>
        private static NodeData3 Replan(EchoesTurretEntity t, PlayerEntity p, int s, NodeData3 hop, int now)
        {
            float d = Flat(hop.Position - p.Position);
            if (!ReferenceEquals(hop, _hop[s]))
            {
                Watch(s, now);
                _best[s] = d;
                return hop;
            }
            if (d < _best[s] - Gain)
            {
                _best[s] = d;
                _since[s] = now;
                return hop;
            }
            // Regression means falling 4 units behind the best distance, or being over 12 units
            // away with the line to the hop blocked.
            bool regressed = d > _best[s] + Lost || (d > Stray && t.Blocked(p.Position.AddY(0.5f), hop.Position.AddY(0.5f), TestFlags.AffectsPlayers));
            bool stuck = now - _since[s] > StuckFrames;
            if (!regressed && !stuck)
                return hop;

            // First time stuck on a hop: try a jump before giving it up.
            if (stuck && !regressed && _tries[s]++ == 0)
            {
                _jumpUntil[s] = now + JumpFrames;
                _since[s] = now;
                return hop;
            }

            NodeData3 next;
            // The second stall on a hop bans the edge from the previous node, or (−1, hop) when
            // there is none, which bans the node as a target everywhere. The new hop excludes the
            // stalled one. A regression only re-picks the nearest visible node under existing
            // bans.
            if (stuck && !regressed)
            {
                List<(int From, int To)> banned = _banned[s];
                if (banned.Count == Banned)
                    banned.RemoveAt(0);
                banned.Add((_prev[s]?.Id ?? -1, hop.Id));
                next = NearestSeen(t, p.Position, banned, hop);
            }
            else
            {
                next = NearestSeen(t, p.Position, _banned[s]);
            }
            // Clearing the previous node and the trackers makes the replacement start fresh,
            // though its ban list is kept.
            _prev[s] = null;
            Watch(s, now);
            _best[s] = Flat(next.Position - p.Position);
            return next;
        }

        /// <summary>
        /// A negative slot resets every slot and empties all ban lists; a valid slot resets only
        /// its own progress fields.
        /// </summary>
        private static void Watch(int s, int now)
        {
            for (int i = s < 0 ? 0 : s; i < (s < 0 ? Slots : s + 1); i++)
            {
                _best[i] = float.MaxValue;
                _since[i] = now;
                _tries[i] = 0;
                _jumpUntil[i] = 0;
                _cut[i] = (-1, -1);
                if (s < 0)
                    _banned[i].Clear();
            }
        }

        private static float Flat(Vector3 d) => Sqrt(d.X * d.X + d.Z * d.Z);

        /// <summary>
        /// Looks up to 1.5 units toward the hop: blocked at 0.3 above the feet but open at the
        /// hop's height plus 0.5 means a step face the bot can jump onto.
        /// </summary>
        private static bool Ledge(EchoesTurretEntity t, PlayerEntity p, Vector3 h)
        {
            float f = Flat(h);
            if (f < 0.01f)
                return false;
            Vector3 reach = new Vector3(h.X / f, 0f, h.Z / f) * Min(f, Level);
            Vector3 lo = p.Position.AddY(0.3f), hi = p.Position.AddY(h.Y + 0.5f);
            return t.Blocked(lo, lo + reach, TestFlags.AffectsPlayers) && !t.Blocked(hi, hi + reach, TestFlags.AffectsPlayers);
        }

        /// <summary>
        /// Like Ledge but shorter: blocked within 1 unit at foot height and open at 0.4 above means
        /// a small lip.
        /// </summary>
        private static bool Lip(EchoesTurretEntity t, PlayerEntity p, Vector3 h)
        {
            float f = Flat(h);
            if (f < 0.01f)
                return false;
            Vector3 reach = new Vector3(h.X / f, 0f, h.Z / f) * Min(f, 1f);
            Vector3 hi = p.Position.AddY(0.4f);
            return t.Blocked(p.Position, p.Position + reach, TestFlags.AffectsPlayers) && !t.Blocked(hi, hi + reach, TestFlags.AffectsPlayers);
        }

        /// <summary>
        /// Dijkstra over Links with a linear scan for the closest unsettled node, stopping once the
        /// destination is settled. first[n] carries the first hop out of the start on the best path
        /// to n. An edge is skipped when it is banned as (−1, n) or (i, n). While the turret is
        /// active, it is also skipped when it crosses the column or leads into a node the column
        /// covers (the destination excepted). An out-of-range id or an unreachable destination
        /// falls back to NextHop.
        /// </summary>
        private static NodeData3 Route(EchoesTurretEntity t, int s, NodeData3 from, NodeData3 dest)
        {
            List<(int From, int To)> banned = _banned[s];
            List<int>[] links = Links();
            bool hold = t.State == EchoesTurretEntity.TurretState.Active;
            HashSet<(int From, int To)>? cuts = hold ? Cuts(t) : null;
            int ns = _nodes!.Count;
            var dist = new float[ns];
            var first = new int[ns];
            var done = new bool[ns];
            Array.Fill(dist, float.MaxValue);
            Array.Fill(first, -1);
            int start = from.Id, finish = dest.Id;
            if (start >= ns || finish >= ns)
                return NextHop(from, dest);
            dist[start] = 0;
            for (; ; )
            {
                int i = -1;
                for (int n = 0; n < ns; n++)
                    if (!done[n] && dist[n] < float.MaxValue && (i < 0 || dist[n] < dist[i]))
                        i = n;
                if (i < 0 || i == finish)
                    break;
                done[i] = true;
                foreach (int neighbour in links[i])
                {
                    if (done[neighbour]
                    || banned.Contains((-1, neighbour)) || banned.Contains((i, neighbour))
                    || cuts?.Contains((i, neighbour)) == true
                    || (cuts != null && neighbour != finish && t.ColumnCovers(_nodes[neighbour].Position)))
                        continue;
                    float weight = dist[i] + (_nodes[neighbour].Position - _nodes[i].Position).Length;
                    if (weight < dist[neighbour])
                    {
                        dist[neighbour] = weight;
                        first[neighbour] = i == start ? neighbour : first[i];
                    }
                }
            }
            return first[finish] < 0 ? NextHop(from, dest) : _nodes[first[finish]];
        }

        /// <summary>
        /// Directed edges whose raised segment passes through the turret column. They are computed
        /// on first use and kept until Start clears the cache.
        /// </summary>
        private static HashSet<(int From, int To)> Cuts(EchoesTurretEntity t)
        {
            if (_cuts is not null)
                return _cuts;
            _cuts = new();
            List<int>[] links = Links();
            for (int i = 0; i < links.Length; i++)
                foreach (int neighbour in links[i])
                    if (t.ColumnBetween(_nodes![i].Position.AddY(0.5f), _nodes[neighbour].Position.AddY(0.5f)))
                        _cuts.Add((i, neighbour));
            return _cuts;
        }

        /// <summary>
        /// Reads each node's table from Index1 as (span, id) pairs. Each id is a neighbour,
        /// skipping self, out-of-range and repeated ids. Spans add up until they reach the node
        /// count, a zero span ends the table, or the values run out. Example: [3, 5, 4, 7, 0, 2]
        /// gives neighbours 5, 7 and 2.
        /// </summary>
        private static List<int>[] Links()
        {
            if (_links is not null)
                return _links;
            int count = _nodes!.Count;
            _links = new List<int>[count];
            for (int i = 0; i < count; i++)
            {
                var list = new List<int>();
                NodeData3 node = _nodes[i];
                for (int j = 0, offset = 0; j < count && node.Index1 + offset + 1 < node.Values.Count; offset += 2)
                {
                    int id = node.Values[node.Index1 + offset + 1];
                    if (id < count && id != i && !list.Contains(id))
                        list.Add(id);
                    int span = node.Values[node.Index1 + offset];
                    if (span == 0)
                        break;
                    j += span;
                }
                _links[i] = list;
            }
            return _links;
        }

        private static bool Reached(PlayerEntity p, NodeData3 node)
        {
            Vector3 d = node.Position - p.Position;
            return d.X * d.X + d.Z * d.Z < 1.44f && Abs(d.Y) < 2f;
        }

        /// <summary>
        /// Uses the same (span, id) table as destination ranges: the spans tile ids from 0 upward,
        /// each range mapping to its next-hop id. Example: with spans [3, 4] and ids [5, 7], dest 5
        /// lies in 3–6, so the next hop is node 7. A table that runs out, or a next id outside the
        /// node list, returns dest so the bot aims straight at it.
        /// </summary>
        private static NodeData3 NextHop(NodeData3 from, NodeData3 dest)
        {
            int offset = 0;
            int start = 0;
            if (from.Values.Count <= from.Index1 + 1)
                return dest;
            if (from.Values[from.Index1] <= dest.Id)
            {
                int end;
                do
                {
                    start += from.Values[from.Index1 + offset];
                    offset += 2;
                    if (from.Index1 + offset + 1 >= from.Values.Count)
                        return dest;
                    end = start + from.Values[from.Index1 + offset];
                } while (end <= dest.Id);
            }
            int next = from.Values[from.Index1 + offset + 1];
            return next >= _nodes!.Count ? dest : _nodes[next];
        }

        /// <summary>
        /// Prefers the closest node within 15 units (225 squared) with an unblocked chest-height
        /// line and, under HostTurretBotNav with an active turret, no column crossing. Failing that
        /// it takes the closest node overall. Only whole-node bans (−1, id) and the skipped node
        /// are excluded, plus column-covered nodes in the same case. It throws no error only when
        /// _nodes is non-empty.
        /// </summary>
        private static NodeData3 NearestSeen(EchoesTurretEntity t, Vector3 at, List<(int From, int To)>? banned = null, NodeData3? skip = null)
        {
            NodeData3? nearest = null;
            NodeData3? seen = null;
            float nearestDist = float.MaxValue;
            float seenDist = float.MaxValue;
            bool avoidColumn = MphRead.Entities.PlayerEntity.HostTurretBotNav && t.State == EchoesTurretEntity.TurretState.Active;
            foreach (NodeData3 node in _nodes!)
            {
                if (ReferenceEquals(node, skip)
                || banned?.Contains((-1, node.Id)) == true
                || (avoidColumn && t.ColumnCovers(node.Position)))
                    continue;
                float d = (node.Position - at).LengthSquared;
                if (d < nearestDist)
                {
                    nearest = node;
                    nearestDist = d;
                }
                if (d < seenDist && d < 225f
                && !t.Blocked(at.AddY(0.5f), node.Position.AddY(0.5f), TestFlags.AffectsPlayers)
                && (!avoidColumn || !t.ColumnBetween(at.AddY(0.5f), node.Position.AddY(0.5f))))
                {
                    seen = node;
                    seenDist = d;
                }
            }
            return seen ?? nearest!;
        }

        /// <summary>
        /// Runs once per Start even when there is no data; the first node list of the first group
        /// is used. With no nodes, goal nodes stay null and GoStep always heads straight for the
        /// goal.
        /// </summary>
        private static void Graph(EchoesTurretEntity t)
        {
            if (_graph)
                return;
            _graph = true;
            NodeData? data = t.NavNodes;
            if (data == null || data.Data.Count == 0 || data.Data[0].Count == 0)
                return;
            _nodes = data.Data[0][0];
            _seatNode = NearestNode(t.EnterCentre);
            _slotNode = NearestNode(t.SlotCentre);
        }

        /// <summary>
        /// Ties in distance go to the lower Id, so the chosen seat and slot nodes are stable.
        /// </summary>
        internal static NodeData3? NearestNode(Vector3 at) => _nodes!.OrderBy(n => (n.Position - at).LengthSquared).ThenBy(n => n.Id).FirstOrDefault();

        /// <summary>
        /// Attempts and successes go to Counts[0]/[1] for the seat and [2]/[3] for the slot.
        /// Success replaces any old route; failure only sets the rest time.
        /// </summary>
        private static bool Try(int s, int now, Job job, int chance, int seconds, int restSeconds)
        {
            int count = job == Job.Seat ? 0 : 2;
            Counts[count]++;
            if (Roll(s, now) < chance)
            {
                Counts[count + 1]++;
                _job[s] = job;
                _until[s] = now + seconds * 60;
                _hop[s] = null;
                _prev[s] = null;
                _banned[s].Clear();
                return true;
            }
            _rest[s] = now + restSeconds * 60;
            return false;
        }

        private static void End(int s, int now, int restSeconds)
        {
            _job[s] = Job.None;
            _rolling[s] = false;
            _rest[s] = now + restSeconds * 60;
            _hop[s] = null;
            _prev[s] = null;
            _banned[s].Clear();
        }

        /// <summary>
        /// These accessors expose per-slot state to outside callers and return neutral values for
        /// out-of-range slots. JobOf gives 0, 1 or 2 in enum order.
        /// </summary>
        public static int JobOf(int s) => s is >= 0 and < Slots ? (int)_job[s] : 0;
        public static Vector3? HopOf(int s) => s is >= 0 and < Slots ? _hop[s]?.Position : null;

        public static Vector3 ToOf(int s) => s is >= 0 and < Slots ? _to[s] : default;
        public static int JumpOf(int s) => s is >= 0 and < Slots ? _jumpOf[s] : 0;

        /// <summary>
        /// One text line per node: index, position to two decimals, and each neighbour followed by
        /// its link-kind letter from HostNavLinks and an x when the edge is a column cut. Cut marks
        /// appear only once Cuts has been built.
        /// </summary>
        public static IEnumerable<string> GraphLines()
        {
            if (_nodes == null) yield break;
            List<int>[] links = Links();
            for (int i = 0; i < _nodes.Count; i++)
            {
                Vector3 p = _nodes[i].Position;
                yield return $"{i} ({p.X:0.00},{p.Y:0.00},{p.Z:0.00}) -> {string.Join(" ", links[i].Select(v => $"{v}{(MphRead.Entities.PlayerEntity.HostNavLinks?.TryGetValue((i, v), out int k) ?? false ? "jdgb"[k - 1].ToString() : "")}{(_cuts?.Contains((i, v)) ?? false ? "x" : "")}"))}";
            }
        }

        private static bool Taken(Job job) => Array.IndexOf(_job, job) >= 0;

        /// <summary>
        /// The occupant counts as an enemy when it is not this bot and either teams are off or the
        /// team indices differ.
        /// </summary>
        private static bool Enemy(PlayerEntity? occupant, PlayerEntity p) => occupant is not null && !ReferenceEquals(occupant, p) && (!MphRead.GameState.Teams || occupant.TeamIndex != p.TeamIndex);
        private static bool Within(PlayerEntity p, Vector3 to, float scale = 1f) => (to - p.Position).LengthSquared < Reach * Reach * scale * scale;
    }
}
