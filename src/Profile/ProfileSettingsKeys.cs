using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using MphRecomp.Config;

namespace MphRecomp.Profile;

/// <summary>
/// The settings a profile carries and the ones it leaves on this machine.
/// </summary>
/// <remarks>
/// Every settings key belongs in exactly one of DeviceLocal or Synced; Unsorted() names any
/// key that is in neither list or in both.
/// </remarks>
public static class ProfileSettingsKeys
{
    /// <summary>Settings that stay on this machine.</summary>
    public static readonly IReadOnlySet<string> DeviceLocal = new HashSet<string>(StringComparer.Ordinal)
    {
        "RenderScale", "FrameRate", "FpsLimit", "SmoothFrames", "WideTouchBar", "MenuLayout", "FirstHuntMenuLayout",
        "Speakers", "MusicPicker", "HiddenSongs", "HiddenMenuSongs", "MatchMusic", "MenuMusic", "MenuArtHd",
        "MenuArtSuit", "SamusSuit", "DisabledMods", "ModOrder", "ModSettings", "RecordReplays", "PrepareReplays",
        "CheckUpdatesAtLaunch", "CloudSave", "DeveloperMode", "UnlockEverything", "StatusText", "ClassicControlsPage",
    };

    /// <summary>Settings that travel with the profile.</summary>
    public static readonly IReadOnlySet<string> Synced = new HashSet<string>(StringComparer.Ordinal)
    {
        "AimView", "StickCurve", "MouseRoll", "SlowMovePercent", "LeftStickDeadZone", "RightStickDeadZone", "AimCurve",
        "ScoreboardToggle", "SpiderToggle", "SlowMoveToggle",
        "Music", "FhShMenuMusic", "FhShTrainingMusic", "FhShMatchMusic", "FhShObjects",
        "SmoothMenus", "RedrawArt", "TrooperSkin", "SyluxSkin", "ThirdPerson", "ThirdPersonLeft",
        "MatchThirdPerson", "MapDetailed", "MapPrime", "LogbookAllScans", "CampaignAltHop", "PrimeHud",
        "CampaignRadar", "RadarPickups", "HudSway", "ShotIndicator", "HelmetOpacity", "VisorOpacity",
        "ReadoutOpacity", "ReadoutOpacityLocked", "HorizontalFov",
        "Gyro", "GyroSensitivity", "GyroAxis", "GyroButton", "PadGyroAxis", "GyroPitchSensitivity",
        "GyroInvertPitch", "GyroInvertYaw", "GyroDeadband", "GyroSmoothing", "GyroAccel",
        "GyroZoomPaired", "GyroZoomSensitivity", "PadLayout",
        "TouchControls", "TouchAim", "TouchSens", "TouchZoomPaired", "TouchZoomSens", "TouchPitchPercent",
        "TouchFireAim", "TouchLayouts", "TouchOpacity",
        "HudLayouts",
        "GameControlType", "GameSensitivity", "GameLookInvert", "GameLookInvertX",
        "MouseInvertY", "MouseInvertX", "TouchInvertY", "TouchInvertX", "AimPitchPercent", "MousePitchPercent",
        "MouseSens", "ZoomSensPaired", "ZoomSensitivity", "ZoomMouseSens", "ZoomStep", "ZoomReadyIcon",
        "DroneDialsSwapped", "TryActiveBots", "PadBinds", "KeyBinds", "BindsVersion",
        "ChatToggle",
        "Rumble", "SfxVolume", "MusicVolume", "ShowAddress", "ShowName", "ShowFriendCode",
        "SkipBootLogos", "SecondHuntLogo", "MenuArenaBackdrop", "HolidayMode", "DeathAnimation",
        "DeathVanillaOrbs", "HunterIce", "SkipIntro", "ImportSavesOnNewFile", "SpeedrunTimer", "SpeedrunSplits",
    };

    /// <summary>Every settings key there is, straight from the type.</summary>
    public static IEnumerable<PropertyInfo> All()
    {
        // Only public instance properties with both a getter and a setter and no indexer count as
        // keys; Unsorted and Apply both see exactly this set.
        return typeof(RecompSettings)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
    }

    /// <summary>Keys in neither list (or both), named. Non-empty means nothing was decided about them.</summary>
    public static IEnumerable<string> Unsorted()
    {
        // Equal membership catches both faults at once: false/false means neither list, true/true
        // means both.
        return All().Select(p => p.Name).Where(n => DeviceLocal.Contains(n) == Synced.Contains(n));
    }

