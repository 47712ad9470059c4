using System.Collections;
using System.Globalization;
using System.Text;

namespace MphRecomp.Import;

/// <summary>JSON written as python3's json.dumps writes it (ensure_ascii, floats by repr, ", " and ": " between
/// items), so the outputs compare equal to the reference's files.</summary>
public static class PyJson
{
    /// <summary>A JSON object whose keys keep their order.</summary>
    public sealed class Obj : List<KeyValuePair<string, object?>>
    {
        public void Add(string key, object? value) => Add(new KeyValuePair<string, object?>(key, value));
    }

    /// <summary>The value as json.dumps(value, indent=indent) gives it, with newline between lines.</summary>
    public static string Dump(object? value, int indent, string newline)
    {
        var sb = new StringBuilder();
        Write(sb, value, indent, newline, 0);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, object? value, int indent, string newline, int depth)
    {
        switch (value)
        {
            case null:
                sb.Append("null");
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            case string s:
                Text(sb, s);
                break;
            case float f:
                sb.Append(Float(f));
                break;
            case double d:
                sb.Append(Float(d));
                break;
            case decimal m:
                sb.Append(Float((double)m));
                break;
            case Obj o:
                Items(sb, '{', '}', o, (kv, d) => { Text(sb, kv.Key); sb.Append(": "); Write(sb, kv.Value, indent, newline, d); }, indent, newline, depth);
                break;
            case IEnumerable list:
                Items(sb, '[', ']', list.Cast<object?>().ToList(), (x, d) => Write(sb, x, indent, newline, d), indent, newline, depth);
                break;
            case IFormattable n:
                sb.Append(n.ToString(null, CultureInfo.InvariantCulture));
                break;
            default:
                throw new ArgumentException($"no JSON for {value.GetType().Name}");
        }
    }

    private static void Items<T>(StringBuilder sb, char open, char close, List<T> items, Action<T, int> write, int indent, string newline, int depth)
    {
        if (items.Count == 0)
        {
            sb.Append(open).Append(close);
            return;
        }
        sb.Append(open);
        for (var i = 0; i < items.Count; i++)
        {
            sb.Append(i == 0 ? "" : ",").Append(newline).Append(' ', indent * (depth + 1));
            write(items[i], depth + 1);
        }
        sb.Append(newline).Append(' ', indent * depth).Append(close);
    }

    private static void Text(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            sb.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                '\b' => "\\b",
                '\f' => "\\f",
                < ' ' or > '~' => $"\\u{(int)c:x4}",
                _ => c.ToString(),
            });
        }
        sb.Append('"');
    }

    // Python's float repr: the shortest digits that read back, positional from 1e-4 up to 1e16, else d.ddde±XX.
    private static string Float(double d)
    {
        if (double.IsNaN(d)) return "NaN";
        if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
        var r = d.ToString("R", CultureInfo.InvariantCulture);
        var sign = r.StartsWith('-') ? "-" : "";
        r = r.TrimStart('-');
        var e = r.IndexOf('E');
        var exp = e < 0 ? 0 : int.Parse(r[(e + 1)..], CultureInfo.InvariantCulture);
        var mantissa = e < 0 ? r : r[..e];
        var dot = mantissa.IndexOf('.');
        var digits = dot < 0 ? mantissa : mantissa.Remove(dot, 1);
        // where the decimal point falls after the first digit of digits
        var point = (dot < 0 ? mantissa.Length : dot) + exp;
        var lead = digits.Length - digits.TrimStart('0').Length;
        digits = digits.TrimStart('0').TrimEnd('0');
        point -= lead;
        if (digits.Length == 0) return sign + "0.0";
        var x = point - 1;
        if (x < -4 || x >= 16)
            return sign + digits[0] + (digits.Length > 1 ? "." + digits[1..] : "") + "e" + (x < 0 ? "-" : "+") + Math.Abs(x).ToString("00", CultureInfo.InvariantCulture);
        if (point <= 0) return sign + "0." + new string('0', -point) + digits;
        if (point >= digits.Length) return sign + digits + new string('0', point - digits.Length) + ".0";
        return sign + digits[..point] + "." + digits[point..];
    }
}
