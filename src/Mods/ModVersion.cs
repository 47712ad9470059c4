/*
 * Parses and compares dotted versions and dependency references for mod manifests. Compare looks
 * only at the first three numeric parts. ParseRef splits a reference into a mod Id and a list of
 * comparators, and Satisfies requires every comparator to hold.
 */
using System.Globalization;

namespace MphRecomp.Mods;

// Dotted numeric versions; "1.3" means 1.3.0.
public static class ModVersion
{
    public static int Compare(string a, string b)
    {
        int[] x = Parts(a), y = Parts(b);
        for (int i = 0; i < 3; i++) if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        return 0;
    }
    // "1.3.2-beta+x" still counts as 1.3.2.
    private static int[] Parts(string v)
    {
        var p = new int[3];
        string[] t = v.Split(new[] { '-', '+' })[0].Trim().TrimStart('v', 'V').Split('.');
        // A part that is not plain digits reads as 0, so "1.x" compares as 1.0.0.
        for (int i = 0; i < 3 && i < t.Length; i++) int.TryParse(t[i], NumberStyles.None, CultureInfo.InvariantCulture, out p[i]);
        return p;
    }
    // "cap>=1.0 <2.0" -> ("cap", [(>=,1.0),(<,2.0)]). Returns null on a ref with no name or a malformed comparator.
    public static (string ModId, List<(string Op, string Version)> Constraints)? ParseRef(string text)
    {
        string t = text.Trim();
        int idx = t.IndexOfAny(new[] { '<', '>', '=', ' ', ',' });
        string id = idx < 0 ? t : t[..idx];
        if (id.Length == 0) return null;
        var cs = new List<(string, string)>();
        if (idx >= 0)
        {
            foreach (string c in t[idx..].Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Two-character operators are checked first, so ">=1.0" is not read as ">" with
                // the version "=1.0". A lone ">=" token has no version and fails.
                string op = c.StartsWith(">=") || c.StartsWith("<=") || c.StartsWith("==") ? c[..2] : c.StartsWith(">") || c.StartsWith("<") || c.StartsWith("=") ? c[..1] : "";
                string ver = c[op.Length..];
                if (op.Length == 0 || ver.Length == 0) return null;
                cs.Add((op == "==" ? "=" : op, ver));
            }
        }
        return (id, cs);
    }
    public static bool Satisfies(string version, List<(string Op, string Version)> constraints)
    {
        // An empty list is satisfied by any version.
        foreach ((string op, string v) in constraints)
        {
            int c = Compare(version, v);
            bool ok = op switch { ">=" => c >= 0, ">" => c > 0, "<=" => c <= 0, "<" => c < 0, _ => c == 0 };
            if (!ok) return false;
        }
        return true;
    }
    public static string Describe(List<(string Op, string Version)> constraints) => string.Join(" ", constraints.ConvertAll(c => c.Op + c.Version));
}
