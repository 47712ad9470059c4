/*
 * Hosts mods as sandboxed MoonSharp Lua scripts, one Script per mod. Before a mod's entry chunk
 * runs, its script gets the API tables (mod, score, match, mode, bot, room, entity, msg and
 * require), and the chunk uses them to register closures as hooks, filters, room-load handlers and
 * message watches. The game drives those closures through Fire/FireWhere, ApplyFilter, RoomLoad
 * and FireMessage. Each call runs as a coroutine that is forced to yield once its instruction
 * budget is used, so a runaway script is stopped there. Entity spawns and removes and sent
 * messages are not applied during the script call; they are queued in shared lists until
 * TakeEntityOps or TakeMessageOps drains them. Each mod's saved values move between the save and
 * its Data dictionary through LoadData and SaveDataTo.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MoonSharp.Interpreter;
using MphRead;
using MphRecomp.Assets;
using MphRecomp.Config;
using MphRecomp.Save;
using MphRecomp.Sim;

namespace MphRecomp.Mods;

/// <summary>The loaded mods of one game run. Scripts are MoonSharp (pure C#; the exe ships without Lua's C interop).</summary>
public sealed class ModHost
{
    /// <summary>
    /// Exposed to every script as mod.api.
    /// </summary>
    public const int ApiVersion = 1;

    /// <summary>The most a single mod may save, in bytes (JSON).</summary>
    public const int MaxDataBytes = 1024 * 1024;
    /// <summary>
    /// The cap on one mod's entry in the shared Campaign dictionary. mod.campaign.set checks it
    /// with the same size estimate that mod.save uses for MaxDataBytes.
    /// </summary>
    public const int MaxCampaignBytes = 64 * 1024;

    /// <summary>The events a mode's rules script carries: <c>mode.setup</c> and <c>mode.tick</c>.</summary>
    public const string ModeSetupEvent = "@mode_setup";
    /// <summary>
    /// Both names start with '@', which mod.on refuses. So these hook lists can only be filled
    /// through mode.setup and mode.tick, and those require a gameplay mod.
    /// </summary>
    public const string ModeTickEvent = "@mode_tick";

    /// <summary>Lua's <c>require</c>, sandboxed: a module is a file in the mod's own folder, read on demand. Each
    /// module runs once — its value is what <c>require</c> returns — and a module that (indirectly) requires itself
    /// fails loudly instead of spinning.</summary>
    private const string RequireLua = """

        return function(load_module)
          local loaded, loading = {}, {}
          function require(name)
            if type(name) ~= 'string' then error('require(name) expects a string', 2) end
            local v = loaded[name]
            if v ~= nil then return v end
            if loading[name] then error("require loop at '" .. name .. "'", 2) end
            loading[name] = true
            local fn = load_module(name)
            local r = fn(name)
            loading[name] = nil
            if r == nil then r = true end
            loaded[name] = r
            return r
          end
        end
        """;

    /// <summary>
    /// Receives (mod id, message). It is never null after construction, because the constructor
    /// substitutes a no-op.
    /// </summary>
    private readonly Action<string, string> _log;
    private GameConfig? _config;
    /// <summary>
    /// Backs SettingsView. Its setter also clears _settingsNode, so mod.config never reads a tree
    /// built from an older view.
    /// </summary>
    private object? _settingsView;
    /// <summary>
    /// A lazily built JSON tree of Config. It is built by the first mod.config call after being
    /// cleared and is then shared by every mod.
    /// </summary>
    private JsonNode? _configNode;
    /// <summary>
    /// A lazily built JSON tree of SettingsView. Only cosmetic mods asking for "Settings.…" read
    /// it.
    /// </summary>
    private JsonNode? _settingsNode;
    /// <summary>
    /// Load order. It decides the order in which every mod's hooks, filters, room loads and message
    /// handlers run. Disabled mods stay in the list.
    /// </summary>
    private readonly List<ModInstance> _mods = new();
    /// <summary>
    /// The same instances keyed by manifest id. It serves the duplicate-id check in LoadFromSource
    /// and Get.
    /// </summary>
    private readonly Dictionary<string, ModInstance> _byId = new();

    /// <summary>
    /// Clearing _configNode on set makes the next mod.config call serialize the new config instead
    /// of the old one.
    /// </summary>
    public GameConfig? Config { get => _config; set { _config = value; _configNode = null; } }   // cache the JSON view; drop it on swap
    public AssetVfs? Assets { get; set; }
    /// <summary>
    /// Consulted by mod.asset only when Assets is null or yields no bytes. An exception it throws
    /// is swallowed and counts as not found.
    /// </summary>
    public Func<string, byte[]?>? ReadAsset { get; set; }      // a project asset by path: mod.asset falls back to it
    public SimWorld? World { get; set; }
    public IModGame? Game { get; set; }
    public IModEntities? Entities { get; set; }

    /// <summary>Told each time a mod queues an entity op or a message.</summary>
    public Action? EntityOpsQueued { get; set; }

    /// <summary>The save's per-mod campaign values (mod id → key → value), read and written by mod.campaign.</summary>
    public Dictionary<string, Dictionary<string, JsonElement>>? Campaign { get; set; }

    public IReadOnlyList<ModInstance> Mods => _mods;
    public ModInstance? Get(string id) => _byId.TryGetValue(id, out var m) ? m : null;

    /// <summary>Resource cap: instructions per hook call (a runaway <c>while true</c> stops there).</summary>
    public int HookInstructionLimit { get; set; } = 200_000;

    /// <summary>Instruction cap for the top-level chunk, which may do a lot of setup — a generous budget.</summary>
    public int LoadInstructionLimit { get; set; } = 2_000_000;

    /// <summary>
    /// Each queued op is paired with its mod. This lets a mod's pending ops be counted against
    /// MaxEntityOpsPerFrame and lets ops from mods disabled since queuing be dropped. Only
    /// TakeEntityOps empties it.
    /// </summary>
    private readonly List<(ModInstance Mod, EntityOp Op)> _entityOps = new();


    /// <summary>
    /// The message counterpart of _entityOps. It is counted against MaxMessagesPerFrame in msg.send
    /// and emptied only by TakeMessageOps.
    /// </summary>
    private readonly List<(ModInstance Mod, MessageOp Op)> _messageOps = new();

    public ModHost(Action<string, string>? log = null)
    {
        // With no log given, messages are discarded, but OnError is still told of errors.
        _log = log ?? ((_, _) => { });
    }

    /// <summary>The most one mod may add to one room.</summary>
    public const int MaxRoomAdds = 64;

    /// <summary>
    /// Read by mod.setting. Its null result means "use the declared default", which
    /// ModSetting.Typed receives as null.
    /// </summary>
    public Func<string, string, string?>? SettingLookup { get; set; }   // value for (modId, setting id), or null = its default

    /// <summary>The settings object a cosmetic mod reads through <c>mod.config("Settings.…")</c>.</summary>
    public object? SettingsView { get => _settingsView; set { _settingsView = value; _settingsNode = null; } }   // drop the serialized tree when the view changes

    /// <summary>Loads one mod from its manifest and source. A mod that fails validation or its first run stays
    /// listed, turned off, with its error.</summary>
    public ModInstance LoadFromSource(ModManifest manifest, string luaSource, SaveData? save = null, Func<string, string?>? readFile = null)
    {
        // Throws before anything is registered, so an id-less manifest leaves no trace in Mods.
        if (string.IsNullOrEmpty(manifest.Id)) throw new ArgumentException("mod id required");
        // The mod already loaded under this id keeps its place. The caller gets the exception, not
        // a disabled instance.
        if (_byId.ContainsKey(manifest.Id)) throw new InvalidOperationException("duplicate mod id '" + manifest.Id + "'");
        // MoonSharp's hard-sandbox preset limits which core Lua modules the script sees.
        // Everything else it can call comes from the Install methods.
        var script = new Script(CoreModules.Preset_HardSandbox);
        // The random stream starts at ModSeed XOR the FNV-1a hash of the id. ModSeed is read here,
        // so it has to be set before loading for a mod's stream to follow it.
        var inst = new ModInstance(manifest, script) { ReadFile = readFile, Rng = ModSeed ^ Fnv(manifest.Id) };
        // The mod is registered before validation, so one that fails still appears in Mods with
        // its Error, turned off.
        _mods.Add(inst);
        _byId[manifest.Id] = inst;
        // Validate returns null when the manifest is acceptable, otherwise the message the mod is
        // turned off with.
        string? invalid = manifest.Validate();
        if (invalid != null)
        {
            Disable(inst, invalid);
            return inst;
        }
        // The API is installed before saved data is copied and before the chunk runs, so top-level
        // code can already call mod.load, mod.on and the rest.
        InstallApi(inst);
        // The saved values are copied in before the chunk runs, so a mod.load at top level sees
        // what the save holds for this id.
        if (save != null)
            foreach ((string key, JsonElement val) in SaveManager.GetModData<Dictionary<string, JsonElement>>(save, manifest.Id, new()))
                inst.Data[key] = val;
        try
        {
            // The chunk name is the mod id, which is what Lua error messages show as the source.
            DynValue chunk = script.LoadString(luaSource, null, manifest.Id);
            // The top-level chunk gets LoadInstructionLimit instead of the per-hook budget. A
            // forced yield means it was cut off, and the mod is turned off.
            if (!RunGuarded(inst, chunk.Function, Array.Empty<DynValue>(), LoadInstructionLimit))
                Disable(inst, $"script ran too long while loading (over {LoadInstructionLimit} steps)");
        }
        catch (InterpreterException e) { Disable(inst, e.DecoratedMessage ?? e.Message); }
        catch (Exception e) { Disable(inst, e.Message); }
        // RequireGameplay records a refusal even if the script caught the error with pcall.
        // Checking Refused here turns the mod off either way.
        if (inst.Refused != null && inst.Enabled) Disable(inst, inst.Refused);
        return inst;
    }

    /// <summary>Runs a function as a coroutine that is forced to yield after <paramref name="limit"/> instructions;
    /// false if it had to be stopped there.</summary>
    private static bool RunGuarded(ModInstance inst, Closure fn, DynValue[] args, int limit) => RunGuarded(inst, fn, args, limit, out _);

    /// <summary>
    /// Each call creates a fresh coroutine whose AutoYieldCounter makes MoonSharp force a yield
    /// after limit instructions. A coroutine stopped that way is never resumed again, so the
    /// cut-off call is simply abandoned.
    /// </summary>
    private static bool RunGuarded(ModInstance inst, Closure fn, DynValue[] args, int limit, out DynValue result)
    {
        DynValue co = inst.Script.CreateCoroutine(fn);
        co.Coroutine.AutoYieldCounter = limit;
        result = co.Coroutine.Resume(args);
        // Only a forced yield request counts as "ran too long". Every other result of Resume,
        // including the function's return values handed back in result, counts as finished.
        return result.Type != DataType.YieldRequest || !result.YieldRequest.Forced;
    }

    /// <summary>Loads every mod folder under <paramref name="dir"/> (each folder's mod.json; a bad one is skipped with a note).</summary>
    public void LoadDirectory(string dir)
    {
        // A missing mods folder is not an error; no mod is loaded and nothing is logged.
        if (!Directory.Exists(dir)) return;
        // Folders are loaded in the order Directory.GetDirectories returns them, and that order
        // becomes the hook order.
        foreach (string folder in Directory.GetDirectories(dir))
        {
            string manifestPath = Path.Combine(folder, "mod.json");
            // A folder without a mod.json is skipped silently.
            if (!File.Exists(manifestPath)) continue;
            try
            {
                // A manifest file that deserializes to null is treated as a load failure and
                // logged below.
                var manifest = JsonSerializer.Deserialize<ModManifest>(File.ReadAllText(manifestPath))
                    ?? throw new Exception("empty manifest");
                // A manifest with no Id takes the folder's name, so the Validate/duplicate checks
                // in LoadFromSource see that name.
                if (string.IsNullOrEmpty(manifest.Id)) manifest.Id = Path.GetFileName(folder);
                // Entry is resolved relative to the mod's folder.
                string scriptPath = Path.Combine(folder, manifest.Entry);
                if (!File.Exists(scriptPath))
                {
                    _log(manifest.Id, "entry script not found: " + manifest.Entry);
                    continue;
                }
                // ModEntry supplies the ReadFile callback through which require and mod.asset
                // reach files of this folder.
                var host = new ModEntry { Manifest = manifest, Folder = folder };
                // Exceptions from LoadFromSource, such as a duplicate id, land in the catch below
                // and are logged under the folder name.
                LoadFromSource(manifest, File.ReadAllText(scriptPath), readFile: host.ReadFile);
            }
            catch (Exception e) { _log(Path.GetFileName(folder), "failed to load: " + e.Message); }
        }
    }

    /// <summary>
    /// FireWhere with no predicate, so every enabled mod holding a hook for the event runs it.
    /// </summary>
    public void Fire(string eventName, params object[] args) => FireWhere(eventName, null, args);

    /// <summary>Only the mods passing the predicate run their hooks.</summary>
    public void FireWhere(string eventName, Func<ModInstance, bool>? only, params object[] args)
    {
        // Mods run in load order; within a mod, hooks run in the order they were registered.
        for (int m = 0; m < _mods.Count; m++)          // indexed: a mod loaded by a hook is reached as well
        {
            ModInstance mod = _mods[m];
            // Disabled mods and mods with no hook for this event are passed over before any
            // argument conversion.
            if (!mod.Enabled || !mod.Hooks.TryGetValue(eventName, out var hooks)) continue;
            if (only != null && !only(mod)) continue;
            // Arguments are converted once per mod, because a DynValue is built for a particular
            // Script.
            DynValue[] luaArgs = ToLuaArgs(mod.Script, args);
            // A plain script error only reports (HookError), so the mod's later hooks still run. A
            // timeout or a refusal turns the mod off, and the loop ends there.
            for (int i = 0; i < hooks.Count && mod.Enabled; i++)
            {
                try
                {
                    if (!RunGuarded(mod, hooks[i], luaArgs, HookInstructionLimit))
                        Disable(mod, $"hook '{eventName}' ran too long (over {HookInstructionLimit} steps)");
                }
                catch (InterpreterException e) { HookError(mod, $"hook '{eventName}': {e.DecoratedMessage ?? e.Message}"); }
                catch (Exception e) { HookError(mod, $"hook '{eventName}': {e.Message}"); }
                // Catches a gameplay-only refusal that the hook swallowed with pcall.
                if (mod.Refused != null && mod.Enabled) Disable(mod, mod.Refused);
            }
        }
    }

    /// <summary>
    /// Lets the caller skip building hook arguments when no enabled mod listens to the event.
    /// </summary>
    public bool Wants(string eventName)   // takes a hook?
    {
        for (int i = 0; i < _mods.Count; i++) if (_mods[i].Enabled && _mods[i].Hooks.ContainsKey(eventName)) return true;
        return false;
    }

    /// <summary>
    /// Only enabled gameplay mods count, the same mods ApplyFilter runs, so a cosmetic mod's filter
    /// never makes the game route through the host.
    /// </summary>
    public bool WantsFilter(string name)
    {
        for (int i = 0; i < _mods.Count; i++)
            if (_mods[i].Enabled && _mods[i].Gameplay && _mods[i].Filters.ContainsKey(name)) return true;
        return false;
    }

    /// <summary>Every filter name a gameplay mod has registered (for routing the one host the game filters go through).</summary>
    public HashSet<string> FilterNames()
    {
        // Ordinal comparison, matching the exact-name check mod.filter does against
        // GameFilters.Names.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (ModInstance m in _mods)
            if (m.Enabled && m.Gameplay) names.UnionWith(m.Filters.Keys);
        return names;
    }

    /// <summary>True if a mod changed the fields (the game then copies the changed ones back).</summary>
    public bool ApplyFilter(string name, Dictionary<string, object> fields)
    {
        // fields is both input and output. Each filter reads the values left by the filters before
        // it, across mods in load order.
        bool changed = false;
        for (int i = 0; i < _mods.Count; i++)
        {
            ModInstance mod = _mods[i];
            if (!mod.Enabled || !mod.Gameplay || !mod.Filters.TryGetValue(name, out var chain)) continue;
            for (int j = 0; j < chain.Count && mod.Enabled; j++)     // stops once the mod is turned off
            {
                // A fresh table is built for every filter call from the current fields, so a
                // filter only ever sees values already coerced to their field types.
                var table = new Table(mod.Script);
                foreach (KeyValuePair<string, object> kv in fields) table.Set(kv.Key, DynValue.FromObject(mod.Script, kv.Value));
                try
                {
                    // A filter that is stopped or throws skips the read-back, so changes it made
                    // to its table before failing are not applied.
                    if (!RunGuarded(mod, chain[j], new[] { DynValue.NewTable(table) }, HookInstructionLimit))
                    { Disable(mod, $"filter '{name}' ran too long (over {HookInstructionLimit} steps)"); continue; }
                }
                catch (InterpreterException e) { HookError(mod, $"filter '{name}': {e.DecoratedMessage ?? e.Message}"); continue; }
                catch (Exception e) { HookError(mod, $"filter '{name}': {e.Message}"); continue; }
                changed = true;                              // the filter ran: its table's values are read back
                // Coerce in place to the types the game reads back: an Int a number, Float a float, Bool a
                // boolean, String a string; a value the mod no longer holds keeps its old one.
                foreach (string key in new List<string>(fields.Keys))
                {
                    // A key the mod removed reads as nil, and every case below leaves the old
                    // value in place for nil.
                    DynValue v = table.Get(key);
                    switch (fields[key])
                    {
                        // Ints are rounded half away from zero and then clamped. For example, 2.5
                        // gives 3, −2.5 gives −3, and 1e12 gives int.MaxValue; NaN and infinities
                        // keep the old value.
                        case int:
                            if (v.Type == DataType.Number && double.IsFinite(v.Number))
                                fields[key] = (int)Math.Clamp(Math.Round(v.Number, MidpointRounding.AwayFromZero), int.MinValue, int.MaxValue);
                            break;
                        // Doubles accept any number, including NaN and infinities.
                        case double:
                            if (v.Type == DataType.Number) fields[key] = v.Number;
                            break;
                        // The double is narrowed to float, so values beyond float range become
                        // infinity.
                        case float:
                            if (v.Type == DataType.Number) fields[key] = (float)v.Number;
                            break;
                        // Lua truthiness: anything but nil and false gives true, so a filter
                        // setting 0 or "" yields true.
                        case bool:
                            if (v.Type != DataType.Nil) fields[key] = v.CastToBool();
                            break;
                        // Only a string is taken back; a number the filter put there is not
                        // converted, and the old string stays.
                        case string:
                            if (v.Type == DataType.String) fields[key] = v.String;
                            break;
                    }
                }
            }
        }
        // True as soon as any filter ran to completion, even if it left every value as it was.
        return changed;
    }

    /// <summary>Replaces each mod's stored data with what the save holds for it.</summary>
    public void LoadData(SaveData? save)
    {
        // Data is cleared first, so a mod the save holds nothing for ends up empty. Dirty is left
        // as it was.
        foreach (ModInstance m in _mods)
        {
            m.Data.Clear();
            foreach ((string key, JsonElement val) in SaveManager.GetModData<Dictionary<string, JsonElement>>(save,  m.Manifest.Id, new()))
                m.Data[key] = val;
        }
    }

    /// <summary>Stores each mod's data into the save (the game calls this just before saving).</summary>
    public void SaveDataTo(SaveData save)
    {
        // Every mod's data is written, including disabled mods, and each Dirty flag is cleared.
        foreach (ModInstance m in _mods) { SaveManager.SetModData(save,  m.Manifest.Id, m.Data); m.Dirty = false; }
    }

    /// <summary>
    /// Nothing in this class sets Enabled back to true. Once turned off, a mod stays off for this
    /// host, and Error holds the latest reason.
    /// </summary>
    private void Disable(ModInstance inst, string error)
    {
        inst.Enabled = false;
        inst.Error = error;
        _log(inst.Manifest.Id, "disabled: " + error);
        OnError?.Invoke(inst.Manifest.Id, "turned off: " + error);
    }

    /// <summary>A recoverable hook error: logged and passed to <see cref="OnError"/>; the mod stays on.</summary>
    private void HookError(ModInstance inst, string error)
    {
        _log(inst.Manifest.Id, error);
        OnError?.Invoke(inst.Manifest.Id, error);
    }

    /// <summary>Told of each mod error (mod id, message), for the game to show.</summary>
    public Action<string, string>? OnError { get; set; }

    /// <summary>The seed each mod's random stream starts from, mixed with the mod's id — two mods, one seed, two streams.</summary>
    public ulong ModSeed { get; set; }

    /// <summary>Refuses an API call to a mod that isn't a gameplay mod (mod.json's Kind), and remembers the refusal
    /// so the mod is turned off.</summary>
    private static void RequireGameplay(ModInstance inst, string api)
    {
        if (inst.Gameplay) return;
        inst.Refused ??= $"{api} needs \"Kind\": \"gameplay\" in mod.json";
        throw new ScriptRuntimeException(inst.Refused);
    }

    /// <summary>FNV-1a over the id's characters, to mix a mod's id into its seed.</summary>
    private static ulong Fnv(string s)
    {
        // The standard 64-bit FNV-1a offset basis and prime are used. Each UTF-16 char is XORed in
        // whole, not byte by byte.
        ulong h = 0xcbf29ce484222325;
        foreach (char c in s)
        {
            h ^= c;
            h *= 0x100000001b3;
        }
        return h;
    }

    /// <summary>The mod's next deterministic number in [0, 1) (splitmix64).</summary>
    private static double NextRandom(ModInstance inst)
    {
        // splitmix64: the state advances by a fixed odd constant on each draw and is then mixed by
        // two xor-shift-multiply rounds, so each draw updates inst.Rng.
        ulong z = inst.Rng += 0x9E3779B97F4A7C15;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        // Shifting right by 11 keeps the top 53 bits. Scaling them by 2^-53 gives values from 0 up
        // to, but never reaching, 1.
        return ((z ^ (z >> 31)) >> 11) * (1.0 / (1UL << 53));
    }

    /// <summary>Lua's math.random rules on the mod's own stream: () in [0,1), (m) in 1..m, (m, n) in m..n.</summary>
    private static DynValue Random(ModInstance inst, CallbackArguments a, string fname)
    {
        // A number is drawn before the arguments are checked, so even a call that then errors
        // advances the stream.
        double r = NextRandom(inst);
        if (a.Count == 0 || a[0].IsNil()) return DynValue.NewNumber(r);
        // With one argument, the range is 1..m.
        double lo = 1, hi = Num(a, 0, fname);
        if (a.Count > 1 && !a[1].IsNil())
        {
            // With two arguments, the first becomes the lower bound.
            lo = hi;
            hi = Num(a, 1, fname);
        }
        // Both bounds are floored. For example, random(2.7, 5.2) uses 2..5, and r = 0.5 gives 2 +
        // floor(0.5 × 4) = 4.
        lo = Math.Floor(lo);
        hi = Math.Floor(hi);
        // random(0) gives lo 1 and hi 0, so it errors, as Lua's own math.random does.
        if (lo > hi) throw new ScriptRuntimeException("bad argument to '" + fname + "' (interval is empty)");
        // Each whole number in lo..hi gets an equal share of [0, 1); r never reaches 1, so hi + 1
        // is never returned.
        return DynValue.NewNumber(lo + Math.Floor(r * (hi - lo + 1)));
    }

    private static double Num(CallbackArguments a, int i, string fname)
    {
        // CastToNumber also accepts numeric strings and returns null for anything else, which
        // raises the Lua-style "number expected" error.
        double? n = a.Count <= i ? null : a[i].CastToNumber();
        if (n == null) throw new ScriptRuntimeException($"bad argument #{i + 1} to '{fname}' (number expected)");
        return n.Value;
    }

    /// <summary>The most spawns/removes one mod may ask for a frame.</summary>
    public const int MaxEntityOpsPerFrame = 16;

    /// <summary>The messages a mod may send with <c>msg.send</c>.</summary>
    public static readonly IReadOnlySet<Message> Sendable = new HashSet<Message>
    {
        Message.Destroyed, Message.Damage, Message.Activate, Message.Complete,
        Message.Impact, Message.Death, Message.Unlock, Message.Lock,
        Message.AddTriggerState, Message.RemoveTriggerState, Message.PlatformWakeup, Message.PlatformSleep,
    };

    /// <summary>The most messages one mod may send a frame.</summary>
    public const int MaxMessagesPerFrame = 16;

    /// <summary>The most frames a mod's message may run later, ≈10 s.</summary>
    public const int MaxMessageDelay = 600;

    /// <summary>Trigger state is a 32-bit mask: a trigger message's p1 is one bit of it.</summary>
    private const int TriggerStateBits = 32;

    /// <summary>
    /// Parsing is case-sensitive. The first-letter test rejects "0" and "-1" before TryParse could
    /// read them as numbers.
    /// </summary>
    private static bool TryMessage(DynValue v, out Message m)
    {
        // a message is given by its name — so a number names none (Enum.TryParse of "0" is a value, not a
        // name) and Message.None is not sendable either
        m = default;
        return v.Type == DataType.String && v.String.Length > 0 && char.IsLetter(v.String[0])
            && Enum.TryParse(v.String, false, out m) && Enum.IsDefined(m) && m != default;
    }

    /// <summary>The entity library: spawn an enemy, remove one, list the enemies and read one. The handle is what
    /// enemies() returns.</summary>
    private void InstallEntity(ModInstance inst)
    {
        // Every function here closes over inst, so the queue entries and the gameplay checks
        // belong to this mod.
        Script s = inst.Script;

        // The per-mod count is taken by scanning the whole queue, so the limit covers everything
        // this mod queued since the last TakeEntityOps, not per call.
        void EnqueueEntityOp(EntityOp op, string fn)
        {
            int mine = 0;
            foreach ((ModInstance o, _) in _entityOps) if (ReferenceEquals(o, inst)) mine++;
            if (mine >= MaxEntityOpsPerFrame)
                throw new ScriptRuntimeException($"{fn}: a mod can ask for at most {MaxEntityOpsPerFrame} spawns/removes a frame");
            _entityOps.Add((inst, op));
            EntityOpsQueued?.Invoke();
        }

        var api = new Table(s);
        // Gameplay-only. It needs an id and x, y, z. facing is optional and defaults to 0, and a
        // non-number or non-finite coordinate throws through ArgF.
        api["spawn_enemy"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "entity.spawn_enemy");
            if (a.Count < 4 || a[0].Type != DataType.String)
                throw new ScriptRuntimeException("entity.spawn_enemy(id, x, y, z, facing?) expects an enemy id and a position");
            // A spawn carries handle −1; the enemy id travels as the string field.
            EnqueueEntityOp(new EntityOp(inst.Manifest.Id, "spawn", a[0].String, -1,
                ArgF(a, 1, "entity.spawn_enemy", 0f), ArgF(a, 2, "entity.spawn_enemy", 0f), ArgF(a, 3, "entity.spawn_enemy", 0f),
                ArgF(a, 4, "entity.spawn_enemy", 0f)), "entity.spawn_enemy");
            return DynValue.Nil;
        });
        api["remove"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "entity.remove");
            // The handle is only truncated to an int here. Whether it names a live enemy is left
            // to whoever applies the op.
            if (a.Count < 1 || a[0].Type != DataType.Number)
                throw new ScriptRuntimeException("entity.remove(handle) expects a handle from entity.enemies()");
            EnqueueEntityOp(new EntityOp(inst.Manifest.Id, "remove", "", (int)a[0].Number, 0, 0, 0, 0), "entity.remove");
            return DynValue.Nil;
        });
        // Read-only, so it has no gameplay check. It returns a 1-based Lua list, which is empty
        // when Entities is null.
        api["enemies"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) =>
        {
            var t = new Table(s);
            IReadOnlyList<int>? handles = Entities?.Enemies();
            if (handles != null)
                for (int i = 0; i < handles.Count; i++) t[i + 1] = (double)handles[i];
            return DynValue.NewTable(t);
        });
        // Returns nil for a missing or non-number handle, when Entities is null, or when
        // Entities.Get finds nothing.
        api["get"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            a.Count >= 1 && a[0].Type == DataType.Number && Entities?.Get((int)a[0].Number) is { } e
                ? DynValue.NewTable(new Table(s)
                {
                    ["kind"] = e.Kind, ["type"] = e.Type, ["x"] = e.X, ["y"] = e.Y, ["z"] = e.Z,
                    ["health"] = e.Health, ["max_health"] = e.MaxHealth,
                })
                : DynValue.Nil);
        // Installed for every mod. Cosmetic mods can still read enemies() and get(); only spawn
        // and remove refuse.
        inst.Script.Globals["entity"] = DynValue.NewTable(api);
    }

    /// <summary>Every queued entity op, oldest first, for the game to apply; a disabled mod's are dropped.</summary>
    public List<EntityOp> TakeEntityOps()
    {
        // Drains the queue in the order ops were queued. Ops of mods disabled since queuing are
        // dropped, and the list is emptied either way.
        var all = new List<EntityOp>();
        foreach ((ModInstance mod, EntityOp op) in _entityOps)
            if (mod.Enabled) all.Add(op);
        _entityOps.Clear();
        return all;
    }


    /// <summary>mod.on_message: a mod's handler for campaign messages, watched by entity id (sender or target) or by
    /// message name; and msg.send, a mod's own messages, queued for the game.</summary>
    private void InstallMessages(ModInstance inst, Table api)
    {
        // Open to every mod kind. It adds to MessageWatches, which FireMessage reads.
        api["on_message"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            if (a.Count < 2 || a[1].Type != DataType.Function)
                throw new ScriptRuntimeException("mod.on_message(entity id or message name, function) expects an id or name and a function");
            // A number counts as an entity id only if it is whole and within 0..int.MaxValue. For
            // example, 3 watches entity 3, while 3.5 or "3" fall through to the name test, fail it
            // and throw.
            if (a[0].Type == DataType.Number && a[0].Number >= 0 && a[0].Number <= int.MaxValue && a[0].Number == Math.Floor(a[0].Number))
                inst.MessageWatches.Add(((int?)a[0].Number, null, a[1].Function));
            else if (TryMessage(a[0], out var m)) inst.MessageWatches.Add((null, m, a[1].Function));
            else throw new ScriptRuntimeException($"mod.on_message: '{a[0].ToPrintString()}' is not an entity id or a message name (like 'Unlock')");
            return DynValue.Nil;
        });
        var msg = new Table(inst.Script);
        // Gameplay-only. The message is validated here and queued for the game, not delivered
        // during the call.
        msg["send"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "msg.send");
            if (a.Count < 1 || !TryMessage(a.Count > 0 ? a[0] : DynValue.Nil, out Message m))
                throw new ScriptRuntimeException("msg.send(message, from, to, p1?, p2?, delay?) expects a message name (like 'Unlock')");
            // Only names in Sendable pass, even though TryMessage accepts any named member except
            // the default.
            if (!Sendable.Contains(m)) throw new ScriptRuntimeException($"msg.send: a mod can't send '{m}'");
            // Both ids default to −1 and may be −1..int.MaxValue, so nil or −1 means "no entity".
            int from = Arg(a, 1, "from (an entity id or nil)", -1, -1, int.MaxValue),
                to = Arg(a, 2, "to (an entity id)", -1, -1, int.MaxValue);
            bool trigger = m is Message.AddTriggerState or Message.RemoveTriggerState;    // p1 is the trigger state bit
            // For trigger messages p1 defaults to −1, so a missing bit is caught by the next
            // check; an explicit bit outside 0–31 already fails inside Arg.
            int p1 = trigger ? Arg(a, 3, "the trigger state bit", -1, 0, TriggerStateBits - 1)
                             : Arg(a, 3, "p1", 0, int.MinValue, int.MaxValue);
            if (trigger && p1 < 0) throw new ScriptRuntimeException($"msg.send: {m} needs the bit (0-{TriggerStateBits - 1}) as p1");
            // Only non-trigger messages require a target. Trigger-state messages may leave to as
            // −1.
            if (!trigger && to < 0) throw new ScriptRuntimeException($"msg.send: {m} needs a target entity id");
            int p2 = Arg(a, 4, "p2", 0, int.MinValue, int.MaxValue);
            // The delay is in frames, 0..MaxMessageDelay; omitted, it is 0.
            int delay = Arg(a, 5, "delay (frames)", 0, 0, MaxMessageDelay);
            // The quota is checked only after every argument has passed, so a rejected call does
            // not count toward it.
            int mine = 0;
            foreach ((ModInstance o, MessageOp _) in _messageOps) if (ReferenceEquals(o, inst)) mine++;
            if (mine >= MaxMessagesPerFrame)
                throw new ScriptRuntimeException($"msg.send: a mod can send at most {MaxMessagesPerFrame} messages a frame");
            _messageOps.Add((inst, new MessageOp(inst.Manifest.Id, m, from, to, p1, p2, delay)));
            // The same callback EnqueueEntityOp uses, so one notification covers both queues.
            EntityOpsQueued?.Invoke();
            return DynValue.Nil;
        });
        // msg is a separate global, while on_message was added to the mod table passed in.
        inst.Script.Globals["msg"] = DynValue.NewTable(msg);
    }

    /// <summary>Is any mod watching at all (the host skips a campaign-message dispatcher no mod reads)?</summary>
    public bool WantsMessages()
    {
        // Only enabled mods with at least one watch count; mod kind doesn't matter.
        for (int i = 0; i < _mods.Count; i++)
            if (_mods[i].Enabled && _mods[i].MessageWatches.Count > 0) return true;
        return false;
    }

    /// <summary>Passes a campaign message to every mod handler watching it, by name or by sender/target id.</summary>
    public void FireMessage(Message m, int from, int to, object? param1, object? param2)
    {
        // Mods run in load order, and each mod's watches in registration order.
        for (int mi = 0; mi < _mods.Count; mi++)      // indexed, as in FireWhere
        {
            ModInstance mod = _mods[mi];
            if (!mod.Enabled || mod.MessageWatches.Count == 0) continue;
            DynValue[]? args = null;                   // one conversion per message, however many handlers watch
            for (int i = 0; i < mod.MessageWatches.Count && mod.Enabled; i++)
            {
                (int? want, Message? wanted, Closure cb) = mod.MessageWatches[i];
                // A watch by name fires only for that message, whatever the ids.
                if ((wanted is { } wm) && wm != m) continue;
                // A watch by id fires when the id is the sender or the target. For example, a
                // watch on 7 runs for 7→12 and for 3→7, but not for 3→12.
                if (wanted == null && want != from && want != to) continue;
                // The arguments are built only when the first watch matches and are then shared by
                // this mod's later handlers.
                args ??= new[]
                {
                    DynValue.NewString(m.ToString()), DynValue.NewNumber(from), DynValue.NewNumber(to),
                    param1 is int i1 ? DynValue.NewNumber(i1) : DynValue.Nil,
                    param2 is int i2 ? DynValue.NewNumber(i2) : DynValue.Nil,       // a field that isn't a number reads nil
                };
                try
                {
                    if (!RunGuarded(mod, cb, args, HookInstructionLimit))
                        Disable(mod, $"mod.on_message ran too long (over {HookInstructionLimit} steps)");
                }
                catch (InterpreterException e) { HookError(mod, "mod.on_message: " + (e.DecoratedMessage ?? e.Message)); }
                catch (Exception e) { HookError(mod, "mod.on_message: " + e.Message); }
                // Turns the mod off when a handler swallowed a gameplay-only refusal.
                if (mod.Refused != null && mod.Enabled) Disable(mod, mod.Refused);
            }
        }
    }

    /// <summary>
    /// Drains the message queue exactly as TakeEntityOps drains entity ops: in queue order, without
    /// disabled mods, emptying it.
    /// </summary>
    public List<MessageOp> TakeMessageOps()
    {
        var all = new List<MessageOp>();
        foreach ((ModInstance mod, MessageOp op) in _messageOps)
            if (mod.Enabled) all.Add(op);
        _messageOps.Clear();
        return all;
    }

    /// <summary>Is any mod wanting room loads (the host skips the per-room pass otherwise)?</summary>
    public bool WantsRoomLoad()
    {
        // Only enabled gameplay mods with a room.on_load hook count, matching the mods RoomLoad
        // runs.
        for (int i = 0; i < _mods.Count; i++)
            if (_mods[i].Enabled && _mods[i].Gameplay && _mods[i].RoomLoads.Count > 0) return true;
        return false;
    }

    /// <summary>Runs every mod's room.on_load hooks for a room; the pickups and enemies they add are returned for the
    /// game to spawn (and the map to draw) — the mods' order, each in its own call, its own instruction allowance.</summary>
    public List<RoomAdd> RoomLoad(int roomId, string roomName)
    {
        // The result lists mods in load order, each mod's adds in the order its hooks made them.
        var all = new List<RoomAdd>();
        for (int mi = 0; mi < _mods.Count; mi++)      // indexed for the same reason the filters are
        {
            ModInstance inst = _mods[mi];
            if (!inst.Enabled || !inst.Gameplay || inst.RoomLoads.Count == 0) continue;
            Script s = inst.Script;
            // This mod's adds for this room. They join the result only if the mod is still enabled
            // after all its hooks.
            var mine = new List<RoomAdd>();

            // The MaxRoomAdds cap counts everything the mod added to this room across all its
            // hooks. The fifth argument is the value; when omitted, it is valueOr, which is 0 for
            // both kinds here.
            void AddToRoom(CallbackArguments a, string fn, string kind, float valueOr)
            {
                if (a.Count < 4 || a[0].Type != DataType.String)
                    throw new ScriptRuntimeException(fn + "(name, x, y, z, ...) expects a name and a position");
                if (mine.Count >= MaxRoomAdds)
                    throw new ScriptRuntimeException($"{fn}: a mod can add at most {MaxRoomAdds} things to a room");
                mine.Add(new RoomAdd(inst.Manifest.Id, kind, a[0].String,
                    RoomArgF(a, 1, fn, 0f), RoomArgF(a, 2, fn, 0f), RoomArgF(a, 3, fn, 0f), RoomArgF(a, 4, fn, valueOr)));
            }

            // One room table per mod is shared by all its hooks, built fresh so its functions
            // write to this mod's list.
            var room = new Table(s)
            {
                ["id"] = (double)roomId, ["name"] = roomName,
                ["add_pickup"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
                {
                    AddToRoom(a, "r.add_pickup", "pickup", 0f);
                    return DynValue.Nil;
                }),
                ["add_enemy"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
                {
                    AddToRoom(a, "r.add_enemy", "enemy", 0f);
                    return DynValue.Nil;
                }),
            };
            // The same argument array is handed to each hook of this mod.
            var args = new[] { DynValue.NewTable(room) };
            for (int i = 0; i < inst.RoomLoads.Count && inst.Enabled; i++)
            {
                int mark = mine.Count;                       // a hook that fails or runs too long loses what it added
                try
                {
                    if (!RunGuarded(inst, inst.RoomLoads[i], args, HookInstructionLimit))
                    { Disable(inst, $"room.on_load ran too long (over {HookInstructionLimit} steps)"); mine.RemoveRange(mark, mine.Count - mark); }
                }
                catch (InterpreterException e) { HookError(inst, "room.on_load: " + (e.DecoratedMessage ?? e.Message)); mine.RemoveRange(mark, mine.Count - mark); }
                catch (Exception e) { HookError(inst, "room.on_load: " + e.Message); mine.RemoveRange(mark, mine.Count - mark); }
            }
            // A mod turned off by a hook running too long loses all its adds for this room,
            // including those from earlier hooks that succeeded.
            if (inst.Enabled) all.AddRange(mine);
        }
        return all;
    }

    /// <summary>
    /// Installs score, match, mode and bot. Reads work for any mod; every call that changes game
    /// state goes through RequireGameplay first.
    /// </summary>
    private void InstallGame(ModInstance inst)
    {
        Script s = inst.Script;

        // The slot is truncated to an int and passed on as is. The count in the message falls back
        // to 8 when there is no Game.
        int Slot(CallbackArguments a, string fn)
        {
            if (a.Count < 1 || a[0].Type != DataType.Number)
                throw new ScriptRuntimeException($"{fn}(slot, ...) expects a slot number (0-{(Game?.Slots ?? 8) - 1})");
            return (int)a[0].Number;
        }

        var score = new Table(s);
        // Without a Game, reads of points, kills and deaths return 0.
        score["get"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            DynValue.NewNumber(Game?.Points(Slot(a, "score.get")) ?? 0));
        score["set"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        { RequireGameplay(inst, "score.set"); Game?.SetPoints(Slot(a, "score.set"), IntArg(a, "score.set")); return DynValue.Nil; });
        score["add"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "score.add");
            int i = Slot(a, "score.add");
            // A read-modify-write through Game. With no Game the call does nothing, and the amount
            // is not even checked.
            if (Game != null) Game.SetPoints(i, Game.Points(i) + IntArg(a, "score.add"));
            return DynValue.Nil;
        });
        score["team_get"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            DynValue.NewNumber(Game?.TeamPoints(Slot(a, "score.team_get")) ?? 0));
        score["team_set"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        { RequireGameplay(inst, "score.team_set"); Game?.SetTeamPoints(Slot(a, "score.team_set"), IntArg(a, "score.team_set")); return DynValue.Nil; });
        score["team_add"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "score.team_add");
            int i = Slot(a, "score.team_add");
            // The team counterpart of score.add: read, add the rounded amount, write back.
            if (Game != null) Game.SetTeamPoints(i, Game.TeamPoints(i) + IntArg(a, "score.team_add"));
            return DynValue.Nil;
        });
        score["kills"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            DynValue.NewNumber(Game?.Kills(Slot(a, "score.kills")) ?? 0));
        score["deaths"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            DynValue.NewNumber(Game?.Deaths(Slot(a, "score.deaths")) ?? 0));
        s.Globals["score"] = DynValue.NewTable(score);

        var match = new Table(s);
        // Without a Game, match.active is false, mode is nil, teams is false and time_left is −1.
        match["active"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) => DynValue.NewBoolean(Game?.InMatch ?? false));
        match["mode"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) => Game == null ? DynValue.Nil : DynValue.NewString(Game.Mode));
        match["teams"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) => DynValue.NewBoolean(Game?.Teams ?? false));
        match["time_left"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) => DynValue.NewNumber(Game?.TimeLeft ?? -1));
        match["setting"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            // Returns nil for no Game, a non-string key or an unknown setting; a found value is
            // converted with FromObject.
            if (Game == null || a.Count < 1 || a[0].Type != DataType.String) return DynValue.Nil;
            object? v = Game.Setting(a[0].String);
            return v != null ? DynValue.FromObject(s, v) : DynValue.Nil;
        });
        match["player"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            Game?.Player(Slot(a, "match.player")) is (var bountyHunter, var team, var isBot)
                ? DynValue.NewTable(new Table(s) { ["hunter"] = bountyHunter, ["team"] = team, ["bot"] = isBot })
                : DynValue.Nil);
        // Gameplay-only. Finish is simply not called when there is no Game.
        match["finish"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) => { RequireGameplay(inst, "match.finish"); Game?.Finish(); return DynValue.Nil; });
        match["point_goal"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) => DynValue.NewNumber(Game?.PointGoal ?? 0));
        match["time_goal"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) => DynValue.NewNumber(Game?.TimeGoal ?? 0));
        match["set_point_goal"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        { RequireGameplay(inst, "match.set_point_goal"); double n = NumArg(a, "match.set_point_goal"); if (Game != null) Game.PointGoal = (int)Math.Round(n); return DynValue.Nil; });
        match["set_time_goal"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        { RequireGameplay(inst, "match.set_time_goal"); double n = NumArg(a, "match.set_time_goal"); if (Game != null) Game.TimeGoal = (float)n; return DynValue.Nil; });
        match["set_time_left"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        { RequireGameplay(inst, "match.set_time_left"); double n = NumArg(a, "match.set_time_left"); Game?.SetTimeLeft((float)n); return DynValue.Nil; });
        s.Globals["match"] = DynValue.NewTable(match);

        var rules = new Table(s);

        // Registers into inst.Hooks under an '@' event name. Only Fire or FireWhere with
        // ModeSetupEvent or ModeTickEvent reaches these hooks, and mod.on can't add to them.
        DynValue ReferHook(CallbackArguments a, string fn, string ev)
        {
            RequireGameplay(inst, fn);
            if (a.Count < 1 || a[0].Type != DataType.Function) throw new ScriptRuntimeException($"{fn}(function) expects a function");
            if (!inst.Hooks.TryGetValue(ev, out var l)) inst.Hooks[ev] = l = new List<Closure>();
            l.Add(a[0].Function);
            return DynValue.Nil;
        }

        rules["setup"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) => ReferHook(a, "mode.setup", ModeSetupEvent));
        rules["tick"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) => ReferHook(a, "mode.tick", ModeTickEvent));
        rules["vanilla"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) =>
        { RequireGameplay(inst, "mode.vanilla"); Game?.VanillaRules(); return DynValue.Nil; });
        // Splits Game.ModMode at its last colon and returns the part after it first. For example,
        // "pack:race" gives ("race", "pack"). No colon, or a colon at index 0, gives nil.
        rules["current"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, _) =>
        {
            string? cur = Game?.ModMode;
            int colon = cur?.LastIndexOf(':') ?? -1;
            if (cur == null || colon <= 0) return DynValue.Nil;
            return DynValue.NewTuple(DynValue.NewString(cur[(colon + 1)..]), DynValue.NewString(cur[..colon]));
        });
        s.Globals["mode"] = DynValue.NewTable(rules);

        var bot = new Table(s);
        // Returns the objective as three numbers, or nil when there is no Game or BotObjective
        // returns null.
        bot["objective"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            Game?.BotObjective(Slot(a, "bot.objective")) is (var x, var y, var z)
                ? DynValue.NewTuple(DynValue.NewNumber(x), DynValue.NewNumber(y), DynValue.NewNumber(z))
                : DynValue.Nil);
        bot["set_objective"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "bot.set_objective");
            int i = Slot(a, "bot.set_objective");
            // Passing only the slot, or nil as x, clears the objective.
            if (a.Count < 2 || a[1].IsNil())
            {
                Game?.SetBotObjective(i, null);
                return DynValue.Nil;
            }
            // All three coordinates must be numbers; no finiteness check is made here.
            if (a.Count < 4 || a[1].Type != DataType.Number || a[2].Type != DataType.Number || a[3].Type != DataType.Number)
                throw new ScriptRuntimeException("bot.set_objective(slot, x, y, z) expects a position (or just slot to clear it)");
            Game?.SetBotObjective(i, ((float)a[1].Number, (float)a[2].Number, (float)a[3].Number));
            return DynValue.Nil;
        });
        s.Globals["bot"] = DynValue.NewTable(bot);
    }

    /// <summary>A hook's arguments as Lua values; none gives the shared empty array.</summary>
    private static DynValue[] ToLuaArgs(Script s, object[]? args)
    {
        // No arguments give the shared empty array instead of a new one. Otherwise each value goes
        // through MoonSharp's FromObject for this mod's script.
        if (args == null || args.Length == 0) return Array.Empty<DynValue>();
        var r = new DynValue[args.Length];
        for (int i = 0; i < args.Length; i++) r[i] = DynValue.FromObject(s, args[i]);
        return r;
    }

    /// <summary>A Lua value as plain data for JSON: a table becomes a list (array-shaped) or a dictionary, and
    /// number, string, boolean and nil stay themselves — anything else is stored as its printed form.</summary>
    private static object? LuaToClr(DynValue v) => LuaToClr(v, new HashSet<Table>(ReferenceEqualityComparer.Instance));

    /// <summary>The tables being written along the current path; meeting one again means it contains itself.</summary>
    private static object? LuaToClr(DynValue v, HashSet<Table> path)
    {
        // Nil and Void both become null, which is stored as JSON null.
        switch (v.Type)
        {
            case DataType.Nil: case DataType.Void: return null;
            case DataType.Boolean: return v.Boolean;
            case DataType.Number: return v.Number;
            case DataType.String: return v.String;
            case DataType.Table:
            {
                Table t = v.Table;
                // path holds only the tables on the current branch and each is removed on the way
                // back. So a table reached twice without a cycle is simply written twice, while a
                // cycle throws.
                if (!path.Add(t)) throw new ScriptRuntimeException("a table that contains itself can't be saved");
                // A table is written as a list only when its length is positive and every key is a
                // number. For example, {10,20,30} gives [10,20,30], while {1, x=2} gives the
                // object {"1":1,"x":2}.
                bool array = t.Length > 0;
                if (array) foreach (TablePair p in t.Pairs) if (p.Key.Type != DataType.Number) { array = false; break; }
                if (array)
                {
                    var list = new List<object?>();
                    // Indices 1..Length are read in order, so the list keeps Lua's order.
                    for (int i = 1; i <= t.Length; i++) list.Add(LuaToClr(t.Get(i), path));
                    path.Remove(t);
                    return list;
                }
                var dict = new Dictionary<string, object?>();
                // Keys are stored in printed form, so a number key 1 becomes "1" and reads back
                // through mod.load as the string key "1".
                foreach (TablePair p in t.Pairs) dict[p.Key.ToPrintString()] = LuaToClr(p.Value, path);
                path.Remove(t);
                return dict;
            }
            // Functions, userdata and the like are stored as their printed text, not as anything
            // callable.
            default: return v.ToPrintString();
        }
    }

    /// <summary>
    /// The reverse of LuaToClr. Numbers come back as doubles, null and undefined as nil, and
    /// objects as tables with string keys.
    /// </summary>
    private static DynValue JsonToLua(Script s, JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.True => DynValue.True,
        JsonValueKind.False => DynValue.False,
        JsonValueKind.Number => DynValue.NewNumber(el.GetDouble()),
        JsonValueKind.String => DynValue.NewString(el.GetString()),
        JsonValueKind.Array => NewLuaArray(s, el),
        JsonValueKind.Object => NewLuaObject(s, el),
        _ => DynValue.Nil,
    };

    /// <summary>
    /// Arrays are rebuilt with Lua's 1-based indices.
    /// </summary>
    private static DynValue NewLuaArray(Script s, JsonElement el)
    {
        var t = new Table(s);
        int i = 1;
        foreach (JsonElement item in el.EnumerateArray()) t.Set(i++, JsonToLua(s, item));
        return DynValue.NewTable(t);
    }

    /// <summary>
    /// Every JSON property name becomes a string key, so keys saved from numbers stay strings.
    /// </summary>
    private static DynValue NewLuaObject(Script s, JsonElement el)
    {
        var t = new Table(s);
        foreach (JsonProperty p in el.EnumerateObject()) t.Set(p.Name, JsonToLua(s, p.Value));
        return DynValue.NewTable(t);
    }

    /// <summary>Lua math for a gameplay mod built on the DetMath counterparts every machine agrees on, so a gameplay
    /// mod's sin/cos/pow/log/random land the same way on every platform; the rest of the math library (floor, sqrt,
    /// max, min, abs…) is exact already and stays native.</summary>
    private static void InstallGameplayMath(ModInstance inst)
    {
        // Called only for gameplay mods; cosmetic mods keep MoonSharp's own math functions.
        Script s = inst.Script;
        // Without a math table there is nothing to replace, and the method returns.
        if (s.Globals.Get("math").Table is not Table math) return;
        // Wraps a one-argument double function as a Lua callback. Num converts the argument and
        // names the function in its error.
        void SetUnary(string name, Func<double, double> f) => math[name] =
            (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) => DynValue.NewNumber(f(Num(a, 0, name))));
        SetUnary("sin", DetMath.Sin);
        SetUnary("cos", DetMath.Cos);
        SetUnary("tan", DetMath.Tan);
        SetUnary("asin", DetMath.Asin);
        SetUnary("acos", DetMath.Acos);
        SetUnary("exp", DetMath.Exp);
        // sinh and cosh are built from DetMath.Exp, so they inherit its determinism.
        SetUnary("sinh", x => (DetMath.Exp(x) - DetMath.Exp(-x)) / 2);
        SetUnary("cosh", x => (DetMath.Exp(x) + DetMath.Exp(-x)) / 2);
        // tanh(x) = (e^2x − 1) / (e^2x + 1); exp(2x)=+∞ (x beyond 354) is the saturated 1 directly — ∞/∞ would be NaN.
        SetUnary("tanh", x => { double e2 = DetMath.Exp(2 * x); return double.IsInfinity(e2) ? 1 : (e2 - 1) / (e2 + 1); });
        // log10 is the ratio of two natural logs.
        SetUnary("log10", x => DetMath.Log(x) / DetMath.Log(10));
        // Like Lua's math.atan, a second argument turns it into atan2(y, x).
        math["atan"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            DynValue.NewNumber(a.Count > 1 && !a[1].IsNil() ? DetMath.Atan2(Num(a, 0, "atan"), Num(a, 1, "atan")) : DetMath.Atan(Num(a, 0, "atan"))));
        math["atan2"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            DynValue.NewNumber(DetMath.Atan2(Num(a, 0, "atan2"), Num(a, 1, "atan2"))));
        // log(x, base) is ln x / ln base, so log(8, 2) gives 3 up to rounding.
        math["log"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            DynValue.NewNumber(a.Count > 1 && !a[1].IsNil() ? DetMath.Log(Num(a, 0, "log")) / DetMath.Log(Num(a, 1, "log")) : DetMath.Log(Num(a, 0, "log"))));
        math["pow"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
            DynValue.NewNumber(DetMath.Pow(Num(a, 0, "pow"), Num(a, 1, "pow"))));
        // It shares inst.Rng with mod.random, so calls to either advance the same stream.
        math["random"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) => Random(inst, a, "random"));
        math["randomseed"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        { double seed = Num(a, 0, "randomseed"); inst.Rng = BitConverter.DoubleToUInt64Bits(seed) ^ Fnv(inst.Manifest.Id); return DynValue.Nil; });
    }

    /// <summary>Lua's global <c>require</c> for a mod: a module is a file in the mod's own folder
    /// (<c>require('lib.names')</c> → <c>lib/names.lua</c>), read on demand, its value cached so it runs once.
    /// No file, no wider reach — the folder is the whole world a mod may read, same as the entry file.</summary>
    private static void InstallRequire(ModInstance inst)
    {
        // The C# loader only checks the name and compiles; caching and loop detection live in
        // RequireLua.
        Script s = inst.Script;
        DynValue loader = DynValue.NewCallback((_, a) =>
        {
            // A missing or non-string name becomes the empty string and is rejected just below.
            string name = a.Count > 0 && a[0].Type == DataType.String ? a[0].String : "";
            // plain dotted names only — no traversal, no separators, no reach outside the mod's folder
            if (name.Length == 0 || name.Contains("..") || name.IndexOfAny(new[] { '\\', ':', '/' }) >= 0
                || name.StartsWith('.') || name.EndsWith('.'))
                throw new ScriptRuntimeException($"require: bad module name '{name}' (use dots: require('lib.util') loads lib/util.lua)");
            // Dots become folder separators: "lib.util" reads lib/util.lua.
            string file = name.Replace('.', '/') + ".lua";
            // With no ReadFile, as for a mod loaded from source without one, every require reports
            // "not found".
            string? src = inst.ReadFile?.Invoke(file);
            if (src == null) throw new ScriptRuntimeException($"require: module '{name}' not found ({file} in the mod's folder)");
            // The module is compiled, not run. RequireLua calls it, so its body runs inside
            // whichever guarded call first requires it and counts against that call's budget.
            return s.LoadString(src, null, inst.Manifest.Id + "/" + file);
        });
        // DoString runs RequireLua's chunk, which returns a setup function. Calling that with the
        // loader defines the global require, with its loaded and loading tables private to this
        // mod's script.
        s.Call(s.DoString(RequireLua), loader);
    }

    /// <summary>
    /// Builds the mod table, then installs the other libraries and finally require and
    /// deterministic math. Install order matters: mod must exist before InstallMessages adds
    /// on_message to it.
    /// </summary>
    private void InstallApi(ModInstance inst)
    {
        Script s = inst.Script;
        // id, name, version, kind and api are copied once, at install time.
        var api = new Table(s)
        {
            ["id"] = inst.Manifest.Id,
            ["name"] = inst.Manifest.Name,
            ["version"] = inst.Manifest.Version,
            ["kind"] = inst.Gameplay ? "gameplay" : "cosmetic",
            ["api"] = ApiVersion,
        };

        api["log"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            // Only the first argument is logged, in Lua's printed form; a call with no arguments
            // logs an empty line.
            _log(inst.Manifest.Id, a.Count > 0 ? a[0].ToPrintString() : "");
            return DynValue.Nil;
        });

        api["on"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            if (a.Count < 2 || a[0].Type != DataType.String || a[1].Type != DataType.Function)
                throw new ScriptRuntimeException("mod.on(event, function) expects a string and a function");
            string eventName = a[0].String;
            // Names starting with '@' are reserved for mode hooks, so mod.on can't register a
            // mode.tick hook.
            if (eventName.StartsWith('@'))
                throw new ScriptRuntimeException("mod.on: no event '" + eventName + "' (mode.setup / mode.tick register those)");
            // Registering the same function twice makes it run twice; nothing here removes a hook.
            if (!inst.Hooks.TryGetValue(eventName, out var list))
                inst.Hooks[eventName] = list = new List<Closure>();
            list.Add(a[1].Function);
            return DynValue.Nil;
        });


        // Gameplay-only. It appends to the named chain, which ApplyFilter runs in registration
        // order.
        api["filter"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "mod.filter");
            if (a.Count < 2 || a[0].Type != DataType.String || a[1].Type != DataType.Function)
                throw new ScriptRuntimeException("mod.filter(name, function) expects a string and a function");
            string name = a[0].String;
            // The name must match an entry of GameFilters.Names exactly.
            if (Array.IndexOf(GameFilters.Names, name) < 0)
                throw new ScriptRuntimeException($"mod.filter: no filter named '{name}' (there are: {string.Join(", ", GameFilters.Names)})");
            if (!inst.Filters.TryGetValue(name, out var chain)) inst.Filters[name] = chain = new List<Closure>();
            chain.Add(a[1].Function);
            return DynValue.Nil;
        });

        // Open to every mod kind. The value is turned into plain data and then a JsonElement; a
        // table that contains itself throws before Data changes.
        api["save"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            if (a.Count < 1 || a[0].Type != DataType.String)
                throw new ScriptRuntimeException("mod.save(key, value) expects a string key");
            string key = a[0].String;
            JsonElement value = JsonSerializer.SerializeToElement(LuaToClr(a.Count > 1 ? a[1] : DynValue.Nil));
            // The previous value is kept so an over-cap write can be undone exactly.
            bool had = inst.Data.TryGetValue(key, out JsonElement prev);
            inst.Data[key] = value;
            // Each entry costs key length + raw JSON length + 4. For example, key "hp" with value
            // 100 costs 2 + 3 + 4 = 9.
            long size = 0;                               // JSON-ish size of the whole set; over the cap, the write is rolled back
            foreach (var kv in inst.Data) size += kv.Key.Length + kv.Value.GetRawText().Length + 4;
            if (size > MaxDataBytes)
            {
                // The rollback restores the old value, or removes a key that didn't exist before,
                // so a rejected save leaves Data as it was.
                if (had) inst.Data[key] = prev; else inst.Data.Remove(key);
                throw new ScriptRuntimeException($"mod.save: over the {MaxDataBytes / 1024} KB a mod may keep");
            }
            // SaveDataTo clears the flag again.
            inst.Dirty = true;
            return DynValue.Nil;
        });

        // Each call builds a fresh Lua value from the stored JSON, so editing the returned table
        // doesn't change the stored data until mod.save is called.
        api["load"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            if (a.Count < 1 || a[0].Type != DataType.String)
                throw new ScriptRuntimeException("mod.load(key[, default]) expects a string key");
            if (inst.Data.TryGetValue(a[0].String, out JsonElement el))
                return JsonToLua(s, el);
            // A missing key returns the given default unchanged, or nil.
            return a.Count > 1 ? a[1] : DynValue.Nil;
        });


        var campaign = new Table(s);
        // Readable by any mod kind; without a Campaign dictionary it returns the default.
        campaign["get"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            if (a.Count < 1 || a[0].Type != DataType.String)
                throw new ScriptRuntimeException("mod.campaign.get(key[, default]) expects a string key");
            if (Campaign != null && Campaign.TryGetValue(inst.Manifest.Id, out Dictionary<string, JsonElement>? vals)
                && vals.TryGetValue(a[0].String, out JsonElement el))
                return JsonToLua(s, el);
            return a.Count > 1 ? a[1] : DynValue.Nil;
        });
        campaign["set"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "mod.campaign.set");
            if (a.Count < 1 || a[0].Type != DataType.String)
                throw new ScriptRuntimeException("mod.campaign.set(key, value) expects a string key");
            // Returns false when there is no campaign save, and true once the value is stored.
            if (Campaign == null) return DynValue.False;        // no campaign save to write to
            string key = a[0].String;
            JsonElement value = JsonSerializer.SerializeToElement(LuaToClr(a.Count > 1 ? a[1] : DynValue.Nil));
            // A mod's campaign entry is created on its first write.
            if (!Campaign.TryGetValue(inst.Manifest.Id, out Dictionary<string, JsonElement>? vals))
                Campaign[inst.Manifest.Id] = vals = new();
            bool had = vals.TryGetValue(key, out JsonElement prev);
            vals[key] = value;
            long size = 0;                                       // over the cap, the write is rolled back (same rule as mod.save)
            foreach (var kv in vals) size += kv.Key.Length + kv.Value.GetRawText().Length + 4;
            if (size > MaxCampaignBytes)
            {
                if (had) vals[key] = prev; else vals.Remove(key);
                throw new ScriptRuntimeException($"mod.campaign.set: over the {MaxCampaignBytes / 1024} KB a mod may keep in a save");
            }
            return DynValue.True;
        });
        api["campaign"] = DynValue.NewTable(campaign);

        // The path is split on dots. A missing or non-string path, or a segment that isn't found,
        // gives the second argument back.
        api["config"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            DynValue fallback = a.Count > 1 ? a[1] : DynValue.Nil;
            if (a.Count < 1 || a[0].Type != DataType.String) return fallback;
            string[] parts = a[0].String.Split('.');
            JsonNode? node;
            int at;
            // Only a cosmetic mod reading "Settings.…" while a SettingsView exists uses the
            // settings tree, with "Settings" itself skipped. Every other call walks the Config
            // tree from its first segment.
            if (parts[0] == "Settings" && !inst.Gameplay && SettingsView != null)
            {
                node = _settingsNode ??= JsonSerializer.SerializeToNode(SettingsView, SettingsView.GetType());    // cached; SettingsView's setter drops it
                at = 1;
            }
            else
            {
                if (Config == null) return fallback;
                node = _configNode ??= JsonSerializer.SerializeToNode(Config);                                         // one serialize per game config, shared by every mod call this run
                at = 0;
            }
            // Each step needs an object holding that property. A path such as "A.B" reads
            // Config["A"]["B"], and an array or missing property ends as null.
            for (int i = at; i < parts.Length; i++)
                node = node is JsonObject o && o.TryGetPropertyValue(parts[i], out JsonNode? c) ? c : null;
            // Only scalar values come back; an object or array at the end of the path gives the
            // fallback.
            if (node is JsonValue v)
            {
                // Number, then boolean, then string is tried. The final JsonElement read covers
                // number nodes that don't yield a double directly.
                if (v.TryGetValue(out double d)) return DynValue.NewNumber(d);
                if (v.TryGetValue(out bool b)) return DynValue.NewBoolean(b);
                if (v.TryGetValue(out string? s2)) return DynValue.NewString(s2);
                if (v.GetValueKind() == JsonValueKind.Number) return DynValue.NewNumber(v.GetValue<JsonElement>().GetDouble());
            }
            return fallback;
        });

        // Lookup order: the asset VFS, then ReadAsset, then the mod's own folder. Bytes are
        // decoded as UTF-8 and handed to Lua as a string.
        api["asset"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            if (a.Count < 1 || a[0].Type != DataType.String) return DynValue.Nil;
            string name = a[0].String;
            byte[]? data = Assets?.ReadAllBytes(name);
            if (data == null && ReadAsset != null)
                try { data = ReadAsset(name); } catch (Exception) { data = null; }      // a registry hiccup: the file fallback still speaks
            if (data != null) return DynValue.NewString(Encoding.UTF8.GetString(data));
            string? file = inst.ReadFile?.Invoke(name);
            if (file != null) return DynValue.NewString(file);
            return DynValue.Nil;
        });

        // Gameplay-only. Unlike entity.spawn_enemy, it adds the entity to World at once and
        // returns its id; without a World it returns nil.
        api["spawn"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "mod.spawn");
            if (World == null || a.Count < 1 || a[0].Type != DataType.String) return DynValue.Nil;
            var e = new KinematicEntity
            {
                ModelName = a[0].String,
                Position = new System.Numerics.Vector3(Arg(a, 1), Arg(a, 2), Arg(a, 3)),
            };
            return DynValue.NewNumber(World.Spawn(e).Id);
        });

        api["setting"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            if (a.Count < 1 || a[0].Type != DataType.String) return DynValue.Nil;
            string key = a[0].String;
            // The host's stored value, or null, which Typed treats as "use the declared default".
            string? value = SettingLookup?.Invoke(inst.Manifest.Id, key);
            ModSetting? setting = inst.Manifest.Settings.Find(x => x.Id == key);
            // A setting declared in the manifest comes back typed. An undeclared key returns the
            // raw stored string, or nil.
            if (setting != null) return DynValue.FromObject(s, setting.Typed(value));
            return value != null ? DynValue.NewString(value) : DynValue.Nil;
        });


        // random() in [0,1); random(m) in 1..m; random(m,n) in m..n — the mod's own deterministic stream.
        api["random"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) => Random(inst, a, "random"));

        // Tables are references, so on_message, which InstallMessages adds to this same table
        // afterwards, is still visible through the global.
        s.Globals["mod"] = DynValue.NewTable(api);
        InstallGame(inst);
        InstallRoom(inst);

        InstallEntity(inst);
        InstallMessages(inst, api);
        // Runs a small Lua chunk in the mod's script, so the script has to exist, but no mod code
        // has run yet.
        InstallRequire(inst);
        // Last, so the deterministic functions replace the native ones in the math table.
        if (inst.Gameplay) InstallGameplayMath(inst);
    }

    /// <summary>
    /// Gameplay-only registration into RoomLoads, which RoomLoad later runs with a per-room table.
    /// </summary>
    private void InstallRoom(ModInstance inst)
    {
        Script s = inst.Script;
        var room = new Table(s);
        room["on_load"] = (Func<ScriptExecutionContext, CallbackArguments, DynValue>)((_, a) =>
        {
            RequireGameplay(inst, "room.on_load");
            if (a.Count < 1 || a[0].Type != DataType.Function)
                throw new ScriptRuntimeException("room.on_load(function) expects a function");
            inst.RoomLoads.Add(a[0].Function);
            return DynValue.Nil;
        });
        s.Globals["room"] = DynValue.NewTable(room);
    }

    /// <summary>
    /// Lenient: a missing or non-number argument gives 0. For example, mod.spawn("m", 1, "2")
    /// places the entity at (1, 0, 0).
    /// </summary>
    private static float Arg(CallbackArguments a, int i) => i < a.Count && a[i].Type == DataType.Number ? (float)a[i].Number : 0f;

    /// <summary>
    /// Strict: missing or nil gives the default, and a non-number, NaN or infinity throws, naming
    /// the 1-based argument.
    /// </summary>
    internal static float ArgF(CallbackArguments a, int at, string fn, float or)
    {
        if (a.Count <= at || a[at].Type == DataType.Nil) return or;
        if (a[at].Type != DataType.Number || !double.IsFinite(a[at].Number))
            throw new ScriptRuntimeException($"{fn}: argument {at + 1} should be a number");
        return (float)a[at].Number;
    }
    /// <summary>
    /// A non-number becomes NaN, which fails every comparison and so throws. For example, 3 passes,
    /// while 3.5, "3" and values outside min..max throw.
    /// </summary>
    private static int Arg(CallbackArguments a, int at, string what, int or, int min, int max)
    {
        if (a.Count <= at || a[at].Type == DataType.Nil) return or;
        double n = a[at].Type == DataType.Number ? a[at].Number : double.NaN;
        if (!(n >= min && n <= max && n == Math.Floor(n)))
            throw new ScriptRuntimeException($"msg.send: {what} should be a whole number from {min} to {max}");
        return (int)n;
    }

    /// <summary>
    /// The same rule as ArgF, used by the room functions.
    /// </summary>
    internal static float RoomArgF(CallbackArguments a, int at, string fn, float or)
    {
        if (a.Count <= at || a[at].Type == DataType.Nil) return or;
        if (a[at].Type != DataType.Number || !double.IsFinite(a[at].Number))
            throw new ScriptRuntimeException($"{fn}: argument {at + 1} should be a number");
        return (float)a[at].Number;
    }

    /// <summary>
    /// Reads the second argument (the first is the slot) and rounds it to even, so 2.5 gives 2 and
    /// 3.5 gives 4.
    /// </summary>
    internal static int IntArg(CallbackArguments a, string fn)
    {
        if (a.Count < 2 || a[1].Type != DataType.Number) throw new ScriptRuntimeException(fn + "(slot, n) expects a number");
        return (int)Math.Round(a[1].Number);
    }

    /// <summary>
    /// Reads the first argument as is; there is no finiteness check.
    /// </summary>
    internal static double NumArg(CallbackArguments a, string fn)
    {
        if (a.Count < 1 || a[0].Type != DataType.Number) throw new ScriptRuntimeException(fn + "(n) expects a number");
        return a[0].Number;
    }

}
