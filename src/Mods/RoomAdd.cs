/*
 * An immutable value naming a mod, a kind and type, a position and a value.
 */
namespace MphRecomp.Mods;
public readonly record struct RoomAdd(
    string Mod,
    string Kind,
    string Type,
    float X, float Y, float Z,
    float Value);
