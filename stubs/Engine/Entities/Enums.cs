// Plain stand-in for the game engine this program runs on (not here, not rebuilt): only the members this program
// calls. Enums carry every member name the program uses.
namespace MphRead.Entities;

// The biped model's animation index, read back as (PlayerAnimation)(sbyte)Index[0]; the body files each name the
// states their own way. Unknown84 is index 84; the H_ jump states lie between H_JUMP and H_IMP_OUT.
public enum PlayerAnimation : sbyte
{
    Idle, Spawn, Morph, Unmorph, Crouch, Flourish, Pivot, Jump, Fall, Land,
    WalkForward, WalkBackward, WalkLeft, WalkRight, RunForward, RunBackward, RunLeft, RunRight,
    Missile, Charge, ChargeShot, DamageFront, DamageBack, DamageLeft, DamageRight,
    Stand, StrafeRight, Scan, ClaspUnclaspHandsStand, ClaspUnclaspHandsStrafeRight, HologramPlayerStand,
    HologramPlayerStrafeRight, HologramSelectAlt, HologramSelectAlt2, Run, Backward, StrafeLeft, StrafeRight2,
    AirHover, AirJumpForward, AirJumpForward1, AirJumpForward2, AirJumpBackward, AirJumpBackward1, AirJumpBackward2,
    LightF, LightB, LightL, LightR,
    Forward, UnCrouch, Turn180, LedgeLeft, LedgeRight, Backstep, RollForward, RollLeft, RollRight, StartRun, Walk,
    StepLeft, StepRight, CrouchForward, CrouchBackward, CrouchLeft, CrouchRight,
    MoveForwards, MoveBackwards, MoveLeft, MoveRight, JumpStanding, JumpForwards, JumpBackwards, JumpLeft, JumpRight,
    JumpJetpack, JumpMissile, Landing, LandingHard, LandingNormal, DamageForwards, DamageBackwards, Bump, Dash,
    Unknown84, Death, Die, GrapplePullLoop, StandBackwards,
    DAMAGE_N0, DAMAGE_N1, DAMAGE_HI, DAMAGE_AIR, H_SHOT1, H_JUMP, H_IMP_OUT,
    InAir, JumpStart, JumpHigh, LandLight, LandHeavy, LandCrouch, WallJump, GrappleJump, ArmedPitch, ArmedPitchIdle,
    ArmedPitchStop, HitFlinch, HitDownward, HitStunStart, HitStunLoop, AlgaeHit, ParasiteHit, Reload, ShieldIdle,
}

public enum GunAnimation
{
    KnockbackRight,
}

// ReplayFeed writes it as a non-negative sbyte.
public enum HostDialogButton
{
}

// 0 is the push the client falls back to.
public enum NetHostMove
{
    Pad = 1, Body = 2,
}

// Zero hurts none (EnemyCatalogue tests (byte)x != 0); the Echoes bodies name the levels two ways.
public enum Effectiveness
{
    Zero, Half, Normal, Double,
    Ineffective = Zero, Reduced = Half, Enhanced = Double,
}

// FlagN/UnkN name bit N.
[Flags]
public enum EnemyFlags
{
    Visible = 1, CollidePlayer = 1 << 1, CollideBeam = 1 << 2, Flag3 = 1 << 3, Flag4 = 1 << 4, NoHomingCo = 1 << 5,
    Invincible = 1 << 6, Flag7 = 1 << 7, NoBombDamage = 1 << 8, Flag9 = 1 << 9, Static = 1 << 10,
    NoMaxDistance = 1 << 11, OnRadar = 1 << 12, Immobile = 1 << 13, Active = 1 << 14, Frozen = 1 << 15,
    VulnInstant = 1 << 16,
    Unk7 = Flag7, Unk9 = Flag9,
}

[Flags]
public enum LoadFlags
{
    Exists = 1, Loaded = 1 << 1, Active = 1 << 2, Visible = 1 << 3, HasSlot = 1 << 4, Linked = 1 << 5,
    LoadStarted = 1 << 6, Morph = 1 << 7, MPK = 1 << 8, PendingEnemy = 1 << 9, Mask1 = 1 << 10,
    NegativeHealth = 1 << 11, Preserve1 = 1 << 12, Preserve2 = 1 << 13, HalfturretCreated = 1 << 14,
    IsLoaded = Loaded,
}

// UnkN names bit N.
[Flags]
public enum DamageFlags
{
    NoSound = 1, Unk1 = 1 << 1, NoHit = 1 << 2, Element = 1 << 3, GridKill = 1 << 4, AltForm = 1 << 5,
}

// The arena files count an explosion once under either name.
[Flags]
public enum BombFlags
{
    Active = 1, Exploding = 1 << 1,
    Exploded = Exploding,
}

// Each name is passed as EchoesBreakables.Damage's charged.
[Flags]
public enum BeamFlags
{
    Charged = 1,
    Ricochet = Charged, Enemy = Charged,
}

[Flags]
public enum PlayerFlags1
{
    Alive = 1,
}

[Flags]
public enum PlayerFlags2
{
    Halfturret = 1, FallApart = 1 << 1, EchoesSplitter = 1 << 2,
}

[Flags]
public enum DoorFlags
{
    Locked = 1,
}

[Flags]
public enum SpawnerFlags
{
    RespawnUntilCountReached = 1,
}

[Flags]
public enum WeaponFlags
{
    AllowAlternateControls = 1,
}
