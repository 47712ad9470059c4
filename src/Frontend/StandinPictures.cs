using System.Runtime.CompilerServices;
using MphRead;
using MphRead.Entities;
using MphRecomp.Multiplayer;
using OpenTK.Mathematics;

namespace MphRecomp.Frontend;

// Portraits for the stand-in skins that have no portrait file of their own: the trooper colourways and the low Dark Samus. The model is posed, lit by two fixed lights and rasterised in software, once whole and once around its head. The menu art is drawn the same way, framed on a hunter's head.
public static partial class StandinPictures
{
    public const string Stamp = "standin1";
    public const float LiftFloor = 0.70f;
    private const int Super = 3; // supersample factor
    private const float HeadScale = 1.6f; // portrait zoom: a little more of the head than the box around its vertices
    public const string MenuArtStamp = "ds4";
    /// <summary>
    /// These two equal MenuArt's default spanShare and headAt.
    /// </summary>
    public const float MenuArtSpan = 0.5f;
    public const float MenuArtHeadAt = 0.12f;

    // The hunters the menu art can show under `ds:`.
    public static readonly MphRead.Hunter[] MenuArtHunters =
    {
        MphRead.Hunter.Kanden, MphRead.Hunter.Spire, MphRead.Hunter.Trace, MphRead.Hunter.Noxus, MphRead.Hunter.Sylux,
        MphRead.Hunter.Weavel
    };
    public static ValueTuple<Vector3, float, Vector3, Vector3> LastHead; // the world-space head position and size the last Render or MenuArt used, and the body's own low and high points
    private const float FovY = 30.0f;

    private static readonly Vector3 Light0Dir = new Vector3(0.45f, -0.55f, -0.70f).Normalized();
    private static readonly Vector3 Light0Color = new Vector3(1.0f, 1.0f, 1.0f);
    private static readonly Vector3 Light1Dir = new Vector3(-0.6f, 0.2f, -0.75f).Normalized();
    private static readonly Vector3 Light1Color = new Vector3(0.45f, 0.45f, 0.5f);

    // A skin's settings: the model it is drawn from, the hunter whose scale it takes, its look, and whether it is drawn in the float pose.
    public static ValueTuple<string, MphRead.Hunter, Multiplayer.LookAlikes.Look, bool>? Of(string skin)
    {
        // Matching ignores case; a null or unknown skin falls to the default arm and gives null.
        return skin?.ToLowerInvariant() switch
        {
            "mp1powertrooper" => ("Weavel_lod0", MphRead.Hunter.Weavel, Multiplayer.LookAlikes.Look.PowerTrooper, false),
            "mp1icetrooper" => ("Weavel_lod0", MphRead.Hunter.Weavel, Multiplayer.LookAlikes.Look.IceTrooper, false),
            "mp1wavetrooper" => ("Weavel_lod0", MphRead.Hunter.Weavel, Multiplayer.LookAlikes.Look.WaveTrooper, false),
            "mp1plasmatrooper" => ("Weavel_lod0", MphRead.Hunter.Weavel, Multiplayer.LookAlikes.Look.PlasmaTrooper, false),
            "darksamusstandin" => (DarkSamusStandin.ModelNames[0], MphRead.Hunter.Samus, Multiplayer.LookAlikes.Look.None, true),
            _ => null,
        };
    }

