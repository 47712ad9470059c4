using MphRead;

namespace MphRecomp.Multiplayer;

/// <summary>
/// Look-alike recolours. A character that stands in on another hunter's model gets palette recolours built as that model
/// loads, one block per look and colour variant. The Trooper looks ride on one model and Dark Samus on Samus's. Dark Samus
/// cycles through a set of shimmer recolours.
/// </summary>
public static class LookAlikes
{
    public enum Look
    {
        None = -1,
        PowerTrooper,
        IceTrooper,
        WaveTrooper,
        PlasmaTrooper,
        DarkSamus, Palette
    }
    public enum Variant
    {
        /// <summary>
        /// Copies take 0-3 and 6-9. Values 4 and 5 are the two team colours.
        /// </summary>
        First = 0, Second, Third, Fourth, OrangeTeam = 4, GreenTeam = 5,
        Fifth = 6, Sixth = 7, Seventh = 8, Eighth = 9
    }

    private static readonly Look[] TrooperLooks = [Look.PowerTrooper, Look.IceTrooper, Look.WaveTrooper, Look.PlasmaTrooper];
    private static readonly Look[] DarkLooks = [Look.DarkSamus];

    /// <summary>The models each look is built on.</summary>
    private static readonly Dictionary<string, Look[]> ModelLooks = new(StringComparer.Ordinal)
    {
        ["Weavel_lod0"] = TrooperLooks,
        ["Weavel_lod1"] = TrooperLooks,
        ["WeavelAlt_lod0"] = TrooperLooks,
        ["WeavelAlt_Turret_lod0"] = TrooperLooks,
        ["PsychoBit"] = TrooperLooks,
        ["Samus_lod0"] = DarkLooks,
        ["Samus_lod1"] = DarkLooks,
        ["SamusAlt_lod0"] = DarkLooks,
        ["DarkSamusStandin_lod0"] = DarkLooks,
        ["DarkSamusStandinAlt_lod0"] = DarkLooks,
        ["DarkSamusStandinAltOriginal_lod0"] = DarkLooks,
        ["WeavelGun"] = TrooperLooks,
        ["SamusGun"] = DarkLooks
    };

    /// <summary>
    /// Per model: where its look block starts, and the roster it was built with, in build order.
    /// </summary>
    private static readonly Dictionary<string, (int Start, List<(Look, Variant)> Sets)> _built = new(StringComparer.Ordinal);
    private static readonly object _lock = new();
    private static readonly List<(Look Look, Variant Variant)> _sets = new();
    private static bool _registered;

    /// <summary>The number of shimmer sets Dark Samus's recolour cycles through.</summary>
    public const int ShimmerSets = 12;
    private const int ShimmerFramesPerSet = 4;

    /// <summary>Palettes a model keeps untouched.</summary>
    private static readonly Dictionary<string, int[]> KeptPalettes = new(StringComparer.Ordinal)
    {
        ["SamusGun"] = [0, 2]
    };

    /// <summary>Palettes that go grey on Dark Samus.</summary>
    private static readonly Dictionary<string, int[]> GreyPalettesDarkSamus = new(StringComparer.Ordinal)
    {
        ["SamusGun"] = [0]
    };

    /// <summary>Each copy's hue and light for the Trooper looks, by <see cref="Copy"/> index.</summary>
    private static readonly ((float R, float G, float B) Hue, (float R, float G, float B) Lit)[] TrooperCopy =
    [
        default,
        default,
        ((0.15f, 0.4f, 1f), (0.15f, 0.4f, 1f)),
        ((0.1f, 0.9f, 0.2f), (0.1f, 0.9f, 0.2f)),
        ((1f, 0.48f, 0.05f), (1f, 0.48f, 0.05f)),
        ((0.1f, 0.9f, 1f), (0.1f, 0.9f, 1f)),
        ((1f, 0.35f, 0.7f), (1f, 0.35f, 0.7f)),
        ((0.7f, 1f, 0.1f), (0.7f, 1f, 0.1f)),
        ((1f, 0.7f, 0f), (1f, 0.7f, 0f))
    ];

    /// <summary>Each copy's hue and light for Dark Samus, by <see cref="Copy"/> index.</summary>
    private static readonly ((float R, float G, float B) Hue, (float R, float G, float B) Lit)[] DarkCopy =
    [
        default,
        default,
        Dark((0.55f, 0.2f, 1f)),
        Dark((0.15f, 0.9f, 0.2f)),
        Dark((1f, 0.12f, 0.1f)),
        ((0.9f, 0.92f, 0.95f), (1f, 0.15f, 0.1f)),
        Dark((0.02f, 0.7f, 0.75f)),
        Dark((1f, 0.4f, 0.02f)),
        Dark((1f, 0.45f, 0.85f))
    ];

