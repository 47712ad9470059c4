/*
 * Adds a swinging quarry crane and its trigger panel to a multiplayer room. SetRoom stores a
 * per-room CraneSpot after converting it through an axis swap and scale, and Extra later appends a
 * crane entity and, when panel triangles exist, a panel entity with the next free ids. A
 * qualifying beam on the panel calls Trigger, and the crane then advances a frame counter each
 * Process, posing its collision from yaw keys that alternate between the swing out and the swing
 * back. A swing out breaks the wall at its hit time while the wall still stands, and NetApply
 * reconciles the swing count and wall state from sync.
 */
namespace MphRecomp.Arenas;

using MphRead;
using MphRead.Entities;
using MphRead.Formats.Culling;
using OpenTK.Mathematics;

public static class MainQuarryCrane
{
    public const float WallSoundDelay = 0.5f;
    public const float ClankAt = 6f;
    /// <summary>
    /// Peak camera shake, the distance inside which it is at full strength, and how many frames it
    /// lasts after a live wall break.
    /// </summary>
    internal const float Shake = 0.2f, ShakeNear = 12f;
    internal const int ShakeFrames = 24;
    // yaw at the far end of the swing, and the second at which the swing breaks the wall
    internal const float Out = 102.5f, Hit = 6f;

    /// <summary>
    /// Per-room layout shared by the crane and panel entities; position arrays hold flat xyz
    /// triples, a Pass of -1 draws nothing, Sign multiplies the yaw so the swing can turn either
    /// way, and HitTime is used only when Parts is non-empty.
    /// </summary>
    public sealed class CraneSpot
    {
        public float[] Pivot { get; set; } = Array.Empty<float>();
        public float[] Tris { get; set; } = Array.Empty<float>();
        public float[] WallTris { get; set; } = Array.Empty<float>();
        public float[] PanelTris { get; set; } = Array.Empty<float>();
        public float[] PanelCenter { get; set; } = Array.Empty<float>();
        public int Sign { get; set; } = 1;
        public int Pass { get; set; } = -1;
        public int WallPass { get; set; } = -1;
        public int BrokenPass { get; set; } = -1;
        public float[]? Ambient { get; set; }
        public List<float[]>? Lights { get; set; }
        public float[]? WallAmbient { get; set; }
        public List<float[]>? WallLights { get; set; }
        public float[]? TurnSound { get; set; }
        public float[]? StopSound { get; set; }
        public float[]? WallSound { get; set; }
        public List<float[]>? Dust { get; set; }
        public List<TurretFx>? WallDebris { get; set; }
        public List<float[]>? WallDebrisAt { get; set; }
        public Dictionary<uint, int>? WallDebrisPasses { get; set; }
        public float HitTime { get; set; } = Hit;
        public List<CranePart>? Parts { get; set; }
        /// <summary>
        /// Clip lengths in seconds of the parts' swing out and back; they can lengthen ClipTime and
        /// they normalize the parts' pose time in AddPieces.
        /// </summary>
        public float LeftTime { get; set; }
        public float RightTime { get; set; }
    }

    /// <summary>
    /// One posed piece whose Left and Right data go to EchoesTurret.PieceMatrix for the swing out
    /// and back.
    /// </summary>
    public sealed class CranePart
    {
        public string Bone { get; set; } = "";
        public int Pass { get; set; } = -1;
        public float[] Left { get; set; } = Array.Empty<float>();
        public float[] Right { get; set; } = Array.Empty<float>();
    }

    public static readonly (string Sfx, uint Hash)[] Fx = [("wall_dust", 3708991651u)];
    public static readonly (string Sfx, uint Hash)[] Sfx = [("crane_turn", 3548u), ("crane_stop", 4230u), ("wall_break", 3615u), ("crane_clank", 3539u)];

    // time and yaw keys of the swing out
    internal static readonly float[][] Left = [[0f, 0f], [1.2f, 2.8f], [2.4f, 18.9f], [3.6f, 39.9f], [4.8f, 64.1f], [6f, 89.4f], [7.2f, Out]];
    // time and yaw keys of the swing back
    internal static readonly float[][] Right = [[0f, Out], [1.19f, 102.4f], [2.39f, 85.8f], [3.58f, 61f], [4.77f, 33.8f], [5.96f, 9.8f], [7.16f, 0f]];

    /// <summary>
    /// Crane layouts by room id; SetRoom and Extra both lock it.
    /// </summary>
    private static readonly Dictionary<int, CraneSpot> _rooms = new();

