/*
 * Runs a seatable arena turret as an enemy entity. A player who steps into the entry box is
 * seated, and the turret rises along a curve. It aims where the occupant, or a built-in bot
 * routine, points and fires beams from a shared pool. It lowers again when they leave. While it is
 * armed, a morph-ball player can be held in a slot, and a bomb laid in the bomb box then destroys
 * the turret. Process advances a per-frame state machine whose shared timer _time restarts on
 * every transition and gates each timed step. Collision is built at runtime from triangle lists
 * and follows PivotNow, Yaw and Pitch through PlaceShape. In mirror mode, NetApply copies a
 * NetTurret snapshot and MirrorProcess only advances timers, shape and seating between snapshots.
 */
using System.Diagnostics;
using Message = MphRead.Message;
using OpenTK.Mathematics;
using MphRead;
using MphRead.Entities;
using MphRead.Formats;
using MphRead.Formats.Collision;
using MphRead.Formats.Culling;

namespace MphRecomp.Arenas
{
    /// <summary>
    /// Not targetable, and its hurt volume is parked far below with radius zero, so damage reaches
    /// it only through HandleMessage and Hit. Both require the shape to be up and the turret to be
    /// Entering or Active.
    /// </summary>
    public sealed class EchoesTurretEntity : EnemyInstanceEntity
    {
        /// <summary>
        /// Free accepts a new occupant, Entering rises, Active aims and fires, Leaving lowers and
        /// disarms, and Destroyed disarms and returns to Free after 7 seconds. NetCapture sends the
        /// state as its byte value and NetApply clamps it to Destroyed, so the order matters.
        /// </summary>
        public enum TurretState { Free, Entering, Active, Leaving, Destroyed }

        /// <summary>
        /// Effect id that Explode spawns at the pivot.
        /// </summary>
        public const int ExplodeEffect = 77;

        private readonly TurretSpot _t;
        /// <summary>
        /// Set only when both kill corners have three values; without it, destruction kills nobody
        /// in a box.
        /// </summary>
        private readonly (Vector3 A, Vector3 B)? _kill;
        /// <summary>
        /// _pivotUp is the fully risen pivot, whose Y Lift replaces with curve values; _seatOffset
        /// is added to the current pivot to give the seat point.
        /// </summary>
        private readonly Vector3 _base, _pivotUp, _seatOffset;
        /// <summary>
        /// The enter box is tested by TryEnter, and the slot box by Slot when holding a morph-ball
        /// player.
        /// </summary>
        private readonly Vector3 _enterMin, _enterMax, _slotMin, _slotMax, _slotCentre;
        private readonly Vector3 _bombMin, _bombMax, _kickMin, _kickMax, _kickForce;
        /// <summary>
        /// Scales distances and speeds: ShotRange / 51 when SplashRadius is positive, otherwise a
        /// fixed value.
        /// </summary>
        private readonly float _unit;
        private readonly WeaponInfo _weapon;
        /// <summary>
        /// Created in EnemyInitialize; until then IsOwnShot returns false.
        /// </summary>
        private EquipInfo _equip;

        /// <summary>
        /// _time restarts at zero on each state change; _cooldown only counts down while Active.
        /// </summary>
        private float _time, _cooldown;

        private int _hp;
        /// <summary>
        /// Keeps the last known shooter, so a later hit with no owner still credits them with the
        /// destruction.
        /// </summary>
        private PlayerEntity _lastHit;
        /// <summary>
        /// _armed permits slot holding and bombing and is cleared shortly after leaving or
        /// destruction. _shape is whether the shape is wanted solid, kept apart from the leaver
        /// exemption that can hold it off.
        /// </summary>
        private bool _armed, _shape;
        /// <summary>
        /// A player pushed off the seat who may pass through the shape until LeaverOut releases
        /// them.
        /// </summary>
        private PlayerEntity _leaver;
        /// <summary>
        /// Seconds after destruction that the column stays on; also the Entering time at which
        /// health refills.
        /// </summary>
        public const float ColumnDestroyedOff = 0.2f;
        /// <summary>
        /// When set, the column lives on this separate entity instead of collision slot 1.
        /// </summary>
        internal EchoesTurretBaseEntity BaseEntity;

        private PlayerEntity _botTarget;
        private int _botLook, _botIdle, _botSeated;
        private Vector2 _botError;
        /// <summary>
        /// Both limits count frames: 300 frames is 5 seconds at 60 per second, and 30 * 60 is 1800
        /// frames, 30 seconds.
        /// </summary>
        public const int BotIdleOut = 300;
        public const int BotStayMost = 30 * 60;

        /// <summary>
        /// Remembers every active bomb already tested, so each bomb can trigger destruction only on
        /// the frame it is first seen. _gone is reused scratch space for pruning.
        /// </summary>
        private readonly HashSet<BombEntity> _bombs = new HashSet<BombEntity>();
        private readonly List<BombEntity> _gone = new List<BombEntity>();

        public TurretState State { get; private set; }
        public PlayerEntity Occupant { get; private set; }
        public PlayerEntity Held { get; private set; }
        public int Hp => _hp;
        public int FullHp => _t.Health;
        public bool Armed => _armed;
        public int Shots { get; private set; }
        public int Entries { get; private set; }
        public int Destructions { get; private set; }
        public int Frames { get; private set; }
        public Vector3 EnterCentre => (_enterMin + _enterMax) / 2f;
        public Vector3 SlotCentre => _slotCentre;
        public PlayerEntity BotTarget => _botTarget;

        public Vector3 PivotNow { get; private set; }
        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        public Matrix4 AimTurn { get; private set; } = Matrix4.Identity;
        public bool HologramShown => State == TurretState.Free;
        /// <summary>
        /// 99 means long ago; these timers count only while below it.
        /// </summary>
        public float SinceShot { get; private set; } = 99f;
        public float StateTime => _time;
        private float _sinceHit = 99f;
        /// <summary>
        /// True for 0.1 / 0.6, about 0.167 seconds or ten frames, after a hit.
        /// </summary>
        public bool Flash => _sinceHit < 0.1f / 0.6f;

        public Matrix4 DrawTurn
        {
            // For the local player seated during Entering or Active, the rotation is read from
            // their seat angles at draw time rather than from the Yaw and Pitch last copied in
            // Process.
            get
            {
                PlayerEntity seated = Occupant;
                if (seated != null && seated == PlayerEntity.Main
                    && (State == TurretState.Active || State == TurretState.Entering))
                {
                    return Turn(_t.CentreHeading, seated.SeatYaw, seated.SeatPitch);
                }
                return AimTurn;
            }
        }

        /// <summary>
        /// Beams spawned by Fire carry _equip; HandleMessage uses the same test to ignore them.
        /// </summary>
        public bool IsOwnShot(BeamProjectileEntity beam) => _equip != null && beam.Equip == _equip;

