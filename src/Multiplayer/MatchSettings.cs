using MphRead;
using MphRead.Entities;

namespace MphRecomp.Multiplayer;

/// <summary>
/// One multiplayer match: mode, arena, goals, the seats, and the rule switches. A null switch takes the rule's
/// default, so settings written before a rule existed keep playing as they did.
/// </summary>
public sealed class MatchSettings
{
    public GameMode Mode { get; set; } = GameMode.Battle;
    public string Arena { get; set; } = "";
    public int LocalSeat { get; set; }
    public bool IsClient { get; set; }
    public bool ServedHost { get; set; }
    public bool FruitySync { get; set; }
    public List<MatchPlayer> Players { get; } = new();

    public int? PointGoal { get; set; }
    public float? TimeLimitSeconds { get; set; }
    public float? TimeGoalSeconds { get; set; }
    public int? DamageLevel { get; set; }
    public bool? FriendlyFire { get; set; }
    public bool? OctolithReset { get; set; }
    public bool? RadarPlayers { get; set; }
    public bool? AffinityWeapons { get; set; }
    public bool? PirateBlaster { get; set; }
    public bool? ExtraCharacters { get; set; }
    public string? ModMode { get; set; }
    public bool SideView { get; set; }

    public bool? Crates { get; set; }
    public bool? Breakables { get; set; }
    public bool? EchoesMoves { get; set; }
    public bool? EchoesLedgeJump { get; set; }
    public bool? EchoesAmmo { get; set; }
    public bool? EchoesPadNoFall { get; set; }
    public bool? WallClingJumpRule { get; set; }
    public bool? DronePadArc { get; set; }
    public bool? HoverWalk { get; set; }
    public bool? PirateBlasterKey { get; set; }
    public bool? EchoesBotMoves { get; set; }
    public bool? PlacedPickups { get; set; }
    public bool? BotTickPace { get; set; }
    public bool? TeamHitsIgnored { get; set; }
    public bool? HyperBall { get; set; }
    public bool? Paralyzer { get; set; }
    public bool? HyperBeam { get; set; }
    public bool? BotStuckFix { get; set; }
    public bool? BotSwitchOrder { get; set; }
    public bool? BotNodeFlat { get; set; }
    public bool? BotStuckSight { get; set; }
    public bool? BotBreakWalls { get; set; }
    public bool? BotStuckVertical { get; set; }
    public bool? BotEdgeJump { get; set; }
    public bool? BotEdgePadJump { get; set; }
    public bool? BotReleaseControls { get; set; }
    public bool? BotLiftGuard { get; set; }
    public bool? BotUpLifts { get; set; }
    public bool? BotArriveTick { get; set; }
    public bool? BotEdgeHold { get; set; }
    public bool? HyperBallCorruption { get; set; }
    public bool? DroneBodyHeadshots { get; set; }
    public bool? CrateBlaster { get; set; }
    public bool? EchoesTurret { get; set; }
    public bool? ContinuousHeadshots { get; set; }
    public bool? VanillaZoom { get; set; }
    public bool? ShockCoilGrace { get; set; }
    public bool? VanillaHoming { get; set; }
    public bool? BotLedgeLand { get; set; }
    public bool? BotEdgeGuard { get; set; }
    public bool? BotCrateNeed { get; set; }
    public bool? BotItemWalled { get; set; }
    public bool? BotOutOfReach { get; set; }
    public bool? BotUnderGiveUp { get; set; }
    public bool? BotGrateItems { get; set; }
    public bool? BotItemNoGain { get; set; }
    public bool? BotNodeOccupied { get; set; }
    public bool? TurretLeaverFootprint { get; set; }
    public bool? BlasterBuff { get; set; }
    public bool? TurretSeatSafe { get; set; }
    public bool? TurretBotNav { get; set; }
    public bool? PickupEquipRaise { get; set; }
    public bool? PickupOneTaker { get; set; }
    public bool? ZeroSuitCrawl { get; set; }
    public bool? CrateHealthPending { get; set; }
    public bool? EchoesTurretBots { get; set; }
    public bool? RecolorPerSkin { get; set; }
    public bool? NoBallJump { get; set; }
    public bool? LagCompFix { get; set; }
    public bool? DroneLaserNoPush { get; set; }
    public bool? DroneSwitchRule { get; set; }
    public bool? DroneWaitsOnFoot { get; set; }
    public bool? HitClaims { get; set; }
    public bool? WallClingOnce { get; set; }
    public bool? LighterBlaster { get; set; }
    public bool? DroneBodySplash { get; set; }
    public bool? BodySplashOnce { get; set; }
    public bool? ClaimOneHit { get; set; }
    public bool? ClientPosition { get; set; }
    public bool? WallClingHold { get; set; }
    public bool? BlasterBoltCost { get; set; }
    public bool? LighterBlaster2 { get; set; }
    public bool? BotDropOff { get; set; }
    public bool? BotSteadyAim { get; set; }
    public bool? BotSwitchFirst { get; set; }
    public bool? BotFireSight { get; set; }
    public bool? BotRoamLook { get; set; }
    public bool? BotWallCling { get; set; }
    public bool? BotCrates { get; set; }
    public bool? BotVanillaParity { get; set; }
    public bool? Abilities { get; set; }

    /// <summary>One human seat: the only seat that isn't a bot.</summary>
    public bool Solo => Players.Count(p => !p.Bot) == 1;

    public static bool IsTeamMode(GameMode mode) => mode is GameMode.BattleTeams or GameMode.SurvivalTeams
        or GameMode.BountyTeams or GameMode.DefenderTeams or GameMode.NodesTeams or GameMode.Capture;

    /// <summary>The colour slot a seat wears: its team's colour (4 and 5) in a team mode, else its own recolour.</summary>
    public int RecolorSlot(int seat)
    {
        if (seat < 0 || seat >= Players.Count)
            return 0;
        return IsTeamMode(Mode) ? 4 + Players[seat].Team : Players[seat].Recolor;
    }

    /// <summary>A match of one local player.</summary>
    public static MatchSettings Quick(GameMode mode, string arena, Hunter hunter)
    {
        var settings = new MatchSettings { Mode = mode, Arena = arena };
        settings.Players.Add(new MatchPlayer { Hunter = hunter });
        return settings;
    }

    /// <summary>Throws when the match can't be played: no arena, no seat or more than the engine holds, or a local
    /// seat that isn't one of them.</summary>
    public void Validate()
    {
        if (string.IsNullOrEmpty(Arena))
            throw new InvalidOperationException("match settings: no arena");
        if (Players.Count == 0 || Players.Count > PlayerEntity.MaxPlayers)
            throw new InvalidOperationException($"match settings: {Players.Count} players");
        if (LocalSeat < 0 || LocalSeat >= Players.Count)
            throw new InvalidOperationException($"match settings: local seat {LocalSeat} of {Players.Count}");
    }
}

/// <summary>One seat of a match.</summary>
public sealed class MatchPlayer
{
    public Hunter Hunter { get; set; }
    public int Recolor { get; set; }
    public int Team { get; set; }
    public bool Bot { get; set; }
    public bool Remote { get; set; }
    public int BotLevel { get; set; }
    public string? Nickname { get; set; }
    public string? Skin { get; set; }
    public string? Character { get; set; }
    public int ColourPick { get; set; } = -1;
    public int RankLevel { get; set; }
}
