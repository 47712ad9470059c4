using System;
using System.Collections.Generic;
using System.Numerics;

namespace MphRecomp.Import.Brawl;

public sealed class BrawlParticle
{
    public Vector2 Size { get; init; }
    public Vector2 Scale { get; init; }
    public Vector3 Rotation { get; init; }
    public Vector3 TextureRotation { get; init; }
    /// <summary>
    /// These defaults only fix the starting lengths: four colours, three texture transforms and
    /// three names, with default elements. An initialiser may replace them with arrays of any
    /// length.
    /// </summary>
    public BrawlRgba[] Colours { get; init; } = new BrawlRgba[4];
    public Vector2[] TextureScale { get; init; } = new Vector2[3];
    public Vector2[] TextureTranslation { get; init; } = new Vector2[3];
    public ushort TextureWrap { get; init; }
    public byte TextureFlip { get; init; }
    public byte AlphaRef0 { get; init; }
    public byte AlphaRef1 { get; init; }
    public byte[] Reserved68 { get; init; } = new byte[12];
    public Vector3 RotationOffset { get; init; }
    public byte[] RotationRandom { get; init; } = new byte[3];
    public string[] TextureNames { get; init; } = new string[3];
    public byte[] Raw { get; init; } = Array.Empty<byte>();
}

public sealed class BrawlTrackKey
{
    public ushort Frame { get; init; }
    public ushort Reserved02 { get; init; }
    /// <summary>
    /// Unlike the other arrays, Bytes has no default, so it stays null unless an initialiser sets
    /// it.
    /// </summary>
    public byte[] Bytes { get; init; }
    public byte[] FlagsA { get; init; } = new byte[4];
    public byte[] FlagsB { get; init; } = new byte[4];
    /// <summary>
    /// Floats also has no default and is null unless set.
    /// </summary>
    public float[] Floats { get; init; }
    public byte[] RawValue { get; init; } = Array.Empty<byte>();
    public byte[] Raw { get; init; } = Array.Empty<byte>();
}

public sealed class BrawlEffectTrack
{
    public const byte ValueBytes = 0, ValueFloats = 3,
        ValueTexture = 4, ValueChild = 5, ValueRotation = 6;
    public const byte ProcessSharedRandom = 4;
    public const byte ProcessEmitterTimed = 16;
    public const byte ProcessFitToLife = 128;

    public bool IsParticleTrack { get; init; }
    public int Index { get; init; }
    public byte Magic { get; init; }
    public byte Kind { get; init; }
    public byte ValueType { get; init; }
    public byte ComponentBits { get; init; }
    public int ComponentCount { get; init; }
    public byte ProcessFlags { get; init; }
    public byte LoopCount { get; init; }
    public ushort RandomSeed { get; init; }
    public ushort FrameCount { get; init; }
    public ushort Reserved0A { get; init; }
    public uint KeysSize { get; init; }
    public uint RangesSize { get; init; }
    public uint RandomSize { get; init; }
    public uint NamesSize { get; init; }
    public uint ExtraSize { get; init; }
    public int KeyCount { get; init; }
    public ushort KeysReserved { get; init; }
    public int KeySize { get; init; }
    public IReadOnlyList<BrawlTrackKey> Keys { get; init; } = Array.Empty<BrawlTrackKey>();
    public byte[] KeysTrailing { get; init; } = Array.Empty<byte>();
    public byte[] KeysPart { get; init; } = Array.Empty<byte>();
    public int RangeCount { get; init; }
    public byte[] RangesPart { get; init; } = Array.Empty<byte>();
    public byte[] RandomPart { get; init; } = Array.Empty<byte>();
    public byte[] NamesPart { get; init; } = Array.Empty<byte>();
    public IReadOnlyList<string> Names { get; init; } = Array.Empty<string>();
    public byte[] ExtraPart { get; init; } = Array.Empty<byte>();
    public byte[] Raw { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Each process flag is tested as its own bit. For example, ProcessFlags 132 (128 + 4) gives
    /// SharedRandom and FitToLife true and EmitterTimed false.
    /// </summary>
    public bool SharedRandom => (ProcessFlags & ProcessSharedRandom) != 0;
    public bool EmitterTimed => (ProcessFlags & ProcessEmitterTimed) != 0;
    public bool FitToLife => (ProcessFlags & ProcessFitToLife) != 0;
}

public sealed class BrawlEmitter
{
    public const uint FlagLifeIsMaximum = 4;
    public const uint FlagInheritScale = 32;
    public const uint FlagInheritRotation = 64;
    public const uint FlagChildInheritScale = 128;
    public const uint FlagChildInheritRotation = 256;

