using MphRead;
using MphRead.Entities;
using MphRecomp.Arenas;
using MphRecomp.Holiday;
using MphRecomp.Input;
using MphRecomp.Multiplayer;

namespace MphRecomp.Campaign;

/// <summary>
/// Hosts a match on the engine: builds the arena's scene with a player for each seat, then steps it a frame at a
/// time with the local player's input, until the game state ends the match.
/// </summary>
public sealed partial class CampaignHost : IDisposable
{
    private CampaignHost(Scene scene, MatchSettings match)
    {
        Scene = scene;
        Match = match;
    }

    public Scene Scene { get; }

    public MatchSettings? Match { get; }

    /// <summary>Steps taken since the start.</summary>
    public long Frame { get; private set; }

    public bool Ended => GameState.MatchState == MatchState.GameOver;

    /// <summary>Starts a match; the view size and draw items are the renderer's, which this host has none of.</summary>
    public static CampaignHost StartMatch(MatchSettings settings, bool collectDrawItems, int viewWidth, int viewHeight)
    {
        settings.Validate();
        EchoesMovement.Enabled = EchoesMovement.For(settings);
        EchoesAmmo.Enabled = EchoesAmmo.For(settings);
        EchoesBreakables.Enabled = EchoesBreakables.For(settings);
        EchoesCrates.Enabled = EchoesCrates.For(settings);
        PlacedPickups.Setup(settings);
        EchoesTurret.Enabled = EchoesTurret.For(settings);
        EchoesTurret.LeaverFootprint = settings.TurretLeaverFootprint ?? true;
        // First Hunt's own games name the cart's levels by their source rooms: those play the level imported from it
        RoomMetadata room = MatchArenas.Find(settings.Arena)
            ?? MatchArenas.Find(FirstHuntArena.All.FirstOrDefault(d => d.Source == settings.Arena)?.Room ?? "")
            ?? throw new InvalidOperationException($"no arena named {settings.Arena}");
        IReadOnlyList<PlayerEntity> players = PlayerEntity.Create(
            settings.Players.Select(p => (p.Hunter, p.Team, p.Bot)).ToList(), settings.LocalSeat);
        GameState.StartMatch(settings.Mode, MatchSettings.IsTeamMode(settings.Mode), settings.FriendlyFire ?? false,
            settings.PointGoal ?? 0, settings.TimeLimitSeconds ?? room.BattleTimeLimit / 60f, settings.TimeGoalSeconds ?? 0,
            settings.Players.Select(p => p.Nickname).ToList());
        var scene = new Scene();
        HolidaySnow.PrepareEarly(room);
        scene.LoadRoom(room, players);
        PlacedPickups.ResolveNodes(scene);
        HolidaySnow.Prepare(scene);
        return new CampaignHost(scene, settings);
    }

    /// <summary>One frame: the local player's movement, buttons, aim and weapon choice, then the engine.</summary>
    public void Step(in CampaignInput input)
    {
        if (Ended)
            return;
        if (PlayerEntity.Main is { } main)
        {
            StickCurve.ToPlayer(main, input.MovePush, input.MoveDir);
            (main.HostButtons, main.HostWeaponWheel, main.HostSelectWeapon) = (input.Buttons, input.WeaponWheel, input.SelectWeapon);
            main.Yaw += input.AimDelta.X;
            main.Pitch += input.AimDelta.Y;
        }
        Scene.ProcessFrame();
        Frame++;
    }

    public void Dispose() => GameState.Multiplayer = false;
}
