using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MphRecomp.Import.Retro3;

namespace MphRecomp.Import;

/// <summary>
/// Closes a set of read files over their resource links. Resources in the packages that were read are found by the
/// byte ranges read from them. Each resource's data is then scanned for ids of other resources in the same or
/// neighbouring packages, and whatever that reaches is added to the set.
///
/// Files this does not look inside are counted whole, so the result is an estimate of what a run needs from the
/// copied files, set against the whole length of those files.
/// </summary>
public static partial class SourceFamily
{
    /// <summary>Whether archives sniffed as "beyond" are closed over too.</summary>
    public static bool CloseBeyondArchives = false;

    public sealed class Stats
    {
        /// <summary>Bytes to read before this was applied.</summary>
        public long ReadBytes;
        /// <summary>After: the touched files plus what their links name that is in the copied files.</summary>
        public long FamilyBytes;
        /// <summary>The whole length of every file in the set.</summary>
        public long WholeBytes;
        /// <summary>Resources taken into the set.</summary>
        public int Resources;
        /// <summary>Of those, reached through another resource's references rather than read directly.</summary>
        public int Linked;
    }

    /// <summary>
    /// Expands a read-set over resource links, and returns it.
    /// </summary>
    /// <param name="reads">Path to ranges, as the wrapper collects them.</param>
    /// <param name="alsoKeep">Files to count whole even though nothing was read from them.</param>
    public static Stats Expand(IFileSource inner, Dictionary<string, RangeSet> reads, IEnumerable<string> alsoKeep, CancellationToken ct)
    {
        // Taken before alsoKeep and the closure add to reads.
        var st = new Stats { ReadBytes = Total(inner, reads) };
        foreach (var p in alsoKeep)
        {
            string c = Canon(inner, p);
            // A null range list means the file is counted whole. A kept file that is not in the
            // source is skipped.
            if (inner.Contains(c))
                reads[c] = null;
        }

        var pak3 = new List<string>();
        var beyond = new List<string>();
        // Everything else in the read-set that this does not look inside is counted whole.
        foreach (string p in reads.Keys.ToList())
        {
            // Already whole, so there is nothing to narrow down.
            if (reads[p] == null)
                continue;
            switch (Sniff(inner, p))
            {
                case "pak3": pak3.Add(p); break;
                case "beyond": beyond.Add(p); break;
                // Files of no known package kind are counted whole.
                default: reads[p] = null; break;
            }
        }
        if (pak3.Count > 0)
            ClosePak3(inner, reads, pak3, st, ct);
        // Unless the flag is set, "beyond" archives count only the ranges actually read.
        if (beyond.Count > 0 && CloseBeyondArchives)
            CloseBeyond(inner, reads, beyond, st, ct);

        st.FamilyBytes = Total(inner, reads);
        // Every key present in the source counts at full length, however little of it was read.
        st.WholeBytes = reads.Keys.Where(inner.Contains).Sum(inner.Length);
        return st;
    }

    // What the reads cost: a file without a range list costs its whole length.
    private static long Total(IFileSource inner, Dictionary<string, RangeSet> reads)
        => reads.Sum(kv => !inner.Contains(kv.Key) ? 0L : kv.Value == null ? inner.Length(kv.Key) : RangeSet.Total(kv.Value.Merged()));

