namespace MphRecomp.Mods;

/// <summary>The match as the mod API's score, match, mode and bot tables see it.</summary>
public interface IModGame
{
    bool InMatch { get; }
    int Slots { get; }
    string Mode { get; }
    string ModMode { get; }
    bool Teams { get; }
    int Points(int slot);
    void SetPoints(int slot, int points);
    int TeamPoints(int team);
    void SetTeamPoints(int team, int points);
    int Kills(int slot);
    int Deaths(int slot);
    float TimeLeft { get; }
    void Finish();
    int PointGoal { get; set; }
    float TimeGoal { get; set; }
    void SetTimeLeft(float seconds);
    void VanillaRules();
    object Setting(string name);
    (string Character, int Team, bool Bot)? Player(int slot);
    (float X, float Y, float Z)? BotObjective(int slot);
    void SetBotObjective(int slot, (float X, float Y, float Z)? at);
}
