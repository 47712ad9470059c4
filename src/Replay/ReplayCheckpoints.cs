/*
 * Keeps periodic whole-simulation snapshots of a replay so that a seek can start from a nearby
 * one. The match loop calls AfterStep after each step, which takes a snapshot at multiples of
 * Every and halves the density when the total size goes over Budget. Before finds the starting
 * point for a seek, and Break drops everything for good. The static part sets SimSnapshot up once
 * per process with the roots, the types and fields to leave out, and the resolvers that turn
 * cached models into keys. KeyframeBase first clears process-wide history and then takes a
 * snapshot at position 0.
 */
using System.Reflection;
using MphRead;
using MphRead.Entities;
using MphRead.Entities.FirstHunt;
using MphRead.Formats;
using MphRead.Hud;
using MphRecomp.Arenas;
using MphRecomp.Campaign;
using MphRecomp.Multiplayer;
using MphRecomp.Multiplayer.Net;

namespace MphRecomp.Replay;

/// <summary>
/// Snapshots of the whole simulation every <see cref="Every"/> match-steps. A seek rewinds to the
/// nearest one and plays forward.
/// </summary>
public sealed class ReplayCheckpoints
{
    /// <summary>
    /// Initial spacing between snapshots, in match-steps; Thin can double Every later.
    /// </summary>
    public const int DefaultEvery = 60;
    /// <summary>
    /// Default byte limit; AfterStep compares Bytes against it after each new snapshot.
    /// </summary>
    public const long DefaultBudget = 167_772_160;

    /// <summary>
    /// Current spacing. It starts at the constructor argument and only grows, doubling on each
    /// Thin.
    /// </summary>
    public int Every { get; private set; }

    /// <summary>
    /// Set by Break and never cleared here; once set, AfterStep takes no snapshots and Before
    /// returns null.
    /// </summary>
    public bool Broken { get; private set; }

    public int Count => _snaps.Count;

    /// <summary>
    /// Adds up every snapshot's size on each read, so the cost grows with Count.
    /// </summary>
    public long Bytes => _snaps.Values.Sum(s => s.Bytes);

    /// <summary>
    /// Time the most recent SimSnapshot.Take reported, copied from the snapshot.
    /// </summary>
    public double LastTakeMs { get; private set; }

    public long Budget { get; set; } = DefaultBudget;

    /// <summary>
    /// Keyed by match-step position and kept in ascending order, which Before relies on to stop
    /// early.
    /// </summary>
    private readonly SortedList<int, SimSnapshot> _snaps = new();
    /// <summary>
    /// Most recently taken snapshot. It is passed to the next Take as the previous one, and Thin
    /// never removes it.
    /// </summary>
    private SimSnapshot? _last;
    /// <summary>
    /// Static, so SimSnapshot setup happens once for all instances and for KeyframeBase.
    /// </summary>
    private static bool _setUp;

    /// <summary>
    /// every must not be 0, or the modulo in AfterStep throws.
    /// </summary>
    public ReplayCheckpoints(int every = DefaultEvery)
    {
        Every = every;
        SetUpOnce();
    }

    /// <summary>
    /// Takes a snapshot only when position is a multiple of Every. For example, with Every 60,
    /// positions 0, 60 and 120 are captured and 61 is not.
    /// </summary>
    public void AfterStep(int position, CampaignHost host)
    {
        // A position that already has a snapshot is skipped, so playing forward over it again (for
        // example after a seek) keeps the existing one and leaves _last unchanged.
        if (Broken || position % Every != 0 || _snaps.ContainsKey(position))
            return;

        _last = SimSnapshot.Take(position, Roots(host), _last);
        LastTakeMs = _last.TakeMs;
        _snaps[position] = _last;

        // The budget is checked only after the new snapshot is stored, and one doubling is done
        // per call even if Bytes is still over Budget.
        if (Bytes > Budget)
            Thin();
    }

