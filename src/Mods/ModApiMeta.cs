/*
 * Builds the text of a Lua language-server declaration file for the mod scripting API and returns
 * it as one string. Generate is the only method: it reads the two static tables, Events and
 * Filters, twice each, once for an alias of allowed names and once for a bulleted list in a doc
 * comment, and adds fixed text for the other API tables. It keeps no state and touches no file, so
 * every call gives the same text, and adding a row to a table updates both places it appears.
 */
using System.Text;

namespace MphRecomp.Mods;

/// <summary>Writes api/mph.lua from the event and filter lists below.</summary>
public static class ModApiMeta
{
    /// <summary>
    /// Each row holds an event name and its handler arguments as "name: type" pairs, copied into
    /// the text unchanged. Row order sets the order of both the ModEvent alias and the mod.on list,
    /// and an empty argument string (start) is rendered as start().
    /// </summary>
    private static readonly (string Name, string Args)[] Events =
    {
        ("start", ""),
        ("setting_changed", "mod_id: string, setting: string, value: any"),
        ("tick", "frame_time: number, frame_count: integer"),
        ("game_start", "mode: string, room: string, room_id: integer, players: integer"),
        ("match_end",  "mode: string"),
        ("room_enter", "room: string, room_id: integer"),
        ("spawn",      "player: integer, respawn: boolean"),
        ("damage",     "target: integer, attacker: integer, damage: integer, beam: string, dead: boolean"),
        ("death",      "player: integer, attacker: integer, beam: string"),
        ("fire",          "player: integer, beam: string, charged: boolean"),
        ("weapon_switch", "player: integer, beam: string, previous: string"),
        ("alt_form",   "player: integer, alt_form: boolean"),
        ("bomb",       "player: integer"),
        ("pickup",     "player: integer, item: string"),
        ("scan",       "player: integer, scan_id: integer, entity: string"),
        ("door_unlock", "room_id: integer, door_id: integer"),
        ("enemy_killed", "enemy: string, id: integer, killer: integer"),
        ("artifact",   "model_id: integer, artifact_id: integer"),
        ("octolith_pickup", "player: integer, team: integer, bounty: boolean"),
        ("octolith_return", "player: integer, team: integer"),
        ("octolith_capture", "player: integer, bounty: boolean"),
    };

    /// <summary>
    /// The second item is free text describing the table the filter hands to fn. "(change)" marks
    /// fields a handler may edit, and the text is copied as-is after '#' in the alias and after a
    /// colon in the mod.filter list.
    /// </summary>
    private static readonly (string Name, string Modes)[] Filters =
    {
        ("damage",       "target integer, attacker integer, damage integer (change), beam string, headshot boolean"),
        ("kill",         "victim integer, attacker integer, suicide boolean, beam string, headshot boolean, vanilla_points integer, points integer (change: added on top), scorer integer (change)"),
        ("respawn_time", "player integer, attacker integer, frames integer (change, 60 per second)"),
        ("spawn_point",  "player integer, index integer (change), count integer"),
        ("pickup",       "player integer, item string, allow boolean (change)"),
        ("player_values","player integer, hunter string, and every PlayerValues field by name, e.g. JumpSpeed / WalkSpeedCap (change; fixed point, 4096 = 1.0)"),
        ("enemy_damage", "enemy string, attacker integer, damage integer (change)"),
        ("enemy_spawn",  "enemy string, room integer, health integer (change: 1..65535, max health follows)"),
    };

