using System;
using System.Collections.Generic;
using System.Linq;
using MphRead;
using MphRead.Entities;
using MphRead.Formats.Culling;
using OpenTK.Mathematics;

namespace MphRecomp.Arenas
{
    // Mining Plaza's gate, carried by an enemy instance. It opens when a team comes close to
    // its goal, or when half the match time is left, and stays open.
    public static class MiningPlazaGate
    {
        // The share of a point or time goal that opens it.
        public const float ScoreShare = 2f / 3f;

        // The share of the match time left that opens it.
        public const float TimeShare = 0.5f;

        // How close to the gate's box, in the ground plane, counts as jumping at it.
        public const float NoJumpNear = 2f;

        // The longest line checked towards a bot's node or along its run.
        public const float NoJumpReach = 8f;

        // How far the speed is projected for the run check.
        public const float NoJumpRun = 30f;

        // A team at the goal share of points, of time, or of the other teams' lives.
        public static bool ScoreReached()
        {
            // Eight team slots are read, so each per-team array needs at least eight entries.
            const int teams = 8;
            switch (GameState.Mode)
            {
                case GameMode.Payload:
                case GameMode.BombArena:
                case GameMode.Survival:
                case GameMode.BattleShipArena:
                case GameMode.Turrets:
                case GameMode.EnemyKing:
                case GameMode.Overtrap:
                    // A goal of 0 or less never opens the gate by points.
                    if (GameState.PointGoal <= 0)
                        return false;
                    for (int team = 0; team < teams; team++)
                        if (GameState.TeamPoints[team] >= Share(GameState.PointGoal))
                            return true;
                    return false;

                case GameMode.Siege:
                case GameMode.Sandwich:
                    // Also keeps the division below from dividing by zero.
                    if (GameState.TimeGoal <= 0)
                        return false;
                    for (int team = 0; team < teams; team++)
                        if (GameState.TeamTime[team] / GameState.TimeGoal >= ScoreShare)
                            return true;
                    return false;

                case GameMode.Control:
                    if (GameState.TimeGoal <= 0)
                        return false;
                    for (int team = 0; team < teams; team++)
                        if (GameState.Time[team] / GameState.TimeGoal >= ScoreShare)
                            return true;
                    return false;

                case GameMode.Battle:
                case GameMode.CaptureTheFlag:
                    for (int team = 0; team < teams; team++)
                        if (GameState.TeamDeaths[team] >= Share(GameState.TeamLives(team) + 1))
                            return true;
                    return false;

                default:
                    return false;
            }
        }
        /// <summary>
        /// Two thirds of the goal, rounded to the nearest whole number and never below 1. A goal of
        /// 10 gives 7, a goal of 4 gives 3, and a goal of 0 gives 1.
        /// </summary>
        public static int Share(int goal) => Math.Max(1, (2 * goal + 1) / 3);

        // The gate spot of each room that has one, by room id.
        static readonly Dictionary<int, GateSpot> _rooms = new();
        internal static void SetRoom(int roomId, EchoesArena.Info? info)
        {
            // Every read and write of _rooms takes this lock.
            lock (_rooms)
            {
                if (info?.Gate != null)
                    _rooms[roomId] = info.Gate;
                else
                    _rooms.Remove(roomId);
            }
        }

        public static bool Solo { get; set; }

