/*
 * Immutable value record grouping an id, kind, bits, parameter and name.
 */
namespace MphRecomp.Frontend;

/// <summary>
/// As a record struct, equality compares all five fields, including the name.
/// </summary>
public readonly record struct SoundTestEntry(int Id, int Kind, int Bits, int Param, string Name);