    /// <summary>
    /// Piecewise-linear lookup over [time, value] keys, clamped to the first and last values; e.g.
    /// Left at 1.8 s falls between [1.2, 2.8] and [2.4, 18.9], giving 2.8 + 16.1 * 0.6 / 1.2 =
    /// 10.85.
    /// </summary>
    internal static float Curve(float[][] keys, float t)
    {
        if (t <= keys[0][0]) return keys[0][1];
        for (var i = 1; i < keys.Length; i++)
        {
            if (t > keys[i][0]) continue;
            var a = keys[i - 1];
            var b = keys[i];
            return a[1] + (b[1] - a[1]) * (t - a[0]) / (b[0] - a[0]);
        }
        return keys[^1][1];
    }

    /// <summary>
    /// OpenTK multiplies row vectors left to right, so points move to the origin, turn about Y,
    /// then move back, which rotates about the vertical line through pivot; a zero angle returns
    /// identity directly.
    /// </summary>
    internal static Matrix4 Model(Vector3 pivot, float degrees)
    {
        if (degrees == 0) return Matrix4.Identity;
        return Matrix4.CreateTranslation(-pivot)
            * Matrix4.CreateRotationY(MathHelper.DegreesToRadians(degrees))
            * Matrix4.CreateTranslation(pivot);
    }

    /// <summary>
    /// Steps by three so a trailing partial triple is ignored; an empty array leaves lo at
    /// float.MaxValue and hi at float.MinValue.
    /// </summary>
    internal static (Vector3 Lo, Vector3 Hi) TriBox(float[] t)
    {
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        for (var i = 0; i + 2 < t.Length; i += 3)
        {
            var v = new Vector3(t[i], t[i + 1], t[i + 2]);
            lo = Vector3.ComponentMin(lo, v);
            hi = Vector3.ComponentMax(hi, v);
        }
        return (lo, hi);
    }

    internal static void SetRoom(int roomId, EchoesArena.Info? info)
    {
        lock (_rooms)
        {
            if (info?.Crane is { } spot)
            {
                // A non-positive Scale falls back to the default factor; To maps (x, y, z) to (x,
                // z, -y) before scaling, e.g. (1, 2, 3) at scale 1 gives (1, 3, -2).
                var scale = info.Scale > 0 ? info.Scale : 0.5925926f;
                Vector3 To(float x, float y, float z) => new Vector3(x, z, -y) * scale;
                MainQuarry.BoothConsole(spot, To);
                _rooms[roomId] = spot;
            }
            else
            {
                _rooms.Remove(roomId);
            }
        }
    }

    public static IReadOnlyList<EntityBase> Extra(Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        CraneSpot? spot;
        lock (_rooms)
        {
            // Outside multiplayer, or in a room with no spot, the original list is returned
            // unchanged.
            if (!GameState.Multiplayer || !_rooms.TryGetValue(roomId, out spot))
                return entities;
        }
        var next = new List<EntityBase>(entities);
        // New ids follow the highest existing one, e.g. ids up to 7 give the crane 8 and the panel
        // 9; an empty list starts at 0.
        var id = entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1;
        var crane = new MainQuarryCraneEntity(id, spot,
            MiningPlazaGate.Light(spot.Ambient, spot.Lights), MiningPlazaGate.Light(spot.WallAmbient, spot.WallLights), scene);
        next.Add(crane);
        if (spot.PanelTris.Length > 0)
            next.Add(new MainQuarryPanelEntity(id + 1, spot, crane, scene));
        return next;
    }
}

public sealed class MainQuarryCraneEntity : EnemyInstanceEntity
{
    public int Swings => _swings;
    /// <summary>
    /// A parts clip longer than the keys keeps _t running after Moving has already turned false.
    /// </summary>
    public bool Moving => _t >= 0 && _t < Keys[^1][0] * 60f;
    public float SwingTime => _t >= 0 ? _t / 60f : -1;
    public bool WallUp { get; private set; } = true;
    public MainQuarryCrane.CraneSpot Spot { get; }
    public CrateLight WallLight => _wallLight;
    private readonly CrateLight _light;
    private readonly CrateLight _wallLight;
    private readonly Vector3 _pivot;
    private int _t = -1; // swinging frame, -1 at rest
    /// <summary>
    /// Odd counts mean the latest swing went out; even counts mean it came back or never moved.
    /// </summary>
    private int _swings;
    /// <summary>
    /// Frames of camera shake still to apply.
    /// </summary>
    private int _shake;
    private bool _netSeen; // first apply, adopted as it stands rather than played, so a joiner who
                           // missed a swing still stands on his side of it