        public sealed class GateSpot
        {
            public uint Id { get; set; }
            public float[] Xf { get; set; } = Array.Empty<float>();
            public float Scale { get; set; }
            public float[] End { get; set; } = Array.Empty<float>();
            public float SpinPeriod { get; set; } = 4f;
            public List<float[]> Spin { get; set; } = new(); // curve keys, t 0..1
            public List<float[]> Ease { get; set; } = new(); // frame curve keys
            public float MoveStart { get; set; }
            public float MoveEnd { get; set; }
            public float[]? Ambient { get; set; }
            public List<float[]>? Lights { get; set; }
            public float[]? HoloAmbient { get; set; }
            public List<float[]>? HoloLights { get; set; }
            public int Pass { get; set; } = -1;
            public List<int> HoloPasses { get; set; } = new();
            public List<float[]> HoloXf { get; set; } = new();
            public List<int> GlowPasses { get; set; } = new();
            public float HolosOff { get; set; }
            public float[] Center { get; set; } = Array.Empty<float>();
            public float[] DustFront { get; set; } = Array.Empty<float>();
            public float[] DustBack { get; set; } = Array.Empty<float>();
            public float[] Tris { get; set; } = Array.Empty<float>();
            public List<GateCue> Cues { get; set; } = new();
        }
        public sealed class GateCue
        {
            public float At { get; set; }
            public string Role { get; set; } = "";
        }
        internal static CrateLight? Light(float[]? amb, List<float[]>? lights)
        {
            if (amb == null || amb.Length != 3 || lights == null)
                return null;
            // At most four lights of six numbers each are used; entries of any other length are
            // skipped.
            var lits = lights.Where(l => l.Length == 6).Take(4).ToArray();
            return new CrateLight(new Vector3(amb[0], amb[1], amb[2]),
                lits.Select(l => new Vector3(l[0], l[1], l[2])).ToArray(),
                lits.Select(l => new Vector3(l[3], l[4], l[5])).ToArray());
        }

        // The room's entities with the gate added in multiplayer; every other room passes through.
        public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId,
            IReadOnlyList<EntityBase> entities)
        {
            // Cleared first, so a room without a gate, or a match outside multiplayer, keeps no
            // check left over from the room before.
            PlayerEntity.HostBotNoJumpAt = null;
            GateSpot? spot;
            lock (_rooms)
                if (!GameState.Multiplayer || !_rooms.TryGetValue(roomId, out spot))
                    return entities;
            var list = new List<EntityBase>(entities);
            // One above the highest id present, or 0 for an empty room, so no entity already in
            // the room has the gate's id.
            int nextId = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
            // The gate's index follows the pillars'.
            int group = entities.Count(e => e is MiningPlazaPillarEntity);
            // The same index later picks the room's node set slot once the gate is fully open.
            var gate = new MiningPlazaGateEntity(nextId, group, spot, Light(spot.Ambient, spot.Lights),
                Light(spot.HoloAmbient, spot.HoloLights), scene);
            list.Add(gate);
            // While the gate is shut, bots keep from jumping at its box.
            if (!Solo && spot.Tris.Length != 0)
            {
                var (lo, hi) = Box(spot);
                // Opened is read on every call, so the check stops holding bots back as soon as
                // the gate starts opening.
                PlayerEntity.HostBotNoJumpAt = p => !gate.Opened
                    && JumpsAtBox(lo, hi, p.Position, p.Speed, p.AiData.HostNodePos);
            }
            return list;
        }

        // Piecewise-linear key curve; t outside the keys clamps to their ends.
        static float Curve(List<float[]> keys, float t)
        {
            // With no keys, t passes through unchanged, so an empty ease is linear.
            if (keys.Count == 0)
                return t;
            if (t <= keys[0][0])
                return keys[0][1];
            for (int i = 1; i < keys.Count; i++)
            {
                if (t <= keys[i][0])
                {
                    var a = keys[i - 1]; var b = keys[i];
                    // A key no later than the one before it steps straight to its value, instead
                    // of dividing by a zero or negative span.
                    return b[0] <= a[0] ? b[1]
                        : a[1] + (b[1] - a[1]) * (t - a[0]) / (b[0] - a[0]);
                }
            }
            return keys[^1][1];
        }

        // The gate frame at t seconds: the spot frame with its eased offset applied.
        static float[] MoveXf(GateSpot s, float t)
        {
            // Cloned so the spot's own frame is never changed.
            float[] xf = (float[])s.Xf.Clone();
            if (s.End.Length < 3 || t <= s.MoveStart)
                return xf;
            // Progress through the move, from 0 to 1 before easing. A move from 1 s to 3 s is at
            // 0.5 at 2 s. An empty or reversed span jumps straight to the end.
            float p = s.MoveEnd > s.MoveStart
                ? Math.Clamp((t - s.MoveStart) / (s.MoveEnd - s.MoveStart), 0f, 1f) : 1f;
            p = Curve(s.Ease, p);
            // Only the first three entries are blended; the rest of the frame stays as placed.
            for (int i = 0; i < 3; i++)
                xf[i] = s.Xf[i] + (s.End[i] - s.Xf[i]) * p;
            return xf;
        }

