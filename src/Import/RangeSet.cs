using System.Collections.Generic;
using System.Linq;

namespace MphRecomp.Import;

/// <summary>
/// The byte ranges read from one file. Ranges may be added from several threads; Merged gives them sorted, with
/// overlapping and touching ranges joined.
/// </summary>
public sealed class RangeSet
{
    private readonly List<(long Start, long End)> _r = new();

    public void Add(long start, long length)
    {
        // Zero or negative lengths are ignored.
        if (length <= 0)
            return;
        long end = start + length;
        lock (_r)
        {
            // Reads often run on from the last one: a read that starts in or at the end of the last range only needs
            // that one to grow.
            if (_r.Count > 0)
            {
                var (rs, re) = _r[^1];
                // Only the last range is checked. With last (100,200), Add(150,100) makes
                // (100,250). A read that meets an earlier range is appended and joined in Merged.
                if (start >= rs && start <= re)
                {
                    if (end > re)
                        _r[^1] = (rs, end);
                    return;
                }
            }
            _r.Add((start, end));
        }
    }

    public void AddAll(IEnumerable<(long Start, long End)> ranges)
    {
        foreach (var (s, e) in ranges)
            Add(s, e - s);
    }

    public List<(long Start, long End)> Merged()
    {
        List<(long Start, long End)> copy;
        lock (_r)
        {
            // Copied under the lock, so sorting and merging do not block Add.
            copy = _r.ToList();
        }
        copy.Sort((a, b) => a.Start.CompareTo(b.Start));
        var outp = new List<(long Start, long End)>();
        foreach (var (s, e) in copy)
        {
            // Touching ranges are joined too: (0,10) and (10,20) give (0,20).
            if (outp.Count > 0 && s <= outp[^1].End)
            {
                if (e > outp[^1].End)
                    outp[^1] = (outp[^1].Start, e);
            }
            else
            {
                outp.Add((s, e));
            }
        }
        return outp;
    }

    public static long Total(List<(long Start, long End)> ranges) => ranges.Sum(r => r.End - r.Start);
}