        public EchoesTurretEntity(int id, TurretSpot t, Scene scene)
            : base(new EnemyInstanceEntityData(EnemyType.TurretNade1, null), NodeRef.None, scene)
        {
            Vector3 V(float[] v) => new Vector3(v[0], v[1], v[2]);
            Id = id;
            _t = t;
            _base = V(t.Base);
            _pivotUp = V(t.Pivot);
            _seatOffset = V(t.SeatOffset);
            _enterMin = V(t.EnterMin);
            _enterMax = V(t.EnterMax);
            _slotMin = V(t.SlotMin);
            _slotMax = V(t.SlotMax);
            _slotCentre = (_slotMin + _slotMax) / 2f;
            _bombMin = V(t.BombMin);
            _bombMax = V(t.BombMax);
            _kickMin = V(t.KickMin);
            _kickMax = V(t.KickMax);
            if (t.KillMin != null && t.KillMin.Length == 3 && t.KillMax != null && t.KillMax.Length == 3)
            {
                _kill = (V(t.KillMin), V(t.KillMax));
            }
            _kickForce = V(t.KickForce);
            // For example, a ShotRange of 102 with a positive splash radius gives a _unit of 2.
            _unit = t.SplashRadius > 0f ? t.ShotRange / 51f : 0.5925926f;
            _weapon = EchoesTurret.ShotWeapon(t);
            _hp = t.Health;
            PivotNow = Lift(t.RiseCurve, 0f);
            Position = _base;
        }

        protected override void EnemyInitialize()
        {
            // The equipment's ammo always reads 1000 and writes to it are discarded, so the turret
            // never runs dry.
            NodeRef = _scene.GetNodeRefByName("rmMain");
            Flags = EnemyFlags.Active | EnemyFlags.Unk9 | EnemyFlags.Unk7;
            _hurtVolumeInit = _hurtVolume = new CollisionVolume(Position.AddY(-10000f), 0f);
            _equip = new EquipInfo(_weapon, _beams) { GetAmmo = () => 1000, SetAmmo = _ => { } };

            // Slot 0 is the turret shape, built inactive; SetShape turns it on.
            if (_t.ShapeVerts != null && _t.ShapeTris != null)
            {
                SetCollision(Shape(_t.ShapeVerts, _t.ShapeTris), 0, null);
                EntityCollision[0].Collision.Active = false;
            }
            // Slot 1 is a players-only column box, built only when there is no BaseMin and both
            // column corners have three values. Its transform is identity, so the corners are used
            // as given.
            if (_t.BaseMin == null && _t.ColumnMin is float[] next && next.Length == 3
                && _t.ColumnMax is float[] at && at.Length == 3)
            {
                SetCollision(BoxShape(next, at, beams: false), 1, null);
                UpdateCollisionTransform(1, Matrix4.Identity);
                UpdateLinkedInverse(1);
                EntityCollision[1].Collision.Active = false;
            }
            // Gives the slot 0 collision its first transform.
            PlaceShape();
        }

        /// <summary>
        /// The column stays on for the first ColumnDestroyedOff seconds after destruction.
        /// </summary>
        public bool ColumnOn => State == TurretState.Entering || State == TurretState.Active
            || (State == TurretState.Destroyed && _time < ColumnDestroyedOff);

        /// <summary>
        /// Runs every frame and right after Leave. The base entity takes precedence; otherwise slot
        /// 1 is switched if it exists.
        /// </summary>
        private void Column()
        {
            if (BaseEntity != null)
            {
                BaseEntity.Column(ColumnOn);
                return;
            }
            CollisionInstance column = EntityCollision[1]?.Collision;
            if (column != null)
            {
                column.Active = ColumnOn;
            }
        }

        /// <summary>
        /// Corner i takes max on X when bit 0 is set, on Y for bit 1 and on Z for bit 2, so corner
        /// 0 is min and corner 7 is max. The twelve triangles cover the six faces, and Editors
        /// rewinds each one outward.
        /// </summary>
        internal static CollisionInstance BoxShape(float[] min, float[] max, bool beams)
        {
            var v = new float[24];
            for (int i = 0; i < 8; i++)
            {
                v[3 * i] = (i & 1) != 0 ? max[0] : min[0];
                v[3 * i + 1] = (i & 2) != 0 ? max[1] : min[1];
                v[3 * i + 2] = (i & 4) != 0 ? max[2] : min[2];
            }
            var tris = new[]
            {
                0, 4, 6,  0, 6, 2,  1, 3, 7,  1, 7, 5,
                0, 1, 5,  0, 5, 4,  2, 6, 7,  2, 7, 3,
                0, 2, 3,  0, 3, 1,  4, 5, 7,  4, 7, 6,
            };
            return Shape(v, tris, beams);
        }

        /// <summary>
        /// By default a surface blocks both beams and players.
        /// </summary>
        private static CollisionInstance Shape(float[] v, int[] tris, bool beams = true)
            => Pack(Editors(v, tris, beams, players: true));

        private static CollisionInstance Pack(List<CollisionDataEditor> editors)
        {
            // The editors are serialised to bytes, the header is read back from them, and the same
            // bytes are parsed into a live instance.
            byte[] blob = RepackCollision.PackMphCollision(editors);
            CollisionHeader header = Read.ReadStruct<CollisionHeader>(blob);
            return new CollisionInstance("echoes_turret",
                Collision.ReadMphCollision(header, blob, -1), true);
        }

        // One collision surface per triangle, wound so its normal points away from the shape's centre.
        // Beam-only parts block beams and nothing else; player-only parts block players and nothing else.
        private static List<CollisionDataEditor> Editors(float[] v, int[] tris, bool beams, bool players)
        {
            List<CollisionDataEditor> editors = new List<CollisionDataEditor>();
            // The centre is the mean of all vertices, including any not used by a triangle; an
            // empty array divides by 1.
            var centre = Vector3.Zero;
            for (int i = 0; i < v.Length / 3; i++)
            {
                centre += P(i);
            }
            centre /= Math.Max(1, v.Length / 3);
            // Indices are read three at a time, and trailing indices that don't make a full
            // triangle are ignored.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                var a = P(tris[t]);
                var b = P(tris[t + 1]);
                var c = P(tris[t + 2]);
                var normal = Vector3.Cross(b - a, c - a);
                // Triangles whose cross product is near zero length get no surface.
                if (normal.LengthSquared < 1e-10f)
                {
                    continue;
                }
                // A normal pointing toward the centre is flipped by swapping b and c. For a
                // unit-cube face at x = 1, with centroid (1, 0.5, 0.5) and centre (0.5, 0.5, 0.5),
                // a normal of (-1, 0, 0) gives a dot of -0.5 and becomes (1, 0, 0).
                if (Vector3.Dot(normal, (a + b + c) / 3f - centre) < 0f)
                {
                    (b, c) = (c, b);
                    normal = -normal;
                }
                normal.Normalize();
                float x = MathF.Abs(normal.X), y = MathF.Abs(normal.Y), z = MathF.Abs(normal.Z);
                // Picks the axis with the largest normal component: 1 for Y, 2 for Z and 0 for X.
                // Ties with X go to X, and a Y-Z tie goes to Y. The axis is combined with 4 in the
                // layer mask.
                int dominant = y > x && y >= z ? 1 : z > x && z > y ? 2 : 0;
                var editor = new CollisionDataEditor
                {
                    Plane = new Vector4(normal, Vector3.Dot(normal, a)),
                    LayerMask = (ushort)(4 | dominant),
                    Terrain = Terrain.Grd,
                    Beams = beams,
                    Players = players,
                };
                editor.Points.Add(a);
                editor.Points.Add(b);
                editor.Points.Add(c);
                editors.Add(editor);
            }
            return editors;