    private static readonly float[] DarkLightBoost = [1f, 1f, 1.3f, 1.3f, 1f, 1f, 1f, 1f, 1.3f];

    private const TextureFormat DirectColorFormat = TextureFormat.DirectRgb;

    public const int Colours = 8;

    /// <summary>
    /// Negatives give First, and anything above 9 gives Eighth.
    /// </summary>
    public static Variant VariantOf(int recolor) => (Variant)Math.Clamp(recolor, 0, 9);

    /// <summary>The variant a seat wears. A team colour or a new copy comes straight from its recolour slot. Otherwise the
    /// variant is the seat's place among same-look seats.</summary>
    public static Variant VariantFor(MatchSettings settings, int seat)
    {
        int slot = settings.RecolorSlot(seat);
        // Slots 4 and up are team colours and new copies, and they are used as they are. A seat
        // out of range also falls back to its slot, which keeps CopyIndex from indexing past the
        // list.
        if (slot >= 4 || seat < 0 || seat >= settings.Players.Count)
        {
            return VariantOf(slot);
        }
        // Only an explicit false turns per-skin grouping off.
        int copy = CopyIndex(settings.Players, seat, settings.RecolorPerSkin != false);
        // CopyIndices can hand out copies past 7 when one family has many seats. Those wrap, so
        // copy 9 wears 1.
        copy %= Colours;
        // Copies 0-3 map straight to First-Fourth, and copies 4-7 skip the two team slots.
        // Example: copy 5 becomes 7, Sixth.
        return copy < 4 ? (Variant)copy : (Variant)(copy + 2);
    }
    
    /// <summary>Which of the "new" colors (index 6-9, NOT 4-5 for team colors) a copy of one of the two recolored models can wear: 0-3.</summary>
    public static int NewCopy(Variant v) => v >= Variant.Fifth ? (int)v - 6 : -1;

    public static bool Force { get; set; }

    public static bool On { get; set; }

    /// <summary>Hook up once, at host start.</summary>
    public static void InstallHook() => Read.HostExtraRecolors = Build;

    /// <summary>Register every look.</summary>
    public static void Register() => Register(Enum.GetValues<Look>().Where(l => l != Look.None).
        SelectMany(l => Enum.GetValues<Variant>().Select(v => (l, v))));

    /// <summary>(Re)register the given looks. Each (look, variant) adds a slot block to the recolours of its models, and
    /// those models are flushed so that they bind again. Registering more looks extends the roster. A pass that adds
    /// nothing new leaves things alone.</summary>
    public static void Register(IEnumerable<(Look Look, Variant Variant)> wanted)
    {
        lock (_lock)
        {
            var add = wanted.Where(w => w.Look != Look.None && !_sets.Contains(w)).Distinct().ToList();
            // The first pass always runs, even with nothing to add, so the hook is set and the
            // models are flushed at least once.
            if (_registered && add.Count == 0) return;
            _registered = true;
            _sets.AddRange(add);
            // The key puts look above a four-bit variant. Variants reach 9, so the order is by
            // look, then variant. Build lays out blocks in this order and RecolorFor walks it.
            _sets.Sort((a, b) => (((int)a.Look << 4) + (int)a.Variant).CompareTo(((int)b.Look << 4) + (int)b.Variant));
            // Setting the hook here as well lets registration work without InstallHook.
            Read.HostExtraRecolors = Build;
            // Recorded blocks describe the old roster. Until a model is built again, RecolorFor
            // answers -1 for it.
            _built.Clear();
        }
        // Every look model is flushed so that it loads again and runs Build with the new roster.
        foreach (string model in ModelLooks.Keys)
        {
            Read.RemoveModel(model, false);
        }
    }

    /// <summary>The look a seat shows. A Trooper on its base hunter takes its look from the skin, with Power Trooper for
    /// any other skin. Dark Samus on her base hunter always shows her look. Everyone else gets None.</summary>
    public static Look For(MatchPlayer seat)
    {
        string character = seat.Character;
        if (string.Equals(character, Characters.Trooper.Id, StringComparison.OrdinalIgnoreCase) && seat.Hunter == Characters.Trooper.Base)
        {
            // A null skin falls through to Power Trooper.
            return seat.Skin?.ToLowerInvariant() switch
            {
                "mp1icetrooper" => Look.IceTrooper,
                "mp1wavetrooper" => Look.WaveTrooper,
                "mp1plasmatrooper" => Look.PlasmaTrooper,
                _ => Look.PowerTrooper
            };
        }
        if (string.Equals(character, Characters.DarkSamus.Id, StringComparison.OrdinalIgnoreCase) && seat.Hunter == Characters.DarkSamus.Base)
        {
            return Look.DarkSamus;
        }
        return Look.None;
    }

