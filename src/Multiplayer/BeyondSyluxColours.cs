namespace MphRecomp.Multiplayer;

/// <summary>The colours of the look-alike variants under the Beyond Sylux skin: the team colours brightened,
/// and a fixed tint and light for each numbered copy.</summary>
public static class BeyondSyluxColours
{
    /// <summary>
    /// Is matches it ignoring case.
    /// </summary>
    public const string Skin = "MP4Sylux";

    /// <summary>Whether a skin is the Beyond Sylux one.</summary>
    public static bool Is(string skin) => skin != null && skin.Equals(Skin, StringComparison.OrdinalIgnoreCase);

    /// <summary>A variant's tint, rgb 0..1 and a strength; null for a variant that keeps its own colours.</summary>
    public static (float R, float G, float B, float A)? Tint(LookAlikes.Variant v)
    {
        // Only orange is brightened, by 1.8, so a channel of 0.5 becomes 0.9. Channels may exceed
        // 1.
        if (v is LookAlikes.Variant.OrangeTeam or LookAlikes.Variant.GreenTeam)
        {
            var (r, g, b) = LookAlikes.TeamColor(v, false);
            float boost = v == LookAlikes.Variant.OrangeTeam ? 1.8f : 1.0f;
            return (r * boost, g * boost, b * boost, 7.9f);
        }
        // Numbered copies take their tint from Copy. Variants without a number get null.
        return CopyOf(v) is { } i ? (Copy[i].Tint.R, Copy[i].Tint.G, Copy[i].Tint.B, 9.9f) : null;
    }

    /// <summary>A numbered copy's light colour, rgb 0..1; black for any other variant.</summary>
    public static (float R, float G, float B) Light(LookAlikes.Variant v) => CopyOf(v) is { } i ? Copy[i].Light : (0f, 0f, 0f);

    /// <summary>The light's hue for a tinted variant; 0 otherwise.</summary>
    public static float LightHue(LookAlikes.Variant v) => Tint(v) is not null ? 166f : 0f;

    /// <summary>
    /// The number indexes Copy directly, which is why Copy keeps entries 0 and 1 empty.
    /// </summary>
    private static int? CopyOf(LookAlikes.Variant v) => v switch
    {
        LookAlikes.Variant.Second => 2, LookAlikes.Variant.Third => 3,
        LookAlikes.Variant.Fourth => 4, LookAlikes.Variant.Fifth => 5,
        LookAlikes.Variant.Sixth => 6, LookAlikes.Variant.Seventh => 7,
        LookAlikes.Variant.Eighth => 8,
        _ => null,
    };

    /// <summary>Each numbered copy's tint and light, by its number.</summary>
    private static readonly ((float R, float G, float B) Tint, (float R, float G, float B) Light)[] Copy =
    {
        default,
        default,
        ((0.62f, 0.66f, 0.16f), (1f, 0.95f, 0.1f)),
        ((0.62f, 0.22f, 0.85f), (1f, 0.12f, 0.92f)),
        ((0.3f, 0.31f, 0.36f), (0.1f, 1f, 1f)),
        ((1f, 0.22f, 0.2f), (1f, 0.1f, 0.08f)),
        ((0.7f, 0.76f, 0.95f), (1f, 1f, 1f)),
        ((1f, 0.48f, 0.1f), (1f, 0.58f, 0.1f)),
        ((0.22f, 0.32f, 1f), (0.3f, 0.45f, 1f)),
    };
}