            Vector3 P(int p) => new Vector3(v[3 * p], v[3 * p + 1], v[3 * p + 2]);
        }

        // Outward-wound panels of a box, in the plain layout the collider shape uses.
        private static (float[] V, int[] Tris) Box(float[] min, float[] max)
        {
            var v = new float[24];
            for (int i = 0; i < 8; i++)
            {
                v[3 * i] = (i & 1) != 0 ? max[0] : min[0];
                v[3 * i + 1] = (i & 2) != 0 ? max[1] : min[1];
                v[3 * i + 2] = (i & 4) != 0 ? max[2] : min[2];
            }
            var tris = new[]
            {
                0, 4, 6,  0, 6, 2,  1, 3, 7,  1, 7, 5,
                0, 1, 5,  0, 5, 4,  2, 6, 7,  2, 7, 3,
                0, 2, 3,  0, 3, 1,  4, 5, 7,  4, 7, 6,
            };
            return (v, tris);
        }

        // The column box blocks players; up to beamTop a second, beam-only box blocks beams.
        internal static CollisionInstance ColumnShape(float[] min, float[] max, float beamTop)
        {
            (float[] v, int[] tris) = Box(min, max);
            var columnEditors = Editors(v, tris, beams: false, players: true);
            // The beam box shares the column's footprint and bottom, with its top at the lower of
            // max Y and beamTop. None is added when beamTop is at or below the bottom; a column
            // spanning Y 0 to 10 with beamTop 4 gets a beam box from 0 to 4.
            if (beamTop > min[1])
            {
                (float[] windowVerts, int[] windowTris) = Box(min, new[] { max[0], Math.Min(max[1], beamTop), max[2] });
                columnEditors.AddRange(Editors(windowVerts, windowTris, beams: true, players: false));
            }
            return Pack(columnEditors);
        }

        // World Y of the shape's lowest point when it faces the centre heading at the pivot height.
        public static float RestBottom(TurretSpot t)
        {
            // Fewer than three numbers means no vertex, reported as float.MaxValue.
            if (t.ShapeVerts == null || t.ShapeVerts.Length < 3)
            {
                return float.MaxValue;
            }
            // This is the frame PlaceShape uses at zero yaw and pitch; only the Y of each rotated
            // vertex matters.
            Matrix4 turn = Frame(Way(t.CentreHeading, 0f, 0f));
            float lowest = float.MaxValue;
            for (int i = 0; i + 2 < t.ShapeVerts.Length; i += 3)
            {
                lowest = Math.Min(lowest, Vector3.TransformPosition(
                    new Vector3(t.ShapeVerts[i], t.ShapeVerts[i + 1], t.ShapeVerts[i + 2]), turn).Y);
            }
            // Pivot's Y is the height the Active state holds the pivot at.
            return t.Pivot[1] + lowest;
        }

        public override bool GetTargetable() => false;

        /// <summary>
        /// Samples the curve at f, clamped to 0..1, by linear interpolation over evenly spaced
        /// points, keeping the risen pivot's X and Z. With curve {0, 2, 6} and f = 0.75, x = 1.5
        /// and i = 1, so Y = 2 + 4 * 0.5 = 4. At f = 1, i is held at the second-last point and the
        /// last value results; a one-point curve is constant.
        /// </summary>
        private Vector3 Lift(float[] curve, float f)
        {
            if (curve.Length == 0)
            {
                return _pivotUp;
            }
            float x = Math.Clamp(f, 0f, 1f) * (curve.Length - 1);
            int i = Math.Min((int)x, curve.Length - 2);
            float y = curve.Length == 1 ? curve[0] : curve[i] + (curve[i + 1] - curve[i]) * (x - i);
            return new Vector3(_pivotUp.X, y, _pivotUp.Z);
        }

        private Vector3 Way(float yaw, float pitch) => Way(_t.CentreHeading, yaw, pitch);

        // The aim is heading + yaw / pitch in the turret's entity frame:
        // (sin(heading + yaw), sin(pitch), cos) * cos(pitch).
        private static Vector3 Way(float heading, float yaw, float pitch)
        {
            float az = MathHelper.DegreesToRadians(heading + yaw);
            float al = MathHelper.DegreesToRadians(pitch);
            float c = DetMathF.Cos(al);
            // Heading 0 with zero yaw and pitch gives +Z; heading 90 gives +X.
            return new Vector3(c * DetMathF.Sin(az), DetMathF.Sin(al), c * DetMathF.Cos(az)).Normalized();
        }

        /// <summary>
        /// The rows are right, up and negated forward, so local -Z maps onto f under OpenTK's
        /// row-vector transforms. Right is f × world up, and up is right × f, so the three stay
        /// perpendicular.
        /// </summary>
        private static Matrix4 Frame(Vector3 f)
        {
            var r = Vector3.Cross(f, Vector3.UnitY).Normalized();
            var u = Vector3.Cross(r, f);
            var m = Matrix4.Identity;
            m.Row0.Xyz = r;
            m.Row1.Xyz = u;
            m.Row2.Xyz = -f;
            return m;
        }

        // Turn is a rotation taking aim at zero: seat m on the shape's aim = m * base, or
        // m = aim * base^-1.
        public static Matrix4 Turn(float heading, float yaw, float pitch)
        {
            // Frame is orthonormal, so its transpose is its inverse. The product undoes the
            // centre-heading frame and applies the aimed one, giving identity at zero yaw and
            // pitch.
            Matrix4 basis = Frame(Way(heading, 0f, 0f));
            basis.Transpose();
            return basis * Frame(Way(heading, yaw, pitch));
        }

        private void PlaceShape()
        {
            // The entity transform is the aimed frame moved to PivotNow; collision slot 0 is then
            // moved to match, and AimTurn is refreshed alongside.
            Matrix4 m = Frame(Way(Yaw, Pitch));
            AimTurn = Turn(_t.CentreHeading, Yaw, Pitch);
            m.Row3.Xyz = PivotNow;
            Transform = m;
            if (EntityCollision[0] != null)
            {
                UpdateLinkedInverse(0);
                UpdateCollisionTransform(0, m);
            }
        }

        /// <summary>
        /// Slot 0 is solid only when wanted and no leaver is exempt. Calling it with _shape
        /// re-applies the wanted state after _leaver changes.
        /// </summary>
        private void SetShape(bool on)
        {
            _shape = on;
            if (EntityCollision[0] != null)
            {
                EntityCollision[0].Collision.Active = on && _leaver == null;
            }
        }

