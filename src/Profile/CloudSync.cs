using MphRecomp.Config;
using MphRecomp.Frontend;
using MphRecomp.Online;

namespace MphRecomp.Profile;

/// <summary>
/// Keeps the player's profile on the hub they are signed in to: after each change worth carrying, the profile pack
/// (the licence, the settings and the saves) is sealed under the player's identity and put there, within
/// CloudSaveRules; at sign-in the newest one is got, opened and brought in with ProfilePack.Read/Plan/Apply. None is
/// set unless the settings turn cloud save on and the hub supports it.
/// </summary>
public sealed class CloudSync(OnlineClient client, OnlineIdentity identity, string dataDir, string appVersion)
{
    public static CloudSync? Current { get; set; }

    /// <summary>When this game last put a pack, for the gap and the daily ceiling.</summary>
    private static readonly List<DateTime> s_puts = new();

    private readonly string _savesDir = Path.Combine(dataDir, "saves");
    /// <summary>The revision on the hub that the next put stacks on.</summary>
    private long _rev;

    /// <summary>The newest pack on the hub, opened; null when there is none or it doesn't open for this player.</summary>
    public async Task<ProfileImport?> GetAsync()
    {
        CloudSaveMsg got = await client.RequestAsync<CloudSaveMsg>(new CloudGetReq());
        _rev = got.Rev;
        byte[] blob = Convert.FromBase64String(got.Blob);
        if (blob.Length == 0)
            return null;
        if (!CloudSaveRules.LooksSealed(blob) || CloudSeal.Open(identity, blob) is not { } plain)
        {
            Console.Error.WriteLine($"cloud save: revision {got.Rev} doesn't open for this player: left out");
            return null;
        }
        return ProfilePack.Read(new MemoryStream(plain));
    }

    /// <summary>
    /// Brings a got pack in (the saves this device left unchanged, the licence merged, the settings taken and written
    /// back), and keeps the licence's device tag, which the packs put from here carry, so that a merge counts this
    /// device's share once.
    /// </summary>
    public List<string> Take(ProfileImport? pack, HunterLicense license, RecompSettings settings)
    {
        license.EnsureProfileDevice();
        List<string> log = [];
        if (pack != null)
        {
            ProfilePack.Plan(pack, _savesDir, dataDir);
            log = ProfilePack.Apply(pack, license, settings, _savesDir, dataDir);
            settings.Save(Path.Combine(dataDir, Program.SettingsFile));
        }
        license.Save(dataDir);
        log.ForEach(line => Console.Error.WriteLine("cloud save: " + line));
        return log;
    }

    /// <summary>Puts the pack, unless the rules hold it back; the reason is what changed ("match", …), for the log.</summary>
    public void Push(string reason)
    {
        HunterLicense license = HunterLicense.Load(dataDir);
        RecompSettings settings = RecompSettings.Load(Path.Combine(dataDir, Program.SettingsFile));
        var pack = new MemoryStream();
        ProfilePack.WriteTo(pack, license, settings, _savesDir, appVersion);
        byte[] blob = CloudSeal.Seal(identity, pack.ToArray());
        DateTime now = DateTime.UtcNow;
        string? held;
        lock (s_puts)
        {
            s_puts.RemoveAll(at => now - at > TimeSpan.FromDays(1));
            held = license.Matches < CloudSaveRules.MinMatches ? "no match played yet"
                : blob.Length > CloudSaveRules.MaxBlob ? $"{blob.Length} bytes is over {CloudSaveRules.MaxBlob}"
                : s_puts.Count > 0 && now - s_puts[^1] < TimeSpan.FromSeconds(CloudSaveRules.PutGapSeconds) ? "the last put was too recent"
                : s_puts.Count >= CloudSaveRules.PutsPerDay ? "today's puts are used up" : null;
            if (held == null)
                s_puts.Add(now);
        }
        if (held != null)
        {
            Console.Error.WriteLine($"cloud save ({reason}): not put: {held}");
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                CloudPutMsg put = await client.RequestAsync<CloudPutMsg>(new CloudPutReq { BaseRev = _rev, Blob = Convert.ToBase64String(blob) });
                if (put.Done)
                    _rev = put.Rev;
                Console.Error.WriteLine(put.Done ? $"cloud save ({reason}): put, revision {put.Rev}"
                    : $"cloud save ({reason}): not put: the hub has a newer revision ({put.Rev})");
            }
            catch (OnlineException e)
            {
                Console.Error.WriteLine($"cloud save ({reason}): not put: {e.Message}");
            }
        });
    }
}