    public MainQuarryCraneEntity(int id, MainQuarryCrane.CraneSpot spot, CrateLight light, CrateLight wallLight, Scene scene)
        : base(new EnemyInstanceEntityData((EnemyType)50, null), NodeRef.None, scene)
    {
        Id = id;
        Spot = spot;
        _light = light;
        // A missing wall light falls back to the crane light.
        _wallLight = wallLight ?? light;
        _pivot = spot.Pivot.Length >= 3 ? new Vector3(spot.Pivot[0], spot.Pivot[1], spot.Pivot[2]) : Vector3.Zero;
        Position = _pivot;
    }

    protected override void EnemyInitialize()
    {
        NodeRef = _scene.GetNodeRefByName("rmMain");
        Flags = EnemyFlags.Flag3 | EnemyFlags.Flag7 | EnemyFlags.Flag9;
        _hurtVolumeInit = _hurtVolume = new CollisionVolume(Position.AddY(-10000), 0);
        Transform = Matrix4.Identity;
        if (Spot.Tris.Length > 0)
        {
            SetCollision(MiningPlazaPillars.Shape(Spot.Tris, "quarry_crane", Terrain.Metal, true));
            // the mesh is outside modelspace, the swing belongs to UpdateCollisionTransform
            UpdateCollisionTransform(0, Matrix4.Identity);
            UpdateLinkedInverse(0);
        }
        if (Spot.WallTris.Length > 0)
        {
            // The wall sits in collision slot 1 so BreakWall can switch it off without touching
            // the crane in slot 0.
            SetCollision(MiningPlazaPillars.Shape(Spot.WallTris, "quarry_wall", Terrain.Rock, true), 1);
            UpdateCollisionTransform(1, Matrix4.Identity);
            UpdateLinkedInverse(1);
        }
    }

    public override bool GetTargetable()
    {
        return false;
    }

    protected override bool EnemyGetDrawInfo()
    {
        return true;
    }

    // degrees about the pivot
    public float Yaw => _t < 0 ? (_swings & 1) == 0 ? 0 : MainQuarryCrane.Out : MainQuarryCrane.Curve(Keys, _t / 60f);
    /// <summary>
    /// Since &amp; binds looser than -, this is (_swings - 1) &amp; 1: swings 1, 3 and so on use
    /// Left, while swings 2, 4 and a count of 0 use Right.
    /// </summary>
    private float[][] Keys => (_swings - 1 & 1) != 0 ? MainQuarryCrane.Right : MainQuarryCrane.Left;
    private Matrix4 CraneModel => MainQuarryCrane.Model(_pivot, Spot.Sign * Yaw);

    // the last frame of the swing, the longer of the keys and the parts' own clip length
    private float ClipTime => Spot.Parts is { Count: > 0 } ? Math.Max(Keys[^1][0], (_swings - 1 & 1) == 0 ? Spot.LeftTime : Spot.RightTime) : Keys[^1][0];

    public void Trigger()
    {
        if (_t >= 0) return;
        _swings++;
        _t = 0;
    }

    public override bool Process()
    {
        if (_t >= 0)
        {
            _t++;
            // Only a swing out can break the wall, once _t reaches the hit second times 60, e.g.
            // Hit 6 is frame 360.
            if ((_swings - 1 & 1) == 0 && WallUp && _t >= (Spot.Parts is { Count: > 0 } ? Spot.HitTime : MainQuarryCrane.Hit) * 60f && !EchoesBreakables.Mirror)
                BreakWall(true);
            // Dropping to rest before Step makes the final collision pose come from the rest yaw
            // rather than the last key.
            if (_t >= ClipTime * 60f) _t = -1;
            Step();
        }
        if (_shake > 0)
        {
            _shake--;
            var player = PlayerEntity.Main;
            if (player != null && Spot.WallSound is { Length: 3 } ws)
            {
                var d = (player.Position - new Vector3(ws[0], ws[1], ws[2])).LengthSquared;
                var max = MainQuarryCrane.ShakeNear * MainQuarryCrane.ShakeNear;
                // Strength falls off with squared distance from the wall sound point: within 12
                // units it is the full 0.2, at 24 units 144 / 576 gives 0.05.
                player.CameraInfo.SetShake(MainQuarryCrane.Shake * MathF.Min(1, max / MathF.Max(d, 1)));
            }
        }
        return base.Process();
    }

    private void Step()
    {
        // A crane with no triangles has no collision to move.
        if (EntityCollision[0] == null) return;
        UpdateLinkedInverse(0);
        UpdateCollisionTransform(0, CraneModel);
    }

