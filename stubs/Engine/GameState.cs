// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. It keeps a match's mode, goals, clock and per-seat tallies; each frame it runs the mode's step, counts the
// clock down and ends the match when the time is up, a point goal is reached or the end is forced. Nothing scores
// by itself here: the tallies change only where the program changes them.
using MphRead.Entities;

namespace MphRead;

public static partial class GameState
{
    private const int Seats = PlayerEntity.MaxPlayers;

    public static bool HideLocalName;
    public static bool Multiplayer;
    public static GameMode Mode;
    public static bool Teams;
    public static bool FriendlyFire;
    public static bool ForceEndGame;
    public static int PointGoal;
    public static float TimeGoal;
    public static bool TimeLimited;
    /// <summary>The time left, in seconds.</summary>
    public static float MatchTime;
    /// <summary>The time played, in seconds.</summary>
    public static float MatchSeconds;
    public static MatchState MatchState;

    public static readonly string?[] Nicknames = new string?[Seats];
    public static readonly int[] Points = new int[Seats];
    public static readonly int[] TeamPoints = new int[Seats];
    public static readonly int[] Kills = new int[Seats];
    public static readonly int[] Deaths = new int[Seats];
    public static readonly int[] Suicides = new int[Seats];
    public static readonly int[] DamageCount = new int[Seats];
    public static readonly int[] HeadshotKills = new int[Seats];
    public static readonly int[] AltDamageCount = new int[Seats];
    public static readonly int[] FriendlyKills = new int[Seats];
    public static readonly int[] OctolithStops = new int[Seats];
    public static readonly int[] OctolithScores = new int[Seats];
    public static readonly int[] OctolithDrops = new int[Seats];
    public static readonly int[] NodesCaptured = new int[Seats];
    public static readonly int[] NodesLost = new int[Seats];
    public static readonly int[] KillsAsPrime = new int[Seats];
    public static readonly int[] PrimesKilled = new int[Seats];
    public static readonly int[] BeamDamageMax = new int[Seats];
    public static readonly int[] BeamDamageDealt = new int[Seats];
    public static readonly int[] BestKillStreak = new int[Seats];
    public static readonly int[] ShotsFired = new int[Seats];
    public static readonly float[] Time = new float[Seats];
    public static readonly int[,] BeamKills = new int[Seats, 9];
    public static readonly int[,] ExtraBeamKills = new int[Seats, 16];
    public static readonly int[] Standings = new int[Seats];
    public static readonly int[] ResultSlots = new int[Seats];

    /// <summary>The mode's own step; the program may run it in place of the engine.</summary>
    public static Action<Scene> ModeState { get; set; } = _ => { };
    /// <summary>Runs in place of ModeState when set.</summary>
    public static Action<Scene>? HostModeTick;
    /// <summary>Told the seconds of each frame the match is played.</summary>
    public static Action<float>? HostLicenseTime;

    /// <summary>Starts a match's state: every tally at zero, the clock full, waiting to start.</summary>
    public static void StartMatch(GameMode mode, bool teams, bool friendlyFire, int pointGoal, float timeLimit, float timeGoal,
        IReadOnlyList<string?> nicknames)
    {
        foreach (Array a in new Array[] { Points, TeamPoints, Kills, Deaths, Suicides, DamageCount, HeadshotKills,
            AltDamageCount, FriendlyKills, OctolithStops, OctolithScores, OctolithDrops, NodesCaptured, NodesLost,
            KillsAsPrime, PrimesKilled, BeamDamageMax, BeamDamageDealt, BestKillStreak, ShotsFired, Time, BeamKills,
            ExtraBeamKills, Nicknames })
            Array.Clear(a);
        for (int i = 0; i < Seats; i++)
            Nicknames[i] = i < nicknames.Count ? nicknames[i] : null;
        Multiplayer = true;
        (Mode, Teams, FriendlyFire, PointGoal, TimeGoal) = (mode, teams, friendlyFire, pointGoal, timeGoal);
        TimeLimited = timeLimit > 0;
        MatchTime = timeLimit;
        MatchSeconds = 0;
        ForceEndGame = false;
        MatchState = MatchState.WaitingToStart;
        UpdateState(doStep: false);
    }

    /// <summary>The standings; with doStep, one frame of the match: the clock, then whether it has ended.</summary>
    public static void UpdateState(bool doStep, Scene? scene = null)
    {
        if (doStep && MatchState != MatchState.GameOver)
        {
            MatchState = MatchState.InProgress;
            if (scene != null)
                (HostModeTick ?? ModeState)(scene);
            float frame = scene?.FrameTime ?? 1 / 60f;
            MatchSeconds += frame;
            HostLicenseTime?.Invoke(frame);
            if (TimeLimited)
                MatchTime = Math.Max(0, MatchTime - frame);
            int[] points = Teams ? TeamPoints : Points;
            if (ForceEndGame || TimeLimited && MatchTime <= 0 || PointGoal > 0 && points.Any(p => p >= PointGoal))
                MatchState = MatchState.GameOver;
        }
        int count = PlayerEntity.PlayerCount;
        int[] order = Enumerable.Range(0, count).OrderByDescending(s => Points[s]).ThenBy(s => Deaths[s]).ThenBy(s => s).ToArray();
        for (int i = 0; i < count; i++)
        {
            ResultSlots[i] = order[i];
            Standings[order[i]] = i;
        }
    }
}
