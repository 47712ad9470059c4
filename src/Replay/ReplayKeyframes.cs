using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MphRecomp.Campaign;

namespace MphRecomp.Replay;

/// <summary>A prepared replay's keyframes, loaded into this process at
/// whole-second steps. The first frame that fails to load turns the sidecar
/// off for the rest of the process.</summary>
public sealed class ReplayKeyframes : IDisposable
{
    private readonly SimSnapshot.KeyframeBase _base;
    /// <summary>Replaced when the prepared sidecar started its match differently
    /// and its frames were matched to this process's walk by name.</summary>
    private SimSnapshot.KeyframeLoader _loader;
    private readonly string _path;
    private readonly ReplayFile? _file;
    private readonly ulong[]? _prefixes;
    private KeyframeSidecar? _sidecar;

    /// <summary>Set once a frame failed to load or the sidecar couldn't be
    /// matched to this process; no frames are offered after that.</summary>
    public bool Broken { get; private set; }

    public double LastLoadMs { get; private set; }

    /// <summary>Why the keyframes were turned off.</summary>
    public string? LastRefusal { get; private set; }

    /// <summary>Set once the prepared sidecar's walk differed from this
    /// viewer's and per-name keyframe offsets were computed instead: says what
    /// the machinery found to differ, since otherwise the replay just plays.</summary>
    public string? MatchedByName { get; private set; }

    /// <param name="path">the keyframe sidecar.</param>
    /// <param name="file">the replay the sidecar belongs to, whose prefixes pick
    /// its frames; <c>null</c> to take the latest frame at each step.</param>
    public ReplayKeyframes(CampaignHost host, string path, ReplayFile? file = null)
    {
        _file = file;
        // The prefixes are computed once here rather than for each frame asked for.
        _prefixes = file is null ? null : ReplayPrep.PrefixHashes(file);
        _base = ReplayCheckpoints.KeyframeBase(host);
        // The loader has no map until the sidecar turns out to need one.
        _loader = new(_base, null);
        _path = path;
    }

    private KeyframeSidecar? Sidecar()
    {
        if (Broken)
            return null;
        if (_sidecar is null)
        {
            // Open returns null while there is no sidecar yet. _sidecar then stays null and the
            // next call tries again.
            _sidecar = KeyframeSidecar.Open(_path);
            // The walks are compared only when the sidecar is first opened.
            if (_sidecar is not null
                && (_sidecar.ObjectCount != _base.ObjectCount || _sidecar.LeafCount != _base.LeafCount
                    || _sidecar.Signature != _base.Signature))
            {
                string differs = $"objects {_sidecar.ObjectCount} / {_base.ObjectCount}, "
                    + $"leaves {_sidecar.LeafCount} / {_base.LeafCount}";
                // The prepared walk differs from this process's: its frames can
                // still be used if the walk's names match.
                string? why;
                SimSnapshot.KeyframeMap? map;
                var stopwatch = Stopwatch.StartNew();
                if (_sidecar.Identity is null)
                {
                    map = null;
                    why = "no walk names in the sidecar";
                }
                else
                    (map, why) = SimSnapshot.KeyframeMap.Build(_sidecar.Identity, _base);
                if (map is null)
                {
                    // Break disposes and clears the sidecar, so the return below gives null.
                    Break("the prepared match started differently (" + differs + ") and couldn't be "
                        + "matched: " + why + WalkDiff());
                }
                else
                {
                    _loader = new(_base, map);
                    MatchedByName = $"the prepared walk differs ({differs}); matched by name in "
                        + $"{stopwatch.Elapsed.TotalMilliseconds:0} ms: {map.Summary}";
                }
                // The walk file is kept here, since the walks differ.
                return _sidecar;
            }
            // The walk file is only needed to compare walks that differ.
            if (_sidecar != null)
            {
                try
                {
                    File.Delete(WalkPath(_path));
                }
                catch (IOException)
                {
                }
            }
        }
        else
            _sidecar.Refresh();
        return _sidecar;
    }

    /// <summary>The last step at or before <paramref name="target"/> with a frame
    /// that can be loaded, or -1.</summary>
    public int Before(int target) => Broken ? -1 : Sidecar()?.Before(target, _prefixes) ?? -1;

