namespace MphRecomp.Multiplayer;
// Cosmetic suit recolours: the per-suit hue groups, the variant palettes and the per-suit region rules.
public static class SuitColours {
    // A suit's hue groups (-1 = keep), the hue its lights rest at, its greys level, its reference tone, the
    // chest hue and the variants whose primary and secondary colours trade places.
    private readonly record struct Groups(float Main, float Second, float Third, float Lights, int Greys, (float, float, float, float) Ref, float Chest = -1f, params LookAlikes.Variant[] Swap) {
        public float Main { get; init; } = Main;
        public float Second { get; init; } = Second;
        public float Third { get; init; } = Third;
        public float Lights { get; init; } = Lights;
        public int Greys { get; init; } = Greys;
        public (float, float, float, float) Ref { get; init; } = Ref;
        public float Chest { get; init; } = Chest;
        public LookAlikes.Variant[] Swap { get; init; } = Swap;
    }
    private const float Strength = 0.95f;

    /// <summary>
    /// A null skin gives false rather than throwing.
    /// </summary>
    public static bool IsPalette(string skin) {
        return skin != null && FusionPalettes.Contains(skin, StringComparer.OrdinalIgnoreCase);
    }

    public static string Palette(string skin, LookAlikes.Variant v) {
        // Only the fusion suit has palettes, and only variants 1 to 3 map to one, in
        // FusionPalettes order. A null skin throws here, unlike IsPalette.
        if (!skin.Equals("MP1FusionSuit", StringComparison.OrdinalIgnoreCase) || (int)v < 1 || (int)v > 3) {
            return skin;
        }
        return FusionPalettes[(int)v - 1];
    }

    /// <summary>
    /// The three Varia suits share one look key. Any other skin, matched case-insensitively, is its
    /// own look.
    /// </summary>
    public static string LookOf(string skin) {
        if (!skin.Equals("MP1VariaSuit", StringComparison.OrdinalIgnoreCase)
            && !skin.Equals("MP2VariaSuit", StringComparison.OrdinalIgnoreCase)
            && !skin.Equals("MP3VariaSuit", StringComparison.OrdinalIgnoreCase)) {
            return skin;
        }
        return "variasuit";
    }

    /// <summary>
    /// This widens LookOf by also putting MP1GravitySuit in the Varia family. Every other skin
    /// keeps its look.
    /// </summary>
    public static string FamilyOf(string skin) {
        if (!skin.Equals("MP1GravitySuit", StringComparison.OrdinalIgnoreCase)) {
            return LookOf(skin);
        }
        return "variasuit";
    }

    public static string BaseOf(string skin) {
        if (!IsPalette(skin)) {
            return skin;
        }
        // Every palette skin resolves back to the fusion suit, so BaseOf undoes Palette.
        return "MP1FusionSuit";
    }

