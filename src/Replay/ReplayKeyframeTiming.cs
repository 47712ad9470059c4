using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MphRecomp.Campaign;

namespace MphRecomp.Replay;

// Measures what keeping one playback costs: stepping the match, taking snapshots, writing whole and delta
// keyframes, compressing them, and loading them back to check that the game goes on exactly from there.
public static class ReplayKeyframeTiming
{
    static double Avg(List<double> v) => v.Count == 0 ? 0 : v.Average();
    static double Max(List<double> v) => v.Count == 0 ? 0 : v.Max();
    /// <summary>
    /// Index is (int)(count * 0.99), clamped to the last, so under 100 samples this is the maximum;
    /// 200 samples give the second largest.
    /// </summary>
    static double P99(List<double> v) { if (v.Count == 0) return 0; var s = v.OrderBy(x => x).ToList(); return s[Math.Min(s.Count - 1, (int)(s.Count * 0.99))]; }

    static byte[] Brotli(byte[] data, CompressionLevel level)
    {
        using var ms = new MemoryStream();
        // The inner using disposes the Brotli stream before ToArray, which flushes the last block;
        // leaveOpen keeps the memory stream readable after that.
        using (var b = new BrotliStream(ms, level, true)) b.Write(data);
        return ms.ToArray();
    }