        // The shape stays passable for a player pushed off the seat until they are clear of it
        // or the turret is no longer lowering.
        private void LeaverOut()
        {
            if (_leaver == null)
            {
                return;
            }
            // reach is slot 0's MaxDistance, or zero without a shape.
            float reach = EntityCollision[0]?.MaxDistance ?? 0f;
            Vector3 off = _leaver.Position - PivotNow;
            // The exemption holds only while Leaving with the leaver alive, and only while they
            // are within reach plus their pickup height of the pivot or, with LeaverFootprint on,
            // within reach horizontally. Otherwise it ends and the shape is re-applied.
            if (State == TurretState.Leaving && _leaver.Health > 0
                && (off.Length < reach + _leaver.Values.MaxPickupHeight.ToFloat()
                    || (EchoesTurret.LeaverFootprint && off.Xz.Length < reach)))
            {
                return;
            }
            _leaver = null;
            SetShape(_shape);
        }

        public override bool Process()
        {
            // Each call is one frame of 1/60 s. Column runs first, so it follows the state left by
            // the previous frame; in mirror mode MirrorProcess replaces everything after it. A
            // host frame then runs timers, the leaver check, the state's step, the occupant-loss
            // check, angles, shape placement and the slot.
            Column();
            if (EchoesTurret.Mirror)
            {
                MirrorProcess();
                return base.Process();
            }
            _time += 1f / 60f;
            Frames++;
            if (_cooldown > 0f && State == TurretState.Active)
            {
                _cooldown -= 1f / 60f;
            }
            if (SinceShot < 99f)
            {
                SinceShot += 1f / 60f;
            }
            if (_sinceHit < 99f)
            {
                _sinceHit += 1f / 60f;
            }
            LeaverOut();
            switch (State)
            {
                case TurretState.Free:
                    PivotNow = Lift(_t.RiseCurve, 0f);
                    TryEnter();
                    break;
                case TurretState.Entering:
                    // Rises over RiseTime seconds; past that, Lift holds the top of the curve.
                    PivotNow = Lift(_t.RiseCurve, _time / _t.RiseTime);
                    // True on exactly one frame, the first whose time reaches ColumnDestroyedOff
                    // while the previous frame's time was below it; health refills there.
                    if (_time >= ColumnDestroyedOff && _time - 1f / 60f < ColumnDestroyedOff)
                    {
                        _hp = _t.Health;
                    }
                    // Becomes Active after 2 seconds whatever RiseTime is, giving the occupant
                    // control with fire and exit requests cleared.
                    if (Occupant != null && _time >= 2f)
                    {
                        State = TurretState.Active;
                        _time = 0f;
                        Occupant.HostSeatControl = true;
                        Occupant.HostSeatFire = false;
                        Occupant.HostSeatExit = false;
                    }
                    break;
                case TurretState.Active:
                    PivotNow = _pivotUp;
                    if (Occupant != null)
                    {
                        // The bot routine runs only for bots while the seat brain is on and bots
                        // aren't idled. It sets the same exit and fire flags a player would.
                        if (Occupant.IsBot && PlayerEntity.HostSeatBotBrain && !PlayerEntity.HostIdleBots)
                        {
                            BotSeat(Occupant);
                        }
                        // Exit wins over fire in the same frame, and a fire request is consumed
                        // even when the cooldown blocks the shot.
                        if (Occupant.HostSeatExit)
                        {
                            Leave(true);
                        }
                        else if (Occupant.HostSeatFire)
                        {
                            Occupant.HostSeatFire = false;
                            if (_cooldown <= 0f)
                            {
                                Fire();
                            }
                        }
                    }
                    break;
                case TurretState.Leaving:
                    // Lowers over LowerTime seconds, disarms on the third frame (time 0.05 is the
                    // first at or past 0.039), drops the shape at 1.5 s and frees at 4 s.
                    PivotNow = Lift(_t.LowerCurve, _time / _t.LowerTime);
                    if (_armed && _time >= 0.039f)
                    {
                        Disarm();
                    }
                    if (_shape && _time >= 1.5f)
                    {
                        SetShape(false);
                    }
                    if (_time >= 4f)
                    {
                        Free();
                    }
                    break;
                case TurretState.Destroyed:
                    // The pivot drops straight to the bottom of the rise curve; disarming follows
                    // on the second frame.
                    PivotNow = Lift(_t.RiseCurve, 0f);
                    if (_armed && _time >= 0.028f)
                    {
                        Disarm();
                    }
                    // Counting frame k at time k / 60, the window holds from k = 1 until (k - 1) /
                    // 60 reaches 0.11, so frames 1 to 7. In each, live active players whose sphere
                    // centre is inside the kill box take their health plus 1000 with no attacker.
                    if (_kill is { } kill && _time >= 0.01f && _time - 1f / 60f < 0.11f)
                    {
                        foreach (PlayerEntity p in _scene.GetPlayerEntities())
                        {
                            if (p.Health != 0 && p.LoadFlags.TestFlag(LoadFlags.Active)
                                && InBox(p.Volume.SpherePosition, kill.A, kill.B))
                            {
                                p.TakeDamage(p.Health + 1000, DamageFlags.Unk1 | DamageFlags.NoSound, null, null);
                            }
                        }
                    }
                    if (_time >= 7f)
                    {
                        Free();
                    }
                    break;
            }
            // An occupant who dies, deactivates or stops being seated during Entering or Active is
            // dropped without a push, which puts the turret into Leaving.
            if (Occupant != null && (State == TurretState.Entering || State == TurretState.Active)
                && (Occupant.Health == 0 || !Occupant.LoadFlags.TestFlag(LoadFlags.Active) || !Occupant.HostSeated))
            {
                Leave(false);
            }
            if (Occupant != null)
            {
                Yaw = Occupant.SeatYaw;
                Pitch = Occupant.SeatPitch;
                Occupant.HostSeatPosition = PivotNow + _seatOffset;
            }
            else
            {
                // With no occupant, the aim returns to zero at four times each turn rate per
                // second. A YawRate of 90 moves yaw 6 degrees a frame, so 30 degrees settles in 5
                // frames.
                Yaw = MoveTo(Yaw, 0f, 4f * _t.YawRate / 60f);
                Pitch = MoveTo(Pitch, 0f, 4f * _t.PitchRate / 60f);
            }
            PlaceShape();
            Slot();
            return base.Process();
        }

        /// <summary>
        /// Steps toward the target by at most amount and lands on it exactly when within amount:
        /// MoveTo(10, 0, 4) gives 6, and MoveTo(3, 0, 4) gives 0.
        /// </summary>
        private static float MoveTo(float value, float target, float amount)
        {
            if (MathF.Abs(target - value) <= amount)
            {
                return target;
            }
            return value + (target > value ? amount : -amount);
        }