    public static bool IsSuit(string skin) {
        // A null skin gives false rather than throwing.
        return skin != null && Characters.Samus.Known.Contains(skin, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An unknown skin gets Default's hues. A value of -1 means that group is kept as it is.
    /// </summary>
    public static (float Main, float Second, float Third, float Lights, float Chest) Hues(string skin) {
        var groups = Suits.TryGetValue(skin, out var found) ? found : Default;
        return (groups.Main, groups.Second, groups.Third, groups.Lights, groups.Chest);
    }

    private static float Bright((float, float, float) c) {
        return Math.Max(c.Item1, Math.Max(c.Item2, c.Item3));
    }

    private static float HueOf((float, float, float) c) {
        var max = Bright(c);
        var range = max - Math.Min(c.Item1, Math.Min(c.Item2, c.Item3));
        // Greys and black have no hue and report 0°.
        if (range <= 0f) {
            return 0f;
        }
        // The double modulo keeps red-led hues in 0..6 when green is below blue. For (1, 0, 0.5)
        // it gives -0.5, which becomes 5.5, so 330°. (1, 0.5, 0) gives 30°.
        var sector = max == c.Item1 ? ((c.Item2 - c.Item3) / range % 6f + 6f) % 6f
            : max == c.Item2 ? (c.Item3 - c.Item1) / range + 2f
            : (c.Item1 - c.Item2) / range + 4f;
        return sector * 60f;
    }

    private static float HueGap((float, float, float) a, (float, float, float) b) {
        // This gives the shortest way round the circle, always 0..180. For hues 350° and 10°, the
        // raw gap of 340 becomes 20.
        var gap = Math.Abs(HueOf(a) - HueOf(b)) % 360f;
        return Math.Min(gap, 360f - gap);
    }

    /// <summary>
    /// Only skins listed in Extra have region rules. Every other skin gets null.
    /// </summary>
    public static SuitClasses.Rules Rules(string skin) {
        return Extra.TryGetValue(skin, out var rules) ? rules : null;
    }

    /// <summary>
    /// Returns null when the variant falls outside the shared table or its slot is empty. The six
    /// parts are: primary with a fixed 11.95 in w, secondary, lights with the suit's reference w,
    /// the hue groups, the reference tone with the greys level in w, and the accent with the chest
    /// hue in w.
    /// </summary>
    public static ((float, float, float, float), (float, float, float), (float, float, float, float), (float, float, float, float), (float, float, float, float), (float, float, float, float))? For(string skin, LookAlikes.Variant v) {
        if ((int)v < 0 || (int)v >= Variants.Length) {
            return null;
        }
        // The index is only checked against Variants, so FusionVariants must be at least as long.
        // The fusion suit falls back to the shared set wherever its own slot is null.
        var set = skin.Equals("MP1FusionSuit", StringComparison.OrdinalIgnoreCase) && FusionVariants[(int)v] is { } fusion
            ? fusion
            : Variants[(int)v];
        if (set is not { } colours) {
            return null;
        }
        var groups = Suits.TryGetValue(skin, out var found) ? found : Default;
        // Swapping happens before the contrast check, so the visor sees the colours in their
        // swapped places.
        var (first, second) = groups.Swap.Contains(v) ? (colours.Item2, colours.Item1) : (colours.Item1, colours.Item2);
        var lights = LightsFor.TryGetValue(skin, out var byVariant) && byVariant.TryGetValue(v, out var light) ? light : colours.Item3;
        // This runs after the LightsFor override, so a contrast-visor variant replaces any fixed
        // lights. Only colours more than 60° of hue from the accent qualify. The strict comparison
        // means that on a tie the primary, checked first, wins.
        if (ContrastVisor.TryGetValue(skin, out var contrast) && contrast.Contains(v)) {
            // This is the lights colour when neither suit colour is bright, saturated and far
            // enough in hue from the accent.
            var pick = (0.3f, 1f, 0.4f);
            var widest = 60f;
            foreach (var colour in new[] { first, second }) {
                var bright = Bright(colour);
                // A colour with one channel at zero counts as fully saturated. Black counts as 0.
                var saturation = bright > 0f ? 1f - Math.Min(colour.Item1, Math.Min(colour.Item2, colour.Item3)) / bright : 0f;
                var gap = HueGap(colour, colours.Item4);
                if (bright > 0.2f && saturation > 0.3f && gap > widest) {
                    widest = gap;
                    // This scales the colour so its brightest channel is 1. For example, (0.4,
                    // 0.7, 0.74) becomes about (0.54, 0.95, 1).
                    pick = (colour.Item1 / bright, colour.Item2 / bright, colour.Item3 / bright);
                }
            }
            lights = pick;
        }
        return (
            (first.Item1, first.Item2, first.Item3, 11.95f),
            second,
            (lights.Item1, lights.Item2, lights.Item3, groups.Ref.Item4),
            (groups.Main, groups.Second, groups.Third, groups.Lights),
            (groups.Ref.Item1, groups.Ref.Item2, groups.Ref.Item3, groups.Greys),
            (colours.Item4.Item1, colours.Item4.Item2, colours.Item4.Item3, groups.Chest));
    }

    /// <summary>
    /// Keys are case-insensitive. A Swap list only affects For, and only for the variants it names.
    /// </summary>
    private static readonly Dictionary<string, Groups> Suits = new(StringComparer.OrdinalIgnoreCase) {
        ["MP1PowerSuit"] = new(38f, -1f, -1f, 100f, 0, (0.77f, 0.5f, 0.29f, 0.59f), 5f),
        ["MP1VariaSuit"] = new(30f, 47f, -1f, 100f, 0, (0.73f, 0.77f, 0.3f, 0.55f), 5f),
        ["MP2VariaSuit"] = new(30f, 48f, -1f, 100f, 0, (0.78f, 0.79f, 0.29f, 0.6f), 5f),
        ["MP3VariaSuit"] = new(30f, 48f, -1f, 100f, 0, (0.74f, 0.67f, 0.3f, 0.49f), 5f),
        ["MP1GravitySuit"] = new(248f, 42f, -1f, 185f, 0, (0.34f, 0.76f, 0.29f, 0.6f), 8f),
        ["MP1BetaPhazonSuit"] = new(221f, 200f, -1f, 25f, 0, (0.32f, 0.5f, 0.3f, 0.47f), 169f),
        ["MP1FusionSuit"] = new(182f, 50f, -1f, 100f, 0, (0.53f, 0.65f, 0.31f, 0.59f), 330f),
        ["Phazonsuit"] = new(-1f, -1f, -1f, 15f, 1, (0.5f, 0.5f, 0.26f, 0.5f), -1f, LookAlikes.Variant.Fourth, LookAlikes.Variant.Eighth),
        ["MP2DarkSuit"] = new(-1f, 15f, -1f, 25f, 1, (0.5f, 0.23f, 0.32f, 0.5f), -1f),
        ["MP2LightSuit"] = new(-1f, -1f, -1f, 50f, 1, (0.5f, 0.5f, 0.37f, 0.5f), -1f, LookAlikes.Variant.Fifth),
        ["MP3PEDSuit"] = new(205f, 26f, -1f, 140f, 1, (0.39f, 0.7f, 0.4f, 0.48f), 8f, LookAlikes.Variant.Fifth),
        ["MP4DefaultSuit"] = new(24f, 50f, -1f, 95f, 0, (0.3f, 0.24f, 0.12f, 0.29f), 0f),
        ["MP4PsychicSuit"] = new(24f, 50f, -1f, 280f, 0, (0.29f, 0.23f, 0.1f, 0.28f), 0f),
        ["MP4PsychicGlove"] = new(24f, 50f, -1f, 280f, 0, (0.29f, 0.23f, 0.1f, 0.28f), 0f),
        ["MP4ViolaSuit"] = new(355f, 207f, -1f, 280f, 2, (0.27f, 0.16f, 0.15f, 0.5f), -1f),
        ["MP4ViolaSuitIC"] = new(355f, 207f, -1f, 285f, 2, (0.28f, 0.16f, 0.15f, 0.5f), -1f),
        ["MP4LegacySuit"] = new(-1f, 35f, -1f, 285f, 1, (0.5f, 0.34f, 0.32f, 0.5f), -1f, LookAlikes.Variant.Fifth),
    };

    /// <summary>
    /// These values equal the MP1VariaSuit entry and serve any skin missing from Suits.
    /// </summary>
    private static readonly Groups Default = new(30f, 47f, -1f, 100f, 0, (0.73f, 0.77f, 0.3f, 0.55f), 5f);

    // Per variant: primary, secondary, lights and accent colours.
    private static readonly ((float, float, float), (float, float, float), (float, float, float), (float, float, float))?[] Variants = [
        null,
        ((0.5f, 0.27f, 0.48f), (0.3f, 0.62f, 0.67f), (0.7f, 0.18f, 1f), (0.31f, 0.07f, 0.21f)),
        ((0.17f, 0.38f, 0.62f), (0.66f, 0.35f, 0.59f), (1f, 0.4f, 0.06f), (0.1f, 0.16f, 0.27f)),
        ((0.13f, 0.12f, 0.14f), (0.3f, 0.26f, 0.3f), (1f, 0.06f, 0.03f), (0.11f, 0.03f, 0.03f)),
        ((0.62f, 0.23f, 0.02f), (0.8f, 0.6f, 0.21f), (1f, 0.8f, 0.2f), (0.48f, 0.11f, 0.01f)),
        ((0.46f, 0.64f, 0f), (0.48f, 0.58f, 0.44f), (0.35f, 1f, 0.2f), (0.18f, 0.24f, 0.01f)),
        ((0.72f, 0.74f, 0.78f), (0.4f, 0.7f, 0.74f), (0.55f, 0.3f, 1f), (0.62f, 0.16f, 0.1f)),
        ((0.85f, 0.8f, 0.16f), (0.75f, 0.4f, 0.38f), (0.95f, 1f, 0.25f), (0.15f, 0.38f, 0.72f)),
        ((0.22f, 0.62f, 0.18f), (0.56f, 0.37f, 0.7f), (1f, 0.08f, 0.3f), (0.62f, 0.12f, 0.3f)),
        ((0.11f, 0.12f, 0.13f), (0.78f, 0.7f, 0.4f), (0.1f, 1f, 0.08f), (0.55f, 0.08f, 0.05f)),
    ];

    // The fusion suit's own variants; where unset it takes the shared ones.
    private static readonly ((float, float, float), (float, float, float), (float, float, float), (float, float, float))?[] FusionVariants = [
        null,
        null,
        null,
        null,
        ((0.78f, 0.3f, 0.03f), (0.22f, 0.2f, 0.2f), (1f, 0.8f, 0.2f), (0.85f, 0.7f, 0.15f)),
        ((0.25f, 0.58f, 0.08f), (0.18f, 0.22f, 0.15f), (0.35f, 1f, 0.2f), (0.7f, 0.18f, 0.45f)),
        ((0.7f, 0.72f, 0.76f), (0.08f, 0.45f, 0.52f), (0.55f, 0.3f, 1f), (0.8f, 0.15f, 0.1f)),
        ((0.85f, 0.8f, 0.16f), (0.45f, 0.2f, 0.62f), (0.95f, 1f, 0.25f), (0.12f, 0.45f, 0.85f)),
        ((0.22f, 0.62f, 0.18f), (0.85f, 0.62f, 0.18f), (1f, 0.08f, 0.3f), (0.85f, 0.12f, 0.4f)),
        ((0.11f, 0.12f, 0.13f), (0.78f, 0.62f, 0.2f), (0.1f, 1f, 0.08f), (0.75f, 0.08f, 0.05f)),
    ];

    /// <summary>
    /// The order must match Palette's variant-minus-one index.
    /// </summary>
    private static readonly string[] FusionPalettes = ["MP1FusionSuitVaria", "MP1FusionSuitGravity", "MP1FusionSuitPhazon"];

    private static readonly Dictionary<string, SuitClasses.Rules> Extra = new(StringComparer.OrdinalIgnoreCase) {
        ["MP2VariaSuit"] = new SuitClasses.Rules(-1f, -1f, null, null, false, -1f, null, null, [
            new SuitClasses.Region("e8af7174", 0f, 0f, 1f, 1f, [224, 0, 223, 16, 222, 48, 221, 56, 219, 64, 217, 72, 215, 80, 212, 88, 210, 96, 207, 104, 204, 112, 200, 120, 195, 128, 190, 136, 179, 144, 157, 144, 157, 216, 194, 216, 194, 208, 200, 208, 200, 200, 206, 200, 206, 192, 242, 192, 242, 184, 257, 184, 257, 176, 267, 176, 267, 168, 272, 168, 272, 152, 266, 152, 266, 144, 262, 144, 262, 136, 258, 136, 258, 128, 255, 128, 255, 120, 251, 120, 251, 112, 238, 112, 238, 104, 237, 104, 236, 96, 236, 80, 237, 64, 240, 64, 240, 56, 242, 56, 242, 48, 244, 48, 244, 40, 246, 40, 246, 32, 248, 32, 248, 24, 249, 24, 249, 16, 242, 16, 242, 8, 232, 8, 232, 0], false, false, false),
        ]),
        ["MP3VariaSuit"] = new SuitClasses.Rules(-1f, -1f, null, null, true, -1f, null, null, [
            new SuitClasses.Region("77e3c4b7", 0f, 0f, 1f, 1f, [224, 0, 223, 16, 222, 48, 221, 56, 219, 64, 217, 72, 215, 80, 212, 88, 210, 96, 207, 104, 204, 112, 200, 120, 195, 128, 190, 136, 179, 144, 157, 144, 157, 216, 194, 216, 194, 208, 200, 208, 200, 200, 206, 200, 206, 192, 242, 192, 242, 184, 257, 184, 257, 176, 267, 176, 267, 168, 272, 168, 272, 152, 266, 152, 266, 144, 262, 144, 262, 136, 258, 136, 258, 128, 255, 128, 255, 120, 251, 120, 251, 112, 238, 112, 238, 104, 237, 104, 236, 96, 236, 80, 237, 64, 240, 64, 240, 56, 242, 56, 242, 48, 244, 48, 244, 40, 246, 40, 246, 32, 248, 32, 248, 24, 249, 24, 249, 16, 242, 16, 242, 8, 232, 8, 232, 0], false, false, false),
            new SuitClasses.Region("77e3c4b7", 0f, 0f, 1f, 1f, [126, 344, 126, 352, 112, 352, 112, 360, 100, 360, 100, 368, 87, 368, 87, 376, 75, 376, 75, 384, 66, 384, 66, 392, 56, 392, 56, 400, 47, 400, 47, 408, 42, 408, 42, 424, 47, 424, 47, 432, 53, 432, 53, 440, 61, 440, 61, 448, 46, 448, 46, 456, 35, 456, 35, 464, 28, 464, 28, 512, 245, 512, 245, 384, 237, 384, 237, 376, 237, 368, 220, 368, 220, 360, 193, 360, 193, 352, 157, 352, 157, 344], false, false, false),
            new SuitClasses.Region("cabf17b3", 0f, 0.453125f, 0.265625f, 0.96875f, null, false, false, true),
            new SuitClasses.Region("5bf34cff", 0f, 0.453125f, 0.265625f, 0.96875f, null, false, false, true),
        ]),
        ["MP1BetaPhazonSuit"] = new SuitClasses.Rules(-1f, -1f, ["1360cda7", "5d2a2923", "7b95650a", "9804aba5"], null, false, -1f,
            new SuitPieces.Spec([("bcf6e6f5", "9804aba5"), ("9fb766de", "5d2a2923"), ("455d7b51", "1360cda7")], ["3a4659b6"], ["bd92e4be"], ["1360cda7", "5d2a2923", "7b95650a", "9804aba5"]),
            null, [
            new SuitClasses.Region("3a4659b6", 0.6953125f, 0f, 0.796875f, 0.109375f, null, false, true, false),
        ]),
        ["MP2DarkSuit"] = new SuitClasses.Rules(-1f, 0f, null, null, false, 0.35f, null, ["022045c3", "a3bb66a5", "27805bc6", "9fcf0d60"], []),
        ["Phazonsuit"] = new SuitClasses.Rules(-1f, -1f, null, ["129e6a95", "a5d742bf", "36057a7a", "32357eec", "604da35a"], false, -1f, null, null, []),
        ["MP2LightSuit"] = new SuitClasses.Rules(0.22f, -1f, null, null, false, -1f, null, null, []),
        ["MP3PEDSuit"] = new SuitClasses.Rules(0.28f, -1f, ["74a5e113", "a14bde60"], null, false, -1f, null, null, [
            new SuitClasses.Region("1d5f031c", 0f, 0f, 1f, 1f, [390, 397, 497, 397, 482, 442, 456, 452, 428, 452, 404, 442], true, false, false),
            new SuitClasses.Region("1d5f031c", 0f, 0f, 1f, 1f, [183, 262, 222, 264, 240, 290, 254, 300, 254, 336, 110, 336, 120, 306, 150, 286, 170, 272], true, false, false),
            new SuitClasses.Region("1d5f031c", 0.5f, 0.015625f, 0.62109375f, 0.08984375f, null, true, false, false),
            new SuitClasses.Region("63344da1", 0.5625f, 0.30859375f, 0.640625f, 0.35546875f, null, false, true, false),
            new SuitClasses.Region("63344da1", 0f, 0f, 0.5f, 0.078125f, null, false, true, false),
            new SuitClasses.Region("63344da1", 0.13671875f, 0.4140625f, 0.390625f, 0.48046875f, null, false, true, false),
        ]),
    };

    // Variants whose lights take the most contrasting of the suit's own colours.
    private static readonly Dictionary<string, LookAlikes.Variant[]> ContrastVisor = new(StringComparer.OrdinalIgnoreCase) {
        ["MP3PEDSuit"] = [LookAlikes.Variant.Second, LookAlikes.Variant.Fourth, LookAlikes.Variant.Seventh],
    };

    /// <summary>
    /// These are fixed lights colours for single variants, used in place of the variant's own
    /// lights.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<LookAlikes.Variant, (float Red, float Green, float Blue)>> LightsFor = new(StringComparer.OrdinalIgnoreCase) {
        ["MP2LightSuit"] = new() { [LookAlikes.Variant.Sixth] = (0f, 0.4f, 1f) },
        ["MP2DarkSuit"] = new() { [LookAlikes.Variant.Second] = (1f, 1f, 1f) },
    };
}
