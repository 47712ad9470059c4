/*
 * Holds one loaded mod's manifest, its MoonSharp Script and the Lua closures it registered, along
 * with its enabled flag, error text and per-mod data; Gameplay is read from the manifest.
 */
using System.Text.Json;
using MoonSharp.Interpreter;
using MphRead;

namespace MphRecomp.Mods;

// One live mod: what it declared, what it registered, and the script it runs in.
public sealed class ModInstance
{
    public ModManifest Manifest { get; }
    public Script Script { get; }
    public bool Enabled { get; internal set; } = true;
    public string? Error { get; internal set; }
    public bool Gameplay => Manifest.Gameplay;
    public bool Dirty { get; internal set; }

    /// <summary>
    /// Keyed by hook or filter name; each name holds a list of closures, so several registrations
    /// under one name can coexist.
    /// </summary>
    internal readonly Dictionary<string, List<Closure>> Hooks = new();
    internal readonly Dictionary<string, List<Closure>> Filters = new();
    internal readonly List<Closure> RoomLoads = new();
    internal readonly List<(int? Frames, Message? Message, Closure Callback)> MessageWatches = new();
    internal readonly Dictionary<string, JsonElement> Data = new();
    internal string? Refused;
    internal System.Func<string, string?> ReadFile;
    internal ulong Rng;

    internal ModInstance(ModManifest m, Script s) { Manifest = m; Script = s; }
}