        // A seated bot picks a target every few frames, aims at it with an error that shrinks
        // with its level, and fires once close enough; it gets out after idling or staying too long.
        private void BotSeat(PlayerEntity bot)
        {
            // Levels above 2 act as 2, and levels below 0 act as 0.
            int level = Math.Clamp(bot.BotLevel, 0, 2);
            // Counts seated frames from the reset in Enter; once the count passes BotStayMost, the
            // bot asks to leave.
            if (_botSeated++ > BotStayMost)
            {
                bot.HostSeatExit = true;
                return;
            }
            // Retargets when the look countdown runs out or the target has died or deactivated,
            // then waits 30, 15 or 8 frames by level. A fresh aiming error comes from
            // EchoesTurretBots.Signed on the slot index (plus 8 for pitch) and the frame count,
            // times 5, 2.5 or 1.
            if (--_botLook <= 0 || (_botTarget != null
                && (_botTarget.Health == 0 || !_botTarget.LoadFlags.TestFlag(LoadFlags.Active))))
            {
                _botLook = level == 0 ? 30 : level == 1 ? 15 : 8;
                _botTarget = BotPick(bot);
                float error = level == 0 ? 5f : level == 1 ? 2.5f : 1f;
                _botError = new Vector2(EchoesTurretBots.Signed(bot.SlotIndex, Frames) * error,
                    EchoesTurretBots.Signed(bot.SlotIndex + 8, Frames) * error);
            }
            // Without a usable aim, the bot drops its target and counts idle frames; more than 300
            // in a row makes it ask to leave.
            Vector2? aim = _botTarget != null ? BotAim(_botTarget) : null;
            if (aim is not Vector2 angles)
            {
                _botTarget = null;
                bot.HostSeatBotTarget = null;
                if (++_botIdle > BotIdleOut)
                {
                    bot.HostSeatExit = true;
                }
                return;
            }
            _botIdle = 0;
            angles += _botError;
            // The error can push past the arc, so the angles are clamped to the turret's limits,
            // with right and down negative.
            angles.X = Math.Clamp(angles.X, -_t.YawRight, _t.YawLeft);
            angles.Y = Math.Clamp(angles.Y, -_t.PitchDown, _t.PitchUp);
            bot.HostSeatBotTarget = angles;
            float tolerance = level == 0 ? 6f : level == 1 ? 4f : 2.5f;
            // Fires only when both current angles are within the level's tolerance of the goal. At
            // level 1 with a goal yaw of 20 and a current yaw of 17, 3 is under 4 and passes.
            if (_cooldown <= 0f && MathF.Abs(angles.X - Yaw) < tolerance && MathF.Abs(angles.Y - Pitch) < tolerance)
            {
                bot.HostSeatFire = true;
            }
        }

        /// <summary>
        /// Returns the nearest live, active player other than the bot that BotAim accepts, skipping
        /// teammates only in team games. Returns null when none qualifies.
        /// </summary>
        private PlayerEntity BotPick(PlayerEntity bot)
        {
            PlayerEntity best = null;
            float bestDistance = float.MaxValue;
            foreach (PlayerEntity p in _scene.GetPlayerEntities())
            {
                if (ReferenceEquals(p, bot) || p.Health == 0 || !p.LoadFlags.TestFlag(LoadFlags.Active))
                {
                    continue;
                }
                if (GameState.Teams && p.TeamIndex == bot.TeamIndex)
                {
                    continue;
                }
                float distance = (p.Volume.SpherePosition - PivotNow).LengthSquared;
                if (distance < bestDistance && BotAim(p).HasValue)
                {
                    best = p;
                    bestDistance = distance;
                }
            }
            return best;
        }

        // Yaw and pitch, relative to the centre heading, that lead the target by its speed;
        // null when it is out of range, out of the turret's arc or behind cover.
        private Vector2? BotAim(PlayerEntity p)
        {
            Vector3 target = p.Volume.SpherePosition;
            float distance = (target - PivotNow).Length;
            if (distance > _t.ShotRange)
            {
                return null;
            }
            // Leads by speed times 30 times the flight time past the barrel. At distance 20, with
            // Barrel 2 and ShotSpeed 3, (20 - 2) / 3 = 6, so the aim point moves by 180 times
            // Speed; ShotSpeed below 1 counts as 1.
            target += p.Speed * 30f * (Math.Max(0f, distance - _t.Barrel) / Math.Max(1f, _t.ShotSpeed));
            Vector3 to = target - PivotNow;
            float flat = MathF.Sqrt(to.X * to.X + to.Z * to.Z);
            // A target almost straight above or below has no usable heading.
            if (flat < 0.01f)
            {
                return null;
            }
            // The heading is made relative and wrapped into -180..180: a world angle of 350 with
            // heading 10 gives 340, then -20.
            float yaw = MathHelper.RadiansToDegrees(DetMathF.Atan2(to.X, to.Z)) - _t.CentreHeading;
            while (yaw > 180f)
            {
                yaw -= 360f;
            }
            while (yaw < -180f)
            {
                yaw += 360f;
            }
            float pitch = MathHelper.RadiansToDegrees(DetMathF.Atan2(to.Y, flat));
            if (yaw < -_t.YawRight || yaw > _t.YawLeft || pitch < -_t.PitchDown || pitch > _t.PitchUp)
            {
                return null;
            }
            // Cover is tested with beam collision from the muzzle toward the target's actual,
            // unled position.
            Vector3 muzzle = PivotNow + to.Normalized() * _t.Barrel;
            if (Blocked(muzzle, p.Volume.SpherePosition, TestFlags.Beams))
            {
                return null;
            }
            return new Vector2(yaw, pitch);
        }

        internal NodeData NavNodes => _scene.Room?.NodeData;

        /// <summary>
        /// True when the segment hits anything except this turret's own collision.
        /// </summary>
        internal bool Blocked(Vector3 a, Vector3 b, TestFlags flags)
        {
            CollisionResult hit = new CollisionResult();
            return CollisionDetection.CheckBetweenPoints(a, b, flags, _scene, ref hit)
                && !ReferenceEquals(hit.EntityCollision?.Entity, this);
        }

        /// <summary>
        /// True when the point lies in the column box widened by 0.6 on X and Z and extended 2
        /// downward, and only while the column is on.
        /// </summary>
        internal bool ColumnCovers(Vector3 at)
        {
            float[] lo = _t.ColumnMin, hi = _t.ColumnMax;
            return ColumnOn && lo != null && lo.Length == 3 && hi != null && hi.Length == 3
                && at.X > lo[0] - 0.6f && at.X < hi[0] + 0.6f
                && at.Z > lo[2] - 0.6f && at.Z < hi[2] + 0.6f
                && at.Y > lo[1] - 2f && at.Y < hi[1];
        }

        /// <summary>
        /// True when the reported hit is the column: slot 1, or any collision owned by the base
        /// entity.
        /// </summary>
        internal bool ColumnBetween(Vector3 a, Vector3 b)
        {
            CollisionResult hit = new CollisionResult();
            return CollisionDetection.CheckBetweenPoints(a, b, TestFlags.ForEntityRayCollision,
                       _scene, ref hit)
                   && hit.EntityCollision != null
                   && (ReferenceEquals(hit.EntityCollision, EntityCollision[1])
                       || (BaseEntity != null && ReferenceEquals(hit.EntityCollision.Entity, BaseEntity)));
        }

