/*
 * Exposes the running match to mods through IModGame, reading and writing MphRead.GameState
 * directly. Slot and team accessors accept indices 0 to 7: reads out of that range give 0 or null,
 * and writes out of it are dropped. The setters that change the match act only in multiplayer.
 * ModeTick and VanillaRules share the static _tickScene and _vanillaRan, so a mod handling
 * @mode_tick can either replace the frame's base mode rules or run them once itself. Bot
 * objectives live in a per-slot array handed to PlayerEntity through a delegate, and lobby
 * settings are read by reflection.
 */
using MphRead.Entities;

namespace MphRecomp.Mods;

// IModGame over the running match, read straight from MphRead.GameState.
public sealed class LiveGame : IModGame
{
    public static readonly LiveGame Instance = new();

    // set while a mod handles @mode_tick, so VanillaRules can run the base rules there.
    private static MphRead.Scene _tickScene;
    /// <summary>
    /// Reset to false at the start of each handled tick. Once true, further VanillaRules calls in
    /// that frame do nothing, so the base rules run at most once per frame.
    /// </summary>
    private static bool _vanillaRan;

    public static MphRecomp.Multiplayer.MatchSettings? Settings { get; set; }
    public bool InMatch => MphRead.GameState.Multiplayer;
    public int Slots => 8;
    public string Mode => MphRead.GameState.Mode.ToString();
    public static string CurrentModMode { get; set; }
    /// <summary>
    /// Outside multiplayer this is null, even if CurrentModMode is still set.
    /// </summary>
    public string ModMode => MphRead.GameState.Multiplayer ? CurrentModMode : null;
    public bool Teams => MphRead.GameState.Teams;

    private static bool Ok(int i) => i >= 0 && i < 8;

    public int Points(int slot) => !Ok(slot) ? 0 : MphRead.GameState.Points[slot];
    public void SetPoints(int slot, int points) { if (Ok(slot)) MphRead.GameState.Points[slot] = points; }
    public int TeamPoints(int team) => !Ok(team) ? 0 : MphRead.GameState.TeamPoints[team];
    public void SetTeamPoints(int team, int points) { if (Ok(team)) MphRead.GameState.TeamPoints[team] = points; }
    public int Kills(int slot) => !Ok(slot) ? 0 : MphRead.GameState.Kills[slot];
    public int Deaths(int slot) => !Ok(slot) ? 0 : MphRead.GameState.Deaths[slot];
    public float TimeLeft => MphRead.GameState.MatchTime;
    public void Finish() { if (MphRead.GameState.Multiplayer) MphRead.GameState.ForceEndGame = true; }
    /// <summary>
    /// A goal below zero is stored as zero, so setting -5 stores 0. Outside multiplayer the write
    /// is ignored.
    /// </summary>
    public int PointGoal { get => MphRead.GameState.PointGoal; set { if (MphRead.GameState.Multiplayer) MphRead.GameState.PointGoal = Math.Max(value, 0); } }
    public float TimeGoal { get => MphRead.GameState.TimeGoal; set { if (MphRead.GameState.Multiplayer) MphRead.GameState.TimeGoal = Math.Max(value, 0f); } }
    public void SetTimeLeft(float seconds) { if (MphRead.GameState.Multiplayer) MphRead.GameState.MatchTime = Math.Max(seconds, 0f); }
    public void VanillaRules()
    {
        // Outside a mod's @mode_tick handler _tickScene is null, so a call from anywhere else is a
        // no-op.
        if (_tickScene == null || _vanillaRan) return;
        _vanillaRan = true;
        MphRead.GameState.ModeState.Invoke(_tickScene);
    }
    // with a mod handling @mode_tick, VanillaRules inside it runs the base rules once per frame.
    // Single player always runs the base rules.
    public static void ModeTick(MphRead.Scene scene, ModHost host)
    {
        if (!MphRead.GameState.Multiplayer || !host.Wants("@mode_tick"))
        {
            MphRead.GameState.ModeState.Invoke(scene);
            return;
        }
        _tickScene = scene;
        _vanillaRan = false;
        // The finally clears the scene even if the handler throws, so a later VanillaRules call
        // cannot run against a stale scene. The exception still propagates, and the fallback below
        // is skipped.
        try { host.Fire("@mode_tick", (double)scene.FrameTime); }
        finally { _tickScene = null; }
        // Wants is asked again after Fire. If it now says false and the base rules did not run,
        // they run here. If it still says true and VanillaRules was not called, the base rules are
        // skipped this frame.
        if (!_vanillaRan && !host.Wants("@mode_tick")) MphRead.GameState.ModeState.Invoke(scene);
    }

    // what each of the host's bots heads toward, per slot.
    private static readonly (float X, float Y, float Z)?[] _objectives = new (float, float, float)?[8];

    public (float X, float Y, float Z)? BotObjective(int slot) => Ok(slot) ? _objectives[slot] : null;
    public void SetBotObjective(int slot, (float X, float Y, float Z)? at)
    {
        if (!Ok(slot) || !MphRead.GameState.Multiplayer) return;
        _objectives[slot] = at;
        // The delegate is installed only while at least one slot has an objective; clearing the
        // last one sets it back to null.
        PlayerEntity.HostBotObjective = Array.Exists(_objectives, o => o is not null) ? ObjectiveOf : null;
    }
    private static OpenTK.Mathematics.Vector3? ObjectiveOf(int slot) => Ok(slot) && _objectives[slot] is { } at ? new(at.X, at.Y, at.Z) : null;
    public static void ClearObjectives()
    {
        Array.Clear(_objectives);
        PlayerEntity.HostBotObjective = null;
    }

    // The lobby's match settings, by name.
    public object Setting(string name) => SettingOf(Settings, name);
    /// <summary>
    /// Indexes the lobby's player list directly, so the bound is its Count rather than 8. A missing
    /// Character falls back to the Hunter's name.
    /// </summary>
    public (string Character, int Team, bool Bot)? Player(int slot)
    {
        if (Settings == null || slot < 0 || slot >= Settings.Players.Count) return null;
        MphRecomp.Multiplayer.MatchPlayer p = Settings.Players[slot];
        return (p.Character ?? p.Hunter.ToString(), p.Team, p.Bot);
    }

    // A setting in the type a mod's Lua sees. Host-local fields read as no value.
    private static readonly string[] Hidden = { nameof(MphRecomp.Multiplayer.MatchSettings.IsClient), nameof(MphRecomp.Multiplayer.MatchSettings.ServedHost), nameof(MphRecomp.Multiplayer.MatchSettings.FruitySync), nameof(MphRecomp.Multiplayer.MatchSettings.LocalSeat) };
    public static object? SettingOf(MphRecomp.Multiplayer.MatchSettings? settings, string name)
    {
        if (settings == null || string.IsNullOrEmpty(name)) return null;
        var p = typeof(MphRecomp.Multiplayer.MatchSettings).GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        // Lookup ignores case. An unknown name, an indexer or one of the Hidden host-local fields
        // gives null.
        if (p == null || p.GetIndexParameters().Length != 0 || Array.IndexOf(Hidden, p.Name) >= 0) return null;
        var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
        var v = p.GetValue(settings);
        if (v == null) return null;
        if (t.IsEnum) return v.ToString();
        if (t == typeof(bool) || t == typeof(string)) return v;
        // all numbers reach a mod as double.
        if (t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long)) return Convert.ToDouble(v);
        return null;
    }
}