        // A placed frame as a matrix: its axes and origin, swapped to Y-up and scaled.
        internal static Matrix4 Frame(float[] xf, float scale)
        {
            var o = M(ArenaHdWriter.Place(xf, Vector3.Zero));
            // x, z, -y turns the placed frame Y-up, the same swap the constructor applies to
            // Position.
            Vector3 M(Vector3 e) => new Vector3(e.X, e.Z, -e.Y) * scale;
            // Axes are taken relative to the origin and given w = 0, so they carry no translation.
            Vector4 R(Vector3 e) => new(M(ArenaHdWriter.Place(xf, e)) - o, 0);
            return new Matrix4(R(Vector3.UnitX), R(Vector3.UnitY), R(Vector3.UnitZ), new(o, 1));
        }

        // The moving piece's model matrix at t seconds, relative to its resting frame.
        public static Matrix4 Model(GateSpot s, float t)
        {
            // OpenTime is -1 while the gate is shut, so a shut gate gives no movement. So does a
            // frame shorter than nine entries.
            if (t <= 0 || s.Xf.Length < 9)
                return Matrix4.Identity;
            // The resting frame is undone and the moved frame applied, so triangles stored at rest
            // follow the gate.
            return Frame(s.Xf, s.Scale).Inverted() * Frame(MoveXf(s, t), s.Scale);
        }

        // A holo half at the given clock: its placed spot turned about the frame's vertical
        // axis at the curve's angle. The spin has its own period; angles are degrees.
        public static Matrix4 HoloModel(GateSpot s, int k, double clock)
        {
            if (k >= s.HoloXf.Count || s.HoloXf[k].Length < 9)
                return Matrix4.Identity;
            float[] xf = (float[])s.HoloXf[k].Clone();
            // Phase within the spin period, from 0 up to 1. A period of 4 at a clock of 10 gives
            // 0.5. A period of 0 or less holds the phase at 0.
            float t = s.SpinPeriod > 0 ? (float)(clock / s.SpinPeriod % 1) : 0f;
            // Without spin keys, the holo turns a full 360 degrees each period.
            xf[5] += s.Spin.Count > 0 ? Curve(s.Spin, t) : 360 * t;
            return Frame(s.HoloXf[k], s.Scale).Inverted() * Frame(xf, s.Scale);
        }

        // The gate's collision triangles, shut or fully open.
        public static IEnumerable<(Vector3 P0, Vector3 P1, Vector3 P2)> StateTris(GateSpot s, bool open)
        {
            // Open uses the pose at Done. That time is past the move's end, so the ease has
            // finished.
            var m = open ? Model(s, Done(s)) : Matrix4.Identity;
            var t = s.Tris;
            // Nine floats make one triangle; a trailing partial triangle is dropped.
            for (int k = 0; k + 8 < t.Length; k += 9)
                yield return (Vector3.TransformPosition(new Vector3(t[k], t[k + 1], t[k + 2]), m),
                             Vector3.TransformPosition(new Vector3(t[k + 3], t[k + 4], t[k + 5]), m),
                             Vector3.TransformPosition(new Vector3(t[k + 6], t[k + 7], t[k + 8]), m));
        }
        public static (Vector3 Lo, Vector3 Hi) Box(GateSpot s)
        {
            var t = s.Tris;
            // With no triangles, lo stays above hi. NearBox then finds a gap far too large to
            // count as near, so such a box never reports a bot.
            var lo = new Vector3(float.MaxValue);
            var hi = new Vector3(float.MinValue);
            for (int k = 0; k + 2 < t.Length; k += 3)
            {
                var p = new Vector3(t[k], t[k + 1], t[k + 2]);
                lo = Vector3.ComponentMin(lo, p);
                hi = Vector3.ComponentMax(hi, p);
            }
            return (lo, hi);
        }