    /// <summary>Whether the sidecar has frames for the whole replay.</summary>
    public bool Complete
    {
        get
        {
            KeyframeSidecar? sidecar = Sidecar();
            if (sidecar is null)
                return false;
            // _prefixes is set whenever _file is.
            return _file is null ? sidecar.Complete : sidecar.Covers(_file, _prefixes!);
        }
    }

    public int LastStep => Sidecar()?.LastStep ?? -1;

    /// <summary>Where the walk a sidecar's frames were taken against is written,
    /// for comparing with a viewer's own when the two differ.</summary>
    public static string WalkPath(string sidecar) => sidecar + ".walk";

    public static void WriteWalk(string sidecar, SimSnapshot.KeyframeBase kbase)
    {
        try { File.WriteAllLines(WalkPath(sidecar), kbase.Describe()); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>What this process's walk recorded against the prepared one's,
    /// for when the frames couldn't be matched: this viewer's walk is written
    /// beside the sidecar and the first differing lines are listed.</summary>
    private string WalkDiff()
    {
        try
        {
            var ours = _base.Describe().ToArray();
            File.WriteAllLines(_path + ".walk-viewer", ours);
            string path = WalkPath(_path);
            if (!File.Exists(path))
                return "; (no prepared walk to compare)";
            string[] theirs = File.ReadAllLines(path);
            var sb = new StringBuilder();
            int shown = 0, differing = 0;
            // Lines are compared by position; every difference is counted, but only the first 12
            // are shown.
            for (int i = 0; i < Math.Max(ours.Length, theirs.Length); i++)
            {
                string? a = i < theirs.Length ? theirs[i] : null;
                string? b = i < ours.Length ? ours[i] : null;
                if (a != b)
                {
                    differing++;
                    if (shown++ < 12)
                        sb.Append($"\n  prepared: {a ?? "(none)"}\n  viewer:   {b ?? "(none)"}");
                }
            }
            // Lines starting with "s " are also compared as sets, listing up to six from each
            // side.
            var theirNames = theirs.Where(l => l.StartsWith("s ")).ToHashSet();
            var ourNames = ours.Where(l => l.StartsWith("s ")).ToHashSet();
            foreach (var missing in theirNames.Except(ourNames).Take(6))
                sb.Append($"\n  prepared only: {missing}");
            foreach (var extra in ourNames.Except(theirNames).Take(6))
                sb.Append($"\n  viewer only:   {extra}");
            return $"; {differing} walk lines differ (walks: {path}, {_path}.walk-viewer):" + sb;
        }
        catch (Exception x)
        {
            // A failure here becomes part of the reason text instead of throwing out of the break.
            return "; (walk diff failed: " + x.Message + ")";
        }
    }

    /// <summary>Turns the prepared keyframes off for this process after one of them
    /// said something that can't be an accident: the caller said why, and keeps its
    /// own replay on playing from the frames instead.</summary>
    public void Break(string why)
    {
        Broken = true;
        LastRefusal = why;
        _sidecar?.Dispose();
        _sidecar = null;
    }

    public bool Load(int step)
    {
        KeyframeSidecar? sidecar = Sidecar();
        if (Broken || sidecar is null)
            return false;
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The anchor's frame goes first: the frame at the step is taken
            // against it.
            int anchorStep = sidecar.AnchorOf(step, _prefixes);
            if (anchorStep >= 0)
            {
                string? why = _loader.Load(sidecar.Read(anchorStep, _prefixes));
                if (why is not null)
                {
                    // One refused frame turns off every later load, not just this one.
                    Break(why);
                    return false;
                }
            }
            string? stepWhy = _loader.Load(sidecar.Read(step, _prefixes));
            if (stepWhy is not null)
            {
                Break(stepWhy);
                return false;
            }
        }
        catch (Exception x)
        {
            Break(x.GetType().Name + ": " + x.Message);
            return false;
        }
        // This is set only after a load that succeeded.
        LastLoadMs = stopwatch.Elapsed.TotalMilliseconds;
        return true;
    }

    public void Dispose() => _sidecar?.Dispose();
}