        /// <summary>
        /// True when the reported hit is room geometry rather than an entity.
        /// </summary>
        internal bool RoomBetween(Vector3 a, Vector3 b)
        {
            CollisionResult hit = new CollisionResult();
            return CollisionDetection.CheckBetweenPoints(a, b, TestFlags.ForEntityRayCollision,
                       _scene, ref hit)
                && hit.EntityCollision == null;
        }

        internal void PutIn(PlayerEntity p)
        {
            // Places the player at the entry box centre on its top face, facing -Z, in the node
            // containing that centre.
            p.Teleport(EnterCentre.WithY(_enterMax.Y), -Vector3.UnitZ,
                _scene.GetNodeRefContaining(EnterCentre));
        }

        /// <summary>
        /// Seats the first player in scene order who stands in the entry box, which allows 0.5
        /// below its bottom. Alt-form, morphing, already seated or slot-held players are skipped,
        /// and at most one enters per frame.
        /// </summary>
        private void TryEnter()
        {
            foreach (PlayerEntity p in _scene.GetPlayerEntities())
            {
                if (p.Health == 0 || !p.LoadFlags.TestFlag(LoadFlags.Active) || p.IsAltForm || p.IsMorphing
                    || p.HostSeated || p.HostSlotHeld)
                {
                    continue;
                }
                Vector3 at = p.Position;
                if (at.X >= _enterMin.X && at.X <= _enterMax.X && at.Z >= _enterMin.Z && at.Z <= _enterMax.Z
                    && at.Y >= _enterMin.Y - 0.5f && at.Y <= _enterMax.Y)
                {
                    Enter(p);
                    return;
                }
            }
        }

        private void Enter(PlayerEntity p)
        {
            // Resets per-occupancy state, seats the player with the turret's limits and rates,
            // arms the slot and raises the shape.
            Occupant = p;
            State = TurretState.Entering;
            _time = 0f;
            _lastHit = null;
            _botTarget = null;
            _botSeated = _botIdle = _botLook = 0;
            Entries++;
            Yaw = Pitch = 0f;
            PivotNow = Lift(_t.RiseCurve, 0f);
            p.HostSeatCamAhead = 3f * _unit;
            p.HostSeatOn(PivotNow + _seatOffset, _t.CentreHeading, _t.YawLeft, _t.YawRight, _t.PitchUp,
                _t.PitchDown, _t.YawRate, _t.PitchRate);
            p.HostSeatShell = this;
            _armed = true;
            SetShape(true);
            // Other players on the base are killed; those close beside it take heavy damage
            float r = 5f * _unit, kill = 4f * _unit, drop = 5f * _unit;
            foreach (PlayerEntity q in _scene.GetPlayerEntities())
            {
                if (ReferenceEquals(q, p) || q.Health == 0)
                {
                    continue;
                }
                // Distances are measured from the base. Horizontal distance within 4 units kills
                // whatever the height, while within 5 horizontally and 5 vertically deals 1000.
                // With _unit 0.5 these become 2 and 2.5.
                Vector3 d = q.Position - _base;
                float h = d.X * d.X + d.Z * d.Z;
                if (h <= kill * kill)
                {
                    // The flag is set only around the damage call and cleared in finally even if
                    // the call throws; the new occupant is credited.
                    PlayerEntity.HostTurretKillApplying = true;
                    try
                    {
                        q.TakeDamage(q.Health + 1000,
                            DamageFlags.Unk1 | DamageFlags.NoSound, null, p);
                    }
                    finally
                    {
                        PlayerEntity.HostTurretKillApplying = false;
                    }
                }
                else if (h <= r * r && MathF.Abs(d.Y) <= drop)
                {
                    PlayerEntity.HostTurretKillApplying = true;
                    try
                    {
                        q.TakeDamage(1000, DamageFlags.Element, null, p);
                    }
                    finally
                    {
                        PlayerEntity.HostTurretKillApplying = false;
                    }
                }
            }
        }

        private void Fire()
        {
            if (Occupant == null)
            {
                return;
            }
            // The shot leaves Barrel units out along the current aim, and the cooldown restarts at
            // FireRate seconds, since Process subtracts 1/60 each Active frame.
            Vector3 way = Way(Yaw, Pitch);
            Vector3 from = PivotNow + way * _t.Barrel;
            BeamProjectileEntity.Spawn(Occupant, _equip, from, way, 0, NodeRef, _scene);
            _cooldown = _t.FireRate;
            SinceShot = 0f;
            Shots++;
        }

        private void Leave(bool push)
        {
            // The occupant is cleared before entering Leaving, and Column runs at once so the
            // column drops this frame. Only then is the former occupant ejected.
            PlayerEntity was = Occupant;
            Occupant = null;
            State = TurretState.Leaving;
            _time = 0f;
            Column();
            if (was != null)
            {
                SeatOff(was, push);
            }
        }

        private void SeatOff(PlayerEntity p, bool push)
        {
            // Without a push the player leaves at the seat point with no speed. With one, they
            // start 3 units out along the aim, lowered by their aim height, and move back from the
            // aim horizontally and upward at _unit per frame each way. They also become the
            // leaver, so the shape lets them pass.
            Vector3 at = PivotNow + _seatOffset;
            Vector3 speed = Vector3.Zero;
            if (push)
            {
                Vector3 way = Way(Yaw, Pitch);
                at += way * (3f * _unit);
                at.Y -= p.Values.AimYOffset.ToFloat();
                Vector3 away = new Vector3(-way.X, 0, -way.Z);
                float speed0 = 30f * _unit / 30f;
                speed = (away * speed0) with { Y = speed0 };
                _leaver = p;
                SetShape(_shape);
            }
            p.HostSeatOff(at, speed);
        }

        /// <summary>
        /// Refills health and drops the shape; _armed is left as it is.
        /// </summary>
        private void Free()
        {
            State = TurretState.Free;
            _time = 0f;
            _hp = _t.Health;
            SetShape(false);
        }

        /// <summary>
        /// Copied into the scene's HostSpawnHidden while Explode spawns its effect.
        /// </summary>
        public static bool HostOwnExplode { get; set; }

        /// <summary>
        /// The turret's shots, as its equipment pools them.
        /// </summary>
        private static readonly BeamProjectileEntity[] _beams = new BeamProjectileEntity[8];

        /// <summary>
        /// _beams is static, so every turret's equipment pools shots in the same eight slots.
        /// </summary>
        public static IReadOnlyList<BeamProjectileEntity> ShotPool => _beams;

        private void Explode()
        {
            // HostSpawnHidden is reset to false in finally, not to its earlier value.
            _scene.HostSpawnHidden = HostOwnExplode;
            try
            {
                _scene.SpawnEffect(ExplodeEffect,
                    EntityBase.GetTransformMatrix(Vector3.UnitZ, Vector3.UnitY, PivotNow));
            }
            finally
            {
                _scene.HostSpawnHidden = false;
            }
        }