    /// <summary>The name of the character a seat plays when that character has no original model and stands in on its
    /// hunter's body. Null otherwise.</summary>
    public static string? CharacterName(MatchPlayer seat)
    {
        foreach (Character c in Characters.All)
        {
            if (!c.HasOriginal && c.Base == seat.Hunter && string.Equals(c.Id, seat.Character, StringComparison.OrdinalIgnoreCase))
            {
                return c.Name;
            }
        }
        return null;
    }

    /// <summary>Shimmer sets a look has: a trooper is one static pairing, Dark Samus cycles through the whole hue wheel.</summary>
    private static int SetsOf(Look look) => look == Look.DarkSamus ? ShimmerSets : 1;

    /// <summary>Which of the <see cref="ShimmerSets"/> a seat's Dark Samus shows at a frame. The set advances every few
    /// frames, and each seat is staggered.</summary>
    public static int ShimmerPhase(long frame, int seat) => (int)((frame / ShimmerFramesPerSet + seat * 5) % ShimmerSets);

    /// <summary>The recolour a seat wears by default for a look on a model: set <paramref name="phase"/> of that model's
    /// shimmer cycle (each its own recolour, so each caches its own tint pass); -1 when the model doesn't run the look.</summary>
    public static int RecolorFor(Look look, string model, int phase = 0) => RecolorFor(look, Variant.First, model, phase);

    /// <summary>The recolour index of <paramref name="variant"/> of a look on a model, at a shimmer phase. Returns -1 when
    /// the model doesn't run the look or the roster doesn't hold that variant.</summary>
    public static int RecolorFor(Look look, Variant variant, string model, int phase = 0)
    {
        if (look == Look.None) return -1;
        lock (_lock)
        {
            if (!_built.TryGetValue(model, out var done)) return -1;
            int i = done.Start;
            foreach ((Look l, Variant v) in done.Sets)
            {
                // Each earlier entry moves the index on by its set count: 12 for Dark Samus, 1 for
                // a Trooper. Example: start 7 with sets (DarkSamus, First), (DarkSamus, Second)
                // puts Second at phase 3 on 7 + 12 + 3 = 22. Phase is clamped into the look's
                // range, so a Trooper always answers its phase 0 slot.
                if (l == look && v == variant) return i + Math.Clamp(phase, 0, SetsOf(look) - 1);
                i += SetsOf(l);
            }
            return -1;
        }
    }

    /// <summary>Recolour hook. It adds the hunter colours first. For a model that runs looks, it then adds a block of
    /// recolours for each registered look and variant, built from the model's first recolour. It also records where
    /// that block starts.</summary>
    private static IEnumerable<Recolor>? Build(string name, IReadOnlyList<Recolor> recolors)
    {
        var made = HunterColours.Build(name, recolors);
        // A model without looks, or with no recolour to derive from, gets only hunter colours and
        // no recorded block, so RecolorFor answers -1 for it. Null means nothing is added.
        if (!ModelLooks.TryGetValue(name, out Look[]? looks) || recolors.Count == 0)
        {
            return made.Count > 0 ? made : null;
        }
        List<(Look, Variant)> sets;
        lock (_lock)
        {
            // Take a copy under the lock and record that same copy below. RecolorFor then derives
            // indices that match the recolours added here, even if a registration changes the
            // roster meanwhile.
            sets = _sets.Where(s => Array.IndexOf(looks, s.Look) >= 0).ToList();
        }
        // Look recolours go after the model's own recolours and the hunter colours, so the block
        // starts at their combined count. Take it before the loop below adds to made. Example: 3
        // own and 4 hunter recolours put the block at 7.
        int @base = recolors.Count + made.Count;
        foreach ((Look look, Variant variant) in sets)
        {
            for (int phase = 0; phase < SetsOf(look); phase++)
            {
                // Every look recolour is derived from the model's first recolour.
                made.Add(Recolored(name, recolors[0], look, variant, phase));
            }
        }
        lock (_lock)
        {
            _built[name] = (@base, sets);
        }
        return made;
    }

    /// <summary>The palette in grey. Each colour becomes its luminance, scaled so that the brightest one turns white.
    /// The alpha bit is kept.</summary>
    private static IReadOnlyList<PaletteData> Greyed(IReadOnlyList<PaletteData> pal)
    {
        static float Lum(ushort g) => 0.30f * (g & 31) + 0.59f * (g >> 5 & 31) + 0.11f * (g >> 10 & 31);
        float max = 0f;
        foreach (PaletteData p in pal) max = Math.Max(max, Lum(p.Data));
        var grey = new PaletteData[pal.Count];
        for (int i = 0; i < pal.Count; i++)
        {
            // An all-black palette stays black instead of dividing by zero. Example: a colour at a
            // quarter of the brightest luminance becomes 8 on every channel (7.75 rounded).
            int c = max > 0f ? Math.Clamp((int)MathF.Round(Lum(pal[i].Data) / max * 31f), 0, 31) : 0;
            grey[i] = new PaletteData((ushort)((pal[i].Data & 0x8000) | c | (c << 5) | (c << 10)));
        }
        return grey;
    }

