/*
 * Packs one player's hunter license, chosen settings, campaign and first hunt saves, speedrun
 * timers and the hunters-unlocked flag into a zip with a json manifest, and reads such a zip back
 * into a ProfileImport. Importing runs in order: Read parses the pack, Plan compares each packed
 * save with this device's copy and fills Slots, and Apply writes only what the plan chose. Whether
 * a local save "changed since the last sync" is decided from SHA-256 hashes kept in
 * profile_sync.json. Remember rewrites that file after every export and import, and LastSeen reads
 * it back for Plan.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using MphRecomp.Campaign;
using MphRecomp.Config;
using MphRecomp.Frontend;

namespace MphRecomp.Profile;

/// <summary>
/// a profile: one file, one player, everything worth carrying:
/// hunter, every device's campaign, first hunt,
/// and the settings that are about how they play, packed into one .shprofile.
///
/// plain json inside, readable, diffable, and the settings list picks itself
/// from the settings' own data.
///
/// when the same saves are already here, only what this device left unchanged
/// since the last sync is taken from the pack; where both sides changed, the
/// player decides.
/// </summary>
public static class ProfilePack
{
    public const string Extension = ".shprofile";
    public const string Format = "second-hunt-profile";
    public const int Version = 1;
    /// <summary>
    /// holds the save hashes as they stood after the last export or import: the baseline that Plan
    /// compares against.
    /// </summary>
    public const string SyncFile = "profile_sync.json";
    /// <summary>
    /// replaced saves are kept here, inside the saves folder, under name_stamp.ext.
    /// </summary>
    public const string BeforeSyncFolder = "before_sync";

    public const string FirstHuntFile = "firsthunt.sav";
    /// <summary>
    /// name of the empty entry under saves/ whose presence alone means the campaign hunters are
    /// unlocked.
    /// </summary>
    private const string UnlockMarker = "campaign_hunters_unlocked";

    // this is a refusal to unpack anything huge, not a limit a real profile comes near.
    public const long MaxSize = 32 * 1024 * 1024;

    /// <summary>the save files that count for sync and the pack.</summary>
    public static IEnumerable<(string File, int Slot)> SaveFiles()
    {
        // slots 1 to 3 are the campaign files, and slot 0 is the first hunt records; this order
        // also fixes the order ContentHash adds them in.
        for (int s = 1; s <= 3; s++) yield return ($"campaign{s}.json", s);
        yield return (FirstHuntFile, 0);
    }

    /// <summary>the default file name, so two profiles on one machine don't collide.</summary>
    public static string FileNameFor(string name, DateTime now)
    {
        // keeps only ascii letters, digits, '-' and '_', so "Sam Fox!" becomes "SamFox"; a null
        // name or one with nothing left falls back to HUNTER, and the local date of now is
        // appended.
        string safe = new string((name ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return $"SecondHunt-profile-{(safe.Length > 0 ? safe : "HUNTER")}-{now:yyyy-MM-dd}{Extension}";
    }

    // ---------------- exporting ----------------

    /// <summary>write a profile to a file (atomic: a half-written pack is refused on read, so never leave one).</summary>
    public static ProfileManifest Write(string path, HunterLicense license, RecompSettings settings,
        string savesDir, string profileDir, string appVersion)
    {
        // the pack is built in a sibling .tmp file and only moved over path once complete, so path
        // never holds a partial zip.
        string tmp = path + ".tmp";
        ProfileManifest m;
        // the file stream is closed here, after WriteTo's archive has written its central
        // directory, before the move.
        using (var fs = File.Create(tmp)) m = WriteTo(fs, license, settings, savesDir, appVersion);
        File.Move(tmp, path, overwrite: true);
        // this device's current save hashes become the baseline, so the next import can tell what
        // changed here afterwards.
        Remember(profileDir, savesDir);
        return m;
    }

    /// <summary>write a profile into a stream.</summary>
    public static ProfileManifest WriteTo(Stream stream, HunterLicense license, RecompSettings settings,
        string savesDir, string appVersion)
    {
        // written without a BOM; Read strips one anyway if some other tool added it.
        var enc = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        var m = new ProfileManifest
        {
            Format = Format, Version = Version, App = appVersion, CreatedUtc = DateTime.UtcNow,
            Device = license.EnsureProfileDevice(),
            Name = license.Name, RankLevel = license.RankLevel, RankPoints = license.RankPoints, Matches = license.Matches,
        };
        string licenseJson = license.PackJson();
        string settingsJson = ProfileSettingsKeys.Pick(settings);

        // leaveOpen leaves the caller's stream usable; disposing the archive at the end of this
        // block is what finishes the zip.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Entry(string name, byte[] data)
            {
                using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                s.Write(data);
            }
            // license and settings are always packed, so their sections are always listed.
            Entry("license.json", enc.GetBytes(licenseJson)); m.Sections.Add("license");
            Entry("settings.json", enc.GetBytes(settingsJson)); m.Sections.Add("settings");

            var saves = new CampaignSaves(savesDir);
            foreach (var (file, slot) in SaveFiles())
            {
                string path = Path.Combine(savesDir, file);
                if (!File.Exists(path)) continue;
                byte[] bytes = File.ReadAllBytes(path);
                // campaign slots are checked and summarized for the manifest; the first hunt file
                // (slot 0) is carried as is.
                if (slot > 0)
                {
                    // a save this game won't open is not worth carrying
                    var sum = saves.Summarize(slot);
                    if (!sum.Readable) continue;
                    m.Slots.Add(new ProfileSlot
                    {
                        Slot = slot, Percent = sum.CompletionPercent,
                        PlaySeconds = sum.PlaySeconds, SavedAtUtc = sum.SavedAtUtc,
                    });
                    // a speedrun timer is packed only alongside a readable campaign save for the
                    // same slot.
                    string timerPath = SpeedrunFile.PathFor(savesDir, slot);
                    if (File.Exists(timerPath)) Entry("saves/" + Path.GetFileName(timerPath), File.ReadAllBytes(timerPath));
                }
                else m.FirstHunt = true;
                Entry("saves/" + file, bytes);
            }
            // the flag counts if the saves report it or the marker file exists; the entry is empty
            // because only its presence is read back.
            if (saves.HuntersUnlocked() || File.Exists(saves.UnlockMarkerPath))
            {
                Entry("saves/" + UnlockMarker, Array.Empty<byte>());
                m.HuntersUnlocked = true;
            }
            // the unlock marker alone does not make a "saves" section; at least one campaign slot
            // or the first hunt file must be packed.
            if (m.Slots.Count > 0 || m.FirstHunt) m.Sections.Add("saves");

            // the manifest goes in last, once Slots, FirstHunt, HuntersUnlocked and Sections are
            // complete.
            Entry("manifest.json", JsonSerializer.SerializeToUtf8Bytes(m, Options));
        }
        return m;
    }

    /// <summary>
    /// read a profile from a file.
    /// anything that isn't one is refused with an InvalidDataException that says why.
    /// </summary>
    public static ProfileImport Read(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        // the sizes the central directory lists are added up before anything is read.
        long total = 0;
        // entry.Length is the uncompressed size from the central directory, so a pack is refused
        // before anything is inflated; two 20 MiB entries pass the first check but push the total
        // to 40 MiB, past the 32 MiB limit.
        foreach (var entry in zip.Entries)
        {
            total += entry.Length;
            if (entry.Length > MaxSize || total > MaxSize) throw new InvalidDataException("the file is too big for a profile");
        }
        // drops a leading UTF-8 BOM (3 bytes) if present, then decodes the rest.
        static string Text(byte[] b) => Encoding.UTF8.GetString(b.AsSpan(b.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? 3 : 0));

        // a missing entry gives null, which leaves that part of the import empty rather than
        // failing.
        byte[]? EntryBytes(string name)
        {
            var e = zip.GetEntry(name);
            if (e == null) return null;
            using var s = e.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        // only the manifest is required; license, settings and saves are each optional.
        byte[] mf = EntryBytes("manifest.json") ?? throw new InvalidDataException("not a second hunt profile (no manifest)");
        ProfileManifest m;
        // json errors become InvalidDataException so callers handle one exception type; a manifest
        // that is literally null counts as empty.
        try { m = JsonSerializer.Deserialize<ProfileManifest>(mf, Options) ?? throw new InvalidDataException("empty manifest"); }
        catch (JsonException e) { throw new InvalidDataException("not a second hunt profile: " + e.Message); }
        if (m.Format != Format) throw new InvalidDataException("not a second hunt profile");
        // packs of this version or older are accepted; only a newer version is refused.
        if (m.Version > Version) throw new InvalidDataException("made by a newer second hunt (" + m.App + "): update this one first");

        var p = new ProfileImport { Manifest = m };
        byte[]? lb = EntryBytes("license.json"); if (lb != null) p.LicenseJson = Text(lb);
        byte[]? sb = EntryBytes("settings.json"); if (sb != null) p.SettingsJson = Text(sb);
        // only the known save names and their speedrunN.json timers are picked out; any other
        // entry in the zip is ignored.
        foreach (var (file, slot) in SaveFiles())
        {
            byte[]? b = EntryBytes("saves/" + file);
            if (b != null) p.Saves[file] = b;
            if (slot > 0)
            {
                byte[]? t = EntryBytes($"saves/speedrun{slot}.json");
                if (t != null) p.Saves[$"speedrun{slot}.json"] = t;
            }
        }
        p.HuntersUnlocked = zip.GetEntry("saves/" + UnlockMarker) != null;
        return p;
    }

    public static ProfileImport Read(string path)
    {
        using var fs = File.OpenRead(path);
        return Read(fs);
    }

    // ---------------- planning: what importing would do, before it does it ----------------

    /// <summary>
    /// plan the saves section against what's on this device.
    /// a save this device doesn't have takes the pack's (nothing to overwrite),
    /// an identical one stays, one this device left unchanged since the last sync
    /// takes the pack's, and one that changed on both sides is the player's choice.
    /// </summary>
    public static void Plan(ProfileImport p, string savesDir, string profileDir)
        => Plan(p, savesDir, LastSeen(profileDir));

    public static void Plan(ProfileImport p, string savesDir, IReadOnlyDictionary<string, string> seen)
    {
        // cleared first so planning again replaces the earlier plan rather than adding to it.
        p.Slots.Clear();
        var saves = new CampaignSaves(savesDir);
        foreach (var (file, slot) in SaveFiles())
        {
            // only saves that are in the pack get a plan; a local save the pack lacks is never
            // touched.
            if (!p.Saves.TryGetValue(file, out byte[]? incoming)) continue;
            var sp = new SlotPlan { File = file, Slot = slot };
            p.Slots.Add(sp);

            if (slot > 0)
            {
                try
                {
                    // parsing the incoming save first means a broken one is marked Unreadable and
                    // never compared, so UseIncoming stays false.
                    var f = CampaignSaves.FromJson(Encoding.UTF8.GetString(incoming));
                    // a save with no story gets only its saved time for a description.
                    sp.There = Describe(f.Story != null ? SummaryOf(incoming, savesDir, slot) : null, f.SavedAtUtc);
                }
                catch (Exception e) when (e is InvalidDataException or JsonException or ArgumentException)
                { sp.Action = SlotAction.Unreadable; continue; }
            }
            else sp.There = "first hunt records";

            string localPath = Path.Combine(savesDir, file);
            if (!File.Exists(localPath)) { sp.Action = SlotAction.Take; sp.UseIncoming = true; continue; }

            string localHash = Hash(File.ReadAllBytes(localPath));
            string incomingHash = Hash(incoming);
            // with local hash A and pack hash B, a recorded A for this file gives Take; no record,
            // or any other value, gives Conflict.
            if (localHash == incomingHash) sp.Action = SlotAction.Same;
            else if (seen.TryGetValue(file, out string? was) && was == localHash)
                sp.Action = SlotAction.Take;   // unchanged since the last sync, so the pack's is the truth
            else sp.Action = SlotAction.Conflict;   // both sides moved: the player decides

            if (slot > 0)
            {
                var here = saves.Summarize(slot);
                sp.Here = here.Readable ? Describe(here, here.SavedAtUtc) : "can't be read";
                // a local save this game can't read is not worth protecting, so a conflict over it
                // goes to the pack.
                if (!here.Readable && sp.Action == SlotAction.Conflict) sp.Action = SlotAction.Take;
            }
            else sp.Here = "first hunt records";
            // only Take starts out using the pack; for Conflict the player must set UseIncoming,
            // and Same never needs it.
            sp.UseIncoming = sp.Action == SlotAction.Take;
        }
    }

    private static CampaignSlotSummary? SummaryOf(byte[] data, string savesDir, int slot)
    {
        // the incoming bytes are written as campaignN.json in a fresh temp folder so CampaignSaves
        // can summarize them exactly as it would a real save.
        string tmp = Path.Combine(Path.GetTempPath(), "shprofile-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(tmp);
            File.WriteAllBytes(Path.Combine(tmp, $"campaign{slot}.json"), data);
            return new CampaignSaves(tmp).Summarize(slot);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        finally { try { Directory.Delete(tmp, true); } catch (Exception) { } }
    }

    private static string Describe(CampaignSlotSummary? sum, DateTime saved)
    {
        // a default (unset) time means the saved time is unknown, so none is shown.
        string when = saved == default ? "" : " " + saved.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        if (sum is null || !sum.Readable) return "saved" + when;
        // 3725 play seconds gives h = 1 and m = 2, shown as "1:02".
        long h = sum.PlaySeconds / 3600, m = sum.PlaySeconds / 60 % 60;
        return $"{sum.CompletionPercent}%, {h}:{m:00} played, saved{when}";
    }

    // ---------------- applying ----------------

    /// <summary>
    /// apply everything the plan chose: each save that gets replaced is first
    /// kept as a stamped copy in the before_sync folder.
    /// </summary>
    public static List<string> Apply(ProfileImport p, HunterLicense? license, RecompSettings? settings, string savesDir, string profileDir)
    {
        var log = new List<string>();

        if (license != null && p.LicenseJson != null)
        {
            var check = HunterLicense.Check(p.LicenseJson);
            // the pack's license is merged only when Check returns Signed, Unsigned or Edited; any
            // other result leaves it out.
            HunterLicense? theirs = check switch
            {
                HunterLicense.FileCheck.Signed or HunterLicense.FileCheck.Unsigned or HunterLicense.FileCheck.Edited
                    => JsonSerializer.Deserialize<HunterLicense>(p.LicenseJson, (JsonSerializerOptions?)null),
                _ => null,
            };
            if (theirs != null) log.Add(license.MergeProfile(theirs, signed: check == HunterLicense.FileCheck.Signed));
            else log.Add("profile: the pack's license can't be read: left out");
        }
        if (settings != null && p.SettingsJson != null)
        {
            var took = ProfileSettingsKeys.Apply(settings, p.SettingsJson);
            // the count covers every changed setting, but the log lists only the first 40 names.
            log.Add($"profile: {took.Count} settings changed" + (took.Count > 0 ? ": " + string.Join(", ", took.Take(40)) : ""));
        }

        // one stamp for the whole import, so all saves replaced together share it in before_sync.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var saves = new CampaignSaves(savesDir);
        // Same and Unreadable slots are never written, even if UseIncoming was set on them.
        foreach (var sp in p.Slots.Where(s => s.UseIncoming && s.Action is SlotAction.Take or SlotAction.Conflict))
        {
            byte[] data = p.Saves[sp.File];
            Directory.CreateDirectory(savesDir);
            // the current file is copied aside before it is overwritten; kept is null when there
            // was none.
            string? kept = KeepBeforeSync(savesDir, sp.File, stamp);
            if (sp.Slot > 0)
            {
                var f = CampaignSaves.FromJson(Encoding.UTF8.GetString(data)); // validated in Plan
                WriteFile(Path.Combine(savesDir, sp.File), data);
                // a cleared incoming campaign also unlocks the hunters on this device.
                if (f.Cleared) File.WriteAllBytes(saves.UnlockMarkerPath, Array.Empty<byte>());
                string timerFile = $"speedrun{sp.Slot}.json";
                // the old timer is moved aside rather than copied, so if the pack has no timer for
                // this slot, no timer belonging to the replaced save is left behind.
                KeepBeforeSync(savesDir, timerFile, stamp, move: true);
                if (p.Saves.TryGetValue(timerFile, out byte[]? timerData)) WriteFile(Path.Combine(savesDir, timerFile), timerData);
            }
            else WriteFile(Path.Combine(savesDir, sp.File), data);
            log.Add($"profile: {sp.File} taken from the pack ({sp.There})" + (kept != null ? $", this device's kept as before_sync/{Path.GetFileName(kept)}" : ""));
        }
        // the unlock marker is only ever added from a pack, never removed.
        if (p.HuntersUnlocked && !File.Exists(saves.UnlockMarkerPath))
        {
            Directory.CreateDirectory(savesDir);
            File.WriteAllBytes(saves.UnlockMarkerPath, Array.Empty<byte>());
            log.Add("profile: campaign hunters unlocked (from the pack)");
        }

        // after writing, the new local hashes become the baseline, so the saves just taken will
        // not read as changed here on the next import.
        if (profileDir != null) Remember(profileDir, savesDir);
        return log;
    }

    /// <summary>the in-game import restore format: before_sync\name_stamp.ext.</summary>
    public static string? KeepBeforeSync(string savesDir, string file, string stamp, bool move = false)
    {
        // returns null and does nothing when the file is absent; otherwise it returns the backup's
        // full path.
        string src = Path.Combine(savesDir, file);
        if (!File.Exists(src)) return null;
        string dir = Path.Combine(savesDir, BeforeSyncFolder);
        Directory.CreateDirectory(dir);
        string dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(file) + "_" + stamp + Path.GetExtension(file));
        // if campaign1.json with stamp S already has campaign1_S.json, the next backup becomes
        // campaign1_S~2.json, then ~3, and so on.
        for (int n = 2; File.Exists(dest); n++)
            dest = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(file)}_{stamp}~{n}{Path.GetExtension(file)}");
        if (move) File.Move(src, dest); else File.Copy(src, dest);
        return dest;
    }

    private static void WriteFile(string path, byte[] data)
    {
        // same temp-then-move pattern as Write, so a crash leaves either the old file or the new
        // one at path.
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// uppercase hex of SHA-256; Plan compares these strings directly, so both sides must come from
    /// this method.
    /// </summary>
    public static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    public static Dictionary<string, string> SaveHashes(string savesDir)
    {
        var d = new Dictionary<string, string>();
        foreach (var (file, _) in SaveFiles())
        {
            string path = Path.Combine(savesDir, file);
            // only existing files get a key, so a save missing at sync time has no baseline and a
            // later difference is a Conflict.
            if (File.Exists(path)) d[file] = Hash(File.ReadAllBytes(path));
        }
        return d;
    }

    /// <summary>everything a profile carries, hashed in a fixed order, for "anything changed here since".</summary>
    public static string ContentHash(HunterLicense license, RecompSettings settings, string savesDir)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // each part is prefixed with its name and byte length, for example "license:5:" before 5
        // bytes, so content can't slide from one part into the next and give the same hash.
        void Add(string name, byte[] data) { h.AppendData(Encoding.UTF8.GetBytes(name + ":" + data.Length + ":")); h.AppendData(data); }
        Add("license", Encoding.UTF8.GetBytes(license.PackJson()));
        Add("settings", Encoding.UTF8.GetBytes(ProfileSettingsKeys.Pick(settings)));
        foreach (var (file, slot) in SaveFiles())
        {
            string path = Path.Combine(savesDir, file);
            if (File.Exists(path)) Add(file, File.ReadAllBytes(path));
            string timerPath = slot > 0 ? SpeedrunFile.PathFor(savesDir, slot) : "";
            if (slot > 0 && File.Exists(timerPath)) Add(Path.GetFileName(timerPath), File.ReadAllBytes(timerPath));
        }
        var c = new CampaignSaves(savesDir);
        // always added as one byte, 0 or 1, so flipping the unlock state changes the hash.
        Add(UnlockMarker, new[] { (byte)(c.HuntersUnlocked() || File.Exists(c.UnlockMarkerPath) ? 1 : 0) });
        return Convert.ToHexString(h.GetHashAndReset());
    }

    public static Dictionary<string, string> LastSeen(string profileDir)
    {
        try
        {
            string path = Path.Combine(profileDir, SyncFile);
            if (!File.Exists(path)) return new Dictionary<string, string>();
            // a missing, unreadable or malformed sync file gives an empty baseline, which turns
            // every differing save into a Conflict rather than a silent Take.
            return JsonSerializer.Deserialize<ProfileSyncState>(File.ReadAllText(path), Options)?.Hashes ?? new Dictionary<string, string>();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { return new Dictionary<string, string>(); }
    }

    private static void Remember(string profileDir, string savesDir)
    {
        // overwrites the whole sync state with the current time and the hashes of the saves as
        // they are now.
        var state = new ProfileSyncState { SyncedUtc = DateTime.UtcNow, Hashes = SaveHashes(savesDir) };
        Directory.CreateDirectory(profileDir);
        WriteFile(Path.Combine(profileDir, SyncFile), JsonSerializer.SerializeToUtf8Bytes(state, Options));
    }

    /// <summary>
    /// shared by the manifest and the sync file: indented on write, property names matched without
    /// regard to case on read.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}

/// <summary>the shape of the profile file: a manifest that says what's in it.</summary>
public sealed class ProfileManifest
{
    /// <summary>
    /// Read refuses any pack whose value is not ProfilePack.Format.
    /// </summary>
    public string Format { get; set; } = "";
    /// <summary>
    /// Read refuses any value above ProfilePack.Version.
    /// </summary>
    public int Version { get; set; }
    public string App { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public string Device { get; set; } = "";
    public string Name { get; set; } = "";
    public int RankLevel { get; set; }
    public int RankPoints { get; set; }
    public int Matches { get; set; }
    public bool FirstHunt { get; set; }
    public bool HuntersUnlocked { get; set; }
    public List<ProfileSlot> Slots { get; set; } = new();
    /// <summary>
    /// names of what the pack holds: "license" and "settings" always, "saves" only when a slot or
    /// first hunt was packed.
    /// </summary>
    public List<string> Sections { get; set; } = new();
}

/// <summary>
/// display summary of one packed, readable campaign slot, as written into the manifest.
/// </summary>
public sealed class ProfileSlot
{
    public int Slot { get; set; }
    public int Percent { get; set; }
    public long PlaySeconds { get; set; }
    public DateTime SavedAtUtc { get; set; }
}

/// <summary>
/// contents of profile_sync.json; Hashes maps each save file name to its hex SHA-256.
/// </summary>
public sealed class ProfileSyncState
{
    public DateTime SyncedUtc { get; set; }
    public Dictionary<string, string> Hashes { get; set; } = new();
}

/// <summary>
/// Plan's decision for one packed save; Here and There are readable descriptions of this device's
/// copy and the pack's.
/// </summary>
public sealed class SlotPlan
{
    public string File { get; set; } = "";
    public int Slot { get; set; }
    public SlotAction Action { get; set; }
    /// <summary>
    /// what Apply acts on, together with Action; the player may set it for a Conflict.
    /// </summary>
    public bool UseIncoming { get; set; }
    public string Here { get; set; } = "";
    public string There { get; set; } = "";
}

public sealed class ProfileImport
{
    public ProfileManifest Manifest { get; set; } = new();
    public string? LicenseJson { get; set; }
    public string? SettingsJson { get; set; }
    /// <summary>
    /// keyed by file name, and holds the speedrunN.json timers as well as the saves.
    /// </summary>
    public Dictionary<string, byte[]> Saves { get; } = new();
    public bool HuntersUnlocked { get; set; }
    /// <summary>
    /// filled by Plan; empty until Plan runs, and Apply writes no saves without it.
    /// </summary>
    public List<SlotPlan> Slots { get; } = new();
}
