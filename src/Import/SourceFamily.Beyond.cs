using MphRecomp.Import.Beyond;

namespace MphRecomp.Import;

public static partial class SourceFamily
{
    /// <summary>
    /// The Beyond archives' closure: the assets whose bytes or side data were read are taken
    /// whole, with their side data, and each asset's bytes are scanned for the ids of other
    /// assets in these or neighbouring archives, which are taken in turn.
    /// </summary>
    private static void CloseBeyond(IFileSource inner, Dictionary<string, RangeSet> reads, List<string> read, Stats st, CancellationToken ct)
    {
        var archives = new List<(string Path, BeyondArchive Pak)>();
        try
        {
            foreach (string p in Siblings(inner, read, "beyond"))
            {
                // An archive that fails to parse is dropped, and the rest are still used.
                try { archives.Add((p, new BeyondArchive(inner.OpenRead(p), p))); }
                catch (Exception e) when (e is IOException or InvalidDataException) { }
            }

            // Which archives hold each asset id.
            var all = new Dictionary<Guid, List<int>>();
            for (int i = 0; i < archives.Count; i++)
                foreach (Guid id in archives[i].Pak.Order)
                {
                    if (!all.TryGetValue(id, out var l))
                        all[id] = l = new List<int>(1);
                    l.Add(i);
                }

            var q = new Queue<(int Pak, Guid Id)>();
            var queued = new HashSet<(int, Guid)>();
            var touched = new HashSet<Guid>();
            for (int i = 0; i < archives.Count; i++)
            {
                // Only archives with range lists seed the queue.
                if (!reads.TryGetValue(archives[i].Path, out var set) || set == null)
                    continue;
                var ranges = set.Merged();
                foreach (Guid id in archives[i].Pak.Order)
                {
                    var e = archives[i].Pak.Entries[id];
                    bool hit = Overlaps(ranges, e.Offset, e.Offset + e.Size)
                        || e.HasSideData && Overlaps(ranges, e.SideOffset, e.SideOffset + e.SideSize);
                    if (hit && queued.Add((i, id)))
                    {
                        q.Enqueue((i, id));
                        touched.Add(id);
                    }
                }
            }

            int seeds = q.Count;
            var used = new HashSet<int>();
            while (q.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var (ni, id) = q.Dequeue();
                var pak = archives[ni].Pak;
                var e = pak.Entries[id];
                Of(reads, archives[ni].Path).Add(e.Offset, e.Size);
                if (e.HasSideData)
                    Of(reads, archives[ni].Path).Add(e.SideOffset, e.SideSize);
                used.Add(ni);
                st.Resources++;
                byte[] data;
                // An asset that cannot be read still counts its bytes, but its links are not
                // followed.
                try { data = pak.ReadAsset(e); }
                catch (Exception e2) when (e2 is InvalidDataException or IOException) { continue; }

                // Every byte offset is tried: any 16 bytes equal to a known id count as a link.
                for (int o = 0; o + 16 <= data.Length; o++)
                {
                    var v = new Guid(data.AsSpan(o, 16));
                    if (v == Guid.Empty || v == id || touched.Contains(v) || !all.TryGetValue(v, out var sets))
                        continue;
                    touched.Add(v);
                    int want = sets.Contains(ni) ? ni : sets[0];
                    if (queued.Add((want, v)))
                        q.Enqueue((want, v));
                }
            }
            st.Linked += st.Resources - seeds;

            // The header and the directory are counted for each archive the closure used.
            foreach (int i in used)
                Of(reads, archives[i].Path).Add(0, archives[i].Pak.DataOffset);
        }
        finally { foreach (var a in archives) a.Pak.Dispose(); }
    }
}
