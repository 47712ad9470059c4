/*
 * Defines the game-mode marker kinds and draws a placed marker for one of them. ModeKinds maps
 * each kind string to a mode name, display label, radius and height. PlacedModeMarker chooses its
 * models by kind in the constructor. Each Process call then advances a spin angle that
 * GetModelTransform applies to the ring of Node and Defend markers, while the octolith of Capture
 * and Octolith markers is lifted above the floor.
 */
using OpenTK.Mathematics;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Arenas;

public static class ModeKinds
{
    public const string Capture = "Capture";
    public const string Octolith = "Octolith";
    public const string Drop = "Drop";
    public const string Node = "Node";
    public const string Defend = "Defend";

    /// <summary>
    /// Octolith and Drop both belong to Bounty; every other kind names its own mode, so
    /// Mode("Node") gives "Node".
    /// </summary>
    public static string Mode(string kind) => kind is Octolith or Drop ? "Bounty" : kind;
    public static bool Single(string kind) => kind != Node;
    /// <summary>
    /// Team is zero-based: team 0 gives "Capture base TEAM 1".
    /// </summary>
    public static string Label(string kind, int team) => kind switch
    {
        Capture => $"Capture base TEAM {team + 1}",
        Octolith => "Bounty octolith",
        Drop => "Bounty drop-off",
        Node => Node,
        Defend => "Defender ring",
        _ => kind
    };
    public static float Radius(string kind) => kind switch { Node => 2.5f, Defend => 4f, _ => 1f };
    public static float Height(string kind) => kind is Node or Defend ? 4f : 1f;
}

public sealed class PlacedModeMarker : EntityBase
{
    public string Kind { get; }
    public int Team { get; }
    private readonly float _radius;
    private float _turn;

    public PlacedModeMarker(string kind, int team, Vector3 floor, Scene scene) : base(EntityType.Effect, scene)
    {
        Kind = kind;
        Team = team;
        _radius = ModeKinds.Radius(kind);
        Position = floor;
        // The model indices used by GetModelTransform and GetModelRecolor follow the order of
        // these SetUpModel calls.
        switch (kind)
        {
            case ModeKinds.Capture:
                SetUpModel("octolith_ctf");
                SetUpModel("flagbase_ctf");
                Recolor = team;
                break;
            case ModeKinds.Octolith:
                SetUpModel("octolith_ctf");
                SetUpModel("flagbase_bounty");
                Recolor = 2;
                break;
            case ModeKinds.Drop:
                SetUpModel("flagbase_cap");
                break;
            // Node, Defend and any unlisted kind all get the data-flow and terminal models.
            default:
                SetUpModel("koth_data_flow");
                SetUpModel("koth_terminal");
                break;
        }
    }

    public override bool GetTargetable() => false;

    public override bool Process()
    {
        // One degree per Process call, wrapping at 360, so the ring turns once every 360 calls.
        _turn = (_turn + 1f) % 360f;
        return base.Process();
    }

    protected override Matrix4 GetModelTransform(ModelInstance inst, int index)
    {
        Matrix4 mtx = base.GetModelTransform(inst, index);
        if (Kind is ModeKinds.Capture or ModeKinds.Octolith && index == 0)
        {
            mtx.Row3.Xyz = Position.AddY(1.25f);
        }
        else if (Kind is ModeKinds.Node or ModeKinds.Defend && index == 1)
        {
            // Scale by the kind's radius first, then spin about Y, then apply the base transform;
            // the translation is then replaced to sit 0.7 above the floor.
            mtx = Matrix4.CreateScale(_radius) * Matrix4.CreateRotationY(MathHelper.DegreesToRadians(_turn)) * mtx;
            mtx.Row3.Xyz = Position.AddY(0.7f);
        }
        return mtx;
    }

    protected override int GetModelRecolor(ModelInstance inst, int index)
    {
        if (Kind == ModeKinds.Octolith && index == 1)
        {
            // The bounty base draws with palette 0, while the octolith at index 0 falls through to
            // the base lookup.
            return 0;
        }
        return base.GetModelRecolor(inst, index);
    }
}