    // Loads the skin's model, or null when the skin has none, the stand-in is not available or the load fails.
    public static MphRead.Model? Load(string skin)
    {
        if (Of(skin) is not (string model, _, _, bool shared) || (shared && !DarkSamusStandin.Available))
        {
            return null;
        }

        try
        {
            return Read.GetModelInstance(model, false, default(MetaDir), true).Model;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"stand-in picture: {skin}: {e.Message}");
            return null;
        }
    }

    public static ValueTuple<byte[], byte[]>? Draw(MphRead.Model model, string skin)
    {
        // The skin must be one Of knows, or Value throws InvalidOperationException.
        var (_, rig, look, floatPose) = Of(skin)!.Value;
        // Despite its name this holds both pictures: Item1 the whole body, Item2 the head
        // close-up.
        var head = Render(model, rig, look, floatPose, clip: 8, frame: 0); // frame 0 of clip 8
        var body = head.Item1;
        var pixels = head.Item2;
        CharacterPictures.Lift(body, LiftFloor);
        CharacterPictures.Lift(pixels, LiftFloor);
        return (body, pixels);
    }

    // One skin's body and head in a picked palette, framed as the portraits are.
    public static ValueTuple<byte[], byte[]> DrawColour(MphRead.Model model, MphRead.Hunter rig, bool floatPose, int recolor)
    {
        var (body, head) = Render(model, rig, Multiplayer.LookAlikes.Look.None, floatPose, clip: 8, frame: 0, recolor: recolor);
        CharacterPictures.Lift(body, LiftFloor);
        CharacterPictures.Lift(head, LiftFloor);
        return (body, head);
    }

    // The menu art takes its skins by id: `ds:` followed by one of the menu art hunters, or the bare Dark Samus stand-in id.
    public const string MenuArtPrefix = "ds:";

    public static string MenuArtId(MphRead.Hunter hunter)
    {
        return MenuArtPrefix + hunter;
    }

    public static MphRead.Hunter? MenuArtHunter(string id)
    {
        return MenuArtOf(id) is not ValueTuple<string, MphRead.Hunter>(_, MphRead.Hunter hunter) || !id.StartsWith(MenuArtPrefix, StringComparison.OrdinalIgnoreCase) ? null : hunter;
    }

    public static string? MenuArtLabel(string id)
    {
        if (MenuArtHunter(id) is MphRead.Hunter hunter)
        {
            return hunter.ToString().ToUpperInvariant();
        }
        return string.Equals(id, "DarkSamusStandin", StringComparison.OrdinalIgnoreCase) ? Characters.Label(id) : null;
    }

    // The short tag for an id: the hunter's first three letters under `ds:`, or a fixed tag for the bare stand-in.
    public static string? MenuArtValue(string id)
    {
        if (MenuArtHunter(id) is MphRead.Hunter hunter)
        {
            // Only hunters from MenuArtHunters reach here, and all have at least five letters, so
            // the slice cannot run short: "ds:sylux" gives "DS SYL".
            return "DS " + hunter.ToString()[..3].ToUpperInvariant();
        }
        return string.Equals(id, "DarkSamusStandin", StringComparison.OrdinalIgnoreCase) ? "LOW DSA" : null;
    }

    public static ValueTuple<string, MphRead.Hunter>? MenuArtOf(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        if (string.Equals(id, "DarkSamusStandin", StringComparison.OrdinalIgnoreCase))
        {
            return DarkSamusStandin.Available ? (DarkSamusStandin.ModelNames[0], MphRead.Hunter.Samus) : null;
        }

        // Enum.TryParse also takes numeric text, so "ds:" followed by a number parses too; the
        // IndexOf check still admits only listed hunters. The model is the hunter's first.
        return id.StartsWith(MenuArtPrefix, StringComparison.OrdinalIgnoreCase)
               && Enum.TryParse(id[MenuArtPrefix.Length..], ignoreCase: true, out MphRead.Hunter hunter)
               && Array.IndexOf(MenuArtHunters, hunter) >= 0
            ? (MphRead.Metadata.HunterModels[hunter][0], hunter)
            : null;
    }

    public static MphRead.Model? LoadMenuArt(string id)
    {
        if (MenuArtOf(id) is not ValueTuple<string, MphRead.Hunter>(string model, _))
        {
            return null;
        }

        try
        {
            return Read.GetModelInstance(model, false, default(MetaDir), true).Model;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"menu art: {id}: {e.Message}");
            return null;
        }
    }

    // Spire's square is centred a further fifth of the span lower.
    private static float MenuArtRaise(string id)
    {
        return MenuArtHunter(id) == MphRead.Hunter.Spire ? 0.2f : 0f;
    }

    // The menu's square: the model posed at frame 0 of a clip, the camera facing the head with a share of the body's height in view, the picture premultiplied onto opaque black.
    public static byte[] MenuArt(MphRead.Model model, string id, int outW, int outH, int super = 2, int clip = 8, float spanShare = 0.5f, float headAt = 0.12f)
    {
        // The id must be one MenuArtOf accepts, or Value throws.
        var (_, rig) = MenuArtOf(id)!.Value;
        Pose(model, rig, clip, frame: 0, floatPose: false);
        List<ValueTuple<Vector3, Vector3, Vector2, Vector3, bool, int, int>> verts = Vertices(model);
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var v in verts)
        {
            min = Vector3.ComponentMin(min, v.Item1);
            max = Vector3.ComponentMax(max, v.Item1);
        }
        (Vector3 head, float size) = Head(model, verts, min, max);
        LastHead = (head, size, min, max);
        var span = (max.Y - min.Y) * spanShare;
        // A body 2.0 high with spanShare 0.5 gives a span of 1.0 and a centreY of head.Y - 0.38,
        // so the view's top edge is 0.12 above the head centre. Spire's extra 0.2 drops that edge
        // to 0.08 below it.
        var centreY = head.Y - span * (0.5f - headAt + MenuArtRaise(id));
        var centreX = head.X;
        if (MenuArtHunter(id) == MphRead.Hunter.Spire) // centred on the median X of the vertices within the span around the centre's height
        {
            var xs = new List<float>();
            foreach (var v in verts)
            {
                if (MathF.Abs(v.Item1.Y - centreY) <= span / 2.0f)
                {
                    xs.Add(v.Item1.X);
                }
            }

            xs.Sort();
            if (xs.Count > 0)
            {
                // An even count takes the upper of the two middle values; with no vertices in the
                // band the head's X stays.
                centreX = xs[xs.Count / 2];
            }
        }

        var cust = new Vector3(centreX, centreY, head.Z);
        // The distance at which the span exactly fills the 30° vertical field: a span of 1.0 gives
        // 0.5 / tan 15° ≈ 1.87.
        var dist = span / 2 / MathF.Tan(FovY * MathF.PI / 360);
        // The camera sits on the -Z side looking along +Z, with no look and recolor 0.
        var frame = Draw(model, Multiplayer.LookAlikes.Look.None, 0, verts, cust - Vector3.UnitZ * dist, cust, outW, outH, super);
        CharacterPictures.Lift(frame, LiftFloor);
        // Premultiplying and then forcing alpha to 255 lays the picture on black: red 200 at alpha
        // 128 becomes 100, fully opaque.
        for (var i = 0; i < frame.Length; i += 4)
        {
            var a = frame[i + 3];
            frame[i] = (byte)(frame[i] * a / 255);
            frame[i + 1] = (byte)(frame[i + 1] * a / 255);
            frame[i + 2] = (byte)(frame[i + 2] * a / 255);
            frame[i + 3] = 255;
        }
        return frame;
    }
}