    // the wall stops colliding, and a live break shakes the player standing near it
    private void BreakWall(bool live)
    {
        WallUp = false;
        if (live) _shake = MainQuarryCrane.ShakeFrames;
        var c = EntityCollision[1]?.Collision;
        if (c != null) c.Active = false;
    }

    // state off the sync. One swing ahead plays through, anything more is adopted
    public void NetApply(bool up, bool hit, int breaks)
    {
        // Counts are compared modulo 64, e.g. a local count of 65 (1) against breaks 2 gives 1,
        // and against breaks 0 gives 63, which is adopted.
        var ahead = breaks - (_swings & 63) & 63;
        if (!_netSeen || ahead > 1)
        {
            // Adopting snaps to rest at the new count's parity, so Step puts the collision
            // straight at 0 or Out.
            _swings = breaks;
            _t = -1;
            Step();
        }
        else if (ahead == 1)
        {
            _swings = breaks;
            // Exactly one swing ahead restarts from frame 0 with the new count, even if a local
            // swing was still running.
            _t = 0;
        }
        // The wall only ever goes down here, and a first apply breaks it without shake.
        if (!up && WallUp) BreakWall(_netSeen);
        _netSeen = true;
    }

    // the rebuilt parts pose from their own keys, otherwise the whole crane turns about the pivot.
    // WallPass is at rest even with no swing yet
    public void AddPieces(List<(Matrix4 Model, int Pass, CrateLight Light, float Alpha)> into)
    {
        if (Spot.Parts is { Count: > 0 } cranes)
        {
            // out_ stays true before any swing so the parts rest on their Left keys at time 0.
            var out_ = _swings == 0 || (_swings - 1 & 1) == 0;
            // Time is divided by the part clip length, floored at 0.01 s to avoid a zero divisor;
            // at rest it is 0 before any swing and 1 after one, so the end pose of the last swing
            // holds.
            var t = _t >= 0 ? _t / 60f / MathF.Max(out_ ? Spot.LeftTime : Spot.RightTime, 0.01f) : _swings == 0 ? 0 : 1;
            foreach (var p in cranes)
            {
                if (p.Pass < 0) continue;
                into.Add((EchoesTurret.PieceMatrix(out_ ? p.Left : p.Right, t), p.Pass, _light, 1));
            }
        }
        else if (Spot.Pass >= 0)
        {
            into.Add((CraneModel, Spot.Pass, _light, 1));
        }
        // The wall draws with identity because it never moves, switching to BrokenPass once WallUp
        // is false.
        var pass = WallUp ? Spot.WallPass : Spot.BrokenPass;
        if (pass >= 0) into.Add((Matrix4.Identity, pass, _wallLight, 1));
    }
}

/// <summary>
/// A static, non-targetable collision panel at PanelCenter whose only behavior is starting its
/// crane's swing.
/// </summary>
public sealed class MainQuarryPanelEntity : EnemyInstanceEntity
{
    private readonly MainQuarryCrane.CraneSpot _spot;
    private readonly MainQuarryCraneEntity _crane;

    public MainQuarryPanelEntity(int id, MainQuarryCrane.CraneSpot spot, MainQuarryCraneEntity crane, Scene scene)
        : base(new EnemyInstanceEntityData((EnemyType)50, null), NodeRef.None, scene)
    {
        Id = id;
        _spot = spot;
        _crane = crane;
        var c = spot.PanelCenter;
        Position = c.Length >= 3 ? new Vector3(c[0], c[1], c[2]) : Vector3.Zero;
    }

    protected override void EnemyInitialize()
    {
        NodeRef = _scene.GetNodeRefByName("rmMain");
        Flags = EnemyFlags.Flag3 | EnemyFlags.Flag7 | EnemyFlags.Flag9;
        _hurtVolumeInit = _hurtVolume = new CollisionVolume(Position.AddY(-10000), 0);
        Transform = Matrix4.Identity;
        // Collision is set without a length check because Extra only creates a panel when
        // PanelTris is non-empty.
        SetCollision(MiningPlazaPillars.Shape(_spot.PanelTris, "quarry_panel", Terrain.Metal, false));
        UpdateCollisionTransform(0, Matrix4.Identity);
        UpdateLinkedInverse(0);
    }

    public override bool GetTargetable()
    {
        return false;
    }

    protected override bool EnemyGetDrawInfo()
    {
        return true;
    }

    public override void HandleMessage(MessageInfo info)
    {
        // a beam not fired by an enemy starts the crane's swing
        if (info.Message == Message.Frozen && !EchoesBreakables.Mirror && info.Sender is BeamProjectileEntity { Owner: null or { Type: not EntityType.EnemyInstance } })
            _crane.Trigger();
    }
}
