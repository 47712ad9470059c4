using System.Text.Json;
using System.Text.Json.Nodes;
using MphRead;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

/// Hand-picked camera shots for the menu backdrop, keyed by arena name. When an arena has a picked entry the
/// backdrop uses that instead of a spawn-derived shot: eye and target plus a vertical FOV, and an optional
/// depth-of-field (focus, blur, range). Picks are stored in menu_shots.json.
public static class MenuBackdropShots
{
    public const string FileName = "menu_shots.json";

    /// True when this arena holds a shot the backdrop would use (so a run should aim its shot pick at it).
    public static bool HasShot(string arena) => _picked.ContainsKey(arena) || Shots.ContainsKey(arena);

    /// How many hand-picked shots are loaded - for a one-line log when the backdrop starts.
    public static int PickedCount => _picked.Count;

    /// Load hand-picked shots from menu_shots.json in dir, replacing any loaded before. A missing or bad file
    /// leaves no picks.
    public static void LoadPicked(string? dir)
    {
        // Arena keys are case-insensitive. Keys that differ only in case collapse to the last one
        // in the file.
        Dictionary<string, (Vector3, Vector3, float)> picked = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, (float focus, float blur, float range)> dof = new(StringComparer.OrdinalIgnoreCase);
        _loadError = null;
        try
        {
            string file = Path.Combine(dir ?? "", FileName);
            // A null dir means nothing is read and the picks are cleared.
            if (dir != null && File.Exists(file) && JsonNode.Parse(File.ReadAllText(file)) is JsonObject root)
            {
                foreach (KeyValuePair<string, JsonNode?> entry in root)
                {
                    if (entry.Value is not JsonObject shot)
                    {
                        continue;
                    }
                    // Entries without a valid three-number eye and target are skipped.
                    if (Vec(shot["eye"]) is Vector3 e && Vec(shot["target"]) is Vector3 t)
                    {
                        float fov = shot["fov"] is JsonValue fv && fv.TryGetValue(out float f) ? f : Fov;
                        // Out-of-range values are clamped instead of rejected. With blur 0, focus
                        // and range are not kept.
                        float blur = shot["blur"] is JsonValue bv && bv.TryGetValue(out float b) ? Math.Clamp(b, 0f, MaxBlur) : 0f;
                        float focus = shot["focus"] is JsonValue sv && sv.TryGetValue(out float s) ? Math.Clamp(s, MinFocus, MaxFocus) : DefaultFocus;
                        float range = shot["range"] is JsonValue rv && rv.TryGetValue(out float r) ? Math.Clamp(r, 0f, MaxRange) : 0f;
                        if (blur > 0f)
                        {
                            dof[entry.Key] = (focus, blur, range);
                        }
                        picked[entry.Key] = (e, t, fov);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // a bad file leaves no picks.
            _loadError = ex;
        }
        // Both tables are replaced in one step, never edited in place.
        _picked = picked;
        _pickedDof = dof;
    }

    /// The picked depth-of-field (focus depth / fade magnitude / fade range) for an arena name, or the defaults when blur = 0.
    public static (float focus, float blur, float range) DofFor(string arena)
        => _pickedDof.TryGetValue(arena, out (float focus, float blur, float range) d) ? d : (DefaultFocus, 0f, 0f);

    /// The DoF settings of a picked shot - matched by its eye/target/fov.
    public static (float focus, float blur, float range) DofFor((Vector3 eye, Vector3 target, float fov) shot)
    {
        foreach (KeyValuePair<string, (Vector3 eye, Vector3 target, float fov)> pick in _picked)
        {
            // Exact float comparison works because For returns the stored tuple unchanged. When
            // two arenas share a shot, the first match in enumeration order wins.
            if (pick.Value.eye == shot.eye && pick.Value.target == shot.target && pick.Value.fov == shot.fov)
            {
                return DofFor(pick.Key);
            }
        }
        return (DefaultFocus, 0f, 0f);
    }

    /// A three-number JSON array as a vector.
    private static Vector3? Vec(JsonNode? n)
    {
        if (n is JsonArray a && a.Count == 3
            && a[0] is JsonValue vx && vx.TryGetValue(out float x)
            && a[1] is JsonValue vy && vy.TryGetValue(out float y)
            && a[2] is JsonValue vz && vz.TryGetValue(out float z))
        {
            return new Vector3(x, y, z);
        }
        return null;
    }

    /// Hand-picked shots loaded from or saved to menu_shots.json (see LoadPicked and SavePicked), or empty until
    /// a pick has been loaded. They win over the built-in shots of the same arena.
    private static Dictionary<string, (Vector3 eye, Vector3 target, float fov)> _picked = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, (float focus, float blur, float range)> _pickedDof = new(StringComparer.OrdinalIgnoreCase);

    /// The error from the last LoadPicked that could not read its file, or null.
    private static Exception? _loadError;

    /// Built-in camera shots per arena: where the eye sits, what it looks at, and the vertical FOV.
    private static readonly Dictionary<string, (Vector3 eye, Vector3 target, float fov)> Shots =
        new(StringComparer.OrdinalIgnoreCase);

    public const float Fov = 60f;

    public const float SpawnEyeUp = 1.4f;

    public const float SpawnEyeBack = 1.5f;

    public const float SpawnLookDown = 0.12f;

    /// Focus-depth clamp.
    public const float MinFocus = 0.5f;

    public const float MaxFocus = 300f;

    public const float DefaultFocus = 12f;

    /// Max blur amount. Picks and saved shots may carry a depth-of-field.
    public const float MaxBlur = 10f;

    /// Focus-range clamp.
    public const float MaxRange = 50f;

    /// The hand-picked shot for this arena when there is one - the picked entries (the saved JSON) win over the
    /// built-in defaults - else the default derived from a spawn point (the given one, or a random one): behind
    /// the spawn a little above it, aimed ahead and slightly downward.
    public static (Vector3 eye, Vector3 target, float fov) For(string arena,
        IReadOnlyList<(Vector3 pos, Vector3 front)> spawns, Random rng, int spawn = -1)
    {
        // A non-negative spawn bypasses picked and built-in shots and always uses the
        // spawn-derived shot.
        if (spawn < 0 && _picked.TryGetValue(arena, out var picked))
        {
            return picked;
        }
        if (spawn < 0 && Shots.TryGetValue(arena, out var shot))
        {
            return shot;
        }
        if (spawns.Count == 0)
        {
            // With no spawns, the eye sits at (0, 5, 10) and looks at the origin.
            return (new Vector3(0, 5, MaxBlur), Vector3.Zero, Fov);
        }
        // The spawn index wraps, so spawn 5 with 3 spawns uses spawn 2.
        return FromSpawn(spawns[spawn >= 0 ? spawn % spawns.Count : rng.Next(spawns.Count)]);
    }

    /// The spawn-derived shot (the fallback when there's no hand-picked entry).
    public static (Vector3 eye, Vector3 target, float fov) FromSpawn((Vector3 pos, Vector3 front) spawn)
    {
        Vector3 front = new Vector3(spawn.front.X, 0, spawn.front.Z);
        // The facing is flattened to horizontal. A near-vertical facing falls back to +Z.
        front = front.LengthSquared > 1e-6f ? front.Normalized() : Vector3.UnitZ;
        Vector3 eye = spawn.pos + Vector3.UnitY * SpawnEyeUp - front * SpawnEyeBack;
        // Aim point: ahead of the eye along the facing, a little below it.
        Vector3 target = eye + front * MaxBlur - Vector3.UnitY * (SpawnLookDown * MaxBlur);
        return (eye, target, Fov);
    }

    /// Persist a picked shot to menu_shots.json in dir, merged with the previously saved picks, so later runs can
    /// use it. Returns the number of saved shots after the save; throws on IO trouble (the caller reports it).
    public static int SavePicked(string dir, string arena,
        Vector3 eye, Vector3 target, float fov, float focus = DefaultFocus, float blur = 0, float range = 0)
    {
        // Reloads from disk first, so picks saved by other runs are merged in. In-memory picks not
        // on disk are dropped.
        LoadPicked(dir);
        if (_loadError is Exception loadError)
        {
            throw new IOException($"Could not read {FileName}", loadError);
        }
        _picked[arena] = (eye, target, fov);
        // A zero or negative blur clears any depth-of-field stored for this arena.
        if (blur > 0f)
        {
            _pickedDof[arena] = (Math.Clamp(focus, MinFocus, MaxFocus), Math.Min(blur, MaxBlur), Math.Clamp(range, 0f, MaxRange));
        }
        else
        {
            _pickedDof.Remove(arena);
        }
        JsonObject root = new();
        foreach (KeyValuePair<string, (Vector3 eye, Vector3 target, float fov)> shot in _picked)
        {
            JsonObject entry = new()
            {
                ["eye"] = new JsonArray((JsonNode)shot.Value.eye.X, shot.Value.eye.Y, shot.Value.eye.Z),
                ["target"] = new JsonArray((JsonNode)shot.Value.target.X, shot.Value.target.Y, shot.Value.target.Z),
                ["fov"] = shot.Value.fov,
            };
            if (_pickedDof.TryGetValue(shot.Key, out (float focus, float blur, float range) d))
            {
                entry["focus"] = d.focus;
                entry["blur"] = d.blur;
                // Range is omitted at 0; LoadPicked reads a missing range back as 0.
                if (d.range > 0f)
                {
                    entry["range"] = d.range;
                }
            }
            root[shot.Key] = entry;
        }
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, FileName);
        // Writing to a .tmp file and then moving it over the original means an interrupted write
        // does not replace the existing file with a partial one.
        File.WriteAllText(file + ".tmp", root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(file + ".tmp", file, overwrite: true);
        return _picked.Count;
    }
}
