// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Enums carry every member name the program uses.
namespace MphRead;

// Arrays of 9 weapons and EnemyCatalogue.BeamNames follow this order; (BeamType)(-1) is "none".
public enum BeamType : sbyte
{
    Power, VoltDriver, Missile, Battlehammer, Imperialist, Judicator, Magmaul, ShockCoil, OmegaCannon,
    PowerBeam = Power, Omega = OmegaCannon,
}

// (byte)hunter > 6 is Guardian; bitmasks and arrays are indexed by (byte)hunter.
public enum Hunter : byte
{
    Samus, Kanden, Trace, Sylux, Noxus, Spire, Weavel, Guardian,
}

// Above 32 names Enum.ToString finds a value by binary search over the names in this order: each alias stands so
// that the search lands on the first spelling (PickupPlacement.In reads "...Teams" back from ToString).
public enum GameMode
{
    Campaign = Adventure, Adventure = 0, SinglePlayer = Adventure, Battle,
    BattleTeam = BattleTeams, BattleTeams = 2, Survival, SurvivalTeam = SurvivalTeams, SurvivalTeams = 4,
    CaptureTheFlag = Capture, Capture = 5, Bounty, BountyTeams, BountyTeam = BountyTeams, Nodes, NodesTeams,
    NodesTeam = NodesTeams, Defender, DefenderTeam = DefenderTeams, DefenderTeams = 11, PrimeHunter, Deathmatch,
    BattleShipArena, BombArena, Control, EnemyKing, Overtrap, Payload, Sandwich, Siege, Turrets,
    SurvivalCtf, SurvivalCustomBounty, SurvivalCustomHunters, SurvivalCustomKOTH, SurvivalCustomSoccer,
}

// None is -1 (Echoes Arena refuses (ItemType)(-1)); a 4-byte field of ItemSpawnEntityData. VoltDriver sits outside
// the Battlehammer..OmegaCannon range that FirstHuntArena.IsWeapon tests.
public enum ItemType
{
    None = -1,
    HealthMedium, HealthSmall, HealthBig, DoubleDamage, UASmall, UABig, MissileSmall, MissileBig, Cloak,
    VoltDriver, Battlehammer, Imperialist, Judicator, Magmaul, ShockCoil, OmegaCannon,
    AffinityWeapon, Deathalt, PirateBlaster, BlastBall, Hyper,
    Null = None,
}

// ReplayState.IsCosmetic takes 1, 16, 18 and 21 as cosmetic and leaves out 25 and 200: only Effect is cosmetic.
public enum EntityType
{
    PlayerSpawn, Effect, Door, ItemSpawn, OctolithFlag, FlagBase, Teleporter, NodeDefense, EnemyInstance, Player,
    PlayerGround, BabySpider, EnemySpawn, FhEnemySpawn, Room, ItemInstance,
    JumpPad = 30, MorphCamera, Bomb, BeamProjectile,
}

// One byte of EnemySpawnEntityData (EnemyPlacement copies it as a byte). LiveEntities.Removable counts 19-29,
// 31-33, 40-45 and 48-50 as parts of bigger enemies: the named kinds stay outside those.
public enum EnemyType : byte
{
    WarWasp, Zoomer, Temroid, Petrasyl1, Petrasyl2, Petrasyl3, Petrasyl4, BarbedWarWasp, Shriekbat, Geemer,
    Blastcap, AlimbicTurret, PsychoBit1, Trocra, Voldrum1, Voldrum2, Quadtroid, CrashPillar, FireSpawn,
    LesserIthrak = 51, GreaterIthrak, CarnivorousPlant, Hunter, HitZone, ItemSpawner, EnfElec, TurretNade1, Spider,
    EnBoss_Gremzek, Airborne,
}

public enum FhEnemyType
{
    SHADOW, SPIDER, SPECTRAL_HUNTER, GANARKK, KLUMP, OCULUS, CYFLOT,
}

public enum FhItemType
{
    HealthSmall, HealthBig, DoubleDamage, Missile, AmmoBig, AmmoSmall, ElectroLob,
}

// None is the default that ModHost never sends.
public enum Message
{
    None, Destroyed, Damage, Activate, Complete, Impact, Death, Unlock, Lock, AddTriggerState, RemoveTriggerState,
    PlatformWakeup, PlatformSleep, WillBeHit, BeamAttack, Ball_Hit, Frozen, Effectiveness,
}

// MultiplayerMenu tests Small <= size <= Large.
public enum RoomSize
{
    Small, Medium, Large,
}

public enum Terrain
{
    Metal, Rock, Sand, Grd, Room,
}

public enum MatchState
{
    WaitingToStart, InProgress, GameOver,
}

public enum TransitionState
{
    Inactive,
}

public enum Movie
{
    Gorea1Movie, Gorea2Movie, Gorea3Movie,
}

// default(MetaDir) is the models folder.
public enum MetaDir
{
    Models, Auto,
}

// HuntersMusic writes unchecked((SeqId)(-1)).
public enum SeqId : uint
{
}

public enum MusicId
{
}

// Read from and written to a save as 32 bits; two bits per area.
[Flags]
public enum BossFlags : uint
{
}

[Flags]
public enum SetFlags
{
    Node = 1, Unk2 = 1 << 2,
}

[Flags]
public enum AnimFlags
{
    None = 0,
}

[Flags]
public enum TriggerFlags
{
    PlayerBiped = 1,
}

// The widths below are RawMaterial's, as the material writers lay it out.
public enum CullingMode : byte
{
    Back, Front, Neither,
}

// 0 is the clamp StandinPictures.Wrap falls back to.
public enum RepeatMode : byte
{
    Repeat = 1, Mirror = 2,
}

// LookAlikes names DirectRgb (5) the direct colour format.
public enum TextureFormat
{
    DirectRgb = 5,
}

// As the DS GPU numbers polygon modes: 0 is modulation.
public enum PolygonMode : uint
{
    Decal = 1,
}

public enum RenderMode : byte
{
    Normal, Translucent,
}

// As the DS GPU numbers texture coordinate sources.
public enum TexgenMode : uint
{
    None = 0, Normal = 2,
}

[Flags]
public enum MatAnimFlags : byte
{
    DisableDiffuse = 1, DisableAlpha = 2,
}

// HyperPickup compares Lighting with 0.
public enum MatLightMode
{
    None,
}

// DS geometry command codes, as display lists carry them.
public enum InstructionCode : uint
{
    MTX_RESTORE = 0x14, COLOR = 0x20, NORMAL = 0x21, TEXCOORD = 0x22, VTX_16 = 0x23, DIF_AMB = 0x30,
    BEGIN_VTXS = 0x40, END_VTXS = 0x41,
}