    /// <summary>Build a look's recolour. Every palette goes through the look's scheme, except the ones the model keeps and
    /// the ones that go grey. Direct-colour textures go through the scheme too. For a look with more than one shimmer set,
    /// the <paramref name="phase"/> sets the shimmer.</summary>
    private static Recolor Recolored(string model, Recolor src, Look look, Variant variant, int phase)
    {
        // Dark Samus spreads its 12 sets evenly over one sine cycle, so phase 3 gives 0.25.
        // Troopers get -1, which turns the shimmer off in Map.
        Scheme s = SchemeOf(look, variant) with { Phase = SetsOf(look) > 1 ? phase / (float)SetsOf(look) : -1f };
        int[] keep = KeptPalettes.TryGetValue(model, out int[]? k) ? k : [];
        var palettes = new List<IReadOnlyList<PaletteData>>(src.PaletteData.Count);
        for (int p = 0; p < src.PaletteData.Count; p++)
        {
            IReadOnlyList<PaletteData> pal = src.PaletteData[p];
            // The grey check runs first. On SamusGun, palette 0 goes grey although it is also in
            // the kept list, and palette 2 stays as it is.
            if (look == Look.DarkSamus && GreyPalettesDarkSamus.TryGetValue(model, out int[]? glass) && Array.IndexOf(glass, p) >= 0)
            {
                // Dark Samus's listed palettes go grey
                palettes.Add(Greyed(pal));
            }
            else if (Array.IndexOf(keep, p) >= 0)
            {
                palettes.Add(pal);
            }
            else
            {
                var mapped = new PaletteData[pal.Count];
                for (int i = 0; i < pal.Count; i++)
                {
                    mapped[i] = new PaletteData(Map(pal[i].Data, s));
                }
                palettes.Add(mapped);
            }
        }
        var textures = new List<IReadOnlyList<TextureData>>(src.TextureData.Count);
        for (int t = 0; t < src.TextureData.Count; t++)
        {
            IReadOnlyList<TextureData> data = src.TextureData[t];
            // Only textures in this format have their texel values recoloured. All others are
            // shared unchanged.
            if (src.Textures[t].Format != DirectColorFormat)
            {
                textures.Add(data);
            }
            else
            {
                var mapped = new TextureData[data.Count];
                for (int i = 0; i < data.Count; i++)
                {
                    // Texel values are cut to 16 bits for Map, and alpha is carried over as it is.
                    mapped[i] = new TextureData(Map((ushort)data[i].Data, s), data[i].Alpha);
                }
                textures.Add(mapped);
            }
        }
        // Example: look_DarkSamus_Second_3. First and phase 0 leave their parts out.
        string name = variant == Variant.First ? $"look_{look}" : $"look_{look}_{variant}";
        return new Recolor(phase == 0 ? name : $"{name}_{phase}", src.Textures, src.Palettes, textures, palettes);
    }
    

    /// <summary>The team colour of variant <paramref name="v"/>: green for the green team, orange otherwise.</summary>
    public static (float R, float G, float B) TeamColor(Variant v, bool darkSamus = false) =>
        v == Variant.GreenTeam ? (0.30f, 1.0f, 0.30f) : (1f, 0.45f, 0.04f);

    /// <summary>The scheme for a look in a variant. A copy gets its own hue, and team variants get the team colour. The
    /// tones differ between Dark Samus and the Troopers.</summary>
    private static Scheme SchemeOf(Look look, Variant v)
    {
        Scheme looked = SchemeOf(look);
        bool dark = look == Look.DarkSamus;
        if (Copy(v) is int c)
        {
            ((float R, float G, float B) hue, (float R, float G, float B) lit) = dark ? DarkCopy[c] : TrooperCopy[c];
            if (!dark)
            {
                // Troopers keep their look's shadow, armour and gamma. A copy moves only
                // highlight, glow and shimmer tint.
                return looked with { Highlight = Scale(hue, 0.97f), Glow = lit, Lift = lit };
            }
            return looked with
            {
                Shadow = Lerp(Scale(hue, 0.08f), (0.04f, 0.04f, 0.04f), 0.4f),
                Armour = Scale(hue, 0.44f),
                Highlight = Scale(hue, 0.97f),
                Glow = lit,
                Lift = lit,
                Gamma = 0.9f
            };
        }
        if (v is Variant.OrangeTeam or Variant.GreenTeam)
        {
            (float R, float G, float B) color = TeamColor(v, dark);
            if (!dark) return v == Variant.OrangeTeam
                ? looked with
                {
                    Shadow = Scale(color, 0.07f), Armour = Scale(color, 0.4f), Highlight = Scale(color, 0.85f),
                    Glow = Lerp(color, (1f, 1f, 1f), 0.4f)
                }
                : looked with
                {
                    Shadow = Lerp(Scale(color, 0.05f), (0.05f, 0.05f, 0.05f), 0.5f), Armour = Scale(color, 0.22f), Highlight = Scale(color, 0.68f),
                    Glow = Lerp(color, (1f, 1f, 1f), 0.4f)
                };
            return v == Variant.OrangeTeam
                ? looked with { Shadow = Scale(color, 0.07f), Armour = Scale(color, 0.42f), Highlight = Scale(color, 0.95f), Glow = Lerp(color, (1f, 1f, 1f), 0.25f), Lift = color }
                : looked with { Shadow = Scale(color, 0.03f), Armour = Scale(color, 0.2f), Highlight = Scale(color, 0.62f), Glow = Lerp(color, (1f, 1f, 1f), 0.25f), Lift = color };
        }
        return looked;
    }

