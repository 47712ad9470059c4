using System.Buffers.Binary;
using System.IO.Compression;

namespace MphRecomp.Replay;

// a seat's place and points at the end of a play
public readonly record struct ReplayPlace(int Seat, int Place, int Points);

// a marked step for a seat, such as a death
public readonly record struct ReplayMark(int Step, byte Seat, bool Death);

// who sat in a seat: friend code, name, licence data and the result tag (0 when none)
public readonly record struct ReplaySeatIdentity(int Seat, string FriendCode, string Name, string LicenseJson, int Tag = 0);

// a seat's network event at a step, with its raw input bytes
public readonly record struct ReplayNetEvent(int Step, byte Seat, ReplayNetKind Kind, byte[] Input);

// a fired shot from the simulation that ran it: the step, the seat, the kind, the origin and aim
// offsets, and the victim with its offset
public readonly record struct ReplayShotCheck(int Step, byte Seat, ReplayShotKind Kind,
    float OriginOff, float AimOff, sbyte Victim, float VictimOff);