        // Whether a point is near the box, or its way to the node or along its run is.
        public static bool JumpsAtBox(Vector3 lo, Vector3 hi, Vector3 q, Vector3 speed, Vector3? node)
        {
            if (NearBox(lo, hi, q, NoJumpNear))
                return true;
            // Only the horizontal speed counts, projected NoJumpRun times ahead. LineNearBox then
            // caps the line at NoJumpReach.
            var towards = new Vector3(speed.X, 0, speed.Z) * NoJumpRun;
            // The node is brought to the bot's own height, so only the ground-plane way to it is
            // checked.
            if (node is Vector3 n && LineNearBox(lo, hi, q, new Vector3(n.X, q.Y, n.Z) - q))
                return true;
            // A bot that is still, or nearly still, has no run to check.
            return towards.LengthSquared > 1e-4f && LineNearBox(lo, hi, q, towards);
        }
        static bool LineNearBox(Vector3 lo, Vector3 hi, Vector3 q, Vector3 d)
        {
            float len = d.Length;
            if (len < 1e-4f)
                return false;
            // The line is cut to at most NoJumpReach and sampled at 16 points from near to far. At
            // the full 8 units the points are 0.5 apart, well under NoJumpNear, so no stretch of
            // the line is skipped. The start point is left out because JumpsAtBox tests it first.
            d *= Math.Min(len, NoJumpReach) / len;
            for (int i = 1; i <= 16; i++)
                if (NearBox(lo, hi, q + d * (i / 16f), NoJumpNear))
                    return true;
            return false;
        }
        public static bool NearBox(Vector3 lo, Vector3 hi, Vector3 q, float near)
        {
            float gx = Math.Max(0, Math.Max(lo.X - q.X, q.X - hi.X));
            float gz = Math.Max(0, Math.Max(lo.Z - q.Z, q.Z - hi.Z));
            // Distance is measured in the ground plane only. The height only has to lie between
            // one unit below the box's bottom and its top, with the top itself excluded.
            return gx * gx + gz * gz < near * near && q.Y > lo.Y - 1 && q.Y < hi.Y;
        }