    /// <summary>The index a copy variant has in <see cref="TrooperCopy"/> and <see cref="DarkCopy"/>. Null for the first
    /// variant and the team variants.</summary>
    private static int? Copy(Variant v) => v switch
    {
        Variant.Second => 2,
        Variant.Third => 3,
        Variant.Fourth => 4,
        Variant.Fifth => 5,
        Variant.Sixth => 6,
        Variant.Seventh => 7,
        Variant.Eighth => 8,
        _ => null
    };

    /// <summary>A Dark Samus copy: its hue, lit by the brighter of two neighbouring hues.</summary>
    private static ((float R, float G, float B) Hue, (float R, float G, float B) Lit) Dark((float R, float G, float B) c) => (c, Accent(c));

    /// <summary>Of the two hues 22 degrees to either side of a colour's hue, the brighter one.</summary>
    private static (float R, float G, float B) Accent((float R, float G, float B) c)
    {
        float max = MathF.Max(c.R, MathF.Max(c.G, c.B));
        float min = MathF.Min(c.R, MathF.Min(c.G, c.B));
        // Hue comes from the largest channel. Adding 360 before the modulo brings negative hues,
        // as for red with more blue than green, back into 0-360.
        float hue = ((c.R == max ? (c.G - c.B) / (max - min)
            : c.G == max ? 2f + (c.B - c.R) / (max - min)
            : 4f + (c.R - c.G) / (max - min)) * 60f + 360f) % 360f;
        (float R, float G, float B) below = HueColor(hue - 22f);
        (float R, float G, float B) above = HueColor(hue + 22f);
        // On equal luminance the lower hue wins.
        return 0.3f * below.R + 0.59f * below.G + 0.11f * below.B >= 0.3f * above.R + 0.59f * above.G + 0.11f * above.B ? below : above;
    }

    /// <summary>The light a copy's body casts. Black when the variant is not a copy.</summary>
    public static (float R, float G, float B) BodyLight(bool darkSamus, Variant v)
    {
        if (Copy(v) is not int c)
        {
            return (0f, 0f, 0f);
        }
        if (!darkSamus)
        {
            return TrooperCopy[c].Lit;
        }
        // Dark Samus's Second, Third and Eighth copies cast their light 1.3× stronger.
        return Scale(DarkCopy[c].Lit, DarkLightBoost[c]);
    }

    /// <summary>The tint and strength for a body in a team colour or a copy colour. Null for the first variant.</summary>
    public static (float R, float G, float B, float Strength)? BodyTint(bool darkSamus, Variant v)
    {
        if (v is Variant.OrangeTeam or Variant.GreenTeam)
        {
            (float r, float g, float b) = TeamColor(v, darkSamus);
            // Orange is brightened 1.8×, to (1.8, 0.81, 0.072). Green is used as it is.
            return v == Variant.OrangeTeam ? (r * 1.8f, g * 1.8f, b * 1.8f, darkSamus ? 3.9f : 7.9f) : (r, g, b, darkSamus ? 3.72f : 7.9f);
        }
        if (Copy(v) is not int c)
        {
            return null;
        }

        (float R, float G, float B) H = (darkSamus ? DarkCopy : TrooperCopy)[c].Hue;
        // bright yellows get an extra push, and whites get a bigger one
        float boost = H.R > 0.8f && H.G > 0.8f ? H.B > 0.8f ? 1.7f : 1.35f : 1f;
        // Example: the near-white Dark Samus copy (0.9, 0.92, 0.95) gets 1.7×.
        return (H.R * boost, H.G * boost, H.B * boost, 9.9f);
    }