    public uint GeneralFlags { get; init; }
    /// <summary>
    /// GeneralFlags bits are tested one at a time. For example, GeneralFlags 36 (32 + 4) sets
    /// ParticleLifeIsMaximum and InheritScale only.
    /// </summary>
    public bool ParticleLifeIsMaximum => (GeneralFlags & FlagLifeIsMaximum) != 0;
    public bool InheritScale => (GeneralFlags & FlagInheritScale) != 0;
    public bool InheritRotation => (GeneralFlags & FlagInheritRotation) != 0;
    public bool ChildInheritScale => (GeneralFlags & FlagChildInheritScale) != 0;
    public bool ChildInheritRotation => (GeneralFlags & FlagChildInheritRotation) != 0;
    public uint EmissionFlags { get; init; }
    public ushort EmitterLife { get; init; }
    public ushort ParticleLife { get; init; }
    public sbyte ParticleLifeRandom { get; init; }
    public sbyte ChildParticleFollow { get; init; }
    public sbyte EmitIntervalRandom { get; init; }
    public sbyte EmitCountRandom { get; init; }
    public float EmitCount { get; init; }
    public ushort EmitStartFrame { get; init; }
    public ushort RunAheadFrames { get; init; }
    public ushort EmitInterval { get; init; }
    public sbyte ParticleFollow { get; init; }
    public sbyte ChildEmitterFollow { get; init; }
    public ushort EmitSubdivision { get; init; }
    public sbyte InitialSpeedRandom { get; init; }
    public sbyte MomentumRandom { get; init; }
    public float SpeedFromCentre { get; init; }
    public float SpeedFromYAxis { get; init; }
    public float SpeedRandomDirection { get; init; }
    public float SpeedAlongNormal { get; init; }
    public float NormalSpread { get; init; }
    public float SpeedAlongDirection { get; init; }
    public float DirectionSpread { get; init; }
    public Vector3 Direction { get; init; }
    public Vector3 EmitterScale { get; init; }
    public Vector3 EmitterRotation { get; init; }
    public Vector3 EmitterTranslation { get; init; }
    public byte FadeNear { get; init; }
    public byte FadeFar { get; init; }
    public byte FadeMinEmission { get; init; }
    public byte FadeAlpha { get; init; }
    public uint RandomSeed { get; init; }

