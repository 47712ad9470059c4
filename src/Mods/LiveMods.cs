/*
 * Keeps the game's mod hosts in static state and connects them to the game's event, message,
 * filter and room-load seams. Attach discovers the mods folder, builds a cosmetic host and,
 * outside a match, a session gameplay host, then Wire installs the listeners. StartMatch replaces
 * the gameplay host for each match, either from a replay's recorded mod list and seed or from the
 * resolved mods plus the chosen mode, and returns the list the recording keeps. Poll runs from the
 * caller's loop: it applies a pending hot reload and writes dirty mod data every FlushMs.
 * DetachHosts undoes all of this, and Attach calls it first, so a second Attach starts from
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MphRead;
using MphRead.Entities;
using MphRecomp.Arenas;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Multiplayer;
using MphRecomp.Replay;
using MphRecomp.Save;
using OpenTK.Mathematics;
using static MphRecomp.Campaign.EnemyPlacement;

namespace MphRecomp.Mods;

/// <summary>
/// Attaches the Lua mod hosts to the running game: cosmetic mods for the
/// session, gameplay mods per match, and replays checked against the mods
/// they recorded.
/// </summary>
public static class LiveMods
{
    /// <summary>
    /// Opened with FileMode.Create on each Attach, so every session starts a fresh log; the watcher
    /// ignores changes to it.
    /// </summary>
    public const string LogFileName = "mod_log.txt";

    /// <summary>
    /// Shared store of the mods' persistent values, read into _save on Attach and Reload and
    /// written back by Flush.
    /// </summary>
    public const string DataFileName = "mod_data.json";

    /// <summary>
    /// Rewritten from ModApiMeta.Generate on every Attach; the watcher ignores it so that rewrite
    /// does not trigger a reload.
    /// </summary>
    public const string MetaFileName = "mod_api.lua";

    /// <summary>
    /// Poll flushes once this much time has passed since the last Flush, e.g. last flush at tick
    /// 7000 and Poll at tick 12000 gives 5000 and flushes.
    /// </summary>
    public const long FlushMs = 5000L;

    /// <summary>
    /// Read only by Attach: when set, a file watcher is started on the mods folder.
    /// </summary>
    public static bool HotReload { get; set; }

    /// <summary>
    /// Returns how many enabled mods the cosmetic and gameplay hosts hold together. skip is null
    /// for a normal session, "replay" for playback (no host is built until StartMatch), and any
    /// other value attaches nothing. match defers the gameplay host to StartMatch.
    /// </summary>
    public static int Attach(string dataDir, string skip, Action<string>? appLog = null, bool match = false)
    {
        // Tears down any earlier hosts, watcher and log first, so calling Attach again never
        // stacks listeners or watchers.
        DetachHosts();
        LastErrors.Clear();
        string modsDir = Path.Combine(dataDir, "mods");
        // Only the exact string "replay" turns on playback; it is kept in _playback for Poll,
        // Flush and the start message.
        bool gameplayMods = skip == "replay";
        // Nothing attaches in a public build's normal session, for an unknown skip value, or when
        // there is no mods folder; each case returns 0.
        if ((RecompSettings.PublicBuild && skip == null)
            || (skip != null && !gameplayMods)
            || !Directory.Exists(modsDir))
        {
            return 0;
        }
        _appLog = appLog;
        _modsDir = modsDir;
        _playback = gameplayMods;
        _settingsPath = Path.Combine(dataDir, "recomp_settings.json");
        _settings = RecompSettings.Load(_settingsPath);
        // Discover applies the saved load order and disabled list before anything resolves.
        _manager = Discover(modsDir, _settings);
        // With no mods found the manager is dropped, so StartMatch, Modes and CheckRecorded all
        // behave as if no mods are installed.
        if (_manager.Available.Count == 0)
        {
            _manager = null;
            return 0;
        }
        // A failed write of the generated API file is ignored and the attach goes on.
        try
        {
            File.WriteAllText(Path.Combine(modsDir, MetaFileName), ModApiMeta.Generate());
        }
        catch (Exception)
        {
        }
        try
        {
            // ReadWrite sharing lets the log be read while it is open, and AutoFlush puts each
            // line on disk at once; if the file can't be opened, Write logs to the app only.
            _logFile = new StreamWriter(new FileStream(Path.Combine(modsDir, LogFileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }
        catch (Exception)
        {
            _logFile = null;
        }
        _dataPath = Path.Combine(modsDir, DataFileName);
        _save = ReadData();
        // Starts the flush clock now, so the first periodic flush comes FlushMs after attaching.
        _lastFlush = Environment.TickCount64;
        // Gives the replay player this class's check of installed mods against a recording's list.
        ReplayPlayer.ModsCheck = CheckRecorded;
        if (HotReload || RecompSettings.DesktopHost) // the desktop app watches regardless
        {
            StartWatcher(modsDir);
        }
        // Resolve must run before Problems is read; every mod it refused is reported as not
        // loaded.
        List<ModEntry> resolved = _manager.Resolve();
        foreach ((string problemId, string problemText) in _manager.Problems)
        {
            Problem(problemId, "not loaded: " + problemText);
        }
        if (!_playback)
        {
            // The cosmetic host holds every resolved non-gameplay mod, with seed 0 and the
            // player's settings.
            _cosmetic = Build(resolved.Where(e => !e.Manifest.Gameplay), _save, 0, null, live: true);
            if (!match) // a match resolves its own: host-chosen from lobby choices, or the recording's
            {
                // Only gameplay mods that declare no modes run for the session; mods with modes
                // run only when a match chooses one of their modes in StartMatch.
                _play = Build(resolved.Where(e => e.Manifest.Gameplay && e.Manifest.Modes.Count == 0), _save, NewSeed(), null, live: true);
            }
            else
            {
                _playPending = true; // waits for the match's settings
            }
            // Mounts the content of just those mods that actually came up enabled in the host.
            ModContent.MountCosmetic(Ran(_cosmetic, resolved), Problem);
            if (!match)
            {
                ModContent.MountGameplay(Ran(_play, resolved), Problem);
            }
        }
        // Wire runs after the hosts exist, since it reads their hooks to decide which listeners to
        // install.
        Wire();
        int running = Running(_cosmetic) + Running(_play);
        Write("mods", $"{running} mod(s) running{(_playback ? " (replay: its gameplay mods start with the match)" : "")}");
        // start fires after Wire so any events a mod causes in its start handler already reach the
        // listeners.
        _cosmetic?.Fire("start");
        _play?.Fire("start");
        return running;
    }

    /// <summary>
    /// Starts a match's gameplay mods: a replay's from its recorded list, a live
    /// match's from the resolved mods and the chosen mode. Returns the mods line
    /// the match records.
    /// </summary>
    public static List<ReplayMod> StartMatch(ReplayFile? recorded, out ulong seed, MatchSettings? match = null)
    {
        // Assigned up front so the early return below still yields seed 0.
        seed = 0;
        LiveGame.Settings = recorded?.Settings ?? match; // before the host's start callback
        LiveGame.CurrentModMode = null;
        List<ReplayMod> recordedMods = new();
        // Without an attached host there are no gameplay mods: filters are cleared and the match
        // records an empty mods list.
        if (_manager is null || _modsDir is null)
        {
            SetFilters();
            return recordedMods;
        }
        // A pending hot reload is applied here even during playback, before the new gameplay host
        // is built.
        if (_reloadWanted)
        {
            Reload();
        }
        // The forced flush and the SaveDataTo keep what the outgoing gameplay host wrote before it
        // is dropped; the content it mounted is unmounted next.
        Flush(force: true);
        _play?.SaveDataTo(_save ??= new SaveData());
        _play = null;
        _playPending = false;
        ModContent.MountGameplay(null, null);
        List<ModEntry> resolved = _manager.Resolve();
        if (recorded is not null)
        {
            // The replay reuses the recorded seed so the mods' random sequence repeats.
            seed = recorded.ModSeed;
            if (recorded.Mods.Count > 0)
            {
                // Looks up Available rather than the resolved list, so a recorded mod replays even
                // if it is now disabled or ordered out.
                var byId = _manager.Available.ToDictionary(e => e.Manifest.Id, StringComparer.Ordinal);
                // Each recorded mod's data goes into a fresh SaveData, so the replay starts from
                // the values the match started with and never touches _save; data that doesn't
                // parse is skipped and that mod starts without it.
                var campaignMods = new SaveData();
                foreach (ReplayMod m in recorded.Mods)
                {
                    try
                    {
                        campaignMods.ModData[m.Id] = JsonDocument.Parse(m.Data).RootElement.Clone();
                    }
                    catch (Exception)
                    {
                    }
                }
                // Passed to Build as the only setting source, so the player's current settings
                // play no part in the replay.
                Dictionary<string, IReadOnlyDictionary<string, string>> recordedSettings = recorded.Mods.ToDictionary(
                    m => m.Id,
                    m => (IReadOnlyDictionary<string, string>)m.Settings, // keep the mode key: a recorded match with this mod reproduces its mode and its rules
                    StringComparer.Ordinal);
                // The first recorded mod carrying the mode key sets the match's mode, e.g. mod
                // "ctf" with mode "flag" gives "ctf:flag".
                ReplayMod? modeEntry = recorded.Mods.FirstOrDefault(m => m.Settings.ContainsKey(ModeSettingKey));
                if (modeEntry is not null)
                {
                    LiveGame.CurrentModMode = modeEntry.Id + ":" + modeEntry.Settings[ModeSettingKey];
                }
                // Keeps the recorded order; ids not installed are dropped here, and CheckRecorded
                // is the check that reports them.
                List<ModEntry> playModsList = recorded.Mods.Where(m => byId.ContainsKey(m.Id)).Select(m => byId[m.Id]).ToList();
                // live false: the host gets no settings view for menu toggles.
                _play = Build(playModsList, campaignMods, seed, recordedSettings, live: false);
                ModContent.MountGameplay(Ran(_play, playModsList), Problem);
            }
        }
        else
        {
            // A live match gets a fresh seed, which the returned list's caller can record.
            seed = NewSeed();
            (ModEntry Entry, ModModeInfo Mode)? chosen = FindMode(resolved, match?.ModMode);
            // A requested mode whose mod isn't resolved is reported, and the match goes on in its
            // base mode.
            if (match?.ModMode is not null && chosen is null)
            {
                Problem(match.ModMode, "this mode's mod isn't running; the match plays " + match.Mode);
            }
            // Runs gameplay mods without modes plus the chosen mode's mod; every other
            // mode-declaring mod stays out of this match.
            List<ModEntry> playMods = resolved
                .Where(e => e.Manifest.Gameplay && (e.Manifest.Modes.Count == 0 || e == chosen?.Entry))
                .ToList();
            // A live match shares _save, so what its mods write is flushed to the data file like
            // the session's.
            SaveData saveMods = _save ?? new SaveData();
            _play = Build(playMods, saveMods, seed, null, live: true);
            ModContent.MountGameplay(Ran(_play, playMods), Problem);
            if (_play is not null)
            {
                // One recorded entry per enabled mod, in the host's order.
                foreach (ModInstance inst in _play.Mods.Where(m => m.Enabled))
                {
                    // Build loads only playMods, so each enabled instance has its entry here.
                    ModEntry entry = playMods.First(p => p.Manifest.Id == inst.Manifest.Id);
                    var recordedMod = new ReplayMod
                    {
                        Id = inst.Manifest.Id,
                        Version = inst.Manifest.Version,
                        Sha = entry.ComputeSha(),
                        Data = saveMods.ModData.TryGetValue(inst.Manifest.Id, out JsonElement d) ? d.GetRawText() : "{}"
                    };
                    // Records each usable setting's normalized current value (null when the player
                    // never set it), so the replay's lookup returns the same values.
                    foreach (ModSetting setting in inst.Manifest.Settings.Where(s => s.Usable))
                    {
                        recordedMod.Settings[setting.Id] = setting.Normalize(_settings?.GetModSetting(inst.Manifest.Id, setting.Id));
                    }
                    // Only the chosen mode's mod gets the mode key, which is how a replay finds
                    // the mode again.
                    if (entry == chosen?.Entry)
                    {
                        recordedMod.Settings[ModeSettingKey] = chosen.Value.Mode.Id;
                        LiveGame.CurrentModMode = entry.Manifest.Id + ":" + chosen.Value.Mode.Id;
                    }
                    recordedMods.Add(recordedMod);
                }
            }
        }
        // The gameplay host changed, so the listeners, room hook and filters are rebuilt before
        // start fires.
        Wire();
        _play?.Fire("start");
        return recordedMods;
    }

    /// <summary>
    /// Empty when no host is attached.
    /// </summary>
    public static List<ModeChoice> Modes() => _manager is { } m ? Modes(m) : new();

    /// <summary>
    /// The mode choices: from the running host's mods, or, before any host
    /// runs, from the mods folder with the given settings.
    /// </summary>
    public static List<ModeChoice> Modes(string? modsDir, RecompSettings? settings)
    {
        if (_manager is not null)
        {
            return Modes(_manager);
        }
        if (modsDir is null || !Directory.Exists(modsDir))
        {
            return new();
        }
        return Modes(Discover(modsDir, settings ?? new RecompSettings()));
    }

    /// <summary>
    /// Lists modes from enabled gameplay mods in resolved order; modes without a base mode are
    /// skipped, and a blank name falls back to the mode id.
    /// </summary>
    private static List<ModeChoice> Modes(ModManager manager)
    {
        var list = new List<ModeChoice>();
        foreach (ModEntry entry in manager.Resolve().Where(e => e.Manifest.Gameplay))
        {
            foreach (ModModeInfo mode in entry.Manifest.Modes)
            {
                if (mode.BaseMode is { } baseMode)
                {
                    list.Add(new ModeChoice(
                        entry.Manifest.Id + ":" + mode.Id,
                        entry.Manifest.Id,
                        string.IsNullOrWhiteSpace(mode.Name) ? mode.Id : mode.Name,
                        mode.Description,
                        baseMode, mode.PointGoal, mode.TimeLimit, mode.TimeGoal));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// The key splits at its last colon, so a mod id may itself contain colons: "a:b:c" gives mod
    /// "a:b" and mode "c". A key with no colon or an empty mod part matches nothing, nor does a
    /// mode without a base mode, matching what Modes lists.
    /// </summary>
    private static (ModEntry Entry, ModModeInfo Mode)? FindMode(List<ModEntry> resolved, string? key)
    {
        int colon = key?.LastIndexOf(':') ?? -1;
        if (key is null || colon <= 0)
        {
            return null;
        }
        ModEntry? entry = resolved.FirstOrDefault(x => x.Manifest.Gameplay && x.Manifest.Id == key[..colon]);
        ModModeInfo? mode = entry?.Manifest.Modes.FirstOrDefault(x => x.Id == key[(colon + 1)..] && x.BaseMode is not null);
        return entry is not null && mode is not null ? (entry, mode) : null;
    }

    /// <summary>
    /// The match reset for mods: clears their objectives and, in multiplayer,
    /// fires the gameplay host's mode setup.
    /// </summary>
    public static void MatchSetup()
    {
        // Objectives are cleared in every mode; the mode setup event fires only in multiplayer.
        LiveGame.ClearObjectives();
        if (GameState.Multiplayer)
        {
            _play?.Fire("@mode_setup");
        }
    }

    /// <summary>
    /// Meant for the caller's loop; cheap when nothing is pending, since the flush below writes
    /// only if some host has dirty data.
    /// </summary>
    public static void Poll()
    {
        if (_reloadWanted && !_playback) // never swap a host's scripts out from under a running replay
        {
            Reload();
        }
        if (Environment.TickCount64 - _lastFlush >= FlushMs)
        {
            Flush(force: false);
        }
    }

    /// <summary>Messages since the last look, for the window to show as toasts.</summary>
    public static List<string> TakeToasts()
    {
        // The lock pairs with the one in Problem, so a message added while this copies is either
        // taken now or kept for next time.
        lock (_toasts)
        {
            var all = new List<string>(_toasts);
            _toasts.Clear();
            return all;
        }
    }

    /// <summary>
    /// The player's setting is stored even when no cosmetic mod has that id; only the cosmetic
    /// instance of that mod then receives setting_changed, and gameplay hosts are not told here.
    /// </summary>
    public static void SettingChanged(string modId, string settingId, string value)
    {
        _settings?.SetModSetting(modId, settingId, value);
        ModInstance? inst = _cosmetic?.Get(modId);
        if (inst is null)
        {
            return;
        }
        ModSetting? setting = inst.Manifest.Settings.FirstOrDefault(x => x.Id == settingId);
        // An unknown setting id passes the raw string instead of a typed value.
        object typed = setting is not null ? setting.Typed(value) : value;
        _cosmetic!.FireWhere("setting_changed", m => m == inst, modId, settingId, typed);
    }

    /// <summary>
    /// The mods block of a campaign save, adopted when the campaign loads: the
    /// copy each host was handed is replaced by the save's, so what mods wrote
    /// during the run persists.
    /// </summary>
    public static void AdoptCampaign(Dictionary<string, Dictionary<string, JsonElement>>? mods)
    {
        // Each inner dictionary is copied, so what hosts write changes this copy and not the
        // caller's; a null argument still leaves an empty, non-null campaign block.
        _campaign = new Dictionary<string, Dictionary<string, JsonElement>>();
        if (mods is not null)
        {
            foreach (var (id, values) in mods)
            {
                _campaign[id] = new Dictionary<string, JsonElement>(values);
            }
        }
        // Hosts already running switch to the new block; hosts built later receive it in Build.
        if (_cosmetic is not null)
        {
            _cosmetic.Campaign = _campaign;
        }
        if (_play is not null)
        {
            _play.Campaign = _campaign;
        }
    }

    /// <summary>The mods block the autosave writes: what the loaded campaign had plus what mods wrote since.</summary>
    public static Dictionary<string, Dictionary<string, JsonElement>>? CampaignDataForSave()
    {
        // Null when no campaign was adopted or every mod's block is empty; empty blocks are
        // dropped and the rest are copied.
        if (_campaign is null)
        {
            return null;
        }
        var result = new Dictionary<string, Dictionary<string, JsonElement>>();
        foreach (var (id, values) in _campaign)
        {
            if (values.Count > 0)
            {
                result[id] = new Dictionary<string, JsonElement>(values);
            }
        }
        return result.Count > 0 ? result : null;
    }

    /// <summary>Between sessions: detaches every host and forgets the campaign's mod data.</summary>
    public static void Detach()
    {
        // Unlike DetachHosts alone, this also forgets the campaign block, so CampaignDataForSave
        // returns null until the next AdoptCampaign.
        DetachHosts();
        _campaign = null; // the title menu's campaigns carry no mod values; a campaign load adopts its save's after
    }

    /// <summary>
    /// The game's seams are cleared before the hosts are dropped, and the flush runs while the data
    /// path, save and hosts are still set; clearing those first would lose unsaved writes. The room
    /// hook stays installed and sees a null gameplay host.
    /// </summary>
    private static void DetachHosts()
    {
        GameEvents.Any = GameEvents.LogListener is not null; // the log is not a host: it survives the detach
        LiveEntities.Instance.SetScene(null);
        GameEvents.Tick = false;
        GameEvents.Listener = null;
        GameEvents.Messages = null;
        GameState.HostModeTick = null;
        LiveGame.ClearObjectives();
        GameFilters.Clear();
        LiveGame.Settings = null;
        ReplayPlayer.ModsCheck = null;
        // Forced, so data is written even when nothing is marked dirty.
        Flush(force: true);
        _watcher?.Dispose();
        _watcher = null;
        _reloadWanted = false;
        _play = null;
        _cosmetic = null;
        ModContent.Clear();
        _manager = null;
        _settings = null;
        _save = null;
        _settingsPath = _dataPath = _modsDir = null;
        _playback = _playPending = false;
        _logFile?.Dispose();
        _logFile = null;
    }

    /// <summary>The launch check for a replay: every recorded mod must be installed, the same version, the same bytes.</summary>
    public static string? CheckRecorded(IReadOnlyList<ReplayMod> mods)
    {
        if (mods.Count == 0)
        {
            return null;
        }
        if (_manager is null)
        {
            // Any recorded mod fails when nothing is attached; the message names the first one.
            return "it needs the mod " + mods[0].Id + ", and no mods are installed";
        }
        foreach (ReplayMod m in mods)
        {
            ModEntry? entry = _manager.Available.FirstOrDefault(x => x.Manifest.Id == m.Id);
            if (entry is null)
            {
                return "missing mod " + m.Id + " " + m.Version;
            }
            if (entry.LoadProblem is not null)
            {
                return "the mod " + m.Id + " can't load: " + entry.LoadProblem;
            }
            if (!entry.Manifest.Gameplay)
            {
                return "the mod " + m.Id + " is no longer a gameplay mod";
            }
            if (!string.Equals(entry.ComputeSha(), m.Sha, StringComparison.OrdinalIgnoreCase))
            {
                return $"the mod {m.Id} changed since the match (recorded with {m.Version}, installed {entry.Manifest.Version})";
            }
        }
        return null;
    }

    /// <summary>
    /// The saved order applies before the disabled list; ids in the disabled list that no mod has
    /// are passed on as given.
    /// </summary>
    internal static ModManager Discover(string modsDir, RecompSettings settings)
    {
        var manager = new ModManager();
        manager.Discover(modsDir);
        manager.SetOrder(settings.ModOrder);
        foreach (string id in settings.DisabledMods)
        {
            manager.SetEnabled(id, false);
        }
        return manager;
    }

    /// <summary>
    /// Returns null when there are no entries or when no mod came up enabled, so callers treat "no
    /// host" and "no running mods" alike.
    /// </summary>
    private static ModHost? Build(
        IEnumerable<ModEntry> entries,
        SaveData save,
        ulong seed,
        Dictionary<string, IReadOnlyDictionary<string, string>>? settings,
        bool live)
    {
        List<ModEntry> list = entries.ToList();
        if (list.Count == 0)
        {
            return null;
        }
        // The host logs through Write and reports errors through Problem.
        var host = new ModHost(Write)
        {
            ModSeed = seed,
            Config = ConfigManager.Default(),
            OnError = Problem,
            Game = LiveGame.Instance,
            Entities = LiveEntities.Instance,
            // callbacks arrive after the scene's last processing: raise the flag so the
            // next tick's loop reaches this scene's ops.
            EntityOpsQueued = () => GameEvents.Tick = true,
            ReadAsset = ModContent.Read,
            Campaign = _campaign
        };
        // The recorded lookup returns null for any mod or setting the recording lacks.
        if (settings is not null) // a recorded match reads the recorded values, nothing else
        {
            host.SettingLookup = (mod, id) => settings.TryGetValue(mod, out IReadOnlyDictionary<string, string>? s)
                && s.TryGetValue(id, out string? value) ? value : null;
        }
        else // otherwise the player's settings
        {
            host.SettingLookup = (mod, id) => _settings?.GetModSetting(mod, id);
        }
        // Only a live host made entirely of cosmetic mods sees the settings object.
        if (live && list.All(e => !e.Manifest.Gameplay))
        {
            host.SettingsView = _settings; // cosmetic mods' setting_changed listening: the menu's toggles reach them
        }
        foreach (ModEntry entry in list)
        {
            // A mod whose source can't be read is reported and skipped; the rest still load.
            try
            {
                host.LoadFromSource(entry.Manifest, entry.ReadSource(), save, entry.ReadFile);
            }
            catch (Exception e)
            {
                Problem(entry.Manifest.Id, "could not read: " + e.Message);
            }
        }
        return Running(host) > 0 ? host : null;
    }

    /// <summary>
    /// Counts enabled instances only.
    /// </summary>
    private static int Running(ModHost? host) => host is null ? 0 : host.Mods.Count(m => m.Enabled);

    /// <summary>
    /// Keeps the order of from and drops entries whose instance is missing or disabled.
    /// </summary>
    private static List<ModEntry> Ran(ModHost? host, IEnumerable<ModEntry> from) =>
        host is null ? new List<ModEntry>() : from.Where(e => host.Mods.Any(m => m.Enabled && m.Manifest.Id == e.Manifest.Id)).ToList();

    /// <summary>One-time: hooks the room-load seam, after any hook already there.</summary>
    private static void HookRooms()
    {
        if (_roomHooked)
        {
            return;
        }
        _roomHooked = true;
        // Running the Echoes arena class constructor now makes sure its arenas exist before the
        // first room loads.
        RuntimeHelpers.RunClassConstructor(typeof(MphRecomp.Arenas.EchoesArena).TypeHandle); // Echoes arenas are built before any scene exists
        // The hook already in place runs first, and its result is what RoomExtra adds to.
        Func<MphRead.Scene, int, IReadOnlyList<EntityBase>, IReadOnlyList<EntityBase>>? next = SceneSetup.HostExtraEntities;
        SceneSetup.HostExtraEntities = (scene, room, entities) =>
        {
            // The current scene is recorded on every room load, with or without a gameplay host.
            LiveEntities.Instance.SetScene(scene);
            return next is null ? RoomExtra(scene, room, entities) : RoomExtra(scene, room, next(scene, room, entities));
        };
    }

    /// <summary>
    /// Returns the incoming list itself when nothing is added, and a copy with the additions
    /// otherwise.
    /// </summary>
    private static IReadOnlyList<EntityBase> RoomExtra(MphRead.Scene scene, int roomId, IReadOnlyList<EntityBase> entities)
    {
        ModHost? host = _play;
        if (host is null || !host.WantsRoomLoad())
        {
            return entities;
        }
        // Falls back to the numeric id when the room has no name.
        string roomName = Metadata.GetRoomById(roomId, autoAdd: true)?.Name ?? roomId.ToString();
        List<RoomAdd> adds = host.RoomLoad(roomId, roomName);
        if (adds.Count == 0)
        {
            return entities;
        }
        var list = new List<EntityBase>(entities);
        // New ids start at 30000 or just above the room's highest id, whichever is larger: highest
        // 120 gives 30000, highest 30004 gives 30005.
        int nextId = Math.Max(FirstRoomAddId, entities.Count == 0 ? 0 : entities.Max(e => e.Id) + 1);
        bool isArena = MphRecomp.Arenas.EchoesArena.All.Any(d => d.Id == roomId);
        // Taken from the room's first item spawner; a room without one places pickups without a
        // base.
        bool hasBase = (entities.OfType<ItemSpawnEntity>().FirstOrDefault()?.Data.HasBase ?? 0) != 0;
        foreach (RoomAdd add in adds)
        {
            var pos = new Vector3(add.X, add.Y, add.Z);
            try
            {
                // Any kind other than "pickup" is treated as an enemy.
                if (add.Kind == "pickup")
                {
                    // The type must parse to a defined item other than None that indexes
                    // Metadata.Items.
                    if (!Enum.TryParse(add.Type, ignoreCase: true, out ItemType item) || !Enum.IsDefined(item) || item == ItemType.None
                        || (int)item < 0 || (int)item >= Metadata.Items.Count)
                    {
                        Problem(add.Mod, "room.on_load: no pickup named '" + add.Type + "'");
                        continue;
                    }
                    // A positive Value is the respawn time in seconds, rounded; otherwise the
                    // item's default. It is scaled by 30 and clamped to the ushort range: 10 gives
                    // 300, 3000 gives 90000 and clamps to 65535.
                    int respawn = add.Value > 0 ? (int)MathF.Round(add.Value) : PickupPlacement.RespawnSeconds(item);
                    ItemSpawnEntityData data = PickupPlacement.SpawnerData(nextId++, item, pos, hasBase, (ushort)Math.Clamp(respawn * 30, 0, 65535));
                    // Arena pickups use the "rmMain" node; others leave it null so ModItemSpawner
                    // finds the node under the position.
                    list.Add(new ModItemSpawner(data, isArena ? "rmMain" : null, scene));
                    // Loads the item's model into the scene alongside the new spawner.
                    scene.LoadModel(Metadata.Items[(int)item], rigidBody: false);
                }
                else
                {
                    // Enemy adds are refused outside campaign rooms.
                    if (GameState.Mode != GameMode.Campaign)
                    {
                        Problem(add.Mod, "room.on_load: add_enemy works in campaign rooms only for now");
                        continue;
                    }
                    EnemyCatalogue.Entry? entry = EnemyCatalogue.Find(add.Type);
                    if (entry is null)
                    {
                        Problem(add.Mod, "room.on_load: no enemy '" + add.Type + "' (ids like mph:Zoomer, fh:Metroid, mph:Hunter:Noxus)");
                        continue;
                    }
                    if (entry.FirstHunt)
                    {
                        // The add's Value doubles as the facing for enemies.
                        FhEnemySpawnEntityData placed = EnemyPlacement.PlacedFhData(entry.Fh!, nextId++, pos,
                            EnemyPlacement.FacingVector(add.Value), total: 1, limit: 1, count: 1);
                        list.Add(new PlacedFhEnemySpawner(placed, scene));
                    }
                    else
                    {
                        var placed = new PlacedEnemy { Id = add.Type, Pos = new[] { add.X, add.Y, add.Z }, Facing = add.Value, Trigger = "entry" };
                        list.Add(new PlacedEnemySpawner(EnemyPlacement.PlacedData(entry.Mph!, placed, nextId++, entry.Hunter), scene));
                    }
                }
            }
            catch (Exception e)
            {
                Problem(add.Mod, $"room.on_load: couldn't add {add.Kind} '{add.Type}': {e.Message}");
            }
        }
        return list;
    }

    /// <summary>
    /// At each tick: the entity and message ops gameplay mods queued since the
    /// last one apply, and the tick flag goes back to whether any host wants ticks.
    /// </summary>
    private static void FlushEntities()
    {
        // Resetting to _wantTick first means a flag raised by EntityOpsQueued lasts for one tick
        // only.
        GameEvents.Tick = _wantTick;
        ModHost? host = _play; // gameplay mods are the ones that queued ops
        if (host is null)
        {
            return;
        }
        // Both queues are taken before the scene check, so ops queued while no scene is set are
        // not applied later.
        List<EntityOp> ops = host.TakeEntityOps();
        List<MessageOp> messages = host.TakeMessageOps();
        if (ops.Count == 0 && messages.Count == 0)
        {
            return;
        }
        Scene? scene = LiveEntities.Instance.Scene;
        if (scene is null)
        {
            return;
        }
        foreach (EntityOp op in ops)
        {
            try
            {
                // Any op other than "remove" is handled as spawn_enemy.
                if (op.Op == "remove")
                {
                    string? error = LiveEntities.Instance.Remove(scene, op.Handle);
                    if (error is not null)
                    {
                        Problem(op.Mod, $"entity.remove({op.Handle}): {error}");
                    }
                    continue;
                }
                // spawn_enemy: same resolver and placement as the room seam
                if (GameState.Mode != GameMode.Campaign)
                {
                    Problem(op.Mod, "entity.spawn_enemy works in campaign rooms only for now");
                    continue;
                }
                EnemyCatalogue.Entry? entry = EnemyCatalogue.Find(op.Type);
                if (entry is null)
                {
                    Problem(op.Mod, "entity.spawn_enemy: no enemy '" + op.Type + "' (ids like mph:Zoomer, fh:Metroid, mph:Hunter:Noxus)");
                    continue;
                }
                // Spawned enemies take a free id from the live scene instead of the room-load id
                // range.
                int id = LiveEntities.Instance.FreeId(scene);
                var pos = new Vector3(op.X, op.Y, op.Z);
                var spawner = entry.FirstHunt
                    ? new PlacedFhEnemySpawner(EnemyPlacement.PlacedFhData(entry.Fh!, id, pos,
                        EnemyPlacement.FacingVector(op.Facing), total: 1, limit: 1, count: 1), scene)
                    : (EntityBase)new PlacedEnemySpawner(EnemyPlacement.PlacedData(entry.Mph!,
                        new PlacedEnemy { Id = op.Type, Pos = new[] { op.X, op.Y, op.Z }, Facing = op.Facing, Trigger = "entry" },
                        id, entry.Hunter), scene);
                scene.AddEntity(spawner);
            }
            catch (Exception e)
            {
                Problem(op.Mod, "entity." + op.Op + ": " + e.Message);
            }
        }
        foreach (MessageOp msg in messages)
        {
            EntityBase? from = null, to = null;
            // A negative To or From means no entity; a non-negative id not in the room reports the
            // problem and skips that message.
            if (msg.To >= 0 && !scene.TryGetEntity(msg.To, out to))
            {
                Problem(msg.Mod, $"msg.send({msg.Type}): no entity {msg.To} in this room");
                continue;
            }
            if (msg.From >= 0 && !scene.TryGetEntity(msg.From, out from))
            {
                Problem(msg.Mod, $"msg.send({msg.Type}): no entity {msg.From} in this room");
                continue;
            }
            try
            {
                // With no sender given, the recipient stands in as the sender.
                scene.SendMessage(msg.Type, from ?? to, to, msg.Param1, msg.Param2, msg.Delay);
            }
            catch (Exception e)
            {
                Problem(msg.Mod, $"msg.send({msg.Type}): {e.Message}");
            }
        }
    }

    /// <summary>
    /// Must run after every change to the hosts, since the listeners it installs capture the hosts
    /// present at that moment.
    /// </summary>
    private static void Wire()
    {
        if (_play?.WantsRoomLoad() == true || _play?.Mods.Any(m => m.Enabled && m.Gameplay) == true)
        {
            HookRooms(); // gameplay mods only: a cosmetic host's on_room_load must never add entities
        }
        ModHost? c = _cosmetic;
        ModHost? p = _play;
        // True when any enabled mod in either host has hooks; events are forwarded to the hosts
        // only then.
        bool any = c?.Mods.Any(m => m.Enabled && m.Hooks.Count > 0) == true
                   || p?.Mods.Any(m => m.Enabled && m.Hooks.Count > 0) == true;
        GameEvents.Listener = any || p is not null ? (name, args) => // p also carries the tick that flushes its queued ops, hooked or not
        {
            if (name == "tick")
            {
                FlushEntities();
            }
            if (any)
            {
                c?.Fire(name, args);
                p?.Fire(name, args);
            }
        } : null;
        // The message listener exists only while a host wants messages; the cosmetic host hears
        // each message before the gameplay host.
        GameEvents.Messages = (c?.WantsMessages() == true || p?.WantsMessages() == true) ? (m, from, to, p1, p2) =>
        {
            c?.FireMessage(m, from, to, p1, p2);
            p?.FireMessage(m, from, to, p1, p2);
        } : null;
        // Kept for FlushEntities, which restores the tick flag to it each tick.
        _wantTick = c?.Wants("tick") == true || p?.Wants("tick") == true;
        GameEvents.Tick = _wantTick;
        GameEvents.Any = any || GameEvents.LogListener is not null; // the log listens to every event regardless of hook presence
        // The mode tick is routed through LiveGame only when the gameplay host asks for it.
        GameState.HostModeTick = p?.Wants("@mode_tick") == true ? scene => LiveGame.ModeTick(scene, p) : null;
        SetFilters();
    }

    /// <summary>
    /// Only gameplay mods filter: a cosmetic mod's filter never reaches
    /// the match it isn't part of.
    /// </summary>
    private static void SetFilters()
    {
        // Clearing when there is no gameplay host removes any filter left from the previous match.
        ModHost? host = _play;
        if (host is null)
        {
            GameFilters.Clear();
            return;
        }
        GameFilters.Set(host.FilterNames(), host.ApplyFilter);
    }

    /// <summary>Clock xor ticks: a host-chosen seed the recording keeps.</summary>
    private static ulong NewSeed()
    {
        // The tick count times a fixed constant, xored with the UTC clock ticks; the cast keeps
        // the bits.
        ulong seed = (ulong)(Environment.TickCount64 * -7046029254386353131L ^ DateTime.UtcNow.Ticks);
        // A result of 0 becomes 1, so a chosen seed is never 0.
        return seed != 0 ? seed : 1;
    }

    /// <summary>
    /// A missing file or no data path gives empty data.
    /// </summary>
    private static SaveData ReadData()
    {
        try
        {
            return _dataPath is not null && File.Exists(_dataPath) ? SaveManager.Load(_dataPath) : new SaveData();
        }
        catch (Exception)
        {
            return new SaveData(); // a corrupt data file starts over: mods own their own file
        }
    }

    /// <summary>
    /// Skips the write when there is no data path or save, when nothing is dirty and the flush
    /// isn't forced, or when no host's data would be written. A playback gameplay host counts for
    /// neither. The clock resets even on a skip, so Poll checks again FlushMs later.
    /// </summary>
    private static void Flush(bool force)
    {
        _lastFlush = Environment.TickCount64;
        if (_dataPath is null || _save is null || (!(_cosmetic?.Mods.Any(m => m.Dirty) == true)
            && (_playback || !(_play?.Mods.Any(m => m.Dirty) == true)) && !force) || (_cosmetic is null && (_playback || _play is null)))
        {
            return;
        }
        try
        {
            _cosmetic?.SaveDataTo(_save);
            if (!_playback)
            {
                _play?.SaveDataTo(_save); // a replay's gameplay mods write nothing
            }
            SaveManager.Save(_save, _dataPath);
        }
        catch (Exception e)
        {
            // A failed write is logged, not thrown; the data stays in _save for the next flush.
            Write("mods", "couldn't write mod_data.json: " + e.Message);
        }
    }

    /// <summary>
    /// Rebuilds settings, manager, data and the cosmetic host only; the gameplay host keeps running
    /// until the next StartMatch, which builds from the new manager.
    /// </summary>
    private static void Reload()
    {
        _reloadWanted = false;
        if (_modsDir is null || _settingsPath is null)
        {
            return;
        }
        // Written before _save is re-read from disk, so the hosts' unsaved values are in the file
        // being read back.
        Flush(force: true);
        Write("mods", "a mod file changed: reloading the mods");
        _settings = RecompSettings.Load(_settingsPath);
        _manager = Discover(_modsDir, _settings);
        _save = ReadData();
        LastErrors.Clear();
        List<ModEntry> resolved = _manager.Resolve();
        foreach ((string problemId, string problemText) in _manager.Problems)
        {
            Problem(problemId, "not loaded: " + problemText);
        }
        _cosmetic = Build(resolved.Where(e => !e.Manifest.Gameplay), _save, 0, null, live: true);
        ModContent.MountCosmetic(Ran(_cosmetic, resolved), Problem);
        Wire();
        _cosmetic?.Fire("start");
    }

    /// <summary>
    /// Watcher events arrive off the game thread, so they only set the volatile flag; Poll or
    /// StartMatch does the reload.
    /// </summary>
    private static void StartWatcher(string modsDir)
    {
        try
        {
            _watcher = new FileSystemWatcher(modsDir)
            {
                IncludeSubdirectories = true,
                EnableRaisingEvents = false // armed only after the handlers are in
            };
            FileSystemEventHandler onChange = (_, e) =>
            {
                string name = Path.GetFileName(e.FullPath);
                // Only the file name is compared, so a same-named file in a subfolder is ignored
                // too.
                if (name == LogFileName || name == DataFileName || name == MetaFileName)
                {
                    return; // the service's own writes: no echo
                }
                _reloadWanted = true;
            };
            _watcher.Changed += onChange;
            _watcher.Created += onChange;
            _watcher.Deleted += onChange;
            // Renames always request a reload, even for the service's own file names.
            _watcher.Renamed += (_, _) => _reloadWanted = true;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception)
        {
            _watcher = null; // hot reload is best-effort
        }
    }

    /// <summary>
    /// Every line goes to the app log and the log file; a failing file write is ignored.
    /// </summary>
    private static void Write(string id, string msg)
    {
        string line = "[" + id + "] " + msg;
        _appLog?.Invoke(line);
        try
        {
            _logFile?.WriteLine(line);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Open errors are kept once per distinct text in LastErrors, while every report is offered as
    /// a toast.
    /// </summary>
    private static void Problem(string id, string msg)
    {
        Write(id, msg);
        string line = id + ": " + msg;
        if (!LastErrors.Contains(line))
        {
            LastErrors.Add(line);
        }
        lock (_toasts)
        {
            // At most 20 toasts wait until TakeToasts empties the list.
            if (_toasts.Count < 20) // a host that errors every frame must not grow this forever
            {
                _toasts.Add("MOD " + line);
            }
        }
    }

    /// <summary>
    /// A pickup a mod adds to a room: one in an arena keeps the arena's named
    /// node; any other takes the node under its position.
    /// </summary>
    private sealed class ModItemSpawner : ItemSpawnEntity
    {
        private readonly bool _named; // a pickup with a named node keeps it
        public ModItemSpawner(ItemSpawnEntityData data, string? node, Scene scene) : base(data, node, scene)
        {
            _named = node is not null;
        }

        /// <summary>
        /// The node is looked up after the base initialization, using the position the spawner now
        /// holds.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            if (!_named)
            {
                NodeRef = PickupPlacement.NodeAt(_scene, Position);
            }
        }
    }

    /// <summary>
    /// One selectable ranking from a gameplay mod: a base mode plus the goals
    /// its manifest declared. Built from the enabled gameplay mods in load order;
    /// host policy reads these, mods never do.
    /// </summary>
    public sealed record ModeChoice(
        string Key,
        string ModId,
        string Name,
        string Description,
        GameMode Base,
        int? PointGoal,
        int? TimeLimitMinutes,
        int? TimeGoalSeconds);

    /// <summary>The key under which a mod's recorded settings keep the chosen mode.</summary>
    public const string ModeSettingKey = "$mode";

    /// <summary>
    /// Guarded by a lock, since Problem and TakeToasts may run on different threads.
    /// </summary>
    private static readonly List<string> _toasts = new();

    /// <summary>Startup / reload errors still open: the menu's notice.</summary>
    public static List<string> LastErrors { get; } = new();

    /// <summary>
    /// Lowest id RoomExtra gives to entities it adds.
    /// </summary>
    private const int FirstRoomAddId = 30000;
    /// <summary>
    /// Set once HookRooms has installed the room hook.
    /// </summary>
    private static bool _roomHooked;
    /// <summary>
    /// Whether either host wants tick events, as last computed by Wire.
    /// </summary>
    private static bool _wantTick;
    private static ModManager? _manager;
    private static RecompSettings? _settings;
    private static string? _modsDir;
    private static string? _dataPath;
    private static string? _settingsPath;
    private static ModHost? _cosmetic;
    /// <summary>
    /// The current gameplay host, swapped by StartMatch and read by the room hook and
    /// FlushEntities.
    /// </summary>
    private static ModHost? _play;
    private static SaveData? _save;
    private static StreamWriter? _logFile;
    private static Action<string>? _appLog;
    /// <summary>
    /// True during replay playback: no reload from Poll, and the gameplay host's data is never
    /// saved.
    /// </summary>
    private static bool _playback;
    /// <summary>
    /// Set while an Attach for a match waits for StartMatch to build the gameplay host.
    /// </summary>
    private static bool _playPending;
    private static long _lastFlush;
    private static FileSystemWatcher? _watcher;
    /// <summary>
    /// Volatile because the watcher's thread writes it and the game's thread reads it.
    /// </summary>
    private static volatile bool _reloadWanted;

    /// <summary>The cosmetic host, for the title screen's callbacks.</summary>
    public static ModHost? Host => _cosmetic;

    /// <summary>The current match's gameplay host, if any.</summary>
    public static ModHost? PlayHost => _play;

    /// <summary>The title campaign's mod data: what was loaded, plus what mods wrote since (autosave writes it back).</summary>
    private static Dictionary<string, Dictionary<string, JsonElement>>? _campaign;
}