    /// <summary>The key that groups same-look seats. With <paramref name="perSkin"/> off, it is the look, or the hunter when
    /// the seat has none. A Trooper look gives the look, or the Trooper family when <paramref name="family"/> is set. Anyone
    /// else gets hunter, character and skin.</summary>
    public static string SameLookKey(MatchPlayer seat, bool perSkin = true, bool family = false)
    {
        Look look = For(seat);
        if (!perSkin)
        {
            // Without per-skin grouping, a seat with no look groups by hunter alone, whatever its
            // character or skin.
            return look == Look.None ? seat.Hunter.ToString() : "look:" + look;
        }
        if (look != Look.None && look != Look.DarkSamus)
        {
            return family && Array.IndexOf(TrooperLooks, look) >= 0 ? "family:trooper" : "look:" + look;
        }
        // Original skins add an empty part, so all original-skin seats of one hunter and character
        // share a key.
        string skin = Characters.IsOriginal(seat.Skin) ? "" : (family ? SuitColours.FamilyOf(seat.Skin) : SuitColours.LookOf(seat.Skin)).ToLowerInvariant();
        return $"{seat.Hunter}/{seat.Character?.ToLowerInvariant()}/{skin}";
    }

    /// <summary>
    /// Every seat is recomputed on each call, and seat must be in range.
    /// </summary>
    public static int CopyIndex(IReadOnlyList<MatchPlayer> players, int seat, bool perSkin = true) => CopyIndices(players, perSkin)[seat];

    /// <summary>The colour each seat wears. A seat keeps its pick while no earlier seat of its look (for the default) or
    /// family (for a copy) holds it. The rest take the default if it is free, or else the first free copy, in seat
    /// order.</summary>
    public static int[] CopyIndices(IReadOnlyList<MatchPlayer> players, bool perSkin = true)
    {
        int count = players.Count;
        var looks = new string[count];
        var families = new string[count];
        var worn = new int[count];
        // Defaults are unique per look key but copies are unique per family key. With per-skin
        // grouping, two Trooper looks can both wear the default yet never share a copy colour.
        var defaults = new HashSet<string>(StringComparer.Ordinal);
        var copies = new HashSet<(string Family, int Copy)>();
        for (int i = 0; i < count; i++)
        {
            looks[i] = SameLookKey(players[i], perSkin);
            families[i] = SameLookKey(players[i], perSkin, true);
            int pick = players[i].ColourPick;
            // The first pass honours picks in seat order. Pick 0 claims the default of the look
            // key, and picks 1-7 claim that copy within the family key. A clash or any other pick
            // leaves -1 for the second pass.
            worn[i] = pick == 0
                ? (defaults.Add(looks[i]) ? 0 : -1)
                : pick is > 0 and < 8 && copies.Add((families[i], pick)) ? pick : -1;
        }
        for (int i = 0; i < count; i++)
        {
            if (worn[i] >= 0)
            {
                continue;
            }
            // The default comes first, then the lowest unclaimed copy. The search has no upper
            // bound, so a large family can reach 8 or more. Example: three seats of one look, all
            // picking 0, wear 0, 1 and 2 when nobody picked 1 or 2.
            if (defaults.Add(looks[i]))
            {
                worn[i] = 0;
            }
            else
            {
                int c = 1;
                while (!copies.Add((families[i], c)))
                {
                    c++;
                }
                worn[i] = c;
            }
        }
        return worn;
    }

    /// <summary>The colours a seat could still pick without clashing with another seat of its look or family.</summary>
    public static List<int> FreeColours(IReadOnlyList<MatchPlayer> players, int seat, bool perSkin = true)
    {
        var free = new List<int>();
        if (seat < 0 || seat >= players.Count)
        {
            return free;
        }
        int[] worn = CopyIndices(players, perSkin);
        string look = SameLookKey(players[seat], perSkin);
        string family = SameLookKey(players[seat], perSkin, true);
        for (int c = 0; c < Colours; c++)
        {
            bool taken = false;
            for (int i = 0; i < players.Count && !taken; i++)
            {
                // The seat's own colour is never counted against it.
                if (i != seat && worn[i] == c)
                {
                    // The default clashes only with the same look key, and a copy only with the
                    // same family key, as in CopyIndices.
                    taken = c == 0 ? SameLookKey(players[i], perSkin) == look : SameLookKey(players[i], perSkin, true) == family;
                }
            }
            if (!taken)
            {
                free.Add(c);
            }
        }
        return free;
    }

    private static (float R, float G, float B) Scale((float R, float G, float B) c, float k) => (c.R * k, c.G * k, c.B * k);