        private void Destroy(PlayerEntity by)
        {
            // Acts only from Entering or Active, so repeated hits after destruction do nothing.
            if (State != TurretState.Entering && State != TurretState.Active)
            {
                return;
            }
            PlayerEntity seated = Occupant;
            Occupant = null;
            State = TurretState.Destroyed;
            _time = 0f;
            _hp = 0;
            Yaw = Pitch = 0f;
            Destructions++;
            SetShape(false);
            Explode();
            if (seated != null)
            {
                SeatOff(seated, false);
                // The killer is credited only when they are another player who isn't a teammate;
                // this holds unless teams are off or friendly fire is on.
                bool own = by != null && !ReferenceEquals(by, seated)
                    && (!GameState.Teams || GameState.FriendlyFire || by.TeamIndex != seated.TeamIndex);
                seated.TakeDamage(seated.Health + 1000, DamageFlags.Unk1 | DamageFlags.NoSound, null,
                    own ? by : null);
            }
        }

        public override void HandleMessage(MessageInfo info)
        {
            if (EchoesTurret.Mirror)
            {
                return;
            }
            // Only Effectiveness messages from player-owned beams other than the turret's own
            // count, and only while the shape is up during Entering or Active.
            if (info.Message != Message.Effectiveness || !_shape
                || (State != TurretState.Entering && State != TurretState.Active)
                || info.Sender is not BeamProjectileEntity beam
                || beam.Owner?.Type != EntityType.Player
                || beam.Equip == _equip)
            {
                return;
            }
            // Charged shots are told apart by the Charged flag.
            int damage = EchoesBreakables.Damage(
                beam.Beam, beam.Damage, beam.Flags.TestFlag(BeamFlags.Charged));
            Hit(damage, beam.Owner as PlayerEntity);
        }

        public void Hit(int damage, PlayerEntity by)
        {
            // Non-positive damage is ignored. A null attacker keeps the earlier _lastHit, who then
            // gets the destruction; with health 100, hits of 60 and 50 leave -10 and destroy on
            // the second.
            if (EchoesTurret.Mirror || damage <= 0 || !_shape
                || (State != TurretState.Entering && State != TurretState.Active))
            {
                return;
            }
            if (by != null)
            {
                _lastHit = by;
            }
            _sinceHit = 0f;
            _hp -= damage;
            if (_hp <= 0)
            {
                Destroy(_lastHit);
            }
        }

        /// <summary>
        /// Also releases any held player, since holding needs the turret armed.
        /// </summary>
        private void Disarm()
        {
            _armed = false;
            if (Held != null)
            {
                Held.HostSlotHold = null;
                Held = null;
            }
        }

        /// <summary>
        /// Bounds are inclusive on every axis.
        /// </summary>
        private static bool InBox(Vector3 p, Vector3 min, Vector3 max)
            => p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y && p.Z >= min.Z && p.Z <= max.Z;

        /// <summary>
        /// SlotCams holds six floats per view: a camera position followed by three more values
        /// passed with it. The view whose direction to the slot centre has the largest cosine with
        /// the player's look wins, and ties keep the earlier view. With fewer than six floats, no
        /// slot camera is set.
        /// </summary>
        private void SlotCamera(PlayerEntity p)
        {
            p.HostSlotCamera = null;
            float[] cams = _t.SlotCams;
            if (cams == null || cams.Length < 6)
            {
                return;
            }
            // Take the entry view most in line with where the player is looking
            Vector3 look = p.CameraInfo.Target - p.CameraInfo.Position;
            look = look.LengthSquared > 1e-6f ? look.Normalized() : Vector3.UnitZ;
            float best = float.MinValue;
            for (int i = 0; i + 6 <= cams.Length; i += 6)
            {
                var from = new Vector3(cams[i], cams[i + 1], cams[i + 2]);
                Vector3 inbound = _slotCentre - from;
                float align = inbound.LengthSquared > 1e-6f ? Vector3.Dot(inbound.Normalized(), look) : -1f;
                if (align <= best)
                {
                    continue;
                }
                best = align;
                p.HostSlotCamera = (from, new Vector3(cams[i + 3], cams[i + 4], cams[i + 5]),
                    Pace: 0.75f, Lag: 2f);
            }
        }

        private void Slot()
        {
            // A held player who died, left alt form or deactivated is released first.
            if (Held != null && (Held.Health == 0 || !Held.IsAltForm
                || !Held.LoadFlags.TestFlag(LoadFlags.Active)))
            {
                Held.HostSlotHold = null;
                Held = null;
            }
            if (_armed)
            {
                if (Held == null)
                {
                    // Holds the first eligible alt-form player in scene order whose sphere centre
                    // is in the slot box.
                    foreach (PlayerEntity p in _scene.GetPlayerEntities())
                    {
                        if (p.Health != 0 && p.IsAltForm && !p.HostSeated && !p.HostSlotHeld
                            && p.LoadFlags.TestFlag(LoadFlags.Active)
                            && InBox(p.Volume.SpherePosition, _slotMin, _slotMax))
                        {
                            Held = p;
                            p.HostSlotHold = _slotCentre;
                            SlotCamera(p);
                            break;
                        }
                    }
                }
                // A newly laid bomb touching the bomb box while a player is held destroys the turret
                foreach (BombEntity bomb in _scene.GetBombEntities())
                {
                    if (!bomb.Flags.TestFlag(BombFlags.Active) || _bombs.Contains(bomb))
                    {
                        continue;
                    }
                    // Each bomb is marked seen before the test, so one that lands outside the box,
                    // or before anyone is held, never triggers later. The test compares the
                    // distance to the nearest point of the bomb box with the bomb's radius.
                    _bombs.Add(bomb);
                    if (Held != null && (Vector3.Clamp(bomb.Position, _bombMin, _bombMax)
                        - bomb.Position).LengthSquared <= bomb.Radius * bomb.Radius)
                    {
                        Destroy(bomb.Owner);
                        break;
                    }
                }
            }
            else
            {
                // While disarmed, every player is pushed from the kick box instead.
                foreach (PlayerEntity p in _scene.GetPlayerEntities())
                {
                    Kick(p);
                }
            }
            // Forget bombs that are no longer active
            if (_bombs.Count > 0)
            {
                // Pruning runs even while disarmed, so bombs that finish are forgotten.
                _gone.Clear();
                foreach (BombEntity bomb in _bombs)
                {
                    if (!bomb.Flags.TestFlag(BombFlags.Active))
                    {
                        _gone.Add(bomb);
                    }
                }
                foreach (BombEntity bomb in _gone)
                {
                    _bombs.Remove(bomb);
                }
            }
        }

        // Pushes a player by the kick force, scaled by how much of their sphere lies in the kick box
        private void Kick(PlayerEntity p)
        {
            if (p.Health == 0 || p.HostSeated)
            {
                return;
            }
            Vector3 c = p.Volume.SpherePosition;
            float r = p.Volume.SphereRadius;
            Vector3 lo = Vector3.ComponentMax(c - new Vector3(r), _kickMin);
            Vector3 hi = Vector3.ComponentMin(c + new Vector3(r), _kickMax);
            if (lo.X >= hi.X || lo.Y >= hi.Y || lo.Z >= hi.Z)
            {
                return;
            }
            // share is the overlap of the sphere's bounding cube with the kick box, divided by the
            // cube's volume 8r³, so 0 to 1. A radius of 1 with half its cube inside gives 0.5, so
            // a frame adds KickForce / 200 * _unit / 30 * 0.5.
            float share = (hi.X - lo.X) * (hi.Y - lo.Y) * (hi.Z - lo.Z) / (8f * r * r * r);
            Vector3 push = _kickForce / 200f * _unit / 30f * share;
            p.Speed += push;
        }