    /// <summary>The whole api/mph.lua file.</summary>
    public static string Generate()
    {
        // Line ends are written as "\n" rather than AppendLine, so the output uses LF on every
        // platform instead of Environment.NewLine.
        var sb = new StringBuilder();
        // ---@meta must lead the file: it tells the Lua language server that these are
        // declarations only, which is why every function below has an empty body.
        sb.Append("---@meta\n");
        sb.Append("-- MPH Recomp mod API 1 (generated; docs/MODDING.md). Don't edit: the app rewrites it.\n\n");

        // The alias names the exact strings mod.on accepts, one line per event; for "tick" the
        // loop writes ---| '"tick"', a string-literal type.
        sb.Append("---@alias ModEvent\n");
        for (var i = 0; i < Events.Length; i++)
            sb.Append($"---| '\"{Events[i].Name}\"'\n");
        sb.Append("\n---@alias ModFilter\n");
        // The text after '#' becomes the hover description of that alias value, e.g. ---|
        // '"pickup"' # player integer, item string, allow boolean (change).
        foreach (var (name, modes) in Filters)
            sb.Append($"---| '\"{name}\"' # {modes}\n");

        // mod is declared as an empty table with typed fields; only the annotations matter to the
        // editor.
        sb.Append("\n---@class mod\n");
        sb.Append("---@field id string\n---@field name string\n---@field version string\n");
        sb.Append("---@field kind '\"cosmetic\"'|'\"gameplay\"'\n---@field api integer\n");
        sb.Append("mod = {}\n\n");
        sb.Append("---Write a line to mod_log.txt (and the MODS page on an error).\n---@param text any\nfunction mod.log(text) end\n\n");
        sb.Append("---Run fn when the event happens. Events and their arguments:\n");
        // Same rows as the alias above, now shown with their arguments: ("spawn", "player:
        // integer, respawn: boolean") becomes --- * spawn(player: integer, respawn: boolean).
        foreach (var (name, args) in Events)
            sb.Append($"--- * {name}({args})\n");
        // Typing event as ModEvent makes the editor offer and check only the names listed in
        // Events.
        sb.Append("---@param event ModEvent\n---@param fn function\nfunction mod.on(event, fn) end\n\n");
        sb.Append("---Gameplay mods only: change a value the game is about to use. fn(t) edits t's fields. Filters:\n");
        // This is the same second item that followed '#' in the ModFilter alias, here used as the
        // list entry.
        foreach (var (name, kind) in Filters)
            sb.Append($"--- * {name}: {kind}\n");
        sb.Append("---@param name ModFilter\n---@param fn fun(t: table)\nfunction mod.filter(name, fn) end\n\n");
        sb.Append("---Keep a value in mod_data.json (JSON-able; 1 MB per mod).\n---@param key string\n---@param value any\nfunction mod.save(key, value) end\n\n");
        sb.Append("---Read a value kept with mod.save.\n---@param key string\n---@param default? any\n---@return any\nfunction mod.load(key, default) end\n\n");
        sb.Append("mod.campaign = {}\n\n");
        sb.Append("---Read a value kept in the loaded campaign save file (default when none is loaded).\n---@param key string\n---@param default? any\n---@return any\nfunction mod.campaign.get(key, default) end\n\n");
        sb.Append("---Gameplay mods: keep a value in the loaded campaign save file (written at the next ship save; 64 KB per mod). False when no campaign file is loaded.\n---@param key string\n---@param value any\n---@return boolean\nfunction mod.campaign.set(key, value) end\n\n");
        sb.Append("---A tuning value by dotted path, e.g. mod.config('Camera.FovDegrees', 60). Cosmetic mods can also read 'Settings.<name>'.\n---@param path string\n---@param default? any\n---@return any\nfunction mod.config(path, default) end\n\n");
        sb.Append("---An asset's text through the mod file system, or nil.\n---@param path string\n---@return string?\nfunction mod.asset(path) end\n\n");
        sb.Append("---Gameplay mods only: spawn a model at a position; returns its id.\n---@param model string\n---@param x number\n---@param y number\n---@param z number\n---@return integer?\nfunction mod.spawn(model, x, y, z) end\n\n");
        sb.Append("---The player's value for one of this mod's settings (boolean, number or string by the setting's type).\n---@param id string\n---@return any\nfunction mod.setting(id) end\n\n");
        // This block ends with a single "\n", which is why the score section below starts with its
        // own "\n" to leave a blank line.
        sb.Append("---A random number from the mod's own stream (same forms as math.random). Recorded with replays for gameplay mods.\n---@param m? integer\n---@param n? integer\n---@return number\nfunction mod.random(m, n) end\n");

        // Each score function is a single Append of its param and return annotations and an empty
        // stub; the section has no blank lines inside.
        sb.Append("\n---Match scores. Any mod reads; set/add/team_set/team_add are gameplay mods only. Outside a match reads give 0.\n---@class score\nscore = {}\n");
        sb.Append("---@param slot integer\n---@return integer\nfunction score.get(slot) end\n");
        sb.Append("---@param slot integer\n---@param points integer\nfunction score.set(slot, points) end\n");
        sb.Append("---@param slot integer\n---@param points integer\nfunction score.add(slot, points) end\n");
        sb.Append("---@param team integer\n---@return integer\nfunction score.team_get(team) end\n");
        sb.Append("---@param team integer\n---@param points integer\nfunction score.team_set(team, points) end\n");
        sb.Append("---@param team integer\n---@param points integer\nfunction score.team_add(team, points) end\n");
        sb.Append("---@param slot integer\n---@return integer\nfunction score.kills(slot) end\n");
        sb.Append("---@param slot integer\n---@return integer\nfunction score.deaths(slot) end\n");

        // The match as it stands: any mod reads, ending it is a gameplay mods-only change.
        sb.Append("\n---The match being played. Any mod reads; finish() is gameplay mods only.\n---@class match\nmatch = {}\n");
        sb.Append("---@return boolean\nfunction match.active() end\n");
        // In ---@return the word after the type names the return value and the rest is its
        // description.
        sb.Append("---@return string? mode e.g. \"Battle\", \"Capture\"\nfunction match.mode() end\n");
        sb.Append("---@return boolean\nfunction match.teams() end\n");
        sb.Append("---@return number\nfunction match.time_left() end\n");
        sb.Append("---A match rule by name (Arena, PointGoal, TimeLimitSeconds, FriendlyFire...), nil if unknown.\n---@param name string\n---@return any\nfunction match.setting(name) end\n");
        sb.Append("---@param slot integer\n---@return {hunter: string, team: integer, bot: boolean}?\nfunction match.player(slot) end\n");
        sb.Append("---End the match now; results rank by the scores as they stand.\nfunction match.finish() end\n");

        // The match's point and time goals the game would end it on, and gameplay mods set.
        sb.Append("---The point goal (0 = none).\n---@return number\nfunction match.point_goal() end\n");
        // Like the point goal, 0 here means no goal; the parenthesis lists which modes read this
        // value as time.
        sb.Append("---The time goal in seconds (Survival lives, Defender / Prime Hunter time; 0 = none).\n---@return number\nfunction match.time_goal() end\n");
        sb.Append("---Gameplay mods: set the point goal (0 = none).\n---@param n number\nfunction match.set_point_goal(n) end\n");
        sb.Append("---Gameplay mods: set the time goal in seconds.\n---@param seconds number\nfunction match.set_time_goal(seconds) end\n");
        // Unlike set_time_goal, setting time left to 0 is documented as ending the match.
        sb.Append("---Gameplay mods: set the time left in seconds (0 ends the match).\n---@param seconds number\nfunction match.set_time_left(seconds) end\n");

        // Mode authoring: run the mode's own rules per frame, or replace them wholesale.
        sb.Append("\n---The mode's rules (gameplay mods only).\n---@class mode\nmode = {}\n");
        // setup, tick and vanilla are documented as working together: setup runs once at match
        // start, tick replaces the mode's rules each frame, and vanilla called inside tick runs
        // those rules for that frame.
        sb.Append("---Run fn once as the match starts, after its own rules are set (change goals and time here).\n---@param fn fun()\nfunction mode.setup(fn) end\n");
        sb.Append("---Run fn(dt) every frame in place of the mode's rules (win checks etc.); the time limit still ends the match.\n---@param fn fun(dt: number)\nfunction mode.tick(fn) end\n");
        sb.Append("---Inside mode.tick: run the mode's own rules for this frame (at most once a frame).\nfunction mode.vanilla() end\n");
        // Mod modes: which mod mode a match plays (any mod), and any mod's bot objectives.
        sb.Append("---Any mod: the mod mode this match plays (mod.json Modes) and the mod that adds it; nil in a plain mode.\n---@return string? mode_id\n---@return string? mod_id\nfunction mode.current() end\n");

        // A leading "\n" again separates the new table's section from the mode functions above.
        sb.Append("\n---Bot objectives.\n---@class bot\nbot = {}\n");
        sb.Append("---Gameplay mods: the bot in slot heads for x, y, z when it would otherwise wander; just slot clears it.\n---@param slot integer\n---@param x? number\n---@param y? number\n---@param z? number\nfunction bot.set_objective(slot, x, y, z) end\n");
        // Three optional returns, one per coordinate, all nil when the bot has no objective.
        sb.Append("---The bot's objective, or nil.\n---@param slot integer\n---@return number?, number?, number?\nfunction bot.objective(slot) end\n");

        sb.Append("\n---Rooms as they load. Gameplay mods only.\n---@class room\nroom = {}\n");
        // room_loading is declared only as a class with function-typed fields; the text after each
        // fun(...) type is that field's description.
        sb.Append("---@class room_loading\n---@field id integer\n---@field name string\n---@field add_pickup fun(item: string, x: number, y: number, z: number, respawn?: number) an ItemType name, e.g. \"MissileBig\"; respawn in seconds\n---@field add_enemy fun(id: string, x: number, y: number, z: number, facing?: number) e.g. \"mph:Zoomer\", \"fh:Metroid\"; campaign rooms only\n");
        sb.Append("---Run fn as each room loads (up to 64 adds per room).\n---@param fn fun(r: room_loading)\nfunction room.on_load(fn) end\n");

        // The entity table documents the handle API; handles are plain integers, not objects.
        sb.Append("\n---Enemies in the running room.\n---@class entity\nentity = {}\n");
        // The seven fields follow the order of the values LiveEntities.Get passes to
        // ModEntityInfo: the kind "enemy", the enemy type name, x, y, z, health and max health.
        sb.Append("---@class entity_info\n---@field kind string\n---@field type string\n---@field x number\n---@field y number\n---@field z number\n---@field health integer\n---@field max_health integer\n");
        sb.Append("---Handles of the enemies alive now.\n---@return integer[]\nfunction entity.enemies() end\n");
        // The nil return matches LiveEntities.Get, which returns null when Find no longer sees the
        // enemy in the scene.
        sb.Append("---An enemy's type, place and health, nil once it's gone.\n---@param h integer\n---@return entity_info?\nfunction entity.get(h) end\n");
        sb.Append("---Gameplay mods: spawn an enemy at the end of this frame (campaign rooms only).\n---@param id string e.g. \"mph:Zoomer\"\n---@param x number\n---@param y number\n---@param z number\n---@param facing? number degrees\nfunction entity.spawn_enemy(id, x, y, z, facing) end\n");
        sb.Append("---Gameplay mods: remove an enemy at the end of this frame (not bosses or hunters).\n---@param h integer\nfunction entity.remove(h) end\n");

        // on_message is declared on mod even though it is written after the entity section;
        // placement in the file does not change which table it belongs to.
        sb.Append("\n---Watch a level-scripting message by name (\"Unlock\") or by the entity id sending or receiving it.\n---@param what string|integer\n---@param fn fun(name: string, from: integer, to: integer, p1: integer?, p2: integer?)\nfunction mod.on_message(what, fn) end\n");
        sb.Append("---Gameplay mods: send level-scripting messages (end of the frame, up to 16 a frame).\n---@class msg\nmsg = {}\n");
        // delay is documented in frames with a 0 to 600 range; the other numeric parameters carry
        // no stated range.
        sb.Append("---@param name string e.g. \"Unlock\"\n---@param from? integer sender entity id\n---@param to? integer target entity id\n---@param p1? integer\n---@param p2? integer\n---@param delay? integer frames, 0-600\nfunction msg.send(name, from, to, p1, p2, delay) end\n");
        // Returns the finished text; saving it as a file is left to the caller.
        return sb.ToString();
    }
}
