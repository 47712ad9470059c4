using System.Globalization;
using OpenTK.Mathematics;

namespace MphRecomp.Anim;

/// <summary>
/// A trophy's landmarks, the sidecar next to its DAE: one row a landmark, its name and its x, y and z in trophy space
/// ("Head_1 0 1.6 0", "Head_1.center …", "Head_1.fwd …"); blank rows and rows from '#' are skipped.
/// </summary>
public sealed class TrophyLandmarks
{
    public readonly Dictionary<string, Vector3> Joints = new(StringComparer.Ordinal);

    public static string PathFor(string daePath) => Path.ChangeExtension(daePath, ".landmarks.txt");

    /// <summary>Throws FormatException on a row that is not a name and three numbers.</summary>
    public static TrophyLandmarks Load(string path)
    {
        var marks = new TrophyLandmarks();
        foreach (string line in File.ReadAllLines(path))
        {
            string row = line.Trim();
            if (row.Length == 0 || row[0] == '#')
                continue;
            string[] t = row.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length != 4)
                throw new FormatException($"{path}: '{row}' is not a name and x, y, z");
            marks.Joints[t[0]] = new Vector3(F(t[1]), F(t[2]), F(t[3]));
        }
        return marks;
    }

    private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
