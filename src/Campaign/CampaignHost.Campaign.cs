using System.Numerics;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Campaign;

// the campaign's side of the host: a story scene from a save, and the weapon wheel's sectors
public sealed partial class CampaignHost
{
    /// <summary>The wheel's sectors: one per weapon but the omega cannon, which sits at its centre.</summary>
    public const int WheelSectors = 8;

    /// <summary>
    /// Starts the campaign of a save: its hunter alone in the room its story was saved in (else the landing room of its
    /// planet), in adventure mode with no clock and no goal, the story's state the game's. The view size and draw items
    /// are the renderer's, which this host has none of.
    /// </summary>
    public static CampaignHost StartScene(CampaignSaveFile save, bool collectDrawItems, int viewWidth, int viewHeight)
    {
        int roomId = save.Story is { CheckpointRoomId: > 0 } story ? story.CheckpointRoomId
            : ShipNavigation.Get(save.Planet).LandingRoomId;
        RoomMetadata room = Metadata.GetRoomById(roomId)
            ?? throw new InvalidOperationException($"no room {roomId} to start the campaign in");
        IReadOnlyList<PlayerEntity> players = PlayerEntity.Create([(save.Hunter, 0, false)], 0);
        GameState.StartMatch(GameMode.Adventure, teams: false, friendlyFire: false, pointGoal: 0, timeLimit: 0, timeGoal: 0, [null]);
        GameState.Multiplayer = false;
        GameState.StorySave = save.Story ?? new StorySave();
        var scene = new Scene();
        scene.LoadRoom(room, players);
        return new CampaignHost(scene, null!);
    }

    /// <summary>The sector a pushed stick points at: 0 straight up, counting clockwise.</summary>
    public static int WheelSector(Vector2 stick)
    {
        float turns = MathF.Atan2(stick.X, stick.Y) / MathF.Tau;
        return ((int)MathF.Round(turns * WheelSectors) % WheelSectors + WheelSectors) % WheelSectors;
    }

    /// <summary>The weapon a sector holds, as an index of the player's weapons: the weapons in their own order, the
    /// power beam at the top.</summary>
    public static int WheelWeapon(int sector) => (int)(BeamType)sector;

    /// <summary>The unit direction of a sector's middle, as the stick would point at it.</summary>
    public static Vector2 WheelDirection(int sector)
    {
        float angle = sector * MathF.Tau / WheelSectors;
        return new Vector2(MathF.Sin(angle), MathF.Cos(angle));
    }
}