    /// <summary>
    /// Halves the density. With Every 60 and snapshots at 60, 120, 180 and 240, Every becomes 120
    /// and 60 and 180 are removed, unless one of them is _last. In that case it stays, even though
    /// its key is no longer a multiple of Every.
    /// </summary>
    private void Thin()
    {
        Every *= 2;
        // ToList copies the keys first, because removing from _snaps while enumerating it would
        // throw.
        foreach (int s in _snaps.Keys.Where(k => k % Every != 0).ToList())
            if (_snaps[s] != _last)
                _snaps.Remove(s);
    }

    /// <summary>The most recent checkpoint at or before <paramref name="step"/>, or null.</summary>
    public SimSnapshot? Before(int step)
    {
        if (Broken)
            return null;
        SimSnapshot? result = null;
        // Walks keys in ascending order and stops at the first one past step. With keys 60, 120
        // and 180, step 150 gives the snapshot at 120, and step 30 gives null.
        foreach ((int s, SimSnapshot snap) in _snaps)
        {
            if (s > step)
                break;
            result = snap;
        }
        return result;
    }
    
    /// <summary>
    /// Clears all snapshots and _last, so nothing is kept after a failure. Broken stays set for the
    /// rest of this instance's life.
    /// </summary>
    public void Break()
    {
        Broken = true;
        _snaps.Clear();
        _last = null;
    }

    /// <summary>
    /// Namespaces of the core assembly that are left out of the list built in SetUpOnce; every
    /// other MphRecomp namespace goes into it.
    /// </summary>
    private static readonly string[] CoreMatchNamespaces =
    [
        "MphRecomp.Campaign", "MphRecomp.Arenas", "MphRecomp.Multiplayer", "MphRecomp.Multiplayer.Net",
        "MphRecomp.Sim", "MphRecomp.Game", "MphRecomp.World",
    ];

    /// <summary>
    /// Goes to SimSnapshot.SetUp in the same list as the MphRecomp namespaces built in SetUpOnce.
    /// </summary>
    private static readonly string[] MphReadExcludedNamespaces = ["MphRead.Formats.Vx"];

    /// <summary>
    /// The host is the only root; SimSnapshot reaches everything else it captures from here.
    /// </summary>
    public static IEnumerable<object> Roots(CampaignHost host)
    {
        yield return host;
    }

    /// <summary>
    /// Setup must run before ResetProcessHistory, and the reset must run before Take, so that
    /// per-process history is not part of the base. The base is taken at position 0 with no
    /// previous snapshot.
    /// </summary>
    public static SimSnapshot.KeyframeBase KeyframeBase(CampaignHost host)
    {
        SetUpOnce();
        ResetProcessHistory();
        return new(SimSnapshot.Take(0, Roots(host), null));
    }

