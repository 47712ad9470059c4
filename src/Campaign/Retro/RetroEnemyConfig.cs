using System.Buffers.Binary;
using System.Globalization;
using MphRecomp.Import.Retro;

namespace MphRecomp.Campaign.Retro;

// One extracted enemy, read back out of its content dir: enemy.cfg (type, area, instance, FSM and gib
// ids, and the flat property table of raw values by path) plus state.fsm2, its FSM2 when it has one.
public sealed class RetroEnemyConfig
{
    public string Dir = "", Type = "";
    public uint Area, Instance, FsmId, Gib;
    public Fsm? Fsm;      // null when the enemy shipped no FSM2

    /// <summary>
    /// Property paths are case-sensitive, unlike the enemy-name cache.
    /// </summary>
    private readonly Dictionary<string, byte[]> _props = new(StringComparer.Ordinal);

    public static bool Exists(string dir) => File.Exists(Path.Combine(dir, "enemy.cfg"));

    /// <summary>
    /// Each line is "key value...". Unknown keys and lines with one field are skipped, and a
    /// repeated key keeps its last value.
    /// </summary>
    public static RetroEnemyConfig Load(string dir)
    {
        var c = new RetroEnemyConfig { Dir = dir };
        foreach (string line in File.ReadAllLines(Path.Combine(dir, "enemy.cfg")))
        {
            string t = line.Trim();
            if (t.Length == 0 || t[0] == '#')
                continue;
            string[] f = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 2)
                continue;
            switch (f[0])
            {
                case "type": c.Type = f[1]; break;
                // Plain hex without a "0x" prefix: "1A" is 26. Anything else throws out of Load.
                case "area": c.Area = Hex(f[1]); break;
                case "instance": c.Instance = Hex(f[1]); break;
                case "fsm": c.FsmId = Hex(f[1]); break;
                case "gib": c.Gib = Hex(f[1]); break;
                case "p":
                    // a value is its raw bytes in hex; none given is empty
                    c._props[f[1]] = f.Length > 2 ? Convert.FromHexString(f[2]) : [];
                    break;
            }
        }
        string fsm = Path.Combine(dir, "state.fsm2");
        if (File.Exists(fsm))
            c.Fsm = Fsm.Load(File.ReadAllBytes(fsm));
        return c;
    }

    private static uint Hex(string s)
        => uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    // --- the flat-propname reads. Values are stored big-endian, exactly as the game stored them. ---

    public bool Has(string path) => _props.ContainsKey(path);

    public float F32(string path, float fallback)
    {
        byte[]? b;
        // Only exactly 4 bytes are read, and any other length, empty included, gives the fallback.
        // "3F800000" reads as 1.0.
        return _props.TryGetValue(path, out b) && b!.Length == 4
            ? BinaryPrimitives.ReadSingleBigEndian(b) : fallback;
    }

    public uint U32(string path, uint fallback)
    {
        byte[]? b;
        return _props.TryGetValue(path, out b) && b!.Length == 4
            ? BinaryPrimitives.ReadUInt32BigEndian(b) : fallback;
    }

    /// <summary>
    /// Same bits read as signed: "FFFFFFFF" is -1.
    /// </summary>
    public int I32(string path, int fallback) => (int)U32(path, (uint)fallback);

    public int Count => _props.Count;
}