    /// <summary>
    /// A read may name a file with other slashes or another case than the files on disk: the same file under two keys
    /// would make the reads come out larger than the whole.
    /// </summary>
    private static string Canon(IFileSource inner, string path)
    {
        path = path.Replace('\\', '/').TrimStart('/');
        // Gives back the source's own spelling when one matches, so each file gets only one key.
        return inner.Contains(path) ? inner.Paths.FirstOrDefault(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)) ?? path : path;
    }

    private static string Sniff(IFileSource inner, string path)
    {
        // Only .pak files holding the full 64-byte header are opened.
        if (!path.EndsWith(".pak", StringComparison.OrdinalIgnoreCase) || inner.Length(path) < 64)
            return "";
        using Stream s = inner.OpenRead(path);
        var buf = new byte[64];
        s.ReadExactly(buf);
        if (buf[0] == 'R' && buf[1] == 'F' && buf[2] == 'R' && buf[3] == 'M' && buf[20] == 'P' && buf[21] == 'A' && buf[22] == 'C' && buf[23] == 'K')
            return "beyond";
        // A pak3 is recognised by a big-endian first word of 2.
        return BinaryPrimitives.ReadUInt32BigEndian(buf) == 2 ? "pak3" : "";
    }

    private static List<string> Siblings(IFileSource inner, IEnumerable<string> read, string kind)
    {
        // Files of the same kind beside the ones read. Only directories the touched files sit in are looked in, or
        // the scan would open every file in the game.
        var dirs = new HashSet<string>(read.Select(p => p.Contains('/') ? p[..p.LastIndexOf('/')] : ""), StringComparer.OrdinalIgnoreCase);
        var found = new List<string>(read);
        foreach (string p in inner.Paths)
        {
            string d = p.Contains('/') ? p[..p.LastIndexOf('/')] : "";
            if (!dirs.Contains(d) || found.Contains(p, StringComparer.OrdinalIgnoreCase))
                continue;
            // A file that cannot be opened or sniffed is left out rather than stopping the scan.
            try { if (Sniff(inner, p) == kind) found.Add(p); }
            catch (Exception e) when (e is IOException or InvalidDataException) { }
        }
        // Ordinal order fixes the package indices, and so which package supplies a shared id, from
        // run to run.
        found.Sort(StringComparer.Ordinal);
        return found;
    }

    private static RangeSet Of(Dictionary<string, RangeSet> reads, string path)
    {
        // A file already counted whole gets a throwaway set, so it stays whole.
        if (!reads.TryGetValue(path, out var r) || r == null)
        {
            // Already counted whole: what is added to it changes nothing.
            if (reads.ContainsKey(path))
                return new RangeSet();
            r = new RangeSet();
            reads[path] = r;
        }
        return r;
    }

    // Binary search over sorted, merged ranges for one that meets [start, end).
    private static bool Overlaps(List<(long, long)> ranges, long start, long end)
    {
        int lo = 0, hi = ranges.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // Ranges are half-open, so a range ending exactly at start does not meet it.
            if (ranges[mid].Item2 <= start) lo = mid + 1;
            else if (ranges[mid].Item1 >= end) hi = mid - 1;
            else return true;
        }
        return false;
    }

    private static void ClosePak3(IFileSource inner, Dictionary<string, RangeSet> reads, List<string> read, Stats st, CancellationToken ct)
    {
        var pkgs = new List<(string Path, Pak3 Pak)>();
        try
        {
            foreach (string p in Siblings(inner, read, "pak3"))
            {
                // A package that fails to parse is dropped, and the rest are still used.
                try { pkgs.Add((p, new Pak3(inner.OpenRead(p), p, false))); }
                catch (Exception e) when (e is IOException or InvalidDataException) { }
            }

            // Which packages hold each resource id.
            var all = new Dictionary<ulong, List<int>>();
            for (int i = 0; i < pkgs.Count; i++)
                foreach (ulong id in pkgs[i].Pak.Order)
                {
                    // The index lists grow in ascending package order, so sets[0] is the first
                    // package in sorted order.
                    if (!all.TryGetValue(id, out var l))
                        all[id] = l = new List<int>(1);
                    l.Add(i);
                }

            var q = new Queue<(int Pkg, ulong Id)>();
            var queued = new HashSet<(int, ulong)>();
            var touched = new HashSet<ulong>();
            for (int i = 0; i < pkgs.Count; i++)
            {
                // Only packages with range lists seed the queue. Whole or unread siblings are
                // reached only through links.
                if (!reads.TryGetValue(pkgs[i].Path, out var set) || set == null)
                    continue;
                var ranges = set.Merged();
                var pak = pkgs[i].Pak;
                foreach (ulong id in pak.Order)
                {
                    var e = pak.Resources[id];
                    long abs = pak.DataOffset + e.Offset;
                    // A resource is a seed if any byte read falls inside its data. queued stops it
                    // being queued twice.
                    if (Overlaps(ranges, abs, abs + e.Size) && queued.Add((i, id)))
                    {
                        q.Enqueue((i, id));
                        touched.Add(id);
                    }
                }
            }

            // Seeds are counted before the loop, so the resources beyond them are the linked ones.
            int seeds = q.Count;
            var used = new HashSet<int>();
            while (q.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var (ni, id) = q.Dequeue();
                var pak = pkgs[ni].Pak;
                var e = pak.Resources[id];
                // The whole resource is counted even if only part of it was read.
                Of(reads, pkgs[ni].Path).Add(pak.DataOffset + e.Offset, e.Size);
                used.Add(ni);
                st.Resources++;
                byte[] data;
                // A resource that cannot be decoded still counts its bytes, but its links are not
                // followed.
                try { data = pak.Get(id); }
                catch (Exception e2) when (e2 is InvalidDataException or IOException or IndexOutOfRangeException or ArgumentException)
                {
                    continue; // not one it can read
                }

                // Every byte offset is tried, not only aligned ones. Any 8 bytes equal to a known
                // id count as a link, so a chance match can only enlarge the estimate.
                for (int o = 0; o + 8 <= data.Length; o++)
                {
                    ulong v = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(o));
                    // Ids 0 and all-ones are passed over. touched keeps each id to one visit
                    // across all packages.
                    if (v == 0 || v == ulong.MaxValue || v == id || touched.Contains(v) || !all.TryGetValue(v, out var sets))
                        continue;
                    // Taken from this package where it has the resource, else from the first one that keeps it.
                    touched.Add(v);
                    int want = sets.Contains(ni) ? ni : sets[0];
                    if (queued.Add((want, v)))
                        q.Enqueue((want, v));
                }
            }
            st.Linked += st.Resources - seeds;

            // Everything ahead of the data section is counted for each package the closure used.
            foreach (int i in used)
                Of(reads, pkgs[i].Path).Add(0, pkgs[i].Pak.DataOffset);
        }
        finally { foreach (var p in pkgs) p.Pak.Dispose(); }
    }
}
