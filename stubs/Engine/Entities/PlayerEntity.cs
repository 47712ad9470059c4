// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Players are made per seat when a match starts; their movement and shots are not simulated.
namespace MphRead.Entities;

public partial class PlayerEntity : EntityBase
{
    public const int MaxPlayers = 8;

    public static bool HostZoomReadyIcon;

    private static readonly PlayerEntity[] _players = Enumerable.Range(0, MaxPlayers).Select(i => new PlayerEntity(i)).ToArray();
    public static IReadOnlyList<PlayerEntity> Players => _players;
    public static int PlayerCount { get; set; }
    public static PlayerEntity? Main { get; private set; }

    private PlayerEntity(int slot) : base(EntityType.Player) => SlotIndex = slot;

    public int SlotIndex { get; }
    public LoadFlags LoadFlags { get; set; }
    public Hunter Hunter { get; set; }
    public int TeamIndex { get; set; }
    public bool IsBot { get; set; }
    public bool IsMainPlayer => ReferenceEquals(this, Main);
    public string? HostCharacterName { get; set; }

    public float HostMovePush = 1f;
    public bool HostMoveAnalog;
    public float HostMoveRight;
    public float HostMoveForward;
    /// <summary>The buttons held this frame, the weapon wheel's push and the weapon picked (-1 none), as the input
    /// hands them on; the stand-in fires no shots and switches no weapons.</summary>
    public MphRecomp.Campaign.CampaignButtons HostButtons;
    public System.Numerics.Vector2 HostWeaponWheel;
    public BeamType HostSelectWeapon = (BeamType)(-1);

    /// <summary>Seats the match's players: slots from 0 up, the main player the one this device controls.</summary>
    public static IReadOnlyList<PlayerEntity> Create(IReadOnlyList<(Hunter Hunter, int Team, bool Bot)> seats, int main)
    {
        foreach (PlayerEntity player in Players)
        {
            player.Id = -1;
            player.LoadFlags = 0;
            player.HostCharacterName = null;
            player.Yaw = player.Pitch = 0;
        }
        for (int i = 0; i < seats.Count; i++)
        {
            PlayerEntity player = Players[i];
            (player.Hunter, player.TeamIndex, player.IsBot) = seats[i];
            player.LoadFlags = LoadFlags.Exists | LoadFlags.Loaded | LoadFlags.Active | LoadFlags.HasSlot;
        }
        PlayerCount = seats.Count;
        Main = main >= 0 && main < seats.Count ? Players[main] : null;
        return _players[..seats.Count];
    }
}
