using System.Text.Json;
using System.Text.Json.Serialization;

namespace MphRecomp.Online.Voice;

/// <summary>How sound is broadcast.</summary>
public enum VoiceMode
{
	/// <summary>Microphone off.</summary>
	Off,
	/// <summary>Speak while the talk key is held.</summary>
	PushToTalk,
	/// <summary>Microphone open.</summary>
	OpenMic,
}

/// <summary>
/// The player's voice options, persisted next to their other <c>online_*.json</c> files.
/// </summary>
public sealed class VoiceSettings
{
	public const string FileName = "online_voice.json";

	/// <summary>
	/// Raised after the lock is released, once per change, whether or not the save succeeded.
	/// </summary>
	public static event Action? Changed;

	private static readonly object Gate = new();
	public static VoiceSettings Current { get; private set; } = new();

	/// <summary>
	/// This is a private field, so System.Text.Json leaves it out of the saved file.
	/// </summary>
	private string? _dir;

	public int Version { get; set; }
	[JsonConverter(typeof(JsonStringEnumConverter<VoiceMode>))]
	public VoiceMode Mode { get; set; } = VoiceMode.PushToTalk;
	/// <summary>
	/// The mode <see cref="SetOn"/> switches on to; never <see cref="VoiceMode.Off"/>.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter<VoiceMode>))]
	public VoiceMode OnMode { get; set; } = VoiceMode.PushToTalk;
	public bool Strangers { get; set; } = true;
	public bool Friends { get; set; } = true;
	public bool Chat { get; set; } = true;
	public bool DuckMusic { get; set; } = true;
	/// <summary>0 is muted, 1 at capture level, up to 2.</summary>
	public float Volume { get; set; } = 1f;
	/// <summary>Per-player switches, keyed by code.</summary>
	public Dictionary<string, bool> Players { get; set; } = new();

	/// <summary>The player's switch for one code, null when unset.</summary>
	public bool? Player(string code)
	{
		lock (Gate) return Players.TryGetValue(code, out var value) ? value : null;
	}

	public void SetPlayer(string code, bool? on) => Change(() =>
	{
		if (on is { } value) Players[code] = value;
		else Players.Remove(code);
	});
	public void SetMode(VoiceMode mode) => Change(() =>
	{
		Mode = mode;
		// OnMode remembers the last non-Off mode, which SetOn(true) restores.
		if (mode != VoiceMode.Off) OnMode = mode;
	});
	public void SetOn(bool on) => SetMode(on ? OnMode : VoiceMode.Off);
	public void SetPushToTalk(bool ptt) => Change(() =>
	{
		OnMode = ptt ? VoiceMode.PushToTalk : VoiceMode.OpenMic;
		// While the mic is off, this only chooses what SetOn(true) will restore.
		if (Mode != VoiceMode.Off) Mode = OnMode;
	});
	public void SetChat(bool on) => Change(() => Chat = on);
	public void SetDuckMusic(bool on) => Change(() => DuckMusic = on);
	public void SetStrangers(bool on) => Change(() => Strangers = on);
	public void SetFriends(bool on) => Change(() => Friends = on);
	public void SetVolume(float v) => Change(() => Volume = Math.Clamp(v, 0f, 2f));

	/// <summary>
	/// Every change is written at once and under the lock, so saves never interleave.
	/// </summary>
	private void Change(Action change) { lock (Gate) { change(); Save(); } Changed?.Invoke(); }

	/// <summary>Returns the settings of the given profile directory, loading them when the profile
	/// changed.</summary>
	public static VoiceSettings Use(string? profileDir)
	{
		lock (Gate)
		{
			// A null directory keeps the current settings. The ordinal compare means a differently
			// spelled path loads afresh.
			if (profileDir != null && !string.Equals(Current._dir, profileDir, StringComparison.Ordinal))
				Current = Load(profileDir);
			return Current;
		}
	}

	public static VoiceSettings Load(string? dir)
	{
		string? path = dir == null ? null : Path.Combine(dir, FileName);
		// Defaults start at Version 0, so a missing file is also stamped version 2 below.
		var s = new VoiceSettings();
		try
		{
			// A file holding JSON null yields defaults. Unreadable or malformed files also leave
			// defaults, after logging.
			if (path != null && File.Exists(path))
				s = JsonSerializer.Deserialize<VoiceSettings>(File.ReadAllText(path)) ?? new VoiceSettings();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
		{
			Console.Error.WriteLine($"voice: {path}: {e.Message}");
		}
		s._dir = dir;
		// Version 1 predates strangers being audible by default.
		if (s.Version < 2) { s.Strangers = true; s.Version = 2; }
		// The mode to switch on to is never Off.
		if (s.OnMode == VoiceMode.Off) s.OnMode = VoiceMode.PushToTalk;
		// An enabled mode is the one to switch back on to.
		if (s.Mode != VoiceMode.Off) s.OnMode = s.Mode;
		s.Players ??= new Dictionary<string, bool>();
		s.Volume = Math.Clamp(s.Volume, 0f, 2f);
		return s;
	}

	private void Save()
	{
		if (_dir == null) return;   // no profile directory: nothing to save to
		try
		{
			Directory.CreateDirectory(_dir);
			File.WriteAllText(Path.Combine(_dir, FileName), JsonSerializer.Serialize(this));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			Console.Error.WriteLine($"voice: settings not saved: {e.Message}");
		}
	}
}
