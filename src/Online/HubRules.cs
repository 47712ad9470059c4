namespace MphRecomp.Online;

// ranking points and the overall score the hub works out from a player's history
public static class HubRules
{
    public const int MaxPoints = 850;
    // the caps on each part of the overall score
    public const int OverallGamesCap = 10_000, OverallWinsCap = 6_000, OverallKillsCap = 4_000, OverallHeadshotsCap = 1_000, OverallRateCap = 10;
    /// <summary>
    /// The sum of the five caps: 10,000 + 6,000 + 4,000 + 1,000 + 10.
    /// </summary>
    public const int MaxOverall = 21_010;

    // the point counts at which each level starts
    public static readonly int[] RankThresholds = [40, 140, 390, 750, 851];

    // { points won by finishing over, points lost by finishing under } for own level x other's level
    public static readonly (int Won, int Lost)[,] RankTable =
    {
        { (2, 1), (4, 1), (7, 1), (10, 0), (15, 0) },
        { (1, 2), (3, 3), (6, 1), (10, 0), (15, 0) },
        { (1, 4), (2, 3), (4, 4), (8, 3), (12, 2) },
        { (1, 8), (1, 8), (4, 6), (5, 5), (8, 4) },
        { (1, 15), (1, 12), (2, 10), (4, 8), (6, 6) },
    };

    /// <summary>The level of a point count: one for each threshold it's crossed, at most 4.</summary>
    public static int Level(int points) => Math.Min(RankThresholds.Count(p => points >= p), 4);

    /// <summary>The point count a finish leaves them on against every other player, teammates left out in team games.</summary>
    public static int After(int points, int place, int team, bool teams, IEnumerable<(int Points, int Place, int Team)> others)
    {
        // 0 to 39 points is level 0, 40 to 139 is level 1, and 750 and above is level 4. The level
        // is taken once, so every pair is scored from the starting points.
        int self = Level(points);
        int now = points;
        foreach ((int ep, int eplace, int et) in others)
        {
            if (teams && et == team)
                continue;
            var (ch, cl) = RankTable[self, Level(ep)];
            // A tie on place neither adds nor takes.
            if (place < eplace)
                now = Math.Min(now + ch, MaxPoints);
            else if (place > eplace)
                now = Math.Max(now - cl, 0);
        }
        return now;
    }

    // every part weighted and held to its own cap, then added up
    public static int Overall(long games, long wins, long kills, long headshots, long winRate)
    {
        static long Part(long value, long cap) => Math.Clamp(value, 0, cap);
        // For example, 3,000 games give 12,000, held to 10,000, and 25,000 kills give 2,500.
        // Negatives count as 0, and the sum never passes 21,010, so the cast to int holds.
        return (int)(Part(games * 4, OverallGamesCap) + Part(wins * 4, OverallWinsCap)
            + Part(kills / 10, OverallKillsCap) + Part(headshots / 20, OverallHeadshotsCap) + Part(winRate / 100, OverallRateCap));
    }
}
