using System.Text.Json;
using System.Text.Json.Serialization;
using MphRecomp.Input;

namespace MphRecomp.Config;

/// <summary>
/// The recomp's own settings, kept in recomp_settings.json. Every public get/set property is a
/// settings key, listed in ProfileSettingsKeys as device-local or synced.
/// </summary>
public sealed class RecompSettings
{
    /// <summary>The public build flavour: gameplay mods are off outside replays.</summary>
    public static readonly bool PublicBuild;

    /// <summary>Whether the game runs as the desktop app (Windows, macOS, Linux), which watches the mods folder.</summary>
    public static readonly bool DesktopHost = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    /// <summary>
    /// The online hub's address (ws://host:port/), read from the file; a field, not a settings key, so it stays on
    /// this machine and out of the profile.
    /// </summary>
    [JsonInclude]
    public string? Hub;

    // Display
    public int RenderScale { get; set; } = 100;
    public string? FrameRate { get; set; }
    public int FpsLimit { get; set; }
    public bool SmoothFrames { get; set; }
    public bool WideTouchBar { get; set; }
    public string? MenuLayout { get; set; }
    public string? FirstHuntMenuLayout { get; set; }

    // Sound and music on this machine
    public string? Speakers { get; set; }
    public bool MusicPicker { get; set; }
    public List<string> HiddenSongs { get; set; } = new();
    public List<string> HiddenMenuSongs { get; set; } = new();
    public string MatchMusic { get; set; } = "";
    public string MenuMusic { get; set; } = "";

    // Menu art and suits
    public bool MenuArtHd { get; set; }
    public string? MenuArtSuit { get; set; }
    public string? SamusSuit { get; set; }