    /// <summary>
    /// Clears static state that builds up during a process, so a base taken later matches one taken
    /// earlier.
    /// </summary>
    private static void ResetProcessHistory()
    {
        // Reads a private static field by reflection. The `!` assumes the field exists and is set;
        // if it does not, a NullReferenceException is thrown.
        EquipInfo info = (EquipInfo)typeof(BeamProjectileEntity)
            .GetField("_ricochetEquip", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        info.Beams = null;
        info.Weapon = null;
        PlayerEntity.NetShotLogOn = false;
        PlayerEntity.ResetNetShots();
        PlayerEntity.ResetNetShotEvents();
        // Clears static collections declared in the Net namespace, or whose field name starts with
        // Net. A leading '<' is stripped first, so a property's backing field such as
        // "<NetShots>k__BackingField" is matched as "NetShots>…".
        SimSnapshot.ClearStaticCollections(f => f.DeclaringType?.Namespace == "MphRecomp.Multiplayer.Net"
            || (f.Name.StartsWith('<') ? f.Name[1..] : f.Name).StartsWith("Net", StringComparison.Ordinal));
        SimSnapshot.TrimStaticLists();
        SimSnapshot.SortArenaTables();
    }

    public static void SetUpOnce()
    {
        // The flag is set before the work, so a later call returns at once even if this one throws
        // partway through.
        if (_setUp)
            return;
        _setUp = true;
        Assembly core = typeof(CampaignHost).Assembly;
        Assembly read = typeof(Scene).Assembly;
        // Collects each distinct MphRecomp namespace in the core assembly that is not in
        // CoreMatchNamespaces. Types that fail to load are skipped by SafeTypes.
        IEnumerable<string> appNamespaces = SafeTypes(core)
            .Select(t => t.Namespace)
            .Where(n => n != null && n.StartsWith("MphRecomp", StringComparison.Ordinal) && !CoreMatchNamespaces.Contains(n))
            .Distinct()!;
        SimSnapshot.SetUp([read, core], appNamespaces.Concat(MphReadExcludedNamespaces),
            MphReadExcludedTypes(), MphReadExcludedFields());
        // Registers this PlayerEntity field in KeyframeSkipsContents.
        SimSnapshot.KeyframeSkipsContents.Add(
            typeof(PlayerEntity).GetField("_mapRoom3D", BindingFlags.Instance | BindingFlags.NonPublic)!);
        // The lambda rebuilds the flattened list of weapon tables each time it is invoked, so it
        // reads whatever those static lists hold at that moment.
        SimSnapshot.KeyframeLeafPools.Add(() => new IReadOnlyList<WeaponInfo>[]
        {
            Weapons.Weapons1P, Weapons.WeaponsMP, Weapons.EnemyWeapons, Weapons.BossWeapons, Weapons.GoreaWeapons,
            Weapons.PlatformWeapons, Weapons.Ricochets, PirateBlaster.All, Paralyzer.All, HyperBeam.All,
        }.SelectMany(l => l));

        // Both model caches are read once here, and the closures below keep these dictionary
        // instances.
        var models = (Dictionary<string, Model>)typeof(Read)
            .GetField("_modelCache", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var fhModels = (Dictionary<string, Model>)typeof(Read)
            .GetField("_fhModelCache", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        // The first function gives a key only when the model is the exact instance cached under
        // its name: a cached first-hunt model "X" becomes "fh:X", and a copy not in a cache
        // becomes null. The second turns a key back into a model.
        SimSnapshot.KeyframeResolvers[typeof(Model)] = (
            o =>
            {
                Model m = (Model)o;
                return (m.FirstHunt ? fhModels : models).TryGetValue(m.Name, out Model? cached) && ReferenceEquals(cached, m)
                    ? (m.FirstHunt ? "fh:" : "") + m.Name
                    : null;
            },
            key =>
            {
                // "fh:X" gives firstHunt true and name "X"; a key without the prefix is used
                // whole.
                bool firstHunt = key.StartsWith("fh:", StringComparison.Ordinal);
                string name = firstHunt ? key[3..] : key;
                // A model already in the cache is returned as is, without loading.
                if ((firstHunt ? fhModels : models).TryGetValue(name, out Model? cached))
                    return cached;
                try
                {
                    return Read.GetModelInstance(name, firstHunt, default(MetaDir), false).Model;
                }
                catch (Exception) when (!firstHunt)
                {
                    return Read.GetRoomModelInstance(name).Model;
                }
            });
    }

    /// <summary>
    /// Types passed to SimSnapshot.SetUp together with the excluded namespaces and fields.
    /// </summary>
    private static IEnumerable<Type> MphReadExcludedTypes()
    {
        return
        [
            typeof(RenderInstruction), typeof(TextureData), typeof(PaletteData), typeof(RawNode), typeof(RenderItem),
            typeof(StringTableEntry), typeof(RoomMetadata), typeof(WeaponInfo), typeof(VxDecoder),
            typeof(MphRead.Text.Font), typeof(Recolor),
        ];
    }

    /// <summary>
    /// Deferred with yield, so nothing runs until SetUp enumerates it. Static delegate fields come
    /// first, then the named fields below.
    /// </summary>
    private static IEnumerable<FieldInfo> MphReadExcludedFields()
    {
        (Type Type, string Name)[] fields =
        [
            (typeof(NodeAnimationGroup), "Scales"),
            (typeof(NodeAnimationGroup), "Rotations"),
            (typeof(NodeAnimationGroup), "Translations"),
            (typeof(TexcoordAnimationGroup), "Scales"),
            (typeof(TexcoordAnimationGroup), "Rotations"),
            (typeof(TexcoordAnimationGroup), "Translations"),
            (typeof(TextureAnimationGroup), "FrameIndices"),
            (typeof(TextureAnimationGroup), "TextureIds"),
            (typeof(TextureAnimationGroup), "PaletteIds"),
            (typeof(MaterialAnimationGroup), "Colors"),
            (typeof(HudObjectInstance), "CharacterData"),
            (typeof(HudObjectInstance), "PaletteData"),
            (typeof(HudObjectInstance), "Texture"),
            (typeof(Scene), "_botImageBuffer"),
            (typeof(Scene), "_topImageBuffer"),
            (typeof(Scene), "_hostTextures"),
            (typeof(Scene), "_hostMeshes"),
            (typeof(Scene), "_texPalMap"),
            (typeof(Scene), "_hudSprites"),
            (typeof(Scene), "_hudSpriteIndex"),
            (typeof(Scene), "_hudSpriteRefs"),
            (typeof(Scene), "_textureCount"),
            (typeof(Scene), "_shaderProgramId"),
            (typeof(Scene), "_rttShaderProgramId"),
            (typeof(Scene), "_shiftShaderProgramId"),
            (typeof(Scene), "_frameBuffer"),
            (typeof(Scene), "_screenTexture"),
            (typeof(Scene), "_renderBuffer"),
            (typeof(Model), "_nextId"),
            (typeof(Model), "Id"),
            (typeof(Read), "_modelCache"),
            (typeof(Read), "_fhModelCache"),
            (typeof(AiPersonality), "_data1Cache"),
            (typeof(AiPersonality), "_data2Cache"),
            (typeof(AiPersonality), "_data3Cache"),
            (typeof(AiPersonality), "_data4Cache"),
            (typeof(AiPersonality), "_data5Cache"),
            (typeof(AiPersonalityData1), "Parent"),
            (typeof(AiPersonalityData1), "Label"),
            (typeof(CollisionDetection), "_activeItems"),
            (typeof(CollisionDetection), "_inactiveItems"),
            (typeof(CollisionDetection), "_tempItems"),
            (typeof(CollisionDetection), "_seenData"),
            (typeof(MphRead.Formats.Collision.Collision), "_cache"),
            (typeof(MphRead.Formats.Collision.Collision), "_fhCache"),
            (typeof(HudElements), "AmmoBars"),
            (typeof(HudElements), "MainHealthbars"),
            (typeof(HudElements), "SubHealthbars"),
            (typeof(HudElements), "EnemyHealthbar"),
            (typeof(HudElements), "NodeProgressBar"),
            (typeof(MphRead.Text.Strings), "_cache"),
            (typeof(FirstHuntHud), "_cache"),
            (typeof(EchoesArena), "_views"),
            (typeof(ArenaThumbnail), "_refreshQueued"),
            (typeof(ArenaThumbnail), "_refresh"),
            (typeof(PlayerEntity), "HostLagShift"),
            (typeof(BeamProjectileEntity), "HostSpawned"),
            (typeof(RoomEntity), "HostTransitionTrace"),
            (typeof(Read), "HostExtraRecolors"),
            (typeof(Scene), "HostEffectPoolWarning"),
            (typeof(Scene), "HostEntityInitTrace"),
            (typeof(Read), "_keptRecolors"),
            (typeof(Music), "RoomHost"),
            (typeof(MusicPlayer), "Host"),
            (typeof(MusicPlayer), "_audioEngine"),
            (typeof(MusicPlayer), "_playbackDevice"),
            (typeof(MusicPlayer), "_provider"),
            (typeof(MusicPlayer), "_stream"),
            (typeof(MusicPlayer), "_player"),
            (typeof(ArenaMusic), "_host"),
            (typeof(HunterColours), "ModelHunter"),
            (typeof(HunterColours), "_start"),
            (typeof(LookAlikes), "_built"),
            (typeof(LookAlikes), "_sets"),
            (typeof(LookAlikes), "_registered"),
            (typeof(LookAlikes), "ModelLooks"),
            (typeof(LookAlikes), "On"),
            (typeof(LookAlikes), "Force"),
            (typeof(PlayerEntity), "HostPrimeMap"),
            (typeof(PlayerEntity), "HostMapPieceSeen"),
            (typeof(PlayerEntity), "HostPrimeMapWarm"),
            (typeof(PlayerEntity), "HostPrimeMarker"),
            (typeof(MatchArenas), "_census"),
            (typeof(EchoesCrates), "_rooms"),
            (typeof(EchoesBreakables), "_rooms"),
            (typeof(EchoesTurret), "_rooms"),
            (typeof(EchoesStatics), "_rooms"),
            (typeof(EchoesMovement), "_water"),
            (typeof(ArenaNav), "_links"),
            (typeof(ArenaNav), "_versions"),
            (typeof(MiningPlazaCrates), "_rooms"),
            (typeof(MiningPlazaGate), "_rooms"),
            (typeof(MiningPlazaPillars), "_rooms"),
            (typeof(PlayerEntity), "_spiderRoom"),
            (typeof(PlayerEntity), "_spiderTris"),
            (typeof(PlayerEntity), "HostSpiderTrackHere"),
            (typeof(EchoesTurretBots), "_nodes"),
            (typeof(EchoesTurretBots), "_seatNode"),
            (typeof(EchoesTurretBots), "_slotNode"),
            (typeof(ExtraArenas), "s_owned"),
            (typeof(ExtraArenas), "s_ownedAt"),
            (typeof(Scene), "CollectDrawItems"),
            (typeof(Scene), "Headless"),
            (typeof(Mesh), "ListId"),
            (typeof(Scene), "Size"),
            (typeof(PlayerEntity), "HostRagdollShown"),
            (typeof(PlayerEntity), "_ragdollHost"),
            (typeof(PlayerEntity), "HostDeathOrbs"),
            (typeof(PlayerEntity), "_deathOrbPose"),
            (typeof(PlayerEntity), "HostDeathFollow"),
            (typeof(PlayerEntity), "_deathCam"),
            (typeof(PlayerEntity), "HostDeathFollowSeat"),
            (typeof(PlayerEntity), "_remoteDeadCam"),
            (typeof(PlayerEntity), "NetThrowSet"),
            (typeof(PlayerEntity), "NetThrowSpeed"),
            (typeof(PlayerEntity), "NetThrowPush"),
            (typeof(PlayerEntity), "NetDeathPoseSet"),
            (typeof(PlayerEntity), "_netDeathPoseNow"),
            (typeof(PlayerEntity), "_netDeathPose"),
            (typeof(PlayerEntity), "NetRagdollRest"),
            (typeof(PlayerEntity), "_netRagdoll"),
            (typeof(PlayerEntity), "_netRest"),
            (typeof(PlayerEntity), "_netRestFor"),
            (typeof(HudObjectInstance), "BindingId"),
            (typeof(LayerInfo), "BindingId"),
            (typeof(LayerInfo), "MaskId"),
            (typeof(PlayerEntity), "_trailBindingId1"),
            (typeof(PlayerEntity), "_trailBindingId2"),
            (typeof(PlayerEntity), "_doubleDmgBindingId"),
            (typeof(PlayerEntity), "_iceLayerBindingId"),
            (typeof(PlayerEntity), "_helmetBindingId"),
            (typeof(PlayerEntity), "_helmetDropBindingId"),
            (typeof(PlayerEntity), "_visorBindingId"),
            (typeof(PlayerEntity), "_scanBindingId"),
            (typeof(PlayerEntity), "s_hostHudFields"),
            (typeof(HitClaims), "_listening"),
            (typeof(ShotReport), "_listening"),
            (typeof(ShotCheck), "_listening"),
            (typeof(SeatPings), "_listening"),
            (typeof(ExtraArenas), "s_placed"),
            (typeof(ExtraArenas), "s_prints"),
            (typeof(ClientPosition), "_seats"),
            (typeof(ShotCheck), "_seats"),
            (typeof(HitClaims), "_seats"),
            (typeof(PlayerEntity), "NetFormForced"),
            (typeof(Scene), "HostFovScale"),
            (typeof(Scene), "HostFramingAspect"),
            (typeof(PlayerEntity), "HostHideMainPlayer"),
            (typeof(PlayerEntity), "HostHideSeat"),
            (typeof(PlayerEntity), "HostFirstPersonSeat"),
            (typeof(PlayerEntity), "HostFirstPersonTurn"),
            (typeof(PlayerEntity), "HostMainSpectated"),
            (typeof(PlayerEntity), "HostHideReticle"),
            (typeof(PlayerEntity), "HostHideScore"),
            (typeof(PlayerEntity), "HostNoHelmet"),
            (typeof(PlayerEntity), "HostScanVisorOpacity"),
            (typeof(PlayerEntity), "HostHudSeat"),
            (typeof(PlayerEntity), "HostScoreboardHeld"),
            (typeof(PlayerEntity), "HostNoViewer"),
            (typeof(PlayerEntity), "HostOutsideHead"),
            (typeof(BeamProjectileEntity), "HostDrawFade"),
            (typeof(PlayerEntity), "_fittedIceModels"),
            (typeof(PlayerEntity), "_floatClip"),
            (typeof(Rumble), "Output"),
            (typeof(Rumble), "Enabled"),
            (typeof(Rumble), "_clock"),
            (typeof(Rumble), "_strength"),
            (typeof(Rumble), "_endMs"),
            (typeof(Rumble), "_paused"),
            (typeof(GameEvents), "Any"),
            (typeof(GameEvents), "Tick"),
            (typeof(GameEvents), "Listener"),
            (typeof(GameEvents), "LogListener"),
            (typeof(GameEvents), "Messages"),
        ];

        // Covers every type that loads from PlayerEntity's assembly and from this one.
        foreach (Type t in SafeTypes(typeof(PlayerEntity).Assembly).Concat(SafeTypes(typeof(ReplayCheckpoints).Assembly)))
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only fields of delegate type, including event and property backing fields, are
                // yielded from this loop.
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                    continue;
                string name = f.Name.StartsWith('<') ? f.Name[1..] : f.Name;
                // These two backing fields, "<ModeState>k__BackingField" on GameState and
                // "<Killed>k__BackingField" on FhEnemyEntity, are not yielded. A plain field named
                // ModeState would still be yielded, because the match needs the '>'.
                if (t == typeof(GameState) && name.StartsWith("ModeState>", StringComparison.Ordinal))
                    continue;
                if (t == typeof(FhEnemyEntity) && name.StartsWith("Killed>", StringComparison.Ordinal))
                    continue;
                yield return f;
            }
        }

        // DeclaredOnly means a name must be declared on the listed type itself; inherited fields
        // are not found.
        const BindingFlags any = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic;
        foreach ((Type type, string name) in fields)
        {
            // Tries the plain field name first, then the backing-field name of a property with
            // that name.
            FieldInfo? field = type.GetField(name, any) ?? type.GetField("<" + name + ">k__BackingField", any);
            // A name that matches neither is skipped without error.
            if (field != null)
                yield return field;
        }
    }

    /// <summary>
    /// GetTypes throws when some types cannot be loaded; the exception still carries the loaded
    /// ones, with nulls in place of the failures.
    /// </summary>
    private static IEnumerable<Type> SafeTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Nulls are filtered out, so callers get only usable Type objects.
            return ex.Types.Where(t => t != null)!;
        }
    }
}