    /// <summary>A look's base scheme.</summary>
    private static Scheme SchemeOf(Look look) => look switch
    {
        Look.PowerTrooper => new Scheme((0.06f, 0.06f, 0.06f), (0.2f, 0.2f, 0.19f), (0.95f, 0.85f, 0.25f), (1f, 0.93f, 0.34f), 1.55f),
        Look.IceTrooper => new Scheme((0.06f, 0.06f, 0.07f), (0.2f, 0.21f, 0.23f), (0.9f, 0.95f, 1f), (0.6f, 0.9f, 1f), 1.55f),
        Look.WaveTrooper => new Scheme((0.06f, 0.05f, 0.07f), (0.2f, 0.18f, 0.23f), (0.68f, 0.3f, 1f), (0.85f, 0.45f, 1f), 1.55f),
        Look.PlasmaTrooper => new Scheme((0.07f, 0.05f, 0.05f), (0.22f, 0.18f, 0.18f), (1f, 0.22f, 0.12f), (1f, 0.4f, 0.18f), 1.55f),
        Look.DarkSamus => new Scheme((0.01f, 0.02f, 0.05f), (0.07f, 0.13f, 0.34f), (0.3f, 0.45f, 0.78f), (0.45f, 0.85f, 1f), 1.2f, true),
        _ => new Scheme((0f, 0f, 0f), (0.5f, 0.5f, 0.5f), (1f, 1f, 1f), (1f, 1f, 1f), 1f)
    };

    public static ushort MapColor(ushort c, Look look) => Map(c, SchemeOf(look));

    /// <summary>Map a 15-bit colour through a scheme. Glowing colours take the glow hue, scaled by their brightness. All
    /// other colours run by luminance from shadow through armour to highlight. The shimmer adds a little lift on top.
    /// The alpha bit is kept.</summary>
    private static ushort Map(ushort c, Scheme s)
    {
        // Red sits in the low five bits, then green, then blue. Bit 15 is alpha.
        float r = (c & 31) / 31f;
        float g = (c >> 5 & 31) / 31f;
        float b = (c >> 10 & 31) / 31f;
        float max = MathF.Max(r, MathF.Max(g, b));
        float min = MathF.Min(r, MathF.Min(g, b));
        float sat = max > 0f ? (max - min) / max : 0f;
        float lum = 0.299f * r + 0.587f * g + 0.114f * b;
        // Dark Samus glows only on saturated bright colours that lean green, or on near-white
        // colours with some saturation. Troopers glow on any strongly saturated bright colour.
        bool glow = s.GreenGlowOnly
            ? sat > 0.35f && max > 0.42f && g >= r && g >= b || lum > 0.88f && sat > 0.2f
            : sat > 0.55f && max > 0.6f;
        // The shimmer weight lies in 0..1 and is 0 without a phase. The sine is offset by
        // luminance, so the bright band moves across tones as the phase advances. Cubing sharpens
        // its peak.
        float wave = s.Phase < 0f ? 0f : MathF.Pow(0.5f + 0.5f * MathF.Sin(MathF.Tau * (s.Phase - lum * 1.6f)), 3f);
        (float R, float G, float B) o;
        if (glow)
        {
            // With shimmer, glow brightness swings between 0.93 and 1.05 of the colour's largest
            // channel.
            float k = max * (s.Phase < 0f ? 1f : 0.93f + 0.12f * wave);
            o = Scale(s.Glow, k);
        }
        else
        {
            float tone = MathF.Pow(Math.Clamp(lum, 0f, 1f), s.Gamma);
            // Tone below 0.5 runs from shadow to armour, and above it from armour to highlight.
            // Example: tone 0.25 sits halfway between shadow and armour.
            o = tone < 0.5f ? Lerp(s.Shadow, s.Armour, tone * 2f) : Lerp(s.Armour, s.Highlight, (tone - 0.5f) * 2f);
            // Lift is 0 without shimmer. At full wave it adds 0.04 in the darkest tones, up to
            // 0.13 in the brightest.
            float lift = wave * (0.04f + 0.09f * tone);
            (float R, float G, float B) tint = s.Lift ?? (0.4f, 0.7f, 1f);
            o = (o.R + tint.R * lift, o.G + tint.G * lift, o.B + tint.B * lift);
        }
        static int Channel(float x) => Math.Clamp((int)MathF.Round(x * 31f), 0, 31);
        // Channels are clamped because glow and lift can push past 1. Bit 15 is carried over.
        return (ushort)(Channel(o.R) | Channel(o.G) << 5 | Channel(o.B) << 10 | c & 0x8000);
    }