    // Mods
    public List<string> DisabledMods { get; set; } = new();
    public List<string> ModOrder { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> ModSettings { get; set; } = new();

    // Replays, updates and tools
    public bool RecordReplays { get; set; }
    public string? PrepareReplays { get; set; }
    public bool CheckUpdatesAtLaunch { get; set; }
    public bool CloudSave { get; set; }
    public bool DeveloperMode { get; set; }
    public bool UnlockEverything { get; set; }
    public bool StatusText { get; set; }
    public bool ClassicControlsPage { get; set; }

    // Sticks and movement
    public string? AimView { get; set; }
    public string? StickCurve { get; set; }
    public bool MouseRoll { get; set; }
    public int SlowMovePercent { get; set; }
    public int LeftStickDeadZone { get; set; } = StickShape.DefaultDeadZone;
    public int RightStickDeadZone { get; set; } = StickShape.DefaultDeadZone;
    public string AimCurve { get; set; } = StickShape.Linear;

    // Hold or toggle
    public bool ScoreboardToggle { get; set; }
    public bool SpiderToggle { get; set; }
    public bool SlowMoveToggle { get; set; }

    // Music and First Hunt pieces
    public string? Music { get; set; }
    public bool FhShMenuMusic { get; set; }
    public bool FhShTrainingMusic { get; set; }
    public bool FhShMatchMusic { get; set; }
    public bool FhShObjects { get; set; }

    // Looks, camera and map
    public bool SmoothMenus { get; set; }
    public bool RedrawArt { get; set; }
    public string? TrooperSkin { get; set; }
    public string? SyluxSkin { get; set; }
    public bool ThirdPerson { get; set; }
    public bool ThirdPersonLeft { get; set; }
    public bool MatchThirdPerson { get; set; }
    public bool MapDetailed { get; set; }
    public bool MapPrime { get; set; }
    public bool LogbookAllScans { get; set; }
    public bool CampaignAltHop { get; set; }
    public bool PrimeHud { get; set; }

    // HUD and view
    public bool CampaignRadar { get; set; }
    public bool RadarPickups { get; set; }
    public bool HudSway { get; set; }
    public string? ShotIndicator { get; set; }
    public int HelmetOpacity { get; set; } = 100;
    public int VisorOpacity { get; set; } = 100;
    public int ReadoutOpacity { get; set; } = 100;
    public bool ReadoutOpacityLocked { get; set; }
    public int HorizontalFov { get; set; } = 110;

    // Gyro
    public string? Gyro { get; set; }
    public int GyroSensitivity { get; set; } = 150;
    public string? GyroAxis { get; set; }
    public string? GyroButton { get; set; }
    public string? PadGyroAxis { get; set; }
    public int? GyroPitchSensitivity { get; set; }
    public bool GyroInvertPitch { get; set; }
    public bool GyroInvertYaw { get; set; }
    public float GyroDeadband { get; set; }
    public float GyroSmoothing { get; set; }
    public float GyroAccel { get; set; }
    public bool GyroZoomPaired { get; set; } = true;
    public int GyroZoomSensitivity { get; set; }
    public string? PadLayout { get; set; }

    // Touch
    public string? TouchControls { get; set; }
    public string? TouchAim { get; set; }
    public float TouchSens { get; set; }
    public bool TouchZoomPaired { get; set; } = true;
    public float TouchZoomSens { get; set; } = TouchScale.Default;
    public int TouchPitchPercent { get; set; }
    public bool TouchFireAim { get; set; }
    public Dictionary<string, JsonElement> TouchLayouts { get; set; } = new();
    public int TouchOpacity { get; set; }

    public Dictionary<string, JsonElement> HudLayouts { get; set; } = new();

    // Aim, zoom and the game's own control settings
    public int GameControlType { get; set; }
    public int GameSensitivity { get; set; } = 8;
    public bool GameLookInvert { get; set; }
    public bool GameLookInvertX { get; set; }
    public bool MouseInvertY { get; set; }
    public bool MouseInvertX { get; set; }
    public bool TouchInvertY { get; set; }
    public bool TouchInvertX { get; set; }
    public int AimPitchPercent { get; set; } = 100;
    public int MousePitchPercent { get; set; } = 100;
    public float MouseSens { get; set; } = 2.5f;
    public bool ZoomSensPaired { get; set; } = true;
    public int ZoomSensitivity { get; set; } = 8;
    public float ZoomMouseSens { get; set; } = 2.5f;
    public bool ZoomStep { get; set; }
    public bool ZoomReadyIcon { get; set; }

    // Buttons
    public bool DroneDialsSwapped { get; set; }
    public bool TryActiveBots { get; set; }
    public Dictionary<string, JsonElement> PadBinds { get; set; } = new();
    public Dictionary<string, JsonElement> KeyBinds { get; set; } = new();
    public int BindsVersion { get; set; }
    public bool ChatToggle { get; set; }

    // Sound and streaming
    public bool Rumble { get; set; }
    public int SfxVolume { get; set; }
    public int MusicVolume { get; set; }
    public bool ShowAddress { get; set; } = true;
    public bool ShowName { get; set; } = true;
    public bool ShowFriendCode { get; set; } = true;

    // Start-up, menus and extras
    public bool SkipBootLogos { get; set; }
    public bool SecondHuntLogo { get; set; }
    public bool MenuArenaBackdrop { get; set; }
    public string? HolidayMode { get; set; }
    public string? DeathAnimation { get; set; }
    public bool DeathVanillaOrbs { get; set; }
    public bool HunterIce { get; set; }
    public bool SkipIntro { get; set; }
    public bool ImportSavesOnNewFile { get; set; }
    public bool SpeedrunTimer { get; set; }
    public bool SpeedrunSplits { get; set; }

    /// <summary>A mod setting's stored value, or null when the player never set it (the mod's default).</summary>
    public string? GetModSetting(string modId, string settingId)
        => ModSettings.TryGetValue(modId, out Dictionary<string, string>? values) && values.TryGetValue(settingId, out string? value) ? value : null;

    public void SetModSetting(string modId, string settingId, string value)
    {
        if (!ModSettings.TryGetValue(modId, out Dictionary<string, string>? values))
            ModSettings[modId] = values = new();
        values[settingId] = value;
    }

    /// <summary>
    /// Reads recomp_settings.json at path, the file itself. A missing, unreadable or malformed file
    /// gives the defaults; keys it lacks keep their defaults.
    /// </summary>
    public static RecompSettings Load(string path)
    {
        if (!File.Exists(path))
        {
            return new RecompSettings();
        }
        try
        {
            return JsonSerializer.Deserialize<RecompSettings>(File.ReadAllText(path), Options) ?? new RecompSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new RecompSettings();
        }
    }

    /// <summary>Writes the settings to recomp_settings.json at path, the file itself.</summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Options));

    /// <summary>The log beside a changed file that says what was changed in that folder and why.</summary>
    private const string ChangeLogFile = "changes.log";

    /// <summary>
    /// Records a change made to the file at path: one timestamped line in the change log of its folder, and on
    /// standard error too when echo is set. A log that can't be written is let go.
    /// </summary>
    public static void ChangeLog(string path, string message, bool echo)
    {
        if (echo)
        {
            Console.Error.WriteLine(message);
        }
        try
        {
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, ChangeLogFile),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Path.GetFileName(path)}: {message}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}