        // When the open state holds: the move's end, or the last cue, whichever is later.
        public static float Done(GateSpot s) =>
            Math.Max(s.MoveEnd, s.Cues.Count == 0 ? 0 : s.Cues.Max(c => c.At)) + 0.5f;
    }

    // One room's gate: an enemy instance that never hurts, opening over its steps.
    public sealed class MiningPlazaGateEntity : EnemyInstanceEntity
    {
        readonly CrateLight _light;
        readonly CrateLight _holoLight;
        readonly int _index;
        int _open = -1; // steps since opening, -1 shut
        readonly int _doneSteps;
        float _startTime;
        int _steps;
        bool _netSeen;
        public MiningPlazaGate.GateSpot Spot { get; }
        public bool Opened => _open >= 0;
        public float OpenTime => _open >= 0 ? _open / 60f : -1f;

        public MiningPlazaGateEntity(int id, int index, MiningPlazaGate.GateSpot spot,
            CrateLight light, CrateLight holoLight, Scene scene)
            : base(new EnemyInstanceEntityData(EnemyType.EnfElec, null), NodeRef.None, scene)
        {
            Id = id;
            _index = index;
            Spot = spot;
            _light = light;
            // Without a holo light, the holos use the gate's light.
            _holoLight = holoLight ?? light;
            // Steps run at 60 per second and the count is rounded up, so a Done of 3.7 s gives 222
            // steps.
            _doneSteps = (int)MathF.Ceiling(MiningPlazaGate.Done(spot) * 60);
            float[] x = spot.Xf;
            Position = x.Length < 3 ? Vector3.Zero
                : new Vector3(x[0], x[2], -x[1]) * spot.Scale;
        }

        protected override void EnemyInitialize()
        {
            NodeRef = _scene.GetNodeRefByName("rmMain");
            Flags = EnemyFlags.Flag4 | EnemyFlags.Immobile | EnemyFlags.Flag9;
            // A zero-size volume far below the gate, so it never touches a player.
            _hurtVolumeInit = _hurtVolume = new CollisionVolume(Position.AddY(-10000f), 0); // never hurts
            Transform = Matrix4.Identity;
            // Without a shape, Step's check finds no collision to move.
            if (MiningPlazaGate.Solo || Spot.Tris.Length == 0)
                return;
            SetCollision(MiningPlazaPillars.Shape(Spot.Tris,
                $"plaza_gate{Spot.Id:x8}", Terrain.Room, true), 0, null);
            UpdateCollisionTransform(0, Matrix4.Identity);
            UpdateLinkedInverse(0);
        }

        public override bool GetTargetable() => false;
        protected override bool EnemyGetDrawInfo() => true;

        // Opens the gate when due and plays it on to its end.
        public override bool Process()
        {
            _steps++;
            if (_open < 0 && !EchoesBreakables.Mirror
                && GameState.MatchState != MatchState.WaitingToStart && ShouldOpen())
                Open();
            if (_open >= 0)
            {
                // _open stops at _doneSteps, so OpenTime holds at the open end while Step keeps
                // running each step.
                if (_open < _doneSteps)
                    _open++;
                Step();
            }
            return base.Process();
        }
        bool ShouldOpen()
        {
            // The largest match time seen is the match length; a time at or below its share,
            // or a team's goal share, opens the gate.
            float t = GameState.MatchTime;
            // The largest match time seen is kept. If the first time seen is 600, the gate opens
            // at 300 or below. Negative times never open it by time.
            if (t > _startTime)
                _startTime = t;
            if (_startTime > 0 && t >= 0 && t <= _startTime * MiningPlazaGate.TimeShare)
                return true;
            return MiningPlazaGate.ScoreReached();
        }

        // Moves the collision with the gate and, once fully open, switches the room over.
        void Step()
        {
            if (EntityCollision[0] != null)
            {
                UpdateLinkedInverse(0);
                UpdateCollisionTransform(0, MiningPlazaGate.Model(Spot, OpenTime));
            }
            if (_open >= _doneSteps)
            {
                // Fully open: the collision stops blocking and the room's node set is selected.
                var cinst = EntityCollision[0]?.Collision;
                // Once the gate is fully open this runs on every step; setting the same values
                // again changes nothing.
                if (cinst != null)
                    cinst.Active = false;
                var node = _scene.Room?.NodeData;
                if (node != null && _index < node.SetIndices.Count)
                    node.SetSelector[_index] = true;
            }
        }

        public void Open()
        {
            if (_open >= 0)
                return;
            _open = 0;
            Step();
        }

        // Networked state: a gate reported open that was never seen before jumps straight to
        // its open end; one seen shut before plays its opening.
        public void NetApply(bool up, bool hit, int breaks)
        {
            if (!up && !Opened)
            {
                // _netSeen is set after every call, so only the first report decides between
                // jumping to the end and playing the opening.
                if (!_netSeen)
                {
                    _open = _doneSteps;
                    Step();
                }
                else
                    Open();
            }
            _netSeen = true;
        }

        // The moving part, and until the holos go off, the holos and the glow panes.
        public void AddPieces(List<(Matrix4 Xf, int Pass, CrateLight Light, float Alpha)> into)
        {
            // Holos spin by the entity's own step count, so they turn whether the gate is shut or
            // opening.
            double t = _steps / 60d;
            float show = OpenTime;
            // A pass below 0 means there is no moving piece to draw.
            if (Spot.Pass >= 0)
                into.Add((MiningPlazaGate.Model(Spot, show), Spot.Pass, _light, 1f));
            // While the gate is shut, OpenTime is -1, so holos and glow panes keep showing until
            // HolosOff seconds into the opening.
            if (show >= 0 && show >= Spot.HolosOff)
                return;
            for (int k = 0; k < Spot.HoloPasses.Count; k++)
                if (Spot.HoloPasses[k] >= 0)
                    into.Add((MiningPlazaGate.HoloModel(Spot, k, t), Spot.HoloPasses[k],
                        _holoLight, 1f));
            foreach (int pass in Spot.GlowPasses)
                if (pass >= 0)
                    into.Add((Matrix4.Identity, pass, _holoLight, 1f));
        }
    }
}