    public ushort DrawFlags { get; init; }
    /// <summary>
    /// Each constant is a single bit, so several can be set at once. For example, DrawFlags 1025 is
    /// DrawDepthTest plus DrawHidden, so DepthTest and Hidden are both true.
    /// </summary>
    public const ushort DrawDepthTest = 1, DrawDepthTest2 = 4,
        DrawNoClip = 8, DrawTexture1Used = 16, DrawHidden = 1024,
        DrawSharedSize = 8192, DrawSharedScale = 16384;
    /// <summary>
    /// Depth testing counts as on when either of its two bits is set. For example, DrawFlags 4
    /// gives true even though bit 1 is clear.
    /// </summary>
    public bool DepthTest => (DrawFlags & (DrawDepthTest | DrawDepthTest2)) != 0;
    public bool NoClip => (DrawFlags & DrawNoClip) != 0;
    public bool Texture1Used => (DrawFlags & DrawTexture1Used) != 0;
    public bool Hidden => (DrawFlags & DrawHidden) != 0;
    public bool SharedSize => (DrawFlags & DrawSharedSize) != 0;
    public bool SharedScale => (DrawFlags & DrawSharedScale) != 0;
    public byte AlphaCompare0 { get; init; }
    public byte AlphaCompare1 { get; init; }
    public byte AlphaCombine { get; init; }
    public byte TevStageCount { get; init; }
    public BrawlTevStage[] TevStages { get; init; } = Array.Empty<BrawlTevStage>();
    public byte TevClamp { get; init; }
    public byte[] ColourSources { get; init; } = new byte[4];
    public byte[] KonstSources { get; init; } = new byte[4];
    public byte IndirectStage { get; init; }
    public float[] IndirectMatrix { get; init; } = new float[6];
    public byte[] Reserved8C { get; init; } = new byte[8];
    public byte BlendMode { get; init; }
    public byte SrcFactor { get; init; }
    public byte DstFactor { get; init; }
    public byte LogicOp { get; init; }
    public byte DepthCompare { get; init; }
    public const byte ShapeBillboard = 3, ShapeDirectional = 4;
    public byte ParticleShape { get; init; }
    public byte[] ShapeOptions { get; init; } = new byte[7];
    public float[] ShapeParams { get; init; } = new float[6];
    public byte AlphaFlickerKind { get; init; }
    public ushort AlphaFlickerPeriod { get; init; }
    public byte AlphaFlickerRandom { get; init; }
    public byte AlphaFlickerAmplitude { get; init; }
    public byte LightingMode { get; init; }
    public byte LightKind { get; init; }
    public BrawlRgba LightAmbient { get; init; }
    public BrawlRgba LightDiffuse { get; init; }
    public float LightRadius { get; init; }
    public Vector3 LightPosition { get; init; }
    public float DepthOffset { get; init; }
    public sbyte IndirectScaleExponent { get; init; }
    public sbyte IndirectPivotX { get; init; }
    public sbyte IndirectPivotY { get; init; }
    public byte Reserved133 { get; init; }
    public byte[] Raw { get; init; } = Array.Empty<byte>();
}

public sealed class BrawlEffect
{
    public string Name { get; init; } = "";
    public int DataPosition { get; init; }
    public int DataSize { get; init; }
    public uint Reserved00 { get; init; }
    public int EmitterSize { get; init; }
    public int ParticleSize { get; init; }
    public int ParticleTrackCount { get; init; }
    public int ParticleTracksAtBirth { get; init; }
    public int EmitterTrackCount { get; init; }
    public int EmitterTracksAtBirth { get; init; }
    public BrawlEmitter Emitter { get; init; } = new BrawlEmitter();
    public BrawlParticle Particle { get; init; } = new BrawlParticle();
    public IReadOnlyList<BrawlEffectTrack> ParticleTracks { get; init; } = Array.Empty<BrawlEffectTrack>();
    public IReadOnlyList<BrawlEffectTrack> EmitterTracks { get; init; } = Array.Empty<BrawlEffectTrack>();
}

public sealed class BrawlEffectFile
{
    public string SetName { get; }
    public int Version { get; }
    public IReadOnlyList<BrawlEffect> Effects { get; }
    private readonly Dictionary<string, BrawlEffect> _byName;

    /// <summary>
    /// This constructor is internal, so outside callers get instances only through Read.
    /// </summary>
    internal BrawlEffectFile(string setName, int version, List<BrawlEffect> effects)
    {
        SetName = setName;
        Version = version;
        // This stores the caller's list itself, not a copy. Later changes to that list show in
        // Effects, but _byName is built only once, here.
        Effects = effects;
        // Ordinal comparison means lookups are case-sensitive and match the exact characters.
        _byName = new Dictionary<string, BrawlEffect>(StringComparer.Ordinal);
        foreach (BrawlEffect e in effects)
        {
            // TryAdd keeps the first effect that has a given name. Later effects with the same
            // name stay in Effects but cannot be reached through ByName, Find or the indexer.
            _byName.TryAdd(e.Name, e);
        }
    }

    public IReadOnlyDictionary<string, BrawlEffect> ByName => _byName;

    /// <summary>
    /// Returns null when no effect has this name. The indexer below throws instead.
    /// </summary>
    public BrawlEffect Find(string name) => _byName.TryGetValue(name, out BrawlEffect e) ? e : null;

    /// <summary>
    /// Throws KeyNotFoundException naming both the set and the missing effect, for callers that
    /// need the effect to exist.
    /// </summary>
    public BrawlEffect this[string name]
        => _byName.TryGetValue(name, out BrawlEffect e)
            ? e
            : throw new KeyNotFoundException($"effect file {SetName}: no effect named {name}");

    public static BrawlEffectFile Read(ReadOnlyMemory<byte> data) => BrawlEffects.Read(data);

    /// <summary>
    /// Wraps the array in a ReadOnlyMemory without copying it, so both overloads share one reader.
    /// </summary>
    public static BrawlEffectFile Read(byte[] data) => BrawlEffects.Read(new ReadOnlyMemory<byte>(data));
}