    /// <summary>Only the Synced keys, as one settings.json.</summary>
    public static string Pick(RecompSettings settings)
    {
        // With no naming policy, the JSON keys are the property names, so they match the strings
        // in Synced.
        JsonObject all = JsonSerializer.SerializeToNode(settings, Options)!.AsObject();
        var picked = new JsonObject();
        foreach ((string key, JsonNode? value) in all)
        {
            if (Synced.Contains(key))
            {
                // DeepClone is needed because a JsonNode can have only one parent, and adding the
                // node from all straight into picked would throw.
                picked[key] = value?.DeepClone();
            }
        }
        return picked.ToJsonString(Options);
    }

    /// <summary>
    /// Takes each key of the cloud copy, except those this machine changed since the last sync
    /// (here differs from then); those are left out so the local value stands.
    /// </summary>
    public static string Merge(string here, string then, string cloud)
    {
        // Cloud is parsed before the null check, so a malformed or non-object cloud throws even
        // when then is null.
        var cloudNode = JsonNode.Parse(cloud) as JsonObject
            ?? throw new JsonException("settings.json isn't an object");
        if (then is null)
        {
            // With no earlier sync there is nothing to protect locally, and the cloud copy wins
            // whole.
            return cloud;
        }
        // A here or then that parses but isn't an object counts as empty.
        var hereNode = JsonNode.Parse(here) as JsonObject ?? new JsonObject();
        var thenNode = JsonNode.Parse(then) as JsonObject ?? new JsonObject();
        var merged = new JsonObject();
        foreach ((string key, JsonNode? cloudValue) in cloudNode)
        {
            // Values are compared as JSON text, so a key missing here counts as null and differs
            // from any value it had then.
            string? hereJson = hereNode[key]?.ToJsonString();
            string? thenJson = thenNode[key]?.ToJsonString();
            // A key is kept local only if it existed at the last sync and has changed since. For
            // example, if AimView was 1.0 then, is 1.5 here and 2.0 in the cloud, it is left out
            // and 1.5 stands. A key absent from then always takes the cloud value.
            bool moveOnMine = thenNode.ContainsKey(key) && hereJson != thenJson;
            if (!moveOnMine)
            {
                merged[key] = cloudValue?.DeepClone();
            }
        }
        // Only cloud keys can appear; keys absent from the cloud are left for Apply to keep as
        // they are.
        return merged.ToJsonString(Options);
    }

    /// <summary>
    /// Overwrites only the Synced keys and returns which ones changed. Keys the blob carries
    /// that this recomp doesn't know are ignored.
    /// </summary>
    public static List<string> Apply(RecompSettings settings, string json)
    {
        var changed = new List<string>();
        if (JsonNode.Parse(json) is not JsonObject incoming)
        {
            throw new JsonException("settings.json isn't an object");
        }
        JsonObject current = JsonSerializer.SerializeToNode(settings, Options)!.AsObject();
        foreach ((string key, JsonNode? value) in incoming)
        {
            // Incoming keys match the serializer's names regardless of case, so "aimview" hits
            // AimView. Unknown keys give null and are dropped.
            string? known = current.Select(kv => kv.Key).FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
            // Device-local keys in the blob are ignored even when they are known.
            if (known != null && Synced.Contains(known))
            {
                current[known] = value?.DeepClone();
            }
        }
        // The round trip through current keeps every untouched property at its present value. A
        // value of the wrong JSON type makes this throw before settings is changed.
        RecompSettings merged = JsonSerializer.Deserialize<RecompSettings>(current, Options)
            ?? throw new JsonException("settings.json is empty");
        foreach (PropertyInfo prop in All().Where(p => Synced.Contains(p.Name)))
        {
            object? before = prop.GetValue(settings);
            object? after = prop.GetValue(merged);
            // Comparing serialized text makes lists and other reference values compare by content
            // rather than by identity.
            string a = JsonSerializer.Serialize(before, prop.PropertyType);
            string b = JsonSerializer.Serialize(after, prop.PropertyType);
            if (a != b)
            {
                // Only differing properties are written, so the returned list names exactly what
                // changed.
                prop.SetValue(settings, after);
                changed.Add(prop.Name);
            }
        }
        return changed;
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}