        /// <summary>
        /// Time is sent as whole frames clamped to 0..65535, angles in hundredths of a degree,
        /// players as slot index or 255 for nobody, and health floored at zero. Shots and
        /// Destructions wrap at 256, and NetApply only compares them for change.
        /// </summary>
        public NetTurret NetCapture() => new NetTurret
        {
            State = (byte)State,
            Armed = _armed,
            Flash = Flash,
            Frames = (ushort)Math.Clamp((int)MathF.Round(_time * 60f), 0, 65535),
            Yaw = (short)MathF.Round(Yaw * 100f),
            Pitch = (short)MathF.Round(Pitch * 100f),
            Occupant = Occupant != null ? (byte)Occupant.SlotIndex : (byte)255,
            Held = Held != null ? (byte)Held.SlotIndex : (byte)255,
            Shots = (byte)Shots,
            Destructions = (byte)Destructions,
            Hp = (ushort)Math.Max(_hp, 0),
        };

        /// <summary>
        /// Any index at or above MaxPlayers, including 255, means nobody.
        /// </summary>
        private static PlayerEntity NetSeat(byte seat) => seat < PlayerEntity.MaxPlayers
            ? PlayerEntity.Players[seat] : null;

        /// <summary>
        /// Gives the same pivot Process would for a state and time; Free and Destroyed sit at the
        /// bottom of the rise curve.
        /// </summary>
        private Vector3 PivotAt(TurretState state, float time) => state switch
        {
            TurretState.Entering => Lift(_t.RiseCurve, time / _t.RiseTime),
            TurretState.Active => _pivotUp,
            TurretState.Leaving => Lift(_t.LowerCurve, time / _t.LowerTime),
            _ => Lift(_t.RiseCurve, 0f),
        };

        /// <summary>
        /// -1 marks that no snapshot has been applied yet, so the first one replays no shot or
        /// explosion.
        /// </summary>
        private int _netShots = -1;
        private int _netDestructions;
        private float _netYaw, _netPitch;

        public void NetApply(NetTurret n)
        {
            // Overwrites state, timer, angles, health and arming from the snapshot, then
            // reconciles the seated and held players and replays shots and destructions from
            // counter changes.
            bool first = _netShots < 0;
            // Out-of-range states become Destroyed.
            State = (TurretState)Math.Min(n.State, (byte)TurretState.Destroyed);
            _time = n.Frames / 60f;
            _netYaw = n.Yaw / 100f;
            _netPitch = n.Pitch / 100f;
            _hp = n.Hp;
            _armed = n.Armed;
            // Each snapshot carrying Flash restarts the hit timer.
            if (n.Flash)
            {
                _sinceHit = 0f;
            }
            PivotNow = PivotAt(State, _time);
            PlayerEntity seat = NetSeat(n.Occupant);
            // On a change of occupant, the old one is unseated, pushed only if the turret is
            // Leaving and they are alive.
            if (!ReferenceEquals(seat, Occupant))
            {
                if (Occupant != null)
                {
                    SeatOff(Occupant, State == TurretState.Leaving && Occupant.Health > 0);
                }
                Occupant = seat;
            }
            // A live occupant who isn't seated yet is seated here with angles reset, as Enter does
            // on the host.
            if (Occupant != null && !Occupant.HostSeated && Occupant.Health > 0)
            {
                Yaw = Pitch = 0f;
                Occupant.HostSeatCamAhead = 3f * _unit;
                Occupant.HostSeatOn(PivotNow + _seatOffset, _t.CentreHeading, _t.YawLeft, _t.YawRight,
                    _t.PitchUp, _t.PitchDown, _t.YawRate, _t.PitchRate);
                Occupant.HostSeatShell = this;
            }
            PlayerEntity held = NetSeat(n.Held);
            if (!ReferenceEquals(held, Held))
            {
                if (Held != null)
                {
                    Held.HostSlotHold = null;
                }
                Held = held;
                if (held != null)
                {
                    SlotCamera(held);
                }
            }
            // Re-applied every snapshot so the held player stays pinned to the slot centre.
            if (Held != null)
            {
                Held.HostSlotHold = _slotCentre;
            }
            // One explosion and one increment per changed snapshot, however many destructions
            // happened between them.
            if (!first && n.Destructions != _netDestructions)
            {
                Destructions++;
                SinceShot = 99f;
                Explode();
            }
            // One shot per changed snapshot, and only with an occupant to own it.
            if (!first && n.Shots != _netShots && Occupant != null)
            {
                // The local player fires along their own aim; others along the host's
                bool main = ReferenceEquals(Occupant, PlayerEntity.Main);
                Yaw = main ? Occupant.SeatYaw : _netYaw;
                Pitch = main ? Occupant.SeatPitch : _netPitch;
                Fire();
            }
            _netShots = n.Shots;
            _netDestructions = n.Destructions;
        }

        // On a guest the host's state drives the turret; this only advances timers, shape and seating
        private void MirrorProcess()
        {
            _time += 1f / 60f;
            if (SinceShot < 99f)
            {
                SinceShot += 1f / 60f;
            }
            if (_sinceHit < 99f)
            {
                _sinceHit += 1f / 60f;
            }
            PivotNow = PivotAt(State, _time);
            // The shape is solid while Entering or Active and for the first 1.5 s of Leaving,
            // matching the host's timings.
            bool want = State == TurretState.Entering || State == TurretState.Active
                || (State == TurretState.Leaving && _time < 1.5f);
            if (want != _shape)
            {
                SetShape(want);
            }
            LeaverOut();
            // The seat never takes fire or exit requests here and has control only while Active.
            if (Occupant != null && Occupant.HostSeated)
            {
                Occupant.HostSeatControl = State == TurretState.Active;
                Occupant.HostSeatFire = false;
                Occupant.HostSeatExit = false;
                Occupant.HostSeatPosition = PivotNow + _seatOffset;
            }
            // The local seated player aims by their own seat; everyone else sees the last received
            // angles.
            bool own = Occupant != null && ReferenceEquals(Occupant, PlayerEntity.Main)
                && Occupant.HostSeated;
            Yaw = own ? Occupant.SeatYaw : _netYaw;
            Pitch = own ? Occupant.SeatPitch : _netPitch;
            PlaceShape();
            if (Held != null)
            {
                Held.HostSlotHold = _slotCentre;
            }
            // Only the local player is kicked here.
            if (!_armed)
            {
                Kick(PlayerEntity.Main);
            }
        }

        /// <summary>
        /// Returns true with no setup of its own.
        /// </summary>
        protected override bool EnemyGetDrawInfo()
        {
            return true;
        }
    }
}