    private static (float R, float G, float B) Lerp((float R, float G, float B) a, (float R, float G, float B) b, float t) =>
        (a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    /// <summary>A soft colour at a hue in degrees, with a floor of 0.25 on each channel.</summary>
    internal static (float R, float G, float B) HueColor(float hue)
    {
        // Adding 360 keeps inputs down to -360 in range. Example: hue 90 lands in sector 1 at 1.5
        // and gives (0.625, 1, 0.25).
        hue = (hue + 360f) % 360f / 60f;
        float low = 0.25f;
        float mid = low + 0.75f * (1f - MathF.Abs(hue % 2f - 1f));
        return (int)hue switch
        {
            0 => (1f, mid, low),
            1 => (mid, 1f, low),
            2 => (low, 1f, mid),
            3 => (low, mid, 1f),
            4 => (mid, low, 1f),
            _ => (1f, low, mid)
        };
    }

    private readonly record struct Scheme(
        (float R, float G, float B) Shadow,
        (float R, float G, float B) Armour,
        (float R, float G, float B) Highlight,
        (float R, float G, float B) Glow,
        float Gamma,
        bool GreenGlowOnly = false,
        float Phase = -1f,
        (float R, float G, float B)? Lift = null);

    /// <summary>Settles which colour each seat wears, and remembers each seat's pick across settlings.</summary>
    public sealed class ColourBook
    {
        private sealed class Seat
        {
            public string Look = "";
            public string Family = "";
            public int Ask;
            public int Worn;
        }

        /// <summary>Each seat's look, family, last ask and worn colour from the previous settling.</summary>
        private readonly Dictionary<MatchPlayer, Seat> _seats = new(ReferenceEqualityComparer.Instance);

        /// <param name="askOf">The colour each seat asks for in this settling. When it is null, or gives null, the seat
        /// keeps what it asked for before.</param>
        public void Settle(IReadOnlyList<MatchPlayer> players, Func<MatchPlayer, int?>? askOf = null)
        {
            int count = players.Count;
            var looks = new string[count];
            var families = new string[count];
            var ask = new int[count];
            var worn = new int[count];
            var kept = new Seat?[count];
            var defaults = new HashSet<string>(StringComparer.Ordinal);
            var copies = new HashSet<(string Family, int Copy)>();
            for (int i = 0; i < count; i++)
            {
                MatchPlayer p = players[i];
                looks[i] = SameLookKey(p);
                families[i] = SameLookKey(p, family: true);
                // the seat's earlier ask, unless its pick changed since the last settling
                ask[i] = askOf?.Invoke(p) ?? (_seats.TryGetValue(p, out Seat? s) && p.ColourPick == s.Worn ? s.Ask : p.ColourPick);
                worn[i] = -1;
                // A returning seat keeps last settling's colour only while both its keys are
                // unchanged and that colour still stands. Kept seats claim in seat order, before
                // any other seat is placed.
                if (_seats.TryGetValue(p, out Seat? s2) && s2.Look == looks[i] && s2.Family == families[i] && Stand(i, s2.Worn))
                {
                    (kept[i], worn[i]) = (s2, s2.Worn);
                }
            }
            for (int i = 0; i < count; i++)
            {
                if (kept[i] != null)
                {
                    continue;
                }
                if (Stand(i, ask[i]))                                                // he asked, and stands: he gets it
                {
                    worn[i] = ask[i];
                }
                else if (Stand(i, 0))                                                // refused, the default best
                {
                    worn[i] = 0;
                }
                else                                                                 // otherwise the first free copy
                {
                    int c = 1;
                    // Stand refuses anything from 8 up. When copies 1-7 are all claimed, the loop
                    // runs out at 64, which is written back as pick -1.
                    for (; !Stand(i, c) && c < 64; c++)
                    {
                    }
                    worn[i] = c;
                }
            }
            for (int i = 0; i < count; i++)
            {
                // a kept seat that asks for another colour that is free moves to it
                if (kept[i] != null && ask[i] is >= 0 and < 8 && ask[i] != worn[i] && Stand(i, ask[i]))
                {
                    // Release the held colour. This pass runs after every seat is placed, so a
                    // move never takes a colour another seat was given.
                    if (worn[i] == 0) defaults.Remove(looks[i]); else copies.Remove((families[i], worn[i]));
                    worn[i] = ask[i];
                }
            }
            var seen = new HashSet<MatchPlayer>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < count; i++)
            {
                players[i].ColourPick = worn[i] < 8 ? worn[i] : -1;
                _seats[players[i]] = new Seat { Look = looks[i], Family = families[i], Ask = ask[i], Worn = worn[i] };
                seen.Add(players[i]);
            }
            // The keys are copied first because the dictionary is edited inside the loop.
            foreach (MatchPlayer gone in _seats.Keys.Where(k => !seen.Contains(k)).ToList())  // forget seats that left
            {
                _seats.Remove(gone);
            }

            // A colour stands for a seat when no earlier seat of its look holds the default, or no earlier seat of its
            // family holds that copy. Standing claims it.
            bool Stand(int i, int c)
            {
                if (c == 0)
                {
                    return defaults.Add(looks[i]);
                }
                return c is > 0 and < 8 && copies.Add((families[i], c));
            }
        }
    }
}