    // every: the keyframe interval in steps; keep: how many whole keyframes to hold for the load checks
    // (the one at the first interval is always there). Runs one whole match straight through, so run it
    // on a short one.
    public static string Run(ReplayFile file, int every, int keep, string label, Action<string> log)
    {
        string refusal = ReplayPlayer.CheckBeforeStart(file);
        if (refusal != null) return "refused: " + refusal;
        var player = new ReplayPlayer(file);
        var host = player.Start(false, 256, 192);
        try
        {
            if ((refusal = player.CheckAfterStart()) != null) return "refused: " + refusal;
            ReplayCheckpoints.SetUpOnce();
            var sw = Stopwatch.StartNew();
            var baseSnap = ReplayCheckpoints.KeyframeBase(host);
            double baseMs = sw.Elapsed.TotalMilliseconds;
            var writer = new SimSnapshot.KeyframeWriter(baseSnap);
            int n = file.Steps.Count;
            // about `keep` whole keyframes spread over the match, plus the one at the first interval
            int spacing = Math.Max(every, n / Math.Max(1, keep) / every * every);
            var simTimes = new List<double>(); var snapMs = new List<double>(); var fullMs = new List<double>();
            var deltaMs = new List<double>(); var compFull = new List<double>(); var compDelta = new List<double>();
            var rawFull = new List<double>(); var fastFull = new List<double>(); var rawDelta = new List<double>();
            var keepWhole = new Dictionary<int, byte[]>();
            var deltaChain = new List<(int Prev, int Step, byte[] Bytes)>(); int chainStart = -1, chainEnd = -1;
            // The first delta is taken against the base snapshot, so the delta chain has a known
            // start.
            var previous = baseSnap.Snap;
            SimSnapshot now;
            while (true)
            {
                // Ended is checked first so no input is consumed once the match is over.
                if (host.Ended || !player.TryNext(out var input)) break;
                sw.Restart(); host.Step(in input); simTimes.Add(sw.Elapsed.TotalMilliseconds);
                // Returning here still disposes the host through the finally.
                if (!player.Check(host.Scene)) return $"straight run differs at step {player.FailedAt}";
                int at = player.Position;
                if (at % every != 0) continue;
                sw.Restart(); now = SimSnapshot.Take(at, ReplayCheckpoints.Roots(host), previous); snapMs.Add(sw.Elapsed.TotalMilliseconds);
                sw.Restart(); byte[] full = writer.Write(now, null); fullMs.Add(sw.Elapsed.TotalMilliseconds);
                sw.Restart(); byte[] delta = writer.Write(now, previous); deltaMs.Add(sw.Elapsed.TotalMilliseconds);
                sw.Restart(); byte[] fc = Brotli(full, CompressionLevel.Fastest); compFull.Add(sw.Elapsed.TotalMilliseconds);
                byte[] dc = Brotli(delta, CompressionLevel.Fastest);
                rawFull.Add(full.Length); fastFull.Add(fc.Length); rawDelta.Add(delta.Length); compDelta.Add(dc.Length);
                // The keyframe at the first interval is kept even when keep is already reached, so
                // the dictionary can hold keep + 1 entries. The delta window opens at the first
                // kept keyframe and spans ten intervals.
                if (at == every || (at % spacing == 0 && keepWhole.Count < keep)) { keepWhole[at] = full; if (chainStart < 0) { chainStart = at; chainEnd = at + 10 * every; } }
                // Each delta is stored with the step it was taken against, so the chain applies in
                // order; with every = 60 and the window opened at 60, it holds steps 120 to 660.
                if (chainStart >= 0 && at > chainStart && at <= chainEnd) deltaChain.Add((previous.Step, at, delta));
                previous = now;
            }
            // Refused types are gathered during writing and checked once at the end, so any one of
            // them voids the whole run.
            if (writer.Refused.Count > 0) return "refused types: " + string.Join(", ", writer.Refused);
            int played = player.Position;
            double simTotal = simTimes.Sum();
            log($"[{label}] {file.Settings.Mode} in {file.Settings.Arena}, {file.Settings.Players.Count} players, {played} steps, every {every}");
            log($"[{label}] base {baseMs:0} ms ({baseSnap.ObjectCount} objects, {baseSnap.LeafCount} leaves)");
            log($"[{label}] sim ms/step avg {Avg(simTimes):0.000} p99 {P99(simTimes):0.00} max {Max(simTimes):0.0}");
            log($"[{label}] snapshot take ms avg {Avg(snapMs):0.0} max {Max(snapMs):0.0}");
            log($"[{label}] whole write ms avg {Avg(fullMs):0.0} max {Max(fullMs):0.0}; brotli fast ms avg {Avg(compFull):0.0}; " +
                $"KB raw {Avg(rawFull) / 1024:0} fast {Avg(fastFull) / 1024:0}");
            log($"[{label}] delta({every}) write ms avg {Avg(deltaMs):0.0} max {Max(deltaMs):0.0}; KB raw {Avg(rawDelta) / 1024:0} fast {Avg(compDelta) / 1024:0}");
            // What it costs to keep one playback: the match's own steps, the snapshots and deltas taken every
            // `every` steps, and a whole keyframe written and compressed every ten seconds.
            double perSecond = (60.0 * Avg(simTimes)) + (60.0 / every * (Avg(snapMs) + Avg(deltaMs))) + (0.1 * (Avg(fullMs) + Avg(compFull)));
            // 1000 ms is one core for one match second at 60 steps, so dividing by 10 gives a
            // percentage; 250 ms reads as 25%.
            log($"[{label}] shadow cost per match second: {perSecond:0} ms (= {perSecond / 10:0}% of one core at 1x; sim {60.0 * Avg(simTimes):0})");
            // A fixed seed makes the shuffled load order the same on every run.
            var rng = new Random(1);
            // reopen in no particular order: each whole, then stepping after it to make sure the extra data kept
            // lets the game go on exactly.
            var wholeLoad = new List<double>();
            int wholeSteps = 0;
            foreach (int at in keepWhole.Keys.OrderBy(_ => rng.Next()))
            {
                sw.Restart();
                string why = new SimSnapshot.KeyframeLoader(baseSnap, null).Load(keepWhole[at]);
                wholeLoad.Add(sw.Elapsed.TotalMilliseconds);
                if (why != null) return $"whole {at} refused: {why}";
                // Rewinding after the load puts the player's inputs and checks at the loaded step.
                player.Rewind(at);
                // Steps at most one interval past the keyframe and never past the recorded end.
                int until = Math.Min(n, at + every);
                while (player.Position < until && !host.Ended && player.TryNext(out var input)) { host.Step(in input); if (!player.Check(host.Scene)) return $"loaded whole {at}, differs at step {player.FailedAt}"; wholeSteps++; }
            }
            log($"[{label}] whole load x{wholeLoad.Count} ms first {wholeLoad[0]:0.0}, warm avg {Avg(wholeLoad.Skip(1).ToList()):0.0} max {Max(wholeLoad):0.0} " +
                $"(a fresh loader each; {wholeSteps} steps after exact)");
            // and the other shape of it: a loader built once and reused for every load, which is what a warm
            // cache would do instead of building a loader per open.
            var reusedLoader = new SimSnapshot.KeyframeLoader(baseSnap, null);
            var reused = new List<double>();
            foreach (int at in keepWhole.Keys.OrderBy(_ => rng.Next()))
            {
                sw.Restart(); string why = reusedLoader.Load(keepWhole[at]); reused.Add(sw.Elapsed.TotalMilliseconds);
                if (why != null) return $"whole {at} (reused loader) refused: {why}";
            }
            log($"[{label}] whole load, one loader reused: avg {Avg(reused):0.0} ms max {Max(reused):0.0}");
            // deltas in order after the first whole in that window, to step after
            if (deltaChain.Count > 0)
            {
                int first = keepWhole.Keys.Min();
                // The chain's whole keyframe is reloaded first, because each delta only holds
                // sense on top of the state before it.
                string why = reusedLoader.Load(keepWhole[first]); if (why != null) return "chain start refused: " + why;
                var deltaTimes = new List<double>();
                foreach (var (prev, at, bytes) in deltaChain) { sw.Restart(); why = reusedLoader.Load(bytes); deltaTimes.Add(sw.Elapsed.TotalMilliseconds); if (why != null) return $"delta {prev}->{at} refused: {why}"; }
                int last = deltaChain[^1].Step;
                // Steps after the last delta, so the check covers the state built by the whole
                // chain.
                player.Rewind(last); int until = Math.Min(n, last + every); int steps = 0;
                while (player.Position < until && !host.Ended && player.TryNext(out var input)) { host.Step(in input); if (!player.Check(host.Scene)) return $"after deltas to step {last}, differs at step {player.FailedAt}"; steps++; }
                log($"[{label}] delta load x{deltaTimes.Count} ms avg {Avg(deltaTimes):0.0} max {Max(deltaTimes):0.0}; whole {first} + {deltaChain.Count} deltas exact for {steps} steps after");
            }
            log($"[{label}] done, sim total {simTotal / 1000:0.0} s");
            return null;
        }
        finally { host.Dispose(); }
    }
}
